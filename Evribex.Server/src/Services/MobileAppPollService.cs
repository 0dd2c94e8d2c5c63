/*
 * Data shapes for mobile devices that poll for notifications: a stored device record with
 * per-principal bindings that carry bound and expiry times, a notification event with a numeric
 * sequence value, and request records for registering a device and acknowledging an action on a
 * message. They are mutable property bags whose defaults keep most string fields non-null even
 * when never set.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace Evribex.Server.Services;

public sealed class MobileAppDeviceEntry
{
    public string DeviceId { get; set; } = string.Empty;
    public string Platform { get; set; } = "android";
    public string Provider { get; set; } = "poll";
    public string AppId { get; set; } = "com.garnonia.evribex";
    public string AppVersion { get; set; } = "1.3.0";
    public string DeviceName { get; set; } = string.Empty;
    public string PollSecretSha256Hex { get; set; } = string.Empty;
    public string? PushTokenProtected { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so entries can be added without a null check.
    /// </summary>
    public List<Guid> BoundPrincipalIds { get; set; } = new();
    public List<MobileAppDeviceBinding> Bindings { get; set; } = new();
    /// <summary>
    /// Both timestamps default to the instance's creation time in UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class MobileAppDeviceBinding
{
    public Guid PrincipalId { get; set; }
    public string SessionHash { get; set; }
    public DateTimeOffset BoundAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class MobileAppPushEvent
{
    public long Seq { get; set; }
    public Guid PrincipalId { get; set; }
    /// <summary>
    /// With these defaults, an event that sets only principal and text reads as a mail notification
    /// pointing to the mail path.
    /// </summary>
    public string Kind { get; set; } = "mail";
    public Guid? MailboxId { get; set; }
    public Guid? MessageId { get; set; }
    public string AccountEmail { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Url { get; set; } = "/mail/";
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Token and ExistingPollToken are nullable, so a registration can omit either or both.
/// </summary>
public sealed record MobileDeviceRegisterRequestDto(
    string DeviceId,
    string Platform,
    string Provider,
    string? Token,
    string AppId,
    string AppVersion,
    string DeviceName,
    string? ExistingPollToken);

public sealed record MobilePushAckActionDto(
    Guid PrincipalId,
    Guid MessageId,
    string Action);
