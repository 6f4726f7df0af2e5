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

// ---- Drawings ----

internal static class Standards
{
    public static void Import(Document doc, string template, List<string> issues) => throw new NotImplementedException();
    public static Set Ensure(Document doc, List<string> issues, double scale) => throw new NotImplementedException();

    public sealed class Set
    {
        public ElementId Text(double size, bool bold) => throw new NotImplementedException();
        public ElementId Dimension => throw new NotImplementedException();
        public ElementId FramingPlan => throw new NotImplementedException();
        public ElementId SlabPlan => throw new NotImplementedException();
    }
}

internal static class TitleBlock
{
    public static List<(double, double, double, double)> KeepOut => throw new NotImplementedException();
    public static ElementId Ensure(Document doc) => throw new NotImplementedException();
    public static void Fill(Document doc, ViewSheet sheet, XYZ origin, TitleInfo info, SheetFacts facts, Styles styles) => throw new NotImplementedException();
    public static string Number(TitleInfo info, SheetFacts facts) => throw new NotImplementedException();
}

internal static class PlanDrawing
{
    public static (double X0, double Y0, double X1, double Y1) Extent(Document doc, Detail detail) => throw new NotImplementedException();
    public static ViewPlan Plan(Document doc, Level level, string name, (double X0, double Y0, double X1, double Y1) extent, ElementId template, Func<double, bool, ElementId> text) => throw new NotImplementedException();
    public static void Dimensions(Document doc, View view, Detail detail, ElementId dimensionType) => throw new NotImplementedException();
    public static void ColumnMarks(Document doc, View view, Detail detail, double elevation, Styles styles, Func<double, bool, ElementId> text) => throw new NotImplementedException();
    public static void BeamMarks(Document doc, View view, Detail detail, double top, Styles styles, Func<double, bool, ElementId> text) => throw new NotImplementedException();
    public static void SlabMarks(Document doc, View view, SlabMesh mesh, Styles styles, Func<double, bool, ElementId> text) => throw new NotImplementedException();
    public static void SlabExtras(Document doc, View view, IEnumerable<SlabExtra> extras, Styles styles, Func<double, bool, ElementId> text) => throw new NotImplementedException();
    public static void Title(Document doc, View view, string name, Styles styles, Standards.Set std, Detail detail) => throw new NotImplementedException();
    public static List<(bool Head, string[] Cells)> SlabNotes(IEnumerable<SlabMesh> meshes, List<SlabExtra> extras) => throw new NotImplementedException();
}

internal static class TemplateStore
{
    public static string? Load(Document doc) => throw new NotImplementedException();
}

internal static class TextSizeStore
{
    public static int Load(Document doc) => throw new NotImplementedException();
}
