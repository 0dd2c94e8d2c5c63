/*
 * Decides and carries out retention for one message at a time. ResolveEffectiveRuleForFolder
 * collects candidate rules from three sources: the nearest retention folder tag, the nearest MAPI
 * folder tags and each enabled tenant policy rule. TryMatchPolicyRule and FolderFilterMatches give
 * each rule a specificity rank, and PickWinner chooses one candidate.
 * ResolveEffectiveRuleForMessage then lets item-level MAPI tags compete with that folder result.
 * ExecuteSingleItemAsync re-reads the message, checks holds through CheckProtectionGuardsAsync,
 * and archives, soft-deletes or hard-purges it, and a hard purge may also remove the search entry
 * and the blob.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage.Blobs;

namespace Evribex.Server.Services;

/// <summary>
/// Targeted retention policy engine. Evaluates retention policies for specific users, groups,
/// domains, mailboxes, or folders, archiving, soft-deleting or hard-purging messages (including
/// blobs) when a policy expires.
/// </summary>
public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>
    /// Applies an already resolved rule to one message and reports the result; the two booleans in
    /// each outcome say whether the blob was physically deleted and whether it was kept. Checks run
    /// in a fixed order: archive-mailbox protection, a fresh re-read, an ownership check, the
    /// archive action, the protection guards, and then soft delete or hard purge. Any other action
    /// yields NoOp.
    /// </summary>
    private async Task<SingleItemOutcome> ExecuteSingleItemAsync(
        PrincipalContext pctx, MailMessageMeta meta, RetentionPolicyRule rule,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Messages in an archive mailbox are left untouched by every action here, including moves
        // to the online archive.
        if (pctx.IsArchiveMailbox)
        {
            return new SingleItemOutcome("SkippedArchiveMailbox", "ArchiveMailbox store is protected from retention purge.", false, false);
        }

        // Re-read: the message may have moved or been removed since the sweep scan.
        var current = await _store.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false);
        if (current is null)
        {
            return new SingleItemOutcome("AlreadyRemoved", "Message already removed.", false, false);
        }

        // A message that moved to another principal after the scan falls under a different
        // principal's policies, so this principal's rule is not applied to it.
        if (current.PrincipalId != pctx.Principal.Id)
        {
            return new SingleItemOutcome("SkippedMoved", "Message owner changed before execution.", false, false);
        }

        // The archive branch returns before the guard check, so legal hold and WORM retention do
        // not stop an archive move; only a soft-deleted message or a missing archive service does.
        if (rule.Action == RetentionAction.MoveToOnlineArchive)
        {
            if (current.DeletedAtUtc is not null)
            {
                return new SingleItemOutcome("SkippedSoftDeleted", "Soft-deleted message is not moved to archive.", false, false);
            }
            if (_onlineArchive is null)
            {
                return new SingleItemOutcome("SkippedArchiveUnavailable", "OnlineArchiveService is not configured.", false, false);
            }

            var archiveResult = await _onlineArchive.ArchiveMessageAsync(pctx.Principal, current.Id, ct).ConfigureAwait(false);
            // Success is read from Ok; on failure the outcome reason joins Error and Message as
            // "error: message".
            return archiveResult.Ok
                ? new SingleItemOutcome("Archived", null, false, false)
                : new SingleItemOutcome("SkippedArchiveError", $"{archiveResult.Error}: {archiveResult.Message}", false, false);
        }

        // Legal hold / retention guard (re-check mid-run)
        var guard = await CheckProtectionGuardsAsync(pctx, current, rule, nowUtc, ct).ConfigureAwait(false);
        // Guards are evaluated on the re-read copy, so a hold placed after the scan still blocks
        // the delete. Legal hold is reported separately from WORM retention.
        if (guard.Block == GuardBlockKind.LegalHold)
        {
            return new SingleItemOutcome("BlockedByLegalHold", guard.Reason, false, false);
        }

        if (guard.Block == GuardBlockKind.WormRetention)
        {
            return new SingleItemOutcome("BlockedByWormRetention", guard.Reason, false, false);
        }

        if (rule.Action == RetentionAction.SoftDelete)
        {
            // An already soft-deleted row is reported as such and not deleted again, and no
            // expunge event is published for it.
            if (current.DeletedAtUtc is not null)
            {
                return new SingleItemOutcome("AlreadySoftDeleted", null, false, false);
            }

            await _store.SoftDeleteOrExpungeAsync(current.Id, hardDelete: false, ct).ConfigureAwait(false);
            // The event is published only after the store call has returned, so listeners hear
            // only of deletes that reached the store.
            _bus.Publish(new MessageExpungedEvent(current.PrincipalId, current.MailboxId, current.Uid, current.ModSeq));
            return new SingleItemOutcome("SoftDeleted", null, false, false);
        }

        if (rule.Action == RetentionAction.HardPurge)
        {
            // The store may keep the row under its WORM guard without failing the call, which is
            // why the row is read again below.
            await _store.SoftDeleteOrExpungeAsync(current.Id, hardDelete: true, ct).ConfigureAwait(false);

            // If the database WORM guard retained the row, do not cascade — physical
            // blob deletion would strand a surviving mail row pointing at a missing blob.
            var stillPresent = await _store.GetMessageByIdAsync(current.Id, ct).ConfigureAwait(false);
            // Returning here leaves the search index, the event bus and the blob reference count
            // untouched, so the surviving row still points at an existing blob.
            if (stillPresent is not null)
            {
                return new SingleItemOutcome(
                    "BlockedByWormRetention",
                    "Database WORM guard retained the message row.",
                    false,
                    false);
            }

            // Removal from search is optional and best-effort: a failure is logged and the purge
            // continues, while cancellation still propagates.
            if (_search is not null)
            {
                try
                {
                    await _search.RemoveMessageAsync(current.Id, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Retention hard-purge could not remove message {Id} from search index.", current.Id);
                }
            }

            _bus.Publish(new MessageExpungedEvent(current.PrincipalId, current.MailboxId, current.Uid, current.ModSeq));

            // Blob GC: only when refcount 0 and retention elapsed and no Legal Hold on blob.
            var blobDeleted = false;
            var blobKeptByRef = false;
            // The reference count drops once per purged row, and physical deletion is considered
            // only at zero or below. A blob shared by two messages returns 1 after the first purge
            // and is kept.
            var remaining = await _store.DecrementBlobRefAsync(current.BlobSha256Hex, ct).ConfigureAwait(false);
            if (remaining <= 0)
            {
                BlobDescriptor? desc = null;
                var lookupFailed = false;
                try
                {
                    desc = await _store.GetBlobDescriptorAsync(current.BlobSha256Hex, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed descriptor lookup counts as held, so the blob survives for a later
                    // sweep instead of being deleted without its retention data.
                    lookupFailed = true;
                    _logger.LogWarning(ex, "Retention blob GC kept {Sha}: descriptor lookup failed (fail-closed).", ShortSha(current.BlobSha256Hex));
                }

                // The blob is held when the lookup failed, when it carries a legal hold, or when
                // its RetainUntilUtc is later than nowUtc. A successful lookup that returns no
                // descriptor counts as not held.
                var blobHeld = lookupFailed || (desc is not null && (desc.LegalHold ||
                                                    (desc.RetainUntilUtc is not null && desc.RetainUntilUtc.Value > nowUtc)));
                if (blobHeld)
                {
                    blobKeptByRef = true;
                }
                else
                {
                    // The blob may still be referenced outside the mail store.
                    var redactionHold = _blobReferenceGuard is not null
                        && await _blobReferenceGuard.IsReferencedOutsideMailAsync(current.BlobSha256Hex, ct).ConfigureAwait(false);
                    // With no reference guard configured, no outside references are checked;
                    // otherwise any reference outside the mail store keeps the blob.
                    if (redactionHold)
                    {
                        blobKeptByRef = true;
                    }
                    else
                    {
                        try
                        {
                            // Governance-mode retention is bypassed on this call. The returned
                            // flag becomes blobDeleted, so a false result reports the blob as
                            // neither deleted nor kept.
                            blobDeleted = await _blobs.DeleteAsync(current.BlobSha256Hex, bypassGovernanceRetention: true, ct).ConfigureAwait(false);
                        }
                        catch (ObjectRetentionViolationException ex)
                        {
                            _logger.LogWarning(ex, "Physical WORM/LegalHold prevented deleting blob {Sha}; kept.", ShortSha(current.BlobSha256Hex));
                            // A storage-level retention refusal is logged and the blob is counted
                            // as kept; the mail row is already gone.
                            blobKeptByRef = true;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _logger.LogWarning(ex, "Blob deletion failed for {Sha}; kept for later sweep.", ShortSha(current.BlobSha256Hex));
                            // Any other storage failure also keeps the blob. The reference count
                            // stays decremented and the outcome is still HardPurged.
                            blobKeptByRef = true;
                        }
                    }
                }
            }
            else
            {
                // Other rows still reference the blob.
                blobKeptByRef = true;
            }

            // HardPurged is returned whether or not the blob survived; the two flags tell the
            // cases apart.
            return new SingleItemOutcome("HardPurged", null, blobDeleted, blobKeptByRef);
        }

        return new SingleItemOutcome("NoOp", null, false, false);
    }

    /// <summary>
    /// Returns the first protection that forbids deleting the message. The order is: principal-wide
    /// hold, per-message hold, legal hold on the blob descriptor, the message's retain-until, the
    /// blob's retain-until, and finally the GoBD period for hard purges. Only the first match is
    /// reported, so a message under both a hold and WORM retention shows as legal hold.
    /// </summary>
    private async Task<GuardCheckResult> CheckProtectionGuardsAsync(
        PrincipalContext pctx, MailMessageMeta meta, RetentionPolicyRule rule,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (pctx.PrincipalLegalHold)
        {
            // The context's own hold reason is used when one was recorded; otherwise a generic
            // text is returned.
            return new GuardCheckResult(GuardBlockKind.LegalHold, pctx.LegalHoldReason ?? "Active Legal Hold on account, domain, or tenant.");
        }

        if (pctx.HeldMessageIds.Contains(meta.Id))
        {
            return new GuardCheckResult(GuardBlockKind.LegalHold, "Active Legal Hold on message.");
        }

        BlobDescriptor? desc;
        try
        {
            desc = await _store.GetBlobDescriptorAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Retention guard fail-closed for message {Id}: blob descriptor unavailable.", meta.Id);
            // When the descriptor cannot be read, the message is blocked as WORM-retained rather
            // than deleted; cancellation is not caught.
            return new GuardCheckResult(GuardBlockKind.WormRetention, "Fail-closed: blob retention descriptor unavailable.");
        }

        if (desc is not null && desc.LegalHold)
        {
            return new GuardCheckResult(GuardBlockKind.LegalHold, "Active Legal Hold on message blob.");
        }

        // Only times strictly after nowUtc block, so a retain-until equal to nowUtc counts as
        // expired.
        if (meta.RetainUntilUtc is { } msgRetainUntil && msgRetainUntil > nowUtc)
        {
            return new GuardCheckResult(GuardBlockKind.WormRetention, $"Message WORM retention active until {msgRetainUntil:O}.");
        }

        if (desc is not null && desc.RetainUntilUtc is { } blobRetainUntil && blobRetainUntil > nowUtc)
        {
            return new GuardCheckResult(GuardBlockKind.WormRetention, $"Blob WORM retention ({desc.LockMode}) active until {blobRetainUntil:O}.");
        }

        // Rules flagged ExcludeFromGoBdArchive or PurgeOnlyFunctionalMailbox skip the GoBD period,
        // and soft deletes never check it. For a hard purge with GoBdRetentionDays 3650, a message
        // received two years ago is blocked for about eight more years.
        var isGenericPolicy = rule.ExcludeFromGoBdArchive || rule.PurgeOnlyFunctionalMailbox;
        if (rule.Action == RetentionAction.HardPurge && !isGenericPolicy && pctx.GoBdRetentionDays > 0)
        {
            var goBdWormUntil = meta.InternalDateUtc.AddDays(pctx.GoBdRetentionDays);
            if (goBdWormUntil > nowUtc)
            {
                return new GuardCheckResult(GuardBlockKind.WormRetention, $"Domain/Tenant GoBD WORM retention ({pctx.GoBdRetentionDays} days) active until {goBdWormUntil:O}.");
            }
        }

        return new GuardCheckResult(GuardBlockKind.None, null);
    }

    /// <summary>
    /// Ranks actions for the PickWinner tie-break: NeverDelete takes the MaxPoliciesPerTenant
    /// constant, NeverArchive 400, MoveToOnlineArchive 300, SoftDelete 200, HardPurge 100, and any
    /// other value 0.
    /// </summary>
    public static int ActionSafetyRank(RetentionAction action) => action switch
    {
        RetentionAction.NeverDelete => MaxPoliciesPerTenant,
        RetentionAction.NeverArchive => 400,
        RetentionAction.MoveToOnlineArchive => 300,
        RetentionAction.SoftDelete => 200,
        RetentionAction.HardPurge => 100,
        _ => 0,
    };

    /// <summary>
    /// Returns null when there are no candidates. Otherwise the highest SpecificityRank wins. Ties
    /// go, in turn, to the higher action rank, the longer retention (null days compare as
    /// int.MaxValue), a rule requiring disposition approval, and the higher Priority. The final
    /// tie-break is ascending PolicyId, with a missing id compared as Guid.Empty. Two rank-40
    /// rules, SoftDelete after 30 days and HardPurge after 10, resolve to SoftDelete.
    /// </summary>
    private static ResolvedPolicyCandidate? PickWinner(List<ResolvedPolicyCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        return candidates
            .OrderByDescending(c => c.SpecificityRank)
            .ThenByDescending(c => ActionSafetyRank(c.Action))
            .ThenByDescending(c => c.RetentionDays ?? int.MaxValue)
            .ThenByDescending(c => c.RequireDispositionApproval)
            .ThenByDescending(c => c.Priority)
            .ThenBy(c => c.PolicyId ?? Guid.Empty)
            .First();
    }

    /// <summary>
    /// Gathers every candidate that could govern messages in one folder and returns PickWinner's
    /// choice, or null when none applies. The nearest retention folder tag ranks 62 when on this
    /// folder and 60 when inherited. MAPI folder tags rank 61 and 59 the same way. Matching tenant
    /// policy rules rank from 10 to 63.
    /// </summary>
    private static ResolvedPolicyCandidate? ResolveEffectiveRuleForFolder(
        PrincipalContext pctx,
        Mailbox box,
        string folderPath,
        Dictionary<Guid, Mailbox> byId,
        List<RetentionFolderTagAssignment> folderTags,
        Dictionary<Guid, List<MapiTagEntry>> mapiFolderTags,
        List<RetentionPolicyRule> tenantPolicies)
    {
        var candidates = new List<ResolvedPolicyCandidate>();

        // A null tagFolderId is taken as a tag on this folder itself, while a non-null one names
        // the folder it is inherited from.
        var (explicitTag, tagFolderId) = FindNearestFolderTag(box, byId, folderTags);

        if (explicitTag is not null)
        {
            // The tag resolves to a policy through its PolicyId when set. Otherwise it takes the
            // first RetentionTag-scope policy whose RetentionTagId equals the tag key, ignoring
            // case. With no policy found, the tag's own action and days apply.
            var linkedPolicyId = explicitTag.PolicyId;
            var linkedPolicy = linkedPolicyId is { } lpid
                ? tenantPolicies.FirstOrDefault(p => p.Id == lpid)
                : tenantPolicies.FirstOrDefault(p => p.Scope == RetentionScopeKind.RetentionTag
                                                     && !string.IsNullOrWhiteSpace(p.RetentionTagId)
                                                     && p.RetentionTagId.Equals(explicitTag.TagKey, StringComparison.OrdinalIgnoreCase));

            // Never-type actions get null days, so PickWinner treats them as indefinite. Without a
            // linked policy, a HardPurge tag defaults to requiring disposition approval and
            // including soft-deleted items. Drafts count as explicitly targeted only when the tag
            // sits on the Drafts folder itself.
            candidates.Add(new ResolvedPolicyCandidate
            {
                SpecificityRank = tagFolderId is null ? 62 : 60, // explicit > inherited folder tag
                Action = linkedPolicy?.Action ?? explicitTag.Action,
                RetentionDays = (linkedPolicy?.Action ?? explicitTag.Action) is RetentionAction.NeverDelete or RetentionAction.NeverArchive
                    ? null
                    : linkedPolicy?.RetentionDays ?? explicitTag.RetentionDays,
                RequireDispositionApproval = linkedPolicy?.RequireDispositionApproval ?? explicitTag.Action == RetentionAction.HardPurge,
                ExcludeFromGoBdArchive = linkedPolicy?.ExcludeFromGoBdArchive ?? false,
                PurgeOnlyFunctionalMailbox = linkedPolicy?.PurgeOnlyFunctionalMailbox ?? false,
                IncludeSoftDeleted = linkedPolicy?.IncludeSoftDeleted ?? (explicitTag.Action == RetentionAction.HardPurge),
                ExplicitlyTargetsDrafts = box.SpecialUse == SpecialUseFolder.Drafts && tagFolderId is null,
                Priority = linkedPolicy?.Priority ?? 0,
                SourceScope = "RetentionTag",
                PolicyId = linkedPolicy?.Id ?? explicitTag.PolicyId,
                PolicyName = linkedPolicy?.Name ?? explicitTag.TagKey,
                ExplicitTagKey = explicitTag.TagKey,
                InheritedFromFolderId = tagFolderId,
                MrmTagGuid = explicitTag.MrmTagGuid,
            });
        }

        // MAPI folder tags
        var (mapiEntries, mapiFolderId) = FindNearestMapiFolderTags(box, byId, mapiFolderTags);
        // Each MAPI folder tag entry becomes its own candidate with Priority 10, no approval and
        // no soft-delete inclusion; its days are taken as stored, without clamping.
        foreach (var mapiTag in mapiEntries)
        {
            candidates.Add(new ResolvedPolicyCandidate
            {
                SpecificityRank = mapiFolderId is null ? 61 : 59,
                Action = mapiTag.Action,
                RetentionDays = mapiTag.Days,
                RequireDispositionApproval = false,
                ExcludeFromGoBdArchive = false,
                PurgeOnlyFunctionalMailbox = false,
                IncludeSoftDeleted = false,
                ExplicitlyTargetsDrafts = false,
                Priority = 10,
                SourceScope = "MapiFolderTag",
                PolicyName = mapiTag.TagKey,
                ExplicitTagKey = mapiTag.TagKey,
                InheritedFromFolderId = mapiFolderId,
                MrmTagGuid = mapiTag.TagGuid,
            });
        }

        // Tenant / Domain / Group / Mailbox / Folder policy rules
        foreach (var rule in tenantPolicies)
        {
            if (!rule.Enabled)
            {
                continue;
            }

            // Rules whose scope does not cover this principal and folder are dropped; a matching
            // rule brings its computed rank.
            if (!TryMatchPolicyRule(pctx, box, folderPath, explicitTag, rule,
                out var specificityRank, out var explicitlyTargetsDrafts))
            {
                continue;
            }

            // Days are clamped to 1..36,500, so 0 becomes 1 and 50,000 becomes 36,500. HardPurge
            // rules always include soft-deleted messages.
            candidates.Add(new ResolvedPolicyCandidate
            {
                SpecificityRank = specificityRank,
                Action = rule.Action,
                RetentionDays = rule.Action is RetentionAction.NeverDelete or RetentionAction.NeverArchive
                    ? null : Math.Clamp(rule.RetentionDays, 1, 36_500),
                RequireDispositionApproval = rule.RequireDispositionApproval,
                ExcludeFromGoBdArchive = rule.ExcludeFromGoBdArchive,
                PurgeOnlyFunctionalMailbox = rule.PurgeOnlyFunctionalMailbox,
                IncludeSoftDeleted = rule.IncludeSoftDeleted || rule.Action == RetentionAction.HardPurge,
                ExplicitlyTargetsDrafts = explicitlyTargetsDrafts,
                Priority = rule.Priority,
                SourceScope = rule.Scope.ToString(),
                PolicyId = rule.Id,
                PolicyName = rule.Name,
                ExplicitTagKey = rule.RetentionTagId,
            });
        }

        return PickWinner(candidates);
    }

    /// <summary>
    /// With no item tags the folder result passes through unchanged. Otherwise each item tag enters
    /// at rank 70, above every rank ResolveEffectiveRuleForFolder assigns (63 at most), so an item
    /// tag always beats the folder rule. Among several item tags the usual tie-breakers decide.
    /// </summary>
    private static ResolvedPolicyCandidate? ResolveEffectiveRuleForMessage(
        ResolvedPolicyCandidate? folderRule,
        List<MapiTagEntry>? itemTags)
    {
        if (itemTags is null || itemTags.Count == 0)
        {
            return folderRule;
        }

        // Item MAPI tags compete at folder+item specificity (70).
        var candidates = new List<ResolvedPolicyCandidate>(itemTags.Count + 1);
        if (folderRule is not null)
        {
            candidates.Add(folderRule);
        }

        foreach (var mapiTag in itemTags)
        {
            candidates.Add(new ResolvedPolicyCandidate
            {
                SpecificityRank = 70,
                Action = mapiTag.Action,
                RetentionDays = mapiTag.Days,
                RequireDispositionApproval = false,
                ExcludeFromGoBdArchive = false,
                PurgeOnlyFunctionalMailbox = false,
                IncludeSoftDeleted = false,
                ExplicitlyTargetsDrafts = false,
                Priority = 0,
                SourceScope = "MapiItemTag",
                PolicyName = mapiTag.TagKey,
                ExplicitTagKey = mapiTag.TagKey,
                MrmTagGuid = mapiTag.TagGuid,
            });
        }

        return PickWinner(candidates);
    }

    /// <summary>
    /// Decides whether one policy rule applies to this principal and folder, and with what rank.
    /// Tenant scope ranks 10, Domain 20, Group 30, and Mailbox and SharedMailbox 40, each plus a
    /// folder filter bonus of 0, 2 or 4. Folder scope ranks 50 to 55, and RetentionTag scope ranks
    /// 63. Rules from another tenant never match. A false result always leaves rank 0 and drafts
    /// false.
    /// </summary>
    private static bool TryMatchPolicyRule(
        PrincipalContext pctx,
        Mailbox box,
        string folderPath,
        RetentionFolderTagAssignment? explicitTag,
        RetentionPolicyRule rule,
        out int specificityRank,
        out bool explicitlyTargetsDrafts)
    {
        specificityRank = 0;
        explicitlyTargetsDrafts = false;

        if (rule.TenantId != pctx.Principal.TenantId)
        {
            return false;
        }

        var folderBonus = 0;
        // Folder and RetentionTag scopes handle folders themselves. Every other scope must also
        // pass its FolderFilter, whose bonus refines the rank; a Mailbox rule filtered to a folder
        // path scores 44.
        if (rule.Scope is not RetentionScopeKind.Folder and not RetentionScopeKind.RetentionTag)
        {
            if (!FolderFilterMatches(rule.FolderFilter, box, folderPath, out folderBonus, out explicitlyTargetsDrafts))
            {
                return false;
            }
        }

        switch (rule.Scope)
        {
            case RetentionScopeKind.Tenant:
                // A ScopeId naming another tenant is rejected, while a missing or empty ScopeId
                // covers the principal's whole tenant.
                if (rule.ScopeId is { } tid && tid != Guid.Empty && tid != pctx.Principal.TenantId)
                {
                    return false;
                }

                specificityRank = 10 + folderBonus;
                return true;

            case RetentionScopeKind.Domain:
                var domainOk = false;
                // ScopeId takes precedence over ScopeTarget. The name in ScopeTarget is used only
                // when no id is set, with its leading @ removed, so "@Example.com" matches the
                // domain example.com. With neither set, the rule does not match.
                if (rule.ScopeId is { } did && did != Guid.Empty)
                {
                    domainOk = pctx.Principal.DomainId == did;
                }
                else if (!string.IsNullOrWhiteSpace(rule.ScopeTarget))
                {
                    var needle = rule.ScopeTarget.Trim().TrimStart('@').ToLowerInvariant();
                    domainOk = string.Equals(pctx.DomainName, needle, StringComparison.OrdinalIgnoreCase);
                }

                if (!domainOk)
                {
                    return false;
                }

                specificityRank = 20 + folderBonus;
                return true;

            case RetentionScopeKind.Group:
                var groupOk = false;
                // A group matches by id or else by ScopeTarget key. Unlike the domain and mailbox
                // cases, the key is still tried when an id was given but did not match.
                if (rule.ScopeId is { } gid && gid != Guid.Empty)
                {
                    groupOk = pctx.GroupIds.Contains(gid);
                }

                if (!groupOk && !string.IsNullOrWhiteSpace(rule.ScopeTarget))
                {
                    groupOk = pctx.GroupKeys.Contains(rule.ScopeTarget.Trim());
                }

                if (!groupOk)
                {
                    return false;
                }

                specificityRank = 30 + folderBonus;
                return true;

            case RetentionScopeKind.Mailbox:
                var mailboxOk = false;
                // ScopeTarget is trimmed and lower-cased before it is looked up in pctx.Addresses.
                if (rule.ScopeId is { } mid && mid != Guid.Empty)
                {
                    mailboxOk = pctx.Principal.Id == mid;
                }
                else if (!string.IsNullOrWhiteSpace(rule.ScopeTarget))
                {
                    var needle = rule.ScopeTarget.Trim().ToLowerInvariant();
                    mailboxOk = pctx.Addresses.Contains(needle);
                }

                if (!mailboxOk)
                {
                    return false;
                }

                specificityRank = 40 + folderBonus;
                return true;

            case RetentionScopeKind.SharedMailbox:
                var sharedOk = false;
                if (rule.ScopeId is { } smid && smid != Guid.Empty)
                {
                    sharedOk = pctx.Principal.Id == smid;
                }
                else if (!string.IsNullOrWhiteSpace(rule.ScopeTarget))
                {
                    sharedOk = pctx.Addresses.Contains(rule.ScopeTarget.Trim().ToLowerInvariant());
                }
                else
                {
                    // With neither an id nor a target, the rule covers every shared mailbox.
                    sharedOk = pctx.IsSharedMailbox;
                }

                if (!sharedOk)
                {
                    return false;
                }

                specificityRank = 40 + folderBonus;
                return true;

            case RetentionScopeKind.Folder:
                // A Folder rule bound to a principal applies only to that principal; an unbound
                // one applies to anyone whose folder matches.
                if (rule.PrincipalId is { } rulePrincipal && rulePrincipal != Guid.Empty
                    && rulePrincipal != pctx.Principal.Id)
                {
                    return false;
                }

                if (rule.ScopeId is { } folderId && folderId != Guid.Empty)
                {
                    if (box.Id != folderId)
                    {
                        return false;
                    }

                    // An exact folder-id match ranks 55, the same as the best filter-based match.
                    specificityRank = 55;
                    explicitlyTargetsDrafts = box.SpecialUse == SpecialUseFolder.Drafts;
                    return true;
                }

                // The filter comes from FolderFilter or, if that is blank, from ScopeTarget. A
                // blank or "*" filter is refused here, whereas for the other scopes it matches
                // every folder.
                var filter = string.IsNullOrWhiteSpace(rule.FolderFilter)
                    ? rule.ScopeTarget ?? string.Empty
                    : rule.FolderFilter;
                if (string.IsNullOrWhiteSpace(filter) || filter == "*")
                {
                    return false;
                }

                if (!FolderFilterMatches(filter, box, folderPath, out var pathBonus, out explicitlyTargetsDrafts))
                {
                    return false;
                }

                // The rank is 50, plus 3 when the rule is bound to a principal, plus 2 for a path
                // or name match (bonus 4) but not for a special-use match (bonus 2). A
                // principal-bound rule on "Inbox/Projects" scores 55; an unbound "Junk" rule
                // scores 50.
                specificityRank = 50 + (rule.PrincipalId is not null ? 3 : 0) + (pathBonus >= 4 ? 2 : 0);
                return true;

            case RetentionScopeKind.RetentionTag:
                if (explicitTag is null)
                {
                    return false;
                }

                // The rule matches in three cases: the tag links to this rule's id, its
                // RetentionTagId equals the tag key, or its ScopeTarget equals the tag key. Key
                // comparisons ignore case, and && binds tighter than ||, which gives these three
                // alternatives.
                if (explicitTag.PolicyId is { } linkedPid && linkedPid == rule.Id
                    || !string.IsNullOrWhiteSpace(rule.RetentionTagId)
                    && explicitTag.TagKey.Equals(rule.RetentionTagId.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(rule.ScopeTarget)
                    && explicitTag.TagKey.Equals(rule.ScopeTarget.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // 63 lies above the folder tag candidates (62 and 60), so a matching rule
                    // outranks the tag's own candidate.
                    specificityRank = 63;
                    explicitlyTargetsDrafts = box.SpecialUse == SpecialUseFolder.Drafts;
                    return true;
                }

                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Tests a folder filter against a folder and reports a bonus. A blank filter, "*" or "All"
    /// matches every folder with bonus 0, a special-use match gives 2, and a path or name match
    /// gives 4. A filter that parses as a SpecialUseFolder value is never tried as a path.
    /// </summary>
    private static bool FolderFilterMatches(
        string? folderFilter,
        Mailbox box,
        string folderPath,
        out int bonus,
        out bool targetsDrafts)
    {
        bonus = 0;
        targetsDrafts = false;

        var filter = (folderFilter ?? string.Empty).Trim();
        if (filter.Length == 0 || filter == "*" || filter.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Enum.TryParse also accepts numeric strings, so a purely numeric filter is read as an
        // enum value here.
        if (Enum.TryParse<SpecialUseFolder>(filter, ignoreCase: true, out var special)
            && special != SpecialUseFolder.None)
        {
            if (box.SpecialUse == special)
            {
                bonus = 2;
                targetsDrafts = special == SpecialUseFolder.Drafts;
                return true;
            }

            // Trash may only be recognisable by its folder name
            if (special == SpecialUseFolder.Trash && (
                box.Name.Equals("Trash", StringComparison.OrdinalIgnoreCase)
                || box.Name.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase)
                || box.Name.Equals("Papierkorb", StringComparison.OrdinalIgnoreCase)))
            {
                bonus = 2;
                return true;
            }

            // Junk likewise falls back to the folder names Junk and Spam.
            if (special == SpecialUseFolder.Junk && (
                box.Name.Equals("Junk", StringComparison.OrdinalIgnoreCase)
                || box.Name.Equals("Spam", StringComparison.OrdinalIgnoreCase)))
            {
                bonus = 2;
                return true;
            }

            return false;
        }

        // Outer slashes are trimmed and backslashes turned into forward slashes, so
        // "/Inbox/Projects" equals "Inbox/Projects". A filter matches the exact path, the folder's
        // own name at any depth, or any descendant: "Inbox" matches "Inbox/Projects" but not
        // "Inboxes".
        var norm = filter.Trim('/').Replace('\\', '/');
        var pathNorm = folderPath.Trim('/').Replace('\\', '/');
        if (pathNorm.Equals(norm, StringComparison.OrdinalIgnoreCase)
            || box.Name.Equals(norm, StringComparison.OrdinalIgnoreCase)
            || pathNorm.StartsWith(norm + "/", StringComparison.OrdinalIgnoreCase))
        {
            bonus = 4;
            targetsDrafts = box.SpecialUse == SpecialUseFolder.Drafts;
            return true;
        }

        return false;
    }
}
