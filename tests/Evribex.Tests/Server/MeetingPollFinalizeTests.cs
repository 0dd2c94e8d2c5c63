using Xunit;

namespace Evribex.Tests.Server;

/// <summary>Finalizing a meeting poll puts the event into the organizer's and the participant's calendars and mails the participant.</summary>
public sealed class MeetingPollFinalizeTests : IClassFixture<CliServerFixture>
{
    private const string Password = "Poll-User-Passw0rd!9";
    private readonly WebJobTests _web;

    public MeetingPollFinalizeTests(CliServerFixture server) => _web = new WebJobTests(server);

    [Fact]
    public async Task Finalize_CreatesTheEventForBoth_AndMailsTheParticipant()
    {
        var boxes = await _web.CreateMailboxesAsync("poll", ("alice", Password), ("bob", Password));
        var (alice, bob) = (await _web.LoginAsync(boxes[0], Password), await _web.LoginAsync(boxes[1], Password));
        var poll = (await _web.SendAsync(HttpMethod.Post, "/api/mail/meeting-polls", alice, new
        {
            title = "Planning", language = "en",
            slots = new[] { new { startUtc = "2030-01-14T09:00:00Z", endUtc = "2030-01-14T10:00:00Z" } },
            participants = new[] { new { email = boxes[1] } },
        })).GetProperty("poll");
        var slot = poll.GetProperty("slots")[0].GetProperty("id").GetString();

        var done = await _web.SendAsync(HttpMethod.Post, $"/api/mail/meeting-polls/{poll.GetProperty("id").GetString()}/finalize", alice, new { slotId = slot });

        var uid = done.GetProperty("finalEventUid").GetString();
        Assert.False(string.IsNullOrEmpty(uid));
        foreach (var session in new[] { alice, bob })
            Assert.Contains(uid!, (await _web.SendAsync(HttpMethod.Get, "/api/mail/calendar/events?from=2030-01-13T00:00:00Z&to=2030-01-15T00:00:00Z", session)).ToString());
        var inbox = await _web.FolderAsync(bob, "Inbox");
        Assert.Contains(boxes[0], (await _web.SendAsync(HttpMethod.Get, $"/api/mail/folders/{inbox}/messages", bob)).ToString());
    }
}
