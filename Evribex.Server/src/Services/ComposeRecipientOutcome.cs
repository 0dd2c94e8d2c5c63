namespace Evribex.Server.Services;

/// <summary>
/// One recipient's outcome for a compose send. Kinds: <c>local</c>, <c>external</c>
/// (<see cref="Response"/> carries the response text), <c>rejected</c>, <c>failed</c>.
/// </summary>
public sealed record ComposeRecipientOutcome(string Kind, string? Response = null)
{
    /// <summary>
    /// Kind holds one of these four strings; the record compares them by string value, so spelling
    /// must match exactly.
    /// </summary>
    public const string Local = "local";
    public const string External = "external";
    public const string Rejected = "rejected";
    /// <summary>
    /// A failed outcome can be retried, unlike rejected.
    /// </summary>
    public const string Failed = "failed";
}
