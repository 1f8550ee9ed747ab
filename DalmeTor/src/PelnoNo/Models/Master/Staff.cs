using System.ComponentModel.DataAnnotations;

namespace PelnoNo.Models.Master
{
    /// <summary>
    /// A staff member. StaffNumber is assigned on create from StaffId (STF0001...). Status is
    /// Active or Inactive; only active staff appear in the lookup.
    /// </summary>
    public class Staff
    {
        [Key]
        public int StaffId { get; set; }

        [MaxLength(20)]
        public string StaffNumber { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string FirstName { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string LastName { get; set; } = string.Empty;

        [MaxLength(100)]
        public string? Department { get; set; }

        [MaxLength(100)]
        public string? Designation { get; set; }

        [MaxLength(20)]
        public string Status { get; set; } = "Active";
    }

    /// <summary>
    /// A subject allocated to a staff member for a class (and stream) in a term. The table deletes
    /// a staff member's allocations with the staff member (ON DELETE CASCADE).
    /// </summary>
    public class SubjectAllocation
    {
        [Key]
        public int AllocationId { get; set; }

        public int StaffId { get; set; }

        [MaxLength(20)]
        public string SubjectCode { get; set; } = string.Empty;

        [MaxLength(20)]
        public string AcademicYear { get; set; } = string.Empty;

        [MaxLength(20)]
        public string Term { get; set; } = string.Empty;

        [MaxLength(50)]
        public string Class { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? Stream { get; set; }

        [MaxLength(50)]
        public string? Category { get; set; }
    }
}
