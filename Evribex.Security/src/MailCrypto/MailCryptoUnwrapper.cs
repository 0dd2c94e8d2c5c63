/*
 * Detects and unwraps S/MIME and OpenPGP protection in a MIME tree and reports encryption state,
 * decryption errors, signature results and a possibly rewritten body in one MailCryptoReadResult.
 * Unwrap first gathers application/pgp-keys parts, so the public-key lookup can fall back to them
 * after the caller's stored keys. Process then recurses through the tree, replaces decrypted,
 * opaque-signed or compressed parts with their inner entity, and appends signature results to the
 * shared result. After the walk, ClassifySignatures downgrades valid signatures whose key came
 * from the message itself or that cover only part of it. When the body changed, StripLegacyDisplay
 * records a protected Subject. Scan, Process and CollectAttachedKeys stop past MaxDepth, and
 * decompressed output is capped per result.
 */
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Cms;

namespace Evribex.Security.MailCrypto;

/// <summary>
/// Walks a MIME tree, decrypts and verifies S/MIME and OpenPGP content as a mail client would when the message is
/// opened, and hands back a readResult-shaped account.
/// </summary>
public static class MailCryptoUnwrapper
{
    /// <summary>
    /// Nesting limit shared by Scan, Process and CollectAttachedKeys, with the root at depth 0. An
    /// entity at depth 7 counts as carrying no crypto, is returned unprocessed, and is not searched
    /// for keys.
    /// </summary>
    private const int MaxDepth = 6;
    /// <summary>
    /// Trust sources meaning the key was supplied by the message being read. The merged lookup in
    /// Unwrap reports "attached", and ClassifySignatures turns valid signatures with any of these
    /// sources into unverifiedKey.
    /// </summary>
    private static readonly HashSet<string> InMessageKeySources = new(StringComparer.OrdinalIgnoreCase) { "attached", "autocrypt-message" };

    /// <summary>Decompression-bomb cap shared across all compressed parts of one message.</summary>
    public const long MaxDecompressedBytes = 64L * 1024 * 1024;

    /// <summary>Fast pre-check: does this body carry any crypto at all?</summary>
    public static bool HasCryptoContent(MimeEntity? body) => Scan(body, 0);

    /// <summary>
    /// Returns true as soon as any branch shows S/MIME or PGP structure, an attached key, or an
    /// armor header. Embedded message parts fall to the default case and are not searched.
    /// </summary>
    private static bool Scan(MimeEntity? e, int depth)
    {
        if (e is null || depth > MaxDepth) return false;
        switch (e)
        {
            case ApplicationPkcs7Mime: case MultipartSigned: case MultipartEncrypted:
                return true;
            case Multipart mp:
                foreach (var c in mp) if (Scan(c, depth + 1)) return true;
                return false;
            case MimePart { } part when part.ContentType.IsMimeType("application", "pgp-keys"):
                return true;
            // Only inline plain-text bodies are searched for armor headers; attachments and other
            // text subtypes fall to the default case.
            case TextPart { IsAttachment: false, IsPlain: true } tp:
                var t = tp.Text ?? string.Empty;
                return t.Contains("-----BEGIN PGP MESSAGE-----", StringComparison.Ordinal)
                    || t.Contains("-----BEGIN PGP SIGNED MESSAGE-----", StringComparison.Ordinal);
            default:
                return false;
        }
    }

    /// <summary>Walk <paramref name="body"/> and decrypt/verify its content. Returns a readResult-shaped account.</summary>
    public static MailCryptoReadResult Unwrap(MimeEntity body, MailCryptoUnwrapOptions options)
    {
        // Keys are collected before Process runs, so signatures verified during the walk can use
        // keys attached anywhere in the message, including parts visited later.
        var result = new MailCryptoReadResult();
        CollectAttachedKeys(body, result, 0);

        // Lookup that also consults same-message attached keys (stored account keys win).
        var merged = new MailCryptoUnwrapOptions
        {
            SmimeIdentities = options.SmimeIdentities,
            PgpSecretRings = options.PgpSecretRings,
            PgpPublicKeyLookup = id =>
            {
                // The caller's stored key wins. An attached ring is returned, labelled "attached",
                // only when the store has nothing for this id.
                var stored = options.PgpPublicKeyLookup(id);
                if (stored is not null) return stored;
                var ring = result.AttachedPgpKeys.FirstOrDefault(r => r.GetPublicKey(id) is not null);
                return ring is not null ? (ring, "attached") : null;
            },
            TrustedRootsDer = options.TrustedRootsDer,
            PinnedCertificateSource = options.PinnedCertificateSource,
            UseSystemTrustStore = options.UseSystemTrustStore,
            AllowDecrypt = options.AllowDecrypt,
            FromAddress = options.FromAddress,
        };

        // A changed reference means the root itself was replaced. In-place child replacements
        // already set Changed inside Process.
        var processed = Process(body, merged, result, 0);
        if (!ReferenceEquals(processed, body)) result.Changed = true;
        // Must run after the walk, because CoversWholeMessage flags are set while processing
        // multiparts.
        ClassifySignatures(result);
        if (result.Changed) result.Body = StripLegacyDisplay(processed, result);
        return result;
    }

    /// <summary>
    /// Returns e itself, possibly with children replaced in place, or a new entity that replaces
    /// it. Callers compare references to detect the replacement.
    /// </summary>
    private static MimeEntity Process(MimeEntity e, MailCryptoUnwrapOptions o, MailCryptoReadResult r, int depth)
    {
        if (depth > MaxDepth) return e;
        switch (e)
        {
            case ApplicationPkcs7Mime p7:
                return ProcessPkcs7(p7, o, r, depth);
            // The protocol parameter is matched as a lowercase substring. The signature is
            // verified, and only the first child, the signed content, is processed further and
            // replaces the multipart.
            case MultipartSigned signed when (signed.ContentType.Parameters["protocol"] ?? string.Empty).Trim().ToLowerInvariant().Contains("pgp-signature"):
                r.Signatures.AddRange(VerifyPgpSigned(signed, o));
                return signed.Count > 0 ? Process(signed[0], o, r, depth + 1) : e;
            case MultipartSigned signedSmime when (signedSmime.ContentType.Parameters["protocol"] ?? string.Empty).Trim().ToLowerInvariant().Contains("pkcs7-signature"):
                r.Signatures.AddRange(SmimeEngine.Verify(signedSmime, o));
                return signedSmime.Count > 0 ? Process(signedSmime[0], o, r, depth + 1) : e;
            // A multipart/signed with any other protocol is returned untouched, and its children
            // are not processed.
            case MultipartSigned:
                return e;
            case MultipartEncrypted enc:
                return ProcessPgpEncrypted(enc, o, r, depth);
            case Multipart mp:
            {
                // Part-wise processing: a signature over a sibling part confirms less than the whole message.
                var firstNew = r.Signatures.Count;
                for (var i = 0; i < mp.Count; i++)
                {
                    var child = mp[i];
                    // Embedded messages are skipped, so crypto inside a forwarded message is not
                    // merged into this result.
                    if (child is MessagePart) continue;
                    var replaced = Process(child, o, r, depth + 1);
                    if (!ReferenceEquals(replaced, child)) { mp[i] = replaced; r.Changed = true; }
                }
                // Every signature added while walking these children, at any depth, is marked
                // partial. For example, if Signatures held 1 entry and the children added 2,
                // entries 1 and 2 are flagged.
                for (var i = firstNew; i < r.Signatures.Count; i++) r.Signatures[i].CoversWholeMessage = false;
                return e;
            }
            case TextPart { IsAttachment: false, IsPlain: true } tp:
                return ProcessInline(tp, o, r);
            default:
                return e;
        }
    }

    /// <summary>
    /// Resolves the CMS kind, then decrypts, verifies or decompresses, and recursively processes
    /// the inner entity. On failure the original part is kept.
    /// </summary>
    private static MimeEntity ProcessPkcs7(ApplicationPkcs7Mime p7, MailCryptoUnwrapOptions o, MailCryptoReadResult r, int depth)
    {
        var kind = p7.SecureMimeType;
        if (kind == SecureMimeType.Unknown)
        {
            // Sniff the CMS ContentType OID when MimeKit cannot tell the kind from the headers.
            var cmsOid = SmimeEngine.CmsContentType(SmimeEngine.Decode(p7));
            // Only these four OIDs map to a kind; anything else stays Unknown and reaches the
            // default case.
            kind = cmsOid switch
            {
                "1.2.840.113549.1.7.3" => SecureMimeType.EnvelopedData,
                "1.2.840.113549.1.9.16.1.23" => SecureMimeType.AuthEnvelopedData,
                "1.2.840.113549.1.7.2" => SecureMimeType.SignedData,
                "1.2.840.113549.1.9.16.1.9" => SecureMimeType.CompressedData,
                _ => SecureMimeType.Unknown,
            };
        }
        switch (kind)
        {
            case SecureMimeType.EnvelopedData:
            case SecureMimeType.AuthEnvelopedData:
                r.IsEncrypted = true;
                // ??= keeps the method and error from the first layer seen when layers are nested.
                r.EncryptionMethod ??= "smime";
                // Without decrypt permission the encrypted part stays in place and the error is
                // NOT_OWNER.
                if (!o.AllowDecrypt) { r.DecryptError ??= "NOT_OWNER"; return p7; }
                try
                {
                    var inner = SmimeEngine.Decrypt(p7, o.SmimeIdentities);
                    r.Decrypted = true;
                    // Recursing into the decrypted entity lets signed content inside the
                    // encryption be verified.
                    return Process(inner, o, r, depth + 1);
                }
                catch (MailCryptoException ex) { r.DecryptError ??= ex.Code; return p7; }
            case SecureMimeType.SignedData:
            {
                // Opaque signature: the signed object is the whole story.
                var (content, sigs) = SmimeEngine.VerifyOpaque(p7, o);
                r.Signatures.AddRange(sigs);
                // When VerifyOpaque yields no content, the signatures are still recorded but the
                // p7 part stays.
                return content is not null ? Process(content, o, r, depth + 1) : p7;
            }
            case SecureMimeType.CompressedData:
            {
                try
                {
                    var inner = BoundedDecompress(p7, r);
                    // A null result means the shared decompression budget ran out, so the
                    // compressed part is kept.
                    return inner is null ? p7 : Process(inner, o, r, depth + 1);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { return p7; }
            }
            default:
                return p7;    // certs-only / unknown: not a readable body
        }
    }

    private static MimeEntity ProcessPgpEncrypted(MultipartEncrypted enc, MailCryptoUnwrapOptions o, MailCryptoReadResult r, int depth)
    {
        r.IsEncrypted = true;
        r.EncryptionMethod ??= "pgp";
        if (!o.AllowDecrypt) { r.DecryptError ??= "NOT_OWNER"; return enc; }
        // With no secret rings, decryption is not attempted and NO_PRIVATE_KEY is recorded.
        if (o.PgpSecretRings.Count == 0) { r.DecryptError ??= "NO_PRIVATE_KEY"; return enc; }

        // The lookup lets the context check signatures embedded inside the encrypted payload.
        using var ctx = new EvribexOpenPgpContext(null, o.PgpSecretRings, id => o.PgpPublicKeyLookup(id)?.ring);
        try
        {
            var inner = enc.Decrypt(ctx, out var invalid);
            r.Decrypted = true;
            // Signatures found inside the decrypted data are described the same way as detached
            // ones.
            if (invalid is not null && invalid.Count > 0) r.Signatures.AddRange(DescribePgp(invalid, o));
            return Process(inner, o, r, depth + 1);
        }
        catch (PrivateKeyNotFoundException) { r.DecryptError ??= "NO_MATCHING_KEY"; }
        catch (Exception ex) when (ex is PgpException or FormatException or IOException or InvalidOperationException or ArgumentException or Org.BouncyCastle.Crypto.CryptoException)
        { r.DecryptError ??= "DECRYPT_FAILED"; }
        // Reached only after one of the catches, so the encrypted part stays in the tree.
        return enc;
    }

    private static IEnumerable<MailSignatureResult> VerifyPgpSigned(MultipartSigned signed, MailCryptoUnwrapOptions o)
    {
        using var ctx = new EvribexOpenPgpContext(null, null, id => o.PgpPublicKeyLookup(id)?.ring);
        MimeKit.Cryptography.DigitalSignatureCollection sigs;
        // Any verification exception, except cancellation, becomes a single invalid result instead
        // of failing the whole read.
        try { sigs = signed.Verify(ctx); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return [new MailSignatureResult { Method = "pgp", Status = "invalid", Reason = "signatureUnreadable" }]; }
        return DescribePgp(sigs, o);
    }

    /// <summary>
    /// Assigns each signature the first matching status: unknownKey when the key is not found, then
    /// contentModified, revoked, keyExpired, addressMismatch, and otherwise valid.
    /// </summary>
    private static List<MailSignatureResult> DescribePgp(MimeKit.Cryptography.DigitalSignatureCollection sigs, MailCryptoUnwrapOptions o)
    {
        var results = new List<MailSignatureResult>();
        foreach (var sig in sigs)
        {
            var r = new MailSignatureResult { Method = "pgp" };
            var keyId = PgpSignatureKeyId(sig);
            r.PgpKeyId = keyId;
            // Key id 0 means no id could be read; the hex id stays null and the key lookup below
            // is skipped.
            r.KeyId = keyId != 0 ? PgpEngine.KeyIdHex(keyId) : null;
            // A default CreationDate gives a null time; any other value is taken as UTC.
            try { r.SignedAtUtc = sig.CreationDate == default ? null : new DateTimeOffset(DateTime.SpecifyKind(sig.CreationDate, DateTimeKind.Utc)); }
            catch (ArgumentException) { /* out-of-range creation date: leave null, never rethrow */ }
            r.Algorithm = sig.DigestAlgorithm.ToString().ToUpperInvariant();
            var known = r.PgpKeyId != 0 ? o.PgpPublicKeyLookup(r.PgpKeyId) : null;
            if (sig.SignerCertificate is null || known is null)
            {
                r.Status = "unknownKey"; r.Reason = "keyNotFound"; results.Add(r); continue;
            }
            // Called before the checks below, which read r.NotAfter and r.Emails.
            PgpEngine.FillPgp(r, known.Value.ring, known.Value.source);
            bool valid;
            try { valid = sig.Verify(true); }
            catch (Exception ex) when (ex is DigitalSignatureVerifyException or PgpException or PublicKeyNotFoundException) { valid = false; }
            var pub = known.Value.ring.GetPublicKey();
            if (!valid) { r.Status = "invalid"; r.Reason = "contentModified"; }
            else if (pub.IsRevoked()) { r.Status = "invalid"; r.Reason = "revoked"; }
            else if (r.NotAfter is { } expiry && r.SignedAtUtc is { } at && at > expiry) { r.Status = "expired"; r.Reason = "keyExpired"; }
            else if (!string.IsNullOrEmpty(o.FromAddress) && !r.Emails.Contains(o.FromAddress.Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase))
            { r.Status = "mismatch"; r.Reason = "addressMismatch"; }
            else r.Status = "valid";
            results.Add(r);
        }
        return results;
    }

    /// <summary>Key id of an OpenPGP signature: from the signer certificate when present, otherwise read
    /// via reflection from the nested Signature/OnePassSignature property.</summary>
    private static long PgpSignatureKeyId(MimeKit.Cryptography.IDigitalSignature sig)
    {
        // The signer certificate wins. Otherwise the two properties are tried in order, and 0 is
        // returned when neither yields a key id.
        if (sig.SignerCertificate is OpenPgpDigitalCertificate osc) return osc.PublicKey.KeyId;
        foreach (var name in new[] { "Signature", "OnePassSignature" })
        {
            var inner = sig.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(sig);
            if (inner is PgpSignature ps) return ps.KeyId;
            if (inner is PgpOnePassSignature op) return op.KeyId;
        }
        return 0;
    }

    /// <summary>
    /// Encryption takes precedence: text containing both markers is treated as an encrypted
    /// message.
    /// </summary>
    private static MimeEntity ProcessInline(TextPart tp, MailCryptoUnwrapOptions o, MailCryptoReadResult r)
    {
        var text = tp.Text ?? string.Empty;
        var isEncrypted = text.Contains("-----BEGIN PGP MESSAGE-----", StringComparison.Ordinal);
        var isSigned = !isEncrypted && text.Contains("-----BEGIN PGP SIGNED MESSAGE-----", StringComparison.Ordinal);
        if (!isEncrypted && !isSigned) return tp;

        if (isEncrypted)
        {
            r.IsEncrypted = true;
            r.EncryptionMethod ??= "pgp-inline";
            if (!o.AllowDecrypt) { r.DecryptError ??= "NOT_OWNER"; return tp; }
            var b = text.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.Ordinal);
            // The end marker is searched from the start marker onward. Without an end marker the
            // part is returned unchanged.
            var en = text.IndexOf("-----END PGP MESSAGE-----", b, StringComparison.Ordinal);
            if (en < 0) return tp;
            // Slices from the begin marker through the end marker. For example, begin at 10 and
            // end at 200 gives text[10..225], because the end marker is 25 characters long.
            var armor = text[b..(en + "-----END PGP MESSAGE-----".Length)] + "\n";
            using var ctx = new EvribexOpenPgpContext(null, o.PgpSecretRings, id => o.PgpPublicKeyLookup(id)?.ring);
            try
            {
                var (plain, sigs) = PgpEngine.DecryptArmored(Encoding.ASCII.GetBytes(armor), ctx);
                r.Decrypted = true;
                if (sigs is not null && sigs.Count > 0)
                    foreach (var x in DescribePgp(sigs, o)) { x.Inline = true; r.Signatures.Add(x); }
                var decoded = DecodeText(plain);
                var before = text[..b].TrimEnd();
                var after = text[(en + "-----END PGP MESSAGE-----".Length)..].TrimStart();
                // Any text outside the armor marks every Inline signature in the result as
                // partial, not only the ones just added.
                if (before.Length > 0 || after.Length > 0)
                    foreach (var x in r.Signatures.Where(x => x.Inline)) x.CoversWholeMessage = false;
                // Before, decrypted and after texts are joined with blank lines, and empty pieces
                // are dropped.
                return NewPlain(tp, string.Join("\n\n", new[] { before, decoded, after }.Where(s => s.Length > 0)));
            }
            catch (PrivateKeyNotFoundException) { r.DecryptError ??= "NO_MATCHING_KEY"; }
            catch (Exception ex) when (ex is PgpException or IOException or InvalidOperationException or ArgumentException or Org.BouncyCastle.Crypto.CryptoException)
            { r.DecryptError ??= "DECRYPT_FAILED"; }
            return tp;
        }

        // Cleartext signature: the verified literal's text is the new body.
        using var ms = new MemoryStream();
        // The raw decoded content bytes, not tp.Text, are passed to verification.
        tp.Content?.DecodeTo(ms);
        var (lit, sig) = PgpEngine.VerifyCleartext(ms.ToArray(), o.PgpPublicKeyLookup);
        // Without both a signature and a literal, the part is returned unchanged.
        if (sig is null || lit is null) return tp;
        // Only a valid status is downgraded to mismatch; other statuses are kept.
        if (sig.Status == "valid" && !string.IsNullOrEmpty(o.FromAddress)
            && !sig.Emails.Contains(o.FromAddress.Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase))
        { sig.Status = "mismatch"; sig.Reason = "addressMismatch"; }
        r.Signatures.Add(sig);
        // The literal is turned back into bytes through Latin-1, one byte per character, then
        // decoded with the part's charset, or UTF-8 when it has none.
        var clear = (tp.ContentType.CharsetEncoding ?? Encoding.UTF8).GetString(Encoding.Latin1.GetBytes(lit));
        return NewPlain(tp, clear);
    }

    /// <summary>Bounded CMS decompression; cap is shared across all parts of this response via
    /// <see cref="MailCryptoReadResult.DecompressedBytes"/>.</summary>
    private static MimeEntity? BoundedDecompress(ApplicationPkcs7Mime p7, MailCryptoReadResult r)
    {
        // Remaining budget for this result. For example, with 60 MiB already used, 4 MiB remain.
        var remaining = MaxDecompressedBytes - r.DecompressedBytes;
        if (remaining <= 0) return null;
        using var src = new CmsCompressedDataParser(SmimeEngine.Decode(p7)).GetContent().ContentStream;
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            // Overflow sets the counter to the cap, so every later compressed part returns null at
            // once.
            if (ms.Length + n > remaining)
            { r.DecompressedBytes = MaxDecompressedBytes; return null; }
            ms.Write(buf, 0, n);
        }
        // Only fully decompressed parts are added to the shared counter.
        r.DecompressedBytes += ms.Length;
        // Rewinds the stream so MimeEntity.Load parses from the first byte.
        ms.Position = 0;
        return MimeEntity.Load(ms);
    }

    private static void ClassifySignatures(MailCryptoReadResult r)
    {
        // Key came from the very mail it vouches for: downgrade.
        foreach (var s in r.Signatures.Where(s => s.Status == "valid"))
        {
            // The in-message key check is tested first, so a partial signature with an attached
            // key is reported as unverifiedKey.
            if (s.TrustSource is not null && InMessageKeySources.Contains(s.TrustSource)) { s.Status = "unverifiedKey"; s.Reason = "keyFromMessage"; }
            else if (!s.CoversWholeMessage) { s.Status = "partial"; s.Reason = "partialCoverage"; }
        }
    }

    private static string DecodeText(byte[] plain)
    {
        // Decodes as strict UTF-8 without a BOM. Invalid bytes fall back to Latin-1, which decodes
        // any byte sequence.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(plain); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(plain); }
    }

    private static TextPart NewPlain(TextPart original, string text)
    {
        // The replacement is UTF-8 text/plain. Only the format parameter is carried over; other
        // parameters and headers of the original are not.
        var tp = new TextPart("plain");
        tp.SetText(Encoding.UTF8, text);
        var fmt = original.ContentType.Parameters["format"];
        if (fmt is not null) tp.ContentType.Parameters["format"] = fmt;
        return tp;
    }

    private static void CollectAttachedKeys(MimeEntity? e, MailCryptoReadResult r, int depth)
    {
        if (e is null || depth > MaxDepth) return;
        // Only multiparts are descended into, so keys inside embedded messages are not collected.
        if (e is Multipart mp) { foreach (var c in mp) CollectAttachedKeys(c, r, depth + 1); return; }
        if (e is MimePart { } part && part.ContentType.IsMimeType("application", "pgp-keys"))
        {
            try
            {
                var (pubs, secs) = PgpEngine.ParseKeys(SmimeEngine.Decode(part));
                r.AttachedPgpKeys.AddRange(pubs);
                // Secret rings are reduced to their public part so they can serve signature
                // lookups.
                r.AttachedPgpKeys.AddRange(secs.Select(PgpEngine.ToPublic));
            }
            catch (MailCryptoException) { /* unparseable attachment: ignore */ }
        }
    }

    /// <summary>Record the protected Subject and remove a leading legacy display part.</summary>
    private static MimeEntity StripLegacyDisplay(MimeEntity body, MailCryptoReadResult r)
    {
        // Returns the body unchanged unless its root content type has a protected-headers or hp
        // parameter.
        if (body.ContentType.Parameters["protected-headers"] is null && body.ContentType.Parameters["hp"] is null) return body;
        var subject = body.Headers[HeaderId.Subject];
        if (subject is { Length: > 0 }) r.ProtectedSubject = subject.Trim();
        // The first child is removed only when the multipart has more than one child and the first
        // one is a legacy display text part.
        if (body is Multipart mp && mp.Count > 1 && mp[0] is TextPart legacy
            && (legacy.ContentType.Parameters["protected-headers"] is not null
                || legacy.ContentType.Parameters["hp-legacy-display"] is not null
                || legacy.ContentType.IsMimeType("text", "rfc822-headers")))
            mp.RemoveAt(0);
        return body;
    }
}
