// Stands in for Revit's API (RevitAPI.dll): moving, turning, copying and mirroring elements, and joining their geometry.
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Apply(document, new List<ElementId> { elementToMove }, Transform.CreateTranslation(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) =>
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Apply(document, new List<ElementId> { elementToRotate }, Transform.Rotation(axis.GetEndPoint(0), axis.Direction, angle));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) =>
            Apply(document, elementsToRotate, Transform.Rotation(axis.GetEndPoint(0), axis.Direction, angle));

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
            Copy(document, elementsToCopy, Transform.CreateTranslation(translation));

        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            var reflection = Transform.Reflection(plane);
            if (mirrorCopies) return Copy(document, elementsToMirror, reflection);
            Apply(document, elementsToMirror, reflection);
            return new List<ElementId>();
        }

        private static List<Element> Movable(Document document, ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) throw new Exceptions.ArgumentException("There are no elements.");
            var elements = new List<Element>();
            foreach (var id in ids)
            {
                var e = document.GetElement(id) ?? throw new Exceptions.ArgumentException($"The element {id} is not in this document.");
                if (e is View || e is ElementType || e is Phase || e is Material || e is DataStorage || e is Family)
                    throw new Exceptions.ArgumentException($"Element {id} ({e.GetType().Name}) cannot be moved, turned or copied.");
                elements.Add(e);
            }
            return elements;
        }

        /// <summary>Moves the elements, and what they host along with them.</summary>
        private static void Apply(Document document, ICollection<ElementId> ids, Transform transform)
        {
            var elements = Movable(document, ids);
            var pinned = elements.FirstOrDefault(e => e.Pinned);
            if (pinned != null) throw new Exceptions.ArgumentException($"Element {pinned.Id} is pinned.");
            var moving = new HashSet<ElementId>(elements.Select(e => e.Id));
            var hosted = document.All.OfType<FamilyInstance>().Where(f => moving.Contains(f._host) && !moving.Contains(f.Id)).ToList();
            foreach (var e in elements.Concat(hosted)) e.Apply(transform);
        }

        private static List<ElementId> Copy(Document document, ICollection<ElementId> ids, Transform transform)
        {
            var elements = Movable(document, ids);
            var copies = new Dictionary<ElementId, Element>();
            foreach (var e in elements)
            {
                var copy = e.Copy();
                switch (copy)
                {
                    case Level:
                        copy._name = Level.Next(document.All.OfType<Level>().Select(l => l._name).ToList(), "Level ");
                        break;
                    case Grid:
                        var taken = document.All.OfType<Grid>().Select(g => g._name).ToList();
                        int n = taken.Count + 1;
                        while (taken.Any(t => Naming.Same(t, n.ToString(System.Globalization.CultureInfo.InvariantCulture)))) n++;
                        copy._name = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case Architecture.Room room:
                        room.Put(Bip.RoomNumber, Architecture.Room.NextNumber(document));
                        break;
                }
                copies[e.Id] = copy;
                document.Add(copy);
                copy.Apply(transform);
            }
            // a copied door goes in the copied wall
            foreach (var copy in copies.Values.OfType<FamilyInstance>())
                if (copies.TryGetValue(copy._host, out var host)) copy.Change(copy._host, v => copy._host = v, host.Id);
            return copies.Values.Select(c => c.Id).ToList();
        }
    }

    public static partial class JoinGeometryUtils
    {
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            Check(document, firstElement, secondElement);
            if (document.Joins.Find(firstElement.Id, secondElement.Id) >= 0) throw new Exceptions.ArgumentException("The elements are already joined.");
            var a = firstElement.get_BoundingBox(null);
            var b = secondElement.get_BoundingBox(null);
            if (a == null || b == null || !a.Overlaps(b, 1e-6)) throw new Exceptions.ArgumentException("The elements do not meet, so they cannot be joined.");
            // slabs and walls cut the framing they meet; otherwise the first cuts the second
            var pair = Host(secondElement) && !Host(firstElement) ? (secondElement.Id, firstElement.Id) : (firstElement.Id, secondElement.Id);
            document.Changing(() => document.Joins.Pairs.Remove(pair));
            document.Joins.Pairs.Add(pair);
        }

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            document.Joins.Find(firstElement.Id, secondElement.Id) >= 0;

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.Joins.Pairs.Where(p => p.Cutting == element.Id || p.Cut == element.Id)
                .Select(p => p.Cutting == element.Id ? p.Cut : p.Cutting).ToList();

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            var at = document.Joins.Find(firstElement.Id, secondElement.Id);
            if (at < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            return document.Joins.Pairs[at].Cutting == firstElement.Id;
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            var at = document.Joins.Find(firstElement.Id, secondElement.Id);
            if (at < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            var old = document.Joins.Pairs[at];
            document.Changing(() => document.Joins.Pairs[at] = old);
            document.Joins.Pairs[at] = (old.Cut, old.Cutting);
        }

        private static bool Host(Element e) => e is Floor || e is Wall || e is Ceiling;

        private static void Check(Document document, Element a, Element b)
        {
            if (a == null || b == null || !document.Has(a) || !document.Has(b)) throw new Exceptions.ArgumentException("Both elements must be in this document.");
            if (a.Id == b.Id) throw new Exceptions.ArgumentException("An element cannot be joined to itself.");
        }
    }
}
