/*
 * Holds the PST import data shapes: a settings record whose fields are all nullable, an import
 * request whose parameters all have defaults, and a mutable upload session whose Received count
 * moves toward a fixed Size.
 */
using Evribex.Security;
using System;

namespace Evribex.Server.Services;

public sealed record PstImportSettingsDto(long? MaxUploadBytes, long? UserMaxUploadBytes, bool? AllowWebmailImport, bool? ScanWithClamAv, int? MaxParallelJobs, int? JobTimeoutHours, int? MaxMessageMb);

/// <summary>
/// Mode defaults to "folder" and all five content kinds are included by default. UploadId and
/// ServerPath may both be null.
/// </summary>
public sealed record PstImportRequestDto(
    Guid? UploadId = null,
    string? ServerPath = null,
    Guid? TargetPrincipalId = null,
    string? TargetAccount = null,
    string? TargetFolder = null,
    string? Mode = "folder",
    bool IncludeMail = true, bool IncludeCalendar = true, bool IncludeContacts = true, bool IncludeTasks = true, bool IncludeNotes = true);

public sealed class PstUploadSession
{
    public required Guid Id { get; init; }
    public required Guid OwnerId { get; init; }
    public required string FileName { get; init; } = string.Empty;
    public required long Size { get; init; }
    public long Received { get; set; }
    public required bool ForWebmail { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; set; }
    /// <summary>
    /// Uses exact equality, so a zero-Size session counts as complete at once, and a Received value
    /// past Size does not.
    /// </summary>
    public bool Complete => Received == Size;
}
