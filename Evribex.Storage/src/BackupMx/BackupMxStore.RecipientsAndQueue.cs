/*
 * Stores backup-MX state in three tables: per-domain health columns, the recipient list, and a
 * delivery queue. It builds SQL per call and runs it through the shared ExecAsync, QueryAsync and
 * WriteAsync helpers. Recipient writes and deletes recompute the domain's recipient_count in the
 * same transaction as the change. Queue rows move from queued or deferred to processing through
 * ClaimDueItemsAsync, which leases them via hold_until_utc. CompleteOrDeferItemAsync records the
 * outcome. Terminal rows are later deleted by PurgeCompletedQueueItemsAsync, which completion
 * starts in the background at most once per six hours, as tracked in the shared
 * _lastQueuePurgeTicks value.
 */
using System.Data.Common;
using Evribex.Core.Domain;

namespace Evribex.Storage.BackupMx;

public sealed partial class BackupMxStore : IBackupMxStore
{
    /// <summary>
    /// Writes the circuit columns of one domain row; circuit_changed_at_utc moves only when the
    /// stored state differs from the new one, so repeated reports of the same state keep the
    /// original change time.
    /// </summary>
    public Task UpdateCircuitStateAsync(
        Guid domainId,
        string circuitState,
        int consecutiveFailures,
        string? lastEopError,
        DateTimeOffset? lastCanaryAtUtc,
        CancellationToken ct = default)
    {
        // A supplied canary time also becomes the write time: with a canary at 10:00, both
        // updated_at_utc and any new circuit_changed_at_utc get 10:00 rather than the current
        // clock.
        var nowUtc = lastCanaryAtUtc ?? DateTimeOffset.UtcNow;
        // Blank input becomes "healthy" and " OPEN " becomes "open"; lowercasing matters because
        // the SQL CASE compares with <>, so a case-only difference would otherwise count as a
        // state change.
        var st = string.IsNullOrWhiteSpace(circuitState) ? "healthy" : circuitState.Trim().ToLowerInvariant();
        // The canary column is only touched when a time is given, so a null leaves the stored
        // value; this clause and the @canary parameter added below must stay paired.
        var canaryClause = lastCanaryAtUtc.HasValue ? ", last_canary_at_utc = @canary" : string.Empty;
        // Negative failure counts are clamped to 0 before binding.
        var ps = new List<(string, ParamSpec)>
        {
            ("@id", PG(domainId)),
            ("@st", PS(st)),
            ("@fails", PI(Math.Max(0, consecutiveFailures))),
            ("@err", PS(lastEopError)),
            ("@now", PT(nowUtc))
        };
        if (lastCanaryAtUtc.HasValue)
            ps.Add(("@canary", PT(lastCanaryAtUtc.Value)));
        // SET expressions see the pre-update row, so the CASE compares against the old
        // circuit_state regardless of item order; if the stored state is NULL, <> yields unknown
        // and the old change time is kept.
        var sql =
            $"""
             UPDATE {T(DomainsTable)}
             SET circuit_changed_at_utc = CASE WHEN circuit_state <> @st THEN @now ELSE circuit_changed_at_utc END,
                 circuit_state = @st,
                 consecutive_failures = @fails,
                 last_eop_error = @err{canaryClause},
                 updated_at_utc = @now
             WHERE domain_id = @id
             """;
        return ExecAsync(sql, ps, ct);
    }

    /// <summary>
    /// The test time doubles as updated_at_utc, so the domain's update stamp follows the test
    /// clock, not the current clock.
    /// </summary>
    public Task RecordSelfTestResultAsync(
        Guid domainId,
        bool ok,
        string? summary,
        DateTimeOffset testedAtUtc,
        CancellationToken ct = default)
        => ExecAsync(
            $"UPDATE {T(DomainsTable)} SET last_self_test_at_utc = @at, last_self_test_ok = @ok, last_self_test_summary = @sum, updated_at_utc = @at WHERE domain_id = @id",
            [("@id", PG(domainId)), ("@at", PT(testedAtUtc)), ("@ok", PB(ok)), ("@sum", PS(summary))],
            ct);

    // ---------------------------------------------------------------------
    // Recipients
    // ---------------------------------------------------------------------

    private static BackupMxRecipient MapRecipient(DbDataReader r) => new()
    {
        DomainId = ReadGuid(r[0]),
        Address = ReadStr(r[1]),
        Source = ReadStr(r[2]),
        ExternalObjectId = ReadStrN(r[3]),
        DisplayName = ReadStrN(r[4]),
        IsVip = ReadBool(r[5]),
        FirstSeenAtUtc = ReadTime(r[6]),
        LastSeenAtUtc = ReadTime(r[7]),
        SoftDeletedUntilUtc = ReadTimeN(r[8]),
    };

    /// <summary>
    /// Matches exactly two source values, ignoring case; a null source compares unequal to both and
    /// yields false.
    /// </summary>
    private static bool IsManualSource(string source)
        => string.Equals(source, "manual_allow", StringComparison.OrdinalIgnoreCase)
           || string.Equals(source, "manual_block", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The null check comes first because StartsWith on null would throw; "Graph_User" matches,
    /// "graph" without the underscore does not.
    /// </summary>
    private static bool IsGraphSource(string source)
        => source is not null
           && source.StartsWith("graph_", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<BackupMxRecipient>> ListRecipientsAsync(
        Guid domainId,
        bool includeExpiredSoftDeleted = false,
        CancellationToken ct = default)
    {
        // With the flag set, rows whose soft-delete window has already passed are returned as
        // well.
        if (includeExpiredSoftDeleted)
        {
            return await QueryAsync(
                $"SELECT {RecipientCols} FROM {T(RecipientsTable)} WHERE domain_id = @id ORDER BY address ASC",
                [("@id", PG(domainId))],
                MapRecipient,
                ct).ConfigureAwait(false);
        }

        // Hide soft-deleted rows that are past their TTL.
        var nowUtc = DateTimeOffset.UtcNow;
        // A row soft-deleted until tomorrow is still listed; one soft-deleted until yesterday is
        // hidden.
        return await QueryAsync(
            $"""
             SELECT {RecipientCols} FROM {T(RecipientsTable)}
             WHERE domain_id = @id
               AND (soft_deleted_until_utc IS NULL OR soft_deleted_until_utc > @now)
             ORDER BY address ASC
             """,
            [("@id", PG(domainId)), ("@now", PT(nowUtc))],
            MapRecipient,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Update-then-insert keyed on (domain, normalized address), followed by a recount of the
    /// domain's recipient_count, all inside one transaction opened on the connection WriteAsync
    /// supplies.
    /// </summary>
    public Task UpsertManualRecipientAsync(BackupMxRecipient recipient, CancellationToken ct = default)
        => WriteAsync(async c =>
        {
            var addr = NormalizeAddress(recipient.Address);
            // An address that normalizes to nothing is rejected before any transaction is opened.
            if (addr.Length == 0)
                throw new ArgumentException("BackupMxRecipient.Address must not be empty.", nameof(recipient));
            // Missing source defaults to "manual_allow"; lowercasing keeps the later "source <>
            // manual_block" count filter matching even when the caller passed "Manual_Block".
            var src = string.IsNullOrWhiteSpace(recipient.Source)
                ? "manual_allow"
                : recipient.Source.Trim().ToLowerInvariant();
            // One timestamp serves as both the soft-delete cutoff for the recount and the domain's
            // updated_at_utc.
            var nowUtc = DateTimeOffset.UtcNow;
            // Both statements share this list; the UPDATE has no @first, so an existing row keeps
            // its first_seen_at_utc and only an insert uses the caller's value.
            var ps = new List<(string, ParamSpec)>
            {
                ("@dom", PG(recipient.DomainId)),
                ("@addr", PS(addr)),
                ("@src", PS(src)),
                ("@ext", PS(recipient.ExternalObjectId)),
                ("@dn", PS(recipient.DisplayName)),
                ("@vip", PB(recipient.IsVip)),
                ("@first", PT(recipient.FirstSeenAtUtc)),
                ("@last", PT(recipient.LastSeenAtUtc)),
                ("@soft", PT(recipient.SoftDeletedUntilUtc))
            };
            var updateSql =
                $"""
                 UPDATE {T(RecipientsTable)}
                 SET source = @src,
                     external_object_id = @ext,
                     display_name = @dn,
                     is_vip = @vip,
                     last_seen_at_utc = @last,
                     soft_deleted_until_utc = @soft
                 WHERE domain_id = @dom AND address = @addr
                 """;
            // VALUES order must match RecipientCols, which MapRecipient also reads by position 0
            // to 8.
            var insertSql =
                $"""
                 INSERT INTO {T(RecipientsTable)} ({RecipientCols})
                 VALUES (@dom, @addr, @src, @ext, @dn, @vip, @first, @last, @soft)
                 """;

            // The recount and domain update run on this transaction, so they see the recipient
            // change before it is committed, and an exception before commit leaves both unapplied
            // when the transaction is disposed.
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);

            await using (var upd = Cmd(c, tx, updateSql, ps))
            {
                var affected = await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // Zero affected rows means no row existed for this domain and address, so the same
                // parameters are used to insert one.
                if (affected == 0)
                {
                    await using var ins = Cmd(c, tx, insertSql, ps);
                    await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // The count runs after the write so the new or changed row, including a switch to or
            // from manual_block, is reflected.
            var newCount = await CountActiveNonBlockedRecipientsCoreAsync(c, tx, recipient.DomainId, nowUtc, ct)
                .ConfigureAwait(false);
            await using (var updCount = Cmd(c, tx,
                $"UPDATE {T(DomainsTable)} SET recipient_count = @cnt, updated_at_utc = @now WHERE domain_id = @dom",
                [("@cnt", PI(newCount)), ("@now", PT(nowUtc)), ("@dom", PG(recipient.DomainId))]))
            {
                await updCount.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The number is not surfaced; the public method returns a plain Task.
            return 0;
        }, ct);

    /// <summary>
    /// A hard delete of one recipient plus a recount, in one transaction; it does not set
    /// soft_deleted_until_utc.
    /// </summary>
    public Task DeleteRecipientAsync(Guid domainId, string address, CancellationToken ct = default)
        => WriteAsync(async c =>
        {
            var norm = NormalizeAddress(address);
            // An address that normalizes to nothing returns without touching the database or the
            // count.
            if (norm.Length == 0) return 0;
            var nowUtc = DateTimeOffset.UtcNow;

            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);

            await using (var cmd = Cmd(c, tx,
                $"DELETE FROM {T(RecipientsTable)} WHERE domain_id = @dom AND address = @addr",
                [("@dom", PG(domainId)), ("@addr", PS(norm))]))
            {
                // The affected count is not checked, so deleting an address that is absent still
                // recounts and rewrites recipient_count.
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            var newCount = await CountActiveNonBlockedRecipientsCoreAsync(c, tx, domainId, nowUtc, ct)
                .ConfigureAwait(false);
            await using (var updCount = Cmd(c, tx,
                $"UPDATE {T(DomainsTable)} SET recipient_count = @cnt, updated_at_utc = @now WHERE domain_id = @dom",
                [("@cnt", PI(newCount)), ("@now", PT(nowUtc)), ("@dom", PG(domainId))]))
            {
                await updCount.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct);

    /// <summary>
    /// Counts recipients that are neither manual_block nor soft-deleted past asOfUtc; e.g. one
    /// manual_allow row, one manual_block row and one row soft-deleted until last week give 1. The
    /// connection and transaction come from the caller so the count sees uncommitted changes.
    /// </summary>
    private async Task<int> CountActiveNonBlockedRecipientsCoreAsync(
        DbConnection c,
        DbTransaction? tx,
        Guid domainId,
        DateTimeOffset asOfUtc,
        CancellationToken ct)
    {
        var sql =
            $"""
             SELECT COUNT(*)
             FROM {T(RecipientsTable)}
             WHERE domain_id = @dom
               AND source <> @blk
               AND (soft_deleted_until_utc IS NULL OR soft_deleted_until_utc > @now)
             """;
        await using var cmd = Cmd(c, tx, sql,
            [
                ("@dom", PG(domainId)),
                ("@blk", PS("manual_block")),
                ("@now", PT(asOfUtc)),
            ]);
        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Convert accepts whichever boxed numeric type the provider returns for COUNT(*), and
        // throws OverflowException if it exceeds Int32 range.
        return Convert.ToInt32(scalar, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the literal 0 into last_sync_ok; failedAtUtc becomes both last_sync_at_utc and
    /// updated_at_utc.
    /// </summary>
    public Task RecordSyncFailureAsync(
        Guid domainId,
        string errorMessage,
        DateTimeOffset failedAtUtc,
        CancellationToken ct = default)
        => ExecAsync(
            $"UPDATE {T(DomainsTable)} SET last_sync_at_utc = @at, last_sync_ok = 0, last_sync_error = @err, updated_at_utc = @at WHERE domain_id = @id",
            [("@id", PG(domainId)), ("@at", PT(failedAtUtc)), ("@err", PS(errorMessage))],
            ct);


    // ---------------------------------------------------------------------
    // Queue
    // ---------------------------------------------------------------------

    private static BackupMxQueueItem MapQueueItem(DbDataReader r) => new()
    {
        QueueId = ReadGuid(r[0]),
        DomainId = ReadGuid(r[1]),
        TenantId = ReadGuid(r[2]),
        DomainName = ReadStr(r[3]),
        EnvelopeFrom = ReadStr(r[4]),
        Recipients = ReadJsonArray(r[5]),
        IsVip = ReadBool(r[6]),
        HeaderFromAuthenticated = ReadBool(r[7]),
        HeaderFromAddress = ReadStrN(r[8]),
        Subject = ReadStrN(r[9]),
        MessageIdHeader = ReadStrN(r[10]),
        SizeBytes = ReadLong(r[11]),
        EncryptedBlobPath = ReadStr(r[12]),
        PlainSha256Hex = ReadStr(r[13]),
        Status = ReadStr(r[14]),
        Attempts = ReadInt(r[15]),
        CreatedAtUtc = ReadTime(r[16]),
        NextAttemptAtUtc = ReadTime(r[17]),
        HoldUntilUtc = ReadTime(r[18]),
        CompletedAtUtc = ReadTimeN(r[19]),
        LastSmtpCode = ReadIntN(r[20]),
        LastSmtpResponse = ReadStrN(r[21]),
        TargetHostUsed = ReadStrN(r[22]),
        TlsVerified = ReadBool(r[23]),
    };

    /// <summary>
    /// These four statuses are the ones that get completed_at_utc set on completion and the same
    /// four the purge deletes, so the lists must stay aligned.
    /// </summary>
    private static bool IsTerminalQueueState(string status)
        => string.Equals(status, "delivered", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "rejected_eop", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Inserts one queue row as given, after normalizing the domain name, status and hash; nothing
    /// here checks for an existing queue_id.
    /// </summary>
    public Task EnqueueItemAsync(BackupMxQueueItem item, CancellationToken ct = default)
    {
        var domainLower = NormalizeDomain(item.DomainName);
        // Blank status becomes "queued", which makes the row claimable once next_attempt_at_utc is
        // reached.
        var st = string.IsNullOrWhiteSpace(item.Status)
            ? "queued"
            : item.Status.Trim().ToLowerInvariant();

        // Placeholder order must match QueueCols, which MapQueueItem also reads by position 0 to
        // 23.
        var sql =
            $"""
             INSERT INTO {T(QueueTable)} ({QueueCols})
             VALUES (
                 @qid, @dom, @tenant, @dname, @from, @rcpts, @vip, @hdrAuth,
                 @hdrFrom, @subj, @msgId, @size, @blob, @sha, @st, @att,
                 @created, @next, @hold, @comp, @code, @resp, @thost, @tls
             )
             """;

        // A null envelope sender is stored as an empty string, and the hash is trimmed and
        // lowercased; recipients are serialized to one string that MapQueueItem reads back through
        // ReadJsonArray.
        return ExecAsync(sql,
            [
                ("@qid", PG(item.QueueId)),
                ("@dom", PG(item.DomainId)),
                ("@tenant", PG(item.TenantId)),
                ("@dname", PS(domainLower)),
                ("@from", PS(item.EnvelopeFrom ?? string.Empty)),
                ("@rcpts", PS(SerializeRecipientArray(item.Recipients))),
                ("@vip", PB(item.IsVip)),
                ("@hdrAuth", PB(item.HeaderFromAuthenticated)),
                ("@hdrFrom", PS(item.HeaderFromAddress)),
                ("@subj", PS(item.Subject)),
                ("@msgId", PS(item.MessageIdHeader)),
                ("@size", PL(item.SizeBytes)),
                ("@blob", PS(item.EncryptedBlobPath)),
                ("@sha", PS((item.PlainSha256Hex ?? string.Empty).Trim().ToLowerInvariant())),
                ("@st", PS(st)),
                ("@att", PI(item.Attempts)),
                ("@created", PT(item.CreatedAtUtc)),
                ("@next", PT(item.NextAttemptAtUtc)),
                ("@hold", PT(item.HoldUntilUtc)),
                ("@comp", PT(item.CompletedAtUtc)),
                ("@code", PI(item.LastSmtpCode)),
                ("@resp", PS(item.LastSmtpResponse)),
                ("@thost", PS(item.TargetHostUsed)),
                ("@tls", PB(item.TlsVerified)),
            ],
            ct);
    }

    public async Task<IReadOnlyList<BackupMxQueueItem>> ClaimDueItemsAsync(
        Guid domainId,
        int maxItems,
        DateTimeOffset nowUtc,
        TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        // Zero or negative requests return an empty list without opening a connection.
        if (maxItems <= 0) return Array.Empty<BackupMxQueueItem>();
        // Caps one claim at 500 rows, e.g. a request for 2000 claims at most 500.
        var limit = Math.Clamp(maxItems, 1, 500);
        var now = nowUtc.ToUniversalTime();
        // Once this lease end passes, a row still in processing becomes claimable again through
        // the hold_until_utc branch of the filter.
        var leaseUntil = now.Add(leaseDuration);

        // The candidate select and the claiming update run without a transaction. The update
        // claims only rows that are still due, and the re-read returns only rows carrying this
        // claim's lease, so a row another worker claimed or completed in between is left to it.
        return await WriteAsync(async c =>
        {
            // Find candidate ids first, then UPDATE rows -> processing with a
            // lease via hold_until_utc.
            var candidateSql =
                $"""
                 SELECT {Top(limit)}queue_id
                 FROM {T(QueueTable)}
                 WHERE domain_id = @dom
                   AND (
                       (status IN (@sQueued, @sDeferred) AND next_attempt_at_utc <= @now)
                    OR (status = @sProc AND hold_until_utc <= @now)
                   )
                 ORDER BY next_attempt_at_utc ASC, queue_id ASC{Limit(limit)}
                 """;
            // Candidates are taken oldest next attempt first, with queue_id as tiebreaker so the
            // order is deterministic.
            var candidates = new List<Guid>();
            await using (var cmd = Cmd(c, null, candidateSql,
                [
                    ("@dom", PG(domainId)),
                    ("@sQueued", PS("queued")),
                    ("@sDeferred", PS("deferred")),
                    ("@sProc", PS("processing")),
                    ("@now", PT(now)),
                ]))
            await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    candidates.Add(ReadGuid(r[0]));
            }

            // The cast gives both lambda returns a common type, since an array and a List have no
            // inferred common type.
            if (candidates.Count == 0)
                return (IReadOnlyList<BackupMxQueueItem>)Array.Empty<BackupMxQueueItem>();

            // The candidate ids become one bound parameter each, named with the "q" prefix and
            // returned in inPs.
            var inClause = BuildGuidInClause("q", candidates, out var inPs);
            // The update and the re-read share this list, so the id parameters and @holdUntil bind
            // identically in both.
            var ps = new List<(string, ParamSpec)>(inPs)
            {
                ("@proc", PS("processing")),
                ("@holdUntil", PT(leaseUntil)),
                ("@now", PT(now)),
                ("@sQueued", PS("queued")),
                ("@sDeferred", PS("deferred")),
            };
            // Overdue rows have next_attempt_at_utc raised to the claim time, e.g. due 09:00 and
            // claimed 10:00 gives 10:00; a reclaimed lease with a later next attempt keeps it.
            var updateSql =
                $"""
                 UPDATE {T(QueueTable)}
                 SET status = @proc,
                     hold_until_utc = @holdUntil,
                     next_attempt_at_utc = CASE WHEN next_attempt_at_utc <= @now THEN @now ELSE next_attempt_at_utc END
                 WHERE queue_id IN ({inClause})
                   AND ((status IN (@sQueued, @sDeferred) AND next_attempt_at_utc <= @now)
                    OR (status = @proc AND hold_until_utc <= @now))
                 """;
            await using (var up = Cmd(c, null, updateSql, ps))
            {
                // The affected count is ignored; the re-read below decides which rows the caller
                // gets.
                await up.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Re-read so the caller sees the canonical rows.
            var selectSql = $"SELECT {QueueCols} FROM {T(QueueTable)} WHERE queue_id IN ({inClause}) AND status = @proc AND hold_until_utc = @holdUntil ORDER BY next_attempt_at_utc ASC, queue_id ASC";
            var out1 = new List<BackupMxQueueItem>(candidates.Count);
            await using (var sel = Cmd(c, null, selectSql, ps))
            await using (var r2 = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await r2.ReadAsync(ct).ConfigureAwait(false))
                    out1.Add(MapQueueItem(r2));
            }
            return out1;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a delivery outcome on one queue row; terminal statuses stamp completed_at_utc and
    /// may start the periodic purge of old completed rows.
    /// </summary>
    public async Task CompleteOrDeferItemAsync(
        Guid queueId,
        string newStatus,
        DateTimeOffset? nextAttemptAtUtc,
        int? smtpCode,
        string? smtpResponse,
        string? targetHostUsed,
        bool tlsVerified,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        // Blank status is treated as "deferred", a non-terminal state.
        var status = string.IsNullOrWhiteSpace(newStatus)
            ? "deferred"
            : newStatus.Trim().ToLowerInvariant();
        var terminal = IsTerminalQueueState(status);
        // Without a next attempt time the row is due at nowUtc, so a deferred item becomes
        // claimable on the next claim.
        var next = nextAttemptAtUtc ?? nowUtc;
        // Non-terminal statuses write NULL, clearing any earlier completion time.
        DateTimeOffset? completed = terminal ? nowUtc : null;

        // hold_until_utc is left as is; once status leaves processing, the lease branch of the
        // claim filter no longer matches the row.
        await ExecAsync(
            $"""
             UPDATE {T(QueueTable)}
             SET status = @st,
                 next_attempt_at_utc = @next,
                 completed_at_utc = @comp,
                 last_smtp_code = @code,
                 last_smtp_response = @resp,
                 target_host_used = @thost,
                 tls_verified = @tls
             WHERE queue_id = @qid
             """,
            [
                ("@qid", PG(queueId)),
                ("@st", PS(status)),
                ("@next", PT(next)),
                ("@comp", PT(completed)),
                ("@code", PI(smtpCode)),
                ("@resp", PS(smtpResponse)),
                ("@thost", PS(targetHostUsed)),
                ("@tls", PB(tlsVerified)),
            ],
            ct).ConfigureAwait(false);

        // The purge only starts when the supplied time is within a day of the real clock; a
        // completion carrying a week-old nowUtc skips it.
        if (terminal && Math.Abs((DateTimeOffset.UtcNow - nowUtc).TotalDays) < 1.0)
        {
            // TickCount64 counts milliseconds since system start and is not affected by wall-clock
            // changes.
            var ticks = Environment.TickCount64;
            var prev = Interlocked.Read(ref _lastQueuePurgeTicks);
            const long sixHoursMs = 6L * 60 * 60 * 1000;
            // The first terminal completion (stored value 0) or one at least six hours after the
            // last purge start qualifies.
            if (prev == 0 || ticks - prev >= sixHoursMs)
            {
                // Among concurrent completions that read the same prev, only the one whose
                // exchange succeeds schedules a purge.
                if (Interlocked.CompareExchange(ref _lastQueuePurgeTicks, ticks, prev) == prev)
                {
                    // Rows completed more than 30 days before nowUtc are eligible.
                    var cutoff = nowUtc.AddDays(-30);
                    // Runs detached with CancellationToken.None, so cancelling the caller does not
                    // stop it; the default batch of 1000 caps one run at that many rows.
                    _ = Task.Run(async () =>
                    {
                        // Failures are swallowed and the tick value stays advanced, so the next
                        // attempt waits another six hours.
                        try
                        {
                            await PurgeCompletedQueueItemsAsync(cutoff, ct: CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        catch
                        {
                            /* best-effort; next complete retries */
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Deletes one batch of terminal rows completed before the cutoff, oldest first, and returns
    /// what ExecAsync reports for the statement.
    /// </summary>
    public async Task<int> PurgeCompletedQueueItemsAsync(
        DateTimeOffset olderThanUtc,
        int maxBatchSize = 1000,
        CancellationToken ct = default)
    {
        // Batch size is clamped to 1 to 5000, e.g. 0 becomes 1 and 10000 becomes 5000; it is
        // inlined into the SQL as an integer rather than bound.
        var limit = Math.Clamp(maxBatchSize, 1, 5000);
        // Per-dialect batching: PostgreSQL deletes via a CTE with USING,
        // SQL Server deletes through a TOP-limited CTE, and everything else
        // uses a LIMIT-ed subquery.
        string sql = _dialect switch
        {
            StorageProviderType.PostgreSql => $"""
                WITH doomed AS (
                    SELECT queue_id FROM {T(QueueTable)}
                    WHERE status IN (@sDel, @sRej, @sExp, @sCan)
                      AND completed_at_utc IS NOT NULL
                      AND completed_at_utc < @cut
                    ORDER BY completed_at_utc ASC
                    LIMIT {limit}
                )
                DELETE FROM {T(QueueTable)}
                USING doomed
                WHERE {T(QueueTable)}.queue_id = doomed.queue_id
                """,
            StorageProviderType.SqlServer => $"""
                WITH doomed AS (
                    SELECT TOP ({limit}) queue_id FROM {T(QueueTable)}
                    WHERE status IN (@sDel, @sRej, @sExp, @sCan)
                      AND completed_at_utc IS NOT NULL
                      AND completed_at_utc < @cut
                    ORDER BY completed_at_utc ASC
                )
                DELETE FROM doomed
                """,
            _ => $"""
                DELETE FROM {T(QueueTable)}
                WHERE queue_id IN (
                    SELECT queue_id FROM {T(QueueTable)}
                    WHERE status IN (@sDel, @sRej, @sExp, @sCan)
                      AND completed_at_utc IS NOT NULL
                      AND completed_at_utc < @cut
                    ORDER BY completed_at_utc ASC
                    LIMIT {limit}
                )
                """
        };
        // The four bound statuses are the same set IsTerminalQueueState accepts; rows without
        // completed_at_utc are never deleted.
        return await ExecAsync(sql,
            [
                ("@sDel", PS("delivered")),
                ("@sRej", PS("rejected_eop")),
                ("@sExp", PS("expired")),
                ("@sCan", PS("cancelled")),
                ("@cut", PT(olderThanUtc)),
            ],
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes waiting items due immediately by setting them to queued with next attempt at nowUtc;
    /// processing and terminal rows are not touched.
    /// </summary>
    public Task ReleaseNowAsync(
        Guid domainId,
        Guid? queueId,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        var ps = new List<(string, ParamSpec)>
        {
            ("@dom", PG(domainId)),
            ("@now", PT(nowUtc)),
            ("@sQueued", PS("queued")),
            ("@sDeferred", PS("deferred")),
        };
        // Without a queue id, every queued or deferred item of the domain is released.
        var idClause = string.Empty;
        if (queueId.HasValue)
        {
            // The id is added alongside the domain filter, so an id belonging to another domain
            // matches no row.
            idClause = " AND queue_id = @qid";
            ps.Add(("@qid", PG(queueId.Value)));
        }
        var sql =
            $"""
             UPDATE {T(QueueTable)}
             SET status = @sQueued,
                 next_attempt_at_utc = @now
             WHERE domain_id = @dom
               AND status IN (@sQueued, @sDeferred){idClause}
             """;
        return ExecAsync(sql, ps, ct);
    }

    public async Task<IReadOnlyList<BackupMxQueueItem>> ListQueueItemsAsync(
        Guid domainId,
        string? statusFilter = null,
        int limit = 200,
        CancellationToken ct = default)
    {
        // Clamps the page to 1 to 1000 rows, e.g. 0 gives 1.
        var take = Math.Clamp(limit, 1, 1000);
        var ps = new List<(string, ParamSpec)>
        {
            ("@dom", PG(domainId)),
            ("@sQueued", PS("queued")),
            ("@sDeferred", PS("deferred")),
            ("@sProc", PS("processing")),
        };
        var statusClause = string.Empty;
        if (!string.IsNullOrWhiteSpace(statusFilter))
        {
            var f = statusFilter.Trim().ToLowerInvariant();
            // "pending" is an alias covering the three non-terminal statuses; any other value
            // matches exactly after lowercasing, e.g. "Delivered" matches "delivered".
            if (f == "pending")
            {
                statusClause = " AND status IN (@sQueued, @sDeferred, @sProc)";
            }
            else
            {
                statusClause = " AND status = @st";
                ps.Add(("@st", PS(f)));
            }
        }
        // Pending items sort first, VIP items first within each group, then oldest created, with
        // queue_id as the final tiebreaker.
        var sql =
            $"""
             SELECT {Top(take)}{QueueCols}
             FROM {T(QueueTable)}
             WHERE domain_id = @dom{statusClause}
             ORDER BY CASE WHEN status IN (@sQueued, @sDeferred, @sProc) THEN 0 ELSE 1 END ASC,
                      is_vip DESC,
                      created_at_utc ASC,
                      queue_id ASC{Limit(take)}
             """;
        return await QueryAsync(sql, ps, MapQueueItem, ct).ConfigureAwait(false);
    }
}
