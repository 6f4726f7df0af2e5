using System.Globalization;
using Autodesk.Revit.DB;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>
/// The plans of the set: real Revit plan views of the structure's levels, cropped to the structure and its grids,
/// with Revit dimensions along the grids and the marks of the columns, beams and slab meshes as text. Sizes on the
/// paper are millimetres, turned into the model's feet through the view's scale.
/// </summary>
internal static class PlanDrawing
{
    // where the grids' two dimension chains run outside the structure, the room left round the grids' ends for
    // their bubbles, and the band under the plan for its title, in metres
    private const double Spacings = 1.2, Overall = 2.0, Bubbles = 1.2, TitleBand = 1.5;

    /// <summary>The plans' crop, in feet: the structure, its dimension chains, the grids with their bubbles, and
    /// the title under them.</summary>
    public static (double X0, double Y0, double X1, double Y1) Extent(Document doc, Detail detail)
    {
        var core = Core(doc, detail);
        double x0 = core.X0 - Overall - 0.6, y0 = core.Y0 - Overall - 0.6, x1 = core.X1 + 0.6, y1 = core.Y1 + 0.6;
        foreach (var grid in Grids(doc))
            foreach (var p in new[] { grid.Curve.GetEndPoint(0), grid.Curve.GetEndPoint(1) })
            {
                x0 = Math.Min(x0, Geo.M(p.X) - Bubbles); x1 = Math.Max(x1, Geo.M(p.X) + Bubbles);
                y0 = Math.Min(y0, Geo.M(p.Y) - Bubbles); y1 = Math.Max(y1, Geo.M(p.Y) + Bubbles);
            }
        return (Geo.Ft(x0), Geo.Ft(y0 - TitleBand), Geo.Ft(x1), Geo.Ft(y1));
    }

    /// <summary>A plan of <paramref name="level"/> at 1:75 under the view template given, cropped to
    /// <paramref name="extent"/>, with the level it cuts written in its top-left corner.</summary>
    public static ViewPlan Plan(Document doc, Level level, string name, (double X0, double Y0, double X1, double Y1) extent,
        ElementId template, Func<double, bool, ElementId> text)
    {
        var family = Standards.PlanFamily(doc) ?? throw new ArgError("the project has no plan view type, so its plans cannot be drawn.");
        var view = ViewPlan.Create(doc, family.Id, level.Id);
        view.Name = name;
        view.Scale = Standards.PlanScale;
        if (template != ElementId.InvalidElementId) view.ViewTemplateId = template;
        var crop = view.CropBox;
        crop.Min = new XYZ(extent.X0, extent.Y0, crop.Min.Z);
        crop.Max = new XYZ(extent.X1, extent.Y1, crop.Max.Z);
        view.CropBox = crop;
        view.CropBoxActive = true;
        view.CropBoxVisible = false;
        Write(doc, view, new XYZ(extent.X0 + Paper(view, 4), extent.Y1 - Paper(view, 4), 0),
            level.Name.ToUpperInvariant() + "  ·  ELE. " + Labels.Elev(Geo.M(level.Elevation)), text(2.5, false), HorizontalTextAlignment.Left, 0, true);
        return view;
    }

    /// <summary>The grids' dimensions: for each set of parallel grids, their spacings and their overall length, on
    /// the side of the structure their lines start from — under it for the grids along Y, left of it for those along X.</summary>
    public static void Dimensions(Document doc, View view, Detail detail, ElementId dimensionType)
    {
        var core = Core(doc, detail);
        var corners = new[] { (core.X0, core.Y0), (core.X1, core.Y0), (core.X1, core.Y1), (core.X0, core.Y1) };
        var type = doc.GetElement(dimensionType) as DimensionType;
        var sets = new List<(XYZ Along, List<Grid> Grids)>();
        foreach (var grid in Grids(doc))
        {
            var d = ((Line)grid.Curve).Direction;
            if (d.X < -1e-9 || (Math.Abs(d.X) <= 1e-9 && d.Y < 0)) d = d.Negate();
            var set = sets.FirstOrDefault(s => Math.Abs(s.Along.X * d.Y - s.Along.Y * d.X) < 1e-3);
            if (set.Grids == null) sets.Add((d, new List<Grid> { grid }));
            else set.Grids.Add(grid);
        }
        foreach (var (along, grids) in sets.Where(s => s.Grids.Count > 1))
        {
            // each grid's place across the set, and where the chains run along it
            var across = new XYZ(-along.Y, along.X, 0);
            var order = grids.OrderBy(g => g.Curve.GetEndPoint(0).DotProduct(across)).ToList();
            var start = corners.Min(c => Geo.Ft(c.Item1) * along.X + Geo.Ft(c.Item2) * along.Y);
            void Chain(List<Grid> chain, double offset)
            {
                var refs = new ReferenceArray();
                foreach (var g in chain) refs.Append(new Reference(g));
                var at = along * (start - Geo.Ft(offset));
                var line = Line.CreateBound(at + across * chain[0].Curve.GetEndPoint(0).DotProduct(across),
                                            at + across * chain[^1].Curve.GetEndPoint(0).DotProduct(across));
                if (type != null) doc.Create.NewDimension(view, line, refs, type);
                else doc.Create.NewDimension(view, line, refs);
            }
            Chain(order, Spacings);
            if (order.Count > 2) Chain(new List<Grid> { order[0], order[^1] }, Overall);
        }
    }

    /// <summary>The mark and the section of every column standing at <paramref name="elevation"/>, beside it.</summary>
    public static void ColumnMarks(Document doc, View view, Detail detail, double elevation, Styles styles, Func<double, bool, ElementId> text)
    {
        foreach (var stack in detail.Columns)
        {
            var seg = stack.Segments.FirstOrDefault(s => s.Bottom < elevation && s.Top > elevation);
            if (seg == null) continue;
            // from the column's corner a short leader out to the mark
            var half = Geo.Ft(Math.Max(seg.B, seg.H) / 2);
            var corner = new XYZ(Geo.Ft(stack.X) + half, Geo.Ft(stack.Y) + half, 0);
            var at = corner + new XYZ(Paper(view, 2), Paper(view, 2), 0);
            doc.Create.NewDetailCurve(view, Line.CreateBound(corner, at)).LineStyle = styles.Line("thin");
            Write(doc, view, at, stack.Mark, text(2.5, true), HorizontalTextAlignment.Left, 0, false);
            Write(doc, view, at, seg.Section, text(2, false), HorizontalTextAlignment.Left, 0, true);
        }
    }

    /// <summary>Every beam line at <paramref name="top"/>: its mark and section along it, at its middle.</summary>
    public static void BeamMarks(Document doc, View view, Detail detail, double top, Styles styles, Func<double, bool, ElementId> text)
    {
        foreach (var line in detail.Beams.Where(b => Math.Abs(b.Top - top) < .02))
        {
            var mid = line.At(line.Length / 2);
            var (dx, dy) = line.DirAt(line.Length / 2);
            // read from the bottom or the right, as a drawing is
            if (dx < -1e-9 || (Math.Abs(dx) <= 1e-9 && dy < 0)) { dx = -dx; dy = -dy; }
            var side = Geo.Ft(line.Width / 2) + Paper(view, 1);
            var at = new XYZ(Geo.Ft(mid.X) - dy * side, Geo.Ft(mid.Y) + dx * side, 0);
            Write(doc, view, at, line.Mark + " (" + line.Section + ")", text(2.5, true), HorizontalTextAlignment.Center, Math.Atan2(dy, dx), false);
        }
    }

    /// <summary>The mesh's mark in a circle wherever its bars end or turn.</summary>
    public static void SlabMarks(Document doc, View view, SlabMesh mesh, Styles styles, Func<double, bool, ElementId> text)
    {
        var r = Paper(view, 3.5);
        foreach (var p in mesh.LabelsAt)
        {
            var centre = new XYZ(Geo.Ft(p.X), Geo.Ft(p.Y), 0);
            doc.Create.NewDetailCurve(view, Arc.Create(centre, r, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY)).LineStyle = styles.Line("medium");
            Write(doc, view, centre - new XYZ(0, Paper(view, 1.2), 0), mesh.Mark, text(2.5, true), HorizontalTextAlignment.Center, 0, false);
        }
    }

    /// <summary>Each zone of extra bars: its outline, a bar across it the way its bars run, and its text.</summary>
    public static void SlabExtras(Document doc, View view, IEnumerable<SlabExtra> extras, Styles styles, Func<double, bool, ElementId> text)
    {
        foreach (var x in extras)
        {
            XYZ P(double px, double py) => new XYZ(Geo.Ft(px), Geo.Ft(py), 0);
            var corners = new[] { P(x.X0, x.Y0), P(x.X1, x.Y0), P(x.X1, x.Y1), P(x.X0, x.Y1) };
            for (int i = 0; i < 4; i++)
                doc.Create.NewDetailCurve(view, Line.CreateBound(corners[i], corners[(i + 1) % 4])).LineStyle = styles.Line("thin");
            double cx = (x.X0 + x.X1) / 2, cy = (x.Y0 + x.Y1) / 2;
            var along = x.Direction == "Y";
            var bar = along ? Line.CreateBound(P(cx, x.Y0), P(cx, x.Y1)) : Line.CreateBound(P(x.X0, cy), P(x.X1, cy));
            doc.Create.NewDetailCurve(view, bar).LineStyle = styles.Line("bar");
            var at = P(cx, cy) + (along ? new XYZ(-Paper(view, 1), 0, 0) : new XYZ(0, Paper(view, 1), 0));
            Write(doc, view, at, x.Mark + " " + x.Text, text(2, false), HorizontalTextAlignment.Center, along ? Math.PI / 2 : 0, false);
        }
    }

    /// <summary>The plan's title, underlined, with its scale, and the grades of concrete and bars under it, at the foot of the crop.</summary>
    public static void Title(Document doc, View view, string name, Styles styles, Standards.Set std, Detail detail)
    {
        var crop = view.CropBox;
        var x = (crop.Min.X + crop.Max.X) / 2;
        var y = crop.Min.Y + Paper(view, 8);
        Write(doc, view, new XYZ(x, y, 0), name, std.Text(5, true), HorizontalTextAlignment.Center, 0, false);
        var half = Paper(view, Math.Max(20, Arial.Width(name, 5, true) + 4) / 2);
        doc.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(x - half, y - Paper(view, 1.2), 0), new XYZ(x + half, y - Paper(view, 1.2), 0)))
            .LineStyle = styles.Line("medium");
        Write(doc, view, new XYZ(x + half + Paper(view, 1), y - Paper(view, 1), 0), "SCALE 1:" + view.Scale, std.Text(2, false),
            HorizontalTextAlignment.Left, 0, false);
        // the grades in the office's own unit, kg/cm², as its rules are set
        var r = detail.Rules;
        Write(doc, view, new XYZ(x, y - Paper(view, 2.5), 0), "CONCRETE f'c = " + Kg(r.Fc) + " kg/cm²  ·  BARS fy = " + Kg(r.Fy) + " kg/cm²",
            std.Text(2, false), HorizontalTextAlignment.Center, 0, true);
    }

    /// <summary>The notes beside a slab plan: each mesh and each zone of extra bars of the tier, in three
    /// columns (mark, bars, where), under their headings.</summary>
    public static List<(bool Head, string[] Cells)> SlabNotes(IEnumerable<SlabMesh> meshes, List<SlabExtra> extras)
    {
        var rows = new List<(bool Head, string[] Cells)>();
        var tier = meshes.ToList();
        if (tier.Count == 0) return rows;
        rows.Add((true, new[] { "SLAB REINFORCEMENT" }));
        foreach (var m in tier)
            rows.Add((false, new[] { m.Mark, m.Text, "SLAB " + Bars.Mm(m.Thickness) + " mm  ·  " + string.Join(", ", m.Panels) }));
        var mine = extras.Where(x => tier.Any(m => m.Mark == x.Mesh)).ToList();
        if (mine.Count > 0)
        {
            rows.Add((true, new[] { "EXTRA BARS" }));
            foreach (var x in mine)
                rows.Add((false, new[] { x.Mark, x.Text, x.Count + " BARS L=" + Bars.Mm(x.Length) + "  ·  OVER " + x.Mesh }));
        }
        return rows;
    }

    // ------------------------------------------------------------------------------------------------

    private static double Paper(View view, double mm) => Geo.Ft(mm / 1000.0 * view.Scale);

    private static string Kg(double mpa) => Math.Round(mpa / DetailingRules.Kg).ToString("0", CultureInfo.InvariantCulture);

    private static void Write(Document doc, View view, XYZ at, string text, ElementId type, HorizontalTextAlignment align,
        double angle, bool below)
    {
        var options = new TextNoteOptions(type)
        {
            HorizontalAlignment = align,
            VerticalAlignment = below ? VerticalTextAlignment.Top : VerticalTextAlignment.Bottom,
            Rotation = angle,
        };
        TextNote.Create(doc, view.Id, at, text, options);
    }

    // the straight grids, which are the ones Revit can dimension between
    private static List<Grid> Grids(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.Curve is Line).ToList();

    // the structure's plan, in metres: its columns, beams and slab zones; the grids' own span when it has none
    private static (double X0, double Y0, double X1, double Y1) Core(Document doc, Detail detail)
    {
        var points = detail.Columns.Select(c => (c.X, c.Y))
            .Concat(detail.Beams.SelectMany(b => new[] { b.Start, b.End }.Concat(b.Bends)).Select(p => (p.X, p.Y)))
            .Concat(detail.SlabExtras.SelectMany(x => new[] { (x.X0, x.Y0), (x.X1, x.Y1) }))
            .Concat(detail.Slabs.SelectMany(m => m.LabelsAt).Select(p => (p.X, p.Y))).ToList();
        if (points.Count == 0)
            points = Grids(doc).SelectMany(g => new[] { g.Curve.GetEndPoint(0), g.Curve.GetEndPoint(1) })
                .Select(p => (Geo.M(p.X), Geo.M(p.Y))).ToList();
        if (points.Count == 0) return (0, 0, 0, 0);
        return (points.Min(p => p.Item1), points.Min(p => p.Item2), points.Max(p => p.Item1), points.Max(p => p.Item2));
    }
}
