// Stands in for Revit's API (RevitAPI.dll): the element collector and its filters, over the whole document, a set of
// ids, or what a view shows.
using System.Collections;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter
    {
        internal ElementFilter() { }

        internal abstract bool Passes(Element e);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categories;

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
        {
            if (categoryIds == null || categoryIds.Count == 0) throw new Exceptions.ArgumentException("There are no categories.");
            _categories = new HashSet<ElementId>(categoryIds);
        }

        internal override bool Passes(Element e) => e.Category != null && _categories.Contains(e.Category.Id);
    }

    /// <summary>Elements whose extent meets the given element's (the boxes stand in for the solids).</summary>
    public partial class ElementIntersectsElementFilter : ElementFilter
    {
        private readonly Element _element;

        public ElementIntersectsElementFilter(Element element) { _element = element ?? throw new Exceptions.ArgumentException("The element is null."); }

        internal override bool Passes(Element e)
        {
            if (e.Id == _element.Id) return false;
            var a = _element.get_BoundingBox(null);
            var b = e.get_BoundingBox(null);
            return a != null && b != null && a.Overlaps(b, 1e-6);
        }
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Func<IEnumerable<Element>> _pool;
        private readonly List<Func<Element, bool>> _tests = new();

        public FilteredElementCollector(Document document)
        {
            // A null document gives this stub's ArgumentException, while Revit throws its
            // ArgumentNullException, which derives from ArgumentException, so a catch of
            // ArgumentException sees either; the other constructors and WherePasses do the same on
            // null.
            if (document == null) throw new Exceptions.ArgumentException("The document is null.");
            _pool = () => document.All;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (document == null) throw new Exceptions.ArgumentException("The document is null.");
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException($"Element {viewId} is not a view.");
            if (view.IsTemplate) throw new Exceptions.ArgumentException("A view template shows nothing to collect.");
            _pool = () => document.All.Where(view.Shows);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (document == null) throw new Exceptions.ArgumentException("The document is null.");
            if (elementIds == null || elementIds.Count == 0) throw new Exceptions.ArgumentException("The input element id collection is empty.");
            var ids = elementIds.ToList();
            _pool = () => ids.Select(document.GetElement).Where(e => e != null).Distinct().OrderBy(e => e.Id.Value).ToList();
        }

        public FilteredElementCollector OfClass(Type type)
        {
            if (type == null || !typeof(Element).IsAssignableFrom(type)) throw new Exceptions.ArgumentException("The type is not an Element type.");
            if (type == typeof(Room) || type == typeof(RoomTag))
                throw new Exceptions.ArgumentException($"Input type({type.FullName}) is of an element type that exists in the API, but not in Revit's native object model. Try using Autodesk.Revit.DB.SpatialElement or Autodesk.Revit.DB.Element instead, and then postfilter the results.");
            return Where(type.IsInstanceOfType);
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category && e.Category.Parent == null);

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);

        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new Exceptions.ArgumentException("The filter is null.");
            return Where(filter.Passes);
        }

        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;

        public Element FirstElement() => Run().FirstOrDefault();

        public IList<Element> ToElements() => Run().ToList();

        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();

        public int GetElementCount() => Run().Count();

        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            _tests.Add(test);
            return this;
        }

        /// <summary>Revit will not walk a collector that has no filter applied.</summary>
        private IEnumerable<Element> Run()
        {
            if (_tests.Count == 0)
                throw new Exceptions.InvalidOperationException("The collector does not have a filter applied. Extraction or iteration of elements is not permitted without a filter.");
            return _pool().Where(e => _tests.All(t => t(e))).ToList();
        }
    }
}
