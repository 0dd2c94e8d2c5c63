namespace Evribex.Server.Services.PipelineRestore;

/// <summary>Restore source classification.</summary>
public sealed record DataRestoreSource(string Kind, string Location)
{
    /// <summary>No restore source was supplied.</summary>
    public static readonly DataRestoreSource None = new("none", string.Empty);
}
