/*
 * Holds what an import is asked to do and what it did. ImportOptions carries the switches: every
 * element kind, merging floors, beam levels and design default to on, and deleting missing
 * elements defaults to off. ImportReport gathers counts, lists and messages, and Text turns them
 * into one readable summary.
 */
using System.Collections.Generic;
using System.Linq;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;

namespace VelneNex;

public sealed class ImportOptions
{
    public bool Columns { get; set; } = true;
    public bool Beams { get; set; } = true;
    public bool Floors { get; set; } = true;
    public bool Walls { get; set; } = true;
    public bool DeleteMissing { get; set; }
    public bool MergeFloors { get; set; } = true;
    public bool BeamLevels { get; set; } = true;
    public AlignOptions Align { get; set; } = new();
    public bool Design { get; set; } = true;
}

public sealed class ImportReport
{
    public bool Preview { get; set; }
    public string Source { get; set; }                 // which ETABS model was imported
    public List<StoryMap> Stories { get; set; } = new();
    public List<GridMap> Grids { get; set; } = new();
    public List<Conflict> Conflicts { get; set; } = new();
    public List<string> Log { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Problems { get; set; } = new();
    public int Made { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int Missing { get; set; }
    public int Skipped { get; set; }
    public List<long> Created { get; set; } = new();

    public string Text()
    {
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(Source)) lines.Add(Source);
        lines.AddRange(Log);

        // Conflicts with severity "info" are left out of the summary; a conflict with any other
        // severity string is listed.
        var differences = Conflicts.Where(c => c.Severity != "info").ToList();
        if (differences.Count > 0)
        {
            lines.Add("");
            lines.Add("Where ETABS and the order differ:");
            lines.AddRange(differences.Select(c => "• " + c.Text));
        }
        if (Warnings.Count > 0)
        {
            lines.Add("");
            lines.Add("Warnings:");
            // Only the first 30 warnings are listed; with 42 warnings, the next line adds "… and
            // 12 more".
            lines.AddRange(Warnings.Take(30).Select(w => "• " + w));
            if (Warnings.Count > 30) lines.Add("• … and " + (Warnings.Count - 30) + " more");
        }
        if (Problems.Count > 0) { lines.Add(""); lines.AddRange(Problems.Select(p => "✗ " + p)); }
        // The empty strings added above become blank lines that separate the sections once the
        // lines are joined with bare newlines.
        return string.Join("\n", lines);
    }
}
