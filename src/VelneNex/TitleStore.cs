using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace VelneNex;

/// <summary>
/// What the title block writes onto each sheet, stored as JSON in a document-level
/// ExtensibleStorage entity.
/// </summary>
internal static class TitleStore
{
    private static readonly Guid SchemaId = new("0b7a4f2e-3c19-4d5a-8e61-5f2c9d8a7e04");

    private static Schema Schema()
    {
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
        if (existing != null) return existing;
        var b = new SchemaBuilder(SchemaId);
        b.SetSchemaName("TorbelioTitleBlock");
        b.SetVendorId("TORBELIO");
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.SetDocumentation("What the Torbelio title block writes on every sheet.");
        b.AddSimpleField("Title", typeof(string));
        return b.Finish();
    }

    public static TitleInfo Load(Document doc)
    {
        Entity? entity = null;
        var store = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntitySchemaGuids().Contains(SchemaId));
        if (store != null)
        {
            var e = store.GetEntity(Schema());
            if (e.IsValid()) entity = e;
        }
        var json = entity?.Get<string>("Title");
        if (string.IsNullOrWhiteSpace(json)) return new TitleInfo();
        try { return JsonSerializer.Deserialize<TitleInfo>(json, Wire.Options) ?? new TitleInfo(); }
        catch (Exception) { return new TitleInfo(); }
    }

    /// <summary>
    /// Merge a JSON patch of fields into the title block, by name, case-insensitive, on the
    /// same keys the record serializes to (checkedBy, …). A field the title block has no
    /// entry for is a mistake, not something to guess at, so refuse it.
    /// </summary>
    public static TitleInfo Merge(TitleInfo info, JsonElement patch)
    {
        if (patch.ValueKind != JsonValueKind.Object)
            throw new ArgError("«title» is an object of fields, like {\"checkedBy\":\"…\"}.");

        var node = (JsonObject)JsonSerializer.SerializeToNode(info, Wire.Options)!;
        var keys = node.Select(kv => kv.Key).ToList();

        foreach (var p in patch.EnumerateObject())
        {
            var key = keys.FirstOrDefault(k => string.Equals(k, p.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgError($"the title block has no field «{p.Name}»; it has {string.Join(", ", keys)}.");
            node[key] = JsonNode.Parse(p.Value.GetRawText());
        }
        try
        {
            return JsonSerializer.Deserialize<TitleInfo>(node, Wire.Options) ?? info;
        }
        catch (JsonException e)
        {
            // A value of the wrong kind is the caller's mistake, not a tool error.
            throw new ArgError($"a title block field has the wrong kind of value: {e.Message}");
        }
    }

    public static void Save(Document doc, TitleInfo info)
    {
        var store = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntitySchemaGuids().Contains(SchemaId));
        store ??= DataStorage.Create(doc);

        var entity = new Entity(Schema());
        entity.Set("Title", JsonSerializer.Serialize(info, Wire.Options));
        store.SetEntity(entity);
    }
}

/// <summary>The per-sheet fields the title block shows.</summary>
internal sealed class SheetFacts
{
    public string? Name;
    public string? Number;
    public string? Part;
    public int Index, Count;
    public string? Scale;
    public string? NotesDrawing;
}
