/*
 * Stores mail message metadata and an outbound SMTP queue in SQL Server. Message methods list rows
 * by UID ranges or soft-deleted state, route moves, restores and transfers through one shared
 * overload, and update flags or delete rows. Flag updates and deletes keep the mailbox counters
 * and highest_mod_seq in step inside the same transaction. Queue methods insert an item with its
 * recipients atomically, claim one due item under a time-limited lease, release it with a new
 * status, and purge old rows in batches. Most methods open their own connection and dispose it
 * before returning.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Returns live (not soft-deleted) messages whose uid falls inside any of the inclusive ranges,
    /// issuing one query per batch from MessageUidRanges.Chunk and appending batch results in batch
    /// order. Rows are sorted by uid only within a batch, and a message matched by ranges in two
    /// different batches is returned twice.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListMessagesByUidRangesAsync(
        Guid mailboxId,
        IReadOnlyList<(long From, long To)> uidRanges,
        CancellationToken ct = default)
    {
        var list = new List<MailMessageMeta>();
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // A fresh command per batch keeps each command's parameter list limited to that batch's
        // ranges.
        foreach (var batch in MessageUidRanges.Chunk(uidRanges))
        {
            await using var cmd = conn.CreateCommand();
            var predicate = new StringBuilder();

            for (var i = 0; i < batch.Count; i++)
            {
                if (i > 0)
                {
                    predicate.Append(" OR ");
                }

                // The mailbox and deleted filters repeat inside every disjunct so the OR never
                // widens past this mailbox. For ranges (1,5) and (10,10) this builds two BETWEEN
                // clauses, with @lo0=1, @hi0=5, @lo1=10 and @hi1=10. Only the loop index enters
                // the SQL text; bounds travel as parameters.
                predicate.Append("(mailbox_id = @mbid AND deleted_at_utc IS NULL AND uid BETWEEN @lo")
                    .Append(i)
                    .Append(" AND @hi")
                    .Append(i)
                    .Append(')');

                cmd.Parameters.Add("@lo" + i, System.Data.SqlDbType.BigInt).Value = batch[i].From;
                cmd.Parameters.Add("@hi" + i, System.Data.SqlDbType.BigInt).Value = batch[i].To;
            }

            cmd.CommandText = $"SELECT * FROM dbo.messages WHERE {predicate} ORDER BY uid";
            cmd.Parameters.AddWithValue("@mbid", mailboxId);

            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                list.Add(ReadMessage(r));
            }
        }

        return list;
    }

    /// <summary>
    /// Lists soft-deleted messages for a principal across all of its mailboxes, newest deletion
    /// first, capped at 500 rows.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListSoftDeletedMessagesAsync(
        Guid principalId,
        CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP (500) * FROM dbo.messages WHERE principal_id = @pid AND deleted_at_utc IS NOT NULL ORDER BY deleted_at_utc DESC";
        cmd.Parameters.AddWithValue("@pid", principalId);
        var list = new List<MailMessageMeta>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(ReadMessage(r));
        }

        return list;
    }

    /// <summary>
    /// Plain move: both options are passed as false to the shared overload.
    /// </summary>
    public async Task<MailMessageMeta> MoveMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default)
        => await MoveMessageAsync(messageId, targetMailboxId, clearSoftDelete: false, reassignOwner: false, ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Same as a move, but asks the shared overload to clear the soft-delete state.
    /// </summary>
    public async Task<MailMessageMeta> RestoreSoftDeletedMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default)
        => await MoveMessageAsync(messageId, targetMailboxId, clearSoftDelete: true, reassignOwner: false, ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Same as a move, but asks the shared overload to reassign the owner.
    /// </summary>
    public async Task<MailMessageMeta> TransferMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default)
        => await MoveMessageAsync(
                messageId,
                targetMailboxId,
                clearSoftDelete: false,
                reassignOwner: true,
                ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Rewrites flags and keywords and, in the same transaction, bumps the mailbox's
    /// highest_mod_seq, applies the unseen-count change, and stamps the message with the new
    /// mod-seq. An unknown message id changes nothing and commits an empty transaction without
    /// error.
    /// </summary>
    public async Task UpdateMessageFlagsAsync(
        Guid messageId,
        MessageFlags flags,
        string[] keywords,
        CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        Guid? mbId = null;
        var oldFlags = MessageFlags.None;
        var isDeleted = false;

        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // UPDLOCK with ROWLOCK holds the message row until commit, so two concurrent flag
            // updates cannot both compute an unseen delta from the same old flags. The CASE yields
            // an int so GetInt32 can read the deleted state.
            sel.CommandText = "SELECT mailbox_id, flags, CASE WHEN deleted_at_utc IS NULL THEN 0 ELSE 1 END FROM dbo.messages WITH (UPDLOCK, ROWLOCK) WHERE id = @id";
            sel.Parameters.AddWithValue("@id", messageId);
            await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                mbId = r.GetGuid(0);
                oldFlags = (MessageFlags)r.GetInt32(1);
                isDeleted = r.GetInt32(2) != 0;
            }
        }

        if (mbId.HasValue)
        {
            // A message counts as unseen only if it is not soft-deleted and lacks Seen. Setting
            // Seen on a live unseen message gives oldUnseen 1, newUnseen 0 and a delta of -1; for
            // a deleted message both values are 0, so the delta is always 0.
            var oldUnseen = !isDeleted && (oldFlags & MessageFlags.Seen) == 0 ? 1 : 0;
            var newUnseen = !isDeleted && (flags & MessageFlags.Seen) == 0 ? 1 : 0;
            var unseenDelta = newUnseen - oldUnseen;

            await using var bump = conn.CreateCommand();
            bump.Transaction = tx;
            // The OUTPUT value becomes the message's mod_seq, so the message and mailbox sequences
            // advance together. The CASE clamps unseen_count at zero rather than letting a delta
            // drive it negative.
            bump.CommandText = """
                               UPDATE dbo.mailboxes
                               SET highest_mod_seq = highest_mod_seq + 1,
                                   unseen_count = CASE WHEN unseen_count + @unseenDelta < 0 THEN 0 ELSE unseen_count + @unseenDelta END
                               OUTPUT INSERTED.highest_mod_seq
                               WHERE id = @mbid;
                               """;
            bump.Parameters.AddWithValue("@unseenDelta", unseenDelta);
            bump.Parameters.AddWithValue("@mbid", mbId.Value);
            var m = await bump.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // If no mailbox row matched, the scalar is null and the message gets mod_seq 1.
            var newModSeq = Convert.ToInt64(m ?? 1L, CultureInfo.InvariantCulture);

            await using var sel = conn.CreateCommand();
            sel.Transaction = tx;
            sel.CommandText = """
                               UPDATE dbo.messages
                               SET flags = @flags,
                                   keywords_json = @kw,
                                   mod_seq = @mod
                               WHERE id = @id;
                               """;
            sel.Parameters.AddWithValue("@flags", (int)flags);
            // Keywords are stored as a JSON array; ReadMessage turns a stored JSON null back into
            // an empty array.
            sel.Parameters.AddWithValue("@kw", JsonSerializer.Serialize(keywords));
            sel.Parameters.AddWithValue("@mod", newModSeq);
            sel.Parameters.AddWithValue("@id", messageId);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task UpdateMessageOcrStatusAsync(Guid messageId, OcrIndexStatus status, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE dbo.messages SET ocr_status = @st WHERE id = @id";
        cmd.Parameters.AddWithValue("@st", (int)status);
        cmd.Parameters.AddWithValue("@id", messageId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Soft-deletes or hard-deletes one message, then recomputes its mailbox counters in the same
    /// transaction. The mailbox id is read first because a hard delete removes the row that holds
    /// it.
    /// </summary>
    public async Task SoftDeleteOrExpungeAsync(Guid messageId, bool hardDelete, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        Guid? mbId = null;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT mailbox_id FROM dbo.messages WHERE id = @id";
            sel.Parameters.AddWithValue("@id", messageId);
            // A missing row or a NULL mailbox_id leaves mbId null, which skips the counter
            // refresh.
            if (await sel.ExecuteScalarAsync(ct).ConfigureAwait(false) is Guid g)
            {
                mbId = g;
            }
        }

        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // A hard delete only removes rows with no retention date or an expired one; otherwise
            // the row silently stays. A soft delete only stamps rows not already deleted, so the
            // first deletion time is kept.
            sel.CommandText = hardDelete
                ? "DELETE FROM dbo.messages WHERE id = @id AND (retain_until_utc IS NULL OR retain_until_utc <= SYSDATETIMEOFFSET())"
                : "UPDATE dbo.messages SET deleted_at_utc = SYSDATETIMEOFFSET() WHERE id = @id AND deleted_at_utc IS NULL";
            sel.Parameters.AddWithValue("@id", messageId);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Counters are refreshed and highest_mod_seq bumped even when the DELETE or UPDATE matched
        // no row.
        if (mbId.HasValue)
        {
            await RefreshMailboxCountersSqlServerAsync(conn, tx, mbId.Value, ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Recomputes message_count, unseen_count and total_bytes from the live rows instead of
    /// applying deltas, and advances highest_mod_seq by one. It runs on the caller's connection and
    /// transaction, so it commits or rolls back with the caller's change.
    /// </summary>
    private static async Task RefreshMailboxCountersSqlServerAsync(
        Microsoft.Data.SqlClient.SqlConnection conn,
        Microsoft.Data.SqlClient.SqlTransaction tx,
        Guid mailboxId,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Rows whose lowest flag bit is clear count as unseen. With no live rows, COUNT gives 0
        // and the COALESCEs turn the NULL sums into 0. The single-row agg is cross-joined so the
        // mailbox gets updated even when it holds no live messages.
        cmd.CommandText = """
                          ;WITH agg AS (
                              SELECT COUNT(*) AS total_count,
                                     COALESCE(SUM(CASE WHEN (flags & 1) = 0 THEN 1 ELSE 0 END), 0) AS unseen_count,
                                     COALESCE(SUM(size_bytes), CAST(0 AS BIGINT)) AS total_bytes
                              FROM dbo.messages
                              WHERE mailbox_id = @mbid AND deleted_at_utc IS NULL
                          )
                          UPDATE mb
                          SET mb.message_count = agg.total_count,
                              mb.unseen_count  = agg.unseen_count,
                              mb.total_bytes   = agg.total_bytes,
                              mb.highest_mod_seq = mb.highest_mod_seq + 1
                          FROM dbo.mailboxes AS mb
                          CROSS JOIN agg
                          WHERE mb.id = @mbid;
                          """;
        cmd.Parameters.AddWithValue("@mbid", mailboxId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up columns by name, so it works with SELECT * regardless of column order.
    /// InternalDateUtc is normalized to UTC here, but CreatedAtUtc is returned with the offset as
    /// read.
    /// </summary>
    private static MailMessageMeta ReadMessage(Microsoft.Data.SqlClient.SqlDataReader r) =>
        new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
            MailboxId = r.GetGuid(r.GetOrdinal("mailbox_id")),
            Uid = r.GetInt64(r.GetOrdinal("uid")),
            ModSeq = r.GetInt64(r.GetOrdinal("mod_seq")),
            BlobSha256Hex = r.GetString(r.GetOrdinal("blob_sha256_hex")),
            SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
            InternalDateUtc = r.GetDateTimeOffset(r.GetOrdinal("internal_date_utc")).ToUniversalTime(),
            Flags = (MessageFlags)r.GetInt32(r.GetOrdinal("flags")),
            Keywords = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("keywords_json"))) ?? [],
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
            CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc"))
        };

    /// <summary>
    /// Inserts the queue item and then one row per recipient inside a single transaction. If any
    /// insert throws, the transaction is disposed without commit and rolls back, so no item is left
    /// without its recipients.
    /// </summary>
    public async Task EnqueueSmtpAsync(SmtpQueueItem item, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                              INSERT INTO dbo.smtp_queue (id, tenant_id, priority, status, sender_address, blob_sha256_hex, size_bytes, attempts, next_attempt_at_utc, locked_until_utc, last_error, created_at_utc)
                              VALUES (@id, @tid, @prio, @st, @sender, @blob, @size, @att, @next, @lock, @err, @created);
                              """;
            cmd.Parameters.AddWithValue("@id", item.Id);
            cmd.Parameters.AddWithValue("@tid", DbNullGuid(item.TenantId));
            cmd.Parameters.AddWithValue("@prio", item.Priority);
            cmd.Parameters.AddWithValue("@st", (int)item.Status);
            cmd.Parameters.AddWithValue("@sender", item.SenderAddress);
            cmd.Parameters.AddWithValue("@blob", item.BlobSha256Hex);
            cmd.Parameters.AddWithValue("@size", item.SizeBytes);
            cmd.Parameters.AddWithValue("@att", item.Attempts);
            cmd.Parameters.AddWithValue("@next", item.NextAttemptAtUtc);
            // LockedUntilUtc goes through CreateDateTimeOffsetParam because it is nullable, while
            // NextAttemptAtUtc and CreatedAtUtc are added directly.
            cmd.Parameters.Add(CreateDateTimeOffsetParam("@lock", item.LockedUntilUtc));
            cmd.Parameters.AddWithValue("@err", DbNull(item.LastError));
            cmd.Parameters.AddWithValue("@created", item.CreatedAtUtc);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        foreach (var rcpt in item.Recipients)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                              INSERT INTO dbo.smtp_queue_recipients (id, queue_item_id, recipient_address, original_address, status, remote_response)
                              VALUES (@id, @qid, @rcpt, @orig, @st, @resp);
                              """;
            cmd.Parameters.AddWithValue("@id", rcpt.Id);
            cmd.Parameters.AddWithValue("@qid", item.Id);
            cmd.Parameters.AddWithValue("@rcpt", rcpt.RecipientAddress);
            cmd.Parameters.AddWithValue("@orig", rcpt.OriginalAddress);
            cmd.Parameters.AddWithValue("@st", (int)rcpt.Status);
            cmd.Parameters.AddWithValue("@resp", DbNull(rcpt.RemoteResponse));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Claims at most one due item in a single statement: the CTE picks a row, and the UPDATE marks
    /// it Processing, sets a lease, adds one attempt, and returns the updated row. READPAST makes
    /// concurrent workers skip rows another transaction has locked instead of waiting, and UPDLOCK
    /// keeps two workers from claiming the same row.
    /// </summary>
    public async Task<SmtpQueueItem?> DequeueNextSmtpAsync(TimeSpan lockDuration, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // The lease is based on the application clock, not the database clock, so every comparison
        // in the query uses this one timestamp.
        var now = DateTimeOffset.UtcNow;
        var lockUntil = now.Add(lockDuration);

        await using var cmd = conn.CreateCommand();
        // A Processing row becomes claimable again once its lease expires. For example, with a
        // 5-minute lease taken at time T, a worker at T+3 minutes skips the row, but one at T+6
        // minutes reclaims it and raises attempts again. The highest priority goes first, and ties
        // go to the earliest due time.
        cmd.CommandText = """
                          ;WITH NextItem AS (
                              SELECT TOP (1) id
                              FROM dbo.smtp_queue WITH (UPDLOCK, READPAST, ROWLOCK)
                              WHERE (status IN (@queued, @deferred) OR (status = @proc AND locked_until_utc <= @now))
                                AND next_attempt_at_utc <= @now
                                AND (locked_until_utc IS NULL OR locked_until_utc <= @now)
                              ORDER BY priority DESC, next_attempt_at_utc ASC
                          )
                          UPDATE q
                          SET q.status = @proc,
                              q.locked_until_utc = @lockUntil,
                              q.attempts = q.attempts + 1
                          OUTPUT INSERTED.*
                          FROM dbo.smtp_queue AS q
                          INNER JOIN NextItem AS n ON q.id = n.id;
                          """;
        cmd.Parameters.AddWithValue("@proc", (int)QueueItemStatus.Processing);
        cmd.Parameters.AddWithValue("@queued", (int)QueueItemStatus.Queued);
        cmd.Parameters.AddWithValue("@deferred", (int)QueueItemStatus.Deferred);
        cmd.Parameters.AddWithValue("@now", now);
        cmd.Parameters.AddWithValue("@lockUntil", lockUntil);

        SmtpQueueItem? item = null;
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            if (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Recipients are loaded afterwards in a separate query; the lease already keeps
                // other workers off the item.
                item = ReadQueueItem(r, []);
            }
        }

        if (item is null)
        {
            return null;
        }

        var recipients = await LoadQueueRecipientsAsync(conn, item.Id, ct).ConfigureAwait(false);
        return item with { Recipients = recipients };
    }

    /// <summary>
    /// Sets the final or deferred status by id alone and always clears the lease. A null
    /// nextAttemptUtc keeps the existing due time, and lastError is overwritten, including with
    /// NULL.
    /// </summary>
    public async Task CompleteOrDeferQueueItemAsync(
        Guid queueItemId,
        QueueItemStatus newStatus,
        DateTimeOffset? nextAttemptUtc,
        string? lastError,
        CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
                          UPDATE dbo.smtp_queue
                          SET status = @st,
                              next_attempt_at_utc = COALESCE(@next, next_attempt_at_utc),
                              locked_until_utc = NULL,
                              last_error = @err
                          WHERE id = @id;
                          """;
        cmd.Parameters.AddWithValue("@st", (int)newStatus);
        cmd.Parameters.Add(CreateDateTimeOffsetParam("@next", nextAttemptUtc));
        cmd.Parameters.AddWithValue("@err", DbNull(lastError));
        cmd.Parameters.AddWithValue("@id", queueItemId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes up to lim queue rows with status 3, 4 or 5 created before the cutoff, oldest first,
    /// and returns the number of rows removed. The batch size is clamped, so 0 becomes 1 and 10000
    /// becomes 5000.
    /// </summary>
    public async Task<int> PurgeCompletedSmtpQueueAsync(
        DateTimeOffset olderThanUtc,
        int maxBatchSize = 1000,
        CancellationToken ct = default)
    {
        var lim = Math.Clamp(maxBatchSize, 1, 5000);
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Deleting through the CTE removes the selected rows from dbo.smtp_queue itself, which is
        // how TOP and ORDER BY can limit a DELETE.
        cmd.CommandText = """
                          WITH doomed AS (
                              SELECT TOP (@lim) id
                              FROM dbo.smtp_queue
                              WHERE status IN (3, 4, 5)
                                AND created_at_utc < @cutoff
                              ORDER BY created_at_utc ASC
                          )
                          DELETE FROM doomed;
                          """;
        cmd.Parameters.AddWithValue("@lim", lim);
        cmd.Parameters.Add(CreateDateTimeOffsetParam("@cutoff", olderThanUtc));
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
