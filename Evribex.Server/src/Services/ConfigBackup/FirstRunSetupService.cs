using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Evribex.Core.Abstractions;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Security.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Server.Services.PipelineRestore;
using System.Diagnostics;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Bare-metal disaster recovery. Reinstalling Evribex on a machine and restoring
/// its configuration backup used to require a signed-in administrator — and a
/// fresh install has no such account. This service backs a small page at
/// <c>/setup/</c> that completes such a restore through the web instead of
/// through PowerShell:
/// <list type="number">
///   <item>a one-time setup token is generated on a fresh install and written to
///   <see cref="TokenFilePath"/>;</item>
///   <item>using it at the setup page proves control of the server's file system;</item>
///   <item>the configuration backup package is uploaded (unvalidated, exactly like
///   a restore upload) and restored through the same engine (dry run included);</item>
///   <item>optionally the server is restarted afterwards;</item>
///   <item>the first successful <b>administrator</b> sign-in closes the page for
///   good (the token file is deleted in the same step).</item>
/// </list>
/// Existing installations are unaffected: the page is open only while
/// <c>first-run/setup.json</c> holds a state record that is not completed, and it
/// is reported unavailable once the server holds data of its own.
///
/// Cluster aware: state, token and completion are kept in the replicated shared
/// values, so a sign-in on one node leaves the wizard closed on every other node.
/// </summary>
public sealed class FirstRunSetupService
{
    public const string PhaseFresh = "fresh";
    public const string PhaseRestored = "restored";
    public const string PhaseCompleted = "completed";

    public const string TokenHeader = "X-Evribex-Setup-Token";

    /// <summary>Client-info string identifying a first-run-setup restore in the engine checksum and the audit trail.</summary>
    public const string ClientInfo = "first-run-setup";

    /// <summary>File next to the database: the one-time setup token.</summary>
    public const string TokenFileRelative = "first-run/setup-token.txt";

    /// <summary>Cluster-replicated key carrying the serialised <see cref="FirstRunSetupState"/>.</summary>
    public const string ClusterKey = "first-run:setup:v1";

    /// <summary>Window (since wizard completion) in which a client may upgrade a
    /// finished restore with a data restore. Outside it the wizard stays closed.</summary>
    public static readonly TimeSpan DataStepGrace = TimeSpan.FromMinutes(30);

    /// <summary>The claimed principal used for restores driven by the setup wizard.
    /// Not a real account: it only carries the display name the engine and the
    /// audit trail record as the restore's admin.</summary>
    public static readonly Principal Actor = new()
    {
        TenantId = Guid.Empty,
        Name = "setup-wizard",
        Role = AdminRole.ServerAdmin,
        DisplayName = "First-run setup"
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IServiceProvider _services;
    private readonly IConfiguration _configuration;
    private readonly ILogger<FirstRunSetupService> _logger;
    private readonly string _dir;
    private readonly string _statePath;
    private readonly string _tokenPath;
    private readonly Lock _lock = new();
    private FirstRunSetupState? _state;
    private bool _loaded;
    private volatile bool _clusterClosedSeen;

    public FirstRunSetupService(
        IServiceProvider services,
        IOptions<StorageOptions> storage,
        IConfiguration configuration,
        ILogger<FirstRunSetupService> logger,
        WebAuthnAndStepUpService? auth = null)
    {
        _services = services;
        _configuration = configuration;
        _logger = logger;
        // The data directory's first-run folder holds both files. TokenFileRelative names the same
        // token path relative to that directory.
        _dir = Path.Combine(storage.Value.DataDirectory, "first-run");
        _statePath = Path.Combine(_dir, "setup.json");
        _tokenPath = Path.Combine(_dir, "setup-token.txt");
        if (auth is not null)
        {
            // Subscribing here ties this service's lifetime to the auth service's event. Without
            // the auth service, only CompleteAsync or a cluster close can end the wizard.
            auth.SessionIssued += OnSessionIssued;
        }
    }

    /// <summary>Name of the warning the restore wizard shows on every path where the
    /// backup did not carry the server secret: <c>server-secret.key</c> lives
    /// outside the database and is never re-created, so a server whose data is put
    /// back without the secrets generates a new one (at startup) and can no longer
    /// verify signatures or decrypt anything the previous server signed or
    /// encrypted — backups, mailbox exports, stored target secrets, audit chains
    /// that are verified.</summary>
    public const string MissingServerSecretWarning =
        "server-secret.key is not restored without the secrets: this server keeps its own new server secret, so older data backups, mailbox restores and exports signed or encrypted with the old server's key will fail their signature checks (and stored target secrets cannot be decrypted). Restore with the passphrase or recovery key to keep them usable.";

    /// <summary>Full path of the token file (for log lines and the wizard text).</summary>
    public string TokenFilePath => _tokenPath;

    public FirstRunSetupState? State
    {
        get
        {
            lock (_lock)
            {
                if (_loaded)
                {
                    return _state;
                }
                try
                {
                    if (File.Exists(_statePath))
                    {
                        _state = JsonSerializer.Deserialize<FirstRunSetupState>(
                            File.ReadAllText(_statePath),
                            Json);
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // A corrupted state file (e.g. a crashed write) must not
                    // reopen the wizard on every start — keep it closed and
                    // leave the file for inspection.
                    _logger.LogWarning(ex, "First-run setup state unreadable; the restore wizard stays closed");
                    // A completed record is cached and never written back, so the unreadable file
                    // stays on disk unchanged while the wizard stays closed for this process.
                    _state = new FirstRunSetupState
                    {
                        Phase = PhaseCompleted,
                        CompletedReason = "unreadable state"
                    };
                }
                // This is set even when the file is absent, so a missing state is cached as null
                // and the disk is not checked again. Only Save changes the cached value
                // afterwards.
                _loaded = true;
                return _state;
            }
        }
    }

    /// <summary>The setup page is open while a state record exists and has no verified sign-in yet.</summary>
    public bool IsOpen => State is { Phase: not PhaseCompleted };

    private void Save(FirstRunSetupState s)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_dir);
            // The state is written to a temp file and then moved over the real file, so a crash
            // mid-write leaves the old state or the temp file, never a half-written setup.json.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(
                tmp,
                JsonSerializer.Serialize(s, Json));
            File.Move(tmp, _statePath, overwrite: true);
            // The caller's instance becomes the cache. Callers that changed State's object in
            // place must still call Save, or the change is lost at the next start.
            _state = s;
            _loaded = true;
        }
    }

    /// <summary>Cluster state, or <c>null</c> in single-node mode. Resolved lazily:
    /// the coordinator service needs this service (configuration audit sink), so
    /// taking it as a constructor dependency would be circular.</summary>
    private IClusterCoordinator? Cluster =>
        _services.GetService<IClusterCoordinator>() is { IsClusterActive: true } c ? c : null;

    private async Task PublishAsync(FirstRunSetupState s, CancellationToken ct)
    {
        var cluster = Cluster;
        if (cluster is null)
        {
            return;
        }
        try
        {
            await cluster.SetSharedValueAsync(ClusterKey, JsonSerializer.Serialize(s, Json), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Publishing the first-run setup state to the cluster failed");
        }
    }

    /// <summary>
    /// Cluster reconciliation. In single-node mode this is the local value as-is.
    /// In a cluster the replicated value wins — a close on another node must keep
    /// the page shut here too.
    /// <c>null</c> = the shared value could not be read; the caller keeps the
    /// wizard closed.
    /// </summary>
    public async Task<FirstRunSetupState?> SyncAsync(CancellationToken ct)
    {
        var local = State;
        var cluster = Cluster;
        if (cluster is null)
        {
            return local;
        }
        string? json;
        try
        {
            json = await cluster.GetSharedValueAsync(ClusterKey, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Safe default on a coordinator hiccup: keep the wizard closed.
            _logger.LogWarning(ex, "Reading the first-run setup state from the cluster failed; the wizard stays closed");
            // Returning null makes IsAvailableAsync report the wizard unavailable for this call
            // only; local state is not changed.
            return null;
        }
        FirstRunSetupState? shared = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                shared = JsonSerializer.Deserialize<FirstRunSetupState>(json, Json);
            }
        }
        catch (JsonException)
        {
            // A crashed publish must not reopen the wizard on every node.
            shared = new FirstRunSetupState { Phase = PhaseCompleted, CompletedReason = "unreadable cluster state" };
        }
        if (shared is null)
        {
            // No shared value yet: adopt the local state and publish it.
            if (local is not null)
            {
                // Publishing failures are only logged, so a node may keep serving its local state
                // until a later sync succeeds.
                await PublishAsync(local, ct);
            }
            return local;
        }
        // A completed shared record always wins over an open local one. The local close also
        // deletes this node's token file.
        if (shared.Phase == PhaseCompleted)
        {
            if (local is { Phase: not PhaseCompleted })
            {
                Close(shared.CompletedReason ?? "closed on another cluster node");
                return State;
            }
            // A local record is preferred when it is already completed, so its own reason and
            // data-step grace fields stay in effect.
            return local ?? shared;
        }
        if (local is null)
        {
            // No local record on this node: pull the shared state and token.
            Save(shared);
            return shared;
        }
        // Differing CreatedUtc values mean a different setup cycle. The local record is published
        // over the shared one rather than adopting a hash this node never issued.
        if (local.Phase == PhaseCompleted || shared.CreatedUtc != local.CreatedUtc)
        {
            // Local finish published shortly before our read, or a fresh cycle
            // on a node that never saw the old token — keep local and publish.
            await PublishAsync(local, ct);
            return local;
        }
        // Same cycle and both open: the shared record wins, for example to pick up a Restored
        // phase set on another node.
        Save(shared);
        return shared;
    }

    /// <summary>
    /// Opens the wizard on a fresh installation and returns the one-time token
    /// (written to <see cref="TokenFilePath"/>) — or <c>null</c>
    /// when the server already has a state record and must not be reset.
    /// </summary>
    public string? OnFreshInstall()
    {
        // Any existing record, even a completed one, blocks a reset. A reinstall over an old data
        // directory therefore never reopens the wizard.
        if (State is not null)
        {
            return null;
        }
        // 24 random bytes give a 32-character Base64Url token (24 / 3 × 4 = 32) with no padding.
        var token = WebAuthnAndStepUpService.Base64UrlEncode(RandomNumberGenerator.GetBytes(24));
        // The state record is saved before the token file is written. If writing the file fails,
        // the wizard is still open and the token is still returned to the caller, who is the only
        // one holding it then.
        Save(new FirstRunSetupState { CreatedUtc = DateTimeOffset.UtcNow, TokenSha256 = Hash(token) });
        try
        {
            File.WriteAllText(_tokenPath, token + Environment.NewLine, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not write the first-run setup token file");
        }
        _logger.LogWarning(
            "Fresh installation: to restore an existing server open /setup/ and enter the one-time setup token from {TokenFile} (readable on the server only). The first administrator sign-in closes the restore wizard.",
            _tokenPath);
        return token;
    }

    private static string Hash(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim())));

    /// <summary>Constant-time token comparison against the stored hash.</summary>
    public bool TokenMatches(string? token)
    {
        // Only a 64-character stored hash (lowercase hex of SHA-256) is compared; a missing or
        // malformed hash rejects every token. Over-long input is refused before hashing, and both
        // sides are ASCII hex of equal length, so FixedTimeEquals compares byte for byte.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 256 || State is not { TokenSha256.Length: 64 } s)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(token)),
            Encoding.ASCII.GetBytes(s.TokenSha256));
    }

    /// <summary>
    /// The setup page's own reachability gate: comes from a local connection
    /// (loopback with no proxy forwarding header), independent of the
    /// surrounding network policy.
    /// </summary>
    public static bool IsLocalRequest(HttpContext http)
    {
        var ip = http.Connection.RemoteIpAddress;
        if (ip is null || !IPAddress.IsLoopback(ip))
        {
            return false;
        }
        // Anything that arrived through a proxy is remote even from loopback.
        return !ProxyHeaders.Any(h => http.Request.Headers.ContainsKey(h));
    }

    private static readonly string[] ProxyHeaders =
    [
        "X-Forwarded-For", "Forwarded", "X-Real-IP", "X-Original-For", "X-Forwarded-Host"
    ];

    /// <summary>The operator opt-in: <c>Setup:TrustLoopback=true</c> in the configuration.</summary>
    public bool TrustLoopback =>
        string.Equals(_configuration["Setup:TrustLoopback"], "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The "trusted-by-location" predicate: true iff the opt-in is enabled AND the
    /// request comes from a local connection (loopback + no proxy forwarding header).
    /// </summary>
    public bool IsTrustedLocalRequest(HttpContext http) =>
        TrustLoopback && IsLocalRequest(http);

    /// <summary>Nothing of this installation survived — see the static overload.</summary>
    public Task<bool> IsPristineAsync(CancellationToken ct) => IsPristineAsync(_services.GetRequiredService<IMailStore>(), ct);

    /// <summary>
    /// No more than one tenant, no more than one mail domain and at most one
    /// user principal.
    /// </summary>
    public static async Task<bool> IsPristineAsync(IMailStore store, CancellationToken ct)
    {
        var tenants = await store.ListTenantsAsync(ct);
        if (tenants.Count > 1)
        {
            return false;
        }
        var domains = await store.ListDomainsAsync(null, ct);
        if (domains.Count > 1)
        {
            return false;
        }
        var principals = await store.ListPrincipalsAsync(null, null, false, ct);
        // Only User principals are counted; at most one is allowed, for example an initial account
        // created by the install.
        return principals.Count(p => p.Type == PrincipalType.User) <= 1;
    }

    /// <summary>
    /// Wizard is usable: open, and either the configuration was already restored
    /// through it or the server still holds no data of its own.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        var s = await SyncAsync(ct);
        if (s is null or { Phase: PhaseCompleted })
        {
            return false;
        }
        // A restored server is no longer pristine (it holds the restored tenants and users), so
        // after the restore the pristine check must be skipped to reach the data step.
        return s.Phase == PhaseRestored || await IsPristineAsync(ct);
    }

    /// <summary>True inside the grace window after a wizard finish through the data
    /// step — the client may still follow up on its restore.</summary>
    public bool IsInDataStepGrace =>
        State is { Phase: PhaseCompleted, ClosedByDataStep: true, CompletedUtc: { } done }
        && DateTimeOffset.UtcNow - done < DataStepGrace;

    /// <summary>
    /// An administrator's first successful sign-in closes the wizard — via
    /// <c>SessionIssued</c>, which the auth service raises only after the sign-in
    /// checks succeeded. Other roles are ignored.
    /// </summary>
    private void OnSessionIssued(Principal p)
    {
        // Only these two roles close the wizard. Any other role's sign-in leaves it open.
        if (p.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin))
        {
            return;
        }
        // The task is not awaited so the sign-in is not delayed. OnAdminSignedInAsync catches and
        // logs every exception itself.
        _ = OnAdminSignedInAsync(p);
    }

    /// <summary>
    /// Background observation of a sign-in. Closes an open wizard locally; when
    /// nothing was closed here, completes the shared cluster record instead so
    /// the other nodes close on their next reconciliation.
    /// </summary>
    public async Task OnAdminSignedInAsync(Principal p)
    {
        var reason = "administrator " + p.Name + " signed in";
        try
        {
            if (IsOpen)
            {
                // Close returns null if another thread closed the wizard first, and execution then
                // falls through to the cluster path.
                if (Close(reason) is { } s)
                {
                    await PublishAsync(s, CancellationToken.None);
                    await AuditAsync("setup.complete", s.RestoredBackupId ?? "-", "first-run setup closed: " + reason, ok: true, CancellationToken.None);
                    return;
                }
            }
            var cluster = Cluster;
            // Once a completed shared record has been seen or written, later sign-ins skip the
            // coordinator round trip.
            if (cluster is null || _clusterClosedSeen)
            {
                return;
            }
            var json = await cluster.GetSharedValueAsync(ClusterKey, CancellationToken.None);
            var shared = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<FirstRunSetupState>(json, Json);
            if (shared is null or { Phase: PhaseCompleted })
            {
                // An absent shared value leaves the flag false, so a later sign-in checks again.
                _clusterClosedSeen = shared is not null;
                return;
            }
            // This is a read-modify-write on the shared value with no compare step. A concurrent
            // publish from another node between the read and the write can be overwritten.
            shared.Phase = PhaseCompleted;
            shared.CompletedUtc = DateTimeOffset.UtcNow;
            shared.CompletedReason = reason + " on " + cluster.NodeId;
            await cluster.SetSharedValueAsync(ClusterKey, JsonSerializer.Serialize(shared, Json), CancellationToken.None);
            _clusterClosedSeen = true;
            await AuditAsync("setup.complete", shared.RestoredBackupId ?? "-", "first-run setup closed on the cluster: " + reason, ok: true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Closing the first-run setup after the first sign-in failed");
        }
    }

    private FirstRunSetupState? Close(string reason, bool byDataStep = false)
    {
        var s = State;
        if (s is null or { Phase: PhaseCompleted })
        {
            return null;
        }
        s.Phase = PhaseCompleted;
        s.CompletedUtc = DateTimeOffset.UtcNow;
        s.CompletedReason = reason;
        // Every close sets the flag, so a later close by sign-in clears a data-step flag. In
        // practice, though, Close returns early once the phase is Completed.
        s.ClosedByDataStep = byDataStep;
        Save(s);
        try
        {
            // The token file is deleted only after the completed state is saved, so a failed
            // delete still leaves the token unusable.
            if (File.Exists(_tokenPath))
            {
                File.Delete(_tokenPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not delete the first-run setup token file");
        }
        return s;
    }

    /// <summary>
    /// Records the restart answer after the data step exactly once: with
    /// <paramref name="restart"/> the restart is requested and its outcome
    /// stored, otherwise <c>none</c>. A repeated call returns the stored answer.
    /// </summary>
    public string FinishAfterDataStep(bool restart)
    {
        // State must not be null here, or a NullReferenceException follows. The restart mode is
        // stored once, so a repeated request cannot trigger a second restart.
        var s = State!;
        if (s.RestartMode is { } mode)
        {
            return mode;
        }
        s.RestartMode = restart ? RequestRestart() : "none";
        Save(s);
        return s.RestartMode;
    }

    /// <summary>
    /// Marks a fresh wizard as restored from the given backup and publishes the
    /// state to the cluster.
    /// </summary>
    public async Task MarkRestoredAsync(string backupId, CancellationToken ct)
    {
        var s = State;
        // Only a Fresh wizard is moved to Restored. A repeated call or a completed wizard is left
        // alone.
        if (s is not { Phase: PhaseFresh })
        {
            return;
        }
        s.Phase = PhaseRestored;
        s.RestoredBackupId = backupId;
        s.RestoredUtc = DateTimeOffset.UtcNow;
        Save(s);
        await PublishAsync(s, ct);
    }

    /// <summary>
    /// Completes the wizard without a sign-in.
    /// </summary>
    public async Task CompleteAsync(string reason, string by, CancellationToken ct, bool byDataStep = false)
    {
        if (Close(reason, byDataStep) is { } s)
        {
            await PublishAsync(s, ct);
            await AuditAsync("setup.complete", s.RestoredBackupId ?? "-", $"first-run setup closed: {reason} (by {by})", ok: true, ct);
        }
    }

    private ConfigBackupService Backups => _services.GetRequiredService<ConfigBackupService>();

    /// <summary>The data-restore step of the wizard. The host registers the
    /// data-restore adapter under <see cref="IDataBackupRestoreHook"/>; a missing
    /// hook falls back to one that reports the step as not available.</summary>
    public IDataBackupRestoreHook DataHook =>
        _services.GetService<IDataBackupRestoreHook>() ?? new NotAvailableDataBackupRestoreHook();

    /// <summary>Saves the uploaded configuration package under its checksum and
    /// reads its manifest — the upload deliberately does not restore anything, so
    /// the page can show what the dry run and the restore will carry out.</summary>
    public async Task<(string Id, ConfigBackupManifest Manifest, IReadOnlyCollection<string> Sections)> UploadAsync(
        Stream zip, CancellationToken ct)
    {
        var version = await Backups.ImportAsync(Actor, null, zip, ct);
        var (manifest, sections) = Backups.Describe(version.Id);
        // The package is already imported when a tenant-scope backup is rejected here; only
        // UploadedBackupId is left unset.
        if (manifest.Scope != "server")
        {
            throw new InvalidDataException("This is a tenant backup; a new server is restored from a server configuration backup.");
        }
        // The newest upload replaces any earlier one as the package that RestoreAsync uses.
        var s = State!;
        s.UploadedBackupId = version.Id;
        Save(s);
        await AuditAsync("setup.restore.upload", version.Id,
            $"package from {manifest.CreatedUtc:O} (server {manifest.ServerVersion}, by {manifest.CreatedBy}) uploaded", ok: true, ct);
        return (version.Id, manifest, sections);
    }

    /// <summary>Dry run or real restore of the uploaded package through the
    /// shared engine; a real restore counts as using the token.</summary>
    public async Task<ConfigBackupRestoreResult> RestoreAsync(
        string? passphrase, bool prune, bool dryRun, CancellationToken ct)
    {
        var s = State;
        var id = s?.UploadedBackupId;
        if (id is null)
        {
            return new ConfigBackupRestoreResult
            {
                DryRun = dryRun,
                Ok = false,
                ErrorCode = "NO_PACKAGE",
                Error = "Upload a configuration backup package first."
            };
        }
        var (manifest, sections) = Backups.Describe(id);
        var selected = sections.ToHashSet(StringComparer.Ordinal);
        // Secrets are restored only when a passphrase is given and the package carries secrets. A
        // passphrase given for a package without secrets changes nothing.
        var withSecrets = !string.IsNullOrWhiteSpace(passphrase) && manifest.Secrets.Included;
        if (!withSecrets)
        {
            // Secret sections are dropped (not failed) when they cannot be restored.
            selected.RemoveWhere(ConfigBackupSections.SecretSections.Contains);
        }
        var r = await Backups.RestoreAsync(
            Actor, null, id,
            new ConfigBackupRestoreRequest(selected, null, prune, passphrase, dryRun, false, true),
            ClientInfo,
            ct);
        // At most one of these two explanations is added; the server-secret warning is added
        // independently below.
        if (!withSecrets && manifest.Secrets.Included)
        {
            r.Warnings.Add("Without the passphrase or recovery key the secrets (DKIM keys, passwords, certificates, API keys, licence) are not restored.");
        }
        else if (!manifest.Secrets.Included)
        {
            r.Warnings.Add("This backup contains no secrets (no backup key was set up when it was made): DKIM keys, passwords and certificates are not restored.");
        }
        // Without the secrets, server-secret.key stays the fresh install's new key.
        if (!withSecrets)
        {
            r.Warnings.Add(MissingServerSecretWarning);
        }
        if (!dryRun)
        {
            if (r.Ok)
            {
                // Unlike MarkRestoredAsync, this also sets Restored again after an earlier
                // restore, keeping RestoredBackupId current. A dry run never changes the phase.
                s!.Phase = PhaseRestored;
                s.RestoredBackupId = id;
                s.RestoredUtc = DateTimeOffset.UtcNow;
                Save(s);
                await PublishAsync(s, ct);
            }
            // The count covers only entries the engine actually changed, for the audit text.
            var changed = r.Changes.Count(c => c.Action is not ("unchanged" or "skipped"));
            await AuditAsync("setup.restore", id, r.Ok
                ? $"bare-metal configuration restore: {changed} change(s), sections {string.Join(", ", r.SectionsRestored)}{(r.RestartRequired ? ", restart needed" : string.Empty)}"
                : $"bare-metal configuration restore failed: {r.Error}", r.Ok, ct);
        }
        return r;
    }

    /// <summary>
    /// First-run-setup data-restore step (configuration already restored): with
    /// <paramref name="trustedOrigin"/> false, SMB/UNC locations outside the
    /// configured targets are refused. Starts the host's data restore; when the
    /// job finishes successfully the wizard is completed.
    /// </summary>
    public async Task<DataRestoreHookResult> StartDataRestoreAsync(string location, string passphrase, CancellationToken ct, bool allowUnsigned = false, bool trustedOrigin = false)
    {
        if (!trustedOrigin)
        {
            // The location check runs before the phase check, so a refused location is audited
            // even when the configuration is not yet restored.
            if (RestoreLocationPolicy.CheckUntrusted(location, RestoreLocationPolicy.ConfiguredSharePaths(_services)) is { } refused)
            {
                await AuditAsync("setup.data-restore", "-", "data restore refused: SMB/UNC location outside the configured targets", ok: false, ct);
                return new DataRestoreHookResult(false, false, refused, "LOCATION_NOT_ALLOWED");
            }
        }
        if (State is not { Phase: PhaseRestored })
        {
            return new DataRestoreHookResult(false, false, "Restore the configuration first.", "CONFIG_NOT_RESTORED");
        }
        var hook = DataHook;
        // The callback runs when the job ends, possibly after this request returned, so it
        // completes the wizard with CancellationToken.None.
        var r = await hook.RestoreFromAsync(location, passphrase, Actor, ct, new DataRestoreHookOptions(allowUnsigned, async (DataRestoreJobStatus job) =>
        {
            // A successful data restore completes the wizard.
            if (job.Status == "ok")
            {
                // A data-step close starts the DataStepGrace window (30 minutes from CompletedUtc)
                // in which IsInDataStepGrace stays true.
                await CompleteAsync("data restore " + job.Id + " finished", Actor.Name, CancellationToken.None, byDataStep: true);
            }
        }));
        await AuditAsync("setup.data-restore", location, r.Ok
            ? "data restore started" + (r.JobId is null ? string.Empty : " (job " + r.JobId + ")")
            : "data restore not started: " + r.Error, r.Ok, ct);
        return r;
    }

    /// <summary>
    /// Asks the supervisor/host to restart after the configuration restore so
    /// the restored data is loaded (systemd, container restart policy, or the
    /// Windows service). Without a supervisor a manual restart applies it.
    /// </summary>
    public string RequestRestart()
    {
        // Only an explicit "false" disables the restart. A missing or other value allows it.
        if (string.Equals(_configuration["Setup:AllowRestart"], "false", StringComparison.OrdinalIgnoreCase))
        {
            return "disabled";
        }
        var lifetime = _services.GetService<IHostApplicationLifetime>();
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            // A detached PowerShell process restarts the service after a short delay.
            try
            {
                // The restart runs in a separate process because the service cannot restart
                // itself. The 2-second sleep lets this request's response be sent before the stop.
                _ = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Start-Sleep -Seconds 2; Restart-Service -Name evribex -Force\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return "service";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Restarting the Windows service failed; restart it by hand");
                return "manual";
            }
        }
        if ((SystemdHelpers.IsSystemdService() ||
             string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase))
            && lifetime is not null)
        {
            _ = Task.Run(async () =>
            {
                // The 1.5-second delay lets the response go out before StopApplication. The
                // supervisor is then relied on to start the process again.
                await Task.Delay(1500);
                lifetime.StopApplication();
            });
            return "supervisor";
        }
        // This covers an interactive run, or a systemd or container host with no
        // IHostApplicationLifetime registered.
        return "manual";
    }

    private async Task AuditAsync(string action, string target, string detail, bool ok, CancellationToken ct)
    {
        try
        {
            // Audit failures and a missing writer are ignored, so setup steps never fail because
            // of auditing.
            if (_services.GetService<ConfigAuditWriter>() is { } audit)
            {
                await audit.WriteAsync(Actor, action, target, detail, ok, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Writing the first-run setup audit entry failed");
        }
    }
}
