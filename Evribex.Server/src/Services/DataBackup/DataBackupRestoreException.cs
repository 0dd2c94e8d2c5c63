namespace Evribex.Server.Services.DataBackup;

/// <summary>Raised when the server-level data restore cannot proceed; Code names the reason.</summary>
public sealed class DataBackupRestoreException : Exception
{
    /// <summary>
    /// Code is meant to be machine-readable, and callers pass it on as the error code of the
    /// result.
    /// </summary>
    public DataBackupRestoreException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
