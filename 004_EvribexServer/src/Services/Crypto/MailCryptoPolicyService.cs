using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// The operator's crypto policy (global switches, per-domain overrides, trusted S/MIME roots) and
/// the server-wide directory (WKD index, per-account key summaries). Both are JSON documents in
/// <c>mail-crypto/</c> below the data directory, shared through the cluster.
/// </summary>
public sealed class MailCryptoPolicyService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ClusterJsonStateStore<MailCryptoPolicyState> _policy;
    private readonly ClusterJsonStateStore<MailCryptoDirectory> _directory;

    public MailCryptoPolicyService(IOptions<StorageOptions> storage, IClusterCoordinator cluster,
        ILogger<MailCryptoPolicyService> logger)
    {
        var dir = Path.Combine(storage.Value.DataDirectory, "mail-crypto");
        _policy = new ClusterJsonStateStore<MailCryptoPolicyState>(
            Path.Combine(dir, "policy.json"), "mailcrypto_policy_v1", "mailcrypto-policy", cluster, logger, Json);
        _directory = new ClusterJsonStateStore<MailCryptoDirectory>(
            Path.Combine(dir, "directory.json"), "mailcrypto_directory_v1", "mailcrypto-directory", cluster, logger, Json,
            indented: false);
    }

    public MailCryptoPolicyState Current => _policy.Current;

    public MailCryptoDirectory Directory => _directory.Current;

    /// <summary>The global policy with the domain's overrides applied; a null domain gets the global policy.</summary>
    public EffectiveMailCryptoPolicy Effective(string? domain)
    {
        var state = Current;
        var g = state.Global;
        var effective = new EffectiveMailCryptoPolicy
        {
            AllowSmime = g.AllowSmime,
            AllowPgp = g.AllowPgp,
            RequireSignature = g.RequireSignature,
            PublishWkd = g.PublishWkd,
            AllowKeyLookup = g.AllowKeyLookup,
            AllowPrivateKeyExport = g.AllowPrivateKeyExport,
            KeyserverUrl = g.KeyserverUrl,
        };
        if (!string.IsNullOrWhiteSpace(domain)
            && state.Domains.TryGetValue(domain.Trim().ToLowerInvariant(), out var d))
        {
            effective.AllowSmime = d.AllowSmime ?? effective.AllowSmime;
            effective.AllowPgp = d.AllowPgp ?? effective.AllowPgp;
            effective.RequireSignature = d.RequireSignature ?? effective.RequireSignature;
            effective.PublishWkd = d.PublishWkd ?? effective.PublishWkd;
        }

        return effective;
    }

    /// <summary>DER bytes of the admin's trusted S/MIME roots.</summary>
    public IReadOnlyList<byte[]> TrustedRootsDer()
        => Current.TrustedRoots.Select(r => Convert.FromBase64String(r.Der)).ToList();

    public Task<MailCryptoPolicyState> UpdatePolicyAsync(Func<MailCryptoPolicyState, MailCryptoPolicyState> change,
        CancellationToken ct)
        => _policy.UpdateAsync(change, ct);

    public Task<MailCryptoDirectory> UpdateDirectoryAsync(Func<MailCryptoDirectory, MailCryptoDirectory> change,
        CancellationToken ct)
        => _directory.UpdateAsync(change, ct);

    /// <summary>Loads the shared copies and then follows other nodes' changes until stopped.</summary>
    public async Task RunClusterSyncAsync(IMailEventBus bus, CancellationToken ct)
    {
        await _policy.InitializeFromClusterAsync(ct).ConfigureAwait(false);
        await _directory.InitializeFromClusterAsync(ct).ConfigureAwait(false);
        await Task.WhenAll(_policy.ListenAsync(bus, ct), _directory.ListenAsync(bus, ct)).ConfigureAwait(false);
    }
}

/// <summary>
/// Finds a correspondent's OpenPGP key on the internet: the Web Key Directory of the address's
/// domain (advanced, then direct method), then the configured keyserver (VKS interface).
/// </summary>
public sealed class MailCryptoKeyDiscovery
{
    private readonly IHttpClientFactory _http;
    private readonly ILogger<MailCryptoKeyDiscovery> _logger;

    public MailCryptoKeyDiscovery(IHttpClientFactory http, ILogger<MailCryptoKeyDiscovery> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing Ring, string Source)?> LookupPgpAsync(
        string address, string? keyserverUrl, CancellationToken ct)
    {
        var at = address.LastIndexOf('@');
        if (at <= 0 || at == address.Length - 1) return null;
        var local = address[..at];
        var domain = address[(at + 1)..].ToLowerInvariant();
        var hash = Evribex.Security.MailCrypto.PgpEngine.WkdHash(local);
        var l = Uri.EscapeDataString(local);

        var candidates = new List<(string Url, string Source)>
        {
            ($"https://openpgpkey.{domain}/.well-known/openpgpkey/{domain}/hu/{hash}?l={l}", "wkd"),
            ($"https://{domain}/.well-known/openpgpkey/hu/{hash}?l={l}", "wkd"),
        };
        if (!string.IsNullOrWhiteSpace(keyserverUrl))
        {
            candidates.Add(($"{keyserverUrl.TrimEnd('/')}/vks/v1/by-email/{Uri.EscapeDataString(address)}", "keyserver"));
        }

        var client = _http.CreateClient(nameof(MailCryptoKeyDiscovery));
        foreach (var (url, source) in candidates)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                using var resp = await client.GetAsync(url, timeout.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;
                var data = await resp.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
                if (data.Length == 0) continue;
                var (rings, _) = Evribex.Security.MailCrypto.PgpEngine.ParseKeys(data);
                // Only a ring that names the address counts; a directory may answer with other keys.
                var ring = rings.FirstOrDefault(r => Evribex.Security.MailCrypto.PgpEngine.HasEmail(r, address));
                if (ring != null) return (ring, source);
            }
            catch (Exception ex) when (ex is HttpRequestException or Evribex.Security.MailCrypto.MailCryptoException
                                           or IOException
                                           or OperationCanceledException && !ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "OpenPGP key lookup at {Url} failed.", url);
            }
        }

        return null;
    }
}

/// <summary>
/// Keeps the crypto documents in step across the cluster: loads the shared policy and directory
/// and drops cached key documents that another node changed.
/// </summary>
public sealed class MailCryptoBackgroundService : BackgroundService
{
    private readonly MailCryptoPolicyService _policy;
    private readonly MailCryptoKeyStore _keys;
    private readonly IMailEventBus _bus;
    private readonly ILogger<MailCryptoBackgroundService> _logger;

    public MailCryptoBackgroundService(MailCryptoPolicyService policy, MailCryptoKeyStore keys, IMailEventBus bus,
        ILogger<MailCryptoBackgroundService> logger)
    {
        _policy = policy;
        _keys = keys;
        _bus = bus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.WhenAll(
                _policy.RunClusterSyncAsync(_bus, stoppingToken),
                _keys.ListenForClusterChangesAsync(_bus, stoppingToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mail crypto cluster sync stopped.");
        }
    }
}
