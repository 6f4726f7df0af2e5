// Stands in for Revit's API (RevitAPI.dll): the failures a transaction raises (the warnings its changes provoke), and
// the preprocessor that settles them when it commits.
namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { Warning = 1 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, ProceedWithRollBack = 3 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>A warning or error: what the document's warnings list holds.</summary>
    public partial class FailureMessage
    {
        internal FailureMessage(string text, FailureSeverity severity, IEnumerable<ElementId> ids)
        {
            Text = text; Severity = severity; Ids = ids.ToList();
        }

        internal string Text { get; }
        internal FailureSeverity Severity { get; }
        internal List<ElementId> Ids { get; }
    }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }

        internal FailureMessage Message { get; }

        public string GetDescriptionText() => Message.Text;
        public ICollection<ElementId> GetFailingElementIds() => Message.Ids.ToList();
        public FailureSeverity GetSeverity() => Message.Severity;
    }

    public partial class FailuresAccessor
    {
        private readonly Document _doc;
        private readonly List<FailureMessage> _pending;

        internal FailuresAccessor(Document doc, List<FailureMessage> pending) { _doc = doc; _pending = pending; }

        public IList<FailureMessageAccessor> GetFailureMessages() => _pending.Select(f => new FailureMessageAccessor(f)).ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure?.Message.Severity != FailureSeverity.Warning) throw new Exceptions.ArgumentException("Only a warning can be deleted.");
            _pending.Remove(failure.Message);
        }

        /// <summary>Deletes elements to resolve failures; the failures about nothing else but them go too.</summary>
        public void DeleteElements(IList<ElementId> idsToDelete)
        {
            if (idsToDelete == null || idsToDelete.Count == 0) return;
            var gone = new HashSet<ElementId>(_doc.Delete(idsToDelete.ToList()));
            _pending.RemoveAll(f => f.Ids.Count > 0 && f.Ids.All(gone.Contains));
        }

        public Document GetDocument() => _doc;
    }
}
