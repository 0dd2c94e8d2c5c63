/*
 * Implements the backup and config subcommands of the operator CLI as HTTP calls to the
 * administration API, reporting results as exit codes: 0 for success, 1 for a server or result
 * failure, 2 for a usage error. ExecuteBackupAsync first fetches the backup configuration to
 * resolve a target, then lists its versions, starts a run and polls it, or asks the server to
 * verify a version. All of its calls go through the local CallApiAsync, which wraps BuildRequest,
 * SendAsync and WriteHttpErrorAsync. ExecuteConfigAsync dispatches each config action: export goes
 * to ConfigExportAsync, schema and validate are handled with ConfigSchema, plan and apply go to
 * ConfigPlanOrApplyAsync, and the backup-family actions go to RunConfigAsync. With JsonOutput set,
 * raw server JSON is printed in place of tables.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Sieve;

namespace Evribex.Server.Cli;

/// <summary>
/// The operator CLI: a thin remote client of the administration API.
/// </summary>
public static partial class EvribexCliRunner
{
    private const string DefaultPassphraseEnv = "EVRIBEX_BACKUP_PASSPHRASE";
    private const string SetupTokenEnv = "EVRIBEX_SETUP_TOKEN";

    // ───────────────────── Backup ─────────────────────

    private static async Task<int> ExecuteBackupAsync(
        HttpClient client, string baseUrl, CliParsedOptions opts,
        TextWriter stdout, TextWriter stderr, Func<string, string> readEnv, CancellationToken ct)
    {
        var api = baseUrl + "/api/admin/protect/backups";
        // A missing first positional becomes an empty string, which fails the check below and
        // gives the usage error with exit 2.
        var action = (opts.Positionals.FirstOrDefault() ?? string.Empty).ToLowerInvariant();
        if (action != "run" && action != "list" && action != "verify")
        {
            await stderr.WriteLineAsync("Usage: evribex-cli backup <run|list|verify> [options] (see evribex-cli help backup)");
            return 2;
        }

        // Resolve the target name → id from the configuration (it lives in the config document).
        var (cfgCode, cfg, _) = await CallApiAsync(HttpMethod.Get, api, null);
        // The GET of the backup configuration supplies the target list, so a failure here stops
        // every action; CallApiAsync has already printed the HTTP error.
        if (cfg == null || cfgCode >= 400) return 1;
        var targets = (cfg["targets"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // Without --target the first configured target is used; otherwise names match
        // case-insensitively, so "OFFSITE" selects a target named "offsite".
        var target = string.IsNullOrWhiteSpace(opts.Target)
            ? targets.FirstOrDefault()
            : targets.FirstOrDefault(t => string.Equals(t["name"]?.GetValue<string>(), opts.Target, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            await stderr.WriteLineAsync(targets.Count == 0
                ? "No backup target is configured (Admin > Sicherung & Wiederherstellung > Zeitpläne & Ziele)."
                : $"Unknown backup target '{opts.Target}'.");
            return 1;
        }

        var targetId = target["id"]!.GetValue<string>();
        // The display name falls back to the id when the target has no name.
        var targetName = target["name"]?.GetValue<string>() ?? targetId;

        switch (action)
        {
            case "list":
            {
                var (code, json, text) = await CallApiAsync(HttpMethod.Get, api + "/targets/" + targetId + "/versions", null);
                if (json == null || code >= 400) return 1;
                // In JSON mode the response body is printed unchanged, without the table
                // formatting or the row limit.
                if (opts.JsonOutput) { await stdout.WriteLineAsync(text); return 0; }

                var versions = (json["versions"] as JsonArray)?.OfType<JsonObject>() ?? [];
                // At most Limit rows are shown (100 by default), each with eight cells in the same
                // order as the header passed to WriteAlignedTable. STATE reads "warnings" as soon
                // as the warning count is above zero.
                var rows = versions.Take(opts.Limit ?? 100).Select(s => new[]
                {
                    s["id"]?.GetValue<string>() ?? "-",
                    s["type"]?.GetValue<string>() ?? "-",
                    s["scopeKind"]?.GetValue<string>() ?? "-",
                    s["blobs"]?.ToString() ?? "0",
                    s["newBlobs"]?.ToString() ?? "0",
                    FormatBytes(s["bytes"]?.GetValue<long>() ?? 0),
                    s["tables"]?.ToString() ?? "0",
                    (s["warnings"]?.GetValue<int>() ?? 0) > 0 ? "warnings" : "ok"
                }).ToList();
                await stdout.WriteLineAsync($"Target {targetName}");
                WriteAlignedTable(stdout, new[] { "VERSION", "TYPE", "SCOPE", "BLOBS", "NEW", "SIZE", "TABLES", "STATE" }, rows, opts.UseColor);
                return 0;
            }
            case "run":
            {
                var scope = ParseBackupScope(opts.Scope);
                // ParseBackupScope returns the server scope for a blank value, so a null here
                // means only a malformed --scope.
                if (scope == null)
                {
                    await stderr.WriteLineAsync("Invalid --scope: use server, domains:a.de,b.de or mailboxes:x@a.de,y@a.de");
                    return 2;
                }

                // --full selects a full backup; otherwise the run is incremental.
                var request = new JsonObject
                {
                    ["targetId"] = targetId,
                    ["type"] = opts.Full ? "full" : "incremental",
                    ["scope"] = scope
                };
                var (code, json, text) = await CallApiAsync(HttpMethod.Post, api + "/run", request);
                if (json == null || code >= 400) return 1;

                var runId = json["run"]?["id"]?.GetValue<string>() ?? string.Empty;
                // With NoWait the command returns right after the run has started and does not
                // poll.
                if (opts.NoWait) { await stdout.WriteLineAsync(opts.JsonOutput ? text : $"Backup started (run {runId})."); return 0; }

                // Poll the run until it is no longer running.
                JsonObject? run = null;
                // The first 10 polls wait 0.5 s and later ones 2 s, so the 86,400-iteration cap is
                // 5 s + 86,390 × 2 s ≈ 48 hours. Task.Delay honours ct, so cancelling ends the
                // wait with an OperationCanceledException.
                for (var i = 0; i < 86_400; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(i < 10 ? 0.5 : 2), ct);
                    var (rcode, rjson, _) = await CallApiAsync(HttpMethod.Get, api + "/runs/" + runId, null);
                    // Any failing poll ends the command with exit 1, even though the run itself
                    // may still be going on the server.
                    if (rjson == null || rcode >= 400) return 1;
                    run = rjson["run"] as JsonObject;
                    // Any status other than "running", including a missing run object, ends the
                    // loop.
                    if (run?["status"]?.GetValue<string>() != "running") break;
                }

                if (opts.JsonOutput)
                    await stdout.WriteLineAsync(run?.ToJsonString() ?? "{}");
                else if (run != null)
                {
                    var state = run["status"]?.GetValue<string>() ?? "-";
                    await stdout.WriteLineAsync("Version   " + (run["versionId"]?.GetValue<string>() ?? "-"));
                    // Counts are printed through JsonNode interpolation, so a missing field
                    // appears as empty text.
                    await stdout.WriteLineAsync($"Blobs     {run["blobCount"]} ({run["newBlobCount"]} new, {FormatBytes(run["newBlobBytes"]?.GetValue<long>() ?? 0)})");
                    await stdout.WriteLineAsync($"Tables    {run["tables"]}");
                    // Warnings and errors go to stderr, which keeps stdout limited to the summary
                    // lines.
                    foreach (var w in run["warnings"] as JsonArray ?? [])
                        await stderr.WriteLineAsync(Colorize("warning: ", "1;33", opts.UseColor) + w);
                    var error = run["error"]?.GetValue<string>();
                    if (error != null) await stderr.WriteLineAsync(Colorize("error: ", "1;31", opts.UseColor) + error);
                    await stdout.WriteLineAsync(state == "failed" ? Colorize("Backup FAILED.", "1;31", opts.UseColor) : Colorize("Backup " + state + ".", "1;32", opts.UseColor));
                }
                // The exit code is 1 only when the last seen status is "failed".
                return run?["status"]?.GetValue<string>() == "failed" ? 1 : 0;
            }
            default: // verify
            {
                // The version comes from the second positional; when none is given the field is
                // sent as JSON null.
                var request = new JsonObject { ["targetId"] = targetId, ["versionId"] = opts.Positionals.Skip(1).FirstOrDefault() };
                // --limit is reused here as the verification sampleSize.
                if (opts.Limit != null) request["sampleSize"] = opts.Limit.Value;
                if (opts.PassphraseEnv != null)
                {
                    // PassphraseEnv names an environment variable; its value is sent, not its
                    // name. An unset or blank value stops the command with exit 1 before any
                    // request is made.
                    var passphrase = NullIfBlank(readEnv(opts.PassphraseEnv));
                    if (passphrase == null) { await stderr.WriteLineAsync($"Environment variable '{opts.PassphraseEnv}' is not set."); return 1; }
                    request["passphrase"] = passphrase;
                }

                var (code, run, text) = await CallApiAsync(HttpMethod.Post, api + "/verify", request);
                if (run == null || code >= 400) return 1;
                var verified = run["result"] as JsonObject;

                if (opts.JsonOutput)
                    await stdout.WriteLineAsync(text);
                else if (verified != null)
                {
                    await stdout.WriteLineAsync("Target    " + targetName);
                    await stdout.WriteLineAsync("Version   " + (verified["versionId"]?.GetValue<string>() ?? "-"));
                    // " and decrypted" is appended only when the server reports a deep check.
                    await stdout.WriteLineAsync($"Blobs     {verified["blobsChecked"]} checked{(verified["deep"]?.GetValue<bool>() ?? false ? " and decrypted" : string.Empty)}");
                    await stdout.WriteLineAsync($"Tables    {verified["tablesChecked"]}");
                    // Three outcomes: true prints valid, false prints INVALID, and an absent or
                    // null value prints missing.
                    await stdout.WriteLineAsync("Signature " + (verified["signatureValid"]?.GetValue<bool>() switch { true => "valid", false => "INVALID", _ => "missing" }));
                    foreach (var p in verified["problems"] as JsonArray ?? [])
                        await stderr.WriteLineAsync(Colorize("problem: ", "1;31", opts.UseColor) + p);
                    await stdout.WriteLineAsync(run["ok"]?.GetValue<bool>() == true ? Colorize("RESULT: OK", "1;32", opts.UseColor) : Colorize("RESULT: PROBLEMS FOUND", "1;31", opts.UseColor));
                }
                // The exit code depends only on the top-level ok flag; a missing flag counts as
                // failure.
                return run["ok"]?.GetValue<bool>() == true ? 0 : 1;
            }
        }

        // Local helper that captures client, opts, stderr and ct. A non-success response prints
        // the error and returns its status with null JSON. An empty or non-object success body
        // also yields null, which callers treat as failure. JsonNode.Parse throws on a body that
        // is not valid JSON.
        async Task<(int Code, JsonObject? Json, string Text)> CallApiAsync(HttpMethod method, string url, JsonObject? body)
        {
            using var request = BuildRequest(method, url, opts);
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await SendAsync(client, request, opts, stderr, ct);
            if (!response.IsSuccessStatusCode)
            {
                await WriteHttpErrorAsync(response, stderr, ct);
                return ((int)response.StatusCode, null, string.Empty);
            }
            var text = await response.Content.ReadAsStringAsync(ct);
            var json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
            return ((int)response.StatusCode, json, text);
        }
    }

    /// <summary>--scope server | domains:a.de,b.de | mailboxes:a@d.de,b@d.de</summary>
    private static JsonObject? ParseBackupScope(string? s)
    {
        // A blank value, or "server" in any casing, selects the whole-server scope.
        if (string.IsNullOrWhiteSpace(s) || s.Trim().Equals("server", StringComparison.OrdinalIgnoreCase))
            return new JsonObject { ["kind"] = "server" };

        var colon = s.IndexOf(':');
        // No colon, or a colon at position 0 with no kind before it, makes the value invalid.
        if (colon <= 0) return null;
        var kind = s[..colon].Trim().ToLowerInvariant();
        // Entries are trimmed and empty ones dropped, so "domains: a.de, ,b.de" yields
        // ["a.de","b.de"]; a list left empty is rejected below.
        var items = new JsonArray(s[(colon + 1)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        if (items.Count == 0) return null;
        // Singular and plural kinds are both accepted, but the emitted kind is always plural; any
        // other kind returns null.
        return kind switch
        {
            "domains" or "domain" => new JsonObject { ["kind"] = "domains", ["domains"] = items },
            "mailboxes" or "mailbox" => new JsonObject { ["kind"] = "mailboxes", ["mailboxes"] = items },
            _ => null
        };
    }

    /// <summary>
    /// Binary units: 1,610,612,736 bytes prints "1.5 GB" and 2,048 prints "2 KB". Values below 1 MB
    /// are always shown in KB, and negative values are clamped to 0 KB.
    /// </summary>
    private static string FormatBytes(long b) =>
        b >= 1024L * 1024 * 1024 ? $"{b / 1024.0 / 1024 / 1024:0.0} GB" :
        b >= 1024L * 1024 ? $"{b / 1024.0 / 1024:0.0} MB" : $"{Math.Max(0, b) / 1024.0:0} KB";

    // ───────────────────── Config ─────────────────────

    private static async Task<int> ExecuteConfigAsync(
        HttpClient client, string baseUrl, CliParsedOptions opts,
        TextReader stdin, TextWriter stdout, TextWriter stderr, Func<string, string> readEnv, bool stdinIsScripted, CancellationToken ct)
    {
        // An empty or unknown action falls through to the usage message with exit 2.
        var action = (opts.Positionals.FirstOrDefault() ?? string.Empty).ToLowerInvariant();
        var api = baseUrl + "/api/v1/config";

        switch (action)
        {
            case "export":
                return await ConfigExportAsync(client, api, opts, stdout, stderr, ct);
            case "schema":
                // The schema is built from the registered handlers, and this action makes no HTTP
                // request.
                await stdout.WriteLineAsync(ConfigSchema.Build(ConfigHandlers.All()));
                return 0;
            case "validate":
                // Purely local: parse the documents, check kinds/fields/references, no server call.
                var (vset, _, verr) = await LoadConfigFilesAsync(opts, stdin, stderr, ct);
                if (vset == null) return verr;
                // Handlers are keyed by Kind with ordinal comparison; ToDictionary throws if two
                // handlers share a kind.
                var issues = ConfigSchema.ValidateStructure(vset, ConfigHandlers.All().ToDictionary(h => h.Kind, StringComparer.Ordinal));
                foreach (var issue in issues)
                    await stderr.WriteLineAsync(Colorize(issue.Severity == "error" ? "error: " : "warning: ",
                        issue.Severity == "error" ? "1;31" : "1;33", opts.UseColor) + issue);
                // Only issues with severity "error" affect the exit code; warnings are printed but
                // the command can still return 0.
                var errors = issues.Count(i => i.Severity == "error");
                await stdout.WriteLineAsync(errors == 0
                    ? Colorize($"Valid: {vset.Resources.Count} document(s).", "32", opts.UseColor)
                    : Colorize($"{errors} error(s) in {vset.Resources.Count} document(s).", "1;31", opts.UseColor));
                return errors == 0 ? 0 : 1;
            case "plan":
            case "apply":
                // Changes are applied only for "apply" without DryRun, so "apply --dry-run" takes
                // the same path as "plan".
                return await ConfigPlanOrApplyAsync(client, api, opts, stdin, stdout, stderr, readEnv, stdinIsScripted, apply: action == "apply" && !opts.DryRun, ct);
            case "history":
            {
                // The history request asks for 20 entries unless --limit is given.
                using var request = BuildRequest(HttpMethod.Get, $"{api}/history?limit={opts.Limit ?? 20}", opts);
                using var response = await SendAsync(client, request, opts, stderr, ct);
                if (!response.IsSuccessStatusCode) { await WriteHttpErrorAsync(response, stderr, ct); return 1; }
                var text = await response.Content.ReadAsStringAsync(ct);
                if (opts.JsonOutput) { await stdout.WriteLineAsync(text); return 0; }
                var rows = new List<string[]>();
                // A body with no entries array produces an empty table rather than an error.
                foreach (var e in (JsonNode.Parse(text)?["entries"] as JsonArray)?.OfType<JsonObject>() ?? [])
                    rows.Add(new[]
                    {
                        e["atUtc"]?.GetValue<string>() ?? "-",
                        e["actor"]?.GetValue<string>() ?? "-",
                        (e["ok"]?.GetValue<bool>() ?? false) ? "ok" : "failed",
                        e["detail"]?.GetValue<string>() ?? string.Empty
                    });
                WriteAlignedTable(stdout, ["WHEN (UTC)", "BY", "RESULT", "CHANGES"], rows, opts.UseColor);
                return 0;
            }
            case "backup":
            case "import":
            case "list":
            case "diff":
            case "backups":
            case "restore":
                // Each backup-family action is passed through with the /backups endpoint as its
                // base URL.
                return await RunConfigAsync(action, opts, api + "/backups", client, stdout, stderr, stdin, stdinIsScripted, readEnv, ct);
            default:
                await stderr.WriteLineAsync("Usage: evribex-cli config <export|validate|plan|apply|history|schema|backup|list|diff|restore|import> [options]. Run 'evribex-cli help config'.");
                return 2;
        }
    }

    private static async Task<int> ConfigExportAsync(
        HttpClient client, string api, CliParsedOptions opts, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        var query = new List<string>();
        // The areas value is URL-escaped so commas or spaces reach the server intact.
        if (!string.IsNullOrWhiteSpace(opts.Areas)) query.Add("areas=" + Uri.EscapeDataString(opts.Areas!));
        var split = !string.IsNullOrWhiteSpace(opts.SplitDir);
        // split=true asks the server for a files array in place of a single document.
        if (split) query.Add("split=true");

        var request = BuildRequest(HttpMethod.Get, api + "/export" + (query.Count > 0 ? "?" + string.Join('&', query) : string.Empty), opts);
        using (request)
        {
            using var response = await SendAsync(client, request, opts, stderr, ct);
            if (!response.IsSuccessStatusCode) { await WriteHttpErrorAsync(response, stderr, ct); return 1; }
            var body = await response.Content.ReadAsStringAsync(ct);

            if (split)
            {
                var dir = Path.GetFullPath(opts.SplitDir!);
                Directory.CreateDirectory(dir);
                var count = 0;
                foreach (var f in (JsonNode.Parse(body)?["files"] as JsonArray)?.OfType<JsonObject>() ?? [])
                {
                    // Only the last path component of each name is kept, so every file is written
                    // directly into dir. A file without a name becomes config.yaml, and a repeated
                    // name overwrites the earlier file.
                    var name = Path.GetFileName(f["name"]?.GetValue<string>() ?? "config.yaml");
                    // Files are written as UTF-8 without a byte-order mark.
                    await File.WriteAllTextAsync(Path.Combine(dir, name), f["content"]?.GetValue<string>() ?? string.Empty, new UTF8Encoding(false), ct);
                    count++;
                }
                // Status messages go to stderr, so stdout carries only exported content.
                await stderr.WriteLineAsync($"Wrote {count} file(s) to {dir}.");
                return 0;
            }

            // Output goes to the split directory if one is given, else to --output, else to
            // stdout.
            if (!string.IsNullOrWhiteSpace(opts.OutputPath))
            {
                var path = Path.GetFullPath(opts.OutputPath);
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(path, body, new UTF8Encoding(false), ct);
                await stderr.WriteLineAsync("Configuration written to " + path + ".");
                return 0;
            }

            // WriteAsync passes the body through exactly, without adding a trailing newline.
            await stdout.WriteAsync(body);
            return 0;
        }
    }
}
