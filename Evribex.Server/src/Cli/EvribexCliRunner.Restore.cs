/*
 * Turns server JSON into console output for two CLI features: a colored report of a live sync
 * result and the `restore` command. The restore path reads `--source`, an optional backup
 * passphrase from the environment and `--as-of`, then checks the subcommand and account before any
 * request is sent. Shared request settings go into a `RestoreContext` whose `CallAsync` and `Body`
 * helpers each subcommand then uses. Exit codes follow one pattern: 2 for usage or input errors, 1
 * for a failed call, and 0 on success, except where `preview` and `start` say otherwise.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
  // ----------------------------------------------------------------------------------------
  // Live sync output
  // ----------------------------------------------------------------------------------------

  private static async Task WriteLiveSyncResultAsync(TextWriter stdout, TextWriter stderr, JsonObject r, bool color)
  {
    // A missing `dryRun` flag counts as false; a dry run only adds " plan" to the heading.
    var dryRun = r["dryRun"]?.GetValue<bool>() ?? false;
    await stdout.WriteLineAsync(Colorize(
      $"Live sync {r["syncId"]?.GetValue<string>()} ({r["scope"]?.GetValue<string>()}, {r["phase"]?.GetValue<string>()})"
      + (dryRun ? " plan" : string.Empty) + $" {DateTime.Now:yyyy-MM-dd HH:mm:ss}", "1;36", color));

    foreach (var step in (r["steps"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
    {
      var status = step["status"]?.GetValue<string>() ?? "?";
      // Maps step statuses to ANSI color codes for `Colorize`: green for finished, cyan for
      // planned, red for failed, yellow for steps needing a person, and gray for any other or
      // missing status ("?").
      var code = status switch
      {
        "done" or "ok" => "32",
        "planned" => "36",
        "failed" => "31",
        "manual" or "waiting" => "33",
        _ => "90"
      };
      // Padding to 11 characters lines up the step names; longer statuses are not cut, so they
      // push their line out.
      await stdout.WriteLineAsync($"  {Colorize(status.PadRight(11), code, color)} {step["name"]?.GetValue<string>()}: {step["detail"]?.GetValue<string>()}");
    }

    // A signing key id takes precedence; the unsigned notice appears only when no key id is
    // present and `unsigned` is true.
    var signingKeyId = r["signingKeyId"]?.GetValue<string>();
    if (signingKeyId is not null) await stdout.WriteLineAsync($"  catalog signed with key {signingKeyId}");
    else if (r["unsigned"]?.GetValue<bool>() ?? false)
      await stdout.WriteLineAsync(Colorize("  catalog not signed (accepted with --allow-unsigned)", "33", color));

    foreach (var table in (r["tables"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
      await stdout.WriteLineAsync($"  table {table["name"]?.GetValue<string>()}: {table["status"]?.GetValue<string>()}, {table["upserts"]} written, {table["deletes"]} deleted ({table["detail"]?.GetValue<string>()})");

    // The remaining block is skipped unless the server reports an applied version.
    if (r["remaining"] is JsonObject remaining && remaining["appliedVersionId"] is not null)
    {
      // Lag seconds are formatted with the short "g" pattern, e.g. 3725 becomes "1:02:05"; without
      // `lagSeconds` the suffix is omitted.
      var lag = remaining["lagSeconds"] is JsonValue l ? $", {TimeSpan.FromSeconds(l.GetValue<long>()):g} behind" : string.Empty;
      await stdout.WriteLineAsync($"  remaining: {remaining["versionsBehind"]} newer version(s) on the old server; applied {remaining["appliedVersionId"]?.GetValue<string>()}, newest {remaining["newestVersionId"]?.GetValue<string>()}{lag}");
    }

    foreach (var instruction in (r["instructions"] as JsonArray ?? new JsonArray()).OfType<JsonValue>())
      await stdout.WriteLineAsync($"  > {instruction.GetValue<string>()}");

    // Warnings go to stderr, keeping stdout to the report itself.
    foreach (var warning in (r["warnings"] as JsonArray ?? new JsonArray()).OfType<JsonValue>())
      await stderr.WriteLineAsync(Colorize("warning: ", "1;33", color) + warning.GetValue<string>());

    // A missing `ok` counts as failure, yet a line is printed only when `error` is present,
    // prefixed by `errorCode` if there is one.
    if (!(r["ok"]?.GetValue<bool>() ?? false))
    {
      var error = r["error"]?.GetValue<string>();
      if (error is not null) await stderr.WriteLineAsync(Colorize("error: ", "1;31", color) + (r["errorCode"]?.GetValue<string>() is { } code ? $"{code} " : string.Empty) + error);
    }
  }

  private sealed partial class RestoreContext
  {
    /// <summary>
    /// Mutable fields filled once by the object initializer in `ExecuteRestoreAsync` and read by
    /// the context's request helpers.
    /// </summary>
    public CliParsedOptions opts = null!;
    public HttpClient client = null!;
    public TextWriter stderr = null!;
    public CancellationToken ct;
    public string source = string.Empty;
    public string? passphrase;
    public DateTimeOffset? asOf;
  }

  private static async Task<int> ExecuteRestoreAsync(HttpClient client, string baseUrl, CliParsedOptions opts, TextWriter stdout, TextWriter stderr, Func<string, string?> readEnv, CancellationToken ct)
  {
    // The first positional picks the subcommand, case-insensitively; none gives an empty string,
    // which fails the usage check below.
    var sub = (opts.Positionals.FirstOrDefault() ?? string.Empty).ToLowerInvariant();
    var api = baseUrl + "/api/compliance/restore";

    // --source: archive (default) | recoverable | backup. Backup sources take their
    // passphrase from the environment.
    var source = string.IsNullOrWhiteSpace(opts.Source) ? "archive" : opts.Source.Trim();
    // Only a `backup` source (any casing) reads a passphrase, from the variable named by
    // `--passphrase-env` or the default; a blank or unset value becomes null.
    var passphrase = source.Equals("backup", StringComparison.OrdinalIgnoreCase)
      ? NullIfBlank(readEnv(opts.PassphraseEnv ?? DefaultPassphraseEnv))
      : null;

    DateTimeOffset? asOf = null;
    if (!string.IsNullOrWhiteSpace(opts.AsOf))
    {
      var value = opts.AsOf.Trim();
      // A bare date means the end of that day in UTC (23:59:59.9999999), so the whole day is
      // included.
      if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        asOf = new DateTimeOffset(date.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero);
      else if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        asOf = parsed.ToUniversalTime();
      else
      {
        await stderr.WriteLineAsync($"Invalid --as-of value '{value}': use yyyy-MM-dd or an ISO 8601 time.");
        return 2;
      }
    }

    // `jobs` and `status` work without `--account`; an unknown subcommand passes this check and
    // reaches the default case.
    var needsAccount = sub is "points" or "browse" or "preview" or "start";
    if (sub.Length == 0 || (needsAccount && string.IsNullOrWhiteSpace(opts.Account)))
    {
      await stderr.WriteLineAsync("Usage: evribex-cli restore"
        + " <points|browse|preview|start|jobs|status> --account <user@domain> [--source archive|recoverable|backup] [--folder F] [--as-of DATE] [--target original|restored|account] [--target-account B]");
      return 2;
    }

    var context = new RestoreContext
    {
      opts = opts,
      client = client,
      stderr = stderr,
      ct = ct,
      source = source,
      passphrase = passphrase,
      asOf = asOf
    };

    switch (sub)
    {
      case "points":
      {
        // A non-JSON reply or an HTTP status of 400 or above gives exit code 1; `--json` prints
        // the server's raw text unchanged.
        var (code, json, raw) = await context.CallAsync(HttpMethod.Get, $"{api}/points?source={UrlEncode(source)}&account={UrlEncode(opts.Account)}", null);
        if (json is null || code >= 400) return 1;
        if (opts.JsonOutput) { await stdout.WriteLineAsync(raw); return 0; }
        // Missing fields show as "-", and a point without `asOfUtc` shows "all".
        var points = (json["points"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
          .Select(p => new[]
          {
            p["id"]?.GetValue<string>() ?? "-",
            p["kind"]?.GetValue<string>() ?? "-",
            p["asOfUtc"]?.ToString() ?? "all",
            p["label"]?.GetValue<string>() ?? string.Empty
          }).ToList();
        WriteAlignedTable(stdout, new[] { "POINT", "KIND", "AS OF (UTC)", "LABEL" }, points, opts.UseColor);
        return 0;
      }

      case "browse":
      {
        // The item limit defaults to 200; optional filters are appended only when set.
        var query = $"{api}/browse?source={UrlEncode(source)}&account={UrlEncode(opts.Account)}&limit={opts.Limit ?? 200}";
        if (!string.IsNullOrWhiteSpace(opts.Folder)) query += "&folder=" + UrlEncode(opts.Folder);
        if (!string.IsNullOrWhiteSpace(opts.Point)) query += "&pointId=" + UrlEncode(opts.Point);
        if (asOf.HasValue) query += "&asOfUtc=" + UrlEncode(asOf.Value.ToString("O"));
        if (!string.IsNullOrWhiteSpace(opts.Filter)) query += "&q=" + UrlEncode(opts.Filter);
        // With a backup passphrase the same query is sent as a POST body, so the passphrase
        // travels in the JSON body instead of the URL.
        var (code, json, raw) = passphrase is null
          ? await context.CallAsync(HttpMethod.Get, query, null)
          : await context.CallAsync(HttpMethod.Post, api + "/browse", new JsonObject
          {
            ["source"] = source,
            ["account"] = opts.Account.Trim(),
            ["folder"] = opts.Folder,
            ["pointId"] = opts.Point,
            ["asOfUtc"] = asOf?.ToString("O"),
            ["q"] = opts.Filter,
            ["limit"] = opts.Limit ?? 200,
            ["backupPassphrase"] = passphrase
          });
        if (json is null || code >= 400) return 1;
        if (opts.JsonOutput) { await stdout.WriteLineAsync(raw); return 0; }
        await stdout.WriteLineAsync($"{json["account"]} · source {json["source"]} · as of {json["asOfUtc"]?.ToString() ?? "all"} · {json["total"]} item(s)");
        var rows = (json["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
          .Select(i => new[]
          {
            i["id"]?.GetValue<string>() ?? "-",
            i["kind"]?.GetValue<string>() ?? "-",
            i["folder"]?.GetValue<string>() ?? string.Empty,
            (i["dateUtc"]?.ToString() ?? string.Empty).Split('T')[0],
            Shorten(i["subject"]?.GetValue<string>(), 60)
          }).ToList();
        WriteAlignedTable(stdout, new[] { "ID", "KIND", "FOLDER", "DATE", "SUBJECT" }, rows, opts.UseColor);
        return 0;
      }

      case "preview":
      {
        var (code, json, raw) = await context.CallAsync(HttpMethod.Post, api + "/preview", context.Body());
        if (json is null || code >= 400) return 1;
        if (opts.JsonOutput) await stdout.WriteLineAsync(raw);
        else
        {
          await stdout.WriteLineAsync($"From      {json["sourceAccount"]} ({json["source"]}, as of {json["asOfUtc"]?.ToString() ?? "all"})");
          await stdout.WriteLineAsync($"Into      {json["targetAccount"]} · {(json["targetMode"]?.GetValue<string>() == "original" ? "original folders" : json["targetFolder"]?.GetValue<string>())}");
          await stdout.WriteLineAsync($"Items     {json["total"]} · to restore {json["toRestore"]} · duplicates skipped {json["duplicates"]}");
        }
        // Exit code 2 means items would be restored and 0 means nothing to restore, both separate
        // from the failure code 1.
        return (json["toRestore"]?.GetValue<int>() ?? 0) > 0 ? 2 : 0;
      }

      case "start":
      {
        var (code, json, raw) = await context.CallAsync(HttpMethod.Post, api + "/jobs", context.Body());
        if (json is null || code >= 400) return 1;
        var id = json["id"]?.GetValue<string>() ?? string.Empty;
        // `--no-wait` returns right after the job is created, printing the raw reply or just its
        // id.
        if (opts.NoWait) { await stdout.WriteLineAsync(opts.JsonOutput ? raw : $"Restore job {id} started."); return 0; }
        string last = string.Empty;
        // Polls once a second while the job is queued, collecting or running; cancelling `ct`
        // makes `Task.Delay` throw rather than return a code.
        while (json?["status"]?.GetValue<string>() is "queued" or "collecting" or "running")
        {
          await Task.Delay(TimeSpan.FromSeconds(1), ct);
          var (poll, next, _) = await context.CallAsync(HttpMethod.Get, api + "/jobs/" + id, null);
          if (next is null || poll >= 400) return 1;
          json = next;
          var line = $"{json["status"]} {json["processed"]}/{json["total"]}";
          // A progress line is printed only when it changes, so "running 10/50" appears once
          // however many polls return it.
          if (line != last && !opts.JsonOutput) { await stdout.WriteLineAsync(line); last = line; }
        }
        // In JSON mode only the final job state is printed, as compact JSON.
        if (opts.JsonOutput) await stdout.WriteLineAsync(json?.ToJsonString(CompactJson) ?? "{}");
        else
        {
          await stdout.WriteLineAsync(Colorize($"Restore {json?["status"]}: {json?["restored"]} restored, {json?["duplicates"]} duplicates skipped, {json?["failed"]} failed", json?["status"]?.GetValue<string>() == "completed" ? "1;32" : "1;31", opts.UseColor));
          // At most 20 item errors are listed; a job-level `error` message follows them.
          foreach (var error in (json?["errors"] as JsonArray ?? new JsonArray()).Take(20)) await stderr.WriteLineAsync("  " + error);
          if (json?["error"]?.GetValue<string>() is { } message) await stderr.WriteLineAsync("  " + message);
        }
        // Only a final status of `completed` gives exit code 0; every other end state gives 1.
        return json?["status"]?.GetValue<string>() == "completed" ? 0 : 1;
      }

      case "jobs":
      {
        var (code, json, raw) = await context.CallAsync(HttpMethod.Get, api + "/jobs", null);
        if (json is null || code >= 400) return 1;
        if (opts.JsonOutput) { await stdout.WriteLineAsync(raw); return 0; }
        // Lists at most `--limit` jobs, 100 by default.
        var rows = (json["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Take(opts.Limit ?? 100)
          .Select(j => new[]
          {
            j["id"]?.GetValue<string>() ?? "-",
            j["status"]?.GetValue<string>() ?? "-",
            $"{j["restored"]}/{j["total"]}",
            j["duplicates"]?.ToString() ?? "0",
            j["createdBy"]?.GetValue<string>() ?? "-",
            Shorten(j["description"]?.GetValue<string>(), 80)
          }).ToList();
        WriteAlignedTable(stdout, new[] { "ID", "STATUS", "RESTORED", "DUPLICATES", "BY", "SCOPE" }, rows, opts.UseColor);
        return 0;
      }

      case "status":
      {
        // The job id is the second positional, after `status` itself.
        var id = opts.Positionals.Skip(1).FirstOrDefault() ?? string.Empty;
        if (id.Length == 0) { await stderr.WriteLineAsync("Usage: evribex-cli restore status <job-id>"); return 2; }
        var (code, json, raw) = await context.CallAsync(HttpMethod.Get, api + "/jobs/" + UrlEncode(id), null);
        if (json is null || code >= 400) return 1;
        await stdout.WriteLineAsync(opts.JsonOutput ? raw : $"{json["status"]}: {json["restored"]} restored, {json["duplicates"]} duplicates, {json["failed"]} failed of {json["total"]} · {json["description"]}");
        return 0;
      }

      default:
        await stderr.WriteLineAsync("Usage: evribex-cli restore"
          + " <points|browse|preview|start|jobs|status> --account <user@domain> [--source archive|recoverable|backup] [--folder F] [--as-of DATE] [--target original|restored|account] [--target-account B]");
        return 2;
    }

  }

  /// <summary>
  /// Trims text to at most `max` characters with a "..." ending, e.g. a 70-character subject with
  /// max 60 becomes its first 57 characters plus "..."; null gives an empty string.
  /// </summary>
  private static string Shorten(string? value, int max)
  {
    var text = value ?? string.Empty;
    return text.Length <= max ? text : text[..(max - 3)] + "...";
  }
}
