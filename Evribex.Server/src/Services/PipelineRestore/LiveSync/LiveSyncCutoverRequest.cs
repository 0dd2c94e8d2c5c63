namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>
/// Input to the final sync at cutover, gated on the operator asserting the source is frozen.
/// </summary>
public sealed class LiveSyncCutoverRequest
{
    /// <summary>
    /// Scope and passphrase mirror the sync request so the final pass reads the same tables and
    /// keys.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    public string Scope { get; set; } = "all";
    public string? Passphrase { get; set; }
    /// <summary>Operator assertion: the live source is now read-only and fully drained -- no mail in
    /// flight, no import running, no receiving listener admitting. Without it <c>--final</c> refuses: a final
    /// sync of a source still changing silently loses everything that changed after the snapshot.</summary>
    public bool SourceFrozen { get; set; }
    /// <summary>Optional claim of when the source was frozen; echoed into the state file for ceremony records.</summary>
    public DateTimeOffset? FrozenAtUtc { get; set; }
    /// <summary>Diagnostic escape: allow cutover against an unsigned version.</summary>
    public bool AllowUnsigned { get; set; }
}
