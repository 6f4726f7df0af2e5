using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace VelneNex;

/// <summary>
/// The Revit template the drawings take their look from: its path, kept with the project in a document-level
/// ExtensibleStorage entity, as the title block's fields are.
/// </summary>
internal static class TemplateStore
{
    private static readonly Guid SchemaId = new("0b7a4f2e-3c19-4d5a-8e61-5f2c9d8a7e05");

    private static Schema Schema()
    {
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
        if (existing != null) return existing;
        var b = new SchemaBuilder(SchemaId);
        b.SetSchemaName("TorbelioTemplate");
        b.SetVendorId("TORBELIO");
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.SetDocumentation("The Revit template Torbelio's drawings take their look from.");
        b.AddSimpleField("Path", typeof(string));
        return b.Finish();
    }

    /// <summary>The chosen template's path, or null when none was chosen.</summary>
    public static string? Load(Document doc)
    {
        var store = Storage(doc);
        if (store == null) return null;
        var e = store.GetEntity(Schema());
        var path = e.IsValid() ? e.Get<string>("Path") : null;
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>Keeps <paramref name="path"/> as the template; null or blank goes back to Torbelio's own settings.</summary>
    public static void Save(Document doc, string? path)
    {
        var store = Storage(doc) ?? DataStorage.Create(doc);
        var entity = new Entity(Schema());
        entity.Set("Path", path ?? "");
        store.SetEntity(entity);
    }

    private static DataStorage? Storage(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntitySchemaGuids().Contains(SchemaId));
}
