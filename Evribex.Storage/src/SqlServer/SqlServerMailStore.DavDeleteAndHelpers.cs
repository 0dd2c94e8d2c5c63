/*
 * Deletes DAV items softly inside one transaction, clears the stored content of old tombstones
 * later, and holds the row mappers and null-conversion helpers for DAV and parameter values, plus
 * a lookup of one SMTP queue item. DeleteDavItemAsync locks the live row, checks an optional ETag,
 * raises the collection's sync counter and stamps the item with that new value. Sync clients can
 * then see the delete by its sequence number. PurgeDavTombstoneContentAsync later empties raw_data
 * on those tombstones but keeps the rows themselves.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Soft-deletes a DAV item and increments the parent collection sync_seq. Optionally requires
    /// the stored ETag to match (without surrounding quotes) to guard against lost WebDAV updates/deletes.
    /// </summary>
    public async Task<bool> DeleteDavItemAsync(
        Guid collectionId,
        string hrefName,
        string? expectedEtag = null,
        CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // BeginTransactionAsync returns a DbTransaction, so it is cast here because each
        // SqlCommand below needs its Transaction set to this same SqlTransaction.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        DavResourceItem? existing = null;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // UPDLOCK with ROWLOCK holds an update lock on the matched row until commit, so a
            // second delete of the same item waits instead of also seeing it as live. The href
            // match ignores case, and rows that are already deleted never match.
            sel.CommandText = """
                SELECT TOP (1) * FROM dbo.dav_items WITH (UPDLOCK, ROWLOCK)
                WHERE collection_id = @cid AND LOWER(href_name) = LOWER(@href) AND deleted_at_utc IS NULL
                """;
            sel.Parameters.AddWithValue("@cid", collectionId);
            // The href is trimmed, so " A.ics " finds the row stored as "a.ics".
            sel.Parameters.AddWithValue("@href", hrefName.Trim());
            await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await r.ReadAsync(ct).ConfigureAwait(false))
                existing = ReadDavItem(r);
        }

        // Returning before commit disposes the transaction uncommitted, which rolls it back and
        // releases the lock.
        if (existing is null)
            return false;

        // A null, blank or "*" ETag skips the check. Otherwise the comparison is ordinal and
        // case-sensitive after quotes are stripped, so a stored "\"abc\"" matches abc but not ABC.
        // A mismatch also returns false, just as a missing item does.
        if (!string.IsNullOrWhiteSpace(expectedEtag)
            && expectedEtag.Trim() != "*"
            && !string.Equals(TrimDavQuotes(existing.ETag), TrimDavQuotes(expectedEtag), StringComparison.Ordinal))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        long nextSeq;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // OUTPUT returns the value written by this same statement, so the sequence read is the
            // one this transaction set.
            sel.CommandText = """
                UPDATE dbo.dav_collections SET sync_seq = sync_seq + 1, updated_at_utc = @upd
                OUTPUT INSERTED.sync_seq
                WHERE id = @cid
                """;
            sel.Parameters.AddWithValue("@upd", now);
            sel.Parameters.AddWithValue("@cid", collectionId);
            var s = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // If no collection row matches, nothing is output and s is null, so the value falls
            // back to 1. For example, a counter of 41 becomes nextSeq 42.
            nextSeq = s is long l ? l : Convert.ToInt64(s ?? 1L, CultureInfo.InvariantCulture);
        }

        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = """
                UPDATE dbo.dav_items SET deleted_at_utc = @del, etag = @etag, sync_seq = @seq, updated_at_utc = @del
                WHERE id = @id
                """;
            sel.Parameters.AddWithValue("@del", now);
            // The tombstone gets a quoted ETag built from the sequence, such as "del-42", so it
            // differs from the item's live ETag.
            sel.Parameters.AddWithValue("@etag", $"\"del-{nextSeq}\"");
            sel.Parameters.AddWithValue("@seq", nextSeq);
            sel.Parameters.AddWithValue("@id", existing.Id);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Commit makes the counter bump and the tombstone visible together and releases the row
        // lock.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Clears RFC content for soft-deleted DAV rows past <paramref name="deletedBeforeUtc"/>, while keeping
    /// a tombstone row for conflict detection and sync metadata.
    /// </summary>
    public async Task<int> PurgeDavTombstoneContentAsync(DateTimeOffset deletedBeforeUtc, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only tombstones strictly older than the cutoff whose content is not already empty are
        // changed. A second run therefore returns 0 for rows that were purged before.
        cmd.CommandText = """
            UPDATE dbo.dav_items SET raw_data = N''
            WHERE deleted_at_utc IS NOT NULL AND deleted_at_utc < @cut AND raw_data <> N''
            """;
        cmd.Parameters.AddWithValue("@cut", deletedBeforeUtc);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims whitespace first and then every leading and trailing double quote, so ' "x" ' becomes
    /// x.
    /// </summary>
    private static string TrimDavQuotes(string s) => s.Trim().Trim('"');

    /// <summary>
    /// Columns are read by name. kind is cast to the enum without a range check, and GetString
    /// throws if a text column is NULL.
    /// </summary>
    private static DavCollection ReadDavCollection(SqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        Kind = (DavCollectionKind)r.GetInt32(r.GetOrdinal("kind")),
        Slug = r.GetString(r.GetOrdinal("slug")),
        DisplayName = r.GetString(r.GetOrdinal("display_name")),
        Description = r.GetString(r.GetOrdinal("description")),
        Color = r.GetString(r.GetOrdinal("color")),
        SyncSeq = r.GetInt64(r.GetOrdinal("sync_seq")),
        UpdatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("updated_at_utc")),
    };

    /// <summary>
    /// Only the start, end and deleted times may be NULL here. All other columns must hold values.
    /// </summary>
    private static DavResourceItem ReadDavItem(SqlDataReader r) => new()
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
        UpdatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("updated_at_utc")),
    };

    private static object DbNull(object? v) => v ?? DBNull.Value;

    private static object DbNullGuid(Guid? g) => g is { } x ? x : DBNull.Value;

    /// <summary>
    /// A typed DateTimeOffset parameter keeps its SQL type even when the value sent is NULL.
    /// </summary>
    private static SqlParameter CreateDateTimeOffsetParam(string name, DateTimeOffset? dt) => new(name, System.Data.SqlDbType.DateTimeOffset)
    {
        Value = dt is { } v ? v : DBNull.Value,
    };

    private static string? GetNullableString(SqlDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static Guid? GetNullableGuid(SqlDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetGuid(i);
    }

    private static DateTimeOffset? GetNullableUtc(SqlDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetDateTimeOffset(i);
    }

    public async Task<SmtpQueueItem?> TryGetSmtpQueueByIdAsync(Guid queueItemId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.smtp_queue WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", queueItemId);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An unknown id returns null.
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
            return null;

        // The item is read with no recipients first. The reader is then disposed before a second
        // command runs on the same connection, and the recipients are added to a copy of the item.
        var item = ReadQueueItem(r, []);
        await r.DisposeAsync().ConfigureAwait(false);
        return item with { Recipients = await LoadQueueRecipientsAsync(conn, item.Id, ct).ConfigureAwait(false) };
    }
}
