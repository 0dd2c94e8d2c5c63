/*
 * Serves one mailbox's message list after checking, in order, the session, that the mailbox exists
 * and that the caller may read it. With no query parameters every message is returned newest
 * first. Otherwise the parameters are validated into a normalized query. A focused or other subset
 * is then paged in memory, while a plain listing is paged by the store, and the page is returned
 * with its paging, sort, filter and view settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// JSON API for the webmail SPA (session-authenticated). Readable by the owner and by principals the
/// mailbox is shared with for reading.
/// </summary>
public static partial class WebmailEndpoints
{
    /// <summary>
    /// Message list of one mailbox. Without any query parameter the whole mailbox is returned newest first;
    /// otherwise the sort, direction, filter, view and paging parameters are validated and a page is returned.
    /// </summary>
    private static async Task<IResult> ListMessagesAsync(
        HttpContext http,
        WebAuthnAndStepUpService auth,
        IMailStore store,
        SharingService sharing,
        MailboxManagementService mm,
        Guid mailboxId,
        string? sort,
        string? dir,
        string? filter,
        int? offset,
        int? limit,
        string? view,
        CancellationToken ct)
    {
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (principal is null)
            return Results.Unauthorized();

        var mb = await store.GetMailboxByIdAsync(mailboxId, ct);
        if (mb is null)
            return Results.NotFound();

        // The guard gets the owner id from the mailbox, and any result it yields means access is
        // refused, so that response is returned as is.
        if (await MailboxAccessGuard.DenyAsync(
                sharing, store, principal, mb.PrincipalId, mb.Id,
                SharePermissions.Read, ct) is { } denied)
            return denied;

        // Only when all six parameters are absent; a single one, even an empty view, switches to
        // the validated, paged path.
        if (sort is null && dir is null && filter is null && offset is null && limit is null && view is null)
        {
            var allMessages = await store.ListMessagesInMailboxAsync(mailboxId, false, ct);
            return Results.Ok(allMessages
                .OrderByDescending(m => m.InternalDateUtc)
                .Select(MapMessageListItem));
        }

        // One bad value rejects the whole request with 400; a null dir or view passes, and view
        // also accepts an empty string.
        if (!MessageListQuery.TryParseSort(sort, out var sortKey)
            || !MessageListQuery.TryParseFilter(filter, out var listFilter)
            || dir is not (null or "asc" or "desc")
            || view is not (null or "" or "focused" or "other"))
            return Results.BadRequest(new { error = "INVALID_LIST_QUERY", message = "Unknown sort, dir, filter or view value." });

        // Without dir, From, Subject and To sort ascending and every other key descending, so
        // sorting by subject with no dir answers "asc". The response echoes offset and limit from
        // this normalized query rather than the raw parameters.
        var query = new MessageListQuery
        {
            Sort = sortKey,
            Descending = dir is null
                ? sortKey is not (MessageListSort.From or MessageListSort.Subject or MessageListSort.To)
                : dir == "desc",
            Filter = listFilter,
            ToMeAddresses = listFilter.HasFlag(MessageListFilter.ToMe)
                ? await WebmailMessageListEndpoints.ToMeAddressesAsync(store, mb, principal, ct)
                : Array.Empty<string>(),
            PinnedFirst = true,
            Offset = offset ?? 0,
            Limit = limit ?? 300,
        }.Normalized();

        FocusedCounts? counts = null;
        var focused = WebmailMessageListEndpoints.FocusedView(view, mb, principal, mm);
        MessageListPage page;
        // A focused view loads the whole mailbox, filters it, then sorts and pages that subset in
        // memory; only this path produces focused counts.
        if (focused is not null)
        {
            var mailboxMessages = await store.ListMessagesInMailboxAsync(mailboxId, false, ct);
            var (subset, focusedCounts) = await WebmailMessageListEndpoints.FocusedSubsetAsync(mailboxMessages, focused, principal, mm, ct);
            page = MessageListEvaluator.Apply(subset, query);
            counts = focusedCounts;
        }
        else
        {
            page = await store.ListMessagesPageAsync(mailboxId, query, ct);
        }

        return Results.Ok(new
        {
            items = page.Items.Select(MapMessageListItem),
            total = page.Total,
            offset = query.Offset,
            limit = query.Limit,
            sort = sortKey.ToString().ToLowerInvariant(),
            dir = query.Descending ? "desc" : "asc",
            filter = listFilter == MessageListFilter.None
                ? "all"
                : listFilter.ToString().ToLowerInvariant().Replace(" ", string.Empty),
            view = focused,
            focusedCounts = counts,
        });
    }
}
