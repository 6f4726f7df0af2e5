// Stands in for Revit's API (RevitAPI.dll): transactions, sub-transactions and transaction groups. Each marks the
// document's undo log where it starts; rolling back runs the log back to that mark.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's TransactionStatus also has Pending and Error, and this stub never gives either.
    /// </summary>
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    public partial class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }

        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }

        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private readonly string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new();
        private int _mark;

        public Transaction(Document document, string name)
        {
            _doc = document ?? throw new Exceptions.ArgumentException("The document is null.");
            _name = name;
        }

        public TransactionStatus Start()
        {
            if (string.IsNullOrWhiteSpace(_name)) throw new Exceptions.InvalidOperationException("A transaction needs a name to start.");
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already started.");
            if (_doc.Open != null)
                throw new Exceptions.InvalidOperationException("Starting a new transaction is not permitted: another transaction already started and has not been completed.");
            _mark = _doc.Undo.Count;
            _doc.Open = this;
            _doc.Pending.Clear();
            return _status = TransactionStatus.Started;
        }

        /// <summary>Hands the failures it raised to the preprocessor, then keeps the change or, if it says so, takes it back.</summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            if (_doc.Subs.Count > 0) throw new Exceptions.InvalidOperationException("A sub-transaction is still open.");

            var result = FailureProcessingResult.Continue;
            if (_doc.Pending.Count > 0)
            {
                var accessor = new FailuresAccessor(_doc, _doc.Pending);
                if (_options.Preprocessor != null) result = _options.Preprocessor.PreprocessFailures(accessor);
                if (result == FailureProcessingResult.ProceedWithRollBack || _doc.Pending.Any(f => f.Severity != FailureSeverity.Warning))
                {
                    End();
                    return _status = TransactionStatus.RolledBack;
                }
                foreach (var warning in _doc.Pending.ToList()) _doc.Keep(warning);
            }
            var changed = _doc.Undo.Count > _mark;
            _doc.Open = null;
            _doc.Pending.Clear();
            _doc.Settle();
            _status = TransactionStatus.Committed;
            if (changed) _doc.Changed();
            return _status;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();

        /// <summary>
        /// A null argument resets to default options here, where Revit throws its
        /// ArgumentNullException.
        /// </summary>
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options?.Copy() ?? new FailureHandlingOptions();

        /// <summary>A transaction left open is rolled back.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) End();
        }

        private void End()
        {
            for (int i = _doc.Subs.Count - 1; i >= 0; i--) _doc.Subs[i].Abandon();
            _doc.RollBackTo(_mark);
            _doc.Open = null;
            _doc.Pending.Clear();
            _status = TransactionStatus.RolledBack;
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark, _failures;

        public SubTransaction(Document document) { _doc = document ?? throw new Exceptions.ArgumentException("The document is null."); }

        public TransactionStatus Start()
        {
            if (_doc.Open == null) throw new Exceptions.InvalidOperationException("A sub-transaction starts only inside an open transaction.");
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has already started.");
            _mark = _doc.Undo.Count;
            _failures = _doc.Pending.Count;
            _doc.Subs.Add(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            Innermost();
            _doc.Subs.RemoveAt(_doc.Subs.Count - 1);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            Innermost();
            _doc.Subs.RemoveAt(_doc.Subs.Count - 1);
            Abandon();
            return _status;
        }

        public void Dispose()
        {
            if (_status != TransactionStatus.Started) return;
            if (_doc.Subs.Count > 0 && _doc.Subs[^1] == this) _doc.Subs.RemoveAt(_doc.Subs.Count - 1);
            Abandon();
        }

        /// <summary>Takes back what was done since it started.</summary>
        internal void Abandon()
        {
            if (_status != TransactionStatus.Started) return;
            _doc.Subs.Remove(this);
            _doc.RollBackTo(_mark);
            if (_doc.Pending.Count > _failures) _doc.Pending.RemoveRange(_failures, _doc.Pending.Count - _failures);
            _status = TransactionStatus.RolledBack;
        }

        private void Innermost()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            if (_doc.Subs.Count == 0 || _doc.Subs[^1] != this) throw new Exceptions.InvalidOperationException("A sub-transaction inside this one is still open.");
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        /// <summary>
        /// The name is dropped here, while Revit's TransactionGroup keeps it and gives it back
        /// through GetName.
        /// </summary>
        public TransactionGroup(Document document, string name)
        {
            _doc = document ?? throw new Exceptions.ArgumentException("The document is null.");
        }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has already started.");
            if (_doc.Open != null) throw new Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            _mark = _doc.Undo.Count;
            _doc.Groups.Add(this);
            return _status = TransactionStatus.Started;
        }

        /// <summary>Keeps what its transactions did, as one step.</summary>
        public TransactionStatus Assimilate()
        {
            Closing();
            _doc.Groups.RemoveAt(_doc.Groups.Count - 1);
            _doc.Settle();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            Closing();
            _doc.Groups.RemoveAt(_doc.Groups.Count - 1);
            var changed = _doc.Undo.Count > _mark;
            _doc.RollBackTo(_mark);
            _doc.Settle();
            _status = TransactionStatus.RolledBack;
            if (changed) _doc.Changed();
            return _status;
        }

        public bool HasStarted() => _status == TransactionStatus.Started;

        /// <summary>A group left open is rolled back, with whatever is still open inside it.</summary>
        public void Dispose()
        {
            if (_status != TransactionStatus.Started) return;
            _doc.Open?.Dispose();
            while (_doc.Groups.Count > 0 && _doc.Groups[^1] != this) _doc.Groups[^1].Dispose();
            RollBack();
        }

        private void Closing()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
            if (_doc.Open != null) throw new Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            if (_doc.Groups.Count == 0 || _doc.Groups[^1] != this) throw new Exceptions.InvalidOperationException("A group inside this one is still open.");
        }
    }
}
