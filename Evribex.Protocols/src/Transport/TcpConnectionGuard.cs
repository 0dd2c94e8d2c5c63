using System.Collections.Concurrent;
using System.Net;

namespace Evribex.Protocols.Transport;

/// <summary>
/// Connection admission for the TCP listeners: a global concurrency bound plus a per-IP bound,
/// checked before any session state or TLS is spent. A granted connection holds a lease that
/// frees both slots when disposed.
/// </summary>
public sealed class TcpConnectionGuard
{
    private readonly int _maxConcurrent;
    private readonly int _maxPerIp;
    private readonly ConcurrentDictionary<IPAddress, int> _perIp = new();
    private readonly object _gate = new();
    private int _active;

    public TcpConnectionGuard(int maxConcurrentConnections, int maxConnectionsPerIp)
    {
        _maxConcurrent = Math.Max(1, maxConcurrentConnections);
        _maxPerIp = Math.Max(1, maxConnectionsPerIp);
    }

    /// <summary>
    /// Admits one connection from <paramref name="remoteIp"/> when both the global and the per-IP
    /// bound allow it. The lease must be disposed when the connection ends.
    /// </summary>
    public bool TryAcquire(IPAddress remoteIp, out IDisposable lease)
    {
        var key = remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp;
        lock (_gate)
        {
            var current = _perIp.TryGetValue(key, out var n) ? n : 0;
            if (_active >= _maxConcurrent || current >= _maxPerIp)
            {
                lease = EmptyLease.Instance;
                return false;
            }
            _active++;
            _perIp[key] = current + 1;
        }
        lease = new Lease(this, key);
        return true;
    }

    private void Release(IPAddress key)
    {
        lock (_gate)
        {
            _active--;
            if (_perIp.TryGetValue(key, out var n))
            {
                if (n <= 1) _perIp.TryRemove(key, out _);
                else _perIp[key] = n - 1;
            }
        }
    }

    private sealed class Lease(TcpConnectionGuard owner, IPAddress key) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // A lease frees its slots once, however often it is disposed.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                owner.Release(key);
        }
    }

    private sealed class EmptyLease : IDisposable
    {
        public static readonly EmptyLease Instance = new();
        public void Dispose() { }
    }
}
