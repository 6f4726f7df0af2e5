/*
 * Tests the detailer and its rule helpers on a model built in code, with no Revit document.
 * Building makes the two-storey frame that RebarTests also imports. Grids turns its grid lines
 * into plan lines that reach past the building, and Detailer.Run takes the model, the rules and
 * the grids, and optionally slab forces. Further tests check lap lengths from LapCalc and
 * DetailingRules.Lap, looking up bar areas and weights, rounding lengths up and spacings down,
 * string settings that carry a flag, and the rules' JSON round trip.
 */
using System.Text.Json;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;
using VelneNex;
using Xunit;

namespace Torbelio.Tests;

public class StructureTests
{
    /// <summary>
    /// Two storeys on a 3 × 2 grid (5 m by 6 m bays) of 400 × 400 concrete columns, 300 × 500 beams between them,
    /// a 150 mm slab on each floor, and ETABS's design on every beam and column.
    /// </summary>
    internal static StructureModel Building()
    {
        var m = new StructureModel
        {
            Stories = { new Story { Name = "Story1", Elevation = 3.2 }, new Story { Name = "Story2", Elevation = 6.4 } },
            Materials =
            {
                new Material { Name = "C25", Kind = Material.Concrete, Fc = 25 },
                new Material { Name = "AIII", Kind = Material.Rebar, Fy = 400 },
            },
            Sections =
            {
                new FrameSection { Name = "C40", Material = "C25", Shape = "rect", Depth = 0.4, Width = 0.4,
                    Concrete = new ConcreteRebar { Role = "Column", LongMaterial = "AIII", ToBeDesigned = true } },
                new FrameSection { Name = "B3050", Material = "C25", Shape = "rect", Depth = 0.5, Width = 0.3,
                    Concrete = new ConcreteRebar { Role = "Beam", LongMaterial = "AIII" } },
            },
            AreaProperties = { new AreaProperty { Name = "S15", Kind = "slab", Material = "C25", Thickness = 0.15 } },
            Design = new DesignResults(),
        };
        double[] xs = { 0, 5, 10 }, ys = { 0, 6 };
        m.Grids.AddRange(xs.Select((x, i) => new GridLine { Label = ((char)('A' + i)).ToString(), Axis = "X", Ordinate = x }));
        m.Grids.AddRange(ys.Select((y, i) => new GridLine { Label = (i + 1).ToString(), Axis = "Y", Ordinate = y }));
        // n numbers columns, beams and panels in one sequence across both storeys, so every label
        // is unique. Storey 1 takes C1–C6, B7–B13 and F14–F15; storey 2 takes C16–C21, B22–B28 and
        // F29–F30.
        int n = 0;
        // below holds the previous storey's elevation, 0 for the first, so the columns run 0–3.2
        // and then 3.2–6.4.
        double below = 0;
        foreach (var story in m.Stories)
        {
            double z = story.Elevation;
            foreach (var x in xs)
                foreach (var y in ys)
                {
                    var c = Add(m, "C" + ++n, story.Name, Member.Column, "C40", new Point3(x, y, below), new Point3(x, y, z));
                    m.Design.Columns.Add(new ColumnDesign { Key = c.Key, Option = "design", As = 0.0024, AvMajor = 0.0004, AvMinor = 0.0003 });
                }
            // Two 5 m bays run along each Y ordinate, then one 6 m beam stands on each X ordinate:
            // seven beams per storey.
            var beams = new List<(Point3 I, Point3 J)>();
            foreach (var y in ys)
                for (int i = 0; i + 1 < xs.Length; i++) beams.Add((new Point3(xs[i], y, z), new Point3(xs[i + 1], y, z)));
            foreach (var x in xs) beams.Add((new Point3(x, 0, z), new Point3(x, 6, z)));
            foreach (var (i, j) in beams)
            {
                var b = Add(m, "B" + ++n, story.Name, Member.Beam, "B3050", i, j);
                b.Cardinal = 8;
                double l = b.Length();
                var design = new BeamDesign { Key = b.Key };
                // Each beam gets five stations, at 0, ¼, ½, ¾ and its full length. The ends carry
                // more top steel than the middle, 0.0012 against 0.0003, and less bottom steel,
                // 0.0004 against 0.0008.
                foreach (var t in new[] { 0, 0.25, 0.5, 0.75, 1 })
                {
                    bool end = t == 0 || t == 1;
                    design.Stations.Add(new BeamStation { X = t * l, AsTop = end ? 0.0012 : 0.0003, AsBottom = end ? 0.0004 : 0.0008,
                        Avs = end ? 0.0009 : 0.0004 });
                }
                m.Design.Beams.Add(design);
            }
            // One floor panel per X bay, 5 × 6 m each. The key joins the label and the storey with
            // @.
            for (int i = 0; i + 1 < xs.Length; i++)
                m.Areas.Add(new Panel { Key = "F" + ++n + "@" + story.Name, Label = "F" + n, Story = story.Name, Kind = Panel.Floor, Property = "S15",
                    Points = { new Point3(xs[i], 0, z), new Point3(xs[i + 1], 0, z), new Point3(xs[i + 1], 6, z), new Point3(xs[i], 6, z) } });
            below = z;
        }
        return m;
    }

    private static Member Add(StructureModel m, string label, string story, string kind, string section, Point3 i, Point3 j)
    {
        // The member is added to the model and returned, so the caller can attach design results
        // under its key.
        var member = new Member { Key = Member.MakeKey(label, story), Label = label, Story = story, Kind = kind, Section = section, I = i, J = j };
        m.Members.Add(member);
        return member;
    }

    /// <summary>
    /// An X grid becomes a line at its x from y −1 to 7, and a Y grid a line at its y from x −1 to
    /// 11, each running 1 m past the 10 × 6 plan.
    /// </summary>
    private static List<PlanGrid> Grids(StructureModel m) => m.Grids.Select(g => g.Axis == "X"
        ? new PlanGrid { Label = g.Label, A = new Point3(g.Ordinate, -1, 0), B = new Point3(g.Ordinate, 7, 0) }
        : new PlanGrid { Label = g.Label, A = new Point3(-1, g.Ordinate, 0), B = new Point3(11, g.Ordinate, 0) }).ToList();

    [Fact]
    public void Details_a_small_building()
    {
        var model = Building();
        var detail = Detailer.Run(model, new DetailingRules(), grids: Grids(model));

        // Five lines a floor: the two X lines chain their two bays, the three Y lines are one bay each.
        Assert.Equal(10, detail.Beams.Count);
        Assert.All(detail.Beams, b => Assert.StartsWith("B", b.Mark));
        Assert.All(detail.Beams, b => Assert.Equal("B" + b.Number, b.Mark));
        var x = detail.Beams.First(b => b.Direction == "X");
        Assert.Equal(new[] { "column", "column", "column" }, x.Supports.Select(s => s.Kind));
        // 1/A names grid 1 (y 0) and then grid A (x 0), so this first X line is the one on y 0.
        Assert.Equal("1/A", x.Supports[0].Grid);
        Assert.Equal(2, x.Spans.Count);
        Assert.Equal(4.6, x.Spans[0].Clear, 6);                  // 5 m less half a 400 column at each end
        Assert.Contains(x.Bars, r => r.Face == "top" && r.Role == "continuous" && r.Count >= 2);
        Assert.Contains(x.Bars, r => r.Face == "top" && r.Role == "extra");   // the supports need more than the middle
        Assert.Contains(x.Bars, r => r.Face == "bottom" && r.Role == "continuous");
        Assert.Contains(x.Stirrups, z => z.Kind == "end");
        Assert.Contains(x.Stirrups, z => z.Kind == "middle");
        Assert.All(x.Stirrups, z => Assert.True(z.Spacing > 0 && z.Count > 0));
        // The storeys are alike, so the second floor's lines carry the first floor's marks.
        Assert.Equal(5, detail.Beams.Select(b => b.Mark).Distinct().Count());

        // Six column stacks, one per grid point, each with one segment per storey.
        Assert.Equal(6, detail.Columns.Count);
        Assert.All(detail.Columns, c => Assert.Equal(2, c.Segments.Count));
        Assert.All(detail.Columns, c => Assert.Contains(c.Bars, r => r.Role == "starter"));
        Assert.All(detail.Columns, c => Assert.True(c.Segments[0].TotalBars >= 4 && c.Segments[0].SteelArea >= 0.0024 - 1e-9));
        Assert.NotEmpty(detail.ColumnTypes);
        // Column types group the stacks, and their counts must add back up to six.
        Assert.Equal(6, detail.ColumnTypes.Sum(t => t.Count));
        Assert.All(detail.Columns, c => Assert.StartsWith("C", c.Mark));

        Assert.Equal(2, detail.Slabs.Count);
        // Each floor's two 30 m² panels make one 60 m² slab.
        Assert.All(detail.Slabs, s => Assert.Equal(60, s.Area, 6));

        // The schedule lists its groups in the order beams, columns, slabs, and every entry must
        // have positive weight.
        Assert.Equal(new[] { "beams", "columns", "slabs" }, detail.Schedule.Select(p => p.Group).Distinct());
        Assert.All(detail.Schedule, p => Assert.True(p.Weight > 0));
        Assert.All(detail.Beams.SelectMany(b => b.Bars), r => Assert.False(string.IsNullOrEmpty(r.Pos)));

        var report = DetailText.Report(detail);
        Assert.StartsWith("10 beam lines, 6 column stacks in " + detail.ColumnTypes.Count + " types, 2 slab meshes", report);
        Assert.Contains(x.Mark + "  300x500", report);
        Assert.Contains(detail.ColumnTypes[0].Mark + " ×", report);
        // 150 is the S15 slab's 0.15 m thickness in millimetres.
        Assert.Contains("S1  slab 150", report);
    }

    /// <summary>
    /// One slab element at (2.5, 3) on the +3.20 floor, with moments of 1 under DCon2, must give
    /// exactly one S1 check note ending «enough». The report must hold no «was not enough».
    /// </summary>
    [Fact]
    public void A_slab_mesh_that_carries_the_slab_model_s_moments_is_said_to_be_enough()
    {
        var model = Building();
        var slabs = new SlabForces { Combos = { "DCon2" }, Elements = { new SlabElement { X = 2.5, Y = 3, Z = 3.2, Size = 1, M11Max = 1, M22Max = 1 } } };
        var detail = Detailer.Run(model, new DetailingRules(), grids: Grids(model), slabs: slabs);
        var note = Assert.Single(detail.Notes, n => n.StartsWith("S1 at +3.20 checked with"));
        Assert.EndsWith("cm²/m — enough.", note);
        Assert.DoesNotContain("was not enough", DetailText.Report(detail));
    }

    /// <summary>
    /// Fills the first bay at +3.20 with 30 one-metre elements at half-metre centres (x 0.5–4.5, y
    /// 0.5–5.5), each with moments of 17 both ways, which raises the mesh to Ø12@200. It then adds
    /// one small element with M22Max 112. The S1 check note must name Ø12@200 and say it was not
    /// enough, and another note must count that one element as beyond what a 150 mm slab can carry.
    /// </summary>
    [Fact]
    public void A_mesh_raised_to_a_thicker_bar_is_checked_again_at_the_depth_it_leaves()
    {
        var model = Building();
        var slabs = new SlabForces { Combos = { "DCon2" } };
        for (double x = 0.5; x < 5; x++)
            for (double y = 0.5; y < 6; y++)
                slabs.Elements.Add(new SlabElement { X = x, Y = y, Z = 3.2, Size = 1, M11Max = 17, M22Max = 17 });
        // the Ø10 mesh leaves this one enough depth; the Ø12 it is raised to does not
        slabs.Elements.Add(new SlabElement { X = 2.5, Y = 3, Z = 3.2, Size = 0.05, M22Max = 112 });
        var detail = Detailer.Run(model, new DetailingRules(), grids: Grids(model), slabs: slabs);
        Assert.Contains(detail.Notes, n => n.StartsWith("S1 at +3.20 checked with") && n.Contains("Ø12@200 top & bottom gives") && n.Contains("was not enough"));
        Assert.Contains(detail.Notes, n => n.StartsWith("S1: 1 element(s) of the slab model have more moment than a 150 mm slab can carry"));
    }

    [Theory]
    // f'c 25, fy 400: l_d = fy / (1.1 √f'c) · ψs / 1.5 · d_b, top bars × 1.3, laps × 1.3, all up to 50 mm.
    [InlineData(20, 1.00, 1.30, 1.30, 1.65, 0.30, 0.25)]
    [InlineData(12, 0.50, 0.65, 0.65, 0.80, 0.15, 0.15)]
    public void Lap_lengths_follow_the_code(int size, double anchorBottom, double anchorTop, double lapBottom, double lapTop, double ldh, double hook)
    {
        // Giving a single size makes Table return one row, and Single fails otherwise. For 20 mm,
        // 400 / (1.1 · 5) · 0.020 / 1.5 ≈ 0.97, rounded up to 1.00. Times 1.3 gives ≈ 1.26,
        // rounded to 1.30, and times 1.69 gives ≈ 1.64, rounded to 1.65.
        var row = LapCalc.Table(new DetailingRules { Sizes = new() { size } }, 25, 400).Single();
        Assert.Equal(size, row.Size);
        Assert.Equal(anchorBottom, row.AnchorBottom, 6);
        Assert.Equal(anchorTop, row.AnchorTop, 6);
        Assert.Equal(lapBottom, row.LapBottom, 6);
        Assert.Equal(lapTop, row.LapTop, 6);
        // A column lap must equal the bottom-bar lap.
        Assert.Equal(lapBottom, row.ColumnLap, 6);
        Assert.Equal(ldh, row.Ldh, 6);
        Assert.Equal(hook, row.Hook, 6);
    }

    /// <summary>The table's line for one size, as LapCalc works it out.</summary>
    private static LapRow Calc(DetailingRules r, int size, double fc, double fy)
        => LapCalc.Table(new DetailingRules { Sizes = new() { size }, Fc = r.Fc, Fy = r.Fy }, fc, fy)[0];

    [Fact]
    public void Laps_come_from_the_table_or_the_member_as_the_mode_says()
    {
        // Lap takes the diameter in metres and the table uses millimetres, so 0.020 finds the row
        // for 20, while 0.016 finds none.
        var rules = new DetailingRules { Laps = new() { new LapRow { Size = 20, AnchorBottom = 0.9, AnchorTop = 1.2, LapBottom = 1.1, LapTop = 1.5 } } };
        Assert.Equal(1.5, rules.Lap(0.020, 40, 500, true).LapTop);           // custom: the table, whatever the member
        Assert.Equal(1.1, rules.Lap(0.020, 40, 500, false).LapTop);          // a top bar with little concrete below laps as a bottom one
        Assert.Equal(Calc(rules, 16, 0, 0).LapBottom, rules.Lap(0.016, 40, 500, true).LapBottom);   // no line: the rules' own f'c, fy

        // In automatic mode the table is ignored, and the lap is worked out from the f'c and fy
        // passed in, 40 and 500 here.
        rules.LapMode = "automatic";
        Assert.Equal(Calc(rules, 20, 40, 500).LapTop, rules.Lap(0.020, 40, 500, true).LapTop);
        Assert.True(rules.Lap(0.020, 40, 500, true).LapTop < rules.Lap(0.020, 20, 500, true).LapTop);   // stronger concrete, shorter laps
    }

    [Fact]
    public void Bar_areas_and_weights()
    {
        // For 0.020, π × 0.010² = 3.1416e-4 m². The weights are kg per metre for steel, 0.617 for
        // 10 mm and 2.466 for 20 mm.
        Assert.Equal(3.1416e-4, Bars.Area(0.020), 8);
        Assert.Equal(0.617, Bars.Weight(0.010), 3);
        Assert.Equal(2.466, Bars.Weight(0.020), 3);
        var rules = new DetailingRules();
        Assert.Equal(Bars.Area(0.016), rules.Area(0.016), 12);
        rules.BarTable = new() { new BarSize { Size = 16, Area = 2.0e-4, Weight = 1.6 } };
        Assert.Equal(2.0e-4, rules.Area(0.016));                                // the rules' table first
        Assert.Equal(1.6, rules.Weight(0.016));
        Assert.Equal(Bars.Weight(0.018), rules.Weight(0.018));                  // a size it lacks is worked out
    }

    [Theory]
    [InlineData(1.2, 0.05, 1.2, 1.2)]
    [InlineData(1.201, 0.05, 1.25, 1.2)]
    [InlineData(0.137, 0, 0.137, 0.137)]
    public void Lengths_round_up_and_spacings_down(double value, double step, double up, double down)
    {
        // Up goes to the next multiple of step and Down to the one below: 1.2 is already a
        // multiple and stays, while 1.201 goes up to 1.25 and down to 1.2. A zero step leaves the
        // value as it is.
        Assert.Equal(up, Bars.Up(value, step));
        Assert.Equal(down, Bars.Down(value, step));
    }

    [Theory]
    [InlineData("Ductility", "special", "Special")]
    [InlineData("LapMode", "automatic", "AutomaticLaps")]
    [InlineData("CutOff", "approximate", "ApproximateCutOff")]
    [InlineData("BeamStirrupMode", "custom", "CustomStirrups")]
    public void A_paired_setting_is_one_setting(string name, string on, string flag)
    {
        // Each string setting has a boolean flag. Setting the string to its on value turns the
        // flag on. The flag is not written to JSON under its camelCase name, yet reading the JSON
        // back turns it on again from the string.
        var rules = new DetailingRules();
        bool Flag(DetailingRules r) => (bool)typeof(DetailingRules).GetProperty(flag)!.GetValue(r)!;
        Assert.False(Flag(rules));
        typeof(DetailingRules).GetProperty(name)!.SetValue(rules, on);
        Assert.True(Flag(rules));

        var json = JsonSerializer.Serialize(rules, Wire.Options);
        Assert.DoesNotContain("\"" + JsonNamingPolicy.CamelCase.ConvertName(flag) + "\":", json);
        Assert.True(Flag(JsonSerializer.Deserialize<DetailingRules>(json, Wire.Options)!));
    }

    [Fact]
    public void Rules_round_trip_through_json()
    {
        var rules = new DetailingRules { BeamCover = 0.035, Fc = 30, Ductility = "special", Sizes = new() { 12, 16, 20 }, SideBarCode = "aba",
            Lozenges = new() { "3x3" }, TieStyles = new() { new TieStyle { Bars = 4, Style = "open" } },
            StirrupSteps = new() { new StirrupStep { Way = "size", On = true } } };
        // With f'c and fy of 0, Table uses the rules' own values and makes one row per size, so
        // three rows.
        rules.Laps = LapCalc.Table(rules, 0, 0);
        var json = JsonSerializer.Serialize(rules, Wire.Options);
        Assert.Contains("\"beamCover\":0.035", json);
        // The key is renamed to PascalCase before reading, and BeamCover still comes back as
        // 0.035, so reading ignores the case of names. Serializing the copy must give the same
        // text.
        var back = JsonSerializer.Deserialize<DetailingRules>(json.Replace("\"beamCover\"", "\"BeamCover\""), Wire.Options)!;
        Assert.Equal(json, JsonSerializer.Serialize(back, Wire.Options));
        Assert.Equal(0.035, back.BeamCover);
        Assert.Equal(3, back.Laps.Count);
    }
}
