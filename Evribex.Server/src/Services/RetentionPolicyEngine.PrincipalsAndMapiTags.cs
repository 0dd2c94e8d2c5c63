/*
 * Resolves, per principal, the facts that retention rules match against: normalized addresses,
 * direct distribution-list memberships, shared and archive classification, GoBD retention days,
 * and legal-hold status. It also selects the principals and policies a run covers, reads retention
 * tags stored as MAPI properties on folders and messages, and finds the nearest tagged ancestor
 * folder. Legal-hold sources are consulted in a fixed order, and the optional service checks stop
 * once a hold is found. A check that fails, other than by cancellation, counts as a hold. The MAPI
 * loaders return an empty dictionary when there is nothing to read and null when the store fails,
 * so callers can tell the two apart.
 */
using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Protocols.Delivery;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Server.Services.Crypto.AtRest;
using Evribex.Server.Services.Files;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Server.Auth;
using Evribex.Server.Mapi.Store;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Services;

public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>Builds a <see cref="PrincipalContext"/> from the principal
    /// row + a single lookup of its domain and group memberships.</summary>
    private async Task<PrincipalContext> BuildPrincipalContextAsync(
        Principal principal, RetentionEngineState state, CancellationToken ct)
    {
        // The domain is fetched only when the principal has a DomainId; otherwise it stays null.
        MailDomain? domain = principal.DomainId is { } did
            ? await _store.GetDomainByIdAsync(did, ct).ConfigureAwait(false)
            : null;
        var tenant = await _store.GetTenantByIdAsync(principal.TenantId, ct).ConfigureAwait(false);
        // The lower-cased domain record name wins. AdminRoles.DomainOf on the principal name is
        // used when there is no domain or its name is null.
        var domainName = domain?.Name?.ToLowerInvariant()
                         ?? AdminRoles.DomainOf(principal.Name);

        // Entries are trimmed and lower-cased, and the set ignores case, so a primary name
        // repeated among the aliases collapses to one entry. Blank entries are skipped.
        var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(principal.Name)) addresses.Add(principal.Name.Trim().ToLowerInvariant());
        var aliases = await _store.ListAddressesAsync(principal.Id, ct).ConfigureAwait(false);
        foreach (var a in aliases)
            if (!string.IsNullOrWhiteSpace(a.Address))
                addresses.Add(a.Address.Trim().ToLowerInvariant());

        // Group memberships: list principals of the tenant, find those whose
        // member list contains any of our known addresses, record them.
        var groupIds = new HashSet<Guid>();
        var groupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Issues one member lookup per active distribution list in the tenant, so cost grows with
        // the number of lists rather than with this principal's memberships.
        var principals = await _store.ListPrincipalsAsync(principal.TenantId, null, false, ct).ConfigureAwait(false);
        foreach (var g in principals)
        {
            // Inactive or soft-deleted principals are ignored, and only distribution lists can
            // yield memberships.
            if (!g.IsActive || g.DeletedAtUtc is { }) continue;
            if (g.Type is not (PrincipalType.DistributionList)) continue;
            var members = await _store.ListMembersAsync(g.Id, ct).ConfigureAwait(false);
            // Each member is reduced to its bare email and lower-cased before comparison. Only
            // lists that name one of this principal's addresses directly count, since a list that
            // merely contains another list's address never matches.
            if (members.Any(m => addresses.Contains(Evribex.Protocols.Delivery.MailDeliveryPipeline
                        .ExtractBareEmail(m).ToLowerInvariant())))
            {
                groupIds.Add(g.Id);
                // Name, display name and the "D"-format Guid are all stored, so a rule may
                // reference the group by any of them, compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(g.Name)) groupKeys.Add(g.Name.Trim());
                if (!string.IsNullOrWhiteSpace(g.DisplayName)) groupKeys.Add(g.DisplayName.Trim());
                groupKeys.Add(g.Id.ToString("D"));
            }
        }

        // Shared-mailbox classification: any grants where this principal is the
        // OWNER for a mailbox resource → it's a shared mailbox.
        var sharing = _services.GetService<SharingService>();
        // When SharingService is not registered, no principal is classified as shared.
        var isShared = sharing is not null &&
                       sharing.ListGrantsByOwner(principal.Id, ShareResourceKind.Mailbox).Count > 0;
        // Online-archive classification: archive-model principals and
        // principals managed by the online archive service.
        var isArchive = IsArchiveMailboxPrincipal(principal);
        // Computed from both records; the domain may be null here.
        var gobdDays = MapiRetentionTags.GoBdRetentionDays(domain, tenant);

        // ----- Legal Hold evaluation (pre-loop) -----
        bool legalHold = false;
        string? holdReason = null;
        var heldMessageIds = new HashSet<Guid>();

        // A null hold list is treated as empty, and only enabled holds of the principal's own
        // tenant apply. A later matching hold overwrites holdReason, so the reason reflects the
        // last match in list order.
        foreach (var hold in (state.LegalHolds ?? []).Where(x => x.Enabled && x.TenantId == principal.TenantId))
        {
            // A tenant-scope hold also requires its TargetId to equal this tenant's id.
            if (hold.Scope == RetentionLegalHoldScope.Tenant && hold.TargetId == principal.TenantId)
            {
                legalHold = true;
                holdReason = $"Tenant Legal Hold ({hold.Reason})";
            }
            else if (hold.Scope == RetentionLegalHoldScope.Domain && principal.DomainId == hold.TargetId)
            {
                legalHold = true;
                holdReason = $"Domain Legal Hold ({hold.Reason})";
            }
            else if (hold.Scope == RetentionLegalHoldScope.Account && hold.TargetId == principal.Id)
            {
                legalHold = true;
                holdReason = $"Account Legal Hold ({hold.Reason})";
            }
            else if (hold.Scope == RetentionLegalHoldScope.Message)
            {
                // Message-scope holds do not hold the whole principal. They only collect message
                // ids for per-message checks.
                heldMessageIds.Add(hold.TargetId);
            }
        }

        // The three service checks run only while no hold has been found, in the order at-rest,
        // file storage policy, then archive source. The first one that sets a hold skips the rest.
        if (!legalHold)
        {
            var mailboxAtRest = _services.GetService<MailboxAtRestService>();
            if (mailboxAtRest != null)
            {
                try
                {
                    var atRestEligibility = await mailboxAtRest.EvaluateAsync(principal, ct).ConfigureAwait(false);
                    // Only a BlockCode equal to "LEGAL_HOLD", ignoring case, sets the hold; other
                    // block codes leave it unset.
                    if (string.Equals(atRestEligibility.BlockCode, "LEGAL_HOLD", StringComparison.OrdinalIgnoreCase))
                    {
                        legalHold = true;
                        holdReason = "Account Legal Hold (At-Rest compliance policy).";
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure other than cancellation is treated as a hold, so retention does
                    // not act while hold status is unknown. Cancellation still propagates to the
                    // caller.
                    _logger.LogWarning(ex, "At-Rest LegalHold check failed for {Principal}; failing closed.", principal.Name);
                    legalHold = true;
                    holdReason = "Fail-closed: At-Rest Legal Hold verification unavailable.";
                }
            }
        }

        if (!legalHold)
        {
            var fileStoragePolicy = _services.GetService<FileStoragePolicyService>();
            if (fileStoragePolicy != null)
            {
                try
                {
                    // The effective policy is resolved from the principal name alone.
                    var effective = fileStoragePolicy.GetEffective(principal.Name);
                    if (effective.LegalHold)
                    {
                        legalHold = true;
                        holdReason = "Account/Domain Legal Hold (File/Compliance policy).";
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "FileStoragePolicy LegalHold check failed for {Principal}; failing closed.", principal.Name);
                    legalHold = true;
                    holdReason = "Fail-closed: File policy Legal Hold verification unavailable.";
                }
            }
        }

        if (!legalHold)
        {
            var archSrc = _services.GetService<Evribex.Server.Services.ArchiveSources.ArchiveSourceService>();
            if (archSrc != null)
            {
                try
                {
                    var box = await archSrc.MailboxOfPrincipalAsync(principal, ct).ConfigureAwait(false);
                    // A principal with no archive-source mailbox is not held by this check.
                    // Neither is one whose source record is missing or has LegalHold unset.
                    if (box != null)
                    {
                        var srcRec = await archSrc.Store.GetSourceAsync(box.SourceId, ct).ConfigureAwait(false);
                        if (srcRec?.LegalHold == true)
                        {
                            legalHold = true;
                            holdReason = "Archive Source Legal Hold.";
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "ArchiveSource LegalHold check failed for {Principal}; failing closed.", principal.Name);
                    legalHold = true;
                    holdReason = "Fail-closed: ArchiveSource Legal Hold verification unavailable.";
                }
            }
        }

        // HeldMessageIds is returned even when a principal-level hold is set.
        return new PrincipalContext
        {
            Principal = principal,
            DomainName = domainName,
            Addresses = addresses,
            GroupIds = groupIds,
            GroupKeys = groupKeys,
            IsSharedMailbox = isShared,
            IsArchiveMailbox = isArchive,
            GoBdRetentionDays = gobdDays,
            PrincipalLegalHold = legalHold,
            LegalHoldReason = holdReason,
            HeldMessageIds = heldMessageIds,
        };
    }

    /// <summary>
    /// Without an online archive service, only the Archive principal type qualifies.
    /// </summary>
    private bool IsArchiveMailboxPrincipal(Principal p) =>
        p.Type == PrincipalType.Archive
        || (_onlineArchive?.Manages(p.Id) ?? false);

    private async Task<List<Principal>> LoadCandidatePrincipalsAsync(
        RetentionRunRequest request, CancellationToken ct)
    {
        // In the single-principal path, a missing or deleted principal or a tenant mismatch yields
        // an empty list, so an id cannot reach outside the requested tenant. This path applies no
        // type filter, unlike the bulk path below.
        if (request.PrincipalId is { } pid)
        {
            var p = await _store.GetPrincipalByIdAsync(pid, ct).ConfigureAwait(false);
            if (p == null || p.DeletedAtUtc is not null) return [];
            if (request.TenantId is { } t && p.TenantId != t) return [];
            return [p];
        }
        var principals = await _store.ListPrincipalsAsync(request.TenantId, request.DomainId, false, ct)
                                   .ConfigureAwait(false);
        // The bulk path drops deleted principals and keeps only User and Archive types, which
        // excludes distribution lists and other kinds.
        return principals
            .Where(p => !p.DeletedAtUtc.HasValue &&
                        (p.Type == PrincipalType.User ||
                         p.Type == PrincipalType.Archive))
            .ToList();
    }

    private static List<RetentionPolicyRule> BuildPolicyListForRun(RetentionEngineState state,
        RetentionRunRequest request)
    {
        // A preview rule replaces every stored policy and is returned whether or not it is
        // enabled.
        if (request.PreviewRule is { } preview) return [preview];
        var policies = state.Policies ?? [];
        // An explicit policy id returns that policy even when it is disabled, but still honours
        // the tenant filter. An unknown id yields an empty list.
        if (request.PolicyId is { } pid)
        {
            var p = policies.FirstOrDefault(p => p.Id == pid);
            if (p == null) return [];
            if (request.TenantId is { } t && p.TenantId != t) return [];
            return [p];
        }
        // Without a preview or policy id, only enabled policies run, optionally narrowed to the
        // request's tenant.
        var filtered = policies.Where(p => p.Enabled);
        if (request.TenantId is { } tenantId) filtered = filtered.Where(p => p.TenantId == tenantId);
        return filtered.ToList();
    }

    /// <summary>Null when the MAPI store fails, so callers skip the folders instead of acting
    /// against tags they could not read.</summary>
    private async Task<Dictionary<Guid, List<MapiTagEntry>>?> LoadMapiFolderTagsAsync(
        Guid ownerId, List<Mailbox> boxes, CancellationToken ct)
    {
        var result = new Dictionary<Guid, List<MapiTagEntry>>();
        // No boxes or no registered MAPI store gives an empty result, meaning "no tags", rather
        // than null, meaning "could not read".
        if (boxes.Count == 0) return result;
        var mapi = _services.GetService<IMapiStore>();
        if (mapi == null) return result;
        try
        {
            // All boxes are read in one batched call keyed by MapiMailbox.MailboxKey. Boxes with
            // no stored properties or no recognized tag are left out of the result.
            var keyList = boxes.Select(b => MapiMailbox.MailboxKey(b.Id)).ToList();
            var pb = await mapi.GetPropertiesAsync(ownerId, keyList, ct).ConfigureAwait(false);
            foreach (var box in boxes)
            {
                if (!pb.TryGetValue(MapiMailbox.MailboxKey(box.Id), out var list)) continue;
                var entries = DecodeMapiTags(list);
                if (entries.Count > 0) result[box.Id] = entries;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "MAPI folder tag lookup failed for {Owner}.", ownerId);
            return null;
        }
        return result;
    }

    /// <summary>Null when the MAPI store fails, so callers skip the messages instead of acting
    /// against tags they could not read.</summary>
    private async Task<Dictionary<Guid, List<MapiTagEntry>>?> LoadMapiItemTagsAsync(
        Guid ownerId, IReadOnlyList<MailMessageMeta> messages, CancellationToken ct)
    {
        var result = new Dictionary<Guid, List<MapiTagEntry>>();
        if (messages.Count == 0) return result;
        var mapi = _services.GetService<IMapiStore>();
        if (mapi == null) return result;
        try
        {
            // Messages are read in chunks of MaxPoliciesPerTenant. A list one longer than that
            // size takes two store calls, and a failure in any chunk discards every result and
            // returns null.
            foreach (var chunk in messages.Chunk(MaxPoliciesPerTenant))
            {
                var keyList = chunk.Select(m => MapiMailbox.MessageKey(m.Id)).ToList();
                var pb = await mapi.GetPropertiesAsync(ownerId, keyList, ct).ConfigureAwait(false);
                foreach (var msg in chunk)
                {
                    if (!pb.TryGetValue(MapiMailbox.MessageKey(msg.Id), out var list)) continue;
                    var entries = DecodeMapiTags(list);
                    if (entries.Count > 0) result[msg.Id] = entries;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "MAPI item tag lookup failed for {Owner}.", ownerId);
            return null;
        }
        return result;
    }

    private static List<MapiTagEntry> DecodeMapiTags(IReadOnlyList<MapiStoredProperty> list)
    {
        var entries = new List<MapiTagEntry>();
        // The value of this property must decode to exactly 16 bytes forming a Guid. The
        // never-delete tag maps to NeverDelete with no age, and a Guid that DeleteTagAgeOf
        // recognizes maps to SoftDelete with that age. Any other Guid or length adds no entry.
        var deleteVal = list.FirstOrDefault(p => p.Tag == 0x30190102u);
        if (deleteVal is not null && PropertyBag.Decode(deleteVal) is { } dv
            && dv.Value is byte[] db && db.Length == 16)
        {
            var tg = new Guid(db);
            if (tg == MapiRetentionTags.NeverDeleteTag)
                entries.Add(new MapiTagEntry(RetentionAction.NeverDelete, null, tg, "never-delete"));
            else if (MapiRetentionTags.DeleteTagAgeOf(tg) is { } age)
                entries.Add(new MapiTagEntry(RetentionAction.SoftDelete, age, tg, $"soft-delete:{age}"));
        }
        // The same decoding applies here, mapping to NeverArchive or MoveToOnlineArchive. The
        // result therefore holds at most two entries, with the delete entry first.
        var archiveVal = list.FirstOrDefault(p => p.Tag == 0x30180102u);
        if (archiveVal is not null && PropertyBag.Decode(archiveVal) is { } av
            && av.Value is byte[] ab && ab.Length == 16)
        {
            var tg = new Guid(ab);
            if (tg == MapiRetentionTags.NeverArchiveTag)
                entries.Add(new MapiTagEntry(RetentionAction.NeverArchive, null, tg, "never-archive"));
            else if (MapiRetentionTags.ArchiveAgeOf(tg) is { } age)
                entries.Add(new MapiTagEntry(RetentionAction.MoveToOnlineArchive, age, tg, $"archive:{age}"));
        }
        return entries;
    }

    private static (RetentionFolderTagAssignment? tag, Guid? sourceMailboxId) FindNearestFolderTag(
        Mailbox box, Dictionary<Guid, Mailbox> byId, List<RetentionFolderTagAssignment> folderTags)
    {
        int depth = 0;
        // Walks from the box up through ParentId via byId. The walk stops at a root, at a parent
        // absent from byId, or after 64 folders (the box plus 63 ancestors), so a parent cycle
        // cannot loop forever.
        for (Mailbox? walk = box; walk != null && depth++ < 64; walk = walk.ParentId is { } pid ? byId.GetValueOrDefault(pid) : null)
        {
            // When several assignments name the same folder, the first in list order wins.
            var match = folderTags.FirstOrDefault(t => t.MailboxId == walk.Id);
            // The second value is the ancestor that supplied the tag, or null when the box carries
            // it itself. For example, Inbox/Projects with a tag only on Inbox returns the Inbox
            // tag and Inbox's id.
            if (match != null) return (match, walk.Id != box.Id ? walk.Id : null);
        }
        return (null, null);
    }
}
