/*
 * Keeps per-domain settings for mail domains whose mailboxes are split between this server and a
 * remote mail system, and answers routing, availability and migration questions from them.
 * Settings live in a cluster-shared JSON state store. Write paths mutate that state inside
 * `_state.UpdateAsync`, then adjust the in-memory caches and publish a server event. The
 * synchronous routing path reads `_state.Current` directly and decides whether to relay a
 * recipient, using a hop-count header to stop mail loops. Free/busy lookups go to EWS SOAP or
 * Microsoft Graph `getSchedule` and are cached per domain, address and window. Pre-flight checks,
 * cutover and rollback move a domain between the Coexistence and CutoverComplete modes.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed partial class SplitDomainCoexistenceService : BackgroundService, ISplitDomainRouter
{
    /// <summary>
    /// Header name used for hop counting whenever a config has no usable loop-guard header of its
    /// own. The upsert path, route decisions and masked views all fall back to it.
    /// </summary>
    public const string DefaultLoopGuardHeader = "X-Evribex-Split-Hop";
    /// <summary>
    /// Base URL used when the Graph protocol is selected and no EndpointUrl is stored. The token
    /// scope is also derived from the endpoint's scheme and authority.
    /// </summary>
    public const string DefaultGraphEndpointUrl = "https://graph.microsoft.com/v1.0";
    /// <summary>
    /// Named client used for every Graph call, including the token request, and for EWS calls
    /// unless untrusted certificates are allowed.
    /// </summary>
    public const string HttpClientName = "SplitDomainCoexistence";
    /// <summary>
    /// Named client chosen for EWS requests only when the domain's `AllowUntrustedCertificate` flag
    /// is set.
    /// </summary>
    public const string HttpClientInsecureName = "SplitDomainCoexistenceInsecure";
    /// <summary>
    /// Key and invalidation scope handed to ClusterJsonStateStore, which uses them to share and
    /// refresh this state across the cluster.
    /// </summary>
    public const string ClusterKvKey = "coexistence:split-domain:v1";
    public const string ClusterInvalidateScope = "split-domain-coexistence";
    /// <summary>
    /// Placeholder returned in masked views in place of a stored secret, so views show that a
    /// secret exists without exposing it.
    /// </summary>
    public const string MaskedSecretDisplay = "********";

    /// <summary>
    /// Caps the newest-first audit note list kept by cutover and rollback. The free/busy query also
    /// reuses it to keep at most 40 distinct addresses.
    /// </summary>
    private const int MaxAuditNotes = 40;
    /// <summary>
    /// Size threshold for the free/busy cache. When it is reached, CacheFreeBusyResult first
    /// removes expired entries and clears the whole cache if it is still full.
    /// </summary>
    private const int MaxFreeBusyCacheEntries = 2048;

    /// <summary>
    /// Used only to build the EWS request. The response parser matches elements by local name, so
    /// it accepts any namespace prefix or URI.
    /// </summary>
    private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace EwsTypesNs = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace EwsMessagesNs = "http://schemas.microsoft.com/exchange/services/2006/messages";

    /// <summary>
    /// Options for the persisted state file: indented output, case-insensitive property names, and
    /// enums written as names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Web defaults give camelCase names for the Graph getSchedule request body built from an
    /// anonymous object.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IMailStore _mailStore;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SplitDomainCoexistenceService> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Holds one SplitDomainConfig per normalized domain name. Read paths use `Current` without
    /// locking. Write paths pass a synchronous mutator to UpdateAsync that edits and returns the
    /// state.
    /// </summary>
    private readonly ClusterJsonStateStore<SplitDomainCoexistenceState> _state;

    /// <summary>
    /// Relay passwords keyed by domain. Each entry stores the protected value next to its
    /// plaintext, so a lookup can tell that the stored ciphertext has changed and the plaintext is
    /// stale.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ProtectedSecret, string Plaintext)> _relayPasswordCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys come from BuildFreeBusyCacheKey and start with "domain|", which lets
    /// InvalidateFreeBusyCacheForDomain drop one domain by prefix.
    /// </summary>
    private readonly ConcurrentDictionary<string, FreeBusyCacheEntry> _freeBusyCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Graph access tokens keyed by tenant, client and a hash prefix of the client secret. Keys are
    /// compared ordinally because the hex hash part is case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedGraphToken> _graphTokenCache = new(StringComparer.Ordinal);

    /// <summary>
    /// When set, ProbeRelayReachabilityAsync returns this delegate's result and opens no TCP
    /// connection.
    /// </summary>
    public Func<string, int, CoexistenceRelayTlsMode, CancellationToken, Task<RelayReachabilityResult>>? RelayProbeOverride { get; set; }

    public SplitDomainCoexistenceService(
        IMailStore mailStore,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ServerSecretKeyring keyring,
        IHttpClientFactory httpClientFactory,
        ILogger<SplitDomainCoexistenceService> logger,
        TimeProvider? timeProvider = null)
    {
        _mailStore = mailStore;
        _cluster = cluster;
        _eventBus = eventBus;
        _keyring = keyring;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        // Every timestamp in this class comes from this provider, so an injected provider controls
        // cache expiry, token reuse and audit times.
        _time = timeProvider ?? TimeProvider.System;
        // The state file sits in the configured data directory. The store also takes the cluster
        // key, scope and JSON options so each node reads the same document.
        _state = new ClusterJsonStateStore<SplitDomainCoexistenceState>(
            Path.Combine(storageOptions.Value.DataDirectory, "split-domain-coexistence.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            StateJson);
    }

    /// <summary>
    /// Runs for the host's lifetime: it loads state, warms the relay password cache, then listens
    /// for state changes until shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // State is loaded from the cluster before warm-up, so the passwords that get decrypted
            // belong to the current configuration.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await WarmRelayPasswordCacheAsync(stoppingToken).ConfigureAwait(false);
            // The callback clears both caches when the store reacts to a change. Relay passwords
            // then refill lazily through ResolveRelayPasswordSync, and free/busy entries refill on
            // the next query.
            await _state.ListenAsync(_eventBus, stoppingToken, () =>
            {
                _relayPasswordCache.Clear();
                _freeBusyCache.Clear();
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns a snapshot array sorted case-insensitively by domain name, so later state changes do
    /// not alter a list already handed out.
    /// </summary>
    public IReadOnlyList<SplitDomainConfig> ListConfigs()
    {
        return _state.Current.Domains.Values
            .OrderBy(d => d.DomainName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public SplitDomainConfig? GetConfig(string domainName)
    {
        // A null, blank or dot-only name normalizes to empty and yields null without touching the
        // dictionary.
        var key = NormalizeDomain(domainName);
        if (key.Length == 0)
        {
            return null;
        }

        return _state.Current.Domains.TryGetValue(key, out var cfg) ? cfg : null;
    }

    /// <summary>
    /// Applies a partial update: any request field left null keeps the stored value, and clear
    /// flags take precedence over supplied secrets. Secrets are protected before UpdateAsync
    /// because the mutator is synchronous. Afterwards the relay password cache is realigned, the
    /// domain's free/busy cache is dropped and an event is published.
    /// </summary>
    public async Task<SplitDomainConfig> UpsertConfigAsync(
        string domainName,
        SplitDomainUpsertRequest req,
        string? actorEmail = null,
        CancellationToken ct = default)
    {
        var cleanDomain = NormalizeDomain(domainName);
        // Rejects names that fail IsValidDomainName after normalization. For example,
        // "Example.COM." becomes "example.com" and passes, while "localhost" fails because it has
        // no dot.
        if (!IsValidDomainName(cleanDomain))
        {
            throw new ArgumentException("Invalid domain name.", nameof(domainName));
        }

        string? newProtectedRelayPwd = null;
        // A new relay password is protected only when the request does not also ask to clear it.
        // The clear flag wins in the mutator below as well.
        if (!req.ClearRemoteRelayPassword && !string.IsNullOrEmpty(req.RemoteRelayPassword))
        {
            newProtectedRelayPwd = await _keyring.ProtectAsync(RelaySecretPurpose(cleanDomain), req.RemoteRelayPassword!, ct).ConfigureAwait(false);
        }

        string? newProtectedFbSecret = null;
        // Matches only a non-null free/busy DTO whose ClearSecret is false and whose Secret is
        // non-empty.
        if (req.FreeBusyFederation is { ClearSecret: false, Secret.Length: > 0 } fbDto)
        {
            newProtectedFbSecret = await _keyring.ProtectAsync(FreeBusySecretPurpose(cleanDomain), fbDto.Secret!, ct).ConfigureAwait(false);
        }

        // One timestamp is shared by CreatedAtUtc, UpdatedAtUtc and the published event, so they
        // agree exactly.
        var nowUtc = _time.GetUtcNow();
        SplitDomainConfig? saved = null;

        await _state.UpdateAsync(state =>
        {
            // Domains can be null in deserialized state, so it is recreated here with the same
            // case-insensitive comparer.
            state.Domains ??= new(StringComparer.OrdinalIgnoreCase);
            var isNew = !state.Domains.TryGetValue(cleanDomain, out var cfg);
            // A new config gets its creation time here. An existing one keeps it, and its name is
            // rewritten to the normalized form on the next line.
            cfg ??= new SplitDomainConfig { DomainName = cleanDomain, CreatedAtUtc = nowUtc };
            cfg.DomainName = cleanDomain;

            if (req.Mode is { } mode)
            {
                cfg.Mode = mode;
            }

            if (req.RemotePlatform is { } platform)
            {
                cfg.RemotePlatform = platform;
            }

            if (req.RemoteRelayHost is not null)
            {
                cfg.RemoteRelayHost = NormalizeHost(req.RemoteRelayHost);
            }

            if (req.RemoteRelayPort is { } port)
            {
                // Checked inside the mutator, so an out-of-range port throws while the state is
                // being edited. Values from 1 to 65535 are accepted.
                if (port <= 0 || port > 65535)
                {
                    throw new ArgumentOutOfRangeException(nameof(req), "RemoteRelayPort must be between 1 and 65535.");
                }

                cfg.RemoteRelayPort = port;
            }

            if (req.RemoteRelayTlsMode is { } tlsMode)
            {
                cfg.RemoteRelayTlsMode = tlsMode;
            }

            if (req.RemoteRelayUsername is not null)
            {
                // A whitespace-only username clears the stored one to null. Any other value is
                // trimmed.
                cfg.RemoteRelayUsername = NullIfWhiteSpace(req.RemoteRelayUsername);
            }

            // Clearing takes priority: if the request sets ClearRemoteRelayPassword and also
            // carries a password, the password is dropped.
            if (req.ClearRemoteRelayPassword)
            {
                cfg.RemoteRelayPasswordProtected = null;
            }
            else if (newProtectedRelayPwd is not null)
            {
                cfg.RemoteRelayPasswordProtected = newProtectedRelayPwd;
            }

            // A provided header is validated. An empty string resets to the default, and invalid
            // characters throw. When the field is omitted, a missing stored header is backfilled
            // with the default.
            if (req.LoopGuardHeader is not null)
            {
                var header = ValidateLoopGuardHeader(req.LoopGuardHeader);
                cfg.LoopGuardHeader = header;
            }
            else if (string.IsNullOrWhiteSpace(cfg.LoopGuardHeader))
            {
                cfg.LoopGuardHeader = DefaultLoopGuardHeader;
            }

            if (req.MaxHopCount is { } hops)
            {
                // Clamped rather than rejected. For example, 0 becomes 1 and 25 becomes 10, which
                // matches the 1..10 range the router enforces.
                cfg.MaxHopCount = Math.Clamp(hops, 1, 10);
            }

            if (req.KnownRemoteMailboxes is not null)
            {
                // Replaces the whole list. Bare local parts get this domain appended, entries for
                // other domains are dropped, and the result is de-duplicated and sorted.
                cfg.KnownRemoteMailboxes = NormalizeMailboxList(req.KnownRemoteMailboxes, cleanDomain);
            }

            if (req.ForwardAllUnknownLocalUsers is { } fwdAll)
            {
                cfg.ForwardAllUnknownLocalUsers = fwdAll;
            }

            // Ensures a free/busy sub-config exists even when the request carries none, so readers
            // can skip a null check after an upsert.
            cfg.FreeBusyFederation ??= new FreeBusyFederationConfig();
            if (req.FreeBusyFederation is { } fbUpsert)
            {
                if (fbUpsert.Enabled is { } fbEnabled)
                {
                    cfg.FreeBusyFederation.Enabled = fbEnabled;
                }

                if (fbUpsert.Protocol is { } proto)
                {
                    cfg.FreeBusyFederation.Protocol = proto;
                }

                if (fbUpsert.EndpointUrl is not null)
                {
                    var trimmedUrl = fbUpsert.EndpointUrl.Trim();
                    // An empty URL is allowed and clears the endpoint. Queries then fall back to
                    // the Graph default, or report an invalid endpoint when the protocol is EWS.
                    if (trimmedUrl.Length > 0 && !IsValidEndpointUrl(trimmedUrl))
                    {
                        throw new ArgumentException("Free/Busy EndpointUrl must be a valid http or https URL.", nameof(req));
                    }

                    cfg.FreeBusyFederation.EndpointUrl = trimmedUrl;
                }

                if (fbUpsert.TenantId is not null)
                {
                    cfg.FreeBusyFederation.TenantId = NullIfWhiteSpace(fbUpsert.TenantId);
                }

                if (fbUpsert.ClientId is not null)
                {
                    cfg.FreeBusyFederation.ClientId = NullIfWhiteSpace(fbUpsert.ClientId);
                }

                if (fbUpsert.Username is not null)
                {
                    cfg.FreeBusyFederation.Username = NullIfWhiteSpace(fbUpsert.Username);
                }

                if (fbUpsert.ClearSecret)
                {
                    cfg.FreeBusyFederation.SecretProtected = null;
                }
                else if (newProtectedFbSecret is not null)
                {
                    cfg.FreeBusyFederation.SecretProtected = newProtectedFbSecret;
                }

                if (fbUpsert.CacheSeconds is { } cacheSec)
                {
                    // 0 disables caching for this domain. Larger values are capped at one hour.
                    cfg.FreeBusyFederation.CacheSeconds = Math.Clamp(cacheSec, 0, 3600);
                }

                if (fbUpsert.AllowUntrustedCertificate is { } trustSelfSigned)
                {
                    cfg.FreeBusyFederation.AllowUntrustedCertificate = trustSelfSigned;
                }
            }

            // Ensures a cutover-state object exists so the delta-sync date and later pre-flight
            // results have somewhere to live.
            cfg.CutoverState ??= new SplitDomainCutoverState();
            if (req.LastDeltaSyncUtc is { } deltaDate)
            {
                cfg.CutoverState.LastDeltaSyncUtc = deltaDate;
            }

            if (isNew)
            {
                cfg.CreatedAtUtc = nowUtc;
            }

            cfg.UpdatedAtUtc = nowUtc;
            // A blank actor keeps the previous UpdatedBy instead of erasing it.
            cfg.UpdatedBy = NullIfWhiteSpace(actorEmail) ?? cfg.UpdatedBy;

            state.Domains[cleanDomain] = cfg;
            saved = cfg;
            return state;
        }, ct).ConfigureAwait(false);

        // Keeps the relay cache in step with the saved config. With no stored secret the entry is
        // removed. A newly supplied password is cached with its new ciphertext, so the next route
        // lookup needs no decryption. Otherwise the entry is dropped and refilled on the next
        // lookup.
        if (string.IsNullOrWhiteSpace(saved!.RemoteRelayPasswordProtected))
        {
            _relayPasswordCache.TryRemove(cleanDomain, out _);
        }
        else if (!req.ClearRemoteRelayPassword && !string.IsNullOrEmpty(req.RemoteRelayPassword))
        {
            _relayPasswordCache[cleanDomain] = (saved.RemoteRelayPasswordProtected, req.RemoteRelayPassword);
        }
        else
        {
            _relayPasswordCache.TryRemove(cleanDomain, out _);
        }

        // Endpoint, credentials or mode may have changed, so cached availability for this domain
        // is discarded.
        InvalidateFreeBusyCacheForDomain(cleanDomain);

        // The event text lists mode, host and port but no secret material.
        _eventBus.Publish(new MailServerEvent(
            nowUtc,
            "Coexistence",
            $"Split-domain config saved for {cleanDomain} (mode={saved.Mode}, relay={saved.RemoteRelayHost}:{saved.RemoteRelayPort}) by {actorEmail ?? "system"}."));

        return saved;
    }

    /// <summary>
    /// Returns false for an empty name or a domain with no stored config. Caches are cleared and an
    /// event is published only when an entry was actually removed.
    /// </summary>
    public async Task<bool> DeleteConfigAsync(string domainName, string? actorEmail = null, CancellationToken ct = default)
    {
        var cleanDomain = NormalizeDomain(domainName);
        if (cleanDomain.Length == 0)
        {
            return false;
        }

        var removed = false;
        await _state.UpdateAsync(state =>
        {
            if (state.Domains is not null && state.Domains.Remove(cleanDomain))
            {
                removed = true;
            }

            return state;
        }, ct).ConfigureAwait(false);

        if (removed)
        {
            _relayPasswordCache.TryRemove(cleanDomain, out _);
            InvalidateFreeBusyCacheForDomain(cleanDomain);
            _eventBus.Publish(new MailServerEvent(
                _time.GetUtcNow(),
                "Coexistence",
                $"Split-domain config deleted for {cleanDomain} by {actorEmail ?? "system"}."));
        }

        return removed;
    }

    /// <summary>
    /// Builds an admin view even when no config exists, falling back to defaults. The domain name
    /// comes from the config, then the local domain, then the normalized fallback. Secrets appear
    /// only as a has-secret flag plus the mask. Hop count and cache seconds are clamped to the same
    /// ranges the runtime uses.
    /// </summary>
    public static SplitDomainConfigView ToMaskedView(
        SplitDomainConfig? cfg,
        MailDomain? localDomain,
        string? fallbackDomainName = null)
    {
        var domainName = cfg?.DomainName ?? localDomain?.Name ?? NormalizeDomain(fallbackDomainName ?? string.Empty);
        var effective = cfg ?? new SplitDomainConfig { DomainName = domainName };

        var fbCfg = effective.FreeBusyFederation ?? new FreeBusyFederationConfig();

        var hasRelayPwd = !string.IsNullOrWhiteSpace(effective.RemoteRelayPasswordProtected);
        var hasFbSecret = !string.IsNullOrWhiteSpace(fbCfg.SecretProtected);

        // Arguments are positional, so their order must match the SplitDomainConfigView record's
        // parameter order.
        return new SplitDomainConfigView(
            domainName,
            cfg is not null,
            localDomain is not null,
            localDomain?.IsActive ?? false,
            localDomain?.TenantId,
            effective.Mode,
            effective.RemotePlatform,
            effective.RemoteRelayHost,
            effective.RemoteRelayPort,
            effective.RemoteRelayTlsMode,
            effective.RemoteRelayUsername,
            hasRelayPwd,
            hasRelayPwd ? MaskedSecretDisplay : string.Empty,
            string.IsNullOrWhiteSpace(effective.LoopGuardHeader) ? DefaultLoopGuardHeader : effective.LoopGuardHeader,
            Math.Clamp(effective.MaxHopCount, 1, 10),
            effective.KnownRemoteMailboxes ?? new List<string>(),
            effective.ForwardAllUnknownLocalUsers,
            new FreeBusyFederationMaskedView(
                fbCfg.Enabled,
                fbCfg.Protocol,
                fbCfg.EndpointUrl,
                fbCfg.TenantId,
                fbCfg.ClientId,
                fbCfg.Username,
                hasFbSecret,
                hasFbSecret ? MaskedSecretDisplay : string.Empty,
                Math.Clamp(fbCfg.CacheSeconds, 0, 3600),
                fbCfg.AllowUntrustedCertificate),
            effective.CutoverState ?? new SplitDomainCutoverState(),
            cfg?.CreatedAtUtc,
            cfg?.UpdatedAtUtc,
            cfg?.UpdatedBy);
    }

    /// <summary>
    /// Implements the router contract by copying the internal decision field by field, with the TLS
    /// mode passed as its enum name string.
    /// </summary>
    SplitDomainRouteDecision ISplitDomainRouter.TryResolveSplitRoute(
        string? recipientEmail,
        IReadOnlyDictionary<string, string>? incomingHeaders)
    {
        var node = TryResolveSplitRoute(recipientEmail, incomingHeaders);
        return new SplitDomainRouteDecision(
            node.ShouldRelayToRemote,
            node.LoopDetected,
            node.RemoteHost,
            node.RemotePort,
            node.TlsMode.ToString(),
            node.Username,
            node.Password,
            node.LoopHeaderName,
            node.NextHopValue,
            node.Reason,
            node.MatchedDomain,
            node.ObservedHopCount,
            node.MaxHopCount);
    }

    /// <summary>
    /// Decides synchronously whether a recipient is relayed to the remote host. The checks run in a
    /// fixed order: address shape, configured domain, mode, relay host, recipient eligibility, then
    /// hop count. Each early exit returns a non-relay decision with a reason. Decisions for
    /// unparseable or unconfigured recipients use port 25, StartTlsRequired and a hop limit of 2.
    /// </summary>
    public SplitRouteDecision TryResolveSplitRoute(string? recipientEmail, IReadOnlyDictionary<string, string>? incomingHeaders = null)
    {
        // The address is reduced to its bare lowercase form, so display names and angle brackets
        // do not affect matching.
        var bare = MailDeliveryPipeline.ExtractBareEmail(recipientEmail ?? string.Empty).Trim().ToLowerInvariant();
        var atIdx = bare.LastIndexOf('@');
        // The '@' must be neither the first nor the last character. "@example.com" and "user@"
        // both fail here.
        if (atIdx <= 0 || atIdx >= bare.Length - 1)
        {
            return new SplitRouteDecision(false, false, null, 25, CoexistenceRelayTlsMode.StartTlsRequired, null, null, DefaultLoopGuardHeader, null, "Invalid recipient email address.", null, 0, 2);
        }

        var domain = bare[(atIdx + 1)..];

        if (!_state.Current.Domains.TryGetValue(domain, out var cfg))
        {
            return new SplitRouteDecision(false, false, null, 25, CoexistenceRelayTlsMode.StartTlsRequired, null, null, DefaultLoopGuardHeader, null, $"Domain '{domain}' has no split-domain coexistence configuration.", domain, 0, 2);
        }

        // The stored header is trimmed and the default replaces a blank one. The same name is used
        // for reading hops and for the next-hop header.
        var loopHeader = string.IsNullOrWhiteSpace(cfg.LoopGuardHeader) ? DefaultLoopGuardHeader : cfg.LoopGuardHeader.Trim();
        // Stored values outside 1..10 are clamped here as well, so hand-edited state cannot
        // disable the loop guard.
        var maxHops = Math.Clamp(cfg.MaxHopCount, 1, 10);

        if (cfg.Mode == SplitDomainMode.Disabled)
        {
            return new SplitRouteDecision(false, false, null, cfg.RemoteRelayPort, cfg.RemoteRelayTlsMode, null, null, loopHeader, null, "Split-domain coexistence is disabled for this domain.", cfg.DomainName, 0, maxHops);
        }

        if (cfg.Mode == SplitDomainMode.CutoverComplete)
        {
            return new SplitRouteDecision(false, false, null, cfg.RemoteRelayPort, cfg.RemoteRelayTlsMode, null, null, loopHeader, null, "Domain cutover is complete; evribex is authoritative local.", cfg.DomainName, 0, maxHops);
        }

        // Relaying needs a host. Without one the recipient is treated as not relayable, even in
        // Coexistence mode.
        if (string.IsNullOrWhiteSpace(cfg.RemoteRelayHost))
        {
            return new SplitRouteDecision(false, false, null, cfg.RemoteRelayPort, cfg.RemoteRelayTlsMode, null, null, loopHeader, null, "Remote relay host is not configured.", cfg.DomainName, 0, maxHops);
        }

        // Known mailboxes match on the whole lowercase address, case-insensitively.
        var isKnown = cfg.KnownRemoteMailboxes is { Count: > 0 }
                      && cfg.KnownRemoteMailboxes.Any(m => string.Equals(m, bare, StringComparison.OrdinalIgnoreCase));

        // A recipient is relayed only if it is listed, or if the domain forwards all unknown
        // users. Otherwise the decision is returned without relaying.
        if (!isKnown && !cfg.ForwardAllUnknownLocalUsers)
        {
            return new SplitRouteDecision(false, false, null, cfg.RemoteRelayPort, cfg.RemoteRelayTlsMode, null, null, loopHeader, null, $"Recipient '{bare}' is not listed in KnownRemoteMailboxes and ForwardAllUnknownLocalUsers is disabled.", cfg.DomainName, 0, maxHops);
        }

        // Counts hops already taken, then compares with the limit. With a limit of 2, a header
        // holding "1, 2" gives an observed count of 2, which is blocked as a loop.
        var observedHops = ParseObservedHopCount(incomingHeaders, loopHeader);
        if (observedHops >= maxHops)
        {
            // A loop decision still carries the host and port for diagnostics, but
            // ShouldRelayToRemote is false and LoopDetected is true.
            return new SplitRouteDecision(false, true, cfg.RemoteRelayHost, cfg.RemoteRelayPort, cfg.RemoteRelayTlsMode, null, null, loopHeader, null, $"Mail loop detected: header '{loopHeader}' observed hop count ({observedHops}) reached max limit ({maxHops}).", cfg.DomainName, observedHops, maxHops);
        }

        // The outgoing header value is one more than the observed count. With no header present
        // the observed count is 0, so "1" is sent.
        var nextHop = observedHops + 1;
        // Uses the cached plaintext when its ciphertext still matches the config. On a miss it
        // decrypts synchronously, which blocks this call.
        var resolvedPassword = ResolveRelayPasswordSync(cfg);

        return new SplitRouteDecision(
            true,
            false,
            cfg.RemoteRelayHost,
            cfg.RemoteRelayPort,
            cfg.RemoteRelayTlsMode,
            cfg.RemoteRelayUsername,
            resolvedPassword,
            loopHeader,
            nextHop.ToString(CultureInfo.InvariantCulture),
            isKnown
                ? $"Recipient '{bare}' matched KnownRemoteMailboxes; relaying to {cfg.RemoteRelayHost}:{cfg.RemoteRelayPort} (hop {nextHop}/{maxHops})."
                : $"Unknown local user '{bare}' under active coexistence domain; relaying to {cfg.RemoteRelayHost}:{cfg.RemoteRelayPort} (hop {nextHop}/{maxHops}).",
            cfg.DomainName,
            observedHops,
            maxHops);
    }

    /// <summary>
    /// Dry-runs routing for one address without sending mail. An active, non-deleted local
    /// principal is reported as local delivery first. Otherwise the router decision is mapped to
    /// LoopBlocked, RelayToRemote or Reject550, each with an SMTP-style preview line.
    /// </summary>
    public async Task<SplitRouteSimulationResult> SimulateRouteAsync(
        string domainName,
        string? recipientEmail,
        IReadOnlyDictionary<string, string>? incomingHeaders = null,
        CancellationToken ct = default)
    {
        var cleanDomain = NormalizeDomain(domainName);
        var bareInput = recipientEmail ?? string.Empty;
        var bare = MailDeliveryPipeline.ExtractBareEmail(bareInput).Trim().ToLowerInvariant();
        if (!bare.Contains('@') && bare.Length > 0 && cleanDomain.Length > 0)
        {
            bare = string.Concat(bare, "@", cleanDomain);
        }

        var cfg = GetConfig(cleanDomain);
        // Uses the same header and hop rules as the router, with a limit of 2 when the domain has
        // no config, so the preview shows the counts the router would use.
        var loopHeader = string.IsNullOrWhiteSpace(cfg?.LoopGuardHeader) ? DefaultLoopGuardHeader : cfg!.LoopGuardHeader.Trim();
        var maxHops = Math.Clamp(cfg?.MaxHopCount ?? 2, 1, 10);
        var observedHops = ParseObservedHopCount(incomingHeaders, loopHeader);

        // The local mailbox lookup runs only for a complete address, and it takes precedence over
        // every split-domain setting.
        if (bare.Contains('@'))
        {
            var principal = await _mailStore.GetPrincipalByAddressAsync(bare, ct).ConfigureAwait(false);
            if (principal is { IsActive: true, DeletedAtUtc: null })
            {
                return new SplitRouteSimulationResult(
                    Outcome: "DeliverLocal",
                    RecipientEmail: bare,
                    DomainName: cleanDomain,
                    DeliveredLocally: true,
                    LocalPrincipalDisplayName: string.IsNullOrWhiteSpace(principal.DisplayName) ? principal.Name : principal.DisplayName,
                    ShouldRelayToRemote: false,
                    LoopDetected: false,
                    RemoteHost: null,
                    RemotePort: 0,
                    TlsMode: cfg?.RemoteRelayTlsMode ?? CoexistenceRelayTlsMode.StartTlsRequired,
                    HasRelayAuth: false,
                    LoopHeaderName: loopHeader,
                    ObservedHopCount: observedHops,
                    MaxHopCount: maxHops,
                    NextHopValue: null,
                    SmtpPreview: "250 2.0.0 Delivered to local evribex mailbox",
                    Reason: $"Mailbox '{bare}' exists locally in evribex ({principal.DisplayName}); delivered locally without relaying.");
            }
        }

        // The router resolves the domain from the address itself, so a recipient under a different
        // domain is judged by that domain's config, not by cleanDomain.
        var decision = TryResolveSplitRoute(bare, incomingHeaders);
        if (decision.LoopDetected)
        {
            return new SplitRouteSimulationResult(
                "LoopBlocked",
                bare,
                cleanDomain,
                false,
                null,
                false,
                true,
                decision.RemoteHost,
                decision.RemotePort,
                decision.TlsMode,
                (!string.IsNullOrWhiteSpace(cfg?.RemoteRelayUsername) || !string.IsNullOrWhiteSpace(cfg?.RemoteRelayPasswordProtected)),
                decision.LoopHeaderName,
                decision.ObservedHopCount,
                decision.MaxHopCount,
                null,
                "554 5.4.6 Too many hops (split-domain mail loop prevented)",
                decision.Reason);
        }
        if (decision.ShouldRelayToRemote)
        {
            return new SplitRouteSimulationResult(
                "RelayToRemote",
                bare,
                cleanDomain,
                false,
                null,
                true,
                false,
                decision.RemoteHost,
                decision.RemotePort,
                decision.TlsMode,
                (!string.IsNullOrWhiteSpace(decision.Username) || !string.IsNullOrWhiteSpace(decision.Password)),
                decision.LoopHeaderName,
                decision.ObservedHopCount,
                decision.MaxHopCount,
                decision.NextHopValue,
                $"250 2.1.5 Queued for split-domain relay to {decision.RemoteHost}:{decision.RemotePort} ({decision.LoopHeaderName}: {decision.NextHopValue})",
                decision.Reason);
        }

        // Every other non-relay outcome, including disabled mode, completed cutover and unlisted
        // recipients, is previewed as a 550 reject. The decision's reason explains which case
        // applied.
        return new SplitRouteSimulationResult(
            "Reject550",
            bare,
            cleanDomain,
            false,
            null,
            false,
            false,
            null,
            decision.RemotePort,
            decision.TlsMode,
            false,
            decision.LoopHeaderName,
            decision.ObservedHopCount,
            decision.MaxHopCount,
            null,
            "550 5.1.1 User unknown in local recipient table",
            decision.Reason);
    }

    /// <summary>
    /// Returns availability for remote mailboxes of a domain. It normalizes the window and
    /// addresses, checks config and mode, serves unexpired cache hits, and sends the rest to the
    /// remote server in one call. Results come back in request order. A failed remote call marks
    /// the result degraded and gives each uncached address an error entry, while cache hits are
    /// still returned.
    /// </summary>
    public async Task<RemoteFreeBusyQueryResult> QueryRemoteFreeBusyAsync(
        string domainName,
        IReadOnlyList<string> remoteEmails,
        DateTimeOffset windowStartUtc,
        DateTimeOffset windowEndUtc,
        CancellationToken ct = default,
        bool bypassModeCheck = false,
        bool bypassCache = false)
    {
        var cleanDomain = NormalizeDomain(domainName);
        var start = windowStartUtc.ToUniversalTime();
        var end = windowEndUtc.ToUniversalTime();
        // An empty or inverted window becomes one day from the start. For example, a start of
        // 10:00 with an end of 09:00 becomes 10:00 to 10:00 the next day.
        if (end <= start)
        {
            end = start.AddDays(1);
        }

        // Windows longer than 42 days are cut to 42 days after the start.
        if ((end - start) > TimeSpan.FromDays(42))
        {
            end = start.AddDays(42);
        }

        // Entries without '@' are dropped, duplicates are removed case-insensitively, and the
        // first 40 remaining addresses are kept.
        var normalizedEmails = (remoteEmails ?? Array.Empty<string>())
            .Select(e => MailDeliveryPipeline.ExtractBareEmail(e ?? string.Empty).Trim().ToLowerInvariant())
            .Where(e => e.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxAuditNotes)
            .ToArray();

        if (normalizedEmails.Length == 0)
        {
            // With no usable addresses, nothing is looked up and the protocol is reported as
            // "none".
            return new RemoteFreeBusyQueryResult(cleanDomain, "none", start, end, Array.Empty<RemoteFreeBusyPersonResult>(), false);
        }

        if (!_state.Current.Domains.TryGetValue(cleanDomain, out var cfg))
        {
            return new RemoteFreeBusyQueryResult(cleanDomain, "none", start, end, normalizedEmails.Select(e => new RemoteFreeBusyPersonResult(e, "not_configured", Array.Empty<RemoteFreeBusySlot>(), false, "Domain has no coexistence configuration.")).ToArray(), false, "Domain has no split-domain coexistence configuration.");
        }

        var fb = cfg.FreeBusyFederation ?? new FreeBusyFederationConfig();
        // Any protocol other than MicrosoftGraph is reported and queried as EWS.
        var protocolName = fb.Protocol == FreeBusyFederationProtocol.MicrosoftGraph ? nameof(FreeBusyFederationProtocol.MicrosoftGraph) : nameof(FreeBusyFederationProtocol.Ews);

        // Unless bypassModeCheck is set, only domains in Coexistence mode are queried. Other modes
        // yield not_configured entries carrying a mode-specific message.
        if (!bypassModeCheck && cfg.Mode != SplitDomainMode.Coexistence)
        {
            var modeMsg = cfg.Mode == SplitDomainMode.CutoverComplete
                ? "Domain cutover is complete; all mailboxes are authoritative local."
                : "Split-domain coexistence is disabled for this domain.";

            return new RemoteFreeBusyQueryResult(cleanDomain, protocolName, start, end, normalizedEmails.Select(e => new RemoteFreeBusyPersonResult(e, "not_configured", Array.Empty<RemoteFreeBusySlot>(), false, modeMsg)).ToArray(), false, modeMsg);
        }

        if (!fb.Enabled)
        {
            return new RemoteFreeBusyQueryResult(cleanDomain, protocolName, start, end, normalizedEmails.Select(e => new RemoteFreeBusyPersonResult(e, "not_configured", Array.Empty<RemoteFreeBusySlot>(), false, "Free/Busy federation is disabled.")).ToArray(), false, "Free/Busy federation is disabled for this domain.");
        }

        // EWS has no default endpoint, so an empty EWS URL fails validation below and returns a
        // degraded error result.
        var effectiveEndpoint = !string.IsNullOrWhiteSpace(fb.EndpointUrl)
            ? fb.EndpointUrl.Trim()
            : (fb.Protocol == FreeBusyFederationProtocol.MicrosoftGraph ? DefaultGraphEndpointUrl : string.Empty);

        if (!IsValidEndpointUrl(effectiveEndpoint))
        {
            return new RemoteFreeBusyQueryResult(cleanDomain, protocolName, start, end, normalizedEmails.Select(e => new RemoteFreeBusyPersonResult(e, "error", Array.Empty<RemoteFreeBusySlot>(), false, "Invalid Free/Busy endpoint URL.")).ToArray(), true, "Free/Busy federation endpoint URL is missing or invalid.");
        }

        var nowUtc = _time.GetUtcNow();
        var cacheSeconds = Math.Clamp(fb.CacheSeconds, 0, 3600);

        var resultsByEmail = new Dictionary<string, RemoteFreeBusyPersonResult>(StringComparer.OrdinalIgnoreCase);
        var uncached = new List<string>(normalizedEmails.Length);

        foreach (var email in normalizedEmails)
        {
            // A cache hit needs caching enabled, no bypass, and an unexpired entry. An expired
            // entry stays in place until a fresh "ok" result overwrites it.
            if (!bypassCache && cacheSeconds > 0 && _freeBusyCache.TryGetValue(BuildFreeBusyCacheKey(cleanDomain, email, start, end), out var cached))
            {
                if (cached.ExpiresAtUtc > nowUtc)
                {
                    // The cached record is copied with FromCache set, so the stored entry itself
                    // stays unmarked.
                    resultsByEmail[email] = cached.Result with { FromCache = true };
                    continue;
                }
            }

            uncached.Add(email);
        }

        var degraded = false;
        string? warning = null;

        if (uncached.Count > 0)
        {
            try
            {
                // The secret is decrypted only when at least one address must be fetched remotely.
                var secret = string.IsNullOrWhiteSpace(fb.SecretProtected)
                    ? null
                    : await _keyring.UnprotectAsync(FreeBusySecretPurpose(cleanDomain), fb.SecretProtected, ct).ConfigureAwait(false);

                // A 10-second limit is linked to the caller's token. If the timeout fires, the
                // general catch below handles it as a degraded failure instead of cancellation.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

                IReadOnlyList<RemoteFreeBusyPersonResult> freshResults;
                if (fb.Protocol == FreeBusyFederationProtocol.MicrosoftGraph)
                {
                    freshResults = await QueryMicrosoftGraphFreeBusyAsync(effectiveEndpoint, fb, secret, uncached, start, end, timeoutCts.Token).ConfigureAwait(false);
                }
                else
                {
                    freshResults = await QueryEwsFreeBusyAsync(effectiveEndpoint, fb, secret, uncached, start, end, timeoutCts.Token).ConfigureAwait(false);
                }

                foreach (var person in freshResults)
                {
                    resultsByEmail[person.Email] = person;
                    // Only "ok" results are cached, so unavailable or error entries are retried on
                    // the next query.
                    if (cacheSeconds > 0 && string.Equals(person.Status, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        CacheFreeBusyResult(cleanDomain, person.Email, start, end, person, nowUtc.AddSeconds(cacheSeconds));
                    }
                }

                // Addresses the remote reply did not cover get an explicit unavailable entry
                // instead of disappearing.
                foreach (var email in uncached)
                {
                    if (!resultsByEmail.ContainsKey(email))
                    {
                        resultsByEmail[email] = new RemoteFreeBusyPersonResult(email, "unavailable", Array.Empty<RemoteFreeBusySlot>(), false, "No schedule returned by remote server.");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                degraded = true;
                warning = $"Remote {protocolName} Free/Busy query failed: {ex.Message}";
                _logger.LogWarning(ex, "Remote {Protocol} Free/Busy query failed for domain {Domain}.", protocolName, cleanDomain);

                // Every address that needed a remote lookup gets an error entry with the exception
                // message, overriding any partial results.
                foreach (var email in uncached)
                {
                    resultsByEmail[email] = new RemoteFreeBusyPersonResult(email, "error", Array.Empty<RemoteFreeBusySlot>(), false, ex.Message);
                }
            }
        }

        // Output order follows the normalized request list, not the order the remote server
        // replied in.
        var orderedResults = normalizedEmails.Select(e => resultsByEmail.TryGetValue(e, out var r) ? r : new RemoteFreeBusyPersonResult(e, "unavailable", Array.Empty<RemoteFreeBusySlot>(), false, "No result.")).ToArray();

        return new RemoteFreeBusyQueryResult(cleanDomain, protocolName, start, end, orderedResults, degraded, warning);
    }

    /// <summary>
    /// Posts a GetUserAvailability SOAP request. The credential choice is: Basic auth when a
    /// username and secret are both set, a bearer token when only a secret is set, and no auth
    /// header otherwise. A non-success status throws, and the caller turns that into a degraded
    /// result.
    /// </summary>
    private async Task<IReadOnlyList<RemoteFreeBusyPersonResult>> QueryEwsFreeBusyAsync(
        string endpointUrl,
        FreeBusyFederationConfig fb,
        string? secret,
        IReadOnlyList<string> emails,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        CancellationToken ct)
    {
        var soapBody = BuildEwsGetUserAvailabilitySoap(emails, startUtc, endUtc);

        var client = _httpClientFactory.CreateClient(fb.AllowUntrustedCertificate ? HttpClientInsecureName : HttpClientName);
        using var req = new HttpRequestMessage(HttpMethod.Post, endpointUrl)
        {
            Content = new StringContent(soapBody, Encoding.UTF8, "text/xml")
        };
        req.Headers.Add("SOAPAction", "\"http://schemas.microsoft.com/exchange/services/2006/messages/GetUserAvailability\"");

        if (!string.IsNullOrWhiteSpace(fb.Username) && !string.IsNullOrEmpty(secret))
        {
            // Basic credentials are the UTF-8 bytes of "username:secret" encoded as Base64.
            var authBytes = Encoding.UTF8.GetBytes($"{fb.Username}:{secret}");
            var authB64 = Convert.ToBase64String(authBytes);
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", authB64);
        }
        else if (!string.IsNullOrEmpty(secret))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret!);
        }

        using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check, but only a successful response is parsed.
        var xml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"EWS returned HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
        }

        return ParseEwsGetUserAvailabilityResponse(xml, emails, startUtc, endUtc);
    }

    /// <summary>
    /// Builds the SOAP envelope requesting a merged free/busy view for each address as a required
    /// attendee. Start and end are written as UTC with a Z suffix, and the interval is clamped to
    /// 5..1440 minutes.
    /// </summary>
    public static string BuildEwsGetUserAvailabilitySoap(
        IReadOnlyList<string> emails,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        int intervalMinutes = 30)
    {
        var interval = Math.Clamp(intervalMinutes, 5, 1440);

        var mailboxData = new XElement(EwsMessagesNs + "MailboxDataArray",
            emails.Select(email => new XElement(EwsTypesNs + "MailboxData",
                new XElement(EwsTypesNs + "Email",
                    new XElement(EwsTypesNs + "Address", email)),
                new XElement(EwsTypesNs + "AttendeeType", "Required"),
                new XElement(EwsTypesNs + "ExcludeConflicts", "false"))));

        // Zero biases for the base zone and for both the standard and daylight rules describe UTC
        // with no daylight shift, matching the UTC times in the time window.
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(SoapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", SoapNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "t", EwsTypesNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "m", EwsMessagesNs.NamespaceName),
                new XElement(SoapNs + "Header",
                    new XElement(EwsTypesNs + "RequestServerVersion",
                        new XAttribute("Version", "Exchange2013_SP1"))),
                new XElement(SoapNs + "Body",
                    new XElement(EwsMessagesNs + "GetUserAvailabilityRequest",
                        new XElement(EwsTypesNs + "TimeZone",
                            new XElement(EwsTypesNs + "Bias", "0"),
                            new XElement(EwsTypesNs + "StandardTime",
                                new XElement(EwsTypesNs + "Bias", "0"),
                                new XElement(EwsTypesNs + "Time", "02:00:00"),
                                new XElement(EwsTypesNs + "DayOrder", "1"),
                                new XElement(EwsTypesNs + "Month", "1"),
                                new XElement(EwsTypesNs + "DayOfWeek", "Sunday")),
                            new XElement(EwsTypesNs + "DaylightTime",
                                new XElement(EwsTypesNs + "Bias", "0"),
                                new XElement(EwsTypesNs + "Time", "02:00:00"),
                                new XElement(EwsTypesNs + "DayOrder", "1"),
                                new XElement(EwsTypesNs + "Month", "1"),
                                new XElement(EwsTypesNs + "DayOfWeek", "Sunday"))),
                        mailboxData,
                        new XElement(EwsTypesNs + "FreeBusyViewOptions",
                            new XElement(EwsTypesNs + "TimeWindow",
                                new XElement(EwsTypesNs + "StartTime", startUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                                new XElement(EwsTypesNs + "EndTime", endUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))),
                            new XElement(EwsTypesNs + "MergedFreeBusyIntervalInMinutes", interval.ToString(CultureInfo.InvariantCulture)),
                            new XElement(EwsTypesNs + "RequestedView", "FreeBusyMerged"))))));

        // Written without indentation, so the payload is a single compact line.
        return doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Parses the availability reply into one result per requested address. Responses are paired
    /// with addresses by position, not by address, so the i-th FreeBusyResponse belongs to the i-th
    /// requested email. A SOAP fault anywhere throws with its faultstring. Per-mailbox errors
    /// become unavailable entries. Calendar events become slots, with the merged digit string as a
    /// fallback.
    /// </summary>
    public static IReadOnlyList<RemoteFreeBusyPersonResult> ParseEwsGetUserAvailabilityResponse(
        string soapXml,
        IReadOnlyList<string> requestedEmails,
        DateTimeOffset windowStartUtc,
        DateTimeOffset windowEndUtc,
        int defaultIntervalMinutes = 30)
    {
        // DTD processing is prohibited and no resolver is set, so a document with a DOCTYPE fails
        // to load and no external reference is fetched.
        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using var sr = new StringReader(soapXml);
        using var reader = XmlReader.Create(sr, readerSettings);
        var doc = XDocument.Load(reader);
        var root = doc.Root;

        // Faults are found by local name anywhere in the tree, whatever their namespace.
        var fault = root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
        if (fault is not null)
        {
            var faultText = fault.Elements().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value ?? "EWS SOAP fault.";
            throw new InvalidOperationException(faultText);
        }

        var responses = root?.Descendants().Where(e => e.Name.LocalName == "FreeBusyResponse").ToList() ?? new List<XElement>();
        var output = new List<RemoteFreeBusyPersonResult>(requestedEmails.Count);

        for (var idx = 0; idx < requestedEmails.Count; idx++)
        {
            var email = requestedEmails[idx];
            // If the server returned fewer responses than addresses, the extra addresses are
            // marked unavailable.
            if (idx >= responses.Count)
            {
                output.Add(new RemoteFreeBusyPersonResult(email, "unavailable", Array.Empty<RemoteFreeBusySlot>(), false, "No FreeBusyResponse entry returned."));
                continue;
            }

            var response = responses[idx];
            var responseMessage = response.Elements().FirstOrDefault(e => e.Name.LocalName == "ResponseMessage");
            // A ResponseMessage without a ResponseClass attribute is treated as success.
            var responseClass = responseMessage?.Attribute("ResponseClass")?.Value ?? "Success";

            if (string.Equals(responseClass, "Error", StringComparison.OrdinalIgnoreCase))
            {
                // The message text is preferred. The response code, or "Error", is used only when
                // no text is present.
                var code = responseMessage?.Elements().FirstOrDefault(e => e.Name.LocalName == "ResponseCode")?.Value ?? "Error";
                var msg = responseMessage?.Elements().FirstOrDefault(e => e.Name.LocalName == "MessageText")?.Value ?? code;
                output.Add(new RemoteFreeBusyPersonResult(email, "unavailable", Array.Empty<RemoteFreeBusySlot>(), false, msg));
                continue;
            }

            var freeBusyView = response.Elements().FirstOrDefault(e => e.Name.LocalName == "FreeBusyView");
            var slots = new List<RemoteFreeBusySlot>();
            var calEventArray = freeBusyView?.Elements().FirstOrDefault(e => e.Name.LocalName == "CalendarEventArray");

            if (calEventArray is not null)
            {
                foreach (var evt in calEventArray.Elements().Where(e => e.Name.LocalName == "CalendarEvent"))
                {
                    var startStr = evt.Elements().FirstOrDefault(e => e.Name.LocalName == "StartTime")?.Value;
                    var endStr = evt.Elements().FirstOrDefault(e => e.Name.LocalName == "EndTime")?.Value;
                    var busyTypeStr = evt.Elements().FirstOrDefault(e => e.Name.LocalName == "BusyType")?.Value;

                    // Free and no-data events map to null and are skipped, so only occupied time
                    // becomes slots.
                    var status = NormalizeFreeBusyStatus(busyTypeStr);
                    if (status is null)
                    {
                        continue;
                    }

                    // Both timestamps must parse and the end must come after the start. Otherwise
                    // the event is ignored.
                    if (TryParseUtcTimestamp(startStr, out var sUtc) && TryParseUtcTimestamp(endStr, out var eUtc) && eUtc > sUtc)
                    {
                        // All-day means at least 24 hours that start and end on UTC midnight. For
                        // example, 00:00 to the next day's 00:00 is all-day, while 09:00 to the
                        // next day's 09:00 is not.
                        var isAllDay = (eUtc - sUtc) >= TimeSpan.FromHours(24) && sUtc.TimeOfDay == TimeSpan.Zero && eUtc.TimeOfDay == TimeSpan.Zero;
                        slots.Add(new RemoteFreeBusySlot(sUtc, eUtc, status, isAllDay));
                    }
                }
            }

            // The merged digit string is used only when no calendar events produced slots, so the
            // two sources are never combined.
            if (slots.Count == 0)
            {
                var mergedStr = freeBusyView?.Elements().FirstOrDefault(e => e.Name.LocalName == "MergedFreeBusy")?.Value;
                if (!string.IsNullOrWhiteSpace(mergedStr))
                {
                    slots.AddRange(ParseMergedAvailabilityDigits(mergedStr.Trim(), windowStartUtc, windowEndUtc, defaultIntervalMinutes));
                }
            }

            slots.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
            // An "ok" entry with no slots means the mailbox is free for the whole window.
            output.Add(new RemoteFreeBusyPersonResult(email, "ok", slots));
        }

        return output;
    }

    /// <summary>
    /// Calls Graph getSchedule for all requested addresses in one request. With tenant, client and
    /// secret it first gets an app token; with only a secret, the secret itself is sent as the
    /// bearer token. Expects a non-empty address list, which the caller provides by calling only
    /// when uncached addresses exist.
    /// </summary>
    private async Task<IReadOnlyList<RemoteFreeBusyPersonResult>> QueryMicrosoftGraphFreeBusyAsync(
        string endpointUrl,
        FreeBusyFederationConfig fb,
        string? secret,
        IReadOnlyList<string> emails,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);

        var accessToken = secret;
        if (!string.IsNullOrWhiteSpace(fb.TenantId) && !string.IsNullOrWhiteSpace(fb.ClientId) && !string.IsNullOrEmpty(secret))
        {
            accessToken = await AcquireGraphAccessTokenAsync(client, fb.TenantId, fb.ClientId, secret, endpointUrl, ct).ConfigureAwait(false);
        }

        // The request is anchored on the configured username, or on the first requested address
        // when no username is set.
        var getScheduleUrl = BuildGraphScheduleUrl(endpointUrl, fb.Username, emails[0]);
        // Times are sent without an offset and labelled UTC. The 30-minute view interval matches
        // the default interval used when parsing availabilityView.
        var requestBody = new
        {
            schedules = emails,
            startTime = new { dateTime = startUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), timeZone = "UTC" },
            endTime = new { dateTime = endUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), timeZone = "UTC" },
            availabilityViewInterval = 30
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, getScheduleUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(requestBody, WebJson), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrEmpty(accessToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        // Asks Graph to return schedule item times in UTC, which keeps the UTC fast path in
        // TryParseGraphDateTimeTimeZone.
        req.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");

        using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Microsoft Graph returned HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
        }

        return ParseGraphGetScheduleResponse(json, emails, startUtc, endUtc);
    }

    /// <summary>
    /// Gets a client-credentials token from the tenant's token endpoint and caches it per tenant,
    /// client and secret hash. A cached token is reused only while more than 60 seconds of its
    /// lifetime remain.
    /// </summary>
    private async Task<string> AcquireGraphAccessTokenAsync(
        HttpClient client,
        string tenantId,
        string clientId,
        string clientSecret,
        string graphEndpointUrl,
        CancellationToken ct)
    {
        // Only the first 16 hex characters of the secret's SHA-256 enter the key, so the secret is
        // not kept as a key and a rotated secret produces a new entry.
        var cacheKey = $"{tenantId}|{clientId}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientSecret)))[..16]}";
        var nowUtc = _time.GetUtcNow();

        if (_graphTokenCache.TryGetValue(cacheKey, out var cached) && cached.ExpiresAtUtc > nowUtc.AddSeconds(60))
        {
            return cached.AccessToken;
        }

        string scope;
        if (Uri.TryCreate(graphEndpointUrl, UriKind.Absolute, out var parsedGraphUri))
        {
            scope = $"{parsedGraphUri.Scheme}://{parsedGraphUri.Authority}/.default";
        }
        else
        {
            scope = "https://graph.microsoft.com/.default";
        }

        // The tenant id is URL-escaped into the path of the public token endpoint.
        var tokenUrl = $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenantId)}/oauth2/v2.0/token";

        using var tokenReq = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
        {
            Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", clientId),
                new KeyValuePair<string, string>("client_secret", clientSecret),
                new KeyValuePair<string, string>("scope", scope),
                new KeyValuePair<string, string>("grant_type", "client_credentials")
            })
        };

        using var tokenResp = await client.SendAsync(tokenReq, ct).ConfigureAwait(false);
        var tokenJson = await tokenResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!tokenResp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Entra ID token endpoint returned HTTP {(int)tokenResp.StatusCode}.");
        }

        using var tokenDoc = JsonDocument.Parse(tokenJson);
        if (!tokenDoc.RootElement.TryGetProperty("access_token", out var atElem) || string.IsNullOrWhiteSpace(atElem.GetString()))
        {
            throw new InvalidOperationException("Entra ID token response did not include an access_token.");
        }

        var accessToken = atElem.GetString()!;
        // Defaults to 3599 seconds when expires_in is absent. The field is accepted as either a
        // JSON number or a numeric string.
        var expiresInSec = 3599;
        if (tokenDoc.RootElement.TryGetProperty("expires_in", out var expElem))
        {
            if (expElem.ValueKind == JsonValueKind.Number && expElem.TryGetInt32(out var sec)) expiresInSec = sec;
            else if (expElem.ValueKind == JsonValueKind.String && int.TryParse(expElem.GetString(), out var sec2)) expiresInSec = sec2;
        }

        // Expiry is at least 60 seconds ahead. With expires_in 3599, the token is reused for about
        // 3539 seconds. With expires_in 30, it is stored as 60, so the 60-second margin rejects it
        // at once and the next call fetches a new token.
        _graphTokenCache[cacheKey] = new CachedGraphToken(accessToken, nowUtc.AddSeconds(Math.Max(60, expiresInSec)));
        return accessToken;
    }

    public static string BuildGraphScheduleUrl(string endpointUrl, string? anchorMailbox, string fallbackEmail)
    {
        var url = endpointUrl.Trim().TrimEnd('/');
        if (url.EndsWith("/getSchedule", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        var anchor = !string.IsNullOrWhiteSpace(anchorMailbox) ? anchorMailbox.Trim() : fallbackEmail;
        return url + "/users/" + Uri.EscapeDataString(anchor) + "/calendar/getSchedule";
    }

    /// <summary>
    /// Collects schedules by lowercase scheduleId and then matches them to the requested addresses
    /// case-insensitively, so unlike EWS the reply order does not matter. Entries with an error
    /// object become unavailable. Schedule items become slots, with availabilityView as a fallback.
    /// Requested addresses missing from the reply get an unavailable entry.
    /// </summary>
    public static IReadOnlyList<RemoteFreeBusyPersonResult> ParseGraphGetScheduleResponse(
        string json,
        IReadOnlyList<string> requestedEmails,
        DateTimeOffset windowStartUtc,
        DateTimeOffset windowEndUtc,
        int defaultIntervalMinutes = 30)
    {
        using var doc = JsonDocument.Parse(json);

        var resultsBySchedule = new Dictionary<string, RemoteFreeBusyPersonResult>(StringComparer.OrdinalIgnoreCase);
        if (doc.RootElement.TryGetProperty("value", out var valueElem) && valueElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var schedElem in valueElem.EnumerateArray())
            {
                // Schedules without an id cannot be matched to a requested address, so they are
                // skipped.
                var scheduleId = schedElem.TryGetProperty("scheduleId", out var sidElem) ? (sidElem.GetString() ?? string.Empty).Trim().ToLowerInvariant() : string.Empty;
                if (scheduleId.Length == 0) continue;

                if (schedElem.TryGetProperty("error", out var errElem) && errElem.ValueKind == JsonValueKind.Object)
                {
                    var errMsg = errElem.TryGetProperty("message", out var messElem) ? messElem.GetString() ?? "Schedule unavailable." : "Schedule unavailable.";
                    resultsBySchedule[scheduleId] = new RemoteFreeBusyPersonResult(scheduleId, "unavailable", Array.Empty<RemoteFreeBusySlot>(), false, errMsg);
                    continue;
                }

                var slots = new List<RemoteFreeBusySlot>();
                if (schedElem.TryGetProperty("scheduleItems", out var itemsElem) && itemsElem.ValueKind == JsonValueKind.Array)
                {
                    foreach (var itemElem in itemsElem.EnumerateArray())
                    {
                        var statusRaw = itemElem.TryGetProperty("status", out var statElem) ? statElem.GetString() : null;
                        var status = NormalizeFreeBusyStatus(statusRaw);
                        if (status is null)
                        {
                            continue;
                        }

                        if (TryParseGraphDateTimeTimeZone(itemElem, "start", out var sUtc) && TryParseGraphDateTimeTimeZone(itemElem, "end", out var eUtc) && eUtc > sUtc)
                        {
                            var isAllDay = (eUtc - sUtc) >= TimeSpan.FromHours(24) && sUtc.TimeOfDay == TimeSpan.Zero && eUtc.TimeOfDay == TimeSpan.Zero;
                            slots.Add(new RemoteFreeBusySlot(sUtc, eUtc, status, isAllDay));
                        }
                    }
                }

                // The availability string is used only when no schedule items produced slots. Each
                // digit covers defaultIntervalMinutes starting at the window start.
                if (slots.Count == 0 && schedElem.TryGetProperty("availabilityView", out var avElem) && avElem.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(avElem.GetString()))
                {
                    slots.AddRange(ParseMergedAvailabilityDigits(avElem.GetString()!.Trim(), windowStartUtc, windowEndUtc, defaultIntervalMinutes));
                }

                slots.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
                resultsBySchedule[scheduleId] = new RemoteFreeBusyPersonResult(scheduleId, "ok", slots);
            }
        }

        var finalResults = new List<RemoteFreeBusyPersonResult>(requestedEmails.Count);
        foreach (var email in requestedEmails)
        {
            finalResults.Add(resultsBySchedule.TryGetValue(email, out var r) ? r : new RemoteFreeBusyPersonResult(email, "unavailable", Array.Empty<RemoteFreeBusySlot>(), false, "No schedule returned by Microsoft Graph."));
        }

        return finalResults;
    }

    /// <summary>
    /// Runs five checks: local domain, mailbox migration, relay reachability, free/busy federation
    /// and loop guard. Each adds one item, scored 20 for pass, 10 for warn and 0 for fail. For
    /// example, three passes and two warnings give 80 percent, and the report counts as passed
    /// because no item failed. The report is stored in the domain's cutover state when a config
    /// exists.
    /// </summary>
    public async Task<SplitDomainPreFlightReport> RunPreFlightCheckAsync(string domainName, CancellationToken ct = default)
    {
        var cleanDomain = NormalizeDomain(domainName);
        var cfg = GetConfig(cleanDomain);
        var nowUtc = _time.GetUtcNow();

        var items = new List<SplitDomainPreFlightItem>(5);

        // 1) Domain exists locally?
        var localDomain = await _mailStore.GetDomainByNameAsync(cleanDomain, ct).ConfigureAwait(false);
        // A missing local domain fails and an inactive one warns. In both cases the mailbox count
        // below stays 0.
        if (localDomain is null)
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "local_domain",
                Title = "Lokale Domain in evribex",
                Status = "fail",
                Detail = $"Domain '{cleanDomain}' ist noch nicht in evribex angelegt."
            });
        }
        else if (!localDomain.IsActive)
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "local_domain",
                Title = "Lokale Domain in evribex",
                Status = "warn",
                Detail = $"Domain '{cleanDomain}' existiert in evribex, ist aber derzeit deaktiviert."
            });
        }
        else
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "local_domain",
                Title = "Lokale Domain in evribex",
                Status = "pass",
                Detail = $"Domain '{cleanDomain}' ist aktiv in evribex konfiguriert."
            });
        }

        // 2) Mailbox migration status
        var localMailboxCount = 0;
        var localAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (localDomain is not null)
        {
            // Only active, non-deleted users, services and aliases count as migrated. Their
            // trimmed lowercase names are compared with the known remote addresses.
            var principals = await _mailStore.ListPrincipalsAsync(localDomain.TenantId, localDomain.Id, includeDeleted: false, ct).ConfigureAwait(false);
            foreach (var p in principals)
            {
                if (p.IsActive && p.DeletedAtUtc is null && p.Type is PrincipalType.User or PrincipalType.Service or PrincipalType.Alias)
                {
                    localMailboxCount++;
                    localAddresses.Add(p.Name.Trim().ToLowerInvariant());
                }
            }
        }

        var knownRemotes = cfg?.KnownRemoteMailboxes ?? new List<string>();
        // Remote mailboxes already present locally are not counted as remaining. For example, 5
        // known remotes with 3 present locally leave 2, and the total is the local count plus 2.
        var remainingRemote = knownRemotes.Count(addr => !localAddresses.Contains(addr));
        var totalMailboxes = localMailboxCount + remainingRemote;

        // The branches are tried in order: no local mailboxes fails, mailboxes still remote warns,
        // forwarding everything with no known list warns, and anything else passes.
        if (localMailboxCount == 0)
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "mailbox_migration",
                Title = "Postfach-Migration (Lokal vs. Remote)",
                Status = "fail",
                Detail = remainingRemote > 0
                    ? $"0 lokale Postfächer in evribex, {remainingRemote} verbleibende Remote-Postfächer auf Exchange."
                    : "Noch keine lokalen Postfächer für diese Domain in evribex angelegt."
            });
        }
        else if (remainingRemote > 0)
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "mailbox_migration",
                Title = "Postfach-Migration (Lokal vs. Remote)",
                Status = "warn",
                Detail = $"{localMailboxCount} von {totalMailboxes} Postfächern lokal migriert; {remainingRemote} Postfächer verbleiben noch auf dem Remote-Server."
            });
        }
        else if (cfg is not null && cfg.ForwardAllUnknownLocalUsers && knownRemotes.Count == 0 && cfg.Mode == SplitDomainMode.Coexistence)
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "mailbox_migration",
                Title = "Postfach-Migration (Lokal vs. Remote)",
                Status = "warn",
                Detail = $"{localMailboxCount} lokale Postfächer vorhanden. Unbekannte Adressen werden aktuell weitergeleitet; vor Cutover sicherstellen, dass alle Remote-Postfächer migriert sind."
            });
        }
        else
        {
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "mailbox_migration",
                Title = "Postfach-Migration (Lokal vs. Remote)",
                Status = "pass",
                Detail = $"{localMailboxCount} lokale Postfächer aktiv, 0 verbleibende Remote-Postfächer."
            });
        }

        // 3) Remote Relay reachability
        if (cfg is null || string.IsNullOrWhiteSpace(cfg.RemoteRelayHost))
        {
            // A missing relay host fails, except after cutover, when it only warns.
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "remote_relay_reachability",
                Title = "SMTP-Relay Erreichbarkeit (TCP + TLS)",
                Status = cfg?.Mode == SplitDomainMode.CutoverComplete ? "warn" : "fail",
                Detail = "Kein Remote-Relay-Host konfiguriert."
            });
        }
        else
        {
            // A real network probe unless RelayProbeOverride is set. It takes up to 5 seconds per
            // call.
            var probe = await ProbeRelayReachabilityAsync(cfg.RemoteRelayHost, cfg.RemoteRelayPort, cfg.RemoteRelayTlsMode, ct).ConfigureAwait(false);
            var item = new SplitDomainPreFlightItem
            {
                Id = "remote_relay_reachability",
                Title = "SMTP-Relay Erreichbarkeit (TCP + TLS)",
                Status = probe.Reachable
                    ? (cfg.RemoteRelayTlsMode == CoexistenceRelayTlsMode.StartTlsRequired && !probe.TlsNegotiated
                        ? "fail"
                        : (cfg.RemoteRelayTlsMode == CoexistenceRelayTlsMode.StartTlsOptional && !probe.TlsNegotiated
                            ? "warn"
                            : "pass"))
                    : "fail",
                Detail = probe.Detail
            };
            items.Add(item);
        }

        // 4) Free/Busy Federated Protocol Validity
        var fb = cfg?.FreeBusyFederation;
        if (fb is null || !fb.Enabled)
        {
            // Disabled federation warns instead of failing, which costs 10 points of readiness.
            items.Add(new SplitDomainPreFlightItem
            {
                Id = "freebusy_federation",
                Title = "Free/Busy-Federation",
                Status = "warn",
                Detail = "Free/Busy-Federation ist deaktiviert (optionale Kalender-Koexistenz)."
            });
        }
        else
        {
            var effectiveEndpoint = !string.IsNullOrWhiteSpace(fb.EndpointUrl) ? fb.EndpointUrl.Trim() : (fb.Protocol == FreeBusyFederationProtocol.MicrosoftGraph ? DefaultGraphEndpointUrl : string.Empty);
            var validEndpoint = IsValidEndpointUrl(effectiveEndpoint);
            // For Graph, a secret is required and TenantId and ClientId must be both set or both
            // empty. Both empty matches the path where the secret is sent as the bearer token. EWS
            // needs only a stored secret.
            var hasCredentials = fb.Protocol == FreeBusyFederationProtocol.MicrosoftGraph
                ? (!string.IsNullOrWhiteSpace(fb.SecretProtected) && (string.IsNullOrWhiteSpace(fb.TenantId) == string.IsNullOrWhiteSpace(fb.ClientId)))
                : !string.IsNullOrWhiteSpace(fb.SecretProtected);

            if (!validEndpoint)
            {
                items.Add(new SplitDomainPreFlightItem
                {
                    Id = "freebusy_federation",
                    Title = "Free/Busy-Federation",
                    Status = "fail",
                    Detail = "Free/Busy-Federation ist aktiv, aber die Endpunkt-URL ist ungültig oder fehlt."
                });
            }
            else if (!hasCredentials)
            {
                items.Add(new SplitDomainPreFlightItem
                {
                    Id = "freebusy_federation",
                    Title = "Free/Busy-Federation",
                    Status = "fail",
                    Detail = fb.Protocol == FreeBusyFederationProtocol.MicrosoftGraph
                        ? "Für Microsoft Graph fehlen Secret oder konsistente TenantId/ClientId Angaben."
                        : "Für Exchange EWS fehlt das hinterlegte Passwort / Secret."
                });
            }
            else
            {
                items.Add(new SplitDomainPreFlightItem
                {
                    Id = "freebusy_federation",
                    Title = "Free/Busy-Federation",
                    Status = "pass",
                    Detail = $"{fb.Protocol}-Endpunkt konfiguriert ({effectiveEndpoint}, Cache {fb.CacheSeconds}s)."
                });
            }
        }

        // 5) Loop Guard check header
        var loopHeader = cfg?.LoopGuardHeader?.Trim() ?? string.Empty;
        // The stored hop count is checked without clamping, so a missing config, giving 0, or an
        // out-of-range stored value fails the check.
        var maxHops = cfg?.MaxHopCount ?? 0;
        var loopOk = IsValidHeaderName(loopHeader) && maxHops >= 1 && maxHops <= 10;
        items.Add(new SplitDomainPreFlightItem
        {
            Id = "loop_guard",
            Title = "Anti-Loop Hop-Schutz",
            Status = loopOk ? "pass" : "fail",
            Detail = loopOk
                ? $"Schleifenschutz aktiv: Header '{loopHeader}', Maximal-Hops = {maxHops}."
                : "Ungültiger Loop-Guard-Header oder MaxHopCount außerhalb von 1..10."
        });

        // Calculate readiness percentage
        var readinessScore = 0;
        foreach (var i in items)
        {
            readinessScore += i.Status switch
            {
                "pass" => 20,
                "warn" => 10,
                _ => 0
            };
        }
        // With five items at most 20 each, the score cannot exceed 100. The clamp only bounds it.
        var percent = Math.Clamp(readinessScore, 0, 100);

        var passed = items.All(i => !string.Equals(i.Status, "fail", StringComparison.OrdinalIgnoreCase));

        var report = new SplitDomainPreFlightReport
        {
            DomainName = cleanDomain,
            Passed = passed,
            ReadinessPercent = percent,
            CheckedAtUtc = nowUtc,
            TotalDomainMailboxes = totalMailboxes,
            MigratedMailboxes = localMailboxCount,
            RemainingRemoteMailboxes = remainingRemote,
            Items = items
        };

        // Persist the report in cutover state if a config exists
        if (cfg is not null)
        {
            // The report is written only if the domain still exists when the update runs. A config
            // deleted in between leaves nothing persisted.
            await _state.UpdateAsync(state =>
            {
                if (state.Domains.TryGetValue(cleanDomain, out var existing))
                {
                    existing.CutoverState ??= new SplitDomainCutoverState();
                    existing.CutoverState.PreFlightPassed = passed;
                    existing.CutoverState.PreFlightCheckedUtc = nowUtc;
                    existing.CutoverState.LastPreFlightReport = report;
                    existing.CutoverState.TotalDomainMailboxes = totalMailboxes;
                    existing.CutoverState.MigratedMailboxes = localMailboxCount;
                    existing.CutoverState.RemainingRemoteMailboxes = remainingRemote;
                    existing.UpdatedAtUtc = nowUtc;
                }
                return state;
            }, ct).ConfigureAwait(false);
        }

        return report;
    }

    /// <summary>
    /// Switches a domain to CutoverComplete, turns off forwarding of unknown users and resets the
    /// mailbox counters to the local count. It requires an active local domain and an existing
    /// config, but not a passed pre-flight. The result reports NOT_FOUND when no config exists.
    /// </summary>
    public async Task<CutoverTransitionResult> ExecuteCutoverAsync(string domainName, string actorEmail, CancellationToken ct = default)
    {
        var cleanDomain = NormalizeDomain(domainName);
        if (cleanDomain.Length == 0)
        {
            return new CutoverTransitionResult(false, "INVALID_DOMAIN", "Ungültiger Domainname.", null);
        }

        // Require an active local domain
        var localDomain = await _mailStore.GetDomainByNameAsync(cleanDomain, ct).ConfigureAwait(false);
        if (localDomain is null || !localDomain.IsActive)
        {
            return new CutoverTransitionResult(false, "LOCAL_DOMAIN_REQUIRED", $"Domain '{cleanDomain}' muss aktiv in evribex angelegt sein, bevor der Cutover ausgeführt wird.", null);
        }

        var principals = await _mailStore.ListPrincipalsAsync(localDomain.TenantId, localDomain.Id, includeDeleted: false, ct).ConfigureAwait(false);
        // The migrated count covers users, services and aliases only, while localSet holds every
        // active principal and is used only for the remaining-remote figure in the audit note.
        var localCount = principals.Count(p => p.IsActive && p.DeletedAtUtc is null && (p.Type is PrincipalType.User or PrincipalType.Service or PrincipalType.Alias));
        var localSet = principals.Where(p => p.IsActive && p.DeletedAtUtc is null).Select(p => p.Name.Trim().ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var nowUtc = _time.GetUtcNow();
        var actor = string.IsNullOrWhiteSpace(actorEmail) ? "admin" : actorEmail.Trim();

        SplitDomainConfig? updated = null;
        var found = false;

        await _state.UpdateAsync(state =>
        {
            if (!state.Domains.TryGetValue(cleanDomain, out var cfg))
            {
                return state;
            }

            found = true;
            cfg.CutoverState ??= new SplitDomainCutoverState();

            // The forwarding flag is saved only when the domain is not already cut over. A
            // repeated cutover would otherwise overwrite the saved value with the false set below,
            // and rollback could no longer restore it.
            if (cfg.Mode != SplitDomainMode.CutoverComplete)
            {
                cfg.CutoverState.PreviousForwardAllUnknownLocalUsers = cfg.ForwardAllUnknownLocalUsers;
            }

            var remainingCount = (cfg.KnownRemoteMailboxes ?? new List<string>()).Count(a => !localSet.Contains(a));

            cfg.Mode = SplitDomainMode.CutoverComplete;
            cfg.ForwardAllUnknownLocalUsers = false;
            cfg.CutoverState.MigratedMailboxes = localCount;
            // After cutover the domain counts as fully local: nothing remains remote and the total
            // equals the local count.
            cfg.CutoverState.RemainingRemoteMailboxes = 0;
            cfg.CutoverState.TotalDomainMailboxes = localCount;
            cfg.CutoverState.CutoverCompletedUtc = nowUtc;
            cfg.CutoverState.CutoverActorEmail = actor;
            cfg.CutoverState.AuditNotes ??= new List<string>();
            cfg.CutoverState.AuditNotes.Insert(0, $"[{nowUtc:yyyy-MM-dd HH:mm:ss} UTC] Cutover auf Authoritative Local durch {actor} abgeschlossen (lokale Postfächer: {localCount}, vorher verbleibend remote: {remainingCount}).");
            // Notes are inserted at index 0, newest first, so removing from index 40 onward
            // discards the oldest entries.
            if (cfg.CutoverState.AuditNotes.Count > MaxAuditNotes)
            {
                cfg.CutoverState.AuditNotes.RemoveRange(MaxAuditNotes, cfg.CutoverState.AuditNotes.Count - MaxAuditNotes);
            }

            cfg.UpdatedAtUtc = nowUtc;
            cfg.UpdatedBy = actor;
            updated = cfg;

            return state;
        }, ct).ConfigureAwait(false);

        if (!found || updated is null)
        {
            return new CutoverTransitionResult(false, "NOT_FOUND", $"Für Domain '{cleanDomain}' existiert keine Koexistenz-Konfiguration.", null);
        }

        InvalidateFreeBusyCacheForDomain(cleanDomain);
        // Unlike the rollback event, this event carries the local domain's tenant id.
        _eventBus.Publish(new MailServerEvent(nowUtc, "Coexistence", $"Domain {cleanDomain} transitioned to CutoverComplete (Authoritative Local) by {actor}.", localDomain.TenantId));

        return new CutoverTransitionResult(true, null, $"Cutover für '{cleanDomain}' abgeschlossen. evribex ist jetzt autoritativ lokal (unbekannte Empfänger werden nicht mehr weitergeleitet).", updated);
    }

    /// <summary>
    /// Returns a domain to Coexistence mode whatever its current mode, and clears the cutover
    /// completion time. The forwarding flag saved by the last cutover is restored, or set to true
    /// when none was saved. The result reports NOT_FOUND when no config exists.
    /// </summary>
    public async Task<CutoverTransitionResult> RollbackCutoverAsync(string domainName, string actorEmail, CancellationToken ct = default)
    {
        var cleanDomain = NormalizeDomain(domainName);
        if (cleanDomain.Length == 0)
        {
            return new CutoverTransitionResult(false, "INVALID_DOMAIN", "Ungültiger Domainname.", null);
        }

        var nowUtc = _time.GetUtcNow();
        var actor = string.IsNullOrWhiteSpace(actorEmail) ? "admin" : actorEmail.Trim();

        SplitDomainConfig? updated = null;
        var found = false;

        await _state.UpdateAsync(state =>
        {
            if (!state.Domains.TryGetValue(cleanDomain, out var cfg))
            {
                return state;
            }

            found = true;
            cfg.CutoverState ??= new SplitDomainCutoverState();

            cfg.Mode = SplitDomainMode.Coexistence;
            // For example, a saved false restores false, while a domain that was never cut over
            // has null saved and ends up forwarding unknown users.
            cfg.ForwardAllUnknownLocalUsers = cfg.CutoverState.PreviousForwardAllUnknownLocalUsers ?? true;
            cfg.CutoverState.CutoverCompletedUtc = null;
            cfg.CutoverState.LastRollbackUtc = nowUtc;
            cfg.CutoverState.LastRollbackActorEmail = actor;
            cfg.CutoverState.AuditNotes ??= new List<string>();
            cfg.CutoverState.AuditNotes.Insert(0, $"[{nowUtc:yyyy-MM-dd HH:mm:ss} UTC] 1-Klick-Rollback zurück zu Split-Domain Coexistence durch {actor} (ForwardAllUnknownLocalUsers={cfg.ForwardAllUnknownLocalUsers}).");
            if (cfg.CutoverState.AuditNotes.Count > MaxAuditNotes)
            {
                cfg.CutoverState.AuditNotes.RemoveRange(MaxAuditNotes, cfg.CutoverState.AuditNotes.Count - MaxAuditNotes);
            }

            cfg.UpdatedAtUtc = nowUtc;
            cfg.UpdatedBy = actor;
            updated = cfg;

            return state;
        }, ct).ConfigureAwait(false);

        if (!found || updated is null)
        {
            return new CutoverTransitionResult(false, "NOT_FOUND", $"Für Domain '{cleanDomain}' existiert keine Koexistenz-Konfiguration.", null);
        }

        InvalidateFreeBusyCacheForDomain(cleanDomain);
        _eventBus.Publish(new MailServerEvent(nowUtc, "Coexistence", $"Domain {cleanDomain} rolled back to Coexistence mode by {actor}."));

        return new CutoverTransitionResult(true, null, $"Rollback für '{cleanDomain}' ausgeführt. Split-Domain-Koexistenz ist wieder aktiv.", updated);
    }

    /// <summary>
    /// Connects over TCP and expects a 220 banner, then sends EHLO. With TLS mode None it stops
    /// there. Otherwise it issues STARTTLS if advertised and completes a TLS 1.2 or 1.3 handshake
    /// that validates against the host name. Failures and the 5-second timeout become unreachable
    /// results, while cancellation by the caller propagates.
    /// </summary>
    private async Task<RelayReachabilityResult> ProbeRelayReachabilityAsync(string host, int port, CoexistenceRelayTlsMode tlsMode, CancellationToken ct)
    {
        if (RelayProbeOverride is not null)
        {
            return await RelayProbeOverride(host, port, tlsMode, ct).ConfigureAwait(false);
        }

        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(TimeSpan.FromSeconds(5));

        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, probeCts.Token).ConfigureAwait(false);
            using var netStream = tcp.GetStream();
            // The reader and writer leave the network stream open, so disposing them does not
            // close the connection that the TLS stream later wraps.
            using var reader = new StreamReader(netStream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, 1024, leaveOpen: true);
            // SMTP commands end in CRLF, and AutoFlush sends each command before its reply is
            // awaited.
            using var writer = new StreamWriter(netStream, Encoding.ASCII, 1024, leaveOpen: true) { NewLine = "\r\n", AutoFlush = true };

            var banner = await ReadSmtpResponseAsync(reader, probeCts.Token).ConfigureAwait(false);
            if (banner is null || !banner.StartsWith("220", StringComparison.Ordinal))
            {
                return new RelayReachabilityResult(false, false, $"TCP verbunden zu {host}:{port}, aber kein gültiges SMTP-220-Banner ({banner ?? "EOF"}).");
            }

            await writer.WriteLineAsync("EHLO evribex-preflight.local").ConfigureAwait(false);
            var ehlo = await ReadSmtpResponseAsync(reader, probeCts.Token).ConfigureAwait(false);
            // STARTTLS support is detected by a case-insensitive substring search over the whole
            // multi-line EHLO reply.
            var supportsStartTls = ehlo?.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase) ?? false;

            if (tlsMode == CoexistenceRelayTlsMode.None)
            {
                try
                {
                    await writer.WriteLineAsync("QUIT").ConfigureAwait(false);
                }
                catch { /* ignore */ }

                return new RelayReachabilityResult(true, false, $"TCP + SMTP 220 erreichbar auf {host}:{port} (TLS-Modus: None).");
            }

            if (!supportsStartTls)
            {
                try
                {
                    await writer.WriteLineAsync("QUIT").ConfigureAwait(false);
                }
                catch { /* ignore */ }

                return new RelayReachabilityResult(true, false, $"TCP + SMTP 220 erreichbar auf {host}:{port}, aber STARTTLS wird nicht angeboten.");
            }

            await writer.WriteLineAsync("STARTTLS").ConfigureAwait(false);
            var startTlsReady = await ReadSmtpResponseAsync(reader, probeCts.Token).ConfigureAwait(false);
            if (startTlsReady is null || !startTlsReady.StartsWith("220", StringComparison.Ordinal))
            {
                // A refused STARTTLS counts as reachable without TLS, which pre-flight rates by
                // the configured TLS mode.
                return new RelayReachabilityResult(true, false, $"STARTTLS auf {host}:{port} abgelehnt ({startTlsReady ?? "EOF"}).");
            }

            await using var ssl = new SslStream(netStream, leaveInnerStreamOpen: true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }, probeCts.Token).ConfigureAwait(false);

            return new RelayReachabilityResult(true, true, $"TCP + SMTP STARTTLS ({ssl.SslProtocol}) erfolgreich verifiziert auf {host}:{port}.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RelayReachabilityResult(false, false, $"Zeitüberschreitung beim Verbinden zu {host}:{port}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new RelayReachabilityResult(false, false, $"Verbindung/TLS-Prüfung zu {host}:{port} fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads one SMTP reply, which may span several lines, and joins the lines with '\n'. A line
    /// whose fourth character is a space, or that is shorter than four characters, ends the reply.
    /// For example, "250-host", "250-STARTTLS", "250 OK" are read as one reply. It reads at most 64
    /// lines. EOF returns the lines read so far, or null if there were none.
    /// </summary>
    private static async Task<string?> ReadSmtpResponseAsync(StreamReader reader, CancellationToken ct)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < 64; i++)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null)
            {
                return sb.Length > 0 ? sb.ToString() : null;
            }

            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append(line);

            if (line.Length < 4 || line[3] == ' ')
            {
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Decrypts each stored relay password once at startup. A domain whose password cannot be
    /// decrypted is logged and skipped, and it is decrypted again on first use.
    /// </summary>
    private async Task WarmRelayPasswordCacheAsync(CancellationToken ct)
    {
        foreach (var cfg in _state.Current.Domains.Values)
        {
            if (!string.IsNullOrWhiteSpace(cfg.RemoteRelayPasswordProtected))
            {
                try
                {
                    var plaintext = await _keyring.UnprotectAsync(RelaySecretPurpose(cfg.DomainName), cfg.RemoteRelayPasswordProtected, ct).ConfigureAwait(false);
                    _relayPasswordCache[cfg.DomainName] = (cfg.RemoteRelayPasswordProtected, plaintext);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Could not unprotect relay password for split-domain {Domain} during cache warm-up.", cfg.DomainName);
                }
            }
        }
    }

    /// <summary>
    /// Returns the plaintext relay password for a config, or null when none is stored. A cache
    /// entry is used only if its stored ciphertext equals the config's, compared ordinally.
    /// Otherwise the keyring call runs synchronously and blocks, and any keyring exception reaches
    /// the caller of TryResolveSplitRoute.
    /// </summary>
    private string? ResolveRelayPasswordSync(SplitDomainConfig cfg)
    {
        if (string.IsNullOrWhiteSpace(cfg.RemoteRelayPasswordProtected))
        {
            return null;
        }

        if (_relayPasswordCache.TryGetValue(cfg.DomainName, out var cached) &&
            string.Equals(cached.ProtectedSecret, cfg.RemoteRelayPasswordProtected, StringComparison.Ordinal))
        {
            return cached.Plaintext;
        }

        var plain = _keyring.UnprotectAsync(RelaySecretPurpose(cfg.DomainName), cfg.RemoteRelayPasswordProtected, CancellationToken.None).GetAwaiter().GetResult();
        _relayPasswordCache[cfg.DomainName] = (cfg.RemoteRelayPasswordProtected, plain);
        return plain;
    }

    /// <summary>
    /// Derives the hops already taken from the loop-guard header. The result is the larger of the
    /// highest parsed segment and the number of comma- or line-separated segments. For example, "3"
    /// gives 3, "1, 1" gives 2, "hop=5" gives 5 and "x" gives 1. A missing header, an empty
    /// dictionary or a blank name gives 0.
    /// </summary>
    public static int ParseObservedHopCount(
        IReadOnlyDictionary<string, string>? headers,
        string loopHeaderName)
    {
        if (headers is null || headers.Count == 0 || string.IsNullOrWhiteSpace(loopHeaderName))
        {
            return 0;
        }

        string? rawValue = null;
        // The exact lookup uses the dictionary's own comparer. If it misses, every key is trimmed
        // and compared case-insensitively, and repeated headers are joined with ", " so each copy
        // counts as a segment.
        if (headers.TryGetValue(loopHeaderName, out var v))
        {
            rawValue = v;
        }
        else
        {
            foreach (var kv in headers)
            {
                if (string.Equals(kv.Key.Trim(), loopHeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    rawValue = rawValue is null ? kv.Value : rawValue + ", " + kv.Value;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return 0;
        }

        var items = rawValue.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (items.Length == 0)
        {
            return 0;
        }

        var maxComputed = 0;
        foreach (var item in items)
        {
            var hp = ParseSingleHopSegment(item);
            if (hp > maxComputed) maxComputed = hp;
        }

        // Using the segment count as a floor means each appended copy of the header counts as a
        // hop, even when its value cannot be parsed.
        return Math.Max(maxComputed, items.Length);
    }

    /// <summary>
    /// Reads one header segment in order as a positive integer, as "hop=N", or as leading digits
    /// followed by a word boundary, such as "4 via relay" giving 4. Anything else gives 1,
    /// including "0", "-3" and "4abc".
    /// </summary>
    private static int ParseSingleHopSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
        {
            return 0;
        }

        var s = segment.Trim();
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var direct) && direct > 0)
        {
            return direct;
        }

        var mOk = HopEqualsRegex().Match(s);
        if (mOk.Success && int.TryParse(mOk.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mVal) && mVal > 0)
        {
            return mVal;
        }

        var mLead = LeadingDigitsRegex().Match(s);
        if (mLead.Success && int.TryParse(mLead.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lVal) && lVal > 0)
        {
            return lVal;
        }

        return 1;
    }

    /// <summary>
    /// Maps a Graph status or EWS BusyType to a slot status. Free, no-data and unknown give null
    /// and are skipped by callers. Any other non-empty value is treated as busy.
    /// </summary>
    private static string? NormalizeFreeBusyStatus(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return raw.Trim().ToLowerInvariant() switch
        {
            "busy" => "busy",
            "tentative" => "tentative",
            "oof" or "outofoffice" => "oof",
            "workingelsewhere" => "workingElsewhere",
            "free" => null,
            "nodata" or "unknown" => null,
            _ => "busy"
        };
    }

    /// <summary>
    /// Turns a merged availability string into slots. Each character covers one interval from the
    /// window start, and runs of the same non-free status merge into a single slot. For example,
    /// window start 09:00, interval 30 and "0220" give one busy slot from 09:30 to 10:30.
    /// Characters past the window end are ignored.
    /// </summary>
    private static List<RemoteFreeBusySlot> ParseMergedAvailabilityDigits(
        string digits,
        DateTimeOffset windowStartUtc,
        DateTimeOffset windowEndUtc,
        int intervalMinutes)
    {
        var results = new List<RemoteFreeBusySlot>();
        var interval = Math.Clamp(intervalMinutes, 5, 1440);
        string? currentStatus = null;
        var currentStart = windowStartUtc;

        for (var i = 0; i < digits.Length; i++)
        {
            var statusChar = digits[i];
            var blockStart = windowStartUtc.AddMinutes(i * interval);
            if (blockStart >= windowEndUtc)
            {
                break;
            }

            string? blockStatus = statusChar switch
            {
                '1' => "tentative",
                '2' => "busy",
                '3' => "oof",
                '4' => "workingElsewhere",
                _ => null
            };

            // A status change closes the current run at the start of this block. A run of free
            // blocks, with null status, produces no slot.
            if (blockStatus != currentStatus)
            {
                if (currentStatus is not null)
                {
                    var chunkEnd = blockStart > windowEndUtc ? windowEndUtc : blockStart;
                    if (chunkEnd > currentStart)
                    {
                        results.Add(new RemoteFreeBusySlot(currentStart, chunkEnd, currentStatus, false));
                    }
                }

                currentStatus = blockStatus;
                currentStart = blockStart;
            }
        }

        if (currentStatus is not null)
        {
            // The last run ends where the string ends, clipped to the window. For example, "22"
            // from 09:00 with the window ending at 09:45 gives one busy slot from 09:00 to 09:45.
            var totalEnd = windowStartUtc.AddMinutes(digits.Length * interval);
            if (totalEnd > windowEndUtc)
            {
                totalEnd = windowEndUtc;
            }

            if (totalEnd > currentStart)
            {
                results.Add(new RemoteFreeBusySlot(currentStart, totalEnd, currentStatus, false));
            }
        }

        return results;
    }

    /// <summary>
    /// A timestamp without an offset is taken as UTC. One with an offset is converted to UTC. Blank
    /// or unparseable input returns false.
    /// </summary>
    private static bool TryParseUtcTimestamp(string? raw, out DateTimeOffset utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (DateTimeOffset.TryParse(raw.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedOffset))
        {
            utc = parsedOffset.ToUniversalTime();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads a Graph dateTime/timeZone object. A UTC zone, or a value that carries its own offset,
    /// is parsed directly. Otherwise the local time is converted through the named system time
    /// zone, and an unknown zone id falls back to reading the value as UTC.
    /// </summary>
    private static bool TryParseGraphDateTimeTimeZone(JsonElement parent, string propName, out DateTimeOffset utc)
    {
        utc = default;
        if (!parent.TryGetProperty(propName, out var prop) || prop.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var dtRaw = prop.TryGetProperty("dateTime", out var dtElem) ? dtElem.GetString() : null;
        if (string.IsNullOrWhiteSpace(dtRaw))
        {
            return false;
        }

        var tzId = prop.TryGetProperty("timeZone", out var tzElem) ? (tzElem.GetString() ?? "UTC") : "UTC";
        // A date written as yyyy-MM-dd has dashes only up to index 7, so a dash after index 10 is
        // taken as a negative offset such as "-05:00".
        if (tzId.Equals("UTC", StringComparison.OrdinalIgnoreCase) || dtRaw.EndsWith('Z') || dtRaw.Contains('+') || dtRaw.LastIndexOf('-') > 10)
        {
            return TryParseUtcTimestamp(dtRaw, out utc);
        }

        if (DateTime.TryParse(dtRaw.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);
                var utcConv = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), tz);
                utc = new DateTimeOffset(utcConv, TimeSpan.Zero);
                return true;
            }
            catch (TimeZoneNotFoundException)
            {
                return TryParseUtcTimestamp(dtRaw, out utc);
            }
        }

        return false;
    }

    /// <summary>
    /// Times are kept at minute precision, so windows that differ only in seconds share a key. The
    /// leading "domain|" part is what domain invalidation matches on.
    /// </summary>
    private static string BuildFreeBusyCacheKey(string domain, string email, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        return $"{domain}|{email}|{startUtc.UtcDateTime:yyyyMMddHHmm}|{endUtc.UtcDateTime:yyyyMMddHHmm}";
    }

    /// <summary>
    /// Adds a cache entry. When the cache is full, expired entries are removed first. If it is
    /// still full, everything is cleared instead of evicting selectively.
    /// </summary>
    private void CacheFreeBusyResult(string domain, string email, DateTimeOffset startUtc, DateTimeOffset endUtc, RemoteFreeBusyPersonResult result, DateTimeOffset expiresAtUtc)
    {
        if (_freeBusyCache.Count >= MaxFreeBusyCacheEntries)
        {
            var now = _time.GetUtcNow();
            foreach (var kv in _freeBusyCache)
            {
                if (kv.Value.ExpiresAtUtc <= now)
                {
                    _freeBusyCache.TryRemove(kv.Key, out _);
                }
            }

            if (_freeBusyCache.Count >= MaxFreeBusyCacheEntries)
            {
                _freeBusyCache.Clear();
            }
        }

        _freeBusyCache[BuildFreeBusyCacheKey(domain, email, startUtc, endUtc)] = new FreeBusyCacheEntry(result, expiresAtUtc);
    }

    private void InvalidateFreeBusyCacheForDomain(string domain)
    {
        // The trailing '|' stops a prefix match on a longer domain, so invalidating "example.co"
        // leaves "example.com|..." keys in place. Removing entries while enumerating a
        // ConcurrentDictionary does not throw.
        var prefix = domain + "|";
        foreach (var key in _freeBusyCache.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                _freeBusyCache.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// The keyring purpose includes the normalized domain, so protect and unprotect calls for the
    /// same domain and secret kind use the same string whatever casing or trailing dot the caller
    /// passed.
    /// </summary>
    public static string RelaySecretPurpose(string domainName)
        => "split-coexistence:relay:" + NormalizeDomain(domainName);

    public static string FreeBusySecretPurpose(string domainName)
        => "split-coexistence:freebusy:" + NormalizeDomain(domainName);

    /// <summary>
    /// Null, blank and whitespace input give an empty string. Otherwise the value is trimmed,
    /// trailing dots are removed and the result is lowercased. For example, "  Example.COM. "
    /// becomes "example.com".
    /// </summary>
    public static string NormalizeDomain(string raw)
    {
        return string.IsNullOrWhiteSpace(raw)
            ? string.Empty
            : raw.Trim().TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>
    /// Same trimming as NormalizeDomain, but a bracketed literal loses its brackets. For example,
    /// "[::1]" becomes "::1".
    /// </summary>
    public static string NormalizeHost(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.Trim().TrimEnd('.');
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']') && trimmed.Length > 2)
        {
            trimmed = trimmed[1..^1];
        }

        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Requires at most 253 characters, at least one dot, and a value that does not parse as an IP
    /// address. Each label must be 1..63 ASCII letters, digits or hyphens, with no hyphen at either
    /// end. Underscores and non-ASCII characters are rejected, so internationalized names must be
    /// given in their ASCII form.
    /// </summary>
    public static bool IsValidDomainName(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || domain.Length > 253 || !domain.Contains('.'))
        {
            return false;
        }

        if (IPAddress.TryParse(domain, out _))
        {
            return false;
        }

        foreach (var label in domain.Split('.'))
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-')
            {
                return false;
            }

            foreach (var ch in label)
            {
                if (!char.IsAsciiLetterOrDigit(ch) && ch != '-')
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts only absolute http or https URLs with a non-blank host. Relative paths and other
    /// schemes return false.
    /// </summary>
    public static bool IsValidEndpointUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(uri.Host);
            }
        }

        return false;
    }

    /// <summary>
    /// A valid name is 2..64 characters after trimming, drawn only from ASCII letters, digits,
    /// hyphens and underscores.
    /// </summary>
    public static bool IsValidHeaderName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var trimmed = name.Trim();
        if (trimmed.Length < 2 || trimmed.Length > 64)
        {
            return false;
        }

        foreach (var ch in trimmed)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A blank value resets to the default header. An invalid name throws, and because this runs
    /// inside the upsert mutator, the error surfaces from UpsertConfigAsync.
    /// </summary>
    private static string ValidateLoopGuardHeader(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return DefaultLoopGuardHeader;
        }

        if (!IsValidHeaderName(trimmed))
        {
            throw new ArgumentException(
                "LoopGuardHeader must contain only ASCII letters, digits, hyphens, or underscores.",
                nameof(raw));
        }

        return trimmed;
    }

    private static List<string> NormalizeMailboxList(IReadOnlyList<string> rawList, string domainName)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawList)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var item = MailDeliveryPipeline.ExtractBareEmail(raw).Trim().ToLowerInvariant();
            if (!item.Contains('@') && item.Length > 0)
            {
                item = $"{item}@{domainName}";
            }

            if (item.EndsWith($"@{domainName}", StringComparison.OrdinalIgnoreCase) && seen.Add(item))
            {
                result.Add(item);
            }
        }

        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Returns the trimmed value, or null when it is null or whitespace.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Matches "hop=N" anywhere in a segment, case-insensitively, with optional spaces around '='.
    /// For example, "Hop = 3" gives 3.
    /// </summary>
    [GeneratedRegex(@"\bhop\s*=\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HopEqualsRegex();

    /// <summary>
    /// Matches digits at the start that are followed by a word boundary, so "4 via relay" matches
    /// but "4abc" does not.
    /// </summary>
    [GeneratedRegex(@"^(\d+)\b", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingDigitsRegex();

    /// <summary>
    /// A cached per-address result and the instant after which it is re-fetched.
    /// </summary>
    private sealed record FreeBusyCacheEntry(
        RemoteFreeBusyPersonResult Result,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// A Graph access token and its computed expiry, compared with a 60-second margin before reuse.
    /// </summary>
    private sealed record CachedGraphToken(
        string AccessToken,
        DateTimeOffset ExpiresAtUtc);
}
