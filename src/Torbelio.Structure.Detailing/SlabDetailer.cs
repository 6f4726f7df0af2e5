/*
 * Groups flat concrete floor panels into reinforcement meshes, one per rounded top level and area
 * property, and sizes each mesh's total bar length from its net area. Meshes maps and buckets the
 * panels, subtracts openings at the same level whose centroid falls inside a panel, then puts one
 * label on the largest panel of each joined patch found by Pieces. Area, Centre and Inside work in
 * X and Y only. Each mesh is checked for thickness against cover and bars, and SlabDesign.Check
 * runs only when the slab is thick enough and forces hold elements.
 */
using System.Globalization;

namespace Torbelio.Structure.Detailing;

internal static class SlabDetailer
{
    // ---- main mesh pieces -------------------------------------------------
    public static List<SlabMesh> Meshes(StructureModel model, DetailingRules rules,
        Func<Point3, Point3> map, List<string> notes,
        SlabForces? forces = null, double turn = 0,
        List<SlabExtra>? extras = null)
    {
        // A null map becomes the identity, so points pass through unchanged.
        map ??= p => p;
        // group slab panels by level + property, openings handled separately
        var levelMembers = new Dictionary<string, (double top, AreaProperty prop, List<(Panel a, List<Point3> pts)> list)>();
        foreach (var a in model.Areas.Where(a => a.Kind == "floor" && !a.Opening && a.Points.Count >= 3))
        {
            var prop = model.FindAreaProperty(a.Property);
            if (prop == null || !model.IsConcreteSlab(prop)) continue;
            var pts = a.Points.Select(map).ToList();
            // Flatness is tested after mapping, so a panel is judged by its mapped heights.
            if (pts.Max(q => q.Z) - pts.Min(q => q.Z) > 0.001) continue;  // sloped slabs are skipped
            double top = Math.Round(pts[0].Z, 4);
            // Formatting the top with four decimals in the invariant culture makes a top of 3.5
            // give "3.5000|" plus the property name, so panels at one level with one property
            // share a mesh.
            string key = top.ToString("0.0000", CultureInfo.InvariantCulture) + "|" + prop.Name;
            if (!levelMembers.TryGetValue(key, out var g)) levelMembers[key] = g = (top, prop, new List<(Panel, List<Point3>)>());
            g.list.Add((a, pts));
        }

        var openings = model.Areas.Where(a => a.Opening && a.Points.Count >= 3)
            .Select(a => a.Points.Select(map).ToList()).ToList();

        var meshes = new List<SlabMesh>();
        int n = 1;
        foreach (var g in levelMembers.Values.OrderBy(x => x.top).ThenBy(x => x.prop.Name, StringComparer.Ordinal))
        {
            double net = g.list.Sum(x => Math.Abs(Area(x.pts)));
            // Each opening is subtracted once, even if its centroid lies inside several panels of
            // the group; the net area is clamped at zero below.
            net -= openings.Where(h => Math.Abs(h[0].Z - g.top) < 0.01
                && g.list.Any(x => Inside(Centre(h), x.pts))).Sum(h => Math.Abs(Area(h)));

            double d = rules.SlabBar / 1000.0;
            var m = new SlabMesh
            {
                Mark = "S" + n++,
                Top = g.top,
                Thickness = g.prop.Thickness,
                Panels = g.list.Select(x => x.a.Key).ToList(),
                Area = Math.Round(Math.Max(0, net), 2),
                Diameter = d,
                Spacing = rules.SlabSpacing,
                TopLayer = rules.SlabTopLayer,
            };
            // With area 20, 2 layers, spacing 0.2 and lap share 0.1, the length is 20 × 2 / 0.2 ×
            // 1.1 = 220.0.
            m.Length = Math.Round(m.Area * m.Layers / m.Spacing * (1 + rules.SlabLapShare), 1);

            // one label per separate patch of the slab
            foreach (var piece in Pieces(g.list.Select(x => x.pts).ToList()))
                m.LabelsAt.Add(Centre(piece.OrderByDescending(x => Math.Abs(Area(x))).First()));

            meshes.Add(m);

            // The minimum depth is two covers plus two bar diameters per layer: with cover 0.025,
            // a bar of 0.012 and a top layer, it is 0.05 + 0.048 = 0.098.
            double need = 2 * rules.SlabCover + (m.TopLayer ? 4 : 2) * d;
            if (m.Thickness < need)
                notes.Add($"Slab {m.Mark} at {Labels.Elev(m.Top)} is {Bars.Mm(m.Thickness)} thick — too thin for {m.Text} with {Bars.Mm(rules.SlabCover)} cover.");
            else if (forces != null && forces.Elements.Count > 0)
                SlabDesign.Check(m, g.prop, g.list, model, forces, map, turn, rules, extras ?? new List<SlabExtra>(), notes);
        }
        return meshes;
    }

    // patches of panels that are joined (share a corner or edge)
    internal static List<List<List<Point3>>> Pieces(List<List<Point3>> panels)
    {
        var parent = Enumerable.Range(0, panels.Count).ToArray();
        // Find compresses paths as it walks, so later lookups are short.
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        for (int i = 0; i < panels.Count; i++)
            for (int j = i + 1; j < panels.Count; j++)
                if (Touch(panels[i], panels[j]) || Touch(panels[j], panels[i])) parent[Find(i)] = Find(j);
        // Patches come out largest total area first.
        return Enumerable.Range(0, panels.Count).GroupBy(Find).Select(g => g.Select(i => panels[i]).ToList())
            .OrderByDescending(p => p.Sum(x => Math.Abs(Area(x)))).ToList();
    }

    private static bool Touch(List<Point3> a, List<Point3> b)
    {
        const double tol = 0.005;
        foreach (var p in a)
            for (int i = 0; i < b.Count; i++)
            {
                var u = b[i]; var v = b[(i + 1) % b.Count]; double dx = v.X - u.X, dy = v.Y - u.Y;
                double d2 = dx * dx + dy * dy;
                // t clamps the projection onto the edge; a zero-length edge uses its start point.
                double t = d2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - u.X) * dx + (p.Y - u.Y) * dy) / d2));
                double ex = u.X + t * dx - p.X, ey = u.Y + t * dy - p.Y;
                if (ex * ex + ey * ey <= tol * tol) return true;
            }
        return false;
    }

    internal static double Area(List<Point3> pts)
    {
        double s = 0;
        // Shoelace sum: positive for counter-clockwise order, so callers take the absolute value.
        for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; s += p.X * q.Y - q.X * p.Y; }
        return s / 2;
    }

    internal static Point3 Centre(List<Point3> pts)
    {
        double a = Area(pts);
        // A degenerate polygon falls back to the vertex average, avoiding a division by zero.
        if (Math.Abs(a) < 1e-9) return new Point3(pts.Average(p => p.X), pts.Average(p => p.Y), pts[0].Z);
        double cx = 0, cy = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            double f = p.X * q.Y - q.X * p.Y;
            cx += (p.X + q.X) * f; cy += (p.Y + q.Y) * f;
        }
        return new Point3(cx / (6 * a), cy / (6 * a), pts[0].Z);
    }

    internal static bool Inside(Point3 p, List<Point3> pts)
    {
        bool inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            var a = pts[i]; var b = pts[j];
            // Ray-casting crossing test; only edges straddling p.Y are used, so the divisor is
            // never zero. Points exactly on an edge may count either way.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }
}
