/*
 * Restores data from a backup location with a passphrase on behalf of an acting principal. It
 * exposes whether it is available, the current restore job status and a documentation description
 * scoped to an optional tenant.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services.ConfigBackup;

public interface IDataBackupRestoreHook
{
    bool IsAvailable { get; }

    Task<DataRestoreHookResult> RestoreFromAsync(string location, string passphrase, Principal actor, CancellationToken ct, DataRestoreHookOptions? options = null);

    DataRestoreJobStatus CurrentJob { get; }

    Task<DataBackupDocumentationInfo> DescribeForDocumentationAsync(Guid? tenantScope, bool english, CancellationToken ct);
}
