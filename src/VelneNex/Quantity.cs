using System.Globalization;
using System.Text.RegularExpressions;

namespace VelneNex
{
    /// <summary>
    /// A number WITH its unit — "5m", "200 mm", "8\"", "3", "2.5 m", "0.9144 m" — read in the number's own unit and converted here, once:
    /// a length into metres, an angle into degrees. A bare number is metres for a length and degrees for an angle.
    /// </summary>
    public static class Quantity
    {
        /// <summary>
        /// Group 1 is the number and group 2 an optional unit starting with neither a digit nor a
        /// space. "200 mm" gives 200 and "mm", "2.5m" gives 2.5 and "m", and "1e3" gives 1000 with
        /// no unit.
        /// </summary>
        static readonly Regex Number = new Regex(@"^\s*([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)\s*([^\d\s].*?)?\s*$", RegexOptions.CultureInvariant);
        static readonly Regex FeetInches = new Regex(@"^\s*([+-]?\d+(?:\.\d+)?)\s*(?:'|ft|feet|foot)\s*-?\s*(\d+(?:\.\d+)?)?\s*(?:""|in|inch|inches)?\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Read a LENGTH with its unit, in METRES. A bare number is read as metres.
        /// Returns false when the text is not a length at all.
        /// </summary>
        public static bool TryLength(string text, out double metres)
        {
            metres = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var q = Names.Digits(text).Trim();

            // Feet and inches are tried first, because 3' 6" holds two numbers, which Number
            // cannot read.
            var fi = FeetInches.Match(q);
            if (fi.Success) // 3' 6" and 3'-6" and 3' — feet and inches
            {
                var feet = double.Parse(fi.Groups[1].Value, CultureInfo.InvariantCulture);
                var inch = fi.Groups[2].Success ? double.Parse(fi.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                // The sign of the feet covers the inches, so -3' 6" is −(3 ft + 6 in). Example:
                // 3'-6" is 3·Geo.Foot + 0.1524 m.
                metres = (feet >= 0 ? 1 : -1) * ((System.Math.Abs(feet) * Geo.Foot) + (inch * 0.0254));
                return IsFinite(metres);
            }

            var m = Number.Match(q);
            if (!m.Success) return false;
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            // An absent unit becomes "", which LengthUnit reads as metres.
            var u = m.Groups[2].Success ? m.Groups[2].Value.Trim().ToLowerInvariant() : "";
            var per = LengthUnit(u);
            if (per == null) return false;
            metres = v * per.Value;
            // A product that overflows to infinity is refused.
            return IsFinite(metres);
        }

        /// <summary>METRES per unit, for every spelling accepted, Persian ones included.</summary>
        public static double? LengthUnit(string unit) => unit switch
        {
            "m" or "meter" or "meters" or "metre" or "metres" or "متر" or "" => 1.0,
            "mm" or "millimeter" or "millimeters" or "millimetre" or "millimetres" or "میلیمتر" or "میلی\u200Cمتر" => 0.001,
            "cm" or "centimeter" or "centimeters" or "centimetre" or "centimetres" or "سانتیمتر" or "سانتی\u200Cمتر" or "سانت" => 0.01,
            "km" => 1000.0,
            "ft" or "feet" or "foot" or "'" => Geo.Foot,
            "in" or "inch" or "inches" or "\"" => 0.0254,
            _ => null,
        };

        /// <summary>An angle with its unit, in DEGREES. A bare number is degrees.</summary>
        public static bool TryAngle(string text, out double degrees)
        {
            degrees = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var m = Number.Match(Names.Digits(text).Trim());
            if (!m.Success) return false;
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            var unit = m.Groups[2].Success ? m.Groups[2].Value.Trim().ToLowerInvariant() : "";
            switch (unit)
            { case "°" or "deg" or "degree" or "degrees" or "درجه" or "": degrees = v; break;
              // Example: 1.5708 rad is about 90 degrees.
              case "rad" or "radian" or "radians": degrees = v * 180 / System.Math.PI; break;
              default: return false; }
            return IsFinite(degrees);
        }

        public static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>Round a metre value to four decimals, so a value that came round through feet is "3" not "2.9999999999".</summary>
        public static double Round(double metres) => System.Math.Round(metres, 4);
    }
}
