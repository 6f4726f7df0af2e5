namespace VelneNex;

/// <summary>No project is open in Revit: the link can answer nothing about a model.</summary>
public sealed class NoDocument : Exception
{
    public NoDocument(string message) : base(message) { }
}

/// <summary>Revit did not take the work within the wait: it is in a command, a dialog or an edit mode.</summary>
public sealed class RevitBusy : Exception
{
    public RevitBusy(string message = "Revit is busy — a command, a dialog or an edit mode is open. Finish it in Revit, then ask again.") : base(message) { }
}

/// <summary>The engineer pressed Stop: the work is given up and what it did is rolled back.</summary>
public sealed class Stopped : Exception
{
    public Stopped(string message = "Stopped — nothing was changed.") : base(message) { }
}
