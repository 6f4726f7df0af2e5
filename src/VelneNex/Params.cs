/*
 * Resolves element parameters by name, renders their values as text, writes new values sent as
 * JSON, and evaluates query conditions against them. Find checks the element before its type, and
 * Lookup tries a built-in parameter enum name, then Revit's exact lookup, then the loose matching
 * in Names. Set and Test both pass JSON values through Internal, which reads bare numbers as SI
 * units (chosen by SiUnit) and text with a unit as a measured quantity, so that writes and numeric
 * comparisons work on Revit's internal doubles. Set reports failure as a message string, and Test
 * falls back from numeric to Yes/No to text comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using B = Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>Reads/writes parameters and tests conditions for the query language.
/// Names resolve as a person would write them: case and spelling don't matter,
/// and a name written in the other language is understood.</summary>
internal static class Params
{
    /// <summary>
    /// Instance parameters take precedence over type parameters with the same name, and onType is
    /// true only when the match came from the type; an element with no type yields null.
    /// </summary>
    public static B.Parameter Find(B.Element e, string name, out bool onType)
    {
        onType = false;
        var p = Lookup(e, name);
        if (p != null) return p;
        var t = e.Document.GetElement(e.GetTypeId());
        if (t == null) return null;
        p = Lookup(t, name);
        onType = p != null;
        return p;
    }

    static B.Parameter Lookup(B.Element e, string name)
    {
        // All-caps names longer than three characters, made only of capitals, underscores and
        // digits, are tried as BuiltInParameter members; when one parses, whatever get_Parameter
        // returns is the result, with no fall-through to the name searches below.
        if (name.Length > 3 && name.All(c => char.IsUpper(c) || c == '_' || char.IsDigit(c)) &&
            Enum.TryParse<B.BuiltInParameter>(name, out var bip))
            return e.get_Parameter(bip);

        var p = e.LookupParameter(name);
        if (p != null) return p;
        // The last resort is Names.Find's choice among all of the element's parameters by
        // definition name; a parameter with no Definition offers a null name.
        return Names.Find(name, e.Parameters.Cast<B.Parameter>(), p => new[] { p.Definition?.Name }).Item;
    }

    /// <summary>
    /// Instance and type names are merged, and empty ones are dropped; Distinct compares
    /// case-sensitively while the sort ignores case, so "Mark" and "mark" would both be listed.
    /// </summary>
    public static List<string> NamesOn(B.Element e)
    {
        var all = e.Parameters.Cast<B.Parameter>().Select(p => p.Definition?.Name).ToList();
        var t = e.Document.GetElement(e.GetTypeId());
        if (t != null) all.AddRange(t.Parameters.Cast<B.Parameter>().Select(p => p.Definition?.Name));
        return all.Where(n => !string.IsNullOrEmpty(n)).Distinct()
                  .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Any exception while reading the data type, including a missing Definition, counts as not
    /// Yes/No.
    /// </summary>
    public static bool IsYesNo(B.Parameter p)
    {
        try { return Geo.Is(p.Definition.GetDataType(), B.SpecTypeId.Boolean.YesNo); }
        catch { return false; }
    }

    public static string Format(B.Parameter p)
    {
        // A missing parameter and an unset one both format as the empty string, which Test relies
        // on for its "empty" checks.
        if (p == null || !p.HasValue) return "";
        switch (p.StorageType)
        {
            case B.StorageType.String: return p.AsString() ?? "";
            case B.StorageType.Integer:
                // Yes/No prints "Yes" only for 1 and "No" for any other integer; other integers
                // prefer the project's formatted value.
                return IsYesNo(p) ? (p.AsInteger() == 1 ? "Yes" : "No") : p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
            // The fallback uses the raw internal value, so 3.28083989 feet prints as "3.2808" with
            // no unit.
            case B.StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString("0.####", CultureInfo.InvariantCulture);
            case B.StorageType.ElementId:
                var id = p.AsElementId();
                if (id == B.ElementId.InvalidElementId) return "";
                // A referenced element shows its name first, then Revit's value string, then the
                // raw id number.
                return p.Element?.Document.GetElement(id)?.Name ?? p.AsValueString() ?? id.Value.ToString(CultureInfo.InvariantCulture);
            default: return p.AsValueString() ?? "";
        }
    }

    /// <summary>The unit a calculation is read in — metres, square metres, cubic
    /// metres, degrees, whatever this project's Revit settings call those things.
    /// This is what makes internal units (feet) invisible to the model: we say
    /// what they mean, in SI, and Revit does the conversion.</summary>
    public static B.ForgeTypeId SiUnit(B.Document doc, B.ForgeTypeId spec)
    {
        if (Geo.Is(spec, B.SpecTypeId.Length)) return B.UnitTypeId.Meters;
        if (Geo.Is(spec, B.SpecTypeId.Area)) return B.UnitTypeId.SquareMeters;
        if (Geo.Is(spec, B.SpecTypeId.Volume)) return B.UnitTypeId.CubicMeters;
        if (Geo.Is(spec, B.SpecTypeId.Angle)) return B.UnitTypeId.Degrees;
        // Specs other than the four above use the project's display unit; a spec that is not
        // measurable, or that throws, gives null, and FromSi then passes the number through
        // unchanged.
        try
        {
            return B.UnitUtils.IsMeasurableSpec(spec) ? doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId() : null;
        }
        catch { return null; }
    }

    /// <summary>A value the caller wrote, as Revit keeps it: the number in
    /// internal units. "3 m", "0.25", 0.25 all have to mean the same thing.</summary>
    public static double? Internal(B.Document doc, B.ForgeTypeId spec, JsonElement v)
    {
        // A JSON number is taken as SI, so 3 for a length becomes ConvertToInternalUnits(3,
        // Meters), about 9.8425 feet.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n))
            return FromSi(doc, spec, n);

        if (v.ValueKind != JsonValueKind.String) return null;
        // Text first goes through Names.Digits and is trimmed, so the string "0.25" gives the same
        // result as the number 0.25.
        var s = Names.Digits(v.GetString()).Trim();
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var plain))
            return FromSi(doc, spec, plain);

        // Written with its unit: a length is read here, anything else by the
        // project's own formatter. An unsure value comes back unsure, not guessed.
        if (Geo.Is(spec, B.SpecTypeId.Length) && Quantity.TryLength(s, out var metres))
            return B.UnitUtils.ConvertToInternalUnits(metres, B.UnitTypeId.Meters);
        // Exceptions from the project's formatter are swallowed, and the null result makes callers
        // report the value as not understood.
        try
        {
            if (B.UnitUtils.IsMeasurableSpec(spec) &&
                B.UnitFormatUtils.TryParse(doc.GetUnits(), spec, s, out var parsed))
                return parsed;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// With no unit known, the value is assumed to be already internal.
    /// </summary>
    static double FromSi(B.Document doc, B.ForgeTypeId spec, double value)
    {
        var unit = SiUnit(doc, spec);
        return unit == null ? value : B.UnitUtils.ConvertToInternalUnits(value, unit);
    }

    /// <summary>
    /// Gives a short hint of the accepted input, which Set places in its error messages.
    /// </summary>
    public static string Expect(B.Parameter p)
    {
        switch (p.StorageType)
        {
            case B.StorageType.String: return "text";
            case B.StorageType.Integer: return IsYesNo(p) ? "true or false" : "a whole number";
            case B.StorageType.ElementId: return "the name of the element it points to";
            default:
                B.ForgeTypeId spec = null;
                // If the data type can't be read, spec stays null and is passed to Geo.Is as such;
                // when none of the checks match, the hint is "a number".
                try { spec = p.Definition.GetDataType(); }
                catch { }
                if (Geo.Is(spec, B.SpecTypeId.Length)) return "a length — a number in metres or text like \"250 mm\"";
                if (Geo.Is(spec, B.SpecTypeId.Area)) return "an area — a number in m²";
                if (Geo.Is(spec, B.SpecTypeId.Angle)) return "an angle in degrees";
                return "a number";
        }
    }

    /// <returns>null on success, otherwise a reason</returns>
    public static string Set(B.Document doc, B.Parameter p, JsonElement v, string mode)
    {
        // Modes checked are "value", "add" and "multiply"; for integer numbers and doubles any
        // other mode string acts as "value", while the text, Yes/No and element branches reject
        // it.
        var name = p.Definition?.Name ?? "the parameter";
        // Checked before the storage type, so every branch below can assume the parameter is
        // writable.
        if (p.IsReadOnly) return "«" + name + "» is read-only — Revit computes it, or another parameter controls it.";

        switch (p.StorageType)
        {
            case B.StorageType.String:
            {
                if (mode != "value") return "«" + name + "» is text; it cannot be added to or multiplied.";
                // Non-string JSON is stored as its raw text, so 12 becomes "12" and true becomes
                // "true".
                var t = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
                return p.Set(t) ? null : "Revit would not take «" + t + "» for «" + name + "».";
            }
            case B.StorageType.Integer:
            {
                if (IsYesNo(p))
                {
                    if (mode != "value") return "«" + name + "» is Yes/No.";
                    // Accepts JSON booleans, numbers (non-zero is true) or words read by YesNo.
                    bool? b =
                        v.ValueKind == JsonValueKind.True ? true :
                        v.ValueKind == JsonValueKind.False ? false :
                        v.ValueKind == JsonValueKind.Number ? v.GetDouble() != 0 :
                        v.ValueKind == JsonValueKind.String ? YesNo(v.GetString()) : null;
                    if (b == null) return "«" + name + "» is Yes/No: send true or false.";
                    return p.Set(b.Value ? 1 : 0) ? null : "Revit would not change «" + name + "».";
                }
                if (v.ValueKind == JsonValueKind.Number)
                {
                    var n = v.GetDouble();
                    var cur = p.AsInteger();
                    // Integer add and multiply work in double and then round with Math.Round's
                    // default to-even rule: 3 multiplied by 1.5 gives 4.5, which is stored as 4.
                    var r = mode == "add" ? cur + n : mode == "multiply" ? cur * n : n;
                    return p.Set((int)Math.Round(r)) ? null : "Revit would not take " + r + " for «" + name + "».";
                }
                // A whole number written as text is read by Revit's own formatter.
                if (v.ValueKind == JsonValueKind.String && mode == "value")
                    return p.SetValueString(v.GetString()) ? null
                        : "«" + v.GetString() + "» is not one of the values «" + name + "» takes.";
                return "«" + name + "» takes " + Expect(p) + ".";
            }
            case B.StorageType.Double:
            {
                // GetDataType is called without a try here, unlike in IsYesNo and Expect.
                var spec = p.Definition.GetDataType();
                // Multiplied, not "converted and multiplied": a factor has no unit.
                if (mode == "multiply")
                {
                    if (v.ValueKind != JsonValueKind.Number) return "«multiply» is a plain number, e.g. 1.1.";
                    // The factor scales the internal value directly; because scaling does not
                    // depend on the unit, 2 m multiplied by 1.1 stays 2.2 m.
                    return p.Set(p.AsDouble() * v.GetDouble()) ? null : "Revit would not take that value for «" + name + "».";
                }
                // For "add", the increment is converted as well, so adding 0.5 to a length adds
                // half a metre in internal feet.
                var n = Internal(doc, spec, v);
                if (n == null) return "«" + name + "» takes " + Expect(p) + " — not «" +
                    (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) + "».";
                return p.Set(mode == "add" ? p.AsDouble() + n.Value : n.Value)
                    ? null : "Revit would not take that value for «" + name + "».";
            }
            case B.StorageType.ElementId:
            {
                if (mode != "value") return "«" + name + "» points to an element; it cannot be added to.";
                // By id: exact, and lets a caller point a parameter at any element
                // without this module having to guess which families are eligible.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var targetId))
                    return p.Set(new B.ElementId(targetId)) ? null
                        : "Revit would not point «" + name + "» at element " + targetId + ".";
                if (v.ValueKind != JsonValueKind.String) return "«" + name + "» takes " + Expect(p) + ".";
                var want = v.GetString();
                // What the name means depends on what this parameter points at:
                // levels are found among levels, material among materials, and so on.
                var all = TargetsFor(doc, p);
                if (all == null)
                    return "«" + name + "» points to an element, and this link cannot tell which kind — send its id.";
                // Candidates are matched by name; when Names.Find is not sure, Names.Explain
                // builds the reply from the candidate names.
                var f = Names.Find(want, all, c => new[] { c.Name });
                if (!f.Sure) return Names.Explain(f, want, "element", "choices",
                    c => c.Name, all.Select(c => c.Name));
                return p.Set(f.Item.Id) ? null : "Revit would not point «" + name + "» at «" + f.Item.Name + "».";
            }
            default:
                return "«" + name + "» cannot be set from here.";
        }
    }

    /// <summary>The elements a name can mean, given what a parameter points at.</summary>
    static List<B.Element> TargetsFor(B.Document doc, B.Parameter p)
    {
        // The runtime class of the element currently referenced decides which elements count as
        // candidates; an invalid id gives no current element.
        var current = doc.GetElement(p.AsElementId());
        var kind = current?.GetType();

        // Nothing is pointed at yet: what distinguishes it is the definition's own name.
        if (kind == null)
        {
            var n = (p.Definition?.Name ?? "").ToLowerInvariant();
            // With nothing referenced, words in the parameter name choose the class, with
            // "constraint" also mapping to Level, and "template" returns every template view
            // immediately.
            if (n.Contains("level") || n.Contains("constraint")) kind = typeof(B.Level);
            else if (n.Contains("material")) kind = typeof(B.Material);
            else if (n.Contains("phase")) kind = typeof(B.Phase);
            else if (n.Contains("template"))
                return new B.FilteredElementCollector(doc).OfClass(typeof(B.View)).Cast<B.View>()
                    .Where(v => v.IsTemplate).Cast<B.Element>().ToList();
        }
        if (kind == null) return null;

        // Views are one class, told apart by whether they are templates.
        if (current is B.View)
            return new B.FilteredElementCollector(doc).OfClass(typeof(B.View)).Cast<B.View>()
                .Where(v => v.IsTemplate == ((B.View)current).IsTemplate)
                .Cast<B.Element>().ToList();

        try
        {
            // In the catch below, a class guessed from the name always gives null, because there
            // is no current element whose category could be used.
            return new B.FilteredElementCollector(doc).OfClass(kind).ToElements().ToList();
        }
        catch
        {
            // Not every class can be collected by; fall back to this one's category.
            return current?.Category == null ? null
                : new B.FilteredElementCollector(doc).OfCategoryId(current.Category.Id).ToElements().ToList();
        }
    }

    /// <summary>
    /// Compares the Names.Loose form against English words, digits and Persian yes/no words;
    /// anything else is null, so callers report the value rather than guess.
    /// </summary>
    static bool? YesNo(string s)
    {
        switch (Names.Loose(s))
        {
            case "true": case "yes": case "بله": case "آری": case "on": case "1": return true;
            case "false": case "no": case "نه": case "خیر": case "off": case "0": return false;
            default: return null;
        }
    }

    public static bool Test(B.Document doc, B.Element e, Condition c)
    {
        // The type's parameters are searched too, so a condition can test type values through an
        // instance.
        var p = Find(e, c.Param, out _);
        var actual = p == null ? "" : Format(p);
        switch (c.Op)
        {
            // Empty checks come before the null check, so a missing parameter counts as empty and
            // never as non-empty.
            case "empty": return actual.Length == 0 || (p != null && !p.HasValue);
            case "!empty": return p != null && p.HasValue && actual.Length > 0;
        }
        if (p == null) return false;

        // Numbers compare as numbers: the query's "900 mm" is read against the
        // internal feet, not against a re-parsed formatted string.
        if (p.StorageType == B.StorageType.Double ||
            (p.StorageType == B.StorageType.Integer && !IsYesNo(p) && c.Value.ValueKind == JsonValueKind.Number))
        {
            var own = p.StorageType == B.StorageType.Double ? p.AsDouble() : p.AsInteger();
            var other = p.StorageType == B.StorageType.Double
                ? Internal(doc, p.Definition.GetDataType(), c.Value)
                : c.Value.GetDouble();
            // An unreadable query value skips numeric comparison and falls through to the text
            // comparisons below.
            if (other != null)
            {
                // A small relative tolerance, so conversion noise is not a difference.
                var tol = 1e-6 * Math.Max(1, Math.Abs(other.Value));
                switch (c.Op)
                {
                    case "=": return Math.Abs(own - other.Value) <= tol;
                    case "!=": return Math.Abs(own - other.Value) > tol;
                    case ">": return own > other.Value + tol;
                    case ">=": return own >= other.Value - tol;
                    case "<": return own < other.Value - tol;
                    case "<=": return own <= other.Value + tol;
                }
            }
        }

        if (IsYesNo(p) && (c.Op == "=" || c.Op == "!="))
        {
            var b = c.Value.ValueKind == JsonValueKind.True ? true
                  : c.Value.ValueKind == JsonValueKind.False ? false
                  : c.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? YesNo(c.ValueText) : null;
            // Because == binds tighter than ^, this is (stored value equals wanted value) XOR
            // (operator is "!="), which inverts the match for "!=".
            if (b != null) return (p.AsInteger() == 1) == b.Value ^ c.Op == "!=";
        }

        // Text operators compare against Format's output, including unit suffixes and referenced
        // element names.
        var want = c.ValueText;
        switch (c.Op)
        {
            // Exact first (case), then loose (spelling).
            case "=": return string.Equals(actual, want, StringComparison.OrdinalIgnoreCase)
                            || Names.Loose(actual) == Names.Loose(want);
            case "!=": return !(string.Equals(actual, want, StringComparison.OrdinalIgnoreCase)
                            || Names.Loose(actual) == Names.Loose(want));
            case "contains": return actual.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
            case "!contains": return actual.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0;
            case "startswith": return actual.StartsWith(want, StringComparison.OrdinalIgnoreCase);
        }

        // Ordering operators reach here only when the numeric path did not answer; a formatted
        // value with a unit, such as "2500 mm", does not parse, so the condition is false.
        double a, w;
        if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
            double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out w))
            switch (c.Op)
            {
                case ">": return a > w;
                case ">=": return a >= w;
                case "<": return a < w;
                case "<=": return a <= w;
            }
        return false;
    }
}
