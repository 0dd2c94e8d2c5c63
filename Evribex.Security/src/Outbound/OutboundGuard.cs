using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Security.Outbound;

/// <summary>
/// Pre-send outbound policy and limits evaluator. Enforces rolling baseline spikes
/// ('X' lock / 'W' warning), hierarchical daily volume quotas (account, domain, tenant,
/// server-wide non-exempt pool), a per-account hourly cap, and a separate forwarding quota.
/// </summary>
public sealed partial class OutboundGuard
{
    private readonly IMailStore _mailStore;
    private readonly MailEventBus _eventBus;
    private readonly OutboundGuardOptions _options;
    private readonly SemaphoreSlim _evalLock = new(1, 1);
    private readonly ConcurrentDictionary<string, long> _hourlyLocal =
        new(StringComparer.Ordinal);

    // Optional cluster coordinator; when it is absent or clustering is inactive, hourly counts
    // stay local to this node in `_hourlyLocal`.
    private readonly IClusterCoordinator? _cluster;
    private const string HourlyClusterNamespace = "outbound-hourly";
    public const string ForwardScopePrefix = "forward:";
    private long _hourlyLocalBucket; // unix-hour ticks, see RollLocalHour()

    public OutboundGuard(IMailStore mailStore, MailEventBus eventBus,
        IOptions<OutboundGuardOptions> options, IClusterCoordinator? cluster = null)
    {
        _mailStore = mailStore;
        _eventBus = eventBus;
        _options = options.Value;
        _cluster = cluster;
    }

    /// <summary>Returns the current hour's recipient count for an account key, read from the
    /// cluster store when clustering is active, otherwise from the local counter.</summary>
    public async Task<long> GetHourlyCountAsync(string accountKey,
        DateTimeOffset? nowOverride = null, CancellationToken ct = default)
    {
        var now = nowOverride ?? DateTimeOffset.UtcNow;
        var hourly = HourlyKey(accountKey, now);
        if (_cluster?.IsClusterActive == true)
        {
            // A missing or unparseable cluster value counts as zero rather than failing the send.
            return long.TryParse(await _cluster.GetEphemeralAsync(
                HourlyClusterNamespace, hourly, cancellationToken: ct).ConfigureAwait(false),
                out var clusterCount) ? clusterCount : 0;
        }
        RollLocalHour(now);
        return _hourlyLocal.TryGetValue(hourly, out var count) ? count : 0;
    }

    // Adds `count` to the hourly counter of an already-captured account key.
    private async Task AddHourlyAsync(string accountKey, long count, DateTimeOffset now,
        CancellationToken ct)
    {
        var hourly = HourlyKey(accountKey, now);
        if (_cluster?.IsClusterActive == true)
        {
            // Read-modify-write on the ephemeral key -- there's no cluster-wide atomic-add primitive.
            // Two nodes accepting simultaneous messages for the same hour can lose an increment to
            // a race; this is acceptable for a best-effort hourly cap, not a hard security
            // guarantee.
            var currentCount = await GetHourlyCountAsync(accountKey, now, ct).ConfigureAwait(false);
            // The 70-minute expiry keeps the key for a little longer than the hour it counts. A
            // later hour builds a different key, so the old one does not need to be reset.
            await _cluster.SetEphemeralAsync(HourlyClusterNamespace, hourly,
                (currentCount + count).ToString(CultureInfo.InvariantCulture),
                ttl: TimeSpan.FromMinutes(70), cancellationToken: ct).ConfigureAwait(false);
            return;
        }
        RollLocalHour(now);
        _hourlyLocal.AddOrUpdate(hourly, count, (_, v) => v + count);
    }

    private void RollLocalHour(DateTimeOffset now)
    {
        // Drop prior hourly buckets rather than letting _hourlyLocal grow without bound as new
        // accounts/hours appear. Interlocked.Exchange claims the new hour exactly once.
        var bucket = now.ToUnixTimeSeconds() / 3600;
        // Exchange swaps in the new hour and returns the old one, so only the first caller to see
        // a new hour clears the dictionary. Counts from the previous hour are dropped, not carried
        // over.
        if (Interlocked.Exchange(ref _hourlyLocalBucket, bucket) != bucket)
        {
            _hourlyLocal.Clear();
        }
    }

    /// <summary>
    /// The key is the UTC hour followed by the account key, e.g. "2024010113:user:abc". This makes
    /// each hour's counter a separate key, and lets the cluster expiry retire old hours.
    /// </summary>
    private static string HourlyKey(string accountKey, DateTimeOffset now)
        => $"{now.UtcDateTime:yyyyMMddHH}:{accountKey}";

    /// <summary>Evaluates and records forwarding volume for an owner against its own daily
    /// quota (`OutboundGuardOptions.ForwardDailyLimitPerOwner`), independent of the
    /// interactive-send limits. A rejection publishes an "OutboundForwardLimit" event and
    /// returns the `FORWARD_DAILY_LIMIT` code.
    /// </summary>
    public async Task<OutboundDecision> EvaluateAndRecordForwardAsync(Principal owner,
        int recipientCount, DateOnly? todayOverride = null, CancellationToken cancellationToken = default)
    {
        // A zero or negative limit turns forward limiting off rather than blocking every forward.
        if (!_options.Enabled || recipientCount <= 0 || _options.ForwardDailyLimitPerOwner <= 0)
        {
            return new OutboundDecision(true, string.Empty, "OK",
                "Forward limit disabled or empty recipient set.", 0, null, false);
        }
        var today = todayOverride ?? DateOnly.FromDateTime(DateTime.UtcNow);
        // The owner id is formatted with N (32 hex digits, no dashes). This keeps forward counts
        // apart from the "user:" and "domain:" scopes held in the same stats table.
        var scope = $"{ForwardScopePrefix}{owner.Id:N}";

        // Reading stats, comparing and upserting must not interleave with another evaluation, or
        // two sends could both fit under the limit and overwrite each other's count. The lock
        // covers this process only.
        await _evalLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stats = await _mailStore.GetOutboundStatsSinceAsync(today, cancellationToken)
                .ConfigureAwait(false);
            // The count is the owner's forward total stored for today plus this batch. Only
            // today's row is read, because the forward quota has no rolling window.
            var projected = GetTodayCount(stats, today, scope) + recipientCount;

            if (projected > _options.ForwardDailyLimitPerOwner)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow,
                    "OutboundForwardLimit",
                    $"FORWARD_DAILY_LIMIT: forwarding of {owner.Name} exceeded {_options.ForwardDailyLimitPerOwner} recipients today.",
                    owner.TenantId));
                return new OutboundDecision(false, string.Empty, "FORWARD_DAILY_LIMIT",
                    $"Daily forwarding limit ({_options.ForwardDailyLimitPerOwner} recipients) exceeded.",
                    projected, null, false);
            }

            // Forward volume is a plain count against its own scope only, a rejection (not an
            // 'X'-lock).
            await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
            {
                Date = today,
                ScopeKey = scope,
                RecipientCount = projected,
                AlertFlag = string.Empty,
                IsExempt = false,
            }, cancellationToken).ConfigureAwait(false);

            return new OutboundDecision(true, string.Empty, "OK",
                "Forward volume within policy.", projected, null, false);
        }
        finally
        {
            _evalLock.Release();
        }
    }
}
