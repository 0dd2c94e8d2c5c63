/*
 * Two value records nested in the backup service: one summarises a backup target with its latest
 * run, success, verification and storage size, the other a schedule's timing and target.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    /// <summary>
    /// Enabled defaults to true and NextRunUtc to null when a caller omits them.
    /// </summary>
    public sealed record TargetOverview(
        Guid Id, string Name, string Kind, string? Location,
        DataBackupRunRecord? LastRun, DataBackupRunRecord? LastSuccess,
        DataBackupVerifyRecord? LastVerification, long? StorageBytes,
        BlobLockMode ObjectLockMode, DataBackupRetention Retention,
        bool Enabled = true, DateTimeOffset? NextRunUtc = null);

    /// <summary>
    /// Unlike TargetOverview, Id is a string, and TargetId is nullable, so a schedule can carry no
    /// target.
    /// </summary>
    public sealed record ScheduleOverview(
        string Id, string Name, bool Enabled, string Frequency,
        string Type, Guid? TargetId, string ScopeKind,
        DateTimeOffset? NextRunUtc, DateTimeOffset? LastSlotUtc);
}
