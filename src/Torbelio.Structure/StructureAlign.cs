using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Torbelio.Structure;

/// <summary>
/// The merge contract. This is the only seam between the backends and the
/// solver; no knowledge of ETABS, Revit, or the order schema crosses it.
/// </summary>
public sealed class OrderFrame
{
    /// <summary>Bottom-up, strictly increasing.</summary>
    public List<OrderLevel> Levels { get; set; } = new();
    public List<OrderGrid> Grids { get; set; } = new();
}

public sealed class OrderLevel
{
    /// <summary>The story_plans key, e.g. "Level 3". The durable identity.</summary>
    public string Name { get; set; }
    /// <summary>Structural level elevation, metres, datum origin. ETABS elevation is copied verbatim.</summary>
    public double Elevation { get; set; }
    /// <summary>False means call with Revit Structure unchecked.</summary>
    public bool Structural { get; set; }
}

public sealed class OrderGrid
{
    public string Label { get; set; }
    /// <summary>Grid line in plan, metres, datum origin. Straight, columns-only scope.</summary>
    public double X1 { get; set; }
    /// <summary>
    /// Together with X1, this is the start point. X2 and Y2 give the end, in the same metres and
    /// datum origin.
    /// </summary>
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
}

// ── Options the panel fills in and hands over ───────────────────────────────

public sealed class AlignOptions
{
    /// <summary>
    /// ETABS story to schedule name, e.g. "5" -> "Level 5". Honoured only when
    /// the spreadsheet carries no name for that story (order_wins).
    /// </summary>
    public Dictionary<string, string> Stories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>ETABS grid label to user-confirmed ordinate, metres, datum origin.</summary>
    public Dictionary<string, double> Grids { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Storey-height tolerance, metres. The geometry is a bridge and says so.</summary>
    public double LevelTolerance { get; set; } = 0.30;
    /// <summary>A grid off by more than this is warned on, separately. 0.5 m lets a 3-degree-rotated grid through (>44 m long).</summary>
    public double GridWarning { get; set; } = 0.50;
    /// <summary>When the panel chose a schedule, its names win. Geometry cannot name floors.</summary>
    public bool OrderWins { get; set; } = true;
}

// ── What the preview reports before anything is called ──────────────────────

public sealed class StoryMap
{
    public string Story { get; set; }
    /// <summary>
    /// Delta subtracts this from Elevation, so both must be in the same units and from the same
    /// origin.
    /// </summary>
    public double Etabs { get; set; }
    public string Level { get; set; }
    public double Elevation { get; set; }
    public bool New { get; set; }
    /// <summary>How the name was decided: "by elevation", "from schedule", "unnamed".</summary>
    public string How { get; set; }
    /// <summary>
    /// Rounded to six decimals so floating-point noise in the subtraction reads as zero: 12.3 -
    /// 12.0 gives 0.3, not 0.30000000000000071. A positive value means the level sits above the
    /// ETABS story.
    /// </summary>
    public double Delta => Math.Round(Elevation - Etabs, 6);
}

public sealed class GridMap
{
    public string Label { get; set; }
    public string Axis { get; set; }
    public double Etabs { get; set; }
    public double Ordinate { get; set; }
    public string How { get; set; }
    /// <summary>
    /// Uses the same six-decimal rounding as StoryMap.Delta. A positive value means the confirmed
    /// ordinate is greater than the ETABS value.
    /// </summary>
    public double Delta => Math.Round(Ordinate - Etabs, 6);
}

public sealed class Conflict
{
    /// <summary>level_duplicate | level_close | level_out_of_order | level_missing |
    /// grid_large | grid_unmatched | grid_runs_on | duplicate_label | unnamed.</summary>
    public string Kind { get; set; }
    /// <summary>The story or gridline the message is about.</summary>
    public string Subject { get; set; }
    /// <summary>How far out, metres; 0 when the conflict is not a distance.</summary>
    public double Delta { get; set; }
    /// <summary>question | grid_big | detail | info</summary>
    public string Severity { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// Lets a list of conflicts show directly as their messages.
    /// </summary>
    public override string ToString() => Text;
}
