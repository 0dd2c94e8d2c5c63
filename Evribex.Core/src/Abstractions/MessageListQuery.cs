/*
 * Describes one message-list request: sort key and direction, a flag-set filter, addresses that
 * count as "to me", pinned ordering and offset/limit paging. Normalized returns a copy with paging
 * and addresses brought into range. TryParseSort and TryParseFilter turn request text into the
 * enum values and return false on any unknown word.
 */
using System.Linq;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

public sealed record MessageListQuery
{
    public const int MaxLimit = 5000;
    public const int DefaultLimit = 300;
    public const int MaxToMeAddresses = 20;
    public const string PinnedKeyword = "$Pinned";

    public MessageListSort Sort { get; init; } = MessageListSort.Date;
    public bool Descending { get; init; } = true; // newest-first / largest-first
    public MessageListFilter Filter { get; init; } = MessageListFilter.None;
    // Recipient-list aliases/emails that count as “to me” (case-insensitive).
    public IReadOnlyList<string> ToMeAddresses { get; init; } = Array.Empty<string>();
    public bool PinnedFirst { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; } = DefaultLimit;

    public MessageListQuery Normalized() => this with
    {
        Offset = Math.Max(0, Offset),
        Limit = Math.Clamp(Limit, 1, MaxLimit),
        ToMeAddresses = ToMeAddresses.Select(static a => (a ?? string.Empty).Trim().ToLowerInvariant())
            .Where(static a => a.Length is > 2 and <= 320 && a.Contains('@') && a.IndexOfAny(new[] { ',', '<', '>', ' ' }) < 0)
            .Distinct(StringComparer.Ordinal).Take(MaxToMeAddresses).ToList()
    };

    public static bool TryParseSort(string? value, out MessageListSort sort)
    {
        sort = MessageListSort.Date;
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            // Null or blank input counts as a successful parse to the default date sort.
            case "date" or "": return true;
            case "from": sort = MessageListSort.From; return true;
            case "to": sort = MessageListSort.To; return true;
            case "subject": sort = MessageListSort.Subject; return true;
            case "attach" or "attachments": sort = MessageListSort.Attachments; return true;
            case "importance" or "priority": sort = MessageListSort.Importance; return true;
            case "size": sort = MessageListSort.Size; return true;
            case "flag" or "flagged": sort = MessageListSort.Flag; return true;
            default: return false;
        }
    }

    public static bool TryParseFilter(string? value, out MessageListFilter filter)
    {
        filter = MessageListFilter.None;
        // "unread, tome" yields Unread|ToMe, while "all" adds nothing. Any unknown part makes the
        // whole parse return false, even after earlier parts were already OR'd into filter.
        var parts = (value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            switch (part.ToLowerInvariant())
            {
                case "all": break;
                case "unread": filter |= MessageListFilter.Unread; break;
                case "flagged": filter |= MessageListFilter.Flagged; break;
                case "attachments" or "attach": filter |= MessageListFilter.Attachments; break;
                case "tome": filter |= MessageListFilter.ToMe; break;
                default: return false;
            }
        }

        return true;
    }
}
