/*
 * Tests the reinforcement step on a project made by importing StructureTests.Building through the
 * same «etabs» edit the chat sends. Imported writes the model to a temporary JSON file and runs
 * that edit. Edit sends its ops through JSON and back, so they arrive in the wire shape. Made
 * gathers every Rebar and AreaReinforcement with its member, label and position parameters, and
 * the tests compare these with StructureRebar.DetailFor. The cases are a full run and its rerun, a
 * run limited by «only», a bent beam line, the preview op, rules saved before any import, and a
 * project with nothing imported.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.StandIn;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;
using VelneNex;
using Xunit;

namespace Torbelio.Tests;

/// <summary>Reinforce, on a stand-in project with StructureTests' two-storey building imported through the «etabs» op.</summary>
public class RebarTests
{
    /// <summary>
    /// Each call builds a new host and a uniquely named temporary file, so tests never share a
    /// document or a source path. A null model falls back to the standard building. The import's
    /// reply must be Ok, and its problems become the failure message.
    /// </summary>
    private static (RevitHost Host, Document Doc) Imported(StructureModel model = null)
    {
        var host = new RevitHost();
        var path = Path.Combine(Path.GetTempPath(), "torbelio-rebar-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(model ?? StructureTests.Building(), Wire.Options));
        var reply = Edit(host, new { op = "etabs", source = path });
        Assert.True(reply.Ok, string.Join(" ", reply.Problems));
        return (host, host.Document);
    }

    // An edit as the chat sends it.
    private static EditReply Edit(RevitHost host, params object[] ops) =>
        new EditRunner(host.UIApplication, new Link(new App())).Run(JsonSerializer.Deserialize<EditRequest>(JsonSerializer.Serialize(new { ops }), Wire.Options));

    // Every bar set in the project, with what it says it is.
    private static List<(Element Bars, string Member, string Label, string Position)> Made(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Element>()
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcement)))
            .Select(e => (e, StructureParams.Get(e, StructureParams.BarMember), StructureParams.Get(e, StructureParams.BarLabel),
                          StructureParams.Get(e, StructureParams.BarPosition)))
            .ToList();

    /// <summary>
    /// After one run, the report's count and created ids must match exactly the bar sets found in
    /// the document. The members they name must equal the beam, column type and slab marks, and
    /// every set must lie within the building. A second run must delete everything the first made,
    /// make the same number again, and give them new ids.
    /// </summary>
    [Fact]
    public void Reinforce_makes_the_beams_columns_and_slabs_rebar_and_made_again_none_doubled()
    {
        var (_, doc) = Imported();
        var first = StructureSteps.Reinforce(doc, new RebarOptions(), Progress.None);
        var detail = StructureRebar.DetailFor(doc);
        var made = Made(doc);

        Assert.Empty(first.Warnings);
        // Made and Created must both account for every Rebar and AreaReinforcement in the
        // document, so no bar set exists outside the report.
        Assert.Equal(first.Made, made.Count);
        Assert.Equal(made.Select(m => m.Bars.Id.Value).OrderBy(x => x), first.Created.OrderBy(x => x));
        // Every beam line, column type and slab mesh has its bars, each set named as the schedule has it.
        Assert.Equal(detail.Beams.Select(b => b.Mark).Concat(detail.ColumnTypes.Select(t => t.Mark)).Concat(detail.Slabs.Select(s => s.Mark)).Distinct().Order(),
                     made.Select(m => m.Member).Distinct().Order());
        // Each beam bar row needs a Rebar that carries the line's mark, the row's text as its
        // label and the row's position code. Column tie zones are checked the same way, per zone.
        foreach (var run in detail.Beams.SelectMany(b => b.Bars.Select(r => (b.Mark, r))))
            Assert.Contains(made, m => m.Bars is Rebar && m.Member == run.Mark && m.Label == run.r.Text && m.Position == run.r.Pos);
        foreach (var zone in detail.Columns.SelectMany(c => c.Ties.Select(z => (c.Mark, z))))
            Assert.Contains(made, m => m.Bars is Rebar && m.Member == zone.Mark && m.Label == zone.z.Text && m.Position == zone.z.Pos);
        // Column bars are matched only by label and position, not by member or element kind.
        Assert.All(detail.Columns.SelectMany(c => c.Bars), r => Assert.Contains(made, m => m.Label == r.Text && m.Position == r.Pos));
        // Only slab meshes become AreaReinforcement, one per slab mark. Comparing the sorted lists
        // fails if a slab has two meshes or none.
        Assert.Equal(detail.Slabs.Select(s => s.Mark).Order(), made.Where(m => m.Bars is AreaReinforcement).Select(m => m.Member).Order());
        // In the building and nowhere else: 10 × 6 m on plan, from the foundation to the roof at 6.4 m, in feet.
        Assert.All(made, m =>
        {
            // get_BoundingBox(null) gives the model extent rather than a view's. Each coordinate
            // goes through Geo.M before the range check. The ranges add 0.5 m around the 10 × 6
            // plan and reach down to −1.5, below the first columns' base at 0.
            var box = m.Bars.get_BoundingBox(null);
            Assert.InRange(Geo.M(box.Min.X), -0.5, 10.5); Assert.InRange(Geo.M(box.Max.X), -0.5, 10.5);
            Assert.InRange(Geo.M(box.Min.Y), -0.5, 6.5); Assert.InRange(Geo.M(box.Max.Y), -0.5, 6.5);
            Assert.InRange(Geo.M(box.Min.Z), -1.5, 6.5); Assert.InRange(Geo.M(box.Max.Z), -1.5, 6.5);
        });
        // The beams and columns carry their marks for the tables.
        var linked = StructureParams.Linked(doc);
        // Linked is keyed by «beam|» plus a member key. The first member of Beams[0] must carry
        // the line's mark and section as its mark and size parameters.
        var beam = detail.Beams[0];
        Assert.Equal((beam.Mark, beam.Section), (StructureParams.Get(linked["beam|" + beam.Members[0]], StructureParams.MemberMark),
                                                 StructureParams.Get(linked["beam|" + beam.Members[0]], StructureParams.MemberSize)));
        // Columns use the «column|» prefix with the first segment's key. 400x400 is the size of
        // the C40 section in Building.
        var column = linked["column|" + detail.Columns[0].Segments[0].Key];
        Assert.Equal((detail.Columns[0].Mark, "400x400"), (StructureParams.Get(column, StructureParams.MemberMark), StructureParams.Get(column, StructureParams.MemberSize)));

        // With default options, the rerun deletes all first.Made sets and makes as many again, so
        // the total stays the same. The new ids must share nothing with the first run's, which
        // shows the sets were made afresh rather than kept.
        var again = StructureSteps.Reinforce(doc, new RebarOptions(), Progress.None);
        Assert.Equal((first.Made, first.Made, first.Made), (again.Deleted, again.Made, Made(doc).Count));
        Assert.Empty(first.Created.Intersect(again.Created));
    }

    /// <summary>
    /// The first run is limited to one beam line and passes its mark in lower case, yet it must
    /// still make that line's sets and nothing else. Only is then applied after a full run, and
    /// finally with a mark that matches no line.
    /// </summary>
    [Fact]
    public void Only_one_beam_mark_makes_that_line_alone_and_remakes_only_it()
    {
        var (_, doc) = Imported();
        var mark = StructureRebar.DetailFor(doc).Beams[1].Mark;
        // Only is filled by a collection initializer, which adds to the list RebarOptions already
        // holds instead of replacing it.
        var only = StructureSteps.Reinforce(doc, new RebarOptions { Only = { mark.ToLowerInvariant() } }, Progress.None);
        Assert.True(only.Made > 0);
        Assert.All(Made(doc), m => Assert.Equal(mark, m.Member));

        // The full run fills in every other member. others keeps the ids of every set not on the
        // mark, in order, and the limited rerun must leave them untouched.
        StructureSteps.Reinforce(doc, new RebarOptions(), Progress.None);
        var others = Made(doc).Where(m => m.Member != mark).Select(m => m.Bars.Id).ToList();
        var again = StructureSteps.Reinforce(doc, new RebarOptions { Only = { mark } }, Progress.None);
        // again.Deleted must equal only.Made: just that line's sets from the full run, no more.
        Assert.Equal(only.Made, again.Deleted);
        Assert.Equal(others, Made(doc).Where(m => m.Member != mark).Select(m => m.Bars.Id));

        // A mark that names nothing takes nothing away.
        var none = StructureSteps.Reinforce(doc, new RebarOptions { Only = { "B99" } }, Progress.None);
        // A mark with no beam line makes and deletes nothing and logs why. The document keeps
        // others plus again.Made sets.
        Assert.Equal((0, 0), (none.Made, none.Deleted));
        Assert.Contains(none.Log, l => l.Contains("«only» B99 names no beam line"));
        Assert.Equal(others.Count + again.Made, Made(doc).Count);
    }

    /// <summary>
    /// The bent X line must still get all its bar rows and stirrup zones. At every bar position,
    /// the start, middle and end of each centreline curve must lie inside one of the line's beams.
    /// Inside means within 0.15 m across the beam, and no more than 0.2 m past either end.
    /// </summary>
    [Fact]
    public void A_bent_beam_line_gets_its_bars_along_its_bends_within_its_beams()
    {
        // The second bay of the first X line ends 300 mm off its grid, and the rules join beams up to 10° apart.
        var model = StructureTests.Building();
        // The filter picks the beam from (5, 0) to (10, 0), one per floor; the Y-line beam at x 5
        // ends at y 6 and is left out. J moves to (10, 0.3), a turn of about atan(0.3 / 5) ≈ 3.4°,
        // which is under the 10° join angle.
        foreach (var b in model.Members.Where(m => m.Kind == Member.Beam && m.I.X == 5 && m.I.Y == 0 && m.J.Y == 0))
            b.J = new Point3(b.J.X, 0.3, b.J.Z);
        var (_, doc) = Imported(model);
        // The rules are saved in a Transaction before DetailFor and Reinforce read them, since
        // changing a Revit document needs an open transaction.
        using (var t = new Transaction(doc, "rules")) { t.Start(); ModelStore.SaveRules(doc, new DetailingRules { BeamJoinAngle = 10 }); t.Commit(); }

        var report = StructureSteps.Reinforce(doc, new RebarOptions(), Progress.None);
        Assert.Empty(report.Warnings);
        var detail = StructureRebar.DetailFor(doc);
        var line = detail.Beams.First(b => b.Bent);
        var sets = Made(doc).Where(m => m.Member == line.Mark).ToList();
        Assert.All(line.Bars.Select(r => (r.Text, r.Pos)).Concat(line.Stirrups.Select(z => (z.Text, z.Pos))), r => Assert.Contains(sets, m => (m.Label, m.Position) == r));
        // every bar stands in the line's beams on plan (both floors': they share the mark), none cutting the bend
        var linked = StructureParams.Linked(doc);
        var beams = detail.Beams.Where(b => b.Mark == line.Mark).SelectMany(b => b.Members).Select(k => (Line)((LocationCurve)linked["beam|" + k].Location).Curve);
        // along is the signed distance from the beam's start along its unit Direction. across is
        // the size of the cross product's Z, which for these level beams is the offset on plan.
        // 0.15 is half the 300 mm beam width.
        bool InBeams(XYZ p) => beams.Any(c =>
        {
            var (a, d) = (c.GetEndPoint(0), c.Direction);
            double along = Geo.M((p - a).DotProduct(d)), across = Geo.M(Math.Abs((p - a).CrossProduct(d).Z));
            return across <= 0.15 + 1e-6 && along >= -0.2 && along <= Geo.M(c.Length) + 0.2;   // the ends anchor in the 400 columns
        });
        // Every bar position of every set is checked, not only the first. Evaluate with true takes
        // normalized parameters, so 0, 0.5 and 1 are the start, middle and end. A failure reports
        // the set's label.
        foreach (var bars in sets.Select(m => (Rebar)m.Bars))
            for (int k = 0; k < bars.NumberOfBarPositions; k++)
                foreach (var curve in bars.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, k))
                    Assert.All(new[] { 0, 0.5, 1 }, t => Assert.True(InBeams(curve.Evaluate(t, true)), StructureParams.Get(bars, StructureParams.BarLabel)));
    }

    /// <summary>
    /// The preview form of «reinforce» must log the detail's summary and a beam row while creating
    /// no bars. The notes after the «Notes:» line may name only marks that beam lines carry, and no
    /// note may appear twice.
    /// </summary>
    [Fact]
    public void Reinforce_preview_lists_the_detail_through_the_op()
    {
        var (host, doc) = Imported();
        var reply = Edit(host, new { op = "reinforce", preview = true });
        Assert.True(reply.Ok, string.Join(" ", reply.Problems));
        var detail = StructureRebar.DetailFor(doc);
        // Building fixes 10 beam lines and 2 slab meshes, while the number of column types is read
        // from the detail rather than fixed.
        Assert.Contains(reply.Log, l => l.Contains("10 beam lines, 6 column stacks in " + detail.ColumnTypes.Count + " types, 2 slab meshes"));
        Assert.Contains(reply.Log, l => l.Contains(detail.Beams[0].Mark + "  300x500"));
        Assert.Empty(Made(doc));
        // the notes name the marks the lines end with (alike storeys share them), each note once
        var notes = reply.Log.SkipWhile(l => !l.EndsWith("Notes:")).ToList();
        // The pattern picks whole words of B and digits from each note; each must be a mark some
        // beam line carries.
        Assert.All(notes.SelectMany(n => Regex.Matches(n, @"\bB\d+\b")), m => Assert.Contains(m.Value, detail.Beams.Select(b => b.Mark)));
        // The distinct sequence keeps the original order, so it differs from the list exactly when
        // a note repeats.
        Assert.Equal(notes.Distinct(), notes);
    }

    /// <summary>
    /// Rules with a G beam prefix are saved into an empty project. Load must still report no model,
    /// and after the import every beam mark must start with G, so the import keeps rules saved
    /// before it.
    /// </summary>
    [Fact]
    public void Rules_saved_before_the_first_import_are_no_import_and_outlive_it()
    {
        var host = new RevitHost();
        var doc = host.Document;
        using (var t = new Transaction(doc, "rules")) { t.Start(); ModelStore.SaveRules(doc, new DetailingRules { BeamPrefix = "G" }); t.Commit(); }
        Assert.Null(ModelStore.Load(doc).model);
        var path = Path.Combine(Path.GetTempPath(), "torbelio-rebar-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(StructureTests.Building(), Wire.Options));
        Assert.True(Edit(host, new { op = "etabs", source = path }).Ok);
        Assert.All(StructureRebar.DetailFor(doc).Beams, b => Assert.StartsWith("G", b.Mark));
    }

    [Fact]
    public void A_project_with_no_structure_imported_is_told_to_import_it_first()
    {
        var host = new RevitHost();
        // Reinforce on a project with no import throws ArgError, and its message names the missing
        // import.
        var error = Assert.Throws<ArgError>(() => StructureSteps.Reinforce(host.Document, new RebarOptions(), Progress.None));
        Assert.Contains("no structure imported from ETABS", error.Message);
    }
}
