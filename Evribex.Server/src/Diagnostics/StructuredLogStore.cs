/*
 * Keeps recent log entries in memory and appends them as JSON lines to daily files. The logger
 * provider at the bottom turns each ILogger call at or above the store's minimum level into a
 * StructuredLogEntry and hands it to Append. Append adds the entry to a size-limited in-memory
 * queue and posts a serialized line to a bounded channel. A single background loop drains that
 * channel in batches, writes lines into server-{day}.jsonl files by UTC day, and prunes old files
 * once per new day. GetRecent and ClearRing act only on the in-memory queue, and Dispose completes
 * the channel and gives the loop a short time to finish.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Diagnostics
{
    /// <summary>
    /// Level holds the LogLevel name as text. TraceId and SpanId are null when no Activity was
    /// current.
    /// </summary>
    public sealed record StructuredLogEntry(
        DateTimeOffset TimestampUtc,
        string Level,
        string Category,
        int EventId,
        string Message,
        string? TraceId,
        string? SpanId,
        string? Exception);

    /// <summary>
    /// Logs are written to a bounded single-reader channel; a background task drains and appends
    /// JSON lines. The log pipeline never waits on disk from the LogRecord thread.
    /// Full queue → <see cref="System.Threading.Channels.BoundedChannelFullMode.DropOldest"/>: the oldest
    /// queued write is discarded rather than blocking producers; no unbounded backlog.
    /// </summary>
    public sealed class StructuredLogStore : IDisposable
    {
        /// <summary>
        /// Under DropOldest, once 4096 lines are waiting, each new write evicts the oldest waiting
        /// line.
        /// </summary>
        private const int FileChannelCapacity = 4096;

        /// <summary>
        /// Newest entries sit at the tail. The size is tracked separately in _count.
        /// </summary>
        private readonly ConcurrentQueue<StructuredLogEntry> _ring = new();
        private readonly int _capacity;
        private readonly string _logDirectory;
        private readonly int _retentionDays;
        private readonly LogLevel _minLevel;

        private readonly System.Threading.Channels.Channel<(DateTimeOffset Ts, string Line)> _fileChannel;
        private readonly CancellationTokenSource _cts;
        private readonly Task _flushTask;

        private long _totalLogged;
        /// <summary>
        /// Compared with _capacity in Append and kept in step with the queue through Interlocked.
        /// </summary>
        private int _count;
        /// <summary>
        /// Starts at DateOnly's default value, so the first chunk written always triggers a prune.
        /// </summary>
        private DateOnly _lastPrunedDay;
        /// <summary>
        /// 0 while live and 1 after Dispose. It is an int so that Interlocked.Exchange can let
        /// Dispose run once.
        /// </summary>
        private int _disposed;

        public StructuredLogStore(
            string logDirectory,
            int capacity = 1000,
            LogLevel minLevel = LogLevel.Information,
            int retentionDays = 14)
        {
            _logDirectory = logDirectory;
            // Out-of-range sizes are clamped: 50 becomes 100 and 50000 becomes 10000.
            _capacity = Math.Clamp(capacity, 100, 10000);
            _minLevel = minLevel;
            _retentionDays = Math.Clamp(retentionDays, 1, 365);
            try
            {
                // If creation fails here, the later appends fail inside the flush loop and go
                // through its backoff.
                Directory.CreateDirectory(_logDirectory);
            }
            catch
            {
                // File logging is best-effort.
            }

            _fileChannel = System.Threading.Channels.Channel.CreateBounded<(DateTimeOffset Ts, string Line)>(
                new System.Threading.Channels.BoundedChannelOptions(FileChannelCapacity)
                {
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = false,
                });

            _cts = new CancellationTokenSource();
            // Starts the loop at once. It runs until the channel is completed and empty, or until
            // the token is cancelled.
            _flushTask = Task.Run(FlushLoopAsync);
        }

        public long TotalLoggedCount => Interlocked.Read(ref _totalLogged);
        public string LogDirectory => _logDirectory;

        /// <summary>
        /// LogLevel.None is always excluded, so a minimum of None disables every level.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= _minLevel && level != LogLevel.None;

        public void Append(StructuredLogEntry entry)
        {
            // Counts every call, including calls after Dispose and entries later trimmed from the
            // ring.
            Interlocked.Increment(ref _totalLogged);
            _ring.Enqueue(entry);
            // Each append past capacity removes one oldest entry. With capacity 1000, the 1001st
            // append leaves 1000 entries.
            if (Interlocked.Increment(ref _count) > _capacity)
            {
                if (_ring.TryDequeue(out _))
                {
                    Interlocked.Decrement(ref _count);
                }
            }

            // After Dispose the entry still reaches the ring but no longer goes to disk.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            try
            {
                var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
                // TryWrite on this channel does not wait, because a full channel evicts its oldest
                // line. After the writer is completed, TryWrite returns false and the line is
                // dropped.
                _fileChannel.Writer.TryWrite((entry.TimestampUtc, line));
            }
            catch
            {
                // Drop; ring still has it.
            }
        }

        private async Task FlushLoopAsync()
        {
            var token = _cts.Token;
            var sb = new StringBuilder(8192);
            var backoff = TimeSpan.FromSeconds(1);
            try
            {
                // Returns false once the channel is completed and emptied, which ends the loop
                // after Dispose.
                while (await _fileChannel.Reader.WaitToReadAsync(token).ConfigureAwait(false))
                {
                    try
                    {
                        string? curDay = null;
                        DateTimeOffset curTs = default;
                        sb.Clear();
                        var drained = 0;
                        // Takes at most 256 lines per batch, so a long backlog is written in
                        // several appends.
                        while (drained < 256 && _fileChannel.Reader.TryRead(out var item))
                        {
                            drained++;
                            var day = item.Ts.UtcDateTime.ToString("yyyy-MM-dd");
                            // A change of UTC day inside a batch writes the lines gathered so far
                            // to the earlier day's file. For example, lines at 23:59:59 and
                            // 00:00:01 end up in two files.
                            if (curDay is not null && !string.Equals(curDay, day, StringComparison.Ordinal))
                            {
                                await AppendChunkAsync(curDay, sb.ToString(), curTs, token).ConfigureAwait(false);
                                sb.Clear();
                            }

                            curDay = day;
                            // Keeps the last timestamp of the chunk, which AppendChunkAsync uses
                            // for its prune check.
                            curTs = item.Ts;
                            sb.Append(item.Line);
                        }

                        if (curDay is not null && sb.Length > 0)
                        {
                            await AppendChunkAsync(curDay, sb.ToString(), curTs, token).ConfigureAwait(false);
                            sb.Clear();
                        }

                        // A successful batch resets the backoff to one second.
                        backoff = TimeSpan.FromSeconds(1);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Only cancellation from Dispose ends the loop here. Any other
                        // OperationCanceledException falls into the general handler below.
                        return;
                    }
                    catch
                    {
                        // If file IO is broken (permissions, full disk), back off instead of
                        // hot-spinning. The ring buffer continues to be the primary surface.
                        sb.Clear();
                        // The lines of the failed batch are not retried. The loop waits and then
                        // continues with newer lines.
                        try
                        {
                            await Task.Delay(backoff, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }

                        // The delay doubles after each consecutive failure and is capped at 30
                        // seconds: 1, 2, 4, 8, 16, 30, 30.
                        backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        private async Task AppendChunkAsync(string day, string chunk, DateTimeOffset ts, CancellationToken ct)
        {
            // The day string has the yyyy-MM-dd form, giving one file per UTC day.
            var path = Path.Combine(_logDirectory, $"server-{day}.jsonl");
            await File.AppendAllTextAsync(path, chunk, Encoding.UTF8, ct).ConfigureAwait(false);
            var tsDay = DateOnly.FromDateTime(ts.UtcDateTime);
            // Prunes at most once per UTC day of the entry timestamps, not of the wall clock.
            if (tsDay != _lastPrunedDay)
            {
                _lastPrunedDay = tsDay;
                // The cutoff is the chunk timestamp minus the retention. With 14 days, files last
                // written more than 14 days before that timestamp are deleted.
                PruneOldLogFiles(ts.AddDays(-_retentionDays).UtcDateTime);
            }
        }

        private void PruneOldLogFiles(DateTime cutoffUtc)
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(_logDirectory, "server-*.jsonl"))
                {
                    // A file's age is judged by its last write time, not by the date in its name.
                    if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }

                // exceptions-*.jsonl files in the same directory follow the same cutoff.
                foreach (var path in Directory.EnumerateFiles(_logDirectory, "exceptions-*.jsonl"))
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        public IReadOnlyList<StructuredLogEntry> GetRecent(
            int limit = 200,
            LogLevel? minLevel = null,
            string? categoryFilter = null)
        {
            // The limit is clamped to 1.._capacity, so 0 or a negative value still returns up to
            // one entry.
            var lim = Math.Clamp(limit, 1, _capacity);
            // Works on a snapshot, so appends made during the loop do not affect it.
            var snapshot = _ring.ToArray();
            var list = new List<StructuredLogEntry>(Math.Min(lim, snapshot.Length));
            // Walks from newest to oldest, so results are newest first, and stops once lim matches
            // are found.
            for (var i = snapshot.Length - 1; i >= 0 && list.Count < lim; i--)
            {
                var e = snapshot[i];
                if (minLevel is not null)
                {
                    // An entry whose Level text does not parse is kept rather than filtered out.
                    if (Enum.TryParse<LogLevel>(e.Level, true, out var el) && el < minLevel.Value)
                    {
                        continue;
                    }
                }

                // The filter matches a case-insensitive substring of either the category or the
                // message.
                if (!string.IsNullOrWhiteSpace(categoryFilter)
                    && !e.Category.Contains(categoryFilter, StringComparison.OrdinalIgnoreCase)
                    && !e.Message.Contains(categoryFilter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                list.Add(e);
            }

            return list;
        }

        public void ClearRing()
        {
            while (_ring.TryDequeue(out _))
            {
            }

            // Resets the counter after the queue is drained so that trimming starts from zero
            // again.
            Interlocked.Exchange(ref _count, 0);
        }

        public void Dispose()
        {
            // Only the first call goes further; repeated calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Completing the writer lets the loop write what is queued and then exit.
            _fileChannel.Writer.TryComplete();
            try
            {
                // Waits at most 500 ms. Lines still queued after that are abandoned when the token
                // is cancelled below.
                _flushTask.Wait(TimeSpan.FromMilliseconds(500));
            }
            catch
            {
            }

            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            _cts.Dispose();
        }
    }

    /// <summary>
    /// Connects ILogger to the store, and every logger it creates shares that one store.
    /// </summary>
    internal sealed class StructuredFileAndRingLoggerProvider : ILoggerProvider
    {
        private readonly StructuredLogStore _store;

        public StructuredFileAndRingLoggerProvider(StructuredLogStore store)
        {
            _store = store;
        }

        public ILogger CreateLogger(string categoryName) => new StructuredLogger(categoryName, _store);

        /// <summary>
        /// Leaves the store undisposed, because the store's lifetime is separate from the
        /// provider's.
        /// </summary>
        public void Dispose()
        {
        }

        private sealed class StructuredLogger : ILogger
        {
            private readonly string _category;
            private readonly StructuredLogStore _store;

            public StructuredLogger(string category, StructuredLogStore store)
            {
                _category = category;
                _store = store;
            }

            /// <summary>
            /// Scopes are not recorded. Returning null makes a using block around BeginScope do
            /// nothing.
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state)
                where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => _store.IsEnabled(logLevel);

            public void Log<TState>(
                LogLevel logLevel,
                EventId eventId,
                TState state,
                Exception? exception,
                Func<TState, Exception?, string> formatter)
            {
                // Checked again here so that callers that skip IsEnabled still respect the minimum
                // level.
                if (!_store.IsEnabled(logLevel))
                {
                    return;
                }

                // The message is formatted here, and the exception text is stored separately
                // below.
                var message = formatter(state, exception);
                // Trace and span ids come from the Activity current on the logging thread, which
                // links each entry to its span.
                var activity = System.Diagnostics.Activity.Current;
                _store.Append(new StructuredLogEntry(
                    DateTimeOffset.UtcNow,
                    logLevel.ToString(),
                    _category,
                    eventId.Id,
                    message,
                    activity?.TraceId.ToString(),
                    activity?.SpanId.ToString(),
                    exception?.ToString()));
            }
        }
    }
}
