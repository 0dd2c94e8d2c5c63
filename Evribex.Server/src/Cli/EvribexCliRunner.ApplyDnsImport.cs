/*
 * Implements three CLI commands that call the server over HTTP and turn its JSON replies into
 * console output and exit codes. `apply` reads an NDJSON plan from a file or stdin and posts it in
 * one request. It then prints either compact JSON lines or labelled result lines with totals.
 * `dns` fetches advisor results for a domain and writes them to a file, as raw BIND text, as
 * compact JSON, or as an aligned table. `import pst` either names a path on the server or uploads
 * the local file in resumable chunks, then starts a job and polls it every two seconds until it
 * leaves queued/running. The exit codes used are 0 for success, 1 for an HTTP or operation
 * failure, and 2 for bad usage or a missing file.
 */
using System.Text;

namespace Evribex.Server.Cli;

/// <summary>
/// Ergonomic CLI (<c>evribex-cli.exe</c>): streaming clients for the HTTP APIs. Business logic lives on the server.
/// </summary>
public static partial class EvribexCliRunner
{
    /// <summary>Streams an NDJSON plan to the server's <c>/api/admin/cli/apply</c> route. Supports --dry-run.</summary>
    private static async Task<int> ExecuteApplyAsync(HttpClient client, string baseUrl,
        CliParsedOptions opts, TextReader stdin, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        // The --file option wins over the first positional argument, and "-" explicitly selects
        // stdin.
        string? filePath = opts.FilePath ?? opts.Positionals.FirstOrDefault();
        string rawNdjson;
        // A real path is read whole as UTF-8, and a missing file exits with 2 before any request
        // is sent.
        if (!string.IsNullOrWhiteSpace(filePath) && filePath != "-")
        {
            if (!File.Exists(filePath)) { await stderr.WriteLineAsync($"Plan file not found: {filePath}"); return 2; }
            rawNdjson = await File.ReadAllTextAsync(filePath, Encoding.UTF8, ct);
        }
        else if (filePath == "-" || Console.IsInputRedirected || !ReferenceEquals(stdin, Console.In))
            rawNdjson = await stdin.ReadToEndAsync(ct);
        else
        {
            // Reached only when no path was given and stdin is the real, non-redirected console,
            // so there is nothing to read. Any reader other than Console.In is always read.
            await stderr.WriteLineAsync("Usage: evribex-cli apply --file <plan.ndjson> [--dry-run]");
            return 2;
        }

        // The dry-run flag travels in the query string, so with --dry-run the path ends in
        // "/api/admin/cli/apply?dryRun=true".
        string path = baseUrl + "/api/admin/cli/apply" + (opts.DryRun ? "?dryRun=true" : string.Empty);
        using HttpRequestMessage req = BuildRequest(HttpMethod.Post, path, opts);
        // The plan text is sent unchanged as a single body.
        req.Content = new StringContent(rawNdjson, Encoding.UTF8, "application/x-ndjson");
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        // The body is read before the status is checked, so a non-JSON error body can still be
        // shown to the user.
        string body = await resp.Content.ReadAsStringAsync(ct);
        // A body that is not a JSON object goes to the raw-output branch below.
        System.Text.Json.Nodes.JsonObject? obj;
        // Malformed text, including an empty body, throws JsonException here. Valid JSON that is
        // not an object, such as an array, becomes null through the cast.
        try { obj = System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject; }
        catch (System.Text.Json.JsonException) { obj = null; }
        if (obj is null)
        {
            // An HTTP error whose body is not an object is echoed with its numeric status and
            // exits 1. A success body of that kind is printed as is and exits 0.
            if (!resp.IsSuccessStatusCode)
            {
                await stderr.WriteLineAsync($"HTTP {(int)resp.StatusCode}: {body}");
                return 1;
            }
            await stdout.WriteLineAsync(body);
            return 0;
        }

        // A missing "ok" or "dryRun" counts as false. An HTTP error that carries a JSON object
        // still lands here, and its exit code depends only on "ok".
        bool allOk = obj["ok"]?.GetValue<bool>() ?? false;
        bool isDryRun = obj["dryRun"]?.GetValue<bool>() ?? false;

        // JSON mode prints one compact line per result, then a last line flagged "summary": true
        // so consumers can tell it apart.
        if (opts.JsonOutput)
        {
            var resultsArray = obj["results"] as System.Text.Json.Nodes.JsonArray;
            if (resultsArray is not null)
            {
                foreach (var r in resultsArray.OfType<System.Text.Json.Nodes.JsonObject>())
                {
                    // Elements of "results" that are not objects are skipped by OfType.
                    await stdout.WriteLineAsync(r.ToJsonString(CompactJson));
                }
            }
            // The counts are deep-cloned because a JsonNode can have only one parent, and
            // attaching obj's own nodes to a second object would throw. Counts that are absent
            // become JSON nulls.
            var summary = new System.Text.Json.Nodes.JsonObject
            {
                ["summary"] = true, ["ok"] = allOk, ["dryRun"] = isDryRun,
                ["totalOperations"] = obj["totalOperations"]?.DeepClone(),
                ["appliedCount"] = obj["appliedCount"]?.DeepClone(),
                ["deletedCount"] = obj["deletedCount"]?.DeepClone(),
                ["errorCount"] = obj["errorCount"]?.DeepClone()
            };
            await stdout.WriteLineAsync(summary.ToJsonString(CompactJson));
            return allOk ? 0 : 1;
        }

        var resultsArrayFriendly = obj["results"] as System.Text.Json.Nodes.JsonArray;
        if (resultsArrayFriendly is not null)
        {
            foreach (var r in resultsArrayFriendly.OfType<System.Text.Json.Nodes.JsonObject>())
            {
                int line = r["line"]?.GetValue<int>() ?? 0;
                string? type = r["type"]?.GetValue<string>() ?? "-";
                string? key = r["key"]?.GetValue<string>() ?? "-";
                string? status = r["status"]?.GetValue<string>() ?? "-";
                string? errorMsg = r["error"]?.GetValue<string>();

                // Status matching ignores case. An error label takes precedence, then the dry-run
                // label for every other entry, and otherwise the server's status in upper case,
                // e.g. "upserted" becomes "[UPSERTED]".
                bool isError = string.Equals(status, "error", StringComparison.OrdinalIgnoreCase);
                string statusLabel = isError
                    ? Colorize("[ERROR]", "1;31", opts.UseColor)
                    : (isDryRun ? Colorize("[DRY-RUN]", "1;33", opts.UseColor) : Colorize("[" + status!.ToUpperInvariant() + "]", "1;32", opts.UseColor));

                string errNote = isError && !string.IsNullOrWhiteSpace(errorMsg) ? " - " + errorMsg : string.Empty;
                await stdout.WriteLineAsync($"{statusLabel} line {line}: {type} '{key}'{errNote}");
            }
        }

        // Missing totals print as 0. totalOperations is shown only in JSON mode.
        int applied = obj["appliedCount"]?.GetValue<int>() ?? 0;
        int deleted = obj["deletedCount"]?.GetValue<int>() ?? 0;
        int errors = obj["errorCount"]?.GetValue<int>() ?? 0;
        string header = isDryRun ? "Dry-run complete" : "Apply complete";
        await stdout.WriteLineAsync($"{header}: {applied} upserted, {deleted} deleted, {errors} errors.");

        // The exit code follows "ok" alone, not errorCount.
        return allOk ? 0 : 1;
    }

    /// <summary>Fetches DNS Advisor results from the server's <c>/api/admin/cli/dns/{domain}</c> route. Supports formatted tables or BIND zone export.</summary>
    private static async Task<int> ExecuteDnsAsync(HttpClient client, string baseUrl,
        CliParsedOptions opts, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        // The domain is the only required argument, and the flags only shape the query.
        if (opts.Positionals.Count < 1)
        {
            await stderr.WriteLineAsync("Usage: evribex-cli dns <Domain> [--bind] [--live] [--output zone.txt]");
            return 2;
        }

        string domain = opts.Positionals[0];
        var queryParts = new List<string>();
        // With both flags set, the query becomes "?format=bind&live=true".
        if (opts.BindFormat) queryParts.Add("format=bind");
        if (opts.LiveDns) queryParts.Add("live=true");

        // EscapeDataString keeps the whole domain inside a single path segment.
        string path = baseUrl + "/api/admin/cli/dns/" + Uri.EscapeDataString(domain) + (queryParts.Count > 0 ? "?" + string.Join('&', queryParts) : string.Empty);
        using HttpRequestMessage req = BuildRequest(HttpMethod.Get, path, opts);
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);

        // WriteHttpErrorAsync reports the failed response, and the body is never read here in that
        // case.
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }

        string body = await resp.Content.ReadAsStringAsync(ct);

        // --output takes precedence over --bind and --json, and the body is saved verbatim in
        // whatever format the server sent. A relative path resolves against the current directory,
        // and missing parent directories are created.
        if (!string.IsNullOrWhiteSpace(opts.OutputPath))
        {
            string fullPath = Path.GetFullPath(opts.OutputPath);
            string? dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(fullPath, body, Encoding.UTF8, ct);
            await stdout.WriteLineAsync(Colorize("DNS output written to " + fullPath + ".", "32", opts.UseColor));
            return 0;
        }

        // BIND text is written unchanged, and a newline is added only if the text lacks a trailing
        // one.
        if (opts.BindFormat)
        {
            await stdout.WriteAsync(body);
            if (!body.EndsWith('\n')) await stdout.WriteLineAsync();
            return 0;
        }

        // Malformed JSON throws from Parse here. A valid reply that is not an object becomes null
        // and is printed raw below.
        var obj = System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject;
        // JSON mode re-serializes the object compactly.
        if (opts.JsonOutput || obj is null)
        {
            await stdout.WriteLineAsync(obj?.ToJsonString(CompactJson) ?? body);
            return 0;
        }

        await stdout.WriteLineAsync(Colorize("DNS Advisor · " + domain, "1;36", opts.UseColor));
        
        // Only a non-empty "records" array becomes a table, and a missing or empty one shows the
        // whole object as a card instead.
        var records = obj["records"] as System.Text.Json.Nodes.JsonArray;
        if (records is not null && records.Count > 0)
        {
            var rows = new List<string[]>();
            foreach (var rec in records.OfType<System.Text.Json.Nodes.JsonObject>())
            {
                string category = rec["category"]?.GetValue<string>() ?? "-";
                string type = rec["recordType"]?.GetValue<string>() ?? "-";
                string host = rec["host"]?.GetValue<string>() ?? "-";
                string status = rec["status"]?.GetValue<string>() ?? "-";
                // Long recommended values are cut to 72 characters by TruncateValue so the table
                // columns stay readable.
                string value = TruncateValue(rec["recommendedValue"]?.GetValue<string>() ?? string.Empty, 72);
                rows.Add(new[] { category, type, host, status, value });
            }
            WriteAlignedTable(stdout, new[] { "CATEGORY", "TYPE", "HOST", "STATUS", "RECOMMENDED VALUE" }, rows, opts.UseColor);
        }
        else
        {
            await WriteJsonObjectCardAsync(stdout, "DNS · " + domain, obj, opts.UseColor);
        }

        return 0;
    }

    /// <summary>Streams all parts of a Microsoft Outlook PST file to the server's <c>/api/admin/pst</c> route. Imports mails, contacts, tasks, notes, and calendar events.</summary>
    private static async Task<int> ExecuteImportAsync(HttpClient client, string baseUrl,
        CliParsedOptions opts, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        // All three are required: the "pst" subcommand (case-insensitive), --account and --file.
        if (opts.Positionals.Count < 1 || !string.Equals(opts.Positionals[0], "pst", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(opts.Account) || string.IsNullOrWhiteSpace(opts.FilePath))
        {
            await stderr.WriteLineAsync("Usage: evribex-cli import pst --account <user@domain> --file <path.pst> [--target \"Import/...\"] [--merge] [--server-path] [--no-wait]");
            return 2;
        }

        string api = baseUrl + "/api/admin/pst";
        // --merge sends mode "merge" and otherwise "folder". The account is trimmed, and the
        // target folder is sent only when given.
        var job = new System.Text.Json.Nodes.JsonObject
        {
            ["targetAccount"] = opts.Account.Trim(),
            ["mode"] = opts.Merge ? "merge" : "folder"
        };
        if (!string.IsNullOrWhiteSpace(opts.Target)) job["targetFolder"] = opts.Target;

        // With --server-path the path goes to the server as is, with no local existence check and
        // no upload.
        if (opts.ServerPath)
        {
            job["serverPath"] = opts.FilePath;
        }
        else
        {
            var fi = new FileInfo(opts.FilePath!);
            if (!fi.Exists)
            {
                await stderr.WriteLineAsync("File not found: " + opts.FilePath);
                return 2;
            }

            // Creating the upload session sends the file name and size. The reply supplies the id
            // used in every later URL and a preferred chunk size.
            using (HttpRequestMessage createReq = BuildRequest(HttpMethod.Post, api + "/uploads", opts))
            {
                createReq.Content = new StringContent(
                    new System.Text.Json.Nodes.JsonObject { ["fileName"] = fi.Name, ["size"] = fi.Length }.ToJsonString(),
                    Encoding.UTF8,
                    "application/json");

                using (HttpResponseMessage createResp = await SendAsync(client, createReq, opts, stderr, ct))
                {
                    if (!createResp.IsSuccessStatusCode)
                    {
                        await WriteHttpErrorAsync(createResp, stderr, ct);
                        return 1;
                    }

                    string createBody = await createResp.Content.ReadAsStringAsync(ct);
                    var created = System.Text.Json.Nodes.JsonNode.Parse(createBody) as System.Text.Json.Nodes.JsonObject;
                    // A missing id becomes an empty string, which is still placed into the PUT and
                    // job requests.
                    string uploadId = created?["id"]?.GetValue<string>() ?? string.Empty;
                    // The chunk size is clamped to 64 KiB through 8 MiB and defaults to 8 MiB. For
                    // example, 1048576 stays, 16777216 becomes 8388608 and 1000 becomes 65536.
                    int chunk = Math.Clamp(created?["chunkSize"]?.GetValue<int>() ?? 8388608, 65536, 8388608);

                    await using (FileStream fs = new(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, useAsync: true))
                    {
                        // One buffer of chunk size is reused for every PUT.
                        var buffer = new byte[chunk];
                        long offset = 0;
                        int lastPercent = -1;
                        // The retry counter is never reset, so only five interrupted PUTs are
                        // absorbed over the whole upload. A sixth failure of that kind propagates
                        // as an exception.
                        int retries = 0;
                        while (offset < fi.Length)
                        {
                            // The stream seeks on every pass because the offset can jump after a
                            // resync or a 409.
                            fs.Position = offset;
                            // At most the remaining bytes are requested. A 20 MiB file with 8 MiB
                            // chunks reads 8, 8, then 4 MiB.
                            int read = await fs.ReadAtLeastAsync(buffer, (int)Math.Min(chunk, fi.Length - offset), throwOnEndOfStream: false, ct);
                            
                            // The offset in the query lets the server check that the chunk
                            // continues where its copy ends.
                            using (HttpRequestMessage putReq = BuildRequest(HttpMethod.Put, $"{api}/uploads/{uploadId}?offset={offset}", opts))
                            {
                                // Only the bytes actually read are sent, not the whole buffer.
                                putReq.Content = new ByteArrayContent(buffer, 0, read);
                                putReq.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                                HttpResponseMessage putResp;
                                try
                                {
                                    putResp = await SendAsync(client, putReq, opts, stderr, ct);
                                }
                                catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested && retries < 5)
                                {
                                    // Network failures and timeouts, shown as
                                    // TaskCanceledException while ct itself is not cancelled, lead
                                    // to asking the server how much it holds, then resuming from
                                    // there.
                                    retries++;
                                    await stderr.WriteLineAsync("Upload interrupted (" + ex.Message + "), resuming...");

                                    // If the status request also fails, the offset stays put and
                                    // the same chunk is sent again.
                                    try
                                    {
                                    using (HttpRequestMessage statusReq = BuildRequest(HttpMethod.Get, api + "/uploads/" + uploadId, opts))
                                    using (HttpResponseMessage statusResp = await SendAsync(client, statusReq, opts, stderr, ct))
                                    {
                                        if (statusResp.IsSuccessStatusCode)
                                        {
                                            string sb = await statusResp.Content.ReadAsStringAsync(ct);
                                            if (System.Text.Json.Nodes.JsonNode.Parse(sb) is System.Text.Json.Nodes.JsonObject st)
                                            {
                                                // The server's "received" count becomes the new
                                                // offset, and without it the offset is unchanged.
                                                offset = st["received"]?.GetValue<long>() ?? offset;
                                            }
                                        }
                                    }
                                    }
                                    catch (Exception sx) when ((sx is HttpRequestException || sx is TaskCanceledException) && !ct.IsCancellationRequested)
                                    {
                                    }
                                    // continue skips the progress line and resends from the
                                    // possibly new offset.
                                    continue;
                                }

                                // The response is disposed here because it was created outside a
                                // using block.
                                using (putResp)
                                {
                                    string errBody = await putResp.Content.ReadAsStringAsync(ct);
                                    // A 409 carrying "expectedOffset" means the server holds a
                                    // different byte count than this offset. The loop jumps to the
                                    // server's count. A 409 without it falls through to the error exit.
                                    if ((int)putResp.StatusCode == 409)
                                    {
                                        // A 409 body that is not valid JSON throws from Parse
                                        // rather than falling through.
                                        if (System.Text.Json.Nodes.JsonNode.Parse(errBody) is System.Text.Json.Nodes.JsonObject errObj && errObj["expectedOffset"] is not null)
                                        {
                                            offset = errObj["expectedOffset"]!.GetValue<long>();
                                            continue;
                                        }
                                    }

                                    if (!putResp.IsSuccessStatusCode)
                                    {
                                        await stderr.WriteLineAsync($"Error (HTTP {(int)putResp.StatusCode}): {errBody}");
                                        return 1;
                                    }

                                    // The success reply's "received" count is taken as
                                    // authoritative. Without it, the bytes just sent are assumed
                                    // stored.
                                    var upd = System.Text.Json.Nodes.JsonNode.Parse(errBody) as System.Text.Json.Nodes.JsonObject;
                                    offset = upd?["received"]?.GetValue<long>() ?? (offset + read);
                                }
                            }

                            // Math.Max avoids division by zero. For example, 4 MiB of 20 MiB
                            // prints "Upload 20% (4 / 20 MB)", and MB values are whole-number
                            // divisions.
                            int percent = (int)(offset * 100 / Math.Max(1, fi.Length));
                            if (percent != lastPercent && !opts.JsonOutput)
                            {
                                await stdout.WriteLineAsync($"Upload {percent}% ({offset / 1048576} / {fi.Length / 1048576} MB)");
                                lastPercent = percent;
                            }
                        }
                    }

                    // The finished upload is tied to the job by its id.
                    job["uploadId"] = uploadId;
                }
            }
        }

        // The job starts only after the upload loop has covered the whole file length, or right
        // away in server-path mode.
        using (HttpRequestMessage startReq = BuildRequest(HttpMethod.Post, api + "/jobs", opts))
        {
            startReq.Content = new StringContent(job.ToJsonString(), Encoding.UTF8, "application/json");
            using (HttpResponseMessage startResp = await SendAsync(client, startReq, opts, stderr, ct))
            {
                if (!startResp.IsSuccessStatusCode)
                {
                    await WriteHttpErrorAsync(startResp, stderr, ct);
                    return 1;
                }

                string startBody = await startResp.Content.ReadAsStringAsync(ct);
                var started = System.Text.Json.Nodes.JsonNode.Parse(startBody) as System.Text.Json.Nodes.JsonObject;
                string jobId = started?["id"]?.GetValue<string>() ?? string.Empty;

                // --no-wait prints the start reply (JSON mode) or the job id, then exits 0 without
                // polling.
                if (opts.NoWait)
                {
                    await stdout.WriteLineAsync(opts.JsonOutput ? started?.ToJsonString(CompactJson) ?? "{}" : "PST import job " + jobId + " started.");
                    return 0;
                }

                // lastLine suppresses repeated identical progress lines.
                string lastLine = string.Empty;
                var job2 = started;
                while (true)
                {
                    // The first check uses the start reply, so a job that is already finished
                    // skips polling. A missing state reads as "unknown" and also ends the loop.
                    string st = job2?["state"]?.GetValue<string>() ?? "unknown";
                    if (st is not ("queued" or "running")) break;

                    // The two-second wait honours cancellation, which ends the command with an
                    // exception.
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                    using (HttpRequestMessage statusReq = BuildRequest(HttpMethod.Get, api + "/jobs/" + jobId, opts))
                    using (HttpResponseMessage statusResp = await SendAsync(client, statusReq, opts, stderr, ct))
                    {
                        if (!statusResp.IsSuccessStatusCode)
                        {
                            await WriteHttpErrorAsync(statusResp, stderr, ct);
                            return 1;
                        }

                        string statusBody = await statusResp.Content.ReadAsStringAsync(ct);
                        job2 = System.Text.Json.Nodes.JsonNode.Parse(statusBody) as System.Text.Json.Nodes.JsonObject;
                        // Interpolating JsonNodes prints their text, so missing fields appear as
                        // empty gaps.
                        var line = $"{job2?["state"]} {job2?["percent"]}% {job2?["currentFolder"]} · mails {job2?["mailImported"]}";
                        if (line != lastLine && !opts.JsonOutput)
                        {
                            await stdout.WriteLineAsync(line);
                            lastLine = line;
                        }
                    }
                }

                if (opts.JsonOutput)
                {
                    await stdout.WriteLineAsync(job2?.ToJsonString(CompactJson) ?? "{}");
                }
                else
                {
                    // The final summary goes to stdout, and the job's error list goes to stderr.
                    await stdout.WriteLineAsync(Colorize($"PST import {job2?["state"]}: {job2?["mailImported"]} mails ({job2?["mailDuplicates"]} duplicates), {job2?["calendar"]} appointments, {job2?["contacts"]} contacts, {job2?["tasks"]} tasks, {job2?["notes"]} notes", "1;36", opts.UseColor));
                    var errs = job2?["errors"] as System.Text.Json.Nodes.JsonArray;
                    if (errs is not null)
                    {
                        // Only the first 20 errors are printed, followed by a count of the rest,
                        // e.g. 25 errors end with "... 5 more".
                        foreach (var e in errs.Take(20)) await stderr.WriteLineAsync("  " + e);
                        if (errs.Count > 20) await stderr.WriteLineAsync($"  ... {errs.Count - 20} more");
                    }
                }

                string state = job2?["state"]?.GetValue<string>() ?? string.Empty;
                // Exit 0 only for "done" or "done-with-errors", so any other final state,
                // including "unknown", exits 1.
                return state is "done" or "done-with-errors" ? 0 : 1;
            }
        }
    }
}
