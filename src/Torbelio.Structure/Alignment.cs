using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torbelio.Structure;

/// <summary>
/// Where the ETABS model sits on the order's levels and grids. Stories are matched to the
/// order's levels, grids to the order's grids by their labels, and the grid system's rotation
/// and shift are worked out from those pairs. Every difference found is told in a conflict.
///
/// <para>The finished map: each axis is stretched between matched grids, then rotated and
/// translated; heights are interpolated between matched stories (and carried straight on
/// either side of their range). Unless the order wins, ETABS's heights and places are kept.</para>
/// </summary>
public sealed class Alignment
{
    public List<StoryMap> Stories { get; } = new List<StoryMap>();
    public List<GridMap> Grids { get; } = new List<GridMap>();
    public List<Conflict> Conflicts { get; } = new List<Conflict>();

    /// <summary>Degrees, counter-clockwise; the whole building's lines are turned this much.</summary>
    public double Rotation { get; private set; }
    /// <summary>After the turn.</summary>
    public double Dx { get; private set; }
    public double Dy { get; private set; }

    private List<(double From, double To)> _x = new List<(double, double)>();
    private List<(double From, double To)> _y = new List<(double, double)>();
    private List<(double From, double To)> _z = new List<(double, double)>();

    // ==================================================================================
    // Compute
    // ==================================================================================

    public static Alignment Compute(StructureModel model, OrderFrame order, AlignOptions options = null)
    {
        options = options ?? new AlignOptions();
        order = order ?? new OrderFrame();
        var a = new Alignment();

        a.MatchStories(model, order, options);
        a.MatchGrids(model, order, options);
        a.Build(options);
        return a;
    }

    // ---- stories: match ETABS's to the order's levels ---------------------------------------

    private void MatchStories(StructureModel model, OrderFrame order, AlignOptions options)
    {
        // Ours, the base datum first.
        var ours = new List<(string Name, double Z)> { (model.BaseName, model.BaseElevation) };
        // The base datum is matched first, like any story.
        ours.AddRange(model.Stories.Select(s => (s.Name, s.Elevation)));

        var levels = order.Levels ?? new List<OrderLevel>();
        var taken = new HashSet<OrderLevel>();
        var maps = new Dictionary<string, StoryMap>(StringComparer.OrdinalIgnoreCase);

        // 1. What was chosen is used; a level of that name must exist.
        foreach (var (name, z) in ours)
        {
            if (options.Stories == null || !options.Stories.TryGetValue(name, out var said)
                || string.IsNullOrWhiteSpace(said)) continue;
            // A chosen level may be one already taken; two stories on one level are caught after
            // all matching.
            var level = levels.FirstOrDefault(l => Labels.Same(l.Name, said));
            if (level != null)
            {
                maps[name] = new StoryMap { Story = name, Etabs = z, Level = level.Name,
                    Elevation = level.Elevation, How = "chosen" };
                taken.Add(level);
                continue;
            }
            // A number typed as an elevation, when no level of the order has that name.
            if (Labels.TryElevation(said, out var elev))
            {
                // Elevations within 0.5 mm count as the same level. With none found, a new level
                // is made at the typed height.
                var at = levels.FirstOrDefault(l => Math.Abs(l.Elevation - elev) < 0.0005);
                if (at != null) taken.Add(at);
                maps[name] = new StoryMap { Story = name, Etabs = z, Level = at?.Name ?? Labels.LevelName(elev),
                    Elevation = at?.Elevation ?? elev, New = at == null, How = "chosen" };
                continue;
            }
            // A choice that is neither a level's name nor an elevation stops the alignment.
            throw new ArgumentException("Story «" + name + "» was to be «" + said + "», but there is no level of that "
                + "name. Levels: " + string.Join(", ", levels.Select(l => "«" + l.Name + "»")) + ".");
        }

        // 2. A level of the same name and not yet taken.
        foreach (var (name, z) in ours)
        {
            if (maps.ContainsKey(name)) continue;
            var level = levels.FirstOrDefault(l => !taken.Contains(l) && Labels.Same(l.Name, name));
            if (level != null)
            {
                maps[name] = new StoryMap { Story = name, Etabs = z, Level = level.Name,
                    Elevation = level.Elevation, How = "name" };
                taken.Add(level);
            }
        }

        // 3. What is left pairs by height within the tolerance, the nearest first; a level
        //    that is not structural counts as a little farther off.
        var pairs = new List<(string Name, double Z, OrderLevel Level, double Off)>();
        foreach (var (name, z) in ours.Where(s => !maps.ContainsKey(s.Name)))
            foreach (var l in levels.Where(l => !taken.Contains(l)))
            {
                var off = Math.Abs(l.Elevation - z);
                if (off > options.LevelTolerance + 1e-9) continue;
                // A non-structural level is scored half a tolerance farther off. With a 0.05
                // tolerance, one 0.01 away scores 0.035 and loses to a structural level 0.03 away.
                pairs.Add((name, z, l, off + (l.Structural ? 0 : options.LevelTolerance / 2)));
            }
        // Pairing is greedy, nearest pair first. The level name breaks ties, so the result does
        // not depend on list order.
        foreach (var p in pairs.OrderBy(p => p.Off).ThenBy(p => p.Level.Name, StringComparer.Ordinal))
        {
            if (maps.ContainsKey(p.Name) || taken.Contains(p.Level)) continue;
            maps[p.Name] = new StoryMap { Story = p.Name, Etabs = p.Z, Level = p.Level.Name,
                Elevation = p.Level.Elevation, How = "elevation" };
            taken.Add(p.Level);
        }

        // 4. What nothing names is a level of its own, at ETABS's height.
        foreach (var (name, z) in ours)
            if (!maps.ContainsKey(name))
                maps[name] = new StoryMap { Story = name, Etabs = z, Level = name, Elevation = z,
                    New = true, How = "etabs" };

        // Stories keep ETABS's order, base first.
        foreach (var (name, _) in ours) Stories.Add(maps[name]);

        // ---- the account of it ---------------------------------------------------------
        foreach (var m in Stories)
        {
            if (m.How == "etabs")
            {
                // A story made into its own level is reported only when the order has levels.
                if (levels.Count > 0)
                    Conflicts.Add(new Conflict { Kind = "level", Subject = m.Story, Severity = "check",
                        Text = "Story «" + m.Story + "» (" + Labels.Elev(m.Etabs) + " in ETABS) matches no level of the "
                            + "order within " + Labels.Mm(options.LevelTolerance) + "; a level «" + m.Level + "» will be made at "
                            + Labels.Elev(m.Elevation) + "." });
                continue;
            }
            // Under 0.5 mm nothing is reported except a newly made level.
            if (Math.Abs(m.Delta) < 0.0005)
            {
                if (m.New)
                    Conflicts.Add(new Conflict { Kind = "level", Subject = m.Story, Severity = "info",
                        Text = "Story «" + m.Story + "» becomes a new level «" + m.Level + "» at " + Labels.Elev(m.Elevation) + "." });
                continue;
            }
            Conflicts.Add(new Conflict { Kind = "level", Subject = m.Story, Delta = m.Delta,
                Severity = options.OrderWins ? "moved" : "check",
                Text = "Story «" + m.Story + "» is at " + Labels.Elev(m.Etabs) + " in ETABS and " + Labels.Elev(m.Elevation)
                    + " in the order (level «" + m.Level + "»): "
                    + (options.OrderWins
                        ? "everything on it moves " + (m.Delta > 0 ? "up " : "down ") + Labels.Mm(Math.Abs(m.Delta)) + "."
                        : "ETABS's height is kept, as asked.") });
        }

        // Level names compare case-insensitively, so «L1» and «l1» clash.
        foreach (var clash in Stories.GroupBy(s => s.Level, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            throw new ArgumentException("Stories " + string.Join(" and ", clash.Select(s => "«" + s.Story + "»"))
                + " would both be level «" + clash.Key + "». Give one of them another level.");

        // Going up must stay going up; stretching must not fold a storey below the one under it.
        var byEtabs = Stories.OrderBy(s => s.Etabs).ToList();
        for (var i = 1; i < byEtabs.Count; i++)
            if (byEtabs[i].Elevation <= byEtabs[i - 1].Elevation)
                throw new ArgumentException("Story «" + byEtabs[i].Story + "» would be at " + Labels.Elev(byEtabs[i].Elevation)
                    + ", not above «" + byEtabs[i - 1].Story + "» at " + Labels.Elev(byEtabs[i - 1].Elevation)
                    + ". The stories must stay in their order.");
    }

    // ---- grids: the whole grid system, by the names on the grids, rotated together ----------

    private void MatchGrids(StructureModel model, OrderFrame order, AlignOptions options)
    {
        var orderGrids = new List<OrderGrid>(order.Grids ?? new List<OrderGrid>());
        // Only X and Y grids take part in alignment; general lines are reported and kept as they
        // are.
        var gs = model.Grids.Where(g => g.Axis == "X" || g.Axis == "Y").ToList();

        foreach (var g in model.Grids.Where(g => g.Axis != "X" && g.Axis != "Y"))
            Conflicts.Add(new Conflict { Kind = "grid", Subject = g.Label, Severity = "info",
                Text = "Grid «" + g.Label + "» is a general (slanted) line; it is drawn as ETABS has it and not used to align." });

        // 1. Every grid of ours that has one of the same name.
        //    The rotation is the median of the difference of the two directions each grid is
        //    in — read off its own ends.
        var pairs = new List<(GridLine E, OrderGrid O)>();
        foreach (var g in gs)
        {
            var og = orderGrids.FirstOrDefault(o => Labels.Same(o.Label, g.Label));
            if (og != null) pairs.Add((g, og));
        }
        var differences = new List<double>();
        foreach (var (g, og) in pairs)
        {
            var dx = og.X2 - og.X1; var dy = og.Y2 - og.Y1;
            // A zero-length order grid has no direction.
            if (Math.Sqrt(dx * dx + dy * dy) < 0.000001) continue;       // a grid of no length
            // The direction the order's grid is in, against one of ours of that name.
            differences.Add(Fold(Math.Atan2(dy, dx) * 180.0 / Math.PI - (g.Axis == "X" ? 90 : 0)));
        }
        // The median keeps one mislabelled grid from turning the whole system.
        Rotation = differences.Count == 0 ? 0 : Median(differences);
        // A turn under 0.0001° counts as none, so Turn returns points unchanged.
        if (Math.Abs(Rotation) < 0.0001) Rotation = 0;

        // 2. Each order grid, turned back by that angle, gives its ordinate; the median of the
        //    offsets on each axis is the shift.
        var measured = new List<(GridLine G, double Ordinate)>();
        foreach (var (g, og) in pairs)
        {
            // Once turned back into ETABS's orientation, the midpoint's X (for an X grid) or Y
            // (for a Y grid) is its ordinate there.
            var a = Turn(og.X1, og.Y1, -Rotation);      // read off in ETABS's own turn
            var b = Turn(og.X2, og.Y2, -Rotation);
            measured.Add((g, g.Axis == "X" ? (a.X + b.X) / 2 : (a.Y + b.Y) / 2));
        }
        // Offsets are order minus ETABS, per axis; grids with no match add nothing.
        var dX = measured.Where(p => p.G.Axis == "X").Select(p => p.Ordinate - p.G.Ordinate).ToList();
        var dY = measured.Where(p => p.G.Axis == "Y").Select(p => p.Ordinate - p.G.Ordinate).ToList();
        var x0 = dX.Count == 0 ? 0 : Median(dX);
        var y0 = dY.Count == 0 ? 0 : Median(dY);

        // 3. The shift, turned into the order's frame; then every grid's place.
        var shift = Turn(x0, y0, Rotation);
        // Shifts under a micrometre count as none.
        Dx = Math.Abs(shift.X) < 0.000001 ? 0 : shift.X;
        Dy = Math.Abs(shift.Y) < 0.000001 ? 0 : shift.Y;
        if (Rotation != 0 || Dx != 0 || Dy != 0)
            Conflicts.Add(new Conflict { Kind = "origin", Subject = "grids", Severity = "info",
                Text = "The order's grids are " + (Rotation != 0
                        ? "turned " + Rotation.ToString("0.###", CultureInfo.InvariantCulture) + "° and "
                        : "") + "shifted ("
                    + Labels.Mm(Dx) + ", " + Labels.Mm(Dy) + ") from ETABS's; the whole model is placed on them." });

        foreach (var g in gs)
        {
            var pair = measured.FirstOrDefault(p => ReferenceEquals(p.G, g));
            var m = new GridMap { Label = g.Label, Axis = g.Axis, Etabs = g.Ordinate, Ordinate = g.Ordinate, How = "etabs" };
            if (pair.G != null)
            {
                // The common shift is taken out here and added back through Dx and Dy in Map. What
                // remains is this grid's own difference from ETABS, spread by Stretch.
                m.Ordinate = pair.Ordinate - (g.Axis == "X" ? x0 : y0);
                m.How = "order";
            }
            // A typed ordinate wins over the matched one, and Map still turns and shifts it like
            // any other.
            if (options.Grids != null && options.Grids.TryGetValue(g.Label, out var chosen))
            {
                m.Ordinate = chosen;
                m.How = "chosen";
            }
            // Differences under 0.5 mm snap back to ETABS's value, so they move nothing.
            if (Math.Abs(m.Ordinate - m.Etabs) < 0.0005) m.Ordinate = m.Etabs;
            Grids.Add(m);
        }

        // Every typed label must name an X or Y grid of ETABS, or the whole alignment fails.
        foreach (var label in (options.Grids ?? new Dictionary<string, double>()).Keys)
            if (!gs.Any(g => Labels.Same(g.Label, label)))
                throw new ArgumentException("There is no grid «" + label + "» in ETABS. Its grids: "
                    + string.Join(", ", gs.Select(g => g.Label)) + ".");

        if (orderGrids.Count == 0 && gs.Count > 0)
        {
            var typed = Grids.Count(g => g.How == "chosen");
            Conflicts.Add(new Conflict { Kind = "grid", Subject = "grids", Severity = "info",
                Text = "This project has no grids yet, so ETABS's grids are made — "
                    + (typed > 0 ? typed + " of them at the positions typed in «Grids», the rest " : "")
                    + "where ETABS has them. If the order's grids are elsewhere, type the order's positions in «Grids» "
                    + "(or draw the order's grids in Revit first) and preview again." });
        }

        // 4. The information.
        foreach (var g in Grids)
        {
            var ax = g.Axis == "X" ? "x" : "y";
            if (g.How == "etabs")
            {
                if (orderGrids.Count > 0)
                    Conflicts.Add(new Conflict { Kind = "grid", Subject = g.Label, Severity = "info",
                        Text = "Grid «" + g.Label + "» is not in the order's grids; it is made where ETABS has it (" + ax + " = " + Labels.M(g.Etabs) + ")." });
                continue;
            }
            if (g.Delta == 0) continue;
            // A difference past GridWarning is always "check", even when the order wins.
            var big = Math.Abs(g.Delta) > options.GridWarning;
            Conflicts.Add(new Conflict { Kind = "grid", Subject = g.Label, Delta = g.Delta,
                Severity = big || !options.OrderWins ? "check" : "moved",
                Text = "Grid «" + g.Label + "» is at " + ax + " = " + Labels.M(g.Etabs) + " in ETABS and "
                    + Labels.M(g.Ordinate) + " in the order: "
                    + (options.OrderWins
                        ? "what is on it moves " + Labels.Mm(Math.Abs(g.Delta)) + "."
                        : "ETABS's place is kept, as asked.")
                    + (big ? " That is a lot — check it is the same grid." : "") });
        }

        // This is reported only when ETABS has no grid of that name at all, slanted ones included.
        foreach (var o in orderGrids)
            if (!gs.Any(g => Labels.Same(g.Label, o.Label)) &&
                !model.Grids.Any(g => Labels.Same(g.Label, o.Label)))
                Conflicts.Add(new Conflict { Kind = "grid", Subject = o.Label, Severity = "info",
                    Text = "The order has grid «" + o.Label + "», which ETABS does not; nothing is moved by it." });
    }

    // ==================================================================================
    // Build the map
    // ==================================================================================

    private void Build(AlignOptions options)
    {
        // This runs after the conflicts are written, so they quote the order's values. The
        // rotation and shift are not reset and still apply in Map.
        if (!options.OrderWins)
        {
            // ETABS's heights and places are kept.
            foreach (var m in Stories) m.Elevation = m.Etabs;
            foreach (var g in Grids) g.Ordinate = g.Etabs;
        }
        _x = Pairs(Grids.Where(g => g.Axis == "X").Select(g => (g.Etabs, g.Ordinate)));
        _y = Pairs(Grids.Where(g => g.Axis == "Y").Select(g => (g.Etabs, g.Ordinate)));
        _z = Pairs(Stories.Select(s => (s.Etabs, s.Elevation)));
    }

    /// <summary>
    /// Entries on the same ETABS value to 0.1 mm become one, with their targets averaged. For
    /// example, ordinates 5.01 and 5.03 on 5.000 give (5.000, 5.020). The list is sorted by ETABS
    /// value for Stretch and Height.
    /// </summary>
    private static List<(double From, double To)> Pairs(IEnumerable<(double, double)> pairs)
        => pairs.GroupBy(p => Math.Round(p.Item1, 4)).Select(g => (g.Key, g.Average(p => p.Item2)))
            .OrderBy(p => p.Key).ToList();

    /// <summary>An ETABS point on the order's drawings.</summary>
    public Point3 Map(Point3 p)
    {
        // A null point maps to null.
        if (p == null) return null;
        var x = Stretch(_x, p.X);
        var y = Stretch(_y, p.Y);
        var t = Turn(x, y, Rotation);
        // Results are rounded to 1e-6 m.
        return new Point3(Math.Round(t.X + Dx, 6), Math.Round(t.Y + Dy, 6), Math.Round(Height(p.Z), 6));
    }

    /// <summary>
    /// An ETABS height on the order's. Inside two stories it is read off their two levels;
    /// past either end it is carried straight on.
    /// </summary>
    public double Height(double z)
    {
        if (_z.Count == 0) return z;
        // Below the lowest story, and above the highest, heights move by that story's own
        // difference. For example, a lowest story at 0 → 0.05 puts −1 at −0.95.
        if (z <= _z[0].From) return _z[0].To + (z - _z[0].From);
        var last = _z[_z.Count - 1];
        if (z >= last.From) return last.To + (z - last.From);
        for (var i = 1; i < _z.Count; i++)
        {
            var a = _z[i - 1]; var b = _z[i];
            if (z > b.From + 1e-9) continue;
            if (Math.Abs(z - b.From) < 1e-9) return b.To;
            if (Math.Abs(z - a.From) < 1e-9) return a.To;
            // Keep the distance below the upper level while that stays above the lower one;
            // otherwise interpolate between the two.
            var up = b.To - (b.From - z);
            if (up > a.To) return up;
            return a.To + (z - a.From) * (b.To - a.To) / (b.From - a.From);
        }
        return z;
    }

    private static double Stretch(List<(double From, double To)> pairs, double v)
    {
        if (pairs.Count == 0) return v;
        // Outside the matched range, the end grid's difference carries on unchanged.
        if (v <= pairs[0].From) return v + (pairs[0].To - pairs[0].From);
        var last = pairs[pairs.Count - 1];
        if (v >= last.From) return v + (last.To - last.From);
        for (var i = 1; i < pairs.Count; i++)
        {
            var b = pairs[i];
            if (v > b.From) continue;
            var a = pairs[i - 1];
            // This guards the division when two ETABS ordinates coincide.
            if (Math.Abs(b.From - a.From) < 1e-9) return b.To;
            // The value is linear between neighbours, so (0, 0) and (6, 6.02) put 3 at 3.01.
            return a.To + (v - a.From) * (b.To - a.To) / (b.From - a.From);
        }
        return v;
    }

    /// <summary>The story whose level is at «orderZ» once the move is made, if any.</summary>
    public StoryMap StoryAt(double orderZ) => Stories.FirstOrDefault(s => Math.Abs(s.Elevation - orderZ) < 0.0005);
    public StoryMap StoryNamed(string name) => Stories.FirstOrDefault(
        s => string.Equals(s.Story, name, StringComparison.OrdinalIgnoreCase));
    public GridMap GridNamed(string label) => Grids.FirstOrDefault(g => Labels.Same(g.Label, label));

    /// <summary>
    /// A grid's line along a span, as one straight run on the order's grids, turned by the
    /// rotation and shifted.
    /// </summary>
    public (Point3 From, Point3 To) GridLineAt(GridMap g, double from, double to)
    {
        var a = g.Axis == "X" ? new Point3(g.Ordinate, from, 0) : new Point3(from, g.Ordinate, 0);
        var b = g.Axis == "X" ? new Point3(g.Ordinate, to, 0) : new Point3(to, g.Ordinate, 0);
        var p = Turn(a.X, a.Y, Rotation); var q = Turn(b.X, b.Y, Rotation);
        return (new Point3(p.X + Dx, p.Y + Dy, 0), new Point3(q.X + Dx, q.Y + Dy, 0));
    }

    // ---- plan geometry -----------------------------------------------------------------

    private static (double X, double Y) Turn(double x, double y, double degrees)
    {
        if (degrees == 0) return (x, y);
        var r = degrees * Math.PI / 180.0; var c = Math.Cos(r); var s = Math.Sin(r);
        // Positive degrees turn counter-clockwise.
        return (x * c - y * s, x * s + y * c);
    }

    /// <summary>
    /// A line's direction is only fixed modulo 180°, so angles fold into (−90°, 90°].
    /// </summary>
    private static double Fold(double degrees)
    {
        while (degrees > 90) degrees -= 180;
        while (degrees <= -90) degrees += 180;
        return degrees;
    }

    private static double Median(List<double> values)
    {
        var s = values.OrderBy(x => x).ToList();
        var n = s.Count;
        // An even count takes the mean of the two middle values.
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
    }
}
