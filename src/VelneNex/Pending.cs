using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torbelio.Structure.Detailing;

namespace VelneNex;

// Declarations of the classes still to be written, so that the add-in builds whole in the meantime.
// Each entry goes when its class is written.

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
