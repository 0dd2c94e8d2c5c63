using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Evribex.Core.Net;

/// <summary>Embedded Microsoft public cloud ranges (from microsoft-cloud-ranges.txt), for identifying
/// addresses that belong to Microsoft infrastructure.</summary>
public sealed class MicrosoftCloudRanges
{
    private const string ResourceName = "Evribex.Core.Net.microsoft-cloud-ranges.txt";

    private static readonly Lazy<MicrosoftCloudRanges> s_embedded = new(LoadEmbedded);

    /// <summary>Process-lifetime singleton built from the ranges embedded into this assembly at build time.
    /// Cheap to access (parsed once on first use).</summary>
    public static MicrosoftCloudRanges Embedded => s_embedded.Value;

    private static MicrosoftCloudRanges LoadEmbedded()
    {
        using Stream? stream = typeof(MicrosoftCloudRanges).Assembly.GetManifestResourceStream(ResourceName);
        // A missing resource yields an empty set, so Contains is always false and Version is empty
        // rather than the load throwing.
        if (stream is null) return Parse(string.Empty);
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    private readonly uint[] _v4Start, _v4End;
    private readonly UInt128[] _v6Start, _v6End;

    public string? Version { get; }
    public int EntryCount { get; }

    private MicrosoftCloudRanges(List<(uint Start, uint End)> v4, List<(UInt128 Start, UInt128 End)> v6, string version, int entries)
    {
        (uint[] st, uint[] en) = Merge(v4, (a, b) => a.CompareTo(b), x => x == uint.MaxValue ? x : x + 1u);
        _v4Start = st; _v4End = en;
        (UInt128[] st6, UInt128[] en6) = Merge(v6, (a, b) => a.CompareTo(b), x => x == UInt128.MaxValue ? x : x + UInt128.One);
        _v6Start = st6; _v6End = en6;
        Version = version; EntryCount = entries;
    }

    /// <summary>Parses the ranges text (one IPv4 or IPv6 CIDR or address per line; "#" lines are
    /// comments that may carry a "version: &lt;stamp&gt;" line).</summary>
    public static MicrosoftCloudRanges Parse(string text)
    {
        var v4 = new List<(uint Start, uint End)>();
        var v6 = new List<(UInt128 Start, UInt128 End)>();
        string version = string.Empty;
        int count = 0;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] == '#')
            {
                string body = line.TrimStart('#').Trim();
                if (body.StartsWith("version:", StringComparison.OrdinalIgnoreCase))
                    version = body["version:".Length..].Trim();
                continue;
            }
            int commentAt = line.IndexOf('#');
            // Only cuts when '#' is past position 0; a leading '#' was already handled as a
            // comment line.
            if (commentAt > 0) line = line[..commentAt].Trim();
            if (!TryParseCidr(line, out IPNetwork net)) continue;
            // Counts parsed entries before merging, so EntryCount can exceed the number of merged
            // ranges.
            count++;
            byte[] addr = net.BaseAddress.GetAddressBytes();
            // Normalize into 32/128-bit unsigned ranges.
            if (net.BaseAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                uint start = BinaryPrimitives.ReadUInt32BigEndian(addr);
                // Shifting a uint by 32 gives the same value back in C# (the count is taken mod
                // 32), so prefix 0 needs its own zero mask instead of uint.MaxValue << 32.
                uint mask = net.PrefixLength == 0 ? 0 : uint.MaxValue << (32 - net.PrefixLength);
                start &= mask;
                v4.Add((start, start | ~mask));
            }
            else
            {
                UInt128 start = BinaryPrimitives.ReadUInt128BigEndian(addr);
                UInt128 mask = net.PrefixLength == 0 ? UInt128.Zero : UInt128.MaxValue << (128 - net.PrefixLength);
                start &= mask;
                v6.Add((start, start | ~mask));
            }
        }
        return new MicrosoftCloudRanges(v4, v6, version, count);
    }

    private static bool TryParseCidr(string s, out IPNetwork net)
    {
        if (s.Contains('/')) return IPNetwork.TryParse(s, out net);
        if (IPAddress.TryParse(s, out IPAddress? host))
        {
            // A bare address becomes a single-host range, /32 for IPv4 and /128 for IPv6.
            net = new IPNetwork(host, host.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
            return true;
        }
        net = default;
        return false;
    }

    /// <summary>Sorts ranges and merges overlapping/adjacent ones so a binary search is all that's needed
    /// to test membership. "next" turns an inclusive last address into the exclusive successor
    /// (overflow at the very end of the space maps to itself).</summary>
    private static (T[] Start, T[] End) Merge<T>(List<(T Start, T End)> ranges, Comparison<T> cmp, Func<T, T> next)
    {
        // Merging relies on this sort by start; with unsorted input a later low range would be
        // appended out of order and break the binary search in Find.
        ranges.Sort((a, b) => cmp(a.Start, b.Start));
        var starts = new List<T>(ranges.Count);
        var ends = new List<T>(ranges.Count);
        foreach ((T start, T end) in ranges)
        {
            if (ends.Count > 0 && cmp(start, next(ends[^1])) <= 0)
            {
                // Overlaps or touches the running interval: extend it if this one reaches further.
                if (cmp(end, ends[^1]) > 0) ends[^1] = end;
            }
            else
            {
                starts.Add(start);
                ends.Add(end);
            }
        }
        return (starts.ToArray(), ends.ToArray());
    }

    /// <summary>Whether the address lies inside any range (IPv4-mapped IPv6 addresses get the IPv4 treatment).</summary>
    public bool Contains(IPAddress ip)
    {
        if (ip is null) return false;
        // Maps ::ffff:a.b.c.d to a.b.c.d so it is checked against the IPv4 list rather than the
        // IPv6 list.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        Span<byte> buf = stackalloc byte[16];
        if (!ip.TryWriteBytes(buf, out int len)) return false;
        if (len == 4) return Find(_v4Start, _v4End, BinaryPrimitives.ReadUInt32BigEndian(buf));
        return len == 16 && Find(_v6Start, _v6End, BinaryPrimitives.ReadUInt128BigEndian(buf));
    }

    /// <summary>Binary search for the last range starting at or below the value, followed by a containment check.</summary>
    private static bool Find<T>(T[] starts, T[] ends, T value) where T : IComparable<T>
    {
        int lo = 0, hi = starts.Length - 1, found = -1;
        while (lo <= hi)
        {
            // Adding as uint keeps lo + hi from overflowing int on very large arrays.
            int mid = (int)(((uint)lo + (uint)hi) >> 1);
            if (starts[mid].CompareTo(value) <= 0)
            {
                found = mid;
                lo = mid + 1;
            }
            else hi = mid - 1;
        }
        // found is the last range whose start is at or below the value; because merged ranges
        // never overlap, only that one can contain it.
        return found >= 0 && ends[found].CompareTo(value) >= 0;
    }

    /// <summary>Quick "is this hostname under outlook.com" check.</summary>
    public static bool IsMicrosoftMailHostName(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // The required leading dot means the bare name outlook.com does not match, only its
        // subdomains; a trailing root dot is ignored.
        return host.Trim().TrimEnd('.').EndsWith(".outlook.com", StringComparison.OrdinalIgnoreCase);
    }
}
