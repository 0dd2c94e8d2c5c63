/*
 * Serves the JMAP SieveScript methods for the signed-in user's own account, reading and writing
 * scripts through the mail store. Each InvokeAsync call checks the account, loads the user's full
 * script list once, derives a state string from it and then dispatches by method name. Script
 * content travels as blobs whose id is the SHA-256 hex of the UTF-8 source. Uploaded sources must
 * pass size, UTF-8, parse, extension, runtime-probe, optional AI and redirect-target checks before
 * they are stored. Changes are found by decoding two state strings and comparing their per-script
 * entries.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Sieve;

namespace Evribex.Protocols.Jmap;

/// <summary>SieveScript (RFC 9661) for the account owner: the "SieveScript" blob type, scripts in
/// the mail store, full <see cref="SieveEngine"/> validation.</summary>
public sealed partial class JmapSieveExtension : IJmapExtension
{
    /// <summary>
    /// Capability key that every method in Methods maps to, and under which the session advertises
    /// limits and the primary account.
    /// </summary>
    public const string CapSieve = "urn:ietf:params:jmap:sieve";

    /// <summary>
    /// Create fails with overQuota once the working list holds this many scripts, and that list
    /// includes scripts created earlier in the same set call.
    /// </summary>
    public const int MaxNumberScripts = 100;

    /// <summary>
    /// Byte limit passed to blob reads; a larger blob is reported as tooLarge by validate and by
    /// set.
    /// </summary>
    public const int MaxSizeScript = 1_048_576;

    /// <summary>
    /// Limit on the UTF-8 byte count of a name, not its character count; 200 three-byte characters
    /// come to 600 bytes and are refused.
    /// </summary>
    public const int MaxSizeScriptName = 512;

    /// <summary>
    /// Extensions advertised in the session and accepted in require statements; ValidateSource also
    /// accepts currentdate and the AI extension name, which are not in this list.
    /// </summary>
    public static readonly string[] SieveExtensions =
    [
        "fileinto", "copy", "reject", "ereject", "envelope", "vacation", "imap4flags",
        "date", "relational", "comparator-i;ascii-numeric"
    ];

    /// <summary>
    /// Property set handed to the standard get helper.
    /// </summary>
    private static readonly string[] Props = ["id", "name", "blobId", "isActive"];
    private readonly IMailStore _store;
    /// <summary>
    /// Optional; when it is null, or it does not offer the extension, the AI extension name is left
    /// out of sieveExtensions.
    /// </summary>
    private readonly ISieveAiResolver? _sieveAi;

    public JmapSieveExtension(IMailStore store, ISieveAiResolver? sieveAi = null)
    {
        _store = store;
        _sieveAi = sieveAi;
        Capabilities = [CapSieve];
        Methods = new Dictionary<string, string>
        {
            ["SieveScript/get"] = CapSieve, ["SieveScript/set"] = CapSieve,
            ["SieveScript/query"] = CapSieve, ["SieveScript/validate"] = CapSieve,
            ["SieveScript/changes"] = CapSieve, ["SieveScript/queryChanges"] = CapSieve
        };
        BlobTypeNames = ["SieveScript"];
    }

    public IReadOnlyCollection<string> Capabilities { get; }

    public IReadOnlyDictionary<string, string> Methods { get; }

    public IReadOnlyCollection<string> BlobTypeNames { get; }

    /// <summary>
    /// Returns the same fixed object whatever capability is asked for.
    /// </summary>
    public JsonObject SessionCapability(string capability, JmapSessionBuilder session) =>
        new() { ["implementation"] = "evribex Sieve 1.4" };

    public Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct)
    {
        // Account ids use the hyphenated "D" Guid form, while script ids from IdOf use the
        // unhyphenated "N" form.
        var accountId = session.User.Id.ToString("D");
        var capabilities = session.Account(accountId, session.User.Name, isPersonal: true).Capabilities;
        // Both list entries are sent as JSON null, and the redirect limit of 4 is a literal that
        // no code here enforces.
        capabilities[CapSieve] = new JsonObject
        {
            ["maxSizeScriptName"] = MaxSizeScriptName, ["maxSizeScript"] = MaxSizeScript,
            ["maxNumberScripts"] = MaxNumberScripts, ["maxNumberRedirects"] = 4,
            ["sieveExtensions"] = new JsonArray([.. SieveExtensions.Concat(_sieveAi?.ExtensionOffered == true
                ? ["vnd.evribex.ai"]
                : Array.Empty<string>())
                .Select(e => (JsonNode)e)]),
            ["notificationMethods"] = null,
            ["externalLists"] = null
        };
        // Marks the user's own account as primary for Sieve, which is the only account every other
        // method here accepts.
        session.PrimaryAccounts[CapSieve] = accountId;
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetStatesAsync(
        Principal user, string accountId, CancellationToken ct)
    {
        // A foreign account yields an empty map rather than an error, so it simply contributes no
        // SieveScript state.
        if (accountId != user.Id.ToString("D"))
        {
            return new Dictionary<string, string>();
        }
        var scripts = await _store.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false);
        return new Dictionary<string, string> { ["SieveScript"] = StateOf(scripts) };
    }

    public async Task<JmapBlobContent?> OpenBlobAsync(
        Principal user, string accountId, string blobId, CancellationToken ct)
    {
        if (accountId != user.Id.ToString("D"))
        {
            return null;
        }
        // Blob ids are content hashes, so scripts with identical source share one blob id and the
        // first match in list order is served.
        var script = (await _store.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false))
            .FirstOrDefault(x => BlobIdOf(x).Equals(blobId, StringComparison.OrdinalIgnoreCase));
        return script is null
            ? null
            : new JmapBlobContent(Encoding.UTF8.GetBytes(script.SieveSource), "application/sieve");
    }

    public async Task<IReadOnlyList<string>> LookupBlobAsync(
        Principal user, string accountId, string typeName, string blobId, CancellationToken ct)
    {
        // Unlike OpenBlobAsync, this returns every script id whose source hashes to the blob id,
        // so duplicates of the same source all appear.
        if (accountId != user.Id.ToString("D") || typeName != "SieveScript")
        {
            return [];
        }
        return (await _store.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false))
            .Where(x => BlobIdOf(x).Equals(blobId, StringComparison.OrdinalIgnoreCase))
            .Select(IdOf).ToList();
    }

    public static string IdOf(UserSieveScript s) => s.Id.ToString("N");

    /// <summary>
    /// Hex SHA-256 of the UTF-8 source, so the blob id changes exactly when the source text
    /// changes, whatever the name.
    /// </summary>
    public static string BlobIdOf(UserSieveScript s) => JmapJson.Sha256Hex(Encoding.UTF8.GetBytes(s.SieveSource));

    private static JsonObject ToJson(UserSieveScript s) => new()
    {
        ["id"] = IdOf(s), ["name"] = s.Name, ["blobId"] = BlobIdOf(s), ["isActive"] = s.IsActive
    };

    public static string StateOf(IReadOnlyList<UserSieveScript> scripts)
    {
        // Sorting by Id keeps the string independent of the store's order. Each entry is
        // "id:ticks:active:hash8", for example "<id N>:638...:1:ab12cd34", with the hash covering
        // name and source; any rename, edit, activation or timestamp change therefore alters that
        // entry.
        var raw = string.Join(",", scripts.OrderBy(s => s.Id).Select(s =>
            $"{s.Id:N}:{s.UpdatedAtUtc.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)}:"
            + $"{(s.IsActive == true ? 1 : 0)}:{JmapJson.StableHash(s.Name + "\n" + s.SieveSource)[..8]}"));
        // The "s" prefix is what DecodeState checks before it base64url-decodes the rest.
        return "s" + JmapJson.B64Url(Encoding.UTF8.GetBytes(raw));
    }

    /// <summary>
    /// Turns a state back into a map from script id to the rest of its entry; a missing prefix, bad
    /// base64 or an entry without a colon returns null, which callers report as
    /// cannotCalculateChanges.
    /// </summary>
    private static Dictionary<string, string>? DecodeState(string state)
    {
        if (!state.StartsWith('s') || JmapJson.FromB64Url(state[1..]) is not { } raw)
        {
            return null;
        }
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in Encoding.UTF8.GetString(raw).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var sep = part.IndexOf(':');
            if (sep < 0)
            {
                return null;
            }
            // Splits at the first colon only, so the value keeps its inner colons and is compared
            // as a whole; a repeated id overwrites the earlier entry.
            map[part[..sep]] = part[(sep + 1)..];
        }
        return map;
    }

    private static (List<string> Created, List<string> Updated, List<string> Destroyed)? Changes(
        string since, IReadOnlyList<UserSieveScript> scripts)
    {
        if (DecodeState(since) is not { } old)
        {
            return null;
        }
        // The current list is encoded and decoded through the same path, so both maps hold values
        // in the same form and compare as plain strings.
        var now = DecodeState(StateOf(scripts))!;
        // With old {A, B} and now {B', C}, where B's entry changed, this yields created [C],
        // updated [B] and destroyed [A].
        return ([.. now.Keys.Where(k => !old.ContainsKey(k))],
            [.. now.Where(kv => old.TryGetValue(kv.Key, out var s) && s != kv.Value).Select(kv => kv.Key)],
            [.. old.Keys.Where(k => !now.ContainsKey(k))]);
    }

    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(
        string method, JsonObject args, JmapCallContext ctx)
    {
        var own = ctx.User.Id.ToString("D");
        // Only the caller's own account id is accepted here.
        var accountId = JmapJson.RequireAccount(args, id => id == own);
        // Loaded once per call; this state is both what get, query and changes report and the
        // oldState that set checks ifInState against.
        var scripts = await _store.ListSieveScriptsAsync(ctx.User.Id, ctx.Ct).ConfigureAwait(false);
        var state = StateOf(scripts);
        switch (method)
        {
            case "SieveScript/get":
                return
                [
                    new JmapResponse(method, JmapJson.StandardGet(
                        accountId, state, scripts.ToDictionary(IdOf, ToJson), args, Props))
                ];
            case "SieveScript/changes":
            {
                // A missing sinceState is an argument error, while an undecodable one is
                // cannotCalculateChanges.
                var since = JmapJson.Str(args, "sinceState") ?? throw new JmapMethodException(
                    "invalidArguments", "sinceState is required.");
                if (Changes(since, scripts) is not { } dc)
                {
                    throw new JmapMethodException("cannotCalculateChanges");
                }
                return [new JmapResponse(method,
                    JmapJson.StandardChanges(accountId, since, state, dc.Created, dc.Updated, dc.Destroyed, args))];
            }
            case "SieveScript/query":
                return
                [
                    new JmapResponse(method, JmapJson.StandardQuery(
                        accountId, state, Filter(scripts, args), args, Compare))
                ];
            case "SieveScript/queryChanges":
            {
                // Runs the full query again to get the current ordered ids, then lets the helper
                // diff them against the client's state; created and updated scripts are both
                // passed as added.
                var ids = JmapJson.IdList(JmapJson.StandardQuery(
                    accountId, state, Filter(scripts, args), args, Compare)["ids"]);
                return
                [
                    new JmapResponse(method, JmapJson.StandardQueryChanges(
                        accountId, state, ids, args,
                        since => Changes(since, scripts) is { } dc
                            ? ([.. dc.Created, .. dc.Updated], dc.Destroyed)
                            : null))
                ];
            }
            case "SieveScript/validate":
            {
                // The id goes through the call context's ResolveId before lookup; a null result is
                // reported as a missing argument.
                var blobId = ctx.ResolveId(JmapJson.Str(args, "blobId"))
                             ?? throw new JmapMethodException("invalidArguments", "blobId is required.");
                // Opens the blob through the service rather than this class, so any registered
                // blob type can be validated.
                var blob = await ctx.Service.OpenBlobAsync(ctx.User, accountId, blobId, ctx.Ct).ConfigureAwait(false);
                // A null from ReadScriptAsync means the size limit was exceeded, which is why data
                // is checked only after blob.
                var data = blob is null ? null : await ReadScriptAsync(blob, ctx.Ct).ConfigureAwait(false);
                JsonObject? error;
                if (blob is null)
                {
                    error = JmapJson.SetError("blobNotFound", properties: new JsonArray("blobId"));
                }
                else if (data is null)
                {
                    error = JmapJson.SetError("tooLarge", $"Scripts may have at most {MaxSizeScript} octets.");
                }
                else
                {
                    // The AI check runs only when ValidateSource found nothing, and a null error
                    // in the response means the script is valid.
                    error = ValidateSource(data, out var source) ?? await AiErrorAsync(source, ctx).ConfigureAwait(false);
                }
                return
                [
                    new JmapResponse(method, new JsonObject { ["accountId"] = accountId, ["error"] = error })
                ];
            }
            case "SieveScript/set":
                // Gets a mutable copy of the loaded list, which SetAsync updates as it goes so
                // that later steps and newState reflect earlier ones.
                return [new JmapResponse(method, await SetAsync(accountId, state, scripts.ToList(), args, ctx).ConfigureAwait(false))];
            default:
                throw new JmapMethodException("unknownMethod");
        }
    }

    /// <summary>Maximum script size (RFC 9661 3.2) — larger blobs are refused.</summary>
    private static async Task<byte[]?> ReadScriptAsync(JmapBlobContent blob, CancellationToken ct)
    {
        try
        {
            // The too-large exception is turned into null so callers can report tooLarge without
            // catching it themselves.
            return await blob.ReadAllBytesAsync(ct, MaxSizeScript).ConfigureAwait(false);
        }
        catch (JmapBlobTooLargeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Filters the JSON form of each script, so conditions compare the same values that get
    /// returns.
    /// </summary>
    private static List<JsonObject> Filter(IReadOnlyList<UserSieveScript> scripts, JsonObject args) =>
        [.. scripts.Select(ToJson).Where(s => JmapJson.MatchFilter(args["filter"], c =>
        {
            foreach (var (k, v) in c)
            {
                // Every key in a condition must match. An unknown key aborts the whole query with
                // unsupportedFilter rather than being ignored.
                var ok = k switch
                {
                    "name" => JmapJson.ContainsText(JmapJson.Str(s, "name"), v?.GetValue<string>()),
                    "isActive" => JmapJson.Bool(s, "isActive") == v?.GetValue<bool>(),
                    _ => throw new JmapMethodException("unsupportedFilter", $"Unknown filter '{k}'.")
                };
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }))];

    /// <summary>
    /// A missing isActive counts as false, so with an ascending sort inactive scripts come before
    /// active ones.
    /// </summary>
    private static int Compare(string prop, JsonObject a, JsonObject b) => prop switch
    {
        "name" => JmapJson.CompareText(JmapJson.Str(a, "name"), JmapJson.Str(b, "name")),
        "isActive" => (JmapJson.Bool(a, "isActive") ?? false).CompareTo(JmapJson.Bool(b, "isActive") ?? false),
        _ => throw new JmapMethodException("unsupportedSort", $"Cannot sort by '{prop}'.")
    };

    /// <summary>
    /// Captures the argument of each require, either a bracketed list or a single quoted string,
    /// case-insensitively.
    /// </summary>
    [GeneratedRegex(@"\brequire\s+(\[[^\]]*\]|""[^""]*"")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RequireRegex();

    /// <summary>
    /// Captures the text between quotes and lets backslash escapes pass; the captured name keeps
    /// those escapes unprocessed.
    /// </summary>
    [GeneratedRegex(@"""((?:[^""\\]|\\.)*)""", RegexOptions.CultureInvariant)]
    private static partial Regex QuotedRegex();

    /// <summary>UTF-8 check, parse, unsupported-extension check and a runtime probe against an
    /// empty message.</summary>
    public static JsonObject? ValidateSource(byte[] data, out string source)
    {
        // The out parameter must be assigned before the early return in the catch, so it starts
        // empty.
        source = string.Empty;
        try
        {
            // The second constructor argument makes invalid byte sequences throw instead of being
            // replaced, which the catch turns into invalidSieve.
            source = new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return JmapJson.SetError("invalidSieve", "The script is not valid UTF-8.");
        }
        // Parsing runs before the extension scan, so the regex only ever sees source the engine
        // accepted.
        var (valid, error) = SieveEngine.Validate(source);
        if (!valid)
        {
            return JmapJson.SetError("invalidSieve", error);
        }
        foreach (Match match in RequireRegex().Matches(source))
        {
            foreach (Match ext in QuotedRegex().Matches(match.Groups[1].Value))
            {
                var name = ext.Groups[1].Value;
                if (!SieveExtensions.Contains(name, StringComparer.OrdinalIgnoreCase) && name != "currentdate"
                    && !name.Equals("vnd.evribex.ai", StringComparison.OrdinalIgnoreCase))
                {
                    var line = source[..match.Index].Count(c => c == '\n') + 1;
                    return JmapJson.SetError("invalidSieve", $"line {line}: unsupported extension \"{name}\"");
                }
            }
        }
        try
        {
            // Runs the script against an envelope with no headers to catch failures that parsing
            // misses; any exception's message becomes the error text.
            new SieveEngine().Evaluate(source, new SieveMessageContext
            {
                EnvelopeFrom = "probe@evribex.com",
                EnvelopeTo = "probe@evribex.com",
                Headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
            });
        }
        catch (Exception ex)
        {
            return JmapJson.SetError("invalidSieve", ex.Message);
        }
        return null;
    }

    private async Task<JsonObject?> AiErrorAsync(string source, JmapCallContext ctx)
    {
        // Built from the user's tenant and the domain part of the user's name; a non-null deny
        // reason from the upload check becomes invalidSieve.
        var scope = new SieveAiScope(ctx.User.TenantId, SieveAiExtension.DomainOf(ctx.User.Name), false);
        var deny = await SieveAiExtension.UploadDenyReasonAsync(_sieveAi, source, scope, ctx.Ct).ConfigureAwait(false);
        return deny is null ? null : JmapJson.SetError("invalidSieve", deny);
    }

    private async Task<JsonObject> SetAsync(
        string accountId, string oldState, List<UserSieveScript> scripts, JsonObject args, JmapCallContext ctx)
    {
        // Compared with the state computed before any change in this call; a mismatch rejects the
        // whole call.
        if (JmapJson.Str(args, "ifInState") is { } ifState && ifState != oldState)
        {
            throw new JmapMethodException("stateMismatch");
        }
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();
        // Counts create, update and destroy entries together, so more than 500 in total fails the
        // call before anything is written.
        var operations = ((args["create"] as JsonObject)?.Count ?? 0) + ((args["update"] as JsonObject)?.Count ?? 0)
                         + ((args["destroy"] as JsonArray)?.Count ?? 0);
        if (operations > 500)
        {
            throw new JmapMethodException("requestTooLarge");
        }

        // Shared by create and update. It resolves the reference, opens and size-checks the blob,
        // then validates and runs the AI check. Only a valid script has its redirect targets
        // checked.
        async Task<(string? Source, JsonObject? Error)> ResolveBlobAsync(string? blobRef)
        {
            var id = ctx.ResolveId(blobRef);
            if (id is null)
            {
                return (null, JmapJson.SetError("invalidProperties", "blobId is required.",
                    new JsonArray("blobId")));
            }
            var blob = await ctx.Service.OpenBlobAsync(ctx.User, accountId, id, ctx.Ct).ConfigureAwait(false);
            if (blob is null)
            {
                return (null, JmapJson.SetError("blobNotFound", properties: new JsonArray("blobId")));
            }
            var data = await ReadScriptAsync(blob, ctx.Ct).ConfigureAwait(false);
            if (data is null)
            {
                return (null, JmapJson.SetError("tooLarge", $"Scripts may have at most {MaxSizeScript} octets."));
            }
            var error = ValidateSource(data, out var source)
                        ?? await AiErrorAsync(source, ctx).ConfigureAwait(false);
            if (error is null)
            {
                // RFC 5228 2.10.4/RFC 5429: redirect is a forwarding path - new external targets are
                // gated like auto-forward.
                var unapproved = await ExternalForwardingGuard.FindUnapprovedExternalTargetsAsync(
                    _store, ctx.User, ExternalForwardingGuard.RedirectTargets(source), ctx.Ct).ConfigureAwait(false);
                if (unapproved.Count > 0)
                {
                    error = JmapJson.SetError("forbidden", "New external redirect targets must be confirmed in "
                        + "the webmail with 2FA or a passkey (Settings > Forwarding or Rules).");
                }
            }
            // Source is returned only together with a null error, which lets callers use source!
            // once the error is null.
            return error is null ? (source, null) : (null, error);
        }

        JsonObject? ValidateName(string name, Guid? self)
        {
            // Rejects an empty name, more than MaxSizeScriptName UTF-8 bytes, or any control
            // character.
            if (name.Length == 0 || Encoding.UTF8.GetByteCount(name) > MaxSizeScriptName || name.Any(char.IsControl))
            {
                return JmapJson.SetError("invalidProperties", "Invalid script name.", new JsonArray("name"));
            }
            // Names are unique case-insensitively; self excludes the script being renamed, so
            // keeping its own name or changing only the case passes.
            var existing = scripts.FirstOrDefault(s =>
                s.Id != self && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                return null;
            }
            var error = JmapJson.SetError("alreadyExists", "A script with this name exists.");
            error["existingId"] = IdOf(existing);
            return error;
        }

        if (args["create"] is JsonObject creates)
        {
            foreach (var (creationId, value) in creates)
            {
                if (value is not JsonObject spec)
                {
                    notCreated[creationId] = JmapJson.SetError("invalidArguments");
                    continue;
                }
                // isActive false is allowed on create, but true is refused because activation
                // happens only through onSuccessActivateScript.
                if (spec.ContainsKey("id") || spec["isActive"]?.GetValue<bool>() == true)
                {
                    notCreated[creationId] = JmapJson.SetError(
                        "invalidProperties", "id and isActive are server-set.",
                        new JsonArray(spec.ContainsKey("id") ? "id" : "isActive"));
                    continue;
                }
                // Checked before the blob is read, so a request over quota never triggers
                // validation.
                if (scripts.Count >= MaxNumberScripts)
                {
                    notCreated[creationId] = JmapJson.SetError("overQuota", $"At most {MaxNumberScripts} scripts.");
                    continue;
                }
                var (source, error) = await ResolveBlobAsync(JmapJson.Str(spec, "blobId")).ConfigureAwait(false);
                if (error is not null)
                {
                    notCreated[creationId] = error;
                    continue;
                }
                // The id is made before the name because the default name "script-" plus its first
                // 8 hex digits comes from it.
                var id = Guid.CreateVersion7();
                var name = JmapJson.Str(spec, "name") ?? "script-" + id.ToString("N")[..8];
                if (ValidateName(name, null) is { } nameError)
                {
                    notCreated[creationId] = nameError;
                    continue;
                }
                var entity = new UserSieveScript
                {
                    Id = id, PrincipalId = ctx.User.Id, Name = name, SieveSource = source!,
                    IsActive = false, UpdatedAtUtc = DateTimeOffset.UtcNow
                };
                // Stored before being added to the local list, so later creates see it in the
                // quota and name checks.
                await _store.UpsertSieveScriptAsync(entity, ctx.Ct).ConfigureAwait(false);
                scripts.Add(entity);
                // Registers the creation id with the call context, whose ResolveId is used for the
                // update, destroy and activation references below.
                ctx.RecordCreated(creationId, IdOf(entity));
                created[creationId] = new JsonObject
                {
                    ["id"] = IdOf(entity), ["blobId"] = BlobIdOf(entity), ["isActive"] = false
                };
            }
        }

        if (args["update"] is JsonObject updates)
        {
            foreach (var (targetId, value) in updates)
            {
                // A reference the context cannot resolve is used as a literal script id.
                var id = ctx.ResolveId(targetId) ?? targetId;
                var index = scripts.FindIndex(s => IdOf(s) == id);
                if (index < 0)
                {
                    notUpdated[id] = JmapJson.SetError("notFound");
                    continue;
                }
                if (value is not JsonObject patch)
                {
                    notUpdated[id] = JmapJson.SetError("invalidPatch");
                    continue;
                }
                var current = scripts[index];
                // isActive may appear in a patch only when it repeats the current value.
                if (patch.ContainsKey("id")
                    || patch.ContainsKey("isActive") && (patch["isActive"] as JsonValue)?.GetValue<bool>() != current.IsActive)
                {
                    notUpdated[id] = JmapJson.SetError(
                        "invalidProperties", "id and isActive are server-set.", new JsonArray("isActive"));
                    continue;
                }
                var entity = current;
                if (patch.ContainsKey("name"))
                {
                    // A null name in the patch keeps the current name, which then still goes
                    // through the name check.
                    var name = JmapJson.Str(patch, "name") ?? current.Name;
                    if (ValidateName(name, current.Id) is { } nameError)
                    {
                        notUpdated[id] = nameError;
                        continue;
                    }
                    entity = entity with { Name = name };
                }
                if (patch.ContainsKey("blobId"))
                {
                    var (source, error) = await ResolveBlobAsync(JmapJson.Str(patch, "blobId")).ConfigureAwait(false);
                    if (error is not null)
                    {
                        notUpdated[id] = error;
                        continue;
                    }
                    // New source also clears VisualRulesJson to an empty JSON array.
                    entity = entity with { SieveSource = source!, VisualRulesJson = "[]" };
                }
                // The timestamp changes even for a patch that changes nothing, which alters this
                // script's state entry.
                entity = entity with { UpdatedAtUtc = DateTimeOffset.UtcNow };
                await _store.UpsertSieveScriptAsync(entity, ctx.Ct).ConfigureAwait(false);
                scripts[index] = entity;
                // A patch without blobId reports null; MergeUpdated may later replace that null
                // with an isActive object.
                updated[id] = patch.ContainsKey("blobId")
                    ? new JsonObject { ["blobId"] = BlobIdOf(entity) }
                    : null;
            }
        }

        if (args["destroy"] is JsonArray destroys)
        {
            foreach (var n in destroys)
            {
                // A null entry becomes an empty string, which matches no script and so is reported
                // as notFound.
                var raw = n?.GetValue<string>() ?? string.Empty;
                var id = ctx.ResolveId(raw) ?? raw;
                if (scripts.FirstOrDefault(s => IdOf(s) == id) is not { } script)
                {
                    notDestroyed[id] = JmapJson.SetError("notFound");
                }
                else if (script.IsActive)
                {
                    notDestroyed[id] = JmapJson.SetError("sieveIsActive", "Deactivate the script first.");
                }
                else
                {
                    // Removed from the store first and then from the list, so newState no longer
                    // contains it.
                    await _store.DeleteSieveScriptAsync(script.Id, ctx.User.Id, ctx.Ct).ConfigureAwait(false);
                    scripts.Remove(script);
                    destroyed.Add(id);
                }
            }
        }

        // Both onSuccess steps are skipped when any create, update or destroy failed.
        var allSucceeded = notCreated.Count == 0 && notUpdated.Count == 0 && notDestroyed.Count == 0;
        if (allSucceeded && JmapJson.Bool(args, "onSuccessDeactivateScript") == true)
        {
            // Deactivation runs before activation, so asking for both leaves only the target
            // active.
            for (var i = 0; i < scripts.Count; i++)
            {
                if (!scripts[i].IsActive)
                {
                    continue;
                }
                scripts[i] = scripts[i] with { IsActive = false, UpdatedAtUtc = DateTimeOffset.UtcNow };
                await _store.UpsertSieveScriptAsync(scripts[i], ctx.Ct).ConfigureAwait(false);
                MergeUpdated(updated, IdOf(scripts[i]), false);
            }
        }
        if (allSucceeded && JmapJson.Str(args, "onSuccessActivateScript") is { } activateRef)
        {
            // A target that resolves to no script in the list leaves every script unchanged,
            // without an error.
            var target = ctx.ResolveId(activateRef);
            var index = scripts.FindIndex(s => IdOf(s) == target);
            if (index >= 0)
            {
                // Activates the target and deactivates every other script, writing only those
                // whose flag actually changes, so afterwards at most one is active.
                for (var i = 0; i < scripts.Count; i++)
                {
                    var shouldBeActive = i == index;
                    if (scripts[i].IsActive == shouldBeActive)
                    {
                        continue;
                    }
                    scripts[i] = scripts[i] with { IsActive = shouldBeActive, UpdatedAtUtc = DateTimeOffset.UtcNow };
                    await _store.UpsertSieveScriptAsync(scripts[i], ctx.Ct).ConfigureAwait(false);
                    MergeUpdated(updated, IdOf(scripts[i]), shouldBeActive);
                }
            }
        }

        // newState is computed from the updated local list; empty result collections are sent as
        // null.
        return new JsonObject
        {
            ["accountId"] = accountId,
            ["oldState"] = oldState,
            ["newState"] = StateOf(scripts),
            ["created"] = created.Count > 0 ? created : null,
            ["updated"] = updated.Count > 0 ? updated : null,
            ["destroyed"] = destroyed.Count > 0 ? destroyed : null,
            ["notCreated"] = notCreated.Count > 0 ? notCreated : null,
            ["notUpdated"] = notUpdated.Count > 0 ? notUpdated : null,
            ["notDestroyed"] = notDestroyed.Count > 0 ? notDestroyed : null
        };
    }

    /// <summary>
    /// Adds isActive to an existing update result, or creates one when the entry is absent or null,
    /// so one script appears once even if changed by both a patch and activation.
    /// </summary>
    private static void MergeUpdated(JsonObject updated, string id, bool isActive)
    {
        if (updated[id] is not JsonObject change)
        {
            updated[id] = change = new JsonObject();
        }
        change["isActive"] = isActive;
    }
}
