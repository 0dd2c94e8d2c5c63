using System.Collections.Concurrent;
using System.ComponentModel;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.MailCrypto;
using Evribex.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Utils;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace Evribex.Server.Services.Crypto.AtRest;

/// <summary>
/// Encryption of delivered mail at rest (IMailboxAtRestEncryption). Each user decides for
/// themselves which public key is used: an S/MIME certificate, OpenPGP, or a key they upload.
/// The server only ever holds public keys. Admins approve accounts that are allowed to use
/// the feature at all, set which domains may use it at all, and put accounts/domains/tenants
/// on a hold that even users with permission cannot switch off (a legal hold or a GoBD
/// archiving obligation overrides a private encryption request). Spec: SPEC-ENCRYPTION-AT-REST.
/// </summary>
public sealed class MailboxAtRestService : IMailboxAtRestEncryption, IDisposable
{
    /// <summary>Largest certificate or key file an upload is accepted for (a full chain included).</summary>
    public const int MaxKeyBytes = 512 * 1024;

    private readonly ClusterJsonStateStore<AtRestState> _state;
    private readonly IMailStore _store;
    private readonly MailCryptoKeyStore _keys;
    private readonly MailCryptoService _crypto;
    private readonly IMailEventBus _bus;
    private readonly ILogger<MailboxAtRestService> _logger;
    private readonly AtRestDeliveryCounter _encryptedCount;

    /// <summary>Public keys parsed out of the stored blobs, so a busy delivery does not reparse a
    /// certificate for every message. Keyed by the stored blob, small.</summary>
    private readonly ConcurrentDictionary<string, AtRestPublicKey> _parsed = new(StringComparer.Ordinal);

    public MailboxAtRestService(IOptions<StorageOptions> storage, IClusterCoordinator cluster,
        IMailStore store, MailCryptoKeyStore keys, MailCryptoService crypto, IMailEventBus bus,
        ILogger<MailboxAtRestService> logger)
    {
        _store = store; _keys = keys; _crypto = crypto; _bus = bus; _logger = logger;
        _state = new ClusterJsonStateStore<AtRestState>(Path.Combine(storage.Value.DataDirectory, "mail-crypto", "at-rest.json"),
            "mail_crypto_at_rest_v1", "mail-crypto-at-rest", cluster, logger, MailCryptoKeyStore.Json);
        _encryptedCount = new AtRestDeliveryCounter(
            Path.Combine(storage.Value.DataDirectory, "mail-crypto", "at-rest-counters.json"), cluster, logger);
    }

    /// <summary>Per-account counters of encrypt-on-deliver decisions (admin overview).</summary>
    public AtRestDeliveryCounter Counter => _encryptedCount;

    public void Dispose() => _encryptedCount.Dispose();

    // ---- state access for the admin endpoints ----

    public AtRestState Current => _state.Current;

    /// <summary>Read-modify-write, cluster-safe.</summary>
    public Task<AtRestState> UpdateAsync(Func<AtRestState, AtRestState> change, CancellationToken ct) => _state.UpdateAsync(change, ct);

    public async Task RunClusterSyncAsync(CancellationToken ct)
    {
        // The cluster state is loaded before listening, so Current holds it before change events
        // are applied.
        await _state.InitializeFromClusterAsync(ct);
        await _state.ListenAsync(_bus, ct);
    }

    /// <summary>Mails delivered encrypted on demand for the account (context panel, admin overview).</summary>
    public long EncryptedOnDelivery(Guid principalId) => _encryptedCount.Get(principalId);

    // ---- policy resolution: per user / domain / mandant ----

    /// <summary>Resolves who may enable encryption at rest for this account. The most specific
    /// admin decision wins: domain, then mandant, then the global default.</summary>
    public async Task<AtRestEligibility> EvaluateAsync(Principal p, CancellationToken ct)
    {
        var s = _state.Current;

        var domain = p.DomainId is { } d ? await _store.GetDomainByIdAsync(d, ct) : null;
        var tenant = await _store.GetTenantByIdAsync(p.TenantId, ct);

        // Each level overwrites the one before it: global default, then tenant, then domain.
        // Example: AllowByDefault false, tenant true, domain false gives allowed=false with source
        // "domain".
        var allowed = s.AllowByDefault;
        var source = "global";
        if (s.Tenants.TryGetValue(p.TenantId, out var t)) { allowed = t; source = "tenant"; }
        // The stored domain record's name wins. Without one, the domain part of the account name
        // is used. When neither yields a name, the domain level is skipped.
        var domainName = domain?.Name?.ToLowerInvariant() ?? MailCryptoService.DomainOf(p.Name);
        if (domainName is not null && s.Domains.TryGetValue(domainName, out var df)) { allowed = df; source = "domain"; }

        // Account-level holds. They take the decision away from both the user and the admin.
        s.Accounts.TryGetValue(p.Id, out var acc);
        string? block = null;
        string? msg = null;
        // Only the first matching hold is reported, in this order: legal hold, domain WORM
        // retention, tenant archive duty, account archive duty. A domain or tenant lock counts
        // only with both a lock mode other than Off and more than zero days; a lock with 0 days
        // blocks nothing.
        if (acc?.LegalHold == true)
        {
            block = "LEGAL_HOLD";
            msg = "Für dieses Konto gilt ein Legal Hold (Aufbewahrung für ein Verfahren). Die Postfach-Verschlüsselung ist deshalb gesperrt, weil eingehende Nachrichten für die Prüfung lesbar bleiben müssen.";
        }
        else if (domain is { RetentionLockMode: not BlobLockMode.Off, RetentionDays: > 0 })
        {
            block = "WORM_RETENTION";
            msg = $"Die Domain {domain.Name} speichert Nachrichten revisionssicher (WORM-Aufbewahrung {domain.RetentionDays} Tage). Verschlüsselte Nachrichten wären für Prüfer und das GoBD-Archiv nicht lesbar, deshalb ist die Funktion gesperrt.";
        }
        else if (tenant is { DefaultLockMode: not BlobLockMode.Off, DefaultRetentionDays: > 0 })
        {
            block = "ARCHIVE_OBLIGATION";
            msg = "Für diesen Mandanten gilt eine Archivierungspflicht (GoBD, revisionssichere Aufbewahrung). Die Postfach-Verschlüsselung ist deshalb gesperrt.";
        }
        else if (acc?.ArchiveObligation == true)
        {
            block = "ARCHIVE_OBLIGATION";
            msg = "Für dieses Konto gilt eine Archivierungspflicht (GoBD). Die Postfach-Verschlüsselung ist deshalb gesperrt.";
        }

        // The fifth argument is true only when a block was found and the account carries
        // AllowDespiteArchiving. Without a block it stays false even if that flag is set.
        return new AtRestEligibility(allowed, source, block, msg, block is not null && (acc?.AllowDespiteArchiving ?? false));
    }

    /// <summary>True when an incoming message for this recipient will be stored encrypted. Used
    /// by mail rules, so a sender is not shown a "contains reserved words" notice for a message
    /// whose content the rule will not be able to see (SPEC-MAIL-RULES, reserved-word inspection).</summary>
    public async Task<bool> IsActiveForAsync(Principal recipient, CancellationToken ct = default)
    {
        if (!_state.Current.Users.TryGetValue(recipient.Id, out var u) || !u.Enabled || string.IsNullOrEmpty(u.KeyData))
            return false;
        // True here does not promise encrypted storage. Key parsing or Encrypt can still fail at
        // delivery and the message is then stored unencrypted.
        var eligibility = await EvaluateAsync(recipient, ct);
        return eligibility.CanEnable;
    }

    // ---- the DELIVERY seam (IMailboxAtRestEncryption) ----

    /// <summary>Encrypts a rule-neutral message copy with the recipient's public key. Returns
    /// null when encryption at rest does not apply (no key, key rejected, account not allowed).</summary>
    public async Task<AtRestStoredMessage?> EncryptForStorageAsync(Principal recipient, MimeMessage mime, CancellationToken ct = default)
    {
        if (!_state.Current.Users.TryGetValue(recipient.Id, out var u) || !u.Enabled || string.IsNullOrEmpty(u.KeyData))
            return null;

        var eligibility = await EvaluateAsync(recipient, ct);
        if (!eligibility.CanEnable)
        {
            // A policy refusal is recorded as POLICY_FORBIDDEN. A hold is recorded with its code
            // prefixed, e.g. LEGAL_HOLD becomes BLOCKED_LEGAL_HOLD.
            await NoteErrorAsync(recipient.Id, eligibility.PolicyAllowed ? "BLOCKED_" + eligibility.BlockCode : "POLICY_FORBIDDEN", ct);
            return null;
        }
        // A message that already arrives encrypted is stored as is, without counting it and
        // without recording an error.
        if (MailboxAtRestEncryptor.IsAlreadyEncrypted(mime)) return null; // already an inner layer

        MimeMessage? encrypted;
        try
        {
            var key = ParseStoredKey(u);
            encrypted = MailboxAtRestEncryptor.Encrypt(mime, key, u.HideSubject);
        }
        catch (MailCryptoException ex)
        {
            _logger.LogWarning("Encryption at rest for {PrincipalId} failed ({Code}); message stored unencrypted.",
                recipient.Id, ex.Code);
            await NoteErrorAsync(recipient.Id, ex.Code, ct);
            return null;
        }
        // A null from Encrypt means the message is stored unencrypted, but unlike the catch above
        // it records no error code.
        if (encrypted is null) return null;

        _encryptedCount.Increment(recipient.Id);
        // The status is written only when an old error is set, so a healthy account causes no
        // state write per delivery.
        if (u.LastError is not null) await NoteErrorAsync(recipient.Id, null, ct); // success clears a stale error
        return new AtRestStoredMessage(encrypted, MailboxAtRestEncryptor.ToBytes(encrypted));
    }

    /// <summary>Records the outcome of the last attempt so the account page can show it.</summary>
    private async Task NoteErrorAsync(Guid principalId, string? code, CancellationToken ct)
    {
        // Returning early when the code is unchanged keeps a repeated failure from writing cluster
        // state on every message. An account without settings records nothing.
        if (!_state.Current.Users.TryGetValue(principalId, out var cur) || cur.LastError == code) return;
        try
        {
            await _state.UpdateAsync(s =>
            {
                // The entry is looked up again inside the update because it may have been removed
                // since the check above.
                if (s.Users.TryGetValue(principalId, out var x))
                {
                    x.LastError = code;
                    x.LastErrorUtc = code is null ? null : DateTimeOffset.UtcNow;
                }
                return s;
            }, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission failures are swallowed, so a failed status write never turns
            // a delivery into an error. Any other exception still propagates.
            _logger.LogDebug("Encryption at rest status of {PrincipalId} not saved: {Reason}", principalId, ex.GetType().Name);
        }
    }

    /// <summary>The recipient's public key, from whichever store the user picked. None of these
    /// can carry a private key: a blob that contains one is refused at upload.</summary>
    internal AtRestPublicKey ParseStoredKey(AtRestUserSettings u)
    {
        // The method is part of the key, so the same bytes stored once as "pgp" and once as a
        // certificate are parsed separately.
        var cacheKey = u.Method + ":" + u.KeyData;
        if (_parsed.TryGetValue(cacheKey, out var cached)) return cached;

        var bytes = Convert.FromBase64String(u.KeyData ?? string.Empty);
        // Any method other than "pgp" is parsed as an X.509 certificate.
        var key = u.Method == "pgp"
            ? AtRestPublicKey.FromPgp(PgpEngine.ParsePublicRing(bytes))
            : AtRestPublicKey.FromCertificate(SmimeEngine.ParseCertificate(bytes));
        // Above 5000 entries the whole cache is dropped rather than trimmed, and later deliveries
        // parse their keys again. Two threads may parse the same key at once; the last write
        // stays.
        if (_parsed.Count > 5000) _parsed.Clear();
        _parsed[cacheKey] = key;
        return key;
    }

    // ---- user side (self-service) ----

    /// <summary>The page's state. Eligibility is recomputed, so the page shows a current reason.</summary>
    public async Task<object> StatusAsync(Principal p, AtRestJobStatus? job, CancellationToken ct)
    {
        var eligibility = await EvaluateAsync(p, ct);
        _state.Current.Users.TryGetValue(p.Id, out var u);

        // The keys from Settings → Encryption, so the page can offer "use this key".
        var keys = await _keys.GetAsync(p.Id, ct);
        var policy = _crypto.PolicyFor(p);
        var myAddrs = await _crypto.OwnAddressesAsync(p, ct);
        var choices = new List<object>();
        // Only methods the policy allows are offered. Defaults come first, then the latest expiry
        // (S/MIME) or newest creation (OpenPGP). Expired keys are still listed, flagged.
        if (policy.AllowSmime)
            foreach (var s in keys.Smime.OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.NotAfter))
                choices.Add(new { method = "smime", id = s.Id, key = "smime", label = s.CommonName ?? s.Subject, sha256 = s.Sha256, expiresUtc = (DateTimeOffset?)s.NotAfter, expired = s.NotAfter < DateTimeOffset.UtcNow, hasPrivateKey = !string.IsNullOrEmpty(s.PrivateBlob) });
        if (policy.AllowPgp)
            foreach (var k in keys.Pgp.OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.CreatedUtc))
                choices.Add(new { method = "pgp", id = k.Id, key = "pgp", label = k.UserIds.FirstOrDefault() ?? k.KeyIdHex, sha256 = k.Fingerprint, expiresUtc = k.ExpiresUtc, expired = k.ExpiresUtc is { } e && e < DateTimeOffset.UtcNow, hasPrivateKey = !string.IsNullOrEmpty(k.PrivateBlob) });

        // The private key is on the server when a stored profile's fingerprint matches the key in
        // use. Then a message can be read in a browser too, not only in a mail program.
        var fp = u?.Fingerprint;
        var serverCanDecrypt = fp is not null && PrivateKeyOnServer(keys, fp);

        // "enabled" is the effective state and "chosenEnabled" the user's own switch. They differ
        // when a hold or policy change came after the user switched it on.
        return new
        {
            enabled = u?.Enabled == true && eligibility.CanEnable,
            chosenEnabled = u?.Enabled == true,
            hasKey = !string.IsNullOrEmpty(u?.KeyData),
            method = u?.Method,
            keySource = u?.KeySource,
            fingerprint = u?.Fingerprint,
            label = u?.Label,
            keyNotAfter = u?.KeyNotAfter,
            keyExpired = u?.KeyNotAfter is { } kne && kne < DateTimeOffset.UtcNow,
            keyTestedUtc = u?.KeyTestedUtc,
            hideSubject = u?.HideSubject == true,
            enabledUtc = u?.EnabledUtc,
            lastError = u?.LastError,
            lastErrorUtc = u?.LastErrorUtc,
            keyHasPrivateKey = serverCanDecrypt,
            encryptedOnDelivery = EncryptedOnDelivery(p.Id),
            ownAddresses = myAddrs.OrderBy(a => a, StringComparer.Ordinal),
            policy = new
            {
                policyAllowed = eligibility.PolicyAllowed,
                policySource = eligibility.PolicySource,
                blockCode = eligibility.BlockCode,
                blockMessage = eligibility.BlockMessage,
                overridden = eligibility.Overridden,
                canEnable = eligibility.CanEnable,
                allowSmime = policy.AllowSmime,
                allowPgp = policy.AllowPgp,
            },
            keys = choices,
            job,
        };
    }

    /// <summary>
    /// The fingerprint in use is compared, ignoring case, against both S/MIME SHA-256 values and
    /// OpenPGP fingerprints. A match counts only if that entry also holds a private blob.
    /// </summary>
    private static bool PrivateKeyOnServer(MailCryptoUserState keys, string fingerprint) =>
        keys.Smime.Any(s => s.Sha256.Equals(fingerprint, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(s.PrivateBlob))
        || keys.Pgp.Any(k => k.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(k.PrivateBlob));

    /// <summary>Chooses the key. A stored identity, or an uploaded file: a public certificate or a
    /// public OpenPGP key, nothing else.</summary>
    public async Task<(bool ok, string? error, string? message)> SetKeyAsync(Principal p, AtRestKeyDto dto, CancellationToken ct)
    {
        var policy = _crypto.PolicyFor(p);
        var keys = await _keys.GetAsync(p.Id, ct);
        var myAddrs = await _crypto.OwnAddressesAsync(p, ct);

        AtRestPublicKey key;
        string? label = null;
        DateTimeOffset? notAfter = null;
        string keySource;
        byte[] publicOnly;

        try
        {
            // The source is trimmed and lowercased; a missing source falls to INVALID_SOURCE.
            switch ((dto.Source ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "smime":
                    // Only a certificate the user has stored themselves.
                    if (keys.Smime.FirstOrDefault(x => x.Id == dto.Id) is not { ChainDer.Count: > 0 } si)
                        return (false, "KEY_NOT_FOUND", "Dieses Zertifikat gibt es in deinen Verschlüsselungseinstellungen nicht.");
                    // The ChainDer.Count > 0 pattern above ensures index 0 exists; that first
                    // entry is used as the leaf.
                    var leaf = SmimeEngine.ParseCertificate(Convert.FromBase64String(si.ChainDer[0]));
                    key = AtRestPublicKey.FromCertificate(leaf);
                    label = si.CommonName ?? si.Subject;
                    notAfter = si.NotAfter;
                    keySource = "smime:" + si.Id;
                    break;
                case "pgp":
                    if (keys.Pgp.FirstOrDefault(x => x.Id == dto.Id) is not { } pk)
                        return (false, "KEY_NOT_FOUND", "Diesen OpenPGP-Schlüssel gibt es in deinen Verschlüsselungseinstellungen nicht.");
                    key = AtRestPublicKey.FromPgp(PgpEngine.ParsePublicRing(Convert.FromBase64String(pk.PublicKey)));
                    label = pk.UserIds.FirstOrDefault() ?? pk.KeyIdHex;
                    notAfter = pk.ExpiresUtc;
                    keySource = "pgp:" + pk.Id;
                    break;
                case "upload":
                    var parsed = ParseUpload(dto.Data);
                    if (parsed.Error is not null) return (false, parsed.Error, parsed.Message);
                    key = parsed.Key!;
                    label = parsed.Label;
                    notAfter = parsed.NotAfter;
                    keySource = "upload";
                    break;
                default:
                    return (false, "INVALID_SOURCE", "Unbekannte Schlüsselquelle.");
            }
        }
        catch (Exception ex) when (ex is MailCryptoException or FormatException)
        {
            // Unreadable base64 surfaces as FormatException and is reported as KEY_UNREADABLE.
            // Crypto failures keep their own code.
            return (false, ex is MailCryptoException m ? m.Code : "KEY_UNREADABLE", "Der Schlüssel konnte nicht gelesen werden.");
        }

        // The method checks run after parsing because an upload's method is known only once its
        // content has been examined.
        if (key.Method == "smime" && !policy.AllowSmime) return (false, "SMIME_DISABLED", "S/MIME ist von deinem Administrator deaktiviert.");
        if (key.Method == "pgp" && !policy.AllowPgp) return (false, "PGP_DISABLED", "OpenPGP ist von deinem Administrator deaktiviert.");

        if (key.Method == "smime")
        {
            // Only these three answers refuse the certificate here.
            var usable = SmimeEngine.EncryptionProblem(key.Certificate!, null);
            if (usable is "keyUsage" or "extendedKeyUsage") return (false, "KEY_CANNOT_ENCRYPT", "Dieses Zertifikat ist nicht für die Verschlüsselung von E-Mails zugelassen.");
            if (usable == "expired") return (false, "KEY_EXPIRED", "Dieses Zertifikat ist abgelaufen oder noch nicht gültig.");

            // For a certificate the address should match the account's own, as for
            // S/MIME outbound encryption, so a stolen key cannot impersonate someone else.
            var emails = SmimeEngine.GetEmails(key.Certificate!);
            // A certificate without any e-mail address passes this check. One with addresses needs
            // at least one of the account's own.
            if (emails.Count > 0 && !emails.Any(myAddrs.Contains))
                return (false, "CERT_ADDRESS_MISMATCH", "Das Zertifikat gehört zu keiner deiner Adressen.");
        }
        else if (PgpEngine.GetEncryptionKey(key.PgpKey!) is null)
        {
            return (false, "KEY_CANNOT_ENCRYPT", "Dieser OpenPGP-Schlüssel kann nicht verschlüsseln (abgelaufen, widerrufen oder ohne Verschlüsselungs-Unterschlüssel).");
        }

        // Only the re-encoded public part is stored: the binary OpenPGP ring, or the leaf
        // certificate's DER. An uploaded chain or armored text is not kept.
        publicOnly = key.Method == "pgp" ? PgpEngine.Binary(key.PgpKey!) : key.Certificate!.GetEncoded();
        await _state.UpdateAsync(s =>
        {
            // Existing settings are reused, so Enabled and HideSubject survive a key change. An
            // account that is switched on encrypts with the new key from the next delivery.
            var cur = s.Users.TryGetValue(p.Id, out var c) ? c : new AtRestUserSettings();
            cur.Method = key.Method;
            cur.KeySource = keySource;
            cur.KeyData = Convert.ToBase64String(publicOnly);
            cur.Fingerprint = key.Fingerprint;
            cur.Label = label;
            cur.KeyNotAfter = notAfter;
            // A previous test result belonged to the old key and no longer says anything.
            cur.KeyTestedUtc = null;
            // A new key clears the previous outcome; it belongs to the old key.
            cur.LastError = null;
            cur.LastErrorUtc = null;
            s.Users[p.Id] = cur;
            return s;
        }, ct);
        return (true, null, null);
    }

    /// <summary>An uploaded certificate or an uploaded public key. The two are told apart by
    /// content: an OpenPGP block and a binary packet stream are PGP, anything else with a
    /// -----BEGIN block is a certificate, and a PRIVATE KEY block is refused outright.</summary>
    private static (AtRestPublicKey? Key, string? Label, DateTimeOffset? NotAfter, string? Error, string? Message) ParseUpload(string? data)
    {
        if (string.IsNullOrWhiteSpace(data))
            return (null, null, null, "NO_KEY", "Bitte ein Zertifikat (.cer, .pem) oder einen öffentlichen OpenPGP-Schlüssel (.asc) angeben.");

        var text = data.Trim();
        byte[] raw;
        // Armored text is kept as its ASCII bytes; only non-armored input is base64-decoded.
        if (text.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            raw = System.Text.Encoding.ASCII.GetBytes(text);
        }
        else
        {
            // A data URL is cut after its first comma, e.g. "data:...;base64,<payload>" leaves
            // only <payload> to decode.
            if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && text.IndexOf(',') is var comma && comma > 0)
                text = text[(comma + 1)..];
            try { raw = Convert.FromBase64String(text); }
            catch (FormatException) { return (null, null, null, "KEY_UNREADABLE", "Die Datei ist kein Zertifikat und kein OpenPGP-Schlüssel."); }
        }
        // The limit applies to the bytes after decoding: 524288 bytes.
        if (raw.Length > MaxKeyBytes) return (null, null, null, "KEY_TOO_LARGE", "Die Schlüsseldatei ist zu groß.");

        // Binary input is read as ASCII only to search for markers. Any occurrence of "PRIVATE
        // KEY", armored or inside binary data, refuses the upload.
        var text2 = System.Text.Encoding.ASCII.GetString(raw);
        if (text2.Contains("PRIVATE KEY", StringComparison.Ordinal) || text2.Contains("BEGIN PGP PRIVATE KEY BLOCK", StringComparison.Ordinal))
        {
            return (null, null, null, "PRIVATE_KEY_REJECTED",
                "Hier bitte nur den öffentlichen Schlüssel hochladen, niemals den privaten. Der Server braucht für die Verschlüsselung nur den öffentlichen Teil.");
        }

        // A first byte with the high bit set is taken as an OpenPGP packet tag. A DER certificate
        // starts with 0x30 (SEQUENCE) and is not taken for PGP.
        var looksPgp = text2.Contains("BEGIN PGP PUBLIC KEY BLOCK", StringComparison.Ordinal)
            || (raw.Length > 0 && (raw[0] & 0x80) != 0 && raw[0] != 0x30);
        if (looksPgp)
        {
            try
            {
                var (publics, secrets) = PgpEngine.ParseKeys(raw);
                // A block that looks public is still refused when it carries any secret key
                // packet.
                if (secrets.Count > 0)
                    return (null, null, null, "PRIVATE_KEY_REJECTED", "Hier bitte nur den öffentlichen Schlüssel hochladen, niemals den privaten.");
                // Only the first public key is used. With none, parsing falls through to the
                // certificate test.
                if (publics.FirstOrDefault() is { } pub)
                {
                    var info = PgpEngine.Describe(pub);
                    return (AtRestPublicKey.FromPgp(pub), info.UserIds.FirstOrDefault() ?? info.Fingerprint, info.ExpiresUtc, null, null);
                }
            }
            catch (Exception ex) when (ex is MailCryptoException or IOException or Org.BouncyCastle.Bcpg.OpenPgp.PgpException)
            {
                // Fall through to the certificate test below; a .asc could be neither.
            }
        }

        try
        {
            // The first certificate in the file is treated as the leaf.
            var chain = SmimeEngine.ParseCertificates(raw);
            if (chain.Count > 0)
            {
                var leaf = chain[0];
                // The certificate's NotAfter is given a zero offset, that is, read as UTC.
                return (AtRestPublicKey.FromCertificate(leaf), SmimeEngine.GetCommonName(leaf) ?? leaf.SubjectDN.ToString(),
                    new DateTimeOffset(leaf.NotAfter, TimeSpan.Zero), null, null);
            }
        }
        catch (MailCryptoException) { /* not a certificate either */ }

        return (null, null, null, "KEY_UNREADABLE", "Die Datei ist kein Zertifikat und kein OpenPGP-Schlüssel.");
    }

    /// <summary>The user's choice. What the administrator has not allowed is refused.</summary>
    public async Task<(bool ok, string? error, string? message)> UpdateSettingsAsync(Principal p, AtRestSettingsDto dto, CancellationToken ct)
    {
        _state.Current.Users.TryGetValue(p.Id, out var current);

        // The checks apply only when switching on: a key must exist first, then the policy, then
        // any hold. Switching off is never blocked by policy or a hold.
        if (dto.Enabled == true)
        {
            if (string.IsNullOrEmpty(current?.KeyData))
                return (false, "NO_KEY", "Bitte zuerst einen öffentlichen Schlüssel auswählen oder hochladen.");
            var eligibility = await EvaluateAsync(p, ct);
            if (!eligibility.PolicyAllowed)
                return (false, "POLICY_FORBIDDEN", "Dein Administrator hat die Postfach-Verschlüsselung für dieses Konto nicht freigegeben.");
            if (!eligibility.CanEnable)
                return (false, eligibility.BlockCode, eligibility.BlockMessage);
        }

        // Switching off does not decrypt what has already been encrypted, because the server
        // must not hold the private key. Say so instead of doing it quietly.
        if (dto.Enabled == false && current?.Enabled == true && !dto.AcknowledgeNoDecrypt)
            return (false, "ACK_REQUIRED", "Ausschalten entschlüsselt keine bereits verschlüsselten Nachrichten, denn der Server hat deinen privaten Schlüssel nicht. Bitte bestätigen.");

        await _state.UpdateAsync(s =>
        {
            var u = s.Users.TryGetValue(p.Id, out var c) ? c : new AtRestUserSettings();
            // A null field leaves that setting unchanged. The timestamps move only when Enabled
            // actually changes; EnabledUtc stays set after disabling, and vice versa.
            if (dto.HideSubject is { } hs) u.HideSubject = hs;
            if (dto.Enabled is { } on && on != u.Enabled)
            {
                u.Enabled = on;
                if (on) u.EnabledUtc = DateTimeOffset.UtcNow; else u.DisabledUtc = DateTimeOffset.UtcNow;
            }
            s.Users[p.Id] = u;
            return s;
        }, ct);
        // The event is published on every accepted call. When Enabled was not sent, the text reads
        // "settings changed".
        _bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "AtRestSettingsChanged",
            $"Encryption at rest for {p.Name}: {(dto.Enabled is { } b ? (b ? "enabled" : "disabled") : "settings changed")}", p.TenantId));
        return (true, null, null);
    }

    /// <summary>Sends a test mail to the account's own address and proves the round trip: the
    /// account's public key encrypts it, the client's stored private key decrypts it. When the
    /// private key is on the server as well, it is checked here and now.</summary>
    public async Task<(object? result, MimeMessage? encrypted, string? error, string? message)> TestAsync(Principal p, CancellationToken ct)
    {
        // The test needs only a stored key. It works before the user switches the feature on, and
        // regardless of policy or holds.
        _state.Current.Users.TryGetValue(p.Id, out var u);
        if (u is null || string.IsNullOrEmpty(u.KeyData))
            return (null, null, "NO_KEY", "Bitte zuerst einen öffentlichen Schlüssel auswählen oder hochladen.");

        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress("evribex", "postmaster@" + (MailCryptoService.DomainOf(p.Name) ?? "localhost")));
        mime.To.Add(MailboxAddress.Parse(p.Name));
        mime.Subject = "Test: Postfach-Verschlüsselung";
        mime.Date = DateTimeOffset.UtcNow;
        mime.MessageId = MimeUtils.GenerateMessageId(MailCryptoService.DomainOf(p.Name) ?? "localhost");
        // The 12 hex characters from a new GUID make the marker unique to this test. Finding it
        // after decryption proves the plaintext came from this message.
        var marker = "evribex-at-rest-test-" + Guid.NewGuid().ToString("N")[..12];
        mime.Body = new TextPart("plain")
        {
            Text = "Diese Testnachricht wurde mit deinem öffentlichen Schlüssel verschlüsselt. Wenn du sie lesen kannst, funktioniert die Entschlüsselung in deinem Mailprogramm.\r\n\r\n" +
                   "This test message was encrypted with your public key. If you can read it, your mail client decrypts correctly.\r\n\r\n" + marker
        };

        MimeMessage encrypted;
        try
        {
            var key = ParseStoredKey(u);
            // Here a null result counts as failure, unlike delivery, where null means storing the
            // message unencrypted.
            encrypted = MailboxAtRestEncryptor.Encrypt(mime, key, u.HideSubject)
                ?? throw new MailCryptoException("NOT_ENCRYPTED", "Encryption produced no result.");
        }
        catch (Exception ex) when (ex is MailCryptoException or FormatException)
        {
            return (null, null, ex is MailCryptoException m ? m.Code : "KEY_UNREADABLE", "Mit diesem Schlüssel kann nicht verschlüsselt werden.");
        }

        // Server-side round trip, only when the private key is here.
        bool? roundTrip = null;
        var keys = await _keys.GetAsync(p.Id, ct);
        if (PrivateKeyOnServer(keys, u.Fingerprint ?? string.Empty))
        {
            // The check runs on a copy reparsed from the serialized bytes, the same form that
            // would be stored. The marker is searched in that copy after unwrapping.
            var copy = MimeMessage.Load(new MemoryStream(MailboxAtRestEncryptor.ToBytes(encrypted)), CancellationToken.None);
            // The meta points at no mailbox and no blob; it only carries the account for the
            // unwrap.
            var meta = new MailMessageMeta { PrincipalId = p.Id, MailboxId = Guid.Empty, BlobSha256Hex = string.Empty };
            var read = await _crypto.UnwrapForReadingAsync(p, meta, copy, false, ct);
            roundTrip = read?.Decrypted == true && (copy.TextBody ?? string.Empty).Contains(marker, StringComparison.Ordinal);
        }

        // The test time is recorded once encryption succeeds, even if the server-side decryption
        // failed.
        await _state.UpdateAsync(s =>
        {
            if (s.Users.TryGetValue(p.Id, out var x)) x.KeyTestedUtc = DateTimeOffset.UtcNow;
            return s;
        }, ct);

        var contentType = encrypted.Body?.ContentType.MimeType ?? "-";
        // ok is false only when the server-side decryption was attempted and failed. Without a
        // private key here it stays true.
        return (new
        {
            ok = roundTrip != false,
            method = u.Method,
            contentType,
            sizeBytes = MailboxAtRestEncryptor.ToBytes(encrypted).Length,
            selfDecryptChecked = roundTrip is not null ? roundTrip : (bool?)null,
            message = roundTrip is null
                ? "Verschlüsselung erfolgreich. Der private Schlüssel liegt nicht auf dem Server, deshalb kann nur dein Mailprogramm die Entschlüsselung prüfen (Testnachricht zustellen)."
                : (roundTrip == true ? "Verschlüsselung und Entschlüsselung erfolgreich." : "Verschlüsselung erfolgreich, die Entschlüsselung mit dem hinterlegten privaten Schlüssel ist fehlgeschlagen."),
        }, encrypted, null, null);
    }

    // ---- admin side ----

    /// <summary>The policy, for the own-tenant admin view: defaults and this tenant's overrides (plus the global view).</summary>
    public object PolicyJson(HashSet<string>? ownDomains, HashSet<Guid>? ownTenants)
    {
        var s = _state.Current;
        return new
        {
            allowByDefault = s.AllowByDefault,
            domains = s.Domains.Where(d => ownDomains is null || ownDomains.Contains(d.Key)).OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => new { domain = d.Key, allowed = d.Value }),
            tenants = s.Tenants.Where(t => ownTenants is null || ownTenants.Contains(t.Key)).Select(t => new { tenantId = t.Key, allowed = t.Value }),
        };
    }

    /// <summary>Per account: who has it on, who may, trust status, and the account-level holds.</summary>
    public async Task<object> AccountsAsync(Principal admin, Func<Guid, AtRestJobStatus?> jobOf, CancellationToken ct)
    {
        // A super admin sees all tenants; any other admin only their own.
        var all = await _store.ListPrincipalsAsync(
            admin.Role != AdminRole.ServerAdmin ? admin.TenantId : null, null, false, ct);
        var s = _state.Current;
        var rows = new List<object>();
        // Only user accounts that are not deleted are listed, sorted by name ignoring case.
        foreach (var p in all.Where(x => x.Type == PrincipalType.User && x.DeletedAtUtc is null).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            s.Users.TryGetValue(p.Id, out var u);
            s.Accounts.TryGetValue(p.Id, out var acc);
            var eligibility = await EvaluateAsync(p, ct);
            rows.Add(new
            {
                principalId = p.Id,
                name = p.Name,
                displayName = p.DisplayName,
                tenantId = p.TenantId,
                // The choice: the user wants it, and the account may have it.
                enabled = u?.Enabled == true,
                canEnable = u?.Enabled == true && !string.IsNullOrEmpty(u?.KeyData) && eligibility.CanEnable,
                method = u?.Method,
                fingerprint = u?.Fingerprint,
                keyNotAfter = u?.KeyNotAfter,
                hideSubject = u?.HideSubject == true,
                enabledUtc = u?.EnabledUtc,
                lastError = u?.LastError,
                policyAllowed = eligibility.PolicyAllowed,
                policySource = eligibility.PolicySource,
                blockCode = eligibility.BlockCode,
                overridden = eligibility.Overridden,
                archiveObligation = acc?.ArchiveObligation == true,
                legalHold = acc?.LegalHold == true,
                allowDespiteArchiving = acc?.AllowDespiteArchiving == true,
                note = acc?.Note,
                encryptedOnDelivery = EncryptedOnDelivery(p.Id),
                job = jobOf(p.Id),
            });
        }
        return rows;
    }

    /// <summary>Sets the account-level holds. A legal hold or an archiving obligation overrides
    /// both the user's wish and an administrator's allowance (SPEC-ENCRYPTION-AT-REST §6.1/§6.2).</summary>
    public async Task UpdateAccountAsync(Principal admin, Guid principalId, AtRestAccountDto dto, CancellationToken ct)
    {
        await _state.UpdateAsync(s =>
        {
            var a = s.Accounts.TryGetValue(principalId, out var c) ? c : new AtRestAccountOverride();
            // A null field leaves the stored value unchanged. The note is trimmed and cut to 500
            // characters, and a blank note clears it.
            if (dto.ArchiveObligation is { } ob) a.ArchiveObligation = ob;
            if (dto.LegalHold is { } lh) a.LegalHold = lh;
            if (dto.AllowDespiteArchiving is { } ad) a.AllowDespiteArchiving = ad;
            if (dto.Note is not null) a.Note = dto.Note.Trim() is { Length: > 0 } note ? note[..Math.Min(note.Length, 500)] : null;
            a.ChangedBy = admin.Name;
            a.ChangedUtc = DateTimeOffset.UtcNow;
            // An entry with no flag and no note is removed, together with who changed it and when.
            if (!a.ArchiveObligation && !a.LegalHold && !a.AllowDespiteArchiving && a.Note is null)
                s.Accounts.Remove(principalId); // nothing left to record
            else s.Accounts[principalId] = a;

            // The admin switch-off needs no user acknowledgement and keeps the key and settings.
            // Without a hold, the user can switch it on again.
            if (dto.ForceDisable is true && s.Users.TryGetValue(principalId, out var u) && u.Enabled)
            {
                u.Enabled = false;
                u.DisabledUtc = DateTimeOffset.UtcNow;
            }
            return s;
        }, ct);
        _bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "AtRestAccountPolicyChanged", $"Encryption at rest rules for account {principalId:N} changed by {admin.Name}", admin.TenantId));
    }
}
