/*
 * Works out the reinforcement of one beam line from per-station steel needs. It picks one main bar
 * diameter, lays continuous top and bottom runs between the end supports, adds extra runs wherever
 * a station needs more than the continuous bars give, then side bars, stirrup zones per span and,
 * optionally, lapped pieces for runs longer than the stock. Results are appended to line.Bars and
 * line.Stirrups, and warnings go to notes. The order matters: extras, the second-layer check and
 * the stirrup legs all use the continuous bar counts, and splitting runs last so it sees the final
 * continuous runs. At, Max, Cross and Extras walk needs as a list ordered by station S.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Torbelio.Structure.Detailing.Frames;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// Detailing for a beam line: the continuous and extra top and bottom bars,
/// side bars and stirrup zones, and the splitting of long bars at laps.
/// </summary>
internal static class BeamDetailer
{
    /// <summary>
    /// needs holds steel areas per station in m², with S in metres along the line; an empty list
    /// still gives minimum bars. When onBeams is given, it collects the marks of beams whose
    /// torsion is passed on rather than noted.
    /// </summary>
    public static void Detail(
        BeamLine line, List<Need> needs, DetailingRules r, List<string> notes, List<string> onBeams = null)
    {
        double b = line.Width;
        double h = line.Depth;
        // Rule bar sizes are whole millimetres, and every length here is in metres, so each bar
        // size is divided by 1000.
        double t = r.StirrupBar / 1000.0;
        // The governing top and bottom needs are the largest anywhere on the line. They are zero
        // when there are no stations.
        double negative = needs.Count == 0 ? 0 : needs.Max(n => n.Top);
        double positive = needs.Count == 0 ? 0 : needs.Max(n => n.Bottom);
        // One diameter, sized for the larger of the two needs, serves every main bar of the line
        // and is stored on it.
        double d = MainBar(b, Math.Max(negative, positive), r);
        line.MainBar = d;
        double area = r.Area(d);
        // Effective depth to the bar centre. For example, h 0.60, cover 0.04, stirrup 0.01 and bar
        // 0.02 give 0.54.
        double dEff = h - r.BeamCover - t - d / 2;
        int minBars = MinBars(b, d, r);

        if (needs.Count == 0)
        {
            notes.Add(line.Mark + ": ETABS gave no design for it — minimum bars only.");
        }

        double torsNeed = needs.Count == 0 ? 0 : needs.Max(n => n.Torsion);
        // 2e-4 m² is 2 cm². Smaller torsion needs, or lines whose torsion the rules already take
        // in, pass silently.
        if (!r.TorsionIn(line) && torsNeed > 2e-4)
        {
            // Only a beam that is not a frame beam, with the torsion rule on and a list supplied,
            // is handed on. Every other case gets a note.
            if (!line.Frame && r.Torsion && onBeams != null) { onBeams.Add(line.Mark); }
            else notes.Add(line.Mark + ": ETABS asks for up to " + Cm2(torsNeed) + " of torsion steel, not added to the bars (Rules ▸ torsion). Check it is compatibility torsion.");
        }

        double middleTop = 0;
        // middleTop is the largest top need within the middle of each non-cantilever span, from
        // 0.3 of the clear span in from each end. Cantilevers are left out.
        foreach (BeamSpan s in line.Spans.Where(s => !s.Cantilever))
        {
            double a = s.From + 0.3 * s.Clear;
            double e = s.To - 0.3 * s.Clear;
            middleTop = Math.Max(middleTop, Max(needs, a, e, n => n.Top));
        }
        // The count is the largest of minBars, a quarter of the peak support need, and the
        // mid-span need, in whole bars. The -1e-9 stops an exact multiple rounding up. For
        // example, 12 cm² peak and 2 cm² middle with 3.0 cm² bars give ceil(1.0) = 1, so minBars
        // wins.
        int continuousTop = Math.Max(minBars, (int)Math.Ceiling(Math.Max(0.25 * negative, middleTop) / area - 1e-9));
        int continuousBottom = Math.Max(minBars, (int)Math.Ceiling(0.25 * positive / area - 1e-9));

        BeamSupport first = line.Supports.First();
        BeamSupport last = line.Supports.Last();
        // At an "end" support the run starts at its point; otherwise it starts at the outer face
        // of the support. Both ends are then pulled in by the cover.
        double from = (first.Kind == "end" ? first.At : first.Left) + r.BeamCover;
        double to = (last.Kind == "end" ? last.At : last.Right) - r.BeamCover;
        // The top-bar hook length serves as the 90° hook on both ends of both continuous runs.
        double hook = LapOf(line, d, r).Hook;

        line.Bars.Add(Run(continuousTop, d, "top", "continuous", from, to, 90, hook, 90, hook, r,
            "continuous top: " + continuousTop + " bars — at least " + minBars + " (one per tie leg), a quarter of the most a support needs (" + Cm2(0.25 * negative) + "), and what the middles of the spans need (" + Cm2(middleTop) + ")"));
        line.Bars.Add(Run(continuousBottom, d, "bottom", "continuous", from, to, 90, hook, 90, hook, r,
            "continuous bottom: " + continuousBottom + " bars — at least " + minBars + " and a quarter of the most bottom steel needed (" + Cm2(0.25 * positive) + ")"));

        // Extras run past their needed stretch by the larger of effective depth and 12 diameters.
        // For example, 0.54 and 0.24 give 0.54.
        double ext = Math.Max(dEff, 12 * d);
        // The continuous steel area is the level each face's needs are compared against.
        Extras(line, needs, n => n.Top, continuousTop * area, d, "top", ext, from, to, r, notes);
        Extras(line, needs, n => n.Bottom, continuousBottom * area, d, "bottom", ext, from, to, r, notes);

        double sideNeed = needs.Count == 0 ? 0 : needs.Max(n => n.Side);
        double sideBar = r.SideBar / 1000.0;
        int skinEach = 0;
        string skinWhy = "side bars: one on each face of a frame beam " + Bars.Mm(h) + " deep";
        // In "code" mode SkinBars decides. Otherwise a frame beam at least SideBarsFromDepth deep
        // gets one bar per face.
        if (string.Equals(r.SideBarMode, "code", StringComparison.OrdinalIgnoreCase))
        {
            // Skin bars by the code's rule, spaced over the height between
            // the top and bottom bars.
            double fy = line.Fy > 0 ? line.Fy : r.Fy;
            var skin = SkinBars.For(h, dEff, fy, r.BeamCover + t, r.SideBarCode);
            if (skin.Needed)
            {
                // The height between the outer edges of the top and bottom bars. Bars per face are
                // the spacing intervals in it, less one, and at least one. For example, h 0.90,
                // cover+stirrup 0.05 and d 0.02 give 0.76; at 0.30 that is ceil(2.53) - 1 = 2 a
                // face.
                double span = h - 2 * (r.BeamCover + t + d);
                skinEach = Math.Max(1, (int)Math.Ceiling(span / skin.Spacing - 1e-9) - 1);
                skinWhy = "side bars: " + skin.Why + " — " + skinEach + " a face";
            }
        }
        else if (line.Frame && h >= r.SideBarsFromDepth - 1e-9)
        {
            skinEach = 1;
        }
        // ETABS's longitudinal torsion steel on the sides sets a minimum
        // number of side bars, half on each face.
        if (sideNeed > 0)
        {
            // Half the side steel per face, counted in side bars. This only ever raises the count
            // from the rule above.
            skinEach = Math.Max(skinEach, (int)Math.Ceiling(sideNeed / 2.0 / r.Area(sideBar) - 1e-9));
        }
        if (skinEach > 0)
        {
            // The side run holds both faces' bars, has no hooks, and stops 50 mm short of each
            // continuous end.
            line.Bars.Add(Run(2 * skinEach, sideBar, "side", "side", from + 0.05, to - 0.05, 0, 0, 0, 0, r,
                sideNeed > 0 ? "side bars for ETABS's torsion steel (" + Cm2(sideNeed) + " on the sides)" : skinWhy));
        }

        // The smaller continuous count caps how many crossties the stirrups may use.
        Stirrups(line, needs, d, dEff, continuousTop, Math.Min(continuousTop, continuousBottom), r, notes);

        // An extra run that does not fit in the minBars beside the continuous
        // bars and the first-layer extras it overlaps goes in a second layer.
        int capacity = Capacity(b, d, r);
        // Extras are checked in list order. One moved to layer 2 no longer counts against the
        // extras checked after it.
        foreach (var group in line.Bars.Where(x => x.Role == "extra").GroupBy(x => x.Face))
        {
            foreach (BarRun x in group)
            {
                // The bars sharing the layer are the face's continuous bars plus every other
                // first-layer extra on that face whose length overlaps this one.
                int sharing = (x.Face == "top" ? continuousTop : continuousBottom) +
                    line.Bars.Where(y => y.Face == x.Face && y.Role == "extra" && y != x && y.Layer == 1 && y.From < x.To && x.From < y.To).Sum(y => y.Count);
                if (sharing + x.Count > capacity)
                {
                    x.Layer = 2;
                    notes.Add(line.Mark + ": " + x.Text + " (" + x.Face + ") goes in a second layer — " + (sharing + x.Count) + " bars do not fit in " + Bars.Mm(b) + " mm.");
                }
            }
        }

        if (r.SplitLongBars)
        {
            // ToList snapshots the runs because Split replaces them inside line.Bars. Only
            // continuous runs are split.
            foreach (BarRun run in line.Bars.Where(x => x.Role == "continuous" && x.Length > r.StockLength + 1e-6).ToList())
            {
                Split(line, run, r, notes);
            }
        }
    }

    /// <summary>The lap and hook lengths for a bar of the line; a top bar is judged by the depth of concrete below it.</summary>
    internal static LapRow LapOf(BeamLine line, double d, DetailingRules r, string face = "top")
    {
        // For a top bar, the flag passed to Lap is whether 300 mm or more of concrete lies below
        // its centre. For example, h 0.35, cover 0.04, stirrup 0.01 and bar 0.02 give 0.29, so it
        // is false. A bottom bar always passes true.
        return r.Lap(d, line.Fc, line.Fy, face == "top"
            ? line.Depth - r.BeamCover - r.StirrupBar / 1000.0 - d / 2 >= 0.300 - 1e-9
            : true);
    }

    /// <summary>
    /// Cuts one continuous bar longer than the stock into pieces lapped at the
    /// rules' lap places, each piece reaching as far as the stock allows.
    /// </summary>
    internal static void Split(BeamLine line, BarRun run, DetailingRules r, List<string> notes)
    {
        bool top = run.Face == "top";
        // Top and bottom runs take their own lap length from the rules' row.
        double lap = top ? LapOf(line, run.Diameter, r, "top").LapTop : LapOf(line, run.Diameter, r, "bottom").LapBottom;
        List<double> cuts = new List<double>();
        foreach (BeamSpan span in line.Spans.Where(x => !x.Cantilever))
        {
            var options = new List<double>();
            if (r.Special || top)
            {
                // Top bars, and all bars of a special frame, lap at one place
                // in the span: its middle in a special frame.
                options.Add(span.From + span.Clear / (r.Special ? 2.0 : Math.Max(1, r.TopLapAt)));
            }
            else
            {
                // Bottom bars lap at a place near each end of the span.
                options.Add(span.From + span.Clear / Math.Max(1, r.BottomLapAt));
                // For example, BottomLapAt 4 gives the quarter points measured from each end of
                // the span.
                options.Add(span.To - span.Clear / Math.Max(1, r.BottomLapAt));
            }
            foreach (double x in options)
            {
                // In a special frame, a lap reaching within two span depths of either span end is
                // skipped.
                if (r.Special && (x - lap / 2 < span.From + 2 * span.Depth - 1e-6 || x + lap / 2 > span.To - 2 * span.Depth + 1e-6)) continue;
                // A lap must end more than 0.1 m inside the run, so no piece is a stub.
                if (x - lap / 2 <= run.From + 0.1 || x + lap / 2 >= run.To - 0.1) continue;
                cuts.Add(x);
            }
        }
        // Neighbouring spans can yield the same place, so places are deduplicated and then sorted
        // for the greedy walk.
        cuts = cuts.Distinct().OrderBy(x => x).ToList();

        var pieces = new List<(double From, double To)>();
        double start = run.From;
        // Greedy walk: each piece reaches the farthest lap place whose lap end fits within the
        // stock, then the next piece starts at that lap's start. For example, with stock 12, run
        // 0–20, lap 1 and places 5, 10 and 15, the first piece is 0–10.5 and the second 9.5–20.
        while (true)
        {
            // The first piece carries the start hook, so its length counts too.
            double hookAtStart = pieces.Count == 0 ? run.StartHook.Length : 0;
            // The end hook is counted only in this final fit test, which decides whether the rest
            // goes as one last piece.
            if (run.To - start + hookAtStart + run.EndHook.Length <= r.StockLength + 1e-6) { pieces.Add((start, run.To)); break; }
            // A place must lie beyond the current start plus 0.1, so every step moves forward. NaN
            // marks that none is reachable.
            double cut = cuts.Where(x => x - lap / 2 > start + 0.1 && x + lap / 2 - start + hookAtStart <= r.StockLength + 1e-6).DefaultIfEmpty(double.NaN).Max();
            if (double.IsNaN(cut))
            {
                notes.Add(line.Mark + ": " + run.Text + " (" + run.Face + ") is longer than the " + Labels.M(r.StockLength) + " m stock and no lap place of the rules is in reach from " + Labels.M(start) + " m — it is left whole from there.");
                pieces.Add((start, run.To));
                break;
            }
            pieces.Add((start, cut + lap / 2));
            start = cut - lap / 2;
        }
        // A single piece means no cut could be used, so the run stays whole as it was.
        if (pieces.Count < 2) return;

        // The pieces go in at the run's position to keep the list order. Only the first keeps the
        // start hook and only the last keeps the end hook.
        int at = line.Bars.IndexOf(run);
        line.Bars.RemoveAt(at);
        for (int i = 0; i < pieces.Count; i++)
        {
            bool first = i == 0, last = i == pieces.Count - 1;
            BarRun p = Run(run.Count, run.Diameter, run.Face, "continuous", pieces[i].From, pieces[i].To,
                first ? run.StartHook.Angle : 0, first ? run.StartHook.Length : 0,
                last ? run.EndHook.Angle : 0, last ? run.EndHook.Length : 0, r,
                run.Why + " — piece " + (i + 1) + " of " + pieces.Count + ", lapped " + Labels.Mm(lap) + (last ? "" : " at " + Labels.M((pieces[i].To + pieces[i + 1].From) / 2) + " m"));
            p.Layer = run.Layer;
            line.Bars.Insert(at + i, p);
        }
    }

    /// <summary>Which bar diameter to use for the main bars of a beam of this width.</summary>
    internal static double MainBar(double width, double worst, DetailingRules r)
    {
        // Sizes are whole millimetres. Candidates are those at least BeamMinBar, smallest first.
        var sizes = r.Sizes.Where(s => s >= r.BeamMinBar).OrderBy(s => s).ToList();
        // The preferred entry is the one with the largest MinWidth that the width still reaches.
        BarByWidth preferred = (r.BeamBars ?? new List<BarByWidth>()).OrderByDescending(x => x.MinWidth).FirstOrDefault(x => width >= x.MinWidth - 1e-9);
        if (preferred != null)
        {
            // Prefer the size for the width, going up while the steel needs
            // more than two rows' worth of bars.
            foreach (int size in sizes.Where(s => s >= preferred.Size).DefaultIfEmpty(preferred.Size))
            {
                double diameter = size / 1000.0;
                int n = (int)Math.Ceiling(worst / r.Area(diameter) - 1e-9);
                // For example, width 0.30, cover 0.04, stirrup 0.01 and gap 0.025 hold 5 bars of
                // 20 mm. A 20 cm² need at 3.14 cm² a bar is 7 bars, which fits in 10.
                if (n <= 2 * Capacity(width, diameter, r)) return diameter;
            }
            // Too many of every size: the largest size allowed.
            int fallback = sizes.LastOrDefault() == 0 ? preferred.Size : sizes.Last();
            return fallback / 1000.0;
        }
        // No size for the width: the smallest bar whose count fits both the
        // per-metre limit and the width.
        int perMetre = Math.Max(2, (int)Math.Floor(width * r.BarsPerMetreWidth + 1e-9));
        foreach (int size in sizes)
        {
            double diameter = size / 1000.0;
            int n = (int)Math.Ceiling(worst / r.Area(diameter) - 1e-9);
            if (n <= perMetre && n <= Capacity(width, diameter, r)) return diameter;
        }
        // When nothing fits, the largest candidate is used, or 25 mm if there are none.
        return (sizes.LastOrDefault() == 0 ? 25 : sizes.Last()) / 1000.0;
    }

    /// <summary>How many bars the width obliges: at least the rules' minimum, and no untied stretch longer than the rules allow.</summary>
    internal static int MinBars(double width, double d, DetailingRules r)
    {
        // The distance between the centres of the two outer bars. For example, 0.30 wide with
        // cover 0.04, stirrup 0.01 and a 0.02 bar gives 0.18.
        double inside = width - 2 * (r.BeamCover + r.StirrupBar / 1000.0) - d;
        // Enough bars so that no gap between centres exceeds MaxUntiedSpan. For example, 0.18 at
        // 0.15 gives ceil(1.2) + 1 = 3 bars, and never fewer than two or MinBeamBars.
        return Math.Max(Math.Max(2, r.MinBeamBars), (int)Math.Ceiling(inside / r.MaxUntiedSpan - 1e-9) + 1);
    }

    /// <summary>How many <paramref name="d"/> bars the width holds, with the rules' clear distance between them, and at least one diameter.</summary>
    internal static int Capacity(double width, double d, DetailingRules r)
    {
        double inside = width - 2 * (r.BeamCover + r.StirrupBar / 1000.0) - d;
        double clear = Math.Max(r.MinBarGap, d);
        // Bars sit at a pitch of one diameter plus the clear gap across the inside. For example,
        // 0.18 / 0.045 = 4 pitches gives 5 bars.
        return Math.Max(2, (int)Math.Floor(inside / (d + clear) + 1e-9) + 1);
    }

    /// <summary>Extra bars where the need is more than the continuous bars give, carried past the supports.</summary>
    private static void Extras(BeamLine line, List<Need> needs, Func<Need, double> need, double given, double d, string face, double ext, double from0, double to0, DetailingRules r, List<string> notes)
    {
        // Each step is a maximal stretch of consecutive stations needing more than given. Its ends
        // are where the need crosses that level between neighbours, or the first or last station.
        // Its area is the peak less given.
        var steps = new List<(double From, double To, double Area, string Why)>();
        int i = 0;
        while (i < needs.Count)
        {
            if (need(needs[i]) <= given + 1e-9) { i++; continue; }
            double left = i == 0 ? needs[0].S : Cross(needs[i - 1], needs[i], need, given);
            double most = 0;
            while (i < needs.Count && need(needs[i]) > given + 1e-9) { most = Math.Max(most, need(needs[i])); i++; }
            double right = i >= needs.Count ? needs.Last().S : Cross(needs[i - 1], needs[i], need, given);
            steps.Add((left, right, most - given, Cm2(most) + " needed, " + Cm2(given) + " continuous"));
        }

        var spanned = new List<(double From, double To, double Area, string Why)>();
        foreach (var step in steps)
        {
            // Without any support rule, the extra runs from the stretch widened by ext at both
            // ends.
            double a = step.From - ext, e = step.To + ext;
            // The supports taken are interior ones whose faces overlap the stretch, within 10 mm.
            var supports = line.Supports.Where(x => x.Kind != "end" && x.Left - 0.01 <= step.To && x.Right + 0.01 >= step.From).ToList();
            // Approximate top cut-off: the extra bars end at a fraction of the
            // span past the supports, and a note is written when that falls
            // short of where ETABS's stations need them.
            bool approx = face == "top" && r.ApproximateCutOff && supports.Count > 0;
            double needA = a, needE = e;
            // With the approximate cut-off, the widened ends are dropped and only the
            // support-based ends below count.
            if (approx) { a = double.MaxValue; e = double.MinValue; }
            foreach (var x in supports)
            {
                BeamSpan left = line.Spans.LastOrDefault(s => s.To <= x.Left + 1e-6);
                BeamSpan right = line.Spans.FirstOrDefault(s => s.From >= x.Right - 1e-6);
                if (face == "top")
                {
                    // A top extra reaches TopExtraFraction of the adjoining clear span past the
                    // face, or the run start over a cantilever. For example, 0.33 of 6 m is 1.98
                    // m. Min never shortens the widened end.
                    if (left != null) { a = Math.Min(a, left.Cantilever ? from0 : x.Left - r.TopExtraFraction * left.Clear); }
                    else if (approx) { a = Math.Min(a, Math.Min(x.Left, needA)); }
                    if (right != null) { e = Math.Max(e, right.Cantilever ? to0 : x.Right + r.TopExtraFraction * right.Clear); }
                    else if (approx) { e = Math.Max(e, Math.Max(x.Right, needE)); }
                }
                else
                {
                    // Bottom extras run past the support faces by the bottom
                    // bar's anchorage.
                    double anchorage = LapOf(line, d, r, "bottom").AnchorBottom;
                    // Each side with a span gets the bottom bar's anchorage past the face.
                    if (left != null) a = Math.Min(a, x.Left - anchorage);
                    if (right != null) e = Math.Max(e, x.Right + anchorage);
                }
            }
            if (approx)
            {
                // The note fires when the widened needed ends lie more than 10 mm outside the
                // approximate ends, both clipped to the run.
                if (needA < Math.Max(from0, a) - 0.01 || needE > Math.Min(to0, e) + 0.01)
                    notes.Add(line.Mark + ": the approximate cut-off (a third of the span) ends extra top bars over " + string.Join(", ", supports.Select(x => x.Grid)) + " at " + Labels.M(Math.Max(from0, a)) + "–" + Labels.M(Math.Min(to0, e)) + " m; ETABS's stations need them from " + Labels.M(Math.Max(from0, needA)) + " to " + Labels.M(Math.Min(to0, needE)) + " m. Check it, or use the exact cut-off.");
            }
            // Extras never pass the continuous run's ends.
            spanned.Add((Math.Max(from0, a), Math.Min(to0, e), step.Area, step.Why));
        }

        // Sorting by start lets one pass merge overlapping extras. A merged extra keeps the larger
        // area and its text.
        spanned = spanned.OrderBy(x => x.From).ToList();
        var joined = new List<(double From, double To, double Area, string Why)>();
        foreach (var x in spanned)
        {
            if (joined.Count > 0 && x.From <= joined[joined.Count - 1].To)
            {
                var prev = joined[joined.Count - 1];
                joined[joined.Count - 1] = (prev.From, Math.Max(prev.To, x.To), Math.Max(prev.Area, x.Area), prev.Area >= x.Area ? prev.Why : x.Why);
            }
            else joined.Add(x);
        }

        double one = r.Area(d);
        double hook = LapOf(line, d, r).Hook;
        foreach (var x in joined)
        {
            // Whole bars cover the area. A remainder no more than SmallBarShare of a bar goes to
            // the smallest smaller bar that covers it; otherwise one more main bar is added. For
            // example, 7.0 cm² at 3.0 a bar gives 2 bars and 1.0 cm² left.
            int count = (int)Math.Floor(x.Area / one + 1e-9);
            double rest = x.Area - count * one;
            double otherDiameter = 0;
            if (rest > 1e-9)
            {
                if (rest <= r.SmallBarShare * one)
                {
                    // SmallBars are used when listed, otherwise the main sizes. A result of 0
                    // means no smaller bar covers the remainder.
                    int small = (r.SmallBars != null && r.SmallBars.Count > 0 ? r.SmallBars : r.Sizes.Where(z => z >= r.BeamMinBar).ToList()).Where(z => z < Bars.Mm(d) && r.Area(z / 1000.0) >= rest - 1e-12).OrderBy(z => z).FirstOrDefault();
                    if (small > 0) otherDiameter = small / 1000.0;
                    else count++;
                }
                else count++;
            }
            // Only an extra that reaches a run end, after clipping, gets a 90° hook there.
            int ah = x.From <= from0 + 1e-6 ? 90 : 0;
            int eh = x.To >= to0 - 1e-6 ? 90 : 0;
            // The extras are stretched to the rules' length steps.
            var st = Stretch(x.From, x.To, (ah > 0 ? hook : 0) + (eh > 0 ? hook : 0), ah > 0, eh > 0, from0, to0, r);
            double fromS = st.From, toS = st.To;
            string place = Where(line, fromS, toS);
            // The count can be 0 when the whole area went to a single smaller bar.
            if (count > 0) line.Bars.Add(Run(count, d, face, "extra", fromS, toS, ah, hook, eh, hook, r, "extra " + face + " " + place + ": " + x.Why));
            if (otherDiameter > 0)
            {
                line.Bars.Add(Run(1, otherDiameter, face, "extra", fromS, toS, ah, LapOf(line, otherDiameter, r).Hook, eh, LapOf(line, otherDiameter, r).Hook, r, "extra " + face + " " + place + ": the rest of " + x.Why));
            }
        }
    }

    /// <summary>
    /// Stretches a bar's free ends so its length with hooks reaches the rules'
    /// next step, keeping it 50 mm inside <paramref name="min"/> and
    /// <paramref name="max"/>; fixed ends do not move.
    /// </summary>
    internal static (double From, double To) Stretch(double from, double to, double hooks, bool fixedStart, bool fixedEnd, double min, double max, DetailingRules r)
    {
        // Nothing changes when stepping is off, or when neither end may move.
        if (!r.Stepped || (fixedStart && fixedEnd)) return (from, to);
        double len = to - from + hooks;
        double grow = r.Modular(len) - len;
        if (grow < 1e-6) return (from, to);
        // The growth goes all to the free end, or half to each end when both are free.
        double start = fixedStart ? 0 : fixedEnd ? grow : grow / 2;
        double moreTo = grow - start;
        // A free end stays 50 mm inside the bound; a fixed end is its own limit.
        double ceilingLow = fixedStart ? from : min + 0.05;
        double ceilingHigh = fixedEnd ? to : max - 0.05;
        // Overflow at one end is shifted to the other. For example, 1–4 growing to 3.5 with min
        // 0.8 becomes 0.85–4.35 instead of 0.75–4.25.
        if (from - start < ceilingLow) { moreTo += ceilingLow - (from - start); start = from - ceilingLow; }
        if (to + moreTo > ceilingHigh) { start += to + moreTo - ceilingHigh; moreTo = ceilingHigh - to; }
        // If both ends hit their bounds, the start is clamped again, never shortening the bar.
        if (from - start < ceilingLow) start = Math.Max(0, from - ceilingLow);
        return (from - start, to + moreTo);
    }

    private static double Cross(Need a, Need b, Func<Need, double> need, double value)
    {
        double left = need(a), right = need(b);
        // For equal values, which cannot be interpolated, the midpoint is returned.
        if (Math.Abs(right - left) < 1e-12) return (a.S + b.S) / 2;
        double t = (value - left) / (right - left);
        // Linear crossing, clamped to the two stations. For example, 8 at S 2 and 4 at S 3 cross a
        // level of 6 at S 2.5.
        return a.S + Math.Max(0, Math.Min(1, t)) * (b.S - a.S);
    }

    internal static double Max(List<Need> needs, double from, double to, Func<Need, double> need)
    {
        if (needs.Count == 0) return 0;
        // Interpolated values at both window ends count too, so a window lying between stations
        // still sees a need.
        return Math.Max(needs.Where(n => n.S >= from - 1e-9 && n.S <= to + 1e-9).Select(need).DefaultIfEmpty(0).Max(),
            Math.Max(At(needs, from, need), At(needs, to, need)));
    }

    internal static double At(List<Need> needs, double s, Func<Need, double> need)
    {
        if (needs.Count == 0) return 0;
        // Before the first station the first value holds, and after the last station the last
        // value holds.
        if (s <= needs[0].S) return need(needs[0]);
        for (int i = 1; i < needs.Count; i++)
        {
            if (s > needs[i].S) continue;
            Need a = needs[i - 1], b = needs[i];
            // Two stations at one place take the larger of their values.
            if (b.S - a.S < 1e-9) return Math.Max(need(a), need(b));
            return need(a) + (need(b) - need(a)) * (s - a.S) / (b.S - a.S);
        }
        return need(needs[needs.Count - 1]);
    }

    private static void Stirrups(BeamLine line, List<Need> needs, double d, double dEff, int topBars, int heldBars, DetailingRules r, List<string> notes)
    {
        double t = r.StirrupBar / 1000.0;
        double inside = line.Width - 2 * (r.BeamCover + t) - d;
        // Two legs plus enough inner legs that no untied stretch exceeds MaxUntiedSpan. For
        // example, 0.38 at 0.15 gives ceil(2.53) - 1 = 2, so 4 legs; three top bars then cap it at
        // 3.
        int legs = 2 + Math.Max(0, (int)Math.Ceiling(inside / r.MaxUntiedSpan - 1e-9) - 1);
        legs = Math.Min(legs, Math.Max(2, topBars));
        // Crossties may add up to MaxCrossties legs, but no more legs than heldBars; maxLegs never
        // falls below legs.
        int maxLegs = Math.Max(legs, Math.Min(legs + Math.Max(0, r.MaxCrossties), Math.Max(2, heldBars)));
        // Each spacing limit is taken as given. For example, d 0.02, dEff 0.54 and a rule of 0.10
        // give 0.10 in a special frame.
        double end = r.Special
            ? Math.Min(Math.Min(r.BeamEndSpacing, dEff / 4), Math.Min(6 * d, 0.150))
            : Math.Min(Math.Min(r.BeamEndSpacing, dEff / 4), Math.Min(8 * d, Math.Min(24 * t, 0.300)));
        double mid = Math.Min(r.BeamMidSpacing, dEff / 2);

        bool custom = r.CustomStirrups;
        // Custom stirrups replace the bar and both spacings, and Pick then skips every shear
        // check.
        if (custom) { t = r.CustomStirrupBar / 1000.0; end = r.CustomEndSpacing; mid = r.CustomMidSpacing; }

        // Pick() picks a zone's spacing, bar size and legs.
        (double Spacing, double Diameter, int Legs) Pick(double from, double to, double max)
        {
            if (custom) return (max, t, legs);
            // avs is the largest shear steel per length within the zone. hoop is the largest hoop
            // need, which only limits spacing once crossties are added.
            double avs = Max(needs, from, to, n => n.Shear);
            double hoop = Max(needs, from, to, n => n.Hoop);
            double bar = t;
            int extra = 0;
            bool closer = false;
            // Spacing is legs times bar area over avs. For example, 2 × 0.785 cm² over 10 cm²/m is
            // 0.157 m. No shear gives unlimited spacing.
            double SpacingFor() { double a = r.Area(bar); double v = avs > 1e-12 ? (legs + extra) * a / avs : double.MaxValue; if (extra > 0 && hoop > 1e-12) v = Math.Min(v, 2 * a / hoop); return v; }
            // Enough when the spacing reaches the zone's maximum or, once closer spacing is
            // allowed, when its stepped value is not below MinStirrupSpacing.
            bool Enough() { return SpacingFor() >= max - 1e-9 || (closer && Bars.Down(SpacingFor(), r.SpacingStep) >= r.MinStirrupSpacing - 1e-9); }
            // The rules' steps are tried in their order until enough, skipping disabled ones. Each
            // step keeps what earlier steps set.
            foreach (StirrupStep step in r.StirrupSteps ?? new List<StirrupStep>())
            {
                if (Enough()) break;
                if (!step.On) continue;
                switch ((step.Way ?? "").ToLowerInvariant())
                {
                    case "spacing": closer = true; break;
                    case "size":
                        foreach (int size in (r.StirrupSizes ?? new List<int>()).Where(x => x > Bars.Mm(bar)).OrderBy(x => x))
                        {
                            bar = size / 1000.0;
                            if (Enough()) break;
                        }
                        break;
                    case "crossties":
                        while (legs + extra < maxLegs && !Enough()) extra++;
                        break;
                }
            }
            // The zone's maximum is used unless closer spacing was allowed, and the result is
            // rounded down to SpacingStep.
            double spacing = Bars.Down(Math.Min(max, closer ? SpacingFor() : max), r.SpacingStep);
            if (closer && spacing < r.MinStirrupSpacing - 1e-9)
            {
                notes.Add(line.Mark + ": shear needs stirrups closer than " + Mm(r.MinStirrupSpacing) + " mm between " + Mm(from) + " and " + Mm(to) + " — use more legs or a bigger stirrup.");
                spacing = r.MinStirrupSpacing;
            }
            else if (!closer && SpacingFor() < max - 1e-9)
                notes.Add(line.Mark + ": shear needs more stirrups between " + Mm(from) + " and " + Mm(to) + " than the rules' steps give (Ø" + Bars.Mm(bar) + ", " + (legs + extra) + " legs @" + Mm(spacing) + ") — Rules ▸ stirrups.");
            return (spacing, bar, legs + extra);
        }

        foreach (BeamSpan span in line.Spans)
        {
            BeamSupport left = line.Supports.LastOrDefault(s => s.At <= span.From + 1e-6);
            BeamSupport right = line.Supports.FirstOrDefault(s => s.At >= span.To - 1e-6);
            // Stations begin FirstStirrup in from each span end, and a span too short for that
            // gets none.
            double a = span.From + r.FirstStirrup;
            double b = span.To - r.FirstStirrup;
            if (b <= a) continue;

            if (span.Cantilever)
            {
                // A cantilever takes the end spacing all along it.
                var q = Pick(span.From, span.To, end);
                Zone(line, a, b, q, "uniform", "a cantilever: close stirrups all along it", r);
                continue;
            }

            if (!line.Frame)
            {
                var q = Pick(span.From, span.To, mid);
                Zone(line, a, b, q, "uniform", "no column holds this beam: one spacing, from shear", r);
                continue;
            }

            // End zones at columns: the rules' number of depths from the
            // face, grown while the shear stays high, at most half the span.
            double asked = r.BeamEndZoneDepths * span.Depth + r.FirstStirrup;
            // A zone is 0 when no column is at that end, so the middle spacing reaches that end.
            double start = left?.Kind == "column" ? Math.Min(Grow(needs, span.From, asked, +1, span.Clear / 2, r), span.Clear / 2) : 0;
            double finish = right?.Kind == "column" ? Math.Min(Grow(needs, span.To, asked, -1, span.Clear / 2, r), span.Clear / 2) : 0;
            string endWhy = "2h from the column face (ACI 18.6.4)";
            double a2 = a;
            if (start > 0)
            {
                var q = Pick(span.From, span.From + start, end);
                // The note of growth appears only when the zone grew but stopped short of the
                // half-span cap.
                Zone(line, a, span.From + start, q, "end", start > asked + 1e-6 && start < span.Clear / 2 ? endWhy + ", on while the shear stays " + Pc(r.StirrupZoneShare) + " of the end's" : endWhy, r);
                a2 = span.From + start;
            }
            double b2 = finish > 0 ? span.To - finish : b;
            if (b2 - a2 > 0.05)
            {
                var q = Pick(a2, b2, mid);
                // Next to an end zone, the middle zone drops its station on the shared face. For
                // example, with both end zones present and spans 1.0 at 0.2, the middle zone has 4
                // stations.
                Zone(line, a2, b2, q, "middle", "between the end zones", r, start > 0 ? 1 : 0, finish > 0 ? 1 : 0);
            }
            if (finish > 0)
            {
                var q = Pick(span.To - finish, span.To, end);
                Zone(line, span.To - finish, b, q, "end", finish > asked + 1e-6 && finish < span.Clear / 2 ? endWhy + ", on while the shear stays " + Pc(r.StirrupZoneShare) + " of the end's" : endWhy, r);
            }
        }
    }

    /// <summary>How far a beam's end zone may run: while the shear there is still a good share of the end's peak (Rules ▸ end zone).</summary>
    internal static double Grow(List<Need> needs, double face, double zone, int way, double most, DetailingRules r)
    {
        if (!r.StirrupZoneGrow || needs.Count == 0) return zone;
        // The peak is taken over the asked zone on the span's side of the face: way +1 looks right
        // and -1 looks left.
        double peak = Max(needs, Math.Min(face, face + way * zone), Math.Max(face, face + way * zone), n => n.Shear);
        if (peak <= 1e-12) return zone;
        double step = Math.Max(0.01, r.SpacingStep);
        double len = zone;
        while (len + step <= most + 1e-9 && At(needs, face + way * (len + step), n => n.Shear) >= r.StirrupZoneShare * peak - 1e-12) len += step;
        return len;
    }

    /// <summary>Writes a stirrup zone; <paramref name="first"/>/<paramref name="last"/> leave out the first/last station of an abutting zone, which already stations the shared face.</summary>
    private static void Zone(BeamLine line, double from, double to, (double Spacing, double Diameter, int Legs) pick, string kind, string why, DetailingRules r, int first = 0, int last = 0)
    {
        double a = pick.Spacing;
        double len = to - from;
        // A plain zone includes both ends: 1.0 at 0.2 gives 6 stations. With last = 1 the station
        // on to is dropped (5 stations), and first = 1 drops the one on from.
        int count = (last == 1 ? (int)Math.Ceiling(len / a - 1e-9) - 1 : (int)Math.Floor(len / a + 1e-9)) - first + 1;
        // A zone too short for any station is not written.
        if (count <= 0) return;
        line.Stirrups.Add(new StirrupZone { From = from, To = to, First = from + first * a, Spacing = a, Count = count, Diameter = pick.Diameter, Legs = pick.Legs, Kind = kind, Why = why });
    }

    internal static BarRun Run(int count, double d, string face, string role, double from, double to, int startAngle, double startTail, int endAngle, double endTail, DetailingRules r, string why)
    {
        // Layer is left at BarRun's own default; Split copies the layer of the run it replaces.
        var run = new BarRun
        {
            Count = count,
            Diameter = d,
            Face = face,
            Role = role,
            From = from,
            To = to,
            StartHook = startAngle > 0 ? new Hook { Angle = startAngle, Length = startTail } : Hook.None,
            EndHook = endAngle > 0 ? new Hook { Angle = endAngle, Length = endTail } : Hook.None,
            Why = why
        };
        // Length is the cut length: the straight portion plus each hook,
        // rounded up by the rules' step.
        run.Length = Bars.Up(run.Straight + run.StartHook.Length + run.EndHook.Length, r.Round);
        return run;
    }

    private static string Where(BeamLine line, double from, double to)
    {
        // Interior supports whose point lies on the bar name it. Otherwise the text gives its
        // range in millimetres.
        var names = line.Supports.Where(s => s.Kind != "end" && s.At >= from && s.At <= to).Select(s => s.Grid).ToList();
        return names.Count > 0 ? "over " + string.Join(", ", names) : "in the span " + Mm(from) + "–" + Mm(to);
    }

    /// <summary>
    /// Converts m² to cm² with one decimal, in invariant culture so notes read the same everywhere.
    /// </summary>
    internal static string Cm2(double m2) { return (m2 * 10000).ToString("0.0", CultureInfo.InvariantCulture) + " cm²"; }
    /// <summary>
    /// Converts metres to whole millimetres for note text.
    /// </summary>
    private static string Mm(double m) { return Math.Round(m * 1000).ToString("0", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Writes a share such as 0.8 as "80 %".
    /// </summary>
    private static string Pc(double share) { return Math.Round(share * 100).ToString("0", CultureInfo.InvariantCulture) + " %"; }

}
