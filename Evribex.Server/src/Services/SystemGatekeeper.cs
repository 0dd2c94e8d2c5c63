using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>
/// The security modes a gatekeeper mutation token can carry. Every mode above
/// <see cref="Normal"/> asks for a TOTP unlock before the mutation is allowed.
/// </summary>
public static class NxchSecurityModes
{
    public const string Normal = "normal";
    public const string Elevated = "elevated";
    public const string Lockdown = "lockdown";

    /// <summary>
    /// The canonical mode: matching ignores case and surrounding whitespace; blank input is
    /// <see cref="Normal"/>, and text that names no mode is <see cref="Lockdown"/>, the strictest.
    /// </summary>
    public static string Normalize(string? mode)
    {
        var m = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return m switch
        {
            "" or Normal => Normal,
            Elevated => Elevated,
            _ => Lockdown,
        };
    }
}

/// <summary>What a verified gatekeeper mutation token grants: who, which mutation on which target, in which mode.</summary>
public sealed record GatekeeperMutationClaims(
    string UserId,
    string? MutationType,
    string? TargetId,
    string? Mode,
    string? ServerInstanceId,
    string? BcpBypassToken,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Checks the signed mutation tokens the gatekeeper verify route is asked about. A token is the
/// JSON of <see cref="GatekeeperMutationClaims"/> signed through <see cref="ServerSecretKeyring"/>
/// under its own purpose, so only this server can have issued it.
/// </summary>
public static class SystemGatekeeper
{
    private const string MutationTokenPurpose = "gatekeeper-mutation";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The token's claims, or null with <paramref name="failReason"/> "invalid_token" (malformed,
    /// altered or signed by another key) or "expired".
    /// </summary>
    public static GatekeeperMutationClaims? TryVerifyMutationToken(ServerSecretKeyring keyring, string token, out string? failReason)
    {
        // The keyring loads its master once; after that a verification completes synchronously.
        var payload = keyring.VerifyAsync(MutationTokenPurpose, token).GetAwaiter().GetResult();
        GatekeeperMutationClaims? claims = null;
        if (payload is not null)
        {
            try { claims = JsonSerializer.Deserialize<GatekeeperMutationClaims>(payload, Json); }
            catch (JsonException) { }
        }
        if (claims is null || string.IsNullOrWhiteSpace(claims.UserId))
        {
            failReason = "invalid_token";
            return null;
        }
        if (claims.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            failReason = "expired";
            return null;
        }
        failReason = null;
        return claims;
    }

    /// <summary>Whether a mutation in <paramref name="mode"/> needs a TOTP unlock: every mode but normal.</summary>
    public static bool NeedsTotpUnlock(string? mode) =>
        NxchSecurityModes.Normalize(mode) != NxchSecurityModes.Normal;
}
