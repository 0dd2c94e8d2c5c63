/*
 * Handles the table-navigation requests of a session: building the categorized view of a contents
 * table, expanding and collapsing categories, saving and restoring that collapse state, seeking by
 * origin, bookmark or fraction, creating and freeing bookmarks, finding a row, and listing
 * columns. Each handler resolves its TableObject, calls LoadRowsAsync for the current row list,
 * then reads or changes the table's shared state: Position, Bookmarks, NextBookmark, CategoryState
 * and Rows. Categorized views are rebuilt from cached leaf rows only while the session's change
 * sequence and search-criteria generation still match the cache. Failing checks throw RopException
 * before WriteHeader is called, so an error reply carries no partial payload. Rule-property
 * mapping and a byte-counting stream are helpers beside these handlers.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// Executes ROP buffers against the session.
/// </summary>
public sealed partial class RopExecutor
{
    private static readonly HashSet<ushort> NotCopiedMessageIds =
    [
        0x674A, 0x6748, 0x674D, 0x674E, 0x0FFF, 0x0E09, 0x0FF6, 0x0FF9, 0x65E0, 0x65E1, 0x65E2,
        0x67A4, 0x65E3, 0x0FFB, 0x0FFA, 0x0FFE, 0x0FF4, 0x0FF7, 0x0FF5, 0x3005, 0x0E08,
    ];

    private static readonly TimeSpan MaxFolderListAge = TimeSpan.FromMinutes(1);

    private static readonly HashSet<ushort> FreeBusyKeptIds =
    [
        0x674A, 0x6748, 0x674D, 0x674E, 0x0FFF, 0x0E09, 0x0FF6, 0x0FF9, 0x65E0, 0x65E1, 0x65E2,
        0x67A4, 0x65E3, 0x0FFE, 0x001A, 0x0E07, 0x0036, 0x0FF5, 0x3005, 0x0060, 0x0061, 0x0FF4,
        0x0FF7, 0x0FFB, 0x0FFA,
    ];

    private static readonly NamedPropDef[] FreeBusyKeptNamed =
    [
        NamedProps.AppointmentStartWhole,
        NamedProps.AppointmentEndWhole,
        NamedProps.BusyStatus,
        NamedProps.AppointmentSubType,
        NamedProps.Recurring,
        NamedProps.IsRecurring,
        NamedProps.AppointmentRecur,
        NamedProps.RecurrenceType,
        NamedProps.ClipStart,
        NamedProps.ClipEnd,
        NamedProps.AppointmentDuration,
        NamedProps.CommonStart,
        NamedProps.CommonEnd,
        NamedProps.TimeZoneStruct,
        NamedProps.TimeZoneDefinitionRecur,
        NamedProps.TimeZoneDefinitionStartDisplay,
        NamedProps.TimeZoneDefinitionEndDisplay,
        NamedProps.GlobalObjectId,
        NamedProps.CleanGlobalObjectId,
    ];

    private static readonly HashSet<ushort> FxExcludedMessageIds =
    [
        0x65E0, 0x65E1, 0x65E2, 0x65E3, 0x3008, 0x674A, 0x6748, 0x674D, 0x674E, 0x67A4, 0x0FFF,
        0x0E09, 0x0FF6, 0x0FF9, 0x0FFB, 0x0FFA, 0x0FFE, 0x0FF4, 0x0FF7, 0x0E69, 0x0FF5, 0x3005,
        0x0E08, 0x0E1B, 0x0E21,
    ];

    private static readonly HashSet<ushort> FxExcludedFolderIds =
    [
        0x65E0, 0x65E1, 0x65E2, 0x65E3, 0x3008, 0x3001, 0x6748, 0x6749, 0x67A4, 0x0FFF, 0x0E09,
        0x0FF6, 0x0FF9, 0x0FFB, 0x0FFA, 0x0FFE, 0x0FF4, 0x0FF7, 0x6639, 0x3602, 0x3603, 0x3617,
        0x360A, 0x6638, 0x663E, 0x0E08, 0x670A, 0x670B, 0x3005, 0x0FF5,
    ];

    private static readonly HashSet<ushort> ProtectedMessageIds =
    [
        0x674A, 0x6748, 0x0FFF, 0x0E09, 0x65E0, 0x65E1, 0x65E2, 0x67A4, 0x65E3, 0x0E07, 0x0E69,
        0x0E08, 0x0FF6, 0x0FF9, 0x0E1B,
    ];

    private static readonly uint[] RecipientColumns =
    [
        0x39FE001F, 0x39000003, 0x5FF6001F, 0x5FFD0003, 0x5FFF0003,
        0x0FFF0102, 0x300B0102, 0x5FF70102, 0x5FDF0003, 0x0FFE0003,
    ];

    private static readonly ushort[] ContentIds = [0x1000, 0x1013, 0x1009, 0x0037, 0x0E1D, 0x003D, 0x0E1B];

    public static readonly Guid PsMapi = new("00020328-0000-0000-C000-000000000046");

    private static readonly JsonSerializerOptions RulesJson = new() { WriteIndented = false };

    /// <summary>
    /// Keyed weakly by table, so an entry lives no longer than its TableObject; it holds the
    /// uncategorized leaf rows, which lets expand, collapse and collapse-state restore re-run
    /// Categorize without reloading from the store.
    /// </summary>
    private static readonly ConditionalWeakTable<TableObject, CachedBaseRows> TableBaseRows = new();

    /// <summary>
    /// Build the category-expanded view of a contents table: one header row
    /// per distinct value at each categorized sort level, followed by the
    /// leaves of expanded categories.
    /// </summary>
    private static List<TableRow> Categorize(TableObject t, List<TableRow> leaves)
    {
        // Sixteen extra slots leave room for header rows on top of the leaves.
        var result = new List<TableRow>(leaves.Count + 16);
        var levels = t.CategorizedCount;
        // For each categorized sort level, bits 0x3000 of the tag are cleared when both are set,
        // and otherwise only bit 0x2000 is cleared; for example 0x0037301F and 0x0037201F both
        // become 0x0037001F, which is the tag actually read from the rows.
        var tags = t.Sort
            .Take(levels)
            .Select(s => (s.Tag & 0x3000) == 0x3000 ? s.Tag & 0xFFFFCFFF : s.Tag & 0xFFFFDFFF)
            .ToArray();
        Group(leaves, 0, new List<object>(), true);
        return result;

        // Recursive walk over one sort level: rows with equal values form a category, each visible
        // category gets a header row, and leaves are emitted only when every category above them
        // is expanded.
        void Group(List<TableRow> rows, int depth, List<object> path, bool visible)
        {
            if (depth == levels)
            {
                // Hidden leaves are dropped, but the recursion above still walks hidden subtrees,
                // computing category ids and nothing more.
                if (!visible)
                {
                    return;
                }

                foreach (var row in rows)
                {
                    // Leaves are marked with 1 in 0x0FF50003 and carry the total level count in
                    // 0x30050003, while headers carry 3 or 4 and their own depth.
                    row.Props.Set(0x0FF50003, 1);
                    row.Props.Set(0x30050003, levels);
                    result.Add(row);
                }

                return;
            }

            // Only adjacent rows are compared, so leaves must already be sorted on the category
            // tags; equal values separated by other rows would form two categories. Example with
            // one level and values A, A, B: header A, two leaves, header B, one leaf.
            for (var start = 0; start < rows.Count;)
            {
                var value = rows[start].Props.Get(tags[depth])?.Value;
                var end = start + 1;
                while (end < rows.Count && Restriction.CompareValues(rows[end].Props.Get(tags[depth])?.Value, value) == 0)
                {
                    end++;
                }

                var members = rows.GetRange(start, end - start);
                // The path holds the values of all enclosing categories plus this one, so the same
                // value under different parents yields a different id.
                var memberPath = new List<object>(path) { value };
                var id = CategoryId(memberPath);
                // A saved per-category choice wins; otherwise levels shallower than ExpandedCount
                // start expanded.
                var expanded = t.CategoryState.TryGetValue(id, out var state) ? state : depth < t.ExpandedCount;
                if (visible)
                {
                    var header = new PropertyBag();
                    if (value is not null)
                    {
                        header.Set(tags[depth], value);
                    }

                    for (var p = 0; p < depth; p++)
                    {
                        // Parent values are copied to the header so it shows the whole category
                        // path; null values are left unset.
                        if (path[p] is { } parent)
                        {
                            header.Set(tags[p], parent);
                        }
                    }

                    header.Set(0x0FF50003, expanded ? 3 : 4);
                    header.Set(0x30050003, depth);
                    header.Set(0x674D0014, (long)id);
                    header.Set(0x674E0003, 0);
                    header.Set(0x0FF60102, BitConverter.GetBytes(id));
                    // Total member count, then the count of members whose 0x0E070003 value has bit
                    // 1 clear.
                    header.Set(0x36020003, members.Count);
                    header.Set(0x36030003, members.Count(m => (m.Props.GetValue<int>(0x0E070003) & 1) == 0));
                    // Header rows borrow the folder of their first member and use the category id
                    // as row id with instance 0.
                    result.Add(new TableRow(members[0].FolderId, id, header, 0));
                }

                Group(members, depth + 1, memberPath, visible && expanded);
                start = end;
            }
        }
    }

    /// <summary>
    /// Expands the category when RopId is 0x59 and collapses it otherwise; it recomputes the view
    /// and keeps the cursor on the same row it pointed at before.
    /// </summary>
    private async System.Threading.Tasks.Task ExpandCollapseRowAsync(RopExpandRowRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        if (t.CategorizedCount == 0)
        {
            throw new RopException(0x8004010F, null);
        }

        var before = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // The target must be a header row (0x0FF50003 of 3 or 4) whose row id equals the requested
        // category id; leaves or unknown ids give error 0x8004010F.
        var at = before.FindIndex(x => x.RowId == r.CategoryId && x.Props.GetValue<int>(0x0FF50003) is 3 or 4);
        if (at < 0)
        {
            throw new RopException(0x8004010F, null);
        }

        var expand = r.RopId == 0x59;
        var wasExpanded = before[at].Props.GetValue<int>(0x0FF50003) == 3;
        // Remembered by identity because indices shift once rows are added or removed.
        var current = t.Position < before.Count ? before[t.Position] : null;
        t.CategoryState[r.CategoryId] = expand;

        List<TableRow> rows;
        // A cache hit needs both the change sequence and the search generation to match; any store
        // change or new search criteria forces a full reload through LoadRowsAsync.
        if (TableBaseRows.TryGetValue(t, out var cached)
            && cached.ChangeSequence == _session.ChangeSequence
            && cached.SearchGeneration == _session.SearchCriteriaGeneration)
        {
            rows = Categorize(t, cached.BaseRows);
            t.Rows = rows;
            if (t.Position > rows.Count)
            {
                t.Position = rows.Count;
            }
        }
        else
        {
            t.Rows = null;
            rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        }

        var delta = rows.Count - before.Count;
        if (current is not null)
        {
            var moved = rows.FindIndex(x => x.RowId == current.RowId && x.Instance == current.Instance);
            // If the remembered row is now hidden inside the collapsed category, the cursor lands
            // just after the header, capped at the row count.
            t.Position = moved >= 0 ? moved : Math.Min(at + 1, rows.Count);
        }

        WriteHeader(w, r);
        if (!expand)
        {
            // A collapse reports the number of rows removed only when the category had been open;
            // collapsing an already collapsed one reports 0.
            w.WriteUInt32((uint)(wasExpanded ? -delta : 0));
            Note($"collapse {-delta}");
            return;
        }

        // Example: a collapsed header at index 4 with 3 leaves gives delta 3, and rows 5 to 7 are
        // sent. If it was already open, 0 is reported and the loop writes nothing.
        w.WriteUInt32((uint)(wasExpanded ? 0 : delta));
        var columns = t.Columns ?? throw new RopException(0x4B9, null);
        var countAt = w.ReserveUInt16();
        var written = 0;
        // The cap applies to the writer's total length, so the row that crosses it is cut back to
        // its start mark and left out of the count.
        const int MaxRowBytes = 28664;
        for (var i = at + 1; i < rows.Count && written < r.MaxRowCount && !wasExpanded && i <= at + delta; written++, i++)
        {
            var mark = w.Length;
            WriteTableRow(w, columns, rows[i], t.Unicode);
            if (w.Length > MaxRowBytes)
            {
                w.Truncate(mark);
                break;
            }
        }

        // The row count is reserved before the rows and patched afterwards, since truncation can
        // end the loop early.
        w.PatchUInt16(countAt, (ushort)written);
        Note($"expand {delta} rows {written}");
    }

    private async System.Threading.Tasks.Task GetCollapseStateAsync(RopGetCollapseStateRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // Blob layout: 8-byte row id, 4-byte instance, 4-byte entry count, then 9 bytes per
        // category (8-byte id plus 1 expanded byte); SetCollapseStateAsync reads the same layout.
        var state = new MapiWriter(16 + t.CategoryState.Count * 9);
        state.WriteUInt64(r.RowId);
        state.WriteUInt32(r.RowInstanceNumber);
        state.WriteUInt32((uint)t.CategoryState.Count);
        foreach (var (categoryId, expanded) in t.CategoryState)
        {
            state.WriteUInt64(categoryId);
            state.WriteByte((byte)(expanded ? 1 : 0));
        }

        WriteHeader(w, r);
        w.WriteUInt16((ushort)state.Length);
        w.WriteBytes(state.WrittenSpan);
    }

    /// <summary>
    /// Restores a blob from GetCollapseStateAsync and returns a new bookmark on the saved row. A
    /// blob shorter than 16 bytes leaves the category state alone and bookmarks row id 0.
    /// </summary>
    private async System.Threading.Tasks.Task SetCollapseStateAsync(RopBookmarkRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        ulong rowId = 0;
        uint instance = 0;
        if (r.Bookmark.Length >= 16)
        {
            var reader = new MapiReader(r.Bookmark);
            rowId = reader.ReadUInt64();
            instance = reader.ReadUInt32();
            var count = reader.ReadCount32(9);
            // The saved state replaces every existing per-category choice rather than merging with
            // it.
            t.CategoryState.Clear();
            for (var i = 0; i < count; i++)
            {
                t.CategoryState[reader.ReadUInt64()] = reader.ReadByte() != 0;
            }

            if (t.CategorizedCount > 0
                && t.Kind == TableKind.Contents
                && TableBaseRows.TryGetValue(t, out var cached)
                && cached.ChangeSequence == _session.ChangeSequence
                && cached.SearchGeneration == _session.SearchCriteriaGeneration)
            {
                t.Rows = Categorize(t, cached.BaseRows);
            }
            else
            {
                // Clearing Rows makes the following LoadRowsAsync rebuild the view under the
                // restored state.
                t.Rows = null;
            }
        }

        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // An instance of 0 matches any instance of the row id; when no row matches, the bookmark
        // points at row 0.
        var index = rows.FindIndex(x => x.RowId == rowId && (instance == 0 || x.Instance == instance));
        // At most 256 bookmarks may be live on one table; beyond that error 0x477 is returned.
        if (t.Bookmarks.Count >= 256)
        {
            throw new RopException(0x477, null);
        }

        var bookmark = t.NextBookmark++;
        t.Bookmarks[bookmark] = index >= 0 ? index : 0;
        WriteHeader(w, r);
        w.WriteUInt16(4);
        w.WriteUInt32(bookmark);
    }

    /// <summary>
    /// Strings are measured in characters: 255 for id 0x1000 and 4096 for others. Binary values
    /// allow InlineValueLimit bytes for ids 0x7C07 to 0x7C09 and 4096 bytes otherwise.
    /// </summary>
    private static bool TooLargeForRow(PropValue v) => v.Value switch
    {
        string s => v.Id == 0x1000 ? s.Length > 255 : s.Length > 4096,
        byte[] bytes => bytes.Length > (v.Id is 0x7C07 or 0x7C08 or 0x7C09 ? InlineValueLimit : 4096),
        _ => false,
    };

    private async System.Threading.Tasks.Task SeekRowAsync(RopSeekRowRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // Origin 0 is the first row, 2 is past the last row, and any other value is the current
        // position.
        var start = r.Origin switch
        {
            0 => 0,
            2 => rows.Count,
            _ => t.Position,
        };
        var wanted = start + r.RowCount;
        var position = Math.Clamp(wanted, 0, rows.Count);
        t.Position = position;
        WriteHeader(w, r);
        // The flag is 1 when the move was clamped, and the signed count is what actually moved.
        // Example: position 3 of 5 rows with RowCount 10 moves to 5, flag 1, reported 2; RowCount
        // -5 moves to 0, reported -3.
        w.WriteByte((byte)(position != wanted ? 1 : 0));
        w.WriteInt32(position - start);
    }

    private async System.Threading.Tasks.Task SeekRowBookmarkAsync(RopSeekRowBookmarkRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // Bookmarks must be exactly 4 bytes and still live; otherwise error 0x80040405.
        if (r.Bookmark.Length != 4 || !t.Bookmarks.TryGetValue(BitConverter.ToUInt32(r.Bookmark), out var start))
        {
            throw new RopException(0x80040405, null);
        }

        // A bookmark stores an index, not a row identity, so after rows change it may point
        // elsewhere or past the end; the clamp keeps the position within 0 to the row count.
        var wanted = start + r.RowCount;
        var position = Math.Clamp(wanted, 0, rows.Count);
        t.Position = position;
        WriteHeader(w, r);
        w.WriteByte(0);
        w.WriteByte((byte)(position != wanted ? 1 : 0));
        w.WriteInt32(position - start);
    }

    private async System.Threading.Tasks.Task SeekRowFractionalAsync(RopSeekRowFractionalRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // The product is taken in 64 bits before dividing so large counts do not overflow; for
        // example 10 rows at 1/2 gives 5. A zero denominator moves to the first row.
        t.Position = r.Denominator == 0
            ? 0
            : (int)Math.Clamp(rows.Count * (long)r.Numerator / r.Denominator, 0L, rows.Count);
        WriteHeader(w, r);
    }

    private async System.Threading.Tasks.Task QueryPositionAsync(RopRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        WriteHeader(w, r);
        w.WriteUInt32((uint)t.Position);
        w.WriteUInt32((uint)rows.Count);
    }

    private async System.Threading.Tasks.Task CreateBookmarkAsync(RopRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // Bookmark ids come from an ever-increasing counter, so freed ids are not handed out again
        // while the counter grows.
        if (t.Bookmarks.Count >= 256)
        {
            throw new RopException(0x477, null);
        }

        var bookmark = t.NextBookmark++;
        t.Bookmarks[bookmark] = t.Position;
        WriteHeader(w, r);
        w.WriteUInt16(4);
        w.WriteUInt32(bookmark);
    }

    private void FreeBookmark(RopBookmarkRequest r, MapiWriter w)
    {
        var t = Table(r);
        // A malformed or unknown bookmark is ignored and the reply still succeeds.
        if (r.Bookmark.Length == 4)
        {
            t.Bookmarks.Remove(BitConverter.ToUInt32(r.Bookmark));
        }

        WriteHeader(w, r);
    }

    private async System.Threading.Tasks.Task FindRowAsync(RopFindRowRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var columns = t.Columns ?? throw new RopException(0x4B9, null);
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        int start;
        switch (r.Origin)
        {
            case 0:
                start = 0;
                break;
            case 2:
                start = rows.Count;
                break;
            case 1:
                start = t.Position;
                break;
            // Any origin other than 0, 1 or 2 means the search starts at the bookmark given in the
            // request.
            default:
                if (r.Bookmark.Length != 4 || !t.Bookmarks.TryGetValue(BitConverter.ToUInt32(r.Bookmark), out var marked))
                {
                    throw new RopException(0x80040405, null);
                }

                start = marked;
                break;
        }

        // Bit 1 of the flags searches backward, starting with the row before the start; a forward
        // search includes the start row.
        var backward = (r.Flags & 1) != 0;
        var found = -1;
        if (backward)
        {
            for (var i = Math.Min(start, rows.Count) - 1; i >= 0; i--)
            {
                var row = rows[i];
                // A missing restriction matches the first row tried.
                if (r.Restriction is null || r.Restriction.Evaluate(tag => row.Props.Get(tag)))
                {
                    found = i;
                    break;
                }
            }
        }
        else
        {
            for (var i = Math.Max(0, start); i < rows.Count; i++)
            {
                var row = rows[i];
                if (r.Restriction is null || r.Restriction.Evaluate(tag => row.Props.Get(tag)))
                {
                    found = i;
                    break;
                }
            }
        }

        Note($"{t.Kind} rows {rows.Count} found {found}");
        if (found < 0)
        {
            // When nothing matches, error 0x8004010F is returned and the cursor stays where it
            // was.
            throw new RopException(0x8004010F, null);
        }

        // The cursor moves onto the matched row, and the row is written with the table's current
        // columns.
        t.Position = found;
        WriteHeader(w, r);
        w.WriteByte(0);
        w.WriteByte(1);
        WriteTableRow(w, columns, rows[found], t.Unicode);
    }

    private async System.Threading.Tasks.Task QueryColumnsAllAsync(RopRequest r, MapiWriter w, CancellationToken ct)
    {
        var t = Table(r);
        var rows = await LoadRowsAsync(t, ct).ConfigureAwait(false);
        // Tags are gathered from every loaded row, internal ones are dropped, and only the first
        // type seen for each property id is kept, up to 1000 tags.
        var tags = rows
            .SelectMany(x => x.Props.Tags)
            .Where(tag => !IsInternalTag(tag))
            .GroupBy(tag => PropType.IdOf(tag))
            .Select(g => g.First())
            .Take(1000)
            .ToList();
        WriteHeader(w, r);
        w.WriteUInt16((ushort)tags.Count);
        foreach (var tag in tags)
        {
            w.WriteUInt32(tag);
        }
    }

    /// <summary>
    /// Normalizes as a Files resource, then round-trips through member rights, so only rights those
    /// mappings can represent survive.
    /// </summary>
    internal static SharePermissions NormalizeFolderRights(SharePermissions p)
    {
        return MapiRights.FromMemberRights(
            MapiRights.ToMemberRights(SharePermissionEvaluator.Normalize(ShareResourceKind.Files, p), false),
            false);
    }

    /// <summary>
    /// Copies the recognized rule properties from values onto the entry; values of an unexpected
    /// type leave the entry's existing field unchanged.
    /// </summary>
    internal static void ApplyRuleProps(MapiRuleEntry e, IReadOnlyList<PropValue> values)
    {
        foreach (var v in values)
        {
            switch (v.Tag)
            {
                case 0x66760003:
                    e.Sequence = v.Value is int sequence ? sequence : e.Sequence;
                    continue;
                case 0x66770003:
                    // Bits 0x42 are always cleared from a client-supplied state, so 0x43 is stored
                    // as 0x01.
                    e.State = v.Value is int state ? state & ~0x42 : e.State;
                    continue;
                case 0x66780003:
                    e.UserFlags = v.Value is int userFlags ? userFlags : e.UserFlags;
                    continue;
                case 0x66830003:
                    e.Level = v.Value is int level ? level : e.Level;
                    continue;
                case 0x66840102:
                    // A value that is not a byte array clears the provider data to null.
                    e.ProviderData = v.Value as byte[];
                    continue;
                case 0x667900FD:
                    // The condition is replaced, and VisualHash reset, only when the bytes differ;
                    // identical input leaves the hash alone.
                    if (v.Value is byte[] condition && !condition.AsSpan().SequenceEqual(e.Condition))
                    {
                        e.Condition = condition;
                        e.VisualHash = null;
                        continue;
                    }

                    break;
                case 0x668000FE:
                    if (v.Value is byte[] actions && !actions.AsSpan().SequenceEqual(e.Actions))
                    {
                        e.Actions = actions;
                        e.VisualHash = null;
                        continue;
                    }

                    break;
            }

            // Name and provider match on property id alone, so either string type is accepted for
            // the tag.
            if (PropType.IdOf(v.Tag) == PropType.IdOf(0x6682001Fu) && v.Value is string name)
            {
                e.Name = name;
                continue;
            }

            if (PropType.IdOf(v.Tag) == PropType.IdOf(0x6681001Fu) && v.Value is string provider)
            {
                e.Provider = provider;
            }
        }
    }

    /// <summary>
    /// Write-only stream that only counts the bytes written to it.
    /// </summary>
    private sealed class CountingStream : Stream
    {
        private long _count;

        public long ByteCount => _count;

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => _count;

        public override long Position
        {
            get => _count;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => _count += count;

        public override void Write(ReadOnlySpan<byte> buffer) => _count += buffer.Length;
    }

    private sealed partial record CachedBaseRows(List<TableRow> BaseRows, long ChangeSequence, long SearchGeneration);
}
