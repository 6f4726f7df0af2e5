using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// What the add-in does with its own user interface: select elements and show them, and switch a view.
/// </summary>
internal static class UiOps
{
    public static void Run(OpContext c, Args a)
    {
        a.Only(OpCatalog.Keys(a.Op));
        c.Begin(a);

        switch (a.Op)
        {
            // -------------------------------------------------------------- show selections

            // select ids|*, and zoom to / isolate what is in the active view. Isolate is temporary.
            case "show":
                {
                    var els = c.Select("select");
                    var ids = els.Select(e => e.Id).ToList();
                    c.Ui.Selection.SetElementIds(ids);

                    var view = c.Find.ActiveView;
                    var visible = new HashSet<ElementId>(new FilteredElementCollector(c.Doc, view.Id)
                        .WhereElementIsNotElementType().ToElementIds());
                    var inView = ids.Where(visible.Contains).ToList();
                    if (a.Bool("isolate", false) && inView.Count > 0)
                        using (var t = new Transaction(c.Doc, "Torbelio: isolate")) { t.Start(); view.IsolateElementsTemporary(inView); t.Commit(); }
                    if (a.Bool("zoom", true) && inView.Count > 0) c.Ui.ShowElements(inView);

                    c.Log(OpContext.What(els) + " selected in Revit"
                        + (inView.Count < ids.Count ? " (" + (ids.Count - inView.Count) + " are not visible in «" + view.Name + "»)" : "")
                        + (a.Bool("isolate", false) && inView.Count > 0 ? ", isolated temporarily" : ""));
                    return;
                }

            // -------------------------------------------------------------- switch views

            // open "View Name" | id. Opens it as the active view.
            case "open":
                c.OpenAfter(c.Find.View(a.Str("view", true, true), c.Fail));
                return;
        }
    }
}
