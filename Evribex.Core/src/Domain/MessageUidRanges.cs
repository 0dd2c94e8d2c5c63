namespace Evribex.Core.Domain;

/// <summary>
/// Inclusive UID ranges (IMAP sequence sets resolved to UIDs) for ranged message listings.
/// </summary>
public static class MessageUidRanges
{
    /// <summary>Ranges per chunk; two parameters each keeps a chunk well below every provider's parameter limit.</summary>
    public const int ChunkSize = 500;

    /// <summary>
    /// Orders the ranges, swaps reversed bounds (IMAP "5:3" is "3:5"), drops ranges below UID 1 and
    /// merges overlapping or adjacent ones. The result is ascending and disjoint.
    /// </summary>
    public static IReadOnlyList<(long From, long To)> Normalize(IReadOnlyList<(long From, long To)>? ranges)
    {
        if (ranges is null || ranges.Count == 0) return Array.Empty<(long, long)>();
        var ordered = ranges
            .Select(r => r.From <= r.To ? r : (From: r.To, To: r.From))
            .Where(r => r.To >= 1)
            .Select(r => (From: Math.Max(1, r.From), r.To))
            .OrderBy(r => r.From)
            .ToList();
        var merged = new List<(long From, long To)>(ordered.Count);
        foreach (var r in ordered)
        {
            if (merged.Count > 0 && r.From <= merged[^1].To + 1)
            {
                merged[^1] = (merged[^1].From, Math.Max(merged[^1].To, r.To));
            }
            else
            {
                merged.Add(r);
            }
        }
        return merged;
    }

    /// <summary>True when <paramref name="uid"/> lies in one of the <see cref="Normalize"/>d ranges.</summary>
    public static bool Contains(IReadOnlyList<(long From, long To)> normalizedRanges, long uid)
    {
        int lo = 0, hi = normalizedRanges.Count - 1;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            var (from, to) = normalizedRanges[mid];
            if (uid < from) hi = mid - 1;
            else if (uid > to) lo = mid + 1;
            else return true;
        }
        return false;
    }

    /// <summary>
    /// The normalized ranges in ascending chunks of at most <see cref="ChunkSize"/>, so one query
    /// per chunk returns UIDs in ascending order overall.
    /// </summary>
    public static IEnumerable<IReadOnlyList<(long From, long To)>> Chunk(IReadOnlyList<(long From, long To)>? ranges)
        => Normalize(ranges).Chunk(ChunkSize);
}
