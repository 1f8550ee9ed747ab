/*
 * Records for syncing data across devices. SyncChange logs one change to one entity with its
 * values and a status, SyncAnchor keeps per-device progress and counters, and SyncBatchResult
 * packages one batch with a token and a more-to-come flag. None of the three enforces rules on
 * statuses, tokens or conflicts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DalmeTor.Models.Sync
{
    public class SyncChange
    {
        [Key]
        public long ChangeId { get; set; }
        [Required][MaxLength(50)] public string EntityType    { get; set; } = string.Empty;
        /// <summary>
        /// EntityType and EntityId together name the changed record.
        /// </summary>
        [Required] public int          EntityId               { get; set; }
        [Required][MaxLength(20)] public string ChangeType    { get; set; } = string.Empty;
        [Required] public DateTime     ChangedAt              { get; set; }
        [MaxLength(100)] public string? ChangedBy             { get; set; }
        [MaxLength(50)]  public string? ClientId              { get; set; }
        /// <summary>
        /// OldValues and NewValues are unbounded strings.
        /// </summary>
        public string?  OldValues                             { get; set; }
        public string?  NewValues                             { get; set; }
        /// <summary>
        /// Starts as PENDING, and SyncedAt stays null until it is set.
        /// </summary>
        [Required][MaxLength(20)] public string SyncStatus    { get; set; } = "PENDING";
        public DateTime? SyncedAt                             { get; set; }
        /// <summary>
        /// Has the same type as ChangeId, so it can point at another SyncChange row.
        /// </summary>
        public long?     ConflictWithChangeId                 { get; set; }
        [MaxLength(500)] public string? ConflictResolution    { get; set; }
    }

    public class SyncAnchor
    {
        [Key]
        public int Id { get; set; }
        [Required][MaxLength(100)] public string DeviceId     { get; set; } = string.Empty;
        [Required][MaxLength(50)]  public string SyncToken    { get; set; } = string.Empty;
        [Required] public DateTime LastSyncTime               { get; set; }
        [MaxLength(50)] public string? AcademicYear           { get; set; }
        public int TotalChangesSynced { get; set; }
        public int TotalConflicts     { get; set; }
    }

    public class SyncBatchResult
    {
        public DateTime SyncTimestamp            { get; set; }
        public string   SyncToken                { get; set; } = string.Empty;
        public bool     HasMore                  { get; set; }
        /// <summary>
        /// All three lists start empty, so callers can add to them without a null check.
        /// </summary>
        public List<SyncChange>         Changes           { get; set; } = new();
        public List<SyncPendingOperation> PendingOperations { get; set; } = new();
        public List<SyncConflict>       Conflicts         { get; set; } = new();
    }
}
