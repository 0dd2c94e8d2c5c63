namespace Evribex.Server.Services.DataBackup;

/// <summary>Live progress of a background data-backup run, polled by the UI.</summary>
public sealed class DataBackupProgress
{
    public Guid RunId { get; init; }
    public Guid TargetId { get; init; }
    public string Phase { get; set; } = string.Empty;
    public string? Detail { get; set; }
    /// <summary>
    /// Done counts toward Total; Total can be zero before the phase knows its size.
    /// </summary>
    public int Done { get; set; }
    public int Total { get; set; }
    public int NewBlobs { get; set; }
    public int UploadedBlobs { get; set; }
    public int ReusedBlobs { get; set; }
    public int MissingBlobs { get; set; }
}

/// <summary>A user-facing data-backup failure.</summary>
public sealed class DataBackupException : Exception
{
    /// <summary>
    /// Code is a stable identifier, separate from the human-readable message.
    /// </summary>
    public DataBackupException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
