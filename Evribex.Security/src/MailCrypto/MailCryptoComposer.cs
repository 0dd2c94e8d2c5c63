/*
 * Builds the body of an outgoing message by leaving it plain, signing it, encrypting it, or both.
 * A method of "pgp" in any letter case goes to the OpenPGP engine, and every other method string
 * goes to S/MIME. A missing signer or recipient list raises MailCryptoException with a stable
 * code, and this happens only when the matching flag is set.
 */
using System;
using System.Collections.Generic;

using MimeKit;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.X509;

namespace Evribex.Security.MailCrypto;

/// <summary>
/// Outbound protection: the body that will appear in the outgoing message.
/// For S/MIME the body is signed first and the signed result is then encrypted.
/// </summary>
public static class MailCryptoComposer
{
    public static MimeEntity Protect(MimeEntity body, string method, bool sign, bool encrypt,
        SmimeIdentity? smimeSigner = null, IReadOnlyList<X509Certificate>? smimeRecipients = null,
        PgpSecretKeyRing? pgpSigner = null, IReadOnlyList<PgpPublicKeyRing>? pgpRecipients = null)
    {
        // With neither flag set, the body comes back unchanged and no keys are needed.
        if (!sign && !encrypt) return body;

        if (string.Equals(method, "pgp", StringComparison.OrdinalIgnoreCase))
        {
            if (sign && pgpSigner == null)
                throw new MailCryptoException("NO_SIGNING_KEY", "No OpenPGP key for signing.");
            if (encrypt)
            {
                IReadOnlyList<PgpPublicKeyRing> recipients = pgpRecipients
                    ?? throw new MailCryptoException("NO_RECIPIENT_KEYS", "No OpenPGP recipient keys.");
                // The signer null check above makes the non-null assertion hold when sign is true.
                return sign ? PgpEngine.SignAndEncrypt(body, pgpSigner!, recipients) : PgpEngine.Encrypt(body, recipients);
            }
            // This line is reached only when sign is true, so the signer was checked.
            return PgpEngine.Sign(body, pgpSigner!);
        }

        var result = body;
        if (sign)
        {
            if (smimeSigner == null) throw new MailCryptoException("NO_SIGNING_KEY", "No S/MIME certificate for signing.");
            result = SmimeEngine.Sign(result, smimeSigner);
        }
        // This step encrypts the already signed entity, so the S/MIME signature ends up inside the
        // ciphertext.
        if (encrypt)
            result = SmimeEngine.Encrypt(result, smimeRecipients
                ?? throw new MailCryptoException("NO_RECIPIENT_CERTIFICATES", "No S/MIME recipient certificates."));
        return result;
    }
}
