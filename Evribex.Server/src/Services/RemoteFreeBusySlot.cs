namespace Evribex.Server.Services;

/// <summary>One busy or tentative slot reported by a remote peer.</summary>
public sealed record RemoteFreeBusySlot(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string Status,
    bool AllDay = false);

/// <summary>Outbound free/busy for one mailbox on a partner peer, including coarse-cache fallback.</summary>
public sealed record RemoteFreeBusyPersonResult(
    string Email,
    string Status,
    IReadOnlyList<RemoteFreeBusySlot> Slots,
    bool FromCache = false,
    string? Error = null);

/// <summary>Batched remote query across all resolved attendees for one peer.</summary>
public sealed record RemoteFreeBusyQueryResult(
    string DomainName,
    string Protocol,
    DateTimeOffset WindowStartUtc,
    DateTimeOffset WindowEndUtc,
    IReadOnlyList<RemoteFreeBusyPersonResult> People,
    bool Degraded = false,
    string? Warning = null);
