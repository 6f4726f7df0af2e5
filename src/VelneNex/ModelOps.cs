/*
 * Carries out the model-building and editing ops listed in Table. Run looks up an op name
 * case-insensitively and hands the OpContext and Args to its handler. Each handler reads and
 * range-checks its arguments through Args, and resolves levels, types, views and selections
 * through the context. It then creates or changes elements in c.Doc, reports each through
 * c.Created or c.Changed, and ends with one c.Log line. Refusals are exceptions thrown from
 * c.Fail, or NeedsConfirm for a large delete. Creation ops share helpers for outlines, grid
 * crossings and name sequences; the editing ops share Movable, Order and Rename.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace VelneNex;

/// <summary>The model ops: drawing levels, grids, walls, slabs, columns, beams, openings, rooms, views, sheets, schedules and tags,
/// and editing what is selected. (The structural ones live in StructureOps.)</summary>
internal static class ModelOps
{
    /// <summary>Deletions larger than this ask the engineer first.</summary>
    private const int AskAbove = 25;

    // ---------- the levels ----------

    private static void Levels(OpContext c, Args a)
    {
        // The existing levels are used three times below: for the default start elevation, for the
        // naming pattern and its next number, and for the test that skips elevations that already
        // have a level.
        var existing = c.Find.Levels();

        // «at» wins over «count». When «at» is given, «count», «height» and «start» are not read.
        List<double> wanted;
        if (a.Has("at"))
        {
            wanted = a.Lengths("at", required: true, min: -1000, max: 1000);
        }
        else
        {
            var count = a.Int("count", required: true, min: 1, max: 100)!.Value;
            var height = a.Length("height", required: true, min: 0.5, max: 100)!.Value;
            // Without «start», the run continues one storey height above the highest existing
            // level. With the highest at 15 and height 3, count 2 gives 18 and 21. An empty model
            // starts at 0.
            var start = a.Length("start", required: false, min: -1000, max: 1000)
                        ?? (existing.Count > 0 ? Geo.M(existing.Max(l => l.Elevation)) + height : 0);
            // Evenly spaced: element i is start + i × height, so count 1 gives just the start.
            wanted = Enumerable.Range(0, count).Select(i => start + i * height).ToList();
        }

        // Names are paired with wanted elevations by index, so an elevation that is skipped below
        // still uses up its name.
        var names = a.Strs("names", false);
        if (names.Count > 0 && names.Count != wanted.Count)
            throw c.Fail($"«names» has {names.Count} names for {wanted.Count} levels.");

        // The numbering: the building's own pattern, so 7 .. 13 against a building with 1 .. 6.
        var prefix = a.Str("prefix", false, true) ?? LevelPrefix(existing);
        // The counter is read once and then advanced inside the loop, so several new levels number
        // on from each other, e.g. "Level 7", "Level 8".
        var number = NextNumber(existing.Select(l => l.Name), prefix);

        // The set is case-insensitive and grows as levels are made, so two new levels in one call
        // can't share a name either.
        var taken = new HashSet<string>(existing.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        // ViewKind throws when the model has no floor-plan type. With plans on, such a model fails
        // before any level is created.
        var planType = a.Bool("plans", true) ? ViewKind(c, ViewFamily.FloorPlan) : null;   // null: no plan asked, none attempted

        var made = new List<string>();
        var already = new List<string>();
        for (var i = 0; i < wanted.Count; i++)
        {
            var at = wanted[i];

            // a level already at that elevation is skipped, not made twice
            var same = existing.FirstOrDefault(l => Math.Abs(Geo.M(l.Elevation) - at) < 0.001);
            // Existing elevations go through Geo.M and are compared with the wanted value at a
            // tolerance of 0.001. The first level found within it is named in the skip list.
            if (same is not null) { already.Add($"{Geo.Metres(at)} («{same.Name}» is there)"); continue; }

            string name;
            // Generated names step over taken ones: with "Level 7" present, the do-while moves on
            // to "Level 8". Given names are not stepped over; a taken one is refused by the check
            // that follows.
            if (names.Count > 0) name = names[i];
            else do { name = prefix + number++; } while (taken.Contains(name));
            if (taken.Contains(name))
                throw c.Fail($"a level called «{name}» already exists.");

            // The name is set after creation because Level.Create takes only the elevation. The
            // name goes into taken straight away, for the next turn of the loop.
            var level = Level.Create(c.Doc, Geo.Ft(at));
            level.Name = name;
            taken.Add(name);
            c.Created(level);
            if (planType is not null)
            {
                // Each plan is made on the new level with the one view type found above.
                var plan = ViewPlan.Create(c.Doc, planType.Id, level.Id);
                c.Created(plan);
            }
            made.Add($"«{name}» at {Geo.Metres(at)}");
        }

        // Only an all-skipped run fails. A partly skipped run succeeds and lists the skipped
        // elevations in its log.
        if (made.Count == 0)
            throw c.Fail("every elevation asked for already has a level: " + string.Join(", ", already) + ".");

        c.Log($"{made.Count} level{(made.Count == 1 ? "" : "s")}: {string.Join(", ", made)}" +
              (planType is not null ? ", each with a floor plan" : "") +
              (already.Count > 0 ? $"; skipped {string.Join(", ", already)}" : ""));
    }

    /// <summary>The naming pattern of the building: "Level " from "Level 1" … "Level 6". With no numbered names, "Level ".</summary>
    private static string LevelPrefix(List<Level> existing)
    {
        // Counts how many level names use each prefix, so the most common pattern is the one
        // continued.
        var seen = new Dictionary<string, int>();
        foreach (var level in existing)
        {
            // Example: "Level 3" has the trailing digit "3", so at stops at 6 and the prefix is
            // "Level ". "Roof" has no trailing digits and "3" is all digits, so neither one
            // counts.
            var digits = Names.Digits(level.Name);
            var at = digits.Length;
            while (at > 0 && char.IsDigit(digits[at - 1])) at--;          // the number on the end
            if (at == digits.Length || at == 0) continue;                 // unnumbered, or number-only: nothing to imitate
            var prefix = level.Name[..at];
            seen[prefix] = seen.TryGetValue(prefix, out var n) ? n + 1 : 1;
        }

        // The prefix with the highest count wins.
        return seen.Count == 0 ? "Level " : seen.OrderByDescending(kv => kv.Value).First().Key;
    }

    /// <summary>The number after the highest number already in the names' pattern ("Level 6" → 7).</summary>
    private static int NextNumber(IEnumerable<string> names, string prefix)
    {
        // Starts at 0, so a model with no names in the pattern gets 1.
        int highest = 0;
        foreach (var name in names)
        {
            var digits = Names.Digits(name);
            // Prefix and name are compared case-insensitively, and the tail after the prefix must
            // parse as a whole integer. So "Level 6" gives 6, while "Level 6A" is passed over.
            // Example: "Level 2" and "Level 6" with prefix "Level " return 7.
            if (digits.StartsWith(Names.Digits(prefix), StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(digits[prefix.Length..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
                highest = Math.Max(highest, n);
        }
        return highest + 1;
    }

    /// <summary>The view type of a family in this model: Revit will not make a floor plan or a 3D view without one.</summary>
    private static ViewFamilyType ViewKind(OpContext c, ViewFamily family)
        => new FilteredElementCollector(c.Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
               .FirstOrDefault(t => t.ViewFamily == family)
           ?? throw c.Fail($"this model has no {family} view type.");

    // ---------- the setting-out ----------

    /// <summary>Grid lines at the given stations, both directions: verticals named from «startX», horizontals from «startY».</summary>
    private static void Grids(OpContext c, Args a)
    {
        // Each bay width must lie between 0.05 and 1000. Either list may be left out, but not
        // both.
        var bayX = a.Lengths("x", false, 0.05, 1000);   // bay widths: [6, 6, 6] is four lines, 6 apart
        var bayY = a.Lengths("y", false, 0.05, 1000);
        if (bayX.Count == 0 && bayY.Count == 0)
            throw c.Fail("give «x» and/or «y»: the bay widths, e.g. \"x\":[6,6,6] makes 4 grid lines 6 m apart.");

        // Without «origin», the first line of each direction sits at 0. Without «extend», the
        // lines reach 1.5 past the outermost crossing lines at both ends.
        var origin = a.Point("origin", false) ?? [0, 0];
        var overhang = a.Length("extend", false, 0, 100) ?? 1.5;
        // Example: x = [6, 6, 6] from origin x 0 gives stations 0, 6, 12 and 18, so four vertical
        // grids.
        var xs = Stations(origin[0], bayX);
        var ys = Stations(origin[1], bayY);
        // The verticals run between the first and last horizontal stations and the horizontals
        // between the first and last vertical ones, so both sets span the whole plot. With y
        // stations 0 and 6 and overhang 1.5, a vertical runs from −1.5 to 7.5.
        double y0 = ys.Count > 0 ? ys.First() : origin[1],
               y1 = ys.Count > 0 ? ys.Last() : origin[1] + 10;   // a verticals-only plot still needs a length on the verticals
        double x0 = xs.Count > 0 ? xs.First() : origin[0],
               x1 = xs.Count > 0 ? xs.Last() : origin[0] + 10;

        // Existing grid names, compared case-insensitively, so «a» clashes with an existing «A».
        var taken = new HashSet<string>(new FilteredElementCollector(c.Doc).OfClass(typeof(Grid)).Select(g => g.Name),
                                        StringComparer.OrdinalIgnoreCase);
        var namesX = Sequence(a.Str("startX", false, true) ?? "1", xs.Count);
        var namesY = Sequence(a.Str("startY", false, true) ?? "A", ys.Count);
        // All new names are checked before any grid is made, so a clash leaves the model with no
        // new grids.
        var clash = namesX.Concat(namesY).Where(taken.Contains).ToList();
        if (clash.Count > 0)
            throw c.Fail($"grids called {string.Join(", ", clash.Select(n => $"«{n}»"))} already exist — " +
                         "give «startX»/«startY» that continue after them.");

        for (var i = 0; i < xs.Count; i++)     // vertical grids, named along X, spanning the horizontals
        {
            // Both ends sit at z 0. Each vertical is a bound line from y0 − overhang to y1 +
            // overhang at its own x.
            var line = Line.CreateBound(new XYZ(Geo.Ft(xs[i]), Geo.Ft(y0 - overhang), 0),
                                        new XYZ(Geo.Ft(xs[i]), Geo.Ft(y1 + overhang), 0));
            var grid = Grid.Create(c.Doc, line);
            grid.Name = namesX[i];
            c.Created(grid);
        }
        for (var i = 0; i < ys.Count; i++)     // horizontal grids, named along Y, spanning the verticals
        {
            var line = Line.CreateBound(new XYZ(Geo.Ft(x0 - overhang), Geo.Ft(ys[i]), 0),
                                        new XYZ(Geo.Ft(x1 + overhang), Geo.Ft(ys[i]), 0));
            var grid = Grid.Create(c.Doc, line);
            grid.Name = namesY[i];
            c.Created(grid);
        }

        var reply = new List<string>();
        // Each station goes through Geo.R and is printed in the invariant culture, so decimals use
        // a point whatever the machine's locale.
        if (xs.Count > 0) reply.Add($"{xs.Count} grids {namesX.First()}–{namesX.Last()} at x = " +
                                    string.Join(", ", xs.Select(v => Geo.R(v).ToString(System.Globalization.CultureInfo.InvariantCulture))) + " m");
        if (ys.Count > 0) reply.Add($"{ys.Count} grids {namesY.First()}–{namesY.Last()} at y = " +
                                    string.Join(", ", ys.Select(v => Geo.R(v).ToString(System.Globalization.CultureInfo.InvariantCulture))) + " m");
        c.Log(string.Join("; ", reply));
    }

    /// <summary>The stations you get by walking the widths from the start: [6, 6, 6] from 0 gives 0, 6, 12, 18.</summary>
    private static List<double> Stations(double start, List<double> widths)
    {
        // No widths means no grids in that direction, not a single line at the start.
        if (widths.Count == 0) return [];
        var at = new List<double> { start };
        // Each station is the previous one plus the next bay, so n widths give n + 1 stations.
        foreach (var bay in widths) at.Add(at[^1] + bay);
        return at;
    }

    /// <summary>Names for a run of grids from «first»: a trailing number counts up and keeps its padding («A1» → «A2»,
    /// «007» → «008»), letters count like spreadsheet columns («A» → «B» … «Z» → «AA»), anything else gets 1, 2 … appended.</summary>
    internal static List<string> Sequence(string first, int count)
    {
        var names = new List<string>();
        // A zero or negative count returns an empty list.
        if (count <= 0) return names;

        // a trailing number: the rest of the name stays, the number counts up
        var digits = Names.Digits(first.Trim());
        // The trailing run of digits is found by walking back from the end of the Names.Digits
        // form of the trimmed name.
        int at = digits.Length;
        while (at > 0 && char.IsDigit(digits[at - 1])) at--;
        if (at < digits.Length)
        {
            var prefix = digits[..at];
            // Example: «A1» gives prefix "A", start 1 and width 1, so A1, A2, A3. «007» gives
            // width 3, so 007, 008. PadLeft never cuts, so 999 is followed by 1000.
            var start = int.Parse(digits[at..], System.Globalization.CultureInfo.InvariantCulture);
            var widthOfZero = digits.Length - at;   // keep the zero padding: 003, 004
            for (var i = 0; i < count; i++)
                names.Add(prefix + (start + i).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(widthOfZero, '0'));
            return names;
        }

        // letters only: A, B … Z, AA …, in the given case
        if (digits.Length > 0 && digits.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z'))
        {
            // Only reached when the name has no trailing number. Mixed names such as «A-» fail the
            // letters-only test and fall through to the last case.
            var upper = char.IsUpper(digits[0]);   // keep the engineer's case
            long n = 0;
            var letters = digits.ToUpperInvariant();
            // Bijective base 26: «AA» gives 1 × 26 + 1 = 27, and Letters(27 + i) then continues
            // AA, AB and so on.
            foreach (var ch in letters) n = n * 26 + (ch - 'A' + 1);   // A=1 … Z=26 … AA=27 (base 26, no zero level)

            for (var i = 0; i < count; i++)
            {
                var name = Letters(n + i);
                names.Add(upper ? name : name.ToLowerInvariant());
            }
            return names;
        }

        // Example: «X» gives X1, X2. An empty start gives 1, 2.
        for (var i = 0; i < count; i++) names.Add(digits + (i + 1));   // "X" → "X1", "X2" … no shared pattern to continue
        return names;
    }

    /// <summary>
    /// Each pass takes one letter from the least significant end. For k = 27: k-- gives 26, 26 % 26
    /// = 0 is 'A', and 26 / 26 = 1; then k-- gives 0, 'A' again, and 0 ends the loop, giving "AA".
    /// For 26: k-- gives 25, 'Z', and 25 / 26 = 0, giving "Z". Values below 1 give an empty string.
    /// </summary>
    private static string Letters(long k)
    {
        // k is 1-based: 1 → A … 26 → Z, 27 → AA (like spreadsheet column names)
        var s = "";
        for (; k > 0; k /= 26)
        {
            k--;                                   // to 0-based for this digit
            s = (char)('A' + (k % 26)) + s;
        }
        return s;
    }

    /// <summary>A walls-ish op's line: «rect» (closed, four sides), «path» (open or «closed»), or «lines» (a list of pairs —
    /// separate segments). Points are in metres.</summary>
    private static (List<(double[] a, double[] b)>? lines, bool closed) Outline(OpContext c, Args a)
    {
        // «rect» is checked first, then «path», then «lines». Only the first one present is used.
        var lines = new List<(double[] a, double[] b)>();

        if (a.Has("rect"))
        {
            var corners = Geo.Corners(a.Rect("rect", false));
            // The four corners are taken round in order, each joined to the next and the last back
            // to the first.
            for (var i = 0; i < 4; i++) lines.Add((corners[i], corners[(i + 1) % 4]));
            return (lines, true);
        }

        if (a.Has("path"))
        {
            var path = a.Points("path", required: true);
            var closed = a.Bool("closed", false);

            // Example: [[0,0],[5,0],[5,4],[0,0]] loses its repeated last point and becomes a
            // closed triangle of three segments. Only paths of three or more points are tested, so
            // [[0,0],[0,0]] keeps both points.
            if (path.Count > 2 && Same(path[0], path[^1]))   // a path ending where it began is closed, with no wall of zero length
            {
                path.RemoveAt(path.Count - 1);
                closed = true;
            }
            if (path.Count < 2) throw c.Fail("«path» needs at least two points.");

            for (var i = 0; i + 1 < path.Count; i++) lines.Add((path[i], path[i + 1]));
            // A closing segment is only added for three or more points. A two-point path asked to
            // be «closed» comes back as open, so walls built from it are not turned outward.
            if (closed && path.Count > 2) lines.Add((path[^1], path[0]));
            return (lines, closed && path.Count > 2);
        }

        if (a.Has("lines"))
        {
            // Read from the raw JSON because each entry is a pair of points, which the
            // single-point readers don't handle.
            var raw = a.Get("lines")!.Value;
            if (raw.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw c.Fail("«lines» is a list of [[x0,y0],[x1,y1]] pairs.");
            foreach (var pair in raw.EnumerateArray())
            {
                if (pair.ValueKind != System.Text.Json.JsonValueKind.Array || pair.GetArrayLength() != 2)
                    throw c.Fail("each of «lines» is a pair of points [[x0,y0],[x1,y1]].");
                lines.Add((a.ReadPoint(pair[0], "lines"), a.ReadPoint(pair[1], "lines")));
            }
            // Separate segments are never treated as closed, even when they happen to form a ring.
            return (lines, false);
        }

        return (null, false);   // nothing given: the caller says so
    }

    /// <summary>
    /// Compares the first two coordinates only, with a tolerance of 1e-6 on each; any third
    /// coordinate is ignored.
    /// </summary>
    private static bool Same(double[] p, double[] q) => Math.Abs(p[0] - q[0]) < 1e-6 && Math.Abs(p[1] - q[1]) < 1e-6;

    private static void Walls(OpContext c, Args a)
    {
        // A null line list means no outline key was given at all. An empty «lines» array comes
        // back as an empty list and ends in the zero-length failure below.
        var (lines, closed) = Outline(c, a);
        if (lines is null)
            throw c.Fail("give the walls' line: «rect» [x0,y0,x1,y1], «path» [[x,y],…], or «lines» [[[x,y],[x,y]],…] — in metres.");

        var level = c.Level("level", false);
        // The type is looked up within the walls category and the wall-type group. With no «type»
        // given, the choice is left to c.Find.Type.
        var wallType = c.Find.Type(a.Str("type", false, true), BuiltInCategory.OST_Walls, c.Fail,
                               ElementTypeGroup.WallType) as WallType;
        var structural = a.Bool("structural", false);

        var baseOffset = a.Length("baseOffset", required: false, min: -100, max: 100) ?? 0;   // metres above the level
        var top = a.Has("top") ? c.Find.Level(a.Str("top", false, true), c.Fail) : null;
        // Compared by elevation, so a top level at the same elevation is refused as well as a
        // lower one.
        if (top is not null && top.Elevation <= level.Elevation)
            throw c.Fail($"the top level «{top.Name}» is not above the base level «{level.Name}».");
        // Height defaults to 3 and governs only without a top level. With «top», it still goes
        // into Wall.Create and is then overridden by the top constraint set below.
        var height = a.Length("height", required: false, min: 0.05, max: 200) ?? 3;
        var topOffset = a.Length("topOffset", required: false, min: -100, max: 100) ?? 0;     // metres: how far above/below the top level
        var locationLine = LocationLine(c, a.Str("line", false, true));                        // nullable: say nothing, keep the type's

        // Every segment is drawn at the base level's own elevation. «baseOffset» lifts the wall
        // through its parameter, not by moving the line.
        var elevation = level.Elevation;
        var made = new List<Wall>();
        foreach (var (pa, pb) in lines)
        {
            // Zero-length segments are dropped silently, so a path with a repeated point still
            // makes its other walls.
            if (Same(pa, pb)) continue;                                                // a repeated or zero-length point
            var curve = Line.CreateBound(Geo.Xyz(pa, elevation), Geo.Xyz(pb, elevation));
            var w = Wall.Create(c.Doc, curve, wallType!.Id, level.Id,
                                Geo.Ft(height), Geo.Ft(baseOffset),                    // unconnected walls take an explicit height
                                false, structural);
            made.Add(w);
        }
        if (made.Count == 0) throw c.Fail("every segment has zero length.");
        // Regenerates so the new walls' geometry is up to date before Orientation is read for the
        // flip test below.
        c.Doc.Regenerate();

        // a closed outline: each wall is turned so that its exterior faces out of the outline
        if (closed)
        {
            // The outline's start points in the order drawn. The sign of Geo.SignedArea over them
            // decides which way round they run.
            var pts = lines.Select(s => s.a).ToList();
            var ccw = Geo.SignedArea(pts) > 0;                                  // which way round the outline runs
            foreach (var w in made)
            {
                var curve = ((LocationCurve)w.Location).Curve;
                var t = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                // Example: for an anticlockwise square whose bottom side runs from (0,0) to (5,0),
                // t = (5,0) and outward is (0,−5), pointing down and out of the square. Clockwise
                // outlines take the left-hand normal instead.
                var outward = ccw ? new XYZ(t.Y, -t.X, 0) : new XYZ(-t.Y, t.X, 0);   // right of the way round when anticlockwise, plan only
                // A wall whose Orientation has a negative dot product with outward is flipped.
                // Walls already facing out, or exactly perpendicular, are left as they are.
                if (w.Orientation.DotProduct(outward) < 0) w.Flip();
            }
        }

        // The top constraint and location line are set after the flips, then each wall is
        // reported.
        foreach (var w in made)
        {
            if (top is not null)   // a top level instead of a height: connect it and offset from it
            {
                // Setting the height type to a level changes the wall from an unconnected height
                // to a top constraint, so the height passed at creation no longer governs.
                w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(top.Id);
                w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(Geo.Ft(topOffset));       // metres: above (negative: below) the top level
            }
            // Aligned one wall at a time. Each Align regenerates, so a long run costs one
            // regeneration per wall.
            if (locationLine is { } ll) Align(c, w, ll);
            c.Created(w);
        }

        // Summed from the location curves after alignment, and passed through Geo.M for the
        // message.
        var total = made.Sum(w => ((LocationCurve)w.Location).Curve.Length);
        c.Log($"{made.Count} wall{(made.Count == 1 ? "" : "s")} «{Reader.Label(wallType)}» on «{level.Name}», " +
              (top is not null ? $"up to «{top.Name}»" + (Math.Abs(topOffset) > 1e-9 ? $" {(topOffset > 0 ? "+" : "")}{Geo.Metres(topOffset)}" : "") : $"{Geo.Metres(height)} high") +
              $", {Geo.Metres(Geo.M(total))} in all" + (closed ? ", closed, exterior facing out" : "") +
              (locationLine is not null ? $", located by {locationLine}" : "") + (structural ? ", structural" : ""));
    }

    /// <summary>«line»: which line of the wall the drawn outline is. By name, loosely. Unknown names are not guessed.</summary>
    private static WallLocationLine? LocationLine(OpContext c, string? word) => word is null ? null : Names.Loose(word) switch
    {
        "center" or "centre" or "centerline" or "wallcenterline" => WallLocationLine.WallCenterline,
        "corecenter" or "corecentre" or "corecenterline" or "core" => WallLocationLine.CoreCenterline,
        "finishexterior" or "exterior" or "outside" or "finishfaceexterior" => WallLocationLine.FinishFaceExterior,
        "inside" or "finishinterior" or "interior" or "finishfaceinterior" => WallLocationLine.FinishFaceInterior,
        "coreexterior" => WallLocationLine.CoreExterior,
        "coreinterior" => WallLocationLine.CoreInterior,
        _ => throw c.Fail($"«line» is center, core, exterior, interior, core-exterior or core-interior — not «{word}».")
    };

    /// <summary>Sets the wall's location line, then moves the wall back so its start point stays where it was drawn:
    /// changing the location line otherwise shifts the wall.</summary>
    private static void Align(OpContext c, Wall w, WallLocationLine line)
    {
        // The start point is read before the change, so the shift can be measured against it.
        var before = ((LocationCurve)w.Location).Curve.GetEndPoint(0);
        w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).Set((int)line);   // the wall's Location Line
        // Regenerated so the location curve reflects the new location line; read before this, the
        // curve would show no drift.
        c.Doc.Regenerate();
        var after = ((LocationCurve)w.Location).Curve.GetEndPoint(0);
        // The wall is moved back by the whole difference. Its location curve then starts at the
        // drawn point again, so the chosen line (say the exterior face) lies on the line that was
        // drawn. Shifts under 1e-9 are not moved.
        var drift = before - after;                                            // how far the start point moved
        if (drift.GetLength() > 1e-9) ElementTransformUtils.MoveElement(c.Doc, w.Id, drift);
    }

    private static void Slab(OpContext c, Args a, bool ceiling)
    {
        // One method serves both ops; kind only changes the words in the messages.
        var kind = ceiling ? "ceiling" : "floor";
        var slabType = c.Find.Type(a.Str("type", false, true),
                                   ceiling ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Floors, c.Fail,
                                   ceiling ? ElementTypeGroup.CeilingType : ElementTypeGroup.FloorType)!;
        // Ceilings default to 2.6 above their level and floors to 0. The same «offset» applies to
        // every room's slab.
        var above = a.Length("offset", required: false, min: -100, max: 100) ?? (ceiling ? 2.6 : 0);   // metres over the level; ceilings float

        // each outline is a set of closed loops on a level, with what it came from for the messages
        var set = new List<(Level level, IList<CurveLoop> loops, string what)>();

        if (a.Has("rooms"))
        {
            // Every selected spatial element gets its own slab on its own level, so rooms on
            // different levels give slabs on different levels.
            var rooms = c.Select("rooms").OfType<SpatialElement>().ToList();   // one slab per room
            if (rooms.Count == 0) throw c.Fail("«rooms» selects no rooms.");
            // Boundaries are taken at the finish face.
            var options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            foreach (var room in rooms)
            {
                var loops = new List<CurveLoop>();
                // Each boundary list becomes one CurveLoop, in the order Revit returns them. Empty
                // loops are dropped.
                foreach (var segments in room.GetBoundarySegments(options) ?? [])
                {
                    var loop = new CurveLoop();
                    foreach (var seg in segments) loop.Append(seg.GetCurve());
                    if (loop.Count() > 0) loops.Add(loop);   // a room's loops, outer loop first: the ring with a hole in it
                }
                if (loops.Count == 0) throw c.Fail($"room «{room.Name}» has no boundary — it is not placed, or not enclosed.");
                set.Add((room.Level, loops, $"room «{room.Name}»"));
            }
        }
        else
        {
            var level = c.Level("level", false);
            List<double[]> outline;
            // «rect» wins over «path». Either gives corner points, which become a single loop at
            // the level's elevation.
            if (a.Has("rect")) outline = Geo.Corners(a.Rect("rect", false));   // four corners
            else if (a.Has("path")) outline = a.Points("path", required: true);
            else throw c.Fail($"give the {kind}'s outline: «rect» [x0,y0,x1,y1], «path» [[x,y],…], or «rooms» (a selector of rooms).");
            // A closing repeat is dropped so the loop has no zero-length side. At least three
            // corners must then remain.
            if (outline.Count > 2 && Same(outline[0], outline[^1])) outline.RemoveAt(outline.Count - 1);   // a ring given closed: its first corner once
            if (outline.Count < 3) throw c.Fail("an outline needs at least three corners.");
            var loop = Geo.Loop(outline.Select(p => Geo.Xyz(p, level.Elevation)).ToList());
            set.Add((level, [loop], $"{outline.Count}-corner outline"));
        }

        var made = 0;
        // Validation runs on each outline just before its slab is made. If a later room's outline
        // fails, the slabs made earlier in this call already exist.
        foreach (var (level, loops, what) in set)
        {
            // checked before Revit is asked: closed, flat, not crossing itself
            if (!BoundaryValidation.IsValidHorizontalBoundary(loops))
                throw c.Fail($"the outline of {what} is not a valid {kind} boundary — it must be closed, flat, and not cross itself.");

            Element slab;
            if (ceiling)
            {
                slab = Ceiling.Create(c.Doc, loops, slabType.Id, level.Id);
                // The ceiling height is written even when it is 0, because ceilings default to 2.6
                // rather than 0. ?. skips the write if the parameter is absent.
                slab.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(Geo.Ft(above));
            }
            else
            {
                slab = Floor.Create(c.Doc, loops, slabType.Id, level.Id);
                // A floor's height offset is written only when it is not zero.
                if (Math.Abs(above) > 1e-9)
                    slab.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Geo.Ft(above));
                // The structural flag is only written when «structural» is given. Otherwise the
                // floor keeps whatever Floor.Create set.
                if (a.Has("structural")) slab.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(a.Bool("structural", false) ? 1 : 0);
            }
            c.Created(slab);
            made++;
        }
        // With one outline, the message names its source and level; with several, it says one per
        // room.
        c.Log($"{made} {kind}{(made == 1 ? "" : "s")} «{Reader.Label(slabType)}»" +
              (set.Count == 1 ? $" from the {set[0].what} on «{set[0].level.Name}»" : " — one per room") +
              (Math.Abs(above) > 1e-9 ? $", {Geo.Metres(above)} above the level" : ""));
    }

    // ---------- the structural frame ----------

    /// <summary>Which grid lines a frame op goes along: a list of names, or every straight grid when none are named.</summary>
    private static List<(Grid grid, Line line)> GridLines(OpContext c, List<string>? only)
    {
        // Curved grids are dropped here, so they never take part in crossings, beams or columns.
        var all = new FilteredElementCollector(c.Doc).OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.Curve is Line)
            .Select(g => (grid: g, line: (Line)g.Curve)).ToList();
        // The two-grid minimum is checked on the whole model before any names are resolved, so it
        // applies even when names are given.
        if (all.Count < 2) throw c.Fail("the model needs at least two straight grids to find intersections — make them with the «grids» op.");

        // A null or empty list means all straight grids.
        if (only is null || only.Count == 0) return all;

        var picked = new List<(Grid grid, Line line)>();
        foreach (var word in only)
        {
            // Each named grid must resolve with Sure, or Names.Explain builds the failure from the
            // grid names. The picked list keeps the order in which the names were given.
            var found = Names.Find(word, all, g => [g.grid.Name]);
            if (!found.Sure) throw c.Fail(Names.Explain(found, word, "grid", "grids", g => g.grid.Name, all.Select(g => g.grid.Name)));
            picked.Add(found.Item);
        }
        return picked;
    }

    /// <summary>The intersections of the grids (the layout's stations — a column stands at its own).</summary>
    private static List<XYZ> GridCrossings(OpContext c, List<string>? only)
    {
        // Every pair is tested once, so n grids cost n(n−1)/2 calls to Cross.
        var all = GridLines(c, only);
        var crossings = new List<XYZ>();
        for (var i = 0; i < all.Count; i++)
            for (var j = i + 1; j < all.Count; j++)
            {
                var at = Cross(all[i].line, all[j].line);
                // A crossing within Geo.Ft(0.005) of one already found is not added again, so
                // three grids through one point give one station.
                if (at is not null && !crossings.Any(q => q.DistanceTo(at) < Geo.Ft(0.005))) crossings.Add(at);   // several grids meeting at one point: one place
            }
        return crossings;
    }

    private static void Columns(OpContext c, Args a)
    {
        // Structural columns by default. «structural»: false switches to the architectural columns
        // category and a non-structural placement.
        var structural = a.Bool("structural", true);
        var category = structural ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_Columns;
        var type = c.Find.Symbol(a.Str("type", false, true), category, c.Fail)!;

        var bottom = c.Level("base", false);
        // The top is chosen in this order: a named «top» wins; otherwise «height» means no top
        // level; otherwise the level directly above the base, from c.Find.Above.
        var top = a.Has("top") ? c.Find.Level(a.Str("top", false, true), c.Fail)
                 : a.Has("height") ? null           // no top level: the height below runs it
                 : c.Find.Above(bottom!);           // none named, none asked: the level above
        // Only reached with neither «top» nor «height», when there is no level above the base.
        if (top is null && !a.Has("height"))        // and none to be found: you are on the roof
            throw c.Fail($"«{bottom!.Name}» is the top level — give «top» (a level) or «height».");
        if (top is not null && top.Elevation <= bottom!.Elevation)
            throw c.Fail($"the top level «{top.Name}» is not above «{bottom.Name}».");
        // Read even when a top level is set; in that case it is ignored.
        var height = a.Length("height", required: false, min: 0.1, max: 200);   // metres; used when there is no top level
        var baseOffset = a.Length("baseOffset", required: false, min: -100, max: 100) ?? 0;
        var topOffset = a.Length("topOffset", required: false, min: -100, max: 100) ?? 0;

        // which points: every grid intersection, or given ones
        List<XYZ> where;
        string whereWhat;
        if (a.Has("grid"))
        {
            var raw = a.Get("grid")!.Value;
            // «grid» is either true or a list of names; any other value, false included, fails.
            // With names, only crossings among the named grids count. With true, crossings of all
            // straight grids count.
            var names = raw.ValueKind == System.Text.Json.JsonValueKind.Array ? a.Strs("grid", false) : null;
            if (raw.ValueKind != System.Text.Json.JsonValueKind.True && names is null)
                throw c.Fail("«grid» is true (every intersection) or a list of grid names.");
            where = GridCrossings(c, names);
            whereWhat = "at " + (names is null ? "every grid intersection" : "the intersections of " + string.Join(", ", names));
        }
        else if (a.Has("at"))
        {
            where = a.Points("at", required: true).Select(p => Geo.Xyz(p, 0)).ToList();
            whereWhat = $"at {where.Count} point{(where.Count == 1 ? "" : "s")}";
        }
        else throw c.Fail("give «at» [[x,y],…] or «grid»: true.");

        if (where.Count == 0) throw c.Fail("there is nowhere to put them: no grid intersections were found.");

        // a column already standing there on this level is not doubled
        var existing = new FilteredElementCollector(c.Doc).OfCategory(category).WhereElementIsNotElementType()
            .Where(e => c.Find.LevelOf(e) == bottom!.Id).Select(Geo.Where).Where(p => p is not null).ToList();

        var made = 0;
        var skipped = 0;
        foreach (var p in where)
        {
            var at = new XYZ(p.X, p.Y, bottom!.Elevation);   // a column's point is its plan position, at the base level
            // Existing columns of the same category on the base level are compared by their
            // Geo.Where position, within Geo.Ft(0.01) on each plan axis. Elements with no position
            // are left out of that list.
            if (existing.Any(s => Math.Abs(s.X - at.X) < Geo.Ft(0.01) && Math.Abs(s.Y - at.Y) < Geo.Ft(0.01))) { skipped++; continue; }
            var fi = c.Doc.Create.NewFamilyInstance(at, type, bottom,
                                                    structural ? Autodesk.Revit.DB.Structure.StructuralType.Column : Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // The base offset is written on every new column, whether or not a top level is used.
            fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(Geo.Ft(baseOffset));
            if (top is not null)
            {
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(top.Id);
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(Geo.Ft(topOffset));
            }
            else
            {
                // Without a top level, the column is topped at its own base level and the offset
                // carries the height. baseOffset 0.2 and height 3 give a top offset of 3.2, so the
                // column is 3 tall, starting 0.2 up.
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(bottom.Id);   // no top level: topped at the base level, offset by the height
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(Geo.Ft(baseOffset + height!.Value));
            }
            c.Created(fi);
            made++;
        }
        // Fails only when every point was skipped. The count of skipped points goes into the
        // message.
        if (made == 0)
            throw c.Fail($"a column already stands at every one of those points ({skipped}) on «{bottom.Name}».");
        c.Log($"{made} column{(made == 1 ? "" : "s")} «{Reader.Label(type)}» {whereWhat}, «{bottom.Name}» → " +
              (top is not null ? $"«{top.Name}»" : Geo.Metres(height!.Value) + " high") +
              (skipped > 0 ? $" ({skipped} skipped: a column already stands there)" : ""));
    }

    private static void Beams(OpContext c, Args a)
    {
        // Beam types come from the structural framing category only.
        var type = c.Find.Symbol(a.Str("type", false, true), BuiltInCategory.OST_StructuralFraming, c.Fail)!;
        var level = c.Level("level", false);               // the level the beams sit at
        var offset = a.Length("offset", required: false, min: -100, max: 100) ?? 0;   // metres above the level
        // One height for every span; all beam ends are placed at z.
        var z = level.Elevation + Geo.Ft(offset);           // the beams' height

        var spans = new List<(XYZ a, XYZ b)>();
        string whereWhat;

        if (a.Has("grid"))
        {
            var raw = a.Get("grid")!.Value;
            var names = raw.ValueKind == System.Text.Json.JsonValueKind.Array ? a.Strs("grid", false) : null;
            if (raw.ValueKind != System.Text.Json.JsonValueKind.True && names is null)
                throw c.Fail("«grid» is true (along every grid) or a list of grid names.");
            var all = GridLines(c, null);
            // Crossings are taken against all grids, even when only some are named. So grid A,
            // crossed by grids 1 to 4, gives three beams: 1–2, 2–3 and 3–4.
            var crossings = GridCrossings(c, null);     // crossings with every grid, so a picked grid is split wherever any grid crosses it
            foreach (var (_, line) in names is null ? all : GridLines(c, names))
            {
                // A crossing counts as on the line if its distance to the line, measured at the
                // line's own height, is under Geo.Ft(0.005). The crossings are then sorted by
                // distance along the line from its first end.
                var along = crossings.Where(p => line.Distance(new XYZ(p.X, p.Y, line.GetEndPoint(0).Z)) < Geo.Ft(0.005))
                                     .OrderBy(p => (p - line.GetEndPoint(0)).DotProduct(line.Direction)).ToList();
                for (var i = 0; i + 1 < along.Count; i++)
                    spans.Add((new XYZ(along[i].X, along[i].Y, z), new XYZ(along[i + 1].X, along[i + 1].Y, z)));
            }
            whereWhat = "along " + (names is null ? "every grid" : "grids " + string.Join(", ", names)) + ", between intersections";
        }
        else if (a.Has("from") || a.Has("to"))
        {
            // Both points are required once either key is present, so «from» alone fails in the
            // point reader.
            spans.Add((Geo.Xyz(a.Point("from", true), z), Geo.Xyz(a.Point("to", true), z)));
            whereWhat = $"from {Wire(spans[0].a)} to {Wire(spans[0].b)}";
        }
        else if (a.Has("lines"))
        {
            var raw = a.Get("lines")!.Value;
            if (raw.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw c.Fail("«lines» is a list of [[x0,y0],[x1,y1]] pairs.");
            foreach (var pair in raw.EnumerateArray())
            {
                if (pair.ValueKind != System.Text.Json.JsonValueKind.Array || pair.GetArrayLength() != 2)
                    throw c.Fail("each of «lines» is a pair of points.");
                spans.Add((Geo.Xyz(a.ReadPoint(pair[0], "lines"), z), Geo.Xyz(a.ReadPoint(pair[1], "lines"), z)));
            }
            whereWhat = $"on {spans.Count} lines";
        }
        else throw c.Fail("give «from»/«to», «lines», or «grid»: true.");

        // Existing beam curves from the whole model, on any level. The duplicate test below
        // compares their ends.
        var existing = new FilteredElementCollector(c.Doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().Select(e => (e.Location as LocationCurve)?.Curve).OfType<Curve>().ToList();

        var made = 0;
        var skipped = 0;
        foreach (var (a0, b0) in spans)
        {
            // Spans shorter than Geo.Ft(0.05) are dropped and not counted as skipped.
            if (a0.DistanceTo(b0) < Geo.Ft(0.05)) continue;   // zero-length crossings and repeats
            // A span whose ends match an existing beam's ends, in either direction, is counted as
            // skipped.
            if (existing.Any(k => SameEnds(k, a0, b0))) { skipped++; continue; }
            var fi = c.Doc.Create.NewFamilyInstance(Line.CreateBound(a0, b0), type, level, Autodesk.Revit.DB.Structure.StructuralType.Beam);
            c.Created(fi);
            made++;
        }
        // When no beam is made, the message tells apart every span being a duplicate from there
        // being no spans at all.
        if (made == 0) throw c.Fail(skipped > 0 ? $"a beam already runs along every one of those spans ({skipped})." : "there are no spans to put a beam on.");
        c.Log($"{made} beam{(made == 1 ? "" : "s")} «{Reader.Label(type)}» on «{level.Name}» {whereWhat}" +
              (Math.Abs(offset) > 1e-9 ? $", {Geo.Metres(offset)} from the level" : "") +
              (skipped > 0 ? $" ({skipped} skipped: a beam already runs there)" : ""));
    }

    /// <summary>Does the curve run between the same two ends, either way round?</summary>
    private static bool SameEnds(Curve k, XYZ p, XYZ q)
    {
        // Plan coordinates must agree within Geo.Ft(0.01) on each axis, while heights may differ
        // by up to Geo.Ft(0.5). So a beam set slightly higher or lower still counts as already
        // there.
        var tol = Geo.Ft(0.01);   // 1 cm in plan; heights within half a metre
        bool Near(XYZ u, XYZ v) => Math.Abs(u.X - v.X) < tol && Math.Abs(u.Y - v.Y) < tol && Math.Abs(u.Z - v.Z) < Geo.Ft(0.5);
        var s = k.GetEndPoint(0); var e = k.GetEndPoint(1);
        // Matches either way round: start to p and end to q, or start to q and end to p.
        return Near(s, p) && Near(e, q) || Near(s, q) && Near(e, p);
    }

    /// <summary>The crossing of two grid lines, where they actually cross (anything beyond their ends is not one of theirs).</summary>
    private static XYZ? Cross(Line m, Line n)
    {
        // Works in plan only. The z of the endpoints is ignored and the result sits at z 0.
        var p0 = m.GetEndPoint(0); var p1 = m.GetEndPoint(1);
        var q0 = n.GetEndPoint(0); var q1 = n.GetEndPoint(1);
        var dax = p1.X - p0.X; var day = p1.Y - p0.Y;
        var dbx = q1.X - q0.X; var dby = q1.Y - q0.Y;
        // det is zero for parallel directions. The threshold is absolute, in squared model units.
        var det = dax * dby - day * dbx;      // the grids' 2-D cross product
        if (Math.Abs(det) < 1e-9) return null;   // parallel: no crossing
        // t and u are fractions along each line, 0 at its first end and 1 at its second. Example:
        // m from (0,0) to (10,0) and n from (4,−5) to (4,5) give det = 100, t = 0.4 and u = 0.5,
        // so the crossing is (4, 0).
        var t = ((q0.X - p0.X) * dby - (q0.Y - p0.Y) * dbx) / det;   // how far along the first grid
        var u = ((q0.X - p0.X) * day - (q0.Y - p0.Y) * dax) / det;   // how far along the second
        // The 1e-4 allowance lets grids that meet exactly at an end still count as crossing.
        if (t < -1e-4 || t > 1 + 1e-4 || u < -1e-4 || u > 1 + 1e-4) return null;   // beyond a grid's end: not an intersection
        return new XYZ(p0.X + t * dax, p0.Y + t * day, 0);
    }

    private static void Place(OpContext c, Args a)
    {
        // A given category narrows the type search. One without a built-in category searches as if
        // none were given.
        BuiltInCategory? category = null;
        if (a.Has("category"))
        {
            var cat = c.Find.Category(a.Str("category", false, true), c.Fail);
            category = cat.BuiltInCategory == BuiltInCategory.INVALID ? null : cat.BuiltInCategory;   // a category that is not built in carries none to search by
        }
        // Either «type» or a usable «category» must be present.
        if (!a.Has("type") && category is null) throw c.Fail("say which family «type» to place (or at least its «category»).");
        var symbol = c.Find.Symbol(a.Str("type", false, true), category, c.Fail)!;
        var level = c.Level("level", false);
        // Degrees here; they are turned into radians at the rotation below.
        var rotation = a.Angle("rotation", false);   // degrees about upward
        var sill = a.Length("sill", false, -10, 50);   // metres above the host's level (windows)

        // The family's placement type decides the route: wall-hosted, level-based,
        // work-plane-based, or refused.
        var hosted = symbol.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted;
        var placements = new List<FamilyInstance>();
        if (hosted)
        {
            // Hosts is lazy, so each opening is created as soon as its host and point are found. A
            // later failure inside Hosts comes after earlier openings were already made.
            foreach (var (wall, at) in Hosts(c, a, level))
            {
                var fi = c.Doc.Create.NewFamilyInstance(at, symbol, wall, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                placements.Add(fi);
            }
        }
        else if (symbol.Family.FamilyPlacementType is FamilyPlacementType.OneLevelBased or FamilyPlacementType.WorkPlaneBased)
        {
            foreach (var p in a.Points("at", required: true))
            {
                var at = Geo.Xyz(p, level.Elevation);
                // Level-based families are placed on the level. Work-plane-based ones go on the
                // level's plane reference, with the X axis as reference direction.
                var fi = symbol.Family.FamilyPlacementType is FamilyPlacementType.OneLevelBased
                    ? c.Doc.Create.NewFamilyInstance(at, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                    : c.Doc.Create.NewFamilyInstance(level.GetPlaneReference(), at, XYZ.BasisX, symbol);
                placements.Add(fi);
            }
        }
        else
        {
            throw c.Fail($"«{Reader.Label(symbol)}» is placed «{symbol.Family.FamilyPlacementType}» — this link places " +
                         "level-based families and wall-hosted ones (doors, windows); place this one in Revit.");
        }

        foreach (var fi in placements)
        {
            // The sill is written to every placed instance, not only windows; ?. skips instances
            // without that parameter.
            if (sill is not null) fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(Geo.Ft(sill.Value));
            // A rotation of zero is not applied, and instances without a point location are not
            // rotated.
            if (rotation is not null && Math.Abs(rotation.Value) > 1e-9
                && fi.Location is LocationPoint lp)
            {
                // The axis is the vertical through the instance's own point, so each instance
                // turns in place, anticlockwise seen from above for positive angles.
                var axis = Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ);
                ElementTransformUtils.RotateElement(c.Doc, fi.Id, axis, rotation.Value * Math.PI / 180.0);
            }
            c.Created(fi);
        }
        c.Log($"{placements.Count} × «{Reader.Label(symbol)}» on «{level.Name}»" +
              (hosted ? ", hosted in walls" : "") +
              (sill is not null ? $", sill {Geo.Metres(sill.Value)}" : "") +
              (rotation is not null ? $", rotated {rotation.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}°" : ""));
    }

    /// <summary>The walls a door or window goes in, and where: every wall the «wall» selector names — at each «at» projected
    /// onto it, at «offset» metres from its start, or at its middle — or, without «wall», the nearest wall to each «at».</summary>
    private static IEnumerable<(Wall wall, XYZ at)> Hosts(OpContext c, Args a, Level level)    // an iterator: the checks run as the openings are placed
    {
        // With «wall», every selected wall receives openings. Without it, each «at» point finds
        // its own wall.
        if (a.Has("wall"))
        {
            var walls = c.Select("wall").OfType<Wall>().ToList();
            if (walls.Count == 0) throw c.Fail("«wall» selects no walls.");
            // Read raw, so the word "center" can be told apart from a number.
            var offsetRaw = a.Get("offset");   // metres along the wall, measured from its start (every wall gets the same one)
            foreach (var wall in walls)
            {
                var curve = ((LocationCurve)wall.Location).Curve;
                if (a.Has("at"))                                     // positions instead of «offset»: each gets its own opening on the same wall
                    foreach (var p in a.Points("at", required: false))
                    {
                        // The point is moved to the height of the wall curve's start before
                        // projecting, so only its plan position matters. Every «at» point is
                        // placed on every selected wall.
                        var projection = curve.Project(Geo.Xyz(p, curve.GetEndPoint(0).Z));
                        yield return (wall, projection.XYZPoint);
                    }
                else if (!offsetRaw.HasValue || offsetRaw.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    && Names.Loose(offsetRaw.Value.GetString()!) == "center")
                    yield return (wall, curve.Evaluate(0.5, normalized: true));   // no «offset», or «offset» "center": the middle
                else
                {
                    // Example: along / curve.Length = 2 / 8 gives the normalized parameter 0.25, a
                    // quarter of the way along from the wall's start.
                    var along = Geo.Ft(a.ReadLength(offsetRaw.Value, "offset", 0, 1000));   // metres along → the curve parameter
                    // An offset past the end fails. 0 is the wall's start and its full length is
                    // its end.
                    if (along > curve.Length) throw c.Fail($"«offset» {Geo.Metres(Geo.M(along))} is past the end of a wall {Geo.Metres(Geo.M(curve.Length))} long.");
                    yield return (wall, curve.Evaluate(along / curve.Length, normalized: true));
                }
            }
            // Ends here, so the nearest-wall search below never runs when «wall» is given.
            yield break;
        }

        // by place: the wall each «at» stands on
        var spots = a.Points("at", false);
        if (spots.Count == 0) throw c.Fail("a door or window needs a host: give «wall» (a selector) or «at» points on walls.");
        // Candidates are walls on the given level that have a location curve.
        var candidates = new FilteredElementCollector(c.Doc).OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => w.LevelId == level.Id && w.Location is LocationCurve).ToList();
        foreach (var p in spots)
        {
            var spot = Geo.Xyz(p, level.Elevation);
            // nearest wall: the spot's plan position against each wall's line, at the wall's own height
            Wall? best = null;
            XYZ? bestAt = null;
            var bestDistance = double.MaxValue;
            foreach (var wall in candidates)
            {
                var curve = ((LocationCurve)wall.Location).Curve;
                // Same height trick as above: the spot is lifted to each wall's start height, so
                // the distance compared is a plan distance.
                var projection = curve.Project(new XYZ(spot.X, spot.Y, curve.GetEndPoint(0).Z));
                // Project can return null. Such walls, and walls no nearer than the best so far,
                // are passed over.
                if (projection is null || projection.Distance >= bestDistance) continue;
                best = wall; bestAt = projection.XYZPoint; bestDistance = projection.Distance;
            }
            // The nearest wall must lie within Geo.Ft(0.6) of the spot, or the op fails naming the
            // spot.
            if (best is null || bestDistance > Geo.Ft(0.6))   // within 0.6 m of a wall's line counts as on it
                throw c.Fail($"no wall on «{level.Name}» within 0.6 m of [{string.Join(", ", p.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))}] to host it.");
            yield return (best, bestAt!);
        }
    }

    // ---------- the rooms ----------

    /// <summary>Rooms on a level: one at each «at» (its plan position, named and numbered if given), or one in every enclosed
    /// area with no room in it yet. A point that is not inside any enclosed area is said so.</summary>
    private static void Rooms(OpContext c, Args a)
    {
        // «name» and «number» are read as lists, so a single value is a list of one.
        var level = c.Level("level", false);
        var names = a.Strs("name", false);
        var numbers = a.Strs("number", false);
        var made = new List<SpatialElement>();

        if (a.Has("at"))
        {
            var ats = a.Points("at", required: true);            // [x, y] in metres
            // A single name or number is shared out to all points. A longer list must match the
            // points one to one.
            if (names.Count > 1 && names.Count != ats.Count)
                throw c.Fail($"«name» has {names.Count} names for {ats.Count} points.");
            if (numbers.Count > 1 && numbers.Count != ats.Count)
                throw c.Fail($"«number» has {numbers.Count} numbers for {ats.Count} points.");
            for (var i = 0; i < ats.Count; i++)
            {
                var room = c.Doc.Create.NewRoom(level, new UV(Geo.Ft(ats[i][0]), Geo.Ft(ats[i][1])));   // UV holds feet (project units)
                if (names.Count > 0) room.Name = names.Count == 1 ? names[0] : names[i];
                // One number with several points is suffixed: «101» for three points gives 101-1,
                // 101-2 and 101-3. One number with one point is used as given.
                if (numbers.Count > 0) room.Number = numbers.Count == 1 && ats.Count == 1 ? numbers[0]
                                                     : numbers.Count == 1 ? numbers[0] + "-" + (i + 1) : numbers[i];
                made.Add(room);
            }
        }
        else
        {
            // Names and numbers only fit with points, so filling every area refuses them.
            if (names.Count > 0 || numbers.Count > 0)             // names and numbers are given afterwards
                throw c.Fail("«name»/«number» need «at» points — to fill every enclosed area, leave them out, then «rename» or «number» the rooms.");
            // A null result from NewRooms2 is treated as no rooms made.
            var ids = c.Doc.Create.NewRooms2(level) ?? [];          // every enclosed area, one room each; areas that already have one are left
            made.AddRange(ids.Select(id => c.Doc.GetElement(id)).OfType<SpatialElement>());
            if (made.Count == 0) throw c.Fail($"there is no enclosed area without a room on «{level.Name}» — rooms need walls (or " +
                                              "room separation lines) all round.");
        }
        // Regenerated once for all rooms, so their areas are current for the checks below.
        c.Doc.Regenerate();              // boundary and area are filled in on regeneration: read the areas now, not before
        if (a.Has("at"))
        {
            var ats = a.Points("at", required: false);   // the metres we sent, for the message
            for (var i = 0; i < made.Count; i++)
            {
                // Zero area means the point was not inside a closed area. The first such point
                // fails the whole op.
                if (made[i].Area <= 1e-9)                // not inside an enclosed area: a room with no area
                    throw c.Fail($"the point [{string.Join(", ", ats[i].Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))}] is not inside a closed area on " +
                                 $"«{level.Name}» — it may be on a wall or outside the walls. «at» is ONE point INSIDE each " +
                                 "room (its centre, say), never its corners; a room needs walls or room separation lines all round.");
                // Each room is tested against every earlier one: if an earlier room contains this
                // room's point, the two share a space. Example: three points in one area fail at
                // points 1 and 2.
                for (var j = 0; j < i; j++)   // both points inside the same enclosed area: two rooms of one space
                    if (made[j] is Room earlier && made[i].Location is LocationPoint p && earlier.IsPointInRoom(p.Point))
                        throw c.Fail($"points {j + 1} and {i + 1} of «at» are in the same enclosed area, which would make two rooms of one space. Give ONE point inside each room.");
            }
        }
        // Rooms are reported only after all the checks pass, so a failure comes before any
        // c.Created call.
        foreach (var room in made) c.Created(room);
        // Only rooms from NewRooms2 can reach here with zero area, since the «at» path has already
        // failed on those.
        var empty = made.Count(r => r.Area <= 1e-9);   // rooms with no area: not enclosed
        // The message lists at most six rooms, each with Revit's formatted area, and marks any
        // more with an ellipsis.
        c.Log($"{made.Count} room{(made.Count == 1 ? "" : "s")} on «{level.Name}»: " +
              string.Join(", ", made.Take(6).Select(r => $"«{r.Name}» {r.Number} {r.get_Parameter(BuiltInParameter.ROOM_AREA)?.AsValueString()}")) +
              (made.Count > 6 ? " …" : "") +
              (empty > 0 ? $" — {empty} not enclosed (area 0): check the walls round them" : ""));
    }

    // ---------- views, sheets, schedules ----------

    /// <summary>A new plan / ceiling / structural plan / 3D view («kind»), named and placed on a level where there is one. Sections and elevations
    /// are not here: they need a cut box drawn in Revit.</summary>
    private static void MakeView(OpContext c, Args a)
    {
        // The word is reduced with Names.Loose, so the cases below are written in that form.
        var kind = Names.Loose(a.Str("kind", false, true) ?? "plan");
        View view;
        switch (kind)
        {
            case "plan" or "floorplan" or "ceiling" or "ceilingplan" or "rcp" or "structural" or "structuralplan":
                // Words starting with "ceil", or "rcp", give a ceiling plan; words starting with
                // "struct" give a structural plan; the rest give a floor plan.
                var family = kind.StartsWith("ceil") || kind == "rcp" ? ViewFamily.CeilingPlan
                           : kind.StartsWith("struct") ? ViewFamily.StructuralPlan : ViewFamily.FloorPlan;
                var level = c.Level("level", false);
                // Plans need a level and a view type of the family. ViewKind fails if the model
                // has no such type.
                view = ViewPlan.Create(c.Doc, ViewKind(c, family).Id, level.Id);
                break;
            case "isometric" or "3d" or "threed":
                // 3D views aren't tied to a level, so «level» is not read for them.
                view = View3D.CreateIsometric(c.Doc, ViewKind(c, ViewFamily.ThreeDimensional).Id);
                break;
            default:
                throw c.Fail($"«kind» is plan, ceiling, structural or 3d — not «{a.Str("kind", false, true)}». " +
                             "(Sections and elevations need a box drawn in Revit.)");
        }

        // The view is renamed before the template is applied.
        if (a.Str("name", false, true) is { } name) Rename(c, view, name);
        if (a.Has("template")) ApplyTemplate(c, view, a.Str("template", false, true)!);
        var scale = a.Int("scale", false, 1, 100000);            // 1:50 is 50
        if (scale is not null) view.Scale = scale.Value;           // after the template, which may carry its own scale
        c.Created(view);
        // OpenAfter only asks for the view to be opened; the log says "to be opened".
        if (a.Bool("open", false)) c.OpenAfter(view);
        c.Log($"new {view.ViewType} «{view.Name}»" + (view.GenLevel is not null ? $" on «{view.GenLevel.Name}»" : "") +
              (scale is not null ? $", 1:{scale}" : "") + (a.Bool("open", false) ? ", to be opened" : ""));
    }

    /// <summary>«name» that Revit will hold as it is: nothing added, nothing renumbered — a duplicate or an otherwise
    /// refused name comes back as the question it is, with the name that was sent.</summary>
    private static void Rename(OpContext c, Element e, string name)
    {
        // Revit's refusal becomes a failure message that carries the requested name.
        try
        {
            e.Name = name;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)       // Revit refuses the name: duplicate, or not one it allows
        {
            throw c.Fail($"Revit would not call it «{name}»: {ex.Message} (a view or sheet name must be unique).");
        }
    }

    /// <summary>«template»: a view template by name, its settings applied to the new view.</summary>
    private static void ApplyTemplate(OpContext c, View view, string name)
    {
        // Every template view in the model, of any kind. The name must match exactly one, by
        // Names.Find's One.
        var templates = new FilteredElementCollector(c.Doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
        var found = Names.Find(name, templates, v => [v.Name]);
        if (!found.One) throw c.Fail(Names.Explain(found, name, "view template", "view templates", v => v.Name, templates.Select(v => v.Name)));
        // Assigned by id; whether the template suits this view type is left to Revit.
        view.ViewTemplateId = found.Item.Id;
    }

    /// <summary>A view's copy: a plain «duplicate», «detailing» (its annotations too), or «dependent» (a dependent view of it).</summary>
    private static void Duplicate(OpContext c, Args a)
    {
        // Templates are filtered out, and elements that are not views drop out through OfType.
        var views = c.Select("select").OfType<View>().Where(v => !v.IsTemplate).ToList();
        if (views.Count == 0) throw c.Fail("the selector picks no views.");
        var mode = Names.Loose(a.Str("mode", false, true) ?? "duplicate");
        // The Loose form of «mode» picks the option. Any other word fails before a copy is made.
        var option = mode switch
        {
            "detailing" or "withdetailing" => ViewDuplicateOption.WithDetailing,
            "dependent" or "asdependent" => ViewDuplicateOption.AsDependent,
            "duplicate" => ViewDuplicateOption.Duplicate,
            _ => throw c.Fail("«mode» is duplicate, detailing or dependent.")
        };
        var named = a.Str("name", false, true);                  // one given name: only with one view
        // A name is taken only with a single view. With several views, «suffix» gives each copy
        // its source name plus the suffix.
        if (named is not null && views.Count > 1) throw c.Fail($"one «name» for {views.Count} views — use «suffix» instead.");
        var suffix = a.Str("suffix", false, false);

        var made = new List<string>();
        foreach (var view in views)
        {
            // Checked view by view inside the loop, so if the third view can't be duplicated, the
            // first two copies already exist.
            if (!view.CanViewBeDuplicated(option))                 // some views cannot be copied that way: say so
                throw c.Fail($"«{view.Name}» cannot be duplicated {mode}.");
            // Duplicate returns the new id. The copy keeps the name Revit gives it unless «name»
            // or «suffix» is given.
            var copy = (View)c.Doc.GetElement(view.Duplicate(option));
            if (named is not null) Rename(c, copy, named);
            else if (suffix is not null) Rename(c, copy, view.Name + suffix);
            c.Created(copy);
            made.Add($"«{copy.Name}»");
        }
        c.Log($"{views.Count} view{(views.Count == 1 ? "" : "s")} duplicated ({mode}): " + string.Join(", ", made));
    }

    private static void Sheet(OpContext c, Args a)
    {
        // InvalidElementId here gives a sheet without a title block.
        var blockId = ElementId.InvalidElementId;
        var blockWhat = "no title block";
        var wanted = a.Str("titleblock", false, true);
        // A title block is used when one is named or when the model has any title block type.
        // c.Find.Symbol then picks it; with a null name, the choice is left to that lookup.
        if (wanted is not null || new FilteredElementCollector(c.Doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Any())
        {
            var block = c.Find.Symbol(wanted, BuiltInCategory.OST_TitleBlocks, c.Fail)!;
            blockId = block.Id; blockWhat = $"«{Reader.Label(block)}»";
        }

        // The sheet exists before it is numbered and named, so a refused number or name fails
        // after creation.
        var sheet = ViewSheet.Create(c.Doc, blockId);
        if (a.Str("number", false, true) is { } number)
        {
            try { sheet.SheetNumber = number; }                  // taken (sheet numbers are unique) or not accepted: the question, with the name
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            { throw c.Fail($"Revit would not number the sheet «{number}»: {ex.Message} (sheet numbers are unique)."); }
        }
        // «name» defaults to "Unnamed". The shared Rename turns a refusal into a failure.
        Rename(c, sheet, a.Str("name", false, true) ?? "Unnamed");
        c.Created(sheet);

        var placed = new List<string>();
        var views = a.Strs("views", false);
        if (views.Count > 0)
        {
            c.Doc.Regenerate();                                  // the sheet's outline is known once it is regenerated
            // All views are resolved before any is placed, so an unknown name fails with nothing
            // on the sheet.
            var found = views.Select(n => c.Find.View(n, c.Fail)).ToList();

            // the sheet's drawing area, in feet
            var area = sheet.Outline;
            // Min and Max are corners of the sheet outline, in the sheet's U and V.
            double left = area.Min.U, bottom = area.Min.V, right = area.Max.U, top = area.Max.V;
            if (right - left < 1e-6) { left = 0; bottom = 0; right = Geo.Ft(0.841); top = Geo.Ft(0.594); }   // no title block: a rough A1 canvas

            // A near-square grid: 5 views give 3 columns and 2 rows. View 4 (zero-based) falls in
            // column 1, row 1, the middle cell of the lower row. Each view is centred in its cell.
            var columns = (int)Math.Ceiling(Math.Sqrt(found.Count));
            var rows = (int)Math.Ceiling(found.Count / (double)columns);
            for (var i = 0; i < found.Count; i++)
            {
                var view = found[i];
                var column = i % columns;
                var row = i / columns;
                // Columns run left to right; rows start at the top edge and step down.
                var at = new XYZ(left + (right - left) * (column + 0.5) / columns,
                                 top - (top - bottom) * (row + 0.5) / rows, 0);   // rows of the grid running down the sheet
                if (view is ViewSchedule)
                    ScheduleSheetInstance.Create(c.Doc, sheet.Id, view.Id, at);   // a schedule goes on the sheet as it is: it has no plan
                else
                {
                    // Checked view by view, so views earlier in the list are already placed when a
                    // later one fails.
                    if (!Viewport.CanAddViewToSheet(c.Doc, sheet.Id, view.Id))   // already on a sheet, or a kind that cannot be placed
                        throw c.Fail($"«{view.Name}» cannot go on this sheet — a view can be on one sheet only (is it on another?), and sheets and templates cannot be placed.");
                    Viewport.Create(c.Doc, sheet.Id, view.Id, at);
                }
                placed.Add($"«{view.Name}»");
            }
        }
        if (a.Bool("open", false)) c.OpenAfter(sheet);
        c.Log($"sheet {sheet.SheetNumber} «{sheet.Name}» with {blockWhat}" +
              (placed.Count > 0 ? ", placed: " + string.Join(", ", placed) : "") +
              (a.Bool("open", false) ? ", to be opened" : ""));
    }

    /// <summary>A schedule of one category: the «fields» as columns (Revit names: Type, Level, Count, Length, Area…; a
    /// shared parameter by its name), «sort» the sorting-and-grouping order, «filter» the filters (field, op, value).</summary>
    private static void Schedule(OpContext c, Args a)
    {
        // Both the category and «fields» are required.
        var category = c.Find.Category(a.Str("category", true, true), c.Fail);
        var fields = a.Strs("fields", true);
        if (fields.Count == 0) throw c.Fail("«fields» lists the columns, e.g. [\"Type\", \"Level\", \"Count\"].");

        ViewSchedule schedule;
        // Revit's refusal to schedule the category becomes a failure naming the category.
        try { schedule = ViewSchedule.CreateSchedule(c.Doc, category.Id); }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { throw c.Fail($"Revit cannot schedule «{category.Name}»: {ex.Message}"); }
        if (a.Str("name", false, true) is { } scheduleName) Rename(c, schedule, scheduleName);
        var definition = schedule.Definition;
        // Fields are matched against what this category can schedule, by their display names.
        var ofTheCategory = definition.GetSchedulableFields().ToList();
        // Keyed by the word given in «fields», not by Revit's name. «sort» and «filter» instead
        // find fields by their names through FieldIn.
        var added = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);   // by the word that named it

        foreach (var name in fields)
        {
            var found = Names.Find(name, ofTheCategory, sf => [sf.GetName(c.Doc)]);
            if (!found.One) throw c.Fail(Names.Explain(found, name, "schedulable field", "fields of " + category.Name,
                                                       sf => sf.GetName(c.Doc), ofTheCategory.Select(sf => sf.GetName(c.Doc))));
            // Columns are added in the order of «fields».
            added[name] = definition.AddField(found.Item);
        }

        foreach (var name in a.Strs("sort", false))
        {
            var field = FieldIn(c, added, name);
            // Each «sort» entry adds one sort/group level, in the order given. The field must
            // already be a column.
            definition.AddSortGroupField(new ScheduleSortGroupField(field.FieldId));
        }

        var filter = a.Get("filter");
        var filters = 0;
        if (filter is not null)
        {
            // Either one filter object or an array of them; each becomes one ScheduleFilter.
            var conditions = filter.Value.ValueKind == System.Text.Json.JsonValueKind.Array
                ? filter.Value.EnumerateArray().ToList() : [filter.Value];
            foreach (var entry in conditions)
            {
                // ToCondition first maps a «field» key to «param». Condition.Parse then reads it,
                // and its errors are reported under «filter».
                var cond = Condition.Parse(ToCondition(entry), msg => c.Fail($"«filter»: {msg}"));
                var field = FieldIn(c, added, cond.Param);
                definition.AddFilter(Filter(c, field, cond));
                filters++;
            }
        }
        c.Created(schedule);
        if (a.Bool("open", false)) c.OpenAfter(schedule);
        c.Log($"schedule «{schedule.Name}» of {category.Name}: " + string.Join(", ", added.Values.Select(f => f.GetName())) +
              (a.Strs("sort", false).Count > 0 ? "; sorted by " + string.Join(", ", a.Strs("sort", false)) : "") +
              (filters > 0 ? $"; {filters} filter{(filters == 1 ? "" : "s")}" : "") +
              (a.Bool("open", false) ? ", to be opened" : ""));
    }

    /// <summary>A filter may name its field as «field» as well as «param».</summary>
    private static System.Text.Json.JsonElement ToCondition(System.Text.Json.JsonElement f)
    {
        // Values that are not objects, and conditions without «field», pass through unchanged.
        if (f.ValueKind != System.Text.Json.JsonValueKind.Object || !f.TryGetProperty("field", out var named)) return f;
        // Only «op» and «value» are carried over besides the field; any other property is dropped.
        var words = new Dictionary<string, object?> { ["param"] = named.GetString() };
        if (f.TryGetProperty("op", out var o)) words["op"] = o.GetString();
        if (f.TryGetProperty("value", out var v)) words["value"] = v;
        // Serialized and parsed again to get a JsonElement. Clone keeps that element usable apart
        // from its JsonDocument.
        return System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(words)).RootElement.Clone();
    }

    private static ScheduleField FieldIn(OpContext c, Dictionary<string, ScheduleField> added, string name)
    {
        // Matched against the fields' own names as the schedule reports them. Those names are
        // listed in the failure.
        var found = Names.Find(name, added.Values, f => [f.GetName()]);
        return found.One ? found.Item
            : throw c.Fail($"«{name}» is not one of this schedule's fields ({string.Join(", ", added.Values.Select(f => f.GetName()))}) — add it to «fields» first.");
    }

    private static ScheduleFilter Filter(OpContext c, ScheduleField field, Condition cond)
    {
        ScheduleFilterType type;
        // cond.Op is compared with these exact strings. The comparison ops go on to build a typed
        // filter below.
        switch (cond.Op)
        {
            case "=": type = ScheduleFilterType.Equal; break;
            case "!=": type = ScheduleFilterType.NotEqual; break;
            case ">": type = ScheduleFilterType.GreaterThan; break;
            case ">=": type = ScheduleFilterType.GreaterThanOrEqual; break;
            case "<": type = ScheduleFilterType.LessThan; break;
            case "<=": type = ScheduleFilterType.LessThanOrEqual; break;
            case "contains": type = ScheduleFilterType.Contains; break;
            case "!contains": type = ScheduleFilterType.NotContains; break;
            case "startswith": type = ScheduleFilterType.BeginsWith; break;
            case "empty": return new ScheduleFilter(field.FieldId, ScheduleFilterType.HasNoValue);
            // Any op not listed, including unknown words, becomes a has-value filter.
            default: return new ScheduleFilter(field.FieldId, ScheduleFilterType.HasValue);   // "notempty", "exists"
        }

        ForgeTypeId? spec = null;
        // A field without a spec falls through to the whole-number or text cases.
        try { spec = field.GetSpecTypeId(); } catch { /* category parameters have no SpecTypeId: words and whole numbers */ }
        // Measurable values go through Params.Internal with the field's spec. The filter fails if
        // no number can be read.
        if (spec is not null && UnitUtils.IsMeasurableSpec(spec))   // a length, area, volume, angle…: in SI
        {
            var value = Params.Internal(c.Doc, spec, cond.Value)
                        ?? throw c.Fail($"the filter on «{field.GetName()}» needs a number (in SI, or with a unit).");
            return new ScheduleFilter(field.FieldId, type, value);
        }
        // A JSON integer gives an integer filter. A non-integer number on a non-measurable field
        // goes on as text.
        if (cond.Value.ValueKind == System.Text.Json.JsonValueKind.Number && cond.Value.TryGetInt32(out var whole))
            return new ScheduleFilter(field.FieldId, type, whole);
        return new ScheduleFilter(field.FieldId, type, cond.ValueText);   // text
    }

    private static void Tag(OpContext c, Args a)
    {
        // Without «view», the active view is used.
        var view = a.Has("view") ? c.Find.View(a.Str("view", false, true), c.Fail) : c.Find.ActiveView;
        // Sheets, schedules, 3D views and templates are refused; view?.Name covers the case of no
        // active view.
        if (view is null || view is ViewSheet || view is ViewSchedule || view.ViewType is ViewType.ThreeD || view.IsTemplate)
            throw c.Fail($"tags go in a plan, section or elevation — the active view is «{view?.Name}» ({view?.ViewType}). Open a plan, or name one in «view».");

        List<Element> chosen;
        if (a.Has("select"))
        {
            // With «select», the selected elements are taken as they are, with no category or view
            // filter.
            chosen = c.Select("select");                                   // exactly these
        }
        else if (a.Has("category"))
        {
            var s = new Selector();
            s.Categories.Add(a.Str("category", false, true)!);
            // The selector's view is "active" when the target is the active view, and its name
            // otherwise.
            s.View = view.Id == c.Find.ActiveView?.Id ? "active" : view.Name;
            chosen = c.Find.Find(s, c.Fail, true);                         // every one visible in the view — then drop the tagged
        }
        else throw c.Fail("say what to tag: «category» (every one visible in the view) or «select».");

        var leader = a.Bool("leader", false);

        // already-tagged elements: any tag in the view already points at them
        var tagged = new HashSet<ElementId>();
        // Only tags in this view count, so an element tagged in another view still gets a tag
        // here.
        foreach (var tag in new FilteredElementCollector(c.Doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            foreach (var id in tag.GetTaggedLocalElementIds()) tagged.Add(id);
        foreach (var tag in new FilteredElementCollector(c.Doc, view.Id).OfCategory(BuiltInCategory.OST_RoomTags).OfType<RoomTag>())
            if (tag.Room is not null) tagged.Add(tag.Room.Id);

        var made = 0;
        var already = 0;
        foreach (var e in chosen)
        {
            // Elements already tagged are counted. Elements without a Geo.Where position are
            // skipped and not counted.
            if (tagged.Contains(e.Id)) { already++; continue; }
            var at = Geo.Where(e);
            if (at is null) continue;
            try
            {
                Element? tag;
                // Rooms get a room tag at their own position, as a UV in the view. Other elements
                // get a horizontal tag by category at their position, with a leader if «leader» is
                // true.
                if (e is Room room)
                    tag = c.Doc.Create.NewRoomTag(new LinkElementId(room.Id), new UV(at.X, at.Y), view.Id); // a room is tagged at its point
                else
                    tag = IndependentTag.Create(c.Doc, view.Id, new Reference(e), leader, TagMode.TM_ADDBY_CATEGORY,
                                                TagOrientation.Horizontal, at);
                if (tag is not null) { c.Created(tag); made++; }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)      // a category with no tag family loaded: Revit refuses
            {
                // The first refusal stops the op. Tags made before it have already been reported.
                throw c.Fail($"Revit would not tag {e.Category?.Name ?? "it"}: {ex.Message} (is a tag family for this category loaded? Insert ▸ Load Family ▸ Annotations)");
            }
        }
        c.Log($"{made} tag{(made == 1 ? "" : "s")} in «{view.Name}» on {OpContext.What(chosen)}" + (already > 0 ? $" ({already} already tagged)" : ""));
    }

    // ---------- running, and editing the selection ----------

    /// <summary>The ops this class runs.</summary>
    internal static IEnumerable<string> Implemented => Table.Keys;

    /// <summary>
    /// Op names are looked up case-insensitively through Table.
    /// </summary>
    public static void Run(OpContext c, Args a)
    {
        // An op with no entry fails through Args' own Fail, since no handler ran.
        if (!Table.TryGetValue(a.Op, out var run))
            throw a.Fail("this link has no body for the op — a bug on our side.");
        run(c, a);
    }

    /// <summary>A parameter's value on the selected elements: «value», or «add»/«multiply» on the current one. A type
    /// parameter is only changed with «onType», since it changes every element of the type.</summary>
    private static void Set(OpContext c, Args a)
    {
        // Elements come from c.Select. Elements that can't be edited are filtered out later, and
        // only when every match is an instance parameter.
        var elements = c.Select("select");
        var name = a.Str("param", true, true)!;
        // Exactly one of the three keys must be present. Its raw value is handed to Params.Set,
        // with the key as the mode.
        var given = new[] { "value", "add", "multiply" }.Where(a.Has).ToList();
        if (given.Count != 1) throw c.Fail("give exactly one of «value», «add» or «multiply».");
        var how = given[0];
        var value = a.Get(how)!.Value;
        var onType = a.Bool("onType", false);

        var without = new List<Element>();
        var onInstances = new List<(Element e, Parameter p)>();
        var onTypes = new Dictionary<ElementId, (Element e, Parameter p)>();
        foreach (var e in elements)
        {
            // Params.Find also reports whether the match lives on the element's type.
            var p = Params.Find(e, name, out var isType);
            if (p is null) without.Add(e);
            else if (isType)
            {
                var type = c.Doc.GetElement(e.GetTypeId());
                // Type parameters are keyed by type id, so ten walls of one type set that type
                // once. The type's parameter is looked up by definition name, falling back to the
                // one found on the element.
                onTypes[type.Id] = (type, type.LookupParameter(p.Definition.Name) ?? p);
            }
            else onInstances.Add((e, p));
        }

        if (onInstances.Count == 0 && onTypes.Count == 0)
        {
            // Suggestions are drawn from the first element's parameters only.
            var names = Params.NamesOn(elements[0]);
            var closest = Names.Closest(name, names, 5);
            throw c.Fail($"{OpContext.What(elements)} have no parameter «{name}»" +
                         (closest.Count > 0 ? " — closest: " + string.Join(", ", closest.Select(n => $"«{n}»")) : "") +
                         ". " + Names.List("some of their parameters", names, 20) + " Query list:\"params\" for all of them.");
        }

        // Only a change that touches instances alone is narrowed to editable elements. Elements
        // that c.Editable drops are left out without a failure.
        if (onInstances.Count > 0 && onTypes.Count == 0)
        {
            var free = new HashSet<ElementId>(c.Editable(onInstances.Select(x => x.e).ToList()).Select(e => e.Id));
            onInstances = onInstances.Where(x => free.Contains(x.e.Id)).ToList();
        }

        // Without «onType», any type parameter stops the whole op before anything is set, even if
        // some matches were instance parameters.
        if (onTypes.Count > 0 && !onType)
        {
            var typeIds = new HashSet<ElementId>(onTypes.Keys);
            // Counts every instance of those types in the model, then those not among the picked
            // elements, for the message.
            var inModel = new FilteredElementCollector(c.Doc).WhereElementIsNotElementType().Where(e => typeIds.Contains(e.GetTypeId())).Count();
            var picked = new HashSet<ElementId>(elements.Select(e => e.Id));
            var others = new FilteredElementCollector(c.Doc).WhereElementIsNotElementType().Count(e => typeIds.Contains(e.GetTypeId()) && !picked.Contains(e.Id));
            throw c.Fail($"«{name}» is a TYPE parameter of " +
                         string.Join(", ", onTypes.Values.Select(t => "«" + (t.e is ElementType et ? Reader.Label(et) : t.e.Name) + "»")) +
                         $": changing it changes every element of that type — {inModel} in the model" +
                         (others > 0 ? $", {others} of them not among the ones you picked" : "") +
                         ". Ask the engineer; to change the type send the op again with \"onType\": true, or to change only these give them another type with «retype».");
        }

        // Instances first, then types. The first problem stops the op, naming the element or type.
        foreach (var (e, p) in onInstances)
        {
            var problem = Params.Set(c.Doc, p, value, how);
            if (problem is not null) throw c.Fail($"{problem} (element {e.Id.Value})");
        }
        foreach (var (e, p) in onTypes.Values)
        {
            var problem = Params.Set(c.Doc, p, value, how);
            if (problem is not null) throw c.Fail($"{problem} (type «{e.Name}»)");
        }
        // Counts changed instances plus changed types.
        c.Changed(onInstances.Count + onTypes.Count);

        // The first changed parameter supplies the example value in the message.
        var sample = onInstances.Count > 0 ? onInstances[0].p : onTypes.Values.First().p;
        var result = how == "value" ? "→ " + Params.Format(sample)
                   : how == "add" ? "increased; now e.g. " + Params.Format(sample)
                   : "scaled; now e.g. " + Params.Format(sample);
        c.Log((onTypes.Count > 0 ? $"{onTypes.Count} type{(onTypes.Count == 1 ? "" : "s")}" + (onInstances.Count > 0 ? " and " : "") : "") +
              (onInstances.Count > 0 ? OpContext.What(onInstances.Select(x => x.e).ToList()) : "") +
              $": «{name}» {result}" +
              (without.Count > 0 ? $" — {without.Count} skipped, they have no «{name}»" : ""));
    }

    /// <summary>Gives the selected elements another type, one they can all take.</summary>
    private static void Retype(OpContext c, Args a)
    {
        // Only editable elements are retyped.
        var elements = c.Editable(c.Select("select"));
        var word = a.Str("type", true, true)!;

        // The union of types valid for any of the elements. The chosen type must then be valid for
        // each of them.
        var valid = new HashSet<ElementId>();
        foreach (var e in elements)
            foreach (var id in e.GetValidTypes()) valid.Add(id);
        var types = valid.Select(id => c.Doc.GetElement(id)).OfType<ElementType>().ToList();
        if (types.Count == 0) throw c.Fail($"{OpContext.What(elements)} have no type that can be changed.");

        // A type can be named by its own name or by its Reader.Label.
        var found = Names.Find(word, types, t => [t.Name, Reader.Label(t)]);
        if (!found.One) throw c.Fail(Names.Explain(found, word, "type", "types these can take", t => Reader.Label(t), types.Select(t => Reader.Label(t))));
        var target = found.Item;

        // Any element that can't take the target stops the op before anything changes.
        var cannot = elements.Where(e => !e.GetValidTypes().Contains(target.Id)).ToList();
        if (cannot.Count > 0)
            throw c.Fail($"«{Reader.Label(target)}» is not a type {OpContext.What(cannot)} can take — pick elements of one category.");

        // Elements already of the target type are left alone and only mentioned in the message.
        var ids = elements.Where(e => e.GetTypeId() != target.Id).Select(e => e.Id).ToList();
        if (ids.Count > 0) Element.ChangeTypeId(c.Doc, ids, target.Id);
        c.Changed(ids.Count);
        c.Log($"{OpContext.What(elements)} → «{Reader.Label(target)}»" +
              (ids.Count < elements.Count ? $" ({elements.Count - ids.Count} already were)" : ""));
    }

    /// <summary>A vector in metres, [x, y] or [x, y, z], in feet.</summary>
    private static XYZ Vector(OpContext c, Args a, string key)
    {
        var p = a.Point(key, true)!;
        // A two-value point gets z 0.
        return new XYZ(Geo.Ft(p[0]), Geo.Ft(p[1]), p.Length > 2 ? Geo.Ft(p[2]) : 0);
    }

    /// <summary>The ids of elements that may be moved: pinned ones are refused.</summary>
    private static List<ElementId> Movable(OpContext c, List<Element> elements)
    {
        // Any pinned element refuses the whole list, so nothing is moved.
        var pinned = elements.Where(e => e.Pinned).ToList();
        if (pinned.Count > 0)
            throw c.Fail($"{pinned.Count} of them are pinned in Revit ({OpContext.What(pinned)}). Unpin them first — Modify ▸ Unpin — or leave them out.");
        return elements.Select(e => e.Id).ToList();
    }

    private static void Move(OpContext c, Args a)
    {
        // Editable elements only; Movable then refuses pinned ones before the move.
        var elements = c.Editable(c.Select("select"));
        var by = Vector(c, a, "by");
        ElementTransformUtils.MoveElements(c.Doc, Movable(c, elements), by);
        c.Changed(elements.Count);
        c.Log($"{OpContext.What(elements)} moved by {Wire(by)}");
    }

    private static void Copy(OpContext c, Args a)
    {
        var elements = c.Select("select");
        var by = Vector(c, a, "by");
        // Between 1 and 50 copies.
        var count = a.Int("count", false, 1, 50) ?? 1;
        var ids = elements.Select(e => e.Id).ToList();

        var made = 0;
        // Copy i is offset from the originals by i × by: by [5, 0] and count 3 give copies at 5,
        // 10 and 15.
        for (var i = 1; i <= count; i++)   // each copy one more step along the vector
        {
            // Every id CopyElements returns is reported and counted in made.
            foreach (var id in ElementTransformUtils.CopyElements(c.Doc, ids, by * i))
            {
                c.Created(id);
                made++;
            }
        }
        c.Log($"{OpContext.What(elements)} copied {count}× by {Wire(by)} — {made} new elements");
    }

    private static void Rotate(OpContext c, Args a)
    {
        var elements = c.Editable(c.Select("select"));
        var degrees = a.Angle("angle", true)!.Value;
        var radians = degrees * Math.PI / 180.0;
        // The pinned check runs in both modes, even though «each» rotates by element id.
        var ids = Movable(c, elements);   // refuses pinned ones

        // «each» turns every element about the vertical through its own position. Elements without
        // a position are left as they are.
        if (a.Bool("each", false))
        {
            foreach (var e in elements)
            {
                var at = Geo.Where(e);
                if (at is null) continue;
                ElementTransformUtils.RotateElement(c.Doc, e.Id, Line.CreateBound(at, at + XYZ.BasisZ), radians);
            }
            c.Log($"{OpContext.What(elements)} each rotated {degrees.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}° about its own centre (anticlockwise seen from above)");
        }
        else
        {
            XYZ centre;
            var about = a.Point("about", false);
            // «about» is placed at z 0.
            if (about is not null) centre = Geo.Xyz(about, 0);
            else
            {
                // Otherwise the centre of the elements' combined Geo.Box, in plan at z 0.
                var box = Geo.Box(elements) ?? throw c.Fail("these elements have no extent to rotate about — give «about» [x, y].");
                centre = new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, 0);
            }
            ElementTransformUtils.RotateElements(c.Doc, ids, Line.CreateBound(centre, centre + XYZ.BasisZ), radians);
            c.Log($"{OpContext.What(elements)} rotated {degrees.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}° about {Wire(centre)} (anticlockwise seen from above)");
        }
        // Counts every selected element, including any left unrotated in «each» mode for lacking a
        // position.
        c.Changed(elements.Count);
    }

    /// <summary>Mirrors the selected elements about a grid, a line x = … or y = …, or a line through two points;
    /// as copies unless «copy» is false.</summary>
    private static void Mirror(OpContext c, Args a)
    {
        var copy = a.Bool("copy", true);
        // Mirroring in place needs editable elements; copying does not. Movable still refuses
        // pinned ones either way.
        var elements = copy ? c.Select("select") : c.Editable(c.Select("select"));
        var axis = a.Get("axis")
                   ?? throw c.Fail("«axis» is required: a grid's name, {\"x\": 5} (the line x = 5 m), {\"y\": 3}, or two points [[x,y],[x,y]].");

        XYZ origin, direction;
        string what;
        // A string names a grid. Objects with «x» or «y» give lines parallel to an axis. A
        // two-point array gives any line.
        if (axis.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var grids = new FilteredElementCollector(c.Doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
            var found = Names.Find(axis.GetString()!, grids, g => [g.Name]);
            if (!found.One) throw c.Fail(Names.Explain(found, axis.GetString()!, "grid", "grids", g => g.Name, grids.Select(g => g.Name)));
            if (found.Item.Curve is not Line line)
                throw c.Fail($"grid «{found.Item.Name}» is curved; mirror about a straight one.");
            // The grid's own direction, from its first end to its second.
            origin = line.GetEndPoint(0);
            direction = (line.GetEndPoint(1) - origin).Normalize();
            what = $"grid «{found.Item.Name}»";
        }
        else if (axis.ValueKind == System.Text.Json.JsonValueKind.Object && axis.TryGetProperty("x", out var x))
        {
            var at = a.ReadLength(x, "axis.x", -10000, 10000);
            // {"x": 5} gives a line along Y through x = 5, so elements are reflected across it
            // from left to right.
            origin = new XYZ(Geo.Ft(at), 0, 0);
            direction = XYZ.BasisY;
            what = "the line x = " + Geo.Metres(at);
        }
        else if (axis.ValueKind == System.Text.Json.JsonValueKind.Object && axis.TryGetProperty("y", out var y))
        {
            var at = a.ReadLength(y, "axis.y", -10000, 10000);
            origin = new XYZ(0, Geo.Ft(at), 0);
            direction = XYZ.BasisX;
            what = "the line y = " + Geo.Metres(at);
        }
        else if (axis.ValueKind == System.Text.Json.JsonValueKind.Array && axis.GetArrayLength() == 2)
        {
            origin = Geo.Xyz(a.ReadPoint(axis[0], "axis"), 0);
            var second = Geo.Xyz(a.ReadPoint(axis[1], "axis"), 0);
            if (origin.DistanceTo(second) < 1e-6) throw c.Fail("the two points of «axis» are the same point.");
            // The direction is flattened to plan, so the mirror plane is always vertical.
            direction = new XYZ(second.X - origin.X, second.Y - origin.Y, 0).Normalize();
            what = $"the line through {Wire(origin)} and {Wire(second)}";
        }
        else throw c.Fail("«axis» is a grid's name, {\"x\": 5}, {\"y\": 3}, or two points [[x,y],[x,y]].");

        // The normal is direction × Z, which is horizontal and perpendicular to the axis. For
        // direction Y it is X, so the plane is x = const.
        var plane = Plane.CreateByNormalAndOrigin(direction.CrossProduct(XYZ.BasisZ).Normalize(), origin);   // the vertical plane through the axis
        var copies = ElementTransformUtils.MirrorElements(c.Doc, Movable(c, elements), plane, copy);
        // MirrorElements returns the copies' ids when copying; a null result reports nothing.
        foreach (var id in copies ?? []) c.Created(id);
        if (!copy) c.Changed(elements.Count);
        c.Log(OpContext.What(elements) + (copy ? " mirrored as copies" : " mirrored in place") + " about " + what);
    }

    /// <summary>Deletes the selected elements. A large deletion, one that takes many dependants with it, or one among
    /// levels, views, grids, phases or types is only kept with «confirm».</summary>
    private static void Delete(OpContext c, Args a)
    {
        // Editable elements only.
        var elements = c.Editable(c.Select("select"));
        var confirmed = a.Bool("confirm", false);
        // Levels, views, grids, phases and element types always need confirmation, whatever the
        // count.
        var weighty = elements.Where(e => e is Level or View or Grid or Phase or ElementType).ToList();
        var what = OpContext.What(elements);
        var weightyWhat = weighty.Count > 0 ? OpContext.What(weighty) : null;

        var ids = elements.Select(e => e.Id).ToList();
        // The deletion is carried out first, because the returned ids are what tell how many
        // dependants go with it.
        var deleted = c.Doc.Delete(ids);
        // Example: 3 selected walls and 7 returned ids give 4 dependants.
        var dependants = Math.Max(0, deleted.Count - ids.Count);

        // Confirmation is needed above 25 selected, above 25 dependants, or for any weighty
        // element. «confirm»: true passes the check.
        if (!confirmed && (elements.Count > AskAbove || weighty.Count > 0 || dependants > AskAbove))
            throw new NeedsConfirm("Deleting " + what +
                (dependants > 0 ? $" would also delete {dependants} elements that depend on them (hosted doors and windows, tags, dimensions, views on a level…)" : "") +
                (weightyWhat is not null ? ". Among them are " + weightyWhat + " — deleting a level, view, grid or type takes everything drawn on it or made of it" : "") +
                ". It was NOT done. Ask the engineer to confirm; if they say yes, send the same delete again with \"confirm\": true.");

        // Counts the selected elements and every dependant.
        c.Reply.Deleted += deleted.Count;
        c.Log(what + " deleted" + (dependants > 0 ? $", and {dependants} elements that depended on them" : ""));
    }

    /// <summary>Renames the selected elements: one «name», or «find»/«replace» inside their names, with «prefix»/«suffix».</summary>
    private static void Rename(OpContext c, Args a)
    {
        // Editable elements only.
        var elements = c.Editable(c.Select("select"));
        var name = a.Str("name", false, true);
        var find = a.Str("find", false, false);
        var replace = a.Str("replace", false, false) ?? "";
        var prefix = a.Str("prefix", false, false) ?? "";
        var suffix = a.Str("suffix", false, false) ?? "";
        // At least one of «name», a non-empty «find», «prefix» or «suffix» must be given;
        // «replace» alone does nothing.
        if (name is null && string.IsNullOrEmpty(find) && prefix.Length == 0 && suffix.Length == 0)
            throw c.Fail("say the new «name», or «find»/«replace», or a «prefix»/«suffix».");
        // One fixed name is allowed only for a single element.
        if (name is not null && elements.Count > 1)
            throw c.Fail($"one «name» for {elements.Count} elements would give them all the same name — use «prefix», «suffix» or «find»/«replace», or «number».");

        var renamed = 0;
        var shown = new List<string>();
        foreach (var e in elements)
        {
            var old = e.Name;
            // Example: «find» "L1", «replace» "Level 1" and «prefix» "A-" turn "l1 Office" into
            // "A-Level 1 Office". find is case-insensitive, and the prefix goes on after the
            // replacement.
            var now = name ?? (!string.IsNullOrEmpty(find) ? old.Replace(find, replace, StringComparison.OrdinalIgnoreCase) : old);
            now = prefix + now + suffix;
            // Unchanged names are skipped and not counted. The first refusal from Revit stops the
            // op.
            if (now == old) continue;
            try { e.Name = now; }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            { throw c.Fail($"Revit would not rename «{old}» to «{now}»: {ex.Message}"); }
            renamed++;
            // Only the first three renames appear in the message.
            if (shown.Count < 3) shown.Add($"«{old}» → «{now}»");
        }
        c.Changed(renamed);
        c.Log($"{renamed} of {OpContext.What(elements)} renamed" +
              (shown.Count > 0 ? ": " + string.Join(", ", shown) + (renamed > 3 ? " …" : "") : ""));
    }

    /// <summary>Running numbers on the selected elements, in the «order» they stand in: «Number» for rooms and areas,
    /// «Sheet Number» for sheets, else «Mark», unless «param» says.</summary>
    private static void Number(OpContext c, Args a)
    {
        var elements = c.Editable(c.Select("select"));
        // The first element alone decides the default parameter for the whole selection.
        var first = elements[0];
        var param = a.Str("param", false, true) ?? (first is SpatialElement ? "Number" : first is ViewSheet ? "Sheet Number" : "Mark");
        var prefix = a.Str("prefix", false, false) ?? "";
        var suffix = a.Str("suffix", false, false) ?? "";
        var start = a.Int("start", false, 0, 1000000) ?? 1;
        var step = a.Int("step", false, 1, 1000) ?? 1;
        // last is the highest number that will be written. It sets the default padding.
        var last = start + step * (elements.Count - 1);
        // Example: start 1, step 1 and 12 elements give last 12, so digits 2 and numbers 01 to 12.
        // «digits» overrides this.
        var digits = a.Int("digits", false, 1, 8) ?? Math.Max(1, last.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        var order = a.Strs("order", false);
        // Default order: by level, then rows from the highest y down, then left to right within a
        // row.
        if (order.Count == 0) order = ["level", "-y", "x"];   // level by level, top row first, left to right

        var ordered = Order(c, elements, order);
        var n = start;
        string? firstText = null, lastText = null;
        foreach (var e in ordered)
        {
            var text = prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0') + suffix;
            var p = Params.Find(e, param, out var isType);
            if (p is null) throw c.Fail($"element {e.Id.Value} has no «{param}».");
            if (isType) throw c.Fail($"«{param}» is a type parameter — numbering is for instance parameters like Mark.");
            // Integer parameters receive the bare number, without prefix, suffix or padding. Other
            // parameters receive the padded text.
            var problem = p.StorageType == StorageType.Integer
                ? (p.Set(n) ? null : $"Revit would not take {n}.")
                : (p.Set(text) ? null : $"Revit would not take «{text}» for «{param}».");
            if (problem is not null) throw c.Fail($"{problem} (element {e.Id.Value})");
            firstText ??= text;
            lastText = text;
            n += step;
        }
        // The op stops at the first element without the parameter, or with a type parameter.
        // Elements before it have already been numbered.
        c.Changed(ordered.Count);
        c.Log($"{OpContext.What(elements)}: «{param}» {firstText} … {lastText} (order: {string.Join(", ", order)})");
    }

    /// <summary>The elements sorted by the keys in turn; every key but the last counts positions within 0.3 m as one.</summary>
    private static List<Element> Order(OpContext c, List<Element> elements, List<string> keys)
    {
        var rows = elements.Select(e =>
        {
            // Elements without a position sort as if they stood at the origin.
            var at = Geo.Where(e) ?? XYZ.Zero;
            var level = c.Doc.GetElement(c.Find.LevelOf(e)) as Level;
            // z is the level's elevation when the element has a level, and otherwise the
            // position's own height.
            return (e, x: Geo.M(at.X), y: Geo.M(at.Y), z: level?.Elevation ?? at.Z);
        }).ToList();

        IOrderedEnumerable<(Element e, double x, double y, double z)>? sorted = null;
        for (var i = 0; i < keys.Count; i++)
        {
            // Every key but the last is banded at 0.3, so near-equal rows or columns fall through
            // to the next key. The last key uses exact values.
            var band = i < keys.Count - 1 ? 0.3 : 0;
            Func<(Element e, double x, double y, double z), double> key = keys[i].Trim().ToLowerInvariant() switch
            {
                "level" => r => r.z,
                "x" => r => Band(r.x, band),
                "-x" => r => -Band(r.x, band),
                "y" => r => Band(r.y, band),
                "-y" => r => -Band(r.y, band),
                "id" => r => r.e.Id.Value,
                _ => throw c.Fail($"«order» keys are level, x, y, -x, -y and id — not «{keys[i]}».")
            };
            // The first key orders the elements; later keys break ties.
            sorted = sorted is null ? rows.OrderBy(key) : sorted.ThenBy(key);
        }
        // With no keys, the elements are sorted by id.
        return (sorted ?? rows.OrderBy(r => r.e.Id.Value)).Select(r => r.e).ToList();
    }

    /// <summary>
    /// Rounds to the nearest multiple of the band: with 0.3, y values 4.1 and 4.2 both become 4.2.
    /// Values on either side of a band's midpoint can still land in different bands even when they
    /// are less than 0.3 apart.
    /// </summary>
    private static double Band(double v, double band) => band <= 0 ? v : Math.Round(v / band) * band;

    /// <summary>Colours the selected elements in a model view: one «color», or a palette colour per value of «by»; «clear» removes it.</summary>
    private static void Color(OpContext c, Args a)
    {
        var elements = c.Select("select");
        // The same view choice as tagging, except that 3D views are allowed here.
        var view = a.Has("view") ? c.Find.View(a.Str("view", false, true), c.Fail) : c.Find.ActiveView;
        if (view is null || view is ViewSheet || view is ViewSchedule || view.IsTemplate)
            throw c.Fail("colours are set in a model view — a plan, section, elevation or 3D view. Open one, or name it in «view».");

        if (a.Bool("clear", false))
        {
            // An empty OverrideGraphicSettings resets the element's overrides in this view.
            foreach (var e in elements) view.SetElementOverrides(e.Id, new OverrideGraphicSettings());
            c.Changed(elements.Count);
            c.Log($"{OpContext.What(elements)}: colour overrides removed in «{view.Name}»");
            return;
        }

        var by = a.Str("by", false, true);
        if (by is not null && a.Has("color"))
            throw c.Fail("give «color» (one colour for all) or «by» (a colour per value) — not both.");
        // Solid fill is on by default.
        var fill = a.Bool("fill", true);
        var transparency = a.Int("transparency", false, 0, 100);
        var halftone = a.Bool("halftone", false);
        // The first solid fill pattern in the model. If there is none, only line colours are set.
        var solid = new FilteredElementCollector(c.Doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);

        // Builds one override per colour: projection and cut lines, solid surface and cut patterns
        // when filling, transparency when given, and halftone when asked for.
        OverrideGraphicSettings Look(Autodesk.Revit.DB.Color colour)
        {
            var look = new OverrideGraphicSettings();
            look.SetProjectionLineColor(colour);
            look.SetCutLineColor(colour);
            if (fill && solid is not null)
            {
                look.SetSurfaceForegroundPatternId(solid.Id);
                look.SetSurfaceForegroundPatternColor(colour);
                look.SetCutForegroundPatternId(solid.Id);
                look.SetCutForegroundPatternColor(colour);
            }
            if (transparency is not null) look.SetSurfaceTransparency(transparency.Value);
            if (halftone) look.SetHalftone(true);
            return look;
        }

        if (by is null)
        {
            // One colour for all. ParseColor fails if «color» is absent.
            var colour = ParseColor(c, a);
            var look = Look(colour);
            foreach (var e in elements) view.SetElementOverrides(e.Id, look);
            c.Changed(elements.Count);
            c.Log($"{OpContext.What(elements)} coloured {Hex(colour)} in «{view.Name}»");
            return;
        }

        // Values are grouped and sorted case-insensitively, and colours follow that order: the
        // first value gets red, the second green, and so on.
        var groups = elements.GroupBy(e => ValueFor(c, e, by)).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // Twelve colours; more distinct values fail before any element is coloured.
        if (groups.Count > Palette.Length)
            throw c.Fail($"«{by}» has {groups.Count} different values here — more than the {Palette.Length} colours that stay distinguishable. Narrow the selection.");

        var legend = new List<string>();
        for (var i = 0; i < groups.Count; i++)
        {
            var (colourName, red, green, blue) = Palette[i];
            var look = Look(new Autodesk.Revit.DB.Color(red, green, blue));
            foreach (var e in groups[i]) view.SetElementOverrides(e.Id, look);
            // An empty value is shown as "(empty)", with each group's element count.
            legend.Add($"{colourName} = «{(groups[i].Key.Length == 0 ? "(empty)" : groups[i].Key)}» ({groups[i].Count()})");
        }
        c.Changed(elements.Count);
        c.Log($"{OpContext.What(elements)} coloured by «{by}» in «{view.Name}»: " + string.Join("; ", legend));
    }

    /// <summary>An element's value of a field for grouping: its type, family, level or category, or a parameter's shown value.</summary>
    internal static string ValueFor(OpContext c, Element e, string field)
    {
        // The type, when there is one, feeds the "type" and "family" cases.
        var type = c.Doc.GetElement(e.GetTypeId()) as ElementType;
        switch (Names.Loose(field))
        {
            case "type":
                return type is null ? "" : Reader.Label(type);
            case "family":
                return type?.FamilyName ?? "";
            case "level":
                return c.Doc.GetElement(c.Find.LevelOf(e))?.Name ?? "";
            case "category":
                return e.Category?.Name ?? "";
            // Any other word is treated as a parameter name. A missing parameter groups under the
            // empty value.
            default:
                var p = Params.Find(e, field, out _);
                return p is null ? "" : Params.Format(p);
        }
    }

    /// <summary>«color»: [r, g, b], "#RRGGBB" or "#RGB", or a colour's name.</summary>
    private static Autodesk.Revit.DB.Color ParseColor(OpContext c, Args a)
    {
        // Fails when «color» is absent.
        var given = a.Get("color") ?? throw c.Fail("say the «color» — a name (red, blue…), \"#RRGGBB\", or [r, g, b].");

        // An array of exactly three numbers. Each is clamped to 0–255, so [300, −5, 128] gives
        // (255, 0, 128).
        if (given.ValueKind == System.Text.Json.JsonValueKind.Array && given.GetArrayLength() == 3
            && given.EnumerateArray().All(x => x.ValueKind == System.Text.Json.JsonValueKind.Number))
        {
            var rgb = given.EnumerateArray().Select(x => (byte)Math.Max(0, Math.Min(255, x.GetInt32()))).ToArray();
            return new Autodesk.Revit.DB.Color(rgb[0], rgb[1], rgb[2]);
        }

        var text = given.ValueKind == System.Text.Json.JsonValueKind.String ? given.GetString()!.Trim() : "";
        if (text.StartsWith("#") && (text.Length == 7 || text.Length == 4))
        {
            // The short form doubles each digit: "#f80" becomes "#ff8800".
            if (text.Length == 4) text = $"#{text[1]}{text[1]}{text[2]}{text[2]}{text[3]}{text[3]}";
            // Red comes from the top byte, green from the middle and blue from the low byte:
            // "#ff8800" gives 255, 136, 0.
            if (int.TryParse(text[1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex))
                return new Autodesk.Revit.DB.Color((byte)(hex >> 16), (byte)(hex >> 8 & 255), (byte)(hex & 255));
        }

        // Several names map to each RGB triple. Where a name also appears in Palette, it has the
        // same values there.
        var known = new Dictionary<string, (byte r, byte g, byte b)>
        {
            ["red"] = (230, 25, 75), ["قرمز"] = (230, 25, 75),
            ["green"] = (60, 180, 75), ["سبز"] = (60, 180, 75),
            ["blue"] = (0, 130, 200), ["آبی"] = (0, 130, 200),
            ["yellow"] = (255, 225, 25), ["زرد"] = (255, 225, 25),
            ["orange"] = (245, 130, 48), ["نارنجی"] = (245, 130, 48),
            ["purple"] = (145, 30, 180), ["بنفش"] = (145, 30, 180),
            ["cyan"] = (70, 200, 220),
            ["magenta"] = (240, 50, 230),
            ["pink"] = (250, 190, 212), ["صورتی"] = (250, 190, 212),
            ["gray"] = (128, 128, 128), ["grey"] = (128, 128, 128), ["خاکستری"] = (128, 128, 128),
            ["black"] = (0, 0, 0), ["مشکی"] = (0, 0, 0), ["سیاه"] = (0, 0, 0),
            ["white"] = (255, 255, 255), ["سفید"] = (255, 255, 255),
            ["brown"] = (170, 110, 40), ["قهوه\u200Cای"] = (170, 110, 40)
        };
        // Both sides are compared in their Names.Loose form, so variants that Loose evens out
        // still match.
        foreach (var (word, (r, g, b)) in known)
            if (Names.Loose(word) == Names.Loose(text))
                return new Autodesk.Revit.DB.Color(r, g, b);

        // Hex text that fails to parse also ends here.
        throw c.Fail($"«{text}» is not a colour this link knows: use a name (red, green, blue, yellow, orange, purple, gray…), \"#RRGGBB\", or [r, g, b].");
    }

    /// <summary>
    /// Two uppercase hex digits per channel: (255, 136, 0) gives "#FF8800".
    /// </summary>
    private static string Hex(Autodesk.Revit.DB.Color col) => "#" + col.Red.ToString("X2") + col.Green.ToString("X2") + col.Blue.ToString("X2");

    /// <summary>A point or vector in metres for the messages: [x, y] m, or [x, y, z] m when it has a height.</summary>
    internal static string Wire(XYZ v)
    {
        // The height is included only when it is non-zero, so plan points print as [x, y].
        var m = Geo.Wire(v, Math.Abs(v.Z) > 1e-9);
        return "[" + string.Join(", ", m.Select(x => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))) + "] m";
    }

    /// <summary>
    /// Keys are matched case-insensitively. "floor" and "ceiling" share Slab through a flag, and
    /// the last three ops are handled in StructureOps.
    /// </summary>
    private static readonly Dictionary<string, Action<OpContext, Args>> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["set"] = Set,
        ["retype"] = Retype,
        ["move"] = Move,
        ["copy"] = Copy,
        ["rotate"] = Rotate,
        ["mirror"] = Mirror,
        ["delete"] = Delete,
        ["rename"] = Rename,
        ["number"] = Number,
        ["color"] = Color,
        ["levels"] = Levels,
        ["grids"] = Grids,
        ["walls"] = Walls,
        ["floor"] = (c, a) => Slab(c, a, false),
        ["ceiling"] = (c, a) => Slab(c, a, true),
        ["columns"] = Columns,
        ["beams"] = Beams,
        ["place"] = Place,
        ["rooms"] = Rooms,
        ["view"] = MakeView,
        ["duplicate"] = Duplicate,
        ["sheet"] = Sheet,
        ["schedule"] = Schedule,
        ["tag"] = Tag,
        ["etabs"] = StructureOps.Etabs,
        ["reinforce"] = StructureOps.Reinforce,
        ["drawings"] = StructureOps.Drawings
    };

    /// <summary>Colours that stay distinguishable, for colouring by value.</summary>
    private static readonly (string name, byte r, byte g, byte b)[] Palette =
    [
        ("red", 230, 25, 75),
        ("green", 60, 180, 75),
        ("blue", 0, 130, 200),
        ("orange", 245, 130, 48),
        ("purple", 145, 30, 180),
        ("cyan", 70, 200, 220),
        ("magenta", 240, 50, 230),
        ("lime", 170, 210, 60),
        ("pink", 250, 190, 212),
        ("teal", 0, 128, 128),
        ("brown", 170, 110, 40),
        ("navy", 0, 0, 128)
    ];
}
