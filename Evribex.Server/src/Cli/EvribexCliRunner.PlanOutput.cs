/*
 * Renders two JSON reports from the configuration-as-code engine as console text: backup changes
 * grouped by section, and a plan comparing desired state with the running server. Both methods
 * read the JSON loosely, turning missing strings into "?", missing arrays into empty lists and
 * missing counts into zero, so partial input still prints. Plan issues go to stderr. Changes,
 * prune candidates and the closing summary go to stdout, in that order. The colour codes and the
 * color flag are handed to Colorize on each styled line.
 */
namespace Evribex.Server.Cli;

using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Storage;

/// <summary>
/// The operator-facing CLI over the configuration-as-code engine: rendering of plans
/// (desired state against the running server) to the console.
/// </summary>
public static partial class EvribexCliRunner
{
    private static async Task WriteBackupChangesAsync(TextWriter stdout, List<JsonObject> changes, bool color)
    {
        // GroupBy keeps sections in the order they first appear, and changes without a section are
        // collected under "?".
        foreach (var group in changes.GroupBy(c => c["section"]?.GetValue<string>() ?? "?"))
        {
            await stdout.WriteLineAsync(Colorize(group.Key, "1;36", color));
            foreach (var c in group)
            {
                var action = c["action"]?.GetValue<string>() ?? "?";
                // Any unknown or missing action falls to "=" with code 90, so it prints as
                // unchanged.
                var (glyph, code) = action switch { "create" => ("+", "32"), "delete" => ("-", "31"), "update" => ("~", "33"), "skipped" => ("!", "33"), _ => ("=", "90") };
                // Null entries are dropped, and at most eight field names print: ten fields show
                // eight names, then ", ...".
                var fields = (c["fields"] as JsonArray ?? []).Select(f => f?.GetValue<string>()).Where(f => f is not null).ToList();
                var tail = fields.Count > 0 ? $" ({string.Join(", ", fields.Take(8))}{(fields.Count > 8 ? ", ..." : "")})" : "";
                var note = c["note"]?.GetValue<string>();
                var noteTail = note is { Length: > 0 } ? $" - {note}" : "";
                await stdout.WriteLineAsync(Colorize($"  {glyph} {c["item"]?.GetValue<string>()}", code, color) + tail + noteTail);
            }
        }
    }

    private static async Task WritePlanAsync(TextWriter stdout, TextWriter stderr, JsonObject plan, bool color)
    {
        var issues = plan["issues"] as JsonArray ?? [];
        foreach (var raw in issues.OfType<JsonObject>())
        {
            // Any severity other than "error", including a missing one, is printed as a warning.
            var sev = raw["severity"]?.GetValue<string>() == "error";
            await stderr.WriteLineAsync(Colorize(sev ? "error: " : "warning: ", sev ? "1;31" : "1;33", color) + raw["text"]?.GetValue<string>());
        }
        var changes = (plan["changes"] as JsonArray ?? []).OfType<JsonObject>();
        foreach (var c in changes)
        {
            var action = c["action"]?.GetValue<string>() ?? "?";
            // Unlike the backup view, every action that is neither create nor delete is shown here
            // as an update with "~".
            var (glyph, code) = action switch { "create" => ("+", "32"), "delete" => ("-", "31"), _ => ("~", "33") };
            await stdout.WriteLineAsync(Colorize($"  {glyph} {c["kind"]} {c["name"]}", "1;" + code, color));
            // A deletion prints only its header line, with no field lines under it.
            if (action == "delete") continue;
            var all = (c["fields"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            foreach (var f in all.Take(15))
            {
                var path = f["path"]?.GetValue<string>() ?? "?";
                // Secret fields never print their values, only whether they were set on create or
                // changed on update.
                if (f["secret"]?.GetValue<bool>() == true)
                {
                    await stdout.WriteLineAsync($"      {glyph} {path}: (secret {(action == "create" ? "set" : "changed")})");
                    continue;
                }
                var newVal = ConfigJson.Display(f["new"], 120);
                if (action == "create")
                    await stdout.WriteLineAsync($"      {path}: {newVal}");
                else
                    await stdout.WriteLineAsync($"      {path}: {Colorize(ConfigJson.Display(f["old"], 120), "31", color)} -> {Colorize(newVal, "32", color)}");
            }
            // With 18 fields, 15 print and this line reads "... 3 more field(s)".
            if (all.Count > 15) await stdout.WriteLineAsync($"      ... {all.Count - 15} more field(s)");
        }
        var candidates = (plan["pruneCandidates"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (candidates.Count > 0)
        {
            await stdout.WriteLineAsync();
            await stdout.WriteLineAsync($"Not in the file ({candidates.Count}), deleted only with --prune:");
            foreach (var c in candidates.Take(20))
                await stdout.WriteLineAsync($"    {c["kind"]} {c["name"]}");
            // Only the first 20 candidates are listed; the rest are just counted, so 25 candidates
            // add "... 5 more".
            if (candidates.Count > 20) await stdout.WriteLineAsync($"    ... {candidates.Count - 20} more");
        }
        var summary = plan["summary"] as JsonObject ?? new JsonObject();
        int create = summary["create"]?.GetValue<int>() ?? 0, update = summary["update"]?.GetValue<int>() ?? 0,
            del = summary["delete"]?.GetValue<int>() ?? 0, unch = summary["unchanged"]?.GetValue<int>() ?? 0;
        await stdout.WriteLineAsync();
        // A missing or false "ok" overrides the counts, so a plan with errors prints no totals.
        // "No changes" depends only on create, update and delete summing to zero; the unchanged
        // count is reported but never affects this choice.
        if (plan["ok"]?.GetValue<bool>() != true)
            await stdout.WriteLineAsync(Colorize("Plan has errors; nothing can be applied.", "1;31", color));
        else if (create + update + del == 0)
            await stdout.WriteLineAsync(Colorize($"No changes. The server matches the configuration ({unch} object(s) checked).", "1;32", color));
        else
            await stdout.WriteLineAsync(Colorize($"Plan: {create} to create, {update} to update, {del} to delete", "1", color) + $", {unch} unchanged.");
    }
}
