/*
 * Decides greylisting temp-fails per triplet of sender subnet, envelope sender and envelope
 * recipient. The first call stores the time it first saw the triplet. Calls return true until
 * minRetryDelay has passed since then, and false afterward. Keys are compared case-insensitively,
 * and the table is pruned at 50,000 entries.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Evribex.Security.Spam;

/// <summary>
/// Greylisting mit Subnetz-Gruppierung.
/// Speichert Triplets (Subnetz, Envelope-From, Envelope-To) und liefert Temp-Fail,
/// solange seit dem ersten Auftreten des Triplets die Mindest-Retry-Wartezeit nicht verstrichen ist.
/// </summary>
public sealed class SmartGreylistTracker
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _firstSeenUtc = new(StringComparer.OrdinalIgnoreCase);

    public int TrackedTripletCount => this._firstSeenUtc.Count;
    public void ClearTriplets() => this._firstSeenUtc.Clear();

    public bool ShouldTempFail(IPAddress remoteIp, string envelopeFrom, string envelopeTo, TimeSpan minRetryDelay, DateTimeOffset? nowOverride = null)
    {
        var now = nowOverride ?? DateTimeOffset.UtcNow;

        // Subnetz-Gruppierung (/24 für IPv4, /64 für IPv6)
        var remote = remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp;
        string subnetKey;
        if (remote.AddressFamily == AddressFamily.InterNetwork)
        {
            subnetKey = string.Join('.', remote.GetAddressBytes()[..3]) + ".0/24";
        }
        else
        {
            var bytes = remote.GetAddressBytes();
            // For example, 2001:db8:1:2::5 becomes "2001:0db8:0001:0002::/64".
            subnetKey = $"{bytes[0]:x2}{bytes[1]:x2}:{bytes[2]:x2}{bytes[3]:x2}:{bytes[4]:x2}{bytes[5]:x2}:{bytes[6]:x2}{bytes[7]:x2}::/64";
        }

        if (_firstSeenUtc.Count >= 50_000)
        {
            var cutoff = now.AddHours(-24);
            foreach (var kvp in _firstSeenUtc)
            {
                if (kvp.Value < cutoff)
                    _firstSeenUtc.TryRemove(kvp.Key, out _);
            }

            if (_firstSeenUtc.Count >= 50_000)
            {
                // If the table is still full, 10,000 entries in enumeration order are dropped, and
                // those triplets start greylisting again.
                foreach (var key in _firstSeenUtc.Keys.Take(10_000))
                    _firstSeenUtc.TryRemove(key, out _);
            }
        }

        var tripletKey = $"{subnetKey}|{envelopeFrom.ToLowerInvariant()}|{envelopeTo.ToLowerInvariant()}";
        // GetOrAdd keeps the first time seen; later calls never overwrite it.
        var firstSeen = _firstSeenUtc.GetOrAdd(tripletKey, now);

        // With a 5 min delay, the first call returns true and a retry 6 min later returns false.
        return now - firstSeen < minRetryDelay;
    }
}
