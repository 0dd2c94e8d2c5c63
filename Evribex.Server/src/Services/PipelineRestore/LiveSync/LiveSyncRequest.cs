namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>
/// Input to a catch-up sync run against the live source.
/// </summary>
public sealed class LiveSyncRequest
{
    public string Source { get; set; } = string.Empty;
    public string Scope { get; set; } = "all";
    public string? Passphrase { get; set; }
    public string? Since { get; set; }
    /// <summary>
    /// Defaults to true, so a run changes nothing unless the caller explicitly turns this off.
    /// </summary>
    public bool DryRun { get; set; } = true;
    /// <summary>Ignore the resume intent; recompute the delta and table diff from scratch.</summary>
    public bool FullDiff { get; set; }
    /// <summary>Diagnostic escape hatch: proceed with an unsigned delta, loudly.</summary>
    public bool AllowUnsigned { get; set; }
}
