/*
 * Builds a whole Detail from a structural model in a fixed order. Frames collects the beam lines,
 * and Number gives each one a mark. Supports are attached, and then BeamDetailer details each line
 * while it adds notes and collects the marks of beams that sit only on beams. The lines are then
 * sorted, and Alike groups the identical ones. SameMarks may then merge stacked twins under one
 * mark and rewrite the beam notes to match. Columns, column types and slabs follow, and the
 * schedule is made last from everything already stored on the Detail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torbelio.Structure.Detailing;

/// <summary>Lays a whole building's bars out: beams, columns and slabs, and the schedule.</summary>
public static class Detailer
{
    /// <summary>
    /// A null alignment gives no map and a turn of zero.
    /// </summary>
    public static Detail Run(StructureModel model, Alignment alignment, DetailingRules? rules = null,
        IList<PlanGrid>? grids = null, SlabForces? slabs = null)
        => Run(model, rules, alignment == null ? null : alignment.Map, alignment?.Rotation ?? 0, grids, slabs);

    /// <summary>Detail a model that needs no alignment — one that never had levels.</summary>
    public static Detail Run(StructureModel model, DetailingRules? rules = null,
        Func<Point3, Point3>? map = null, double turn = 0,
        IList<PlanGrid>? grids = null, SlabForces? slabs = null)
    {
        rules ??= new DetailingRules();
        var detail = new Detail { Rules = rules };
        var frames = new Frames(model, map, turn, grids, rules);
        detail.Notes.AddRange(frames.Notes);

        var chains = frames.Lines();
        Number(chains, rules);
        frames.Supports(chains);

        var torsionBeams = new List<string>();
        foreach (var line in chains)
            BeamDetailer.Detail(line, frames.Needs(line, rules), rules, detail.Notes, torsionBeams);
        detail.Beams = chains.OrderBy(l => l.Number).ToList();
        Alike(detail.Beams);
        if (rules.SameMarkForSimilar)
        {
            // the beam notes so far start with the lines' first marks: they say the marks the lines end with, one note per mark
            var renamed = SameMarks(detail.Beams, rules);
            // The pattern takes each note's text up to its first colon, or the whole note if it
            // has none, and swaps in the new mark. Distinct then folds notes that have become
            // identical, e.g. "B7: …" and "B12: …" both renamed to "B5".
            var said = detail.Notes.Skip(frames.Notes.Count).Select(n => Regex.Replace(n, "^[^:]+", m => renamed.GetValueOrDefault(m.Value, m.Value))).Distinct().ToList();
            // Only the notes added after the frames' own notes are replaced, so the frame notes
            // stay first.
            detail.Notes.RemoveRange(frames.Notes.Count, detail.Notes.Count - frames.Notes.Count);
            detail.Notes.AddRange(said);
            // Every old mark is a key in renamed, so each torsion mark maps, and twins collapse to
            // one mark.
            torsionBeams = torsionBeams.Select(m => renamed[m]).Distinct().ToList();
        }
        if (torsionBeams.Count > 0)
        {
            // After renaming several lines can share a mark, so DistinctBy keeps one number per
            // mark for ordering the list.
            var number = chains.DistinctBy(l => l.Mark).ToDictionary(l => l.Mark, l => l.Number);
            detail.Notes.Add(torsionBeams.Count + " beams sit on beams only ("
                + string.Join(", ", torsionBeams.OrderBy(m => number[m])) + "): "
                + "ETABS's torsion steel is left out of them as compatibility torsion (Rules ▸ torsion).");
        }
        if (frames.Coarse.Count > 0 && !rules.ApproximateCutOff)
        {
            // The note names the line with the widest station gap.
            var worst = frames.Coarse.OrderByDescending(x => x.Value).First();
            detail.Notes.Add(frames.Coarse.Count + " beam lines have ETABS design stations more than "
                + Labels.Mm(rules.MaxStationGap) + " apart (" + worst.Key.Mark + ": " + Labels.Mm(worst.Value)
                + "): exact cut-off points are only as good as the stations. Set ETABS's maximum station "
                + "spacing to " + Labels.Mm(rules.MaxStationGap) + ", or use Rules ▸ cut-off «approximate».");
        }
        if (rules.CustomStirrups)
            detail.Notes.Add("Beam stirrups are the rules' custom ones (Ø" + rules.CustomStirrupBar
                + " @" + Bars.Mm(rules.CustomEndSpacing) + " at the ends, @" + Bars.Mm(rules.CustomMidSpacing)
                + " between): neither the code's limits nor ETABS's shear are checked.");

        detail.Columns = ColumnDetailer.Stacks(frames, model, rules, detail.Notes);
        detail.ColumnTypes = ColumnDetailer.Types(detail.Columns, rules);
        detail.Slabs = SlabDetailer.Meshes(model, rules, map, detail.Notes, slabs, turn, detail.SlabExtras);
        detail.Schedule = Schedule.Make(detail);
        return detail;
    }

    /// <summary>Mark every line once, bottom-left to top-right, each level on its own.</summary>
    private static void Number(List<BeamLine> lines, DetailingRules r)
    {
        // The counter carries on across levels. With BeamStart 1, three lines on the lowest level
        // get 1 to 3 and the next level starts at 4.
        int n = r.BeamStart;
        // Levels are tops rounded to 0.01 and taken from lowest upward. X lines come first by Y,
        // then Y lines by X, then any other direction.
        foreach (var level in lines.GroupBy(l => Math.Round(l.Top, 2)).OrderBy(g => g.Key))
        {
            foreach (var line in level
                .Where(l => l.Direction == "X").OrderBy(l => Math.Round(l.Start.Y, 3)).ThenBy(l => l.Start.X)
                .Concat(level.Where(l => l.Direction == "Y").OrderBy(l => Math.Round(l.Start.X, 3)).ThenBy(l => l.Start.Y))
                .Concat(level.Where(l => l.Direction == "other").OrderBy(l => l.Start.X).ThenBy(l => l.Start.Y)))
            {
                line.Number = n++;
                line.Mark = r.BeamPrefix + line.Number.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Group lines that could share a drawing: same section, spans, supports and steel.</summary>
    private static void Alike(List<BeamLine> lines)
    {
        // The signature holds the section, clear spans, support kinds and widths, bar runs and
        // stirrup zones, all in whole millimetres. It holds no position or level, so lines far
        // apart can match.
        string Sig(BeamLine d) =>
            Millimetres(d.Width) + "x" + Millimetres(d.Depth) + "|" + string.Join(";", d.Spans.Select(s => Millimetres(s.Clear))) +
            "|" + string.Join(";", d.Supports.Select(s => s.Kind + Millimetres(s.Width))) +
            "|" + string.Join(";", d.Bars.Select(e => e.Face + e.Count + "x" + Millimetres(e.Diameter) + ":" + Millimetres(e.From) + "-" + Millimetres(e.To))) +
            "|" + string.Join(";", d.Stirrups.Select(z => z.Count + "@" + Millimetres(z.Spacing)));
        // Only groups of two or more are written, so a unique line keeps its SameAs unchanged.
        foreach (var g in lines.GroupBy(Sig).Where(g => g.Count() > 1))
            foreach (var l in g)
                l.SameAs = g.Where(o => !ReferenceEquals(o, l)).Select(o => o.Mark).ToList();
    }

    /// <summary>Name similar lines the same mark so their detail is drawn once — the engineer's way. Hands back each first mark's new one.</summary>
    private static Dictionary<string, string> SameMarks(List<BeamLine> lines, DetailingRules r)
    {
        var renamed = new Dictionary<string, string>();
        var first = new Dictionary<BeamLine, BeamLine>();
        int n = r.BeamStart;
        foreach (var l in lines)
        {
            // A line can only follow an earlier line that kept its own mark, lists it in SameAs
            // and has the same ends in plan. For example, if B3 matches B1, then B1 and B2 are
            // renumbered and B3 later takes B1's mark and number.
            var match = lines.TakeWhile(o => !ReferenceEquals(o, l))
                .FirstOrDefault(o => !first.ContainsKey(o) && l.SameAs.Contains(o.Mark) && SameEnds(o, l));
            if (match != null) first[l] = match;
            else { renamed[l.Mark] = r.BeamPrefix + n.ToString(CultureInfo.InvariantCulture); l.Number = n++; }
        }
        foreach (var (l, f) in first)
        {
            renamed[l.Mark] = renamed[f.Mark];
            l.Number = f.Number;
        }
        foreach (var l in lines)
        {
            l.Mark = renamed[l.Mark];
            // A support given by a renamed beam is pointed at that beam's new mark.
            foreach (var s in l.Supports.Where(x => x.Kind == "beam" && x.By != null && renamed.ContainsKey(x.By)))
                s.By = renamed[s.By];
        }
        foreach (var l in lines)
        {
            // AlsoAt holds the tops of the other lines now sharing this mark, in ascending order.
            l.AlsoAt = lines.Where(o => !ReferenceEquals(o, l) && o.Mark == l.Mark)
                .Select(o => o.Top).OrderBy(z => z).ToList();
            l.SameAs = l.SameAs.Select(m => renamed.TryGetValue(m, out var q) ? q : m)
                .Where(m => m != l.Mark).Distinct().ToList();
        }
        return renamed;
    }

    /// <summary>
    /// Metres to whole millimetres, e.g. 0.3004 gives "300".
    /// </summary>
    internal static string Millimetres(double v) => Math.Round(v * 1000).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Start is compared with start and end with end, so a line drawn the other way round does not
    /// match.
    /// </summary>
    internal static bool SameEnds(BeamLine a, BeamLine b)
        => Frames.Plan(a.Start, b.Start) < 0.01 && Frames.Plan(a.End, b.End) < 0.01;
}
