using System.Collections.Generic;

namespace ObvoTix.DTOs
{
    // Grid only
    public class AnalysisResponse
    {
        /// <summary>
        /// The collections below start empty, never null, so a request with no data gives an empty
        /// grid.
        /// </summary>
        public string Message { get; set; }

        // FINAL GRID DATA
        public List<AnalysisGridRow> GridRows { get; set; } = new();

        // Flexible columns
        public List<string> SubjectColumns { get; set; } = new();

        // Flexible component names
        public List<string> ComponentRows { get; set; } = new();
    }
}
