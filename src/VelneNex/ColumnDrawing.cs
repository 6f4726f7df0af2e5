/*
 * Lays out a column stack's reinforcement drawing on a Draft. Draw maps elevations to a front view
 * at separate horizontal and vertical scales, then draws each segment's outline, bars, starters
 * and ties. Side labels are queued as deferred drawing actions, and Spread repositions them before
 * running them. Tie zone boundaries feed a vertical dimension chain, and the returned Result gives
 * the drawn extents and the section names that were marked. Section draws one segment's
 * cross-section at 1:10 with stirrup, ties, bar dots and dimensions. Bubbles places circled
 * position marks after label text for both views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>Column drawing: front elevation with bars, ties, side labels and the tie dimension
/// chain, plus the column cross-sections.</summary>
internal static class ColumnDrawing
{
    public const double K = 40;    // drawing mm per metre in X (H 1:25)
    public const double KY = 20;   // drawing mm per metre in Y (V 1:50)
    /// <summary>
    /// Distance in drawing mm from a segment's right face to where label text starts; leaders stop
    /// 0.5 short of it.
    /// </summary>
    private const double LabelX = 12;

    /// <summary>
    /// Drawn extents in drawing mm, with the left face at x 0 and the foundation level at y 0.
    /// </summary>
    public sealed class Result
    {
        public double Width;
        public double Top;
        public double Bottom;
        /// <summary>
        /// One entry per segment whose section name is non-empty, so a name shared by two segments
        /// appears twice.
        /// </summary>
        public List<string> Sections = new();
    }

    public static Result Draw(
        Draft d, ColumnStack s, ColumnType type, DetailingRules r,
        Func<ColumnSegment, string> sectionOf)
    {
        double z0 = s.Bottom;
        // Foundation level maps to y 0; for example, an elevation 3.2 m above the stack bottom
        // gives 3.2 * 20 = 64.
        Func<double, double> Y = z => (z - z0) * KY;
        var result = new Result();
        // The stirrup bar size is divided by 1000 so it can be added to the cover and bar
        // diameters in metres.
        double stDia = r.StirrupBar / 1000, cover = r.ColumnCover;

        // ---- section segments, outlines, slab joints, section marks per segment
        var labels = new List<(double Y, double Bottom, double Top, Action<double> Put)>();
        // s.Segments[0] is read further down, so the stack needs at least one segment.
        for (int si = 0; si < s.Segments.Count; si++)
        {
            var seg = s.Segments[si];
            double w = seg.B * K, xl = 0, xr = w;
            double y0 = Y(seg.Bottom), y1 = Y(seg.Top);
            // The side lines stop the joint depth below the segment top, which leaves the slab
            // band for the break lines.
            d.Line(xl, y0, xl, y1 - seg.Joint * KY, "medium");
            d.Line(xr, y0, xr, y1 - seg.Joint * KY, "medium");
            if (seg.Joint > 0)
            {
                // break lines at the slab joint
                double jy = y1 - seg.Joint * KY;
                // When there is a joint, the top line overhangs each face by 9, and break symbols
                // close the slab band at both ends.
                d.Line(xl - 9, y1, xr + 9, y1, "medium");
                d.Line(xl - 9, jy, xl, jy, "medium");
                d.Line(xr, jy, xr + 9, jy, "medium");
                d.BreakUp(xl - 9, jy, y1);
                d.BreakUp(xr + 9, jy, y1);
            }
            else d.Line(xl, y1, xr, y1, "medium");
            d.LevelMark(-20, y1, Labels.Elev(seg.Top), xl);

            string sname = sectionOf?.Invoke(seg);
            if (!string.IsNullOrEmpty(sname))
            {
                // Section ticks sit one third up the clear height; for a segment spanning y 0 to
                // 60 with a 0.3 m joint, ty = (60 - 6) / 3 = 18.
                double ty = y0 + (y1 - seg.Joint * KY - y0) / 3;
                // Each pair gives a tick start 5 outside a face and the outward direction, so both
                // marks point away from the column.
                foreach (var (tx0, xdir) in new[] { (xl - 5, -1), (xr + 5, 1) })
                {
                    d.Line(tx0, ty, tx0 + xdir * 3.5, ty, "medium");
                    d.Line(tx0 + xdir * 3.5, ty, tx0 + xdir * 3.5, ty + 3, "medium");
                    d.Text(tx0 + xdir * 1.5, ty + 0.6, sname, 2.5);
                }
                result.Sections.Add(sname);
            }
        }

        // ---- foundation level ------------------------------------------------------
        double z0y = Y(z0);
        d.LevelMark(-20, z0y, Labels.Elev(z0), 0);
        d.Line(-3, z0y, s.Segments[0].B * K + 3, z0y, "medium");

        // ---- longitudinal bars per segment (drawn on the elevation: the view's lines)
        for (int gi = 0; gi < s.Segments.Count; gi++)
        {
            var seg = s.Segments[gi];
            var runs = s.BarsOf(seg);
            if (runs.Count == 0) continue;
            // Only one run is drawn per face, preferring a corner run; the label still lists every
            // run.
            var rep = runs.FirstOrDefault(x => x.Face == "corner") ?? runs[0];
            double w = seg.B * K;
            // bars of alternate segments stagger 0.9 apart
            double edge = (cover + stDia + rep.Diameter / 2) * K + (gi % 2) * 0.9;
            foreach (var (ex, xdir) in new[] { (edge, 1), (w - edge, -1) })
            {
                d.Line(ex, Y(rep.From), ex, Y(rep.To), "bar");
                if (rep.EndHook.Angle > 0)   // end hooks turn inward, at most to mid-width
                    d.Line(ex, Y(rep.To), ex + xdir * Math.Min(rep.EndHook.Length * K, w / 2 - edge), Y(rep.To), "bar");
                if (rep.StartHook.Angle > 0) // start hooks turn outward
                    d.Line(ex, Y(rep.From), ex - xdir * rep.StartHook.Length * K, Y(rep.From), "bar");
            }
            var starters = s.StartersOf(seg);
            if (starters.Count > 0)
            {
                var srep = starters.FirstOrDefault(x => x.Face == "corner") ?? starters[0];
                // Starters sit 0.9 further in than this segment's bars, so the two sets of lines
                // do not overlap.
                double se = edge + 0.9;
                foreach (var (ex, xdir) in new[] { (se, 1), (w - se, -1) })
                {
                    d.Line(ex, Y(srep.From), ex, Y(srep.To), "bar");
                    d.Line(ex, Y(srep.From), ex - xdir * srep.StartHook.Length * K, Y(srep.From), "bar");
                }
                string stext = string.Join("+", starters.Select(x => $"{x.Count}Ø{Bars.Mm(x.Diameter)}")) + " starter";
                string slen = string.Join(" / ", starters.Select(x => $"L={Bars.Mm(x.Length)}").Distinct());
                // The starter label anchors halfway between the starter bottom and the segment
                // bottom.
                double sy = (Y(srep.From) + Y(seg.Bottom)) / 2;
                double sx = w - se;
                // Each label is queued as (anchor y, extent below, extent above, drawer), and its
                // drawer runs only once Spread has chosen the final y.
                labels.Add((sy, -0.8, 6.2, y =>
                {
                    d.Line(sx, sy, w + LabelX - 0.5, y + 2, "thin");
                    d.Text(w + LabelX, y + 2.3, stext, 2.5, "left", 0, true);
                    Bubbles(d, w + LabelX + Arial.Width(stext, 2.5, true) + 1.5, y + 3.6, starters.Select(x => x.Pos).ToList(), 2.4, 1.8);
                    d.Text(w + LabelX, y - 0.5, slen, 1.8, "left");
                }));
            }
            {
                // The bar label anchors 6 above the segment's mid-height, at the right-hand bar.
                double yc = (Y(seg.Bottom) + Y(seg.Top)) / 2 + 6;
                string txt = string.Join("+", runs.Select(x => $"{x.Count}Ø{Bars.Mm(x.Diameter)}"));
                string lens = string.Join(" / ", runs.Select(x => $"L={Bars.Mm(x.Length)}").Distinct());
                // anchor at this segment's bar x
                var anchor = (w - edge, yc);
                labels.Add((yc, -0.8, 6.2, y =>
                {
                    d.Line(anchor.Item1, anchor.Item2, w + LabelX - 0.5, y + 2, "thin");
                    d.Text(w + LabelX, y + 2.3, txt, 2.5, "left", 0, true);
                    Bubbles(d, w + LabelX + Arial.Width(txt, 2.5, true) + 1.5, y + 3.6, runs.Select(x => x.Pos).ToList(), 2.4, 1.8);
                    d.Text(w + LabelX, y - 0.5, lens, 1.8, "left");
                }));
            }
        }

        // ---- ties along height; collect chain levels (skip joints) ------------------
        var chainYs = new List<double>();
        foreach (var z in s.Ties)
        {
            // Tie width comes from the highest segment starting at or below the first tie; the
            // 1e-6 tolerance catches ties exactly at a segment bottom.
            double wz = (s.Segments.LastOrDefault(x => x.Bottom <= z.First + 1e-6) ?? s.Segments[0]).B * K;
            // Ties are drawn on the stirrup centreline, at cover plus half the stirrup bar from
            // each face.
            double xo = (r.ColumnCover + stDia / 2) * K;
            for (int k = 0; k < z.Count; k++)
            {
                double yk = Y(z.First + k * z.Spacing);
                d.Line(xo, yk, wz - xo, yk, "thin");
            }
            // Joint zones are drawn but do not contribute levels to the dimension chain.
            if (z.Kind != "joint") { chainYs.Add(Y(z.From)); chainYs.Add(Y(z.To)); }
            double yz = (Y(z.From) + Y(z.To)) / 2;
            labels.Add((yz, -1.1, 3.5, y =>
            {
                d.Line(wz / 2, yz, wz + LabelX - 0.5, y, "thin");
                d.Text(wz + LabelX, y + 0.3, z.Text, 1.8, "left");
                // every zone's position is a bubble, plus the tie marks that detail it
                var bubbles = new List<string> { z.Pos };
                if (!string.IsNullOrEmpty(z.TiePos))
                    bubbles.AddRange(z.TiePos.Split('+'));
                Bubbles(d, wz + LabelX + Arial.Width(z.Text, 1.8) + 1.5, y + 1.2, bubbles, 2.2, 1.6);
            }));
        }
        // Spread runs only after every bar, starter and tie label is queued, because positions
        // depend on all neighbours.
        Spread(labels, 0.8);

        // ---- dimension chain of the tie zones ---------------------------------------
        var chain = chainYs.Select(y => Math.Round(y, 3)).Distinct().OrderBy(y => y).ToList();
        // Spans are converted back to millimetres; a gap of 2 drawing units gives 2 / 20 * 1000 =
        // 100.
        d.ChainUp(-13, chain, i => Math.Round((chain[i + 1] - chain[i]) / KY * 1000)
            .ToString("0", System.Globalization.CultureInfo.InvariantCulture), 1.8, 1.2);

        // ---- mark and count, below the lowest bar -----------------------------------
        double topY = Y(s.Top);
        // under is how far the lowest bar reaches below the foundation level, or 0 when no bar
        // does, so the title clears it.
        double under = s.Bars.Count == 0 ? 0
            : Math.Max(0, -Y(s.Bars.Min(b => b.From)));
        d.Title(s.Segments[0].B * K / 2, -14 - under, s.Mark, "SC H 1:25 / V 1:50");
        d.Text(s.Segments[0].B * K / 2 - 14, -20 - under, $"n={type.Count}", 2.5, "left");

        result.Width = s.Segments.Max(x => x.B) * K + 60;  // room for the side labels
        result.Top = topY + 6;
        result.Bottom = -24 - under;
        return result;
    }

    /// <summary>Circled positions side by side; each radius is at least r and grows to fit its mark.</summary>
    private static void Bubbles(Draft d, double x, double y, IList<string> marks, double r, double size)
    {
        foreach (var m in marks)
        {
            // The radius grows past r when the text is wide; text 5 wide gives 5 / 2 + 0.6 = 3.1.
            double radius = Math.Max(r, Arial.Width(m, size) / 2 + 0.6);
            d.Bubble(x + radius, y, m, radius, size);
            // Successive bubbles are spaced by their own diameter plus 0.6.
            x += 2 * radius + 0.6;
        }
    }

    /// <summary>Keep drawn text boxes from overlapping: labels in y order keep at least their
    /// own extents plus a gap between neighbours.</summary>
    private static void Spread(List<(double Y, double Bottom, double Top, Action<double> Put)> labels, double gap)
    {
        var order = labels.OrderBy(l => l.Y).ToList();
        // piles of overlapping labels settle to their mean center
        var piles = new List<(int A, int B, double Center)>();
        // Need gives label i's offset above label a when packed tightly; with extents -0.8 and 6.2
        // and a gap of 0.8, each step adds 7.8.
        double Need(int a, int i) { double n = 0; for (int k = a + 1; k <= i; k++) n += order[k - 1].Top - order[k].Bottom + gap; return n; }
        for (int i = 0; i < order.Count; i++)
        {
            // A pile's Center is the y of its first label; the others follow at Need offsets.
            piles.Add((i, i, order[i].Y));
            while (piles.Count > 1)
            {
                var (a1, b1, c1) = piles[^2]; var p1 = piles[^1];
                // If the previous pile's top plus the gap clears this pile's bottom, nothing
                // overlaps and merging stops.
                if (c1 + Need(a1, b1) + order[b1].Top + gap <= p1.Center + order[p1.A].Bottom) break;
                piles.RemoveRange(piles.Count - 2, 2);
                // The merged pile takes the mean of Y - Need, which keeps it centred on its
                // anchors; two labels at 10 are placed at 6.1 and 13.9.
                piles.Add((a1, p1.B, Enumerable.Range(a1, p1.B - a1 + 1).Average(x => order[x].Y - Need(a1, x))));
            }
        }
        foreach (var (a, b, c) in piles)
            for (int k = a; k <= b; k++) order[k].Put(c + Need(a, k));
    }

    /// <summary>Column section at 1:10.</summary>
    public static (double Width, double Height) Section(
        Draft d, ColumnSegment seg, DetailingRules r, string number)
    {
        // Section units are 100 drawing mm per metre, matching the 1:10 scale.
        double w = seg.B * 100, h = seg.H * 100, stDia = r.StirrupBar / 1000 * 100, cover = r.ColumnCover * 100;
        d.Rect(0, 0, w, h, "medium");
        double eg = cover + stDia / 2;  // stirrup centreline
        d.Rect(eg, eg, w - eg, h - eg, "bar");
        d.Line(w - eg, h - eg, w - eg - 4, h - eg - 4, "bar");  // stirrup hook

        foreach (var t in seg.TieSet)
        {
            // Tie points are in metres relative to the section centre.
            var p = t.Points.Select(q => (w / 2 + q.X * 100, h / 2 + q.Y * 100)).ToList();
            for (int i = 0; i + 1 < p.Count; i++) d.Line(p[i].Item1, p[i].Item2, p[i + 1].Item1, p[i + 1].Item2, "bar");
            // Only closed and lozenge ties get a segment back to their first point; other kinds
            // stay open polylines.
            if (t.Kind == "closed" || t.Kind == "lozenge") d.Line(p[^1].Item1, p[^1].Item2, p[0].Item1, p[0].Item2, "bar");
        }

        double dia = seg.Diameter * 100;
        double e = cover + stDia + dia / 2;
        double dotR = Math.Max(0.9, dia / 2);
        // Corner bars use CornerDiameter when HasCorners, so their centre offset and dot size can
        // differ from the face bars.
        double cd = (seg.HasCorners ? seg.CornerDiameter : seg.Diameter) * 100;
        double ce = cover + stDia + cd / 2;      // corner bars sit inside the stirrup
        double dotC = Math.Max(0.9, cd / 2);
        // bars along the section width: bottom row then top row
        for (int i = 0; i < seg.BarsAlongB; i++)
        {
            bool atCorner = i == 0 || i == seg.BarsAlongB - 1;
            // Inner bars are spaced evenly between e and w - e; with 4 bars, w = 40 and e = 5 they
            // fall at 15 and 25, and the ends move to ce.
            double x = atCorner ? (i == 0 ? ce : w - ce)
                : e + (w - 2 * e) * i / Math.Max(1, seg.BarsAlongB - 1);
            d.Dot(x, atCorner ? ce : e, atCorner ? dotC : dotR);
            d.Dot(x, atCorner ? h - ce : h - e, atCorner ? dotC : dotR);
        }
        // bars along the section height: inner face bars only, both ends are corners
        for (int i = 1; i < seg.BarsAlongH - 1; i++)
        {
            // The loop skips the first and last positions because the width rows already drew the
            // corners.
            double y = e + (h - 2 * e) * i / Math.Max(1, seg.BarsAlongH - 1);
            d.Dot(e, y, dotR);
            d.Dot(w - e, y, dotR);
        }
        // Clamping nh to 2 keeps the divisor nh - 1 non-zero.
        int nh = Math.Max(2, seg.BarsAlongH);
        double middleY = Enumerable.Range(0, nh)
            .Select(i => e + (h - 2 * e) * i / (nh - 1))
            .OrderBy(y => Math.Abs(y - h / 2)).First();
        // A bar within 0.1 of the mid-height counts as on the axis, and the leader starts straight
        // from it.
        if (Math.Abs(middleY - h / 2) > 0.1)  // no bar on the axis: lead from the nearest bar
            d.Line(w - e, middleY, w + 2, h / 2, "thin");
        d.Line(Math.Abs(middleY - h / 2) > 0.1 ? w + 2 : w - e, h / 2, w + 8, h / 2, "thin");
        d.Text(w + 9, h / 2 - 1.2, seg.BarsText, 3, "left");

        // Overall width and height are dimensioned above and beside the outline, each as a single
        // span.
        d.Chain(h + 7, new List<double> { 0, w }, i => Bars.Mm(seg.B).ToString(System.Globalization.CultureInfo.InvariantCulture), 2.5, 1.2);
        d.ChainUp(-7, new List<double> { 0, h }, i => Bars.Mm(seg.H).ToString(System.Globalization.CultureInfo.InvariantCulture), 2.5, 1.2);
        d.Title(w / 2, -12, $"SEC {number}-{number}", "SC 1:10");
        // The returned size adds margins for the bar text on the right and the title below.
        return (w + 42, h + 30);
    }
}
