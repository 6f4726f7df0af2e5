using System.Globalization;
using Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>
/// Line, text, fill and viewport styles for the generated drawings. Each is looked up by name in the project
/// and created only when it is missing, so repeated runs reuse the same styles.
/// </summary>
sealed class Styles
{
    private readonly Document _doc;
    private int _places;
    private readonly Dictionary<string, GraphicsStyle> _lines = new();
    private readonly Dictionary<string, ElementId> _texts = new();
    /// <summary>
    /// These stay InvalidElementId only until the constructor sets them.
    /// </summary>
    public ElementId Solid { get; private set; } = ElementId.InvalidElementId;
    public ElementId Diagonal { get; private set; } = ElementId.InvalidElementId;
    public ElementId Concrete { get; private set; } = ElementId.InvalidElementId;

    public Styles(Document doc)
    {
        _doc = doc;
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
        // These are line-weight numbers. "bar" sits between medium and wide.
        var weights = new (string, int)[] { ("thin", 1), ("medium", 3), ("wide", 5), ("bar", 4) };
        foreach ((string key, int w) in weights)
        {
            string full = "Torbelio " + key;
            // An existing subcategory is kept as the project has it; only a new one gets the weight and colour.
            var sub = cat.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == full);
            if (sub == null)
            {
                sub = doc.Settings.Categories.NewSubcategory(cat, full);
                sub.SetLineWeight(w, GraphicsStyleType.Projection);
                sub.LineColor = new Color(0, 0, 0);
            }
            _lines[key] = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        var types = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        Solid = Region(types, "Torbelio Solid", "Solid fill");
        Diagonal = Region(types, "Torbelio Hatch", "Diagonal");
        Concrete = Region(types, "Torbelio Concrete", "Concrete");
    }

    /// <summary>
    /// An unknown weight falls back to thin.
    /// </summary>
    public GraphicsStyle Line(string weight) => _lines.TryGetValue(weight, out var s) ? s : _lines["thin"];

    /// <summary>A viewport type with no title, so several drawings can sit on one sheet without their
    /// names running into each other.</summary>
    public ElementId ViewportType()
    {
        var all = new FilteredElementCollector(_doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                    .Where(e => e.FamilyName == "Viewport").ToList();
        var t = all.FirstOrDefault(e => e.Name == "Torbelio No Title");
        // With no viewport type to copy, this returns InvalidElementId. The label parameter may be
        // absent, hence the null check.
        if (t == null && all.Count > 0)
        {
            t = all[0].Duplicate("Torbelio No Title");
            t.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)?.Set(0);
        }
        return t?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>Hands out placement slots, so drawings sharing a view are set apart from each other.</summary>
    public int NextPlace() => _places++ % 400;

    public ElementId Text(double size, bool bold = false)
    {
        // Invariant culture keeps the decimal point, so 2.5 bold is always "Torbelio 2.5 bold",
        // the key for both the cache and the project lookup.
        string name = $"Torbelio {size.ToString("0.0", CultureInfo.InvariantCulture)}{(bold ? " bold" : "")}";
        if (_texts.TryGetValue(name, out var id)) return id;
        var all = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var tn = all.FirstOrDefault(x => x.Name == name);
        if (tn == null)
        {
            // First throws if the project has no text note type to copy. Size is in sheet
            // millimetres, divided by 1000 before Geo.Ft.
            tn = (TextNoteType)all.First().Duplicate(name);
            tn.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(Geo.Ft(size / 1000.0));
            tn.get_Parameter(BuiltInParameter.TEXT_FONT).Set("Arial");
            tn.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD).Set(bold ? 1 : 0);
            tn.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).Set(1);
            tn.get_Parameter(BuiltInParameter.LINE_COLOR).Set(0);
            tn.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);
        }
        _texts[name] = tn.Id;
        return tn.Id;
    }

    private ElementId Region(List<FilledRegionType> types, string name, string pattern)
    {
        var existing = types.FirstOrDefault(t => t.Name == name);
        if (existing != null) return existing.Id;
        var patterns = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement))
                            .Cast<FillPatternElement>().Where(f => f.GetFillPattern().Target == FillPatternTarget.Drafting).ToList();
        // Solid fill is matched by its flag, not its name. Others match the first drafting pattern
        // whose name contains the word, ignoring case. With no match the copied type keeps its
        // foreground pattern.
        var pat = pattern == "Solid fill" ? patterns.FirstOrDefault(f => f.GetFillPattern().IsSolidFill)
                        : patterns.FirstOrDefault(f => f.Name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
        // This throws when the project has no filled region type to copy.
        var ft = (FilledRegionType)types.First().Duplicate(name);
        if (pat != null) { ft.ForegroundPatternId = pat.Id; ft.ForegroundPatternColor = new Color(0, 0, 0); }
        ft.BackgroundPatternId = ElementId.InvalidElementId;
        ft.IsMasking = false;
        ft.LineWeight = 1;
        return ft.Id;
    }
}
