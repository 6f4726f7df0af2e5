using Autodesk.Revit.DB;

namespace VelneNex;

internal sealed partial class Finder
{
    /// <summary>The level an element stands on, however its kind keeps it: its own level (walls, floors, columns,
    /// rooms), the level a beam is hosted by, a plan's level, or the level parameter of a family instance.
    /// InvalidElementId when it has none.</summary>
    public ElementId LevelOf(Element e)
    {
        if (e.LevelId is { } own && own != ElementId.InvalidElementId) return own;
        if (e is View v) return v.GenLevel?.Id ?? ElementId.InvalidElementId;
        if (e is FamilyInstance fi && fi.Host is Level host) return host.Id;
        foreach (var which in new[] { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM })
            if (e.get_Parameter(which)?.AsElementId() is { } id && id != ElementId.InvalidElementId && _doc.GetElement(id) is Level)
                return id;
        return ElementId.InvalidElementId;
    }
}
