namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for toggling emergency continuity on the backup node.
/// </summary>
public sealed record BackupMxContinuityEmergencyRequest(bool Active = false);
