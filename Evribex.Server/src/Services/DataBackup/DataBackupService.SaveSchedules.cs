/*
 * Validates and normalizes schedules in place, then stores the whole list in settings and writes
 * an audit entry. The first invalid schedule stops processing and returns an error message, and
 * success returns null. Ids and names are rewritten on the caller's objects as they are checked,
 * so a rejected list may already be partly modified.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    /// <summary>Saves the configured schedules, recording who did it.</summary>
    public async Task<string> SaveSchedulesAsync(IReadOnlyList<DataBackupSchedule> schedules, Principal caller, CancellationToken ct)
    {
        if (schedules.Count > MaxVerifyRecords) { return "At most 50 schedules."; }
        var targetIds = Settings.Targets.Select(t => t.Id).ToHashSet();
        foreach (var s in schedules)
        {
            // A blank id becomes the first 12 hex digits of a new GUID, which always passes the
            // check below.
            s.Id = string.IsNullOrWhiteSpace(s.Id) ? Guid.NewGuid().ToString("N")[..12] : s.Id.Trim();
            if (s.Id.Length > 40 || !s.Id.All(char.IsAsciiLetterOrDigit)) { return $"Invalid schedule id '{s.Id}'."; }
            s.Name = (s.Name ?? string.Empty).Trim();
            if (s.Name.Length > 120) { s.Name = s.Name[..120]; }
            if (s.Frequency is not ("hourly" or "daily" or "weekly"))
            { return $"Schedule '{s.Name}': frequency must be hourly, daily or weekly."; }
            if (s.Type is not ("incremental" or "full")) { return $"Schedule '{s.Name}': type must be incremental or full."; }
            // Out-of-range times are clamped rather than rejected, for example Minute 75 becomes
            // 59.
            s.Minute = Math.Clamp(s.Minute, 0, 59); s.Hour = Math.Clamp(s.Hour, 0, 23);
            // A schedule with no target skips this check.
            if (s.TargetId is { } tid && !targetIds.Contains(tid)) { return $"Schedule '{s.Name}': unknown target."; }
            if (NormalizeScope(s.Scope) is { } scopeError) { return $"Schedule '{s.Name}': {scopeError}"; }
        }
        // Uniqueness is checked after trimming and is case-sensitive, so " a1" and "a1" collide
        // while "A1" and "a1" do not.
        if (schedules.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != schedules.Count) { return "Schedule ids must be unique."; }
        await _settings.UpdateAsync(d => d with { Schedules = schedules.ToList() }, ct).ConfigureAwait(false);
        await AuditAsync(caller, "data.backup.schedules", "schedules", $"{schedules.Count} schedule(s), {schedules.Count(s => s.Enabled)} active", true, ct).ConfigureAwait(false);
        return null;
    }

    private enum BlobOutcomeKind
    {
        Known,
        Uploaded,
        Reused,
        MissingAtSource,
        Corrupt,
    }
}
