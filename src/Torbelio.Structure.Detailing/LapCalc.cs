using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// Development and lap lengths as مبحث ۹ 9-21 works them out (the ACI 318-19 25.4 relations), with the rules'
/// factors: straight bars by 9-21-2, hooked bars by table 9-21-5, laps as class B, each rounded up to the rules' step.
/// </summary>
public static class LapCalc
{
    /// <summary>A line for every bar size the rules use, for f'c and fy in MPa (0 for either is the rules' own).</summary>
    public static List<LapRow> Table(DetailingRules rules, double fc, double fy)
        => (rules.Sizes ?? new()).Where(s => s > 0).Distinct().OrderBy(s => s).Select(s => Row(rules, s / 1000.0, fc, fy)).ToList();

    /// <summary>The lengths of one bar, a top bar taken as cast over more than 300 mm of concrete.</summary>
    internal static LapRow Row(DetailingRules r, double diameter, double fc, double fy)
    {
        fc = fc > 0 ? fc : r.Fc;
        fy = fy > 0 ? fy : r.Fy;
        double root = Math.Min(Math.Sqrt(fc), 8.3);                       // √f'c is taken at most 8.3 MPa
        double psiS = diameter <= 0.019 + 1e-9 ? 0.8 : 1.0;               // small bars
        double psiG = fy <= 420 ? 1.0 : fy <= 550 ? 1.15 : 1.3;           // the steel's grade
        double confined = r.LapC > 0 ? Math.Min(2.5, (r.LapC + r.Ktr) / diameter) : 1.5;
        double Ld(double psiT)
            => Math.Max(0.300, fy / (1.1 * r.Lambda * root) * Math.Min(1.7, psiT * r.CoatingFactor) * psiS * psiG / confined * diameter);

        // Hooked: (fy ψe ψr ψo ψc / 23 λ √f'c) d_b^1.5 in mm, at least 8 d_b and 150 mm.
        double psiC = fc < 40 ? fc / 105 + 0.6 : 1.0;
        double mm = diameter * 1000;
        double ldh = fy * Math.Min(1.2, r.CoatingFactor) * r.LdhFactor * psiC / (23 * r.Lambda * root) * Math.Pow(mm, 1.5) / 1000;
        ldh = Math.Max(ldh, Math.Max(8 * diameter, 0.150));

        double bottom = Ld(1.0), top = Ld(1.3);
        double Up(double v) => Bars.Up(v, r.LapRound);
        return new LapRow
        {
            Size = Bars.Mm(diameter),
            Hook = Up(r.HookTail * diameter),
            AnchorBottom = Up(bottom),
            AnchorTop = Up(top),
            LapBottom = Up(1.3 * bottom),
            LapTop = Up(1.3 * top),
            // Column bars see tension under sway, so they lap as class B tension bars.
            ColumnAnchor = Up(bottom),
            ColumnLap = Up(1.3 * bottom),
            Ldh = Up(ldh),
        };
    }
}
