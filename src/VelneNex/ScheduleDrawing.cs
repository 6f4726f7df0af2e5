/*
 * Renders a bar bending schedule as a ruled table on a Draft, with the origin at the table's
 * bottom-left and y growing upward. Pages splits the position list into chunks of Rows. Draw is
 * called once per chunk: it lays out the header, one row per position and an optional total row at
 * the bottom. For each row it calls Shape to sketch the bar inside the SHAPE column.
 */
using System.Globalization;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>Bar bending schedule rendering onto a Draft.</summary>
internal static class ScheduleDrawing
{
    private const double Head = 14, Row = 11;
    /// <summary>
    /// Column widths sum to 154, and each entry lines up by index with Heads and with the per-row
    /// value array.
    /// </summary>
    private static readonly double[] Widths = { 12, 48, 16, 14, 20, 18, 26 };
    private static readonly string[] Heads =
        { "Pos.", "SHAPE", "Rebar\nSize", "No.", "L\n(mm)", "W\n(kg)", "TOTAL W\n(kg)" };

    /// <summary>One page per 20 positions.</summary>
    public const int Rows = 20;

    /// <summary>
    /// An empty list still yields one empty page because of Math.Max(1, …). For example, 45
    /// positions give ceil(2.25) = 3 pages of 20, 20 and 5.
    /// </summary>
    public static List<List<SchedulePosition>> Pages(List<SchedulePosition> positions) =>
        Enumerable.Range(0, Math.Max(1, (int)Math.Ceiling(positions.Count / (double)Rows)))
            .Select(i => positions.Skip(i * Rows).Take(Rows).ToList()).ToList();

    /// <summary>Draws one page of positions; total row when given.
    /// Returns the sheet width/height used.</summary>
    public static (double, double) Draw(Draft d, string title,
        List<SchedulePosition> positions, double? total = null)
    {
        var tableW = Widths.Sum();
        // For example, 20 positions plus a total give 14 + 220 + 11 = 245.
        double tableH = Head + positions.Count * Row + (total != null ? Row : 0);

        d.Text(0, tableH + 4, title, 5, "left", 0, true);
        d.Rect(0, 0, tableW, tableH, "medium");

        double x = 0;
        for (int c = 0; c < Widths.Length; c++)
        {
            var lines = Heads[c].Split('\n');
            for (int l = 0; l < lines.Length; l++)
                d.Text(x + Widths[c] / 2, tableH - 5.5 - l * 3.6, lines[l], 2.5, "center");
            x += Widths[c];
            if (c < Widths.Length - 1)
                d.Line(x, total != null ? Row : 0, x, tableH, "thin");
        }
        d.Line(0, tableH - Head, tableW, tableH - Head, "medium");

        for (int i = 0; i < positions.Count; i++)
        {
            var p = positions[i];
            double yTop = tableH - Head - i * Row;
            double yCen = yTop - Row / 2;
            // The last row gets no divider unless a total row follows, because the outer rectangle
            // already closes the bottom.
            if (i < positions.Count - 1 || total != null)
                d.Line(0, yTop - Row, tableW, yTop - Row, "thin");

            // Index 1 stays null so the text loop skips the SHAPE column, where the sketch is
            // drawn instead. Mesh rows show "-" for the count and a per-metre unit weight. Other
            // rows show the per-bar weight as Length × UnitWeight.
            var vals = p.Shape == "mesh"
                ? new[] { p.Pos, null, "Ø" + Bars.Mm(p.Diameter), "-",
                    Math.Round(p.Length).ToString("0", CultureInfo.InvariantCulture) + " m",
                    p.UnitWeight.ToString("0.000", CultureInfo.InvariantCulture) + "/m",
                    p.Weight.ToString("0.00", CultureInfo.InvariantCulture) }
                : new[] { p.Pos, null, "Ø" + Bars.Mm(p.Diameter),
                    p.Count.ToString(CultureInfo.InvariantCulture),
                    Bars.Mm(p.Length).ToString(CultureInfo.InvariantCulture),
                    (p.Length * p.UnitWeight).ToString("0.00", CultureInfo.InvariantCulture),
                    p.Weight.ToString("0.00", CultureInfo.InvariantCulture) };

            double cx = 0;
            for (int c = 0; c < vals.Length; c++)
            {
                if (vals[c] != null) d.Text(cx + Widths[c] / 2, yCen - 1.2, vals[c], 2.5, "center");
                cx += Widths[c];
            }
            // The sketch is inset 4 on each side of the SHAPE column, so it starts at x = 16 and
            // is 40 wide.
            Shape(d, p, Widths[0] + 4, yCen, Widths[1] - 8);
        }

        if (total != null)
        {
            d.Text(4, 4, "Total weight", 3, "left");
            // This is the only divider in the total row; it separates the value cell in the last
            // column.
            d.Line(tableW - Widths[6], 0, tableW - Widths[6], Row, "thin");
            d.Text(tableW - Widths[6] / 2, 4, total.Value.ToString("0.00", CultureInfo.InvariantCulture), 3, "center", 0, true);
        }
        // The extra 12 above the table holds the title, which is drawn at tableH + 4.
        return (tableW, tableH + 12);
    }

    /// <summary>Shape sketches: straight, L, U, hoop, tie, mesh.</summary>
    private static void Shape(Draft d, SchedulePosition p, double x, double y, double w)
    {
        string M(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        switch (p.Shape)
        {
            case "hoop":
            {
                // The hoop is always 16 wide, and its height follows Dims[1]/Dims[0] clamped to
                // 4–7. For example, Dims 300×200 gives 10.67, which is clamped to 7. The 0.01
                // floor prevents division by zero.
                double side = 16, h = Math.Max(4, Math.Min(7, side * p.Dims[1] / Math.Max(.01, p.Dims[0])));
                double hx = x + w / 2 - side / 2;
                d.Rect(hx, y - h / 2, hx + side, y + h / 2, "medium");
                // The short diagonal at the top-right corner marks the hook.
                d.Line(hx + side, y + h / 2, hx + side - 2, y + h / 2 - 2, "medium");
                d.Text(hx + side / 2, y - h / 2 - 2.8, $"{Bars.Mm(p.Dims[0])}", 1.6, "center");
                d.Text(hx - 1, y - .8, $"{Bars.Mm(p.Dims[1])}", 1.6, "right", 90);
                return;
            }
            case "mesh":
                for (int k = 0; k < 3; k++)
                {
                    d.Line(x + 3, y - 3 + k * 3, x + 15, y - 3 + k * 3, "medium");
                    d.Line(x + 3 + k * 6, y - 4.5, x + 3 + k * 6, y + 4.5, "medium");
                }
                d.Text(x + 15, y - .8, $"@{Bars.Mm(p.Dims[0])} CONT.", 1.8, "left");
                return;
            case "tie":
                double cx = x + w / 2;
                d.Line(cx - 9, y, cx + 9, y, "medium");
                d.Line(cx - 9, y, cx - 7.5, y + 2, "medium");
                d.Line(cx + 9, y, cx + 7.5, y + 2, "medium");
                d.Text(cx, y - 2.8, $"{Bars.Mm(p.Dims[0])}", 1.6, "center");
                return;
        }

        // straight / L / U
        bool hasLeftLeg = p.Shape == "U" || (p.Shape == "L" && p.Dims.Count == 2 && p.Dims[0] < p.Dims[1]);
        bool hasRightLeg = p.Shape == "U" || (p.Shape == "L" && !hasLeftLeg);
        // Max throws on an empty list, so Dims must be non-empty for these shapes.
        double straight = p.Dims.Max();
        d.Line(x + 2, y, x + w - 2, y, "medium");
        if (hasLeftLeg) d.Line(x + 2, y, x + 2, y + 3.5, "medium");
        if (hasRightLeg) d.Line(x + w - 2, y, x + w - 2, y + 3.5, "medium");
        d.Text(x + w / 2, y + .6, M(straight), 1.6, "center");
        // Every dim equal to the longest is dropped, and only the first remaining one is labelled,
        // at the left end.
        var legs = p.Dims.Where(v => Math.Abs(v - straight) > 1e-9).ToList();
        if (legs.Count > 0) d.Text(x + 3.2, y + .6, M(legs[0]), 1.4, "left");
    }
}
