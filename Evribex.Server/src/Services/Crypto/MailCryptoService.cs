/*
 * Stores and uses each account's S/MIME and OpenPGP material, both for sending and for reading.
 * Import and generation methods check the key against the mailbox's own addresses and seal the
 * private part inside a _keys.UpdateAsync callback. They then call RefreshDirectoryAsync, so the
 * shared directory's WKD entries and per-user summary match the stored state. Recipient resolution
 * builds one ResolveContext and tries sources in order: own keys, local users, collected keys,
 * contact vCards, then an optional online lookup. Reading decrypts only for the mailbox owner and
 * feeds verified sender keys back through AddCollectedAsync.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.MailCrypto;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.X509;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// Mailbox encryption: S/MIME and OpenPGP identities, recipient key collection, send planning and
/// reading. The actual ciphers live in <c>Evribex.Security.MailCrypto</c>; this service owns the
/// per-account sealed key stores, the operator policy and the directory used to resolve recipient
/// keys at send time.
/// </summary>
public sealed class MailCryptoService
{
    /// <summary>
    /// Account data comes from _store: addresses, principals, message metadata and address books.
    /// Raw message bytes are read from _blobs by their SHA-256 hex name.
    /// </summary>
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    /// <summary>
    /// Per-principal crypto state. Every change in this class goes through UpdateAsync with a
    /// callback. Private material is sealed with SealAsync and read back with OpenAsync, passing
    /// the same purpose label ("smime" or "pgp") and record id both times.
    /// </summary>
    private readonly MailCryptoKeyStore _keys;
    /// <summary>
    /// Gives the effective per-domain policy and owns the shared directory. The directory holds WKD
    /// entries keyed "domain|hash" and one summary per user.
    /// </summary>
    private readonly MailCryptoPolicyService _policy;
    /// <summary>
    /// Online OpenPGP key discovery. LookupAsync and FindPgpAsync call it only when policy allows
    /// key lookup.
    /// </summary>
    private readonly MailCryptoKeyDiscovery _discovery;
    private readonly ILogger<MailCryptoService> _logger;

    /// <summary>Upper bound for harvested / collected keys per account.</summary>
    private const int MaxCollected = 2000;

    /// <summary>Upload limits.</summary>
    private const int MaxPkcs12Bytes = 256 * 1024;
    /// <summary>
    /// 512 KiB. ImportPgpAsync compares it with the UTF-8 byte count. ImportCollectedAsync also
    /// uses it, as a limit on the trimmed character count.
    /// </summary>
    private const int MaxPgpImportBytes = 512 * 1024;

    public MailCryptoService(IMailStore store, IBlobStore blobs, MailCryptoKeyStore keys,
        MailCryptoPolicyService policy, MailCryptoKeyDiscovery discovery,
        ILogger<MailCryptoService> logger)
    {
        _store = store; _blobs = blobs; _keys = keys; _policy = policy;
        _discovery = discovery; _logger = logger;
    }

    public MailCryptoPolicyService Policy => _policy;

    // --- Helpers & views ----------------------------------------------------

    internal static string? DomainOf(string? address)
    {
        // Blank or null input yields null. Callers such as PrepareSendAsync use that null to fall
        // back to another domain.
        if (string.IsNullOrWhiteSpace(address)) return null;
        var at = address.LastIndexOf('@');
        return at < 0 || at == address.Length - 1 ? null : address[(at + 1)..].Trim().ToLowerInvariant();
    }

    internal static string Norm(string address) => address.Trim().Trim('<', '>').ToLowerInvariant();

    /// <summary>
    /// Maps the accepted spellings to "smime" or "pgp". Anything else, including null or empty,
    /// yields null at runtime. UpdateSettingsAsync treats null as "leave the setting unchanged",
    /// and PrepareSendAsync falls back to the stored DefaultMethod.
    /// </summary>
    private static string NormalizeMethod(string? m) => (m ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "smime" or "s/mime" or "s-mime" => "smime",
        "pgp" or "openpgp" or "gpg" => "pgp",
        _ => null!
    };

    /// <summary>
    /// Policy is chosen by the domain of the login name, not by the address a message is sent from.
    /// PrepareSendAsync is the one place that prefers the From domain.
    /// </summary>
    public EffectiveMailCryptoPolicy PolicyFor(Principal p) => _policy.Effective(DomainOf(p.Name));

    /// <summary>
    /// Serves as the ownership test throughout the class. It contains the login name plus every
    /// enabled alias, and compares case-insensitively. Disabled aliases are left out, so a
    /// certificate or key only for such an alias is rejected on import.
    /// </summary>
    public async Task<HashSet<string>> OwnAddressesAsync(Principal p, CancellationToken ct)
    {
        // The login name is always included, even if it is absent from the address list.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Norm(p.Name) };
        var addresses = await _store.ListAddressesAsync(p.Id, ct).ConfigureAwait(false);
        foreach (var a in addresses) if (a.IsEnabled) set.Add(Norm(a.Address));
        return set;
    }

    /// <summary>
    /// Client projection of a stored certificate. The private blob is not included. "expired" is
    /// computed at call time from NotAfter, and chainLength is the number of stored DER
    /// certificates.
    /// </summary>
    private static object SmimeJson(StoredSmimeIdentity s) => new
    {
        id = s.Id, subject = s.Subject, commonName = s.CommonName, issuer = s.Issuer,
        serial = s.SerialHex, emails = s.Emails, key = s.KeyAlgorithm,
        notBefore = s.NotBefore, notAfter = s.NotAfter, sha256 = s.Sha256, thumbprint = s.Thumbprint,
        isDefault = s.IsDefault, expired = s.NotAfter < DateTimeOffset.UtcNow, chainLength = s.ChainDer.Count, addedUtc = s.AddedUtc
    };

    /// <summary>
    /// Client projection of a stored OpenPGP key without its sealed secret. A key with no
    /// ExpiresUtc reports expired = false.
    /// </summary>
    private static object PgpJson(StoredPgpKey k) => new
    {
        id = k.Id, fingerprint = k.Fingerprint, keyId = k.KeyIdHex, userIds = k.UserIds, emails = k.Emails,
        algorithm = k.Algorithm, bits = k.Bits, createdUtc = k.CreatedUtc, expiresUtc = k.ExpiresUtc,
        isDefault = k.IsDefault, generated = k.Generated,
        expired = k.ExpiresUtc.HasValue && k.ExpiresUtc < DateTimeOffset.UtcNow,
        addedUtc = k.AddedUtc
    };

    /// <summary>
    /// Client projection of a collected key. The key material in Data is left out; the fingerprint
    /// identifies the key for deletion.
    /// </summary>
    private static object CollectedJson(CollectedPublicKey c) => new
    {
        address = c.Address, keyKind = c.Kind, fingerprint = c.Fingerprint, source = c.Source, label = c.Label,
        notAfter = c.NotAfter, preferEncrypt = c.PreferEncrypt, firstSeenUtc = c.FirstSeenUtc, lastSeenUtc = c.LastSeenUtc,
        expired = c.NotAfter.HasValue && c.NotAfter < DateTimeOffset.UtcNow
    };

    /// <summary>Everything the client needs to manage the account's crypto: settings, identities, collected keys.</summary>
    public async Task<object> OverviewAsync(Principal p, CancellationToken ct)
    {
        // Reads the state once. The lists below are ordered for display: defaults first, then the
        // latest expiry (S/MIME) or newest creation (OpenPGP).
        var state = await _keys.GetAsync(p.Id, ct).ConfigureAwait(false);
        var pol = PolicyFor(p);
        var own = await OwnAddressesAsync(p, ct).ConfigureAwait(false);
        // publishingWkd is true only when three things hold: the domain policy allows WKD, the
        // user enabled it, and the directory currently holds at least one entry for this
        // principal. The last part reflects what RefreshDirectoryAsync last wrote.
        return new
        {
            settings = state.Settings,
            policy = new
            {
                allowSmime = pol.AllowSmime, allowPgp = pol.AllowPgp, requireSignature = pol.RequireSignature,
                publishWkd = pol.PublishWkd, allowKeyLookup = pol.AllowKeyLookup, allowPrivateKeyExport = pol.AllowPrivateKeyExport
            },
            ownAddresses = own.OrderBy(a => a, StringComparer.Ordinal),
            smime = state.Smime.OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.NotAfter).Select(SmimeJson),
            pgp = state.Pgp.OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.CreatedUtc).Select(PgpJson),
            collected = state.Collected.OrderBy(c => c.Address, StringComparer.Ordinal).ThenBy(c => c.Kind).Select(CollectedJson),
            publishingWkd = pol.PublishWkd && state.Settings.PublishWkd && _policy.Directory.Wkd.Values.Any(w => w.PrincipalId == p.Id)
        };
    }

    // --- Settings -----------------------------------------------------------

    public async Task UpdateSettingsAsync(Principal p, MailCryptoSettingsDto dto, CancellationToken ct)
    {
        // Partial update. Only DTO fields that carry a value change; null fields keep the stored
        // setting. An unrecognised DefaultMethod is silently ignored because NormalizeMethod
        // returns null for it.
        var state = await _keys.UpdateAsync(p.Id, s =>
        {
            if (dto.AlwaysSign.HasValue) s.Settings.AlwaysSign = dto.AlwaysSign.Value;
            if (dto.AlwaysEncrypt.HasValue) s.Settings.AlwaysEncrypt = dto.AlwaysEncrypt.Value;
            var m = NormalizeMethod(dto.DefaultMethod); if (m != null) s.Settings.DefaultMethod = m;
            if (dto.Autocrypt.HasValue) s.Settings.Autocrypt = dto.Autocrypt.Value;
            if (dto.PublishWkd.HasValue) s.Settings.PublishWkd = dto.PublishWkd.Value;
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // The directory is refreshed after every settings change. PublishWkd adds or removes WKD
        // entries, and the summary mirrors AlwaysSign, AlwaysEncrypt and DefaultMethod.
        await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
    }

    // --- S/MIME identities --------------------------------------------------

    /// <summary>Imports a PKCS#12 (.p12/.pfx) bundle containing the certificate and its private key.</summary>
    public async Task<(object? Result, string? Error, string? Problem)> ImportSmimeAsync(Principal p, MailCryptoSmimeImportDto dto, CancellationToken ct)
    {
        // The policy is checked before any input is parsed, so a disabled domain gets
        // SMIME_DISABLED even for malformed uploads.
        if (!_policy.Effective(DomainOf(p.Name)).AllowSmime)
            return (null, "SMIME_DISABLED", "S/MIME ist für diese Domain vom Administrator deaktiviert.");
        byte[] bundle;
        try
        {
            // Accepts plain base64 or a data URL. For "data:application/x-pkcs12;base64,MIIK…",
            // everything up to and including the first comma is dropped.
            var b64 = (dto.Pkcs12Base64 ?? string.Empty).Trim();
            int comma = b64.IndexOf(',');
            // A "data:" string without a comma is passed to base64 decoding whole. That fails on
            // the ':' and ends in INVALID_FILE.
            if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) b64 = b64[(comma + 1)..];
            bundle = Convert.FromBase64String(b64.Trim());
        }
        catch (FormatException) { return (null, "INVALID_FILE", "Die Datei ist keine gültige .p12/.pfx-Datei."); }
        // The 256 KiB limit applies to the decoded bytes, not the base64 text.
        if (bundle.Length == 0 || bundle.Length > MaxPkcs12Bytes) return (null, "INVALID_FILE", "Die Datei ist leer oder zu groß.");
        SmimeIdentity identity;
        try { identity = SmimeEngine.LoadPkcs12(bundle, dto.Password); }
        catch (MailCryptoException ex)
        {
            // The library's error code is returned as is. Only PKCS12_UNREADABLE gets the
            // wrong-password wording; every other code is reported as a missing certificate/key
            // pair.
            return (null, ex.Code, ex.Code == "PKCS12_UNREADABLE"
                ? "Die Datei konnte nicht geöffnet werden: falsches Passwort oder beschädigte Datei."
                : "Die Datei enthält kein Zertifikat mit passendem privatem Schlüssel.");
        }
        var cert = identity.Certificate;
        var emails = SmimeEngine.GetEmails(cert);
        // The certificate must belong to this mailbox: ownership is proven by the address from our
        // own directory matching one of the certificate's addresses.
        var own = await OwnAddressesAsync(p, ct).ConfigureAwait(false);
        // At least one certificate address must be an own address; the set compares
        // case-insensitively. A certificate without any e-mail address always fails here.
        if (!emails.Any(own.Contains))
            return (null, "CERT_ADDRESS_MISMATCH", $"Das Zertifikat gilt für {(emails.Count == 0 ? "keine E-Mail-Adresse" : string.Join(", ", emails))}, nicht für eine Adresse dieses Postfachs.");
        // The e-mail protection check runs only after ownership has been established.
        if (!SmimeEngine.AllowsEmailProtection(cert))
            return (null, "CERT_NOT_FOR_EMAIL", "Das Zertifikat ist nicht für E-Mail-Schutz (S/MIME) ausgestellt.");
        // The SHA-256 fingerprint is the identity of a stored certificate. Importing the same
        // certificate again replaces its record instead of adding a duplicate.
        var sha = SmimeEngine.Sha256Fingerprint(cert);
        // The PKCS#8 buffer holds the clear private key. The finally block below zeroes it even if
        // the update or the directory refresh throws.
        var pkcs8 = SmimeEngine.EncodePrivateKey(identity.PrivateKey);
        StoredSmimeIdentity? saved = null;
        try
        {
            // EnsureDataKeyAsync runs inside the same callback, before SealAsync, so the account
            // has a data key before its first sealed record is written.
            var state = await _keys.UpdateAsync(p.Id, async s =>
            {
                await _keys.EnsureDataKeyAsync(s, ct).ConfigureAwait(false);
                // Removing the old record also removes its default flag. If the replaced record
                // was the default, the check at the default step below can therefore make the new
                // record the default again.
                s.Smime.RemoveAll(x => x.Sha256 == sha); // re-import replaces
                var rec = new StoredSmimeIdentity
                {
                    Sha256 = sha,
                    Thumbprint = SmimeEngine.Sha1Thumbprint(cert),
                    Subject = cert.SubjectDN.ToString(),
                    Issuer = cert.IssuerDN.ToString(),
                    SerialHex = cert.SerialNumber.ToString(16).ToUpperInvariant(),
                    CommonName = SmimeEngine.GetCommonName(cert),
                    Emails = emails.ToList(),
                    KeyAlgorithm = SmimeEngine.KeyAlgorithm(cert),
                    NotBefore = new DateTimeOffset(DateTime.SpecifyKind(cert.NotBefore, DateTimeKind.Utc)),
                    NotAfter = new DateTimeOffset(DateTime.SpecifyKind(cert.NotAfter, DateTimeKind.Utc)),
                    ChainDer = identity.Chain.Select(c => Convert.ToBase64String(c.GetEncoded())).ToList()
                };
                // Sealed under purpose "smime" and the new record's Id. LoadSmimeAsync must pass
                // the same pair to OpenAsync.
                rec.PrivateBlob = await _keys.SealAsync(s, "smime", rec.Id, pkcs8, ct).ConfigureAwait(false);
                // A new certificate becomes default only if it is valid now and no unexpired
                // default exists. For example, if the current default expired last month, all
                // flags are cleared and the new one wins. An expired or not-yet-valid import is
                // stored but not made default.
                if (cert.IsValidNow && !s.Smime.Any(x => x.IsDefault && x.NotAfter > DateTimeOffset.UtcNow))
                {
                    foreach (var x in s.Smime) x.IsDefault = false;
                    rec.IsDefault = true;
                }
                s.Smime.Add(rec);
                saved = rec;
            }, ct).ConfigureAwait(false);
            // The refresh runs inside the try, so the key buffer is zeroed only after everything
            // that follows the seal has finished.
            await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pkcs8); }
        // saved is set inside the UpdateAsync callback. This line relies on that callback having
        // run.
        _logger.LogInformation("S/MIME certificate {Thumbprint} imported for {Account}.", saved!.Thumbprint, p.Name);
        // A certificate that is not valid now is still stored. PickSmime filters it out for
        // signing and encrypting, so it serves only for decryption.
        var note = cert.IsValidNow ? null : "Das Zertifikat ist abgelaufen oder noch nicht gültig; es wird nur zum Entschlüsseln älterer Nachrichten verwendet.";
        return (new { smime = SmimeJson(saved!), note }, null, null);
    }

    /// <summary>
    /// Removes by record Id. If no default remains, the unexpired certificate with the latest
    /// NotAfter is promoted. If every remaining certificate is expired, the account is left without
    /// a default.
    /// </summary>
    public async Task<bool> DeleteSmimeAsync(Principal p, string id, CancellationToken ct)
    {
        bool found = false;
        var state = await _keys.UpdateAsync(p.Id, s =>
        {
            found = s.Smime.RemoveAll(x => x.Id == id) > 0;
            if (found && !s.Smime.Any(x => x.IsDefault))
            {
                var next = s.Smime.Where(x => x.NotAfter > DateTimeOffset.UtcNow).OrderByDescending(x => x.NotAfter).FirstOrDefault();
                if (next != null) next.IsDefault = true;
            }
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // The directory refresh and the audit log happen only when something was actually removed.
        if (found)
        {
            await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
            _logger.LogInformation("S/MIME certificate {Id} removed by {Account}.", id, p.Name);
        }
        return found;
    }

    /// <summary>
    /// Makes the given record the only default. Expiry is not checked, but PickSmime ignores
    /// expired certificates, so an expired default is skipped at send time.
    /// </summary>
    public async Task<bool> SetDefaultSmimeAsync(Principal p, string id, CancellationToken ct)
    {
        bool found = false;
        var state = await _keys.UpdateAsync(p.Id, s =>
        {
            found = s.Smime.Any(x => x.Id == id);
            if (found) foreach (var x in s.Smime) x.IsDefault = x.Id == id;
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        if (found) await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
        return found;
    }

    /// <summary>Certificate of an identity (public part). Own material — the owner downloads their own certificate.</summary>
    public async Task<(byte[] Der, string FileName)?> ExportSmimeCertificateAsync(Principal p, string id, CancellationToken ct)
    {
        // Returns only the first chain entry, which this class uses everywhere as the identity's
        // own certificate. A record without chain data yields null.
        var state = await _keys.GetAsync(p.Id, ct).ConfigureAwait(false);
        var rec = state.Smime.FirstOrDefault(x => x.Id == id);
        if (rec == null || rec.ChainDer.Count == 0) return null;
        var der = Convert.FromBase64String(rec.ChainDer[0]);
        return (der, (rec.Emails.FirstOrDefault() ?? "zertifikat").Replace('@', '_') + ".cer");
    }

    /// <summary>Full PKCS#12 bundle (certificate chain + private key), MAC-protected with the given export password.</summary>
    public async Task<(byte[]? Bundle, string? FileName, string? Error)> ExportSmimePkcs12Async(Principal p, string id, string exportPassword, CancellationToken ct)
    {
        // Errors from opening the sealed key in LoadSmimeAsync are not caught here; they propagate
        // to the caller. The bundle is built from the decoded chain and key, protected with
        // exportPassword.
        var state = await _keys.GetAsync(p.Id, ct).ConfigureAwait(false);
        var rec = state.Smime.FirstOrDefault(x => x.Id == id);
        if (rec == null) return (null, null, "NOT_FOUND");
        var identity = await LoadSmimeAsync(state, rec, ct).ConfigureAwait(false);
        var bundle = SmimeEngine.ExportPkcs12(identity, exportPassword);
        _logger.LogInformation("S/MIME private key {Thumbprint} exported by its owner {Account}.", rec.Thumbprint, p.Name);
        return (bundle, (rec.Emails.FirstOrDefault() ?? "smime").Replace('@', '_') + ".p12", null);
    }

    /// <summary>
    /// Reverses the import: it opens the sealed PKCS#8 blob with the same "smime"/Id pair and
    /// rebuilds the chain from the stored base64 DER. The clear buffer is zeroed once the key
    /// object is decoded.
    /// </summary>
    private async Task<SmimeIdentity> LoadSmimeAsync(MailCryptoUserState s, StoredSmimeIdentity rec, CancellationToken ct)
    {
        var pkcs8 = await _keys.OpenAsync(s, "smime", rec.Id, rec.PrivateBlob, ct).ConfigureAwait(false);
        try
        {
            return new SmimeIdentity
            {
                Chain = rec.ChainDer.Select(d => SmimeEngine.ParseCertificate(Convert.FromBase64String(d))).ToList(),
                PrivateKey = SmimeEngine.DecodePrivateKey(pkcs8)
            };
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>
    /// One unreadable record does not block decryption with the others. It is logged by exception
    /// type only and skipped. Exceptions outside the listed types still propagate.
    /// </summary>
    private async Task<List<SmimeIdentity>> LoadAllSmimeAsync(MailCryptoUserState s, CancellationToken ct)
    {
        var list = new List<SmimeIdentity>();
        foreach (var rec in s.Smime)
        {
            try { list.Add(await LoadSmimeAsync(s, rec, ct).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or MailCryptoException)
            {
                _logger.LogWarning("S/MIME key {Id} of {PrincipalId} could not be opened ({Reason}).", rec.Id, s.PrincipalId, ex.GetType().Name);
            }
        }
        return list;
    }

    // --- OpenPGP keys -------------------------------------------------------

    /// <summary>Generates a new OpenPGP key for one of the account's own addresses.</summary>
    public async Task<(object? Result, string? Error, string? Problem)> GeneratePgpAsync(Principal p, MailCryptoPgpGenerateDto dto, CancellationToken ct)
    {
        if (!PolicyFor(p).AllowPgp) return (null, "PGP_DISABLED", "OpenPGP ist für diese Domain vom Administrator deaktiviert.");
        var own = await OwnAddressesAsync(p, ct).ConfigureAwait(false);
        var email = string.IsNullOrWhiteSpace(dto.Email) ? Norm(p.Name) : Norm(dto.Email);
        if (!own.Contains(email)) return (null, "ADDRESS_NOT_OWNED", "Diese Adresse gehört nicht zu deinem Postfach.");
        // The display name is the fallback. Only angle brackets, CR and LF are rejected; any other
        // text is used after trimming.
        var name = (string.IsNullOrWhiteSpace(dto.Name) ? p.DisplayName : dto.Name).Trim();
        if (name.IndexOfAny(new[] { '<', '>', '\r', '\n' }) >= 0) return (null, "INVALID_NAME", "Der Name darf keine spitzen Klammern oder Zeilenumbrüche enthalten.");
        // Clamped to 0–10. For example, 15 becomes 10 and -3 becomes 0. What 0 means is decided by
        // PgpEngine.Generate.
        var years = Math.Clamp(dto.ExpiryYears, 0, 10);
        // 3072-bit generation is CPU-bound, so it runs on the thread pool. The token only prevents
        // the work from starting; it does not stop a generation already running.
        var ring = await Task.Run(() => PgpEngine.Generate(name, email, years, 3072), ct).ConfigureAwait(false);
        var saved = await AddPgpAsync(p, ring, generated: true, ct).ConfigureAwait(false);
        _logger.LogInformation("OpenPGP key {Fingerprint} generated for {Account}.", saved.Fingerprint, p.Name);
        return (new { pgp = PgpJson(saved) }, null, null);
    }

    /// <summary>
    /// Imports one of the account's own OpenPGP keys (the secret key, armored or binary), unlocked
    /// with its passphrase. At least one of its addresses must belong to the mailbox.
    /// </summary>
    public async Task<(object? Result, string? Error, string? Problem)> ImportPgpAsync(Principal p, MailCryptoPgpImportDto dto, CancellationToken ct)
    {
        if (!PolicyFor(p).AllowPgp) return (null, "PGP_DISABLED", "OpenPGP ist für diese Domain vom Administrator deaktiviert.");
        if (string.IsNullOrWhiteSpace(dto.Armored)) return (null, "INVALID_KEY", "Kein Schlüssel angegeben.");
        // The size limit is checked in UTF-8 bytes before any parsing.
        if (Encoding.UTF8.GetByteCount(dto.Armored) > MaxPgpImportBytes)
            return (null, "TOO_LARGE", $"Der Schlüssel ist größer als {MaxPgpImportBytes / 1024} KB.");
        PgpSecretKeyRing ring;
        try
        {
            // Only the first secret ring is used; further secret rings in the same input are
            // ignored. Public-only input is rejected with a hint to import the private key.
            var (_, secretRings) = PgpEngine.ParseKeys(Encoding.UTF8.GetBytes(dto.Armored));
            if (secretRings.Count == 0)
                return (null, "NO_SECRET_KEY", "Das ist nur ein öffentlicher Schlüssel. Für ein eigenes Schlüsselpaar bitte den privaten Schlüssel importieren.");
            ring = PgpEngine.Unlock(secretRings[0], dto.Passphrase);
        }
        catch (MailCryptoException ex)
        {
            // A wrong passphrase gets its own code; every other library error becomes INVALID_KEY.
            // The library message is passed through as the problem text. Exceptions other than
            // MailCryptoException propagate.
            return (null, ex.Code == "PGP_WRONG_PASSPHRASE" ? "WRONG_PASSPHRASE" : "INVALID_KEY", ex.Message);
        }
        var own = await OwnAddressesAsync(p, ct).ConfigureAwait(false);
        // Ownership is checked on the public view of the unlocked ring. One user-ID address that
        // matches an own address is enough.
        var info = PgpEngine.Describe(PgpEngine.ToPublic(ring));
        if (!info.Emails.Any(e => own.Contains(Norm(e))))
            return (null, "ADDRESS_NOT_OWNED", "Keine Adresse dieses Schlüssels gehört zu deinem Postfach.");
        var saved = await AddPgpAsync(p, ring, generated: false, ct).ConfigureAwait(false);
        _logger.LogInformation("OpenPGP key {Fingerprint} imported for {Account}.", saved.Fingerprint, p.Name);
        return (new { pgp = PgpJson(saved) }, null, null);
    }

    /// <summary>
    /// Shared by generation and import. The public description and the secret bytes are computed
    /// before the state lock is taken, and the secret buffer is zeroed in finally.
    /// </summary>
    private async Task<StoredPgpKey> AddPgpAsync(Principal p, PgpSecretKeyRing ring, bool generated, CancellationToken ct)
    {
        var pub = PgpEngine.ToPublic(ring);
        var info = PgpEngine.Describe(pub);
        // ImportPgpAsync passes the ring returned by PgpEngine.Unlock. What is sealed here is
        // therefore that unlocked form, not the passphrase-protected original.
        var secret = PgpEngine.Binary(ring);
        StoredPgpKey? saved = null;
        try
        {
            var state = await _keys.UpdateAsync(p.Id, async s =>
            {
                await _keys.EnsureDataKeyAsync(s, ct).ConfigureAwait(false);
                // A key with the same fingerprint replaces the old record, including its default
                // flag.
                s.Pgp.RemoveAll(x => x.Fingerprint == info.Fingerprint);
                var rec = new StoredPgpKey
                {
                    Fingerprint = info.Fingerprint,
                    KeyIdHex = info.KeyIdHex,
                    UserIds = info.UserIds.ToList(),
                    Emails = info.Emails.ToList(),
                    Algorithm = info.Algorithm,
                    Bits = info.BitStrength,
                    CreatedUtc = info.CreatedUtc,
                    ExpiresUtc = info.ExpiresUtc,
                    PublicKey = Convert.ToBase64String(PgpEngine.Binary(pub)),
                    Generated = generated
                };
                // Sealed under purpose "pgp" and the record Id. LoadPgpSecretAsync opens it with
                // the same pair.
                rec.PrivateBlob = await _keys.SealAsync(s, "pgp", rec.Id, secret, ct).ConfigureAwait(false);
                // The first key, or a re-import of the key that was default, becomes default.
                // Unlike S/MIME, expiry plays no part here.
                if (!s.Pgp.Any(x => x.IsDefault)) rec.IsDefault = true;
                s.Pgp.Add(rec);
                saved = rec;
            }, ct).ConfigureAwait(false);
            await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret); }
        return saved!;
    }

    /// <summary>
    /// If no default remains after deletion, the newest key by CreatedUtc is promoted, even if it
    /// has expired. The S/MIME delete, by contrast, promotes only unexpired certificates.
    /// </summary>
    public async Task<bool> DeletePgpAsync(Principal p, string id, CancellationToken ct)
    {
        bool found = false;
        var state = await _keys.UpdateAsync(p.Id, s =>
        {
            found = s.Pgp.RemoveAll(x => x.Id == id) > 0;
            if (found && !s.Pgp.Any(x => x.IsDefault) && s.Pgp.Count > 0)
                s.Pgp.OrderByDescending(x => x.CreatedUtc).First().IsDefault = true;
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        if (found)
        {
            await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
            _logger.LogInformation("OpenPGP key {Id} removed by {Account}.", id, p.Name);
        }
        return found;
    }

    /// <summary>
    /// Makes the given key the only default. As with S/MIME, expiry is not checked, and PickPgp
    /// skips expired keys later.
    /// </summary>
    public async Task<bool> SetDefaultPgpAsync(Principal p, string id, CancellationToken ct)
    {
        bool found = false;
        var state = await _keys.UpdateAsync(p.Id, s =>
        {
            found = s.Pgp.Any(x => x.Id == id);
            if (found) foreach (var x in s.Pgp) x.IsDefault = x.Id == id;
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        if (found) await RefreshDirectoryAsync(p, state, ct).ConfigureAwait(false);
        return found;
    }

    /// <summary>Own public key as ASCII-armored OpenPGP block.</summary>
    public async Task<(string Armored, string FileName)?> ExportPgpPublicAsync(Principal p, string id, CancellationToken ct)
    {
        // Armors the stored public binary. The file name carries the key ID, for example
        // "OpenPGP_0x<KeyIdHex>.asc".
        var state = await _keys.GetAsync(p.Id, ct).ConfigureAwait(false);
        var rec = state.Pgp.FirstOrDefault(x => x.Id == id);
        if (rec == null) return null;
        var ring = PgpEngine.ParsePublicRing(Convert.FromBase64String(rec.PublicKey));
        return (PgpEngine.Armor(ring), $"OpenPGP_0x{rec.KeyIdHex}.asc");
    }

    /// <summary>Own private key as ASCII-armored block, re-encrypted with the given passphrase.</summary>
    public async Task<(string? Armored, string? FileName, string? Error)> ExportPgpSecretAsync(Principal p, string id, string passphrase, CancellationToken ct)
    {
        // The sealed ring is re-protected with the caller's passphrase before armoring. That
        // passphrase is what guards the exported block.
        var state = await _keys.GetAsync(p.Id, ct).ConfigureAwait(false);
        var rec = state.Pgp.FirstOrDefault(x => x.Id == id);
        if (rec == null) return (null, null, "NOT_FOUND");
        var ring = await LoadPgpSecretAsync(state, rec, ct).ConfigureAwait(false);
        var armored = PgpEngine.Armor(PgpEngine.Protect(ring, passphrase));
        _logger.LogInformation("OpenPGP secret key {Fingerprint} exported by its owner {Account}.", rec.Fingerprint, p.Name);
        return (armored, $"OpenPGP_0x{rec.KeyIdHex}_SECRET.asc", null);
    }

    /// <summary>
    /// Opens the sealed ring with the "pgp"/Id pair used at sealing and parses it. The clear buffer
    /// is zeroed whether or not parsing succeeds.
    /// </summary>
    private async Task<PgpSecretKeyRing> LoadPgpSecretAsync(MailCryptoUserState s, StoredPgpKey rec, CancellationToken ct)
    {
        var raw = await _keys.OpenAsync(s, "pgp", rec.Id, rec.PrivateBlob, ct).ConfigureAwait(false);
        try { return new PgpSecretKeyRing(raw); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Gathers every readable secret ring for decryption. This skip list, unlike the S/MIME one,
    /// includes IOException and PgpException, the errors raised while parsing an OpenPGP ring.
    /// </summary>
    private async Task<List<PgpSecretKeyRing>> LoadAllPgpAsync(MailCryptoUserState s, CancellationToken ct)
    {
        var list = new List<PgpSecretKeyRing>();
        foreach (var rec in s.Pgp)
        {
            try { list.Add(await LoadPgpSecretAsync(s, rec, ct).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or PgpException or FormatException)
            {
                _logger.LogWarning("OpenPGP key {Id} of {PrincipalId} could not be opened ({Reason}).", rec.Id, s.PrincipalId, ex.GetType().Name);
            }
        }
        return list;
    }

    // --- Collected public keys ----------------------------------------------

    public async Task<bool> DeleteCollectedAsync(Principal p, string kind, string fingerprint, CancellationToken ct)
    {
        // Matches kind and fingerprint case-insensitively, but ignores the address. A fingerprint
        // collected for several addresses is removed for all of them.
        bool found = false;
        await _keys.UpdateAsync(p.Id, s =>
        {
            found = s.Collected.RemoveAll(c => c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase) && c.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase)) > 0;
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // Runs even when nothing was removed. RefreshSummaryOnlyAsync returns without writing if
        // the collected count matches the directory.
        await RefreshSummaryOnlyAsync(p.Id, ct).ConfigureAwait(false);
        return found;
    }

    /// <summary>
    /// Collection of public keys from contacts, vCard attachments or signatures.
    /// <c>smime</c> accepts a .cer/.crt (DER, PEM or PKCS#7 chain), <c>pgp</c> an ASCII-armored public key block.
    /// </summary>
    public async Task<(object? Result, string? Error, string? Problem)> ImportCollectedAsync(Principal p, MailCryptoContactImportDto dto, CancellationToken ct)
    {
        // Takes a contact's public key as pasted text or as a data URL. OpenPGP is tried first;
        // S/MIME is tried only if OpenPGP yields no entries.
        var text = (dto.Data ?? string.Empty).Trim();
        if (text.Length == 0 || text.Length > MaxPgpImportBytes) return (null, "INVALID_KEY", "Bitte einen öffentlichen Schlüssel oder ein Zertifikat einfügen.");
        byte[] raw;
        // A data URL is decoded from base64 after its first comma. "data:" without a comma is
        // treated as plain text.
        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int comma = text.IndexOf(',');
            if (comma > 0)
            {
                try { raw = Convert.FromBase64String(text[(comma + 1)..]); }
                catch (FormatException) { return (null, "INVALID_KEY", "Die Datei konnte nicht gelesen werden."); }
            }
            else raw = Encoding.UTF8.GetBytes(text);
        }
        else raw = Encoding.UTF8.GetBytes(text);
        var added = new List<CollectedPublicKey>();
        // Try OpenPGP first (armored, binary or keyring), then S/MIME (PEM chain, DER certificate or PKCS#7).
        try
        {
            // Any secret key in the input rejects the whole import, even if public keys come with
            // it.
            var (pubRings, secretRings) = PgpEngine.ParseKeys(raw);
            if (secretRings.Count > 0)
                return (null, "SECRET_KEY_GIVEN", "Das ist ein privater Schlüssel. Eigene Schlüssel bitte unter \"Eigene OpenPGP-Schlüssel\" importieren; von Kontakten nur den öffentlichen Schlüssel.");
            foreach (var ring in pubRings)
            {
                var info = PgpEngine.Describe(ring);
                // With no address given, each address of each ring becomes its own entry, all
                // sharing one fingerprint and data. With an address, only entries equal to its
                // normalized form are kept.
                foreach (var email in info.Emails.Where(m => dto.Address == null || m == Norm(dto.Address)))
                {
                    added.Add(new CollectedPublicKey
                    {
                        Address = email, Kind = "pgp", Fingerprint = info.Fingerprint,
                        Data = Convert.ToBase64String(PgpEngine.Binary(ring)),
                        Source = "manual", Label = info.UserIds.FirstOrDefault() ?? email, NotAfter = info.ExpiresUtc
                    });
                }
            }
        }
        catch (MailCryptoException) { /* not OpenPGP – try S/MIME below */ }
        // S/MIME is also tried when the OpenPGP input parsed fine but no address matched the
        // filter.
        if (added.Count == 0)
        {
            try
            {
                var der = raw;
                // Without PEM armor, the original text is decoded as base64 DER. For a data URL
                // this decoding fails on the "data:" prefix, so the bytes already decoded from it
                // are kept.
                if (!text.Contains("-----BEGIN", StringComparison.Ordinal))
                {
                    try { der = Convert.FromBase64String(text); }
                    catch (FormatException) { /* keep raw */ }
                }
                // Each certificate of a chain or PKCS#7 bundle contributes one entry per matching
                // address.
                foreach (var cert in SmimeEngine.ParseCertificates(der))
                {
                    var emails = SmimeEngine.GetEmails(cert);
                    foreach (var email in emails.Where(m => dto.Address == null || m == Norm(dto.Address)))
                    {
                        added.Add(new CollectedPublicKey
                        {
                            Address = email, Kind = "smime", Fingerprint = SmimeEngine.Sha256Fingerprint(cert),
                            Data = Convert.ToBase64String(cert.GetEncoded()),
                            Source = "manual", Label = cert.SubjectDN.ToString(),
                            NotAfter = new DateTimeOffset(DateTime.SpecifyKind(cert.NotAfter, DateTimeKind.Utc))
                        });
                    }
                }
            }
            catch (MailCryptoException) { /* not an S/MIME certificate either */ }
        }
        // Input that parses but carries no usable address is reported the same way as unreadable
        // input.
        if (added.Count == 0)
            return (null, "INVALID_KEY", "Kein öffentlicher OpenPGP-Schlüssel oder S/MIME-Zertifikat mit E-Mail-Adresse gefunden.");
        // The response lists the entries built here. Entries that already existed are merged into
        // the stored list, not duplicated.
        await AddCollectedAsync(p.Id, added, ct).ConfigureAwait(false);
        return (new { collected = added.Select(CollectedJson) }, null, null);
    }

    private async Task AddCollectedAsync(Guid principalId, IReadOnlyList<CollectedPublicKey> items, CancellationToken ct)
    {
        // An empty list is a no-op. HarvestFromResultAsync often passes one.
        if (items.Count == 0) return;
        // One read-only pass first: most harvests (a signature and an Autocrypt header on every
        // message) change nothing, and writing every time would race concurrent harvests.
        var current = await _keys.GetAsync(principalId, ct).ConfigureAwait(false);
        // The lock-free pre-check writes only when an item is new or would change something. A
        // change means the matching entry was last seen over a day ago, the item upgrades the
        // source to manual, or PreferEncrypt differs. For example, the same Autocrypt key with the
        // same preference seen twice within an hour causes no write; after 25 hours it refreshes
        // LastSeenUtc.
        if (!items.Any(i => !current.Collected.Any(c => SameCollected(c, i)) ||
            current.Collected.Any(c => SameCollected(c, i) &&
                (c.LastSeenUtc < DateTimeOffset.UtcNow.AddDays(-1) ||
                 (i.Source == "manual" && c.Source != "manual") ||
                 c.PreferEncrypt != i.PreferEncrypt))))
            return;
        await _keys.UpdateAsync(principalId, s =>
        {
            foreach (var item in items)
            {
                // The match is searched again on the locked state, because it may have changed
                // since the pre-check.
                var existing = s.Collected.FirstOrDefault(c => SameCollected(c, item));
                if (existing != null)
                {
                    existing.LastSeenUtc = DateTimeOffset.UtcNow;
                    // PreferEncrypt always takes the latest item's value. The source is only ever
                    // raised to "manual"; it is never lowered.
                    existing.PreferEncrypt = item.PreferEncrypt;
                    if (item.Source == "manual") existing.Source = "manual";
                    continue;
                }
                // Autocrypt keys evolve: keep only the newest one per address.
                if (item.Source == "autocrypt")
                    s.Collected.RemoveAll(c => c.Kind == "pgp" && c.Source == "autocrypt" && c.Address == item.Address);
                s.Collected.Add(item);
            }
            // Above 2000 entries, manual entries are kept first and then the most recently seen.
            // For example, with 2001 entries of which 10 are manual, those 10 survive together
            // with the 1990 most recently seen others.
            if (s.Collected.Count > MaxCollected)
                s.Collected = s.Collected.OrderByDescending(c => c.Source == "manual")
                    .ThenByDescending(c => c.LastSeenUtc).Take(MaxCollected).ToList();
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        await RefreshSummaryOnlyAsync(principalId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Kind and address are compared ordinally and case-sensitively, so both sides need Norm-style
    /// addresses. Fingerprints ignore case.
    /// </summary>
    private static bool SameCollected(CollectedPublicKey a, CollectedPublicKey b)
        => a.Kind == b.Kind && a.Address == b.Address && a.Fingerprint.Equals(b.Fingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>Looks up an OpenPGP key for an address (WKD, then keyserver) and collects it.</summary>
    public async Task<(object? Result, string? Error, string? Problem)> LookupAsync(Principal p, string address, CancellationToken ct)
    {
        var pol = PolicyFor(p);
        // Both switches must be on: the lookup itself and OpenPGP as a method.
        if (!pol.AllowKeyLookup || !pol.AllowPgp) return (null, "LOOKUP_DISABLED", "Die Schlüsselsuche im Internet ist vom Administrator deaktiviert.");
        var addr = Norm(address);
        // The address check is only for an '@'. Any further validation is left to discovery.
        if (!addr.Contains('@')) return (null, "INVALID_ADDRESS", "Bitte eine gültige E-Mail-Adresse angeben.");
        var found = await _discovery.LookupPgpAsync(addr, pol.KeyserverUrl, ct).ConfigureAwait(false);
        if (found == null) return (null, "NOT_FOUND", $"Kein OpenPGP-Schlüssel für {addr} gefunden (WKD und Keyserver).");
        var info = PgpEngine.Describe(found.Value.Ring);
        // The entry is stored under the queried address, whatever user IDs the key itself lists.
        // Its source is whatever discovery reports.
        var item = new CollectedPublicKey
        {
            Address = addr, Kind = "pgp", Fingerprint = info.Fingerprint,
            Data = Convert.ToBase64String(PgpEngine.Binary(found.Value.Ring)),
            Source = found.Value.Source, Label = info.UserIds.FirstOrDefault() ?? addr, NotAfter = info.ExpiresUtc
        };
        await AddCollectedAsync(p.Id, [item], ct).ConfigureAwait(false);
        return (new { collected = CollectedJson(item) }, null, null);
    }

    // --- Recipient resolution -----------------------------------------------

    /// <summary>Per-send cache of the owner's key state, addresses, policy and contact keys.</summary>
    private sealed class ResolveContext
    {
        /// <summary>
        /// The sending or checking account, whose state, addresses and policy are cached below.
        /// </summary>
        public required Principal Owner { get; init; }
        public required MailCryptoUserState OwnerState { get; init; }
        public required HashSet<string> OwnAddresses { get; init; }
        public required EffectiveMailCryptoPolicy Policy { get; init; }
        /// <summary>
        /// Null until VCardKeysAsync first runs. After that it holds the (possibly empty) list, so
        /// address books are read at most once per context.
        /// </summary>
        public IReadOnlyList<VCardKeyExtractor.VCardKey>? VCardKeys { get; set; }
    }

    /// <summary>
    /// The owner's state, addresses and policy are read once when the context is built. Later
    /// lookups within one send or check reuse them.
    /// </summary>
    private async Task<ResolveContext> ContextAsync(Principal owner, CancellationToken ct) => new ResolveContext
    {
        Owner = owner,
        OwnerState = await _keys.GetAsync(owner.Id, ct).ConfigureAwait(false),
        OwnAddresses = await OwnAddressesAsync(owner, ct).ConfigureAwait(false),
        Policy = PolicyFor(owner)
    };

    /// <summary>Builds the decryption and signature-lookup options for a message in the mailbox of <paramref name="owner"/>.</summary>
    private async Task<MailCryptoUnwrapOptions> BuildReadOptionsAsync(Principal owner, MailCryptoUserState ownerState,
        MimeMessage mime, string? from, bool decrypt, CancellationToken ct)
    {
        // Public rings that may verify the sender's OpenPGP signature, each tagged with a source
        // label. Their order sets the priority in PgpPublicKeyLookup.
        var candidates = new List<(PgpPublicKeyRing Ring, string Source)>();
        // A stored key that cannot be parsed is skipped, so it cannot break reading.
        void AddCandidate(byte[] data, string source)
        {
            try { candidates.Add((PgpEngine.ParsePublicRing(data), source)); }
            catch (MailCryptoException) { /* unreadable stored key */ }
        }
        // The owner's own public keys are tagged "self", which covers mail the owner sent herself.
        foreach (var k in ownerState.Pgp) AddCandidate(Convert.FromBase64String(k.PublicKey), "self");
        // Maps a certificate's SHA-256 fingerprint to a trust label. PinnedCertificateSource
        // consults it for certificates that are accepted without chain validation.
        var pinned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the first chain entry of each own identity is pinned. Its fingerprint is recomputed
        // from the DER here, not taken from the stored value.
        foreach (var id in ownerState.Smime)
            foreach (var c in id.ChainDer.Take(1))
                pinned[SmimeEngine.Sha256Fingerprint(SmimeEngine.ParseCertificate(Convert.FromBase64String(c)))] = "self";

        if (from != null)
        {
            // If the sender is an active local user, their OpenPGP keys and S/MIME fingerprints
            // are accepted with the label "directory".
            var local = await LocalOwnerAsync(from, ct).ConfigureAwait(false);
            if (local.HasValue)
            {
                foreach (var k in local.Value.State.Pgp) AddCandidate(Convert.FromBase64String(k.PublicKey), "directory");
                foreach (var id in local.Value.State.Smime)
                    if (id.ChainDer.Count > 0) pinned[id.Sha256] = "directory";
            }
            // Collected OpenPGP keys of the sender all become candidates. Collected S/MIME
            // certificates are pinned only for "manual" or "vcard" sources; certificates taken
            // from earlier signatures must validate through their chain.
            foreach (var c in ownerState.Collected.Where(c => c.Address == from))
            {
                if (c.Kind == "pgp") AddCandidate(Convert.FromBase64String(c.Data), c.Source);
                else if (c.Source == "manual" || c.Source == "vcard") pinned[c.Fingerprint] = c.Source;
            }
            // The message's own Autocrypt key is considered only when the header names the sender
            // address.
            var ac = PgpEngine.ParseAutocryptHeader(mime.Headers["Autocrypt"]);
            if (ac != null && ac.Address == from) candidates.Add((ac.Key, "autocrypt-message"));
        }

        // Built lazily by the lookup below and cached for the lifetime of these options.
        List<(PgpPublicKeyRing Ring, string Source)>? everything = null;

        return new MailCryptoUnwrapOptions
        {
            SmimeIdentities = decrypt
                ? await LoadAllSmimeAsync(ownerState, ct).ConfigureAwait(false)
                : new List<SmimeIdentity>(),
            PgpSecretRings = decrypt
                ? await LoadAllPgpAsync(ownerState, ct).ConfigureAwait(false)
                : new List<PgpSecretKeyRing>(),
            PgpPublicKeyLookup = keyId =>
            {
                foreach (var (ring, source) in candidates)
                    if (ring.GetPublicKey(keyId) != null) return (ring, source);
                // Unknown key ID: widen the lookup to every collected OpenPGP key of the owner, parsed once.
                everything ??= ownerState.Collected.Where(c => c.Kind == "pgp")
                    .Select(c => { try { return ((PgpPublicKeyRing Ring, string Source)?)(PgpEngine.ParsePublicRing(Convert.FromBase64String(c.Data)), c.Source); }
                                   catch (MailCryptoException) { return null; } })
                    .Where(x => x.HasValue).Select(x => x!.Value).ToList();
                foreach (var (ring, source) in everything)
                    if (ring.GetPublicKey(keyId) != null) return (ring, source);
                return null;
            },
            TrustedRootsDer = _policy.TrustedRootsDer(),
            PinnedCertificateSource = cert => pinned.TryGetValue(SmimeEngine.Sha256Fingerprint(cert), out var s) ? s : null,
            AllowDecrypt = decrypt,
            FromAddress = from
        };
    }

    /// <summary>
    /// Resolves an address to an active user principal of this server. Unknown addresses, inactive
    /// principals and non-user types give null.
    /// </summary>
    private async Task<(MailCryptoUserState State, Principal Owner)?> LocalOwnerAsync(string address, CancellationToken ct)
    {
        var local = await _store.GetPrincipalByAddressAsync(address, ct).ConfigureAwait(false);
        if (local == null || !local.IsActive || local.Type != PrincipalType.User) return null;
        var state = await _keys.GetAsync(local.Id, ct).ConfigureAwait(false);
        return (state, local);
    }

    /// <summary>
    /// Valid means NotAfter is still ahead and NotBefore is at most five minutes in the future. A
    /// certificate that lists the address wins, default first, then latest expiry. Otherwise the
    /// valid default is returned even if it lacks the address, so an alias can sign with the main
    /// certificate. Every call in this class uses requireValid = true.
    /// </summary>
    private static StoredSmimeIdentity? PickSmime(MailCryptoUserState s, string address, bool requireValid = true)
    {
        var candidates = s.Smime.Where(x => !requireValid || (x.NotAfter > DateTimeOffset.UtcNow && x.NotBefore <= DateTimeOffset.UtcNow.AddMinutes(5))).ToList();
        return candidates.Where(x => x.Emails.Contains(address)).OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.NotAfter).FirstOrDefault()
            ?? candidates.FirstOrDefault(x => x.IsDefault);
    }

    /// <summary>
    /// Same choice as PickSmime, with "not expired" meaning no expiry or an expiry still ahead.
    /// Ties go to the newest key by CreatedUtc.
    /// </summary>
    private static StoredPgpKey? PickPgp(MailCryptoUserState s, string address)
    {
        var candidates = s.Pgp.Where(x => x.ExpiresUtc == null || x.ExpiresUtc > DateTimeOffset.UtcNow).ToList();
        return candidates.Where(x => x.Emails.Contains(address)).OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.CreatedUtc).FirstOrDefault()
            ?? candidates.FirstOrDefault(x => x.IsDefault);
    }

    /// <summary>
    /// Returns the first usable certificate with its source label. Otherwise it returns the first
    /// problem found, which the caller maps to "noCertificate" when null.
    /// </summary>
    private async Task<(X509Certificate? Cert, string? Source, string? Problem)> FindSmimeAsync(ResolveContext ctx, string address, CancellationToken ct)
    {
        string? problem = null;
        // An own address is resolved only from the owner's store and never falls through to
        // collected or vCard keys. "expired" means certificates exist but none is valid now.
        if (ctx.OwnAddresses.Contains(address))
        {
            var own = PickSmime(ctx.OwnerState, address);
            return own != null
                ? (SmimeEngine.ParseCertificate(Convert.FromBase64String(own.ChainDer[0])), "self", null)
                : (null, null, ctx.OwnerState.Smime.Count > 0 ? "expired" : "noCertificate");
        }
        // A local recipient's certificate must pass EncryptionProblem. Any failure there is
        // recorded as "expired" whenever that user holds certificates at all, and the search goes
        // on.
        var local = await LocalOwnerAsync(address, ct).ConfigureAwait(false);
        if (local != null)
        {
            var mine = PickSmime(local.Value.State, address);
            if (mine != null)
            {
                var cert = SmimeEngine.ParseCertificate(Convert.FromBase64String(mine.ChainDer[0]));
                if (SmimeEngine.EncryptionProblem(cert, null) == null) return (cert, "directory", null);
            }
            if (local.Value.State.Smime.Count > 0) problem = "expired";
        }
        // Collected certificates for the address are tried manual first, then the most recently
        // seen. The first certificate without an encryption problem wins.
        foreach (var c in ctx.OwnerState.Collected
            .Where(c => c.Kind == "smime" && c.Address == address)
            .OrderByDescending(c => c.Source == "manual").ThenByDescending(c => c.LastSeenUtc))
        {
            var cert = SmimeEngine.ParseCertificate(Convert.FromBase64String(c.Data));
            var p = SmimeEngine.EncryptionProblem(cert, address);
            if (p == null) return (cert, c.Source, null);
            problem ??= p;
        }
        // Contact cards come last. Malformed chains in a card are skipped.
        var cards = await VCardKeysAsync(ctx, ct).ConfigureAwait(false);
        foreach (var vk in cards.Where(k => k.Kind == "smime" && k.Emails.Contains(address)))
        {
            try
            {
                foreach (var cert in SmimeEngine.ParseCertificates(vk.Data))
                {
                    var p = SmimeEngine.EncryptionProblem(cert, address);
                    if (p == null) return (cert, "vcard", null);
                    problem ??= p;
                }
            }
            catch (MailCryptoException) { /* malformed certificate chain in contact data */ }
        }
        return (null, null, problem);
    }

    /// <summary>
    /// The same source order as FindSmimeAsync, plus an optional online lookup at the end.
    /// Usability here means the ring has an encryption key.
    /// </summary>
    private async Task<(PgpPublicKeyRing? Ring, string? Source, string? Problem)> FindPgpAsync(ResolveContext ctx, string address, bool lookup, CancellationToken ct)
    {
        string? problem = null;
        if (ctx.OwnAddresses.Contains(address))
        {
            // For an own address only the owner's keys count. "noKey" means the account holds no
            // OpenPGP key at all.
            var own = PickPgp(ctx.OwnerState, address);
            return own != null
                ? (PgpEngine.ParsePublicRing(Convert.FromBase64String(own.PublicKey)), "self", null)
                : (null, null, ctx.OwnerState.Pgp.Count > 0 ? "expired" : "noKey");
        }
        var local = await LocalOwnerAsync(address, ct).ConfigureAwait(false);
        if (local != null)
        {
            var mine = PickPgp(local.Value.State, address);
            if (mine != null)
            {
                var ring = PgpEngine.ParsePublicRing(Convert.FromBase64String(mine.PublicKey));
                if (PgpEngine.GetEncryptionKey(ring) != null) return (ring, "directory", null);
            }
            if (local.Value.State.Pgp.Count > 0) problem = "expired";
        }
        foreach (var c in ctx.OwnerState.Collected
            .Where(c => c.Kind == "pgp" && c.Address == address)
            .OrderByDescending(c => c.Source == "manual").ThenByDescending(c => c.LastSeenUtc))
        {
            try
            {
                var ring = PgpEngine.ParsePublicRing(Convert.FromBase64String(c.Data));
                if (PgpEngine.GetEncryptionKey(ring) != null) return (ring, c.Source, null);
                // A parsable collected key without an encryption key is reported as "expired". A
                // key that cannot be parsed is skipped silently.
                problem ??= "expired";
            }
            catch (MailCryptoException) { /* malformed collected key */ }
        }
        var cards = await VCardKeysAsync(ctx, ct).ConfigureAwait(false);
        foreach (var vk in cards.Where(k => k.Kind == "pgp" && k.Emails.Contains(address)))
        {
            try
            {
                // Takes the first public ring in the card that has an encryption key.
                var ring = PgpEngine.ParseKeys(vk.Data).Public.FirstOrDefault(r => PgpEngine.GetEncryptionKey(r) != null);
                if (ring != null) return (ring, "vcard", null);
            }
            catch (MailCryptoException) { /* malformed key material in contact data */ }
        }
        // Lookup happens only on request, only for recipients that are not local users, and only
        // when policy allows it. A found key is stored as collected before it is returned, so the
        // next resolution finds it locally.
        if (lookup && local == null && ctx.Policy.AllowKeyLookup)
        {
            var found = await _discovery.LookupPgpAsync(address, ctx.Policy.KeyserverUrl, ct).ConfigureAwait(false);
            if (found != null)
            {
                var info = PgpEngine.Describe(found.Value.Ring);
                await AddCollectedAsync(ctx.Owner.Id, [new CollectedPublicKey
                {
                    Address = address, Kind = "pgp", Fingerprint = info.Fingerprint,
                    Data = Convert.ToBase64String(PgpEngine.Binary(found.Value.Ring)),
                    Source = found.Value.Source, Label = info.UserIds.FirstOrDefault() ?? address, NotAfter = info.ExpiresUtc
                }], ct).ConfigureAwait(false);
                return (found.Value.Ring, found.Value.Source, null);
            }
        }
        return (null, null, problem);
    }

    /// <summary>
    /// Reads every address book of the owner once and caches the extracted keys on the context.
    /// </summary>
    private async Task<IReadOnlyList<VCardKeyExtractor.VCardKey>> VCardKeysAsync(ResolveContext ctx, CancellationToken ct)
    {
        if (ctx.VCardKeys != null) return ctx.VCardKeys;
        var list = new List<VCardKeyExtractor.VCardKey>();
        try
        {
            var books = await _store.ListDavCollectionsAsync(ctx.Owner.Id, DavCollectionKind.AddressBook, ct).ConfigureAwait(false);
            foreach (var book in books)
            {
                var items = await _store.ListDavItemsAsync(book.Id, false, ct).ConfigureAwait(false);
                foreach (var it in items)
                {
                    // A cheap substring test skips cards that cannot contain a KEY property, so
                    // they are never parsed.
                    if (it.RawData.IndexOf("KEY", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    list.AddRange(VCardKeyExtractor.Extract(it.RawData));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug("Contact keys of {PrincipalId} could not be read: {Reason}", ctx.Owner.Id, ex.GetType().Name);
        }
        ctx.VCardKeys = list;
        return list;
    }

    /// <summary>Which of the given recipients can be encrypted to (S/MIME and/or OpenPGP).</summary>
    public async Task<IReadOnlyList<MailCryptoRecipientStatus>> CheckRecipientsAsync(Principal p, IReadOnlyList<string> addresses, bool lookup, CancellationToken ct)
    {
        // One context serves the whole list, so the owner's state and contact keys are read once.
        var ctx = await ContextAsync(p, ct).ConfigureAwait(false);
        var results = new List<MailCryptoRecipientStatus>();
        // Only the first 100 raw entries are considered, counting invalid and duplicate ones.
        // Entries without '@', or equal to an earlier extracted address, are skipped.
        foreach (var raw in addresses.Take(100))
        {
            var addr = ExtractAddress(raw);
            if (!addr.Contains('@') || results.Any(x => x.Address == addr)) continue;
            (X509Certificate? Cert, string? Source, string? Problem) sm = ctx.Policy.AllowSmime
                ? await FindSmimeAsync(ctx, addr, ct).ConfigureAwait(false)
                : (null, null, "disabled");
            (PgpPublicKeyRing? Ring, string? Source, string? Problem) pg = ctx.Policy.AllowPgp
                ? await FindPgpAsync(ctx, addr, lookup, ct).ConfigureAwait(false)
                : (null, null, "disabled");
            // Each problem field is null when a key was found. Otherwise it carries the search's
            // problem, or the "noCertificate"/"noKey" fallback. The S/MIME expiry and the OpenPGP
            // primary-key fingerprint are set only for found keys.
            results.Add(new MailCryptoRecipientStatus(addr, sm.Cert != null, pg.Ring != null,
                sm.Source, pg.Source, sm.Cert == null ? (sm.Problem ?? "noCertificate") : null,
                pg.Ring == null ? (pg.Problem ?? "noKey") : null,
                sm.Cert == null ? null : new DateTimeOffset(DateTime.SpecifyKind(sm.Cert.NotAfter, DateTimeKind.Utc)),
                pg.Ring == null ? null : PgpEngine.Fingerprint(pg.Ring.GetPublicKey())));
        }
        return results;
    }

    private static string ExtractAddress(string raw)
    {
        var s = (raw ?? string.Empty).Trim();
        if (MailboxAddress.TryParse(s, out var box)) return Norm(box.Address);
        return Norm(s);
    }

    // --- Sending ------------------------------------------------------------

    /// <summary>
    /// Builds everything the submission path needs from the requested crypto settings: the chosen method,
    /// whether to sign and/or encrypt, the resolved recipient keys and an optional Autocrypt header.
    /// Submission on behalf of another mailbox never gets the (private) signing key of that mailbox.
    /// </summary>
    public async Task<(MailCryptoSendPlan? Plan, string? Error, string? Problem)> PrepareSendAsync(
        Principal sender, string? fromAddress, IReadOnlyList<string> recipients, MailCryptoRequestDto? req, bool delegated, CancellationToken ct)
    {
        // An empty From normalizes to "". DomainOf then gives null and the policy falls back to
        // the sender's login domain.
        var from = Norm(fromAddress ?? string.Empty);
        var pol = _policy.Effective(DomainOf(from) ?? DomainOf(sender.Name));
        // Keys come from the submitting account's own state, even when fromAddress belongs to a
        // delegated mailbox.
        var ctx = await ContextAsync(sender, ct).ConfigureAwait(false);
        var s = ctx.OwnerState;
        // The request's method wins if it names a known method; otherwise the account's
        // DefaultMethod is used.
        var method = NormalizeMethod(req?.Method) ?? s.Settings.DefaultMethod;
        // Only an explicit true counts. A missing request means no signing or encryption unless
        // policy mandates a signature.
        var sign = req?.Sign == true;
        var encrypt = req?.Encrypt == true;
        // Refused up front, because this account's keys are not the From mailbox's keys.
        if (delegated && (sign || encrypt))
            return (null, "CRYPTO_DELEGATED", "Signieren und Verschlüsseln sind beim Senden im Auftrag nicht möglich (dafür wäre der private Schlüssel des Postfachinhabers nötig).");

        // Policy: signing may be mandatory, encryption never is.
        var mandated = pol.RequireSignature && !delegated && !sign;
        bool effSign = sign || mandated;
        // A mandated signature uses whichever method the mailbox actually has keys for.
        if (mandated && !encrypt)
        {
            var other = method == "smime" ? "pgp" : "smime";
            bool Has(string m) => m == "smime"
                ? pol.AllowSmime && PickSmime(s, from) != null
                : pol.AllowPgp && PickPgp(s, from) != null;
            if (!Has(method) && Has(other)) method = other;
        }

        var plan = new MailCryptoSendPlan { Method = method, Sign = effSign, Encrypt = encrypt };
        // The Autocrypt header is added even to plain sends. The key must list the From address
        // itself; PickPgp's default fallback does not qualify. AlwaysEncrypt is passed to
        // BuildAutocryptHeader as its third argument.
        if (pol.AllowPgp && s.Settings.Autocrypt && !delegated)
        {
            var own = PickPgp(s, from);
            if (own != null && own.Emails.Contains(from))
                plan.AutocryptHeader = PgpEngine.BuildAutocryptHeader(from, PgpEngine.ParsePublicRing(Convert.FromBase64String(own.PublicKey)), s.Settings.AlwaysEncrypt);
        }
        // With nothing to sign or encrypt, the plan carries only the optional header, and the
        // method's policy switch is not checked.
        if (!effSign && !encrypt) return (plan, null, null);

        if (method == "smime" && !pol.AllowSmime)
            return (null, "SMIME_DISABLED", "S/MIME ist vom Administrator deaktiviert.");
        if (method == "pgp" && !pol.AllowPgp)
            return (null, "PGP_DISABLED", "OpenPGP ist vom Administrator deaktiviert.");

        // The decrypted private key goes into the plan. Apply passes it to
        // MailCryptoComposer.Protect.
        if (effSign)
        {
            if (method == "smime")
            {
                var own = PickSmime(s, from);
                // The error code and wording depend on whether the user asked to sign or policy
                // demanded it.
                if (own == null)
                    return (null, mandated ? "POLICY_SIGNATURE_REQUIRED" : "NO_SIGNING_CERTIFICATE",
                        mandated ? "Laut Richtlinie müssen Nachrichten signiert werden. Bitte unter Einstellungen > Verschlüsselung ein S/MIME-Zertifikat hochladen oder einen OpenPGP-Schlüssel erzeugen."
                                 : "Kein gültiges S/MIME-Zertifikat zum Signieren vorhanden (Einstellungen > Verschlüsselung).");
                plan.SmimeSigner = await LoadSmimeAsync(s, own, ct).ConfigureAwait(false);
            }
            else
            {
                var own = PickPgp(s, from);
                if (own == null)
                    return (null, mandated ? "POLICY_SIGNATURE_REQUIRED" : "NO_SIGNING_KEY",
                        mandated ? "Laut Richtlinie müssen Nachrichten signiert werden. Bitte unter Einstellungen > Verschlüsselung einen OpenPGP-Schlüssel erzeugen oder ein S/MIME-Zertifikat hochladen."
                                 : "Kein gültiger OpenPGP-Schlüssel zum Signieren vorhanden (Einstellungen > Verschlüsselung).");
                plan.PgpSigner = await LoadPgpSecretAsync(s, own, ct).ConfigureAwait(false);
            }
        }

        // Encryption needs a key for every recipient and for the sender, otherwise no plan is
        // returned.
        if (encrypt)
        {
            // The sender gets her own copy in "Sent", so her own keys are always included.
            var missing = new List<string>();
            // Recipients are extracted, normalized and de-duplicated. The sender is added so the
            // copy in "Sent" stays readable.
            var all = recipients.Select(ExtractAddress).Where(a => a.Contains('@')).Distinct().ToList();
            if (!all.Contains(from)) all.Add(from);
            foreach (var addr in all)
            {
                if (method == "smime")
                {
                    var r = await FindSmimeAsync(ctx, addr, ct).ConfigureAwait(false);
                    if (r.Cert == null) missing.Add(addr); else plan.SmimeRecipients.Add(r.Cert);
                }
                else
                {
                    // Online lookup follows the send policy. Keys found that way are stored as
                    // collected during this call.
                    var r = await FindPgpAsync(ctx, addr, pol.AllowKeyLookup, ct).ConfigureAwait(false);
                    if (r.Ring == null) missing.Add(addr); else plan.PgpRecipients.Add(r.Ring);
                }
            }
            if (missing.Count > 0)
            {
                var self = missing.Contains(from);
                var others = string.Join(", ", missing.Where(m => m != from));
                var problem = self && missing.Count == 1
                    ? (method == "smime" ? "Für die lesbare Kopie in \"Gesendet\" wird ein eigenes gültiges S/MIME-Zertifikat benötigt." : "Für die lesbare Kopie in \"Gesendet\" wird ein eigener gültiger OpenPGP-Schlüssel benötigt.")
                    : $"Verschlüsseln nicht möglich, es fehlt ein {(method == "smime" ? "S/MIME-Zertifikat" : "OpenPGP-Schlüssel")} für: {others}{(self ? " (und für dich selbst)" : string.Empty)}";
                return (null, "MISSING_RECIPIENT_KEYS", problem);
            }
        }
        return (plan, null, null);
    }

    /// <summary>Applies the plan to a composed message: Autocrypt header plus sign/encrypt wrapping.</summary>
    public void Apply(MailCryptoSendPlan plan, MimeMessage mime)
    {
        // Replaces any existing Autocrypt header, so the message carries at most the one from the
        // plan.
        if (!string.IsNullOrEmpty(plan.AutocryptHeader)) mime.Headers.Replace("Autocrypt", plan.AutocryptHeader);
        // The body is wrapped only if the plan signs or encrypts. The composer gets the method
        // plus every signer and recipient list; only those for the chosen method have been filled.
        if (plan.Sign || plan.Encrypt)
            mime.Body = MailCryptoComposer.Protect(mime.Body, plan.Method, plan.Sign, plan.Encrypt,
                plan.SmimeSigner, plan.SmimeRecipients, plan.PgpSigner, plan.PgpRecipients);
    }

    // --- Reading ------------------------------------------------------------

    /// <summary>
    /// Opens an S/MIME or OpenPGP payload for the account that reads it (own mailbox or a mailbox shared
    /// with the reader). Returns null when the message is neither encrypted nor signed.
    /// Only the mailbox owner decrypts, and only the owner's reading collects keys of the sender.
    /// </summary>
    public async Task<MailCryptoReadResult?> UnwrapForReadingAsync(Principal reader, MailMessageMeta meta, MimeMessage mime, bool harvest, CancellationToken ct)
    {
        // Messages without crypto content return null after an optional Autocrypt harvest.
        // Everything else is unwrapped with options built for the mailbox owner.
        var hasCrypto = MailCryptoUnwrapper.HasCryptoContent(mime.Body);
        var autocrypt = mime.Headers["Autocrypt"];
        // Ownership means the reader's principal is the mailbox principal. Readers of shared
        // mailboxes get verification but no decryption and no harvesting.
        var isOwner = reader.Id == meta.PrincipalId;
        var from = mime.From.Mailboxes.FirstOrDefault()?.Address is { } f ? Norm(f) : null;

        if (!hasCrypto)
        {
            // A plain message can still carry an Autocrypt key worth remembering — but only where there
            // is a genuine relationship: for the owner herself, on her own mailbox.
            if (harvest && isOwner && autocrypt != null && from != null)
            {
                var owner = await _store.GetPrincipalByIdAsync(meta.PrincipalId, ct).ConfigureAwait(false);
                if (owner is { }) await HarvestAutocryptAsync(owner, mime, from, ct).ConfigureAwait(false);
            }
            return null;
        }

        // For a shared mailbox, the owner's keys and collected keys drive verification. If the
        // owner cannot be found, the reader stands in.
        var owner2 = isOwner ? reader : await _store.GetPrincipalByIdAsync(meta.PrincipalId, ct).ConfigureAwait(false) ?? reader;
        var ownerState = await _keys.GetAsync(owner2.Id, ct).ConfigureAwait(false);
        // decrypt is tied to ownership, so only the owner's private keys are opened.
        var options = await BuildReadOptionsAsync(owner2, ownerState, mime, from, decrypt: isOwner, ct).ConfigureAwait(false);

        MailCryptoReadResult result;
        try
        {
            result = MailCryptoUnwrapper.Unwrap(mime.Body, options);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Encrypted or signed message {MessageId} could not be processed ({Reason}).", meta.Id, ex.GetType().Name);
            return new MailCryptoReadResult { DecryptError = "PROCESSING_FAILED" };
        }
        // The decrypted or unwrapped body replaces the message body only when the unwrapper
        // reports a change.
        if (result.Changed && result.Body != null) mime.Body = result.Body;

        // The owner's own mail carries nothing new for her: her keys are already known.
        if (harvest && isOwner && from != null && !(await OwnAddressesAsync(owner2, ct).ConfigureAwait(false)).Contains(from))
        {
            // Harvesting runs after a successful unwrap, for the owner only, and never for mail
            // from one of her own addresses.
            await HarvestFromResultAsync(owner2, result, from, ct).ConfigureAwait(false);
            if (autocrypt != null) await HarvestAutocryptAsync(owner2, mime, from, ct).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Keeps keys that just proved useful: a verified S/MIME signer certificate and a verified attached
    /// OpenPGP key of the sender. Senders that are local users are skipped.
    /// </summary>
    private async Task HarvestFromResultAsync(Principal owner, MailCryptoReadResult result, string from, CancellationToken ct)
    {
        // Local senders are skipped, because their keys are resolved from the directory at send
        // time.
        if ((await LocalOwnerAsync(from, ct).ConfigureAwait(false)) != null) return; // our own users need no harvesting
        var harvested = new List<CollectedPublicKey>();
        // Only valid signatures count. S/MIME certificates must be chain-validated and usable for
        // encryption. OpenPGP keys must have been attached to the message and list the sender's
        // address. Pinned or manually trusted signers add nothing new.
        foreach (var sig in result.Signatures.Where(s => s.Status == "valid"))
        {
            if (sig.Method == "smime" && sig.TrustSource == "certificateChain"
                && sig.Certificate is { } c && SmimeEngine.CanEncryptTo(c))
            {
                harvested.Add(new CollectedPublicKey
                {
                    Address = from, Kind = "smime", Fingerprint = SmimeEngine.Sha256Fingerprint(c),
                    Data = Convert.ToBase64String(c.GetEncoded()), Source = "smime-signature",
                    Label = c.SubjectDN.ToString(), NotAfter = sig.NotAfter
                });
            }
            else if (sig.Method == "pgp" && sig.TrustSource == "attached" && sig.PgpRing is { } ring && PgpEngine.HasEmail(ring, from))
            {
                var info = PgpEngine.Describe(ring);
                harvested.Add(new CollectedPublicKey
                {
                    Address = from, Kind = "pgp", Fingerprint = info.Fingerprint,
                    Data = Convert.ToBase64String(PgpEngine.Binary(ring)), Source = "attached",
                    Label = info.UserIds.FirstOrDefault() ?? from, NotAfter = info.ExpiresUtc
                });
            }
        }
        // May pass an empty list, which AddCollectedAsync ignores.
        await AddCollectedAsync(owner.Id, harvested, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the sender's Autocrypt key, if the message is plausibly genuine (DMARC pass, Autocrypt naming the
    /// sender), and collects it for the mailbox owner unless the sender is one of her own addresses or a local user.
    /// </summary>
    private async Task HarvestAutocryptAsync(Principal owner, MimeMessage mime, string from, CancellationToken ct)
    {
        // The Autocrypt key is kept only if OpenPGP is allowed for the owner's domain.
        if (!PolicyFor(owner).AllowPgp) return;
        var ar = (mime.Headers["Authentication-Results"] ?? string.Empty).ToLowerInvariant();
        // A substring test on the lowercased Authentication-Results value. It needs "dmarc=pass"
        // and no "dmarc=fail" or "spf=fail" anywhere. For example, "mx; spf=pass; dmarc=pass" is
        // accepted, while "…dmarc=pass; spf=fail" is rejected.
        if (!ar.Contains("dmarc=pass") || ar.Contains("dmarc=fail") || ar.Contains("spf=fail")) return;
        var ac = PgpEngine.ParseAutocryptHeader(mime.Headers["Autocrypt"]);
        // The header must name the From address and carry a key with an encryption subkey.
        if (ac == null || ac.Address != from || PgpEngine.GetEncryptionKey(ac.Key) == null) return;
        var own = await OwnAddressesAsync(owner, ct).ConfigureAwait(false);
        if (own.Contains(from)) return;
        if ((await LocalOwnerAsync(from, ct).ConfigureAwait(false)) != null) return;
        var info = PgpEngine.Describe(ac.Key);
        // Stored with source "autocrypt", which in AddCollectedAsync replaces any older Autocrypt
        // key for this sender.
        await AddCollectedAsync(owner.Id, [new CollectedPublicKey
        {
            Address = from, Kind = "pgp", Fingerprint = info.Fingerprint,
            Data = Convert.ToBase64String(PgpEngine.Binary(ac.Key)), Source = "autocrypt",
            Label = info.UserIds.FirstOrDefault() ?? from, NotAfter = info.ExpiresUtc, PreferEncrypt = ac.PreferEncrypt
        }], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Harvests from a freshly delivered message (signature / Autocrypt of the sender) for the mailbox owner.
    /// </summary>
    public async Task HarvestArrivalAsync(Evribex.Core.Events.MessageArrivedEvent ev, CancellationToken ct)
    {
        // Runs on delivery. The message must belong to the event's principal, otherwise nothing
        // happens.
        var meta = await _store.GetMessageByIdAsync(ev.MessageId, ct).ConfigureAwait(false);
        if (meta == null || meta.PrincipalId != ev.PrincipalId) return;
        Stream? stream = null;
        try
        {
            // The first pass reads only the headers and closes the stream, so most messages are
            // dismissed without parsing the body.
            stream = await _blobs.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
            if (stream == null) return;
            var headers = await MimeKit.HeaderList.LoadAsync(stream, ct).ConfigureAwait(false);
            await stream.DisposeAsync().ConfigureAwait(false);
            stream = null;
            var ct2 = (headers["Content-Type"] ?? string.Empty).ToLowerInvariant();
            // Detects S/MIME signed messages from Content-Type: either multipart/signed with
            // pkcs7-signature, or pkcs7-mime carrying signed-data. && binds tighter than ||.
            // OpenPGP-signed and encrypted messages are not verified on this path.
            bool smimeSigned = ct2.Contains("multipart/signed") && ct2.Contains("pkcs7-signature")
                || ct2.Contains("pkcs7-mime") && ct2.Contains("signed-data");
            if (headers["Autocrypt"] == null && !smimeSigned) return;
            var owner = await _store.GetPrincipalByIdAsync(ev.PrincipalId, ct).ConfigureAwait(false);
            if (owner == null) return;
            // The blob is opened again and parsed in full only when there is something to harvest.
            stream = await _blobs.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
            if (stream == null) return;
            var mime = await MimeMessage.LoadAsync(stream, ct).ConfigureAwait(false);
            await stream.DisposeAsync().ConfigureAwait(false);
            stream = null;
            var from = mime.From.Mailboxes.FirstOrDefault()?.Address is { } f ? Norm(f) : null;
            // A missing sender counts as own, so both harvests are skipped.
            var own = from == null || (await OwnAddressesAsync(owner, ct).ConfigureAwait(false)).Contains(from);
            if (own) return;
            if (mime.Headers["Autocrypt"] != null)
                await HarvestAutocryptAsync(owner, mime, from!, ct).ConfigureAwait(false);
            if (smimeSigned && PolicyFor(owner).AllowSmime)
            {
                // Verify the signature to pick up the sender certificate.
                var state = await _keys.GetAsync(owner.Id, ct).ConfigureAwait(false);
                // Verification only: decrypt is false, so no private key is opened at delivery
                // time.
                var options = await BuildReadOptionsAsync(owner, state, mime, from, false, ct).ConfigureAwait(false);
                var res = MailCryptoUnwrapper.Unwrap(mime.Body, options);
                await HarvestFromResultAsync(owner, res, from!, ct).ConfigureAwait(false);
            }
        }
        finally { if (stream != null) await stream.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>"Vertrauen": imports an apparently genuine but untrusted S/MIME signer certificate (manually pinned).</summary>
    public async Task<(object? Result, string? Error, string? Problem)> TrustSignerAsync(Principal reader, MailMessageMeta meta, MimeMessage mime, CancellationToken ct)
    {
        // Trusting a signer is limited to the mailbox owner, since it changes her collected keys.
        if (reader.Id != meta.PrincipalId) return (null, "FORBIDDEN", "Nur im eigenen Postfach möglich.");
        var from = mime.From.Mailboxes.FirstOrDefault()?.Address is { } f ? Norm(f) : null;
        if (from == null) return (null, "NO_SENDER", "Die Nachricht hat keinen Absender.");
        var state = await _keys.GetAsync(reader.Id, ct).ConfigureAwait(false);
        // Decryption is enabled so a signature inside an encrypted message can also be reached.
        var options = await BuildReadOptionsAsync(reader, state, mime, from, true, ct).ConfigureAwait(false);
        var result = MailCryptoUnwrapper.Unwrap(mime.Body, options);
        // Takes the first S/MIME signature that is cryptographically correct but untrusted and
        // whose certificate lists the sender's address.
        var sig = result.Signatures.FirstOrDefault(s => s.Method == "smime" && s.Status == "untrusted" && s.Certificate != null && s.Emails.Contains(from));
        var cert = sig?.Certificate;
        if (cert == null) return (null, "NOTHING_TO_TRUST", "Diese Nachricht enthält keine korrekte, aber nicht vertrauenswürdige S/MIME-Signatur des Absenders.");
        // Stored as "manual". Later reads pin it in BuildReadOptionsAsync, and FindSmimeAsync
        // prefers it when encrypting to this sender.
        var item = new CollectedPublicKey
        {
            Address = from, Kind = "smime", Fingerprint = SmimeEngine.Sha256Fingerprint(cert),
            Data = Convert.ToBase64String(cert.GetEncoded()), Source = "manual",
            Label = cert.SubjectDN.ToString(), NotAfter = sig!.NotAfter
        };
        await AddCollectedAsync(reader.Id, [item], ct).ConfigureAwait(false);
        _logger.LogInformation("{Account} trusts S/MIME certificate {Fingerprint} of {Sender}.", reader.Name, item.Fingerprint, from);
        return (new { collected = CollectedJson(item) }, null, null);
    }

    // --- WKD serving & directory refresh ------------------------------------

    /// <summary>Serves a public key from a local mailbox for a WKD request (unauthenticated, public data only).</summary>
    public async Task<byte[]?> GetWkdKeyAsync(string domain, string hash, CancellationToken ct)
    {
        // Normalizes the requested host. For example, "openpgpkey.Example.org." becomes
        // "example.org", so the WKD subdomain form and the direct form share entries.
        var d = domain.Trim().TrimEnd('.').ToLowerInvariant();
        if (d.StartsWith("openpgpkey.", StringComparison.Ordinal)) d = d["openpgpkey.".Length..];
        if (!_policy.Effective(d).PublishWkd) return null;
        // Entries are keyed "domain|hash" with a lowercase hash, matching what
        // RefreshDirectoryAsync writes.
        if (!_policy.Directory.Wkd.TryGetValue(d + "|" + hash.Trim().ToLowerInvariant(), out var entry)) return null;
        var p = await _store.GetPrincipalByIdAsync(entry.PrincipalId, ct).ConfigureAwait(false);
        // Deleted or inactive accounts serve nothing, even if the directory still lists them.
        if (p == null || !p.IsActive || p.DeletedAtUtc != null) return null;
        var state = await _keys.GetAsync(entry.PrincipalId, ct).ConfigureAwait(false);
        if (!state.Settings.PublishWkd) return null; // re-checked: directory entries may be stale
        // The key is served by fingerprint from the current state. If the key was deleted since
        // the entry was written, the result is null.
        var pgp = state.Pgp.FirstOrDefault(k => k.Fingerprint == entry.Fingerprint);
        return pgp == null ? null : Convert.FromBase64String(pgp.PublicKey);
    }

    /// <summary>
    /// Rebuilds this principal's WKD entries and summary from the given state. It does not check
    /// the domain's PublishWkd policy; GetWkdKeyAsync checks that when serving.
    /// </summary>
    private async Task RefreshDirectoryAsync(Principal p, MailCryptoUserState s, CancellationToken ct)
    {
        var own = await OwnAddressesAsync(p, ct).ConfigureAwait(false);
        var entries = new Dictionary<string, MailCryptoWkdEntry>();
        // Only one key is published: the default, or failing that the first stored key.
        var keyForWkd = s.Pgp.FirstOrDefault(k => k.IsDefault) ?? s.Pgp.FirstOrDefault();
        if (keyForWkd != null && s.Settings.PublishWkd)
        {
            foreach (var email in keyForWkd.Emails.Where(own.Contains))
            {
                var at = email.LastIndexOf('@');
                entries[email[(at + 1)..] + "|" + PgpEngine.WkdHash(email[..at])] = new MailCryptoWkdEntry
                {
                    PrincipalId = p.Id, Address = email, Fingerprint = keyForWkd.Fingerprint
                };
            }
        }
        var summary = Summarize(s);
        await _policy.UpdateDirectoryAsync(d =>
        {
            // All old entries of this principal are removed first, so disabling PublishWkd or
            // deleting the key withdraws them.
            foreach (var key in d.Wkd.Where(kv => kv.Value.PrincipalId == p.Id).Select(kv => kv.Key).ToList()) d.Wkd.Remove(key);
            foreach (var kv in entries) d.Wkd[kv.Key] = kv.Value;
            d.Users[p.Id] = summary;
            return d;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Cheap summary refresh for operations that don't touch the key records themselves.</summary>
    private async Task RefreshSummaryOnlyAsync(Guid principalId, CancellationToken ct)
    {
        // Skips the write when the stored collected count already matches. A change that keeps the
        // count, such as an Autocrypt key replacing an older one, leaves the summary as it was.
        var s = await _keys.GetAsync(principalId, ct).ConfigureAwait(false);
        if (_policy.Directory.Users.TryGetValue(principalId, out var cur) && cur.CollectedCount == s.Collected.Count) return;
        var summary = Summarize(s);
        await _policy.UpdateDirectoryAsync(d => { d.Users[principalId] = summary; return d; }, ct).ConfigureAwait(false);
    }

    private static MailCryptoUserSummary Summarize(MailCryptoUserState s)
    {
        // The summary shows the default certificate, or else the one expiring last. For OpenPGP it
        // shows the default key, or else the first stored one.
        var sm = s.Smime.FirstOrDefault(x => x.IsDefault) ?? s.Smime.OrderByDescending(x => x.NotAfter).FirstOrDefault();
        var pg = s.Pgp.FirstOrDefault(x => x.IsDefault) ?? s.Pgp.FirstOrDefault();
        return new MailCryptoUserSummary
        {
            SmimeCount = s.Smime.Count, SmimeSubject = sm?.Subject, SmimeIssuer = sm?.Issuer, SmimeNotAfter = sm?.NotAfter, SmimeThumbprint = sm?.Thumbprint,
            PgpCount = s.Pgp.Count, PgpFingerprint = pg?.Fingerprint, PgpExpiresUtc = pg?.ExpiresUtc,
            AlwaysSign = s.Settings.AlwaysSign, AlwaysEncrypt = s.Settings.AlwaysEncrypt, DefaultMethod = s.Settings.DefaultMethod,
            CollectedCount = s.Collected.Count, UpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    // --- Admin --------------------------------------------------------------

    /// <summary>Per-account key status for the operator (no key material — metadata only).</summary>
    public async Task<object> AdminUsersAsync(Principal admin, CancellationToken ct)
    {
        // A server admin sees every tenant; any other admin only their own tenant.
        Guid? tenant = admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
        var principals = await _store.ListPrincipalsAsync(tenant, null, includeDeleted: false, ct).ConfigureAwait(false);
        var dir = _policy.Directory.Users;
        var rows = principals.Where(p => p.Type == PrincipalType.User).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(p =>
        {
            // A user without a directory summary shows zero counts and "smime" as the displayed
            // default method.
            dir.TryGetValue(p.Id, out var d);
            var pol = _policy.Effective(DomainOf(p.Name));
            return new
            {
                principalId = p.Id, name = p.Name, displayName = p.DisplayName, domain = DomainOf(p.Name),
                smimeCount = d?.SmimeCount ?? 0, smimeSubject = d?.SmimeSubject, smimeIssuer = d?.SmimeIssuer, smimeNotAfter = d?.SmimeNotAfter, smimeThumbprint = d?.SmimeThumbprint,
                pgpCount = d?.PgpCount ?? 0, pgpFingerprint = d?.PgpFingerprint, pgpExpiresUtc = d?.PgpExpiresUtc,
                alwaysSign = d?.AlwaysSign ?? false, alwaysEncrypt = d?.AlwaysEncrypt ?? false,
                defaultMethod = d?.DefaultMethod ?? "smime",
                collectedCount = d?.CollectedCount ?? 0,
                requireSignature = pol.RequireSignature,
                canSend = (pol.AllowSmime && (d?.SmimeCount ?? 0) > 0) || (pol.AllowPgp && (d?.PgpCount ?? 0) > 0)
            };
        }).ToList();
        // The totals are taken over the user rows built above.
        return new
        {
            users = rows,
            summary = new
            {
                total = rows.Count,
                withSmime = rows.Count(u => u.smimeCount > 0),
                withPgp = rows.Count(u => u.pgpCount > 0),
                withoutKeys = rows.Count(u => u.smimeCount == 0 && u.pgpCount == 0)
            }
        };
    }
}
