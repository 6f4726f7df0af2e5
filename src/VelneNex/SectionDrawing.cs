/*
 * Builds a beam cross-section at a station along a beam line and draws it on a Draft. At picks the
 * covering span's size, the bars whose ranges include the station (sorted by face) and the stirrup
 * zone. Draw scales the resulting Cut by K and emits the outline, links, bar dots, callouts,
 * dimensions and title. It returns the extent it used, and Signature lets matching cuts be
 * recognised.
 */
using System.Globalization;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>Beam cross-section detail (1:10): links, bars per layer,
/// callouts and dimensions.</summary>
internal static class SectionDrawing
{
    public const double K = 100; // model metres -> 1:10 draft mm

    public sealed class Cut
    {
        public double B, H, Tie;
        public List<BarRun> Top = new(), Bottom = new(), Side = new();
        public int Legs = 2;
        /// <summary>Identical cuts give the same signature.</summary>
        public string Signature =>
            $"{(int)Math.Round(B * 1000)}x{(int)Math.Round(H * 1000)}|{Bars(Top)}|{Bars(Bottom)}|{Bars(Side)}|{Legs}";
        /// <summary>
        /// Sorting by role and then by descending diameter makes the text independent of list
        /// order; for example, three 16 mm continuous bars in layer 1 give "3x16cL1".
        /// </summary>
        static string Bars(List<BarRun> runs) =>
            string.Join("+", runs.OrderBy(r => r.Role).ThenByDescending(r => r.Diameter)
                .Select(r => $"{r.Count}x{(int)Math.Round(r.Diameter * 1000)}{(r.Role == "continuous" ? "c" : "")}L{r.Layer}"));
    }

    public static Cut At(BeamLine line, double s)
    {
        // The 1e-6 tolerance lets a station exactly on a boundary match; where spans touch, the
        // first one wins, and with no span the line's own width and depth are used.
        var span = line.Spans.FirstOrDefault(sp => s >= sp.From - 1e-6 && s <= sp.To + 1e-6);
        var cut = new Cut { B = span?.Width ?? line.Width, H = span?.Depth ?? line.Depth };
        foreach (var b in line.Bars.Where(b => s >= b.From - 1e-6 && s <= b.To + 1e-6))
        {
            if (b.Face == "top") cut.Top.Add(b);
            else if (b.Face == "bottom") cut.Bottom.Add(b);
            else cut.Side.Add(b);
        }
        // A station outside every zone borrows the first zone; with no zones at all the cut keeps
        // 2 legs and a 0.010 m tie.
        var zone = line.Stirrups.FirstOrDefault(z => s >= z.From - 1e-6 && s <= z.To + 1e-6)
            ?? line.Stirrups.FirstOrDefault();
        cut.Legs = zone?.Legs ?? 2;
        cut.Tie = zone?.Diameter ?? 0.010;
        return cut;
    }

    public static (double, double) Draw(Draft d, Cut c, DetailingRules r, string letter)
    {
        double w = c.B * K, h = c.H * K;
        double cover = r.BeamCover * K, t = c.Tie * K;
        d.Rect(0, 0, w, h, "medium");                           // concrete outline
        // Links are drawn on the tie centreline, half a tie diameter inside the cover.
        double inset = cover + t / 2;
        d.Rect(inset, inset, w - inset, h - inset, "bar");      // outer links
        // The hook is two parallel 4-unit diagonals, 1.2 apart, at the top-right corner.
        d.Line(w - inset, h - inset, w - inset - 4, h - inset - 4, "bar"); // hook
        d.Line(w - inset - 1.2, h - inset, w - inset - 5.2, h - inset - 4, "bar");
        for (int i = 0; i < c.Legs - 2; i++)                    // inner legs
        {
            // Inner legs split the outer links evenly; with 4 legs they sit at 1/3 and 2/3 of the
            // inner width, and with 2 or fewer none are drawn.
            double x = inset + (w - 2 * inset) * (i + 1) / (c.Legs - 1);
            d.Line(x, inset, x, h - inset, "bar");
        }

        void rows(List<BarRun> runs, bool top)
        {
            foreach (var layer in runs.GroupBy(b => b.Layer).OrderBy(g => g.Key))
            {
                // Continuous runs come first, and each run is expanded into one diameter entry per
                // bar.
                var bars = layer.OrderBy(b => b.Role == "continuous" ? 0 : 1)
                    .SelectMany(b => Enumerable.Repeat(b.Diameter, b.Count)).ToList();
                if (bars.Count == 0) continue;
                double dmax = bars.Max() * K;
                double offset = cover + t + dmax / 2;
                // Each deeper layer moves inward by dmax plus a pitch of at least 25 mm; for 20 mm
                // bars that is 2 + 2.5 = 4.5 units.
                double pitch = Math.Max(dmax, 0.025 * K);
                double y = top ? h - offset - (layer.Key - 1) * (dmax + pitch)
                               : offset + (layer.Key - 1) * (dmax + pitch);
                int n = bars.Count;
                for (int i = 0; i < n; i++)
                {
                    // A lone bar is centred; otherwise bars spread evenly between the two edge
                    // offsets.
                    double x = n == 1 ? w / 2 : offset + (w - 2 * offset) * i / (n - 1);
                    d.Dot(x, y, Math.Max(0.9, bars[i] * K / 2));
                }
            }
        }
        rows(c.Top, true);
        rows(c.Bottom, false);

        double topInner = h - cover - t - (c.Top.Count > 0 ? c.Top.Max(b => b.Diameter) * K : 0);
        double bottomInner = cover + t + (c.Bottom.Count > 0 ? c.Bottom.Max(b => b.Diameter) * K : 0);

        // side bars along each face, spread between the top and bottom bars
        foreach (var b in c.Side)
        {
            // Half the count goes on each face, at least one; 4 bars put 2 per face at 1/3 and 2/3
            // of the clear height, and 3 bars give only 1 per face.
            int per = Math.Max(1, b.Count / 2);
            for (int s = 1; s <= per; s++)
            {
                double y = bottomInner + (topInner - bottomInner) * s / (per + 1);
                d.Dot(cover + t + b.Diameter * K / 2, y, Math.Max(0.8, b.Diameter * K / 2));
                d.Dot(w - cover - t - b.Diameter * K / 2, y, Math.Max(0.8, b.Diameter * K / 2));
            }
        }

        // specification callouts: leader to the bar row with the text beside it.
        double tx = w + 8;
        if (c.Top.Count > 0)
        {
            d.Line(w - cover - t - 3, h - cover - t - 3, tx - 1, h - cover - 3, "thin");
            d.Text(tx, h - cover - 4.2, Say(c.Top), 2.5, "left");
        }
        if (c.Bottom.Count > 0)
        {
            d.Line(w - cover - t - 3, cover + t + 3, tx - 1, cover + 3, "thin");
            d.Text(tx, cover + 1.8, Say(c.Bottom), 2.5, "left");
        }
        if (c.Side.Count > 0)
            d.Text(tx, h / 2 - 1, Say(c.Side) + " (sides)", 2.5, "left");
        // For example, two 16 mm continuous bars and one 12 mm bar read "2Ø16 Cont. + 1Ø12".
        string Say(List<BarRun> runs) => string.Join(" + ",
            runs.OrderBy(b => b.Role == "continuous" ? 0 : 1).ThenByDescending(b => b.Diameter)
                .Select(b => $"{b.Count}Ø{Math.Round(b.Diameter * 1000)}" +
                    (b.Role == "continuous" ? " Cont." : "")));

        // dimension chains in mm: width below, depth to the left
        d.Chain(h + 7, new List<double> { 0, w }, a => Math.Round(c.B * 1000).ToString(CultureInfo.InvariantCulture));
        // Labels come from the unscaled metres, converted to whole millimetres with invariant
        // formatting.
        d.ChainUp(-7, new List<double> { 0, h }, a => Math.Round(c.H * 1000).ToString(CultureInfo.InvariantCulture));

        d.Title(w / 2, -12, $"SEC. {letter}-{letter}", "SC. 1:10");
        // The returned width and height add fixed margins of 60 and 30 to the section size.
        return (w + 60, h + 30);
    }
}
