/*
 * Runs a setup restore against a fresh server through its HTTP setup API. It checks the arguments
 * and the passphrase, then probes /status. It then either uploads, previews and applies a
 * configuration backup, or, when the server reports the configuration already restored, goes
 * straight to the data step. A data restore is started and polled until it leaves "running", and
 * /finish is then called with a restart flag. The local functions Req, BackupBody and SendAsync
 * share the captured setup URL, setup token, passphrase and options. Exit codes are 0 for success,
 * 1 for failure or cancellation, and 2 for usage errors or, in dry runs, pending changes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>
    /// "setup restore": restores a fresh installation from a configuration backup (--config)
    /// and, with --data, from a data backup, through the setup API of the server.
    /// </summary>
    private static async Task<int> RunSetupAsync(
        HttpClient client, CliParsedOptions opts, string baseUrl, Func<string, string?> readEnv,
        TextWriter stdout, TextWriter stderr, TextReader stdin, bool stdinIsScripted,
        CancellationToken ct)
    {
        // Only the first positional argument is read as the subcommand; a missing one becomes an
        // empty string, which fails the check, prints help and returns 2.
        var command = (opts.Positionals.FirstOrDefault() ?? string.Empty).ToLowerInvariant();
        if (command is not "restore")
        {
            WriteSetupHelp(stderr);
            return 2;
        }

        // --config takes precedence over the file path option. Without a path, a data location
        // alone lets the run continue; with a path, the file must exist. With neither a path nor a
        // data location, configPath is null, so the message asks for --config.
        var configPath = opts.ConfigPackage ?? opts.FilePath;
        if (string.IsNullOrWhiteSpace(configPath)
                ? string.IsNullOrWhiteSpace(opts.InlineJsonData)
                : !File.Exists(configPath))
        {
            await stderr.WriteLineAsync(configPath is null
                ? "Give the configuration backup with --config <backup.zip>."
                : "File not found: " + configPath);
            return 2;
        }

        // A blank value counts as unset. Only an explicitly named variable that is unset stops the
        // run; an unset default variable only leads to the secrets warning after upload.
        var passphrase = NullIfBlank(readEnv(opts.PassphraseEnv ?? DefaultPassphraseEnv));
        if (opts.PassphraseEnv is { } missPass && passphrase is null)
        {
            await stderr.WriteLineAsync("Environment variable '" + missPass + "' is not set.");
            return 1; // before any server call
        }

        // The token is optional; Req adds it as a header to every request only when it is present.
        var setupToken = NullIfBlank(readEnv(SetupTokenEnv));
        var api = baseUrl + "/api/setup";
        (var probe, var probeBody) = await SendAsync(Req(HttpMethod.Get, "/status"));
        // Anything but a literal true stops here, including a missing key and the ok=false object
        // SendAsync returns when the server is unreachable.
        if (probeBody?["available"]?.GetValue<bool>() != true)
        {
            await stderr.WriteLineAsync("This server is already set up: 'setup restore' only works on a fresh " +
                "installation before the first sign-in. Use 'evribex-cli config import' and 'config restore' instead.");
            return 1;
        }

        var phase = probeBody?["phase"]?.GetValue<string>();
        // The configuration step is skipped only when the server is in phase "restored", a data
        // location was given and no config path was given.
        var configRestored = phase == "restored" && !string.IsNullOrWhiteSpace(opts.InlineJsonData) && configPath is null;
        if (phase != "fresh" && !configRestored)
        {
            await stderr.WriteLineAsync("The configuration of this installation was already restored; run " +
                "'setup restore --data <location>' without --config to restore the data, or finish the wizard at /setup/.");
            return 1;
        }

        // Reached when the phase is "fresh" but only a data location was given.
        if (!configRestored && configPath is null)
        {
            await stderr.WriteLineAsync("Give the configuration backup with --config <backup.zip>.");
            return 2;
        }

        // Seeding result gives the later restartRequired check and the JSON output an object when
        // step 1 is skipped.
        JsonObject? result = configRestored
            ? new JsonObject { ["ok"] = true, ["restartRequired"] = false }
            : null;

        // Step 1: the signed configuration backup.
        if (!configRestored)
        {
            var upload = Req(HttpMethod.Post, "/restore/upload");
            // The whole backup is read into memory and sent as application/zip.
            upload.Content = new ByteArrayContent(await File.ReadAllBytesAsync(configPath!, ct));
            upload.Content!.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            (var uploaded, var uploadBody) = await SendAsync(upload);
            // Status 0 comes from SendAsync's catch block, meaning no HTTP response was received.
            if (uploadBody is null || uploaded is 0 or >= 400 || uploadBody["ok"]?.GetValue<bool>() == false)
            {
                await stderr.WriteLineAsync(Colorize("Upload failed: " + (uploadBody?["message"]?.GetValue<string>() ?? "unknown error"),
                    "1;31", opts.UseColor));
                return 1;
            }

            await stdout.WriteLineAsync($"Backup {uploadBody["id"]?.GetValue<string>()} from " +
                $"{uploadBody["createdUtc"]} (server {uploadBody["serverVersion"]?.GetValue<string>()}, by {uploadBody["createdBy"]?.GetValue<string>()}).");
            // This is only a warning; the restore continues without the secrets.
            if (uploadBody["secretsIncluded"]?.GetValue<bool>() is true && passphrase is null)
            {
                await stderr.WriteLineAsync(Colorize("warning: ", "1;33", opts.UseColor)
                    + "no passphrase in " + (opts.PassphraseEnv ?? DefaultPassphraseEnv) +
                    ": DKIM keys, passwords, certificates and server-secret.key are not restored; " +
                    "older data backups and mailbox restores will then fail their signature checks.");
            }

            var request = Req(HttpMethod.Post, "/restore/preview");
            // Preview and apply receive identical bodies, because both are built by BackupBody.
            request.Content = new StringContent(BackupBody().ToJsonString(), Encoding.UTF8, "application/json");
            (var previewStatus, var preview) = await SendAsync(request);
            if (preview is null)
            {
                return 1;
            }

            // A JSON dry run prints the raw preview before any status check. It returns 1 when the
            // preview is not ok, 2 when it is ok with real changes, and 0 when there is nothing to
            // change.
            if (opts.JsonOutput && opts.DryRun)
            {
                await stdout.WriteLineAsync(preview.ToJsonString());
                return preview["ok"]?.GetValue<bool>() == true
                    ? (HasRealChanges(preview) ? 2 : 0)
                    : 1;
            }

            if (!opts.JsonOutput)
            {
                await WriteRestoreResultAsync(stdout, stderr, preview, opts.UseColor);
            }

            // This check comes after printing, so the user sees the preview's own error details.
            if (preview["ok"]?.GetValue<bool>() != true || previewStatus >= 400)
            {
                return 1;
            }

            if (opts.DryRun)
            {
                return HasRealChanges(preview) ? 2 : 0;
            }

            if (!opts.Yes)
            {
                // Without --yes, a non-interactive run fails rather than blocking on a prompt that
                // nobody can answer.
                if (stdinIsScripted || Console.IsInputRedirected)
                {
                    await stderr.WriteLineAsync("Refusing to restore without confirmation: pass --yes (non-interactive run).");
                    return 1;
                }

                await stdout.WriteAsync("Restore this configuration onto the new server? Type 'yes' to continue: ");
                var typed = await stdin.ReadLineAsync(ct);
                // Only "yes" is accepted, trimmed and in any case; end of input (null) also
                // cancels.
                if (!string.Equals(typed?.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
                {
                    await stdout.WriteLineAsync("Cancelled, nothing changed.");
                    return 1;
                }
            }

            var apply = Req(HttpMethod.Post, "/restore/apply");
            apply.Content = new StringContent(BackupBody().ToJsonString(), Encoding.UTF8, "application/json");
            (var applyStatus, result) = await SendAsync(apply);
            if (result is null)
            {
                return 1;
            }

            if (result["ok"]?.GetValue<bool>() != true || applyStatus >= 400)
            {
                // The "error" field is preferred over "message".
                await stderr.WriteLineAsync(Colorize("Restore failed: " + ((result["error"] ?? result["message"])?.GetValue<string>() ?? "unknown error"),
                    "1;31", opts.UseColor));
                return 1;
            }

            await stdout.WriteLineAsync(Colorize("Configuration restored.", "1;32", opts.UseColor));
        }

        // Step 2: the data backup, if one was given with --data.
        var dataErrors = 0;
        var restartRequired = false;
        // The data backup location travels in InlineJsonData.
        if (!string.IsNullOrWhiteSpace(opts.InlineJsonData))
        {
            var data = Req(HttpMethod.Post, "/restore/data");
            data.Content = new StringContent(new JsonObject
            {
                ["location"] = opts.InlineJsonData,
                ["passphrase"] = passphrase,
                ["allowUnsigned"] = opts.AllowUnsigned
            }.ToJsonString(), Encoding.UTF8, "application/json");
            (_, var started) = await SendAsync(data);
            // A null response or a missing ok flag takes the failure branch.
            if (started?["ok"]?.GetValue<bool>() == true)
            {
                await stdout.WriteLineAsync(started["message"]?.GetValue<string>()
                    ?? "Data restore from " + opts.InlineJsonData + " started.");
                var lastLine = string.Empty;
                JsonObject? status = null;
                // This loop has no bound; it ends only when the state leaves "running", or through
                // cancellation in Task.Delay.
                for (var poll = 0; ; ++poll)
                {
                    (_, status) = await SendAsync(Req(HttpMethod.Get, "/restore/data/status"));
                    // A missing status, for example from an empty response, maps to "failed", so
                    // polling stops instead of spinning.
                    var state = status?["status"]?.GetValue<string>() ?? "failed";
                    var line = "  " + status?["phase"]?.GetValue<string>() + ": "
                               + status?["blobsDone"]?.GetValue<int>() + "/" + status?["blobsTotal"]?.GetValue<int>()
                               + " blob(s), units "
                               + string.Join(", ", status?["unitsDone"]?.AsArray().Select(u => u!.GetValue<string>()) ?? []);
                    // A progress line is printed only when it differs from the previous poll's, so
                    // repeated identical lines are suppressed.
                    if (line != lastLine && !opts.JsonOutput)
                    {
                        await stdout.WriteLineAsync(line);
                    }
                    lastLine = line;
                    if (state != "running")
                    {
                        // Any state other than "running" ends polling, but only "ok" counts as
                        // success.
                        if (status?["status"]?.GetValue<string>() == "ok")
                        {
                            await stdout.WriteLineAsync("  catalog " + (status["signingKeyId"]?.GetValue<string>() is { } keyId
                                ? "signed with key " + keyId + " (compare it with the key id shown in the admin of the old server)"
                                : "not signed (accepted with --allow-unsigned)"));
                            foreach (var item in status["summary"]?.AsArray() ?? new JsonArray())
                            {
                                await stdout.WriteLineAsync("  " + item!.GetValue<string>());
                            }
                            await stdout.WriteLineAsync(Colorize("Data restored.", "1;32", opts.UseColor));
                            // The data step's restart need is combined with the configuration
                            // step's need further down.
                            restartRequired = status["restartRequired"]?.GetValue<bool>() ?? false;
                        }
                        else
                        {
                            await stderr.WriteLineAsync(Colorize("Data restore failed: " + (status?["error"]?.GetValue<string>() ?? "unknown error")
                                + " Run the command again to continue.", "1;31", opts.UseColor));
                            // A data failure returns 1 before /finish, so the server stays in
                            // setup and the command can be rerun.
                            dataErrors = 1;
                        }

                        break;
                    }

                    // The delay grows by 250 ms per poll and is capped at 2000 ms: poll 0 waits
                    // 250 ms, and from poll 7 on every wait is 2000 ms.
                    await Task.Delay(Math.Min(250 * (poll + 1), 2000), ct);
                }
            }
            else
            {
                await stderr.WriteLineAsync(Colorize("Data restore failed: " + ((started?["error"] ?? started?["message"])?.GetValue<string>() ?? "unknown error"),
                    "1;31", opts.UseColor));
                dataErrors = 1;
            }
        }

        if (dataErrors != 0)
        {
            return dataErrors;
        }

        // result is non-null here because it is either the seeded object or an apply response, and
        // a null apply response already returned. A restart is pending if either step asked for
        // one.
        var pending = (result!["restartRequired"]?.GetValue<bool>() == true) | restartRequired;
        // --no-restart only stops the server from restarting itself; a pending restart is still
        // reported below.
        var shouldRestart = !opts.NoRestart & pending;
        var finish = Req(HttpMethod.Post, "/finish");
        finish.Content = new StringContent(new JsonObject { ["restart"] = shouldRestart }.ToJsonString(),
            Encoding.UTF8, "application/json");
        (var finishStatus, var finished) = await SendAsync(finish);
        // The check mirrors the upload check: no body, status 0, an HTTP error or ok=false all
        // fail.
        if (finished is null || finishStatus is 0 or >= 400 || finished["ok"]?.GetValue<bool>() == false)
        {
            await stderr.WriteLineAsync(Colorize("Finishing setup failed: " + (finished?["message"]?.GetValue<string>() ?? "unknown error"),
                "1;31", opts.UseColor));
            return 1;
        }
        // Only "service" or "supervisor" means the server restarts on its own; any other value,
        // including the "none" fallback, tells the user to restart it.
        var restart = finished?["restarting"]?.GetValue<string>() ?? "none";
        if (opts.JsonOutput)
        {
            // JSON output prints the apply result or the seeded object, not the data status or the
            // finish response.
            await stdout.WriteLineAsync(result.ToJsonString());
        }

        if (pending)
        {
            await stdout.WriteLineAsync(restart is "service" or "supervisor"
                ? "The server restarts now so the restored state files and data take effect."
                : Colorize("Restart the server now so the restored state files and data take effect.", "1;33", opts.UseColor));
        }

        await stdout.WriteLineAsync("Sign in with an administrator account of the restored server.");
        return 0;

        // Every path is relative to /api/setup on the base URL.
        HttpRequestMessage Req(HttpMethod method, string path)
        {
            var message = new HttpRequestMessage(method, api + path);
            if (setupToken is not null)
            {
                message.Headers.TryAddWithoutValidation("X-Evribex-Setup-Token", setupToken);
            }
            return message;
        }

        // A new object is built on each call, so the preview and apply requests each get their own
        // body.
        JsonObject BackupBody() => new JsonObject
        {
            ["passphrase"] = passphrase,
            ["prune"] = opts.Prune,
            ["allowUnsigned"] = opts.AllowUnsigned
        };

        // Never throws: any exception, including cancellation or a body that is not valid JSON,
        // yields status 0 with ok=false. An empty or non-object body is replaced by an ok=false
        // object.
        async Task<(int Status, JsonObject? Json)> SendAsync(HttpRequestMessage message)
        {
            try
            {
                using var response = await client.SendAsync(message, ct);
                var text = await response.Content.ReadAsStringAsync(ct);
                var json = string.IsNullOrWhiteSpace(text)
                    ? null
                    : JsonNode.Parse(text) as JsonObject;
                if (json is null)
                {
                    // A 404 on the status, upload, preview or apply endpoint is reported as a
                    // server without setup/restore support; other non-JSON replies report the URL
                    // and status code.
                    if ((int)response.StatusCode == 404 && message.RequestUri?.AbsolutePath is "/api/setup/status"
                        or "/api/setup/restore/upload" or "/api/setup/restore/preview" or "/api/setup/restore/apply")
                    {
                        json = new JsonObject
                        {
                            ["ok"] = false,
                            ["message"] = "This server does not provide the setup/restore endpoints " +
                                          "(needs Evribex 1.5.0 or newer on the server)."
                        };
                    }
                    else
                    {
                        json = new JsonObject
                        {
                            ["ok"] = false,
                            ["message"] = "Unexpected response from " + message.RequestUri + ": " + (int)response.StatusCode
                        };
                    }
                }
                // The HTTP status is returned alongside the body, so callers can check both the ok
                // flag and the status code.
                return ((int)response.StatusCode, json);
            }
            catch (Exception exception)
            {
                return (0, new JsonObject { ["ok"] = false, ["message"] = "Server not reachable: " + exception.Message });
            }
        }
    }
}
