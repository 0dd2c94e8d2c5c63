/*
 * Registers folder rename and delete routes under the /api/v1 group and returns that group. Both
 * handlers first resolve the mailbox from the request context and answer 404 when that yields
 * null, so an unresolved mailbox never reaches the folder store. Each success answers 204 with no
 * body.
 */
using System.Net.Mime;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Mail;
using Evribex.Core.Models;
using Evribex.Protocols.Smtp;
using Evribex.Security.Auth;
using Evribex.Server.Configuration;
using Evribex.Server.Services;
using Evribex.Storage.Sqlite;
using System.Text.Json;

using Evribex.Core.Auth;
namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    public static RouteGroupBuilder MapWebmailEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api/v1");

        api.MapPatch("/mailboxes/{mailboxId:guid}/folders", async (Guid mailboxId, UpdateFolderRequestDto req, HttpContext http, IMailStore store, IMapiStore mapi,      WebAuthnAndStepUpService auth,
     SharingService sharing, CancellationToken ct) =>
        {
            var mailbox = await ResolveOwnedMailbox(http, store, mailboxId, ct);
            if (mailbox is null) return Results.NotFound();
            var f = await mapi.FindFolderByIdAsync(mailboxId, req.FolderId, ct);
            if (f is null) return Results.NotFound();
            // A null DisplayName keeps the current name, and the existing parent is passed back
            // unchanged, so this call renames but never moves the folder.
            await mapi.UpdateFolderAsync(mailboxId, req.FolderId, req.DisplayName ?? f.DisplayName, f.ParentFolderId, ct);

            return Results.NoContent();
        });

        api.MapDelete("/mailboxes/{mailboxId:guid}/folders/{folderId:guid}", async (Guid mailboxId, HttpContext http, IMailStore store, IMapiStore mapi,      WebAuthnAndStepUpService auth,
     SharingService sharing, CancellationToken ct) =>
        {
            var mailbox = await ResolveOwnedMailbox(http, store, mailboxId, ct);
            if (mailbox is null) return Results.NotFound();
            // The id is read from route values; the guid route constraint admits only guid-shaped
            // segments, and any failed parse still yields 404.
            if (!Guid.TryParse(http.GetRouteValue("folderId")?.ToString(), out var folderId)) return Results.NotFound();
            // Unlike the PATCH handler, this one does not look the folder up before calling the
            // store.
            await mapi.DeleteFolderAsync(mailboxId, folderId, ct);

            return Results.NoContent();
        });

        // Returning the group lets the caller attach further routes or conventions to it.
        return api;
    }
}
