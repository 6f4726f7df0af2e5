using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Torbelio.Structure.Detailing;

namespace VelneNex;

// The two steps that turn ETABS's design into Revit content: the rebar in the model, and the drawing sheets with
// their PDF. Each runs in one transaction, with the progress window, and the commands show the report at the end.
static class StructureSteps
{
    public static RebarReport Reinforce(Document doc, RebarOptions options, Progress progress = null)
    {
        progress ??= Progress.None;
        progress.Begin("Reading the design", 0, 3, true);
        // The design is read before the transaction, since reading changes nothing.
        var detail = StructureRebar.DetailFor(doc);
        var failures = new RebarFailures();
        RebarReport built;
        // Warnings are recorded and dismissed; a failure about bars leaves those bars out, and any other failure
        // rolls the whole transaction back.
        using (var transaction = new Transaction(doc, "Torbelio: reinforce from ETABS"))
        {
            // The preprocessor is set before Start so that it handles the failures raised at
            // Commit.
            var handling = transaction.GetFailureHandlingOptions();
            handling.SetFailuresPreprocessor(failures);
            transaction.SetFailureHandlingOptions(handling);
            transaction.Start();
            built = new StructureRebar(doc) { Progress = progress }.Run(detail, options);
            // Committing cannot be cancelled, so the progress window says so.
            progress.Begin("Revit checks and saves the changes", 0, 2.0 + 0.008 * built.Made, false);
            // The bar's length grows with the bar sets Revit has to check: 500 sets give 2.0 +
            // 0.008 × 500 = 6.0.
            progress.Say(built.Made + " new bar sets: Revit checks each one. This takes a while and cannot be stopped.");
            // Commit is where RebarFailures runs, so Warnings, Errors and Removed are only filled
            // from here on.
            var committed = transaction.Commit();
            // The warnings ride along: the report is the place for them.
            foreach (var w in failures.Warnings.Where(w =>
                w.IndexOf("Rebar is placed completely outside of its host", StringComparison.OrdinalIgnoreCase) < 0).Take(20))
                built.Warnings.Add("Revit: " + w);
            // A rollback throws, so the warnings added above are dropped with the report.
            if (committed != TransactionStatus.Committed)
                throw new ArgError("Revit rolled the rebar back: " + string.Join(" / ", failures.Errors));
            // Insert(0) puts the refusals above the warnings but in reverse order: the last one
            // recorded comes first.
            foreach (var line in failures.Removed)
                built.Warnings.Insert(0, line);
        }
        // The text report is built after the transaction is closed and takes no part in it.
        built.Report = DetailText.Report(detail, false);
        return built;
    }

    public static DrawingReport Drawings(Document doc, DrawingOptions options, Progress progress = null)
    {
        progress ??= Progress.None;
        progress.Begin("Reading the design", 0, 3, true);
        var detail = StructureRebar.DetailFor(doc);
        var failures = new Failures();
        DrawingReport built;
        using (var transaction = new Transaction(doc, "Torbelio: drawings from ETABS"))
        {
            var handling = transaction.GetFailureHandlingOptions();
            handling.SetFailuresPreprocessor(failures);
            transaction.SetFailureHandlingOptions(handling);
            transaction.Start();
            built = new DrawingSet(doc) { Progress = progress }.Run(detail, options);
            // 10 sheets give 2.0 + 0.2 × 10 = 4.0.
            progress.Begin("Revit checks and saves the changes", 0, 2.0 + 0.2 * built.Sheets.Count, false);
            progress.Say(built.Sheets.Count + " sheets: Revit checks the new views. This cannot be stopped.");
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new ArgError("Revit rolled the drawings back: " + string.Join(" / ", failures.Errors));
        }
        // The PDF, after the commit: the views have to be in the database for Revit to print them.
        if (!string.IsNullOrWhiteSpace(options.Pdf))
        {
            // 10 sheets give 1 + 0.6 × 10 = 7.0.
            progress.Begin("Writing the PDF", 0, 1 + 0.6 * built.Sheets.Count, false);
            progress.Say(built.Sheets.Count + " sheets into one PDF, in the «Drawings» folder beside the project");
            // A failed export costs only the PDF: the sheets are already committed and stay.
            try
            {
                built.Pdf = DrawingSet.ExportPdf(doc, options.Pdf, options.Prefix);
            }
            catch (Exception e)
            {
                built.Warnings.Add("The PDF was not written: " + e.Message);
            }
        }
        return built;
    }

    // The message for an unexpected error: what was being done, that it was undone, the error itself, and the
    // first Torbelio line down the call stack, where it happened.
    public static string Failure(string what, Exception error)
    {
        // StackTrace is null for an exception that was never thrown. The lines are split on '\n'
        // alone, and Trim removes the '\r' left over. where stays null when no Torbelio frame is
        // found.
        var where = (error.StackTrace ?? "")
            .Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Contains("Torbelio."));
        return what + " could not be finished, so Revit undid it: nothing was changed.\n\n"
             + EditRunner.Message(error) + (where != null ? "\n\n" + where : "")
             + "\n\nPlease send this message to Torbelio.";
    }

    // The report these are finished with — TaskDialog stretches its message to its longest line, which makes a
    // thin dialog four screens wide, so the long text is taken out of it: headline and a few lines in the dialog,
    // all of it in a file beside the project plus a "copy everything" option for the clipboard.
    public static void ShowReport(Document doc, string step, string headline, string content, string details)
    {
        // Details are added only when they have text, so a blank one leaves no trailing gap.
        var everything = headline + "\n\n" + content + (string.IsNullOrWhiteSpace(details) ? "" : "\n\n" + details);
        string saved = null;
        try
        {
            var dir = DefaultPdfFolder(doc);
            Directory.CreateDirectory(dir);
            // The name depends only on the step, so each run overwrites the previous report of
            // that step.
            saved = Path.Combine(dir, "Torbelio " + step.ToLowerInvariant() + " report.txt");
            // The timestamp uses the invariant culture so it reads the same on any machine. "\n"
            // becomes the platform line ending for text editors.
            File.WriteAllText(saved, DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + "\n" + everything.Replace("\n", Environment.NewLine));
        }
        catch (Exception) { saved = null; }
        var dialog = new TaskDialog("Torbelio — " + step) { MainInstruction = headline, MainContent = content, ExpandedContent = details };
        dialog.FooterText = saved != null ? "Also saved in " + saved : null;
        dialog.AddCommandLink((TaskDialogCommandLinkId)1001, "Copy the whole report", "All of it, details too — to paste anywhere.");
        dialog.CommonButtons = TaskDialogCommonButtons.Close;
        // 1001 is the id the command link was added with, so only that link copies. Close or
        // Escape end here.
        if (dialog.Show() != (TaskDialogResult)1001) return;
        try
        {
            System.Windows.Clipboard.SetText(everything.Replace("\n", Environment.NewLine));
            TaskDialog.Show("Torbelio — " + step, "The report is copied: paste it anywhere (Ctrl+V).");
        }
        catch (Exception e)
        {
            // The file path is offered as the fallback only when the file was written.
            TaskDialog.Show("Torbelio — " + step, "It could not be copied (" + e.Message + ")." + (saved != null ? " It is in " + saved + "." : ""));
        }
    }

    // Beside the project if it is saved, otherwise in the user's documents.
    public static string DefaultPdfFolder(Document doc)
        => !string.IsNullOrEmpty(doc.PathName)
            ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.PathName)!, "Drawings")
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Torbelio drawings");

    // What Revit reports while the rebar is made, and what is done with it: every warning is recorded and
    // dismissed; a failure about bars deletes those bars and is recorded; any other failure rolls everything back.
    sealed class RebarFailures : IFailuresPreprocessor
    {
        public readonly List<string> Warnings = new(), Errors = new(), Removed = new();

        /// <summary>
        /// Any failure that names no bar wins: the whole transaction rolls back even if other
        /// failures in the same pass named bars.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var doc = accessor.GetDocument();
            var error = false;
            var toRemove = new List<ElementId>();
            foreach (var f in accessor.GetFailureMessages())
            {
                var text = f.GetDescriptionText();
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    // Named by the placements it is about, which tell the bar sets apart.
                    var placements = f.GetFailingElementIds()
                        .Select(id => doc.GetElement(id)).OfType<AreaReinforcement>()
                        .Select(a => StructureParams.Get(a, StructureParams.BarPosition))
                        .Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
                    if (placements.Count > 0) text = text.TrimEnd('.') + " (" + string.Join(", ", placements) + ").";
                    // Duplicates are judged after the placements are added, so one warning about
                    // two different placements is kept twice.
                    if (!Warnings.Contains(text)) Warnings.Add(text);
                    accessor.DeleteWarning(f);
                    continue;
                }
                var offenders = f.GetFailingElementIds().ToList();
                var bars = offenders.Where(id =>
                    doc.GetElement(id) is Rebar or AreaReinforcement or RebarInSystem).ToList();
                // A failure that names no rebar element, or names nothing at all, cannot be cured
                // by leaving bars out.
                if (bars.Count == 0)
                {
                    error = true;
                    if (!Errors.Contains(text)) Errors.Add(text);
                    continue;
                }
                // The bars the failure is about are left out; the other elements it names are where they sit.
                var what = offenders.Except(bars).Select(id => doc.GetElement(id))
                    .Where(e => e != null).Select(e => StructureParams.Get(e, StructureParams.Key) is { Length: > 0 } k ? k : e.Name)
                    .Distinct().ToList();
                var which = bars.Select(id => StructureParams.Get(doc.GetElement(id), StructureParams.BarMember))
                    .Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList();
                Removed.Add("Revit refused " + bars.Count + " bar set(s)"
                    + (which.Count > 0 ? " of " + string.Join(", ", which) : "")
                    + (what.Count > 0 ? " in «" + string.Join("», «", what) + "»" : "")
                    + ": «" + text.TrimEnd('.') + "». They were left out; the rest is made.");
                toRemove.AddRange(bars);
            }
            // Deleting elements and asking to commit makes Revit check again, so this can run more
            // than once for one commit.
            if (error) return FailureProcessingResult.ProceedWithRollBack;
            if (toRemove.Count > 0)
            {
                // One bar set can be named by several failures, hence Distinct before deleting.
                accessor.DeleteElements(toRemove.Distinct().ToList());
                return FailureProcessingResult.ProceedWithCommit;
            }
            // Only warnings were seen, and all are deleted already, so nothing stops the commit.
            return FailureProcessingResult.Continue;
        }
    }
}

// The rebar, with its window of steps and the report at the end.
[Transaction(TransactionMode.Manual)]
public sealed class ReinforceCommand : IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uiDoc = data.Application.ActiveUIDocument;
        var progress = Progress.Show("Torbelio — Reinforce", "Making the rebar",
                                     data.Application.MainWindowHandle, StructureRebar.Stages(true));
        // Stopped and ArgError carry a message meant for the user and count as Cancelled. Anything
        // else is shown with its place in the code and counts as Failed.
        try
        {
            RebarReport built;
            // Disposing the progress window before any dialog keeps it from staying over the
            // report or the error. A throw inside the using still disposes it.
            using (progress)
                built = StructureSteps.Reinforce(uiDoc.Document, new RebarOptions(), progress);
            StructureSteps.ShowReport(uiDoc.Document, "Reinforce",
                built.Made + " rebar made from ETABS's design",
                string.Join("\n", built.Log),
                built.Report + (built.Warnings.Count > 0 ? "\n\n" + string.Join("\n", built.Warnings.Select(w => "• " + w)) : "")
                + "\n\n" + progress.Times());
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Stopped e) { TaskDialog.Show("Torbelio — Reinforce", e.Message); return Autodesk.Revit.UI.Result.Cancelled; }
        catch (ArgError e) { TaskDialog.Show("Torbelio — Reinforce", e.Message); return Autodesk.Revit.UI.Result.Cancelled; }
        catch (Exception e) { TaskDialog.Show("Torbelio — Reinforce", StructureSteps.Failure("Reinforce", e)); return Autodesk.Revit.UI.Result.Failed; }
    }
}

// The sheets, with their window of steps and the PDF; afterwards the first new sheet is shown.
[Transaction(TransactionMode.Manual)]
public sealed class DrawingsCommand : IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uiDoc = data.Application.ActiveUIDocument;
        var doc = uiDoc.Document;
        var progress = Progress.Show("Torbelio — Drawings", "Making the drawings",
                                     data.Application.MainWindowHandle, DrawingSet.Stages(true, true));
        try
        {
            DrawingReport built;
            // Pdf is never blank here, so the PDF is always attempted.
            var folder = StructureSteps.DefaultPdfFolder(doc);
            using (progress)
                built = StructureSteps.Drawings(doc, new DrawingOptions { Pdf = folder }, progress);
            // The made sheet with the lowest number is left on screen.
            var made = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                       .Where(s => built.Sheets.Any(x => x.Number == s.SheetNumber))
                       .OrderBy(s => s.SheetNumber, StringComparer.Ordinal).FirstOrDefault();
            // The numbers are ordered by character, so "S-10" comes before "S-2". When no sheet
            // matches, the active view is left as it is.
            if (made != null) uiDoc.ActiveView = made;
            StructureSteps.ShowReport(doc, "Drawings", built.Sheets.Count + " sheets made",
                string.Join("\n", built.Log) + (built.Pdf != null ? "\n\nPDF: " + built.Pdf : ""),
                string.Join("\n", built.Sheets.Select(s => s.Number + "  " + s.Name).Concat(built.Warnings.Select(w => "• " + w)))
                + "\n\n" + progress.Times());
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Stopped e) { TaskDialog.Show("Torbelio — Drawings", e.Message); return Autodesk.Revit.UI.Result.Cancelled; }
        catch (ArgError e) { TaskDialog.Show("Torbelio — Drawings", e.Message); return Autodesk.Revit.UI.Result.Cancelled; }
        catch (Exception e) { TaskDialog.Show("Torbelio — Drawings", StructureSteps.Failure("Drawings", e)); return Autodesk.Revit.UI.Result.Failed; }
    }
}

// The title block data, edited in its window and stored in the model.
[Transaction(TransactionMode.Manual)]
public sealed class TitleCommand : IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = data.Application.ActiveUIDocument.Document;
        var window = new TitleWindow(TitleStore.Load(doc));
        new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
        // Cancelling returns before any transaction, so the model keeps its stored data.
        if (window.ShowDialog() != true) return Autodesk.Revit.UI.Result.Cancelled;
        // Storing in the model needs an open transaction. The command runs in manual mode, so it
        // opens its own.
        using (var t = new Transaction(doc, "Torbelio: title block")) { t.Start(); TitleStore.Save(doc, window.Info); t.Commit(); }
        return Autodesk.Revit.UI.Result.Succeeded;
    }
}

// The detailing rules, edited in their window and stored in the model.
[Transaction(TransactionMode.Manual)]
public sealed class RulesCommand : IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = data.Application.ActiveUIDocument.Document;
        var window = new RulesWindow(ModelStore.Rules(doc));
        new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
        // As with the title block, nothing is written unless the window is confirmed.
        if (window.ShowDialog() != true) return Autodesk.Revit.UI.Result.Cancelled;
        using (var t = new Transaction(doc, "Torbelio: detailing rules")) { t.Start(); ModelStore.SaveRules(doc, window.Rules); t.Commit(); }
        return Autodesk.Revit.UI.Result.Succeeded;
    }
}
