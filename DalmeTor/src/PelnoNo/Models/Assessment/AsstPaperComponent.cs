using System.ComponentModel.DataAnnotations;

namespace PelnoNo.Models.Assessment
{
    /// <summary>
    /// A component of an assessment paper; the dashboard counts the active ones.
    /// </summary>
    public class AsstPaperComponent
    {
        [Key]
        public int ComponentId { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
