/*
 * Handles the Inbox rule table and search-folder criteria for the partial RopExecutor. On the
 * rules side, SyncRuleStateAsync reconciles the stored MAPI rule list with the owner's visual
 * rules. LoadRuleRowsAsync presents that list as table rows. ModifyRulesAsync applies client row
 * edits, projects each rule back to a visual rule or marks it client-only, and recompiles the
 * Sieve script. ApplyStoreOutOfOfficeAsync only flips the vacation flag. On the search side,
 * SetSearchCriteriaAsync stores restriction, scope and flags, keeps the frozen snapshot in step,
 * notifies every session of the owner and resets open contents tables; GetSearchCriteriaAsync
 * echoes the stored criteria.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Sieve.Models;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Brings the stored rule state up to date with the visual rules before anyone reads or edits
    /// it, and writes it back only when something changed. Visual rules are walked in order with a
    /// running sequence of 10, 20, 30 and so on. Only newly created entries take that sequence;
    /// existing entries keep the one they have. For example, with three visual rules where only the
    /// third is new, the new entry gets Id = NextId and Sequence 30.
    /// </summary>
    private async Task<MapiRuleState> SyncRuleStateAsync(MapiMailbox mailbox, CancellationToken ct)
    {
        var owner = mailbox.Owner.Id;
        var state = await LoadRuleStateAsync(owner, ct);
        var (_, visual) = await LoadVisualRulesAsync(owner, ct);
        var ctx = await RuleContextAsync(mailbox, ct);
        var changed = false;
        var visualIds = visual.Select(v => v.Id).ToHashSet(StringComparer.Ordinal);
        // Client-only entries have no visual counterpart by design and survive; server entries
        // whose visual rule is gone, or that never had one, are dropped.
        changed |= state.Rules.RemoveAll(e => !e.ClientOnly && (e.VisualId is null || !visualIds.Contains(e.VisualId))) > 0;
        var seq = 0;
        foreach (var v in visual)
        {
            seq += 10;
            var hash = MapiRuleMapper.HashOf(v);
            var entry = state.Rules.FirstOrDefault(e => e.VisualId == v.Id);
            // An equal hash means the stored condition and actions already match the visual rule,
            // so the costly mapping is skipped.
            if (entry is not null && entry.VisualHash == hash) continue;   // current
            var (cond, actions) = await MapiRuleMapper.FromVisualAsync(v, ctx);
            if (entry is null)
            {
                entry = new MapiRuleEntry { Id = state.NextId++, VisualId = v.Id, Sequence = seq };
                state.Rules.Add(entry);
            }
            entry.Name = v.Name;
            entry.State = MapiRuleMapper.StateOf(v);
            entry.Condition = cond;
            entry.Actions = actions;
            entry.VisualHash = hash;
            // A rule that maps from a visual rule is by definition server-side, so any earlier
            // client-only mark and its reason are cleared.
            entry.ClientOnly = false;
            entry.Reason = null;
            changed = true;
        }
        if (changed) await SaveRuleStateAsync(owner, state, ct);
        return state;
    }

    /// <summary>
    /// Only the Inbox carries rules; any other folder yields an empty table. Rows come out in
    /// sequence order, with ties broken by id.
    /// </summary>
    private async Task<List<TableRow>> LoadRuleRowsAsync(TableObject t, CancellationToken ct)
    {
        var rows = new List<TableRow>();
        if (t.Folder is not { Special: MapiSpecialFolder.Inbox }) return rows;
        var state = await SyncRuleStateAsync(t.Logon.Mailbox, ct);
        foreach (var e in state.Rules.OrderBy(e => e.Sequence).ThenBy(e => e.Id))
        {
            var b = new PropertyBag();
            b.Set(PropTags.RuleId, e.Id);
            b.Set(PropTags.RuleSequence, e.Sequence);
            // Client-only rules are reported with the StError bit added to their state and
            // RuleError 4 below, so the client sees them as not running on the server.
            b.Set(PropTags.RuleState, e.ClientOnly ? e.State | MapiRuleMapper.StError : e.State);
            b.Set(PropTags.RuleUserFlags, e.UserFlags);
            b.Set(PropTags.RuleLevel, e.Level);
            b.Set(PropTags.RuleName, e.Name);
            b.Set(PropTags.RuleProvider, e.Provider);
            b.Set(PropTags.RuleProviderData, e.ProviderData ?? Array.Empty<byte>());
            b.Set(PropTags.RuleCondition, e.Condition);
            b.Set(PropTags.RuleActions, e.Actions);
            if (e.ClientOnly)
                b.Set(PropTags.RuleError, 4);
            b.Set(PropTags.RowType, 1);
            b.Set(PropTags.InstanceKey, BitConverter.GetBytes(e.Id));
            rows.Add(new TableRow(0, (ulong)e.Id, b, 0));
        }
        Note($"rules {rows.Count} client-only {state.Rules.Count(e => e.ClientOnly)}");
        return rows;
    }

    /// <summary>
    /// Inbox only, and the caller needs WriteProperties. The state is synced first, so edits apply
    /// to the current list. With Replace, all existing entries are cleared before the rows are
    /// applied. After the edits, every entry is re-projected in sequence order. The state is saved,
    /// and the Sieve script is recompiled from the server-side rules unless the mailbox has a
    /// hand-written script.
    /// </summary>
    private async Task ModifyRulesAsync(RopModifyRowsRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var mailbox = fo.Logon.Mailbox;
        if (fo.Folder.Special != MapiSpecialFolder.Inbox) throw new RopException(MapiError.NotSupported);
        Require(mailbox, fo.Folder, SharePermissions.WriteProperties);
        var owner = mailbox.Owner;
        var state = await SyncRuleStateAsync(mailbox, ct);
        if ((r.ModifyFlags & RuleModifyFlags.Replace) != 0) state.Rules.Clear();
        foreach (var row in r.Rows)
        {
            // The rule id is taken only when it arrives as a long; otherwise id stays null, no
            // entry matches, and Modify or Remove fail with NotFound.
            var id = row.Values.FirstOrDefault(v => v.Tag == PropTags.RuleId).Value is long l ? l : (long?)null;
            switch (row.Flags)
            {
                case ModifyRowsFlags.Add:
                    // At most 256 rules; adding a 257th fails with error 1143.
                    if (state.Rules.Count >= 256)
                        throw new RopException(1143u);
                    // The sequence follows the count: with 3 rules present, the new rule gets 40.
                    // After removals this can equal an existing sequence, which the ordering then
                    // breaks by id.
                    var e = new MapiRuleEntry { Id = state.NextId++, Sequence = (state.Rules.Count + 1) * 10 };
                    ApplyRuleProps(e, row.Values);
                    state.Rules.Add(e);
                    break;
                case ModifyRowsFlags.Modify:
                    var m = state.Rules.FirstOrDefault(x => x.Id == id)
                            ?? throw new RopException(MapiError.NotFound);
                    ApplyRuleProps(m, row.Values);
                    break;
                case ModifyRowsFlags.Remove:
                    if (state.Rules.RemoveAll(x => x.Id == id) == 0)
                        throw new RopException(MapiError.NotFound);
                    break;
                default:
                    throw new RopException(MapiError.InvalidParam);
            }
        }
        var ctx = await RuleContextAsync(mailbox, ct);
        var (current, previous) = await LoadVisualRulesAsync(owner.Id, ct);
        var custom = IsCustomSieve(current);
        var visual = new List<VisualRule>();
        foreach (var e in state.Rules.OrderBy(x => x.Sequence).ThenBy(x => x.Id))
        {
            // An entry still linked to an earlier visual rule is rebuilt from that rule in the
            // previous set, so its original conditions and actions are kept. Only name, enabled
            // and stop-processing are taken from the MAPI state, and an empty name keeps the old
            // one.
            var old = e.VisualId is not null && e.VisualHash is not null
                ? previous.FirstOrDefault(p => p.Id == e.VisualId) : null;
            VisualRule? v; string? reason;
            if (old is not null)
            {
                v = old with
                {
                    Name = e.Name.Length > 0 ? e.Name : old.Name,
                    Enabled = (e.State & MapiRuleMapper.StEnabled) != 0,
                    StopProcessingMoreRules = (e.State & MapiRuleMapper.StExitLevel) != 0
                };
                reason = null;
            }
            else
                (v, reason) = await MapiRuleMapper.ToVisualAsync(e, ctx);
            // With a hand-written script nothing is projected, so every rule becomes client-only
            // with this reason.
            if (custom && v is not null)
            {
                v = null;
                reason = "the mailbox uses a hand-written Sieve script";
            }
            if (v is not null)
            {
                // External-destination guard: an unapproved external redirect target demotes
                // the rule to client-only exactly as a condition shape outside the MAPI subset
                // does, and the recorded reason says why.
                var redirects = v.Actions.Where(a => a.Type is VisualActionType.ForwardTo or VisualActionType.ForwardCopyTo).Select(a => a.Value);
                var unapproved = await ExternalForwardingGuard.FindUnapprovedExternalTargetsAsync(_mail, owner, redirects, ct);
                if (unapproved.Count > 0) { v = null; reason = "external forwarding must be confirmed in the webmail with 2FA or a passkey"; }
            }
            // A client-only entry loses its visual link, so the next sync does not try to match
            // it; server rules are gathered in sequence order for the recompile.
            if (v is null) { e.ClientOnly = true; e.Reason = reason; e.VisualId = null; e.VisualHash = null; continue; }
            e.ClientOnly = false; e.Reason = null; e.VisualId = v.Id; e.VisualHash = MapiRuleMapper.HashOf(v);
            visual.Add(v);
        }
        // The state is saved before the recompile, so it is stored even if the Rules service is
        // missing or the recompile throws.
        await SaveRuleStateAsync(owner.Id, state, ct);
        // A hand-written script is the owner's and survives untouched; only projectable
        // scripts are rewritten.
        if (!custom)
        {
            var rules = _services.Rules ?? throw new RopException(MapiError.NotSupported);
            // A fresh copy of the principal is used when one is found, falling back to the logon's
            // owner.
            var ch = await _mail.GetPrincipalByIdAsync(owner.Id, ct) ?? owner;
            await rules.RecompilePrincipalSieveAsync(ch, visual, ct);
        }
        foreach (var e in state.Rules.Where(x => x.ClientOnly))
            _log.LogInformation("MAPI rule {Rule} of {Owner} is client-only: {Reason}", e.Id, owner.Name, e.Reason);
        Note($"rules {state.Rules.Count} server {visual.Count} client-only {state.Rules.Count(x => x.ClientOnly)}");
        WriteHeader(w, r);
    }

    /// <summary>
    /// Absent or non-boolean OutOfOfficeState values are ignored. An unchanged flag causes no
    /// write. A change upserts the principal and recompiles Sieve with a null rule list when a
    /// Rules service exists.
    /// </summary>
    private async Task ApplyStoreOutOfOfficeAsync(MapiMailbox mailbox, System.Collections.Generic.IReadOnlyList<PropValue> values, CancellationToken ct)
    {
        // MessageStore PidTagOOFState: BOOL; it only toggles the principal's vacation flag,
        // the existing vacation message and dates stay as they are.
        if (values.FirstOrDefault(v => v.Tag == PropTags.OutOfOfficeState).Value is not bool oof) return;
        var account = await _mail.GetPrincipalByIdAsync(mailbox.Owner.Id, ct);
        if (account is null || account.VacationEnabled == oof) return;
        var updated = account with { VacationEnabled = oof };
        await _mail.UpsertPrincipalAsync(updated, ct);
        if (_services.Rules is { } rules)
            await rules.RecompilePrincipalSieveAsync(updated, null, ct);
    }

    /// <summary>
    /// A cached search result is refreshed only when the folder sequence has moved and either the
    /// last scan was cheap (fewer than SearchCheapScanRows rows) or SearchRefreshIntervalMs has
    /// passed. Example: computed 5, current 6, a large scan, with too little time elapsed, gives
    /// false.
    /// </summary>
    public static bool SearchRefreshDue(long computedSequence, long currentSequence, long computedAtMs, int scanned, long nowMs) =>
        computedSequence != currentSequence && (scanned < SearchCheapScanRows || nowMs - computedAtMs >= SearchRefreshIntervalMs);

    /// <summary>
    /// Only MAPI-native folders accept criteria. Scope folders are checked first, then the new
    /// criteria are merged with the previous ones and stored. The frozen snapshot is rebuilt or
    /// removed, and every session of the owner gets a table change. Open contents tables on this
    /// folder in the current session are reset to reload from the new search.
    /// </summary>
    private async Task SetSearchCriteriaAsync(RopSetSearchCriteriaRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var mailbox = fo.Logon.Mailbox;
        if (fo.Folder.Source != MapiFolderSource.MapiNative) throw new RopException(MapiError.NotSupported);
        // A criteria folder is mutated only by its owner, an admin, or a write delegate
        // (each folder carries its own effective share).
        Require(mailbox, fo.Folder, SharePermissions.WriteProperties);
        // More than 1000 scope folders is too complex; an unknown folder id is not found.
        if (r.FolderIds.Length > 1000) throw new RopException(0x80040117u);
        foreach (var id in r.FolderIds)
        {
            // Each scope folder must resolve in this mailbox before anything is written.
            var f = await mailbox.GetFolderAsync(id, ct) ?? throw new RopException(MapiError.NotFound);
            // A search folder cannot search itself.
            if (f.Key == fo.Folder.Key) throw new RopException(MapiError.InvalidParam);
        }
        var previous = await LoadSearchCriteriaAsync(mailbox, fo.Folder, ct);
        SearchCriteria? criteria;
        try
        {
            // Apply merges the request with the previous criteria; a malformed restriction maps to
            // InvalidParam and a null result to NotInitialized.
            criteria = SearchCriteria.Apply(previous, r.RestrictionData, r.FolderIds, r.SearchFlags);
        }
        catch (MapiFormatException)
        {
            throw new RopException(MapiError.InvalidParam);
        }
        if (criteria is null) throw new RopException(MapiError.NotInitialized);
        // Criteria are managed state: one restriction blob, one explicit-scope blob, their
        // search flags in their own container-row property.
        await _mapi.SetPropertiesAsync(mailbox.Owner.Id, fo.Folder.Key, new[]
        {
            new MapiStoredProperty(SearchCriteriaTag, criteria.RestrictionData),
            PropertyBag.Encode(new PropValue(SearchFlagsTag, (int)criteria.Flags)),
            new MapiStoredProperty(SearchScopeTag, SearchCriteria.EncodeFolderIds(criteria.FolderIds)),
        }, ct);
        // The frozen match set is kept as the matching row ids in one property, present only
        // while the search is static or stopped.
        var frozen = criteria.Static || criteria.Stopped;
        var wasFrozen = previous is not null && (previous.Static || previous.Stopped);
        // The snapshot is recomputed from live results when the search becomes frozen, when a
        // frozen search gets a new restriction or scope, or when the stored snapshot is missing.
        if (frozen && (!wasFrozen || r.RestrictionData.Length > 0 || r.FolderIds.Length > 0
                       || await LoadSearchSnapshotAsync(mailbox, fo.Folder, ct) is null))
        {
            // ignoreSnapshot forces the live search, so the old snapshot cannot feed the new one.
            var (snap, _, _) = await LoadSearchRowsAsync(mailbox, fo.Folder, ct, ignoreSnapshot: true);
            await _mapi.SetPropertiesAsync(mailbox.Owner.Id, fo.Folder.Key,
                new[] { new MapiStoredProperty(SearchSnapshotTag, EncodeRowIds(snap.Select(x => x.RowId))) }, ct);
        }
        else if (!frozen && wasFrozen)
        {
            // Leaving the static or stopped state deletes the snapshot, so reads go back to live
            // results.
            await _mapi.DeletePropertiesAsync(mailbox.Owner.Id, fo.Folder.Key, new uint[] { SearchSnapshotTag }, ct);
        }
        Note($"{fo.Folder.Key} folders {criteria.FolderIds.Count} flags 0x{r.SearchFlags:X8} {Restriction.Describe(criteria.Restriction)}");
        var fid = mailbox.Fid(fo.Folder);
        // Every session of the owner plus this one, deduplicated; without a session registry only
        // this session is told.
        var watchers = _services.Sessions is { } sessions
            ? sessions.SessionsOf(mailbox.Owner.Id).Append(_session).Distinct().ToList()
            : new List<EmsmdbSession>(1) { _session };
        foreach (var other in watchers)
        {
            other.BumpSearchCriteriaGeneration();
            // A SearchCompleted event is queued only for running searches, to registrations that
            // want mask 0x80 for this folder.
            if (!criteria.Stopped)
            {
                foreach (var reg in other.Notifications.Values)
                    if (MapiNotifications.Wants(reg, mailbox.Owner.Id, 0x80, fid, 0))
                        other.QueueNotification(reg.Handle, $"sc/{reg.Handle}/{fid:X}", true,
                            MapiNotifications.SearchCompleted(reg.Handle, reg.LogonId, fid));
            }
            // Criteria replacement is TABLE_CHANGED — every client must visibly re-query;
            // soft events would leave Outlook displaying its pre-criteria row cache.
            other.QueueTableChange(mailbox.Owner.Id, fo.Folder.Key);
            // Another session with pending work is flagged so the change goes out with it
            // instead of waiting for that connection's next push.
            if (other != _session && other.HasPendingWork) other.EventPending = true;
        }
        // Open contents views watching this folder reload once — the search criteria just
        // changed what the server presents.
        foreach (var (handle, o) in _session.Entries)
        {
            // Only contents tables are reset, and those opened with flag 0x2 are left alone.
            if (o is not TableObject { Kind: TableKind.Contents } table || (table.Flags & 0x2) != 0) continue;
            if (table.Folder?.Key != fo.Folder.Key || table.Logon.Mailbox.Owner.Id != mailbox.Owner.Id) continue;
            // The snapshot came from the old search, so the next FindRow/QueryRows
            // re-snapshots from the new search results.
            table.Search = true;
            table.SearchRows = null;
            table.Rows = null;
            TableBaseRows.Remove(table);
            table.Position = 0;
            table.Bookmarks.Clear();
            // Private-store views opened without flag 0x10 get a search-table watch and,
            // unless that watch suppresses its own, a table reload.
            if ((table.Flags & 0x10) != 0 || table.Logon.Mailbox.IsPublic) continue;
            // Flag 0x80 on the table decides whether the watch suppresses its own reload
            // notification.
            var watch = new HierarchyTableWatch(handle, table.Logon.LogonId, mailbox.Owner.Id, (table.Flags & 0x80) != 0);
            _session.SearchTables[handle] = watch;
            if (!watch.SuppressOwn)
                _session.QueueNotification(handle, $"t/{handle}", true,
                    MapiNotifications.TableReload(handle, table.Logon.LogonId, contents: true, search: table.Search));
        }
        // Marks this session so the queued notifications go out with the response.
        _session.EventPending = true;
        WriteHeader(w, r);
    }

    /// <summary>
    /// Fails with NotInitialized when the folder has no stored criteria. The restriction is sent
    /// only when requested and when its length fits the 16-bit size field; otherwise size 0 is
    /// written.
    /// </summary>
    private async Task GetSearchCriteriaAsync(RopGetSearchCriteriaRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var criteria = await LoadSearchCriteriaAsync(fo.Logon.Mailbox, fo.Folder, ct)
                       ?? throw new RopException(MapiError.NotInitialized);
        WriteHeader(w, r);
        // RestrictionDataSize is wire-capped at 0xFFFF; the echoed FolderIds and the
        // wire-view SearchFlags follow.
        if (r.IncludeRestriction && criteria.RestrictionData.Length <= ushort.MaxValue)
        {
            w.WriteUInt16((ushort)criteria.RestrictionData.Length);
            w.WriteBytes(criteria.RestrictionData);
        }
        else
        {
            w.WriteUInt16(0);
        }
        w.WriteByte(r.LogonId);
        IReadOnlyList<ulong> folders = r.IncludeFolders ? criteria.FolderIds : Array.Empty<ulong>();
        // The count is written as 16 bits; SetSearchCriteriaAsync accepts at most 1000 scope
        // folders per request.
        w.WriteUInt16((ushort)folders.Count);
        foreach (var id in folders) w.WriteUInt64(id);
        // The client sees ReportedFlags, not the stored Flags value.
        w.WriteUInt32(criteria.ReportedFlags);
    }

}
