/*
 * Manages encrypted mailbox data backups: target configuration, seeding of default schedules,
 * general settings, and the start of backup runs. Settings and run history live in two
 * cluster-replicated JSON stores built in the constructor. InitializeAsync loads both stores
 * before its seeding check, and ListenAsync keeps them in step with other nodes. A manual start
 * passes PreflightAsync, then a background task takes the cluster leader lock and calls RunAsync
 * with leaderHeld set. RunAsync also serves callers that bring no lock: it takes the per-node
 * semaphore, saves the run record before and after ExecuteAsync, and audits and alerts on the
 * outcome.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Storage;
using Evribex.Storage.Sqlite;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Mailbox data backup: full and incremental backups into directory or
/// S3-compatible targets. Backups require the backup key (they are always
/// encrypted); availability follows the shared LicenseFeatureGate. Targets,
/// schedules and the run history are cluster-safe
/// (<see cref="ClusterJsonStateStore{T}"/>). A leader lock serializes runs
/// across nodes.
/// </summary>
public sealed partial class DataBackupService
{
    /// <summary>Cluster-wide single-run lock: only one node may back up at a time.</summary>
    public const long LeaderLockId = 8555202683;
    /// <summary>
    /// The same purpose string is used to protect the S3 secret in SaveTargetAsync and to unprotect
    /// it in OpenTargetAsync.
    /// </summary>
    public const string SecretPurpose = "data-backup-s3-secret";
    /// <summary>
    /// Name of the HttpClient requested from IHttpClientFactory when an S3 target is opened.
    /// </summary>
    public const string HttpClientName = "evribex-data-backup";
    /// <summary>
    /// Cap on the run history in the status document; SaveRunAsync drops the oldest entries beyond
    /// it.
    /// </summary>
    public const int MaxRunRecords = 100;
    public const int MaxVerifyRecords = 50;
    private readonly System.IServiceProvider _services;
    private readonly StorageOptions _storage;
    private readonly IClusterCoordinator _cluster;
    private readonly Microsoft.Extensions.Logging.ILogger<DataBackupService> _logger;
    /// <summary>
    /// Settings and status are each persisted to a JSON file under _root plus a cluster key, and
    /// both use the shared Json options.
    /// </summary>
    private readonly ClusterJsonStateStore<DataBackupSettings> _settings;
    private readonly ClusterJsonStateStore<DataBackupStatusDocument> _status;
    /// <summary>
    /// Per-node single-run gate with one slot; RunAsync takes it without waiting, and IsRunning
    /// reads its free count.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);
    /// <summary>
    /// _root is the data-backup folder under the storage data directory; _tmpDir beneath it is
    /// handed to every opened target store.
    /// </summary>
    private readonly string _root, _tmpDir;
    /// <summary>Last loaded catalog per target.</summary>
    private readonly Dictionary<string, DataBackupCatalog> _catalogCache = new(StringComparer.Ordinal);
    /// <summary>Progress of the current run; null when idle.</summary>
    private volatile DataBackupProgress? _progress;

    /// <summary>Upper bound for the parallel-upload setting.</summary>
    public const int MaxUploadParallelism = 32;

    /// <summary>
    /// Construction only wires paths and store keys; nothing is read from disk or the cluster until
    /// InitializeAsync runs.
    /// </summary>
    public DataBackupService(
        System.IServiceProvider services,
        IOptions<StorageOptions> storage,
        IClusterCoordinator cluster,
        Microsoft.Extensions.Logging.ILogger<DataBackupService> logger)
    {
        _services = services;
        _storage = storage.Value;
        _cluster = cluster;
        _logger = logger;
        _root = Path.Combine(_storage.DataDirectory, "data-backup");
        _tmpDir = Path.Combine(_root, "tmp");
        _settings = new ClusterJsonStateStore<DataBackupSettings>(
            Path.Combine(_root, "settings.json"), "data_backup_settings_v1", "data-backup-settings", cluster, logger, Json);
        _status = new ClusterJsonStateStore<DataBackupStatusDocument>(
            Path.Combine(_root, "status.json"), "data_backup_status_v1", "data-backup-status", cluster, logger, Json);
    }

    /// <summary>Current configuration (targets, schedules, general settings).</summary>
    public DataBackupSettings Settings => _settings.Current;
    /// <summary>Status document with the recent run history.</summary>
    public DataBackupStatusDocument Status => _status.Current;
    /// <summary>Volatile progress of the current worker run, null when idle.</summary>
    public DataBackupProgress? Progress => _progress;
    /// <summary>Time source (system clock by default).</summary>
    public System.TimeProvider Time { get; set; } = System.TimeProvider.System;
    public int ReferenceBufferLimit { get; set; } = 1000000;
    public int ScopeInlineIdLimit { get; set; } = 2000;

    /// <summary>
    /// Loads both stores from the cluster first, so the Seeded flag checked below reflects the
    /// cluster state rather than an empty default.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        await _settings.InitializeFromClusterAsync(ct);
        await _status.InitializeFromClusterAsync(ct);
        // First start: seed a disabled hourly slot plus daily/weekly when no
        // schedule exists yet — once only, so an explicitly emptied
        // configuration is not refilled on restart.
        if (!_settings.Current.Seeded)
            await _settings.UpdateAsync(s =>
            {
                // Default schedules are added only to an empty list, but Seeded is set either way,
                // so seeding happens at most once.
                if (s.Schedules.Count == 0)
                {
                    // The hourly slot is added disabled; daily and weekly leave Enabled at the
                    // schedule type's default.
                    s.Schedules.Add(new DataBackupSchedule { Id = "hourly", Name = "Stündlich inkrementell", Frequency = "hourly", Type = "incremental", Minute = 15, Enabled = false });
                    s.Schedules.Add(new DataBackupSchedule { Id = "daily", Name = "Täglich", Frequency = "daily", Type = "incremental", Hour = 2, Minute = 30 });
                    s.Schedules.Add(new DataBackupSchedule { Id = "weekly", Name = "Wöchentlich voll", Frequency = "weekly", Type = "full", DayOfWeek = DayOfWeek.Sunday, Hour = 3, Minute = 30 });
                }
                s.Seeded = true;
                return s;
            }, ct);
    }

    /// <summary>Adopts cluster updates for settings and status (other nodes).</summary>
    public Task ListenAsync(IMailEventBus bus, CancellationToken ct)
        => Task.WhenAll(_settings.ListenAsync(bus, ct), _status.ListenAsync(bus, ct));

    /// <summary>
    /// Updates global backup settings. The verification interval is clamped to
    /// 0..744 hours, the sample size to 1..10000 and the upload parallelism to
    /// 1..<see cref="MaxUploadParallelism"/>.
    /// </summary>
    public async Task<DataBackupSettings> UpdateGeneralAsync(Principal caller, int? verifyEveryHours, int? verifySampleSize, bool? alertOnFailure, CancellationToken ct, int? uploadParallelism = null)
    {
        // A null argument keeps the stored value; for example, verifyEveryHours 1000 becomes 744,
        // and a sample size of 0 becomes 1.
        var s = await _settings.UpdateAsync(x =>
        {
            if (verifyEveryHours is { } h) x.VerifyEveryHours = Math.Clamp(h, 0, 744);
            if (verifySampleSize is { } n) x.VerifySampleSize = Math.Clamp(n, 1, 10000);
            if (alertOnFailure is { } a) x.AlertOnFailure = a;
            if (uploadParallelism is { } p) x.UploadParallelism = Math.Clamp(p, 1, MaxUploadParallelism);
            return x;
        }, ct);
        // The audit text is built from the returned settings, so it shows the clamped values
        // rather than the raw input.
        await AuditAsync(caller, "data.backup.settings", "settings",
            $"verify every {s.VerifyEveryHours} h, sample {s.VerifySampleSize}, alerts {s.AlertOnFailure}, parallel uploads {s.UploadParallelism}", true, ct);
        return s;
    }

    /// <summary>Scope validation shared by start and the schedule worker.</summary>
    public static string? NormalizeScope(DataBackupScope? scope)
    {
        // Mutates the passed scope in place, so callers continue with the cleaned kind and lists;
        // returns an error message, or null when the scope is valid.
        if (scope is null) return "scope missing.";
        // A null kind defaults to server; for example, " Domains " becomes "domains".
        scope.Kind = (scope.Kind ?? "server").Trim().ToLowerInvariant();
        // Entries are trimmed, lower-cased, stripped of blanks and de-duplicated before the cap,
        // so " A.com" and "a.com" count once; past 500 domains or 5000 mailboxes, extra entries
        // are dropped without an error.
        scope.Domains = (scope.Domains ?? new List<string>()).Select(d => d.Trim().ToLowerInvariant())
            .Where(d => d.Length > 0).Distinct().Take(500).ToList();
        scope.Mailboxes = (scope.Mailboxes ?? new List<string>()).Select(d => d.Trim().ToLowerInvariant())
            .Where(d => d.Length > 0).Distinct().Take(5000).ToList();
        // Lists of the other kind are still normalised but ignored; a domains scope that carries
        // only mailboxes fails with the "at least one" message.
        return scope.Kind switch
        {
            "server" => null,
            "domains" when scope.Domains.Count > 0 => null,
            "mailboxes" when scope.Mailboxes.Count > 0 => null,
            "domains" or "mailboxes" => "choose at least one domain or mailbox.",
            _ => "scope must be server, domains or mailboxes."
        };
    }

    /// <summary>Creates or updates a target. Secrets are encrypted on ingest.</summary>
    public async Task<(DataBackupTarget? Target, string? Error)> SaveTargetAsync(Principal caller, TargetInput input, CancellationToken ct)
    {
        // A non-null Id must name a stored target or the save is rejected; a null Id creates a new
        // target.
        var existing = input.Id is { } id ? Settings.Targets.FirstOrDefault(x => x.Id == id) : null;
        if (input.Id is not null && existing is null) return (null, "Unknown target.");
        // Work on a copy so a cancelled save cannot leak changes into the
        // in-memory settings.
        var t = existing is null ? new DataBackupTarget()
            : JsonSerializer.Deserialize<DataBackupTarget>(
                JsonSerializer.Serialize(existing, Json), Json)!;
        // Null input fields fall back to the stored (or new-object) value, so an update can send
        // only changed fields; validation always runs on the merged result.
        t.Name = (input.Name ?? t.Name).Trim();
        // A name of only spaces trims to empty and is rejected here.
        if (t.Name.Length is 0 or > 120) return (null, "The name needs 1 to 120 characters.");
        t.Kind = (input.Kind ?? t.Kind).Trim().ToLowerInvariant();
        switch (t.Kind)
        {
            case "directory":
                t.Path = (input.Path ?? t.Path).Trim();
                // Relative paths are refused before IsInside resolves the path against the current
                // directory.
                if (!Path.IsPathFullyQualified(t.Path))
                    return (null, "Give an absolute directory path or a UNC share (\\\\server\\share\\folder).");
                // Refuses the server's own data directory itself as well as any folder below it.
                if (IsInside(t.Path, _storage.DataDirectory))
                    return (null, "The backup directory must not be inside the data directory of the server.");
                break;
            case "s3":
                t.S3Endpoint = (input.S3Endpoint ?? t.S3Endpoint).Trim();
                // Only absolute http or https URLs pass; an ftp URL or a bare host name fails.
                if (!Uri.TryCreate(t.S3Endpoint, UriKind.Absolute, out var endpoint)
                    || endpoint.Scheme is not ("http" or "https"))
                    return (null, "The S3 endpoint must be an http(s) URL.");
                t.S3Region = (input.S3Region ?? t.S3Region).Trim();
                t.S3Bucket = (input.S3Bucket ?? t.S3Bucket).Trim();
                if (t.S3Bucket.Length is < 3 or > 63) return (null, "The bucket name needs 3 to 63 characters.");
                // Leading and trailing slashes are removed, so "/backups/" becomes "backups"; any
                // ".." and any backslash are refused.
                t.S3Prefix = (input.S3Prefix ?? t.S3Prefix).Trim().Trim('/');
                if (t.S3Prefix.Contains("..", StringComparison.Ordinal) || t.S3Prefix.Contains('\\'))
                    return (null, "Invalid prefix.");
                t.S3AccessKey = (input.S3AccessKey ?? t.S3AccessKey).Trim();
                t.S3ForcePathStyle = input.S3ForcePathStyle ?? t.S3ForcePathStyle;
                // A secret is protected only when one is supplied, so an edit may omit it and keep
                // the stored protected value.
                if (input.S3SecretKey is { Length: > 0 } secret)
                    t.S3SecretProtected = await _services.GetRequiredService<ServerSecretKeyring>()
                        .ProtectAsync(SecretPurpose, secret.Trim(), ct);
                // Checked after the optional protection step, so a new target must supply a
                // secret, while an existing one can reuse its stored value.
                if (t.S3AccessKey.Length == 0 || t.S3SecretProtected.Length == 0)
                    return (null, "Access key and secret key are required.");
                t.ObjectLockMode = input.ObjectLockMode ?? t.ObjectLockMode;
                // The lock days are clamped even without a lock mode: 0 becomes 1, and 5000
                // becomes 3650.
                t.ObjectLockDays = Math.Clamp(input.ObjectLockDays ?? t.ObjectLockDays, 1, 3650);
                break;
            default:
                return (null, "kind must be 'directory' or 's3'.");
        }
        // Retention is replaced as a whole when supplied; KeepLast has a floor of 1, the other
        // counts may be 0, and all are capped at 1000.
        if (input.Retention is { } r)
            t.Retention = new DataBackupRetention
            {
                KeepLast = Math.Clamp(r.KeepLast, 1, 1000),
                KeepHourly = Math.Clamp(r.KeepHourly, 0, 1000),
                KeepDaily = Math.Clamp(r.KeepDaily, 0, 1000),
                KeepWeekly = Math.Clamp(r.KeepWeekly, 0, 1000),
                KeepMonthly = Math.Clamp(r.KeepMonthly, 0, 1000)
            };
        // All validation finished above, so a rejected input never reaches the store; the copy t
        // replaces the entry with the same Id or is appended.
        await _settings.UpdateAsync(x =>
        {
            var at = x.Targets.FindIndex(o => o.Id == t.Id);
            if (at >= 0) x.Targets[at] = t; else x.Targets.Add(t);
            // The first configured target becomes the target of schedules that
            // have none.
            if (existing is null && x.Targets.Count == 1)
                foreach (var schedule in x.Schedules.Where(s => s.TargetId is null))
                    schedule.TargetId = t.Id;
            return x;
        }, ct);
        // The audit action tells create from update by whether an existing target was found; the
        // detail text comes from DescribeTarget, which holds no credentials.
        await AuditAsync(caller, existing is null ? "data.backup.target.create" : "data.backup.target.update",
            t.Name, $"{t.Kind} {DescribeTarget(t)}", true, ct);
        return (t, null);
    }

    /// <summary>Removes a target (stored backups are not touched).</summary>
    public async Task<bool> DeleteTargetAsync(Principal caller, Guid id, CancellationToken ct)
    {
        // The target is looked up first to get its name for the audit; an unknown Id returns false
        // without touching the store.
        var t = Settings.Targets.FirstOrDefault(x => x.Id == id);
        if (t is null) return false;
        await _settings.UpdateAsync(x =>
        {
            x.Targets.RemoveAll(o => o.Id == id);
            // Schedules that pointed at the deleted target are kept but left without a target.
            foreach (var schedule in x.Schedules.Where(s => s.TargetId == id)) schedule.TargetId = null;
            return x;
        }, ct);
        await AuditAsync(caller, "data.backup.target.delete", t.Name, $"removed from the configuration ({DescribeTarget(t)}); stored backups were not touched", true, ct);
        return true;
    }

    /// <summary>True when path equals dir or lies inside it.</summary>
    private static bool IsInside(string path, string dir)
    {
        // Both paths are normalised and end in one separator, so "/data" does not match
        // "/database", but does match "/data/x" and "/data" itself.
        var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The prefix test ignores case on every platform.
        return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
    }

    public static string DescribeTarget(DataBackupTarget t)
        => t.Kind == "s3" ? $"s3://{t.S3Bucket}/{t.S3Prefix}" : t.Path;

    /// <summary>Opens the store of a target (decrypting its secret).</summary>
    public async Task<IBackupTargetStore> OpenTargetAsync(DataBackupTarget target, CancellationToken ct)
    {
        // Any kind other than s3 opens without a secret or an HTTP client.
        if (target.Kind != "s3") return BackupTargetStores.Open(target, null, null, _tmpDir);
        var secret = await _services.GetRequiredService<ServerSecretKeyring>()
            .UnprotectAsync(SecretPurpose, target.S3SecretProtected, ct);
        // Falls back to a new HttpClient when no factory is registered.
        var http = _services.GetService<IHttpClientFactory>()?.CreateClient(HttpClientName) ?? new HttpClient();
        // The 30-minute timeout is set on the client before it is handed to the store.
        http.Timeout = TimeSpan.FromMinutes(30);
        return BackupTargetStores.Open(target, secret, http, _tmpDir);
    }

    /// <summary>True while a run executes on this node.</summary>
    public bool IsRunning => _runLock.CurrentCount == 0;

    /// <summary>
    /// Starts a manual backup in the background and returns once this node
    /// accepted it; the outcome lands in the run history (poll
    /// <see cref="Status"/>).
    /// </summary>
    public async Task<DataBackupRunResult> StartAsync(Principal caller, Guid targetId, string type, DataBackupScope scope, CancellationToken ct)
    {
        // Run the synchronous checks first so a rejected start returns at once.
        var preflight = await PreflightAsync(targetId, type, scope, ct);
        // A failed check returns its code at once, and no background work starts.
        if (preflight is not null) return preflight;
        // Quick local check only; RunAsync re-checks through the semaphore, so two starts racing
        // past here still yield a single run.
        if (IsRunning)
            return new DataBackupRunResult(null, "BUSY", "A backup is already running on this server.");
        // Continuations run asynchronously so the resumed caller does not execute inline on the
        // backup task.
        var started = new TaskCompletionSource<DataBackupRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The run is tied to application shutdown, not to the caller's token, so it continues
        // after StartAsync returns.
        var stopping = _services.GetService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>()?.ApplicationStopping ?? CancellationToken.None;
        // The background task reports through started: early, via onStarted once the run record is
        // saved, or with the final result if it ends before that point.
        _ = Task.Run(async () =>
        {
            DataBackupRunResult result;
            try
            {
                // Acquire the cluster-wide leader lock, retrying briefly in case
                // a stale session of a just-restarted node still holds it.
                IAsyncDisposable? lease;
                // Retries for about 3 seconds; with 500 ms pauses that is roughly six or seven
                // attempts.
                var acquireDeadline = Time.GetUtcNow() + TimeSpan.FromSeconds(3);
                for (; ; )
                {
                    lease = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, stopping);
                    // Stops on a lease, on the deadline, or on shutdown.
                    if (lease is not null || Time.GetUtcNow() >= acquireDeadline
                        || stopping.IsCancellationRequested) break;
                    await Task.Delay(TimeSpan.FromMilliseconds(500), stopping);
                }

                if (lease is null)
                {
                    result = new DataBackupRunResult(null, "OTHER_NODE",
                        "Another cluster node is running a backup right now.");
                }
                else
                {
                    // Node shutdown cancels the run.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                    try
                    {
                        // leaderHeld tells RunAsync not to take the lock again; onStarted
                        // completes started with the new record, so the caller returns while the
                        // backup continues.
                        result = await RunAsync(caller, targetId, type, scope, "manual", null, linked.Token,
                            leaderHeld: true,
                            onStarted: run => started.TrySetResult(new DataBackupRunResult(run, null, null)));
                    }
                    catch (Exception e)
                    {
                        // An exception escaping RunAsync is reported with code BUSY and the
                        // exception message.
                        result = new DataBackupRunResult(null, "BUSY", e.Message);
                    }
                    finally { await lease.DisposeAsync(); }
                }
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                result = new DataBackupRunResult(null, "CANCELLED",
                    "The backup check was cancelled (server stopping).");
            }
            // TrySetResult does nothing if onStarted already completed started, so this result
            // reaches the caller only when the run ended before its record was saved.
            started.TrySetResult(result);
        });
        // Waiting longer than 60 seconds, or a cancelled caller token, throws in the caller while
        // the background run carries on.
        return await started.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
    }

    /// <summary>
    /// The synchronous checks behind a backup run: type, scope, target, license
    /// and backup key. Returns null when the run may go ahead.
    /// </summary>
    private async Task<DataBackupRunResult?> PreflightAsync(Guid targetId, string type,
        DataBackupScope scope, CancellationToken ct)
    {
        // Checks run in this order, and the first failure wins; scope normalisation changes the
        // caller's scope as a side effect.
        if (type is not ("incremental" or "full"))
            return new DataBackupRunResult(null, "INVALID_TYPE", "type must be incremental or full.");
        var blocked = NormalizeScope(scope);
        if (blocked is not null)
            return new DataBackupRunResult(null, "INVALID_SCOPE", blocked);
        if (Settings.Targets.All(t => t.Id != targetId))
            return new DataBackupRunResult(null, "NOT_FOUND", "Unknown backup target.");
        if (!await BusinessAvailableAsync(ct))
            return new DataBackupRunResult(null, "BUSINESS_LICENSE_REQUIRED",
                "This feature is part of Business. Order a license or turn on \"Enable Business features for demo\" in Admin > License & cluster.");
        // Runs are refused until the config-backup service reports a configured backup key.
        if (!_services.GetRequiredService<ConfigBackupService>().GetSettings().KeyConfigured)
            return new DataBackupRunResult(null, "BACKUP_KEY_REQUIRED",
                "Set up the backup key first (Sicherung & Wiederherstellung > Konfiguration): data backups are always encrypted.");
        return null;
    }

    /// <summary>True when the commercial data-backup feature is available.</summary>
    private async Task<bool> BusinessAvailableAsync(CancellationToken ct)
    {
        var gate = _services.GetService<LicenseFeatureGate>();
        // When no license gate is registered, the feature counts as available.
        return gate is null || await gate.BusinessFeaturesAvailableAsync(ct);
    }

    /// <summary>
    /// Runs a backup job synchronously. Single-flight per node; a concurrent
    /// caller gets code BUSY. leaderHeld is set when the caller already holds
    /// the cluster-wide leader lock; otherwise the lock is acquired here.
    /// </summary>
    public async Task<DataBackupRunResult> RunAsync(Principal caller, Guid targetId, string type, DataBackupScope scope,
        string trigger, DataBackupSchedule? schedule, CancellationToken ct, bool leaderHeld = false,
        Action<DataBackupRunRecord>? onStarted = null)
    {
        // RunAsync can be called without StartAsync, so it repeats the checks itself.
        var preflight = await PreflightAsync(targetId, type, scope, ct);
        if (preflight is not null) return preflight;

        // A zero timeout makes a concurrent run get BUSY at once instead of queueing.
        if (!await _runLock.WaitAsync(0, ct))
            return new DataBackupRunResult(null, "BUSY", "A backup is already running on this server.");
        IAsyncDisposable? lease = null;
        try
        {
            if (!leaderHeld)
            {
                lease = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, ct);
                if (lease is null)
                    return new DataBackupRunResult(null, "OTHER_NODE", "Another cluster node is running a backup right now.");
            }

            // The record captures the target's Id and name as they are at start time.
            var target = Settings.Targets.First(t => t.Id == targetId);
            var record = new DataBackupRunRecord
            {
                Id = Guid.NewGuid(),
                TargetId = target.Id,
                TargetName = target.Name,
                ScheduleId = schedule?.Id,
                Trigger = trigger,
                Type = type,
                ScopeKind = scope.Kind,
                StartedUtc = Time.GetUtcNow(),
                NodeId = _cluster.NodeId,
                CreatedBy = caller.Name
            };
            // This first save puts the record into the shared history before any data moves;
            // onStarted fires only after it.
            await SaveRunAsync(record, ct);
            onStarted?.Invoke(record);
            try
            {
                await ExecuteAsync(record, target, type, scope, schedule, caller, ct);
                // Warnings collected during execution downgrade a success to "warning".
                record.Status = record.Warnings.Count > 0 ? "warning" : "ok";
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter above sends an OperationCanceledException to the next handler only
                // when the caller's token was cancelled; any other cancellation counts as an
                // ordinary failure.
                _logger.LogWarning(e, "Data backup to {Target} failed", target.Name);
                record.Status = "failed";
                // A DataBackupException supplies its own code; any other error becomes FAILED.
                record.ErrorCode = e is DataBackupException de ? de.Code : "FAILED";
                record.Error = e.Message;
            }
            catch (OperationCanceledException)
            {
                // Cancelled through the caller's token (e.g. node stopping):
                // record it as a failed run instead of throwing.
                record.Status = "failed";
                record.ErrorCode = "CANCELLED";
                record.Error = "The backup was cancelled (server stopping).";
            }
            finally
            {
                // Progress is cleared whatever the outcome.
                _progress = null;
            }
            record.CompletedUtc = Time.GetUtcNow();
            // CancellationToken.None lets the final record, audit and alert be written even after
            // a shutdown cancelled the run.
            await SaveRunAsync(record, CancellationToken.None);
            await AuditAsync(caller, "data.backup.run", target.Name,
                $"{record.Status}: {trigger} {type}, scope {scope.Kind}, version {record.VersionId ?? "-"}, {record.NewBlobCount} new of {record.BlobCount} blobs, {record.NewBlobBytes} new bytes{(record.Error is null ? "" : ", " + record.Error)}",
                record.Status != "failed", CancellationToken.None);
            // Alerts fire only for failed runs with alerts enabled; warning runs do not alert.
            if (record.Status == "failed" && Settings.AlertOnFailure)
                await AlertAsync("evribex backup failed: " + target.Name,
                    $"The {type} backup to '{target.Name}' failed on {_cluster.NodeId}: {record.Error}",
                    "critical", CancellationToken.None);
            // A failed run returns its ErrorCode; ok and warning runs return no code.
            return new DataBackupRunResult(record, record.Status == "failed" ? record.ErrorCode : null, record.Error);
        }
        finally
        {
            // Only a lease taken here is released here; a lease held by StartAsync is released
            // there.
            if (lease is not null) await lease.DisposeAsync();
            // The slot is also released on the early OTHER_NODE return.
            _runLock.Release();
        }
    }

    /// <summary>Upserts a run record in the status document (bounded history).</summary>
    private Task SaveRunAsync(DataBackupRunRecord record, CancellationToken ct)
        => _status.UpdateAsync(s =>
        {
            // Upsert by run Id: the first save appends the record, and the final save overwrites
            // that same entry.
            var at = s.Runs.FindIndex(r => r.Id == record.Id);
            // Store a copy so later changes to the live record do not leak
            // into the status document.
            var copy = JsonSerializer.Deserialize<DataBackupRunRecord>(
                JsonSerializer.Serialize(record, Json), Json)!;
            if (at >= 0) s.Runs[at] = copy; else s.Runs.Add(copy);
            // Entries are removed from the front: with 101 records, the first one is dropped.
            if (s.Runs.Count > MaxRunRecords)
                s.Runs.RemoveRange(0, s.Runs.Count - MaxRunRecords);
            return s;
        }, ct);

    /// <summary>
    /// A sortable UTC timestamp plus six hex digits from three random bytes; the suffix tells apart
    /// versions created in the same second.
    /// </summary>
    private static string NewVersionId(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'") + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3));
}
