namespace Evribex.Server.Services;

public sealed partial class TransactionalSendPolicyService
{
    /// <summary>
    /// Writes pending counters once more, then stops the flush loop and the shutdown hook. A second
    /// call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _shutdownReg.Dispose();
        _flushCts.Cancel();
        try { _flushTask.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        FlushCountersSyncBestEffort();
        _flushCts.Dispose();
    }
}
