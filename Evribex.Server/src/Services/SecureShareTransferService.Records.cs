using System.Collections.Concurrent;
using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>
/// One entry per recipient of a transfer. Counters start at zero and timestamps and IPs at null
/// until that recipient acts.
/// </summary>
public sealed class SecureShareRecipientGrant
{
    public required string RecipientEmail { get; set; }
    public required string Token { get; set; }
    public required string ShareUrl { get; set; }
    public DateTimeOffset? FirstOpenedAtUtc { get; set; }
    public string? FirstOpenedIp { get; set; }
    public DateTimeOffset? LastOpenedAtUtc { get; set; }
    public string? LastOpenedIp { get; set; }
    public int OpenCount { get; set; }
    public DateTimeOffset? FirstDownloadedAtUtc { get; set; }
    public string? FirstDownloadedIp { get; set; }
    public DateTimeOffset? LastDownloadedAtUtc { get; set; }
    public string? LastDownloadedIp { get; set; }
    public int DownloadCount { get; set; }
    public int UploadCount { get; set; }
    /// <summary>Total bytes successfully stored from this recipient's encrypted uploads.</summary>
    public long UploadedBytesTotal { get; set; }
    public DateTimeOffset? LastUploadedAtUtc { get; set; }
    public string? LastUploadedIp { get; set; }
    public int FailedPasswordAttempts { get; set; }
    public DateTimeOffset? LockedUntilUtc { get; set; }
    /// <summary>
    /// This revokes only this recipient. The transfer-level IsRevoked flag on
    /// SecureShareTransferRecord is stored separately.
    /// </summary>
    public bool IsRevoked { get; set; }
}

/// <summary>Transfer record with per-recipient progress.</summary>
public sealed class SecureShareTransferRecord
{
    public required string Id { get; set; }
    public required Guid OwnerPrincipalId { get; set; }
    public required Guid TenantId { get; set; }
    public required string OwnerEmail { get; set; }
    /// <summary>Owner's display name (when set) for share pages and emails.</summary>
    public required string OwnerDisplayName { get; set; }
    /// <summary>empty | single | per_recipient</summary>
    public required string Mode { get; set; }
    public required string Subject { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so a transfer without a message needs no null check.
    /// </summary>
    public string MessageText { get; set; } = string.Empty;
    public required string PasswordSaltHex { get; set; }
    public required string PasswordHashHex { get; set; }
    /// <summary>Copy shown in share notifications (empty when the owner entered their own password).</summary>
    public required string GeneratedPasswordHint { get; set; }
    public required string EncryptionKeyHex { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// The size limits are in megabytes, while UploadedBytesTotal counts bytes, so comparing them
    /// needs a unit conversion.
    /// </summary>
    public int MaxDownloadsPerRecipient { get; set; }
    public int MaxTotalSizeMb { get; set; }
    public int MaxSingleFileSizeMb { get; set; }
    public bool IsRevoked { get; set; }
    /// <summary>Set when the expiry reminder email was queued (once per transfer).</summary>
    public DateTimeOffset? ExpiryReminderSentUtc { get; set; }
    /// <summary>ISO 639-1 (e.g. <c>sv</c>) for server-rendered pages and outbound email.</summary>
    public string? UiLanguage { get; set; }
    /// <summary>First captured <c>Accept-Language</c>; fallback only after explicit language wins.</summary>
    public string? CreatorAcceptLanguage { get; set; }
    public bool LanguageCaptured { get; set; }
    /// <summary>
    /// Notifications default to on, so a record built or deserialized without these properties
    /// still sends all three.
    /// </summary>
    public bool NotifyOnOpen { get; set; } = true;
    public bool NotifyOnDownload { get; set; } = true;
    public bool NotifyOnUpload { get; set; } = true;
    /// <summary>
    /// These lists start empty rather than null when not supplied.
    /// </summary>
    public List<SecureShareStoredFileMeta> Files { get; set; } = new();
    public List<SecureShareRecipientGrant> Recipients { get; set; } = new();
    public List<SecureShareAuditEntry> AuditLog { get; set; } = new();
}
