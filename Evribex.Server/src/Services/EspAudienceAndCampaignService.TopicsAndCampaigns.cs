/*
 * Manages per-tenant subscription topics, signed preference links and broadcast campaign drafts,
 * all kept in the metadata snapshot behind _meta and changed only through _meta.UpdateAsync
 * callbacks. Reads go straight to _meta.Current. The upsert methods validate input first, then
 * check ID and slug conflicts inside the update callback and hand errors back through captured
 * variables. A preferences save runs this sequence: inspect the token, persist the opt-outs,
 * refresh the in-memory _fastTopicIndex, copy the consent onto matching audience contacts,
 * optionally record a full unsubscribe, publish a webhook, then inspect again.
 * InspectPreferencesTokenAsync reads opt-outs from _fastTopicIndex, so the index must be updated
 * before that final inspect.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// End-to-end ESP: subscription topics, signed preferences tokens + cluster fast-path, persisted
/// broadcast campaigns, and list unsubscribe coupling.
/// </summary>
public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    // ─────────────────────────── Topics ───────────────────────────

    public EspSubscriptionTopic? FindTopic(Guid tenantId, string idOrSlug)
    {
        // A null or blank key returns null at once instead of being compared against slugs.
        if (string.IsNullOrWhiteSpace(idOrSlug))
        {
            return null;
        }

        var q = idOrSlug.Trim();
        // The tenant filter is applied first, so an ID or slug belonging to another tenant never
        // matches.
        var all = _meta.Current.Topics.Where(t => t.TenantId == tenantId).ToList();
        // The ID lookup is tried first, and Guid.Empty is excluded. If the text parses as a Guid
        // but no topic has that ID, the slug comparison below still runs, so a slug that happens
        // to parse as a Guid can still be found.
        if (Guid.TryParse(q, out var gid) && gid != Guid.Empty)
        {
            var byId = all.FirstOrDefault(t => t.Id == gid);
            if (byId is not null)
            {
                return byId;
            }
        }

        // Slugs are compared case-insensitively, and the first match in list order wins.
        return all.FirstOrDefault(t => t.Slug.Equals(q, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<(EspSubscriptionTopic? Topic, string? ErrorCode, string? ErrorMessage)> UpsertTopicAsync(
        Guid tenantId,
        Guid? id,
        string? slug,
        string? nameDe,
        string? nameEn,
        string? descriptionDe,
        string? descriptionEn,
        bool isDefault,
        CancellationToken ct = default)
    {
        // The slug is trimmed and lowercased before the pattern check, so " News " is stored as
        // "news". Null becomes an empty string and is judged by the same pattern.
        var cleanSlug = (slug ?? string.Empty).Trim().ToLowerInvariant();
        if (!TopicSlugRegex().IsMatch(cleanSlug))
        {
            return (null, "INVALID_TOPIC_SLUG", "Topic slug must be 1-64 characters (lowercase letters, digits, '.', '_', '-').");
        }

        var nDe = (nameDe ?? string.Empty).Trim();
        // A blank English name falls back to the German one. For example, nameDe "Neuigkeiten"
        // with nameEn null stores "Neuigkeiten" for both.
        var nEn = string.IsNullOrWhiteSpace(nameEn) ? nDe : nameEn.Trim();
        if (string.IsNullOrEmpty(nDe))
        {
            return (null, "MISSING_TOPIC_NAME", "Topic name is required.");
        }

        // The update callback must return the state object, so its outcome is passed out through
        // these captured variables. Error branches return the state without modifying it.
        EspSubscriptionTopic? saved = null;
        string? errCode = null;
        string? errMsg = null;

        await _meta.UpdateAsync(s =>
        {
            // A caller-chosen ID that another tenant already owns is rejected, so one tenant
            // cannot overwrite another tenant's topic.
            if (id is Guid requestedId && requestedId != Guid.Empty &&
                s.Topics.Any(t => t.Id == requestedId && t.TenantId != tenantId))
            {
                errCode = "TOPIC_ID_CONFLICT";
                errMsg = "Topic ID is already in use.";
                return s;
            }

            // With an ID, the topic is looked up by that ID alone. Without one, it is looked up by
            // slug, so an upsert with no ID and an existing slug updates that topic instead of
            // failing.
            var existing = (id is Guid eid && eid != Guid.Empty)
                ? s.Topics.FirstOrDefault(t => t.TenantId == tenantId && t.Id == eid)
                : s.Topics.FirstOrDefault(t => t.TenantId == tenantId && t.Slug.Equals(cleanSlug, StringComparison.OrdinalIgnoreCase));

            // Slugs must be unique within the tenant, excluding the topic being edited. For
            // example, renaming topic A to topic B's slug yields TOPIC_SLUG_EXISTS. So does a new,
            // unknown ID combined with a slug that is already taken.
            var conflictingSlug = s.Topics.FirstOrDefault(t =>
                t.TenantId == tenantId &&
                t.Slug.Equals(cleanSlug, StringComparison.OrdinalIgnoreCase) &&
                (existing is null || t.Id != existing.Id));
            if (conflictingSlug is not null)
            {
                errCode = "TOPIC_SLUG_EXISTS";
                errMsg = $"A topic with slug '{cleanSlug}' already exists.";
                return s;
            }

            var nowTopic = DateTimeOffset.UtcNow;
            if (existing is null)
            {
                // A new topic keeps the requested ID if one was given; otherwise it gets a
                // time-ordered version 7 Guid.
                existing = new EspSubscriptionTopic
                {
                    Id = (id is Guid tid && tid != Guid.Empty) ? tid : Guid.CreateVersion7(),
                    TenantId = tenantId,
                    CreatedAtUtc = nowTopic
                };
                s.Topics.Add(existing);
            }

            existing.Slug = cleanSlug;
            // Names are cut to 120 characters and descriptions to 320. A blank English description
            // falls back to the German one.
            existing.NameDe = Truncate(nDe, 120);
            existing.NameEn = Truncate(nEn, 120);
            existing.DescriptionDe = Truncate(descriptionDe, 320);
            existing.DescriptionEn = Truncate(string.IsNullOrWhiteSpace(descriptionEn) ? descriptionDe : descriptionEn, 320);
            // Only this topic's IsDefault flag is written; other topics keep theirs, so several
            // topics can be marked default at once.
            existing.IsDefault = isDefault;
            existing.UpdatedAtUtc = nowTopic;
            saved = existing;
            return s;
        }, ct).ConfigureAwait(false);

        // Any error code takes precedence, and the topic is then reported as null.
        return errCode is not null ? (null, errCode, errMsg) : (saved, null, null);
    }

    public async Task<bool> DeleteTopicAsync(Guid tenantId, string idOrSlug, CancellationToken ct = default)
    {
        var q = (idOrSlug ?? string.Empty).Trim();
        // A Guid key is compared against IDs as well as slugs, so every topic of the tenant whose
        // ID or slug equals the key is removed.
        bool isGuid = Guid.TryParse(q, out var gid) && gid != Guid.Empty;
        bool removed = false;

        await _meta.UpdateAsync(s =>
        {
            // Only the topic list is changed here. Stored preferences, contacts and campaigns that
            // name the slug are left untouched, and the result is true when at least one topic was
            // removed.
            removed = s.Topics.RemoveAll(t =>
                t.TenantId == tenantId &&
                ((isGuid && t.Id == gid) || t.Slug.Equals(q, StringComparison.OrdinalIgnoreCase))) > 0;
            return s;
        }, ct).ConfigureAwait(false);

        return removed;
    }

    // ─────────────────────────── Preferences (signed tokens) ───────────────────────────

    /// <summary>
    /// Issues a signed preferences token for a (tenant, recipient) pair, optionally tied to the
    /// send that delivered the mail.
    /// </summary>
    public Task<string> CreatePreferencesTokenAsync(
        Guid tenantId,
        string recipientEmail,
        string senderDomain,
        Guid? sendId = null,
        CancellationToken ct = default)
    {
        // Payload fields: tenant, normalized email, lowercased sender domain, expiry in Unix
        // seconds (now plus PreferencesTokenLifetime) and the optional send ID. senderDomain must
        // not be null because it is trimmed directly.
        var payload = new PreferencesTokenPayload(
            t: tenantId,
            e: NormalizeEmail(recipientEmail),
            d: senderDomain.Trim().ToLowerInvariant(),
            exp: DateTimeOffset.UtcNow.Add(PreferencesTokenLifetime).ToUnixTimeSeconds(),
            s: sendId);
        // The token is the compact JSON signed under PreferencesTokenPurpose, and verification in
        // InspectPreferencesTokenAsync uses the same purpose and serializer options.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, CompactJson);
        return _keyring.SignAsync(PreferencesTokenPurpose, json, ct);
    }

    /// <summary>Resolves a preferences token back to its recipient; the result is not valid when the token is invalid/expired.</summary>
    public async Task<PreferencesInspectionResult> InspectPreferencesTokenAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            // The invalid-result shape is reused below: empty tenant and email, sender "-", no
            // topics and no opt-outs.
            return new PreferencesInspectionResult(false, Guid.Empty, string.Empty, "-", null, false,
                Array.Empty<EspSubscriptionTopic>(), new HashSet<string>(), "Invalid preferences link.");
        }

        // Accept both raw and percent-encoded tokens.
        string cleanToken = Uri.UnescapeDataString(token.Trim());
        // These defaults mean the result stays invalid unless one of the two token paths below
        // sets both tenant and email.
        Guid tenantId = Guid.Empty;
        string email = string.Empty;
        string senderDomain = "-";
        Guid? sendId = null;

        // A null result means the signature or purpose did not verify, and the code then tries the
        // unsubscribe-token path.
        var bytes = await _keyring.VerifyAsync(PreferencesTokenPurpose, cleanToken, ct).ConfigureAwait(false);
        if (bytes is not null)
        {
            try
            {
                var payload = JsonSerializer.Deserialize<PreferencesTokenPayload>(bytes, CompactJson);
                // Expiry is inclusive: a token whose exp equals the current second is still
                // accepted.
                if (payload is not null &&
                    payload.t != Guid.Empty &&
                    !string.IsNullOrWhiteSpace(payload.e) &&
                    payload.exp >= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    tenantId = payload.t;
                    // The email is normalized again so the lookups below use the same form as
                    // stored entries.
                    email = NormalizeEmail(payload.e);
                    senderDomain = string.IsNullOrWhiteSpace(payload.d) ? "-" : payload.d;
                    sendId = payload.s;
                }
            }
            catch (JsonException)
            {
                // Malformed payload — fall through to the unified invalid-link response below.
            }
        }

        // Also accept an unsubscribe token and resolve the tenant via its send or sender domain.
        if (tenantId == Guid.Empty &&
            _reputationShield.TryInspectUnsubscribeToken(cleanToken, out var unsubPayload) &&
            unsubPayload is not null)
        {
            // This path runs only when the preferences token produced no tenant. The unsubscribe
            // token carries its send ID in "N" format (32 hex digits, no hyphens).
            email = NormalizeEmail(unsubPayload.RecipientEmail);
            senderDomain = unsubPayload.SenderDomain;
            if (Guid.TryParseExact(unsubPayload.SendId, "N", out var sid))
            {
                sendId = sid;
                // The send is fetched with DeliveryAccessFilter.All because the tenant is not yet
                // known; the send record then supplies it.
                var send = await _insight.Store.GetSendAsync(sid, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
                if (send is not null)
                {
                    tenantId = send.TenantId;
                }
            }

            // If there is no usable send ID or the send is missing, the tenant comes from
            // whichever tenant owns the sender domain.
            if (tenantId == Guid.Empty && !string.IsNullOrWhiteSpace(unsubPayload.SenderDomain))
            {
                var domain = await _mailStore.GetDomainByNameAsync(unsubPayload.SenderDomain, ct).ConfigureAwait(false);
                if (domain is not null)
                {
                    tenantId = domain.TenantId;
                }
            }
        }

        // Both token kinds converge here, and a result is valid only with a known tenant and a
        // non-blank email.
        if (tenantId == Guid.Empty || string.IsNullOrWhiteSpace(email))
        {
            return new PreferencesInspectionResult(false, Guid.Empty, string.Empty, "-", null, false,
                Array.Empty<EspSubscriptionTopic>(), new HashSet<string>(), "This preference link is invalid or has expired.");
        }

        var topics = ListTopics(tenantId);
        var unsub = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool all = false;
        // Opt-outs come only from _fastTopicIndex, not from the persisted TopicPreferences. A
        // recipient missing from the index shows no opt-outs and no marketing unsubscribe.
        if (_fastTopicIndex.TryGetValue((tenantId, email), out var fast))
        {
            all = fast.MarketingUnsubscribed;
            foreach (var v in fast.TopicIds)
            {
                unsub.Add(v);
            }
        }

        // The send ID is returned in "N" format, which SavePreferencesByTokenAsync parses back
        // with Guid.TryParse.
        return new PreferencesInspectionResult(true, tenantId, email, senderDomain, sendId?.ToString("N"), all, topics, unsub, null);
    }

    /// <summary>
    /// Persists the recipient's topic opt-outs; slugs of unknown topics are ignored.
    /// "unsubscribe from all" additionally sets the marketing opt-out.
    /// </summary>
    public async Task<PreferencesInspectionResult> SavePreferencesByTokenAsync(
        string token,
        IReadOnlyCollection<string> unsubscribedTopicSlugs,
        bool unsubscribeAllMarketing,
        System.Net.IPAddress? remoteIp,
        CancellationToken ct = default)
    {
        // The token is validated through InspectPreferencesTokenAsync, so both preferences and
        // unsubscribe tokens can save, and an invalid token's result is returned unchanged.
        var inspected = await InspectPreferencesTokenAsync(token, ct).ConfigureAwait(false);
        if (!inspected.Valid)
        {
            return inspected;
        }

        // Only slugs of the tenant's current topics are accepted.
        var validSlugs = inspected.Topics
            .Select(t => t.Slug)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Slugs are trimmed, lowercased, filtered, de-duplicated and sorted. For example, ["News
        // ", "news", "", "gone"] with only "news" defined yields ["news"].
        var nextUnsubTopics = (unsubscribedTopicSlugs ?? Array.Empty<string>())
            .Select(s => (s ?? string.Empty).Trim().ToLowerInvariant())
            .Where(s => s.Length > 0 && validSlugs.Contains(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var now = DateTimeOffset.UtcNow;
        await _meta.UpdateAsync(s =>
        {
            // There is at most one entry per tenant and email (case-insensitive); it is created on
            // first save.
            var pref = s.TopicPreferences.FirstOrDefault(x =>
                x.TenantId == inspected.TenantId && x.Email.Equals(inspected.Email, StringComparison.OrdinalIgnoreCase));
            if (pref is null)
            {
                pref = new TenantRecipientTopicEntry { TenantId = inspected.TenantId, Email = inspected.Email };
                s.TopicPreferences.Add(pref);
            }

            // Both values replace the stored ones instead of merging, so a topic left out of the
            // submitted list is opted back in.
            pref.MarketingUnsubscribed = unsubscribeAllMarketing;
            pref.UnsubscribedTopics = nextUnsubTopics;
            pref.UpdatedAtUtc = now;
            return s;
        }, ct).ConfigureAwait(false);

        // The fast index is written after the persisted update, which lets the final re-inspection
        // see the new state.
        _fastTopicIndex[(inspected.TenantId, inspected.Email)] =
            (unsubscribeAllMarketing, new HashSet<string>(nextUnsubTopics, StringComparer.OrdinalIgnoreCase));

        // Mirror the same consent onto the audience contacts.
        foreach (var aud in ListAudiences(inspected.TenantId))
        {
            // The callback returns false when the email is not in this audience and true only
            // after changing the contact.
            await MutateAudienceContactsAsync(aud, dict =>
            {
                if (!dict.TryGetValue(inspected.Email, out var contact))
                {
                    return false;
                }

                contact.UnsubscribedTopics = new List<string>(nextUnsubTopics);
                // A full unsubscribe marks the contact unsubscribed. Saving without it turns any
                // contact currently "unsubscribed" back to "subscribed", whatever set that status.
                if (unsubscribeAllMarketing)
                {
                    contact.Status = "unsubscribed";
                    contact.UnsubscribedAtUtc = now;
                }
                else if (contact.Status == "unsubscribed")
                {
                    contact.Status = "subscribed";
                    contact.UnsubscribedAtUtc = null;
                }

                contact.UpdatedAtUtc = now;
                return true;
            }, ct).ConfigureAwait(false);
        }

        if (unsubscribeAllMarketing)
        {
            // One-click processing runs only when the submitted token is itself an unsubscribe
            // token; a preferences token skips this step.
            if (_reputationShield.TryInspectUnsubscribeToken(token, out _))
            {
                await _reputationShield.ProcessOneClickUnsubscribeAsync(token, inspected.Email, remoteIp?.ToString(), ct).ConfigureAwait(false);
            }

            // The unsubscribe is recorded against the send only when the token carried a non-empty
            // send ID.
            if (Guid.TryParse(inspected.SendId, out var sendId) && sendId != Guid.Empty)
            {
                await _insight.RecordUnsubscribeAsync(sendId, inspected.Email, ct).ConfigureAwait(false);
            }
        }

        // A webhook is published only when something is opted out; a save that clears every
        // opt-out publishes nothing. The event ID is built from tenant, email and the save time in
        // ticks.
        if (unsubscribeAllMarketing || nextUnsubTopics.Count > 0)
        {
            await _webhooks.PublishAsync(new WebhookEvent(
                WebhookService.EventId($"prefs:{inspected.TenantId:N}:{inspected.Email}:{now.UtcTicks}"),
                "audience.unsubscribed",
                now,
                inspected.TenantId,
                Array.Empty<Guid>(),
                new
                {
                    email = inspected.Email,
                    unsubscribeAll = unsubscribeAllMarketing,
                    unsubscribedTopics = nextUnsubTopics,
                    sendId = inspected.SendId,
                    occurredAtUtc = now
                }), ct).ConfigureAwait(false);
        }

        // Inspecting again returns the just-saved opt-outs, which are read from _fastTopicIndex.
        var refreshed = await InspectPreferencesTokenAsync(token, ct).ConfigureAwait(false);
        return refreshed;
    }

    // ─────────────────────────── Campaigns ───────────────────────────

    public IReadOnlyList<EspBroadcastCampaign> ListCampaigns(Guid tenantId)
        => _meta.Current.Campaigns.Where(c => c.TenantId == tenantId).OrderByDescending(c => c.CreatedAtUtc).ToList();

    /// <summary>
    /// The lookup is scoped by tenant, so another tenant's campaign ID returns null.
    /// </summary>
    public EspBroadcastCampaign? GetCampaign(Guid tenantId, Guid campaignId)
        => _meta.Current.Campaigns.FirstOrDefault(c => c.TenantId == tenantId && c.Id == campaignId);

    public async Task<(EspBroadcastCampaign? Campaign, string? ErrorCode, string? ErrorMessage)> UpsertCampaignAsync(
        Guid tenantId,
        UpsertCampaignInput input,
        CancellationToken ct = default)
    {
        // The trimmed name must be 1 to 180 characters.
        var cleanName = (input.Name ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(cleanName) || cleanName.Length > 180)
        {
            return (null, "INVALID_CAMPAIGN_NAME", "Campaign name is required (max. 180 characters).");
        }

        var audience = GetAudience(tenantId, input.AudienceId);
        if (audience is null)
        {
            return (null, "AUDIENCE_NOT_FOUND", "Target audience does not exist in this tenant.");
        }

        // The from address must resolve to one of the tenant's active domains, and the resolved
        // address is what gets stored.
        var (senderAddr, senderDomain, senderError) = await ResolveTenantSenderAsync(tenantId, input.FromAddress, ct).ConfigureAwait(false);
        if (senderError is not null || senderAddr is null)
        {
            return (null, "INVALID_FROM_ADDRESS", senderError ?? "fromAddress must belong to an active domain of this tenant.");
        }

        // && binds tighter than ||, so a template counts as supplied when a non-empty template ID
        // or a non-blank slug is given; either one skips the subject and body checks.
        var templateSupplied = input.TemplateId is { } tid && tid != Guid.Empty || !string.IsNullOrWhiteSpace(input.TemplateSlug);
        if (!templateSupplied)
        {
            if (string.IsNullOrWhiteSpace(input.Subject))
            {
                return (null, "MISSING_SUBJECT", "Campaign subject is required when no template is referenced.");
            }

            if (string.IsNullOrWhiteSpace(input.HtmlBody) && string.IsNullOrWhiteSpace(input.TextBody))
            {
                return (null, "MISSING_BODY", "Provide htmlBody, textBody, or a templateId/templateSlug.");
            }
        }

        // The topic slug is lowercased and must name an existing topic of this tenant; a blank
        // slug stores no topic.
        var topicSlug = string.IsNullOrWhiteSpace(input.TopicSlug) ? null : input.TopicSlug.Trim().ToLowerInvariant();
        if (topicSlug is not null && FindTopic(tenantId, topicSlug) is null)
        {
            return (null, "TOPIC_NOT_FOUND", $"Subscription topic '{topicSlug}' does not exist in this tenant.");
        }

        EspBroadcastCampaign? saved = null;
        string? errCode = null;
        string? errMsg = null;

        await _meta.UpdateAsync(s =>
        {
            // A caller-chosen ID that belongs to another tenant is rejected, just as for topics.
            if (input.Id is Guid requestedId && requestedId != Guid.Empty &&
                s.Campaigns.Any(c => c.Id == requestedId && c.TenantId != tenantId))
            {
                errCode = "CAMPAIGN_ID_CONFLICT";
                errMsg = "Campaign ID is already in use.";
                return s;
            }

            // Unlike topics, campaigns are matched by ID only, so an upsert without an ID always
            // creates a new draft.
            var existing = (input.Id is Guid eid && eid != Guid.Empty)
                ? s.Campaigns.FirstOrDefault(c => c.TenantId == tenantId && c.Id == eid)
                : null;
            // Campaigns in "sending" or "sent" status are frozen, and any other status can still
            // be edited.
            if (existing is not null && existing.Status is "sending" or "sent")
            {
                errCode = "CAMPAIGN_LOCKED";
                errMsg = $"Campaign is already '{existing.Status}' and cannot be edited.";
                return s;
            }

            var now = DateTimeOffset.UtcNow;
            if (existing is null)
            {
                // A new campaign starts as "draft". Its BatchId is "cmp_" followed by the ID's 32
                // hex digits in "N" format.
                var cid = (input.Id is Guid iid && iid != Guid.Empty) ? iid : Guid.CreateVersion7();
                existing = new EspBroadcastCampaign
                {
                    Id = cid,
                    TenantId = tenantId,
                    BatchId = $"cmp_{cid:N}",
                    Status = "draft",
                    CreatedAtUtc = now
                };
                s.Campaigns.Add(existing);
            }

            // Every field is overwritten from the input, so optional fields omitted on an update
            // are cleared rather than kept.
            existing.Name = cleanName;
            existing.AudienceId = audience.Id;
            existing.RequiredTags = NormalizeTagList(input.RequiredTags);
            existing.ExcludedTags = NormalizeTagList(input.ExcludedTags);
            // Attribute filters are copied into a case-insensitive dictionary; a missing or empty
            // input stores an empty one.
            existing.AttributeFilters = input.AttributeFilters is { Count: > 0 }
                ? new Dictionary<string, string>(input.AttributeFilters, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            existing.TopicSlug = topicSlug;
            existing.FromAddress = senderAddr;
            existing.FromName = TruncateOrNull(input.FromName, 100);
            existing.ReplyTo = (input.ReplyTo ?? Array.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .ToList();
            existing.Subject = (input.Subject ?? string.Empty).Trim();
            existing.TemplateId = input.TemplateId is { } tidGuid && tidGuid != Guid.Empty ? tidGuid : null;
            existing.TemplateSlug = string.IsNullOrWhiteSpace(input.TemplateSlug) ? null : input.TemplateSlug.Trim().ToLowerInvariant();
            existing.HtmlBody = input.HtmlBody;
            existing.TextBody = input.TextBody;
            // A blank stream defaults to "broadcast"; otherwise the stream is trimmed and
            // lowercased.
            existing.StreamSlug = string.IsNullOrWhiteSpace(input.StreamSlug) ? "broadcast" : input.StreamSlug.Trim().ToLowerInvariant();
            existing.TrackOpens = input.TrackOpens;
            // A null click-tracking mode stays null; otherwise it is normalized by the tracking
            // service's shared helper.
            existing.TrackClicks = input.TrackClicks is null
                ? null
                : Evribex.Server.Services.EmailTrackingAndDomainsService.NormalizeTrackClicksMode(input.TrackClicks);
            // The schedule is converted to UTC, and null leaves it unscheduled.
            existing.ScheduledAtUtc = input.ScheduledAtUtc?.ToUniversalTime();
            existing.UpdatedAtUtc = now;
            saved = existing;
            return s;
        }, ct).ConfigureAwait(false);

        // Any error code takes precedence, and the campaign is then reported as null.
        return errCode is not null ? (null, errCode, errMsg) : (saved, null, null);
    }
}
