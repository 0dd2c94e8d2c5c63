using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Security.Outbound;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// The delivery API's intervention actions: retry a finished attempt, stop a
/// recipient, reschedule one, or redirect it to a better address
/// (docs/arch/24-delivery-api.md, "Operating a running send"). Runs on the
/// Server because an action has to stop or reschedule a queue row and may queue
/// the redirected copy.
/// </summary>
public sealed class DeliveryInterventionService
{
    /// <summary>
    /// How far ahead a recipient may be rescheduled. A bounded window keeps the
    /// delivery queue a queue rather than a parking lot: a recipient pushed a
    /// year out would sit invisible and holding attempts for twelve months.
    /// </summary>
    public static readonly TimeSpan MaxReschedule = TimeSpan.FromDays(30);

    /// <summary>At most this many hops hold redirected copies, a redirect of a redirect included.</summary>
    public const int MaxRedirectDepth = 3;

    private readonly DeliveryInsightService _insight;
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly IMailEventBus _bus;
    private readonly SecurityAuditLogService _audit;
    private readonly IServiceProvider _services;

    public DeliveryInterventionService(
        DeliveryInsightService insight,
        IMailStore store,
        IBlobStore blobs,
        IMailEventBus bus,
        SecurityAuditLogService audit,
        IServiceProvider services)
    {
        _insight = insight;
        _store = store;
        _blobs = blobs;
        _bus = bus;
        _audit = audit;
        _services = services;
    }

    private static bool IsOpen(string state) =>
        state is "scheduled" or "queued" or "deferred";

    /// <summary>
    /// Only an in-progress item whose lock has not yet expired counts as locked; an in-progress
    /// item with a lapsed lock is treated as free to move or cancel.
    /// </summary>
    private static bool IsLocked(SmtpQueueItem item) =>
        item.Status == QueueItemStatus.InProgress &&
        item.LockedUntilUtc is { } until && until > DateTimeOffset.UtcNow;

    /// <summary>
    /// Queue items still active, keyed by id. The queue of a message disappears
    /// once nothing is left on it, so the lookup is per item, over small sets.
    /// </summary>
    private async Task<Dictionary<Guid, SmtpQueueItem>> ActiveQueueAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var result = new Dictionary<Guid, SmtpQueueItem>();
        // Duplicate ids are looked up once. An id whose item no longer exists, or has reached any
        // other status, is left out, so callers read a missing key as "no longer active".
        foreach (var id in ids.Distinct())
        {
            var item = await _store.GetQueueItemAsync(id, ct).ConfigureAwait(false);
            if (item is { Status: QueueItemStatus.Pending or QueueItemStatus.InProgress or QueueItemStatus.Deferred })
                result[id] = item;
        }
        return result;
    }

    private void Audit(string actor, string action, string target, string ip, string detail, Guid tenantId) =>
        _audit.Record(actor, "DeliveryInsight." + action, target, ip, detail, tenantId);

    /// <summary>
    /// Stop recipients that have not reached a final state. A recipient whose
    /// queue item is being worked on right now is left alone and reported back
    /// as such; a queue item whose every recipient is stopped is cancelled too.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryActionItem>> CancelAsync(
        IReadOnlyList<DeliveryRecipientRecord> rows, string actor, string ip, string target, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var items = new List<DeliveryActionItem>();
        var changed = new List<DeliveryRecipientRecord>();
        foreach (var row in rows)
        {
            // Anything outside scheduled, queued or deferred is final, so it is reported back
            // untouched and never written.
            if (!IsOpen(row.State))
            {
                items.Add(new DeliveryActionItem(row.RecipientId, row.Address, row.State, false, "final"));
                continue;
            }
            if (row.QueueItemId is { } workedOn && _insight.IsInFlight(workedOn))
            {
                // The gateway is mid attempt; the row is reported back instead
                // of being stopped behind its back.
                items.Add(new DeliveryActionItem(row.RecipientId, row.Address, row.State, false, "in_flight"));
                continue;
            }

            // Clearing the next attempt and the throttle reason leaves no pending schedule on a
            // stopped row, which could otherwise look due again.
            row.State = "cancelled";
            row.NextAttemptAtUtc = null;
            row.ThrottleReason = null;
            row.LastResponse = "Stopped by the sending application";
            row.UpdatedAtUtc = now;
            changed.Add(row);
            items.Add(new DeliveryActionItem(row.RecipientId, row.Address, row.State, true));
        }
        // With nothing stopped there is no write and no audit entry. This also keeps changed[0]
        // below from being read on an empty list.
        if (changed.Count == 0) return items;

        await _insight.WriteChangesAsync(changed, Array.Empty<DeliveryRecipientRecord>(), null, ct).ConfigureAwait(false);

        // The queue items that now have nothing left worth sending move with
        // them, so the queue view does not keep an item whose every recipient
        // is already gone. Only when every recipient
        // of an item is stopped - if another recipient of the same message
        // stays, the item stays and is still worked.
        var queues = changed.Where(r => r.QueueItemId.HasValue).Select(r => r.QueueItemId!.Value).Distinct().ToList();
        if (queues.Count > 0)
        {
            var active = await ActiveQueueAsync(queues, ct).ConfigureAwait(false);
            foreach (var queueId in queues)
            {
                // An item that is gone, locked or mid attempt is skipped. The recipient rows are
                // already cancelled, but the queue item is left for the gateway to finish.
                if (!active.TryGetValue(queueId, out var item) || IsLocked(item) || _insight.IsInFlight(queueId))
                    continue;
                var lanes = await _insight.Store.ListRecipientsByQueueItemAsync(queueId, ct).ConfigureAwait(false);
                var stopped = lanes.Where(r => r.State == "cancelled").Select(r => r.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!item.Recipients.All(rc => stopped.Contains(MailDeliveryPipeline.ExtractBareEmail(rc.RecipientAddress))))
                    continue;
                var note = "Stopped by " + actor + " (Delivery API)";
                await _store.CompleteOrDeferQueueItemAsync(queueId, QueueItemStatus.Cancelled, null, note, ct).ConfigureAwait(false);
                _bus.Publish(new QueueChangedEvent(queueId, QueueItemStatus.Cancelled, note));
            }
        }

        // The tenant is taken from the first stopped row, so every row passed in is expected to
        // belong to one tenant.
        Audit(actor, "Cancel", target, ip, $"{changed.Count} recipient(s) stopped, {items.Count - changed.Count} skipped", changed[0].TenantId);
        return items;
    }

    /// <summary>Run the delivery attempt again now.</summary>
    public Task<IReadOnlyList<DeliveryActionItem>> RetryAsync(
        IReadOnlyList<DeliveryRecipientRecord> rows, string actor, string ip, string target, CancellationToken ct) =>
        MoveAsync(rows, at: null, actor, ip, target, ct);

    /// <summary>Move the next attempt to a new time, not earlier than now.</summary>
    public Task<IReadOnlyList<DeliveryActionItem>> RescheduleAsync(
        IReadOnlyList<DeliveryRecipientRecord> rows, DateTimeOffset at, string actor, string ip, string target, CancellationToken ct) =>
        MoveAsync(rows, at, actor, ip, target, ct);

    /// <summary>
    /// Send recipients that have not reached a final state now (at null) or at a
    /// chosen time. This only holds or releases them: the gateway's own delivery
    /// loop does the attempt.
    /// </summary>
    private async Task<IReadOnlyList<DeliveryActionItem>> MoveAsync(
        IReadOnlyList<DeliveryRecipientRecord> rows, DateTimeOffset? at, string actor, string ip, string target, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var items = new List<DeliveryActionItem>();
        var groups = new Dictionary<Guid, List<DeliveryRecipientRecord>>();
        foreach (var row in rows)
        {
            if (!IsOpen(row.State))
            {
                items.Add(new DeliveryActionItem(row.RecipientId, row.Address, row.State, false, "final"));
                continue;
            }
            // A row with no queue item has nothing for the gateway to pick up, so holding or
            // releasing it would change nothing.
            if (row.QueueItemId is not { } queueId)
            {
                items.Add(new DeliveryActionItem(row.RecipientId, row.Address, row.State, false, "not_in_queue"));
                continue;
            }
            (groups.TryGetValue(queueId, out var group) ? group : groups[queueId] = new()).Add(row);
        }
        if (groups.Count == 0) return items;

        var active = await ActiveQueueAsync(groups.Keys, ct).ConfigureAwait(false);
        var changed = new List<DeliveryRecipientRecord>();
        var moved = new List<(Guid Queue, QueueItemStatus Status)>();
        foreach (var (queueId, group) in groups)
        {
            if (!active.TryGetValue(queueId, out var item))
            {
                // Retried or sent since the caller's read: the item is gone, and a
                // completed attempt owns the row now - moving it back to "queued"
                // would undo the delivery.
                items.AddRange(group.Select(r => new DeliveryActionItem(r.RecipientId, r.Address, r.State, false, "not_in_queue")));
                continue;
            }
            if (_insight.IsInFlight(queueId) || IsLocked(item))
            {
                // Held, not final - the caller must keep retrying until the
                // attempt ends, not give up.
                items.AddRange(group.Select(r => new DeliveryActionItem(r.RecipientId, r.Address, r.State, false, "in_flight")));
                continue;
            }

            // Every open recipient of the item moves with it - one attempt
            // serves them all.
            var lanes = (await _insight.Store.ListRecipientsByQueueItemAsync(queueId, ct).ConfigureAwait(false))
                .Where(r => IsOpen(r.State)).ToList();
            foreach (var lane in lanes)
            {
                // A reschedule marks the rows "scheduled"; a retry marks them "queued".
                lane.State = at.HasValue ? "scheduled" : "queued";
                // An explicit reschedule that points in the past still has to
                // move the attempt (a past date used to
                // leave the row due now). A release means "now".
                lane.NextAttemptAtUtc = at ?? now;
                lane.ThrottleReason = null;
                if (at.HasValue) lane.LastResponse = $"Rescheduled by the sending application to {at.Value:yyyy-MM-dd HH:mm} UTC";
                lane.UpdatedAtUtc = now;
                changed.Add(lane);
                items.Add(new DeliveryActionItem(lane.RecipientId, lane.Address, lane.State, true));
            }
            // A deferred item stays deferred only on a reschedule. A retry, or a reschedule of a
            // pending item, makes it pending.
            moved.Add((queueId, item.Status == QueueItemStatus.Deferred && at.HasValue ? QueueItemStatus.Deferred : QueueItemStatus.Pending));
        }
        if (changed.Count > 0)
            await _insight.WriteChangesAsync(changed, Array.Empty<DeliveryRecipientRecord>(), null, ct).ConfigureAwait(false);

        foreach (var (queueId, status) in moved)
        {
            var note = at is null ? $"Retry now by {actor} (Delivery API)" : $"Rescheduled by {actor} (Delivery API)";
            // A retry sets the attempt time one second in the past, so the item is already due
            // when the sweep compares it with the current time.
            await _store.CompleteOrDeferQueueItemAsync(queueId, status, at ?? now.AddSeconds(-1), note, ct).ConfigureAwait(false);
            // The event reports Deferred for every reschedule, even when the stored status set
            // above is Pending.
            _bus.Publish(new QueueChangedEvent(queueId, at is null ? QueueItemStatus.Pending : QueueItemStatus.Deferred, note));
        }
        if (moved.Count > 0 && at is null)
            _services.GetService<OutboundMxDeliveryService>()?.TriggerImmediateSweep();

        if (changed.Count > 0)
            Audit(actor, at is null ? "Retry" : "Reschedule", target, ip, $"{changed.Count} recipient(s) in {moved.Count} queue item(s){(at is { } t ? $" to {t:yyyy-MM-dd HH:mm} UTC" : string.Empty)}", changed[0].TenantId);
        return items;
    }

    #region Redirect

    /// <summary>
    /// Send what one recipient was told about to a better address.
    ///
    /// The original recipient row is closed as `cancelled` - its change is
    /// reported as `delivery.redirected` - and a new recipient row is queued
    /// for the same stored message, so the redirect's own story is an ordinary
    /// row lifecycle: it opens, and it reaches `delivered` or `failed` like any
    /// other.
    ///
    /// The new row's bounce address is re-tagged to its own id - not the byte
    /// copy of the original's - so an answer lands on whichever row it actually
    /// concerns.
    /// </summary>
    public async Task<(DeliveryActionItem? Item, DeliveryActionError? Error)> RedirectAsync(
        DeliveryRecipientRecord row, string newAddress, string actor, string ip, CancellationToken ct)
    {
        // Despite its name, this holds the full lower-cased bare address, not just the domain.
        // Null or blank input becomes empty and fails the "@" check below.
        var domain = MailDeliveryPipeline.ExtractBareEmail((newAddress ?? string.Empty).Trim()).ToLowerInvariant();
        if (!domain.Contains('@') || !MailDeliveryPipeline.IsValidEnvelopeAddress(domain))
            return (null, new DeliveryActionError(400, "INVALID_ADDRESS", "to must be a valid email address."));
        // This is an exact string match against the stored address, so it relies on row.Address
        // being stored lower-cased as well.
        if (domain == row.Address)
            return (null, new DeliveryActionError(400, "SAME_ADDRESS", "The new address is the current one."));
        if (row.State == "delivered")
            return (null, new DeliveryActionError(409, "ALREADY_DELIVERED", "The recipient already received the mail."));
        if (row.State == "cancelled" || row.RedirectedToId.HasValue)
            return (null, new DeliveryActionError(409, "ALREADY_CANCELLED", "The recipient was stopped or redirected already."));
        // Without a stored body hash and an envelope sender, there is nothing to build the new
        // queue item from.
        if (string.IsNullOrEmpty(row.BlobSha256) || string.IsNullOrEmpty(row.EnvelopeSender))
            return (null, new DeliveryActionError(409, "REDIRECT_NOT_POSSIBLE", "Only recipients delivered through the outbound queue can be redirected."));
        if (row.QueueItemId is { } inUse && _insight.IsInFlight(inUse))
            return (null, new DeliveryActionError(409, "IN_FLIGHT", "The recipient is being delivered right now; try again in a moment."));

        // Cap the chain: every hop past the cap would
        // queue another independent copy of the mail, so a client following a
        // response's own redirect action links until the caller's daily
        // outbound budget is spent. A depth-3 chain still lets an application
        // correct a typo twice over.
        var depth = 0;
        // The loop walks up through RedirectOfId and counts the hops. It stops early when an
        // ancestor is missing, so a broken chain counts as shorter. For example, a row that is the
        // third redirect in a chain reaches depth 3 and is refused.
        for (var at = row; at.RedirectOfId is { } ancestorId && depth < MaxRedirectDepth; depth++)
        {
            var parent = await _insight.Store.GetRecipientAsync(ancestorId, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
            if (parent is null) break;
            at = parent;
        }
        if (depth >= MaxRedirectDepth)
            return (null, new DeliveryActionError(409, "REDIRECT_LIMIT", $"A mail can be redirected at most {MaxRedirectDepth} times."));

        // With no API key and no owner there is no scope, and the suppression check is skipped.
        Guid? scope = DeliveryInsightService.SuppressionScope(row.ApiKeyId, row.OwnerPrincipalId);
        if (scope is { } scopeId && (await _insight.GetAppSuppressionsAsync(scopeId, new[] { domain }, ct).ConfigureAwait(false)).Count > 0)
            return (null, new DeliveryActionError(409, "ADDRESS_SUPPRESSED", "The new address is on the suppression list of this app."));

        // The body is the redirect's whole point; one the server no longer
        // holds cannot be sent.
        var hasBlob = await _blobs.ExistsAsync(row.BlobSha256, ct).ConfigureAwait(false);
        if (!hasBlob)
            return (null, new DeliveryActionError(409, "MESSAGE_GONE", "The message is no longer stored on the server."));

        // The new hop counts against the send's app and domain limits - a
        // redirect is a recipient that was not in the caller's budget.
        var pipeline = _services.GetService<MailDeliveryPipeline>();
        if (pipeline is not null)
        {
            // The limit owner is the API key when there is one, otherwise the owning principal.
            // Guid.Empty is passed only when neither is set.
            var owner = await _store.GetPrincipalByIdAsync(row.ApiKeyId ?? row.OwnerPrincipalId ?? Guid.Empty, ct).ConfigureAwait(false);
            var mailDomain = owner?.DomainId is { } domainId ? await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false) : null;
            var limitTenant = await _store.GetTenantByIdAsync(row.TenantId, ct).ConfigureAwait(false);
            // This records one recipient against the limits as it evaluates them, so the budget is
            // counted before any of the checks after it.
            var decision = await pipeline.OutboundGuard.EvaluateAndRecordAsync(DeliveryInsightService.WithoutVerp(row.EnvelopeSender), 1, owner, mailDomain, limitTenant, null, ct).ConfigureAwait(false);
            // If the limiting service is not registered, the outbound limits are not applied to
            // the redirect at all.
            if (!decision.Allowed)
                return (null, new DeliveryActionError(429, "OUTBOUND_LIMIT", decision.Message!));
        }

        var now = DateTimeOffset.UtcNow;
        // The queue id is created up front, because the new recipient row and the queue item must
        // both carry it.
        var queueId = Guid.CreateVersion7();
        var created = _insight.NewRedirectRecipient(row, domain, queueId);
        // The hop's bounces must name the redirect's own row, not its parent's:
        // the byte copy still carries the original
        // row's tag. Re-tag only when the parent actually carried this app's
        // VERP tag - full bounce-address rewriting is a separate feature, not
        // something a redirect quietly does.
        var retagged = _insight.RetagVerp(row.EnvelopeSender, created.RecipientId);
        // When the original sender carried no tag of this app, it is kept as it is.
        if (retagged is not null) created.EnvelopeSender = retagged;
        // This is set even when the row is not open, for example after a failure. That marks the
        // row as redirected, and the ALREADY_CANCELLED check then refuses a second redirect.
        row.RedirectedToId = created.RecipientId;
        // A row that already reached a final state, such as failed, keeps that state and only
        // gains the redirect link.
        if (IsOpen(row.State))
        {
            row.State = "cancelled";
            row.NextAttemptAtUtc = null;
            row.ThrottleReason = null;
        }
        row.LastResponse = "Redirected to " + domain;
        row.UpdatedAtUtc = now;
        // The parent row is written before the copy is queued, and only the parent row raises
        // delivery.redirected; the new row is inserted without an event of its own. If enqueueing
        // fails after this point, the rows stay written but no queue item exists.
        await _insight.WriteChangesAsync([row], [created], r => r.RecipientId == row.RecipientId ? "delivery.redirected" : null, ct).ConfigureAwait(false);

        // The copy enters the outbound queue the funnel would have built -
        // same row, same body, its own envelope (nothing here
        // resolves MX, relays or sends SMTP).
        await _store.EnqueueSmtpAsync(new SmtpQueueItem
        {
            Id = queueId, TenantId = row.TenantId, Priority = row.Priority,
            Status = QueueItemStatus.Pending, NextAttemptAtUtc = now,
            LastError = "Redirected by " + actor + " (Delivery API)",
            SenderAddress = created.EnvelopeSender ?? row.EnvelopeSender,
            BlobSha256Hex = row.BlobSha256, SizeBytes = row.BlobSize,
            Recipients = new[] { new SmtpQueueRecipient { QueueItemId = queueId, RecipientAddress = domain, OriginalAddress = domain, Status = QueueItemStatus.Pending } },
        }, ct).ConfigureAwait(false);
        _bus.Publish(new QueueChangedEvent(queueId, QueueItemStatus.Pending, "Queued 1 redirected recipient (Delivery API)"));
        Audit(actor, "Redirect", "send " + row.SendId, ip, $"recipient {row.RecipientId} redirected, new recipient {created.RecipientId}", row.TenantId);
        return (new DeliveryActionItem(row.RecipientId, row.Address, row.State, true, null, created.RecipientId), null);
    }

    #endregion
}
