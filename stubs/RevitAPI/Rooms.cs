// Stands in for Revit's API (RevitAPI.dll): rooms, their boundaries and tags. A room's boundary is the smallest area
// its point lies in that the wall lines standing on its level close off, worked out from the walls each time.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only Finish is defined in this stub; Revit also defines Center, CoreBoundary and CoreCenter.
    /// </summary>
    public enum SpatialElementBoundaryLocation { Finish = 0 }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryOptions() { }

        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public partial class BoundarySegment
    {
        private readonly Curve _curve;

        internal BoundarySegment(Curve curve) { _curve = curve; }

        public Curve GetCurve() => _curve;
    }

    public partial class SpatialElement : Element
    {
        internal ElementId _level;

        internal SpatialElement(Document doc) : base(doc) { }

        public Level Level => Doc.GetElement(_level) as Level;

        public string Number
        {
            get => Str(Bip.RoomNumber);
            set => Put(Bip.RoomNumber, value);
        }

        /// <summary>
        /// The area is measured to the wall location lines, not to the wall finish faces that Revit
        /// measures to by default.
        /// </summary>
        public double Area => Rings() is { } rings ? Math.Abs(CurveLoop.Area(rings[0])) - rings.Skip(1).Sum(r => Math.Abs(CurveLoop.Area(r))) : 0;

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var segments = new List<IList<BoundarySegment>>();
            // The options go unused, and the segments are straight lines between points of the
            // tessellated wall location lines, so a curved wall gives chords; Revit places the
            // boundary as the options' location asks (Finish means the wall faces) and returns
            // arcs for curved walls.
            foreach (var ring in Rings() ?? new List<List<XYZ>>())
            {
                var loop = new List<BoundarySegment>();
                for (int i = 0; i < ring.Count; i++)
                    loop.Add(new BoundarySegment(Line.CreateBound(ring[i], ring[(i + 1) % ring.Count])));
                segments.Add(loop);
            }
            return segments;
        }

        /// <summary>The outer ring (anticlockwise) and its holes, or null where the room is not enclosed.</summary>
        internal List<List<XYZ>> Rings() =>
            _location is LocationPoint p && Level is { } level ? Enclosure.Around(Doc, level, p.Point) : null;

        internal override ElementId LevelOf() => _level;

        internal override BoundingBoxXYZ Box(View view)
        {
            var rings = Rings();
            if (rings == null) return null;
            var plan = BoundingBoxXYZ.Of(rings[0]);
            var z = Level?.Elevation ?? 0;
            return new BoundingBoxXYZ { Min = new XYZ(plan.Min.X, plan.Min.Y, z), Max = new XYZ(plan.Max.X, plan.Max.Y, z + Room.Height(Level)) };
        }
    }

    /// <summary>The areas the walls of a level close off: a planar arrangement of the wall lines, walked face by face.</summary>
    internal static partial class Enclosure
    {
        private const double Tolerance = 1e-6;

        /// <summary>Each enclosed area of the level: its outer ring (anticlockwise), then its holes (clockwise).</summary>
        internal static List<List<List<XYZ>>> All(Document doc, Level level)
        {
            var (bounded, outers) = Faces(doc, level);
            var areas = new List<List<List<XYZ>>>();
            foreach (var face in bounded)
            {
                var holes = outers.Where(o => o.Count > 0 && CurveLoop.Inside(face, o[0].X, o[0].Y) && !Same(o, face) &&
                                              !bounded.Any(b => b != face && Inside(b, face) && CurveLoop.Inside(b, o[0].X, o[0].Y)))
                                  .Where(o => Math.Abs(CurveLoop.Area(o)) < Math.Abs(CurveLoop.Area(face)) - Tolerance).ToList();
                var area = new List<List<XYZ>> { face };
                area.AddRange(holes);
                areas.Add(area);
            }
            return areas;
        }

        internal static List<List<XYZ>> Around(Document doc, Level level, XYZ point)
        {
            return All(doc, level).Where(a => Contains(a, point))
                .OrderBy(a => Math.Abs(CurveLoop.Area(a[0]))).FirstOrDefault();
        }

        internal static bool Contains(List<List<XYZ>> area, XYZ point) =>
            CurveLoop.Inside(area[0], point.X, point.Y) && !area.Skip(1).Any(h => CurveLoop.Inside(h, point.X, point.Y));

        /// <summary>A point inside the area: its centroid when that is inside, else one just inside an edge.</summary>
        internal static XYZ PointIn(List<List<XYZ>> area)
        {
            var outer = area[0];
            var centroid = new XYZ(outer.Average(p => p.X), outer.Average(p => p.Y), outer[0].Z);
            if (Contains(area, centroid)) return centroid;
            for (int i = 0; i < outer.Count; i++)
            {
                XYZ a = outer[i], b = outer[(i + 1) % outer.Count];
                var mid = (a + b) / 2;
                var left = XYZ.BasisZ.CrossProduct(b - a).Normalize() * 0.01;
                if (Contains(area, mid + left)) return mid + left;
            }
            return null;
        }

        private static bool Same(List<XYZ> a, List<XYZ> b) => a.Count == b.Count && a.All(p => b.Any(q => q.Near(p, Tolerance)));

        private static bool Inside(List<XYZ> inner, List<XYZ> outer) =>
            Math.Abs(CurveLoop.Area(inner)) < Math.Abs(CurveLoop.Area(outer)) && inner.All(p => CurveLoop.Inside(outer, p.X, p.Y) || outer.Any(q => q.Near(p, 1e-4)));

        /// <summary>The bounded faces (anticlockwise rings) and each connected group's outline (clockwise rings).</summary>
        private static (List<List<XYZ>> bounded, List<List<XYZ>> outers) Faces(Document doc, Level level)
        {
            var z = level.Elevation;
            var pieces = new List<(XYZ a, XYZ b)>();
            foreach (var wall in doc.All.OfType<Wall>())
            {
                if (wall.Bottom > z + 1e-6 || wall.Top <= z + 1e-6) continue;   // walls standing across the level bound its rooms
                var points = wall.Curve.Tessellate();
                for (int i = 0; i + 1 < points.Count; i++)
                    pieces.Add((new XYZ(points[i].X, points[i].Y, z), new XYZ(points[i + 1].X, points[i + 1].Y, z)));
            }

            // split every piece where another crosses or touches it
            var cuts = pieces.Select(p => new List<double> { 0, 1 }).ToList();
            for (int i = 0; i < pieces.Count; i++)
                for (int j = i + 1; j < pieces.Count; j++)
                    foreach (var (s, t) in Meet(pieces[i], pieces[j]))
                    {
                        cuts[i].Add(s);
                        cuts[j].Add(t);
                    }

            var points2 = new List<XYZ>();
            int Vertex(XYZ p)
            {
                for (int k = 0; k < points2.Count; k++) if (points2[k].Near(p, 1e-5)) return k;
                points2.Add(p);
                return points2.Count - 1;
            }
            var edges = new HashSet<(int, int)>();
            for (int i = 0; i < pieces.Count; i++)
            {
                var (a, b) = pieces[i];
                var ts = cuts[i].Distinct().OrderBy(t => t).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    int u = Vertex(a + (b - a) * ts[k]), v = Vertex(a + (b - a) * ts[k + 1]);
                    if (u != v) edges.Add((Math.Min(u, v), Math.Max(u, v)));
                }
            }

            var around = new Dictionary<int, List<int>>();
            foreach (var (u, v) in edges)
            {
                if (!around.TryGetValue(u, out var lu)) around[u] = lu = new List<int>();
                if (!around.TryGetValue(v, out var lv)) around[v] = lv = new List<int>();
                lu.Add(v);
                lv.Add(u);
            }
            // a wall end standing free closes nothing: prune it back
            bool pruned = true;
            while (pruned)
            {
                pruned = false;
                foreach (var v in around.Keys.ToList())
                    if (around.TryGetValue(v, out var n) && n.Count <= 1)
                    {
                        foreach (var w in n) around[w].Remove(v);
                        around.Remove(v);
                        pruned = true;
                    }
            }
            foreach (var (v, n) in around)
                n.Sort((p, q) => Angle(points2[v], points2[p]).CompareTo(Angle(points2[v], points2[q])));

            var bounded = new List<List<XYZ>>();
            var outers = new List<List<XYZ>>();
            var walked = new HashSet<(int, int)>();
            foreach (var (start, _) in around)
                foreach (var next in around[start])
                {
                    if (walked.Contains((start, next))) continue;
                    var ring = new List<XYZ>();
                    int u = start, v = next;
                    while (walked.Add((u, v)))
                    {
                        ring.Add(points2[u]);
                        var n = around[v];
                        var at = n.IndexOf(u);
                        var w = n[(at - 1 + n.Count) % n.Count];   // the next edge clockwise: the face stays on the left
                        u = v;
                        v = w;
                    }
                    var area = CurveLoop.Area(ring);
                    if (area > Tolerance) bounded.Add(ring);
                    else if (area < -Tolerance) outers.Add(ring);
                }
            return (bounded, outers);
        }

        private static double Angle(XYZ from, XYZ to) => Math.Atan2(to.Y - from.Y, to.X - from.X);

        /// <summary>Where two pieces meet, as parameters along each.</summary>
        private static IEnumerable<(double, double)> Meet((XYZ a, XYZ b) p, (XYZ a, XYZ b) q)
        {
            double dx = p.b.X - p.a.X, dy = p.b.Y - p.a.Y, ex = q.b.X - q.a.X, ey = q.b.Y - q.a.Y;
            double det = dx * ey - dy * ex;
            double fx = q.a.X - p.a.X, fy = q.a.Y - p.a.Y;
            if (Math.Abs(det) > 1e-12)
            {
                double s = (fx * ey - fy * ex) / det, t = (fx * dy - fy * dx) / det;
                const double e = 1e-7;
                if (s >= -e && s <= 1 + e && t >= -e && t <= 1 + e) yield return (Math.Clamp(s, 0, 1), Math.Clamp(t, 0, 1));
                yield break;
            }
            // parallel: where they lie along each other, each one's ends cut the other
            if (Math.Abs(fx * dy - fy * dx) > 1e-9 * Math.Sqrt(dx * dx + dy * dy)) yield break;
            double Along(XYZ r, (XYZ a, XYZ b) line) =>
                ((r.X - line.a.X) * (line.b.X - line.a.X) + (r.Y - line.a.Y) * (line.b.Y - line.a.Y)) /
                ((line.b.X - line.a.X) * (line.b.X - line.a.X) + (line.b.Y - line.a.Y) * (line.b.Y - line.a.Y));
            foreach (var r in new[] { q.a, q.b })
            {
                var s = Along(r, p);
                if (s > 0 && s < 1) yield return (s, Along(r, q));
            }
            foreach (var r in new[] { p.a, p.b })
            {
                var t = Along(r, q);
                if (t > 0 && t < 1) yield return (Along(r, p), t);
            }
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room(Document doc, Level level, XYZ point, string number) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Rooms);
            _level = level.Id;
            _location = new LocationPoint(this, point);
            Add(BuiltInParameter.ROOM_NAME, "Room").Accept = (_, v) => Naming.Fine(v);
            Add(Bip.RoomNumber, number);
            Derived(BuiltInParameter.ROOM_AREA, e => ((Room)e).Area);
            Derived(Bip.RoomLevel, e => ((Room)e)._level);
            Add(Bip.Comments);
        }

        public bool IsPointInRoom(XYZ point)
        {
            var rings = Rings();
            var level = Level;
            if (rings == null || level == null) return false;
            // The room reaches up to the level above, or 10 feet where there is none, whereas
            // Revit takes the room's own upper limit and limit offset parameters.
            return point.Z >= level.Elevation - 1e-6 && point.Z <= level.Elevation + Height(level) &&
                   Enclosure.Contains(rings, point);
        }

        /// <summary>A room is called by its name and number.</summary>
        internal override string NameOf() => (Str(BuiltInParameter.ROOM_NAME) + " " + Number).Trim();

        internal override void Rename(string name)
        {
            Naming.Check(name);
            Put(BuiltInParameter.ROOM_NAME, name);
        }

        /// <summary>Up to the level above, or ten feet.</summary>
        internal static double Height(Level level) => level?.Above() is { } above ? above.Elevation - level.Elevation : 10;

        internal static string NextNumber(Document doc)
        {
            int n = 0;
            foreach (var room in doc.All.OfType<Room>())
                if (int.TryParse(room.Number, out var k)) n = Math.Max(n, k);
            return (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public partial class RoomTag : Element
    {
        private readonly ElementId _room;

        internal RoomTag(Document doc, Room room, View view, XYZ point) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_RoomTags);
            _room = room.Id;
            _owner = view.Id;
            _location = new LocationPoint(this, point);
        }

        public Room Room => Doc.GetElement(_room) as Room;

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(_room);
    }
}
