/*
 * Implements the JMAP Node/changes, Node/query and Node/queryChanges methods over a per-account
 * tree of file nodes, plus helpers that Node/set code uses to read options, map storage errors,
 * resolve parents and validate properties. Each method first resolves the account with
 * RequireAccountAsync and then loads its tree with LoadTreeAsync. Query and queryChanges both go
 * through Filter, which returns the matching ids together with a comparator that StandardQuery
 * sorts with. Node/queryChanges reruns the whole query and takes created and destroyed ids from
 * ChangesSinceAsync, keyed by the client's sinceQueryState. Glob turns shell-style patterns into
 * cached case-insensitive regexes for the name and media type filters.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

/// <summary>
/// Exposes the file service's nodes through JMAP.
/// </summary>
public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    /// <summary>
    /// Reports the node ids created, updated and destroyed since sinceState, as computed by
    /// ChangesSinceAsync on the loaded tree.
    /// </summary>
    private async Task<JsonObject> ChangesAsync(JsonObject args, JmapCallContext ctx)
    {
        var acct = await RequireAccountAsync(ctx, args, "accountId")
            .ConfigureAwait(false);
        var since = JmapJson.Str(args, "sinceState")
            ?? throw new JmapMethodException("invalidArguments", "sinceState is required.");
        long? max = JmapJson.Long(args, "maxChanges");
        // A missing maxChanges is allowed, because the pattern is false for null; 0 or a negative
        // value is rejected.
        if (max is <= 0)
        {
            throw new JmapMethodException(
                "invalidArguments", "maxChanges must be positive.");
        }

        var tree = await LoadTreeAsync(acct, ctx.Ct).ConfigureAwait(false);
        // The limit is capped at 5000, so 10000 becomes 5000 and a missing value also becomes
        // 5000; the cast to int is safe after Math.Min. A null result means the old state can't be
        // served and becomes cannotCalculateChanges.
        var change = await ChangesSinceAsync(
            tree, since, (int)Math.Min(max ?? 5000, 5000), ctx.Ct)
            .ConfigureAwait(false)
            ?? throw new JmapMethodException("cannotCalculateChanges");
        return new JsonObject
        {
            ["accountId"] = acct.Id,
            ["oldState"] = since,
            ["newState"] = StateOf(change.HasMore ? change.NewSeq : acct.Space.StateSeq, acct),
            ["hasMoreChanges"] = change.HasMore,
            ["created"] = JmapJson.ToArray(change.Created),
            ["updated"] = JmapJson.ToArray(change.Updated),
            ["destroyed"] = JmapJson.ToArray(change.Destroyed),
        };
    }

    /// <summary>
    /// Matches type/subtype with each part 1–127 token characters, followed by any number of
    /// ;name=value parameters whose value is a token or a double-quoted string.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9!#$&^_.+-]{1,127}/[A-Za-z0-9!#$&^_.+-]{1,127}(\\s*;\\s*[A-Za-z0-9!#$&^_.+-]+=(\"[^\"]*\"|[A-Za-z0-9!#$&^_.+-]+))*$", RegexOptions.CultureInvariant)]
    private static partial Regex MediaTypeRegex();

    /// <summary>
    /// A glob: <c>*</c>, <c>?</c> and character sets, case-insensitive. Used
    /// by the <c>nameMatch</c> and <c>mediaTypeMatch</c> filters.
    /// </summary>
    public static Regex Glob(string pattern)
    {
        if (GlobCache.TryGetValue(pattern, out var hit)) return hit;
        var re = BuildGlob(pattern);
        // Once the cache holds more than 1024 entries it is emptied before the new entry is added,
        // which keeps its size bounded.
        if (GlobCache.Count > 1024) GlobCache.Clear();
        GlobCache[pattern] = re;
        return re;
    }

    private static Regex BuildGlob(string pattern)
    {
        // The pattern is anchored at both ends, so it must match the whole name. For example,
        // "*.[ch]" becomes ^.*\.[ch]$.
        var sb = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // '*' matches any run of characters, including an empty one, and '?' matches exactly
            // one; Singleline lets '.' match newlines too.
            if (c == '*') sb.Append(".*");
            else if (c == '?') sb.Append('.');
            else if (c == '[')
            {
                // Looks for the closing bracket of a character set; if there is none, the '['
                // falls through and is escaped as a literal below.
                int end = pattern.IndexOf(']', i + 1);
                if (end > 0)
                {
                    string set = pattern[(i + 1)..end];
                    // A leading '!' or '^' negates the set, so "[!a-c]" becomes [^a-c]. Ranges
                    // such as a-c stay ranges.
                    bool neg = set.StartsWith('!') || set.StartsWith('^');
                    if (neg) set = set[1..];
                    sb.Append('[').Append(neg ? "^" : string.Empty)
                        .Append(Regex.Escape(set).Replace("\\-", "-").Replace("]", "\\]"))
                        .Append(']');
                    // Jumps past the closing bracket; the loop's i++ then moves on to the next
                    // pattern character.
                    i = end;
                    continue;
                }
                sb.Append(Regex.Escape(c.ToString()));
            }
            else sb.Append(Regex.Escape(c.ToString()));
        }
        // NonBacktracking keeps matching time linear in the input, and the 200 ms timeout bounds
        // each match.
        return new Regex(
            sb.Append('$').ToString(),
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant
                | RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(200));
    }

    /// <summary>
    /// Whether a node matches one <c>FilterCondition</c>.
    /// </summary>
    private bool Matches(Tree t, FileNode n, JsonObject cond)
    {
        // Every key in the condition must hold. The first failing key returns false, so an unknown
        // key only throws unsupportedFilter if every key before it matched.
        foreach (var (key, value) in cond)
        {
            // The value is read as a string, a bool and a number up front, and each case below
            // uses whichever form it needs.
            string? sv = value is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
            bool? bv = value is JsonValue jv2 && jv2.TryGetValue<bool>(out var b) ? b : null;
            long? lv = JmapJson.Long(cond, key);
            DateTimeOffset date = default;
            bool parsedDate = sv is not null && JmapJson.TryParseUtc(sv, out date);
            DateTimeOffset propCreated = default, propModified = default, propAccessed = default;
            // Created and accessed dates come from the node's stored properties when they parse.
            // Created falls back to CreatedAtUtc and accessed falls back to the modified date. A
            // stored modified property is used only for folders; files always use ModifiedAtUtc.
            var created = JmapJson.TryParseUtc(t.Prop(n.Id, "created"), out propCreated)
                ? propCreated : n.CreatedAtUtc;
            var modified = n.IsFolder && JmapJson.TryParseUtc(t.Prop(n.Id, "modified"), out propModified)
                ? propModified : n.ModifiedAtUtc;
            var accessed = JmapJson.TryParseUtc(t.Prop(n.Id, "accessed"), out propAccessed)
                ? propAccessed : modified;
            // Before filters are strict (<) and After filters are inclusive (>=). minSize is
            // inclusive and maxSize is exclusive, so maxSize 100 matches 99 but not 100. Folders
            // never match size, mediaType or blobId. isTopLevel and isExecutable default to true
            // when the value is not a bool. role never matches, and hasAnyRole matches only
            // folders, and only when false is requested.
            bool ok = key switch
            {
                "isTopLevel" => t.IsTopLevel(n) == (bv ?? true),
                "parentId" => sv is not null
                    && Guid.TryParseExact(sv, "N", out var pid) && !t.IsTopLevel(n)
                    && n.ParentId == pid,
                "ancestorId" => sv is not null
                    && Guid.TryParseExact(sv, "N", out var anc) && t.IsBelow(n, anc)
                    && t.Visible.Contains(anc),
                "descendantId" => sv is not null
                    && Guid.TryParseExact(sv, "N", out var did)
                    && t.All.TryGetValue(did, out var desc) && t.IsBelow(desc, n.Id),
                "nodeType" => sv == (n.IsFolder ? "Directory" : "File"),
                "role" => false,
                "hasAnyRole" => n.IsFolder && bv == false,
                "blobId" => !n.IsFolder && string.Equals(
                    BlobIdOf(n), sv, StringComparison.OrdinalIgnoreCase),
                "isExecutable" => !n.IsFolder && (t.Prop(n.Id, "executable") == "true")
                    == (bv ?? true),
                "createdBefore" => parsedDate && created < date,
                "createdAfter" => parsedDate && created >= date,
                "modifiedBefore" => parsedDate && modified < date,
                "modifiedAfter" => parsedDate && modified >= date,
                "accessedBefore" => parsedDate && accessed < date,
                "accessedAfter" => parsedDate && accessed >= date,
                "minSize" => !n.IsFolder && lv is { } min && n.Size >= min,
                "maxSize" => !n.IsFolder && lv is { } max && n.Size < max,
                "name" => sv is not null && n.Name == sv,
                "nameMatch" => sv is not null && Glob(sv).IsMatch(n.Name),
                "mediaType" => !n.IsFolder && sv is not null && n.ContentType == sv,
                "mediaTypeMatch" => !n.IsFolder && sv is not null
                    && Glob(sv).IsMatch(n.ContentType),
                "body" => !n.IsFolder && JmapJson.ContainsText(n.Name, sv),
                "text" => JmapJson.ContainsText(n.Name, sv)
                    || (!n.IsFolder && JmapJson.ContainsText(n.ContentType, sv)),
                _ => throw new JmapMethodException(
                    "unsupportedFilter", $"Unknown filter '{key}'."),
            };
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// With folders ranked below files, an ascending type sort puts directories first.
    /// </summary>
    private static int NodeTypeRank(FileNode n) => n.IsFolder ? 0 : 2;

    /// <summary>
    /// A missing value sorts before any present value, and two missing values are equal.
    /// </summary>
    private static int CompareNullable<T>(T? a, T? b) where T : struct, IComparable<T>
    {
        if (a is null) return b is null ? 0 : -1;
        if (b is null) return 1;
        return a.Value.CompareTo(b.Value);
    }

    /// <summary>
    /// The candidate set of <c>Node/query</c> and <c>Node/queryChanges</c>,
    /// with the comparator used to sort it.
    /// </summary>
    private (List<JsonObject> Objects, Func<string, JsonObject, JsonObject, int> Cmp) Filter(
        Tree t, JsonObject args, CancellationToken ct)
    {
        // A depth below 1, such as 0, keeps only top-level nodes; a missing depth or a depth of 1
        // or more keeps every visible node.
        long? depth = JmapJson.Long(args, "depth");
        JmapJson.CheckFilter(args["filter"]);
        // Matches serves as the leaf test of the filter tree that JmapJson.MatchFilter evaluates.
        var candidates = t.VisibleNodes
            .Where(n => depth is not < 1 || t.IsTopLevel(n))
            .Where(n => JmapJson.MatchFilter(args["filter"],
                cond => Matches(t, n, cond), ct))
            .ToList();
        // Numbers the visible nodes in pre-order, with each node followed by the nodes from
        // SiblingsOf(its id). With top-level A holding B, and top-level C, the numbers are A=0,
        // B=1, C=2. The treeOrder sort uses these numbers.
        var treeIndex = new Dictionary<Guid, int>();
        int idx = 0;
        void Walk(IEnumerable<FileNode> s)
        {
            foreach (var n in s)
            {
                treeIndex[n.Id] = idx++;
                Walk(t.SiblingsOf(n.Id));
            }
        }
        Walk(t.VisibleNodes.Where(t.IsTopLevel));
        var byId = t.VisibleNodes.ToDictionary(n => n.Id.ToString("N"));
        // Result objects carry only the id; the comparator looks up each node's fields in byId.
        var objects = candidates.Select(n => new JsonObject
        {
            ["id"] = n.Id.ToString("N"),
        }).ToList();
        // Text comparison is case-insensitive for name and ordinal for mediaType. isFolder
        // compares the negated flag, so folders come first in ascending order, and executable puts
        // false before true.
        return (objects, (property, a, b) =>
        {
            // StandardQuery passes one sort property at a time and applies its direction. Every
            // object id names a visible node; the left one stands in for an id not in byId.
            var ny = byId[JmapJson.Str(a, "id") ?? ""];
            int c;
            {
                c = property switch
                {
                    "type" => NodeTypeRank(
                        byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na) ? na : ny)
                        .CompareTo(NodeTypeRank(
                        byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb) ? nb : ny)),
                    "name" => StringComparer.OrdinalIgnoreCase.Compare(
                        byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na2) ? na2.Name : ny.Name,
                        byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb2) ? nb2.Name : ny.Name),
                    "size" => (byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na3) ? na3.Size : ny.Size)
                        .CompareTo(byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb3) ? nb3.Size : ny.Size),
                    "created" => Compare(t, JmapJson.Str(a, "id") ?? "",
                        JmapJson.Str(b, "id") ?? "", n => t.Prop(n.Id, "created")),
                    "modified" => Compare(t, JmapJson.Str(a, "id") ?? "",
                        JmapJson.Str(b, "id") ?? "", n => t.Prop(n.Id, "modified")),
                    "accessed" => Compare(t, JmapJson.Str(a, "id") ?? "",
                        JmapJson.Str(b, "id") ?? "", n => t.Prop(n.Id, "accessed")),
                    "mediaType" => StringComparer.Ordinal.Compare(
                        byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na4) ? na4.ContentType : ny.ContentType,
                        byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb4) ? nb4.ContentType : ny.ContentType),
                    "executable" => (t.Prop(
                        (byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na5) ? na5 : ny).Id,
                        "executable") == "true")
                        .CompareTo(t.Prop(
                        (byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb5) ? nb5 : ny).Id,
                        "executable") == "true"),
                    "isFolder" => (!(byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na6) ? na6 : ny).IsFolder)
                        .CompareTo(!(byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb6) ? nb6 : ny).IsFolder),
                    "treeOrder" => Index(byId.TryGetValue(JmapJson.Str(a, "id") ?? "", out var na7) ? na7 : ny)
                        .CompareTo(Index(byId.TryGetValue(JmapJson.Str(b, "id") ?? "", out var nb7) ? nb7 : ny)),
                    _ => throw new JmapMethodException(
                        "unsupportedSort", $"Unsupported sort property '{property}'."),
                };
            }
            return c;

            // Unlike Matches, date sorts have no fallback: a missing or unparseable stored date
            // compares as null and sorts first.
            int Compare(Tree tr, string ida, string idb, Func<FileNode, string?> f)
                => CompareNullable(DateOf(byId.TryGetValue(ida, out var x) ? x : ny, f),
                    DateOf(byId.TryGetValue(idb, out var y) ? y : ny, f));
            DateTimeOffset? DateOf(FileNode n, Func<FileNode, string?> f)
            {
                DateTimeOffset v = default;
                return JmapJson.TryParseUtc(f(n), out v) ? v : null;
            }
            // Nodes not reached by the walk sort after every numbered node.
            int Index(FileNode n) => treeIndex.TryGetValue(n.Id, out var i) ? i : int.MaxValue;
        });
    }

    /// <summary>
    /// Node/query.
    /// </summary>
    private async Task<JsonObject> QueryAsync(JsonObject args, JmapCallContext ctx)
    {
        var acct = await RequireAccountAsync(ctx, args, "accountId")
            .ConfigureAwait(false);
        var tree = await LoadTreeAsync(acct, ctx.Ct).ConfigureAwait(false);
        var (objects, cmp) = Filter(tree, args, ctx.Ct);
        // The account's current state serves as the queryState, and StandardQuery applies sorting
        // and windowing to the filtered objects.
        return JmapJson.StandardQuery(acct.Id, StateOf(acct), objects, args, cmp);
    }

    /// <summary>
    /// Node/queryChanges. The current result set is rebuilt and compared with
    /// the changes since the given query state.
    /// </summary>
    private async Task<JsonObject> QueryChangesAsync(JsonObject args, JmapCallContext ctx)
    {
        var acct = await RequireAccountAsync(ctx, args, "accountId")
            .ConfigureAwait(false);
        var tree = await LoadTreeAsync(acct, ctx.Ct).ConfigureAwait(false);
        var (objects, cmp) = Filter(tree, args, ctx.Ct);
        // The current id list is the full sorted query result, computed the same way as in
        // Node/query.
        var current = JmapJson.IdList(JmapJson.StandardQuery(
            acct.Id, StateOf(acct), objects, args, cmp)["ids"]);
        // Only the client's sinceQueryState gets an entry, so the lookup returns null for any
        // other state, and also when ChangesSinceAsync could not compute changes.
        var changes = new Dictionary<string, ChangeSet?>();
        if (JmapJson.Str(args, "sinceQueryState") is { } sinceQ)
        {
            changes[sinceQ] = await ChangesSinceAsync(tree, sinceQ,
                5000, ctx.Ct)
                .ConfigureAwait(false);
        }
        return JmapJson.StandardQueryChanges(acct.Id, StateOf(acct), current, args,
            state => changes.TryGetValue(state, out var cv) && cv is not null
                ? (cv.Created, cv.Destroyed)
                : null);
    }

    private static SetOptions ReadOptions(JsonObject args)
    {
        string? onExists = JmapJson.Str(args, "onExists");
        // A JSON null is accepted, while any other value, including a non-string, must be
        // "replace" or "rename".
        if (args["onExists"] is not null
            && onExists != "replace" && onExists != "rename")
        {
            throw new JmapMethodException(
                "invalidArguments", "onExists must be null, \"replace\" or \"rename\".");
        }
        // Children are not removed on destroy unless onDestroyRemoveChildren is true.
        return new SetOptions(
            JmapJson.Bool(args, "onDestroyRemoveChildren") ?? false, onExists);
    }

    /// <summary>
    /// A name clash (AlreadyExists) is reported as invalidProperties on name, while Conflict maps
    /// to alreadyExists. Any code not listed becomes forbidden.
    /// </summary>
    private static JsonObject ErrorOf(FileStorageException ex) => ex.Code switch
    {
        FileErrorCode.NotFound => JmapJson.SetError("notFound", ex.Message),
        FileErrorCode.QuotaExceeded => JmapJson.SetError("overQuota", ex.Message),
        FileErrorCode.TooLarge => JmapJson.SetError("tooLarge", ex.Message),
        FileErrorCode.AlreadyExists => JmapJson.SetError(
            "invalidProperties", ex.Message, ["name"]),
        FileErrorCode.InvalidName or FileErrorCode.BadRequest => JmapJson.SetError("invalidProperties", ex.Message),
        FileErrorCode.Conflict => JmapJson.SetError("alreadyExists", ex.Message),
        _ => JmapJson.SetError("forbidden", ex.Message),
    };

    private FileRequestContext Fctx(JmapCallContext ctx)
        => new(ctx.User, "JMAP", null, null);

    /// <summary>
    /// Only builds the exception; callers throw it.
    /// </summary>
    private static SetErrorException Invalid(string description, params string[] props)
        => new(JmapJson.SetError("invalidProperties", description, JmapJson.ToArray(props)));

    /// <summary>
    /// Returns the key new children are filed under: the space id for top level, or the parent's
    /// id. The parent node itself comes back through the out parameter.
    /// </summary>
    private static Guid ParentKey(Tree t, string? parentId, JmapCallContext ctx, out FileNode? parent)
    {
        parent = null;
        if (parentId is null)
        {
            if (!t.Acct.MayCreateTopLevel)
            {
                throw new SetErrorException(JmapJson.SetError(
                    "forbidden", "Top-level nodes cannot be created in this account."));
            }
            return t.SpaceId;
        }
        // A creation reference such as "#new1" is resolved through the call context first;
        // otherwise the raw value is used.
        string resolved = ctx.ResolveId(parentId) ?? parentId;
        // Ids must be 32-digit "N" GUIDs. A node that exists but is not visible is reported
        // exactly like a missing one.
        if (!Guid.TryParseExact(resolved, "N", out var id) || !t.Visible.Contains(id))
        {
            throw Invalid("parentId does not exist.", "parentId");
        }
        parent = t.All[id];
        if (!parent.IsFolder)
        {
            throw Invalid("The parent must be a Directory.", "parentId");
        }
        return id;
    }

    /// <summary>
    /// A missing, null or non-string parentId all yield null, which ParentKey treats as top level.
    /// </summary>
    private static string? ReadParentId(JsonObject o)
        => o.TryGetPropertyValue("parentId", out var node)
            && node is JsonValue v && v.TryGetValue<string>(out var s)
            ? s : null;

    /// <summary>
    /// Every node below <paramref name="n"/>, each followed by its own
    /// descendants.
    /// </summary>
    private static IEnumerable<FileNode> Descendants(Tree t, FileNode n)
    {
        // Each level's nodes are copied into a list before yielding, and every node is followed by
        // its whole subtree, which gives pre-order.
        foreach (var c in t.SiblingsOf(n.Id).ToList())
        {
            yield return c;
            foreach (var d in Descendants(t, c)) yield return d;
        }
    }

    /// <summary>
    /// The space root maps to "/"; any other key must be present in All.
    /// </summary>
    private static string FolderPath(Tree t, Guid parentKey) =>
        parentKey == t.SpaceId ? "/" : t.PathOf(t.All[parentKey]);

    /// <summary>
    /// Rejects properties that are server-set, unknown or not defined for the
    /// node's type.
    /// </summary>
    private static void CheckTypedProps(JsonObject o, bool isFolder)
    {
        foreach (var (key, value) in o)
        {
            // A null value skips every check, so null is accepted for any key.
            if (value is null) continue;
            // Folders may still send size even though it is otherwise file-only.
            if (isFolder && FileOnly.Contains(key) && key != "size")
            {
                throw JmapFileNodeExtension.Invalid($"'{key}' is not defined for a Directory.", key);
            }
            if (!isFolder && DirectoryOnly.Contains(key))
            {
                throw JmapFileNodeExtension.Invalid($"'{key}' is not defined for a File.", key);
            }
            // The type checks run first, so a file-only key sent on a folder is reported as not
            // defined rather than as unknown.
            if (key is "myRights" or "changed")
            {
                throw JmapFileNodeExtension.Invalid($"'{key}' is server-set.", key);
            }
            if (key == "role")
            {
                throw new SetErrorException(JmapJson.SetError(
                    "forbidden", "Directory roles are not supported.", ["role"]));
            }
            // Any key that passed the checks above must still be on this list, or it is rejected
            // as unknown.
            if (key is not ("@type" or "id" or "parentId" or "modified" or "accessed"
                or "name" or "size" or "created" or "isSubscribed" or "shareWith"
                or "mediaType" or "blobId" or "executable"))
            {
                throw JmapFileNodeExtension.Invalid($"Unknown property '{key}'.", key);
            }
        }
    }

    private static string? DateProp(JsonObject o, string key)
    {
        // An absent or null date yields null. Any other value must be a string that parses as a
        // UTC date, and it is returned in the form JmapJson.Utc produces.
        if (!o.TryGetPropertyValue(key, out var node) || node is null) return null;
        string? s = node is JsonValue jv && jv.TryGetValue<string>(out var v) ? v : null;
        DateTimeOffset d = default;
        if (!JmapJson.TryParseUtc(s, out d))
        {
            throw JmapFileNodeExtension.Invalid($"{key} must be a UTCDate.", key);
        }
        return JmapJson.Utc(d);
    }
}
