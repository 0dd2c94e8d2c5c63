/*
 * Keeps two cluster-replicated JSON states. The first holds the identity sources, per-domain login
 * policies, local usernames, and the Kerberos and OAuth settings. The second holds the links
 * between principals and external identities, plus OIDC subject bindings, synced contacts,
 * per-source sync status and a bounded sync log. Reads use each store's Current snapshot, and
 * every change goes through UpdateAsync with a callback that edits and returns the state.
 * ExecuteAsync loads both states and then follows remote changes. Login resolution combines these
 * states with the caller's IMailStore, and a lazily rebuilt index maps external ids and login
 * names to principal ids.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// Verwaltung der Identitätsquellen (LDAP/AD + OIDC) und der Verknüpfungen mit lokalen
/// Konten (Single-Sourcing). Liegt — wie die Storage-Settings (ADR 0015) — als JSON im
/// DataDirectory und folgt über IClusterCoordinator dem Primary.
/// </summary>
public sealed class IdentitySourceService : BackgroundService
{
    public static readonly Guid LegacyScimSourceId = new("5c1a0000-0000-7000-8000-00000000000a");

    /// <summary>Purpose-Tag für die Verschlüsselung der Bindpasswörter und Client-Secrets.</summary>
    public const string SecretPurpose = "identity-source-secret";

    /// <summary>Max. Log-Eintraege im ring-buffer.</summary>
    public const int MaxLogEntries = 300;

    /// <summary>
    /// One serializer setting shared by both state stores, so both JSON files are written
    /// unindented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Source definitions, domain policies, local usernames, Kerberos and OAuth settings; persisted
    /// to identity-sources.json under the cluster key "identity:sources:v1".
    /// </summary>
    private readonly ClusterJsonStateStore<IdentityConfigState> _config;
    /// <summary>
    /// Links, SSO bindings, contacts, sync status and log; kept apart from _config, so a sync
    /// commit only rewrites this state.
    /// </summary>
    private readonly ClusterJsonStateStore<IdentityLinkState> _links;
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _eventBus;
    /// <summary>
    /// Optional; when present it pulls tenant contacts from this service and is invalidated
    /// whenever contacts or links change.
    /// </summary>
    private readonly DirectoryService? _directory;
    /// <summary>
    /// Directory for synced profile photos, one "&lt;principal id in N format&gt;.jpg" file per
    /// principal.
    /// </summary>
    private readonly string _photoDir;

    // Reverse-Lookup-Index (ExternalId/Login-Name → Principal), wird lazy bei
    // geändertem Link-Zustand neu aufgebaut
    private LinkIndex? _index;

    public IdentitySourceService(IClusterCoordinator cluster, IMailEventBus eventBus,
        ServerSecretKeyring keyring,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storageOptions,
        Microsoft.Extensions.Logging.ILogger<IdentitySourceService> logger,
        DirectoryService? directory = null)
    {
        _keyring = keyring;
        _eventBus = eventBus;
        _directory = directory;
        var dataDir = storageOptions.Value.DataDirectory;
        _photoDir = Path.Combine(dataDir, "identity", "photos");
        // Each store gets its local file, a cluster key and a name; both share the coordinator,
        // logger and serializer options.
        _config = new ClusterJsonStateStore<IdentityConfigState>(
            Path.Combine(dataDir, "identity-sources.json"), "identity:sources:v1",
            "identity-sources", cluster, logger, Json);
        _links = new ClusterJsonStateStore<IdentityLinkState>(
            Path.Combine(dataDir, "identity-links.json"), "identity:links:v1",
            "identity-links", cluster, logger, Json);
        // The directory reads external contacts through this delegate, so ContactEntriesForTenant
        // always sees the current link state.
        if (_directory is not null)
            _directory.ExternalEntries = ContactEntriesForTenant;
    }

    /// <summary>
    /// Runs for the host's lifetime; until initialization finishes, readers see whatever the stores
    /// hold as Current.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Configuration is loaded before links, one after the other, before either listener
            // starts.
            await _config.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _links.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // Both listeners run until cancellation; only the link listener gets a callback, which
            // drops the directory's cached entries after remote link changes. A cancellation
            // caused by stoppingToken ends the service quietly; any other exception propagates.
            await Task.WhenAll(
                _config.ListenAsync(_eventBus, stoppingToken),
                _links.ListenAsync(_eventBus, stoppingToken,
                    () => _directory?.Invalidate())).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // ---------------------------------------------------------------- Quellen

    public IReadOnlyList<IdentitySource> ListSources(Guid? tenantId = null) =>
        _config.Current.Sources
            .Where(s => tenantId is null || s.TenantId == tenantId)
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();

    /// <summary>
    /// Linear search over the current snapshot; returns null for unknown ids.
    /// </summary>
    public IdentitySource? GetSource(Guid id) =>
        _config.Current.Sources.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Aktive Quellen des Mandanten, deren Domain-Bereich die Domain einschließt
    /// (leerer Bereich = alle Domains des Mandanten).
    /// </summary>
    public IReadOnlyList<IdentitySource> SourcesFor(Guid tenantId, Guid? domainId, string kind) =>
        _config.Current.Sources
            .Where(s => s.Enabled && s.TenantId == tenantId && s.Kind == kind
                && (s.DomainIds.Count == 0 || domainId is { } d && s.DomainIds.Contains(d)))
            .ToArray();

    /// <summary>
    /// Speichert eine Quelle; nicht angegebene Secrets (null) bleiben unverändert,
    /// leerer String löscht sie.
    /// </summary>
    public async Task<IdentitySource> SaveSourceAsync(IdentitySource source,
        string? bindPassword, string? clientSecret, CancellationToken ct = default)
    {
        // The stored version supplies the secrets and timestamps that the submitted object does
        // not carry; it is null for a new source.
        var existing = GetSource(source.Id);
        // Tri-state secret handling: null keeps the stored ciphertext, "" clears it, and any other
        // value is encrypted under SecretPurpose. A new source given null therefore ends up
        // without a secret.
        if (source.Ldap is { } l)
            l.BindPasswordProtected = bindPassword is null
                ? existing?.Ldap?.BindPasswordProtected
                : bindPassword.Length == 0
                    ? null
                    : await _keyring.ProtectAsync(SecretPurpose, bindPassword, ct).ConfigureAwait(false);
        // If the submitted source has no OIDC part, the stored client secret and SCIM hash are not
        // carried over, because the whole source is replaced below.
        if (source.Oidc is { } o)
        {
            // Same null, empty and value rule as for the bind password.
            o.ClientSecretProtected = clientSecret is null
                ? existing?.Oidc?.ClientSecretProtected
                : clientSecret.Length == 0
                    ? null
                    : await _keyring.ProtectAsync(SecretPurpose, clientSecret, ct).ConfigureAwait(false);
            // der SCIM-Token-Hash ist kein vom Admin editierbares Feld — immer vom
            // gespeicherten Wert übernehmen (RotateScimToken)
            o.ScimTokenSha256 = existing?.Oidc?.ScimTokenSha256;
        }
        // Keeps the original creation time on edits; only a source that is not yet stored gets the
        // current time.
        source.CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow;
        source.UpdatedAtUtc = DateTimeOffset.UtcNow;
        // Replace by id: remove any entry with the same id, then append, so ids stay unique. List
        // order does not matter because ListSources sorts by name.
        await _config.UpdateAsync(s =>
        {
            s.Sources.RemoveAll(x => x.Id == source.Id);
            s.Sources.Add(source);
            return s;
        }, ct).ConfigureAwait(false);
        return source;
    }

    /// <summary>
    /// Returns false without writing anything when the id is unknown.
    /// </summary>
    public async Task<bool> DeleteSourceAsync(Guid id, CancellationToken ct = default)
    {
        // Checked against the snapshot before the update; a concurrent delete can still make the
        // later RemoveAll a no-op.
        if (GetSource(id) is null)
            return false;
        // Two separate writes: the source leaves the config state first, then its dependent data
        // leaves the link state.
        await _config.UpdateAsync(s =>
        {
            s.Sources.RemoveAll(x => x.Id == id);
            return s;
        }, ct).ConfigureAwait(false);
        // verknüpfte Konten werden zu lokalen Konten (Secrets bleiben, nur die
        // Ownership entfällt — der Admin kann sie danach manuell verwalten)
        var prefix = id.ToString("N") + "|";
        // SSO binding keys have the form "<sourceId N>|<subject>", so the prefix selects exactly
        // this source's bindings. Log entries of the source are kept.
        await _links.UpdateAsync(s =>
        {
            // The keys are materialized with ToArray because removing from a dictionary while
            // enumerating it would throw.
            foreach (var p in s.Links.Where(kv => kv.Value.SourceId == id).Select(kv => kv.Key).ToArray())
                s.Links.Remove(p);
            foreach (var k in s.SsoBindings.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                s.SsoBindings.Remove(k);
            // Dropping the contacts means the directory must reload, hence the Invalidate after
            // the write.
            s.Contacts.RemoveAll(c => c.SourceId == id);
            s.SyncStatus.Remove(id);
            return s;
        }, ct).ConfigureAwait(false);
        _directory?.Invalidate();
        return true;
    }

    /// <summary>
    /// Decrypts with the same purpose tag used in SaveSourceAsync; a source without LDAP passes
    /// null to the keyring.
    /// </summary>
    public Task<string?> GetBindPasswordAsync(IdentitySource s, CancellationToken ct = default) =>
        _keyring.UnprotectAsync(SecretPurpose, s.Ldap?.BindPasswordProtected, ct);

    public Task<string?> GetClientSecretAsync(IdentitySource s, CancellationToken ct = default) =>
        _keyring.UnprotectAsync(SecretPurpose, s.Oidc?.ClientSecretProtected, ct);

    /// <summary>
    /// Erzeugt einen neuen SCIM-Bearer-Token für die Quelle (Klartext, nur einmal
    /// anzeigbar — gespeichert wird nur der SHA-256-Hash) und aktiviert SCIM.
    /// <see cref="FindSourceByScimToken"/> löst den Token beim eingehenden Request auf.
    /// </summary>
    public async Task<string?> RotateScimTokenAsync(Guid sourceId, CancellationToken ct = default)
    {
        // Only existing sources with an OIDC part can carry a SCIM token; otherwise null is
        // returned and nothing is stored.
        if (GetSource(sourceId) is not { Oidc: not null })
            return null;
        // 32 random bytes give 44 Base64 characters with one '=' pad. Trimming the pad and
        // swapping '+' and '/' leaves a 43-character URL-safe string, so the token has 50
        // characters.
        var token = "nxscim_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Only the 64-character lowercase hex hash is persisted, and the plaintext is returned
        // just once. Rotating again replaces the hash and invalidates the previous token.
        var hash = Sha256Hex(token);
        // Looks the source up again inside the update, because it may have been removed since the
        // check above.
        await _config.UpdateAsync(s =>
        {
            var source = s.Sources.FirstOrDefault(x => x.Id == sourceId);
            if (source?.Oidc is { } o)
            {
                o.ScimTokenSha256 = hash;
                o.ScimEnabled = true;
                source.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
            return s;
        }, ct).ConfigureAwait(false);
        // Returned even if the source vanished before the update; in that case no hash was stored
        // and the token never resolves.
        return token;
    }

    /// <summary>
    /// Löst den SCIM-Bearer-Token einer Quelle auf. Konstanzeit-Vergleich gegen alle
    /// aktiven, SCIM-fähigen OIDC-Quellen.
    /// </summary>
    public IdentitySource? FindSourceByScimToken(string token)
    {
        // The cheap prefix check rejects foreign bearer tokens before any hashing.
        if (string.IsNullOrWhiteSpace(token) || !token.StartsWith("nxscim_", StringComparison.Ordinal))
            return null;
        // Hashed the same way as in RotateScimTokenAsync, so the provided and stored values are
        // both 64 ASCII hex bytes.
        var provided = System.Text.Encoding.ASCII.GetBytes(Sha256Hex(token.Trim()));
        // Disabled sources and sources with SCIM off never match. The first match wins.
        foreach (var s in _config.Current.Sources)
        {
            if (!s.Enabled || s.Oidc is not { ScimEnabled: true, ScimTokenSha256: { } stored })
                continue;
            // FixedTimeEquals compares without an early exit on the first differing byte; the
            // length check skips stored values that are not 64-character hex hashes.
            if (stored.Length == 64 && CryptographicOperations.FixedTimeEquals(
                    provided, System.Text.Encoding.ASCII.GetBytes(stored)))
                return s;
        }
        return null;
    }

    /// <summary>
    /// UTF-8 bytes, then SHA-256, then lowercase hex (64 characters); shared by token storage and
    /// lookup.
    /// </summary>
    private static string Sha256Hex(string v) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(v)));

    // ---------------------------------------------------------------- Domänen-Policy

    public DomainLoginPolicy GetDomainPolicy(Guid? domainId) =>
        domainId is { } id && _config.Current.DomainPolicies.TryGetValue(id, out var p)
            ? p : new DomainLoginPolicy { DomainId = domainId ?? Guid.Empty };

    /// <summary>
    /// Mutates the policy object it is given, by normalizing its protocol list.
    /// </summary>
    public async Task SetDomainPolicyAsync(DomainLoginPolicy policy, CancellationToken ct = default)
    {
        await _config.UpdateAsync(s =>
        {
            // Normalizes protocol names, drops those that normalize to null, and removes
            // duplicates and sorts ordinally. Equal sets are therefore stored identically.
            policy.ModernAuthOnlyProtocols = [.. policy.ModernAuthOnlyProtocols
                .Select(AuthProtocols.Normalize).OfType<string>().Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)];
            // A policy equal to the defaults is not stored; GetDomainPolicy then builds a fresh
            // default for that domain.
            if (policy.IsDefault)
                s.DomainPolicies.Remove(policy.DomainId);
            else
                s.DomainPolicies[policy.DomainId] = policy;
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Exposes the live dictionary of the current snapshot; only non-default policies appear here.
    /// </summary>
    public IReadOnlyDictionary<Guid, DomainLoginPolicy> DomainPolicies => _config.Current.DomainPolicies;

    /// <summary>Lokaler Benutzername (<see cref="LocalUsernames"/>) — null wenn keiner gesetzt.</summary>
    public string? GetLocalUsername(Guid principalId) =>
        _config.Current.LocalUsernames is { } n && n.TryGetValue(principalId, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v
            : null;

    /// <summary>
    /// Live dictionary of the current snapshot; values may be blank, which GetLocalUsername treats
    /// as unset.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> LocalUsernames => _config.Current.LocalUsernames;

    /// <summary>
    /// Default short name from the first DNS label: " corp.example.org. " gives "CORP", and a name
    /// without dots is upper-cased whole.
    /// </summary>
    public static string DeriveDefaultDomainShortName(string domainName)
    {
        // Null or blank input yields "", never null.
        if (string.IsNullOrWhiteSpace(domainName))
            return string.Empty;
        // Strips surrounding dots first, so a leading dot cannot produce an empty head; ".."
        // reduces to "".
        var t = domainName.Trim().Trim('.');
        var firstDot = t.IndexOf('.');
        var head = firstDot > 0 ? t[..firstDot] : t;
        return head.ToUpperInvariant();
    }

    /// <summary>
    /// A configured NetBIOS name wins and is trimmed and upper-cased; otherwise the name is derived
    /// from the domain name.
    /// </summary>
    public string GetEffectiveDomainShortName(MailDomain domain)
    {
        var raw = GetDomainPolicy(domain.Id).NetBiosName;
        return string.IsNullOrWhiteSpace(raw) ? DeriveDefaultDomainShortName(domain.Name) : raw.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// A blank input is valid and normalizes to "", which callers use to clear the name.
    /// </summary>
    public static (bool Ok, string Normalized, string? Error) ValidateDomainShortName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return (true, string.Empty, null);
        // Trailing backslashes are dropped before the checks, so "corp\\" validates as "CORP";
        // length is measured afterwards.
        var t = raw.Trim().TrimEnd('\\').ToUpperInvariant();
        var len = t.Length;
        if (len is < 1 or > 32)
            return (false, string.Empty, "Der Exchange-Domänenname (NetBIOS) muss zwischen 1 und 32 Zeichen lang sein.");
        foreach (var c in t)
        {
            // Only upper-case letters can appear after ToUpperInvariant, so this also accepts
            // input typed in lower case.
            var ok = c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '.' or '_';
            if (!ok)
                return (false, string.Empty, "Der Exchange-Domänenname darf nur Buchstaben, Ziffern, Bindestrich, Punkt oder Unterstrich enthalten (kein '@' oder '\\').");
        }
        return (true, t, null);
    }

    /// <summary>
    /// Validates the format, checks uniqueness across domain families, then rewrites the domain
    /// policy with the new name.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SetDomainNetBiosNameAsync(
        MailDomain domain, string? rawNetBiosName, IMailStore store, CancellationToken ct = default)
    {
        var (ok, normalized, formatError) = ValidateDomainShortName(rawNetBiosName);
        if (!ok)
            return (false, formatError);

        // Clearing the name ("") skips the uniqueness check.
        if (normalized.Length > 0)
        {
            // A domain and its aliases form one family keyed by the primary domain id, so they may
            // share a NetBIOS name.
            var ownFamily = domain.PrimaryDomainId ?? domain.Id;
            // Lists all domains; the null argument is passed through to the store unchanged.
            var all = await store.ListDomainsAsync(null, ct).ConfigureAwait(false);
            foreach (var d in all)
            {
                if (d.Id == domain.Id)
                    continue;
                var otherFamily = d.PrimaryDomainId ?? d.Id;
                if (otherFamily == ownFamily)
                    continue;
                // Compares against the stored names, which were normalized when they were saved.
                var otherName = GetDomainPolicy(d.Id).NetBiosName;
                if (string.IsNullOrWhiteSpace(otherName))
                    continue;
                if (string.Equals(otherName, normalized, StringComparison.OrdinalIgnoreCase))
                    return (false, $"Der Exchange-Domänenname '{normalized}' ist bereits der Domain '{d.Name}' zugeordnet.");
            }
        }

        // Only the listed fields are carried over from the current policy into the new one.
        var cur = GetDomainPolicy(domain.Id);
        // Goes through SetDomainPolicyAsync, so the protocol list is normalized again and a policy
        // that becomes default is removed.
        await SetDomainPolicyAsync(new DomainLoginPolicy
        {
            DomainId = domain.Id,
            NetBiosName = normalized,
            AllowLocalPasswordWeb = cur.AllowLocalPasswordWeb,
            AllowLocalPasswordProtocols = cur.AllowLocalPasswordProtocols,
            ModernAuthOnlyProtocols = [.. cur.ModernAuthOnlyProtocols],
        }, ct).ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>
    /// Example: " J.Doe " becomes "j.doe". Blank input is valid and means remove.
    /// </summary>
    public static (bool Ok, string Normalized, string? Error) ValidateLocalUsernameFormat(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return (true, string.Empty, null);
        // Lower-cased before the checks, so upper-case letters in the input are accepted.
        var t = raw.Trim().ToLowerInvariant();
        var len = t.Length;
        // Length is counted after trimming: "a" fails, "ab" passes, and 65 characters fail.
        if (len is < 2 or > 64)
            return (false, string.Empty, "Der Benutzername muss zwischen 2 und 64 Zeichen lang sein.");
        // "j.doe" passes, while ".jdoe" and "jdoe." fail.
        if (t[0] == '.' || t[^1] == '.')
            return (false, string.Empty, "Der Benutzername darf nicht mit einem Punkt beginnen oder enden.");
        foreach (var c in t)
        {
            var ok = c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-';
            if (!ok)
                return (false, string.Empty,
                    "Der Benutzername darf nur Kleinbuchstaben (a-z), Ziffern (0-9), Punkt, Unterstrich oder Bindestrich enthalten (kein '@' oder '\\').");
        }
        return (true, t, null);
    }

    /// <summary>
    /// Setzt/entfernt den lokalen Benutzernamen eines Kontos (leer = entfernen).
    /// Prüft Eindeutigkeit gegen lokale Benutzernamen und Adressen derselben Domain.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SetLocalUsernameAsync(
        Principal principal, string? rawUsername, IMailStore store, CancellationToken ct = default)
    {
        // Format errors are returned before any store access.
        var (ok, normalized, formatError) = ValidateLocalUsernameFormat(rawUsername);
        if (!ok)
            return (false, formatError);

        // An empty normalized name clears the entry instead of storing "".
        if (normalized.Length == 0)
        {
            await RemoveLocalUsernameAsync(principal.Id, ct).ConfigureAwait(false);
            return (true, null);
        }

        // Uniqueness only holds within the principal's tenant and domain; the same username may
        // exist in other domains.
        var all = await store.ListPrincipalsAsync(principal.TenantId, principal.DomainId, false, ct).ConfigureAwait(false);
        foreach (var other in all)
        {
            if (other.Id == principal.Id)
                continue;
            // Soft-deleted principals do not reserve their username.
            if (other.DeletedAtUtc is not null)
                continue;
            // Comparison is case-insensitive, although stored names are already lower case.
            var otherAlias = GetLocalUsername(other.Id);
            if (otherAlias is not null && string.Equals(otherAlias, normalized, StringComparison.OrdinalIgnoreCase))
                return (false, $"Der Benutzername '{normalized}' ist bereits dem Konto '{other.Name}' zugeordnet.");
        }

        // Without a domain, no address collision check is possible and only the username
        // uniqueness above applies.
        if (principal.DomainId is { } dom)
        {
            var domain = await store.GetDomainByIdAsync(dom, ct).ConfigureAwait(false);
            if (domain is not null)
            {
                // Rejects a username that equals the local part of another live account's address
                // in the same domain; "jdoe" clashes with "jdoe@<domain>".
                var byAddress = await store.GetPrincipalByAddressAsync(normalized + "@" + domain.Name, ct)
                    .ConfigureAwait(false);
                if (byAddress is not null && byAddress.Id != principal.Id && byAddress.DeletedAtUtc is null)
                    return (false, $"Der Benutzername '{normalized}' kollidiert mit der bestehenden Adresse '{byAddress.Name}' in derselben Domain.");
            }
        }

        // Overwrites any previous username of this principal.
        await _config.UpdateAsync(s =>
        {
            s.LocalUsernames[principal.Id] = normalized;
            return s;
        }, ct).ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>
    /// Skips the cluster write when there is nothing to remove.
    /// </summary>
    public async Task RemoveLocalUsernameAsync(Guid principalId, CancellationToken ct = default)
    {
        if (!_config.Current.LocalUsernames.ContainsKey(principalId))
            return;
        await _config.UpdateAsync(s =>
        {
            s.LocalUsernames.Remove(principalId);
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Ob das Konto vom E-Mail-Login-Verbot ausgenommen ist (Dienst, verknüpftes Konto, Administrationskonto ohne Benutzernamen).</summary>
    public bool IsEmailLoginExempt(Principal principal) =>
        principal.Type is PrincipalType.Service
        || GetLink(principal.Id) is not null
        || (principal.Role == AdminRole.TenantAdmin && string.IsNullOrWhiteSpace(GetLocalUsername(principal.Id)));

    /// <summary>
    /// Login-Bezeichner fachlich auflösen.
    /// Reihenfolge: exakte E-Mail → SSO-Login-Name/UPN → lokaler Benutzername (Domain-Policy).
    /// Zusätzlich wird DOMAIN\benutzer akzeptiert (NetBIOS- oder Domainname vor dem Backslash).
    /// Nur aktive, nicht gelöschte Benutzerkonten.
    /// </summary>
    public async Task<Principal?> ResolveAccountLoginIdentifierAsync(
        string rawIdentifier, SessionPolicyDto? sessionPolicy,
        IMailStore store, CancellationToken ct = default)
    {
        // Null becomes "", and input that is empty or longer than 320 characters after trimming
        // resolves to nothing.
        var t = (rawIdentifier ?? string.Empty).Trim();
        if (t.Length == 0 || t.Length > 320)
            return null;
        // Without a session policy, a fixed default policy is built in place.
        var pol = sessionPolicy ?? new SessionPolicyDto(0, 60, 12, true, 90, true, false, true, false, false, true,
            null, null, false, true, true);
        // DOMAIN\benutzer: Domain- und Benutzer-Teil werden vor der Suche getrimmt.
        int bsIdx = t.IndexOf('\\');
        if (bsIdx >= 0)
        {
            var domPart = t[..bsIdx].Trim();
            var userPart = t[(bsIdx + 1)..].Trim();
            // "CORP\" with nothing after the backslash is rejected outright.
            if (userPart.Length == 0)
                return null;
            // DOMAIN\adresse oder leerer Domain-Teil — es zählt nur der Benutzer-Teil
            if (userPart.Contains('@') || domPart.Length == 0)
            {
                t = userPart;
                bsIdx = -1;
            }
        }

        // Index keys and stored local usernames are lower case, so every later lookup uses this
        // form.
        var lower = t.ToLowerInvariant();

        // Address form. After this branch the method returns; it never falls through to the
        // backslash or bare-name paths.
        if (lower.Contains('@'))
        {
            // An exact address hit decides the result: when email login is not allowed and the
            // account is not exempt, the result is null and no other lookup is tried.
            var byAddr = await store.GetPrincipalByAddressAsync(lower, ct).ConfigureAwait(false);
            if (byAddr is not null)
            {
                if (pol.AllowEmailLogin || IsEmailLoginExempt(byAddr))
                    return byAddr;
                return null;
            }

            // Next, a linked login name such as a UPN that is not a mailbox address.
            var idxAfterAddr = Index();
            if (idxAfterAddr.ByLogin.TryGetValue(lower, out var sameId))
                return await store.GetPrincipalByIdAsync(sameId, ct).ConfigureAwait(false);

            // benutzer@domain: lokaler Benutzername in der genannten aktiven Domain
            if (pol.AllowUsernameLogin)
            {
                int atIdx = lower.LastIndexOf('@');
                var localPart = lower[..atIdx];
                var domPart = lower[(atIdx + 1)..];
                if (localPart.Length > 0 && domPart.Length > 0)
                {
                    // Only active domains with exactly this name are considered.
                    var domains = await store.ListDomainsAsync(cancellationToken: ct).ConfigureAwait(false);
                    var userDom = domains.FirstOrDefault(d =>
                        d.IsActive && string.Equals(d.Name, domPart, StringComparison.OrdinalIgnoreCase));
                    if (userDom is not null)
                    {
                        var canId = userDom.PrimaryDomainId ?? userDom.Id;
                        var userList = await store.ListPrincipalsAsync(userDom.TenantId, canId, false, ct)
                            .ConfigureAwait(false);
                        // Only active, non-deleted user accounts qualify; the first one with this
                        // local username is taken.
                        var u = userList.FirstOrDefault(p =>
                            p.IsActive && p.DeletedAtUtc is null
                            && p.Type == PrincipalType.User
                            && string.Equals(GetLocalUsername(p.Id), localPart, StringComparison.OrdinalIgnoreCase));
                        if (u is not null)
                            return u;
                    }
                }
            }

            return null;
        }

        // Reached only with a non-empty domain part, since an empty one was rewritten above.
        if (bsIdx > 0)
        {
            var domPart = t[..bsIdx].Trim();
            var userPart = t[(bsIdx + 1)..].Trim().ToLowerInvariant();
            // Guards the trimmed parts again; the earlier rewrite already excluded both cases.
            if (domPart.Length == 0 || userPart.Length == 0)
                return null;

            // The whole "corp\jdoe" form is tried first as a linked login name.
            var idxAfterSlash = Index();
            if (idxAfterSlash.ByLogin.TryGetValue(lower, out var slashWhole))
                return await store.GetPrincipalByIdAsync(slashWhole, ct).ConfigureAwait(false);

            // The domain prefix is only resolved when both username login and domain-username
            // login are allowed.
            if (pol.AllowUsernameLogin && pol.AllowDomainUsernameLogin)
            {
                var domains = (await store.ListDomainsAsync(cancellationToken: ct).ConfigureAwait(false))
                    .Where(d => d.IsActive).ToList();
                // The prefix can be a NetBIOS name, a domain name or a derived short name;
                // ambiguity yields null.
                var match = ResolveDomainForExchangePrefix(domPart, domains);
                if (match is not null)
                {
                    var canonicalDomId = match.PrimaryDomainId ?? match.Id;
                    // Collects the matched domain and its aliases, for the address lookups below.
                    var familyDomains = domains.Where(d =>
                        (d.PrimaryDomainId ?? d.Id) == canonicalDomId).ToList();
                    var userList = await store.ListPrincipalsAsync(match.TenantId, canonicalDomId, false, ct)
                        .ConfigureAwait(false);
                    // A local username within the family takes priority over addresses.
                    var byFamilyName = userList.FirstOrDefault(u =>
                        u.IsActive && u.DeletedAtUtc is null && u.Type == PrincipalType.User
                        && string.Equals(GetLocalUsername(u.Id), userPart, StringComparison.OrdinalIgnoreCase));
                    if (byFamilyName is not null)
                        return byFamilyName;

                    // Then "jdoe@<each family domain>" in list order; the first active user
                    // account wins.
                    foreach (var fd in familyDomains)
                    {
                        var addr = await store.GetPrincipalByAddressAsync(userPart + "@" + fd.Name, ct)
                            .ConfigureAwait(false);
                        if (addr is not null && addr.IsActive && addr.DeletedAtUtc is null
                            && addr.Type == PrincipalType.User)
                            return addr;
                    }
                }
            }

            // Rückfall: SSO-Login-Name des Benutzer-Teils (Teil nach dem Backslash)
            if (idxAfterSlash.ByLogin.TryGetValue(userPart, out var dept))
                return await store.GetPrincipalByIdAsync(dept, ct).ConfigureAwait(false);
            // Backslash form without a match: both the whole and the bare login-name lookups
            // already ran.
            return null;
        }

        // Bare name without '@' or '\': a linked login name such as a sAMAccountName is tried
        // first, even when username login is off.
        var idx = Index();
        if (idx.ByLogin.TryGetValue(lower, out var pid))
            return await store.GetPrincipalByIdAsync(pid, ct).ConfigureAwait(false);

        // Local usernames are searched across all domains, so they count only when username login
        // is allowed.
        if (!pol.AllowUsernameLogin)
            return null;
        // Kurzform ohne Domain: nur über den lokalen Benutzernamen; mehrdeutige Treffer werden abgelehnt
        var candidateIds = _config.Current.LocalUsernames
            .Where(kv => string.Equals(kv.Value, lower, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key)
            .ToList();
        // No principal has this username anywhere.
        if (candidateIds.Count == 0)
            return null;
        // Candidates that are missing, inactive, deleted or not user accounts are dropped before
        // the uniqueness test.
        var activeMatches = new List<Principal>(candidateIds.Count);
        foreach (var candidateId in candidateIds)
        {
            var candidate = await store.GetPrincipalByIdAsync(candidateId, ct).ConfigureAwait(false);
            if (candidate is not null && candidate.IsActive && candidate.DeletedAtUtc is null
                && candidate.Type == PrincipalType.User)
                activeMatches.Add(candidate);
        }
        // Two live users named "jdoe" in different domains give 2 matches, so the result is null.
        return activeMatches.Count == 1 ? activeMatches[0] : null;
    }

    /// <summary>
    /// Domain zum Präfix vor dem Backslash: ein konfigurierter NetBIOS-Name (case-insensitiv)
    /// gewinnt vor dem Domainnamen und dem aus dem DNS-Namen abgeleiteten Kurznamen.
    /// Mehrdeutige Treffer über verschiedene Domain-Familien ergeben null.
    /// </summary>
    private MailDomain? ResolveDomainForExchangePrefix(
        string domPart, IReadOnlyList<MailDomain> activeDomains)
    {
        // Tier 1: a configured NetBIOS name matching case-insensitively.
        var byConfigured = activeDomains.Where(d =>
        {
            var n = GetDomainPolicy(d.Id).NetBiosName;
            return !string.IsNullOrWhiteSpace(n) && string.Equals(n, domPart, StringComparison.OrdinalIgnoreCase);
        }).ToList();
        // Configured matches end the search. If they span more than one family, the result is null
        // and the name and derived tiers are not tried.
        if (byConfigured.Count > 0)
        {
            // Two aliases of one family named "CORP" count as one family, and the first matching
            // domain is returned.
            var fams = byConfigured.Select(d => d.PrimaryDomainId ?? d.Id).Distinct().ToList();
            return fams.Count == 1 ? byConfigured[0] : null;
        }

        // Tier 2: the full domain name, where the first active match wins.
        var byName = activeDomains.FirstOrDefault(d =>
            string.Equals(d.Name, domPart, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
            return byName;

        // Tier 3: the derived short name, but only for domains without a configured name.
        // "corp.example.org" matches "CORP" unless a NetBIOS name is set for it.
        var byDerived = activeDomains.Where(d =>
            string.IsNullOrWhiteSpace(GetDomainPolicy(d.Id).NetBiosName)
            && string.Equals(DeriveDefaultDomainShortName(d.Name), domPart, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byDerived.Count > 0)
        {
            var fams = byDerived.Select(d => d.PrimaryDomainId ?? d.Id).Distinct().ToList();
            return fams.Count == 1 ? byDerived[0] : null;
        }

        return null;
    }

    // ---------------------------------------------------------------- Kerberos / offline_access

    public KerberosSettings Kerberos => _config.Current.Kerberos ?? new KerberosSettings();

    /// <summary>
    /// A missing OAuth section reads as default settings; like Kerberos, this is not written back.
    /// </summary>
    public OAuthServerSettings OAuth => _config.Current.OAuth ?? new OAuthServerSettings();

    /// <summary>
    /// Speichert die Kerberos-konfiguration. <c>keytab == null</c> bedeutet „unverändert",
    /// leeres Array löscht das Keytab.
    /// </summary>
    public async Task SaveKerberosAsync(KerberosSettings settings, byte[]? keytab,
        CancellationToken ct = default)
    {
        // The current settings, or defaults when none exist, supply the values kept when the
        // keytab is unchanged.
        var existing = Kerberos;
        // The keytab is stored as Base64 text encrypted under SecretPurpose: null keeps, an empty
        // array clears, any other value replaces.
        settings.KeytabProtected = keytab is null
            ? existing.KeytabProtected
            : keytab.Length == 0
                ? null
                : await _keyring.ProtectAsync(
                    SecretPurpose, Convert.ToBase64String(keytab), ct).ConfigureAwait(false);
        // Keytab metadata follows the same tri-state. On a new upload, the entries and upload time
        // come from the settings argument as given.
        if (keytab is null)
        {
            settings.KeytabEntries = existing.KeytabEntries;
            settings.KeytabUploadedUtc = existing.KeytabUploadedUtc;
        }
        else if (keytab.Length == 0)
        {
            settings.KeytabEntries = [];
            settings.KeytabUploadedUtc = null;
        }
        // The whole Kerberos section is replaced by the argument, including fields the caller did
        // not set.
        settings.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await _config.UpdateAsync(s =>
        {
            s.Kerberos = settings;
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Entpacktes Keytab (roh) — null wenn keins hinterlegt.</summary>
    public async Task<byte[]?> GetKeytabAsync(CancellationToken ct = default)
    {
        // Reverses SaveKerberosAsync: decrypt to Base64, then decode to the raw keytab bytes.
        var b64 = await _keyring.UnprotectAsync(SecretPurpose, Kerberos.KeytabProtected, ct)
            .ConfigureAwait(false);
        // No stored keytab yields null rather than an empty array.
        return b64 is null ? null : Convert.FromBase64String(b64);
    }

    /// <summary>
    /// Replaces the whole OAuth section and stamps the update time on the passed object.
    /// </summary>
    public async Task SaveOAuthAsync(OAuthServerSettings settings, CancellationToken ct = default)
    {
        settings.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await _config.UpdateAsync(s =>
        {
            s.OAuth = settings;
            return s;
        }, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- Links

    public PrincipalIdentityLink? GetLink(Guid principalId) =>
        _links.Current.Links.TryGetValue(principalId, out var l) ? l : null;

    /// <summary>
    /// Linear scan over all links of the current snapshot.
    /// </summary>
    public IReadOnlyList<PrincipalIdentityLink> LinksOfSource(Guid sourceId) =>
        _links.Current.Links.Values.Where(l => l.SourceId == sourceId).ToArray();

    /// <summary>
    /// Live view of the current snapshot's link values.
    /// </summary>
    public IReadOnlyCollection<PrincipalIdentityLink> AllLinks => _links.Current.Links.Values;

    /// <summary>
    /// Index keys are "&lt;sourceId N&gt;|&lt;lower-cased external id&gt;", so external id matching
    /// ignores case.
    /// </summary>
    public PrincipalIdentityLink? FindByExternalId(Guid sourceId, string externalId) =>
        Index().ByExternal.TryGetValue(sourceId.ToString("N") + "|" + externalId.ToLowerInvariant(), out var pid)
            ? GetLink(pid) : null;

    /// <summary>
    /// Reverse-Lookup: sAMAccountName / DOMAIN\account / UPN → verknüpfter
    /// Principal. Der lokale Benutzername (<see cref="SetLocalUsernameAsync"/>) wird
    /// hier bewusst nicht berücksichtigt.
    /// </summary>
    public Guid? FindPrincipalByLoginName(string loginName)
        => FindPrincipalByLoginName(loginName, allowBareNameFallback: true);

    /// <summary>
    /// Wie <see cref="FindPrincipalByLoginName(string)"/>; ohne <paramref name="allowBareNameFallback"/>
    /// zählen nur vollständige Login-Namen, nicht der nackte Benutzername nach dem Backslash.
    /// </summary>
    public Guid? FindPrincipalByLoginName(string loginName, bool allowBareNameFallback)
    {
        // Login names compare case-insensitively because the index stores lower-cased keys.
        var key = loginName.Trim().ToLowerInvariant();
        // Whitespace-only input resolves to nothing.
        if (key.Length == 0) return null;
        var idx = Index();
        // Duplicate login names across links resolve to whichever link the index added first.
        if (idx.ByLogin.TryGetValue(key, out var pid))
            return pid;

        // Fallback auf den „nackten" Benutzernamen (Teil nach dem ersten '\'),
        // falls nur sAMAccountName/UPN als Login-Name verknüpft ist.
        if (allowBareNameFallback)
        {
            // "CORP\jdoe" falls back to "jdoe"; bs > 0 excludes a leading backslash.
            var bs = key.IndexOf('\\');
            // Only the part after the first backslash is tried.
            if (bs > 0 && idx.ByLogin.TryGetValue(key[(bs + 1)..], out pid))
                return pid;
        }

        return null;
    }

    /// <summary>
    /// Empty input skips the cluster write.
    /// </summary>
    public async Task UpsertLinksAsync(IReadOnlyCollection<PrincipalIdentityLink> links,
        CancellationToken ct = default)
    {
        if (links.Count == 0)
            return;
        // Keyed by principal id, so each principal holds at most one link and a later link
        // replaces an earlier one.
        await _links.UpdateAsync(s =>
        {
            foreach (var l in links)
                s.Links[l.PrincipalId] = l;
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Entfernt die Verknüpfung (Konto wird lokal → manuell löschbar).</summary>
    public async Task RemoveLinkAsync(Guid principalId, CancellationToken ct = default)
    {
        // Skips the write for unlinked principals.
        if (GetLink(principalId) is null)
            return;
        // The principal's SSO bindings go with the link, so an OIDC subject no longer maps to the
        // now local account.
        await _links.UpdateAsync(s =>
        {
            s.Links.Remove(principalId);
            // Keys are collected with ToArray before removal because the dictionary is being
            // modified.
            foreach (var k in s.SsoBindings.Where(kv => kv.Value == principalId).Select(kv => kv.Key).ToArray())
                s.SsoBindings.Remove(k);
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Subject-Bindung (OIDC) — sourceId+sub → Principal.</summary>
    public Guid? GetSsoBinding(Guid sourceId, string subject) =>
        _links.Current.SsoBindings.TryGetValue(sourceId.ToString("N") + "|" + subject, out var p) ? p : null;

    /// <summary>
    /// Scans all bindings; true if any source subject is bound to this principal.
    /// </summary>
    public bool HasAnySsoBinding(Guid principalId) =>
        _links.Current.SsoBindings.Values.Contains(principalId);

    /// <summary>
    /// One subject maps to one principal; binding it again to another principal overwrites the old
    /// binding.
    /// </summary>
    public async Task BindSsoSubjectAsync(Guid sourceId, string subject, Guid principalId,
        CancellationToken ct = default)
    {
        // The subject is used as given, so subject matching is case-sensitive, unlike external
        // ids.
        var k = sourceId.ToString("N") + "|" + subject;
        // An identical binding skips the cluster write.
        if (_links.Current.SsoBindings.TryGetValue(k, out var existing) && existing == principalId)
            return;
        await _links.UpdateAsync(s =>
        {
            s.SsoBindings[k] = principalId;
            return s;
        }, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- Sync-Ergebnisse

    public LdapSyncStatus? GetSyncStatus(Guid sourceId) =>
        _links.Current.SyncStatus.TryGetValue(sourceId, out var s) ? s : null;

    /// <summary>
    /// Atomarer Sync-Commit: Links + Kontakte + Status + Log-Eintrag in EINEM
    /// persistierten (und an Knoten verteilten) Zustand — kein Partial-Sync bei Fehlern.
    /// </summary>
    public async Task CommitSyncAsync(Guid sourceId,
        IReadOnlyCollection<PrincipalIdentityLink> links,
        IReadOnlyList<ExternalContact>? contacts, LdapSyncStatus? status,
        IdentitySyncLogEntry? log, CancellationToken ct = default)
    {
        // Everything happens in one UpdateAsync callback, so links, contacts, status and log land
        // in a single state write.
        await _links.UpdateAsync(s =>
        {
            foreach (var l in links)
                s.Links[l.PrincipalId] = l;
            // Null contacts keep the existing ones, while an empty list removes all contacts of
            // this source.
            if (contacts is not null)
            {
                s.Contacts.RemoveAll(c => c.SourceId == sourceId);
                s.Contacts.AddRange(contacts);
            }
            // Null status keeps the previous sync status.
            if (status is not null)
                s.SyncStatus[sourceId] = status;
            if (log is not null)
            {
                s.Log.Add(log);
                // Drops the oldest entries in insertion order; with 301 entries, one is removed
                // and 300 remain.
                if (s.Log.Count > MaxLogEntries)
                    s.Log.RemoveRange(0, s.Log.Count - MaxLogEntries);
            }
            return s;
        }, ct).ConfigureAwait(false);
        // The directory is only invalidated locally when contacts changed; remote nodes invalidate
        // through the link listener.
        if (contacts is not null)
            _directory?.Invalidate();
    }

    /// <summary>
    /// Uses the commit path with no links, contacts or status, so only the log entry is appended
    /// and trimmed.
    /// </summary>
    public Task AppendLogAsync(IdentitySyncLogEntry entry, CancellationToken ct = default) =>
        CommitSyncAsync(entry.SourceId, [], null, null, entry, ct);

    /// <summary>
    /// Newest first. take is clamped to 1..300, so 0 returns one entry and 500 returns at most 300.
    /// </summary>
    public IReadOnlyList<IdentitySyncLogEntry> ListLog(Guid? tenantId, Guid? sourceId, int take = 100) =>
        _links.Current.Log
            .Where(l => (tenantId is null || l.TenantId == tenantId)
                && (sourceId is null || l.SourceId == sourceId))
            .OrderByDescending(l => l.StartedAtUtc)
            .Take(Math.Clamp(take, 1, MaxLogEntries)).ToArray();

    /// <summary>
    /// Linear filter over all synced contacts of the current snapshot.
    /// </summary>
    public IReadOnlyList<ExternalContact> ContactsOf(Guid sourceId) =>
        _links.Current.Contacts.Where(c => c.SourceId == sourceId).ToArray();

    /// <summary>
    /// Adressbuch-Kontakte des Mandanten aus seinen aktiven Quellen, als
    /// DirectoryEntry-Shape für den DirectoryService.
    /// </summary>
    private IReadOnlyList<DirectoryEntry> ContactEntriesForTenant(Guid tenantId)
    {
        // Contacts of disabled sources stay stored but are hidden from the directory.
        var enabled = _config.Current.Sources
            .Where(s => s.Enabled && s.TenantId == tenantId)
            .Select(s => s.Id).ToHashSet();
        // A tenant without enabled sources short-circuits to an empty list.
        if (enabled.Count == 0)
            return [];
        // Each contact becomes a "contact" entry whose id is derived by ContactPrincipalId, so it
        // stays the same across syncs.
        return _links.Current.Contacts
            .Where(c => c.TenantId == tenantId && enabled.Contains(c.SourceId))
            .Select(c => new DirectoryEntry(ContactPrincipalId(c), c.Email, c.DisplayName,
                "contact", c.Department, c.Phone, c.Title, c.Company, null))
            .ToArray();
    }

    /// <summary>Stabile pseudo-Principal-Id eines Kontakts (deterministisch aus Quelle+externem Id).</summary>
    public static Guid ContactPrincipalId(ExternalContact c)
    {
        // Hashes "<sourceId N>|<externalId>". The external id is not lower-cased here, so
        // different casing gives a different id.
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            c.SourceId.ToString("N") + "|" + c.ExternalId));
        // The first 16 of the 32 hash bytes form the Guid, so the same source and external id
        // always give the same id.
        return new Guid(bytes.AsSpan(0, 16));
    }

    /// <summary>
    /// The file name depends only on the principal id; the extension is fixed regardless of the
    /// image bytes.
    /// </summary>
    public string PhotoPath(Guid principalId) =>
        Path.Combine(_photoDir, principalId.ToString("N") + ".jpg");

    /// <summary>
    /// Writes or deletes the principal's photo file. The result is the lowercase hex SHA-256 of the
    /// bytes, or null after a delete.
    /// </summary>
    public async Task<string?> SavePhotoAsync(Guid principalId, byte[]? photo,
        CancellationToken ct = default)
    {
        var path = PhotoPath(principalId);
        // Null or empty means remove; a missing file is not an error.
        if (photo is null || photo.Length == 0)
        {
            if (File.Exists(path))
                File.Delete(path);
            return null;
        }
        // Creates the photo directory on first use; existing files are overwritten.
        Directory.CreateDirectory(_photoDir);
        await File.WriteAllBytesAsync(path, photo, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(SHA256.HashData(photo));
    }

    /// <summary>Quelle des Kontos (null = lokal).</summary>
    public (PrincipalIdentityLink? Link, IdentitySource? Source) Resolve(Guid principalId)
    {
        // Returns (null, null) for local accounts, and (link, null) when the linked source no
        // longer exists.
        var link = GetLink(principalId);
        return (link, link is null ? null : GetSource(link.SourceId));
    }

    /// <summary>
    /// SCIM links count as managed even without a source; other links only while their source
    /// exists and is enabled.
    /// </summary>
    public bool IsManaged(Guid principalId)
    {
        var (link, source) = Resolve(principalId);
        // An LDAP link whose source is disabled is not managed, so admins may edit that account
        // freely.
        return link is not null && (link.Kind == "scim" || source is { Enabled: true });
    }

    // ---------------------------------------------------------------- Enforcement

    /// <summary>Admin-PATCH-Ergebnis eines verwalteten Kontos: verwaltete Felder zurück, Sperre der Quelle beibehalten.</summary>
    public Principal ApplyAdminGuard(Principal? existing, Principal updated)
    {
        // Unknown or unmanaged accounts keep every admin change.
        if (existing is null || !IsManaged(existing.Id))
            return updated;
        // IsManaged returned true, which requires a link, so the null-forgiving operator holds
        // here.
        var link = GetLink(existing.Id)!;
        // The account stays active only if the admin keeps it active, the source has not disabled
        // it, and it is not marked missing; the admin cannot reactivate it against the source.
        var stayLocked = updated.IsActive && !link.SourceDisabled && link.MissingSinceUtc is null;
        // Name, display name and type always revert. The password is only accepted from the admin
        // for SCIM links.
        return updated with
        {
            Name = existing.Name,
            DisplayName = existing.DisplayName,
            PasswordPhc = link.Kind == "scim" ? updated.PasswordPhc : existing.PasswordPhc,
            IsActive = stayLocked,
            // der Kontotyp bleibt der gespeicherte
            Type = existing.Type,
        };
    }

    // ---------------------------------------------------------------- Beschreibung

    public IdentityDescription Describe(Principal p)
    {
        // Same managed rule as IsManaged, evaluated on one Resolve result.
        var (link, source) = Resolve(p.Id);
        var policy = GetDomainPolicy(p.DomainId);
        var managed = link is not null && (link.Kind == "scim" || (source is { Enabled: true }));
        // A tenant admin without a link is treated as the genesis admin and always keeps local
        // password access.
        var genesis = link is null && p.Role == AdminRole.TenantAdmin;
        var kind = managed ? link!.Kind : "local";
        // Only LDAP and OIDC links enforce SSO; SCIM-managed accounts keep the domain policy for
        // local passwords.
        var ssoEnforced = managed && kind is "ldap" or "oidc";
        // Distribution lists get the group field set, LDAP gets its own set, OIDC gets the SCIM
        // set, and SCIM links get the SCIM set minus "password".
        string[] fields = managed
            ? p.Type is PrincipalType.DistributionList
                ? ManagedFields.Group
                : kind == "ldap"
                    ? ManagedFields.Ldap
                    : kind == "oidc"
                        ? ManagedFields.Scim
                        : [.. ManagedFields.Scim.Where(f => f != "password")]
            : [];
        // Genesis-Admin nie gesperrt
        var webAllowed = genesis || (!ssoEnforced && policy.AllowLocalPasswordWeb);
        // Example: a local user in a domain that allows web passwords but not protocol passwords
        // gets web true and protocols false.
        var protocolsAllowed = genesis || (!ssoEnforced && policy.AllowLocalPasswordProtocols);
        // OAuth is allowed for OIDC-managed accounts, or when SSO is not enforced and local
        // protocol passwords are off; in the example above, OAuth is true.
        var oauthAllowed = (managed && kind == "oidc") || (!ssoEnforced && !protocolsAllowed);
        // Local accounts report the source name "evribex"; a SCIM link without a source reports
        // "SCIM".
        return new IdentityDescription(
            kind, managed ? link!.SourceId : null,
            !managed ? "evribex" : source?.Name ?? (kind == "scim" ? "SCIM" : kind),
            source?.Oidc?.Provider ?? source?.Ldap?.Template,
            managed ? link!.ExternalId : null,
            fields, ssoEnforced, webAllowed, protocolsAllowed, oauthAllowed, genesis,
            link?.LastSyncedUtc, link?.MissingSinceUtc, link?.PendingDecision ?? false,
            link?.SourceDisabled ?? false);
    }

    // ---------------------------------------------------------------- interne Helfer

    private LinkIndex Index()
    {
        // The index is cached per snapshot and rebuilt whenever _links.Current is a different
        // object from the one it was built from.
        var state = _links.Current;
        var idx = _index;
        // Reference equality is the cache test, so the state contents are never compared.
        if (idx is not null && ReferenceEquals(idx.State, state))
            return idx;

        // Both maps are rebuilt from scratch, with keys lower-cased to match the lookups.
        var byExternal = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var byLogin = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // One pass over all links fills both maps.
        foreach (var l in state.Links.Values)
        {
            // Links without an external id are missing from the external map but can still be
            // found by login name.
            if (!string.IsNullOrEmpty(l.ExternalId))
                byExternal[l.SourceId.ToString("N") + "|" + l.ExternalId.ToLowerInvariant()] = l.PrincipalId;
            // TryAdd keeps the first principal for a duplicate login name; the external map keeps
            // the last.
            foreach (var name in l.LoginNames)
                byLogin.TryAdd(name.ToLowerInvariant(), l.PrincipalId);
        }
        // The new index replaces the cached one without locking; readers get either the old or the
        // new index object.
        idx = new LinkIndex(state, byExternal, byLogin);
        _index = idx;
        return idx;
    }

    /// <summary>
    /// Pairs the two maps with the snapshot they were built from, which is what the cache check
    /// compares.
    /// </summary>
    private sealed record LinkIndex(IdentityLinkState State,
        Dictionary<string, Guid> ByExternal, Dictionary<string, Guid> ByLogin);
}
