using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Evribex.Storage.Delivery;
using Evribex.Core.Abstractions;
using Evribex.Server.Endpoints;

namespace Evribex.Server.Services;

/// <summary>
/// Delivery Insight's server runtime. It turns delivery outcomes, feedback complaints,
/// unsubscribes and engagement into stored delivery history, keeps the suppression list,
/// and rate-limits API requests and event streams per key.
/// </summary>
public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    private static readonly TimeSpan ClusterSnapshotMargin = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan ClusterSnapshotInterval = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan LateReportWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// Writes changed and created recipient rows, one batch per send, each row with its
    /// event. Created rows that belong to a queue item are then tracked.
    /// </summary>
    public async Task WriteChangesAsync(IReadOnlyList<DeliveryRecipientRecord> changed,
        IReadOnlyList<DeliveryRecipientRecord> created, Func<DeliveryRecipientRecord, string>? typeOf,
        CancellationToken ct)
    {
        // Each record is tagged with whether it is new, so one batch per send can carry both
        // kinds.
        var all = changed.Select(r => (r, IsCreate: false))
            .Concat(created.Select(r => (r, IsCreate: true))).ToList();
        foreach (var g in all.GroupBy(x => x.r.SendId))
        {
            var info = await ResolveSendInfoAsync(g.Key, ct).ConfigureAwait(false);
            // The event type comes from typeOf when it is given. These events are unique, keyed by
            // the row's update time.
            var events = g.Select(x => Event(x.r, info.Tags, typeOf?.Invoke(x.r), unique: true))
                .ToList();
            // Created rows go in the batch's first recipient list, changed rows in the second.
            await WriteAsync(new DeliveryWriteBatch(null,
                g.Where(x => x.IsCreate).Select(x => x.r).ToList(),
                g.Where(x => !x.IsCreate).Select(x => x.r).ToList(), events), info.Tags, info.MetadataJson, info.MessageId, ct)
                .ConfigureAwait(false);
        }
        // Tracking runs only after every batch has been written.
        foreach (var r in created)
            if (r.QueueItemId is { } qid) Track(qid);
    }

    /// <summary>The repeated-failure suppression window, in days.</summary>
    public int HardBounceSuppressionDays { get; }
    /// <summary>The policy-failure suppression window, in days.</summary>
    public int PolicySuppressionDays { get; }

    /// <summary>
    /// True when the reporting domain may complain about the recipient: it is the
    /// recipient's domain, a parent or a subdomain of it, or a configured FBL reporter
    /// (or a subdomain of one).
    /// </summary>
    public bool ReporterMayComplain(string reporterDomain, string recipientAddress)
    {
        // Ordinal suffix matching with a leading dot makes "mail.example.com" related to
        // "example.com" but keeps "badexample.com" out. The relation holds in either direction.
        static bool Related(string a, string c)
            => a == c || a.EndsWith("." + c, StringComparison.Ordinal) || c.EndsWith("." + a, StringComparison.Ordinal);

        // The reporter is trimmed of spaces and outer dots and lowercased before comparison. An
        // empty result never matches.
        var rep = reporterDomain.Trim().Trim('.').ToLowerInvariant();
        var domain = DomainOf(Normalize(recipientAddress));
        if (rep.Length == 0 || domain.Length == 0) return false;
        return Related(rep, domain)
            || FblReporters.Any(f => rep == f || rep.EndsWith("." + f, StringComparison.Ordinal));
    }

    /// <summary>
    /// Strings longer than max are cut to max characters. Null, empty and shorter strings are
    /// returned unchanged.
    /// </summary>
    private static string? Truncate(string? s, int max)
        => s is { Length: > 0 } && s.Length > max ? s[..max] : s;

    private async Task<int> ApplyComplaintAsync(ParsedDeliveryReport report, InboundReportContext? context, CancellationToken ct)
    {
        if (context is null) return 0;
        // Resolve the send by its original message id for each recipient tenant, then match
        // the recipients by the reported address.
        var originalIds = report.OriginalMessageIds.Take(5).ToArray();
        if (originalIds.Length == 0) return 0;
        var reporter = context.ArfReporterDomain;
        if (string.IsNullOrEmpty(reporter) || context.RecipientTenants.Count == 0) return 0;
        DeliverySendRecord? send = null;
        // Bounded by the bounded exact-id lookup per tenant candidate.
        foreach (var id in originalIds)
        {
            foreach (var tenant in context.RecipientTenants.Take(5))
            {
                send = await _store.FindSendByMessageIdAsync(id, tenant, ct).ConfigureAwait(false);
                if (send is not null) break;
            }
            if (send is not null) break;
        }
        if (send is null) return 0;
        // At most 5,000 recipient rows are read. Reported addresses beyond that cannot be matched.
        var recipientRows = await _store.ListRecipientsBySendAsync(send.SendId, 5000, ct).ConfigureAwait(false);
        // When an address appears more than once, the newest row for it wins, matched without
        // regard to case.
        var rows = recipientRows.GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.CreatedAtUtc).First(),
                StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;
        var complained = new List<DeliveryRecipientRecord>();
        foreach (var parsed in report.Recipients)
            if (rows.TryGetValue(parsed.Address, out var row) && !complained.Contains(row))
            {
                // The reporter is checked per recipient, since recipients of one send can be on
                // different domains.
                if (!ReporterMayComplain(reporter, row.Address))
                    _logger.LogInformation(
                        "Ignored a feedback report for Delivery Insight: the reporter is not the recipient's provider or a configured FBL reporter.");
                else { row.UpdatedAtUtc = now; complained.Add(row); }
            }
        if (complained.Count == 0) return 0;
        // The complained rows are written as changed rows, each with a delivery.complained event,
        // before their suppression entries are added.
        await WriteChangesAsync(complained, [], _ => "delivery.complained", ct).ConfigureAwait(false);
        foreach (var row in complained)
            await AddListEntryAsync(row, "complaint", "spam_rejected",
                $"ARF {report.FeedbackType ?? "abuse"} report", 180,
                ct).ConfigureAwait(false);
        return complained.Count;
    }

    /// <summary>Records that a recipient unsubscribed: the address is suppressed
    /// indefinitely for the sender's scope (RFC 8058). Returns false when no matching
    /// recipient is found or the write fails.</summary>
    public async Task<bool> RecordUnsubscribeAsync(Guid sendId, string? address, CancellationToken ct)
    {
        try
        {
            var normalized = Normalize(address);
            // The newest row for the normalized address is the one updated. Matching ignores case.
            var row = (await _store.ListRecipientsBySendAsync(sendId, 5000, ct).ConfigureAwait(false))
                .Where(r => r.Address.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.CreatedAtUtc).FirstOrDefault();
            if (row is null) return false;
            row.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await WriteChangesAsync([row], [], _ => "delivery.unsubscribed", ct).ConfigureAwait(false);
            await AddListEntryAsync(row, "unsubscribe", null, "RFC 8058 one-click unsubscribe",
                default, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not record the unsubscribe for send {SendId}.", sendId);
            return false;
        }
    }

    /// <summary>Records an open or a click for a recipient of a send as a
    /// <c>delivery.opened</c>/<c>delivery.clicked</c> event carrying the recipient snapshot,
    /// the clicked URL, the pre-fetch flag and the user agent. Returns false when the
    /// recipient does not belong to the send or the write fails.</summary>
    public async Task<bool> RecordEngagementEventAsync(Guid sendId, Guid recipientId, bool isClick,
        string? url, bool isPreFetch, string? userAgent, CancellationToken ct)
    {
        try
        {
            var row = await _store.GetRecipientAsync(recipientId, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
            // A recipient id from another send is rejected. This ties the event to the send it was
            // reported under.
            if (row is null || row.SendId != sendId) return false;
            var now = DateTimeOffset.UtcNow;
            var (tags, metadata, messageId) = await ResolveSendInfoAsync(sendId, ct).ConfigureAwait(false);
            var type = isClick ? "delivery.clicked" : "delivery.opened";
            var data = JsonSerializer.SerializeToNode(RecipientSnapshot(row), PublicApiV1Auth.Json) as JsonObject
                ?? new JsonObject();
            // The URL is kept only for clicks and only when it is not blank, capped at 2000
            // characters. The user agent below is capped at 256.
            if (isClick && !string.IsNullOrWhiteSpace(url)) data["url"] = Truncate(url!, 2000);
            data["isPreFetch"] = isPreFetch; // recorded as reported
            if (!string.IsNullOrWhiteSpace(userAgent)) data["userAgent"] = Truncate(userAgent!, 256);
            // The key includes a fresh Guid, so repeated opens or clicks at the same tick still
            // get distinct event ids.
            var key = $"{row.RecipientId:N}|{type}|{now.UtcTicks}|{Guid.NewGuid():N}";
            var @event = new DeliveryEventRecord
            {
                EventId = WebhookService.EventId(key),
                TenantId = row.TenantId, OwnerPrincipalId = row.OwnerPrincipalId, ApiKeyId = row.ApiKeyId,
                SendId = row.SendId, RecipientId = row.RecipientId, BatchId = row.BatchId, Tags = tags,
                Type = type, State = row.State, CreatedAtUtc = now, DataJson = data.ToJsonString(PublicApiV1Auth.Json),
            };
            await WriteAsync(new DeliveryWriteBatch(null, [], [], [@event]),
                tags, metadata, messageId, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not record engagement event for send {SendId}.", sendId);
            return false;
        }
    }

    private async Task AddListEntryAsync(DeliveryRecipientRecord r, string reason, string? bounceClass,
        string? diagnostic, int days, CancellationToken ct)
    {
        // Nothing is suppressed when neither an API key nor an owner yields a scope.
        if (SuppressionScope(r.ApiKeyId, r.OwnerPrincipalId) is not { } scope) return;
        var now = DateTimeOffset.UtcNow;
        // A days value of zero or less means the suppression never expires. The unsubscribe path
        // passes default (0) for exactly this.
        DateTimeOffset? expires = days > 0 ? now.AddDays(days) : null;
        // The lookup and the upsert are separate steps, so the extend rule below is checked
        // against the entry read here.
        var existing = await _store.GetSuppressedAsync(scope, [r.Address], ct).ConfigureAwait(false);
        var current = existing.GetValueOrDefault(r.Address);
        // An entry is replaced only when there is none, or when the existing one expires and the
        // new one is indefinite or runs later. An existing indefinite entry is therefore never
        // replaced.
        var extends = current is null || (current.ExpiresAtUtc is { } currentExpiry
            && (expires is null || expires.Value > currentExpiry));
        if (!extends) return; // never weaken/shorten an existing entry
        await _store.UpsertSuppressionAsync(new DeliverySuppressionRecord
        {
            TenantId = r.TenantId, ScopeId = scope, Address = r.Address, Reason = reason,
            BounceClass = bounceClass, Diagnostic = diagnostic, SendId = r.SendId,
            RecipientId = r.RecipientId, CreatedAtUtc = now, ExpiresAtUtc = expires,
        }, replace: true, ct).ConfigureAwait(false);
    }

    /// <summary>Counts a request against <paramref name="key"/>'s per-minute budget; returns
    /// false (and the seconds to wait) once it is exceeded.</summary>
    public bool TryAcquireRequest(string key, out int retryAfterSeconds)
    {
        // Counts are kept per fixed minute window, with the window number being Unix seconds
        // divided by 60. For example, at second 125 the window is 2, and retryAfterSeconds is 60 -
        // 5 = 55.
        var seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var window = seconds / 60;
        // A request in the same window adds one to the count; the first request of a new window
        // resets the count to 1. The bucket is counted even when the request ends up rejected.
        var result = _rate.AddOrUpdate(key,
            _ => (window, 1),
            (_, old) => old.Window == window ? (window, old.Count + 1) : (window, 1));
        retryAfterSeconds = (int)(60 - seconds % 60);
        // Pruning runs only once the map holds more than 50,000 keys, so idle keys stay until
        // then. The current minute's buckets are never removed.
        if (_rate.Count > 50_000)
            // Buckets from earlier minutes are pruned while the map is above its soft cap.
            foreach (var kv in _rate.Where(kv => kv.Value.Window < window).ToArray())
                _rate.TryRemove(kv.Key, out _);
        return result.Count <= RequestsPerMinute;
    }

    /// <summary>Claims one of <paramref name="key"/>'s concurrent-stream slots; false at the cap.</summary>
    public bool TryEnterStream(string key) => TryEnterStream(key, MaxStreamsPerKey);

    /// <summary>Same, against an explicit cap.</summary>
    public bool TryEnterStream(string key, int max)
    {
        int current;
        do
        {
            // Compare-and-swap loop. The slot is taken only if the count is still the value read,
            // so two racing callers cannot both claim the last slot.
            current = _streams.GetOrAdd(key, 0);
            if (current >= max) return false;
        } while (!_streams.TryUpdate(key, current + 1, current));
        return true;
    }

    /// <summary>Releases a stream slot <see cref="TryEnterStream(string)"/> claimed.</summary>
    public void LeaveStream(string key)
        => _streams.AddOrUpdate(key, 0, (_, v) => Math.Max(0, v - 1));
}
