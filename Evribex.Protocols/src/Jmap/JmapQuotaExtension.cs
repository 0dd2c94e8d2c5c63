/*
 * Answers the JMAP Quota/get, Quota/changes, Quota/query and Quota/queryChanges methods and
 * advertises the quota capability on the signed-in user's own account. Each call builds the quota
 * list twice through BuildAsync: once with no using set, so the state covers every quota, and once
 * with the request's using set, to decide which ids the caller may see. Quotas for the user's own
 * account come from the mail store, and any registered source may add quotas for any account id.
 * The state string packs each quota's figures; Changes decodes an earlier one and diffs it against
 * the current list to answer both change methods.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Jmap;

/// <summary>
/// JMAP quotas (RFC 9425): the per-account usage / limit report for the account's
/// quota resources.
///
/// The account's own quotas are its mailbox storage in bytes (resourceType
/// "octets", type Email) and the number of stored Sieve scripts (resourceType
/// "count", type SieveScript), each reported only when the request's using set
/// allows it. Further quotas are contributed by the registered
/// <see cref="IJmapQuotaSource"/> services.
///
/// <para>Quotas are read-only: <c>hardLimit</c> is the principal's <c>QuotaBytes</c>
/// (never below zero) for storage and 100 for scripts, <c>warnLimit</c> is 90% of
/// the storage limit, and <c>softLimit</c> is always null.</para>
///
/// /changes and /queryChanges answer from the per-account state: an opaque
/// encoding of every quota's id and (used, hardLimit, warnLimit) triple.
/// </summary>
public sealed class JmapQuotaExtension
    : IJmapExtension
{
    /// <summary>The capability URI of this extension.</summary>
    public const string CapQuota = "urn:ietf:params:jmap:quota";

    /// <summary>Id of the account's mailbox-storage quota (resourceType "octets").</summary>
    public const string MailQuotaId = "mail";

    /// <summary>Id of the account's Sieve-script-count quota (resourceType "count").</summary>
    public const string SieveQuotaId = "sieve";

    /// <summary>
    /// Property names handed to JmapJson.StandardGet for Quota/get; each quota object built here
    /// carries all of them.
    /// </summary>
    private static readonly string[] Props =
    [
        "id", "resourceType", "used", "hardLimit", "scope", "name", "types", "warnLimit", "softLimit",
        "description",
    ];

    private readonly IMailStore
        _store;
    private readonly IReadOnlyList<IJmapQuotaSource> _sources;

    public JmapQuotaExtension(IMailStore store, IEnumerable<IJmapQuotaSource>? sources = null)
    {
        _store = store;
        // A null source collection becomes an empty list, so BuildAsync then yields only the
        // account's own quotas.
        _sources = sources?.ToList() ?? [];
        Capabilities = [CapQuota];
        Methods = new Dictionary<string, string>
            {
                ["Quota/get"] = CapQuota,
                ["Quota/changes"] = CapQuota,
                ["Quota/query"] = CapQuota,
                ["Quota/queryChanges"] = CapQuota,
            };
    }

    public IReadOnlyCollection<string> Capabilities { get; }
    public IReadOnlyDictionary<string, string> Methods { get; }

    public Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct)
    {
        // The account id is the user's Guid in "D" form; BuildAsync compares against the same
        // form, so own quotas appear only under this id.
        var accountId = session.User.Id.ToString("D");
        session.Account(accountId, session.User.Name, isPersonal: true).Capabilities[CapQuota] = new JsonObject();
        session.PrimaryAccounts[CapQuota] = accountId;
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetStatesAsync(
        Principal user, string accountId, CancellationToken ct)
    {
        // Passing a null using set asks for every quota. A null result means neither the store nor
        // any source knows the account, and no Quota state is reported.
        var quotas = await BuildAsync(user, accountId, null, ct).ConfigureAwait(false);
        return quotas is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string> { ["Quota"] = StateOf(quotas) };
    }

    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(string method, JsonObject args,
        JmapCallContext ctx)
    {
        // A request without accountId is rejected the same way as an unknown account.
        var accountId = JmapJson.Str(args, "accountId")
            ?? throw new JmapMethodException("accountNotFound");
        // A null list here means no own quotas and no source contributions for this account id.
        var all = await BuildAsync(ctx.User, accountId, null, ctx.Ct).ConfigureAwait(false)
            ?? throw new JmapMethodException("accountNotFound");
        // Only quotas of the capabilities this request declared are returned;
        // the state is computed over all of them.
        var visible = (await BuildAsync(ctx.User, accountId, ctx.Using, ctx.Ct).ConfigureAwait(false) ?? [])
            .Select(q => JmapJson.Str(q, "id")).ToHashSet();
        // Visibility is decided by id only, and the quota objects themselves are taken from the
        // unrestricted build.
        var quotas = all.Where(q => visible.Contains(JmapJson.Str(q, "id"))).ToList();
        var state = StateOf(all);
        // Ids must be unique across own and contributed quotas; a repeated id makes ToDictionary
        // throw.
        var byId = quotas.ToDictionary(q => JmapJson.Str(q, "id")!, StringComparer.Ordinal);
        switch (method)
        {
            case "Quota/get":
                return [new JmapResponse("Quota/get", JmapJson.StandardGet(accountId, state, byId, args, Props))];
            case "Quota/changes":
            {
                var since = JmapJson.Str(args, "sinceState")
                    ?? throw new JmapMethodException("invalidArguments", "sinceState is required.");
                var diff = Changes(since, all)
                    ?? throw new JmapMethodException("cannotCalculateChanges");
                // Created and updated ids are cut down to the visible ones, while destroyed ids
                // pass through unfiltered because they no longer exist in either build.
                var obj = JmapJson.StandardChanges(accountId, since, state,
                    diff.Created.Where(visible.Contains).ToList(),
                    diff.Updated.Where(visible.Contains).ToList(),
                    diff.Destroyed, args);
                // Example: a state holding "mail=500/1000/900" against a current mail quota of
                // 600/1000/900 gives updated [mail] and updatedProperties ["used"]. If hardLimit
                // had moved to 2000, this is null. The flag is worked out over all quotas, not
                // just the visible ones.
                obj["updatedProperties"] = diff.AllUpdatedUnwatched && diff.Updated.Count > 0
                    ? new JsonArray("used") : null;
                return [new JmapResponse("Quota/changes", obj)];
            }
            case "Quota/query":
            {
                // Query runs over the visible quotas only, filtered and then sorted with Compare.
                var ids = quotas;
                return [new JmapResponse("Quota/query", JmapJson.StandardQuery(accountId, state,
                    Filter(ids, args), args, Compare))];
            }
            case "Quota/queryChanges":
            {
                // The current result ids are obtained by running the same query and reading its
                // "ids" array.
                var ids = JmapJson.IdList(
                    JmapJson.StandardQuery(accountId, state, Filter(quotas, args), args, Compare)["ids"]);
                return [new JmapResponse("Quota/queryChanges", JmapJson.StandardQueryChanges(
                    accountId, state, ids, args,
                    since =>
                    {
                        // Created and updated ids are merged into one changed list; destroyed ids
                        // stay separate. A null diff is passed back unchanged for
                        // StandardQueryChanges to handle.
                        var diff = Changes(since, all);
                        return diff is null ? null : (diff.Value.Created.Concat(diff.Value.Updated).ToArray(),
                            diff.Value.Destroyed);
                    }))];
            }
            default:
                throw new JmapMethodException("unknownMethod");
        }
    }

    /// <summary>
    /// All keys inside one filter condition must match. Keys are checked in order and the check
    /// stops at the first miss, so an unknown key placed after a failing key is never reached. A
    /// value that is not a string is compared as null.
    /// </summary>
    private static List<JsonObject> Filter(List<JsonObject> quotas, JsonObject args) =>
        quotas.Where(q => JmapJson.MatchFilter(args["filter"], cond =>
        {
            foreach (var (key, value) in cond)
            {
                var str = (value as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
                var ok = key switch
                {
                    "name" => JmapJson.ContainsText(JmapJson.Str(q, "name"), str),
                    "scope" => JmapJson.Str(q, "scope") == str,
                    "resourceType" => JmapJson.Str(q, "resourceType") == str,
                    "type" => ((q["types"] as JsonArray) ?? []).Any(t => t?.GetValue<string>() == str),
                    _ => throw new JmapMethodException("unsupportedFilter", $"Unknown filter '{key}'."),
                };
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        })).ToList();

    /// <summary>
    /// Only "name" and "used" can be sorted on; a missing used value sorts as 0.
    /// </summary>
    private static int Compare(string prop, JsonObject a, JsonObject b) => prop switch
    {
        "name" => JmapJson.CompareText(JmapJson.Str(a, "name"), JmapJson.Str(b, "name")),
        "used" => (JmapJson.Long(a, "used") ?? 0).CompareTo(JmapJson.Long(b, "used") ?? 0),
        _ => throw new JmapMethodException("unsupportedSort", $"Cannot sort by '{prop}'."),
    };

    /// <summary>
    /// When the account id matches the user, the result is a list, even an empty one, and sources
    /// append to it. For any other id the result stays null unless some source contributes.
    /// </summary>
    private async Task<List<JsonObject>?> BuildAsync(Principal user, string accountId,
        IReadOnlySet<string>? usingSet, CancellationToken ct)
    {
        List<JsonObject>? quotas = accountId == user.Id.ToString("D")
            ? await BuildOwnAsync(user, usingSet, ct).ConfigureAwait(false)
            : null;
        foreach (var source in _sources)
        {
            var contributed = await source.GetQuotasAsync(user, accountId, usingSet, ct).ConfigureAwait(false);
            if (contributed is not null)
            {
                (quotas ??= []).AddRange(contributed);
            }
        }
        return quotas;
    }

    private async Task<List<JsonObject>> BuildOwnAsync(Principal user, IReadOnlySet<string>? usingSet,
        CancellationToken ct)
    {
        // Reads the principal again so usage and limit are current, falling back to the passed-in
        // user when the store returns null.
        var fresh = await _store.GetPrincipalByIdAsync(user.Id, ct).ConfigureAwait(false) ?? user;
        var used = fresh.UsedBytes;
        // A zero or negative UsedBytes is replaced by the sum of the mailboxes' TotalBytes.
        if (used <= 0)
        {
            var mailboxes = await _store.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false);
            used = mailboxes.Sum(b => b.TotalBytes);
        }
        var quotas = new List<JsonObject>();
        // Report only quotas of the capabilities this request declared; a using
        // set of nothing but core and quota still gets the storage quota.
        var mailCapabilityOnly = usingSet?.All(u =>
            u == "urn:ietf:params:jmap:core" || u == CapQuota) == true;
        if (usingSet is null || usingSet.Contains("urn:ietf:params:jmap:mail") || mailCapabilityOnly)
        {
            // A negative QuotaBytes is reported as 0. warnLimit uses integer division, so 1000
            // gives 900 and 15 gives 13.
            var hard = Math.Max(0, fresh.QuotaBytes);
            quotas.Add(new JsonObject
            {
                ["id"] = MailQuotaId,
                ["resourceType"] = "octets",
                ["used"] = Math.Max(0, used),
                ["hardLimit"] = hard,
                ["warnLimit"] = hard * 9 / 10,
                ["softLimit"] = null,
                ["scope"] = "account",
                ["name"] = $"{fresh.Name} mailbox storage",
                ["description"] = "Storage used by all messages of the mailbox.",
                ["types"] = new JsonArray("Email"),
            });
        }
        // Unlike the storage quota, the script quota has no core-and-quota-only fallback.
        if (usingSet is null || usingSet.Contains("urn:ietf:params:jmap:sieve"))
        {
            var scripts = await _store.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false);
            // The script limit is a fixed 100 and there is no warn level.
            const int hardLimit = 100;
            quotas.Add(new JsonObject
            {
                ["id"] = SieveQuotaId,
                ["resourceType"] = "count",
                ["used"] = scripts.Count,
                ["hardLimit"] = hardLimit,
                ["warnLimit"] = null,
                ["softLimit"] = null,
                ["scope"] = "account",
                ["name"] = $"{fresh.Name} Sieve scripts",
                ["description"] = "Number of stored Sieve filter scripts.",
                ["types"] = new JsonArray("SieveScript"),
            });
        }
        return quotas;
    }

    // The state: base64url of every quota's id with its used/hardLimit/warnLimit figures.
    private static string StateOf(List<JsonObject> quotas)
    {
        // Example: "mail=500/1000/900;sieve=3/100/". A null warnLimit becomes an empty field, and
        // entries follow list order: own quotas first, then sources in registration order.
        var canon = string.Join(";",
            quotas.Select(q => $"{JmapJson.Str(q, "id")}={JmapJson.Long(q, "used")}/{JmapJson.Long(q, "hardLimit")}/{JmapJson.Long(q, "warnLimit")}"));
        // The leading 'q' is what Changes checks before decoding.
        return "q" + JmapJson.B64Url(Encoding.UTF8.GetBytes(canon));
    }

    // Decodes an earlier state and compares each quota's (used, hardLimit, warnLimit)
    // triple against the current one; null when the state cannot be read.
    private static (List<string> Created, List<string> Updated, List<string> Destroyed, bool AllUpdatedUnwatched)? Changes(
        string since, List<JsonObject> quotas)
    {
        byte[] old;
        // Rejects a state lacking the 'q' prefix or whose remainder does not decode as base64url.
        if (!since.StartsWith('q') || (old = JmapJson.FromB64Url(since[1..])!) is null)
        {
            return null;
        }
        var prev = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Empty segments are dropped, so an encoded empty list decodes to no previous quotas.
        foreach (var pair in Encoding.UTF8.GetString(old).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // A single segment without '=' makes the whole state unreadable.
            var eq = pair.IndexOf('=');
            if (eq < 0)
            {
                return null;
            }
            // The id is the text before the first '='; a repeated id keeps its last figures.
            prev[pair[..eq]] = pair[(eq + 1)..].Split('/');
        }
        var created = new List<string>();
        var updated = new List<string>();
        bool watched = true;
        foreach (var q in quotas)
        {
            var id = JmapJson.Str(q, "id")!;
            // Builds strings in the same form StateOf writes them, with a null figure becoming an
            // empty string, so unchanged quotas compare equal.
            var now = new[]
            {
                Convert.ToString(JmapJson.Long(q, "used"), CultureInfo.InvariantCulture) ?? "",
                Convert.ToString(JmapJson.Long(q, "hardLimit"), CultureInfo.InvariantCulture) ?? "",
                Convert.ToString(JmapJson.Long(q, "warnLimit"), CultureInfo.InvariantCulture) ?? "",
            };
            if (!prev.TryGetValue(id, out var before))
            {
                created.Add(id);
            }
            else if (!before.SequenceEqual(now))
            {
                updated.Add(id);
                // A previous entry without exactly three fields is counted as a limit change as
                // well.
                if (before.Length != 3 || before[1] != now[1] || before[2] != now[2])
                {
                    watched = false;   // a limit changed, not only the usage
                }
            }
        }
        // Ids present in the old state but absent from the current list count as destroyed.
        var destroyed = prev.Keys.Where(k => quotas.All(q => JmapJson.Str(q, "id") != k)).ToList();
        return (created, updated, destroyed, watched);
    }
}
