/*
 * One analysis grid row: a student's identity and grouping fields plus one text value per subject,
 * keyed by subject name.
 */
using System.Collections.Generic;

namespace ObvoTix.DTOs
{
    // GRID ONLY
    public class AnalysisGridRow
    {
        // Student identity
        public string StudentNumber { get; set; }

        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>
        /// Trim drops the stray space when a part is missing, e.g. "Ann" and null give "Ann".
        /// </summary>
        public string StudentName => $"{FirstName} {LastName}".Trim();

        public string OtherName { get; set; }

        public string Class { get; set; }
        public string Stream { get; set; }
        public string Category { get; set; }

        public string RowType { get; set; }

        public Dictionary<string, string> SubjectValues { get; set; } = new();
    }
}
