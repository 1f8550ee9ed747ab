namespace PelnoNo.DTOs.Comment
{
    // The strings the service checks for blanks are nullable, so a blank one reaches those checks
    // and their messages instead of being refused first by the automatic model validation.

    /// <summary>
    /// A set of report comments for one academic year, term, class and comment type; its texts
    /// each cover a band of marks.
    /// </summary>
    public class CommentDescriptorDTO
    {
        public int CommentDescriptorId { get; set; }
        public int AcademicYear { get; set; }
        public string? Term { get; set; }
        public string? Class { get; set; }
        public string? CommentType { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class UpdateCommentDescriptorDTO : CommentDescriptorDTO
    {
    }

    /// <summary>
    /// Filters for the descriptor list; a null or blank field is not applied.
    /// </summary>
    public class CommentFilterDTO
    {
        public int? AcademicYear { get; set; }
        public string? Term { get; set; }
        public string? Class { get; set; }
        public string? CommentType { get; set; }
    }

    /// <summary>
    /// One comment of a descriptor, given for marks from MinMark to MaxMark (both included).
    /// </summary>
    public class CommentTextDTO
    {
        public int CommentTextId { get; set; }
        public int CommentDescriptorId { get; set; }
        public string? CommentText { get; set; }
        public decimal MinMark { get; set; }
        public decimal MaxMark { get; set; }
    }

    public class CommentTypeDTO
    {
        public int CommentTypeId { get; set; }
        public string? CommentType { get; set; }
    }

    public class CommentByMarkRequestDTO
    {
        public int AcademicYear { get; set; }
        public string? Term { get; set; }
        public string? Class { get; set; }
        public string? CommentType { get; set; }
        public decimal Mark { get; set; }
    }

    /// <summary>
    /// Comments to add to the descriptor of one period; the descriptor is created when missing.
    /// Only CommentText, MinMark and MaxMark of each comment are read.
    /// </summary>
    public class CommentBulkInsertDTO
    {
        public int AcademicYear { get; set; }
        public string? Term { get; set; }
        public string? Class { get; set; }
        public string? CommentType { get; set; }
        public List<CommentTextDTO> Comments { get; set; } = new();
    }

    /// <summary>
    /// Source and target periods for copying comments. A blank TargetCommentType keeps the
    /// source comment type.
    /// </summary>
    public class CommentCopyDTO
    {
        public int SourceAcademicYear { get; set; }
        public string? SourceTerm { get; set; }
        public string? SourceClass { get; set; }
        public string? SourceCommentType { get; set; }
        public int TargetAcademicYear { get; set; }
        public string? TargetTerm { get; set; }
        public string? TargetClass { get; set; }
        public string? TargetCommentType { get; set; }
    }

    /// <summary>
    /// The outcome of checking a descriptor's mark ranges: one message per gap, overlap or
    /// invalid range.
    /// </summary>
    public class ValidationResultDTO
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
