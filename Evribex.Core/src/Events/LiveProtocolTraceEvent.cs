namespace Evribex.Core.Events;

/// <summary>
/// One protocol line of a client session, streamed to the live trace view.
/// </summary>
public sealed record LiveProtocolTraceEvent(
    string Protocol,
    string RemoteIp,
    string SessionId,
    string Direction,
    string Line) : ServerEvent;
