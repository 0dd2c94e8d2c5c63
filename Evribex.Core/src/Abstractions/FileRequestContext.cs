namespace Evribex.Core.Abstractions;

/// <summary>Who is acting and over which protocol.</summary>
public sealed record FileRequestContext(
    Evribex.Core.Domain.Principal Actor,
    string Protocol = "API",
    string? ClientIp = null,
    IReadOnlyCollection<string>? LockTokens = null);
