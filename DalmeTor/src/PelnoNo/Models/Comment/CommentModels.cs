using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelnoNo.Models.Comment
{
    /// <summary>
    /// The comments of one academic year, term, class and comment type. A soft delete clears
    /// IsActive; an inactive descriptor is still listed but gives no comment by mark.
    /// </summary>
    public class CommentDescriptor
    {
        [Key]
        public int CommentDescriptorId { get; set; }

        public int AcademicYear { get; set; }

        [MaxLength(50)]
        public string Term { get; set; } = string.Empty;

        [MaxLength(50)]
        public string Class { get; set; } = string.Empty;

        [MaxLength(100)]
        public string CommentType { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// One comment of a descriptor for the marks MinMark to MaxMark, both included. A soft delete
    /// clears IsActive, and an inactive text is no longer read by any call.
    /// </summary>
    public class CommentText
    {
        [Key]
        public int CommentTextId { get; set; }

        public int CommentDescriptorId { get; set; }

        [MaxLength(1000)]
        public string Text { get; set; } = string.Empty;

        [Column(TypeName = "decimal(5, 2)")]
        public decimal MinMark { get; set; }

        [Column(TypeName = "decimal(5, 2)")]
        public decimal MaxMark { get; set; }

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// A kind of comment (e.g. class teacher, head teacher); descriptors name it by Name.
    /// </summary>
    public class CommentType
    {
        [Key]
        public int CommentTypeId { get; set; }

        [MaxLength(100)]
        public string Name { get; set; } = string.Empty;
    }
}
