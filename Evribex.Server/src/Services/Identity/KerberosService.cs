/*
 * Decides per service whether Kerberos login is available and creates a per-connection server
 * context for it. On Windows this can use the machine account through SSPI; otherwise a keytab is
 * validated with Kerberos.NET. The keytab path accepts raw krb5 or SPNEGO tokens and checks the
 * requested SPN against the configured ones. It then validates through a cached per-SPN validator
 * from LoadedKeytab, consults the service-wide replay cache, and builds an AP-REP when mutual
 * authentication is asked for. Accept yields a name@realm client name, which is the form
 * ResolvePrincipalAsync maps to a stored, active principal. CheckAsync runs the same key selection
 * and validation offline as a diagnostic.
 */
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Kerberos.NET.Entities;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Security;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// Create and validate Kerberos (Negotiate) for IMAP/POP/SMTP/Sieve and the web UI.
/// Everything comes from configuration (settings): realm, service principals, keytab.
/// Two modes: with a keytab (Validator, works everywhere) or with the
/// machine account of a domain member (Windows only).
/// </summary>
public sealed partial class KerberosService : IKerberosAcceptor
{
    private readonly IdentitySourceService _identity;
    private readonly IMailStore _store;
    private readonly ILogger<KerberosService> _log;
    /// <summary>
    /// Serializes keytab loading so that concurrent first callers parse the keytab only once.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The cached keytab, tied to the settings' KeytabProtected value. It is read without the lock
    /// on the fast path and replaced when that value changes.
    /// </summary>
    private LoadedKeytab? _keytab;
    /// <summary>
    /// Maps replay keys to an expiry ten minutes after first sight. The cache is shared by all
    /// keytab contexts.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _replayCache = new(StringComparer.Ordinal);

    public static readonly string[] Services = ["HTTP", "imap", "smtp", "pop", "sieve"];

    public KerberosService(IdentitySourceService identity, IMailStore store, ILogger<KerberosService> logger)
    {
        _identity = identity;
        _store = store;
        _log = logger;
    }

    /// <summary>
    /// The settings are read from the identity source on every access and never captured, so each
    /// check sees the current values.
    /// </summary>
    private KerberosSettings Settings => _identity.Kerberos;

    private ILogger Log => _log;

    /// <summary>
    /// Requires Enabled, a non-blank realm and at least one SPN whose prefix is this service. Any
    /// mode other than "machine" counts as keytab mode and needs a stored keytab value.
    /// </summary>
    public bool IsEnabledFor(string service)
    {
        var s = Settings;
        if (!s.Enabled || string.IsNullOrWhiteSpace(s.Realm)) return false;
        if (!SpnsFor(s, service).Any()) return false;
        if (s.Mode == "machine") return OperatingSystem.IsWindows();
        return s.KeytabProtected is not null;
    }

    /// <summary>
    /// Compares the text before the first slash, ignoring case. For example,
    /// "IMAP/mail.corp.example" matches service "imap". Entries without a slash never match.
    /// </summary>
    public static IEnumerable<string> SpnsFor(KerberosSettings s, string service)
        => s.ServicePrincipals.Where(p => p.Contains('/') &&
            string.Equals(p[..p.IndexOf('/')], service, StringComparison.OrdinalIgnoreCase));

    public IKerberosServerContext? CreateContext(string service)
    {
        if (!IsEnabledFor(service)) return null;
        var s = Settings;
        if (s.Mode == "machine")
            return OperatingSystem.IsWindows() ? new MachineContext(string.Equals(service, "HTTP", StringComparison.OrdinalIgnoreCase) ? "Negotiate" : "Kerberos", this) : null;

        // This can still be null after IsEnabledFor returned true, when the keytab is missing or
        // fails to parse. In that case no context is created.
        var table = LoadKeytab();
        return table is null ? null : new KeytabContext(this, table, service, s);
    }

    /// <summary>Report the Kerberos ticket (authenticator timestamp, microseconds) replay cache: true means there is a replay.</summary>
    internal bool IsReplay(DecryptedKrbApReq dec)
    {
        var now = DateTimeOffset.UtcNow;
        // The key is realm|client|service|authenticator seconds|microseconds, for example
        // CORP.EXAMPLE|alice|imap/mail.corp.example|<ctime>|<cusec>. The same authenticator
        // presented twice produces an identical key.
        var key = string.Join("|", dec.Ticket.CRealm, string.Join("/", dec.Ticket.CName.Name),
            string.Join("/", dec.SName.Name), dec.Authenticator.CTime.ToUnixTimeSeconds(), dec.Authenticator.CuSec);
        // Expired entries are swept only once the cache holds more than 100,000 keys. The sweep
        // runs on the calling thread.
        if (_replayCache.Count > 100_000)
            foreach (var e in _replayCache) if (e.Value <= now) _replayCache.TryRemove(e.Key, out _);
        // TryAdd fails when the key is already present, which is reported as a replay. On first
        // sight the key is stored with an expiry ten minutes from now.
        return !_replayCache.TryAdd(key, now.AddMinutes(10));
    }

    /// <summary>
    /// Uses double-checked loading. Comparing the Protected string means a newly uploaded keytab
    /// replaces the cached table together with all of its validators.
    /// </summary>
    private LoadedKeytab? LoadKeytab()
    {
        var s = Settings;
        if (s.KeytabProtected is null) return null;
        var loaded = _keytab;
        if (loaded is not null && loaded.Protected == s.KeytabProtected) return loaded;
        lock (_gate)
        {
            loaded = _keytab;
            if (loaded is not null && loaded.Protected == s.KeytabProtected) return loaded;
            try
            {
                // Waits synchronously for the async fetch while holding _gate, so other callers
                // block until this single load finishes.
                var bytes = _identity.GetKeytabAsync().GetAwaiter().GetResult();
                // A missing keytab is not cached, so the next call tries again.
                if (bytes is null) return null;
                _keytab = new LoadedKeytab(s.KeytabProtected, new KeyTable(bytes), s.Realm);
                return _keytab;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.LogWarning("Kerberos keytab could not be loaded: {Error}", ex.Message);
                return null;
            }
        }
    }

    // --- Identity mapping -------------------------------------------------------------

    /// <summary>Client principal (user@FIRMA.LOCAL or FIRMA\user) -> EvriBex principal.</summary>
    public async Task<Principal?> ResolvePrincipalAsync(string clientPrincipal, CancellationToken ct = default)
    {
        var s = Settings;
        var raw = clientPrincipal.Trim();
        if (raw.Length == 0) return null;

        string login;
        string name;
        bool primaryRealm;
        // LastIndexOf splits at the final '@', and at > 0 rejects an empty name part. When a
        // string contains both '@' and a backslash, the UPN branch wins.
        int at = raw.LastIndexOf('@');
        int backslash = raw.IndexOf('\\');
        if (at > 0)
        {
            // UPN form: user@realm
            name = raw[..at];
            var realm = raw[(at + 1)..];
            if (!RealmAllowed(s, realm)) return null;
            primaryRealm = string.Equals(realm, s.Realm, StringComparison.OrdinalIgnoreCase);
            login = (name + "@" + realm).ToLowerInvariant();
        }
        else if (backslash > 0)
        {
            // NetBIOS form: DOMAIN\user, DOMAIN as primary realm or as alias
            var nb = raw[..backslash];
            name = raw[(backslash + 1)..];
            if (!NetbiosDomainAllowed(s, nb, out primaryRealm, out var realm) || realm is null) return null;
            login = (name + "@" + realm).ToLowerInvariant();
        }
        else return null;

        // Rejects empty names and names that still hold '/', '@' or '\', which includes
        // multi-component names such as service principals.
        if (name.Length == 0 || name.Contains('/') || name.Contains('@') || name.Contains('\\')) return null;

        // Candidates: the login name with realm, the address, and for the primary realm
        // also the bare login name. The first active, non-service principal wins.
        var candidates = new List<Guid>();
        // Lookup order is login name with realm, then mail address, then the bare lowercased name
        // for the primary realm only. The same id can appear more than once; it is simply checked
        // again.
        var byLogin = _identity.FindPrincipalByLoginName(login, false);
        if (byLogin is not null) candidates.Add(byLogin.Value);
        var byAddress = await _store.GetPrincipalByAddressAsync(login, ct).ConfigureAwait(false);
        if (byAddress is not null) candidates.Add(byAddress.Id);
        if (primaryRealm)
        {
            var byExtId = _identity.FindPrincipalByLoginName(name.ToLowerInvariant());
            if (byExtId is not null) candidates.Add(byExtId.Value);
        }
        foreach (var id in candidates)
        {
            var principal = await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            // Principals that are inactive, deleted or of type Service are skipped, and the next
            // candidate is tried.
            if (principal is { IsActive: true, DeletedAtUtc: null } && principal.Type != PrincipalType.Service)
                return principal;
        }
        return null;
    }

    /// <summary>
    /// A blank realm is never allowed. Additional realms are trimmed before the comparison, and
    /// every comparison ignores case.
    /// </summary>
    public static bool RealmAllowed(KerberosSettings s, string realm)
        => !string.IsNullOrWhiteSpace(realm) && (string.Equals(realm, s.Realm, StringComparison.OrdinalIgnoreCase)
            || s.AdditionalRealms.Any(r => string.Equals(r.Trim(), realm, StringComparison.OrdinalIgnoreCase)));

    public static string? ClientPrincipalFromTicket(string cname, string crealm)
    {
        if (string.IsNullOrWhiteSpace(crealm)) return null;
        var at = cname.LastIndexOf('@');
        if (at < 0) return cname + "@" + crealm;          // client principal: name@realm
        return string.Equals(cname[(at + 1)..], crealm, StringComparison.OrdinalIgnoreCase) ? cname : null;
    }

    /// <summary>NetBIOS domain DOMAIN to a realm, primary or alias.</summary>
    public static bool NetbiosDomainAllowed(KerberosSettings s, string netbios, out bool primary)
        => NetbiosDomainAllowed(s, netbios, out primary, out _);

    /// <summary>
    /// NetBIOS domain DOMAIN to (realm, primary or alias). Ohne jede Konfiguration gilt die
    /// erste Bezeichnung des Realms als NetBIOS-Domaene. Ein Alias setzt voraus, dass dessen
    /// Realm erlaubt ist; fremde Eintraege sind wirkungslos.
    /// </summary>
    public static bool NetbiosDomainAllowed(KerberosSettings s, string netbios, out bool primary, out string? realm)
    {
        // Resolution order is explicit aliases first, then the default names of the primary realm,
        // then those of additional realms, then the single-realm tolerance below. A blank input or
        // a missing primary realm gives false.
        var nb = (netbios ?? string.Empty).Trim();
        var primaryRealm = (s.Realm ?? string.Empty).Trim();
        realm = null;
        primary = false;
        if (nb.Length == 0 || primaryRealm.Length == 0) return false;

        foreach (var (aliasRealm, aliasNb) in ParseNetbiosAliases(s))
        {
            if (!string.Equals(aliasNb, nb, StringComparison.OrdinalIgnoreCase)) continue;
            // An alias whose realm is neither primary nor additional is ignored, and the search
            // continues.
            if (!RealmAllowed(s, aliasRealm)) continue;
            primary = string.Equals(aliasRealm, primaryRealm, StringComparison.OrdinalIgnoreCase);
            realm = primary
                ? primaryRealm
                : s.AdditionalRealms.First(r => string.Equals(r.Trim(), aliasRealm, StringComparison.OrdinalIgnoreCase)).Trim();
            return true;
        }

        // For example, with realm CORP.EXAMPLE the names "CORP" and "CORP.EXAMPLE" both map to the
        // primary realm.
        if (NetbiosDefault(primaryRealm, nb))
        {
            primary = true;
            realm = primaryRealm;
            return true;
        }
        realm = s.AdditionalRealms
            .Select(r => r.Trim())
            .FirstOrDefault(r => r.Length > 0 && NetbiosDefault(r, nb));
        if (realm is not null) return true;

        // Toleranz fuer Einzel-Realm-Deployments: Gibt es genau einen Realm und keinen
        // expliziten Alias fuer ihn, gilt jeder gueltige NetBIOS-Name als dieser Realm.
        // Zwei konfigurierte Realms sind nur ueber Aliase zu unterscheiden, darum gilt die
        // Toleranz dort nicht.
        var realmCount = s.AdditionalRealms.Count(r => !string.IsNullOrWhiteSpace(r)) + 1;
        var explicitAliasForPrimary = ParseNetbiosAliases(s)
            .Any(a => string.Equals(a.Realm, primaryRealm, StringComparison.OrdinalIgnoreCase));
        // For example, with only CORP.EXAMPLE configured and no alias for it, "LEGACY" maps to
        // CORP.EXAMPLE. Once an alias names the primary realm, only aliases and default names
        // count.
        if (realmCount == 1 && !explicitAliasForPrimary && IsValidNetbiosName(nb))
        {
            primary = true;
            realm = primaryRealm;
            return true;
        }
        return false;
    }

    public static IEnumerable<(string Realm, string NetbiosName)> ParseNetbiosAliases(KerberosSettings s)
    {
        foreach (var entry in s.NetbiosAliases ?? [])
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            // "CORP.EXAMPLE=CORP" yields (CORP.EXAMPLE, CORP), and "CORP" alone yields (primary
            // realm, CORP). "=CORP" has eq == 0, so the whole entry is taken as the name, which
            // then fails validation because of '='.
            var eq = entry.IndexOf('=');
            // Realm kann bewusst fehlen (nur der NetBIOS-Name): gemeint ist der primaere Realm.
            var realm = eq > 0 ? entry[..eq].Trim() : (s.Realm ?? string.Empty).Trim();
            var nb = (eq > 0 ? entry[(eq + 1)..] : entry).Trim();
            // Entries with an invalid name, or with no realm at all, are dropped without any
            // message.
            if (realm.Length > 0 && IsValidNetbiosName(nb)) yield return (realm, nb);
        }
    }

    /// <summary>NetBIOS-Name: Standardbereich (max. 15 Zeichen), ohne Steuerzeichen oder Trennzeichen.</summary>
    public static bool IsValidNetbiosName(string name)
        => name.Length is > 0 and <= 15 && name.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c)
            && c is not ('\\' or '/' or ':' or '@' or '*' or '<' or '>' or '?' or '|' or '"' or '.' or '='));

    /// <summary>Vorgabenamen fuer einen Realm: der ganze Realm oder seine erste Bezeichnung.</summary>
    internal static bool NetbiosDefault(string realm, string nb)
    {
        var r = realm.Trim();
        if (r.Length == 0) return false;
        // A realm without a dot matches only as a whole. dot > 0 keeps a leading dot from
        // producing an empty first label.
        var dot = r.IndexOf('.');
        return string.Equals(r, nb, StringComparison.OrdinalIgnoreCase)
            || (dot > 0 && string.Equals(r[..dot], nb, StringComparison.OrdinalIgnoreCase));
    }

    // --- Diagnose ---------------------------------------------------------------------

    private static bool SpnMatches(PrincipalName p, string spn, string realm)
    {
        if (p is null) return false;
        // Joins the name components with '/'. An entry without a realm matches in any realm.
        var name = string.Join("/", ((KrbPrincipalName)p).Name);
        return string.Equals(name, spn, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(p.Realm) || string.Equals(p.Realm, realm, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Account keys of the keytab for the realm, placed under the SPN name
    /// (for keytabs without own entries per service).</summary>
    public static KeyTable AccountKeysFor(KeyTable table, string spn, string realm)
    {
        var principal = new PrincipalName(PrincipalNameType.NT_SRV_INST, realm, new[] { spn });
        // Keeps every keyed entry whose realm is empty or equal to the requested realm. Each kept
        // key is reissued under an NT_SRV_INST principal named after the SPN, so a validator finds
        // a key for that SPN. The kvno and encryption type are carried over, and the result is an
        // empty table when nothing matches.
        var derived = table.Entries.Where(e => e.Key is not null &&
                (string.IsNullOrEmpty(e.Principal?.Realm) || string.Equals(e.Principal.Realm, realm, StringComparison.OrdinalIgnoreCase)))
            .Select(e =>
            {
                // The encryption type recorded on the entry takes precedence over the key's own
                // type.
                var et = e.EncryptionType ?? e.Key!.EncryptionType;
                var key = e.Key!.GetKey(CryptoService.CreateTransform(et)).ToArray();
                return new KerberosKey(key, null, principal, null, null, null, et, default, null, e.Version);
            })
            .ToArray();
        return new KeyTable(derived);
    }

    public static IReadOnlyList<KeytabEntryInfo> InspectKeytab(byte[] keytab)
    {
        // There is no exception handling here; any parse error goes to the caller. When no
        // encryption type is known, "0" is reported.
        var table = new KeyTable(keytab);
        return table.Entries.Select(e => new KeytabEntryInfo(
            PrincipalText(e.Principal),
            e.Version,
            (e.EncryptionType ?? e.Key?.EncryptionType ?? 0).ToString())).ToArray();
    }

    private static string PrincipalText(PrincipalName? p)
        => p is null ? "?" : string.Join("/", ((KrbPrincipalName)p).Name) + (string.IsNullOrEmpty(p.Realm) ? string.Empty : "@" + p.Realm);

    public async Task<IReadOnlyList<KerberosCheckItem>> CheckAsync(CancellationToken ct = default)
    {
        var items = new List<KerberosCheckItem>();
        // Each item carries a level (ok, info, warn or error) plus German and English text.
        void Add(string level, string de, string en) => items.Add(new KerberosCheckItem(level, de, en));

        var s = Settings;
        // A disabled service is only a warning, and the remaining checks still run.
        if (!s.Enabled) Add("warn", "Kerberos ist ausgeschaltet.", "Kerberos is switched off.");
        if (string.IsNullOrWhiteSpace(s.Realm)) Add("error", "Kein Realm eingetragen (z. B. FIRMA.LOCAL).", "No realm configured (e.g. FIRMA.LOCAL).");
        else if (!string.Equals(s.Realm, s.Realm.ToUpperInvariant(), StringComparison.Ordinal))
            Add("warn", $"Realm {s.Realm} ist nicht in Großbuchstaben; AD-Realms sind immer groß geschrieben.", $"Realm {s.Realm} is not upper case; AD realms are always upper case.");
        if (s.ServicePrincipals.Count == 0)
            Add("error", "Keine Service-Principals eingetragen (HTTP/..., imap/..., smtp/...).", "No service principals configured (HTTP/..., imap/..., smtp/...).");

        // Any mode other than "machine" goes to the keytab branch, matching IsEnabledFor and
        // CreateContext.
        if (s.Mode == "machine")
        {
            if (!OperatingSystem.IsWindows())
                Add("error", "Maschinenkonto-Modus geht nur unter Windows. Unter Linux eine Keytab hochladen.", "Machine account mode only works on Windows. Upload a keytab on Linux.");
            else
            {
                // An empty domain name is taken to mean that this host is not a domain member.
                var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (string.IsNullOrEmpty(domain))
                    Add("error", "Dieser Server ist kein Domänenmitglied. Keytab-Modus verwenden.", "This server is not a domain member. Use keytab mode.");
                else
                    Add("ok", $"Domänenmitglied von {domain}. Die SPNs müssen am Computerkonto registriert sein (setspn -L {Environment.MachineName}).",
                        $"Member of {domain}. The SPNs must be registered on the computer account (setspn -L {Environment.MachineName}).");
            }
        }
        else
        {
            var bytes = await _identity.GetKeytabAsync(ct).ConfigureAwait(false);
            if (bytes is null) Add("error", "Keine Keytab hochgeladen.", "No keytab uploaded.");
            else
            {
                KeyTable table;
                try { table = new KeyTable(bytes); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { Add("error", "Keytab ist beschädigt: " + ex.Message, "Keytab is damaged: " + ex.Message); return items; }

                foreach (var spn in s.ServicePrincipals)
                {
                    // In a normal AD keytab (ktpass) the SPNs are registered on the service account,
                    // i.e. as an entry of the account itself (among others host/...), without own
                    // entries for the services. Without a matching entry the account keys are used.
                    var keys = table.Entries.Where(e => SpnMatches(e.Principal, spn, s.Realm)).ToList();
                    var usedTable = table;
                    // The fallback is the same one LoadedKeytab.For uses at runtime, so the check
                    // exercises the same keys that live logins would use.
                    if (keys.Count == 0)
                    {
                        usedTable = AccountKeysFor(table, spn, s.Realm);
                        keys = usedTable.Entries.ToList();
                        if (keys.Count == 0)
                        {
                            Add("error", $"{spn}: kein Schlüssel für den Realm {s.Realm} in der Keytab.", $"{spn}: no key for realm {s.Realm} in the keytab.");
                            continue;
                        }
                        Add("info", $"{spn}: kein eigener Eintrag, es gilt der Kontoschlüssel der Keytab (richtig, wenn {spn} per setspn am selben Dienstkonto registriert ist).",
                            $"{spn}: no own entry, the account key of the keytab is used (correct when {spn} is registered on the same service account with setspn).");
                    }
                    // Lists the distinct encryption types and the highest kvno among the keys
                    // chosen for this SPN.
                    var etypes = keys.Select(k => k.EncryptionType ?? k.Key!.EncryptionType).Distinct().ToList();
                    var kvno = keys.Max(k => k.Version);
                    var aes = etypes.Any(e => e is EncryptionType.AES128_CTS_HMAC_SHA1_96 or EncryptionType.AES256_CTS_HMAC_SHA1_96
                        or EncryptionType.AES128_CTS_HMAC_SHA256_128 or EncryptionType.AES256_CTS_HMAC_SHA384_192);
                    if (!aes)
                        Add("warn", $"{spn}: nur {string.Join(", ", etypes)} (kein AES). ktpass mit /crypto AES256-SHA1 neu erzeugen.",
                            $"{spn}: only {string.Join(", ", etypes)} (no AES). Create it again with ktpass /crypto AES256-SHA1.");

                    // Test: build an AP-REQ with the stored key and run it through the validator.
                    var best = keys.OrderByDescending(k => k.Version).ThenByDescending(k => (k.EncryptionType ?? k.Key!.EncryptionType) == EncryptionType.AES256_CTS_HMAC_SHA1_96).First();
                    try
                    {
                        // Builds an AP-REQ with the chosen key and validates it against the same
                        // table. The validator's replay check is off, as in live validation, where
                        // IsReplay takes that role instead.
                        var (req, _) = KerberosSelfTest.CreateApReq(best.Key!, spn, s.Realm, "evribex-selftest", true, null, 1000, null);
                        var dec = await new KerberosValidator(usedTable, logger: null) { ValidateAfterDecrypt = ValidationActions.All & ~ValidationActions.Replay }
                            .Validate(req).ConfigureAwait(false);
                        Add("ok", $"{spn}: Schlüssel kvno {kvno} ({string.Join(", ", etypes)}) funktioniert, Ticket entschlüsselt.",
                            $"{spn}: key kvno {kvno} ({string.Join(", ", etypes)}) works, ticket decrypted.");
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    { Add("error", $"{spn}: Selbsttest fehlgeschlagen: {ex.Message}", $"{spn}: self test failed: {ex.Message}"); }
                }

                // Lists entries whose text is not spn@realm for any configured SPN. Entries
                // without a realm always appear, because their text has no "@realm" suffix.
                var extra = table.Entries.Select(e => PrincipalText(e.Principal)).Distinct()
                    .Where(p => !s.ServicePrincipals.Any(spn => string.Equals(p, spn + "@" + s.Realm, StringComparison.OrdinalIgnoreCase))).ToList();
                if (extra.Count > 0)
                    Add("info", "Weitere Einträge in der Keytab: " + string.Join(", ", extra), "Further keytab entries: " + string.Join(", ", extra));
                Add("info", "Hinweis: Nach einer Kennwortänderung des Dienstkontos (neue kvno) muss die Keytab neu hochgeladen werden.",
                    "Note: after the service account password changes (new kvno) upload the keytab again.");
            }
        }

        foreach (var kdc in s.Kdcs.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            // Defaults to port 88. "kdc1.corp.example:750" gives host kdc1.corp.example and port
            // 750; a non-numeric suffix leaves the whole string as the host.
            var host = kdc.Trim(); int port = 88;
            var colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host[(colon + 1)..], out var p)) { port = p; host = host[..colon]; }
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // Each KDC gets three seconds, and the caller's token is linked in. Caller
                // cancellation is therefore also reported as an unreachable-KDC warning.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(3));
                await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
                Add("ok", $"KDC {host}:{port} erreichbar.", $"KDC {host}:{port} reachable.");
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException)
            { Add("warn", $"KDC {host}:{port} nicht erreichbar (für die Ticketprüfung nicht nötig, nur für Diagnose).", $"KDC {host}:{port} not reachable (not needed for ticket validation, diagnostics only).");  }
        }

        // "Ready" is added only when no warn or error item was produced.
        if (items.All(i => i.Level is "ok" or "info")) Add("ok", "Kerberos ist bereit.", "Kerberos is ready.");
        return items;
    }

    /// <summary>Loaded keytab plus cached validators per SPN.</summary>
    private sealed class LoadedKeytab
    {
        /// <summary>
        /// The realm that AccountKeysFor and SpnMatches use when building validators.
        /// </summary>
        private string _realm;
        /// <summary>
        /// Validators are built once per SPN, ignoring case, and live as long as this keytab
        /// instance. A new upload creates a new instance with fresh validators.
        /// </summary>
        private readonly ConcurrentDictionary<string, KerberosValidator> _validators = new(StringComparer.OrdinalIgnoreCase);

        public LoadedKeytab(string protectedValue, KeyTable table, string realm)
        {
            _realm = realm;
            Protected = protectedValue;
            Table = table;
        }

        public string Protected { get; }
        public KeyTable Table { get; }

        /// <summary>Validator for a service name (IMAP, HTTP). Without its own key entry
        /// (normal account keytab) the account keys are used under the SPN name.</summary>
        public KerberosValidator For(string sname) => _validators.GetOrAdd(sname, static (n, self) =>
        {
            // An SPN with its own keytab entry validates against the full table; otherwise it
            // validates against the account keys renamed to that SPN.
            bool serviceEntry = self.Table.Entries.Any(e => SpnMatches(e.Principal, n, self._realm));
            var table = serviceEntry ? self.Table : AccountKeysFor(self.Table, n, self._realm);
            // Replay detection is removed here, because the service's shared IsReplay cache
            // handles it after decryption.
            return new KerberosValidator(table, logger: null) { ValidateAfterDecrypt = ValidationActions.All & ~ValidationActions.Replay };
        }, this);
    }

    // --- Server context ---------------------------------------------------------------

    /// <summary>GSS context in keytab mode: AP-REQ with the Validator, reply with a hand-built AP-REP.</summary>
    private sealed class KeytabContext : IKerberosServerContext
    {
        private readonly KerberosService _owner;
        private readonly LoadedKeytab _keytab;
        private readonly string _service;
        private readonly KerberosSettings _settings;
        /// <summary>
        /// Set only by a successful Accept. Until then Wrap throws and Unwrap returns null.
        /// </summary>
        private KerberosKey? _messageKey;             // authenticator subkey (else session key), for Wrap/Unwrap
        /// <summary>
        /// Sequence number for the next outgoing wrap token, advanced by one per Wrap.
        /// </summary>
        private ulong _sendSeq;

        public KeytabContext(KerberosService owner, LoadedKeytab keytab, string service, KerberosSettings settings)
        {
            _owner = owner;
            _keytab = keytab;
            _service = service;
            _settings = settings;
        }

        public KerberosAcceptResult Accept(ReadOnlySpan<byte> clientToken)
        {
            // A raw krb5 token is used as is, SPNEGO is unwrapped, and NTLM or unknown tokens are
            // refused.
            var kind = GssToken.Classify(clientToken);
            byte[] apReq;
            byte[]? negotiationOid = null;
            switch (kind)
            {
                case GssToken.TokenKind.Krb5:
                    apReq = clientToken.ToArray();
                    break;
                case GssToken.TokenKind.Spnego:
                    if (!GssToken.TryUnwrapSpnego(clientToken, out apReq, out var mechListOid))
                        return new(false, null, null, "Invalid SPNEGO token.");
                    // Refused when the client offers NTLM as its mechanism, or when the inner
                    // token is NTLM despite the SPNEGO wrapper.
                    if (mechListOid.AsSpan().SequenceEqual(GssToken.NtlmOid)
                        || GssToken.Classify(apReq) == GssToken.TokenKind.Ntlm)
                        return new(false, null, null, "NTLM is not supported; the client has no Kerberos ticket (check SPN and that the server name is in the intranet zone).");
                    // echo the client's mechanism OID, the standard Kerberos OID when none was sent
                    negotiationOid = mechListOid.Length > 0 ? mechListOid : GssToken.Krb5Oid;
                    break;
                case GssToken.TokenKind.Ntlm:
                    return new(false, null, null, "NTLM is not supported.");
                default:
                    return new(false, null, null, "Not a Kerberos token.");
            }
            // Extracts the ticket part of the AP-REQ for the SPN lookup below.
            if (!GssToken.TryGetApReq(apReq, out var ticketBytes))
                return new(false, null, null, "Not a Kerberos AP-REQ.");

            // SPN as requested
            string requested;
            // Reads the service name from the still-encrypted ticket to pick a validator. For
            // example, sname ["imap","mail.corp.example"] becomes "imap/mail.corp.example".
            try { requested = string.Join("/", KrbApReq.DecodeApplication(ticketBytes).Ticket.SName.Name); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { return new(false, null, null, "Malformed Kerberos AP-REQ."); }
            // The ticket's SPN must be one configured for this context's service, so a ticket for
            // HTTP cannot log in to IMAP.
            if (!KerberosService.SpnsFor(_settings, _service).Any(spn => string.Equals(spn, requested, StringComparison.OrdinalIgnoreCase)))
                return new(false, null, null, $"Ticket for {requested} is not valid for {_service} (configured: {string.Join(", ", KerberosService.SpnsFor(_settings, _service))}).");

            DecryptedKrbApReq dec;
            try
            {
                // Blocks on validation. Any exception, including one from a key mismatch, becomes
                // a rejection carrying its message.
                dec = _keytab.For(requested).Validate(apReq).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _owner.Log.LogInformation("Kerberos ticket for {Service} rejected: {Error}", _service, ex.Message);
                return new(false, null, null, "Kerberos ticket rejected: " + ex.Message);
            }
            // Runs only after successful decryption, so only authenticators that validated enter
            // the replay cache.
            if (_owner.IsReplay(dec))
                return new(false, null, null, "Kerberos ticket rejected: replayed authenticator.");

            var cname = string.Join("/", dec.Ticket.CName.Name);
            // Checks the realm first, then that the client name belongs to that realm.
            if (!KerberosService.RealmAllowed(_settings, dec.Ticket.CRealm))
                return new(false, null, null, $"Realm {dec.Ticket.CRealm} is not allowed.");
            var client = KerberosService.ClientPrincipalFromTicket(cname, dec.Ticket.CRealm);
            if (client is null)
                return new(false, null, null, $"Client name {cname} does not belong to realm {dec.Ticket.CRealm}.");

            // Messages afterwards with Kerberos-Wrap, token keys: subkey, otherwise session key
            _messageKey = GssToken.MessageKey(dec.SessionKey, dec.Authenticator.Subkey);
            // The starting send sequence is the authenticator's sequence number truncated to 32
            // bits, or 0 when there is none.
            _sendSeq = (uint)(dec.Authenticator.SequenceNumber ?? 0);

            // Mutual authentication applies when either the AP option or the GSS checksum flag
            // requests it.
            var mutual = dec.Options.HasFlag(ApOptions.MutualRequired) || GssMutualFlag(dec.Authenticator.Checksum);
            byte[]? krbToken = null;
            if (mutual)
            {
                // AP-REP in the OID that was negotiated (Microsoft's 1.2.840.48018.1.2.2 or the standard one)
                bool ms = negotiationOid is not null && negotiationOid.AsSpan().SequenceEqual(GssToken.MsKrb5Oid);
                krbToken = GssToken.WrapApRep(dec.CreateResponseMessage().EncodeApplication().Span, ms ? GssToken.MsKrb5Oid : GssToken.Krb5Oid);
            }

            // Negotiate is only echoed back on SPNEGO tokens (RFC 4178); the raw client token
            // has exactly one expected reply: the AP-REP itself.
            byte[]? outToken = negotiationOid is null ? krbToken : GssToken.SpnegoAccept(krbToken, negotiationOid);
            return new(true, client, outToken, null);
        }

        /// <summary>GSS checksum (RFC 4121), flags bit "mutual" (byte 20, value 2).</summary>
        private static bool GssMutualFlag(KrbChecksum? ck)
            => ck is { Type: ChecksumType.KRB5_GSS, Checksum.Length: >= 24 } && (ck.Checksum.Span[20] & 2) != 0;

        public byte[] Wrap(ReadOnlySpan<byte> data)
        {
            if (_messageKey is null) throw new InvalidOperationException("Context not established.");
            // Post-increment: each token uses the current number and advances it, so wraps must
            // happen in send order.
            return GssToken.Wrap(data, _messageKey, _sendSeq++, false, true);
        }
        /// <summary>
        /// Returns null rather than throwing when the context is not yet established.
        /// </summary>
        public byte[]? Unwrap(ReadOnlySpan<byte> token)
            => _messageKey is null ? null : GssToken.Unwrap(token, _messageKey, false);
        /// <summary>
        /// Nothing to release here; the keytab and its validators belong to the owning service and
        /// are shared by all contexts.
        /// </summary>
        public void Dispose() { }
    }
}
