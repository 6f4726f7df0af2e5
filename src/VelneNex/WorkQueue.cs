using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Autodesk.Revit.UI;

namespace VelneNex;

/// <summary>
/// Work from the network threads, run on Revit's thread: Run queues it and raises the external event, Revit calls
/// Drain when it is free, and Run hands back what the work returned or threw.
/// </summary>
internal sealed class WorkQueue
{
    private readonly Action _raise;
    private readonly ConcurrentQueue<Job> _jobs = new();

    public WorkQueue(Action raise) => _raise = raise;

    public T Run<T>(Func<object, T> work, TimeSpan wait)
    {
        var job = new Job(ctx => work(ctx));
        _jobs.Enqueue(job);
        _raise();
        if (!job.Done.Wait(wait))
        {
            // Given up before Revit took it: it must not run later, when nobody waits for its answer.
            if (job.GiveUp())
                throw new RevitBusy();
            // Revit took it just now; it is running, so its answer is coming.
            job.Done.Wait();
        }
        // The work's exception is rethrown on the caller's thread with its original stack trace.
        if (job.Error is not null)
            ExceptionDispatchInfo.Capture(job.Error).Throw();
        return (T)job.Result!;
    }

    public void Drain(UIApplication app)
    {
        while (_jobs.TryDequeue(out var job))
        {
            // An abandoned job is still dequeued here, but it never runs.
            if (!job.Take())
                continue;
            // Done is set even when the work throws, so Run never waits on a job that has ended.
            try { job.Result = job.Work(app); }
            catch (Exception e) { job.Error = e; }
            finally { job.Done.Set(); }
        }
    }

    private sealed class Job(Func<object, object?> work)
    {
        private const int Waiting = 0, Taken = 1, Abandoned = 2;
        private int _state;

        public readonly Func<object, object?> Work = work;
        public readonly ManualResetEventSlim Done = new();
        public object? Result;
        public Exception? Error;

        /// <summary>
        /// Take and GiveUp race on one compare-exchange from Waiting, so exactly one wins: a job
        /// either runs or is abandoned, never both.
        /// </summary>
        public bool Take() => Interlocked.CompareExchange(ref _state, Taken, Waiting) == Waiting;
        public bool GiveUp() => Interlocked.CompareExchange(ref _state, Abandoned, Waiting) == Waiting;
    }
}
