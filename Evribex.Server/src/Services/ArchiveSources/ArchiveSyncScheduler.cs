/*
 * Drives the periodic pull of external archive mailboxes. ExecuteAsync waits briefly at startup,
 * then loops: when enabled it runs a round through RunDueAsync, then waits TickSeconds, a wait
 * that Wake can cut short. A round proceeds only on the node holding the cluster leader lock; it
 * lists due non-journal mailboxes and runs them concurrently through RunMailboxAsync. That method
 * pages the source's connector, saves the cursor after every page and sets the next due time from
 * the outcome (ok, partial, backoff or failed). Consecutive failures drive an exponential backoff
 * and a single alert, and old run history is purged at most every 12 hours per scheduler instance.
 */
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Services.Operations;
using Evribex.Storage.Archive;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>
/// The connector scheduler: a lease-fenced <c>BackgroundService</c> pulling
/// due mailboxes, running each through its source's connector, and backing
/// off on failure.
/// </summary>
public sealed class ArchiveSyncScheduler : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>The fleet-mutual-exclusion lock id — one sweep fleet-wide.</summary>
    public const long LeaderLockId = 8555202691;

    /// <summary>Backoff ceiling while a provider is throttling or down.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);

    private readonly ArchiveSourceService _sources;
    private readonly IClusterCoordinator _cluster;
    private readonly IServiceProvider _services;
    private readonly IOptions<ArchiveSourcesOptions> _options;
    private readonly ILogger<ArchiveSyncScheduler> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Binary wake signal with initial count 0 and maximum 1, so any number of Wake calls between
    /// ticks collapse into one early round.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// In-memory and per instance; MinValue makes the first round this node leads run a purge.
    /// </summary>
    private DateTimeOffset _lastPurge = DateTimeOffset.MinValue;

    public ArchiveSyncScheduler(ArchiveSourceService sources, IClusterCoordinator cluster, IServiceProvider services,
        IOptions<ArchiveSourcesOptions> options, ILogger<ArchiveSyncScheduler> logger, TimeProvider? time = null)
    {
        _sources = sources;
        _cluster = cluster;
        _services = services;
        _options = options;
        _logger = logger;
        // Injectable clock for delays, timestamps and due times; defaults to the system clock.
        _time = time ?? TimeProvider.System;
        // Each RunRequested event from the source service wakes the loop early instead of waiting
        // out the tick.
        _sources.RunRequested += Wake;   // "Synchroniser maintenant"
    }

    /// <summary>Wakes the scheduler early (a manual run request).</summary>
    public void Wake()
    {
        // The count check avoids the exception in the usual case; the catch covers two concurrent
        // callers both seeing 0, where the second Release would exceed the maximum of 1.
        if (_wake.CurrentCount == 0) try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    protected override async Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        // Startup delay before the first round; cancellation during it ends the service without
        // running a round.
        try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5), _time, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            if (_options.Value.SchedulerEnabled)
            {
                // A failing round is logged and the loop goes on to the next tick; cancellation is
                // not swallowed here.
                try { await RunDueAsync(stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _logger.LogWarning(ex, "Archive sync round failed."); }
            }
            // Waits TickSeconds clamped to 1..3600, or less if Wake releases the semaphore; the
            // result is ignored because a timeout and a wake both lead to the next round.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(_options.Value.TickSeconds, 1, 3600)), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One sweep: the leader takes up to <c>BatchSize</c> due
    /// mailboxes across the <c>MaxConcurrency</c>-bounded worker pool, then
    /// purges old runs.</summary>
    public async Task<int> RunDueAsync(CancellationToken ct)
    {
        // The lease is disposed when the method returns, so leadership is held only for the length
        // of one sweep.
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, ct).ConfigureAwait(false);
        // -1 tells a standby node apart from a leader that found 0 due mailboxes.
        if (lease is null) return -1; // standby
        var o = _options.Value;
        DateTimeOffset now = _time.GetUtcNow();
        // Journal sources are fed by their own ingress, not polled; the store
        // query leaves them out so they never occupy the batch.
        var due = await _sources.Store.ListDueMailboxesAsync(now, Math.Clamp(o.BatchSize, 1, 1000),
            ["Journal"], ct).ConfigureAwait(false);
        if (due.Count > 0)
        {
            // All tasks are created at once and wait on this gate, so with 100 due mailboxes and
            // MaxConcurrency 4 at most 4 runs are in progress at a time.
            using var gate = new SemaphoreSlim(Math.Clamp(o.MaxConcurrency, 1, 64));
            var work = due.Select(async m =>
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                // Per-mailbox exceptions are logged so one mailbox never fails the batch;
                // RunMailboxAsync records its own connector failures, so this mostly sees errors
                // from its store reads and writes.
                try { await RunMailboxAsync(m, "schedule", ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _logger.LogWarning(ex, "Archive sync of mailbox {Mailbox} failed.", m.Id); }
                finally { gate.Release(); }
            }).ToList();
            // A cancellation escaping any task propagates out of the sweep, and the purge below is
            // then skipped.
            await Task.WhenAll(work).ConfigureAwait(false);
        }
        // _lastPurge is set before the call, so a failing purge waits for the next 12-hour window.
        // Example: RunHistoryDays 90 purges runs older than now minus 90 days.
        if (now - _lastPurge > TimeSpan.FromHours(12))
        {
            _lastPurge = now;
            try { await _sources.Store.PurgeRunsAsync(now.AddDays(-Math.Clamp(o.RunHistoryDays, 1, 3650)), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _logger.LogWarning(ex, "Purging the archive run history failed."); }
        }
        return due.Count;
    }

    /// <summary>One mailbox's connector run — bounded per run by pages and
    /// wall clock, and recorded.  Public so "Synchroniser maintenant" can drive
    /// one mailbox through the same path.</summary>
    public async Task<ArchiveSyncRunRecord> RunMailboxAsync(ArchivedMailboxRecord mailbox, string trigger, CancellationToken ct)
    {
        var o = _options.Value;
        var source = await _sources.Store.GetSourceAsync(mailbox.SourceId, ct).ConfigureAwait(false);
        var run = new ArchiveSyncRunRecord
        {
            SourceId = mailbox.SourceId, MailboxId = mailbox.Id, TenantId = mailbox.TenantId,
            Trigger = trigger, StartedUtc = _time.GetUtcNow(), Node = _cluster.NodeId,
        };
        // The returned record has never been saved and carries no status.
        if (source is null) return run;                     // deleted between the query and here

        var connector = _sources.ConnectorFor(ArchiveSourceService.KindOf(source));
        // Missing connector: a failed run is stored and the mailbox is pushed an hour out without
        // raising ConsecutiveFailures, so neither the backoff nor the alert grows from it.
        if (connector is null)
        {
            run.Status = "failed"; run.Error = $"No connector for {source.Kind} is installed on this server.";
            run.FinishedUtc = _time.GetUtcNow();
            // Outcome writes use CancellationToken.None so they are stored even if the sweep's
            // token is cancelled.
            await _sources.Store.SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
            await _sources.Store.UpdateMailboxSyncAsync(mailbox.Id,
                new ArchivedMailboxSyncState(mailbox.Cursor, mailbox.LastSyncUtc, _time.GetUtcNow().AddHours(1), "failed", run.Error, mailbox.ConsecutiveFailures),
                CancellationToken.None).ConfigureAwait(false);
            return run;
        }

        await _sources.Store.SaveRunAsync(run, ct).ConfigureAwait(false);   // a running row, visible while it goes
        var mref = ArchiveSourceService.ToRef(mailbox);
        // Advances only when a page returns a non-null NextCursor; otherwise the next page starts
        // from the same position.
        string cursor = mailbox.Cursor;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool more = false;
        TimeSpan? retryAfter = null;
        var warnings = new List<string>();
        try
        {
            // Inside the try, so a failing principal setup finishes the running row as failed.
            await _sources.Sink.EnsurePrincipalAsync(mailbox, ct).ConfigureAwait(false);
            var ctx = _sources.ContextFor(source);
            // At least one page even when MaxPagesPerRun is 0 or negative. If the page limit is
            // what ends the loop, more stays true and the run ends as partial.
            for (int page = 0; page < Math.Max(1, o.MaxPagesPerRun); page++)
            {
                ct.ThrowIfCancellationRequested();
                var r = await connector.SyncAsync(ctx, mref, cursor, _sources.Sink, ct).ConfigureAwait(false);
                run.Stored += r.Stored; run.Duplicates += r.Duplicates; run.Rejected += r.Rejected;
                // At most five connector warnings are kept; the throttling notice inserted later
                // can make a sixth.
                if (!string.IsNullOrWhiteSpace(r.Warning) && warnings.Count < 5) warnings.Add(r.Warning!);
                if (r.NextCursor is not null) cursor = r.NextCursor;
                // Only the last page's MoreAvailable and RetryAfter decide the outcome.
                more = r.MoreAvailable; retryAfter = r.RetryAfter;
                // A cursor saved per page survives a crash and keeps a long
                // backfill resumable.
                await _sources.Store.UpdateMailboxSyncAsync(mailbox.Id,
                    new ArchivedMailboxSyncState(cursor, _time.GetUtcNow(), _time.GetUtcNow().AddMinutes(1), "running", null, mailbox.ConsecutiveFailures),
                    CancellationToken.None).ConfigureAwait(false);
                if (retryAfter is not null || !more) break;
                // Checked after each page, so a run can exceed RunBudgetSeconds by up to one
                // page's duration.
                if (clock.Elapsed.TotalSeconds >= Math.Max(1, o.RunBudgetSeconds)) break;   // budget: next tick continues
            }
            DateTimeOffset finished = _time.GetUtcNow();
            string status;
            DateTimeOffset nextDue;
            // Next due time by outcome: throttled waits RetryAfter clamped to 1 s..6 h (RetryAfter
            // 90 s gives finished + 90 s); data left is due at once so the next tick continues;
            // drained waits ScheduleMinutes, at least 5.
            if (retryAfter is TimeSpan ra)
            {
                status = "backoff";
                nextDue = finished + Clamp(ra, TimeSpan.FromSeconds(1), MaxBackoff);
                warnings.Insert(0, $"Provider asked to wait {Math.Ceiling(ra.TotalSeconds)} s (throttling).");
            }
            else if (more) { status = "partial"; nextDue = finished; }   // budget hit: continue next tick
            else { status = "ok"; nextDue = finished.AddMinutes(Math.Max(5, source.ScheduleMinutes)); }
            run.Status = status; run.Warning = warnings.Count == 0 ? null : string.Join(" | ", warnings);
            run.FinishedUtc = finished;
            // Every outcome in this branch, backoff included, resets ConsecutiveFailures on the
            // mailbox and the failure count on the source.
            await _sources.Store.UpdateMailboxSyncAsync(mailbox.Id,
                new ArchivedMailboxSyncState(cursor, finished, nextDue, status, run.Warning, ConsecutiveFailures: 0),
                CancellationToken.None).ConfigureAwait(false);
            await _sources.Store.UpdateSourceRunAsync(source.Id, finished, status, null, 0, CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only an OperationCanceledException from the caller's token lands here; any other one
            // falls to the general catch and counts as a failure. The mailbox is due at once with
            // its failure count unchanged, and rethrowing stops the sweep.
            run.Status = "partial"; run.Warning = "Stopped (server shutdown); resumes from the saved cursor.";
            run.FinishedUtc = _time.GetUtcNow();
            await _sources.Store.UpdateMailboxSyncAsync(mailbox.Id,
                new ArchivedMailboxSyncState(cursor, _time.GetUtcNow(), _time.GetUtcNow(), "partial", run.Warning, mailbox.ConsecutiveFailures),
                CancellationToken.None).ConfigureAwait(false);
            await _sources.Store.SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // A bad account never blocks the others: the next due time is
            // pushed out exponentially, not the next sweep.
            int fails = mailbox.ConsecutiveFailures + 1;
            DateTimeOffset finished = _time.GetUtcNow();
            run.Status = "failed"; run.Error = ArchiveSourceService.SafeError(ex);
            run.FinishedUtc = finished;
            // Example: a third failure in a row gives BackoffFor(3) = 4 minutes.
            DateTimeOffset nextDue = finished + BackoffFor(fails);
            _logger.LogWarning("Archive sync of {Address} (source {Source}) failed ({Fails} in a row): {Error}",
                mailbox.Address, source.Name, fails, run.Error);
            // Keeps the cursor reached so far, but the LastSyncUtc the mailbox had when the run
            // started.
            await _sources.Store.UpdateMailboxSyncAsync(mailbox.Id,
                new ArchivedMailboxSyncState(cursor, mailbox.LastSyncUtc, nextDue, "failed", run.Error, fails),
                CancellationToken.None).ConfigureAwait(false);
            await _sources.Store.UpdateSourceRunAsync(source.Id, finished, "failed", $"{mailbox.Address}: {run.Error}", fails, CancellationToken.None).ConfigureAwait(false);
            // Equality, not at-least, so the alert fires once as the count crosses the threshold;
            // it can fire again only after a success resets the count. A threshold below 1 acts as
            // 1.
            if (fails == Math.Max(1, o.AlertAfterFailures))
                await AlertAsync(source, mailbox, fails, run.Error!, CancellationToken.None).ConfigureAwait(false);
        }
        // Reached after success or an ordinary failure; the shutdown path saved its run and
        // rethrew earlier.
        await _sources.Store.SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
        return run;
    }

    /// <summary>Exponential backoff for a failing mailbox: min(6 h,
    /// 1 min x 2^min(fails-1, 20)), at least 1 min.</summary>
    public static TimeSpan BackoffFor(int consecutiveFailures)
    {
        // Examples: 1 failure gives 2^0 = 1 min, 4 give 8 min, 10 give 512 min, capped at 360 min.
        // The exponent cap of 20 bounds Pow, and 0 or fewer failures give 1 min.
        double minutes = Math.Pow(2, Math.Clamp(consecutiveFailures - 1, 0, 20));
        return Clamp(TimeSpan.FromMinutes(minutes), TimeSpan.FromMinutes(1), MaxBackoff);
    }

    private static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) => v < min ? min : v > max ? max : v;

    /// <summary>Once, when a mailbox first crosses the threshold — published on
    /// the event bus and sent to the enabled ops-alert targets.</summary>
    private async Task AlertAsync(ArchiveSourceRecord source, ArchivedMailboxRecord mailbox, int fails, string error, CancellationToken ct)
    {
        string subject = $"evribex archive sync failing: {source.Name}";
        string body = $"The archive sync of {mailbox.Address} (source '{source.Name}', {source.Kind}) failed {fails} times in a row on {_cluster.NodeId}: {error}";
        // Published even when ops alerts are off; with no bus registered nothing is published.
        _services.GetService<IMailEventBus>()?.Publish(new MailServerEvent(_time.GetUtcNow(), "ArchiveSyncFailing", body, source.TenantId));
        try
        {
            var ops = _services.GetService<OpsAlertService>();
            var dispatcher = _services.GetService<IOpsAlertDispatcher>();
            // Ops alert services are optional; when either is missing or alerts are disabled,
            // dispatch is skipped without a log entry.
            if (ops is null || dispatcher is null || !ops.Settings.Enabled) return;
            var n = new OpsAlertNotification("fired", Guid.Empty, "Archive sync", "archive.sync",
                "Archive sync", "=", 0, fails, "warning", _cluster.NodeId, _time.GetUtcNow(), subject, body);
            // Targets are sent to one at a time; an exception from one send ends the loop, is
            // logged below, and the remaining targets are not sent to.
            foreach (var t in ops.Settings.Targets.Where(t => t.Enabled))
                await dispatcher.SendAsync(t, n, ops.Settings.MailSenderPrincipalId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        { _logger.LogWarning(ex, "Archive sync alert could not be sent."); }
    }
}
