namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for manual directory continuity graph refresh.
/// </summary>
public sealed record BackupMxSyncGraphRequest(
    bool ForceFullSync = false,
    bool ForceShrink = false);
