using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// Browser-safe access tokens for the delivery widget.
/// The raw "nxwt_" string is itself an API credential for the bound key,
/// scoped to delivery.read, limited to one send or batch, carrying allowed
/// origins and a hard expiry. Signed under its own purpose
/// (delivery-widget-token), and revoked when the key is revoked, loses the
/// delivery.read scope, or has no unexpired app password left.
/// </summary>
public sealed class DeliveryWidgetTokenService
{
    private readonly ServerSecretKeyring keyring;
    private readonly ApiKeyScopeService scopes;
    private readonly IMailStore store;

    public const string Prefix = "nxwt_";
    private const string Purpose = "delivery-widget-token";
    public const int MaxOrigins = 10;
    public const string ErrorExpired = "WIDGET_TOKEN_EXPIRED";
    public const string ErrorInvalid = "INVALID_WIDGET_TOKEN";
    public const string ErrorRevoked = "WIDGET_TOKEN_REVOKED";

    public DeliveryWidgetTokenService(ServerSecretKeyring keyring, ApiKeyScopeService scopes, IMailStore store)
    {
        this.keyring = keyring;
        this.scopes = scopes;
        this.store = store;
    }

    private sealed record Payload(
        int v, Guid k, Guid t, Guid? o, Guid? a, Guid? s, string? b, bool r, string[] g, long e, string n);

    /// <summary>Sign a widget token for one send or one batch.</summary>
    public async Task<string> IssueAsync(
        Guid keyId,
        DeliveryAccessFilter filter,
        Guid? sendId,
        string? batchId,
        bool includeRecipients,
        IReadOnlyList<string> origins,
        DateTimeOffset expiresAtUtc,
        CancellationToken ct)
    {
        if (filter.TenantId is not { } tenant)
            throw new ArgumentException("Widget tokens need a tenant-bound filter.", nameof(filter));
        // Exactly one target is required: a null sendId must come with a non-empty batchId, and a
        // sendId must come with no batchId.
        if ((sendId is null) == string.IsNullOrEmpty(batchId))
            throw new ArgumentException("Exactly one of sendId or batchId.");
        // The five seconds of slack let a caller ask for exactly MaxLifetime, computed a moment
        // before this check runs.
        if (expiresAtUtc > DateTimeOffset.UtcNow.Add(MaxLifetime).AddSeconds(5))
            throw new ArgumentOutOfRangeException(nameof(expiresAtUtc));

        var payload = new Payload(
            1,
            keyId,
            tenant,
            filter.OwnerPrincipalId,
            filter.ApiKeyId,
            sendId,
            sendId is null ? batchId : null,
            includeRecipients && sendId is not null,
            [.. origins],
            expiresAtUtc.ToUnixTimeSeconds(),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)));
        var signed = await keyring.SignAsync(
            Purpose,
            JsonSerializer.SerializeToUtf8Bytes(payload),
            ct).ConfigureAwait(false);
        return Prefix + signed;
    }

    /// <summary>Verify a raw token: signature, then live state. Returns an error code for revoked/expired.</summary>
    public async Task<(DeliveryWidgetToken? Token, string? Error)> ReadAsync(string raw, CancellationToken ct)
    {
        // The length cap rejects oversized input before any signature work is done.
        if (string.IsNullOrWhiteSpace(raw) || !raw.StartsWith(Prefix, StringComparison.Ordinal) || raw.Length > 4096)
            return (null, ErrorInvalid);
        var body = await keyring.VerifyAsync(Purpose, raw[Prefix.Length..], ct).ConfigureAwait(false);
        if (body is null) return (null, ErrorInvalid);
        Payload? p;
        // A malformed or differently shaped signed body surfaces as a JsonException; it is
        // reported as an invalid token rather than thrown to the caller.
        try { p = JsonSerializer.Deserialize<Payload>(body); }
        catch (JsonException) { return (null, ErrorInvalid); }
        // The exactly-one rule from issuing is checked again here, so a token naming both a send
        // and a batch, or neither, is rejected even when its signature is valid.
        if (p is null || p.v != 1 || (p.s is null) == string.IsNullOrEmpty(p.b))
            return (null, ErrorInvalid);

        var token = new DeliveryWidgetToken(
            p.k,
            p.t,
            p.o,
            p.a,
            p.s,
            p.b,
            p.r,
            p.g ?? [],
            DateTimeOffset.FromUnixTimeSeconds(p.e),
            p.n);
        // An expired token is still returned with its error code, so callers can tell expired
        // apart from invalid.
        if (token.ExpiresAtUtc <= DateTimeOffset.UtcNow) return (token, ErrorExpired);

        // Live revocation: the key must still be an active API key of the tenant,
        // keep delivery.read, and have at least one unexpired app password.
        var principal = await store.GetPrincipalByIdAsync(p.k, ct).ConfigureAwait(false);
        // The signature only proves what was true at issue time; each read checks the key again,
        // so revoking it or moving it to another tenant cuts off tokens already handed out.
        if (principal?.Type != PrincipalType.ApiKey || !principal.IsActive
            || principal.DeletedAtUtc is not null || principal.TenantId != p.t)
            return (token, ErrorRevoked);
        if (!ApiScopes.Grants(scopes.ScopesOf(p.k), "delivery.read"))
            return (token, ErrorRevoked);
        var passwords = await store.ListAppPasswordsAsync(p.k, ct).ConfigureAwait(false);
        // A key with no app passwords, or only expired ones, counts as revoked even though its
        // principal is still active.
        if (passwords.Count == 0 || passwords.All(x => x.ExpiresAtUtc <= DateTimeOffset.UtcNow))
            return (token, ErrorRevoked);
        return (token, null);
    }

    /// <summary>Is this exact origin (scheme + host + port) in the token's CORS allowlist?</summary>
    public static bool OriginAllowed(DeliveryWidgetToken token, string origin)
    {
        return TryNormalizeOrigin(origin, out var clean, out _)
            && token.Origins.Contains(clean, StringComparer.Ordinal);
    }

    /// <summary>
    /// Normalize a list of origins to their canonical scheme://host[:port] form,
    /// rejecting anything with a path, wildcard, or http on a public host.
    /// </summary>
    public static bool TryNormalizeOrigins(IEnumerable<string> input, out List<string> clean, out string? error)
    {
        clean = [];
        error = null;
        foreach (var raw in input ?? [])
        {
            // Blank entries are skipped rather than rejected; duplicates are dropped after
            // normalization, and the limit counts only distinct origins.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!TryNormalizeOrigin(raw, out var origin, out error)) return false;
            if (!clean.Contains(origin!)) clean.Add(origin!);
        }
        if (clean.Count > MaxOrigins)
        {
            error = $"At most {MaxOrigins} origins.";
            return false;
        }
        return true;
    }

    /// <summary>Normalize one origin; http is only for loopback, no paths or wildcards.</summary>
    public static bool TryNormalizeOrigin(string raw, out string? origin, out string? error)
    {
        origin = null;
        error = null;
        var value = raw.Trim();
        if (value.EndsWith('/')) value = value[..^1];
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.AbsolutePath != "/"
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.UserInfo.Length > 0
            || value.Contains('*')
            || uri.Host.Length == 0)
        {
            error = $"Invalid origin \"{Shorten(raw)}\": use scheme://host[:port] without a path, for example https://app.example.";
            return false;
        }
        // Plain http is only accepted for loopback hosts, for local development.
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            error = $"Origin \"{Shorten(raw)}\": http is only allowed for localhost; use https.";
            return false;
        }
        // IPv6 hosts are wrapped in brackets again so the port suffix can be parsed; other hosts
        // use the IDN (punycode) form.
        var host = uri.HostNameType == UriHostNameType.IPv6
            ? $"[{uri.DnsSafeHost.Trim('[', ']')}]"
            : uri.IdnHost;
        var defaultPort = uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        origin = uri.Scheme + "://" + host.ToLowerInvariant() + defaultPort;
        return true;
    }

    /// <summary>
    /// Input is echoed in error messages at no more than 80 characters.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 80 ? s : s[..80];

    /// <summary>Longest accepted issue-time lifetime (24h).</summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(24);
    /// <summary>Shortest accepted issue-time lifetime.</summary>
    public static readonly TimeSpan MinLifetime = TimeSpan.FromMinutes(1);
    /// <summary>Issue-time default lifetime when the caller does not ask for one.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);
}
