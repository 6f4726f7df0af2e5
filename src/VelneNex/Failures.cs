using Autodesk.Revit.DB;

namespace VelneNex;

// Revit complains about perfectly working things — a wall that barely misses its level-plane line,
// a hosted label asking for another multiplane view, a dimension space too small to show. A
// preprocessor settles them on the spot: warnings are deleted, errors are left standing so the
// transaction rolls back (with the message shown) instead of leaving the model modal.
internal sealed class Failures : IFailuresPreprocessor
{
    public readonly List<string> Warnings = new();
    public readonly List<string> Errors = new();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        var error = false;
        foreach (var failure in accessor.GetFailureMessages())
        {
            var text = failure.GetDescriptionText();
            if (failure.GetSeverity() == FailureSeverity.Warning)
            {
                // The same text raised by many elements is listed once.
                if (!Warnings.Contains(text)) Warnings.Add(text);
                // Deleting the warning lets the transaction commit without a dialog.
                accessor.DeleteWarning(failure);
            }
            else
            {
                error = true;
                if (!Errors.Contains(text)) Errors.Add(text);
            }
        }
        // A single error among any number of warnings rolls the whole transaction back.
        return error ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}
