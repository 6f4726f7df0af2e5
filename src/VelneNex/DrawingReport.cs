/*
 * Holds the switches and drawing-number prefix a drawing run takes, and the report it returns with
 * log lines, warnings, sheets and an optional PDF path.
 */
using Autodesk.Revit.DB;

namespace VelneNex;

public sealed class DrawingOptions
{
    public string? Pdf { get; set; }
    public bool Plans { get; set; } = true;
    public bool Columns { get; set; } = true;
    public bool Beams { get; set; } = true;
    public bool Slabs { get; set; } = true;
    public bool Schedules { get; set; } = true;
    /// <summary>Drawing numbers begin with this.</summary>
    public string Prefix { get; set; } = "S-";
}

public sealed class DrawingReport
{
    public string? Pdf { get; set; }
    public List<string> Log { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<(string Number, string Name)> Sheets { get; set; } = new();
    /// <summary>
    /// Log lines come first, then one indented line per sheet with its number and name, then each
    /// warning after a bullet.
    /// </summary>
    public string Text() => string.Join("\n",
        Log.Concat(Sheets.Select(s => $"  {s.Number}  {s.Name}")).Concat(Warnings.Select(w => "• " + w)));
}
