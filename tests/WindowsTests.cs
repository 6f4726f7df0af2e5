/*
 * Checks that an ETABS import into a project with no structural column or framing families works
 * in two passes. The preview pass warns which family it would take from Revit's default template,
 * and loads nothing. The real pass logs each family it loaded and places columns and beams cut
 * from those families. Edits go through a JSON round trip into an EditRequest, so the runner sees
 * the same shape the chat sends. Instances then gathers what was placed in a category.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using VelneNex;
using Xunit;

namespace Torbelio.Tests;

/// <summary>What the ETABS → Revit window does besides its WPF: the family an import loads.</summary>
public class WindowsTests
{
    // An edit as the chat sends it.
    private static EditReply Edit(RevitHost host, params object[] ops) =>
        new EditRunner(host.UIApplication, new Link(new App())).Run(JsonSerializer.Deserialize<EditRequest>(JsonSerializer.Serialize(new { ops }), Wire.Options));

    /// <summary>
    /// Element types are skipped, so only placed instances are returned; anything in the category
    /// that is not a FamilyInstance is dropped.
    /// </summary>
    private static List<FamilyInstance> Instances(Document doc, BuiltInCategory category) =>
        new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();

    [Fact]
    public void An_import_into_a_project_without_rectangular_concrete_families_loads_them_from_Revit_s_template()
    {
        var host = new RevitHost();
        var doc = host.Document;
        using (var t = new Transaction(doc, "no concrete families"))
        {
            t.Start();
            // Removes every family in the structural column and framing categories. Without this,
            // a project template that already ships such families would give no warnings and no
            // loads to check.
            doc.Delete(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.FamilyCategory.BuiltInCategory is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming)
                .Select(f => f.Id).ToList());
            t.Commit();
        }
        // The GUID in "N" form makes the file name unique, so runs don't overwrite each other's
        // model.
        var model = Path.Combine(Path.GetTempPath(), "torbelio-windows-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(model, JsonSerializer.Serialize(StructureTests.Building(), Wire.Options));
        // Only the file name is kept, since that is what the warnings and log quote.
        var template = Path.GetFileName(host.Application.DefaultProjectTemplate);

        // the preview says which family will come from which template, and loads nothing
        var preview = Edit(host, new { op = "etabs", source = model, preview = true });
        Assert.True(preview.Ok, string.Join(" ", preview.Problems));
        Assert.Contains("This project has no rectangular concrete column family; Import loads «Concrete-Rectangular-Column» from Revit's template «" + template + "».", preview.Warnings);
        Assert.Contains("This project has no rectangular concrete beam family; Import loads «Concrete-Rectangular Beam» from Revit's template «" + template + "».", preview.Warnings);
        // Looks by the "Concrete-" prefix, which both expected family names share.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f => f.Name.StartsWith("Concrete-")));

        // The same op without the preview flag, which does the import.
        var reply = Edit(host, new { op = "etabs", source = model });
        Assert.True(reply.Ok, string.Join(" ", reply.Problems));
        Assert.Contains("1. etabs: This project had no rectangular concrete column family: «Concrete-Rectangular-Column» was loaded from Revit's template «" + template + "».", reply.Log);
        Assert.Contains("1. etabs: This project had no rectangular concrete beam family: «Concrete-Rectangular Beam» was loaded from Revit's template «" + template + "».", reply.Log);
        // Each category is paired with the family its instances must come from. The column name
        // joins its words with a hyphen, and the beam name uses a space before "Beam".
        foreach (var (category, family) in new[] { (BuiltInCategory.OST_StructuralColumns, "Concrete-Rectangular-Column"),
                                                   (BuiltInCategory.OST_StructuralFraming, "Concrete-Rectangular Beam") })
        {
            var made = Instances(doc, category);
            Assert.NotEmpty(made);
            // each cut from a type of the loaded family, sized b × h by the import
            Assert.All(made, e => Assert.Equal(family, e.Symbol.FamilyName));
            // The sizes are read from the instance's type (Symbol), not from the instance.
            Assert.All(made, e => Assert.True(e.Symbol.LookupParameter("b").AsDouble() > 0 && e.Symbol.LookupParameter("h").AsDouble() > 0));
        }
    }
}
