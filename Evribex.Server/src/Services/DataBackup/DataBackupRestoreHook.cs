/*
 * Runs a whole-server data restore in the background and persists its progress as a JSON job file.
 * RestoreFromAsync opens the backup and decides whether to resume a failed run of the same
 * location and version. It then saves the job, starts RunAsync on the thread pool and returns at
 * once. RunCoreAsync copies every blob first, then restores each unit in catalog order, skipping
 * units already listed in UnitsDone and saving after each one. Both paths end with a final status
 * and an audit entry. CurrentJob loads the file lazily once and turns a stale "running" status
 * into a failed, INTERRUPTED one, which is what allows a resume.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Storage;

namespace Evribex.Server.Services.DataBackup;

/// <summary>Wires the data-backup restore into the first-run restore service. The job state lives in its own file under the
/// data dir (first-run/data-restore.json).</summary>
public sealed class DataBackupRestoreHook : IDataBackupRestoreHook
{
    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly DataBackupServerRestore _restore;
    private readonly IServiceProvider _services;
    private readonly ILogger<DataBackupRestoreHook> _logger;
    private readonly Lock _lock = new();
    private readonly string _path;
    /// <summary>
    /// In-memory copy of the job file; it is trustworthy only once _loaded is true.
    /// </summary>
    private DataRestoreJobStatus? _job;
    private bool _loaded;
    /// <summary>
    /// The background run started by RestoreFromAsync; a task that is not yet complete blocks
    /// further starts.
    /// </summary>
    private Task? _running;

    public DataBackupRestoreHook(DataBackupServerRestore restore, IServiceProvider services, IOptions<StorageOptions> storage,
        ILogger<DataBackupRestoreHook> logger)
    {
        _restore = restore;
        _services = services;
        _logger = logger;
        _path = Path.Combine(storage.Value.DataDirectory, "first-run", "data-restore.json");
    }

    public bool IsAvailable => true;

    public DataRestoreJobStatus? CurrentJob
    {
        get
        {
            lock (_lock)
            {
                // Reads the file only on the first access. An unreadable or malformed file counts
                // as no job rather than failing the caller.
                if (!_loaded)
                {
                    _loaded = true;
                    try
                    {
                        if (File.Exists(_path))
                            _job = JsonSerializer.Deserialize<DataRestoreJobStatus>(File.ReadAllText(_path), Json);
                    }
                    catch (Exception ex) when (ex is IOException or JsonException)
                    {
                        _job = null;
                    }

                    // A run from a previous process that is no longer running and not completed lost its runner in a
                    // server restart: mark it interrupted so the next start continues where it stopped.
                    if (_job is { Status: "running" })
                    {
                        _job.Status = "failed";
                        _job.ErrorCode = "INTERRUPTED";
                        _job.Error = "The data restore was interrupted (server stopped); start it again to continue.";
                    }
                }

                return _job;
            }
        }
    }

    private void Save(DataRestoreJobStatus job)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a .tmp file and then moving it over the target means _path is only ever
            // replaced by a fully written file, never by a partial one.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(job, Json));
            File.Move(_path + ".tmp", _path, overwrite: true);
            // Setting _loaded keeps a later CurrentJob from reloading the file and wrongly marking
            // this live "running" job as interrupted.
            _job = job;
            _loaded = true;
        }
    }

    public async Task<DataRestoreHookResult> RestoreFromAsync(string location, string passphrase, Principal? actor, CancellationToken ct,
        DataRestoreHookOptions? options = null)
    {
        // Only one run per process; this early check spares opening the backup, and the check
        // under the lock below decides between two calls arriving together.
        if (_running is { IsCompleted: false })
            return new DataRestoreHookResult(false, false, "A data restore is already running.", "RUN_IN_PROGRESS", CurrentJob?.Id);
        DataBackupRestoreSession session;
        try
        {
            session = await _restore.OpenAsync(location, null, passphrase, ct, options?.AllowUnsigned ?? false);
        }
        catch (DataBackupRestoreException ex)
        {
            // Only the NOT_AVAILABLE code is renamed; every other restore code is passed through
            // unchanged.
            return new DataRestoreHookResult(false, false, ex.Message, ex.Code == "NOT_AVAILABLE" ? "DATA_BACKUP_NOT_AVAILABLE" : ex.Code);
        }
        catch (InvalidDataException ex)
        {
            return new DataRestoreHookResult(false, false, ex.Message, "INVALID_BACKUP");
        }

        // Continue an interrupted run of the same backup version (same location) instead of restarting from scratch.
        var prev = CurrentJob;
        // A resume needs a failed previous job with the same trimmed location and the same catalog
        // id that OpenAsync chose, since no version was requested. For example, if a previous
        // failed job has UnitsDone [a] for that version, the new job keeps its id and skips a. A
        // previous job with status "ok" is never resumed.
        var resume = prev is { Status: "failed" } && prev.Location == location.Trim() && prev.VersionId == session.Catalog.Id;

        // Blob counters start at zero even when resuming, because the blob phase always runs
        // again. Blobs that are already stored are counted as present, not copied.
        var job = new DataRestoreJobStatus
        {
            Id = resume ? prev!.Id : Guid.NewGuid().ToString("N")[..12],
            Location = location.Trim(),
            VersionId = session.Catalog.Id,
            StartedUtc = DateTimeOffset.UtcNow,
            SignatureValid = session.SignatureValid,
            SigningKeyId = session.SigningKeyId,
            UnitsDone = resume ? prev!.UnitsDone : []
        };
        lock (_lock)
        {
            // Checked again under the lock so that only one of two calls arriving together starts
            // a run. The loser disposes its session to wipe its keys.
            if (_running is { IsCompleted: false })
            {
                session.Dispose();
                return new DataRestoreHookResult(false, false, "A data restore is already running.", "RUN_IN_PROGRESS", CurrentJob?.Id);
            }
            Save(job);
            // The run uses the host's stopping token, not the caller's ct, so it outlives the
            // request but is still cancelled on shutdown, which ends as INTERRUPTED.
            var stopping = _services.GetService<IHostApplicationLifetime>()?.ApplicationStopping ?? CancellationToken.None;
            _running = Task.Run(() => RunAsync(session, job, stopping, options?.OnFinished), CancellationToken.None);
        }
        var sig = session.SigningKeyId is { } key ? $", catalog signed with key {key}" : ", catalog NOT signed (allowed explicitly)";
        return new DataRestoreHookResult(true, true, null, null, job.Id,
            $"Data restore of version {session.Catalog.Id} ({session.Catalog.Blobs.Count} blob(s), {session.Catalog.Database.Tables.Count} table(s){sig}) started" +
            (resume ? " (continuing the interrupted run)" : string.Empty) + ".");
    }

    /// <summary>The running restore task, or a completed task when none runs.</summary>
    public Task WaitAsync() => _running ?? Task.CompletedTask;

    private async Task RunAsync(DataBackupRestoreSession session, DataRestoreJobStatus job, CancellationToken ct,
        Func<DataRestoreJobStatus, Task>? onFinished)
    {
        // RunCoreAsync records its own failures in the job, so onFinished still runs after a
        // failed restore. An exception from onFinished is only logged.
        await RunCoreAsync(session, job, ct);
        if (onFinished == null)
            return;
        try
        {
            await onFinished(job);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Follow-up of data restore {Id} failed", job.Id);
        }
    }

    private async Task RunCoreAsync(DataBackupRestoreSession session, DataRestoreJobStatus job, CancellationToken ct)
    {
        // Disposing the session wipes the unwrapped keys on both success and failure.
        using (session)
        {
            try
            {
                job.Phase = "blobs";
                var blobs = await _restore.ListBlobsAsync(session, ct);
                job.BlobsTotal = blobs.Count;
                Save(job);
                foreach (var blob in blobs)
                {
                    ct.ThrowIfCancellationRequested();
                    var copied = await _restore.RestoreBlobAsync(session, blob.Hash, ct);
                    if (copied)
                        job.BlobsRestored++;
                    else
                        job.BlobsPresent++;
                    job.BlobsDone++;
                    // For example, with 250 blobs the job is saved at 100 and 200, and then once
                    // more after the loop.
                    if (job.BlobsDone % 100 == 0)
                        Save(job); // coarse-grained progress: no save per blob on large backups
                }

                Save(job);

                foreach (var unit in DataBackupServerRestore.Units(session.Catalog))
                {
                    // Units finished by an interrupted earlier run are skipped, but they are still
                    // listed in the summary.
                    if (job.UnitsDone.Contains(unit.Id))
                    {
                        job.Summary.Add($"{unit.Id}: done before");
                        continue;
                    }

                    job.Phase = unit.Id;
                    Save(job);
                    var summary = await _restore.RestoreUnitAsync(session, unit.Id, ct);
                    job.UnitsDone.Add(unit.Id);
                    job.Summary.Add($"{unit.Id}: {summary}");
                    // Set as soon as any unit has been restored, so even a later failure leaves
                    // the restart flag recorded.
                    job.RestartRequired = true;
                    Save(job);
                }

                job.Phase = "done";
                job.Status = "ok";
                job.CompletedUtc = DateTimeOffset.UtcNow;
                Save(job);
                _logger.LogWarning(
                    "Data restore {Id} from {Location} (version {Version}) finished: {Restored} blob(s) copied, {Present} present; restart the server so the restored data is loaded",
                    job.Id, job.Location, job.VersionId, job.BlobsRestored, job.BlobsPresent);
                await AuditAsync(job, true);
            }
            catch (Exception ex)
            {
                job.Status = "failed";
                // Cancellation maps to INTERRUPTED, a restore exception keeps its own code, and
                // anything else becomes RESTORE_FAILED.
                job.ErrorCode = ex is OperationCanceledException ? "INTERRUPTED" : ex is DataBackupRestoreException bre ? bre.Code : "RESTORE_FAILED";
                job.Error = ex.Message;
                job.CompletedUtc = DateTimeOffset.UtcNow;
                Save(job);
                _logger.LogError(ex, "Data restore {Id} from {Location} failed in phase {Phase}", job.Id, job.Location, job.Phase);
                await AuditAsync(job, false);
            }
        }
    }

    /// <summary>
    /// Audit errors are logged and never thrown, and the write uses no cancellation token, so the
    /// entry is still attempted during shutdown.
    /// </summary>
    private async Task AuditAsync(DataRestoreJobStatus job, bool ok)
    {
        try
        {
            if (_services.GetService<ConfigAuditWriter>() is { } audit)
                await audit.WriteAsync(FirstRunSetupService.Actor, "data.restore.server", job.Location,
                    ok ? $"version {job.VersionId}: {job.BlobsRestored} blob(s) copied, {job.BlobsPresent} present; {string.Join("; ", job.Summary)}"
                       : $"version {job.VersionId} failed in {job.Phase}: {job.Error}",
                    ok, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Writing the data restore audit entry failed");
        }
    }

    /// <summary>Describes the data restore for the backup documentation.</summary>
    public Task<DataBackupDocumentationInfo> DescribeForDocumentationAsync(Guid? tenantScope, bool english, CancellationToken ct)
        => Task.FromResult(_restore.Describe(tenantScope, english));
}
