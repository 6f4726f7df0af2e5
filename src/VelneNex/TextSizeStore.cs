/*
 * Keeps one integer per document in an ExtensibleStorage entity on its own DataStorage element,
 * found by the schema's GUID. Schema() returns the registered schema or builds it, and Load and
 * Save both use it. Save writes to the document, so it needs an open transaction, as
 * TemplateCommand gives it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace VelneNex;

/// <summary>
/// The size of the text on the plans, in percent of the office's, kept with the project in a document-level
/// ExtensibleStorage entity; 100 when none was chosen.
/// </summary>
internal static class TextSizeStore
{
    /// <summary>
    /// Differs from TemplateStore's GUID, so the two settings live in separate schemas and separate
    /// DataStorage elements.
    /// </summary>
    private static readonly Guid SchemaId = new("0b7a4f2e-3c19-4d5a-8e61-5f2c9d8a7e06");

    private static Schema Schema()
    {
        // Reuses the schema already registered in the session, so it is built only once.
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
        if (existing != null) return existing;
        var b = new SchemaBuilder(SchemaId);
        b.SetSchemaName("TorbelioTextSize");
        b.SetVendorId("TORBELIO");
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.SetDocumentation("The size of the text on Torbelio's plans, in percent of the office's.");
        b.AddSimpleField("Percent", typeof(int));
        return b.Finish();
    }

    public static int Load(Document doc)
    {
        var store = Storage(doc);
        if (store == null) return 100;
        var e = store.GetEntity(Schema());
        // A missing entity reads as 0. A stored 80 gives 80, while 0 or less gives 100.
        var percent = e.IsValid() ? e.Get<int>("Percent") : 0;
        return percent > 0 ? percent : 100;
    }

    public static void Save(Document doc, int percent)
    {
        // Reuses the element that already carries this schema, so repeated saves do not add
        // elements; SetEntity replaces its entity.
        var store = Storage(doc) ?? DataStorage.Create(doc);
        var entity = new Entity(Schema());
        entity.Set("Percent", percent);
        store.SetEntity(entity);
    }

    private static DataStorage? Storage(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntitySchemaGuids().Contains(SchemaId));
}
