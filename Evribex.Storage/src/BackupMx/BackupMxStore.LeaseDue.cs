/*
 * Claims due backup-MX queue rows for one domain and returns them updated. Each claimed row is
 * marked processing, gets next_attempt_at_utc set to the lease deadline, and has attempts raised
 * by one. Rows qualify when they are queued, deferred or already processing and
 * next_attempt_at_utc is at or before now, so a processing row whose lease has passed can be
 * claimed again. PostgreSQL and SQL Server pick and update the rows in one statement that skips
 * locked rows, so concurrent callers get disjoint rows. The other path selects ids first, then
 * updates and re-reads them in batches, and every path runs in one transaction with an in-memory
 * sort after commit.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using Microsoft.Data.SqlClient;
using Npgsql;
using NpgsqlTypes;
using Evribex.Core.Domain;

namespace Evribex.Storage.BackupMx;

public sealed partial class BackupMxStore : IBackupMxStore
{
    public async ValueTask<IReadOnlyList<BackupMxQueueItem>> LeaseDueAsync(
        Guid domainId, DateTimeOffset now, DateTimeOffset leaseUntil, int limit, CancellationToken ct)
    {
        return await WriteAsync(async conn =>
        {
            // Disposing the transaction without reaching the commit below rolls it back, so an
            // exception or cancellation part-way through leaves no row leased.
            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Capacity is capped at 32 so a large limit does not preallocate a big list before any
            // rows are known.
            var result = new List<BackupMxQueueItem>(Math.Min(limit, 32));

            if (_dialect == StorageProviderType.PostgreSql)
            {
                // FOR UPDATE keeps the chosen rows locked until commit, and SKIP LOCKED lets
                // concurrent leasers pass over rows another transaction holds instead of waiting
                // for them.
                var sql = $"""
WITH due AS (
    SELECT queue_id
    FROM {QueueTable}
    WHERE domain_id = @dom
      AND status IN (@sQueued, @sDeferred, @sProc)
      AND next_attempt_at_utc <= @now
    ORDER BY is_vip DESC, created_at_utc ASC, queue_id ASC
    FOR UPDATE SKIP LOCKED
    LIMIT @lim
)
UPDATE {QueueTable} AS q
SET status = @sProc,
    next_attempt_at_utc = @lease,
    attempts = q.attempts + 1
FROM due
WHERE q.queue_id = due.queue_id
RETURNING {PostgresReturningQueueCols};
""";
                await using var cmd = Cmd(conn, tx, sql,
                    [("@dom", PG(domainId)), ("@sQueued", PS("queued")),
                     ("@sDeferred", PS("deferred")), ("@sProc", PS("processing")),
                     ("@now", PT(now)), ("@lease", PT(leaseUntil)), ("@lim", PI(limit))]);
                await using (var rdr = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync(ct).ConfigureAwait(false))
                        result.Add(MapQueueItem(rdr));
                }
            }
            else if (_dialect == StorageProviderType.SqlServer)
            {
                // UPDLOCK with READPAST and ROWLOCK mirrors the PostgreSQL path: chosen rows stay
                // update-locked until commit and rows locked elsewhere are skipped. The INDEX hint
                // names ix_bmx_queue_due, so renaming that index breaks this statement.
                var sql = $"""
;WITH due AS (
    SELECT TOP (@lim) queue_id
    FROM dbo.{QueueTable} WITH (INDEX(ix_bmx_queue_due), UPDLOCK, READPAST, ROWLOCK)
    WHERE domain_id = @dom
      AND status IN (@sQueued, @sDeferred, @sProc)
      AND next_attempt_at_utc <= @now
    ORDER BY is_vip DESC, created_at_utc ASC, queue_id ASC
)
UPDATE q
SET q.status = @sProc,
    q.next_attempt_at_utc = @lease,
    q.attempts = q.attempts + 1
OUTPUT {SqlServerOutputQueueCols}
FROM dbo.{QueueTable} AS q
INNER JOIN due ON q.queue_id = due.queue_id;
""";
                await using var cmd = Cmd(conn, tx, sql,
                    [("@dom", PG(domainId)), ("@sQueued", PS("queued")),
                     ("@sDeferred", PS("deferred")), ("@sProc", PS("processing")),
                     ("@now", PT(now)), ("@lease", PT(leaseUntil)), ("@lim", PI(limit))]);
                await using (var rdr = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync(ct).ConfigureAwait(false))
                        result.Add(MapQueueItem(rdr));
                }
            }
            else
            {
                // SQLite two-phase lease
                const string selectSql = """
SELECT queue_id
FROM backup_mx_queue
WHERE domain_id = @dom
  AND status IN (@sQueued, @sDeferred, @sProc)
  AND next_attempt_at_utc <= @now
ORDER BY is_vip DESC, created_at_utc ASC, queue_id ASC
LIMIT @lim
""";
                var ids = new List<Guid>(Math.Min(limit, 32));
                await using (var selCmd = Cmd(conn, tx, selectSql,
                    [("@dom", PG(domainId)), ("@sQueued", PS("queued")),
                     ("@sDeferred", PS("deferred")), ("@sProc", PS("processing")),
                     ("@now", PT(now)), ("@lim", PI(limit))]))
                await using (var rdr = await selCmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync(ct).ConfigureAwait(false))
                        ids.Add(ReadGuid(rdr[0]));
                }

                // Ids are updated in batches of at most 100; for example, 250 ids give batches of
                // 100, 100 and 50, each reusing the names @id0 upward because every batch builds
                // new commands.
                for (var offset = 0; offset < ids.Count; offset += 100)
                {
                    var take = Math.Min(100, ids.Count - offset);
                    var parms = new List<(string, ParamSpec)>(take + 2)
                    {
                        ("@sProc", PS("processing")),
                        ("@lease", PT(leaseUntil))
                    };
                    var names = new string[take];
                    for (var i = 0; i < take; i++)
                    {
                        var n = "@id" + i;
                        names[i] = n;
                        parms.Add((n, PG(ids[offset + i])));
                    }
                    var inList = string.Join(", ", names);
                    await using (var updCmd = Cmd(conn, tx, $"""
UPDATE {QueueTable}
SET status = @sProc,
    next_attempt_at_utc = @lease,
    attempts = attempts + 1
WHERE queue_id IN ({inList})
""", parms))
                        await updCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                    // Reading the rows back after the update returns their new status, lease time
                    // and attempt count, matching what RETURNING and OUTPUT give on the other
                    // paths.
                    await using (var selCmd2 = Cmd(conn, tx,
                        $"SELECT {QueueCols} FROM {QueueTable} WHERE queue_id IN ({inList})", parms))
                    await using (var rdr = await selCmd2.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync(ct).ConfigureAwait(false))
                            result.Add(MapQueueItem(rdr));
                    }
                }
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
            // Neither RETURNING, OUTPUT nor an IN-list select guarantees row order, so the query's
            // ordering is applied again here.
            if (result.Count > 1)
            {
                result.Sort((a, b) =>
                {
                    // The arguments are swapped so that true sorts first: a VIP item goes ahead of
                    // a non-VIP one, then older CreatedAtUtc comes first, and QueueId breaks ties.
                    var c = b.IsVip.CompareTo(a.IsVip);
                    if (c != 0) return c;
                    c = a.CreatedAtUtc.CompareTo(b.CreatedAtUtc);
                    return c != 0 ? c : a.QueueId.CompareTo(b.QueueId);
                });
            }
            return result;
        }, ct).ConfigureAwait(false);
    }
}
