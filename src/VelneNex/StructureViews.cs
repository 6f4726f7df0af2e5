/*
 * Builds Revit views around a BeamLine. Elevation and cross-section views are created from a
 * transformed bounding box, and a clipped isometric comes from a section box. ShowRebar then marks
 * each rebar in a view as unobscured. The section builders delete any non-template view with the
 * requested name and recreate it, while Box reuses a same-named 3D view and only resets its
 * settings. These calls modify the document, so they must run inside an open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>
/// View production for beams — elevations, cross-sections, isometrics. Views
/// are built explicitly from a bounding box around the beam, and the member's
/// rebars can be left unobscured within them.
/// </summary>
internal static class StructureViews
{
    /// <summary>
    /// First throws if the document holds no view family type of the requested family.
    /// </summary>
    public static ViewFamilyType Family(Document doc, ViewFamily family) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(v => v.ViewFamily == family);

    /// <summary>
    /// View templates are skipped, so a template sharing the name is never reused or deleted.
    /// </summary>
    public static T? Named<T>(Document doc, string name) where T : View =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
            .FirstOrDefault(v => !v.IsTemplate && v.Name == name);

    /// <summary>A view cut parallel to the beam, framing the member with a
    /// margin around it.</summary>
    public static ViewSection BeamElevation(Document doc, BeamLine line, string name,
                                            double margin = 0.6)
    {
        // Deleting first frees the name for the assignment below, since Revit rejects duplicate
        // view names.
        var existing = Named<ViewSection>(doc, name);
        if (existing != null) doc.Delete(existing.Id);
        // Only the plan direction is used, so any slope of the beam does not tilt the view.
        var d = new XYZ(line.End.X - line.Start.X, line.End.Y - line.Start.Y, 0).Normalize();
        var mid = new XYZ(Geo.Ft((line.Start.X + line.End.X) / 2),
                          Geo.Ft((line.Start.Y + line.End.Y) / 2),
                          Geo.Ft(line.Top - line.Depth / 2));
        var tf = Transform.Identity;
        tf.Origin = mid;
        // X runs opposite to the beam direction and Y points up, so the frame is stood upright on
        // the beam's vertical mid-plane. Z is taken as X×Y to keep the frame right-handed.
        tf.BasisX = d.Negate();
        tf.BasisY = XYZ.BasisZ;
        tf.BasisZ = tf.BasisX.CrossProduct(tf.BasisY);
        // A 6 m beam with the default 0.6 margin spans 3.6 m each side of the midpoint along X.
        // The box takes depth plus margin in Y and half the width plus 0.05 in Z.
        var half = Geo.Ft(line.Length / 2 + margin);
        var box = new BoundingBoxXYZ
        {
            Transform = tf,
            Min = new XYZ(-half, -Geo.Ft(line.Depth / 2 + margin), -Geo.Ft(line.Width / 2 + 0.05)),
            Max = new XYZ(half, Geo.Ft(line.Depth / 2 + margin), Geo.Ft(line.Width / 2 + 0.05)),
        };
        var view = ViewSection.CreateSection(doc, Family(doc, ViewFamily.Section).Id, box);
        view.Name = name;
        view.DetailLevel = ViewDetailLevel.Fine;
        view.Scale = 50;
        return view;
    }

    /// <summary>A cross-section at a chainage along the beam.</summary>
    public static ViewSection BeamCross(Document doc, BeamLine line, double s, string name,
                                        double margin = 0.25)
    {
        var existing = Named<ViewSection>(doc, name);
        if (existing != null) doc.Delete(existing.Id);
        var d = new XYZ(line.End.X - line.Start.X, line.End.Y - line.Start.Y, 0).Normalize();
        var at = line.At(s);
        var tf = Transform.Identity;
        tf.Origin = new XYZ(Geo.Ft(at.X), Geo.Ft(at.Y), Geo.Ft(line.Top - line.Depth / 2));
        // X is the beam direction turned 90° in plan, so the cut lies across the beam; the box's Z
        // depth is only ±0.05.
        tf.BasisX = new XYZ(-d.Y, d.X, 0);
        tf.BasisY = XYZ.BasisZ;
        tf.BasisZ = tf.BasisX.CrossProduct(tf.BasisY);
        var box = new BoundingBoxXYZ
        {
            Transform = tf,
            Min = new XYZ(-Geo.Ft(line.Width / 2 + margin), -Geo.Ft(line.Depth / 2 + margin), -Geo.Ft(0.05)),
            Max = new XYZ(Geo.Ft(line.Width / 2 + margin), Geo.Ft(line.Depth / 2 + margin), Geo.Ft(0.05)),
        };
        var view = ViewSection.CreateSection(doc, Family(doc, ViewFamily.Section).Id, box);
        view.Name = name;
        view.DetailLevel = ViewDetailLevel.Fine;
        view.Scale = 10;
        return view;
    }

    /// <summary>An isometric clipped to a box — the 3D of the member.</summary>
    public static View3D Box(Document doc, string name, XYZ min, XYZ max)
    {
        var view = Named<View3D>(doc, name);
        if (view == null)
        {
            // A view is created only when none has the name; an existing one keeps its other
            // settings.
            view = View3D.CreateIsometric(doc, Family(doc, ViewFamily.ThreeDimensional).Id);
            view.Name = name;
        }
        view.DetailLevel = ViewDetailLevel.Fine;
        view.DisplayStyle = DisplayStyle.ShadingWithEdges;
        view.IsSectionBoxActive = true;
        // No transform is set, so min and max are used as model coordinates exactly as the caller
        // gives them.
        view.SetSectionBox(new BoundingBoxXYZ { Min = min, Max = max });
        return view;
    }

    public static int ShowRebar(Document doc, View view)
    {
        var n = 0;
        // Scoping the collector to the view's id limits it to rebars in that view, and the
        // returned count is how many were marked.
        foreach (var bar in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Rebar)).Cast<Rebar>())
        { bar.SetUnobscuredInView(view, true); n++; }
        return n;
    }
}
