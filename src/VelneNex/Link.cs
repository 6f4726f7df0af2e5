/*
 * Exposes health, model snapshot, query and edit calls, each run on Revit's API thread through the
 * app's queue with a timeout. A change counter and the last seen document title are shared with
 * other threads through Interlocked and volatile access. Health waits only 1.5 s and, when the
 * queue throws RevitBusy, answers from the cached title.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// The Revit half of Torbelio. Work against the model is marshalled onto Revit's API thread through the
/// app's queue, because Revit's API is single-threaded.
/// </summary>
internal sealed class Link
{
    /// <summary>
    /// Timeout for the model, query and edit calls; Health uses its own shorter wait.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly App _app;
    private long _changes;
    private volatile string? _title;

    public Link(App app) => _app = app;

    public event Action<string>? Said;

    public volatile bool Paused;

    internal readonly Reader.Cache Cache = new();

    /// <summary>
    /// Interlocked.Read keeps the 64-bit counter from being read half-written on another thread.
    /// </summary>
    internal long Changes => Interlocked.Read(ref _changes);
    internal string? Title => _title;

    internal void OnDocumentChanged(object? sender, DocumentChangedEventArgs e) => Interlocked.Increment(ref _changes);
    internal void Touch(Document? doc) => _title = doc?.Title;
    /// <summary>
    /// Bumping the counter here makes readers of Changes see the closed document as a change.
    /// </summary>
    internal void Forget() { _title = null; Interlocked.Increment(ref _changes); }

    internal void Say(string line) => Said?.Invoke(line);

    public object Health()
    {
        try
        {
            return _app.Queue.Run(ctx =>
            {
                Document? d = ((UIApplication)ctx).ActiveUIDocument?.Document;
                Touch(d);
                return Describe(d is not null, false, d?.Title, d?.IsFamilyDocument ?? false);
            }, TimeSpan.FromSeconds(1.5));
        }
        catch (RevitBusy)
        {
            // While busy, "open" is inferred from the cached title, and family is reported false
            // because the document cannot be inspected.
            return Describe(_title is not null, true, _title, false);
        }
    }

    private Dictionary<string, object?> Describe(bool open, bool busy, string? title, bool family) => new()
    {
        ["attached"] = true,
        ["open"] = open,
        ["busy"] = busy,
        ["version"] = _app.RevitVersion,
        ["build"] = _app.RevitBuild,
        ["document"] = title,
        ["family"] = family,
    };

    public object Model() => _app.Queue.Run(ctx => Reader.Snapshot((UIApplication)ctx, this), Wait);

    public object Query(QueryRequest q) => _app.Queue.Run(ctx => new QueryRunner((UIApplication)ctx, this).Run(q), Wait);

    public EditReply Edit(EditRequest e) => _app.Queue.Run(ctx => new EditRunner((UIApplication)ctx, this).Run(e), Wait);
}
