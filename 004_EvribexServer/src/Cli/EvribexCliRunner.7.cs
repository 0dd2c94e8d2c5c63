using System.Collections.Frozen;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>
    /// Uses camelCase property names and no indentation.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    private static readonly HashSet<string> KnownArrayFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "members", "allowedCidrs", "dnsblZones", "allowedSendersOrDomains", "blockedSendersOrDomains",
        "strictThrottleDomains",
    };

    private static readonly HashSet<string> AlwaysStringFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwordPhc", "name", "slug", "email", "displayName", "label", "address", "target",
        "description", "senderAddress", "postmasterAddress", "dkimRsaSelector", "dkimEd25519Selector",
        "serverHostName", "subjectTagPrefix", "domain", "targetHost", "username",
    };

    private static readonly TimeSpan DefaultLiveSyncInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DefaultCutoverPoll = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CutoverWaitLimit = TimeSpan.FromHours(2);

    private static void WriteSetupHelp(TextWriter stdout)
    {
        stdout.WriteLine("USAGE: evribex-cli setup restore --config <backup.zip> [--data <location>] [--allow-unsigned] [--prune] [--dry-run] [--yes] [--no-restart]");
        stdout.WriteLine("Bare-metal recovery: a fresh installation (MSI, Docker, Linux) plus a configuration backup gives back the old server.");
        stdout.WriteLine("Only while the new server is uninitialized (nobody signed in yet). Set EVRIBEX_SETUP_TOKEN to the one-time setup");
        stdout.WriteLine("token from first-run/setup-token.txt in the data directory (needed also on the server itself unless Setup:TrustLoopback=true).");
        stdout.WriteLine();
        stdout.WriteLine("  --config FILE.zip      Configuration backup package (Admin > Sicherung & Wiederherstellung > Konfiguration, or config backup -o)");
        stdout.WriteLine("  --data LOCATION        Afterwards restore the data from this data backup location (directory, SMB share, S3 URL);");
        stdout.WriteLine("                         waits for it (blobs, database, state files, archive check). Without --config after a");
        stdout.WriteLine("                         configuration restore only the data step runs (again: present blobs are skipped)");
        stdout.WriteLine("                         SMB/UNC shares only when they are a configured backup target");
        stdout.WriteLine("  --allow-unsigned       Accept a data backup version without catalog signature (refused by default)");
        stdout.WriteLine("  --prune                Remove objects of the fresh installation that are not in the backup (e.g. the bootstrap domain)");
        stdout.WriteLine("  --dry-run              Only show what would be restored");
        stdout.WriteLine("  --no-restart           Do not restart the server afterwards (restored state files then wait for the next start)");
        stdout.WriteLine("  The passphrase or recovery key is read from EVRIBEX_BACKUP_PASSPHRASE (or --passphrase-env NAME).");
        stdout.WriteLine();
        stdout.WriteLine("Headless first start (Docker, Kubernetes, unattended MSI): set EVRIBEX_RESTORE_FROM=/path/backup.zip and");
        stdout.WriteLine("EVRIBEX_RESTORE_PASSPHRASE (optionally EVRIBEX_RESTORE_DATA_FROM, EVRIBEX_RESTORE_PRUNE=true); it is used on the very");
        stdout.WriteLine("first start of an empty installation only and ignored afterwards.");
        stdout.WriteLine();
        stdout.WriteLine("EXAMPLES:");
        stdout.WriteLine("  evribex-cli setup restore --config evribex-config-20261110T120000Z-a1b2c3.zip --dry-run");
        stdout.WriteLine("  EVRIBEX_BACKUP_PASSPHRASE=... evribex-cli setup restore --config backup.zip --yes");
    }

    /// <summary>
    /// Exit codes: 2 for usage errors or missing input, 1 for failed requests, aborts and restart
    /// timeouts, and 4 for blocking problems in the preview. Otherwise the result is the data
    /// restore's code or 0.
    /// </summary>
    private static async Task<int> ExecuteSetupAsync(HttpClient client, string baseUrl, CliParsedOptions opts, TextReader stdin, TextWriter stdout, TextWriter stderr, Func<string, string?> readEnv, bool stdinIsScripted, CancellationToken ct)
    {
        if (!string.Equals(opts.Subcommand, "restore", StringComparison.OrdinalIgnoreCase))
        {
            await stderr.WriteLineAsync("Unknown setup subcommand '" + (opts.Subcommand ?? "") + "'. Usage: setup restore.");
            return 2;
        }

        // Trimming the trailing slash keeps a base URL that ends in "/" from producing a double
        // slash.
        var api = baseUrl.TrimEnd('/') + "/api/v1/";
        // --config takes precedence over the generic file path option.
        var package = opts.ConfigPackage ?? opts.FilePath;
        // At least one of a package or --data is required. --data alone runs only the data
        // restore.
        if (string.IsNullOrWhiteSpace(package) && string.IsNullOrWhiteSpace(opts.RestoreSource))
        {
            await stderr.WriteLineAsync("Missing required --config <path to the configuration backup package> (or --data <data backup location> alone when the configuration is already restored).");
            return 2;
        }

        string? passphrase = null;
        // When --passphrase-env names a variable, EVRIBEX_BACKUP_PASSPHRASE is not read, even if
        // the named variable is empty.
        if (!string.IsNullOrWhiteSpace(opts.PassphraseEnv))
        {
            passphrase = readEnv(opts.PassphraseEnv);
        }
        else
        {
            passphrase = readEnv("EVRIBEX_BACKUP_PASSPHRASE");
        }

        // This is checked before any request, so a blank passphrase never reaches the server.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            await stderr.WriteLineAsync("Passphrase or recovery key missing — set EVRIBEX_BACKUP_PASSPHRASE (or --passphrase-env NAME). Empty passphrases are rejected.");
            return 2;
        }

        string? setupToken = NullIfBlank(readEnv("EVRIBEX_SETUP_TOKEN"));

        if (string.IsNullOrWhiteSpace(package))
        {
            // Data-only run: the new server already carries the old configuration, so only the data
            // workflow (/api/v1/restore/run) remains.
            var restorePath = api + "restore/run";
            // Status 0 means no HTTP response arrived. A body that is not a JSON object gives a
            // null Json after the status has been printed.
            async Task<(int Status, JsonObject? Json)> runRestore(JsonObject body)
            {
                try
                {
                    using var req = BuildRequest(HttpMethod.Post, restorePath, opts);
                    req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
                    using var resp = await SendAsync(client, req, opts, stderr, ct);
                    var json = (await resp.Content.ReadAsStringAsync(ct)) is { } raw
                               && JsonNode.Parse(raw) is JsonObject j ? j : null;
                    if (json is null)
                    {
                        await stderr.WriteLineAsync($"Error (HTTP {(int)resp.StatusCode}): (no JSON body)");
                    }

                    return ((int)resp.StatusCode, json);
                }
                catch (HttpRequestException ex)
                {
                    await stderr.WriteLineAsync("Error: " + ex.Message);
                    return (0, null);
                }
            }

            return await RunDataRestoreAsync(runRestore, opts.RestoreSource!, passphrase, opts, stderr);
        }

        // The whole package is held in memory for the upload.
        var bytes = await File.ReadAllBytesAsync(package, ct);
        var content = new MultipartFormDataContent();
        content.Add(new StreamContent(new MemoryStream(bytes)), "file", Path.GetFileName(package));

        using var req = BuildRequest(HttpMethod.Post, api + "setup/restore", opts);
        req.Headers.Add("X-Evribex-Restore-Passphrase", passphrase);
        // The setup token header is added only when a token was found; otherwise the request goes
        // without it.
        if (setupToken is not null)
        {
            req.Headers.Add("X-Evribex-Setup-Token", setupToken);
        }

        req.Content = content;

        using var resp = await SendAsync(client, req, opts, stderr, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        JsonObject? json = null;
        // A body that is not valid JSON leaves json null instead of throwing, so the raw text can
        // still be shown.
        try { json = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }

        if (json is null)
        {
            await stderr.WriteLineAsync($"Error (HTTP {(int)resp.StatusCode}): {raw}");
            return resp.IsSuccessStatusCode ? 0 : 1;
        }

        if (!resp.IsSuccessStatusCode)
        {
            await stderr.WriteLineAsync($"Error (HTTP {(int)resp.StatusCode}): {json["message"]?.GetValue<string>() ?? json["error"]?.GetValue<string>() ?? raw}");
            return 1;
        }

        JsonArray? issues = json["issues"] as JsonArray;
        // Example: 2 entries in issues plus decryptionFailedUnitCount 1 gives 3, which later
        // blocks staging with exit 4.
        int problem = (issues is null ? 0 : issues.Count) + (json["decryptionFailedUnitCount"]?.GetValue<int>() ?? 0);

        // Pull the whole data backup as well (a configuration backup never contains blobs, databases or
        // the archive store — bare metal needs both halves).
        int dataExitCode = 0;
        // In this branch the data restore runs before the dry-run check, so a dry run returns this
        // step's exit code.
        bool hasData = !string.IsNullOrWhiteSpace(opts.RestoreSource);
        if (hasData)
        {
            Task<(int Status, JsonObject? Json)> runRestore(JsonObject body) => PostRestoreRunAsync(client, api + "restore/run", opts, body, stderr, ct);
            dataExitCode = await RunDataRestoreAsync(runRestore, opts.RestoreSource!, passphrase, opts, stderr);
        }

        // Whether this was a dry run is read from the server's dryRun field, not from the parsed
        // options.
        bool dryRun = json["dryRun"]?.GetValue<bool>() ?? false;
        if (dryRun)
        {
            return dataExitCode;
        }

        JsonNode? filtered = json["filtered"];
        int changed = json["changed"]?.GetValue<int>() ?? 0;
        var confirmation = json["confirmation"]?.GetValue<string>();
        // Any problem forces planned to 0. Otherwise administrator accounts are counted only when
        // a filter is present. Example: changed 5, filtered set and adminAccounts 2 gives 7; with
        // one issue it gives 0.
        int planned = problem > 0 ? 0 : changed + (filtered is not null ? (json["adminAccounts"]?.GetValue<int>() ?? 0) : 0);
        // neverApplied takes precedence over the filter. DeepEquals with null is true when
        // filtered is absent or a JSON null, and that case is reported as a full restore.
        var mode = json["neverApplied"]?.GetValue<bool>() == true ? "initial restore" : (JsonNode.DeepEquals(filtered, null) ? "full restore" : "subset restore");
        // "1" is the ANSI code for bold, "31" for red and "90" for grey.
        stdout.WriteLine(Colorize($"Fresh installation: {mode} — {planned} change{(planned == 1 ? "" : "s")}{(problem > 0 ? $", {problem} problem{(problem == 1 ? "" : "s")}" : string.Empty)}", "1", opts.UseColor));

        if (hasData)
        {
            stdout.WriteLine(Colorize("--data parallel: data backup is pulled after the configuration is staged (completion-marker-only backups cannot be read before the server is up).", "90", opts.UseColor));
        }

        foreach (var issue in issues?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            stdout.WriteLine(Colorize($"  [{issue["code"]?.GetValue<string>() ?? "?"}] {issue["message"]?.GetValue<string>() ?? ""}", "31", opts.UseColor));
        }

        // This returns before the confirmation prompt, so a server that already matches the
        // package needs no input.
        if (planned == 0 && problem == 0)
        {
            stdout.WriteLine("Nothing to stage — the server already matches the package.");
            return 0;
        }

        // Exit 4 keeps blocking preview problems apart from request failures and aborts, which
        // exit with 1.
        if (problem > 0)
        {
            stdout.WriteLine(Colorize("No runtime baseline (scheduled jobs / Russian postal registry) is available for restored rows — resolve the problems above before restoring.", "31", opts.UseColor));
            return 4;
        }

        // Without --yes, staging needs an interactive stdin and a confirmation string from the
        // server. A scripted stdin or a missing string ends with exit 1 and nothing staged.
        if (!opts.Yes)
        {
            if (!stdinIsScripted && confirmation is not null)
            {
                await stdout.WriteAsync($"To stage this restore type {confirmation}: ");
                var typed = (await stdin.ReadLineAsync(ct))?.Trim();
                // One prompt plus up to three retries, four inputs in all. The typed text is
                // trimmed and compared ordinally, and end of input reads as null, which never
                // matches.
                for (int attempt = 1; !string.Equals(typed, confirmation, StringComparison.Ordinal) && attempt <= 3; attempt++)
                {
                    await stderr.WriteLineAsync("Confirmation did not match.");
                    await stdout.WriteAsync($"To stage this restore type {confirmation}: ");
                    typed = (await stdin.ReadLineAsync(ct))?.Trim();
                }

                if (!string.Equals(typed, confirmation, StringComparison.Ordinal))
                {
                    await stderr.WriteLineAsync("Aborted — nothing staged.");
                    return 1;
                }
            }
            else
            {
                await stderr.WriteLineAsync("Confirmation required; re-run with --yes.");
                return 1;
            }
        }

        // The passphrase and setup token travel in the body as well as in the headers. scope
        // defaults to "all", and restart is the inverse of --no-restart.
        var stageBody = new JsonObject
        {
            ["passphrase"] = passphrase,
            ["scope"] = opts.Scope ?? "all",
            ["prune"] = opts.Prune,
            ["restart"] = !opts.NoRestart,
            ["force"] = opts.Force,
            ["confirmation"] = confirmation,
        };
        if (setupToken is not null)
        {
            stageBody["setupToken"] = setupToken;
        }

        using var stageReq = BuildRequest(HttpMethod.Post, api + "setup/restore/stage", opts);
        stageReq.Headers.Add("X-Evribex-Restore-Passphrase", passphrase);
        if (setupToken is not null)
        {
            stageReq.Headers.Add("X-Evribex-Setup-Token", setupToken);
        }

        stageReq.Content = new StringContent(stageBody.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

        using var stageResp = await SendAsync(client, stageReq, opts, stderr, ct);
        var stageRaw = await stageResp.Content.ReadAsStringAsync(ct);
        JsonObject? stage = null;
        try { stage = JsonNode.Parse(stageRaw) as JsonObject; } catch (JsonException) { }

        // Unlike the preview, a stage response without a JSON object body always exits with 1,
        // whatever its status.
        if (stage is null)
        {
            await stderr.WriteLineAsync($"Error (HTTP {(int)stageResp.StatusCode}): {stageRaw}");
            return 1;
        }

        if (!stageResp.IsSuccessStatusCode)
        {
            await stderr.WriteLineAsync($"Error (HTTP {(int)stageResp.StatusCode}): {stage["message"]?.GetValue<string>() ?? stage["error"]?.GetValue<string>() ?? stageRaw}");
            return 1;
        }

        var staged = stage["entries"] as JsonArray;
        int createdOnRestart = stage["adminCreatedOnRestart"]?.GetValue<int>() ?? 0;

        // The first-boot decision uses neverApplied from the preview response, not from the stage
        // response.
        if (json["neverApplied"]?.GetValue<bool>() == true)
        {
            // First boot: the service stopped during the restart; the new process picks the staged files
            // up on startup.
            stdout.WriteLine(Colorize($"{staged?.Count ?? 0} change{((staged?.Count ?? 0) == 1 ? "" : "s")} staged" + (createdOnRestart > 0 ? $" ({createdOnRestart} administrator account{(createdOnRestart == 1 ? "" : "s")} created during the restart)" : "") + ".", "1", opts.UseColor));

            // The wait lasts 180 seconds in total, with one probe per second and a remaining-time
            // note after each 10 seconds.
            var seconds = 180;
            var deadline = DateTimeOffset.UtcNow.AddSeconds(seconds);
            var dot = DateTimeOffset.UtcNow;
            await stdout.WriteAsync($"Waiting for the server to restart… {seconds}s");
            // A separate client with a five-second timeout keeps each probe short while the server
            // is down. It is built with the same InsecureTls setting as the main connection and is
            // disposed in the finally block.
            var pollClient = new HttpClient(CreateExpectedHttpClientHandler(opts.InsecureTls))
            {
                Timeout = TimeSpan.FromSeconds(5),
            };
            try
            {
                while (DateTimeOffset.UtcNow < deadline)
                {
                    if ((DateTimeOffset.UtcNow - dot).TotalSeconds > 10)
                    {
                        dot = DateTimeOffset.UtcNow;
                        await stdout.WriteAsync($" ({Math.Max(0, (int)(deadline - DateTimeOffset.UtcNow).TotalSeconds)}s)…");
                    }

                    try
                    {
                        using var probe = BuildRequest(HttpMethod.Get, api + "setup/status", opts);
                        using var probeResp = await pollClient.SendAsync(probe);
                        if ((await probeResp.Content.ReadAsStringAsync()) is { } probeRaw
                            && JsonNode.Parse(probeRaw) is JsonObject p)
                        {
                            // Only restore.neverApplied == false counts as finished. A missing
                            // restore object or field, or a body that is not an object, keeps the
                            // loop polling.
                            if (p["restore"] is JsonObject rp && rp["neverApplied"]?.GetValue<bool>() == false)
                            {
                                stdout.WriteLine();
                                stdout.WriteLine(Colorize($"Configuration restored ({rp["lastChangeCount"]?.GetValue<int>() ?? 0} change{((rp["lastChangeCount"]?.GetValue<int>() ?? 0) == 1 ? "" : "s")} at {DateTimeOffset.UtcNow:HH:mm:ss} UTC).", "1", opts.UseColor));
                                if (hasData)
                                {
                                    // Second step: the data restore runs only now, after the configuration
                                    // has been applied by the restarted server.
                                    Task<(int Status, JsonObject? Json)> runRestore(JsonObject body)
                                    {
                                        // Only this call adds allowUnsigned to the body; the other
                                        // data-restore calls send the body unchanged.
                                        body["allowUnsigned"] = opts.AllowUnsigned;
                                        return PostRestoreRunAsync(client, api + "restore/run", opts, body, stderr, ct);
                                    }

                                    return await RunDataRestoreAsync(runRestore, opts.RestoreSource!, passphrase, opts, stderr);
                                }

                                return dataExitCode;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Server not back yet — keep polling until the deadline.
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }

                stdout.WriteLine();
                stdout.WriteLine(Colorize($"Server did not signal a completed configuration restore for {seconds}s. Check the server logs (evribex.service / evribex.log) and re-run once it is up.", "31", opts.UseColor));
                // A timeout exits with 1 unless the earlier data step already returned a nonzero
                // code, in which case that code is kept.
                return dataExitCode == 0 ? 1 : dataExitCode;
            }
            finally
            {
                pollClient.Dispose();
            }
        }

        // Here the server had applied a configuration before, so the CLI does not wait for a
        // restart.
        if ((staged?.Count ?? 0) > 0)
        {
            stdout.WriteLine(Colorize($"{staged!.Count} change{(staged.Count == 1 ? "" : "s")} staged. Restart the server service to apply configuration smtp.", "1", opts.UseColor));
        }

        if (hasData)
        {
            Task<(int Status, JsonObject? Json)> runRestore(JsonObject body) => PostRestoreRunAsync(client, api + "restore/run", opts, body, stderr, ct);
            return await RunDataRestoreAsync(runRestore, opts.RestoreSource!, passphrase, opts, stderr);
        }

        return dataExitCode;
    }

    /// <summary>
    /// Returns the status and any parsed object even on failure, so the caller can inspect both.
    /// Status 0 means the request threw HttpRequestException, and a non-JSON body yields a null
    /// Json.
    /// </summary>
    private static async Task<(int Status, JsonObject? Json)> PostRestoreRunAsync(HttpClient client, string url, CliParsedOptions opts, JsonObject body, TextWriter stderr, CancellationToken ct)
    {
        try
        {
            using var req = BuildRequest(HttpMethod.Post, url, opts);
            req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            using var resp = await SendAsync(client, req, opts, stderr, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            JsonObject? json = null;
            try { json = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }

            if (!resp.IsSuccessStatusCode)
            {
                // The error text prefers message, then error, then the raw body.
                await stderr.WriteLineAsync($"Error (HTTP {(int)resp.StatusCode}): {json?["message"]?.GetValue<string>() ?? json?["error"]?.GetValue<string>() ?? raw}");
            }

            return ((int)resp.StatusCode, json);
        }
        catch (HttpRequestException ex)
        {
            await stderr.WriteLineAsync("Error: " + ex.Message);
            return (0, null);
        }
    }

    private sealed class CliParsedOptions
    {
        public string Url { get; set; } = "http://localhost";
        public string? ApiKey { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public bool JsonOutput { get; set; }
        public bool InsecureTls { get; set; }
        public bool Debug { get; set; }
        public bool UseColor { get; set; } = true;
        public bool ShowHelp { get; set; }
        public bool ShowVersion { get; set; }
        public bool DryRun { get; set; }
        public bool IncludeSecrets { get; set; }
        public bool BindFormat { get; set; }
        public string? Filter { get; set; }
        public string? Fields { get; set; }
        public string? Types { get; set; }
        public string? OutputPath { get; set; }
        public string? FilePath { get; set; }
        public string? InlineJsonData { get; set; }
        public string? ConfigPackage { get; set; }
        public bool NoRestart { get; set; }

        /// <summary>Data restore from an unsigned backup version (--allow-unsigned); rejected by default.</summary>
        public bool AllowUnsigned { get; set; }

        public string? BodyFile { get; set; }
        public string? Account { get; set; }
        public string? Target { get; set; }
        public string? TargetAccount { get; set; }
        public bool Merge { get; set; }
        public bool ServerPath { get; set; }
        public bool NoWait { get; set; }
        public int? Limit { get; set; }
        public bool Prune { get; set; }
        public bool Yes { get; set; }
        public bool Force { get; set; }
        public bool LiveDns { get; set; }
        public string? Areas { get; set; }
        public string? SplitDir { get; set; }
        public string? PublicKey { get; set; }
        public string? Label { get; set; }
        public string? PassphraseEnv { get; set; }
        public string? Sections { get; set; }
        public string? Domain { get; set; }
        public string? Source { get; set; }
        public string? Folder { get; set; }
        public string? AsOf { get; set; }
        public string? Point { get; set; }
        public string? Items { get; set; }
        public bool Full { get; set; }
        public string? Scope { get; set; }
        public string? RestoreSource { get; set; }
        public string? MapFile { get; set; }
        public string? TestMail { get; set; }
        public int? HashSample { get; set; }
        public bool DnsInstructions { get; set; }
        public bool Restart { get; set; }
        public bool WithCredentials { get; set; }
        public string? DataVersion { get; set; }
        public bool LiveSync { get; set; }
        public TimeSpan? Interval { get; set; }
        public bool UntilCutover { get; set; }
        public bool Cutover { get; set; }
        public bool SourceFrozen { get; set; }
        public bool FullDiff { get; set; }
        public string? Since { get; set; }
        public List<string> FieldAssignments { get; } = [];
        public string? Subcommand { get; set; }
        public List<string> Positionals { get; } = [];
    }
}
