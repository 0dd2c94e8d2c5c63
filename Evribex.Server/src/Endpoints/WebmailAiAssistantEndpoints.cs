/*
 * Exposes the webmail AI assistant over HTTP. The mail endpoints authenticate the caller and work
 * out which stored messages that caller may read. They load and decode those messages into
 * AiMailInput records and hand them to WebmailAiAssistantService to summarise them, draft a reply
 * or turn a free-text query into a structured search plan. The search endpoint runs that plan
 * against ISearchEngine and re-checks every hit against the store, ownership, folder scope and
 * sharing permissions, then scans folders directly when no hit survives. The admin endpoints read
 * and write the assistant policy and per-domain or per-account overrides, and filter keys by
 * tenant for admins who are not server admins. Service failures arrive as WebmailAiException and
 * become JSON responses carrying the exception's own code and status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using MimeKit;

namespace Evribex.Server.Endpoints;

/// <summary>
/// WEBMAIL_AI_ASSISTANT_SPEC — Summarize, Draft Studio and Natural-language search under
/// <c>/api/mail/ai-assistant/*</c> plus tenant-scoped admin policy endpoints at
/// <c>/api/admin/ai-assistant/*</c>.
/// </summary>
public static class WebmailAiAssistantEndpoints
{
    /// <summary>
    /// Upper bound on the messages fed to one summary. The multi-select path stops after this many
    /// distinct ids, and the conversation paths keep only the last this many entries of the thread.
    /// </summary>
    private const int MaxSummarizeMessages = 25;

    /// <summary>
    /// Registration entry point. It mounts the user-facing group and the admin group on the same
    /// builder, and each handler gets its services through parameter injection per request.
    /// </summary>
    public static void MapWebmailAiAssistantEndpoints(this IEndpointRouteBuilder app)
    {
        MapMailEndpoints(app);
        MapAdminEndpoints(app);
    }

    private static void MapMailEndpoints(IEndpointRouteBuilder app)
    {
        // Every route in this group first resolves the authenticated principal, and a null
        // principal ends the request with 401 before any store or AI work.
        var mail = app.MapGroup("/api/mail/ai-assistant");

        mail.MapGet("/status", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (pr, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pr is null)
            {
                return Results.Unauthorized();
            }

            // Quota and feature flags are computed per user, so the client can hide summarize,
            // draft or search one at a time. blockedReason is passed through as the service
            // reports it.
            var status = ai.GetUserStatus(pr);
            return Results.Ok(new
            {
                enabled = status.Enabled,
                isLocal = status.IsLocal,
                providerLabel = status.ProviderLabel,
                providerMode = status.ProviderMode,
                remainingQuotaToday = status.RemainingQuotaToday,
                dailyQuota = status.DailyQuota,
                usedToday = status.UsedToday,
                zeroRetentionBanner = status.ZeroRetentionBanner,
                privacyNoticeText = status.PrivacyNoticeText,
                features = new
                {
                    summarize = status.AllowSummarize,
                    draft = status.AllowDraft,
                    search = status.AllowSearch
                },
                blockedReason = status.BlockedReason
            });
        });

        mail.MapPost("/summarize", async (
            AiSummarizeRequestDto req,
            HttpContext http,
            IMailStore store,
            IBlobStore blobs,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            ConversationThreadingService threading,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (pr, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pr is null)
            {
                return Results.Unauthorized();
            }

            // Resolve the message set. MessageIds (multi-select) wins over a single MessageId
            // (expanded to its conversation when ConversationId is set), which wins over a bare ConversationId.
            var inputs = new List<AiMailInput>();
            // Ids are de-duplicated before the cap, so the same id sent 30 times loads once. The
            // cap counts requested ids, not ids that turn out to be readable, so skipped ones are
            // not replaced.
            if (req.MessageIds is { Length: > 0 })
            {
                var metas = new List<MailMessageMeta>();
                foreach (var id in req.MessageIds.Distinct().Take(MaxSummarizeMessages))
                {
                    var m = await store.GetMessageByIdAsync(id, ct);
                    // Missing or soft-deleted messages are skipped quietly here, unlike the
                    // single-anchor path, which answers 404.
                    if (m is null || m.DeletedAtUtc is not null)
                    {
                        continue;
                    }
                    // One message the caller may not read ends the whole request with the guard's
                    // result, and the remaining messages are not summarised.
                    if (await MailboxAccessGuard.DenyAsync(sharing, store, pr, m.PrincipalId, m.MailboxId, SharePermissions.Read, ct) is { } denied)
                    {
                        return denied;
                    }

                    metas.Add(m);
                }
                // Oldest first, so the model sees the selection in chronological order whatever
                // order the ids were sent in. Messages whose blob cannot be opened drop out.
                foreach (var m in metas.OrderBy(m => m.InternalDateUtc))
                {
                    var input = await LoadMailInputAsync(http, pr, m, blobs, ct);
                    if (input is not null)
                    {
                        inputs.Add(input);
                    }
                }
            }
            else if (req.MessageId is { } anchorId)
            {
                // Unlike multi-select, a missing or deleted anchor is a hard 404.
                var meta = await store.GetMessageByIdAsync(anchorId, ct);
                if (meta is null || meta.DeletedAtUtc is not null)
                {
                    return Results.NotFound();
                }
                if (await MailboxAccessGuard.DenyAsync(sharing, store, pr, meta.PrincipalId, meta.MailboxId, SharePermissions.Read, ct) is { } denied)
                {
                    return denied;
                }

                var conv = new List<MailMessageMeta> { meta };
                // The ConversationId value is not read in this branch. Any non-blank value only
                // switches on expansion of the anchor into its thread, which can pull in the
                // paired Sent or Inbox folder.
                if (!string.IsNullOrWhiteSpace(req.ConversationId))
                {
                    conv = await LoadConversationMetasForAnchorAsync(pr, meta, store, sharing, threading, ct);
                }

                // TakeLast keeps the tail in the order the threading service returned it, so a
                // 40-message thread contributes its last 25 entries.
                foreach (var m in conv.TakeLast(MaxSummarizeMessages))
                {
                    var input = await LoadMailInputAsync(http, pr, m, blobs, ct);
                    if (input is not null)
                    {
                        inputs.Add(input);
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(req.ConversationId))
            {
                // With no anchor, only the caller's own Inbox, Sent and Archive folders are
                // threaded, so no sharing check is made. An unknown id gives an empty list and the
                // 400 below.
                var conv = await FindOwnConversationMetasAsync(pr, req.ConversationId.Trim(), store, threading, ct);
                foreach (var m in conv.TakeLast(MaxSummarizeMessages))
                {
                    var input = await LoadMailInputAsync(http, pr, m, blobs, ct);
                    if (input is not null)
                    {
                        inputs.Add(input);
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(req.Subject) || !string.IsNullOrWhiteSpace(req.Body))
            {
                // Ad-hoc text from the client is summarised as if it were addressed to the caller
                // and sent now. This path never touches the store.
                inputs.Add(new AiMailInput(
                    From: req.From ?? string.Empty,
                    To: pr.Name,
                    Subject: req.Subject ?? string.Empty,
                    SentAtUtc: DateTimeOffset.UtcNow,
                    Body: req.Body ?? string.Empty));
            }

            // Reached when no branch produced input, including when every selected message was
            // skipped or had no openable blob.
            if (inputs.Count == 0)
            {
                return Results.BadRequest(new { code = "NO_MESSAGES", message = "No readable messages found to summarize." });
            }

            try
            {
                var lang = ResolveLanguage(http, req.Language);
                var result = await ai.SummarizeThreadAsync(pr, inputs, lang, ct);
                // Status is read after the AI call completes, so the returned quota reflects the
                // service state after this request.
                var status = ai.GetUserStatus(pr);
                return Results.Ok(new
                {
                    summary = result.Summary,
                    keyPoints = result.KeyPoints,
                    actionItems = result.ActionItems,
                    sentiment = result.Sentiment,
                    providerLabel = result.ProviderLabel,
                    isLocal = result.IsLocal,
                    usedFallback = result.UsedFallback,
                    latencyMs = result.LatencyMs,
                    messageCount = inputs.Count,
                    remainingQuotaToday = status.RemainingQuotaToday
                });
            }
            catch (WebmailAiException ex)
            {
                return MapAiError(ex);
            }
        });

        mail.MapPost("/draft", async (
            AiDraftRequestDto req,
            HttpContext http,
            IMailStore store,
            IBlobStore blobs,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (pr, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pr is null)
            {
                return Results.Unauthorized();
            }

            // Context mail is optional. Without MessageId the draft is built only from the
            // instruction and the existing subject and text.
            AiMailInput? contextMail = null;
            if (req.MessageId is { } anchorId)
            {
                var meta = await store.GetMessageByIdAsync(anchorId, ct);
                if (meta is null || meta.DeletedAtUtc is not null)
                {
                    return Results.NotFound();
                }
                if (await MailboxAccessGuard.DenyAsync(sharing, store, pr, meta.PrincipalId, meta.MailboxId, SharePermissions.Read, ct) is { } denied)
                {
                    return denied;
                }

                // This can still be null when the blob is missing, and then the default mode below
                // falls back to compose.
                contextMail = await LoadMailInputAsync(http, pr, meta, blobs, ct);
            }

            try
            {
                var lang = ResolveLanguage(http, req.TargetLanguage);
                // Defaults: Mode is reply when context mail loaded and compose otherwise, and Tone
                // is formal. Instruction, subject and existing text pass through unchanged and may
                // be null.
                var draftReq = new AiDraftRequest(
                    Mode: req.Mode ?? (contextMail is null ? "compose" : "reply"),
                    Tone: req.Tone ?? "formal",
                    Instruction: req.Instruction,
                    TargetLanguage: lang,
                    ExistingSubject: req.ExistingSubject,
                    ExistingText: req.ExistingText,
                    ContextMail: contextMail,
                    SenderName: pr.DisplayName);
                var result = await ai.DraftReplyAsync(pr, draftReq, ct);
                var status = ai.GetUserStatus(pr);
                return Results.Ok(new
                {
                    subject = result.Subject,
                    bodyText = result.BodyText,
                    mode = result.Mode,
                    tone = result.Tone,
                    targetLanguage = result.TargetLanguage,
                    providerLabel = result.ProviderLabel,
                    isLocal = result.IsLocal,
                    latencyMs = result.LatencyMs,
                    remainingQuotaToday = status.RemainingQuotaToday
                });
            }
            catch (WebmailAiException ex)
            {
                return MapAiError(ex);
            }
        });

        mail.MapPost("/search", async (
            AiSearchRequestDto req,
            HttpContext http,
            IMailStore store,
            Evribex.Core.Abstractions.IMapiStore mapi,
            ISearchEngine search,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (pr, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pr is null)
            {
                return Results.Unauthorized();
            }

            // A blank query is rejected before any scope lookup or AI call.
            if (string.IsNullOrWhiteSpace(req.Query))
            {
                return Results.BadRequest(new { code = "EMPTY_QUERY", message = "Search query is required." });
            }

            // searchOwner decides whose mail the index is queried for. It starts as the caller and
            // changes only through an explicit mailbox of another principal or an explicit
            // OwnerId.
            var searchOwner = pr.Id;
            if (req.MailboxId is { } scopeMailboxId)
            {
                var scopeBox = await store.GetMailboxByIdAsync(scopeMailboxId, ct);
                // An unknown mailbox, or one the caller owns, leaves the owner unchanged. The id
                // still narrows the results later through mailboxScope.
                if (scopeBox is not null && scopeBox.PrincipalId != pr.Id)
                {
                    if (await MailboxAccessGuard.DenyAsync(sharing, store, pr, scopeBox.PrincipalId, scopeBox.Id, SharePermissions.Read, ct) is { } denied)
                    {
                        return denied;
                    }

                    searchOwner = scopeBox.PrincipalId;
                }
            }
            else if (req.OwnerId is { } oid && oid != pr.Id)
            {
                var owner = await store.GetPrincipalByIdAsync(oid, ct);
                if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != pr.TenantId)
                {
                    return Results.NotFound();
                }

                searchOwner = oid;
            }

            AiSearchPlan plan;
            try
            {
                var lang = ResolveLanguage(http, req.Language);
                // The plan's fields drive both the index query and the post-filters below, and any
                // provider error ends the request through MapAiError.
                plan = await ai.TranslateSearchQueryAsync(pr, req.Query, lang, ct);
            }
            catch (WebmailAiException ex)
            {
                return MapAiError(ex);
            }

            var ownerFolders = await store.ListMailboxesAsync(searchOwner, ct);
            // Mailbox ids in this set are excluded both from index hits and from the fallback
            // scan.
            var outlookSync = await OutlookSyncFolders.MailboxIdsAsync(mapi, searchOwner, ownerFolders, ct);

            var mailboxScope = req.MailboxId;

            // All fields are optional AND-combined - leave search scope wide as default.
            if (mailboxScope is null && !string.IsNullOrWhiteSpace(plan.FolderHint))
            {
                // Only these six hint values map to a folder, and any other text leaves the scope
                // wide. The hint is ignored entirely when the client already pinned a mailbox.
                var targetUse = plan.FolderHint switch
                {
                    "inbox" => SpecialUseFolder.Inbox,
                    "sent" => SpecialUseFolder.Sent,
                    "drafts" => SpecialUseFolder.Drafts,
                    "archive" => SpecialUseFolder.Archive,
                    "trash" => SpecialUseFolder.Trash,
                    "junk" => SpecialUseFolder.Junk,
                    _ => (SpecialUseFolder?)null
                };
                if (targetUse is { } useFlag)
                {
                    var folder = ownerFolders.FirstOrDefault(f => f.SpecialUse == useFlag);
                    // For another owner's folder the hint applies only if the caller holds Read on
                    // it. Otherwise the search stays across all folders and per-folder checks
                    // filter the hits.
                    if (folder is not null
                        && (searchOwner == pr.Id
                            || await sharing.HasPermissionAsync(pr, searchOwner,
                                ShareResourceKind.Mailbox, folder.Id.ToString("D"),
                                SharePermissions.Read, ct)))
                    {
                        mailboxScope = folder.Id;
                    }
                }
            }

            // Example: a null Limit gives 60, 0 gives 1 and 500 gives 200.
            var maxResults = Math.Clamp(req.Limit ?? 60, 1, 200);
            string? queryText = plan.Keywords.Count > 0 ? string.Join(' ', plan.Keywords) : null;

            // The index is asked for more hits than needed because they are filtered afterwards.
            // With no attachment filter it requests max(2×limit, 100), so a limit of 60 asks for
            // 120. With an attachment filter, which this query cannot express, it asks for 400.
            var hits = await search.SearchAsync(new SearchQuery(
                PrincipalId: searchOwner,
                MailboxId: mailboxScope,
                Text: queryText,
                From: plan.FromHint,
                Subject: plan.SubjectHint,
                SinceUtc: plan.DateFromUtc?.ToUniversalTime(),
                BeforeUtc: plan.DateToUtc?.ToUniversalTime(),
                Limit: plan.HasAttachment is null ? Math.Max(maxResults * 2, 100) : 400,
                Offset: 0), ct);

            // Per-request cache of sharing decisions keyed by mailbox id. It stays null for the
            // caller's own mail because CanReadMailboxAsync returns true before looking at it.
            var readable = searchOwner == pr.Id ? null : new Dictionary<Guid, bool>();
            var matches = new List<object>();
            var seenIds = new HashSet<Guid>();
            foreach (var hit in hits)
            {
                // When the index returns a message more than once, only the first hit is used,
                // with its score and snippet.
                if (!seenIds.Add(hit.MessageId))
                {
                    continue;
                }
                var meta = await store.GetMessageByIdAsync(hit.MessageId, ct);
                // Each hit is re-read from the store, so soft-deleted messages and messages of
                // another principal never reach the response.
                if (meta is null || meta.DeletedAtUtc is not null || meta.PrincipalId != searchOwner)
                {
                    continue;
                }
                // A pinned scope, whether explicit or derived from the folder hint, drops hits
                // from other folders regardless of what the index returned.
                if (mailboxScope is { } scope && meta.MailboxId != scope)
                {
                    continue;
                }
                if (outlookSync.Contains(meta.MailboxId))
                {
                    continue;
                }
                if (!await CanReadMailboxAsync(pr, searchOwner, meta.MailboxId, sharing, readable, ct))
                {
                    continue;
                }

                // Attachment presence is enforced only here, and the date bounds are rechecked
                // against the store's internal date.
                if (plan.HasAttachment is { } hasAtt && meta.HasAttachments != hasAtt)
                {
                    continue;
                }
                if (plan.DateFromUtc is { } from && meta.InternalDateUtc < from)
                {
                    continue;
                }
                if (plan.DateToUtc is { } to && meta.InternalDateUtc > to)
                {
                    continue;
                }

                matches.Add(MapSearchHit(meta, hit.Score, hit.Snippet));
                // Stops as soon as the clamped limit is reached, so later hits are never loaded
                // from the store.
                if (matches.Count >= maxResults)
                {
                    break;
                }
            }

            // Fallback: nothing survived the search-index + filter pipeline — scan folder
            // messages directly against the plan's structured hints and plain keywords.
            if (matches.Count == 0)
            {
                // With a pinned mailbox only that folder is scanned, and a pinned id not among the
                // owner's folders gives an empty scan. Otherwise the scan covers all of the
                // owner's folders except synced ones, Trash and Junk.
                var folders = mailboxScope is { } pinned
                    ? ownerFolders.Where(f => f.Id == pinned).ToList()
                    : ownerFolders.Where(f => !outlookSync.Contains(f.Id)
                        && f.SpecialUse != SpecialUseFolder.Trash
                        && f.SpecialUse != SpecialUseFolder.Junk).ToList();

                var fallbackMetas = new List<MailMessageMeta>();
                foreach (var folder in folders)
                {
                    // Uses the same cache as the index pass, so each folder's permission is looked
                    // up at most once per request.
                    if (!await CanReadMailboxAsync(pr, searchOwner, folder.Id, sharing, readable, ct))
                    {
                        continue;
                    }
                    var folderMeta = await store.ListMessagesInMailboxAsync(folder.Id, false, ct);
                    foreach (var m in folderMeta)
                    {
                        if (MatchesPlanMetadata(m, plan))
                        {
                            fallbackMetas.Add(m);
                        }
                    }
                }

                // Newest first, cut to the limit. seenIds still holds every index hit, so a
                // message already examined and rejected in the index pass is not added here.
                // Fallback results get a fixed score of 1.0 and no snippet.
                foreach (var m in fallbackMetas.OrderByDescending(m => m.InternalDateUtc).Take(maxResults))
                {
                    if (seenIds.Add(m.Id))
                    {
                        matches.Add(MapSearchHit(m, 1.0, null));
                    }
                }
            }

            var status = ai.GetUserStatus(pr);
            // interpretation echoes the plan so the client can show how the query was understood.
            // totalMatchedScanned equals the number of returned results.
            return Results.Ok(new
            {
                interpretation = new
                {
                    keywords = plan.Keywords,
                    fromAddress = plan.FromHint,
                    subject = plan.SubjectHint,
                    dateFrom = plan.DateFromUtc,
                    dateTo = plan.DateToUtc,
                    hasAttachment = plan.HasAttachment,
                    folder = plan.FolderHint,
                    explanation = plan.Explanation,
                    usedHeuristicFallback = plan.UsedHeuristicFallback,
                    providerLabel = plan.ProviderLabel,
                    isLocal = plan.IsLocal,
                    latencyMs = plan.LatencyMs
                },
                results = matches,
                totalMatchedScanned = matches.Count,
                remainingQuotaToday = status.RemainingQuotaToday
            });
        });
    }

    private static void MapAdminEndpoints(IEndpointRouteBuilder app)
    {
        // Each admin route first calls RequireAdminAsync with ServerAdmin as the required role,
        // and returns the guard's result when it denies or yields no actor.
        var admin = app.MapGroup("/api/admin/ai-assistant");

        admin.MapGet("/policy", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            var policy = ai.GetPolicy();
            // The effective view is resolved for the calling admin as a principal and returned
            // next to the raw stored policy.
            var effective = ai.ResolveEffectivePolicy(actor);
            return Results.Ok(new
            {
                policy,
                canEdit = actor.Role == AdminRole.ServerAdmin,
                effective = new
                {
                    providerLabel = effective.ProviderLabel,
                    isLocal = effective.IsLocal,
                    blockedReason = effective.BlockedReason,
                    zeroRetentionBanner = ai.GetServerAiSummary()
                }
            });
        });

        admin.MapPut("/policy", async (
            WebmailAiPolicyUpdateDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            try
            {
                // Rejections from the service surface as WebmailAiException and keep their own
                // status. The effective view is recomputed only after a successful update.
                var updated = await ai.UpdatePolicyAsync(req, ct);
                var effective = ai.ResolveEffectivePolicy(actor);
                return Results.Ok(new
                {
                    ok = true,
                    policy = updated,
                    effective = new
                    {
                        providerLabel = effective.ProviderLabel,
                        isLocal = effective.IsLocal,
                        blockedReason = effective.BlockedReason,
                        zeroRetentionBanner = ai.GetServerAiSummary()
                    }
                });
            }
            catch (WebmailAiException ex)
            {
                return MapAiError(ex);
            }
        });

        admin.MapGet("/overrides", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            // The raw maps hold every override. Each key is checked again, so admins who are not
            // server admins see only domains and accounts of their own tenant.
            var (domainsRaw, accountsRaw) = ai.GetOverrides();

            var domains = new Dictionary<string, WebmailAiOverrideDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in domainsRaw)
            {
                // One store lookup per key for tenant admins. A key whose domain or principal no
                // longer resolves is dropped for them, while server admins keep it.
                var keep = await InTenantAsync(actor, "domain", kv.Key, store, ct);
                if (keep)
                {
                    domains[kv.Key] = kv.Value;
                }
            }

            var accounts = new Dictionary<string, WebmailAiOverrideDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in accountsRaw)
            {
                var keep = await InTenantAsync(actor, "account", kv.Key, store, ct);
                if (keep)
                {
                    accounts[kv.Key] = kv.Value;
                }
            }

            return Results.Ok(new { domains, accounts, canEdit = actor.Role == AdminRole.ServerAdmin });
        });

        admin.MapPut("/overrides", async (
            AiOverrideUpsertDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            // Body form of the upsert, with scope, key and override all taken from the JSON
            // payload.
            return await UpsertOverrideCoreAsync(actor, req.Scope, req.Key, req.Override, store, ai, ct);
        });

        admin.MapPut("/overrides/{scope}/{key}", async (
            string scope,
            string key,
            WebmailAiOverrideDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            // Path form: the key is unescaped, so percent-encoded characters such as %40 in an
            // account key are decoded before normalisation.
            return await UpsertOverrideCoreAsync(actor, scope, Uri.UnescapeDataString(key), req, store, ai, ct);
        });

        admin.MapDelete("/overrides", async (
            string scope,
            string key,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            // Query-string form of delete. The key is passed on as bound, without the extra
            // unescape that the path form applies.
            return await DeleteOverrideCoreAsync(actor, scope, key, store, ai, ct);
        });

        admin.MapDelete("/overrides/{scope}/{key}", async (
            string scope,
            string key,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            return await DeleteOverrideCoreAsync(actor, scope, Uri.UnescapeDataString(key), store, ai, ct);
        });

        admin.MapPost("/test", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            WebmailAiPolicyUpdateDto? candidate = null;
            // The body is optional. A non-JSON request, or one with Content-Length 0, passes null
            // so the service tests the stored policy, while a body of unknown length is still
            // parsed.
            if (http.Request.HasJsonContentType()
                && (http.Request.ContentLength is null || http.Request.ContentLength > 0))
            {
                try
                {
                    candidate = await System.Text.Json.JsonSerializer.DeserializeAsync<WebmailAiPolicyUpdateDto>(
                        http.Request.Body, JsonOpts, ct);
                }
                catch (System.Text.Json.JsonException)
                {
                    return Results.BadRequest(new { code = "INVALID_JSON", message = "Invalid JSON payload." });
                }
            }

            // Whatever the service reports is returned with status 200.
            var result = await ai.TestConnectionAsync(candidate, ct);
            return Results.Ok(result);
        });

        admin.MapGet("/stats", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailAiAssistantService ai,
            CancellationToken ct) =>
        {
            var (actor, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || actor is null)
            {
                return denied;
            }

            Func<string, bool>? predicate = null;
            // Server admins get unfiltered stats. Others get a predicate that keeps only entries
            // whose email domain is one of their tenant's domains, compared case-insensitively.
            if (!AdminRoles.IsServerAdmin(actor))
            {
                var tenantDomains = await store.ListDomainsAsync(actor.TenantId, ct);
                var nameSet = tenantDomains.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                predicate = email => nameSet.Contains(AdminRoles.DomainOf(email));
            }

            return Results.Ok(ai.GetStats(predicate));
        });
    }

    /// <summary>
    /// Shared by both PUT forms. Scope and key are trimmed and lowercased, so ' Domain ' becomes
    /// 'domain' and a mixed-case key is stored in lower case. The key must exist in the store
    /// before the tenant check runs.
    /// </summary>
    private static async Task<IResult> UpsertOverrideCoreAsync(
        Principal actor,
        string? scope,
        string? key,
        WebmailAiOverrideDto? req,
        IMailStore store,
        WebmailAiAssistantService ai,
        CancellationToken ct)
    {
        var sc = (scope ?? string.Empty).Trim().ToLowerInvariant();
        var k = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (sc != "domain" && sc != "account")
        {
            return Results.BadRequest(new { code = "INVALID_SCOPE", message = "Scope must be 'domain' or 'account'." });
        }

        if (sc == "domain")
        {
            // The existence check applies to every caller, server admins included, so no override
            // can be stored for an unknown domain or mailbox. That case is a 400, not a 404.
            var dom = await store.GetDomainByNameAsync(k, ct);
            if (dom is null)
            {
                return Results.BadRequest(new { code = "UNKNOWN_KEY", message = $"Domain {k} not found." });
            }
        }
        else
        {
            var pr = await store.GetPrincipalByAddressAsync(k, ct);
            if (pr is null)
            {
                return Results.BadRequest(new { code = "UNKNOWN_KEY", message = $"Mailbox {k} not found." });
            }
        }

        // Tenant admins may only touch keys inside their own tenant, and a key outside it yields
        // 403.
        var inTenant = await InTenantAsync(actor, sc, k, store, ct);
        if (!inTenant)
        {
            return Results.Json(new { code = "FORBIDDEN", message = "Target is outside your tenant." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        try
        {
            // The normalised scope and key are what the service stores, and a null override from
            // the request is passed through unchanged.
            await ai.SetOverrideAsync(sc, k, req, ct);
            return Results.Ok(new { ok = true, scope = sc, key = k });
        }
        catch (WebmailAiException ex)
        {
            return MapAiError(ex);
        }
    }

    /// <summary>
    /// Deletion is sent to the service as a null override. There is no existence check here, so a
    /// server admin can clear any key, while for a tenant admin an unknown key fails the tenant
    /// check and returns 403.
    /// </summary>
    private static async Task<IResult> DeleteOverrideCoreAsync(
        Principal actor,
        string? scope,
        string? key,
        IMailStore store,
        WebmailAiAssistantService ai,
        CancellationToken ct)
    {
        var sc = (scope ?? string.Empty).Trim().ToLowerInvariant();
        var k = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (sc != "domain" && sc != "account")
        {
            return Results.BadRequest(new { code = "INVALID_SCOPE", message = "Scope must be 'domain' or 'account'." });
        }

        var inTenant = await InTenantAsync(actor, sc, k, store, ct);
        if (!inTenant)
        {
            return Results.Json(new { code = "FORBIDDEN", message = "Target is outside your tenant." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        await ai.SetOverrideAsync(sc, k, null, ct);
        return Results.Ok(new { ok = true, scope = sc, key = k });
    }

    /// <summary>
    /// Server admins pass for every scope and key without any lookup. For others the key must
    /// resolve in the store and carry the admin's TenantId, and any scope other than domain is
    /// looked up as an account address.
    /// </summary>
    private static async Task<bool> InTenantAsync(Principal admin, string scope, string key, IMailStore store, CancellationToken ct)
    {
        if (AdminRoles.IsServerAdmin(admin))
        {
            return true;
        }

        if (scope == "domain")
        {
            var dom = await store.GetDomainByNameAsync(key, ct);
            return dom is not null && dom.TenantId == admin.TenantId;
        }

        var pr = await store.GetPrincipalByAddressAsync(key, ct);
        return pr is not null && pr.TenantId == admin.TenantId;
    }

    /// <summary>
    /// Reads the message blob, parses it as MIME and builds the AI input. It returns null only when
    /// the blob cannot be opened, and callers then leave the message out.
    /// </summary>
    private static async Task<AiMailInput?> LoadMailInputAsync(
        HttpContext http,
        Principal actor,
        MailMessageMeta meta,
        IBlobStore blobs,
        CancellationToken ct)
    {
        await using var blob = await blobs.OpenReadAsync(meta.BlobSha256Hex, ct);
        if (blob is null)
        {
            return null;
        }

        // The blob is copied into memory first so MimeKit parses a seekable stream, which means
        // the whole message is held in memory while it is read.
        await using var buf = new MemoryStream();
        await blob.CopyToAsync(buf, ct);
        buf.Position = 0;
        var mime = await MimeMessage.LoadAsync(buf, ct);
#pragma warning disable CA1031 // Robustness—continue with encrypted placeholder
        try
        {
            // Any failure in this hook other than cancellation is swallowed, so the message
            // continues as parsed instead of failing the whole summary or draft.
            await Evribex.Server.Services.Crypto.MailCryptoReadHook.UnwrapAsync(http, actor, meta, mime, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
#pragma warning restore CA1031

        // Attachment names come from Content-Disposition and otherwise from the Content-Type name.
        // Parts with no name are skipped, and at most 15 names are kept.
        var attachments = mime.Attachments
            .Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name ?? string.Empty)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Take(15)
            .ToArray();

        // Stored metadata takes priority over MIME headers for sender, recipients and subject, and
        // the headers are used only when a metadata field is null. The date always comes from the
        // store's internal date.
        return new AiMailInput(
            From: meta.FromAddress ?? mime.From?.ToString() ?? string.Empty,
            To: meta.ToAddresses ?? mime.To?.ToString() ?? string.Empty,
            Subject: meta.Subject ?? mime.Subject ?? string.Empty,
            SentAtUtc: meta.InternalDateUtc,
            Body: mime.TextBody ?? string.Empty,
            HtmlBody: mime.HtmlBody,
            Attachments: attachments);
    }

    /// <summary>
    /// Threads the anchor's folder together with one companion folder of the same owner and returns
    /// the group that contains the anchor. It falls back to the anchor alone when the folder or a
    /// matching group is not found.
    /// </summary>
    private static async Task<List<MailMessageMeta>> LoadConversationMetasForAnchorAsync(
        Principal actor,
        MailMessageMeta anchor,
        IMailStore store,
        SharingService sharing,
        ConversationThreadingService threading,
        CancellationToken ct)
    {
        var mb = await store.GetMailboxByIdAsync(anchor.MailboxId, ct);
        if (mb is null)
        {
            return new List<MailMessageMeta> { anchor };
        }

        var folderMetas = await store.ListMessagesInMailboxAsync(mb.Id, false, ct);
        var all = new List<MailMessageMeta>(folderMetas);

        // Pairs folders so originals and replies meet. Inbox pulls in Sent, Sent pulls in Inbox,
        // Drafts, Trash and Junk pull in nothing, and any other folder, such as Archive or a
        // custom one, pulls in Sent.
        var otherUse = mb.SpecialUse switch
        {
            SpecialUseFolder.Inbox => SpecialUseFolder.Sent,
            SpecialUseFolder.Sent => SpecialUseFolder.Inbox,
            SpecialUseFolder.Drafts => (SpecialUseFolder?)null,
            SpecialUseFolder.Trash => null,
            SpecialUseFolder.Junk => null,
            _ => SpecialUseFolder.Sent
        };

        if (otherUse is { } use)
        {
            var allBoxes = await store.ListMailboxesAsync(mb.PrincipalId, ct);
            var companion = allBoxes.FirstOrDefault(f => f.SpecialUse == use && f.Id != mb.Id);
            // The companion folder gets its own read check, because access to the anchor's folder
            // does not imply access to the paired one.
            if (companion is not null
                && (await MailboxAccessGuard.DenyAsync(sharing, store, actor, companion.PrincipalId, companion.Id, SharePermissions.Read, ct)) is null)
            {
                var otherMetas = await store.ListMessagesInMailboxAsync(companion.Id, false, ct);
                // Messages carrying the Deleted flag are filtered out of the companion folder
                // only.
                all.AddRange(otherMetas.Where(m => (m.Flags & MessageFlags.Deleted) == 0));
            }
        }

        // Makes sure the anchor takes part in threading even if the folder listing did not return
        // it, so the group lookup below can find it.
        if (!all.Any(m => m.Id == anchor.Id))
        {
            all.Add(anchor);
        }

        // Example: an anchor in Inbox with two replies in Sent sends three messages to threading,
        // and the group holding the anchor id is returned in the service's order.
        var groups = await threading.BuildAsync(all, ct);
        var group = groups.FirstOrDefault(g => g.Messages.Any(m => m.Id == anchor.Id));
        return group is null ? new List<MailMessageMeta> { anchor } : group.Messages.ToList();
    }

    /// <summary>
    /// Matches the threading service's conversation id, ignoring case, across the caller's own
    /// Inbox, Sent and Archive. It returns an empty list when nothing matches or those folders are
    /// empty.
    /// </summary>
    private static async Task<List<MailMessageMeta>> FindOwnConversationMetasAsync(
        Principal actor,
        string conversationId,
        IMailStore store,
        ConversationThreadingService threading,
        CancellationToken ct)
    {
        var folders = await store.ListMailboxesAsync(actor.Id, ct);
        var all = new List<MailMessageMeta>();
        foreach (var f in folders.Where(x => x.SpecialUse is SpecialUseFolder.Inbox or SpecialUseFolder.Sent or SpecialUseFolder.Archive))
        {
            all.AddRange(await store.ListMessagesInMailboxAsync(f.Id, false, ct));
        }

        if (all.Count == 0)
        {
            return new List<MailMessageMeta>();
        }

        var groups = await threading.BuildAsync(all, ct);
        var group = groups.FirstOrDefault(g => string.Equals(g.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase));
        return group is null ? new List<MailMessageMeta>() : group.Messages.ToList();
    }

    /// <summary>
    /// The owner can always read their own folders. For anyone else the Read permission is looked
    /// up once per mailbox id, and both allowed and denied outcomes are cached when a cache is
    /// supplied.
    /// </summary>
    private static async Task<bool> CanReadMailboxAsync(
        Principal actor,
        Guid ownerId,
        Guid mailboxId,
        SharingService sharing,
        Dictionary<Guid, bool>? cache,
        CancellationToken ct)
    {
        if (ownerId == actor.Id)
        {
            return true;
        }

        if (cache is not null && cache.TryGetValue(mailboxId, out var cached))
        {
            return cached;
        }

        var allowed = await sharing.HasPermissionAsync(actor, ownerId, ShareResourceKind.Mailbox, mailboxId.ToString("D"), SharePermissions.Read, ct);
        if (cache is not null)
        {
            cache[mailboxId] = allowed;
        }

        return allowed;
    }

    /// <summary>
    /// Fallback matcher that works on stored metadata only, never on bodies. Every criterion that
    /// is set must hold, while keywords pass if any single keyword appears.
    /// </summary>
    private static bool MatchesPlanMetadata(MailMessageMeta meta, AiSearchPlan plan)
    {
        if (meta.DeletedAtUtc is not null)
        {
            return false;
        }
        if (plan.HasAttachment is { } hasAtt && meta.HasAttachments != hasAtt)
        {
            return false;
        }
        if (plan.DateFromUtc is { } from && meta.InternalDateUtc < from)
        {
            return false;
        }
        if (plan.DateToUtc is { } to && meta.InternalDateUtc > to)
        {
            return false;
        }

        // Case-insensitive substring match, so a hint 'billing' matches any sender address that
        // contains that text.
        if (!string.IsNullOrWhiteSpace(plan.FromHint))
        {
            var sender = meta.FromAddress ?? string.Empty;
            if (!sender.Contains(plan.FromHint, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        if (!string.IsNullOrWhiteSpace(plan.SubjectHint))
        {
            var subj = meta.Subject ?? string.Empty;
            if (!subj.Contains(plan.SubjectHint, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        if (plan.Keywords.Count > 0)
        {
            // Example: keywords ['invoice', 'march'] match a subject containing only 'March'. A
            // null field adds an empty segment, and body text is never searched.
            var hay = $"{meta.Subject} {meta.FromAddress} {meta.ToAddresses}";
            var any = plan.Keywords.Any(kw => hay.Contains(kw, StringComparison.OrdinalIgnoreCase));
            if (!any)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Result shape for both search passes. id and messageId carry the same value, and seen and
    /// flagged are read from the flag bits.
    /// </summary>
    private static object MapSearchHit(MailMessageMeta meta, double score, string? snippet) => new
    {
        id = meta.Id,
        messageId = meta.Id,
        mailboxId = meta.MailboxId,
        score,
        snippet,
        from = meta.FromAddress,
        to = meta.ToAddresses,
        subject = meta.Subject,
        date = meta.InternalDateUtc,
        hasAttachments = meta.HasAttachments,
        seen = (meta.Flags & MessageFlags.Seen) != 0,
        flagged = (meta.Flags & MessageFlags.Flagged) != 0
    };

    /// <summary>
    /// Precedence: the explicit request value, then the lang query parameter, then the first
    /// Accept-Language tag. The first two are returned trimmed as given, while the header value is
    /// cut to two lowercase letters.
    /// </summary>
    private static string ResolveLanguage(HttpContext http, string? explicitLang)
    {
        if (!string.IsNullOrWhiteSpace(explicitLang))
        {
            return explicitLang.Trim();
        }

        var queryLang = http.Request.Query["lang"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(queryLang))
        {
            return queryLang.Trim();
        }

        var acceptLang = http.Request.Headers.AcceptLanguage.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(acceptLang))
        {
            // Example: 'fr-CA;q=0.8, en' splits to 'fr-CA;q=0.8', then to 'fr-CA', and returns
            // 'fr'. A tag shorter than two characters, such as '*', falls through to the default.
            var first = acceptLang.Split(',')[0].Split(';')[0].Trim();
            if (first.Length >= 2)
            {
                return first[..2].ToLowerInvariant();
            }
        }

        // Final default comes from UiLanguages.Normalize(null), with "de" when that yields null.
        return UiLanguages.Normalize(null) ?? "de";
    }

    /// <summary>
    /// Service errors keep their own code, message and HTTP status, so callers see exactly what the
    /// service chose.
    /// </summary>
    private static IResult MapAiError(WebmailAiException ex) => Results.Json(
        new { code = ex.Code, message = ex.Message },
        statusCode: ex.StatusCode);

    /// <summary>
    /// Used only by the /test route, which deserialises the body itself. Property names match
    /// regardless of case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
