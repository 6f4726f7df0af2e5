// Stands in for Revit's API (RevitAPI.dll): solids, faces and their booleans. A solid here is an extrusion of planar
// loops; unions and differences of coplanar extrusions are worked out by Clipper2, anything else keeps the first solid.
using System.Collections;
using Clipper2Lib;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's BooleanOperationsType also has Intersect, but this stub offers only Union and
    /// Difference.
    /// </summary>
    public enum BooleanOperationsType { Union = 0, Difference = 1 }

    public partial class Solid : GeometryObject
    {
        /// <summary>The profile: regions, each an outer ring (anticlockwise about the direction) and its holes (clockwise).</summary>
        internal readonly List<List<List<XYZ>>> Regions;
        internal readonly XYZ Direction;
        internal readonly double Distance;

        internal Solid(List<List<List<XYZ>>> regions, XYZ direction, double distance)
        {
            Regions = regions; Direction = direction; Distance = distance;
        }

        public FaceArray Faces
        {
            get
            {
                var faces = new List<Face>();
                var lift = Transform.CreateTranslation(Direction * Distance);
                foreach (var region in Regions)
                {
                    faces.Add(new PlanarFace(Direction, region.Select(r => CurveLoop.Of(r.Select(lift.OfPoint).ToList())).ToList()));
                    faces.Add(new PlanarFace(Direction.Negate(), region.Select(r => CurveLoop.Of(Enumerable.Reverse(r).ToList())).ToList()));
                    foreach (var ring in region)
                        for (int i = 0; i < ring.Count; i++)
                        {
                            XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                            if (a.DistanceTo(b) < Curve.Short) continue;
                            var side = new List<XYZ> { a, b, lift.OfPoint(b), lift.OfPoint(a) };
                            faces.Add(new PlanarFace((b - a).CrossProduct(Direction).Normalize(), new List<CurveLoop> { CurveLoop.Of(side) }));
                        }
                }
                return new FaceArray(faces);
            }
        }

        /// <summary>Whether the profile lies in one horizontal plane and is pushed straight up or down.</summary>
        internal bool Flat => Math.Abs(Math.Abs(Direction.Z) - 1) < 1e-9 &&
                              Regions.SelectMany(r => r).SelectMany(r => r).Select(p => p.Z).DefaultIfEmpty(0)
                                     .All(z => Math.Abs(z - Base) < 1e-6);

        internal double Base => Regions.Count > 0 && Regions[0].Count > 0 && Regions[0][0].Count > 0 ? Regions[0][0][0].Z : 0;

        internal Solid Copy() => new(Regions.Select(r => r.Select(ring => ring.ToList()).ToList()).ToList(), Direction, Distance);

        internal PathsD Paths()
        {
            var paths = new PathsD();
            foreach (var ring in Regions.SelectMany(r => r))
                paths.Add(new PathD(ring.Select(p => new PointD(p.X, p.Y))));
            return paths;
        }

        /// <summary>A horizontal extrusion from Clipper's tree: each outer ring with the holes directly in it.</summary>
        internal static Solid FromTree(PolyPathD tree, double z, XYZ direction, double distance)
        {
            var regions = new List<List<List<XYZ>>>();
            void Walk(PolyPathD node)
            {
                for (int i = 0; i < node.Count; i++)
                {
                    var outer = (PolyPathD)node[i];
                    var region = new List<List<XYZ>> { Ring(outer.Polygon, z, true) };
                    for (int j = 0; j < outer.Count; j++)
                    {
                        var hole = (PolyPathD)outer[j];
                        region.Add(Ring(hole.Polygon, z, false));
                        Walk(hole);   // islands inside a hole are regions of their own
                    }
                    regions.Add(region);
                }
            }
            Walk(tree);
            return new Solid(regions, direction, distance);
        }

        private static List<XYZ> Ring(PathD path, double z, bool anticlockwise)
        {
            var ring = path.Select(p => new XYZ(p.x, p.y, z)).ToList();
            if (CurveLoop.Area(ring) > 0 != anticlockwise) ring.Reverse();
            return ring;
        }
    }

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces;

        internal FaceArray(List<Face> faces) { _faces = faces; }

        public IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }

    public abstract partial class Face : GeometryObject
    {
        private readonly List<CurveLoop> _loops;

        internal Face(List<CurveLoop> loops) { _loops = loops; }

        public IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.Identity)).ToList();
    }

    public partial class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, List<CurveLoop> loops) : base(loops) { FaceNormal = normal; }

        public XYZ FaceNormal { get; }
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new Exceptions.ArgumentException("There are no profile loops.");
            if (extrusionDist <= 0) throw new Exceptions.ArgumentException("The extrusion distance must be positive.");
            var direction = extrusionDir.Normalize();
            var rings = new List<List<XYZ>>();
            foreach (var loop in profileLoops)
            {
                if (!loop.IsClosed) throw new Exceptions.ArgumentException("A profile loop is not closed.");
                rings.Add(loop.Ring());
            }
            var points = rings.SelectMany(r => r).ToList();
            // The plane check runs only for a vertical direction, so loops extruded sideways or at
            // a slant go unchecked here, while Revit throws for profile loops that are not planar.
            if (points.Any(p => Math.Abs((p - points[0]).DotProduct(direction)) > 1e-6) && Math.Abs(Math.Abs(direction.Z) - 1) < 1e-9)
                throw new Exceptions.ArgumentException("The profile loops are not in one plane square to the extrusion direction.");

            if (Math.Abs(Math.Abs(direction.Z) - 1) < 1e-9)
            {
                // the loops nest as Revit reads them: each ring inside an odd number of others is a hole
                var c = new ClipperD(Booleans.Digits);
                c.AddSubject(new PathsD(rings.Select(r => new PathD(r.Select(p => new PointD(p.X, p.Y))))));
                var tree = new PolyTreeD();
                c.Execute(ClipType.Union, FillRule.EvenOdd, tree);
                return Solid.FromTree(tree, points[0].Z, direction, extrusionDist);
            }
            return new Solid(new List<List<List<XYZ>>> { rings }, direction, extrusionDist);
        }
    }

    public static partial class SolidUtils
    {
        public static Solid Clone(Solid solid) => solid.Copy();
    }

    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            bool coplanar = solid0.Flat && solid1.Flat && Math.Abs(solid0.Base - solid1.Base) < 1e-6 &&
                            solid0.Direction.DotProduct(solid1.Direction) > 0 && Math.Abs(solid0.Distance - solid1.Distance) < 1e-6;
            // Where the two solids aren't level extrusions from the same height, in the same
            // direction and by the same distance, this stub gives back an unchanged copy of
            // solid0, unlike Revit, which computes the union or difference of the two solids.
            if (!coplanar) return solid0.Copy();

            var c = new ClipperD(Booleans.Digits);
            c.AddSubject(solid0.Paths());
            c.AddClip(solid1.Paths());
            var tree = new PolyTreeD();
            c.Execute(booleanType == BooleanOperationsType.Union ? ClipType.Union : ClipType.Difference, FillRule.NonZero, tree);
            return Solid.FromTree(tree, solid0.Base, solid0.Direction, solid0.Distance);
        }
    }

    internal static partial class Booleans
    {
        /// <summary>Decimal places of a foot Clipper keeps.</summary>
        internal const int Digits = 6;
    }

    public static partial class BoundaryValidation
    {
        /// <summary>Closed, flat and level, and no edge crossing another.</summary>
        public static bool IsValidHorizontalBoundary(IList<CurveLoop> curveLoops)
        {
            if (curveLoops == null || curveLoops.Count == 0) return false;
            var rings = new List<List<XYZ>>();
            foreach (var loop in curveLoops)
            {
                if (loop == null || !loop.IsClosed) return false;
                var ring = loop.Ring();
                if (ring.Count < 3) return false;
                rings.Add(ring);
            }
            var z = rings[0][0].Z;
            if (rings.SelectMany(r => r).Any(p => Math.Abs(p.Z - z) > 1e-6)) return false;

            var edges = new List<(XYZ a, XYZ b, int ring, int index, int count)>();
            for (int r = 0; r < rings.Count; r++)
                for (int i = 0; i < rings[r].Count; i++)
                    edges.Add((rings[r][i], rings[r][(i + 1) % rings[r].Count], r, i, rings[r].Count));
            for (int i = 0; i < edges.Count; i++)
                for (int j = i + 1; j < edges.Count; j++)
                {
                    var (a, b, ra, ia, na) = edges[i];
                    var (c, d, rb, ib, _) = edges[j];
                    bool neighbours = ra == rb && (ib == ia + 1 || (ia == 0 && ib == na - 1));
                    if (neighbours) continue;
                    if (Crosses(a, b, c, d)) return false;
                }
            return true;
        }

        private static bool Crosses(XYZ a, XYZ b, XYZ c, XYZ d)
        {
            double Side(XYZ p, XYZ q, XYZ r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
            const double e = 1e-12;
            if ((d1 > e && d2 < -e || d1 < -e && d2 > e) && (d3 > e && d4 < -e || d3 < -e && d4 > e)) return true;
            bool On(XYZ p, XYZ q, XYZ r, double s) => Math.Abs(s) <= e &&
                Math.Min(p.X, q.X) - 1e-9 <= r.X && r.X <= Math.Max(p.X, q.X) + 1e-9 &&
                Math.Min(p.Y, q.Y) - 1e-9 <= r.Y && r.Y <= Math.Max(p.Y, q.Y) + 1e-9;
            return On(c, d, a, d1) || On(c, d, b, d2) || On(a, b, c, d3) || On(a, b, d, d4);
        }
    }
}
