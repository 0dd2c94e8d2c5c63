using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Licensing;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// License lifecycle of the cluster: persists the signed license token in the data directory (mirrored to the
/// shared cluster storage when a cluster is active), keeps a persistent random deployment ID, a sealed
/// anti-rollback clock watermark and revocation tombstones, and talks to the license portal for pricing,
/// checkout links, heartbeats and trial requests.
/// </summary>
public sealed class ClusterLicenseService : IDisposable
{
    public const long ClusterLicenseHeartbeatLockId = 8_555_202_699L;

    private const string KvDeploymentIdKey = "deployment_id";
    private const string KvLicenseTokenKey = "license_token";
    private const string KvClockWatermarkKey = "license_clock_wm";
    private const string KvRevokedPrefix = "license_revoked:";

    // Cluster-wide admin switch for the business features demo mode.
    private const string KvBusinessDemoKey = "license_business_demo";
    private const string BusinessDemoFileName = "license-business-demo.txt";

    // Portal pricing cache: 6h positive TTL; revisit failures after 10 min.
    private static readonly TimeSpan PortalPricingTtl = TimeSpan.FromHours(6);
    private static readonly TimeSpan PortalPricingRetry = TimeSpan.FromMinutes(10);

    private readonly IMailStore _mailStore;
    private readonly IClusterCoordinator _cluster;
    private readonly HttpClient _httpClient;
    private readonly LicenseOptions _options;
    private readonly StorageOptions _storageOptions;
    private readonly ILogger<ClusterLicenseService> _logger;

    private readonly SemaphoreSlim _initLock = new(1, 1);

    private Guid _deploymentId;
    private string? _cachedToken;
    private long _monotonicWatermarkUnixSec;
    private bool _initialized;

    // Portal pricing cache
    private LicensePortalPricing? _portalPricing;
    private DateTimeOffset _portalPricingFetchedUtc;

    public ClusterLicenseService(
        IMailStore mailStore,
        IClusterCoordinator cluster,
        IOptions<LicenseOptions> options,
        IOptions<StorageOptions> storageOptions,
        HttpClient httpClient,
        ILogger<ClusterLicenseService> logger)
    {
        _mailStore = mailStore;
        _cluster = cluster;
        _options = options.Value;
        _storageOptions = storageOptions.Value;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>License portal base URL (also used for constructing external browser links).</summary>
    public string PortalBaseUrl => "https://evribex.com";

    /// <summary>
    /// Raised after every license/entitlement change (activation, sync, revocation, reload from shared
    /// storage, business-demo toggle).
    /// </summary>
    public event Action? LicenseChanged;

    private void RaiseLicenseChanged()
    {
        // Handler exceptions never break activation or revocation. On a multicast delegate, a
        // throwing handler stops the remaining handlers.
        try { LicenseChanged?.Invoke(); }
        catch (Exception ex) { _logger.LogDebug(ex, "LicenseChanged handler failed."); }
    }

    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        // Double-checked guard. _initialized is set only after every step succeeds, so a throwing
        // initialization is retried on the next call.
        if (_initialized) return;
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;

            Directory.CreateDirectory(_storageOptions.DataDirectory);
            var localDepFile = Path.Combine(_storageOptions.DataDirectory, "deployment-id.txt");
            var localTokFile = Path.Combine(_storageOptions.DataDirectory, "license-token.txt");

            // 1. Resolve shared cluster state if active
            string? sharedDep = null;
            // The shared value takes precedence over the local file, so every node adopts the same
            // deployment ID.
            if (_cluster.IsClusterActive)
            {
                sharedDep = await _cluster.GetSharedValueAsync(KvDeploymentIdKey, ct).ConfigureAwait(false);
            }

            if (string.IsNullOrWhiteSpace(sharedDep) && File.Exists(localDepFile))
            {
                sharedDep = (await File.ReadAllTextAsync(localDepFile, ct).ConfigureAwait(false)).Trim();
            }

            // 2. Ensure deployment ID exists
            if (!Guid.TryParse(sharedDep, out _deploymentId) || _deploymentId == Guid.Empty)
            {
                _deploymentId = Guid.CreateVersion7();
                await File.WriteAllTextAsync(localDepFile, _deploymentId.ToString("D"), Encoding.UTF8, ct).ConfigureAwait(false);
                if (_cluster.IsClusterActive)
                {
                    await _cluster.SetSharedValueAsync(KvDeploymentIdKey, _deploymentId.ToString("D"), ct).ConfigureAwait(false);
                }
            }

            // 3. Resolve cached license token
            string? sharedToken = null;
            if (_cluster.IsClusterActive)
            {
                sharedToken = await _cluster.GetSharedValueAsync(KvLicenseTokenKey, ct).ConfigureAwait(false);
            }

            if (string.IsNullOrWhiteSpace(sharedToken) && File.Exists(localTokFile))
            {
                sharedToken = (await File.ReadAllTextAsync(localTokFile, ct).ConfigureAwait(false)).Trim();
            }

            // Settings token fallback (e.g. initial seeding from appsettings)
            if (string.IsNullOrWhiteSpace(sharedToken) && !string.IsNullOrWhiteSpace(_options.Token))
            {
                sharedToken = _options.Token.Trim();
            }

            _cachedToken = string.IsNullOrWhiteSpace(sharedToken) ? null : sharedToken;

            // This must run after the deployment ID is resolved, because the seal key and seal
            // payload are both derived from it.
            await LoadAndAdvanceClockWatermarkAsync(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), persistIfAdvanced: true, ct).ConfigureAwait(false);

            _initialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    // ------------------------------------------------------------------
    //  Anti-rollback harness helpers
    // ------------------------------------------------------------------

    private string ComputeStateSealHex(string payload)
    {
        // The key is zeroed in the finally block, so it is cleared even when hashing throws.
        var key = EvribexLicense.DeriveLocalStateSealKey(_deploymentId);
        try
        {
            var bytes = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload));
            return Convert.ToHexStringLower(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private bool VerifyStateSeal(string payload, string hexTag)
    {
        var expected = ComputeStateSealHex(payload);
        // The stored tag is trimmed and lowercased to match ToHexStringLower output.
        // FixedTimeEquals returns false on any length mismatch.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(hexTag.Trim().ToLowerInvariant()));
    }

    private async Task LoadAndAdvanceClockWatermarkAsync(long candidateUnixSeconds, bool persistIfAdvanced, CancellationToken ct)
    {
        // Start from the larger of the in-memory value and the candidate, so the watermark never
        // decreases within the process, even if the system clock is set back.
        var best = Math.Max(_monotonicWatermarkUnixSec, candidateUnixSeconds);

        if (_cluster.IsClusterActive)
        {
            var sharedWm = await _cluster.GetSharedValueAsync(KvClockWatermarkKey, ct).ConfigureAwait(false);
            // The shared value is a plain integer. A missing or unparseable value is ignored, and
            // a parsed value is used only when it is greater than the current best.
            if (long.TryParse(sharedWm, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedSec)
                && sharedSec > best)
            {
                best = sharedSec;
            }
        }

        var localSealFile = Path.Combine(_storageOptions.DataDirectory, "clock-watermark.seal");
        if (File.Exists(localSealFile))
        {
            var raw = (await File.ReadAllTextAsync(localSealFile, ct).ConfigureAwait(false)).Trim();
            var parts = raw.Split('|', StringSplitOptions.None);
            // The local seal counts only if it has exactly two '|' parts, a parseable number, and
            // an HMAC that matches this deployment ID. Anything else is silently ignored rather
            // than treated as an error. A seal copied from another deployment fails verification
            // because the key and payload include the deployment ID.
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var localSec)
                && VerifyStateSeal($"wm|{_deploymentId:D}|{localSec}", parts[1])
                && localSec > best)
            {
                best = localSec;
            }
        }

        // Persist only on a jump of more than one hour past the in-memory value, or on first load
        // when the in-memory value is 0. The in-memory value is updated either way. Example: in
        // memory 1_700_000_000; a candidate of 1_700_001_800 is kept but not written, while
        // 1_700_003_601 is written. So the stored seal can trail the real watermark by up to an
        // hour.
        var measurablyAdvanced = best > _monotonicWatermarkUnixSec + 3600 || _monotonicWatermarkUnixSec == 0;
        _monotonicWatermarkUnixSec = best;

        if (persistIfAdvanced && measurablyAdvanced)
        {
            await PersistClockWatermarkAsync(best, ct).ConfigureAwait(false);
        }
    }

    private async Task PersistClockWatermarkAsync(long unixSeconds, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(_storageOptions.DataDirectory);
            var localSealFile = Path.Combine(_storageOptions.DataDirectory, "clock-watermark.seal");
            var tag = ComputeStateSealHex($"wm|{_deploymentId:D}|{unixSeconds}");
            await File.WriteAllTextAsync(localSealFile, $"{unixSeconds.ToString(CultureInfo.InvariantCulture)}|{tag}", Encoding.UTF8, ct).ConfigureAwait(false);

            if (_cluster.IsClusterActive)
            {
                await _cluster.SetSharedValueAsync(KvClockWatermarkKey, unixSeconds.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Failure is non-fatal. Callers have already raised the in-memory watermark, so
            // enforcement in this process is unaffected.
            _logger.LogDebug(ex, "Non-fatal failure persisting license clock watermark.");
        }
    }

    /// <summary>
    /// Unlike the watermark, tombstone write failures propagate to the caller.
    /// </summary>
    private async Task PersistRevocationTombstoneAsync(Guid licenseId, int version, CancellationToken ct)
    {
        Directory.CreateDirectory(_storageOptions.DataDirectory);
        var localSealFile = Path.Combine(_storageOptions.DataDirectory, $"revoked-{licenseId:N}.seal");
        var tag = ComputeStateSealHex($"rev|{_deploymentId:D}|{licenseId:D}|{version}");
        await File.WriteAllTextAsync(localSealFile, $"{version.ToString(CultureInfo.InvariantCulture)}|{tag}", Encoding.UTF8, ct).ConfigureAwait(false);

        if (_cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync($"{KvRevokedPrefix}{licenseId:N}", version.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync("license", ct).ConfigureAwait(false);
        }

        // Invalidate the mailbox ceiling cache so the revocation takes effect on the next limit
        // check.
        if (_mailStore is Evribex.Storage.Licensing.LicenseEnforcedMailStore enforced) enforced.InvalidateCeilingCache();
        RaiseLicenseChanged();
    }

    private async Task<bool> IsTokenRevokedAsync(string? rawToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(rawToken)) return false;
        // Empty or unverifiable tokens are reported as not revoked here, so this check never
        // blocks on its own.
        if (!EvribexLicense.TryVerifyToken(rawToken, out var payload, out _) || payload is null) return false;

        if (_cluster.IsClusterActive)
        {
            var sharedRevoked = await _cluster.GetSharedValueAsync($"{KvRevokedPrefix}{payload.LicenseId:N}", ct).ConfigureAwait(false);
            // A tombstone revokes every token version up to and including its own. Example:
            // tombstone 3 revokes v3 and below, but v4 passes.
            if (sharedRevoked is not null && int.TryParse(sharedRevoked, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rv) && rv >= payload.Version)
            {
                return true;
            }
        }

        var localSealFile = Path.Combine(_storageOptions.DataDirectory, $"revoked-{payload.LicenseId:N}.seal");
        if (File.Exists(localSealFile))
        {
            var raw = (await File.ReadAllTextAsync(localSealFile, ct).ConfigureAwait(false)).Trim();
            var parts = raw.Split('|', StringSplitOptions.None);
            if (parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rv)
                && VerifyStateSeal($"rev|{_deploymentId:D}|{payload.LicenseId:D}|{rv}", parts[1])
                && rv >= payload.Version)
            {
                return true;
            }
        }

        return false;
    }

    // ------------------------------------------------------------------
    //  Cross-node cache reload
    // ------------------------------------------------------------------

    public async Task ReloadFromSharedStorageAsync(CancellationToken ct = default)
    {
        try
        {
            if (_cluster.IsClusterActive)
            {
                var sharedToken = await _cluster.GetSharedValueAsync(KvLicenseTokenKey, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(sharedToken))
                {
                    // In cluster mode a blank shared value keeps the current token. In local mode
                    // a blank file clears it, and a missing file keeps it.
                    _cachedToken = sharedToken.Trim();
                }
            }
            else
            {
                var localTokFile = Path.Combine(_storageOptions.DataDirectory, "license-token.txt");
                if (File.Exists(localTokFile))
                {
                    var localToken = (await File.ReadAllTextAsync(localTokFile, ct).ConfigureAwait(false)).Trim();
                    _cachedToken = string.IsNullOrWhiteSpace(localToken) ? null : localToken;
                }
            }

            // A reload only reads the watermark and never writes it.
            await LoadAndAdvanceClockWatermarkAsync(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), persistIfAdvanced: false, ct).ConfigureAwait(false);

            if (_mailStore is Evribex.Storage.Licensing.LicenseEnforcedMailStore enforced)
            {
                enforced.InvalidateCeilingCache();
            }

            RaiseLicenseChanged();
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, and listeners are then not notified.
            _logger.LogWarning(ex, "Failed to reload license state from shared storage on node '{NodeId}'.", _cluster.NodeId);
        }
    }

    // ------------------------------------------------------------------
    //  Status & Activation
    // ------------------------------------------------------------------

    /// <summary>Counts currently active, non-deleted user mailbox accounts (excludes other principal types).</summary>
    public async Task<int> CountActiveUserMailboxesAsync(CancellationToken ct = default)
    {
        var principals = await _mailStore.ListPrincipalsAsync(cancellationToken: ct).ConfigureAwait(false);
        // Only active, non-deleted principals of type User count toward the cap.
        return principals.Count(p => p.Type == PrincipalType.User && p.IsActive && p.DeletedAtUtc is null);
    }

    /// <summary>Current evaluation snapshot against active user accounts, the clock watermark, and revocation.</summary>
    public async Task<LicenseEvaluationSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await LoadAndAdvanceClockWatermarkAsync(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), persistIfAdvanced: true, ct).ConfigureAwait(false);
        var activeMailboxes = await CountActiveUserMailboxesAsync(ct).ConfigureAwait(false);

        var isRevoked = await IsTokenRevokedAsync(_cachedToken, ct).ConfigureAwait(false);

        DateTimeOffset? monotonic = _monotonicWatermarkUnixSec > 0
            ? DateTimeOffset.FromUnixTimeSeconds(_monotonicWatermarkUnixSec)
            : null;
        return EvribexLicense.Evaluate(_cachedToken, activeMailboxes, _deploymentId, monotonic, isRevoked);
    }

    // ------------------------------------------------------------------
    //  Portal pricing + order quote
    // ------------------------------------------------------------------

    /// <summary>
    /// Portal pricing, cached 6 h. Null when the portal has not delivered valid pricing.
    /// </summary>
    public async Task<LicensePortalPricing?> GetPortalPricingAsync(CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var age = now - _portalPricingFetchedUtc;
        // One timestamp serves both success and failure. Its default value makes the first call
        // always fetch. Example: a fetch fails at 12:00; calls until 12:10 return null, and the
        // next call retries.
        if (_portalPricing is not null && age < PortalPricingTtl) return _portalPricing;
        if (_portalPricing is null && age < PortalPricingRetry) return null; // recently failed: don't hammer

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            var fetched = await _httpClient.GetFromJsonAsync<LicensePortalPricing>($"{PortalBaseUrl}/api/license/pricing", cts.Token)
                .ConfigureAwait(false);
            // A missing or non-positive price is treated as no pricing and does not replace
            // earlier pricing.
            if (fetched is not null && fetched.YearlyNetCentsPerAccount > 0) _portalPricing = fetched;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "License pricing from {Portal} unavailable; /admin/ links to the pricing page.", PortalBaseUrl);
        }
        // The timestamp is also set on failure, so earlier pricing stays cached for another 6 h
        // after a failed refresh.
        _portalPricingFetchedUtc = now;
        return _portalPricing;
    }

    /// <summary>
    /// Package quote for an order, based on the currently paid mailboxes of the same account.
    /// </summary>
    public async Task<LicenseOrderQuote> BuildOrderQuoteAsync(string accountEmail, int requestedMailboxes, CancellationToken ct = default)
    {
        var snap = await GetSnapshotAsync(ct).ConfigureAwait(false);
        var cleanEmail = accountEmail.Trim().ToLowerInvariant();
        // Paid mailboxes count only when the email matches the license account, ignoring case.
        // Otherwise the quote starts from 0.
        var currentPaid = string.Equals(snap.AccountEmail, cleanEmail, StringComparison.OrdinalIgnoreCase)
            ? snap.PurchasedMailboxes : 0;
        var pricing = await GetPortalPricingAsync(ct).ConfigureAwait(false);
        return EvribexLicense.BuildOrderQuote(cleanEmail, currentPaid, requestedMailboxes, pricing);
    }

    /// <summary>The verbatim local license token of this deployment (null if unlicensed).</summary>
    public string? GetCurrentRawToken() => _cachedToken;

    /// <summary>If the locally cached signed license is revoked, the portal's revocation time (else null).</summary>
    public DateTimeOffset? RevocationNoticeEffectiveUtc { get; private set; }

    /// <summary>
    /// Validates a license token, checks its revocation status, cluster binding and version, advances the
    /// anti-rollback watermark, persists the license to shared storage, and broadcasts cluster-wide invalidation.
    /// </summary>
    public async Task<(bool Success, string? Error, LicenseEvaluationSnapshot Snapshot)> ActivateTokenAsync(string rawToken, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var token = (rawToken ?? string.Empty).Trim();
        if (!EvribexLicense.TryVerifyToken(token, out var payload, out var error) || payload is null)
        {
            var snapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);
            return (false, error ?? "Invalid Ed25519 license token.", snapshot);
        }

        // Check if the token is locally revoked or revoked on shared storage
        var isRev = await IsTokenRevokedAsync(token, ct).ConfigureAwait(false);
        // Revocation is checked before the cluster binding, so a revoked token reports revocation
        // even when it is bound elsewhere.
        if (isRev)
        {
            var snapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);
            return (false, "This license token version has been revoked by the authority.", snapshot);
        }

        // Refuse tokens bound to a different deployment ID.
        if (EvribexLicense.IsBoundToOtherCluster(payload, _deploymentId))
        {
            var snapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);
            return (false, $"Der Lizenzschlüssel ist an einen anderen Server gebunden (Cluster-ID {payload.ClusterId}, dieser Server {_deploymentId:D}).", snapshot);
        }

        // An older version of the already active license is not applied.
        if (!string.IsNullOrWhiteSpace(_cachedToken)
            && EvribexLicense.TryVerifyToken(_cachedToken!, out var existingPayload, out _)
            && existingPayload is not null
            && existingPayload.LicenseId == payload.LicenseId
            && payload.Version < existingPayload.Version)
        {
            var snapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);
            return (true, null, snapshot);
        }

        // The in-memory token is replaced before the file write. If the write throws, this node
        // keeps using the new token until it reloads.
        _cachedToken = token;

        Directory.CreateDirectory(_storageOptions.DataDirectory);
        var localTokFile = Path.Combine(_storageOptions.DataDirectory, "license-token.txt");
        await File.WriteAllTextAsync(localTokFile, token, Encoding.UTF8, ct).ConfigureAwait(false);

        // Advance the watermark to at least the token's issue time, and persist it immediately
        // without the one-hour threshold.
        var issuedUnix = payload.IssuedAtUtc.ToUnixTimeSeconds();
        if (issuedUnix > _monotonicWatermarkUnixSec)
        {
            _monotonicWatermarkUnixSec = issuedUnix;
            await PersistClockWatermarkAsync(issuedUnix, ct).ConfigureAwait(false);
        }

        if (_cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync(KvLicenseTokenKey, token, ct).ConfigureAwait(false);
            // Other nodes pick up the new token through the invalidation broadcast.
            await _cluster.BroadcastInvalidationAsync("license", ct).ConfigureAwait(false);
        }

        if (_mailStore is Evribex.Storage.Licensing.LicenseEnforcedMailStore enforced)
        {
            enforced.InvalidateCeilingCache();
        }

        RaiseLicenseChanged();

        _logger.LogInformation(
            "Activated evribex license '{LicenseId}' (v{Version}) for {Email}: tier {Tier}, {Mailboxes} mailboxes, Microsoft protocols {MsProtocols}, valid until {Expires:yyyy-MM-dd}.",
            payload.LicenseId, payload.Version, payload.AccountEmail,
            EvribexLicense.ResolveTier(payload), payload.LicensedMailboxes,
            EvribexLicense.ResolveMsProtocols(payload) ? "unlocked" : "locked",
            payload.ExpiresAtUtc);

        var activatedSnapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);
        return (true, null, activatedSnapshot);
    }

    /// <summary>
    /// Gate for creating or (re-)activating user mailboxes: blocks only an active user that is not yet an
    /// active user and would exceed EffectiveAllowedMailboxes. Other principal types and inactive targets
    /// always pass.
    /// </summary>
    public async Task<(bool Allowed, string? ErrorCode, string? Message, LicenseEvaluationSnapshot Snapshot)> CheckCanProvisionMailboxAsync(
        Principal? existingPrincipal, bool targetIsActive, PrincipalType kind, CancellationToken ct = default)
    {
        var snapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);

        // Non-user principals always pass. Users that remain (or become) active are capped.
        if (kind != PrincipalType.User || !targetIsActive)
        {
            return (true, null, null, snapshot);
        }

        // Existing active user? Only new activations are limited by account quota.
        if (existingPrincipal is not null
            && existingPrincipal.Type == PrincipalType.User
            && existingPrincipal.IsActive
            && existingPrincipal.DeletedAtUtc is null)
        {
            return (true, null, null, snapshot);
        }

        // Strict less-than: with 10 active and 10 allowed, a new activation is refused.
        if (snapshot.ActiveUserMailboxes < snapshot.EffectiveAllowedMailboxes)
        {
            return (true, null, null, snapshot);
        }

        var nextStep = snapshot.PurchasedMailboxes <= 0
            ? $"Kostenlos sind {10} Konten; für mehr Konten wird eine Lizenz für die Gesamtzahl benötigt (ab {11} Konten, Tab 'Lizenz & Kontingent')."
            : "Bitte im Tab 'Lizenz & Kontingent' weitere Konten auf evribex.com zubuchen.";

        return (
            false,
            "LICENSE_MAILBOX_LIMIT_REACHED",
            $"Konten-Kontingent erreicht ({snapshot.ActiveUserMailboxes} / {snapshot.EffectiveAllowedMailboxes} aktive Benutzerkonten im Tarif '{snapshot.PlanName}'). Bestehender Mailbetrieb läuft uneingeschränkt weiter. {nextStep}",
            snapshot);
    }

    // ------------------------------------------------------------------
    //  Portal checkout quote + heartbeat
    // ------------------------------------------------------------------

    /// <summary>
    /// Obtains a checkout URL for an order from the portal (server-to-server). If the portal call fails or
    /// returns no URL, a direct browser checkout link on the portal is built instead.
    /// </summary>
    public async Task<StartCheckoutPortalResponseDto> StartOrderOnWebsiteAsync(
        string accountEmail, int additionalMailboxes, string? adminReturnUrl, CancellationToken ct = default)
    {
        var snap = await GetSnapshotAsync(ct).ConfigureAwait(false);
        var cleanEmail = accountEmail.Trim().ToLowerInvariant();

        // The allotment is the signed PurchasedMailboxes of the same account.
        var currentPaid = string.Equals(snap.AccountEmail, cleanEmail, StringComparison.OrdinalIgnoreCase)
            ? snap.PurchasedMailboxes : 0;
        var pricing = await GetPortalPricingAsync(ct).ConfigureAwait(false);
        var localQuote = EvribexLicense.BuildOrderQuote(cleanEmail, currentPaid, additionalMailboxes, pricing);
        // The license ID is sent only when this account already has paid mailboxes and the
        // snapshot carries an ID.
        var licenseId = currentPaid > 0 && snap.LicenseId.HasValue ? snap.LicenseId.Value.ToString("D") : null;

        // Server-to-server checkout API call.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Any exception, including cancellation by the caller, falls back to the browser link
            // below.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            var resp = await _httpClient.PostAsJsonAsync(
                $"{PortalBaseUrl}/api/license/checkout",
                new { email = cleanEmail, additionalMailboxes = localQuote.AdditionalMailboxes, deploymentId = snap.DeploymentId, returnUrl = adminReturnUrl, licenseId },
                cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var resultDto = await resp.Content.ReadFromJsonAsync<StartCheckoutPortalResponseDto>(cts.Token).ConfigureAwait(false);
                // A success status without a checkout URL is treated like a failure.
                if (resultDto != null && !string.IsNullOrWhiteSpace(resultDto.CheckoutUrl))
                {
                    return resultDto;
                }
            }
            // Non-success / no URL: fall back to the portal's browser checkout link.
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Direct checkout API preflight to {Portal} unavailable; falling back to browser GET checkout redirect.", PortalBaseUrl);
        }

        // Optional parameters are appended only when present, and every value is URI-escaped.
        var returnUrlParam = string.IsNullOrWhiteSpace(adminReturnUrl) ? "" : "&returnUrl=" + Uri.EscapeDataString(adminReturnUrl);
        var licenseParam = licenseId is null ? "" : "&license=" + Uri.EscapeDataString(licenseId);
        var fallbackUrl = $"{PortalBaseUrl}/checkout/start?email={Uri.EscapeDataString(cleanEmail)}" +
                          $"&mailboxes={localQuote.AdditionalMailboxes}&deploymentId={snap.DeploymentId:D}{licenseParam}{returnUrlParam}";

        return new StartCheckoutPortalResponseDto(fallbackUrl, "direct-browser", localQuote);
    }

    /// <summary>
    /// Sends the license heartbeat to the portal and applies verified responses (watermark, revocation, updated token).
    /// </summary>
    public async Task<LicenseEvaluationSnapshot> SyncWithPortalAsync(CancellationToken ct = default)
    {
        var snap = await GetSnapshotAsync(ct).ConfigureAwait(false);
        // No heartbeat is sent without a token, so unlicensed deployments never contact the portal
        // here.
        if (string.IsNullOrWhiteSpace(_cachedToken))
        {
            return snap;
        }

        try
        {
            // Report the currently active node count, never less than 1.
            var activeNodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
            // The fallback label is used when the assembly has no version.
            var localServerLabel = (typeof(ClusterLicenseService).Assembly.GetName().Version)?.ToString() ?? "1.3.0";

            // Request nonce, bound into the portal's signed response envelope.
            var requestNonce = EvribexLicense.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

            // This call uses only the caller's token, with no added timeout.
            var response = await _httpClient.PostAsJsonAsync(
                $"{PortalBaseUrl}/api/license/heartbeat",
                new
                {
                    license = _cachedToken,
                    deploymentId = snap.DeploymentId,
                    nonce = requestNonce,
                    activeUserMailboxes = snap.ActiveUserMailboxes,
                    nodeCount = Math.Max(1, activeNodes.Count),
                    isClusterActive = _cluster.IsClusterActive,
                    storageBackend = _mailStore.ProviderType.ToString(),
                    serverSoftware = localServerLabel,
                },
                ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var heartbeatDto = await response.Content.ReadFromJsonAsync<LicenseHeartbeatResponseDto>(ct).ConfigureAwait(false);

                if (heartbeatDto is not null && heartbeatDto.Ok)
                {
                    // Responses without a valid signed envelope are ignored.
                    if (!EvribexLicense.TryVerifyHeartbeatEnvelope(
                        requestNonce,
                        snap.DeploymentId,
                        snap.LicenseId ?? heartbeatDto.LicenseId,
                        heartbeatDto.TotalLicensedMailboxes ?? 0,
                        heartbeatDto.IsRevoked,
                        heartbeatDto.ServerUnixSeconds,
                        heartbeatDto.UpdatedLicenseToken,
                        heartbeatDto.ResponseSignature,
                        out var rejectReason))
                    {
                        _logger.LogWarning("Rejected untrusted or simulated license server heartbeat response: {Reason}", rejectReason);
                        // A rejected envelope changes no state: no watermark, revocation or token
                        // update is applied.
                        return await GetSnapshotAsync(ct).ConfigureAwait(false);
                    }

                    // Only verified responses may advance the clock watermark.
                    if (heartbeatDto.ServerUnixSeconds > _monotonicWatermarkUnixSec)
                    {
                        _monotonicWatermarkUnixSec = heartbeatDto.ServerUnixSeconds;
                        await PersistClockWatermarkAsync(heartbeatDto.ServerUnixSeconds, ct).ConfigureAwait(false);
                    }

                    // Any verified response that does not report revocation clears a previously
                    // stored notice.
                    RevocationNoticeEffectiveUtc = heartbeatDto.IsRevoked ? heartbeatDto.RevocationEffectiveUtc : null;

                    // If the server marked this license as revoked, persist revoked tombstone.
                    if (heartbeatDto.IsRevoked && EvribexLicense.TryVerifyToken(_cachedToken!, out var existingPayload, out _) && existingPayload is not null)
                    {
                        // The tombstone version is at least 1, so a token with version 0 or below
                        // is still covered by the rule that revoked versions are less than or
                        // equal to the tombstone.
                        var revokedVersion = Math.Max(1, existingPayload.Version);
                        await PersistRevocationTombstoneAsync(existingPayload.LicenseId, revokedVersion, ct).ConfigureAwait(false);
                        _logger.LogWarning("evribex license '{LicenseId}' (v{Version}) was marked REVOKED by evribex.com authority.", existingPayload.LicenseId, revokedVersion);
                        // Returning here means an updated token in the same response is not
                        // applied.
                        return await GetSnapshotAsync(ct).ConfigureAwait(false);
                    }

                    // Updated license from the portal (e.g. extension)
                    if (!string.IsNullOrWhiteSpace(heartbeatDto.UpdatedLicenseToken) && heartbeatDto.UpdatedLicenseToken != _cachedToken)
                    {
                        // The updated token goes through the full activation checks (signature,
                        // revocation, binding, version). If it is refused, the method falls
                        // through to a fresh snapshot.
                        var activation = await ActivateTokenAsync(heartbeatDto.UpdatedLicenseToken!, ct).ConfigureAwait(false);
                        if (activation.Success)
                        {
                            return activation.Snapshot;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "evribex license server heartbeat failed. Continuing in existing mode.");
        }

        return await GetSnapshotAsync(ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    //  Business demo mode
    // ------------------------------------------------------------------

    public async Task<bool> GetBusinessDemoEnabledAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        string? shared = null;
        if (_cluster.IsClusterActive)
        {
            shared = await _cluster.GetSharedValueAsync(KvBusinessDemoKey, ct).ConfigureAwait(false);
        }

        var localFile = Path.Combine(_storageOptions.DataDirectory, BusinessDemoFileName);
        if (string.IsNullOrWhiteSpace(shared) && File.Exists(localFile))
        {
            shared = (await File.ReadAllTextAsync(localFile, ct).ConfigureAwait(false)).Trim();
        }

        // Only the exact value "1" enables demo mode. A blank shared value falls back to the local
        // file.
        return string.Equals(shared, "1", StringComparison.Ordinal);
    }

    public async Task SetBusinessDemoEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var value = enabled ? "1" : "0";

        Directory.CreateDirectory(_storageOptions.DataDirectory);
        // The local file is written first, then shared storage, then the other nodes are told to
        // reload.
        await File.WriteAllTextAsync(Path.Combine(_storageOptions.DataDirectory, BusinessDemoFileName), value, Encoding.UTF8, ct).ConfigureAwait(false);

        if (_cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync(KvBusinessDemoKey, value, ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync("license", ct).ConfigureAwait(false);
        }

        RaiseLicenseChanged();

        _logger.LogInformation("Business features demo mode {State}.", enabled ? "enabled" : "disabled");
    }

    // ------------------------------------------------------------------
    //  Trial request
    // ------------------------------------------------------------------

    /// <summary>
    /// Asks the portal for a trial license for this server (deployment ID and hostname are sent along).
    /// This call never activates anything by itself. A 409 from the portal means a trial was already
    /// requested or used for this server or the email address.
    /// </summary>
    public async Task<LicenseTrialResult> RequestTrialAsync(string email, string hostname, CancellationToken ct = default)
    {
        var snap = await GetSnapshotAsync(ct).ConfigureAwait(false);
        var cleanEmail = (email ?? string.Empty).Trim().ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(cleanEmail) || !cleanEmail.Contains('@'))
        {
            return new LicenseTrialResult(false, "invalid_email", "Bitte eine gültige E-Mail-Adresse angeben.", snap, false, false);
        }
        // Only an active or in-grace Standard or Business key refuses a trial. Other states or
        // tiers go on to the portal.
        if (snap.State is LicenseStateKind.Active or LicenseStateKind.ActiveInGrace
            && snap.KeyTier is LicenseTier.Standard or LicenseTier.Business)
        {
            return new LicenseTrialResult(false, "already_licensed", "Auf diesem Server ist bereits eine Lizenz aktiv. Enterprise bitte über evribex.com anfragen.", snap, false, false);
        }

        HttpResponseMessage resp;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            resp = await _httpClient.PostAsJsonAsync(
                $"{PortalBaseUrl}/api/license/trial",
                new { email = cleanEmail, deploymentId = snap.DeploymentId.ToString("D"), hostname = (hostname ?? string.Empty).Trim() },
                cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation(ex, "Trial request to {Portal} failed.", PortalBaseUrl);
            return new LicenseTrialResult(false, "portal_unreachable", "evribex.com ist von diesem Server aus nicht erreichbar. Den Enterprise-Test bitte auf evribex.com anfragen; den Schlüssel danach hier einfügen.", snap, false, false);
        }

        using (resp)
        {
            LicenseTrialResponseDto? body = null;
            try
            {
                // The body is read before the status checks so a 400 error code is available.
                // Non-JSON or empty bodies leave body null.
                body = await resp.Content.ReadFromJsonAsync<LicenseTrialResponseDto>(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                _logger.LogDebug(ex, "Trial response from {Portal} was not JSON.", PortalBaseUrl);
            }

            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                return new LicenseTrialResult(false, "trial_used", "Für diesen Server oder diese E-Mail-Adresse liegt bereits eine Test-Anfrage vor oder ein Test wurde genutzt. Enterprise bitte über evribex.com anfragen.", snap, false, false);
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return new LicenseTrialResult(false, "rate_limited", "Zu viele Anfragen. Bitte später erneut versuchen.", snap, false, false);
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // Unknown portal error codes collapse to portal_error, so only known codes reach
                // the user.
                var code = body?.Error switch
                {
                    "invalid_email" => "invalid_email",
                    "invalid_hostname" => "invalid_hostname",
                    "invalid_cluster_id" => "invalid_cluster_id",
                    _ => "portal_error"
                };
                var msg = code switch
                {
                    "invalid_email" => "Bitte eine gültige E-Mail-Adresse angeben.",
                    "invalid_hostname" => "evribex.com hat den Hostnamen dieses Servers nicht akzeptiert.",
                    "invalid_cluster_id" => "evribex.com hat die Cluster-ID dieses Servers nicht akzeptiert.",
                    _ => "evribex.com hat die Anfrage abgelehnt (HTTP 400)."
                };
                return new LicenseTrialResult(false, code, msg, snap, false, false);
            }
            if (!resp.IsSuccessStatusCode)
            {
                return new LicenseTrialResult(false, "portal_error", $"evribex.com hat die Anfrage abgelehnt (HTTP {(int)resp.StatusCode}).", snap, false, false);
            }

            // A success without a readable body is reported as not previously requested.
            var already = body?.AlreadyRequested ?? false;
            _logger.LogInformation("Enterprise trial requested at {Portal} for {Email} (already requested: {Already}).", PortalBaseUrl, cleanEmail, already);
            return new LicenseTrialResult(true, null, "Anfrage gesendet, wir melden uns innerhalb von 1 Werktag mit Vertrag und Schlüssel.", snap, true, already);
        }
    }

    /// <summary>
    /// Disposes only the init lock. The HttpClient is injected and not disposed here.
    /// </summary>
    public void Dispose() => _initLock.Dispose();
}
