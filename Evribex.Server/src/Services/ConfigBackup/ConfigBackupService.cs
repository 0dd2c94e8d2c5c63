/*
 * Captures the server's configuration, or one tenant's, into versioned ZIP packages under the data
 * directory, compares two packages and restores chosen sections from one. CaptureAsync builds an
 * in-memory Package. Seal encrypts its secret bundle under a random data key and records file
 * digests, WriteZip stores it, and ReadPackage reads it back with size, name and checksum checks.
 * RestoreAsync picks sections, opens secrets, writes a safety snapshot, then applies
 * configuration, DKIM keys, passwords, Sieve scripts, API keys and certificates in that order.
 * State and licence files are only staged, and ApplyPendingFileRestore copies them in at the next
 * start.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Tls;
using Evribex.Server.Endpoints;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Storage;
using Evribex.Storage.Caching;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Restorable configuration backups in the data directory (<c>config-backup/versions/</c>).
/// A backup is a ZIP that reuses the configuration-as-code marshaller (<c>config/*.yaml</c>,
/// apiVersion evribex/v1), adds the state files without secrets in
/// <c>server/</c> and <c>sieve/</c>, and keeps DKIM keys, password hashes, certificates, API
/// key hashes and secret settings in <c>secrets.enc</c> (AES-256-GCM). Restore shows a diff
/// before touching the state and writes a pre-restore safety snapshot first.
/// </summary>
public sealed partial class ConfigBackupService
{
    /// <summary>
    /// Value of the manifest's Format field. ReadPackage rejects a package with any other value,
    /// and ReadManifest treats such a file as not a backup, so ListCore hides it.
    /// </summary>
    public const string FormatName = "evribex-config-backup";

    /// <summary>
    /// Pseudo-id for the live state. LoadForAsync captures a fresh snapshot for it, so DiffAsync
    /// can compare a stored version against the present configuration, while RestoreAsync refuses
    /// it as a restore source.
    /// </summary>
    public const string CurrentId = "current";

    /// <summary>
    /// Shared byte budget for one package, 256 MiB (268,435,456 bytes). ImportAsync stops buffering
    /// an upload above it, and ReadPackage applies it to the sum of all decompressed entries, not
    /// to each entry alone.
    /// </summary>
    private const long MaxPackageBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Upper bound on ZIP entries that ReadPackage accepts. It is checked before any entry is
    /// decompressed, so a package with a huge entry list is rejected cheaply.
    /// </summary>
    private const int MaxEntries = 5000;

    /// <summary>Per-tenant quotas.</summary>
    public const int MaxTenantVersions = 50;

    /// <summary>
    /// Combined size of the stored tenant-scoped backups of one tenant, 100 MiB. ImportAsync adds
    /// the upload to the sizes ListCore reports and refuses the import when the sum would exceed
    /// it, for example 98 MiB stored plus a 3 MiB upload.
    /// </summary>
    public const long MaxTenantBytes = 100L * 1024 * 1024;

    /// <summary>
    /// ZIP entry name of the second encrypted bundle in tenant backups. The name is also part of
    /// that bundle's associated data, so the ciphertext only opens together with this name and the
    /// package id.
    /// </summary>
    internal const string ServerOnlyFile = "secrets-server.enc";

    /// <summary>
    /// Fallback lifetime of staged files when pending.json has no ExpiresUtc value; Pending and the
    /// start-up apply both use it.
    /// </summary>
    internal const int DefaultPendingExpiryHours = 24;

    /// <summary>
    /// The start-up report is written to the config-backup root rather than into pending-restore,
    /// because ApplyPendingFileRestore deletes that directory right after writing the report.
    /// </summary>
    private const string PendingReportFile = "pending-restore-report.json";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serialize
    /// and read manifests, bundles, settings and pending files, so changing them changes the stored
    /// format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static readonly Regex IdPattern = IdRegex();

    /// <summary>
    /// IMailStore, ConfigAsCodeService and the optional helpers (audit writer, cache, SNI selector,
    /// cluster coordinator) are resolved from this provider at each use. Optional ones are skipped
    /// when they are not registered.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<ConfigBackupService> _logger;
    private readonly string _dataDirectory;
    /// <summary>
    /// All storage lives below the config-backup directory: versions holds one id.zip per backup,
    /// settings.json holds the key and retention settings, and pending-restore holds the files
    /// staged for the next start.
    /// </summary>
    private readonly string _root;
    private readonly string _versionsDir;
    private readonly string _settingsPath;
    private readonly string _pendingDir;
    /// <summary>
    /// Directory that holds appsettings.json. When it is null, captures leave the
    /// install/appsettings.json bundle entry out.
    /// </summary>
    private readonly string? _contentRoot;
    /// <summary>
    /// Serializes settings updates, key setup, backup creation, import, deletion and restore. The
    /// semaphore is not re-entrant, so code that holds it must not call CreateAsync or any other
    /// method that takes it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Settings cache. The first GetSettings call fills it and SaveSettingsAsync replaces it, so
    /// later edits of settings.json on disk are not picked up by this instance.
    /// </summary>
    private ConfigBackupSettings? _settings;
    /// <summary>
    /// UTC ticks of the first change noted since the last automatic snapshot began, or 0 when no
    /// change is pending. NoteConfigChange can run on any thread, so it is only read and written
    /// through Interlocked.
    /// </summary>
    private long _dirtySinceTicks;
    /// <summary>
    /// Creation time of the last automatic after-change snapshot. It stays null until
    /// RunDebouncedSnapshotAsync derives it from the stored versions or records a run.
    /// </summary>
    private DateTimeOffset? _lastAutoUtc;

    /// <summary>
    /// Only computes paths and creates no directory. Each writer (SaveSettingsAsync, CreateAsync,
    /// ImportAsync, staging) creates the directories it needs.
    /// </summary>
    public ConfigBackupService(
        IServiceProvider services,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storage,
        ILogger<ConfigBackupService> logger,
        string? contentRoot = null)
    {
        _services = services;
        _logger = logger;
        _dataDirectory = storage.Value.DataDirectory;
        _root = Path.Combine(_dataDirectory, "config-backup");
        _versionsDir = Path.Combine(_root, "versions");
        _settingsPath = Path.Combine(_root, "settings.json");
        _pendingDir = Path.Combine(_root, "pending-restore");
        _contentRoot = contentRoot;
    }

    // ---------------------------------------------------------------------
    // Identifiers and settings
    // ---------------------------------------------------------------------

    public static bool IsValidId(string? id) => id is not null && IdPattern.IsMatch(id);

    /// <summary>
    /// Accepted id shape: eight digits, 'T', six digits, 'Z', a dash and six lowercase hex digits,
    /// which is exactly what NewId produces. The shape admits no separator or dot, so PathOf cannot
    /// leave the versions directory for an id that passes.
    /// </summary>
    [GeneratedRegex("^[0-9]{8}T[0-9]{6}Z-[0-9a-f]{6}$")]
    private static partial Regex IdRegex();

    /// <summary>
    /// Returns the cached settings and loads settings.json only on first use. A missing or
    /// unreadable file yields defaults, which are cached too, so the file is not read again until
    /// SaveSettingsAsync replaces it. Callers that change settings take _lock themselves, because
    /// this method does not.
    /// </summary>
    public ConfigBackupSettings GetSettings()
    {
        if (_settings is not null)
        {
            return _settings;
        }

        try
        {
            if (File.Exists(_settingsPath))
            {
                _settings = JsonSerializer.Deserialize<ConfigBackupSettings>(File.ReadAllText(_settingsPath), Json);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Configuration backup settings unreadable; defaults are used");
        }

        return _settings ?? (_settings = new ConfigBackupSettings());
    }

    /// <summary>
    /// Writes a .tmp sibling and renames it over settings.json, so the file is replaced by a rename
    /// instead of being rewritten in place. The cache is updated only after the move succeeds.
    /// </summary>
    private async Task SaveSettingsAsync(ConfigBackupSettings s, CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        var tmp = _settingsPath + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(s, Json), ct);
        File.Move(tmp, _settingsPath, overwrite: true);
        _settings = s;
    }

    /// <summary>
    /// Applies only the arguments that have a value and clamps each one: keepLast 1–1000,
    /// keepDailyDays 0–3650, debounceMinutes 1–1440, pendingExpiryHours 1–720. For example keepLast
    /// 0 is stored as 1, and debounceMinutes 5000 as 1440. The cached object is changed in place,
    /// then saved and audited with the resulting values.
    /// </summary>
    public async Task<ConfigBackupSettings> UpdateSettingsAsync(
        Principal caller,
        int? keepLast,
        int? keepDailyDays,
        bool? autoAfterChanges,
        int? debounceMinutes,
        bool? autoBeforeUpdate,
        CancellationToken ct,
        int? pendingExpiryHours = null)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var s = GetSettings();
            if (keepLast.HasValue)
            {
                s.KeepLast = Math.Clamp(keepLast.Value, 1, 1000);
            }

            if (keepDailyDays.HasValue)
            {
                s.KeepDailyDays = Math.Clamp(keepDailyDays.Value, 0, 3650);
            }

            if (autoAfterChanges.HasValue)
            {
                s.AutoAfterChanges = autoAfterChanges.Value;
            }

            if (debounceMinutes.HasValue)
            {
                s.DebounceMinutes = Math.Clamp(debounceMinutes.Value, 1, 1440);
            }

            if (autoBeforeUpdate.HasValue)
            {
                s.AutoBeforeUpdate = autoBeforeUpdate.Value;
            }

            if (pendingExpiryHours.HasValue)
            {
                s.PendingExpiryHours = Math.Clamp(pendingExpiryHours.Value, 1, 720);
            }

            await SaveSettingsAsync(s, ct);
            await AuditAsync(
                caller,
                "config.backup.settings",
                "settings",
                $"keepLast {s.KeepLast}, keepDailyDays {s.KeepDailyDays}, afterChanges {s.AutoAfterChanges} ({s.DebounceMinutes} min), beforeUpdate {s.AutoBeforeUpdate}, staged files expire after {s.PendingExpiryHours} h",
                ok: true,
                null,
                ct);
            return s;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Creates backup encryption keys and sets the backup passphrase (authentication
    /// of every later backup). Replacing an existing key only affects new backups. Returns the
    /// recovery key (shown once, only for <paramref name="mode"/> recovery-key).
    /// </summary>
    public async Task<(string? RecoveryKey, string? Error)> SetupKeyAsync(
        Principal caller,
        string mode,
        string? passphrase,
        CancellationToken ct)
    {
        // In recovery-key mode the generated key itself is the passphrase that seals the private
        // key, and it is returned so the caller can show it. Passphrase mode returns null in its
        // place.
        string? recovery = null;
        string pass;
        switch (mode)
        {
            case "passphrase":
                // The length is checked after trimming, so twelve characters padded by spaces
                // fail. The untrimmed text is what seals the key, and it must be given the same
                // way on restore.
                if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Trim().Length < 12)
                {
                    return (null, "The passphrase needs at least 12 characters.");
                }

                pass = passphrase;
                break;
            case "recovery-key":
                recovery = ConfigBackupCrypto.NewRecoveryKey();
                pass = recovery;
                break;
            default:
                return (null, "mode must be 'passphrase' or 'recovery-key'.");
        }

        // The key pair is generated before the lock is taken, so only the settings update runs
        // under it. The private key is kept only in sealed form.
        var (pub, sealedPk, keyId) = ConfigBackupCrypto.NewKeyPair(pass);
        await _lock.WaitAsync(ct);
        try
        {
            var s = GetSettings();
            s.PublicKey = pub;
            s.SealedPrivateKey = sealedPk;
            s.KeyId = keyId;
            s.KeyMode = mode;
            s.KeyCreatedUtc = DateTimeOffset.UtcNow;
            s.KeyCreatedBy = caller.Name;
            await SaveSettingsAsync(s, ct);
        }
        finally
        {
            _lock.Release();
        }

        await AuditAsync(caller, "config.backup.key", keyId, "backup key set up (" + mode + ")", ok: true, null, ct);
        return (recovery, null);
    }

    // ---------------------------------------------------------------------
    // Snapshot capture
    // ---------------------------------------------------------------------

    [GeneratedRegex("(secret|passw|token|apikey|api_key|privatekey|private_key|credential|protected|licensekey|bindpw)", RegexOptions.IgnoreCase)]
    private static partial Regex SecretNameRegex();

    /// <summary>
    /// Actor for automatic snapshots and the start-up audit entry. Its name, "system", appears as
    /// CreatedBy and in audit records.
    /// </summary>
    public static readonly Principal SystemActor =
        new() { TenantId = Guid.Empty, Name = "system", Role = AdminRole.ServerAdmin, DisplayName = "System" };

    /// <summary>
    /// State files copied from the data directory in server-scope backups, as relative paths with
    /// '/' separators. The same list is the allow-list for staging and for the start-up apply, so a
    /// file missing here is neither captured nor restored.
    /// </summary>
    internal static readonly string[] StateFiles =
    {
        "acme-settings.json",
        "api-key-scopes.json",
        "booking-settings.json",
        "calendar-settings.json",
        "directory-settings.json",
        "dns-failover.json",
        "file-external-mounts.json",
        "file-storage-policy.json",
        "identity-sources.json",
        "logging-settings.json",
        "mail-crypto-policy.json",
        "mapi-settings.json",
        "microsoft-cloud-guard.json",
        "mta-filters.json",
        "network-settings.json",
        "nis2-governance.json",
        "node-helo.json",
        "notification-settings.json",
        "online-archive.json",
        "ops-alerts.json",
        "pop3-settings.json",
        "public-folders.json",
        "reputation-shield.json",
        "rooms.json",
        "session-policy.json",
        "sharing-grants.json",
        "smtp-queue-settings.json",
        "spamguard-settings.json",
        "transactional-send-policy.json",
        "transport-security-settings.json",
        "update-settings.json",
        "webhooks.json",
        "webmail-hosts.json",
        "secureshare/secureshare-policy.json",
        "secureshare/secureshare-overrides.json",
        "config-as-code-state.json",
        "server-secret.key",
    };

    /// <summary>
    /// These files go to the encrypted bundle without the content scan that ContainsSecrets
    /// performs on the other state files.
    /// </summary>
    private static readonly HashSet<string> AlwaysSecretFiles = new(StringComparer.Ordinal)
    {
        "config-as-code-state.json",
        "server-secret.key",
    };

    /// <summary>
    /// Licence files. They are captured only into the encrypted bundle and restored only through
    /// the licence section.
    /// </summary>
    internal static readonly string[] LicenceFiles =
    {
        "license-token.txt",
        "deployment-id.txt",
        "license-business-demo.txt",
    };

    private static readonly Regex SecretName = SecretNameRegex();

    /// <summary>True when the state file contains a secret member (serializer contract: secrets have secret names).</summary>
    public static bool ContainsSecrets(string text)
    {
        try
        {
            return AnySecret(JsonNode.Parse(text));
        }
        catch (JsonException)
        {
            return true; // unknown content is treated as a secret
        }
    }

    /// <summary>
    /// A member counts as secret when its name matches SecretName and its value is a non-empty
    /// string. Objects and arrays are searched recursively. For example {"smtp":{"password":"x"}}
    /// is secret, while {"password":""} is not because the value is empty, and {"tokenCount":5} is
    /// not because the value is not a string.
    /// </summary>
    internal static bool AnySecret(JsonNode? n) => n switch
    {
        JsonObject o => o.Any(kv => SecretName.IsMatch(kv.Key) && kv.Value is JsonValue v && v.TryGetValue<string>(out var s) && s!.Length > 0
            || AnySecret(kv.Value)),
        JsonArray a => a.Any(AnySecret),
        _ => false,
    };

    /// <summary>
    /// Principal types whose password hashes and Sieve scripts are backed up. API keys are captured
    /// separately, and other types are ignored.
    /// </summary>
    private static bool IsUserType(Principal p) => p.Type is PrincipalType.User or PrincipalType.Room or PrincipalType.Equipment;

    /// <summary>
    /// Administrator roles. Tenant backups and tenant-scoped restores leave principals with these
    /// roles out entirely.
    /// </summary>
    private static bool IsPrivileged(Principal p) => p.Role is AdminRole.TenantAdmin or AdminRole.ServerAdmin;

    /// <summary>
    /// In-memory form of one backup, used by capture, sealing, writing, reading and restore. Files
    /// sorts ordinally, so the ZIP entry order and ContentHash are the same for the same content.
    /// </summary>
    internal sealed class Package
    {
        public required ConfigBackupManifest Manifest { get; init; }

        public SortedDictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Ciphertext of Bundle. Seal sets it after a capture, and ReadPackage sets it from the
        /// secrets.enc entry.
        /// </summary>
        public byte[]? SecretsEnc { get; set; }

        /// <summary>
        /// Plaintext secrets, present only on a package that was just captured. ReadPackage leaves
        /// it null, so OpenSecrets must decrypt SecretsEnc.
        /// </summary>
        public ConfigBackupSecretBundle? Bundle { get; set; }

        /// <summary>Password hashes of a tenant backup, sealed for the server-level key only.</summary>
        public byte[]? ServerOnlyEnc { get; set; }

        /// <summary>
        /// Plaintext counterpart of ServerOnlyEnc. CaptureAsync creates it only for tenant scope.
        /// </summary>
        public ConfigBackupSecretBundle? ServerOnlyBundle { get; set; }
    }

    /// <summary>
    /// Hooks that adjust a package during RestoreAsync. TransformPlain edits the plain files before
    /// sections are chosen, and TransformSecrets edits the opened bundle. ExcludedSections are
    /// always dropped, and IncludedSections are added only when the request names no sections.
    /// </summary>
    internal interface IRestoreTransform
    {
        IReadOnlySet<string> ExcludedSections { get; }

        IReadOnlySet<string> IncludedSections { get; }

        void TransformPlain(SortedDictionary<string, byte[]> files, ConfigBackupRestoreResult result);

        void TransformSecrets(ConfigBackupSecretBundle bundle, ConfigBackupRestoreResult result);
    }

    /// <summary>Builds the snapshot of the current state (server-wide or one tenant).</summary>
    internal async Task<Package> CaptureAsync(Principal caller, Guid? tenantScope, CancellationToken ct)
    {
        // The tenant is looked up only to record its slug in the manifest. A missing tenant leaves
        // TenantSlug null and does not fail the capture.
        var store = _services.GetRequiredService<IMailStore>();
        var cac = _services.GetRequiredService<ConfigAsCodeService>();
        Tenant? tenant = null;
        if (tenantScope is { } tenantId)
        {
            tenant = await store.GetTenantByIdAsync(tenantId, ct);
        }

        var manifest = new ConfigBackupManifest
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            CreatedBy = caller.Name,
            ServerVersion = SystemUpdateService.CurrentVersion,
            Scope = tenantScope is null ? "server" : "tenant",
            TenantId = tenantScope,
            TenantSlug = tenant?.Slug,
        };
        var pkg = new Package { Manifest = manifest };
        var bundle = new ConfigBackupSecretBundle();
        pkg.Bundle = bundle;

        // ---- configuration as code, one file per area ----
        var (resources, areas) = await cac.ExportAsync(caller, null, ct, tenantScope);
        // Writes one YAML file per exported area and counts each under 'config:<area>', so
        // SectionsOf can offer it as a restore section.
        foreach (var area in areas)
        {
            var inArea = resources.Where(r => cac.ByKind[r.Kind].Area == area).ToList();
            pkg.Files["config/" + area + ".yaml"] = System.Text.Encoding.UTF8.GetBytes(
                ConfigYaml.Write(inArea, new[] { area }, "evribex configuration, area '" + area + "' (apiVersion evribex/v1)"));
            manifest.SectionCounts["config:" + area] = inArea.Count;
        }

        // ---- DKIM keys ----
        var domains = await store.ListDomainsAsync(tenantScope, ct);
        // Domains are ordered and keyed by lower-case name, so the bundle and its digests come out
        // the same for the same keys. Only domains with at least one private key get an entry.
        foreach (var d in domains.OrderBy(d => d.Name, StringComparer.Ordinal))
        {
            if (d.DkimRsaPrivateKeyPem is not null || d.DkimEd25519PrivateKeyPem is not null || d.DkimPrivateKeyPem is not null)
            {
                bundle.Dkim[d.Name.ToLowerInvariant()] = new DkimKeys(
                    d.DkimRsaSelector, d.DkimRsaPrivateKeyPem,
                    d.DkimEd25519Selector, d.DkimEd25519PrivateKeyPem,
                    d.DkimSelector, d.DkimPrivateKeyPem, d.DkimSigningMode);
            }
        }

        // ---- accounts: Sieve scripts always, password hashes + TOTP seeds when encrypted ----
        var principals = await store.ListPrincipalsAsync(tenantScope, null, false, ct);
        var sieve = new List<SieveScriptBackup>();
        if (tenantScope is not null)
        {
            // A tenant backup leaves out the administrator accounts and keeps the password
            // hashes in a separate bundle that only the server-level key opens.
            pkg.ServerOnlyBundle = new ConfigBackupSecretBundle();
        }

        // Only user, room and equipment principals are taken, in name order. In tenant scope
        // administrators are skipped, so neither their password hashes nor their Sieve scripts are
        // captured.
        foreach (var p in principals.Where(IsUserType).OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            if (tenantScope is not null && IsPrivileged(p))
            {
                continue;
            }

            var account = p.Name.ToLowerInvariant();
            // Tenant scope writes only the password hash, with no TOTP secret, into the
            // server-only bundle. Server scope writes the hash and TOTP secret into the main
            // bundle when either is present.
            if (pkg.ServerOnlyBundle is { } serverOnly)
            {
                if (!string.IsNullOrEmpty(p.PasswordPhc) && (p.Role != AdminRole.TenantAdmin || p.Id == caller.Id))
                {
                    serverOnly.Passwords[account] = new AccountCredential(p.PasswordPhc, null);
                }
            }
            else if (!string.IsNullOrEmpty(p.PasswordPhc) || !string.IsNullOrEmpty(p.TotpSecret))
            {
                bundle.Passwords[account] = new AccountCredential(p.PasswordPhc, p.TotpSecret);
            }

            var scripts = await store.ListSieveScriptsAsync(p.Id, ct);
            foreach (var s in scripts.OrderBy(s => s.Name, StringComparer.Ordinal))
            {
                sieve.Add(new SieveScriptBackup(account, s.Name, s.IsActive, s.SieveSource, s.VisualRulesJson));
            }
        }

        // Sieve scripts are stored as plaintext JSON, so every backup contains them, whether or
        // not secrets can be sealed.
        pkg.Files["sieve/scripts.json"] = JsonSerializer.SerializeToUtf8Bytes(sieve, Json);
        manifest.SectionCounts["sieve"] = sieve.Count;

        // ---- server-level runtime state (server scope only) ----
        if (tenantScope is null)
        {
            // TLS certificates
            bundle.TlsCertificates.AddRange((await store.ListTlsCertificatesAsync(ct))
                .OrderBy(c => c.DomainName, StringComparer.Ordinal));

            // App-password records of API keys (hashes only)
            foreach (var p in principals.Where(p => p.Type == PrincipalType.ApiKey && p.IsActive)
                .OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                // Only active API keys are captured. Their app-password records are ordered by
                // creation time.
                var tokens = await store.ListAppPasswordsAsync(p.Id, ct);
                var hashes = tokens.OrderBy(t => t.CreatedAtUtc).ToList();
                bundle.ApiKeys.Add(new ApiKeyBackup(
                    p.Id, p.TenantId, p.DomainId, p.Name, p.DisplayName, p.Role, p.IsActive, hashes));
            }

            // State files of the data directory.
            var stateCount = 0;
            // Each existing state file is counted once and goes either to the encrypted bundle
            // (always-secret name or secret content) or to a plaintext 'server/' entry, never to
            // both. Files that do not exist are skipped.
            foreach (var rel in StateFiles)
            {
                var full = Path.Combine(_dataDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full))
                {
                    continue;
                }

                var text = await File.ReadAllTextAsync(full, System.Text.Encoding.UTF8, ct);
                stateCount++;
                if (AlwaysSecretFiles.Contains(rel) || ContainsSecrets(text))
                {
                    bundle.Files["server-files/" + rel] = text;
                }
                else
                {
                    pkg.Files["server/" + rel] = System.Text.Encoding.UTF8.GetBytes(text);
                }
            }

            manifest.SectionCounts["server-files"] = stateCount;

            // Licence files.
            var licenceCount = 0;
            // Licence files that exist are captured into the encrypted bundle under 'licence/'.
            // They have no plaintext form.
            foreach (var rel in LicenceFiles)
            {
                var full = Path.Combine(_dataDirectory, rel);
                if (File.Exists(full))
                {
                    bundle.Files["licence/" + rel] = await File.ReadAllTextAsync(full, System.Text.Encoding.UTF8, ct);
                    licenceCount++;
                }
            }

            manifest.SectionCounts["licence"] = licenceCount;

            // The local part of appsettings.json (storage layout, cluster mode) – restore warns.
            var appSettings = _contentRoot is null ? null : Path.Combine(_contentRoot, "appsettings.json");
            if (appSettings is not null && File.Exists(appSettings))
            {
                bundle.Files["install/appsettings.json"] = await File.ReadAllTextAsync(appSettings, System.Text.Encoding.UTF8, ct);
            }

            manifest.SectionCounts["tls-certificates"] = bundle.TlsCertificates.Count;
            manifest.SectionCounts["api-keys"] = bundle.ApiKeys.Count;
        }

        manifest.SectionCounts["dkim"] = bundle.Dkim.Count;
        // In tenant scope the password count and digests come from the server-only bundle, because
        // the main bundle then holds no passwords.
        var passwordWraps = pkg.ServerOnlyBundle?.Passwords ?? bundle.Passwords;
        manifest.SectionCounts["passwords"] = passwordWraps.Count;

        // ---- seal ----
        foreach (var (account, keys) in bundle.Dkim)
        {
            // Digests of each secret item go into the plaintext manifest, so Compare can report
            // which secrets differ between two backups without decrypting either.
            manifest.SecretDigests["dkim/" + account] =
                ConfigBackupCrypto.Digest(JsonSerializer.Serialize(keys));
        }

        foreach (var (account, creds) in passwordWraps)
        {
            manifest.SecretDigests["passwords/" + account] =
                ConfigBackupCrypto.Digest(JsonSerializer.Serialize(creds));
        }

        foreach (var c in bundle.TlsCertificates)
        {
            manifest.SecretDigests["tls-certificates/" + c.DomainName.ToLowerInvariant()] =
                ConfigBackupCrypto.Digest(c.CertPemChain + "\n" + c.PrivateKeyPem);
        }

        foreach (var k in bundle.ApiKeys)
        {
            // Last-use markers change on use and would make every content hash unstable.
            manifest.SecretDigests["api-keys/" + k.Name.ToLowerInvariant()] =
                ConfigBackupCrypto.Digest(JsonSerializer.Serialize(k with
                {
                    Tokens = k.Tokens.Select(t => t with { LastUsedAtUtc = null }).ToList(),
                }));
        }

        // Secret files are digested under their bundle keys: 'server-files/<name>',
        // 'licence/<name>' and 'install/appsettings.json'. Each digest key contains '/', and
        // Compare relies on that to split section and item.
        foreach (var (rel, value) in bundle.Files)
        {
            manifest.SecretDigests[rel] = ConfigBackupCrypto.Digest(value);
        }

        // Computed before sealing. It covers plain files and secret digests but not the
        // ciphertext, whose random data key changes on every seal, so identical state gives an
        // identical hash.
        manifest.ContentHash = ContentHash(pkg);
        return pkg;
    }

    private static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Builds one text line per plain file ('name=&lt;sha256&gt;') and per secret digest
    /// ('name#&lt;digest&gt;'), hashes the text and keeps the first 32 hex characters. Id, time and
    /// reason are not part of it, which lets skipIfUnchanged and ImportAsync compare content across
    /// versions.
    /// </summary>
    private static string ContentHash(Package pkg)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (name, data) in pkg.Files)
        {
            sb.Append(name).Append('=').Append(Sha256Hex(data)).Append('\n');
        }

        foreach (var (name, digest) in pkg.Manifest.SecretDigests)
        {
            sb.Append(name).Append('#').Append(digest).Append('\n');
        }

        return Sha256Hex(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))[..32];
    }

    /// <summary>
    /// Combines a UTC timestamp to the second with three random bytes written as six hex
    /// characters, which is the shape IdRegex accepts. Two backups made in the same second differ
    /// only by the suffix, and ids from different seconds sort lexically by time.
    /// </summary>
    private static string NewId(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'") + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3));

    // ---------------------------------------------------------------------
    // Creating and storing
    // ---------------------------------------------------------------------

    /// <summary>Creates a stored backup of the current state. Throws <see cref="ArgumentException"/> for a too-short extra passphrase.</summary>
    public async Task<ConfigBackupVersion?> CreateAsync(
        Principal caller,
        Guid? tenantScope,
        string reason,
        string? label,
        string? extraPassphrase,
        CancellationToken ct,
        bool skipIfUnchanged = false)
    {
        // An extra passphrase shorter than 12 trimmed characters is rejected before the lock is
        // taken. A null or empty one simply means no extra wrap.
        if (extraPassphrase is { Length: > 0 } && extraPassphrase.Trim().Length < 12)
        {
            throw new ArgumentException("The passphrase needs at least 12 characters.");
        }

        await _lock.WaitAsync(ct);
        try
        {
            // Capture runs under the lock, so it never overlaps a restore or another backup run by
            // this service.
            var pkg = await CaptureAsync(caller, tenantScope, ct);
            if (skipIfUnchanged)
            {
                // Automatic snapshots do not create version churn: an identical content
                // hash to the newest stored backup of the same scope is skipped.
                var newest = ListCore(tenantScope, exactScope: true).FirstOrDefault();
                if (newest is not null && ReadManifest(PathOf(newest.Id))?.ContentHash == pkg.Manifest.ContentHash)
                {
                    return null;
                }
            }

            var m = pkg.Manifest;
            // The id is assigned before Seal because Seal binds the encrypted bundles to it as
            // associated data. Changing the id afterwards would leave secrets.enc unopenable.
            m.Id = NewId(m.CreatedUtc);
            m.Reason = reason;
            // The label is trimmed and cut to 200 characters, and a blank label becomes null.
            m.Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim()[..Math.Min(label.Trim().Length, 200)];

            Seal(pkg, extraPassphrase);
            Directory.CreateDirectory(_versionsDir);
            var path = PathOf(m.Id);
            var tmp = path + ".tmp";
            // The package is written under a temporary name and then renamed. ListCore enumerates
            // only *.zip, so it never sees a partly written package.
            await File.WriteAllBytesAsync(tmp, WriteZip(pkg), ct);
            File.Move(tmp, path, overwrite: true);
            // Retention runs for the same scope after each new file. The version just written is
            // normally the newest and falls within the KeepLast set.
            ApplyRetention(tenantScope, DateTimeOffset.UtcNow);
            await AuditAsync(caller, "config.backup", m.Id,
                $"{reason}: {m.SectionCounts.Values.Sum()} item(s), secrets {(m.Secrets.Included ? "encrypted" : "not included")}", ok: true, tenantScope, ct);
            return ToVersion(m, new FileInfo(path).Length);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Encrypts the plaintext bundles and fills the manifest's key wraps and file digests. A fresh
    /// 32-byte data key encrypts the bundle and is wrapped once for each way of opening it: the
    /// configured server key and the extra passphrase. The finally block zeroes the key even when
    /// encryption throws.
    /// </summary>
    private void Seal(Package pkg, string? extraPassphrase)
    {
        var m = pkg.Manifest;
        var settings = GetSettings();
        // Secrets are sealed when a backup key is configured or an extra passphrase is given. With
        // neither, the plaintext bundle is not written and only the note remains.
        var haveKey = settings.KeyConfigured || (extraPassphrase is { Length: > 0 });
        if (pkg.Bundle is not null && haveKey)
        {
            var dek = RandomNumberGenerator.GetBytes(32);
            try
            {
                // The package id is the associated data, so secrets.enc cannot be opened as part
                // of a package with another id.
                pkg.SecretsEnc = ConfigBackupCrypto.Seal(dek, JsonSerializer.SerializeToUtf8Bytes(pkg.Bundle, Json), System.Text.Encoding.UTF8.GetBytes(m.Id));
                if (settings.KeyConfigured)
                {
                    m.Secrets.Wraps.Add(ConfigBackupCrypto.WrapForServerKey(dek, settings.PublicKey!, settings.KeyId!));
                    // In a tenant backup the sealed private key must never be included:
                    // it would allow opening the neighbouring tenants' backups.
                    if (m.Scope != "tenant")
                    {
                        // Server backups carry the private key sealed under the backup passphrase,
                        // which lets another server open them with that passphrase or recovery
                        // key. Tenant backups need the restoring server's own sealed key instead.
                        m.Secrets.SealedPrivateKey = settings.SealedPrivateKey;
                    }

                    m.Secrets.KeyMode = settings.KeyMode!;
                }

                if (extraPassphrase is { Length: > 0 })
                {
                    m.Secrets.Wraps.Add(new KeyWrap
                    {
                        Type = "passphrase",
                        Passphrase = ConfigBackupCrypto.SealWithPassphrase(extraPassphrase, dek, 600000),
                    });
                }

                m.Secrets.Included = true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
            }
        }
        else
        {
            m.Secrets.Included = false;
            m.Secrets.Note = "No backup key is set up: DKIM keys, password hashes, certificates and other secrets are not in this backup.";
        }

        // In a tenant backup the password hashes are sealed separately, for the server key only.
        if (pkg.ServerOnlyBundle is { Passwords.Count: > 0 } serverOnly && settings.KeyConfigured)
        {
            // This seal does not depend on the main one and requires the server key itself. An
            // extra passphrase alone never protects a tenant's password hashes, and without a key
            // they are left out of the package.
            var dek = RandomNumberGenerator.GetBytes(32);
            try
            {
                pkg.ServerOnlyEnc = ConfigBackupCrypto.Seal(
                    dek,
                    JsonSerializer.SerializeToUtf8Bytes(serverOnly, Json),
                    System.Text.Encoding.UTF8.GetBytes(m.Id + "/" + ServerOnlyFile));
                m.Secrets.ServerOnlyWraps.Add(ConfigBackupCrypto.WrapForServerKey(dek, settings.PublicKey!, settings.KeyId!));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
            }
        }

        // Digests of the file set (plaintext YAML/JSON files plus encrypted packages).
        m.Files.Clear();
        // m.Files lists each entry that ReadPackage verifies. manifest.json and README.txt are not
        // listed, so they are neither checked nor loaded into the package.
        foreach (var (name, data) in pkg.Files)
        {
            m.Files[name] = Sha256Hex(data);
        }

        if (pkg.SecretsEnc is not null)
        {
            m.Files["secrets.enc"] = Sha256Hex(pkg.SecretsEnc);
        }

        if (pkg.ServerOnlyEnc is not null)
        {
            m.Files[ServerOnlyFile] = Sha256Hex(pkg.ServerOnlyEnc);
        }
    }

    /// <summary>
    /// Writes manifest.json and README.txt first, then the plain files in sorted order, then the
    /// encrypted bundles. Every entry gets CreatedUtc as its timestamp, so the archive does not
    /// depend on when it was written. leaveOpen keeps the MemoryStream usable after the archive is
    /// disposed, and that disposal writes the directory before ToArray.
    /// </summary>
    private static byte[] WriteZip(Package pkg)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, byte[] data)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = pkg.Manifest.CreatedUtc;
                using var output = entry.Open();
                output.Write(data);
            }

            Add("manifest.json", JsonSerializer.SerializeToUtf8Bytes(pkg.Manifest, Json));
            Add("README.txt", System.Text.Encoding.UTF8.GetBytes(Readme));
            foreach (var (name, data) in pkg.Files)
            {
                Add(name, data);
            }

            if (pkg.SecretsEnc is not null)
            {
                Add("secrets.enc", pkg.SecretsEnc);
            }

            if (pkg.ServerOnlyEnc is not null)
            {
                Add(ServerOnlyFile, pkg.ServerOnlyEnc);
            }
        }

        return ms.ToArray();
    }

    private const string Readme =
        "evribex configuration backup\r\n" +
        "============================\r\n\r\n" +
        "manifest.json      id, scope, SHA-256 of every file, key wraps (no secret values)\r\n" +
        "config/*.yaml      configuration as code (apiVersion evribex/v1), readable and Git-friendly\r\n" +
        "server/*           configuration state files without secrets\r\n" +
        "sieve/scripts.json Sieve filter rules of the users\r\n" +
        "secrets.enc        DKIM keys, password hashes, TLS certificates, API key hashes and secret settings,\r\n" +
        "                   AES-256-GCM encrypted; opens only with the backup passphrase or recovery key\r\n\r\n" +
        "Restore: Admin > Sicherung & Wiederherstellung > Konfiguration, or evribex-cli config restore <id> --dry-run\r\n";

    // ---------------------------------------------------------------------
    // Reading and listing
    // ---------------------------------------------------------------------

    private string PathOf(string id) => Path.Combine(_versionsDir, id + ".zip");

    /// <summary>
    /// Accepts names of 1 to 299 characters that use only '/' separators and contain no leading
    /// '/', no colon, no empty segment and no '.' or '..' segment. For example 'config/mail.yaml'
    /// passes, while '../x', 'a//b' and 'C:x' fail.
    /// </summary>
    private static bool SafeEntryName(string name) =>
        name.Length is > 0 and < 300 && !name.StartsWith('/') && !name.Contains('\\') && !name.Contains(':')
        && name.Split('/').All(p => p.Length > 0 && p is not "." and not "..");

    /// <summary>Reads a package from a ZIP stream (bounded, path-safe, manifest digests enforced).</summary>
    internal static Package ReadPackage(Stream zipStream)
    {
        // leaveOpen keeps the caller's stream open; the caller owns and disposes it.
        using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
        if (zip.Entries.Count > MaxEntries)
        {
            throw new InvalidDataException("Too many files in the package.");
        }

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            // Directory entries carry no data and are skipped.
            if (entry.FullName.EndsWith('/'))
            {
                continue;
            }

            if (!SafeEntryName(entry.FullName))
            {
                throw new InvalidDataException("Unsafe file name in the package: " + entry.FullName);
            }

            // Strict caps: a zip bomb stops at the exact byte and the
            // shared quota is the hard per-request ceiling.
            if (entry.Length > MaxPackageBytes || total + Math.Max(0, entry.Length) > MaxPackageBytes)
            {
                throw new InvalidDataException("The package is too large.");
            }

            using var input = entry.Open();
            // The declared length may be false, so the actual read is also capped by the remaining
            // budget. For example, once 200 MiB have been read, any entry that decompresses to
            // more than 56 MiB throws.
            var data = ReadBounded(input, MaxPackageBytes - total, "The package is too large.");
            total += data.Length;
            entries[entry.FullName] = data;
        }

        if (!entries.TryGetValue("manifest.json", out var manifestBytes))
        {
            throw new InvalidDataException("Not a configuration backup (manifest.json missing).");
        }

        ConfigBackupManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ConfigBackupManifest>(manifestBytes, Json)
                ?? throw new InvalidDataException("Empty manifest.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("manifest.json is not valid: " + ex.Message);
        }

        if (manifest.Format != FormatName)
        {
            throw new InvalidDataException("Not a evribex configuration backup.");
        }

        // Any format version above 1 is refused. This number is the only compatibility check on
        // the package layout.
        if (manifest.FormatVersion > 1)
        {
            throw new InvalidDataException($"Backup format {manifest.FormatVersion} is newer than this server understands; update the server first.");
        }

        // The id is checked here because ImportAsync turns it into the stored file name through
        // PathOf, and the encrypted bundles are bound to it.
        if (!IsValidId(manifest.Id))
        {
            throw new InvalidDataException("The backup id is invalid.");
        }

        var pkg = new Package { Manifest = manifest };
        // Only files named in the manifest are kept. Other entries are still read and count
        // against the budget, but they are then discarded.
        foreach (var (name, digest) in manifest.Files)
        {
            if (!entries.TryGetValue(name, out var data))
            {
                throw new InvalidDataException("File missing from the package: " + name);
            }

            // The hex digests are compared in constant time. The manifest digest is lower-cased
            // first, because Sha256Hex emits lower case.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(Sha256Hex(data)),
                    System.Text.Encoding.ASCII.GetBytes(digest.ToLowerInvariant())))
            {
                throw new InvalidDataException("Checksum mismatch (file changed or damaged): " + name);
            }

            if (name == "secrets.enc")
            {
                pkg.SecretsEnc = data;
            }
            else if (name == ServerOnlyFile)
            {
                pkg.ServerOnlyEnc = data;
            }
            else
            {
                pkg.Files[name] = data;
            }
        }

        return pkg;
    }

    /// <summary>Reads at most <paramref name="maxBytes"/> from a stream; excess indicates a proportionally large (zip bomb) entry.</summary>
    public static byte[] ReadBounded(Stream s, long maxBytes, string tooLargeMessage)
    {
        using var ms = new MemoryStream();
        // While the limit is below 64 KiB, the buffer is one byte larger than the limit, so a
        // stream that is one byte too long is caught on its first read. For maxBytes 10, a 10-byte
        // stream passes and an 11-byte one throws. A limit of 0 or less still gets a one-byte
        // buffer, so any data at all throws.
        var buffer = new byte[(int)Math.Clamp(maxBytes + 1, 1, 64 * 1024)];
        long total = 0;
        int read;
        while ((read = s.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                throw new InvalidDataException(tooLargeMessage);
            }

            ms.Write(buffer, 0, read);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Validates the id before building a path and reads the whole package with all checks. It does
    /// not check the caller's scope; the callers do that through FileFor first.
    /// </summary>
    private Package LoadById(string id)
    {
        if (!IsValidId(id))
        {
            throw new InvalidDataException("Unknown backup id.");
        }

        var path = PathOf(id);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Backup not found.");
        }

        using var fs = File.OpenRead(path);
        return ReadPackage(fs);
    }

    // Manifest cache: entries are keyed by path and validated by file size and write time,
    // so an imported or replaced file is re-read.
    private readonly Dictionary<string, (long Size, DateTime ModifiedUtc, ConfigBackupManifest Manifest)> _manifestCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Reads only manifest.json from the archive, up to 16 MiB, and caches it per path while the
    /// file size and last-write time stay the same. An unreadable archive, a missing manifest or
    /// one with another format returns null, which ListCore skips. Listing runs without _lock, so
    /// the cache has its own lock.
    /// </summary>
    private ConfigBackupManifest? ReadManifest(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                return null;
            }

            lock (_manifestCache)
            {
                if (_manifestCache.TryGetValue(path, out var hit)
                    && hit.Size == fi.Length && hit.ModifiedUtc == fi.LastWriteTimeUtc)
                {
                    return hit.Manifest;
                }
            }

            using var fs = fi.OpenRead();
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            var entry = zip.GetEntry("manifest.json");
            if (entry is null || entry.Length > 16 * 1024 * 1024)
            {
                return null;
            }

            using var input = entry.Open();
            var bytes = ReadBounded(input, 16 * 1024 * 1024, "manifest.json is too large.");
            var manifest = JsonSerializer.Deserialize<ConfigBackupManifest>(bytes, Json);
            if (manifest is null || manifest.Format != FormatName)
            {
                return null;
            }

            lock (_manifestCache)
            {
                _manifestCache[path] = (fi.Length, fi.LastWriteTimeUtc, manifest);
            }

            return manifest;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    private static ConfigBackupVersion ToVersion(ConfigBackupManifest m, long size) => new(
        m.Id,
        m.CreatedUtc,
        m.CreatedBy,
        m.Reason,
        m.Label,
        m.Scope,
        m.TenantSlug,
        size,
        m.Secrets.Included,
        m.ServerVersion,
        m.SectionCounts);

    /// <summary>
    /// A null scope lists every stored backup, tenant ones included. A tenant scope lists only that
    /// tenant's backups.
    /// </summary>
    public IReadOnlyList<ConfigBackupVersion> List(Guid? tenantScope) => ListCore(tenantScope, false);

    /// <summary>
    /// exactScope narrows the null-scope view to server backups, as retention, the
    /// skip-if-unchanged check and automatic snapshots need. A file is listed only when its name is
    /// a valid id equal to its manifest's id, so a renamed copy is ignored. Results are ordered
    /// newest first, with ties broken by id descending.
    /// </summary>
    private List<ConfigBackupVersion> ListCore(Guid? tenantScope, bool exactScope)
    {
        if (!Directory.Exists(_versionsDir))
        {
            return new List<ConfigBackupVersion>();
        }

        var versions = new List<ConfigBackupVersion>();
        foreach (var path in Directory.EnumerateFiles(_versionsDir, "*.zip"))
        {
            var id = System.IO.Path.GetFileNameWithoutExtension(path);
            if (!IsValidId(id))
            {
                continue;
            }

            var m = ReadManifest(path);
            if (m is null || m.Id != id)
            {
                continue;
            }

            var visible = tenantScope is null
                ? (!exactScope || m.Scope == "server")
                : m.Scope == "tenant" && m.TenantId == tenantScope;
            if (visible)
            {
                versions.Add(ToVersion(m, new FileInfo(path).Length));
            }
        }

        return versions.OrderByDescending(v => v.CreatedUtc).ThenByDescending(v => v.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns a path only for an id visible in the given scope, so a tenant caller cannot reach a
    /// server backup or another tenant's backup. The null scope sees every backup.
    /// </summary>
    public string? FileFor(string id, Guid? tenantScope)
    {
        if (!IsValidId(id) || List(tenantScope).All(v => v.Id != id))
        {
            return null;
        }

        return PathOf(id);
    }

    /// <summary>
    /// Returns false for an unknown id or one outside the scope. The visibility check runs before
    /// the lock is taken.
    /// </summary>
    public async Task<bool> DeleteAsync(Principal caller, string id, Guid? tenantScope, CancellationToken ct)
    {
        if (FileFor(id, tenantScope) is not { } path)
        {
            return false;
        }

        await _lock.WaitAsync(ct);
        try
        {
            File.Delete(path);
        }
        finally
        {
            _lock.Release();
        }

        await AuditAsync(caller, "config.backup.delete", id, "deleted", ok: true, tenantScope, ct);
        return true;
    }

    /// <summary>Imports an uploaded backup ZIP as a stored version. Throws on a bad package.</summary>
    public async Task<ConfigBackupVersion> ImportAsync(Principal caller, Guid? tenantScope, Stream zip, CancellationToken ct)
    {
        // Buffer at most the package size limit.
        using var ms = new MemoryStream();
        // Reading fails at the first chunk that would pass the limit, so an oversized upload is
        // never fully held in memory.
        var buffer = new byte[81_920];
        int read;
        while ((read = await zip.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            if (ms.Length + read > MaxPackageBytes)
            {
                throw new InvalidDataException("The package is too large.");
            }

            ms.Write(buffer, 0, read);
        }

        ms.Position = 0;
        // ReadPackage verifies structure and digests but does not open secrets, so importing needs
        // no passphrase.
        var pkg = ReadPackage(ms);
        var m = pkg.Manifest;
        // Tenant callers may import only tenant backups of their own tenant. A server caller may
        // import a package of any scope.
        if (tenantScope is not null && (m.Scope != "tenant" || m.TenantId != tenantScope))
        {
            throw new UnauthorizedAccessException("This backup does not belong to your tenant.");
        }

        await _lock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(_versionsDir);
            var existingPath = PathOf(m.Id);
            // An existing file with the same id is accepted only when its content hash matches. A
            // repeated upload of the same package then returns the stored version instead of an
            // error.
            if (File.Exists(existingPath))
            {
                var existing = ReadManifest(existingPath);
                if (existing is not null && existing.ContentHash == m.ContentHash)
                {
                    return ToVersion(existing, new FileInfo(existingPath).Length); // identical import is idempotent
                }

                throw new InvalidDataException("A different backup with the same id already exists on this server.");
            }

            // The quota applies to each tenant-scoped package, whoever imports it, and is counted
            // from that tenant's stored versions. Server backups have no quota here.
            if (m.Scope == "tenant" && m.TenantId is { } tenantId)
            {
                var existingTenant = ListCore(tenantId, exactScope: true);
                if (existingTenant.Count >= MaxTenantVersions)
                {
                    throw new ConfigBackupQuotaException($"This tenant already has {existingTenant.Count} stored backups (at most {MaxTenantVersions}); delete old versions first.");
                }

                if (existingTenant.Sum(v => v.SizeBytes) + ms.Length > MaxTenantBytes)
                {
                    throw new ConfigBackupQuotaException($"The stored backups of this tenant would exceed {MaxTenantBytes / (1024 * 1024)} MB; delete old versions first.");
                }
            }

            // Unlike CreateAsync, the package is written straight to its final name, and retention
            // is not applied.
            await File.WriteAllBytesAsync(existingPath, ms.ToArray(), ct);
        }
        finally
        {
            _lock.Release();
        }

        await AuditAsync(caller, "config.backup.import", m.Id, $"imported ({m.Scope}, from {m.CreatedUtc:O})", ok: true, tenantScope, ct);
        return ToVersion(m, ms.Length);
    }

    // ---------------------------------------------------------------------
    // Retention
    // ---------------------------------------------------------------------

    /// <summary>
    /// Keeps the newest <c>KeepLast</c> versions of the scope plus, of the older ones, at most
    /// one per calendar day within <c>KeepDailyDays</c>. Runs after every new backup; a failed
    /// deletion is logged, not thrown.
    /// </summary>
    internal void ApplyRetention(Guid? tenantScope, DateTimeOffset now)
    {
        // Example with KeepLast 3 and KeepDailyDays 7: there are five versions from today, two
        // from yesterday and one from ten days ago. The three newest of today are kept by count,
        // the newest of yesterday by the daily rule, and the other four are deleted. The list is
        // newest first, so the first version seen on each UTC date is that day's newest.
        var settings = GetSettings();
        var all = ListCore(tenantScope, exactScope: true);
        // At least one version is kept, even if the stored KeepLast is below 1.
        var keep = new HashSet<string>(all.Take(Math.Max(1, settings.KeepLast)).Select(v => v.Id), StringComparer.Ordinal);
        var days = new HashSet<DateTime>();
        // With KeepDailyDays 0 the cutoff is now itself, so the daily rule keeps practically
        // nothing beyond the KeepLast set.
        foreach (var v in all.Where(v => v.CreatedUtc >= now.AddDays(-settings.KeepDailyDays)))
        {
            if (days.Add(v.CreatedUtc.UtcDateTime.Date))
            {
                keep.Add(v.Id);
            }
        }

        foreach (var v in all.Where(v => !keep.Contains(v.Id)))
        {
            try
            {
                File.Delete(PathOf(v.Id));
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Removing old configuration backup {Id} failed", v.Id);
            }
        }
    }

    // ---------------------------------------------------------------------
    // Automatic snapshots
    // ---------------------------------------------------------------------

    /// <summary>Notes a configuration change; the next maintenance pass snapshots it (debounced).</summary>
    public void NoteConfigChange()
    {
        // CompareExchange stores the time only when no change is pending, so a burst of changes
        // keeps the first time. The value then acts as the pending flag.
        if (!GetSettings().AutoAfterChanges)
        {
            return;
        }

        Interlocked.CompareExchange(ref _dirtySinceTicks, DateTimeOffset.UtcNow.UtcTicks, 0L);
    }

    public bool HasPendingChange => Interlocked.Read(ref _dirtySinceTicks) != 0;

    /// <summary>
    /// Snapshot of a noted change once the debounce interval since the last automatic
    /// snapshot has passed. Called from the maintenance loop.
    /// </summary>
    public async Task<string?> RunDebouncedSnapshotAsync(DateTimeOffset now, CancellationToken ct)
    {
        var settings = GetSettings();
        if (!settings.AutoAfterChanges || Interlocked.Read(ref _dirtySinceTicks) == 0)
        {
            return null;
        }

        // Filled from the newest server-scope after-change backup while still null, so the
        // interval also holds after a restart. When no such backup exists it stays null, and the
        // first snapshot runs at once.
        _lastAutoUtc ??= ListCore(null, exactScope: true).FirstOrDefault(v => v.Reason == "after-change")?.CreatedUtc;
        // Example with DebounceMinutes 10: a change noted 4 minutes after the last automatic
        // snapshot waits, with its flag kept, until a pass at least 10 minutes after that
        // snapshot.
        if (_lastAutoUtc is { } last && now - last < TimeSpan.FromMinutes(settings.DebounceMinutes))
        {
            return null;
        }

        // The flag is cleared before capture, so a change noted while the snapshot runs sets it
        // again and causes another pass. After a failure the flag stays cleared until the next
        // change is noted.
        Interlocked.Exchange(ref _dirtySinceTicks, 0);
        try
        {
            var version = await CreateAsync(SystemActor, null, "after-change", null, null, ct, skipIfUnchanged: true);
            // The time is recorded even when the snapshot was skipped as unchanged, so the
            // debounce interval restarts either way.
            _lastAutoUtc = now;
            return version?.Id;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Automatic configuration snapshot after a change failed");
            return null;
        }
    }

    /// <summary>Snapshot directly before an update (when enabled); returns the backup id or null.</summary>
    public async Task<string?> SnapshotBeforeUpdateAsync(string targetVersion, CancellationToken ct)
    {
        // A server-scope snapshot without skipIfUnchanged, so a pre-update version is written even
        // when its content equals the newest backup. Exceptions from CreateAsync reach the caller.
        if (!GetSettings().AutoBeforeUpdate)
        {
            return null;
        }

        return (await CreateAsync(SystemActor, null, "pre-update", "before update to " + targetVersion, null, ct))?.Id;
    }

    /// <summary>
    /// Auditing is optional. Nothing is written when no ConfigAuditWriter is registered, and a
    /// failing write is only logged, so it never fails the operation it records.
    /// </summary>
    private async Task AuditAsync(Principal caller, string action, string target, string detail, bool ok, Guid? tenantScope, CancellationToken ct)
    {
        try
        {
            // Written through the configuration audit writer when it is registered.
            var audit = _services.GetService<Evribex.Server.Services.ConfigAsCode.ConfigAuditWriter>();
            if (audit is not null)
            {
                await audit.WriteAsync(caller, action, target, detail, ok, ct, tenantScope);
            }
        }
        catch (Exception ex)
        {   // NOSONAR
            _logger.LogWarning(ex, "Writing the configuration backup audit entry failed");
        }
    }

    // ---------------------------------------------------------------------
    // Restore
    // ---------------------------------------------------------------------

    /// <summary>Loads a package for <paramref name="id"/> (stored version or current snapshot).</summary>
    private async Task<Package> LoadForAsync(Principal caller, string id, Guid? tenantScope, CancellationToken ct)
    {
        // A fresh capture keeps its plaintext Bundle, so OpenSecrets returns it for the current
        // pseudo-id without a passphrase.
        if (id == CurrentId)
        {
            var pkg = await CaptureAsync(caller, tenantScope, ct);
            pkg.Manifest.Id = CurrentId;
            return pkg;
        }

        // The scope check comes first, so a tenant caller gets 'not found' for a backup outside
        // its tenant.
        if (FileFor(id, tenantScope) is null)
        {
            throw new FileNotFoundException("Backup not found.");
        }

        return LoadById(id);
    }

    /// <summary>
    /// Opens the encrypted bundle: with the server key (server owners) or the backup
    /// passphrase (other servers). Returns null plus an error code.
    /// </summary>
    internal static ConfigBackupSecretBundle? OpenSecrets(Package pkg, string? passphrase, out string? errorCode, PassphraseSealed? serverSealedKey = null)
    {
        errorCode = null;
        if (pkg.Bundle is not null)
        {
            return pkg.Bundle;
        }

        // Returns NO_SECRETS when the backup was made without a key and PASSPHRASE_REQUIRED when
        // no passphrase was given. RestoreAsync turns these codes into warnings or failures.
        if (pkg.SecretsEnc is null || !pkg.Manifest.Secrets.Included)
        {
            errorCode = "NO_SECRETS";
            return null;
        }

        if (string.IsNullOrWhiteSpace(passphrase))
        {
            errorCode = "PASSPHRASE_REQUIRED";
            return null;
        }

        byte[]? dek = null;
        // Every passphrase wrap is tried first. After that, the same passphrase or recovery key is
        // used to open a sealed private key, which then unwraps a server-key wrap. The package's
        // own sealed key is preferred; when the package carries none, the restoring server's key
        // passed by the caller is used.
        foreach (var wrap in pkg.Manifest.Secrets.Wraps.Where(w => w.Type == "passphrase" && w.Passphrase is not null))
        {
            dek = ConfigBackupCrypto.OpenWithPassphrase(passphrase, wrap.Passphrase!);
            if (dek is not null)
            {
                break;
            }
        }

        dek ??= UnwrapServerKey(pkg.Manifest.Secrets.Wraps, passphrase, pkg.Manifest.Secrets.SealedPrivateKey ?? serverSealedKey);

        if (dek is null)
        {
            errorCode = "BAD_PASSPHRASE";
            return null;
        }

        try
        {
            // A wrong data key, or a package whose id differs from the one used when sealing,
            // fails authentication here. Both are reported as BAD_PASSPHRASE, the same as a wrong
            // passphrase.
            var json = ConfigBackupCrypto.Open(dek, pkg.SecretsEnc, System.Text.Encoding.UTF8.GetBytes(pkg.Manifest.Id));
            return JsonSerializer.Deserialize<ConfigBackupSecretBundle>(json, Json);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException)
        {
            errorCode = "BAD_PASSPHRASE";
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    /// <summary>
    /// Returns null when there is no sealed key, when the passphrase does not open it, or when no
    /// server-key wrap unwraps with it. The decrypted private key bytes are zeroed before
    /// returning.
    /// </summary>
    private static byte[]? UnwrapServerKey(IEnumerable<KeyWrap> wraps, string passphrase, PassphraseSealed? sealedPk)
    {
        if (sealedPk is null)
        {
            return null;
        }

        var privatePem = ConfigBackupCrypto.OpenWithPassphrase(passphrase, sealedPk);
        if (privatePem is null)
        {
            return null;
        }

        try
        {
            foreach (var wrap in wraps.Where(w => w.Type == "server-key"))
            {
                var dek = ConfigBackupCrypto.UnwrapWithPrivateKey(wrap, privatePem);
                if (dek is not null)
                {
                    return dek;
                }
            }

            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privatePem);
        }
    }

    /// <summary>Opens the server-only bundle (password hashes of a tenant backup) with the server key.</summary>
    internal static ConfigBackupSecretBundle? OpenServerOnly(Package pkg, string? passphrase, PassphraseSealed? serverSealedKey)
    {
        // Uses only the restoring server's sealed key, since tenant packages carry none of their
        // own. Their password hashes therefore open only on a server that holds the key they were
        // wrapped for, given its passphrase or recovery key. Any failure returns null without an
        // error code.
        if (pkg.ServerOnlyBundle is not null)
        {
            return pkg.ServerOnlyBundle;
        }

        if (pkg.ServerOnlyEnc is null || string.IsNullOrWhiteSpace(passphrase))
        {
            return null;
        }

        var dek = UnwrapServerKey(pkg.Manifest.Secrets.ServerOnlyWraps, passphrase, serverSealedKey);
        if (dek is null)
        {
            return null;
        }

        try
        {
            var json = ConfigBackupCrypto.Open(dek, pkg.ServerOnlyEnc, System.Text.Encoding.UTF8.GetBytes(pkg.Manifest.Id + "/" + ServerOnlyFile));
            return JsonSerializer.Deserialize<ConfigBackupSecretBundle>(json, Json);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    // ---------------------------------------------------------------------
    // Diff
    // ---------------------------------------------------------------------

    private static Dictionary<string, (string Area, ConfigResource Resource)> ConfigResources(
        Package pkg, IReadOnlyDictionary<string, IConfigKindHandler> byKind)
    {
        var files = pkg.Files
            .Where(f => f.Key.StartsWith("config/", StringComparison.Ordinal) && f.Key.EndsWith(".yaml", StringComparison.Ordinal))
            .Select(f => (f.Key, System.Text.Encoding.UTF8.GetString(f.Value)));
        var docs = ConfigYaml.Parse(files);
        var result = new Dictionary<string, (string, ConfigResource)>(StringComparer.Ordinal);
        foreach (var r in docs.Resources)
        {
            var area = byKind.TryGetValue(r.Kind, out var h) ? h.Area : "unknown";
            result[r.Key] = (area, r);
        }

        return result;
    }

    /// <summary>
    /// Collects the field paths reported in both comparison directions, removes duplicates and
    /// sorts them ordinally.
    /// </summary>
    private static List<string> ChangedPaths(JsonObject a, JsonObject b)
    {
        var changed = ConfigDiff.FieldChanges(a, b).Select(f => f.Path).ToList();
        changed.AddRange(ConfigDiff.FieldChanges(b, a).Select(f => f.Path));
        return changed.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Compares top-level keys only. For {"a":1,"b":2} against {"a":1,"c":3} it returns ["b","c"].
    /// When either side is not a JSON object or does not parse, no keys are reported.
    /// </summary>
    private static List<string> ChangedJsonKeys(byte[] a, byte[] b)
    {
        try
        {
            if (JsonNode.Parse(a) is JsonObject ja && JsonNode.Parse(b) is JsonObject jb)
            {
                return ja.Select(kv => kv.Key).Union(jb.Select(kv => kv.Key))
                    .Where(k => !ConfigJson.Equal(ja[k], jb[k]))
                    .Order(StringComparer.Ordinal)
                    .ToList();
            }
        }
        catch (JsonException)
        {
            return new List<string>();
        }

        return new List<string>();
    }

    /// <summary>
    /// When sieve/scripts.json is absent the result is an empty list, so such a package compares as
    /// having no scripts.
    /// </summary>
    private static List<SieveScriptBackup> SieveOf(Package pkg) =>
        pkg.Files.TryGetValue("sieve/scripts.json", out var bytes)
            ? JsonSerializer.Deserialize<List<SieveScriptBackup>>(bytes, Json) ?? new()
            : new();

    /// <summary>Structured comparison (independent of YAML representation and key order).</summary>
    internal List<ConfigBackupItemChange> Compare(Package a, Package b)
    {
        // Compares four parts of two packages as before and after. Configuration resources are
        // compared by spec, plaintext server files by bytes and then by JSON keys, Sieve scripts
        // by record equality, and secrets by manifest digest. Actions are create, delete and
        // update; items equal on both sides are omitted.
        var cac = _services.GetRequiredService<ConfigAsCodeService>();
        var changes = new List<ConfigBackupItemChange>();

        // ---- configuration as code: structured per resource ----
        var before = ConfigResources(a, cac.ByKind);
        var after = ConfigResources(b, cac.ByKind);
        foreach (var key in before.Keys.Union(after.Keys).Order(StringComparer.Ordinal))
        {
            var inBefore = before.TryGetValue(key, out var rb);
            var inAfter = after.TryGetValue(key, out var ra);
            // A created item takes its area and identity from the newer package, and a deleted one
            // from the older.
            var area = inAfter ? ra.Area : rb.Area;
            var identity = (inAfter ? ra.Resource.Kind : rb.Resource.Kind) + " " + (inAfter ? ra.Resource.Name : rb.Resource.Name);
            if (!inBefore)
            {
                changes.Add(new ConfigBackupItemChange("config:" + area, "create", identity));
            }
            else if (!inAfter)
            {
                changes.Add(new ConfigBackupItemChange("config:" + area, "delete", identity));
            }
            else
            {
                var paths = ChangedPaths(rb.Resource.Spec, ra.Resource.Spec);
                if (paths.Count > 0)
                {
                    changes.Add(new ConfigBackupItemChange("config:" + area, "update", identity, paths));
                }
            }
        }

        // ---- server state files: JSON keys, no secret values ----
        foreach (var name in a.Files.Keys.Union(b.Files.Keys)
            .Where(p => p.StartsWith("server/", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            var file = name["server/".Length..];
            var inBefore = a.Files.TryGetValue(name, out var x);
            var inAfter = b.Files.TryGetValue(name, out var y);
            if (!inBefore)
            {
                changes.Add(new ConfigBackupItemChange("server-files", "create", file));
            }
            else if (!inAfter)
            {
                changes.Add(new ConfigBackupItemChange("server-files", "delete", file));
            }
            else if (!x!.SequenceEqual(y!))
            {
                // Files whose bytes differ are reported as updated even when ChangedJsonKeys finds
                // no key difference, for example after reformatting.
                changes.Add(new ConfigBackupItemChange("server-files", "update", file, ChangedJsonKeys(x, y!)));
            }
        }

        // ---- Sieve scripts ----
        var sa = SieveOf(a).ToDictionary(s => s.Account + "/" + s.Name, StringComparer.Ordinal);
        var sb = SieveOf(b).ToDictionary(s => s.Account + "/" + s.Name, StringComparer.Ordinal);
        foreach (var key in sa.Keys.Union(sb.Keys).Order(StringComparer.Ordinal))
        {
            var inBefore = sa.TryGetValue(key, out var x);
            var inAfter = sb.TryGetValue(key, out var y);
            if (!inBefore)
            {
                changes.Add(new ConfigBackupItemChange("sieve", "create", key));
            }
            else if (!inAfter)
            {
                changes.Add(new ConfigBackupItemChange("sieve", "delete", key));
            }
            else if (x != y)
            {
                // The records also differ when only the visual rules changed. Such an update
                // carries an empty field list.
                changes.Add(new ConfigBackupItemChange("sieve", "update", key,
                    Fields: [.. (x!.SieveSource != y!.SieveSource ? new[] { "script" } : []), .. (x.Active != y.Active ? new[] { "active" } : [])]));
            }
        }

        // ---- secrets: digests per secret value, never values ----
        var da = a.Manifest.SecretDigests;
        var db = b.Manifest.SecretDigests;
        foreach (var key in da.Keys.Union(db.Keys).Order(StringComparer.Ordinal))
        {
            // Keys are split at the first '/': 'server-files/secureshare/secureshare-policy.json'
            // gives section 'server-files' and item 'secureshare/secureshare-policy.json'. The
            // install section is left out of the diff.
            var slash = key.IndexOf('/');
            var section = key[..slash];
            var ident = key[(slash + 1)..];
            if (section == "install")
            {
                continue;
            }

            var inBefore = da.TryGetValue(key, out var x);
            var inAfter = db.TryGetValue(key, out var y);
            if (!inBefore)
            {
                changes.Add(new ConfigBackupItemChange(section, "create", ident, Note: "secret"));
            }
            else if (!inAfter)
            {
                changes.Add(new ConfigBackupItemChange(section, "delete", ident, Note: "secret"));
            }
            else if (x != y)
            {
                changes.Add(new ConfigBackupItemChange(section, "update", ident, Note: "secret"));
            }
        }

        return changes;
    }

    /// <summary>
    /// Either side may be the current pseudo-id. Both are loaded within the caller's scope, and the
    /// changes are also counted per section.
    /// </summary>
    public async Task<ConfigBackupDiff> DiffAsync(Principal caller, Guid? tenantScope, string from, string to, CancellationToken ct)
    {
        var a = await LoadForAsync(caller, from, tenantScope, ct);
        var b = await LoadForAsync(caller, to, tenantScope, ct);
        var diff = new ConfigBackupDiff { From = from, To = to };
        diff.Changes.AddRange(Compare(a, b));
        foreach (var g in diff.Changes.GroupBy(c => c.Section))
        {
            diff.ChangedPerSection[g.Key] = g.Count();
        }

        return diff;
    }

    /// <summary>
    /// Runs in server scope only: FileFor with a null scope sees every stored backup. The full
    /// package is read and verified.
    /// </summary>
    internal (ConfigBackupManifest Manifest, IReadOnlyCollection<string> Sections) Describe(string id)
    {
        if (FileFor(id, null) is null)
        {
            throw new FileNotFoundException("Backup not found.");
        }

        var pkg = LoadById(id);
        return (pkg.Manifest, SectionsOf(pkg));
    }

    /// <summary>
    /// Each section counted in the manifest is offered, even with a count of 0, plus one
    /// 'config:&lt;area&gt;' for each config file present in the package.
    /// </summary>
    private static HashSet<string> SectionsOf(Package pkg)
    {
        var result = new HashSet<string>(pkg.Manifest.SectionCounts.Keys, StringComparer.Ordinal);
        foreach (var f in pkg.Files.Keys.Where(p => p.StartsWith("config/", StringComparison.Ordinal)))
        {
            result.Add("config:" + Path.GetFileNameWithoutExtension(f));
        }

        return result;
    }

    /// <summary>
    /// Matches the suffix '@' plus the domain, ignoring case. A subdomain does not match, because
    /// the '@' must come directly before the domain.
    /// </summary>
    private static bool InDomain(string address, string domain) =>
        address.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Domains match by name, accounts and distribution lists by address, and shares by the address
    /// before the first '/'. Every other kind counts as outside the domain and is dropped in a
    /// domain restore.
    /// </summary>
    private static bool ResourceInDomain(ConfigResource r, string domain) => r.Kind switch
    {
        "Domain" => r.Name.Equals(domain, StringComparison.OrdinalIgnoreCase),
        "Account" or "DistributionList" => InDomain(r.Name, domain),
        "Share" => InDomain(r.Name.Split('/')[0], domain),
        _ => false,
    };

    /// <summary>
    /// Restores a stored version without an uploaded package or transform.
    /// </summary>
    public Task<ConfigBackupRestoreResult> RestoreAsync(
        Principal caller,
        Guid? tenantScope,
        string id,
        ConfigBackupRestoreRequest req,
        string? clientInfo,
        CancellationToken ct) => RestoreAsync(caller, tenantScope, id, req, clientInfo, null, null, ct);

    /// <summary>
    /// Runs a restore, or with DryRun only its preview. Sections are checked against the scope and
    /// the package, and secrets are opened only when a chosen section needs them. Then, under the
    /// lock, a safety snapshot is written and the sections are applied in a fixed order. Failures
    /// come back as error codes in the result rather than as exceptions.
    /// </summary>
    internal async Task<ConfigBackupRestoreResult> RestoreAsync(
        Principal caller,
        Guid? tenantScope,
        string id,
        ConfigBackupRestoreRequest req,
        string? clientInfo,
        Package? package,
        IRestoreTransform? transform,
        CancellationToken ct)
    {
        var result = new ConfigBackupRestoreResult { DryRun = req.DryRun };
        // A package passed in without being stored can only be previewed.
        if (package is not null && !req.DryRun)
        {
            return Fail(result, "NOT_STORED", "Import the package before a real restore.");
        }

        // A restore from storage needs a real id. The current pseudo-id describes the live state
        // and cannot be a source.
        if (package is null && (id is null || id == CurrentId))
        {
            return Fail(result, "NOT_FOUND", "Pick a stored version to restore.");
        }

        Package pkg;
        try
        {
            pkg = package ?? await LoadForAsync(caller, id!, tenantScope, ct);
        }
        catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException)
        {
            // Load errors become NOT_FOUND or INVALID_PACKAGE results instead of exceptions.
            return Fail(result, ex is FileNotFoundException ? "NOT_FOUND" : "INVALID_PACKAGE", ex.Message);
        }

        // The transform sees the plain files before sections are computed, so its edits affect the
        // config sections that SectionsOf derives from the file names.
        transform?.TransformPlain(pkg.Files, result);

        var m = pkg.Manifest;
        // A tenant caller is confined to its own tenant. A server administrator restoring a tenant
        // backup works in that backup's tenant, and only server backups run in server scope.
        var scope = tenantScope ?? (m.Scope == "tenant" ? m.TenantId : null);
        var available = SectionsOf(pkg);
        // Server scope allows every section. Tenant scope allows only config areas and the tenant
        // sections.
        static bool TenantAllowed(string s, Guid? scope) => scope is null || s.StartsWith("config:", StringComparison.Ordinal)
            || ConfigBackupSections.TenantSections.Contains(s);
        var domain = string.IsNullOrWhiteSpace(req.Domain) ? null : req.Domain.Trim().ToLowerInvariant();

        HashSet<string> sections;
        // Requested names are trimmed and lower-cased. The first forbidden or unknown name ends
        // the request before anything is opened or written.
        if (req.Sections is { Count: > 0 })
        {
            sections = req.Sections.Select(s => s.Trim().ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            if (sections.FirstOrDefault(s => !TenantAllowed(s, scope)) is { } forbidden)
            {
                return Fail(result, "FORBIDDEN_SECTION", "Section '" + forbidden + "' is server-wide; only server administrators restore it.");
            }

            if (sections.FirstOrDefault(s => !available.Contains(s)) is { } unknown)
            {
                return Fail(result, "UNKNOWN_SECTION", $"Section '{unknown}' is not in this backup. Available: {string.Join(", ", available.Order(StringComparer.Ordinal))}.");
            }
        }
        else
        {
            // Without an explicit list, every allowed section except the explicit-only ones is
            // chosen.
            sections = available.Where(s => TenantAllowed(s, scope) && !ConfigBackupSections.ExplicitOnlySections.Contains(s)).ToHashSet(StringComparer.Ordinal);
            if (domain is not null)
            {
                // One domain only: no server-wide sections.
                sections.RemoveWhere(s => s is "tls-certificates" or "api-keys" or "server-files" or "licence");
            }
        }

        // This check runs after section selection and applies to both explicit and default lists.
        if (domain is not null && req.Prune)
        {
            return Fail(result, "PRUNE_WITH_DOMAIN", "Prune is not possible for a single domain.");
        }

        if (transform is not null)
        {
            if (req.Sections is not { Count: > 0 })
            {
                // Sections the transform adds are included when the backup has them.
                sections.UnionWith(transform.IncludedSections.Where(
                    s => available.Contains(s) && TenantAllowed(s, scope) && (domain is null || s == "passwords")));
            }

            // Exclusions apply even to sections that the caller named explicitly.
            sections.ExceptWith(transform.ExcludedSections);
        }

        // server-files is treated as secret here, because some state files are stored in the
        // encrypted bundle.
        var secretSections = sections.Where(s => ConfigBackupSections.SecretSections.Contains(s) || s == "server-files").ToList();
        ConfigBackupSecretBundle? bundle = null;
        // The bundle is opened when a real secret section is chosen, or when server-files is
        // chosen and the manifest lists encrypted server files. Plain server files alone need no
        // passphrase.
        var wantsSecrets = secretSections.Any(s => s != "server-files"
            || m.SecretDigests.Keys.Any(k => k.StartsWith("server-files/", StringComparison.Ordinal)));
        if (wantsSecrets)
        {
            // The server's own sealed private key is passed as the fallback for packages that
            // carry none.
            bundle = OpenSecrets(pkg, req.Passphrase, out var code, GetSettings().SealedPrivateKey);
            if (bundle is null)
            {
                // An explicitly requested secret section is an error without the passphrase.
                switch (code)
                {
                    case "BAD_PASSPHRASE":
                        // A wrong passphrase is audited as a failed attempt and fails the request,
                        // even for a preview.
                        await AuditAsync(caller, req.DryRun ? "config.restore.preview" : "config.restore", m.Id, "wrong passphrase or recovery key", ok: false, scope, ct);
                        return Fail(result, code, "The passphrase or recovery key does not open this backup.");
                    // A missing passphrase is only a warning for a preview or a default selection.
                    // It is a failure for a real restore with named sections.
                    case "PASSPHRASE_REQUIRED" when req.DryRun || req.Sections is not { Count: > 0 }:
                        result.Warnings.Add("Without the passphrase or recovery key the secret sections are skipped: " + string.Join(", ", secretSections.Order(StringComparer.Ordinal)) + ".");
                        break;
                    case "PASSPHRASE_REQUIRED":
                        return Fail(result, code, "Restoring secrets (DKIM keys, passwords, certificates, API keys, licence) needs the backup passphrase or recovery key.");
                    default:
                        // NO_SECRETS: this backup simply contains no secret bundle.
                        result.Warnings.Add("This backup contains no secrets (no backup key was set up when it was made); secret sections are skipped.");
                        break;
                }

                // The secret sections are dropped, but server-files stays so that its plaintext
                // files can still be staged.
                foreach (var s in secretSections.Where(s => s != "server-files"))
                {
                    sections.Remove(s);
                }
            }
            else
            {
                transform?.TransformSecrets(bundle, result);
            }
        }

        // In a tenant backup the password hashes are in the server-only bundle.
        var passwordSource = bundle;
        // Tenant backups keep the password hashes in the server-only bundle. That bundle is tried
        // with the same passphrase only after the main bundle has opened.
        if (bundle is not null && m.Scope == "tenant" && sections.Contains("passwords"))
        {
            passwordSource = OpenServerOnly(pkg, req.Passphrase, GetSettings().SealedPrivateKey);
            if (passwordSource is null)
            {
                sections.Remove("passwords");
                result.Warnings.Add(pkg.ServerOnlyEnc is null
                    ? "This tenant backup contains no password hashes; passwords are skipped."
                    : "Password hashes in tenant backups open only with the server backup key (passphrase or recovery key of the server administrator); passwords are skipped.");
            }
        }

        // True when the opened bundle will be applied to at least one secret section, so the
        // safety snapshot must also be able to keep the current secrets.
        var secretsNeeded = bundle is not null && sections.Any(s => ConfigBackupSections.SecretSections.Contains(s));
        // A server-wide safety snapshot is protected by the backup key when one is set up;
        // otherwise the given passphrase protects it.
        var settings = GetSettings();
        // In server scope with a configured key, the snapshot is sealed with that key alone.
        // Otherwise the request passphrase, if any, is added as a passphrase wrap.
        var safetyPassphrase = settings.KeyConfigured && scope is null ? null : req.Passphrase;
        // With no key and no passphrase the snapshot could not keep secrets, so a real restore of
        // secret sections stops here before anything changes.
        if (req.DryRun == false && secretsNeeded && !settings.KeyConfigured && string.IsNullOrWhiteSpace(safetyPassphrase))
        {
            return Fail(result, "SAFETY_SNAPSHOT_NEEDS_PASSPHRASE", "No backup key is set up and no passphrase was given: the safety snapshot could not keep the current secrets, so secret sections are not restored.");
        }

        await _lock.WaitAsync(ct);
        try
        {
            if (!req.DryRun)
            {
                // Safety snapshot directly before the restore (secrets only if decryptable now).
                try
                {
                    // The snapshot captures the live state of the same scope and is sealed like
                    // any backup. If it fails, the restore stops unless Force is set; with Force,
                    // SafetySnapshotId stays null.
                    var safety = await CaptureAsync(caller, scope, ct);
                    // The snapshot needs a fresh id before Seal, because Seal binds the ciphertext
                    // to it.
                    safety.Manifest.Id = NewId(safety.Manifest.CreatedUtc);
                    safety.Manifest.Reason = "pre-restore";
                    safety.Manifest.Label = "before restore of " + m.Id;
                    Seal(safety, string.IsNullOrWhiteSpace(safetyPassphrase) ? null : safetyPassphrase);
                    Directory.CreateDirectory(_versionsDir);
                    await File.WriteAllBytesAsync(PathOf(safety.Manifest.Id), WriteZip(safety), ct);
                    result.SafetySnapshotId = safety.Manifest.Id;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Safety snapshot before the restore failed");
                    if (!req.Force)
                    {
                        return Fail(result, "SAFETY_SNAPSHOT_FAILED", "The safety snapshot before the restore failed: " + ex.Message + " (use force to restore anyway).");
                    }
                }
            }

            var store = _services.GetRequiredService<IMailStore>();
            // Keys of the resources that the configuration step plans to create or change. Later
            // steps use them to report items for domains or accounts that exist only after that
            // step as 'create' rather than 'skipped'.
            var planned = new HashSet<string>(StringComparer.Ordinal);

            // 1) Configuration as code (idempotent apply with the restore options + prune).
            var areas = sections.Where(s => s.StartsWith("config:", StringComparison.Ordinal))
                .Select(s => s["config:".Length..]).ToList();
            // Configuration runs first, so domains and accounts it creates exist before DKIM keys,
            // passwords and Sieve scripts are applied to them. If it fails, the restore ends with
            // nothing else applied.
            if (areas.Count > 0)
            {
                var ok = await RestoreConfigAsync(caller, pkg, areas, domain, scope, req, clientInfo, planned, result, ct);
                if (!ok)
                {
                    await AuditAsync(caller, req.DryRun ? "config.restore.preview" : "config.restore", m.Id, "failed: " + result.Error, ok: false, scope, ct);
                    return result;
                }
            }

            // 2) Secrets
            if (bundle is not null && sections.Contains("dkim"))
            {
                await RestoreDkimAsync(store, bundle, domain, scope, req.DryRun, planned, result, ct);
            }

            if (passwordSource is not null && sections.Contains("passwords"))
            {
                // TOTP secrets are restored only from server backups. Tenant backups carry none,
                // so the live value is kept.
                await RestorePasswordsAsync(store, passwordSource, domain, scope, withTotp: m.Scope != "tenant", req.DryRun, planned, result, ct);
            }

            // 3) Sieve scripts
            if (sections.Contains("sieve"))
            {
                await RestoreSieveAsync(store, pkg, domain, scope, req.DryRun, planned, result, ct);
            }

            // 4) Server-level state (server scope only)
            if (scope is null)
            {
                // API keys, certificates and files are skipped in tenant scope, even when they
                // were selected.
                if (bundle is not null && sections.Contains("api-keys"))
                {
                    await RestoreApiKeysAsync(store, bundle, req.ReactivateRevokedKeys, req.DryRun, result, ct);
                }

                if (bundle is not null && sections.Contains("tls-certificates"))
                {
                    await RestoreTlsAsync(store, bundle, req.DryRun, result, ct);
                }

                if (sections.Contains("server-files") || sections.Contains("licence"))
                {
                    await StageFilesAsync(caller, pkg, bundle, sections, req.DryRun, result, ct);
                }
            }

            if (!req.DryRun)
            {
                // Caches are refreshed once, after all steps. A preview leaves them untouched.
                await RefreshCachesAsync(ct);
            }

            result.Ok = true;
            result.SectionsRestored.AddRange(sections.Order(StringComparer.Ordinal));
            // Items reported as 'unchanged' are not counted as changes in the audit entry.
            var changed = result.Changes.Count(c => c.Action != "unchanged");
            await AuditAsync(caller, req.DryRun ? "config.restore.preview" : "config.restore", m.Id,
                $"{(domain is null ? "" : "domain " + domain + ", ")}sections {string.Join(", ", result.SectionsRestored)}: {changed} change(s){(result.RestartRequired ? ", files staged for restart" : "")}", ok: true, scope, ct);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static ConfigBackupRestoreResult Fail(ConfigBackupRestoreResult r, string code, string message)
    {
        r.Ok = false;
        r.ErrorCode = code;
        r.Error = message;
        return r;
    }

    private async Task<bool> RestoreConfigAsync(
        Principal caller,
        Package pkg,
        List<string> areas,
        string? domain,
        Guid? scope,
        ConfigBackupRestoreRequest req,
        string? clientInfo,
        HashSet<string> planned,
        ConfigBackupRestoreResult result,
        CancellationToken ct)
    {
        // Only the files of the selected areas are parsed, and planning and applying run with
        // those same areas.
        var cac = _services.GetRequiredService<ConfigAsCodeService>();
        var files = pkg.Files
            .Where(f => f.Key.StartsWith("config/", StringComparison.Ordinal) && areas.Contains(Path.GetFileNameWithoutExtension(f.Key)))
            .Select(f => (f.Key, System.Text.Encoding.UTF8.GetString(f.Value)));
        var set = ConfigYaml.Parse(files);
        if (domain is not null)
        {
            // Only the resources of that domain; singleton settings are left out.
            set.Resources.RemoveAll(r => !ResourceInDomain(r, domain));
            set.ManifestAreas.Clear();
        }

        var store = _services.GetRequiredService<IMailStore>();

        // API keys that were revoked or deleted since the backup are not re-created by
        // plain apply: they are listed as skipped.
        foreach (var r in set.Resources.Where(r => r.Kind == "ApiKey").ToList())
        {
            // The loop walks a copy (ToList) because it removes resources from the set. A name
            // that does not parse as a GUID counts as a missing key.
            Principal? live = Guid.TryParse(r.Name, out var keyId) ? await store.GetPrincipalByIdAsync(keyId, ct) : null;
            if (live is { Type: PrincipalType.ApiKey, IsActive: true, DeletedAtUtc: null })
            {
                continue;
            }

            set.Resources.Remove(r);
            result.Changes.Add(new ConfigBackupItemChange("config:" + cac.ByKind[r.Kind].Area, "skipped", r.Kind + " " + r.Name,
                Note: "revoked or deleted since the backup"));
        }

        var options = new ConfigRunOptions(Prune: req.Prune, Force: req.Force, Areas: areas, TenantScope: scope);
        ConfigPlan plan;
        // A preview only plans, while a real restore applies. In both cases the resulting plan
        // feeds the report.
        if (req.DryRun)
        {
            plan = await cac.PlanAsync(caller, set, options, ct);
        }
        else
        {
            var apply = await cac.ApplyAsync(caller, set, options, clientInfo ?? "config-restore", ct);
            plan = apply.Plan;
            // When apply fails, the plan and its error issues are stored before returning. The
            // code is VALIDATION_FAILED when the plan has errors and APPLY_FAILED otherwise.
            if (!apply.Ok)
            {
                result.ConfigPlan = ConfigAsCodeEndpoints.PlanJson(plan, req.Prune);
                result.Issues.AddRange(plan.Issues.Where(i => i.Severity == "error").Select(i => i.ToString()));
                Fail(result, plan.HasErrors ? "VALIDATION_FAILED" : "APPLY_FAILED",
                    (apply.Error ?? "Configuration restore failed.") + (apply.RolledBack ? " The configuration changes were rolled back; nothing else was restored." : string.Empty));
                return false;
            }
        }

        result.ConfigPlan = ConfigAsCodeEndpoints.PlanJson(plan, req.Prune);
        foreach (var issue in plan.Issues)
        {
            if (issue.Severity == "error")
            {
                result.Issues.Add(issue.ToString());
            }
            else
            {
                result.Warnings.Add(issue.ToString());
            }
        }

        // Each planned change is added to the result with its action name lower-cased, and its key
        // is added to planned.
        foreach (var ch in plan.Changes)
        {
            planned.Add(ch.Key);
            result.Changes.Add(new ConfigBackupItemChange(
                "config:" + cac.ByKind[ch.Kind].Area,
                ch.Action.ToString().ToLowerInvariant(),
                ch.Kind + " " + ch.Name,
                Fields: ch.Fields.Select(f => f.Path).ToList()));
        }

        // A preview with validation errors still returns the plan, issues and changes, but it is
        // reported as failed.
        if (plan.HasErrors && req.DryRun)
        {
            Fail(result, "VALIDATION_FAILED", "The configuration in this backup does not validate against the server; see issues.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Bundle keys are lower-case domain names, compared against the lower-cased domain filter.
    /// </summary>
    private async Task RestoreDkimAsync(IMailStore store, ConfigBackupSecretBundle bundle, string? domain, Guid? scope, bool dryRun, HashSet<string> planned, ConfigBackupRestoreResult result, CancellationToken ct)
    {
        foreach (var (name, keys) in bundle.Dkim)
        {
            if (domain is not null && name != domain)
            {
                continue;
            }

            var d = await store.GetDomainByNameAsync(name, ct);
            // A missing domain is reported as 'create' when the configuration step plans it, which
            // matters in a preview where nothing has been created yet, and otherwise as 'skipped'.
            if (d is null)
            {
                result.Changes.Add(new ConfigBackupItemChange("dkim", planned.Contains(ConfigFormat.KeyOf("Domain", name)) ? "create" : "skipped", name,
                    Note: planned.Contains(ConfigFormat.KeyOf("Domain", name)) ? "after the domain is created" : "domain does not exist"));
                continue;
            }

            // Domains of another tenant are passed over without a report entry.
            if (scope is not null && d.TenantId != scope)
            {
                continue;
            }

            var current = new DkimKeys(d.DkimRsaSelector, d.DkimRsaPrivateKeyPem, d.DkimEd25519Selector, d.DkimEd25519PrivateKeyPem, d.DkimSelector, d.DkimPrivateKeyPem, d.DkimSigningMode);
            if (current == keys)
            {
                result.Changes.Add(new ConfigBackupItemChange("dkim", "unchanged", name));
                continue;
            }

            var diffs = new List<string>();
            if (current.RsaPrivateKeyPem != keys.RsaPrivateKeyPem || current.RsaSelector != keys.RsaSelector)
            {
                diffs.Add("rsa");
            }

            if (current.Ed25519PrivateKeyPem != keys.Ed25519PrivateKeyPem || current.Ed25519Selector != keys.Ed25519Selector)
            {
                diffs.Add("ed25519");
            }

            if (current.LegacyPrivateKeyPem != keys.LegacyPrivateKeyPem || current.LegacySelector != keys.LegacySelector)
            {
                diffs.Add("legacy");
            }

            if (current.SigningMode != keys.SigningMode)
            {
                diffs.Add("mode");
            }

            result.Changes.Add(new ConfigBackupItemChange("dkim", "update", name, Fields: diffs, Note: "check the DNS records if the selectors changed"));
            if (!dryRun)
            {
                // Null selectors and a null signing mode in the backup keep the live values. The
                // private keys are taken as stored, including null, so a key type absent from the
                // backup is removed from the domain.
                await store.UpsertDomainAsync(d with
                {
                    DkimRsaSelector = keys.RsaSelector ?? d.DkimRsaSelector,
                    DkimRsaPrivateKeyPem = keys.RsaPrivateKeyPem,
                    DkimEd25519Selector = keys.Ed25519Selector ?? d.DkimEd25519Selector,
                    DkimEd25519PrivateKeyPem = keys.Ed25519PrivateKeyPem,
                    DkimSelector = keys.LegacySelector ?? d.DkimSelector,
                    DkimPrivateKeyPem = keys.LegacyPrivateKeyPem,
                    DkimSigningMode = keys.SigningMode ?? d.DkimSigningMode,
                }, ct);
            }
        }
    }

    private async Task RestorePasswordsAsync(
        IMailStore store,
        ConfigBackupSecretBundle bundle,
        string? domain,
        Guid? scope,
        bool withTotp,
        bool dryRun,
        HashSet<string> planned,
        ConfigBackupRestoreResult result,
        CancellationToken ct)
    {
        // Accounts are looked up by the bundle key, which is the lower-cased address. Deleted
        // principals and principals of other types count as missing.
        foreach (var (account, cred) in bundle.Passwords)
        {
            if (domain is not null && !InDomain(account, domain))
            {
                continue;
            }

            var p = await store.GetPrincipalByAddressAsync(account, ct);
            if (p is null || p.DeletedAtUtc is not null || !IsUserType(p))
            {
                var accountKey = ConfigFormat.KeyOf("Account", account);
                var create = planned.Contains(accountKey);
                result.Changes.Add(new ConfigBackupItemChange("passwords", create ? "create" : "skipped", account,
                    Note: create ? "after the account is created" : "account does not exist"));
                continue;
            }

            // In tenant scope, accounts of other tenants and administrators are passed over
            // without a report entry.
            if (scope is not null && (p.TenantId != scope || IsPrivileged(p)))
            {
                continue;
            }

            // Without TOTP, the target takes the live TOTP secret, so only the password hash can
            // differ. A changed hash then reports the field 'password' alone.
            var target = withTotp ? cred : cred with { TotpSecret = p.TotpSecret };
            if (p.PasswordPhc == target.PasswordPhc && p.TotpSecret == target.TotpSecret)
            {
                result.Changes.Add(new ConfigBackupItemChange("passwords", "unchanged", account));
                continue;
            }

            var diffs = new List<string>();
            if (p.PasswordPhc != target.PasswordPhc)
            {
                diffs.Add("password");
            }

            if (p.TotpSecret != target.TotpSecret)
            {
                diffs.Add("totp");
            }

            result.Changes.Add(new ConfigBackupItemChange("passwords", "update", account, Fields: diffs));
            if (!dryRun)
            {
                await store.UpsertPrincipalAsync(p with { PasswordPhc = target.PasswordPhc, TotpSecret = target.TotpSecret }, ct);
            }
        }
    }

    private async Task RestoreSieveAsync(IMailStore store, Package pkg, string? domain, Guid? scope, bool dryRun, HashSet<string> planned, ConfigBackupRestoreResult result, CancellationToken ct)
    {
        // Scripts are matched by name within the account and are only created or updated. Scripts
        // missing from the backup are left in place.
        foreach (var s in SieveOf(pkg))
        {
            if (domain is not null && !InDomain(s.Account, domain))
            {
                continue;
            }

            var item = s.Account + "/" + s.Name;
            var p = await store.GetPrincipalByAddressAsync(s.Account, ct);
            if (p is null || p.DeletedAtUtc is not null || !IsUserType(p))
            {
                var create = planned.Contains(ConfigFormat.KeyOf("Account", s.Account));
                result.Changes.Add(new ConfigBackupItemChange("sieve", create ? "create" : "skipped", item, Note: create ? "after the account is created" : "account does not exist"));
                continue;
            }

            if (scope is not null && (p.TenantId != scope || IsPrivileged(p)))
            {
                continue;
            }

            var scripts = await store.ListSieveScriptsAsync(p.Id, ct);
            var existing = scripts.FirstOrDefault(x => x.Name == s.Name);
            if (existing is not null && existing.SieveSource == s.SieveSource && existing.IsActive == s.Active && existing.VisualRulesJson == s.VisualRulesJson)
            {
                result.Changes.Add(new ConfigBackupItemChange("sieve", "unchanged", item));
                continue;
            }

            result.Changes.Add(new ConfigBackupItemChange("sieve", existing is null ? "create" : "update", item));
            if (!dryRun)
            {
                // An updated script keeps its id and creation time. A new script gets a version 7
                // GUID and the current time.
                await store.UpsertSieveScriptAsync(new UserSieveScript
                {
                    Id = existing?.Id ?? Guid.CreateVersion7(),
                    PrincipalId = p.Id,
                    Name = s.Name,
                    SieveSource = s.SieveSource,
                    VisualRulesJson = s.VisualRulesJson,
                    IsActive = s.Active,
                    CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                }, ct);
            }
        }
    }

    /// <summary>
    /// Keys are matched to live principals by id, not by name.
    /// </summary>
    private static async Task RestoreApiKeysAsync(IMailStore store, ConfigBackupSecretBundle bundle, bool reactivateRevoked, bool dryRun, ConfigBackupRestoreResult result, CancellationToken ct)
    {
        foreach (var backup in bundle.ApiKeys)
        {
            var live = await store.GetPrincipalByIdAsync(backup.Id, ct);
            // The flag is true when the live principal is an active, undeleted API key. When it is
            // false and reactivation is not requested, the key is reported as skipped and left
            // alone.
            var revokedSince = live is { Type: PrincipalType.ApiKey, IsActive: true, DeletedAtUtc: null };
            if (!revokedSince && !reactivateRevoked)
            {
                result.Changes.Add(new ConfigBackupItemChange("api-keys", "skipped", backup.Name,
                    Note: "revoked or deleted since the backup; set reactivateRevokedKeys to bring it back"));
                continue;
            }

            // Tokens the key still has are not inserted again.
            var occupiedTokenIds = live is null ? Array.Empty<AppPassword>() : await store.ListAppPasswordsAsync(backup.Id, ct);
            var tokens = reactivateRevoked
                ? backup.Tokens.Where(t => occupiedTokenIds.All(x => x.Id != t.Id)).ToList()
                : new List<AppPassword>();
            if (!reactivateRevoked && backup.Tokens.Any(t => occupiedTokenIds.All(x => x.Id != t.Id)))
            {
                result.Warnings.Add($"API key {backup.Name}: tokens revoked since the backup stay revoked (set reactivateRevokedKeys to restore them).");
            }

            // Idempotent: restoring the same backup twice creates no further tokens.
            if (revokedSince && tokens.Count == 0 && live!.DisplayName == backup.DisplayName)
            {
                // An active key with no tokens to add and an unchanged display name is reported as
                // unchanged. The flag being true guarantees that live is not null here.
                result.Changes.Add(new ConfigBackupItemChange("api-keys", "unchanged", backup.Name));
                continue;
            }

            result.Changes.Add(new ConfigBackupItemChange("api-keys",
                live is null ? "create" : "update", backup.Name, Fields: tokens.Count > 0 ? new[] { "token" } : null,
                Note: revokedSince ? null : "reactivated"));
            if (dryRun)
            {
                continue;
            }

            // The upsert sets the backed-up tenant, domain, role, name and display name and marks
            // the key active, bulk-exempt and undeleted. A missing principal is created under its
            // old id.
            await store.UpsertPrincipalAsync((live ?? new Principal { Id = backup.Id, TenantId = backup.TenantId, Name = backup.Name }) with
            {
                TenantId = backup.TenantId,
                DomainId = backup.DomainId,
                Type = PrincipalType.ApiKey,
                Role = backup.Role,
                Name = backup.Name,
                DisplayName = backup.DisplayName,
                IsActive = true,
                IsBulkExempt = true,
                DeletedAtUtc = null,
            }, ct);
            foreach (var t in tokens)
            {
                await store.InsertAppPasswordAsync(t with { PrincipalId = backup.Id }, ct);
            }
        }
    }

    private async Task RestoreTlsAsync(IMailStore store, ConfigBackupSecretBundle bundle, bool dryRun, ConfigBackupRestoreResult result, CancellationToken ct)
    {
        // Live certificates are indexed by domain name ignoring case, so a backup entry replaces
        // the live certificate of the same domain whatever its case.
        var current = (await store.ListTlsCertificatesAsync(ct)).ToDictionary(c => c.DomainName, StringComparer.OrdinalIgnoreCase);
        foreach (var c in bundle.TlsCertificates)
        {
            // When the domain has no live certificate, live is null and the entry is reported as
            // create.
            if (current.TryGetValue(c.DomainName, out var live) && live.CertPemChain == c.CertPemChain && live.PrivateKeyPem == c.PrivateKeyPem)
            {
                result.Changes.Add(new ConfigBackupItemChange("tls-certificates", "unchanged", c.DomainName));
                continue;
            }

            // This is only a warning; a certificate in the backup that expires earlier is still
            // restored.
            if (live is not null && live.NotAfterUtc > c.NotAfterUtc)
            {
                result.Warnings.Add($"The certificate for {c.DomainName} in the backup expires earlier ({c.NotAfterUtc:yyyy-MM-dd}) than the current one ({live.NotAfterUtc:yyyy-MM-dd}).");
            }

            result.Changes.Add(new ConfigBackupItemChange("tls-certificates", live is null ? "create" : "update", c.DomainName,
                Note: $"valid until {c.NotAfterUtc:yyyy-MM-dd}"));
            if (!dryRun)
            {
                await store.UpsertTlsCertificateAsync(c, ct);
                try
                {
                    // Hot reload runs only when an SNI selector is registered. The certificate is
                    // stored either way, and a reload error becomes a warning.
                    _services.GetService<DynamicSniCertificateSelector>()?.HotReloadCertificate(c);
                }
                catch (Exception ex) // NOSONAR
                {
                    result.Warnings.Add($"The certificate for {c.DomainName} is restored but could not be loaded right away ({ex.Message}); it is used after the next restart.");
                }
            }
        }
    }

    /// <summary>Stages the changed state and licence files; they are applied at the next start.</summary>
    private async Task StageFilesAsync(Principal caller, Package pkg, ConfigBackupSecretBundle? bundle, HashSet<string> sections, bool dryRun, ConfigBackupRestoreResult result, CancellationToken ct)
    {
        // Compares each candidate file with the live one and collects those that differ. For a
        // real restore it replaces the pending-restore directory with them plus pending.json.
        // liveHashes records each live file's hash at staging time, or an empty string for a file
        // that does not exist, and the start-up step checks it before overwriting.
        var staged = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        var liveHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        void AddFile(string section, string rel, byte[] data)
        {
            // Only names on StateFiles or LicenceFiles are accepted, so no other path under the
            // data directory is ever staged.
            var known = section == "licence"
                ? LicenceFiles.Contains(rel)
                : StateFiles.Contains(rel);
            if (!known)
            {
                result.Warnings.Add("Ignored unknown file '" + rel + "' in the backup.");
                return;
            }

            var live = Path.Combine(_dataDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
            var current = File.Exists(live) ? File.ReadAllBytes(live) : null;
            // Byte-identical files are reported as unchanged and are not staged.
            if (current is not null && current.AsSpan().SequenceEqual(data))
            {
                result.Changes.Add(new ConfigBackupItemChange(section, "unchanged", rel));
                return;
            }

            result.Changes.Add(new ConfigBackupItemChange(section, current is null ? "create" : "update", rel, Note: "applied at the next start"));
            staged[rel] = data;
            liveHashes[rel] = current is null ? string.Empty : Sha256Hex(current);
        }

        if (sections.Contains("server-files"))
        {
            // Plain server/ entries and encrypted server-files/ entries go through the same check.
            // The encrypted ones are included only when the bundle was opened.
            foreach (var (name, data) in pkg.Files.Where(f => f.Key.StartsWith("server/", StringComparison.Ordinal)))
            {
                AddFile("server-files", name["server/".Length..], data);
            }

            if (bundle is not null)
            {
                foreach (var (name, text) in bundle.Files.Where(f => f.Key.StartsWith("server-files/", StringComparison.Ordinal)))
                {
                    AddFile("server-files", name["server-files/".Length..], System.Text.Encoding.UTF8.GetBytes(text));
                }

                if (bundle.Files.ContainsKey("install/appsettings.json"))
                {
                    result.Warnings.Add("appsettings.json (storage and cluster settings) is in the backup but is never restored automatically.");
                }
            }
        }

        if (bundle is not null && sections.Contains("licence"))
        {
            foreach (var (name, text) in bundle.Files.Where(f => f.Key.StartsWith("licence/", StringComparison.Ordinal)))
            {
                AddFile("licence", name["licence/".Length..], System.Text.Encoding.UTF8.GetBytes(text));
            }
        }

        // A preview, or a restore with nothing to change, leaves any earlier staging untouched.
        if (dryRun || staged.Count == 0)
        {
            return;
        }

        var filesDir = Path.Combine(_pendingDir, "files");
        // A new staging replaces any earlier one completely.
        if (Directory.Exists(_pendingDir))
        {
            Directory.Delete(_pendingDir, true);
        }

        Directory.CreateDirectory(filesDir);
        foreach (var (rel, data) in staged)
        {
            var target = Path.Combine(filesDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, data, ct);
            result.PendingFiles.Add(rel);
        }

        var stagedUtc = DateTimeOffset.UtcNow;
        // The expiry is clamped to 1–720 hours again, so the lifetime stays in the range
        // UpdateSettingsAsync allows even if the stored value lies outside it.
        var expires = stagedUtc.AddHours(Math.Clamp(GetSettings().PendingExpiryHours, 1, 24 * 30));
        var manifest = new PendingManifest(pkg.Manifest.Id, stagedUtc, caller.Name, staged.Keys.ToList(), expires, liveHashes);
        // pending.json is written last. If staging stops earlier there is no manifest, and the
        // start-up step applies nothing.
        await File.WriteAllTextAsync(Path.Combine(_pendingDir, "pending.json"), JsonSerializer.Serialize(manifest, Json), ct);
        result.Warnings.Add($"The staged files are applied at the next start if it happens before {expires:yyyy-MM-dd HH:mm} UTC; a file changed on the server in the meantime is kept and not overwritten.");
    }

    /// <summary>
    /// Returns a summary of the staged restore from pending.json, or null when none exists or the
    /// file is not valid JSON. A missing expiry is the staging time plus DefaultPendingExpiryHours.
    /// </summary>
    public (string BackupId, DateTimeOffset StagedUtc, string StagedBy, IReadOnlyList<string> Files, DateTimeOffset? ExpiresUtc)? Pending()
    {
        var manifestPath = Path.Combine(_pendingDir, "pending.json");
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<PendingManifest>(File.ReadAllText(manifestPath), Json);
            return manifest is null ? null : (manifest.BackupId, manifest.StagedUtc, manifest.StagedBy, manifest.Files, manifest.ExpiresUtc ?? manifest.StagedUtc.AddHours(DefaultPendingExpiryHours));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Discards the whole pending directory, staged files and manifest alike. Returns false when
    /// nothing is staged.
    /// </summary>
    public async Task<bool> CancelPendingAsync(Principal caller, CancellationToken ct)
    {
        if (!Directory.Exists(_pendingDir))
        {
            return false;
        }

        Directory.Delete(_pendingDir, true);
        await AuditAsync(caller, "config.restore.cancel", "pending-restore", "staged files discarded", ok: true, null, ct);
        return true;
    }

    /// <summary>
    /// Applies staged files at start-up (called before the host is built; static, no DI).
    /// Files changed since the restore was staged are skipped (recorded in the report for the
    /// first audit entry); staged files past their expiry are discarded instead.
    /// </summary>
    public static int ApplyPendingFileRestore(string dataDirectory, ILogger? logger = null, DateTimeOffset? now = null)
    {
        // Returns the number of files copied in. The paths repeat the constructor's layout,
        // because no instance exists at this point.
        var root = Path.Combine(dataDirectory, "config-backup");
        var pendingDir = Path.Combine(root, "pending-restore");
        var manifestPath = Path.Combine(pendingDir, "pending.json");
        if (!File.Exists(manifestPath))
        {
            return 0;
        }

        var at = now ?? DateTimeOffset.UtcNow;
        var applied = new List<string>();
        var skipped = new List<string>();
        PendingManifest? manifest = null;
        var expired = false;
        try
        {
            manifest = JsonSerializer.Deserialize<PendingManifest>(File.ReadAllText(manifestPath), Json);
            // A manifest without ExpiresUtc expires DefaultPendingExpiryHours after staging. For
            // example, such files found 30 hours after staging are discarded.
            var expires = manifest?.ExpiresUtc ?? (manifest is null ? null : (DateTimeOffset?)manifest.StagedUtc.AddHours(DefaultPendingExpiryHours));
            if (manifest is not null && expires < at)
            {
                // An updated server could otherwise apply an ancient staged file years later.
                expired = true;
                logger?.LogWarning("Configuration restore: the files staged from backup {Id} on {Staged:O} expired on {Expires:O} and are discarded", manifest.BackupId, manifest.StagedUtc, expires);
            }

            var names = expired || manifest is null ? new List<string>() : manifest.Files;
            foreach (var rel in names)
            {
                if (!StateFiles.Contains(rel) && !LicenceFiles.Contains(rel))
                {
                    continue; // never apply overwrites of unknown files
                }

                var source = Path.Combine(pendingDir, "files", rel.Replace('/', Path.DirectorySeparatorChar));
                // A staged file that has disappeared is passed over and counted neither as applied
                // nor as skipped.
                if (!File.Exists(source))
                {
                    continue;
                }

                var target = Path.Combine(dataDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
                // A file is copied only when the live file still has the hash recorded at staging.
                // An empty recorded hash matches only a file that is still absent, because
                // LiveHash returns an empty string for a missing file. A missing hash map or entry
                // keeps the current file.
                if (manifest!.LiveHashes is null || !manifest.LiveHashes.TryGetValue(rel, out var expected) || LiveHash(target) != expected)
                {
                    skipped.Add(rel);
                    logger?.LogWarning("Configuration restore: {File} changed after the restore was staged (backup {Id}); the current file is kept", rel, manifest.BackupId);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Copying to a temporary sibling and renaming it over the target replaces the live
                // file by a rename rather than overwriting it during the copy.
                File.Copy(source, target + ".restore-tmp", overwrite: true);
                File.Move(target + ".restore-tmp", target, overwrite: true);
                applied.Add(rel);
            }

            if (!expired)
            {
                logger?.LogWarning("Configuration restore: {Count} file(s) from backup {Id} applied at start-up", applied.Count, manifest?.BackupId);
            }
        }
        catch (Exception ex) // NOSONAR
        {
            // On an error, the pending directory and its manifest are kept and no report is
            // written, so the next start tries again.
            logger?.LogError(ex, "Applying the staged configuration restore failed; the staged files are kept in {Dir}", pendingDir);
            return applied.Count;
        }

        // Report for the first audit entry after the start (read by the API after start).
        try
        {
            // The report is written whether files were applied, skipped or expired. A failure to
            // write it does not stop the cleanup below.
            var report = new PendingApplyReport(manifest?.BackupId, at, applied, skipped, expired);
            File.WriteAllText(Path.Combine(root, PendingReportFile), JsonSerializer.Serialize(report, Json));
        }
        catch (Exception ex) // NOSONAR
        {
            logger?.LogWarning(ex, "Writing the configuration restore report failed");
        }

        // The pending directory is removed after each completed pass, including expired ones.
        Directory.Delete(pendingDir, true);
        return applied.Count;
    }

    /// <summary>Writes the audit entry for the start-up apply report (called from the API once after start).</summary>
    public async Task AuditPendingApplyReportAsync(CancellationToken ct)
    {
        // The report is deleted before auditing, so it is audited at most once. The entry counts
        // as successful only when nothing expired and nothing was skipped.
        var path = Path.Combine(_root, PendingReportFile);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var report = JsonSerializer.Deserialize<PendingApplyReport>(await File.ReadAllTextAsync(path, ct), Json);
            File.Delete(path);
            if (report is null)
            {
                return;
            }

            var detail = report.Expired
                ? "staged files expired before the restart and were discarded"
                : $"{report.Applied.Count} staged file(s) applied at start-up"
                  + (report.Skipped.Count > 0 ? "; kept because changed after staging: " + string.Join(", ", report.Skipped) : string.Empty);
            await AuditAsync(SystemActor, "config.restore.startup", report.BackupId ?? "pending-restore", detail, ok: !report.Expired && report.Skipped.Count == 0, null, ct);
        }
        catch (Exception ex) when (ex is IOException or JsonException) // NOSONAR
        {
            _logger.LogWarning(ex, "Reading the configuration restore report failed");
        }
    }

    /// <summary>
    /// Returns an empty string for a missing file, the same value StageFilesAsync records for a
    /// file that did not exist at staging.
    /// </summary>
    private static string LiveHash(string full) =>
        File.Exists(full) ? Sha256Hex(File.ReadAllBytes(full)) : string.Empty;

    /// <summary>
    /// Reloads the local hot-path cache and, when a cluster is active, asks the other nodes to
    /// invalidate theirs. A failure is logged and does not undo the restore.
    /// </summary>
    private async Task RefreshCachesAsync(CancellationToken ct)
    {
        try
        {
            if (_services.GetService<HotPathCache>() is { } cache)
            {
                await cache.RefreshAsync(ct);
            }

            if (_services.GetService<IClusterCoordinator>() is { IsClusterActive: true } cluster)
            {
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
            }
        }
        catch (Exception ex) // NOSONAR
        {
            _logger.LogWarning(ex, "Cache refresh after the configuration restore failed");
        }
    }

    /// <summary>
    /// Contents of pending.json. ExpiresUtc and LiveHashes may be absent; readers then use the
    /// default expiry and keep every live file.
    /// </summary>
    private sealed record PendingManifest(string BackupId, DateTimeOffset StagedUtc, string StagedBy, List<string> Files, DateTimeOffset? ExpiresUtc = null, Dictionary<string, string>? LiveHashes = null);

    /// <summary>
    /// Outcome of the start-up apply, read back once by AuditPendingApplyReportAsync.
    /// </summary>
    internal sealed record PendingApplyReport(string? BackupId, DateTimeOffset AtUtc, List<string> Applied, List<string> Skipped, bool Expired);
}
