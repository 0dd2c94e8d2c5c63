/*
 * Tests the per-sender outbound guard against a real store created in a temporary host. Each
 * EvaluateAndRecordAsync call checks a send of N recipients against that sender's daily tally and
 * earlier days, then records the send, with the date fixed through todayOverride. The first test
 * covers the account's daily limit, the lock that lasts for the rest of that day, and bounces that
 * are never counted. The second builds a three-day baseline and shows that a moderate rise only
 * warns, while a large spike locks the sender.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Outbound;
using Xunit;

namespace Evribex.Tests.Security;

public sealed class OutboundGuardTests
{
    /// <summary>
    /// The schema must exist before the guard reads or records any counts.
    /// </summary>
    private static async Task<(SecurityHost Host, OutboundGuard Guard)> StartAsync()
    {
        var host = new SecurityHost();
        await host.Get<IMailStore>().InitializeSchemaAsync();
        return (host, host.Get<OutboundGuard>());
    }

    [Fact]
    public async Task Account_over_its_daily_limit_is_rejected_and_stays_locked_for_the_rest_of_the_day()
    {
        var (host, guard) = await StartAsync();
        using var _ = host;
        var alice = new Principal { TenantId = Guid.NewGuid(), Name = "alice@sender.example", OutboundDailyLimit = 10 };
        var today = new DateOnly(2026, 3, 2);

        var first = await guard.EvaluateAndRecordAsync("alice@sender.example", 6, alice, todayOverride: today);
        Assert.True(first.Allowed);

        // The mixed-case address adds to the same tally, giving 6 + 6 = 12 against a limit of 10.
        var second = await guard.EvaluateAndRecordAsync("Alice@Sender.Example", 6, alice, todayOverride: today);
        Assert.False(second.Allowed);
        Assert.Equal("ACCOUNT_DAILY_LIMIT", second.ReasonCode);

        // The lock holds even for a send that would fit under the limit.
        var third = await guard.EvaluateAndRecordAsync("alice@sender.example", 1, alice, todayOverride: today);
        Assert.False(third.Allowed);
        Assert.Equal("USER_LOCKED_TODAY", third.ReasonCode);

        // The lock and the count are kept per day, so the next date starts over.
        var nextDay = await guard.EvaluateAndRecordAsync("alice@sender.example", 1, alice, todayOverride: today.AddDays(1));
        Assert.True(nextDay.Allowed);

        // Unauthenticated bounces and postmaster mail are never counted.
        var bounce = await guard.EvaluateAndRecordAsync("<>", 500, null, todayOverride: today);
        Assert.Equal("POSTMASTER_BYPASS", bounce.ReasonCode);
    }

    [Fact]
    public async Task Spike_far_above_the_rolling_baseline_locks_the_sender_while_a_moderate_rise_only_warns()
    {
        var (host, guard) = await StartAsync();
        using var _ = host;
        // The limit is 0, yet sends of 20 and 70 still go through, so 0 does not act as a daily
        // cap here.
        var bob = new Principal { TenantId = Guid.NewGuid(), Name = "bob@sender.example", OutboundDailyLimit = 0 };
        var day = new DateOnly(2026, 3, 10);
        // Records 20 recipients on each of the three days before the test day, which builds the
        // baseline.
        for (var i = 3; i >= 1; i--)
            Assert.True((await guard.EvaluateAndRecordAsync("bob@sender.example", 20, bob, todayOverride: day.AddDays(-i))).Allowed);

        // Baseline max(20, MinBaselineDailyRecipients 25) = 25: warning above 62.5, lock above 125.
        var warned = await guard.EvaluateAndRecordAsync("bob@sender.example", 70, bob, todayOverride: day);
        Assert.True(warned.Allowed);
        Assert.Equal("SPIKE_WARNING", warned.ReasonCode);
        Assert.Equal("W", warned.AlertFlag);

        // The 70 already sent counts toward today: 70 + 60 = 130 is above 125, so the sender is
        // locked.
        var locked = await guard.EvaluateAndRecordAsync("bob@sender.example", 60, bob, todayOverride: day);
        Assert.False(locked.Allowed);
        Assert.Equal("SPIKE_LOCK", locked.ReasonCode);
        Assert.Equal("USER_LOCKED_TODAY",
            (await guard.EvaluateAndRecordAsync("bob@sender.example", 1, bob, todayOverride: day)).ReasonCode);
    }
}
