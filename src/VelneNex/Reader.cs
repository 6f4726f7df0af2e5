/*
 * Builds a dictionary snapshot of the active Revit document for the workbench. Title, path, units,
 * levels, grids, active view and selection are read fresh on every call. The model-wide inventory
 * comes from Slow and is kept on the link's Cache, so it is rebuilt only when its key changes.
 * Slow makes one pass over all non-type elements and uses Countable to count them by category. It
 * also tallies how often each type in KeyCategories is used, then lists the types loaded for
 * Creatable and adds counts of views, rooms, links and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

// Reads the active document into a summary the workbench can use.
internal static class Reader
{
    /// <summary>
    /// Only instances in these categories feed the per-type usage tally in Slow; elements in other
    /// countable categories still show up in the category counts.
    /// </summary>
    internal static readonly BuiltInCategory[] KeyCategories =
    {
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Casework, BuiltInCategory.OST_Mass,
    };

    // Categories whose loaded types are listed for tools that create elements.
    private static readonly BuiltInCategory[] Creatable =
    {
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Furniture,
        BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Lines,
        BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_DetailComponents,
    };

    // Model categories that are left out of the element counts.
    private static readonly HashSet<string> Internal = new(StringComparer.Ordinal)
    {
        "OST_Cameras", "OST_HiddenLines", "OST_RvtLinks", "OST_SectionBox", "OST_CurtainGridsWall",
        "OST_IOS_AttachPoints", "OST_AnalyticalNodes", "OST_AnalyticalMember", "OST_AnalyticalPanel",
        "OST_SWallRectOpening", "OST_SketchGridCurves", "OST_ReferencePoints", "OST_ProjectBasePoint",
        "OST_SharedBasePoint", "OST_MEPSpaceSeparationLines", "OST_FabricationHangerTags",
    };

    /// <summary>
    /// Holds the last Slow result together with the key it was built under, and lives on the link
    /// between calls to Snapshot.
    /// </summary>
    internal sealed class Cache
    {
        public string? Key;
        /// <summary>
        /// A null Slow forces a rebuild even when Key already matches.
        /// </summary>
        public Dictionary<string, object?>? Slow;
    }

    /// <summary>
    /// Throws NoDocument when no UI document is active; otherwise the fast fields are built first
    /// and the cached slow fields are merged in last.
    /// </summary>
    public static Dictionary<string, object?> Snapshot(UIApplication app, Link link)
    {
        var uidoc = app.ActiveUIDocument ?? throw new NoDocument(
            "No model is open in Revit. Open a project (File ▸ Open) or start one (File ▸ New ▸ Project), then ask again.");
        var doc = uidoc.Document;
        // Runs before the cache key is built, which reads link.Changes.
        link.Touch(doc);

        // An unsaved document has an empty PathName, which is reported as null. Levels are sorted
        // by ascending elevation, and grids are capped at the first 120 the collector returns.
        var snap = new Dictionary<string, object?>
        {
            ["title"] = doc.Title,
            ["path"] = string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName,
            ["workshared"] = doc.IsWorkshared,
            ["family"] = doc.IsFamilyDocument,
            ["units"] = new Dictionary<string, object?>
            {
                ["length"] = UnitLabel(doc, SpecTypeId.Length),
                ["area"] = UnitLabel(doc, SpecTypeId.Area),
                ["volume"] = UnitLabel(doc, SpecTypeId.Volume),
            },
            ["levels"] = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new Dictionary<string, object?>
                {
                    ["id"] = l.Id.Value, ["name"] = l.Name,
                    ["elevation"] = Geo.R(Geo.M(l.Elevation)),
                }).ToList(),
            ["grids"] = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Take(120)
                .Select(g =>
                {
                    var d = new Dictionary<string, object?> { ["name"] = g.Name };
                    // Only straight grids get endpoints; arcs and other curves are flagged as
                    // curved and carry no coordinates.
                    if (g.Curve is Line ln) { d["start"] = Geo.Wire(ln.GetEndPoint(0), false); d["end"] = Geo.Wire(ln.GetEndPoint(1), false); }
                    else d["curved"] = true;
                    return d;
                }).ToList(),
            ["view"] = ViewInfo(uidoc.ActiveGraphicalView ?? doc.ActiveView),
            ["selection"] = Selection(uidoc),
        };

        // Element counts and type inventories are the expensive part — a pass over the
        // whole model — so they're cached under a key that moves when the model does.
        var key = doc.Title + "|" + doc.PathName + "|" + link.Changes;
        // For example, an unsaved model titled "Tower" with Changes at 3 gives "Tower||3". When
        // Changes moves to 4 the key differs and Slow runs again.
        if (link.Cache.Key != key || link.Cache.Slow == null)
        {
            link.Cache.Slow = Slow(doc);
            link.Cache.Key = key;
        }
        // The slow keys don't clash with any fast key, so this merge only adds entries.
        foreach (var kv in link.Cache.Slow) snap[kv.Key] = kv.Value;
        return snap;
    }

    /// <summary>
    /// The level is null for views with no generating level. Snapshot passes the active graphical
    /// view and falls back to the document's active view.
    /// </summary>
    internal static Dictionary<string, object?>? ViewInfo(View? v) => v == null ? null : new()
    {
        ["id"] = v.Id.Value, ["name"] = v.Name,
        ["type"] = v.ViewType.ToString(),
        ["level"] = v.GenLevel?.Name,
        ["scale"] = v.Scale,
    };

    /// <summary>
    /// Groups the selection by category name. It falls back to the element's runtime type name,
    /// then to "(deleted)" when the id no longer resolves. Groups come largest first, and count
    /// gives the full total while ids keeps only the first 30.
    /// </summary>
    private static Dictionary<string, object?> Selection(UIDocument uidoc)
    {
        var ids = uidoc.Selection.GetElementIds();
        var doc = uidoc.Document;
        return new()
        {
            ["count"] = ids.Count,
            ["categories"] = ids.Select(doc.GetElement)
                .GroupBy(e => e?.Category?.Name ?? e?.GetType().Name ?? "(deleted)").OrderByDescending(g => g.Count())
                .Select(g => new Dictionary<string, object?> { ["name"] = g.Key, ["count"] = g.Count() }).ToList(),
            ["ids"] = ids.Take(30).Select(i => i.Value).ToList(),
        };
    }

    /// <summary>
    /// Types are kept per category, up to 10 of the most-used each; any id that no longer resolves
    /// to an ElementType with a category is dropped.
    /// </summary>
    private static Dictionary<string, object?> Slow(Document doc)
    {
        var catCount = new Dictionary<string, int>();
        var usageByType = new Dictionary<ElementId, int>();
        var keyCategories = new HashSet<BuiltInCategory>(KeyCategories);

        // Counts only elements that pass Countable; catCount is keyed by category name. Three
        // walls of one type give catCount["Walls"] = 3 and usageByType[that type] = 3.
        int n = 0;
        foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            if (!Countable(e)) continue;
            var cat = e.Category!;
            n++;
            catCount[cat.Name] = catCount.TryGetValue(cat.Name, out var c) ? c + 1 : 1;
            if (!keyCategories.Contains(cat.BuiltInCategory)) continue;
            var id = e.GetTypeId();
            // Elements with no type are skipped for usage but still counted above.
            if (id == ElementId.InvalidElementId) continue;
            usageByType[id] = usageByType.TryGetValue(id, out var u) ? u + 1 : 1;
        }

        // Element types, grouped by category with the most-used kept first. Warnings are
        // counted, never enumerated.
        var types = usageByType
            .Select(kv => (type: doc.GetElement(kv.Key) as ElementType, uses: kv.Value))
            .Where(x => x.type?.Category != null)
            .GroupBy(x => x.type!.Category!.Name)
            .SelectMany(g => g.OrderByDescending(x => x.uses).Take(10))
            .Select(x => new Dictionary<string, object?>
            {
                ["category"] = x.type!.Category!.Name,
                ["family"] = x.type.FamilyName,
                ["name"] = x.type.Name,
                ["count"] = x.uses,
            }).ToList();

        // Which types a tool can reach for without the user having loaded anything first.
        var loaded = new List<Dictionary<string, object?>>();
        // Runs one collector per category; categories with no loaded types are left out entirely.
        foreach (var bic in Creatable)
        {
            // The names list is sorted case-insensitively and then cut to 15, so it holds the
            // alphabetically first names rather than the most-used.
            var list = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsElementType()
                .Cast<ElementType>().ToList();
            if (list.Count == 0) continue;
            // When GetCategory returns null, the enum name stands in as the label.
            var cat = Category.GetCategory(doc, bic);
            loaded.Add(new Dictionary<string, object?>
            {
                ["category"] = cat?.Name ?? bic.ToString(),
                ["count"] = list.Count,
                ["default"] = DefaultType(doc, bic),
                ["names"] = list.Select(Label).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(15).ToList(),
            });
        }

        // Views are counted by kind, and templates left out.
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate).ToList();

        // A room whose Location is null is counted as unplaced.
        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<SpatialElement>().ToList();

        // Only the 40 largest categories are listed, while elements still counts every countable
        // element. Templates were already removed, so "views" means all views except sheets and
        // schedules.
        return new()
        {
            ["elements"] = n,
            ["categories"] = catCount.OrderByDescending(kv => kv.Value).Take(40)
                .Select(kv => new Dictionary<string, object?> { ["name"] = kv.Key, ["count"] = kv.Value }).ToList(),
            ["types"] = types,
            ["loaded"] = loaded,
            ["counts"] = new Dictionary<string, object?>
            {
                ["views"] = views.Count(v => v is not ViewSheet && v is not ViewSchedule),
                ["sheets"] = views.Count(v => v is ViewSheet),
                ["schedules"] = views.Count(v => v is ViewSchedule),
                ["rooms"] = rooms.Count,
                ["unplacedRooms"] = rooms.Count(r => r.Location == null),
                ["links"] = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(),
                ["warnings"] = doc.GetWarnings().Count,
            },
            ["phases"] = doc.Phases.Cast<Phase>().Select(p => p.Name).ToList(),
        };
    }

    /// <summary>
    /// An element counts only if it has a model category, is not view-specific, has a category name
    /// not starting with "&lt;" and is visible in the UI. Its category's enum name must also not be
    /// in Internal.
    /// </summary>
    internal static bool Countable(Element e)
    {
        var cat = e.Category;
        if (cat == null || cat.CategoryType != CategoryType.Model || e.ViewSpecific) return false;
        if (cat.Name.StartsWith("<") || !cat.IsVisibleInUI) return false;
        return !Internal.Contains(cat.BuiltInCategory.ToString());
    }

    /// <summary>
    /// Gives "Basic Wall: Exterior" when a family name exists, or just the type name otherwise.
    /// </summary>
    internal static string Label(ElementType t) =>
        string.IsNullOrEmpty(t.FamilyName) ? t.Name : t.FamilyName + ": " + t.Name;

    private static string? DefaultType(Document doc, BuiltInCategory bic)
    {
        try
        {
            // Walls, floors and ceilings use their element type group; any other category asks for
            // its default family type by category id.
            var id = bic switch
            {
                BuiltInCategory.OST_Walls => doc.GetDefaultElementTypeId(ElementTypeGroup.WallType),
                BuiltInCategory.OST_Floors => doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType),
                BuiltInCategory.OST_Ceilings => doc.GetDefaultElementTypeId(ElementTypeGroup.CeilingType),
                _ => doc.GetDefaultFamilyTypeId(new ElementId(bic)),
            };
            // Returns null when the default id does not resolve to an ElementType; any exception
            // thrown above also yields null.
            return doc.GetElement(id) is ElementType t ? Label(t) : null;
        }
        catch { return null; }
    }

    internal static string? UnitLabel(Document doc, ForgeTypeId spec)
    {
        // Looks up the unit set for the spec in the document's units and returns its display
        // label, or null if any step throws.
        try { return LabelUtils.GetLabelForUnit(doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId()); }
        catch { return null; }
    }
}
