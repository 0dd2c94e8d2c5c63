/*
 * Lists the user's mailbox folders and resolves, for each, the retention rule that applies to it.
 * Default mailboxes are ensured first, then one state snapshot and principal context feed a
 * per-folder resolution against folder tags and enabled policies. Each result carries the rule,
 * its MRM tag, profile and label, plus principal-wide GoBD, legal hold and archive data.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed partial class RetentionPolicyEngine : BackgroundService
{
    private enum GuardBlockKind { None = 0, LegalHold = 1, WormRetention = 2 }

    public async Task<IReadOnlyList<EffectiveFolderRetentionPolicy>> GetEffectiveFolderPoliciesAsync(Principal user, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Runs before listing so default mailboxes appear in the results.
        await _store.EnsureDefaultMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        // Read once so every folder resolves against the same snapshot.
        var state = _state.Current;
        var principalContext = await BuildPrincipalContextAsync(user, state, ct).ConfigureAwait(false);
        var mailboxes = (await _store.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false))
            .OrderBy(static mailbox => mailbox.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Duplicate mailbox ids would throw here; the map lets path building and inheritance walk
        // parent folders.
        var mailboxesById = mailboxes.ToDictionary(static mailbox => mailbox.Id);
        var folderTags = await LoadMapiFolderTagsAsync(user.Id, mailboxes, ct).ConfigureAwait(false) ?? new();
        // Disabled policies never take part; null Policies counts as none.
        var policies = (state.Policies ?? []).Where(static policy => policy.Enabled).ToList();
        var results = new List<EffectiveFolderRetentionPolicy>(mailboxes.Count);
        foreach (var mailbox in mailboxes)
        {
            var folderPath = BuildFolderPath(mailbox, mailboxesById);
            var effective = ResolveEffectiveRuleForFolder(principalContext, mailbox, folderPath, mailboxesById, state.FolderTags ?? [], folderTags, policies);
            // A rule's own MrmTagGuid wins; otherwise one is derived, with missing RetentionDays
            // passed as 0.
            Guid? effectiveMrmTagGuid = effective is null ? null : effective.MrmTagGuid ?? ResolveMrmTagGuid(effective.Action, effective.RetentionDays ?? 0, effective.SourceScope is "Tenant" or "Domain", effective.ExplicitTagKey);
            // For example, scope "MapiFolderTag" gives "Personal", "Domain" gives "All", any other
            // scope gives "Admin".
            var mrmProfile = effective is null ? "None" :
                             effective.SourceScope is "RetentionTag" or "MapiFolderTag" ? "Personal" :
                             effective.SourceScope is "Tenant" or "Domain" ? "All" : "Admin";
            var (mrmLabel, mrmAction) = FormatMrmLabel(effective);
            results.Add(new EffectiveFolderRetentionPolicy(
                mailbox.Id,
                mailbox.ParentId,
                mailbox.Name,
                folderPath,
                mailbox.SpecialUse,
                effective is not null,
                effective?.Action,
                effective?.RetentionDays,
                effective?.RequireDispositionApproval ?? false,
                effective?.ExcludeFromGoBdArchive ?? false,
                effective?.PurgeOnlyFunctionalMailbox ?? false,
                effective?.SourceScope ?? "None",
                effective?.PolicyId,
                effective?.PolicyName,
                effective?.ExplicitTagKey,
                effective?.InheritedFromFolderId,
                effectiveMrmTagGuid,
                mrmProfile,
                mrmLabel,
                mrmAction,
                principalContext.GoBdRetentionDays,
                principalContext.PrincipalLegalHold,
                principalContext.IsArchiveMailbox));
        }

        // One entry per mailbox, in case-insensitive name order.
        return results;
    }
}
