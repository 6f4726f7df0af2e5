using System.Collections.Generic;

namespace VelneNex
{
    /// <summary>
    /// A refusal: a stable error code in <c>Error</c> and a message.
    /// </summary>
    public sealed class Refusal
    {
        /// <summary>
        /// These strings are the stable codes placed in Error, so changing any value changes what
        /// every receiver of a refusal sees.
        /// </summary>
        public const string Origin = "origin";
        public const string PairingCode = "pairing-code";
        public const string Body = "body";
        public const string NotFound = "not-found";
        public const string Paused = "paused";
        public const string Busy = "busy";
        public const string NoRevit = "no-revit";
        public const string Failed = "failed";

        public string Error;   // the stable code
        public string Message; // the message text

        public Refusal(string error, string message) { Error = error; Message = message; }
    }

    /// <summary>The edit's answer. Deleted and Modified are separate counts.</summary>
    public sealed class EditReply
    {
        public bool Ok, DryRun;
        public int Applied, Modified, Deleted;
        /// <summary>
        /// The lists start empty rather than null, so a reply with nothing to report can be read
        /// without null checks.
        /// </summary>
        public List<string> Log = new List<string>();
        public List<long> Created = new List<long>();
        public List<string> Warnings = new List<string>();
        public List<string> Problems = new List<string>();  // per-element notes
        public double Elapsed;
        public string Confirm, Undo;
        // The rolled-back attempts, empty on an edit that landed clean.
        public List<string> RolledBack = new List<string>();
    }

    /// <summary>A read-only query's answer. <c>Truncated</c> says that not every row fit.</summary>
    public sealed class QueryReply
    {
        /// <summary>
        /// As in EditReply, the lists start empty rather than null.
        /// </summary>
        public List<string> Columns = new List<string>();
        public List<List<object>> Rows = new List<List<object>>();
        public List<string> Notes = new List<string>();
        public int Count;
        public bool Truncated;
    }
}
