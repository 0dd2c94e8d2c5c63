namespace Evribex.Core.Events;

/// <summary>A failed sign-in on a protocol listener, with the reason the client was shown.</summary>
public sealed record ServerAuthFailureEvent(
    string Protocol,
    string RemoteIp,
    string? UserName,
    string? Reason) : ServerEvent;

/// <summary>A successful sign-in on a protocol listener.</summary>
public sealed record ServerAuthSuccessEvent(
    string Protocol,
    string RemoteIp,
    Guid PrincipalId,
    string UserName) : ServerEvent;
