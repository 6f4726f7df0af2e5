namespace VelneNex;

// A destructive operation (a deletion) past its cap, which needs the engineer's confirmation
// before it goes ahead.
internal sealed class NeedsConfirm : Exception
{
    /// <summary>
    /// Carries only the message; nothing else travels with the exception.
    /// </summary>
    public NeedsConfirm(string message) : base(message) { }
}
