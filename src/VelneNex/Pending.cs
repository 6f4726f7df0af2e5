using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torbelio.Structure.Detailing;

namespace VelneNex;

// Declarations of the classes still to be written, so that the add-in builds whole in the meantime.
// Each entry goes when its class is written.

// ---- ETABS → Revit ----

public sealed class ImportWindow : System.Windows.Window
{
    public ImportWindow(Document doc) => throw new NotImplementedException();
    public List<ElementId> Made => throw new NotImplementedException();
}

internal static class FamilyLoader
{
    public static (string File, string Family)? Source(Autodesk.Revit.ApplicationServices.Application app, BuiltInCategory category) => throw new NotImplementedException();
    public static Family Load(Document doc, BuiltInCategory category, List<string> log) => throw new NotImplementedException();
}

// ---- The title block and the template, on the ribbon ----

public sealed class TitleWindow : System.Windows.Window
{
    public TitleWindow(TitleInfo info) => throw new NotImplementedException();
    public TitleInfo Info => throw new NotImplementedException();
}

[Transaction(TransactionMode.Manual)]
public sealed class TemplateCommand : IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => throw new NotImplementedException();
}
