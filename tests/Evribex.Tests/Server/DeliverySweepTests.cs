/*
 * Seeds one send and six recipient rows into the program's SQLite file before it starts, then
 * polls the same file until the insight loop's first pass is visible. The rows form four queue
 * items: one with a delivered and a queued recipient, one deferred with a retry already due, one
 * deferred with a retry an hour ahead, and one with a delivered and a deferred recipient. Once the
 * pass shows, the test checks the recipient total, each row's state, the events recorded for the
 * send, and that the log names no failed step.
 */
using Evribex.Storage.Delivery;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The delivery insight loop of the running program: its first pass, at start, over attempt rows
/// seeded into the program's SQLite database before it starts.
/// </summary>
public sealed class DeliverySweepTests
{
    [Fact]
    public async Task FirstPass_PromotesDoneItems_RequeuesOverdueAttempts_AndCountsRecipients()
    {
        // Captured once so every seeded timestamp and the final retry-time check share one
        // reference point.
        var now = DateTimeOffset.UtcNow;
        var send = new DeliverySendRecord { SendId = Guid.NewGuid(), TenantId = Guid.NewGuid(), BatchId = "bat_sweep", Sender = "app@sweep.test", CreatedAtUtc = now.AddHours(-1) };
        // Builds a row tied to the send; a positive minutesSinceAttempt records one attempt that
        // many minutes back, and nextInMinutes sets the retry time relative to now, with negative
        // meaning already due. Example: (10, nextInMinutes: -5) gives Attempts 1, a last attempt
        // 10 minutes ago and a retry due 5 minutes ago.
        DeliveryRecipientRecord Row(string address, Guid queueItemId, string state, int minutesSinceAttempt = 0, int? nextInMinutes = null) => new()
        {
            RecipientId = Guid.NewGuid(), SendId = send.SendId, TenantId = send.TenantId, BatchId = send.BatchId, QueueItemId = queueItemId,
            Address = address, Provider = "sweep.test", State = state, Attempts = minutesSinceAttempt > 0 ? 1 : 0,
            LastAttemptAtUtc = minutesSinceAttempt > 0 ? now.AddMinutes(-minutesSinceAttempt) : null,
            NextAttemptAtUtc = nextInMinutes is { } m ? now.AddMinutes(m) : null,
            CreatedAtUtc = now.AddHours(-1), UpdatedAtUtc = now.AddMinutes(-30),
        };
        // Each id is a queue item shared by the rows grouped under it below.
        Guid done = Guid.NewGuid(), overdue = Guid.NewGuid(), waiting = Guid.NewGuid(), working = Guid.NewGuid();
        var rows = new[]
        {
            Row("a@sweep.test", done, "delivered", 20), Row("b@sweep.test", done, "queued"),        // item done, b left open
            Row("c@sweep.test", overdue, "deferred", 10, nextInMinutes: -5),                       // retry past due
            Row("d@sweep.test", waiting, "deferred", 10, nextInMinutes: 60),                       // retry still ahead
            Row("e@sweep.test", working, "delivered", 20), Row("f@sweep.test", working, "deferred", 20, nextInMinutes: 60),
        };
        // The callback receives the data directory and writes the batch into the database before
        // the program runs, so the first pass finds these rows.
        await using var server = await CliServer.StartAsync(data => DeliveryInsightStore.ForSqliteFile(Path.Combine(data, "evribex.db"))
            .WriteAsync(new DeliveryWriteBatch(send, rows, [], []))); // the recipient counter stays 0 until aggregated
        // A second store on the same file reads what the running program has written.
        var store = DeliveryInsightStore.ForSqliteFile(Path.Combine(server.DataDirectory, "evribex.db"));

        var deadline = DateTime.UtcNow.AddSeconds(90);
        // Waits for both signs of the first pass: the send's recipient count leaving 0 and row c
        // becoming queued; StateOf reads the rows array that the loop body refreshes.
        while ((await store.GetSendAsync(send.SendId, DeliveryAccessFilter.All))!.RecipientCount == 0 || StateOf("c") != "queued")
        {
            // After 90 seconds the test fails with the server log attached.
            Assert.True(DateTime.UtcNow < deadline, "The loop's first pass did not run:\n" + server.Log);
            await Task.Delay(500);
            rows = (await store.ListRecipientsBySendAsync(send.SendId)).ToArray();
        }
        string StateOf(string local) => rows.Single(r => r.Address == local + "@sweep.test").State;
        // A final read so the assertions work on rows fetched after both conditions held.
        rows = (await store.ListRecipientsBySendAsync(send.SendId)).ToArray();

        // All six seeded rows are counted, not only those the pass changed.
        Assert.Equal(6, (await store.GetSendAsync(send.SendId, DeliveryAccessFilter.All))!.RecipientCount);
        // b was queued in an item that already has a delivered row and is expected to be promoted,
        // while f, deferred in such an item, stays deferred.
        Assert.Equal("delivered", StateOf("b"));
        Assert.Equal("queued", StateOf("c"));
        // Requeuing moves c's next attempt forward from its seeded time five minutes back to no
        // earlier than a minute before now.
        Assert.True(rows.Single(r => r.Address == "c@sweep.test").NextAttemptAtUtc > now.AddMinutes(-1));
        Assert.Equal("deferred", StateOf("d"));
        Assert.Equal("deferred", StateOf("f"));
        var events = await store.ListEventsAsync(DeliveryAccessFilter.All, 0, now.AddHours(-2), null, null, null, send.SendId, 100);
        // The events listed for this send are exactly one delivered and one queued, in that order.
        Assert.Equal(new[] { "delivery.delivered", "delivery.queued" }, events.Select(e => e.Type).ToArray());
        // Gives the last steps time to finish so any failure they log is present before the log is
        // searched.
        await Task.Delay(2000); // the stream expiry and retention steps end the pass
        foreach (var failure in new[] { "aggregation failed", "monitor failed", "promotion failed", "sweep failed", "expiry failed", "retention failed" })
            Assert.DoesNotContain(failure, server.Log);
    }
}
