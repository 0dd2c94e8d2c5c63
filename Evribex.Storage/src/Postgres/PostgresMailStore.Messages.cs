/*
 * Stores and reads mail message rows in PostgreSQL, keeps each mailbox's counters in step with
 * them, and caches text extracted from attachments under the attachment's SHA-256 hex. Each method
 * opens its own connection from _dataSource and disposes it before returning. Appending and flag
 * changes run in one transaction: they update the mailboxes row first, take the UID and modseq it
 * returns, and then write the message row. Reads map each row through ReadMessage, and moves,
 * restores and transfers all go through MoveMessageToMailboxAsync with different switches.
 */
using System.Data.Common;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Npgsql;
using NpgsqlTypes;

namespace Evribex.Storage.Postgres;

public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{

    /// <summary>
    /// Returns the cached text for an attachment hash, or null when there is no row for that hash,
    /// because ExecuteScalarAsync yields null for an empty result.
    /// </summary>
    public async Task<string?> GetCachedAttachmentTextAsync(string attachmentSha256Hex, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = "SELECT extracted_text FROM attachment_ocr_cache WHERE attachment_sha256_hex = @sha";
                cmd.Parameters.AddWithValue("sha", attachmentSha256Hex);

                var res = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                return (string?)res;
            }
        }
    }

    /// <summary>
    /// Upserts the cached text. The first write inserts created_at_utc from the database clock, and
    /// a later write for the same hash replaces only extracted_text, so the original creation time
    /// is kept.
    /// </summary>
    public async Task SetCachedAttachmentTextAsync(string attachmentSha256Hex, string extractedText, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = @"INSERT INTO attachment_ocr_cache (attachment_sha256_hex, extracted_text, created_at_utc)
VALUES (@sha, @txt, NOW())
ON CONFLICT(attachment_sha256_hex) DO UPDATE SET extracted_text = EXCLUDED.extracted_text;";
                cmd.Parameters.AddWithValue("sha", attachmentSha256Hex);
                cmd.Parameters.AddWithValue("txt", extractedText);

                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs in one transaction: it reserves a UID and modseq from the mailbox, adds the size to the
    /// principal's used_bytes, works out the integrity chain hash if the caller gave none, and
    /// inserts the row. It returns a copy of msg with Uid, ModSeq and the chain hash filled in. Any
    /// exception before the commit leaves the transaction uncommitted, and disposing it rolls back
    /// every step.
    /// </summary>
    public async Task<MailMessageMeta> AppendMessageAsync(MailMessageMeta msg, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            await using (tx)
            {
                // 1. Assign UID and increment ModSeq
                var mbCmd = conn.CreateCommand();
                long uid;
                long modSeq;
                await using (mbCmd)
                {
                    mbCmd.Transaction = tx;
                    // The unseen counter grows only when the Seen flag is clear. A message
                    // appended with Seen set adds 0 to unseen_count and 1 to message_count.
                    var isUnseen = (msg.Flags & MessageFlags.Seen) == 0 ? 1 : 0;
                    // RETURNING uid_next - 1 gives back the value uid_next had before the
                    // increment, and that value becomes this message's UID. For example, uid_next
                    // 42 gives the message UID 42 and leaves the mailbox at 43. The row lock taken
                    // by the UPDATE makes concurrent appends to the same mailbox wait, so two
                    // messages cannot get the same UID. highest_mod_seq is returned after its
                    // increment.
                    mbCmd.CommandText = @"UPDATE mailboxes
SET uid_next = uid_next + 1,
    highest_mod_seq = highest_mod_seq + 1,
    message_count = message_count + 1,
    unseen_count = unseen_count + @unseen,
    total_bytes = total_bytes + @bytes
WHERE id = @mbid
RETURNING uid_next - 1, highest_mod_seq;";
                    mbCmd.Parameters.AddWithValue("unseen", isUnseen);
                    mbCmd.Parameters.AddWithValue("bytes", msg.SizeBytes);
                    mbCmd.Parameters.AddWithValue("mbid", msg.MailboxId);

                    var reader = await mbCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    await using (reader)
                    {
                        // No returned row means no mailbox has this id. Throwing here abandons the
                        // transaction before any counter change is committed.
                        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                            throw new InvalidOperationException($"Mailbox {msg.MailboxId} does not exist.");
                        uid = reader.GetInt64(0);
                        modSeq = reader.GetInt64(1);
                    }
                }

                // 2. Increment Principal used_bytes
                mbCmd = conn.CreateCommand();
                await using (mbCmd)
                {
                    mbCmd.Transaction = tx;
                    // Quota accounting. If no principal row matches, zero rows change and the
                    // append still goes on.
                    mbCmd.CommandText = "UPDATE principals SET used_bytes = used_bytes + @bytes WHERE id = @pid";
                    mbCmd.Parameters.AddWithValue("bytes", msg.SizeBytes);
                    mbCmd.Parameters.AddWithValue("pid", msg.PrincipalId);
                    await mbCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The previous chain hash is looked up only when the caller left
                // IntegrityChainHashHex blank. It is taken from the mailbox's highest-UID row,
                // which may be soft-deleted because the query has no deleted filter. It stays null
                // for an empty mailbox or a NULL column, since "as string" turns DBNull into null.
                string? prevChain = null;
                if (string.IsNullOrWhiteSpace(msg.IntegrityChainHashHex))
                {
                    mbCmd = conn.CreateCommand();
                    await using (mbCmd)
                    {
                        mbCmd.Transaction = tx;
                        mbCmd.CommandText = "SELECT integrity_chain_hash_hex FROM messages WHERE mailbox_id = @mbid ORDER BY uid DESC LIMIT 1";
                        mbCmd.Parameters.AddWithValue("mbid", msg.MailboxId);
                        var res = await mbCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                        prevChain = res as string;
                    }
                }

                // The new hash links to prevChain and covers the UID reserved in step 1, so this
                // must come after that UPDATE. A hash supplied by the caller is stored as given
                // and not checked.
                var chainHash = string.IsNullOrWhiteSpace(msg.IntegrityChainHashHex)
                    ? MessageIntegrityChainHasher.Compute(
                        prevChain,
                        msg.MailboxId,
                        uid,
                        msg.BlobSha256Hex,
                        msg.SizeBytes,
                        msg.InternalDateUtc)
                    : msg.IntegrityChainHashHex;

                // The with expression builds a new record, so the caller's msg keeps its original
                // Uid and ModSeq.
                var storedMsg = msg with { Uid = uid, ModSeq = modSeq, IntegrityChainHashHex = chainHash };

                // 3. Insert message
                mbCmd = conn.CreateCommand();
                await using (mbCmd)
                {
                    mbCmd.Transaction = tx;
                    mbCmd.CommandText = @"INSERT INTO messages (id, principal_id, mailbox_id, uid, mod_seq, blob_sha256_hex, size_bytes, internal_date_utc, flags, keywords_json, from_address, to_addresses, cc_addresses, subject, message_id_header, has_attachments, ocr_status, spam_score, retain_until_utc, integrity_chain_hash_hex, deleted_at_utc, created_at_utc)
VALUES (@id, @pid, @mbid, @uid, @mod, @blob, @size, @idate, @flags, @kw, @from, @to, @cc, @subj, @msgid, @att, @ocr, @spam, @ret, @chain, @del, @created);";
                    mbCmd.Parameters.AddWithValue("id", storedMsg.Id);
                    mbCmd.Parameters.AddWithValue("pid", storedMsg.PrincipalId);
                    mbCmd.Parameters.AddWithValue("mbid", storedMsg.MailboxId);
                    mbCmd.Parameters.AddWithValue("uid", storedMsg.Uid);
                    mbCmd.Parameters.AddWithValue("mod", storedMsg.ModSeq);
                    mbCmd.Parameters.AddWithValue("blob", storedMsg.BlobSha256Hex);
                    mbCmd.Parameters.AddWithValue("size", storedMsg.SizeBytes);
                    mbCmd.Parameters.AddWithValue("idate", storedMsg.InternalDateUtc.UtcDateTime);
                    mbCmd.Parameters.AddWithValue("flags", (int)storedMsg.Flags);

                    // Keywords are bound as an explicit jsonb parameter holding serialized JSON
                    // text. For example, keywords "a" and "b" are stored as the array ["a","b"].
                    var kwParam = new NpgsqlParameter("kw", NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(storedMsg.Keywords) };
                    mbCmd.Parameters.Add(kwParam);

                    mbCmd.Parameters.AddWithValue("from", storedMsg.FromAddress);
                    mbCmd.Parameters.AddWithValue("to", storedMsg.ToAddresses);
                    mbCmd.Parameters.AddWithValue("cc", storedMsg.CcAddresses);
                    mbCmd.Parameters.AddWithValue("subj", storedMsg.Subject);
                    mbCmd.Parameters.AddWithValue("msgid", storedMsg.MessageIdHeader);
                    mbCmd.Parameters.AddWithValue("att", storedMsg.HasAttachments);
                    mbCmd.Parameters.AddWithValue("ocr", (int)storedMsg.OcrStatus);
                    mbCmd.Parameters.AddWithValue("spam", storedMsg.SpamScore);
                    mbCmd.Parameters.AddWithValue("ret", DbNullUtc(storedMsg.RetainUntilUtc));
                    mbCmd.Parameters.AddWithValue("chain", DbNull(storedMsg.IntegrityChainHashHex));
                    mbCmd.Parameters.AddWithValue("del", DbNullUtc(storedMsg.DeletedAtUtc));
                    mbCmd.Parameters.AddWithValue("created", storedMsg.CreatedAtUtc.UtcDateTime);

                    await mbCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The commit makes the mailbox counters, the principal's used_bytes and the new
                // row visible together.
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return storedMsg;
            }
        }
    }

    /// <summary>
    /// Looks up a message by id whether or not it is soft-deleted, and returns null when no row
    /// matches.
    /// </summary>
    public async Task<MailMessageMeta?> GetMessageByIdAsync(Guid id, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = "SELECT * FROM messages WHERE id = @id";
                cmd.Parameters.AddWithValue("id", id);

                var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                await using (reader)
                {
                    if (await reader.ReadAsync(ct).ConfigureAwait(false))
                        return ReadMessage(reader);
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Returns the mailbox's messages in ascending UID order. Soft-deleted rows, those with
    /// deleted_at_utc set, are left out unless includeSoftDeleted is true.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListMessagesInMailboxAsync(Guid mailboxId, bool includeSoftDeleted = false, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = includeSoftDeleted
                    ? "SELECT * FROM messages WHERE mailbox_id = @mbid ORDER BY uid"
                    : "SELECT * FROM messages WHERE mailbox_id = @mbid AND deleted_at_utc IS NULL ORDER BY uid";
                cmd.Parameters.AddWithValue("mbid", mailboxId);

                var list = new List<MailMessageMeta>();
                var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                await using (reader)
                {
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        list.Add(ReadMessage(reader));
                    }
                }
                return list;
            }
        }
    }

    /// <summary>
    /// Normalizes the query once, then builds the filter, the LIKE parameters and the ORDER BY from
    /// that normalized form, so the count and the page agree. LoadPageAsync calls two callbacks on
    /// the same connection: one counts matching rows and one fetches a slice. Both add the extra
    /// fragment they receive to the shared WHERE clause. Soft-deleted messages are never included.
    /// </summary>
    public async Task<MessageListPage> ListMessagesPageAsync(Guid mailboxId, MessageListQuery query, CancellationToken ct = default)
    {
        var normalized = query.Normalized();
        var (extraWhere, likes) = MessageListSql.Where(normalized, MessageListSqlDialect.Postgres, "@");
        // Both extraWhere and any later extra fragment are joined to this text with no separator.
        // Each fragment must therefore be empty or begin with its own leading connector such as "
        // AND ".
        var baseWhere = "mailbox_id = @mbid AND deleted_at_utc IS NULL" + extraWhere;
        var order = MessageListSql.OrderBy(normalized, MessageListSqlDialect.Postgres);

        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            // The callbacks capture conn, so they are usable only while this using block is open,
            // that is, until LoadPageAsync completes.
            return await MessageListSql.LoadPageAsync(normalized, MessageListSqlDialect.Postgres, async (extra) =>
            {
                var countCmd = conn.CreateCommand();
                await using (countCmd)
                {
                    countCmd.CommandText = "SELECT COUNT(*) FROM messages WHERE " + baseWhere + extra;
                    countCmd.Parameters.AddWithValue("mbid", mailboxId);
                    
                    // The LIKE parameter names carry the "@" prefix used to build the SQL, and
                    // Substring(1) strips it before binding. For example, a name "@x" is bound as
                    // "x".
                    foreach (var (name, val) in likes)
                        countCmd.Parameters.AddWithValue(name.Substring(1), val);

                    var result = await countCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // COUNT(*) comes back as a bigint and is narrowed to int with the invariant
                    // culture.
                    return Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
                }
            }, async (extra, offset, limit) =>
            {
                var list = new List<MailMessageMeta>();
                var cmd = conn.CreateCommand();
                await using (cmd)
                {
                    // The ORDER BY text is placed into the SQL as built by MessageListSql, while
                    // limit and offset are bound as parameters.
                    cmd.CommandText = $"SELECT id, principal_id, mailbox_id, uid, mod_seq, blob_sha256_hex, size_bytes, internal_date_utc, flags, keywords_json, from_address, to_addresses, cc_addresses, subject, message_id_header, has_attachments, ocr_status, spam_score, retain_until_utc, integrity_chain_hash_hex, deleted_at_utc, created_at_utc FROM messages WHERE {baseWhere}{extra} ORDER BY {order} LIMIT @limit OFFSET @offset";
                    cmd.Parameters.AddWithValue("mbid", mailboxId);
                    foreach (var (name, val) in likes)
                        cmd.Parameters.AddWithValue(name.Substring(1), val);
                    cmd.Parameters.AddWithValue("limit", limit);
                    cmd.Parameters.AddWithValue("offset", offset);
                    var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    await using (reader)
                    {
                        while (await reader.ReadAsync(ct).ConfigureAwait(false))
                            list.Add(ReadMessage(reader));
                    }
                    return list;
                }
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads only the UID and flags of messages that are not soft-deleted, in ascending UID order,
    /// and casts the stored int back to MessageFlags.
    /// </summary>
    public async Task<IReadOnlyList<MessageUidFlags>> ListMessageUidFlagsAsync(Guid mailboxId, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = "SELECT uid, flags FROM messages WHERE mailbox_id = @mbid AND deleted_at_utc IS NULL ORDER BY uid";
                cmd.Parameters.AddWithValue("mbid", mailboxId);

                var list = new List<MessageUidFlags>();
                var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                await using (reader)
                {
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        list.Add(new MessageUidFlags(reader.GetInt64(0), (MessageFlags)reader.GetInt32(1)));
                    }
                }
                return list;
            }
        }
    }

    public async Task<IReadOnlyList<MailMessageMeta>> ListMessagesByUidRangesAsync(
        Guid mailboxId,
        IReadOnlyList<(long From, long To)> uidRanges,
        CancellationToken ct = default)
    {
        var list = new List<MailMessageMeta>();
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            foreach (var chunk in MessageUidRanges.Chunk(uidRanges))
            {
                var cmd = conn.CreateCommand();
                await using (cmd)
                {
                    var sb = new System.Text.StringBuilder();
                    for (var i = 0; i < chunk.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(" OR ");
                        // The mailbox and deleted filters are repeated inside each bracketed
                        // clause, so the OR can never match rows outside this mailbox or rows that
                        // are soft-deleted.
                        sb.Append("(mailbox_id = @mbid AND deleted_at_utc IS NULL AND uid BETWEEN @lo")
                            .Append(i)
                            .Append(" AND @hi")
                            .Append(i)
                            .Append(')');
                        cmd.Parameters.AddWithValue("lo" + i, chunk[i].Item1);
                        cmd.Parameters.AddWithValue("hi" + i, chunk[i].Item2);
                    }

                    cmd.CommandText = $"SELECT * FROM messages WHERE {sb} ORDER BY uid";
                    // A single @mbid parameter serves every clause in the chunk.
                    cmd.Parameters.AddWithValue("mbid", mailboxId);

                    var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    await using (reader)
                    {
                        while (await reader.ReadAsync(ct).ConfigureAwait(false))
                            list.Add(ReadMessage(reader));
                    }
                }
            }

            return list;
        }
    }

    /// <summary>
    /// Covers all of the principal's mailboxes, newest deletion first, and returns at most 500
    /// rows, so older soft-deleted messages are left out.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListSoftDeletedMessagesAsync(Guid principalId, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = "SELECT * FROM messages WHERE principal_id = @pid AND deleted_at_utc IS NOT NULL ORDER BY deleted_at_utc DESC LIMIT 500";
                cmd.Parameters.AddWithValue("pid", principalId);

                var list = new List<MailMessageMeta>();
                var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                await using (reader)
                {
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        list.Add(ReadMessage(reader));
                    }
                }
                return list;
            }
        }
    }

    /// <summary>
    /// Moves the message and keeps both its owner and its soft-delete state as they are.
    /// </summary>
    public Task<MailMessageMeta?> MoveMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default) =>
        MoveMessageToMailboxAsync(messageId, targetMailboxId, reassignOwner: false, clearSoftDelete: false, ct);

    /// <summary>
    /// Same move, but with clearSoftDelete set, so the message leaves the soft-deleted state in the
    /// target mailbox.
    /// </summary>
    public Task<MailMessageMeta?> RestoreSoftDeletedMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default) =>
        MoveMessageToMailboxAsync(messageId, targetMailboxId, reassignOwner: false, clearSoftDelete: true, ct);

    /// <summary>
    /// Same move, but with reassignOwner set, so the message's owner changes as well as its
    /// mailbox.
    /// </summary>
    public Task<MailMessageMeta?> TransferMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken ct = default) =>
        MoveMessageToMailboxAsync(messageId, targetMailboxId, reassignOwner: true, clearSoftDelete: false, ct);

    /// <summary>
    /// Runs in one transaction: it locks the message row, works out the change to the mailbox's
    /// unseen count, bumps the mailbox modseq, and then writes the new flags, keywords and modseq
    /// on the message. An unknown id changes nothing and raises no error. The empty transaction is
    /// still committed.
    /// </summary>
    public async Task UpdateMessageFlagsAsync(Guid messageId, MessageFlags flags, string[] keywords, CancellationToken ct = default)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (conn)
        {
            var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            await using (tx)
            {
                Guid? mbId = null;
                MessageFlags oldFlags = MessageFlags.None;
                var isDeleted = false;

                var sel = conn.CreateCommand();
                await using (sel)
                {
                    sel.Transaction = tx;
                    // FOR UPDATE holds the row lock until the commit. Concurrent flag updates on
                    // the same message therefore run one after another, each reads the flags the
                    // other wrote, and the unseen delta stays correct.
                    sel.CommandText = "SELECT mailbox_id, flags, deleted_at_utc IS NOT NULL FROM messages WHERE id = @id FOR UPDATE";
                    sel.Parameters.AddWithValue("id", messageId);

                    var reader = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    await using (reader)
                    {
                        if (await reader.ReadAsync(ct).ConfigureAwait(false))
                        {
                            mbId = reader.GetGuid(0);
                            oldFlags = (MessageFlags)reader.GetInt32(1);
                            isDeleted = reader.GetBoolean(2);
                        }
                    }
                }

                if (mbId != null)
                {
                    // A soft-deleted message counts as neither unread before nor after, so its
                    // delta is 0. For example, a live message going from no Seen to Seen gives
                    // wasUnread 1, isUnread 0 and delta -1.
                    var wasUnread = !isDeleted && (oldFlags & MessageFlags.Seen) == 0 ? 1 : 0;
                    var isUnread = !isDeleted && (flags & MessageFlags.Seen) == 0 ? 1 : 0;
                    var deltaUnseen = isUnread - wasUnread;

                    // Update mailboxes
                    var bump = conn.CreateCommand();
                    long nextModSeq;
                    await using (bump)
                    {
                        bump.Transaction = tx;
                        // The modseq is bumped even when the flags are unchanged. GREATEST keeps
                        // unseen_count from going below 0 if an earlier count had drifted.
                        bump.CommandText = @"UPDATE mailboxes
SET highest_mod_seq = highest_mod_seq + 1,
    unseen_count = GREATEST(0, unseen_count + @unseenDelta)
WHERE id = @mbid
RETURNING highest_mod_seq;";
                        bump.Parameters.AddWithValue("unseenDelta", deltaUnseen);
                        bump.Parameters.AddWithValue("mbid", mbId.Value);
                        var res = await bump.ExecuteScalarAsync(ct).ConfigureAwait(false);
                        // highest_mod_seq is normally returned as a long. Other numeric types are
                        // converted, and a null result, which happens when no mailbox row matched,
                        // falls back to 1.
                        nextModSeq = res is long l ? l : Convert.ToInt64(res ?? 1L, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // Update messages
                    var updCmd = conn.CreateCommand();
                    await using (updCmd)
                    {
                        updCmd.Transaction = tx;
                        updCmd.CommandText = @"UPDATE messages
SET flags = @flags,
    keywords_json = @kw,
    mod_seq = @mod
WHERE id = @id;";
                        updCmd.Parameters.AddWithValue("flags", (int)flags);
                        // The keyword set is replaced as a whole, not merged, and is serialized to
                        // jsonb in the same way as when appending.
                        var kwParam = new NpgsqlParameter("kw", NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(keywords) };
                        updCmd.Parameters.Add(kwParam);
                        updCmd.Parameters.AddWithValue("mod", nextModSeq);
                        updCmd.Parameters.AddWithValue("id", messageId);
                        await updCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    }
                }

                // The commit also runs when the message was not found, and in that case it ends a
                // transaction that made no changes.
                await tx.CommitAsync(ct).ConfigureAwait(false);
            }
        }
    }

}
