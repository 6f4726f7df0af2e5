/*
 * Reads E2k text with E2kReader into a model in kilonewtons and metres. The «etabs» edit op runs
 * on RevitHost documents: a preview that changes nothing, an import, a rerun that finds everything
 * unchanged, and a removal that asks before deleting. Another test feeds a model and slab forces
 * from JSON files through an EtabsLink.Link. The last points the pairing file at a port nobody
 * listens on. The module initializer sets TORBELIO_FOLDER before any test runs, the assembly
 * attribute makes every test of the assembly run one at a time, and Write gives each model file a
 * folder of its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Torbelio.Structure;
using VelneNex;
using Xunit;
using LinkStandIn = Torbelio.EtabsLink.Link;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torbelio.Tests;

public class EtabsTests
{
    // The pairing file and the shared parameters of every test go to a folder of the tests' own, not the user's; the
    // tests run one at a time, since they share that folder's files and the start's tests move it.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTestFolder()
    {
        // A module initializer runs as the assembly loads, before any test. The variable is set
        // only when empty, so a folder given from outside is kept, and ProcessId keeps concurrent
        // test processes apart.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORBELIO_FOLDER")))
            Environment.SetEnvironmentVariable("TORBELIO_FOLDER", Path.Combine(Path.GetTempPath(), "torbelio-tests-" + Environment.ProcessId));
    }

    // Two storeys in N and mm: four columns, four beams and a slab with an opening on Story1, a wall under beam B1, and
    // column C1 going on to Story2 under a second slab.
    internal const string E2k = """
        $ File C:\Models\Two.e2k saved 5/6/2024 10:11:12 AM
        $ PROGRAM INFORMATION
          PROGRAM  "ETABS"  VERSION "21.0.0"
        $ CONTROLS
          UNITS  "N"  "MM"  "C"
          TITLE1  "Two storeys"
        $ STORIES - IN SEQUENCE FROM TOP
          STORY "Story2"  HEIGHT 3000  MASTERSTORY "Yes"
          STORY "Story1"  HEIGHT 3500  SIMILARTO "Story2"
          STORY "Base"  ELEV 0
        $ GRIDS
          GRID "G1"  LABEL "A"  DIR "X"  COORD 0
          GRID "G1"  LABEL "B"  DIR "X"  COORD 6000
          GRID "G1"  LABEL "1"  DIR "Y"  COORD 0
          GRID "G1"  LABEL "2"  DIR "Y"  COORD 5000
        $ MATERIAL PROPERTIES
          MATERIAL  "C25"  TYPE "Concrete"  WEIGHTPERVOLUME 2.4E-05
          MATERIAL  "C25"  SYMTYPE "Isotropic"  E 25000  U 0.2
          MATERIAL  "C25"  FC 25
          MATERIAL  "B500"  TYPE "Rebar"  WEIGHTPERVOLUME 7.7E-05
          MATERIAL  "B500"  FY 500  FU 550
        $ REBAR DEFINITIONS
          REBARDEFINITION  "16"  AREA 201  DIA 16
          REBARDEFINITION  "10"  AREA 78.5  DIA 10
        $ FRAME SECTIONS
          FRAMESECTION  "C400X300"  MATERIAL "C25"  SHAPE "Concrete Rectangular"  D 400  B 300
          FRAMESECTION  "B250X500"  MATERIAL "C25"  SHAPE "Concrete Rectangular"  D 500  B 250
        $ CONCRETE SECTIONS
          CONCRETESECTION  "C400X300"  LONGBARMATERIAL "B500"  CONFINEBARMATERIAL "B500"  TYPE "Column"  PATTERN "Rectangular"  COVER 40  NUMBARS3DIR 3  NUMBARS2DIR 2  BARSIZE "16"  SPACINGC 150  CONFINEBARSIZE "10"  NUMCBARS2 2  NUMCBARS3 2  REINF "Check"
          CONCRETESECTION  "B250X500"  LONGBARMATERIAL "B500"  CONFINEBARMATERIAL "B500"  TYPE "Beam"  COVERTOP 40  COVERBOTTOM 40
        $ SLAB PROPERTIES
          SHELLPROP  "S200"  PROPTYPE  "Slab"  MATERIAL "C25"  MODELINGTYPE "ShellThin"  SLABTHICKNESS 200
        $ WALL PROPERTIES
          SHELLPROP  "W250"  PROPTYPE  "Wall"  MATERIAL "C25"  WALLTHICKNESS 250
        $ POINT COORDINATES
          POINT "1"  0  0
          POINT "2"  6000  0
          POINT "3"  6000  5000
          POINT "4"  0  5000
          POINT "5"  2000  2000
          POINT "6"  3000  2000
          POINT "7"  3000  3000
          POINT "8"  2000  3000
        $ LINE CONNECTIVITIES
          LINE  "C1"  COLUMN  "1"  "1"  1
          LINE  "C2"  COLUMN  "2"  "2"  1
          LINE  "C3"  COLUMN  "3"  "3"  1
          LINE  "C4"  COLUMN  "4"  "4"  1
          LINE  "B1"  BEAM  "1"  "2"  0
          LINE  "B2"  BEAM  "2"  "3"  0
          LINE  "B3"  BEAM  "3"  "4"  0
          LINE  "B4"  BEAM  "4"  "1"  0
        $ AREA CONNECTIVITIES
          AREA "F1"  FLOOR  4  "1"  "2"  "3"  "4"  0  0  0  0
          AREA "F2"  FLOOR  4  "5"  "6"  "7"  "8"  0  0  0  0
          AREA "W1"  PANEL  4  "1"  "2"  "2"  "1"  1  1  0  0
        $ POINT ASSIGNS
          POINTASSIGN  "1"  "Base"  RESTRAINT "UX UY UZ RX RY RZ"
          POINTASSIGN  "2"  "Base"  RESTRAINT "UX UY UZ"
        $ LINE ASSIGNS
          LINEASSIGN  "C1"  "Story1"  SECTION "C400X300"  ANG 90
          LINEASSIGN  "C2"  "Story1"  SECTION "C400X300"
          LINEASSIGN  "C3"  "Story1"  SECTION "C400X300"
          LINEASSIGN  "C4"  "Story1"  SECTION "C400X300"
          LINEASSIGN  "C1"  "Story2"  SECTION "C400X300"
          LINEASSIGN  "B1"  "Story1"  SECTION "B250X500"  CARDINALPT 8
          LINEASSIGN  "B2"  "Story1"  SECTION "B250X500"  CARDINALPT 8
          LINEASSIGN  "B3"  "Story1"  SECTION "B250X500"  CARDINALPT 8
          LINEASSIGN  "B4"  "Story1"  SECTION "B250X500"  CARDINALPT 8
        $ AREA ASSIGNS
          AREAASSIGN  "F1"  "Story1"  SECTION "S200"
          AREAASSIGN  "F2"  "Story1"  SECTION "None"  OPENING "Yes"
          AREAASSIGN  "W1"  "Story1"  SECTION "W250"
          AREAASSIGN  "F1"  "Story2"  SECTION "S200"
        $ END OF MODEL FILE
        """;

    /// <summary>
    /// A new GUID folder per call means two tests writing the same name never share a file; the
    /// name argument sets the file name and extension, as for «letter.e2k».
    /// </summary>
    internal static string Write(string text, string name = "model.e2k")
    {
        string folder = Path.Combine(Path.GetTempPath(), "torbelio-etabs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Reads_the_model_in_kilonewtons_and_metres()
    {
        var m = E2kReader.ReadFile(Write(E2k));

        Assert.Empty(m.Problems);
        Assert.Equal(("ETABS", "21.0.0", "Two storeys"), (m.Source.Program, m.Source.Version, m.Source.Title));
        // A file read is not marked «live»; the link test sets that by hand.
        Assert.NotEqual("live", m.Source.Kind);

        // Stories from the top, each at the heights under it added up.
        Assert.Equal(new[] { "Story2", "Story1" }, m.Stories.Select(s => s.Name));
        // Stories run from the top, and each elevation sums the heights beneath it. Story1 is 3500
        // mm = 3.5 m over Base at 0, and Story2 is 3.5 + 3.0 = 6.5 m.
        Assert.Equal(new[] { 6.5, 3.5 }, m.Stories.Select(s => Math.Round(s.Elevation, 6)));
        Assert.Equal(("Base", 0.0), (m.BaseName, m.BaseElevation));
        // Grid B's COORD 6000 mm becomes 6 m.
        Assert.Equal(6, m.Grids.Single(g => g.Label == "B").Ordinate, 6);

        var column = m.FindSection("C400X300");
        // D 400 and B 300 in mm become a depth of 0.4 m and a width of 0.3 m.
        Assert.Equal(("rect", 0.4, 0.3), (column.Shape, Math.Round(column.Depth, 6), Math.Round(column.Width, 6)));
        // COVER 40 mm is 0.04 m, and bar «16» has DIA 16, so 0.016 m. Three bars along one face
        // and two along the other give 2 × 3 + 2 × 2 − 4 shared corners = 6 bars.
        Assert.Equal((0.04, 0.016, 6), (Math.Round(column.Concrete.Cover, 6), Math.Round(column.Concrete.BarDiameter, 6), column.Concrete.TotalBars()));
        // FC stays 25 because stresses are kept in N/mm². WEIGHTPERVOLUME 2.4E-05 N/mm³ × 10⁹
        // mm³/m³ = 24 000 N/m³ = 24 kN/m³.
        Assert.Equal(25, m.FindMaterial("C25").Fc, 6);
        Assert.Equal(24, m.FindMaterial("C25").UnitWeight, 6);
        Assert.True(m.IsConcreteSlab(m.FindAreaProperty("W250")));

        // Every member and panel is its label at its story; a column stands from the story under it.
        Assert.Equal(9, m.Members.Select(x => x.Key).Distinct().Count());
        var c1 = m.Members.Single(x => x.Key == "C1@Story2");
        // C1 at Story2 runs from Story1's 3.5 m up to Story2's 6.5 m.
        Assert.Equal((3.5, 6.5, "column"), (Math.Round(c1.I.Z, 6), Math.Round(c1.J.Z, 6), c1.Kind));
        // ANG 90 and CARDINALPT 8 come through as written.
        Assert.Equal(90, m.Members.Single(x => x.Key == "C1@Story1").Angle);
        Assert.Equal(8, m.Members.Single(x => x.Key == "B1@Story1").Cardinal);
        // F2 is assigned with OPENING "Yes".
        Assert.True(m.Areas.Single(a => a.Key == "F2@Story1").Opening);
        var wall = m.Areas.Single(a => a.Key == "W1@Story1");
        // The wall panel at Story1 spans from Base at 0 up to 3.5 m.
        Assert.Equal(("wall", 0.0, 3.5), (wall.Kind, wall.Points.Min(p => p.Z), Math.Round(wall.Points.Max(p => p.Z), 6)));
        // RESTRAINT "UX UY UZ" on point 2 fixes the three translations and leaves the three
        // rotations free.
        Assert.Equal(new[] { true, true, true, false, false, false }, m.Supports.Single(s => s.Point == "2").Restraint);
    }

    [Theory]
    [InlineData("KGF", "CM", 350, 254.929)]
    public void Converts_the_file_s_units(string force, string length, double height, double fc)
    {
        // The same story and concrete, in kgf and cm. 350 cm is 3.5 m, and 254.929 kgf/cm² ×
        // 9.80665 N/kgf ÷ 100 mm²/cm² ≈ 25 N/mm², so both match the N and mm values.
        var m = E2kReader.ReadFile(Write($"""
            $ CONTROLS
              UNITS  "{force}"  "{length}"  "C"
            $ STORIES - IN SEQUENCE FROM TOP
              STORY "Story1"  HEIGHT {height}
              STORY "Base"  ELEV 0
            $ MATERIAL PROPERTIES
              MATERIAL  "C25"  TYPE "Concrete"  FC {fc}
            """));

        Assert.Equal(3.5, m.Stories[0].Elevation, 4);
        Assert.Equal(25, m.FindMaterial("C25").Fc, 2);
    }

    [Fact]
    public void What_cannot_be_read_is_a_problem_and_a_non_model_is_refused()
    {
        // The text holds an unknown length unit, a coordinate «zero» that is no number, and C1
        // with no story assignment. It also has C2 standing on a point 9 that is never defined and
        // an assignment for a line C3 that does not exist. No member comes out, and four problems
        // are counted.
        var m = E2kReader.ReadFile(Write("""
              UNITS  "KN"  "FURLONG"
              STORY "Story1"  HEIGHT 3
              STORY "Base"  ELEV 0
              POINT "1"  0  zero
              LINE  "C1"  COLUMN  "1"  "1"  1
              LINE  "C2"  COLUMN  "9"  "9"  1
              LINEASSIGN  "C2"  "Story1"  SECTION "C400"
              LINEASSIGN  "C3"  "Story1"  SECTION "C400"
            """));
        Assert.Empty(m.Members);
        Assert.Equal(4, m.Problems.Count);

        // Text with nothing of a model in it throws ArgError instead of returning problems.
        var error = Assert.Throws<ArgError>(() => E2kReader.ReadFile(Write("Dear reader,\nthis is a letter.", "letter.e2k")));
        Assert.Contains("is not an ETABS model", error.Message);
    }

    // ------------------------------------------------------------------ the «etabs» op, as the chat sends it

    private static EditReply Edit(RevitHost host, string op)
        => new EditRunner(host.UIApplication, new Link(new App())).Run(JsonSerializer.Deserialize<EditRequest>("{\"ops\":[" + op + "]}", Wire.Options));

    /// <summary>
    /// The source path is serialized, so quotes and backslashes in it are escaped; «more» is
    /// appended as raw JSON and so must begin with a comma.
    /// </summary>
    private static string Etabs(string source, string more = "")
        => "{\"op\":\"etabs\",\"source\":" + JsonSerializer.Serialize(source) + more + "}";

    /// <summary>
    /// Placed instances only, without element types.
    /// </summary>
    private static List<Element> Made(Document doc, BuiltInCategory category)
        => new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().ToElements().ToList();

    [Fact]
    public void Imports_the_e2k_and_keeps_it_up_to_date()
    {
        var host = new RevitHost();
        var doc = host.Document;
        string path = Write(E2k);
        // The element count before the preview, used to show that the preview made nothing.
        int before = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();

        var preview = Edit(host, Etabs(path, ",\"preview\":true"));
        Assert.True(preview.Ok, string.Join(" ", preview.Problems));
        // Five columns: C1–C4 at Story1 and C1 at Story2. The two slab panels are F1 at both
        // stories, F2 being an opening, and the one wall is W1.
        Assert.Contains(preview.Log, l => l.Contains("ETABS has 5 concrete columns, 4 concrete beams, 2 slab panels and 1 walls"));
        Assert.Equal(before, new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount());

        var run = Edit(host, Etabs(path));
        Assert.True(run.Ok, string.Join(" ", run.Problems));
        Assert.Contains(run.Log, l => l.EndsWith("Columns: 5 made."));
        Assert.Contains(run.Log, l => l.EndsWith("Beams: 4 made."));
        // Level elevations in metres, rounded to 3 places, include both story levels.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Select(l => Math.Round(Geo.M(l.Elevation), 3)).ToList();
        Assert.Contains(3.5, levels);
        Assert.Contains(6.5, levels);
        Assert.Equal(new[] { "1", "2", "A", "B" }, new FilteredElementCollector(doc).OfClass(typeof(Grid)).Select(g => g.Name).Order());
        // Two floors, F1 at each story; F2, the opening, makes none of its own.
        Assert.Equal((5, 4, 2, 1), (Made(doc, BuiltInCategory.OST_StructuralColumns).Count, Made(doc, BuiltInCategory.OST_StructuralFraming).Count,
            Made(doc, BuiltInCategory.OST_Floors).Count, Made(doc, BuiltInCategory.OST_Walls).Count));
        // cardinal point 8, the top's centre: centred across the beam, hung from its top
        Assert.All(Made(doc, BuiltInCategory.OST_StructuralFraming), b => Assert.Equal((1, 0),
            (b.get_Parameter(BuiltInParameter.Y_JUSTIFICATION).AsInteger(), b.get_Parameter(BuiltInParameter.Z_JUSTIFICATION).AsInteger())));

        // The same file again: each element is found by its key, so nothing is made twice.
        var again = Edit(host, Etabs(path));
        Assert.Contains(again.Log, l => l.EndsWith("Columns: 5 unchanged."));
        Assert.Contains(again.Log, l => l.Contains("Slabs: 2 unchanged"));

        // Column C4 taken out of ETABS: deleting what it made is asked first.
        File.WriteAllText(path, E2k.Replace("  LINEASSIGN  \"C4\"  \"Story1\"  SECTION \"C400X300\"\n", ""));
        // With «deleteMissing» but no «confirm», the op asks and deletes nothing, so all 5 columns
        // remain.
        var asked = Edit(host, Etabs(path, ",\"deleteMissing\":true"));
        Assert.False(asked.Ok);
        Assert.StartsWith("1 element(s) made from ETABS before are no longer in ETABS.", asked.Confirm);
        Assert.Equal(5, Made(doc, BuiltInCategory.OST_StructuralColumns).Count);

        var deleted = Edit(host, Etabs(path, ",\"deleteMissing\":true,\"confirm\":true"));
        Assert.True(deleted.Ok, string.Join(" ", deleted.Problems));
        // The key parameter holds label@story, the same form as the model's member keys.
        Assert.DoesNotContain(Made(doc, BuiltInCategory.OST_StructuralColumns), e => StructureParams.Get(e, StructureParams.Key) == "C4@Story1");
        Assert.Equal(4, Made(doc, BuiltInCategory.OST_StructuralColumns).Count);

        // a second slab beside the first, with an opening at its middle: each slab keeps a link of its own
        string two = Write(E2k.Replace("$ LINE", """
              POINT "9"  8000  0
              POINT "10"  12000  0
              POINT "11"  12000  4000
              POINT "12"  8000  4000
              POINT "13"  9000  1000
              POINT "14"  11000  1000
              POINT "15"  11000  3000
              POINT "16"  9000  3000
            $ LINE
            """).Replace("$ POINT ASSIGNS", """
              AREA "F3"  FLOOR  4  "9"  "10"  "11"  "12"  0  0  0  0
              AREA "F4"  FLOOR  4  "13"  "14"  "15"  "16"  0  0  0  0
            $ POINT ASSIGNS
            """).Replace("$ END", """
              AREAASSIGN  "F3"  "Story1"  SECTION "S200"
              AREAASSIGN  "F4"  "Story1"  SECTION "None"  OPENING "Yes"
            $ END
            """));
        // A fresh document. The second import finds 3 slabs unchanged: F1 at two stories, and F3.
        var other = new RevitHost();
        Assert.True(Edit(other, Etabs(two)).Ok);
        Assert.Contains(Edit(other, Etabs(two)).Log, l => l.Contains("Slabs: 3 unchanged"));
    }

    [Fact]
    public void Reads_the_design_and_the_slab_forces_from_the_link()
    {
        var model = E2kReader.ReadFile(Write(E2k));
        // Marked «live», unlike the file read in the first test.
        model.Source.Kind = "live";
        model.Design = new DesignResults
        {
            Columns = { new ColumnDesign { Key = "C1@Story1", Option = "check", Combo = "DCon2", Ratio = 0.62, As = 0.0012 } },
            Beams = { new BeamDesign { Key = "B1@Story1", Ends = { new BeamEnd { Location = "I", AsTop = 0.0009 }, new BeamEnd { Location = "J", AsTop = 0.0007 } } } },
        };
        var slabs = new SlabForces
        {
            Source = new SourceInfo { Title = "Two storeys" }, Combos = { "DCon2" },
            Elements = { new SlabElement { X = 1, Y = 1, Z = 3.5, Size = 0.5, M11Max = 12, M22Max = 8 } },
        };
        string structure = Write(JsonSerializer.Serialize(model, Wire.Options), "structure.json");
        string forces = Write(JsonSerializer.Serialize(slabs, Wire.Options), "slabs.json");

        // The link serves the two JSON files for the rest of the test and is disposed at its end.
        using var link = new LinkStandIn(structure, forces, VelneNex.Settings.Folder, 0);
        var host = new RevitHost();
        var doc = host.Document;

        // the slab moments may be read before the structure is imported
        var read = Edit(host, "{\"op\":\"etabs\",\"slabs\":true}");
        Assert.True(read.Ok, string.Join(" ", read.Problems));
        // With no «source», the op takes the model from the link, and its log reports the concrete
        // design with it.
        var reply = Edit(host, "{\"op\":\"etabs\"}");
        Assert.True(reply.Ok, string.Join(" ", reply.Problems));
        Assert.Contains(reply.Log, l => l.Contains("with its concrete design"));
        var column = Made(doc, BuiltInCategory.OST_StructuralColumns).Single(e => StructureParams.Get(e, StructureParams.Key) == "C1@Story1");
        // 6Ø16 is C400X300's six 16 mm bars; the ratio 0.62 and the combination DCon2 come from
        // the design set above.
        Assert.StartsWith("check of 6Ø16: P-M-M ratio 0.62 (DCon2)", StructureParams.Get(column, StructureParams.Summary));
        var beam = Made(doc, BuiltInCategory.OST_StructuralFraming).Single(e => StructureParams.Get(e, StructureParams.Key) == "B1@Story1");
        // The parameter is stored in square feet, and × 0.09290304 (0.3048²) gives m², matching
        // AsTop 0.0009 at end I.
        Assert.Equal(0.0009, beam.get_Parameter(StructureParams.TopI.Guid).AsDouble() * 0.09290304, 6);

        // The slab forces are kept in the document with their one element; «forget» removes them.
        Assert.Single(ModelStore.LoadSlabs(doc).slabs.Elements);
        Assert.True(Edit(host, "{\"op\":\"etabs\",\"slabs\":\"forget\"}").Ok);
        Assert.Null(ModelStore.LoadSlabs(doc).slabs);
    }

    [Fact]
    public void A_link_that_does_not_answer_ends_in_a_plain_message()
    {
        var host = new RevitHost();

        // A pairing file from a link that has since stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The pairing file names the closed port.
        File.WriteAllText(EtabsSource.SettingsPath, JsonSerializer.Serialize(new { token = "gone", port }));

        var silent = Edit(host, "{\"op\":\"etabs\"}");
        // The refused connection ends in a single problem that starts with a plain sentence.
        Assert.StartsWith("ETABS did not answer.", Assert.Single(silent.Problems));
    }
}
