/*
 * Serves the MAPI table operations: it opens hierarchy, contents, attachment, rules and permission
 * tables on a folder or message, sets their columns, sort order and restriction, and reads rows
 * back out. GetTableAsync builds a TableObject and binds it to the output handle. SetColumns,
 * SortTable and Restrict change that object, and the last two drop its cached rows, position and
 * bookmarks. QueryRowsAsync calls LoadRowsAsync, which builds rows only when none are cached. On
 * each build it reapplies the restriction, multi-value expansion, sort, row cap and
 * categorization. Search-backed contents tables keep their scan result apart and rebuild it when
 * the session's search criteria generation changes or a refresh falls due.
 */
using System.Runtime.CompilerServices;
using System.Text;

using Microsoft.Extensions.Logging;

using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// The parent type is checked per table kind: hierarchy and contents tables need a folder and
    /// attachment tables need a message, or NotSupported is thrown. Rules and any other ROP id
    /// accept any parent. For hierarchy and contents tables the response carries a row count, so
    /// their rows are built while the table is opened.
    /// </summary>
    private async Task GetTableAsync(RopGetTableRequest r, MapiWriter w, CancellationToken ct)
    {
        var parent = Input(r);
        TableObject table;
        switch (r.RopId)
        {
            case RopId.GetHierarchyTable:
                {
                    if (parent is not FolderObject ho) throw new RopException(MapiError.NotSupported);
                    table = new TableObject { Logon = ho.Logon, Kind = TableKind.Hierarchy, Folder = ho.Folder, Flags = r.TableFlags };
                    break;
                }

            case RopId.GetContentsTable:
                {
                    if (parent is not FolderObject fo) throw new RopException(MapiError.NotSupported);
                    // With free/busy-only access the Read permission check is skipped;
                    // LoadRowsAsync later trims such rows down to free/busy properties.
                    var freeBusyOnly = IsFreeBusyOnly(fo.Logon.Mailbox, fo.Folder);
                    if (!freeBusyOnly)
                    {
                        Require(fo.Logon.Mailbox, fo.Folder, SharePermissions.Read);
                    }

                    // When bit 0x02 of TableFlags is set the search criteria are not loaded, so
                    // Search stays false and the folder is read as plain contents.
                    var search = (r.TableFlags & 0x02) == 0
                        && (await LoadSearchCriteriaAsync(fo.Logon.Mailbox, fo.Folder, ct).ConfigureAwait(false)) is not null;
                    table = new TableObject
                    {
                        Logon          = fo.Logon,
                        Kind           = TableKind.Contents,
                        Folder         = fo.Folder,
                        Flags          = r.TableFlags,
                        FreeBusyOnly   = freeBusyOnly,
                        Search         = search
                    };
                    break;
                }

            case RopId.GetAttachmentTable:
                {
                    if (parent is not MessageObject mo) throw new RopException(MapiError.NotSupported);
                    // The attachment rows are read from the message's Attachments list in
                    // LoadRowsAsync, so the message content must be loaded first.
                    await EnsureMessageContentAsync(mo, ct).ConfigureAwait(false);
                    table = new TableObject { Logon = mo.Logon, Kind = TableKind.Attachments, Message = mo, Flags = r.TableFlags };
                    break;
                }

            case RopId.GetRulesTable:
                {
                    // The ManagePermissions check applies only when the parent is a folder; for
                    // any other parent the rules table has no Folder.
                    var rulesFolder = parent as FolderObject;
                    if (rulesFolder is not null)
                    {
                        Require(rulesFolder.Logon.Mailbox, rulesFolder.Folder, SharePermissions.ManagePermissions);
                    }

                    table = new TableObject { Logon = LogonOf(parent), Kind = TableKind.Rules, Folder = rulesFolder?.Folder, Flags = r.TableFlags };
                    break;
                }

            // Every ROP id not matched above gets a permissions table, with a Folder only when the
            // parent is a folder.
            default:
                {
                    table = new TableObject { Logon = LogonOf(parent), Kind = TableKind.Permissions, Folder = (parent as FolderObject)?.Folder, Flags = r.TableFlags };
                    break;
                }
        }

        // SetOutput must run before the handle is read back from _handles at OutputHandleIndex,
        // because the watches below are keyed by that new handle.
        SetOutput(r, table, parent);

        // Hierarchy tables opened without bit 0x10 on a non-public mailbox are registered in the
        // session's HierarchyTables. Search-backed contents tables are registered in SearchTables
        // under the same rules. Bit 0x80 is passed as the watch's last argument.
        if (table.Kind == TableKind.Hierarchy && (r.TableFlags & 0x10) == 0 && !table.Logon.Mailbox.IsPublic)
        {
            var watchedHid = _handles[r.OutputHandleIndex];
            _session.HierarchyTables[watchedHid] = new HierarchyTableWatch(watchedHid, table.Logon.LogonId, table.Logon.Mailbox.Owner.Id, (r.TableFlags & 0x80) != 0);
        }
        else if (table.Kind == TableKind.Contents && table.Search && (r.TableFlags & 0x10) == 0 && !table.Logon.Mailbox.IsPublic)
        {
            var watchedHid = _handles[r.OutputHandleIndex];
            _session.SearchTables[watchedHid] = new HierarchyTableWatch(watchedHid, table.Logon.LogonId, table.Logon.Mailbox.Owner.Id, (r.TableFlags & 0x80) != 0);
        }

        WriteHeader(w, r);
        if (r.RopId is RopId.GetHierarchyTable or RopId.GetContentsTable)
        {
            // Rows are built here, at open time, and cached on the table, so the first QueryRows
            // call reuses them.
            var rows = await LoadRowsAsync(table, ct).ConfigureAwait(false); w.WriteUInt32((uint)rows.Count);
            Note($"{table.Folder?.Key} flags 0x{r.TableFlags:X2} rows {rows.Count}");
        }
    }

    /// <summary>
    /// Returns the cached t.Rows when present; otherwise it builds rows from the source for the
    /// table kind and then filters, expands, sorts, caps and categorizes them in that order.
    /// </summary>
    private async Task<List<TableRow>> LoadRowsAsync(TableObject t, CancellationToken ct)
    {
        // A search table's cached scan is thrown away, together with its rows, base rows and
        // bookmarks, when the criteria generation has moved or SearchRefreshDue reports a refresh.
        if (t.Search && t.SearchRows is not null &&
            (t.SearchGeneration != _session.SearchCriteriaGeneration || SearchRefreshDue(t.SearchSequence, _session.ChangeSequence, t.SearchComputedAtMs, t.SearchScanned, Environment.TickCount64)))
        {
            t.SearchRows = null;
            t.Rows = null;
            TableBaseRows.Remove(t);
            t.Bookmarks.Clear();
        }
        if (t.Rows is not null)
        {
            return t.Rows;
        }

        var mailbox = t.Logon.Mailbox;
        var rows = new List<TableRow>();
        switch (t.Kind)
        {
            case TableKind.Contents when t.Search && !t.FreeBusyOnly:
                {
                    if (t.SearchRows is null)
                    {
                        // The sequence and generation are taken before the scan is awaited, so the
                        // stored values describe the state the scan started from.
                        t.SearchSequence = _session.ChangeSequence;
                        t.SearchGeneration = _session.SearchCriteriaGeneration;
                        var (behind, scanned, capped) = await LoadSearchRowsAsync(mailbox, t.Folder!, ct, false).ConfigureAwait(false);
                        t.SearchRows = behind;
                        t.SearchScanned = scanned;
                        t.SearchComputedAtMs = Environment.TickCount64;
                        RememberSearchCounts(mailbox, t.Folder!, behind, scanned, t.SearchSequence, t.SearchGeneration);
                        // A scan that hit SearchScanBudget is logged only once per table, even if
                        // later rebuilds are capped again.
                        if (capped && !t.SearchBudgetLogged)
                        {
                            t.SearchBudgetLogged = true;
                            _log.LogWarning("MAPI search folder {Folder} of {Mailbox}: scan budget of {Budget} rows reached, showing {Rows} matches found so far", t.Folder!.Key, mailbox.Owner.Name, SearchScanBudget, behind.Count);
                        }
                    }

                    rows.AddRange(t.SearchRows);
                    break;
                }

            case TableKind.Contents when t.FreeBusyOnly:
                {
                    // Free/busy reads load the full content rows first and then strip them.
                    rows.AddRange(await LoadContentRowsAsync(mailbox, t.Folder!, t.Associated, ct).ConfigureAwait(false));
                    // Free/busy-only read: associated rows are hidden, the rest keep only free/busy properties.
                    if (t.Associated)
                    {
                        rows.Clear();
                    }
                    else
                    {
                        // The named-property map is passed to ReduceToFreeBusy so it can pick out
                        // the free/busy properties that are kept.
                        var named = await mailbox.NamedAsync(ct).ConfigureAwait(false);
                        ReduceToFreeBusy(rows, named);
                    }
                    break;
                }

            case TableKind.Contents:
                {
                    rows.AddRange(await LoadContentRowsAsync(mailbox, t.Folder!, t.Associated, ct).ConfigureAwait(false));
                    break;
                }

            case TableKind.Hierarchy:
                {
                    var allFolders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
                    // The key lookup goes to ApplySearchCountsAsync. The StrongBox counter is one
                    // shared object, so every folder in the recursion draws from a single
                    // SearchScanBudget.
                    var byKey = allFolders.ToDictionary(f => f.Key, StringComparer.Ordinal);
                    var countBudget = new StrongBox<int>(SearchScanBudget);
                    await AddHierarchyRowsAsync(mailbox, allFolders, byKey, countBudget, rows, t.Folder!, 0, ct).ConfigureAwait(false);

                    break;
                }

            case TableKind.Permissions:
                {
                    rows.AddRange(await LoadPermissionRowsAsync(t, ct).ConfigureAwait(false)); break;
                }

            case TableKind.Rules:
                {
                    rows.AddRange(await LoadRuleRowsAsync(t, ct).ConfigureAwait(false)); break;
                }

            case TableKind.Attachments:
                foreach (var attachment in t.Message!.Attachments)
                {
                    var attachmentProps = AttachmentRowProps(attachment);
                    rows.Add(new TableRow(0, (ulong)attachment.AttachNumber, attachmentProps, 0));
                }

                break;
        }

        // RopRestrict filter, evaluated on every materialization.
        if (t.Restriction is { } search)
        {
            // The filter builds a new list, leaving the source rows, such as the cached
            // SearchRows, untouched.
            rows = rows.Where(row => search.Evaluate(row.Props.Get)).ToList();
        }

        // A multi-value instance sort key (0x3000 in the type) expands to one row per value; only the first such key counts.
        foreach (var mviSort in t.Sort.Where(s => (s.Tag & 0x3000u) == 0x3000u).Take(1))
        {
            rows = ExpandMultiValueInstances(rows, mviSort.Tag);
        }

        // List.Sort is not stable, so rows that compare equal on every key may come out in any
        // order.
        if (t.Sort.Count > 0)
        {
            rows.Sort(CompareRows);
        }

        // The cap runs after sorting, so the rows kept are the first MaxTableRows in sort order.
        if (rows.Count > MaxTableRows)
        {
            rows = rows.Take(MaxTableRows).ToList();
        }

        // Categorized contents tables keep the sorted base rows and get category rows.
        if (t.CategorizedCount > 0 && t.Kind == TableKind.Contents)
        {
            // The sorted, capped base rows are stored with the change sequence and criteria
            // generation current at build time; Categorize then returns the list with category
            // rows.
            TableBaseRows.AddOrUpdate(t, new CachedBaseRows(rows, _session.ChangeSequence, _session.SearchCriteriaGeneration));
            rows = Categorize(t, rows);
        }
        else
        {
            TableBaseRows.Remove(t);
        }

        t.Rows = rows;
        // Keeps the cursor inside the new row set; for example, position 50 over 30 rows becomes
        // 30, which is the end of the table.
        if (t.Position > rows.Count)
        {
            t.Position = rows.Count;
        }

        return rows;

        // Orders two rows by the table's sort keys in turn; a multi-value instance key compares
        // the single value its expansion stored.
        int CompareRows(TableRow a, TableRow b)
        {
            foreach (var key in t.Sort)
            {
                // For instance keys the tag with 0x3000 cleared is compared.
                // ExpandMultiValueInstances stored the value under that tag. Order bit 0x01 flips
                // the result, so a comparison of 1 becomes -1.
                var tag = (key.Tag & 0x3000u) == 0x3000u ? key.Tag & ~0x3000u : key.Tag;
                var cmp = Restriction.CompareValues(a.Props.Get(tag)?.Value, b.Props.Get(tag)?.Value);
                if (cmp != 0) return (key.Order & 0x01) != 0 ? -cmp : cmp;   // TABLE_SORT_DESCEND
            }
            return 0;
        }

        // One row per child folder of parent; a depth table walks the whole subtree, depth first.
        async Task AddHierarchyRowsAsync(MapiMailbox mailbox, IReadOnlyList<MapiFolder> allFolders,
            IReadOnlyDictionary<string, MapiFolder> byKey, StrongBox<int> countBudget, List<TableRow> rows,
            MapiFolder parent, int depth, CancellationToken ct)
        {
            // Children are found by scanning the full folder list for a matching ParentKey, in
            // list order. The cap is checked before each child, so nested calls stop as soon as
            // MaxTableRows rows exist.
            foreach (var child in allFolders.Where(f => f.ParentKey == parent.Key))
            {
                if (rows.Count >= MaxTableRows) return;
                ulong fid = mailbox.Fid(child);
                var props = await mailbox.GetFolderPropertiesAsync(child, ct).ConfigureAwait(false);
                await ApplySearchCountsAsync(mailbox, child, props, countBudget, ct, byKey).ConfigureAwait(false);
                // Each folder row carries its nesting depth, starting at 0 for direct children,
                // and uses its folder id as both row ids.
                props.Set(0x3005_0003, depth);          // PidTagDepth
                props.Set(0x0FF5_0003, 1);              // PidTagRowType: leaf
                props.Set(0x674D_0014, (long)fid);      // PidTagInstID
                props.Set(0x674E_0003, 0);              // PidTagInstanceNum
                rows.Add(new TableRow(fid, fid, props, 0));
                // In a depth table each folder's subtree follows it at once, at depth + 1.
                if (t.Depth)
                    await AddHierarchyRowsAsync(mailbox, allFolders, byKey, countBudget, rows, child, depth + 1, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Rows come from up to three sources, in this order: IMAP messages, DAV collection items, then
    /// natively stored MAPI objects. Associated reads skip the first two and keep only native
    /// objects of kind AssociatedMessage.
    /// </summary>
    private async Task<List<TableRow>> LoadContentRowsAsync(MapiMailbox mailbox, MapiFolder folder, bool associated, CancellationToken ct)
    {
        var rows = new List<TableRow>();
        var folderId = mailbox.Fid(folder);
        // FAI is Outlook's hidden-item bag; IMAP folders have no such class.
        if (!associated && folder.Source == MapiFolderSource.ImapMailbox)
        {
            var msgs = await mailbox.ListImapMessagesAsync(folder, ct).ConfigureAwait(false);
            // Stored MAPI properties, keyed by message key, are laid over the generated summary;
            // ProtectedMessageIds are passed so those properties are not replaced.
            var overlays = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, msgs.Select(m => MapiMailbox.MessageKey(m.Item1.Id)).ToList(), ct).ConfigureAwait(false);
            await mailbox.NamedAsync(ct).ConfigureAwait(false);
            var retentionMap = await mailbox.ResolveFolderRetentionAsync(folder, ct).ConfigureAwait(false);
            foreach (var (meta, uid, size) in msgs)
            {
                var props = mailbox.GetMessageSummary(folder, meta, uid, size);
                if (overlays.TryGetValue(MapiMailbox.MessageKey(meta.Id), out var ov))
                {
                    props.Overlay(ov, ProtectedMessageIds);
                }

                MapiChangeTracker.Reapply(props, mailbox.ReplGuid);
                mailbox.ApplyMailLabels(props, meta);
                MapiMailbox.ApplyMessageRetentionDates(props, meta.InternalDateUtc, retentionMap);
                AddRowMarkers(props);
                // The row's second id is built from the IMAP uid with 0x0001 as the second
                // argument to MakeId; the first id is the folder id.
                rows.Add(new TableRow(folderId, MapiIds.MakeId(uid, 0x0001), props, 0));
            }
        }

        if (!associated && folder.Source == MapiFolderSource.DavCollection)
        {
            var named = await mailbox.NamedAsync(ct).ConfigureAwait(false);
            var items = await mailbox.ListDavItemsAsync(folder, ct).ConfigureAwait(false);
            // DAV items get the same overlay, with the protected ids worked out per item from its
            // own properties.
            var overlays = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, items.Select(i => MapiDavBridge.Key(i.Item1)).ToList(), ct).ConfigureAwait(false);
            foreach (var (res, uid, contentSize) in items)
            {
                var content = mailbox.DavItemContent(folder, res, uid, contentSize, named);
                if (overlays.TryGetValue(MapiDavBridge.Key(res), out var ov))
                {
                    content.Props.Overlay(ov, DavProtectedIds(content.Props));
                }

                MapiChangeTracker.Reapply(content.Props, mailbox.ReplGuid);
                AddRowMarkers(content.Props);
                rows.Add(new TableRow(folderId, MapiIds.MakeId(uid, 0x0001), content.Props, 0));
            }
        }

        var kind = associated ? MapiObjectKind.AssociatedMessage : MapiObjectKind.Message;
        var records = await _mapi.ListObjectsAsync(mailbox.Owner.Id, folder.Key, false, ct).ConfigureAwait(false);
        // Every object record is listed, but only those of the requested kind become rows.
        var natives = records.Where(o => o.Kind == kind).ToList();
        if (natives.Count > 0)
        {
            var ids = await _mapi.GetOrAssignGlobCntsAsync(mailbox.Owner.Id, natives.Select(n => n.ObjectKey).ToList(), ct).ConfigureAwait(false);
            var props = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, natives.Select(n => n.ObjectKey).ToList(), ct).ConfigureAwait(false);
            foreach (var native in natives)
            {
                // An object with no stored properties gets an empty list, so it still produces a
                // row.
                var messageProps = NativeMessageProps(mailbox, folder, native, ids[native.ObjectKey], props.GetValueOrDefault(native.ObjectKey) ?? []);
                AddRowMarkers(messageProps);
                rows.Add(new TableRow(folderId, MapiIds.MakeId(ids[native.ObjectKey], 0x0001), messageProps, 0));
            }
        }
        return rows;
    }

    /// <summary>
    /// Marks a row as a leaf at depth 0 with instance number 0, the values an unexpanded,
    /// uncategorized row carries.
    /// </summary>
    private static void AddRowMarkers(PropertyBag props)
    {
        props.Set(PropTags.RowType, 0x00000001);
        props.Set(0x30050003u, 0); // PidTagDepth
        props.Set(PropTags.InstanceNum, 0);
    }

    private TableObject Table(RopRequest r)
    {
        return Input<TableObject>(r);
    }

    private void SetColumns(RopSetColumnsRequest r, MapiWriter w)
    {
        // An empty column set is rejected with InvalidParam. Columns only shape how rows are
        // written, so the cached rows and position are kept.
        var t = Table(r); if (r.Tags.Length == 0) { throw new RopException(MapiError.InvalidParam); }

        t.Columns = r.Tags;
        if (_session.HierarchyTables.ContainsKey(_handles[r.InputHandleIndex]))
        {
            Note("cols " + string.Join(",", r.Tags.Select(c => c.ToString("X8"))));
        }

        WriteHeader(w, r);
        // TableStatus: complete.
        w.WriteByte(0);
    }

    private void SortTable(RopSortTableRequest r, MapiWriter w)
    {
        var t = Table(r);
        // The counts must nest: categorized keys cannot exceed the sort keys, and expanded cannot
        // exceed categorized. For example, two sorts with CategorizedCount 3 is rejected.
        if (r.CategorizedCount > r.Sorts.Count || r.ExpandedCount > r.CategorizedCount)
        {
            throw new RopException(MapiError.InvalidParam);
        }

        t.Sort = r.Sorts; t.CategorizedCount = r.CategorizedCount; t.ExpandedCount = r.ExpandedCount;
        t.CategoryState.Clear();
        // A new sort resets the category state, the cached rows, the base rows, the cursor and the
        // bookmarks, so the next read rebuilds from the start.
        t.Rows = null; TableBaseRows.Remove(t); t.Position = 0; t.Bookmarks.Clear();
        WriteHeader(w, r);
        // TableStatus: complete.
        w.WriteByte(0);
    }

    private void Restrict(RopRestrictRequest r, MapiWriter w)
    {
        // Like a sort change, a new restriction drops the cached rows and resets the cursor and
        // bookmarks; the filter is applied on the next build.
        var t = Table(r); t.Restriction = r.Restriction; t.Rows = null; TableBaseRows.Remove(t); t.Position = 0; t.Bookmarks.Clear();
        WriteHeader(w, r);
        // TableStatus: complete.
        w.WriteByte(0);
    }

    private async Task QueryRowsAsync(RopQueryRowsRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var columns = t.Columns ?? throw new RopException(0x000004B9u); // ecNullObject
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // Bit 0x1 of Flags set means the rows are read without moving the table's cursor.
        var advance = (r.Flags & 0x1) == 0;

        WriteHeader(w, r);
        var originIndex = w.Length;
        // The origin byte and row count are reserved first and patched once the loop knows the
        // final position and how many rows fit.
        w.WriteByte(0); // origin, patched
        var countAt = w.ReserveUInt16();
        var returned = 0;
        var position = t.Position;
        // Rows stop once the response passes this length; at least one row is always returned.
        const int budget = 28664;

        while (returned < r.RowCount)
        {
            // A backward read takes the row before the cursor; from position 5 it reads index 4,
            // then 3, and so on.
            var index = r.Forward ? position : position - 1;
            if (index < 0 || index >= rows.Count)
            {
                break;
            }

            var mark = w.Length;
            WriteTableRow(w, columns, rows[index], t.Unicode);
            // A row that pushes the response past the budget is cut off again, unless it is the
            // first row; this is why at least one row always goes out.
            if (w.Length > budget && returned > 0)
            {
                w.Truncate(mark);
                break;
            }

            returned++;
            position += r.Forward ? 1 : -1;
        }

        if (advance)
        {
            t.Position = position;
        }

        // Origin reports where the cursor ended: 2 at or past the end, 0 at the start, 1 between;
        // a backward read that reaches index 0 reports 0.
        var origin = position >= rows.Count ? 2 : (position > 0 ? 1 : 0);
        w.PatchByte(originIndex, (byte)origin);
        w.PatchUInt16(countAt, (ushort)returned);
        Note($"{t.Kind} {returned} of {rows.Count} cols {columns.Length}");
    }

    private static void WriteTableRow(MapiWriter w, uint[] columns, TableRow row, bool unicode)
    {
        var values = new PropValue?[columns.Length];
        var types = new uint[columns.Length];
        for (var i = 0; i < columns.Length; i++)
        {
            var tag = columns[i];
            PropValue? value;
            // A column with both 0x1000 and 0x2000 set is an instanced multi-value column.
            if ((tag & 0x3000) == 0x3000)
            {
                // Instanced multi-value column: the row's own instance is delivered as a single value, taken from the multi-value property when the single-value tag is absent.
                tag &= ~0x3000u;
                value = row.Props.Get(tag);
                if (value is null && row.Props.Get((columns[i] & ~0x2000u)) is { } multi && multi.Value is System.Collections.IList list && list.Count > 0)
                {
                    // Instance numbers count from 1 and are clamped to the list; instance 0 reads
                    // element 0, and instance 5 on a three-value list reads element 2.
                    value = new PropValue(tag, list[(int)Math.Min(Math.Max(row.Instance, 1), list.Count) - 1]);
                }
            }
            else
            {
                // For other columns only 0x2000 is cleared, and the resulting tag is both looked
                // up and reported.
                tag &= ~0x2000u;
                value = row.Props.Get(tag);
            }

            types[i] = tag;
            // Values that TooLargeForRow flags are sent as an error value with code 0x8007000E in
            // place of the data.
            values[i] = value is { } pv && TooLargeForRow(pv) ? PropValue.Error(tag, 0x8007000E) : value;
        }

        PropertyRowWriter.WriteRow(w, types, values, unicode);
    }

    /// <summary>One row per value of the multi-value sort column, each a copy of the source row carrying its own value under the single-value tag and PR_INSTANCE_NUM numbered from 1. Rows without values stay as they are; the result stops at maxRows.</summary>
    public static List<TableRow> ExpandMultiValueInstances(List<TableRow> rows, uint mviTag, int maxRows = MaxTableRows)
    {
        // The single-value target drops both the multi-value and the instance flag; the source lookup keeps the multi-value flag.
        var target = mviTag & ~0x3000u;
        var source = mviTag & ~0x2000u;

        // The starting capacity is the smaller of the input row count and maxRows.
        var expanded = new List<TableRow>(Math.Min(rows.Count, maxRows));
        foreach (var row in rows)
        {
            if (expanded.Count >= maxRows)
            {
                break;
            }

            if (row.Props.Get(source) is not { Value: System.Collections.IList multi } || multi.Count == 0)
            {
                expanded.Add(row);
                continue;
            }

            // Copies are limited to the room left under maxRows; for example, maxRows 10 with 8
            // rows already kept and 5 values yields 2 copies.
            var instances = Math.Min(multi.Count, maxRows - expanded.Count);
            for (var i = 0; i < instances; i++)
            {
                // Each instance gets its own property bag, so setting the single value and
                // instance number does not touch the source row or the other copies.
                var props = new PropertyBag();
                foreach (var pv in row.Props.All)
                {
                    props.Set(pv.Tag, pv.Value);
                }

                props.Set(target, multi[i]);
                props.Set(PropTags.InstanceNum, i + 1);
                expanded.Add(row with { Props = props, Instance = (uint)(i + 1) });
            }
        }

        return expanded;
    }

    /// <summary>Category row ids derive from the group value path (SHA-256, top bit set), so they stay the same across table regenerations.</summary>
    private static ulong CategoryId(IEnumerable<object?> path)
    {
        // The group values are joined with U+0001: null becomes empty, byte arrays become hex and
        // DateTime becomes ticks. For example, ["a", null] gives "a" followed by the separator.
        var text = string.Join("\u0001", path.Select(v => v switch
        {
            null => "",
            byte[] b => Convert.ToHexString(b),
            DateTime d => d.Ticks.ToString(),
            _ => v.ToString()
        }));
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // The id is the first eight hash bytes read in machine byte order. The top bit is then
        // set, which keeps every category id at or above 0x8000000000000000.
        var id = BitConverter.ToUInt64(hash, 0);
        return id | 0x8000_0000_0000_0000;
    }
}
