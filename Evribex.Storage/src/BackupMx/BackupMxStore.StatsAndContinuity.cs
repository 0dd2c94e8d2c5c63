/*
 * Reads and updates backup MX operational state for a domain: a point-in-time queue rollup,
 * additive hourly counters, the continuity emergency flag, a message-id dedup registry and a
 * continuity outbox. The outbox runs as a lease cycle. Rows are enqueued as pending. They are then
 * claimed in batches that mark them processing, add one to attempts and push next_attempt_at_utc
 * to a lease deadline. CompleteOrRetryContinuityOutboxAsync then finishes or reschedules them, and
 * ReleaseContinuityOutboxNowAsync makes pending and failed rows due at once. Where SQL syntax
 * differs, _dialect picks the statement text; writes go through WriteAsync or ExecAsync, and the
 * queue rollup reads on a connection from OpenReadAsync.
 */
using System.Data.Common;
using Evribex.Core.Domain;

namespace Evribex.Storage.BackupMx;

public sealed partial class BackupMxStore : IBackupMxStore
{
    // ─── Queue status machine ─────────────────────────────────────────────────

    /// <summary>
    /// Rolls up the queue state for one domain relative to <paramref name="nowUtc"/>.
    /// Returns open counts (total, VIP, deferred), 24h delivered/rejected trends, total pending bytes,
    /// and the age in seconds of the oldest non-terminal (queued/deferred/processing) item.
    /// </summary>
    public async Task<BackupMxQueueSummary> GetQueueSummaryAsync(Guid domainId, DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        // Converting to UTC keeps the 24-hour window and the age arithmetic in the same frame as
        // the *_utc columns they are compared against.
        var now        = nowUtc.ToUniversalTime();
        // Delivered and rejected items count toward the trend only if completed_at_utc is on or
        // after this instant; for example, a now of 14:00 gives a cutoff of 14:00 the previous
        // day.
        var since24h   = now.AddHours(-24);

        // These defaults remain if a reader yields no row, but an aggregate query without GROUP BY
        // always returns one row, so in practice the values come from the database.
        var pending         = 0;
        var vipPending      = 0;
        var deferred        = 0;
        var delivered24h    = 0;
        var rejected24h     = 0;
        var pendingBytes    = 0L;
        DateTimeOffset? oldestCreated = null;

        // Both rollup queries run as separate statements on this one read connection, not inside a
        // transaction.
        await using var c = await OpenReadAsync(ct).ConfigureAwait(false);
#pragma warning disable CA2100 // SQL strings are built from pre-validated internal constants.
        // 1) Aggregate counts by status category (queued/deferred/processing) in one pass.
        await using (var cmd = Cmd(c, null,
            "SELECT\n" +
            "    COUNT(*),\n" +
            "    COALESCE(SUM(CASE WHEN is_vip = 1 THEN 1 ELSE 0 END), 0),\n" +
            "    COALESCE(SUM(CASE WHEN status = @sDeferred THEN 1 ELSE 0 END), 0),\n" +
            "    COALESCE(SUM(size_bytes), 0),\n" +
            "    MIN(created_at_utc)\n" +
            "FROM " + T(QueueTable) + "\n" +
            "WHERE domain_id = @dom\n" +
            "  AND status IN (@sQueued, @sDeferred, @sProc)",
            [
                ("@dom",       PG(domainId)),
                ("@sQueued",   PS("queued")),
                ("@sDeferred", PS("deferred")),
                ("@sProc",     PS("processing"))
            ]))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // When no open items match, the single aggregate row holds 0 for each COALESCE sum and
            // NULL for MIN, so oldestCreated stays null.
            if (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Column positions follow the SELECT list: count, VIP sum, deferred sum, byte sum,
                // earliest creation time.
                pending        = ReadInt(r[0]);
                vipPending     = ReadInt(r[1]);
                deferred       = ReadInt(r[2]);
                pendingBytes   = ReadLong(r[3]);
                oldestCreated  = ReadTimeN(r[4]);
            }
        }

        // 2) Count delivered/rejected terminal items in the last 24 hours.
        await using (var cmd = Cmd(c, null,
            "SELECT\n" +
            "    COALESCE(SUM(CASE WHEN status = @sDel THEN 1 ELSE 0 END), 0),\n" +
            "    COALESCE(SUM(CASE WHEN status = @sRej THEN 1 ELSE 0 END), 0)\n" +
            "FROM " + T(QueueTable) + "\n" +
            "WHERE domain_id = @dom\n" +
            "  AND status IN (@sDel, @sRej)\n" +
            "  AND completed_at_utc >= @since24h",
            [
                ("@dom",      PG(domainId)),
                ("@sDel",     PS("delivered")),
                ("@sRej",     PS("rejected_eop")),
                ("@since24h", PT(since24h))
            ]))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // Only delivered and rejected_eop rows pass the IN filter, so other terminal statuses
            // add to neither trend.
            if (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                delivered24h = ReadInt(r[0]);
                rejected24h  = ReadInt(r[1]);
            }
        }
#pragma warning restore CA2100

        // Age is now minus the earliest open creation time; for example, 12:00:00 minus 11:58:30
        // gives 90 seconds. A creation time ahead of now clamps to 0, and clamping before the int
        // cast keeps very long spans from overflowing. With no open items the age is 0.
        var oldestAgeSeconds = oldestCreated.HasValue
            ? (int)Math.Clamp((now - oldestCreated.Value).TotalSeconds, 0, int.MaxValue)
            : 0;

        return new BackupMxQueueSummary(
            pending, vipPending, deferred, delivered24h, rejected24h, pendingBytes, oldestAgeSeconds);
    }

    // ─── Hourly stats ─────────────────────────────────────────────────────────

    private static BackupMxHourlyStat MapHourlyStat(DbDataReader r) => new(
        ReadGuid(r[0]), ReadTime(r[1]),
        ReadLong(r[2]), ReadLong(r[3]), ReadLong(r[4]),
        ReadLong(r[5]), ReadLong(r[6]), ReadInt(r[7]));

    /// <summary>
    /// Upserts (bumps counters for) the hourly bucket that contains <paramref name="nowUtc"/>.
    /// All delta parameters are additive; pass 0 for any category that did not increment.
    /// <see cref="BackupMxHourlyStat.MaxQueueAgeSeconds"/> is updated via a skip-if-already-higher
    /// guard so the hourly high-water mark is preserved across multiple upserts.
    /// </summary>
    public Task RecordHourlyStatAsync(
        Guid domainId,
        DateTimeOffset nowUtc,
        long acceptedDelta          = 0,
        long rejectedUnknownDelta   = 0,
        long rejectedSpamAvDelta    = 0,
        long deliveredDelta         = 0,
        long deferredDelta          = 0,
        int  queueAgeSecondsSample  = 0,
        CancellationToken ct        = default) =>
        WriteAsync(async c =>
        {
            // The truncated hour, together with the domain id, is the key the UPDATE matches and
            // the INSERT creates, so calls that map to the same hour accumulate into one row.
            var bucketUtc = TruncateToHourUtc(nowUtc);
            // Negative samples become 0 (for example, -5 is stored as 0), so a bad sample cannot
            // seed the high-water mark below zero.
            var ageSample = Math.Max(0, queueAgeSecondsSample);

            // The update, the insert and the retry update all reuse this one parameter list, so
            // the names must match in all three statements.
            List<(string, ParamSpec)> ps =
            [
                ("@dom", PG(domainId)),
                ("@bkt", PT(bucketUtc)),
                ("@acc", PL(acceptedDelta)),
                ("@unk", PL(rejectedUnknownDelta)),
                ("@spam", PL(rejectedSpamAvDelta)),
                ("@del", PL(deliveredDelta)),
                ("@def", PL(deferredDelta)),
                ("@age", PI(ageSample))
            ];

            // Counters add the deltas, while max_queue_age_seconds keeps the larger of the stored
            // and sampled age. For example, a stored 120 with a sample of 90 stays 120, while a
            // sample of 300 replaces it.
            var updateSql =
                "UPDATE " + T(HourlyStatsTable) + "\n" +
                "SET accepted_count = accepted_count + @acc,\n" +
                "    rejected_unknown_rcpt = rejected_unknown_rcpt + @unk,\n" +
                "    rejected_spam_av = rejected_spam_av + @spam,\n" +
                "    delivered_to_eop = delivered_to_eop + @del,\n" +
                "    deferred_eop_down = deferred_eop_down + @def,\n" +
                "    max_queue_age_seconds = CASE WHEN max_queue_age_seconds >= @age THEN max_queue_age_seconds ELSE @age END\n" +
                "WHERE domain_id = @dom AND bucket_hour_utc = @bkt";

            // A first insert stores the deltas themselves as the starting counters and the age
            // sample as the initial maximum; the column order in HourlyStatCols must line up with
            // this VALUES list.
            var insertSql =
                $"INSERT INTO {T(HourlyStatsTable)} ({HourlyStatCols})\n" +
                "VALUES (@dom, @bkt, @acc, @unk, @spam, @del, @def, @age)";

            // Try update first; if no row matched, insert. The CA2100 pragma covers the SQL
            // string concatenation with pre-validated internal table-name constants.
#pragma warning disable CA2100
            await using (var u = Cmd(c, null, updateSql, ps))
            {
                // A matched row means the bucket already existed and now holds this call's deltas,
                // so there is nothing more to do.
                if (await u.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0) return 0;
            }
            // No row matched, so the bucket is created here; if another writer created it between
            // the UPDATE and this INSERT, the insert fails with a unique violation that the catch
            // below handles.
            try
            {
                await using var ins = Cmd(c, null, insertSql, ps);
                await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            catch (DbException ex) when (IsUniqueViolation(ex))
            {
                // Raced a concurrent writer that inserted first; retry as an update.
                await using var u2 = Cmd(c, null, updateSql, ps);
                // Rerunning the update adds this call's deltas to the row the other writer
                // created, so no increment is lost in the race.
                await u2.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
#pragma warning restore CA2100

            // The 0 is not visible to callers, because the method's declared return type is a
            // plain Task.
            return 0;
        }, ct);

    /// <summary>
    /// Returns the newest <paramref name="hours"/> hourly stat buckets for a domain, ascending by
    /// <see cref="BackupMxHourlyStat.BucketHourUtc"/>.
    /// </summary>
    public Task<IReadOnlyList<BackupMxHourlyStat>> ListHourlyStatsAsync(
        Guid domainId, int hours = 72, CancellationToken ct = default)
        => GetHourlyStatsAsync(domainId, hours, ct);

    // ─── Emergency mode ───────────────────────────────────────────────────────

    /// <summary>
    /// Sets or clears <see cref="BackupMxDomain.ContinuityEmergencyActive"/> for a domain.
    /// When activating, also records the activation timestamp; when clearing, nulls it out.
    /// </summary>
    public Task SetContinuityEmergencyModeAsync(
        Guid domainId, bool active, DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        // The same UTC instant is written as the activation time and as updated_at_utc.
        var now = nowUtc.ToUniversalTime();
#pragma warning disable CA2100 // SQL built from internal constants
        // Activating stamps continuity_emergency_activated_at_utc with now, and clearing sets it
        // to NULL. Calling with active set to true twice overwrites the first activation time with
        // the second.
        return ExecAsync(
            "UPDATE " + T(DomainsTable) + "\n" +
            "SET continuity_emergency_active = @active,\n" +
            "    continuity_emergency_activated_at_utc = CASE WHEN @active = 1 THEN @now ELSE NULL END,\n" +
            "    updated_at_utc = @now\n" +
            "WHERE domain_id = @id",
            [("@id", PG(domainId)), ("@active", PB(active)), ("@now", PT(now))], ct);
#pragma warning restore CA2100
    }

    // ─── Shadow dedup registry ─────────────────────────────────────────────────

    /// <summary>
    /// Inserts a <c>(domain_id, normalized_message_id)</c> row into
    /// <c>backup_mx_shadow_dedup</c>. Returns <see langword="true"/> when the insert succeeds
    /// (new mail captured), <see langword="false"/> when a duplicate key is silently ignored.
    /// <para>
    /// <see cref="PurgeExpiredShadowDedupAsync"/> prunes stale rows so the table does not grow unboundedly.
    /// </para>
    /// </summary>
    public Task<bool> TryRegisterShadowMessageAsync(
        Guid domainId, Guid principalId, string normalizedMessageId,
        string blobSha256Hex, DateTimeOffset nowUtc, CancellationToken ct = default) =>
        WriteAsync(async c =>
        {
#pragma warning disable CA2100 // SQL built from internal constants; per-dialect conflict-ignore
            // Every branch of the dialect check assigns sql, so it is definitely set before the
            // command is built.
            string sql;
            (string, ParamSpec)[] param =
            [
                ("@dom",   PG(domainId)),
                ("@mid",   PS(normalizedMessageId)),
                ("@pid",   PG(principalId)),
                ("@sha",   PS(blobSha256Hex)),
                ("@now",   PT(nowUtc.ToUniversalTime()))
            ];

            if (_dialect == StorageProviderType.Sqlite)
            {
                // INSERT OR IGNORE reports zero affected rows when the key already exists, which
                // the return below turns into false.
                sql =
                    $"INSERT OR IGNORE INTO {T(ShadowDedupTable)} (domain_id, normalized_message_id, principal_id, blob_sha256_hex, stored_at_utc)\n" +
                    "VALUES (@dom, @mid, @pid, @sha, @now)";
            }
            else if (_dialect == StorageProviderType.PostgreSql)
            {
                // ON CONFLICT DO NOTHING has no conflict target here, so it skips the row on a
                // conflict with any unique constraint and reports zero rows.
                sql =
                    $"INSERT INTO {T(ShadowDedupTable)} (domain_id, normalized_message_id, principal_id, blob_sha256_hex, stored_at_utc)\n" +
                    "VALUES (@dom, @mid, @pid, @sha, @now)\n" +
                    "ON CONFLICT DO NOTHING";
            }
            else
            {
                // SQL Server MERGE with input parameters.
                sql =
                    $"MERGE {T(ShadowDedupTable)} AS t\n" +
                    $"USING (SELECT @dom AS domain_id, @mid AS normalized_message_id, @pid AS principal_id, @sha AS blob_sha256_hex, @now AS stored_at_utc) AS s\n" +
                    $"    ON (t.domain_id = s.domain_id AND t.normalized_message_id = s.normalized_message_id)\n" +
                    "WHEN NOT MATCHED THEN\n" +
                    "    INSERT (domain_id, normalized_message_id, principal_id, blob_sha256_hex, stored_at_utc)\n" +
                    "    VALUES (s.domain_id, s.normalized_message_id, s.principal_id, s.blob_sha256_hex, s.stored_at_utc);";
            }

            await using var cmd = Cmd(c, null, sql, param);
            // A MERGE whose key matches runs no action, so all three forms report one row for a
            // new message and zero for a duplicate. For example, registering the same message id
            // twice for a domain returns true, then false, until a purge removes the row.
            var rows = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return rows > 0;  // 1 = new row inserted; 0 = conflict ignored (duplicate)
#pragma warning restore CA2100
        }, ct);

    /// <summary>
    /// Deletes shadow-dedup rows older than <paramref name="cutoffUtc"/> for the domain.
    /// </summary>
    public Task<int> PurgeExpiredShadowDedupAsync(Guid domainId, DateTimeOffset cutoffUtc, CancellationToken ct = default) =>
        ExecAsync(
            "DELETE FROM " + T(ShadowDedupTable) + " WHERE domain_id = @dom AND stored_at_utc < @cut",
            [("@dom", PG(domainId)), ("@cut", PT(cutoffUtc.ToUniversalTime()))],
            ct);

    // ─── Backup MX continuity outbox ──────────────────────────────────────────

    private static BackupMxContinuityOutboxItem MapOutboxItem(DbDataReader r) => new()
    {
        OutboxId = ReadGuid(r[0]),
        DomainId = ReadGuid(r[1]),
        TenantId = ReadGuid(r[2]),
        PrincipalId = ReadGuid(r[3]),
        SenderAddress = ReadStr(r[4]),
        InternetMessageId = ReadStr(r[5]),
        Subject = ReadStrN(r[6]),
        Recipients = ReadJsonArray(r[7]),
        BlobSha256Hex = ReadStr(r[8]),
        SizeBytes = ReadLong(r[9]),
        Status = ReadStr(r[10]),
        Attempts = ReadInt(r[11]),
        LastError = ReadStrN(r[12]),
        ExternalGraphId = ReadStrN(r[13]),
        CreatedAtUtc = ReadTime(r[14]),
        NextAttemptAtUtc = ReadTime(r[15]),
        SyncedAtUtc = ReadTimeN(r[16]),
    };

    /// <summary>
    /// Writes one outbox row from the item after normalising text fields. The sender goes through
    /// NormalizeAddress, the message id and blob hash are trimmed, the hash is lowercased, and a
    /// blank status becomes pending. Ids, timestamps and attempts are stored as given, so the
    /// item's NextAttemptAtUtc decides when the row first becomes claimable.
    /// </summary>
    public Task EnqueueContinuityOutboxAsync(
        BackupMxContinuityOutboxItem item,
        CancellationToken ct = default)
    {
        var senderAddr = NormalizeAddress(item.SenderAddress);
        // A null message id becomes an empty string, and longer values are cut; for example, a
        // 350-character id keeps its first 300 characters.
        var msgIdNorm = (item.InternetMessageId ?? string.Empty).Trim();
        if (msgIdNorm.Length > 300) msgIdNorm = msgIdNorm[..300];
        // Lowercasing lets the claim and list queries, which compare against lowercase literals,
        // match the stored value; for example, " Pending " is stored as pending.
        var status = string.IsNullOrWhiteSpace(item.Status)
            ? "pending"
            : item.Status.Trim().ToLowerInvariant();

        // Recipients go into one serialized string column, and MapOutboxItem reads them back
        // through ReadJsonArray.
        return ExecAsync(
            $"INSERT INTO {T(ContinuityOutboxTable)} ({ContinuityOutboxCols})\n" +
            "VALUES (\n" +
            "    @id, @dom, @ten, @pid, @sender, @mid, @subj, @rcpts,\n" +
            "    @sha, @size, @st, @att, @err, @extId, @created, @next, @synced\n" +
            ")",
            [
                ("@id", PG(item.OutboxId)),
                ("@dom", PG(item.DomainId)),
                ("@ten", PG(item.TenantId)),
                ("@pid", PG(item.PrincipalId)),
                ("@sender", PS(senderAddr)),
                ("@mid", PS(msgIdNorm)),
                ("@subj", PS(item.Subject)),
                ("@rcpts", PS(SerializeRecipientArray(item.Recipients))),
                ("@sha", PS((item.BlobSha256Hex ?? string.Empty).Trim().ToLowerInvariant())),
                ("@size", PL(item.SizeBytes)),
                ("@st", PS(status)),
                ("@att", PI(item.Attempts)),
                ("@err", PS(item.LastError)),
                ("@extId", PS(item.ExternalGraphId)),
                ("@created", PT(item.CreatedAtUtc)),
                ("@next", PT(item.NextAttemptAtUtc)),
                ("@synced", PT(item.SyncedAtUtc))
            ],
            ct);
    }

    /// <summary>
    /// Leases up to 100 due rows for a domain and returns them oldest first. A row is due when its
    /// status is pending or processing and next_attempt_at_utc has passed. Including processing
    /// lets a row be claimed again once its lease expires, for example after a worker stopped
    /// without completing it. A claim sets processing, moves next_attempt_at_utc to the lease
    /// deadline and adds one to attempts.
    /// </summary>
    public async Task<IReadOnlyList<BackupMxContinuityOutboxItem>> ClaimDueContinuityOutboxAsync(
        Guid domainId,
        int maxItems,
        DateTimeOffset nowUtc,
        TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        // A zero or negative request returns an empty list without opening a write connection.
        if (maxItems <= 0) return [];

        // Requests above 100 are capped, so asking for 250 claims at most 100.
        var limit = Math.Clamp(maxItems, 1, 100);
        var now = nowUtc.ToUniversalTime();
        // The lease deadline becomes the row's next_attempt_at_utc. For example, now 10:00 with a
        // five-minute lease keeps the row out of later claims until 10:05, unless it is completed
        // or retried first.
        var leaseUntil = now.Add(leaseDuration);

        return await WriteAsync(async c =>
        {
            // Choosing rows and marking them processing happen in this one transaction, so the
            // lease is committed together with the choice.
            var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                // The capacity only sizes the list's first allocation; the list still grows to
                // hold every claimed row.
                var claimed = new List<BackupMxContinuityOutboxItem>(Math.Min(limit, 16));

                // PostgreSQL and SQL Server claim in one statement, while the remaining branch
                // selects, updates and reads back in three steps.
                if (_dialect == StorageProviderType.PostgreSql)
                {
                    // Atomic CTE: select + lock + mark processing + increment attempts in one round-trip.
                    var pgSql =
                        "WITH due AS (\n" +
                        $"    SELECT outbox_id\n" +
                        $"    FROM {ContinuityOutboxTable}\n" +
                        "    WHERE domain_id = @dom\n" +
                        "      AND status IN (@sPend, @sProc)\n" +
                        "      AND next_attempt_at_utc <= @now\n" +
                        "    ORDER BY created_at_utc ASC, outbox_id ASC\n" +
                        "    FOR UPDATE SKIP LOCKED\n" +
                        "    LIMIT @lim\n" +
                        ")\n" +
                        $"UPDATE {ContinuityOutboxTable} AS o\n" +
                        "SET status = @sProc,\n" +
                        "    next_attempt_at_utc = @lease,\n" +
                        "    attempts = o.attempts + 1\n" +
                        "FROM due\n" +
                        "WHERE o.outbox_id = due.outbox_id\n" +
                        $"RETURNING {PostgresReturningOutboxCols};";

#pragma warning disable CA2100
                    // FOR UPDATE SKIP LOCKED lets concurrent claimers pass over rows another open
                    // transaction has locked, so overlapping claims do not return the same row.
                    await using (var cmd = Cmd(c, tx, pgSql,
                        [
                            ("@dom", PG(domainId)),
                            ("@sPend", PS("pending")),
                            ("@sProc", PS("processing")),
                            ("@now", PT(now)),
                            ("@lease", PT(leaseUntil)),
                            ("@lim", PI(limit))
                        ]))
                    await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    {
                        while (await r.ReadAsync(ct).ConfigureAwait(false))
                            claimed.Add(MapOutboxItem(r));
                    }
#pragma warning restore CA2100
                }
                else if (_dialect == StorageProviderType.SqlServer)
                {
                    // SQL Server OUTPUT clause: returns updated rows atomically without a second SELECT.
                    var ssSql =
                        $";WITH due AS (\n" +
                        $"    SELECT TOP (@lim) outbox_id\n" +
                        $"    FROM dbo.{ContinuityOutboxTable} WITH (INDEX(ix_bmx_outbox_due), UPDLOCK, READPAST, ROWLOCK)\n" +
                        "    WHERE domain_id = @dom\n" +
                        "      AND status IN (@sPend, @sProc)\n" +
                        "      AND next_attempt_at_utc <= @now\n" +
                        "    ORDER BY created_at_utc ASC, outbox_id ASC\n" +
                        ")\n" +
                        "UPDATE o\n" +
                        "SET o.status = @sProc,\n" +
                        "    o.next_attempt_at_utc = @lease,\n" +
                        "    o.attempts = o.attempts + 1\n" +
                        $"OUTPUT {SqlServerOutputOutboxCols}\n" +
                        $"FROM dbo.{ContinuityOutboxTable} AS o\n" +
                        "INNER JOIN due ON o.outbox_id = due.outbox_id;";

#pragma warning disable CA2100
                    // UPDLOCK with READPAST gives the same skip-what-is-locked behaviour on SQL
                    // Server, and the index hint directs the due scan to ix_bmx_outbox_due.
                    await using (var cmd = Cmd(c, tx, ssSql,
                        [
                            ("@dom", PG(domainId)),
                            ("@sPend", PS("pending")),
                            ("@sProc", PS("processing")),
                            ("@now", PT(now)),
                            ("@lease", PT(leaseUntil)),
                            ("@lim", PI(limit))
                        ]))
                    await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    {
                        while (await r.ReadAsync(ct).ConfigureAwait(false))
                            claimed.Add(MapOutboxItem(r));
                    }
#pragma warning restore CA2100
                }
                else
                {
                    // SQLite: no RETURNING/OUTPUT support — fall back to SELECT-then-UPDATE inside a transaction.
                    var ids = new List<Guid>(Math.Min(limit, 16));
#pragma warning disable CA2100
                    // Only ids are read here; they drive the update and the read-back that follow.
                    await using (var cmd = Cmd(c, tx,
                        "SELECT outbox_id\n" +
                        "FROM backup_mx_continuity_outbox\n" +
                        "WHERE domain_id = @dom\n" +
                        "  AND status IN (@sPend, @sProc)\n" +
                        "  AND next_attempt_at_utc <= @now\n" +
                        "ORDER BY created_at_utc ASC, outbox_id ASC\n" +
                        "LIMIT @lim",
                        [
                            ("@dom", PG(domainId)),
                            ("@sPend", PS("pending")),
                            ("@sProc", PS("processing")),
                            ("@now", PT(now)),
                            ("@lim", PI(limit))
                        ]))
                    await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    {
                        while (await r.ReadAsync(ct).ConfigureAwait(false))
                            ids.Add(ReadGuid(r[0]));
                    }

                    // With no due ids, no update runs and an empty list is returned after the
                    // commit.
                    if (ids.Count > 0)
                    {
                        // The IN list gets one numbered parameter per id, so three ids produce
                        // @oid0, @oid1 and @oid2, and no id value is written into the SQL text.
                        List<(string, ParamSpec)> ps = [("@sProc", PS("processing")), ("@lease", PT(leaseUntil))];
                        var inClause = new string[ids.Count];
                        for (var i = 0; i < ids.Count; i++)
                        {
                            var p = $"@oid{i}";
                            inClause[i] = p;
                            ps.Add((p, PG(ids[i])));
                        }

                        var inList = string.Join(", ", inClause);
                        // The update runs before the read-back, so the returned items already
                        // carry processing status, the lease time and the raised attempt count, as
                        // the single-statement branches return them.
                        await using (var cmd = Cmd(c, tx,
                            $"UPDATE {ContinuityOutboxTable}\n" +
                            "SET status = @sProc,\n" +
                            "    next_attempt_at_utc = @lease,\n" +
                            "    attempts = attempts + 1\n" +
                            $"WHERE outbox_id IN ({inList})",
                            ps))
                            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                        // Reusing ps means the @oid names in this IN list resolve to the same ids
                        // as in the update.
                        await using (var cmd = Cmd(c, tx,
                            $"SELECT {ContinuityOutboxCols} FROM {ContinuityOutboxTable} WHERE outbox_id IN ({inList})",
                            ps))
                        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                        {
                            while (await r.ReadAsync(ct).ConfigureAwait(false))
                                claimed.Add(MapOutboxItem(r));
                        }
                    }
#pragma warning restore CA2100
                }

                // Once the commit succeeds, the rows stay leased even if the caller never
                // processes them, until the lease time passes.
                await tx.CommitAsync(ct).ConfigureAwait(false);
                // Rows from RETURNING, OUTPUT or an IN lookup have no guaranteed order, so they
                // are sorted by creation time and then by outbox id, the same order used to pick
                // them.
                claimed.Sort((a, b) =>
                {
                    var cmp = a.CreatedAtUtc.CompareTo(b.CreatedAtUtc);
                    return cmp != 0 ? cmp : a.OutboxId.CompareTo(b.OutboxId);
                });
                return claimed;
            }
            finally
            {
                // If any step throws before the commit, disposing the transaction rolls it back
                // with standard ADO.NET providers, leaving the rows as they were.
                if (tx is not null) await tx.DisposeAsync().ConfigureAwait(false);
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes a claimed row or schedules another attempt. The status is trimmed and lowercased,
    /// with blank meaning pending; only synced stamps synced_at_utc with now, and other statuses
    /// keep the stored value. A null externalGraphId keeps the stored id through COALESCE, while
    /// lastError is written as given, so null clears a previous error.
    /// </summary>
    public Task CompleteOrRetryContinuityOutboxAsync(
        Guid outboxId,
        string newStatus,
        DateTimeOffset? nextAttemptAtUtc,
        string? lastError,
        string? externalGraphId,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        var now = nowUtc.ToUniversalTime();
        var status = string.IsNullOrWhiteSpace(newStatus) ? "pending" : newStatus.Trim().ToLowerInvariant();
        var isSynced = status == "synced";
        // A null next time makes the row due on the next claim. For example, a pending retry
        // passing now plus 60 seconds becomes claimable again a minute later.
        var next = nextAttemptAtUtc?.ToUniversalTime() ?? now;

        // attempts is left unchanged here because the claim already counted the attempt.
        return ExecAsync(
            "UPDATE " + T(ContinuityOutboxTable) + "\n" +
            "SET status = @st,\n" +
            "    next_attempt_at_utc = @next,\n" +
            "    last_error = @err,\n" +
            "    external_graph_id = COALESCE(@extId, external_graph_id),\n" +
            "    synced_at_utc = CASE WHEN @isSynced = 1 THEN @now ELSE synced_at_utc END\n" +
            "WHERE outbox_id = @id",
            [
                ("@id", PG(outboxId)),
                ("@st", PS(status)),
                ("@next", PT(next)),
                ("@err", PS(lastError)),
                ("@extId", PS(externalGraphId)),
                ("@isSynced", PB(isSynced)),
                ("@now", PT(now))
            ],
            ct);
    }

    /// <summary>Resets all pending and failed outbox items to be immediately due for Graph sync.</summary>
    public Task ReleaseContinuityOutboxNowAsync(Guid domainId, DateTimeOffset nowUtc, CancellationToken ct = default) =>
        ExecAsync(
            "UPDATE " + T(ContinuityOutboxTable) + "\n" +
            "SET status = @sPend,\n" +
            "    next_attempt_at_utc = @now\n" +
            "WHERE domain_id = @dom\n" +
            "  AND status IN (@sPend, @sFailed)",
            [
                ("@dom",     PG(domainId)),
                ("@sPend",   PS("pending")),
                ("@sFailed", PS("failed")),
                ("@now",     PT(nowUtc.ToUniversalTime()))
            ],
            ct);

    /// <summary>
    /// Lists a domain's outbox rows newest first, optionally for one status. The limit is clamped
    /// to 1..500, so 0 returns at most one row and 1000 returns at most 500.
    /// </summary>
    public Task<IReadOnlyList<BackupMxContinuityOutboxItem>> ListContinuityOutboxAsync(
        Guid domainId,
        string? statusFilter = null,
        int limit = 100,
        CancellationToken ct = default)
    {
        var ln = Math.Clamp(limit, 1, 500);
        // The filter is trimmed and lowercased to match the lowercase statuses the writers store,
        // and a blank filter means all statuses.
        var filterSt = string.IsNullOrWhiteSpace(statusFilter) ? null : statusFilter.Trim().ToLowerInvariant();

#pragma warning disable CA2100 // SQL built from internal constants
        // The two statements differ only in the status condition; outbox_id breaks ties between
        // rows created at the same instant, so the order is deterministic.
        return filterSt is null
            ? QueryAsync(
                $"SELECT {Top(ln)}{ContinuityOutboxCols} FROM {T(ContinuityOutboxTable)} " +
                "WHERE domain_id = @dom " +
                $"ORDER BY created_at_utc DESC, outbox_id DESC{Limit(ln)}",
                [("@dom", PG(domainId))],
                MapOutboxItem, ct)
            : QueryAsync(
                $"SELECT {Top(ln)}{ContinuityOutboxCols} FROM {T(ContinuityOutboxTable)} " +
                "WHERE domain_id = @dom AND status = @st " +
                $"ORDER BY created_at_utc DESC, outbox_id DESC{Limit(ln)}",
                [("@dom", PG(domainId)), ("@st", PS(filterSt))],
                MapOutboxItem, ct);
#pragma warning restore CA2100
    }
}
