using System.Collections.Generic;

namespace VelneNex {
    /// <summary>Per-category switches + an `only` allow-list.</summary>
    public sealed class RebarOptions
    {
        /// <summary>
        /// Every category defaults to on, so a new instance covers beams, columns and slabs.
        /// </summary>
        public bool Beams { get; set; } = true;
        public bool Columns { get; set; } = true;
        public bool Slabs { get; set; } = true;
        /// <summary>Restrict a run to these category keys.</summary>
        public List<string> Only { get; set; } = new();
    }
}
