using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torbelio.Structure.Detailing;

/// <summary>Shop drawings and bar schedule for a whole structure.</summary>
public sealed class Detail
{
    public DetailingRules Rules { get; set; } = new();
    public List<BeamLine> Beams { get; set; } = new();
    public List<ColumnStack> Columns { get; set; } = new();
    public List<ColumnType> ColumnTypes { get; set; } = new();
    public List<SlabMesh> Slabs { get; set; } = new();
    public List<SlabExtra> SlabExtras { get; set; } = new();
    public List<SchedulePosition> Schedule { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Each lookup returns the first match, or null when none matches. With duplicate marks or
    /// keys, later entries are never found.
    /// </summary>
    public BeamLine? Beam(string mark) => Beams.FirstOrDefault(b => b.Mark == mark);
    public BeamLine? BeamOf(string memberKey) => Beams.FirstOrDefault(b => b.Members.Contains(memberKey));
    public ColumnStack? ColumnOf(string memberKey) => Columns.FirstOrDefault(c => c.Segments.Any(s => s.Key == memberKey));
}

public sealed class BeamLine
{
    public string Mark { get; set; } = "";
    public double Top { get; set; }
    public string Direction { get; set; } = ""; // "X", "Y" or "other"
    public Point3 Start { get; set; }
    public Point3 End { get; set; }
    public double Length { get; set; }
    public double Width { get; set; }
    public double Depth { get; set; }
    public bool Frame { get; set; }
    public double MainBar { get; set; }
    public int Number { get; set; }
    public double Fc { get; set; }
    public double Fy { get; set; }
    public List<string> Members { get; set; } = new(); // "B14:Span 2", engineer order
    public List<BeamSupport> Supports { get; set; } = new();
    public List<BeamSpan> Spans { get; set; } = new();
    public List<BarRun> Bars { get; set; } = new();
    public List<StirrupZone> Stirrups { get; set; } = new();
    public List<string> SameAs { get; set; } = new();

    /// <summary>Tops of other identical lines this one is the same as — drawn in the note.</summary>
    public List<double> AlsoAt { get; set; } = new();

    /// <summary>
    /// Member direction: the line segments followed when present, otherwise the straight run
    /// from Start to End.
    /// </summary>
    public List<Point3> Bends { get; set; } = new();
    /// <summary>
    /// Two points are just a straight line, so Bends only takes over from Start/End with three or
    /// more.
    /// </summary>
    public bool Bent => Bends is { Count: > 2 };

    /// <summary>Point at distance s along the (possibly bent) member.</summary>
    public Point3 At(double s)
    {
        if (Bent)
        {
            double run = 0;
            for (int i = 0; i + 1 < Bends.Count; i++)
            {
                var a = Bends[i];
                var b = Bends[i + 1];
                // Segment length is measured in plan only. Z is interpolated but adds nothing to
                // the distance, so s is a horizontal distance.
                double seg = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // A point exactly on a bend (within 1e-9) stays on the earlier segment. The last
                // segment also takes any s past the end, so the point is extrapolated beyond the
                // final bend.
                if (s <= run + seg + 1e-9 || i + 2 == Bends.Count)
                {
                    // A zero-length segment (repeated bend point) returns its start point instead
                    // of dividing by zero.
                    double u = seg <= 0 ? 0 : (s - run) / seg;
                    return new Point3(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u);
                }
                run += seg;
            }
        }
        // The straight case scales by Length, not by the Start–End distance. Length of zero or
        // less always returns Start.
        double t = Length <= 0 ? 0 : s / Length;
        return new Point3(Start.X + (End.X - Start.X) * t, Start.Y + (End.Y - Start.Y) * t,
                          Start.Z + (End.Z - Start.Z) * t);
    }

    /// <summary>Unit horizontal direction at distance s.</summary>
    public (double X, double Y) DirAt(double s)
    {
        var a = Start;
        var b = End;
        if (Bent)
        {
            double run = 0;
            for (int i = 0; i + 1 < Bends.Count; i++)
            {
                a = Bends[i];
                b = Bends[i + 1];
                double seg = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // When s lies past every segment, the loop ends with a and b on the last segment,
                // so that direction is used.
                if (s <= run + seg + 1e-9) break;
                run += seg;
            }
        }
        double n = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        // A degenerate segment falls back to +X rather than returning NaN.
        return n < 1e-12 ? (1, 0) : ((b.X - a.X) / n, (b.Y - a.Y) / n);
    }

    /// <summary>b x d in millimetres, e.g. «500x300».</summary>
    public string Section => Millimetres(Width) + "x" + Millimetres(Depth);

    /// <summary>
    /// Rounds to whole millimetres in invariant culture, so the text does not depend on the
    /// machine's locale. For example, 0.3 gives «300».
    /// </summary>
    private static string Millimetres(double m) => Math.Round(m * 1000).ToString("0", CultureInfo.InvariantCulture);
}

public sealed class BeamSupport
{
    public double At { get; set; }
    /// <summary>Clear width of the support.</summary>
    public double Width { get; set; }
    public string Kind { get; set; } = ""; // "column" | "beam" | "wall" | "free"
    public string By { get; set; } = ""; // member the support is
    public string Grid { get; set; } = ""; // nearest grid line crossing, e.g. «C»

    /// <summary>
    /// At is the support centre. For example, At 4.0 and Width 0.4 give 3.8 to 4.2.
    /// </summary>
    public double Left => At - Width / 2;
    public double Right => At + Width / 2;
}

public sealed class BeamSpan
{
    public double From { get; set; }
    public double To { get; set; }
    public double Clear => To - From;
    public double Width { get; set; }
    public double Depth { get; set; }
    public bool Cantilever { get; set; }
}

public sealed class Hook
{
    public int Angle { get; set; }
    public double Length { get; set; }

    /// <summary>
    /// A new instance on every read, so no two bar runs share a hook object and changing one leaves
    /// the others alone.
    /// </summary>
    public static Hook None => new();
}

public sealed class BarRun
{
    public string Pos { get; set; } = "";
    public int Count { get; set; }
    public double Diameter { get; set; }
    /// <summary>"top", "bottom", "corner", "starter"</summary>
    public string Face { get; set; } = "";
    /// <summary>"support", "span", "frame", "column", "slab"</summary>
    public string Role { get; set; } = "";
    /// <summary>0 next to the concrete, 1 next to the top/bottom bars.</summary>
    public int Layer { get; set; } = 1;
    public double From { get; set; }
    public double To { get; set; }
    public double Length { get; set; }
    public Hook StartHook { get; set; } = Hook.None;
    public Hook EndHook { get; set; } = Hook.None;
    public string Why { get; set; } = "";
    /// <summary>Column key when the run is a column bar.</summary>
    public string? Member { get; set; }

    public double Straight => To - From;
    public string Text => Count + "Ø" + Bars.Mm(Diameter) + " L=" + Bars.Mm(Length);
}

public sealed class StirrupZone
{
    public string Pos { get; set; } = "";
    public string TiePos { get; set; } = "";
    public double From { get; set; }
    public double To { get; set; }
    public double First { get; set; }
    public double Spacing { get; set; }
    public int Count { get; set; }
    public double Diameter { get; set; }
    public int Legs { get; set; }
    public string Kind { get; set; } = ""; // "support" | "span"
    public string Why { get; set; } = "";
    public string Text => Count + "Ø" + Bars.Mm(Diameter) + "@" + Bars.Mm(Spacing);
}

public sealed class ColumnStack
{
    public string Mark { get; set; } = "";
    public List<ColumnSegment> Segments { get; set; } = new();
    public string Place { get; set; } = "";
    public List<BarRun> Bars { get; set; } = new();
    public List<StirrupZone> Ties { get; set; } = new();
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// Segments are taken as ordered bottom to top. An empty stack reports 0 for both.
    /// </summary>
    public double Bottom => Segments.Count == 0 ? 0 : Segments[0].Bottom;
    public double Top => Segments.Count == 0 ? 0 : Segments[Segments.Count - 1].Top;

    /// <summary>The arrangement over one segment's height: corners even when the edges are not.</summary>
    public List<BarRun> BarsOf(ColumnSegment seg) => Bars
        .Where(b => b.Role == "column" && (b.Member == null
            ? Math.Abs(b.From - seg.Bottom) < 1e-6
            : b.Member == seg.Key))
        .OrderBy(b => b.Face == "corner" ? 1 : 0).ToList();

    /// <summary>The bars kept short of a transition, wrapped there and cast again.</summary>
    public List<BarRun> StartersOf(ColumnSegment seg) => Bars
        .Where(b => b.Role == "starter" && b.Member == seg.Key)
        .OrderBy(b => b.Face == "corner" ? 1 : 0).ToList();
}

public sealed class ColumnSegment
{
    public string Key { get; set; } = "";
    public string Section { get; set; } = "";
    public double Bottom { get; set; }
    public double Top { get; set; }
    public double B { get; set; }
    public double H { get; set; }
    /// <summary>Square or rectangle run through their own axes, or the edges along the grid.</summary>
    public double Angle { get; set; }
    public int BarsAlongB { get; set; }
    public int BarsAlongH { get; set; }
    public double Diameter { get; set; }
    /// <summary>Cross-bars stepping over the bars a tie does not reach — 1 for a two-bar tie.</summary>
    public int TieLegsB { get; set; }
    public int TieLegsH { get; set; }
    public List<TiePiece> TieSet { get; set; } = new();
    public double Joint { get; set; }
    public string From { get; set; } = "";

    /// <summary>H / B: 0 is a wall between pilasters, 1 a square or round column.</summary>
    public double Ratio { get; set; }

    /// <summary>
    /// The corner bars when they are not the edge bars, on a square or a rectangle
    /// detailed in its own axes. 0 when there are none.
    /// </summary>
    public double CornerDiameter { get; set; }

    /// <summary>
    /// The segment's own grade and yield, carried from the member: one column can change both at a
    /// level above the foundation. 0 leaves the column the detailer's own grade is, so a hand-built
    /// stack still checks.
    /// </summary>
    public double Fc { get; set; }

    public double Fy { get; set; }

    /// <summary>
    /// The Ast the interaction used: the larger demand and steel in the combos side by side. Zero
    /// when the check was not run.
    /// </summary>
    public double DesignArea { get; set; }
    /// <summary>
    /// Corner bars sit on both faces and would be counted twice. For example, 3 along B and 4 along
    /// H gives 2·7−4 = 10. Zero when either count is not set.
    /// </summary>
    public int TotalBars => BarsAlongB > 0 && BarsAlongH > 0 ? 2 * (BarsAlongB + BarsAlongH) - 4 : 0;
    /// <summary>
    /// Diameters less than 0.0005 apart count as the same bar, so a corner equal to the edge bar
    /// does not split the text or area. It also needs at least four bars to have four corners.
    /// </summary>
    public bool HasCorners => CornerDiameter > 0 && Math.Abs(CornerDiameter - Diameter) > 0.0005 && TotalBars >= 4;
    /// <summary>The bar a cage can slide on: the corners are built away the moment the edges are not.</summary>
    public double SmallestBar => HasCorners ? Math.Min(Diameter, CornerDiameter) : Diameter;

    /// <summary>The arrangement, «4Ø20+4Ø25» with the corner bars last.</summary>
    public string BarsText => HasCorners
        ? (TotalBars - 4) + "Ø" + Bars.Mm(Diameter) + "+4Ø" + Bars.Mm(CornerDiameter)
        : TotalBars + "Ø" + Bars.Mm(Diameter);

    /// <summary>Area of this segment, in m2 — the mixed corners counted at their own bar.</summary>
    public double SteelArea => HasCorners
        ? (TotalBars - 4) * Bars.Area(Diameter) + 4 * Bars.Area(CornerDiameter)
        : TotalBars * Bars.Area(Diameter);
}

public sealed class TiePiece
{
    public string Kind { get; set; } = ""; // "perimeter", "cross", "diamond"
    public List<Point3> Points { get; set; } = new();
    public string Holds { get; set; } = ""; // why a cross or a diamond is there
    public int LegsB { get; set; }
    public int LegsH { get; set; }
    public string Pos { get; set; } = "";
}

public sealed class SlabMesh
{
    public string Mark { get; set; } = "";
    public List<string> Panels { get; set; } = new();
    public double Top { get; set; }
    public double Thickness { get; set; }
    /// <summary>Layers over this slab: two without a top mesh, four with one.</summary>
    public int Layers => TopLayer ? 4 : 2;
    public bool TopLayer { get; set; } = true;
    public double Area { get; set; }
    public double Diameter { get; set; }
    public double Spacing { get; set; }
    public double Length { get; set; }
    /// <summary>A mark goes where a bar ends or a direction changes.</summary>
    public List<Point3> LabelsAt { get; set; } = new();
    public SlabCheck? Check { get; set; }

    public string Text => "Ø" + Bars.Mm(Diameter) + "@" + Bars.Mm(Spacing) + (TopLayer ? " top & bottom" : " bottom");

    /// <summary>Area of steel per metre width one layer provides.</summary>
    public double Capacity => Bars.Area(Diameter) / Spacing;
}

/// <summary>How a panel's bottom steel compares with the slab ETABS designed.</summary>
public sealed class SlabCheck
{
    public string Source { get; set; } = ""; // "area design" | "shell design"
    public int Elements { get; set; }
    public double TopX { get; set; }
    public double TopY { get; set; }
    public double BottomX { get; set; }
    public double BottomY { get; set; }
    public double Typical { get; set; }
    public string? RulesMesh { get; set; }
    public int TooThin { get; set; }
}

public sealed class SlabExtra
{
    public string Mark { get; set; } = "";
    public List<string> Panels { get; set; } = new();
    public string Mesh { get; set; } = "";
    public double Top { get; set; }
    public string Face { get; set; } = ""; // "bottom" | "top"
    public string Direction { get; set; } = ""; // "X" | "Y"
    public double Diameter { get; set; }
    public double Spacing { get; set; }
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double Need { get; set; }
    public double MeshGives { get; set; }
    public int Count { get; set; }
    public double Length { get; set; }
    public string Pos { get; set; } = "";

    public string Text => "+Ø" + Bars.Mm(Diameter) + "@" + Bars.Mm(Spacing) + " " + Face.ToUpperInvariant() + " " + Direction;
}

public sealed class ColumnType
{
    public string Mark { get; set; } = "";
    public int Count { get; set; }
    public List<string> Places { get; set; } = new();
}

public sealed class SchedulePosition
{
    public string Group { get; set; } = ""; // "BEAMS", "COLUMNS", "SLABS"
    public string Pos { get; set; } = "";
    public double Diameter { get; set; }
    public string Shape { get; set; } = "";
    public List<double> Dims { get; set; } = new();
    public double Length { get; set; }
    public int Count { get; set; }
    private double _unit;
    /// <summary>
    /// A positive value set here overrides the weight worked out from the diameter. Zero or
    /// negative falls back to Bars.Weight.
    /// </summary>
    public double UnitWeight { get => _unit > 0 ? _unit : Bars.Weight(Diameter); set => _unit = value; }
    /// <summary>
    /// Rounded to two decimals. For example, 10 bars × 3.5 × 0.888 = 31.08.
    /// </summary>
    public double Weight => Math.Round(Count * Length * UnitWeight, 2);
}
