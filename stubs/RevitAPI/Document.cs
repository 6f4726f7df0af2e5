// Stands in for Revit's API (RevitAPI.dll): the document, an in-memory table of elements whose every change is kept in
// an undo log while a transaction is open, so that transactions, sub-transactions and groups really roll back.
using System.Collections;
using System.IO;
using System.Text;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.ApplicationException
    {
        internal ApplicationException(string message) : base(message) { }
    }

    public partial class ArgumentException : ApplicationException
    {
        internal ArgumentException(string message) : base(message) { }
    }

    /// <summary>What Revit throws for an operation the document's state does not allow (outside a transaction, read-only...).</summary>
    internal sealed partial class InvalidOperationException : ApplicationException
    {
        internal InvalidOperationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new();
        /// <summary>The elements in id order; entries deleted since are skipped when the snapshot is next taken.</summary>
        private List<Element> _order = new();
        private List<Element> _snapshot;
        private long _nextId = 100000;

        internal Document(Application application, string title)
        {
            Application = application;
            Title = title;
            Create = new Creation.Document(this);
            Settings = new Settings(new Categories(this));
            ParameterBindings = new BindingMap(this);
            Joins = new Joins { Doc = this };
        }

        public Creation.Document Create { get; }
        public Application Application { get; }
        public View ActiveView { get; internal set; }
        public string PathName => _path ?? "";
        public string Title { get; }
        public bool IsFamilyDocument => _family != null;
        public bool IsReadOnly => false;
        public bool IsWorkshared => false;
        public Settings Settings { get; }
        public PhaseArray Phases => new(All.OfType<Phase>().ToList());
        public BindingMap ParameterBindings { get; }

        // ---- the element table --------------------------------------------------------------------------------------

        /// <summary>The elements now, in id order (a snapshot: the caller may change the document while walking it).</summary>
        internal List<Element> All
        {
            get
            {
                if (_snapshot == null)
                {
                    _snapshot = _order.Where(e => _elements.TryGetValue(e.Id.Value, out var there) && ReferenceEquals(there, e)).ToList();
                    _order = _snapshot.ToList();
                }
                return _snapshot;
            }
        }

        internal bool Has(Element e) => e != null && _elements.TryGetValue(e.Id.Value, out var there) && ReferenceEquals(there, e);

        internal long NewId() => ++_nextId;

        /// <summary>Puts a new element in the document (inside a transaction).</summary>
        internal T Add<T>(T e) where T : Element
        {
            Changing(() => Remove(e));
            if (e.Id == ElementId.InvalidElementId) e._id = new ElementId(NewId());
            Put(e);
            return e;
        }

        private void Put(Element e)
        {
            _elements[e.Id.Value] = e;
            if (_order.Count == 0 || _order[^1].Id.Value < e.Id.Value) _order.Add(e);
            else
            {
                int low = 0, high = _order.Count - 1;   // the first entry at or after the id
                while (low < high)
                {
                    int mid = (low + high) / 2;
                    if (_order[mid].Id.Value < e.Id.Value) low = mid + 1; else high = mid;
                }
                int at = low;
                if (_order[at].Id.Value == e.Id.Value) _order[at] = e;
                else _order.Insert(at, e);
            }
            _snapshot = null;
        }

        private void Remove(Element e)
        {
            _elements.Remove(e.Id.Value);
            _snapshot = null;
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>Deletes the elements and everything that depends on them; references to them elsewhere are cleared.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Exceptions.ArgumentException("There are no elements to delete.");
            foreach (var id in elementIds)
                if (GetElement(id) == null) throw new Exceptions.ArgumentException($"The element {id} is not in this document.");
            if (Open == null) throw Outside();

            var doomed = new HashSet<ElementId>(elementIds);
            var needers = new Dictionary<ElementId, List<Element>>();
            foreach (var e in All)
                foreach (var need in e.Needs())
                    if (need != null && need != ElementId.InvalidElementId)
                    {
                        if (!needers.TryGetValue(need, out var list)) needers[need] = list = new List<Element>();
                        list.Add(e);
                    }
            var queue = new Queue<ElementId>(doomed);
            while (queue.Count > 0)
                if (needers.TryGetValue(queue.Dequeue(), out var dependants))
                    foreach (var d in dependants)
                        if (doomed.Add(d.Id)) queue.Enqueue(d.Id);

            if (ActiveView != null && doomed.Contains(ActiveView.Id))
                throw new Exceptions.ArgumentException($"«{ActiveView.Name}» is the active view, and the active view of a document cannot be deleted.");

            // what stays forgets what goes, while what goes can still be read (a wall's top level, for its height)
            foreach (var e in All)
                if (!doomed.Contains(e.Id)) e.Forget(doomed);
            var gone = doomed.Select(GetElement).Where(e => e != null).OrderBy(e => e.Id.Value).ToList();
            foreach (var e in gone)
            {
                var element = e;
                Changing(() => Put(element));
                Remove(e);
            }
            Joins.Forget(doomed);
            var stale = Warnings.Where(w => w.Ids.Count > 0 && w.Ids.All(doomed.Contains)).ToList();
            foreach (var w in stale) Unwarn(w);
            return gone.Select(e => e.Id).ToList();
        }

        // ---- the undo log and the transaction that is open ----------------------------------------------------------

        internal readonly List<Action> Undo = new();
        internal Transaction Open;
        internal readonly List<SubTransaction> Subs = new();
        internal readonly List<TransactionGroup> Groups = new();
        /// <summary>The failures the open transaction has raised.</summary>
        internal readonly List<FailureMessage> Pending = new();

        private static Exceptions.InvalidOperationException Outside() =>
            new("Modifying is forbidden because the document has no open transaction.");

        /// <summary>Every change calls this first with how to take it back; outside a transaction Revit refuses it.</summary>
        internal void Changing(Action undo)
        {
            if (Open == null) throw Outside();
            Undo.Add(undo);
        }

        internal void RollBackTo(int mark)
        {
            for (int i = Undo.Count - 1; i >= mark; i--) Undo[i]();
            if (mark < Undo.Count) Undo.RemoveRange(mark, Undo.Count - mark);
        }

        /// <summary>A committed change nobody can take back any more: the log is kept only while a group may roll it back.</summary>
        internal void Settle()
        {
            if (Groups.Count == 0) Undo.Clear();
        }

        internal void Warn(string text, params ElementId[] ids)
        {
            if (Open == null) return;
            Pending.Add(new FailureMessage(text, FailureSeverity.Warning, ids));
        }

        internal readonly List<FailureMessage> Warnings = new();

        internal void Keep(FailureMessage warning)
        {
            Changing(() => Warnings.Remove(warning));
            Warnings.Add(warning);
        }

        private void Unwarn(FailureMessage warning)
        {
            var at = Warnings.IndexOf(warning);
            Changing(() => Warnings.Insert(at, warning));
            Warnings.RemoveAt(at);
        }

        /// <summary>Tells the application's listeners that the document changed.</summary>
        internal void Changed()
        {
            if (Opened) Application.Controlled?.RaiseDocumentChanged(this);
        }

        /// <summary>Set once the new project's content is in: from then on its changes are announced.</summary>
        internal bool Opened;

        // ---- what the document knows beside its elements ------------------------------------------------------------

        internal readonly Units Units = new();
        internal readonly Joins Joins;
        internal readonly Dictionary<ElementTypeGroup, ElementId> Defaults = new();
        internal readonly Dictionary<long, ElementId> FamilyDefaults = new();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            Defaults.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
        {
            if (FamilyDefaults.TryGetValue(familyCategoryId.Value, out var id) && GetElement(id) is FamilySymbol) return id;
            return All.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.Id == familyCategoryId)?.Id ?? ElementId.InvalidElementId;
        }

        public Units GetUnits() => Units;

        public IList<FailureMessage> GetWarnings() => Warnings.ToList();

        /// <summary>Nothing is derived lazily here, so there is nothing to bring up to date.</summary>
        public void Regenerate() { }

        /// <summary>Writes «FileName».pdf in the folder: a plain listing of the views, one a line (this stand-in prints nothing).</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (viewIds == null || viewIds.Count == 0) throw new Exceptions.ArgumentException("There are no views to export.");
            var views = viewIds.Select(id => GetElement(id) as View ?? throw new Exceptions.ArgumentException($"Element {id} is not a view.")).ToList();
            Directory.CreateDirectory(folder);
            string Line(View v) => v is ViewSheet s ? $"{s.SheetNumber} - {s.Name}" : $"{v.ViewType}: {v.Name}";
            var name = string.IsNullOrEmpty(options?.FileName) ? Title : options.FileName;
            if (options?.Combine ?? true)
            {
                var text = new StringBuilder().AppendLine($"{Title}: {views.Count} views");
                foreach (var v in views) text.AppendLine(Line(v));
                File.WriteAllText(Path.Combine(folder, name + ".pdf"), text.ToString());
            }
            else
                foreach (var v in views)
                    File.WriteAllText(Path.Combine(folder, name + " - " + Line(v).Replace(':', ' ') + ".pdf"), Line(v) + Environment.NewLine);
            return true;
        }
    }

    public partial class Settings
    {
        internal Settings(Categories categories) { Categories = categories; }

        public Categories Categories { get; }
    }

    public partial class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _phases;

        internal PhaseArray(List<Phase> phases) { _phases = phases; }

        public IEnumerator GetEnumerator() => _phases.GetEnumerator();
    }

    public partial class ElementSet
    {
        internal ElementSet() { }
    }

    /// <summary>Which elements are joined, and which of each pair cuts the other.</summary>
    internal sealed partial class Joins
    {
        /// <summary>(cutting, cut) pairs.</summary>
        internal readonly List<(ElementId Cutting, ElementId Cut)> Pairs = new();

        internal int Find(ElementId a, ElementId b) =>
            Pairs.FindIndex(p => p.Cutting == a && p.Cut == b || p.Cutting == b && p.Cut == a);

        internal void Forget(HashSet<ElementId> gone)
        {
            for (int i = Pairs.Count - 1; i >= 0; i--)
                if (gone.Contains(Pairs[i].Cutting) || gone.Contains(Pairs[i].Cut)) Remove(i);
        }

        internal Document Doc;

        internal void Remove(int at)
        {
            var pair = Pairs[at];
            Doc.Changing(() => Pairs.Insert(at, pair));
            Pairs.RemoveAt(at);
        }
    }
}
