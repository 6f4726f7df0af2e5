using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>
/// Draws a beam's reinforcement plan: bar layout, ties, spans and supports as the engine laid them
/// out, as Revit detail lines.
/// </summary>
internal static class BeamDrawing
{
    /// <summary>Page units per metre, horizontally (<c>H</c>) and vertically (<c>V</c>); in millimetres
    /// that is 1:50 and 1:25.</summary>
    public const double H = 20.0, V = 40.0;

    private const double BarText = 2.5;
    private const double LengthText = 2.0;
    private const double PosR = 4.0;
    private const double PosText = 3.0;
    private const double StirrupText = 2.5;
    private const double GridR = 4.0;
    private const double GridText = 4.0;
    private const double DimText = 2.5;
    private const double LevelText = 3.4;
    private const double Row = 10.0;

    /// <summary>What a drawing left on the page, in page units, for the ribbon op to place the next one.</summary>
    public sealed class Result { public double Width, Top, Bottom; }

    public static Result Draw(Draft d, BeamLine line, DetailingRules r, Func<double, string> sectionAt = null)
    {
        // z in metres above the beam top; page distance grows downwards.
        double Y(double zRel) => zRel * V;

        double depth = line.Depth;
        double datum = Y(-depth);                          // the beam soffit

        d.Line(X(0), 0, X(line.Length), 0, "medium");    // top
        d.Line(X(0), datum, X(line.Length), datum, "medium");

        // An end of the span is a line; any other support is hatched over its width, and a column
        // also carries on above and below the beam.
        foreach (var s in line.Supports)
        {
            if (s.Kind == "end")
            {
                d.Line(X(s.At), 0, X(s.At), datum, "medium");
            }
            else
            {
                d.Hatch(X(s.Left), datum, X(s.Right), 0);
                d.Rect(X(s.Left), datum, X(s.Right), 0, "medium");
                if (s.Kind == "column")                    // the column carries on above and below
                {
                    d.Line(X(s.Left), 0, X(s.Left), 5, "medium");
                    d.Line(X(s.Right), 0, X(s.Right), 5, "medium");
                    d.Break(X(s.Left), 5, X(s.Right));
                    d.Line(X(s.Left), datum, X(s.Left), datum - 5, "medium");
                    d.Line(X(s.Right), datum, X(s.Right), datum - 5, "medium");
                    d.Break(X(s.Left), datum - 5, X(s.Right));
                }
            }
        }

        // Height chain on the left of the span, then a level mark for the top.
        double xh = Math.Min(0, line.Supports.Count > 0 ? line.Supports.Min(s => X(s.Left)) : 0);
        d.ChainUp(xh - 3, new List<double> { datum, 0 }, i => Mm(depth), DimText, 1.2);
        d.LevelMark(xh - 12, 0, Labels.Elev(line.Top), X(0), LevelText);

        // Bar labels go into lanes above the beam and below it, so leaders and labels never meet.
        var up = new Lanes(new[] { 10.5, 20.5 }, +1);
        var dn = new Lanes(new[] { datum - 15, datum - 15 - Row, datum - 15 - H }, -1);

        // Runs at the same place are named together, continuous bars first.
        foreach (var group in line.Bars
            .GroupBy(b => (b.Face, b.Role, b.Layer, Math.Round(b.From, 3), Math.Round(b.To, 3)))
            .OrderBy(g => g.Key.Role == "continuous" ? 0 : 1).ThenBy(g => g.Key.Item4).ToList())
        {
            // Runs in a group share face, role and layer, so the thickest run stands for all of
            // them and sets the bar's height.
            var runs = group.OrderByDescending(x => x.Diameter).ToList();
            var b = runs[0];
            double sd = b.Diameter, y;

            // Diameter is in metres here but StirrupBar is in millimetres, hence the /1000. For
            // cover 0.03, a 10 mm stirrup and a 0.016 bar, the axis is 0.048 m in, which is 1.92
            // page units. Extra layers step a further 1.4 per layer towards mid-depth.
            if (b.Face == "top")    y = Y(-(r.BeamCover + r.StirrupBar / 1000.0 + sd / 2)) - (b.Role == "extra" ? 1.4 * b.Layer : 0);
            else if (b.Face == "bottom") y = datum - Y(-(r.BeamCover + r.StirrupBar / 1000.0 + sd / 2)) + (b.Role == "extra" ? 1.4 * b.Layer : 0);
            else y = datum / 2; // a side bar, at mid-depth.
            // Top bars hook downwards and every other face hooks upwards, so hooks always turn
            // into the beam.
            int hookSide = b.Face == "top" ? -1 : 1;
            // datum is negative, so this is positive: 55% of the drawn depth. For a 0.5 m beam,
            // datum is -20 and a hook is capped at 11, so hooks from the two faces cannot cross.
            double maxLeg = -datum * 0.55; // keep the hooks off the middle of the page
            d.Line(X(b.From), y, X(b.To), y, "bar");
            if (b.StartHook.Angle > 0) d.Line(X(b.From), y, X(b.From), y + hookSide * Math.Min(Y(b.StartHook.Length), maxLeg), "bar");
            if (b.EndHook.Angle > 0)   d.Line(X(b.To), y, X(b.To), y + hookSide * Math.Min(Y(b.EndHook.Length), maxLeg), "bar");

            // Extra bars are labelled over their first support, continuous bars at 0.4 of the length,
            // the others midway.
            var supAt = line.Supports.Where(s => s.Kind != "end" && s.At >= b.From && s.At <= b.To)
                .Select(s => s.At).ToList();
            double lx = b.Role == "extra" && supAt.Count > 0 ? supAt[0] : b.Role == "continuous" ? line.Length * 0.40 : (b.From + b.To) / 2;
            // Keeps the leader 0.2 m inside the bar. On a bar shorter than 0.4 m the outer Max
            // wins, so the leader sits at From + 0.2.
            lx = Math.Max(b.From + 0.2, Math.Min(b.To - 0.2, lx));

            var lanes = b.Face == "bottom" ? dn : up;
            string cs = string.Join("+", runs.Select(x => x.Count + "Ø" + Bars.Mm(x.Diameter))) + (b.Role == "continuous" ? " Cont." : "");
            // Reserves the span from the leftmost position bubble to the end of the bar text, plus
            // 1 of margin.
            double lt = lanes.Place(X(lx) - LabelLeft(runs.Count), X(lx) + 1.5 + Arial.Width(cs, BarText) + 1);
            Label(d, X(lx), lt, runs.Select(x => x.Pos).ToList(), cs, b.Length);
            d.Line(X(lx), lt, X(lx), y, "thin");
            d.Dot(X(lx), y, 0.5);
        }

        // Grid bubbles over the supports: the crossing grid, and the beam's own grid above it.
        double gy = Math.Max(30.5, up.Highest + 10); // clear of the leaders above
        string own = OwnGrid(line);
        foreach (var s in line.Supports.Where(x => !string.IsNullOrEmpty(x.Grid) && !x.Grid.StartsWith("(")))
        {
            var names = s.Grid.Split('/');
            // When own is null, this is the first name of the pair.
            string far = names.FirstOrDefault(n => n != own) ?? names.Last();
            double gx = X(s.At);
            d.Line(gx, 1, gx, gy + 7, "thin");
            bool both = names.Any(n => n != own);
            double by = gy + 7 + 4;
            // When both names are drawn, the own bubble sits one diameter plus 0.5 above the
            // crossing grid.
            if (own != null) d.Bubble(gx, both ? by + 8 + 0.5 : by, own, GridR, GridText);
            if (both || own == null) d.Bubble(gx, by, far, GridR, GridText);
        }

        // Span chain between the supports.
        var cols = line.Supports.Select(x => X(x.At)).Distinct().OrderBy(x => x).ToList();
        var vals = line.Supports.Select(x => x.At).Distinct().OrderBy(x => x).ToList();
        d.Chain(gy, cols, i => Mm(vals[i + 1] - vals[i]), DimText, 1.2);

        // Stirrup zones: end zones get a chain from their support, every zone a bracket, its text and
        // its position bubbles.
        double y0 = datum - 6.5;          // end-zone chains
        // Drops the zone row below the lowest bottom label lane whenever labels pushed that far
        // down.
        double y1 = Math.Min(datum - 15 - 30, dn.Lowest - 10 - 3); // below the lowest bar label
        foreach (var z in line.Stirrups)
        {
            if (z.Kind == "end")
            {
                var sp = line.Spans.FirstOrDefault(x => z.First >= x.From - 0.01 && z.First <= x.To + 0.01);
                // The zone hangs from the span start if its first stirrup sits FirstStirrup from
                // that start, within 0.01 m; otherwise it hangs from the span end.
                double a = sp == null ? z.From : (Math.Abs(z.First - (sp.From + r.FirstStirrup)) < 0.01 ? sp.From : sp.To);
                // Takes the zone end farther from the support, so the chain runs from the support
                // across the whole zone.
                double c = Math.Abs(a - z.From) < Math.Abs(a - z.To) ? z.To : z.From;
                d.Chain(y0, new List<double> { X(Math.Min(a, c)), X(Math.Max(a, c)) }, i => Mm(Math.Max(a, c) - Math.Min(a, c)), DimText, 1);
            }

            double x = X(z.From), x1 = X(z.To);
            d.Line(x + 0.5, y1 - 0.8, x1 - 0.5, y1 - 0.8, "thin");
            d.Line(x + 0.5, y1 - 1.5, x + 0.5, y1 - 0.1, "thin");
            d.Line(x1 - 0.5, y1 - 1.5, x1 - 0.5, y1 - 0.1, "thin");
            d.Text((x + x1) / 2, y1, z.Text, StirrupText, "center");
            var poss = new List<string> { z.Pos };
            if (!string.IsNullOrEmpty(z.TiePos)) poss.AddRange(z.TiePos.Split('+'));
            // Centres the bubbles 8.6 apart on the zone's middle; three bubbles sit at -8.6, 0 and
            // +8.6.
            for (int i = 0; i < poss.Count; i++) d.Bubble((x + x1) / 2 + (i - (poss.Count - 1) / 2.0) * 8.6, y1 - 1.5 - 4, poss[i], PosR, PosText);
            d.Rect((x + x1) / 2 - 2.2, y1 + 2.5 + 1.2, (x + x1) / 2 + 2.2, y1 + 2.5 + 3.6, "thin");
        }

        // Section marks at the middle of every clear span longer than 1.5 m, named by sectionAt.
        if (sectionAt != null)
        {
            foreach (var sp in line.Spans.Where(x => x.Clear > 1.5))
            {
                double xm = sp.From + sp.Clear * 0.5;
                string s = sectionAt(xm);
                if (string.IsNullOrEmpty(s)) continue;
                double cx = X(xm);
                // Cut marks sit at the two ends of the cut line; the tail points away from the beam.
                foreach (var (ex, dir) in new[] { (4.0, 1), (datum - 4.0, -1) })
                {
                    d.Line(cx, ex, cx, ex + dir * 3.5, "medium");
                    d.Line(cx, ex + dir * 3.5, cx + 3, ex + dir * 3.5, "medium");
                    d.Text(cx - 2.4, ex + dir * 3.5 - (dir > 0 ? 0.5 : 2.5), s, 2.5, "center");
                }
            }
        }

        double y2 = y1 - 8 - 12; // the mark below the stirrup zones
        d.Title(X(line.Length) / 2, y2, line.Mark, "H Scale 1:50 / V Scale 1:25");
        var notes = new List<string>();
        if (line.SameAs.Count > 0) notes.Add("same as " + string.Join(", ", line.SameAs));
        if (line.AlsoAt.Count > 0) notes.Add("also at " + string.Join(", ", line.AlsoAt.Select(Labels.Elev)));
        if (notes.Count > 0) d.Text(X(line.Length) / 2, y2 - 6, "(" + string.Join("; ", notes) + ")", 2, "center");

        // The upper grid bubble's centre sits at gy + 19.5 and its radius of 4 reaches gy + 23.5,
        // so Top clears it.
        return new Result { Width = X(line.Length) + 30, Top = gy + 7 + 16 + 1, Bottom = y2 - 8 };
    }

    /// <summary>How far a label's position bubbles reach left of its leader.</summary>
    static double LabelLeft(int bubbles) => 0.6 + bubbles * 8.4;

    /// <summary>Position bubbles left of the leader, the bar text above the label line and the length below it.</summary>
    static void Label(Draft d, double x, double y, List<string> positions, string text, double length)
    {
        for (int i = 0; i < positions.Count; i++)
            d.Bubble(x - 0.6 - PosR - (positions.Count - 1 - i) * 8.4, y + PosR - 1, positions[i] ?? "?", PosR, PosText);
        d.Text(x + 0.6, y + 0.4, text, BarText, "left");
        d.Line(x, y, x + 1.5 + Arial.Width(text, BarText), y, "thin");
        d.Text(x + 0.6, y - 0.6 - LengthText, "L=" + Mm(length), LengthText, "left");
    }

    static string OwnGrid(BeamLine line)
    {
        var sets = line.Supports.Where(s => !string.IsNullOrEmpty(s.Grid) && !s.Grid.StartsWith("(")).Select(s => s.Grid.Split('/')).ToList();
        if (sets.Count == 0) return null;
        // The own grid is the first name common to every support's grid pair. It is null when the
        // supports share none.
        return sets.Skip(1).Aggregate((IEnumerable<string>)sets[0], (acc, x) => acc.Intersect(x)).FirstOrDefault();
    }

    // — Placing labels vertically between dimension chains ------------------------------------------

    /// <summary>Reserves a vertical lane per row and places each label at the first free one, so that a
    /// label never meets another label. Lanes are created downwards (<paramref name="sign"/>
    /// -1) or upwards as the ones already in use are taken.</summary>
    private sealed class Lanes
    {
        private readonly List<double> _y;
        private readonly List<List<(double A, double B)>> _taken;
        private readonly List<double> _used = new();
        public readonly int Sign;
        public Lanes(IEnumerable<double> rows, int sign)
        {
            _y = rows.ToList();
            _taken = _y.Select(_ => new List<(double A, double B)>()).ToList();
            Sign = sign;
        }
        /// <summary>
        /// Before any placement, this reports the first row so that callers still get a usable
        /// height.
        /// </summary>
        public double Highest => _used.Count > 0 ? _used.Max() : _y[0];
        public double Lowest => _used.Count > 0 ? _used.Min() : _y[0];

        public double Place(double a, double b)
        {
            for (int i = 0; ; i++)
            {
                // The new lane is always empty, so the loop ends at most one row past the existing
                // lanes.
                if (i == _y.Count) { _y.Add(_y[^1] + Sign * Row); _taken.Add(new()); }
                // The overlap test is strict, so labels that only touch at an edge may share a
                // lane.
                if (!_taken[i].Any(x => a < x.B && x.A < b)) { _taken[i].Add((a, b)); _used.Add(_y[i]); return _y[i]; }
            }
        }
    }

    /// <summary>
    /// Uses whole millimetres with the invariant culture so no locale separator appears; 0.45 gives
    /// "450".
    /// </summary>
    static string Mm(double m) => Math.Round(m * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    internal static double X(double s) => s * H;
}
