/*
 * Message-level persistence for the SQLite mail store: caching extracted attachment text,
 * appending messages, reading them singly, per mailbox, by page, by UID ranges or as soft-deleted,
 * and updating flags. The three methods here that write through their own SQL take _writeLock
 * before opening a connection and release it in finally, so those writes run one at a time within
 * this process. Read methods open their own connection and take no lock. Append and flag updates
 * each use one transaction that first bumps the mailbox row's counters with RETURNING and then
 * writes the message row, so counters and message either commit together or not at all.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

/// <summary>SQLite-backed <see cref="IMailStore"/> with multi-principal support and quota tracking.</summary>
public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>Stores extracted attachment text for reuse.</summary>
    public async Task SetCachedAttachmentTextAsync(
        string attachmentSha256Hex,
        string extractedText,
        CancellationToken ct = default)
    {
        // The lock covers opening the connection and running the upsert, so this write never
        // interleaves with the other locked writes in this class.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // On a repeated hash only extracted_text is replaced; created_at_utc keeps the time of
            // the first insert for that hash.
            cmd.CommandText =
                """
                INSERT INTO attachment_ocr_cache (attachment_sha256_hex, extracted_text, created_at_utc)
                VALUES ($sha, $txt, $now)
                ON CONFLICT(attachment_sha256_hex) DO UPDATE SET extracted_text = excluded.extracted_text;
                """;
            cmd.Parameters.AddWithValue("$sha", attachmentSha256Hex);
            cmd.Parameters.AddWithValue("$txt", extractedText);
            cmd.Parameters.AddWithValue("$now", Iso(DateTimeOffset.UtcNow));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Assigns the next UID and mod-seq from the mailbox row, updates mailbox and principal byte
    /// totals, fills in the integrity chain hash when absent, and inserts the row, all in one
    /// transaction; returns the stored copy with the assigned values.
    /// </summary>
    public async Task<MailMessageMeta> AppendMessageAsync(MailMessageMeta msg, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // UPDATE ... RETURNING uid_next - 1 gives the assigned UID under single writer.
            await using var mbCmd = conn.CreateCommand();
            mbCmd.Transaction = tx;
            // A message arriving without the Seen flag is counted as unseen; for example Flags =
            // Seen gives 0, Flags = 0 gives 1.
            var unseenDelta = (msg.Flags & MessageFlags.Seen) == 0 ? 1 : 0;
            // RETURNING sees the updated row, so uid_next - 1 is the value before the increment
            // while highest_mod_seq is the new value; e.g. uid_next 42 and highest_mod_seq 7
            // become 43 and 8, and the method gets uid 42 and modSeq 8.
            mbCmd.CommandText =
                """
                UPDATE mailboxes
                SET uid_next = uid_next + 1,
                    highest_mod_seq = highest_mod_seq + 1,
                    message_count = message_count + 1,
                    unseen_count = unseen_count + $unseen,
                    total_bytes = total_bytes + $bytes
                WHERE id = $mbid
                RETURNING uid_next - 1, highest_mod_seq;
                """;
            mbCmd.Parameters.AddWithValue("$unseen", unseenDelta);
            mbCmd.Parameters.AddWithValue("$bytes", msg.SizeBytes);
            mbCmd.Parameters.AddWithValue("$mbid", msg.MailboxId.ToString());
            long uid;
            long modSeq;
            await using (var r = await mbCmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                // No returned row means no mailbox matched the id; throwing here leaves the
                // transaction uncommitted, so disposing it rolls back and nothing is written.
                if (!await r.ReadAsync(ct).ConfigureAwait(false))
                    throw new InvalidOperationException($"Mailbox {msg.MailboxId} does not exist.");
                uid = r.GetInt64(0);
                modSeq = r.GetInt64(1);
            }

            // Charges the message size to the owning principal's quota; if no principal row
            // matches, zero rows change and no error is raised.
            await using var pCmd = conn.CreateCommand();
            pCmd.Transaction = tx;
            pCmd.CommandText = "UPDATE principals SET used_bytes = used_bytes + $bytes WHERE id = $pid";
            pCmd.Parameters.AddWithValue("$bytes", msg.SizeBytes);
            pCmd.Parameters.AddWithValue("$pid", msg.PrincipalId.ToString());
            await pCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // The previous chain hash is looked up only when the caller did not supply one.
            string? prevChain = null;
            if (string.IsNullOrWhiteSpace(msg.IntegrityChainHashHex))
            {
                await using var chainCmd = conn.CreateCommand();
                chainCmd.Transaction = tx;
                // Takes the hash of the highest-UID row in the mailbox, soft-deleted rows included
                // since there is no deleted filter; an empty mailbox or a NULL column yields null.
                chainCmd.CommandText =
                    "SELECT integrity_chain_hash_hex FROM messages WHERE mailbox_id = $mbid ORDER BY uid DESC LIMIT 1";
                chainCmd.Parameters.AddWithValue("$mbid", msg.MailboxId.ToString());
                var chainScalar = await chainCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                prevChain = chainScalar as string;
            }

            // The new hash links the previous row's hash with this message's mailbox, UID, blob
            // hash, size and internal date; a non-blank supplied hash is stored unchanged.
            var chainHash = string.IsNullOrWhiteSpace(msg.IntegrityChainHashHex)
                ? MessageIntegrityChainHasher.Compute(
                    prevChain,
                    msg.MailboxId,
                    uid,
                    msg.BlobSha256Hex,
                    msg.SizeBytes,
                    msg.InternalDateUtc)
                : msg.IntegrityChainHashHex;

            // The with-expression yields a copy carrying the assigned UID, mod-seq and hash; this
            // copy is both inserted and returned.
            var stored = msg with { Uid = uid, ModSeq = modSeq, IntegrityChainHashHex = chainHash };

            await using var insCmd = conn.CreateCommand();
            insCmd.Transaction = tx;
            insCmd.CommandText =
                """
                INSERT INTO messages (id, principal_id, mailbox_id, uid, mod_seq, blob_sha256_hex, size_bytes, internal_date_utc, flags, keywords_json, from_address, to_addresses, cc_addresses, subject, message_id_header, has_attachments, ocr_status, spam_score, retain_until_utc, integrity_chain_hash_hex, deleted_at_utc, created_at_utc)
                VALUES ($id, $pid, $mbid, $uid, $mod, $blob, $size, $idate, $flags, $kw, $from, $to, $cc, $subj, $msgid, $att, $ocr, $spam, $ret, $chain, $del, $created);
                """;
            insCmd.Parameters.AddWithValue("$id", stored.Id.ToString());
            insCmd.Parameters.AddWithValue("$pid", stored.PrincipalId.ToString());
            insCmd.Parameters.AddWithValue("$mbid", stored.MailboxId.ToString());
            insCmd.Parameters.AddWithValue("$uid", stored.Uid);
            insCmd.Parameters.AddWithValue("$mod", stored.ModSeq);
            insCmd.Parameters.AddWithValue("$blob", stored.BlobSha256Hex);
            insCmd.Parameters.AddWithValue("$size", stored.SizeBytes);
            insCmd.Parameters.AddWithValue("$idate", Iso(stored.InternalDateUtc));
            insCmd.Parameters.AddWithValue("$flags", (int)stored.Flags);
            // Keywords are stored as a JSON array text in keywords_json.
            insCmd.Parameters.AddWithValue("$kw", JsonSerializer.Serialize(stored.Keywords));
            insCmd.Parameters.AddWithValue("$from", stored.FromAddress);
            insCmd.Parameters.AddWithValue("$to", stored.ToAddresses);
            insCmd.Parameters.AddWithValue("$cc", stored.CcAddresses);
            insCmd.Parameters.AddWithValue("$subj", stored.Subject);
            insCmd.Parameters.AddWithValue("$msgid", stored.MessageIdHeader);
            insCmd.Parameters.AddWithValue("$att", BoolToInt(stored.HasAttachments));
            insCmd.Parameters.AddWithValue("$ocr", (int)stored.OcrStatus);
            insCmd.Parameters.AddWithValue("$spam", stored.SpamScore);
            // Nullable dates and the chain hash are bound as database NULL rather than as a .NET
            // null.
            insCmd.Parameters.AddWithValue("$ret", DbNullIfNull(IsoOrNull(stored.RetainUntilUtc)));
            insCmd.Parameters.AddWithValue("$chain", DbNullIfNull(stored.IntegrityChainHashHex));
            insCmd.Parameters.AddWithValue("$del", DbNullIfNull(IsoOrNull(stored.DeletedAtUtc)));
            insCmd.Parameters.AddWithValue("$created", Iso(stored.CreatedAtUtc));
            await insCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // Commit comes only after the mailbox update, quota update and insert have all
            // succeeded.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return stored;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns null when no row has this id; soft-deleted rows are returned like any other.
    /// </summary>
    public async Task<MailMessageMeta?> GetMessageByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM messages WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMessage(r) : null;
    }

    /// <summary>
    /// Rows come back in ascending UID order; soft-deleted rows are excluded unless
    /// includeSoftDeleted is true.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListMessagesInMailboxAsync(
        Guid mailboxId,
        bool includeSoftDeleted = false,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = includeSoftDeleted
            ? "SELECT * FROM messages WHERE mailbox_id = $mbid ORDER BY uid"
            : "SELECT * FROM messages WHERE mailbox_id = $mbid AND deleted_at_utc IS NULL ORDER BY uid";
        cmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
        var list = new List<MailMessageMeta>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadMessage(r));
        return list;
    }

    public async Task<MessageListPage> ListMessagesPageAsync(
        Guid mailboxId,
        MessageListQuery query,
        CancellationToken ct = default)
    {
        // The normalized query drives both the extra WHERE fragment and the ORDER BY clause.
        var q = query.Normalized();
        // Where returns a predicate fragment appended to the base filter plus the named parameters
        // it references, which must be bound on every command that uses the fragment.
        var (extraPredicate, likes) = MessageListSql.Where(q, MessageListSqlDialect.Sqlite, "$");
        var baseWhere = "mailbox_id = $mbid AND deleted_at_utc IS NULL" + extraPredicate;
        var order = MessageListSql.OrderBy(q, MessageListSqlDialect.Sqlite);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        // SQLite custom functions exist only on the connection they are created on, so nx_lower is
        // registered here before LoadPageAsync runs any command on this connection.
        conn.CreateFunction("nx_lower", (string? s) => s?.ToLowerInvariant(), isDeterministic: true);

        // LoadPageAsync is handed two callbacks, one counting matches and one fetching a slice,
        // each receiving an additional predicate suffix; each builds a fresh command, so $mbid and
        // the like-parameters are bound again in both.
        return await MessageListSql.LoadPageAsync(
            q,
            MessageListSqlDialect.Sqlite,
            async extra =>
            {
                await using var countCmd = conn.CreateCommand();
                countCmd.CommandText = "SELECT COUNT(*) FROM messages WHERE " + baseWhere + extra;
                countCmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
                foreach (var (name, value) in likes)
                    countCmd.Parameters.AddWithValue(name, value);
                var scalar = await countCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // COUNT(*) comes back as a 64-bit integer and is converted to int with invariant
                // culture.
                return Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
            },
            async (extra, offset, limit) =>
            {
                var list = new List<MailMessageMeta>();
                await using var cmd = conn.CreateCommand();
                // The columns are listed explicitly, with paging applied after the ORDER BY built
                // from the query.
                cmd.CommandText =
                    $"SELECT id, principal_id, mailbox_id, uid, mod_seq, blob_sha256_hex, size_bytes, internal_date_utc, flags, keywords_json, from_address, to_addresses, cc_addresses, subject, message_id_header, has_attachments, ocr_status, spam_score, retain_until_utc, integrity_chain_hash_hex, deleted_at_utc, created_at_utc FROM messages WHERE {baseWhere}{extra} ORDER BY {order} LIMIT $limit OFFSET $offset";
                cmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
                foreach (var (name, value) in likes)
                    cmd.Parameters.AddWithValue(name, value);
                cmd.Parameters.AddWithValue("$limit", limit);
                cmd.Parameters.AddWithValue("$offset", offset);
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    list.Add(ReadMessage(r));
                return list;
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns only UID and flags for live messages, ascending by UID, without materialising full
    /// message records.
    /// </summary>
    public async Task<IReadOnlyList<MessageUidFlags>> ListMessageUidFlagsAsync(Guid mailboxId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT uid, flags FROM messages WHERE mailbox_id = $mbid AND deleted_at_utc IS NULL ORDER BY uid";
        cmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
        var list = new List<MessageUidFlags>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new MessageUidFlags(r.GetInt64(0), (MessageFlags)r.GetInt32(1)));
        return list;
    }

    /// <summary>
    /// Results are gathered per chunk and appended in chunk order, so the list is UID-ordered
    /// within each chunk's query.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListMessagesByUidRangesAsync(
        Guid mailboxId,
        IReadOnlyList<(long From, long To)> uidRanges,
        CancellationToken ct = default)
    {
        var list = new List<MailMessageMeta>();
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        // MessageUidRanges.Chunk splits the ranges into groups, and one SELECT runs per group on
        // the same connection.
        foreach (var chunk in MessageUidRanges.Chunk(uidRanges))
        {
            await using var cmd = conn.CreateCommand();
            var sb = new StringBuilder();
            for (var i = 0; i < chunk.Count; i++)
            {
                if (i > 0)
                    sb.Append(" OR ");
                // Each range becomes its own parenthesised clause with numbered parameters; ranges
                // (1,5) and (9,9) give "uid BETWEEN $lo0 AND $hi0" OR "uid BETWEEN $lo1 AND $hi1",
                // and BETWEEN includes both ends.
                sb.Append("(mailbox_id = $mbid AND deleted_at_utc IS NULL AND uid BETWEEN $lo")
                    .Append(i)
                    .Append(" AND $hi")
                    .Append(i)
                    .Append(')');
                cmd.Parameters.AddWithValue("$lo" + i, chunk[i].Item1);
                cmd.Parameters.AddWithValue("$hi" + i, chunk[i].Item2);
            }

            // $mbid is shared by every clause in the chunk, so it is bound once.
            cmd.CommandText = $"SELECT * FROM messages WHERE {sb} ORDER BY uid";
            cmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                list.Add(ReadMessage(r));
        }

        return list;
    }

    /// <summary>
    /// Lists a principal's soft-deleted messages across all mailboxes, most recently deleted first,
    /// capped at 500 rows.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListSoftDeletedMessagesAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT * FROM messages WHERE principal_id = $pid AND deleted_at_utc IS NOT NULL ORDER BY deleted_at_utc DESC LIMIT 500";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var list = new List<MailMessageMeta>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadMessage(r));
        return list;
    }

    /// <summary>
    /// Moves to another mailbox, leaving soft-delete state and owner as they are.
    /// </summary>
    public Task<MailMessageMeta> MoveMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default) =>
        AssignImportedMessageToMailboxAsync(messageId, targetMailboxId, clearSoftDelete: false, reassignOwner: false, ct: ct);

    /// <summary>
    /// Same reassignment as a move, but also clears the soft-delete mark.
    /// </summary>
    public Task<MailMessageMeta> RestoreSoftDeletedMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default) =>
        AssignImportedMessageToMailboxAsync(messageId, targetMailboxId, clearSoftDelete: true, reassignOwner: false, ct: ct);

    /// <summary>
    /// Same reassignment as a move, but the message's owner is also changed.
    /// </summary>
    public Task<MailMessageMeta> TransferMessageAsync(
        Guid messageId,
        Guid targetMailboxId,
        CancellationToken ct = default) =>
        AssignImportedMessageToMailboxAsync(messageId, targetMailboxId, clearSoftDelete: false, reassignOwner: true, ct: ct);

    /// <summary>
    /// Replaces a message's flags and keywords, bumps the mailbox mod-seq and adjusts its unseen
    /// count, in one locked transaction; an unknown message id changes nothing and raises no error.
    /// </summary>
    public async Task UpdateMessageFlagsAsync(Guid messageId, MessageFlags flags, string[] keywords, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // mbId stays null when no row matches the id, and the update steps below are then
            // skipped.
            Guid? mbId = null;
            MessageFlags oldFlags = 0;
            var isDeleted = false;
            await using (var sel = conn.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT mailbox_id, flags, deleted_at_utc FROM messages WHERE id = $id";
                sel.Parameters.AddWithValue("$id", messageId.ToString());
                await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    mbId = Guid.Parse(r.GetString(0));
                    oldFlags = (MessageFlags)r.GetInt32(1);
                    // A non-NULL deleted_at_utc marks the message as soft-deleted.
                    isDeleted = !r.IsDBNull(2);
                }
            }

            if (mbId is not null)
            {
                // Soft-deleted messages never count as unseen, so changing their flags leaves
                // unseen_count alone; a live unseen message marked Seen gives old 1, new 0, delta
                // -1.
                var oldUnseen = (!isDeleted && (oldFlags & MessageFlags.Seen) == 0) ? 1 : 0;
                var newUnseen = (!isDeleted && (flags & MessageFlags.Seen) == 0) ? 1 : 0;
                var unseenDelta = newUnseen - oldUnseen;

                await using (var bump = conn.CreateCommand())
                {
                    bump.Transaction = tx;
                    // MAX(0, ...) keeps unseen_count from going below zero.
                    bump.CommandText = """
                        UPDATE mailboxes
                        SET highest_mod_seq = highest_mod_seq + 1,
                            unseen_count = MAX(0, unseen_count + $unseenDelta)
                        WHERE id = $mbid
                        RETURNING highest_mod_seq;
                        """;
                    bump.Parameters.AddWithValue("$unseenDelta", unseenDelta);
                    bump.Parameters.AddWithValue("$mbid", mbId.Value.ToString());
                    var m = await bump.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // The new highest_mod_seq is read back; if the scalar is null the value falls
                    // back to 1.
                    var nextModSeq = m is long l ? l : Convert.ToInt64(m ?? 1L, CultureInfo.InvariantCulture);

                    await using var upd = conn.CreateCommand();
                    upd.Transaction = tx;
                    // The message takes the mailbox's new highest mod-seq, and the keyword list
                    // replaces the stored one wholesale.
                    upd.CommandText = """
                        UPDATE messages
                        SET flags = $flags,
                            keywords_json = $kw,
                            mod_seq = $mod
                        WHERE id = $id;
                        """;
                    upd.Parameters.AddWithValue("$flags", (int)flags);
                    upd.Parameters.AddWithValue("$kw", JsonSerializer.Serialize(keywords));
                    upd.Parameters.AddWithValue("$mod", nextModSeq);
                    upd.Parameters.AddWithValue("$id", messageId.ToString());
                    await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // The transaction commits even when no message matched, which then writes nothing.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
