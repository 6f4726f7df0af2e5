/*
 * Stores an imported structural model, its alignment settings, detailing rules and optional slab
 * forces as JSON on one DataStorage element in the document, under two extensible storage schemas.
 * Model and slab JSON are gzip-compressed and Base64-encoded through Pack and Unpack, while
 * alignment and rules stay plain JSON. Save and SaveRules each rewrite the whole main entity and
 * copy forward the fields they do not set, so calling one keeps the other's data. Writes may
 * create the storage element, so they need an open transaction; reads return nulls or defaults
 * when nothing is stored.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Torbelio.Structure;
using Detailing = Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>
/// Keeps the ETABS model inside the project file. Schemas and entities on a data storage
/// element are the sanctioned place for this; they travel with the file.
/// </summary>
internal static class ModelStore
{
    /// <summary>
    /// These GUIDs are how saved entities are found again in project files; changing either makes
    /// earlier saved data invisible to this class.
    /// </summary>
    private static readonly Guid SchemaId = new("0b7a4f2e-3c19-4d5a-8e61-5f2c9d8a7e02");
    private static readonly Guid SlabSchemaId = new("6c3e1d9a-5b27-4f80-9a4e-2d7b0c5e8f13");

    /// <summary>
    /// Reuses the schema if it is already registered in the session; otherwise it builds the schema
    /// with four string fields.
    /// </summary>
    private static Schema Schema()
    {
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
        if (existing != null) return existing;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("TorbelioEtabsModel");
        builder.SetVendorId("TORBELIO");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetDocumentation("The ETABS structure this project was built from, how it was aligned to the order, and the detailing rules.");
        builder.AddSimpleField("Model", typeof(string));
        builder.AddSimpleField("Align", typeof(string));
        builder.AddSimpleField("Rules", typeof(string));
        builder.AddSimpleField("Saved", typeof(string));
        return builder.Finish();
    }

    private static DataStorage Storage(Document doc, bool make)
    {
        // Takes the first DataStorage that carries either schema, so model and slab data share one
        // element whichever was saved first.
        var found = new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntitySchemaGuids().Any(g => g == SchemaId || g == SlabSchemaId));
        // With make false, a document without storage yields null; with make true, a new empty
        // element is created.
        if (found != null || !make) return found;
        return DataStorage.Create(doc);
    }

    public static void Save(Document doc, StructureModel model, AlignOptions align)
    {
        var storage = Storage(doc, true);
        // Rules live with the project, not with any one model, so they are carried across.
        var previous = storage.GetEntity(Schema());
        var entity = new Entity(Schema());
        entity.Set("Model", Pack(JsonSerializer.Serialize(model, Wire.Options)));
        entity.Set("Align", JsonSerializer.Serialize(align ?? new AlignOptions(), Wire.Options));
        entity.Set("Rules", previous.IsValid() ? previous.Get<string>("Rules") : "");
        // Local time formatted with the invariant culture, so the stored text does not depend on
        // regional settings.
        entity.Set("Saved", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        storage.SetEntity(entity);
    }

    public static (StructureModel model, AlignOptions align, string saved) Load(Document doc)
    {
        var storage = Storage(doc, false);
        if (storage == null) return (null, null, null);
        var entity = storage.GetEntity(Schema());
        if (!entity.IsValid()) return (null, null, null);
        // An empty Model field, which SaveRules writes before any model exists, unpacks to "null"
        // and deserializes to a null model instead of throwing.
        var model = JsonSerializer.Deserialize<StructureModel>(Unpack(entity.Get<string>("Model")), Wire.Options);
        var alignJson = entity.Get<string>("Align");
        var align = string.IsNullOrEmpty(alignJson) ? new AlignOptions() : JsonSerializer.Deserialize<AlignOptions>(alignJson, Wire.Options);
        return (model, align, entity.Get<string>("Saved"));
    }

    /// <summary>The detailing rules saved with this project, or the defaults.</summary>
    public static Detailing.DetailingRules Rules(Document doc)
    {
        var e = Storage(doc, false)?.GetEntity(Schema());
        var json = e != null && e.IsValid() ? e.Get<string>("Rules") : null;
        if (string.IsNullOrWhiteSpace(json)) return new Detailing.DetailingRules();
        // JSON that is malformed or deserializes to null falls back to default rules, so a bad
        // saved value does not stop reading.
        try { return JsonSerializer.Deserialize<Detailing.DetailingRules>(json, Wire.Options) ?? new Detailing.DetailingRules(); }
        catch { return new Detailing.DetailingRules(); }
    }

    /// <summary>
    /// Save the detailing rules. They live only with the project file; the saved model,
    /// its alignment and its date are kept as they are.
    /// </summary>
    public static void SaveRules(Document doc, Detailing.DetailingRules rules)
    {
        var storage = Storage(doc, true);
        var old = storage.GetEntity(Schema());
        var entity = new Entity(Schema());
        // The packed model string is copied as stored, without unpacking and repacking it.
        entity.Set("Model", old.IsValid() ? old.Get<string>("Model") : "");
        entity.Set("Align", old.IsValid() ? old.Get<string>("Align") : "");
        entity.Set("Saved", old.IsValid() ? old.Get<string>("Saved") : "");
        entity.Set("Rules", JsonSerializer.Serialize(rules, Wire.Options));
        storage.SetEntity(entity);
    }

    // ── slab design (a second, optional set) ─────────────────────────────

    private static Schema SlabSchema()
    {
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SlabSchemaId);
        if (existing != null) return existing;

        var builder = new SchemaBuilder(SlabSchemaId);
        builder.SetSchemaName("TorbelioEtabsSlabs");
        builder.SetVendorId("TORBELIO");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetDocumentation("The slabs' bending moments from an ETABS model whose slabs carry bending (shell slabs), for the slab design.");
        builder.AddSimpleField("Slabs", typeof(string));
        builder.AddSimpleField("Saved", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Save the slab forces — or remove them, when there are none (an old saving must not
    /// survive into the new one).
    /// </summary>
    public static void SaveSlabs(Document doc, SlabForces slabs)
    {
        var storage = Storage(doc, true);
        // Null removes any earlier slab entity so stale slab forces are not loaded later; the
        // storage element itself stays, and Storage may just have created it.
        if (slabs == null)
        {
            if (storage.GetEntity(SlabSchema()).IsValid()) storage.DeleteEntity(SlabSchema());
            return;
        }
        var entity = new Entity(SlabSchema());
        entity.Set("Slabs", Pack(JsonSerializer.Serialize(slabs, Wire.Options)));
        entity.Set("Saved", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        storage.SetEntity(entity);
    }

    public static (SlabForces slabs, string saved) LoadSlabs(Document doc)
    {
        var storage = Storage(doc, false);
        if (storage == null) return (null, null);
        var entity = storage.GetEntity(SlabSchema());
        if (!entity.IsValid()) return (null, null);
        // Unlike Load, corrupt slab data is caught and reported as nothing saved.
        try
        {
            var slabs = JsonSerializer.Deserialize<SlabForces>(Unpack(entity.Get<string>("Slabs")), Wire.Options);
            return (slabs, entity.Get<string>("Saved"));
        }
        catch { return (null, null); }
    }

    // The model is a large repetitive JSON document: compressing it is what keeps a
    // building's worth of analysis data small enough to carry inside the project file.
    private static string Pack(string text)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable once the gzip stream is disposed; disposing at
        // the closing brace flushes the last compressed block before ToArray reads the bytes.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            gz.Write(bytes, 0, bytes.Length);
        }
        // Base64 is needed because the schema field holds a string.
        return Convert.ToBase64String(ms.ToArray());
    }

    private static string Unpack(string packed)
    {
        // Empty input maps to the JSON literal null, so the caller's deserialization yields null
        // instead of failing on empty text.
        if (string.IsNullOrEmpty(packed)) return "null";
        using var ms = new MemoryStream(Convert.FromBase64String(packed));
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var reader = new StreamReader(gz, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
