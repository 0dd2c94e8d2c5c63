namespace Evribex.Server.Services.DataBackup;

/// <summary>Result envelope for a backup run.</summary>
public sealed record DataBackupRunResult(
    DataBackupRunRecord Run,
    string? ErrorCode,
    string? Error);
