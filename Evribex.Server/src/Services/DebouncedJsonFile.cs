using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services;

/// <summary>
/// Small-state persistence: mutations call <see cref="MarkDirty"/>, ONE timer writes them
/// out at most every few seconds — a sustained mutation stream costs one write per interval
/// instead of one per call, and a crash loses at most the last interval's changes.
///
/// Write errors are logged and re-armed for the next interval rather than thrown: a
/// failed state save must never fail the mutation that triggered it. Writes snapshot the
/// state under the flush lock, so a concurrent mutation cannot tear the serialized file.
/// </summary>
internal sealed class DebouncedJsonFile<T> : IDisposable where T : class
{
    private readonly string _path;
    private readonly Func<T> _snapshot;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly JsonSerializerOptions _json;
    private readonly TimeSpan _delay;
    private readonly Lock _gate = new();
    private readonly Timer _timer;
    private bool _dirty;
    private bool _scheduled;
    private bool _disposed;

    public DebouncedJsonFile(
        string path,
        Func<T> snapshot,
        Microsoft.Extensions.Logging.ILogger logger,
        JsonSerializerOptions json,
        TimeSpan? delay = null)
    {
        _path = path;
        _snapshot = snapshot;
        _logger = logger;
        _json = json;
        _delay = delay ?? TimeSpan.FromSeconds(3);
        // Created disarmed and one-shot (infinite period); only MarkDirty arms it.
        _timer = new Timer(_ => Flush(), state: null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>The backing file path.</summary>
    public string Path => _path;

    /// <summary>
    /// Load the persisted state; null if the file is missing or cannot be read — a corrupt
    /// file is unrecoverable by waiting, so the service starts empty and the first mutation
    /// overwrites it instead of logging the same failure forever.
    /// </summary>
    public T? Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A JSON "null" document also deserializes to null and is treated like a missing
                // file.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(_path), _json);
            }
        }
        catch (Exception exc) when (exc is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger.LogWarning(exc, "Could not load {File}; starting empty.", System.IO.Path.GetFileName(_path));
        }

        return null;
    }

    /// <summary>Flag the in-memory state as changed; schedules one write if none is pending.</summary>
    public void MarkDirty()
    {
        using (_gate.EnterScope())
        {
            _dirty = true;
            // A pending write will pick up this change anyway. After Dispose the state is still
            // flagged but the timer is never re-armed.
            if (_scheduled || _disposed)
            {
                return;
            }

            _scheduled = true;
            // Not re-armed on later calls, so a continuous mutation stream still writes once per
            // delay instead of postponing forever.
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Write now if anything changed since the last write. Safe to call any time.</summary>
    public void Flush()
    {
        using (_gate.EnterScope())
        {
            // Cleared first, so a MarkDirty arriving after this flush arms a fresh timer.
            _scheduled = false;
            if (!_dirty)
            {
                return;
            }

            _dirty = false;
            try
            {
                var json = JsonSerializer.Serialize(_snapshot(), _json);
                var dir = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Write a temp file, then move over the target: a crash mid-write leaves
                // the previous file intact instead of a truncated one.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, json);
                // Overwrites the target in one move; the .tmp file is reused by every write to
                // this path.
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception exc)
            {
                _dirty = true; // retry on the next interval, don't lose the state
                _logger.LogWarning(exc, "Could not write {File}.", System.IO.Path.GetFileName(_path));
            }
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // Set under the gate, so a concurrent MarkDirty cannot re-arm the timer being
            // disposed.
            _disposed = true;
        }

        // Flush takes the same gate, so an in-flight timer callback and this final flush run one
        // after another, and the second finds nothing dirty.
        _timer.Dispose();
        Flush(); // last state before the process goes down
    }
}
