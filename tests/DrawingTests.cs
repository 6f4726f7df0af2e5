/*
 * Builds the structural drawing set with StructureSteps.Drawings on a document that Imported fills
 * through the «etabs» op. The tests check the sheets, their title blocks and texts, the plans'
 * crop and dimensions, the PDF, and that a second run replaces the set. Others draw a beam section
 * into a drafting view and cut a beam along and across. Title fields are kept with the project
 * through TitleStore, and styles and a text size come from a saved template through TemplateStore
 * and TextSizeStore. Temporary files and folders get a GUID in their names, so runs do not
 * collide.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Torbelio.Structure.Detailing;
using VelneNex;
using Xunit;

namespace Torbelio.Tests;

/// <summary>The drawing set, on a stand-in project with StructureTests' two-storey building imported through the «etabs» op.</summary>
public class DrawingTests
{
    /// <summary>
    /// The building is serialized to a uniquely named JSON file whose path becomes the op's
    /// «source», so the import reads a file, as it does when the chat sends it.
    /// </summary>
    private static (RevitHost Host, Document Doc) Imported()
    {
        var host = new RevitHost();
        var path = Path.Combine(Path.GetTempPath(), "torbelio-drawings-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(StructureTests.Building(), Wire.Options));
        var reply = Edit(host, new { op = "etabs", source = path });
        Assert.True(reply.Ok, string.Join(" ", reply.Problems));
        return (host, host.Document);
    }

    // An edit as the chat sends it.
    private static EditReply Edit(RevitHost host, params object[] ops) =>
        new EditRunner(host.UIApplication, new Link(new App())).Run(JsonSerializer.Deserialize<EditRequest>(JsonSerializer.Serialize(new { ops }), Wire.Options));

    /// <summary>
    /// Ordinal order matches the report's numbers sorted the same way, so the two lists can be
    /// compared directly.
    /// </summary>
    private static List<ViewSheet> Sheets(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber, StringComparer.Ordinal).ToList();

    // What is written on a view or a sheet.
    private static List<string> Texts(Document doc, View view) =>
        new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();

    /// <summary>
    /// Only a path: nothing is created here, so a caller that writes into it first makes the folder
    /// itself.
    /// </summary>
    private static string Folder() => Path.Combine(Path.GetTempPath(), "torbelio-drawings-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Drawings_make_the_numbered_titled_set_with_its_pdf_and_made_again_replace_it()
    {
        var (_, doc) = Imported();
        var folder = Folder();
        var report = StructureSteps.Drawings(doc, new DrawingOptions { Pdf = folder }, Progress.None);

        Assert.Empty(report.Warnings);
        var sheets = Sheets(doc);
        // Equality with the report shows that each sheet in the document came from this run and
        // that none is missing.
        Assert.Equal(report.Sheets.Select(s => s.Number).Order(StringComparer.Ordinal), sheets.Select(s => s.SheetNumber));
        Assert.Equal("LIST OF DRAWINGS & GENERAL NOTES", sheets[0].Name);
        Assert.Equal("S-001", sheets[0].SheetNumber);
        foreach (var part in new[] { "S-1", "S-2", "S-3", "S-4", "S-5" }) Assert.Contains(sheets, s => s.SheetNumber.StartsWith(part));
        Assert.Contains(sheets, s => s.Name == "PLAN OF COLUMNS");
        Assert.Contains(sheets, s => s.Name.StartsWith("PLAN OF SLAB REINFORCEMENT AT ELE."));
        foreach (var sheet in sheets)
        {
            // each sheet carries the Torbelio block, with its number and its title written in
            var block = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilyInstance>().Single();
            // Single on the collector above also fails if a sheet carries two blocks.
            Assert.Equal(TitleBlock.FamilyName, block.Symbol.FamilyName);
            Assert.Contains(sheet.SheetNumber, Texts(doc, sheet));
            Assert.Contains(sheet.Name, Texts(doc, sheet));
        }

        // the plans are real plans, cropped round the grids, with the grids dimensioned and the marks written
        var detail = StructureRebar.DetailFor(doc);
        var columns = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => v.Name == "EMX Plan of columns");
        // A scale of 75 is 1:75.
        Assert.Equal(75, columns.Scale);
        Assert.True(columns.CropBoxActive);
        var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
        // Both ends of every grid lie inside the crop box in x and y, so the crop encloses all the
        // grids.
        Assert.All(grids.SelectMany(g => new[] { g.Curve.GetEndPoint(0), g.Curve.GetEndPoint(1) }), p =>
        {
            Assert.InRange(p.X, columns.CropBox.Min.X, columns.CropBox.Max.X);
            Assert.InRange(p.Y, columns.CropBox.Min.Y, columns.CropBox.Max.Y);
        });
        // grids A, B, C: their spacings and their length; grids 1 and 2: their spacing
        Assert.Equal(3, new FilteredElementCollector(doc, columns.Id).OfClass(typeof(Dimension)).GetElementCount());
        // Every column type mark of the detail is written on the columns plan.
        Assert.Subset(Texts(doc, columns).ToHashSet(), detail.ColumnTypes.Select(t => t.Mark).ToHashSet());
        Assert.True(File.Exists(report.Pdf));
        // The written file holds one line more than there are sheets.
        Assert.Equal(sheets.Count + 1, File.ReadAllLines(report.Pdf).Length);
        Assert.All(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Where(x => x.Name.StartsWith("Torbelio ")),
                   x => Assert.Equal(1.0, x.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE).AsDouble()));

        // made again: the same set, the old one gone, and a view of the engineer's own, named alike, left as it is
        View mine;
        // The engineer's own drafting view, made outside Drawings and named with the same «EMX »
        // prefix as the set's views.
        using (var t = new Transaction(doc, "mine")) { t.Start(); mine = ViewDrafting.Create(doc, StructureViews.Family(doc, ViewFamily.Drafting).Id); mine.Name = "EMX my notes"; t.Commit(); }
        // Made again without a PDF folder, the report's sheet list must equal the first run's.
        var again = StructureSteps.Drawings(doc, new DrawingOptions(), Progress.None);
        Assert.Equal(report.Sheets, again.Sheets);
        // Every sheet of the first run is no longer a valid object, yet the count is the same, so
        // the set was deleted and made anew rather than added to.
        Assert.DoesNotContain(sheets, s => s.IsValidObject);
        Assert.Equal(sheets.Count, Sheets(doc).Count);
        Assert.True(mine.IsValidObject);
    }

    [Fact]
    public void A_beam_section_sets_its_second_layer_a_bar_and_25_mm_clear_over_the_first()
    {
        // A bare document with no import; only the section drawing is tested.
        var doc = new RevitHost().Document;
        using var t = new Transaction(doc, "section");
        t.Start();
        var view = ViewDrafting.Create(doc, StructureViews.Family(doc, ViewFamily.Drafting).Id);
        view.Scale = 10;
        // Sizes are in metres: a 300 × 600 mm beam with 10 mm ties.
        var cut = new SectionDrawing.Cut { B = 0.3, H = 0.6, Tie = 0.01 };
        // Three 20 mm bars in layer 1 and two in layer 2, both on the bottom face.
        cut.Bottom.Add(new BarRun { Face = "bottom", Role = "continuous", Count = 3, Diameter = 0.02, Layer = 1 });
        cut.Bottom.Add(new BarRun { Face = "bottom", Role = "extra", Count = 2, Diameter = 0.02, Layer = 2 });
        SectionDrawing.Draw(new Draft(doc, view, new Styles(doc)), cut, new DetailingRules(), "A");

        // at 1:10 a drafted millimetre is a real centimetre: the rows' centres stand 20 + 25 mm apart
        var rows = new FilteredElementCollector(doc, view.Id).OfClass(typeof(FilledRegion)).Select(e => e.get_BoundingBox(view))
            .Select(b => Math.Round(Geo.M(b.Min.Y + b.Max.Y) / 2, 6)).Distinct().Order().ToList();
        // Each bar is a filled region. The mean of its box's min and max y, in metres rounded to 6
        // places, is its centre height, and Distinct leaves one value per layer.
        Assert.Equal(2, rows.Count);
        Assert.Equal(0.045, rows[1] - rows[0], 6);
    }

    [Fact]
    public void A_beam_is_cut_along_and_across_in_the_model()
    {
        var (_, doc) = Imported();
        var line = StructureRebar.DetailFor(doc).Beams[0];
        // The transaction is never committed; disposing it at the end of the test rolls the views
        // back after the checks have run inside it.
        using var t = new Transaction(doc, "views");
        t.Start();
        var along = StructureViews.BeamElevation(doc, line, "B along");
        var across = StructureViews.BeamCross(doc, line, line.Length / 2, "B across");
        // Each view must show at least one structural framing element, so both cuts pass through
        // the beam.
        Assert.All(new[] { along, across }, v =>
            Assert.NotEmpty(new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_StructuralFraming).ToElements()));
    }

    [Fact]
    public void Title_fields_are_kept_with_the_project_and_written_on_the_sheets_and_a_field_the_block_lacks_is_refused()
    {
        var (host, doc) = Imported();
        // The block has no «architect» field, so the op fails and its problem lists the fields
        // that exist, checkedBy and numberPrefix among them.
        var refused = Edit(host, new { op = "drawings", title = new { architect = "A. Builder" } });
        Assert.False(refused.Ok);
        Assert.Contains(refused.Problems, p => p.Contains("the title block has no field «architect»; it has client, contractor, project,") &&
                                               p.Contains("checkedBy") && p.Contains("numberPrefix"));

        // what the op does with «title» before it opens its progress window, which is WPF and does not open here
        var title = JsonSerializer.SerializeToElement(new
        {
            client = "Kish Holding", CheckedBy = "M. Rahimi", numberPrefix = "KSH-ST", revisions = new[] { "A  2026-01-10  first issue" },
        });
        // Merge lays the JSON over what Load returns, and Save writes the result back inside a
        // transaction. «CheckedBy», cased unlike «checkedBy», still lands on CheckedBy, and Format
        // keeps «A1», which the JSON never sets.
        using (var t = new Transaction(doc, "title")) { t.Start(); TitleStore.Save(doc, TitleStore.Merge(TitleStore.Load(doc), title)); t.Commit(); }
        Assert.Equal(("Kish Holding", "M. Rahimi", "A1"), (TitleStore.Load(doc).Client, TitleStore.Load(doc).CheckedBy, TitleStore.Load(doc).Format));

        StructureSteps.Drawings(doc, new DrawingOptions(), Progress.None);
        var plan = Sheets(doc).Single(s => s.SheetNumber == "S-101");
        // The number prefix takes the place of «S», so sheet S-101 is written with the prefix
        // before 101 and the notes sheet 001 is referred to the same way. The revision's text
        // appears too.
        Assert.Superset(new HashSet<string> { "Kish Holding", "M. Rahimi", "KSH-ST-101", "1 / 3", "first issue", "SEE DRAWING KSH-ST-001" },
                        Texts(doc, plan).ToHashSet());
        // The list of drawings carries the plan sheet's prefixed number followed by «1/3».
        var index = StructureViews.Named<ViewDrafting>(doc, "EMX List of drawings");
        Assert.Contains("KSH-ST-101  1/3", Texts(doc, index));
    }

    [Fact]
    public void Torbelio_s_template_saved_changed_and_chosen_gives_its_styles_and_a_text_size_of_80_percent_scales_the_plans_text()
    {
        var (host, doc) = Imported();
        // the office's template: Torbelio's, saved by the Template window, with the plans' text in another font, a text type and a line style of its own
        var folder = Folder();
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "Office.rte");
        // SaveTemplate returns its problems, none here, and the saved file already holds the four
        // Torbelio line styles.
        Assert.Empty(TemplateCommand.SaveTemplate(host.Application, file));
        var office = host.Application.OpenDocumentFile(file);
        var lines = Category.GetCategory(office, BuiltInCategory.OST_Lines);
        Assert.All(new[] { "thin", "medium", "wide", "bar" }, w => Assert.Contains(lines.SubCategories.Cast<Category>(), c => c.Name == "Torbelio " + w));
        using (var t = new Transaction(office, "the office's look"))
        {
            t.Start();
            var types = new FilteredElementCollector(office).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            // The office's copy gets three changes: another font on «Torbelio Plan 2.5», a text
            // type duplicated as «Office 3.0», and a line style of weight 2.
            types.Single(x => x.Name == "Torbelio Plan 2.5").get_Parameter(BuiltInParameter.TEXT_FONT).Set("Times New Roman");
            types[0].Duplicate("Office 3.0");
            office.Settings.Categories.NewSubcategory(lines, "Office Hidden").SetLineWeight(2, GraphicsStyleType.Projection);
            t.Commit();
        }
        // Close(true) saves these changes into the template file.
        office.Close(true);

        // a template that is not there is said, and the set is made with Torbelio's own settings
        using (var t = new Transaction(doc, "template")) { t.Start(); TemplateStore.Save(doc, file + ".gone"); t.Commit(); }
        var missing = StructureSteps.Drawings(doc, new DrawingOptions(), Progress.None);
        Assert.Contains(missing.Warnings, w => w.StartsWith("The template «" + file + ".gone» could not be read"));
        Assert.NotEmpty(missing.Sheets);

        // Both settings are stored in the project: the template now exists, and 80 sets the plan
        // text to 80% of the office's size.
        using (var t = new Transaction(doc, "template")) { t.Start(); TemplateStore.Save(doc, file); TextSizeStore.Save(doc, 80); t.Commit(); }
        var report = StructureSteps.Drawings(doc, new DrawingOptions(), Progress.None);
        Assert.Empty(report.Warnings);
        // The log reports what the template supplied: text and line styles including the office's
        // new ones, plan view templates, and the title block.
        Assert.Contains(report.Log, l => l.StartsWith("From the template «Office.rte»: text styles ") && l.Contains("Office 3.0"));
        Assert.Contains(report.Log, l => l.StartsWith("From the template «Office.rte»: line styles ") && l.Contains("Office Hidden"));
        Assert.Contains(report.Log, l => l.StartsWith("From the template «Office.rte»: plan view templates Torbelio Framing Plan"));
        Assert.Contains(report.Log, l => l.StartsWith("From the template «Office.rte»: title block "));
        Assert.Contains("Text on the plans: 80% of the office's size (Torbelio ▸ Template).", report.Log);

        var plans = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().Where(x => x.Name.StartsWith("Torbelio Plan")).ToList();
        Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)), x => x.Name == "Office 3.0");
        Assert.Equal("Times New Roman", plans.Single(x => x.Name == "Torbelio Plan 2.5").get_Parameter(BuiltInParameter.TEXT_FONT).AsString());
        // Each «Torbelio Plan» size comes from the third word of its name in millimetres, times
        // 0.8, divided by 304.8 mm per foot. For example, 2.5 × 0.8 = 2 mm, and 2 / 304.8 ≈
        // 0.00656 ft.
        Assert.All(plans, x => Assert.Equal(double.Parse(x.Name.Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture) * 0.8 / 304.8,
                                            x.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), 9));
        var dimension = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Single(x => x.Name == Standards.DimensionName);
        // The dimension type is scaled by the same 80%: 2.5 mm becomes 2 mm.
        Assert.Equal(2.5 * 0.8 / 304.8, dimension.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), 9);
        // The office's new line style arrives with its weight of 2.
        Assert.Equal(2, Category.GetCategory(doc, BuiltInCategory.OST_Lines).SubCategories.Cast<Category>().Single(c => c.Name == "Office Hidden")
                                .GetLineWeight(GraphicsStyleType.Projection));
        // the plans write in the scaled types
        var columns = StructureViews.Named<ViewPlan>(doc, "EMX Plan of columns");
        // At least one text note on the columns plan uses one of the scaled plan types.
        Assert.Contains(new FilteredElementCollector(doc, columns.Id).OfClass(typeof(TextNote)), n => plans.Any(x => x.Id == n.GetTypeId()));
    }
}
