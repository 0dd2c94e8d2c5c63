/*
 * Runs PST imports for the server: callers either upload a PST in offset-checked chunks or name a
 * file on the server, then start a job that waits for a slot and walks the PST folder by folder
 * into the target account. Mail is stored through the delivery pipeline, while calendar, contact,
 * task and note folders become DAV collection items. Re-imports skip work through a per-account
 * index file of message keys plus a per-mailbox set of blob hashes. Jobs live in an in-memory
 * dictionary that a debounced JSON file mirrors, so after a restart unfinished jobs reappear as
 * interrupted and can be resumed. Settings sit in their own JSON file and are swapped as a whole
 * under a lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Migration.Pst;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Notes;
using Evribex.Security.Spam;
using Evribex.Storage;
using Evribex.Storage.Caching;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Imports PST archives: large server-local files (administrators) or uploads (users),
/// de-duplicated on stable message keys, so repeated runs are safe.
/// </summary>
public sealed class PstImportService
{
    public const int ChunkSize = 8 * 1024 * 1024;
    /// <summary>
    /// Upper bound for one converted calendar, contact, task or note item, measured in UTF-8 bytes
    /// of its text: 1024 × 1024 = 1,048,576 bytes.
    /// </summary>
    internal const long MaxGroupwareItemBytes = 1024L * 1024;
    /// <summary>
    /// Cap on groupware items one job may attempt; ImportGroupwareAsync counts every item that
    /// passes the size check against it, across all groupware folders of the job.
    /// </summary>
    internal const int MaxGroupwareItemsPerJob = 200_000;

    /// <summary>
    /// Shared serializer options for settings.json, upload metadata and the job list: web defaults
    /// mean camelCase names and case-insensitive reading, and indentation keeps the files readable
    /// by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Time allowed for one upload chunk to arrive.</summary>
    public static readonly TimeSpan ChunkTimeLimit = TimeSpan.FromMinutes(10);

    /// <summary>Everyday inboxes in the common languages.</summary>
    private static readonly HashSet<string> InboxNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Inbox", "Posteingang", "Boîte de réception", "Bandeja de entrada", "Posta in arrivo", "Postvak IN"
    };

    /// <summary>
    /// These name sets are consulted only by SpecialFor, in merge mode, for top-level folders whose
    /// node id does not match one of the PST's well-known folders; matching ignores case, and
    /// SpecialFor trims the name first.
    /// </summary>
    private static readonly HashSet<string> SentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sent Items", "Gesendete Elemente", "Gesendete Objekte", "Sent", "Éléments envoyés",
        "Elementos enviados", "Posta inviata", "Verzonden items"
    };

    private static readonly HashSet<string> TrashNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Deleted Items", "Gelöschte Elemente", "Gelöschte Objekte", "Éléments supprimés",
        "Elementos eliminados", "Posta eliminata", "Verwijderde items"
    };

    private static readonly HashSet<string> DraftNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Drafts", "Entwürfe", "Brouillons", "Borradores", "Bozze", "Concepten"
    };

    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Junk E-mail", "Junk Email", "Junk-E-Mail", "Spam", "Courrier indésirable", "Correo no deseado",
        "Posta indesiderata", "Ongewenste e-mail"
    };

    /// <summary>
    /// Consulted only at depth 0 of the walk; a top-level folder with one of these names is not
    /// imported, and its item count is added to both the skipped and processed totals.
    /// </summary>
    private static readonly HashSet<string> SkippedTopLevel = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sync Issues", "Synchronisierungsprobleme", "Outbox", "Postausgang", "RSS Feeds", "RSS-Feeds",
        "RSS Subscriptions", "RSS-Abonnements", "Conversation Action Settings", "Quick Step Settings",
        "Schnellschritteinstellungen", "Einstellungen für QuickSteps", "Yammer Root", "ExternalContacts",
        "PersonMetadata", "Recoverable Items", "Social Activity Notifications", "Files", "Dateien"
    };

    /// <summary>
    /// All known jobs keyed by id, active and finished alike; RestoreJobs fills it at startup and
    /// RegisterJobAsync trims finished ones so the history stays bounded.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PstImportJob> _jobs = new();
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly MailDeliveryPipeline _pipeline;
    private readonly HotPathCache _hotCache;
    private readonly IMailEventBus _events;
    private readonly SpamGuardSettingsService? _spamGuard;
    private readonly ClamAvInstreamScanner? _clam;
    private readonly Microsoft.Extensions.Logging.ILogger<PstImportService> _logger;
    private readonly IExceptionRecorder _exceptions;
    private readonly string _root;
    private readonly object _settingsLock = new();
    /// <summary>
    /// One single-entry gate per upload id, so two chunk requests for the same upload never write
    /// at the same time; RemoveUploadFiles drops the entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _uploadLocks = new();
    private readonly object _startLock = new();
    /// <summary>
    /// Short-lived claims taken in StartAsync, "u:" plus the upload id and "w:" plus the target
    /// principal id, covering the window before the new job is in _jobs.
    /// </summary>
    private readonly HashSet<string> _startReservations = new(StringComparer.Ordinal);
    /// <summary>
    /// General job slots sized from MaxParallelJobs; UpdateSettings replaces the instance when that
    /// number changes.
    /// </summary>
    private SemaphoreSlim _slots;
    /// <summary>Slots for mailbox imports: at least one slot always remains free for
    /// administrator imports, so user imports can never block all of them.</summary>
    private SemaphoreSlim _webmailSlots;
    /// <summary>
    /// Current settings; replaced as a whole under _settingsLock, and readers get the reference
    /// through Settings.
    /// </summary>
    private PstImportSettings _settings;

    private readonly DebouncedJsonFile<PstImportJobsFile> _jobsFile;
    private readonly Timer _progressTimer;

    public PstImportService(
        IMailStore store,
        IBlobStore blobs,
        MailDeliveryPipeline pipeline,
        HotPathCache hotCache,
        IMailEventBus events,
        IOptions<StorageOptions> storage,
        Microsoft.Extensions.Logging.ILogger<PstImportService> logger,
        SpamGuardSettingsService? spamGuard = null,
        ClamAvInstreamScanner? clam = null,
        IExceptionRecorder? exceptions = null,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime = null)
    {
        _store = store;
        _blobs = blobs;
        _pipeline = pipeline;
        _hotCache = hotCache;
        _events = events;
        _spamGuard = spamGuard;
        _clam = clam;
        _logger = logger;
        _exceptions = exceptions ?? NullExceptionRecorder.Instance;
        // All state of this service lives below DataDirectory/pst-import: settings.json,
        // jobs.json, the uploads folder and the index folder.
        _root = Path.Combine(storage.Value.DataDirectory, "pst-import");
        // Directory.CreateDirectory also creates missing parents, so this makes both the root and
        // the uploads directory.
        Directory.CreateDirectory(UploadDir);
        _settings = LoadSettings();
        // Math.Max guards against a settings file holding zero or a negative count: SemaphoreSlim
        // rejects a negative initial count, and zero would keep every job waiting.
        _slots = new SemaphoreSlim(Math.Max(1, _settings.MaxParallelJobs));
        _webmailSlots = new SemaphoreSlim(WebmailSlotCount(_settings.MaxParallelJobs));

        // The job list is written through a debounced file with a three-second delay, so frequent
        // progress updates collapse into few disk writes of the SnapshotJobs result.
        _jobsFile = new DebouncedJsonFile<PstImportJobsFile>(
            Path.Combine(_root, "jobs.json"), SnapshotJobs, logger, Json, TimeSpan.FromSeconds(3));
        // Jobs from the previous process are loaded before the progress timer exists, so its first
        // tick already sees them.
        RestoreJobs();
        _progressTimer = new Timer(_ =>
        {
            // Long-running imports keep the on-disk job list reasonably fresh.
            if (_jobs.Values.Any(j => j.IsActive)) _jobsFile.MarkDirty();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        // On shutdown the current job state is written at once instead of after the debounce, so
        // running jobs are on disk and become interrupted ones on the next start.
        lifetime?.ApplicationStopping.Register(FlushJobs);
    }

    /// <summary>
    /// Persists at most the 50 newest jobs by creation time, active or not, as plain records.
    /// </summary>
    private PstImportJobsFile SnapshotJobs() => new()
    {
        Jobs = _jobs.Values.OrderByDescending(j => j.CreatedUtc).Take(50).Select(j => j.ToRecord()).ToList()
    };

    private void RestoreJobs()
    {
        var file = _jobsFile.Load();
        // A missing or empty file leaves _jobs empty.
        if (file?.Jobs is not { Count: > 0 }) return;
        var changed = false;
        // Only the first 50 records are read, matching the number SnapshotJobs writes.
        foreach (var record in file.Jobs.Take(50))
        {
            var job = PstImportJob.FromRecord(record);
            // No job keeps running across a process restart, so any job saved as queued or running
            // is marked interrupted with a finish time; its upload file is not touched here, which
            // leaves it in place for Resume.
            if (job.State is "queued" or "running")
            {
                job.State = "interrupted";
                job.CurrentFolder = string.Empty;
                job.FinishedUtc ??= DateTimeOffset.UtcNow;
                job.AddLog("Server neu gestartet, Import unterbrochen; er kann neu gestartet werden / server restarted, import interrupted, it can be restarted");
                changed = true;
            }
            _jobs[job.Id] = job;
        }
        // The file is rewritten only when a state actually changed.
        if (changed) _jobsFile.MarkDirty();
    }

    public void FlushJobs()
    {
        // Marks and then flushes, so the current snapshot is written now rather than after the
        // debounce.
        _jobsFile.MarkDirty();
        _jobsFile.Flush();
    }

    /// <summary>Restarts an interrupted job with the request it was started with. The duplicate
    /// index and the already imported messages are kept, so the run continues where it stopped.</summary>
    public PstImportJob Resume(Guid id)
    {
        if (!_jobs.TryGetValue(id, out var job))
            throw new PstImportException("PST_JOB_NOT_FOUND", "Import nicht gefunden.", StatusCodes.Status404NotFound);
        if (!job.CanResume)
            throw new PstImportException("PST_JOB_NOT_INTERRUPTED", "Nur unterbrochene Importe können neu gestartet werden.", StatusCodes.Status409Conflict);
        // Cleanup deletes upload files when a run ends, while files named by a server path are
        // left alone, so this check decides whether a resume is still possible.
        if (!File.Exists(job.FilePath))
            throw new PstImportException("PST_FILE_GONE", "Die PST-Datei ist nicht mehr vorhanden. Bitte erneut hochladen.", StatusCodes.Status410Gone);
        if (job.UploadId is { } up)
        {
            // Not two jobs on the same upload: each would delete the file when it finishes.
            if (_jobs.Values.Any(j => j.Id != job.Id && j.UploadId == up && j.IsActive))
                throw new PstImportException("PST_UPLOAD_IN_USE", "Der Upload wird bereits importiert.", StatusCodes.Status409Conflict);
        }
        // One active webmail import per mailbox, the same rule StartAsync enforces.
        if (job.Source == "webmail" && _jobs.Values.Any(j => j.Id != job.Id
                && j.TargetPrincipalId == job.TargetPrincipalId && j.Source == "webmail" && j.IsActive))
        {
            throw new PstImportException("PST_JOB_RUNNING", "Es läuft bereits ein PST-Import für Ihr Postfach.", StatusCodes.Status409Conflict);
        }

        // The index file on disk still holds every key written by the earlier run, so messages
        // stored before the interruption count as duplicates this time.
        job.ResetForRestart();
        job.AddLog("Import neu gestartet / import restarted");
        _jobsFile.MarkDirty();
        // Runs in the background through the same slot queue as a new job; the caller gets the job
        // object back at once to poll its progress.
        _ = Task.Run(() => RunQueuedAsync(job));
        return job;
    }

    private string UploadDir => Path.Combine(_root, "uploads");
    private string SettingsPath => Path.Combine(_root, "settings.json");
    /// <summary>
    /// One index file per target principal, named with the id's "N" format (32 hex digits without
    /// hyphens) plus .idx; the directory is created on demand.
    /// </summary>
    private string IndexPath(Guid principalId)
    {
        var dir = Path.Combine(_root, "index");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{principalId:N}.idx");
    }

    /// <summary>
    /// Returns the reference held at that moment; a later UpdateSettings swaps in a new object and
    /// does not alter one already handed out.
    /// </summary>
    public PstImportSettings Settings { get { lock (_settingsLock) return _settings; } }

    private PstImportSettings LoadSettings()
    {
        try
        {
            // A file that deserializes to null also falls back to defaults.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<PstImportSettings>(File.ReadAllText(SettingsPath), Json) ?? new PstImportSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Unreadable or malformed settings are logged and replaced by defaults, so a damaged
            // file does not stop the service from starting.
            _logger.LogWarning(ex, "PST import settings unreadable, defaults used");
        }
        return new PstImportSettings();
    }

    public PstImportSettings UpdateSettings(PstImportSettingsDto dto)
    {
        lock (_settingsLock)
        {
            var old = _settings;
            // Each field takes the new value when given, else keeps the old one, and is then
            // clamped: MaxUploadBytes to 100 MiB..1 TiB, UserMaxUploadBytes to 10 MiB..1 TiB,
            // MaxParallelJobs to 1..8, JobTimeoutHours to 1..336 (two weeks), MaxMessageMb to
            // 1..1024. A requested 0 parallel jobs becomes 1 and 20 becomes 8. Properties not set
            // here, such as MaxTotalOpenUploadBytes, get the type's defaults.
            var next = new PstImportSettings
            {
                MaxUploadBytes = Math.Clamp(dto.MaxUploadBytes ?? old.MaxUploadBytes, 100L * 1024 * 1024, 1024L * 1024 * 1024 * 1024),
                UserMaxUploadBytes = Math.Clamp(dto.UserMaxUploadBytes ?? old.UserMaxUploadBytes, 10L * 1024 * 1024, 1024L * 1024 * 1024 * 1024),
                AllowWebmailImport = dto.AllowWebmailImport ?? old.AllowWebmailImport,
                ScanWithClamAv = dto.ScanWithClamAv ?? old.ScanWithClamAv,
                MaxParallelJobs = Math.Clamp(dto.MaxParallelJobs ?? old.MaxParallelJobs, 1, 8),
                JobTimeoutHours = Math.Clamp(dto.JobTimeoutHours ?? old.JobTimeoutHours, 1, 336),
                MaxMessageMb = Math.Clamp(dto.MaxMessageMb ?? old.MaxMessageMb, 1, 1024)
            };
            Directory.CreateDirectory(_root);
            // The file is written before the in-memory swap, so if the write throws, the old
            // settings stay in force.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(next, Json));
            // Jobs already waiting on or holding the old semaphores keep using them, because
            // RunQueuedAsync captured those instances; the new counts apply to jobs queued from
            // now on.
            if (next.MaxParallelJobs != old.MaxParallelJobs)
            {
                _slots = new SemaphoreSlim(next.MaxParallelJobs);
                _webmailSlots = new SemaphoreSlim(WebmailSlotCount(next.MaxParallelJobs));
            }
            _settings = next;
            return next;
        }
    }

    // ---------------------------------------------------------------------
    // Chunked uploads
    // ---------------------------------------------------------------------

    private string UploadMetaPath(Guid id) => Path.Combine(UploadDir, $"{id:N}.json");
    /// <summary>
    /// Upload data goes to the id's .pst.part file next to its .json metadata; both names start
    /// with the id, which CleanupStaleUploads parses back.
    /// </summary>
    internal string UploadDataPath(Guid id) => Path.Combine(UploadDir, $"{id:N}.pst.part");

    public PstUploadSession CreateUpload(Principal owner, string fileName, long size, bool forWebmail)
    {
        // Stale uploads are purged first, so abandoned ones don't count against the limits checked
        // below.
        CleanupStaleUploads();
        var settings = Settings;
        if (forWebmail && !settings.AllowWebmailImport)
            throw new PstImportException("PST_IMPORT_DISABLED", "Der PST-Import im Webmail ist deaktiviert.", StatusCodes.Status403Forbidden);

        var limit = forWebmail ? settings.UserMaxUploadBytes : settings.MaxUploadBytes;
        // Anything of 512 bytes or less is refused outright; the size is only the client's
        // announcement, which AppendChunkAsync later enforces by refusing bytes past it.
        if (size <= 512) throw new PstImportException("PST_INVALID_SIZE", "Die Datei ist zu klein für eine PST-Datei.", StatusCodes.Status400BadRequest);
        if (size > limit) throw new PstImportException("PST_TOO_LARGE", $"Die Datei ist größer als das Limit von {limit / 1024.0 / 1024 / 1024:0.#} GB.", StatusCodes.Status413PayloadTooLarge);
        // The extension is checked on the sanitized name, so an input such as dir\box.pst is
        // judged as box.pst.
        var name = SafeName(fileName);
        if (!name.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
            throw new PstImportException("PST_INVALID_TYPE", "Bitte eine .pst-Datei wählen (OST-Dateien zuerst in Outlook als PST exportieren).", StatusCodes.Status400BadRequest);

        // Don't let abandoned, half-filled uploads pile up forever.
        var existingUploads = ListAllUploads().ToList();
        // openBytes is what existing uploads still have to receive and will take from the disk
        // later; totalOpen counts their full announced sizes against the server-wide cap.
        var openBytes = existingUploads.Sum(u => Math.Max(0, u.Size - u.Received));
        var totalOpen = existingUploads.Sum(u => u.Size);
        // Example: with a cap of 10 GiB and 7 GiB announced by open uploads, a new 4 GiB upload is
        // refused.
        if (totalOpen + size > settings.MaxTotalOpenUploadBytes)
            throw new PstImportException("PST_SERVER_UPLOAD_LIMIT", "Auf dem Server sind bereits zu viele PST-Uploads offen. Bitte später erneut versuchen.", StatusCodes.Status507InsufficientStorage);

        // Refuse uploads that cannot fit on the volume the uploads are written to.
        try
        {
            var driveInfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(UploadDir))!);
            // The volume must hold this file, the still unreceived part of the others and 2 GiB
            // headroom: a 5 GiB upload with 1 GiB still expected elsewhere needs at least 8 GiB
            // free.
            if (driveInfo.IsReady && driveInfo.AvailableFreeSpace < size + openBytes + 2L * 1024 * 1024 * 1024)
            {
                throw new PstImportException("PST_NO_SPACE", "Auf dem Server ist nicht genug freier Speicher für diese Datei.", StatusCodes.Status507InsufficientStorage);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { /* best effort */ }

        // A mailbox can only hold so much: refuse uploads that cannot fit. Everything
        // else concerns the administrator's disk, so that check is global.
        var mine = existingUploads.Where(u => u.OwnerId == owner.Id).ToList();
        // Webmail users may hold at most three webmail uploads, counting every one still on disk,
        // complete or not.
        if (forWebmail && mine.Count(u => u.ForWebmail) >= 3)
            throw new PstImportException("PST_TOO_MANY_UPLOADS", "Es laufen bereits mehrere Uploads. Bitte zuerst abschließen oder verwerfen.", StatusCodes.Status409Conflict);
        // The quota check applies only to webmail uploads of a principal with a positive quota:
        // used bytes, every pending webmail upload of the owner and this file must fit together.
        if (forWebmail && owner.QuotaBytes > 0)
        {
            var pending = mine.Where(u => u.ForWebmail).Sum(u => u.Size);
            if (owner.UsedBytes + pending + size > owner.QuotaBytes)
                throw new PstImportException("PST_QUOTA_EXCEEDED", "Die Datei passt nicht mehr in das Speicherkontingent des Postfachs.", StatusCodes.Status413PayloadTooLarge);
        }
        var session = new PstUploadSession { Id = Guid.NewGuid(), OwnerId = owner.Id, FileName = name, Size = size, ForWebmail = forWebmail, CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow };
        // An empty data file is created up front, so GetUpload reports zero received bytes and the
        // first chunk can open it with FileMode.Open.
        File.Create(UploadDataPath(session.Id)).Dispose();
        SaveUpload(session);
        return session;
    }

    private void SaveUpload(PstUploadSession session)
        => File.WriteAllText(UploadMetaPath(session.Id), JsonSerializer.Serialize(session, Json));

    /// <summary>Loads an upload and verifies its owner.</summary>
    public PstUploadSession? GetUpload(Guid id, Guid ownerId)
    {
        try
        {
            var meta = UploadMetaPath(id);
            if (!File.Exists(meta)) return null;
            var s = JsonSerializer.Deserialize<PstUploadSession>(File.ReadAllText(meta), Json);
            // A session owned by someone else is answered the same way as a missing one.
            if (s is null || s.OwnerId != ownerId) return null;
            var data = new FileInfo(UploadDataPath(id));
            // Received is taken from the data file's length, capped at the announced size, not
            // from the saved metadata; bytes written by a chunk that failed midway therefore still
            // count, and the next chunk's offset must include them.
            s.Received = data.Exists ? Math.Min(data.Length, s.Size) : 0;
            return s;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Read or parse errors make the upload invisible instead of failing the caller.
            return null;
        }
    }

    private IEnumerable<PstUploadSession> ListAllUploads()
    {
        foreach (var metaPath in Directory.EnumerateFiles(UploadDir, "*.json"))
        {
            // Only metadata files named as a GUID are considered.
            if (Guid.TryParse(Path.GetFileNameWithoutExtension(metaPath), out var id))
            {
                PstUploadSession? session;
                try { session = JsonSerializer.Deserialize<PstUploadSession>(File.ReadAllText(metaPath), Json); }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { continue; }
                if (session is null) continue;
                // The metadata is parsed once only to learn the owner; GetUpload then reloads it
                // with that owner so Received is filled in from the data file.
                var live = GetUpload(id, session.OwnerId);
                if (live is not null) yield return live;
            }
        }
    }

    private IEnumerable<PstUploadSession> ListUploads(Guid ownerId)
    {
        foreach (var metaPath in Directory.EnumerateFiles(UploadDir, "*.json"))
        {
            if (Guid.TryParse(Path.GetFileNameWithoutExtension(metaPath), out var id)
                && GetUpload(id, ownerId) is { } session)
                yield return session;
        }
    }

    /// <summary>Appends a chunk with the default time limit.</summary>
    public Task<PstUploadSession> AppendChunkAsync(Guid id, Principal owner, long offset, Stream body, CancellationToken ct)
        => AppendChunkAsync(id, owner, offset, body, ChunkTimeLimit, ct);

    /// <summary>Appends a chunk; the time limit is given explicitly (used by tests).</summary>
    public async Task<PstUploadSession> AppendChunkAsync(Guid id, Principal owner, long offset, Stream body, TimeSpan timeLimit, CancellationToken requestCt)
    {
        // All chunk writes for one upload pass through the same single-entry gate, so a retried
        // chunk waits until the previous attempt for that upload has finished.
        var gate = _uploadLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        using var limitCts = CancellationTokenSource.CreateLinkedTokenSource(requestCt);
        // The limit covers waiting for the gate as well as reading the body; the linked source
        // also ends when the request itself is aborted.
        limitCts.CancelAfter(timeLimit);
        var ct = limitCts.Token;
        try
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!requestCt.IsCancellationRequested)
        {
            // Only a cancellation the request token did not cause becomes a 408, which tells a
            // slow chunk apart from a client that went away.
            throw new PstImportException("PST_CHUNK_TIMEOUT", "Das Teilstück kam zu langsam an. Bitte erneut senden.", StatusCodes.Status408RequestTimeout);
        }
        try
        {
            var s = GetUpload(id, owner.Id) ?? throw new PstImportException("PST_UPLOAD_NOT_FOUND", "Upload nicht gefunden.", StatusCodes.Status404NotFound);
            // Chunks must arrive strictly in order; on a mismatch the message carries the current
            // offset so the client can continue from there. Example: with 16 MiB stored, a chunk
            // sent for offset 8 MiB gets a 409 whose message is 16777216.
            if (offset != s.Received)
                throw new PstImportException("PST_OFFSET_MISMATCH", s.Received.ToString(CultureInfo.InvariantCulture), StatusCodes.Status409Conflict);
            // A chunk for an already complete upload is accepted without reading its body.
            if (s.Complete) return s;

            // Writing on a volume that fills up would otherwise fail deep inside the upload
            // path with a raw IOException instead of something the UI can show helpfully.
            try
            {
                var driveInfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(UploadDir))!);
                // Each chunk needs 1 GiB of headroom plus room for the largest possible chunk of
                // 32 MiB.
                if (driveInfo.IsReady && driveInfo.AvailableFreeSpace < 1024L * 1024 * 1024 + 32L * 1024 * 1024)
                    throw new PstImportException("PST_NO_SPACE", "Auf dem Server ist nicht genug freier Speicher für diese Datei.", StatusCodes.Status507InsufficientStorage);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { /* best effort */ }

            await using var fs = new FileStream(UploadDataPath(id), FileMode.Open, FileAccess.Write, FileShare.Read, 1024 * 1024, useAsync: true);
            // Writing continues at the current end of the received data.
            fs.Position = s.Received;
            var buffer = new byte[1024 * 1024];
            long written = 0;
            int n;
            while ((n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // The announced size is a hard ceiling across all chunks together.
                if (s.Received + written + n > s.Size)
                    throw new PstImportException("PST_TOO_MUCH_DATA", "Mehr Daten als angekündigt.", StatusCodes.Status400BadRequest);
                // One request may carry at most 32 MiB; bytes written before that point was
                // crossed stay in the file and raise the received count.
                if (written + n > 32L * 1024 * 1024)
                    throw new PstImportException("PST_CHUNK_TOO_LARGE", "Teilstück zu groß.", StatusCodes.Status413PayloadTooLarge);

                // Sniff the PST magic so random uploads don't fill the disk.
                if (s.Received == 0 && written == 0 && n >= 4 &&
                    !(buffer[0] == (byte)'!' && buffer[1] == (byte)'B' && buffer[2] == (byte)'D' && buffer[3] == (byte)'N'))
                {
                    // Only the very first read of the file is checked, and only when it returns at
                    // least four bytes; the file must begin with the ASCII bytes !BDN.
                    throw new PstImportException("PST_NOT_A_PST", "Die Datei ist keine PST-Datei.", StatusCodes.Status400BadRequest);
                }

                await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                written += n;
            }
            await fs.FlushAsync(ct).ConfigureAwait(false);
            // Metadata is updated only after the whole body has been flushed; GetUpload would
            // derive the same count from the file length anyway.
            s.Received += written;
            s.UpdatedUtc = DateTimeOffset.UtcNow;
            SaveUpload(s);
            return s;
        }
        catch (OperationCanceledException) when (!requestCt.IsCancellationRequested)
        {
            throw new PstImportException("PST_CHUNK_TIMEOUT", "Das Teilstück kam zu langsam an. Bitte erneut senden.", StatusCodes.Status408RequestTimeout);
        }
        finally
        {
            // Released on every path once the gate was acquired, including errors.
            gate.Release();
        }
    }

    public bool DeleteUpload(Guid id, Guid ownerId)
    {
        var s = GetUpload(id, ownerId);
        if (s is null) return false;
        // An upload feeding an active job cannot be deleted, since that job reads the file.
        if (_jobs.Values.Any(j => j.UploadId == id && j.IsActive))
            throw new PstImportException("PST_UPLOAD_IN_USE", "Der Upload wird gerade importiert.", StatusCodes.Status409Conflict);
        RemoveUploadFiles(id);
        return true;
    }

    private void RemoveUploadFiles(Guid id)
    {
        TryDelete(UploadDataPath(id));
        TryDelete(UploadMetaPath(id));
        _uploadLocks.TryRemove(id, out _);
    }

    /// <summary>Drops uploads that were abandoned halfway and conversion leftovers (interrupted imports keep theirs).</summary>
    private void CleanupStaleUploads()
    {
        try
        {
            foreach (var s in ListAllUploads().ToList())
            {
                // First pass: incomplete uploads created at least two days ago are removed unless
                // an active job uses them.
                if (s.Received < s.Size && s.CreatedUtc <= DateTimeOffset.UtcNow.AddDays(-2)
                    && !_jobs.Values.Any(j => j.UploadId == s.Id && j.IsActive))
                    RemoveUploadFiles(s.Id);
            }
            // Second pass works on raw files in the folder, including leftovers whose partner file
            // is already gone.
            foreach (var path in Directory.EnumerateFiles(UploadDir))
            {
                var info = new FileInfo(path);
                // Files written within the last seven days are always kept.
                if (info.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-7)) continue;
                var name = info.Name.Split('.')[0];
                // The part before the first dot must be an id in "N" form; any other file older
                // than seven days is deleted.
                if (!Guid.TryParseExact(name, "N", out var id)) { TryDelete(path); continue; }
                // An old file is kept only while an active job uses it, or while a resumable job
                // for it finished less than seven days ago.
                var busy = _jobs.Values.Any(j => j.UploadId == id
                    && (j.IsActive || (j.CanResume && j.FinishedUtc is { } f && f > DateTimeOffset.UtcNow.AddDays(-7))));
                if (!busy) TryDelete(path);
            }
        }
        catch (IOException) { /* best effort */ }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    private static string SafeName(string name)
    {
        // Backslashes become slashes so Path.GetFileName strips Windows-style directories on every
        // platform: C:\Users\me\box.pst yields box.pst.
        var clean = Path.GetFileName((name ?? string.Empty).Replace('\\', '/'));
        // Control characters and characters reserved in Windows file names are removed, then
        // spaces at both ends.
        clean = new string(clean.Where(c => !char.IsControl(c) && c is not ('"' or '*' or '/' or ':' or '<' or '>' or '?' or '|')).ToArray()).Trim();
        if (clean.Length > 120) clean = clean[..120];
        // Capped at 120 characters, so a longer name loses its end, extension included, and then
        // fails the .pst check in CreateUpload; a name that ends up empty becomes import.pst.
        return clean.Length > 0 ? clean : "import.pst";
    }

    // ---------------------------------------------------------------------
    // Jobs
    // ---------------------------------------------------------------------

    public IReadOnlyList<PstImportJob> Jobs => _jobs.Values.OrderByDescending(j => j.CreatedUtc).ToList();

    public PstImportJob? GetJob(Guid id) => _jobs.TryGetValue(id, out var job) ? job : null;

    public bool Cancel(Guid id)
    {
        // Unknown or finished jobs return false; otherwise the job's token is cancelled, which
        // ends a queued job while it waits for a slot and a running job at its next cancellation
        // check.
        if (!_jobs.TryGetValue(id, out var job) || !job.IsActive) return false;
        job.AddLog("Abbruch angefordert / cancel requested");
        job.Cts.Cancel();
        return true;
    }

    /// <summary>Registers a job; the import itself runs fire-and-forget.</summary>
    public async Task<PstImportJob> StartAsync(PstImportRequestDto req, Principal starter, Principal target, bool fromWebmail, CancellationToken ct)
    {
        string path;
        string fileName;
        long size;
        string source;

        // An upload id takes precedence over a server path when both are given.
        if (req.UploadId is { } uploadId)
        {
            // The upload must belong to the starter, which may be a different principal from the
            // import target.
            var s = GetUpload(uploadId, starter.Id) ?? throw new PstImportException("PST_UPLOAD_NOT_FOUND", "Upload nicht gefunden.", StatusCodes.Status404NotFound);
            if (!s.Complete) throw new PstImportException("PST_UPLOAD_INCOMPLETE", "Der Upload ist noch nicht vollständig.", StatusCodes.Status409Conflict);
            path = UploadDataPath(uploadId);
            fileName = s.FileName;
            size = s.Size;
            // Source records the kind of job: webmail, upload or server; only webmail jobs use the
            // reserved slot queue and the one-per-mailbox rule.
            source = fromWebmail ? "webmail" : "upload";
        }
        else if (!string.IsNullOrWhiteSpace(req.ServerPath) && !fromWebmail)
        {
            // Surrounding spaces and quotes from pasted paths are stripped before validation.
            path = req.ServerPath.Trim().Trim('"');
            if (!Path.IsPathFullyQualified(path)) throw new PstImportException("PST_PATH_INVALID", "Bitte einen absoluten Pfad auf dem Server angeben.", StatusCodes.Status400BadRequest);
            if (!path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)) throw new PstImportException("PST_INVALID_TYPE", "Der Pfad muss auf eine .pst-Datei zeigen.", StatusCodes.Status400BadRequest);
            // GetFullPath normalizes segments such as .. after the absolute-path and extension
            // checks have passed.
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new PstImportException("PST_PATH_NOT_FOUND", "Datei auf dem Server nicht gefunden.", StatusCodes.Status404NotFound);
            fileName = Path.GetFileName(path);
            size = new FileInfo(path).Length;
            source = "server";
        }
        else
        {
            throw new PstImportException("PST_SOURCE_MISSING", "Bitte einen Upload oder einen Serverpfad angeben.", StatusCodes.Status400BadRequest);
        }

        // Claim the upload and the mailbox atomically before anything long-running:
        // otherwise two requests could both pass the duplicate check while the first
        // one is still converting, and the losing job would fail later with a raw error.
        // Everything above is cheap by design (the full metadata pass runs in the job,
        // with the progress bar), so the lock is cheap too.
        var reservations = new List<string>(2);
        lock (_startLock)
        {
            // Each claim is checked against both pending reservations and registered active jobs.
            if (req.UploadId is { } usedUpload
                && (_startReservations.Contains($"u:{usedUpload}") || _jobs.Values.Any(j => j.UploadId == usedUpload && j.IsActive)))
            {
                throw new PstImportException("PST_UPLOAD_IN_USE", "Der Upload wird bereits importiert.", StatusCodes.Status409Conflict);
            }
            if (fromWebmail && (_startReservations.Contains($"w:{target.Id}")
                || _jobs.Values.Any(j => j.TargetPrincipalId == target.Id && j.Source == "webmail" && j.IsActive)))
            {
                throw new PstImportException("PST_JOB_RUNNING", "Es läuft bereits ein PST-Import für Ihr Postfach.", StatusCodes.Status409Conflict);
            }
            if (req.UploadId is { } uploadClaim) reservations.Add($"u:{uploadClaim}");
            if (fromWebmail) reservations.Add($"w:{target.Id}");
            foreach (var reservation in reservations) _startReservations.Add(reservation);
        }

        try
        {
            // Reservations stay in place until registration has either failed or put the job into
            // _jobs.
            return await RegisterJobAsync(req, starter, target, path, fileName, size, source).ConfigureAwait(false);
        }
        finally
        {
            lock (_startLock) { foreach (var reservation in reservations) _startReservations.Remove(reservation); }
        }
    }

    /// <summary>One slot always stays free for administrator imports, but a personal mailbox
    /// import never gets fewer than one slot.</summary>
    public static int WebmailSlotCount(int maxParallelJobs) => Math.Max(1, maxParallelJobs - 1);

    /// <summary>Validates the target, cleans up history, creates the job and starts it.</summary>
    private Task<PstImportJob> RegisterJobAsync(PstImportRequestDto req, Principal starter, Principal target,
        string path, string fileName, long size, string source)
    {
        try
        {
            // Opening the PST once validates it before any job exists; the probe is closed right
            // away.
            using var probe = PstStore.Open(path, ReadLimits());
        }
        catch (PstFormatException ex)
        {
            // A file that is not a valid PST cannot be imported, so its upload is deleted; an I/O
            // error may pass and leaves the upload in place.
            if (req.UploadId is { } up) RemoveUploadFiles(up);
            throw new PstImportException("PST_INVALID", ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PstImportException("PST_UNREADABLE", "Datei nicht lesbar: " + ex.Message, StatusCodes.Status400BadRequest);
        }

        // Any mode other than merge, a missing one included, means folder mode.
        var mode = string.Equals(req.Mode, "merge", StringComparison.OrdinalIgnoreCase) ? "merge" : "folder";
        var defaultName = Path.GetFileNameWithoutExtension(fileName);
        // Merge writes into the account's existing folders and so has no root; folder mode puts
        // everything below one folder path, by default Import/ plus the file name without
        // extension. Example: a target folder of " a\b/../c " normalizes to a/b/c.
        var targetRoot = mode == "merge"
            ? string.Empty
            : NormalizeFolderPath(string.IsNullOrWhiteSpace(req.TargetFolder) ? "Import/" + defaultName : req.TargetFolder);
        // A target made only of dots and slashes normalizes to empty and falls back to the
        // default.
        if (mode == "folder" && targetRoot.Length == 0) targetRoot = "Import/" + SanitizeFolderName(defaultName);

        var job = new PstImportJob
        {
            Source = source,
            FileName = fileName,
            FileSize = size,
            StartedById = starter.Id,
            StartedBy = starter.Name,
            TargetPrincipalId = target.Id,
            TargetTenantId = target.TenantId,
            TargetAddress = target.Name,
            TargetRoot = targetRoot,
            Mode = mode,
            FilePath = path,
            UploadId = req.UploadId,
            Request = req
        };

        // Keep the history bounded.
        foreach (var old in _jobs.Values.Where(j => !j.IsActive).OrderByDescending(j => j.CreatedUtc).Skip(49))
            _jobs.TryRemove(old.Id, out _);
        // Just before this, every finished job beyond the 49 newest is dropped, keeping the
        // in-memory history close to the 50 that SnapshotJobs persists.
        _jobs[job.Id] = job;
        _jobsFile.MarkDirty();

        job.AddLog($"Import von {fileName} ({size / 1024.0 / 1024:0.0} MB) nach {target.Name} eingereiht, Ziel: {(mode == "merge" ? "in bestehende Ordner" : targetRoot)}");
        // The import runs in the background; the caller of StartAsync gets the job right away.
        _ = Task.Run(() => RunQueuedAsync(job));
        return Task.FromResult(job);
    }

    /// <summary>PST read limits derived from the configured maximum message size, so no message
    /// that could end up being imported is dropped by the reader's own defaults.</summary>
    private PstReadLimits ReadLimits() => new() { MaxNodeBytes = Math.Max(16, Settings.MaxMessageMb) * 1024L * 1024 };

    /// <summary>Waits for a job slot (and, for personal mailbox imports, for their reserved one),
    /// honoring cancellation as well.</summary>
    private async Task RunQueuedAsync(PstImportJob job)
    {
        // The semaphore instances are read once, so the releases in finally go to the same objects
        // that were waited on even if UpdateSettings has replaced them meanwhile.
        var slots = _slots;
        var webmailSlots = job.Source == "webmail" ? _webmailSlots : null;
        var webmailTaken = false;
        try
        {
            // Webmail jobs take a webmail slot before a general one; with MaxParallelJobs 4 there
            // are 3 webmail slots, so at most three webmail imports run at once and one general
            // slot stays open for other sources.
            if (webmailSlots is not null)
            {
                await webmailSlots.WaitAsync(job.Cts.Token).ConfigureAwait(false);
                webmailTaken = true;
            }
            await slots.WaitAsync(job.Cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait never got the general slot, so only a webmail slot already taken is
            // returned.
            if (webmailTaken) webmailSlots!.Release();
            job.State = "cancelled";
            job.FinishedUtc = DateTimeOffset.UtcNow;
            // Cancelled while still queued: the upload is deleted and the state written at once,
            // as RunAsync does for jobs that ran.
            Cleanup(job);
            FlushJobs();
            return;
        }
        try
        {
            await RunAsync(job).ConfigureAwait(false);
        }
        finally
        {
            slots.Release();
            if (webmailTaken) webmailSlots!.Release();
        }
    }

    public async Task RunAsync(PstImportJob job)
    {
        job.State = "running";
        job.StartedUtc = DateTimeOffset.UtcNow;
        _jobsFile.MarkDirty();
        // The timeout and Cancel share the job's token, so a timed-out job also ends as cancelled;
        // the log line in the handler below tells them apart.
        job.Cts.CancelAfter(TimeSpan.FromHours(Settings.JobTimeoutHours));
        var ct = job.Cts.Token;

        try
        {
            // The target is read again at run time because the account may have been removed while
            // the job waited.
            var target = await _store.GetPrincipalByIdAsync(job.TargetPrincipalId, ct).ConfigureAwait(false)
                ?? throw new PstImportException("PST_TARGET_MISSING", "Zielkonto existiert nicht mehr.", StatusCodes.Status400BadRequest);

            // Opened again here because the probe in RegisterJobAsync is already closed; the read
            // limits come from the current settings.
            using var pst = PstStore.Open(job.FilePath, ReadLimits());
            job.Format = (pst.IsUnicode ? "Unicode" : "ANSI") + " · " + pst.CryptMethod switch
            {
                PstCryptMethod.Permute => "komprimierbare Verschlüsselung",
                PstCryptMethod.Cyclic => "hohe Verschlüsselung",
                _ => "unverschlüsselt"
            };
            job.AddLog($"PST geöffnet: {job.Format}, Anzeigename \"{pst.DisplayName}\"");

            // A failed count is logged as an error but the import still goes on, so the total may
            // keep its initial value.
            try { job.TotalItems = pst.CountMessages(); }
            catch (PstFormatException ex) { job.AddError("Elemente konnten nicht gezählt werden: " + ex.Message); }
            job.AddLog($"{job.TotalItems} Elemente gefunden");

            var run = new ImportRun(this, job, pst, target, ct);
            await run.ExecuteAsync().ConfigureAwait(false);

            // A cancellation noticed inside ExecuteAsync without an exception still ends as
            // cancelled; otherwise any logged error or a quota stop gives done-with-errors.
            job.State = ct.IsCancellationRequested ? "cancelled"
                : job.Errors.Count > 0 || job.QuotaReached ? "done-with-errors" : "done";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            job.State = "cancelled";
            // Elapsed time at or past the configured timeout means the deadline fired rather than
            // a user cancel.
            job.AddLog(job.StartedUtc!.Value.AddHours(Settings.JobTimeoutHours) <= DateTimeOffset.UtcNow
                ? "Zeitlimit erreicht, Import beendet"
                : "Import abgebrochen");
        }
        catch (PstFormatException ex)
        {
            job.State = "failed";
            job.Error = ex.Message;
            job.AddError(ex.Message);
        }
        catch (Exception ex)
        {
            job.State = "failed";
            // Import exceptions carry user-facing messages and are shown as they are, anything
            // else gets an internal-error prefix; every exception reaching this handler is logged
            // and recorded.
            job.Error = ex is PstImportException ? ex.Message : "Interner Fehler: " + ex.Message;
            job.AddError(job.Error);
            _logger.LogWarning(ex, "PST import job {Job} failed", job.Id);
            _exceptions.Record(ex, "Migration", "PST:" + job.TargetAddress, ExceptionSeverity.Error, user: job.TargetAddress);
        }
        finally
        {
            job.CurrentFolder = string.Empty;
            job.FinishedUtc = DateTimeOffset.UtcNow;
            job.AddLog($"Ende: {job.State}. Mails {job.MailImported} neu, {job.MailDuplicates} Duplikate, {job.MailFailed} Fehler; Termine {job.Calendar}, Kontakte {job.Contacts}, Aufgaben {job.Tasks}, Notizen {job.Notes}");
            // Runs for every outcome: the upload file is deleted, the job list written
            // immediately, and cache refresh failures are swallowed so they cannot change the
            // job's result.
            Cleanup(job);
            FlushJobs();
            try { await _hotCache.RefreshAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            // One summary event per job, scoped to the target's tenant.
            _events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Migration",
                $"PST import {job.FileName} -> {job.TargetAddress}: {job.State}, {job.MailImported} mails, {job.Calendar} appointments, {job.Contacts} contacts, {job.Tasks} tasks, {job.Notes} notes.",
                job.TargetTenantId));
        }
    }

    /// <summary>Removes the server-side file of web imports once they are over.</summary>
    private void Cleanup(PstImportJob job)
    {
        if (job.UploadId is { } up) RemoveUploadFiles(up);
    }

    // ---------------------------------------------------------------------
    // Import engine
    // ---------------------------------------------------------------------

    private enum FolderKind { Mail, Calendar, Contacts, Tasks, Notes, Other }

    /// <summary>
    /// Holds the state of one job's walk through the PST; it is created per run and driven by
    /// sequential awaits, so its collections are never touched by two threads at once.
    /// </summary>
    private sealed class ImportRun
    {
        private readonly PstImportService _svc;
        private readonly PstImportJob _job;
        private readonly PstStore _pst;
        private readonly Principal _user;
        private readonly CancellationToken _ct;
        /// <summary>
        /// _visited stops folder cycles and counts folders against MaxFolders; _hashes caches blob
        /// hashes per target mailbox; _touched collects DAV collections to announce at the end.
        /// </summary>
        private readonly HashSet<uint> _visited = new();
        private readonly Dictionary<Guid, HashSet<string>> _hashes = new();
        private readonly HashSet<DavCollection> _touched = new();
        private List<Mailbox> _boxes = new();
        /// <summary>
        /// Dedup keys read from the index file plus those added during this run.
        /// </summary>
        private HashSet<string> _imported = new();
        private StreamWriter? _index;
        private Mailbox? _rootBox;

        // Storage limits are per mailbox (quota) and per domain (retention).
        private long _usedBytes;
        /// <summary>
        /// Quota values start from the principal loaded at run start; between refreshes every 200
        /// messages the run adds its own message sizes.
        /// </summary>
        private long _quotaBytes;
        private int _sinceRefresh;
        private bool _mailStopped;
        private long _groupwareBytes;
        /// <summary>
        /// Total stored DAV text of the account, loaded on the first groupware item that passes the
        /// count limit.
        /// </summary>
        private long? _davUsedChars;
        private int _groupwareItems;
        private bool _groupwareStopped;
        /// <summary>
        /// When the domain enforces retention, every blob is written with its lock mode and a
        /// retain-until time of now plus the retention days.
        /// </summary>
        private BlobWriteRequest? _blobRequest;
        private DateTimeOffset? _retainUntil;
        private bool _clamWarned;
        private int _warningLines;
        private readonly HashSet<DavCollectionKind> _defaultUsed = new();

        public ImportRun(PstImportService svc, PstImportJob job, PstStore pst, Principal user, CancellationToken ct)
        {
            _svc = svc;
            _job = job;
            _pst = pst;
            _user = user;
            _ct = ct;
        }

        public async Task ExecuteAsync()
        {
            var req = _job.Request;
            // Default mailboxes are ensured first so merge mode can map PST folders onto Inbox,
            // Sent and the others by special use.
            await _svc._store.EnsureDefaultMailboxesAsync(_user.Id, _ct).ConfigureAwait(false);
            // In-memory view used for folder lookups; CreateAsync appends to it, so folders
            // created in this run are found again without another query.
            _boxes = (await _svc._store.ListMailboxesAsync(_user.Id, _ct).ConfigureAwait(false)).ToList();
            _usedBytes = _user.UsedBytes;
            _quotaBytes = _user.QuotaBytes;
            if (_user.DomainId is { } domainId)
            {
                var domain = await _svc._store.GetDomainByIdAsync(domainId, _ct).ConfigureAwait(false);
                // Retention applies only with a lock mode other than None and a positive number of
                // days.
                if (domain is not null && domain.RetentionLockMode != BlobLockMode.None && domain.RetentionDays > 0)
                {
                    _retainUntil = DateTimeOffset.UtcNow.AddDays(domain.RetentionDays);
                    _blobRequest = new BlobWriteRequest { LockMode = domain.RetentionLockMode, RetainUntilUtc = _retainUntil };
                    _job.AddLog($"Aufbewahrung der Domain aktiv: {domain.RetentionDays} Tage ({domain.RetentionLockMode})");
                }
            }

            // Duplicate index.
            var idx = _svc.IndexPath(_user.Id);
            if (File.Exists(idx))
            {
                // Opened with FileShare.ReadWrite so it can be read while another writer holds it
                // open; blank lines are ignored.
                using var reader = new StreamReader(new FileStream(idx, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                string? line;
                while ((line = await reader.ReadLineAsync(_ct).ConfigureAwait(false)) is not null)
                    if (line.Length > 0) _imported.Add(line);
            }

            // DAV defaults are ensured only when at least one groupware kind is requested.
            if (req.IncludeCalendar || req.IncludeContacts || req.IncludeNotes || req.IncludeTasks)
                await _svc._store.EnsureDefaultDavCollectionsAsync(_user.Id, _ct).ConfigureAwait(false);

            // New keys are appended, so the file grows across runs and every earlier key stays in
            // force.
            _index = new StreamWriter(new FileStream(idx, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));

            try
            {
                // In folder mode the root path is created before the walk so top-level PST folders
                // land below it.
                if (_job.Mode == "folder" && req.IncludeMail)
                    _rootBox = await EnsurePathAsync(_job.TargetRoot).ConfigureAwait(false);

                // The walk starts at the PST's IPM subtree with Mail as the inherited kind, so
                // top-level folders without a container class are treated as mail.
                await WalkAsync(_pst.IpmSubtreeNid!.Value, null, string.Empty, 0, FolderKind.Mail).ConfigureAwait(false);
            }
            finally
            {
                // The index is closed and change events are published even when the walk was
                // cancelled or failed, so keys of messages already stored reach the disk.
                await _index!.DisposeAsync().ConfigureAwait(false);
                foreach (var col in _touched)
                    _svc._events.Publish(new GroupwareChangedEvent(_user.Id, col.Kind, col.Slug));
            }
        }

        private async Task WalkAsync(uint folderNid, Mailbox? parentBox, string parentPath, int depth, FolderKind parentKind)
        {
            // Direct children of the subtree root are at depth 0; beyond the reader's
            // MaxFolderDepth the branch is dropped with an error.
            if (depth > _pst.Limits.MaxFolderDepth)
            {
                _job.AddError(parentPath + ": Ordner zu tief verschachtelt, Rest übersprungen.");
                return;
            }

            IReadOnlyList<uint> subs;
            try { subs = _pst.GetSubFolderNids(folderNid); }
            catch (PstFormatException ex) { _job.AddError((parentPath.Length == 0 ? "/" : parentPath) + ": Unterordner nicht lesbar (" + ex.Message + ")."); return; }

            foreach (var nid in subs)
            {
                _ct.ThrowIfCancellationRequested();
                // A folder id seen before is skipped, which stops cycles; once more than
                // MaxFolders ids are recorded, every further folder is skipped as well.
                if (!_visited.Add(nid) || _visited.Count > _pst.Limits.MaxFolders) continue;

                PstFolder f;
                try { f = _pst.GetFolder(nid); }
                catch (PstFormatException ex) { _job.AddError(parentPath + ": Ordner nicht lesbar (" + ex.Message + ")."); continue; }

                // Sanitized names replace slashes, so a PST folder called A/B becomes one folder
                // A-B rather than two levels.
                var name = SanitizeFolderName(f.Name);
                var path = parentPath.Length == 0 ? name : parentPath + "/" + name;
                _job.CurrentFolder = path;

                var topLevel = depth == 0;
                // System folders are matched by name or by the PST's Outbox id, only at the top
                // level; their direct item counts are added as skipped and their subfolders are
                // not walked.
                if (topLevel && (SkippedTopLevel.Contains(f.Name.Trim()) || nid == _pst.OutboxNid))
                {
                    _job.AddLog(path + ": Systemordner übersprungen");
                    _job.SkippedItems += f.ContentCount;
                    _job.ProcessedItems += f.ContentCount;
                    continue;
                }

                var kind = Classify(f.ContainerClass, parentKind);
                Mailbox? box = null;
                // Mail folders get a mailbox before their messages are imported; folders of a kind
                // that was not requested fall to default and are only counted.
                switch (kind)
                {
                    case FolderKind.Mail when _job.Request.IncludeMail:
                        box = await ResolveMailboxAsync(f, nid, name, parentBox, topLevel).ConfigureAwait(false);
                        await ImportMailAsync(nid, box, path).ConfigureAwait(false);
                        break;
                    case FolderKind.Calendar when _job.Request.IncludeCalendar:
                        await ImportGroupwareAsync(nid, f, kind, path).ConfigureAwait(false);
                        break;
                    case FolderKind.Contacts when _job.Request.IncludeContacts:
                        await ImportGroupwareAsync(nid, f, kind, path).ConfigureAwait(false);
                        break;
                    case FolderKind.Tasks when _job.Request.IncludeTasks:
                        await ImportGroupwareAsync(nid, f, kind, path).ConfigureAwait(false);
                        break;
                    case FolderKind.Notes when _job.Request.IncludeNotes:
                        await ImportGroupwareAsync(nid, f, kind, path).ConfigureAwait(false);
                        break;
                    case FolderKind.Other:
                        _job.AddLog($"{path}: Ordnertyp {f.ContainerClass} wird nicht übernommen ({f.ContentCount} Elemente)");
                        SkipContents(nid);
                        break;
                    default:
                        SkipContents(nid);
                        break;
                }

                // Children of a mail folder nest under its mailbox, children of other folders
                // under the nearest mail ancestor's mailbox, so a mail folder below a calendar
                // keeps its place. When mail is excluded, box stays null and the parent passes
                // through.
                await WalkAsync(nid, kind == FolderKind.Mail ? (box ?? parentBox) : parentBox, path, depth + 1, kind).ConfigureAwait(false);
                box = null;
            }
        }

        /// <summary>Counts the contents of a folder we are not importing.</summary>
        private void SkipContents(uint nid)
        {
            try
            {
                // Read errors simply leave the counts unchanged.
                var n = _pst.GetMessageNids(nid).Count;
                _job.SkippedItems += n;
                _job.ProcessedItems += n;
            }
            catch (PstFormatException) { }
        }

        private static FolderKind Classify(string containerClass, FolderKind parentKind)
        {
            var c = containerClass.Trim();
            // An empty class inherits the parent's kind, except that below an Other folder it
            // falls back to Mail.
            if (c.Length == 0) return parentKind != FolderKind.Other ? parentKind : FolderKind.Mail;
            // Prefix matching also covers subclasses, so IPF.Note.OutlookHomepage counts as mail.
            if (c.StartsWith("IPF.Note", StringComparison.OrdinalIgnoreCase) || c.StartsWith("IPF.Imap", StringComparison.OrdinalIgnoreCase)) return FolderKind.Mail;
            if (c.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase)) return FolderKind.Calendar;
            if (c.StartsWith("IPF.Contact", StringComparison.OrdinalIgnoreCase)) return FolderKind.Contacts;
            if (c.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase)) return FolderKind.Tasks;
            if (c.StartsWith("IPF.StickyNote", StringComparison.OrdinalIgnoreCase)) return FolderKind.Notes;
            // Any other class is reported and skipped by WalkAsync.
            return FolderKind.Other;
        }

        // ------------------------------------------------------------
        // Mail folders
        // ------------------------------------------------------------

        private async Task<Mailbox> EnsurePathAsync(string path)
        {
            Mailbox? parent = null;
            // Each segment reuses a folder of that name under the previous one, ignoring case, or
            // creates it. Called only in folder mode, where the target root is never empty, so
            // parent is set once the loop ends.
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = SanitizeFolderName(part);
                var existing = FindChild(parent?.Id, name);
                if (existing is null) existing = await CreateAsync(parent?.Id, name).ConfigureAwait(false);
                parent = existing;
            }
            return parent!;
        }

        private Mailbox? FindChild(Guid? parentId, string name)
            => _boxes.FirstOrDefault(b => b.ParentId == parentId && b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        private async Task<Mailbox> CreateAsync(Guid? parentId, string name)
        {
            // Folders created by an import never get a special use.
            var mb = new Mailbox { PrincipalId = _user.Id, ParentId = parentId, Name = name, SpecialUse = SpecialUseFolder.None };
            await _svc._store.UpsertMailboxAsync(mb, _ct).ConfigureAwait(false);
            _boxes.Add(mb);
            _job.FoldersCreated++;
            return mb;
        }

        private async Task<Mailbox> ResolveMailboxAsync(PstFolder folder, uint nid, string name, Mailbox? parentBox, bool topLevel)
        {
            // Merge mode matches a top-level folder in this order: the account folder with the
            // same special use, then a top-level folder of the same name, then a special-use
            // top-level folder of that name, and only then creates one. Example: a top-level
            // Posteingang maps to the account's inbox.
            if (_job.Mode == "merge" && topLevel)
            {
                // Map onto the account's well-known folders first.
                var special = SpecialFor(folder, nid);
                if (special != SpecialUseFolder.None && _boxes.FirstOrDefault(b => b.SpecialUse == special) is { } bySpecial) return bySpecial;
                var existing = FindChild(null, name);
                if (existing is null)
                {
                    existing = _boxes.FirstOrDefault(b => b.ParentId is null && b.SpecialUse != SpecialUseFolder.None
                        && b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    existing ??= await CreateAsync(null, name).ConfigureAwait(false);
                }
                return existing;
            }

            // Folder mode and every deeper level in merge mode nest under the parent mailbox or
            // the import root; a top-level folder in merge mode with no match above is created at
            // the account's top level instead.
            var parent = parentBox ?? _rootBox;
            return FindChild(parent?.Id, name) ?? await CreateAsync(parent?.Id, name).ConfigureAwait(false);
        }

        private SpecialUseFolder SpecialFor(PstFolder f, uint nid)
        {
            // Node ids the PST itself marks as sent, deleted, drafts or junk win over name
            // matching; the inbox is found by name only.
            if (nid == _pst.SentMailNid) return SpecialUseFolder.Sent;
            if (nid == _pst.WastebasketNid) return SpecialUseFolder.Trash;
            if (nid == _pst.DraftsNid) return SpecialUseFolder.Drafts;
            if (nid == _pst.JunkNid) return SpecialUseFolder.Junk;
            var name = f.Name.Trim();
            if (InboxNames.Contains(name)) return SpecialUseFolder.Inbox;
            if (SentNames.Contains(name)) return SpecialUseFolder.Sent;
            if (TrashNames.Contains(name)) return SpecialUseFolder.Trash;
            if (DraftNames.Contains(name)) return SpecialUseFolder.Drafts;
            if (JunkNames.Contains(name)) return SpecialUseFolder.Junk;
            return SpecialUseFolder.None;
        }

        private async Task ImportMailAsync(uint folderNid, Mailbox target, string path)
        {
            IReadOnlyList<uint> nids;
            try { nids = _pst.GetMessageNids(folderNid); }
            catch (PstFormatException ex) { _job.AddError(path + ": Inhaltsverzeichnis nicht lesbar (" + ex.Message + ")."); return; }
            // Empty folders return before anything is loaded.
            if (nids.Count == 0) return;

            // After a quota stop the whole folder is counted as skipped without reading any
            // message.
            if (_mailStopped) { _job.SkippedItems += nids.Count; _job.ProcessedItems += nids.Count; return; }

            // Blob hashes of the target mailbox are loaded once per mailbox and run, then grow as
            // messages are added.
            if (!_hashes.TryGetValue(target.Id, out var hashes))
            {
                var existing = await _svc._store.ListMessagesInMailboxAsync(target.Id, true, _ct).ConfigureAwait(false);
                hashes = existing.Select(m => m.BlobSha256Hex).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _hashes[target.Id] = hashes;
            }

            // The same limit goes to the MIME builder, and a result still above it is rejected
            // below. Example: MaxMessageMb 25 gives 26,214,400 bytes.
            var maxBytes = (long)_svc.Settings.MaxMessageMb * 1024 * 1024;
            var settings = _svc.Settings;

            foreach (var nid in nids)
            {
                _ct.ThrowIfCancellationRequested();
                _job.ProcessedItems++;

                if (_mailStopped) { _job.SkippedItems++; continue; }

                var label = $"{path}: Nachricht 0x{nid:X}";
                try
                {
                    var msg = _pst.ReadMessage(nid);
                    label = path + ": \"" + Shorten(msg.Subject) + "\"";

                    var built = PstMimeBuilder.Build(msg, maxBytes);
                    foreach (var w in built.Warnings) Warn(label + ": " + w);

                    if (built.Raw.Length > maxBytes)
                    {
                        _job.MailFailed++;
                        _job.AddError($"{label}: größer als {settings.MaxMessageMb} MB, übersprungen.");
                        continue;
                    }

                    // The key needs only Message-ID, date and raw size, so it is checked before
                    // quota, virus scan and blob storage, letting a re-run skip known messages
                    // cheaply.
                    var key = PstImportService.DedupKey(built.MessageId, built.Date, built.Raw.Length);
                    if (_imported.Contains(key)) { _job.MailDuplicates++; continue; }

                    // Quota watch-over: stop before overflowing instead of failing every later message.
                    if (_quotaBytes > 0 && ++_sinceRefresh >= 200)
                    {
                        // Every 200th message that gets this far reloads the principal, picking up
                        // storage used by other writes.
                        _sinceRefresh = 0;
                        var fresh = await _svc._store.GetPrincipalByIdAsync(_user.Id, _ct).ConfigureAwait(false);
                        if (fresh is not null) { _usedBytes = fresh.UsedBytes; _quotaBytes = fresh.QuotaBytes; }
                    }
                    // The first message that would overflow stops all mail import for the rest of
                    // the job; later messages and folders are counted as skipped. Example: a 1 GiB
                    // quota with 1023.9 MiB used refuses a 200 KiB message.
                    if (_quotaBytes > 0 && _usedBytes + built.Raw.Length > _quotaBytes)
                    {
                        _mailStopped = true;
                        _job.QuotaReached = true;
                        _job.SkippedItems++;
                        _job.AddError($"Speicherkontingent des Postfachs erreicht ({_quotaBytes / 1024.0 / 1024 / 1024:0.##} GB). Weitere Mails werden nicht importiert.");
                        continue;
                    }

                    // Messages with attachments get the same malware gate as live mail when enabled.
                    var infected = built.AttachmentCount > 0 && settings.ScanWithClamAv && await IsInfectedAsync(built.Raw, label).ConfigureAwait(false);
                    if (infected) { _job.VirusBlocked++; continue; }

                    await using var ms = new MemoryStream(built.Raw, false);
                    // The blob is stored before the duplicate check because its hash comes from
                    // the blob store.
                    var blob = await _svc._blobs.PutAsync(ms, _blobRequest, _ct).ConfigureAwait(false);

                    // The same raw content already in this mailbox counts as a duplicate even when
                    // its key was new.
                    if (hashes.Add(blob.Sha256Hex))
                    {
                        // PST status bits map to message flags; forwarded mail also gets the
                        // $Forwarded keyword.
                        var flags = (built.IsRead ? MessageFlags.Seen : 0)
                                  | (built.IsFlagged ? MessageFlags.Flagged : 0)
                                  | (built.IsDraft ? MessageFlags.Draft : 0)
                                  | (built.IsAnswered ? MessageFlags.Answered : 0)
                                  | (built.IsForwarded ? MessageFlags.Forwarded : 0);
                        var keywords = built.IsForwarded ? new[] { "$Forwarded" } : Array.Empty<string>();
                        // The message is stored with the internal date from the builder and with
                        // the retention time when the domain has one.
                        await _svc._pipeline.StoreAndIndexIntoMailboxAsync(_user, target, built.Message, built.Raw, blob, flags, keywords, _retainUntil, _ct, built.InternalDate).ConfigureAwait(false);
                        _job.MailImported++;
                        _job.Bytes += built.Raw.Length;
                        _usedBytes += built.Raw.Length;
                    }
                    else
                    {
                        _job.MailDuplicates++;
                    }

                    // The key is recorded whether the message was stored or found as a content
                    // duplicate, so the next run skips it at the key check.
                    if (_imported.Add(key))
                        await _index!.WriteLineAsync(key).ConfigureAwait(false);
                    // Flushing periodically keeps most keys on disk if the process stops midway
                    // through a folder.
                    if (_job.MailImported % 100 == 0) await _index!.FlushAsync(_ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (PstFormatException ex) { _job.MailFailed++; _job.AddError(label + ": " + ex.Message); }
                catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException or ArgumentException)
                {
                    // Per-message errors of these types are counted and logged and the import goes
                    // on; other exception types end the whole job in RunAsync.
                    _job.MailFailed++;
                    _job.AddError(label + ": " + ex.Message);
                }
            }

            // Final flush for the folder.
            await _index!.FlushAsync(_ct).ConfigureAwait(false);
        }

        /// <summary>Virus gate for mailboxes: anything found stays out of storage and search.</summary>
        private async Task<bool> IsInfectedAsync(byte[] raw, string label)
        {
            // Without the settings service, the scanner, or the scanner switched on, messages pass
            // unscanned.
            if (_svc._spamGuard is null || _svc._clam is null) return false;
            var snap = _svc._spamGuard.GetSnapshot();
            if (!snap.ClamAvEnabled) return false;
            try
            {
                using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
                // Each scan gets 30 seconds.
                scanCts.CancelAfter(TimeSpan.FromSeconds(30));
                var (infected, value) = await _svc._clam.ScanBytesAsync(raw, snap.ClamAvHost, snap.ClamAvPort, scanCts.Token).ConfigureAwait(false);
                if (infected) _job.AddError(label + ": Schadcode erkannt (" + value + "), nicht importiert.");
                return infected;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_ct.IsCancellationRequested)
            {
                // Engine unreachable: the outage is noted once and the import continues
                // without scanning instead of failing every later message.
                if (!_clamWarned) _job.AddLog("ClamAV nicht erreichbar, Anhänge werden ohne Virenprüfung übernommen: " + ex.Message);
                // The filter lets a cancelled job propagate, while a scan that hit its own
                // 30-second limit lands here like an unreachable engine and the message is
                // imported unscanned.
                _clamWarned = true;
                return false;
            }
        }

        private void Warn(string text)
        {
            // Only the first 300 warnings of a run reach the log; the counter keeps rising, so
            // later ones are dropped.
            if (_warningLines++ < 300) _job.AddLog("Hinweis " + text);
        }

        // ------------------------------------------------------------
        // Groupware folders
        // ------------------------------------------------------------

        private async Task ImportGroupwareAsync(uint folderNid, PstFolder folder, FolderKind kind, string path)
        {
            IReadOnlyList<uint> nids;
            try { nids = _pst.GetMessageNids(folderNid); }
            catch (PstFormatException ex) { _job.AddError(path + ": Inhaltsverzeichnis nicht lesbar (" + ex.Message + ")."); return; }

            // Any kind reaching here other than Calendar, Contacts or Tasks maps to Notes;
            // WalkAsync calls this only for those four.
            var davKind = kind switch
            {
                FolderKind.Calendar => DavCollectionKind.Calendar,
                FolderKind.Contacts => DavCollectionKind.AddressBook,
                FolderKind.Tasks => DavCollectionKind.Tasks,
                _ => DavCollectionKind.Notes,
            };

            // The collection is resolved on the first item that passes all limits, so a folder
            // with nothing importable creates no collection.
            DavCollection? collection = null;

            foreach (var nid in nids)
            {
                _ct.ThrowIfCancellationRequested();
                _job.ProcessedItems++;
                var label = $"{path}: Element 0x{nid:X}";
                try
                {
                    var msg = _pst.ReadMessage(nid);
                    label = path + ": \"" + Shorten(msg.Subject.Length > 0 ? msg.Subject : msg.Properties.GetString(0x3001) ?? string.Empty) + "\"";
                    var mc = msg.MessageClass;
                    var warnings = new List<string>();
                    string? raw = null;
                    // Item and folder types must agree, so an appointment in a contacts folder,
                    // for instance, is skipped with a warning; task requests are kept out of task
                    // folders.
                    switch (davKind)
                    {
                        case DavCollectionKind.Calendar when mc.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase):
                            raw = PstGroupwareConverter.ToICalendar(msg, warnings);
                            break;
                        case DavCollectionKind.AddressBook when mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase):
                            raw = PstGroupwareConverter.ToVCard(msg);
                            break;
                        case DavCollectionKind.Tasks when mc.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase) && !mc.StartsWith("IPM.TaskRequest", StringComparison.OrdinalIgnoreCase):
                            raw = PstGroupwareConverter.ToVTodo(msg);
                            break;
                        case DavCollectionKind.Notes when mc.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase):
                            raw = PstGroupwareConverter.ToVJournal(msg);
                            break;
                        default:
                            break;
                    }
                    foreach (var w in warnings) Warn(w);
                    if (raw is null)
                    {
                        _job.SkippedItems++;
                        Warn(label + ": Elementtyp " + mc + " wird hier nicht übernommen");
                        continue;
                    }

                    // Per-item, per-job and per-account limits keep groupware imports bounded.
                    var itemBytes = System.Text.Encoding.UTF8.GetByteCount(raw);
                    if (itemBytes > MaxGroupwareItemBytes)
                    {
                        _job.SkippedItems++;
                        _job.AddError($"{label}: größer als {MaxGroupwareItemBytes / 1024 / 1024} MB, übersprungen.");
                        continue;
                    }
                    // The job count is checked only after the size check; once it or the storage
                    // cap is hit, every further groupware item of the job is skipped and the error
                    // is logged only once.
                    if (_groupwareStopped || ++_groupwareItems > MaxGroupwareItemsPerJob)
                    {
                        if (!_groupwareStopped) _job.AddError($"Mehr als {MaxGroupwareItemsPerJob} Kalender-, Kontakt-, Aufgaben- oder Notizelemente: weitere werden nicht importiert.");
                        _groupwareStopped = true;
                        _job.SkippedItems++;
                        continue;
                    }
                    // The account's stored DAV size is queried once per run and this run's bytes
                    // are added to it: 1000 MiB stored plus 23 MiB imported leaves 1 MiB for the
                    // next item.
                    var usedChars = _davUsedChars ??= await _svc._store.SumDavItemCharsAsync(_user.Id, _ct).ConfigureAwait(false);
                    if (usedChars + _groupwareBytes + itemBytes > 1024L * 1024 * 1024)
                    {
                        _groupwareStopped = true;
                        _job.SkippedItems++;
                        _job.AddError("Speichergrenze für Kalender, Kontakte, Aufgaben und Notizen erreicht (1 GB). Weitere Elemente werden nicht importiert.");
                        continue;
                    }

                    collection ??= await ResolveCollectionAsync(davKind, folder, folderNid, path).ConfigureAwait(false);
                    // Counters and the byte total rise only for items actually written; unchanged
                    // re-imports are counted separately.
                    if (await PutDavAsync(collection, davKind, raw).ConfigureAwait(false))
                    {
                        _groupwareBytes += itemBytes;
                        _touched.Add(collection);
                        switch (davKind)
                        {
                            case DavCollectionKind.Calendar: _job.Calendar++; break;
                            case DavCollectionKind.AddressBook: _job.Contacts++; break;
                            case DavCollectionKind.Tasks: _job.Tasks++; break;
                            case DavCollectionKind.Notes: _job.Notes++; break;
                        }
                    }
                    else
                    {
                        _job.GroupwareUnchanged++;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (PstFormatException ex) { _job.AddError(label + ": " + ex.Message); }
            }
        }

        private async Task<DavCollection> ResolveCollectionAsync(DavCollectionKind kind, PstFolder folder, uint nid, string path)
        {
            var builtIn = kind switch
            {
                DavCollectionKind.Calendar => _pst.CalendarNid,
                DavCollectionKind.AddressBook => _pst.ContactsNid,
                DavCollectionKind.Tasks => _pst.TasksNid,
                _ => _pst.NotesNid
            };

            string slug;
            string display;
            // In merge mode the PST's own default folder of this kind goes into the account's
            // default collection; if the PST has no such folder id, the first top-level folder of
            // the kind met in the walk takes that place.
            if (_job.Mode == "merge" && (nid == builtIn || (builtIn is null && !path.Contains('/') && !_defaultUsed.Contains(kind))))
            {
                // The account's own collection: merged into, like mail into the inbox.
                _defaultUsed.Add(kind);
                slug = "default";
                display = folder.Name;
            }
            else
            {
                // Other folders get a slug from a hash of target root, file name and folder path,
                // so importing the same file again finds the same collection instead of making a
                // new one.
                slug = "pst-" + PstImportService.Hash($"{_job.TargetRoot}|{Path.GetFileNameWithoutExtension(_job.FileName)}|{path}")[..20];
                var source = Path.GetFileNameWithoutExtension(_job.FileName);
                display = string.IsNullOrWhiteSpace(folder.Name) ? source : folder.Name.Trim() + " (" + source + ")";
            }

            var col = await _svc._store.GetDavCollectionBySlugAsync(_user.Id, kind, slug, _ct).ConfigureAwait(false);
            if (col is not null) return col;

            // Display names are capped at 120 characters.
            col = new DavCollection { PrincipalId = _user.Id, Kind = kind, Slug = slug, DisplayName = display.Length > 120 ? display[..120] : display };
            await _svc._store.UpsertDavCollectionAsync(col, _ct).ConfigureAwait(false);
            _job.AddLog(path + ": neue Sammlung \"" + col.DisplayName + "\" angelegt");
            // The slug is looked up again after the upsert and that copy is returned when found.
            return await _svc._store.GetDavCollectionBySlugAsync(_user.Id, kind, slug, _ct).ConfigureAwait(false) ?? col;
        }

        /// <summary>Writes one item with fresh PIM metadata; returns false when nothing changed.</summary>
        private async Task<bool> PutDavAsync(DavCollection col, DavCollectionKind kind, string raw)
        {
            // The item's UID names its resource; items without one get a UID from a hash of their
            // full text, so identical content maps to the same resource across runs.
            var uid = AppleImapNotesBridge.ExtractIcsProp(raw, "UID");
            if (string.IsNullOrWhiteSpace(uid)) uid = "pst-" + PstImportService.Hash(raw)[..24];
            var href = SafeHref(uid) + (kind == DavCollectionKind.AddressBook ? ".vcf" : ".ics");

            var existing = await _svc._store.GetDavItemByHrefAsync(col.Id, href, _ct).ConfigureAwait(false);
            // A live item with the same content, ignoring stamp lines, is left alone; a deleted or
            // different one is rewritten under its existing id.
            if (existing is not null && existing.DeletedAtUtc is null && SameContent(existing.RawData, raw)) return false;

            var isCard = kind == DavCollectionKind.AddressBook;
            var summary = AppleImapNotesBridge.ExtractIcsProp(raw, isCard ? "FN" : "SUMMARY");
            // Cards show email, organization and phone joined by " · " as secondary text; other
            // items show their location.
            var secondary = isCard
                ? string.Join(" · ", new[] { "EMAIL", "ORG", "TEL" }.Select(p => AppleImapNotesBridge.ExtractIcsProp(raw, p)).Where(s => !string.IsNullOrWhiteSpace(s)))
                : AppleImapNotesBridge.ExtractIcsProp(raw, "LOCATION");

            var item = new DavResourceItem
            {
                Id = existing?.Id ?? Guid.CreateVersion7(),
                CollectionId = col.Id,
                PrincipalId = _user.Id,
                HrefName = href,
                Uid = uid,
                ETag = "\"pending\"",
                ContentType = isCard ? "text/vcard; charset=utf-8" : "text/calendar; charset=utf-8",
                RawData = raw,
                Summary = summary,
                SecondaryText = secondary,
                StartUtc = isCard ? null : AppleImapNotesBridge.ParseIcsTime(AppleImapNotesBridge.ExtractIcsProp(raw, "DTSTART")),
                EndUtc = isCard ? null : AppleImapNotesBridge.ParseIcsTime(AppleImapNotesBridge.ExtractIcsProp(raw, "DTEND")),
            };
            await _svc._store.PutDavItemAsync(item, cancellationToken: _ct).ConfigureAwait(false);
            return true;
        }

        private static bool SameContent(string? a, string b)
        {
            if (a is null) return false;
            // DTSTAMP, LAST-MODIFIED and REV change on every conversion, so they are dropped
            // before comparing, after line endings are normalized.
            static IEnumerable<string> Lines(string s) => s.Replace("\r\n", "\n").Split('\n').Where(l =>
                !l.StartsWith("DTSTAMP:", StringComparison.OrdinalIgnoreCase)
                && !l.StartsWith("LAST-MODIFIED:", StringComparison.OrdinalIgnoreCase)
                && !l.StartsWith("REV:", StringComparison.OrdinalIgnoreCase));
            return Lines(a).SequenceEqual(Lines(b));
        }

        private static string SafeHref(string uid)
        {
            // A UID of 1 to 120 characters made only of ASCII letters, digits and -_.@ is used as
            // it is; anything else, such as one with spaces or slashes, becomes pst- plus 24 hex
            // digits of its hash.
            var ok = uid.Length is > 0 and <= 120 && uid.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '@');
            return ok ? uid : "pst-" + PstImportService.Hash(uid)[..24];
        }

        /// <summary>
        /// Labels keep 80 characters of a subject plus an ellipsis.
        /// </summary>
        private static string Shorten(string s) => s.Length <= 80 ? s : s[..80] + "...";
    }

    /// <summary>
    /// Angle brackets and case are removed from the Message-ID and the date is reduced to whole
    /// Unix seconds, so &lt;ABC@x&gt; and abc@x with the same date and size give the same key, the
    /// first 32 hex digits of its SHA-256.
    /// </summary>
    public static string DedupKey(string messageId, DateTimeOffset date, long size)
        => Hash($"{messageId.Trim().Trim('<', '>').ToLowerInvariant()}|{date.ToUnixTimeSeconds()}|{size}")[..32];

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters long; callers cut prefixes of 20, 24
    /// or 32.
    /// </summary>
    private static string Hash(string s) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

    public static string SanitizeFolderName(string name)
    {
        // Control characters are removed and slashes of either kind become hyphens, so a name can
        // never add a path level; the result is trimmed, capped at 200 characters and falls back
        // to Ordner when empty.
        var clean = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Replace('/', '-').Replace('\\', '-').Trim();
        if (clean.Length > 200) clean = clean[..200];
        return clean.Length > 0 ? clean : "Ordner";
    }

    /// <summary>
    /// Splits on either slash, trims each segment, drops empty, . and .. segments, keeps at most
    /// ten and sanitizes each: a//./b\..\c gives a/b/c.
    /// </summary>
    public static string NormalizeFolderPath(string path)
        => string.Join('/', path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s != "." && s != "..")
            .Take(10)
            .Select(SanitizeFolderName));
}
