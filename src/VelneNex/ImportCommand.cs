using System;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torbelio.Structure;

namespace VelneNex;

/// <summary>
/// The import itself. It never runs unasked: this command opens a window, and the work
/// only happens in that window.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ImportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uidoc = data.Application.ActiveUIDocument;
        if (uidoc == null || uidoc.Document.IsFamilyDocument)
        {
            TaskDialog.Show("Torbelio", "Open a project first: the building from ETABS is drawn into the project that is open.");
            return Result.Cancelled;
        }

        var window = new ImportWindow(uidoc.Document);
        new WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
        window.ShowDialog();
        if (window.Made.Count > 0 && window.Made.Count <= 5000)   // give the user something to grab
        {
            try
            {
                uidoc.Selection.SetElementIds(window.Made.Where(id => uidoc.Document.GetElement(id) != null).ToList());
            }
            catch { }
        }
        return Result.Succeeded;
    }
}

/// <summary>The command needs an open project, not a family document.</summary>
public sealed class ProjectOpen : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication app, CategorySet selected)
        => app.ActiveUIDocument != null && !app.ActiveUIDocument.Document.IsFamilyDocument;
}
