using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

// What each operation in the engineer's edit can see and do. The prompt (TemplateCatalog/Prompts)
// describes every capability; a class lives here only when an operation can actually run with it —
// an operation that would stop halfway across is proposed too late to be any use.
internal sealed class OpContext
{
    public readonly UIApplication App;
    public readonly UIDocument Ui;
    public readonly Document Doc;
    public readonly EditReply Reply;
    public readonly Finder Find;

    // what each operation made, by its number in the script — `@Name` in a later operation means those.
    public readonly Dictionary<int, List<ElementId>> Made = new();
    public Args Op { get; private set; } = null!;

    /// <summary>
    /// Only the last view passed to OpenAfter is opened.
    /// </summary>
    private View? _open;      // a new sheet/view to open in Revit itself once the job returns
    private string? _aside;   // what the log should say about leaving part of the selection alone
    private readonly List<Action> _later = new(); // stir the sketches edit mode strands — run them once the job is done

    public OpContext(UIApplication app, UIDocument ui, EditReply reply)
    {
        App = app;
        Ui = ui;
        Doc = ui.Document;
        Reply = reply;
        Find = new Finder(Doc, Ui, Made);
    }

    public void Begin(Args op)
    {
        Op = op;
        // A fresh list per operation, so reusing a number drops what the earlier one made. The
        // note from the last operation is cleared too.
        Made[op.Number] = new List<ElementId>();
        _aside = null;
    }

    /// <summary>
    /// Returned, not thrown, so callers write `throw Fail(...)` and the compiler sees the exit.
    /// </summary>
    public Exception Fail(string message) => Op.Fail(message);

    public List<Element> Select(string key = "select") => Find.Find(Op.Selector(key, true), Fail, true);

    // What an operation may change: an element inside a model group can change only in Revit's
    // Edit Group mode, so those would fail on their own — keep them out and say so. Naming or
    // moving them anyway would mean editing places the caller never saw.
    public List<Element> Editable(List<Element> elements)
    {
        var blocked = elements.Where(e => e.GroupId != ElementId.InvalidElementId).ToList();
        if (blocked.Count == 0) return elements;
        var groups = blocked.Select(e => e.GroupId).Distinct().Count();
        // When nothing is left to change, that is an error, not an empty success.
        if (blocked.Count == elements.Count)
            throw Fail("all " + What(blocked) + " are inside model groups (" + groups
                + " group" + (groups == 1 ? "" : "s") + "), and Revit lets a group "
                + "member change only in Edit Group mode, in Revit itself. Tell the engineer exactly that. "
                + "Do NOT change the groups or any other elements instead.");
        // The note rides on the next Log line only.
        _aside = blocked.Count + " left out: they are inside model groups, which Revit only lets change in Edit Group mode";
        return elements.Where(e => e.GroupId == ElementId.InvalidElementId).ToList();
    }

    public void Log(string line)
    {
        // For example, "3. move: 4 walls — 2 left out: ..."
        Reply.Log.Add(Op.Number + ". " + Op.Op + ": " + line + (_aside != null ? " — " + _aside : ""));
        _aside = null;
    }
    public void Created(Element e) => Created(e.Id);
    public void Created(ElementId id)
    {
        // Needs Begin first: without it Made has no entry for this number and the lookup throws.
        Made[Op.Number].Add(id);
        Reply.Created.Add(id.Value);
    }
    public void Changed(int count) => Reply.Modified += count;

    // the level an operation acts on: "at" names it, otherwise the one the engineer is looking at
    // (or the lowest, for a 3D view) — the engineer's level is never changed behind their back
    public Level Level(string key, bool required = false)
    {
        var name = Op.Str(key, required, true);
        return name != null ? Find.Level(name, Fail) : Find.DefaultLevel(Fail);
    }

    // a sheet or view the model now has, to open in Revit once the job has returned
    public void OpenAfter(View view) => _open = view;

    // a sketch drawn on a level's plane — Revit leaves walls, traces and the like stranded in an
    // inactive edit mode, so each hands its hook here and RunLater runs them once the job is done
    public void Later(Action action) => _later.Add(action);

    public void RunLater()
    {
        foreach (var action in _later)
            try { action(); } catch (Exception ex) { Reply.Warnings.Add(EditRunner.Message(ex)); }
        // Cleared so a second call does not run the hooks again.
        _later.Clear();
    }

    // opening happens last, once the edit is done
    public void OpenRequestedView()
    {
        if (_open == null) return;
        Ui.ActiveView = _open;
        Reply.Log.Add("opened «" + _open.Name + "» in Revit");
    }

    // leave the result selected in Revit: an engineer reviewing the edit sees what it made at a
    // glance, and a first edit in a fresh model lands on something real — skipped when there are
    // too many of them to select comfortably
    public void SelectCreated()
    {
        // Elements that no longer resolve, such as ones a later operation deleted, are dropped.
        var ids = Reply.Created.Select(i => new ElementId(i)).Where(id => Doc.GetElement(id) != null).ToList();
        if (ids.Count == 0 || ids.Count > 5000) return;
        Ui.Selection.SetElementIds(ids);
    }

    public static string What(ICollection<Element> elements)
    {
        var categories = elements.Select(e => e.Category?.Name ?? (e is ElementType ? "types" : "elements")).Distinct().ToList();
        // Three walls read "3 Walls"; a mix reads "5 elements (Walls, Doors)", naming at most four
        // categories.
        return elements.Count + " " + (categories.Count == 1 ? categories[0] : "elements (" + string.Join(", ", categories.Take(4)) + ")");
    }
}
