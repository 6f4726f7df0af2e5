using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>
/// The detail made into Revit rebar, in the concrete the import linked to ETABS: each beam line's bars and stirrups
/// in its beams, each column stack's bars, starter bars and ties in its columns, each slab mesh and its extra bars as
/// area reinforcement in its floors. Every bar set carries the schedule's Bar Label, Bar Member and Bar Position, so a
/// run made again first takes away the one before, and the drawings' schedules find them.
/// </summary>
internal sealed class StructureRebar
{
    // the titles of the progress bar's stages
    private const string StageClear = "Removing the rebar made before";
    private const string StageBeams = "Beam bars and stirrups";
    private const string StageColumns = "Column bars and ties";
    private const string StageSlabs = "Slab meshes";

    /// <summary>The progress bar's stages, weighted by how long each takes.</summary>
    public static (string Stage, double Weight)[] Stages(bool saving)
    {
        // The weights are relative: the beams take about ten times as long as reading the design.
        var s = new List<(string, double)>
        {
            ("Reading the design", 1), (StageClear, 1), (StageBeams, 10), (StageColumns, 5), (StageSlabs, 1),
        };
        if (saving) s.Add(("Revit checks and saves the changes", 6));
        return s.ToArray();
    }

    private readonly Document _doc;
    private readonly RebarReport _r = new();
    private readonly Dictionary<int, RebarBarType> _barTypes = new();
    private RebarHookType? _tieHook;
    private ElementId? _areaType;
    private DetailingRules _rules = new();
    private Dictionary<string, Element> _linked = new();

    public Progress Progress { get; set; } = Progress.None;

    public StructureRebar(Document doc) { _doc = doc; }

    /// <summary>
    /// The detail of the structure imported into this project: the model and its alignment as the import saved them,
    /// set on the project's levels and grids as they are now, with the project's rules and the saved slab moments.
    /// </summary>
    public static Detail DetailFor(Document doc)
    {
        var (model, align, _) = ModelStore.Load(doc);
        if (model == null)
            throw new ArgError("This project has no structure imported from ETABS: import it first (ETABS → Revit on the ribbon, or «etabs» in the chat).");
        Alignment alignment;
        // The alignment's complaint is passed on as the user's error, with its message kept.
        try { alignment = Alignment.Compute(model, StructureImport.Order(doc), align); }
        catch (ArgumentException e) { throw new ArgError(e.Message); }
        var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
            .Where(g => g.Curve is Line)
            .Select(g => new PlanGrid { Label = g.Name, A = Metres(g.Curve.GetEndPoint(0)), B = Metres(g.Curve.GetEndPoint(1)) })
            .ToList();
        return Detailer.Run(model, alignment, ModelStore.Rules(doc), grids, ModelStore.LoadSlabs(doc).slabs);
    }

    /// <summary>Member Mark and Member Size on the beams and columns the import linked, for the tables.</summary>
    public static void Marks(Document doc, Detail detail, Dictionary<string, Element> linked)
    {
        foreach (var line in detail.Beams)
            foreach (var key in line.Members)
                if (linked.TryGetValue("beam|" + key, out var beam))
                {
                    // The keys are the same "beam|" and "column|" keys that Linked gives.
                    StructureParams.Set(beam, StructureParams.MemberMark, line.Mark);
                    StructureParams.Set(beam, StructureParams.MemberSize, line.Section);
                }
        foreach (var stack in detail.Columns)
            foreach (var seg in stack.Segments)
                if (linked.TryGetValue("column|" + seg.Key, out var column))
                {
                    StructureParams.Set(column, StructureParams.MemberMark, stack.Mark);
                    StructureParams.Set(column, StructureParams.MemberSize, Bars.Mm(seg.B) + "x" + Bars.Mm(seg.H));
                }
    }

    /// <summary>Takes away the rebar made before for what is made now, then makes it. Runs inside a transaction.</summary>
    public RebarReport Run(Detail detail, RebarOptions options)
    {
        options ??= new RebarOptions();
        var only = options.Only ?? new List<string>();
        _rules = detail.Rules ?? new DetailingRules();
        // The shared parameters must exist before the linked elements are read and the marks set
        // on them.
        StructureParams.Ensure(_doc);
        _linked = StructureParams.Linked(_doc);
        Marks(_doc, detail, _linked);

        // An empty «only» chooses every mark.
        bool Chosen(string mark) => only.Count == 0 || only.Any(m => StructureOps.SameMark(m, mark));
        var lines = options.Beams ? detail.Beams.Where(l => Chosen(l.Mark)).ToList() : new List<BeamLine>();
        var stacks = options.Columns ? detail.Columns.Where(s => Chosen(s.Mark)).ToList() : new List<ColumnStack>();
        var meshes = options.Slabs ? detail.Slabs.Where(m => Chosen(m.Mark)).ToList() : new List<SlabMesh>();
        if (lines.Count + stacks.Count + meshes.Count == 0)
            _r.Log.Add("Nothing to reinforce: " + (only.Count > 0 ? "«only» " + string.Join(", ", only) + " names no beam line, column type or slab mesh of the detail." : "beams, columns and slabs are all switched off."));

        // A whole run takes away all that reinforcing made, even what a renumbered mark no longer names; a part
        // takes away only the marks it makes again.
        bool whole = options.Beams && options.Columns && options.Slabs && only.Count == 0;
        // The marks compare ignoring case, as Bar Member is matched in Clear.
        Clear(whole ? null : new HashSet<string>(lines.Select(l => l.Mark).Concat(stacks.Select(s => s.Mark))
            .Concat(meshes.Select(m => m.Mark)), StringComparer.OrdinalIgnoreCase));
        Beams(lines);
        Columns(stacks);
        Slabs(meshes, detail.SlabExtras);
        return _r;
    }

    // ---- what was made before ----------------------------------------------------------------------------------

    private void Clear(HashSet<string>? marks)
    {
        var old = new FilteredElementCollector(_doc).OfClass(typeof(Rebar)).Cast<Element>()
            .Concat(new FilteredElementCollector(_doc).OfClass(typeof(AreaReinforcement)))
            .Where(e => StructureParams.Get(e, StructureParams.BarMember) is { Length: > 0 } m && (marks == null || marks.Contains(m)))
            .Select(e => e.Id).ToList();
        // The clearing stage weighs 1 plus 0.002 per set; 500 sets weigh 2.
        Progress.Begin(StageClear, 0, 1 + 0.002 * old.Count);
        Progress.Say(old.Count + " bar sets");
        if (old.Count == 0) return;
        _doc.Delete(old);
        _r.Deleted = old.Count;
        _r.Log.Add("Removed the " + old.Count + " bar sets made before.");
    }

    // ---- beams -------------------------------------------------------------------------------------------------

    private void Beams(List<BeamLine> lines)
    {
        Progress.Begin(StageBeams, lines.Count);
        int made = _r.Made, done = 0;
        foreach (var line in lines)
        {
            Progress.Item(line.Mark + "  ·  " + line.Section + "  ·  " + line.Spans.Count + (line.Spans.Count == 1 ? " span" : " spans"));
            var hosts = line.Members.Select(k => _linked.GetValueOrDefault("beam|" + k)).OfType<Element>()
                .Select(e => (Host: e, Reach: Reach(line, e))).ToList();
            if (hosts.Count == 0)
            {
                _r.Warnings.Add(line.Mark + ": none of its beams (" + string.Join(", ", line.Members) + ") is in the project as the import made it, so it has no rebar. Import the beams again.");
                continue;
            }
            // This picks the beam whose reach holds s, or else the nearest one. OrderBy keeps the
            // order of equal keys, so where reaches overlap the first in Members wins.
            Element HostAt(double s) => hosts.OrderBy(h => s < h.Reach.From ? h.Reach.From - s : s > h.Reach.To ? s - h.Reach.To : 0).First().Host;
            foreach (var run in line.Bars.Where(b => b.Count > 0))
                BeamBars(line, run, HostAt((run.From + run.To) / 2));
            foreach (var zone in line.Stirrups.Where(z => z.Count > 0))
                Stirrups(line, zone, HostAt((zone.From + zone.To) / 2));
            done++;
        }
        if (lines.Count > 0) _r.Log.Add("Beams: " + (_r.Made - made) + " bar sets in " + done + " beam lines.");
    }

    /// <summary>Where a beam sits along the line, from its own axis in Revit.</summary>
    private static (double From, double To) Reach(BeamLine line, Element beam)
    {
        // A beam with no axis curve is taken to reach over the whole line.
        if (beam.Location is not LocationCurve { Curve: { } curve }) return (0, line.Length);
        double a = Frames.S(line, Metres(curve.GetEndPoint(0))), b = Frames.S(line, Metres(curve.GetEndPoint(1)));
        return (Math.Min(a, b), Math.Max(a, b));
    }

    /// <summary>
    /// One bar run: its bars side by side across the beam, a layer under the top or over the bottom, their hooks turned
    /// into the support. The first layer's extra bars sit between the continuous ones, as the sections draw them.
    /// A run that goes round a bend of the line is one free-form set, each of its bars through the bends.
    /// </summary>
    private void BeamBars(BeamLine line, BarRun run, Element host)
    {
        var (ux, uy) = line.DirAt((run.From + run.To) / 2);
        var across = new XYZ(-uy, ux, 0);
        double cover = _rules.BeamCover, tie = StirrupBar(line), d = run.Diameter;
        // This is the distance between the centres of the two outer bars. For example, a width of
        // 0.30 with cover 0.04, tie 0.01 and d 0.02 gives 0.30 − 0.10 − 0.02 = 0.18.
        double inner = line.Width - 2 * (cover + tie) - d;
        string what = run.Text + " (" + run.Face + ")";
        void Set(double first, double spread, int n, double down, bool top)
        {
            if (Turns(line, run.From, run.To).Any())
                FreeForm(what, line.Mark, run.Text, run.Pos, host, d,
                    Enumerable.Range(0, n).Select(k => Bar(line, run, first + (n > 1 ? spread * k / (n - 1) : 0), down, top)).ToList());
            else Make(what, line.Mark, run.Text, run.Pos, host, RebarStyle.Standard, d, Bar(line, run, first, down, top), false, across, n, spread, false);
        }
        if (run.Face == "side")
        {
            // Spread over the height between the top and bottom bars, a pair at each height.
            int per = Math.Max(1, run.Count / 2);
            double high = cover + tie + line.MainBar, low = line.Depth - cover - tie - line.MainBar;
            for (int k = 1; k <= per; k++)
                Set(-inner / 2, inner, 2, high + (low - high) * k / (per + 1), true);
            return;
        }
        bool top = run.Face == "top";
        // Layers are a bar plus a clear gap apart, and the gap is the larger of d and 0.025. For
        // example, d = 0.020 puts layer centres 0.045 apart.
        double gap = d + Math.Max(d, 0.025);
        // This is measured down from the line's top: top layers step down from under the top, and
        // bottom layers step up from over the bottom.
        double down = top ? cover + tie + d / 2 + (run.Layer - 1) * gap : line.Depth - cover - tie - d / 2 - (run.Layer - 1) * gap;
        int n = run.Count;
        double first = -inner / 2, spread = inner;
        if (n == 1) { first = 0; spread = 0; }
        else if (run.Role == "extra" && run.Layer <= 1) { first = -inner / 2 + inner / (n + 1); spread = inner * (n - 1) / (n + 1); }
        Set(first, spread, n, down, top);
    }

    /// <summary>A bar's bends: <paramref name="side"/> across the line and <paramref name="down"/> under its top, the tails down from a top bar and up from a bottom one.</summary>
    private static List<XYZ> Bar(BeamLine line, BarRun run, double side, double down, bool top)
    {
        XYZ At(double s, double rise)
        {
            // at a bend of the line the bar keeps its side of both legs: it turns where the two meet
            var (ax, ay) = line.DirAt(s);
            // Taking the direction a hair past s gives the leg after a bend, while DirAt(s) gives
            // the leg before it. Off a bend, both are the same leg.
            var (bx, by) = line.DirAt(s + 1e-6);
            // The bar keeps its side across both legs by meeting at their mitre. On a straight
            // stretch a and b agree, so a·b = 1 and k = side/2, which gives an offset of
            // side·(−ay, ax), the plain across offset. At a square bend a·b = 0, so k = side and
            // the point moves side·√2 out along the bisector, to where the two offset legs cross.
            double k = side / (1 + ax * bx + ay * by);
            var p = line.At(s);
            return Ft(p.X - (ay + by) * k, p.Y + (ax + bx) * k, p.Z - down + rise);
        }
        // Hooks of a top bar go down into the support, and those of a bottom bar go up.
        double turn = top ? -1 : 1;
        var points = new List<XYZ>();
        if (run.StartHook.Angle > 0) points.Add(At(run.From, turn * run.StartHook.Length));
        points.Add(At(run.From, 0));
        points.AddRange(Turns(line, run.From, run.To).Select(s => At(s, 0)));
        points.Add(At(run.To, 0));
        if (run.EndHook.Angle > 0) points.Add(At(run.To, turn * run.EndHook.Length));
        return points;
    }

    /// <summary>Where the line bends between two places along it.</summary>
    private static IEnumerable<double> Turns(BeamLine line, double from, double to) =>
        line.Bends.Skip(1).Take(line.Bends.Count - 2).Select(b => Frames.S(line, b)).Where(s => s > from + 1e-6 && s < to - 1e-6);

    /// <summary>A zone of stirrups: the hoop at the zone's first place, repeated at its spacing, and a cross tie for each leg past two.</summary>
    private void Stirrups(BeamLine line, StirrupZone zone, Element host)
    {
        // the hoop fits the span it stands in, as the schedule cuts it
        var span = line.Spans.FirstOrDefault(x => zone.From >= x.From - 0.2 && zone.From <= x.To) ?? line.Spans.FirstOrDefault();
        // A zone that starts up to 0.2 before a span still counts as in it. With no span found,
        // the first span is used, and with no spans the line's own size.
        double w = span?.Width ?? line.Width, h = span?.Depth ?? line.Depth;
        double t = zone.Diameter, c = _rules.BeamCover;
        // These are centreline positions: half is the half width of the hoop, and high and low are
        // its depths under the top.
        double half = w / 2 - c - t / 2, high = c + t / 2, low = h - c - t / 2;
        var (ux, uy) = line.DirAt(zone.First);
        var p = line.At(zone.First);
        XYZ At(double side, double down) => Ft(p.X - uy * side, p.Y + ux * side, p.Z - down);
        var along = new XYZ(ux, uy, 0);
        Make("stirrups " + zone.Text, line.Mark, zone.Text, zone.Pos, host, RebarStyle.StirrupTie, t,
            new List<XYZ> { At(-half, high), At(half, high), At(half, low), At(-half, low) }, true, along, zone.Count, zone.Spacing, true);
        for (int i = 0; i < zone.Legs - 2; i++)
        {
            // Cross ties share the hoop's width evenly with its two outer legs. For example, with
            // Legs = 4 and half = 0.10 they stand at −0.033 and +0.033.
            double side = -half + 2 * half * (i + 1) / (zone.Legs - 1);
            Make("cross ties " + zone.Text, line.Mark, zone.Text, zone.TiePos, host, RebarStyle.StirrupTie, t,
                new List<XYZ> { At(side, high), At(side, low) }, false, along, zone.Count, zone.Spacing, true);
        }
    }

    private double StirrupBar(BeamLine line)
        => line.Stirrups.Select(z => z.Diameter).DefaultIfEmpty(0).Max() is var d && d > 0 ? d : _rules.StirrupBar / 1000.0;

    // ---- columns -----------------------------------------------------------------------------------------------

    private void Columns(List<ColumnStack> stacks)
    {
        Progress.Begin(StageColumns, stacks.Count);
        int made = _r.Made;
        foreach (var stack in stacks)
        {
            Progress.Item(stack.Mark + "  ·  " + stack.Place + "  ·  " + stack.Segments.Count + (stack.Segments.Count == 1 ? " storey" : " storeys"));
            var missing = new List<string>();
            Element? Host(ColumnSegment seg)
            {
                var column = _linked.GetValueOrDefault("column|" + seg.Key);
                // Each missing column is listed once, however many runs and zones ask for it.
                if (column == null && !missing.Contains(seg.Key)) missing.Add(seg.Key);
                return column;
            }
            foreach (var run in stack.Bars.Where(b => b.Count > 0))
            {
                var seg = stack.Segments.FirstOrDefault(s => s.Key == run.Member) ?? stack.Segments[0];
                if (Host(seg) is { } host) ColumnBars(stack, seg, run, host);
            }
            foreach (var zone in stack.Ties.Where(z => z.Count > 0))
            {
                // A tie zone belongs to the last segment, in the stack's order, whose bottom is at
                // or below where the zone starts.
                var seg = stack.Segments.LastOrDefault(x => x.Bottom <= zone.From + 1e-6) ?? stack.Segments[0];
                if (Host(seg) is { } host) Ties(stack, seg, zone, host);
            }
            if (missing.Count > 0)
                _r.Warnings.Add(stack.Mark + " at " + stack.Place + ": " + string.Join(", ", missing) + " not in the project as the import made it, so its bars and ties there are left out. Import the columns again.");
        }
        if (stacks.Count > 0)
            _r.Log.Add("Columns: " + (_r.Made - made) + " bar sets in " + stacks.Count + " columns of "
                + stacks.Select(s => s.Mark).Distinct().Count() + " types.");
    }

    /// <summary>
    /// One run of a column's bars, a set along each face: a run of «main» bars holds the corners too unless the
    /// column has corner bars of their own, which are the «corner» run. The top hooks turn in over the column, the
    /// bottom ones out into the foundation.
    /// </summary>
    private void ColumnBars(ColumnStack stack, ColumnSegment seg, BarRun run, Element host)
    {
        var xs = ColumnDetailer.Along(seg.B, Math.Max(2, seg.BarsAlongB), seg, _rules);
        var ys = ColumnDetailer.Along(seg.H, Math.Max(2, seg.BarsAlongH), seg, _rules);
        int nb = xs.Length, nh = ys.Length;
        // (first bar, last bar, bars, the way in), in the column's own axes
        var rows = new List<(double U0, double V0, double U1, double V1, int N, double InU, double InV)>();
        if (run.Face == "corner")
        {
            // A corner run is two rows of two bars: the corners of the first face and of the last,
            // each turned in towards the other.
            rows.Add((xs[0], ys[0], xs[nb - 1], ys[0], 2, 0, 1));
            rows.Add((xs[0], ys[nh - 1], xs[nb - 1], ys[nh - 1], 2, 0, -1));
        }
        else
        {
            // With a corner run of its own, the main rows leave out the corner bars so that no bar
            // is made twice.
            int skip = seg.HasCorners ? 1 : 0;
            if (nb - 2 * skip > 0)
            {
                rows.Add((xs[skip], ys[0], xs[nb - 1 - skip], ys[0], nb - 2 * skip, 0, 1));
                rows.Add((xs[skip], ys[nh - 1], xs[nb - 1 - skip], ys[nh - 1], nb - 2 * skip, 0, -1));
            }
            if (nh > 2)
            {
                // The side rows always leave out the first and last positions, because those
                // corners belong to the b-face rows.
                rows.Add((xs[0], ys[1], xs[0], ys[nh - 2], nh - 2, 1, 0));
                rows.Add((xs[nb - 1], ys[1], xs[nb - 1], ys[nh - 2], nh - 2, -1, 0));
            }
        }
        foreach (var row in rows)
        {
            var (inX, inY) = Turn(seg, row.InU, row.InV);
            // A row of one bar has no direction of its own, so the way in is turned a quarter
            // round to give the set a normal.
            var (alongX, alongY) = row.N > 1 ? Turn(seg, row.U1 - row.U0, row.V1 - row.V0) : (-inY, inX);
            // The row's length is the span the fixed number of bars is laid over.
            double spread = Math.Sqrt(alongX * alongX + alongY * alongY);
            var norm = new XYZ(alongX, alongY, 0).Normalize();
            var (x, y) = Turn(seg, row.U0, row.V0);
            x += stack.X; y += stack.Y;
            var points = new List<XYZ>();
            // The bottom hook goes against the way in (out into the foundation), and the top hook
            // goes with it (in over the column).
            if (run.StartHook.Angle > 0) points.Add(Ft(x - inX * run.StartHook.Length, y - inY * run.StartHook.Length, run.From));
            points.Add(Ft(x, y, run.From));
            points.Add(Ft(x, y, run.To));
            if (run.EndHook.Angle > 0) points.Add(Ft(x + inX * run.EndHook.Length, y + inY * run.EndHook.Length, run.To));
            Make(run.Text + " (" + run.Role + ", " + seg.Key + ")", stack.Mark, run.Text, run.Pos, host, RebarStyle.Standard,
                run.Diameter, points, false, norm, row.N, row.N > 1 ? spread : 0, false);
        }
    }

    /// <summary>A zone of ties: the hoop and the segment's cross ties, open and closed pieces and lozenges, up the column at the zone's spacing.</summary>
    private void Ties(ColumnStack stack, ColumnSegment seg, StirrupZone zone, Element host)
    {
        double t = zone.Diameter, c = _rules.ColumnCover;
        double hb = seg.B / 2 - c - t / 2, hh = seg.H / 2 - c - t / 2;
        XYZ At(double u, double v)
        {
            var (x, y) = Turn(seg, u, v);
            return Ft(stack.X + x, stack.Y + y, zone.First);
        }
        Make("ties " + zone.Text + " (" + seg.Key + ")", stack.Mark, zone.Text, zone.Pos, host, RebarStyle.StirrupTie, t,
            new List<XYZ> { At(-hb, -hh), At(hb, -hh), At(hb, hh), At(-hb, hh) }, true, XYZ.BasisZ, zone.Count, zone.Spacing, true);
        foreach (var piece in seg.TieSet.Where(p => p.Points.Count >= 2))
            Make(piece.Kind + " ties " + zone.Text + " (" + seg.Key + ")", stack.Mark, zone.Text,
                string.IsNullOrEmpty(piece.Pos) ? zone.TiePos : piece.Pos, host, RebarStyle.StirrupTie, t,
                piece.Points.Select(q => At(q.X, q.Y)).ToList(), piece.Kind is "closed" or "lozenge", XYZ.BasisZ, zone.Count, zone.Spacing, true);
    }

    /// <summary>A length in the column's own axes (along b, along h) turned onto the plan's.</summary>
    private static (double X, double Y) Turn(ColumnSegment seg, double u, double v)
    {
        double a = seg.Angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        // This turns (u, v) by the segment's angle, anticlockwise, in degrees.
        return (u * cos - v * sin, u * sin + v * cos);
    }

    // ---- slabs -------------------------------------------------------------------------------------------------

    private void Slabs(List<SlabMesh> meshes, List<SlabExtra> extras)
    {
        // the floors the import made, each with the ETABS panels it was made of
        var floors = _linked.Where(k => k.Key.StartsWith("floor|", StringComparison.Ordinal))
            .Select(k => (Panels: k.Key["floor|".Length..].Split('+'), Floor: k.Value)).ToList();
        // Extra bars only go with meshes made in this run.
        var zones = extras.Where(x => meshes.Any(m => m.Mark == x.Mesh)).ToList();
        Progress.Begin(StageSlabs, meshes.Count + zones.Count);
        int made = _r.Made, placed = 0;
        foreach (var mesh in meshes)
        {
            Progress.Item(mesh.Mark + "  ·  " + mesh.Text + "  ·  " + Labels.Elev(mesh.Top));
            // A floor key is "floor|" and its panels joined by '+'. A floor hosts the mesh when it
            // shares any panel with it.
            var hosts = floors.Where(f => f.Panels.Any(mesh.Panels.Contains)).Select(f => f.Floor).ToList();
            if (hosts.Count == 0)
            {
                _r.Warnings.Add(mesh.Mark + " at " + Labels.Elev(mesh.Top) + ": no floor of it is in the project as the import made it, so it has no reinforcement. Import the floors again.");
                continue;
            }
            foreach (var floor in hosts)
                Area(mesh.Mark + " " + mesh.Text, floor, null, mesh.Mark, mesh.Text, mesh.Mark, mesh.Diameter, mesh.Spacing,
                     true, true, mesh.TopLayer, mesh.TopLayer);
        }
        foreach (var extra in zones)
        {
            Progress.Item(extra.Mark + "  ·  " + extra.Text);
            var host = floors.Where(f => f.Panels.Any(extra.Panels.Contains))
                .OrderByDescending(f => f.Panels.Count(extra.Panels.Contains)).Select(f => f.Floor).FirstOrDefault();
            if (host == null)
            {
                _r.Warnings.Add(extra.Mark + " (" + extra.Text + "): its floor is not in the project as the import made it, so the extra bars are left out.");
                continue;
            }
            var outline = new List<XYZ>
            {
                Ft(extra.X0, extra.Y0, extra.Top), Ft(extra.X1, extra.Y0, extra.Top), Ft(extra.X1, extra.Y1, extra.Top), Ft(extra.X0, extra.Y1, extra.Top),
            };
            // A zone of extra bars turns on exactly one of the four layers: its face and its
            // direction.
            bool bottom = extra.Face == "bottom", x = extra.Direction == "X";
            int before = _r.Made;
            // The member is the mesh's mark, not the zone's own, so a run that makes the mesh
            // again also clears its extra bars.
            Area(extra.Mark + " " + extra.Text, host, outline, extra.Mesh, extra.Text, extra.Pos, extra.Diameter, extra.Spacing,
                 bottom && x, bottom && !x, !bottom && x, !bottom && !x);
            // This counts only zones that were made, since Area turns a failure into a warning.
            if (_r.Made > before) placed++;
        }
        if (meshes.Count > 0)
            _r.Log.Add("Slabs: " + (_r.Made - made) + " area reinforcements for " + meshes.Count + " meshes"
                + (zones.Count > 0 ? ", " + placed + " of them zones of extra bars" : "") + ".");
    }

    /// <summary>
    /// An area reinforcement in a floor — over all of it, or inside <paramref name="outline"/> — with the layers asked
    /// for: X is the major direction, the outer bars of each face, as the slab design takes them.
    /// </summary>
    private void Area(string what, Element floor, List<XYZ>? outline, string member, string label, string position,
                      double diameter, double spacing, bool bottomX, bool bottomY, bool topX, bool topY)
    {
        try
        {
            var bar = BarType(diameter).Id;
            var area = outline == null
                ? AreaReinforcement.Create(_doc, floor, XYZ.BasisX, AreaType(), bar, ElementId.InvalidElementId)
                : AreaReinforcement.Create(_doc, floor, Curves(outline, true), XYZ.BasisX, AreaType(), bar, ElementId.InvalidElementId);
            Layer(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, bottomX, bar, spacing);
            Layer(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, bottomY, bar, spacing);
            Layer(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1, topX, bar, spacing);
            Layer(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2, topY, bar, spacing);
            Made(area, label, member, position);
        }
        catch (Exception e) when (e is not Stopped)
        {
            _r.Warnings.Add(member + ": " + what + " was not made: " + EditRunner.Message(e));
        }
    }

    private static void Layer(Element area, BuiltInParameter active, BuiltInParameter type, BuiltInParameter spacing, bool on, ElementId bar, double s)
    {
        // Each of the four layers is set on or off explicitly, so none is left as the area type
        // starts it.
        area.get_Parameter(active)?.Set(on ? 1 : 0);
        if (!on) return;
        area.get_Parameter(type)?.Set(bar);
        area.get_Parameter(spacing)?.Set(Geo.Ft(s));
    }

    // ---- Revit's rebar -----------------------------------------------------------------------------------------

    /// <summary>
    /// One bar set: the bar drawn through <paramref name="points"/> at its first place, then <paramref name="count"/> of
    /// them along <paramref name="norm"/> — over <paramref name="length"/>, or at it as a spacing. A bar Revit refuses
    /// is a warning, and the rest is made.
    /// </summary>
    private void Make(string what, string member, string label, string position, Element host, RebarStyle style, double diameter,
                      List<XYZ> points, bool closed, XYZ norm, int count, double length, bool spacing)
    {
        try
        {
            // A stirrup's or a tie's ends are hooked by the hook type; a bar's hooks are its own bends.
            var hook = style == RebarStyle.StirrupTie ? TieHook() : null;
            var rebar = Rebar.CreateFromCurves(_doc, style, BarType(diameter), hook, hook, host, norm, Curves(points, closed),
                RebarHookOrientation.Right, RebarHookOrientation.Right, true, true);
            if (count > 1)
            {
                var layout = rebar.GetShapeDrivenAccessor();
                // With spacing, the count is placed at that spacing; otherwise it is spread over
                // the length. The first and last bars are both kept.
                if (spacing) layout.SetLayoutAsNumberWithSpacing(count, Geo.Ft(length), true, true, true);
                else layout.SetLayoutAsFixedNumber(count, Geo.Ft(length), true, true, true);
            }
            Made(rebar, label, member, position);
        }
        catch (Exception e) when (e is not Stopped)
        {
            _r.Warnings.Add(member + ": " + what + " was not made: " + EditRunner.Message(e));
        }
    }

    /// <summary>One bar set of bars each drawn through its own points, as a free-form set: the runs that go round a bend.</summary>
    private void FreeForm(string what, string member, string label, string position, Element host, double diameter, List<List<XYZ>> bars)
    {
        try
        {
            var loops = bars.Select(points =>
            {
                var loop = new CurveLoop();
                foreach (var curve in Curves(points, false)) loop.Append(curve);
                return loop;
            }).ToList();
            var rebar = Rebar.CreateFreeForm(_doc, BarType(diameter), host, loops, out var error)
                ?? throw new InvalidOperationException("Revit refuses its bars (" + error + ").");
            Made(rebar, label, member, position);
        }
        catch (Exception e) when (e is not Stopped)
        {
            _r.Warnings.Add(member + ": " + what + " was not made: " + EditRunner.Message(e));
        }
    }

    private void Made(Element e, string label, string member, string position)
    {
        StructureParams.Set(e, StructureParams.BarLabel, label);
        StructureParams.Set(e, StructureParams.BarMember, member);
        StructureParams.Set(e, StructureParams.BarPosition, position);
        _r.Created.Add(e.Id.Value);
        _r.Made++;
    }

    private static IList<Curve> Curves(List<XYZ> points, bool closed)
    {
        var curves = new List<Curve>();
        for (int i = 0; i + 1 < points.Count; i++) curves.Add(Line.CreateBound(points[i], points[i + 1]));
        // A closed shape gets a last segment back to its first point.
        if (closed) curves.Add(Line.CreateBound(points[^1], points[0]));
        return curves;
    }

    /// <summary>The project's bar type of that size, made when it has none (a template of 10M…55M has no Ø16).</summary>
    private RebarBarType BarType(double diameter)
    {
        // Types are cached by whole millimetres, so diameters that round alike share one type.
        int mm = Bars.Mm(diameter);
        if (_barTypes.TryGetValue(mm, out var type)) return type;
        type = new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .FirstOrDefault(t => Math.Abs(Geo.M(t.BarNominalDiameter) * 1000 - mm) < 0.5);
        if (type == null)
        {
            type = RebarBarType.Create(_doc);
            // The model diameter is set with the nominal one, so the bar is drawn at its own size.
            type.BarNominalDiameter = Geo.Ft(mm / 1000.0);
            type.BarModelDiameter = Geo.Ft(mm / 1000.0);
            type.Name = "Ø" + mm.ToString(CultureInfo.InvariantCulture);
        }
        return _barTypes[mm] = type;
    }

    /// <summary>The 135° hook stirrups and ties close with: the project's, else one with a 6 d_b tail (the seismic hook).</summary>
    private RebarHookType TieHook()
    {
        if (_tieHook != null) return _tieHook;
        _tieHook = new FilteredElementCollector(_doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .Where(h => Math.Abs(h.HookAngle - 0.75 * Math.PI) < 1e-3)
            .OrderByDescending(h => h.Name.IndexOf("Stirrup", StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault()
            ?? RebarHookType.Create(_doc, 0.75 * Math.PI, 6);
        return _tieHook;
    }

    private ElementId AreaType()
    {
        if (_areaType != null) return _areaType;
        var id = new FilteredElementCollector(_doc).OfClass(typeof(AreaReinforcementType)).FirstElementId();
        // An empty project gives InvalidElementId, and then a default type is made.
        _areaType = id != null && id != ElementId.InvalidElementId ? id : AreaReinforcementType.CreateDefaultAreaReinforcementType(_doc);
        return _areaType;
    }

    /// <summary>
    /// Metres into Revit's internal feet.
    /// </summary>
    private static XYZ Ft(double x, double y, double z) => new(Geo.Ft(x), Geo.Ft(y), Geo.Ft(z));

    private static Point3 Metres(XYZ p) => new(Geo.M(p.X), Geo.M(p.Y), Geo.M(p.Z));
}
