/*
 * Moves one stored message into a target mailbox within a single SQLite transaction, held under
 * the store's write lock. It reads the message's current mailbox and takes the next UID and
 * modification sequence from the target mailbox. It then rewrites the message row, bumps the old
 * mailbox's modification sequence, and can move the message's byte usage to the target mailbox's
 * owner. Last, it refreshes counters for the affected mailboxes and re-reads the row as the
 * result. A null result means the message or the target mailbox does not exist, and the
 * uncommitted transaction is rolled back when disposed.
 */
using Microsoft.Data.Sqlite;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// With clearSoftDelete the move also clears deleted_at_utc. With reassignOwner the message
    /// takes the target mailbox's principal, and used_bytes follows it.
    /// </summary>
    public async Task<MailMessageMeta?> AssignImportedMessageToMailboxAsync(
        Guid messageId,
        Guid targetMailboxId,
        bool clearSoftDelete = false,
        bool reassignOwner = false,
        CancellationToken ct = default)
    {
        // The lock is held for the whole transaction and released in the finally block, so early
        // returns and exceptions never leave it taken.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            Guid oldMailboxId;
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                cmd.CommandText = "SELECT mailbox_id FROM messages WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", messageId.ToString());
                var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // A missing row yields a null scalar, which fails the pattern and returns null
                // before anything is written.
                if (scalar is not string raw)
                {
                    return null;
                }

                // Guid.Parse throws if the stored text is not a GUID; the exception propagates
                // after the lock is released.
                oldMailboxId = Guid.Parse(raw);
            }

            long newUid, newMod;
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                // SQLite's UPDATE...RETURNING gives read-then-increment in a single statement;
                // doing it in one statement removes the TOCTOU window between "read" and "update" that a
                // separate read-then-UPDATE pattern would have under concurrent writers.
                cmd.CommandText =
                    """
                    UPDATE mailboxes
                    SET uid_next = uid_next + 1,
                        highest_mod_seq = highest_mod_seq + 1
                    WHERE id = $tmb
                    RETURNING uid_next - 1, highest_mod_seq;
                    """;
                cmd.Parameters.AddWithValue("$tmb", targetMailboxId.ToString());
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // No row back means no mailbox has that id, so the method returns before the
                // message row is touched.
                if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    return null;
                }

                // RETURNING sees post-update values: if uid_next was 7 and highest_mod_seq 40, the
                // message gets UID 7 and mod_seq 41, leaving the mailbox at 8 and 41.
                newUid = reader.GetInt64(0);
                newMod = reader.GetInt64(1);
            }

            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                // Both variants set the same three columns; only the soft-delete variant also
                // nulls deleted_at_utc.
                cmd.CommandText = clearSoftDelete
                    ? "UPDATE messages SET mailbox_id = $tmb, uid = $uid, mod_seq = $mod, deleted_at_utc = NULL WHERE id = $id"
                    : "UPDATE messages SET mailbox_id = $tmb, uid = $uid, mod_seq = $mod WHERE id = $id";
                cmd.Parameters.AddWithValue("$tmb", targetMailboxId.ToString());
                cmd.Parameters.AddWithValue("$uid", newUid);
                cmd.Parameters.AddWithValue("$mod", newMod);
                cmd.Parameters.AddWithValue("$id", messageId.ToString());
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                // The source mailbox gets its own modification-sequence bump; the id <> $tmb guard
                // skips it for a same-mailbox move, whose row was already bumped above.
                cmd.CommandText =
                    "UPDATE mailboxes SET highest_mod_seq = highest_mod_seq + 1 WHERE id = $old AND id <> $tmb";
                cmd.Parameters.AddWithValue("$old", oldMailboxId.ToString());
                cmd.Parameters.AddWithValue("$tmb", targetMailboxId.ToString());
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            if (reassignOwner)
            {
                // Keep per-principal used_bytes in step with the move: the counter
                // on the old owner drops by the message's recorded size and the
                // new owner picks it up.
                // Skips the bookkeeping when source and target are the same user
                // (the UPDATEs would both fire on the same row).
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = (SqliteTransaction)transaction;
                // Statement order matters: both used_bytes updates look up the message's current
                // principal_id, so the final statement that overwrites it must run last. MAX(0,
                // ...) keeps the old owner's counter from going negative.
                cmd.CommandText =
                    """
                    UPDATE principals SET used_bytes = MAX(0, used_bytes - (SELECT size_bytes FROM messages WHERE id = $id))
                    WHERE id = (SELECT principal_id FROM messages WHERE id = $id)
                      AND id <> (SELECT principal_id FROM mailboxes WHERE id = $tmb);
                    UPDATE principals SET used_bytes = used_bytes + (SELECT size_bytes FROM messages WHERE id = $id)
                    WHERE id = (SELECT principal_id FROM mailboxes WHERE id = $tmb)
                      AND id <> (SELECT principal_id FROM messages WHERE id = $id);
                    UPDATE messages SET principal_id = (SELECT principal_id FROM mailboxes WHERE id = $tmb) WHERE id = $id;
                    """;
                cmd.Parameters.AddWithValue("$id", messageId.ToString());
                cmd.Parameters.AddWithValue("$tmb", targetMailboxId.ToString());
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The target mailbox is refreshed only when it differs, so a same-mailbox move is
            // counted once.
            await RefreshMailboxCountersSqliteAsync(connection, (SqliteTransaction)transaction, oldMailboxId, ct)
                .ConfigureAwait(false);
            if (oldMailboxId != targetMailboxId)
            {
                await RefreshMailboxCountersSqliteAsync(connection, (SqliteTransaction)transaction, targetMailboxId, ct)
                    .ConfigureAwait(false);
            }

            MailMessageMeta? result = null;
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                // Reading inside the same transaction returns the new mailbox, UID and mod_seq
                // before anything is committed.
                cmd.CommandText = "SELECT * FROM messages WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", messageId.ToString());
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    result = ReadMessage(reader);
                }
            }

            // Commit happens only after every step, so readers see either the whole move or none
            // of it.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
