namespace Evribex.Core.Diagnostics;

/// <summary>
/// Central record of exceptions the server caught and handled: kept in a bounded recent list for
/// the admin view and counted since start.
/// </summary>
public interface IExceptionRecorder
{
    /// <summary>Records one handled exception.</summary>
    /// <param name="exception">The caught exception.</param>
    /// <param name="source">Component, e.g. "ESMTP" or "JMAP".</param>
    /// <param name="operation">What the component was doing.</param>
    /// <param name="severity">How serious it is.</param>
    /// <param name="remoteIp">Client address, when a connection was involved.</param>
    /// <param name="user">Account name, when one was involved.</param>
    void Record(
        Exception exception,
        string source,
        string operation,
        ExceptionSeverity severity = ExceptionSeverity.Error,
        string? remoteIp = null,
        string? user = null);

    /// <summary>The most recent records, newest first, at most <paramref name="maxCount"/>.</summary>
    IReadOnlyList<ExceptionRecord> GetRecent(int maxCount);

    /// <summary>Empties the recent list; the total count is kept.</summary>
    void ClearRecent();

    /// <summary>Records since start.</summary>
    long TotalRecordedCount { get; }

    /// <summary>Records in the recent list at <see cref="ExceptionSeverity.Warning"/> or higher.</summary>
    int ActiveWarningOrHigherCount { get; }
}
