/*
 * Drives EditRunner and QueryRunner the way the link does. Each JSON body goes through
 * Wire.Options into an EditRequest or QueryRequest, and a fresh runner runs it against the host's
 * UIApplication. The test then reads the reply and inspects the document with element collectors.
 * Most tests start from Box, so «Level 1», the W marks and the 12 × 5 m footprint come from there.
 * Edits are checked for running as one undo group, for rolling back on a failing op or a dry run,
 * and for asking before large deletes.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using VelneNex;
using Xunit;

namespace Torbelio.Tests;

/// <summary>The bridge's runners on a new stand-in project, called as the link calls them once Revit runs its work.</summary>
public sealed class BridgeRunnerTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own host and
    /// document.
    /// </summary>
    private readonly RevitHost _host = new();
    /// <summary>
    /// One Link serves every Edit and Query in a test; its Said event is what the undo-group test
    /// listens on.
    /// </summary>
    private readonly Link _link = new(new App());

    private Document Doc => _host.Document;

    /// <summary>
    /// A new EditRunner is built for each call, so only the host's document and the shared link
    /// carry over from one edit to the next.
    /// </summary>
    private EditReply Edit(string json) =>
        new EditRunner(_host.UIApplication, _link).Run(JsonSerializer.Deserialize<EditRequest>(json, Wire.Options));

    private QueryReply Query(string json) =>
        new QueryRunner(_host.UIApplication, _link).Run(JsonSerializer.Deserialize<QueryRequest>(json, Wire.Options));

    /// <summary>
    /// Element types are filtered out, so counts here are placed instances only, such as the 4
    /// walls of Box.
    /// </summary>
    private List<Element> Of(BuiltInCategory category) =>
        new FilteredElementCollector(Doc).OfCategory(category).WhereElementIsNotElementType().ToList();

    /// <summary>
    /// Counts by .NET class rather than by category, with no type filter; this suits Level, Grid,
    /// ViewSheet and ViewSchedule.
    /// </summary>
    private int Count<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).GetElementCount();

    /// <summary>Four walls round a 12 × 5 m box on Level 1, marked W1 … W4.</summary>
    private void Box()
    {
        // «made»:1 selects what op 1 of this same edit created, so the numbering reaches exactly
        // the four new walls.
        var reply = Edit("""
            {"ops":[{"op":"walls","rect":[0,0,12,5],"level":"Level 1","height":3},
                    {"op":"number","select":{"made":1},"prefix":"W","digits":1}]}
            """);
        Assert.True(reply.Ok, string.Join(" / ", reply.Problems));
    }

    [Fact]
    public void Snapshot_has_the_levels_the_elements_and_the_selection()
    {
        Box();
        var walls = Of(BuiltInCategory.OST_Walls);
        // Two of the four walls are selected, so the snapshot's selection has a count of 2 and a
        // single category.
        _host.UIApplication.ActiveUIDocument.Selection.SetElementIds(walls.Take(2).Select(w => w.Id).ToList());

        var snap = Reader.Snapshot(_host.UIApplication, _link);

        var levels = (List<Dictionary<string, object>>)snap["levels"];
        Assert.Equal(["Level 1", "Level 2"], levels.Select(l => (string)l["name"]));
        Assert.Equal(3.048, (double)levels[1]["elevation"], 3);
        var selection = (Dictionary<string, object>)snap["selection"];
        Assert.Equal(2, selection["count"]);
        Assert.Equal("Walls", ((List<Dictionary<string, object>>)selection["categories"]).Single()["name"]);
        var categories = (List<Dictionary<string, object>>)snap["categories"];
        // The snapshot's category totals count the whole model, so all four walls appear here
        // although only two are selected.
        Assert.Equal(4, categories.Single(c => (string)c["name"] == "Walls")["count"]);
    }

    [Fact]
    public void A_table_takes_a_category_a_level_and_a_where()
    {
        Box();
        var reply = Query("""
            {"select":{"category":"walls","level":"Level 1","where":{"param":"Mark","op":"=","value":"W2"}},"fields":["Mark","level"]}
            """);

        // The runner puts «id» ahead of the requested fields, which is why the row is compared
        // after Skip(1).
        Assert.Equal(["id", "Mark", "level"], reply.Columns);
        var row = Assert.Single(reply.Rows);
        Assert.Equal(["W2", "Level 1"], row.Skip(1));
        Assert.Empty(reply.Notes);

        // a Yes/No parameter against the number 0, and pinned ids that name a type too: only the instances
        var walls = Of(BuiltInCategory.OST_Walls);
        Assert.Equal(4, Query("""{"select":{"category":"walls","where":{"param":"Structural","op":"=","value":0}}}""").Count);
        // The $$$ raw string needs three braces to interpolate, which leaves the JSON's single
        // braces literal. The two ids are the first wall's own and its type's, and the one row
        // that comes back holds the wall's id.
        var pinned = Query($$$"""{"select":{"ids":[{{{walls[0].Id.Value}}},{{{walls[0].GetTypeId().Value}}}]}}""");
        Assert.Equal(walls[0].Id.Value, Assert.Single(pinned.Rows)[0]);
    }

    [Fact]
    public void A_table_groups_and_a_list_answers_by_name()
    {
        Box();
        // Grouping by type with a sum of Length gives one row per wall type; the row starts with
        // the type name and its count, 4 for Box.
        var grouped = Query("""{"select":{"category":"Walls"},"groupBy":"type","sum":["Length"]}""");
        Assert.Equal(["Generic - 200mm", 4], grouped.Rows[0].Take(2));

        var levels = Query("""{"list":"levels"}""");
        Assert.Equal(["Level 1", "Level 2"], levels.Rows.Select(r => r[0]));
    }

    [Theory]
    [InlineData("""{"select":{"category":"Wndoes"}}""", "«Windows»")]
    [InlineData("""{"select":{"category":"Walls"},"fields":["Comentz"]}""", "«Comments»")]
    [InlineData("""{"select":{"category":"Walls","level":"Levle 9"}}""", "Level 1, Level 2")]
    [InlineData("""{"list":"params"}""", "Walls")]
    public void A_misspelt_name_is_answered_with_the_real_ones(string query, string named)
    {
        Box();
        // Each misspelt name yields exactly one note offering the real names; for a level it lists
        // the levels the project has.
        var reply = Query(query);
        Assert.Contains(named, Assert.Single(reply.Notes));
    }

    [Fact]
    public void Place_puts_a_door_and_a_window_in_the_walls_and_a_desk_on_the_level()
    {
        Box();
        // Coordinates are metres in plan. The door at (2, 0) falls on the wall along y = 0 and the
        // window at (6, 5) on the wall along y = 5. The desk at (6, 2.5) sits at the box's centre,
        // away from any wall.
        var reply = Edit("""
            {"ops":[{"op":"place","category":"doors","at":[2,0],"level":"Level 1"},
                    {"op":"place","category":"windows","at":[6,5],"level":"Level 1","sill":1.2},
                    {"op":"place","category":"furniture","at":[6,2.5],"level":"Level 1","rotation":90}]}
            """);

        Assert.True(reply.Ok, string.Join(" / ", reply.Problems));
        // Log holds one line per op in order, so Log[0] is the door and Log[2] the desk.
        Assert.EndsWith("on «Level 1», hosted in walls", reply.Log[0]);
        Assert.IsType<Wall>(((FamilyInstance)Assert.Single(Of(BuiltInCategory.OST_Doors))).Host);
        // Geo.M turns the sill parameter's internal value back into metres, so it compares with
        // the 1.2 sent, to six places.
        Assert.Equal(1.2, Geo.M(Assert.Single(Of(BuiltInCategory.OST_Windows)).get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble()), 6);
        Assert.EndsWith("rotated 90°", reply.Log[2]);
        Assert.Single(Query("""{"select":{"category":"doors"}}""").Rows);
    }

    [Fact]
    public void A_room_in_the_box_says_its_area()
    {
        Box();
        var reply = Edit("""{"ops":[{"op":"rooms","level":"Level 1","at":[[6,2.5]],"name":"Hall","number":"1"}]}""");

        Assert.True(reply.Ok, string.Join(" / ", reply.Problems));
        // The one log line carries the op number, the level, the room's name and number, and its
        // area: 12 × 5 = 60.00 m².
        Assert.Equal("1. rooms: 1 room on «Level 1»: «Hall 1» 1 60.00 m²", Assert.Single(reply.Log));
    }

    [Fact]
    public void An_edit_of_many_ops_is_one_group_named_for_undo()
    {
        var said = new List<string>();
        // Said fires with the undo group's name; collecting it shows the eleven ops were announced
        // once, as one group.
        _link.Said += said.Add;
        // Grids: x spacings of 6 and 6 give three grids at 0, 6 and 12 m, and y gives two at 0 and
        // 5 m, so 5 in all. Columns: 3 × 2 = 6 at the crossings. Beams: 3 one-bay beams on the x
        // grids plus 2 × 2 on the y grids make 7. «made»:3 and «made»:4 pick the walls and the
        // floor.
        var reply = Edit("""
            {"label":"A frame","ops":[
              {"op":"levels","count":1,"height":3.5},
              {"op":"grids","x":[6,6],"y":[5]},
              {"op":"walls","rect":[0,0,12,5],"level":"Level 1","height":3},
              {"op":"floor","rect":[0,0,12,5],"level":"Level 2"},
              {"op":"columns","grid":true,"base":"Level 1","top":"Level 2"},
              {"op":"beams","grid":true,"level":"Level 2"},
              {"op":"set","select":{"made":3},"param":"Comments","value":"outer"},
              {"op":"move","select":{"made":4},"by":[0,0,0.1]},
              {"op":"rename","select":{"made":1,"category":"Levels"},"name":"Roof"},
              {"op":"sheet","number":"S-101","name":"Plans","views":["Level 1"]},
              {"op":"schedule","category":"Walls","fields":["Type","Length"]}]}
            """);

        Assert.True(reply.Ok, string.Join(" / ", reply.Problems));
        Assert.Equal(11, reply.Applied);
        Assert.Equal("Torbelio: A frame", reply.Undo);
        Assert.Equal(["Torbelio: A frame"], said);
        // Only the numbered op lines start with a digit, one per op, so there are 11 of them.
        Assert.Equal(11, reply.Log.Count(l => char.IsDigit(l[0])));
        // Ordered by elevation, the new level comes last, so the rename reached the level that op
        // 1 added.
        Assert.Equal(["Level 1", "Level 2", "Roof"], new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).Select(l => l.Name));
        Assert.Equal(5, Count<Grid>());
        Assert.All(Of(BuiltInCategory.OST_Walls), w => Assert.Equal("outer", w.LookupParameter("Comments").AsString()));
        Assert.Equal(6, Of(BuiltInCategory.OST_StructuralColumns).Count);
        Assert.Equal(7, Of(BuiltInCategory.OST_StructuralFraming).Count);
        Assert.Single(Of(BuiltInCategory.OST_Floors));
        Assert.Equal(1, Count<ViewSheet>());
        Assert.Equal(1, Count<ViewSchedule>());

        // an L's two inner walls face out of it too, though the middle of its corners lies outside it
        var l = Edit("""{"ops":[{"op":"walls","path":[[0,0],[10,0],[10,4],[4,4],[4,10],[0,10]],"closed":true,"level":"Level 2"}]}""");
        Assert.All(l.Created.Select(id => (Wall)Doc.GetElement(new ElementId(id))), w =>
        {
            var p = ((LocationCurve)w.Location).Curve.Evaluate(0.5, true) + w.Orientation;   // a foot out of its exterior face
            // The L is the union of 0–4 × 0–10 m and 0–10 × 0–4 m. The point a foot beyond each
            // wall's exterior face must lie strictly inside neither, so every wall faces away from
            // the L, including the inner ones at x = 4 and y = 4.
            Assert.False(p.X > 0 && p.Y > 0 && (p.X < Geo.Ft(4) && p.Y < Geo.Ft(10) || p.X < Geo.Ft(10) && p.Y < Geo.Ft(4)));
        });
    }

    [Fact]
    public void A_failing_third_op_takes_back_the_first_two()
    {
        var reply = Edit("""
            {"ops":[{"op":"levels","count":1,"height":3.5},
                    {"op":"grids","x":[6,6]},
                    {"op":"walls","rect":[0,0,12,5],"type":"Curtain Wall 9"}]}
            """);

        Assert.False(reply.Ok);
        Assert.StartsWith("op 3 (walls): no Walls type is called «Curtain Wall 9»", Assert.Single(reply.Problems));
        // The two ops that had already run are reported as rolled back, and nothing is listed as
        // created.
        Assert.Equal(2, reply.RolledBack.Count);
        Assert.Empty(reply.Created);
        // Only the project's two levels and no grids remain, so op 1's level and op 2's grids were
        // undone with the failure.
        Assert.Equal(2, Count<Level>());
        Assert.Equal(0, Count<Grid>());
    }

    [Fact]
    public void A_dry_run_changes_nothing()
    {
        var reply = Edit("""
            {"dryRun":true,"ops":[{"op":"grids","x":[6],"y":[5]},{"op":"walls","rect":[0,0,6,5]}]}
            """);

        Assert.True(reply.Ok, string.Join(" / ", reply.Problems));
        // A dry run commits nothing, so there is no undo name.
        Assert.Null(reply.Undo);
        Assert.Contains("(dry run — all of this was rolled back; nothing in the model changed)", reply.Log);
        Assert.Equal(0, Count<Grid>());
        Assert.Empty(Of(BuiltInCategory.OST_Walls));
    }

    [Fact]
    public void Deleting_past_the_cap_asks_first()
    {
        // 27 points 1 m apart on y = 0 give 26 one-metre walls, enough to pass the delete cap.
        var reply = Edit("""{"ops":[{"op":"walls","path":[[0,0],[1,0],[2,0],[3,0],[4,0],[5,0],[6,0],[7,0],[8,0],[9,0],[10,0],[11,0],[12,0],[13,0],[14,0],[15,0],[16,0],[17,0],[18,0],[19,0],[20,0],[21,0],[22,0],[23,0],[24,0],[25,0],[26,0]]}]}""");
        Assert.True(reply.Ok, string.Join(" / ", reply.Problems));
        Assert.Equal(26, Of(BuiltInCategory.OST_Walls).Count);

        var asked = Edit("""{"ops":[{"op":"delete","select":{"category":"Walls"}}]}""");
        // Past the cap the op does not run: the reply is not Ok, its Confirm names the count and
        // category, and all 26 walls remain.
        Assert.False(asked.Ok);
        Assert.StartsWith("Deleting 26 Walls", asked.Confirm);
        Assert.Equal(26, Of(BuiltInCategory.OST_Walls).Count);

        var done = Edit("""{"ops":[{"op":"delete","select":{"category":"Walls"},"confirm":true}]}""");
        Assert.True(done.Ok);
        Assert.Equal(26, done.Deleted);
        Assert.Empty(Of(BuiltInCategory.OST_Walls));
    }

    [Theory]
    [InlineData("""{"ops":[{"op":"walls","rect":[0,0,1,1],"heigth":3}]}""", "op 1 (walls): there is no field «heigth» — did you mean «height»?")]
    [InlineData("""{"ops":[{"op":"set","select":{"made":1},"param":"Mark","value":"x"}]}""", "op 1 (set): «made» 1 points at no elements")]
    [InlineData("""{"ops":[{"op":"rename","select":{"category":"Walls","wher":{}},"name":"x"}]}""", "op 1 (rename): «select»: a selection has no «wher» — did you mean «where»?")]
    [InlineData("""{"ops":[{"op":"rename","select":{"category":"Walls","where":{"param":"Mark","op":"like","value":"W"}},"name":"x"}]}""", "op 1 (rename): «select»: «where»: «op» is one of")]
    public void An_op_written_wrong_is_refused_by_name(string json, string start)
    {
        // Each problem starts with the op's place and kind, then names the field or value at
        // fault, with a near name suggested where there is one.
        var reply = Edit(json);
        Assert.False(reply.Ok);
        Assert.StartsWith(start, Assert.Single(reply.Problems));
    }

    [Theory]
    [InlineData("""{"ops":[{"op":"wals","rect":[0,0,1,1]}]}""", "op 1: there is no op «wals» — did you mean «walls»?")]
    [InlineData("""{"ops":{"op":"walls"}}""", "«ops» is a list of operations")]
    [InlineData("""{"ops":[{"rect":[0,0,1,1]}]}""", "op 1 is not an operation")]
    [InlineData("""{"dryRun":"yes","ops":[{"op":"walls","rect":[0,0,1,1]}]}""", "«dryRun» is true or false")]
    public void A_body_that_is_no_edit_is_refused_before_Revit_is_asked(string json, string start)
    {
        // These bodies fail inside JsonSerializer with Wire.Options, before any runner or
        // transaction exists, and the JsonException message is what is reported.
        var refused = Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<EditRequest>(json, Wire.Options));
        Assert.StartsWith(start, refused.Message);
    }
}
