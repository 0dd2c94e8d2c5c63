using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static class WebmailMessageListEndpoints
{
    /// <summary>
    /// Resolves the to-me match set of a mailbox: every address of the mailbox owner plus the owner's principal name,
    /// because a message's To header is not always one of the owner's addresses.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ToMeAddressesAsync(IMailStore store, Mailbox mb, Principal p, CancellationToken ct)
    {
        // Skips the lookup when the caller owns the mailbox. If the owner cannot be found, the
        // match set holds only the mailbox addresses.
        var owner = mb.PrincipalId == p.Id ? p : await store.GetPrincipalByIdAsync(mb.PrincipalId, ct);
        var addresses = await store.ListAddressesAsync(mb.PrincipalId, ct);
        var list = addresses.Select(a => a.Address).ToList();
        if (owner is not null)
            list.Add(owner.Name);
        return list;
    }

    public static void MapWebmailMessageListEndpoints(this RouteGroupBuilder mail)
    {
        mail.MapPost("/folders/{mailboxId:guid}/bulk", async (
            Guid mailboxId,
            BulkFolderActionDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            MailboxManagementService mm,
            IMailEventBus eventBus,
            CancellationToken ct) =>
        {
            var auth2 = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (auth2.Item1 is null)
                return Results.Unauthorized();
            var p = auth2.Item1;

            // A null or blank action becomes empty and fails the BulkActions check, so it gets the
            // same 400 as an unknown action.
            var action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
            if (!BulkActions.Contains(action) || !MessageListQuery.TryParseFilter(req.Filter, out var filter)
                || req.View is not (null or "" or "focused" or "other"))
                return Results.BadRequest(new { code = "INVALID_BULK_ACTION", message = "Unknown action, filter or view." });

            var mb = await store.GetMailboxByIdAsync(mailboxId, ct);
            if (mb is null)
                return Results.NotFound();
            // A whole-folder move takes every selected message out of the folder, so the source folder needs Delete as
            // well as Write; delete needs Delete and the flag-changing actions need Write.
            var bulkAccess = await MailboxAccessGuard.DenyAsync(sharing, store, p, mb.PrincipalId, mb.Id,
                    action switch { "delete" => SharePermissions.Delete, "move" => SharePermissions.Delete | SharePermissions.Write, _ => SharePermissions.Write }, ct);
            if (bulkAccess is not null)
                return bulkAccess;

            Mailbox? target = null;
            if (action == "move")
            {
                // A missing TargetMailboxId returns the same 404 as an unknown target.
                target = req.TargetMailboxId is { } targetId ? await store.GetMailboxByIdAsync(targetId, ct) : null;
                if (target is null)
                    return Results.NotFound();
                if (await MailboxAccessGuard.DenyAsync(sharing, store, p, target.PrincipalId, target.Id, SharePermissions.Write, ct) is { } targetAccess)
                    return targetAccess;
                // The owner comparison runs only after the caller's access to the target has been
                // checked.
                if (target.PrincipalId != mb.PrincipalId)
                    return Results.BadRequest(new { code = "BULK_CROSS_OWNER", message = "Moving a whole folder selection to another mailbox is not supported; select the messages instead." });
                // Moving a folder's selection into that same folder has no effect; avoid a full-folder no-op scan/publish.
                if (target.Id == mb.Id)
                    return Results.Ok(new { action, count = 0 });
            }

            // The server applies the same filter the client reasons about and reports how many messages it touched
            // rather than trusting the client's count.
            var query = new MessageListQuery { Filter = filter, ToMeAddresses = filter.HasFlag(MessageListFilter.ToMe) ? await ToMeAddressesAsync(store, mb, p, ct) : Array.Empty<string>() }.Normalized();
            var all = await store.ListMessagesInMailboxAsync(mb.Id, false, ct);
            // Bulk honours the same focused split the list does, so a bulk action on one bucket leaves the other alone.
            var view = FocusedView(req.View, mb, p, mm);
            // A null view means no split, either because none was asked for or because FocusedView
            // ignored it for this folder or caller.
            if (view is not null)
                (all, _) = await FocusedSubsetAsync(all, view, p, mm, ct);
            var matches = all.Where(m => MessageListEvaluator.Matches(m, query)).ToList();

            var trash = action == "delete" ? (await store.ListMailboxesAsync(mb.PrincipalId, ct)).FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash) : null;
            // When the selection is the Trash folder itself, moving into Trash would do nothing,
            // so these messages fall through to soft delete.
            if (trash is not null && trash.Id == mb.Id)
                trash = null;

            var affected = 0;
            foreach (var m in matches)
            {
                // Cancelling mid-loop leaves the messages already handled changed, and no count is
                // returned.
                ct.ThrowIfCancellationRequested();
                switch (action)
                {
                    case "move":
                        await store.MoveMessageAsync(m.Id, target!.Id, ct);
                        break;
                    case "delete" when trash is not null:
                        await store.MoveMessageAsync(m.Id, trash.Id, ct);
                        break;
                    case "delete":
                        // No Trash folder on this mailbox, or the selection already is the Trash folder.
                        await store.SoftDeleteOrExpungeAsync(m.Id, false, ct);
                        break;
                    default:
                        var flags = action switch
                        {
                            "read" => m.Flags | MessageFlags.Seen,
                            "unread" => m.Flags & ~MessageFlags.Seen,
                            "flag" => m.Flags | MessageFlags.Flagged,
                            _ => m.Flags & ~MessageFlags.Flagged,
                        };
                        // A message that already has the target flag state gets no store write and
                        // no event, and is left out of the count, so the count reports real
                        // changes only.
                        if (flags == m.Flags)
                            continue;
                        await store.UpdateMessageFlagsAsync(m.Id, flags, m.Keywords, ct);
                        // The event carries ModSeq one past the value read in the listing.
                        eventBus.Publish(new MessageFlagsChangedEvent(m.PrincipalId, m.MailboxId, m.Id, m.Uid, m.ModSeq + 1, flags));
                        break;
                }
                affected++;
            }
            // For delete, the response says whether the messages went to Trash or were soft
            // deleted.
            return Results.Ok(new { action = action is "delete" ? (trash is not null ? "moved_to_trash" : "soft_deleted") : action, count = affected });
        });
    }

    /// <summary>
    /// Entries must be lowercase because the action is lowercased before this lookup.
    /// </summary>
    public static readonly string[] BulkActions = ["move", "delete", "read", "unread", "flag", "unflag"];

    /// <summary>
    /// The focused view actually applied: honoured only on the owner's own Inbox with focused bucketing switched
    /// on — any other folder, or a foreign mailbox, ignores it silently.
    /// </summary>
    public static string? FocusedView(string? view, Mailbox mb, Principal p, MailboxManagementService mm) =>
        view is "focused" or "other"
            && mb.PrincipalId == p.Id && mb.SpecialUse == SpecialUseFolder.Inbox
            && mm.Get(p.Id).FocusedEnabled ? view : null;

    /// <summary>
    /// The messages a focused inbox view covers, as classified by the owner's classifier, plus the per-bucket
    /// totals and unread counts. A message counts as unread when it is neither seen nor a draft.
    /// </summary>
    public static async Task<(List<MailMessageMeta> All, FocusedCounts Counts)> FocusedSubsetAsync(
        IReadOnlyList<MailMessageMeta> all, string view, Principal p, MailboxManagementService mm, CancellationToken ct)
    {
        // ToDictionary throws if the classifier returns the same MessageId twice.
        var verdicts = (await mm.ClassifyAsync(p, all, ct)).ToDictionary(c => c.MessageId, c => c.View);
        var fc = 0;
        var ftotal = 0;
        var funread = 0;
        var funreadFocused = 0;
        var matches = new List<MailMessageMeta>();
        foreach (var m in all)
        {
            // A message the classifier returned no verdict for counts as focused, so only an
            // explicit "other" verdict moves it out of the focused bucket.
            var isOther = verdicts.TryGetValue(m.Id, out var v) && v == "other";
            var unread = (m.Flags & (MessageFlags.Seen | MessageFlags.Draft)) == 0;
            if (isOther)
            {
                ftotal++;
                if (unread) funreadFocused++;
            }
            else
            {
                fc++;
                if (unread) funread++;
            }
            // Keeps only the messages in the requested bucket; the counts still cover both
            // buckets.
            if (isOther == (view == "other")) matches.Add(m);
        }
        return (matches, new FocusedCounts(fc, ftotal, funread, funreadFocused));
    }
}
