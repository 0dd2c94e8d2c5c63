using System.Runtime.CompilerServices;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Imap;

/// <summary>Per-connection cache of the SELECTED mailbox's UID map (PERF-14a, spec 5.7).</summary>
/// <remarks>
/// A mailbox's UID map is fetched ONCE per Select/Examine (invalidated on the
/// mailbox's state triple) instead of re-reading every message row per FETCH/SEARCH/READ-ONLY-STORE
/// command; only the STORE WRITE path keeps its fresh fetch (then refreshes this cache);
/// <c>ListMessagesByUidRangesAsync</c> assembles a SPARSE, UID-gap-aware result.
/// </remarks>
internal sealed class ImapSelectedMailboxIndex
{
    /// <summary>
    /// Upper bound on resolved messages fetched per store read when streaming; each page becomes
    /// one store call.
    /// </summary>
    public const int PageSize = 500;

    private Guid _mailboxId;

    // (uidValidity, uidNext, highestModSeq, messageCount) — the mailbox's state triple.
    private (long, long, long, int) _state;
    private IReadOnlyList<MessageUidFlags>? _map;

    public async Task<IReadOnlyList<MessageUidFlags>> GetMapAsync(
        IMailStore store, Guid mailboxId, CancellationToken ct)
    {
        Mailbox? box = await store.GetMailboxByIdAsync(mailboxId, ct).ConfigureAwait(false);
        (long, long, long, int) state = box is null
            ? default
            : (box.UidValidity, box.UidNext, box.HighestModSeq, box.MessageCount);
        // The cache is reused only when the same mailbox still exists and its state tuple is
        // unchanged; any append, expunge or flag change that moves these values forces a reload.
        if (box is not null && _map is not null && _mailboxId == mailboxId && _state == state)
        {
            return _map;
        }

        IReadOnlyList<MessageUidFlags> map = await store.ListMessageUidFlagsAsync(mailboxId, ct).ConfigureAwait(false);
        _mailboxId = mailboxId;
        _state = state;
        // A missing mailbox is never cached, so the next call reads from the store again.
        _map = box is null ? null : map;
        return map;
    }

    /// <summary>
    /// Resolves a sequence set (seq numbers or UIDs) against the cached map to ascending
    /// [first, end) index spans over the map (sparse / UID-gap-aware), not a contiguous count.
    /// </summary>
    /// <remarks><c>*</c> resolves via the map's extreme UID (a UID-gap map's LAST index is not
    /// the mailbox's highest UID); <c>n:*</c> past that highest UID resolves to the empty tail
    /// (RFC 3501 quirk for non-existent UIDs). Returned spans MERGE overlapping/adjacent ranges so
    /// no index is visited twice ("1:3,2:4" must fetch 3 messages, not 5).</remarks>
    internal static List<(int First, int End)> ResolveSpans(
        IReadOnlyList<MessageUidFlags> map, string seqSet, bool isUid)
    {
        var spans = new List<(int First, int End)>();
        if (map.Count == 0)
        {
            return spans;
        }

        // Star means the highest UID actually present in UID mode, or the message count in
        // sequence mode, so it never points past the map.
        long starUid = isUid ? map[^1].Uid : map.Count;
        foreach ((long from, long to) in ImapServerService.MergeRanges(
                     ImapServerService.ParseSequenceSet(seqSet, starUid)))
        {
            int first;
            int end;
            if (isUid)
            {
                // UID endpoints snap inward onto existing UIDs, e.g. map UIDs 2,5,9 with range 3:8
                // gives index span [1,2), only UID 5.
                first = FirstIndexAtLeast(map, from);
                end = FirstIndexAbove(map, to);
            }
            else
            {
                // Sequence numbers are 1-based and become a half-open 0-based span, clamped so
                // out-of-range numbers yield an empty or shortened span.
                first = (int)Math.Clamp(from - 1, 0, map.Count);
                end = (int)Math.Clamp(to, 0, map.Count);
            }

            if (first < end)
            {
                // Merged ranges arrive ascending, so only the last span can overlap or touch the
                // new one; extending it keeps each index in exactly one span.
                if (spans.Count > 0 && spans[^1].End >= first)
                {
                    spans[^1] = (spans[^1].First, Math.Max(spans[^1].End, end));
                }
                else
                {
                    spans.Add((first, end));
                }
            }
        }

        return spans;
    }

    /// <summary>Maps ascending map indices (SEARCH results) to merged [first, end) spans.</summary>
    internal static List<(int First, int End)> SpansFromIndices(IReadOnlyList<int> ascending)
    {
        var spans = new List<(int First, int End)>();
        foreach (int i in ascending)
        {
            // Joins an index to the previous span only when it directly follows it; the input must
            // be ascending with no duplicates.
            if (spans.Count > 0 && spans[^1].End == i)
            {
                spans[^1] = (spans[^1].First, i + 1);
            }
            else
            {
                spans.Add((i, i + 1));
            }
        }

        return spans;
    }

    /// <summary>
    /// Total number of indices covered, e.g. [0,3) and [5,7) give 5.
    /// </summary>
    internal static int Count(List<(int First, int End)> spans) => spans.Sum(s => s.End - s.First);

    /// <summary>Splits spans into sub-spans of at most <paramref name="pageSize"/> indices each,
    /// preserving order.</summary>
    internal static IEnumerable<List<(int First, int End)>> Paginate(
        List<(int First, int End)> spans, int pageSize)
    {
        var page = new List<(int, int)>();
        int pageCount = 0;
        foreach ((int first, int end) in spans)
        {
            int s = first;
            while (s < end)
            {
                // A span may be split across pages, e.g. pageSize 500 with 300 already filled
                // takes 200 indices from the next span.
                int n = Math.Min(end - s, pageSize - pageCount);
                page.Add((s, s + n));
                pageCount += n;
                s += n;
                if (pageCount == pageSize)
                {
                    yield return page;
                    // A fresh list is needed because the yielded page is handed to the caller and
                    // must not be changed afterwards.
                    page = new List<(int, int)>();
                    pageCount = 0;
                }
            }
        }

        // The final short page is yielded only when non-empty, so empty spans produce no pages.
        if (page.Count > 0)
        {
            yield return page;
        }
    }

    /// <summary>
    /// Loads span-resolved messages via SPARSE, UID-gap-aware bounded reads (one store hit per
    /// <see cref="PageSize"/> resolved messages rather than one per contiguous run — no fixed
    /// individual window) and attaches each message's 1-based index in the cached map.
    /// </summary>
    /// <remarks>The span→UID translation is done HERE, not in
    /// <c>ListMessagesByUidRangesAsync</c>. A span's outer endpoints deliberately EXTEND across
    /// non-existent UIDs (a deleted seq-mode index, a <c>*:x</c> case's empty tail), so that
    /// endpoint pair's numeric range would match a far wider set of messages than the spans
    /// select — but EVERY (First, End) endpoint pair always
    /// resolves to a map index and so a real UID, so any selected message's UID lies within its
    /// span's own outer [map[First].Uid, map[End-1].Uid] bracket, and in the MAP's gapless
    /// interior the bracket IS exactly its own messages: filtering each bounded read back by the
    /// cached map recovers EXACTLY the spans' own set (input is already UID-ascending in both
    /// callers, so output stays ascending).</remarks>
    internal static async Task<List<(int Index, MailMessageMeta Meta)>> LoadAsync(
        IMailStore store, Guid mailboxId,
        IReadOnlyList<MessageUidFlags> map, List<(int First, int End)> spans, CancellationToken ct)
    {
        if (spans.Count == 0)
        {
            return new List<(int, MailMessageMeta)>();
        }

        // Each span becomes the UID range from its first to its last map entry; both ends are real
        // UIDs in the map.
        var brackets = spans.Select(sp => (map[sp.First].Uid, map[sp.End - 1].Uid)).ToList();
        IReadOnlyList<MailMessageMeta> metas =
            await store.ListMessagesByUidRangesAsync(mailboxId, brackets, ct).ConfigureAwait(false);
        var resolved = new List<(int Index, MailMessageMeta Meta)>(metas.Count);
        foreach (MailMessageMeta meta in metas)
        {
            // Rows the store returns that are not in the cached map are dropped, so results are
            // limited to the cached view.
            int idx = IndexOfUid(map, meta.Uid);
            if (idx >= 0)
            {
                // Stored index is 1-based to match IMAP sequence numbers.
                resolved.Add((idx + 1, meta));
            }
        }

        return resolved;
    }

    /// <summary>
    /// Streams span-resolved messages a page at a time — each page is loaded only once the
    /// caller has consumed the previous one (PERF-14a, spec 5.7).
    /// </summary>
    internal static async IAsyncEnumerable<(int Index, MailMessageMeta Meta)> StreamAsync(
        IMailStore store, Guid mailboxId, IReadOnlyList<MessageUidFlags> map,
        List<(int First, int End)> spans, int pageSize,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Pages are produced lazily, so the next store read happens only after the caller consumes
        // the current page's items.
        foreach (List<(int First, int End)> page in Paginate(spans, pageSize))
        {
            List<(int Index, MailMessageMeta Meta)> resolved =
                await LoadAsync(store, mailboxId, map, page, ct).ConfigureAwait(false);
            foreach ((int Index, MailMessageMeta Meta) item in resolved)
            {
                yield return item;
            }
        }
    }

    internal static int IndexOfUid(IReadOnlyList<MessageUidFlags> map, long uid)
    {
        int i = FirstIndexAtLeast(map, uid);
        return i < map.Count && map[i].Uid == uid ? i : -1;
    }

    /// <summary>Index of the first map entry with Uid >= <paramref name="uid"/> (map is UID-ascending).</summary>
    private static int FirstIndexAtLeast(IReadOnlyList<MessageUidFlags> map, long uid)
    {
        int lo = 0;
        int hi = map.Count;
        while (lo < hi)
        {
            // The unsigned shift avoids a negative midpoint if lo + hi exceeds int.MaxValue.
            int mid = (int)((uint)(lo + hi) >> 1);
            if (map[mid].Uid < uid)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    /// <summary>Index of the first map entry with Uid > <paramref name="uid"/>.</summary>
    private static int FirstIndexAbove(IReadOnlyList<MessageUidFlags> map, long uid)
    {
        int lo = 0;
        int hi = map.Count;
        while (lo < hi)
        {
            int mid = (int)((uint)(lo + hi) >> 1);
            // Using <= instead of < moves past equal UIDs, giving the exclusive end of a range.
            if (map[mid].Uid <= uid)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }
}
