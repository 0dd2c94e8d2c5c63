/*
 * Sends one marketing campaign to the eligible contacts of its audience. DispatchCampaignAsync
 * loads the campaign and audience, then filters contacts by subscription status, tags, attribute
 * filters and topic unsubscriptions. It renders and dispatches each remaining contact's message
 * with up to four concurrent workers. The sent count, failed count and last error are shared by
 * all workers and updated with interlocked operations. Progress is saved once before sending, then
 * at most once per five-second window during sending, and a final status is recorded at the end.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    private async Task DispatchCampaignAsync(Guid tenantId, Guid campaignId, CancellationToken ct)
    {
        var campaign = GetCampaign(tenantId, campaignId);
        // A missing campaign ends the call silently, without recording any status.
        if (campaign is null) return;

        var audience = GetAudience(tenantId, campaign.AudienceId);
        if (audience is null)
        {
            // A deleted audience marks the campaign failed, with every count at zero.
            await MarkCampaignFinishedAsync(tenantId, campaignId, "failed", 0, 0, 0, 0, "Audience was deleted.").ConfigureAwait(false);
            return;
        }

        var contacts = await QueryContactsAsync(audience, null, null, null, null, ct).ConfigureAwait(false);
        var eligible = new List<AudienceContact>();
        var skipped = 0;
        foreach (var contact in contacts)
        {
            // Non-subscribed contacts, excluded tags and topic unsubscriptions count as skipped.
            // Contacts that fail the required tags or the attribute filters are dropped without
            // being counted. Example: 10 contacts, 2 unsubscribed and 3 missing a required tag
            // give total 5 and skipped 2.
            if (contact.Status != "subscribed")
            {
                skipped++;
                continue;
            }
            // Every required tag must be present, compared ignoring case. An empty list applies no
            // restriction.
            if (campaign.RequiredTags.Count > 0 && !campaign.RequiredTags.All(rt => contact.Tags.Contains(rt, StringComparer.OrdinalIgnoreCase)))
                continue;
            if (campaign.ExcludedTags.Count > 0 && campaign.ExcludedTags.Any(et => contact.Tags.Contains(et, StringComparer.OrdinalIgnoreCase)))
            {
                skipped++;
                continue;
            }
            // Each filter key must exist on the contact, and its value must match ignoring case.
            if (campaign.AttributeFilters.Count > 0 && !campaign.AttributeFilters.All(kv => contact.Attributes.TryGetValue(kv.Key, out var v) && string.Equals(v, kv.Value, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (IsTopicUnsubscribed(tenantId, contact.Email, campaign.TopicSlug))
            {
                skipped++;
                continue;
            }
            eligible.Add(contact);
        }

        // The total covers only eligible contacts, so sent plus failed never exceeds it. The sum
        // falls short when the campaign is cancelled partway through.
        var total = eligible.Count;
        var sent = 0;
        var failed = 0;
        string? lastErr = null;
        var senderDomain = AdminRoles.DomainOf(campaign.FromAddress);
        // The tenant's tracking domain for the sender's domain is used if set. Otherwise the
        // current server host name is used, and this host forms the preference and unsubscribe
        // links.
        var publicHost = _tracking.GetTrackingDomain(tenantId, senderDomain) ?? _tracking.CurrentServerHostName;
        // Because && binds tighter than ||, a stored template is used when either a non-empty
        // TemplateId or a non-blank TemplateSlug is set.
        var hasTemplate = campaign.TemplateId is not null && campaign.TemplateId.Value != Guid.Empty
                          || !string.IsNullOrWhiteSpace(campaign.TemplateSlug);

        await UpdateCampaignProgressAsync(tenantId, campaignId, total, sent, skipped, failed).ConfigureAwait(false);
        var lastProgressFlushTicksLocal = Environment.TickCount64;

        await Parallel.ForEachAsync(eligible, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (contact, token) =>
            {
                token.ThrowIfCancellationRequested();
                // The stored status is re-read for each contact, so a cancellation stops contacts
                // not yet started. Sends already in flight still complete.
                if (GetCampaign(tenantId, campaignId)?.Status == "cancelled") return;

                var preferencesToken = await CreatePreferencesTokenAsync(
                    tenantId, contact.Email, senderDomain, null, token).ConfigureAwait(false);
                var unsubscribeToken = _reputationShield.CreateUnsubscribeToken(
                    contact.Email, senderDomain, "marketing");

                var preferencesUrl = $"https://{publicHost}/api/v1/preferences/{Uri.EscapeDataString(preferencesToken)}";
                var unsubscribeUrl = $"https://{publicHost}/api/v1/unsubscribe/{Uri.EscapeDataString(unsubscribeToken)}";

                // Keys are case-insensitive and the built-in values are added first. The loop
                // below therefore cannot let a contact attribute named, say, "Email" replace them.
                var variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["email"] = contact.Email,
                    ["firstName"] = contact.FirstName ?? string.Empty,
                    ["lastName"] = contact.LastName ?? string.Empty,
                    ["locale"] = contact.Locale,
                    ["preferencesUrl"] = preferencesUrl,
                    ["unsubscribeUrl"] = unsubscribeUrl,
                    ["attributes"] = contact.Attributes,
                };
                foreach (var (key, value) in contact.Attributes)
                    if (!variables.ContainsKey(key))
                        variables[key] = value;

                string subject, html;
                string? text;
                if (hasTemplate)
                {
                    var (rendered, _, errText) = await _templates.RenderForSendAsync(
                        tenantId, null, campaign.TemplateId, campaign.TemplateSlug, contact.Locale, variables, campaign.Subject,
                        false, token).ConfigureAwait(false);
                    if (rendered is null)
                    {
                        Interlocked.Increment(ref failed);
                        // Only the most recent error from any worker is kept.
                        Interlocked.Exchange(ref lastErr, errText ?? "Template rendering failed.");
                        return;
                    }
                    subject = rendered.Subject;
                    html = rendered.HtmlBody;
                    text = rendered.TextBody;
                }
                else
                {
                    var inline = _templates.RenderInline(campaign.Subject, campaign.HtmlBody, campaign.TextBody, null, tenantId, contact.Locale, variables, false, null, token);
                    if (!inline.Succeeded)
                    {
                        Interlocked.Increment(ref failed);
                        Interlocked.Exchange(ref lastErr, inline.ErrorMessage ?? "Inline campaign template failed.");
                        return;
                    }
                    subject = inline.Subject;
                    html = inline.HtmlBody;
                    text = inline.TextBody;
                }

                // The second tag carries the campaign id in "N" format: 32 hex digits with no
                // hyphens. ReplyTo is passed as null when the list is empty.
                var item = new InternalEspSendItem(
                    tenantId,
                    campaign.FromAddress,
                    campaign.FromName,
                    contact.Email,
                    BuildFullName(contact.FirstName, contact.LastName),
                    subject,
                    html,
                    text,
                    "marketing",
                    campaign.StreamSlug,
                    campaign.BatchId,
                    new[] { "campaign", $"campaign:{campaign.Id:N}" },
                    null,
                    campaign.TopicSlug,
                    campaign.TrackOpens,
                    campaign.TrackClicks,
                    null,
                    campaign.ReplyTo.Count > 0 ? campaign.ReplyTo : null);

                var outcome = await DispatchInternalMailAsync(item, token).ConfigureAwait(false);
                if (outcome.Succeeded)
                    Interlocked.Increment(ref sent);
                else
                {
                    Interlocked.Increment(ref failed);
                    Interlocked.Exchange(ref lastErr, outcome.ErrorMessage);
                }

                var nowTicks = Environment.TickCount64;
                var last = Volatile.Read(ref lastProgressFlushTicksLocal);
                // The compare-exchange lets only the worker that first sees the five-second gap
                // write progress. The others then find a changed timestamp and skip the write. The
                // skipped count no longer changes after filtering, so it is passed directly.
                if (nowTicks - last >= 5000 && Interlocked.CompareExchange(ref lastProgressFlushTicksLocal, nowTicks, last) == last)
                    await UpdateCampaignProgressAsync(tenantId, campaignId, total, Volatile.Read(ref sent), skipped, Volatile.Read(ref failed)).ConfigureAwait(false);
            });

        // Unless the stored status says cancelled, the result is "sent", even when every send
        // failed. The failures then appear only in the failed count and the last error.
        var finalStatus = GetCampaign(tenantId, campaignId)?.Status == "cancelled" ? "cancelled" : "sent";
        await MarkCampaignFinishedAsync(
            tenantId, campaignId, finalStatus, total, Volatile.Read(ref sent), skipped, Volatile.Read(ref failed), Volatile.Read(ref lastErr)).ConfigureAwait(false);
    }
}
