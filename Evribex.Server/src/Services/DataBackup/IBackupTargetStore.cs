/*
 * Defines what a backup target must offer: size lookup, upload from a local file, read, delete and
 * listing by key prefix, with '/' separating key segments. ObjectLockDays and ExtendRetentionAsync
 * default to zero and a no-op, so stores without retention need not implement them.
 */
namespace Evribex.Server.Services.DataBackup;

/// <summary>A place backup objects are written to and read from, addressed by key.</summary>
public interface IBackupTargetStore
{
    string Describe { get; }

    Task<long?> SizeAsync(string key, CancellationToken ct);

    Task PutFileAsync(string key, string localPath, bool immutable, CancellationToken ct);

    Task<Stream?> OpenReadAsync(string key, CancellationToken ct);

    Task<bool> DeleteAsync(string key, CancellationToken ct);

    Task<IReadOnlyList<(string Key, long Size)>> ListAsync(string prefix, CancellationToken ct);

    Task<IReadOnlyList<string>> ListChildrenAsync(string prefix, CancellationToken ct);

    int ObjectLockDays => 0;

    Task ExtendRetentionAsync(string key, DateTimeOffset retainUntilUtc, CancellationToken ct) => Task.CompletedTask;
}
