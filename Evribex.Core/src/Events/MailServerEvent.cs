namespace Evribex.Core.Events;

/// <summary>
/// Lifecycle event surfaced on the live status page. Categories use the
/// short strings the UI expects so the frontend can paint severity chips
/// without mapping enums.
/// </summary>
public sealed record MailServerEvent(
    DateTimeOffset TimestampUtc,
    string Category,
    string Message,
    Guid? TenantId = null) : ServerEvent(TimestampUtc);
