/*
 * Formats a finished detail as two plain-text views, each a list of lines joined with newline
 * characters. Report walks the beam lines, then the column types, the slab meshes and the notes,
 * in that order; when bars is true it adds each piece's bar, stirrup and tie lines. ScheduleText
 * lists the schedule positions by group and ends each group with its weight total. The position
 * marks printed for bars, stirrups and ties are the ones Schedule.Make writes back onto those
 * pieces. All numbers use the invariant culture, so the decimal sign is always a dot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// The two text views of a detail — the report (what the detailer has
/// done, with the engine's reasons, read back as a checker's ledger)
/// and the bill of bars (the schedule the bending shop works from).
/// Quantities are metres and millimetres.
/// </summary>
public static class DetailText
{
    /// <summary>The report: one run of lines naming the line, the
    /// direction, the supports, each piece of steel with why it is
    /// there, the column schedule, the ties, the slab work (how the
    /// slab check was done), then the judgments.</summary>
    public static string Report(Detail d, bool bars = true)
    {
        var r = new List<string>();
        // Weight sums one group and rounds to 0.1 kg; dividing by 1000 gives tonnes, so 12345.6 kg
        // prints as "12.35 t".
        double beamKg = Schedule.Weight(d.Schedule, "beams");
        double colKg = Schedule.Weight(d.Schedule, "columns");
        double slabKg = Schedule.Weight(d.Schedule, "slabs");
        r.Add(d.Beams.Count + " beam lines, " + d.Columns.Count + " column stacks in "
            + d.ColumnTypes.Count + " types, " + d.Slabs.Count + " slab meshes; steel: beams "
            + (beamKg / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " t, columns "
            + (colKg / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " t, slabs "
            + (slabKg / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " t.");
        foreach (var b in d.Beams)
        {
            // A support shows its grid only when the grid is non-empty, and the "same as" and
            // "also at" notes appear only when their lists have entries.
            r.Add(b.Mark + "  " + b.Section + "  top " + Labels.Elev(b.Top) + "  along " + b.Direction
                + "  " + Labels.M(b.Length) + " m  " + string.Join(" · ",
                    b.Supports.Select(s => s.Kind + (string.IsNullOrEmpty(s.Grid) ? "" : " " + s.Grid))) + (b.SameAs.Count > 0 ? "  (same as " + string.Join(", ", b.SameAs) + ")" : "")
                + (b.AlsoAt.Count > 0 ? "  (also at " + string.Join(", ", b.AlsoAt.Select(Labels.Elev)) + ")" : ""));
            if (bars)
            {
                // Any Layer above 1 prints as "layer 2". From and To are metres along the line.
                foreach (var x in b.Bars)
                    r.Add("   (" + x.Pos + ") " + x.Face.PadRight(6) + " " + x.Text.PadRight(16) + " "
                        + Labels.M(x.From) + "…" + Labels.M(x.To) + (x.Layer > 1 ? " layer 2" : "")
                        + " — " + x.Why);
                // TiePos is set only for stirrups with more than two legs, so a four-legged
                // stirrup reads like "…(3+S2)".
                r.Add("   stirrups " + string.Join(" + ", b.Stirrups.Select(z => z.Text + "(" + z.Pos
                    + (z.TiePos != null ? "+" + z.TiePos : "") + ")")));
            }
        }
        foreach (var t in d.ColumnTypes)
        {
            // First throws if no column stack carries the type's mark. The first stack with that
            // mark stands for every member of the type.
            var e = d.Columns.First(c => c.Mark == t.Mark);
            // At most eight places are listed, with an ellipsis after them when there are more.
            // The ratio is shown only when it is positive.
            r.Add(t.Mark + " ×" + t.Count + " (" + string.Join(", ", t.Places.Take(8)) + (t.Places.Count > 8 ? " …" : "") + "): "
                + string.Join(" / ", e.Segments.Select(x => Labels.Elev(x.Bottom) + "…" + Labels.Elev(x.Top)
                    + " " + Bars.Mm(x.B) + "x" + Bars.Mm(x.H) + " " + x.BarsText
                    + " (" + x.From + (x.Ratio > 0 ? " " + x.Ratio.ToString("0.00", CultureInfo.InvariantCulture) : "") + ")")));
            if (bars)
            {
                foreach (var x in e.Bars)
                    r.Add("   (" + x.Pos + ") " + x.Text + " " + Labels.Elev(x.From) + "…" + Labels.Elev(x.To) + " — " + x.Why);
                r.Add("   ties " + string.Join(" + ", e.Ties.Select(z => z.Text + "(" + z.Pos
                    + (z.TiePos != null ? "+" + z.TiePos : "") + ")")));
            }
        }
        foreach (var m in d.Slabs)
        {
            // "piece" is singular only when LabelsAt holds exactly one entry. The check note
            // appears only when a check was recorded.
            r.Add(m.Mark + "  slab " + Bars.Mm(m.Thickness) + " at " + Labels.Elev(m.Top) + "  "
                + m.Panels.Count + " panels in " + m.LabelsAt.Count + (m.LabelsAt.Count == 1 ? " piece, " : " pieces, ")
                + m.Area.ToString("0.0", CultureInfo.InvariantCulture) + " m²  " + m.Text + "  "
                + Math.Round(m.Length).ToString("0", CultureInfo.InvariantCulture) + " m of bars"
                + (m.Check != null ? "  (checked with " + m.Check.Source
                    + (m.Check.RulesMesh != null ? "; the rules' " + m.Check.RulesMesh + " was not enough" : "") + ")" : ""));
            // Extra bars are matched to the mesh by mark. Need and MeshGives are in m²/m, and
            // multiplying by 10000 gives cm²/m, so 0.000393 prints as "3.9".
            if (bars)
                foreach (var x in d.SlabExtras.Where(x => x.Mesh == m.Mark))
                    r.Add("   (" + x.Pos + ") " + x.Text + "  " + x.Count + " × L=" + Bars.Mm(x.Length) + "  x "
                        + Labels.M(x.X0) + "…" + Labels.M(x.X1) + ", y " + Labels.M(x.Y0) + "…" + Labels.M(x.Y1)
                        + " — needs " + (x.Need * 10000).ToString("0.0", CultureInfo.InvariantCulture)
                        + " cm²/m, the mesh gives " + (x.MeshGives * 10000).ToString("0.0", CultureInfo.InvariantCulture));
        }
        if (d.Notes.Count > 0)
        {
            r.Add("Notes:");
            // Repeated notes print once, in the order they were first seen.
            r.AddRange(d.Notes.Distinct().Select(n => "• " + n));
        }
        return string.Join("\n", r);
    }

    /// <summary>The bill of bars, grouped by group:
    /// <c>POS DIA SHAPE a/b/... L=<i>total</i> ×<i>count</i>
    /// <i>weight</i> kg</c>.</summary>
    public static string ScheduleText(Detail d)
    {
        var r = new List<string>();
        // GroupBy keeps groups in the order they first appear in the schedule, and positions keep
        // their list order within each group.
        foreach (var grp in d.Schedule.GroupBy(p => p.Group))
        {
            r.Add(grp.Key + ":");
            foreach (var p in grp)
                r.Add("  " + p.Pos.PadRight(4) + " Ø" + Bars.Mm(p.Diameter).ToString(CultureInfo.InvariantCulture).PadRight(3)
                    + " " + p.Shape.PadRight(8) + " " + string.Join("/", p.Dims.Select(x => Bars.Mm(x)))
                    .PadRight(18) + " L=" + Bars.Mm(p.Length).ToString(CultureInfo.InvariantCulture).PadRight(6)
                    + " ×" + p.Count.ToString(CultureInfo.InvariantCulture).PadRight(5) + " "
                    + p.Weight.ToString("0.0", CultureInfo.InvariantCulture) + " kg");
            // The total is recomputed from the unrounded position weights and then rounded once,
            // so it can differ slightly from the sum of the printed lines.
            r.Add("  total " + Schedule.Weight(d.Schedule, grp.Key).ToString("0.0", CultureInfo.InvariantCulture) + " kg");
        }
        return string.Join("\n", r);
    }
}
