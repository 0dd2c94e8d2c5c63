/*
 * Writes a DAV resource item to Postgres under optimistic concurrency, all in one transaction. It
 * locks any row with the same collection and case-insensitive href and checks the caller's
 * preconditions. It then bumps the collection's sync sequence, derives a new etag from the content
 * hash and that sequence, and upserts the row, clearing any deletion mark. A failed precondition
 * returns before commit, so the transaction is disposed uncommitted and nothing is written.
 * PutDavItemAsync only turns the conflict flag into a success flag.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;

namespace Evribex.Storage.Postgres;

public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    /// <summary>The store's DAV write path: the conditional upsert below, its conflict flag read as failure.</summary>
    public async Task<(bool Succeeded, DavResourceItem? Current)> PutDavItemAsync(DavResourceItem item, string? expectedEtag = null, bool requireAbsent = false, CancellationToken cancellationToken = default)
    {
        var (conflict, updated) = await UpsertDavItemMetaAsync(item, requireAbsent, expectedEtag, cancellationToken).ConfigureAwait(false);
        // On a conflict the caller gets (false, null): Current is null on every conflict path, not
        // the stored item.
        return (!conflict, updated);
    }

    public async Task<(bool Conflict, DavResourceItem? Updated)> UpsertDavItemMetaAsync(DavResourceItem item, bool requireAbsent, string? expectedEtag, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        DavResourceItem? existing = null;
        await using (var existingCmd = connection.CreateCommand())
        {
            existingCmd.Transaction = tx;
            // FOR UPDATE holds the matched row until commit, so concurrent writers to the same
            // href queue behind each other. The LOWER comparison finds an existing row regardless
            // of href casing, while the ON CONFLICT below compares href_name as stored.
            existingCmd.CommandText = "SELECT * FROM dav_items WHERE collection_id = @cid AND LOWER(href_name) = LOWER(@href) FOR UPDATE LIMIT 1";
            existingCmd.Parameters.AddWithValue("cid", item.CollectionId);
            existingCmd.Parameters.AddWithValue("href", item.HrefName.Trim());
            await using var reader = await existingCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
                existing = ReadDavItem(reader);
        }

        // A soft-deleted row counts as absent, so a create-only write over it passes and the
        // upsert revives it.
        var exists = existing is not null && !existing.DeletedAtUtc.HasValue;
        if (requireAbsent && exists)
        {
            return (true, null);
        }

        // A blank or null etag skips the match check entirely; only requireAbsent can still
        // reject.
        if (!string.IsNullOrWhiteSpace(expectedEtag))
        {
            var expected = expectedEtag.Trim();
            // "*" demands that a live item exists. Any other value must equal the stored etag
            // after quotes are stripped, ordinally, so "\"ab-3\"" matches ab-3 but not AB-3.
            if (expected == "*")
            {
                if (!exists)
                {
                    return (true, null);
                }
            }
            else if (!exists || !string.Equals(TrimDavQuotes(existing!.ETag), TrimDavQuotes(expected), StringComparison.Ordinal))
            {
                return (true, null);
            }
        }

        var now = DateTimeOffset.UtcNow;
        long seq;
        await using (var bumpCmd = connection.CreateCommand())
        {
            bumpCmd.Transaction = tx;
            // Incrementing sync_seq inside the same transaction gives each write its own sequence
            // number, which then goes into both the etag and the row.
            bumpCmd.CommandText = "UPDATE dav_collections SET sync_seq = sync_seq + 1, updated_at_utc = @upd WHERE id = @cid RETURNING sync_seq";
            bumpCmd.Parameters.AddWithValue("upd", now.UtcDateTime);
            bumpCmd.Parameters.AddWithValue("cid", item.CollectionId);
            var scalar = await bumpCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // If no collection row matches, RETURNING yields nothing, the scalar is null, and seq
            // falls back to 1.
            seq = scalar is long s ? s : Convert.ToInt64(scalar ?? 1L, CultureInfo.InvariantCulture);
        }

        // Builds the etag from the first 16 hex characters of SHA-256 over the UTF-8 raw data,
        // then a dash and seq, in quotes, e.g. "\"<16 hex>-42\"". Identical content written twice
        // still gets two different etags.
        var etag = $"\"{Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(item.RawData))).Substring(0, 16)}-{seq}\"";
        // The existing Id and stored href casing are kept so the upsert's exact (collection_id,
        // href_name) conflict target hits the locked row instead of inserting a differently cased
        // duplicate.
        var updated = item with
        {
            Id = existing?.Id ?? item.Id,
            HrefName = existing?.HrefName ?? item.HrefName.Trim(),
            ETag = etag,
            DeletedAtUtc = null,
            SyncSeq = seq,
            UpdatedAtUtc = now
        };

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                              INSERT INTO dav_items (id, collection_id, principal_id, href_name, uid, etag, content_type, raw_data, summary, secondary_text, start_utc, end_utc, deleted_at_utc, sync_seq, updated_at_utc)
                              VALUES (@id, @cid, @pid, @href, @uid, @etag, @ct, @raw, @sum, @sec, @start, @end, NULL, @seq, @upd)
                              ON CONFLICT(collection_id, href_name) DO UPDATE SET
                                  uid = EXCLUDED.uid,
                                  etag = EXCLUDED.etag,
                                  content_type = EXCLUDED.content_type,
                                  raw_data = EXCLUDED.raw_data,
                                  summary = EXCLUDED.summary,
                                  secondary_text = EXCLUDED.secondary_text,
                                  start_utc = EXCLUDED.start_utc,
                                  end_utc = EXCLUDED.end_utc,
                                  deleted_at_utc = NULL,
                                  sync_seq = EXCLUDED.sync_seq,
                                  updated_at_utc = EXCLUDED.updated_at_utc;
                              """;
            cmd.Parameters.AddWithValue("id", updated.Id);
            cmd.Parameters.AddWithValue("cid", updated.CollectionId);
            cmd.Parameters.AddWithValue("pid", updated.PrincipalId);
            cmd.Parameters.AddWithValue("href", updated.HrefName);
            cmd.Parameters.AddWithValue("uid", updated.Uid);
            cmd.Parameters.AddWithValue("etag", updated.ETag);
            cmd.Parameters.AddWithValue("ct", updated.ContentType);
            cmd.Parameters.AddWithValue("raw", updated.RawData);
            cmd.Parameters.AddWithValue("sum", updated.Summary);
            cmd.Parameters.AddWithValue("sec", updated.SecondaryText);
            cmd.Parameters.AddWithValue("start", DbNullUtc(updated.StartUtc));
            cmd.Parameters.AddWithValue("end", DbNullUtc(updated.EndUtc));
            cmd.Parameters.AddWithValue("seq", updated.SyncSeq);
            cmd.Parameters.AddWithValue("upd", updated.UpdatedAtUtc.UtcDateTime);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Committing releases the row lock; the returned item carries the etag and sequence just
        // written.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return (false, updated);
    }
}
