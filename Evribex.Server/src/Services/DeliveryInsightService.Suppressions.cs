using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// Delivery Insight: correlates per-recipient delivery events into the
/// sent → accepted → delivered → bounced/deferred lifecycle, derives hard
/// suppressions from policy boundaries, and runs the bounded
/// retention sweep. The watch list makes the
/// change event stream EXACT: a tracked send emits an up-to-date snapshot for
/// every one of its own recipients on every change, so the live feed is not
/// sampled and needs no periodic refresh — it is purely event-driven. The
/// only periodic work is the hourly retention sweep.
/// Event-derived STATE survives restarts via the database: on startup the
/// tracked set is reloaded from DeliverySend, and every tracked CMAIL carries
/// a VERP-derived envelope token, so the live correlator maps events straight
/// to recipient ids with no volatile association to lose. What is genuinely
/// volatile is the global OBSERVATION cursor (_since): it rebases to StartedAt
/// on restart, so only event history observed BEFORE a restart is skipped;
/// everything observed after the restart, escalations included, keeps
/// applying — a detached vanished while the server was down still lands.
/// </summary>
public sealed partial class DeliveryInsightService
    : Microsoft.Extensions.Hosting.BackgroundService, IDeliveryOutcomeSink
{
    private async Task WriteSuppressionIfHardBounceAsync(
        DeliveryRecipientRecord r, string? bounceClass, bool permanent,
        string? diagnostic, CancellationToken ct)
    {
        // Only permanent failures with a suppression scope can suppress. Deferrals and unscoped
        // recipients return without any store call.
        if (!permanent || SuppressionScope(r.ApiKeyId, r.OwnerPrincipalId) is not { } scope)
            return;
        try
        {
            var now = DateTimeOffset.UtcNow;
            string? reason = null; int days = 0;
            if (BounceClassifier.IsHard(bounceClass, permanent)) { reason = "hard_bounce"; days = HardBounceSuppressionDays; }
            else if (bounceClass == "policy" && BounceClassifier.CountsTowardSuppression(diagnostic))
            {
                // The count covers the same key, or the same owner when there is no key, matching
                // the scope the suppression is written under.
                var filter = r.ApiKeyId is { } keyId
                    ? new DeliveryAccessFilter(r.TenantId, null, keyId)
                    : new DeliveryAccessFilter(r.TenantId, r.OwnerPrincipalId, null);
                // Only policy bounces still inside the retention window count, so purged history
                // stops counting toward the threshold.
                var count = await _store.CountBouncesAsync(filter, r.Address, "policy", now - Retention, ct).ConfigureAwait(false);
                if (count >= PolicyRepeatThreshold) { reason = "policy"; days = PolicySuppressionDays; }
            }
            if (reason is not null)
            {
                // A days value of zero gives a null expiry.
                await _store.UpsertSuppressionAsync(new DeliverySuppressionRecord
                {
                    TenantId = r.TenantId, ScopeId = scope, Address = r.Address, Reason = reason,
                    BounceClass = bounceClass, Diagnostic = Truncate(diagnostic, 500),
                    SendId = r.SendId, RecipientId = r.RecipientId, CreatedAtUtc = now,
                    ExpiresAtUtc = days > 0 ? now.AddDays(days) : null,
                }, replace: false, ct: ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed write is logged, not thrown, so one recipient cannot stop outcome
            // processing.
            _logger.LogWarning(ex, "Delivery Insight could not add a bounced address to the suppression list of send {SendId}.", r.SendId);
        }
    }

    /// <summary>The event log position the suppression promotion has read up to; -1 before its first pass.</summary>
    private long _policySeq = -1;

    /// <summary>
    /// The sweep's suppression promotion: every bounce recorded since the previous pass goes through the
    /// same promotion as when it was recorded (<see cref="WriteSuppressionIfHardBounceAsync"/>), so a
    /// suppression whose write failed then, or a policy bounce that has since become repeated, is added.
    /// The first pass starts at the head of the log: earlier bounces were promoted when recorded.
    /// </summary>
    private async Task ApplyPolicySuppressionsAsync(CancellationToken ct)
    {
        if (_policySeq < 0)
        {
            _policySeq = await _store.GetMaxEventSeqAsync(ct).ConfigureAwait(false);
            return;
        }
        IReadOnlyList<DeliveryEventRecord> events;
        do
        {
            events = await _store.ListEventsAsync(DeliveryAccessFilter.All, _policySeq, DateTimeOffset.UtcNow - Retention,
                null, null, null, null, 500, ct).ConfigureAwait(false);
            foreach (var e in events)
            {
                _policySeq = e.Seq;
                if (e.Type != "delivery.bounced" || e.RecipientId is not { } id) continue;
                var row = await _store.GetRecipientAsync(id, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
                if (row is { State: "bounced", BounceClass: { } bounceClass })
                    await WriteSuppressionIfHardBounceAsync(row, bounceClass, (row.SmtpCode ?? 550) >= 500, row.LastResponse, ct).ConfigureAwait(false);
            }
        }
        while (events.Count == 500);
    }

    private async Task<(IReadOnlyList<string> Tags, string? MetadataJson, string? MessageId)> ResolveSendInfoAsync(
        Guid sendId, CancellationToken ct)
    {
        if (_sendInfo.TryGetValue(sendId, out var info)) return info;
        var send = await _store.GetSendAsync(sendId, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
        info = (send?.Tags ?? [], send?.MetadataJson, send?.MessageId);
        // Misses are not cached, so a send that appears later is found on the next call.
        if (send is not null) _sendInfo[sendId] = info;
        return info;
    }
}
