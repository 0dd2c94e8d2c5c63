/*
 * Runs a periodic background pass that, for every enabled domain with a Graph client id and tenant
 * id, reads users, mail-enabled groups and contacts from Microsoft Graph. It hands the addresses
 * that end in that domain to the store as one full snapshot. Credentials for each secret source
 * are kept as keyring-sealed JSON files under the data directory, and AcquireTokenAsync turns them
 * into a client-credentials bearer token using either a secret or a certificate-signed assertion.
 * SyncDomainAsync checks the domain against the tenant and pages through Graph with PagesAsync,
 * capping counted mailboxes at the licence limit. It then either records a frozen snapshot as a
 * failure, or applies the snapshot and refreshes the directory cache. Failures after the early
 * checks go through FailAsync, so the store records the error and callers get one uniform outcome
 * record.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Evribex.Core.Licensing;
using Evribex.Storage;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Keeps the Backup-MX recipient list of each protected Microsoft 365 domain in step with the
/// tenant's directory: users (mailboxes and shared mailboxes), mail-enabled groups and contacts
/// are read through Microsoft Graph with the domain's app registration (client secret or
/// certificate) and merged as one full snapshot. A snapshot that would drop more than half of
/// the known recipients is held back (frozen) unless a shrink is forced. The licence caps the
/// primary mailboxes taken over.
/// </summary>
public sealed class BackupMxGraphSyncService : BackgroundService
{
    /// <summary>
    /// Prefix of the keyring purpose. StoreCredentialsAsync and LoadCredentialsAsync both append
    /// the secret source id in N format, so the two strings must stay identical for a stored file
    /// to be read back.
    /// </summary>
    private const string CredentialPurpose = "backupmx:graph-credentials";

    private readonly IBackupMxStore _store;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _httpFactory;
    private readonly BackupMxOptions _options;
    private readonly BackupMxDirectoryCache _directory;
    /// <summary>
    /// Optional; when it is absent, the free-tier recipient cap from options applies.
    /// </summary>
    private readonly LicenseFeatureGate? _license;
    /// <summary>
    /// Holds one sealed JSON file per secret source, named after the id.
    /// </summary>
    private readonly string _credentialsDir;
    /// <summary>
    /// Supplies every timestamp and the delay between passes; it defaults to the system clock when
    /// none is given.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<BackupMxGraphSyncService> _logger;

    public BackupMxGraphSyncService(IBackupMxStore store, ServerSecretKeyring keyring, IHttpClientFactory httpFactory,
        IOptions<BackupMxOptions> options, IOptions<StorageOptions> storage, BackupMxDirectoryCache directory,
        ILogger<BackupMxGraphSyncService> logger, LicenseFeatureGate? license = null, TimeProvider? timeProvider = null)
    {
        _store = store;
        _keyring = keyring;
        _httpFactory = httpFactory;
        _options = options.Value;
        _directory = directory;
        _license = license;
        _credentialsDir = Path.Combine(storage.Value.DataDirectory, "backupmx-credentials");
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A zero or negative configured interval falls back to 15 minutes, so the loop always
        // waits between passes.
        var interval = _options.GraphSyncInterval > TimeSpan.Zero ? _options.GraphSyncInterval : TimeSpan.FromMinutes(15);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // When the feature is disabled, a pass does nothing, but the loop keeps waking
                // each interval.
                if (_options.Enabled)
                {
                    foreach (var domain in await _store.ListDomainsAsync(null, stoppingToken).ConfigureAwait(false))
                    {
                        // Skipping here avoids calling SyncDomainAsync for these domains, which
                        // would only return a failure outcome without recording it.
                        if (!domain.Enabled || string.IsNullOrWhiteSpace(domain.GraphClientId) || string.IsNullOrWhiteSpace(domain.EntraTenantId))
                            continue;
                        // Periodic passes never force a shrink, so a large drop stays frozen until
                        // the sync is run with forceShrink. An exception outside SyncDomainAsync's
                        // catch filter ends the whole pass, and the remaining domains wait for the
                        // next interval.
                        await SyncDomainAsync(domain.DomainId, fullSync: true, forceShrink: false, stoppingToken).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter and propagates out; any other error is
                // logged, and the loop goes on to the delay.
                _logger.LogError(ex, "Backup-MX Graph sync pass failed");
            }
            // Cancellation during the wait ends the service by returning, not by throwing.
            try { await Task.Delay(interval, _time, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    // ---------------------------------------------------------------- Licence

    /// <summary>
    /// Recipients protected against what the licence allows: the free tier covers
    /// FreeTierMaxRecipients, a paid licence its effective mailbox count. Counted are the active
    /// recipients (not blocked, not soft-deleted) of all domains, or of one domain.
    /// </summary>
    public async Task<(bool limitReached, int scanned, int? max, int blockedCount)> EvaluateLicenseQuotaAsync(Guid? domainId, CancellationToken ct)
    {
        // One timestamp for the whole count, so soft-deletion expiry is judged the same way for
        // every domain.
        var nowUtc = _time.GetUtcNow();
        // An unknown domain id yields an empty list and therefore a scanned count of zero.
        var domains = domainId is { } id
            ? (await _store.GetDomainByIdAsync(id, ct).ConfigureAwait(false)) is { } d ? [d] : Array.Empty<BackupMxDomain>()
            : await _store.ListDomainsAsync(null, ct).ConfigureAwait(false);
        var scanned = 0;
        // Active means not a manual block, and either never soft-deleted or still inside its
        // soft-deletion window.
        foreach (var domain in domains)
            scanned += (await _store.ListRecipientsAsync(domain.DomainId, false, ct).ConfigureAwait(false))
                .Count(r => r.Source != "manual_block" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > nowUtc));
        var max = await MaxRecipientsAsync(ct).ConfigureAwait(false);
        // Example: 120 active against a cap of 100 gives limitReached true and blockedCount 20.
        // Exactly 100 already counts as reached, with blockedCount 0.
        return (scanned >= max, scanned, max, Math.Max(0, scanned - max));
    }

    private async Task<int> MaxRecipientsAsync(CancellationToken ct)
    {
        // Negative configured or licensed values are clamped to zero, which makes every check
        // treat the limit as already reached.
        if (_license is null) return Math.Max(0, _options.FreeTierMaxRecipients);
        var snapshot = (await _license.GetStateAsync(ct).ConfigureAwait(false)).Snapshot;
        // A paid tier uses the licence's effective mailbox count instead of the free-tier option.
        return snapshot.Tier == LicenseTier.Free
            ? Math.Max(0, _options.FreeTierMaxRecipients)
            : Math.Max(0, snapshot.EffectiveAllowedMailboxes);
    }

    // ---------------------------------------------------------------- Credentials

    private sealed record StoredCredentials(string? ClientSecret, string? CertificatePfxBase64, string? CertificatePassword);

    /// <summary>
    /// The N format has no dashes or braces, so the file name is 32 hex digits plus .json.
    /// </summary>
    private string CredentialPath(Guid id) => Path.Combine(_credentialsDir, id.ToString("N") + ".json");

    /// <summary>Stores the app registration's secret or certificate, sealed under the server keyring.</summary>
    public async Task StoreCredentialsAsync(Guid secretSourceId, string? clientSecret, string? certificatePfxBase64,
        string? certificatePassword, CancellationToken ct)
    {
        // Reads the current file first, so a call can update only the secret or only the
        // certificate and leave the other part as it was.
        var existing = await LoadCredentialsAsync(secretSourceId, ct).ConfigureAwait(false);
        // A null or empty argument keeps the stored value. The certificate password is replaced
        // only together with a new certificate, so a password given on its own is ignored.
        var merged = new StoredCredentials(
            string.IsNullOrEmpty(clientSecret) ? existing?.ClientSecret : clientSecret,
            string.IsNullOrEmpty(certificatePfxBase64) ? existing?.CertificatePfxBase64 : certificatePfxBase64,
            string.IsNullOrEmpty(certificatePfxBase64) ? existing?.CertificatePassword : certificatePassword);
        // Bad Base64 raises FormatException, and a bad PFX or password a CryptographicException,
        // before anything is written to disk.
        if (!string.IsNullOrEmpty(merged.CertificatePfxBase64))
        {
            // Fails early on a certificate that cannot be opened.
            using var _ = LoadCertificate(merged);
        }
        // Created on demand; it is a no-op when the directory already exists.
        Directory.CreateDirectory(_credentialsDir);
        // The whole merged record is serialized and sealed as one text under a purpose that
        // includes the secret source id.
        var sealedText = await _keyring.ProtectAsync(CredentialPurpose + ":" + secretSourceId.ToString("N"),
            JsonSerializer.Serialize(merged), ct).ConfigureAwait(false);
        // Overwrites any earlier file for this id in full.
        await File.WriteAllTextAsync(CredentialPath(secretSourceId), sealedText, ct).ConfigureAwait(false);
    }

    public Task DeleteCredentialsAsync(Guid secretSourceId, CancellationToken ct)
    {
        var path = CredentialPath(secretSourceId);
        // Deleting an id that has no file does nothing; the work is synchronous and only a
        // completed task is returned.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private async Task<StoredCredentials?> LoadCredentialsAsync(Guid secretSourceId, CancellationToken ct)
    {
        var path = CredentialPath(secretSourceId);
        // No file means no credentials. SyncDomainAsync turns null into a recorded failure, and
        // CreateGraphClientAsync turns it into an InvalidOperationException.
        if (!File.Exists(path)) return null;
        var plain = await _keyring.UnprotectAsync(CredentialPurpose + ":" + secretSourceId.ToString("N"),
            await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        // A null result from UnprotectAsync is also treated as absent credentials.
        return plain is null ? null : JsonSerializer.Deserialize<StoredCredentials>(plain);
    }

    /// <summary>
    /// Callers must have checked that CertificatePfxBase64 is set. The returned certificate is
    /// disposable, and every caller wraps it in using.
    /// </summary>
    private static X509Certificate2 LoadCertificate(StoredCredentials c)
        => X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(c.CertificatePfxBase64!), c.CertificatePassword);

    // ---------------------------------------------------------------- Sync

    public async Task<BackupMxGraphSyncOutcome> SyncDomainAsync(Guid domainId, bool fullSync, bool forceShrink, CancellationToken ct)
    {
        // One timestamp for the whole run, used for first-seen and last-seen stamps, soft-deletion
        // checks and failure records.
        var nowUtc = _time.GetUtcNow();
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        // These two early returns do not go through FailAsync, so nothing is recorded in the store
        // for them.
        if (domain is null) return Failed("Domain not found.");
        if (string.IsNullOrWhiteSpace(domain.GraphClientId) || string.IsNullOrWhiteSpace(domain.EntraTenantId))
            return Failed("No Microsoft 365 app registration is configured for this domain.");

        try
        {
            // A domain without a SecretSourceId is treated like one whose credential file is
            // missing.
            var credentials = domain.SecretSourceId is { } secretId ? await LoadCredentialsAsync(secretId, ct).ConfigureAwait(false) : null;
            if (credentials is null)
                return await FailAsync(domain, "The app registration's secret or certificate is missing.", nowUtc, ct).ConfigureAwait(false);

            // Disposed when the sync ends; the bearer token is set on this client only.
            using var http = _httpFactory.CreateClient("evribex-backup-mx-graph");
            var graphBase = GraphBase;
            // The token scope is derived from the same Graph base used for the requests below.
            var token = await AcquireTokenAsync(http, domain, credentials, graphBase, ct).ConfigureAwait(false);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The domain must be a verified domain of this Microsoft 365 tenant.
            bool verified;
            // The domain name is escaped as a path segment. Any non-success status, including not
            // found, ends the sync before the directory is read.
            using (var resp = await http.GetAsync($"{graphBase}/domains/{Uri.EscapeDataString(domain.DomainName)}", ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    return await FailAsync(domain, $"The domain {domain.DomainName} is not part of the Microsoft 365 tenant (HTTP {(int)resp.StatusCode}).", nowUtc, ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                // Verification is only reported: an unverified domain still syncs, and the flag
                // goes into the outcome.
                verified = doc.RootElement.TryGetProperty("isVerified", out var v) && v.ValueKind == JsonValueKind.True;
            }

            // Only addresses ending in @domain are kept, so addresses in the tenant's other
            // domains are dropped.
            var suffix = "@" + domain.DomainName;
            // Keyed case-insensitively, so an address seen on a user and then on a group or
            // contact keeps only the later entry. Contacts win over groups, and groups win over
            // users.
            var recipients = new Dictionary<string, BackupMxRecipient>(StringComparer.OrdinalIgnoreCase);
            // These counters go straight into the outcome; users and shared count every Graph
            // user, even one with no address in this domain.
            int users = 0, shared = 0, groups = 0, contacts = 0, aliases = 0, skippedLicence = 0;
            var max = await MaxRecipientsAsync(ct).ConfigureAwait(false);
            var primaries = 0;
            // A null VIP list is treated as empty.
            var vip = domain.VipAddresses ?? [];

            // Local helper that shares the counters, cap and dictionary above. The mailbox cap is
            // checked per object, not per address, so a user with three addresses in the domain
            // uses one slot.
            void Add(string objectId, string? display, IEnumerable<string> addresses, string source, bool countsAsMailbox)
            {
                var own = addresses.Where(a => a.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Objects with no address in this domain use no licence slot and add no aliases.
                if (own.Count == 0) return;
                if (countsAsMailbox)
                {
                    // Example: with max 2, the third enabled user that has a domain address is
                    // skipped entirely and skippedLicence becomes 1. Which users are skipped
                    // follows the order Graph returns them in.
                    if (primaries >= max)
                    {
                        skippedLicence++;
                        return;
                    }
                    primaries++;
                }
                // Every address beyond the first counts as an alias; three own addresses add 2.
                aliases += own.Count - 1;
                // The dictionary key keeps Graph's casing, while the stored Address is
                // lower-cased; the VIP check compares without regard to case.
                foreach (var address in own)
                    recipients[address] = new BackupMxRecipient
                    {
                        DomainId = domain.DomainId, Address = address.ToLowerInvariant(), Source = source,
                        ExternalObjectId = objectId, DisplayName = display,
                        IsVip = vip.Contains(address, StringComparer.OrdinalIgnoreCase),
                        FirstSeenAtUtc = nowUtc, LastSeenAtUtc = nowUtc,
                    };
            }

            // Asks for pages of up to 999 items; PagesAsync follows nextLink until Graph stops
            // returning one.
            await foreach (var u in PagesAsync(http, $"{graphBase}/users?$select=id,displayName,mail,userPrincipalName,proxyAddresses,accountEnabled&$top=999", ct).ConfigureAwait(false))
            {
                // A missing accountEnabled property counts as enabled; only an explicit false
                // marks the user as shared.
                var enabled = !u.TryGetProperty("accountEnabled", out var e) || e.ValueKind != JsonValueKind.False;
                // A disabled account with a mailbox is how Microsoft 365 keeps shared mailboxes.
                if (enabled) users++; else shared++;
                // Only enabled users count against the mailbox cap.
                Add(Text(u, "id")!, Text(u, "displayName"), Addresses(u), enabled ? "graph_user" : "graph_shared", countsAsMailbox: enabled);
            }
            // Only mail-enabled groups are requested, and they never use a licence slot.
            await foreach (var g in PagesAsync(http, $"{graphBase}/groups?$filter=mailEnabled eq true&$select=id,displayName,mail,proxyAddresses&$top=999", ct).ConfigureAwait(false))
            {
                groups++;
                Add(Text(g, "id")!, Text(g, "displayName"), Addresses(g), "graph_group", countsAsMailbox: false);
            }
            // Like groups, contacts add recipients without using a licence slot.
            await foreach (var c in PagesAsync(http, $"{graphBase}/contacts?$select=id,displayName,mail,proxyAddresses&$top=999", ct).ConfigureAwait(false))
            {
                contacts++;
                Add(Text(c, "id")!, Text(c, "displayName"), Addresses(c), "graph_contact", countsAsMailbox: false);
            }

            // Shrink protection: a snapshot far smaller than what is known is held back.
            var known = (await _store.ListRecipientsAsync(domain.DomainId, false, ct).ConfigureAwait(false))
                .Count(r => r.Source.StartsWith("graph", StringComparison.Ordinal) && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > nowUtc));
            // Example: with 40 known graph recipients, a snapshot of 19 freezes (19 < 20), while
            // 20 passes. With fewer than 10 known, any shrink is accepted. Known counts only
            // graph-sourced, unexpired entries, so manual entries do not affect the check.
            var frozen = !forceShrink && known >= 10 && recipients.Count < known / 2;
            if (frozen)
            {
                // A frozen snapshot is recorded as a sync failure, and the stored recipients and
                // directory cache are left untouched.
                await _store.RecordSyncFailureAsync(domain.DomainId,
                    $"Snapshot frozen: Microsoft 365 returned {recipients.Count} addresses, {known} are known; run the sync with forced shrink if this is intended.",
                    nowUtc, ct).ConfigureAwait(false);
            }
            else
            {
                // Passes the whole dictionary as a full snapshot, with an empty second list.
                // forceShrink is passed on, so the store gets the same override the freeze check
                // used.
                await _store.ApplyGraphRecipientsSnapshotAsync(domain.DomainId, recipients.Values.ToList(), [], isFullSnapshot: true,
                    null, null, nowUtc, forceShrink, ct).ConfigureAwait(false);
                // Refreshed only after an applied snapshot, so the cache follows the new recipient
                // set.
                await _directory.InvalidateAndRefreshAsync(ct).ConfigureAwait(false);
            }
            // Re-read after the apply or freeze, counted the same way as in
            // EvaluateLicenseQuotaAsync.
            var active = (await _store.ListRecipientsAsync(domain.DomainId, false, ct).ConfigureAwait(false))
                .Count(r => r.Source != "manual_block" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > nowUtc));
            // Success simply means not frozen; the licence flag is set when any mailbox was
            // skipped.
            return new BackupMxGraphSyncOutcome(!frozen, frozen ? "Snapshot frozen (shrink protection)." : null, verified, true,
                users, shared, groups, contacts, aliases, recipients.Count, active, frozen,
                skippedLicence > 0, max, skippedLicence);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or System.Security.Cryptography.CryptographicException
                                       or InvalidOperationException or FormatException or TaskCanceledException)
        {
            // Listed exception types become a recorded failure that carries the exception's
            // message; any other type escapes to the caller.
            return await FailAsync(domain, ex.Message, nowUtc, ct).ConfigureAwait(false);
        }
    }

    /// <summary>The Graph API base (v1.0) without a trailing slash.</summary>
    public string GraphBase => (_options.GraphBaseUrlOverride?.ToString() ?? "https://graph.microsoft.com/v1.0/").TrimEnd('/');

    /// <summary>
    /// An HttpClient signed in to the domain's Microsoft 365 tenant with its app registration.
    /// Throws InvalidOperationException when no credentials are stored.
    /// </summary>
    public async Task<HttpClient> CreateGraphClientAsync(BackupMxDomain domain, CancellationToken ct)
    {
        // Missing credentials throw here instead of producing an outcome, because the caller
        // expects a ready client.
        var credentials = (domain.SecretSourceId is { } secretId ? await LoadCredentialsAsync(secretId, ct).ConfigureAwait(false) : null)
            ?? throw new InvalidOperationException("The app registration's secret or certificate is missing.");
        // The caller owns the returned client and must dispose it.
        var http = _httpFactory.CreateClient("evribex-backup-mx-graph");
        try
        {
            var token = await AcquireTokenAsync(http, domain, credentials, GraphBase, ct).ConfigureAwait(false);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return http;
        }
        catch
        {
            // Disposed only when token acquisition fails, so a failed call never hands back a
            // client without a token.
            http.Dispose();
            throw;
        }
    }

    private async Task<string> AcquireTokenAsync(HttpClient http, BackupMxDomain domain, StoredCredentials credentials, string graphBase,
        CancellationToken ct)
    {
        // The authority host can be overridden from options; the tenant id is escaped into the
        // path.
        var authority = (_options.GraphAuthorityHostOverride?.ToString() ?? "https://login.microsoftonline.com/").TrimEnd('/');
        var tokenUrl = $"{authority}/{Uri.EscapeDataString(domain.EntraTenantId)}/oauth2/v2.0/token";
        // The scope keeps only the scheme and host of the Graph base, so a base ending in /v1.0
        // yields the host root plus /.default.
        var graph = new Uri(graphBase);
        var form = new Dictionary<string, string>
        {
            ["client_id"] = domain.GraphClientId,
            ["scope"] = $"{graph.Scheme}://{graph.Authority}/.default",
            ["grant_type"] = "client_credentials",
        };
        // Certificate mode needs both the credential type and a stored certificate. Otherwise the
        // client secret is used, and a missing secret throws InvalidOperationException.
        if (string.Equals(domain.CredentialType, "certificate", StringComparison.OrdinalIgnoreCase) && credentials.CertificatePfxBase64 is not null)
        {
            // Client assertion (RFC 7523) signed with the app registration's certificate.
            using var cert = LoadCertificate(credentials);
            // The assertion is valid for ten minutes and carries a fresh jti on each request.
            var now = DateTime.UtcNow;
            var assertion = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = domain.GraphClientId,
                Audience = tokenUrl,
                Claims = new Dictionary<string, object> { ["sub"] = domain.GraphClientId, ["jti"] = Guid.NewGuid().ToString() },
                IssuedAt = now, NotBefore = now, Expires = now.AddMinutes(10),
                SigningCredentials = new X509SigningCredentials(cert),
            });
            form["client_assertion_type"] = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
            form["client_assertion"] = assertion;
        }
        else
        {
            form["client_secret"] = credentials.ClientSecret ?? throw new InvalidOperationException("The client secret is missing.");
        }
        // The token request uses the same HttpClient that later carries the bearer header.
        using var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        // Thrown as HttpRequestException, so SyncDomainAsync's filter turns it into a recorded
        // failure.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Entra ID token endpoint returned HTTP {(int)resp.StatusCode}.");
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // A missing or empty access_token throws InvalidOperationException, which SyncDomainAsync
        // also catches.
        return doc.RootElement.TryGetProperty("access_token", out var at) && at.GetString() is { Length: > 0 } t
            ? t : throw new InvalidOperationException("Entra ID token response did not include an access_token.");
    }

    private static async IAsyncEnumerable<JsonElement> PagesAsync(HttpClient http, string url,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string? next = url;
        while (next is not null)
        {
            using var resp = await http.GetAsync(next, ct).ConfigureAwait(false);
            // A failing page throws and ends the enumeration part-way. Nothing is applied, because
            // the snapshot is written only after all three lists finish.
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // Each element is cloned because the JsonDocument is disposed before the next page is
            // read.
            foreach (var item in doc.RootElement.GetProperty("value").EnumerateArray()) yield return item.Clone();
            // The nextLink value is requested exactly as Graph returned it.
            next = doc.RootElement.TryGetProperty("@odata.nextLink", out var link) ? link.GetString() : null;
        }
    }

    /// <summary>
    /// Non-string values, such as JSON null, yield null.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Primary mail address plus every SMTP proxy address ("SMTP:" primary, "smtp:" alias).</summary>
    private static IEnumerable<string> Addresses(JsonElement e)
    {
        // The mail value may repeat one of the proxies; Add removes such duplicates without regard
        // to case.
        if (Text(e, "mail") is { Length: > 0 } mail) yield return mail;
        // The case-insensitive prefix takes both primary and alias entries; the slice drops the
        // five prefix characters, and entries with other prefixes are skipped.
        if (e.TryGetProperty("proxyAddresses", out var proxies) && proxies.ValueKind == JsonValueKind.Array)
            foreach (var p in proxies.EnumerateArray())
                if (p.GetString() is { } s && s.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase))
                    yield return s[5..];
    }

    private async Task<BackupMxGraphSyncOutcome> FailAsync(BackupMxDomain domain, string error, DateTimeOffset nowUtc, CancellationToken ct)
    {
        _logger.LogWarning("Backup-MX Graph sync of {Domain} failed: {Error}", domain.DomainName, error);
        // Records the error with the run's timestamp, then returns the same failure outcome as
        // Failed.
        await _store.RecordSyncFailureAsync(domain.DomainId, error, nowUtc, ct).ConfigureAwait(false);
        return Failed(error);
    }

    /// <summary>
    /// Failure outcomes carry zero counts, an unverified flag and a null limit.
    /// </summary>
    private static BackupMxGraphSyncOutcome Failed(string error)
        => new(false, error, false, false, 0, 0, 0, 0, 0, 0, 0, false, false, null, 0);
}
