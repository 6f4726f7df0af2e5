/*
 * Holds a run's log, warnings, created rebar ids and counts, and renders them as one text.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelneNex {
    public sealed class RebarReport
    {
        public List<string> Log { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>Rebar element ids the plugin created.</summary>
        public List<long> Created { get; set; } = new();
        public int Made { get; set; }
        public int Deleted { get; set; }
        public string? Report { get; set; }
        public string? Timing { get; set; }

        /// <summary>
        /// Only the first forty warnings are bulleted after the log lines, so with 50 warnings, 10
        /// are left out of the text.
        /// </summary>
        public string Text() => string.Join("\n", Log.Concat(Warnings.Take(40).Select(w => "• " + w)));
    }
}
