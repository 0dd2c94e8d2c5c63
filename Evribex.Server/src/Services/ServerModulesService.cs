/*
 * Decides which collaboration modules the server serves by combining a global policy with
 * per-tenant overrides that can only switch modules off, never on. The state lives in a JSON
 * document behind a cluster-synchronised store. ExecuteAsync loads that document at startup and
 * then listens for invalidations. Reads take _state.Current without locking, while SaveGlobalAsync
 * and SaveTenantOverrideAsync serialise their updates on one semaphore, audit the change and
 * return a fresh admin view. At request time, IdentifyModuleForPath maps a path to a module key,
 * and IsModuleEnabled looks that key up in the projection built by GetEffective.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Effektive Modulsteuerung für den gesamten Server: die globale Regel gilt für alle,
/// einzelne Tenants können strenger geschaltet werden (Union der Sperren). Einsatz im
/// Laufzeitpfad: API- und Hub-Routen werden vor der Ausführung per Pfad-Erkennung
/// blockiert.
/// </summary>
public sealed class EffectiveServerModulesDto
{
    /// <summary>
    /// GetEffective always overwrites this with "mail_only" or the merged policy's DetectPreset(),
    /// so "full" only survives on an instance built directly.
    /// </summary>
    public string Preset { get; init; } = "full";
    /// <summary>
    /// Every flag defaults to true, so a fresh instance means everything is enabled; GetEffective
    /// sets all fourteen module flags explicitly.
    /// </summary>
    public bool CollaborationEnabled { get; init; } = true;
    public bool Calendar { get; init; } = true;
    public bool Contacts { get; init; } = true;
    public bool Notes { get; init; } = true;
    public bool Tasks { get; init; } = true;
    public bool TeamInbox { get; init; } = true;
    public bool ChatAndVideo { get; init; } = true;
    public bool TeamsRooms { get; init; } = true;
    public bool Booking { get; init; } = true;
    public bool Forms { get; init; } = true;
    public bool Files { get; init; } = true;
    public bool Wopi { get; init; } = true;
    public bool SecureShare { get; init; } = true;
    public bool AiAssistant { get; init; } = true;
    public bool ArchiveAndPublicFolders { get; init; } = true;

    /// <summary>
    /// Covers nine of the fourteen flags; TeamInbox, TeamsRooms, Wopi, AiAssistant and
    /// ArchiveAndPublicFolders are counted only in AnyCollaborationModule.
    /// </summary>
    public bool AnyWorkspaceApp =>
        Calendar || Contacts || Notes || Tasks || SecureShare || Booking || Forms || Files || ChatAndVideo;

    /// <summary>
    /// True as soon as any one of the fourteen module flags is on, independent of
    /// CollaborationEnabled.
    /// </summary>
    public bool AnyCollaborationModule =>
        AnyWorkspaceApp || TeamInbox || TeamsRooms || Wopi || AiAssistant || ArchiveAndPublicFolders;

    /// <summary>
    /// Pure mail also applies when the master switch is on but every module flag is off, e.g.
    /// CollaborationEnabled=true with all fourteen false gives true.
    /// </summary>
    public bool IsPureMailMode => !CollaborationEnabled || !AnyCollaborationModule;

    /// <summary>
    /// True only when the master switch and all fourteen module flags are on; one disabled module
    /// makes it false.
    /// </summary>
    public bool AllEnabled =>
        CollaborationEnabled && Calendar && Contacts && Notes && Tasks && TeamInbox && ChatAndVideo && TeamsRooms &&
        Booking && Forms && Files && Wopi && SecureShare && AiAssistant && ArchiveAndPublicFolders;
}

/// <summary>
/// For a server admin, Effective is the global-only projection; for any other role, it is the
/// projection for the admin's own tenant.
/// </summary>
public sealed class ServerModulesAdminViewDto
{
    public string Preset { get; init; } = "full";
    public ServerModulesPolicyDto Global { get; init; } = new();
    public EffectiveServerModulesDto Effective { get; init; } = new();
    public bool CanEditGlobal { get; init; }
    public bool IsPureMailMode { get; init; }
    public TenantModulesOverrideDto? TenantOverride { get; init; }
}

public sealed class ServerModulesUpdateRequestDto
{
    public string? Preset { get; set; }
    public ServerModulesPolicyDto? Global { get; set; }
    public TenantModulesOverrideDto? TenantOverride { get; set; }
    public bool ClearTenantOverride { get; set; }
}

/// <summary>
/// Persisted shape of the state store. SaveTenantOverrideAsync removes null or empty overrides
/// instead of storing them, yet readers still check each value for null and IsEmpty().
/// </summary>
internal sealed class ServerModulesStoreDocument
{
    public int Version { get; set; } = 1;
    public ServerModulesPolicyDto Global { get; set; } = new();
    public Dictionary<Guid, TenantModulesOverrideDto> TenantOverrides { get; set; } = new();
}

/// <summary>
/// Verwaltet die globale Modulregel und die Tenant-Overrides. Der Zustand liegt in einer
/// JSON-Datei im Datenverzeichnis und wird über den Cluster synchronisiert; Änderungen
/// werden im Sicherheits-Audit-Log protokolliert.
/// </summary>
public sealed class ServerModulesService : BackgroundService
{
    /// <summary>
    /// Passed to the state store as its invalidation scope and reused as the audit target of global
    /// saves.
    /// </summary>
    public const string InvalidationScope = "server-modules";
    /// <summary>
    /// Key under which the store keeps this document in the cluster's key-value state.
    /// </summary>
    private const string ClusterKvKey = "state:server-modules";

    /// <summary>
    /// Names are written in camelCase but read case-insensitively, so documents with differently
    /// cased property names still deserialise.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly IMailEventBus _eventBus;
    private readonly SecurityAuditLogService? _audit;
    private readonly ILogger<ServerModulesService> _logger;
    /// <summary>
    /// Holds the current document in Current; the backing file is server-modules.json inside the
    /// configured data directory.
    /// </summary>
    private readonly ClusterJsonStateStore<ServerModulesStoreDocument> _state;
    /// <summary>
    /// Allows one writer at a time in this instance, so the two save methods cannot interleave
    /// their UpdateAsync calls.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ServerModulesService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ILogger<ServerModulesService> logger,
        SecurityAuditLogService? audit = null)
    {
        _eventBus = eventBus;
        _audit = audit;
        _logger = logger;
        string file = Path.Combine(storageOptions.Value.DataDirectory, "server-modules.json");
        _state = new ClusterJsonStateStore<ServerModulesStoreDocument>(
            file,
            ClusterKvKey,
            InvalidationScope,
            cluster,
            logger,
            Json);
    }

    /// <summary>
    /// Runs once per host lifetime. A cancellation caused by shutdown is swallowed. Any other
    /// exception is logged as a warning and the listener is not restarted, while reads keep using
    /// whatever _state.Current holds.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // Listening starts only after the initial load from the cluster has completed.
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ServerModulesService cluster invalidation listener stopped unexpectedly.");
        }
    }

    /// <summary>
    /// Schneller Guard für die Pipeline: prüft Globalregel + Tenant-Override ohne
    /// vollständige Projektion zu berechnen (für einen Tenant: dessen Override; für nicht
    /// tenant-gebundene Anfragen: globale Regel + irgendein nicht leerer Override).
    /// </summary>
    public bool HasAnyRestriction(Guid? tenantId = null)
    {
        // Reads Current once so every check below works on the same document.
        ServerModulesStoreDocument snapshot = _state.Current;
        // A document without a Global section is treated as the default policy.
        ServerModulesPolicyDto global = snapshot.Global ?? new ServerModulesPolicyDto();
        if (!global.CollaborationEnabled)
        {
            return true;
        }

        // A single module switched off globally counts as a restriction for every request,
        // tenant-bound or not.
        if (!global.Calendar || !global.Contacts || !global.Notes || !global.Tasks ||
            !global.TeamInbox || !global.ChatAndVideo || !global.TeamsRooms || !global.Booking ||
            !global.Forms || !global.Files || !global.Wopi || !global.SecureShare || !global.AiAssistant ||
            !global.ArchiveAndPublicFolders)
        {
            return true;
        }

        // For a tenant, only that tenant's entry matters. A missing, null or empty override adds
        // no restriction, even if other tenants have overrides.
        if (tenantId is { } t &&
            snapshot.TenantOverrides.TryGetValue(t, out TenantModulesOverrideDto? tnt) &&
            tnt != null && !tnt.IsEmpty())
        {
            return true;
        }

        // Without a tenant, any tenant's non-empty override is enough, so requests without a
        // tenant are still checked whenever some tenant is restricted.
        if (tenantId is null && snapshot.TenantOverrides.Count > 0 &&
            snapshot.TenantOverrides.Values.Any(o => o != null && !o.IsEmpty()))
        {
            return true;
        }

        // Reached only when every global flag is on and no relevant override restricts anything.
        return false;
    }

    /// <summary>
    /// Effektive Modulprojektion für eine optionale Tenant-Anfrage (Union aller Sperren).
    /// </summary>
    public EffectiveServerModulesDto GetEffective(Guid? tenantId = null)
    {
        ServerModulesStoreDocument snapshot = _state.Current;
        ServerModulesPolicyDto global = snapshot.Global ?? new ServerModulesPolicyDto();
        TenantModulesOverrideDto? ov = null;
        // With no tenant id or no stored entry, ov stays null, every `ov?.X != false` below is
        // true, and the global policy alone decides.
        if (tenantId is { } t && snapshot.TenantOverrides.TryGetValue(t, out TenantModulesOverrideDto? found))
        {
            ov = found;
        }

        // ov?.X is a nullable bool: null (no override or unset field) and true keep the global
        // value, and only an explicit false disables. Example: global true with override false
        // gives false; global false with override true still gives false.
        bool collab = global.CollaborationEnabled && ov?.CollaborationEnabled != false;
        // Once collaboration is off, all module flags are forced off and the preset is reported as
        // "mail_only", whatever the individual flags say.
        if (!collab)
        {
            return new EffectiveServerModulesDto
            {
                Preset = "mail_only",
                CollaborationEnabled = false,
                Calendar = false,
                Contacts = false,
                Notes = false,
                Tasks = false,
                TeamInbox = false,
                ChatAndVideo = false,
                TeamsRooms = false,
                Booking = false,
                Forms = false,
                Files = false,
                Wopi = false,
                SecureShare = false,
                AiAssistant = false,
                ArchiveAndPublicFolders = false,
            };
        }

        // Each module is on only if the global policy enables it and the override does not set it
        // to false.
        bool calendar = global.Calendar && ov?.Calendar != false;
        bool contacts = global.Contacts && ov?.Contacts != false;
        bool notes = global.Notes && ov?.Notes != false;
        bool tasks = global.Tasks && ov?.Tasks != false;
        bool teamInbox = global.TeamInbox && ov?.TeamInbox != false;
        bool chat = global.ChatAndVideo && ov?.ChatAndVideo != false;
        bool teams = global.TeamsRooms && ov?.TeamsRooms != false;
        bool booking = global.Booking && ov?.Booking != false;
        bool forms = global.Forms && ov?.Forms != false;
        bool files = global.Files && ov?.Files != false;
        bool wopi = global.Wopi && ov?.Wopi != false;
        bool share = global.SecureShare && ov?.SecureShare != false;
        bool ai = global.AiAssistant && ov?.AiAssistant != false;
        bool arch = global.ArchiveAndPublicFolders && ov?.ArchiveAndPublicFolders != false;

        // This policy object exists only to run DetectPreset on the merged flags, so the reported
        // preset reflects tenant restrictions as well.
        ServerModulesPolicyDto merged = new()
        {
            CollaborationEnabled = true,
            Calendar = calendar,
            Contacts = contacts,
            Notes = notes,
            Tasks = tasks,
            TeamInbox = teamInbox,
            ChatAndVideo = chat,
            TeamsRooms = teams,
            Booking = booking,
            Forms = forms,
            Files = files,
            Wopi = wopi,
            SecureShare = share,
            AiAssistant = ai,
            ArchiveAndPublicFolders = arch,
        };

        return new EffectiveServerModulesDto
        {
            Preset = merged.DetectPreset(),
            CollaborationEnabled = true,
            Calendar = calendar,
            Contacts = contacts,
            Notes = notes,
            Tasks = tasks,
            TeamInbox = teamInbox,
            ChatAndVideo = chat,
            TeamsRooms = teams,
            Booking = booking,
            Forms = forms,
            Files = files,
            Wopi = wopi,
            SecureShare = share,
            AiAssistant = ai,
            ArchiveAndPublicFolders = arch,
        };
    }

    public ServerModulesAdminViewDto GetAdminView(Principal admin)
    {
        ServerModulesStoreDocument snapshot = _state.Current;
        // Returns Clone() of the stored Global rather than the stored instance itself.
        ServerModulesPolicyDto global = (snapshot.Global ?? new ServerModulesPolicyDto()).Clone();
        // The return value is ignored; tntOv stays null when the admin's tenant has no entry. This
        // lookup uses the admin's own tenant even for a server admin.
        snapshot.TenantOverrides.TryGetValue(admin.TenantId, out TenantModulesOverrideDto? tntOv);
        // A server admin gets the global-only projection (tenant null); every other role gets the
        // projection for their own tenant.
        EffectiveServerModulesDto effective = GetEffective(admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId);
        return new ServerModulesAdminViewDto
        {
            Global = global,
            Preset = effective.Preset,
            CanEditGlobal = admin.Role == AdminRole.ServerAdmin,
            IsPureMailMode = effective.IsPureMailMode,
            TenantOverride = tntOv,
            Effective = effective,
        };
    }

    public async Task<ServerModulesAdminViewDto> SaveGlobalAsync(
        ServerModulesPolicyDto policy,
        Principal actor,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // A null policy becomes the default policy. Cloning happens before the lock is taken.
        ServerModulesPolicyDto clean = (policy ?? new ServerModulesPolicyDto()).Clone();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The mutator replaces Global wholesale and leaves TenantOverrides untouched.
            await _state.UpdateAsync(doc =>
            {
                doc.Global = clean;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // Auditing happens after the lock is released. The detail records the detected preset and
        // four of the flags, not the full policy.
        _audit?.Record(
            actor.Name,
            "ServerModules.SaveGlobal",
            InvalidationScope,
            remoteIp,
            $"Preset={clean.DetectPreset()}, Collaboration={clean.CollaborationEnabled}, Chat={clean.ChatAndVideo}, Files={clean.Files}, Cal={clean.Calendar}",
            actor.TenantId);
        // The view is built for the actor's role after the write, so it already shows the new
        // policy.
        return GetAdminView(actor);
    }

    public async Task<ServerModulesAdminViewDto> SaveTenantOverrideAsync(
        Guid tenantId,
        TenantModulesOverrideDto? ov,
        Principal actor,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // This is the same lock as in SaveGlobalAsync, so global and tenant writes never run
        // concurrently in this instance.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // A null or empty override deletes the tenant's entry, so saving an empty override
                // clears it rather than storing a no-op.
                if (ov is null || ov.IsEmpty())
                {
                    doc.TenantOverrides.Remove(tenantId);
                }
                else
                {
                    doc.TenantOverrides[tenantId] = ov;
                }

                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // The audit detail comes from the tenant's effective projection after the write, which
        // combines the global policy with the new override.
        EffectiveServerModulesDto eff = GetEffective(tenantId);
        _audit?.Record(
            actor.Name,
            "ServerModules.SaveTenantOverride",
            tenantId.ToString("D"),
            remoteIp,
            $"Preset={eff.Preset}, Collaboration={eff.CollaborationEnabled}, PureMail={eff.IsPureMailMode}",
            tenantId);
        // This view is for the actor, not for tenantId. A server admin editing another tenant sees
        // the global projection and their own tenant's override.
        return GetAdminView(actor);
    }

    /// <summary>
    /// Klassifiziert einen Anfragepfad auf ein Zusammenarbeits-/Workspace-Modul. Mail-APIs,
    /// Admin-APIs und alle übrigen Pfade werden keinem Modul zugeordnet (Pure-Mail-Modus).
    /// </summary>
    public static (string? ModuleKey, string? DisplayName) IdentifyModuleForPath(PathString path)
    {
        // An empty path maps to no module, so it is never blocked.
        if (!path.HasValue)
        {
            return (null, null);
        }

        // Checked first so that admin routes are never classified, even if a later prefix would
        // match.
        if (path.StartsWithSegments("/api/admin", StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }

        // StartsWithSegments matches whole segments, so "/api/mail/meetings" does not catch
        // "/api/mail/meeting-polls", and "/api/mail/chat/x" matches while "/api/mail/chatter" does
        // not. The first matching branch wins.
        if (path.StartsWithSegments("/api/mail/chat", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/hubs/chat", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/mail/meetings", StringComparison.OrdinalIgnoreCase))
        {
            return ("chatAndVideo", "Team-Chat & Video-Meetings");
        }

        // Both "calendars" and "calendar" are listed because segment matching treats them as
        // different first segments. Public poll pages fall under the calendar module.
        if (path.StartsWithSegments("/api/mail/calendars", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/mail/calendar", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/mail/meeting-polls", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/public/poll", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/poll", StringComparison.OrdinalIgnoreCase))
        {
            return ("calendar", "Kalender & Terminumfragen");
        }

        if (path.StartsWithSegments("/api/mail/contacts", StringComparison.OrdinalIgnoreCase))
        {
            return ("contacts", "Kontakte");
        }

        if (path.StartsWithSegments("/api/mail/notes", StringComparison.OrdinalIgnoreCase))
        {
            return ("notes", "Notizen");
        }

        if (path.StartsWithSegments("/api/mail/tasks", StringComparison.OrdinalIgnoreCase))
        {
            return ("tasks", "Aufgaben");
        }

        if (path.StartsWithSegments("/api/mail/team-inbox", StringComparison.OrdinalIgnoreCase))
        {
            return ("teamInbox", "Team-Inbox");
        }

        if (path.StartsWithSegments("/api/mail/rooms", StringComparison.OrdinalIgnoreCase))
        {
            return ("teamsRooms", "Teams, Räume & Ressourcen");
        }

        // Besides the mail API, both the public API and the "/book" page path map to booking.
        if (path.StartsWithSegments("/api/mail/booking", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/public/booking", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/book", StringComparison.OrdinalIgnoreCase))
        {
            return ("booking", "Terminbuchung");
        }

        if (path.StartsWithSegments("/api/mail/forms", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/public/forms", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/forms", StringComparison.OrdinalIgnoreCase))
        {
            return ("forms", "Formulare & Checks");
        }

        // WebDAV paths, including the "/.well-known/webdav" discovery path, count as the files
        // module.
        if (path.StartsWithSegments("/api/files", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/dav/files", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/.well-known/webdav", StringComparison.OrdinalIgnoreCase))
        {
            return ("files", "Dateien & WebDAV");
        }

        // WOPI has its own key, so Files and Wopi can be toggled independently.
        if (path.StartsWithSegments("/api/mail/wopi", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/wopi/files", StringComparison.OrdinalIgnoreCase))
        {
            return ("wopi", "WOPI Office");
        }

        // Public share URLs are covered as well as the authenticated API.
        if (path.StartsWithSegments("/api/mail/secureshare", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/secureshare", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/secureshare/public", StringComparison.OrdinalIgnoreCase))
        {
            return ("secureShare", "Encrypted File Share");
        }

        if (path.StartsWithSegments("/api/mail/ai-assistant", StringComparison.OrdinalIgnoreCase))
        {
            return ("aiAssistant", "KI-Assistent");
        }

        if (path.StartsWithSegments("/api/mail/archive", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/mail/public-folders", StringComparison.OrdinalIgnoreCase))
        {
            return ("archiveAndPublicFolders", "Archiv & Öffentliche Ordner");
        }

        // Mail APIs and every other unlisted path fall through here, so they stay reachable in
        // pure mail mode.
        return (null, null);
    }

    /// <summary>Prüft, ob das Modul mit dem angegebenen Schlüssel aktiv ist; unbekannte Schlüssel gelten als aktiv.</summary>
    public static bool IsModuleEnabled(EffectiveServerModulesDto eff, string moduleKey) =>
        moduleKey switch
        {
            "calendar" => eff.Calendar,
            "contacts" => eff.Contacts,
            "notes" => eff.Notes,
            "tasks" => eff.Tasks,
            "teamInbox" => eff.TeamInbox,
            "chatAndVideo" => eff.ChatAndVideo,
            "teamsRooms" => eff.TeamsRooms,
            "booking" => eff.Booking,
            "forms" => eff.Forms,
            "files" => eff.Files,
            "wopi" => eff.Wopi,
            "secureShare" => eff.SecureShare,
            "aiAssistant" => eff.AiAssistant,
            "archiveAndPublicFolders" => eff.ArchiveAndPublicFolders,
            _ => true,
        };
}
