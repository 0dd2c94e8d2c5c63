namespace Evribex.Storage.BackupMx;

/// <summary>
/// Counts of one domain's continuity-outbox rows: pending (pending or processing), synced and failed.
/// </summary>
public sealed record BackupMxContinuityOutboxSummary(int PendingCount, int SyncedCount, int FailedCount);
