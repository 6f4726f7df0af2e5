/*
 * Answers a query against the model open in Revit's active window. Run looks up the active
 * document, builds a Finder over it and passes the request to List when it names a catalogue, or
 * to Table when it selects elements. Table either groups elements by one field, with counts and
 * optional sums per group, or returns one row per element with the id first, and can also select
 * the matched elements in Revit. Both paths cap rows at Limit and set Truncated. Cell text comes
 * from Value and totals from Sum, and any ArgError raised along the way becomes a reply that holds
 * only a note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// ONE's on-box half: a design-dialect query, parsed and executed against the open model.
///
/// Nothing is sent anywhere.
/// </summary>
internal sealed class QueryRunner(UIApplication app, Link link)
{
    /// <summary>Properties that are not parameters — reachable by their own names.</summary>
    private static readonly HashSet<string> Pseudo = ["id", "category", "family", "type", "name", "level",
        "x", "y", "z", "length", "host", "view", "sheet"];

    /// <summary>
    /// These three fields are reassigned at the start of every Run and are read by Table, List,
    /// Value and Sum, so those methods depend on Run having set them first.
    /// </summary>
    private Document _doc = null!;
    private UIDocument _ui = null!;
    private Finder _find = null!;

    public QueryReply Run(QueryRequest q)
    {
        // NoDocument is not an ArgError, so it escapes the catch below and reaches the caller as a
        // real failure rather than as a note.
        _ui  = app.ActiveUIDocument ?? throw new NoDocument("No model is open in Revit. Open a project, then ask again.");
        _doc = _ui.Document;
        _find = new Finder(_doc, _ui, null);

        // Every lookup helper gets this factory, so a bad name at any depth throws ArgError and is
        // turned into a note by the catch below.
        Func<string, Exception> argError = m => new ArgError(m);
        try
        {
            // A request that names a list goes to List and its table options are not used;
            // otherwise Select drives Table.
            return q.List != null ? List(q, argError) : Table(q, argError);
        }
        catch (ArgError a)
        {
            // A wrong name is an answer, not a failure: the caller can only fix it with names it
            // has already been shown, so show them the real ones.
            return new QueryReply { Notes = { a.Message } };
        }
    }

    // ── tables ──────────────────────────────────────────────────────────────

    private QueryReply Table(QueryRequest q, Func<string, Exception> fail)
    {
        // Passing false lets an empty match come back as an empty list, which is reported as a
        // note on the next lines rather than as an error.
        List<Element> elements = _find.Find(q.Select, fail, false);
        var reply = new QueryReply { Count = elements.Count };
        if (elements.Count == 0) { reply.Notes.Add($"nothing matches {q.Select}."); return reply; }

        if (q.GroupBy != null)
        {
            // Groups are keyed on Value's display string, so elements lacking the field all fall
            // into the "" group, shown as "(empty)". Sorting largest first means Limit keeps the
            // biggest groups: sizes 40, 12, 3 with Limit 2 give two rows and Truncated true.
            var groups = elements.GroupBy(e => Value(e, q.GroupBy)).OrderByDescending(g => g.Count()).ToList();
            reply.Columns.Add(q.GroupBy);
            reply.Columns.Add("count");
            reply.Columns.AddRange(q.Sum.Select(s => $"sum of {s}"));
            reply.Rows = groups.Take(q.Limit).Select(g =>
            {
                var row = new List<object?> { g.Key == "" ? "(empty)" : g.Key, g.Count() };
                row.AddRange(q.Sum.Select(f => (object?)Sum(g.ToList(), f)));
                return row;
            }).ToList();
            reply.Truncated = groups.Count > q.Limit;
            // The grand-total row is added after Take, so the reply can hold Limit + 1 rows. Its
            // count and sums cover every element, including those in groups that were cut off.
            if (q.Sum.Count > 0) reply.Rows.Add(new List<object?> { "(all)", elements.Count }
                .Concat(q.Sum.Select(f => (object?)Sum(elements, f))).ToList());
        }
        else
        {
            // Default columns are chosen from the first element's class only, so a mixed selection
            // gets the columns that suit whichever element came first.
            List<string> fields = q.Fields.Count > 0 ? q.Fields : Defaults(elements[0]);
            reply.Columns.Add("id");                      // always first: it is how rows are found again
            // An explicitly requested "id" is dropped here so the id column does not appear twice.
            reply.Columns.AddRange(fields.Where(f => Names.Loose(f) != "id"));
            reply.Rows = elements.Take(q.Limit).Select(e =>
            {
                // The id cell holds the raw numeric value, while Value would return it as a
                // string.
                var row = new List<object?> { e.Id.Value };
                row.AddRange(fields.Where(f => Names.Loose(f) != "id").Select(f => (object?)Value(e, f)));
                return row;
            }).ToList();
            reply.Truncated = elements.Count > q.Limit;

            // A field counts as missing only when none of the first 20 elements has it, and
            // pseudo-property names are never reported. Suggestions are drawn from the first
            // element's parameter names, up to four of them.
            foreach (string f in fields.Where(f => !Pseudo.Contains(Names.Loose(f)))
                                       .Where(f => elements.Take(20).All(e => Params.Find(e, f, out _) == null)).ToList())
            {
                List<string> close = Names.Closest(f, Params.NamesOn(elements[0]), 4);
                reply.Notes.Add($"no parameter «{f}» on these{(close.Count > 0 ? " — closest: " + string.Join(", ", close.Select(c => $"«{c}»")) : "")}. Use list:\"params\" to see them all.");
            }

            // In per-element mode totals go into notes because every row is one element. They
            // cover all matched elements, not only the first Limit.
            if (q.Sum.Count > 0)
                foreach (string f in q.Sum)
                    reply.Notes.Add($"sum of «{f}» over all {elements.Count}: {Sum(elements, f)}");
        }

        if (q.Show)
        {
            // Compare what was asked for with what is actually visible and say the difference.
            var ids = elements.Select(e => e.Id).ToList();
            // The selection is replaced with every matched id, including rows cut off by Limit.
            _ui.Selection.SetElementIds(ids);
            // Visibility means being collected as a non-type element in the active view.
            // ShowElements gets only those ids and is skipped when there are none.
            var visible = new HashSet<ElementId>(new FilteredElementCollector(_doc, _find.ActiveView.Id).WhereElementIsNotElementType().ToElementIds());
            var shown = ids.Where(visible.Contains).ToList();
            if (shown.Count > 0) _ui.ShowElements(shown);
            reply.Notes.Add($"{ids.Count} selected in Revit" + (shown.Count < ids.Count ? $" ({ids.Count - shown.Count} not visible in the active view)" : "") + ".");
        }
        return reply;
    }

    /// <summary>What you get when you ask for elements without naming a field — the parameters
    /// that identify each one, not its every parameter.</summary>
    private static List<string> Defaults(Element e) => e switch
    {
        SpatialElement => ["Number", "Name", "level", "Area"],
        ViewSheet => ["Sheet Number", "name"],
        View => ["name", "view", "level"],
        Level => ["name", "Elevation"],
        ElementType => ["family", "name"],
        _ => ["category", "type", "level"],
    };

    /// <summary>
    /// Returns the display text of one field: pseudo-property names are resolved in the switch, and
    /// anything else falls through to a parameter lookup, with "" when the element has no such
    /// parameter.
    /// </summary>
    private string? Value(Element e, string field)
    {
        // The type is fetched up front because "family" and "type" fall back to it for instances,
        // while an ElementType answers with its own names.
        var type = _doc.GetElement(e.GetTypeId()) as ElementType;
        switch (Names.Loose(field))
        {
            case "id":       return e.Id.Value.ToString(CultureInfo.InvariantCulture);
            case "category": return e.Category?.Name ?? "";
            case "family":   return (e as ElementType)?.FamilyName ?? type?.FamilyName ?? "";
            case "type":     return (e as ElementType)?.Name ?? type?.Name ?? "";
            // Rooms and spaces report their ROOM_NAME parameter, falling back to Element.Name when
            // that parameter is absent.
            case "name":     return e is SpatialElement s ? s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? e.Name : e.Name;
            case "level":    return _doc.GetElement(_find.LevelOf(e))?.Name ?? "";
            case "view":     return e is View v ? v.ViewType.ToString() : "";
            case "x": case "y": case "z":
                if (Geo.Where(e) is not { } pt) return "";
                // The format keeps at most three decimals and always uses a dot, so 12.5 prints as
                // "12.5" whatever the machine's culture.
                double coord = Geo.R(Geo.M(Names.Loose(field) == "x" ? pt.X : Names.Loose(field) == "y" ? pt.Y : pt.Z));
                return coord.ToString("0.###", CultureInfo.InvariantCulture);
            case "length":
                if (e.Location is LocationCurve lc && lc.Curve != null)
                    return UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Length, lc.Curve.Length, false);
                // Elements without a curve location break out of the switch instead of returning,
                // so a parameter called "length" can still answer for them.
                break;
            case "host":
                // The host is shown as its category name followed by its id, e.g. "Walls 12345".
                return e is FamilyInstance fi && fi.Host is { } h ? $"{h.Category?.Name} {h.Id.Value}" : "";
            case "sheet":
                // Only views carry a sheet number here, read from their viewport parameter; every
                // other element gives "".
                return e is View vv ? vv.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString() ?? "" : "";
        }

        // Every name not handled above is looked up as a parameter, matched either on the instance
        // or on its type.
        var p = Params.Find(e, field, out _);
        return p == null ? "" : Params.Format(p);
    }

    /// <summary>Sums one field — an instance parameter, a type parameter, or "length" — in the
    /// units a project quantity is counted in. Yes/No parameters and element references are
    /// values, not quantities, and are never added.</summary>
    private string Sum(List<Element> elements, string field)
    {
        // The total is kept in internal units and formatted only at the end; n counts the elements
        // that actually contributed.
        double sum = 0;
        ForgeTypeId? spec = null;
        int n = 0;
        foreach (Element e in elements)
        {
            double v;
            // For "length", a curve-based element contributes its curve length and fixes the spec
            // to Length. Other elements fall through to a parameter of that name.
            if (Names.Loose(field) == "length" && e.Location is LocationCurve lc && lc.Curve != null)
            { v = lc.Curve.Length; spec = SpecTypeId.Length; }
            else
            {
                var p = Params.Find(e, field, out _);
                // Parameters without a value, text values, element references and Yes/No integers
                // are skipped, so they neither add to the sum nor count toward n.
                if (p is not { HasValue: true }) continue;
                if (p.StorageType == StorageType.Double) v = p.AsDouble();
                else if (p.StorageType == StorageType.Integer && !Params.IsYesNo(p)) v = p.AsInteger();
                else continue;
                // The unit spec is taken from the first Double parameter seen. GetDataType can
                // throw for some definitions, and in that case the total is printed as a bare
                // number.
                if (spec == null && p.StorageType == StorageType.Double)
                    try { spec = p.Definition.GetDataType(); } catch { spec = null; }
            }
            sum += v;
            n++;
        }
        // Returns "—" when no element contributed, so a sum of nothing is not mistaken for zero.
        if (n == 0) return "—";
        // Only a measurable spec is formatted in project units; integer-only totals print raw,
        // e.g. 3 + 4 gives "7".
        return spec != null && UnitUtils.IsMeasurableSpec(spec)
            ? UnitFormatUtils.Format(_doc.GetUnits(), spec, sum, false)
            : sum.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // ── lists ───────────────────────────────────────────────────────────────

    private QueryReply List(QueryRequest q, Func<string, Exception> fail)
    {
        var reply = new QueryReply();
        // Each case only builds a lazy query, which runs when it is materialised after the switch.
        IEnumerable<List<object?>> rows;

        switch (q.List)
        {
            case "types":
            {
                // Types need a category, and an unknown category name throws through fail and ends
                // as a note.
                if (q.Category == null) throw fail("list:\"types\" needs a «category», e.g. \"Doors\".");
                var cat = _find.Category(q.Category, fail);
                // Placed instances are counted per type id; types absent from this map are shown
                // with 0.
                var inUse = new FilteredElementCollector(_doc).OfCategoryId(cat.Id).WhereElementIsNotElementType()
                    .GroupBy(e => e.GetTypeId()).ToDictionary(g => g.Key, g => g.Count());
                reply.Columns.AddRange(["family", "type", "placed"]);
                rows = new FilteredElementCollector(_doc).OfCategoryId(cat.Id).WhereElementIsElementType().Cast<ElementType>()
                    .OrderBy(t => t.FamilyName).ThenBy(t => t.Name)
                    .Select(t => new List<object?> { t.FamilyName, t.Name, inUse.TryGetValue(t.Id, out var n) ? n : 0 });
                break;
            }
            case "params":
            {
                // The exemplar is the first element the selector matches, or otherwise the first
                // placed element of the category. When there is none, the error names the
                // category.
                Element exemplar = q.Select != null
                    ? _find.Find(q.Select, fail, atLeastOne: true).First()
                    : new FilteredElementCollector(_doc).OfCategoryId(_find.Category(q.Category, fail).Id)
                            .WhereElementIsNotElementType().FirstElement()
                      ?? throw fail($"there is no placed {_find.Category(q.Category, fail).Name} to read the parameters of.");
                reply.Columns.AddRange(["parameter", "value", "on", "kind"]);
                IEnumerable<(Parameter p, string on)> ps = exemplar.Parameters.Cast<Parameter>().Select(p => (p, "instance"))
                    .Concat((_doc.GetElement(exemplar.GetTypeId()) is { } t ? t.Parameters.Cast<Parameter>() : [])
                        .Select(p => (p, "type")));
                // Duplicates are removed by name and side, keeping the first of each. Instance
                // rows sort before type rows, because false orders first, and names within each
                // side sort case-insensitively.
                rows = ps.Where(x => x.p.Definition != null).GroupBy(x => x.p.Definition.Name + "|" + x.on)
                    .Select(g => g.First())
                    .OrderBy(x => x.on == "type").ThenBy(x => x.p.Definition.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(x => new List<object?> { x.p.Definition.Name, Params.Format(x.p), x.on, Kind(x.p) });
                reply.Notes.Add($"parameters of element {exemplar.Id.Value} ({exemplar.Category?.Name}, {_doc.GetElement(exemplar.GetTypeId())?.Name ?? exemplar.Name})");
                break;
            }
            case "levels":
                reply.Columns.AddRange(["name", "elevation m", "id"]);
                // Level elevations are converted and rounded by Geo helpers before display, and
                // levels come in the order that _find.Levels returns them.
                rows = _find.Levels().Select(l => new List<object?> { l.Name, Geo.R(Geo.M(l.Elevation)), l.Id.Value });
                break;
            case "grids":
                reply.Columns.AddRange(["name", "start", "end"]);
                // A straight grid shows both end points, while any other curve shows "(curved)"
                // with an empty end.
                rows = new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Cast<Grid>().OrderBy(g => g.Name)
                    .Select(g => g.Curve is Line l ? new List<object?> { g.Name, Geo.Wire(l.GetEndPoint(0), false), Geo.Wire(l.GetEndPoint(1), false) }
                                                   : new List<object?> { g.Name, "(curved)", "" });
                break;
            case "views":
                reply.Columns.AddRange(["name", "view", "level", "id"]);
                // Only ordinary model views are listed: templates, sheets, schedules and browser
                // or internal views are excluded.
                rows = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v is not ViewSheet and not ViewSchedule)
                    .Where(v => v.ViewType is not (ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal))
                    .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name)
                    .Select(v => new List<object?> { v.Name, v.ViewType.ToString(), v.GenLevel?.Name ?? "", v.Id.Value });
                break;
            case "sheets":
                reply.Columns.AddRange(["number", "name", "views", "id"]);
                rows = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber)
                    .Select(s => new List<object?> { s.SheetNumber, s.Name, s.GetAllPlacedViews().Count, s.Id.Value });
                break;
            case "schedules":
                reply.Columns.AddRange(["name", "category", "id"]);
                rows = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule).OrderBy(s => s.Name)
                    .Select(s => new List<object?> { s.Name, Category.GetCategory(_doc, s.Definition.CategoryId)?.Name ?? "", s.Id.Value });
                break;
            case "templates":
                reply.Columns.AddRange(["name", "view"]);
                rows = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate)
                    .OrderBy(v => v.Name).Select(v => new List<object?> { v.Name, v.ViewType.ToString() });
                break;
            case "families":
                reply.Columns.AddRange(["family", "category", "types"]);
                // With a category given, families are kept when their category name matches the
                // resolved category's name after Names.Loose.
                rows = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => q.Category == null || Names.Loose(f.FamilyCategory?.Name) == Names.Loose(_find.Category(q.Category, fail).Name))
                    .OrderBy(f => f.FamilyCategory?.Name).ThenBy(f => f.Name)
                    .Select(f => new List<object?> { f.Name, f.FamilyCategory?.Name ?? "", f.GetFamilySymbolIds().Count });
                break;
            case "titleblocks":
                reply.Columns.AddRange(["family", "type"]);
                // Title block types are not sorted and come out in collector order.
                rows = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<ElementType>()
                    .Select(t => new List<object?> { t.FamilyName, t.Name });
                break;
            case "rooms":
                reply.Columns.AddRange(["number", "name", "level", "area", "id"]);
                // Rooms are ordered by level elevation, with unplaced rooms treated as elevation
                // 0. A zero area is shown as "not enclosed" instead of a formatted 0.
                rows = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .Cast<SpatialElement>().OrderBy(r => r.Level?.Elevation ?? 0).ThenBy(r => r.Number)
                    .Select(r => new List<object?> { r.Number,
                        r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                        r.Level?.Name ?? "(unplaced)",
                        r.Area > 0 ? UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Area, r.Area, false) : "not enclosed",
                        r.Id.Value });
                break;
            case "materials":
                reply.Columns.AddRange(["name", "class"]);
                rows = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name)
                    .Select(m => new List<object?> { m.Name, m.MaterialClass });
                break;
            case "phases":
                reply.Columns.AddRange(["name"]);
                // Phases keep their order in the document.
                rows = _doc.Phases.Cast<Phase>().Select(p => new List<object?> { p.Name });
                break;
            case "categories":
                reply.Columns.AddRange(["category", "placed"]);
                // Only elements accepted by Reader.Countable are counted, grouped by category name
                // with the largest first.
                rows = new FilteredElementCollector(_doc).WhereElementIsNotElementType()
                    .Where(Reader.Countable)
                    .GroupBy(e => e.Category.Name).OrderByDescending(g => g.Count()).Select(g => new List<object?> { g.Key, g.Count() });
                break;
            default:
                // An unknown list name throws through fail, so Run returns it as a note.
                throw fail($"there is no list «{q.List}».");
        }

        var all = rows.ToList();
        if (q.Name != null)
        {
            string n = Names.Loose(q.Name);
            // The name filter checks only the first two cells of each row, so for rooms a search
            // for "lobby" matches the number or the name but not the level.
            all = all.Where(r => r.Take(2).Any(x => Names.Loose(x?.ToString()).Contains(n))).ToList();
        }
        // Count is taken after name filtering but before Limit, so it reports every match even
        // when the rows are truncated.
        reply.Count = all.Count;
        reply.Rows = all.Take(q.Limit).ToList();
        reply.Truncated = all.Count > q.Limit;
        return reply;
    }

    /// <summary>
    /// Describes a parameter's kind for the params list. Numbers use their spec's label, falling
    /// back to "number" when that lookup throws, and a read-only parameter of an unlisted storage
    /// type shows only the ", read-only" suffix.
    /// </summary>
    private static string Kind(Parameter p)
    {
        string tail = p.IsReadOnly ? ", read-only" : "";
        if (p.StorageType == StorageType.Double)
        {
            try { return LabelUtils.GetLabelForSpec(p.Definition.GetDataType()).ToLowerInvariant() + tail; }
            catch { return "number" + tail; }
        }
        return p.StorageType switch
        {
            StorageType.String    => "text" + tail,
            StorageType.Integer   => (Params.IsYesNo(p) ? "yes/no" : "integer") + tail,
            StorageType.ElementId => "element" + tail,
            _                     => tail,
        };
    }

}
