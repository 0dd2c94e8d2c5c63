/*
 * Keeps each user's external iCalendar feeds mirrored as read-only calendar collections, and
 * stores every subscription of the server in one cluster-wide JSON state document. AddAsync,
 * SyncAsync and the background loop all go through the same steps: FetchAsync gets the feed body,
 * checking addresses and redirects by hand, and ImportAsync splits the body per UID and writes it
 * into the collection that EnsureCollectionAsync creates or finds. The subscription's status
 * (validators, counts, errors) is written back through the state store's UpdateAsync. Store
 * changes are announced on the event bus as GroupwareChangedEvent so clients reload the calendar.
 * A two-slot semaphore limits how many fetch-and-import runs can happen at once.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// External iCalendar subscriptions (ICS / webcal feeds): each one is mirrored read-only into its own
/// calendar collection of the subscriber (slug <c>sub-…</c>), refreshed in the background every
/// <see cref="CalendarSubscription.RefreshHours"/> hours with conditional GET. Fetching is guarded
/// against internal addresses at connect time (<see cref="CalendarFeedNetwork"/>) and across redirects.
/// </summary>
public sealed class CalendarSubscriptionService : BackgroundService
{
    /// <summary>
    /// Every subscription slug starts with this prefix, which IsSubscriptionSlug tests for;
    /// AddAsync appends 12 hex characters of the subscription Id to it.
    /// </summary>
    public const string SlugPrefix = "sub-";
    public const int MaxSubscriptionsPerUser = 6;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, checked against Content-Length first and again while
    /// the body is streamed.
    /// </summary>
    public const long MaxFeedBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Limits the number of distinct UIDs (UID groups), not single VEVENT components, so a master
    /// and its overrides count as one.
    /// </summary>
    public const int MaxEvents = 20_000;
    /// <summary>
    /// The number of redirects FetchAsync follows, which means at most six requests per fetch.
    /// </summary>
    private const int MaxRedirects = 5;

    /// <summary>The refresh intervals a user may choose, in hours.</summary>
    public static readonly int[] AllowedRefreshHours = [1, 3, 6, 12, 24];

    /// <summary>Colour keys offered for subscribed calendars and their CSS colour.</summary>
    public static readonly IReadOnlyDictionary<string, string> Colors = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sky"] = "#0EA5E9", ["rose"] = "#F43F5E", ["amber"] = "#F59E0B", ["emerald"] = "#10B981",
        ["violet"] = "#8B5CF6", ["slate"] = "#64748B",
    };

    /// <summary>
    /// Indented output keeps the persisted state document readable.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    /// <summary>
    /// Holds every subscription of all users in one document; Current is read without locking, and
    /// changes go only through UpdateAsync callbacks.
    /// </summary>
    private readonly ClusterJsonStateStore<CalendarSubscriptionState> _state;
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly CalendarFeedNetwork _network;
    private readonly ILogger<CalendarSubscriptionService> _logger;
    /// <summary>
    /// Shared by manual and background syncs, so at most two feeds are fetched and imported at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(2, 2);

    public CalendarSubscriptionService(IMailStore store, IMailEventBus eventBus, IClusterCoordinator cluster,
        CalendarFeedNetwork network, IOptions<StorageOptions> storage, ILogger<CalendarSubscriptionService> logger)
    {
        _store = store;
        _eventBus = eventBus;
        _network = network;
        _logger = logger;
        // The state is kept in a JSON file under the configured data directory and coordinated
        // with the cluster through the given coordinator.
        _state = new ClusterJsonStateStore<CalendarSubscriptionState>(
            Path.Combine(storage.Value.DataDirectory, "calendar-subscriptions.json"),
            "calendar_subscriptions_v1", "calendar-subscriptions", cluster, logger, StateJson);
    }

    /// <summary>Whether a calendar slug is a subscribed (read-only) calendar.</summary>
    public static bool IsSubscriptionSlug(string? slug) =>
        slug is not null && slug.StartsWith(SlugPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Addresses a feed may never be fetched from: loopback, private, link-local, CGNAT, multicast,
    /// unspecified and the IPv6 unique-local range, also as IPv4-mapped IPv6.
    /// </summary>
    public static bool IsBlockedAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.Broadcast) || address.Equals(IPAddress.IPv6None))
            return true;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 192 && b[1] == 0 && b[2] == 0)
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19));
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            // Masking the first byte with 0xFE matches both 0xFC and 0xFD, which is the fc00::/7
            // unique-local range.
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast
                || (b[0] & 0xFE) == 0xFC;
        }
        // Any address family other than IPv4 or IPv6 is refused.
        return true;
    }

    /// <summary>The view of a subscription the client gets.</summary>
    public static object ToDto(CalendarSubscription s) => new
    {
        id = s.Id,
        url = s.Url,
        name = s.Name,
        color = s.Color,
        colorHex = Colors.TryGetValue(s.Color, out var hex) ? hex : Colors["sky"],
        refreshHours = s.RefreshHours,
        slug = s.Slug,
        lastAttemptUtc = s.LastAttemptUtc,
        lastSuccessUtc = s.LastSuccessUtc,
        lastError = s.LastError,
        eventCount = s.EventCount,
        createdUtc = s.CreatedUtc,
    };

    /// <summary>The subscriptions of one user, oldest first.</summary>
    public IReadOnlyList<CalendarSubscription> ListFor(Guid principalId) =>
        _state.Current.Subscriptions.Where(s => s.PrincipalId == principalId).OrderBy(s => s.CreatedUtc).ToList();

    /// <summary>
    /// Subscribes to a feed: the first fetch must succeed, so a bad URL never creates a subscription.
    /// Returns the subscription or an error code (INVALID_URL, ALREADY_SUBSCRIBED, TOO_MANY_SUBSCRIPTIONS,
    /// or a fetch error).
    /// </summary>
    public async Task<(CalendarSubscription? Subscription, string? Error)> AddAsync(Principal principal, CalendarSubscriptionCreateDto req, CancellationToken ct)
    {
        var url = NormalizeUrl(req.Url);
        if (url is null) return (null, "INVALID_URL");
        // Both limits are checked against a snapshot, before the slow network fetch.
        var mine = ListFor(principal.Id);
        if (mine.Count >= MaxSubscriptionsPerUser) return (null, "TOO_MANY_SUBSCRIPTIONS");
        if (mine.Any(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase))) return (null, "ALREADY_SUBSCRIBED");

        var sub = new CalendarSubscription
        {
            PrincipalId = principal.Id,
            Url = url,
            Name = CleanName(req.Name) ?? new Uri(url).Host,
            Color = req.Color is { } c && Colors.ContainsKey(c) ? c : "sky",
            RefreshHours = NormalizeRefresh(req.RefreshHours),
        };
        // The "N" format gives 32 hex digits with no hyphens; the first 12 are kept, giving a slug
        // such as sub-0123456789ab.
        sub.Slug = SlugPrefix + sub.Id.ToString("N")[..12];

        // No validators are sent on the first fetch, so the server has to return the full body.
        var feed = await FetchAsync(url, null, null, ct).ConfigureAwait(false);
        if (feed.Error is not null) return (null, feed.Error);
        var imported = await ImportAsync(sub, feed.Body!, ct).ConfigureAwait(false);
        if (imported.Error is not null)
        {
            // ImportAsync may already have created the collection before it failed, so it is
            // removed to leave nothing behind for a subscription that was never stored.
            await DeleteCollectionAsync(sub, ct).ConfigureAwait(false);
            return (null, imported.Error);
        }
        sub.ETag = feed.ETag;
        sub.LastModified = feed.LastModified;
        sub.LastAttemptUtc = sub.LastSuccessUtc = DateTimeOffset.UtcNow;
        sub.EventCount = imported.Count;
        // The subscription is saved only after a successful import, so a failed add leaves no
        // trace in the state.
        await _state.UpdateAsync(s => { s.Subscriptions.Add(sub); return s; }, ct).ConfigureAwait(false);
        return (sub, null);
    }

    /// <summary>Renames, recolours or changes the refresh interval; null when the subscription is not the user's.</summary>
    public async Task<CalendarSubscription?> UpdateAsync(Principal principal, Guid id, CalendarSubscriptionUpdateDto req, CancellationToken ct)
    {
        CalendarSubscription? updated = null;
        await _state.UpdateAsync(s =>
        {
            // Matching on both Id and PrincipalId means a user can never change another user's
            // subscription; in that case null is returned.
            var sub = s.Subscriptions.FirstOrDefault(x => x.Id == id && x.PrincipalId == principal.Id);
            if (sub is null) return s;
            if (CleanName(req.Name) is { } name) sub.Name = name;
            if (req.Color is { } color && Colors.ContainsKey(color)) sub.Color = color;
            // A refresh value that is not allowed becomes 6 and is not rejected.
            if (req.RefreshHours is { } hours) sub.RefreshHours = NormalizeRefresh(hours);
            updated = sub;
            return s;
        }, ct).ConfigureAwait(false);
        if (updated is not null)
        {
            var col = await _store.GetDavCollectionBySlugAsync(principal.Id, DavCollectionKind.Calendar, updated.Slug, ct).ConfigureAwait(false);
            if (col is not null)
            {
                // Color is only ever set to a key of Colors, here and in AddAsync, so the indexer
                // lookup finds it. The collection is updated only when it already exists.
                await _store.UpsertDavCollectionAsync(col with { DisplayName = updated.Name, Color = Colors[updated.Color], UpdatedAtUtc = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
                _eventBus.Publish(new GroupwareChangedEvent(principal.Id, DavCollectionKind.Calendar, col.Slug));
            }
        }
        return updated;
    }

    /// <summary>Ends a subscription and removes its calendar; false when it is not the user's.</summary>
    public async Task<bool> RemoveAsync(Principal principal, Guid id, CancellationToken ct)
    {
        CalendarSubscription? removed = null;
        await _state.UpdateAsync(s =>
        {
            // The entry is taken out of the state first, so the background loop stops seeing it
            // before its calendar is deleted.
            removed = s.Subscriptions.FirstOrDefault(x => x.Id == id && x.PrincipalId == principal.Id);
            if (removed is not null) s.Subscriptions.Remove(removed);
            return s;
        }, ct).ConfigureAwait(false);
        if (removed is null) return false;
        await DeleteCollectionAsync(removed, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Refreshes one subscription now (<paramref name="force"/>) or when it is due. Returns the
    /// subscription with its new status, or null when it does not exist for this user.
    /// </summary>
    public async Task<CalendarSubscription?> SyncAsync(Guid principalId, Guid id, bool force, CancellationToken ct)
    {
        var sub = _state.Current.Subscriptions.FirstOrDefault(x => x.Id == id && x.PrincipalId == principalId);
        if (sub is null) return null;
        var now = DateTimeOffset.UtcNow;
        // Example: with RefreshHours 6 and a last attempt at 08:00, an unforced call at 13:00
        // returns the stored subscription without fetching anything.
        if (!force && sub.LastAttemptUtc is { } last && last.AddHours(sub.RefreshHours) > now) return sub;

        await _syncGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A forced sync drops the ETag and Last-Modified, so the server cannot answer 304 and
            // the full feed is imported again.
            var feed = await FetchAsync(sub.Url, force ? null : sub.ETag, force ? null : sub.LastModified, ct).ConfigureAwait(false);
            string? error = feed.Error;
            int? count = null;
            if (error is null && !feed.NotModified)
            {
                var imported = await ImportAsync(sub, feed.Body!, ct).ConfigureAwait(false);
                error = imported.Error;
                if (error is null) count = imported.Count;
            }
            CalendarSubscription? result = null;
            await _state.UpdateAsync(s =>
            {
                // The subscription is looked up again inside the update, because it may have been
                // removed while the fetch ran; in that case nothing is written and null is
                // returned.
                var stored = s.Subscriptions.FirstOrDefault(x => x.Id == id);
                if (stored is null) return s;
                stored.LastAttemptUtc = now;
                stored.LastError = error;
                if (error is null)
                {
                    stored.LastSuccessUtc = now;
                    // On 304 the stored validators and event count stay as they were; only the
                    // attempt and success times move forward.
                    if (!feed.NotModified)
                    {
                        stored.ETag = feed.ETag;
                        stored.LastModified = feed.LastModified;
                        if (count is { } n) stored.EventCount = n;
                    }
                }
                result = stored;
                return s;
            }, ct).ConfigureAwait(false);
            if (error is not null)
                _logger.LogInformation("Calendar subscription {Id} could not be refreshed: {Error}", id, error);
            return result;
        }
        finally
        {
            _syncGate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The state has to be loaded from the cluster before the first pass reads Current.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // Started without being awaited, so changes from other nodes keep arriving while the
            // refresh loop runs.
            var listen = _state.ListenAsync(_eventBus, stoppingToken);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            // do/while runs one pass at startup and then one every five minutes; each due
            // subscription is synced one after another.
            do
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var sub in _state.Current.Subscriptions
                             .Where(s => s.LastAttemptUtc is not { } last || last.AddHours(s.RefreshHours) <= now).ToList())
                {
                    try { await SyncAsync(sub.PrincipalId, sub.Id, force: false, stoppingToken).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Calendar subscription {Id} refresh failed.", sub.Id);
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
            await listen.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>http, https and webcal (read as https) URLs only, without user info.</summary>
    private static string? NormalizeUrl(string? raw)
    {
        var text = (raw ?? string.Empty).Trim();
        if (text.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) text = "https://" + text["webcal://".Length..];
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        // URLs that carry credentials or have no host are rejected.
        if (!string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrEmpty(uri.Host)) return null;
        // AbsoluteUri gives the canonical form that is stored and compared for duplicates.
        return uri.AbsoluteUri;
    }

    private static string? CleanName(string? name)
    {
        // Line breaks become spaces and the result is cut to 80 characters; an empty result gives
        // null, so callers keep the old name or fall back to the host.
        var n = (name ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return n.Length == 0 ? null : n.Length > 80 ? n[..80] : n;
    }

    /// <summary>
    /// A null or unlisted value, for example 2, becomes 6.
    /// </summary>
    private static int NormalizeRefresh(int? hours) =>
        hours is { } h && AllowedRefreshHours.Contains(h) ? h : 6;

    /// <summary>
    /// GETs a feed with the guarded handler, following up to five redirects itself (each target is
    /// checked again), reading at most <see cref="MaxFeedBytes"/>.
    /// </summary>
    private async Task<CalendarFeedResult> FetchAsync(string url, string? etag, string? lastModified, CancellationToken ct)
    {
        // A new client and handler are made for each fetch, and the 30-second timeout is what
        // later turns into TIMEOUT.
        using var http = new HttpClient(_network.CreateHandler(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("evribex-calendar/1.0");
        var current = new Uri(url);
        for (var hop = 0; hop <= MaxRedirects; hop++)
        {
            // A literal IP host is refused before any connection is made. Hostnames are left to
            // the handler's connect-time check, which surfaces as the BLOCKED_ADDRESS exception
            // below.
            if (IPAddress.TryParse(current.Host.Trim('[', ']'), out var literal) && IsBlockedAddress(literal))
                return new CalendarFeedResult(false, null, null, null, hop == 0 ? "BLOCKED_ADDRESS" : "BLOCKED_REDIRECT");
            using var req = new HttpRequestMessage(HttpMethod.Get, current);
            req.Headers.Accept.ParseAdd("text/calendar, */*;q=0.5");
            // The validators are sent on every hop, including redirect targets.
            if (etag is not null && EntityTagHeaderValue.TryParse(etag, out var tag)) req.Headers.IfNoneMatch.Add(tag);
            if (lastModified is not null && DateTimeOffset.TryParse(lastModified, out var since)) req.Headers.IfModifiedSince = since;
            HttpResponseMessage resp;
            try
            {
                // ResponseHeadersRead lets the status and Content-Length be checked before any of
                // the body is read.
                resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.Message == "BLOCKED_ADDRESS" || ex.InnerException?.Message == "BLOCKED_ADDRESS")
            {
                return new CalendarFeedResult(false, null, null, null, hop == 0 ? "BLOCKED_ADDRESS" : "BLOCKED_REDIRECT");
            }
            catch (HttpRequestException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData })
            {
                return new CalendarFeedResult(false, null, null, null, "DNS_FAILED");
            }
            catch (HttpRequestException)
            {
                return new CalendarFeedResult(false, null, null, null, "NETWORK_ERROR");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                return new CalendarFeedResult(false, null, null, null, "TIMEOUT");
            }
            using (resp)
            {
                var status = (int)resp.StatusCode;
                // Redirects are followed here by hand, so each new host goes through the
                // literal-address check again on the next loop pass. 304 is excluded because it
                // falls within 300..399.
                if (status is >= 300 and < 400 && resp.StatusCode != HttpStatusCode.NotModified)
                {
                    if (resp.Headers.Location is not { } location) return new CalendarFeedResult(false, null, null, null, "HTTP_" + status);
                    // A relative Location is resolved against the current URL.
                    var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                    if (next.Scheme != Uri.UriSchemeHttp && next.Scheme != Uri.UriSchemeHttps)
                        return new CalendarFeedResult(false, null, null, null, "BLOCKED_REDIRECT");
                    current = next;
                    continue;
                }
                if (resp.StatusCode == HttpStatusCode.NotModified)
                    return new CalendarFeedResult(true, null, etag, lastModified, null, current.AbsoluteUri);
                if (!resp.IsSuccessStatusCode)
                    return new CalendarFeedResult(false, null, null, null, "HTTP_" + status);
                // When no Content-Length is given, the comparison is false and the size is only
                // enforced in the read loop.
                if (resp.Content.Headers.ContentLength > MaxFeedBytes)
                    return new CalendarFeedResult(false, null, null, null, "TOO_LARGE");
                await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
                {
                    // Stops as soon as the next chunk would go over 10,485,760 bytes, so no more
                    // than that is ever held in memory.
                    if (buffer.Length + n > MaxFeedBytes) return new CalendarFeedResult(false, null, null, null, "TOO_LARGE");
                    buffer.Write(chunk, 0, n);
                }
                // GetBuffer avoids a copy; only the first Length bytes are decoded, because the
                // buffer may be larger than that.
                var body = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
                // A leading byte-order mark and whitespace are skipped before the VCALENDAR check.
                if (!body.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                    return new CalendarFeedResult(false, null, null, null, "NOT_ICALENDAR");
                return new CalendarFeedResult(false, body, resp.Headers.ETag?.ToString(),
                    resp.Content.Headers.LastModified?.ToString("R"), null, current.AbsoluteUri);
            }
        }
        return new CalendarFeedResult(false, null, null, null, "TOO_MANY_REDIRECTS");
    }

    /// <summary>
    /// Mirrors the feed into the subscription's collection: one resource per UID (master and its
    /// overrides, with the feed's time zones); resources whose UID left the feed are deleted.
    /// </summary>
    private async Task<(int Count, string? Error)> ImportAsync(CalendarSubscription sub, string body, CancellationToken ct)
    {
        var feed = CalendarObject.Parse(body);
        if (feed is null) return (0, "NOT_ICALENDAR");
        // Every VTIMEZONE of the feed is copied into each resource, so every per-UID object can
        // resolve its TZIDs on its own.
        var timeZones = feed.Root.Children.Where(c => c.Name == "VTIMEZONE").ToList();
        var byUid = feed.Events
            .GroupBy(e => e.GetText("UID") is { Length: > 0 } uid ? uid.Trim() : Guid.NewGuid().ToString("N"), StringComparer.Ordinal)
            .ToList();
        if (byUid.Count > MaxEvents) return (0, "TOO_MANY_EVENTS");

        var col = await EnsureCollectionAsync(sub, ct).ConfigureAwait(false);
        var existing = (await _store.ListDavItemsAsync(col.Id, false, ct).ConfigureAwait(false))
            .ToDictionary(i => i.Uid, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in byUid)
        {
            var one = CalendarObject.Create(feed.Root.GetText("PRODID") is { Length: > 0 } prodId ? prodId : CalendarStore.ProdId);
            foreach (var tz in timeZones) one.Root.Children.Add(tz);
            foreach (var ev in group)
            {
                // The generated key is written into UID-less events, so the stored resource and
                // the seen set use the same UID.
                if (ev.GetText("UID").Length == 0) ev.Set("UID", group.Key);
                one.Root.Children.Add(ev);
            }
            seen.Add(group.Key);
            existing.TryGetValue(group.Key, out var current);
            var ics = one.ToIcs();
            // A resource whose serialized text has not changed is not written again, but it is
            // still marked as seen, so it survives the stale pass.
            if (current is not null && current.RawData == ics) continue;
            // New resources get a name made from the first 32 hex characters of the SHA-256 of the
            // UID plus ".ics", so the same UID always maps to the same href; existing resources
            // keep their href.
            var href = current?.HrefName ?? Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(group.Key)))[..32] + ".ics";
            var (uid, summary, location, start, end) = CalendarStore.Metadata(one, Path.GetFileNameWithoutExtension(href));
            await _store.PutDavItemAsync(new DavResourceItem
            {
                Id = current?.Id ?? Guid.CreateVersion7(),
                CollectionId = col.Id,
                PrincipalId = sub.PrincipalId,
                HrefName = href,
                Uid = uid,
                ETag = "\"pending\"",
                ContentType = "text/calendar; charset=utf-8",
                RawData = ics,
                Summary = summary,
                SecondaryText = location,
                StartUtc = start,
                EndUtc = end,
            }, cancellationToken: ct).ConfigureAwait(false);
        }
        // Anything whose UID is no longer in the feed is deleted; after an empty feed, this
        // removes every item.
        foreach (var stale in existing.Values.Where(i => !seen.Contains(i.Uid)))
            await _store.DeleteDavItemAsync(col.Id, stale.HrefName, null, ct).ConfigureAwait(false);
        // One change event is sent per import, even when nothing was written.
        _eventBus.Publish(new GroupwareChangedEvent(sub.PrincipalId, DavCollectionKind.Calendar, col.Slug));
        // The count is the number of UID groups, which is what is stored as EventCount.
        return (byUid.Count, null);
    }

    private async Task<DavCollection> EnsureCollectionAsync(CalendarSubscription sub, CancellationToken ct)
    {
        var col = await _store.GetDavCollectionBySlugAsync(sub.PrincipalId, DavCollectionKind.Calendar, sub.Slug, ct).ConfigureAwait(false);
        if (col is not null) return col;
        col = new DavCollection
        {
            PrincipalId = sub.PrincipalId,
            Kind = DavCollectionKind.Calendar,
            Slug = sub.Slug,
            DisplayName = sub.Name,
            Description = sub.Url,
            Color = Colors[sub.Color],
        };
        await _store.UpsertDavCollectionAsync(col, ct).ConfigureAwait(false);
        // The collection is read back so the caller gets what the store saved (such as its Id),
        // with the local object as a fallback.
        return await _store.GetDavCollectionBySlugAsync(sub.PrincipalId, DavCollectionKind.Calendar, sub.Slug, ct).ConfigureAwait(false) ?? col;
    }

    private async Task DeleteCollectionAsync(CalendarSubscription sub, CancellationToken ct)
    {
        var col = await _store.GetDavCollectionBySlugAsync(sub.PrincipalId, DavCollectionKind.Calendar, sub.Slug, ct).ConfigureAwait(false);
        // When no collection exists there is nothing to delete and no event is published.
        if (col is null) return;
        await _store.DeleteDavCollectionAsync(col.Id, ct).ConfigureAwait(false);
        _eventBus.Publish(new GroupwareChangedEvent(sub.PrincipalId, DavCollectionKind.Calendar, col.Slug));
    }
}

/// <summary>All subscriptions of the server, kept as one cluster JSON document.</summary>
public sealed class CalendarSubscriptionState
{
    /// <summary>
    /// Shared by all users; every per-user view filters this list by PrincipalId.
    /// </summary>
    public List<CalendarSubscription> Subscriptions { get; set; } = [];
}
