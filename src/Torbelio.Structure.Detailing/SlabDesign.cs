using System.Linq;
using System.Globalization;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// Design a slab mesh from the slab model's own shell forces: the steel each element needs per
/// face and direction, a heavier mesh where most of the slab needs more than the rules' one, and
/// extra bars over the zones the mesh still does not cover.
/// </summary>
internal static class SlabDesign
{
    /// <summary>The flexure factor.</summary>
    public const double Phi = 0.9;

    private sealed class Demand
    {
        public SlabElement E = null!;
        public Point3 At;
        public string Panel = "";
        public double Size;
        public bool Inadequate;
        /// <summary>The largest of the four steel needs.</summary>
        public double Max => Need.Max();
        /// <summary>Steel needed for each direction, m²/m: top/bottom × X/Y.</summary>
        public double[] Need = new double[4];
    }

    /// <summary>Face and direction of each of the four steel needs.</summary>
    private static readonly string[] Faces = { "top", "top", "bottom", "bottom" };
    private static readonly string[] Dirs = { "X", "Y", "X", "Y" };
    internal static string InCm2(double m2) => (m2 * 10000).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Check the mesh against the slab model, raise it when 95 % of the slab needs more, and add
    /// extra bars where it still falls short; the result goes into <paramref name="mesh"/>,
    /// <paramref name="extras"/> and <paramref name="notes"/>.
    /// </summary>
    public static void Check(SlabMesh mesh, AreaProperty prop, List<(Panel panel, List<Point3> pts)> panels, StructureModel model, SlabForces forces, Func<Point3, Point3> map, double turn, DetailingRules r, List<SlabExtra> extras, List<string> notes)
    {
        map ??= p => p;
        double fc = model.FindMaterial(prop.Material)?.Fc ?? 0;
        if (fc <= 0)
            fc = 25;
        double fy = RebarFy(model);
        double h = mesh.Thickness;

        // Every element of the slab model at this slab's level that lies inside one of its panels.
        var demands = new List<Demand>();
        foreach (var e in forces.Elements)
        {
            var at = map(new Point3(e.X, e.Y, e.Z));
            // Elements more than 50 mm from the mesh top, after mapping, belong to another level.
            if (Math.Abs(at.Z - mesh.Top) > 0.05)
                continue;                                          // a different level's slab
            var panel = panels.FirstOrDefault(p => SlabDetailer.Inside(at, p.pts));
            if (panel.panel == null)
                continue;
            // Size is floored at 50 mm so clusters and zones never have zero width.
            demands.Add(new Demand { E = e, At = at, Panel = panel.panel.Key, Size = Math.Max(0.05, e.Size) });
        }

        mesh.Check = new SlabCheck
        {
            Source = (forces.Source?.Title ?? "the shell model")
                        + (forces.Source?.Version != null ? " (ETABS " + forces.Source.Version + ")" : "")
                        + ", " + forces.Combos.Count + " combinations",
            Elements = demands.Count,
        };
        if (demands.Count == 0)
        {
            notes.Add(mesh.Mark + " at " + Labels.Elev(mesh.Top) + ": the slab model has no slab here, so the mesh is the rules' and not checked.");
            return;
        }

        Needs(demands, mesh.Diameter, h, r.SlabCover, fc, fy, turn);

        var check = mesh.Check;
        // Only the bottom needs set the typical value, and each element is weighted by its plan
        // area Size².
        check.Typical = Percentile(demands.Select(x => (Math.Max(x.Need[2], x.Need[3]), x.Size * x.Size)).ToList(), 0.95);

        string rulesMesh = mesh.Text;
        if (mesh.Capacity < check.Typical - 1e-9)
        {
            // Smallest diameter up to 16 mm that meets the need at the mesh's spacing.
            int d = r.Sizes.Where(s => s >= Bars.Mm(mesh.Diameter) && s <= 16)
                         .OrderBy(s => s)
                         .FirstOrDefault(s => r.Area(s / 1000.0) / mesh.Spacing >= check.Typical - 1e-9);
            if (d > 0)
                mesh.Diameter = d / 1000.0;
            else
            {
                mesh.Diameter = 16 / 1000.0;
                // No size up to 16 mm is enough at this spacing. So 16 mm bars close up towards
                // area / typical need, no closer than 0.10 m.
                mesh.Spacing = Math.Max(0.10, Bars.Down(r.Area(0.016) / check.Typical, r.SpacingStep));
            }
            // This is set only when the mesh changed; the note reads null as the rules' mesh being
            // enough.
            check.RulesMesh = rulesMesh;
            // Bar length in metres is area × layers / spacing plus the lap share. For example, 50
            // m², 2 layers, 0.15 m and 10 % give 733.3 m.
            mesh.Length = Math.Round(mesh.Area * mesh.Layers / mesh.Spacing * (1 + r.SlabLapShare), 1);
            // The effective depths depend on the bar diameter, so the needs are worked out again
            // for the new mesh.
            Needs(demands, mesh.Diameter, h, r.SlabCover, fc, fy, turn);
        }
        check.TopX = demands.Max(x => x.Need[0]);
        check.TopY = demands.Max(x => x.Need[1]);
        check.BottomX = demands.Max(x => x.Need[2]);
        check.BottomY = demands.Max(x => x.Need[3]);
        check.TooThin = demands.Count(x => x.Inadequate);

        // Extra bars over each zone where the mesh falls short of the need, one face and
        // direction at a time.
        var x0 = panels.Min(p => p.pts.Min(q => q.X));
        double y0 = panels.Min(p => p.pts.Min(q => q.Y));
        double x1 = panels.Max(p => p.pts.Max(q => q.X));
        double y1 = panels.Max(p => p.pts.Max(q => q.Y));
        // The letter runs over all four faces and directions, so every zone of this mesh gets its
        // own mark.
        int letter = 0;
        for (int k = 0; k < 4; k++)
        {
            // Without a top layer the mesh gives nothing to the top needs; every other case counts
            // the full mesh capacity.
            double give = Faces[k] == "top" && !mesh.TopLayer ? 0 : mesh.Capacity;
            // Elements needing infinite steel are left out here and reported as too thin instead.
            var clusters = Clusters(demands.Where(x => x.Need[k] > give + 1e-7 && !double.IsInfinity(x.Need[k])).ToList());
            foreach (var cluster in clusters)
            {
                double need = cluster.Max(x => x.Need[k]);
                double spacing = mesh.Spacing;
                double d = r.Sizes.Where(s => s >= 8 && s <= 20).OrderBy(s => s).Select(s => s / 1000.0)
                             .FirstOrDefault(s => give + r.Area(s) / spacing >= need - 1e-9);
                if (d <= 0)
                {
                    d = 0.02;
                    // Even 20 mm bars at the mesh spacing fall short, so they close up to cover
                    // the shortfall, never closer than 0.075 m.
                    spacing = Math.Max(0.075, Bars.Down(r.Area(d) / Math.Max(1e-9, need - give), r.SpacingStep));
                }
                // The bars run on past the zone by their anchorage, at least 0.30 m.
                var anchor = r.Lap(d, 0, 0, true);
                double tail = Math.Max(Faces[k] == "top" ? anchor.AnchorTop : anchor.AnchorBottom, 0.30);
                double cx0 = cluster.Min(x => x.At.X - x.Size / 2), cx1 = cluster.Max(x => x.At.X + x.Size / 2);
                double cy0 = cluster.Min(x => x.At.Y - x.Size / 2), cy1 = cluster.Max(x => x.At.Y + x.Size / 2);
                // The tail is added only along the bars' own direction.
                if (Dirs[k] == "X") { cx0 -= tail; cx1 += tail; } else { cy0 -= tail; cy1 += tail; }
                // Keep the bars within the cover of the panels under the zone.
                var under = panels.Where(p => SlabDesign.Overlaps(p.pts, cx0, cy0, cx1, cy1)).ToList();
                var sheet = under.Count == 0 ? (x0, y0, x1, y1) : (under.Min(p => p.pts.Min(q => q.X)), under.Min(p => p.pts.Min(q => q.Y)),
                                                                     under.Max(p => p.pts.Max(q => q.X)), under.Max(p => p.pts.Max(q => q.Y)));
                cx0 = Math.Max(cx0, sheet.Item1 + r.SlabCover);
                cx1 = Math.Min(cx1, sheet.Item3 - r.SlabCover);
                cy0 = Math.Max(cy0, sheet.Item2 + r.SlabCover);
                cy1 = Math.Min(cy1, sheet.Item4 - r.SlabCover);
                var s = Shrink(under.Select(p => p.pts).ToList(), cx0, cy0, cx1, cy1, r.SlabCover);
                cx0 = s.Item1; cy0 = s.Item2; cx1 = s.Item3; cy1 = s.Item4;
                // A zone under 50 mm either way is dropped before a letter is used.
                if (cx1 - cx0 < 0.05 || cy1 - cy0 < 0.05)
                    continue;
                double along = Dirs[k] == "X" ? cx1 - cx0 : cy1 - cy0;
                double across = Dirs[k] == "X" ? cy1 - cy0 : cx1 - cx0;
                // Marks run a to z, then two letters, so the 27th zone gets "aa" and the 28th
                // "ab". Count is the bars across plus one; for example, 1.20 m at 0.15 m gives 9.
                var extra = new SlabExtra
                {
                    Mark = mesh.Mark + (letter >= 26 ? ((char)('a' + letter / 26 - 1)).ToString() : "") + (char)('a' + letter++ % 26),
                    Mesh = mesh.Mark, Top = mesh.Top,
                    Face = Faces[k], Direction = Dirs[k],
                    Diameter = d, Spacing = spacing, X0 = cx0, Y0 = cy0, X1 = cx1, Y1 = cy1,
                    Need = need, MeshGives = give,
                    Count = Math.Max(1, (int)Math.Floor(across / spacing + 1e-9) + 1),
                    Length = Bars.Up(along, r.Round),
                };
                extra.Panels.AddRange(cluster.Select(x => x.Panel).Distinct());
                extras.Add(extra);
            }
        }

        // The extras list may already hold other meshes' bars, so only this mesh's bars are
        // reported.
        var made = extras.Where(x => x.Mesh == mesh.Mark).ToList();
        notes.Add(mesh.Mark + " at " + Labels.Elev(mesh.Top) + " checked with " + check.Source + " (" + check.Elements + " elements): it needs at most top " + InCm2(check.TopX) + "/" + InCm2(check.TopY)
                  + ", bottom " + InCm2(check.BottomX) + "/" + InCm2(check.BottomY) + " cm²/m (X/Y), 95 % of it at most " + InCm2(check.Typical) + "; " + mesh.Text
                  + " gives " + InCm2(mesh.Capacity) + " cm²/m" + (check.RulesMesh != null ? " — the rules' " + check.RulesMesh + " was not enough" : " — enough")
                  + (made.Count > 0 ? "; " + made.Count + " zone(s) get extra bars (" + string.Join(", ", made.Select(x => x.Mark + " " + x.Text)) + ")" : "") + ".");
        if (check.TooThin > 0)
            notes.Add(mesh.Mark + ": " + check.TooThin + " element(s) of the slab model have more moment than a " + Bars.Mm(h) + " mm slab can carry with any steel — check the slab's thickness there.");
    }

    /// <summary>Steel each demand needs per face and direction, with the X bars in the outer
    /// layer and the Y bars in the inner one.</summary>
    private static void Needs(List<Demand> demands, double db, double h, double cover, double fc, double fy, double turn)
    {
        // X bars sit outside the Y bars, one full bar deeper in. For example, h 0.20, cover 0.025
        // and 10 mm bars give 0.170 and 0.160 m.
        double outer = h - cover - db / 2, inner = h - cover - 1.5 * db;
        foreach (var d in demands)
        {
            var e = d.E;
            // Each direction's moment is raised by the twisting moment and floored at zero, so a
            // direction with no tension on a face needs no steel there.
            var x0 = Math.Max(0, e.M11Max + e.M12Abs);                    // positive M11 → bottom
            var x1 = Math.Max(0, -e.M11Min + e.M12Abs);                   // negative M11 → top
            var y0 = Math.Max(0, e.M22Max + e.M12Abs);
            var y1 = Math.Max(0, -e.M22Min + e.M12Abs);

            // Turn the element's local moments onto the plan axes: aligned or square elements map
            // directly, skewed ones take the larger of both directions.
            var a = ((e.Angle + turn) % 180 + 180) % 180;
            double topX, topY, bottomX, bottomY;
            // Within 1° of 0° or 180° the axes line up; within 1° of 90° X and Y swap.
            if (a < 1 || a > 179) { topX = x1; topY = y1; bottomX = x0; bottomY = y0; }
            else if (Math.Abs(a - 90) < 1) { topX = y1; topY = x1; bottomX = y0; bottomY = x0; }
            else { topX = topY = Math.Max(x1, y1); bottomX = bottomY = Math.Max(x0, y0); }

            // This is reset on each pass, since Needs runs again after the mesh is raised.
            d.Inadequate = false;
            d.Need[0] = Steel(topX, outer, fc, fy, d);
            d.Need[1] = Steel(topY, inner, fc, fy, d);
            d.Need[2] = Steel(bottomX, outer, fc, fy, d);
            d.Need[3] = Steel(bottomY, inner, fc, fy, d);
        }
    }

    /// <summary>
    /// Tension steel per metre of slab width by the rectangular stress block. Zero without moment
    /// or depth; <see cref="double.PositiveInfinity"/> when no steel can make the section work,
    /// and then a <see cref="Demand"/> owner is marked inadequate.
    /// </summary>
    /// <param name="d">Effective depth, m.</param><param name="m">Moment, kN·m per metre of slab width.</param>
    internal static double Steel(double m, double d, double fc, double fy, object? owner = null)
    {
        if (m <= 1e-9)
            return 0;
        if (d <= 0)
            return 0;
        // This is the moment per metre over φd², in MPa. For example, 20 kN·m/m at d = 0.17 m
        // gives 20 000 / (0.9 × 0.0289) ≈ 0.769 MPa.
        double mu = m * 1e3 / (Phi * d * d) / 1e6;          // kN·m/m → MPa
        // Below zero, the stress block cannot reach the moment whatever the steel.
        double k2 = 1 - 2 * mu / (0.85 * fc);
        if (k2 < 0)
        {
            if (owner is Demand taken)
                taken.Inadequate = true;
            return double.PositiveInfinity;
        }
        // Continuing the example with fc = 25 and fy = 420, √(1 − 1.538/21.25) ≈ 0.963. So As ≈
        // 0.0506 × 0.037 × 0.17 ≈ 0.000317 m²/m, or 3.2 cm²/m.
        return 0.85 * fc / fy * (1 - Math.Sqrt(k2)) * d;     // m²/m
    }

    /// <summary>Fy of the model's reinforcement — the largest used by a concrete part, else the
    /// largest rebar in the model, else 400.</summary>
    private static double RebarFy(StructureModel model)
    {
        var used = model.Sections.Select(s => s.Concrete?.LongMaterial).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        double max = used.Select(n => model.FindMaterial(n)?.Fy ?? 0).DefaultIfEmpty(0).Max();
        if (max <= 0)
            max = model.Materials.Where(m => m.Kind == "rebar").Select(m => m.Fy).DefaultIfEmpty(0).Max();
        return max > 0 ? max : 400;
    }

    /// <summary>The need that a given share of the slab's area stays within, so a few extreme
    /// elements do not set the whole mesh.</summary>
    private static double Percentile(List<(double value, double area)> items, double share)
    {
        // Infinite needs are left out, so elements no steel can serve do not set the typical mesh.
        var ordered = items.Where(i => !double.IsInfinity(i.value)).OrderBy(i => i.value).ToList();
        if (ordered.Count == 0)
            return 0;
        double total = ordered.Sum(i => i.area), sum = 0;
        foreach (var item in ordered)
        {
            sum += item.area;
            // This returns the first value at which the summed area reaches the share of the
            // total. With twenty equal elements and 0.95, that is the 19th smallest.
            if (sum >= share * total - 1e-12)
                return item.value;
        }
        return ordered[^1].value;
    }

    /// <summary>Whether a footprint's bounding box overlaps the given rectangle.</summary>
    private static bool Overlaps(List<Point3> pts, double x0, double y0, double x1, double y1) =>
        pts.Max(q => q.X) > x0 + 1e-6 && pts.Min(q => q.X) < x1 - 1e-6 &&
        pts.Max(q => q.Y) > y0 + 1e-6 && pts.Min(q => q.Y) < y1 - 1e-6;

    /// <summary>
    /// Shrink a bar zone's rectangle, 50 mm at a time, until each side lies at least half over
    /// the slab's panels, and keep the cover off every side that was moved.
    /// </summary>
    internal static (double, double, double, double) Shrink(List<List<Point3>> panels, double x0, double y0, double x1, double y1, double cover)
    {
        bool On(double x, double y) => panels.Any(p => SlabDetailer.Inside(new Point3(x, y, p[0].Z), p));
        double Share(bool alongX, double at, double a, double b)
        {
            int on = 0, n = 12;
            for (int i = 0; i <= n; i++)
            {
                double t = a + (b - a) * i / n;
                if (alongX ? On(t, at) : On(at, t))
                    on++;
            }
            // This is the share of 13 evenly spaced points along the side, ends included, that
            // fall on a panel.
            return on / (double)(n + 1);
        }
        const double Step = 0.05, Min = 0.5, Least = 0.1;
        if (panels.Count == 0)
            return (x0, y0, x1, y1);
        bool movedY0 = false, movedY1 = false, movedX0 = false, movedX1 = false;
        bool moved;
        do
        {
            moved = false;
            // Each side steps in while less than half of it is over the slab.
            if (y1 - y0 > Least && Share(true, y0, x0, x1) < Min) { y0 += Step; moved = movedY0 = true; }
            if (y1 - y0 > Least && Share(true, y1, x0, x1) < Min) { y1 -= Step; moved = movedY1 = true; }
            if (x1 - x0 > Least && Share(false, x0, y0, y1) < Min) { x0 += Step; moved = movedX0 = true; }
            if (x1 - x0 > Least && Share(false, x1, y0, y1) < Min) { x1 -= Step; moved = movedX1 = true; }
        } while (moved);
        // Cover is added only to the sides that moved; the others were already held within cover
        // of the panels by the caller.
        return (movedX0 ? x0 + cover : x0, movedY0 ? y0 + cover : y0, movedX1 ? x1 - cover : x1,
                movedY1 ? y1 - cover : y1);
    }

    /// <summary>Group demand elements that touch or nearly touch into one zone each.</summary>
    private static List<List<Demand>> Clusters(List<Demand> items)
    {
        var parent = Enumerable.Range(0, items.Count).ToArray();
        // Find uses path compression. Joining is transitive, so a chain of near elements forms one
        // zone.
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        for (int a = 0; a < items.Count; a++)
            for (int b = a + 1; b < items.Count; b++)
            {
                // Two elements join when their centres are within 0.75 × (sum of sizes) on both
                // axes. For example, two 1 m elements up to 1.5 m apart join, so a gap of half an
                // element still links them.
                double d = 0.75 * (items[a].Size + items[b].Size);
                if (Math.Abs(items[a].At.X - items[b].At.X) <= d && Math.Abs(items[a].At.Y - items[b].At.Y) <= d)
                    parent[Find(a)] = Find(b);
            }
        return Enumerable.Range(0, items.Count).GroupBy(Find).Select(g => g.Select(i => items[i]).ToList()).ToList();
    }
}
