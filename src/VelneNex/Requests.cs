using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelneNex;

/// <summary>A read-only question: a table of the elements a selector picks («select», «fields», «groupBy», «sum»),
/// or one of the named lists («list»: types, params, levels …).</summary>
public sealed class QueryRequest
{
    public string? List { get; set; }
    public string? Category { get; set; }
    public string? Name { get; set; }
    public Selector? Select { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<string> Sum { get; set; } = new();
    public string? GroupBy { get; set; }
    /// <summary>
    /// The row cap used when the request does not give one.
    /// </summary>
    public int Limit { get; set; } = 200;
    /// <summary>Select the answer's elements in Revit, too.</summary>
    public bool Show { get; set; }
}

/// <summary>An edit: {"label":…, "dryRun":…, "ops":[{"op":"walls", …}, …]}. The ops are numbered from 1, so every
/// error names the op it is about, and «made» can point back at one.</summary>
[JsonConverter(typeof(EditRequest.Json))]
public sealed class EditRequest
{
    public string? Label { get; set; }
    public bool DryRun { get; set; }
    public List<Args> Ops { get; set; } = new();

    /// <summary>Read from a request body, each op checked to be one the link has: a mistake is a mistake in the body.</summary>
    public sealed class Json : JsonConverter<EditRequest>
    {
        /// <summary>
        /// Property names are matched without regard to case, and unknown properties are skipped
        /// without an error.
        /// </summary>
        public override EditRequest Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            // Cloned so that each op's JsonElement, which Args keeps, stays valid after the
            // JsonDocument is disposed at the end of Read.
            var root = doc.RootElement.Clone();
            if (root.ValueKind != JsonValueKind.Object)
                throw new JsonException("an edit is an object: {\"label\":…, \"ops\":[{\"op\":\"walls\", …}]}.");

            var request = new EditRequest();
            foreach (var p in root.EnumerateObject())
            {
                // A label that is not a string becomes null. dryRun accepts true, false or null
                // (null reads as false); any other kind is an error in the body.
                if (p.Name.Equals("label", StringComparison.OrdinalIgnoreCase))
                    request.Label = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
                else if (p.Name.Equals("dryRun", StringComparison.OrdinalIgnoreCase))
                    request.DryRun = p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null
                        ? p.Value.ValueKind == JsonValueKind.True
                        : throw new JsonException("«dryRun» is true or false.");
                else if (p.Name.Equals("ops", StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Value.ValueKind != JsonValueKind.Array)
                        throw new JsonException("«ops» is a list of operations: [{\"op\":\"walls\", …}, …].");
                    // Ops are numbered from 1 in body order, so the third element of the array is
                    // op 3.
                    foreach (var o in p.Value.EnumerateArray())
                        request.Ops.Add(Op(o, request.Ops.Count + 1));
                }
            }
            return request;
        }

        private static Args Op(JsonElement o, int number)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty("op", out var name) || name.ValueKind != JsonValueKind.String)
                throw new JsonException($"op {number} is not an operation: each one is an object with its «op», e.g. {{\"op\":\"walls\", …}}.");
            // The name is trimmed, so " walls " is read as "walls".
            var op = name.GetString()!.Trim();
            if (!OpCatalog.Known(op))
            {
                // At most one near name is offered as a hint, and the full list of ops is always
                // given.
                var hint = Names.Closest(op, OpCatalog.All, 1);
                throw new JsonException($"op {number}: there is no op «{op}»" + (hint.Count > 0 ? $" — did you mean «{hint[0]}»?" : "")
                                        + $" The ops are: {string.Join(", ", OpCatalog.All)}.");
            }
            return new Args(op, number, o);
        }

        /// <summary>
        /// The converter is one-way; serializing an EditRequest throws.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, EditRequest value, JsonSerializerOptions options)
            => throw new NotSupportedException("an edit request is only ever read.");
    }
}
