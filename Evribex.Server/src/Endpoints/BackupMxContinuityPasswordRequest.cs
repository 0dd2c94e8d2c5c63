namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for verifying a recipient password through the backup node continuity layer.
/// </summary>
public sealed record BackupMxContinuityPasswordRequest(
    string? Address = null,
    string? Email = null,
    string? Password = null);
