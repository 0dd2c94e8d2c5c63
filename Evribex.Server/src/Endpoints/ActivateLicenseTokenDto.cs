/*
 * Carries the single token string that a license activation request submits.
 */
namespace Evribex.Server.Endpoints;

public sealed record ActivateLicenseTokenDto(string Token);
