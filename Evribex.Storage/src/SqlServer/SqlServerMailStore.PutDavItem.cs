/*
 * Saves a DAV resource into a collection as a single SQL Server transaction. It locks and reads
 * any row with the same href (compared case-insensitively), checks the caller's preconditions
 * against that row, and then bumps the collection's sync sequence. It builds the new ETag from the
 * content hash and that sequence, and upserts the row with MERGE. The interface method adapts this
 * to a success flag with a different argument order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>The store's DAV write path: the save below, whose first flag is true when a precondition failed.</summary>
    async Task<(bool Succeeded, DavResourceItem? Current)> IMailStore.PutDavItemAsync(DavResourceItem item, string? expectedEtag, bool requireAbsent, CancellationToken cancellationToken)
    {
        // The interface reports success, so the precondition flag is negated; a failed
        // precondition therefore comes back as (false, null).
        var (preconditionFailed, saved) = await PutDavItemAsync(item, requireAbsent, expectedEtag, cancellationToken).ConfigureAwait(false);
        return (!preconditionFailed, saved);
    }

    public async Task<(bool PreconditionFailed, DavResourceItem? Item)> PutDavItemAsync(DavResourceItem item, bool requireAbsent, string? expectedEtag, CancellationToken ct)
    {
        await using var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var txn = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        DavResourceItem? existing;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = (SqlTransaction)txn;
            // UPDLOCK with HOLDLOCK keeps the matched row, or the empty key range, locked until
            // the transaction ends. A concurrent put to the same href then waits, so the check
            // below and the MERGE see the same state.
            cmd.CommandText = "SELECT TOP (1) * FROM dbo.dav_items WITH (UPDLOCK, HOLDLOCK) WHERE collection_id = @cid AND LOWER(href_name) = LOWER(@href)";
            cmd.Parameters.AddWithValue("@cid", item.CollectionId);
            cmd.Parameters.AddWithValue("@href", item.HrefName.Trim());
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            existing = await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadDavItem(reader) : null;
        }

        // A soft-deleted row (DeletedAtUtc set) counts as absent for every precondition.
        var liveExists = existing is { DeletedAtUtc: null };
        // There are three failure cases. The first is create-only when a live row exists. The
        // second is "*" (any existing) when none exists. The third is a concrete ETag that differs
        // from the live row's, with both sides passed through TrimDavQuotes and compared
        // ordinally.
        if ((requireAbsent && liveExists)
            || (!string.IsNullOrWhiteSpace(expectedEtag) && expectedEtag.Trim() == "*" && !liveExists)
            || (!string.IsNullOrWhiteSpace(expectedEtag) && expectedEtag.Trim() != "*" && !(liveExists && string.Equals(TrimDavQuotes(existing!.ETag), TrimDavQuotes(expectedEtag.Trim()), StringComparison.Ordinal))))
        {
            // Nothing has been written yet; disposing the uncommitted transaction releases the
            // locks taken above.
            return (true, null);
        }

        var utc = DateTimeOffset.UtcNow;
        long nextSeq;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = (SqlTransaction)txn;
            // OUTPUT returns the incremented counter, so a collection at 6 yields 7 for this item.
            cmd.CommandText = "UPDATE dbo.dav_collections SET sync_seq = sync_seq + 1, updated_at_utc = @upd OUTPUT INSERTED.sync_seq WHERE id = @cid";
            cmd.Parameters.AddWithValue("@upd", utc);
            cmd.Parameters.AddWithValue("@cid", item.CollectionId);
            var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // If no collection row matches, the scalar is null and the sequence falls back to 1.
            nextSeq = scalar is long n ? n : Convert.ToInt64(scalar ?? 1L, CultureInfo.InvariantCulture);
        }

        // Takes the first 16 hex characters (8 bytes) of SHA-256 over the UTF-8 raw data. With
        // sequence 7 the ETag becomes "<16 hex>-7", so identical content saved twice still gets a
        // new ETag.
        var etag = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(item.RawData))).Substring(0, 16);
        // Keeps the existing row's id and href spelling, so a put whose href differs only in case
        // updates that row instead of adding one.
        var updatedItem = item with
        {
            Id = existing?.Id ?? item.Id,
            HrefName = existing?.HrefName ?? item.HrefName.Trim(),
            ETag = $"\"{etag}-{nextSeq}\"",
            DeletedAtUtc = null,
            SyncSeq = nextSeq,
            UpdatedAtUtc = utc,
        };

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = (SqlTransaction)txn;
            // The MERGE matches on the same case-insensitive key and revives soft-deleted rows. On
            // update, id, principal_id and href_name keep their stored values.
            cmd.CommandText = """
MERGE dbo.dav_items WITH (HOLDLOCK) AS t
USING (SELECT @cid AS collection_id, @href AS href_name) AS s
   ON t.collection_id = s.collection_id AND LOWER(t.href_name) = LOWER(s.href_name)
WHEN MATCHED THEN UPDATE SET
    uid = @uid,
    etag = @etag,
    content_type = @ct,
    raw_data = @raw,
    summary = @sum,
    secondary_text = @sec,
    start_utc = @start,
    end_utc = @end,
    deleted_at_utc = NULL,
    sync_seq = @seq,
    updated_at_utc = @upd
WHEN NOT MATCHED THEN INSERT
    (id, collection_id, principal_id, href_name, uid, etag, content_type, raw_data, summary, secondary_text, start_utc, end_utc, deleted_at_utc, sync_seq, updated_at_utc)
    VALUES (@id, @cid, @pid, @href, @uid, @etag, @ct, @raw, @sum, @sec, @start, @end, NULL, @seq, @upd);
""";
            cmd.Parameters.AddWithValue("@id", updatedItem.Id);
            cmd.Parameters.AddWithValue("@cid", updatedItem.CollectionId);
            cmd.Parameters.AddWithValue("@pid", updatedItem.PrincipalId);
            cmd.Parameters.AddWithValue("@href", updatedItem.HrefName);
            cmd.Parameters.AddWithValue("@uid", updatedItem.Uid);
            cmd.Parameters.AddWithValue("@etag", updatedItem.ETag);
            cmd.Parameters.AddWithValue("@ct", updatedItem.ContentType);
            cmd.Parameters.AddWithValue("@raw", updatedItem.RawData);
            cmd.Parameters.AddWithValue("@sum", updatedItem.Summary);
            cmd.Parameters.AddWithValue("@sec", updatedItem.SecondaryText);
            cmd.Parameters.Add(CreateDateTimeOffsetParam("@start", updatedItem.StartUtc));
            cmd.Parameters.Add(CreateDateTimeOffsetParam("@end", updatedItem.EndUtc));
            cmd.Parameters.AddWithValue("@seq", updatedItem.SyncSeq);
            cmd.Parameters.AddWithValue("@upd", updatedItem.UpdatedAtUtc);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The sequence bump and the item write become visible together; an exception before this
        // point rolls both back on disposal.
        await txn.CommitAsync(ct).ConfigureAwait(false);
        return (false, updatedItem);
    }
}
