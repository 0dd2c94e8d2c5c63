using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>Result of <see cref="IBearerTokenValidator.ValidateAsync"/>.</summary>
public sealed record BearerTokenResult(
    bool Succeeded,
    Principal? Principal = null,
    string? AuthenticatedVia = null,
    string? Error = null,
    string? RequiredScope = null);
