/*
 * Restores a live server from a backup through its protected HTTP API, verifies an evidence export
 * package offline, and parses interval strings. The deploy path resolves the source and reads the
 * passphrase from the environment. It hands live sync and cut-over to RunLiveSyncAsync, and
 * uploads a local zip when the server cannot see it. It then always posts a dry-run plan before
 * any real restore. Plan and apply are built by one local function, so both send the same inputs;
 * after applying, a /health probe can still turn success into failure. Exit code 2 marks a usage
 * error, 1 a failed run and 0 success.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Compliance;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    // --- Deploy / restore: the live server, behind the protected API --------------------------

    private static async Task<int> ExecuteDeployAsync(
        HttpClient client, string baseUrl, CliParsedOptions opts,
        TextReader stdin, TextWriter stdout, TextWriter stderr, Func<string, string?> readEnv,
        bool stdinIsScripted, CancellationToken ct)
    {
        // The source comes from --restore when given; otherwise it is the first positional that is
        // not the word "restore", so "deploy restore x.zip" and "deploy x.zip" both give x.zip.
        var source = opts.RestoreSource ?? opts.Positionals.FirstOrDefault(p => !p.Equals("restore", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(source))
        {
            await stderr.WriteLineAsync("Usage: evribex-cli deploy --restore <source> [--scope ...] [--map mapping.yaml] [--dry-run] [--yes]  (see 'evribex-cli help deploy')");
            return 2;
        }

        var api = baseUrl + "/api/v1/deploy/restore";
        // A blank variable counts as unset. Only an explicitly named --passphrase-env variable
        // must be set; when the default variable is missing, the body simply carries a null
        // passphrase.
        var passphrase = NullIfBlank(readEnv(opts.PassphraseEnv ?? DefaultPassphraseEnv));
        if (opts.PassphraseEnv is not null && passphrase is null)
        {
            await stderr.WriteLineAsync($"Environment variable '{opts.PassphraseEnv}' is not set.");
            return 1;
        }

        // Live config sync / cut-over is handled separately.
        if (opts.LiveSync || opts.Cutover || opts.UntilCutover)
            return await RunLiveSyncAsync(
                source, opts, readEnv, passphrase, client, stdout, stderr, baseUrl, ct);

        // The server takes the mapping as YAML text.
        string? mapping = null;
        // Without --map, mapping stays null and is sent as null in both the plan and the apply
        // request.
        if (!string.IsNullOrWhiteSpace(opts.MapFile))
        {
            if (!File.Exists(opts.MapFile))
            {
                await stderr.WriteLineAsync($"Mapping file '{opts.MapFile}' not found.");
                return 2;
            }
            mapping = await File.ReadAllTextAsync(opts.MapFile, ct);
        }

        // Any scheme-like value, config: or upload: counts as already on the server. It is
        // never looked up locally or uploaded.
        var isRemote = source.Contains("://", StringComparison.Ordinal)
            || source.StartsWith("config:", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith("upload:", StringComparison.OrdinalIgnoreCase);

        // A local file the server cannot see -> upload it first; the server
        // answers with the source name to use. --server-path opts out and
        // treats the path literally.
        if (!isRemote && !opts.ServerPath && File.Exists(source))
        {
            // The archive is streamed from disk as the request body rather than read into memory
            // first.
            using var upload = BuildRequest(HttpMethod.Post, api + "/upload", opts);
            upload.Content = new StreamContent(File.OpenRead(source));
            upload.Content.Headers.ContentType = new("application/zip");
            using var upResp = await SendAsync(client, upload, opts, stderr, ct);
            if (!upResp.IsSuccessStatusCode)
            {
                await WriteHttpErrorAsync(upResp, stderr, ct);
                return 1;
            }
            var body = await upResp.Content.ReadAsStringAsync(ct);
            // The server's answer replaces the local path as the restore source. If the answer has
            // no "location" field, the path is kept.
            source = JsonNode.Parse(body)?["location"]?.GetValue<string>() ?? source;
            // When --restore was used, the printed name is that original local file. For a
            // positional source, source has already been replaced, so the file name shown comes
            // from the server's location.
            await stderr.WriteLineAsync(
                $"Uploaded {Path.GetFileName(opts.RestoreSource ?? source)} as {source}.");
        }
        else if (!isRemote && !opts.ServerPath && !Path.IsPathFullyQualified(source))
        {
            await stderr.WriteLineAsync(
                $"Source '{source}' not found here. Give a local .zip, an absolute path on the server with --server-path, config:<id>, s3://... or https://...");
            return 2;
        }

        // PLAN always with dryRun=true: the server decides, this side shows.
        var (planCode, plan, planRaw) = await CallRestoreAsync(RestoreBody(dryRun: true));
        // A null plan means the request failed and CallRestoreAsync has already printed the error.
        // A successful response that is JSON but not an object also gives null.
        if (plan is null) return 1;

        // With --json --dry-run, the server's raw text is printed unchanged and the exit code
        // follows its "ok" field, so stdout holds exactly one JSON document.
        if (opts.JsonOutput && opts.DryRun)
        {
            await stdout.WriteLineAsync(planRaw);
            return plan["ok"]?.GetValue<bool>() == true ? 0 : 1;
        }

        // In JSON mode without dry-run, the plan is not printed; only the final result is emitted,
        // keeping stdout to a single document.
        if (!opts.JsonOutput)
            await WriteDeployResultAsync(stdout, stderr, plan, opts.UseColor);

        // A missing "ok" field counts as a failed plan.
        if (plan["ok"]?.GetValue<bool>() != true)
        {
            // --force only ever overrides a plan that failed with PLAN_HAS_ISSUES.
            if (!(opts.Force && plan["errorCode"]?.GetValue<string>() == "PLAN_HAS_ISSUES"))
                return 1;
        }

        // A dry run ends after the plan is shown. This includes a plan that failed with
        // PLAN_HAS_ISSUES under --force, which exits 0 here.
        if (opts.DryRun) return 0;

        // When the server reports the restore as already complete, nothing is applied and the run
        // succeeds, unless --restart asks for it again.
        if ((plan["alreadyComplete"]?.GetValue<bool>() ?? false) && !opts.Restart)
            return 0;

        // --- Confirmation -----------------------------------------------
        // Interactively by typing 'yes'; scripted only via --yes.
        if (!opts.Yes)
        {
            // A prompt is allowed only when the caller is not scripted and console input is not
            // redirected; otherwise --yes is the only way through.
            var interactive = !stdinIsScripted && !Console.IsInputRedirected;
            if (!interactive)
            {
                await stderr.WriteLineAsync("Refusing to restore without confirmation: pass --yes (non-interactive run).");
                return 1;
            }
            await stdout.WriteAsync("Restore this server from the backup? Type 'yes' to continue: ");
            var answer = await stdin.ReadLineAsync(ct);
            // ReadLineAsync gives null at end of input, which counts as a refusal. The answer is
            // trimmed and compared case-insensitively, so " YES " is accepted.
            if (!string.Equals(answer?.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
            {
                await stdout.WriteLineAsync("Cancelled, nothing changed.");
                return 1;
            }
        }

        // --- Apply ------------------------------------------------------
        var (_, result, resultRaw) = await CallRestoreAsync(RestoreBody(dryRun: false));
        // The apply call reuses RestoreBody with dryRun false, so it sends the same captured
        // source, mapping and passphrase that were planned. A null result is an HTTP error that
        // has already been reported.
        if (result is null) return 1;
        var ok = result["ok"]?.GetValue<bool>() ?? false;

        // The health probe is built directly rather than through BuildRequest. Only
        // HttpRequestException is caught; other exceptions, such as cancellation, propagate.
        string health;
        try
        {
            using var hReq = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/health");
            using var hResp = await client.SendAsync(hReq, ct);
            health = hResp.IsSuccessStatusCode ? "ok" : $"HTTP {(int)hResp.StatusCode}";
        }
        catch (HttpRequestException ex) { health = ex.Message; }
        // A failed probe marks the whole run failed even when the server reported the restore as
        // ok.
        if (health != "ok") ok = false;

        if (opts.JsonOutput)
        {
            // The probe outcome is added to the server's JSON as "cliHealth" so it travels with
            // the result.
            result["cliHealth"] = health;
            await stdout.WriteLineAsync(result.ToJsonString());
            return ok ? 0 : 1;
        }

        await WriteDeployResultAsync(stdout, stderr, result, opts.UseColor);
        await stdout.WriteLineAsync(Colorize("  /health: ", "1", opts.UseColor)
            + Colorize(health, health == "ok" ? "32" : "31", opts.UseColor));

        if (!ok)
        {
            // The message is built from the error code followed by a space when present, then the
            // error text or "see above". For example, errorCode "X" and error "y" give "Restore
            // failed: X y".
            await stderr.WriteLineAsync(Colorize(
                $"Restore failed: {(result["errorCode"]?.GetValue<string>() is { } c ? c + " " : string.Empty)}"
                + (result["error"]?.GetValue<string>() ?? "see above"), "1;31", opts.UseColor));
            return 1;
        }

        // The safety snapshot sentence is appended only when the result carries a
        // safetySnapshotId.
        await stdout.WriteLineAsync(Colorize(
            $"Restore {result["runId"]?.GetValue<string>()} complete.", "1;32", opts.UseColor)
            + (result["safetySnapshotId"]?.GetValue<string>() is { } s
                ? $" The configuration before it is saved as {s}." : string.Empty));
        if (result["restartRequired"]?.GetValue<bool>() ?? false)
            await stdout.WriteLineAsync(Colorize(
                "Restart the server once: some files take effect at the next start.", "1;33", opts.UseColor));
        return 0;

        // The same body shape serves plan and apply; only dryRun differs. Option values are sent
        // as they stand, nulls included.
        JsonObject RestoreBody(bool dryRun) => new()
        {
            ["source"] = source,
            ["scope"] = opts.Scope,
            ["mapping"] = mapping,
            ["passphrase"] = passphrase,
            ["dryRun"] = dryRun,
            ["force"] = opts.Force,
            ["withCredentials"] = opts.WithCredentials,
            ["restart"] = opts.Restart,
            ["dataVersion"] = opts.DataVersion,
            ["dataFrom"] = opts.InlineJsonData,
            ["allowUnsigned"] = opts.AllowUnsigned,
            ["hashSample"] = opts.HashSample,
            ["testMail"] = opts.TestMail,
            ["dnsInstructions"] = opts.DnsInstructions,
        };

        // Returns the status code, the parsed object and the raw text. For a failure status, it
        // prints the errorCode (or "HTTP nnn"), then the error (or the raw body), and returns a
        // null body. Unparseable JSON is swallowed only for failure statuses; on success the
        // JsonException propagates.
        async Task<(int Code, JsonObject? Body, string Raw)> CallRestoreAsync(JsonObject body)
        {
            using var request = BuildRequest(HttpMethod.Post, api, opts);
            request.Content = JsonContent.Create(body);
            using var response = await SendAsync(client, request, opts, stderr, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            JsonObject? node = null;
            try { node = JsonNode.Parse(raw) as JsonObject; }
            catch (JsonException) when (!response.IsSuccessStatusCode) { }
            if (!response.IsSuccessStatusCode)
            {
                await stderr.WriteLineAsync(Colorize(
                    $"{node?["errorCode"]?.GetValue<string>() ?? "HTTP " + (int)response.StatusCode}: "
                    + (node?["error"]?.GetValue<string>() ?? raw), "1;31", opts.UseColor));
                return ((int)response.StatusCode, null, raw);
            }
            return ((int)response.StatusCode, node, raw);
        }
    }

    /// <summary>
    /// Renders a plan or a result in a fixed order: header, steps, mapping, config changes, checks,
    /// DNS lines, then warnings, issues and the error on stderr. Any missing array is treated as
    /// empty, so partial responses still print.
    /// </summary>
    private static async Task WriteDeployResultAsync(TextWriter stdout, TextWriter stderr, JsonObject r, bool color)
    {
        var dryRun = r["dryRun"]?.GetValue<bool>() ?? false;
        await stdout.WriteLineAsync(Colorize(
            dryRun ? $"Restore plan {r["runId"]?.GetValue<string>()} ({r["scope"]?.GetValue<string>()})"
                   : $"Restore {r["runId"]?.GetValue<string>()} ({r["scope"]?.GetValue<string>()})", "1;36", color));
        foreach (var step in (r["steps"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var status = step["status"]?.GetValue<string>() ?? "?";
            // "done" and "ok" share one colour, as do "unavailable" and "skipped"; any other
            // status, including the "?" placeholder, falls to the last one. The status is padded
            // to 11 characters so the step names line up.
            var colour = status switch { "done" or "ok" => "32", "planned" => "36", "failed" => "31", "unavailable" or "skipped" => "33", _ => "90" };
            await stdout.WriteLineAsync($"  {Colorize(status.PadRight(11), colour, color)} {step["name"]?.GetValue<string>()}: {step["detail"]?.GetValue<string>()}");
        }
        var mapping = (r["mapping"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (mapping.Count > 0)
        {
            await stdout.WriteLineAsync(Colorize("Mapping", "1;36", color));
            foreach (var m in mapping)
                await stdout.WriteLineAsync($"  ~ {m["file"]?.GetValue<string>()}: {m["kind"]?.GetValue<string>()} {m["from"]?.GetValue<string>()} -> {m["to"]?.GetValue<string>()} ({m["count"]}x)");
        }
        var backupChanges = (r["configChanges"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // WriteBackupChangesAsync runs only when there is at least one config change.
        if (backupChanges.Count > 0) await WriteBackupChangesAsync(stdout, backupChanges, color);
        foreach (var c in (r["checks"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var colour = (c["status"]?.GetValue<string>() ?? "?") switch { "ok" => "32", "failed" => "31", "planned" => "36", _ => "33" };
            await stdout.WriteLineAsync($"  check {Colorize((c["status"]?.GetValue<string>() ?? "?").PadRight(8), colour, color)} {c["name"]?.GetValue<string>()}: {c["detail"]?.GetValue<string>()}");
        }
        // OfType<JsonValue> skips nested objects or arrays in these lists.
        foreach (var v in (r["dns"] as JsonArray ?? []).OfType<JsonValue>())
            await stdout.WriteLineAsync("  dns  " + v.GetValue<string>());
        foreach (var v in (r["warnings"] as JsonArray ?? []).OfType<JsonValue>())
            await stderr.WriteLineAsync(Colorize("warning: ", "1;33", color) + v.GetValue<string>());
        foreach (var v in (r["issues"] as JsonArray ?? []).OfType<JsonValue>())
            await stderr.WriteLineAsync(Colorize("issue: ", "1;31", color) + v.GetValue<string>());
        // The error text is shown only when the result is not ok.
        if (r["ok"]?.GetValue<bool>() != true)
            if (r["error"]?.GetValue<string>() is { } message)
                await stderr.WriteLineAsync(Colorize("error: ", "1;31", color) + message);
    }

    // --- Offline evidence verification --------------------------------

    private static async Task<int> ExecuteExportVerifyAsync(
        CliParsedOptions opts, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        // The file comes from the positional after the first one, or from --file when there is
        // none.
        var path = opts.Positionals.Skip(1).FirstOrDefault() ?? opts.FilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            await stderr.WriteLineAsync("Usage: evribex-cli export verify <evidence.zip> [--public-key <base64|file>] [--json]");
            return 2;
        }
        if (!File.Exists(path))
        {
            await stderr.WriteLineAsync("File not found: " + path);
            return 2;
        }

        // Without --public-key, trusted stays null and no key is pinned; the output then says the
        // expected key was not checked.
        byte[]? trusted = null;
        if (!string.IsNullOrWhiteSpace(opts.PublicKey))
        {
            trusted = EvidenceExportVerifier.ParsePublicKey(opts.PublicKey);
            if (trusted is null)
            {
                await stderr.WriteLineAsync("Invalid --public-key: expected the Ed25519 public key as base64, hex or PEM (or a file containing it).");
                return 2;
            }
        }

        // FileShare.Read lets other readers open the file while it is being verified; the stream
        // is opened for asynchronous reads with an 81,920-byte buffer.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, useAsync: true);
        // VerifyZip runs synchronously on the thread pool. The token only prevents it from
        // starting and does not stop it mid-run.
        var result = await Task.Run(() => EvidenceExportVerifier.VerifyZip(stream, trusted), ct);

        if (opts.JsonOutput)
        {
            await stdout.WriteLineAsync(JsonSerializer.Serialize(result, CompactJson));
            return result.Ok ? 0 : 1;
        }

        await stdout.WriteLineAsync("Evidence export   " + (result.ExportId?.ToString() ?? "-"));
        await stdout.WriteLineAsync("Created           " + (result.CreatedUtc?.ToString("u") ?? "-") + " by " + (result.CreatedBy ?? "-"));
        await stdout.WriteLineAsync("Scope             " + (result.Scope ?? "-"));
        await stdout.WriteLineAsync("Manifest SHA-256  " + (result.ManifestSha256 ?? "-"));
        await stdout.WriteLineAsync($"Signing key       {result.KeyId ?? "-"} ({result.PublicKey ?? "-"})");
        await stdout.WriteLineAsync("Signature         " + Verdict(result.SignatureValid));
        if (result.TrustedKey is { } trustedKeyResult)
            await stdout.WriteLineAsync("Expected key      " + (trustedKeyResult ? Verdict(true) : Colorize("DIFFERENT KEY", "1;31", opts.UseColor)));
        else
            await stdout.WriteLineAsync("Expected key      not checked (pass --public-key to pin the exporting server's key)");
        // Messages pass only when every message verified and none is listed as mismatched.
        await stdout.WriteLineAsync($"Messages          {result.VerifiedFiles}/{result.MessageCount} {Verdict(result.VerifiedFiles == result.MessageCount && result.Mismatched.Count == 0)}");
        // A null SumsValid is shown as FAILED.
        await stdout.WriteLineAsync("SHA256SUMS.txt    " + Verdict(result.SumsValid.GetValueOrDefault()));
        foreach (var f in result.Mismatched) await stderr.WriteLineAsync(Colorize("changed:    ", "1;31", opts.UseColor) + f);
        foreach (var f in result.Missing) await stderr.WriteLineAsync(Colorize("missing:    ", "1;31", opts.UseColor) + f);
        foreach (var f in result.Unexpected) await stderr.WriteLineAsync(Colorize("unexpected: ", "1;31", opts.UseColor) + f);
        foreach (var e in result.Errors) await stderr.WriteLineAsync(Colorize("error:      ", "1;31", opts.UseColor) + e);
        // The overall verdict comes from result.Ok, not from the individual rows printed above.
        await stdout.WriteLineAsync(result.Ok
            ? Colorize("RESULT: VALID - the package is complete and unchanged.", "1;32", opts.UseColor)
            : Colorize("RESULT: INVALID - the package was changed, is incomplete or not signed by the expected key.", "1;31", opts.UseColor));
        return result.Ok ? 0 : 1;

        string Verdict(bool passed) => passed
            ? Colorize("OK", "32", opts.UseColor)
            : Colorize("FAILED", "1;31", opts.UseColor);
    }

    // --- Interval parsing ----------------------------------------------------------------

    /// <summary>
    /// Parses an interval like "30s" / "5m" / "1h" into a
    /// <see cref="TimeSpan"/>. A bare number is seconds. Returns null for
    /// anything unparseable or out of range.
    /// </summary>
    public static TimeSpan? ParseInterval(string raw)
    {
        // Input is trimmed and lower-cased, so " 5M " means five minutes.
        var s = raw.Trim().ToLowerInvariant();
        if (s.Length == 0) return null;

        // A trailing letter is taken as the unit and the rest as the number; otherwise the whole
        // string is seconds. For example, "90" is 90 seconds and "1.5h" is 90 minutes, while "5d"
        // reaches the switch with 'd' and yields null. A lone "h" leaves an empty number, which
        // fails to parse.
        var unit = char.IsLetter(s[^1]) ? s[^1] : 's';
        var number = char.IsLetter(s[^1]) ? s[..^1] : s;

        // The invariant culture keeps "1.5" dot-decimal everywhere, and NumberStyles.Float also
        // accepts exponents, so "1e2" is 100 seconds. Zero and negative values are rejected.
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n <= 0)
            return null;

        TimeSpan? span = unit switch
        {
            's' => TimeSpan.FromSeconds(n),
            'm' => TimeSpan.FromMinutes(n),
            'h' => TimeSpan.FromHours(n),
            _ => null,
        };
        // The range 1 second to 24 hours is inclusive: "24h" passes, while "0.5s" and "1441m" give
        // null.
        return span is { } v && v >= TimeSpan.FromSeconds(1) && v <= TimeSpan.FromHours(24) ? v : null;
    }
}
