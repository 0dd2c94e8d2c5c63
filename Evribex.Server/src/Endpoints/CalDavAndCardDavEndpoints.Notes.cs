using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Notes;
using Evribex.Security.Auth;
using Evribex.Server.Auth;

namespace Evribex.Server.Endpoints;

public static partial class CalDavAndCardDavEndpoints
{
    /// <summary>
    /// The webmail's note upsert (POST /notes, PUT /notes/{hrefName}): the unified note store
    /// writes the VJOURNAL and its IMAP copy. With ifMatch and an href, a live note whose ETag
    /// differs answers 409 NOTE_CONFLICT with the server's copy, as the delete route does.
    /// </summary>
    private static async Task<IResult> UpsertWebmailNoteAsync(WebmailNoteUpsertDto req, HttpContext http, IMailStore store,
        IBlobStore blobStore, IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (user is null) return Results.Unauthorized();

        if (!string.IsNullOrWhiteSpace(req.IfMatch) && !string.IsNullOrWhiteSpace(req.HrefName))
        {
            await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);
            DavCollection? notesCol = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct);
            DavResourceItem? existing = notesCol is null ? null
                : await store.GetDavItemByHrefAsync(notesCol.Id, Uri.UnescapeDataString(req.HrefName).Trim(), ct);
            if (existing is null || existing.DeletedAtUtc is not null)
                existing = await FindInMainCalendarAsync(store, user.Id, req.HrefName, "VJOURNAL", ct);
            if (existing is not null && existing.DeletedAtUtc is null && !string.Equals(existing.ETag, req.IfMatch, StringComparison.Ordinal))
                return NoteConflict(existing);
        }

        DavResourceItem saved = await AppleImapNotesBridge.UpsertUnifiedNoteAsync(user, req.Uid, req.Title, req.Body, req.Category,
            store, blobStore, eventBus, ct, req.HrefName);
        return Results.Ok(new { href = saved.HrefName, uid = saved.Uid, etag = saved.ETag });
    }

    /// <summary>The 409 answer for a note changed on another device, carrying the server's copy.</summary>
    private static IResult NoteConflict(DavResourceItem existing)
    {
        ParsedNoteItem server = AppleImapNotesBridge.ParseVJournal(existing);
        return Results.Json(new
        {
            error = "NOTE_CONFLICT",
            message = "The note was changed on another device.",
            server = new
            {
                hrefName = server.HrefName,
                uid = server.Uid,
                etag = server.ETag,
                title = server.Title,
                body = server.Body,
                category = server.Category,
                updatedAtUtc = server.UpdatedAtUtc
            }
        }, statusCode: StatusCodes.Status409Conflict);
    }
}
