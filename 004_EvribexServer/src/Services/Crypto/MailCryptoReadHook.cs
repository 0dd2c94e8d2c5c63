using Evribex.Core.Domain;
using MimeKit;
using Evribex.Security.MailCrypto;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// Read-path hook of the mail views: opens an S/MIME or OpenPGP payload in place for the reader
/// through <see cref="MailCryptoService"/> and marks a decrypted answer as not cacheable.
/// </summary>
public static class MailCryptoReadHook
{
    /// <summary>
    /// Returns null when the message carries no crypto content or the crypto service is not
    /// registered. <paramref name="ownerObservedPostSend"/> marks a repeated look at a message
    /// already shown (export, preview, office viewer); such reads collect no sender keys.
    /// </summary>
    public static async Task<MailCryptoReadResult?> UnwrapAsync(
        HttpContext http, Principal reader, MailMessageMeta meta, MimeMessage mime, CancellationToken ct,
        bool ownerObservedPostSend = false)
    {
        var crypto = http.RequestServices.GetService<MailCryptoService>();
        if (crypto is null) return null;
        var result = await crypto.UnwrapForReadingAsync(reader, meta, mime, harvest: !ownerObservedPostSend, ct).ConfigureAwait(false);
        if (result is { Decrypted: true })
            http.Response.Headers.CacheControl = "no-store";
        return result;
    }
}
