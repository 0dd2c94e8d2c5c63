/*
 * Stores and reads WebDAV collections and their items in PostgreSQL, serving hard deletes of whole
 * collections, item listings, counts, size totals, calendar window queries and per-href lookups.
 * Every public method opens its own connection from _dataSource and maps item rows through
 * ReadDavItem by column name. Deleting a single item is a soft delete: it bumps the collection's
 * sync_seq and stamps that number on the item, which becomes a tombstone. A later
 * PurgeDavTombstoneContentAsync run blanks the tombstone payload but keeps the row and its
 * sequence.
 */
using System.Globalization;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Postgres;

public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    public async Task DeleteDavCollectionAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Both statements go out as one batch sharing the cid parameter, item rows first and then
        // the collection row.
        cmd.CommandText = "DELETE FROM dav_items WHERE collection_id = @cid; DELETE FROM dav_collections WHERE id = @cid;";
        cmd.Parameters.AddWithValue("cid", collectionId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DavResourceItem>> ListDavItemsAsync(Guid collectionId, bool includeDeleted = false, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // With includeDeleted, tombstones are returned in sync_seq order with raw_data blanked,
        // and the alias keeps the column name ReadDavItem looks up. Without it, only live rows are
        // returned, most recently updated first.
        cmd.CommandText = includeDeleted
            ? "SELECT id, collection_id, principal_id, href_name, uid, etag, content_type, " +
              "CASE WHEN deleted_at_utc IS NULL THEN raw_data ELSE '' END AS raw_data, summary, secondary_text, start_utc, end_utc, " +
              "deleted_at_utc, sync_seq, updated_at_utc FROM dav_items WHERE collection_id = @cid ORDER BY sync_seq ASC"
            : "SELECT * FROM dav_items WHERE collection_id = @cid AND deleted_at_utc IS NULL " +
              "ORDER BY updated_at_utc DESC";
        cmd.Parameters.AddWithValue("cid", collectionId);
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadDavItem(r));
        return list;
    }

    public async Task<IReadOnlyList<DavResourceItem>> ListDeletedDavItemsAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Newest deletions come first. raw_data may already be empty here once
        // PurgeDavTombstoneContentAsync has run past the deletion time.
        cmd.CommandText =
            "SELECT * FROM dav_items WHERE collection_id = @cid AND deleted_at_utc IS NOT NULL " +
            "ORDER BY deleted_at_utc DESC";
        cmd.Parameters.AddWithValue("cid", collectionId);
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadDavItem(r));
        return list;
    }

    public async Task<int> CountDavItemsAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dav_items WHERE collection_id = @cid AND deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("cid", collectionId);
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*) comes back as a 64-bit value, so Convert.ToInt32 throws OverflowException above
        // int.MaxValue.
        return Convert.ToInt32(o, CultureInfo.InvariantCulture);
    }

    public async Task<long> SumDavItemCharsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Ownership is taken from the collection's principal_id, not the item's. LENGTH counts
        // characters of the text, and COALESCE turns the NULL sum of zero rows into 0.
        cmd.CommandText = "SELECT COALESCE(SUM(LENGTH(i.raw_data)), 0) FROM dav_items i JOIN dav_collections c ON c.id = i.collection_id " +
                          "WHERE c.principal_id = @pid AND i.deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("pid", principalId);
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(o, CultureInfo.InvariantCulture);
    }

    public async Task<IReadOnlyList<DavResourceItem>> ListCalendarItemsInWindowAsync(
        DateTimeOffset endFromUtc,
        DateTimeOffset startToUtc,
        IReadOnlyCollection<Guid>? principalIds = null,
        int limit = 20000,
        CancellationToken ct = default)
    {
        // An empty principal set means no match and skips the database. null instead means no
        // principal filter at all.
        if (principalIds is not null && principalIds.Count == 0)
            return Array.Empty<DavResourceItem>();

        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // This is an overlap test: an item is kept when it ends at or after the window start and
        // starts at or before the window end. Rows whose start_utc or end_utc is NULL never pass
        // it.
        cmd.CommandText =
            "SELECT i.* FROM dav_items i JOIN dav_collections c ON c.id = i.collection_id " +
            "WHERE i.deleted_at_utc IS NULL AND i.end_utc >= @from AND i.start_utc <= @to AND c.kind = @kind " +
            (principalIds is null ? "" : "AND i.principal_id = ANY(@pids) ") +
            "LIMIT @lim";
        if (principalIds is not null)
            cmd.Parameters.AddWithValue("pids", principalIds.Distinct().ToArray());
        // Converting to UTC gives the bound values a zero offset.
        cmd.Parameters.AddWithValue("from", endFromUtc.ToUniversalTime());
        cmd.Parameters.AddWithValue("to", startToUtc.ToUniversalTime());
        cmd.Parameters.AddWithValue("kind", (int)DavCollectionKind.Calendar);
        // The limit is kept within 1..100000, so 0 becomes 1 and 500000 becomes 100000.
        cmd.Parameters.AddWithValue("lim", Math.Clamp(limit, 1, 100000));
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadDavItem(r));
        return list;
    }

    public async Task<DavResourceItem?> GetDavItemByHrefAsync(Guid collectionId, string hrefName, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The href match ignores case through LOWER on both sides and trims the input first. A
        // null hrefName throws at Trim.
        cmd.CommandText = "SELECT * FROM dav_items WHERE collection_id = @cid AND LOWER(href_name) = LOWER(@href) AND deleted_at_utc IS NULL LIMIT 1";
        cmd.Parameters.AddWithValue("cid", collectionId);
        cmd.Parameters.AddWithValue("href", hrefName.Trim());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDavItem(r) : null;
    }

    /// <summary>
    /// Soft-delete with tombstone. Returns false if not found.
    /// </summary>
    public async Task<bool> DeleteDavItemAsync(Guid collectionId, string hrefName, string? expectedEtag = null, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // The lock, the sequence bump and the tombstone write commit together or not at all.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        DavResourceItem? existing = null;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // FOR UPDATE holds the live row until commit, so a concurrent delete of the same href
            // waits and then finds no live row.
            sel.CommandText = "SELECT * FROM dav_items WHERE collection_id = @cid AND LOWER(href_name) = LOWER(@href) AND deleted_at_utc IS NULL FOR UPDATE LIMIT 1";
            sel.Parameters.AddWithValue("cid", collectionId);
            sel.Parameters.AddWithValue("href", hrefName.Trim());
            await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await r.ReadAsync(ct).ConfigureAwait(false))
                existing = ReadDavItem(r);
        }

        // Returning before CommitAsync leaves the transaction uncommitted, and disposing it rolls
        // back and releases the lock.
        if (existing is null) return false;
        // A blank or "*" precondition skips the check. Otherwise both tags lose surrounding
        // whitespace and quotes and are compared ordinally, so "abc" matches "\"abc\"". A mismatch
        // also yields false, the same result as not found.
        if (!string.IsNullOrWhiteSpace(expectedEtag)
            && expectedEtag.Trim() != "*"
            && !string.Equals(TrimDavQuotes(existing.ETag), TrimDavQuotes(expectedEtag), StringComparison.Ordinal))
            return false;

        var now = DateTimeOffset.UtcNow;
        long nextSeq;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // The collection's counter is incremented and the new value read back in one
            // statement. That value becomes the tombstone's sync_seq, so it sorts after every
            // earlier change in the includeDeleted listing.
            sel.CommandText = "UPDATE dav_collections SET sync_seq = sync_seq + 1, updated_at_utc = @upd WHERE id = @cid RETURNING sync_seq";
            sel.Parameters.AddWithValue("upd", now.UtcDateTime);
            sel.Parameters.AddWithValue("cid", collectionId);
            var o = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // If the collection row is missing the scalar is null and the sequence falls back to
            // 1. For example, a collection at 41 yields 42 and the etag "\"del-42\"".
            nextSeq = o is long l ? l : Convert.ToInt64(o ?? 1L, CultureInfo.InvariantCulture);
        }

        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // The row is kept with its raw_data. Deletion time and update time get the same
            // instant, and the etag changes so stale preconditions no longer match.
            sel.CommandText = "UPDATE dav_items SET deleted_at_utc = @del, etag = @etag, sync_seq = @seq, updated_at_utc = @del WHERE id = @id";
            sel.Parameters.AddWithValue("del", now.UtcDateTime);
            sel.Parameters.AddWithValue("etag", $"\"del-{nextSeq}\"");
            sel.Parameters.AddWithValue("seq", nextSeq);
            sel.Parameters.AddWithValue("id", existing.Id);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Releases full WebDAV payloads for tombstones older than <paramref name="deletedBeforeUtc"/>,
    /// keeping the tombstone row and metadata while clearing raw_data to reclaim growth.
    /// </summary>
    public async Task<int> PurgeDavTombstoneContentAsync(DateTimeOffset deletedBeforeUtc, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // This runs across all collections and only touches tombstones deleted strictly before the
        // cutoff that still hold content. Repeating it with the same cutoff therefore affects 0
        // rows.
        cmd.CommandText =
            "UPDATE dav_items SET raw_data = '' " +
            "WHERE deleted_at_utc IS NOT NULL AND deleted_at_utc < @cut AND raw_data <> ''";
        cmd.Parameters.AddWithValue("cut", deletedBeforeUtc.UtcDateTime);
        // The returned count is the number of rows blanked.
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Trim('"') strips every leading and trailing quote, so "  \"x\" " becomes "x".
    /// </summary>
    private static string TrimDavQuotes(string s) => s.Trim().Trim('"');

    /// <summary>
    /// Fields are read by column name, so any SELECT that includes these columns works. GetString
    /// throws if one of them is NULL.
    /// </summary>
    private static DavCollection ReadDavCollection(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        Kind = (DavCollectionKind)r.GetInt32(r.GetOrdinal("kind")),
        Slug = r.GetString(r.GetOrdinal("slug")),
        DisplayName = r.GetString(r.GetOrdinal("display_name")),
        Description = r.GetString(r.GetOrdinal("description")),
        Color = r.GetString(r.GetOrdinal("color")),
        SyncSeq = r.GetInt64(r.GetOrdinal("sync_seq")),
        UpdatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("updated_at_utc")),
    };

    /// <summary>
    /// Only start_utc, end_utc and deleted_at_utc may be NULL. Each query feeding this mapper must
    /// return every listed column name, including raw_data.
    /// </summary>
    private static DavResourceItem ReadDavItem(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        CollectionId = r.GetGuid(r.GetOrdinal("collection_id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        HrefName = r.GetString(r.GetOrdinal("href_name")),
        Uid = r.GetString(r.GetOrdinal("uid")),
        ETag = r.GetString(r.GetOrdinal("etag")),
        ContentType = r.GetString(r.GetOrdinal("content_type")),
        RawData = r.GetString(r.GetOrdinal("raw_data")),
        Summary = r.GetString(r.GetOrdinal("summary")),
        SecondaryText = r.GetString(r.GetOrdinal("secondary_text")),
        StartUtc = GetNullableUtc(r, "start_utc"),
        EndUtc = GetNullableUtc(r, "end_utc"),
        DeletedAtUtc = GetNullableUtc(r, "deleted_at_utc"),
        SyncSeq = r.GetInt64(r.GetOrdinal("sync_seq")),
        UpdatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("updated_at_utc")),
    };

    /// <summary>
    /// Maps a C# null to DBNull.Value so it can be bound as a SQL NULL parameter.
    /// </summary>
    private static object DbNull(object? v) => v ?? DBNull.Value;

    private static object DbNullGuid(Guid? g) => g.HasValue ? g.Value : DBNull.Value;

    /// <summary>
    /// A present value is bound as its UTC DateTime and a missing one as SQL NULL.
    /// </summary>
    private static object DbNullUtc(DateTimeOffset? dt) => dt.HasValue ? dt.Value.UtcDateTime : DBNull.Value;

    /// <summary>
    /// These readers look up the ordinal twice and return null for a SQL NULL instead of throwing.
    /// </summary>
    private static string? GetNullableString(NpgsqlDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));

    private static Guid? GetNullableGuid(NpgsqlDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetGuid(r.GetOrdinal(col));

    private static DateTimeOffset? GetNullableUtc(NpgsqlDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetFieldValue<DateTimeOffset>(r.GetOrdinal(col));
}
