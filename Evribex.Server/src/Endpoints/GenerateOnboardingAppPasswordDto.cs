using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for generating an onboarding app password.
/// </summary>
/// <param name="ClientId">App-password client id.</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Scopes">Scopes to grant.</param>
/// <param name="AllowedCidrs">Optional IP/CIDR allowlist.</param>
/// <param name="ExpiresInDays">Optional TTL in days.</param>
/// <param name="StepUpToken">Optional step-up token.</param>
public sealed record GenerateOnboardingAppPasswordDto(
    string? ClientId,
    string? Label,
    IReadOnlyList<string>? Scopes,
    string[]? AllowedCidrs,
    int? ExpiresInDays,
    string? StepUpToken);
