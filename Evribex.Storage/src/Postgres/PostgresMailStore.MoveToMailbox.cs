/*
 * Moves one stored message into another mailbox inside a single PostgreSQL transaction. The
 * message row is locked first, then the target mailbox reserves a fresh UID and mod-sequence, and
 * the message row is rewritten with them. The source mailbox's mod-sequence is then bumped, quota
 * usage is optionally shifted between owners, and the counters of both mailboxes are refreshed.
 * The updated row is read back before commit. A null return means the message or the target
 * mailbox was not found, and the uncommitted transaction is rolled back when it is disposed.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;
using NpgsqlTypes;
using Microsoft.Extensions.Options;

namespace Evribex.Storage.Postgres;

/// <summary>
/// PostgreSQL <see cref="IMailStore"/>.
/// </summary>
public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    public async Task<MailMessageMeta?> MoveMessageToMailboxAsync(
        Guid messageId, Guid targetMailboxId, bool reassignOwner, bool clearSoftDelete, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Serialise with other modifications to the same message.
        Guid sourceMailboxId;
        await using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT mailbox_id FROM messages WHERE id = @id FOR UPDATE";
            lockCommand.Parameters.AddWithValue("id", messageId);
            var locked = await lockCommand.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // ExecuteScalar yields null when no row matches, so a missing message ends the method
            // here. The FOR UPDATE lock lasts until commit or rollback, so concurrent moves of the
            // same message wait at this point.
            if (locked is not Guid lockedMailboxId)
            {
                return null;
            }
            sourceMailboxId = lockedMailboxId;
        }

        long toUid;
        long toModSeq;
        await using (var reserve = connection.CreateCommand())
        {
            reserve.Transaction = transaction;
            // RETURNING sees the incremented values, so uid_next - 1 is the reserved UID. For
            // example, if uid_next is 42, the message gets UID 42 and uid_next becomes 43. The new
            // highest_mod_seq becomes the message's mod_seq.
            reserve.CommandText = """
UPDATE mailboxes
SET uid_next = uid_next + 1,
    highest_mod_seq = highest_mod_seq + 1
WHERE id = @tmb
RETURNING uid_next - 1, highest_mod_seq;
""";
            reserve.Parameters.AddWithValue("tmb", targetMailboxId);
            await using var reader = await reserve.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // No returned row means the target mailbox does not exist.
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                return null;
            }
            toUid = reader.GetInt64(0);
            toModSeq = reader.GetInt64(1);
        }

        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = clearSoftDelete
                ? "UPDATE messages SET mailbox_id = @tmb, uid = @uid, mod_seq = @mod, deleted_at_utc = NULL WHERE id = @id"
                : "UPDATE messages SET mailbox_id = @tmb, uid = @uid, mod_seq = @mod WHERE id = @id";
            update.Parameters.AddWithValue("tmb", targetMailboxId);
            update.Parameters.AddWithValue("uid", toUid);
            update.Parameters.AddWithValue("mod", toModSeq);
            update.Parameters.AddWithValue("id", messageId);
            await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using (var bumpOld = connection.CreateCommand())
        {
            bumpOld.Transaction = transaction;
            // The id <> @tmb condition skips the bump for a move within the same mailbox, because
            // the reserve step already raised that mailbox's mod-sequence.
            bumpOld.CommandText = "UPDATE mailboxes SET highest_mod_seq = highest_mod_seq + 1 WHERE id = @old AND id <> @tmb";
            bumpOld.Parameters.AddWithValue("old", sourceMailboxId);
            bumpOld.Parameters.AddWithValue("tmb", targetMailboxId);
            await bumpOld.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        if (reassignOwner)
        {
            await using var owner = connection.CreateCommand();
            owner.Transaction = transaction;
            // All the CTEs see the same snapshot, so m still reads the old principal while the
            // final UPDATE replaces it. When the owners differ, size_bytes moves from the old
            // principal's used_bytes to the new one's, with the old value floored at zero. For
            // example, moving 500 bytes drops 1200 to 700.
            owner.CommandText = """
WITH m AS (SELECT principal_id AS old_pid, size_bytes FROM messages WHERE id = @id),
     t AS (SELECT principal_id AS new_pid FROM mailboxes WHERE id = @tmb),
     dec AS (UPDATE principals p SET used_bytes = GREATEST(0, p.used_bytes - m.size_bytes) FROM m, t WHERE p.id = m.old_pid AND m.old_pid <> t.new_pid RETURNING p.id),
     inc AS (UPDATE principals p SET used_bytes = p.used_bytes + m.size_bytes FROM m, t WHERE p.id = t.new_pid AND m.old_pid <> t.new_pid RETURNING p.id)
UPDATE messages SET principal_id = t.new_pid FROM t WHERE messages.id = @id;
""";
            owner.Parameters.AddWithValue("id", messageId);
            owner.Parameters.AddWithValue("tmb", targetMailboxId);
            await owner.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Both mailboxes are refreshed, but only once when source and target are the same.
        await RefreshMailboxCountersPostgresAsync(connection, transaction, sourceMailboxId, ct).ConfigureAwait(false);
        if (sourceMailboxId != targetMailboxId)
        {
            await RefreshMailboxCountersPostgresAsync(connection, transaction, targetMailboxId, ct).ConfigureAwait(false);
        }

        MailMessageMeta? moved = null;
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // The row is re-read inside the transaction so the caller gets its new mailbox, UID,
            // mod_seq and owner.
            select.CommandText = "SELECT * FROM messages WHERE id = @id";
            select.Parameters.AddWithValue("id", messageId);
            await using var reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                moved = ReadMessage(reader);
            }
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return moved;
    }
}
