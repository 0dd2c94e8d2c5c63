/*
 * Stores mailing-list member allowlists and DAV collections and items (calendars, address books,
 * notes, tasks) in SQL Server. Each method opens its own connection through OpenConnectionAsync,
 * runs parameterised SQL and maps rows with ReadDavCollection or ReadDavItem.
 * EnsureDefaultDavCollectionsAsync combines ListDavCollectionsAsync and UpsertDavCollectionAsync
 * to create whichever "default" collections a principal lacks. Slugs are trimmed and lower-cased
 * before writes and slug lookups. Items are soft-deleted through deleted_at_utc, and most readers
 * skip those rows.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    // ── Principal-Mitgliedschaften (Allowlist für Listen) ────────
    public async Task SetListMembersAsync(Guid listPrincipalId, IReadOnlyList<string> memberAddresses, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        // The delete and all inserts share this transaction, so a failure before CommitAsync
        // leaves the previous member set in place.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);

        // The whole member set is replaced: every existing row for the list goes first, so an
        // empty input list clears the membership.
        await using (var del = conn.CreateCommand())
        {
            // SqlClient requires each command on a connection with a pending local transaction to
            // be enlisted explicitly, otherwise execution throws.
            del.Transaction = tx;
            del.CommandText = "DELETE FROM dbo.principal_members WHERE list_principal_id = @pid";
            del.Parameters.AddWithValue("@pid", listPrincipalId);
            await del.ExecuteNonQueryAsync(ct);
        }

        foreach (var adr in memberAddresses.Select(m => m.Trim().ToLowerInvariant()).Where(m => m.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // One INSERT per address, so round trips grow with the size of the list.
            await using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO dbo.principal_members (list_principal_id, member_address) VALUES (@pid, @addr)";
            ins.Parameters.AddWithValue("@pid", listPrincipalId);
            ins.Parameters.AddWithValue("@addr", adr);
            await ins.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    public async Task<IReadOnlyList<string>> ListMembersAsync(Guid listPrincipalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Returns addresses sorted alphabetically, and an empty list when the list has no members.
        cmd.CommandText = "SELECT member_address FROM dbo.principal_members WHERE list_principal_id = @pid ORDER BY member_address";
        cmd.Parameters.AddWithValue("@pid", listPrincipalId);
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    // ── DAV: Sammlungen & Items ─────────────────────────────────
    public async Task EnsureDefaultDavCollectionsAsync(Guid principalId, CancellationToken ct = default)
    {
        // All collections of every kind are read once, and each kind is then checked against that
        // snapshot.
        var existing = await ListDavCollectionsAsync(principalId, ct: ct);
        // The existing default is matched case-insensitively on slug, and only kinds without one
        // are created. If two callers race, the second upsert hits the MERGE match branch and
        // bumps sync_seq instead of inserting twice.
        if (!existing.Any(c => c.Kind == DavCollectionKind.Calendar && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.Calendar, Slug = "default", DisplayName = "Kalender", Description = "Standard-Kalender (CalDAV)", Color = "#2563B0" }, ct);
        if (!existing.Any(c => c.Kind == DavCollectionKind.AddressBook && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.AddressBook, Slug = "default", DisplayName = "Kontakte", Description = "Standard-Adressbuch (CardDAV & ActiveSync)", Color = "#2563EB" }, ct);
        if (!existing.Any(c => c.Kind == DavCollectionKind.Note && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.Note, Slug = "default", DisplayName = "Notizen", Description = "Synchronisierte Notizen (Apple Notes IMAP, CalDAV VJOURNAL & ActiveSync)", Color = "#F59E0B" }, ct);
        if (!existing.Any(c => c.Kind == DavCollectionKind.Task && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.Task, Slug = "default", DisplayName = "Aufgaben", Description = "Synchronisierte Aufgaben & Erinnerungen (CalDAV VTODO & ActiveSync)", Color = "#10B981" }, ct);
    }

    public async Task<IReadOnlyList<DavCollection>> ListDavCollectionsAsync(Guid principalId, DavCollectionKind? kind = null, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // With a kind, rows are ordered by slug alone. Without one, they are grouped by kind, then
        // slug. Kind is compared as the enum's integer value.
        cmd.CommandText = kind.HasValue
            ? "SELECT * FROM dbo.dav_collections WHERE principal_id = @pid AND kind = @kind ORDER BY slug"
            : "SELECT * FROM dbo.dav_collections WHERE principal_id = @pid ORDER BY kind, slug";
        cmd.Parameters.AddWithValue("@pid", principalId);
        if (kind.HasValue) cmd.Parameters.AddWithValue("@kind", (int)kind.Value);
        var list = new List<DavCollection>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadDavCollection(r));
        return list;
    }

    public async Task<DavCollection?> GetDavCollectionBySlugAsync(Guid principalId, DavCollectionKind kind, string slug, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.dav_collections WHERE principal_id = @pid AND kind = @kind AND slug = @slug";
        cmd.Parameters.AddWithValue("@pid", principalId);
        cmd.Parameters.AddWithValue("@kind", (int)kind);
        // Uses the same normalisation as the upsert, so a lookup with "Default " finds the stored
        // "default". Returns null when no row matches.
        cmd.Parameters.AddWithValue("@slug", slug.Trim().ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? ReadDavCollection(r) : null;
    }

    public async Task UpsertDavCollectionAsync(DavCollection collection, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // The MERGE is keyed on principal, kind and normalised slug. HOLDLOCK keeps concurrent
        // upserts of the same key from both taking the insert branch. On a match the row keeps its
        // existing id, so collection.Id is used only when a new row is inserted.
        cmd.CommandText = @"MERGE dbo.dav_collections WITH (HOLDLOCK) AS t
USING (SELECT @pid AS principal_id, @kind AS kind, @slug AS slug) AS s
   ON t.principal_id = s.principal_id AND t.kind = s.kind AND t.slug = s.slug
WHEN MATCHED THEN UPDATE SET
    display_name = @name,
    description = @desc,
    color = @color,
    sync_seq = t.sync_seq + 1,
    updated_at_utc = @upd
WHEN NOT MATCHED THEN INSERT
    (id, principal_id, kind, slug, display_name, description, color, sync_seq, updated_at_utc)
    VALUES (@id, @pid, @kind, @slug, @name, @desc, @color, @seq, @upd);";
        cmd.Parameters.AddWithValue("@id", collection.Id);
        cmd.Parameters.AddWithValue("@pid", collection.PrincipalId);
        cmd.Parameters.AddWithValue("@kind", (int)collection.Kind);
        cmd.Parameters.AddWithValue("@slug", collection.Slug.Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("@name", collection.DisplayName);
        cmd.Parameters.AddWithValue("@desc", collection.Description);
        cmd.Parameters.AddWithValue("@color", collection.Color);
        // Applies only to inserts. New collections start at a sync_seq of at least 1, so SyncSeq 0
        // becomes 1 and 7 stays 7. Updates instead increment the stored value.
        cmd.Parameters.AddWithValue("@seq", Math.Max(1L, collection.SyncSeq));
        // The timestamp comes from the application clock, not the database server.
        cmd.Parameters.AddWithValue("@upd", DateTimeOffset.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteDavCollectionAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Hard delete, with no tombstones. Items go first in the same batch, so no item rows keep
        // pointing at the removed collection id.
        cmd.CommandText = "DELETE FROM dbo.dav_items WHERE collection_id = @cid; DELETE FROM dbo.dav_collections WHERE id = @cid;";
        cmd.Parameters.AddWithValue("@cid", collectionId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<DavResourceItem>> ListDavItemsAsync(Guid collectionId, bool includeDeleted = false, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // With includeDeleted, tombstones are returned with raw_data blanked to an empty string,
        // ordered by sync_seq ascending for incremental sync. The explicit column list lets that
        // alias stand in for raw_data when ReadDavItem reads the row. Without the flag, only live
        // items are returned, newest update first.
        cmd.CommandText = includeDeleted
            ? "SELECT id, collection_id, principal_id, href_name, uid, etag, content_type, " +
              "CASE WHEN deleted_at_utc IS NULL THEN raw_data ELSE N'' END AS raw_data, " +
              "summary, secondary_text, start_utc, end_utc, deleted_at_utc, sync_seq, updated_at_utc " +
              "FROM dbo.dav_items WHERE collection_id = @cid ORDER BY sync_seq ASC"
            : "SELECT * FROM dbo.dav_items WHERE collection_id = @cid AND deleted_at_utc IS NULL ORDER BY updated_at_utc DESC";
        cmd.Parameters.AddWithValue("@cid", collectionId);
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadDavItem(r));
        return list;
    }

    public async Task<IReadOnlyList<DavResourceItem>> ListDeletedDavItemsAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Returns only soft-deleted items, most recently deleted first.
        cmd.CommandText = "SELECT * FROM dbo.dav_items WHERE collection_id = @cid AND deleted_at_utc IS NOT NULL ORDER BY deleted_at_utc DESC";
        cmd.Parameters.AddWithValue("@cid", collectionId);
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadDavItem(r));
        return list;
    }

    public async Task<int> CountDavItemsAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Counts only live items. The scalar result is converted with invariant culture.
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.dav_items WHERE collection_id = @cid AND deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("@cid", collectionId);
        var o = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture);
    }

    public async Task<long> SumDavItemCharsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Totals characters, not bytes: SQL Server LEN also ignores trailing spaces. It covers
        // live items in all of the principal's collections of every kind. The cast to BIGINT keeps
        // the sum from overflowing int, and COALESCE turns "no rows" into 0.
        cmd.CommandText = "SELECT COALESCE(SUM(CAST(LEN(i.raw_data) AS BIGINT)), 0) FROM dbo.dav_items i JOIN dbo.dav_collections c ON c.id = i.collection_id WHERE c.principal_id = @pid AND i.deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("@pid", principalId);
        var o = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture);
    }

    public async Task<IReadOnlyList<DavResourceItem>> ListCalendarItemsInWindowAsync(
        DateTimeOffset endFromUtc,
        DateTimeOffset startToUtc,
        IReadOnlyCollection<Guid>? principalIds = null,
        int limit = 20000,
        CancellationToken ct = default)
    {
        // An empty principal set returns nothing, while null means no principal filter at all.
        if (principalIds is { Count: 0 }) return Array.Empty<DavResourceItem>();
        // The limit is forced into 1..100000, so 0 becomes 1 and 500000 becomes 100000.
        var max = Math.Clamp(limit, 1, 100_000);
        // Null becomes a single null chunk, meaning no IN filter. Otherwise the de-duplicated ids
        // are split into chunks of 1000, which keeps each query under SQL Server's 2100-parameter
        // limit. For example, 2500 ids run as three queries of 1000, 1000 and 500.
        var chunks = principalIds is null
            ? new Guid[][] { null! }
            : principalIds.Distinct().Chunk(1000);
        var list = new List<DavResourceItem>();
        await using var conn = await OpenConnectionAsync(ct);
        foreach (var part in chunks)
        {
            // The row limit applies across all chunks, so remaining chunks are skipped once it is
            // reached.
            if (list.Count >= max) break;
            await using var cmd = conn.CreateCommand();
            // Builds placeholders @p0..@pN-1 for the chunk. The ids themselves are bound as
            // parameters below, never concatenated into the SQL.
            var inClause = part is null ? string.Empty : "AND i.principal_id IN (" +
                string.Join(",", part.Select((_, n) => "@p" + n)) + ")";
            // This is an overlap test: an item matches if it ends at or after the window start and
            // starts at or before the window end, so an event spanning the whole window is
            // included. Only items in calendar-kind collections count.
            cmd.CommandText = $@"SELECT TOP (@lim) i.* FROM dbo.dav_items i JOIN dbo.dav_collections c ON c.id = i.collection_id
WHERE i.deleted_at_utc IS NULL AND i.end_utc >= @from AND i.start_utc <= @to AND c.kind = @kind {inClause}";
            if (part is not null) for (var i = 0; i < part.Length; i++) cmd.Parameters.AddWithValue("@p" + i, part[i]);
            cmd.Parameters.AddWithValue("@from", endFromUtc.ToUniversalTime());
            cmd.Parameters.AddWithValue("@to", startToUtc.ToUniversalTime());
            cmd.Parameters.AddWithValue("@kind", (int)DavCollectionKind.Calendar);
            // Passes only the remaining budget. For example, with max 20000 and 19500 rows already
            // collected, the next chunk can add at most 500.
            cmd.Parameters.AddWithValue("@lim", max - list.Count);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) list.Add(ReadDavItem(r));
        }
        return list;
    }

    public async Task<DavResourceItem?> GetDavItemByHrefAsync(Guid collectionId, string hrefName, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Href matching ignores case because both sides are lower-cased, and the input is trimmed
        // first. Soft-deleted items are never returned here.
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.dav_items WHERE collection_id = @cid AND LOWER(href_name) = LOWER(@href) AND deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("@cid", collectionId);
        cmd.Parameters.AddWithValue("@href", hrefName.Trim());
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? ReadDavItem(r) : null;
    }
}
