using System;
using System.Globalization;
using System.Text;

namespace Torbelio.Structure
{
    /// <summary>How the plan's grid letters/levels name things, and turning text into numbers.</summary>
    public static class Labels
    {
        /// <summary>How many decimal places a level name keeps.</summary>
        public const int ElevDecimals = 3;

        /// <summary>Are two sheet names the same thing? Case, spaces
        /// and quote style don't matter; "1" and "1A" do.</summary>
        public static bool Same(string a, string b)
        {
            // Both sides must fold to something non-empty, so null, "" or blank names never count
            // as the same, not even as each other.
            return Fold(a) == Fold(b) && Fold(a).Length > 0;
        }

        /// <summary>Fold a sheet or tag name to what's being compared: Persian/Arabic
        /// digits to 0-9, single quotes and primes to ', double quotes and primes to '',
        /// everything else to upper case with no whitespace. "2D" and "2d" are one grid.</summary>
        public static string Fold(string s)
        {
            if (s == null) return "";
            var b = new StringBuilder();
            foreach (char raw in s.Trim())
            {
                char c = raw;
                // Persian (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) digits shift to ASCII
                // by offset, e.g. U+06F3 becomes '3', so they fold alike with typed 0-9.
                if (c >= '\u06F0' && c <= '\u06F9') c = (char)('0' + (c - '\u06F0'));
                else if (c >= '\u0660' && c <= '\u0669') c = (char)('0' + (c - '\u0660'));
                switch (c)
                {
                    case '`': case '´': case '‘': case '’': case '′':
                        b.Append('\''); break;
                    // A double quote folds to two single quotes, so a name typed with '' and one
                    // typed with " compare equal.
                    case '"': case '“': case '”': case '″':
                        b.Append("''"); break;
                    default:
                        // Invariant upper case keeps the fold the same under every Windows
                        // culture.
                        if (!char.IsWhiteSpace(c)) b.Append(char.ToUpperInvariant(c));
                        break;
                }
            }
            return b.ToString();
        }

        /// <summary>A number out of a label meant in metres. Accepts what an author actually
        /// types: "0.940", "-0.94", "±0.00", "0.94m", "440mm". Nonsense returns false.</summary>
        public static bool TryElevation(string s, out double metres)
        {
            metres = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            var b = new StringBuilder();
            // Only ± and + are dropped from the sign; '-' is kept, so "±0.00" reads as 0 and
            // "-0.94" as -0.94.
            foreach (char c in s)
            {
                if (c >= '\u06F0' && c <= '\u06F9') b.Append((char)('0' + (c - '\u06F0')));
                else if (c >= '\u0660' && c <= '\u0669') b.Append((char)('0' + (c - '\u0660')));
                else if (c == '\u066B') b.Append('.');                    // Arabic decimal separator
                else if (!char.IsWhiteSpace(c) && c != '±' && c != '+') b.Append(c);
            }
            // Lower-cased so "MM" and "M" suffixes are found too.
            var number = b.ToString().ToLowerInvariant();
            double unit = 1.0;                               // metres, unless the label says otherwise
            // "mm" must be tested before "m", since "440mm" also ends in "m". "440mm" gives 440 ×
            // 0.001 = 0.44 m.
            if (number.EndsWith("mm", StringComparison.Ordinal))      { unit = 0.001;              number = number.Substring(0, number.Length - 2); }
            else if (number.EndsWith("m", StringComparison.Ordinal))  {                            number = number.Substring(0, number.Length - 1); }

            // The invariant culture makes '.' the decimal point whatever the machine's locale.
            // Anything left after the unit, such as "3,2" or "abc", fails here and returns false.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return false;
            metres = v * unit;
            return true;
        }

        /// <summary>A metre value as the signed coordinate string an author would type and a
        /// Revit level is named — "+3.20". Rounded to the mm.</summary>
        public static string Elev(double m)
        {
            // Round first so the zero test and the sign see what will be printed: -0.0004 rounds
            // to zero and prints "±0.00", not "-0.00".
            double v = Math.Round(m, ElevDecimals);
            if (Math.Abs(v) < 0.0005) return "±0.00";
            // At least two decimals, with a third only when it is not zero: 3.2 gives "3.20" and
            // 3.205 gives "3.205".
            string core = Math.Abs(v).ToString("0.00#", CultureInfo.InvariantCulture);  // keep a 3rd digit for the odd mm
            // Zero was handled above, so only a true sign is left here.
            return (v > 0 ? "+" : "-") + core;
        }

        /// <summary>Name a level from its elevation.</summary>
        public static string LevelName(double m) => Elev(m);

        /// <summary>Millimetres, for a wall width.</summary>
        public static string Mm(double m) =>
            Math.Round(m * 1000).ToString("0", CultureInfo.InvariantCulture) + " mm";

        /// <summary>
        /// Metres with exactly three decimals in the invariant culture, e.g. 3.2 gives "3.200".
        /// </summary>
        public static string M(double m) => m.ToString("0.000", CultureInfo.InvariantCulture);
    }
}
