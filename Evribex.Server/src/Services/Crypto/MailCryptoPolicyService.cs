using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security.MailCrypto;
using Evribex.Storage;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Evribex.Server.Services.Crypto;

/// <summary>The admin's mail-crypto policy: global defaults, per-domain overrides and extra trusted S/MIME roots.</summary>
public sealed class MailCryptoPolicyState
{
    public MailCryptoGlobalPolicy Global { get; set; } = new();
    /// <summary>By lower-case domain name.</summary>
    public Dictionary<string, MailCryptoDomainPolicy> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<MailCryptoTrustedRoot> TrustedRoots { get; set; } = [];
}

/// <summary>Server-wide crypto policy.</summary>
public sealed class MailCryptoGlobalPolicy
{
    public bool AllowSmime { get; set; } = true;
    public bool AllowPgp { get; set; } = true;
    public bool RequireSignature { get; set; }
    public bool PublishWkd { get; set; } = true;
    public bool AllowKeyLookup { get; set; } = true;
    public bool AllowPrivateKeyExport { get; set; } = true;
    public string KeyserverUrl { get; set; } = "https://keys.openpgp.org";
}

/// <summary>A domain's overrides; null inherits the global value.</summary>
public sealed class MailCryptoDomainPolicy
{
    public bool? AllowSmime { get; set; }
    public bool? AllowPgp { get; set; }
    public bool? RequireSignature { get; set; }
    public bool? PublishWkd { get; set; }
}

/// <summary>An extra CA trusted for S/MIME signatures, DER as Base64.</summary>
public sealed class MailCryptoTrustedRoot
{
    public string Sha256 { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public DateTimeOffset NotAfter { get; set; }
    public string Der { get; set; } = string.Empty;
    public string AddedBy { get; set; } = string.Empty;
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>The policy in force for one domain.</summary>
public sealed record EffectiveMailCryptoPolicy(
    bool AllowSmime,
    bool AllowPgp,
    bool RequireSignature,
    bool PublishWkd,
    bool AllowKeyLookup,
    bool AllowPrivateKeyExport,
    string KeyserverUrl);

/// <summary>The published key directory (WKD entries by "domain|hash") and the per-user crypto summaries.</summary>
public sealed class MailCryptoDirectory
{
    public Dictionary<string, MailCryptoWkdEntry> Wkd { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, MailCryptoUserSummary> Users { get; set; } = new();
}

/// <summary>Keeps the crypto policy and the key directory as cluster-shared JSON documents.</summary>
public sealed class MailCryptoPolicyService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ClusterJsonStateStore<MailCryptoPolicyState> _policy;
    private readonly ClusterJsonStateStore<MailCryptoDirectory> _directory;

    public MailCryptoPolicyService(IClusterCoordinator cluster, IOptions<StorageOptions> storage, ILogger<MailCryptoPolicyService> logger)
    {
        _policy = new ClusterJsonStateStore<MailCryptoPolicyState>(
            Path.Combine(storage.Value.DataDirectory, "mail-crypto-policy.json"),
            "mail_crypto_policy_v1", "mail-crypto-policy", cluster, logger, Json);
        _directory = new ClusterJsonStateStore<MailCryptoDirectory>(
            Path.Combine(storage.Value.DataDirectory, "mail-crypto-directory.json"),
            "mail_crypto_directory_v1", "mail-crypto-directory", cluster, logger, Json);
    }

    public MailCryptoPolicyState Current => _policy.Current;
    public MailCryptoDirectory Directory => _directory.Current;

    public Task<MailCryptoPolicyState> UpdatePolicyAsync(Func<MailCryptoPolicyState, MailCryptoPolicyState> change, CancellationToken ct)
        => _policy.UpdateAsync(change, ct);

    public Task<MailCryptoDirectory> UpdateDirectoryAsync(Func<MailCryptoDirectory, MailCryptoDirectory> change, CancellationToken ct)
        => _directory.UpdateAsync(change, ct);

    /// <summary>The global policy with the domain's overrides applied; an unknown or null domain gets the global policy.</summary>
    public EffectiveMailCryptoPolicy Effective(string? domain)
    {
        var s = _policy.Current;
        var g = s.Global;
        MailCryptoDomainPolicy? d = null;
        if (!string.IsNullOrWhiteSpace(domain)) s.Domains.TryGetValue(domain.Trim().ToLowerInvariant(), out d);
        return new EffectiveMailCryptoPolicy(
            d?.AllowSmime ?? g.AllowSmime,
            d?.AllowPgp ?? g.AllowPgp,
            d?.RequireSignature ?? g.RequireSignature,
            d?.PublishWkd ?? g.PublishWkd,
            g.AllowKeyLookup,
            g.AllowPrivateKeyExport,
            string.IsNullOrWhiteSpace(g.KeyserverUrl) ? "https://keys.openpgp.org" : g.KeyserverUrl);
    }

    /// <summary>The admin-added trusted roots, DER.</summary>
    public IReadOnlyList<byte[]> TrustedRootsDer()
    {
        var list = new List<byte[]>();
        foreach (var r in _policy.Current.TrustedRoots)
        {
            try { list.Add(Convert.FromBase64String(r.Der)); }
            catch (FormatException) { }
        }
        return list;
    }

    /// <summary>Loads both documents from the cluster and follows their changes until <paramref name="ct"/> ends.</summary>
    public async Task RunAsync(IMailEventBus eventBus, CancellationToken ct)
    {
        await _policy.InitializeFromClusterAsync(ct).ConfigureAwait(false);
        await _directory.InitializeFromClusterAsync(ct).ConfigureAwait(false);
        await Task.WhenAll(_policy.ListenAsync(eventBus, ct), _directory.ListenAsync(eventBus, ct)).ConfigureAwait(false);
    }
}

/// <summary>
/// Finds a correspondent's OpenPGP key on the internet: Web Key Directory (advanced, then direct
/// method), then the configured keyserver's VKS interface. Only keys that carry the address are
/// accepted.
/// </summary>
public sealed class MailCryptoKeyDiscovery(IHttpClientFactory httpFactory, ILogger<MailCryptoKeyDiscovery> logger)
{
    public const string HttpClientName = "mail-crypto-discovery";
    private const int MaxKeyBytes = 512 * 1024;

    /// <summary>The key ring and where it came from ("wkd" or "keyserver"), or null when none was found.</summary>
    public async Task<(PgpPublicKeyRing Ring, string Source)?> LookupPgpAsync(string address, string? keyserverUrl, CancellationToken ct)
    {
        var at = address.LastIndexOf('@');
        if (at <= 0 || at == address.Length - 1) return null;
        var local = address[..at];
        var domain = address[(at + 1)..].ToLowerInvariant();
        var hash = PgpEngine.WkdHash(local);
        var encodedLocal = Uri.EscapeDataString(local);
        foreach (var url in new[]
        {
            $"https://openpgpkey.{domain}/.well-known/openpgpkey/{domain}/hu/{hash}?l={encodedLocal}",
            $"https://{domain}/.well-known/openpgpkey/hu/{hash}?l={encodedLocal}",
        })
        {
            var ring = await FetchAsync(url, address, ct).ConfigureAwait(false);
            if (ring is not null) return (ring, "wkd");
        }
        if (!string.IsNullOrWhiteSpace(keyserverUrl)
            && Uri.TryCreate(keyserverUrl.Trim().TrimEnd('/') + "/vks/v1/by-email/" + Uri.EscapeDataString(address), UriKind.Absolute, out var vks)
            && vks.Scheme == Uri.UriSchemeHttps)
        {
            var ring = await FetchAsync(vks.AbsoluteUri, address, ct).ConfigureAwait(false);
            if (ring is not null) return (ring, "keyserver");
        }
        return null;
    }

    private async Task<PgpPublicKeyRing?> FetchAsync(string url, string address, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var resp = await httpFactory.CreateClient(HttpClientName).GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (resp.StatusCode != HttpStatusCode.OK) return null;
            if (resp.Content.Headers.ContentLength > MaxKeyBytes) return null;
            var data = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            if (data.Length == 0 || data.Length > MaxKeyBytes) return null;
            var (rings, _) = PgpEngine.ParseKeys(data);
            return rings.FirstOrDefault(r => PgpEngine.HasEmail(r, address));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or PgpException or MailCryptoException)
        {
            if (ct.IsCancellationRequested) throw;
            logger.LogDebug(ex, "OpenPGP key lookup at {Url} failed.", url);
            return null;
        }
    }
}

/// <summary>Loads the crypto policy and key directory for this node and keeps them in step with the cluster.</summary>
public sealed class MailCryptoBackgroundService(MailCryptoPolicyService policy, IMailEventBus eventBus) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await policy.RunAsync(eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
