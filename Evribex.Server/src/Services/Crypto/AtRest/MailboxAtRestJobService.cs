/*
 * Runs per-account encryption of stored mail as a hosted background worker. Start and
 * ResumeInterruptedAsync write principals to a channel. ExecuteAsync reads that channel and hands
 * each principal to RunAsync, which collects every live message and passes each one to
 * EncryptOneAsync. The _jobs map holds mutable status objects that Start, Cancel, the work loop
 * and the periodic flusher all read and change, and _file saves snapshots of that map. The
 * constructor must reload the file before ExecuteAsync runs, because ResumeInterruptedAsync
 * re-enqueues only the ids collected at that point.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.MailCrypto;
using Evribex.Storage;

namespace Evribex.Server.Services.Crypto.AtRest;

/// <summary>
/// Background encryption at rest of existing mailboxes. One FIFO queue, and the jobs run one
/// after another. Job state is kept on disk. A job that a restart interrupted is queued again.
/// A message that is already encrypted is not encrypted a second time. The check reads the
/// stored message, not a flag in memory. The old BLOB is deleted only when no reference to it
/// is left. It must also be outside legal hold and retention, and it must not be referenced
/// outside mail (<see cref="IBlobReferenceGuard"/>).
/// </summary>
public sealed class MailboxAtRestJobService : BackgroundService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly MailboxAtRestService atRest;
    private readonly IMailStore store;
    private readonly IBlobStore blobs;
    private readonly ISearchEngine search;
    private readonly IMailEventBus bus;
    private readonly ILogger<MailboxAtRestJobService> logger;
    private readonly IBlobReferenceGuard? refGuard;
    /// <summary>
    /// Unbounded, so TryWrite in Start and ResumeInterruptedAsync is not rejected while the writer
    /// is open. SingleReader matches the one work loop in ExecuteAsync.
    /// </summary>
    private readonly Channel<Principal> _queue =
        Channel.CreateUnbounded<Principal>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Keyed by principal id, so each account has at most one status at a time. A new Start
    /// replaces a finished entry and keeps no history.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AtRestJobStatus> _jobs = new();
    private readonly DebouncedJsonFile<Dictionary<Guid, AtRestJobStatus>> _file;
    /// <summary>
    /// Filled only in the constructor, and drained by ResumeInterruptedAsync under a lock on the
    /// list itself.
    /// </summary>
    private readonly List<Guid> _toResume = [];

    public MailboxAtRestJobService(MailboxAtRestService atRest, IMailStore store, IBlobStore blobs,
        ISearchEngine search, IMailEventBus bus, IOptions<StorageOptions> storage,
        ILogger<MailboxAtRestJobService> logger, IBlobReferenceGuard? refGuard = null)
    {
        this.refGuard = refGuard;
        this.atRest = atRest;
        this.store = store;
        this.blobs = blobs;
        this.search = search;
        this.bus = bus;
        this.logger = logger;
        // The snapshot delegate copies _jobs into a new dictionary each time the file is saved.
        _file = new DebouncedJsonFile<Dictionary<Guid, AtRestJobStatus>>(
            Path.Combine(storage.Value.DataDirectory, "mail-crypto", "at-rest-jobs.json"),
            () => new(_jobs),
            logger,
            Json,
            TimeSpan.FromSeconds(3));
        var loaded = _file.Load();
        if (loaded != null)
        {
            // An interrupted job is queued again. A "queued" job was still waiting, and a
            // "running" job was in progress.
            foreach (var (id, job) in loaded)
            {
                if (job.State is "queued" or "running")
                {
                    // Example: a job saved as running with Resumed 1 reloads as queued with
                    // Resumed 2, its finish time cleared and its id added to _toResume.
                    job.State = "queued";
                    job.Resumed++;
                    job.ResumedUtc = DateTimeOffset.UtcNow;
                    job.FinishedUtc = null;
                    _toResume.Add(id);
                }

                // Done, failed and cancelled jobs are restored unchanged, so Status still reports
                // them after a restart.
                _jobs[id] = job;
            }
        }
    }

    /// <summary>
    /// Returns the live status object, whose fields keep changing while the job runs.
    /// </summary>
    public AtRestJobStatus? Status(Guid principalId)
        => _jobs.TryGetValue(principalId, out var job) ? job : null;

    /// <summary>Start encrypting the mailbox without waiting. <c>false</c>: work for this
    /// account is already queued or is running.</summary>
    public bool Start(Principal p)
    {
        // A done, failed or cancelled entry does not block a new start. It is replaced by a fresh
        // status below.
        if (_jobs.TryGetValue(p.Id, out var existing) &&
            existing.State is "queued" or "running")
            return false;
        // The status is stored before the principal reaches the channel, so the work loop finds an
        // entry for it.
        _jobs[p.Id] = new AtRestJobStatus();
        _file.MarkDirty();
        return _queue.Writer.TryWrite(p);
    }

    /// <summary> Cancel queuing/execution. <c>false</c>: no active job for the account.</summary>
    public bool Cancel(Guid principalId)
    {
        if (!_jobs.TryGetValue(principalId, out var job) ||
            job.State is not ("queued" or "running"))
            return false;
        // A running job sees this flag between messages in RunAsync, so the message in progress
        // still finishes.
        job.CancelRequested = true;
        if (job.State == "queued")
        {
            // The work loop checks the mark before it starts an account, so a job in the
            // queue is cancelled at once.
            job.State = "cancelled";
            job.FinishedUtc = DateTimeOffset.UtcNow;
        }
        _file.MarkDirty();
        return true;
    }

    /// <summary>
    /// Marks the file dirty first, so a save happens even when nothing changed since the last one.
    /// </summary>
    public void Flush()
    {
        _file.MarkDirty();
        _file.Flush();
        atRest.Counter.Flush();
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels the stopping token and waits for ExecuteAsync, so the final flush
        // captures the state the work loop left behind.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        Flush();
    }

    public override void Dispose()
    {
        _file.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Queue the interrupted jobs again in their order. If the account no longer exists, the
    /// job becomes "failed" so that it does not stay queued forever.
    /// </summary>
    public async Task ResumeInterruptedAsync(CancellationToken ct)
    {
        List<Guid> ids;
        // The list is copied and cleared under the lock, so a second call finds it empty and
        // cannot enqueue the same accounts twice.
        lock (_toResume)
        {
            ids = [.. _toResume];
            _toResume.Clear();
        }

        foreach (var id in ids)
        {
            // A job that was cancelled after the restart is no longer queued and is skipped.
            if (!_jobs.TryGetValue(id, out var job) || job.State is not "queued")
                continue;
            var p = await store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            // A soft-deleted account is treated the same as a missing one.
            if (p == null || p.DeletedAtUtc != null)
            {
                job.State = "failed";
                job.Error = "ACCOUNT_GONE";
                job.FinishedUtc = DateTimeOffset.UtcNow;
                continue;
            }

            logger.LogInformation(
                "Continuing the at-rest encryption job of {Account} after a restart.", p.Name);
            _queue.Writer.TryWrite(p);
        }

        // Marks the file whenever ids were taken, because some entries may have turned failed
        // above.
        if (ids.Count > 0)
            _file.MarkDirty();
    }

    /// <summary>
    /// Cluster sync and the periodic flush of job state and counters (every 5 seconds) run
    /// beside the work loop. The work loop handles the queued jobs one at a time.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // An error other than cancellation is logged and ends only this task. The work loop keeps
        // running.
        var sync = Task.Run(async () =>
        {
            try
            {
                await atRest.RunClusterSyncAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "Encryption at rest cluster sync stopped.");
            }
        }, stoppingToken);

        // Started with CancellationToken.None, so Task.Run never skips the delegate. The loop
        // itself still ends through stoppingToken.
        var flusher = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
                while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                {
                    // Progress counters change without marking the file, so this marks it every 5
                    // seconds while any job is active. Finished jobs are saved by the work loop
                    // instead.
                    if (_jobs.Values.Any(j => j.State is "queued" or "running"))
                        _file.MarkDirty();
                    try
                    {
                        await atRest.Counter.SyncAsync(stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogDebug(ex, "At-rest counter sync failed.");
                    }
                }
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        try
        {
            // Runs before the channel is read, so resumed accounts queue behind any Start calls
            // made since construction.
            await ResumeInterruptedAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Interrupted at-rest encryption jobs could not be queued again.");
        }

        try
        {
            await foreach (var p in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                if (!_jobs.TryGetValue(p.Id, out var job) || job.CancelRequested)
                    continue;
                try
                {
                    await RunAsync(p, job, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    job.State = "failed";
                    // Only the exception type name is stored, not its message.
                    job.Error = ex.GetType().Name;
                    job.FinishedUtc = DateTimeOffset.UtcNow;
                    logger.LogWarning(ex,
                        "Encrypting the existing mailbox of {PrincipalId} failed.", p.Id);
                }

                // The end of the job, or its failure, is written to the file at once.
                _file.MarkDirty();
                _file.Flush();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The end of the host is not "error".
        }

        // ExecuteAsync returns only after both side tasks have ended.
        await sync.ConfigureAwait(false);
        await flusher.ConfigureAwait(false);
    }

    /// <summary>Encrypting one account: standing, deletion guards, every live message.</summary>
    public async Task RunAsync(Principal p, AtRestJobStatus job, CancellationToken ct)
    {
        job.State = "running";
        job.StartedUtc = DateTimeOffset.UtcNow;
        // Counters are reset, so a resumed job counts from zero over the whole mailbox again.
        job.Processed = job.Total = job.Encrypted = job.AlreadyEncrypted
            = job.SkippedRetention = job.Failed = 0;
        _file.MarkDirty();
        // An account where at-rest encryption is not active fails with NOT_ACTIVE before any
        // message is read.
        if (!await atRest.IsActiveForAsync(p, ct).ConfigureAwait(false))
        {
            job.State = "failed";
            job.Error = "NOT_ACTIVE";
            job.FinishedUtc = DateTimeOffset.UtcNow;
            return;
        }

        var mailboxes = await store.ListMailboxesAsync(p.Id, ct).ConfigureAwait(false);
        // The full list is built before any message is changed, so replacements appended during
        // the run are not visited again and Total is known up front.
        List<(Mailbox Box, MailMessageMeta Meta)> work = [];
        foreach (var box in mailboxes)
        {
            var metas = await store.ListMessagesInMailboxAsync(box.Id, false, ct).ConfigureAwait(false);
            foreach (var meta in metas)
                work.Add((box, meta));
        }

        job.Total = work.Count;
        foreach (var (box, meta) in work)
        {
            // Cancellation takes effect between messages. The counts reached so far are kept.
            if (job.CancelRequested)
            {
                job.State = "cancelled";
                job.FinishedUtc = DateTimeOffset.UtcNow;
                return;
            }

            // Host shutdown throws here without setting an end state. The job stays running in the
            // saved file and is queued again after a restart.
            ct.ThrowIfCancellationRequested();
            try
            {
                var outcome = await EncryptOneAsync(p, box, meta, ct).ConfigureAwait(false);
                switch (outcome)
                {
                    case Outcome.Encrypted:
                        job.Encrypted++;
                        break;
                    case Outcome.AlreadyEncrypted:
                        job.AlreadyEncrypted++;
                        break;
                    case Outcome.Retention:
                        job.SkippedRetention++;
                        break;
                    default:
                        job.Failed++;
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure of a single message is only counted. Examples are a bug, an I/O
                // fault, a reached quota or a full disk. The job goes on with the remaining
                // messages instead of leaving them in plaintext.
                job.Failed++;
                logger.LogDebug(ex,
                    "Message {MessageId} not encrypted at rest: {Reason}",
                    meta.Id, ex.GetType().Name);
            }

            // Rises for every outcome, including failures, so it equals Total when the loop
            // completes.
            job.Processed++;
        }

        job.State = "done";
        job.FinishedUtc = DateTimeOffset.UtcNow;
        // Published only when the job reaches done. Cancelled and NOT_ACTIVE jobs return earlier
        // without an event.
        bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "AtRestMailboxEncrypted",
            $"Existing mailbox of {p.Name} encrypted at rest: {job.Encrypted} encrypted, " +
            $"{job.AlreadyEncrypted} already encrypted, {job.SkippedRetention} under retention, " +
            $"{job.Failed} failed",
            p.TenantId));
    }

    /// Encrypt the blob of a single message indicated by a metadata and write a new metadata.
    private async Task<Outcome> EncryptOneAsync(Principal p, Mailbox box, MailMessageMeta meta,
        CancellationToken ct)
    {
        // A soft-deleted message is left alone and counted as already encrypted.
        if (meta.DeletedAtUtc != null)
            return Outcome.AlreadyEncrypted;
        // Example: a message retained until a day ahead returns Retention and keeps its plaintext
        // blob. A retention date in the past does not block it.
        if (meta.RetainUntilUtc is { } rp && rp > DateTimeOffset.UtcNow)
            return Outcome.Retention;
        var oldBlob = await store.GetBlobDescriptorAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        // Also held back by legal hold, or by any lock mode other than None whose retention time
        // lies ahead. A missing descriptor passes this check.
        if (oldBlob is { LegalHold: true } ||
            (oldBlob is { LockMode: not BlobLockMode.None, RetainUntilUtc: { } rv }
             && rv > DateTimeOffset.UtcNow))
            return Outcome.Retention;
        // A blob absent from the store yields Failed, not an exception.
        var stream = await blobs.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        if (stream == null)
            return Outcome.Failed;
        MimeKit.MimeMessage mime;
        await using (stream)
        {
            mime = await MimeKit.MimeMessage.LoadAsync(stream, ct).ConfigureAwait(false);
        }

        if (MailboxAtRestEncryptor.IsAlreadyEncrypted(mime))
            return Outcome.AlreadyEncrypted;
        var encrypted = await atRest.EncryptForStorageAsync(p, mime, ct).ConfigureAwait(false);
        if (encrypted == null)
            return Outcome.Failed;
        // The encrypted bytes become a new blob, and its reference is recorded before any metadata
        // points at it.
        var desc = await blobs.PutAsync(new MemoryStream(encrypted.Raw),
            new BlobWriteRequest(), ct).ConfigureAwait(false);
        await store.UpsertBlobRefAsync(desc, ct).ConfigureAwait(false);
        // The copy gets a new id, Uid and ModSeq zero, the new hash, size and subject, no
        // attachments, OCR pending and no chain hash. It is written before the old message is
        // removed, so a failure in between leaves both messages rather than neither.
        var newMeta = await store.AppendMessageAsync(meta with
        {
            Id = Guid.CreateVersion7(),
            Uid = 0,
            ModSeq = 0,
            BlobSha256Hex = desc.Sha256Hex,
            SizeBytes = encrypted.Raw.LongLength,
            Subject = encrypted.Mime.Subject ?? string.Empty,
            HasAttachments = false,
            OcrStatus = OcrIndexStatus.Pending,
            IntegrityChainHashHex = null,
            CreatedAtUtc = DateTimeOffset.UtcNow,
        }, ct).ConfigureAwait(false);
        // Built from the returned metadata. The last three text values are passed empty.
        await search.IndexMessageAsync(new IndexedDocument(
            newMeta.Id, p.Id, box.Id, newMeta.Uid, newMeta.InternalDateUtc, newMeta.SizeBytes,
            newMeta.FromAddress, newMeta.ToAddresses, newMeta.CcAddresses, newMeta.Subject,
            string.Empty, string.Empty, string.Empty), ct).ConfigureAwait(false);
        // The old message leaves the index and the store only after its replacement is indexed.
        // The expunge event carries the old Uid and ModSeq.
        await search.RemoveMessageAsync(meta.Id, ct).ConfigureAwait(false);
        await store.SoftDeleteOrExpungeAsync(meta.Id, hardDelete: true, ct).ConfigureAwait(false);
        bus.Publish(new MessageExpungedEvent(p.Id, box.Id, meta.Uid, meta.ModSeq));
        // Example: if another message still shares the old blob, remaining is 1 and the blob
        // stays. A missing descriptor or any lock mode other than None also keeps it.
        var remaining = await store.DecrementBlobRefAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        if (remaining <= 0
            && oldBlob is { LegalHold: false, LockMode: BlobLockMode.None }
            && (refGuard == null
                || !await refGuard.IsReferencedOutsideMailAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false)))
        {
            await blobs.DeleteAsync(meta.BlobSha256Hex, bypassGovernanceRetention: false, ct).ConfigureAwait(false);
        }
        return Outcome.Encrypted;
    }

    /// <summary>
    /// Per-message result that RunAsync maps onto the job counters.
    /// </summary>
    private enum Outcome
    {
        Encrypted,
        AlreadyEncrypted,
        Retention,
        Failed,
    }
}
