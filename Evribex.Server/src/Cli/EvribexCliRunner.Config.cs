/*
 * Runs the `config` verbs by turning each action into calls to the admin backup API and mapping
 * the result to an exit code: 0 for success, 1 for failure, and 2 for usage errors, an unknown
 * action or a restore dry run that found changes. Every case except import goes through the local
 * SendAsync, which sends an optional JSON body, reports HTTP errors to stderr and returns the
 * status, the parsed object and the raw text. Restore always previews with dryRun true first, then
 * applies the same body with dryRun false after confirmation. The passphrase is read once, before
 * the switch, and is shared by backup and restore.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core;
using Evribex.Protocols;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>
    /// Runs one `config` subcommand (backup, list, diff, restore, import) against
    /// the admin backup endpoints below <paramref name="api"/>.
    /// </summary>
    private static async Task<int> RunConfigAsync(string action, CliParsedOptions opts, string api, HttpClient client,
        TextWriter stdout, TextWriter stderr, TextReader stdin, bool stdinIsScripted,
        Func<string, string?> readEnv, CancellationToken ct)
    {
        // The variable named by --passphrase-env is used, or DefaultPassphraseEnv if none is
        // named; a blank value becomes null.
        string? passphrase = NullIfBlank(readEnv(opts.PassphraseEnv ?? DefaultPassphraseEnv));
        // Only an explicitly named variable that is unset is an error; an unset default variable
        // just leaves passphrase null and the run continues.
        if (opts.PassphraseEnv != null && passphrase == null)
        {
            await stderr.WriteLineAsync($"Environment variable '{opts.PassphraseEnv}' is not set.");
            return 1;
        }

        switch (action)
        {
            case "backup":
                {
                    var body = new JsonObject { ["label"] = opts.Label };
                    // Backup sends the passphrase only when the variable was named explicitly,
                    // while restore sends any non-null passphrase, including one from the default
                    // variable.
                    if (passphrase != null && opts.PassphraseEnv != null)
                    {
                        body["passphrase"] = passphrase;
                    }

                    var (code, json, text) = await SendAsync(HttpMethod.Post, api, body);
                    // SendAsync has already written any HTTP error, so this only sets the exit
                    // code; a success response whose body is not a JSON object also counts as
                    // failure.
                    if (json is null || code >= 400)
                    {
                        return 1;
                    }

                    // A missing id becomes the empty string, which skips the download below and
                    // prints "Backup  created." with an empty id.
                    var versionId = json["version"]?["id"]?.GetValue<string>() ?? string.Empty;
                    if (json["warning"]?.GetValue<string>() is { } warning)
                    {
                        await stderr.WriteLineAsync(Colorize("warning: ", "1;33", opts.UseColor) + warning);
                    }

                    // A failed download returns its own code before any success output, even
                    // though the backup already exists on the server.
                    if (!string.IsNullOrWhiteSpace(opts.OutputPath) && versionId.Length > 0)
                    {
                        var download = await DownloadBackupAsync(client, api, versionId, opts.OutputPath!, opts, stderr, ct);
                        if (download != 0)
                        {
                            return download;
                        }
                    }

                    if (opts.JsonOutput)
                    {
                        await stdout.WriteLineAsync(text);
                    }
                    else
                    {
                        await stdout.WriteLineAsync(Colorize($"Backup {versionId} created.", "1;32", opts.UseColor));
                    }

                    return 0;
                }
            case "list":
            case "backups":
                {
                    var (code, json, text) = await SendAsync(HttpMethod.Get, api, null);
                    if (json is null || code >= 400)
                    {
                        return 1;
                    }

                    if (opts.JsonOutput)
                    {
                        await stdout.WriteLineAsync(text);
                    }
                    else
                    {
                        // The warning goes to stderr so the table on stdout stays clean; it is
                        // shown when the settings object is missing or keyConfigured is anything
                        // but true.
                        if (json["settings"] is not { } settings || settings["keyConfigured"]?.GetValue<bool>() != true)
                        {
                            await stderr.WriteLineAsync(Colorize("warning: ", "1;33", opts.UseColor) + "no backup key is set up; secrets are not in automatic backups (Admin > Sicherung & Wiederherstellung).");
                        }

                        var rows = new List<string[]>();
                        var versions = json["backups"] as JsonArray ?? new JsonArray();
                        // At most opts.Limit rows are shown, 100 when unset; array entries that
                        // are not JSON objects are skipped.
                        foreach (var version in System.Linq.Enumerable.Take(versions.OfType<JsonObject>(), opts.Limit ?? 100))
                        {
                            rows.Add(new[]
                            {
                                version["id"]?.GetValue<string>() ?? "-",
                                version["reason"]?.GetValue<string>() ?? "-",
                                version["scope"]?.GetValue<string>() == "tenant" ? "tenant " + version["tenantSlug"]?.GetValue<string>() : "server",
                                (version["secretsIncluded"]?.GetValue<bool>() ?? false) ? "yes" : "no",
                                version["createdBy"]?.GetValue<string>() ?? "-",
                                version["label"]?.GetValue<string>() ?? string.Empty,
                            });
                        }
                        WriteAlignedTable(stdout, new[] { "ID", "REASON", "SCOPE", "SECRETS", "BY", "LABEL" }, rows, opts.UseColor);
                    }

                    return 0;
                }
            case "diff":
                {
                    // The from-id is positional index 1; without it the command fails as a usage
                    // error with exit 2.
                    if (Arg(1).Length == 0)
                    {
                        await stderr.WriteLineAsync("Usage: evribex-cli config diff <from-id> [<to-id>|current]");
                        return 2;
                    }

                    // The target defaults to "current", and both ids are URL-escaped before they
                    // go into the query string.
                    var toId = Arg(2).Length > 0 ? Arg(2) : "current";
                    var (code, json, text) = await SendAsync(HttpMethod.Get, $"{api}/diff?from={Uri.EscapeDataString(Arg(1))}&to={Uri.EscapeDataString(toId)}", null);
                    if (json is null || code >= 400)
                    {
                        return 1;
                    }

                    if (opts.JsonOutput)
                    {
                        await stdout.WriteLineAsync(text);
                    }
                    else
                    {
                        // A missing or non-array "changes" field is treated as no changes, which
                        // prints the "No differences" line.
                        var changes = (json["changes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                        await WriteBackupChangesAsync(stdout, changes, opts.UseColor);
                        await stdout.WriteLineAsync(changes.Count == 0
                            ? Colorize($"No differences between {Arg(1)} and {toId}.", "1;32", opts.UseColor)
                            : Colorize($"{changes.Count} difference(s) from {Arg(1)} to {toId}.", "1", opts.UseColor));
                    }

                    return 0;
                }
            case "restore":
                {
                    var id = Arg(1);
                    if (id.Length == 0)
                    {
                        await stderr.WriteLineAsync("Usage: evribex-cli config restore <id> [--sections a,b] [--domain d] [--prune] [--dry-run] [--yes]");
                        return 2;
                    }

                    // Optional fields are left out of the body entirely instead of being sent as
                    // false or empty, and an empty --sections list or --domain is treated as
                    // absent. dryRun is always sent.
                    JsonObject RestoreBody(bool dryRun)
                    {
                        var body = new JsonObject();
                        if (opts.Sections is { Length: > 0 } sections)
                        {
                            body["sections"] = new JsonArray(sections.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => JsonValue.Create(s)).ToArray());
                        }

                        if (opts.Domain is { Length: > 0 } domain)
                        {
                            body["domain"] = domain;
                        }

                        if (opts.Prune)
                        {
                            body["prune"] = true;
                        }

                        // The server takes a missing dryRun as a preview, so the apply sends
                        // false.
                        body["dryRun"] = dryRun;

                        if (passphrase != null)
                        {
                            body["passphrase"] = passphrase;
                        }

                        return body;
                    }

                    // The first request is always a preview, even without --dry-run, so the
                    // changes can be shown before anything is applied.
                    var (code, result, rawBody) = await SendAsync(HttpMethod.Post, $"{api}/{Uri.EscapeDataString(id)}/restore", RestoreBody(true));
                    // The HTTP status is not checked yet, so an error response that still carries
                    // JSON can be printed by WriteRestoreResultAsync below.
                    if (result is null)
                    {
                        return 1;
                    }

                    // With --json --dry-run the raw preview is printed and the exit code comes
                    // from "ok" and HasRealChanges alone: ok with changes gives 2, ok without
                    // changes gives 0, anything else gives 1.
                    if (opts.JsonOutput && opts.DryRun)
                    {
                        await stdout.WriteLineAsync(rawBody);
                        return result["ok"]?.GetValue<bool>() == true ? (HasRealChanges(result) ? 2 : 0) : 1;
                    }

                    if (!opts.JsonOutput)
                    {
                        await WriteRestoreResultAsync(stdout, stderr, result, opts.UseColor);
                    }

                    // Failure means "ok" is not true or the status is 400 or higher.
                    if (result["ok"]?.GetValue<bool>() != true || code >= 400)
                    {
                        return 1;
                    }
                    // Exit 2 lets scripts tell "changes pending" apart from "nothing to do" (0)
                    // and from failure (1).
                    if (opts.DryRun)
                    {
                        return HasRealChanges(result) ? 2 : 0;
                    }

                    if (!HasRealChanges(result))
                    {
                        await stdout.WriteLineAsync("Nothing to restore.");
                        return 0;
                    }

                    // Without --yes, a scripted or redirected stdin cannot answer the prompt, so
                    // the restore is refused; otherwise only "yes" is accepted, trimmed and in any
                    // case, and end of input (a null answer) cancels.
                    if (!opts.Yes)
                    {
                        if (stdinIsScripted || Console.IsInputRedirected)
                        {
                            await stderr.WriteLineAsync("Refusing to restore without confirmation: pass --yes (non-interactive run).");
                            return 1;
                        }

                        await stdout.WriteAsync("Restore these changes? Type 'yes' to continue: ");
                        var answer = await stdin.ReadLineAsync(ct);
                        if (!string.Equals(answer?.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
                        {
                            await stdout.WriteLineAsync("Cancelled, nothing changed.");
                            return 1;
                        }
                    }

                    // The apply request is built by the same RestoreBody as the preview, so
                    // sections, domain and prune match what was shown; only dryRun differs.
                    var (applyCode, apply, applyBody) = await SendAsync(HttpMethod.Post, $"{api}/{Uri.EscapeDataString(id)}/restore", RestoreBody(false));
                    if (apply is null)
                    {
                        return 1;
                    }
                    // In JSON mode the apply result is printed raw and only "ok" decides the exit
                    // code.
                    if (opts.JsonOutput)
                    {
                        await stdout.WriteLineAsync(applyBody);
                        return apply["ok"]?.GetValue<bool>() == true ? 0 : 1;
                    }
                    if (apply["ok"]?.GetValue<bool>() != true)
                    {
                        await stderr.WriteLineAsync(Colorize("Restore failed: " + (apply["error"]?.GetValue<string>() ?? "unknown error"), "1;31", opts.UseColor));
                        return 1;
                    }
                    // The snapshot sentence is appended only when the server returns
                    // safetySnapshotId.
                    await stdout.WriteLineAsync(Colorize("Restore complete.", "1;32", opts.UseColor)
                        + (apply["safetySnapshotId"]?.GetValue<string>() is { } safetyId
                            ? $" The state before it is saved as {safetyId}."
                            : string.Empty));
                    // A restartRequired flag prints a notice after the success line but does not
                    // change the exit code.
                    if (apply["restartRequired"]?.GetValue<bool>() == true)
                    {
                        await stdout.WriteLineAsync(Colorize("Some files take effect after the next restart of the server.", "1;33", opts.UseColor));
                    }
                    return 0;
                }
            case "import":
                {
                    // The file comes from -f, or else from positional index 1; a missing path or a
                    // file that does not exist is a usage error.
                    var file = opts.FilePath ?? (Arg(1).Length > 0 ? Arg(1) : null);
                    if (file == null || !File.Exists(file))
                    {
                        await stderr.WriteLineAsync("Usage: evribex-cli config import -f <backup.zip>");
                        return 2;
                    }
                    // Import posts the raw zip bytes instead of a JSON body, so it builds and
                    // sends its request directly rather than through the local SendAsync. The
                    // whole file is read into memory first.
                    using var request = BuildRequest(HttpMethod.Post, $"{api}/import", opts);
                    request.Content = new ByteArrayContent(await File.ReadAllBytesAsync(file, ct));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    using var response = await EvribexCliRunner.SendAsync(client, request, opts, stderr, ct);
                    if (!response.IsSuccessStatusCode)
                    {
                        await WriteHttpErrorAsync(response, stderr, ct);
                        return 1;
                    }
                    var text = await response.Content.ReadAsStringAsync(ct);
                    if (opts.JsonOutput)
                    {
                        await stdout.WriteLineAsync(text);
                    }
                    else
                    {
                        // When the response has no version id, the message becomes "Imported
                        // backup ." with an empty id.
                        await stdout.WriteLineAsync(Colorize("Imported backup " + JsonNode.Parse(text)?["version"]?["id"]?.GetValue<string>() + ".", "1;32", opts.UseColor));
                    }
                    return 0;
                }
            // An unknown action returns 2 without writing anything.
            default:
                return 2;
        }

        // Positions past the end give the empty string, so callers test Length instead of checking
        // for null.
        string Arg(int index) => index < opts.Positionals.Count ? opts.Positionals[index] : string.Empty;

        // HTTP errors are reported here but not thrown, so each caller decides what to do from the
        // status code and the parsed object.
        async Task<(int Code, JsonObject? Json, string Text)> SendAsync(HttpMethod method, string url, JsonObject? body)
        {
            using var request = BuildRequest(method, url, opts);
            if (body != null)
            {
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }

            using var response = await EvribexCliRunner.SendAsync(client, request, opts, stderr, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonObject? json = null;
            try
            {
                // A body that is not valid JSON, or that is JSON but not an object, leaves json
                // null; Text still holds the raw body either way.
                json = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
            }

            // The error is written here, so callers that return 1 after a failed request do not
            // print it again.
            if (!response.IsSuccessStatusCode)
            {
                await WriteHttpErrorAsync(response, stderr, ct);
            }

            return ((int)response.StatusCode, json, text);
        }
    }
}
