/*
 * Turns drawing commands given in paper millimetres into Revit detail curves, filled regions and
 * text notes in a single view. Points pass through P, which scales them by the view scale, shifts
 * them by this instance's placement slot and records the unscaled point in the running extents.
 * Circle and Text also record their outer corners, so Width and Height cover the drawn shapes.
 * Styles supplies the line, text and fill types, and Arial estimates text widths for fitting
 * bubbles, level marks and titles. Every call creates elements, so Revit requires an open
 * transaction on Doc.
 */
using Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>
/// Draws detail items in a view from paper millimetres, converting them to model feet through the view scale,
/// and keeps track of the extent of what has been drawn.
/// </summary>
sealed class Draft
{
    public readonly Document Doc;
    public readonly View View;
    private readonly double _scale;
    private readonly Styles _s;
    private readonly double _ox, _oy;
    /// <summary>
    /// Extents are kept in paper millimetres before scaling and offset. They start inverted, so
    /// Width and Height come out negative until the first point is recorded.
    /// </summary>
    public double MinX { get; private set; } = double.MaxValue;
    public double MinY { get; private set; } = double.MaxValue;
    public double MaxX { get; private set; } = double.MinValue;
    public double MaxY { get; private set; } = double.MinValue;
    public readonly List<TextNote> Texts = new();

    public Draft(Document doc, View view, Styles styles)
    {
        Doc = doc; View = view; _scale = view.Scale; _s = styles;
        // The slot k lays drawings out in rows of 20 cells, each 120 apart. For example, k = 45
        // gives column 5 and row 2, so the origin shifts by Geo.Ft(600) and Geo.Ft(240). This
        // offset is not multiplied by the view scale.
        int k = styles.NextPlace();
        _ox = Geo.Ft((k % 20) * 120.0);
        _oy = Geo.Ft((k / 20) * 120.0);
    }

    /// <summary>
    /// Divides millimetres by 1000 and then multiplies by the view scale. At scale 50, for example,
    /// 10 mm becomes Geo.Ft(0.5).
    /// </summary>
    public double F(double mm) => Geo.Ft(mm / 1000.0 * _scale);

    public XYZ P(double x, double y)
    {
        Grow(x, y);
        return new XYZ(F(x) + _ox, F(y) + _oy, 0);
    }

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    private void Grow(double x, double y)
    {
        MinX = Math.Min(MinX, x); MinY = Math.Min(MinY, y);
        MaxX = Math.Max(MaxX, x); MaxY = Math.Max(MaxY, y);
    }

    public DetailCurve? Line(double x1, double y1, double x2, double y2, string weight = "thin")
    {
        // Segments shorter than 1e-6 mm in both axes are skipped and return null, because a bound
        // line cannot be zero length.
        if (Math.Abs(x1 - x2) < 1e-6 && Math.Abs(y1 - y2) < 1e-6) return null;
        var d = Doc.Create.NewDetailCurve(View, Autodesk.Revit.DB.Line.CreateBound(P(x1, y1), P(x2, y2)));
        d.LineStyle = _s.Line(weight);
        return d;
    }

    public void Polyline(IList<(double x, double y)> pts, string weight = "thin", bool closed = false)
    {
        // With fewer than two points nothing is drawn, and the closing segment is added only for
        // three or more points.
        for (int i = 0; i + 1 < pts.Count; i++) Line(pts[i].x, pts[i].y, pts[i + 1].x, pts[i + 1].y, weight);
        if (closed && pts.Count > 2) Line(pts[^1].x, pts[^1].y, pts[0].x, pts[0].y, weight);
    }

    public void Rect(double x1, double y1, double x2, double y2, string weight = "thin")
        => Polyline(new[] { (x1, y1), (x2, y1), (x2, y2), (x1, y2) }, weight, true);

    public DetailCurve? Circle(double x, double y, double r, string weight = "thin")
    {
        // P records only the centre, so the corners of the circle's bounding square are added to
        // the extents here.
        Grow(x - r, y - r); Grow(x + r, y + r);
        var arc = Arc.Create(P(x, y), F(r), 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
        var d = Doc.Create.NewDetailCurve(View, arc);
        d.LineStyle = _s.Line(weight);
        return d;
    }

    public void Dot(double x, double y, double r)
    {
        // The disc outline is two half arcs joined end to end into one closed loop. Only the
        // centre enters the extents.
        var loop = new CurveLoop();
        loop.Append(Arc.Create(P(x, y), F(r), 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
        loop.Append(Arc.Create(P(x, y), F(r), Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
        FilledRegion.Create(Doc, _s.Solid, View.Id, new List<CurveLoop> { loop });
    }

    /// <summary>Hatched fill across a rectangle.</summary>
    public void Hatch(double x1, double y1, double x2, double y2, bool concrete = false)
    {
        var loop = new CurveLoop();
        var pts = new[] { P(x1, y1), P(x2, y1), P(x2, y2), P(x1, y2) };
        for (int i = 0; i < 4; i++) loop.Append(Autodesk.Revit.DB.Line.CreateBound(pts[i], pts[(i + 1) % 4]));
        // The concrete flag picks the Concrete fill type; otherwise the Diagonal type is used.
        FilledRegion.Create(Doc, concrete ? _s.Concrete : _s.Diagonal, View.Id, new List<CurveLoop> { loop });
    }

    public TextNote Text(double x, double y, string text, double size = 2.5, string align = "left", double angle = 0, bool bold = false)
    {
        var opts = new TextNoteOptions(_s.Text(size, bold))
        {
            HorizontalAlignment = align == "center" ? HorizontalTextAlignment.Center
                                : align == "right" ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left,
            VerticalAlignment = VerticalTextAlignment.Bottom,
            Rotation = angle * Math.PI / 180,
        };
        // A null text is measured as empty, but the original value is what goes to
        // TextNote.Create.
        var lines = (text ?? "").Split('\n');
        // The size is estimated as 0.75 × size per character of the longest line and 1.4 × size
        // per line. For "AB" at 2.5, that gives w = 3.75 and h = 3.5.
        double w = lines.Max(l => l.Length) * size * 0.75;
        double h = lines.Length * size * 1.4;
        double a = angle * Math.PI / 180;
        // Shifts the box to match the alignment: centred text starts at -w/2 and right-aligned
        // text at -w. The four corners are then rotated about the anchor into the extents.
        double ox = align == "center" ? -w / 2 : align == "right" ? -w : 0;
        foreach ((double lx, double ly) in new[] { (ox, 0.0), (ox + w, 0.0), (ox, h), (ox + w, h) })
            Grow(x + lx * Math.Cos(a) - ly * Math.Sin(a), y + lx * Math.Sin(a) + ly * Math.Cos(a));
        var tn = TextNote.Create(Doc, View.Id, P(x, y), text, opts);
        Texts.Add(tn);
        return tn;
    }

    /// <summary>Circled label, as on a grid bubble.</summary>
    public void Bubble(double x, double y, string text, double r = 3.2, double size = 2.5)
    {
        Circle(x, y, r);
        // The label has to fit inside the bubble, so its size shrinks to the width the circle leaves for it.
        var w = Arial.Width(text, 1);
        // Example: with r = 3.2 and a unit-size width of 2, the size becomes floor((6.4 - 2) / 2 ×
        // 10) / 10 = 2.2. A larger size is capped at that value, and empty text keeps the given
        // size.
        if (w > 0) size = Math.Min(size, Math.Floor(((2 * r - 2) / w) * 10) / 10);
        // The text is bottom-aligned, so the baseline drops half the size plus 0.2 to centre the
        // label in the circle.
        Text(x, y - size / 2 - 0.2, text, size, "center");
    }

    /// <summary>A chain of horizontal dimensions along a line of stops.</summary>
    public void Chain(double y, IList<double> stops, Func<int, string> value, double size = 2, double tick = 1.2)
    {
        if (stops.Count < 2) return;
        Line(stops.First(), y, stops.Last(), y);
        // Each stop gets a short 45° slash of length tick on each axis.
        foreach (var s in stops) Line(s - tick / 2, y - tick / 2, s + tick / 2, y + tick / 2, "medium");
        for (int i = 0; i + 1 < stops.Count; i++)
            if (stops[i + 1] - stops[i] >= 3) Text((stops[i] + stops[i + 1]) / 2, y + 0.6, value(i), size, "center");
    }

    public void ChainUp(double x, IList<double> stops, Func<int, string> value, double size = 2, double tick = 1.2)
    {
        if (stops.Count < 2) return;
        Line(x, stops.First(), x, stops.Last());
        foreach (var s in stops) Line(x - tick / 2, s - tick / 2, x + tick / 2, s + tick / 2, "medium");
        for (int i = 0; i + 1 < stops.Count; i++)
            if (stops[i + 1] - stops[i] >= 3) Text(x - 0.8, (stops[i] + stops[i + 1]) / 2, value(i), size, "center", 90);
    }

    /// <summary>Level line with a filled triangle and the level text above it.</summary>
    public void LevelMark(double x, double y, string text, double to, double size = 3)
    {
        // The level line reaches at least 3 either side of x and extends as far as `to`.
        Line(Math.Min(x - 3, to), y, Math.Max(x + 3, to), y);
        var loop = new CurveLoop();
        // The triangle's apex rests on (x, y) and its 3-wide top edge lies 2.6 above.
        loop.Append(Autodesk.Revit.DB.Line.CreateBound(P(x - 1.5, y + 2.6), P(x + 1.5, y + 2.6)));
        loop.Append(Autodesk.Revit.DB.Line.CreateBound(P(x + 1.5, y + 2.6), P(x, y)));
        loop.Append(Autodesk.Revit.DB.Line.CreateBound(P(x, y), P(x - 1.5, y + 2.6)));
        FilledRegion.Create(Doc, _s.Solid, View.Id, new List<CurveLoop> { loop });
        double w = Arial.Width(text, size);
        // The shelf runs from the triangle's right corner leftward past the text, ending 1.5
        // beyond its estimated width.
        Line(x + 1.5, y + 2.6, x - 1.5 - w - 1.5, y + 2.6);
        Text(x - 1.5 - w - 1, y + 2.6 + 0.7, text, size);
    }

    /// <summary>
    /// Matches how far LevelMark's shelf reaches left of x, so callers can leave room for it.
    /// </summary>
    public static double LevelMarkWidth(string text, double size = 3) => 1.5 + Arial.Width(text, size) + 1.5;

    /// <summary>Horizontal break line with a zigzag at its middle.</summary>
    public void Break(double x1, double y, double x2)
    {
        double m = (x1 + x2) / 2;
        // The line overshoots each end by 1, and the zigzag swings ±1.2 across a 2-wide span at
        // the midpoint.
        Polyline(new[] { (x1 - 1, y), (m - 1, y), (m - 0.4, y + 1.2), (m + 0.4, y - 1.2), (m + 1, y), (x2 + 1, y) });
    }

    /// <summary>Vertical break line with a zigzag at its middle.</summary>
    public void BreakUp(double x, double y1, double y2)
    {
        double m = (y1 + y2) / 2;
        Polyline(new[] { (x, y1 - 1), (x, m - 1), (x + 1.2, m - 0.4), (x - 1.2, m + 0.4), (x, m + 1), (x, y2 + 1) });
    }

    /// <summary>Underlined drawing title with its scale beside it.</summary>
    public void Title(double x, double y, string name, string scale)
    {
        Text(x, y, name, 5, "center", bold: true);
        // The underline is at least 20 wide, or otherwise the bold title width plus 4. The scale
        // text sits 1 to its right.
        double w = Math.Max(20, Arial.Width(name, 5, true) + 4);
        Line(x - w / 2, y - 1.2, x + w / 2, y - 1.2, "medium");
        Text(x + w / 2 + 1, y - 1, scale, 2.3);
    }
}

/// <summary>Arial glyph advance widths in 1/1000 em, used to estimate how wide a piece of text will be.</summary>
static class Arial
{
    // Cap height of Arial is 0.716 em; the TextNote is sized so its capital letters are this many mm tall.
    private const double CapHeight = 0.716;

    /// <summary>Width in drawing mm of `text` set at `size` mm. Bold runs ~6% wider.</summary>
    public static double Width(string text, double size, bool bold = false)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Characters from ' ' to '~' index the table by code minus 32; any other character counts
        // as 0.6 em.
        double sum = text.Sum(c => c >= ' ' && c <= '~' ? Widths[c - 32] / 1000.0 : 0.6);
        // The size is a cap height, so ems are scaled by size / 0.716. For example, 1.0 em at 2.5
        // gives about 3.49 mm.
        return sum * (bold ? 1.06 : 1.0) * size / CapHeight;
    }

    /// <summary>
    /// There are 95 entries, one per printable ASCII character.
    /// </summary>
    private static readonly short[] Widths =
    {
        278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,
        556,556,556,556,556,556,556,556,556,556,278,278,584,584,584,556,
        1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,
        667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,
        333,556,556,500,556,556,278,556,556,222,222,500,222,833,556,556,
        556,556,333,500,278,556,500,722,500,500,500,334,260,334,584
    };
}
