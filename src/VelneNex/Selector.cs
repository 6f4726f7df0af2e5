/*
 * Reads a selection and its «where» tests from JSON into plain properties, without touching any
 * model. Parse walks the object's properties, matching keys without regard to case, and skips any
 * that are null. Each known key fills one property, and each test under «where» goes through
 * Condition.Parse. Every mistake is built by the caller's fail function, so the same checks raise
 * whatever exception the caller chooses. The Json converter uses this to turn mistakes into
 * JsonException. ToString puts a selection back into words for messages.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelneNex;

/// <summary>
/// Which elements a query or an op means, as the caller wrote it: {"category":"Walls","level":"Level 1",
/// "where":{"param":"Mark","op":"=","value":"W1"}}. Only read and checked here; the Finder resolves it against the model.
/// </summary>
[JsonConverter(typeof(Selector.Json))]
public sealed class Selector
{
    /// <summary>
    /// List properties gather from every key that feeds them, so «id» and «ids» both add to Ids and
    /// a repeated key adds again. Single-valued properties keep the last value read.
    /// </summary>
    public List<long> Ids { get; } = new();
    public bool Selected { get; set; }
    /// <summary>
    /// Set only when «made» is a boolean; «made»: false leaves both MadeAll and Made empty of
    /// meaning.
    /// </summary>
    public bool MadeAll { get; set; }
    public List<int> Made { get; } = new();
    public string? View { get; set; }
    public List<string> Categories { get; } = new();
    public bool Types { get; set; }
    public string? Level { get; set; }
    public string? Family { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public List<Condition> Where { get; } = new();

    /// <summary>
    /// Used only for the spelling hint and the list in the unknown-key message; the switch below
    /// does the matching, so a new case must be added here too to appear in hints.
    /// </summary>
    private static readonly string[] Keys =
        ["ids", "id", "selected", "made", "view", "category", "categories", "types", "level", "family", "type", "name", "where"];

    public static Selector Parse(JsonElement v, Func<string, Exception> fail)
    {
        if (v.ValueKind != JsonValueKind.Object)
            throw fail("a selection is an object, e.g. {\"category\":\"Walls\",\"level\":\"Level 1\"}.");

        var s = new Selector();
        foreach (var p in v.EnumerateObject())
        {
            var x = p.Value;
            // A null value counts as an absent key, so «level»: null leaves Level null.
            if (x.ValueKind == JsonValueKind.Null) continue;
            switch (p.Name.ToLowerInvariant())
            {
                case "ids": case "id":
                    // A single value or an array is accepted, and every element must pass Whole.
                    foreach (var one in OneOrMany(x))
                        s.Ids.Add(Whole(one, p.Name, fail));
                    break;
                case "selected": s.Selected = Flag(x, p.Name, fail); break;
                case "made":
                    // «made»: true means everything this request made; «made»: [1, 3] lists the
                    // numbers of particular ops instead.
                    if (x.ValueKind is JsonValueKind.True or JsonValueKind.False) s.MadeAll = x.GetBoolean();
                    else foreach (var one in OneOrMany(x))
                        s.Made.Add((int)Whole(one, p.Name, fail));
                    break;
                case "view": s.View = Text(x, p.Name, fail); break;
                case "category": case "categories": s.Categories.AddRange(Strings(x, fail, p.Name)); break;
                case "types": s.Types = Flag(x, p.Name, fail); break;
                case "level": s.Level = Text(x, p.Name, fail); break;
                case "family": s.Family = Text(x, p.Name, fail); break;
                case "type": s.Type = Text(x, p.Name, fail); break;
                case "name": s.Name = Text(x, p.Name, fail); break;
                case "where":
                    // This is checked before OneOrMany so that a string or number is refused
                    // rather than wrapped as one test; each test's own failure gets the «where»:
                    // prefix.
                    if (x.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                        throw fail("«where» is a test {\"param\":…,\"op\":…,\"value\":…} or a list of them.");
                    foreach (var one in OneOrMany(x))
                        s.Where.Add(Condition.Parse(one, m => fail("«where»: " + m)));
                    break;
                default:
                    // The message offers the first name Names.Closest returns, if any, and always
                    // lists every accepted key.
                    var hint = Names.Closest(p.Name, Keys, 1);
                    throw fail($"a selection has no «{p.Name}»" + (hint.Count > 0 ? $" — did you mean «{hint[0]}»?" : "")
                               + $" It takes: {string.Join(", ", Keys)}.");
            }
        }
        return s;
    }

    /// <summary>A name or a list of names, as text.</summary>
    public static List<string> Strings(JsonElement v, Func<string, Exception> fail, string key)
    {
        var list = new List<string>();
        foreach (var x in OneOrMany(v))
        {
            // Strings are trimmed and numbers are kept as their raw text, so 12 gives "12". A null
            // or boolean inside a list fails, while blank strings are dropped at the next step.
            var s = x.ValueKind switch
            {
                JsonValueKind.String => x.GetString()!.Trim(),
                JsonValueKind.Number => x.GetRawText(),
                _ => throw fail($"«{key}» is a name or a list of names."),
            };
            if (s.Length > 0) list.Add(s);
        }
        return list;
    }

    /// <summary>
    /// An empty array yields nothing, so «ids»: [] adds no ids and raises no error.
    /// </summary>
    private static List<JsonElement> OneOrMany(JsonElement x) => x.ValueKind == JsonValueKind.Array ? x.EnumerateArray().ToList() : [x];

    /// <summary>
    /// A blank or all-space string fails, so a name is never empty.
    /// </summary>
    private static string Text(JsonElement x, string key, Func<string, Exception> fail) => x.ValueKind switch
    {
        JsonValueKind.String when x.GetString()!.Trim().Length > 0 => x.GetString()!.Trim(),
        JsonValueKind.Number => x.GetRawText(),
        _ => throw fail($"«{key}» is a name."),
    };

    /// <summary>
    /// Only JSON true or false is accepted; the string "true" fails.
    /// </summary>
    private static bool Flag(JsonElement x, string key, Func<string, Exception> fail) =>
        x.ValueKind is JsonValueKind.True or JsonValueKind.False ? x.GetBoolean() : throw fail($"«{key}» is true or false.");

    private static long Whole(JsonElement x, string key, Func<string, Exception> fail)
    {
        // The number must fit a long and be above zero: 3.5, 0 and -2 all fail.
        if (x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out var n) && n > 0) return n;
        // After Names.Digits and trimming, NumberStyles.None allows no sign, spaces or separators:
        // "42" gives 42, while "0" and "-5" fall through to the failure.
        if (x.ValueKind == JsonValueKind.String && long.TryParse(Names.Digits(x.GetString()!).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0) return n;
        throw fail($"«{key}» takes whole numbers: {(key.StartsWith("made") ? "the numbers of earlier ops in this request" : "element ids from a query")}.");
    }

    /// <summary>The selection in words, for the messages that say what matched nothing.</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        // Only the first ten ids are shown: with twelve ids the text reads "ids 1, …, 10, …".
        if (Ids.Count > 0) parts.Add("ids " + string.Join(", ", Ids.Take(10)) + (Ids.Count > 10 ? ", …" : ""));
        if (Selected) parts.Add("the selection in Revit");
        // MadeAll wins over any listed op numbers in the wording.
        if (MadeAll) parts.Add("what this request made");
        else if (Made.Count > 0) parts.Add("what op " + string.Join(", ", Made) + " made");
        if (Categories.Count > 0) parts.Add("category " + string.Join(" or ", Categories.Select(c => $"«{c}»")));
        if (Types) parts.Add("types");
        if (Family is not null) parts.Add($"family «{Family}»");
        if (Type is not null) parts.Add($"type «{Type}»");
        if (Name is not null) parts.Add($"name «{Name}»");
        if (Level is not null) parts.Add($"level «{Level}»");
        if (View is not null) parts.Add($"in view «{View}»");
        parts.AddRange(Where.Select(w => "where " + w));
        // A selection with nothing set reads as "everything".
        return parts.Count == 0 ? "everything" : string.Join(", ", parts);
    }

    /// <summary>Read from a request body: a mistake in the selection is a mistake in the body.</summary>
    public sealed class Json : JsonConverter<Selector>
    {
        public override Selector Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole selection value from the reader. Clone gives an
            // element that stays valid after the document is disposed when this method returns.
            using var doc = JsonDocument.ParseValue(ref reader);
            return Parse(doc.RootElement.Clone(), m => new JsonException("«select»: " + m));
        }

        /// <summary>
        /// Writing a Selector through System.Text.Json always throws NotSupportedException.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Selector value, JsonSerializerOptions options)
            => throw new NotSupportedException("a selection is only ever read.");
    }
}

/// <summary>One test of a «where» or a schedule's «filter»: {"param":"Mark","op":"=","value":"C1"}.</summary>
public sealed class Condition
{
    public string Param { get; private set; } = "";
    public string Op { get; private set; } = "=";
    /// <summary>
    /// Stays a default JsonElement, with ValueText empty, when the test gives no value.
    /// </summary>
    public JsonElement Value { get; private set; }
    public string ValueText { get; private set; } = "";

    private static readonly string[] Ops = ["=", "!=", "<", "<=", ">", ">=", "contains", "!contains", "startswith", "empty", "!empty"];

    // the other ways an op is commonly written
    private static readonly Dictionary<string, string> Spelled = new(StringComparer.OrdinalIgnoreCase)
    {
        ["=="] = "=", ["<>"] = "!=", ["≠"] = "!=", ["≤"] = "<=", ["≥"] = ">=",
        ["notcontains"] = "!contains", ["notempty"] = "!empty", ["exists"] = "!empty",
    };

    public static Condition Parse(JsonElement e, Func<string, Exception> fail)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw fail("a test is an object, e.g. {\"param\":\"Mark\",\"op\":\"=\",\"value\":\"C1\"}.");

        var c = new Condition();
        var hasValue = false;
        foreach (var p in e.EnumerateObject())
            switch (p.Name.ToLowerInvariant())
            {
                case "param":
                    // A param that is not a string becomes empty and is refused below as missing.
                    c.Param = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!.Trim() : "";
                    break;
                case "op":
                    // The op is lowercased before lookup, so «EXISTS» becomes «!empty» and «≤»
                    // becomes «<=». An op that is not a string becomes empty, which Ops lacks, so
                    // it fails.
                    var op = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!.Trim().ToLowerInvariant() : "";
                    c.Op = Spelled.TryGetValue(op, out var same) ? same : op;
                    if (!Ops.Contains(c.Op))
                        throw fail($"«op» is one of {string.Join(" ", Ops)} — not «{p.Value}».");
                    break;
                case "value":
                    // A null value counts as absent, so {"param":"Mark","op":"=","value":null}
                    // fails as having no value.
                    if (p.Value.ValueKind == JsonValueKind.Null) break;
                    hasValue = true;
                    c.Value = p.Value.Clone();
                    // Strings are kept without quotes, booleans become "true" or "false", and
                    // numbers and any object or array keep their raw JSON text, so 3.50 stays
                    // "3.50".
                    c.ValueText = p.Value.ValueKind switch
                    {
                        JsonValueKind.String => p.Value.GetString()!,
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        _ => p.Value.GetRawText(),
                    };
                    break;
                default:
                    // Unlike a selection, an unknown key here gets no spelling hint.
                    throw fail($"a test has no «{p.Name}»; it takes param, op and value.");
            }

        if (c.Param.Length == 0)
            throw fail("«param» is required — the parameter to test, e.g. {\"param\":\"Mark\",\"op\":\"=\",\"value\":\"C1\"}.");
        // Only «empty» and «!empty» may go without a value; a value given to them is kept, but
        // ToString leaves it out.
        if (!hasValue && c.Op is not ("empty" or "!empty"))
            throw fail($"«value» is required to test «{c.Param}» {c.Op} something.");
        return c;
    }

    /// <summary>
    /// For example «Mark» = C1, or «Mark» empty.
    /// </summary>
    public override string ToString() => $"«{Param}» {Op}" + (Op is "empty" or "!empty" ? "" : " " + ValueText);
}
