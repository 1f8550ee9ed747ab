namespace PelnoNo.DTOs.Master
{
    /// <summary>
    /// A staff member as the api/Staff routes return it.
    /// </summary>
    public class StaffDTO
    {
        public int StaffId { get; set; }
        public string StaffNumber { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string? Department { get; set; }
        public string? Designation { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// The body of api/Staff/upsert: a blank StaffNumber creates a staff member (the number is
    /// assigned then); a StaffNumber updates the staff member holding it.
    /// </summary>
    public class StaffCreateDTO
    {
        public string? StaffNumber { get; set; }
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string? Department { get; set; }
        public string? Designation { get; set; }
        public string? Status { get; set; }
    }

    public class StaffLookupDTO
    {
        public int StaffId { get; set; }
        public string StaffNumber { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
    }

    /// <summary>
    /// A subject taught by a staff member to a class (and stream) in a term.
    /// </summary>
    public class SubjectAllocationDTO
    {
        public int AllocationId { get; set; }
        public int StaffId { get; set; }
        public string StaffNumber { get; set; } = string.Empty;
        public string StaffName { get; set; } = string.Empty;
        public string SubjectCode { get; set; } = string.Empty;
        public string AcademicYear { get; set; } = string.Empty;
        public string Term { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string? Stream { get; set; }
        public string? Category { get; set; }
    }

    /// <summary>
    /// The body of api/Staff/allocations/upsert: no AllocationId (or 0) creates, otherwise updates.
    /// </summary>
    public class SubjectAllocationCreateDTO
    {
        public int? AllocationId { get; set; }
        public int StaffId { get; set; }
        public string SubjectCode { get; set; } = string.Empty;
        public string AcademicYear { get; set; } = string.Empty;
        public string Term { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string? Stream { get; set; }
        public string? Category { get; set; }
    }

    public class SubjectAllocationFilterDTO
    {
        public string? AcademicYear { get; set; }
        public string? Term { get; set; }
        public string? Class { get; set; }
        public string? Stream { get; set; }
        public string? Category { get; set; }
        public string? SubjectCode { get; set; }
        public int? StaffId { get; set; }
    }
}
