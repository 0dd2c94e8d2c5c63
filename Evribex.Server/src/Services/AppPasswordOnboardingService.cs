/*
 * Runs a device-pairing flow that gives mail and DAV clients an app password without the account's
 * main password, and also creates scoped app passwords directly. StartPairingAsync stores a
 * pending session holding only a SHA-256 hash of a random pairing token plus a short user code.
 * The signed-in user approves or denies that code, while the client polls RedeemPairingAsync with
 * the token; the first poll after approval creates the app password and returns connection
 * settings. Sessions live in one cluster-backed JSON document, every change passes through a
 * _store.UpdateAsync delegate that prunes stale entries first, and ExecuteAsync must load the
 * store before it is used.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Ews;
using Evribex.Server.Endpoints;
using Evribex.Server.Services.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services;

/// <summary>
/// Persists mail-client setup pairing sessions (cluster/file backed) so users can connect
/// desktop and mobile clients without entering their primary password.
/// </summary>
public sealed partial class AppPasswordOnboardingService : BackgroundService
{
    /// <summary>
    /// Session lifecycle: pending moves to approved or denied, and approved moves to redeemed only
    /// in RedeemPairingAsync. Status checks use ordinal comparison, so these exact lowercase
    /// strings are what the stored sessions must hold.
    /// </summary>
    public const string StatusPending = "pending";
    public const string StatusApproved = "approved";
    public const string StatusDenied = "denied";
    public const string StatusRedeemed = "redeemed";
    /// <summary>
    /// A session stops being usable once ExpiresAtUtc passes, but PruneExpired keeps unredeemed
    /// sessions five minutes longer so a redeem poll can still report "expired" instead of
    /// "not_found".
    /// </summary>
    public static readonly TimeSpan PairingTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// StartPairingAsync enforces this cap by evicting the first session in the list before adding
    /// a new one.
    /// </summary>
    public const int MaxActivePairingSessions = 500;
    /// <summary>
    /// Sent back to the client in StartPairingResult as the suggested wait between redeem polls.
    /// </summary>
    public const int PollIntervalSeconds = 3;

    /// <summary>
    /// 32 symbols with I, O, 0 and 1 left out. Because 256 is a multiple of 32, a random byte
    /// modulo the length picks each symbol with equal chance.
    /// </summary>
    private static readonly char[] UserCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();
    /// <summary>
    /// Case-insensitive, but NormalizeScopes lowercases values anyway, so stored scopes are always
    /// lowercase.
    /// </summary>
    private static readonly HashSet<string> AllowedScopes = new(StringComparer.OrdinalIgnoreCase)
    {
        "imap", "smtp", "jmap", "ews", "caldav", "carddav", "activesync", "mail",
    };
    /// <summary>
    /// Order matters: ResolvePreset falls back to the last entry ("custom") for unknown or missing
    /// ids. The two text strings are a German and an English description of each preset.
    /// </summary>
    public static readonly IReadOnlyList<OnboardingClientPreset> ClientPresets =
    [
        new("mailcraft", "MailCraft", "jmap",
            ["jmap", "ews", "caldav", "carddav"],
            "Moderner Desktop- und Web-Client mit JMAP- und EWS-Unterstuetzung.", "Modern desktop and web client supporting JMAP and EWS."),
        new("thunderbird", "Mozilla Thunderbird", "imap",
            ["imap", "smtp", "jmap", "caldav", "carddav"],
            "Desktop-Client fuer E-Mail, Kalender (CalDAV) und Kontakte (CardDAV).", "Desktop client for mail, calendars (CalDAV), and contacts (CardDAV)."),
        new("apple-mail", "Apple Mail / macOS / iOS", "ews",
            ["imap", "smtp", "ews", "caldav", "carddav"],
            "Integrierte Mail-, Kalender- und Kontakte-Apps auf macOS und iOS.", "Built-in Mail, Calendar, and Contacts apps on macOS and iOS."),
        new("davx5", "DAVx5 (Android)", "caldav",
            ["caldav", "carddav"],
            "Synchronisiert Kalender, Kontakte und Aufgaben auf Android.", "Synchronizes calendars, contacts, and tasks on Android."),
        new("outlook", "Outlook / eM Client", "ews",
            ["ews", "imap", "smtp"],
            "Desktop-Clients mit Exchange Web Services (EWS) oder IMAP/SMTP.", "Desktop clients using Exchange Web Services (EWS) or IMAP/SMTP."),
        new("custom", "Andere App / Custom", "imap",
            ["imap", "smtp", "jmap", "ews", "caldav", "carddav"],
            "Benutzerdefiniertes App-Passwort fuer beliebige Mail- oder DAV-Clients.", "Custom app password for any standard mail or DAV client."),
    ];

    /// <summary>
    /// camelCase, indented JSON for the persisted session document.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Shared state for all pairing methods; reads use RefreshAsync and every mutation runs inside
    /// an UpdateAsync delegate that returns the modified document.
    /// </summary>
    private readonly ClusterJsonStateStore<ClientPairingStoreDocument> _store;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IMailEventBus _eventBus;
    private readonly Microsoft.Extensions.Logging.ILogger<AppPasswordOnboardingService> _logger;

    public AppPasswordOnboardingService(
        Microsoft.Extensions.Configuration.IConfiguration config,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        Microsoft.Extensions.Logging.ILogger<AppPasswordOnboardingService> logger)
    {
        _config = config;
        _eventBus = eventBus;
        _logger = logger;
        // Without Storage:DataDirectory configured, the session file goes under a "data" folder
        // next to the application binaries.
        var dataDir = config["Storage:DataDirectory"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var path = Path.Combine(dataDir, "client-pairing-sessions.json");
        _store = new ClusterJsonStateStore<ClientPairingStoreDocument>(
            path, "client_pairing_sessions", "client-pairing", cluster, logger, JsonOpts);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Loads the current document from the cluster before subscribing to change events, so
        // updates from other nodes are applied on top of a loaded state.
        await _store.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
        await _store.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims and matches case-insensitively, so "  Thunderbird " resolves to the "thunderbird"
    /// preset; null, blank or unknown ids get the "custom" preset.
    /// </summary>
    public static OnboardingClientPreset ResolvePreset(string clientId)
    {
        var preset = ClientPresets.FirstOrDefault(p =>
            p.Id.Equals(clientId?.Trim(), StringComparison.OrdinalIgnoreCase));
        return preset ?? ClientPresets[^1];
    }

    /// <summary>
    /// Keeps only allowed scopes, lowercased and de-duplicated in first-seen order. For example
    /// ["IMAP", " smtp", "imap", "pop3"] becomes ["imap", "smtp"]; if nothing survives, including a
    /// null input, the preset's default scopes are used.
    /// </summary>
    public static List<string> NormalizeScopes(IEnumerable<string> requested, OnboardingClientPreset preset)
    {
        var scopes = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in requested ?? [])
        {
            var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (!AllowedScopes.Contains(value) || !seen.Add(value))
            {
                continue;
            }

            scopes.Add(value);
        }

        if (scopes.Count == 0)
        {
            scopes.AddRange(preset.DefaultScopes);
        }

        return scopes;
    }

    /// <summary>
    /// A custom label wins over the preset name. For example "Laptop" with scopes imap and smtp
    /// gives "Laptop [imap,smtp]".
    /// </summary>
    public static string BuildStructuredLabel(OnboardingClientPreset preset, string? customLabel, IReadOnlyList<string> scopes)
    {
        var baseLabel = !string.IsNullOrWhiteSpace(customLabel)
            ? customLabel.Trim()
            : preset.Name;
        // The base part is capped at 80 characters; the Trim after slicing can shorten it further
        // if the cut lands after spaces.
        if (baseLabel.Length > 80)
        {
            baseLabel = baseLabel[..80].Trim();
        }

        // At most six scopes are named in the bracket tag, even if more were granted.
        var scopeTag = scopes.Count > 0
            ? $" [{string.Join(",", scopes.Take(6))}]"
            : string.Empty;
        var label = baseLabel + scopeTag;
        // The whole label is capped at 120 characters, so a long base can cut into the scope tag.
        if (label.Length > 120)
        {
            label = label[..120].Trim();
        }

        return label;
    }

    /// <summary>
    /// Builds the server settings a client needs, with every URL derived from the current request's
    /// scheme and host.
    /// </summary>
    public ClientConnectionParameters BuildConnectionParameters(
        Microsoft.AspNetCore.Http.HttpContext http,
        Principal user)
    {
        var mailHost = MobileOnboardingAndAutodiscoverEndpoints.ResolveMailHost(http, user.Name);
        var scheme = http.Request.IsHttps
                     || !(http.Request.Host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                          || http.Request.Host.Host == "127.0.0.1")
            ? "https"
            : http.Request.Scheme;
        // The request's Host value, port included, is preferred; mailHost is used only when the
        // request carries no host.
        var baseUri = $"{scheme}://{(string.IsNullOrWhiteSpace(http.Request.Host.Value) ? mailHost : http.Request.Host.Value)}";
        var ewsEnabled = EwsEndpoints.IsEnabled(_config);
        // OAuthAuthorizationServer is optional; when it is not registered, OAuth is reported as
        // disabled and every OAuth URL is null.
        var oauth = http.RequestServices.GetService<OAuthAuthorizationServer>();
        var oauthEnabled = oauth?.Enabled ?? false;
        // The trailing slash is removed so the discovery URL below gets exactly one slash before
        // ".well-known".
        var issuer = oauthEnabled ? oauth!.Settings.Issuer?.TrimEnd('/') : null;

        return new ClientConnectionParameters(
            Username: user.Name.ToLowerInvariant(),
            Email: user.Name.ToLowerInvariant(),
            DisplayName: string.IsNullOrWhiteSpace(user.DisplayName) ? user.Name : user.DisplayName,
            MailHost: mailHost,
            BaseUrl: baseUri,
            Imap: new ImapConnectionParams(mailHost, 993, 143, "SSL/TLS"),
            Smtp: new SmtpConnectionParams(mailHost, 465, 587, "SSL/TLS"),
            Jmap: new JmapConnectionParams(
                SessionUrl: $"{baseUri}/.well-known/jmap",
                ApiUrl: $"{baseUri}/jmap"),
            Ews: new EwsConnectionParams(
                Enabled: ewsEnabled,
                Url: $"{baseUri}/EWS/Exchange.asmx",
                AutodiscoverUrl: $"{baseUri}/autodiscover/autodiscover.xml"),
            CalDav: new DavConnectionParams($"{baseUri}/caldav/"),
            CardDav: new DavConnectionParams($"{baseUri}/carddav/"),
            OAuth: new OAuthConnectionParams(
                Enabled: oauthEnabled,
                Issuer: issuer,
                DiscoveryUrl: issuer is null ? null : issuer + "/.well-known/openid-configuration",
                ProtectedResourceUrl: oauthEnabled ? $"{baseUri}/.well-known/oauth-protected-resource" : null));
    }

    /// <summary>
    /// Creates a scoped app password without requiring a pairing code.
    /// </summary>
    public async Task<(AppPassword Row, string Plain)> CreateScopedAppPasswordAsync(
        IMailStore mailStore,
        Principal principal,
        string clientId,
        string? customLabel,
        IEnumerable<string> requestedScopes,
        string[]? allowedCidrs,
        int? expiresInDays,
        CancellationToken ct)
    {
        // Uses the same preset, scope and label rules as the pairing flow, but the app password is
        // created at once for the given principal.
        var preset = ResolvePreset(clientId);
        var scopes = NormalizeScopes(requestedScopes, preset);
        var label = BuildStructuredLabel(preset, customLabel, scopes);
        // Only the hash is stored; the plain password is returned to the caller and is not kept by
        // this service.
        var (plain, hash) = SecretTokenHasher.GenerateAppPassword();
        var ap = new AppPassword
        {
            PrincipalId = principal.Id,
            Label = label,
            TokenHashHex = hash,
            AllowedCidrs = (allowedCidrs ?? [])
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Take(20)
                .ToArray(),
            ExpiresAtUtc = expiresInDays is > 0
                ? DateTimeOffset.UtcNow.AddDays(Math.Min(expiresInDays.Value, 3650))
                : null,
        };
        await mailStore.InsertAppPasswordAsync(ap, ct).ConfigureAwait(false);
        return (ap, plain);
    }

    public async Task<StartPairingResult> StartPairingAsync(
        Microsoft.AspNetCore.Http.HttpContext http,
        string clientId,
        string clientName,
        string deviceName,
        IEnumerable<string> requestedScopes,
        CancellationToken ct)
    {
        var preset = ResolvePreset(clientId);
        var scopes = NormalizeScopes(requestedScopes, preset);
        // A blank client name falls back to the preset name; both names are capped at 64
        // characters without a trailing trim.
        var safeClientName = string.IsNullOrWhiteSpace(clientName) ? preset.Name : clientName.Trim();
        if (safeClientName.Length > 64)
        {
            safeClientName = safeClientName[..64];
        }

        var safeDevice = (deviceName ?? string.Empty).Trim();
        if (safeDevice.Length > 64)
        {
            safeDevice = safeDevice[..64];
        }

        // The plain token goes only to the requesting client; the store keeps its SHA-256 hex,
        // which RedeemPairingAsync later matches.
        var pairingToken = GenerateHighEntropyToken();
        var tokenHashHex = HashTokenHex(pairingToken);
        var userCode = GenerateUserCode();
        var now = DateTimeOffset.UtcNow;
        var expires = now.Add(PairingTtl);

        await _store.UpdateAsync(doc =>
        {
            // Pruning first keeps stale sessions from counting toward the cap or blocking a user
            // code.
            PruneExpired(doc, now);
            // Regenerates until the code differs from every code still in the document, so a code
            // lookup finds at most one session.
            while (doc.Sessions.Any(s => string.Equals(s.UserCode, userCode, StringComparison.OrdinalIgnoreCase)))
            {
                userCode = GenerateUserCode();
            }

            // Evicts the entry at index 0, which is the earliest one appended by this method, to
            // stay under MaxActivePairingSessions.
            if (doc.Sessions.Count >= MaxActivePairingSessions)
            {
                doc.Sessions.RemoveAt(0);
            }

            doc.Sessions.Add(new ClientPairingSession
            {
                Id = Guid.CreateVersion7().ToString("N"),
                PairingTokenHashHex = tokenHashHex,
                UserCode = userCode,
                ClientId = preset.Id,
                ClientName = safeClientName,
                DeviceName = safeDevice,
                Scopes = scopes,
                Status = StatusPending,
                CreatedAtUtc = now,
                ExpiresAtUtc = expires,
            });
            return doc;
        }, ct).ConfigureAwait(false);

        // Same HTTPS rule as in BuildConnectionParameters, but a missing host falls back to
        // "localhost" rather than the mail host.
        var scheme = http.Request.IsHttps
                     || !(http.Request.Host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                          || http.Request.Host.Host == "127.0.0.1")
            ? "https"
            : http.Request.Scheme;
        var host = string.IsNullOrWhiteSpace(http.Request.Host.Value) ? "localhost" : http.Request.Host.Value;
        // The user code goes in the URL fragment, escaped, so the web mail page can open the
        // approval prompt for it.
        var approveUrl = $"{scheme}://{host}/mail/#pair={Uri.EscapeDataString(userCode)}";
        return new StartPairingResult(pairingToken, userCode, approveUrl, expires, PollIntervalSeconds);
    }

    public async Task<ClientPairingSession?> LookupByUserCodeAsync(string rawCode, CancellationToken ct)
    {
        // A code that normalizes to empty returns null before the store is read.
        var normalized = NormalizeUserCode(rawCode);
        if (normalized.Length == 0)
        {
            return null;
        }

        // Read-only access, so nothing is pruned; expiry is checked directly against the session
        // instead.
        var doc = await _store.RefreshAsync(ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var session = doc.Sessions.FirstOrDefault(x => string.Equals(x.UserCode, normalized, StringComparison.OrdinalIgnoreCase));
        if (session is null || session.ExpiresAtUtc <= now)
        {
            return null;
        }

        return session;
    }

    public async Task<(bool Ok, string? Error, ClientPairingSession? Session)> ApprovePairingAsync(
        string rawCode,
        Principal approver,
        string? customLabel,
        IEnumerable<string>? overrideScopes,
        string[]? allowedCidrs,
        int? expiresInDays,
        CancellationToken ct)
    {
        var normalized = NormalizeUserCode(rawCode);
        if (normalized.Length == 0)
        {
            return (false, "Invalid pairing code.", null);
        }

        string? error = null;
        ClientPairingSession? approved = null;
        var now = DateTimeOffset.UtcNow;

        // error and approved are set inside the delegate and read after UpdateAsync completes.
        await _store.UpdateAsync(doc =>
        {
            PruneExpired(doc, now);
            var session = doc.Sessions.FirstOrDefault(x => string.Equals(x.UserCode, normalized, StringComparison.OrdinalIgnoreCase));
            if (session is null || session.ExpiresAtUtc <= now)
            {
                error = "Pairing code was not found or has expired.";
                return doc;
            }

            // Only pending sessions can be approved, so a second approval or an approval after a
            // denial reports the current status.
            if (!string.Equals(session.Status, StatusPending, StringComparison.Ordinal))
            {
                error = $"Pairing session is already {session.Status}.";
                return doc;
            }

            var preset = ResolvePreset(session.ClientId);
            // A null override keeps the scopes the client asked for; a non-null override is
            // normalized, so an empty one becomes the preset defaults.
            var scopes = overrideScopes is { } o ? NormalizeScopes(o, preset) : session.Scopes;
            // Label precedence: the approver's custom label, then "ClientName (DeviceName)", then
            // the client name alone, e.g. "Mozilla Thunderbird (Work PC)".
            var label = !string.IsNullOrWhiteSpace(customLabel)
                ? customLabel.Trim()
                : string.IsNullOrWhiteSpace(session.DeviceName)
                    ? session.ClientName
                    : $"{session.ClientName} ({session.DeviceName})";

            session.Scopes = scopes;
            session.Status = StatusApproved;
            session.ApprovedPrincipalId = approver.Id;
            session.ApprovedLabel = BuildStructuredLabel(preset, label, scopes);
            session.ApprovedAllowedCidrs = (allowedCidrs ?? [])
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Take(20)
                .ToList();
            // Only the day count is stored, clamped to 3650; the actual expiry date is computed at
            // redemption.
            session.ApprovedExpiresInDays = expiresInDays is > 0
                ? Math.Min(expiresInDays.Value, 3650)
                : null;
            session.ApprovedAtUtc = now;
            approved = session;
            return doc;
        }, ct).ConfigureAwait(false);

        // Error text is returned as set inside the delegate, with a generic message if neither an
        // error nor a session was recorded.
        if (error is not null || approved is null)
        {
            return (false, error ?? "Approval failed.", null);
        }

        _logger.LogInformation(
            "Client pairing code {Code} approved by {User} for {Client}",
            approved.UserCode,
            approver.Name,
            approved.ClientName);
        return (true, null, approved);
    }

    /// <summary>
    /// Same lookup and pending-only rule as approval; a denied session makes the client's next
    /// redeem poll return "denied".
    /// </summary>
    public async Task<(bool Ok, string? Error)> DenyPairingAsync(string rawCode, CancellationToken ct)
    {
        var normalized = NormalizeUserCode(rawCode);
        if (normalized.Length == 0)
        {
            return (false, "Invalid pairing code.");
        }

        string? error = null;
        var now = DateTimeOffset.UtcNow;
        await _store.UpdateAsync(doc =>
        {
            PruneExpired(doc, now);
            var session = doc.Sessions.FirstOrDefault(x => string.Equals(x.UserCode, normalized, StringComparison.OrdinalIgnoreCase));
            if (session is null || session.ExpiresAtUtc <= now)
            {
                error = "Pairing code was not found or has expired.";
                return doc;
            }

            if (!string.Equals(session.Status, StatusPending, StringComparison.Ordinal))
            {
                error = $"Pairing session is already {session.Status}.";
                return doc;
            }

            session.Status = StatusDenied;
            return doc;
        }, ct).ConfigureAwait(false);

        return (error is null, error);
    }

    public async Task<PairingRedeemResult> RedeemPairingAsync(
        Microsoft.AspNetCore.Http.HttpContext http,
        IMailStore mailStore,
        string pairingToken,
        CancellationToken ct)
    {
        // Rejects input outside 16 to 256 characters before hashing; generated tokens are 43
        // characters.
        if (string.IsNullOrWhiteSpace(pairingToken) || pairingToken.Length < 16 || pairingToken.Length > 256)
        {
            return new PairingRedeemResult("invalid", "Invalid pairing token.");
        }

        // The token is trimmed before hashing, so stray whitespace around a pasted token still
        // matches.
        var tokenHashHex = HashTokenHex(pairingToken.Trim());
        var now = DateTimeOffset.UtcNow;
        string status = "not_found";
        string? error = null;
        ClientPairingSession? claimed = null;

        await _store.UpdateAsync(doc =>
        {
            PruneExpired(doc, now);
            // Hashes are compared with FixedTimeEquals, so timing does not depend on how many
            // leading characters match; inputs of different length simply do not match.
            var session = doc.Sessions.FirstOrDefault(x =>
                CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(x.PairingTokenHashHex),
                    Encoding.ASCII.GetBytes(tokenHashHex)));
            if (session is null)
            {
                status = "not_found";
                error = "Pairing session not found or expired.";
                return doc;
            }

            // Expired sessions can still be here during the five-minute prune grace, which gives
            // the client a distinct "expired" status.
            if (session.ExpiresAtUtc <= now)
            {
                status = "expired";
                error = "Pairing session has expired.";
                return doc;
            }

            // Pending is not an error: the client keeps polling at PollIntervalSeconds.
            if (string.Equals(session.Status, StatusPending, StringComparison.Ordinal))
            {
                status = StatusPending;
                return doc;
            }

            if (string.Equals(session.Status, StatusDenied, StringComparison.Ordinal))
            {
                status = StatusDenied;
                error = "Pairing request was denied by the user.";
                return doc;
            }

            if (string.Equals(session.Status, StatusRedeemed, StringComparison.Ordinal))
            {
                status = "already_redeemed";
                error = "Pairing session has already been redeemed.";
                return doc;
            }

            // Approval alone is not enough; the session must also name the approving principal.
            if (string.Equals(session.Status, StatusApproved, StringComparison.Ordinal)
                && session.ApprovedPrincipalId is not null)
            {
                // The status changes inside the same update that checked it, so a later redeem of
                // this token gets "already_redeemed" instead of a second app password.
                session.Status = StatusRedeemed;
                session.RedeemedAtUtc = now;
                // A detached copy, with copied lists, is used after the update so the code below
                // does not read the object held in the store document.
                claimed = new ClientPairingSession
                {
                    Id = session.Id,
                    ClientId = session.ClientId,
                    ClientName = session.ClientName,
                    DeviceName = session.DeviceName,
                    Scopes = session.Scopes.ToList(),
                    ApprovedPrincipalId = session.ApprovedPrincipalId,
                    ApprovedLabel = session.ApprovedLabel,
                    ApprovedAllowedCidrs = session.ApprovedAllowedCidrs.ToList(),
                    ApprovedExpiresInDays = session.ApprovedExpiresInDays,
                    ExpiresAtUtc = session.ExpiresAtUtc,
                };
                status = StatusRedeemed;
                return doc;
            }

            // Covers approved sessions without a principal and any status string not listed above.
            status = "invalid";
            error = "Pairing session is in an unexpected state.";
            return doc;
        }, ct).ConfigureAwait(false);

        if (claimed is null)
        {
            return new PairingRedeemResult(status, error);
        }

        // The null-forgiving operator relies on the ApprovedPrincipalId check made before claimed
        // was set.
        var user = await mailStore.GetPrincipalByIdAsync(claimed.ApprovedPrincipalId!.Value, ct).ConfigureAwait(false);
        // The session is already marked redeemed here, so this failure leaves it redeemed and the
        // token cannot be retried.
        if (user is null || !user.IsActive || user.DeletedAtUtc is not null)
        {
            return new PairingRedeemResult("invalid", "Approved account is no longer active.");
        }

        var (plain, hash) = SecretTokenHasher.GenerateAppPassword();
        var ap = new AppPassword
        {
            PrincipalId = user.Id,
            Label = string.IsNullOrWhiteSpace(claimed.ApprovedLabel) ? claimed.ClientName : claimed.ApprovedLabel!,
            TokenHashHex = hash,
            AllowedCidrs = claimed.ApprovedAllowedCidrs.ToArray(),
            ExpiresAtUtc = claimed.ApprovedExpiresInDays is > 0
                ? DateTimeOffset.UtcNow.AddDays(claimed.ApprovedExpiresInDays.Value)
                : null,
        };
        await mailStore.InsertAppPasswordAsync(ap, ct).ConfigureAwait(false);

        // Connection settings are built from the redeeming client's request, not from the
        // approver's request.
        var connection = BuildConnectionParameters(http, user);
        return new PairingRedeemResult(
            StatusRedeemed,
            null,
            AppPasswordId: ap.Id,
            Label: ap.Label,
            AppPassword: plain,
            Email: user.Name.ToLowerInvariant(),
            ExpiresAtUtc: ap.ExpiresAtUtc,
            Connection: connection);
    }

    /// <summary>
    /// Redeemed sessions are kept 30 minutes after redemption, or after creation if no redemption
    /// time is set; others until five minutes past expiry. For example, a pending session expiring
    /// at 12:10 is removed by the first update at or after 12:15.
    /// </summary>
    private static void PruneExpired(ClientPairingStoreDocument doc, DateTimeOffset now)
    {
        doc.Sessions.RemoveAll(s =>
            (string.Equals(s.Status, StatusRedeemed, StringComparison.Ordinal)
             && (s.RedeemedAtUtc ?? s.CreatedAtUtc).AddMinutes(30) <= now)
            || (!string.Equals(s.Status, StatusRedeemed, StringComparison.Ordinal)
                && s.ExpiresAtUtc.AddMinutes(5) <= now));
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one '='; trimming it and swapping
    /// '+' and '/' gives a 43-character URL-safe token.
    /// </summary>
    private static string GenerateHighEntropyToken()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Produces "XXXX-XXXX": eight alphabet symbols from eight random bytes, with a hyphen at index
    /// 4.
    /// </summary>
    private static string GenerateUserCode()
    {
        Span<char> chars = stackalloc char[9];
        var rnd = RandomNumberGenerator.GetBytes(8);
        for (var i = 0; i < 4; i++)
        {
            chars[i] = UserCodeAlphabet[rnd[i] % UserCodeAlphabet.Length];
        }

        chars[4] = '-';
        for (var i = 0; i < 4; i++)
        {
            chars[5 + i] = UserCodeAlphabet[rnd[4 + i] % UserCodeAlphabet.Length];
        }

        return new string(chars);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 token as 64 lowercase hex characters; StartPairingAsync and
    /// RedeemPairingAsync must hash the same way for lookups to match.
    /// </summary>
    private static string HashTokenHex(string token)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
