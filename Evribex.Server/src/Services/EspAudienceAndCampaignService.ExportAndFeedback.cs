/*
 * Exports an audience's contacts as CSV and folds delivery feedback events into contact statuses,
 * and declares the data shapes for message streams, IP pools, monthly quota rules and quota check
 * results. The export queries contacts once, derives the extra columns from every attribute key it
 * finds, and writes one line per contact. The sync reads events after the `_lastSyncedEventSeq`
 * cursor, keeps the last mapped status per tenant and email, then rewrites matching contacts in
 * each of that tenant's audiences. The cursor is instance state, so each sync call continues from
 * where the previous call left it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Storage.Delivery;
using Npgsql;
using NpgsqlTypes;

namespace Evribex.Server.Services;

public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    /// <summary>
    /// Writes a header line and then one line per queried contact. It returns the contact count,
    /// which excludes the header. The destination stream stays open for the caller.
    /// </summary>
    public async Task<int> ExportAudienceCsvAsync(
        EspAudience audience,
        string status,
        string tag,
        Stream destination,
        CancellationToken ct)
    {
        var rows = await QueryContactsAsync(audience, status, tag, ct: ct)
            .ConfigureAwait(false);

        // Extra columns are the union of all contacts' attribute keys, deduplicated and sorted
        // case-insensitively. For example, keys ["Plan","city"] and ["plan"] give the columns
        // "city","Plan", because Distinct keeps the first casing it sees.
        var sortedCustomKeys = rows
            .SelectMany(c => c.Attributes.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The encoding is UTF-8 without a byte-order mark. leaveOpen means disposing the writer
        // flushes it but does not close `destination`.
        await using var writer = new StreamWriter(destination, new UTF8Encoding(false), bufferSize: 16 * 1024, leaveOpen: true);
        // The nine fixed columns come first, and every row below adds cells in this same order.
        var header = new List<string>(9 + sortedCustomKeys.Count)
        {
            "email",
            "first_name",
            "last_name",
            "locale",
            "status",
            "tags",
            "unsubscribed_topics",
            "confirmed_at_utc",
            "double_opt_in",
        };
        header.AddRange(sortedCustomKeys);
        // Header names pass through `EscapeCsvCell` just as data cells do, since custom keys come
        // from contact data.
        await writer.WriteLineAsync(string.Join(',', header.Select(EscapeCsvCell))).ConfigureAwait(false);

        // One list is reused for every row and cleared each time, so the cell count always matches
        // `header.Count`.
        var rowCells = new List<string>(header.Count);
        foreach (var contact in rows)
        {
            // Cancellation is checked between rows, because the per-row writes do not take the
            // token.
            ct.ThrowIfCancellationRequested();
            rowCells.Clear();
            rowCells.Add(EscapeCsvCell(contact.Email));
            rowCells.Add(EscapeCsvCell(contact.FirstName));
            rowCells.Add(EscapeCsvCell(contact.LastName));
            rowCells.Add(EscapeCsvCell(contact.Locale));
            rowCells.Add(EscapeCsvCell(contact.Status));
            // Multi-valued fields are joined with '|' into one cell. For example, tags
            // ["vip","beta"] become "vip|beta".
            rowCells.Add(EscapeCsvCell(string.Join('|', contact.Tags)));
            rowCells.Add(EscapeCsvCell(string.Join('|', contact.UnsubscribedTopics)));
            // With no consent proof, null is passed. Otherwise the time is written as UTC to whole
            // seconds with a literal Z, such as "2024-01-05T09:30:00Z".
            rowCells.Add(EscapeCsvCell(contact.ConsentProof?.ConfirmedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
            // An empty cell means there is no consent proof, which keeps it apart from an explicit
            // "false".
            rowCells.Add(EscapeCsvCell(contact.ConsentProof is null ? string.Empty : contact.ConsentProof.DoubleOptIn ? "true" : "false"));
            foreach (var key in sortedCustomKeys)
            {
                // A contact lacking a key gets the default value, so every row keeps the same
                // column count as the header.
                rowCells.Add(EscapeCsvCell(contact.Attributes.GetValueOrDefault(key)));
            }

            await writer.WriteLineAsync(string.Join(',', rowCells)).ConfigureAwait(false);
        }

        await writer.FlushAsync(ct).ConfigureAwait(false);
        return rows.Count;
    }

    /// <summary>
    /// Ingests the Delivery Insight event ledger since the last synced seq, and for every
    /// audience of the event's tenant sets the <see cref="AudienceContact.Status"/> of the
    /// matching contact to the corresponding provider-feedback state. The cursor advances on
    /// every event seen (matched or not), and goes back when the batch could not be applied.
    /// </summary>
    public async Task SyncFeedbackProviderEventsIntoContactStatusAsync(CancellationToken ct)
    {
        // Snapshot of the cursor, restored by the catch block so a failed batch is read again.
        var startSeq = _lastSyncedEventSeq;
        try
        {
            // A negative cursor is clamped to 0 before it is used as the read position.
            if (_lastSyncedEventSeq < 0)
            {
                _lastSyncedEventSeq = 0;
            }

            // Reads events after the cursor, bounded to the last seven days, with 500 passed as
            // the last numeric argument. An empty result returns with the cursor unchanged.
            var batch = await _insight.Store.ListEventsAsync(
                DeliveryAccessFilter.All,
                _lastSyncedEventSeq,
                DateTimeOffset.UtcNow.AddDays(-7), // sanity bound — bounce ingestion is meant to be near-real-time
                null,
                null,
                null,
                null,
                500,
                ct).ConfigureAwait(false);
            if (batch.Count == 0)
            {
                return;
            }

            // Group status-changing transitions per tenant; only complaint/unsubscribed/bounced
            // (non-temporary) are mapped to a contact-state change.
            var pendingByTenant = new Dictionary<Guid, Dictionary<string, string>>();
            foreach (var row in batch)
            {
                // The cursor moves to the highest seq seen before any filtering, so skipped or
                // unmatched events are not read again.
                if (row.Seq > _lastSyncedEventSeq)
                {
                    _lastSyncedEventSeq = row.Seq;
                }

                // Every other event type is skipped here, though it still advanced the cursor
                // above.
                if (row.Type is not ("delivery.complained" or "delivery.unsubscribed" or "delivery.bounced"))
                {
                    continue;
                }

                string? recipient = null;
                string? bounceClass = null;
                try
                {
                    // Malformed JSON skips only this event. A payload that is not an object leaves
                    // `recipient` null, and the empty-email check below then drops it.
                    if (JsonNode.Parse(row.DataJson) is JsonObject obj)
                    {
                        recipient = obj["recipient"]?.GetValue<string>();
                        bounceClass = obj["bounceClass"]?.GetValue<string>();
                    }
                }
                catch (JsonException)
                {
                    continue;
                }

                var email = NormalizeEmail(recipient);
                // No usable recipient means the event cannot match a contact.
                if (email.Length == 0)
                {
                    continue;
                }

                // A bounce counts unless its class is "temporary", compared case-insensitively.
                // "Temporary" yields null and is skipped, while a missing bounceClass yields
                // "bounced".
                var newStatus = row.Type switch
                {
                    "delivery.complained" => "complained",
                    "delivery.unsubscribed" => "unsubscribed",
                    _ when !string.Equals(bounceClass, "temporary", StringComparison.OrdinalIgnoreCase) => "bounced",
                    _ => null,
                };
                if (newStatus is null)
                {
                    continue;
                }

                // Emails are keyed case-insensitively per tenant. A later event in the batch for
                // the same address overwrites an earlier one.
                if (!pendingByTenant.TryGetValue(row.TenantId, out var tenantMap))
                {
                    pendingByTenant[row.TenantId] = tenantMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                tenantMap[email] = newStatus;
            }

            foreach (var (tenantId, statusMap) in pendingByTenant)
            {
                // Tenants with no audiences are skipped, and their mapped statuses are dropped
                // because the cursor has already moved past them.
                var audiences = ListAudiences(tenantId);
                if (audiences.Count == 0)
                {
                    continue;
                }

                // All contacts changed for this tenant share one `UpdatedAtUtc` value.
                var now = DateTimeOffset.UtcNow;
                foreach (var audience in audiences)
                {
                    // The callback reports whether it changed any contact.
                    await MutateAudienceContactsAsync(audience, contacts =>
                    {
                        var changed = false;
                        // Iterates over a snapshot, because assigning into `contacts` during
                        // enumeration would invalidate the enumerator.
                        foreach (var (emailKey, contact) in contacts.ToList())
                        {
                            // The lookup uses `statusMap`'s case-insensitive comparer against the
                            // contact key.
                            if (!statusMap.TryGetValue(emailKey, out var newStatus))
                            {
                                continue;
                            }
                            // An unchanged status is left alone, so `UpdatedAtUtc` is not bumped.
                            if (string.Equals(contact.Status, newStatus, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            // Replaces the contact with a copy where only `Status` and
                            // `UpdatedAtUtc` differ. Tags, attributes and consent are shared by
                            // reference.
                            contacts[emailKey] = new AudienceContact
                            {
                                AudienceId = contact.AudienceId,
                                TenantId = contact.TenantId,
                                WorkspaceId = contact.WorkspaceId,
                                Id = contact.Id,
                                Email = contact.Email,
                                FirstName = contact.FirstName,
                                LastName = contact.LastName,
                                Locale = contact.Locale,
                                Timezone = contact.Timezone,
                                Status = newStatus,
                                Tags = contact.Tags,
                                Attributes = contact.Attributes,
                                UnsubscribedAtUtc = contact.UnsubscribedAtUtc,
                                UnsubscribedTopics = contact.UnsubscribedTopics,
                                ConsentProof = contact.ConsentProof,
                                CreatedAtUtc = contact.CreatedAtUtc,
                                UpdatedAtUtc = now,
                            };
                            changed = true;
                        }
                        return changed;
                    }, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged and swallowed so the caller keeps
            // running; the cursor goes back so the next pass applies the batch again.
            _lastSyncedEventSeq = startSeq;
            _logger.LogDebug(ex, "Could not sync Delivery Insight bounce/complaint events to ESP audiences.");
        }
    }
}

/// <summary>
/// The defaults describe a transactional stream that is enabled, has no open tracking and has click
/// tracking set to "none". The Id defaults to a new version-7 Guid.
/// </summary>
public sealed class EspMessageStreamDto
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid? TenantId { get; set; }
    public string Slug { get; set; } = "transactional";
    public string Name { get; set; } = "Transactional";
    public string Kind { get; set; } = "transactional";
    public string DefaultCategory { get; set; } = "transactional";
    public string DefaultTrackClicks { get; set; } = "none";
    public bool DefaultTrackOpens { get; set; }
    public bool AllowUnsubscribeHeader { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? PoolId { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class EspIpPoolEndpointDto
{
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// A new endpoint defaults to weight 1 and enabled.
    /// </summary>
    public int Weight { get; set; } = 1;
    public string? HeloHost { get; set; }
    public bool Enabled { get; set; } = true;
}

public sealed class EspIpPoolDto
{
    /// <summary>
    /// The default Id is "pool_" followed by the first 12 of the 32 hex digits that the "N" format
    /// gives a new version-7 Guid.
    /// </summary>
    public string Id { get; set; } = "pool_" + Guid.CreateVersion7().ToString("N")[..12];
    public Guid? TenantId { get; set; }
    public string Slug { get; set; } = "default-pool";
    public string Name { get; set; } = "Default Outbound Pool";
    public List<EspIpPoolEndpointDto> Endpoints { get; set; } = new();
    public List<string> SenderDomains { get; set; } = new();
    public List<string> Categories { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Either id may be null. `MonthlyLimit` defaults to 0 and `WarnAtPercent` defaults to 80.
/// </summary>
public sealed class EspMonthlyQuotaRuleDto
{
    public Guid? TenantId { get; set; }
    public Guid? ApiKeyId { get; set; }
    public long MonthlyLimit { get; set; }
    public int WarnAtPercent { get; set; } = 80;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The result of a monthly quota check. `ExceededScope` defaults to null.
/// </summary>
public sealed record MonthlyQuotaCheckResult(bool Allowed, int RetryAfterSeconds, long Used, long Limit, string? ExceededScope = null);
