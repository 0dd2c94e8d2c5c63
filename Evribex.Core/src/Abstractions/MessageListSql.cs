using System.Text;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>The SQL rendering of <see cref="MessageListQuery"/> for the SQLite, Postgres and SQL Server dialects.
/// Keywords match case-insensitively as substrings. <see cref="MessageListEvaluator"/> is the in-memory
/// equivalent.</summary>
public static class MessageListSql
{
    public const string Columns = "id, principal_id, mailbox_id, uid, mod_seq, blob_sha256_hex, size_bytes, internal_date_utc, flags, keywords_json, from_address, to_addresses, cc_addresses, subject, message_id_header, has_attachments, ocr_status, spam_score, retain_until_utc, integrity_chain_hash_hex, deleted_at_utc, created_at_utc";

    /// <summary>Extra WHERE conditions (" AND ..."; $Pinned is counted separately via <see cref="PinnedCondition"/>).
    /// Params: ToMe -> the returned (key -> value) pairs, already LIKE- and ESCAPE-shaped.</summary>
    public static (string Condition, IReadOnlyList<(string Key, string Value)> Params) Where(MessageListQuery q, MessageListSqlDialect d, string paramPrefix)
    {
        var sb = new StringBuilder();
        var pars = new List<(string, string)>();
        // Flag value 1 is Seen and 4 is Flagged. These must match the MessageFlags bits that the
        // in-memory Matches tests.
        if (q.Filter.HasFlag(MessageListFilter.Unread)) sb.Append(" AND (flags & 1) = 0"); // bitwise & is portable
        if (q.Filter.HasFlag(MessageListFilter.Flagged)) sb.Append(" AND (flags & 4) <> 0");
        // Postgres stores a boolean column, SQL Server a bit, and SQLite an integer, so each needs
        // its own truth test.
        if (q.Filter.HasFlag(MessageListFilter.Attachments)) sb.Append(d == MessageListSqlDialect.Postgres ? " AND has_attachments" : d == MessageListSqlDialect.SqlServer ? " AND has_attachments = 1" : " AND has_attachments <> 0");
        if (q.Filter.HasFlag(MessageListFilter.ToMe))
        {
            // With no addresses nothing can match, and this also avoids rendering an empty "AND
            // ()".
            if (q.ToMeAddresses.Count == 0) sb.Append(" AND 1 = 0");
            else
            {
                var toCol = AddressListForMatch("to_addresses", d);
                var ccCol = AddressListForMatch("cc_addresses", d);
                sb.Append(" AND (");
                for (var i = 0; i < q.ToMeAddresses.Count; i++)
                {
                    var key = paramPrefix + "me" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (i > 0) sb.Append(" OR ");
                    // A single parameter is bound once and reused against both the To and Cc
                    // columns.
                    sb.Append(toCol).Append(" LIKE ").Append(key).Append(" ESCAPE '\\' OR ")
                      .Append(ccCol).Append(" LIKE ").Append(key).Append(" ESCAPE '\\'");
                    // The address is escaped first and then wrapped as '%,addr,%', so '%' or '_'
                    // inside an address match only themselves.
                    pars.Add((key, "%," + EscapeLike(q.ToMeAddresses[i], d) + ",%"));
                }

                sb.Append(')');
            }
        }

        return (sb.ToString(), pars);
    }

    /// <summary>'&lt;', '&gt;' and spaces -> ',', wrapped in commas: the SQL form of
    /// <see cref="MessageListEvaluator.AddressListForMatch"/> (|| concatenation for SQLite/Postgres, N'...' + for
    /// T-SQL).</summary>
    private static string AddressListForMatch(string col, MessageListSqlDialect d)
    {
        var replaced = $"REPLACE(REPLACE(REPLACE(LOWER({col}), '<', ','), '>', ','), ' ', ',')";
        return d == MessageListSqlDialect.SqlServer ? $"(N',' + {replaced} + N',')" : $"(',' || {replaced} || ',')";
    }

    public static string EscapeLike(string s, MessageListSqlDialect d = MessageListSqlDialect.Sqlite)
    {
        // The backslash is doubled first. If it came later, it would double the backslashes added
        // for '%' and '_'.
        var esc = s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        // SQL Server LIKE treats '[' as the start of a character class, so it is escaped there
        // too.
        return d == MessageListSqlDialect.SqlServer ? esc.Replace("[", "\\[") : esc;
    }

    public static string PinnedCondition(MessageListSqlDialect d) => d == MessageListSqlDialect.Postgres
        ? "LOWER(keywords_json::text) LIKE '%\"$pinned\"%'"
        : "LOWER(keywords_json) LIKE '%\"$pinned\"%'";

    /// <summary>Deterministic total orders aligned with <see cref="MessageListEvaluator"/>: the Date sort breaks ties
    /// by uid in the same direction; every other sort falls back to internal_date_utc DESC, uid DESC. Text sorts
    /// put empty values last (SQL Server tests emptiness via DATALENGTH) and compare under a binary collation
    /// (<c>COLLATE "C"</c>, <c>Latin1_General_BIN2</c>, <c>BINARY</c>).</summary>
    public static string OrderBy(MessageListQuery q, MessageListSqlDialect d)
    {
        var dir = q.Descending ? "DESC" : "ASC";
        // Date breaks ties by uid in its own direction, the same as MessageListEvaluator.Order.
        if (q.Sort == MessageListSort.Date) return "internal_date_utc " + dir + ", uid " + dir;
        string cmp;
        switch (q.Sort)
        {
            case MessageListSort.From: cmp = AddressKey("from_address", d); break;
            case MessageListSort.To: cmp = AddressKey("to_addresses", d); break;
            case MessageListSort.Subject: cmp = SubjectKey(d); break;
            case MessageListSort.Attachments: cmp = d == MessageListSqlDialect.Postgres ? "CASE WHEN has_attachments THEN 1 ELSE 0 END" : "CASE WHEN has_attachments <> 0 THEN 1 ELSE 0 END"; break;
            case MessageListSort.Importance: cmp = ImportanceKey(d); break;
            case MessageListSort.Size: cmp = "size_bytes"; break;
            case MessageListSort.Flag: cmp = "(flags & 4)"; break;
            default: cmp = "internal_date_utc"; break;
        }

        if (q.Sort is MessageListSort.From or MessageListSort.To or MessageListSort.Subject)
        {
            var key = q.Sort == MessageListSort.From ? AddressKey("from_address", d) : q.Sort == MessageListSort.To ? AddressKey("to_addresses", d) : SubjectKey(d);
            // The SQL Server branch uses DATALENGTH because '=' comparison there ignores trailing
            // spaces, so ' ' would count as empty. DATALENGTH of a value of only spaces is not 0.
            var empty = d == MessageListSqlDialect.SqlServer ? "DATALENGTH(" + key + ") = 0" : key + " = ''";
            var collate = d switch
            {
                MessageListSqlDialect.Postgres => "\"C\"",
                MessageListSqlDialect.SqlServer => "Latin1_General_BIN2",
                _ => "BINARY",
            };
            // The empty test stays ascending whatever the direction, so empty values come last, as
            // in ByText.
            return $"CASE WHEN {empty} THEN 1 ELSE 0 END, {key} COLLATE {collate} {dir}, internal_date_utc DESC, uid DESC";
        }

        return $"{cmp} {dir}, internal_date_utc DESC, uid DESC";
    }

    /// <summary>SQLite uses the registered Unicode-aware <c>nx_lower()</c> so its keys match the in-memory
    /// evaluator's full Unicode lowercasing; the other dialects use <c>LOWER()</c>.</summary>
    private static string Lower(string expr, MessageListSqlDialect d) => d == MessageListSqlDialect.Sqlite ? "nx_lower(" + expr + ")" : "LOWER(" + expr + ")";

    private static string AddressKey(string col, MessageListSqlDialect d) => d == MessageListSqlDialect.SqlServer
        ? $"LOWER(CASE WHEN LEFT({col}, 1) = N'\"' THEN SUBSTRING({col}, PATINDEX(N'%[^\"]%', {col} + N'x'), 4000) ELSE {col} END)"
        : Lower($"LTRIM({col}, '\"')", d);

    /// <summary>Strip one leading fwd: or Re:/Aw:/Fw:/Wg: prefix (case-insensitive) — the SQL form of
    /// <see cref="MessageListEvaluator.SubjectKey"/>.</summary>
    private static string SubjectKey(MessageListSqlDialect d)
    {
        var low = "LOWER(subject)";
        string sub(int start) => d == MessageListSqlDialect.SqlServer
            ? $"SUBSTRING(subject, {start}, 4000)"
            : $"SUBSTR(subject, {start})";
        // SQL substrings are 1-based, so 6 and 5 skip the five- and four-character prefixes.
        return Lower($"CASE WHEN {low} LIKE 'fwd: %' THEN {sub(6)} " +
            $"WHEN {low} LIKE 're: %' OR {low} LIKE 'aw: %' OR {low} LIKE 'fw: %' OR {low} LIKE 'wg: %' THEN {sub(5)} ELSE subject END", d);
    }

    private static string ImportanceKey(MessageListSqlDialect d)
    {
        var k = d == MessageListSqlDialect.Postgres ? "LOWER(keywords_json::text)" : "LOWER(keywords_json)";
        return $"CASE WHEN {k} LIKE '%\"$important\"%' THEN 2 WHEN {k} LIKE '%\"$lowpriority\"%' THEN 0 ELSE 1 END";
    }

    /// <summary>The dialect-independent pinned-first paging: page the pinned head via SQL, then the non-pinned
    /// tail, and concatenate — the same slices <see cref="MessageListEvaluator.Apply"/> produces.</summary>
    public static async Task<MessageListPage> LoadPageAsync(
        MessageListQuery q, MessageListSqlDialect d,
        Func<string, Task<int>> count,
        Func<string, int, int, Task<IReadOnlyList<MailMessageMeta>>> fetch)
    {
        var total = await count(string.Empty).ConfigureAwait(false);
        if (!q.PinnedFirst)
        {
            // Fetching is skipped when Offset is at or past the total, which saves a round trip
            // that would return nothing.
            return new MessageListPage(q.Offset < total ? await fetch(string.Empty, q.Offset, q.Limit).ConfigureAwait(false) : Array.Empty<MailMessageMeta>(), total);
        }

        var pin = PinnedCondition(d);
        // The second count runs only when there are matches at all.
        var pinned = total == 0 ? 0 : await count(" AND " + pin).ConfigureAwait(false);
        var items = new List<MailMessageMeta>();
        if (q.Offset < pinned)
        {
            // The pinned head is capped at whatever is left of the pinned set from Offset onward.
            items.AddRange(await fetch(" AND " + pin, q.Offset, Math.Min(q.Limit, pinned - q.Offset)).ConfigureAwait(false));
        }

        var take = q.Limit - items.Count;
        // For example, Offset 10 with 3 pinned starts the tail at 7. When Offset is inside the
        // pinned set, the tail starts at 0.
        var tailOffset = Math.Max(0, q.Offset - pinned);
        var tailFetchable = total - pinned;
        if (take > 0 && tailOffset < tailFetchable)
        {
            // The tail is fetched only to fill what remains of Limit after the pinned rows.
            items.AddRange(await fetch(" AND NOT (" + pin + ")", tailOffset, take).ConfigureAwait(false));
        }

        return new MessageListPage(items, total);
    }
}
