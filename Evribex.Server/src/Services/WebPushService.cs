/*
 * Stores browser push subscriptions per account in a cluster-shared JSON state and sends encrypted
 * push messages to them when mail arrives in an account's inbox. Subscribe, renew and unsubscribe
 * calls validate endpoints against a host allowlist and write through the state store. Each
 * subscription's auth secret is kept encrypted by the keyring. The background loop first loads
 * cluster state and the VAPID key, then runs three tasks at once: the state store's listener, a
 * collector that queues arrival events for accounts with subscriptions, and a single dispatcher
 * that checks the folder, deduplicates across cluster nodes and calls SendToPrincipalAsync. Each
 * send encrypts the payload per device, posts it with a VAPID Authorization header and writes
 * success, removal or failure counts back into the shared state, calling EnsureKeyAsync first so a
 * key is always loaded.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Webmail;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Web-Push: Browser-Geräte registrieren (s.a. RFC 8030/8291/8292), um bei
/// Neueingang in der Inbox eine verschlüsselte Push-Nachricht (aes128gcm) an
/// den Dienst des Browsers zu senden.
/// <para>
/// Der VAPID-Privatschlüssel liegt serverseitig verschlüsselt
/// (<see cref="ServerSecretKeyring"/>) im web-push.json-State. Sendet wird nur
/// an Endpunkt-Hosts unter einer Allowlist von Push-Diensten (SSRF-Schutz).
/// </para>
/// </summary>
public sealed class WebPushService : BackgroundService
{
    /// <summary>
    /// Named client requested from IHttpClientFactory for every push POST.
    /// </summary>
    public const string HttpClientName = "evribex-webpush";
    /// <summary>
    /// Separate keyring purposes for the VAPID private key and for each subscription's auth secret;
    /// the same purpose string is passed to ProtectAsync and UnprotectAsync for a value.
    /// </summary>
    private const string KeyPurpose = "web-push-vapid";
    private const string AuthPurpose = "web-push-auth";
    /// <summary>
    /// Cap on subscriptions kept per account; SubscribeAsync drops the oldest entries beyond it.
    /// </summary>
    public const int MaxPerPrincipal = 10;
    /// <summary>
    /// Entries starting with a dot match subdomains only; the others match the host itself or any
    /// subdomain, as checked in ValidateSubscription. Configured hosts are appended to these and
    /// never replace them.
    /// </summary>
    private static readonly string[] DefaultAllowedHostSuffixes =
    [
        "fcm.googleapis.com",
        "android.googleapis.com",
        "updates.push.services.mozilla.com",
        "push.services.mozilla.com",
        "web.push.apple.com",
        ".push.apple.com",
        ".notify.windows.com",
    ];
    /// <summary>
    /// Indented output for the web-push.json file written by the state store.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    private readonly ClusterJsonStateStore<WebPushState> _state;
    private readonly VapidWebPushService _vapid;
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _eventBus;
    private readonly IMailStore _store;
    private readonly IClusterCoordinator _cluster;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<WebPushService> _logger;
    /// <summary>
    /// Serializes key loading and creation in EnsureKeyAsync within this process.
    /// </summary>
    private readonly SemaphoreSlim _keyLock = new(1, 1);
    /// <summary>
    /// Maps mailbox id to whether that mailbox is the inbox; filled by IsInboxAsync, never evicted,
    /// only capped in size.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _inboxCache = new();
    // Neu-Eingänge werden im Event-Loop nur in diese (eigene) Queue
    // eingereiht; ein eigener Task macht die Storage-Lookups. Sonst stauen
    // sich die bis zu 2000 Sends aus einem Bulk-Import hinter dem Event-Fan-out.
    private readonly Channel<MessageArrivedEvent> _arrivals =
        Channel.CreateBounded<MessageArrivedEvent>(new BoundedChannelOptions(2000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    /// <summary>Ohne Allowlist nur mit diesem Schalter (Entwicklung); sonst nur
    /// https-URLs unter einer der Suffixe/exakten Hosts.</summary>
    private readonly string[] _allowedHosts;
    /// <summary>
    /// When true, ValidateSubscription also accepts http endpoints, skips the host allowlist and
    /// permits IP literals.
    /// </summary>
    private readonly bool _allowAnyEndpoint;
    /// <summary>
    /// VAPID contact subject sent inside every Authorization header.
    /// </summary>
    private readonly string _subject;

    public WebPushService(
        VapidWebPushService vapid,
        ServerSecretKeyring keyring,
        IMailEventBus eventBus,
        IMailStore store,
        IClusterCoordinator cluster,
        IHttpClientFactory http,
        IOptions<StorageOptions> storage,
        IConfiguration config,
        ILogger<WebPushService> logger)
    {
        _vapid = vapid;
        _keyring = keyring;
        _eventBus = eventBus;
        _store = store;
        _cluster = cluster;
        _http = http;
        _logger = logger;
        _allowAnyEndpoint = config.GetValue("WebPush:AllowAnyEndpoint", false);
        // Configured AllowedEndpointHosts extend the defaults; a missing section adds nothing.
        _allowedHosts = [.. DefaultAllowedHostSuffixes,
            .. config.GetSection("WebPush:AllowedEndpointHosts").Get<string[]>() ?? []];
        var subject = config["WebPush:Subject"] ?? "";
        _subject = subject.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            || subject.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? subject
            : "mailto:postmaster@" + (config["Smtp:ServerHostName"] is { Length: > 0 } mh
                ? mh : "evribex.com");
        // State lives in web-push.json under the data directory and is shared through the cluster
        // coordinator; reads go through Current and writes through UpdateAsync.
        _state = new ClusterJsonStateStore<WebPushState>(
            Path.Combine(storage.Value.DataDirectory, "web-push.json"),
            "web_push_v1", "web-push", cluster, logger, StateJson);
    }

    /// <summary>
    /// Persisted document: the subscription list plus the protected VAPID key.
    /// </summary>
    public sealed class WebPushState
    {
        public int Version { get; set; } = 1;
        public List<StoredWebPushSubscription> Subscriptions { get; set; } = [];
        // VAPID-Privatschlüssel (PKCS#8, base64), per Keyring verschlüsselt;
        // sein Public-Teil wird den Browsern zur Anmeldung mitgegeben.
        public string? VapidPrivateKeyProtected { get; set; }
    }

    // ---------- API für die Endpunkt-Gruppe ----------

    public IReadOnlyList<StoredWebPushSubscription> ListFor(Guid principalId)
        => _state.Current.Subscriptions.Where(s => s.PrincipalId == principalId).ToList();

    /// <summary>Gibt es überhaupt irgendwo ein Abo?</summary>
    public bool HasAnySubscriptions => _state.Current.Subscriptions.Count > 0;

    public bool HasSubscriptions(Guid principalId)
        => _state.Current.Subscriptions.Any(s => s.PrincipalId == principalId);

    /// <summary>
    /// Schnappschuss der aktuell mit Web-Push-Abos registrierten Konten.
    /// </summary>
    public IReadOnlyCollection<Guid> SubscribedPrincipalIds()
        => _state.Current.Subscriptions.Select(s => s.PrincipalId).ToHashSet();

    /// <summary>VAPID-Schlüssel erzeugen, falls noch keiner da ist (einmalig
    /// pro Server, persistiert); liefert den öffentlichen Schlüssel.</summary>
    public async Task<string> EnsureKeyAsync(CancellationToken ct = default)
    {
        // Fast path without the lock once a key is loaded.
        if (_vapid.HasPersistentKey) return _vapid.PublicKeyBase64Url;
        // Genau einer erzeugt bzw. lädt den Schlüssel: sonst könnten zwei
        // gleichzeitige Aufrufe je einen eigenen VAPID-Schlüssel festschreiben —
        // alle schon registrierten Browser-Abos wären dann unbrauchbar.
        await _keyLock.WaitAsync(ct);
        try
        {
            // Re-check after taking the lock: a caller that queued behind the loader returns the
            // key it loaded.
            if (_vapid.HasPersistentKey) return _vapid.PublicKeyBase64Url;
            // Ein Entschlüsselungsfehler wird wie ein fehlender Schlüssel
            // behandelt.
            var stored = _state.Current.VapidPrivateKeyProtected;
            // A missing stored key gives null directly, and a stored key that fails to decrypt
            // also gives null, so both take the creation branch.
            string? raw = stored is null ? null
                : await _keyring.UnprotectAsync(KeyPurpose, stored, ct);
            if (raw is null)
            {
                if (stored is not null)
                    _logger.LogWarning("Stored VAPID key could not be decrypted (server secret changed); creating a new one. Browsers must subscribe again.");
                var fresh = Convert.ToBase64String(VapidWebPushService.GeneratePrivateKeyPkcs8());
                var protectedKey = await _keyring.ProtectAsync(KeyPurpose, fresh, ct);
                var current = await _state.UpdateAsync(s =>
                {
                    // A key written meanwhile is kept when none existed before; it is only
                    // overwritten when replacing an undecryptable key. Example: two writers start
                    // with stored null, the first persists its key, and the second callback sees a
                    // non-null value and leaves it in place.
                    if (s.VapidPrivateKeyProtected is null || stored is not null)
                        s.VapidPrivateKeyProtected = protectedKey;
                    // Neuer Schlüssel: alte Abos (an den alten Key gebunden) verwerfen.
                    if (stored is not null) s.Subscriptions.Clear();
                    return s;
                }, ct);
                // Re-reads what was actually persisted, so this process loads the winning key
                // rather than its own; fresh is only the fallback if that value cannot be
                // unprotected.
                raw = await _keyring.UnprotectAsync(KeyPurpose, current.VapidPrivateKeyProtected, ct) ?? fresh;
            }
            // The stored form is base64 of the PKCS#8 bytes.
            _vapid.LoadPrivateKey(Convert.FromBase64String(raw));
            return _vapid.PublicKeyBase64Url;
        }
        finally
        {
            // Released on every path, including exceptions from the keyring or the state update.
            _keyLock.Release();
        }
    }

    /// <summary>Validiert die Abo-Daten vor dem Speichern (SSRF-Schutz).</summary>
    public string? ValidateSubscription(WebPushSubscriptionDto dto)
    {
        // Precedence groups this as: not parseable, or (not https and not an allowed development
        // http URL). Whitespace is trimmed before parsing.
        if (!Uri.TryCreate((dto.Endpoint ?? "").Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            && !(_allowAnyEndpoint && uri.Scheme == Uri.UriSchemeHttp))
            return "Push endpoint must be an https URL.";
        // The length is measured on the untrimmed input.
        if (dto.Endpoint!.Length > 2048) return "Push endpoint is too long.";
        // Credentials-URLs sind ein bekanntes SSRF-Bypass — nie erlauben.
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return "Credentials in the push endpoint are not allowed.";
        if (!_allowAnyEndpoint)
        {
            // IdnHost gives the punycode form, so internationalized host names are compared in
            // ASCII.
            var host = uri.IdnHost.ToLowerInvariant();
            // Example with a configured entry push.example: x.push.example and push.example match,
            // xpush.example does not because the dot before the suffix is required. With
            // .push.example only x.push.example matches.
            var allowed = _allowedHosts.Any(suffix => suffix.StartsWith('.')
                ? host.EndsWith(suffix, StringComparison.Ordinal)
                : host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal));
            // IP-Literale sind nie ein Push-Dienst — auch nicht öffentliche.
            // Entwicklung: AllowAnyEndpoint.
            if (!allowed || IPAddress.TryParse(host, out _))
                return "Unknown push service.";
        }
        // p256dh: unkomprimierter SEC1-P-256-Punkt (65 Byte).
        try
        {
            // A malformed base64url string raises FormatException, which is mapped to one message
            // below.
            var p256dh = WebPushPayloadEncryptor.Base64UrlDecode(dto.P256dh ?? "");
            // 65 bytes with a leading 0x04 is the uncompressed P-256 point: one prefix byte plus
            // 32-byte X and Y coordinates.
            if (p256dh is null || p256dh.Length != 65 || p256dh[0] != 4) return "Invalid p256dh key.";
            // The auth secret must decode to at least 16 bytes.
            if (WebPushPayloadEncryptor.Base64UrlDecode(dto.Auth ?? "").Length < 16)
                return "Invalid auth secret.";
        }
        catch (FormatException) { return "Invalid subscription keys."; }
        // null means valid; any string is the error message handed back to the caller.
        return null;
    }

    /// <summary>Meldet ein Gerät an; ein erneutes Anmelden desselben
    /// Endpunkts ersetzt den alten Eintrag.</summary>
    public async Task<(StoredWebPushSubscription? Sub, string? Error)> SubscribeAsync(
        Guid principalId, WebPushSubscriptionDto dto, string? userAgent,
        CancellationToken ct = default)
    {
        // The validation has already turned away a null endpoint, p256dh or auth (each decodes
        // from an empty string and fails), so the null-forgiving uses below hold.
        var error = ValidateSubscription(dto);
        if (error is not null) return (null, error);
        var endpoint = dto.Endpoint!.Trim();
        // Only the auth secret is protected; the p256dh public key is stored as sent. The user
        // agent is cut to its first 200 characters.
        var sub = new StoredWebPushSubscription
        {
            PrincipalId = principalId,
            Endpoint = endpoint,
            P256dh = dto.P256dh!.Trim(),
            AuthProtected = await _keyring.ProtectAsync(AuthPurpose, dto.Auth!.Trim(), ct),
            UserAgent = (userAgent ?? "")[..Math.Min(200, (userAgent ?? "").Length)],
        };
        // The endpoint match is ordinal and per account, so the same endpoint under another
        // account is left alone.
        await _state.UpdateAsync(s =>
        {
            // Neu anmelden ersetzt alten Eintrag desselben Endpunkts.
            s.Subscriptions.RemoveAll(x => x.PrincipalId == principalId
                && x.Endpoint.Equals(endpoint, StringComparison.Ordinal));
            // After adding, the account's entries are ordered newest first by CreatedAtUtc and all
            // beyond MaxPerPrincipal removed: with 10 stored and one new, the oldest of the 11
            // goes.
            s.Subscriptions.Add(sub);
            // MaxPerPrincipal neueste behalten.
            foreach (var old in s.Subscriptions
                .Where(x => x.PrincipalId == principalId)
                .OrderByDescending(x => x.CreatedAtUtc)
                .Skip(MaxPerPrincipal).ToList())
                s.Subscriptions.Remove(old);
            return s;
        }, ct);
        return (sub, null);
    }

    public async Task<bool> UnsubscribeAsync(Guid principalId, string? endpoint, CancellationToken ct = default)
    {
        // Checks the current snapshot first so an unknown endpoint returns false without a state
        // write; the comparison is ordinal on the trimmed endpoint.
        var endpointTrim = (endpoint ?? "").Trim();
        if (!_state.Current.Subscriptions.Any(x =>
            x.PrincipalId == principalId && x.Endpoint == endpointTrim)) return false;
        await _state.UpdateAsync(s =>
        {
            s.Subscriptions.RemoveAll(x => x.PrincipalId == principalId
                && x.Endpoint == endpointTrim);
            return s;
        }, ct);
        return true;
    }

    /// <summary>pushsubscriptionchange: Endpunkt/Keys erneuern. Das auth-Secret
    /// des alten Abos dient als Besitznachweis.</summary>
    public async Task<(bool Ok, string? Error)> RenewAsync(
        string? oldEndpoint, string? oldAuth, WebPushSubscriptionDto next,
        string? userAgent, CancellationToken ct = default)
    {
        // The lookup is by endpoint alone, across all accounts; the matching entry's account is
        // the one the renewed subscription is bound to.
        var old = _state.Current.Subscriptions.FirstOrDefault(x =>
            x.Endpoint == (oldEndpoint ?? "").Trim());
        if (old is null) return (false, "Unknown subscription.");
        // The caller proves ownership with the old auth secret; FixedTimeEquals compares the UTF-8
        // bytes without an early exit on equal lengths, and an undecryptable stored secret fails
        // like a mismatch.
        var unprotected = await _keyring.UnprotectAsync(AuthPurpose, old.AuthProtected, ct);
        if (unprotected is null || !CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(unprotected), Encoding.UTF8.GetBytes((oldAuth ?? "").Trim())))
            return (false, "Unknown subscription.");
        // SubscribeAsync validates the new data and replaces any entry with the same endpoint, so
        // a renewal that keeps its endpoint needs no further removal.
        var (sub, error) = await SubscribeAsync(old.PrincipalId, next, userAgent, ct);
        if (sub is null) return (false, error);
        // A changed endpoint leaves the old entry behind, so it is removed here by its id.
        if (old.Endpoint != sub.Endpoint)
            await _state.UpdateAsync(s =>
            {
                s.Subscriptions.RemoveAll(x => x.Id == old.Id);
                return s;
            }, ct);
        return (true, null);
    }

    // ---------- Senden ----------

    // Nach 50 aufeinanderfolgenden Sendefehlern wird das Abo verworfen.
    private const int MaxConsecutiveFailures = 50;

    /// <summary>
    /// Gone means the entry is deleted at once; Failed counts toward MaxConsecutiveFailures.
    /// </summary>
    private enum PushResult { Accepted, Gone, Failed }

    /// <summary>Verschlüsselt und sendet <paramref name="payload"/> an alle
    /// registrierten Geräte des Nutzers. Liefert die Zahl akzeptierter Sends.</summary>
    public async Task<int> SendToPrincipalAsync(
        Guid principalId, object payload, string topic = "", CancellationToken ct = default)
    {
        // Works on a snapshot from ListFor; outcomes are applied later to the live state by
        // subscription id.
        var subs = ListFor(principalId);
        if (subs.Count == 0) return 0;
        // Loads or creates the VAPID key if startup could not.
        await EnsureKeyAsync(ct);
        // Klartext bis knapp unter die 4096-Byte-Grenze der Push-Dienste
        // (Header/Tag der Verschlüsselung abgezogen).
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload);
        // Oversized payloads are replaced by a generic title with an empty body, not cut. In the
        // aes128gcm layout, 86 header bytes (16 salt, 4 record size, 1 key length, 65 key), a
        // 16-byte tag and 1 padding delimiter leave 4096 - 103 = 3993.
        if (plain.Length > 3993)
            plain = JsonSerializer.SerializeToUtf8Bytes(new { title = "evribex", body = "" });
        var accepted = 0;
        var gone = new List<Guid>();
        var ok = new List<Guid>();
        var failed = new List<Guid>();
        // Devices are sent to one after another, each with its own timeout in SendOneAsync.
        foreach (var sub in subs)
        {
            var result = await SendOneAsync(sub, plain, topic, ct);
            switch (result)
            {
                case PushResult.Accepted: accepted++; ok.Add(sub.Id); break;
                case PushResult.Gone: gone.Add(sub.Id); break;
                default: failed.Add(sub.Id); break;
            }
        }
        if (gone.Count > 0 || ok.Count > 0 || failed.Count > 0)
            await _state.UpdateAsync(s =>
            {
                // One update records all outcomes: Gone entries go first, success resets the
                // failure counter and stamps LastSuccessAtUtc, failure increments it.
                s.Subscriptions.RemoveAll(x => gone.Contains(x.Id));
                foreach (var sub in s.Subscriptions)
                {
                    if (ok.Contains(sub.Id))
                    {
                        sub.LastSuccessAtUtc = DateTimeOffset.UtcNow;
                        sub.ConsecutiveFailures = 0;
                    }
                    else if (failed.Contains(sub.Id))
                        sub.ConsecutiveFailures++;
                }
                // An entry that reaches 50 failures in a row is dropped in the same update.
                s.Subscriptions.RemoveAll(x => x.ConsecutiveFailures >= MaxConsecutiveFailures);
                return s;
            }, ct);
        return accepted;
    }

    /// <summary>
    /// Expected errors become an outcome instead of an exception, so one bad device does not stop
    /// sends to the others.
    /// </summary>
    private async Task<PushResult> SendOneAsync(StoredWebPushSubscription sub, byte[] plain, string topic, CancellationToken ct)
    {
        try
        {
            // An auth secret that can no longer be unprotected is reported as Gone, so the entry
            // is deleted.
            var auth = await _keyring.UnprotectAsync(AuthPurpose, sub.AuthProtected, ct);
            // Unlesbares auth-Secret = das Abo ist bei uns irreparabel tot:
            // wie Gone wegwerfen statt ewig als "fehlgeschlagen" mitzuzählen.
            if (auth is null) return PushResult.Gone;
            // Both keys are stored base64url-encoded; the encryptor takes the raw bytes plus the
            // plaintext and returns the aes128gcm body.
            var body = WebPushPayloadEncryptor.Encrypt(
                WebPushPayloadEncryptor.Base64UrlDecode(sub.P256dh),
                WebPushPayloadEncryptor.Base64UrlDecode(auth),
                plain);
            using var req = new HttpRequestMessage(HttpMethod.Post, sub.Endpoint);
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            req.Content.Headers.ContentEncoding.Add("aes128gcm");
            // TTL 86400 seconds lets the push service hold the message for one day while the
            // device is offline.
            req.Headers.TryAddWithoutValidation("TTL", "86400");
            req.Headers.TryAddWithoutValidation("Urgency", "normal");
            // Topic is sent only with 1 to 32 characters; under Web Push a newer message with the
            // same topic can replace an undelivered older one.
            if (topic is { Length: > 0 and <= 32 }) req.Headers.TryAddWithoutValidation("Topic", topic);
            // The VAPID header is built per request for this endpoint, with the configured
            // subject.
            req.Headers.TryAddWithoutValidation("Authorization", _vapid.BuildVapidAuthorizationHeader(sub.Endpoint, _subject));
            // The linked token adds a 10-second limit per device while still honoring the caller's
            // cancellation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var resp = await _http.CreateClient(HttpClientName).SendAsync(req, cts.Token);
            if (resp.IsSuccessStatusCode) return PushResult.Accepted;
            // 404 and 410 mean the push service no longer knows the subscription; any other
            // non-success status counts as Failed.
            if (resp.StatusCode is HttpStatusCode.Gone or HttpStatusCode.NotFound) return PushResult.Gone;
            _logger.LogDebug("Push service {Host} answered {Status}.", new Uri(sub.Endpoint).Host, (int)resp.StatusCode);
            return PushResult.Failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or CryptographicException or FormatException or ArgumentException)
        {
            // If the caller cancelled, the exception is rethrown; a timeout from the 10-second
            // token alone returns Failed.
            if (ct.IsCancellationRequested) throw;
            _logger.LogDebug(ex, "Web push to {Host} failed.", SafeHost(sub.Endpoint));
            return PushResult.Failed;
        }
    }

    /// <summary>
    /// The endpoint may be unparseable here, so the host is read with TryCreate for logging.
    /// </summary>
    private static string SafeHost(string endpoint)
        => Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.Host : "?";

    // ---------- Event-Bindung ----------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cluster state is loaded before the key so a stored key is found instead of a new one
            // being created.
            await _state.InitializeFromClusterAsync(stoppingToken);
            await EnsureKeyAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Startup goes on without a key; SendToPrincipalAsync calls EnsureKeyAsync again.
            _logger.LogWarning(ex, "Web push key could not be loaded; it is retried on first use.");
        }
        // The three loops run until stoppingToken fires; cancellation on shutdown ends them
        // without an error.
        var listen = _state.ListenAsync(_eventBus, stoppingToken);
        var collect = CollectArrivalsAsync(stoppingToken);
        var dispatch = DispatchArrivalsAsync(stoppingToken);
        try
        {
            await Task.WhenAll(listen, collect, dispatch);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task CollectArrivalsAsync(CancellationToken ct)
    {
        await foreach (var evt in _eventBus.SubscribeAsync(e => e is MessageArrivedEvent, ct))
        {
            if (evt is not MessageArrivedEvent arrived) continue;
            // Only arrivals for accounts with a subscription are queued; TryWrite never waits, and
            // with 2000 events queued the oldest is dropped.
            if (_state.Current.Subscriptions.Any(s => s.PrincipalId == arrived.PrincipalId))
                _arrivals.Writer.TryWrite(arrived);
        }
    }

    private async Task DispatchArrivalsAsync(CancellationToken ct)
    {
        // The only reader, matching SingleReader = true on the channel.
        await foreach (var arrived in _arrivals.Reader.ReadAllAsync(ct))
        {
            // An error for one event is logged and the loop goes on; only cancellation ends it.
            try
            {
                // Nur Neueingänge im Posteingang melden; andere Ordner bleiben stumm.
                if (!await IsInboxAsync(arrived.PrincipalId, arrived.MailboxId, ct)) continue;
                // Outside a cluster every inbox arrival is sent directly.
                if (_cluster.IsClusterActive)
                {
                    // Im Cluster sendet nur ein Knoten je Neueingang: erst die
                    // TTL-Marke prüfen und setzen, dann senden.
                    var dedupe = arrived.MessageId.ToString("N");
                    // The marker key is the message id in N format, 32 hex digits; a present
                    // marker means a node already took this arrival. It expires after 15 minutes.
                    if (await _cluster.GetEphemeralAsync("webpush-sent", dedupe, false, ct) is not null) continue;
                    await _cluster.SetEphemeralAsync("webpush-sent", dedupe, "1", TimeSpan.FromMinutes(15), ct);
                }
                // The topic new-mail lets a newer notification replace an undelivered one.
                await SendToPrincipalAsync(arrived.PrincipalId, BuildNewMailPayload(arrived), "new-mail", ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Web push for new mail skipped.");
            }
        }
    }

    /// <summary>Die Push-Nutzdaten für einen Neueingang: Absendername (oder
    /// Adresse) und Betreff, gekürzt, dazu Link sowie MessageId/PrincipalId
    /// zum direkten Öffnen.</summary>
    public static object BuildNewMailPayload(MessageArrivedEvent arrived)
    {
        var from = arrived.FromAddress ?? "";
        // MimeKit parses the sender; the first mailbox's display name is preferred, then its
        // address, and on a parse failure the raw text stays.
        if (InternetAddressList.TryParse(from, out var addresses)
            && addresses.Mailboxes.FirstOrDefault() is { } mb)
            from = string.IsNullOrWhiteSpace(mb.Name) ? mb.Address : mb.Name;
        // The title is at most 120 and the body at most 200 characters; url opens the message in
        // the web client.
        return new
        {
            title = Clip(string.IsNullOrWhiteSpace(from) ? "Neue E-Mail" : from, 120),
            body = Clip(string.IsNullOrWhiteSpace(arrived.Subject) ? "(kein Betreff)" : arrived.Subject, 200),
            url = $"/mail/?msg={arrived.MessageId}&account={arrived.PrincipalId}",
            messageId = arrived.MessageId,
            principalId = arrived.PrincipalId,
        };
    }

    /// <summary>
    /// Example: a 130-character string with max 120 becomes its first 117 characters plus three
    /// dots, 120 in total.
    /// </summary>
    private static string Clip(string s, int max)
        => s.Length <= max ? s : s[..(max - 3)] + "...";

    private async Task<bool> IsInboxAsync(Guid principalId, Guid mailboxId, CancellationToken ct)
    {
        // A cached answer is returned without a store call.
        if (_inboxCache.TryGetValue(mailboxId, out var cached)) return cached;
        // On a miss all of the account's mailboxes are loaded and cached at once, so later
        // arrivals in its other folders hit the cache.
        var boxes = await _store.ListMailboxesAsync(principalId, ct);
        // Wachstum des Caches deckeln.
        foreach (var b in boxes)
            if (_inboxCache.Count < 50_000) _inboxCache[b.Id] = b.SpecialUse == SpecialUseFolder.Inbox;
        // The answer comes from the loaded list, so it stays correct once the cache stops growing
        // at 50,000 entries; an unknown mailbox id gives false and is not cached.
        return boxes.Any(b => b.Id == mailboxId && b.SpecialUse == SpecialUseFolder.Inbox);
    }
}
