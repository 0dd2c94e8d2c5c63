using System.Buffers;

namespace Evribex.Server.Services;

/// <summary>Running or finished PST import.</summary>
public sealed class PstImportJob
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Source { get; init; }
    public required string FileName { get; init; }
    public long FileSize { get; init; }
    /// <summary>Requesting administrator.</summary>
    public required Guid StartedById { get; init; }
    public required string StartedBy { get; init; }
    public required Guid TargetPrincipalId { get; init; }
    public required Guid TargetTenantId { get; init; }
    public required string TargetAddress { get; init; }
    public required string TargetRoot { get; init; }
    public required string Mode { get; init; }
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    /// <summary>Path of the PST file to import.</summary>
    internal string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// FromRecord falls back to the same default when a record has no request; keep the two in
    /// step.
    /// </summary>
    internal PstImportRequestDto Request { get; init; } = new(null, null, null, null, null, "folder", true, true, true, true, true);
    internal Guid? UploadId { get; init; }
    /// <summary>Job cancellation token. Replaced on restart.</summary>
    internal CancellationTokenSource Cts { get; private set; } = new();
    public string State { get; set; } = "queued";
    private string _currentFolder = string.Empty;
    /// <summary>Current folder, clipped.</summary>
    public string CurrentFolder { get => _currentFolder; set => _currentFolder = Clip(value); }
    private string _format = string.Empty;
    /// <summary>Detected format, clipped.</summary>
    public string Format { get => _format; set => _format = Clip(value); }
    public int TotalItems { get; set; }
    public int ProcessedItems { get; set; }
    public int FoldersCreated { get; set; }
    public int MailImported { get; set; }
    public int MailDuplicates { get; set; }
    public int MailFailed { get; set; }
    public int Calendar { get; set; }
    public int Contacts { get; set; }
    public int Tasks { get; set; }
    public int Notes { get; set; }
    public int GroupwareUnchanged { get; set; }
    public int SkippedItems { get; set; }
    public int VirusBlocked { get; set; }
    public long Bytes { get; set; }
    public bool QuotaReached { get; set; }
    private string? _error;
    /// <summary>Error message, clipped.</summary>
    public string? Error { get => _error; set => _error = value is null ? null : Clip(value); }
    private readonly List<string> _errors = new();
    /// <summary>Copy of the clipped error messages, taken under the list's lock.</summary>
    public IReadOnlyList<string> Errors { get { lock (_errors) return _errors.ToList(); } }
    private readonly List<string> _log = new();
    /// <summary>Copy of the event log, taken under the list's lock.</summary>
    public IReadOnlyList<string> Log { get { lock (_log) return _log.ToList(); } }

    public const int MaxTextLength = 500;

    /// <summary>Clips and sanitizes text from a PST: control characters become spaces, text longer than 500 chars is cut and marked with "...".</summary>
    public static string Clip(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The result can reach 503 characters: a 600-character name keeps its first 500 and gains
        // "...", and the marker is added before sanitizing.
        var s = text.Length > MaxTextLength ? text[..MaxTextLength] + "..." : text;
        // PST file paths and object names are potentially user-provided; keep server output single-line text.
        return string.Create(s.Length, s, (span, src) =>
        {
            // char.IsControl covers CR, LF and tab, so a multi-line name becomes one line of the
            // same length.
            for (var i = 0; i < src.Length; i++) span[i] = char.IsControl(src[i]) ? ' ' : src[i];
        });
    }

    /// <summary>Adds an error to <see cref="Errors"/>, suppressing further ones beyond the limit.</summary>
    internal void AddError(string text)
    {
        text = Clip(text);
        // This is the same lock object the Errors getter uses, so a read never overlaps an add.
        lock (_errors)
        {
            // The count limit reuses MaxTextLength, so the list holds at most 500 messages plus
            // the one marker, 501 entries in all.
            if (_errors.Count < MaxTextLength) _errors.Add(text);
            // One marker; later messages are not stored.
            else if (_errors.Count == MaxTextLength) _errors.Add("... weitere Fehler unterdrückt / further errors suppressed");
        }
        // Every error reaches the event log, even after the error list has stopped storing them.
        AddLog("FEHLER " + text);
    }

    internal void AddLog(string text)
    {
        lock (_log)
        {
            // UTC timestamp.
            _log.Add($"{DateTimeOffset.UtcNow:HH:mm:ss} {Clip(text)}");
            // Progress logging is bounded: older lines are removed above 1000.
            if (_log.Count > 1000) _log.RemoveRange(0, _log.Count - 1000);
        }
    }

    /// <summary>True while the operation is running or queued.</summary>
    public bool IsActive => State is "queued" or "running";
    /// <summary>
    /// Only an interrupted job can be resumed; any other state returns false.
    /// </summary>
    public bool CanResume => State == "interrupted";

    /// <summary>Prepares a job for re-running: fresh token, state and counters.</summary>
    internal void ResetForRestart()
    {
        // A cancelled source stays cancelled, so a restart needs a new one; code still holding the
        // old token keeps seeing the old source's state.
        Cts = new CancellationTokenSource();
        State = "queued";
        StartedUtc = null;
        FinishedUtc = null;
        Error = null;
        CurrentFolder = string.Empty;
        // Errors, Log and Format are not reset here, so messages from the earlier run stay visible
        // after a restart.
        TotalItems = ProcessedItems = FoldersCreated = MailImported = MailDuplicates = MailFailed = 0;
        Calendar = Contacts = Tasks = Notes = GroupwareUnchanged = SkippedItems = VirusBlocked = 0;
        Bytes = 0;
        QuotaReached = false;
    }

    /// <summary>Snapshot for durable state. Copies lists; the token is not persisted.</summary>
    internal PstImportJobRecord ToRecord() => new()
    {
        Id = Id, Source = Source, FileName = FileName, FileSize = FileSize, StartedById = StartedById,
        StartedBy = StartedBy, TargetPrincipalId = TargetPrincipalId, TargetTenantId = TargetTenantId,
        TargetAddress = TargetAddress, TargetRoot = TargetRoot, Mode = Mode, CreatedUtc = CreatedUtc,
        StartedUtc = StartedUtc, FinishedUtc = FinishedUtc, State = State, CurrentFolder = CurrentFolder,
        Format = Format, TotalItems = TotalItems, ProcessedItems = ProcessedItems,
        FoldersCreated = FoldersCreated, MailImported = MailImported, MailDuplicates = MailDuplicates,
        MailFailed = MailFailed, Calendar = Calendar, Contacts = Contacts, Tasks = Tasks, Notes = Notes,
        GroupwareUnchanged = GroupwareUnchanged, SkippedItems = SkippedItems, VirusBlocked = VirusBlocked,
        Bytes = Bytes, QuotaReached = QuotaReached, Error = Error, FilePath = FilePath, UploadId = UploadId,
        Request = Request, Errors = Errors.ToList(), Log = Log.ToList()
    };

    /// <summary>Job restored from the state file. The token is fresh; the caller decides the state.</summary>
    internal static PstImportJob FromRecord(PstImportJobRecord r)
    {
        // CurrentFolder, Format and Error go through their setters here, so restored text is
        // clipped like live text.
        var job = new PstImportJob
        {
            Id = r.Id, Source = r.Source, FileName = r.FileName, FileSize = r.FileSize,
            StartedById = r.StartedById, StartedBy = r.StartedBy, TargetPrincipalId = r.TargetPrincipalId,
            TargetTenantId = r.TargetTenantId, TargetAddress = r.TargetAddress, TargetRoot = r.TargetRoot,
            Mode = r.Mode, CreatedUtc = r.CreatedUtc, StartedUtc = r.StartedUtc, FinishedUtc = r.FinishedUtc,
            State = r.State, CurrentFolder = r.CurrentFolder, Format = r.Format, TotalItems = r.TotalItems,
            ProcessedItems = r.ProcessedItems, FoldersCreated = r.FoldersCreated, MailImported = r.MailImported,
            MailDuplicates = r.MailDuplicates, MailFailed = r.MailFailed, Calendar = r.Calendar,
            Contacts = r.Contacts, Tasks = r.Tasks, Notes = r.Notes, GroupwareUnchanged = r.GroupwareUnchanged,
            SkippedItems = r.SkippedItems, VirusBlocked = r.VirusBlocked, Bytes = r.Bytes,
            QuotaReached = r.QuotaReached, Error = r.Error, FilePath = r.FilePath, UploadId = r.UploadId,
            Request = r.Request ?? new PstImportRequestDto(null, null, null, null, null, "folder", true, true, true, true, true)
        };
        // Clip and cap the restored lists: the state file could have been edited by hand.
        job._errors.AddRange((r.Errors ?? new List<string>()).Take(MaxTextLength + 1).Select(Clip));
        // Keeps the newest 1000 lines, the same bound AddLog keeps; the error list above takes up
        // to 501 entries to match AddError's 500 messages plus the marker.
        job._log.AddRange((r.Log ?? new List<string>()).TakeLast(1000).Select(Clip));
        return job;
    }
}

/// <summary>Durable record of a PST import job.</summary>
public sealed class PstImportJobRecord
{
    public Guid Id { get; set; }
    public string Source { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public Guid StartedById { get; set; }
    public string StartedBy { get; set; } = string.Empty;
    public Guid TargetPrincipalId { get; set; }
    public Guid TargetTenantId { get; set; }
    public string TargetAddress { get; set; } = string.Empty;
    public string TargetRoot { get; set; } = string.Empty;
    public string Mode { get; set; } = "folder";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public string State { get; set; } = "queued";
    public string CurrentFolder { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public int TotalItems { get; set; }
    public int ProcessedItems { get; set; }
    public int FoldersCreated { get; set; }
    public int MailImported { get; set; }
    public int MailDuplicates { get; set; }
    public int MailFailed { get; set; }
    public int Calendar { get; set; }
    public int Contacts { get; set; }
    public int Tasks { get; set; }
    public int Notes { get; set; }
    public int GroupwareUnchanged { get; set; }
    public int SkippedItems { get; set; }
    public int VirusBlocked { get; set; }
    public long Bytes { get; set; }
    public bool QuotaReached { get; set; }
    public string? Error { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public Guid? UploadId { get; set; }
    public PstImportRequestDto? Request { get; set; }
    public List<string>? Errors { get; set; }
    public List<string>? Log { get; set; }
}

/// <summary>On-disk state of the import jobs.</summary>
public sealed class PstImportJobsFile
{
    public int Version { get; set; } = 1;
    public List<PstImportJobRecord> Jobs { get; set; } = new();
}

/// <summary>Import failure with a machine-readable code and a status.</summary>
public sealed class PstImportException : Exception
{
    public PstImportException(string code, string message, int status = 400) : base(message)
    {
        Code = code;
        Status = status;
    }
    public string Code { get; }
    public int Status { get; }
}
