/*
 * Data shapes that carry admin work between callers and services: user accounts, grade descriptors
 * with their remark bands, flat grade scale rows, subjects, holidays, admin comments, term
 * settings and dashboard counts. None of them holds logic. Where a create or update shape sits
 * beside a read shape, it splits what a caller sends from what a read returns. For example, a
 * password travels only in CreateUserDTO and never comes back in UserAccountDTO.
 */
namespace PelnoNo.DTOs.Admin
{
    // ==================== USER ACCOUNTS ====================

    public class UserAccountDTO
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an account can be returned with no last login time at all.
        /// </summary>
        public DateTime? LastLogin { get; set; }
    }

    /// <summary>
    /// Optional filters of the user list; a blank field is not applied.
    /// </summary>
    public class UserFilterDTO
    {
        public string? SearchTerm { get; set; }
        public string? Role { get; set; }
        public string? Department { get; set; }
        public string? Status { get; set; }
    }

    /// <summary>
    /// The only user shape here with a Password field. UpdateUserDTO has neither Password nor
    /// Username, so neither can be changed through an update in that shape.
    /// </summary>
    public class CreateUserDTO
    {
        public string Username { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
    }

    public class UpdateUserDTO
    {
        /// <summary>
        /// Picks the account to change. The other fields of an update are sent whole, not as a
        /// partial patch.
        /// </summary>
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    // ==================== GRADE DESCRIPTORS AND SCALES ====================

    public class GradeDescriptorDTO
    {
        public int DescriptorId { get; set; }
        public string Grade { get; set; } = string.Empty;
        public string DescriptorName { get; set; } = string.Empty;
        public string GradeLevel { get; set; } = string.Empty;
        public decimal MinMark { get; set; }
        public decimal MaxMark { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Defaults to true, so a descriptor built without setting this field is active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, never null, so a descriptor read without remarks can still be
        /// enumerated.
        /// </summary>
        public List<GradeRemarkDTO> Remarks { get; set; } = new();
    }

    public class GradeRemarkDTO
    {
        public int RemarkId { get; set; }
        /// <summary>
        /// Ties the remark to its GradeDescriptorDTO by DescriptorId.
        /// </summary>
        public int DescriptorId { get; set; }
        public decimal MinMark { get; set; }
        public decimal MaxMark { get; set; }
        public string RemarkText { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
    }

    public class GradeScaleFilterDTO
    {
        public string? GradeLevel { get; set; }
        public string? LevelType { get; set; }
        public string? Grade { get; set; }
    }

    /// <summary>
    /// A flat grade scale row. Here Descriptor and Remark are plain strings, not the nested
    /// GradeDescriptorDTO and GradeRemarkDTO.
    /// </summary>
    public class AdminGradeScaleDTO
    {
        public int GradeId { get; set; }
        public string Grade { get; set; } = string.Empty;
        public decimal MinMark { get; set; }
        public decimal MaxMark { get; set; }
        public string GradeLevel { get; set; } = string.Empty;
        public string Descriptor { get; set; } = string.Empty;
        public string Remark { get; set; } = string.Empty;
    }

    public class CreateAdminGradeScaleDTO
    {
        public string Grade { get; set; } = string.Empty;
        public decimal MinMark { get; set; }
        public decimal MaxMark { get; set; }
        public string GradeLevel { get; set; } = string.Empty;
        public string Descriptor { get; set; } = string.Empty;
        public string Remark { get; set; } = string.Empty;
    }

    /// <summary>
    /// Inherits every create field and adds GradeId, so an update carries the full row rather than
    /// just the changed fields.
    /// </summary>
    public class UpdateAdminGradeScaleDTO : CreateAdminGradeScaleDTO
    {
        public int GradeId { get; set; }
    }

    // ==================== SUBJECTS, HOLIDAYS, COMMENTS, TERMS ====================

    public class SubjectCategoryDTO
    {
        /// <summary>
        /// One shape serves reads and SaveSubjectAsync alike.
        /// </summary>
        public int SubjectId { get; set; }
        public string SubjectCode { get; set; } = string.Empty;
        public string SubjectName { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public bool IsCompulsory { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Like subjects, one shape is used both to read and to save a holiday.
    /// </summary>
    public class HolidayDTO
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Type { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    public class AdminCommentDTO
    {
        public int CommentId { get; set; }
        /// <summary>
        /// AcademicYear is a string here, while CommentDescriptorDTO holds it as an int.
        /// </summary>
        public string AcademicYear { get; set; } = string.Empty;
        public string Term { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string CommentType { get; set; } = string.Empty;
        public decimal MinMark { get; set; }
        public decimal MaxMark { get; set; }
        public string CommentText { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// A term keyed by AcademicYear and Term; IsActive is worked out from today's date.
    /// </summary>
    public class AdminTermSettingsDTO
    {
        public string AcademicYear { get; set; } = string.Empty;
        public string Term { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// ClosingDate is kept separately from EndDate, so the two can differ.
        /// </summary>
        public DateTime ClosingDate { get; set; }
        public bool IsActive { get; set; }
    }

    public class DashboardStatisticsDTO
    {
        /// <summary>
        /// Plain counts only, with no filter or period attached.
        /// </summary>
        public int TotalStudents { get; set; }
        public int TotalTeachers { get; set; }
        public int TotalPapers { get; set; }
        public int TotalTransactions { get; set; }
    }
}
