using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// The bill of bars: the placed reinforcement reduced to positions
/// (mark, diameter, shape code, cut dimensions, count, length, weight).
/// Bars of the same kind share one position with a count, not one row
/// per bar.
/// </summary>
public static class Schedule
{
    /// <summary>Build the schedule from the placed bars — a bar's
    /// position applies to every piece that shares it, so counts are
    /// gathered over the whole detail and positions written back.</summary>
    public static List<SchedulePosition> Make(Detail d)
    {
        var list = new List<SchedulePosition>();
        var rules = d.Rules;
        var bars = new Dictionary<string, SchedulePosition>();
        var ties = new Dictionary<string, SchedulePosition>();

        SchedulePosition Bar(string group, BarRun run)
        {
            int hooks = new[] { run.StartHook, run.EndHook }.Count(hook => hook.Angle > 0);
            string shape = hooks == 2 ? "U" : hooks == 1 ? "L" : "straight";
            var dims = new List<double>();
            if (run.StartHook.Angle > 0) dims.Add(run.StartHook.Length);
            dims.Add(Round(run.Straight));
            if (run.EndHook.Angle > 0) dims.Add(run.EndHook.Length);
            // Runs share a position only when group, diameter, shape, every cut dimension and
            // total length all agree as Bars.Mm writes them. The group is part of the key, so a
            // beam bar and an identical column bar stay apart.
            string key = group + "|" + Bars.Mm(run.Diameter) + "|" + shape + "|"
                + string.Join(",", dims.Select(x => Bars.Mm(x))) + "|" + Bars.Mm(run.Length);
            if (!bars.TryGetValue(key, out var p))
            {
                // Marks are numbered per group in order of first use, so beams and columns each
                // start at "1". For example, the fourth new beam key gets "4" however many column
                // positions exist.
                p = new SchedulePosition { Group = group,
                    Pos = (bars.Values.Count(x => x.Group == group) + 1).ToString(CultureInfo.InvariantCulture),
                    Diameter = run.Diameter, Shape = shape, Dims = dims, Length = run.Length,
                    UnitWeight = rules.Weight(run.Diameter) };
                bars[key] = p;
                list.Add(p);
            }
            p.Count += run.Count;
            return p;
        }
        SchedulePosition Tie(string group, string shape, double dia, List<double> dims, int count)
        {
            double hook = rules.StirrupHookDiameters * dia;
            // A hoop's length is its perimeter plus two hooks; other ties add up their sides plus
            // two hooks. For example, a 0.21 × 0.41 hoop of 10 mm bar with 10 hook diameters is 2
            // × 0.62 + 2 × 0.10 = 1.44 m.
            double length = shape == "hoop"
                ? 2 * (dims[0] + dims[1]) + 2 * hook
                : dims.Sum() + 2 * hook;
            length = Math.Round(length, 3);
            // Length follows from shape, diameter and sides, so it is left out of the key.
            string key = group + "|" + shape + "|" + Bars.Mm(dia) + "|" + string.Join(",", dims.Select(x => Bars.Mm(x)));
            if (!ties.TryGetValue(key, out var p))
            {
                p = new SchedulePosition { Group = group, Pos = "S" + (ties.Values.Count(x => x.Group == group) + 1),
                    Diameter = dia, Shape = shape, Dims = dims, Length = length, UnitWeight = rules.Weight(dia) };
                ties[key] = p;
                list.Add(p);
            }
            p.Count += count;
            return p;
        }

        foreach (var l in d.Beams)
        {
            foreach (var run in l.Bars) run.Pos = Bar("beams", run).Pos;
            foreach (var z in l.Stirrups)
            {
                double dia = z.Diameter;
                // The inset is two covers plus one bar diameter, because the hoop's sides run to
                // the bar's centre line. For example, 0.30 − (2 × 0.04 + 0.01) = 0.21 m.
                double inset = 2 * rules.BeamCover + dia;
                // hoop inside clips at the local width, tie at the local depth
                var s = l.Spans.FirstOrDefault(x => z.From >= x.From - 0.2 && z.From <= x.To) ?? l.Spans.FirstOrDefault();
                double width = (s?.Width ?? l.Width) - inset, depth = (s?.Depth ?? l.Depth) - inset;
                z.Pos = Tie("beams", "hoop", dia, new List<double> { Round(width), Round(depth) }, z.Count).Pos;
                // Legs beyond the hoop's two become single ties over the depth, z.Count × (Legs −
                // 2) of them.
                if (z.Legs > 2)
                    z.TiePos = Tie("beams", "tie", dia, new List<double> { Round(depth) }, z.Count * (z.Legs - 2)).Pos;
            }
        }
        // Ordinal order by mark keeps column position numbers the same whatever order the columns
        // arrive in.
        foreach (var s in d.Columns.OrderBy(s => s.Mark, StringComparer.Ordinal))
        {
            foreach (var run in s.Bars) run.Pos = Bar("columns", run).Pos;
            foreach (var z in s.Ties)
            {
                double dia = z.Diameter;
                // a tie covers the cross section of the segment it sits in
                var seg = s.Segments.LastOrDefault(x => x.Bottom <= z.From + 1e-6);
                // A tie below every segment takes the first one, so a column needs at least one
                // segment.
                seg ??= s.Segments[0];
                double inset = 2 * rules.ColumnCover + dia;
                double b = Round(seg.B - inset), h = Round(seg.H - inset);
                z.Pos = Tie("columns", "hoop", dia, new List<double> { b, h }, z.Count).Pos;
                // a crosstie set (no closed picture) counts each leg that
                // only embraces b, and each that only embraces h
                var marks = new List<string>();
                // An empty tie set also passes this test, and is then counted from the leg
                // numbers.
                if (seg.TieSet.All(t => t.Kind == "crosstie"))
                {
                    if (seg.TieLegsB > 2)
                        marks.Add(Tie("columns", "tie", dia, new List<double> { b }, z.Count * (seg.TieLegsB - 2)).Pos);
                    if (seg.TieLegsH > 2)
                        marks.Add(Tie("columns", "tie", dia, new List<double> { h }, z.Count * (seg.TieLegsH - 2)).Pos);
                }
                else foreach (var t in seg.TieSet)
                    {
                        // a closed piece spans its own side and the side of
                        // the section it holds; an open piece its three sides;
                        // a lozenge each of its sides
                        var pieceTie = t.Kind switch
                        {
                            "closed" when t.Holds == "b" => Tie("columns", "hoop", dia,
                                new List<double> { Round(Side(t.Points, 0, 1)), h }, z.Count),
                            "closed" => Tie("columns", "hoop", dia,
                                new List<double> { b, Round(Side(t.Points, 0, 1)) }, z.Count),
                            "open" => Tie("columns", "open", dia,
                                new List<double> { Round(Side(t.Points, 0, 1)), Round(Side(t.Points, 1, 2)), Round(Side(t.Points, 2, 3)) }, z.Count),
                            "lozenge" => Tie("columns", "lozenge", dia,
                                Enumerable.Range(0, t.Points.Count).Select(i => Round(Side(t.Points, i, (i + 1) % t.Points.Count))).ToList(), z.Count),
                            // any other piece is a single leg across the section
                            _ => Tie("columns", "tie", dia,
                                new List<double> { t.Holds == "b" ? h : b },
                                z.Count)
                        };
                        t.Pos = pieceTie.Pos;
                        marks.Add(pieceTie.Pos);
                    }
                // Each mark appears once, joined with "+", e.g. "S2+S3".
                if (marks.Count > 0) z.TiePos = string.Join("+", marks.Distinct());
            }
        }
        // slabs: each mesh is one position; the extra bars fitted to it
        // are straight positions of their own
        foreach (var m in d.Slabs)
            list.Add(new SchedulePosition { Group = "slabs", Pos = m.Mark, Diameter = m.Diameter,
                Shape = "mesh", Dims = new List<double> { m.Spacing }, Length = m.Length,
                Count = 1, UnitWeight = rules.Weight(m.Diameter) });
        foreach (var x in d.SlabExtras)
        {
            // Slab extras are never merged; each keeps its own mark as its position.
            x.Pos = x.Mark;
            list.Add(new SchedulePosition { Group = "slabs", Pos = x.Mark, Diameter = x.Diameter,
                Shape = "straight", Dims = new List<double> { x.Length }, Length = x.Length,
                Count = x.Count, UnitWeight = rules.Weight(x.Diameter) });
        }
        return list;
    }

    /// <summary>Cut dimensions in m, rounded to the millimetre.</summary>
    private static double Round(double m) => Math.Round(m, 3);

    /// <summary>Plan length of the side between two points of a piece.</summary>
    private static double Side(List<Point3> pts, int i, int j)
        => Math.Sqrt(Math.Pow(pts[i].X - pts[j].X, 2) + Math.Pow(pts[i].Y - pts[j].Y, 2));

    /// <summary>
    /// A null group sums every position, and the total is rounded to 0.1.
    /// </summary>
    public static double Weight(IEnumerable<SchedulePosition> positions, string? group = null)
        => Math.Round(positions.Where(p => group == null || p.Group == group).Sum(p => p.Weight), 1);
}
