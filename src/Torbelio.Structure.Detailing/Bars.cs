using System;

namespace Torbelio.Structure.Detailing;

/// <summary>Bar arithmetic: diameters and lengths in metres.</summary>
public static class Bars
{
    /// <summary>Steel, kg/m³.</summary>
    private const double Density = 7850;

    /// <summary>Area of one round bar, m².</summary>
    public static double Area(double diameter) => Math.PI * diameter * diameter / 4;

    /// <summary>Weight of one metre of bar, kg/m.</summary>
    public static double Weight(double diameter) => Density * Area(diameter);

    /// <summary>Whole millimetres.</summary>
    public static int Mm(double metres) => (int)Math.Round(metres * 1000, MidpointRounding.AwayFromZero);

    // A hair of tolerance keeps a value already on a step from moving a whole step; the result is
    // rounded to the micrometre so a step of 25 mm gives 0.15, not 0.15000000000000002.

    /// <summary>Up to the next whole step (a step of 0 leaves the value).</summary>
    public static double Up(double value, double step)
        => step <= 0 ? value : Math.Round(Math.Ceiling(value / step - 1e-6) * step, 6);

    /// <summary>Down to the last whole step (a step of 0 leaves the value).</summary>
    public static double Down(double value, double step)
        => step <= 0 ? value : Math.Round(Math.Floor(value / step + 1e-6) * step, 6);
}

/// <summary>Side (skin) bars a deep beam needs by a code: "mabhas9", "aci" or "aba".</summary>
public static class SkinBars
{
    public sealed class Skin
    {
        public bool Needed { get; set; }
        /// <summary>The most the side bars may be apart, m.</summary>
        public double Spacing { get; set; }
        public string Why { get; set; } = "";
    }

    /// <param name="depth">The beam's depth h, m.</param><param name="effectiveDepth">d, m.</param>
    /// <param name="fy">MPa.</param><param name="cover">Clear cover to the side bars, m.</param>
    public static Skin For(double depth, double effectiveDepth, double fy, double cover, string code)
    {
        if (string.Equals(code, "aba", StringComparison.OrdinalIgnoreCase))
        {
            double s = Math.Min(effectiveDepth / 6, 0.300);
            return new Skin { Needed = depth > 0.600 + 1e-9, Spacing = s,
                Why = "h " + Bars.Mm(depth) + " > 600 mm (آبا), at most d/6 ≤ 300 mm apart: " + Bars.Mm(s) + " mm" };
        }
        // مبحث ۹ 9-19-3-1 and ACI 24.3.2 space them as the crack control of the tension bars, at fs = 2/3 fy.
        double fs = 2.0 / 3 * fy;
        double spacing = Math.Min(380 * (280 / fs) - 2.5 * cover * 1000, 300 * (280 / fs)) / 1000;
        string name = string.Equals(code, "aci", StringComparison.OrdinalIgnoreCase) ? "ACI" : "مبحث ۹ 9-19-3-1";
        return new Skin { Needed = depth > 0.900 + 1e-9, Spacing = spacing,
            Why = "h " + Bars.Mm(depth) + " > 900 mm (" + name + "), at most " + Bars.Mm(spacing) + " mm apart" };
    }
}
