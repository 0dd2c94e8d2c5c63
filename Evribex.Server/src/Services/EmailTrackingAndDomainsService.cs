/*
 * Decides, per tenant and sending domain, whether outbound HTML mail gets an open pixel and
 * rewritten click links. It also signs and checks the tokens those tracking URLs carry, builds a
 * delivery statistics report, and summarises and checks the DNS records a sending domain should
 * publish. Tenant and domain policies live in one EspTrackingPolicyState held by a cluster JSON
 * state store: reads use _state.Current and every change goes through _state.UpdateAsync with a
 * mutation delegate. ExecuteAsync first loads that state from the cluster and then listens for
 * replicated changes on the mail event bus. RewriteHtmlIfEnabledAsync resolves the effective
 * policy, rewrites anchors with click tokens and inserts a pixel carrying an open token; the
 * Verify token methods reverse that path when the URLs are requested. VerifyDomainDnsAsync derives
 * expected records the same way BuildDomainDnsSummary does, queries DNS in parallel and writes
 * verification flags back into the shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Security.EmailAuth;
using Evribex.Storage;
using Evribex.Storage.Delivery;
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Open / click tracking for outbound HTML mail, plus DNS summary and verification of sending domains.
///
/// 1. Every outbound HTML body that meets tracking criteria gets a tiny invisible <img> pixel
///    appended and every eligible anchor rewritten to
///           https://{trackingHost}/t/c/{token}
///    where {token} is a signed JSON payload: (sendId, recipientId, targetUrl, expiry).
///    trackingHost is the most-specific override in the policy chain:
///         domain override customTrackingHost  ->  tenant override customTrackingHost
///         ->  server's own fully-qualified hostname
/// 2. Overrides (tracking options, custom tracking host) are cluster-shared; a change made on
///    any node replicates to all nodes without a restart.
/// </summary>
public sealed partial class EmailTrackingAndDomainsService : BackgroundService, IEmailTrackingRewriter
{
    /// <summary>
    /// Each token kind is signed and verified under its own purpose string, so VerifyOpenTokenAsync
    /// and VerifyClickTokenAsync each check against a different purpose.
    /// </summary>
    public const string OpenTokenPurpose   = "esp-open-v1";
    public const string ClickTokenPurpose  = "esp-click-v1";
    /// <summary>
    /// Used only to derive the HMAC key for ownership TXT values, not to sign tokens.
    /// </summary>
    public const string DomainVerifyPurpose   = "esp-domain-verify-v1";
    /// <summary>
    /// Added to the current time when a click token is created; 180 days is 15,552,000 seconds, so
    /// a token made at Unix time T expires at T + 15,552,000.
    /// </summary>
    public static readonly TimeSpan ClickTokenLifetime = TimeSpan.FromDays(180);

    // 1x1 transparent GIF.
    public static readonly byte[] TransparentPixelGif =
    [
        0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x01, 0x00, 0x01, 0x00, 0x80, 0x00, 0x00, 0xff, 0xff, 0xff,
        0x00, 0x00, 0x00, 0x21, 0xf9, 0x04, 0x01, 0x00, 0x00, 0x00, 0x00, 0x2c, 0x00, 0x00, 0x00, 0x00,
        0x01, 0x00, 0x01, 0x00, 0x00, 0x02, 0x02, 0x44, 0x01, 0x00, 0x3b,
    ];

    /// <summary>
    /// Passed to the cluster state store for the policy state, and reads property names
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Serialises and parses token payloads with default case-sensitive names, so the payload
    /// records' short names s, r, t, u and exp are exactly what sits inside the signed bytes.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new() { WriteIndented = false };

    /// <summary>
    /// Single policy state shared across the cluster; lookups read a snapshot through Current, and
    /// writes mutate inside UpdateAsync.
    /// </summary>
    private readonly ClusterJsonStateStore<EspTrackingPolicyState> _state;
    /// <summary>
    /// Signs and verifies open and click tokens and derives the key for ownership-verification
    /// values.
    /// </summary>
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _eventBus;
    private readonly IOptions<SmtpOptions> _smtpOpts;
    /// <summary>
    /// Optional; when it is absent or reports a null hostname, CurrentServerHostName falls back to
    /// the SMTP options.
    /// </summary>
    private readonly ServerNetworkDiagnosticsService? _networkSvc;
    private readonly ILogger<EmailTrackingAndDomainsService> _logger;
    /// <summary>
    /// Resolved on each access from the shared lookup client; both DNS helpers below query through
    /// it.
    /// </summary>
    private static LookupClient _dns => SharedDnsLookup.NoCache;

    public EmailTrackingAndDomainsService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ServerSecretKeyring keyring,
        IOptions<StorageOptions> storage,
        IOptions<SmtpOptions> smtpOpts,
        ILogger<EmailTrackingAndDomainsService> logger,
        ServerNetworkDiagnosticsService? networkSvc = null)
    {
        _eventBus   = eventBus;
        _keyring    = keyring;
        _smtpOpts   = smtpOpts;
        _networkSvc = networkSvc;
        _logger     = logger;
        // Policy state is persisted to esp-tracking.json in the configured data directory and
        // given the cluster coordinator, two fixed keys, the logger and StateJson.
        _state      = new ClusterJsonStateStore<EspTrackingPolicyState>(
            Path.Combine(storage.Value.DataDirectory, "esp-tracking.json"),
            "esp:tracking:v1", "esptracking", cluster, logger, StateJson);
    }

    /// <summary>
    /// Runs as the hosted service body; initialisation must finish before listening starts, so
    /// replicated changes apply on top of the cluster's state.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Loads the current cluster copy of the policy state before any change notifications
            // are processed.
            await _state.InitializeFromClusterAsync(stoppingToken)
                .ConfigureAwait(false);
            // Keeps running until shutdown, applying changes other nodes publish on the event bus.
            await _state.ListenAsync(_eventBus, stoppingToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any failure other than shutdown cancellation only logs a warning and ends the
            // method; nothing here restarts the listener, so the node keeps its last state.
            _logger.LogWarning(ex, "EmailTrackingAndDomainsService cluster listener stopped unexpectedly.");
        }
    }

    /// <summary> 
    /// The hostname this node advertises 
    /// </summary>
    public string CurrentServerHostName
    {
        get
        {
            // Preference order is the diagnostics service hostname, then the configured SMTP
            // hostname, then empty; a null at one step falls through to the next.
            var name = _networkSvc?.CurrentServerHostName ?? _smtpOpts.Value.ServerHostName ?? string.Empty;
            // Normalises ' Mail.Example.COM. ' to 'mail.example.com', the form other comparisons
            // in this class rely on.
            var clean = name.Trim().TrimEnd('.').ToLowerInvariant();
            // An empty result becomes 'localhost' so callers never build URLs or SPF values with
            // an empty host.
            return string.IsNullOrEmpty(clean) ? "localhost" : clean;
        }
    }

    /// <summary>
    /// When the tenant has no stored entry, a fresh default policy is returned but not added to
    /// state, so changing it has no lasting effect.
    /// </summary>
    public TenantTrackingPolicy GetTenantPolicy(Guid tenantId)
        => _state.Current.Tenants.FirstOrDefault(t => t.TenantId == tenantId)
           ?? new TenantTrackingPolicy { TenantId = tenantId };

    /// <summary>
    /// Sorted by domain name ignoring case, so the order does not depend on the order policies were
    /// added.
    /// </summary>
    public IReadOnlyList<DomainTrackingPolicy> ListDomainPolicies(Guid tenantId)
        => _state.Current.Domains.Where(d => d.TenantId == tenantId)
           .OrderBy(d => d.DomainName, StringComparer.OrdinalIgnoreCase).ToList();

    public DomainTrackingPolicy? GetDomainPolicy(Guid domainId)
        => _state.Current.Domains.FirstOrDefault(d => d.DomainId == domainId);

    public DomainTrackingPolicy? GetDomainPolicyByName(Guid tenantId, string domainName)
    {
        // Blank names return null before normalisation is attempted.
        if (string.IsNullOrWhiteSpace(domainName)) return null;
        // The input is normalised and then compared case-insensitively with stored names, which
        // UpdateDomainTrackingAsync stores lowercased.
        var clean = MailNameRules.NormalizeDomain(domainName);
        return _state.Current.Domains.FirstOrDefault(d =>
            d.TenantId == tenantId && d.DomainName.Equals(clean, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the custom tracking host: a domain override wins over a tenant override, and
    /// whitespace-only hosts count as unset.
    /// </summary>
    public string? GetTrackingDomain(Guid tenantId, string senderDomain)
    {
        // An unknown sender domain yields no domain policy, so resolution moves on to the tenant.
        var domainPolicy = GetDomainPolicyByName(tenantId, senderDomain);
        if (!string.IsNullOrWhiteSpace(domainPolicy?.CustomTrackingHost))
            return domainPolicy.CustomTrackingHost;

        var tenantPolicy = _state.Current.Tenants.FirstOrDefault(t => t.TenantId == tenantId);
        if (!string.IsNullOrWhiteSpace(tenantPolicy?.CustomTrackingHost))
            return tenantPolicy.CustomTrackingHost;

        return null;  // caller falls back to the server's own hostname
    }

    /// <summary>
    /// Every distinct custom host in use on this cluster, from both domain and tenant overrides.
    /// </summary>
    public IReadOnlyList<string> GetAllConfiguredTrackingHosts()
    {
        var state = _state.Current;
        // Blanks are dropped and hosts are normalised before de-duplication, so 'Links.A.com.' and
        // 'links.a.com' collapse to one 'links.a.com'.
        return state.Domains.Select(d => d.CustomTrackingHost)
            .Concat(state.Tenants.Select(t => t.CustomTrackingHost))
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h!.Trim().TrimEnd('.').ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(h => h, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary> 
    /// Canonicalizes legacy boolean / unknown values to "none | htmlOnly | all". 
    /// </summary>
    public static string NormalizeTrackClicksMode(string? mode) => (mode ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "htmlonly" or "html_only" or "html" or "true" => "htmlOnly",
        "all"                                          => "all",
        _                                               => "none",
    };

    /// <summary>
    /// Pure check run before any state change. It normalises the host, then rejects invalid names,
    /// IP literals, internal or reserved suffixes, hosts at or under the server hostname and, when
    /// a parent list is given, hosts that are not strict subdomains of one of those parents.
    /// </summary>
    public static (bool Success, string? CleanHost, string? Error) ValidateCustomTrackingHost(
        string? rawHost, string? serverHostName = null, IReadOnlyCollection<string>? allowedParentDomains = null)
    {
        // Blank input succeeds with a null CleanHost, meaning no custom host at all; callers tell
        // this apart from a real host by CleanHost being null.
        if (string.IsNullOrWhiteSpace(rawHost)) return (true, null, null);
        var clean = MailNameRules.NormalizeDomain(rawHost);
        if (!MailNameRules.IsValidDomainName(clean))
            return (false, null, $"'{clean}' is not a valid tracking hostname.");
        // IP literals and local-only names such as printer.lan or x.home.arpa are refused, since
        // they are not public tracking hostnames.
        if (IPAddress.TryParse(clean, out _) || clean.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith(".home.arpa", StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith(".lan", StringComparison.OrdinalIgnoreCase))
            return (false, null, $"'{clean}' is an internal or reserved hostname and cannot be used for tracking.");

        // Rejects the server hostname and anything beneath it: with server mail.example.com, both
        // mail.example.com and t.mail.example.com fail, while example.com passes this step.
        if (!string.IsNullOrWhiteSpace(serverHostName))
        {
            var server = MailNameRules.NormalizeDomain(serverHostName);
            if (server.Length > 0 && (clean.Equals(server, StringComparison.OrdinalIgnoreCase)
                                       || clean.EndsWith('.' + server, StringComparison.OrdinalIgnoreCase)))
                return (false, null, $"'{clean}' conflicts with the mail server hostname.");
        }

        // A null list skips the ownership rule; an empty list rejects every host, because Any
        // finds no parent.
        if (allowedParentDomains is not null)
        {
            bool underParent = allowedParentDomains.Any(parent => IsStrictSubdomainOf(clean, parent));
            if (!underParent)
                return (false, null, $"Tracking host '{clean}' must be a strict subdomain (e.g. links.<domain>) of a domain owned by this tenant.");
        }
        return (true, clean, null);
    }

    /// <summary>
    /// Requires at least one extra label before the parent.
    /// </summary>
    public static bool IsStrictSubdomainOf(string candidateHost, string parentDomain)
    {
        var c = MailNameRules.NormalizeDomain(candidateHost);
        var p = MailNameRules.NormalizeDomain(parentDomain);
        // With parent example.com (11 characters), links.example.com (17) passes, example.com
        // fails the length test and badexample.com fails the dot-prefixed suffix test; an empty
        // parent always fails.
        return p.Length > 0 && c.Length > p.Length + 1 && c.EndsWith('.' + p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks every domain except the excluded one, whatever its tenant, and every tenant other
    /// than the caller's, so another domain of the same tenant counts as a claim here.
    /// </summary>
    public bool IsCustomTrackingHostClaimedByOther(Guid tenantId, Guid? excludeDomainId, string cleanHost)
    {
        // A blank host is never reported as claimed.
        if (string.IsNullOrWhiteSpace(cleanHost)) return false;
        var state = _state.Current;
        return state.Domains.Any(d => (!excludeDomainId.HasValue || d.DomainId != excludeDomainId.Value)
                                      && string.Equals(d.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase))
            || state.Tenants.Any(t => t.TenantId != tenantId
                                      && string.Equals(t.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null arguments mean leave unchanged, and clearCustomTrackingHost takes precedence over
    /// customTrackingHost. A new host is validated against the server hostname and, when
    /// ownedTenantDomains is given, must sit under one of those domains.
    /// </summary>
    public async Task<(TenantTrackingPolicy? Result, string? Error)> UpdateTenantTrackingAsync(
        Guid tenantId, bool? defaultTrackOpens, string? defaultTrackClicks,
        string? customTrackingHost, bool clearCustomTrackingHost, CancellationToken ct = default,
        IReadOnlyCollection<string>? ownedTenantDomains = null)
    {
        // Validate new host up front (pure), reject before any cluster round-trip.
        string? cleanHost = null;
        // Validation is skipped when clearing or when no host is supplied, leaving cleanHost null.
        if (!clearCustomTrackingHost && customTrackingHost is not null)
        {
            var (ok, clean, err) = ValidateCustomTrackingHost(
                customTrackingHost, CurrentServerHostName, ownedTenantDomains);
            // Invalid hosts return the validation message and touch no state.
            if (!ok) return (null, err);
            cleanHost = clean;
        }

        // Set from inside the mutation delegate; the result tuple is built only after UpdateAsync
        // completes.
        TenantTrackingPolicy? result = null;
        string? conflictErr = null;
        await _state.UpdateAsync(s =>
        {
            // Re-check uniqueness inside the authoritative state snapshot; the unlocked pre-check
            // above races with other tenants/domains mutating concurrently.
            if (!clearCustomTrackingHost && cleanHost is not null
                && (s.Tenants.Any(t => t.TenantId != tenantId
                        && string.Equals(t.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase))
                    || s.Domains.Any(d => d.TenantId != tenantId
                        && string.Equals(d.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase))))
            {
                // On this path, a domain of the same tenant using the host is not a conflict, only
                // other tenants and their domains are.
                conflictErr = $"Tracking host '{cleanHost}' is already configured by another tenant.";
                // Returns the snapshot without mutating it; the error reaches the caller through
                // conflictErr.
                return s;
            }
            var t = s.Tenants.FirstOrDefault(x => x.TenantId == tenantId);
            // Creates the tenant's entry on first write, so any setting change gives the tenant a
            // stored policy.
            if (t is null) { t = new TenantTrackingPolicy { TenantId = tenantId }; s.Tenants.Add(t); }
            if (defaultTrackOpens.HasValue) t.DefaultTrackOpens = defaultTrackOpens.Value;
            // Stored in canonical form, so 'true' becomes 'htmlOnly' and anything unrecognised
            // becomes 'none'.
            if (defaultTrackClicks is not null) t.DefaultTrackClicks = NormalizeTrackClicksMode(defaultTrackClicks);
            if (clearCustomTrackingHost) t.CustomTrackingHost = null;
            else if (customTrackingHost is not null) t.CustomTrackingHost = cleanHost;
            t.UpdatedAtUtc = DateTimeOffset.UtcNow;
            result = t;
            return s;
        }, ct).ConfigureAwait(false);
        // A conflict takes priority; result is still null in that branch because the delegate
        // returned early.
        return conflictErr is not null ? (null, conflictErr) : (result, null);
    }

    /// <summary>
    /// Same null-means-unchanged and clear-wins pattern as the tenant update, with separate clear
    /// flags so opens and clicks can fall back to the tenant defaults.
    /// </summary>
    public async Task<(DomainTrackingPolicy? Result, string? Error)> UpdateDomainTrackingAsync(
        MailDomain domain, bool? trackOpens, bool clearTrackOpens,
        string? trackClicks, bool clearTrackClicks, string? customTrackingHost, bool clearCustomTrackingHost,
        CancellationToken ct = default)
    {
        string? cleanHost = null;
        if (!clearCustomTrackingHost && customTrackingHost is not null)
        {
            // The host must be a strict subdomain of this domain itself, e.g. links.example.com
            // for example.com.
            var shellDomains = new[] { domain.Name };
            var (ok, clean, err) = ValidateCustomTrackingHost(
                customTrackingHost, CurrentServerHostName, shellDomains);
            if (!ok) return (null, err);
            cleanHost = clean;
        }

        DomainTrackingPolicy? result = null;
        string? conflictErr = null;
        await _state.UpdateAsync(s =>
        {
            // Conflicts are any other domain using the host, including domains of the same tenant,
            // or any tenant other than this domain's tenant.
            if (!clearCustomTrackingHost && cleanHost is not null
                && (s.Domains.Any(x => x.DomainId != domain.Id
                        && string.Equals(x.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase))
                    || s.Tenants.Any(t => t.TenantId != domain.TenantId
                        && string.Equals(t.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase))))
            {
                conflictErr = $"Tracking host '{cleanHost}' is already in use.";
                return s;
            }
            var d = s.Domains.FirstOrDefault(x => x.DomainId == domain.Id);
            if (d is null)
            {
                // First write for this domain creates its policy with a lowercased name.
                d = new DomainTrackingPolicy { DomainId = domain.Id, TenantId = domain.TenantId, DomainName = domain.Name.ToLowerInvariant() };
                s.Domains.Add(d);
            }
            // Refreshed on every update so a renamed domain stays findable by
            // GetDomainPolicyByName.
            d.DomainName = domain.Name.ToLowerInvariant();
            // Null means inherit: RewriteHtmlIfEnabledAsync then falls through to the tenant
            // default.
            if (clearTrackOpens) d.TrackOpens = null;
            else if (trackOpens.HasValue) d.TrackOpens = trackOpens.Value;
            if (clearTrackClicks) d.TrackClicks = null;
            else if (trackClicks is not null) d.TrackClicks = NormalizeTrackClicksMode(trackClicks);
            // Clearing the host, or switching to a different one, resets TrackingVerified because
            // the last CNAME check applied to the old host; re-submitting the same host keeps the
            // flag.
            if (clearCustomTrackingHost)
            {
                d.CustomTrackingHost = null;
                d.TrackingVerified = false;
            }
            else if (customTrackingHost is not null)
            {
                if (!string.Equals(d.CustomTrackingHost, cleanHost, StringComparison.OrdinalIgnoreCase))
                    d.TrackingVerified = false;
                d.CustomTrackingHost = cleanHost;
            }
            // Timestamp is set on every successful update, even if no field actually changed.
            d.UpdatedAtUtc = DateTimeOffset.UtcNow;
            result = d;
            return s;
        }, ct).ConfigureAwait(false);
        // As in the tenant update, a conflict is returned instead of the unchanged policy.
        return conflictErr is not null ? (null, conflictErr) : (result, null);
    }

    /// <summary>
    /// Applies open / click tracking to an outbound HTML body according to the override,
    /// domain and tenant policies; returns the body unchanged when tracking is off.
    /// </summary>
    public async Task<string> RewriteHtmlIfEnabledAsync(
        string htmlBody, Guid tenantId, string? senderDomain, Guid sendId, Guid recipientId, string recipientEmail,
        bool? trackOpensOverride, string? trackClicksOverride,
        string? streamSlug, string? fallbackHostName, CancellationToken ct = default)
    {
        // Blank bodies are returned as is, with no policy lookups.
        if (string.IsNullOrWhiteSpace(htmlBody)) return htmlBody;

        var domainPolicy = GetDomainPolicyByName(tenantId, senderDomain ?? string.Empty);
        var tenantPolicy = _state.Current.Tenants.FirstOrDefault(t => t.TenantId == tenantId);
        // Precedence per send is explicit override, then domain policy, then tenant default, then
        // off; a domain with TrackOpens null inherits the tenant value.
        var trackOpens = trackOpensOverride ?? domainPolicy?.TrackOpens ?? tenantPolicy?.DefaultTrackOpens ?? false;
        // Click mode follows the same chain, using the domain value only when non-null; with no
        // tenant policy, null normalises to 'none'.
        var clicksMode = trackClicksOverride is not null ? NormalizeTrackClicksMode(trackClicksOverride)
            : domainPolicy?.TrackClicks is not null ? NormalizeTrackClicksMode(domainPolicy.TrackClicks)
            : NormalizeTrackClicksMode(tenantPolicy?.DefaultTrackClicks);
        // Both 'htmlOnly' and 'all' enable link rewriting on this HTML path.
        var trackClicks = clicksMode is "htmlOnly" or "all";
        
        // With both kinds of tracking off, the original string is returned unchanged.
        if (!trackOpens && !trackClicks) return htmlBody;

        // Host chain is domain or tenant custom host, then the caller's fallback trimmed of a
        // trailing dot, then this node's hostname.
        var host = GetTrackingDomain(tenantId, senderDomain ?? string.Empty)
            ?? (!string.IsNullOrWhiteSpace(fallbackHostName) ? fallbackHostName.Trim().TrimEnd('.') : CurrentServerHostName);
        // Strips any scheme or path that a stored or supplied value might carry before it is put
        // into URLs.
        host = CleanHostOnly(host);

        var output = htmlBody;
        // Each eligible link needs one signing call, so links are processed one at a time,
        // awaiting each token.
        if (trackClicks)
            output = await RewriteAnchorLinksAsync(output, host, sendId, recipientId, ct).ConfigureAwait(false);
        if (trackOpens)
        {
            // The open token records the current time as its send time; VerifyOpenTokenAsync uses
            // it to flag opens arriving within 3 seconds.
            var token = await CreateOpenTokenAsync(sendId, recipientId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ct)
                .ConfigureAwait(false);
            // The token is HTML-encoded for the src attribute; the '.gif' suffix is removed again
            // by VerifyOpenTokenAsync.
            var pixelUrl = $"https://{host}/t/o/{WebUtility.HtmlEncode(token)}.gif";
            var pixelTag = $"<img src=\"{pixelUrl}\" width=\"1\" height=\"1\" alt=\"\" style=\"display:none\" />";
            // The pixel goes right before the last closing body tag, found case-insensitively;
            // with no such tag it is appended to the end.
            var closeBody = output.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            output = closeBody >= 0
                ? string.Concat(output.AsSpan(0, closeBody), pixelTag, output.AsSpan(closeBody))
                : output + pixelTag;
        }
        return output;
    }

    /// <summary> Signed open token carrying send, recipient and send time. </summary>
    public Task<string> CreateOpenTokenAsync(Guid sendId, Guid recipientId, long sentUnixSeconds, CancellationToken ct = default)
    {
        // Positional record properties s, r and t become the JSON names, keeping the signed
        // payload short.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new OpenTokenPayload(sendId, recipientId, sentUnixSeconds), CompactJson);
        return _keyring.SignAsync(OpenTokenPurpose, payload, ct);
    }

    /// <summary> Signed click token carrying the final redirect URL, valid for <see cref="ClickTokenLifetime"/>. </summary>
    public Task<string> CreateClickTokenAsync(Guid sendId, Guid recipientId, string targetUrl, CancellationToken ct = default)
    {
        // Expiry is an absolute Unix time fixed when the token is created, not when the mail is
        // sent.
        var exp = DateTimeOffset.UtcNow.Add(ClickTokenLifetime).ToUnixTimeSeconds();
        return CreateClickTokenWithExpiryAsync(sendId, recipientId, targetUrl, exp, ct);
    }

    /// <summary>
    /// Takes an explicit expiry in Unix seconds; the public overload passes now plus
    /// ClickTokenLifetime.
    /// </summary>
    internal Task<string> CreateClickTokenWithExpiryAsync(
        Guid sendId, Guid recipientId, string targetUrl, long expUnixSeconds, CancellationToken ct = default)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new ClickTokenPayload(sendId, recipientId, targetUrl, expUnixSeconds), CompactJson);
        return _keyring.SignAsync(ClickTokenPurpose, payload, ct);
    }

    /// <summary> Verifies an open token (optionally ending in ".gif") and flags likely scanner / proxy pre-fetches. </summary>
    public async Task<(bool Success, Guid SendId, Guid RecipientId, bool ScannerProbeSuspected)> VerifyOpenTokenAsync(string token, string? userAgent, CancellationToken ct = default)
    {
        // Blank tokens fail without touching the keyring.
        if (string.IsNullOrWhiteSpace(token)) return (false, Guid.Empty, Guid.Empty, false);
        // Strips a trailing '.gif' of 4 characters, matching the pixel URL shape, so 'abc.gif'
        // becomes 'abc'.
        var tokenPart = token.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
            ? token[..^4]
            : token;
        
        // A null payload means verification under the open-token purpose failed.
        var raw = await _keyring.VerifyAsync(OpenTokenPurpose, tokenPart, ct).ConfigureAwait(false);
        if (raw is null) return (false, Guid.Empty, Guid.Empty, false); // invalid signature, wrongly keyed cluster, etc
        
        try
        {
            var p = JsonSerializer.Deserialize<OpenTokenPayload>(raw, CompactJson);
            // Empty ids count as invalid; a payload missing s or r deserialises them as Guid.Empty
            // and is rejected here too.
            if (p is null || p.s == Guid.Empty || p.r == Guid.Empty) return (false, Guid.Empty, Guid.Empty, false);
            // Age comes from the embedded send time: with t = 1000, a request at 1002 has age 2
            // and is flagged, while one at 1003 is not. Open tokens carry no expiry field, so age
            // does not affect Success.
            var ageSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - p.t;
            // Flagged opens still succeed; the flag only marks them as probable scanner or proxy
            // fetches.
            var scanner = ageSeconds < 3 || IsProxyOrPreFetchUserAgent(userAgent);
            return (true, p.s, p.r, scanner);
        }
        catch (JsonException) { return (false, Guid.Empty, Guid.Empty, false); }
    }

    /// <summary> Verifies a click token; expired tokens and non-http(s) targets are rejected. </summary>
    public async Task<(bool Success, Guid SendId, Guid RecipientId, Uri? Target)> VerifyClickTokenAsync(
        string token, CancellationToken ct = default, DateTimeOffset? nowOverride = null)
    {
        // Blank tokens fail before any signature check.
        if (string.IsNullOrWhiteSpace(token)) return (false, Guid.Empty, Guid.Empty, null);
        // Unlike open tokens, no suffix is stripped here, so the token must be passed exactly as
        // it appears in the URL.
        var raw = await _keyring.VerifyAsync(ClickTokenPurpose, token, ct).ConfigureAwait(false);
        if (raw is null) return (false, Guid.Empty, Guid.Empty, null); // invalid signature, wrongly keyed cluster, etc

        try
        {
            // The clock is read once, or replaced by nowOverride, for the expiry comparison below.
            var p = JsonSerializer.Deserialize<ClickTokenPayload>(raw, CompactJson);
            var now = nowOverride ?? DateTimeOffset.UtcNow;
            if (p is null || p.s == Guid.Empty || p.r == Guid.Empty) return (false, Guid.Empty, Guid.Empty, null);
            // An exp of 0, the record default when a payload has no exp, skips the expiry check;
            // otherwise the token fails once now is past exp.
            if (p.exp > 0 && p.exp < now.ToUnixTimeSeconds()) return (false, Guid.Empty, Guid.Empty, null); // expired

            // The scheme is checked again at redirect time, so a signed payload with a non-http(s)
            // target yields no redirect target.
            return Uri.TryCreate(p.u, UriKind.Absolute, out var uri)
                && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                ? (true, p.s, p.r, uri) : (false, Guid.Empty, Guid.Empty, null);
        }
        catch (JsonException) { return (false, Guid.Empty, Guid.Empty, null); }
    }

    /// <summary>
    /// Heuristic check for image proxies and privacy pre-fetchers that load the pixel without a human open.
    /// </summary>
    public static bool IsProxyOrPreFetchUserAgent(string? userAgent)
    {
        // A missing or blank user agent is not flagged.
        var ua = (userAgent ?? string.Empty).Trim();
        if (ua.Length == 0) return false;
        // A user agent that is exactly 'Mozilla/5.0', with nothing after it, is flagged.
        if (ua.Equals("Mozilla/5.0", StringComparison.OrdinalIgnoreCase)) return true;
        // Substring markers for known image-proxy fetchers, compared case-insensitively.
        if (ua.Contains("GoogleImageProxy", StringComparison.OrdinalIgnoreCase)) return true;
        if (ua.Contains("YahooMailProxy",   StringComparison.OrdinalIgnoreCase)) return true;
        if (ua.Contains("Via ggpht.com",    StringComparison.OrdinalIgnoreCase)) return true;
        // iOS Mail / Apple MPP hide the real browser string behind a fake Safari WebKit UA.
        // Those clients don't have Safari/, Mobile/, or Chrome/ in the UA.
        if (ua.Contains("AppleWebKit/605.1.15 (KHTML, like Gecko)", StringComparison.OrdinalIgnoreCase)
            && !ua.Contains("Safari/", StringComparison.OrdinalIgnoreCase)
            && !ua.Contains("Mobile/", StringComparison.OrdinalIgnoreCase)
            && !ua.Contains("Chrome/", StringComparison.OrdinalIgnoreCase)) return true;
        // Anything else is treated as an ordinary client.
        return false;
    }

    // -- HTML Rewrite --
    /// <summary> every eligible anchor → signed redirect </summary>
    private async Task<string> RewriteAnchorLinksAsync(string html, string trackingHost, Guid sendId, Guid recipientId, CancellationToken ct)
    {
        // Copies the HTML piece by piece; the 256 characters of extra capacity leave room for the
        // longer tracking URLs.
        var sb  = new StringBuilder(html.Length + 256);
        // pos is the first character not yet copied to the builder.
        var pos = 0;
        var len = html.Length;

        while (pos < len)
        {
            // Case-insensitive search, so '<A HREF=...>' is found as well.
            var anchorStart = html.IndexOf("<a", pos, StringComparison.OrdinalIgnoreCase);
            // With no more anchors, the remainder is copied and the loop ends.
            if (anchorStart < 0) { sb.Append(html, pos, len - pos); break; }
            // Text between the previous position and this match is copied unchanged.
            if (anchorStart > pos) sb.Append(html, pos, anchorStart - pos);

            // `<a` followed by more letters is some other element (e.g. <abbr>)
            if (anchorStart + 2 < len && !char.IsWhiteSpace(html[anchorStart + 2]) && html[anchorStart + 2] != '>')
            {
                // Only the two matched characters are copied, and scanning resumes right after
                // them, so '<abbr>' and similar tags pass through unchanged.
                sb.Append(html, anchorStart, 2);
                pos = anchorStart + 2;
                continue;
            }

            // Quote aware
            var tagClose = FindTagEndRespectingQuotes(html, anchorStart + 2);
            // An unterminated tag, including '<a' at the very end of the input, is copied verbatim
            // with the rest of the body.
            if (tagClose < 0) { sb.Append(html, anchorStart, len - anchorStart); break; }

            // fullTag runs from '<a' through the closing '>' inclusive; pos moves past it first,
            // so every branch below resumes after the tag.
            var fullTag = html.Substring(anchorStart, tagClose - anchorStart + 1);
            pos = tagClose + 1;

            // Opted-out anchors and anchors without an href are copied unchanged.
            if (HasNoTrackAttribute(fullTag)
                || !TryFindHrefSpan(fullTag, out var valStart, out var valLen))
            {
                sb.Append(fullTag);
                continue;
            }

            // valStart and valLen are offsets inside fullTag and cover the value without its
            // quotes.
            var rawHref    = fullTag.Substring(valStart, valLen);
            // Entity-decoded first, so '&amp;' in a query string becomes '&' in the target the
            // token carries.
            var decoded = WebUtility.HtmlDecode(rawHref).Trim();
            
            // Non-http(s), relative and fragment links keep their original tag.
            if (!ShouldTrackUrl(decoded, out var parsed)) { sb.Append(fullTag); continue; }

            // parsed.AbsoluteUri, the normalised form, is what gets signed and later redirected
            // to, not the literal href text.
            var trackToken = await CreateClickTokenAsync(sendId, recipientId, parsed!.AbsoluteUri, ct).ConfigureAwait(false);
            var trackHref = $"https://{trackingHost}/t/c/{WebUtility.HtmlEncode(trackToken)}";
            // Only the value is replaced; the original quotes and all other attributes are kept
            // around the tracking URL.
            sb.Append(fullTag, 0, valStart);
            sb.Append(trackHref);
            sb.Append(fullTag, valStart + valLen, fullTag.Length - (valStart + valLen));
        }
        return sb.ToString();
    }

    /// <summary> walk from <paramref name="start"/> until the next <c>></c> that is not inside a <c>"</c> or <c>'</c> literal </summary>
    private static int FindTagEndRespectingQuotes(string html, int start)
    {
        // q holds the open quote character, or '\0' outside quotes, so a '>' inside a value such
        // as title="a>b" is skipped.
        char q = '\0';
        for (var k = start; k < html.Length; k++)
        {
            var c = html[k];
            // Inside a quote, only the matching quote character ends it; the other kind of quote
            // is ordinary text.
            if (q != '\0') { if (c == q) q = '\0'; }
            else if (c is '"' or '\'') q = c;
            else if (c == '>') return k;
        }
        // -1 means the tag never closes before the end of the string.
        return -1;
    }

    /// <summary>
    /// Only absolute http(s) links are rewritten; mailto:, tel:, in-page anchors and relative
    /// links stay as they are.
    /// </summary>
    private static bool ShouldTrackUrl(string href, out Uri? parsed)
    {
        parsed = null;
        // Blank hrefs are not tracked.
        if (string.IsNullOrWhiteSpace(href)) return false;
        // Relative links, fragments such as '#top' and scheme-less text fail absolute parsing;
        // mailto: and tel: parse but fail the scheme test below.
        if (!Uri.TryCreate(href, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        parsed = uri;
        return true;
    }

    /// <summary> <c>data-no-track</c> or <c>mc:disable-tracking</c> anywhere in the tag opts the link out of tracking </summary>
    private static bool HasNoTrackAttribute(string anchorTag)
    {
        // Matched case-insensitively as a substring anywhere in the tag, with or without a value.
        return anchorTag.Contains("data-no-track", StringComparison.OrdinalIgnoreCase)
               || anchorTag.Contains("mc:disable-tracking", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the value span of the <c>href</c> attribute inside an anchor tag (quoted or unquoted).
    /// </summary>
    private static bool TryFindHrefSpan(string anchorTag, out int valueStart, out int valueLength)
    {
        valueStart = -1;
        valueLength = 0;
        // Scanning starts after '<a'; close indexes the final '>', so it is never read as part of
        // a name or value.
        var i = 2;
        var close = anchorTag.Length - 1;

        while (i < close)
        {
            // Skips whitespace and '/' separators between attributes.
            while (i < close && (char.IsWhiteSpace(anchorTag[i]) || anchorTag[i] == '/')) { i++; }
            if (i >= close) break;
            
            var nameStart = i;
            while (i < close && !char.IsWhiteSpace(anchorTag[i]) && anchorTag[i] != '=' && anchorTag[i] != '/') i++;
            // A span over the attribute name, compared below without allocating a string.
            var name = anchorTag.AsSpan(nameStart, i - nameStart);
            while (i < close && char.IsWhiteSpace(anchorTag[i])) i++;
            // Attributes without '=' carry no value, and the loop moves on to the next name.
            if (i < close && anchorTag[i] == '=')
            {
                i++;
                while (i < close && char.IsWhiteSpace(anchorTag[i])) i++;
                // A trailing '=' with nothing after it ends the search with no href found.
                if (i >= close) break;
                int vs, vl;
                // double quote and single quotes
                if (anchorTag[i] is '"' or '\'')
                {
                    // For a quoted value the span excludes the quotes; an unclosed quote runs to
                    // the end of the tag.
                    var q = anchorTag[i++];
                    vs = i;
                    while (i < close && anchorTag[i] != q) i++;
                    vl = i - vs;
                    if (i < close && anchorTag[i] == q) i++;
                }
                else
                {
                    // An unquoted value ends at whitespace or at the end of the tag.
                    vs = i;
                    while (i < close && !char.IsWhiteSpace(anchorTag[i])) i++;
                    vl = i - vs;
                }
                // The first href wins; any later href in the same tag is ignored.
                if (name.Equals("href", StringComparison.OrdinalIgnoreCase))
                {
                    valueStart = vs;
                    valueLength = vl;
                    return true;
                }
            }
        }
        // No href attribute found; the out values stay at -1 and 0.
        return false;
    }

    /// <summary> Trims scheme + path + trailing dot so <c>https://links.example.com/</c> → <c>links.example.com</c> </summary>
    private static string CleanHostOnly(string raw)
    {
        var h = raw.Trim();
        if      (h.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) h = h[8..];
        else if (h.StartsWith("http://",  StringComparison.OrdinalIgnoreCase)) h = h[7..];
        // Anything from the first '/' onward is dropped; a port such as ':8080' stays.
        var slash = h.IndexOf('/');
        if (slash >= 0) h = h[..slash];
        return h.TrimEnd('.');
    }

    // -- Campaign Statistics Report --
    /// <summary>
    /// Delivery statistics report for the web UI built on <see cref="DeliveryInsightStore.AggregateStatsAsync"/>:
    /// totals, per-provider, per-category and per-tag breakdowns plus a zero-filled time series.
    /// </summary>
    public async Task<object> BuildStatsReportAsync(
        DeliveryInsightStore store, DeliveryAccessFilter filter,
        DateTimeOffset since, DateTimeOffset until,
        string bucket,                    // "hour", anything else means "day"
        string? category, string? tag, string? provider,
        CancellationToken ct = default)
    {
        // Only 'hour', in any case, selects hourly buckets; every other value produces daily
        // buckets.
        var hourly = string.Equals(bucket, "hour", StringComparison.OrdinalIgnoreCase);
        
        var raw = await store.AggregateStatsAsync(filter, since, until, hourly, category, tag, provider, ct).ConfigureAwait(false);

        // Per-state recipient totals are summed from the recipient rows; sends and recipients come
        // from the send rows.
        long sends = 0, recipients = 0, queued = 0, delivered = 0, deferred = 0, bounced = 0, suppressed = 0, expired = 0, cancelled = 0;
        var byProvider = new Dictionary<string, ProviderStatsAcc>(StringComparer.OrdinalIgnoreCase);
        var byCategory = new Dictionary<string, GroupStatsAcc>(StringComparer.OrdinalIgnoreCase);
        var byTag      = new Dictionary<string, GroupStatsAcc>(StringComparer.OrdinalIgnoreCase);

        // A send with two tags adds its Sends to both tags and to its category.
        foreach (var s in raw.Sends)
        {
            sends += s.Sends; recipients += s.Recipients;
            GetAcc(byCategory, s.Category).Sends += s.Sends;
            foreach (var t in s.Tags) GetAcc(byTag, t).Sends += s.Sends;
        }
        foreach (var r in raw.Recipients)
        {
            // Provider accumulators are created on first sight; GetAcc does the same for
            // categories and tags.
            if (!byProvider.TryGetValue(r.Provider, out var p)) byProvider[r.Provider] = p = new ProviderStatsAcc();
            var cat = GetAcc(byCategory, r.Category);
            p.Total += r.Count; cat.Recipients += r.Count;
            // Unknown states still add to the provider total and category recipients but to no
            // state bucket. Scheduled and queued share one bucket, expired and cancelled are not
            // kept per category, and cancelled is not kept per provider.
            switch (r.State)
            {
                case "scheduled": case "queued": queued += r.Count; p.Queued += r.Count; break;
                case "delivered": delivered += r.Count; p.Delivered += r.Count; cat.Delivered += r.Count; break;
                case "deferred":  deferred  += r.Count; p.Deferred  += r.Count; cat.Deferred  += r.Count; break;
                case "bounced":   bounced   += r.Count; p.Bounced   += r.Count; cat.Bounced   += r.Count; break;
                case "suppressed": suppressed += r.Count; p.Suppressed += r.Count; cat.Suppressed += r.Count; break;
                case "expired": expired += r.Count; p.Expired += r.Count; break;
                case "cancelled": cancelled += r.Count; break;
            }
            foreach (var tg in r.Tags)
            {
                var a = GetAcc(byTag, tg);
                a.Recipients += r.Count;
                // Tags track only delivered, bounced, deferred and suppressed among the recipient
                // states.
                switch (r.State) { case "delivered": a.Delivered += r.Count; break; case "bounced": a.Bounced += r.Count; break; case "deferred": a.Deferred += r.Count; break; case "suppressed": a.Suppressed += r.Count; break; }
            }
        }
        // Engagement events count per category; only opens and clicks also reach the tags.
        foreach (var e in raw.EventsBySendGroup)
        {
            var cat = GetAcc(byCategory, e.Category);
            switch (e.EventType)
            {
                case "delivery.opened": cat.Opened += e.Count; break;
                case "delivery.clicked": cat.Clicked += e.Count; break;
                case "delivery.complained": cat.Complained += e.Count; break;
                case "delivery.unsubscribed": cat.Unsubscribed += e.Count; break;
            }
            if (e.EventType is "delivery.opened" or "delivery.clicked")
                foreach (var tg in e.Tags)
                {
                    var a = GetAcc(byTag, tg);
                    if (e.EventType == "delivery.opened") a.Opened += e.Count; else a.Clicked += e.Count;
                }
        }

        // Sums the per-state counts; if no recipient row matched a known state, it falls back to
        // the recipient total from the send rows.
        var totalRecipients = queued + delivered + deferred + bounced + suppressed + expired + cancelled;
        if (totalRecipients == 0) totalRecipients = recipients;
        // Rates use delivered + bounced + deferred + expired as denominator, leaving out queued,
        // suppressed and cancelled; 90 delivered, 5 bounced and 5 deferred give 90.00 and 5.00.
        var attempted = delivered + bounced + deferred + expired;
        var deliveredRate = attempted == 0 ? 0d : Math.Round(delivered * 100d / attempted, 2);
        var bounceRate = attempted == 0 ? 0d : Math.Round(bounced * 100d / attempted, 2);
        // Unique counts are capped at delivered, so 120 unique opens over 100 delivered report
        // 100.00, not 120.
        var openRate = delivered == 0 ? 0d : Math.Round(Math.Min(delivered, raw.Engagement.UniqueOpened) * 100d / delivered, 2);
        var clickRate = delivered == 0 ? 0d : Math.Round(Math.Min(delivered, raw.Engagement.UniqueClicked) * 100d / delivered, 2);

        var providers = byProvider.Select(kv =>
        {
            // Provider rates use the same attempted-style denominator; providers are sorted by
            // recipients, highest first.
            var p = kv.Value; var resolved = p.Delivered + p.Bounced + p.Deferred + p.Expired;
            return new { provider = kv.Key, recipients = p.Total, queued = p.Queued, delivered = p.Delivered, deferred = p.Deferred, bounced = p.Bounced, suppressed = p.Suppressed,
                deliveredRate = resolved == 0 ? 0d : Math.Round(p.Delivered * 100d / resolved, 2),
                bounceRate = resolved == 0 ? 0d : Math.Round(p.Bounced * 100d / resolved, 2) };
        }).OrderByDescending(x => x.recipients).ToList();
        var topCategories = byCategory.Select(kv =>
        {
            var a = kv.Value;
            return new { key = kv.Key, sends = a.Sends, recipients = a.Recipients, delivered = a.Delivered, bounced = a.Bounced, deferred = a.Deferred, suppressed = a.Suppressed,
                opened = a.Opened, clicked = a.Clicked, complained = a.Complained, unsubscribed = a.Unsubscribed };
        }).OrderByDescending(x => x.recipients).ThenByDescending(x => x.sends).ToList();
        // Tags are cut to the 50 with most recipients, while categories are not capped.
        var topTags = byTag.Select(kv =>
        {
            var a = kv.Value;
            return new { key = kv.Key, sends = a.Sends, recipients = a.Recipients, delivered = a.Delivered, bounced = a.Bounced, deferred = a.Deferred, suppressed = a.Suppressed,
                opened = a.Opened, clicked = a.Clicked };
        }).OrderByDescending(x => x.recipients).Take(50).ToList();

        // zero-filled time series for the UI charts
        var bucketMap = raw.Buckets.GroupBy(b => b.BucketKey, StringComparer.Ordinal).ToDictionary(
            g => g.Key, g => g.ToDictionary(x => x.EventType, x => x.Count, StringComparer.Ordinal), StringComparer.Ordinal);
        var series = new List<object>();
        // The cursor starts at the beginning of the UTC hour or day containing since, so with
        // since at 10:45 UTC and hourly buckets, the first bucket is 10:00.
        var cursor = hourly
            ? new DateTimeOffset(since.UtcDateTime.Year, since.UtcDateTime.Month, since.UtcDateTime.Day, since.UtcDateTime.Hour, 0, 0, TimeSpan.Zero)
            : new DateTimeOffset(since.UtcDateTime.Year, since.UtcDateTime.Month, since.UtcDateTime.Day, 0, 0, 0, TimeSpan.Zero);
        var step = hourly ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1);
        var iterations = 0;
        // Stops after until or after 2000 buckets, whichever comes first; 2000 hourly buckets
        // cover about 83 days and 2000 daily ones about 5.5 years.
        while (cursor <= until && iterations++ < 2000)
        {
            // Keys are looked up with ordinal comparison, so they must equal the store's BucketKey
            // text exactly; invariant culture keeps the digits and separators independent of
            // locale.
            var key = hourly
                ? cursor.UtcDateTime.ToString("yyyy-MM-dd'T'HH", System.Globalization.CultureInfo.InvariantCulture)
                : cursor.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A missing bucket leaves vals null, and V then returns 0 for every event type, which
            // produces the zero-filled gaps.
            bucketMap.TryGetValue(key, out var vals);
            static long V(string t, ref Dictionary<string, long>? d) => d is null ? 0 : (d.TryGetValue(t, out var v) ? v : 0);
            series.Add(new
            {
                bucket = cursor, delivered = V("delivery.delivered", ref vals), bounced = V("delivery.bounced", ref vals),
                deferred = V("delivery.deferred", ref vals), opened = V("delivery.opened", ref vals),
                clicked = V("delivery.clicked", ref vals), complained = V("delivery.complained", ref vals),
                unsubscribed = V("delivery.unsubscribed", ref vals)
            });
            // Moves to the next bucket; step is one hour or one day, matching the chosen bucket
            // size.
            cursor += step;
        }

        // Returned as an anonymous object whose property names become the field names when
        // serialised; totals.recipients is the derived totalRecipients.
        return new
        {
            since, until, bucket = hourly ? "hour" : "day",
            totals = new
            {
                sends,
                recipients = totalRecipients, queued, delivered, deferred, bounced, suppressed, expired, cancelled,
                complained = raw.Engagement.Complained, unsubscribed = raw.Engagement.Unsubscribed,
                opened = raw.Engagement.Opened, uniqueOpened = raw.Engagement.UniqueOpened, preFetchOpened = raw.Engagement.PreFetchOpened,
                clicked = raw.Engagement.Clicked, uniqueClicked = raw.Engagement.UniqueClicked,
                deliveredRate, bounceRate, openRate, clickRate
            },
            providers,
            topCategories,
            topTags,
            series
        };
    }

    /// <summary>
    /// Fetch-or-create, so callers can add to counts directly; the maps use a case-insensitive
    /// comparer, so 'News' and 'news' share one accumulator.
    /// </summary>
    private static GroupStatsAcc GetAcc(Dictionary<string, GroupStatsAcc> map, string key)
    {
        if (!map.TryGetValue(key, out var a))
        {
            a = new GroupStatsAcc();
            map[key] = a;
        }
        return a;
    }

    /// <summary>
    /// Mutable per-provider counters summed in place while the recipient rows are scanned.
    /// </summary>
    private sealed class ProviderStatsAcc
    {
        public long Total;
        public long Queued;
        public long Delivered;
        public long Deferred;
        public long Bounced;
        public long Suppressed;
        public long Expired;
    }

    /// <summary>
    /// Mutable counters shared by categories and tags; tags leave Complained and Unsubscribed
    /// unused.
    /// </summary>
    private sealed class GroupStatsAcc
    {
        public long Sends;
        public long Recipients;
        public long Delivered;
        public long Bounced;
        public long Deferred;
        public long Suppressed;
        public long Opened;
        public long Clicked;
        public long Complained;
        public long Unsubscribed;
    }

    // ----- Domain DNS summary & verification -----
    /// <summary> TXT host and value a domain must publish to prove ownership before it is activated. </summary>
    public async Task<(string VerifyHost, string VerifyExpected)> BuildDomainOwnershipVerificationRecordAsync(MailDomain d, CancellationToken ct = default)
    {
        // Deterministic HMAC over tenant, domain id and name, keyed by a cluster-derived secret.
        var cleanName = MailNameRules.NormalizeDomain(d.Name);
        // The key comes from the keyring for the domain-verify purpose, so the same tenant, id and
        // name give the same value wherever the same key is derived.
        var key       = await _keyring.DeriveKeyAsync(DomainVerifyPurpose, ct).ConfigureAwait(false);
        // The Guids are written in N format, 32 hex digits with no dashes, and joined with the
        // normalised name.
        var msg       = $"{d.TenantId:N}:{d.Id:N}:{cleanName}";
        // Lowercase hex of the HMAC-SHA256 digest has 64 characters; only the first 32, or 128
        // bits, are published.
        var token     = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(msg))).AsSpan(0, 32).ToString();
        // The TXT host is a fixed label in front of the normalised domain name.
        return ($"_evribex-verify.{cleanName}", $"evribex-domain-verify={token}");
    }

    /// <summary>
    /// Computes the same expected records as VerifyDomainDnsAsync without any DNS queries; with
    /// includeDnsRecords false it returns a lighter shape with flags instead of record values.
    /// </summary>
    public object BuildDomainDnsSummary(MailDomain d, bool includeDnsRecords)
    {
        var serverHost = CurrentServerHostName;

        var domainPolicy = GetDomainPolicy(d.Id);
        var tenantPolicy = GetTenantPolicy(d.TenantId);
        // The domain's custom host is used first, otherwise the tenant's, which may be null.
        var trackingHost  = !string.IsNullOrWhiteSpace(domainPolicy?.CustomTrackingHost) ? domainPolicy!.CustomTrackingHost
            : tenantPolicy.CustomTrackingHost;

        // Dual RSA and Ed25519 records are tried first; if no RSA value results, the single-record
        // builder fills the RSA slot.
        DkimSignerService.TryBuildDualDnsTxtRecords(d, out var dkimRsaName, out var dkimRsaValue,
            out var dkimEdName, out var dkimEdValue);
        if (dkimRsaValue is null && DkimSignerService.TryBuildDnsTxtRecord(d, out var legacyName, out var legacyValue))
        { dkimRsaName = legacyName; dkimRsaValue = legacyValue; }
        var hasRsa  = !string.IsNullOrWhiteSpace(dkimRsaValue);
        var hasEd25519 = !string.IsNullOrWhiteSpace(dkimEdValue);
        
        // Falls back to postmaster@ followed by the domain name when no address is set; it becomes
        // the DMARC rua target.
        var postmaster = string.IsNullOrWhiteSpace(d.PostmasterAddress) ? "postmaster@" + d.Name : d.PostmasterAddress!;
        
        // Expected SPF authorises the domain's MX hosts and this node's hostname with a hard fail
        // for all others, e.g. 'v=spf1 mx a:mail.example.net -all'.
        var spfExpected = "v=spf1 mx a:" + serverHost + " -all";
        var dmarcExpected = "v=DMARC1; p=quarantine; rua=mailto:" + postmaster + "; adkim=r; aspf=r";

        var signingMode = DkimSignerService.NormalizeSigningMode(d.DkimSigningMode, d.DkimAlgorithm);
        // Effective tracking uses the domain values when set, otherwise the tenant defaults;
        // TrackClicks is shown as stored.
        var tracking = new
        {
            trackOpens = domainPolicy?.TrackOpens ?? tenantPolicy.DefaultTrackOpens,
            trackClicks = domainPolicy?.TrackClicks ?? tenantPolicy.DefaultTrackClicks,
            customTrackingHost = trackingHost,
            trackingVerified = domainPolicy?.TrackingVerified ?? false,
            lastVerifiedAtUtc = domainPolicy?.LastVerifiedAtUtc
        };

        if (!includeDnsRecords)
        {
            return new
            {
                id = d.Id, tenantId = d.TenantId, name = d.Name, isActive = d.IsActive,
                dkimSigningMode = signingMode, hasDkimRsa = hasRsa, hasDkimEd25519 = hasEd25519,
                spfExpected, dmarcHost = "_dmarc." + d.Name,
                tracking, createdAtUtc = d.CreatedAtUtc
            };
        }

        // The full shape adds dnsRecords: SPF at the domain, DKIM only for the key types present,
        // DMARC at _dmarc and, when a custom host applies, a tracking CNAME to this node's
        // hostname.
        return new
        {
            id = d.Id, tenantId = d.TenantId, name = d.Name, isActive = d.IsActive,
            postmaster, dkimSigningMode = signingMode,
            tracking,
            dnsRecords = new
            {
                spf = new { type = "TXT", host = d.Name, value = spfExpected },
                dkimRsa = hasRsa ? new { type = "TXT", selector = d.DkimRsaSelector, host = dkimRsaName, value = dkimRsaValue } : null,
                dkimEd25519 = hasEd25519 ? new { type = "TXT", selector = d.DkimEd25519Selector, host = dkimEdName, value = dkimEdValue } : null,
                dmarc = new { type = "TXT", host = "_dmarc." + d.Name, value = dmarcExpected },
                trackingCname = !string.IsNullOrWhiteSpace(trackingHost) ? new { type = "CNAME", host = trackingHost, value = serverHost } : null
            },
            createdAtUtc = d.CreatedAtUtc
        };
    }

    /// <summary>
    /// Builds the expected records, runs all DNS lookups concurrently, turns each into a check with
    /// status verified, mismatch or missing, and stores ownership and tracking results in the
    /// shared policy state.
    /// </summary>
    public async Task<DomainVerificationResultDto> VerifyDomainDnsAsync(MailDomain d, CancellationToken ct = default)
    {
        var serverHost = CurrentServerHostName;

        var domainPolicy = GetDomainPolicy(d.Id);
        var tenantPolicy = GetTenantPolicy(d.TenantId);
        var trackingHost  = !string.IsNullOrWhiteSpace(domainPolicy?.CustomTrackingHost) ? domainPolicy!.CustomTrackingHost
            : tenantPolicy.CustomTrackingHost;

        DkimSignerService.TryBuildDualDnsTxtRecords(d, out var dkimRsaName, out var dkimRsaValue,
            out var dkimEdName, out var dkimEdValue);
        if (dkimRsaValue is null && DkimSignerService.TryBuildDnsTxtRecord(d, out var legacyName, out var legacyValue))
        { dkimRsaName = legacyName; dkimRsaValue = legacyValue; }
        
        var postmaster = string.IsNullOrWhiteSpace(d.PostmasterAddress) ? "postmaster@" + d.Name : d.PostmasterAddress!;
        
        var spfExpected = "v=spf1 mx a:" + serverHost + " -all";
        var dmarcHost = "_dmarc." + d.Name;
        var dmarcExpected = "v=DMARC1; p=quarantine; rua=mailto:" + postmaster + "; adkim=r; aspf=r";
        
        string? verifyHost = null, verifyExpected = null;
        // Lookups that are skipped use an already-completed empty result, so a single Task.WhenAll
        // can await a fixed set of tasks.
        var ownershipTask = Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        // Ownership TXT is queried only for inactive domains; an active domain counts as owned
        // without a query.
        if (!d.IsActive)
        {
            (verifyHost, verifyExpected) = await BuildDomainOwnershipVerificationRecordAsync(d, ct).ConfigureAwait(false);
            ownershipTask = QueryTxtStringsAsync(verifyHost, ct);
        }
        
        var spfTask = QueryTxtStringsAsync(d.Name, ct);
        
        var dkimRsaTask =
            !string.IsNullOrWhiteSpace(dkimRsaName) ? QueryTxtStringsAsync(dkimRsaName!, ct) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var dkimEdTask =
            !string.IsNullOrWhiteSpace(dkimEdName)  ? QueryTxtStringsAsync(dkimEdName!,  ct)  : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        
        var dmarcTask = QueryTxtStringsAsync(dmarcHost, ct);
        var cnameTask = !string.IsNullOrWhiteSpace(trackingHost)
            ? QueryCnameTargetsAsync(trackingHost!, ct) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        // All lookups run in parallel; the helpers turn failures into empty lists, so only
        // cancellation propagates from here.
        await Task.WhenAll(ownershipTask, spfTask, dkimRsaTask, dkimEdTask, dmarcTask, cnameTask).ConfigureAwait(false);
        
        var checks = new List<DnsCheckItemDto>();
        // Active domains count as owned from the start; for inactive ones this is replaced by the
        // TXT result below.
        var ownershipVerified = d.IsActive;
        if (!d.IsActive && verifyHost is not null && verifyExpected is not null)
        {
            var obs = ownershipTask.Result;
            // Requires an exact, case-sensitive match of one whole TXT string after trimming; one
            // matching record among several is enough.
            ownershipVerified = obs.Any(t => t.Trim().Equals(verifyExpected, StringComparison.Ordinal));
            checks.Add(new("ownership", "TXT", verifyHost, verifyExpected,
                ownershipVerified, ownershipVerified ? "verified" : obs.Count > 0 ? "mismatch" : "missing",
                obs,
                ownershipVerified ? "Domain ownership TXT verification succeeded."
                    : $"Publish TXT record {verifyHost} = {verifyExpected} to verify ownership and activate this domain."));
        }

        // Only TXT strings starting with v=spf1 count.
        var spfTxts = spfTask.Result.Where(t => t.StartsWith("v=spf1",               StringComparison.OrdinalIgnoreCase) ).ToList();
        // Passes if any SPF string mentions this hostname, ' mx', ip4:, ip6: or include:;
        // spfExpected is only reported as the expected value.
        var spfOk = spfTxts.Any(t => t.Contains(serverHost, StringComparison.OrdinalIgnoreCase) || t.Contains(" mx", StringComparison.OrdinalIgnoreCase)
                         || t.Contains("ip4:", StringComparison.OrdinalIgnoreCase) || t.Contains("ip6:", StringComparison.OrdinalIgnoreCase)
                         || t.Contains("include:", StringComparison.OrdinalIgnoreCase));
        checks.Add(new("spf", "TXT", d.Name, spfExpected, spfOk, spfOk ? "verified" : spfTxts.Count > 0 ? "mismatch" : "missing",
            spfTxts, spfOk ? "SPF TXT record present." : "Publish an SPF TXT record authorizing this mail server."));
        if (!string.IsNullOrWhiteSpace(dkimRsaName) && !string.IsNullOrWhiteSpace(dkimRsaValue))
        {
            // Compares only the p= public key with whitespace removed, so different tag order,
            // spacing or extra tags still match; an expected value without p= cannot verify.
            var expectedPub = ExtractDkimPublicKey(dkimRsaValue);
            bool dkimRsaOk = expectedPub.Length > 0 && dkimRsaTask.Result.Any(obs => ExtractDkimPublicKey(obs) == expectedPub);
            checks.Add(new("dkimRsa", "TXT", dkimRsaName!, dkimRsaValue!, dkimRsaOk, dkimRsaOk ? "verified" : dkimRsaTask.Result.Count > 0 ? "mismatch" : "missing",
                dkimRsaTask.Result, dkimRsaOk ? "RSA-2048 DKIM TXT key matches." : "Publish the RSA DKIM TXT record at this selector."));
        }

        if (!string.IsNullOrWhiteSpace(dkimEdName) && !string.IsNullOrWhiteSpace(dkimEdValue))
        {
            // The Ed25519 check uses the same p= comparison as the RSA check.
            var expectedEdPub = ExtractDkimPublicKey(dkimEdValue);
            bool dkimEdOk = expectedEdPub.Length > 0 && dkimEdTask.Result.Any(obs => ExtractDkimPublicKey(obs) == expectedEdPub);
            checks.Add(new("dkimEd25519", "TXT", dkimEdName!, dkimEdValue!, dkimEdOk, dkimEdOk ? "verified" : dkimEdTask.Result.Count > 0 ? "mismatch" : "missing",
                dkimEdTask.Result, dkimEdOk ? "Ed25519 DKIM TXT key matches." : "Publish the Ed25519 DKIM TXT record at this selector."));
        }
        
        // Any v=DMARC1 record passes whatever its policy, so this check reports only verified or
        // missing.
        var dmarcTxts = dmarcTask.Result.Where(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase)).ToList();
        var dmarcOk = dmarcTxts.Count > 0;
        checks.Add(new("dmarc", "TXT", dmarcHost, dmarcExpected, dmarcOk, dmarcOk ? "verified" : "missing",
            dmarcTxts, dmarcOk ? "DMARC policy TXT record present." : $"Publish a DMARC TXT record at _dmarc.{d.Name}."));
        
        // Custom tracking host check is optional
        if (!string.IsNullOrWhiteSpace(trackingHost))
        {
            var targets = cnameTask.Result;
            // The helper lowercases targets and removes trailing dots, and CurrentServerHostName
            // is normalised the same way, so 'Mail.Example.net.' in DNS matches.
            var trackingOk = targets.Any(c => c.Equals(serverHost, StringComparison.OrdinalIgnoreCase));
            checks.Add(new("trackingCname", "CNAME", trackingHost!, serverHost, trackingOk, trackingOk ? "verified" : targets.Count > 0 ? "mismatch" : "missing", targets,
                trackingOk ? "Custom tracking CNAME points to this mail server." : $"Create a CNAME from {trackingHost} to {serverHost}."));
        
            var now        = DateTimeOffset.UtcNow;
            // Results are written only to an existing domain policy; if the host came from the
            // tenant and the domain has no policy, nothing is stored.
            await _state.UpdateAsync(s =>
            {
                var dp = s.Domains.FirstOrDefault(x => x.DomainId == d.Id);
                if (dp is not null)
                {
                    dp.TrackingVerified = trackingOk;
                    // This path only sets ownership to true and does not clear it.
                    if (ownershipVerified) dp.OwnershipVerified = true;
                    dp.LastVerifiedAtUtc = now;
                    dp.UpdatedAtUtc = now;
                }
                return s;
            }, ct).ConfigureAwait(false);
        }
        else if (!d.IsActive & ownershipVerified)
        {
            // Without a tracking host, a newly verified inactive domain still gets its ownership
            // flag stored, with a policy entry created if needed.
            var now = DateTimeOffset.UtcNow;
            await _state.UpdateAsync(s =>
            {
                var dp = s.Domains.FirstOrDefault(x => x.DomainId == d.Id);
                if (dp is null)
                {
                    dp = new DomainTrackingPolicy { DomainId = d.Id, TenantId = d.TenantId, DomainName = d.Name.ToLowerInvariant() };
                    s.Domains.Add(dp);
                }
                dp.OwnershipVerified = true;
                dp.LastVerifiedAtUtc = now;
                dp.UpdatedAtUtc = now;
                return s;
            }, ct).ConfigureAwait(false);
        }
        
        // Every check must pass; SPF and DMARC are always added, so the list is never empty here.
        var verified = checks.Count > 0 && checks.All(c => c.Verified);
        // The result carries its own timestamp, separate from the one written to state.
        return new DomainVerificationResultDto(d.Id, d.Name, DateTimeOffset.UtcNow, verified, checks, ownershipVerified);
    }

    // -- DNS helpers --
    /// <summary> Uncached TXT lookup; lookup failures yield an empty list. </summary>
    private async Task<IReadOnlyList<string>> QueryTxtStringsAsync(string host, CancellationToken ct)
    {
        try
        {
            var response = await _dns.QueryAsync(host, DnsClient.QueryType.TXT, DnsClient.QueryClass.IN, ct).ConfigureAwait(false);
            // Multiple character strings in one TXT record are joined without separators, because
            // DNS splits long values such as DKIM keys into several strings.
            return response.Answers.TxtRecords()
                .Select(r => string.Concat(r.Text).Trim())
                .Where(s => s.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes an empty list, which callers report as
            // 'missing'.
            return Array.Empty<string>();
        }
    }
    
    /// <summary> Uncached CNAME lookup returning normalized target names; lookup failures yield an empty list. </summary>
    private async Task<IReadOnlyList<string>> QueryCnameTargetsAsync(string host, CancellationToken ct)
    {
        try
        {
            var response = await _dns.QueryAsync(host, DnsClient.QueryType.CNAME, DnsClient.QueryClass.IN, ct).ConfigureAwait(false);
            // Targets are lowercased and stripped of trailing dots, the same form as
            // CurrentServerHostName, so equality checks work.
            return response.Answers.CnameRecords()
                .Select(r => r.CanonicalName.Value.Trim().TrimEnd('.').ToLowerInvariant())
                .Where(s => s.Length > 0)
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // As with TXT lookups, failures read as no CNAME present.
            return Array.Empty<string>();
        }
    }

    /// <summary> Pulls the base64 body of the <c>p=</c> tag out of a DKIM TXT record, whitespace removed </summary>
    private static string ExtractDkimPublicKey(string txt)
    {
        // Splits on ';' and trims each part, so 'v=DKIM1; k=rsa; p=ABC DEF' yields 'ABCDEF'; the
        // first p= segment wins.
        foreach (var segment in txt.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (segment.StartsWith("p=", StringComparison.OrdinalIgnoreCase))
                return string.Concat(segment[2..].Where(c => !char.IsWhiteSpace(c)));
        // An empty result makes the DKIM comparisons in VerifyDomainDnsAsync fail.
        return string.Empty;
    }

    /// <summary>
    /// Root object persisted and replicated by the cluster store; both lists start empty.
    /// </summary>
    public sealed class EspTrackingPolicyState
    {
        public int Version { get; set; } = 1;
        public List<TenantTrackingPolicy> Tenants { get; set; } = new();
        public List<DomainTrackingPolicy> Domains { get; set; } = new();
    }

    /// <summary>
    /// The short names are part of the signed format: renaming s or r makes old tokens deserialise
    /// them as Guid.Empty, and verification rejects them.
    /// </summary>
    private sealed record OpenTokenPayload(Guid s, Guid r, long t);

    /// <summary>
    /// exp defaults to 0, which VerifyClickTokenAsync treats as no expiry.
    /// </summary>
    private sealed record ClickTokenPayload(Guid s, Guid r, string u, long exp = 0);
}
