/*
 * Moves one stored message into another mailbox inside a single SQL Server transaction, giving it
 * a new UID and mod-sequence taken from the target mailbox's counters. The steps run in this
 * order: lock the message row and read its current mailbox, advance the target's counters, rewrite
 * the message row, advance the old mailbox's mod-sequence, optionally move quota usage between
 * owners, refresh counters, reread the row and commit. Returns null when the message or target
 * mailbox does not exist, and the uncommitted transaction is then rolled back on disposal.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    public async Task<MailMessageMeta?>
        MoveMessageAsync(
            Guid messageId,
            Guid targetMailboxId,
            bool clearSoftDelete,
            bool reassignOwner,
            CancellationToken ct)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx   = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        Guid oldMailboxId;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The update lock holds the message row until commit, so two concurrent moves of the
            // same message run one after the other; a missing row yields no Guid and the method
            // returns null.
            cmd.CommandText = "SELECT mailbox_id FROM dbo.messages WITH (UPDLOCK, ROWLOCK) WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", messageId);
            object? m = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (m is not Guid g) return null;
            oldMailboxId = g;
        }

        long newUid;
        long newMod;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // DELETED.uid_next is the value before the increment and INSERTED.highest_mod_seq the
            // value after it; with uid_next 10 and highest_mod_seq 57, the message gets uid 10 and
            // mod_seq 58, and the mailbox is left at 11 and 58.
            cmd.CommandText = """
                UPDATE dbo.mailboxes
                SET uid_next = uid_next + 1,
                    highest_mod_seq = highest_mod_seq + 1
                OUTPUT DELETED.uid_next, INSERTED.highest_mod_seq
                WHERE id = @tmb;
                """;
            cmd.Parameters.AddWithValue("@tmb", targetMailboxId);
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // No row means the target mailbox does not exist; returning here discards the
            // transaction, so nothing has been changed.
            if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
            newUid = reader.GetInt64(0);
            newMod = reader.GetInt64(1);
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // When clearSoftDelete is true, the move also undeletes the message by nulling
            // deleted_at_utc.
            cmd.CommandText = clearSoftDelete
                ? "UPDATE dbo.messages SET mailbox_id = @tmb, uid = @uid, mod_seq = @mod, deleted_at_utc = NULL WHERE id = @id"
                : "UPDATE dbo.messages SET mailbox_id = @tmb, uid = @uid, mod_seq = @mod WHERE id = @id";
            cmd.Parameters.AddWithValue("@tmb", targetMailboxId);
            cmd.Parameters.AddWithValue("@uid", newUid);
            cmd.Parameters.AddWithValue("@mod", newMod);
            cmd.Parameters.AddWithValue("@id",  messageId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Advance highest_mod_seq on the old mailbox too, so its clients detect the
        // removal via CONDSTORE (RFC 4551).
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The id <> @tmb condition makes this a no-op for a move within the same mailbox,
            // whose mod-sequence was already advanced above.
            cmd.CommandText = "UPDATE dbo.mailboxes SET highest_mod_seq = highest_mod_seq + 1 WHERE id = @old AND id <> @tmb";
            cmd.Parameters.AddWithValue("@old", oldMailboxId);
            cmd.Parameters.AddWithValue("@tmb", targetMailboxId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        if (reassignOwner)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Quota moves only when both principals are known and differ, and the subtraction
            // clamps at zero: used_bytes 100 minus a 300-byte message gives 0, not -200.
            cmd.CommandText = """
                DECLARE @old UNIQUEIDENTIFIER, @new UNIQUEIDENTIFIER, @size BIGINT;
                SELECT @old = principal_id, @size = size_bytes FROM dbo.messages WHERE id = @id;
                SELECT @new = principal_id FROM dbo.mailboxes WHERE id = @tmb;
                IF @old IS NOT NULL AND @new IS NOT NULL AND @old <> @new
                BEGIN
                    UPDATE dbo.principals SET used_bytes = CASE WHEN used_bytes > @size THEN used_bytes - @size ELSE 0 END WHERE id = @old;
                    UPDATE dbo.principals SET used_bytes = used_bytes + @size WHERE id = @new;
                    UPDATE dbo.messages SET principal_id = @new WHERE id = @id;
                END
                """;
            cmd.Parameters.AddWithValue("@id",  messageId);
            cmd.Parameters.AddWithValue("@tmb", targetMailboxId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Source mailbox counters lost a row; target mailbox gained one.
        await RefreshMailboxCountersSqlServerAsync(conn, tx, oldMailboxId, ct).ConfigureAwait(false);
        // Skips a second refresh when source and target are the same mailbox.
        if (oldMailboxId != targetMailboxId)
            await RefreshMailboxCountersSqlServerAsync(conn, tx, targetMailboxId, ct).ConfigureAwait(false);

        MailMessageMeta? moved;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Reread inside the transaction so the returned metadata shows the new mailbox, uid,
            // mod_seq and any new owner.
            cmd.CommandText = "SELECT * FROM dbo.messages WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", messageId);
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            moved = await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadMessage(reader) : null;
        }

        // Commit happens only after every step succeeded; an exception before this point leaves
        // the data unchanged.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return moved;
    }
}
