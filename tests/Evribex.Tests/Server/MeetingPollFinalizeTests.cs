/*
 * Drives the meeting-poll flow end to end through the web API with two fresh mailboxes. The first
 * mailbox creates a poll with two one-hour slots and names the second as participant, then
 * finalizes the first slot. Before finalizing, the test checks that every slot reports an active
 * calendar hold and that each hold's UID shows up in the organizer's calendar. Afterwards it
 * checks that the final event UID appears in both calendars, that no hold UID is left in the
 * organizer's calendar, and that the participant's Inbox lists something containing the
 * organizer's address.
 */
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// A new meeting poll holds each slot tentatively in the organizer's calendar; finalizing releases
/// the holds, puts the event into the organizer's and the participant's calendars and mails the participant.
/// </summary>
public sealed class MeetingPollFinalizeTests : IClassFixture<CliServerFixture>
{
    private const string Password = "Poll-User-Passw0rd!9";
    /// <summary>
    /// Wraps the shared server fixture; the calls used here create mailboxes, sign in, send JSON
    /// requests and resolve folder ids.
    /// </summary>
    private readonly WebJobTests _web;

    public MeetingPollFinalizeTests(CliServerFixture server) => _web = new WebJobTests(server);

    [Fact]
    public async Task Create_HoldsTheSlots_Finalize_ReleasesThem_CreatesTheEventForBoth_AndMailsTheParticipant()
    {
        // The test treats index 0 as the organizer's address and index 1 as the participant's,
        // matching the order of the pairs passed in.
        var boxes = await _web.CreateMailboxesAsync("poll", ("alice", Password), ("bob", Password));
        var (alice, bob) = (await _web.LoginAsync(boxes[0], Password), await _web.LoginAsync(boxes[1], Password));
        var poll = (await _web.SendAsync(HttpMethod.Post, "/api/mail/meeting-polls", alice, new
        {
            title = "Planning", language = "en",
            slots = new[]
            {
                new { startUtc = "2030-01-14T09:00:00Z", endUtc = "2030-01-14T10:00:00Z" },
                new { startUtc = "2030-01-14T13:00:00Z", endUtc = "2030-01-14T14:00:00Z" },
            },
            participants = new[] { new { email = boxes[1] } },
        })).GetProperty("poll");
        var slot = poll.GetProperty("slots")[0].GetProperty("id").GetString();
        // One query window encloses both slots, so the same URL finds the holds before finalizing
        // and the final event after.
        const string Events = "/api/mail/calendar/events?from=2030-01-13T00:00:00Z&to=2030-01-15T00:00:00Z";
        // Hold UIDs are captured up front because finalizing releases them; each is later searched
        // for as a plain substring of the calendar JSON.
        var holds = poll.GetProperty("slots").EnumerateArray().Select(s => s.GetProperty("tentativeHoldUid").GetString()!).ToList();
        Assert.All(poll.GetProperty("slots").EnumerateArray(), s => Assert.True(s.GetProperty("calendarHoldActive").GetBoolean()));
        var held = (await _web.SendAsync(HttpMethod.Get, Events, alice)).ToString();
        Assert.All(holds, h => Assert.Contains(h, held));

        // Finalizes with the id of the first slot taken from the create response.
        var done = await _web.SendAsync(HttpMethod.Post, $"/api/mail/meeting-polls/{poll.GetProperty("id").GetString()}/finalize", alice, new { slotId = slot });

        var uid = done.GetProperty("finalEventUid").GetString();
        Assert.False(string.IsNullOrEmpty(uid));
        foreach (var session in new[] { alice, bob })
            Assert.Contains(uid!, (await _web.SendAsync(HttpMethod.Get, Events, session)).ToString());
        // Reread after finalizing: searching for any captured hold UID must now fail.
        var after = (await _web.SendAsync(HttpMethod.Get, Events, alice)).ToString();
        Assert.All(holds, h => Assert.DoesNotContain(h, after));
        var inbox = await _web.FolderAsync(bob, "Inbox");
        // This only checks that the organizer's address appears somewhere in the Inbox listing,
        // not the message's subject or body.
        Assert.Contains(boxes[0], (await _web.SendAsync(HttpMethod.Get, $"/api/mail/folders/{inbox}/messages", bob)).ToString());
    }
}
