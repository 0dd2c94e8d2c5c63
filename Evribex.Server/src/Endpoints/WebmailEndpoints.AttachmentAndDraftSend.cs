/*
 * Serves webmail attachment downloads and sends drafts. Attachment authenticates the caller,
 * checks read permission on the message's mailbox, loads the stored MIME blob and unwraps mail
 * crypto. It then picks a response path: an embedded message as an .eml file, a disarmed copy, a
 * buffered uncached download, or a streamed response that can be cached and carries an ETag.
 * SendDraft authenticates and hands the draft to the delivery service, mapping success to 200 and
 * failure to 400.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Security.MailCrypto;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Crypto;
using Evribex.Security.Webmail;
using Evribex.Security.Spam;
namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    public static async Task<IResult> Attachment(Guid messageId, int index, string? cdr, HttpContext http, IMailStore store, IBlobStore blobStore, WebAuthnAndStepUpService auth, SharingService sharing, ActiveSpamDefenseRuntimeService activeDefense, CancellationToken ct)
    {
        // A null first item means no authenticated principal, so nothing else is loaded.
        var authResult = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct); if (authResult.Item1 is null) return Results.Unauthorized();
        var m = await store.GetMessageByIdAsync(messageId, ct); if (m is null) return Results.NotFound();
        var ownerDeny = await MailboxAccessGuard.DenyAsync(sharing, store, authResult.Item1, m.PrincipalId, m.MailboxId, SharePermissions.Read, ct); if (ownerDeny is { }) return ownerDeny;
        await using var blob = await blobStore.OpenReadAsync(m.BlobSha256Hex, ct);
        if (blob is null) return Results.NotFound();
        var msg = await MimeMessage.LoadAsync(blob, ct);
        // Captured before unwrapping so the stored state decides caching; an at-rest encrypted
        // message never takes the cacheable path.
        var alreadyAtRest = MailboxAtRestEncryptor.IsAlreadyEncrypted(msg);
        await Evribex.Server.Services.Crypto.MailCryptoReadHook.UnwrapAsync(http, authResult.Item1, m, msg, ct, true);
        // A no-store directive already on the response also rules out the ETag and caching path
        // further down.
        var noStoreApplied = alreadyAtRest
            || http.Response.Headers.CacheControl.ToString().Contains("no-store", StringComparison.OrdinalIgnoreCase);
        var atts = msg.Attachments.ToList();
        // The index is zero-based into msg.Attachments. An attached message is re-serialized as
        // message/rfc822, and its name falls back to the subject plus .eml; for example, index 2
        // with a blank subject gives attachment-2.eml.
        if (index >= 0 && index < atts.Count && atts[index] is MessagePart mp && mp.Message is { } inner)
        {
            var memory = new MemoryStream();
            await inner.WriteToAsync(memory, ct);
            memory.Position = 0;
            var attachmentName = mp.ContentDisposition?.FileName ?? mp.ContentType.Name ?? $"{(string.IsNullOrWhiteSpace(inner.Subject) ? $"attachment-{index}" : inner.Subject)}.eml";
            return UntrustedFileResults.Download(memory, "message/rfc822", attachmentName, $"attachment-{index}.eml");
        }
        // A negative or out-of-range index, a part that is not a MimePart, or a part without
        // content all give 404.
        if (index < 0 || index >= atts.Count || atts[index] is not MimePart part || part.Content is null) return Results.NotFound();
        var fileName = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? $"attachment-{index}.bin";
        var policy = activeDefense.ResolveForAccount(authResult.Item1);
        // Only "1", or "true" or "yes" in any case, count as an explicit request; null or any
        // other value does not.
        var explicitDisarm = cdr is "1" || string.Equals(cdr, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(cdr, "yes", StringComparison.OrdinalIgnoreCase);
        // Disarming also happens without a request when account policy enables both CDR and
        // auto-disarm of untrusted attachments.
        var disarmRequest = explicitDisarm
            || (policy.ContentDisarmAndReconstruction && policy.AttachmentAutoDisarmUntrusted);
        if (disarmRequest)
        {
            using var raw = new MemoryStream();
            // The whole decoded attachment is buffered, because the engine takes a byte array.
            await part.Content.DecodeToAsync(raw, ct);
            var selected = AttachmentSandboxAndCdrEngine.DisarmAttachment(fileName, part.ContentType.MimeType, raw.ToArray());
            return UntrustedFileResults.Download(
                selected.DisarmedBytes,
                selected.DisarmedContentType,
                selected.DisarmedFileName,
                $"attachment-{index}.bin");
        }
        // This copy is buffered and gets no ETag or cache headers.
        if (noStoreApplied)
        {
            var raw = new MemoryStream();
            await part.Content.DecodeToAsync(raw, ct);
            raw.Position = 0;
            return UntrustedFileResults.Download(raw, part.ContentType.MimeType, fileName, $"attachment-{index}.bin");
        }
        // The ETag joins the blob hash and the index, so it stays the same for each stored
        // attachment; a hash abc with index 1 gives "abc-1".
        var etag = $"\"{m.BlobSha256Hex}-{index}\"";
        http.Response.Headers.ETag = etag;
        http.Response.Headers.CacheControl = "private, max-age=3600";
        http.Response.Headers.XContentTypeOptions = "nosniff";
        http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; sandbox";
        // The headers are set before this check, so a 304 still carries the ETag and the cache
        // policy.
        if (IfNoneMatchMatches(http.Request.Headers, etag))
        {
            http.Response.StatusCode = StatusCodes.Status304NotModified;
            return Results.Empty;
        }
        var safeName = UntrustedDownloadPolicy.SafeFileName(fileName, $"attachment-{index}.bin");
        var contentDisposition = new ContentDispositionHeaderValue("attachment");
        contentDisposition.SetHttpFileName(safeName);
        http.Response.Headers.ContentDisposition = contentDisposition.ToString();
        http.Response.ContentType = UntrustedDownloadPolicy.SafeContentType(part.ContentType.MimeType);
        http.Response.StatusCode = StatusCodes.Status200OK;
        // HEAD requests get headers only; otherwise the part is decoded straight into the response
        // body.
        if (!HttpMethods.IsHead(http.Request.Method)) await part.Content.DecodeToAsync(http.Response.Body, ct);
        return Results.Empty;
    }

    public static async Task<IResult> SendDraft(Guid draftId, bool? force, ComposeMailRequestDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, CancellationToken ct)
    {
        var authResult = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct); if (authResult.Item1 is null) return Results.Unauthorized();
        // A null force counts as false.
        var result = await delivery.SendDraftAsync(draftId, authResult.Item1, force == true, ct);
        return result.Succeeded ? Results.Ok(result) : Results.BadRequest(result);
    }
}
