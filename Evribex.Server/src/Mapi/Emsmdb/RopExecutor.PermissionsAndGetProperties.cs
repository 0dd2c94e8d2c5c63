/*
 * Handles MAPI permission-table saves and property reads for the session's server objects.
 * ModifyPermissionsAsync checks the row flags, then sends the folder to one of three paths:
 * FreeBusyData acceptance, an unchanged-only check of the mailbox-wide ACL, or editing the
 * ShareGrants of the folder's resource through the sharing service. The three property readers
 * share PropertiesOfAsync, which loads a bag for a logon, folder, message or attachment. They also
 * share ValueSize, which estimates a value's byte size against the inline limit so that oversized
 * values become per-value errors. In each handler the response header is written only after the
 * checks that raise a RopException.
 */
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    private async Task ModifyPermissionsAsync(RopModifyRowsRequest r, MapiWriter w, CancellationToken ct)
    {
        // The shown folder's permissions address its resource's ShareGrants, or the
        // owner-wide grants at the mailbox level ('*'). Modify-row flags: ROW_ADD 0x01
        // (by EntryId, or the Default row by member id 0), ROW_MODIFY 0x02 (by member id),
        // ROW_REMOVE 0x04; ReplaceRows (0x01) clears the resource's grants first.
        var folderObj = Input<FolderObject>(r);
        var sharing = RequireSharing();
        var mbox = folderObj.Logon.Mailbox;
        var owner = mbox.Owner;
        // The actor is the delegate working in the mailbox, or the owner when no delegated actor
        // is set, and it is the identity checked and recorded for every grant change.
        var actor = mbox.Access.Actor ?? owner;
        // All rows are checked before anything else, so one row with a combined or unknown flag
        // value such as 0x03 refuses the whole request before any grant is touched.
        foreach (var row in r.Rows)
        {
            if (row.Flags != 0x01 && row.Flags != 0x02 && row.Flags != 0x04)
            {
                throw new RopException(MapiError.InvalidParam);
            }
        }
        // FreeBusyData rows are only authorized, never stored, and the response carries just the
        // header.
        if (IsFreeBusyData(folderObj.Folder))
        {
            await AcceptFreeBusyDataPermissionsAsync(folderObj, r, sharing, owner, actor, ct).ConfigureAwait(false);
            WriteHeader(w, r);
            return;
        }
        var res = MapiAccess.ResourceOf(folderObj.Folder);
        if (res is null)
        {
            // No shareable resource behind the folder: public folders are refused, the
            // mailbox-wide ACL only accepts a save that leaves it unchanged.
            if (mbox.IsPublic)
            {
                throw new RopException(MapiError.NotSupported);
            }
            await AcceptUnchangedMailboxPermissionsAsync(r, sharing, owner, actor, ct).ConfigureAwait(false);
            WriteHeader(w, r);
            return;
        }
        var (kind, resourceId) = res.Value;
        var calendar = kind == ShareResourceKind.Calendar;
        // ModifyFlags bit 0x02 tells GrantMemberAsync whether the client sent free/busy bits for
        // calendar grants.
        var withFreeBusy = (r.ModifyFlags & 0x02) != 0;
        // Authorization comes before the grant list is read or changed, so a refused actor alters
        // nothing.
        if (!await sharing.CanManageGrantsAsync(actor, owner.Id, kind, resourceId, ct).ConfigureAwait(false))
        {
            throw new RopException(MapiError.AccessDenied);
        }
        // This snapshot of the owner's grants covering this resource is what MemberGrantee and
        // GrantMemberAsync consult, and upserts or removals below do not refresh it. Within one
        // request, member ids therefore resolve against the grants as they stood at the start, or
        // against none after ReplaceRows.
        var existing = sharing.ListGrantsByOwner(owner.Id, kind).Where(GrantCoversResource).ToList();
        if ((r.ModifyFlags & 0x01) != 0)
        {
            // Every add row's EntryId must map to a principal before any grant is removed.
            foreach (var addRow in r.Rows)
            {
                if (addRow.Flags == 0x01 && addRow.Values.FirstOrDefault(v => v.Tag == PropTags.EntryId).Value is byte[] addEntryId && addEntryId.Length > 0)
                {
                    var addDn = MapiIds.ParseAddressBookEntryId(addEntryId);
                    var addPrincipalId = addDn is null ? (Guid?)null : MapiIds.PrincipalIdFromDn(addDn);
                    if (addPrincipalId is null)
                    {
                        throw new RopException(MapiError.NotFound);
                    }
                }
            }
            // Existing grants are removed only once every add row has resolved, so an unknown
            // EntryId cannot leave the resource stripped of its grants.
            foreach (var g in existing)
            {
                await sharing.RemoveGrantAsync(g.Id, actor, ct).ConfigureAwait(false);
            }
            // After the clear, MemberGrantee can still resolve member 0, but no other id, and
            // calendar free/busy carry-over finds nothing to keep.
            existing.Clear();
        }
        var changed = 0;
        foreach (var row in r.Rows)
        {
            // A missing MemberId yields null, and missing rights count as 0. The int is
            // reinterpreted as uint, so for example -1 becomes 0xFFFFFFFF.
            var memberId = row.Values.FirstOrDefault(v => v.Tag == PropTags.MemberId).Value as long?;
            var rights = (uint)(row.Values.FirstOrDefault(v => v.Tag == PropTags.MemberRights).Value as int? ?? 0);
            switch (row.Flags)
            {
                case 0x01:
                {
                    // A named member: the EntryId names the address book entry.
                    if (row.Values.FirstOrDefault(v => v.Tag == PropTags.EntryId).Value is byte[] entryId && entryId.Length > 0)
                    {
                        var dn = MapiIds.ParseAddressBookEntryId(entryId);
                        var principalId = dn is null ? (Guid?)null : MapiIds.PrincipalIdFromDn(dn);
                        if (principalId is null)
                        {
                            throw new RopException(MapiError.NotFound);
                        }
                        await GrantMemberAsync(ShareGranteeKind.Principal, principalId.Value, rights).ConfigureAwait(false);
                    }
                    else if (memberId is 0)
                    {
                        await GrantMemberAsync(ShareGranteeKind.Tenant, owner.TenantId, rights).ConfigureAwait(false); // Default row
                    }
                    break;
                }
                case 0x02:
                    if (memberId is not { } mid)
                    {
                        throw new RopException(MapiError.InvalidParam);
                    }
                    // A modify for a member id that no snapshot grant maps to is skipped without
                    // error.
                    if (MemberGrantee(mid) is { } target)
                    {
                        await GrantMemberAsync(target.Kind, target.Id, rights).ConfigureAwait(false);
                    }
                    break;
                case 0x04:
                    if (memberId is not { } did)
                    {
                        throw new RopException(MapiError.InvalidParam);
                    }
                    if (MemberGrantee(did) is { } removed)
                    {
                        // Only grants in the snapshot are removed, so a grant upserted earlier in
                        // this same request is not matched here.
                        foreach (var g in existing.Where(g => g.GranteeKind == removed.Kind && g.GranteeId == removed.Id))
                        {
                            await sharing.RemoveGrantAsync(g.Id, actor, ct).ConfigureAwait(false);
                        }
                    }
                    break;
            }
            // The count covers every row, including rows that were skipped.
            changed++;
        }
        Note($"permissions {kind} rows {changed}");
        _session.EventPending = true;
        WriteHeader(w, r);

        bool GrantCoversResource(ShareGrant g) => SharePermissionEvaluator.CoversResource(g, kind, resourceId);

        // Member 0 is the Default row (the tenant); other ids name a principal or domain that
        // already holds a grant on this resource.
        (ShareGranteeKind Kind, Guid Id)? MemberGrantee(long member)
        {
            // Member 0 resolves even when the tenant holds no grant, so a Default modify can
            // create one.
            if (member == 0) return (ShareGranteeKind.Tenant, owner.TenantId);
            // The search is linear and takes the first principal or domain grant whose derived
            // member id equals the requested one.
            var g = existing.FirstOrDefault(x => x.GranteeKind is ShareGranteeKind.Principal or ShareGranteeKind.Domain
                && MemberIdOf(x.GranteeId) == member);
            return g is null ? null : (g.GranteeKind, g.GranteeId);
        }

        // Stores the member's rights as the resource's grant. Without the free/busy flag (0x02)
        // the client sent no free/busy bits, so a calendar grant keeps the ones it had.
        async Task GrantMemberAsync(ShareGranteeKind granteeKind, Guid granteeId, uint memberRights)
        {
            // The calendar flag is passed so the conversion can treat calendar rights differently.
            var permissions = MapiRights.FromMemberRights(memberRights, calendar);
            if (calendar && !withFreeBusy)
            {
                // The grantee's old free/busy bits are collected from every snapshot grant it
                // holds. Those bits replace whatever free/busy bits the conversion produced, so a
                // calendar save without flag 0x02 cannot clear or raise free/busy access.
                var had = existing.Where(g => g.GranteeKind == granteeKind && g.GranteeId == granteeId)
                    .Aggregate(SharePermissions.None, (acc, g) => acc | g.Permissions);
                permissions = (permissions & ~SharePermissions.FreeBusy) | (had & SharePermissions.FreeBusy);
            }
            var result = await sharing.UpsertGrantAsync(new ShareGrantRequest(
                owner.Id, kind, resourceId, granteeKind, granteeId, permissions), actor, ct).ConfigureAwait(false);
            // A refused upsert aborts the request with AccessDenied, but grants already changed by
            // earlier rows stay as they were written.
            if (!result.Succeeded)
            {
                _log.LogInformation("MAPI permissions for {Owner}: grant refused ({Code}) {Message}",
                    owner.Name, result.ErrorCode, result.ErrorMessage);
                throw new RopException(MapiError.AccessDenied);
            }
        }
    }

    /// <summary>
    /// Resolves the folder whose permissions the FreeBusyData folder follows, falling back to the
    /// owner's "default" calendar when it has no resource. It then only requires that the actor may
    /// manage that calendar's grants; the rows themselves are not applied.
    /// </summary>
    private async Task AcceptFreeBusyDataPermissionsAsync(FolderObject fo, RopModifyRowsRequest r, SharingService sharing, Principal owner, Principal actor, CancellationToken ct)
    {
        var permissionFolder = await PermissionFolderAsync(fo.Logon.Mailbox, fo.Folder, ct).ConfigureAwait(false);
        var (kind, resourceId) = MapiAccess.ResourceOf(permissionFolder) ?? (ShareResourceKind.Calendar, "default");
        if (!await sharing.CanManageGrantsAsync(actor, owner.Id, kind, resourceId, ct).ConfigureAwait(false))
        {
            throw new RopException(MapiError.AccessDenied);
        }

        // FreeBusyData follows the permissions of its calendar; accepting the rows keeps
        // the save working without a second authorization surface.
        Note($"permissions FreeBusyData follows calendar rows {r.Rows.Count}");
    }

    /// <summary>
    /// Builds a map from member id to the rights the owner's mailbox-wide grants give. It then
    /// builds the map the rows would produce and throws NotSupported on any difference.
    /// </summary>
    private async Task AcceptUnchangedMailboxPermissionsAsync(RopModifyRowsRequest r, SharingService sharing, Principal owner, Principal actor, CancellationToken ct)
    {
        // A save of the mailbox-wide ACL is only accepted when it expresses exactly the
        // rights the owner's mapped grants already give; any difference is refused.
        if (!await sharing.CanManageGrantsAsync(actor, owner.Id, ShareResourceKind.Mailbox, "*", ct).ConfigureAwait(false))
        {
            throw new RopException(MapiError.AccessDenied);
        }
        var current = new Dictionary<long, SharePermissions>();
        foreach (var g in sharing.ListGrantsByOwner(owner.Id, ShareResourceKind.Mailbox).Where(g => SharePermissionEvaluator.CoversResource(g, ShareResourceKind.Mailbox, "*")))
        {
            if (g.GranteeKind == ShareGranteeKind.Principal)
            {
                // Missing or deleted principals are no members of the table.
                var prin = await _mail.GetPrincipalByIdAsync(g.GranteeId, ct).ConfigureAwait(false);
                if (prin is null || prin.DeletedAtUtc is not null)
                {
                    continue;
                }
            }
            else if (g.GranteeKind == ShareGranteeKind.Domain && await _mail.GetDomainByIdAsync(g.GranteeId, ct).ConfigureAwait(false) is null)
            {
                continue;
            }
            // Principals and domains use their derived member id and the tenant is member 0. Any
            // other grantee kind gets -1 and is left out of the table.
            var member = g.GranteeKind switch
            {
                ShareGranteeKind.Principal or ShareGranteeKind.Domain => MemberIdOf(g.GranteeId),
                ShareGranteeKind.Tenant => 0L,
                _ => -1L,
            };
            if (member != -1)
            {
                // Several grants to the same member are combined with OR into one entry.
                current[member] = current.GetValueOrDefault(member) | g.Permissions;
            }
        }
        foreach (var member in current.Keys.ToList())
        {
            // Current rights are normalized before being compared with the rights converted from
            // the rows.
            current[member] = NormalizeFolderRights(current[member]);
        }
        // With ReplaceRows the rows must describe the whole table, so the wanted map starts empty;
        // otherwise the rows edit a copy of the current map.
        var wanted = (r.ModifyFlags & 0x01) != 0 ? new Dictionary<long, SharePermissions>() : new Dictionary<long, SharePermissions>(current);
        foreach (var row in r.Rows)
        {
            var memberId = row.Values.FirstOrDefault(v => v.Tag == PropTags.MemberId).Value as long?;
            if (row.Flags == 0x01 && row.Values.FirstOrDefault(v => v.Tag == PropTags.EntryId).Value is byte[] entryId && entryId.Length > 0)
            {
                var dn = MapiIds.ParseAddressBookEntryId(entryId);
                var principalId = dn is null ? (Guid?)null : MapiIds.PrincipalIdFromDn(dn);
                if (principalId is null)
                {
                    throw new RopException(MapiError.NotFound);
                }
                memberId = MemberIdOf(principalId.Value);
            }
            else if (row.Flags == 0x01 && memberId is null)
            {
                throw new RopException(MapiError.NotFound);
            }
            if (memberId is not { } member)
            {
                throw new RopException(MapiError.InvalidParam);
            }
            // A row naming member -1 is ignored.
            if (member == -1)
            {
                continue;
            }
            // A remove drops the member, and an add or modify sets its rights. A modify of an id
            // absent from the current map therefore adds a member and causes a refusal below.
            if (row.Flags == 0x04)
            {
                wanted.Remove(member);
            }
            else
            {
                var rights = (uint)(row.Values.FirstOrDefault(v => v.Tag == PropTags.MemberRights).Value as int? ?? 0);
                wanted[member] = MapiRights.FromMemberRights(rights, false);
            }
        }
        // A member missing from either map counts as the enum's default value. For example, with
        // current {0: R}, a modify of member 0 to the same rights passes, while removing member 0
        // compares R with the default and is refused.
        if (current.Keys.Union(wanted.Keys).Any(m => current.GetValueOrDefault(m) != wanted.GetValueOrDefault(m)))
        {
            throw new RopException(MapiError.NotSupported);
        }
        Note($"permissions unchanged rows {r.Rows.Count}");
    }

    /// <summary>
    /// Returns the property bag for a server object. Folder bags get extra counts, messages and
    /// attachments load their content first, and any other object type is refused.
    /// </summary>
    private async Task<PropertyBag> PropertiesOfAsync(ServerObject obj, CancellationToken ct)
    {
        switch (obj)
        {
            case LogonObject logon:
                return await logon.Mailbox.GetStorePropertiesAsync(ct).ConfigureAwait(false);
            case FolderObject fo:
            {
                var bag = await fo.Logon.Mailbox.GetFolderPropertiesAsync(fo.Folder, ct).ConfigureAwait(false);
                switch (fo.Folder.Source)
                {
                    case MapiFolderSource.Special or MapiFolderSource.ImapMailbox:
                    {
                        // For special and IMAP mailbox folders, the number of message objects
                        // listed for the folder key is stored as the associated content count.
                        var count = (await _mapi.ListObjectsAsync(fo.Logon.Mailbox.Owner.Id, fo.Folder.Key, false, ct).ConfigureAwait(false)).Count(o => o.Kind == MapiObjectKind.Message);
                        bag.Set(0x36170003, (int)count); // PidTagAssociatedContentCount
                        break;
                    }
                }
                // Each call starts search counting with a new budget of SearchScanBudget.
                await ApplySearchCountsAsync(fo.Logon.Mailbox, fo.Folder, bag, new(SearchScanBudget), ct).ConfigureAwait(false);
                return bag;
            }
            case MessageObject mo:
                await EnsureMessageContentAsync(mo, ct).ConfigureAwait(false);
                return mo.Props;
            case AttachmentObject ao:
                ao.EnsureContentLoaded();
                return ao.Props;
            default:
                throw new RopException(MapiError.NotSupported);
        }
    }

    /// <summary>
    /// Estimates the wire size of a value: strings take two bytes per char plus a two-byte
    /// terminator ("abc" gives 8), byte arrays their length, collections 8 per element, and
    /// anything else 8.
    /// </summary>
    private static int ValueSize(object? v) => v switch
    {
        string s => (s.Length * 2) + 2,
        byte[] b => b.Length,
        System.Collections.ICollection c => c.Count * 8,
        _ => 8,
    };

    private async Task GetPropertiesSpecificAsync(RopGetPropertiesSpecificRequest r, MapiWriter w, CancellationToken ct)
    {
        var bag = await PropertiesOfAsync(Input(r), ct).ConfigureAwait(false);
        // Per-value ceiling: 0 means the inline limit. Oversized values are reported
        // with the documented per-value error instead of failing the whole row.
        var limit = r.PropertySizeLimit == 0 ? InlineValueLimit : Math.Min((int)r.PropertySizeLimit, InlineValueLimit);
        var values = new PropValue?[r.Tags.Length];
        for (var i = 0; i < r.Tags.Length; i++)
        {
            var v = bag.Get(r.Tags[i]);
            // Tags the bag lacks stay null, and values that are already errors keep their own
            // error code.
            if (v is { } got && got.Type != PropType.Error && ValueSize(got.Value) > limit)
            {
                v = PropValue.Error(r.Tags[i], MapiError.NotEnoughMemory);
            }
            values[i] = v;
        }
        WriteHeader(w, r);
        PropertyRowWriter.WriteRow(w, r.Tags, values, r.WantUnicode);
        // Missing tags include absent values and every error, including the oversize errors set
        // above.
        var missingTags = r.Tags.Where((t, i) => values[i] is null || values[i]!.Value.Type == PropType.Error).ToList();
        // Diagnostics: which tags were asked for and which could not be answered.
        var summary = $"{Input(r).GetType().Name.Replace("Object", "")} tags {r.Tags.Length}";
        var missing = missingTags.Count != 0
            ? $" missing {missingTags.Count}: {string.Join(",", missingTags.Take(16).Select(t => t.ToString("X8")))}"
            : "";
        // The full list of requested tags is logged only for messages with missing tags, capped at
        // 16 tags.
        Note(summary + missing + (Input(r) is MessageObject && missingTags.Count > 0
            ? " asked " + string.Join(",", r.Tags.Take(16).Select(t => t.ToString("X8")))
            : ""));
        if (Input(r) is FolderObject or LogonObject)
        {
            // Type/value of each scalar answer given for a folder or the store.
            var scalars = values
                .Where(v => v is { Value: int or long or bool or DateTime })
                .Take(12)
                .Select(v => $"{v!.Value.Tag:X8}={(v.Value.Value is DateTime dt ? dt.ToString("yyyy-MM-ddTHH:mm:ss") : v.Value.Value)}")
                .ToList();
            if (scalars.Count > 0)
            {
                Note(string.Join(" ", scalars));
            }
        }
    }

    private async Task GetPropertiesAllAsync(RopGetPropertiesAllRequest r, MapiWriter w, CancellationToken ct)
    {
        var bag = await PropertiesOfAsync(Input(r), ct).ConfigureAwait(false);
        var limit = r.PropertySizeLimit == 0 ? InlineValueLimit : Math.Min((int)r.PropertySizeLimit, InlineValueLimit);
        // Internal tags are hidden from the client.
        var all = bag.All.Where(v => !IsInternalTag(v.Tag)).ToList();
        WriteHeader(w, r);
        // The count is capped at 65535 to fit the UInt16 field, and the loop takes the same number
        // of values so count and values agree.
        w.WriteUInt16((ushort)Math.Min(all.Count, 65535));
        foreach (var v in all.Take(65535))
        {
            // Each value is normalized as for an unspecified-type request, honouring the
            // client's Unicode preference.
            var norm = PropertyRowWriter.Normalize(PropType.WithType(v.Tag, PropType.Unspecified), v, r.WantUnicode);
            var value = norm!.Value;
            // The size is measured after normalization, so the client's Unicode choice affects
            // whether a string exceeds the limit.
            if (ValueSize(value.Value) > limit)
            {
                value = PropValue.Error(v.Tag, MapiError.NotEnoughMemory);
            }
            PropertyValueCodec.WriteTagged(w, value);
        }
    }

    private async Task GetPropertiesListAsync(RopRequest r, MapiWriter w, CancellationToken ct)
    {
        var bag = await PropertiesOfAsync(Input(r), ct).ConfigureAwait(false);
        // Internal tags are excluded, and the list is capped at 65535 so its count fits the UInt16
        // written next.
        var tags = bag.Tags.Where(t => !IsInternalTag(t)).Take(65535).ToList();
        WriteHeader(w, r);
        w.WriteUInt16((ushort)tags.Count);
        foreach (var t in tags)
        {
            w.WriteUInt32(t);
        }
    }
}
