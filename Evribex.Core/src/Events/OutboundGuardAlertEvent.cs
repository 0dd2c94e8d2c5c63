namespace Evribex.Core.Events;

/// <summary>
/// Alert raised by the outbound guard for a scope, carrying its lock
/// state, the current count and the limit.
/// </summary>
public sealed record OutboundGuardAlertEvent(
    string ScopeKey,
    bool IsLocked,
    long CurrentCount,
    long LimitCount,
    string Reason) : ServerEvent;
