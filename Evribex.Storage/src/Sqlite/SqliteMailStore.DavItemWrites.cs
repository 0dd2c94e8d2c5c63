/*
 * Performs a conditional write of one DAV resource in a single SQLite transaction, holding
 * _writeLock for the whole read-check-write sequence. It loads any stored row for the collection
 * and trimmed href, rejects the write if the absent or ETag preconditions fail, bumps the
 * collection's sync sequence, and derives a new ETag from the body hash and that sequence. The row
 * is then upserted with any deletion mark cleared. PutDavItemAsync wraps this and reports success
 * as the inverse of the conflict flag.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

/// <summary>
/// SQLite-backed <see cref="IMailStore"/>.
/// </summary>
public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>The store's DAV write path: the conditional upsert below, its conflict flag read as failure.</summary>
    public async Task<(bool Succeeded, DavResourceItem? Current)> PutDavItemAsync(DavResourceItem item, string? expectedEtag = null, bool requireAbsent = false, CancellationToken cancellationToken = default)
    {
        var (conflict, row) = await TryUpsertDavResourceAsync(item, requireAbsent, expectedEtag, cancellationToken).ConfigureAwait(false);
        // A failed precondition comes back as (false, null), so a caller gets no current row on
        // failure.
        return (!conflict, row);
    }

    /// <summary>
    /// Returns (true, null) on a precondition conflict and (false, stored row) after a commit.
    /// </summary>
    public async Task<(bool Conflict, DavResourceItem? Row)> TryUpsertDavResourceAsync(DavResourceItem item, bool requireAbsent, string? expectedEtag, CancellationToken ct = default)
    {
        // Released in the finally block, so conflict returns and exceptions also free it; any
        // early return leaves the transaction uncommitted.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            DavResourceItem? existing = null;
            await using (var ext = conn.CreateCommand())
            {
                ext.Transaction = tx;
                // The href is trimmed here and in the stored row, so names differing only by
                // surrounding whitespace address the same resource.
                ext.CommandText = "SELECT * FROM dav_items WHERE collection_id = $cid AND href_name = $href LIMIT 1";
                ext.Parameters.AddWithValue("$cid", item.CollectionId.ToString());
                ext.Parameters.AddWithValue("$href", item.HrefName.Trim());
                await using var r0 = await ext.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await r0.ReadAsync(ct).ConfigureAwait(false))
                    existing = ReadDavItem(r0);
            }

            // A soft-deleted row counts as absent, so requireAbsent and "*" treat it as missing
            // even though it still exists and will be revived by the upsert.
            bool exists = existing is not null && existing.DeletedAtUtc is null;
            if (requireAbsent && exists)
                return (true, null);
            if (!string.IsNullOrWhiteSpace(expectedEtag))
            {
                var exp = expectedEtag.Trim();
                // "*" only demands that a live resource exists; any other value must match the
                // stored ETag exactly, ordinally, after both pass through TrimDavQuotes.
                if (exp == "*")
                {
                    if (!exists)
                        return (true, null);
                }
                else if (!exists || !string.Equals(TrimDavQuotes(existing!.ETag), TrimDavQuotes(exp), StringComparison.Ordinal))
                    return (true, null);
            }

            var now = DateTimeOffset.UtcNow;
            long seq;
            await using (var seqCmd = conn.CreateCommand())
            {
                seqCmd.Transaction = tx;
                // Each successful write advances the collection's counter; the returned value
                // becomes the item's SyncSeq.
                seqCmd.CommandText = "UPDATE dav_collections SET sync_seq = sync_seq + 1, updated_at_utc = $upd WHERE id = $cid RETURNING sync_seq";
                seqCmd.Parameters.AddWithValue("$upd", Iso(now));
                seqCmd.Parameters.AddWithValue("$cid", item.CollectionId.ToString());
                var raw = await seqCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // If no collection row matches, nothing is returned and the sequence falls back to
                // 1.
                seq = raw is long l ? l : Convert.ToInt64(raw ?? 1L, CultureInfo.InvariantCulture);
            }

            var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(item.RawData)));
            // Takes the first 16 hex characters of the SHA-256 digest plus the sequence, so
            // sequence 42 gives a quoted value like 16 hex chars, a hyphen, then 42; rewriting an
            // identical body still yields a new ETag.
            var etag = $"\"{digest[..16]}-{seq}\"";
            // Keeps an existing row's Id, because the upsert below never changes id, collection or
            // principal on conflict.
            var row = item with
            {
                Id = existing?.Id ?? item.Id,
                HrefName = item.HrefName.Trim(),
                ETag = etag,
                DeletedAtUtc = null,
                SyncSeq = seq,
                UpdatedAtUtc = now
            };

            await using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                // On a (collection_id, href_name) clash this overwrites content and sequence and
                // clears deleted_at_utc.
                ins.CommandText = @"INSERT INTO dav_items (id, collection_id, principal_id, href_name, uid, etag, content_type, raw_data, summary, secondary_text, start_utc, end_utc, deleted_at_utc, sync_seq, updated_at_utc)
VALUES ($id, $cid, $pid, $href, $uid, $etag, $ct, $raw, $sum, $sec, $start, $end, NULL, $seq, $upd)
ON CONFLICT(collection_id, href_name) DO UPDATE SET
    uid = excluded.uid,
    etag = excluded.etag,
    content_type = excluded.content_type,
    raw_data = excluded.raw_data,
    summary = excluded.summary,
    secondary_text = excluded.secondary_text,
    start_utc = excluded.start_utc,
    end_utc = excluded.end_utc,
    deleted_at_utc = NULL,
    sync_seq = excluded.sync_seq,
    updated_at_utc = excluded.updated_at_utc;";
                ins.Parameters.AddWithValue("$id", row.Id.ToString());
                ins.Parameters.AddWithValue("$cid", row.CollectionId.ToString());
                ins.Parameters.AddWithValue("$pid", row.PrincipalId.ToString());
                ins.Parameters.AddWithValue("$href", row.HrefName);
                ins.Parameters.AddWithValue("$uid", row.Uid);
                ins.Parameters.AddWithValue("$etag", row.ETag);
                ins.Parameters.AddWithValue("$ct", row.ContentType);
                ins.Parameters.AddWithValue("$raw", row.RawData);
                ins.Parameters.AddWithValue("$sum", row.Summary);
                ins.Parameters.AddWithValue("$sec", row.SecondaryText);
                // Null start or end times are stored as SQL NULL rather than an empty string.
                ins.Parameters.AddWithValue("$start", DbNullIfNull(IsoOrNull(row.StartUtc)));
                ins.Parameters.AddWithValue("$end", DbNullIfNull(IsoOrNull(row.EndUtc)));
                ins.Parameters.AddWithValue("$seq", row.SyncSeq);
                ins.Parameters.AddWithValue("$upd", Iso(now));
                await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Only reached when every check passed; the returned row mirrors what was written.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return (false, row);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
