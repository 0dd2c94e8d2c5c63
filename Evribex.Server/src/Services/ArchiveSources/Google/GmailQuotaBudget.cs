using System.Collections.Concurrent;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>
/// Local Gmail quota-unit budget: per-account and per-project enforcement against
/// caller-supplied per-minute budgets. Unit costs are estimates from Google's
/// documented per-method values. Fixed one-minute windows; nothing is conditional
/// on account names.
/// </summary>
public sealed class GmailQuotaBudget
{
    // Estimates per method: labels.list 1, history.list 2, messages.list 5,
    // messages.get (metadata) 20, messages.get (raw) 60.
    public const int GetProfile = 1;
    public const int LabelsList = 1;
    public const int HistoryList = 2;
    public const int MessagesList = 5;
    public const int MessagesGetMinimal = 20;
    public const int MessagesGetRaw = 60;

    private readonly ConcurrentDictionary<string, Window> _windows =
        new(StringComparer.Ordinal);

    /// <summary>Claims <paramref name="units"/> from the account's and project's
    /// current minute window if both stay within their budgets; otherwise returns the
    /// wait until the window that ran out rolls over.</summary>
    public TimeSpan? TryConsume(string projectKey, string userKey, int units,
        int userBudget, int projectBudget, TimeProvider clock)
    {
        var nowMs = clock.GetUtcNow().ToUnixTimeMilliseconds();
        // Rounds down to the minute: 125_400 ms becomes window 120_000, shared by every key.
        var window = nowMs / 60_000 * 60_000;
        var user = _windows.GetOrAdd("u|" + projectKey + "|" + userKey, _ => new Window());
        var project = _windows.GetOrAdd("p|" + projectKey, _ => new Window());
        // Both locks are always taken project first, then user, so concurrent callers cannot
        // deadlock.
        lock (project)
        lock (user)
        {
            // A window left over from an earlier minute is reset lazily on first use in the new
            // minute.
            if (user.Start != window) { user.Start = window; user.Used = 0; }
            if (project.Start != window) { project.Start = window; project.Used = 0; }
            // Neither counter is charged unless both fit, so a refused claim never leaves a
            // partial charge.
            if (user.Used + units > userBudget || project.Used + units > projectBudget)
                return TimeSpan.FromMilliseconds(Math.Max(1_000, window + 60_000 - nowMs));
            user.Used += units;
            project.Used += units;
            return null;
        }
    }

    /// <summary>Units this account has claimed in the current global minute window.</summary>
    public int UsedByUser(string projectKey, string userKey, TimeProvider clock)
    {
        var window = clock.GetUtcNow().ToUnixTimeMilliseconds() / 60_000 * 60_000;
        // An entry from an earlier minute counts as zero without being reset.
        return _windows.TryGetValue("u|" + projectKey + "|" + userKey, out var w) && w.Start == window
            ? w.Used : 0;
    }

    private sealed class Window { public long Start; public int Used; }
}
