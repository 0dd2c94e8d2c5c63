/*
 * Serves file reads and keeps file storage tidy, running both as a hosted background service and
 * as the file access service. Each read resolves a request path into the chain of stored nodes
 * from the space root down with ResolveAsync. RightsForChainAsync then turns that chain into
 * rights: team spaces use their member entries, and personal spaces use the owner or sharing
 * grants on folders in the chain. Require checks those rights before a node or listing is
 * returned. Spaces backed by an external mount skip path resolution, use team rights, and are read
 * through the mount service. An hourly loop removes expired locks and purges old trash entries
 * that are not under legal hold.
 */
namespace Evribex.Server.Services.Files;

using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Spam;
using Evribex.Storage.Files;

/// <summary>Die Dateiablage — einziges Eingangstor (Ports-and-Adapters). Hält alle Regeln:
/// Berechtigung (persönlich → Eigentümer implizit + Freigaben; Team → Mitgliedergruppen),
/// Kontingent, Virenprüfung, Sperren und Papierkorb.</summary>
public sealed partial class FileStorageService : BackgroundService, IFileStorageService
{
    /// <summary>Der Virenprüfung unterliegen nur Dateien bis zu diesem Umfang.</summary>
    private const int MaxScanBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Seven days expressed in seconds.
    /// </summary>
    public const int MaxLockTimeoutSeconds = 7 * 24 * 3600;
    public const int DefaultLockTimeoutSeconds = 3600;
    private const int MaxDeadPropertiesPerNode = 200;
    private const int MaxDeadPropertyLength = 16 * 1024;

    internal const int MaxDeadPropertyBytesPerNode = 256 * 1024;
    internal const int MaxNodesPerSpace = 1_000_000;
    internal const int MaxNodesPerCopy = 100_000;
    internal const int MaxLocksPerResource = 32;
    internal const int MaxLocksPerPrincipal = 1_000;
    internal const int MaxLockOwnerLength = 4096;

    private readonly FileMetadataSqlStore _store;
    private readonly IBlobStore _blobs;
    private readonly IMailStore _mail;
    private readonly SharingService _sharing;
    private readonly FileStoragePolicyService _policy;
    /// <summary>Externe Laufwerkseinbindungen. Null, wenn die Einbindung in diesem Host nicht
    /// verdrahtet ist — dann gibt es keine externen Spaces.</summary>
    private readonly ExternalStorageMountService? _externalMounts;
    private readonly ClamAvInstreamScanner _clam;
    private readonly SpamGuardSettingsService _spamGuard;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<FileStorageService> _logger;

    /// <summary>Je Speicherplatz genau ein Schreiber gleichzeitig — erhält Kontingent- und
    /// Pfadeinzigartigkeits-Invarianten.</summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _spaceLocks = new();
    /// <summary>Räume, deren Inhalt sich geändert hat.</summary>
    private readonly ConcurrentDictionary<Guid, FileSpace> _changedSpaces = new();

    /// <summary>
    /// The mount service is optional; when it is null, every TryGetMount branch below is skipped
    /// and all spaces are resolved through the metadata store.
    /// </summary>
    public FileStorageService(FileMetadataSqlStore store, IBlobStore blobs, IMailStore mail,
        SharingService sharing, FileStoragePolicyService policy, ClamAvInstreamScanner clam,
        SpamGuardSettingsService spamGuard, IMailEventBus eventBus, ILogger<FileStorageService> logger,
        ExternalStorageMountService? externalMounts = null)
    {
        _store = store; _blobs = blobs; _mail = mail; _sharing = sharing; _policy = policy;
        _clam = clam; _spamGuard = spamGuard; _eventBus = eventBus; _logger = logger;
        _externalMounts = externalMounts;
    }

    public FileMetadataSqlStore Store => _store;
    public FileStoragePolicyService Policy => _policy;
    public ExternalStorageMountService? ExternalMounts => _externalMounts;

    /// <summary>The file tables are created (if missing) before the server takes requests.</summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Must run before base.StartAsync, because the base call starts ExecuteAsync, so the
        // cleanup loop never runs before the store is initialized.
        await _store.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first cleanup waits two minutes after start; a cancellation during any delay
            // surfaces as OperationCanceledException and ends the loop through the outer filtered
            // catch.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                // The filter lets cancellation escape to the outer handler, while any other
                // failure is logged and the loop carries on after the next hourly wait.
                try { await RunCleanupAsync(stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "File storage cleanup failed; retrying next hour.");
                }
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Stündlicher Putz: abgelaufene Sperren weg; Papierkorb endgültig löschen, sobald die
    /// Aufbewahrung abgelaufen ist — Bereiche unter rechtlicher Aufbewahrung bleiben unberührt.</summary>
    public async Task<int> RunCleanupAsync(CancellationToken ct = default)
    {
        // Expired locks are deleted on every pass, before and independent of the trash work.
        await _store.DeleteExpiredLocksAsync(DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        var days = _policy.Settings.TrashRetentionDays;
        // The cutoff is now minus the retention period, e.g. 30 days means only entries trashed
        // more than 30 days ago qualify, and with 0 days the cutoff is the current time; at most
        // 500 entries are taken per pass, so a larger backlog drains over several hourly runs.
        var entries = await _store.ListTrashEntriesOlderThanAsync(DateTimeOffset.UtcNow.AddDays(-days), 500, ct)
            .ConfigureAwait(false);
        var purged = 0;
        foreach (var entry in entries)
        {
            var space = await _store.GetSpaceAsync(entry.SpaceId, ct).ConfigureAwait(false);
            // An entry whose space no longer exists is skipped and not counted.
            if (space is null) continue;
            var guard = await GetDeletionGuardAsync(space, ct).ConfigureAwait(false);
            if (guard.LegalHold) continue; // rechtliche Aufbewahrung — dauerhaft geschützt
            // Only entries for which the purge reports success add to the count.
            if (await PurgeEntryCoreAsync(space, entry, guard, ct).ConfigureAwait(false)) purged++;
        }
        if (purged > 0) _logger.LogInformation("File storage cleanup purged {Count} trash entries older than {Days} days.", purged, days);
        // Returns the number actually purged, not the number listed.
        return purged;
    }

    /// <summary>Liefert den persönlichen Platz; legt ihn an, falls er noch nicht existiert.
    /// Das Anlegen ist idempotent, also auch ohne Sperre nebenläufigkeitssicher.</summary>
    public async Task<FileSpace> GetPersonalSpaceAsync(Principal owner, CancellationToken ct = default)
    {
        // Fast path: an existing personal space is returned without any write.
        var existing = await _store.GetPersonalSpaceAsync(owner.Id, ct).ConfigureAwait(false);
        if (existing is not null) return existing;

        // The space id is a version 7 GUID and the name is the owner's name lowercased.
        var space = new FileSpace
        {
            Id = Guid.CreateVersion7(),
            TenantId = owner.TenantId,
            Kind = FileSpaceKind.Personal,
            OwnerPrincipalId = owner.Id,
            Name = owner.Name.ToLowerInvariant(),
        };
        // The owner id in "N" format is passed as the insert key; a false result means no row was
        // inserted by this call, so the space is read back below.
        var created = await _store.TryInsertSpaceAsync(space, owner.Id.ToString("N"), ct).ConfigureAwait(false);
        if (created) return space;

        // Ein paralleler Anforderer war schneller — den entstandenen Platz liefern.
        return await _store.GetPersonalSpaceAsync(owner.Id, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.BadRequest, "Der persönliche Dateibereich konnte nicht angelegt werden.");
    }

    /// <summary>Gesamtrechte für einen Pfad: Team-Bereiche über ihre Mitglieder, persönliche
    /// Bereiche über Eigentümer und Freigaben auf Ordner der Kette.</summary>
    public async Task<FileRights> GetRightsAsync(Principal actor, Guid spaceId, string path,
        CancellationToken ct = default)
    {
        // Eingebundenes externes Laufwerk: es gelten die Rechte der Bereichsmitglieder.
        if (_externalMounts is not null && _externalMounts.TryGetMount(spaceId, out var extMount))
        {
            // For a mounted space the path is not resolved at all; rights come only from the
            // space's member entries.
            var kSpace = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
            return await TeamRightsAsync(actor, kSpace, ct).ConfigureAwait(false);
        }

        // Rights depend on every node found along the path, so resolution runs first even when the
        // target itself is missing.
        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        return await RightsForChainAsync(actor, r.Space, r.Chain, ct).ConfigureAwait(false);
    }

    private async Task<FileRights> RightsForChainAsync(Principal actor, FileSpace space,
        IReadOnlyList<FileNode> chain, CancellationToken ct)
    {
        // Team spaces ignore the chain: rights are the same for every path in the space.
        if (space.Kind == FileSpaceKind.Team) return await TeamRightsAsync(actor, space, ct).ConfigureAwait(false);

        // Persönlich: Eigentümer = volle Rechte; alle anderen nur über explizite Freigaben
        // im selben Mandanten.
        if (space.OwnerPrincipalId == actor.Id) return FileRights.Read | FileRights.Write | FileRights.Delete | FileRights.Manage;
        // A different tenant or a space without an owner yields no rights at all.
        if (space.TenantId != actor.TenantId || space.OwnerPrincipalId is not { } ownerId) return FileRights.None;
        var grants = _sharing.ListGrantsByOwner(ownerId, ShareResourceKind.Files);
        if (grants.Count == 0) return FileRights.None;
        var actorRef = ShareActor.From(actor);
        // Permissions from every matching grant are OR-ed together, so several partial grants add
        // up.
        SharePermissions perms = 0;
        foreach (var grant in grants)
        {
            if (grant.TenantId != actor.TenantId || !SharePermissionEvaluator.MatchesActor(grant, actorRef)) continue;
            // A grant applies to the whole owner's area ("*") or to a folder anywhere in the
            // chain (without IncludeSubtree only the nearest folder), compared as an "N"-format id
            // ignoring case. File nodes in the chain never match.
            if (grant.ResourceId == "*"
                || (grant.IncludeSubtree ? chain : chain.Where(n => n.IsFolder).TakeLast(1))
                    .Any(n => n.IsFolder && string.Equals(n.Id.ToString("N"), grant.ResourceId, StringComparison.OrdinalIgnoreCase)))
            {
                // Example: for the chain [A folder, B folder, f file], a grant on A without
                // IncludeSubtree fails, because Where and TakeLast(1) leave only B, while the same
                // grant with IncludeSubtree matches A; for the root path the chain is empty, so
                // only "*" grants apply.
                perms |= grant.Permissions;
            }
        }
        // Share permission becomes Manage, which normalization widens to all rights.
        return MapShare(perms);
    }

    /// <summary>Team: Rechte aus den passenden Mitgliedseinträgen, nur im eigenen Mandanten.</summary>
    private async Task<FileRights> TeamRightsAsync(Principal actor, FileSpace space, CancellationToken ct)
    {
        // The tenant check comes first, so no member entry can grant rights across tenants.
        if (space.TenantId != actor.TenantId) return FileRights.None;
        // Deaktivierte externe Einbindung: keine Rechte.
        ExternalStorageMount? extMount = null;
        if (_externalMounts is not null && _externalMounts.TryGetMount(space.Id, out var mount))
        {
            // A disabled mount removes all rights, even for members with Manage.
            if (!mount.Enabled) return FileRights.None;
            extMount = mount;
        }

        var rights = FileRights.None;
        // Each group member entry triggers its own mail store lookup, and the actor matches when a
        // group address, reduced by BareAddress, equals the actor's name ignoring case.
        var members = await _store.ListMembersAsync(space.Id, ct).ConfigureAwait(false);
        foreach (var member in members)
        {
            bool matches = member.Kind switch
            {
                FileSpaceMemberKind.Principal => member.GranteeId == actor.Id,
                FileSpaceMemberKind.Domain => actor.DomainId == member.GranteeId,
                FileSpaceMemberKind.Tenant => actor.TenantId == member.GranteeId,
                FileSpaceMemberKind.Group => (await _mail.ListMembersAsync(member.GranteeId, ct).ConfigureAwait(false))
                    .Any(a => string.Equals(SharingService.BareAddress(a), actor.Name, StringComparison.OrdinalIgnoreCase)),
                _ => false,
            };
            // Rights from all matching entries are combined.
            if (matches) rights |= member.Rights;
        }
        // Normalization runs before the read-only mask, so rights implied by Write are removed
        // too: a member with Manage gets all four, then keeps only Read and Manage.
        var normalized = NormalizeRights(rights);
        // Schreibgeschützte externe Einbindung: Schreiben und Löschen entfallen.
        if (extMount is not null && extMount.ReadOnly)
            normalized &= FileRights.Read | FileRights.Manage;
        return normalized;
    }

    /// <summary>Verwalten umfasst alle Rechte; Schreiben schließt Lesen und Löschen ein,
    /// Löschen schließt Lesen ein.</summary>
    public static FileRights NormalizeRights(FileRights r)
    {
        // Manage short-circuits to the full set.
        if (r.HasFlag(FileRights.Manage)) return FileRights.Read | FileRights.Write | FileRights.Delete | FileRights.Manage;
        // The order matters: Write adds Delete first, and the next check then sees Delete; e.g.
        // Write alone becomes Read, Write and Delete, and Delete alone becomes Read and Delete.
        if (r.HasFlag(FileRights.Write)) r |= FileRights.Read | FileRights.Delete;
        if (r.HasFlag(FileRights.Delete)) r |= FileRights.Read;
        return r;
    }

    public static FileRights MapShare(SharePermissions p)
    {
        FileRights r = FileRights.None;
        if (p.HasFlag(SharePermissions.Read)) r |= FileRights.Read;
        if (p.HasFlag(SharePermissions.Write)) r |= FileRights.Write;
        if (p.HasFlag(SharePermissions.Delete)) r |= FileRights.Delete;
        // Share has no direct file right and is mapped to Manage, which after normalization grants
        // everything.
        if (p.HasFlag(SharePermissions.Share)) r |= FileRights.Manage;
        return NormalizeRights(r);
    }

    public static IReadOnlyList<string> RightsNames(FileRights r)
    {
        // Names always come out in the fixed order read, write, delete, manage.
        var list = new List<string>(4);
        if (r.HasFlag(FileRights.Read)) list.Add("read");
        if (r.HasFlag(FileRights.Write)) list.Add("write");
        if (r.HasFlag(FileRights.Delete)) list.Add("delete");
        if (r.HasFlag(FileRights.Manage)) list.Add("manage");
        return list;
    }

    public static FileRights RightsFromNames(IEnumerable<string> names)
    {
        FileRights r = FileRights.None;
        // A null list counts as empty, and null entries, surrounding whitespace and letter case
        // are tolerated; unknown names contribute nothing.
        foreach (var n in names ?? [])
            r |= (n ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "read" => FileRights.Read,
                "write" => FileRights.Write,
                "delete" => FileRights.Delete,
                "manage" => FileRights.Manage,
                _ => FileRights.None,
            };
        // The result is normalized, so ["write"] comes back from RightsNames as read, write,
        // delete.
        return NormalizeRights(r);
    }

    private static void Require(FileRights have, FileRights need, string message)
    {
        // Every requested flag must be present; asking for None always passes.
        if ((have & need) != need)
            throw new FileStorageException(FileErrorCode.Forbidden, message);
    }

    /// <summary>Zuordnung eines Pfads: der tiefste vorhandene Treffer. Liegt kein Treffer, endet
    /// die Auflösung als fehlend; liegt der Versuch hinter einer Datei, ist der Pfad ungültig.</summary>
    private async Task<Resolved> ResolveAsync(Guid spaceId, string path, CancellationToken ct)
    {
        // An unknown space is reported as NotFound before any path work.
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        var segments = FilePaths.Split(path);
        var chain = new List<FileNode>();
        // An empty path resolves to a synthetic root node with path "/" and an empty chain.
        if (segments.Count == 0) return new Resolved(space, segments, "/", chain, RootNode(space), true);

        // Top-level nodes use the space id as their parent id, so the walk starts from it.
        Guid folder = space.Id;
        for (int i = 0; i < segments.Count; i++)
        {
            // Children are looked up by FileNameKey of the segment, not by the raw segment.
            var child = await _store.GetChildAsync(folder, FileMetadataSqlStore.FileNameKey(segments[i]), ct).ConfigureAwait(false);
            if (child is null)
                return new Resolved(space, segments, FilePaths.Join(segments), chain, null, Final: i == segments.Count - 1);
            // A file in the middle of the path ends resolution; the file is kept in the chain and
            // Final is false.
            if (!child.IsFolder && i < segments.Count - 1)
            {
                chain.Add(child);
                return new Resolved(space, segments, FilePaths.Join(segments), chain, null, Final: false);
            }
            chain.Add(child);
            if (child.IsFolder) folder = child.Id;
        }
        // The canonical path is built from the stored node names rather than the requested
        // segments.
        var canonical = FilePaths.Join(chain.Select(n => n.Name));
        return new Resolved(space, segments, canonical, chain, chain[^1] with { Path = canonical }, true);
    }

    /// <summary>
    /// The root is never stored: it takes the space id as its own id, Guid.Empty as parent and the
    /// space's StateSeq as its change sequence.
    /// </summary>
    private static FileNode RootNode(FileSpace s) => new()
    {
        Id = s.Id, SpaceId = s.Id, ParentId = Guid.Empty, Name = string.Empty, IsFolder = true,
        CreatedAtUtc = s.CreatedAtUtc, ModifiedAtUtc = s.CreatedAtUtc, ChangeSeq = s.StateSeq, Path = "/",
    };

    private async Task<List<FileNode>> ChainOfAsync(FileNode node, CancellationToken ct)
    {
        var chain = new List<FileNode> { node };
        var cur = node;
        int guard = 0;
        // Walks upward until a node's parent is the space itself; guard caps the walk at 66 parent
        // lookups.
        while (cur.ParentId != cur.SpaceId && guard++ < 66)
        {
            var parent = await _store.GetNodeAsync(cur.ParentId, ct).ConfigureAwait(false);
            // A missing parent stops the walk and returns the partial chain, still ordered
            // root-first.
            if (parent is null) break;
            chain.Insert(0, parent);
            cur = parent;
        }
        return chain;
    }

    /// <summary>
    /// Joins the names of the chain into the node's path.
    /// </summary>
    private async Task<string> PathOfAsync(FileNode node, CancellationToken ct)
        => FilePaths.Join((await ChainOfAsync(node, ct).ConfigureAwait(false)).Select(n => n.Name));

    // ---------------------------------------------------------------- Lesen

    public async Task<FileNode?> GetNodeAsync(Principal actor, Guid spaceId, string path, CancellationToken ct = default)
    {
        // Eingebundenes externes Laufwerk: Lesen über die Einbindung.
        if (_externalMounts is not null && _externalMounts.TryGetMount(spaceId, out var extMount))
        {
            var kSpace = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
            var kRights = await TeamRightsAsync(actor, kSpace, ct).ConfigureAwait(false);
            Require(kRights, FileRights.Read, "Kein Lesezugriff auf dieses Element.");
            // The mount service receives the raw request path and the actor after the read check
            // has passed.
            return await _externalMounts.GetNodeAsync(extMount, actor, path, ct).ConfigureAwait(false);
        }
        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        // An unknown path returns null before any rights check is made.
        if (r.Node is null) return null;
        var rights = await RightsForChainAsync(actor, r.Space, r.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Read, "Kein Lesezugriff auf dieses Element.");
        return r.Node;
    }

    public async Task<IReadOnlyList<FileNode>> ListChildrenAsync(Principal actor, Guid spaceId, string path,
        CancellationToken ct = default)
    {
        if (_externalMounts is not null && _externalMounts.TryGetMount(spaceId, out var extMount))
        {
            var kSpace = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
            var kRights = await TeamRightsAsync(actor, kSpace, ct).ConfigureAwait(false);
            Require(kRights, FileRights.Read, "Kein Lesezugriff auf diesen Ordner.");
            return await _externalMounts.ListChildrenAsync(extMount, actor, path, ct).ConfigureAwait(false);
        }
        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        // Missing and non-folder targets are rejected before the rights check.
        if (r.Node is null) throw new FileStorageException(FileErrorCode.NotFound, "Der Ordner wurde nicht gefunden.");
        if (!r.Node.IsFolder) throw new FileStorageException(FileErrorCode.BadRequest, "Das Element ist kein Ordner.");
        var rights = await RightsForChainAsync(actor, r.Space, r.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Read, "Kein Lesezugriff auf diesen Ordner.");
        // Trashed children are excluded from the listing.
        var kids = await _store.ListChildrenAsync(r.Node.Id, includeDeleted: false, ct).ConfigureAwait(false);
        // Each child's path is composed from the resolved canonical path of the folder.
        return kids.Select(c => c with { Path = FilePaths.Combine(r.Path, c.Name) }).ToList();
    }
}
