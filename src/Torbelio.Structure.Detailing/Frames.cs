using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// Joins the model’s concrete members into BEAM LINES — the unit of detailing — and places
/// every column and supporting beam on those lines.  A line is a chain of collinear beam pieces
/// at the same level.  Each line is then cut into its design spans between its supports.
/// </summary>
internal sealed class Frames
{
    private const double Tol = 0.005;   // metres — snapping points and widths

    private readonly StructureModel _m;
    private readonly Func<Point3, Point3> _map;
    private readonly double _turn;
    private readonly IList<PlanGrid> _grids;
    private readonly DetailingRules _rules;

    public readonly List<Piece> Beams = new();
    public readonly List<Post> Columns = new();
    /// <summary>Members the frame does not detail (not rectangular concrete, slanted, …).</summary>
    public readonly List<string> Notes = new();

    /// <summary>
    /// Beam lines whose analysis stations lie farther apart than
    /// <see cref="DetailingRules.MaxStationGap"/> (line → the widest along-line gap, metres).
    /// Empty when every line’s stations are close enough.
    /// </summary>
    public readonly Dictionary<BeamLine, double> Coarse = new();

    public Frames(StructureModel m, Func<Point3, Point3> map, double turn, IList<PlanGrid> grids, DetailingRules? rules = null)
    {
        _m = m; _map = map ?? (p => p); _turn = turn; _grids = grids ?? new List<PlanGrid>();
        _rules = rules ?? new DetailingRules();
        Read();
    }

    // ------------------------------------------------------------------ the model

    /// <summary>
    /// The <c>f'c</c> and <c>fy</c> a member is detailed at, read from its own section: the
    /// concrete’s <c>f'c</c> and the longitudinal steel’s <c>fy</c> (0 where either is unknown).
    /// </summary>
    private (double Fc, double Fy) Strength(FrameSection section)
    {
        var concrete = _m.FindMaterial(section.Material);
        double fc = concrete?.Fc ?? 0;        // the concrete’s f'c
        double fy = section.Concrete is { } co
            ? _m.FindMaterial(co.LongMaterial)?.Fy ?? 0      // the longitudinal steel’s yield
            : 0;

        return (fc, fy);
    }

    /// <summary>
    /// A member’s end in detailing coordinates: its node, plus the member’s end offset where it
    /// has one, passed through the detailing map.
    /// </summary>
    private Point3 Map(Point3 p, Point3? offset) => _map(offset is null
        ? p : new Point3(p.X + offset.X, p.Y + offset.Y, p.Z + offset.Z));

    private void Read()
    {
        foreach (var member in _m.Members)
        {
            var section = _m.FindSection(member.Section);
            if (!_m.IsConcrete(section)) { continue; }       // only concrete frames are detailed
            if (section.Shape != "rect")
            { Notes.Add($"{member.Key} is {section.Shape} («{section.Name}»): only rectangular concrete members are detailed so far."); continue; }

            var i = Map(member.I, member.OffsetI);
            var j = Map(member.J, member.OffsetJ);

            if (member.Kind == "beam")
            {
                // Cardinal points are heights into a section (1..3 top, 4..6 centre, 7..9 bottom).
                double shift = member.Cardinal >= 7 && member.Cardinal <= 9 ? 0
                             : member.Cardinal >= 1 && member.Cardinal <= 3 ? section.Depth
                             : section.Depth / 2;

                var piece = new Piece
                {
                    Member = member, Section = section,
                    I = new Point3(i.X, i.Y, i.Z + shift),
                    J = new Point3(j.X, j.Y, j.Z + shift),
                    Width = section.Width, Depth = section.Depth
                };
                // The analysis stations run along the member’s own length; scale each piece to
                // that measure so every station lands on the piece it belongs to.
                var chord = Plan(piece.I, piece.J);
                var real = Plan(member.I, member.J);
                // Plan metres per analysis metre. For example, a 6.0 m member trimmed by its
                // offsets to a 5.4 m chord gets 0.9, so its analysis station 3.0 lands 2.7 m along
                // the piece. A member with no plan length, such as a vertical one, keeps 1.
                piece.Scale = real > 1e-9 ? chord / real : 1;
                // Pieces shorter than 5 cm are dropped without a note, so they join no line.
                if (chord >= 0.05) { Beams.Add(piece); }     // < 5 cm is a join, not a beam
            }
            else if (member.Kind == "column")
            {
                if (Plan(i, j) > Tol)
                { Notes.Add($"Column {member.Key} is slanted; slanted columns are not detailed so far."); continue; }

                var (fc, fy) = Strength(section);
                // Bottom and Top are sorted so the node order does not matter. The angle includes
                // the detailing turn so the column axes follow the map.
                Columns.Add(new Post
                {
                    Member = member, Section = section,
                    X = i.X, Y = i.Y, Bottom = Math.Min(i.Z, j.Z), Top = Math.Max(i.Z, j.Z),
                    B = section.Depth, H = section.Width,
                    Angle = member.Angle + _turn,
                    Fc = fc, Fy = fy
                });
            }
        }
    }

    // ------------------------------------------------------------------ lines

    /// <summary>Plan distance between two points.</summary>
    internal static double Plan(Point3 a, Point3 b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Two points are the same only when they agree within 5 mm both in plan and in height.
    /// </summary>
    private static bool Same(Point3 a, Point3 b) => Plan(a, b) < Tol && Math.Abs(a.Z - b.Z) < Tol;

    /// <summary>Horizontal unit direction from <c>a</c> to <c>b</c>.</summary>
    private static (double X, double Y) Unit(Point3 a, Point3 b)
    {
        var (dx, dy) = (b.X - a.X, b.Y - a.Y);
        var n = Plan(a, b);
        // A zero-length pair returns +X instead of dividing by zero.
        return n < 1e-12 ? (1, 0) : (dx / n, dy / n);
    }

    /// <summary>
    /// Build the beam lines: chain the beam pieces end to end along a collinear run at the
    /// same elevation.
    /// </summary>
    public List<BeamLine> Lines()
    {
        var lines = new List<BeamLine>();
        var seen = new HashSet<Piece>();

        // Deterministic order: by elevation, then along the run.
        var ordered = Beams.OrderBy(b => Math.Round(b.I.Z, 3)).ThenBy(b => Math.Min(b.I.Y, b.J.Y)).ThenBy(b => Math.Min(b.I.X, b.J.X));

        foreach (var start in ordered)
        {
            // A piece already absorbed by an earlier chain is skipped, so every piece belongs to
            // exactly one line.
            if (seen.Contains(start)) { continue; }
            var chain = new List<Piece> { start };
            seen.Add(start);

            // grow out from [J] end and from [I] end, following straight continuations
            Grow(chain, seen, start.J, start, forward: true);
            Grow(chain, seen, start.I, start, forward: false);

            lines.Add(Line(chain));
        }
        return lines;
    }

    /// <summary>Extend the chain from <c>at</c>, adding a collinear piece at the same level.</summary>
    private void Grow(List<Piece> chain, HashSet<Piece> used, Point3 at, Piece from, bool forward)
    {
        // The reference direction is taken once from the piece the growth starts on and is never
        // updated, so every added piece is measured against that first piece. A chain can
        // therefore never drift more than the join angle from it, however small each single turn
        // is.
        var (fx, fy) = Unit(from.I, from.J);

        while (true)
        {
            Piece? next = null;
            foreach (var b in Beams)
            {
                if (used.Contains(b)) { continue; }

                // a piece starting exactly where this one ends
                Point3 own, far;
                if (Same(b.I, at)) { own = b.I; far = b.J; }
                else if (Same(b.J, at)) { own = b.J; far = b.I; }
                else { continue; }

                var (nx, ny) = Unit(own, far);
                // Growing backward from the [I] end, a continuing piece points against the start
                // piece's [I]→[J] direction, so the cosine is negated to make "straight on" read
                // as +1 both ways.
                var turn = forward ? nx * fx + ny * fy : -(nx * fx + ny * fy);    // cos of the deviation

                // The join angle is floored at 0.5°. For example, a rule of 5° accepts any piece
                // with a cosine of at least about 0.9962.
                if (turn >= Math.Cos(Math.Max(0.5, _rules.BeamJoinAngle) * Math.PI / 180))
                {
                    // Several pieces at a junction: prefer the one with the same section as the
                    // piece it continues; otherwise the first one found stands.
                    if (next is null || (ReferenceEquals(b.Section, from.Section)
                        && !ReferenceEquals(next.Section, from.Section)))
                    { next = b; }
                }
            }

            if (next is null) { break; }

            used.Add(next);
            // Backward pieces go to the front so the chain stays ordered end to end.
            if (forward) { chain.Add(next); } else { chain.Insert(0, next); }

            at = Same(next.I, at) ? next.J : next.I;
            from = next;
        }
    }

    private BeamLine Line(List<Piece> chain)
    {
        // A chained line that changes direction follows its own polyline.
        if (chain.Count > 1 && Bent(chain)) { return BentLine(chain); }

        var points = chain.SelectMany(p => new[] { p.I, p.J }).ToList();
        var (ux, uy) = Unit(chain[0].I, chain[0].J);
        var projected = points.Select(e => (P: e, S: e.X * ux + e.Y * uy)).ToList();
        var start = projected.OrderBy(x => x.S).First().P;
        var end = projected.OrderBy(x => x.S).Last().P;

        // axis-aligned lines read bottom-left to top-right in plan
        var (nx, ny) = Unit(start, end);
        // A unit component under 0.01 means the line is within about 0.57° of the axis.
        string dir = Math.Abs(ny) < 0.01 ? "X" : Math.Abs(nx) < 0.01 ? "Y" : "other";
        // The canonical orientation is: X lines run toward +X, Y lines toward +Y, and any other
        // line toward increasing X, or increasing Y when X ties. Station 0 is always at that end.
        if ((dir == "X" && end.X < start.X) || (dir == "Y" && end.Y < start.Y)
            || (dir == "other" && ((end.X < start.X - 1e-9)
                || (Math.Abs(end.X - start.X) < 1e-9 && end.Y < start.Y))))
        { (start, end) = (end, start); }

        var line = new BeamLine
        {
            Start = start, End = end, Direction = dir,
            Length = Plan(start, end), Top = Math.Max(start.Z, end.Z)
        };

        // Stations can only be measured once Start, End and any bends are set on the line. Members
        // are listed in along-line order.
        foreach (var p in chain.OrderBy(p => Math.Min(S(line, p.I), S(line, p.J))))
        {
            p.Line = line;
            p.SI = S(line, p.I);
            p.SJ = S(line, p.J);
            p.Reversed = p.SJ < p.SI;        // a piece drawn "backwards" along the run
            line.Members.Add(p.Member.Key);
        }

        Finish(line, chain);
        return line;
    }

    /// <summary>
    /// The line’s width, depth and strengths: across a chain of differing sections, the section
    /// that covers the most length along the line is taken.
    /// </summary>
    private void Finish(BeamLine line, List<Piece> chain)
    {
        // Sections are grouped by width and depth rounded to the millimetre. On a tie, the group
        // met first in chain order wins, and its first piece supplies the strengths.
        var dominant = chain.GroupBy(p => (Math.Round(p.Width, 3), Math.Round(p.Depth, 3)))
            .OrderByDescending(g => g.Sum(p => Math.Abs(p.SJ - p.SI)))
            .First().First();
        line.Width = dominant.Width;
        line.Depth = dominant.Depth;
        (line.Fc, line.Fy) = Strength(dominant.Section);
    }

    /// <summary>True when the chained pieces change direction by more than half a degree.</summary>
    private static bool Bent(List<Piece> chain)
    {
        var (ux, uy) = Unit(chain[0].I, chain[0].J);
        // Abs makes a piece drawn backwards along the same line count as straight.
        return chain.Any(p => { var (x, y) = Unit(p.I, p.J); return Math.Abs(x * ux + y * uy) < Math.Cos(0.5 * Math.PI / 180); });
    }

    /// <summary>
    /// Build a CHAINED line on its polyline: walk the chained ends into an ordered list of
    /// joints, drop the joints that run straight with their neighbours, and measure the
    /// line’s length along the remaining bends.  Every later use of <see cref="S"/> walks
    /// those bends.
    /// </summary>
    private BeamLine BentLine(List<Piece> chain)
    {
        // The joint sequence: start end, then each piece’s far ends in order.
        var pts = new List<Point3>();
        var first = chain[0];
        // The seed is the joint the first piece shares with the second. pts starts at the first
        // piece's other end, so the walk runs outward along the chain. This needs at least two
        // pieces, which the caller guarantees.
        var seed = Same(first.J, chain[1].I) || Same(first.J, chain[1].J) ? first.J : first.I;
        pts.Add(Same(seed, first.J) ? first.I : first.J);
        pts.Add(seed);
        for (int k = 1; k < chain.Count; k++)
        {
            var p = chain[k];
            // Each piece is assumed to touch the previous joint; where its [I] end does not match,
            // its [I] end becomes the next joint.
            var joint = Same(p.I, pts[^1]) ? p.J : p.I;
            pts.Add(joint);
        }

        // Drop steps that run straight with their neighbours — they carry no bend.
        var bends = new List<Point3> { pts[0] };
        // Straightness is tested from the last kept bend, not from the previous joint, so slow
        // drift builds up until it passes 0.5° and then a bend is kept.
        for (int k = 1; k + 1 < pts.Count; k++)
        {
            var (ax, ay) = Unit(bends[^1], pts[k]);
            var (bx, by) = Unit(pts[k], pts[k + 1]);
            if (ax * bx + ay * by < Math.Cos(0.5 * Math.PI / 180)) { bends.Add(pts[k]); }
        }
        bends.Add(pts[^1]);

        var start = bends[0];
        var end = bends[^1];
        var (dx, dy) = Unit(start, end);
        string dir = Math.Abs(dy) < 0.01 ? "X" : Math.Abs(dx) < 0.01 ? "Y" : "other";
        if ((dir == "X" && end.X < start.X) || (dir == "Y" && end.Y < start.Y)
            || (dir == "other" && ((end.X < start.X - 1e-9)
                || (Math.Abs(end.X - start.X) < 1e-9 && end.Y < start.Y))))
        { bends.Reverse(); (start, end) = (end, start); }

        double length = 0;
        // The length follows the bends, so it is longer than the straight distance from Start to
        // End.
        for (int k = 0; k + 1 < bends.Count; k++) { length += Plan(bends[k], bends[k + 1]); }

        var line = new BeamLine
        {
            Start = start, End = end, Direction = dir,
            Length = length, Top = Math.Max(start.Z, end.Z), Bends = bends
        };
        foreach (var p in chain.OrderBy(p => Math.Min(S(line, p.I), S(line, p.J))))
        {
            p.Line = line;
            p.SI = S(line, p.I);
            p.SJ = S(line, p.J);
            p.Reversed = p.SJ < p.SI;
            line.Members.Add(p.Member.Key);
        }
        Finish(line, chain);
        return line;
    }

    /// <summary>
    /// A plan point’s distance ALONG the line, from its start.  For a straight line that is the
    /// axis projection; for a CHAINED line it walks the bends and measures to the nearest point
    /// on the nearest segment.
    /// </summary>
    internal static double S(BeamLine line, Point3 p)
    {
        if (line.Bent)
        {
            double best = double.MaxValue, station = 0, walked = 0;
            for (int k = 0; k + 1 < line.Bends.Count; k++)
            {
                var a = line.Bends[k]; var b = line.Bends[k + 1];
                double seg = Plan(a, b);
                var (sx, sy) = Unit(a, b);
                double proj = Math.Max(0, Math.Min(seg, (p.X - a.X) * sx + (p.Y - a.Y) * sy));
                double dist = Math.Sqrt(Math.Pow(a.X + sx * proj - p.X, 2) + Math.Pow(a.Y + sy * proj - p.Y, 2));
                // The earlier segment wins a tie. The projection is clamped, so a point beyond
                // either end reads 0 or the full length, and never a negative station.
                if (dist < best - 1e-9) { best = dist; station = walked + proj; }
                walked += seg;
            }
            return station;
        }
        var (ux, uy) = Unit(line.Start, line.End);
        // A straight line's station is not clamped: points before Start are negative and points
        // past End exceed Length.
        return (p.X - line.Start.X) * ux + (p.Y - line.Start.Y) * uy;
    }

    /// <summary>The pieces of <paramref name="line"/>, in order along it.</summary>
    public List<Piece> PiecesOf(BeamLine line)
        => Beams.Where(b => b.Line == line).OrderBy(b => Math.Min(b.SI, b.SJ)).ToList();

    /// <summary>
    /// Place every column and every beam that supports each line, add free ends where nothing
    /// holds an end, then cut the line into its design spans.
    /// </summary>
    public void Supports(List<BeamLine> lines)
    {
        // Columns first, on every line, so the beam pass below knows which lines are framed.
        foreach (var line in lines)
        {
            // Stations are rounded to 0.1 mm so that ends shared by neighbouring pieces count
            // once.
            foreach (var s in PiecesOf(line)
                .SelectMany(p => new[] { p.SI, p.SJ })
                .Select(s => Math.Round(s, 4)).Distinct().OrderBy(s => s).ToList())
            {
                var at = line.At(s);
                // the first column whose section holds this station at the line’s level
                var post = Columns.FirstOrDefault(c => Holds(c, at, line.Top));

                if (post is not null)
                {
                    line.Supports.Add(new BeamSupport
                    {
                        At = s, Width = Across(post, line, s),
                        Kind = "column", By = post.Member.Key, Grid = Place(at.X, at.Y)
                    });
                }
            }

            // Frame has to be set on every line before the beam pass starts, because that pass
            // reads Frame on the other lines.
            line.Frame = line.Supports.Any(x => x.Kind == "column");
        }

        // Then beams bearing on a line: the support is the SUPPORTING line’s width, counted
        // along this line, and only where this line is not already held at that station.
        foreach (var line in lines)
        {
            foreach (var s in PiecesOf(line).SelectMany(
                p => new[] { p.SI, p.SJ }).Select(s => Math.Round(s, 4)).Distinct().OrderBy(s => s).ToList())
            {
                // One support per station: a station already held within Tol is not offered to the
                // beams.
                if (line.Supports.Any(x => Math.Abs(x.At - s) < Tol)) { continue; }

                var at = line.At(s);
                bool atEnd = s < Tol || s > line.Length - Tol;

                foreach (var beam in lines)
                {
                    if (ReferenceEquals(beam, line)) { continue; }
                    // Only lines whose tops lie within 0.6 m of this one can bear on it.
                    if (Math.Abs(beam.Top - line.Top) > 0.6) { continue; }

                    double along = S(beam, at);
                    if (along < -Tol || along > beam.Length + Tol) { continue; }

                    // Must actually meet that beam’s width, or it is just near it.
                    if (Plan(beam.At(along), at) > Math.Max(beam.Width, 0.05) / 2 + Tol) { continue; }

                    // An end of this line bearing inside the other beam’s length, or any station
                    // of a line without columns meeting a line that has them.
                    bool inside = along > Tol && along < beam.Length - Tol;
                    // A support is kept only in one of two cases: an end of this line lands
                    // strictly inside the other beam's length, or this line has no columns and the
                    // other has. Two column-framed beams crossing mid-span therefore never hold
                    // each other.
                    if (!(atEnd && inside) && !(beam.Frame && !line.Frame)) { continue; }

                    line.Supports.Add(new BeamSupport
                    {
                        At = s, Width = beam.Width, Kind = "beam",
                        By = beam.Mark ?? beam.Members.FirstOrDefault(), Grid = Place(at.X, at.Y)
                    });
                    // The first qualifying line in list order is the only one taken; one beam
                    // support per station.
                    break;
                }
            }

            // Free ends are supports too: an end held by neither a column nor a beam.
            foreach (var end in new[] { 0.0, line.Length })
            {
                // a column or a beam already holds this end
                if (line.Supports.Any(x => (x.Kind == "column" || x.Kind == "beam")
                    && Math.Abs(x.At - end) <= x.Width / 2 + Tol)) { continue; }

                // An end is free unless some support's half-width, plus Tol, reaches it. For
                // example, a 0.40 m wide column at s = 0.15 covers s = 0.
                line.Supports.Add(new BeamSupport { At = end, Width = 0, Kind = "end", Grid = Place(line.At(end).X, line.At(end).Y) });
            }

            // Sorting has to come after the free ends are added, since Spans pairs neighbouring
            // supports.
            line.Supports = line.Supports.OrderBy(x => x.At).ToList();
            Spans(line);
        }
    }

    /// <summary>
    /// Cut the line into its spans: one span between each pair of neighbouring supports, taking
    /// the width and depth of the piece at its middle.  A span between a support and a free end
    /// is a cantilever.
    /// </summary>
    private void Spans(BeamLine line)
    {
        var pieces = PiecesOf(line);
        var supports = line.Supports;

        for (int k = 0; k + 1 < supports.Count; k++)
        {
            // a span runs between the supports’ faces; a free end is its own point
            double a = supports[k].Kind == "end" ? supports[k].At : supports[k].Right;
            double b = supports[k + 1].Kind == "end" ? supports[k + 1].At : supports[k + 1].Left;
            // Supports whose faces meet or overlap give a span under 5 cm, and it is skipped.
            if (b - a < 0.05) { continue; }      // end to end, no clear span

            double mid = (a + b) / 2;
            // If no piece covers the middle, the first piece's size stands.
            var p = pieces.FirstOrDefault(p => Math.Min(p.SI, p.SJ) <= mid + Tol && Math.Max(p.SI, p.SJ) >= mid - Tol)
                ?? pieces[0];

            // a cantilever overhangs between a support and a free end
            bool cantilever = (supports[k].Kind == "end") != (supports[k + 1].Kind == "end");

            // A span is a cantilever only when exactly one of its two supports is a free end; a
            // span between two free ends is not.
            line.Spans.Add(new BeamSpan { From = a, To = b, Width = p.Width, Depth = p.Depth, Cantilever = cantilever });
        }
    }

    private static bool Holds(Post c, Point3 at, double top)
    {
        if (top < c.Bottom - Tol || top > c.Top + Tol) { return false; }

        // in the column’s own axes, with its own angle
        double a = c.Angle * Math.PI / 180;
        double lx = at.X - c.X, ly = at.Y - c.Y;
        // This rotates the point into the column's axes: B lies along the column's angle and H
        // across it.
        double along = lx * Math.Cos(a) + ly * Math.Sin(a);
        double across = -lx * Math.Sin(a) + ly * Math.Cos(a);

        return Math.Abs(along) <= c.B / 2 + Tol && Math.Abs(across) <= c.H / 2 + Tol;
    }

    /// <summary>
    /// The width a column takes up along the line at station <paramref name="s"/>: its section
    /// projected onto the line’s direction there.
    /// </summary>
    private static double Across(Post c, BeamLine line, double s)
    {
        var (ux, uy) = line.DirAt(s);
        double a = c.Angle * Math.PI / 180;
        // For example, for a column with B = 0.6 and H = 0.3 at angle 0, an X line takes 0.6 and a
        // 45° line takes (0.6 + 0.3) × 0.707 ≈ 0.64.
        return Math.Abs(ux * Math.Cos(a) + uy * Math.Sin(a)) * c.B
             + Math.Abs(-ux * Math.Sin(a) + uy * Math.Cos(a)) * c.H;
    }

    /// <summary>Where a point falls, in the sheet’s own grid language.</summary>
    public string Place(double x, double y)
    {
        var on = new List<(string Label, bool AlongY)>();
        foreach (var g in _grids)
        {
            if (Plan(g.A, g.B) < 1e-9) { continue; }
            // This is the perpendicular distance to the grid's infinite line through A and B, not
            // to the segment; within 1 cm counts as on it.
            double cross = Math.Abs((g.B.X - g.A.X) * (g.A.Y - y) - (g.A.X - x) * (g.B.Y - g.A.Y)) / Plan(g.A, g.B);
            if (cross < 0.01) { on.Add((g.Label, Math.Abs(g.B.X - g.A.X) < Math.Abs(g.B.Y - g.A.Y))); }
        }
        // grids running mostly along X first, then those running mostly along Y
        string name = string.Join("/",
            on.Where(o => !o.AlongY).Select(o => o.Label).Concat(on.Where(o => o.AlongY).Select(o => o.Label)));
        // With no grid, the point is written as two-decimal coordinates in the invariant culture,
        // so the separator is a dot on any machine.
        return name.Length > 0 ? name : $"({x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}, {y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})";
    }

    // ------------------------------------------------------------------ needs

    /// <summary>
    /// What the steel is asked to provide at each ANALYSIS station along a line, from the
    /// concrete designer’s beams, placed on the line through each piece’s scale.
    ///
    /// Where the line carries torsion, the top and bottom take the combined requirement and the
    /// torsion steel they do not already cover goes to the sides; where torsion stirrups apply,
    /// the shear takes the combined requirement and the excess over plain shear is the hoop.
    /// </summary>
    public List<Need> Needs(BeamLine line, DetailingRules rules)
    {
        var needs = new List<Need>();
        // With no design results, no line has needs.
        if (_m.Design is null) { return needs; }

        bool loaded = rules.TorsionIn(line);
        bool thru = rules.TorsionStirrupsIn(line);

        foreach (var piece in PiecesOf(line))
        {
            var design = _m.Design.Beam(piece.Member.Key);
            if (design is null) { continue; }

            // The designer ran its beams along their own length; stations are clamped to it.
            double length = piece.Member.Length();

            // Record the widest gap between stations, in plan metres, read down a sorted copy.
            var xs = design.Stations.Select(st => st.X).OrderBy(x => x).ToList();
            for (int i = 1; i < xs.Count; i++)
            {
                // The gap is scaled to plan metres. Coarse keeps the largest gap over all pieces
                // of the line, not just the last piece read.
                double gap = (xs[i] - xs[i - 1]) * piece.Scale;
                if (gap > rules.MaxStationGap + 1e-6
                    && (!Coarse.TryGetValue(line, out double kept) || gap > kept))
                { Coarse[line] = gap; }
            }

            foreach (var st in design.Stations)
            {
                // Stations outside the member's length are clamped to its ends.
                double along = Math.Max(0, Math.Min(length, st.X));
                // A reversed piece counts down from SI. For example, with SI = 8.0, Scale 0.9 and
                // along 2.0, s = 6.2.
                double s = piece.Reversed ? piece.SI - along * piece.Scale : piece.SI + along * piece.Scale;

                double top = loaded && st.TotalTop > st.AsTop ? st.TotalTop : st.AsTop;
                double bot = loaded && st.TotalBottom > st.AsBottom ? st.TotalBottom : st.AsBottom;

                // torsion steel not already carried by the extra top and bottom steel
                double sides = loaded ? Math.Max(0, st.TorsionLong - (top - st.AsTop) - (bot - st.AsBottom)) : 0;
                double vs = thru ? Math.Max(st.Avs, st.TotalShear) : st.Avs;
                needs.Add(new Need
                {
                    S = s,
                    Top = top,
                    Bottom = bot,
                    Shear = vs,
                    Side = sides,
                    Torsion = st.TorsionLong,
                    Hoop = thru ? Math.Max(0, st.TotalShear - st.Avs) : 0
                });
            }
        }

        return needs.OrderBy(n => n.S).ToList();
    }

    internal sealed class Piece
    {
        public Member Member = null!;
        public FrameSection Section = null!;
        public Point3 I;
        public Point3 J;
        public double Width;
        public double Depth;
        public BeamLine? Line;
        /// <summary>The piece runs from its [J] end back to its [I] end along the line.</summary>
        public bool Reversed;
        public double SI;
        public double SJ;
        /// <summary>
        /// Plan metres per analysis metre of its member — 1.0 where the piece is the member’s
        /// full chord.
        /// </summary>
        public double Scale = 1;
    }

    internal sealed class Post
    {
        public Member Member = null!;
        public FrameSection Section = null!;
        public double X;
        public double Y;
        public double Bottom;
        public double Top;
        public double B;        // depth along its own axis
        public double H;        // across its own axis (its element width)
        public double Angle;    // degrees, counter-clockwise from the grid axes
        public double Fc;       // concrete f'c
        public double Fy;       // longitudinal steel fy
    }

    internal sealed class Need
    {
        public double S;
        public double Top, Bottom, Shear, Side;
        public double Torsion, Hoop;
    }
}
