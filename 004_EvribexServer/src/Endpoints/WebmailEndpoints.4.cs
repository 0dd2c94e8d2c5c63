using System.Net.Mail;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Platform;
using Evribex.Security.Auth;
using Evribex.Security.Spam;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Sieve;
using Evribex.Sieve.Runtime;
using Evribex.Storage;
using Npgsql;

namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/mail/drafts", async (HttpContext http, LocalMailDeliveryAndComposeService delivery,
            WebAuthnAndStepUpService auth, IMailStore store,
            bool? force,
            Guid draftId,
            ComposeMailRequestDto req,
            CancellationToken ct) =>
        {
            (Principal? pDrAll, WebAuthnAndStepUpService.SessionGrant? _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pDrAll == null)
            {
                return Results.Unauthorized();
            }

            // Unless force is true, the save is refused when the draft no longer exists, belongs
            // to someone else, is soft-deleted, or has left the Drafts folder. This keeps an edit
            // from resurrecting a draft that was sent or removed on another device.
            if (force != true)
            {
                MailMessageMeta? prev = await store.GetMessageByIdAsync(draftId, ct);
                // The mailbox is loaded only when the message exists. A null mailbox then fails
                // the Drafts check below.
                Mailbox? dMb = prev is null ? null : await store.GetMailboxByIdAsync(prev.MailboxId, ct);
                if (prev is not {  } || prev.PrincipalId != pDrAll.Id ||
                    prev.DeletedAtUtc is not null ||
                    dMb is not { SpecialUse: SpecialUseFolder.Drafts })
                {
                    return Results.Json(
                        new { error = "DRAFT_GONE", message = "The draft was changed, sent or deleted on another device." },
                        statusCode: 409);
                }
            }

            SaveDraftResultDto result = await delivery.SaveDraftAsync(pDrAll, req, draftId, ct);
            return result.Succeeded ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Discards a draft the client has just saved. It succeeds even when the draft is already
        // gone, so repeated aborts stay harmless.
        app.MapPost("/api/mail/drafts/save-abort", async (HttpContext http, LocalMailDeliveryAndComposeService _, WebAuthnAndStepUpService auth, IMailStore store, Guid draftId, bool? check, CancellationToken ct) =>
        {
            (Principal? pAbort, WebAuthnAndStepUpService.SessionGrant? _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (pAbort == null)
            {
                return Results.Unauthorized();
            }

            MailMessageMeta? aMeta = await store.GetMessageByIdAsync(draftId, ct);
            // With check set, a missing or moved draft is reported as a 409, just as in the save
            // endpoint. Without it, nothing is reported.
            if (check == true)
            {
                Mailbox? aMb = aMeta is null ? null : await store.GetMailboxByIdAsync(aMeta.MailboxId, ct);
                if (aMeta is null || aMeta.PrincipalId != pAbort.Id || aMeta.DeletedAtUtc is not null || aMb is not { SpecialUse: SpecialUseFolder.Drafts })
                {
                    return Results.Json(
                        new { error = "DRAFT_GONE", message = "The draft was changed, sent or deleted on another device." },
                        statusCode: 409);
                }
            }

            // Only the owner's message is deleted. For any other draftId the response still
            // reports removed = true, so it gives no hint about whether that id exists.
            if (aMeta is { } && aMeta.PrincipalId == pAbort.Id)
            {
                await store.SoftDeleteOrExpungeAsync(draftId, true, ct);
            }

            return Results.Ok(new { removed = true });
        });

        // Inspects one attachment and returns a sandbox report with download paths. The attachment
        // bytes themselves are never returned here.
        app.MapGet("/api/mail/messages/{messageId:guid}/attachments/{index:int}", async (HttpContext http, WebAuthnAndStepUpService auth, IMailStore store,
            int index, Guid messageId, SharingAccessService sharing, MessageByteStore blobStore,
            ActiveDefensePolicyResolver activeDefense,
            CancellationToken ct) =>
        {
            (Principal? p, WebAuthnAndStepUpService.SessionGrant? _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p == null)
            {
                return Results.Unauthorized();
            }

            MailMessageMeta? m = await store.GetMessageByIdAsync(messageId, ct);
            if (m == null)
            {
                return Results.NotFound();
            }

            // Shared mailboxes are checked against the owner's principal with Read permission. A
            // non-null result is the ready-made denial response.
            IResult? m2 = await MailboxAccessGuard.DenyAsync(sharing, store, p, m.PrincipalId, m.MailboxId, SharePermissions.Read, ct);
            if (m2 is not null)
            {
                return m2;
            }

            await using Stream? bodyStream = await blobStore.OpenReadAsync(m.BlobSha256Hex, ct);
            if (bodyStream is null)
            {
                return Results.NotFound();
            }

            MimeMessage wire = await MimeMessage.LoadAsync(bodyStream, ct);
            // Decrypting or unwrapping must happen before Attachments is read. Otherwise the list
            // and its indexes would describe the wrapped message rather than what the user sees.
            await Services.Crypto.MailCryptoReadHook.UnwrapAsync(http, p, m, wire, ct, true);
            IList<MimeEntity> atts = wire.Attachments.ToList();
            // The index is zero-based over Attachments, so for three attachments only 0 to 2 are
            // valid.
            if (index < 0 || index >= atts.Count)
            {
                return Results.NotFound();
            }
            // The fallback name is one-based: index 0 becomes "attachment-1.bin".
            string? fileName = atts[index].ContentDisposition?.FileName ?? atts[index].ContentType.Name ?? $"attachment-{index + 1}.bin";
            string mime = atts[index].ContentType.MimeType;
            // Leaf parts are decoded from their transfer encoding, so the sandbox sees the raw
            // file bytes.
            if (atts[index] is MimePart part && part.Content is not null)
            {
                using MemoryStream copy = new MemoryStream();
                await part.Content.DecodeToAsync(copy, ct);
                byte[] bytes = copy.ToArray();
                EffectiveActiveDefensePolicy activeDefenseEffective = activeDefense.ResolveForAccount(p);
                // The password-marker scan covers the subject and the plain-text body, lowercased.
                // It matches German and English words and "pin:", which suggests a
                // password-protected attachment.
                string text = (wire.Subject ?? string.Empty) + '\n' + (wire.TextBody ?? string.Empty);
                string lower = text.ToLowerInvariant();
                bool hasPasswordMarker = lower.Contains("passwort", StringComparison.Ordinal) ||
                                         lower.Contains("kennwort", StringComparison.Ordinal) ||
                                         lower.Contains("password", StringComparison.Ordinal) ||
                                         lower.Contains("pin:", StringComparison.Ordinal);
                // A sandbox session is created, but the call does not wait for a pending cloud
                // hash verdict, so the report may still be incomplete.
                AttachmentSandboxReport sandbox = await AttachmentSandboxAndCdrEngine.InspectAttachmentAsync(
                    index, fileName, mime, bytes, hasPasswordMarker,
                    activeDefenseEffective.AttachmentCloudHashLookup,
                    createSandboxSession: true, cloudWaitWhilePendingAssessment: false, ct);
                // A disarm is attempted only when the report says CDR is possible. Otherwise cdr
                // is null in the response.
                CdrDisarmResult? disarmed = sandbox.CanDisarmCdr
                    ? AttachmentSandboxAndCdrEngine.DisarmAttachment(fileName, mime, bytes)
                    : null;
                object safe = new
                {
                    sandbox,
                    cdr = disarmed is null ? null : new
                    {
                        disarmed.WasModified,
                        disarmed.DisarmedFileName,
                        disarmed.DisarmedContentType,
                        disarmed.DisarmedBytes.Length,
                        disarmed.RemovedComponents,
                        path = $"/api/mail/messages/{m.Id}/attachments/{index}?cdr=1",
                    },
                    path = $"/api/mail/messages/{m.Id}/attachments/{index}",
                };
                return Results.Ok(safe);
            }
            // An attached message is serialized whole, with its headers and MIME structure, and
            // then goes through the same inspection as a leaf part.
            if (atts[index] is MessagePart msgPart && msgPart.Message is not null)
            {
                using MemoryStream copy = new MemoryStream();
                await msgPart.Message.WriteToAsync(copy, ct);
                byte[] bytes = copy.ToArray();
                EffectiveActiveDefensePolicy activeDefenseEffective = activeDefense.ResolveForAccount(p);
                string text = (wire.Subject ?? string.Empty) + '\n' + (wire.TextBody ?? string.Empty);
                string lower = text.ToLowerInvariant();
                bool hasPasswordMarker = lower.Contains("passwort", StringComparison.Ordinal) ||
                                         lower.Contains("kennwort", StringComparison.Ordinal) ||
                                         lower.Contains("password", StringComparison.Ordinal) ||
                                         lower.Contains("pin:", StringComparison.Ordinal);
                AttachmentSandboxReport sandbox = await AttachmentSandboxAndCdrEngine.InspectAttachmentAsync(
                    index, fileName, mime, bytes, hasPasswordMarker,
                    activeDefenseEffective.AttachmentCloudHashLookup,
                    createSandboxSession: true, cloudWaitWhilePendingAssessment: false, ct);
                CdrDisarmResult? disarmed = sandbox.CanDisarmCdr
                    ? AttachmentSandboxAndCdrEngine.DisarmAttachment(fileName, mime, bytes)
                    : null;
                object safe = new
                {
                    sandbox,
                    cdr = disarmed is null ? null : new
                    {
                        disarmed.WasModified,
                        disarmed.DisarmedFileName,
                        disarmed.DisarmedContentType,
                        disarmed.DisarmedBytes.Length,
                        disarmed.RemovedComponents,
                        path = $"/api/mail/messages/{m.Id}/attachments/{index}?cdr=1",
                    },
                    path = $"/api/mail/messages/{m.Id}/attachments/{index}",
                };
                return Results.Ok(safe);
            }
            // Reached for attachments that have no content or are of another entity type.
            return Results.NotFound();
        });
    }
}
