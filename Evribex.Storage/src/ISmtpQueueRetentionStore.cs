namespace Evribex.Storage;

/// <summary>
/// Slice of the <see cref="ISmtpQueueStore"/> surface that the retention
/// background service needs: just the purge call. Split out so consumers
/// can take a narrow dependency without pulling in the whole SMTP queue
/// surface (and so unit tests of the retention service can supply a tiny
/// fake rather than a full store stub).
/// </summary>
public interface ISmtpQueueRetentionStore
{
    /// <summary>
    /// Deletes completed queue rows older than <paramref name="olderThanUtc"/>.
    /// Returns the deleted count. Bounded by <paramref name="maxBatchSize"/>.
    /// </summary>
    System.Threading.Tasks.Task<int> PurgeCompletedSmtpQueueAsync(
        System.DateTimeOffset olderThanUtc,
        int maxBatchSize = 1000,
        System.Threading.CancellationToken ct = default);
}
