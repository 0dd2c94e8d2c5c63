/*
 * A do-nothing IExceptionRecorder: Record and ClearRecent discard everything, GetRecent always
 * returns an empty list, and both counters always read zero.
 */
namespace Evribex.Core.Diagnostics;

/// <summary>An <see cref="IExceptionRecorder"/> that keeps nothing, for callers built without one.</summary>
public sealed class NullExceptionRecorder : IExceptionRecorder
{
    public static readonly NullExceptionRecorder Instance = new();

    /// <summary>
    /// With a private constructor, the shared Instance is the only object of this type.
    /// </summary>
    private NullExceptionRecorder()
    {
    }

    public void Record(
        Exception exception,
        string source,
        string operation,
        ExceptionSeverity severity = ExceptionSeverity.Error,
        string? remoteIp = null,
        string? user = null)
    {
    }

    public IReadOnlyList<ExceptionRecord> GetRecent(int maxCount) => Array.Empty<ExceptionRecord>();

    public void ClearRecent()
    {
    }

    public long TotalRecordedCount => 0;

    public int ActiveWarningOrHigherCount => 0;
}
