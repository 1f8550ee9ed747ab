/*
 * Filter values for an analysis query; Status defaults to "ACTIVE" unless the caller sets it.
 */
namespace ObvoTix.DTOs
{
    public class AnalysisRequest
    {
        public string AcademicYear { get; set; }
        public string Term { get; set; }
        public string Class { get; set; }
        public string Stream { get; set; }
        public string Category { get; set; }
        public string Status { get; set; } = "ACTIVE";
    }
}
