/*
 * Two plain entities for school calendar data. InfoSchoolInformation describes one titled, typed
 * item tied to an academic year, with optional times, place, contacts, attachment paths and audit
 * stamps. Holiday describes a dated span with a type and an active flag. Neither class holds
 * logic: data-annotation attributes mark keys, required fields and string length limits.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeTor.Models.Information
{
    public class InfoSchoolInformation
    {
        [Key]
        public int InformationId { get; set; }

        [Required]
        [MaxLength(200)]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Has no MaxLength, so its length is unbounded here.
        /// </summary>
        public string? Description { get; set; }

        [Required]
        [MaxLength(50)]
        public string InformationType { get; set; } = string.Empty;

        [Required]
        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Times of day are kept apart from StartDate and EndDate, and either may be null when no
        /// time is set.
        /// </summary>
        public TimeSpan? StartTime { get; set; }

        public TimeSpan? EndTime { get; set; }

        [MaxLength(200)]
        public string? Location { get; set; }

        [Required]
        [MaxLength(50)]
        public string AcademicYear { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? Term { get; set; }

        [MaxLength(200)]
        public string? Venue { get; set; }

        [MaxLength(100)]
        public string? Organizer { get; set; }

        [MaxLength(100)]
        public string? ContactPerson { get; set; }

        [MaxLength(50)]
        public string? ContactPhone { get; set; }

        [MaxLength(100)]
        public string? TargetAudience { get; set; }

        [MaxLength(50)]
        public string? Status { get; set; }

        [MaxLength(20)]
        public string? Priority { get; set; }

        /// <summary>
        /// Nullable, so unset is distinct from false.
        /// </summary>
        public bool? IsRecurring { get; set; }

        [MaxLength(50)]
        public string? RecurrencePattern { get; set; }

        [MaxLength(500)]
        public string? AttachmentPath { get; set; }

        [MaxLength(500)]
        public string? ImagePath { get; set; }

        public string? Remarks { get; set; }

        /// <summary>
        /// The audit fields are plain properties, and nothing in this class fills them.
        /// </summary>
        [MaxLength(50)]
        public string? CreatedBy { get; set; }

        public DateTime? CreatedDate { get; set; }

        [MaxLength(50)]
        public string? ModifiedBy { get; set; }

        public DateTime? ModifiedDate { get; set; }
    }

    public class Holiday
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Date is optional while StartDate and EndDate are not; if unset, those two default to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? Date { get; set; }

        public string Description { get; set; }

        public string? Title { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string? Type { get; set; }
        /// <summary>
        /// Defaults to false on a new instance.
        /// </summary>
        public bool IsActive { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
