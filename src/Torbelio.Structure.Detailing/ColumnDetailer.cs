using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbelio.Structure.Detailing;

// Columns detailed from ETABS. Each uses its section's own bars where the section has them, and
// otherwise bars chosen for the design steel. Ties, laps and foundation starter bars follow.
internal static class ColumnDetailer
{
    /// <summary>
    /// Builds the column stacks. Segments are grouped by plan position within 5 mm. Upper steel is
    /// raised before the ties are laid out, because Choose changes the bar counts. Ties are laid
    /// out before the tie zones, which read the leg counts.
    /// </summary>
    public static List<ColumnStack> Stacks(Frames f, StructureModel m, DetailingRules r, List<string> notes)
    {
        var stacks = new List<ColumnStack>();
        foreach (var post in f.Columns.OrderBy(c => c.Bottom))
        {
            var stack = stacks.FirstOrDefault(s => Math.Abs(s.X - post.X) < 0.005 && Math.Abs(s.Y - post.Y) < 0.005);
            if (stack is null)
            {
                stack = new ColumnStack { X = post.X, Y = post.Y, Place = f.Place(post.X, post.Y) };
                stacks.Add(stack);
            }
            stack.Segments.Add(Segment(post, f, m, r, notes));
        }
        // Lowest bottom of every stack, or 0 with no columns.
        var lowest = stacks.Count == 0 ? 0.0 : stacks.Min(s => s.Segments.Min(x => x.Bottom));
        var shallow = new List<(int bar, double ldh, double depth, string place)>();
        foreach (var s in stacks)
        {
            s.Segments = s.Segments.OrderBy(x => x.Bottom).ToList();
            if (r.UpperSteel) Upper(s, r, notes);
            foreach (var seg in s.Segments) Pieces(seg, r, f.Columns.First(c => c.Member.Key == seg.Key).Section.Concrete, notes);
            var foot = f.Columns.First(c => c.Member.Key == s.Segments[0].Key);
            var beamAtFoot = f.Beams.Any(b => Math.Abs(Math.Max(b.I.Z, b.J.Z) - s.Bottom) < 0.01 && Touches(b, foot));
            // A stack starts on a foundation when its bottom is within 50 mm of the lowest level,
            // or when no beam meets its foot.
            MainBars(s, r, notes, shallow, Math.Abs(s.Bottom - lowest) < 0.05 || !beamAtFoot);
            Ties(s, r, notes, m);
        }
        // Columns with the same bar, l_dh and depth share one note, which lists at most 12 places.
        foreach (var g in shallow.GroupBy(x => (x.bar, x.ldh, x.depth)).OrderBy(g => g.Key.bar))
        {
            var places = g.Select(x => x.place).ToList();
            notes.Add("Starter bars Ø" + g.Key.bar + " need l_dh = " + Labels.Mm(g.Key.ldh) + " of hooked anchorage; the foundation gives "
                + Labels.Mm(g.Key.depth) + " (Rules ▸ foundation height) — "
                + (places.Count == 1 ? "the column at " : places.Count + " columns: ") + string.Join(", ", places.Take(12)) + (places.Count > 12 ? " …" : "") + ".");
        }
        return stacks;
    }

    private static ColumnSegment Segment(Frames.Post post, Frames f, StructureModel m, DetailingRules r, List<string> notes)
    {
        // Joint is the deepest beam framing into the top, taken within 10 mm of the top level and
        // touching in plan. It is 0 when none does.
        var seg = new ColumnSegment
        {
            Key = post.Member.Key, Section = post.Section.Name, Bottom = post.Bottom, Top = post.Top,
            B = post.B, H = post.H, Angle = post.Angle, Fc = post.Fc, Fy = post.Fy,
            Joint = f.Beams.Where(b => Math.Abs(Math.Max(b.I.Z, b.J.Z) - post.Top) < 0.01 && Touches(b, post))
                .Select(b => b.Depth).DefaultIfEmpty(0).Max()
        };
        var conc = post.Section.Concrete;
        var design = m.Design?.Column(post.Member.Key);
        seg.Ratio = design?.Ratio ?? 0;
        // The section's own bars are used only when the section is not marked for design, has
        // bars, and gives a diameter. Its P-M-M ratio is only reported.
        if (conc is not null && !conc.ToBeDesigned && conc.TotalBars() != 0 && conc.BarDiameter > 0)
        {
            seg.BarsAlongB = conc.BarsAlong2;
            seg.BarsAlongH = conc.BarsAlong3;
            seg.Diameter = conc.BarDiameter;
            if (conc.HasCorners()) seg.CornerDiameter = conc.CornerBarDiameter;
            seg.From = "check";
            if (design is not null && design.Ratio > 1)
                notes.Add("Column " + post.Member.Key + " («" + seg.Section + "», " + seg.BarsText + "): ETABS's P-M-M ratio is "
                    + design.Ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " — over 1. The bars are drawn as ETABS has them; check the section.");
        }
        else
        {
            var area = design?.As ?? 0;
            if (area <= 0)
            {
                // Example: a 0.40 × 0.40 section gives 0.0016 m², which is 16 cm².
                area = 0.01 * post.B * post.H;
                notes.Add("Column " + post.Member.Key + ": no design steel from ETABS; 1% of the section is used.");
            }
            Choose(seg, area, r);
            seg.DesignArea = area;
            seg.From = "design";
        }
        return seg;
    }

    private static void Upper(ColumnStack s, DetailingRules r, List<string> notes)
    {
        var last = s.Segments.Count - 1;
        // The walk goes downward from the second-highest segment, so a raised segment passes its
        // steel on to the ones below. With UpperSteelExceptRoof, the segment under the top one is
        // skipped.
        for (var i = last - 1; i >= 0; i--)
        {
            var seg = s.Segments[i];
            var above = s.Segments[i + 1];
            if (seg.From == "design" && (!r.UpperSteelExceptRoof || i + 1 != last))
            {
                // A segment with section bars passes on the steel it actually has.
                var needed = above.From == "design" ? above.DesignArea : above.SteelArea;
                if (seg.DesignArea < needed - 1e-9)
                {
                    var was = seg.BarsText;
                    seg.DesignArea = needed;
                    Choose(seg, needed, r);
                    notes.Add("Column " + seg.Key + " at " + s.Place + ": needs less steel than the storey above it — given the one above's " + BeamDetailer.Cm2(needed) + " (" + was + " → " + seg.BarsText + ", Rules ▸ upper steel).");
                }
            }
        }
    }

    private static bool Touches(Frames.Piece b, Frames.Post c)
    {
        // A beam touches when an end lies within half the larger side plus 10 mm of the centre. It
        // also touches when it passes that close between its ends.
        var halfWidth = Math.Max(c.B, c.H) / 2 + 0.01;
        return Frames.Plan(b.I, new Point3(c.X, c.Y, 0)) < halfWidth || Frames.Plan(b.J, new Point3(c.X, c.Y, 0)) < halfWidth
            || DistanceToSegment(b, c.X, c.Y) < halfWidth && Between(b, c.X, c.Y);
    }
    private static double DistanceToSegment(Frames.Piece b, double x, double y)
    {
        var len = Frames.Plan(b.I, b.J);
        // Perpendicular distance to the beam's full line, from the cross product divided by the
        // length.
        return Math.Abs((b.J.X - b.I.X) * (b.I.Y - y) - (b.I.X - x) * (b.J.Y - b.I.Y)) / len;
    }
    private static bool Between(Frames.Piece b, double x, double y)
    {
        // The projection parameter must lie strictly between the two ends.
        var t = ((x - b.I.X) * (b.J.X - b.I.X) + (y - b.I.Y) * (b.J.Y - b.I.Y)) / Math.Pow(Frames.Plan(b.I, b.J), 2);
        return t > 0 && t < 1;
    }

    // Picks the smallest bar size whose count for the required area fits round the section with
    // a clear spacing of 1.5 bars (40 mm at least). If none fits, the biggest size is used in a
    // square layout.
    internal static void Choose(ColumnSegment seg, double area, DetailingRules r)
    {
        foreach (var size in r.Sizes.Where(s => s >= r.ColumnMinBar).OrderBy(s => s))
        {
            var bar = size / 1000.0;
            // At least 4 bars, one for each corner.
            var n = Math.Max(4, (int)Math.Ceiling(area / r.Area(bar) - 1e-9));
            var perimeter = 2 * (seg.B + seg.H);
            // Bars along B follow B's share of the perimeter, plus one for the shared corner.
            // Example: 12 bars, B 0.40, H 0.60 gives round(2.4) + 1 = 3 along B and ceil(10/2) = 5
            // along H, 2(3 + 5) − 4 = 12 in all.
            int nb = Math.Max(2, (int)Math.Round(n * seg.B / perimeter) + 1);
            // nh is raised until the perimeter holds at least n bars.
            int nh = Math.Max(2, (int)Math.Ceiling((n - 2 * (nb - 2)) / 2.0));
            while (2 * (nb + nh) - 4 < n) nh++;
            var clear = Math.Max(1.5 * bar, 0.040);
            var widthB = 2 * (r.ColumnCover + r.StirrupBar / 1000.0) + bar;
            // Clear gap between bars is the centre spacing inside cover and tie minus one bar.
            var fitsB = (seg.B - widthB) / Math.Max(1, nb - 1) - bar >= clear;
            var fitsH = (seg.H - widthB) / Math.Max(1, nh - 1) - bar >= clear;
            if (fitsB && fitsH) { seg.BarsAlongB = nb; seg.BarsAlongH = nh; seg.Diameter = bar; return; }
        }
        var big = r.Sizes.Max() / 1000.0;
        seg.Diameter = big;
        // The square count only covers the area, and its fit is not checked.
        seg.BarsAlongB = seg.BarsAlongH = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(area / r.Area(big))));
    }

    // The tie legs across a side: the hoop's two, plus one more for each untied span that the
    // bars' width inside the ties needs.
    internal static int Legs(double width, double d, DetailingRules r)
    {
        var inside = width - 2 * (r.ColumnCover + r.StirrupBar / 1000.0) - d;
        // Example: 0.50 side, cover 0.04, tie 0.010, bar 0.020 gives inside 0.38. With a 0.15
        // untied span that is 2 + 2 = 4 legs.
        return 2 + Math.Max(0, (int)Math.Ceiling(inside / r.MaxUntiedSpan - 1e-9) - 1);
    }

    // Places the bars' centres along a side. They are spread evenly inside cover and tie, and
    // the corner bars are set by their own diameter.
    internal static double[] Along(double length, int n, ColumnSegment seg, DetailingRules r)
    {
        var tie = r.StirrupBar / 1000.0;
        var inset = r.ColumnCover + tie + seg.Diameter / 2;
        var cornerInset = r.ColumnCover + tie + (seg.HasCorners ? seg.CornerDiameter : seg.Diameter) / 2;
        var p = new double[n];
        for (var i = 0; i < n; i++) p[i] = -length / 2 + inset + (length - 2 * inset) * i / Math.Max(1, n - 1);
        if (n > 1)
        {
            // Corner bars are re-placed by the corner diameter. The bars between keep the even
            // spacing of the main diameter.
            p[0] = -length / 2 + cornerInset;
            p[n - 1] = length / 2 - cornerInset;
        }
        return p;
    }

    // Chooses the bars between two corners to tie. p holds the bar positions, and its ends are
    // the corners. The bars already held stay held, and "want" more are added, spread evenly.
    // With fill, more are held until:
    // - no two unheld bars sit side by side,
    // - no unheld bar is more than 150 mm clear of a held one, and
    // - no gap between held bars is longer than the rules' untied span.
    internal static SortedSet<int> Held(double[] p, int want, ISet<int> already, double d, DetailingRules r, bool fill = true)
    {
        int n = p.Length;
        var held = new SortedSet<int>(already ?? new HashSet<int>());
        // With two bars or fewer, only the corners exist.
        if (n <= 2) return held;
        if (r.EngageAllBars) { for (var i = 1; i < n - 1; i++) held.Add(i); return held; }
        // The wanted bars go at equal fractions between the corners. Each takes the nearest unheld
        // bar, with the lower index winning a tie. Example: want 1 takes the bar nearest mid-side.
        for (var j = 1; j <= want && held.Count < n - 2; j++)
        {
            var target = p[0] + (p[n - 1] - p[0]) * j / (want + 1);
            var next = Enumerable.Range(1, n - 2).Where(i => !held.Contains(i))
                .OrderBy(i => Math.Abs(p[i] - target)).ThenBy(i => i).First();
            held.Add(next);
        }
        if (!fill) return held;
        bool IsHeld(int i) => i == 0 || i == n - 1 || held.Contains(i);
        // Of two unheld bars side by side, the second is held. A lone unheld bar is held itself
        // when it lies too far clear of its held neighbours.
        var changed = true;
        // Every addition restarts the scan. Each pass adds a bar or stops, so the loop ends.
        while (changed)
        {
            changed = false;
            for (var i = 1; i < n - 1 && !changed; i++)
                if (!IsHeld(i))
                {
                    // The clear distance is the centre gap minus one bar diameter.
                    if (i + 1 < n - 1 && !IsHeld(i + 1)) { held.Add(i + 1); changed = true; }
                    else if (Math.Min(IsHeld(i - 1) ? p[i] - p[i - 1] : double.MaxValue, IsHeld(i + 1) ? p[i + 1] - p[i] : double.MaxValue) - d > 0.150 + 1e-9)
                    { held.Add(i); changed = true; }
                }
            if (changed) continue;
            // Corners and held bars bound the gaps. A gap wider than the untied span that has a
            // bar inside gets its middle index held.
            var faces = new List<int> { 0 }; faces.AddRange(held); faces.Add(n - 1);
            for (var g = 0; g + 1 < faces.Count && !changed; g++)
                if (p[faces[g + 1]] - p[faces[g]] > r.MaxUntiedSpan + 1e-9 && faces[g + 1] - faces[g] >= 2)
                { held.Add((faces[g] + faces[g + 1]) / 2); changed = true; }
        }
        return held;
    }

    // Sets up a segment's ties. The leg counts come from the ETABS section where it has them, and
    // from the widths otherwise. A lozenge is added where the rules list the bar layout. Cross
    // ties or paired ties then hold the bars between the corners.
    internal static void Pieces(ColumnSegment seg, DetailingRules r, ConcreteRebar? etabs, List<string>? notes = null)
    {
        // ETABS's leg counts are used when they are at least 2. Each count is then capped by the
        // bars on the side its legs hold.
        int legsB = etabs is not null && etabs.TieLegs2 >= 2 ? etabs.TieLegs2 : Legs(seg.B, seg.Diameter, r);
        int legsH = etabs is not null && etabs.TieLegs3 >= 2 ? etabs.TieLegs3 : Legs(seg.H, seg.Diameter, r);
        legsB = Math.Min(legsB, Math.Max(2, seg.BarsAlongH));
        legsH = Math.Min(legsH, Math.Max(2, seg.BarsAlongB));
        seg.TieSet = new List<TiePiece>();
        var nb = seg.BarsAlongB; var nh = seg.BarsAlongH;
        // A side with fewer than two bars gets no tie pieces, only the leg counts.
        if (nb < 2 || nh < 2) { seg.TieLegsB = legsB; seg.TieLegsH = legsH; return; }
        var tie = r.StirrupBar / 1000.0;
        var x = Along(seg.B, nb, seg, r); var y = Along(seg.H, nh, seg, r);
        var halfB = seg.B / 2 - r.ColumnCover - tie / 2;
        var halfH = seg.H / 2 - r.ColumnCover - tie / 2;
        var onB = new HashSet<int>(); var onH = new HashSet<int>();
        // The key is ordered smaller first, so 4x3 and 3x4 match.
        var key = Math.Min(nb, nh) + "x" + Math.Max(nb, nh);
        // An odd count has one middle bar and an even count has two.
        var midB = Mid(nb); var midH = Mid(nh);
        // For the layouts the rules list, one diamond-shaped tie holds the middle bars of each
        // face, provided none of its bends is wider than 135°.
        if (nb >= 3 && nh >= 3 && (r.Lozenges ?? new()).Any(z => string.Equals(Norm(z), key, StringComparison.OrdinalIgnoreCase)))
        {
            var pts = new List<Point3>();
            foreach (var i in midB) pts.Add(new Point3(x[i], -(seg.H / 2 - r.ColumnCover - tie / 2), 0));
            foreach (var j in midH) pts.Add(new Point3(seg.B / 2 - r.ColumnCover - tie / 2, y[j], 0));
            foreach (var i in midB.AsEnumerable().Reverse()) pts.Add(new Point3(x[i], seg.H / 2 - r.ColumnCover - tie / 2, 0));
            foreach (var j in midH.AsEnumerable().Reverse()) pts.Add(new Point3(-(seg.B / 2 - r.ColumnCover - tie / 2), y[j], 0));
            // Corners wider than 135° leave the lozenge out, and its bars go to cross ties
            // instead.
            if (MaxCorner(pts) <= 135 + 1e-6)
            {
                seg.TieSet.Add(new TiePiece { Kind = "lozenge", Holds = "both", Points = pts });
                foreach (var i in midB) onB.Add(i);
                foreach (var j in midH) onH.Add(j);
            }
        }
        // Wanted bars are the legs minus the hoop's two minus bars already on the lozenge.
        var heldB = Held(x, Math.Max(0, legsH - 2 - onB.Count), onB, seg.Diameter, r, fill: r.TieEveryOther);
        var heldH = Held(y, Math.Max(0, legsB - 2 - onH.Count), onH, seg.Diameter, r, fill: r.TieEveryOther);
        // With «hold every other bar» off, only the counted legs are tied. A note gives the number
        // of cross ties that the rule would add.
        if (!r.TieEveryOther && !r.EngageAllBars && notes is not null)
        {
            // The difference between full filling and the counted legs gives the missing cross
            // ties.
            var missedB = Held(x, Math.Max(0, legsH - 2 - onB.Count), onB, seg.Diameter, r).Count - heldB.Count;
            var missedH = Held(y, Math.Max(0, legsB - 2 - onH.Count), onH, seg.Diameter, r).Count - heldH.Count;
            if (missedB + missedH > 0)
                notes.Add("Columns «" + seg.Section + "» (" + seg.BarsText + ", " + seg.BarsAlongB + "×" + seg.BarsAlongH
                    + " bars, " + legsB + "/" + legsH + " tie legs): some bars between the corners are not held as مبحث ۹ 9-21-6-2-4 asks (the corners and every other bar, none more than 150 mm clear from a held one). Rules ▸ ties «hold every other bar» adds " + (missedB + missedH) + " cross ties a set.");
        }
        // Along b (a side bar per point): tied where the length along b is held
        var extraH = Add(seg, heldB.Where(i => !onB.Contains(i)).ToList(), x, r.StyleFor(nb), "b", halfH, seg.Diameter / 2 + tie / 2);
        var extraB = Add(seg, heldH.Where(i => !onH.Contains(i)).ToList(), y, r.StyleFor(nh), "h", halfB, seg.Diameter / 2 + tie / 2);
        List<int> Mid(int n) => n % 2 == 1 ? new() { n / 2 } : new() { n / 2 - 1, n / 2 };
        seg.TieLegsH = 2 + extraH; seg.TieLegsB = 2 + extraB;
    }
    private static string Norm(string layout)
    {
        var v = (layout ?? "").ToLowerInvariant().Replace("×", "x").Replace(" ", "").Split('x');
        // Input like "4 × 3" becomes "3x4". A string that does not parse is returned as it stands.
        return v.Length == 2 && int.TryParse(v[0], out var a) && int.TryParse(v[1], out var b) ? Math.Min(a, b) + "x" + Math.Max(a, b) : layout;
    }

    // Returns the widest angle between the two legs at any point of a closed outline.
    internal static double MaxCorner(List<Point3> pts)
    {
        var worst = 0.0;
        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[(i + pts.Count - 1) % pts.Count]; var c = pts[i]; var q = pts[(i + 1) % pts.Count];
            double vx = p.X - c.X, vy = p.Y - c.Y, ux = q.X - c.X, uy = q.Y - c.Y;
            // Angle between the legs to the two neighbours: a rectangle gives 90, a straight run
            // 180. The cosine is clamped so rounding cannot push Acos out of range.
            var cos = (vx * ux + vy * uy) / Math.Sqrt((vx * vx + vy * vy) * (ux * ux + uy * uy));
            worst = Math.Max(worst, Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180 / Math.PI);
        }
        return worst;
    }

    private static int Add(ColumnSegment seg, List<int> bars, double[] p, string style, string holds, double across, double wrap)
    {
        int n = 0;
        Point3 P(double along, double side) => holds == "b" ? new Point3(along, side, 0) : new Point3(side, along, 0);
        var ordered = bars.OrderBy(i => i).ToList();
        var paired = style == "open" || style == "closed";
        for (var k = 0; k < ordered.Count; k++)
        {
            // Paired styles tie two held bars with one piece, wrapped round their outer faces, for
            // 2 legs. A bar left without a partner gets a crosstie.
            if (paired && k + 1 < ordered.Count)
            {
                var a = p[ordered[k]] - wrap; var b = p[ordered[k + 1]] + wrap;
                seg.TieSet.Add(new TiePiece { Kind = style, Holds = holds, Points = style == "open"
                    ? new List<Point3> { P(a, across), P(a, -across), P(b, -across), P(b, across) }
                    : new List<Point3> { P(a, -across), P(b, -across), P(b, across), P(a, across) },
                    LegsH = holds == "b" ? 2 : 0, LegsB = holds == "b" ? 0 : 2 });
                n += 2; k++;
            }
            else
            {
                seg.TieSet.Add(new TiePiece { Kind = "crosstie", Holds = holds,
                    Points = new List<Point3> { P(p[ordered[k]], -across), P(p[ordered[k]], across) },
                    LegsH = holds == "b" ? 1 : 0, LegsB = holds == "b" ? 0 : 1 });
                n++;
            }
        }
        return n;
    }

    private static void MainBars(ColumnStack s, DetailingRules r, List<string> notes, List<(int bar, double ldh, double depth, string place)> shallow, bool onFoundation)
    {
        for (var i = 0; i < s.Segments.Count; i++)
        {
            var seg = s.Segments[i];
            var above = i + 1 < s.Segments.Count ? s.Segments[i + 1] : null;
            // Bars are hooked at the top when nothing stands above or the next segment starts more
            // than 10 mm higher.
            var hooked = above is null || above.Bottom > seg.Top + 0.01;
            var starter = i == 0 && onFoundation && r.StarterBars;
            var merged = starter && r.MergeStarter;
            var barD = seg.HasCorners ? Math.Max(seg.Diameter, seg.CornerDiameter) : seg.Diameter;
            // A first segment shorter than its starters' lap, measured to the cover at its top,
            // cannot take a lap. Its own bars go down to the foundation instead.
            if (starter && !merged && (hooked && seg.Top - r.ColumnCover - seg.Bottom < r.Lap(barD, seg.Fc, seg.Fy, straight: true).ColumnLap - 1e-6))
            {
                merged = true;
                notes.Add("Column at " + s.Place + " (" + Labels.Elev(seg.Bottom) + " … " + Labels.Elev(seg.Top) + "): shorter than the lap of its starter bars, so its own bars go down into the foundation, hooked — no starter bars.");
            }
            // With corner bars, 4 of the total are drawn as a separate corner run.
            s.Bars.Add(Main(seg, above, hooked, seg.HasCorners ? seg.TotalBars - 4 : seg.TotalBars, seg.Diameter, "main", r, merged));
            if (seg.HasCorners) s.Bars.Add(Main(seg, above, hooked, 4, seg.CornerDiameter, "corner", r, merged));
            if (starter && !merged)
            {
                s.Bars.Add(Starter(seg, seg.HasCorners ? seg.TotalBars - 4 : seg.TotalBars, seg.Diameter, "main", r));
                if (seg.HasCorners) s.Bars.Add(Starter(seg, 4, seg.CornerDiameter, "corner", r));
            }
            if (starter)
            {
                var ldh = r.Lap(barD, seg.Fc, seg.Fy, straight: true).Ldh;
                // l_dh is compared with the foundation height minus its cover.
                if (r.FoundationHeight - r.FoundationCover < ldh - 1e-6)
                    shallow.Add((Bars.Mm(barD), ldh, r.FoundationHeight - r.FoundationCover, s.Place));
            }
        }
    }

    private static BarRun Main(ColumnSegment seg, ColumnSegment? above, bool hooked, int count, double d, string face, DetailingRules r, bool merged)
    {
        var lap = r.Lap(d, seg.Fc, seg.Fy, straight: true);
        // Bars not hooked run up one column lap past the next segment's bottom.
        var top = !hooked ? above!.Bottom + lap.ColumnLap : seg.Top - r.ColumnCover;
        // Merged bars start at the foundation's cover over its bottom bars, hooked there.
        var bottom = merged ? seg.Bottom - r.FoundationHeight + r.FoundationCover : seg.Bottom;
        var label = count + "Ø" + Bars.Mm(d) + (face == "corner" ? " (the corners)" : "");
        var where = merged ? " from the foundation's bottom bars at " + Labels.Elev(bottom) + " (hooked; no starter bars)" : " from " + Labels.Elev(seg.Bottom);
        var note = hooked ? label + where + ", hooked into the top at " + Labels.Elev(seg.Top) : label + where + " to " + Labels.Mm(lap.ColumnLap) + " above " + Labels.Elev(above!.Bottom) + " (the column lap of Ø" + Bars.Mm(d) + ")";
        var run = BeamDetailer.Run(count, d, face, "column", bottom, top, merged ? 90 : 0, merged ? lap.Hook : 0, hooked ? 90 : 0, hooked ? lap.Hook : 0, r, note);
        run.Member = seg.Key;
        return run;
    }

    private static BarRun Starter(ColumnSegment seg, int count, double d, string face, DetailingRules r)
    {
        var lap = r.Lap(d, seg.Fc, seg.Fy, straight: true);
        var foot = seg.Bottom - r.FoundationHeight;
        var run = BeamDetailer.Run(count, d, face, "starter", foot + r.FoundationCover, seg.Bottom + lap.ColumnLap, 90, lap.Hook, 0, 0, r,
            count + "Ø" + Bars.Mm(d) + " starter bars: from the foundation's bottom bars at " + Labels.Elev(foot + r.FoundationCover) + ", hooked, to " + Labels.Mm(lap.ColumnLap) + " above " + Labels.Elev(seg.Bottom) + " (foundation " + Labels.Mm(r.FoundationHeight) + ")");
        run.Member = seg.Key;
        return run;
    }

    private static void Ties(ColumnStack s, DetailingRules r, List<string> notes, StructureModel m)
    {
        var dia = r.StirrupBar / 1000.0;
        foreach (var seg in s.Segments)
        {
            // Clear height under the deepest beam at the top.
            var clear = seg.Top - seg.Joint - seg.Bottom;
            var least = Math.Min(seg.B, seg.H);
            // The end zone is the largest of the larger side, a sixth of the clear height and the
            // rules' minimum, rounded up and at most half the clear height. Example: 0.50 × 0.50
            // column with 3.0 clear gives 0.50.
            var end = Math.Min(clear / 2, Bars.Up(Math.Max(Math.Max(seg.B, seg.H), Math.Max(clear / 6, r.ColumnZoneMin)), r.Round));
            var bar = seg.SmallestBar;
            var near = r.Special ? Bars.Down(Math.Min(r.ColumnZoneSpacing, Math.Min(least / 4, 6 * bar)), r.SpacingStep)
                                 : Bars.Down(Math.Min(r.ColumnZoneSpacing, Math.Min(Math.Min(8 * bar, 24 * dia), least / 2)), r.SpacingStep);
            // The ACI 318-19 18.7.5.3(c) quarter — about the tie's own lateral depth (side minus
            // cover, stirrup, confined bar), not the whole side: a smaller measure gives closer ties.
            if (r.TieQuarterDepth) near = Math.Min(near, Bars.Down((least - r.ColumnCover - dia - bar / 2) / 4, r.SpacingStep));
            // The rules' 2800 cap on the end-least spacing, for frames that are not special.
            if (r.Tie2800 && !r.Special) near = Math.Min(near, Bars.Down(r.Tie2800Spacing, r.SpacingStep));
            // Mid spacing: rule, 16 bars, 48 ties and the least side, stepped down.
            var mid = Bars.Down(Math.Min(Math.Min(r.ColumnMidSpacing, 16 * bar), Math.Min(48 * dia, least)), r.SpacingStep);
            var diaEnd = dia; var diaMid = dia;
            // ETABS's shear steel per length is the larger of its two directions. The spacing and
            // tie size are fitted so that the fewer legs still give it.
            var cdes = m.Design?.Column(seg.Key);
            if (cdes is not null)
            {
                // Negative demands count as 0.
                var avs = Math.Max(Math.Max(cdes.AvMajor, 0), Math.Max(cdes.AvMinor, 0));
                if (avs > 1e-12)
                {
                    // Fitting to the fewer legs covers both directions.
                    var fewest = Math.Min(seg.TieLegsB, seg.TieLegsH);
                    (near, diaEnd) = Fit(near, avs, fewest, r, notes, seg, s.Place, "at the ends");
                    (mid, diaMid) = Fit(mid, avs, fewest, r, notes, seg, s.Place, "between");
                }
            }
            var legs = Math.Max(seg.TieLegsB, seg.TieLegsH);
            // The end, middle and joint zones share faces. The first/last flags keep a shared face
            // from getting two ties.
            var firstTie = seg.Bottom + r.FirstTie; var soffit = seg.Top - seg.Joint;
            Add(s, firstTie, seg.Bottom + end, near, legs, "end", "lo = " + Labels.Mm(end) + " above the floor", 0, 0, diaEnd);
            var middleBelow = soffit - end - (seg.Bottom + end) > 0.05;
            if (middleBelow) Add(s, seg.Bottom + end, soffit - end, mid, legs, "middle", "between the end zones", 1, 1, diaMid);
            // Without a joint the top end zone runs to the cover below the top.
            Add(s, soffit - end, seg.Joint > 0 ? soffit : seg.Top - r.ColumnCover, near, legs, "end", "lo = " + Labels.Mm(end) + " below the beams", middleBelow ? 0 : 1, 0, diaEnd);
            if (seg.Joint > 0.05) Add(s, soffit, seg.Top - r.ColumnCover, near, legs, "joint", "through the beam-column joint", 1, 0, diaEnd);
        }
    }

    // Finds a tie size and spacing that give ETABS's shear steel.
    // - With «size» priority, the first size that keeps the given spacing is used. Failing that,
    //   the biggest size at its own spacing.
    // - Otherwise, the smallest size whose spacing is no closer than the rules' closest is used,
    //   at no more than the given spacing.
    // When neither works, the closest spacing is used and a note is added.
    private static (double spacing, double bar) Fit(double max, double avs, int legs, DetailingRules r, List<string> notes, ColumnSegment seg, string place, string where)
    {
        // Spacing for a tie size, stepped down to the rules' step.
        double SpacingFor(double bar) => Bars.Down(legs * r.Area(bar) / avs, r.SpacingStep);
        var t = r.StirrupBar / 1000.0;
        // The default tie already holds the given spacing.
        if (SpacingFor(t) >= max - 1e-9) return (max, t);
        var bars = new List<double> { t }.Concat((r.TieSizes ?? new()).Where(x => x > Bars.Mm(t)).OrderBy(x => x).Select(x => x / 1000.0)).ToList();
        if (string.Equals(r.TiePriority, "size", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var bar in bars) if (SpacingFor(bar) >= max - 1e-9) return (max, bar);
            var last = bars[^1];
            if (SpacingFor(last) >= r.MinTieSpacing - 1e-9) return (SpacingFor(last), last);
            Short(notes, seg, place, where, r, last);
            return (r.MinTieSpacing, last);
        }
        foreach (var bar in bars)
        {
            var spacing = SpacingFor(bar);
            if (spacing >= r.MinTieSpacing - 1e-9) return (Math.Min(max, spacing), bar);
        }
        Short(notes, seg, place, where, r, bars[^1]);
        return (r.MinTieSpacing, bars[^1]);
    }
    private static void Short(List<string> notes, ColumnSegment seg, string place, string where, DetailingRules r, double bar)
        => notes.Add("Column " + seg.Key + " at " + place + ": ETABS's shear needs ties " + where + " closer than " + Labels.Mm(r.MinTieSpacing) + " even at Ø" + Bars.Mm(bar) + " — Rules ▸ ties (sizes, closest spacing), or a bigger section.");

    private static void Add(ColumnStack s, double from, double to, double spacing, int legs, string kind, string why, int first, int last, double t)
    {
        var span = to - from;
        if (span <= 1e-6) return;
        // first = 1: the zone's first tie sits one spacing in from its start.
        // last = 1: the zone stops short of its end, where the next zone's first tie sits.
        var n = (last == 1 ? (int)Math.Ceiling(span / spacing - 1e-9) - 1 : (int)Math.Floor(span / spacing + 1e-9)) - first + 1;
        if (n <= 0) return;
        s.Ties.Add(new StirrupZone { From = from, To = to, First = from + first * spacing, Spacing = spacing, Count = n, Diameter = t, Legs = legs, Kind = kind, Why = why });
    }

    // Stacks with the same segments, bars, ties and starter bars share a type mark. The marks are
    // numbered from the top row, left to right.
    public static List<ColumnType> Types(List<ColumnStack> stacks, DetailingRules? r = null)
    {
        // C- is used when no rules are given.
        var prefix = r?.ColumnPrefix ?? "C-";
        var types = new List<ColumnType>();
        var byShape = new Dictionary<string, ColumnType>();
        // Marks are numbered from the top row down, left to right, with positions rounded to 1 mm.
        foreach (var s in stacks.OrderByDescending(x => Math.Round(x.Y, 3)).ThenBy(x => Math.Round(x.X, 3)))
        {
            var key = Signature(s);
            // The first stack of a new signature opens the next type.
            if (!byShape.TryGetValue(key, out var t)) { t = new ColumnType { Mark = prefix + (types.Count + 1) }; types.Add(t); byShape[key] = t; }
            t.Count++; t.Places.Add(s.Place); s.Mark = t.Mark;
        }
        // The stacks are reordered by type. Within a type, the one with more ties comes first,
        // and the rest keep their order.
        var ordered = stacks.Select((s, i) => (s, i)).OrderBy(x => types.FindIndex(t => t.Mark == x.s.Mark))
            .ThenByDescending(x => x.s.Ties.Sum(z => z.Count)).ThenBy(x => x.i).Select(x => x.s).ToList();
        // The list is reordered in place so the caller's list follows type order.
        stacks.Clear(); stacks.AddRange(ordered);
        return types;
    }
    private static string Signature(ColumnStack s)
    {
        // The key covers each segment's levels, size, bars, tie legs and tie kinds other than
        // crossties. It also covers the tie spacings outside joints, with the size shown only when
        // it is not 10 mm, and the levels where starter bars start.
        var parts = s.Segments.Select(x => Mm(x.Bottom) + ":" + Mm(x.Top) + ":" + Mm(x.B) + "x" + Mm(x.H) + ":" + x.BarsAlongB + "/" + x.BarsAlongH + "Ø" + Mm(x.Diameter) + (x.HasCorners ? "+c" + Mm(x.CornerDiameter) : "") + ":" + x.TieLegsB + "/" + x.TieLegsH + (x.TieSet.Any(p => p.Kind != "crosstie") ? ":" + string.Join(",", x.TieSet.Select(p => p.Kind[0])) : ""))
            .Concat(s.Ties.Where(z => z.Kind != "joint").Select(z => "@" + Mm(z.Spacing) + (Math.Abs(z.Diameter - 0.010) > 1e-6 ? "Ø" + Mm(z.Diameter) : "")))
            .Concat(s.Bars.Where(b => b.Role == "starter").Select(b => "s" + Mm(b.From)));
        return string.Join("|", parts);
    }
    internal static string Mm(double v) => System.Math.Round(v * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
