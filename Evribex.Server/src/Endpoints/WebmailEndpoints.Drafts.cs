using System.Net.Mail;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Security.Spam;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Sieve;
using Evribex.Storage;
using Npgsql;

namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    public static void MapWebmailDraftEndpoints(this IEndpointRouteBuilder app)
    {
        // Discards a draft the client has just saved. It succeeds even when the draft is already
        // gone, so repeated aborts stay harmless.
        app.MapPost("/api/mail/drafts/save-abort", async (HttpContext http, LocalMailDeliveryAndComposeService _, WebAuthnAndStepUpService auth, IMailStore store, Guid draftId, bool? check, CancellationToken ct) =>
        {
            (Principal? pAbort, WebAuthnAndStepUpService.SessionGrant? _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pAbort == null)
            {
                return Results.Unauthorized();
            }

            // With check set, a missing or moved draft is reported as a 409, just as in the save
            // endpoint. Without it, nothing is reported.
            if (check == true && await DraftGoneAsync(store, pAbort, draftId, force: false, ct) is { } gone)
            {
                return gone;
            }

            MailMessageMeta? aMeta = await store.GetMessageByIdAsync(draftId, ct);

            // Only the owner's message in the Drafts folder is deleted. For any other draftId the
            // response still reports removed = true, so it gives no hint about whether that id exists.
            if (aMeta is { } && aMeta.PrincipalId == pAbort.Id)
            {
                Mailbox? delMb = await store.GetMailboxByIdAsync(aMeta.MailboxId, ct);
                if (delMb is { SpecialUse: SpecialUseFolder.Drafts })
                {
                    await store.SoftDeleteOrExpungeAsync(draftId, true, ct);
                }
            }

            return Results.Ok(new { removed = true });
        });
    }

    /// <summary>
    /// The save routes' guard: unless force is true, a save is refused with 409 DRAFT_GONE when the
    /// draft no longer exists, belongs to someone else, is soft-deleted, or has left the Drafts
    /// folder, so an edit cannot resurrect a draft that was sent or removed on another device.
    /// </summary>
    private static async Task<IResult?> DraftGoneAsync(IMailStore store, Principal user, Guid? draftId, bool? force, CancellationToken ct)
    {
        if (force == true || draftId is not { } id) return null;
        MailMessageMeta? prev = await store.GetMessageByIdAsync(id, ct);
        Mailbox? dMb = prev is null ? null : await store.GetMailboxByIdAsync(prev.MailboxId, ct);
        if (prev is not null && prev.PrincipalId == user.Id && prev.DeletedAtUtc is null && dMb is { SpecialUse: SpecialUseFolder.Drafts })
            return null;
        return Results.Json(
            new { error = "DRAFT_GONE", message = "The draft was changed, sent or deleted on another device." },
            statusCode: 409);
    }
}
