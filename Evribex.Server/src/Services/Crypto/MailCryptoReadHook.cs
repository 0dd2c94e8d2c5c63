using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Evribex.Core.Domain;
using Evribex.Security.MailCrypto;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// The one step every read path (webmail, conversations, attachments, AI assistant, WOPI) takes
/// before it shows a message: S/MIME, OpenPGP and at-rest encrypted content is opened for the
/// reader in place, and a decrypted answer is marked no-store so no cache keeps the plaintext.
/// </summary>
public static class MailCryptoReadHook
{
    /// <summary>
    /// Unwraps <paramref name="mime"/> for <paramref name="reader"/>. The sender's keys are
    /// collected as the crypto service allows, except when the owner looks at a copy after sending
    /// it (<paramref name="ownerObservedPostSend"/>). Null when no crypto service runs or the
    /// message carries no protection.
    /// </summary>
    public static async Task<MailCryptoReadResult?> UnwrapAsync(HttpContext http, Principal reader, MailMessageMeta meta, MimeMessage mime,
        CancellationToken ct, bool ownerObservedPostSend = false)
    {
        var crypto = http.RequestServices.GetService<MailCryptoService>();
        if (crypto is null) return null;
        var result = await crypto.UnwrapForReadingAsync(reader, meta, mime, harvest: !ownerObservedPostSend, ct).ConfigureAwait(false);
        if (result is { Decrypted: true })
            http.Response.Headers.CacheControl = "no-store";
        return result;
    }
}
