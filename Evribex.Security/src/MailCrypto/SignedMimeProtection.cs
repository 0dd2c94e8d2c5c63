/*
 * Detects whether a MIME message already carries signing or encryption, either as a protected MIME
 * container or as inline PGP armor in a text body. IsProtectedMessage tests the body as a
 * container first and scans text only when the body is a single TextPart.
 */
using System;
using MimeKit;

namespace Evribex.Security.MailCrypto;

public static class SignedMimeProtection
{
    public static bool IsProtectedContainer(MimeEntity? entity)
    {
        if (entity == null) return false;
        if (entity.ContentType is not { } contentType) return false;
        if (contentType.MediaType.Equals("multipart", StringComparison.OrdinalIgnoreCase) &&
            (contentType.MediaSubtype.Equals("signed", StringComparison.OrdinalIgnoreCase) ||
             contentType.MediaSubtype.Equals("encrypted", StringComparison.OrdinalIgnoreCase)))
            return true;
        // S/MIME parts, under either the standard or the x- media type.
        if (contentType.IsMimeType("application", "pkcs7-mime") ||
            contentType.IsMimeType("application", "x-pkcs7-mime"))
            return true;
        return false;
    }

    public static bool IsInlinePgp(TextPart part)
    {
        string v;
        // Decoding failures count as unprotected instead of propagating.
        try { v = part.Text ?? string.Empty; } catch (Exception e) when (e is ArgumentException or NotSupportedException) { return false; }
        return v.Contains("-----BEGIN PGP MESSAGE-----", StringComparison.Ordinal) ||
               v.Contains("-----BEGIN PGP SIGNED MESSAGE-----", StringComparison.Ordinal);
    }

    public static bool IsProtectedMessage(MimeMessage message)
    {
        // Only the top-level body is examined; protected parts nested in an ordinary multipart are
        // not detected.
        if (IsProtectedContainer(message.Body)) return true;
        return message.Body is TextPart tp && IsInlinePgp(tp);
    }
}
