using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// Which elements a row speaks about. Resolution is CONJUNCTIVE: every field that's set must hold.
/// Every miss names what DOES exist, because a silent wrong target is the one failure we can't afford.
/// </summary>
internal sealed partial class Finder
{
    private readonly Document _doc;
    private readonly UIDocument? _ui;
    private readonly Dictionary<int, List<ElementId>> _made;
    public const int Max = 5000;   // more than this and the model is being read badly

    public Finder(Document doc, UIDocument? ui, Dictionary<int, List<ElementId>>? made = null)
    {
        _doc = doc;
        _ui = ui;
        // With no made map, every made selector fails at the check below.
        _made = made ?? new();
    }

    /// <param name="atLeastOne">When false, a selection that matches nothing comes back empty instead of failing.</param>
    public List<Element> Find(Selector s, Func<string, Exception> fail, bool atLeastOne = true)
    {
        // Null means no ids restrict the search. Ids, selection and made are each intersected into
        // this one set.
        ICollection<ElementId>? pinned = null;

        if (s.Ids.Count > 0)
        {
            var ids = s.Ids.Select(i => new ElementId(i)).ToList();
            // Every id must exist. One stale id fails the whole row rather than quietly shrinking
            // the set, and at most ten missing ids are listed.
            var gone = ids.Where(id => _doc.GetElement(id) is null).Select(id => id.Value).ToList();
            if (gone.Count > 0)
                throw fail($"no element has id {string.Join(", ", gone.Take(10))} in this model — ids come from a query of THIS model; query again.");
            pinned = ids;
        }

        if (s.Selected)
        {
            // A selector asking for the selection needs a UIDocument.
            var sel = _ui!.Selection.GetElementIds();
            if (sel.Count == 0) throw fail("nothing is selected in Revit right now. Ask the engineer to select the elements, or say which ones.");
            // Meet intersects with whatever ids already pinned, so ids plus selection keeps only
            // selected ids.
            pinned = Meet(pinned, sel);
        }

        if (s.MadeAll || s.Made.Count > 0)
        {
            // Made keys with no entry contribute nothing, and ids deleted since they were made are
            // dropped.
            var made = (s.MadeAll ? _made.Keys.ToList() : s.Made)
                .SelectMany(n => _made.TryGetValue(n, out var ids) ? ids : new List<ElementId>())
                .Where(id => _doc.GetElement(id) is not null).ToList();
            if (made.Count == 0)
                throw fail($"«made» {(s.MadeAll ? "true" : string.Join(",", s.Made))} points at no elements — only an EARLIER op of this request that created something can be named there.");
            pinned = Meet(pinned, made);
        }

        // pinned down to nothing → an empty answer, not everything
        if (pinned is not null && pinned.Count == 0)
        {
            // Pinned is null when nothing pinned the set, meaning "search everything". Empty means
            // the pinned sets did not meet, and that must not widen to the whole model.
            if (atLeastOne) throw fail($"nothing matches {s}.");
            return new();
        }

        var view = s.View is not null ? View(s.View, fail) : null;
        var categories = s.Categories.Count > 0 ? s.Categories.Select(w => Category(w, fail)).ToList() : null;

        IEnumerable<Element> pool;
        if (pinned is not null)
        {
            pool = pinned.Select(id => _doc.GetElement(id)).Where(e => e is not null);
            if (view is not null)
            {
                // pinned ids come from earlier measurements — the engineer must actually be seeing them
                var visible = new HashSet<ElementId>(new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType().ToElementIds());
                // The visibility set holds non-type elements only, so pinned types never survive a
                // view filter.
                pool = pool.Where(e => visible.Contains(e!.Id));
            }
            if (categories is not null)
            {
                var wanted = new HashSet<ElementId>(categories.Select(c => c.Id));
                pool = pool.Where(e => e!.Category is not null && wanted.Contains(e.Category.Id));
            }
            // keep only the thing the selector asks for: instances or types
            pool = pool.Where(e => s.Types == e is ElementType);
            // Materialise once, so the level, family and where steps do not re-run the lazy
            // filters.
            pool = pool.ToList();
        }
        else
        {
            FilteredElementCollector c = view is not null ? new(_doc, view.Id) : new(_doc);
            c = s.Types ? c.WhereElementIsElementType() : c.WhereElementIsNotElementType();
            if (categories is not null)
                c = c.WherePasses(new ElementMulticategoryFilter(categories.Select(x => x.Id).ToList()));
            // A model element without a category is dropped. Types are kept with or without one.
            pool = c.ToElements().Where(e => e.Category is not null || s.Types).ToList();   // types are kept with or without a category
        }

        // keep it conjunctive: types, level, family, type, name, where
        if (s.Level is not null)
        {
            var level = Level(s.Level, fail);
            pool = pool.Where(e => LevelOf(e) == level.Id).ToList();
        }

        // family and type key off the ELEMENT'S type (an instance's, or the type itself)
        if (s.Family is not null || s.Type is not null)
        {
            // Each type appears once even when many instances share it. Elements with no
            // resolvable type add nothing, and the filter below then removes them.
            var types = pool.Select(e => s.Types ? e as ElementType : _doc.GetElement(e.GetTypeId()) as ElementType)
                .Where(t => t is not null).Select(t => t!).GroupBy(t => t.Id).Select(g => g.First()).ToList();
            var keep = new HashSet<ElementId>(types.Select(t => t.Id));

            if (s.Family is not null)
            {
                var byFamily = Names.Find(s.Family, types, t => [t.FamilyName]);
                if (byFamily.None) throw fail(Names.Explain(byFamily, s.Family, "family", "families among these elements", t => t.FamilyName,
                    types.Select(t => t.FamilyName)));
                var families = new HashSet<string>(byFamily.Items.Select(t => t.FamilyName));
                keep.IntersectWith(types.Where(t => families.Contains(t.FamilyName)).Select(t => t.Id));
            }
            if (s.Type is not null)
            {
                var matching = types.Where(t => keep.Contains(t.Id)).ToList();
                var byType = Names.Find(s.Type, matching, t => [t.Name, Reader.Label(t)]);
                if (byType.None) throw fail(Names.Explain(byType, s.Type, "type", "types among these elements",
                    Reader.Label, matching.Select(Reader.Label)));
                // matches under different type names are ambiguous; one type name across several families is one claim
                if (byType.Items.Select(t => t.Name).Distinct().Count() > 1)
                    throw fail(Names.Explain(byType, s.Type, "type", "types", Reader.Label, matching.Select(Reader.Label)));
                // Replacing keep stays conjunctive, because the type search ran only over types
                // that already passed the family filter.
                keep = new HashSet<ElementId>(byType.Items.Select(t => t.Id));
            }
            // Instances are kept by their type's id and types by their own id, so an instance
            // whose type resolves to nothing is dropped here.
            pool = pool.Where(e => keep.Contains(s.Types ? e.Id : e.GetTypeId())).ToList();
        }

        if (s.Name is not null)
            pool = Names.Find(s.Name, pool.ToList(), NamesOf).Items;

        foreach (var w in s.Where) pool = pool.Where(e => Params.Test(_doc, e, w)).ToList();

        var found = pool.ToList();
        if (found.Count == 0 && atLeastOne) throw fail(Nothing(s, categories));
        // The cap applies even when atLeastOne is false. For example, 5001 matches always fail.
        if (found.Count > Max) throw fail($"that selects {found.Count} elements — more than {Max} at once. Narrow it (a level, a type, a view).");
        return found;
    }

    /// <summary>Why a selection came back empty: what the model does hold of the categories asked for —
    /// none at all, their names (levels, grids, views, rooms and names), or the levels and types they are on.</summary>
    private string Nothing(Selector s, List<Category>? categories)
    {
        var head = $"nothing matches {s}.";
        if (categories is null || categories.Count == 0) return head;

        var inCat = new FilteredElementCollector(_doc).WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(categories.Select(c => c.Id).ToList())).ToElements();
        var names = string.Join("/", categories.Select(c => c.Name));
        if (inCat.Count == 0)
        {
            // one kind of column asked for and none found: name the other kind
            var column = categories.Any(c => c.BuiltInCategory == BuiltInCategory.OST_Columns) ? " (Structural columns are the category «Structural Columns».)"
                       : categories.Any(c => c.BuiltInCategory == BuiltInCategory.OST_StructuralColumns) ? " (Architectural columns are the category «Columns».)"
                       : "";
            return head + $" There are no {names} in this model at all.{column}";
        }

        // These kinds are told apart by name, so their names are listed (at most 25) instead of
        // levels and types.
        if (inCat.All(e => e is Autodesk.Revit.DB.Level or Grid or Autodesk.Revit.DB.View or SpatialElement))
            return head + " " + Names.List($"{names} ({inCat.Count})", inCat.Select(e => e is ViewSheet v ? $"{v.SheetNumber} {e.Name}" : e.Name), 25);

        // Levels and types are each capped at eight to keep the message short.
        var levels = inCat.Select(e => _doc.GetElement(LevelOf(e))?.Name).Where(n => n is not null).Distinct().Take(8).ToList();
        var types  = inCat.Select(e => _doc.GetElement(e.GetTypeId()) as ElementType).Where(t => t is not null)
            .Select(t => t!).Select(Reader.Label).Distinct().Take(8).ToList();
        return head + $" There are {inCat.Count} {names}"
            + (levels.Count > 0 ? " — on levels: " + string.Join(", ", levels) : "")
            + (types.Count > 0 ? "; of types: " + string.Join(", ", types) : "") + ".";
    }

    /// <summary>What an element is called: its name, the number and name of a room or space,
    /// or a sheet's number.</summary>
    private static IEnumerable<string> NamesOf(Element e)
    {
        yield return e.Name;
        if (e is SpatialElement s)
        {
            yield return s.Number;
            // This can yield null when the parameter is absent.
            yield return s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();   // a room's name is ITS OWN property
        }
        if (e is ViewSheet v) yield return v.SheetNumber;
    }

    private static ICollection<ElementId>? Meet(ICollection<ElementId>? a, ICollection<ElementId> b)
    {
        // intersection with what is already pinned; the first set is taken whole
        if (a is null) return b.ToList();
        // The result keeps the order of the first set.
        var set = new HashSet<ElementId>(b);
        return a.Where(set.Contains).ToList();
    }

    // --- lookups, each explaining its own miss ---

    public Category Category(string word, Func<string, Exception> fail)
    {
        var all = _doc.Settings.Categories.Cast<Category>().ToList();
        var hit = Names.Find(word, all, c => [c.Name, c.BuiltInCategory.ToString()]);
        // A sure hit wins outright. A single unsure hit is taken only after the alias fails to
        // name an existing built-in category.
        if (hit.Sure) return hit.Item!;

        // «windows» and «window» are the same thing: an alias names the built-in category
        var alias = Categories.Alias(word);
        if (alias is not null && Enum.TryParse<BuiltInCategory>(alias, true, out var built) && Autodesk.Revit.DB.Category.GetCategory(_doc, built) is { } cat) return cat;
        if (hit.One) return hit.Item!;

        // Every category is searched, but only model categories are listed in the error, to keep
        // the list readable.
        var present = all.Where(c => c.CategoryType == CategoryType.Model).Select(c => c.Name);
        throw fail(Names.Explain(hit, word, "category", "model categories", c => c.Name, present));
    }

    public View ActiveView => _ui?.ActiveGraphicalView ?? _doc.ActiveView;

    /// <summary>
    /// Sorted by elevation. DefaultLevel therefore falls back to the lowest level, and Above finds
    /// the next one up, with a 1e-6 tolerance against equal elevations.
    /// </summary>
    public List<Level> Levels() => new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

    public Level Level(string name, Func<string, Exception> fail)
    {
        var all = Levels();
        var hit = Names.Find(name, all, l => [l.Name]);
        if (hit.One) return hit.Item!;
        throw fail(Names.Explain(hit, name, "level", "levels", l => l.Name, all.Select(l => l.Name)));
    }

    /// <summary>Where new elements go when the engineer did not say: the level the active view follows.</summary>
    public Level DefaultLevel(Func<string, Exception> fail)
        => ActiveView?.GenLevel ?? Levels().FirstOrDefault() ?? throw fail("this model has no levels — make one first with the «levels» op.");

    /// <summary>The first level up from this one — where a second-storey clone's elements go.</summary>
    public Level? Above(Level level) => Levels().FirstOrDefault(l => l.Elevation > level.Elevation + 1e-6);

    public View View(string name, Func<string, Exception> fail)
    {
        // These keywords win over any view actually named "active" or "current".
        if (string.Equals(name, "active", StringComparison.OrdinalIgnoreCase)
            || Names.Loose(name) is "activeview" or "current")
            return ActiveView?? throw fail("there is no active view.");

        // View templates are never candidates.
        var all = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        var hit = Names.Find(name, all, v => v is ViewSheet s ? [v.Name, s.SheetNumber, s.SheetNumber + " - " + v.Name] : [v.Name]);
        if (hit.One) return hit.Item!;
        // one name shared by several views: a single floor plan among them is the one meant
        var plans = hit.Items.Where(v => v.ViewType == ViewType.FloorPlan).ToList();
        // An ambiguous name resolves only when exactly one of its matches is a floor plan.
        if (hit.Items.Count > 1 && plans.Count == 1)
            return plans[0];
        throw fail(Names.Explain(hit, name, "view", "views", v => $"{v.Name} ({v.ViewType})", all.Select(v => v.Name)));
    }

    /// <param name="name">Blank means the default type of the group, or of the category, else the first type by name.</param>
    public ElementType Type(string name, BuiltInCategory category, Func<string, Exception> fail, ElementTypeGroup? group = null)
    {
        // The group only picks the default. Named lookups search every type of the category.
        var all = new FilteredElementCollector(_doc).OfCategory(category).WhereElementIsElementType().Cast<ElementType>().ToList();
        var cname = Autodesk.Revit.DB.Category.GetCategory(_doc, category)?.Name ?? category.ToString();
        if (all.Count == 0) throw fail($"no {cname} type is loaded in this model — load a family for it first (Insert ▸ Load Family).");

        if (string.IsNullOrWhiteSpace(name))
        {
            var def = ElementId.InvalidElementId;
            // The default-type lookups can throw for some categories. The failure leaves the
            // invalid id, which resolves to no element, so the first type by name is taken.
            try { def = group.HasValue ? _doc.GetDefaultElementTypeId(group.Value) : _doc.GetDefaultFamilyTypeId(new ElementId(category)); }
            catch { }
            return _doc.GetElement(def) as ElementType ?? all.OrderBy(t => t.Name).First();
        }

        var hit = Names.Find(name, all, t => [t.Name, Reader.Label(t)]);
        if (hit.One) return hit.Item!;
        throw fail(Names.Explain(hit, name, cname + " type", cname + " types", Reader.Label, all.Select(Reader.Label)));
    }

    public FamilySymbol Symbol(string name, BuiltInCategory? category, Func<string, Exception> fail)
    {
        var collector = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol));
        if (category is not null) collector = collector.OfCategory(category.Value);
        var all = collector.Cast<FamilySymbol>().ToList();
        if (all.Count == 0) throw fail($"no loadable family {(category is not null ? "of that category " : "")}is in this model — load one first (Insert ▸ Load Family).");

        FamilySymbol pick;
        if (string.IsNullOrWhiteSpace(name))
        {
            FamilySymbol? byCategory = null;
            if (category is not null) { try { byCategory = _doc.GetElement(_doc.GetDefaultFamilyTypeId(new ElementId(category.Value))) as FamilySymbol; } catch { byCategory = null; } }
            pick = byCategory ?? all.OrderBy(s => Reader.Label(s)).First();
        }
        else
        {
            var hit = Names.Find(name, all, s => [s.Name, Reader.Label(s), s.FamilyName]);
            if (hit.One) pick = hit.Item!;
            else
            {
                // several types of one family, named by the family itself: take its first type
                var names = hit.Items.Select(s => s.FamilyName).Distinct().ToList();
                // This applies only when every match belongs to one family and the word is that
                // family's own name.
                if (hit.Items.Count > 1 && names.Count == 1 && Names.Loose(names[0]) == Names.Loose(name))
                    pick = hit.Items.OrderBy(s => s.Name).First();
                else
                    throw fail(Names.Explain(hit, name, "family type", "family types", Reader.Label, all.Select(Reader.Label)));
            }
        }

        // Activate changes the document, so this needs an open transaction. Regenerate lets
        // placement see the active symbol.
        if (!pick.IsActive) { pick.Activate(); _doc.Regenerate(); }   // a symbol must be active before one is placed
        return pick;
    }
}
