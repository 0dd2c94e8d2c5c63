namespace Evribex.Server.Services;

/// <summary>Result of a cutover transition step.</summary>
public sealed record CutoverTransitionResult(
    bool Ok,
    string? ErrorCode,
    string? Message,
    SplitDomainConfig? Config);

/// <summary>Result of probing a transport relay endpoint.</summary>
public sealed record RelayReachabilityResult(
    bool Reachable,
    bool TlsNegotiated,
    string Detail);
