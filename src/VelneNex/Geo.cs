using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>
/// Revit's internal length unit is the FOOT: every XYZ, curve, bounding box and offset this
/// add-in sees is in feet. The viewer works in metres. Conversion happens once, here, at the
/// read/write boundary, and nowhere else, so a wrong constant is one edit rather than a scattered bug.
/// </summary>
internal static class Geo
{
    public const double Foot = 0.3048;

    public static double Ft(double metres) => metres / Foot;
    public static double M(double feet) => feet * Foot;

    /// <summary>Round for the wire. Dead-simple consumers (a browser script, an agent reading JSON) print full double precision; a wall at y=3.7 reporting as 3.6699999999999999 looks wrong in a way no tolerance explains.</summary>
    public static double R(double metres) => Quantity.Round(metres);

    /// <summary>
    /// With only [x, y], the zFeet argument is used as is and is not converted, so pass it in feet:
    /// [3.048, 0] gives (10, 0, zFeet).
    /// </summary>
    public static XYZ Xyz(double[] p, double zFeet = 0) =>
        new(Ft(p[0]), Ft(p[1]), p.Length > 2 ? Ft(p[2]) : zFeet);

    /// <summary>
    /// A 3D point over the wire: [x, y] when Z is not wanted (a wall polyline), [x, y, z] when it is (a pick).
    /// </summary>
    public static double[] Wire(XYZ p, bool withZ = false) =>
        withZ ? new[] { R(M(p.X)), R(M(p.Y)), R(M(p.Z)) } : new[] { R(M(p.X)), R(M(p.Y)) };

    public static XYZ? Where(Element e)
    {
        if (e.Location is LocationPoint lp) return lp.Point;
        if (e.Location is LocationCurve lc && lc.Curve is not null) return lc.Curve.Evaluate(0.5, true);
        // A null view asks for the model box. With no box, the element has no position.
        var bb = e.get_BoundingBox(null);
        return bb is null ? null : (bb.Min + bb.Max) / 2;
    }

    public static BoundingBoxXYZ? Box(IEnumerable<Element> elements)
    {
        BoundingBoxXYZ? box = null;
        foreach (var e in elements)
        {
            var b = e.get_BoundingBox(null);
            if (b is null) continue;
            // A fresh box is built so that widening never writes into the box returned for the
            // first element. The result is null when no element has a box.
            if (box is null) box = new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
            else
            {
                box.Min = new XYZ(Math.Min(box.Min.X, b.Min.X), Math.Min(box.Min.Y, b.Min.Y), Math.Min(box.Min.Z, b.Min.Z));
                box.Max = new XYZ(Math.Max(box.Max.X, b.Max.X), Math.Max(box.Max.Y, b.Max.Y), Math.Max(box.Max.Z, b.Max.Z));
            }
        }
        return box;
    }

    /// <summary>
    /// A null on either side is never equal, even when both are null.
    /// </summary>
    public static bool Is(ForgeTypeId? a, ForgeTypeId? b) => a is not null && b is not null && a.Equals(b);

    public static CurveLoop Loop(IList<XYZ> points)
    {
        var loop = new CurveLoop();
        for (int i = 0; i < points.Count; i++)
        {
            XYZ a = points[i], b = points[(i + 1) % points.Count];
            // The 1e-6 tolerance is in feet. A closing point that repeats the first one is dropped
            // here too.
            if (a.DistanceTo(b) < 1e-6) continue;   // a duplicated corner makes a zero-length line, which throws
            loop.Append(Line.CreateBound(a, b));
        }
        return loop;
    }

    /// <summary>
    /// The four corners of a same-level r=[x1,y1,x2,y2] box in ONE winding: drawing with x2 below x1 or y2
    /// below y1 is ordinary, so the raw pair order alone would emit a reversed loop.
    /// </summary>
    public static List<double[]> Corners(double[] r)
    {
        double x1 = Math.Min(r[0], r[2]), x2 = Math.Max(r[0], r[2]),
               y1 = Math.Min(r[1], r[3]), y2 = Math.Max(r[1], r[3]);
        // This order runs clockwise with y up, so SignedArea comes out negative: r=[0,0,2,1] gives
        // -2.
        return new() { new[] { x1, y1 }, new[] { x1, y2 }, new[] { x2, y2 }, new[] { x2, y1 } };
    }

    /// <summary>Shoelace area, positive when counter-clockwise.</summary>
    public static double SignedArea(IList<double[]> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            a += p[0] * q[1] - q[0] * p[1];
        }
        return a / 2;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point in every locale.
    /// </summary>
    public static string Metres(double metres) => R(metres).ToString("0.###", CultureInfo.InvariantCulture) + " m";
}
