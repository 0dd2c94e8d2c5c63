/*
 * Implements the object-level commands of the management CLI: describe, get, query, create,
 * update, delete and snapshot. Each command reads its positionals and flags from CliParsedOptions,
 * builds a URL under /api/admin/cli, sends it through the shared BuildRequest and SendAsync
 * helpers, and renders the reply either as compact JSON or as a colored table or card. Describe
 * alone goes through LoadSchemaWithCacheAsync, which keeps schema.json and version.txt under
 * cacheDir in step with the server and reads them back when the request throws. Exit codes follow
 * one pattern across the commands: 0 on success, 1 on a server error or unknown type, and 2 on bad
 * usage or an unusable payload.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Cli;

/// <summary>
/// Client-side Management CLI (modeled after kubectl). Talks to the Management Control Plane
/// exposed by <see cref="Endpoints.CliManagementEndpoints"/> over authenticated /api/admin
/// endpoints. Features a schema-aware local cache, table or JSON output, and NDJSON snapshot
/// export for Infrastructure-as-Code.
/// </summary>
public static partial class EvribexCliRunner
{
    /// <summary>
    /// Prints either a summary of every schema type or the field table of one type, taking the type
    /// name from the first positional argument.
    /// </summary>
    private static async Task<int> ExecuteDescribeAsync(HttpClient client, string baseUrl, string cacheDir,
        CliParsedOptions opts, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        // Describe always asks the server first and falls back to the local cache.
        JsonObject? schema = await LoadSchemaWithCacheAsync(client, baseUrl, cacheDir, opts, stderr, ct);
        // A null schema means the server answered with an error status (already reported) and
        // nothing was served from the cache, so describe exits with 1.
        if (schema is null) return 1;

        string? target = opts.Positionals.FirstOrDefault();
        // A schema without a "types" array is treated as empty, so the summary prints only headers
        // and any named lookup fails as unknown.
        JsonArray typesArr = schema["types"] as JsonArray ?? new JsonArray();

        // Case A: List all schema types
        if (string.IsNullOrWhiteSpace(target))
        {
            if (opts.JsonOutput)
            {
                // With --json the whole schema document is echoed unchanged in compact form,
                // skipping the table.
                await stdout.WriteLineAsync(schema.ToJsonString(CompactJson));
                return 0;
            }

            string ver = schema["schemaVersion"]?.GetValue<string>() ?? "-";
            await stdout.WriteLineAsync(Colorize($"evribex Management Schema (version {ver})", "1;36", opts.UseColor));
            await stdout.WriteLineAsync();

            var summaryRows = new List<string[]>();
            foreach (JsonNode? node in typesArr)
            {
                if (node is not JsonObject t) continue;
                string name = t["name"]?.GetValue<string>() ?? "-";
                bool singleton = t["singleton"]?.GetValue<bool>() ?? false;
                // Variant names are comma-joined for the summary cell; a missing or empty
                // "variants" array shows "-", so a type with variants ["A","B"] shows "A, B".
                string variantsText = t["variants"] is JsonArray variantsArr && variantsArr.Count > 0
                    ? string.Join(", ", variantsArr.Select(v => v?.GetValue<string>()))
                    : "-";
                string desc = t["description"]?.GetValue<string>() ?? string.Empty;
                summaryRows.Add(new[] { name, singleton ? "singleton" : "collection", variantsText, desc });
            }

            WriteAlignedTable(stdout, new[] { "TYPE", "SCOPE", "VARIANTS", "DESCRIPTION" }, summaryRows, opts.UseColor);
            await stdout.WriteLineAsync();
            await stdout.WriteLineAsync("Inspect fields of a specific type: evribex-cli describe <Type> (e.g. Domain, Account, SpamGuard)");
            return 0;
        }

        // Case B: Describe specific object type fields
        string? variantFilter;
        // CanonicalType maps the user's spelling to a schema type name and hands back, through
        // variantFilter, any variant part of the input.
        string canonical = Endpoints.CliManagementEndpoints.CanonicalType(target, out variantFilter);
        // The lookup ignores case, so "domain" and "DOMAIN" both match a type named "Domain"; the
        // first match wins if names repeat.
        JsonObject? matched = typesArr.OfType<JsonObject>().FirstOrDefault(t =>
            string.Equals(t["name"]?.GetValue<string>(), canonical, StringComparison.OrdinalIgnoreCase));
        if (matched is null)
        {
            await stderr.WriteLineAsync($"Unknown schema type '{target}'. Run 'evribex-cli describe' to see all types.");
            return 1;
        }

        if (opts.JsonOutput)
        {
            await stdout.WriteLineAsync(matched.ToJsonString(CompactJson));
            return 0;
        }

        bool singletonMatch = matched["singleton"]?.GetValue<bool>() ?? false;
        // The variant filter only changes this heading, for example "Foo/Bar"; the field table
        // below still lists every field of the matched type.
        string displayName = variantFilter is { Length: > 0 } ? $"{matched["name"]}/{variantFilter}" : $"{matched["name"]}";
        await stdout.WriteLineAsync(Colorize($"{displayName} ({(singletonMatch ? "Singleton" : "Collection")})", "1;36", opts.UseColor));
        await stdout.WriteLineAsync(matched["description"]?.GetValue<string>() ?? string.Empty);

        if (matched["variants"] is JsonArray matchedVariantsArr && matchedVariantsArr.Count > 0)
        {
            await stdout.WriteLineAsync("Variants: " + string.Join(", ", matchedVariantsArr.Select(x => x?.GetValue<string>())));
        }

        await stdout.WriteLineAsync();

        var fieldRows = new List<string[]>();
        if (matched["fields"] is JsonArray fieldsArr)
        {
            foreach (JsonObject f in fieldsArr.OfType<JsonObject>())
            {
                // Missing field attributes get defaults: name "-", type "string", and an empty
                // description.
                fieldRows.Add(new[]
                {
                    f["name"]?.GetValue<string>() ?? "-",
                    f["type"]?.GetValue<string>() ?? "string",
                    f["description"]?.GetValue<string>() ?? string.Empty
                });
            }
        }

        WriteAlignedTable(stdout, new[] { "FIELD", "TYPE", "DESCRIPTION" }, fieldRows, opts.UseColor);
        return 0;
    }

    /// <summary>
    /// Returns the parsed schema, keeping an on-disk copy current so describe can still work when
    /// the server cannot be reached.
    /// </summary>
    private static async Task<JsonObject?> LoadSchemaWithCacheAsync(HttpClient client, string baseUrl, string cacheDir,
        CliParsedOptions opts, TextWriter stderr, CancellationToken ct)
    {
        string schemaFile = Path.Combine(cacheDir, "schema.json");
        string versionFile = Path.Combine(cacheDir, "version.txt");

        try
        {
            // Always fetch from the server to see if local cache is stale
            using HttpRequestMessage req = BuildRequest(HttpMethod.Get, baseUrl + "/api/admin/cli/schema", opts);
            using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);

            // An HTTP error status is reported and returns null without reading the cache; the
            // cache is used only when the request itself throws.
            if (!resp.IsSuccessStatusCode)
            {
                await WriteHttpErrorAsync(resp, stderr, ct);
                return null;
            }

            string raw = await resp.Content.ReadAsStringAsync(ct);
            // The schema version comes from the X-Evribex-Schema-Version response header; without
            // that header it is the empty string.
            string serverVer = resp.Headers.TryGetValues("X-Evribex-Schema-Version", out var values)
                ? values.FirstOrDefault() ?? string.Empty : string.Empty;

            // Refresh local offline cache on disk comparing versions
            try
            {
                Directory.CreateDirectory(cacheDir);
                // A missing version.txt counts as version "", and the stored text is trimmed
                // before it is compared.
                string currentLocalVer = File.Exists(versionFile) ? (await File.ReadAllTextAsync(versionFile, ct)).Trim() : string.Empty;

                // The cache is rewritten when schema.json is missing or the stored version differs
                // from the server's, ignoring case. When the header is absent and version.txt is
                // empty, an existing schema.json is left as it is.
                if (!File.Exists(schemaFile) || !string.Equals(currentLocalVer, serverVer, StringComparison.OrdinalIgnoreCase))
                {
                    // The schema is written before the version, so the version file only records
                    // the new value once the schema write has completed.
                    await File.WriteAllTextAsync(schemaFile, raw, Encoding.UTF8, ct);
                    await File.WriteAllTextAsync(versionFile, serverVer, Encoding.UTF8, ct);
                    if (opts.Debug) await stderr.WriteLineAsync($"[debug] Updated local schema cache ({cacheDir}, version={serverVer})");
                }
            }
            catch (Exception cacheEx)
            {
                // A failure to write the cache is never fatal: it is reported only in debug mode,
                // and the fresh server copy is still returned.
                if (opts.Debug) await stderr.WriteLineAsync($"[debug] Schema cache write skipped: {cacheEx.Message}");
            }

            // The result always comes from the server body, not from the file just written; a body
            // that is valid JSON but not an object yields null.
            return JsonNode.Parse(raw) as JsonObject;
        }
        catch (HttpRequestException httpEx) when (File.Exists(schemaFile))
        {
            await stderr.WriteLineAsync($"Warning: Server unreachable ({httpEx.Message}) - using cached schema from {schemaFile}.");
            string cached = await File.ReadAllTextAsync(schemaFile, Encoding.UTF8, ct);
            return JsonNode.Parse(cached) as JsonObject;
        }
    }

    /// <summary>
    /// Fetches one object by type and id or name and prints it as JSON or as a labelled card.
    /// </summary>
    private static async Task<int> ExecuteGetAsync(HttpClient client, string baseUrl, CliParsedOptions opts,
        TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        if (opts.Positionals.Count < 1)
        {
            await stderr.WriteLineAsync("Usage: evribex-cli get <Type> [IdOrName]");
            return 2;
        }

        string type = opts.Positionals[0];
        // When only the type is given the id segment is "singleton", so "get SpamGuard" requests
        // /objects/SpamGuard/singleton.
        string idOrName = opts.Positionals.Count >= 2 ? opts.Positionals[1] : "singleton";
        // Both segments are escaped, so a name containing "/" or spaces stays a single path
        // segment.
        string url = $"{baseUrl}/api/admin/cli/objects/{Uri.EscapeDataString(type)}/{Uri.EscapeDataString(idOrName)}";

        using HttpRequestMessage req = BuildRequest(HttpMethod.Get, url, opts);
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string raw = await resp.Content.ReadAsStringAsync(ct);
        JsonObject? parsed = JsonNode.Parse(raw) as JsonObject;
        // A reply that parses but is not an object, such as an array, is printed verbatim as a
        // successful result.
        if (parsed is null)
        {
            await stdout.WriteLineAsync(raw);
            return 0;
        }

        if (opts.JsonOutput)
        {
            await stdout.WriteLineAsync(parsed.ToJsonString(CompactJson));
            return 0;
        }

        await WriteJsonObjectCardAsync(stdout, type + " · " + idOrName, parsed, opts.UseColor);
        return 0;
    }

    /// <summary>
    /// Lists objects of one type, with an optional server-side filter, a client-side limit and an
    /// optional column projection.
    /// </summary>
    private static async Task<int> ExecuteQueryAsync(HttpClient client, string baseUrl, CliParsedOptions opts,
        TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        if (opts.Positionals.Count < 1)
        {
            await stderr.WriteLineAsync("Usage: evribex-cli query <Type> [--filter field=value] [--fields a,b,c] [--json]");
            return 2;
        }

        string type = opts.Positionals[0];
        string url = $"{baseUrl}/api/admin/cli/objects/{Uri.EscapeDataString(type)}";
        if (!string.IsNullOrWhiteSpace(opts.Filter))
        {
            // The whole filter expression goes to the server as one escaped query parameter; the
            // client does not interpret it.
            url += "?filter=" + Uri.EscapeDataString(opts.Filter!);
        }

        using HttpRequestMessage req = BuildRequest(HttpMethod.Get, url, opts);
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);

        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string raw = await resp.Content.ReadAsStringAsync(ct);
        // A reply that is not a JSON array is treated as an empty list, and any element that is
        // not an object is dropped.
        JsonArray arr = JsonNode.Parse(raw) as JsonArray ?? new JsonArray();
        var rows = arr.OfType<JsonObject>().ToList();

        // The limit is applied after the full list has been downloaded; a limit of zero or less,
        // or no limit, keeps every row. With 50 rows and a limit of 10, only the first 10 are
        // kept.
        if (opts.Limit is > 0 && rows.Count > opts.Limit!.Value)
        {
            rows = rows.Take(opts.Limit!.Value).ToList();
        }

        // The --fields value is split on commas with entries trimmed and empties removed, so
        // "name, ,id " becomes ["name","id"].
        string[]? projectedFields = !string.IsNullOrEmpty(opts.Fields)
            ? opts.Fields!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : null;

        // Machine-readable streaming format
        if (opts.JsonOutput)
        {
            // JSON mode writes one compact object per line (NDJSON). An empty result writes
            // nothing at all, where the table mode below prints "(0 results)".
            foreach (JsonObject row in rows)
            {
                JsonObject projected = ProjectFields(row, projectedFields);
                await stdout.WriteLineAsync(projected.ToJsonString(CompactJson));
            }

            return 0;
        }

        // Human tabular format
        if (rows.Count == 0)
        {
            await stdout.WriteLineAsync("(0 results)");
            return 0;
        }

        // Without --fields, the columns come from SelectDefaultColumns, which sees only the type
        // and the first row, so later rows are shown in the same columns.
        string[] headers = projectedFields ?? SelectDefaultColumns(type, rows[0]);
        var tableRows = new List<string[]>(rows.Count);
        foreach (JsonObject row in rows)
        {
            var cells = new string[headers.Length];
            for (int i = 0; i < headers.Length; i++)
            {
                // Each cell looks up its header in the row; the header keeps its original spelling
                // here and is upper-cased only for display.
                cells[i] = FormatCellValue(FindPropertyInsensitive(row, headers[i]));
            }

            tableRows.Add(cells);
        }

        WriteAlignedTable(stdout, headers.Select(c => c.ToUpperInvariant()).ToArray(), tableRows, opts.UseColor);
        // The footer counts rows after the limit, using "object" only for exactly one row.
        await stdout.WriteLineAsync($"({rows.Count} {(rows.Count == 1 ? "object" : "objects")})");
        return 0;
    }

    /// <summary>
    /// Creates an object by POSTing a JSON payload assembled from --set, --data and the remaining
    /// positionals.
    /// </summary>
    private static async Task<int> ExecuteCreateAsync(HttpClient client, string baseUrl, CliParsedOptions opts,
        TextReader stdin, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        if (opts.Positionals.Count < 1)
        {
            await stderr.WriteLineAsync("Usage: evribex-cli create <Type[/Variant]> [--set key=value ...] [--data '{...}'|@file.json|-]");
            return 2;
        }

        string rawType = opts.Positionals[0];
        var remaining = opts.Positionals.Skip(1).ToList();
        // Positionals after the type are handed to BuildMutationPayloadAsync; a null result means
        // the input was unusable and ends with exit code 2.
        JsonObject? payload = await BuildMutationPayloadAsync(opts, remaining, stdin, stderr, ct);
        if (payload is null) return 2;

        string segment;
        int slash = rawType.IndexOf('/');
        // The type splits at the first slash only when it is past index 0, so "Foo/Bar" targets
        // /objects/Foo/Bar. A leading slash is kept in the name and escaped as %2F, and anything
        // after a second slash stays escaped inside the variant segment.
        if (slash > 0)
        {
            string main = rawType[..slash];
            string variant = rawType[(slash + 1)..];
            segment = "/api/admin/cli/objects/" + Uri.EscapeDataString(main) + "/" + Uri.EscapeDataString(variant);
        }
        else
        {
            segment = "/api/admin/cli/objects/" + Uri.EscapeDataString(rawType);
        }

        using HttpRequestMessage req = BuildRequest(HttpMethod.Post, baseUrl + segment, opts);
        req.Content = new StringContent(payload.ToJsonString(CompactJson), Encoding.UTF8, "application/json");

        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string createdRaw = await resp.Content.ReadAsStringAsync(ct);
        JsonObject? createdParsed = JsonNode.Parse(createdRaw) as JsonObject;
        // The created object is printed raw when it is not a JSON object, and compact when --json
        // is set; otherwise it is shown as a card.
        if (opts.JsonOutput || createdParsed is null)
        {
            await stdout.WriteLineAsync(createdParsed?.ToJsonString(CompactJson) ?? createdRaw);
            return 0;
        }

        await WriteJsonObjectCardAsync(stdout, "Created " + rawType, createdParsed, opts.UseColor);
        return 0;
    }

    /// <summary>
    /// Applies a partial update with PATCH to a named object, or to the singleton when no name is
    /// given.
    /// </summary>
    private static async Task<int> ExecuteUpdateAsync(HttpClient client, string baseUrl, CliParsedOptions opts,
        TextReader stdin, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        if (opts.Positionals.Count < 1)
        {
            await stderr.WriteLineAsync("Usage: evribex-cli update <Type> [IdOrName] [--set key=value ...] [--data '{...}'|@file.json|-]");
            return 2;
        }

        string type = opts.Positionals[0];
        string idOrName = "singleton";
        List<string> remaining;

        // The second positional is taken as the id only if it contains no '='. So "update T x1
        // a=1" targets x1 with payload input ["a=1"], while "update T a=1" targets the singleton
        // with ["a=1"].
        if (opts.Positionals.Count >= 2 && !opts.Positionals[1].Contains('='))
        {
            idOrName = opts.Positionals[1];
            remaining = opts.Positionals.Skip(2).ToList();
        }
        else
        {
            remaining = opts.Positionals.Skip(1).ToList();
        }

        JsonObject? payload = await BuildMutationPayloadAsync(opts, remaining, stdin, stderr, ct);
        if (payload is null) return 2;

        string url = $"{baseUrl}/api/admin/cli/objects/{Uri.EscapeDataString(type)}/{Uri.EscapeDataString(idOrName)}";
        using HttpRequestMessage req = BuildRequest(HttpMethod.Patch, url, opts);
        req.Content = new StringContent(payload.ToJsonString(CompactJson), Encoding.UTF8, "application/json");

        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string updatedRaw = await resp.Content.ReadAsStringAsync(ct);
        JsonObject? updatedParsed = JsonNode.Parse(updatedRaw) as JsonObject;
        // As with create, --json or a non-object reply prints the body itself instead of a card.
        if (opts.JsonOutput || updatedParsed is null)
        {
            await stdout.WriteLineAsync(updatedParsed?.ToJsonString(CompactJson) ?? updatedRaw);
            return 0;
        }

        await WriteJsonObjectCardAsync(stdout, "Updated " + type + " · " + idOrName, updatedParsed, opts.UseColor);
        return 0;
    }

    /// <summary>
    /// Deletes one object; unlike get and update there is no singleton default, so both type and id
    /// are required.
    /// </summary>
    private static async Task<int> ExecuteDeleteAsync(HttpClient client, string baseUrl, CliParsedOptions opts,
        TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        if (opts.Positionals.Count < 2)
        {
            await stderr.WriteLineAsync("Usage: evribex-cli delete <Type> <IdOrName>");
            return 2;
        }

        string type = opts.Positionals[0];
        string idOrName = opts.Positionals[1];
        string url = $"{baseUrl}/api/admin/cli/objects/{Uri.EscapeDataString(type)}/{Uri.EscapeDataString(idOrName)}";

        using HttpRequestMessage req = BuildRequest(HttpMethod.Delete, url, opts);
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string raw = await resp.Content.ReadAsStringAsync(ct);
        // Only JSON mode looks at the response body. Otherwise the confirmation is built from the
        // arguments alone.
        if (opts.JsonOutput)
        {
            JsonNode? json = JsonNode.Parse(raw);
            await stdout.WriteLineAsync(json?.ToJsonString(CompactJson) ?? raw);
            return 0;
        }

        await stdout.WriteLineAsync(Colorize($"Deleted {type} '{idOrName}'.", "32", opts.UseColor));
        return 0;
    }

    /// <summary>
    /// Exports declarative operations as NDJSON, either to a file or to stdout, for the requested
    /// types or for whatever the server returns when none are named.
    /// </summary>
    private static async Task<int> ExecuteSnapshotAsync(HttpClient client, string baseUrl, CliParsedOptions opts,
        TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        List<string> types = new();
        if (!string.IsNullOrWhiteSpace(opts.Types))
        {
            types.AddRange(opts.Types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        // Types from --types come first, followed by the positionals, and all go to the server as
        // one comma-separated parameter. "--types A,B C" sends "A,B,C"; duplicates are not
        // removed.
        types.AddRange(opts.Positionals);

        var qs = new List<string>();
        if (types.Count > 0) qs.Add("types=" + Uri.EscapeDataString(string.Join(',', types)));
        // includeSecrets is sent only when requested, so without the flag the server's default
        // applies.
        if (opts.IncludeSecrets) qs.Add("includeSecrets=true");

        string url = baseUrl + "/api/admin/cli/snapshot" + (qs.Count > 0 ? "?" + string.Join('&', qs) : string.Empty);

        using HttpRequestMessage req = BuildRequest(HttpMethod.Get, url, opts);
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string ndjson = await resp.Content.ReadAsStringAsync(ct);
        if (!string.IsNullOrWhiteSpace(opts.OutputPath))
        {
            string full = Path.GetFullPath(opts.OutputPath);
            string? dir = Path.GetDirectoryName(full);
            // The parent directory of the output path is created first; a bare file name resolves
            // against the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            await File.WriteAllTextAsync(full, ndjson, Encoding.UTF8, ct);
            // The reported count is the number of lines that are non-blank after trimming, so
            // "a\nb\n" and "a\r\nb" both report 2 operations.
            int lineCount = ndjson.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
            await stdout.WriteLineAsync(Colorize($"Snapshot written to {full} ({lineCount} declarative operations).", "32", opts.UseColor));
            return 0;
        }

        await stdout.WriteAsync(ndjson);
        // A newline is added only when the body is non-empty and lacks one, which keeps shell
        // prompts off the last record; an empty snapshot prints nothing.
        if (ndjson.Length > 0 && !ndjson.EndsWith('\n')) await stdout.WriteLineAsync();
        return 0;
    }
}
