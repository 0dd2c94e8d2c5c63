using System.Collections.Concurrent;

namespace Evribex.Core.Diagnostics;

/// <summary>
/// Live count of open protocol sessions per protocol name ("smtp", "imap", "pop3", "managesieve"),
/// read by the operations metrics. A session is counted from <see cref="Track"/> until the returned
/// handle is disposed.
/// </summary>
public static class ProtocolConnectionCounter
{
    private static readonly ConcurrentDictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Counts one open session of <paramref name="protocol"/> until the handle is disposed.</summary>
    public static IDisposable Track(string protocol)
    {
        Counts.AddOrUpdate(protocol, 1, (_, n) => n + 1);
        return new Handle(protocol);
    }

    /// <summary>Open sessions per protocol at this moment.</summary>
    public static IReadOnlyDictionary<string, int> Snapshot() =>
        new Dictionary<string, int>(Counts, StringComparer.OrdinalIgnoreCase);

    private sealed class Handle(string protocol) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Counts.AddOrUpdate(protocol, 0, (_, n) => Math.Max(0, n - 1));
        }
    }
}
