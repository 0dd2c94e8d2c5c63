using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Cli;

/// <summary>
/// Request helpers the subcommands share: query escaping, the JSON calls of the mailbox
/// restore, configuration-as-code and live-sync commands, and merging of JSON bodies.
/// </summary>
public static partial class EvribexCliRunner
{
    /// <summary>Escapes one query value; null reads as empty and surrounding spaces are dropped.</summary>
    private static string UrlEncode(string? value) => Uri.EscapeDataString(value?.Trim() ?? string.Empty);

    private sealed partial class RestoreContext
    {
        /// <summary>
        /// Sends one call to the restore API. Returns the status, the body as a JSON object (null
        /// when it is not one) and the raw text; an error status is reported to stderr here.
        /// </summary>
        public async Task<(int Code, JsonObject? Json, string Raw)> CallAsync(HttpMethod method, string url, JsonObject? body)
        {
            using var request = BuildRequest(method, url, opts);
            if (body is not null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await SendAsync(client, request, opts, stderr, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            JsonObject? json = null;
            try { json = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
                await WriteHttpErrorAsync(response, stderr, ct);
            return ((int)response.StatusCode, json, raw);
        }

        /// <summary>The selection of a preview or a restore job, from the command-line options.</summary>
        public JsonObject Body()
        {
            var body = new JsonObject
            {
                ["source"] = source,
                ["account"] = opts.Account?.Trim(),
                ["folder"] = opts.Folder,
                ["pointId"] = opts.Point,
                ["asOfUtc"] = asOf?.ToString("O"),
                ["target"] = opts.Target,
                ["targetAccount"] = opts.TargetAccount,
                ["targetFolder"] = opts.Label,
                ["backupPassphrase"] = passphrase
            };
            if (!string.IsNullOrWhiteSpace(opts.Items))
                body["itemIds"] = new JsonArray(opts.Items
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
            return body;
        }
    }

    /// <summary>
    /// Posts a plan or apply request to the configuration API. The server answers a plan with
    /// errors (422) or a stale plan (409) with a JSON body the caller shows itself, so only a
    /// body that is not a JSON object is reported here.
    /// </summary>
    private static Task<(int Status, JsonObject? Json, string Raw)> PostConfigAsync(
        HttpClient client, string api, string action, JsonObject body, CliParsedOptions opts,
        TextWriter stderr, CancellationToken ct)
        => PostJsonAsync(client, api + "/" + action, body, opts, stderr, ct);

    /// <summary>
    /// Posts a deploy request. The live-sync endpoints answer failures with a JSON result that
    /// carries errorCode, so the body is returned whatever the status.
    /// </summary>
    private static async Task<(int Status, JsonObject? Body)> PostDeployJsonAsync(
        HttpClient client, string url, JsonObject body, CliParsedOptions opts, TextWriter stderr, CancellationToken ct)
    {
        var (status, json, _) = await PostJsonAsync(client, url, body, opts, stderr, ct);
        return (status, json);
    }

    /// <summary>
    /// Posts a JSON body and reads the answer as a JSON object whatever the status (the config and
    /// deploy routes carry their error codes in it); only a body that is not a JSON object is
    /// reported here and gives null.
    /// </summary>
    private static async Task<(int Status, JsonObject? Json, string Raw)> PostJsonAsync(
        HttpClient client, string url, JsonObject body, CliParsedOptions opts,
        TextWriter stderr, CancellationToken ct)
    {
        using var request = BuildRequest(HttpMethod.Post, url, opts);
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await SendAsync(client, request, opts, stderr, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        JsonObject? json = null;
        try { json = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }
        if (json is null)
            await WriteHttpErrorAsync(response, stderr, ct);
        return ((int)response.StatusCode, json, raw);
    }

    /// <summary>
    /// The JSON envelope of a configuration run: the files as read, the locally resolved secrets,
    /// --prune, --force, --areas and, for apply, the hash of the plan that was shown.
    /// </summary>
    private static JsonObject BuildConfigRequest(
        List<(string Name, string Content)> files, Dictionary<string, string> secrets,
        CliParsedOptions opts, string? expectPlanHash)
    {
        var secretsJson = new JsonObject();
        foreach (var (key, value) in secrets)
            secretsJson[key] = value;
        var body = new JsonObject
        {
            ["files"] = new JsonArray(files
                .Select(f => (JsonNode?)new JsonObject { ["name"] = f.Name, ["content"] = f.Content }).ToArray()),
            ["prune"] = opts.Prune,
            ["force"] = opts.Force,
            ["secrets"] = secretsJson,
            ["expectPlanHash"] = expectPlanHash,
            ["client"] = "cli"
        };
        if (!string.IsNullOrWhiteSpace(opts.Areas))
            body["areas"] = new JsonArray(opts.Areas
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(a => (JsonNode?)JsonValue.Create(a)).ToArray());
        return body;
    }

    /// <summary>
    /// Parses <paramref name="raw"/> as a JSON object and copies its properties into
    /// <paramref name="target"/>, later values replacing earlier ones. Anything but an object is
    /// reported with its source label and gives false.
    /// </summary>
    private static async Task<bool> TryMergeJsonObject(JsonObject target, string raw, TextWriter stderr, string sourceLabel)
    {
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(raw);
        }
        catch (JsonException ex)
        {
            await stderr.WriteLineAsync($"Invalid JSON in {sourceLabel}: {ex.Message}");
            return false;
        }
        if (parsed is not JsonObject obj)
        {
            await stderr.WriteLineAsync($"Invalid JSON in {sourceLabel}: expected an object.");
            return false;
        }
        foreach (var (key, value) in obj.ToList())
        {
            obj.Remove(key);
            target[key] = value;
        }
        return true;
    }

    /// <summary>The common part of a live-sync and a cut-over request: source, scope and passphrase.</summary>
    private static JsonObject CreateLiveSyncRequest(string source, CliParsedOptions opts, Func<string, string?> readEnv, string? passphrase) => new()
    {
        ["source"] = source,
        ["scope"] = opts.Scope ?? "all",
        ["passphrase"] = passphrase,
        ["allowUnsigned"] = opts.AllowUnsigned
    };

    /// <summary>Waits for the next pass; false when the run was cancelled meanwhile.</summary>
    private static async Task<bool> DelayUntilNextPassAsync(TimeSpan delay, TextWriter stdout, CliParsedOptions opts, CancellationToken ct)
    {
        if (!opts.JsonOutput)
            await stdout.WriteLineAsync(Colorize($"Next pass at {DateTimeOffset.Now.Add(delay):HH:mm:ss}.", "90", opts.UseColor));
        try
        {
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
