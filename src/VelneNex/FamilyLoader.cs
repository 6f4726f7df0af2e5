using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>
/// A rectangular concrete column or beam family — one whose types have the parameters «b» and «h» — from Revit's own
/// project templates, for a project that has none: the structural templates carry one of each.
/// </summary>
internal static class FamilyLoader
{
    /// <summary>The template that holds such a family, and the family's name; null when none does.</summary>
    public static (string File, string Family)? Source(Application app, BuiltInCategory category) =>
        Look(app, category, (file, template, family) => ((string File, string Family)?)(file, family.Name));

    /// <summary>Loads the family Source names into the project, and says so in the log; null when there is none to load.</summary>
    public static Family Load(Document doc, BuiltInCategory category, List<string> log)
    {
        var what = category == BuiltInCategory.OST_StructuralColumns ? "column" : "beam";
        return Look(doc.Application, category, (file, template, family) =>
        {
            try
            {
                var own = template.EditFamily(family);
                string rfa;
                try { rfa = SaveApart(own, family.Name); }
                finally { own.Close(false); }

                if (!doc.LoadFamily(rfa, out var loaded) || loaded == null)
                {
                    log.Add("«" + family.Name + "» from Revit's template «" + Path.GetFileName(file) + "» could not be loaded into this project.");
                    return null;
                }
                log.Add("This project had no rectangular concrete " + what + " family: «" + loaded.Name
                    + "» was loaded from Revit's template «" + Path.GetFileName(file) + "».");
                return loaded;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException e)
            {
                log.Add("«" + family.Name + "» from Revit's template «" + Path.GetFileName(file) + "» could not be loaded: " + e.Message);
                return null;
            }
        });
    }

    /// <summary>A family document saved as a file of its own, named as the family is, in a new folder: a family goes
    /// from one document to another only through such a file.</summary>
    internal static string SaveApart(Document family, string name)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Torbelio", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, name + ".rfa");
        family.SaveAs(file);
        return file;
    }

    /// <summary>
    /// Opens Revit's templates one by one — the default first, then the structural ones — until one holds a rectangular
    /// family of the category, and hands it to <paramref name="use"/> while the template is open.
    /// </summary>
    private static T Look<T>(Application app, BuiltInCategory category, Func<string, Document, Family, T> use)
    {
        foreach (var file in Templates(app))
        {
            Document template;
            try { template = app.OpenDocumentFile(file); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }   // one Revit cannot open is passed over
            try
            {
                var family = new FilteredElementCollector(template).OfCategory(category).WhereElementIsElementType()
                    .OfType<FamilySymbol>()
                    .Where(s => s.LookupParameter("b") != null && s.LookupParameter("h") != null)
                    .Select(s => s.Family)
                    .OrderByDescending(f => f.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0)
                    .FirstOrDefault();
                if (family != null) return use(file, template, family);
            }
            finally { template.Close(false); }
        }
        return default!;
    }

    /// <summary>Revit's project templates: the default one, then the others beside it, structural first.</summary>
    private static IEnumerable<string> Templates(Application app)
    {
        var first = app.DefaultProjectTemplate;
        if (string.IsNullOrEmpty(first)) yield break;
        if (File.Exists(first)) yield return first;

        var folder = Path.GetDirectoryName(first);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) yield break;
        foreach (var file in Directory.GetFiles(folder, "*.rte")
            .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(first), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => Path.GetFileName(f).IndexOf("Structur", StringComparison.OrdinalIgnoreCase) >= 0)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase))
            yield return file;
    }
}
