/*
 * Keeps webhook subscriptions in a cluster-synced JSON state store, matches each published event
 * to the tenant's enabled subscriptions, and posts signed JSON to their URLs from a background
 * loop. PublishAsync either creates one WebhookDelivery per target, registered through AddToLog
 * and Enqueue, or folds delivery events into a PendingBatch that FlushBatch later turns into a
 * single array delivery. ExecuteAsync wakes on _signal or once a second. It flushes due batches,
 * claims due entries from _pending under a global and a per-host semaphore, and runs AttemptAsync.
 * AttemptAsync signs with Sign and re-enqueues failures using RetrySchedule. Enqueue caps each
 * webhook's waiting count, and CreateHandler refuses connections to internal addresses after DNS
 * resolution.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Endpoints;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>The webhook dispatcher. Subscriptions are stored in a JSON file, the dispatcher
/// publishes every matching event to a bounded queue, and a background worker delivers
/// events over HTTPS — retrying on transport errors and non-2xx answers, bounded by
/// <see cref="RetrySchedule"/> (at most five retries, after that the event is shown as failed).</summary>
public sealed class WebhookService : BackgroundService
{
    /// <summary>HTTP client for the outgoing deliveries (the handler blocks redirects; hosts
    /// that resolve to internal addresses are blocked at connect time as well, so manipulated
    /// DNS entries cannot redirect traffic to internal services).</summary>
    public const string HttpClientName = "evribex-webhooks";

    /// <summary>Backoff between the attempts; the length of the sequence is the retry
    /// boundary — once it is used up, the last delivery counts as a final failure.</summary>
    public static readonly TimeSpan[] RetrySchedule =
        [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromHours(1), TimeSpan.FromHours(6)];

    /// <summary>
    /// Purpose string given to the keyring both when sealing a secret and when opening it in
    /// SecretAsync, so the two calls must always use the same value.
    /// </summary>
    public const string SecretPurpose = "webhook-secret";
    /// <summary>
    /// Counted over ForTenant, which includes disabled subscriptions. CreateAsync always checks it;
    /// UpsertConfiguredAsync checks it only when the id is new.
    /// </summary>
    public const int MaxPerTenant = 25;
    /// <summary>
    /// AddToLog trims each webhook's log to this many entries. Deliveries and Redeliver can only
    /// reach deliveries still inside it.
    /// </summary>
    public const int MaxLogPerWebhook = 100;
    /// <summary>Highest batching window a subscriber may request (seconds).</summary>
    public const int MaxBatchSeconds = 60;
    /// <summary>Most events folded into one batch delivery; a full batch flushes immediately.</summary>
    public const int MaxEventsPerBatch = 500;
    /// <summary>Default batching window for new subscriptions (seconds).</summary>
    public const int DefaultDeliveryBatchSeconds = 10;
    /// <summary>Most deliveries that may wait for one webhook at once.</summary>
    public const int MaxPendingPerWebhook = 10000;
    /// <summary>At most this many delivery tasks per endpoint at once.</summary>
    private const int MaxConcurrencyPerHost = 3;
    /// <summary>Upper bound of the per-host semaphore registry. Hosts come from attacker-controlled
    /// webhook URLs, so beyond this count every new host shares one overflow throttle instead of
    /// growing the registry forever.</summary>
    private const int MaxTrackedHostSemaphores = 2048;

    /// <summary>Every event type a subscription may select, with the app module it belongs
    /// to and a bilingual label for app editors.</summary>
    public static readonly IReadOnlyList<(string Event, string Module, string De, string En)> EventCatalog =
    [
        ("calendar.event.created", "calendar.read", "Termin angelegt (Webmail, CalDAV, ActiveSync, API)", "Event created (webmail, CalDAV, ActiveSync, API)"),
        ("calendar.event.updated", "calendar.read", "Termin geändert", "Event changed"),
        ("calendar.event.deleted", "calendar.read", "Termin gelöscht", "Event deleted"),
        ("calendar.invitation.replied", "calendar.read", "Teilnehmer hat auf eine Einladung geantwortet", "Attendee answered an invitation"),
        ("booking.created", "booking.read", "Neue Buchung über eine Buchungsseite", "New booking through a booking page"),
        ("booking.rescheduled", "booking.read", "Buchung verschoben", "Booking rescheduled"),
        ("booking.cancelled", "booking.read", "Buchung storniert", "Booking cancelled"),
        ("delivery.queued", "delivery.read", "Empfänger in die Zustellung übernommen (auch geplant)", "Recipient accepted for delivery (also scheduled)"),
        ("delivery.deferred", "delivery.read", "Zustellung zurückgestellt, nächster Versuch geplant (Greylisting, Drosselung, temporärer Fehler)", "Delivery deferred, next attempt scheduled (greylisting, throttling, temporary error)"),
        ("delivery.delivered", "delivery.read", "Vom Zielserver angenommen", "Accepted by the receiving server"),
        ("delivery.bounced", "delivery.read", "Endgültig abgelehnt (harter Bounce, auch späte Rückmeldung per DSN), mit bounceClass", "Rejected permanently (hard bounce, also a late DSN), with bounceClass"),
        ("delivery.suppressed", "delivery.read", "Nicht gesendet: Adresse steht auf der Sperrliste", "Not sent: address is on the suppression list"),
        ("delivery.expired", "delivery.read", "Retry-Zeit abgelaufen, nicht zugestellt", "Retry time used up, not delivered"),
        ("delivery.cancelled", "delivery.read", "Gestoppt (durch die App oder aus der Warteschlange entfernt)", "Stopped (by the app or removed from the queue)"),
        ("delivery.redirected", "delivery.read", "Auf eine neue Adresse umgeleitet (redirectedToRecipientId)", "Redirected to a new address (redirectedToRecipientId)"),
        ("delivery.complained", "delivery.read", "Spam-Beschwerde des Empfängers (ARF-Bericht eines Postfachanbieters)", "Spam complaint of the recipient (ARF report of a mailbox provider)"),
        ("delivery.unsubscribed", "delivery.read", "Empfänger hat sich per 1-Klick-Abmeldung ausgetragen", "Recipient unsubscribed through the one-click link"),
        ("delivery.opened", "delivery.read", "Empfänger hat eine E-Mail geöffnet (nur bei aktivem Opt-In-Tracking)", "Recipient opened an email (opt-in tracking only)"),
        ("delivery.clicked", "delivery.read", "Empfänger hat einen Tracking-Link angeklickt (nur bei aktivem Opt-In-Tracking)", "Recipient clicked a tracked link (opt-in tracking only)"),
        ("quota.warning", "delivery.read", "Monatskontingent zu 80 % oder 100 % ausgeschöpft", "Monthly send quota reached 80% or 100%"),
        ("audience.subscribed", "audiences.read", "Kontakt nach Double-Opt-In oder API-Eintragung bestätigt", "Contact confirmed via Double-Opt-In or API subscription"),
        ("audience.unsubscribed", "audiences.read", "Kontakt aus Liste oder Thema abgemeldet", "Contact unsubscribed from audience or topic"),
        ("webhook.test", "webhooks.manage", "Testereignis (manuell ausgelöst)", "Test event (sent on request)"),
    ];

    /// <summary>The default <see cref="WebhookSubscription.BatchSeconds"/> for the selected
    /// events: pure delivery events default to <see cref="DefaultDeliveryBatchSeconds"/>,
    /// any other event type keeps the unbatched default of 0.</summary>
    public static int DefaultBatchSeconds(IReadOnlyCollection<string> events) =>
        events.Count > 0 && events.All(IsDeliveryEvent) ? DefaultDeliveryBatchSeconds : 0;

    /// <summary>
    /// Exact, case-sensitive comparison, so callers lowercase first, as CreateAsync and
    /// UpsertConfiguredAsync do. The wildcard "*" is accepted as a known event.
    /// </summary>
    public static bool IsKnownEvent(string type) => type == "*" || EventCatalog.Any(e => e.Event == type);

    /// <summary>The API modules whose scope may subscribe to one event (or, for <c>"*"</c>,
    /// the modules of every selectable event).</summary>
    public static IEnumerable<string> ScopesForEvent(string type) => type == "*"
        ? EventCatalog.Where(e => !IsDeliveryEvent(e.Event) && e.Module != "delivery.read").Select(e => e.Module).Distinct()
        : EventCatalog.Where(e => e.Event == type).Select(e => e.Module);

    /// <summary>
    /// Per-webhook bookkeeping guarded by Gate. PendingCount counts this webhook's entries in
    /// _pending. DeliveryEventOrder lists ids of queued delivery events oldest first and is the
    /// pool Enqueue evicts from. Ids that have since left _pending, and repeated ids from retries,
    /// may remain in it until skipped or compacted.
    /// </summary>
    private sealed class WebhookQueueState
    {
        /// <summary>
        /// Adjusted only inside Gate by Enqueue, TakePending and eviction; clamped at zero on
        /// decrement.
        /// </summary>
        public int PendingCount;
        public readonly object Gate = new();
        /// <summary>
        /// Holds only delivery-event ids, so account events can never be chosen for eviction.
        /// </summary>
        public readonly Queue<string> DeliveryEventOrder = new();
    }
    /// <summary>
    /// Persists subscriptions to webhooks.json in the data directory and shares them across the
    /// cluster under the given key. Every read goes through Current, every write through
    /// UpdateAsync.
    /// </summary>
    private readonly ClusterJsonStateStore<WebhookState> _state;
    private readonly IMailEventBus _eventBus;
    private readonly IClusterCoordinator _cluster;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<WebhookService> _logger;

    /// <summary>
    /// In-memory only: the newest deliveries per webhook, appended at the tail. Retries change the
    /// same object, so an entry always shows its latest status.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<WebhookDelivery>> _log = new();
    /// <summary>
    /// Every delivery waiting to be sent, keyed by delivery Id. Removing an entry through
    /// TakePending is the claim that keeps two sweeps from sending the same delivery.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebhookDelivery> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Decrypted signing secrets per webhook. Cleared for one webhook on a secret change or delete,
    /// and cleared entirely whenever the cluster listener reports a state change.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte[]> _secretCache = new();
    /// <summary>
    /// Starts at zero. Each Release wakes the dispatch loop before its one-second timeout; surplus
    /// releases only cause extra sweeps.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Caps concurrent AttemptAsync tasks at 16 across all webhooks; released in the task's
    /// finally.
    /// </summary>
    private readonly SemaphoreSlim _parallel = new(16, 16);
    /// <summary>
    /// Keys are lowercased hosts, so the limit of three applies per host regardless of path or
    /// port.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _hostSemaphores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Open batch windows by webhook id. FlushDueBatches removes the entry once the subscription no
    /// longer exists.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingBatch> _batches = new();
    private readonly ConcurrentDictionary<Guid, WebhookQueueState> _webhookQueues = new();
    /// <summary>
    /// Count of dropped deliveries per webhook, reported by Health and cleared only by DeleteAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, long> _dropped = new();
    /// <summary>
    /// Set once when a non-delivery event cannot be queued; read by Health and cleared only by
    /// DeleteAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _unhealthy = new();
    /// <summary>
    /// Ensures the drop warning is logged once per webhook, not once per dropped delivery.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _dropLogged = new();

    public sealed class WebhookState
    {
        public int Version { get; set; } = 1;
        public List<WebhookSubscription> Subscriptions { get; set; } = [];
    }

    public WebhookService(IClusterCoordinator cluster, IMailEventBus eventBus, ServerSecretKeyring keyring, IHttpClientFactory http,
        IOptions<StorageOptions> storage, IConfiguration config, ILogger<WebhookService> logger)
    {
        _cluster = cluster; _eventBus = eventBus; _keyring = keyring; _http = http; _logger = logger;
        // Read once at construction. It permits http URLs and literal private hosts in
        // ValidateUrl; the connect-time check takes its own flag through CreateHandler.
        AllowPrivateTargets = config.GetValue("PublicApi:Webhooks:AllowPrivateTargets", false);
        _state = new ClusterJsonStateStore<WebhookState>(Path.Combine(storage.Value.DataDirectory, "webhooks.json"),
            "webhooks:subscriptions:v1", "webhooks", cluster, logger, StateJson);
    }

    /// <summary>
    /// Lower bound for ListeningSince, since the in-memory queues, batches and logs start empty
    /// with the process.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
    public bool AllowPrivateTargets { get; }

    /// <summary>
    /// Reads the current state on every access, so changes from UpdateAsync or other nodes show up
    /// on the next call.
    /// </summary>
    public IReadOnlyList<WebhookSubscription> All => _state.Current.Subscriptions;
    /// <summary>
    /// Includes disabled subscriptions, oldest first.
    /// </summary>
    public IReadOnlyList<WebhookSubscription> ForTenant(Guid tenantId) => [.. All.Where(s => s.TenantId == tenantId).OrderBy(s => s.CreatedAtUtc)];
    public WebhookSubscription? Get(Guid id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>True when an enabled subscription of the tenant listens at all to events
    /// with this prefix (a pure wildcard subscription does not count for delivery traffic).</summary>
    public bool HasListeners(Guid tenantId, string prefix) => All.Any(
        s => s.Enabled && s.TenantId == tenantId && s.Events.Any(e => (e == "*" && !IsDeliveryEvent(prefix)) || e.StartsWith(prefix, StringComparison.Ordinal)));

    /// <summary>When the tenant last set a webhook up at all (or, with none, since the
    /// process started) — a delivery event matching no listener before that never fired,
    /// so it must not be read back for a webhook's retries either.</summary>
    public DateTimeOffset ListeningSince(Guid tenantId)
    {
        // Takes the earliest UpdatedAtUtc among enabled subscriptions, or now when there are none.
        // Example: process started at minute 10 and the only subscription was updated at minute 5,
        // so minute 10 is returned.
        var since = All.Where(s => s.Enabled && s.TenantId == tenantId)
            .Select(s => s.UpdatedAtUtc).DefaultIfEmpty(DateTimeOffset.UtcNow).Min();
        return since < StartedAtUtc ? StartedAtUtc : since;
    }

    /// <summary>
    /// Snapshots the log and reverses it, so the newest delivery comes first; an unknown id gives
    /// an empty list.
    /// </summary>
    public IReadOnlyList<WebhookDelivery> Deliveries(Guid webhookId) =>
        _log.TryGetValue(webhookId, out var log) ? [.. log.Reverse()] : [];

    /// <summary>null when the URL is acceptable, otherwise the human-readable reason.</summary>
    public string? ValidateUrl(string url)
    {
        // Trimming applies to parsing only; the length check at the end measures the untrimmed
        // string.
        if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var u)) return "The URL is not absolute.";
        // Plain http is accepted only when private targets are allowed.
        if (u.Scheme != Uri.UriSchemeHttps && !(AllowPrivateTargets && u.Scheme == Uri.UriSchemeHttp))
            return "Webhook URLs must use https.";
        if (!string.IsNullOrEmpty(u.UserInfo)) return "Credentials in the URL are not allowed.";
        // Checks only what the URL literally says. Hostnames that resolve to internal addresses
        // are refused later, in the CreateHandler connect callback.
        if (!AllowPrivateTargets &&
            (u.IsLoopback || u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
             u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
             IPAddress.TryParse(u.DnsSafeHost, out var ip) && IsPrivate(ip)))
            return "Internal and loopback targets are not allowed.";
        // The null-forgiving access is reached only after TryCreate succeeded, so url is not null
        // here.
        return url!.Length > 2000 ? "The URL is too long." : null;
    }

    /// <summary>Create a subscription and return it with its signing secret (only this time in plaintext).</summary>
    public async Task<(WebhookSubscription? Subscription, string? Secret, string? Error)> CreateAsync(
        Guid tenantId, Guid? principalId, string url, IEnumerable<string> events, string description, Guid? keyId,
        string createdBy, CancellationToken ct, int? batchSecondsRequested = null, Guid? deliveryKeyId = null)
    {
        // Validation runs in this order: URL, events, batch window, tenant limit. No secret is
        // generated or sealed unless all of them pass.
        var err = ValidateUrl(url);
        if (err is not null) return (null, null, err);
        // Normalizes the event list. Example: [" Booking.Created ", "booking.created", ""] becomes
        // ["booking.created"].
        var ev = events.Select(e => (e ?? string.Empty).Trim().ToLowerInvariant()).Where(e => e.Length > 0).Distinct().ToList();
        if (ev.Count == 0 || ev.Any(e => !IsKnownEvent(e))) return (null, null, "Unknown or missing event types.");
        // Without a request, the default depends on the events. Example: ["delivery.bounced"]
        // gives 10, while ["delivery.bounced", "booking.created"] gives 0, meaning unbatched.
        var batchSeconds = batchSecondsRequested ?? DefaultBatchSeconds(ev);
        // An explicit request outside 0..60 is rejected rather than clamped.
        if (batchSeconds is < 0 or > MaxBatchSeconds) return (null, null, $"batchSeconds must be between 0 and {MaxBatchSeconds}.");
        if (ForTenant(tenantId).Count >= MaxPerTenant) return (null, null, $"At most {MaxPerTenant} webhooks per tenant.");
        // 24 random bytes become 48 lowercase hex characters after the prefix.
        var secret = "whsec_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var sub = new WebhookSubscription
        {
            TenantId = tenantId, PrincipalId = principalId, Url = url.Trim(), Events = ev,
            Description = (description ?? string.Empty).Trim() is { Length: > 200 } d ? d[..200] : (description ?? string.Empty).Trim(),
            SecretProtected = await _keyring.ProtectAsync(SecretPurpose, secret, ct).ConfigureAwait(false),
            CreatedByKeyId = keyId, DeliveryKeyId = deliveryKeyId, BatchSeconds = batchSeconds, CreatedBy = createdBy
        };
        // The new subscription becomes visible through All once the store has applied the update.
        await _state.UpdateAsync(s => { s.Subscriptions.Add(sub); return s; }, ct).ConfigureAwait(false);
        return (sub, secret, null);
    }

    /// Create or replace a subscription with a fixed id. A given secret (or, for a new
    /// subscription without one, a generated secret) is sealed with this node's keyring;
    /// otherwise the existing sealed secret stays.
    public async Task<string?> UpsertConfiguredAsync(Guid id, Guid tenantId, Guid? principalId, string url, IEnumerable<string> events,
        string? description, bool enabled, string? secret, string createdBy, CancellationToken ct)
    {
        var err = ValidateUrl(url);
        if (err is not null) return err;
        // Same normalization as CreateAsync.
        var ev = events.Select(e => (e ?? string.Empty).Trim().ToLowerInvariant()).Where(e => e.Length > 0).Distinct().ToList();
        if (ev.Count == 0 || ev.Any(e => !IsKnownEvent(e))) return "Unknown or missing event types.";
        var existing = Get(id);
        // Replacing an existing id never counts against the tenant limit.
        if (existing is null && ForTenant(tenantId).Count >= MaxPerTenant) return $"At most {MaxPerTenant} webhooks per tenant.";
        // A non-null result means a new seal: either the supplied secret, or a generated one for a
        // new subscription. Null keeps the stored seal of an existing subscription.
        string? protectedSecret = secret is { Length: > 0 } || existing is null
            ? await _keyring.ProtectAsync(SecretPurpose, secret is { Length: > 0 } ? secret : "whsec_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)), ct).ConfigureAwait(false)
            : null;
        var desc = (description ?? string.Empty).Trim() is { Length: > 200 } dd ? dd[..200] : (description ?? string.Empty).Trim();
        await _state.UpdateAsync(s =>
        {
            // An existing subscription keeps its TenantId and CreatedBy; only the fields below are
            // overwritten. A new one is created with the fixed id.
            var sub = s.Subscriptions.FirstOrDefault(x => x.Id == id);
            if (sub is null) { sub = new WebhookSubscription { Id = id, TenantId = tenantId, CreatedBy = createdBy }; s.Subscriptions.Add(sub); }
            sub.PrincipalId = principalId; sub.Url = url.Trim(); sub.Events = ev; sub.Description = desc; sub.Enabled = enabled;
            if (protectedSecret is not null) sub.SecretProtected = protectedSecret; // without a new one the existing seal stays
            // This timestamp also feeds ListeningSince.
            sub.UpdatedAtUtc = DateTimeOffset.UtcNow;
            return s;
        }, ct).ConfigureAwait(false);
        // Drops the cached plaintext so the next attempt decrypts the new seal.
        if (protectedSecret is not null) _secretCache.TryRemove(id, out _);
        return null;
    }

    public async Task<bool> SetEnabledAsync(Guid id, bool enabled, CancellationToken ct)
    {
        // Returns false for an unknown id without writing.
        if (Get(id) is null) return false;
        // Pending deliveries are kept when a webhook is disabled; AttemptAsync treats disabled as
        // a failed attempt, so they retry on schedule.
        await _state.UpdateAsync(s => { foreach (var x in s.Subscriptions.Where(x => x.Id == id)) { x.Enabled = enabled; x.UpdatedAtUtc = DateTimeOffset.UtcNow; } return s; }, ct).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct)
    {
        if (Get(id) is null) return false;
        // Removes the subscription first; the in-memory cleanup below follows.
        await _state.UpdateAsync(s => { s.Subscriptions.RemoveAll(x => x.Id == id); return s; }, ct).ConfigureAwait(false);
        _log.TryRemove(id, out _);
        _secretCache.TryRemove(id, out _);
        // Snapshots matching pending deliveries and claims each through TakePending so queue
        // counts stay in step. Any open batch is discarded later by FlushDueBatches.
        foreach (var p in _pending.Values.Where(p => p.WebhookId == id).ToList()) TakePending(p);
        // Dropping the queue state also discards its delivery-event order.
        _webhookQueues.TryRemove(id, out _);
        _dropped.TryRemove(id, out _);
        _unhealthy.TryRemove(id, out _);
        return true;
    }

    /// <summary>Deterministic event id shared by the cluster de-duplication and the receiver.</summary>
    public static string EventId(string key) => "evt_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24];

    /// Publish an event to the matching subscriptions. In a cluster, the node that first
    /// claims an event id delivers it; the others skip it.
    public async Task<int> PublishAsync(WebhookEvent ev, CancellationToken ct, Guid? onlyWebhook = null)
    {
        // Delivery events are the only ones batched and the only ones filtered by DeliveryKeyId.
        var delivery = IsDeliveryEvent(ev.Type);
        // quota.warning is excluded from wildcard subscriptions like delivery events, but it is
        // not batched and not key-filtered.
        var deliveryScoped = delivery || string.Equals(ev.Type, "quota.warning", StringComparison.OrdinalIgnoreCase);
        // A target must be enabled and in the event's tenant. It must either subscribe to the type
        // or, for non-scoped events, use "*"; a targeted publish through onlyWebhook skips the
        // type check. A principal-bound subscription needs its principal among the event's
        // PrincipalIds. For delivery events, DeliveryKeyId must match the source key when set.
        var targets = All.Where(s => s.Enabled && s.TenantId == ev.TenantId && (onlyWebhook is null || s.Id == onlyWebhook) &&
                                     ((s.Events.Contains("*") && !deliveryScoped) || s.Events.Contains(ev.Type) || onlyWebhook is not null) &&
                                     (s.PrincipalId is null || ev.PrincipalIds.Contains(s.PrincipalId.Value)) &&
                                     (!delivery || (s.DeliveryKeyId is null ? true : s.DeliveryKeyId == ev.SourceKeyId)))
            .ToList();
        // No targets means no cluster claim and no wake-up.
        if (targets.Count == 0) return 0;
        // Targeted publishes, such as tests, skip de-duplication, so they always deliver.
        if (_cluster.IsClusterActive && onlyWebhook is null)
        {
            // one claim per event id across the cluster
            try
            {
                // Read-then-write claim on the event id, held for one hour. If the cluster store
                // fails, the catch only logs and this node delivers anyway.
                if (await _cluster.GetEphemeralAsync("webhook-evt", ev.Id, false, ct).ConfigureAwait(false) is not null) return 0;
                await _cluster.SetEphemeralAsync("webhook-evt", ev.Id, "1", TimeSpan.FromHours(1), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "Webhook cluster de-duplication unavailable."); }
        }
        // Serialized once and shared by every target and by later batches.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = ev.Id, type = ev.Type, createdAt = ev.CreatedAtUtc, tenant = ev.TenantId, data = ev.Data
        }, PublicApiV1Auth.Json);
        foreach (var sub in targets)
        {
            // Only untargeted delivery events for subscriptions with a window are folded into a
            // batch.
            if (delivery && sub.BatchSeconds > 0 && onlyWebhook is null)
            {
                // Collect into the subscription's window instead of queuing an HTTP post per
                // event; the dispatch loop flushes the batch as ONE signed delivery-event array
                // once the window has elapsed (or MaxEventsPerBatch is reached).
                var pb = _batches.GetOrAdd(sub.Id, _ => new PendingBatch());
                // Decided under the lock, but the flush itself runs outside it; FlushBatch takes
                // the lock again.
                bool full;
                lock (pb.Gate)
                {
                    // The window starts at the first item, not at the last flush.
                    if (pb.Items.Count == 0) pb.FirstAtUtc = DateTimeOffset.UtcNow;
                    pb.Items.Add(body);
                    // At 500 items the batch flushes immediately instead of waiting for the
                    // window.
                    full = pb.Items.Count >= MaxEventsPerBatch;
                }
                if (full) FlushBatch(sub.Id, pb);
                // Batched events get no log entry or delivery of their own until the flush.
                continue;
            }
            // NextAttemptAtUtc set to now makes the delivery due on the very next sweep.
            var d = new WebhookDelivery { WebhookId = sub.Id, EventId = ev.Id, EventType = ev.Type, Body = body, NextAttemptAtUtc = DateTimeOffset.UtcNow };
            AddToLog(d);
            Enqueue(d);
        }
        // One release per publish, however many targets matched.
        _signal.Release();
        // The count includes targets whose events went into a batch.
        return targets.Count;
    }

    /// <summary>True for the per-recipient delivery notifications, which of all webhook events
    /// are sent only to one signing key instead of the whole account.</summary>
    public static bool IsDeliveryEvent(string type) => type.StartsWith("delivery.", StringComparison.Ordinal);

    /// Send the folded window as one signed request: the body is a JSON array of the saved event
    /// envelopes, processed in order by the receiver. Retried exactly like a single event.
    private void FlushBatch(Guid webhookId, PendingBatch batch)
    {
        // The items are copied and cleared under the lock, so a concurrent flush finds the batch
        // empty and returns early.
        List<byte[]> items;
        lock (batch.Gate)
        {
            if (batch.Items.Count == 0) return;
            items = [.. batch.Items];
            batch.Items.Clear();
        }
        // Joins the stored JSON envelopes without re-serializing. Example: three items a, b, c
        // become [a,b,c].
        using var body = new MemoryStream();
        body.WriteByte((byte)'[');
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0) body.WriteByte((byte)',');
            body.Write(items[i]);
        }
        body.WriteByte((byte)']');
        // A fresh id with the evb_ prefix takes 24 hex characters of a version-7 Guid. The type
        // "delivery.batch" starts with "delivery.", so the batch counts as a delivery event for
        // eviction.
        var d = new WebhookDelivery
        {
            WebhookId = webhookId, EventId = "evb_" + Guid.CreateVersion7().ToString("N")[..24], EventType = "delivery.batch",
            Body = body.ToArray(), NextAttemptAtUtc = DateTimeOffset.UtcNow
        };
        AddToLog(d);
        Enqueue(d);
        _signal.Release();
    }

    /// <summary>
    /// Called at the start of every loop sweep, so windows close at most about a second late.
    /// </summary>
    private void FlushDueBatches(DateTimeOffset now)
    {
        foreach (var (id, pb) in _batches)
        {
            var sub = Get(id);
            // Deleted subscription: its collected events are discarded.
            if (sub is null) { _batches.TryRemove(id, out _); continue; }
            bool due;
            // The window is at least one second. Example: BatchSeconds 10 with the first item at t
            // makes the batch due at t+10. If the setting was lowered to 0 after items were
            // collected, they flush after one second.
            lock (pb.Gate) due = pb.Items.Count > 0 && pb.FirstAtUtc.AddSeconds(Math.Max(1, sub.BatchSeconds)) <= now;
            if (due) FlushBatch(id, pb);
        }
    }

    /// <summary>Redeliver a stored delivery as a fresh, independently signed request and
    /// make it pending.</summary>
    public bool Redeliver(Guid webhookId, string deliveryId)
    {
        // Searches only the retained log, so deliveries older than the last 100 cannot be
        // redelivered.
        var original = Deliveries(webhookId).FirstOrDefault(d => d.Id == deliveryId);
        if (original is null || Get(webhookId) is null) return false;
        // A new delivery with a new Id, zero attempts and a fresh signature at send time; EventId
        // is kept so the receiver can tell it is the same event.
        var d = new WebhookDelivery { WebhookId = webhookId, EventId = original.EventId, EventType = original.EventType, Body = original.Body, NextAttemptAtUtc = DateTimeOffset.UtcNow };
        AddToLog(d);
        Enqueue(d);
        _signal.Release();
        return true;
    }

    /// <summary>Health of one endpoint's pending queue; a dropped event makes it read unhealthy.</summary>
    public (int Pending, long Dropped, bool Unhealthy) Health(Guid webhookId)
    {
        var pending = 0;
        if (_webhookQueues.TryGetValue(webhookId, out var queue))
        {
            // Read under Gate so it is consistent with concurrent Enqueue and TakePending calls.
            lock (queue.Gate) pending = queue.PendingCount;
        }

        return (pending, _dropped.TryGetValue(webhookId, out var d) ? d : 0, _unhealthy.ContainsKey(webhookId));
    }

    /// <summary>
    /// The port is not part of the key, so endpoints on different ports of one host share a limit.
    /// </summary>
    private static bool TryGetHostKey(string url, out string hostKey)
    {
        hostKey = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || string.IsNullOrWhiteSpace(u.Host)) return false;
        hostKey = u.Host.ToLowerInvariant();
        return true;
    }

    private SemaphoreSlim GetHostSemaphore(string hostKey)
    {
        // The fast path lets already tracked hosts keep their own semaphore even after the cap is
        // reached.
        if (_hostSemaphores.TryGetValue(hostKey, out var existing)) return existing;
        // Bound the registry: subscribers define the host keys through their webhook URLs, so an
        // unbounded ConcurrentDictionary could be grown without limit by registering endpoints under
        // ever-changing hostname spellings. Beyond the cap, new hosts share a fixed overflow
        // semaphore (keeping the per-endpoint limit conservative) since the cap is intentionally far
        // above any legitimate number of distinct webhook destinations.
        if (_hostSemaphores.Count >= MaxTrackedHostSemaphores)
            return _hostSemaphores.GetOrAdd("__overflow__", _ => new SemaphoreSlim(MaxConcurrencyPerHost, MaxConcurrencyPerHost));
        // GetOrAdd may build a semaphore that is then discarded in a race; callers always receive
        // the stored one.
        return _hostSemaphores.GetOrAdd(hostKey, _ => new SemaphoreSlim(MaxConcurrencyPerHost, MaxConcurrencyPerHost));
    }

    /// <summary>
    /// Returns false when the delivery was not queued; in that case its Status and Error have
    /// already been set.
    /// </summary>
    private bool Enqueue(WebhookDelivery d)
    {
        // Recreated on demand, which also covers deliveries re-enqueued after DeleteAsync removed
        // the state.
        var queue = _webhookQueues.GetOrAdd(d.WebhookId, _ => new WebhookQueueState());

        lock (queue.Gate)
        {
            // The webhook is full, so this new delivery can only get in by replacing an older
            // delivery event.
            if (queue.PendingCount >= MaxPendingPerWebhook)
            {
                // Evicting the oldest pending delivery is only acceptable for delivery events
                // (telemetry the receiver can ignore), sacrificing account events to newer
                // traffic otherwise. Stale evictions from the per-endpoint event-order queue
                // (deliveries that already left _pending) are skipped until a real one is found.
                WebhookDelivery? oldest = null;
                // Dequeues ids until one is still pending; stale or repeated ids are discarded
                // along the way.
                while (queue.DeliveryEventOrder.TryDequeue(out var id))
                {
                    if (!_pending.TryRemove(id, out var evicted)) continue;

                    // The evicted slot is freed here, and the new delivery takes it further down.
                    queue.PendingCount = Math.Max(0, queue.PendingCount - 1);
                    oldest = evicted;
                    break;
                }

                if (oldest is not null)
                {
                    // The evicted delivery stays in the log with status dropped.
                    MarkDropped(oldest);
                }
                else
                {
                    // There is nothing to evict, so an incoming delivery event is dropped itself.
                    if (IsDeliveryEvent(d.EventType))
                    {
                        MarkDropped(d);
                        return false;
                    }

                    // An account event is refused, not dropped, and marks the webhook unhealthy
                    // with a one-time warning.
                    d.Status = "failed"; // never delivered to the endpoint, so it failed there
                    d.Error = $"Not queued: {MaxPendingPerWebhook} deliveries are already waiting for this webhook.";
                    d.NextAttemptAtUtc = null;
                    if (_unhealthy.TryAdd(d.WebhookId, 0))
                        _logger.LogWarning("Webhook {WebhookId} is unhealthy: {Max} deliveries are waiting, event {EventType} could not be queued.",
                            d.WebhookId, MaxPendingPerWebhook, d.EventType);
                    return false;
                }
            }

            // Indexer assignment, so a retry re-enqueueing the same Id replaces its own entry.
            _pending[d.Id] = d;
            queue.PendingCount++;
            // Retries of the same delivery add its id again, which is why compaction removes
            // duplicates.
            if (IsDeliveryEvent(d.EventType)) queue.DeliveryEventOrder.Enqueue(d.Id);
            // Compacts once the order list grows past twice the pending count. Example: 5 pending
            // and 11 ids triggers compaction down to the live, distinct ids.
            if (queue.DeliveryEventOrder.Count > 2 * queue.PendingCount)
            {
                // Ids that already left _pending are compacted away so the order stays bounded.
                var live = queue.DeliveryEventOrder.Where(_pending.ContainsKey).Distinct().ToList();
                queue.DeliveryEventOrder.Clear();
                foreach (var liveId in live) queue.DeliveryEventOrder.Enqueue(liveId);
            }
            return true;
        }
    }

    private bool TakePending(WebhookDelivery d)
    {
        // False when the delivery was already claimed, evicted or deleted; the count is then left
        // untouched.
        if (!_pending.TryRemove(d.Id, out _)) return false;
        if (_webhookQueues.TryGetValue(d.WebhookId, out var queue))
            lock (queue.Gate) queue.PendingCount = Math.Max(0, queue.PendingCount - 1);
        return true;
    }

    private void MarkDropped(WebhookDelivery d)
    {
        d.Status = "dropped";
        d.Error = "Dropped: too many deliveries waiting for this webhook.";
        d.NextAttemptAtUtc = null;
        // The returned value is the new total, used only in the first warning.
        var n = _dropped.AddOrUpdate(d.WebhookId, 1, (_, v) => v + 1);
        // Logs only the first drop per webhook; later drops only raise the counter.
        if (_dropLogged.TryAdd(d.WebhookId, 0))
            _logger.LogWarning("Webhook {WebhookId}: more than {Max} deliveries waiting, the oldest delivery events are dropped ({Dropped} so far).",
                d.WebhookId, MaxPendingPerWebhook, n);
    }

    /// <summary>
    /// Called once per delivery object, never again on retry.
    /// </summary>
    private void AddToLog(WebhookDelivery d)
    {
        var log = _log.GetOrAdd(d.WebhookId, _ => new ConcurrentQueue<WebhookDelivery>());
        log.Enqueue(d);
        // Trims from the head, so the newest 100 entries remain.
        while (log.Count > MaxLogPerWebhook && log.TryDequeue(out _)) { }
    }

    /// <summary>
    /// HMAC-SHA256 with the secret over the ASCII decimal timestamp, a dot, then the raw body.
    /// Example: timestamp 1700000000 signs "1700000000." followed by the body bytes. The result is
    /// "v1=" plus 64 lowercase hex characters.
    /// </summary>
    public static string Sign(byte[] secret, long timestamp, byte[] body)
    {
        using var h = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, secret);
        h.AppendData(Encoding.ASCII.GetBytes(timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."));
        h.AppendData(body);
        return "v1=" + Convert.ToHexStringLower(h.GetHashAndReset());
    }

    // ===== delivery worker =====

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscription writes from other nodes land via the cluster state listener; a signing
        // secret cached before such a change must not outlive it.
        try { await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Webhook subscriptions could not be loaded from the cluster."); }
        // Runs in the background without being awaited; every state change it applies clears the
        // whole secret cache.
        _ = _state.ListenAsync(_eventBus, stoppingToken, _secretCache.Clear);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Whether the wait times out or is signalled, the sweep below runs.
                await _signal.WaitAsync(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false); // wakes instantly on a new event, otherwise on the poll rate for due retries/batch windows
                var now = DateTimeOffset.UtcNow;
                FlushDueBatches(now);
                // A null NextAttemptAtUtc never compares as due, so succeeded, failed and dropped
                // deliveries are never picked up.
                var due = _pending.Values.Where(d => d.NextAttemptAtUtc <= now).ToList();
                foreach (var d in due)
                {
                    // A deleted subscription gets no host semaphore; the delivery is still taken,
                    // and AttemptAsync marks it failed.
                    var sub = Get(d.WebhookId);
                    SemaphoreSlim? capturedHostSem = null;
                    if (sub is not null && TryGetHostKey(sub.Url, out var hostKey))
                    {
                        capturedHostSem = GetHostSemaphore(hostKey);
                        // Wait(0) never blocks; a busy host leaves the delivery in _pending for
                        // the next sweep.
                        if (!capturedHostSem.Wait(0)) continue; // endpoint already at its concurrency limit; retry next sweep
                    }

                    // Another path, such as eviction or deletion, may have claimed it since the
                    // snapshot; the host slot is then returned.
                    if (!TakePending(d))
                    {
                        capturedHostSem?.Release();
                        continue;
                    }

                    // On cancellation the claim is undone: the host slot is released, the delivery
                    // is re-enqueued and the exception ends the loop.
                    try { await _parallel.WaitAsync(stoppingToken).ConfigureAwait(false); }
                    catch { capturedHostSem?.Release(); Enqueue(d); throw; }
                    // Runs without being awaited; both semaphores are released in finally, even
                    // when AttemptAsync throws.
                    _ = Task.Run(async () =>
                    {
                        try { await AttemptAsync(d, stoppingToken).ConfigureAwait(false); }
                        finally { capturedHostSem?.Release(); _parallel.Release(); }
                    });
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Webhook delivery loop error."); }
        }
    }

    /// <summary>
    /// Returns cached bytes when present; otherwise unseals the secret and caches the UTF-8 bytes.
    /// </summary>
    private async Task<byte[]?> SecretAsync(WebhookSubscription sub, CancellationToken ct)
    {
        if (_secretCache.TryGetValue(sub.Id, out var cached)) return cached;
        var plain = await _keyring.UnprotectAsync(SecretPurpose, sub.SecretProtected, ct).ConfigureAwait(false);
        // Null is not cached, so every attempt tries unsealing again.
        if (plain is null) return null;
        var bytes = Encoding.UTF8.GetBytes(plain);
        _secretCache[sub.Id] = bytes;
        return bytes;
    }

    /// <summary>
    /// Each call is one attempt. It ends with succeeded, retrying (re-enqueued) or failed.
    /// </summary>
    private async Task AttemptAsync(WebhookDelivery d, CancellationToken ct)
    {
        var sub = Get(d.WebhookId);
        // A deleted webhook ends the delivery at once, without counting an attempt.
        if (sub is null) { d.Status = "failed"; d.Error = "Webhook was deleted."; d.NextAttemptAtUtc = null; return; }
        // Counted before sending, so a thrown error or timeout still uses up one step of the
        // schedule.
        d.Attempts++;
        d.LastAttemptAtUtc = DateTimeOffset.UtcNow;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // A secret that cannot be unsealed becomes an ordinary failed attempt and is retried.
            var secret = await SecretAsync(sub, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("Signing secret could not be decrypted.");
            // Checked against the subscription read at the start of this attempt.
            if (!sub.Enabled) throw new InvalidOperationException("Webhook is disabled."); // raced a toggle to off after taking it
            // Unix seconds; the same value goes into the timestamp header and the signature.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var req = new HttpRequestMessage(HttpMethod.Post, sub.Url) { Content = new ByteArrayContent(d.Body) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            req.Headers.TryAddWithoutValidation("User-Agent", "evribex-webhooks/1.0");
            req.Headers.TryAddWithoutValidation("X-Evribex-Event", d.EventType);
            req.Headers.TryAddWithoutValidation("X-Evribex-Event-Id", d.EventId);
            // The delivery id differs between redeliveries of the same event, while the event id
            // stays the same.
            req.Headers.TryAddWithoutValidation("X-Evribex-Delivery", d.Id);
            req.Headers.TryAddWithoutValidation("X-Evribex-Webhook-Id", sub.Id.ToString());
            req.Headers.TryAddWithoutValidation("X-Evribex-Timestamp", ts.ToString(System.Globalization.CultureInfo.InvariantCulture));
            req.Headers.TryAddWithoutValidation("X-Evribex-Signature", Sign(secret, ts, d.Body));
            // The timeout is linked to the stop token, so shutdown also cancels the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // ResponseHeadersRead returns after the headers; the body is never read, only the
            // status code matters.
            using var res = await _http.CreateClient(HttpClientName).SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            d.HttpStatus = (int)res.StatusCode;
            // Any 2xx ends the delivery; redirects are not followed, so 3xx is a failure.
            if (res.IsSuccessStatusCode) { d.Status = "succeeded"; d.Error = null; d.NextAttemptAtUtc = null; return; }
            d.Error = $"HTTP {(int)res.StatusCode}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A cancellation reaching this catch can only be the 10-second timeout, because the
            // filter lets shutdown cancellation through. Other messages are cut to 300 characters.
            d.Error = ex is OperationCanceledException ? "Timeout after 10 s." : ex.Message[..Math.Min(ex.Message.Length, 300)];
        }
        finally { d.DurationMs = (int)sw.ElapsedMilliseconds; }

        // Attempts 1 to 5 reschedule using entries 0 to 4. Example: the first failure waits 30 s
        // and the fifth waits 6 h. A failed sixth attempt is final.
        if (d.Attempts <= RetrySchedule.Length)
        {
            d.Status = "retrying";
            d.NextAttemptAtUtc = DateTimeOffset.UtcNow.Add(RetrySchedule[d.Attempts - 1]);
            // If the webhook is full, Enqueue may drop or refuse this retry and sets the status
            // itself.
            Enqueue(d);
        }
        else
        {
            d.Status = "failed";
            d.NextAttemptAtUtc = null;
            _logger.LogInformation("Webhook {WebhookId} gave up on {EventType} after {Attempts} attempts.", d.WebhookId, d.EventType, d.Attempts);
        }
    }

    // ===== SSRF guard =====

    public static bool IsPrivate(IPAddress ip)
    {
        // Address families other than IPv4 and IPv6 are always treated as private.
        if (ip.AddressFamily == AddressFamily.InterNetwork) return IsPrivateV4(ip.GetAddressBytes());
        if (ip.AddressFamily != AddressFamily.InterNetworkV6) return true;
        // Network-order bytes of the IPv6 address, tested against the prefixes below.
        var b = ip.GetAddressBytes();
        if (ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6Loopback) || ip.Equals(IPAddress.IPv6None)) return true;
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return true; // link-local, site-local, multicast
        if (b[0] == 0xff) return true;                                             // multicast ff00::/8
        if ((b[0] & 0xfe) == 0xfc) return true;                                    // unique-local fc00::/7
        if (b[0] == 0xfe && (b[1] & 0xc0) == 0x80) return true;                    // link-local fe80::/10
        if (b[0] == 0xfe && (b[1] & 0xc0) == 0xc0) return true;                    // site-local fec0::/10 (deprecated)
        // An IPv4-mapped address is judged by the IPv4 rules of its last four bytes.
        if (b.Take(10).All(x => x == 0) && b[10] == 0xff && b[11] == 0xff) return IsPrivateV4(b[12..16]); // v4-mapped (::ffff:a.b.c.d)
        // Checked after the mapped case. Any remaining address with 12 leading zero bytes,
        // including :: and ::1, is private.
        if (b.Take(12).All(x => x == 0)) return true;                               // v4-compatible (::/96, deprecated), reaches the embedded v4 host too
        if (b[0] == 0x00 && b[1] == 0x64 && b[2] == 0xff && b[3] == 0x9b &&        // NAT64 well-known prefix 64:ff9b::/96 (RFC 6052)
            b.Skip(4).Take(8).All(x => x == 0)) return true;
        if (b[0] == 0x00 && b[1] == 0x64 && b[2] == 0xff && b[3] == 0x9b &&        // local NAT64 translation prefix 64:ff9b:1::/48
            b[4] == 0x00 && b[5] == 0x01) return true;
        if (b[0] == 0x20 && b[1] == 0x02) return true;                              // 6to4 prefix 2002::/16 (deprecated, RFC 7526), carries an embedded IPv4 address
        if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x00 && b[3] == 0x00) return true; // Teredo tunnel prefix 2001:0000::/32 (RFC 4380)
        if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0d && b[3] == 0xb8) return true; // documentation block 2001:db8::/32 (RFC 3849)
        if (b[0] == 0x01 && b[1] == 0x00 && b.Skip(2).Take(6).All(x => x == 0)) return true; // discard-only block 100::/64 (RFC 6666)
        // Any IPv6 address not matched above counts as public.
        return false;
    }

    private static bool IsPrivateV4(byte[] b) =>
        b[0] is 0 or 10 or 127 ||                              // this-network, RFC 1918, loopback
        (b[0] == 169 && b[1] == 254) ||                         // link-local (cloud metadata!)
        (b[0] == 172 && b[1] is >= 16 and <= 31) ||             // RFC 1918
        (b[0] == 192 && b[1] == 168) ||                         // RFC 1918
        (b[0] == 100 && b[1] is >= 64 and <= 127) ||            // CGNAT
        b[0] == 192 && b[1] == 0 && b[2] is 0 or 2 ||           // protocol / TEST-NET-1
        b[0] == 198 && b[1] is 18 or 19 ||                      // benchmarking
        b[0] == 198 && b[1] == 51 && b[2] == 100 ||             // TEST-NET-2
        b[0] == 203 && b[1] == 0 && b[2] == 113 ||              // TEST-NET-3
        b[0] >= 224;                                            // multicast / reserved

    /// <summary>
    /// Used for the named HTTP client. Redirects are off, so a response cannot move the request to
    /// another host, and pooled connections are renewed every five minutes.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(bool allowPrivate) => new()
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectCallback = async (ctx, ct) =>
        {
            // Resolves at connect time, so the address actually dialled is the one checked, not
            // one resolved earlier during validation.
            var ips = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct)
                .ConfigureAwait(false);
            // Picks the first permitted address in resolver order. A name resolving to one private
            // and one public address connects to the public one; if all are private, the request
            // fails.
            var ip = ips.FirstOrDefault(a => allowPrivate || !IsPrivate(a))
                     ?? throw new HttpRequestException("Webhook target resolves to an internal address.");
            var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Connects to the checked address using the port from the request URL.
                await s.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                // The stream owns the socket, so disposing the connection closes it; on failure
                // the socket is disposed here.
                return new NetworkStream(s, ownsSocket: true);
            }
            catch { s.Dispose(); throw; }
        }
    };

    /// <summary>
    /// Compact JSON for the persisted subscription state.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = false };

    /// <summary>The events of a subscription collect here until the window elapses; they are
    /// then sent as one folded delivery. Empty = nothing to flush.</summary>
    private sealed class PendingBatch
    {
        /// <summary>
        /// Guards Items and FirstAtUtc; PublishAsync, FlushBatch and FlushDueBatches all lock on
        /// it.
        /// </summary>
        public readonly object Gate = new();
        /// <summary>
        /// Raw JSON envelopes in publish order; FlushBatch joins them into one array.
        /// </summary>
        public List<byte[]> Items { get; } = [];
        /// <summary>
        /// Only meaningful while Items is non-empty; it is reset on the first item after a flush.
        /// </summary>
        public DateTimeOffset FirstAtUtc { get; set; }
    }
}
