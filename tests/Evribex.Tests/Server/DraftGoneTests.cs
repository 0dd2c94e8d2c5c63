/*
 * Exercises the draft endpoints of the running program from CliServerFixture over HTTP. A
 * WebJobTests instance on the same fixture supplies mailbox creation, login and JSON request
 * helpers. Each test creates its own mailboxes under a distinct label, so the tests share one
 * server without reading each other's drafts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>Saving a draft that was sent meanwhile answers 409 DRAFT_GONE; force=true saves it anyway.</summary>
public sealed class DraftGoneTests : IClassFixture<CliServerFixture>
{
    private const string Password = "Draft-User-Passw0rd!9";
    private readonly CliServerFixture _server;
    /// <summary>
    /// Built over the same fixture and used here only for its mailbox, login, folder and request
    /// helpers.
    /// </summary>
    private readonly WebJobTests _web;

    public DraftGoneTests(CliServerFixture server) => (_server, _web) = (server, new WebJobTests(server));

    [Fact]
    public async Task SaveDraft_AfterItWasSent_Is409_AndForceSaves()
    {
        var boxes = await _web.CreateMailboxesAsync("drafts", ("erin", Password), ("frank", Password));
        var session = await _web.LoginAsync(boxes[0], Password);
        // Builds the draft payload. A null replaces saves a new draft; an id targets that existing
        // draft, both for the save and for the send call. The subject is reused as the text body.
        object Draft(string subject, string? replaces) => new
        {
            fromAddress = boxes[0], to = new[] { boxes[1] }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(),
            subject, textBody = subject, draftMessageIdToReplace = replaces,
        };
        // The first save passes no id to replace, so the server assigns one and returns it as
        // draftMessageId.
        var id = (await _web.SendAsync(HttpMethod.Post, "/api/mail/drafts", session, Draft("First", null))).GetProperty("draftMessageId").GetString();
        // Sending the draft under its id is what leaves the later save of that same id pointing at
        // a draft that is gone.
        await _web.SendAsync(HttpMethod.Post, "/api/mail/send", session, Draft("First", id));

        // A bare client is used so the 409 answer can be read directly, with its status and body,
        // instead of going through the helper.
        using var http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        async Task<HttpResponseMessage> SaveAsync(string query)
        {
            // Both saves send subject "Edited" and name the sent draft's id to replace; only the
            // query string differs between them.
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/mail/drafts" + query) { Content = JsonContent.Create(Draft("Edited", id)) };
            request.Headers.Add("Cookie", "evribex_session=" + session);
            return await http.SendAsync(request);
        }
        // Without force the server refuses: status 409 and a JSON body whose error property is
        // DRAFT_GONE.
        var gone = await SaveAsync(string.Empty);
        Assert.Equal(HttpStatusCode.Conflict, gone.StatusCode);
        Assert.Equal("DRAFT_GONE", (await gone.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await SaveAsync("?force=true")).StatusCode);
    }

    /// <summary>Discarding a just-saved draft that was moved out of Drafts meanwhile keeps the message.</summary>
    [Fact]
    public async Task SaveAbort_OfADraftMovedToTheInbox_KeepsTheMessage()
    {
        var box = (await _web.CreateMailboxesAsync("abort", ("gina", Password)))[0];
        var session = await _web.LoginAsync(box, Password);
        var id = (await _web.SendAsync(HttpMethod.Post, "/api/mail/drafts", session, new
        {
            fromAddress = box, to = new[] { box }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(), subject = "Keep", textBody = "Keep",
        })).GetProperty("draftMessageId").GetString();
        // The draft is moved out of Drafts before the abort, so its id now refers to a message in
        // the Inbox.
        await _web.SendAsync(HttpMethod.Post, $"/api/mail/messages/{id}/move", session, new { targetMailboxId = await _web.FolderAsync(session, "Inbox") });
        await _web.SendAsync(HttpMethod.Post, $"/api/mail/drafts/save-abort?draftId={id}", session);
        // Reading the message by the same id and finding subject "Keep" shows that save-abort left
        // the moved message in place.
        Assert.Equal("Keep", (await _web.SendAsync(HttpMethod.Get, $"/api/mail/messages/{id}", session)).GetProperty("subject").GetString());
    }

    /// <summary>Deleting a draft whose subject has the protected prefix but no ref marker, with markAsUnread=false, answers OK.</summary>
    [Fact]
    public async Task DeleteDraft_WithProtectedPrefixAndNoRef_IsOk()
    {
        var box = (await _web.CreateMailboxesAsync("protdel", ("hana", Password)))[0];
        var session = await _web.LoginAsync(box, Password);
        var id = (await _web.SendAsync(HttpMethod.Post, "/api/mail/drafts", session, new
        {
            fromAddress = box, to = new[] { box }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(), subject = "[NXG: protected] Note", textBody = "Note",
        })).GetProperty("draftMessageId").GetString();
        // The test holds no Assert of its own; it passes when this awaited call completes without
        // throwing.
        await _web.SendAsync(HttpMethod.Delete, $"/api/mail/drafts/{id}?markAsUnread=false", session);
    }
}
