/*
 * Counts events over the last 60 seconds in a ring of one-second buckets indexed by unix second
 * modulo 60, with each bucket stamped by the second it holds.
 */
namespace Evribex.Server.Services.Operations;

/// <summary>Per-minute sliding counter (60 one-second buckets).</summary>
internal sealed class SlidingMinuteCounter
{
    private readonly long[] _counts = new long[60];
    private readonly long[] _stamps = new long[60];
    private readonly Lock _lock = new();

    public void Add(long unixSecond, long n = 1)
    {
        var bucket = (int)(unixSecond % 60);
        lock (_lock)
        {
            // A stale stamp means the bucket is from an earlier lap, for example second 125
            // reusing bucket 5 after second 65.
            if (_stamps[bucket] != unixSecond)
            {
                _stamps[bucket] = unixSecond;
                _counts[bucket] = 0;
            }
            _counts[bucket] += n;
        }
    }

    public long Sum(long nowUnixSecond)
    {
        long sum = 0;
        lock (_lock)
        {
            // The window is (now-60, now]; at now=125, stamps 66 to 125 count and 65 does not.
            for (var i = 0; i < 60; i++)
                if (_stamps[i] > nowUnixSecond - 60 && _stamps[i] <= nowUnixSecond)
                    sum += _counts[i];
        }
        return sum;
    }
}
