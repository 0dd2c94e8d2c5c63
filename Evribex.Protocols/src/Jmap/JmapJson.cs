/*
 * Shared JSON helpers for a JMAP server. Typed readers pull strings, booleans and integers out of
 * JsonObject arguments, and the Standard* builders turn store data plus request arguments into
 * Foo/get, Foo/changes, Foo/query and Foo/queryChanges responses, reporting failures by throwing
 * JmapMethodException with a JMAP error type. Filter trees are first checked for size and depth by
 * CheckFilter, with the result cached per node instance, then evaluated recursively with a
 * caller-supplied leaf predicate. ApplyPatch and Diff compute object updates without modifying
 * their inputs. The file also holds base64url, SHA-256 and UTC date helpers, and a small mailbox
 * snapshot type with read-only properties.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Protocols.Jmap;
public static class JmapJson
{
    /// <summary>
    /// Upper bound on ids in one get request; StandardGet throws requestTooLarge above it.
    /// </summary>
    public const int MaxObjectsInGet = 500;
    public const int MaxObjectsInSet = 500;

    /// <summary>
    /// Limits enforced by CountFilterNodes: every node, operator or leaf, counts toward
    /// MaxFilterNodes, and depth counts operator nesting from 0 at the root.
    /// </summary>
    public const int MaxFilterNodes = 256;
    public const int MaxFilterDepth = 16;

    /// <summary>
    /// A missing key, JSON null or non-string value all give null.
    /// </summary>
    public static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static bool? Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    /// <summary>
    /// Tries long, then int, then an integral double: 7 gives 7, 7.0 gives 7, and 7.5 or "7" gives
    /// null.
    /// </summary>
    public static long? Long(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v)
            return null;
        if (v.TryGetValue<long>(out var l))
            return l;
        if (v.TryGetValue<int>(out var i))
            return i;
        // JsonValue.TryGetValue performs no numeric conversion; a JSON number lands
        // as whatever the producer wrote (1.0 reads as double 1.0). Convert such
        // values, rejecting non-integral ones (dates, counts, UIDs must be integral).
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d))
            return (long)d;
        return null;
    }

    /// <summary>
    /// Non-string entries are dropped, so ["a", 3, null] yields ["a"]; anything other than an
    /// array, including a missing node, yields null, which StandardGet reads as "all ids".
    /// </summary>
    public static List<string>? IdList(JsonNode? node) => node is JsonArray a
        ? [.. a.Select(static x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).Where(static s => s != null).Select(static s => s!)]
        : null;

    public static JsonArray ToArray(IEnumerable<string> ids) => new([.. ids.Select(static i => (JsonNode?)JsonValue.Create(i))]);

    /// <summary>
    /// Standard base64 translated to the RFC 4648 base64url alphabet with padding stripped;
    /// FromB64Url reverses it.
    /// </summary>
    public static string B64Url(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[]? FromB64Url(string s)
    {
        try
        {
            // Restores the padding B64Url strips: length 2 mod 4 needs "==" and 3 mod 4 needs "=";
            // length 1 mod 4 is never valid base64, gets no padding, and the decode throws, giving
            // null.
            var p = s.Replace('-', '+').Replace('_', '/') switch
            {
                var t when t.Length % 4 == 2 => "==",
                var t when t.Length % 4 == 3 => "=",
                _ => "",
            };
            return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + p);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, 64 characters.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Whole-second UTC with a literal Z; fractional seconds are dropped, so 12:00:00.9 formats as
    /// 12:00:00Z.
    /// </summary>
    public static string Utc(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Text with no offset is taken as UTC and the result is shifted to UTC; a null or unparsable
    /// string returns false.
    /// </summary>
    public static bool TryParseUtc(string? s, out DateTimeOffset value) =>
        DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out value);

    /// <summary>Validates accountId per RFC 8620 §3.6.2: present, a string, and a known account.</summary>
    public static string RequireAccount(JsonObject args, Func<string, bool> exists)
    {
        var accountId = Str(args, "accountId");
        // A missing or non-string accountId gets the same accountNotFound error as an unknown one.
        if (accountId == null || !exists(accountId))
            throw new JmapMethodException("accountNotFound");
        return accountId;
    }

    /// <summary>
    /// With null properties the input object itself is returned, not a copy. Otherwise the result
    /// always carries id plus each requested property, set to null when absent: properties
    /// ["name","x"] on {id:1,name:"a"} give {id:1,name:"a",x:null}.
    /// </summary>
    public static JsonObject Project(JsonObject full, IReadOnlyCollection<string>? properties)
    {
        if (properties == null)
            return full;
        var o = new JsonObject { ["id"] = full["id"]?.DeepClone() };
        foreach (var p in properties)
        {
            if (p != "id")
                o[p] = full.TryGetPropertyValue(p, out var v) ? v?.DeepClone() : null;
        }
        return o;
    }

    /// <summary>
    /// Builds a Foo/get response (RFC 8620 §5.1). <paramref name="all"/> maps
    /// every id the store currently holds to its full representation;
    /// <paramref name="fallback"/> may synthesise a representation for an id
    /// outside <paramref name="all"/>.
    /// </summary>
    public static JsonObject StandardGet(string accountId, string state, IReadOnlyDictionary<string, JsonObject> all, JsonObject args, IReadOnlyCollection<string>? knownProperties = null, Func<string, JsonObject?>? fallback = null)
    {
        // IdList can't tell a missing ids from a non-array, so the next check rejects a present
        // non-array value; a missing or JSON-null ids returns every object.
        var ids = IdList(args["ids"]);
        if (args["ids"] is { } idNode && idNode is not JsonArray) // explicitly null = all; anything else must be an array
            throw new JmapMethodException("invalidArguments", "ids must be an array or null.");
        if (ids != null && ids.Count > MaxObjectsInGet)
            throw new JmapMethodException("requestTooLarge");

        var props = IdList(args["properties"]);
        // Property names are checked only when the caller supplies knownProperties, and the first
        // unknown one is reported.
        if (props != null && knownProperties != null && props.FirstOrDefault(p => !knownProperties.Contains(p)) is { } bad)
            throw new JmapMethodException("invalidArguments", $"Unknown property '{bad}'.");

        var list = new JsonArray();
        var notFound = new JsonArray();

        if (ids == null)
        {
            // Each stored object is cloned before projection because a JsonNode can have only one
            // parent; the response list never shares nodes with the store's objects.
            foreach (var o in all.Values)
                list.Add(Project(o.DeepClone().AsObject(), props));
        }
        else
        {
            // Duplicates collapse under ordinal comparison, so ids ["a","a","b"] produce at most
            // two entries; an id found neither in all nor by fallback goes to notFound.
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
            {
                var o = all.TryGetValue(id, out var found) ? found : fallback?.Invoke(id);
                if (o == null)
                    notFound.Add(id);
                else
                    list.Add(Project(o.DeepClone().AsObject(), props));
            }
        }

        return new JsonObject { ["accountId"] = accountId, ["state"] = state, ["list"] = list, ["notFound"] = notFound };
    }

    public static JsonObject StandardChanges(string accountId, string oldState, string newState, IReadOnlyCollection<string> created, IReadOnlyCollection<string> updated, IReadOnlyCollection<string> destroyed, JsonObject args)
    {
        // Zero or negative maxChanges is rejected; when given, the combined count must fit, so 3
        // created, 2 updated and 1 destroyed with maxChanges 5 throws cannotCalculateChanges.
        // hasMoreChanges is false because every change is returned at once.
        var max = Long(args, "maxChanges");
        if (max is <= 0)
            throw new JmapMethodException("invalidArguments", "maxChanges must be positive.");
        if (max is { } m && created.Count + updated.Count + destroyed.Count > m)
            throw new JmapMethodException("cannotCalculateChanges", "More changes than maxChanges; please resync.");

        return new JsonObject
        {
            ["accountId"] = accountId,
            ["oldState"] = oldState,
            ["newState"] = newState,
            ["hasMoreChanges"] = false,
            ["created"] = ToArray(created),
            ["updated"] = ToArray(updated),
            ["destroyed"] = ToArray(destroyed),
        };
    }

    /// <summary>Applies an RFC 8620 §5.3 patch object to a clone. Null values delete; paths are JSON Pointers.</summary>
    public static JsonObject? ApplyPatch(JsonObject target, JsonObject patch, out string? error)
    {
        error = null;
        // Works on a deep clone, so target stays unchanged even when a later path fails and null
        // is returned with error set.
        var result = target.DeepClone().AsObject();
        foreach (var (path, value) in patch)
        {
            // Splits the JSON Pointer and unescapes each segment, ~1 before ~0, so "/a~1b/c"
            // becomes ["a/b","c"] and "~01" becomes "~1" rather than "/".
            var parts = path.TrimStart('/').Split('/').Select(p => p.Replace("~1", "/").Replace("~0", "~")).ToArray();
            var node = result;
            // Every segment but the last must name an existing object; the leaf itself may be new.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (node[parts[i]] is not JsonObject next)
                {
                    error = $"Patch path '{path}' does not exist.";
                    return null;
                }
                node = next;
            }
            var leaf = parts[^1];
            // A null patch value removes the leaf; other values are cloned because the patch still
            // owns its nodes.
            if (value == null)
                node.Remove(leaf);
            else
                node[leaf] = value.DeepClone();
        }
        return result;
    }

    /// <summary>
    /// JMAP §5.3 result delta for a changed object: one entry per property whose
    /// value differs between the representations, with <c>null</c> for a removed
    /// property. <paramref name="ignore"/> names properties that are never reported.
    /// </summary>
    public static JsonObject Diff(JsonObject from, JsonObject to, IReadOnlySet<string>? ignore = null)
    {
        // From {a:1,b:2,d:5} to {a:1,b:3,c:4} gives {b:3,c:4,d:null}; changed and new values are
        // cloned so the delta doesn't take nodes away from to.
        var delta = new JsonObject();
        foreach (var (k, v) in to)
        {
            if (ignore != null && ignore.Contains(k))
                continue;
            if (!from.TryGetPropertyValue(k, out var old) || !JsonNode.DeepEquals(old, v))
                delta[k] = v?.DeepClone();
        }
        // Properties present only in from are reported as null, meaning removed; ignored names are
        // skipped in both passes.
        foreach (var (k, _) in from)
        { if ((ignore == null || !ignore.Contains(k)) && !to.ContainsKey(k)) delta[k] = null; }
        return delta;
    }

    /// <summary>
    /// Remembers filter instances that already passed CheckFilter, keyed by reference; entries
    /// vanish when the node is collected, so repeated MatchFilter calls on one filter, such as once
    /// per candidate object, count it only once.
    /// </summary>
    static readonly ConditionalWeakTable<JsonNode, object> CheckedFilters = new();

    /// <summary>
    /// Passed by ref so one counter accumulates across every recursive branch instead of each call
    /// working on a copy.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    struct FilterTally { public int nodes; }

    /// <summary>Counts filter conditions; throws if nested too deeply or too wide.</summary>
    static void CountFilterNodes(JsonNode? n, int depth, ref FilterTally tally)
    {
        // The root counts as node 1, so one operator with 255 leaf conditions is the largest
        // allowed tree, at 256 nodes.
        if (++tally.nodes > MaxFilterNodes)
            throw new JmapMethodException("unsupportedFilter", $"A filter may have at most {MaxFilterNodes} conditions.");
        // Each operator level adds one to depth, so any node at depth 17 throws.
        if (depth > MaxFilterDepth)
            throw new JmapMethodException("unsupportedFilter", $"Filter operators may be nested at most {MaxFilterDepth} levels.");
        if (n is JsonObject o && Str(o, "operator") != null)
        {
            // Only operator objects recurse; a missing or non-array conditions counts as empty.
            var conds = o["conditions"] as JsonArray ?? [];
            foreach (var c in conds)
                CountFilterNodes(c, depth + 1, ref tally);
        }
    }

    public static void CheckFilter(JsonNode? filter)
    {
        // Already-checked instances return at once; a filter that throws isn't recorded, so it
        // fails again on the next call.
        if (filter == null || CheckedFilters.TryGetValue(filter, out _))
            return;
        var tally = new FilterTally();
        CountFilterNodes(filter, 0, ref tally);
        CheckedFilters.AddOrUpdate(filter, true);
    }

    /// <summary>
    /// Evaluates an RFC 8620 §5.5 filter tree. <paramref name="condition"/> receives leaf
    /// objects; operator objects (AND/OR/NOT) are evaluated here.
    /// </summary>
    public static bool MatchFilter(JsonNode? filter, Func<JsonObject, bool> condition, CancellationToken ct)
    {
        // Cancellation is checked once before evaluation, not during the recursion.
        ct.ThrowIfCancellationRequested();
        return MatchFilter(filter, condition);
    }

    public static bool MatchFilter(JsonNode? filter, Func<JsonObject, bool> condition)
    {
        if (filter == null)
            return true;
        // Validation comes first so an oversized tree is rejected before any condition callback
        // runs.
        CheckFilter(filter);
        return MatchFilterCore(filter, condition);
    }

    static bool MatchFilterCore(JsonNode? filter, Func<JsonObject, bool> condition)
    {
        if (filter == null)
            return true;
        if (filter is not JsonObject f)
            throw new JmapMethodException("invalidArguments", "filter must be an object.");

        if (Str(f, "operator") is { } op)
        {
            // Missing conditions act as an empty list: AND yields true, OR false and NOT true. NOT
            // is true only when none of its conditions match.
            var conds = (f["conditions"] as JsonArray ?? []).ToList();
            return op switch
            {
                "AND" => conds.All(c => MatchFilterCore(c, condition)),
                "OR" => conds.Any(c => MatchFilterCore(c, condition)),
                "NOT" => !conds.Any(c => MatchFilterCore(c, condition)),
                _ => throw new JmapMethodException("unsupportedFilter", $"Unknown operator '{op}'."),
            };
        }
        // Any object without a string operator is a leaf passed to the caller's predicate.
        return condition(f);
    }

    /// <summary>
    /// Builds a Foo/query response (RFC 8620 §5.5) from <paramref name="matching"/>, already
    /// filtered by the caller. <paramref name="compare"/>(property, left, right) returns
    /// negative/zero/positive; throw for unsupported sort properties first.
    /// </summary>
    public static JsonObject StandardQuery(string accountId, string queryState, IReadOnlyList<JsonObject> matching, JsonObject args, Func<string, JsonObject, JsonObject, int> compare)
    {
        // Copied so sorting never reorders the caller's list; without a non-empty sort the
        // caller's order is kept.
        var items = matching.ToList();
        if (args["sort"] is JsonArray sort && sort.Count > 0)
        {
            // Each sort entry must be an object with a string property, else unsupportedSort. The
            // probe that follows surfaces compare's own errors before List.Sort, which wraps
            // comparer exceptions in InvalidOperationException.
            var comparators = sort.Select(static s =>
            {
                if (s is not JsonObject so || Str(so, "property") is not { } p)
                    throw new JmapMethodException("unsupportedSort");
                // isAscending defaults to true when missing or not a boolean.
                var asc = Bool(so, "isAscending") ?? true;
                return (p, asc);
            }).ToList();
            // Check each sort property is supported before sorting.
            if (items.Count > 0)
                foreach (var (p, _) in comparators)
                    compare(p, items[0], items[0]);
            // Comparators apply in request order; the first non-zero result wins, negated for
            // descending, and ties fall to ordinal id order so equal keys sort the same on every
            // run.
            items.Sort((a, b) =>
            {
                foreach (var (p, asc) in comparators)
                {
                    var c = compare(p, a, b);
                    if (c != 0)
                        return asc ? c : -c;
                }
                return string.CompareOrdinal(Str(a, "id"), Str(b, "id")); // deterministic total order
            });
        }

        // Every item is expected to carry a string id.
        var ids = items.Select(static i => Str(i, "id")!).ToList();
        int total = ids.Count;

        // Without an anchor a negative position counts from the end: total 10 and position -3
        // start at 7, and -20 clamps to 0. With an anchor its index plus anchorOffset is used,
        // floored at 0, so index 2 with offset -5 gives 0.
        long position = Long(args, "position") ?? 0;
        if (Str(args, "anchor") is { } anchor)
        {
            var idx = ids.IndexOf(anchor);
            if (idx < 0)
                throw new JmapMethodException("anchorNotFound");
            position = Math.Max(0, idx + (Long(args, "anchorOffset") ?? 0));
        }
        else if (position < 0)
        {
            position = Math.Max(0, total + position);
        }

        var limit = Long(args, "limit");
        if (limit is < 0)
            throw new JmapMethodException("invalidArguments", "limit must not be negative.");

        // A position past the end gives an empty page and reports position equal to total; a
        // missing limit takes everything, and limits above int.MaxValue are capped before the int
        // cast.
        var page = ids.Skip((int)Math.Min(position, total)).Take((int)Math.Min(limit ?? int.MaxValue, int.MaxValue)).ToList();

        var response = new JsonObject
        {
            ["accountId"] = accountId,
            ["queryState"] = queryState,
            ["canCalculateChanges"] = true,
            ["position"] = (int)Math.Min(position, total),
            ["ids"] = ToArray(page),
        };
        // total is added only when calculateTotal is exactly true.
        if (Bool(args, "calculateTotal") == true)
            response["total"] = total;
        return response;
    }

    /// <summary>
    /// Builds a Foo/queryChanges response via <paramref name="changesSince"/>(sinceState), which
    /// returns (created, destroyed) ids since that state — or null if the server
    /// cannot (e.g. backlog expired), which becomes cannotCalculateChanges.
    /// </summary>
    public static JsonObject StandardQueryChanges(string accountId, string newQueryState, IReadOnlyList<string> currentIds, JsonObject args, Func<string, (IReadOnlyCollection<string> Created, IReadOnlyCollection<string> Destroyed)?> changesSince)
    {
        // When sinceQueryState equals the current state nothing is computed, and removed and added
        // stay empty.
        var since = Str(args, "sinceQueryState") ?? throw new JmapMethodException("invalidArguments", "sinceQueryState is required.");
        var removed = new List<string>();
        var addedAt = new JsonArray();
        if (since != newQueryState)
        {
            // A null from changesSince means the changes since that state can't be computed.
            if (changesSince(since) is not { } c)
                throw new JmapMethodException("cannotCalculateChanges");
            // Created ids are listed in removed too, and those still in currentIds also appear in
            // added: x created at index 4 gives removed [x] and added [{id:x,index:4}]. maxChanges
            // is compared before duplicates are dropped.
            var fromSet = c.Created.ToHashSet(StringComparer.Ordinal);
            removed.AddRange(c.Created);
            removed.AddRange(c.Destroyed);
            if (Long(args, "maxChanges") is { } maxChanges && removed.Count > maxChanges)
                throw new JmapMethodException("tooManyChanges");
            // Indexes are positions in currentIds, the full current result list.
            for (int i = 0; i < currentIds.Count; i++)
            {
                if (fromSet.Contains(currentIds[i]))
                    addedAt.Add(new JsonObject { ["id"] = currentIds[i], ["index"] = i });
            }
        }
        var response = new JsonObject
        {
            ["accountId"] = accountId,
            ["oldQueryState"] = since,
            ["newQueryState"] = newQueryState,
            ["removed"] = ToArray(removed.Distinct(StringComparer.Ordinal)),
            ["added"] = addedAt,
        };
        if (Bool(args, "calculateTotal") == true)
            response["total"] = currentIds.Count;
        return response;
    }

    /// <summary>Ordinal, case-insensitive comparison for query sorting (RFC 8620 §5.5 i;unicode-casemap-ish).</summary>
    public static int CompareText(string? a, string? b) => string.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null needle matches any haystack; a null haystack is searched as empty text.
    /// </summary>
    public static bool ContainsText(string? haystack, string? needle) => needle == null || (haystack ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Optional keys are added only when supplied, so unused ones are absent rather than null.
    /// </summary>
    public static JsonObject SetError(string type, string? description = null, JsonArray? properties = null)
    {
        var e = new JsonObject { ["type"] = type };
        if (description != null)
            e["description"] = description;
        if (properties != null)
            e["properties"] = properties;
        return e;
    }

    /// <summary>Short stable hash of the text: the first 22 base64url characters of its SHA-256.</summary>
    public static string StableHash(string text) => B64Url(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 22);
}

/// <summary>Snapshot of one mailbox's content: modification sequence, message and unseen counts,
/// message ids and their fingerprints.</summary>
internal sealed class MailboxContentSnapshot
{
    /// <summary>
    /// The arrays are kept by reference, not copied, so later changes by the caller show through
    /// Ids and Fingerprints.
    /// </summary>
    public MailboxContentSnapshot(long modSeq, int count, int unseen, System.Guid[] ids, int[] fingerprints)
    {
        ModSeq = modSeq;
        Count = count;
        Unseen = unseen;
        Ids = ids;
        Fingerprints = fingerprints;
    }

    public long ModSeq { get; }
    public int Count { get; }
    public int Unseen { get; }
    public System.Guid[] Ids { get; }
    public int[] Fingerprints { get; }
}
