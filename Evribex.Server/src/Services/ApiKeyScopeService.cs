using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Per-API-key scope grants, kept as a small JSON state that is replicated
/// cluster-wide. A key without an entry falls back to the legacy scopes.</summary>
public sealed class ApiKeyScopeService : BackgroundService
{
    private readonly ClusterJsonStateStore<ApiKeyScopeState> _state;
    private readonly IMailEventBus _eventBus;
    private readonly ServerSecretKeyring _keyring;

    public ApiKeyScopeService(IClusterCoordinator cluster, IMailEventBus eventBus,
        ServerSecretKeyring keyring, IOptions<StorageOptions> storage,
        ILogger<ApiKeyScopeService> logger)
    {
        _eventBus = eventBus;
        _keyring = keyring;
        _state = new ClusterJsonStateStore<ApiKeyScopeState>(
            Path.Combine(storage.Value.DataDirectory, "api-key-scopes.json"),
            "apikeys:scopes:v1",
            "apikeyscopes",
            cluster,
            logger,
            Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The host is shutting down.
        }
    }

    public ApiKeyScopeEntry? Get(Guid keyId) => _state.Current.Keys.FirstOrDefault(k => k.KeyId == keyId);

    public IReadOnlyList<ApiKeyScopeEntry> All => _state.Current.Keys;

    /// <summary>Effective scopes; no entry → the pre-scope default.</summary>
    public IReadOnlyList<string> ScopesOf(Guid keyId)
        => Get(keyId)?.Scopes ?? ApiScopes.LegacyScopes;

    /// <summary>May this key send mail?</summary>
    public bool AllowsMailSend(Guid keyId) => ApiScopes.Grants(ScopesOf(keyId), "mail.send");

    public async Task SetAsync(ApiKeyScopeEntry entry, CancellationToken ct)
    {
        entry.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await _state.UpdateAsync(s =>
        {
            // Remove-then-add keeps at most one entry per key; the replaced entry moves to the
            // end.
            s.Keys.RemoveAll(k => k.KeyId == entry.KeyId);
            s.Keys.Add(entry);
            return s;
        }, ct).ConfigureAwait(false);
    }

    public async Task RemoveAsync(Guid keyId, CancellationToken ct)
    {
        // No entry means nothing to remove, so the cluster state is not rewritten.
        if (Get(keyId) is null)
        {
            return;
        }

        await _state.UpdateAsync(s =>
        {
            s.Keys.RemoveAll(k => k.KeyId == keyId);
            return s;
        }, ct).ConfigureAwait(false);
    }

    // ---- Bearer access tokens (RFC 6750) ------------------------------------------
    // A signed capability token: the bearer presents "nxat_<signed payload>" and the
    // server checks signature and expiry and intersects its scopes with the key's
    // current grants — no per-request state is touched.
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private const string AccessTokenPurpose = "api-v1-access-token";
    public const string AccessTokenPrefix = "nxat_";

    /// <summary>
    /// These property names are the serialized token fields; renaming them changes the JSON that
    /// tokens already issued were signed with.
    /// </summary>
    private sealed record AccessTokenPayload(Guid k, string[] s, long e, string n);

    /// <summary>Mints a bearer token for a key, scopes intersected with what the key
    /// grants and the expiry clamped to the key's own expiry date.</summary>
    public async Task<(string Token, DateTimeOffset ExpiresAtUtc, IReadOnlyList<string> Scopes)>
        IssueAccessTokenAsync(Guid keyId, IReadOnlyList<string> requested, DateTimeOffset? keyExpiresAtUtc, CancellationToken ct)
    {
        var allowed = ScopesOf(keyId);
        // An empty request yields every scope the key grants. Requested scopes the key doesn't
        // grant are dropped silently and duplicates removed, so the result can be empty.
        var scopes = (requested.Count == 0
            ? allowed
            : requested.Where(r => ApiScopes.Grants(allowed, r)).Distinct(StringComparer.Ordinal)).ToArray();

        var expires = DateTimeOffset.UtcNow.Add(AccessTokenLifetime);
        // If the key has already expired, the token carries a past expiry and ReadAccessTokenAsync
        // rejects it at once.
        if (keyExpiresAtUtc is { } dead && dead < expires)
        {
            expires = dead;
        }

        // Six random bytes give 12 hex characters, so two tokens for the same key, scopes and
        // second still differ.
        var payload = new AccessTokenPayload(keyId, scopes, expires.ToUnixTimeSeconds(),
            Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)));
        var signed = await _keyring.SignAsync(AccessTokenPurpose,
            JsonSerializer.SerializeToUtf8Bytes(payload), ct).ConfigureAwait(false);
        return (AccessTokenPrefix + signed, expires, scopes);
    }

    /// <summary>Validates a bearer token: signature and expiry. Returns the key id and
    /// the intersection with its *current* grants.</summary>
    public async Task<(Guid KeyId, IReadOnlyList<string> Scopes)?> ReadAccessTokenAsync(string token, CancellationToken ct)
    {
        if (!token.StartsWith(AccessTokenPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var bytes = await _keyring.VerifyAsync(AccessTokenPurpose, token[AccessTokenPrefix.Length..], ct)
            .ConfigureAwait(false);
        if (bytes is null)
        {
            return null;
        }

        try
        {
            var payload = JsonSerializer.Deserialize<AccessTokenPayload>(bytes);
            // Expiry has one-second resolution and a token is still accepted during its expiry
            // second.
            if (payload is null || payload.e < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return null;   // expired tokens look exactly like bad ones
            }

            // Scopes are narrowed again by the key's grants at read time, so revoking a scope
            // affects tokens already issued.
            var current = ScopesOf(payload.k);
            return (payload.k, payload.s.Where(s => ApiScopes.Grants(current, s)).ToArray());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>True if the address is admitted by the allow-list (empty list ⇒ always true).
    /// Each entry is either an exact IP or a CIDR range ("192.168.1.0/24").</summary>
    public static bool CidrAllows(System.Net.IPAddress? ip, IReadOnlyList<string> cidrs)
    {
        if (cidrs.Count == 0)
        {
            return true;
        }

        if (ip is null)
        {
            return false;
        }

        var candidate = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        foreach (var entry in cidrs)
        {
            // Entries of the other address family are skipped rather than matched.
            if (System.Net.IPNetwork.TryParse(entry, out var network)
                && network.BaseAddress.AddressFamily == candidate.AddressFamily
                && network.Contains(candidate))
            {
                return true;
            }

            // Both sides are unmapped before comparing, so an exact entry written in either form
            // matches.
            if (System.Net.IPAddress.TryParse(entry, out var exact)
                && (exact.IsIPv4MappedToIPv6 ? exact.MapToIPv4() : exact).Equals(candidate))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public sealed class ApiKeyScopeState
    {
        public int Version { get; set; } = 1;

        public List<ApiKeyScopeEntry> Keys { get; set; } = new();
    }
}
