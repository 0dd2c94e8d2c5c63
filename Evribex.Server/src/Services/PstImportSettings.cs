/*
 * Server-wide PST import limits with defaults, fixed once built because every property uses init.
 */
using Evribex.Security;

namespace Evribex.Server.Services;

public sealed record PstImportSettings
{
    /// <summary>
    /// This default is 50 GiB (50 × 1,073,741,824 bytes); the per-user default below is 10 GiB.
    /// </summary>
    public long MaxUploadBytes { get; init; } = 53_687_091_200L;

    public long UserMaxUploadBytes { get; init; } = 10_737_418_240L;

    public bool AllowWebmailImport { get; init; } = true;

    public bool ScanWithClamAv { get; init; } = true;

    public int MaxParallelJobs { get; init; } = 2;

    public int JobTimeoutHours { get; init; } = 48;

    public int MaxMessageMb { get; init; } = 150;

    /// <summary>
    /// This default is 200 GiB.
    /// </summary>
    public long MaxTotalOpenUploadBytes { get; init; } = 214_748_364_800L;
}
