/*
 * Generates DKIM keys for mail domains, keeps each domain record supplied with both an RSA and an
 * Ed25519 key, and signs outbound messages with them. EnsureDualDkimKeys fills the empty key slots
 * of a MailDomain from a single legacy key or freshly generated keys, and mirrors the key chosen
 * for the signing mode back into the legacy fields. At send time SignIfConfigured asks
 * ResolveSigningTargets for selector, algorithm and key triples, drops those already signed, and
 * signs with MimeKit over an oversigned header list. Every PEM parse goes through ParsePrivateKey
 * and its process-wide, size-capped cache. The TXT builders derive the public records to publish
 * from the stored private PEMs.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using Evribex.Core.Domain;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Evribex.Security.EmailAuth;

/// <summary>
/// Carries no instance state: SignIfConfigured is the only instance member, and every static helper
/// shares the one static parse cache.
/// </summary>
public sealed class DkimSignerService
{
    /// <summary>
    /// Hard cap on the cached parsed-private-key dictionary.
    /// </summary>
    private const int MaxParsedKeyCacheEntries = 2048;
    /// <summary>
    /// Headers we oversign for DKIM (h= in signature).
    /// Duplicate names add repeated h= entries.
    /// </summary>
    /// <remarks>
    /// Optional BIMI-Selector is oversigned only when BIMI is enabled for the sending domain.
    /// </remarks>
    private static readonly string[] CriticalOversignedHeaders =
    {
        "From", "Sender", "Reply-To", "To", "Cc",
        "Subject", "Date", "Message-Id", "In-Reply-To", "References",
        "MIME-Version", "Content-Type", "Content-Transfer-Encoding",
        "List-Id", "List-Unsubscribe", "List-Unsubscribe-Post"
    };

    /// <summary>
    /// Keyed by the uppercase hex SHA-256 of the PEM text, so only byte-identical PEM strings share
    /// an entry; the same key with different line breaks is parsed and stored again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AsymmetricKeyParameter> ParsedPrivateKeyCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Counts come from the message as it is at call time, so the list has to be built after any
    /// header is injected. With one To, two Cc and no Sender, the list holds To twice, Cc three
    /// times and Sender once. The capacity guess allows each of the 16 names twice, plus room for
    /// BIMI-Selector.
    /// </summary>
    public static IList<string> BuildOversignedHeaderList(MimeMessage message, bool includeBimiSelector = false)
    {
        var list = new List<string>(CriticalOversignedHeaders.Length * 2 + 2);
        foreach (var headerName in CriticalOversignedHeaders)
        {
            AppendOversigned(message, headerName, list);
        }

        if (includeBimiSelector)
        {
            AppendOversigned(message, "BIMI-Selector", list);
        }

        return list;
    }

    private static void AppendOversigned(MimeMessage message, string headerName, List<string> target)
    {
        // Add the name (N+1) times: one entry for every instance present in the message, plus one
        // extra entry so an instance added after signing breaks the signature.
        var present = 0;
        // Header field names compare case-insensitively, so a "cc" header is counted under "Cc".
        for (var i = 0; i < message.Headers.Count; i++)
        {
            if (message.Headers[i].Field.Equals(headerName, StringComparison.OrdinalIgnoreCase))
                present++;
        }

        // This is at least 1 even for an absent header, so every listed name appears in h= at
        // least once.
        var toEmit = present + 1;
        for (var n = 0; n < toEmit; n++)
            target.Add(headerName);
    }

    /// <summary>Generates RSA-2048 DKIM material for a domain (selector + SPKI DNS value).</summary>
    public static GeneratedDkimKeyPair GenerateRsa2048(string domainName, string selector = "s1")
    {
        // The private key is written as a PKCS#1 RSA PEM, while the public half is exported as
        // SubjectPublicKeyInfo DER, the form that the k=rsa p= tag carries.
        using var rsa = RSA.Create(2048);
        var privatePem = rsa.ExportRSAPrivateKeyPem();
        var spki = rsa.ExportSubjectPublicKeyInfo();
        var b64 = Convert.ToBase64String(spki);
        // Only the domain is trimmed and lowercased; the selector is used exactly as passed. For
        // selector "s1" and domain " Example.COM " the name becomes "s1._domainkey.example.com".
        var txtName = selector + "._domainkey." + domainName.Trim().ToLowerInvariant();
        return new GeneratedDkimKeyPair(
            "rsa-sha256",
            selector,
            privatePem,
            txtName,
            "v=DKIM1; k=rsa; p=" + b64);
    }

    /// <summary>
    /// Generates an Ed25519 key pair suitable for RFC 8463 sha256-ed25519 DKIM signing.
    /// Uses BouncyCastle's Ed25519 generator.
    /// </summary>
    public static GeneratedDkimKeyPair GenerateEd25519(string domainName, string selector = "ed1")
    {
        var generator = new Org.BouncyCastle.Crypto.Generators.Ed25519KeyPairGenerator();
        generator.Init(new Org.BouncyCastle.Crypto.Parameters.Ed25519KeyGenerationParameters(
            new Org.BouncyCastle.Security.SecureRandom()));
        var kp = generator.GenerateKeyPair();
        // The casts hold because the Ed25519 generator only produces Ed25519 parameter types.
        var priv = (Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)kp.Private;
        var pub = (Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters)kp.Public;

        // Export private key in PKCS#8 PEM (BouncyCastle supports this natively).
        var sw = new StringWriter();
        using (var pem = new Org.BouncyCastle.OpenSsl.PemWriter(sw))
        {
            pem.WriteObject(priv);
        }

        // Unlike the RSA record, the k=ed25519 p= value is the bare public key with no
        // SubjectPublicKeyInfo wrapper.
        var rawPub = pub.GetEncoded(); // 32 bytes
        var b64 = Convert.ToBase64String(rawPub);
        var txtName = selector + "._domainkey." + domainName.Trim().ToLowerInvariant();
        return new GeneratedDkimKeyPair(
            "ed25519-sha256",
            selector,
            sw.ToString(),
            txtName,
            "v=DKIM1; k=ed25519; p=" + b64);
    }

    /// <summary>
    /// A non-blank signingMode wins; legacyAlgorithm is read only when it is blank. The dual
    /// aliases are tested before the "ed25519" substring check, otherwise "rsa+ed25519" would fall
    /// into Ed25519-only mode. Unrecognised or empty input falls through to "rsa-sha256". Examples:
    /// ("  Both ", anything) gives "dual", (null, "ed25519-sha256") gives "ed25519-sha256", and
    /// (null, null) gives "rsa-sha256".
    /// </summary>
    public static string NormalizeSigningMode(string? signingMode, string? legacyAlgorithm = null)
    {
        var normalized = !string.IsNullOrWhiteSpace(signingMode)
            ? signingMode.Trim().ToLowerInvariant()
            : (legacyAlgorithm ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is "off" or "none" or "disabled")
            return "off";
        if (normalized is "dual" or "both" or "rsa+ed25519" or "ed25519+rsa")
            return "dual";
        if (normalized.Contains("ed25519", StringComparison.Ordinal))
            return "ed25519-sha256";
        return "rsa-sha256";
    }

    /// <summary>
    /// After lowercasing, only ASCII letters, digits, '-' and '_' are kept, so dots, spaces and
    /// non-ASCII characters disappear; leading and trailing '-' and '_' are then trimmed. "
    /// My.Sel-2_ " becomes "mysel-2", while "--" or a blank input returns the fallback, which is
    /// not normalized.
    /// </summary>
    public static string NormalizeSelector(string? selector, string fallback)
    {
        if (string.IsNullOrWhiteSpace(selector))
            return fallback;

        var sb = new StringBuilder(selector.Length);
        var trimmed = selector.Trim().ToLowerInvariant();
        foreach (var ch in trimmed)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch is '-' or '_')
                sb.Append(ch);
        }

        var candidate = sb.ToString().Trim('-', '_');
        return string.IsNullOrEmpty(candidate) ? fallback : candidate;
    }

    /// <summary>
    /// Returns a copy made with the record's with-expression and leaves the input untouched.
    /// modified is true when any of the eight DKIM fields differs by string equality. Default
    /// selectors embed the current UTC year, so keys created in different years get different
    /// default selectors.
    /// </summary>
    public static MailDomain EnsureDualDkimKeys(MailDomain domain, out bool modified, string? preferredMode = null)
    {
        var selectorYear = DateTime.UtcNow.Year;
        var defaultRsaSelector = "s" + selectorYear;
        var defaultEdSelector = "ed" + selectorYear;
        var rsaPem = string.IsNullOrWhiteSpace(domain.DkimRsaPrivateKeyPem) ? null : domain.DkimRsaPrivateKeyPem;
        var edPem = string.IsNullOrWhiteSpace(domain.DkimEd25519PrivateKeyPem) ? null : domain.DkimEd25519PrivateKeyPem;

        var legacyPinnedRsa = false;
        var legacyPinnedEd = false;
        // The legacy key is adopted only into a slot that is still empty, typed by what it parses
        // to. A parse failure is swallowed, so that key takes no slot; the legacy fields are then
        // overwritten further down.
        if (!string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem))
        {
            try
            {
                var parsed = ParsePrivateKey(domain.DkimPrivateKeyPem);
                if (parsed is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)
                {
                    if (edPem == null)
                    {
                        edPem = domain.DkimPrivateKeyPem;
                        legacyPinnedEd = true;
                    }
                }
                else if (rsaPem == null)
                {
                    rsaPem = domain.DkimPrivateKeyPem;
                    legacyPinnedRsa = true;
                }
            }
            catch { /* legacy key may be opaque; ignored */ }
        }

        var rsaResolved = rsaPem != null;
        var edResolved = edPem != null;

        // When the legacy key filled the RSA slot, its own DkimSelector is kept so that an already
        // published record still matches. A dedicated RSA key keeps DkimRsaSelector. Otherwise the
        // new RSA key takes DkimRsaSelector, or DkimSelector if that is blank.
        var rsaSelector = legacyPinnedRsa
            ? NormalizeSelector(domain.DkimSelector, defaultRsaSelector)
            : !string.IsNullOrWhiteSpace(domain.DkimRsaPrivateKeyPem)
                ? NormalizeSelector(domain.DkimRsaSelector, defaultRsaSelector)
                : NormalizeSelector(string.IsNullOrWhiteSpace(domain.DkimRsaSelector) ? domain.DkimSelector : domain.DkimRsaSelector, defaultRsaSelector);
        var edSelector = legacyPinnedEd
            ? NormalizeSelector(domain.DkimSelector, defaultEdSelector)
            : NormalizeSelector(domain.DkimEd25519Selector, defaultEdSelector);

        // Two keys cannot be published under one selector name. If only the Ed25519 key exists,
        // the new RSA key is renamed to "rsa" plus the year ("rsa2-" plus the year if it already
        // had that name). In every other case the Ed25519 selector moves to the default "ed" plus
        // the year, or to "ed2-" plus the year if it already held that default.
        if (rsaSelector.Equals(edSelector, StringComparison.OrdinalIgnoreCase))
        {
            if (edResolved && !rsaResolved)
                rsaSelector = rsaSelector.Equals("rsa" + selectorYear, StringComparison.OrdinalIgnoreCase)
                    ? "rsa2-" + selectorYear
                    : "rsa" + selectorYear;
            else
                edSelector = edSelector.Equals(defaultEdSelector, StringComparison.OrdinalIgnoreCase)
                    ? "ed2-" + selectorYear
                    : defaultEdSelector;
        }

        // Keys are generated only for empty slots, and only the PEM is stored; TXT values are
        // derived later from the PEM by TryBuildDualDnsTxtRecords.
        if (rsaPem == null)
            rsaPem = GenerateRsa2048(domain.Name, rsaSelector).PrivateKeyPem;
        if (edPem == null)
            edPem = GenerateEd25519(domain.Name, edSelector).PrivateKeyPem;

        // An explicit preferredMode overrides the stored mode, and the stored DkimAlgorithm is
        // used only when both are blank.
        var normalizedMode = NormalizeSigningMode(preferredMode ?? domain.DkimSigningMode, domain.DkimAlgorithm);
        var legacyAlgorithm = normalizedMode;
        // The legacy single-key fields mirror the Ed25519 key only in Ed25519 mode; "dual", "off"
        // and "rsa-sha256" mirror the RSA key. DkimAlgorithm receives the normalized mode itself,
        // which can be "dual" or "off".
        var legacySelector = normalizedMode == "ed25519-sha256" ? edSelector : rsaSelector;
        var legacyPem = normalizedMode == "ed25519-sha256" ? edPem : rsaPem;

        var updated = domain with
        {
            DkimSigningMode = normalizedMode,
            DkimRsaSelector = rsaSelector,
            DkimRsaPrivateKeyPem = rsaPem,
            DkimEd25519Selector = edSelector,
            DkimEd25519PrivateKeyPem = edPem,
            DkimAlgorithm = legacyAlgorithm,
            DkimSelector = legacySelector,
            DkimPrivateKeyPem = legacyPem
        };
        modified = updated.DkimSigningMode != domain.DkimSigningMode ||
                   updated.DkimRsaSelector != domain.DkimRsaSelector ||
                   updated.DkimRsaPrivateKeyPem != domain.DkimRsaPrivateKeyPem ||
                   updated.DkimEd25519Selector != domain.DkimEd25519Selector ||
                   updated.DkimEd25519PrivateKeyPem != domain.DkimEd25519PrivateKeyPem ||
                   updated.DkimAlgorithm != domain.DkimAlgorithm ||
                   updated.DkimSelector != domain.DkimSelector ||
                   updated.DkimPrivateKeyPem != domain.DkimPrivateKeyPem;
        return updated;
    }

    private static List<(string Selector, DkimSignatureAlgorithm Algorithm, Org.BouncyCastle.Crypto.AsymmetricKeyParameter Key)> ResolveSigningTargets(
        MailDomain senderDomain)
    {
        // A legacy PEM that matches neither dedicated PEM counts as pinned. In that case
        // DkimSigningMode is ignored and the mode comes from DkimAlgorithm alone.
        var isLegacyPinnedKey = !string.IsNullOrWhiteSpace(senderDomain.DkimPrivateKeyPem) &&
                                !string.Equals(senderDomain.DkimPrivateKeyPem, senderDomain.DkimRsaPrivateKeyPem, StringComparison.Ordinal) &&
                                !string.Equals(senderDomain.DkimPrivateKeyPem, senderDomain.DkimEd25519PrivateKeyPem, StringComparison.Ordinal);
        var mode = NormalizeSigningMode(isLegacyPinnedKey ? null : senderDomain.DkimSigningMode, senderDomain.DkimAlgorithm);
        if (mode == "off")
            return new List<(string, DkimSignatureAlgorithm, Org.BouncyCastle.Crypto.AsymmetricKeyParameter)>();

        (string Selector, Org.BouncyCastle.Crypto.AsymmetricKeyParameter Key)? rsaTarget = null;
        (string Selector, Org.BouncyCastle.Crypto.AsymmetricKeyParameter Key)? edTarget = null;

        if (isLegacyPinnedKey)
        {
            // Unlike in EnsureDualDkimKeys, parse failures here are not caught, so they propagate
            // out of SignIfConfigured. The pinned key claims its type's slot with DkimSelector,
            // and the null checks below then skip the dedicated key of the same type.
            var parsed = ParsePrivateKey(senderDomain.DkimPrivateKeyPem!);
            var selector = NormalizeSelector(senderDomain.DkimSelector, parsed is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters ? "ed1" : "s1");
            if (parsed is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)
                edTarget = (selector, parsed);
            else
                rsaTarget = (selector, parsed);
        }

        if (rsaTarget is null && !string.IsNullOrWhiteSpace(senderDomain.DkimRsaPrivateKeyPem))
            rsaTarget = (NormalizeSelector(senderDomain.DkimRsaSelector, "s1"), ParsePrivateKey(senderDomain.DkimRsaPrivateKeyPem!));
        if (edTarget is null && !string.IsNullOrWhiteSpace(senderDomain.DkimEd25519PrivateKeyPem))
            edTarget = (NormalizeSelector(senderDomain.DkimEd25519Selector, "ed1"), ParsePrivateKey(senderDomain.DkimEd25519PrivateKeyPem!));

        // The null-coalescing assignments only fill a slot that is still empty, so a key already
        // chosen above is never replaced by the legacy one.
        if (!string.IsNullOrWhiteSpace(senderDomain.DkimPrivateKeyPem) && (rsaTarget is null || edTarget is null))
        {
            var parsedLegacyKey = ParsePrivateKey(senderDomain.DkimPrivateKeyPem);
            var selector = NormalizeSelector(senderDomain.DkimSelector, parsedLegacyKey is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters ? "ed1" : "s1");
            if (parsedLegacyKey is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)
                edTarget ??= (selector, parsedLegacyKey);
            else
                rsaTarget ??= (selector, parsedLegacyKey);
        }

        var targets = new List<(string Selector, DkimSignatureAlgorithm Algorithm, Org.BouncyCastle.Crypto.AsymmetricKeyParameter Key)>(2);
        // Dual mode yields up to two targets, RSA first, and silently signs with just one key when
        // the other slot is empty.
        if (mode == "dual")
        {
            if (rsaTarget.HasValue)
                targets.Add((rsaTarget.Value.Selector, DkimSignatureAlgorithm.RsaSha256, rsaTarget.Value.Key));
            if (edTarget.HasValue)
                targets.Add((edTarget.Value.Selector, DkimSignatureAlgorithm.Ed25519Sha256, edTarget.Value.Key));
            return targets;
        }

        // Ed25519 mode falls back to the RSA key when no Ed25519 key resolved. The final branch,
        // used for "rsa-sha256", does the reverse. If neither key resolved, the list stays empty
        // and no signature is added.
        if (mode == "ed25519-sha256")
        {
            if (edTarget.HasValue)
                targets.Add((edTarget.Value.Selector, DkimSignatureAlgorithm.Ed25519Sha256, edTarget.Value.Key));
            else if (rsaTarget.HasValue)
                targets.Add((rsaTarget.Value.Selector, DkimSignatureAlgorithm.RsaSha256, rsaTarget.Value.Key));
            return targets;
        }

        if (rsaTarget.HasValue)
            targets.Add((rsaTarget.Value.Selector, DkimSignatureAlgorithm.RsaSha256, rsaTarget.Value.Key));
        else if (edTarget.HasValue)
            targets.Add((edTarget.Value.Selector, DkimSignatureAlgorithm.Ed25519Sha256, edTarget.Value.Key));
        return targets;
    }

    /// <summary>
    /// Signs an outbound EML with the DKIM keys configured for the sending domain.
    /// </summary>
    public byte[] SignIfConfigured(byte[] rawEmlBytes, MailDomain? senderDomain)
    {
        // In every early exit the caller's array is returned as is, not a copy.
        if (senderDomain == null)
            return rawEmlBytes;

        var targets = ResolveSigningTargets(senderDomain);
        if (targets.Count == 0)
            return rawEmlBytes;

        using var ms = new MemoryStream(rawEmlBytes, writable: false);
        var message = MimeMessage.Load(ms);

        // Targets are dropped when an existing DKIM-Signature value contains both "d=" plus the
        // domain and "s=" plus the selector, ignoring case. Re-signing an already signed message
        // therefore adds no duplicates: with an existing "d=example.com; s=s1" signature, only the
        // other selector still signs.
        var existingDkimHeaders = message.Headers
            .Where(h => h.Id == HeaderId.DkimSignature)
            .Select(h => h.Value)
            .ToArray();

        targets.RemoveAll(t => existingDkimHeaders.Any(val =>
            val.Contains("d=" + senderDomain.Name, StringComparison.OrdinalIgnoreCase)
            && val.Contains("s=" + t.Selector, StringComparison.OrdinalIgnoreCase)));
        if (targets.Count == 0)
            return rawEmlBytes;

        // The header is added before the header list is built, so it is counted and oversigned
        // like the others.
        if (senderDomain.BimiEnabled)
        {
            // If absent, inject a minimal value; an existing header is preserved and only oversigned.
            var selector = BimiRecordHelper.NormalizeSelector(senderDomain.BimiSelector);
            if (!message.Headers.Contains("BIMI-Selector"))
                message.Headers.Add("BIMI-Selector", $"v=BIMI1; s={selector};");
        }

        // This runs before the header list is built and before any signer, because changes made to
        // the message after signing would make the signatures fail to verify.
        Evribex.Security.Outbound.OutboundMimeNormalizer.EnsureExplicitTransferEncodingsBeforeSigning(message);

        // One list is shared by every target, so each signature covers the same h= set.
        var headersToSign = BuildOversignedHeaderList(message, senderDomain.BimiEnabled);

        foreach (var target in targets)
        {
            // Relaxed/relaxed canonicalization tolerates whitespace and header-case changes in
            // transit, and the "@domain" identity is the domain-wide signer identity.
            var signer = new DkimSigner(target.Key, senderDomain.Name, target.Selector, target.Algorithm)
            {
                HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
                BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
                AgentOrUserIdentifier = "@" + senderDomain.Name
            };
            signer.Sign(message, headersToSign);
        }

        using var outMs = new MemoryStream(rawEmlBytes.Length + 1536);
        // The message is written with CRLF line endings, the SMTP wire form. The extra 1536 bytes
        // of capacity give the new signature headers room without regrowing the stream.
        message.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, outMs);
        return outMs.ToArray();
    }

    /// <summary>
    /// A null PEM throws ArgumentNullException. A cache hit returns the stored key without parsing
    /// again.
    /// </summary>
    public static AsymmetricKeyParameter ParsePrivateKey(string pem)
    {
        ArgumentNullException.ThrowIfNull(pem);
        var cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pem)));
        if (ParsedPrivateKeyCache.TryGetValue(cacheKey, out var cachedKey))
            return cachedKey;

        AsymmetricKeyParameter parsedKey;
        using var sr = new StringReader(pem);
        var pr = new Org.BouncyCastle.OpenSsl.PemReader(sr);
        // PemReader returns a key pair for PKCS#1 RSA PEMs and a bare private key for PKCS#8. Both
        // give the private half; a public-only key or any other object throws
        // CryptographicException.
        var o = pr.ReadObject();
        if (o is Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair)
            parsedKey = keyPair.Private;
        else if (o is AsymmetricKeyParameter { IsPrivate: true } key)
            parsedKey = key;
        else
            throw new CryptographicException("Unsupported or invalid DKIM private key PEM.");

        // Hard cap for the private-key parse cache so it cannot grow without bound.
        if (ParsedPrivateKeyCache.Count >= MaxParsedKeyCacheEntries)
        {
            // Drop enough entries to bring the cache back down to 1536 rather than clearing it.
            var dropCount = Math.Max(1, ParsedPrivateKeyCache.Count - (MaxParsedKeyCacheEntries - 512));
            // ConcurrentDictionary enumeration is not insertion order, so arbitrary entries are
            // evicted. A removal lost to another thread does not count, so the loop keeps going
            // until enough entries are gone. At Count 2048 the loop evicts 512 entries.
            foreach (var key in ParsedPrivateKeyCache.Keys)
            {
                if (dropCount <= 0) break;
                if (ParsedPrivateKeyCache.TryRemove(key, out _)) dropCount--;
            }
        }

        // GetOrAdd makes concurrent parses of the same PEM converge on the first stored instance.
        return ParsedPrivateKeyCache.GetOrAdd(cacheKey, parsedKey);
    }

    /// <summary>Parses a DKIM TXT record (`v=DKIM1; k=rsa; p=...`) for lab verification (p empty = revoked).</summary>
    public static AsymmetricKeyParameter ParseDkimTxtPublicKey(string txtRecord)
    {
        string? keyType = null;
        string? b64 = null;
        var parts = txtRecord.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var key = part[..eq].Trim().ToLowerInvariant();
            var val = string.Concat(part[(eq + 1)..].Where(c => !char.IsWhiteSpace(c)));
            if (key == "k")
                keyType = val.ToLowerInvariant();
            else if (key == "p")
                b64 = val;
        }

        if (string.IsNullOrEmpty(b64))
            throw new CryptographicException("DKIM TXT record has an empty or revoked public key (p=).");

        // Invalid base64 throws FormatException. A missing or non-Ed25519 k tag is decoded as
        // SubjectPublicKeyInfo, the RSA form.
        var derLike = Convert.FromBase64String(b64);
        if (keyType is "ed25519")
        {
            // Reads the raw key bytes from offset 0; the record carries no wrapper to unwrap.
            return new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(derLike, 0);
        }

        return PublicKeyFactory.CreateKey(derLike);
    }

    /// <summary>Given a private key PEM, derives the DKIM TXT record that should be published in DNS.</summary>
    public static bool TryBuildKeyPairTxtRecord(
        string domainName,
        string selector,
        string privateKeyPem,
        out string? dnsTxtName,
        out string? dnsTxtValue)
    {
        // Both outputs are null on every false return, including the catch below.
        dnsTxtName = null;
        dnsTxtValue = null;
        if (string.IsNullOrWhiteSpace(domainName) || string.IsNullOrWhiteSpace(privateKeyPem))
            return false;

        try
        {
            // Unlike the generators, this normalizes the selector, with "s1" as the fallback.
            var selectorNormalized = NormalizeSelector(selector, "s1");
            dnsTxtName = selectorNormalized + "._domainkey." + domainName.Trim().ToLowerInvariant();

            if (ParsePrivateKey(privateKeyPem) is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters edPrivKey)
            {
                var pub = edPrivKey.GeneratePublicKey().GetEncoded();
                var b64Pub = Convert.ToBase64String(pub);
                dnsTxtValue = "v=DKIM1; k=ed25519; p=" + b64Pub;
                return true;
            }

            // The RSA branch is reached for any non-Ed25519 key, so a key .NET cannot import as
            // RSA throws here and ends in the catch.
            using var rsa2 = RSA.Create();
            rsa2.ImportFromPem(privateKeyPem.AsSpan());
            var spki = rsa2.ExportSubjectPublicKeyInfo();
            var b64Rsa = Convert.ToBase64String(spki);
            dnsTxtValue = "v=DKIM1; k=rsa; p=" + b64Rsa;
            return true;
        }
        catch
        {
            dnsTxtName = null;
            dnsTxtValue = null;
            return false;
        }
    }

    public static void TryBuildDualDnsTxtRecords(
        MailDomain domain,
        out string? rsaDnsTxtName,
        out string? rsaDnsTxtValue,
        out string? edDnsTxtName,
        out string? edDnsTxtValue)
    {
        rsaDnsTxtName = null;
        rsaDnsTxtValue = null;
        edDnsTxtName = null;
        edDnsTxtValue = null;

        // A null domain leaves all four outputs null.
        if (domain == null)
            return;

        // Follows the same precedence as ResolveSigningTargets: a pinned legacy key first, then
        // the dedicated keys, then the legacy key for any slot still empty. Records are classified
        // by the "k=ed25519" tag in the built value.
        if (!string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem)
            && !string.Equals(domain.DkimPrivateKeyPem, domain.DkimRsaPrivateKeyPem, StringComparison.Ordinal)
            && !string.Equals(domain.DkimPrivateKeyPem, domain.DkimEd25519PrivateKeyPem, StringComparison.Ordinal)
            && TryBuildKeyPairTxtRecord(domain.Name, domain.DkimSelector, domain.DkimPrivateKeyPem, out var preservedName, out var preservedValue)
            && preservedValue != null)
        {
            if (preservedValue.Contains("k=ed25519", StringComparison.OrdinalIgnoreCase))
            {
                edDnsTxtName = preservedName;
                edDnsTxtValue = preservedValue;
            }
            else
            {
                rsaDnsTxtName = preservedName;
                rsaDnsTxtValue = preservedValue;
            }
        }

        // A failed build assigns null to both outputs of that slot, which lets the legacy fallback
        // below still fill it.
        if (rsaDnsTxtValue == null && !string.IsNullOrWhiteSpace(domain.DkimRsaPrivateKeyPem))
            TryBuildKeyPairTxtRecord(domain.Name, domain.DkimRsaSelector, domain.DkimRsaPrivateKeyPem, out rsaDnsTxtName, out rsaDnsTxtValue);
        if (edDnsTxtValue == null && !string.IsNullOrWhiteSpace(domain.DkimEd25519PrivateKeyPem))
            TryBuildKeyPairTxtRecord(domain.Name, domain.DkimEd25519Selector, domain.DkimEd25519PrivateKeyPem, out edDnsTxtName, out edDnsTxtValue);

        if (rsaDnsTxtValue == null || edDnsTxtValue == null)
        {
            if (!string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem)
                && TryBuildKeyPairTxtRecord(domain.Name, domain.DkimSelector, domain.DkimPrivateKeyPem, out var legacyName, out var legacyValue)
                && legacyValue != null)
            {
                if (legacyValue.Contains("k=ed25519", StringComparison.OrdinalIgnoreCase))
                {
                    if (edDnsTxtValue == null)
                    {
                        edDnsTxtName = legacyName;
                        edDnsTxtValue = legacyValue;
                    }
                }
                else if (rsaDnsTxtValue == null)
                {
                    rsaDnsTxtName = legacyName;
                    rsaDnsTxtValue = legacyValue;
                }
            }
        }
    }

    /// <summary>
    /// Picks one record to show. The Ed25519 record is used first only in Ed25519 mode; "dual" and
    /// "rsa-sha256" prefer RSA, and either mode falls back to the other key type. Returns false
    /// only when no key yields a record.
    /// </summary>
    public static bool TryBuildDnsTxtRecord(
        MailDomain? domain,
        out string? dnsTxtName,
        out string? dnsTxtValue)
    {
        dnsTxtName = null;
        dnsTxtValue = null;
        if (domain == null)
            return false;

        var isLegacyPinnedKey = !string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem) &&
                                !string.Equals(domain.DkimPrivateKeyPem, domain.DkimRsaPrivateKeyPem, StringComparison.Ordinal) &&
                                !string.Equals(domain.DkimPrivateKeyPem, domain.DkimEd25519PrivateKeyPem, StringComparison.Ordinal);
        var mode = NormalizeSigningMode(isLegacyPinnedKey ? null : domain.DkimSigningMode, domain.DkimAlgorithm);
        TryBuildDualDnsTxtRecords(domain, out var rsaName, out var rsaValue, out var edName, out var edValue);
        if (mode == "ed25519-sha256" && edValue != null)
        {
            dnsTxtName = edName;
            dnsTxtValue = edValue;
            return true;
        }

        if (rsaValue != null)
        {
            dnsTxtName = rsaName;
            dnsTxtValue = rsaValue;
            return true;
        }

        if (edValue != null)
        {
            dnsTxtName = edName;
            dnsTxtValue = edValue;
            return true;
        }

        return false;
    }
}
