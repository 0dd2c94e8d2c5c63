/*
 * Runs one or more live-sync passes, or the final cut-over, against the deploy API and prints each
 * reply as raw JSON or as formatted text. Each attempt builds a fresh request body with
 * CreateLiveSyncRequest and posts it through PostDeployJsonAsync. It waits between attempts with
 * DelayUntilNextPassAsync, and a false result from that wait ends the loop. The cut-over branch
 * always returns from inside its own loop, so the repeating sync loop below runs only without
 * --cutover.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>`evribex deploy live-sync`: copies what changed on the old server since the last pass, once or
    /// repeatedly (with --interval or --until-cutover), and with --cutover asks for the final pass, waiting while
    /// the frozen source's last backup or a running pass is still in the way.</summary>
    /// <returns>0 when the pass or cut-over succeeded, 1 otherwise.</returns>
    private static async Task<int> RunLiveSyncAsync(string source,
                                                    CliParsedOptions opts,
                                                    Func<string, string?> readEnv,
                                                    string passphrase,
                                                    HttpClient client,
                                                    TextWriter stdout,
                                                    TextWriter stderr,
                                                    string baseUrl,
                                                    CancellationToken ct)
    {
        // Every attempt gets a new body, so fields set on it below apply to that one request only.
        JsonObject NewLiveSyncBody() => CreateLiveSyncRequest(source, opts, readEnv, passphrase);
        Task<(int Status, JsonObject? Body)> PostAsync(string target, JsonObject body)
            => PostDeployJsonAsync(client, target, body, opts, stderr, ct);
        Task<bool> WaitAsync(TimeSpan delay) => DelayUntilNextPassAsync(delay, stdout, opts, ct);

        var url = baseUrl + "/api/v1/deploy/live-sync";
        JsonObject? result;

        if (opts.Cutover)
        {
            // The start time is taken once, so CutoverWaitLimit bounds the total time spent
            // retrying rather than each attempt.
            var started = DateTimeOffset.UtcNow;
            while (true)
            {
                var body = NewLiveSyncBody();
                body["sourceFrozen"] = opts.SourceFrozen;
                (_, result) = await PostAsync(url + "/cutover", body);
                // A null reply prints nothing, and its ok check below falls back to false.
                if (result is not null)
                {
                    if (opts.JsonOutput)
                        await stdout.WriteLineAsync(result.ToJsonString());
                    else
                        await WriteLiveSyncResultAsync(stdout, stderr, result, opts.UseColor);
                }

                if (result?["ok"]?.GetValue<bool>() ?? false)
                {
                    if (!opts.JsonOutput)
                        await stdout.WriteLineAsync(Colorize("Cut-over complete: this server holds the final state of the old one.", "1;32", opts.UseColor));
                    return 0;
                }

                // A frozen source may still be writing its last backup or finishing a pass; keep asking for a while.
                var errorCode = result?["errorCode"]?.GetValue<string>();
                // Without --source-frozen, a cut-over failure of any kind returns 1 at once.
                var waiting = opts.SourceFrozen && (errorCode == "WAITING_FOR_FINAL_BACKUP" || errorCode == "RUN_IN_PROGRESS");
                // The limit is checked only after a failed attempt, so the last wait can go past
                // it and one more request is still sent.
                if (!waiting || DateTimeOffset.UtcNow - started > CutoverWaitLimit)
                    return 1;

                // The poll uses --interval when given, otherwise DefaultCutoverPoll.
                if (!await WaitAsync(opts.Interval ?? DefaultCutoverPoll))
                    return 1;
            }
        }

        // A dry run is always a single pass: --dry-run with --interval gives repeat as false.
        var repeat = (opts.Interval.HasValue || opts.UntilCutover) && !opts.DryRun;
        var interval = opts.Interval ?? DefaultLiveSyncInterval;
        while (true)
        {
            var body = NewLiveSyncBody();
            body["dryRun"] = opts.DryRun;
            body["fullDiff"] = opts.FullDiff;
            if (opts.Since is not null)
                body["since"] = opts.Since;

            (_, result) = await PostAsync(url, body);
            if (result is not null)
            {
                if (opts.JsonOutput)
                    await stdout.WriteLineAsync(result.ToJsonString());
                else
                    await WriteLiveSyncResultAsync(stdout, stderr, result, opts.UseColor);
            }

            var ok = result?["ok"]?.GetValue<bool>() ?? false;
            // A reply without a phase counts as syncing, so only an explicit completed phase ends
            // the loop early.
            var phase = result?["phase"]?.GetValue<string>() ?? "syncing";
            if (ok && phase == "completed")
            {
                if (!opts.JsonOutput)
                    await stdout.WriteLineAsync(Colorize("The cut-over has finished; live sync stopped.", "1;32", opts.UseColor));
                return 0;
            }

            // A single pass exits with 0 or 1 from its own ok flag.
            if (!repeat)
                return ok ? 0 : 1;

            // Transient failures keep the loop going; anything else ends it.
            var errorCode = result?["errorCode"]?.GetValue<string>();
            // A null reply skips this check, so the loop waits and tries the next pass.
            if (!ok && result is not null
                && !(errorCode == "LIVE_SYNC_FAILED" || errorCode == "SOURCE_UNREADABLE"
                     || errorCode == "RUN_IN_PROGRESS" || errorCode == "INVALID_SOURCE"))
                return 1;

            // This notice repeats on every pass for as long as the server reports this phase.
            if (phase == "cutover-requested" && !opts.JsonOutput)
                await stdout.WriteLineAsync(Colorize("Cut-over requested: keep syncing until it is confirmed with --cutover --source-frozen.", "1;33", opts.UseColor));

            // When the wait ends the loop, the exit code comes from the last pass's result.
            if (!await WaitAsync(interval))
                return ok ? 0 : 1;
        }
    }
}
