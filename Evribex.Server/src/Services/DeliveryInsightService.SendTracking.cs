using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Server.Endpoints;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>Tracks per-recipient delivery state for sends and feeds delivery events to webhooks.</summary>
public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    /// <summary>
    /// Records the recipients of a newly queued item as queued, or as scheduled when their first attempt lies in the future.
    /// </summary>
    public async Task RegisterQueueItemAsync(DeliverySendContext ctx, DeliveryQueueRegistration reg, CancellationToken ct)
    {
        try
        {
            await ctx.Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var now = DateTimeOffset.UtcNow;
                // A first attempt more than two seconds ahead counts as scheduled, so a small
                // clock gap between queue and tracker still reads as queued.
                var deferred = reg.NextAttemptAtUtc > now.AddSeconds(2);
                var state = deferred ? "scheduled" : "queued";
                var rows = new List<DeliveryRecipientRecord>();
                foreach (var recipient in reg.Recipients)
                {
                    var address = Normalize(recipient);
                    // Only addresses known to the send are recorded, and an address that already
                    // has a state is skipped, so a second registration of the same recipient
                    // writes no duplicate row.
                    if (!ctx.RecipientIds.TryGetValue(address, out var id) || ctx.States.ContainsKey(address)) continue;
                    var row = NewRecipient(ctx, address, id, state);
                    row.QueueItemId = reg.QueueItemId;
                    row.NextAttemptAtUtc = reg.NextAttemptAtUtc;
                    row.BlobSha256 = reg.BlobSha256Hex;
                    row.BlobSize = reg.SizeBytes;
                    row.EnvelopeSender = reg.EnvelopeSender;
                    row.Priority = reg.Priority;
                    if (deferred) { row.ThrottleReason = "provider_quota"; row.LastResponse = Truncate(reg.Note, 500); }
                    rows.Add(row);
                    // The state is set in the context at once, so a later CompleteSendAsync sees
                    // this recipient as already handled and leaves it alone.
                    ctx.States[address] = state;
                }
                // Nothing new to record: no send row, no tracking and no events are written.
                if (rows.Count == 0) return;
                Track(reg.QueueItemId);
                if (!string.IsNullOrEmpty(reg.EnvelopeSender) && reg.EnvelopeSender != "<>")
                {
                    // The sender map is cleared wholesale past 50,000 entries to bound its memory
                    // rather than evicting by age.
                    if (_recentSenders.Count > 50_000) _recentSenders.Clear();
                    _recentSenders[WithoutVerp(reg.EnvelopeSender)] = now;
                }
                // The send row goes out only with the first batch written for this context; later
                // batches carry null so the send is not inserted twice.
                var send = ctx.Persisted ? null : SendRecord(ctx, null);
                ctx.Persisted = true;
                await WriteAsync(new DeliveryWriteBatch(send, rows, [], rows.Select(r => Event(r, ctx.Tags)).ToList()), ctx.Tags, ctx.MetadataJson, null, ct).ConfigureAwait(false);
            }
            finally { ctx.Gate.Release(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not register queue item {QueueItemId}.", reg.QueueItemId);
        }
    }

    /// <summary>Writes recipients that never entered the durable queue: suppressed, or the final accepted/rejected local outcome.</summary>
    public async Task CompleteSendAsync(DeliverySendContext ctx, IEnumerable<string> suppressed, string? messageId, CancellationToken ct,
        IReadOnlyDictionary<string, ComposeRecipientOutcome>? outcomes = null,
        IReadOnlyDictionary<string, string>? suppressedReasons = null)
    {
        try
        {
            await ctx.Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Addresses are normalised and compared case-insensitively, so suppressed entries
                // and outcomes match the keys in RecipientIds.
                var blocked = suppressed.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var byAddress = new Dictionary<string, ComposeRecipientOutcome>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first outcome when two inputs normalise to the same address.
                foreach (var (a, o) in outcomes ?? new Dictionary<string, ComposeRecipientOutcome>()) byAddress.TryAdd(Normalize(a), o);
                var now = DateTimeOffset.UtcNow;
                var rows = new List<DeliveryRecipientRecord>();
                foreach (var (address, id) in ctx.RecipientIds)
                {
                    // Recipients already registered as queued or scheduled are skipped; only those
                    // that never reached the durable queue are written here.
                    if (ctx.States.ContainsKey(address)) continue;
                    // The row starts as "delivered" but ApplyUnqueuedOutcome always sets the final
                    // state before it is stored.
                    var row = NewRecipient(ctx, address, id, "delivered");
                    row.LastAttemptAtUtc = now;
                    ApplyUnqueuedOutcome(row, blocked.Contains(address),
                        // A rejected or quarantined address never entered the durable queue, so it is recorded as an
                        // unsent recipient outcome instead of going missing.
                        byAddress.TryGetValue(address, out var ro) ? ro : null,
                        suppressedReasons is not null && suppressedReasons.TryGetValue(address, out var sr) ? sr : null);
                    rows.Add(row);
                    ctx.States[address] = row.State;
                }
                // The prior flag is kept because an already written send row must be updated with
                // the message id and recipient count instead of inserted.
                var wasPersisted = ctx.Persisted;
                var send = wasPersisted ? null : SendRecord(ctx, messageId);
                ctx.Persisted = true;
                await WriteAsync(new DeliveryWriteBatch(send, rows, [], rows.Select(r => Event(r, ctx.Tags)).ToList()), ctx.Tags, ctx.MetadataJson, messageId, ct).ConfigureAwait(false);
                if (wasPersisted)
                    await _store.UpdateSendAsync(ctx.SendId, messageId, ctx.RecipientIds.Count, ct).ConfigureAwait(false);
                _sendInfo[ctx.SendId] = (ctx.Tags, ctx.MetadataJson, messageId);
                foreach (var row in rows.Where(r => r.State == "bounced" && r.BounceClass is not null))
                {
                    // A missing SMTP code is taken as 550, so the suppression is treated as
                    // permanent.
                    await WriteSuppressionIfHardBounceAsync(row, row.BounceClass, (row.SmtpCode ?? 550) >= 500, row.LastResponse, ct).ConfigureAwait(false);
                }
            }
            finally { ctx.Gate.Release(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not complete send {SendId}.", ctx.SendId);
        }
    }

    /// <summary>
    /// Records an unqueued recipient's outcome — suppressed, delivered locally, or bounced.
    /// </summary>
    public static void ApplyUnqueuedOutcome(DeliveryRecipientRecord r, bool suppressed, ComposeRecipientOutcome? outcome,
        string? suppressedReason = null)
    {
        if (suppressed)
        {
            // A recipient never enters the queue table when its address is suppressed, so this row is
            // the terminal record for that recipient.
            r.State = "suppressed";
            r.LastResponse = suppressedReason ?? "Not sent: the address is on the suppression list (hard bounce, complaint or unsubscribe).";
            return;
        }
        // Every unqueued, non-suppressed recipient counts as a single attempt.
        r.Attempts = 1;
        r.Tls = null;
        switch (outcome?.Kind)
        {
            case "local":
                r.State = "delivered";
                r.SmtpCode = 250;
                r.LastResponse = "250 2.0.0 Delivered locally";
                r.TargetMx = "local";
                break;
            case "external":
                r.State = "delivered";
                r.SmtpCode = 250;
                r.LastResponse = "250 2.1.5 Accepted locally and forwarded";
                r.TargetMx = "local";
                break;
            case "failed":
                // Local delivery failed; it is recorded as a failed (bounced) recipient rather than dropped.
                r.State = "bounced";
                // Only the first three characters are read as a code; a response such as "421 ..."
                // yields 421, and text without a leading code falls back to 451.
                r.SmtpCode = SmtpCodeOf(outcome.Response) ?? 451;
                r.LastResponse = Truncate(outcome.Response, 1000) ?? "451 4.3.0 Local delivery failed";
                r.TargetMx = "local";
                break;
            default:
                // A rejected address ("invalid") or quarantined content ("rejected"/"quarantined") never reaches the
                // queue, so it completes as a bounced recipient outcome instead of going missing from the accounting.
                r.State = "bounced";
                // With no outcome at all the recipient is still recorded as bounced with 550, so
                // no recipient is missing from the send.
                r.SmtpCode = SmtpCodeOf(outcome?.Response) ?? 550;
                r.LastResponse = Truncate(outcome?.Response, 1000) ?? "550 5.1.3 Not sent: invalid recipient address";
                break;
        }
        // The bounce class feeds automatic suppression in CompleteSendAsync, which only acts on
        // bounced rows that have a class.
        if (r.State == "bounced")
            r.BounceClass = BounceClassifier.Classify(r.SmtpCode, null, r.LastResponse, true).Item1;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so "+25" or " 25" give null instead of a code.
    /// </summary>
    private static int? SmtpCodeOf(string? response)
        => response is { Length: >= 3 } && int.TryParse(response.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var code) ? code : null;

    /// <summary>
    /// True while a queue item was leased within the last five minutes.
    /// </summary>
    public bool IsInFlight(Guid queueItemId)
        => _inFlight.TryGetValue(queueItemId, out var at) && at > DateTimeOffset.UtcNow.AddMinutes(-5);

    /// <summary>
    /// Recipients of a queue item that were cancelled before it left the queue, so the engine can drop them from its
    /// copy of the item. Also marks the item as in flight.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> GetStoppedRecipientsAsync(Guid queueItemId, CancellationToken cancellationToken = default)
    {
        // Items this service never registered are ignored and not marked in flight.
        if (!MayTrack(queueItemId)) return Array.Empty<string>();
        _inFlight[queueItemId] = DateTimeOffset.UtcNow;
        // Once the map grows past the limit, entries older than ten minutes are dropped.
        if (_inFlight.Count > MaxQueuedWebhookBatches)
            foreach (var kv in _inFlight.Where(kv => kv.Value < DateTimeOffset.UtcNow.AddMinutes(-10))) _inFlight.TryRemove(kv.Key, out _);
        // Only rows already marked "cancelled" are returned; other states stay with the engine.
        var rows = await _store.ListRecipientsByQueueItemAsync(queueItemId, cancellationToken).ConfigureAwait(false);
        return rows.Where(r => r.State == "cancelled").Select(r => r.Address)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task RecordAttemptAsync(DeliveryAttemptReport report, CancellationToken cancellationToken = default)
    {
        // The attempt is over; the item is no longer in flight.
        _inFlight.TryRemove(report.QueueItemId, out _);
        // The queue reports after every attempt; if Delivery Insight never saw those addresses, don't track them here.
        if (!MayTrack(report.QueueItemId)) return;
        var rows = await _store.ListRecipientsByQueueItemAsync(report.QueueItemId, cancellationToken).ConfigureAwait(false);
        // An item with no recipient rows is dropped from tracking so later reports for it exit
        // early.
        if (rows.Count == 0) { _trackedItems.TryRemove(report.QueueItemId, out _); return; }
        var now = DateTimeOffset.UtcNow;
        var byAddress = new Dictionary<string, DeliveryRecipientRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows) byAddress.TryAdd(r.Address, r);
        var changed = new List<DeliveryRecipientRecord>();
        var reported = new HashSet<Guid>();
        foreach (var outcome in report.Outcomes)
        {
            // Outcomes for unknown addresses or recipients already in a terminal state are
            // ignored, so a late report cannot reopen a delivered or bounced row.
            if (!byAddress.TryGetValue(Normalize(outcome.Recipient), out var r) || DeliveryStates.IsTerminal(r.State)) continue;
            // A recipient listed more than once in a report counts as one attempt.
            if (!reported.Add(r.RecipientId)) continue;
            r.Attempts++;
            r.LastAttemptAtUtc = now;
            r.SmtpCode = outcome.SmtpCode;
            r.LastResponse = Truncate(outcome.Response, 1000);
            if (outcome.TargetHost is not null) r.TargetMx = Truncate(outcome.TargetHost, 255);
            if (outcome.Tls is not null) r.Tls = outcome.Tls;
            // Throttle, retry time and bounce class are reset first so values from an earlier
            // attempt do not leak into the new state.
            r.ThrottleReason = null;
            r.NextAttemptAtUtc = null;
            r.BounceClass = null;
            switch (outcome.Kind)
            {
                case DeliveryOutcomeKind.Delivered: r.State = "delivered"; break;
                case DeliveryOutcomeKind.Permanent:
                    r.State = "bounced";
                    r.BounceClass = BounceClassifier.Classify(outcome.SmtpCode, null, outcome.Response, true).Item1;
                    break;
                case DeliveryOutcomeKind.Suppressed: r.State = "suppressed"; break;
                case DeliveryOutcomeKind.Cancelled: r.State = "cancelled"; break;
                default:
                    // A failure without an SMTP code is still transient, so it stays "deferred" with a specific
                    // classification.
                    r.ThrottleReason = DeliveryThrottle.Classify(outcome.SmtpCode, outcome.Response, outcome.Source);
                    // Without an SMTP code the class is fixed to "temporary" instead of being
                    // classified from text alone.
                    r.BounceClass = outcome.SmtpCode is null ? "temporary" : BounceClassifier.Classify(outcome.SmtpCode, null, outcome.Response, false).Item1;
                    // An expired item ends transient failures as "expired", with no next attempt
                    // time.
                    if (report.Expired) r.State = "expired";
                    else { r.State = "deferred"; r.NextAttemptAtUtc = report.NextAttemptAtUtc; }
                    break;
            }
            r.UpdatedAtUtc = now;
            changed.Add(r);
        }
        // Recipients without an outcome in this report follow the item's final status.
        foreach (var r in rows)
        {
            if (reported.Contains(r.RecipientId) || DeliveryStates.IsTerminal(r.State)) continue;
            // A scheduled item only rewrites rows whose state or retry time actually differ, so
            // repeated reports produce no changed rows or events.
            string? state = report.FinalStatus == QueueItemStatus.Cancelled ? "cancelled"
                : report.Expired ? "expired"
                : report.FinalStatus == QueueItemStatus.Scheduled && (r.State != "deferred" || r.NextAttemptAtUtc != report.NextAttemptAtUtc) ? "deferred"
                : null;
            if (state is null) continue;
            r.State = state;
            r.NextAttemptAtUtc = state == "deferred" ? report.NextAttemptAtUtc : null;
            if (state == "cancelled") r.LastResponse ??= "Removed from the queue";
            r.UpdatedAtUtc = now;
            changed.Add(r);
        }
        // The item stays tracked while any recipient is still non-terminal, so later reports for
        // it are still applied.
        if (rows.All(r => DeliveryStates.IsTerminal(r.State))) _trackedItems.TryRemove(report.QueueItemId, out _);
        if (changed.Count == 0) return;
        // All changed rows belong to one queue item, so the first row's send supplies the tags and
        // metadata for the whole batch.
        var info = await ResolveSendInfoAsync(changed[0].SendId, cancellationToken).ConfigureAwait(false);
        await WriteAsync(new DeliveryWriteBatch(null, [], changed, changed.Select(r => Event(r, info.Tags)).ToList()), info.Tags, info.MetadataJson, info.MessageId, cancellationToken).ConfigureAwait(false);
        // Bounced recipients go to automatic suppression; a missing SMTP code counts as permanent.
        foreach (var r in changed.Where(x => x.State == "bounced" && x.BounceClass is not null))
        {
            await WriteSuppressionIfHardBounceAsync(r, r.BounceClass!, (r.SmtpCode ?? 550) >= 500, r.LastResponse, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A delivery transition as a public webhook event.</summary>
    private static DeliveryEventRecord Event(DeliveryRecipientRecord r, IReadOnlyList<string> tags, string? typeOverride = null, bool unique = false)
    {
        // The event id is hashed from this key by WebhookService.EventId, so identical keys
        // collapse to one event.
        var type = typeOverride ?? DeliveryStates.EventType(r.State);
        // By default the id is derived from state and attempt, so a repeated write yields the same id; a unique
        // event is keyed by its update time and so always gets its own row.
        var id = unique
            ? $"{r.RecipientId:N}|{type}|{r.State}|{r.BounceClass}|{r.UpdatedAtUtc.UtcTicks}"
            : $"{r.RecipientId:N}|{r.State}|{r.Attempts}|{r.NextAttemptAtUtc?.ToUnixTimeSeconds()}";
        return new DeliveryEventRecord
        {
            EventId = WebhookService.EventId(id),
            TenantId = r.TenantId,
            OwnerPrincipalId = r.OwnerPrincipalId,
            ApiKeyId = r.ApiKeyId,
            SendId = r.SendId,
            RecipientId = r.RecipientId,
            BatchId = r.BatchId,
            Tags = tags,
            Type = type,
            State = r.State,
            CreatedAtUtc = r.UpdatedAtUtc,
            DataJson = JsonSerializer.Serialize(RecipientSnapshot(r), PublicApiV1Auth.Json),
        };
    }

    /// <summary>
    /// Persists the batch, announces the appended events on the bus and hands them to webhooks. Webhooks go through the bounded
    /// <see cref="_webhookWork"/> queue, so callers feeding SMTP outcomes never block on webhook I/O.
    /// </summary>
    private async Task WriteAsync(DeliveryWriteBatch batch, IReadOnlyList<string> tags, string metadataJson, string? messageId, CancellationToken ct)
    {
        // Rows are stored before any event is announced, so bus listeners and webhooks never see
        // an event the store lacks.
        await _store.WriteAsync(batch, ct).ConfigureAwait(false);
        if (batch.Events.Count == 0) return;
        _bus.Publish(new DeliveryEventsAppendedEvent(batch.Events[0].TenantId, batch.Events.Count));
        // When no webhook listens for delivery events on the tenant, nothing is queued for
        // webhooks.
        if (!_webhooks.HasListeners(batch.Events[0].TenantId, "delivery.")) return;
        // TryWrite fails at once on a full channel instead of waiting, so delivery reporting keeps
        // its pace and the batch is skipped for webhooks only.
        if (!_webhookWork.Writer.TryWrite(new WebhookWork(batch.Events, tags, metadataJson, messageId)))
        {
            // Count every drop, but warn once — the event rows themselves stay in the event history.
            if (Interlocked.Increment(ref _webhookWorkDropped) == 1)
                _logger.LogWarning("Delivery webhook queue is full ({Max} batches); delivery events are not sent to webhooks until it drains (they stay in the event history).", MaxQueuedWebhookBatches);
        }
    }

    /// <summary>Parses a persisted event payload and inserts tags/metadata/message-id so webhook events match the API read shape.</summary>
    public static JsonObject EventData(string dataJson, IReadOnlyList<string> tags, string metadataJson, string? messageId = null)
    {
        // A payload that is not a JSON object becomes an empty object, so the added fields always
        // have somewhere to go.
        var data = JsonNode.Parse(dataJson) as JsonObject ?? new JsonObject();
        data["tags"] = new JsonArray(tags.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray());
        data["metadata"] = ParseMetadata(metadataJson);
        // The message id is added only when known; otherwise any value already in the payload is
        // kept.
        if (messageId is not null) data["messageId"] = messageId;
        return data;
    }
}
