/*
 * Stores blob reference records, an attachment text cache and message metadata in SQL Server. Each
 * method opens its own connection through OpenConnectionAsync and turns rows into objects with the
 * static readers ReadBlob, ReadMailbox and ReadMessage. Blob rows are keyed by SHA-256 hex and
 * reference-counted: an upsert adds one to the count and can only tighten retention settings, and
 * a decrement never goes below zero. Appending a message is one transaction: it takes the next UID
 * and mod-sequence from the mailbox row, adds the size to the principal's usage, links an
 * integrity hash to the previous message and inserts the row. Paged listing hands counting and
 * fetching to MessageListSql through callbacks that share one connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

/// <summary>
/// SQL Server implementation of the mail store.
/// </summary>
public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Columns are looked up by name, so the column order of a SELECT * does not matter here.
    /// parent_id is the only nullable column and is read through GetNullableGuid.
    /// </summary>
    static Mailbox ReadMailbox(SqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        ParentId = GetNullableGuid(r, "parent_id"),
        Name = r.GetString(r.GetOrdinal("name")),
        SpecialUse = (SpecialUseFolder)r.GetInt32(r.GetOrdinal("special_use")),
        IsSubscribed = r.GetBoolean(r.GetOrdinal("is_subscribed")),
        UidValidity = r.GetInt64(r.GetOrdinal("uid_validity")),
        UidNext = r.GetInt64(r.GetOrdinal("uid_next")),
        HighestModSeq = r.GetInt64(r.GetOrdinal("highest_mod_seq")),
        MessageCount = r.GetInt32(r.GetOrdinal("message_count")),
        UnseenCount = r.GetInt32(r.GetOrdinal("unseen_count")),
        TotalBytes = r.GetInt64(r.GetOrdinal("total_bytes")),
        AclJson = r.GetString(r.GetOrdinal("acl_json")),
        MetadataJson = r.GetString(r.GetOrdinal("metadata_json")),
        CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Returns the row as it stands after the merge. On a match, only ref_count and the three
    /// retention fields change. The hash, sizes, compression and backend of the existing row are
    /// kept even if the incoming descriptor differs. The lock mode takes the larger numeric value,
    /// legal hold stays set once any caller sets it, and retention keeps the later date, with NULL
    /// treated as "no date". For example, a stored retention of day 10 and an incoming day 5 keep
    /// day 10.
    /// </summary>
    public async Task<BlobDescriptor> UpsertBlobRefAsync(BlobDescriptor blob, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // HOLDLOCK makes the match check and the insert act as one step under range locking.
        // Without it, two concurrent callers with the same new hash could both take the NOT
        // MATCHED branch.
        cmd.CommandText = """
MERGE dbo.blobs WITH (HOLDLOCK) AS t
USING (SELECT @sha AS sha256_hex) AS s ON t.sha256_hex = s.sha256_hex
WHEN MATCHED THEN UPDATE SET
    ref_count = t.ref_count + 1,
    lock_mode = CASE WHEN @lock > t.lock_mode THEN @lock ELSE t.lock_mode END,
    legal_hold = CASE WHEN t.legal_hold = 1 OR @hold = 1 THEN 1 ELSE 0 END,
    retain_until_utc = CASE
        WHEN t.retain_until_utc IS NULL THEN @ret
        WHEN @ret IS NULL THEN t.retain_until_utc
        WHEN @ret > t.retain_until_utc THEN @ret
        ELSE t.retain_until_utc
    END
WHEN NOT MATCHED THEN INSERT
    (sha256_hex, md5_base64, size_raw_bytes, size_stored_bytes, compression, backend, lock_mode, legal_hold, retain_until_utc, ref_count, created_at_utc)
    VALUES (@sha, @md5, @raw, @stored, @comp, @back, @lock, @hold, @ret, 1, @created)
OUTPUT INSERTED.*;
""";
        cmd.Parameters.AddWithValue("@sha", blob.Sha256Hex);
        cmd.Parameters.AddWithValue("@md5", blob.Md5Base64);
        cmd.Parameters.AddWithValue("@raw", blob.SizeRawBytes);
        cmd.Parameters.AddWithValue("@stored", blob.SizeStoredBytes);
        cmd.Parameters.AddWithValue("@comp", (int)blob.Compression);
        cmd.Parameters.AddWithValue("@back", (int)blob.Backend);
        cmd.Parameters.AddWithValue("@lock", (int)blob.LockMode);
        cmd.Parameters.AddWithValue("@hold", blob.LegalHold);
        cmd.Parameters.Add(CreateDateTimeOffsetParam("@ret", blob.RetainUntilUtc));
        cmd.Parameters.AddWithValue("@created", blob.CreatedAtUtc);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // The MERGE always takes exactly one branch for a single source row, and OUTPUT then emits
        // one row, so this single read lands on it.
        await r.ReadAsync(ct).ConfigureAwait(false);
        return ReadBlob(r);
    }

    public async Task<BlobDescriptor?> GetBlobDescriptorAsync(string sha256Hex, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.blobs WHERE sha256_hex = @sha";
        cmd.Parameters.AddWithValue("@sha", sha256Hex);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
            return null;
        return ReadBlob(r);
    }

    /// <summary>
    /// Returns the new count. If no row has this hash, OUTPUT produces no row and ExecuteScalar
    /// yields null, so the method also returns 0. Callers cannot tell a missing blob from one whose
    /// count reached zero.
    /// </summary>
    public async Task<int> DecrementBlobRefAsync(string sha256Hex, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE dbo.blobs
SET ref_count = CASE WHEN ref_count > 0 THEN ref_count - 1 ELSE 0 END
OUTPUT INSERTED.ref_count
WHERE sha256_hex = @sha;
""";
        cmd.Parameters.AddWithValue("@sha", sha256Hex);
        object? o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return o is int i ? i : 0;
    }

    static BlobDescriptor ReadBlob(SqlDataReader r) => new()
    {
        Sha256Hex = r.GetString(r.GetOrdinal("sha256_hex")),
        Md5Base64 = r.GetString(r.GetOrdinal("md5_base64")),
        SizeRawBytes = r.GetInt64(r.GetOrdinal("size_raw_bytes")),
        SizeStoredBytes = r.GetInt64(r.GetOrdinal("size_stored_bytes")),
        Compression = (BlobCompressionMode)r.GetInt32(r.GetOrdinal("compression")),
        Backend = (BlobBackendType)r.GetInt32(r.GetOrdinal("backend")),
        LockMode = (BlobLockMode)r.GetInt32(r.GetOrdinal("lock_mode")),
        LegalHold = r.GetBoolean(r.GetOrdinal("legal_hold")),
        RetainUntilUtc = GetNullableUtc(r, "retain_until_utc"),
        RefCount = r.GetInt32(r.GetOrdinal("ref_count")),
        CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Returns null both when no cache row exists and when extracted_text is NULL, because
    /// DBNull.Value cast with "as string" gives null.
    /// </summary>
    public async Task<string?> GetCachedAttachmentTextAsync(string attachmentSha256Hex, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT extracted_text FROM dbo.attachment_ocr_cache WHERE attachment_sha256_hex = @sha";
        cmd.Parameters.AddWithValue("@sha", attachmentSha256Hex);
        object? o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return o as string;
    }

    /// <summary>
    /// Replaces the text of an existing entry but keeps its original created_at_utc. New entries
    /// are stamped with the database server's clock, not the caller's.
    /// </summary>
    public async Task SetCachedAttachmentTextAsync(string attachmentSha256Hex, string extractedText, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
MERGE dbo.attachment_ocr_cache WITH (HOLDLOCK) AS t
USING (SELECT @sha AS attachment_sha256_hex) AS s ON t.attachment_sha256_hex = s.attachment_sha256_hex
WHEN MATCHED THEN UPDATE SET extracted_text = @txt
WHEN NOT MATCHED THEN INSERT (attachment_sha256_hex, extracted_text, created_at_utc)
    VALUES (@sha, @txt, SYSDATETIMEOFFSET());
""";
        cmd.Parameters.AddWithValue("@sha", attachmentSha256Hex);
        cmd.Parameters.AddWithValue("@txt", extractedText);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The mailbox UPDATE runs first so that its row lock is held for the whole transaction. This
    /// serialises concurrent appends to the same mailbox, so the UID, the mod-sequence and the
    /// previous chain hash all stay consistent. If any step throws, the transaction is disposed
    /// without a commit and rolls back.
    /// </summary>
    public async Task<MailMessageMeta> AppendMessageAsync(MailMessageMeta msg, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        long uid;
        long modSeq;
        await using (var mbCmd = conn.CreateCommand())
        {
            mbCmd.Transaction = tx;
            // A message counts as unseen unless the Seen flag is already set, so @unseen adds 1 or
            // 0.
            bool unseen = (msg.Flags & MessageFlags.Seen) == 0;
            // OUTPUT DELETED.uid_next returns the value before the increment and
            // INSERTED.highest_mod_seq returns the value after it. For example, uid_next 7 and
            // highest_mod_seq 41 give the message UID 7 and mod-seq 42, and leave the mailbox at 8
            // and 42.
            mbCmd.CommandText = """
UPDATE dbo.mailboxes
SET uid_next = uid_next + 1,
    highest_mod_seq = highest_mod_seq + 1,
    message_count = message_count + 1,
    unseen_count = unseen_count + @unseen,
    total_bytes = total_bytes + @bytes
OUTPUT DELETED.uid_next, INSERTED.highest_mod_seq
WHERE id = @mbid;
""";
            mbCmd.Parameters.AddWithValue("@unseen", unseen ? 1 : 0);
            mbCmd.Parameters.AddWithValue("@bytes", msg.SizeBytes);
            mbCmd.Parameters.AddWithValue("@mbid", msg.MailboxId);
            // The reader is scoped to this block so it is closed before the next command runs on
            // the same connection. Without MARS, an open reader would make the next command fail.
            await using var r = await mbCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await r.ReadAsync(ct).ConfigureAwait(false))
                throw new InvalidOperationException($"Mailbox {msg.MailboxId} does not exist.");
            uid = r.GetInt64(0);
            modSeq = r.GetInt64(1);
        }

        await using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            // No row count is checked here, so an unknown principal id leaves usage unchanged
            // without raising an error.
            upd.CommandText = "UPDATE dbo.principals SET used_bytes = used_bytes + @bytes WHERE id = @pid";
            upd.Parameters.AddWithValue("@bytes", msg.SizeBytes);
            upd.Parameters.AddWithValue("@pid", msg.PrincipalId);
            await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The previous hash is looked up only when the caller did not supply one. The query has no
        // deleted_at_utc filter, so a soft-deleted latest message still anchors the chain.
        // prevChain stays null for the first message in a mailbox or when the latest row stored
        // NULL.
        string? prevChain = null;
        if (string.IsNullOrWhiteSpace(msg.IntegrityChainHashHex))
        {
            await using var prev = conn.CreateCommand();
            prev.Transaction = tx;
            prev.CommandText = """
SELECT TOP (1) integrity_chain_hash_hex FROM dbo.messages
WHERE mailbox_id = @mbid ORDER BY uid DESC
""";
            prev.Parameters.AddWithValue("@mbid", msg.MailboxId);
            object? o = await prev.ExecuteScalarAsync(ct).ConfigureAwait(false);
            prevChain = o as string;
        }

        // The hash covers the previous link, the mailbox, the newly allocated UID, the blob hash,
        // the size and the internal date, so it can only be computed after the UID is known. A
        // hash the caller supplies is stored exactly as given.
        string chain = string.IsNullOrWhiteSpace(msg.IntegrityChainHashHex)
            ? MessageIntegrityChainHasher.Compute(prevChain, msg.MailboxId, uid, msg.BlobSha256Hex, msg.SizeBytes, msg.InternalDateUtc)
            : msg.IntegrityChainHashHex!;

        // The returned copy carries the assigned UID, mod-sequence and chain hash; the caller's
        // original object is left unchanged.
        var stored = msg with { Uid = uid, ModSeq = modSeq, IntegrityChainHashHex = chain };

        await using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = """
INSERT INTO dbo.messages (id, principal_id, mailbox_id, uid, mod_seq, blob_sha256_hex, size_bytes, internal_date_utc, flags, keywords_json, from_address, to_addresses, cc_addresses, subject, message_id_header, has_attachments, ocr_status, spam_score, retain_until_utc, integrity_chain_hash_hex, deleted_at_utc, created_at_utc)
VALUES (@id, @pid, @mbid, @uid, @mod, @blob, @size, @idate, @flags, @kw, @from, @to, @cc, @subj, @msgid, @att, @ocr, @spam, @ret, @chain, @del, @created);
""";
            ins.Parameters.AddWithValue("@id", stored.Id);
            ins.Parameters.AddWithValue("@pid", stored.PrincipalId);
            ins.Parameters.AddWithValue("@mbid", stored.MailboxId);
            ins.Parameters.AddWithValue("@uid", stored.Uid);
            ins.Parameters.AddWithValue("@mod", stored.ModSeq);
            ins.Parameters.AddWithValue("@blob", stored.BlobSha256Hex);
            ins.Parameters.AddWithValue("@size", stored.SizeBytes);
            // The internal date is converted to UTC before storage, whatever offset the caller
            // used.
            ins.Parameters.AddWithValue("@idate", stored.InternalDateUtc.ToUniversalTime());
            ins.Parameters.AddWithValue("@flags", (int)stored.Flags);
            // Keywords are stored as a JSON text column and must be deserialised when read back.
            ins.Parameters.AddWithValue("@kw", JsonSerializer.Serialize(stored.Keywords));
            ins.Parameters.AddWithValue("@from", stored.FromAddress);
            ins.Parameters.AddWithValue("@to", stored.ToAddresses);
            ins.Parameters.AddWithValue("@cc", stored.CcAddresses);
            ins.Parameters.AddWithValue("@subj", stored.Subject);
            ins.Parameters.AddWithValue("@msgid", stored.MessageIdHeader);
            ins.Parameters.AddWithValue("@att", stored.HasAttachments);
            ins.Parameters.AddWithValue("@ocr", (int)stored.OcrStatus);
            ins.Parameters.AddWithValue("@spam", stored.SpamScore);
            ins.Parameters.Add(CreateDateTimeOffsetParam("@ret", stored.RetainUntilUtc));
            ins.Parameters.AddWithValue("@chain", DbNull(stored.IntegrityChainHashHex));
            ins.Parameters.Add(CreateDateTimeOffsetParam("@del", stored.DeletedAtUtc));
            ins.Parameters.AddWithValue("@created", stored.CreatedAtUtc);
            await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Until this commit, other transactions cannot see the mailbox counters, the usage
        // increase or the new row.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return stored;
    }

    public async Task<MailMessageMeta?> GetMessageByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.messages WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
            return null;
        return ReadMessage(r);
    }

    /// <summary>
    /// Ordering by UID gives ascending UID order. Soft-deleted rows are left out unless
    /// includeSoftDeleted is true.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageMeta>> ListMessagesInMailboxAsync(Guid mailboxId, bool includeSoftDeleted = false, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = includeSoftDeleted
            ? "SELECT * FROM dbo.messages WHERE mailbox_id = @mbid ORDER BY uid"
            : "SELECT * FROM dbo.messages WHERE mailbox_id = @mbid AND deleted_at_utc IS NULL ORDER BY uid";
        cmd.Parameters.AddWithValue("@mbid", mailboxId);
        var list = new List<MailMessageMeta>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadMessage(r));
        return list;
    }

    /// <summary>
    /// Both callbacks use the single connection opened here, and the finally block disposes it
    /// after LoadPageAsync finishes, whether it succeeds or throws. The extra argument is SQL text
    /// that LoadPageAsync appends to the WHERE clause.
    /// </summary>
    public async Task<MessageListPage> ListMessagesPageAsync(
        Guid mailboxId,
        MessageListQuery query,
        CancellationToken ct = default)
    {
        var q = query.Normalized();
        // The WHERE fragment refers to LIKE parameters by name, and those parameters are returned
        // in likes so each command can bind them.
        var (whereFragment, likes) = MessageListSql.Where(q, MessageListSqlDialect.SqlServer, "@");
        // Soft-deleted messages are always excluded from pages, whatever the query asks for.
        var baseWhere = "mailbox_id = @mbid AND deleted_at_utc IS NULL" + whereFragment;
        var order = MessageListSql.OrderBy(q, MessageListSqlDialect.SqlServer);

        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            return await MessageListSql.LoadPageAsync(
                q,
                MessageListSqlDialect.SqlServer,
                async extra =>
                {
                    // Each callback builds a fresh command and re-adds @mbid and the LIKE values,
                    // because a parameter object cannot belong to two commands.
                    await using var countCmd = conn.CreateCommand();
                    countCmd.CommandText =
                        "SELECT COUNT(*) FROM dbo.messages WHERE " + baseWhere + extra;
                    countCmd.Parameters.AddWithValue("@mbid", mailboxId);
                    foreach (var (p, v) in likes)
                        countCmd.Parameters.AddWithValue(p, v);
                    var countObj = await countCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // Convert.ToInt32 with the invariant culture turns the COUNT(*) scalar into
                    // the int total that the page needs.
                    return Convert.ToInt32(countObj, System.Globalization.CultureInfo.InvariantCulture);
                },
                async (extra, offset, limit) =>
                {
                    var list = new List<MailMessageMeta>();
                    await using var cmd = conn.CreateCommand();
                    // SQL Server accepts OFFSET/FETCH only after an ORDER BY, so the order clause
                    // from MessageListSql is required here. The page is only stable if that
                    // ordering is deterministic.
                    cmd.CommandText =
                        $"""
SELECT {MessageListSql.Columns}
FROM dbo.messages
WHERE {baseWhere}{extra}
ORDER BY {order}
OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY
""";
                    cmd.Parameters.AddWithValue("@mbid", mailboxId);
                    foreach (var (p, v) in likes)
                        cmd.Parameters.AddWithValue(p, v);
                    cmd.Parameters.AddWithValue("@limit", limit);
                    cmd.Parameters.AddWithValue("@offset", offset);
                    await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await r.ReadAsync(ct).ConfigureAwait(false))
                        list.Add(ReadMessage(r));
                    return list;
                }).ConfigureAwait(false);
        }
        finally
        {
            await conn.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads only UID and flags, by ordinal 0 and 1 to match the SELECT list, in ascending UID
    /// order, and skips soft-deleted messages.
    /// </summary>
    public async Task<IReadOnlyList<MessageUidFlags>> ListMessageUidFlagsAsync(Guid mailboxId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT uid, flags FROM dbo.messages WHERE mailbox_id = @mbid AND deleted_at_utc IS NULL ORDER BY uid";
        cmd.Parameters.AddWithValue("@mbid", mailboxId);
        var list = new List<MessageUidFlags>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new MessageUidFlags(r.GetInt64(0), (MessageFlags)r.GetInt32(1)));
        return list;
    }
}
