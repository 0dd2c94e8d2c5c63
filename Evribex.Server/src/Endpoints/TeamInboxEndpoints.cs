/*
 * Registers the team-inbox HTTP API: list threads, fetch one thread, update a thread's labels, and
 * compose outbound mail from an inbox. Each handler gets an actor from the auth service and
 * returns 403 unless the actor is an administrator. It then checks that the inbox key exists in
 * the store before calling TeamInboxService. Single-thread reads and updates find their thread by
 * filtering the service's thread list for that inbox. The update handler applies label changes in
 * a fixed order and then reads the thread again to return its new state.
 */
using Evribex.Security.Auth;
using Evribex.Security.Access;
using Evribex.Security.Audit;
using Evribex.Security.Eroding;
using Evribex.Storage.RowLevel;
using Evribex.Core.Abstractions;
using Evribex.Core.Models;
using Evribex.Core.Mail;
using Evribex.Core.Policy;
using Evribex.Protocols.Smtp;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Maps the team-inbox HTTP routes.
/// </summary>
public static class TeamInboxEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/team/inboxes/{key}/threads", async ([FromQuery] Guid? mailboxId, [FromRoute] string key, string? status, string? assignee, bool? pinned, string? search, HttpContext http, [FromServices] IMailStore store, [FromServices] WebAuthnAndStepUpService auth, [FromServices] TeamInboxService teamInbox, CancellationToken ct) =>
        {
            var actor = auth.GetActor(http.Items, IMailStore.DefaultDataDomainId, mailboxId);
            // The administrator check comes before the inbox lookup, so a caller without rights
            // gets 403 and never a 404 that would reveal whether a key exists.
            if (!MailboxAccessEvaluator.IsAdministrator(actor)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var info = await store.GetSharedInboxInfoAsync(key);
            if (info is null)
                return Results.NotFound(new { error = "team_inbox_not_found" });

            // The response is the service's thread list for this key, sent as is.
            return Results.Ok(teamInbox.GetSharedInboxThreads(key, ct));
        });
        app.MapGet("/api/team/inboxes/{key}/threads/{mailboxId:guid}/{threadKey}", async (string threadKey, Guid? mailboxId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamInboxService teamInbox, CancellationToken ct) =>
        {
            var actor = auth.GetActor(http.Items, IMailStore.DefaultDataDomainId, mailboxId);
            if (!MailboxAccessEvaluator.IsAdministrator(actor)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The key is not a handler parameter here, so it is read from route values; if it is
            // missing, the empty string goes to the store lookup.
            var key = http.GetRouteValue("key") as string ?? string.Empty;
            var info = await store.GetSharedInboxInfoAsync(key);
            if (info is null)
                return Results.NotFound(new { error = "team_inbox_not_found" });

            // A thread is found by its thread key and mailbox id together. If thread key "abc"
            // exists in two mailboxes, only the entry whose mailbox matches the route matches.
            var thread = teamInbox.GetSharedInboxThreads(key, ct).FirstOrDefault(x => x.ThreadKey == threadKey && x.MailboxId == mailboxId);
            return thread is null ? Results.NotFound(new { error = "thread_not_found" }) : Results.Ok(thread);
        });
        app.MapPut("/api/team/inboxes/{key}/threads/{mailboxId:guid}/{threadKey}", async (string threadKey, Guid? mailboxId, TeamInboxThreadUpdateRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamInboxService teamInbox, CancellationToken ct) =>
        {
            var actor = auth.GetActor(http.Items, IMailStore.DefaultDataDomainId, mailboxId);
            if (!MailboxAccessEvaluator.IsAdministrator(actor)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var key = http.GetRouteValue("key") as string ?? string.Empty;
            var info = await store.GetSharedInboxInfoAsync(key);
            if (info is null)
                return Results.NotFound(new { error = "team_inbox_not_found" });
            // Later label calls use mailboxId.Value, so a null id ends the request here with
            // thread_not_found.
            if (mailboxId is null)
                return Results.NotFound(new { error = "thread_not_found" });

            if (!string.IsNullOrWhiteSpace(req.Status))
            {
                // Status is trimmed and lowercased, so " Open " is stored as "open". Only a failed
                // status update returns 404; the results of the assignee and pin calls are not
                // checked.
                var ok = teamInbox.TrySetThreadLabel(mailboxId.Value, threadKey, SystemLabels.Status,
                    req.Status.Trim().ToLowerInvariant(), ct);
                if (!ok) return Results.NotFound(new { error = "thread_not_found" });
            }
            // Assignee is trimmed, but its case is kept.
            if (!string.IsNullOrWhiteSpace(req.Assignee))
                teamInbox.TrySetThreadLabel(mailboxId.Value, threadKey, SystemLabels.Assignee, req.Assignee.Trim(), ct);

            // A null Pinned leaves the pin unchanged. True sets the label to "true"; false removes
            // it under the system principal id.
            if (req.Pinned is true)
                teamInbox.TrySetThreadLabel(mailboxId.Value, threadKey, SystemLabels.AttentionPin, "true", ct);
            else if (req.Pinned is false)
                teamInbox.TryRemoveThreadLabel(mailboxId.Value, threadKey, SystemLabels.AttentionPin,
                    ApplicationSettings.SystemPrincipalId, ct);

            // The thread is read again after all label changes so the response shows their
            // combined effect.
            return Results.Ok(
                teamInbox.GetSharedInboxThreads(key, ct).FirstOrDefault(x => x.ThreadKey == threadKey && x.MailboxId == mailboxId)
            );
        });
        app.MapPost("/api/team/inboxes/{key}/mail", (TeamOutboundComposeRequest req, HttpContext http, [FromServices] IMailStore store, [FromServices] WebAuthnAndStepUpService auth, [FromServices] TeamInboxService teamInbox, CancellationToken ct) =>
        {
            var actor = auth.GetActor(http.Items, IMailStore.DefaultDataDomainId, req.MailboxId);
            if (!MailboxAccessEvaluator.IsAdministrator(actor)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // A null channel key is looked up as the empty string.
            var info = store.GetSharedInboxInfoAsync(req.ChannelKey ?? string.Empty).GetAwaiter().GetResult();
            if (info is null)
                return Results.NotFound(new { error = "team_inbox_not_found" });

            var mail = teamInbox.ComposeFromSharedInbox(req, ct);
            // An empty envelope sender from the compose step is reported as the inbox having no
            // team senders.
            if (string.IsNullOrWhiteSpace(mail.EnvelopeSender))
                return Results.BadRequest(new { error = "team_inbox_no_team_senders" });

            // recipientCount counts only the To list.
            return Results.Ok(new
            {
                mailboxId = mail.MailboxId,
                channelKey = mail.EnqueueChannelKey,
                envelopeSender = mail.EnvelopeSender,
                recipientCount = mail.To.Count
            });
        });
    }
}
