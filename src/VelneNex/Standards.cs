using System.Globalization;
using Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>
/// The office's drawing standards in the project: the plans' text types, their dimension type and the two plan view
/// templates. Each is found by name and made only when missing, so a template's own versions of them are what the
/// plans use; the text size the engineer chose scales the text wherever it came from.
/// </summary>
internal static class Standards
{
    public const string FramingName = "Torbelio Framing Plan", SlabName = "Torbelio Slab Plan";
    public const string DimensionName = "Torbelio Plan Dimension";
    // the plans are drawn at 1:75, as their title blocks say
    public const int PlanScale = 75;

    // the sizes the plans write in, in paper millimetres, before the engineer's scale
    private static readonly (double Size, bool Bold)[] Office = { (2, false), (2.5, false), (2.5, true), (5, true) };
    private const double DimensionText = 2.5;

    public sealed class Set
    {
        private readonly Document? _doc;
        private readonly double _scale = 1;
        private readonly Dictionary<string, ElementId> _texts = new();

        public ElementId Dimension { get; internal set; } = ElementId.InvalidElementId;
        public ElementId FramingPlan { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SlabPlan { get; internal set; } = ElementId.InvalidElementId;

        public Set() { }
        internal Set(Document doc, double scale) { _doc = doc; _scale = scale; }

        /// <summary>The plans' text type of this size and weight, at the engineer's scale.</summary>
        public ElementId Text(double size, bool bold)
        {
            var name = "Torbelio Plan " + size.ToString("0.0", CultureInfo.InvariantCulture) + (bold ? " bold" : "");
            if (_texts.TryGetValue(name, out var id)) return id;
            if (_doc == null) return ElementId.InvalidElementId;
            var all = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var type = all.FirstOrDefault(t => t.Name == name);
            if (type == null)
            {
                type = (TextNoteType)all.First().Duplicate(name);
                type.get_Parameter(BuiltInParameter.TEXT_FONT).Set("Arial");
                type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD).Set(bold ? 1 : 0);
                type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).Set(1);
                type.get_Parameter(BuiltInParameter.LINE_COLOR).Set(0);
            }
            // a template's type keeps its look; its size is the office's times the engineer's scale
            type.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(Geo.Ft(size * _scale / 1000.0));
            _texts[name] = type.Id;
            return type.Id;
        }
    }

    /// <summary>The standards, made where the project lacks them; what could not be made is said in
    /// <paramref name="issues"/>.</summary>
    public static Set Ensure(Document doc, List<string> issues, double scale)
    {
        var set = new Set(doc, scale);
        foreach (var (size, bold) in Office) set.Text(size, bold);
        set.Dimension = Dimension(doc, scale, issues);
        set.FramingPlan = Template(doc, FramingName, false, issues);
        set.SlabPlan = Template(doc, SlabName, true, issues);
        return set;
    }

    private static ElementId Dimension(Document doc, double scale, List<string> issues)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .Where(t => t.StyleType == DimensionStyleType.Linear).ToList();
        var type = all.FirstOrDefault(t => t.Name == DimensionName);
        if (type == null)
        {
            if (all.Count == 0)
            {
                issues.Add("The project has no linear dimension type, so the plans' grid dimensions take Revit's default.");
                return ElementId.InvalidElementId;
            }
            type = (DimensionType)all[0].Duplicate(DimensionName);
            type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial");
        }
        type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Geo.Ft(DimensionText * scale / 1000.0));
        return type.Id;
    }

    // a plan view template: a structural plan at 1:75, made from a plan drawn for it and then taken away; the
    // framing plans leave the rebar out, the slab plans show it
    private static ElementId Template(Document doc, string name, bool rebar, List<string> issues)
    {
        var have = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .FirstOrDefault(v => v.IsTemplate && v.Name == name);
        if (have != null) return have.Id;
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
        var family = PlanFamily(doc);
        if (level == null || family == null)
        {
            issues.Add("The project has no " + (level == null ? "level" : "plan view type") + ", so the view template «" + name +
                       "» was not made; the plans take Revit's defaults.");
            return ElementId.InvalidElementId;
        }
        var plan = ViewPlan.Create(doc, family.Id, level.Id);
        plan.Scale = PlanScale;
        plan.DetailLevel = ViewDetailLevel.Fine;
        foreach (var bars in new[] { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein })
            plan.SetCategoryHidden(new ElementId(bars), !rebar);
        var template = plan.CreateViewTemplate();
        template.Name = name;
        doc.Delete(plan.Id);
        return template.Id;
    }

    /// <summary>The structural plan type, or the floor plan's where the project has none.</summary>
    public static ViewFamilyType? PlanFamily(Document doc)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        return all.FirstOrDefault(v => v.ViewFamily == ViewFamily.StructuralPlan) ?? all.FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
    }

    // ---------------------------------------------------------------- the template

    /// <summary>
    /// Brings the chosen template's look into the project: its text, dimension and grid types, line styles, tags,
    /// title blocks and plan view templates. What the project lacks is copied in; what it has by the same name takes
    /// the template's values. Each kind taken is said in a line that begins «From the template».
    /// </summary>
    public static void Import(Document doc, string template, List<string> issues)
    {
        var source = doc.Application.OpenDocumentFile(template);
        try
        {
            var file = Path.GetFileName(template);
            var said = new List<string>();
            Take(source, doc, "text styles", Types(source, typeof(TextNoteType)), said);
            LineStyles(source, doc, said);
            Take(source, doc, "dimension styles", Types(source, typeof(DimensionType)), said);
            Take(source, doc, "grid bubbles", Types(source, typeof(GridType)).Concat(Symbols(source, BuiltInCategory.OST_GridHeads)), said);
            Take(source, doc, "tags", Tags.SelectMany(c => Symbols(source, c)), said);
            Take(source, doc, "title block", Symbols(source, BuiltInCategory.OST_TitleBlocks), said);
            Take(source, doc, "plan view templates", new FilteredElementCollector(source).OfClass(typeof(ViewPlan))
                .Cast<View>().Where(v => v.IsTemplate), said);
            if (said.Count == 0) issues.Add("The template «" + file + "» has no styles the drawings use; Torbelio's own settings were used.");
            foreach (var line in said) issues.Add("From the template «" + file + "»: " + line);
        }
        finally { source.Close(false); }
    }

    private static readonly BuiltInCategory[] Tags =
    {
        BuiltInCategory.OST_StructuralColumnTags, BuiltInCategory.OST_StructuralFramingTags,
        BuiltInCategory.OST_FloorTags, BuiltInCategory.OST_RebarTags, BuiltInCategory.OST_AreaReinTags,
    };

    private static IEnumerable<Element> Types(Document doc, Type type) => new FilteredElementCollector(doc).OfClass(type).ToElements();

    private static IEnumerable<Element> Symbols(Document doc, BuiltInCategory category) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(category).ToElements();

    // copies what the project has no element of the same kind and name of, and gives the ones it has the template's values
    private static void Take(Document source, Document doc, string what, IEnumerable<Element> found, List<string> said)
    {
        var items = found.ToList();
        if (items.Count == 0) return;
        var copy = new List<ElementId>();
        foreach (var item in items)
        {
            var same = new FilteredElementCollector(doc).OfClass(item.GetType()).ToElements()
                .FirstOrDefault(e => e.Name == item.Name && (e is not View v || v.IsTemplate) &&
                                     (e is not FamilySymbol s || s.FamilyName == ((FamilySymbol)item).FamilyName));
            if (same == null) copy.Add(item.Id);
            else Values(item, same);
        }
        if (copy.Count > 0)
        {
            var options = new CopyPasteOptions();
            options.SetDuplicateTypeNamesHandler(new KeepTheirs());
            ElementTransformUtils.CopyElements(source, copy, doc, Transform.Identity, options);
        }
        said.Add(what + " " + string.Join(", ", items.Select(Label).Distinct()));
    }

    private static string Label(Element e) => e is FamilySymbol s ? s.FamilyName + " : " + s.Name : e.Name;

    // the template's values on the project's element of the same name: every value both can hold, except the
    // references to other elements, which are the template's own
    private static void Values(Element from, Element to)
    {
        var mine = to.Parameters.Cast<Parameter>().Where(p => !p.IsReadOnly).ToList();
        foreach (var p in from.Parameters.Cast<Parameter>().Where(p => p.HasValue))
        {
            var q = mine.FirstOrDefault(x => x.Definition.Name == p.Definition.Name && x.StorageType == p.StorageType);
            if (q == null) continue;
            switch (p.StorageType)
            {
                case StorageType.Double: q.Set(p.AsDouble()); break;
                case StorageType.Integer: q.Set(p.AsInteger()); break;
                case StorageType.String: q.Set(p.AsString() ?? ""); break;
            }
        }
    }

    // line styles are the Lines category's subcategories: made in the project where it lacks them, and given the
    // template's weight and colour
    private static void LineStyles(Document source, Document doc, List<string> said)
    {
        var theirs = Category.GetCategory(source, BuiltInCategory.OST_Lines).SubCategories.Cast<Category>().ToList();
        if (theirs.Count == 0) return;
        var lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
        foreach (var c in theirs)
        {
            var mine = lines.SubCategories.Cast<Category>().FirstOrDefault(x => x.Name == c.Name)
                       ?? doc.Settings.Categories.NewSubcategory(lines, c.Name);
            var weight = c.GetLineWeight(GraphicsStyleType.Projection);
            if (weight is int w) mine.SetLineWeight(w, GraphicsStyleType.Projection);
            mine.LineColor = c.LineColor;
        }
        said.Add("line styles " + string.Join(", ", theirs.Select(c => c.Name)));
    }

    // a type the project already has by name keeps the project's: its values are set from the template's above
    private sealed class KeepTheirs : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }
}
