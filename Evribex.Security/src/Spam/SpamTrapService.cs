using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Options;

namespace Evribex.Security.Spam;

/// <summary>
/// Spam-trap addresses (<see cref="SpamTrapOptions"/>) and the reputation of the sources that hit
/// them: every hit counts against the sending IP (IPv6 per /64) and the envelope sender for
/// <see cref="SpamTrapOptions.ReputationDays"/> days. Held in memory.
/// </summary>
public sealed class SpamTrapService : ISpamTrapRegistry
{
    private readonly IOptions<AntiSpamAndAvOptions> _options;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _ipHits = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _senderHits = new(StringComparer.OrdinalIgnoreCase);
    private long _totalHits;
    private DateTimeOffset? _lastHitUtc;

    public SpamTrapService(IOptions<AntiSpamAndAvOptions> options, TimeProvider? time = null)
    {
        _options = options;
        _time = time ?? TimeProvider.System;
    }

    private SpamTrapOptions Traps => (_options.Value.SpamTraps ?? new SpamTrapOptions()).Normalized();

    /// <summary>Whether the address (with or without angle brackets) is a configured trap.</summary>
    public bool IsTrapAddress(string address)
    {
        var bare = NormalizeAddress(address);
        return bare.Length > 0 && Traps.Addresses.Contains(bare, StringComparer.Ordinal);
    }

    /// <summary>The recipients that are trap addresses, normalized and without duplicates.</summary>
    public IReadOnlyList<string> MatchTraps(IEnumerable<string> recipients)
    {
        var traps = Traps.Addresses;
        if (traps.Length == 0)
            return Array.Empty<string>();
        return recipients
            .Select(NormalizeAddress)
            .Where(r => r.Length > 0 && traps.Contains(r, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Records one trap hit for the source IP and the envelope sender.</summary>
    public void RecordHit(IPAddress? remoteIp, string? envelopeFrom)
    {
        var now = _time.GetUtcNow();
        var ipKey = IpKey(remoteIp);
        if (ipKey.Length > 0)
            Add(_ipHits, ipKey, now);
        var sender = NormalizeAddress(envelopeFrom);
        if (sender.Contains('@'))
            Add(_senderHits, sender, now);
        Interlocked.Increment(ref _totalHits);
        _lastHitUtc = now;
    }

    /// <summary>Hits within the reputation window for the IP and the envelope sender.</summary>
    public SpamTrapReputation GetReputation(IPAddress? remoteIp, string? envelopeFrom)
    {
        var cutoff = _time.GetUtcNow().AddDays(-Traps.ReputationDays);
        var ipKey = IpKey(remoteIp);
        var sender = NormalizeAddress(envelopeFrom);
        return new SpamTrapReputation(
            ipKey.Length > 0 ? Count(_ipHits, ipKey, cutoff) : 0,
            sender.Contains('@') ? Count(_senderHits, sender, cutoff) : 0);
    }

    public SpamTrapStats GetStats()
    {
        var cutoff = _time.GetUtcNow().AddDays(-Traps.ReputationDays);
        Prune(_ipHits, cutoff);
        Prune(_senderHits, cutoff);
        return new SpamTrapStats(Interlocked.Read(ref _totalHits), _ipHits.Count, _senderHits.Count, _lastHitUtc);
    }

    public void ClearReputation()
    {
        _ipHits.Clear();
        _senderHits.Clear();
    }

    /// <summary>Reputation key of an address: IPv4 as is, IPv6 as its /64 network, empty for none.</summary>
    public static string IpKey(IPAddress? ip)
    {
        if (ip is null)
            return string.Empty;
        var address = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            return $"{b[0]:x2}{b[1]:x2}:{b[2]:x2}{b[3]:x2}:{b[4]:x2}{b[5]:x2}:{b[6]:x2}{b[7]:x2}::/64";
        }
        return address.ToString();
    }

    private static string NormalizeAddress(string? raw)
        => (raw ?? string.Empty).Trim().Trim('<', '>').Trim().ToLowerInvariant();

    private static void Add(ConcurrentDictionary<string, List<DateTimeOffset>> map, string key, DateTimeOffset now)
    {
        var list = map.GetOrAdd(key, _ => new List<DateTimeOffset>());
        lock (list)
        {
            list.Add(now);
            // A single source keeps at most 1000 hit times; older ones add nothing beyond MaxPenalty.
            if (list.Count > 1000)
                list.RemoveRange(0, list.Count - 1000);
        }
    }

    private static int Count(ConcurrentDictionary<string, List<DateTimeOffset>> map, string key, DateTimeOffset cutoff)
    {
        if (!map.TryGetValue(key, out var list))
            return 0;
        lock (list)
        {
            list.RemoveAll(t => t < cutoff);
            return list.Count;
        }
    }

    private static void Prune(ConcurrentDictionary<string, List<DateTimeOffset>> map, DateTimeOffset cutoff)
    {
        foreach (var kv in map)
        {
            lock (kv.Value)
            {
                kv.Value.RemoveAll(t => t < cutoff);
                if (kv.Value.Count == 0)
                    map.TryRemove(kv.Key, out _);
            }
        }
    }
}
