/*
 * Filters, sorts and pages message metadata in memory. Apply normalizes the query and keeps the
 * messages that pass Matches. It orders them with Order, either as one list or as pinned messages
 * followed by the rest, each group ordered on its own. It then skips Offset, takes Limit and
 * reports the full matching count. The key helpers build the same keys that MessageListSql
 * computes, so the two paths order messages alike.
 */
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>In-memory list filter/sort/page. The SQL dialects use <see cref="MessageListSql"/> instead, with the
/// same ordering.</summary>
public static class MessageListEvaluator
{
    /// <summary>
    /// Every entry is exactly four characters, which is why SubjectKey slices s[4..] for any of
    /// them; the five-character "fwd: " is tested separately and sliced at 5.
    /// </summary>
    private static readonly string[] SubjectPrefixes4 = ["re: ", "aw: ", "fw: ", "wg: "];

    /// <summary>From addresses sort/filter case-insensitively and without a leading `"`.</summary>
    public static string AddressKey(string? raw) => (raw ?? string.Empty).TrimStart('"').ToLowerInvariant();

    /// <summary>Subject collation ignores one leading reply/forward prefix (fwd:, re:, aw:, fw:, wg:).</summary>
    public static string SubjectKey(string? raw)
    {
        // Lowercasing first makes prefix tests case-insensitive and keeps the key lowercase. Only
        // one prefix is removed: "Re: Fwd: Hi" becomes "fwd: hi".
        var s = (raw ?? string.Empty).ToLowerInvariant();
        if (s.StartsWith("fwd: ", StringComparison.Ordinal)) return s[5..];
        foreach (var p in SubjectPrefixes4)
        {
            if (s.StartsWith(p, StringComparison.Ordinal)) return s[4..];
        }

        return s;
    }

    /// <summary>0 low priority, 1 normal, 2 high — from the $Important/$LowPriority keywords.</summary>
    public static int ImportanceKey(string?[]? keywords)
    {
        // Missing keywords mean normal importance (1).
        if (keywords is null) return 1;
        // $Important is tested first, so it wins when both keywords are present: ["$LowPriority",
        // "$important"] gives 2.
        if (keywords.Any(k => string.Equals(k, "$Important", StringComparison.OrdinalIgnoreCase))) return 2;
        if (keywords.Any(k => string.Equals(k, "$LowPriority", StringComparison.OrdinalIgnoreCase))) return 0;
        return 1;
    }

    /// <summary>$Pinned is evaluated from the keywords.</summary>
    public static bool IsPinned(string?[]? keywords)
        => keywords is not null && keywords.Any(k => string.Equals(k, "$Pinned", StringComparison.OrdinalIgnoreCase));

    /// <summary>Lowercases, turns spaces/angle brackets into commas and wraps the result in commas so a
    /// LIKE '%,addr,%' works (match only — display keeps raw).</summary>
    public static string AddressListForMatch(string? raw)
    {
        // Capacity is the raw length plus the two wrapping commas.
        var sb = new System.Text.StringBuilder((raw?.Length ?? 0) + 2).Append(',');
        foreach (var c in (raw ?? string.Empty).ToLowerInvariant())
        {
            sb.Append(c is ' ' or '<' or '>' ? ',' : c);
        }

        return sb.Append(',').ToString();
    }

    /// <summary>
    /// The address is compared ordinally as given, so only a lowercase address can match the
    /// lowercased list.
    /// </summary>
    public static bool AddressListContains(string? raw, string address) => AddressListForMatch(raw).Contains("," + address + ",", StringComparison.Ordinal);

    public static bool Matches(MailMessageMeta m, MessageListQuery q)
    {
        // Each filter flag adds an independent AND condition; Unread rejects any message with Seen
        // set.
        if (q.Filter.HasFlag(MessageListFilter.Unread) && (m.Flags & MessageFlags.Seen) != 0) return false;
        if (q.Filter.HasFlag(MessageListFilter.Flagged) && (m.Flags & MessageFlags.Flagged) == 0) return false;
        if (q.Filter.HasFlag(MessageListFilter.Attachments) && !m.HasAttachments) return false;
        if (q.Filter.HasFlag(MessageListFilter.ToMe))
        {
            var to = AddressListForMatch(m.ToAddresses);
            var cc = AddressListForMatch(m.CcAddresses);
            // ToMe passes when any query address appears as a whole comma-delimited token in To or
            // Cc. An empty ToMeAddresses list rejects every message, as the SQL " AND 1 = 0" does.
            if (!q.ToMeAddresses.Any(a => to.Contains("," + a + ",", StringComparison.Ordinal) || cc.Contains("," + a + ",", StringComparison.Ordinal))) return false;
        }

        return true;
    }

    public static MessageListPage Apply(IEnumerable<MailMessageMeta> messages, MessageListQuery query)
    {
        var q = query.Normalized();
        // Materialized so the count and both pinned/unpinned passes reuse one enumeration.
        var matching = messages.Where(m => Matches(m, q)).ToList();
        IEnumerable<MailMessageMeta> ranked;
        if (!q.PinnedFirst)
        {
            ranked = Order(matching, q);
        }
        else
        {
            // Paging runs over the concatenation, so Offset 3 with two pinned matches skips both
            // pinned messages and one unpinned one.
            var pinned = Order(matching.Where(m => IsPinned(m.Keywords)), q);
            var rest = Order(matching.Where(m => !IsPinned(m.Keywords)), q);
            ranked = pinned.Concat(rest);
        }

        // An Offset past the end yields an empty page, while the total still counts every match.
        var items = ranked.Skip(q.Offset).Take(q.Limit).ToList();
        return new MessageListPage(items, matching.Count);
    }

    private static IOrderedEnumerable<MailMessageMeta> Order(IEnumerable<MailMessageMeta> matching, MessageListQuery q)
    {
        IOrderedEnumerable<MailMessageMeta>? p = null;
        switch (q.Sort)
        {
            case MessageListSort.From:
                p = ByText(matching, m => AddressKey(m.FromAddress), q.Descending);
                break;
            case MessageListSort.To:
                p = ByText(matching, m => AddressKey(m.ToAddresses), q.Descending);
                break;
            case MessageListSort.Subject:
                p = ByText(matching, m => SubjectKey(m.Subject), q.Descending);
                break;
            case MessageListSort.Attachments:
                // Mapping the bool to 0/1 makes descending put messages with attachments first,
                // like the SQL CASE expression.
                p = By(matching, m => m.HasAttachments ? 1 : 0, q.Descending, Comparer<int>.Default);
                break;
            case MessageListSort.Importance:
                p = By(matching, m => ImportanceKey(m.Keywords), q.Descending, Comparer<int>.Default);
                break;
            case MessageListSort.Size:
                p = By(matching, m => m.SizeBytes, q.Descending, Comparer<long>.Default);
                break;
            case MessageListSort.Flag:
                p = By(matching, m => (m.Flags & MessageFlags.Flagged) != 0 ? 1 : 0, q.Descending, Comparer<int>.Default);
                break;
            default:
                // Date and any unlisted sort value order by InternalDateUtc.
                p = q.Descending ? matching.OrderByDescending(m => m.InternalDateUtc) : matching.OrderBy(m => m.InternalDateUtc);
                break;
        }

        // Non-Date sorts break ties by Date DESC, then uid DESC; the Date sort breaks ties by uid in its own
        // direction — the same as MessageListSql.OrderBy.
        return q.Sort != MessageListSort.Date
            ? p!.ThenByDescending(m => m.InternalDateUtc).ThenByDescending(m => m.Uid)
            : q.Descending ? p!.ThenByDescending(m => m.Uid) : p!.ThenBy(m => m.Uid);
    }

    // Empty-last, then ordinal on the already lowercased key — the binary collation the SQL dialects use (see
    // MessageListSql.OrderBy's COLLATE "C"/Latin1_General_BIN2/BINARY).
    private static IOrderedEnumerable<MailMessageMeta> ByText(IEnumerable<MailMessageMeta> src, Func<MailMessageMeta, string> key, bool desc)
    {
        // This pass is always ascending, so empty keys (1) land after non-empty ones whichever
        // direction is requested.
        var empty = src.OrderBy(m => key(m).Length == 0 ? 1 : 0);
        // Ordinal comparison of the lowercased key mirrors the binary collation used in SQL.
        return desc ? empty.ThenByDescending(key, StringComparer.Ordinal) : empty.ThenBy(key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Equal keys stay tied here; Order's ThenBy chain breaks them.
    /// </summary>
    private static IOrderedEnumerable<MailMessageMeta> By<TKey>(IEnumerable<MailMessageMeta> src, Func<MailMessageMeta, TKey> key, bool desc, IComparer<TKey> cmp)
        => desc ? src.OrderByDescending(key, cmp) : src.OrderBy(key, cmp);
}
