/*
 * Returns hourly stat rows for one domain, anchored on that domain's newest bucket rather than the
 * current time. Two queries run on one connection, first for the latest bucket and then for the
 * window before it, and rows come back oldest first.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;

namespace Evribex.Storage.BackupMx;

public sealed partial class BackupMxStore : IBackupMxStore
{
    public async Task<IReadOnlyList<BackupMxHourlyStat>> GetHourlyStatsAsync(Guid domainId, int hours, CancellationToken ct)
    {
        // Keeps the window between 1 and 2160 hours, so 0 or a negative value asks for 1.
        int take = Math.Clamp(hours, 1, 2160);
        await using DbConnection cx = await OpenReadAsync(ct).ConfigureAwait(false);
        await using DbCommand latest = Cmd(cx, null, $"SELECT MAX(bucket_hour_utc) FROM {T(HourlyStatsTable)} WHERE domain_id = @dom",
            ("@dom", PG(domainId)));
        object? latestObj = await latest.ExecuteScalarAsync(ct).ConfigureAwait(false);
        DateTimeOffset? latestHour = ReadTimeN(latestObj ?? DBNull.Value);
        // A domain with no stats yields an empty list without a second query.
        if (!latestHour.HasValue) return [];
        // With a latest bucket of 14:00 and take 3, since is 11:00 and the strict > keeps 12:00,
        // 13:00 and 14:00.
        DateTimeOffset since = TruncateToHourUtc(latestHour.Value).AddHours(-take);
        await using DbCommand cmd = Cmd(cx, null, $"SELECT {Top(take)}{HourlyStatCols} FROM {T(HourlyStatsTable)} WHERE domain_id = @dom AND bucket_hour_utc > @since ORDER BY bucket_hour_utc DESC{Limit(take)}",
            ("@dom", PG(domainId)), ("@since", PT(since)));
        await using DbDataReader r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        List<BackupMxHourlyStat> rows = [];
        while (await r.ReadAsync(ct).ConfigureAwait(false)) rows.Add(MapHourlyStat(r));
        // The query sorts newest first so the row cap drops the oldest rows, and reversing gives
        // ascending hours.
        rows.Reverse();
        return rows;
    }

    private enum ParamKind
    {
        Guid = 0,
        DateTimeOffset = 1,
        Int32 = 2,
        Int64 = 3,
        String = 4,
    }
}
