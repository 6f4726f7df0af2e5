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

// ---- Reinforce ----

internal sealed class StructureRebar
{
    public StructureRebar(Document doc) => throw new NotImplementedException();
    public Progress Progress { get; set; } = null!;
    public RebarReport Run(Detail detail, RebarOptions options) => throw new NotImplementedException();
    public static Detail DetailFor(Document doc) => throw new NotImplementedException();
    public static void Marks(Document doc, Detail detail, Dictionary<string, Element> linked) => throw new NotImplementedException();
    public static (string Stage, double Weight)[] Stages(bool saving) => throw new NotImplementedException();
}

internal sealed class Progress : IDisposable
{
    public static Progress None => throw new NotImplementedException();
    public static Progress Show(string title, string headline, nint owner, (string Stage, double Weight)[] stages) => throw new NotImplementedException();
    public void Begin(string stage, double items, double extra = 0, bool canStop = true) => throw new NotImplementedException();
    public void Item(string text) => throw new NotImplementedException();
    public void Say(string text) => throw new NotImplementedException();
    public string Times() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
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
