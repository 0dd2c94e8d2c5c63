/*
 * Stores message OCR status and deletion state in PostgreSQL and runs a durable outbound SMTP
 * queue on the smtp_queue and smtp_queue_recipients tables. Each public method opens its own
 * connection from _dataSource. Writes that span several statements, such as a delete with its
 * counter refresh or an item with its recipients, share one transaction so they commit together or
 * not at all. A queue item is written by EnqueueSmtpAsync, claimed by DequeueNextSmtpAsync through
 * a lock expiry, and released with its outcome by CompleteOrDeferQueueItemAsync;
 * PurgeCompletedSmtpQueueAsync later removes old rows in statuses 3, 4 or 5 in bounded batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;

namespace Evribex.Storage.Postgres;

/// <summary>Npgsql <see cref="IMailStore"/> implementation against PostgreSQL.</summary>
public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    // ---- OCR / compliance -------------------------------------------------------------------------------

    public async Task UpdateMessageOcrStatusAsync(
        Guid messageId,
        OcrIndexStatus status,
        CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The status enum is stored as its integer value. An unknown id matches no row, so nothing
        // changes and no error is raised.
        cmd.CommandText = "UPDATE messages SET ocr_status = @st WHERE id = @id";
        cmd.Parameters.AddWithValue("st", (int)status);
        cmd.Parameters.AddWithValue("id", messageId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task SoftDeleteOrExpungeAsync(
        Guid messageId,
        bool hardDelete,
        CancellationToken ct = default)
    {
        // The mailbox lookup, the delete or soft delete, and the counter refresh share one
        // transaction, so the mailbox counters never commit out of step with the message row.
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // The mailbox id is read before the delete, because a hard delete removes the row that
        // holds it. If no message has this id, it stays null, the counters are left alone, and the
        // transaction commits with no changes.
        Guid? mailboxId = null;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT mailbox_id FROM messages WHERE id = @id";
            sel.Parameters.AddWithValue("id", messageId);
            object? o = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (o is Guid g)
                mailboxId = g;
        }

        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // A hard delete only removes rows whose retention has passed or that have none. A
            // message still under retention therefore matches zero rows and stays in place, yet
            // the call still refreshes the counters and commits without error. A soft delete only
            // stamps rows that are not already deleted, so repeating it keeps the first timestamp.
            sel.CommandText = hardDelete
                ? "DELETE FROM messages WHERE id = @id AND (retain_until_utc IS NULL OR retain_until_utc <= NOW())"
                : "UPDATE messages SET deleted_at_utc = NOW() WHERE id = @id AND deleted_at_utc IS NULL";
            sel.Parameters.AddWithValue("id", messageId);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The counters are recomputed even when zero rows were affected, which still bumps
        // highest_mod_seq by one.
        if (mailboxId is { } mbId)
        {
            await RefreshMailboxCountersPostgresAsync(conn, tx, mbId, ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Recomputes the mailbox totals from scratch over its non-deleted messages instead of
    /// adjusting them by deltas. Example: three live messages of 100, 200 and 50 bytes, one of them
    /// with flag bit 1 set, give message_count 3, unseen_count 2 and total_bytes 350. An empty
    /// mailbox gets zeros because of COUNT and the COALESCE calls. The tx argument enlists the
    /// command in the caller's transaction.
    /// </summary>
    private static async Task RefreshMailboxCountersPostgresAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid mailboxId,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE mailboxes AS mb
            SET message_count = agg.total_count,
                unseen_count  = agg.unseen_count,
                total_bytes   = agg.total_bytes,
                highest_mod_seq = mb.highest_mod_seq + 1
            FROM (
                SELECT COUNT(*)::INTEGER AS total_count,
                       COALESCE(SUM(CASE WHEN (flags & 1) = 0 THEN 1 ELSE 0 END), 0)::INTEGER AS unseen_count,
                       COALESCE(SUM(size_bytes)::BIGINT, 0) AS total_bytes
                FROM messages
                WHERE mailbox_id = @mbid AND deleted_at_utc IS NULL
            ) AS agg
            WHERE mb.id = @mbid;
            """;
        cmd.Parameters.AddWithValue("mbid", mailboxId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps one messages row to MailMessageMeta. Flags and OcrStatus are cast straight from their
    /// integers with no range check. A keywords_json value of the JSON literal null deserializes to
    /// null and falls back to an empty array.
    /// </summary>
    private static MailMessageMeta ReadMessage(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        MailboxId = r.GetGuid(r.GetOrdinal("mailbox_id")),
        Uid = r.GetInt64(r.GetOrdinal("uid")),
        ModSeq = r.GetInt64(r.GetOrdinal("mod_seq")),
        BlobSha256Hex = r.GetString(r.GetOrdinal("blob_sha256_hex")),
        SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
        InternalDateUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("internal_date_utc")),
        Flags = (MessageFlags)r.GetInt32(r.GetOrdinal("flags")),
        Keywords = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("keywords_json"))) ?? Array.Empty<string>(),
        FromAddress = r.GetString(r.GetOrdinal("from_address")),
        ToAddresses = r.GetString(r.GetOrdinal("to_addresses")),
        CcAddresses = r.GetString(r.GetOrdinal("cc_addresses")),
        Subject = r.GetString(r.GetOrdinal("subject")),
        MessageIdHeader = r.GetString(r.GetOrdinal("message_id_header")),
        HasAttachments = r.GetBoolean(r.GetOrdinal("has_attachments")),
        OcrStatus = (OcrIndexStatus)r.GetInt32(r.GetOrdinal("ocr_status")),
        SpamScore = r.GetDouble(r.GetOrdinal("spam_score")),
        RetainUntilUtc = GetNullableUtc(r, "retain_until_utc"),
        IntegrityChainHashHex = GetNullableString(r, "integrity_chain_hash_hex"),
        DeletedAtUtc = GetNullableUtc(r, "deleted_at_utc"),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc"))
    };

    // ---- SMTP Queue Durability --------------------------------------------------------------------------

    public async Task EnqueueSmtpAsync(SmtpQueueItem item, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // The item row and all of its recipient rows are inserted in one transaction. If any
        // insert throws, the transaction is disposed without commit and nothing is kept. An empty
        // Recipients list writes only the item row.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO smtp_queue (id, tenant_id, priority, status, sender_address, blob_sha256_hex, size_bytes, attempts, next_attempt_at_utc, locked_until_utc, last_error, created_at_utc)
                VALUES (@id, @tid, @prio, @st, @sender, @blob, @size, @att, @next, @lock, @err, @created);
                """;
            cmd.Parameters.AddWithValue("id", item.Id);
            cmd.Parameters.AddWithValue("tid", DbNullGuid(item.TenantId));
            cmd.Parameters.AddWithValue("prio", item.Priority);
            cmd.Parameters.AddWithValue("st", (int)item.Status);
            cmd.Parameters.AddWithValue("sender", item.SenderAddress);
            cmd.Parameters.AddWithValue("blob", item.BlobSha256Hex);
            cmd.Parameters.AddWithValue("size", item.SizeBytes);
            cmd.Parameters.AddWithValue("att", item.Attempts);
            // DateTimeOffset values are passed as their UTC DateTime.
            cmd.Parameters.AddWithValue("next", item.NextAttemptAtUtc.UtcDateTime);
            cmd.Parameters.AddWithValue("lock", DbNullUtc(item.LockedUntilUtc));
            cmd.Parameters.AddWithValue("err", DbNull(item.LastError));
            cmd.Parameters.AddWithValue("created", item.CreatedAtUtc.UtcDateTime);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Each recipient gets its own command, which costs one round trip per recipient, all
        // inside the same transaction.
        foreach (var rcpt in item.Recipients)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO smtp_queue_recipients (id, queue_item_id, recipient_address, original_address, status, remote_response)
                VALUES (@id, @qid, @rcpt, @orig, @st, @resp);
                """;
            cmd.Parameters.AddWithValue("id", rcpt.Id);
            cmd.Parameters.AddWithValue("qid", item.Id);
            cmd.Parameters.AddWithValue("rcpt", rcpt.RecipientAddress);
            cmd.Parameters.AddWithValue("orig", rcpt.OriginalAddress);
            cmd.Parameters.AddWithValue("st", (int)rcpt.Status);
            cmd.Parameters.AddWithValue("resp", DbNull(rcpt.RemoteResponse));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<SmtpQueueItem?> DequeueNextSmtpAsync(TimeSpan lockDuration, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // now is taken once and used for every comparison in the query, so all the time tests
        // agree. Example: lockDuration of 5 minutes at 12:00 gives locked_until_utc 12:05.
        var now = DateTimeOffset.UtcNow;
        var lockUntil = now.Add(lockDuration);
        await using var cmd = conn.CreateCommand();
        // Claims a row atomically: the subquery picks the highest-priority row that is due,
        // earliest next attempt first, and FOR UPDATE SKIP LOCKED lets concurrent workers each
        // take a different row without waiting on one another. A Processing row whose lock has
        // lapsed can be taken again; in the 12:05 example, a worker running at 12:06 could claim
        // it. Claiming also adds one to attempts. RETURNING * yields the row after the update, so
        // the result already shows the Processing status and the new attempt count.
        cmd.CommandText = """
            UPDATE smtp_queue q
            SET status = @proc,
                locked_until_utc = @lockUntil,
                attempts = q.attempts + 1
            WHERE q.id = (
                SELECT id FROM smtp_queue
                WHERE (status IN (@queued, @deferred) OR (status = @proc AND locked_until_utc <= @now))
                  AND next_attempt_at_utc <= @now
                  AND (locked_until_utc IS NULL OR locked_until_utc <= @now)
                ORDER BY priority DESC, next_attempt_at_utc ASC
                FOR UPDATE SKIP LOCKED
                LIMIT 1
            )
            RETURNING *;
            """;
        cmd.Parameters.AddWithValue("proc", (int)QueueItemStatus.Processing);
        cmd.Parameters.AddWithValue("queued", (int)QueueItemStatus.Queued);
        cmd.Parameters.AddWithValue("deferred", (int)QueueItemStatus.Deferred);
        cmd.Parameters.AddWithValue("now", now.UtcDateTime);
        cmd.Parameters.AddWithValue("lockUntil", lockUntil.UtcDateTime);

        SmtpQueueItem? item = null;
        // The reader must be disposed before another command runs on the same connection, which is
        // why the recipient query follows this block and does not run inside it.
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
        if (await r.ReadAsync(ct).ConfigureAwait(false))
            item = ReadQueueItem(r, rcpts: Array.Empty<SmtpQueueRecipient>());
        }

        // With no due, unlocked row, the method returns null and nothing is updated.
        if (item is null) return null;

        // Fetch associated recipients for this dequeued item (does not hold any updates lock)
        var rcpts = await LoadQueueRecipientsAsync(conn, item.Id, ct).ConfigureAwait(false);
        // Recipients are read outside any transaction, after the claim has already been committed
        // as its own statement.
        return item with { Recipients = rcpts };
    }

    public async Task<SmtpQueueItem?> GetQueueItemAsync(Guid queueItemId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM smtp_queue WHERE id = @id;";
        cmd.Parameters.AddWithValue("id", queueItemId);

        SmtpQueueItem? item = null;
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // An unknown id returns null, and in that case no recipient query is made.
            if (await r.ReadAsync(ct).ConfigureAwait(false))
                item = ReadQueueItem(r, rcpts: Array.Empty<SmtpQueueRecipient>());
        }

        if (item is null) return null;

        var rcpts = await LoadQueueRecipientsAsync(conn, item.Id, ct).ConfigureAwait(false);
        return item with { Recipients = rcpts };
    }

    public async Task CompleteOrDeferQueueItemAsync(
        Guid queueItemId,
        QueueItemStatus newStatus,
        DateTimeOffset? nextAttemptUtc,
        string? lastError,
        CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Releases the claim by clearing locked_until_utc. A null nextAttemptUtc keeps the stored
        // next_attempt_at_utc through COALESCE. last_error is always overwritten, so a null
        // lastError clears any earlier error. An unknown id updates nothing and raises no error.
        cmd.CommandText = """
            UPDATE smtp_queue
            SET status = @st,
                next_attempt_at_utc = COALESCE(@next, next_attempt_at_utc),
                locked_until_utc = NULL,
                last_error = @err
            WHERE id = @id;
            """;
        cmd.Parameters.AddWithValue("st", (int)newStatus);
        // The parameter is given an explicit timestamptz type so PostgreSQL can resolve @next
        // inside COALESCE even when its value is DBNull.
        cmd.Parameters.Add(new NpgsqlParameter("next", NpgsqlTypes.NpgsqlDbType.TimestampTz)
        {
            Value = DbNullUtc(nextAttemptUtc)
        });
        cmd.Parameters.AddWithValue("err", DbNull(lastError));
        cmd.Parameters.AddWithValue("id", queueItemId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SmtpQueueItem>> ListActiveQueueAsync(int limit = 200, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only rows in statuses 0, 1 and 2 are listed, ordered as the dequeue orders them, and
        // limit caps how many are returned.
        cmd.CommandText = """
            SELECT * FROM smtp_queue
            WHERE status IN (0, 1, 2)
            ORDER BY priority DESC, next_attempt_at_utc ASC
            LIMIT @lim;
            """;
        cmd.Parameters.AddWithValue("lim", limit);

        var items = new List<SmtpQueueItem>();
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                items.Add(ReadQueueItem(r, rcpts: Array.Empty<SmtpQueueRecipient>()));
        }

        // An empty result skips the recipient query altogether.
        if (items.Count == 0) return items;

        // Batch-load all recipients for the active set in a single query instead of N round-trips.
        var map = await LoadQueueRecipientsBatchAsync(conn, items, ct).ConfigureAwait(false);

        for (int i = 0; i < items.Count; i++)
        {
            // Items that have no recipient rows are absent from the map and keep the empty array
            // set by ReadQueueItem. Each list entry is replaced with a copy made by the with
            // expression.
            if (map.TryGetValue(items[i].Id, out var rl))
                items[i] = items[i] with { Recipients = rl };
        }

        return items;
    }

    /// <summary>
    /// Fetches the recipients for all the given items in one query, matching against the id array
    /// with ANY, and groups them into lists keyed by queue_item_id.
    /// </summary>
    private static async Task<Dictionary<Guid, List<SmtpQueueRecipient>>> LoadQueueRecipientsBatchAsync(
        NpgsqlConnection conn, IReadOnlyList<SmtpQueueItem> items, CancellationToken ct)
    {
        var map = new Dictionary<Guid, List<SmtpQueueRecipient>>(items.Count);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM smtp_queue_recipients WHERE queue_item_id = ANY(@qids)";
        cmd.Parameters.AddWithValue("qids", items.Select(x => x.Id).ToArray());

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Column ordinals are looked up once before the loop, not on every row.
        int idOrd = r.GetOrdinal("id");
        int qidOrd = r.GetOrdinal("queue_item_id");
        int rcptOrd = r.GetOrdinal("recipient_address");
        int origOrd = r.GetOrdinal("original_address");
        int stOrd = r.GetOrdinal("status");
        int respOrd = r.GetOrdinal("remote_response");

        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            Guid qid = r.GetGuid(qidOrd);
            if (!map.TryGetValue(qid, out var rl))
                map[qid] = rl = new List<SmtpQueueRecipient>();

            rl.Add(new SmtpQueueRecipient
            {
                Id = r.GetGuid(idOrd),
                QueueItemId = qid,
                RecipientAddress = r.GetString(rcptOrd),
                OriginalAddress = r.GetString(origOrd),
                Status = (QueueItemStatus)r.GetInt32(stOrd),
                RemoteResponse = r.IsDBNull(respOrd) ? null : r.GetString(respOrd)
            });
        }

        return map;
    }

    public async Task<int> PurgeCompletedSmtpQueueAsync(
        DateTimeOffset olderThanUtc,
        int maxBatchSize = 1000,
        CancellationToken ct = default)
    {
        // The batch size is kept between 1 and 5000, so 0 becomes 1 and 10000 becomes 5000.
        int lim = Math.Clamp(maxBatchSize, 1, 5000);
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // A batched, set-based query deleting finished records older than the cutoff
        cmd.CommandText = """
            WITH doomed AS (
                SELECT id FROM smtp_queue
                WHERE status IN (3, 4, 5)
                  AND created_at_utc < @cutoff
                ORDER BY created_at_utc ASC
                LIMIT @lim
            )
            DELETE FROM smtp_queue
            USING doomed
            WHERE smtp_queue.id = doomed.id;
            """;
        cmd.Parameters.AddWithValue("cutoff", olderThanUtc.UtcDateTime);
        cmd.Parameters.AddWithValue("lim", lim);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // ---- SMTP Helpers -----------------------------------------------------------------------------------

    private static async Task<IReadOnlyList<SmtpQueueRecipient>> LoadQueueRecipientsAsync(
        NpgsqlConnection conn, Guid qid, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM smtp_queue_recipients WHERE queue_item_id = @qid";
        cmd.Parameters.AddWithValue("qid", qid);

        var list = new List<SmtpQueueRecipient>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new SmtpQueueRecipient
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                QueueItemId = qid,
                RecipientAddress = r.GetString(r.GetOrdinal("recipient_address")),
                OriginalAddress = r.GetString(r.GetOrdinal("original_address")),
                Status = (QueueItemStatus)r.GetInt32(r.GetOrdinal("status")),
                RemoteResponse = GetNullableString(r, "remote_response")
            });
        }
        return list;
    }

    /// <summary>
    /// Maps the current smtp_queue row. Recipients come from the caller, because the row holds
    /// none; callers pass an empty array here and attach the real list later with a with
    /// expression.
    /// </summary>
    private static SmtpQueueItem ReadQueueItem(
        NpgsqlDataReader r,
        IReadOnlyList<SmtpQueueRecipient> rcpts) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        TenantId = GetNullableGuid(r, "tenant_id"),
        Priority = r.GetInt32(r.GetOrdinal("priority")),
        Status = (QueueItemStatus)r.GetInt32(r.GetOrdinal("status")),
        SenderAddress = r.GetString(r.GetOrdinal("sender_address")),
        BlobSha256Hex = r.GetString(r.GetOrdinal("blob_sha256_hex")),
        SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
        Attempts = r.GetInt32(r.GetOrdinal("attempts")),
        NextAttemptAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("next_attempt_at_utc")),
        LockedUntilUtc = GetNullableUtc(r, "locked_until_utc"),
        LastError = GetNullableString(r, "last_error"),
        Recipients = rcpts,
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc"))
    };
}
