using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// Runs an edit request against a live Revit model.
///
/// The rule is all-or-nothing. The whole request goes in ONE transaction group, so if
/// operation 3 of 7 cannot be carried out, Revit takes back what operations 1 and 2
/// did. Nothing in the model is left half-done, and the reply says what was rolled
/// back and why rather than claiming a change that no longer exists.
///
/// A committed group shows up in the Revit Undo list under the action's own name.
/// </summary>
internal sealed class EditRunner
{
  private readonly UIApplication _app;
  private readonly Link _link;

  public EditRunner(UIApplication app, Link link)
  {
    _app = app;
    _link = link;
  }

  public EditReply Run(EditRequest request)
  {
    var clock = Stopwatch.StartNew();
    var reply = new EditReply { DryRun = request.DryRun };

    var uiDoc = _app.ActiveUIDocument
        ?? throw new NoDocument("No model is open in Revit. Open a project, then ask again. Nothing was changed.");
    var doc = uiDoc.Document;

    if (doc.IsReadOnly)
    {
      reply.Problems.Add("This model is open read-only in Revit, so nothing can be changed. Nothing was changed.");
      return reply;
    }
    if (doc.IsFamilyDocument)
    {
      reply.Problems.Add("The file open in Revit is a family, not a project. These operations work on projects. Nothing was changed.");
      return reply;
    }

    var ctx = new OpContext(_app, uiDoc, reply);

    // Model edits share one transaction group. UI operations stay outside it.
    var modelOps = request.Ops.Where(o => !OpCatalog.IsUi(o.Op)).ToList();
    var uiOps = request.Ops.Where(o => OpCatalog.IsUi(o.Op)).ToList();

    if (modelOps.Count > 0)
    {
      var name = UndoName(request, modelOps);
      using var group = new TransactionGroup(doc, name);
      try
      {
        if (group.Start() != TransactionStatus.Started)
          throw new ArgError("Revit would not start a change right now. Nothing was changed.");

        foreach (var op in modelOps)
          RunOne(doc, ctx, op);

        // A dry run carries out every operation, so Revit's own refusals show up, and then takes
        // all of it back.
        if (request.DryRun)
        {
          group.RollBack();
          reply.Log.Add("(dry run — all of this was rolled back; nothing in the model changed)");
        }
        else
        {
          // Assimilate folds the per-operation transactions into one Undo entry with the group's
          // name.
          group.Assimilate();
          reply.Undo = name;
          _link.Say(name);   // the pane lists what the assistant changed, by its name in Undo
        }
        reply.Ok = true;
        reply.Applied = modelOps.Count;
      }
      catch (Exception error)
      {
        // If Start failed there is nothing to roll back.
        if (group.HasStarted()) group.RollBack();
        return Refused(reply, error, clock);
      }
    }
    else
    {
      reply.Ok = true;
    }

    // The model change is already committed here, so a failure on screen only adds a warning.
    if (!request.DryRun)
    {
      try
      {
        foreach (var op in uiOps) UiOps.Run(ctx, op);

        // Ops that did not choose an element themselves leave the things they
        // built selected, which is what the modeller expects to see.
        if (uiOps.Count == 0) ctx.SelectCreated();
        ctx.OpenRequestedView();
        ctx.RunLater();
      }
      catch (Exception error)
      {
        reply.Warnings.Add("Could not show it on screen: " + Message(error));
      }
    }

    reply.Elapsed = Math.Round(clock.Elapsed.TotalSeconds, 2);
    return reply;
  }

  /// <summary>Run one operation in its own transaction, so a failure names the step
  /// that failed.</summary>
  private static void RunOne(Document doc, OpContext ctx, Args op)
  {
    op.Only(OpCatalog.Keys(op.Op));
    var failures = new Failures();

    using var tx = new Transaction(doc, $"{op.Number}. {op.Op}");
    var options = tx.GetFailureHandlingOptions();
    options.SetFailuresPreprocessor(failures);
    // Revit's failure messages are cleared on rollback.
    options.SetClearAfterRollback(true);
    tx.SetFailureHandlingOptions(options);

    if (tx.Start() != TransactionStatus.Started)
      throw op.Fail("Revit would not start this change — is a command or an edit mode open in Revit?");

    ctx.Begin(op);
    try
    {
      ModelOps.Run(ctx, op);
    }
    catch (Exception error) when (error is not ArgError && error is not NeedsConfirm)
    {
      // A family without that type, a bad rule — anything Revit said no to.
      throw op.Fail(Message(error));
    }

    var committed = tx.Commit();
    // Warnings are reported whether or not the commit went through.
    foreach (var warning in failures.Warnings)
      ctx.Reply.Warnings.Add($"op {op.Number} ({op.Op}): {warning}");

    if (committed != TransactionStatus.Committed)
      throw op.Fail("Revit refused it: " + (failures.Errors.Count > 0
                                            ? string.Join(" / ", failures.Errors)
                                            : $"the change was rolled back ({committed})."));
  }

  /// <summary>Everything was taken back. Say so plainly, with the reason.</summary>
  private static EditReply Refused(EditReply reply, Exception error, Stopwatch clock)
  {
    reply.Ok = false;
    reply.Applied = 0;
    // Logged steps move to RolledBack, since the model no longer holds them.
    reply.RolledBack.AddRange(reply.Log);
    reply.Log.Clear();
    reply.Created.Clear();
    reply.Modified = 0;
    reply.Deleted = 0;

    if (error is NeedsConfirm confirm)
      reply.Confirm = confirm.Message;
    else
      reply.Problems.Add(Message(error) + " Nothing was changed.");

    reply.Elapsed = Math.Round(clock.Elapsed.TotalSeconds, 2);
    return reply;
  }

  internal static string Message(Exception error) => error switch
  {
    ArgError or NeedsConfirm => error.Message,
    _ => "Revit: " + (error.Message?.Trim() is { Length: > 0 } m ? m : error.GetType().Name),
  };

  private static string UndoName(EditRequest request, List<Args> ops)
  {
    var name = (request.Label ?? "").Replace('\n', ' ').Trim();
    if (name.Length == 0) name = string.Join(", ", ops.Select(o => o.Op).Distinct());
    // A label longer than 60 keeps its first 57 characters plus an ellipsis; the "Torbelio: "
    // prefix comes after that cut.
    if (name.Length > 60) name = name[..57] + "…";
    return $"Torbelio: {name}";
  }
}
