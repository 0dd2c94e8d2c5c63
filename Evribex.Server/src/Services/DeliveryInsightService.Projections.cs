/*
 * Turns stored delivery records (sends, recipients, events, suppressions and per-state batch
 * groups) into the JSON shapes the API and event streams return: dictionaries, anonymous objects
 * and JsonObject nodes. Stored metadata text goes through ParseMetadata, which both EventEnvelope
 * (through EventData) and SendJson use. SendJson builds its status from OverallStatus, and when
 * recipients are passed it formats each one with RecipientJson. BatchSummary adds up
 * pre-aggregated group counts and asks GroupInfo for next-due times. The remaining members build a
 * redirect recipient row, pick a suppression scope (the api key if present, else the owning
 * principal), and look up suppressions after normalising addresses, dropping any without '@' and
 * removing case-insensitive duplicates.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Endpoints;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// Single sink for every delivery outcome (<see cref="IDeliveryOutcomeSink"/>), plus the
/// wire shaping of the delivery trail.
/// </summary>
public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    /// <summary>
    /// Get-only, so it can only be assigned by a constructor or an initializer of this class.
    /// </summary>
    public int PolicyRepeatThreshold { get; }

    /// <summary>
    /// Get-only, so it can only be assigned by a constructor or an initializer of this class.
    /// </summary>
    public int BounceSuppressionDays { get; }

    /// <summary>Parses stored metadata JSON; empty or malformed input yields an empty object.</summary>
    public static JsonNode? ParseMetadata(string? metadataJson)
    {
        // Null and "" both give a new empty object, so callers put {} into the metadata field
        // instead of omitting it.
        if (string.IsNullOrEmpty(metadataJson))
            return new JsonObject();
        try
        {
            // Valid JSON that is not an object, such as an array or number, passes through
            // unchanged; the literal null parses to a null node.
            return JsonNode.Parse(metadataJson);
        }
        catch (JsonException)
        {
            // Only parse failures are caught, so text such as "{bad" becomes {} and the response
            // still gets built.
            return new JsonObject();
        }
    }

    /// <summary>The event envelope as the SSE / replay JSON shape.</summary>
    public static JsonObject EventEnvelope(DeliveryEventRecord e) => new()
    {
        ["id"] = e.EventId,
        ["seq"] = e.Seq,
        ["type"] = e.Type,
        ["createdAtUtc"] = JsonSerializer.SerializeToNode(e.CreatedAtUtc, PublicApiV1Auth.Json),
        ["data"] = EventData(e.DataJson, e.Tags, e.MetadataJson),
    };

    // ---- wire shaping ----

    /// <summary>A point-in-time snapshot of a recipient row.</summary>
    private static object RecipientSnapshot(DeliveryRecipientRecord r) => new
    {
        sendId = r.SendId,
        recipientId = r.RecipientId,
        batchId = r.BatchId,
        address = r.Address,
        state = r.State,
        attempts = r.Attempts,
        lastAttemptAt = r.LastAttemptAtUtc,
        nextAttemptAt = r.NextAttemptAtUtc,
        smtpCode = r.SmtpCode,
        lastResponse = r.LastResponse,
        targetMx = r.TargetMx,
        tls = r.Tls,
        throttleReason = r.ThrottleReason,
        bounceClass = r.BounceClass,
        redirectOfId = r.RedirectOfId,
        redirectedToId = r.RedirectedToId,
        provider = r.Provider,
    };

    /// <summary>Full per-recipient wire shape (inspector + per-send endpoint).</summary>
    /// <summary>
    /// Terminal recipients carry a null nextAttemptAt — a non-null value on a
    /// delivered recipient read as "a retry is due" on the wire and confused
    /// every client that consumed the v1 contract.
    /// </summary>
    public static object RecipientJson(DeliveryRecipientRecord r) => new
    {
        recipientId = r.RecipientId,
        address = r.Address,
        state = r.State,
        attempts = r.Attempts,
        lastAttemptAt = r.LastAttemptAtUtc,
        scheduledAt = r.NextAttemptAtUtc,
        nextAttemptAt = DeliveryStates.IsTerminal(r.State) ? (DateTimeOffset?)null : r.NextAttemptAtUtc,
        smtpCode = r.SmtpCode,
        lastResponse = r.LastResponse,
        targetMx = r.TargetMx,
        tls = r.Tls,
        throttleReason = r.ThrottleReason,
        bounceClass = r.BounceClass,
        redirectOfId = r.RedirectOfId,
        redirectedToId = r.RedirectedToId,
        provider = r.Provider,
        queueItemId = r.QueueItemId,
        updatedAt = r.UpdatedAtUtc,
    };

    /// <summary>The rollup over a send's recipient counts.</summary>
    public static string OverallStatus(IReadOnlyDictionary<string, int> counts) =>
        counts.Any(kv => !DeliveryStates.IsTerminal(kv.Key) && kv.Value > 0) ? "pending" : "completed";

    /// <summary>The list-summary shape (recent report).</summary>
    public static Dictionary<string, object?> SendJson(DeliverySendRecord s,
        IReadOnlyDictionary<string, int> counts, IReadOnlyList<DeliveryRecipientRecord>? recipients = null)
    {
        // The counts map has one entry for every state in DeliveryStates.All, and absent keys
        // become 0: with counts {delivered:3}, every other state shows 0. Keys outside All are
        // left out of "counts" but OverallStatus still reads them.
        var json = new Dictionary<string, object?>
        {
            ["sendId"] = s.SendId,
            ["batchId"] = s.BatchId,
            ["tags"] = s.Tags,
            ["metadata"] = ParseMetadata(s.MetadataJson),
            ["messageId"] = s.MessageId,
            ["from"] = s.Sender,
            ["category"] = s.Category,
            ["createdAtUtc"] = s.CreatedAtUtc,
            ["recipientCount"] = s.RecipientCount,
            ["status"] = OverallStatus(counts),
            ["counts"] = DeliveryStates.All.ToDictionary(st => st, st =>
                counts.TryGetValue(st, out var n) ? n : 0),
        };
        // The list view passes no recipients, so the key is left out entirely rather than sent as
        // null.
        if (recipients is not null)
            json["recipients"] = recipients.Select(RecipientJson).ToList();
        return json;
    }

    /// <summary>One trackingHistory row.</summary>
    public static object BatchSummary(string batchId, int sends, DateTimeOffset? firstAt,
        IReadOnlyList<DeliveryBatchGroup> groups)
    {
        // Each group is a pre-aggregated row, so the sums here count recipients, not rows.
        var total = groups.Sum(g => g.Count);
        // Local helper that sums the Count of the groups matching the predicate.
        int N(Func<DeliveryBatchGroup, bool> match) => groups.Where(match).Sum(g => g.Count);
        var delivered = N(g => g.State == "delivered");
        var scheduled = N(g => g.State == "scheduled");
        var queued = N(g => g.State == "queued");
        // Materialised once because deferred is reused for inDeferred, the deferred count, and the
        // per-reason and per-provider breakdowns.
        var deferred = groups.Where(g => g.State == "deferred").ToList();
        // Drives both completed and progressPct: with total 8 and 3 terminal, progress is 37.5
        // (rounded to one decimal) and completed is false; with total 0, progress is 0 and
        // completed is false.
        var terminalCount = N(g => DeliveryStates.IsTerminal(g.State));
        // lastAt is null when no group has an update time, because DefaultIfEmpty supplies a
        // single null and Max returns it. Deferred groups with no ThrottleReason are bucketed as
        // "temporary". Both breakdowns are sorted by count, largest first. The per-provider matrix
        // counts inFlight with DeliveryStates.IsInFlight, while the top-level inFlight is
        // scheduled plus queued.
        return new
        {
            batchId,
            sends,
            firstAt,
            lastAt = groups.Where(g => g.LastUpdatedAtUtc is not null).Select(g => g.LastUpdatedAtUtc)
                .DefaultIfEmpty().Max(),
            total,
            delivered,
            inFlight = scheduled + queued,
            scheduled,
            queued,
            inDeferred = deferred.Sum(g => g.Count),
            bounced = N(g => g.State == "bounced"),
            suppressed = N(g => g.State == "suppressed"),
            expired = N(g => g.State == "expired"),
            cancelled = N(g => g.State == "cancelled"),
            completed = total > 0 && terminalCount == total,
            progressPct = total == 0 ? 0 : Math.Round(terminalCount * 100.0 / total, 1),
            nextAttemptAt = GroupInfo(groups.Where(g => !DeliveryStates.IsTerminal(g.State))).NextDue,
            deferredGroups = new
            {
                count = deferred.Sum(g => g.Count),
                nextAttemptAt = GroupInfo(deferred).NextDue,
                byReason = deferred.GroupBy(g => g.ThrottleReason ?? "temporary").Select(x => new
                {
                    reason = x.Key,
                    count = x.Sum(g => g.Count),
                    nextAttemptAt = GroupInfo(x).NextDue,
                }).OrderByDescending(x => x.count).ToList(),
                byProvider = deferred.GroupBy(g => g.Provider).Select(x => new
                {
                    provider = x.Key,
                    count = x.Sum(g => g.Count),
                    nextAttemptAt = GroupInfo(x).NextDue,
                    byReason = x.GroupBy(g => g.ThrottleReason ?? "temporary")
                        .Select(r => new { reason = r.Key, count = r.Sum(g => g.Count) }).ToList(),
                }).OrderByDescending(x => x.count).ToList(),
            },
            // The completion stat-bar result matrix, per provider.
            resultByProvider = groups.GroupBy(g => g.Provider).Select(x => new
            {
                provider = x.Key,
                total = x.Sum(g => g.Count),
                delivered = x.Where(g => g.State == "delivered").Sum(g => g.Count),
                inFlight = x.Where(g => DeliveryStates.IsInFlight(g.State)).Sum(g => g.Count),
                deferred = x.Where(g => g.State == "deferred").Sum(g => g.Count),
                bounced = x.Where(g => g.State == "bounced").Sum(g => g.Count),
                suppressed = x.Where(g => g.State == "suppressed").Sum(g => g.Count),
                expired = x.Where(g => g.State == "expired").Sum(g => g.Count),
                cancelled = x.Where(g => g.State == "cancelled").Sum(g => g.Count),
            }).OrderByDescending(x => x.total).ToList(),
        };
    }

    // ---- suppression ----

    /// <summary>The suppression row shape.</summary>
    public static object SuppressionJson(DeliverySuppressionRecord s, bool withScope = false)
    {
        // scopeId is added only when withScope is set, so callers that don't set it never expose
        // the scope.
        var json = new Dictionary<string, object?>
        {
            ["email"] = s.Address,
            ["reason"] = s.Reason,
            ["bounceClass"] = s.BounceClass,
            ["diagnostic"] = s.Diagnostic,
            ["sendId"] = s.SendId,
            ["recipientId"] = s.RecipientId,
            ["createdAtUtc"] = s.CreatedAtUtc,
            ["expiresAtUtc"] = s.ExpiresAtUtc,
        };
        // The admin list shows the scope: a principal's escape becomes an
        // instance-wide block (applies to everyone), so the operator must see
        // and own that.
        if (withScope)
            json["scopeId"] = s.ScopeId;
        return json;
    }

    /// <summary>The suppression scope for a send: its api key, else its owning principal.</summary>
    public static Guid? SuppressionScope(Guid? apiKeyId, Guid? ownerPrincipalId) =>
        apiKeyId ?? ownerPrincipalId;

    /// <summary>A new queued recipient row that redirects <paramref name="original"/> to another address.</summary>
    public DeliveryRecipientRecord NewRedirectRecipient(DeliveryRecipientRecord original, string address,
        Guid queueItemId)
    {
        // One timestamp is used for the due time and both audit fields, so the new row is due at
        // once and its created and updated times are equal.
        var now = DateTimeOffset.UtcNow;
        // Ownership, batch, blob, envelope sender and priority are copied from the original. The
        // id is a fresh time-ordered version 7 Guid. The provider is recomputed from the new
        // address's domain because the destination changed. RedirectOfId links back to the source
        // row, but the original's RedirectedToId is not touched here.
        return new DeliveryRecipientRecord
        {
            RecipientId = Guid.CreateVersion7(),
            SendId = original.SendId,
            QueueItemId = queueItemId,
            TenantId = original.TenantId,
            OwnerPrincipalId = original.OwnerPrincipalId,
            ApiKeyId = original.ApiKeyId,
            BatchId = original.BatchId,
            Address = address,
            Provider = _txPolicy.ProviderLabelOf(DomainOf(address)),
            State = "queued",
            NextAttemptAtUtc = now,
            LastResponse = $"Redirected from recipient {original.RecipientId}",
            RedirectOfId = original.RecipientId,
            BlobSha256 = original.BlobSha256,
            BlobSize = original.BlobSize,
            EnvelopeSender = original.EnvelopeSender,
            Priority = original.Priority,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        };
    }

    /// <summary>The suppressions in a scope for the given addresses, keyed by address.</summary>
    public Task<Dictionary<string, DeliverySuppressionRecord>> GetAppSuppressionsAsync(Guid scopeId,
        IEnumerable<string> addresses, CancellationToken ct) =>
        _store.GetSuppressedAsync(scopeId,
            addresses.Select(Normalize).Where(a => a.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(), ct);
}
