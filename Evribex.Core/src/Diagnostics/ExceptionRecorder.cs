using System.Text.Json;
using Evribex.Core.Events;

namespace Evribex.Core.Diagnostics;

/// <summary>
/// The server's <see cref="IExceptionRecorder"/>: keeps the most recent records in memory for the
/// admin view, appends every record as one JSON line to a daily file under the given directory,
/// hands each to the log callback and announces Warning-or-higher records on the event bus.
/// Recording never throws.
/// </summary>
public sealed class ExceptionRecorder : IExceptionRecorder
{
    /// <summary>Records kept in memory.</summary>
    public const int RecentCapacity = 1000;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _directory;
    private readonly IMailEventBus? _bus;
    private readonly Action<ExceptionRecord, Exception>? _log;
    private readonly object _gate = new();
    private readonly LinkedList<ExceptionRecord> _recent = new();
    private long _total;

    public ExceptionRecorder(string directory, IMailEventBus? bus, Action<ExceptionRecord, Exception>? log)
    {
        _directory = directory;
        _bus = bus;
        _log = log;
    }

    public long TotalRecordedCount => Interlocked.Read(ref _total);

    public int ActiveWarningOrHigherCount
    {
        get
        {
            lock (_gate)
            {
                return _recent.Count(r => r.Severity >= ExceptionSeverity.Warning);
            }
        }
    }

    public void Record(
        Exception exception,
        string source,
        string operation,
        ExceptionSeverity severity = ExceptionSeverity.Error,
        string? remoteIp = null,
        string? user = null)
    {
        try
        {
            var record = new ExceptionRecord(
                DateTimeOffset.UtcNow,
                severity,
                source ?? string.Empty,
                operation ?? string.Empty,
                exception?.GetType().FullName ?? string.Empty,
                exception?.Message ?? string.Empty,
                remoteIp,
                user);
            Interlocked.Increment(ref _total);
            lock (_gate)
            {
                _recent.AddFirst(record);
                if (_recent.Count > RecentCapacity) _recent.RemoveLast();
                Append(record);
            }
            _log?.Invoke(record, exception!);
            if (severity >= ExceptionSeverity.Warning)
            {
                _bus?.Publish(new ServerExceptionRecordedEvent(record));
            }
        }
        catch (Exception)
        {
            // The recorder is called from catch blocks; it must never add a failure of its own.
        }
    }

    public IReadOnlyList<ExceptionRecord> GetRecent(int maxCount)
    {
        lock (_gate)
        {
            return _recent.Take(Math.Max(0, maxCount)).ToArray();
        }
    }

    public void ClearRecent()
    {
        lock (_gate)
        {
            _recent.Clear();
        }
    }

    /// <summary>Appends one JSON line to exceptions-yyyy-MM-dd.jsonl. Called under the gate.</summary>
    private void Append(ExceptionRecord record)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, $"exceptions-{record.TimestampUtc:yyyy-MM-dd}.jsonl");
            File.AppendAllText(path, JsonSerializer.Serialize(record, JsonOptions) + Environment.NewLine);
        }
        catch (Exception)
        {
            // A full or read-only disk costs the file copy, never the in-memory record.
        }
    }
}
