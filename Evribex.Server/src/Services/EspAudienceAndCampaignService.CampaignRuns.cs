using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Server.Services.Crypto;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    #region Audiences, contacts, topics, and broadcast campaign flow

    /// <summary>
    /// Lifetime of a DOI confirmation token: 72 h gives a recipient plenty of time
    /// to answer an e-mail sent late on a Friday without weakening security.
    /// </summary>
    public static readonly TimeSpan DoiTokenLifetime = TimeSpan.FromHours(72);

    /// <summary>
    /// Lifetime of a non-DOI "manage my preferences" token — plain GDPR unsubscribe
    /// flows. 365 days. Still expires so a forwarded e-mail eventually stops working.
    /// </summary>
    public static readonly TimeSpan PreferencesTokenLifetime = TimeSpan.FromDays(365);

    private static readonly JsonSerializerOptions StateJson =
        new() { WriteIndented = false, PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions CompactJson = new() { WriteIndented = false };

    /// <summary>
    /// Minimal HTML-entity encoding for text the service splices into a hosted unsubscribe
    /// page <em>itself</em>.
    /// </summary>
    internal static string HtmlEncodeForEspUnsubHostedPage(string? s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Meta-state document holding every ESP audience, subscription topic and
    /// broadcast campaign. Kept focused on control-plane metadata only — no recipient
    /// payload rows (contacts are stored per-audience, below).
    /// </summary>
    public sealed class EspAudienceMetaState
    {
        public int Version { get; set; } = 1;
        public List<EspAudience> Audiences { get; set; } = new();
        public List<EspSubscriptionTopic> Topics { get; set; } = new();
        public List<EspBroadcastCampaign> Campaigns { get; set; } = new();
        /// <summary>
        /// Flattened master list of email preferences per (tenant, email, topic).
        /// Kept in the central meta doc rather than per-audience so one address
        /// unsubscribing from a topic applies across every audience they belong to.
        /// </summary>
        public List<TenantRecipientTopicEntry> TopicPreferences { get; set; } = new();
    }

    /// <summary>
    /// On-disk document for one audience's contact book. On disk the contacts are a
    /// plain list so the JSON stays clean and streamable.
    /// </summary>
    private sealed class AudienceContactFileDocument
    {
        public int Version { get; set; } = 1;
        public Guid AudienceId { get; set; }
        public Guid TenantId { get; set; }
        public List<AudienceContact> Contacts { get; set; } = new();
    }

    /// <summary>
    /// One audience's in-memory contact index (case-insensitive by email). Lives only in RAM —
    /// contact books are reloaded on demand from their per-audience JSON file.
    /// </summary>
    private sealed class AudienceBookCache
    {
        /// <summary>
        /// Keys compare case-insensitively, so addresses differing only in case share one contact.
        /// </summary>
        public Dictionary<string, AudienceContact> ByEmail { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// volatile lets Loaded be read without taking Lock; loads themselves go through Lock.
        /// </summary>
        public volatile bool Loaded;
        public readonly SemaphoreSlim Lock = new(1, 1);
    }

    // -----------------------------------------------------------------
    //  Campaign lifecycle control
    // -----------------------------------------------------------------

    /// <summary>
    /// Remove a campaign from the tenant. A running worker for it is signalled to
    /// stop first. Returns whether a campaign was removed.
    /// </summary>
    public async Task<bool> DeleteCampaignAsync(Guid tenantId, Guid campaignId, CancellationToken ct = default)
    {
        // Removing the token before cancelling stops a concurrent LaunchCampaignWorker from seeing
        // a stale entry. The worker's finally block then removes nothing.
        if (_runningCampaigns.TryRemove((tenantId, campaignId), out var cts)) { try { cts.Cancel(); } catch { } }
        var removed = false;
        await _meta.UpdateAsync(s =>
        {
            // RemoveAll is filtered by tenant as well as id, so a campaign id from another tenant
            // removes nothing and returns false.
            removed = s.Campaigns.RemoveAll(c => c.TenantId == tenantId && c.Id == campaignId) > 0;
            return s;
        }, ct).ConfigureAwait(false);
        return removed;
    }

    public async Task<(EspBroadcastCampaign? campaign, string? errorCode, string? errorMessage)> StartOrScheduleCampaignAsync(
        Guid tenantId, Guid campaignId, bool sendNowOverride = false,
        DateTimeOffset? scheduledAtOverride = null, CancellationToken ct = default)
    {
        // First stage: grab + flip status inside the optimistic-concurrency window so
        // the next concurrent mutation (another admin dragging the editor) sees the
        // final "sending"/"scheduled" state, not "draft" a beat later.
        EspBroadcastCampaign? target = null;
        string? errCode = null, errMsg = null;
        var runImmediately = false;
        await _meta.UpdateAsync(s =>
        {
            var c = s.Campaigns.FirstOrDefault(x => x.TenantId == tenantId && x.Id == campaignId);
            if (c is null) { errCode = "CAMPAIGN_NOT_FOUND"; errMsg = "No such campaign in this tenant."; return s; }
            if (c.Status is "sending" or "sent") { errCode = "CAMPAIGN_ALREADY_SENT"; errMsg = $"Campaign is already '{c.Status}'."; return s; }
            // The override is applied before the status checks below, so a new schedule time set
            // here also decides whether the send runs now.
            if (scheduledAtOverride is not null) c.ScheduledAtUtc = scheduledAtOverride.Value.ToUniversalTime();
            var now = DateTimeOffset.UtcNow;
            // A future-dated schedule goes through the scan loop — the caller must
            // pass an explicit `sendNowOverride=true` to force an early send on a
            // scheduled campaign.
            if (!sendNowOverride && c.ScheduledAtUtc is { } sched && sched > now.AddSeconds(15))
            {
                c.Status = "scheduled";
                c.UpdatedAtUtc = now;
                target = c;
                return s;
            }
            c.Status = "sending";
            c.LastError = null;
            c.UpdatedAtUtc = now;
            target = c;
            runImmediately = true;
            return s;
        }, ct).ConfigureAwait(false);

        // A missing or already-sending campaign leaves the meta document unchanged and launches no
        // worker.
        if (errCode is not null || target is null) return (null, errCode, errMsg);
        // The worker starts only after the meta write has committed, so it reads the "sending"
        // status.
        if (runImmediately) LaunchCampaignWorker(target.Id, target.TenantId);
        return (target, null, null);
    }

    /// <summary>
    /// Cancel a campaign the user no longer wants. Sends a cooperative cancellation
    /// signal to the worker loop, fails every
    /// still-<c>Scheduled</c>/<c>Queued</c>/<c>Deferred</c> delivery_recipient row through
    /// <see cref="DeliveryInterventionService.CancelAsync"/>, and flips the campaign status to
    /// <c>cancelled</c>.
    /// </summary>
    public async Task<(EspBroadcastCampaign? campaign, int stoppedCount, string? errorCode, string? errorMessage)> CancelCampaignAsync(
        Guid tenantId, Guid campaignId, string actor, string? remoteIp, CancellationToken ct = default)
    {
        var existing = GetCampaign(tenantId, campaignId);
        if (existing is null) return (null, 0, "CAMPAIGN_NOT_FOUND", "No such campaign in this tenant.");

        // Cancels the worker before writing "cancelled"; MarkCampaignFinishedAsync keeps that
        // status when the worker exits afterwards.
        if (_runningCampaigns.TryRemove((tenantId, campaignId), out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
        EspBroadcastCampaign? updated = null;
        await _meta.UpdateAsync(s =>
        {
            var c = s.Campaigns.FirstOrDefault(x => x.TenantId == tenantId && x.Id == campaignId);
            if (c is not null)
            {
                c.Status = "cancelled";
                c.UpdatedAtUtc = DateTimeOffset.UtcNow;
                updated = c;
            }
            return s;
        }, ct).ConfigureAwait(false);

        var stoppedCount = 0;
        // Without a batch id, no recipient rows can be found, so stoppedCount stays 0 and only the
        // status changes.
        if (!string.IsNullOrWhiteSpace(existing.BatchId))
        {
            var access = new DeliveryAccessFilter(TenantId: tenantId);
            var statusFilter = new List<string> { "scheduled", "queued", "deferred" };
            // At most 50,000 pending recipients are stopped per call; rows past that limit are
            // left as they are.
            var recipients = await _insight.Store.ListRecipientsAsync(null, existing.BatchId, access, statusFilter, limit: 50_000, ct).ConfigureAwait(false);
            if (recipients.Count > 0)
            {
                // Hand the intervention a stable per-campaign reference so every
                // per-recipient cancel from one 'Stop campaign' click can be grouped
                // without reconstructing the set from timestamps.
                var outcomes = await _interventions.CancelAsync(recipients, actor, remoteIp, target: $"campaign:{campaignId:D}", ct).ConfigureAwait(false);
                stoppedCount = outcomes.Count(a => a.Applied);
            }
        }
        // Falls back to the pre-update snapshot if the campaign vanished between the read and the
        // write.
        return (updated ?? existing, stoppedCount, null, null);
    }

    /// <summary>
    /// Scan-and-launch: look for campaigns whose ScheduledAtUtc has fallen due and
    /// send them via the existing dispatch path (promoted from "scheduled" to
    /// "sending" as part of the same atomic meta write).
    /// Driven from <see cref="ExecuteAsync"/> so a campaign created with
    /// a 1-hour schedule doesn't need a second-precision timer.
    /// </summary>
    private async Task DispatchDueScheduledCampaignsAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Reads a snapshot of the meta state. StartOrScheduleCampaignAsync rechecks the status
        // inside the update, so a campaign that another path already started is rejected as
        // already sending.
        var due = _meta.Current.Campaigns
            .Where(c => c.Status == "scheduled" && c.ScheduledAtUtc is { } sched && sched <= now)
            .Select(c => (c.TenantId, c.Id))
            .ToList();
        foreach (var (tid, cid) in due)
        {
            // The campaign is already due, so the schedule gate is bypassed.
            await StartOrScheduleCampaignAsync(tid, cid, sendNowOverride: true, ct: ct).ConfigureAwait(false);
        }
    }

    private void LaunchCampaignWorker(Guid campaignId, Guid tenantId)
    {
        var key = (tenantId, campaignId);
        var cts = new CancellationTokenSource();
        // At most one worker per (tenant, campaign); a second launch disposes its own token source
        // and returns.
        if (!_runningCampaigns.TryAdd(key, cts)) { cts.Dispose(); return; }
        _ = Task.Run(async () =>
        {
            // The finally block always frees the slot if it still holds this worker's token, even when
            // the dispatch throws, so the campaign can be relaunched; a relaunched worker's token stays.
            try { await DispatchCampaignAsync(tenantId, campaignId, cts.Token).ConfigureAwait(false); }
            finally { _runningCampaigns.TryRemove(KeyValuePair.Create(key, cts)); }
        });
    }

    private Task UpdateCampaignProgressAsync(Guid tenantId, Guid campaignId, int total, int sent, int skipped, int failed)
        => _meta.UpdateAsync(s =>
        {
            var c = s.Campaigns.FirstOrDefault(x => x.TenantId == tenantId && x.Id == campaignId);
            if (c is not null) { c.TotalRecipients = total; c.SentCount = sent; c.SkippedCount = skipped; c.FailedCount = failed; c.UpdatedAtUtc = DateTimeOffset.UtcNow; }
            return s;
        }, CancellationToken.None);

    private Task MarkCampaignFinishedAsync(Guid tenantId, Guid campaignId, string status, int total, int sent, int skipped, int failed, string? lastError)
        => _meta.UpdateAsync(s =>
        {
            var c = s.Campaigns.FirstOrDefault(x => x.TenantId == tenantId && x.Id == campaignId);
            if (c is not null)
            {
                // A user cancellation always wins over the worker's final status, but the counters
                // and error are still written.
                if (c.Status != "cancelled") c.Status = status; // user-cancelled campaigns keep "cancelled"
                c.TotalRecipients = total; c.SentCount = sent; c.SkippedCount = skipped; c.FailedCount = failed; c.LastError = lastError;
                var now = DateTimeOffset.UtcNow;
                c.UpdatedAtUtc = now;
                // SentAtUtc is stamped only on a "sent" outcome, not on failure or cancellation.
                if (status == "sent") c.SentAtUtc = now;
            }
            return s;
        }, CancellationToken.None);

    /// <summary>
    /// Send one ESP transactional mail through whichever dispatcher the host has
    /// registered (ITransactionalDispatchService). Falls back to the plain
    /// ComposeAndSendAsync with a system principal for boot paths that don't host
    /// the dispatcher.
    /// </summary>
    private async Task<InternalEspSendOutcome> DispatchInternalMailAsync(InternalEspSendItem item, CancellationToken ct)
    {
        // A registered dispatcher always takes precedence; the compose fallback runs only when
        // none is registered.
        if (_services.GetService<ITransactionalDispatchService>() is { } dispatcher)
            return await dispatcher.DispatchSystemOrCampaignMailAsync(item, ct).ConfigureAwait(false);
        // Fallback path — compose directly via LocalMailDeliveryAndComposeService.
        if (_services.GetService<LocalMailDeliveryAndComposeService>() is { } compose)
        {
            var senderDomain = AdminRoles.DomainOf(item.FromAddress);
            var domain = await _mailStore.GetDomainByNameAsync(senderDomain, ct).ConfigureAwait(false);
            // A fresh principal is built for each message; DomainId stays null when the sender
            // domain is not found.
            var sysPrincipal = new Principal
            {
                Id = Guid.CreateVersion7(),
                TenantId = item.TenantId,
                DomainId = domain?.Id,
                Type = PrincipalType.ApiKey,
                Role = AdminRole.None,
                Name = item.FromAddress,
                DisplayName = item.FromName ?? "evribex ESP",
                OutboundDailyLimit = 100_000,
                IsBulkExempt = true,
            };
            var delivery = _insight.BeginSend(item.TenantId, null, null, item.BatchId, item.Tags ?? Array.Empty<string>(), null, item.FromAddress, item.Category, [item.ToEmail]);
            // There is a single recipient, so the first entry is that recipient's tracking id.
            var recipientId = delivery.Recipients.FirstOrDefault().RecipientId;
            var trackedHtmlFallback = await _tracking.RewriteHtmlIfEnabledAsync(
                item.HtmlBody,
                item.TenantId,
                senderDomain,
                delivery.SendId,
                recipientId,
                item.ToEmail,
                item.TrackOpens,
                item.TrackClicks,
                item.StreamSlug,
                _smtpOpts.Value.ServerHostName ?? "localhost",
                ct).ConfigureAwait(false);
            var composeRes = await compose.ComposeAndSendAsync(sysPrincipal, new ComposeMailRequestDto(
                FromAddress: item.FromAddress ?? string.Empty,
                To: new[] { item.ToEmail },
                Cc: Array.Empty<string>(), Bcc: Array.Empty<string>(),
                Subject: item.Subject,
                HtmlBody: trackedHtmlFallback,
                TextBody: item.TextBody,
                Attachments: null,
                FromDisplayName: item.FromName,
                ReplyTo: item.ReplyTo
            ), ct: ct,
            onBeforeEnqueue: (reg, token) => _insight.RegisterQueueItemAsync(delivery, reg, token)).ConfigureAwait(false);
            // On failure, CompleteSendAsync is not called, so the delivery started by BeginSend is
            // not completed here.
            if (!composeRes.Succeeded)
                return new InternalEspSendOutcome(false, null, null, null, composeRes.ErrorCode, composeRes.ErrorMessage);
            await _insight.CompleteSendAsync(delivery, Array.Empty<string>(), composeRes.MessageIdHeader, ct, composeRes.RecipientOutcomes).ConfigureAwait(false);
            return new InternalEspSendOutcome(true, delivery.SendId, recipientId, composeRes.MessageIdHeader, null, null);
        }
        return new InternalEspSendOutcome(false, null, null, null, "DISPATCHER_UNAVAILABLE", "Transactional mail dispatcher is not registered.");
    }

    /// <summary>
    /// Translate a tenant-scoped "send from this address" into a
    /// <c>(from, fromName, error)</c> tuple.
    /// <list type="number">
    /// <item><description>Non-empty <c>requestedFrom</c> → bare address, lowercased and syntax-checked, whose domain must be an active domain of the caller's tenant.</description></item>
    /// <item><description>Empty → first active domain of the tenant, domains without a primary domain preferred → <c>"noreply@&lt;domain&gt;"</c>.</description></item>
    /// <item><description>No active domain in the tenant → error so the caller sees why the route refused.</description></item>
    /// </list>
    /// </summary>
    private async Task<(string? from, string? fromName, string? error)> ResolveTenantSenderAsync(
        Guid tenantId, string? requestedFrom, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(requestedFrom))
        {
            var clean = MailDeliveryPipeline.ExtractBareEmail(requestedFrom.Trim()).ToLowerInvariant();
            if (!IsValidEmail(clean))
                return (null, null, $"'{requestedFrom}' is not a valid sender email address.");
            var domPart = AdminRoles.DomainOf(clean);
            var dom = await _mailStore.GetDomainByNameAsync(domPart, ct).ConfigureAwait(false);
            if (dom is null || !dom.IsActive || dom.TenantId != tenantId)
                return (null, null, $"Domain '{domPart}' is not an active sender domain of this tenant.");
            // The second tuple value is the domain name, not a personal display name.
            return (clean, dom.Name, null);
        }

        var all = await _mailStore.ListDomainsAsync(tenantId, ct).ConfigureAwait(false);
        // Domains with no PrimaryDomainId sort first; the order among equals follows
        // ListDomainsAsync.
        var chosen = all.Where(d => d.IsActive)
            .OrderBy(d => d.PrimaryDomainId is null ? 0 : 1)
            .FirstOrDefault();
        if (chosen is null)
            return (null, null, "No active domain exists in this tenant.");
        return ("noreply@" + chosen.Name, chosen.Name, null);
    }

    /// <summary>
    /// Mailbox-address normalisation: trim, extract the bare address via
    /// <see cref="MailDeliveryPipeline.ExtractBareEmail"/> and lowercase it.
    /// </summary>
    private static string NormalizeEmail(string? raw) =>
        MailDeliveryPipeline.ExtractBareEmail((raw ?? string.Empty).Trim()).ToLowerInvariant();

    /// <summary>
    /// The parsed address must equal the input exactly, so display-name forms and anything MimeKit
    /// rewrites are refused. The '@' must not be the first character.
    /// </summary>
    private static bool IsValidEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) &&
        email.IndexOf('@') is > 0 and var _ &&
        !email.Any(char.IsControl) &&
        MailboxAddress.TryParse(email, out var addr) &&
        addr.Address.Equals(email, StringComparison.Ordinal);

    /// <summary>Clean up a tag list supplied by an admin or the compose envelope:
    /// trim, lowercase, dedupe, refuse empty entries, cap at 25 and 64 chars each.</summary>
    private static List<string> NormalizeTagList(IEnumerable<string>? raw)
    {
        var list = new List<string>();
        foreach (var t in raw ?? Array.Empty<string>())
        {
            var x = (t ?? string.Empty).Trim().ToLowerInvariant();
            // Over-long tags are skipped, not truncated, so a 65-character tag disappears
            // entirely.
            if (x.Length == 0 || x.Length > 64) continue;
            // The comparer is redundant after lowercasing, but keeps duplicates out if
            // normalisation ever changes. Duplicates never use up one of the 25 slots.
            if (list.Contains(x, StringComparer.OrdinalIgnoreCase)) continue;
            list.Add(x);
            // The cap is checked after the add, so the list holds at most 25 entries and the
            // remaining input is ignored.
            if (list.Count >= 25) break;
        }
        return list;
    }

    /// <summary>Deep-enough copy so the in-memory contact book can't be mutated by callers
    /// that hold onto a snapshot between reloads.</summary>
    private static AudienceContact CloneContact(AudienceContact c) => new()
    {
        Id = c.Id,
        AudienceId = c.AudienceId,
        TenantId = c.TenantId,
        WorkspaceId = c.WorkspaceId,
        Timezone = c.Timezone,
        Email = c.Email,
        FirstName = c.FirstName,
        LastName = c.LastName,
        Locale = c.Locale,
        Status = c.Status,
        UnsubscribedAtUtc = c.UnsubscribedAtUtc,
        Tags = new List<string>(c.Tags),
        Attributes = new Dictionary<string, string>(c.Attributes, StringComparer.OrdinalIgnoreCase),
        UnsubscribedTopics = new List<string>(c.UnsubscribedTopics),
        ConsentProof = c.ConsentProof is null ? null : new GdprConsentProof
        {
            ConfirmedAtUtc = c.ConsentProof.ConfirmedAtUtc,
            TokenHashHex = c.ConsentProof.TokenHashHex,
            SourceHint = c.ConsentProof.SourceHint,
            TemplateInfo = c.ConsentProof.TemplateInfo,
            IpHashHex = c.ConsentProof.IpHashHex,
            DoubleOptIn = c.ConsentProof.DoubleOptIn,
        },
        CreatedAtUtc = c.CreatedAtUtc,
        UpdatedAtUtc = c.UpdatedAtUtc,
    };

    private static string? BuildFullName(string? first, string? last)
    {
        var f = (first ?? string.Empty).Trim();
        var l = (last ?? string.Empty).Trim();
        // Joining then trimming handles a missing first or last name without a stray space; both
        // blank yields null.
        var name = $"{f} {l}".Trim();
        return name.Length == 0 ? null : name;
    }

    private static string Truncate(string? s, int max)
    {
        var t = (s ?? string.Empty).Trim();
        // Input is trimmed before the length check, so " abc " with max 3 returns "abc".
        return t.Length <= max ? t : t[..max];
    }

    private static string? TruncateOrNull(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max];
    }

    private static char DetectCsvDelimiter(string csv)
    {
        // We only inspect the first line — enough signal for the common shapes.
        var firstLineEnd = csv.IndexOf('\n');
        // Only the first line is counted, so a header "email;name" yields ';' even if later rows
        // are comma-separated. A trailing '\r' stays in the span but counts toward nothing.
        var firstLine = firstLineEnd < 0 ? csv.AsSpan() : csv.AsSpan(0, firstLineEnd);
        var commas = 0; var semis = 0; var tabs = 0;
        foreach (var ch in firstLine)
        {
            if (ch == ',') commas++;
            else if (ch == ';') semis++;
            else if (ch == '\t') tabs++;
        }
        // A semicolon wins ties against tabs but not against commas; with no delimiter on the
        // first line the result is a comma.
        if (semis > commas && semis >= tabs) return ';';
        // Tabs must strictly outnumber both commas and semicolons, so a line with two tabs and two
        // semicolons resolves to ';'.
        if (tabs > commas && tabs > semis) return '\t';
        return ',';
    }

    /// <summary>
    /// RFC-4180-ish parser: supports quoted fields with embedded delimiters and
    /// doubled-up quotes as an escape for a literal <c>"</c>. Newlines inside quoted
    /// fields are preserved verbatim so address lines containing line breaks survive
    /// the round trip intact.
    /// </summary>
    private static List<List<string>> ParseCsvRows(string csv, char delimiter)
    {
        var rows = new List<List<string>>();
        var fields = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var ch = csv[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field emits one literal quote and skips the
                    // second, so "a""b" parses as a"b.
                    if (i + 1 < csv.Length && csv[i + 1] == '"') { cur.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cur.Append(ch);
                continue;
            }
            // A quote opens quoting anywhere in an unquoted field, not just at its start, so
            // ab"c,d"e reads as one field abc,de.
            if (ch == '"') { inQuotes = true; continue; }
            if (ch == delimiter) { fields.Add(cur.ToString()); cur.Clear(); continue; }
            if (ch == '\n' || ch == '\r')
            {
                // CRLF is consumed as a single line break; a lone CR or LF also ends the row.
                if (ch == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                fields.Add(cur.ToString()); cur.Clear();
                // Rows whose fields are all blank are dropped, so blank lines and lines of bare
                // delimiters like ",," produce no row.
                if (fields.Any(s => !string.IsNullOrWhiteSpace(s))) rows.Add(fields);
                fields = new();
                continue;
            }
            cur.Append(ch);
        }
        // Flushes the last row when the input lacks a trailing newline. If the input ends with
        // "a," the check sees fields.Count > 0 and the row gets an empty final field.
        if (cur.Length > 0 || fields.Count > 0)
        {
            fields.Add(cur.ToString());
            if (fields.Any(s => !string.IsNullOrWhiteSpace(s))) rows.Add(fields);
        }
        return rows;
    }
    #endregion
}
