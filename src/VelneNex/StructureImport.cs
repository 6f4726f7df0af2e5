/*
 * Builds Revit levels, grids, columns, beams, floors and walls from a structure model, placing
 * every model point through an alignment that maps it into project coordinates and converting
 * metres to feet on the way. Preview and Run both call Begin first, which sets the model, the
 * options, the alignment and the report. Preview then only counts and logs. Run creates levels
 * first, because every later step looks up levels in `_levels` and `_storyLevel`. It then runs the
 * optional element steps, which record each handled key in `_seen`; the cleanup steps come last.
 * Each element carries a hash of what it was made from, so a re-import can leave it alone, edit it
 * or replace it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Torbelio.Structure;
using Material = Autodesk.Revit.DB.Material;
using Panel = Torbelio.Structure.Panel;

namespace VelneNex;

/// <summary>
/// Puts an ETABS model into the open Revit project: the stories become levels, the grids become
/// grids, the rectangular concrete columns and beams become Revit columns and beams cut from a
/// rectangular concrete family (loaded from Revit's own library if the project has none), and the
/// level concrete slabs and plumb concrete walls become floors and walls.
/// </summary>
public sealed class StructureImport
{
    private readonly Document _doc;

    public StructureImport(Document doc)
    {
        _doc = doc;
    }

    /// <summary>
    /// What the project already has (its levels and grids, in metres), so that the model's
    /// stories and grids can be matched against them.
    /// </summary>
    public static OrderFrame Order(Document doc)
    {
        // Elevations are converted to metres and rounded to six decimals, so the alignment
        // compares like with like.
        var frame = new OrderFrame();
        foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
        {
            // True only when the parameter exists and reads 1; a level without the parameter
            // counts as not structural.
            var structural = level.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL)?.AsInteger() == 1;
            frame.Levels.Add(new OrderLevel { Name = level.Name, Elevation = Math.Round(Geo.M(level.Elevation), 6), Structural = structural });
        }

        foreach (var grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
        {
            // Only straight grids are listed; arc grids and other curves are left out of the
            // frame.
            if (grid.Curve is not Line line) continue;
            var p = line.GetEndPoint(0);
            var q = line.GetEndPoint(1);
            frame.Grids.Add(new OrderGrid { Label = grid.Name, X1 = Geo.M(p.X), Y1 = Geo.M(p.Y), X2 = Geo.M(q.X), Y2 = Geo.M(q.Y) });
        }

        return frame;
    }

    /// <summary>Describes what an import would do, without touching the project.</summary>
    public ImportReport Preview(StructureModel model, ImportOptions options)
    {
        // Begin fills the report with the alignment's stories, grids and conflicts; the flag then
        // marks the report as a preview.
        Begin(model, options);
        _report.Preview = true;
        Counts();
        return _report;
    }

    /// <summary>Imports the model. Runs on Revit's thread, inside one transaction.</summary>
    public ImportReport Run(StructureModel model, ImportOptions options)
    {
        // Begin must come first: every step below reads `_m`, `_o` and `_a`.
        Begin(model, options);
        // The shared parameters are made sure of before any element has its link and labels
        // written by Identify or StructureParams.Write.
        StructureParams.Ensure(_doc);

        // Read before anything is created, so this holds only elements from earlier imports;
        // Missing later compares its keys with `_seen`.
        _linked = StructureParams.Linked(_doc);
        // Levels runs first because columns, beams, slabs and walls all choose levels from
        // `_levels`, and LevelAtOrBelow throws on an empty list.
        Levels();
        Grids();
        if (_o.Columns) Columns();
        if (_o.Beams) Beams();
        if (_o.Floors) Floors();
        if (_o.Walls) Walls();
        // Runs after all element steps so that `_seen` holds every key handled in this run.
        Missing();
        Skipped();
        // Comes last so that the slabs and the framing it joins already exist; it reads the links
        // from the document again.
        JoinOrder();

        ModelStore.Save(_doc, _m, _o.Align);
        return _report;
    }

    /// <summary>
    /// One report per instance: Begin fills it but does not replace it.
    /// </summary>
    private ImportReport _report = new();
    /// <summary>
    /// Set by Begin; until then these hold null despite their non-null types.
    /// </summary>
    private StructureModel _m = null!;
    private ImportOptions _o = null!;
    private Alignment _a = null!;
    /// <summary>
    /// Written into every link as its source: the model's file, else its title, else "ETABS".
    /// </summary>
    private string _source = "";

    /// <summary>
    /// Story name to the level chosen for it, matched case-insensitively; filled by Levels and used
    /// by BeamLevel and Floors as a fallback.
    /// </summary>
    private readonly Dictionary<string, Level> _storyLevel = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The project's levels plus any made during this run, since NewLevel appends to it.
    /// </summary>
    private List<Level> _levels = [];
    /// <summary>
    /// Link keys handled in this run; a key is added before its element is attempted, so a member
    /// that fails is not later treated as gone.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    /// <summary>Links from previous imports, keyed «column|C1», «beam|B1», «wall|W1» or «floor|F1a+F1b».</summary>
    private Dictionary<string, Element> _linked = [];

    /// <summary>
    /// Types already chosen or made, keyed by category, width and depth in whole millimetres, and
    /// material.
    /// </summary>
    private readonly Dictionary<string, FamilySymbol> _symbols = new(StringComparer.Ordinal);
    /// <summary>
    /// Material ids by ETABS material name; an invalid id is cached too, so a failed lookup is not
    /// repeated.
    /// </summary>
    private readonly Dictionary<string, ElementId> _materials = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Categories for which a library load was already attempted, so a failed load is not retried
    /// for every member.
    /// </summary>
    private readonly HashSet<BuiltInCategory> _loadTried = [];

    private void Begin(StructureModel model, ImportOptions options)
    {
        // A null model is refused with an ArgError; null options fall back to defaults.
        _m = model ?? throw new ArgError("There is no structure to import.");
        _o = options ?? new ImportOptions();
        _source = model.Source?.File ?? model.Source?.Title ?? "ETABS";

        // The source line says "live" for a model read from the running program and mentions
        // design results only when the design has at least one beam or column.
        _report.Source = $"From {model.Source?.Program ?? "ETABS"} {model.Source?.Version} — "
            + $"{Path.GetFileName(model.Source?.File ?? model.Source?.Title ?? "")}"
            + (model.Source?.Kind == "live" ? " (read from the running program" + (model.Design != null && model.Design.Beams.Count + model.Design.Columns.Count > 0 ? ", with its concrete design)" : ", no design results)") : " (read from its text file — no design results)");

        // The alignment matches the model's stories and grids against what the project already
        // has.
        _a = Alignment.Compute(model, Order(_doc), _o.Align);
        _report.Stories = _a.Stories;
        _report.Grids = _a.Grids;
        _report.Conflicts = _a.Conflicts;

        // Problems from reading the model and from its design are carried into the report with a
        // prefix naming where they came from.
        foreach (var problem in model.Problems) _report.Warnings.Add("ETABS: " + problem);
        if (model.Design != null)
            foreach (var problem in model.Design.Problems) _report.Warnings.Add("design: " + problem);
    }

    private void Counts()
    {
        // A member counts as concrete when the material of its section is concrete; the rest are
        // reported as steel or other.
        int total = _m.Members.Count, concrete = _m.Members.Count(IsConcrete);
        int columns = _m.Members.Count(x => IsConcrete(x) && x.Kind == "column");
        int beams = _m.Members.Count(x => IsConcrete(x) && x.Kind == "beam");
        int slabs = _m.Areas.Count(a => a.Kind == "floor" && !a.Opening && _m.IsConcreteSlab(_m.FindAreaProperty(a.Property)));
        int decks = _m.Areas.Count(a => a.Kind == "floor" && !a.Opening && string.Equals(_m.FindAreaProperty(a.Property)?.Kind, "deck", StringComparison.OrdinalIgnoreCase));
        // Walls here need a concrete slab property and a plumb shape, while the sloped count needs
        // only a concrete property.
        int walls = _m.Areas.Count(a => a.Kind == "wall" && _m.IsConcreteSlab(_m.FindAreaProperty(a.Property)) && Upright(a));
        int oddWalls = _m.Areas.Count(a => a.Kind == "wall" && _m.IsConcrete(_m.FindAreaProperty(a.Property)) && !Upright(a));

        _report.Log.Add($"ETABS has {columns} concrete columns, {beams} concrete beams, {slabs} slab panels and {walls} walls"
            + (total - concrete > 0 ? $"; {total - concrete} steel or other members are not imported yet." : "."));
        if (decks + oddWalls > 0)
            _report.Log.Add($"Left out: " + (decks > 0 ? $"{decks} steel-deck panel(s) (steel work)" : "") + (decks > 0 && oddWalls > 0 ? " and " : "") + (oddWalls > 0 ? $"{oddWalls} sloped wall panel(s) — a stair flight or a ramp; sloped slabs are not made yet" : "") + ".");
        // May insert warnings at the head of the list about missing column or beam families.
        FamiliesReady();
        _report.Log.Add("Stories → levels: " + string.Join(", ", _a.Stories.Select(s =>
            $"{s.Story} → {s.Level}" + (s.New ? " (new)" : "") + (Math.Abs(s.Delta) >= 0.0005 ? $" [{Signed(s.Delta)}]" : ""))));
    }

    /// <summary>Whether a panel stands plumb: its area in plan is small against its reach in plan.</summary>
    private static bool Upright(Panel p)
    {
        // Fewer than three points cannot enclose an area, so such a panel is never taken as plumb.
        if (p.Points.Count < 3) return false;

        // Twice the signed plan area, by the shoelace sum over consecutive corners.
        double twice = 0;
        // The longest plan distance between any two corners, found by comparing each corner with
        // every corner.
        double reach = 0;
        for (int i = 0; i < p.Points.Count; i++)
        {
            var a = p.Points[i];
            var b = p.Points[(i + 1) % p.Points.Count];
            twice += a.X * b.Y - b.X * a.Y;
            foreach (var v in p.Points)
                reach = Math.Max(reach, Math.Sqrt((v.X - a.X) * (v.X - a.X) + (v.Y - a.Y) * (v.Y - a.Y)));
        }
        // Plumb when the plan area divided by the reach is under 0.05. A vertical rectangle seen
        // from above collapses to a line: area 0, so it is upright. A ramp 6 by 3 in plan has area
        // 18 and reach about 6.71, giving about 2.68, so it is not.
        return reach > 1e-6 && Math.Abs(twice / 2) / reach < 0.05;
    }

    private void FamiliesReady()
    {
        // One entry for columns and one for beams, each with the number of concrete members that
        // would need the family.
        foreach (var (category, name, count) in new[]
        {
            (BuiltInCategory.OST_StructuralColumns, "column",
                _m.Members.Count(x => IsConcrete(x) && x.Kind == "column")),
            (BuiltInCategory.OST_StructuralFraming, "beam",
                _m.Members.Count(x => IsConcrete(x) && x.Kind == "beam")),
        })
        {
            // Nothing is reported for a kind with no concrete members, or when the project already
            // has a type with «b» and «h».
            if (count == 0 || HasRectangular(_doc, category)) continue;

            // Only reported here; the import itself loads the family if Revit's library has one.
            var source = FamilyLoader.Source(_doc.Application, category);
            // A found template gives a tuple of file and family name; without one, the warning
            // says the members cannot be made. Inserting at the head keeps these warnings first.
            _report.Warnings.Insert(0, source is (var file, var family)
                ? "This project has no rectangular concrete " + name + " family; Import loads «" + family + "» from Revit's template «" + Path.GetFileName(file) + "»."
                : "This project has no rectangular concrete " + name + " family, and none was found in Revit's templates: the " + count + " concrete " + name + "s cannot be made. Load one (a family with type parameters «b» and «h») and preview again.");
        }
    }

    /// <summary>Whether a project already has a rectangular column or beam family.</summary>
    internal static bool HasRectangular(Document doc, BuiltInCategory category) =>
        new FilteredElementCollector(doc).OfCategory(category).WhereElementIsElementType()
            .OfType<FamilySymbol>()
            .Any(s => s.LookupParameter("b") != null && s.LookupParameter("h") != null);

    // ------------------------------------------------------------------ levels and grids

    private void Levels()
    {
        // Read afresh from the project so that levels made earlier in a previous run are included.
        _levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        var made = new List<string>();

        foreach (var story in _a.Stories)
        {
            // Matching by name is allowed only for stories the alignment does not mark as new;
            // otherwise any level within 0.5 mm of the story's height is used.
            var level = _levels.FirstOrDefault(l => Labels.Same(l.Name, story.Level) && !story.New)
                     ?? _levels.FirstOrDefault(l => Math.Abs(Geo.M(l.Elevation) - story.Elevation) < 0.0005);
            // With no level by name or by height, one is made; its name may gain a number from
            // UniqueLevelName.
            if (level == null)
            {
                level = NewLevel(story.Elevation, story.Level);
                made.Add(level.Name);
            }

            _storyLevel[story.Story] = level;
        }

        // Extra levels at beam heights: each beam's higher mapped end is rounded to the
        // millimetre, and a height shared by at least three beams with no level within 0.5 mm gets
        // its own level. Four beams topping at 3.2 with no level there make one. Joint offsets are
        // not applied here.
        if (_o.BeamLevels && _o.Beams)
            foreach (var z in _m.Members.Where(IsConcrete).Where(x => x.Kind == "beam")
                .Select(x => Math.Round(Math.Max(_a.Map(x.I).Z, _a.Map(x.J).Z), 3))
                .GroupBy(z => z)
                .Where(g => g.Count() >= 3 && !_levels.Any(l => Math.Abs(Geo.M(l.Elevation) - g.Key) < 0.0005))
                .Select(g => g.Key))
            {
                var level = NewLevel(z, Labels.LevelName(z));
                made.Add(level.Name);
            }

        if (made.Count > 0) _report.Log.Add("Levels made: " + string.Join(", ", made) + ".");
        // Logged after levels are settled, so it shows the actual Revit level name each story
        // ended up on.
        _report.Log.Add("Stories → levels: " + string.Join(", ", _a.Stories.Select(s =>
            $"{s.Story} → «{_storyLevel[s.Story].Name}»" + (Math.Abs(s.Delta) >= 0.0005 ? $" [{Signed(s.Delta)}]" : ""))));
    }

    private Level NewLevel(double metres, string name)
    {
        // Level.Create takes feet, so the metre height is converted first.
        var level = Level.Create(_doc, Geo.Ft(metres));
        // The name is made unique among `_levels`, which already holds every level known to this
        // run.
        level.Name = UniqueLevelName(name);
        level.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL)?.Set(1);
        // Appended so that later lookups in this run find the new level.
        _levels.Add(level);

        // Each new level gets a plan view: a structural plan if the project has that view type,
        // otherwise a floor plan.
        var type = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(v => v.ViewFamily == ViewFamily.StructuralPlan)
            ?? new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
        // A failure to make the plan view is ignored; the level is kept without one.
        if (type != null)
            try { ViewPlan.Create(_doc, type.Id, level.Id); } catch { }

        _report.Created.Add(level.Id.Value);
        return level;
    }

    private string UniqueLevelName(string name)
    {
        // Compared case-insensitively. With «Level 2» taken the name becomes «Level 2 (2)», then
        // «Level 2 (3)» if that is taken too.
        var used = new HashSet<string>(_levels.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(name)) return name;
        for (int n = 2; ; n++)
            if (!used.Contains($"{name} ({n})")) return $"{name} ({n})";
    }

    private void Grids()
    {
        var have = new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
        // DefaultIfEmpty gives a single 0 when there are no grids on an axis, so Min and Max below
        // do not throw.
        var xs = _m.Grids.Where(g => g.Axis == "X").Select(g => g.Ordinate).DefaultIfEmpty(0).ToList();
        var ys = _m.Grids.Where(g => g.Axis == "Y").Select(g => g.Ordinate).DefaultIfEmpty(0).ToList();
        // Grid lines run 3 beyond the outermost grids of the other axis. X grids at 0, 6 and 12
        // give Y-grid lines from -3 to 15.
        double x1 = xs.Min() - 3, x2 = xs.Max() + 3, y1 = ys.Min() - 3, y2 = ys.Max() + 3;

        var made = new List<string>();
        foreach (var gm in _a.Grids)
        {
            // A grid whose label the project already has is kept as it is: it is not redrawn or
            // moved.
            if (have.Any(e => Labels.Same(e.Name, gm.Label))) continue;

            // A grid on the X axis runs across the Y span, and one on the Y axis across the X
            // span; GridLineAt places it through the alignment.
            var (p, q) = gm.Axis == "X" ? _a.GridLineAt(gm, y1, y2) : _a.GridLineAt(gm, x1, x2);
            var grid = Grid.Create(_doc, Line.CreateBound(new XYZ(Geo.Ft(p.X), Geo.Ft(p.Y), 0), new XYZ(Geo.Ft(q.X), Geo.Ft(q.Y), 0)));
            // If renaming throws, the grid is kept under the name Revit gave it and a warning says
            // so.
            try { grid.Name = gm.Label; }
            catch { _report.Warnings.Add($"Grid «{gm.Label}» could not be given that name; it is «{grid.Name}»."); }
            // Added to the list so that a later grid with the same label is not made twice, and so
            // that Reach stretches it.
            have.Add(grid);
            made.Add(gm.Label);
            _report.Created.Add(grid.Id.Value);
        }

        // General grids are drawn between their own end points.
        foreach (var g in _m.Grids.Where(x => x.Axis == "G"))
        {
            if (have.Any(e => Labels.Same(e.Name, g.Label))) continue;
            // General grids are mapped end by end through the alignment, at height zero.
            var p = _a.Map(new Point3(g.X1, g.Y1, 0));
            var q = _a.Map(new Point3(g.X2, g.Y2, 0));
            var grid = Grid.Create(_doc, Line.CreateBound(new XYZ(Geo.Ft(p.X), Geo.Ft(p.Y), 0), new XYZ(Geo.Ft(q.X), Geo.Ft(q.Y), 0)));
            try { grid.Name = g.Label; }
            catch { _report.Warnings.Add($"Grid «{g.Label}» could not be given that name; it is «{grid.Name}»."); }
            have.Add(grid);
            made.Add(g.Label);
            _report.Created.Add(grid.Id.Value);
        }

        if (made.Count > 0) _report.Log.Add("Grids made (the order had none of these): " + string.Join(", ", made) + ".");
        // Stretches every grid, both existing and new, to the levels, including those made this
        // run.
        Reach(_doc, have, _levels);
    }

    /// <summary>
    /// Revit draws a grid only where it crosses the view, so each grid's vertical extents are
    /// stretched to reach from a metre below the lowest level to a metre above the highest.
    /// </summary>
    public static void Reach(Document doc, IEnumerable<Grid> grids, IList<Level> levels)
    {
        // With no levels there is no height range, so the grids are left alone.
        if (levels.Count == 0) return;
        // Level elevations are in feet, so the one-metre margin is converted before use.
        double bottom = levels.Min(l => l.Elevation) - Geo.Ft(1.0);
        double top = levels.Max(l => l.Elevation) + Geo.Ft(1.0);

        foreach (var grid in grids)
        {
            try
            {
                var extents = grid.GetExtents();
                // Grids that already cover the range are not touched.
                if (extents.MinimumPoint.Z <= bottom && extents.MaximumPoint.Z >= top) continue;
                // Extents only ever grow: the lower of the two bottoms and the higher of the two
                // tops are kept.
                grid.SetVerticalExtents(Math.Min(bottom, extents.MinimumPoint.Z), Math.Max(top, extents.MaximumPoint.Z));
            }
            catch { }
        }
    }

    // ------------------------------------------------------------------ columns

    private bool IsConcrete(Member x) => _m.IsConcrete(_m.FindSection(x.Section));

    private void Columns()
    {
        // Counters for the log line and the report totals: new, edited or replaced, and untouched.
        int made = 0, updated = 0, unchanged = 0;
        foreach (var x in _m.Members.Where(x => x.Kind == "column" && IsConcrete(x)))
        {
            var key = "column|" + x.Key;
            // Recorded before the attempt, so a column that is skipped or fails keeps its earlier
            // element instead of being reported missing.
            _seen.Add(key);
            try
            {
                var section = _m.FindSection(x.Section);
                // Only rectangular sections get an element; others are warned about and counted as
                // skipped.
                if (section.Shape != "rect")
                {
                    _report.Warnings.Add($"Column {x.Key} is {section.Shape} («{section.Name}»); only rectangular concrete columns are made so far.");
                    _report.Skipped++;
                    continue;
                }

                // For columns the section's depth is passed as «b» and its width as «h»; beams
                // pass them the other way round.
                var symbol = Symbol(BuiltInCategory.OST_StructuralColumns, section, section.Depth, section.Width);
                // Joint offsets are added in model coordinates and the result mapped into the
                // project.
                var i = Moved(x.I, x.OffsetI);
                var j = Moved(x.J, x.OffsetJ);
                // The alignment's rotation is added to the member's own angle, so columns turn
                // with the model.
                double turn = x.Angle + _a.Rotation;
                // Columns hash with a fixed cardinal of 10, so only type, ends and turn decide
                // whether a column changed.
                var hash = Hash(symbol.Name, i, j, turn, 10);
                var linked = _linked.GetValueOrDefault(key);

                FamilyInstance column;
                // A matching hash leaves the element as it is; Identify and the design values
                // below are still written.
                if (linked is FamilyInstance prior && StructureParams.Read(linked)?.Hash == hash)
                {
                    column = prior;
                    unchanged++;
                }
                else if (linked is FamilyInstance fromBefore && fromBefore.Location is LocationPoint
                         && Plan(i, j) < 0.001)
                {
                    // A vertical column that was placed before is edited in place rather than
                    // replaced, so that it keeps its identity in the project.
                    column = fromBefore;
                    // The type is changed only when it differs.
                    if (column.Symbol.Id != symbol.Id) column.ChangeTypeId(symbol.Id);
                    PlaceColumn(column, i, j, turn, fresh: false);
                    updated++;
                }
                else
                {
                    // Otherwise whatever was linked goes and a new column is placed.
                    if (linked != null) _doc.Delete(linked.Id);
                    column = NewColumn(symbol, i, j, turn);
                    _report.Created.Add(column.Id.Value);
                    made++;
                }

                // Runs for made, edited and unchanged columns alike, so the new hash is stored in
                // every case.
                Identify(column, x.Key, x.Label, x.Story, x.Section, hash, "column");
                Materialise(column, section);
                if (_o.Design) ColumnDesign(column, x);
            }
            catch (Exception e) { _report.Warnings.Add($"Column {x.Key} was not made: {EditRunner.Message(e)}"); }
        }

        _report.Made += made;
        _report.Updated += updated;
        _report.Unchanged += unchanged;
        _report.Log.Add($"Columns: {Counted(made, updated, unchanged)}.");
    }

    /// <summary>A column at a point on its base level when it is vertical, or along its axis when it leans.</summary>
    private FamilyInstance NewColumn(FamilySymbol symbol, Point3 bottom, Point3 top, double turn)
    {
        // The base level is the highest level at or below the column's foot, or the lowest level
        // if none is.
        var b = LevelAtOrBelow(bottom.Z);
        if (Plan(bottom, top) < 0.001)
        {
            // Placed at the base level's elevation; PlaceColumn then sets the offsets that bring
            // the ends to their true heights.
            var column = _doc.Create.NewFamilyInstance(new XYZ(Geo.Ft(bottom.X), Geo.Ft(bottom.Y), b.Elevation), symbol, b, StructuralType.Column);
            PlaceColumn(column, bottom, top, turn, fresh: true);
            return column;
        }

        // A leaning column is placed along its axis as a line from foot to head.
        var line = Line.CreateBound(Xyz(bottom), Xyz(top));
        return _doc.Create.NewFamilyInstance(line, symbol, b, StructuralType.Column);
    }

    /// <summary>
    /// Sets a column's base and top levels and offsets to its two ends, and turns it about its
    /// vertical axis to the angle ETABS gave it. A column edited in place is first moved to its
    /// new plan position.
    /// </summary>
    private void PlaceColumn(FamilyInstance column, Point3 bottom, Point3 top, double turn, bool fresh = false)
    {
        // With no level at or above the head, the top is tied to the base level and reached by
        // offset.
        var bottomLevel = LevelAtOrBelow(bottom.Z);
        var topLevel = LevelAtOrAbove(top.Z) ?? bottomLevel;

        // A column being edited is moved in plan only, keeping its current height, and only if it
        // moved more than a hair.
        if (!fresh)
        {
            var placed = (LocationPoint)column.Location;
            var want = new XYZ(Geo.Ft(bottom.X), Geo.Ft(bottom.Y), placed.Point.Z);
            if (placed.Point.DistanceTo(want) > 1e-6) placed.Point = want;
        }

        column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(bottomLevel.Id);
        // Offsets are in feet: end height minus level elevation. A foot at 3.05 m over a level at
        // 3.00 m gives an offset of 0.05 m, in feet.
        column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(Geo.Ft(bottom.Z) - bottomLevel.Elevation);
        column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLevel.Id);
        column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(Geo.Ft(top.Z) - topLevel.Elevation);

        var placement = (LocationPoint)column.Location;
        // The needed rotation is the wanted angle in radians minus the rotation the column already
        // has.
        double turning = turn * Math.PI / 180 - placement.Rotation;
        while (turning > Math.PI) turning -= 2 * Math.PI;
        while (turning < -Math.PI) turning += 2 * Math.PI;
        if (Math.Abs(turning) > 1e-6)
        {
            // The axis is vertical through the column's base point in plan; its height does not
            // matter for a vertical axis.
            var centre = new XYZ(Geo.Ft(bottom.X), Geo.Ft(bottom.Y), 0);
            placement.Rotate(Line.CreateBound(centre, centre + XYZ.BasisZ), turning);
        }
    }

    // ------------------------------------------------------------------ beams

    private void Beams()
    {
        int made = 0, updated = 0, unchanged = 0;
        foreach (var x in _m.Members.Where(x => x.Kind == "beam" && IsConcrete(x)))
        {
            var key = "beam|" + x.Key;
            _seen.Add(key);
            try
            {
                var section = _m.FindSection(x.Section);
                if (section.Shape != "rect")
                {
                    _report.Warnings.Add($"Beam {x.Key} is {section.Shape} («{section.Name}»); only rectangular concrete beams are made so far.");
                    _report.Skipped++;
                    continue;
                }

                // A beam's «b» is its width and «h» its depth.
                var symbol = Symbol(BuiltInCategory.OST_StructuralFraming, section, section.Width, section.Depth);
                var i = Moved(x.I, x.OffsetI);
                var j = Moved(x.J, x.OffsetJ);
                // A beam under 1 cm long both in plan and in height is refused; the error is
                // caught below and reported as a warning.
                if (Plan(i, j) < 0.01 && Math.Abs(i.Z - j.Z) < 0.01) throw new ArgError("it has no length");

                // Beams hash their own angle without the alignment's rotation, plus their cardinal
                // point, so a change in either re-places the beam.
                var hash = Hash(symbol.Name, i, j, x.Angle, x.Cardinal);
                var linked = _linked.GetValueOrDefault(key);
                // The level is chosen from the beam's higher end.
                var level = BeamLevel(x, Math.Max(i.Z, j.Z));

                FamilyInstance beam;
                if (linked is FamilyInstance prior && StructureParams.Read(linked)?.Hash == hash)
                {
                    beam = prior;
                    unchanged++;
                }
                else
                {
                    // A beam that was placed before is edited where it stands: its type, its
                    // reference level and its line are brought up to date.
                    if (linked is FamilyInstance beforeLive && beforeLive.Location is LocationCurve locationCurve)
                    {
                        beam = beforeLive;
                        if (beam.Symbol.Id != symbol.Id) beam.ChangeTypeId(symbol.Id);
                        var levelParam = beam.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                        // The reference level is set only when the parameter exists, is writable
                        // and differs.
                        if (levelParam != null && !levelParam.IsReadOnly && levelParam.AsElementId() != level.Id)
                            levelParam.Set(level.Id);
                        // The line is replaced outright, which moves both ends at once.
                        locationCurve.Curve = Line.CreateBound(Xyz(i), Xyz(j));
                        Justify(beam, x);
                        updated++;
                    }
                    else
                    {
                        // No live beam under this key: whatever was linked goes and a new beam is placed.
                        if (linked != null) _doc.Delete(linked.Id);
                        beam = _doc.Create.NewFamilyInstance(Line.CreateBound(Xyz(i), Xyz(j)), symbol, level, StructuralType.Beam);
                        Justify(beam, x);
                        _report.Created.Add(beam.Id.Value);
                        made++;
                    }
                }

                // Runs for made, edited and unchanged beams alike, so the stored hash is always
                // current.
                Identify(beam, x.Key, x.Label, x.Story, x.Section, hash, "beam");
                Materialise(beam, section);
                if (_o.Design) BeamDesign(beam, x);
            }
            catch (Exception e) { _report.Warnings.Add($"Beam {x.Key} was not made: {EditRunner.Message(e)}"); }
        }

        _report.Made += made;
        _report.Updated += updated;
        _report.Unchanged += unchanged;
        _report.Log.Add($"Beams: {Counted(made, updated, unchanged)}.");
    }

    /// <summary>Justifies the beam by its cardinal point and rolls it by the angle ETABS gave it.</summary>
    private static void Justify(FamilyInstance beam, Member x)
    {
        // ETABS cardinal points 1 to 9 form a 3×3 grid, bottom row 1–3 and top row 7–9. Vertical
        // gets 0 for the top row, 3 for the bottom row, else 1; horizontal gets 0 for the left
        // column, 3 for the right, else 1. In Revit's numbering 0 is top or left, 1 centre and 3
        // bottom or right. Cardinal 8 gives top and centre; 10 gives centre and centre.
        int vert = x.Cardinal is >= 7 and <= 9 ? 0 : x.Cardinal is >= 1 and <= 3 ? 3 : 1;
        int hor = x.Cardinal is 1 or 4 or 7 ? 0 : x.Cardinal is 3 or 6 or 9 ? 3 : 1;
        beam.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(hor);
        beam.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(vert);
        var roll = beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        // The roll is written in radians, only where the parameter is writable.
        if (roll != null && !roll.IsReadOnly) roll.Set(x.Angle * Math.PI / 180);
    }

    /// <summary>The level a beam is placed on: one at its height, else its story's, else the one below.</summary>
    private Level BeamLevel(Member x, double z) =>
        _levels.FirstOrDefault(l => Math.Abs(Geo.M(l.Elevation) - z) < 0.0005)
        ?? (_storyLevel.TryGetValue(x.Story ?? "", out var level) ? level : LevelAtOrBelow(z));

    // ------------------------------------------------------------------ slabs

    private void Floors()
    {
        // Floor panels need at least three points; openings are gathered separately, whatever
        // their kind.
        var areas = _m.Areas.Where(a => a.Kind == "floor" && !a.Opening && a.Points.Count >= 3).ToList();
        var holes = _m.Areas.Where(a => a.Opening && a.Points.Count >= 3).ToList();
        var groups = new Dictionary<string, List<Panel>>();
        int skipped = 0;

        foreach (var p in areas)
        {
            var prop = _m.FindAreaProperty(p.Property);
            // Panels with no property, or one that is not a concrete slab, are counted as skipped
            // without a warning.
            if (prop == null || !_m.IsConcreteSlab(prop)) { skipped++; continue; }

            var floor = p.Points.Select(q => _a.Map(q)).ToList();
            // A panel whose mapped corners differ in height by more than 1 mm is sloped and left
            // out.
            if (floor.Max(q => q.Z) - floor.Min(q => q.Z) > 0.001)
            {
                // Sloped slabs are left out.
                _report.Warnings.Add($"Slab {p.Key} is not level; sloped slabs are not made yet.");
                skipped++;
                continue;
            }

            // Panels are grouped by height, rounded to 0.1 mm, and property name, as in
            // «3.2000|name»; the key is parsed back below.
            double z = Math.Round(floor[0].Z, 4);
            string key = z.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "|" + prop.Name;
            if (!groups.TryGetValue(key, out var group)) groups[key] = group = [];
            group.Add(p);
        }

        if (skipped > 0) _report.Skipped += skipped;
        int nMade = 0, nUpdated = 0, nUnchanged = 0, panels = 0;

        // Groups are handled in key order so that runs on the same model go the same way.
        foreach (var (key, group) in groups.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var prop = _m.FindAreaProperty(key.Split('|')[1]);
            var type = FloorTypeFor(prop!);
            double z = double.Parse(key.Split('|')[0], System.Globalization.CultureInfo.InvariantCulture);
            // The level is one within 0.5 mm of the slab's height, else the first panel's story
            // level, else the level below.
            var level = _levels.FirstOrDefault(l => Math.Abs(Geo.M(l.Elevation) - z) < 0.0005)
                     ?? (_storyLevel.TryGetValue(group[0].Story ?? "", out var storyLevel) ? storyLevel : LevelAtOrBelow(z));

            // Openings at this height are cut out of the joined slabs.
            var inLevel = holes.Where(o => Math.Abs(_a.Map(o.Points[0]).Z - z) < 0.01).ToList();

            // Panels that touch are joined into one slab when asked; otherwise each panel is its own.
            var panelGroups = _o.MergeFloors ? Merge(group, inLevel) : group.Select(p => (Loops: new List<CurveLoop> { Loop(p) }, Panels: new List<Panel> { p })).ToList();

            for (int g = 0; g < panelGroups.Count; g++)
            {
                var (loops, members) = panelGroups[g];

                // A slab is identified by the panels it is made from.
                string mark = "floor|" + string.Join("+", members.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
                string label = members.Count == 1 ? members[0].Key : members.Count + " panels: " + string.Join(", ", members.Select(p => p.Label).Take(8)) + (members.Count > 8 ? "…" : "");
                // The hash covers the outline, the type name and the height, so any change to one
                // of them makes a new slab.
                string hash = FloorHash(loops, type.Name, z);
                panels += members.Count;

                // Merge can give two faces the same panels, for instance when one falls back to
                // the first piece; the second gets «#» and its index.
                if (!_seen.Add(mark)) _seen.Add(mark += "#" + g);   // a slab with none of its panels' centres in it is named for another's: keep the two apart
                try
                {
                    var linked = _linked.GetValueOrDefault(mark);
                    // An unchanged slab is skipped entirely, labels included.
                    if (linked != null && StructureParams.Read(linked)?.Hash == hash) { nUnchanged++; continue; }

                    // The loops are moved down onto the level; the offset lifts the slab to its height.
                    if (linked != null) _doc.Delete(linked.Id);
                    // Loops are shifted so their height equals the level's; Merge's loops lie one
                    // foot above the panels, and this undoes that too.
                    var positioned = loops.Select(l => CurveLoop.CreateViaTransform(l,
                        Transform.CreateTranslation(new XYZ(0, 0, level.Elevation - Z(l))))).ToList();

                    // Made as a structural floor on the level, with no slope arrow.
                    var floor = Floor.Create(_doc, positioned, type.Id, level.Id, true, null, 0);
                    // The offset lifts the slab from its level to its height. A slab at 3.25 m on
                    // a level at 3.00 m gets 0.25 m, in feet.
                    floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Geo.Ft(z) - level.Elevation);

                    // The link key drops the «floor|» prefix; the visible key is the single
                    // panel's key or a count and list of panels.
                    StructureParams.Write(floor, new StructureParams.Link { Key = mark[(mark.IndexOf('|') + 1)..], Source = _source, Hash = hash, Kind = "floor" });
                    StructureParams.Set(floor, StructureParams.Key, label);
                    StructureParams.Set(floor, StructureParams.Label, string.Join(", ", members.Select(p => p.Label).Take(30)));
                    StructureParams.Set(floor, StructureParams.Story, members[0].Story);
                    StructureParams.Set(floor, StructureParams.Section, prop!.Name);
                    _report.Created.Add(floor.Id.Value);
                    if (linked != null) nUpdated++; else nMade++;
                }
                catch (Exception e) { _report.Warnings.Add($"A slab at {Labels.Elev(z)} ({label}) was not made: {EditRunner.Message(e)}"); }
            }
        }

        _report.Made += nMade;
        _report.Updated += nUpdated;
        _report.Unchanged += nUnchanged;
        _report.Log.Add($"Slabs: {Counted(nMade, nUpdated, nUnchanged)}" + (nMade + nUnchanged > 0 ? $" — from {panels} ETABS panels" + (_o.MergeFloors ? ", joined where they touch" : "") : "") + ".");
    }

    /// <summary>The height of a loop's first point.</summary>
    private static double Z(CurveLoop loop)
    {
        // Returns the start of the first curve; an empty loop gives 0.
        foreach (var curve in loop) return curve.GetEndPoint(0).Z;
        return 0;
    }

    /// <summary>One slab's boundary as a Revit loop, wound counterclockwise from above.</summary>
    private CurveLoop Loop(Panel p)
    {
        var points = p.Points.Select(q => _a.Map(q)).Select(Xyz).ToList();
        // A negative signed area means clockwise, so the points are reversed.
        if (Geo.SignedArea(points.Select(q => new[] { q.X, q.Y }).ToList()) < 0) points.Reverse();
        return Geo.Loop(points);
    }

    /// <summary>
    /// Drops corners that repeat their neighbour or lie on a straight line with their
    /// neighbours, so that no edge of the loop is degenerate.
    /// </summary>
    private static CurveLoop Tidy(CurveLoop loop)
    {
        var points = new List<XYZ>();
        // The loop is read as the start point of each curve, in order.
        foreach (var c in loop) points.Add(c.GetEndPoint(0));

        bool cut = true;
        // Never takes a loop below three corners.
        while (cut && points.Count > 3)
        {
            cut = false;
            for (int i = 0; i < points.Count; i++)
            {
                var previous = points[(i - 1 + points.Count) % points.Count];
                var here = points[i];
                var next = points[(i + 1) % points.Count];
                var along = here - previous;
                var across = next - here;
                // A corner goes if either edge next to it is under 1e-9 ft, or if the two edge
                // directions are parallel, which covers both a straight run and a spike back. In
                // (0,0), (5,0), (10,0), (10,5), (0,5) the corner (5,0) goes.
                if (along.GetLength() < 1e-9 || across.GetLength() < 1e-9
                    || along.Normalize().CrossProduct(across.Normalize()).GetLength() < 1e-6)
                {
                    points.RemoveAt(i);
                    cut = true;
                    // The scan restarts after each removal, since the corner's neighbours now meet
                    // differently.
                    break; // the new neighbours are checked again
                }
            }
        }

        return Geo.Loop(points);
    }

    /// <summary>The signed area of one loop in plan.</summary>
    private static double Area(CurveLoop loop)
    {
        var v = new List<double[]>();
        // Uses the start point of each curve, in plan.
        foreach (var c in loop) v.Add([c.GetEndPoint(0).X, c.GetEndPoint(0).Y]);
        return Geo.SignedArea(v);
    }

    private XYZ Centre(Panel p)
    {
        // The centre is the average of the mapped corners, not the area centroid, placed at height
        // zero in feet.
        var points = p.Points.Select(q => _a.Map(q)).ToList();
        return new XYZ(Geo.Ft(points.Average(q => q.X)), Geo.Ft(points.Average(q => q.Y)), 0);
    }

    private static bool Inside(XYZ p, CurveLoop loop)
    {
        var v = new List<XYZ>();
        foreach (var c in loop) v.Add(c.GetEndPoint(0));

        bool inside = false;
        // Even-odd ray casting along +X, in plan: each edge crossing the point's height to its
        // right flips the result. A point on an edge may go either way.
        for (int i = 0, j = v.Count - 1; i < v.Count; j = i++)
            if (v[i].Y > p.Y != v[j].Y > p.Y && p.X < (v[j].X - v[i].X) * (p.Y - v[i].Y) / (v[j].Y - v[i].Y) + v[i].X)
                inside = !inside;
        return inside;
    }

    private static string FloorHash(List<CurveLoop> loops, string type, double z)
    {
        // Type name and height to the millimetre come first, then every corner in metres to the
        // millimetre, loop by loop.
        var parts = new List<string> { type, z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) };
        foreach (var loop in loops)
            foreach (var c in loop)
            {
                var q = c.GetEndPoint(0);
                parts.Add(Math.Round(Geo.M(q.X), 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                    + Math.Round(Geo.M(q.Y), 3).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

        // The joined text is shortened to a hex digest by Short.
        return Short(string.Join(";", parts));
    }

    // ------------------------------------------------------------------ walls

    private void Walls()
    {
        int made = 0, updated = 0, unchanged = 0;
        // Wall panels need at least three points.
        foreach (var a in _m.Areas.Where(a => a.Kind == "wall" && a.Points.Count >= 3))
        {
            var prop = _m.FindAreaProperty(a.Property);
            // Panels with no property or a non-slab property are only counted as skipped.
            if (prop == null || !_m.IsConcreteSlab(prop)) { _report.Skipped++; continue; }

            // Only a plumb panel is made as a wall; a sloped one is a stair flight or a ramp.
            if (!Upright(a))
            {
                // Neither this nor the branch above adds the key to `_seen`, so a wall made from
                // such a panel before is treated as missing.
                _report.Warnings.Add($"Panel {a.Key} («{prop.Name}») slopes — a stair flight or a ramp, not a wall; it is not made (sloped slabs are not made yet).");
                _report.Skipped++;
                continue;
            }
            var key = "wall|" + a.Key;
            // Recorded before the attempt, so a wall that fails keeps its earlier element.
            _seen.Add(key);
            try
            {
                var points = a.Points.Select(q => _a.Map(q)).ToList();
                double zBottom = points.Min(q => q.Z), zTop = points.Max(q => q.Z);

                // A vertical rectangle: the bottom edge is the wall's line, its height the wall's.
                var bottom = points.Where(q => Math.Abs(q.Z - zBottom) < 0.001).ToList();
                // A bottom edge needs two corners and the wall at least 1 cm of height; otherwise
                // the error below becomes a warning.
                if (bottom.Count < 2 || zTop - zBottom < 0.01) throw new ArgError("it is not an upright rectangle");
                var p = bottom.First();
                // The line runs from the first bottom corner to the bottom corner farthest from
                // it, so it spans the whole bottom edge. Bottom corners (0,0) and (6,0) give a 6 m
                // line.
                var q = bottom.OrderByDescending(q => (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)).First();

                var type = WallTypeFor(prop);
                // The hash takes the line's start and its far end lifted to the top, with angle
                // and cardinal fixed at 0.
                var hash = Hash(type.Name, p, new Point3(q.X, q.Y, zTop), 0, 0);
                var linked = _linked.GetValueOrDefault(key);

                if (linked != null && StructureParams.Read(linked)?.Hash == hash) { unchanged++; continue; }
                // Walls are never edited: a changed one is deleted and made again, and counts as
                // updated.
                if (linked != null) _doc.Delete(linked.Id);

                var bot = LevelAtOrBelow(zBottom);
                var topLevel = LevelAtOrAbove(zTop);
                var from = new XYZ(Geo.Ft(p.X), Geo.Ft(p.Y), bot.Elevation);
                var to = new XYZ(Geo.Ft(q.X), Geo.Ft(q.Y), bot.Elevation);
                // Made as a structural, unflipped wall on the level below, with its height and
                // base offset in feet.
                var wall = Wall.Create(_doc, Line.CreateBound(from, to), type.Id, bot.Id, Geo.Ft(zTop - zBottom), Geo.Ft(zBottom) - bot.Elevation, false, true);
                // With a level at or above the top, the wall's top is tied to it by an offset;
                // otherwise the height given at creation stands.
                if (topLevel != null)
                {
                    wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topLevel.Id);
                    wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(Geo.Ft(zTop) - topLevel.Elevation);
                }

                StructureParams.Write(wall, new StructureParams.Link { Key = a.Key, Source = _source, Hash = hash, Kind = "wall" });
                StructureParams.Set(wall, StructureParams.Key, a.Key);
                StructureParams.Set(wall, StructureParams.Label, a.Label);
                StructureParams.Set(wall, StructureParams.Story, a.Story);
                StructureParams.Set(wall, StructureParams.Section, prop.Name);
                _report.Created.Add(wall.Id.Value);
                if (linked == null) made++; else updated++;
            }
            catch (Exception e) { _report.Warnings.Add($"Wall {a.Key} was not made: {EditRunner.Message(e)}"); }
        }

        _report.Made += made;
        _report.Updated += updated;
        _report.Unchanged += unchanged;
        if (made + updated + unchanged > 0) _report.Log.Add($"Walls: {Counted(made, updated, unchanged)}.");
    }

    /// <summary>
    /// Joins each imported slab with the imported beams and columns it meets, and makes those
    /// cut the slab rather than be cut by it.
    /// </summary>
    private void JoinOrder()
    {
        // Regenerated so that newly made elements have geometry for the intersection filter.
        _doc.Regenerate();
        // Every linked element in the project is taken, not only those made this run, so earlier
        // slabs and framing are joined too.
        var made = StructureParams.Linked(_doc).Values.ToList();
        var framing = made.Where(e => e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFraming
            || e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns).Select(e => e.Id).ToList();
        int joined = 0;

        // Each slab is joined to the framing its geometry meets; a join that throws is skipped.
        foreach (var floor in made.Where(e => e is Floor))
        {
            // Beams and columns that meet the slab are joined to it.
            if (framing.Count > 0)
                foreach (var other in new FilteredElementCollector(_doc, framing)
                    .WherePasses(new ElementIntersectsElementFilter(floor)).ToElements())
                    try { if (!JoinGeometryUtils.AreElementsJoined(_doc, floor, other)) JoinGeometryUtils.JoinGeometry(_doc, other, floor); }
                    catch { }

            // The join order is checked for everything joined to the slab, including joins made
            // before this import.
            foreach (var id in JoinGeometryUtils.GetJoinedElements(_doc, floor))
            {
                var other = _doc.GetElement(id);
                if (other?.Category?.BuiltInCategory != BuiltInCategory.OST_StructuralFraming
                    && other?.Category?.BuiltInCategory != BuiltInCategory.OST_StructuralColumns) continue;
                try
                {
                    // Where the slab cuts the beam or column, the order is switched so the framing
                    // cuts the slab; the count is of switches only.
                    if (!JoinGeometryUtils.IsCuttingElementInJoin(_doc, floor, other)) continue;
                    JoinGeometryUtils.SwitchJoinOrder(_doc, floor, other);
                    joined++;
                }
                catch { }
            }
        }

        if (joined > 0) _report.Log.Add($"Joins: {joined} beams and columns now cut the slabs (so beams keep their whole depth).");
    }

    /// <summary>
    /// The slabs of one level and one section: the panels are extruded, united, and the openings
    /// taken away; each upward face of the result becomes one slab, its largest loop the outline
    /// and the others holes, together with the panels whose centres lie on it.
    /// </summary>
    private List<(List<CurveLoop> Loops, List<Panel> Members)> Merge(List<Panel> panels, List<Panel> holes)
    {
        // The union of all panels so far; `pieces` keeps each panel's own solid for matching faces
        // back to panels.
        Solid? whole = null;
        var pieces = new List<(Solid Solid, Panel Panel)>();

        foreach (var p in panels)
        {
            try
            {
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    [Loop(p)], XYZ.BasisZ, 1);
                pieces.Add((solid, p));
                // The first solid is cloned so that the union never changes a panel's own piece.
                whole = whole == null ? SolidUtils.Clone(solid) : BooleanOperationsUtils.ExecuteBooleanOperation(whole, solid, BooleanOperationsType.Union);
            }
            catch (Exception e) { _report.Warnings.Add($"Slab panel {p.Key} could not be joined: {e.Message}"); }
        }

        // When every panel failed there is nothing to split, so the group yields no slabs.
        if (whole == null) return [];

        foreach (var p in holes)
        {
            try
            {
                var hole = GeometryCreationUtilities.CreateExtrusionGeometry([Loop(p)], XYZ.BasisZ, 1);
                // An opening that misses the slab leaves the solid unchanged.
                whole = BooleanOperationsUtils.ExecuteBooleanOperation(whole, hole, BooleanOperationsType.Difference);
            }
            catch (Exception e) { _report.Warnings.Add($"Opening {p.Key} could not be cut from the slab: {e.Message}"); }
        }

        var result = new List<(List<CurveLoop> Loops, List<Panel> Members)>();
        foreach (Face face in whole.Faces)
        {
            // Only planar faces pointing up count, which are the top faces of the united slabs.
            if (face is not PlanarFace pf || pf.FaceNormal.Z < 0.99) continue;
            // Tidy drops the straight-line corners left along seams where panels were united.
            var loops = pf.GetEdgesAsCurveLoops().Select(Tidy).ToList();

            // The largest loop is the outline; the others are the holes.
            loops = loops.OrderByDescending(l => Math.Abs(Area(l))).ToList();
            var outer = loops[0];

            // Panels this face belongs to are the ones with their centre under it and not
            // also in one of its holes.
            var members = pieces.Where(x => Inside(Centre(x.Panel), outer)
                && !loops.Skip(1).Any(h => Inside(Centre(x.Panel), h)))
                .Select(x => x.Panel).ToList();
            // When no panel centre lies on a face, the face is given the first panel, so it still
            // gets a key.
            if (members.Count == 0) members = pieces.Take(1).Select(x => x.Panel).ToList();
            result.Add((loops, members));
        }

        // Ordered by the smallest panel key on each face, so the index used at the duplicate-mark
        // step is stable.
        return result.OrderBy(r => r.Members.Min(p => p.Key), StringComparer.Ordinal).ToList();
    }

    // ------------------------------------------------------------------ members that are not made

    /// <summary>Elements made by an earlier import that ETABS no longer has: reported, and deleted when asked.</summary>
    private void Missing()
    {
        // Links from earlier imports whose keys were not handled in this run.
        var gone = _linked.Where(kv => !_seen.Contains(kv.Key)).ToList();
        // Only kinds imported this time are judged; a run without beams leaves beam links alone.
        gone = gone.Where(kv => (kv.Key.StartsWith("column|") && _o.Columns) || (kv.Key.StartsWith("beam|") && _o.Beams)
            || (kv.Key.StartsWith("floor|") && _o.Floors) || (kv.Key.StartsWith("wall|") && _o.Walls)).ToList();
        if (gone.Count == 0) return;

        _report.Missing = gone.Count;
        if (_o.DeleteMissing)
        {
            foreach (var g in gone) _doc.Delete(g.Value.Id);
            // The log lists up to ten of the names after the «|», with «…» when there are more.
            _report.Log.Add($"{gone.Count} element(s) made from ETABS before were deleted: ETABS no longer has them ("
                + string.Join(", ", gone.Select(g => g.Key.Split('|')[1]).Take(10)) + (gone.Count > 10 ? " …" : "") + ").");
        }
        else
            _report.Log.Add($"{gone.Count} element(s) made from ETABS before are not in ETABS any more and were kept: "
                + string.Join(", ", gone.Select(g => g.Key.Split('|')[1]).Take(10)) + (gone.Count > 10 ? " …" : "") + ". Import with «delete what ETABS no longer has» to remove them.");
    }

    private void Skipped()
    {
        // Members that are not concrete are counted as skipped and grouped by section for the log.
        var left = _m.Members.Where(x => !IsConcrete(x)).ToList();
        if (left.Count > 0)
        {
            _report.Skipped += left.Count;
            var kinds = left.GroupBy(x => x.Section).Select(g => $"{g.Key} ×{g.Count()}");
            _report.Log.Add($"Not imported yet (steel and other members): {left.Count} — " + string.Join(", ", kinds.Take(8)) + ".");
        }

        // Concrete braces are only counted and logged.
        int braces = _m.Members.Count(x => x.Kind == "brace" && IsConcrete(x));
        if (braces > 0) _report.Log.Add($"Concrete braces are not imported yet: {braces}.");
    }

    // ------------------------------------------------------------------ what an element carries

    private void Identify(Element e, string key, string label, string story, string section, string hash, string kind)
    {
        // The link with key, source, hash and kind comes first; then the key, label, story and
        // section are set as separate values.
        StructureParams.Write(e, new StructureParams.Link { Key = key, Source = _source, Hash = hash, Kind = kind });
        StructureParams.Set(e, StructureParams.Key, key);
        StructureParams.Set(e, StructureParams.Label, label);
        StructureParams.Set(e, StructureParams.Story, story);
        StructureParams.Set(e, StructureParams.Section, section);
    }

    /// <summary>The beam's design: its top, bottom and shear reinforcement at each end and the middle, and its status.</summary>
    private void BeamDesign(Element e, Member x)
    {
        // A beam with no design result gets none of these values.
        var d = _m.Design?.Beam(x.Key);
        if (d == null) return;
        var i = d.End("I");
        var mi = d.End("Mid");
        var j = d.End("J");

        StructureParams.Set(e, StructureParams.TopI, i?.AsTop ?? 0);
        StructureParams.Set(e, StructureParams.TopM, mi?.AsTop ?? 0);
        StructureParams.Set(e, StructureParams.TopJ, j?.AsTop ?? 0);
        StructureParams.Set(e, StructureParams.BotI, i?.AsBottom ?? 0);
        StructureParams.Set(e, StructureParams.BotM, mi?.AsBottom ?? 0);
        StructureParams.Set(e, StructureParams.BotJ, j?.AsBottom ?? 0);
        StructureParams.Set(e, StructureParams.ShearI, i?.Avs ?? 0);
        StructureParams.Set(e, StructureParams.ShearM, mi?.Avs ?? 0);
        StructureParams.Set(e, StructureParams.ShearJ, j?.Avs ?? 0);

        StructureParams.Set(e, StructureParams.Summary,
            $"Top {Cm2(i?.AsTop)} / {Cm2(mi?.AsTop)} / {Cm2(j?.AsTop)} cm²; bottom {Cm2(i?.AsBottom)} / {Cm2(mi?.AsBottom)} / {Cm2(j?.AsBottom)} cm²; "
            + $"Av/s {Cm2(i?.Avs)} / {Cm2(mi?.Avs)} / {Cm2(j?.Avs)} cm²/m (I / middle / J)");
        // Errors win over warnings, and with neither the status is «OK».
        StructureParams.Set(e, StructureParams.Status,
            d.Errors.Count > 0 ? "ERROR: " + string.Join("; ", d.Errors) : d.Warnings.Count > 0 ? "warning: " + string.Join("; ", d.Warnings) : "OK");
    }

    private void ColumnDesign(Element e, Member x)
    {
        var d = _m.Design?.Column(x.Key);
        if (d == null) return;
        // The section's declared bars, used only to describe what was checked.
        var bars = _m.FindSection(x.Section)?.Concrete;

        // The steel area the column needs and its ratio.
        StructureParams.Set(e, StructureParams.ColumnAs, d.As);
        StructureParams.Set(e, StructureParams.Ratio, d.Ratio);

        // Bars are named only when their total is above zero and a bar size is given.
        string declared = bars != null && bars.TotalBars() > 0 && !string.IsNullOrEmpty(bars.BarSize)
            ? bars.BarsText() : "";
        // A «check» option reports the P-M-M ratio against the declared bars; any other option
        // reports the steel area designed.
        string verdict = d.Option == "check"
            ? $"check of {(declared.Length > 0 ? declared : "the section's bars")}: P-M-M ratio "
              + d.Ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
              + $" ({d.Combo})"
            : $"designed: As {Cm2(d.As)} cm² needed";
        StructureParams.Set(e, StructureParams.Summary,
            $"{verdict}; Av/s major {Cm2(d.AvMajor)}, minor {Cm2(d.AvMinor)} cm²/m");
        // Order of precedence: errors, then a ratio over 1, then warnings, then «OK».
        StructureParams.Set(e, StructureParams.Status,
            d.Errors.Count > 0 ? "ERROR: " + string.Join("; ", d.Errors)
            : d.Ratio > 1 ? "OVERSTRESSED: ratio " + d.Ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : d.Warnings.Count > 0 ? "warning: " + string.Join("; ", d.Warnings) : "OK");
    }

    /// <summary>Square metres as square centimetres, for the summary text.</summary>
    private static string Cm2(double? m2) => ((m2 ?? 0) * 10000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ families and materials

    private FamilySymbol Symbol(BuiltInCategory category, FrameSection section, double b, double h)
    {
        // Sizes are rounded to whole millimetres, so 0.4 by 0.6 in one material always finds the
        // same cached type.
        string key = category + "|" + Math.Round(b * 1000) + "|" + Math.Round(h * 1000) + "|" + section.Material;
        if (_symbols.TryGetValue(key, out var ready)) return ready;

        // A rectangular type is one with parameters named «b» and «h».
        var all = new FilteredElementCollector(_doc).OfCategory(category).WhereElementIsElementType()
            .OfType<FamilySymbol>().Where(s => s.LookupParameter("b") != null && s.LookupParameter("h") != null).ToList();

        // A rectangular family the project does not have is loaded from Revit's own library,
        // once per category.
        if (all.Count == 0 && !_loadTried.Contains(category))
        {
            _loadTried.Add(category);
            if (FamilyLoader.Load(_doc, category, _report.Log) != null)
                all = new FilteredElementCollector(_doc).OfCategory(category).WhereElementIsElementType()
                    .OfType<FamilySymbol>().Where(s => s.LookupParameter("b") != null && s.LookupParameter("h") != null).ToList();
        }

        // The error is caught by the member's loop and reported as that member's warning.
        if (all.Count == 0)
        {
            string what = category == BuiltInCategory.OST_StructuralColumns ? "column" : "beam";
            throw new ArgError($"this project has no rectangular concrete {what} family (a family with type parameters «b» and «h», like M_Concrete-Rectangular-{(what == "column" ? "Column" : "Beam")}). " +
                $"Load one (Insert ▸ Load Family ▸ Structural {(what == "column" ? "Columns" : "Framing")} ▸ Concrete) and import again.");
        }

        // Families are grouped, and one whose name contains «Concrete» is preferred; otherwise the
        // collector's first family is used.
        var family = all.GroupBy(s => s.Family.Id).OrderByDescending(g => g.First().FamilyName.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0).First().ToList();
        var material = ConcreteMaterial(section.Material);

        double bb = Geo.Ft(b), hh = Geo.Ft(h);
        // A type within 0.5 mm on both «b» and «h» is reused as it is, including its material.
        var symbol = family.FirstOrDefault(s => Near(s.LookupParameter("b").AsDouble(), bb) && Near(s.LookupParameter("h").AsDouble(), hh));
        if (symbol == null)
        {
            string name = $"{Math.Round(b * 1000)} x {Math.Round(h * 1000)}mm";
            // The name is made unique within the family by adding « (2)», « (3)» and so on.
            for (int n = 2; family.Any(s => s.Name == name); n++) name = $"{Math.Round(b * 1000)} x {Math.Round(h * 1000)}mm ({n})";

            symbol = (FamilySymbol)family[0].Duplicate(name);
            symbol.LookupParameter("b").Set(bb);
            symbol.LookupParameter("h").Set(hh);
            var materialParam = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            // The material is set only on a newly made type, and only when one was found and the
            // parameter is writable.
            if (material != ElementId.InvalidElementId && materialParam != null && !materialParam.IsReadOnly) materialParam.Set(material);
        }

        // Revit needs a type activated before instances of it can be placed.
        if (!symbol.IsActive) symbol.Activate();
        _symbols[key] = symbol;
        return symbol;
    }

    /// <summary>
    /// Sizes are compared in feet with a 0.5 mm tolerance.
    /// </summary>
    private static bool Near(double stored, double wanted) => Math.Abs(stored - wanted) < Geo.Ft(0.0005);

    /// <summary>
    /// Gives a concrete member the material named for its ETABS concrete, as «Concrete C21».
    /// Where ETABS defined no material, the element keeps the one it had.
    /// </summary>
    private void Materialise(FamilyInstance e, FrameSection section)
    {
        var material = ConcreteMaterial(section.Material);
        if (material == ElementId.InvalidElementId) return;

        var materialParam = e.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        // Written only when it differs, so unchanged elements are not touched needlessly.
        if (materialParam != null && !materialParam.IsReadOnly && materialParam.AsElementId().Value != material.Value)
            materialParam.Set(material);
    }

    /// <summary>
    /// The project's concrete material named for its ETABS grade, copied from the project's own
    /// cast-in-place concrete where there is one. Made once per grade per import; a material
    /// already made keeps whatever it was given.
    /// </summary>
    private ElementId ConcreteMaterial(string etabsName)
    {
        // A blank name gives no material and is not cached.
        if (string.IsNullOrEmpty(etabsName)) return ElementId.InvalidElementId;
        if (_materials.TryGetValue(etabsName, out var done)) return done;

        var name = "Concrete " + etabsName;
        var all = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().ToList();
        // An existing material with that name, matched case-insensitively, is reused untouched.
        var material = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (material == null)
        {
            // The copy is taken from the first material with «Cast In Situ» in its name, else the
            // first of class «Concrete», else the first with «Concrete» in its name; with none a
            // blank material is made.
            var source = all.FirstOrDefault(x => x.Name.IndexOf("Cast In Situ", StringComparison.OrdinalIgnoreCase) >= 0)
                      ?? all.FirstOrDefault(x => x.MaterialClass == "Concrete")
                      ?? all.FirstOrDefault(x => x.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0);
            material = source != null
                ? source.Duplicate(name)
                : _doc.GetElement(Material.Create(_doc, name)) as Material;

            // Only a newly made material gets a description, and only when the model gives a
            // strength above zero; 27.5 is written as «27.5».
            if (material != null && (_m.FindMaterial(etabsName)?.Fc ?? 0) is var fc and > 0)
                material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.Set(
                    "ETABS " + etabsName + ", f'c " + fc.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MPa");
        }

        var id = material?.Id ?? ElementId.InvalidElementId;
        // Cached even when invalid, so later members with this grade skip the search.
        _materials[etabsName] = id;
        return id;
    }

    /// <summary>A single-layer slab of each distinct thickness and material.</summary>
    private FloorType FloorTypeFor(AreaProperty prop)
    {
        // Thickness in metres becomes whole millimetres: 0.2 gives «Concrete Slab 200mm».
        int mm = (int)Math.Round(prop.Thickness * 1000);
        string name = "Concrete Slab " + mm + "mm" + MaterialSuffix(prop.Material);
        var all = new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
        var existing = all.FirstOrDefault(x => x.Name == name);
        // A type with this exact name is reused as it stands, without checking its layers.
        if (existing != null) return existing;

        // The copy starts from a non-foundation type with layers, else from the first floor type
        // of any kind.
        var basis = all.FirstOrDefault(x => !x.IsFoundationSlab && x.GetCompoundStructure() != null) ?? all.First();
        var type = (FloorType)basis.Duplicate(name);
        type.SetCompoundStructure(OneLayer(type.GetCompoundStructure(), prop));
        return type;
    }

    private WallType WallTypeFor(AreaProperty prop)
    {
        int mm = (int)Math.Round(prop.Thickness * 1000);
        string name = "Concrete Wall " + mm + "mm" + MaterialSuffix(prop.Material);
        // Only basic walls are considered, since stacked and curtain walls have no simple layer
        // structure.
        var all = new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>().Where(w => w.Kind == WallKind.Basic).ToList();
        var existing = all.FirstOrDefault(x => x.Name == name);
        if (existing != null) return existing;

        // The copy starts from a type with «Concrete» in its name, else from the first basic wall
        // type.
        var basis = all.FirstOrDefault(x => x.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0) ?? all.First();
        var type = (WallType)basis.Duplicate(name);
        type.SetCompoundStructure(OneLayer(type.GetCompoundStructure(), prop));
        return type;
    }

    private CompoundStructure OneLayer(CompoundStructure cs, AreaProperty prop)
    {
        // One structural layer of the full thickness in the grade's concrete, which replaces all
        // of the copied type's layers.
        var layer = new CompoundStructureLayer(Geo.Ft(prop.Thickness), MaterialFunctionAssignment.Structure, ConcreteMaterial(prop.Material));
        cs.SetLayers([layer]);
        cs.StructuralMaterialIndex = 0;
        return cs;
    }

    private string MaterialSuffix(string material)
    {
        // With only one concrete in the model the type names need no material.
        if (_m.Materials.Count(x => x.Kind == "concrete" && x.UnitWeight > 0) <= 1 || string.IsNullOrEmpty(material)) return "";
        return " " + material;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>A point with its joint offset added, mapped into the project.</summary>
    private Point3 Moved(Point3 p, Point3? offset) =>
        _a.Map(offset == null ? p : new Point3(p.X + offset.X, p.Y + offset.Y, p.Z + offset.Z));

    /// <summary>
    /// Each coordinate goes from metres to feet.
    /// </summary>
    private static XYZ Xyz(Point3 p) => new(Geo.Ft(p.X), Geo.Ft(p.Y), Geo.Ft(p.Z));

    /// <summary>
    /// Horizontal distance only; height is ignored.
    /// </summary>
    private static double Plan(Point3 a, Point3 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>The highest level at or below an elevation, or the lowest level when there is none.</summary>
    private Level LevelAtOrBelow(double z)
    {
        // Sorted by elevation. A level counts as at or below when within 0.5 mm above the height,
        // so 2.9996 sits on a level at 3.000.
        var sorted = _levels.OrderBy(l => l.Elevation).ToList();
        // Throws when there are no levels at all.
        return sorted.LastOrDefault(l => Geo.M(l.Elevation) <= z + 0.0005) ?? sorted.First();
    }

    /// <summary>The lowest level at or above an elevation, or none.</summary>
    private Level? LevelAtOrAbove(double z) =>
        _levels.OrderBy(l => l.Elevation).FirstOrDefault(l => Geo.M(l.Elevation) >= z - 0.0005);

    /// <summary>
    /// A stable sum of what an element was made from — its type, its two ends, its angle and
    /// cardinal point — so that a re-import can tell an unchanged element from a changed one.
    /// </summary>
    private static string Hash(string type, Point3 a, Point3 b, double angle, int cardinal)
    {
        // Rounded to four decimals, with trailing zeros dropped and an invariant culture, so the
        // same input gives the same text on any machine.
        string R(double v) => Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        return Short(type + "|" + R(a.X) + "," + R(a.Y) + "," + R(a.Z) + "|" + R(b.X) + "," + R(b.Y) + "," + R(b.Z)
            + "|" + R(angle) + "|" + cardinal);
    }

    private static string Short(string text)
    {
        using var sha = System.Security.Cryptography.SHA1.Create();
        // The first eight bytes of the SHA-1 digest, as sixteen lowercase hex characters.
        return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Take(8).Select(x => x.ToString("x2")));
    }

    private static string Counted(int made, int updated, int same)
    {
        // Zero counts are left out: 2 made, 0 updated and 5 unchanged give «2 made, 5 unchanged»;
        // all zero gives «none».
        var parts = new List<string>();
        if (made > 0) parts.Add(made + " made");
        if (updated > 0) parts.Add(updated + " updated");
        if (same > 0) parts.Add(same + " unchanged");
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    /// <summary>
    /// Metres become whole millimetres with a sign: 0.015 gives «+15 mm» and −0.004 gives «−4 mm».
    /// </summary>
    private static string Signed(double m) => (m >= 0 ? "+" : "−") + Math.Round(Math.Abs(m) * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
}
