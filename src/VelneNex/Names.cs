using System.Text.RegularExpressions;

namespace VelneNex;

/// <summary>
/// Names as a person writes them: case, spaces, punctuation and the Persian or Arabic form of a letter or digit do not
/// make two names different. A near miss is offered back, never taken on its own: «Level 1» must not find «Level 10».
/// </summary>
internal static class Names
{
    /// <summary>What a lookup found: the items at the closest likeness any item reached.</summary>
    public sealed class Found<T>
    {
        public List<T> Items { get; } = new();

        /// <summary>The name was written out, up to case and spelling — not a part of a name, not a near miss.</summary>
        public bool Whole { get; init; }

        public bool None => Items.Count == 0;
        public bool One => Items.Count == 1;
        /// <summary>
        /// Exactly one item, and it was named in full. Only then may a caller act without asking
        /// back.
        /// </summary>
        public bool Sure => One && Whole;
        /// <summary>
        /// Default unless exactly one item was found.
        /// </summary>
        public T? Item => One ? Items[0] : default;
    }

    // how alike: the name itself, the name loosely, the start of a name, a part of a name, a slip of the pen
    private const int Same = 0, Loosely = 1, Start = 2, Part = 3, Slip = 4, Unlike = 5;

    public static Found<T> Find<T>(string name, IEnumerable<T> items, Func<T, IEnumerable<string?>> names)
    {
        var want = Loose(name);
        var best = Unlike;
        var hits = new List<T>();
        foreach (var item in items)
        {
            var grade = Unlike;
            foreach (var n in names(item))
                if (n is not null) grade = Math.Min(grade, Grade(name, want, n));
            // Items tie at the best grade and are all kept. A strictly better grade drops
            // everything found before it.
            if (grade == Unlike || grade > best) continue;
            if (grade < best) { best = grade; hits.Clear(); }
            hits.Add(item);
        }
        // Whole holds only for Same or Loosely, never for a start, a part or a slip.
        var found = new Found<T> { Whole = best <= Loosely };
        found.Items.AddRange(hits);
        return found;
    }

    private static int Grade(string name, string want, string n)
    {
        // The exact test comes before Loose, so names with no letters or digits, such as «--», can
        // still match each other.
        if (string.Equals(name?.Trim(), n.Trim(), StringComparison.OrdinalIgnoreCase)) return Same;
        var have = Loose(n);
        // An empty loose form would otherwise be found at position 0 of every name.
        if (want.Length == 0 || have.Length == 0) return Unlike;
        if (want == have) return Loosely;

        // a number in a name is read whole: «Level 1» is not the start of «Level 10»
        var at = have.IndexOf(want, StringComparison.Ordinal);
        while (at >= 0)
        {
            var end = at + want.Length;
            var cut = (at > 0 && char.IsDigit(have[at - 1]) && char.IsDigit(want[0]))
                      || (end < have.Length && char.IsDigit(have[end]) && char.IsDigit(want[^1]));
            if (!cut) return at == 0 ? Start : Part;
            at = have.IndexOf(want, at + 1, StringComparison.Ordinal);
        }

        // a slip of the pen, never in the numbers: «Levle 2» is «Level 2», «Level 3» is not
        if (want.Length >= 4 && Numbers(want) == Numbers(have) && Distance(want, have) <= (want.Length <= 7 ? 1 : 2))
            return Slip;
        return Unlike;
    }

    /// <summary>
    /// The digit runs in order: «a12b3» gives «12 3».
    /// </summary>
    private static string Numbers(string s) => string.Join(" ", Regex.Matches(s, @"\d+").Select(m => m.Value));

    /// <summary>Why a lookup did not come out at one item: what there is instead, by the nearest names,
    /// or which of several it could be.</summary>
    public static string Explain<T>(Found<T> found, string name, string what, string whats, Func<T, string> label, IEnumerable<string> all)
    {
        if (found.Items.Count > 1)
        {
            var labels = found.Items.Select(label).Distinct().ToList();
            // Lists at most 12 distinct labels, though the count is of all items, so two items may
            // share one label.
            return $"«{name}» could be any of {found.Items.Count} {whats}: "
                   + string.Join(", ", labels.Take(12).Select(l => $"«{l}»")) + (labels.Count > 12 ? ", …" : "")
                   + " — say which one, by its full name.";
        }
        // A single item that matched only by start, part or slip.
        if (found.One)
            return $"«{name}» is not the full name of one of the {whats} — did you mean «{label(found.Items[0])}»? Give its full name.";

        var names = all.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (names.Count == 0) return $"no {what} is called «{name}»: there are no {whats} in this model.";
        var close = Closest(name, names, 3);
        return $"no {what} is called «{name}»"
               + (close.Count > 0 ? " — did you mean " + string.Join(" or ", close.Select(c => $"«{c}»")) + "?" : ".")
               + " " + List(char.ToUpperInvariant(whats[0]) + whats[1..], names, 30);
    }

    /// <summary>The names nearest to one that was not found, nearest first; none when nothing is near.</summary>
    public static List<string> Closest(string name, IEnumerable<string> names, int count)
    {
        var want = Loose(name);
        if (want.Length == 0) return new();
        return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct()
            .Select(n => (n, d: Nearness(want, Loose(n))))
            .Where(x => x.d <= Math.Max(2, Math.Max(want.Length, Loose(x.n).Length) / 2.0))
            .OrderBy(x => x.d).ThenBy(x => x.n, StringComparer.OrdinalIgnoreCase)
            .Take(count).Select(x => x.n).ToList();
    }

    private static double Nearness(string want, string have)
    {
        if (have.Length == 0) return double.MaxValue;
        // Containment scores 0.5, ahead of any name one edit away.
        if (have.Contains(want) || want.Contains(have)) return 0.5;
        return Distance(want, have);
    }

    /// <summary>Edits from one to the other — a letter in, out, changed, or two swapped.</summary>
    private static int Distance(string a, string b)
    {
        // Levenshtein distance where an adjacent swap also counts as one edit, so «ab» to «ba» is
        // 1, not 2.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }

    /// <summary>Persian and Arabic digits and decimal marks as Latin ones, one for one, so positions in the text hold.</summary>
    public static string Digits(string s)
    {
        // Null comes back as an empty string.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        var chars = s.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Extended Arabic-Indic (Persian) digits, then Arabic-Indic digits, then the Arabic
            // decimal and thousands separators.
            if (c is >= '\u06F0' and <= '\u06F9') chars[i] = (char)('0' + (c - '\u06F0'));
            else if (c is >= '\u0660' and <= '\u0669') chars[i] = (char)('0' + (c - '\u0660'));
            else if (c == '\u066B') chars[i] = '.';
            else if (c == '\u066C') chars[i] = ',';
        }
        return new string(chars);
    }

    /// <summary>A name as it is meant: lower case, letters and digits only, Arabic letter forms as Persian ones.</summary>
    public static string Loose(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var b = new System.Text.StringBuilder(s.Length);
        foreach (var ch in Digits(s))
        {
            // Letters are mapped before the letter-or-digit test, so the Arabic forms are compared
            // as their Persian ones.
            var c = ch switch
            {
                'ي' or 'ى' => 'ی',
                'ك' => 'ک',
                'ة' => 'ه',
                'أ' or 'إ' => 'ا',
                _ => char.ToLowerInvariant(ch),
            };
            // Spaces and punctuation are dropped: «Level-1» and «level 1» both become «level1».
            if (char.IsLetterOrDigit(c)) b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>A list for a message: the head, then the first «max» items, and how many more there are.</summary>
    public static string List(string head, IEnumerable<string> items, int max)
    {
        var all = items.ToList();
        if (all.Count == 0) return head + ": none.";
        // Example: 35 items with max 30 prints the first 30, then «, … and 5 more.»
        return head + ": " + string.Join(", ", all.Take(max)) + (all.Count > max ? $", … and {all.Count - max} more." : ".");
    }
}
