/*
 * Carries the options of one mailbox restore as settable, nullable properties; nothing here
 * validates or combines them.
 */
namespace Evribex.Server.Services.Protect;

/// <summary>A request to restore mail into a mailbox.</summary>
public sealed class MailboxRestoreRequest
{
    public string? Source { get; set; }

    public string? PointId { get; set; }

    public DateTimeOffset? AsOfUtc { get; set; }

    public string? Account { get; set; }

    public Guid? PrincipalId { get; set; }

    public string? Folder { get; set; }

    /// <summary>
    /// Null and an empty list are distinct values here; how each is read is left to the code that
    /// consumes the request.
    /// </summary>
    public List<string>? ItemIds { get; set; }

    public List<RestoreItemKind>? Kinds { get; set; }

    public string? Q { get; set; }

    public string? Target { get; set; }

    public string? TargetAccount { get; set; }

    public string? TargetFolder { get; set; }

    public string? BackupPassphrase { get; set; }
}
