/*
 * Stores CalDAV/CardDAV-style collections and their items in SQLite as part of the mail store,
 * with every call opening its own connection and every write serialized through _writeLock. Each
 * collection keeps a sync_seq counter that rises on upsert conflicts and on item deletion. A
 * deleted item becomes a tombstone carrying that new sequence and a synthetic etag, so the sync
 * listing, ordered by sync_seq, can report deletions. PurgeDavTombstoneContentAsync later blanks
 * tombstone content but keeps the row. Slugs are trimmed and lower-cased on both write and lookup,
 * and timestamps are stored as round-trip ISO strings compared as text.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Returns null when no row matches. The slug is normalized exactly as UpsertDavCollectionAsync
    /// stores it, so " Home" finds the row saved as "home".
    /// </summary>
    public async Task<DavCollection?> GetDavCollectionBySlugAsync(
        Guid principalId,
        DavCollectionKind kind,
        string slug,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dav_collections WHERE principal_id = $pid AND kind = $kind AND slug = $slug LIMIT 1";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        cmd.Parameters.AddWithValue("$slug", slug.Trim().ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDavCollection(r) : null;
    }

    /// <summary>
    /// Inserts a new collection or, when (principal, kind, slug) already exists, updates only its
    /// name, description and colour. On conflict the stored id is kept, the incoming id and SyncSeq
    /// are ignored, and the stored sync_seq is incremented instead.
    /// </summary>
    public async Task UpsertDavCollectionAsync(DavCollection collection, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO dav_collections (id, principal_id, kind, slug, display_name, description, color, sync_seq, updated_at_utc)
                VALUES ($id, $pid, $kind, $slug, $name, $desc, $color, $seq, $upd)
                ON CONFLICT(principal_id, kind, slug) DO UPDATE SET
                    display_name = excluded.display_name,
                    description = excluded.description,
                    color = excluded.color,
                    sync_seq = dav_collections.sync_seq + 1,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            cmd.Parameters.AddWithValue("$id", collection.Id.ToString());
            cmd.Parameters.AddWithValue("$pid", collection.PrincipalId.ToString());
            cmd.Parameters.AddWithValue("$kind", (int)collection.Kind);
            cmd.Parameters.AddWithValue("$slug", collection.Slug.Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$name", collection.DisplayName);
            cmd.Parameters.AddWithValue("$desc", collection.Description);
            cmd.Parameters.AddWithValue("$color", collection.Color);
            // A new row never starts below 1: SyncSeq 0 is stored as 1, and 5 stays 5.
            cmd.Parameters.AddWithValue("$seq", Math.Max(1, collection.SyncSeq));
            // The stored timestamp is always the time of the write, not collection.UpdatedAtUtc.
            cmd.Parameters.AddWithValue("$upd", Iso(DateTimeOffset.UtcNow));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Hard-deletes the collection and all of its items, tombstones included, so nothing remains
    /// for a later sync to report. Item rows are removed before the collection row, within one
    /// command text.
    /// </summary>
    public async Task DeleteDavCollectionAsync(Guid collectionId, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM dav_items WHERE collection_id = $cid; DELETE FROM dav_collections WHERE id = $cid;";
            cmd.Parameters.AddWithValue("$cid", collectionId.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Two modes: live items with the most recently updated first, or every row including
    /// tombstones in sync_seq order for incremental sync.
    /// </summary>
    public async Task<IReadOnlyList<DavResourceItem>> ListDavItemsAsync(
        Guid collectionId,
        bool includeDeleted = false,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        // includeDeleted = sync path: tombstones are returned too, ordered by sync_seq, with raw_data blanked.
        await using var cmd = conn.CreateCommand();
        // The CASE keeps the column name raw_data, so ReadDavItem reads both result shapes by
        // name.
        cmd.CommandText = includeDeleted
            ? "SELECT id, collection_id, principal_id, href_name, uid, etag, content_type, CASE WHEN deleted_at_utc IS NULL THEN raw_data ELSE '' END AS raw_data, summary, secondary_text, start_utc, end_utc, deleted_at_utc, sync_seq, updated_at_utc FROM dav_items WHERE collection_id = $cid ORDER BY sync_seq ASC"
            : "SELECT * FROM dav_items WHERE collection_id = $cid AND deleted_at_utc IS NULL ORDER BY updated_at_utc DESC";
        cmd.Parameters.AddWithValue("$cid", collectionId.ToString());
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadDavItem(r));
        return list;
    }

    /// <summary>
    /// Tombstones only, newest deletion first; raw_data is empty for rows already purged.
    /// </summary>
    public async Task<IReadOnlyList<DavResourceItem>> ListDeletedDavItemsAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dav_items WHERE collection_id = $cid AND deleted_at_utc IS NOT NULL ORDER BY deleted_at_utc DESC";
        cmd.Parameters.AddWithValue("$cid", collectionId.ToString());
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadDavItem(r));
        return list;
    }

    /// <summary>
    /// Counts live items only. COUNT(*) always yields one row, so the scalar is non-null (0 for an
    /// empty or unknown collection).
    /// </summary>
    public async Task<int> CountDavItemsAsync(Guid collectionId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dav_items WHERE collection_id = $cid AND deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("$cid", collectionId.ToString());
        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(scalar!, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Totals the LENGTH of raw_data over live items in all of a principal's collections. SUM over
    /// no rows is NULL, which COALESCE turns into 0.
    /// </summary>
    public async Task<long> SumDavItemCharsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(LENGTH(i.raw_data)), 0) FROM dav_items i JOIN dav_collections c ON c.id = i.collection_id WHERE c.principal_id = $pid AND i.deleted_at_utc IS NULL";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(scalar!, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns live calendar items overlapping a window: an item is kept when it ends at or after
    /// endFromUtc and starts at or before startToUtc. For example, with a window from 10:00 to
    /// 12:00, an item running 09:00–10:30 matches and one running 12:30–13:00 does not. Items with
    /// a null start or end never satisfy the comparison. A null principalIds means all principals;
    /// an empty set means none.
    /// </summary>
    public async Task<IReadOnlyList<DavResourceItem>> ListCalendarItemsInWindowAsync(
        DateTimeOffset endFromUtc,
        DateTimeOffset startToUtc,
        IReadOnlyCollection<Guid>? principalIds = null,
        int limit = 20_000,
        CancellationToken ct = default)
    {
        // Short-circuits without querying, because an empty IN list would match nothing anyway.
        if (principalIds is not null && principalIds.Count == 0)
            return [];

        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Interpolation only adds or omits a fixed clause; every value is still bound as a
        // parameter.
        cmd.CommandText = $"""
            SELECT i.* FROM dav_items i JOIN dav_collections c ON c.id = i.collection_id
            WHERE i.deleted_at_utc IS NULL AND i.end_utc >= $from AND i.start_utc <= $to AND c.kind = $kind
            {(principalIds is null ? "" : "AND i.principal_id IN (SELECT value FROM json_each($pids))")}
            LIMIT $lim
            """;
        if (principalIds is not null)
            // Driver has no array-of-Guid parameters; bind a JSON array consumed by json_each(...).
            cmd.Parameters.AddWithValue("$pids", JsonSerializer.Serialize(principalIds.Distinct().Select(p => p.ToString()).ToArray()));
        cmd.Parameters.AddWithValue("$from", Iso(endFromUtc));
        cmd.Parameters.AddWithValue("$to", Iso(startToUtc));
        cmd.Parameters.AddWithValue("$kind", (int)DavCollectionKind.Calendar);
        // Keeps the row cap in range: 0 becomes 1, and 500000 becomes 100000.
        cmd.Parameters.AddWithValue("$lim", Math.Clamp(limit, 1, 100_000));
        var list = new List<DavResourceItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadDavItem(r));
        return list;
    }

    /// <summary>
    /// The href is trimmed but not lower-cased, so the match is case-sensitive, and tombstones are
    /// never returned.
    /// </summary>
    public async Task<DavResourceItem?> GetDavItemByHrefAsync(Guid collectionId, string hrefName, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dav_items WHERE collection_id = $cid AND href_name = $href AND deleted_at_utc IS NULL LIMIT 1";
        cmd.Parameters.AddWithValue("$cid", collectionId.ToString());
        cmd.Parameters.AddWithValue("$href", hrefName.Trim());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDavItem(r) : null;
    }

    /// <summary>
    /// Soft-deletes one live item inside a transaction. The method returns false when no live item
    /// has that href or when the etag precondition fails; in both cases it leaves before commit, so
    /// nothing is written.
    /// </summary>
    public async Task<bool> DeleteDavItemAsync(
        Guid collectionId,
        string hrefName,
        string? expectedEtag = null,
        CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            DavResourceItem? existing = null;
            await using (var sel = conn.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT * FROM dav_items WHERE collection_id = $cid AND href_name = $href AND deleted_at_utc IS NULL LIMIT 1";
                sel.Parameters.AddWithValue("$cid", collectionId.ToString());
                sel.Parameters.AddWithValue("$href", hrefName.Trim());
                await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await r.ReadAsync(ct).ConfigureAwait(false))
                    existing = ReadDavItem(r);
            }

            if (existing is null)
                return false;

            // The check is skipped when expectedEtag is blank or "*". Otherwise both sides lose
            // whitespace and surrounding quotes before an ordinal comparison, so "\"abc\"" matches
            // a stored abc but not ABC.
            if (!string.IsNullOrWhiteSpace(expectedEtag) && expectedEtag.Trim() != "*" &&
                !string.Equals(TrimDavQuotes(existing.ETag), TrimDavQuotes(expectedEtag), StringComparison.Ordinal))
                return false;

            var now = DateTimeOffset.UtcNow;
            long nextSeq;
            await using (var up = conn.CreateCommand())
            {
                up.Transaction = tx;
                // Bumps the collection counter and reads the new value back in the same statement.
                // The tombstone takes that value, so it sorts after every earlier change in the
                // sync listing.
                up.CommandText = "UPDATE dav_collections SET sync_seq = sync_seq + 1, updated_at_utc = $upd WHERE id = $cid RETURNING sync_seq";
                up.Parameters.AddWithValue("$upd", Iso(now));
                up.Parameters.AddWithValue("$cid", collectionId.ToString());
                var v = await up.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // Normally a long. When no collection row exists, RETURNING gives no value and the
                // sequence falls back to 1.
                nextSeq = v is long L ? L : Convert.ToInt64(v ?? 1L, CultureInfo.InvariantCulture);
            }

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dav_items SET deleted_at_utc = $del, etag = $etag, sync_seq = $seq, updated_at_utc = $del WHERE id = $id";
                cmd.Parameters.AddWithValue("$del", Iso(now));
                // The new etag depends only on the sequence: nextSeq 7 gives "del-7" in quotes,
                // which differs from any etag the item held before.
                cmd.Parameters.AddWithValue("$etag", $"\"del-{nextSeq}\"");
                cmd.Parameters.AddWithValue("$seq", nextSeq);
                cmd.Parameters.AddWithValue("$id", existing.Id.ToString());
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The collection bump and the item update become visible together.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Blanks raw_data on tombstones deleted before the cutoff and returns how many rows changed.
    /// Rows already blank are skipped, so a repeated run with the same cutoff returns 0.
    /// </summary>
    public async Task<int> PurgeDavTombstoneContentAsync(DateTimeOffset deletedBeforeUtc, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Only blank raw_data (the bulk); keep the row and its href/etag/sync_seq so sync-collection sees the deletion.
            cmd.CommandText = "UPDATE dav_items SET raw_data = '' WHERE deleted_at_utc IS NOT NULL AND deleted_at_utc < $cut AND raw_data <> ''";
            // The cutoff is compared as text against the ISO deletion timestamps written by Iso.
            cmd.Parameters.AddWithValue("$cut", Iso(deletedBeforeUtc));
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Removes outer whitespace and then every leading and trailing double quote, e.g. ' "abc" ' →
    /// abc.
    /// </summary>
    private static string TrimDavQuotes(string s) => s.Trim().Trim('"');

    /// <summary>
    /// Maps a row by column name, so it works with SELECT * whatever the column order.
    /// </summary>
    private static DavCollection ReadDavCollection(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
        Kind = (DavCollectionKind)r.GetInt32(r.GetOrdinal("kind")),
        Slug = r.GetString(r.GetOrdinal("slug")),
        DisplayName = r.GetString(r.GetOrdinal("display_name")),
        Description = r.GetString(r.GetOrdinal("description")),
        Color = r.GetString(r.GetOrdinal("color")),
        SyncSeq = r.GetInt64(r.GetOrdinal("sync_seq")),
        UpdatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("updated_at_utc"))),
    };

    /// <summary>
    /// Reads by column name, so both ListDavItemsAsync query shapes map the same way. The three
    /// optional timestamps go through GetNullableString, so NULL columns become null values.
    /// </summary>
    private static DavResourceItem ReadDavItem(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        CollectionId = Guid.Parse(r.GetString(r.GetOrdinal("collection_id"))),
        PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
        HrefName = r.GetString(r.GetOrdinal("href_name")),
        Uid = r.GetString(r.GetOrdinal("uid")),
        ETag = r.GetString(r.GetOrdinal("etag")),
        ContentType = r.GetString(r.GetOrdinal("content_type")),
        RawData = r.GetString(r.GetOrdinal("raw_data")),
        Summary = r.GetString(r.GetOrdinal("summary")),
        SecondaryText = r.GetString(r.GetOrdinal("secondary_text")),
        StartUtc = ParseNullableIso(GetNullableString(r, "start_utc")),
        EndUtc = ParseNullableIso(GetNullableString(r, "end_utc")),
        DeletedAtUtc = ParseNullableIso(GetNullableString(r, "deleted_at_utc")),
        SyncSeq = r.GetInt64(r.GetOrdinal("sync_seq")),
        UpdatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("updated_at_utc"))),
    };

    private static int BoolToInt(bool v) => v ? 1 : 0;
    private static object DbNullIfNull(object? v) => v ?? DBNull.Value;
    /// <summary>
    /// Converts to UTC before formatting, so every stored timestamp has the same offset and layout
    /// and string comparison orders them in time.
    /// </summary>
    private static string Iso(DateTimeOffset dt) => dt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static string? IsoOrNull(DateTimeOffset? dt) => dt.HasValue ? Iso(dt.Value) : null;
    /// <summary>
    /// RoundtripKind keeps the offset written by Iso instead of reinterpreting the value as local
    /// time.
    /// </summary>
    private static DateTimeOffset ParseIso(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    /// <summary>
    /// Both null and empty text map to null; any other text must parse or this throws.
    /// </summary>
    private static DateTimeOffset? ParseNullableIso(string? s) => string.IsNullOrEmpty(s) ? null : ParseIso(s);
    /// <summary>
    /// Both null and empty text map to null; any other text must be a valid Guid or Guid.Parse
    /// throws.
    /// </summary>
    private static Guid? ParseNullableGuid(string? s) => string.IsNullOrEmpty(s) ? null : Guid.Parse(s);

    /// <summary>
    /// Returns null for SQL NULL instead of calling GetString on it.
    /// </summary>
    private static string? GetNullableString(SqliteDataReader r, string col)
    {
        var o = r.GetOrdinal(col);
        return r.IsDBNull(o) ? null : r.GetString(o);
    }
}
