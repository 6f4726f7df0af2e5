/*
 * Wraps the JSON arguments of one op and turns each field into a typed value or an ArgError. The
 * constructor copies every non-null property of an object into a case-insensitive dictionary. The
 * typed readers then look a key up and return null, an empty list or a fallback when it is absent
 * and not required. Otherwise they convert the value or throw through Fail, which prefixes the
 * op's number and name. Length, point and rectangle readers all funnel through ReadLength, so one
 * range check and one unit rule cover them. Only is the guard that turns a misspelled key into an
 * error.
 */
using System.Globalization;
using System.Text.Json;

namespace VelneNex;

/// <summary>
/// One op's arguments, and the ONLY way a command reads them — the boundary
/// every bad value dies at, so a typo'd key or a wild number is a helpful
/// error, not silence, a crash, or a change done to the wrong thing.
/// </summary>
public sealed class Args
{
    public string Op { get; }
    public int Number { get; }
    public JsonElement Raw { get; }

    /// <summary>
    /// Keys ignore case, so "Width" and "width" are one field; if both appear, the later property
    /// overwrites the earlier.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _fields =
        new(StringComparer.OrdinalIgnoreCase);

    public Args(string op, int number, JsonElement e)
    {
        Op = op; Number = number; Raw = e;
        // A non-object payload leaves the dictionary empty, so every reader sees its key as
        // absent. An explicit JSON null is dropped, so it behaves exactly like a missing key.
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (p.Value.ValueKind != JsonValueKind.Null) _fields[p.Name] = p.Value;
    }

    /// <summary>An error naming this op by number and name.</summary>
    public ArgError Fail(string message) =>
        new($"op {Number} ({Op}): " + message);

    public IEnumerable<string> Fields => _fields.Keys;
    public bool Has(string key) => _fields.ContainsKey(key);
    public JsonElement? Get(string key) => _fields.TryGetValue(key, out var v) ? v : null;

    /// <summary>A misspelled field is the commonest way a model's good
    /// intention silently does nothing — name it, with the ones that exist.</summary>
    public void Only(params string[] keys)
    {
        // «op» is always let through, whatever keys are passed. The first unknown key found
        // throws, so a payload with several typos reports one at a time.
        foreach (var has in _fields.Keys)
            if (!has.Equals("op", StringComparison.OrdinalIgnoreCase)
                && !keys.Contains(has, StringComparer.OrdinalIgnoreCase))
            {
                // Only the first suggestion, if any, is put into the message.
                var hint = Names.Closest(has, keys, 1);
                throw Fail($"there is no field «{has}»"
                    + (hint.Count > 0 ? $" — did you mean «{hint[0]}»?" : "")
                    + $" This op takes: {string.Join(", ", keys)}.");
            }
    }

    public string? Str(string key, bool required = false, bool trim = true)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : null;
        switch (v.ValueKind)
        {
            case JsonValueKind.String:
                // With trim off, a string of spaces has non-zero length and passes the required
                // check. With trim on, "  " becomes "", which is an error when required and is
                // returned as "" when not.
                var s = trim ? v.GetString()!.Trim() : v.GetString();
                return s!.Length == 0 && required ? throw Fail($"«{key}» is empty.") : s;
            // Numbers come back as their raw JSON text, so 3.50 stays "3.50" rather than being
            // reformatted.
            case JsonValueKind.Number: return v.GetRawText();
            case JsonValueKind.True: return "true";
            case JsonValueKind.False: return "false";
            default: throw Fail($"«{key}» is text.");
        }
    }

    public List<string> Strs(string key, bool required = false)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : new();
        return VelneNex.Selector.Strings(v, m => Fail(m), key);
    }

    public double? Num(string key, bool required = false)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : null;
        // A JSON number or a numeric string is accepted. The string is passed through Names.Digits
        // and then parsed with the invariant culture. Both paths pass through the finiteness check
        // before returning.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && Quantity.IsFinite(d)) return d;
        if (v.ValueKind == JsonValueKind.String && double.TryParse(Names.Digits(v.GetString()!).Trim(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && Quantity.IsFinite(p)) return p;
        throw Fail($"«{key}» must be a number.");
    }

    public int? Int(string key, bool required = false, int min = int.MinValue, int max = int.MaxValue)
    {
        var d = Num(key, required);
        if (d == null) return null;
        // Near-integers within 1e-9 are rounded, so 3.0000000001 gives 3, while 3.5 is rejected.
        if (Math.Abs(d.Value - Math.Round(d.Value)) > 1e-9)
            throw Fail($"«{key}» must be a whole number.");
        var n = (int)Math.Round(d.Value);
        // Both bounds are inclusive; the defaults allow the whole int range.
        if (n < min || n > max) throw Fail($"«{key}» must be between {min} and {max}.");
        return n;
    }

    public bool Bool(string key, bool fallback = false)
    {
        // Only a missing key yields the fallback. A present but unreadable value throws, and so
        // does a JSON number 1 or 0, which only the string branch accepts.
        if (!_fields.TryGetValue(key, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.String)
        {
            // Matching is on trimmed lower-case text, so " Yes " reads as true.
            var s = v.GetString()!.Trim().ToLowerInvariant();
            if (s is "true" or "yes" or "1") return true;
            if (s is "false" or "no" or "0") return false;
        }
        throw Fail($"«{key}» is true or false.");
    }

    /// <summary>A bare number is METRES. Text with a unit is converted.</summary>
    public double? Length(string key, bool required = false, double min = -10000, double max = 10000)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : null;
        return ReadLength(v, key, min, max);
    }

    public double ReadLength(JsonElement v, string key, double min = -10000, double max = 10000)
    {
        double m;
        // A bare number is taken as metres unchanged, and only strings go through unit parsing.
        // Both paths then meet the same finiteness and range checks.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) m = d;
        else if (v.ValueKind == JsonValueKind.String && Quantity.TryLength(v.GetString(), out var p)) m = p;
        else throw Fail($"«{key}» must be a length: a number in metres (3.2) or text with a unit (\"3200 mm\").");
        if (!Quantity.IsFinite(m)) throw Fail($"«{key}» is not a finite length.");
        // Bounds are inclusive, defaulting to ±10000 m. A value of 3200 passes the default range,
        // but with max 100 it fails. The hint then suggests "3200 mm", built from the raw text
        // with quotes stripped.
        if (m < min || m > max) throw Fail(
            $"«{key}» is {m.ToString("0.###", CultureInfo.InvariantCulture)} m, outside " +
            $"{min.ToString(CultureInfo.InvariantCulture)}…{max.ToString(CultureInfo.InvariantCulture)} m. " +
            $"A bare number is METRES — write \"{v.GetRawText().Trim('"')} mm\" if millimetres were meant.");
        return m;
    }

    public List<double> Lengths(string key, bool required = false, double min = -10000, double max = 10000)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : new();
        // A single non-array value is accepted as a one-element list.
        if (v.ValueKind != JsonValueKind.Array) return new() { ReadLength(v, key, min, max) };
        return v.EnumerateArray().Select(x => ReadLength(x, key, min, max)).ToList();
    }

    public double? Angle(string key, bool required = false)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : null;
        // A bare number is degrees and is not range-checked.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && Quantity.IsFinite(d)) return d;
        if (v.ValueKind == JsonValueKind.String && Quantity.TryAngle(v.GetString()!, out var p)) return p;
        throw Fail($"«{key}» must be an angle in degrees.");
    }

    /// <summary>A point in metres — X/Y/Z.</summary>
    public double[]? Point(string key, bool required = false)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : null;
        return ReadPoint(v, key);
    }

    public double[] ReadPoint(JsonElement v, string key)
    {
        if (v.ValueKind != JsonValueKind.Array)
            throw Fail($"«{key}» must be a point [x, y] in metres.");
        var xs = v.EnumerateArray().ToList();
        // Each coordinate is read with ReadLength's default bounds, so any coordinate beyond
        // ±10000 m fails.
        if (xs.Count is < 2 or > 3)
            throw Fail($"«{key}» must be a point [x, y] or [x, y, z] in metres.");
        return xs.Select(x => ReadLength(x, key)).ToArray();
    }

    public List<double[]> Points(string key, bool required = false)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : new();
        if (v.ValueKind != JsonValueKind.Array)
            throw Fail($"«{key}» must be a list of points [[x,y], …] in metres.");
        // [[x,y],[x,y],…] is the usual shape; a flat [x,y] is read as ONE point.
        var xs = v.EnumerateArray().ToList();
        // Only the first element decides the shape, so [1, [2, 3]] goes to ReadPoint and fails
        // there. An empty array returns an empty list, even when the key is required.
        if (xs.Count > 0 && xs[0].ValueKind != JsonValueKind.Array) return new() { ReadPoint(v, key) };
        return xs.Select(x => ReadPoint(x, key)).ToList();
    }

    /// <summary>A rectangle given as two opposite corners — [[x0,y0],[x1,y1]]
    /// or [x0,y0,x1,y1] — in metres.</summary>
    public double[]? Rect(string key, bool required = false)
    {
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required.") : null;
        if (v.ValueKind == JsonValueKind.Array)
        {
            var xs = v.EnumerateArray().ToList();
            // Four scalars are returned in the given order; the corners are not sorted into min
            // and max.
            if (xs.Count == 4 && xs.All(x => x.ValueKind != JsonValueKind.Array))
                return xs.Select(x => ReadLength(x, key)).ToArray();
            if (xs.Count == 2 && xs.All(x => x.ValueKind == JsonValueKind.Array))
            {
                var a = ReadPoint(xs[0], key);
                var b = ReadPoint(xs[1], key);
                // Any z given on a corner is dropped, keeping only x and y of each corner.
                return new[] { a[0], a[1], b[0], b[1] };
            }
        }
        throw Fail($"«{key}» must be two opposite corners [x0, y0, x1, y1] in metres.");
    }

    /// <summary>The selection under this op's «select», validated here; the
    /// command decides what it means.</summary>
    public Selector? Selector(string key = "select", bool required = true)
    {
        // Unlike the other readers, this one defaults to required.
        if (!_fields.TryGetValue(key, out var v))
            return required ? throw Fail($"«{key}» is required — which elements, e.g. {{\"category\":\"Walls\",\"level\":\"Level 1\"}}.") : null;
        return VelneNex.Selector.Parse(v, m => Fail($"«{key}»: " + m));
    }
}

/// <summary>An op that cannot be carried out as asked — a content problem, not
/// a crash; the model reads it and tries again.</summary>
public sealed class ArgError : Exception
{
    public ArgError(string message) : base(message) { }
}
