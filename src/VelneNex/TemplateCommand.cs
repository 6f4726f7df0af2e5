using System.Windows.Interop;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// The Template button: which Revit template the drawings take their look from, the size of their text, and Torbelio's
/// own template saved as a file to change in Revit and choose.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class TemplateCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = data.Application.ActiveUIDocument.Document;
        var window = new TemplateWindow(doc.Application, TemplateStore.Load(doc), TextSizeStore.Load(doc));
        new WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
        if (window.ShowDialog() != true) return Result.Cancelled;
        using (var t = new Transaction(doc, "Torbelio: template"))
        {
            t.Start();
            TemplateStore.Save(doc, window.TemplatePath);
            TextSizeStore.Save(doc, window.Percent);
            t.Commit();
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// Torbelio's own template: a new project template with the office's drawing standards and its title block in it,
    /// the text at the office's own size, saved where the engineer says. Returns what the standards had to say.
    /// </summary>
    internal static List<string> SaveTemplate(Application app, string path)
    {
        var issues = new List<string>();
        var doc = app.NewProjectTemplateDocument(app.DefaultProjectTemplate);
        try
        {
            using (var t = new Transaction(doc, "Torbelio: the office's standards"))
            {
                t.Start();
                Standards.Ensure(doc, issues, 1.0);
                TitleBlock.Ensure(doc);
                new Styles(doc).ViewportType();
                t.Commit();
            }
            doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
        }
        finally { doc.Close(false); }
        return issues;
    }
}
