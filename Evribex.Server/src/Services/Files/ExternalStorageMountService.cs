/*
 * Keeps a cluster-shared registry of external storage mounts and serves file operations on them.
 * Each mount pairs a team space row in the file metadata store with connection settings held in a
 * JSON state store. That store is loaded from the cluster on start and then kept current by
 * listening on the event bus. Create, update and delete change the space and the registry
 * together. File calls check the mount, split the path into segments, build a transport client
 * with the unprotected secret and run one operation. They turn the returned entries into file
 * nodes whose ids are hashes of space and path, remembered in memory so they can be resolved back
 * later.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

/// <summary>
/// External drives mounted as team spaces: each mount is a team space in the file store (for
/// name, members and rights) plus a connection to a NAS path, a WebDAV server, an S3 bucket or a
/// OneDrive drive. Mount settings are kept under the data directory and synchronized through the
/// cluster; the secret is stored protected by the server keyring.
/// </summary>
public sealed class ExternalStorageMountService : BackgroundService
{
    /// <summary>
    /// The same purpose is used when BuildAsync protects a secret and when ClientAsync unprotects
    /// it.
    /// </summary>
    private const string SecretPurpose = "files:external-mount";

    /// <summary>
    /// Serializer settings for the state file. Enums are written as names, so stored mounts do not
    /// depend on enum member order, and property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Root object of the persisted state. Mounts can be null after deserializing, which is why
    /// every reader below falls back to an empty list.
    /// </summary>
    public sealed class MountState
    {
        public int Version { get; set; } = 1;
        public List<ExternalStorageMount> Mounts { get; set; } = [];
    }

    /// <summary>
    /// Mount list shared across the cluster. Current is read directly, and changes go through
    /// UpdateAsync with a function that returns the new state.
    /// </summary>
    private readonly ClusterJsonStateStore<MountState> _state;
    private readonly FileMetadataSqlStore _store;
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<ExternalStorageMountService> _logger;
    /// <summary>
    /// Maps a file name extension to a MIME type for file nodes. ToNode falls back to
    /// application/octet-stream when the extension is unknown.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    /// <summary>Node ids handed out for external entries, mapped back to (space, path).</summary>
    private readonly ConcurrentDictionary<Guid, (Guid SpaceId, string Path)> _nodeIds = new();

    public ExternalStorageMountService(IOptions<StorageOptions> storage, IClusterCoordinator cluster, IMailEventBus eventBus,
        FileMetadataSqlStore store, ServerSecretKeyring keyring, ILogger<ExternalStorageMountService> logger)
    {
        _store = store;
        _keyring = keyring;
        _eventBus = eventBus;
        _logger = logger;
        // State is persisted to external-storage-mounts.json under the configured data directory.
        // The two string keys identify this state to the cluster coordinator.
        _state = new ClusterJsonStateStore<MountState>(
            Path.Combine(storage.Value.DataDirectory, "external-storage-mounts.json"),
            "files:external-mounts:v1", "files-external-mounts", cluster, logger, Json);
    }

    /// <summary>
    /// Loads the current mount list from the cluster before listening for changes, so incoming
    /// updates apply to an initialized state. Cancellation during shutdown is swallowed, so the
    /// host sees a normal stop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    // ---------------------------------------------------------------- Labels

    public static string ProviderBadge(ExternalStorageProviderKind kind) => kind switch
    {
        ExternalStorageProviderKind.Synology => "Synology",
        ExternalStorageProviderKind.TrueNas => "TrueNAS",
        ExternalStorageProviderKind.Unraid => "Unraid",
        ExternalStorageProviderKind.Qnap => "QNAP",
        ExternalStorageProviderKind.Nextcloud => "Nextcloud",
        ExternalStorageProviderKind.OwnCloud => "ownCloud",
        ExternalStorageProviderKind.OneDriveGraph => "OneDrive",
        ExternalStorageProviderKind.S3 => "S3",
        ExternalStorageProviderKind.HetznerStorageBox => "Hetzner Storage Box",
        ExternalStorageProviderKind.WebDav => "WebDAV",
        ExternalStorageProviderKind.LocalNas => "NAS",
        _ => kind.ToString(),
    };

    /// <summary>
    /// German display names for transports. Values without a case show their enum name.
    /// </summary>
    public static string TransportLabel(ExternalStorageTransport transport) => transport switch
    {
        ExternalStorageTransport.FileSystem => "Dateisystem",
        ExternalStorageTransport.WebDav => "WebDAV",
        ExternalStorageTransport.S3 => "S3",
        ExternalStorageTransport.MicrosoftGraph => "Microsoft Graph",
        _ => transport.ToString(),
    };

    /// <summary>The transport a provider uses when none is given.</summary>
    private static ExternalStorageTransport DefaultTransport(ExternalStorageProviderKind kind) => kind switch
    {
        ExternalStorageProviderKind.S3 => ExternalStorageTransport.S3,
        ExternalStorageProviderKind.OneDriveGraph => ExternalStorageTransport.MicrosoftGraph,
        ExternalStorageProviderKind.Nextcloud or ExternalStorageProviderKind.OwnCloud
            or ExternalStorageProviderKind.HetznerStorageBox or ExternalStorageProviderKind.WebDav => ExternalStorageTransport.WebDav,
        _ => ExternalStorageTransport.FileSystem,
    };

    // ---------------------------------------------------------------- Registry

    public bool TryGetMount(Guid spaceId, out ExternalStorageMount mount)
    {
        // Returns the first mount with this space id, or null when there is none. The
        // null-forgiving operator lets the out value be null when the method returns false.
        mount = _state.Current.Mounts?.FirstOrDefault(m => m.SpaceId == spaceId)!;
        return mount is not null;
    }

    /// <summary>All mounts, or those of one tenant.</summary>
    public IReadOnlyList<ExternalStorageMount> ListMounts(Guid? tenantId)
        => (_state.Current.Mounts ?? []).Where(m => tenantId is null || m.TenantId == tenantId)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Creates the team space and the mount. A tenant administrator (self scope) may only mount
    /// network storage on public networks; the server's own file system is for server administrators.
    /// </summary>
    public async Task<ExternalStorageMount> CreateMountAsync(Guid tenantId, ExternalStorageMountUpsertDto dto, CancellationToken ct,
        bool tenantAdminSelfScope = false)
    {
        // The name is validated before anything is stored. BuildAsync validates it again for the
        // mount record.
        var name = FilePaths.ValidateName(dto.Name?.Trim());
        var space = new FileSpace { Id = Guid.CreateVersion7(), TenantId = tenantId, Kind = FileSpaceKind.Team, Name = name };
        // Settings are built before the space is inserted. A bad provider, a bad transport or a
        // forbidden local path therefore fails without leaving a space behind.
        var mount = await BuildAsync(space.Id, tenantId, dto, existing: null, tenantAdminSelfScope, ct).ConfigureAwait(false);
        // Insertion is refused for a duplicate name key, which becomes AlreadyExists.
        if (!await _store.TryInsertSpaceAsync(space, FileMetadataSqlStore.FileNameKey(name), ct).ConfigureAwait(false))
            throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Teamordner mit diesem Namen existiert bereits.");
        try
        {
            await _state.UpdateAsync(s =>
            {
                // Appends to a new list built from the old one instead of changing the existing
                // list.
                s.Mounts = [.. s.Mounts ?? [], mount];
                return s;
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // If the registry update fails, the space inserted above is removed again.
            // CancellationToken.None keeps this cleanup from being cancelled by the same token
            // that may have caused the failure.
            await _store.DeleteSpaceAsync(space.Id, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        return mount;
    }

    public async Task<ExternalStorageMount> UpdateMountAsync(Guid spaceId, ExternalStorageMountUpsertDto dto, CancellationToken ct,
        bool tenantAdminSelfScope = false)
    {
        // The tenant comes from the stored mount, so an update cannot move a mount to another
        // tenant.
        if (!TryGetMount(spaceId, out var existing))
            throw new FileStorageException(FileErrorCode.NotFound, "Der externe Speicher wurde nicht gefunden.");
        var name = FilePaths.ValidateName(dto.Name?.Trim());
        var mount = await BuildAsync(spaceId, existing.TenantId, dto, existing, tenantAdminSelfScope, ct).ConfigureAwait(false);
        // The space is renamed only when the name differs under ordinal comparison, and its quota
        // is kept. If no space row exists, the rename is skipped.
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false);
        if (space is not null && !string.Equals(space.Name, name, StringComparison.Ordinal)
            && !await _store.UpdateSpaceAsync(spaceId, name, FileMetadataSqlStore.FileNameKey(name), space.QuotaBytes, ct).ConfigureAwait(false))
            throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Teamordner mit diesem Namen existiert bereits.");
        // Replaces the matching entry in a new list. Other mounts keep their order.
        await _state.UpdateAsync(s =>
        {
            s.Mounts = (s.Mounts ?? []).Select(m => m.SpaceId == spaceId ? mount : m).ToList();
            return s;
        }, ct).ConfigureAwait(false);
        return mount;
    }

    /// <summary>Removes the mount and its team space; the data on the external drive stays untouched.</summary>
    public async Task DeleteMountAsync(Guid spaceId, CancellationToken ct)
    {
        // The registry entry is removed first, so TryGetMount and TryResolveNodeId stop finding
        // the mount before the space is deleted.
        await _state.UpdateAsync(s =>
        {
            s.Mounts = (s.Mounts ?? []).Where(m => m.SpaceId != spaceId).ToList();
            return s;
        }, ct).ConfigureAwait(false);
        await _store.DeleteSpaceAsync(spaceId, ct).ConfigureAwait(false);
        // Forgets the node ids handed out for this space. ToList takes a snapshot of the keys
        // before removing them.
        foreach (var id in _nodeIds.Where(e => e.Value.SpaceId == spaceId).Select(e => e.Key).ToList())
            _nodeIds.TryRemove(id, out _);
    }

    /// <summary>
    /// Turns the request into a mount record without storing it. CreateMountAsync, UpdateMountAsync
    /// and TestConnectionAsync all use it, so every path applies the same parsing and scope rules.
    /// </summary>
    private async Task<ExternalStorageMount> BuildAsync(Guid spaceId, Guid tenantId, ExternalStorageMountUpsertDto dto,
        ExternalStorageMount? existing, bool tenantAdminSelfScope, CancellationToken ct)
    {
        // Enum.TryParse also accepts numeric strings, and IsDefined rejects numbers that name no
        // member.
        if (!Enum.TryParse<ExternalStorageProviderKind>(dto.Provider, ignoreCase: true, out var provider) || !Enum.IsDefined(provider))
            throw new FileStorageException(FileErrorCode.BadRequest, $"Unbekannter Anbieter '{dto.Provider}'.");
        // Starts from the provider's default transport and overrides it only when one is given.
        // For example, provider S3 with a blank transport gets S3, while LocalNas with transport
        // "webdav" gets WebDav.
        var transport = DefaultTransport(provider);
        if (!string.IsNullOrWhiteSpace(dto.Transport)
            && (!Enum.TryParse(dto.Transport, ignoreCase: true, out transport) || !Enum.IsDefined(transport)))
            throw new FileStorageException(FileErrorCode.BadRequest, $"Unbekannte Verbindungsart '{dto.Transport}'.");
        // Runs after the transport is resolved, so a self-scoped caller is also refused when a
        // provider's default is FileSystem.
        if (tenantAdminSelfScope && transport == ExternalStorageTransport.FileSystem)
            throw new FileStorageException(FileErrorCode.Forbidden, "Lokale Pfade des Servers kann nur die Serververwaltung einbinden.");
        // A blank secret on update keeps the stored one.
        var secretProtected = string.IsNullOrEmpty(dto.Secret)
            ? existing?.SecretProtected
            : await _keyring.ProtectAsync(SecretPurpose, dto.Secret, ct).ConfigureAwait(false);
        // Every build stamps CreatedAtUtc with the current time, updates included.
        // PublicNetworkOnly, once set, stays set: it is true when this call is self-scoped or the
        // stored mount already had it. Region defaults to eu-central-1 only for the S3 transport.
        return new ExternalStorageMount
        {
            SpaceId = spaceId,
            TenantId = tenantId,
            Name = FilePaths.ValidateName(dto.Name?.Trim()),
            Provider = provider,
            Transport = transport,
            Enabled = dto.Enabled,
            ReadOnly = dto.ReadOnly,
            AutoCreateRoot = dto.AutoCreateRoot,
            LocalRootPath = NullIfBlank(dto.LocalRootPath),
            EndpointUrl = NullIfBlank(dto.EndpointUrl),
            RemoteSubPath = NullIfBlank(dto.RemoteSubPath),
            Username = NullIfBlank(dto.Username),
            SecretProtected = secretProtected,
            BucketOrDriveId = NullIfBlank(dto.BucketOrDriveId),
            Region = NullIfBlank(dto.Region) ?? (transport == ExternalStorageTransport.S3 ? "eu-central-1" : null),
            S3ForcePathStyle = dto.S3ForcePathStyle,
            UseOcsShareApi = dto.UseOcsShareApi,
            AllowInsecureTls = dto.AllowInsecureTls,
            PublicNetworkOnly = tenantAdminSelfScope || (existing?.PublicNetworkOnly ?? false),
            CreatedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Blank or whitespace input becomes null and other input is trimmed, so optional settings are
    /// stored either as null or as non-empty text.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Connects with unsaved settings and lists the root. With a space id, a blank secret is taken
    /// from that stored mount.
    /// </summary>
    public async Task<ExternalStorageTestResultDto> TestConnectionAsync(ExternalStorageMountUpsertDto dto, Guid? spaceId, Principal admin,
        CancellationToken ct)
    {
        // A stored mount, and with it its secret, is used only when the caller is a server
        // administrator or belongs to the mount's tenant. Otherwise the test runs as for brand-new
        // settings.
        ExternalStorageMount? existing = null;
        if (spaceId is { } sid && TryGetMount(sid, out var stored) && (AdminRoles.IsServerAdmin(admin) || stored.TenantId == admin.TenantId))
            existing = stored;
        // Anyone who is not a server administrator is treated as tenant self scope, so the
        // FileSystem and public-network rules match those used when saving.
        var selfScope = !AdminRoles.IsServerAdmin(admin);
        var sw = Stopwatch.StartNew();
        // Labels start as the raw input, so a failure before BuildAsync resolves them still
        // reports what was entered.
        string providerLabel = dto.Provider, transportLabel = dto.Transport;
        try
        {
            // For a new mount the space id is Guid.Empty. The built mount is only used for this
            // test and is never stored.
            var mount = await BuildAsync(existing?.SpaceId ?? Guid.Empty, existing?.TenantId ?? admin.TenantId, dto, existing, selfScope, ct)
                .ConfigureAwait(false);
            providerLabel = ProviderBadge(mount.Provider);
            transportLabel = TransportLabel(mount.Transport);
            using var client = await ClientAsync(mount, ct).ConfigureAwait(false);
            // An empty segment list lists the root folder, and the count of its entries is
            // reported.
            var items = await client.ListAsync([], ct).ConfigureAwait(false);
            return new ExternalStorageTestResultDto(true, providerLabel, transportLabel, sw.ElapsedMilliseconds,
                $"Verbindung hergestellt, {items.Count} Einträge im Stammordner.", items.Count);
        }
        catch (Exception ex) when (ex is FileStorageException or HttpRequestException or IOException or UnauthorizedAccessException
                                       or TaskCanceledException or System.Xml.XmlException or JsonException)
        {
            // The listed failures become a failed result carrying the message and the elapsed
            // time. This includes timeouts surfacing as TaskCanceledException. Other exceptions
            // propagate.
            return new ExternalStorageTestResultDto(false, providerLabel, transportLabel, sw.ElapsedMilliseconds, ex.Message);
        }
    }

    // ---------------------------------------------------------------- Nodes

    /// <summary>An external node id handed out by a listing, back to its space and path.</summary>
    public bool TryResolveNodeId(Guid nodeId, out Guid spaceId, out string path)
    {
        // Resolution needs both a remembered id and a mount that still exists. Ids are remembered
        // only after ToNode has produced them in this process.
        if (_nodeIds.TryGetValue(nodeId, out var entry) && TryGetMount(entry.SpaceId, out _))
        {
            (spaceId, path) = entry;
            return true;
        }
        spaceId = Guid.Empty;
        path = string.Empty;
        return false;
    }

    /// <summary>A stable id per space and path (name-based, so it survives a restart).</summary>
    private static Guid NodeIdOf(Guid spaceId, string canonicalPath)
    {
        // Hashes the space id in N format, a '|' and the path key. Paths with equal keys in one
        // space get the same id across restarts, and the same path in two spaces gets different
        // ids.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(spaceId.ToString("N") + "|" + FilePaths.Key(canonicalPath)));
        // Only the first 16 of the 32 hash bytes are used to form the Guid.
        var bytes = hash.AsSpan(0, 16).ToArray();
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x80);   // version 8 (custom), in Guid's little-endian field order
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);   // RFC 4122 variant
        return new Guid(bytes);
    }

    private FileNode ToNode(ExternalStorageMount mount, IReadOnlyList<string> path, ExternalStorageEntry entry, Principal actor)
    {
        var canonical = FilePaths.Join(path);
        // The root (an empty path) uses the space id itself, so the team space and its mounted
        // root share one id.
        var id = path.Count == 0 ? mount.SpaceId : NodeIdOf(mount.SpaceId, canonical);
        // For the root, Take(-1) yields an empty list, which the code below never uses.
        var parentPath = path.Take(path.Count - 1).ToList();
        // Top-level entries point to the space id, and deeper ones to the hash of their parent
        // path. Example: for ["docs", "a.txt"] the parent id is NodeIdOf(space, Join(["docs"])).
        var parentId = path.Count <= 1 ? mount.SpaceId : NodeIdOf(mount.SpaceId, FilePaths.Join(parentPath));
        // Each produced node is remembered so a later request carrying its id can be resolved.
        // Producing the same id again overwrites its entry.
        _nodeIds[id] = (mount.SpaceId, canonical);
        // The root node gets parent Guid.Empty and the mount's name. CreatedAtUtc reuses the
        // modification time. ChangeSeq XORs milliseconds with size, e.g. 1000 ^ 5 = 1005, so a
        // size change at the same time also changes it.
        return new FileNode
        {
            Id = id,
            SpaceId = mount.SpaceId,
            ParentId = path.Count == 0 ? Guid.Empty : parentId,
            Name = path.Count == 0 ? mount.Name : entry.Name,
            IsFolder = entry.IsFolder,
            Size = entry.Size,
            ContentType = entry.IsFolder ? null
                : ContentTypes.TryGetContentType(entry.Name, out var type) ? type : "application/octet-stream",
            CreatedAtUtc = entry.ModifiedAtUtc,
            ModifiedAtUtc = entry.ModifiedAtUtc,
            // The change number follows the modification time, so the ETag changes with the content.
            ChangeSeq = entry.ModifiedAtUtc.ToUnixTimeMilliseconds() ^ entry.Size,
            Path = canonical,
        };
    }

    private async Task<IExternalStorageClient> ClientAsync(ExternalStorageMount mount, CancellationToken ct)
    {
        // The secret is unprotected for every transport, although the file system client is not
        // given it.
        var secret = await _keyring.UnprotectAsync(SecretPurpose, mount.SecretProtected, ct).ConfigureAwait(false);
        // Each call builds a new client, which the caller owns and must dispose.
        return mount.Transport switch
        {
            ExternalStorageTransport.FileSystem => new FileSystemExternalStorageClient(mount),
            ExternalStorageTransport.WebDav => new WebDavExternalStorageClient(mount, secret),
            ExternalStorageTransport.S3 => new S3ExternalStorageClient(mount, secret),
            ExternalStorageTransport.MicrosoftGraph => new GraphExternalStorageClient(mount, secret),
            _ => throw new FileStorageException(FileErrorCode.BadRequest, "Unbekannte Verbindungsart."),
        };
    }

    private static void EnsureUsable(ExternalStorageMount mount, bool write)
    {
        // A disabled mount fails reads and writes alike. The read-only check applies only when
        // write is true, and it runs after the enabled check.
        if (!mount.Enabled)
            throw new FileStorageException(FileErrorCode.Disabled, "Der externe Speicher ist deaktiviert.");
        if (write && mount.ReadOnly)
            throw new FileStorageException(FileErrorCode.Forbidden, "Der externe Speicher ist schreibgeschützt.");
    }

    /// <summary>Runs one call against the drive, turning transport failures into file-storage errors.</summary>
    private async Task<T> RunAsync<T>(ExternalStorageMount mount, Func<IExternalStorageClient, Task<T>> call, CancellationToken ct)
    {
        // The client lives only for this one call and is disposed when the call returns or throws.
        using var client = await ClientAsync(mount, ct).ConfigureAwait(false);
        try
        {
            // The listed transport and parsing failures are logged and rethrown as Conflict.
            // FileStorageException and cancellation pass through unchanged.
            return await call(client).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or System.Xml.XmlException or JsonException)
        {
            _logger.LogWarning("External storage {Mount} ({Transport}) failed: {Error}", mount.Name, mount.Transport, ex.Message);
            throw new FileStorageException(FileErrorCode.Conflict, "Der externe Speicher ist nicht erreichbar: " + ex.Message);
        }
    }

    public async Task<FileNode?> GetNodeAsync(ExternalStorageMount mount, Principal actor, string path, CancellationToken ct)
    {
        EnsureUsable(mount, write: false);
        var segs = FilePaths.Split(path);
        // A null entry from StatAsync means the path does not exist, and the method then returns
        // null rather than throwing.
        var entry = await RunAsync(mount, c => c.StatAsync(segs, ct), ct).ConfigureAwait(false);
        return entry is null ? null : ToNode(mount, segs, entry, actor);
    }

    public async Task<IReadOnlyList<FileNode>> ListChildrenAsync(ExternalStorageMount mount, Principal actor, string path, CancellationToken ct)
    {
        EnsureUsable(mount, write: false);
        var segs = FilePaths.Split(path);
        var entries = await RunAsync(mount, c => c.ListAsync(segs, ct), ct).ConfigureAwait(false);
        // Entries with empty names are dropped. Folders sort first (true orders after false, hence
        // descending), then names ignoring case.
        return entries.Where(e => e.Name.Length > 0)
            .Select(e => ToNode(mount, [.. segs, e.Name], e, actor))
            .OrderByDescending(n => n.IsFolder).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<Stream> OpenReadAsync(ExternalStorageMount mount, Principal actor, string path, CancellationToken ct)
    {
        EnsureUsable(mount, write: false);
        var segs = FilePaths.Split(path);
        // An empty path is the root, which is a folder and so has no content to read.
        if (segs.Count == 0) throw new FileStorageException(FileErrorCode.BadRequest, "Ein Ordner hat keinen Inhalt.");
        // The client is not wrapped in using because the returned stream must keep it alive.
        // OwnedStream disposes it when the caller disposes the stream.
        var client = await ClientAsync(mount, ct).ConfigureAwait(false);
        try
        {
            return new OwnedStream(await client.OpenReadAsync(segs, ct).ConfigureAwait(false), client);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // The client is disposed here because no stream took ownership of it. Only these three
            // exception types are mapped to Conflict; the catch below disposes and rethrows
            // everything else.
            client.Dispose();
            throw new FileStorageException(FileErrorCode.Conflict, "Der externe Speicher ist nicht erreichbar: " + ex.Message);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Writes a file; the result tells whether it was new.</summary>
    public async Task<(FileNode Node, bool Created)> PutAsync(ExternalStorageMount mount, Principal actor, string path, Stream content,
        string contentType, CancellationToken ct)
    {
        EnsureUsable(mount, write: true);
        var segs = FilePaths.Split(path);
        // An empty path would target the root folder, which cannot be replaced by a file.
        if (segs.Count == 0) throw new FileStorageException(FileErrorCode.Conflict, "Der Stammordner kann nicht überschrieben werden.");
        return await RunAsync(mount, async c =>
        {
            // The stat before writing decides the Created flag and refuses to overwrite a folder.
            var before = await c.StatAsync(segs, ct).ConfigureAwait(false);
            if (before is { IsFolder: true })
                throw new FileStorageException(FileErrorCode.Conflict, "An dieser Stelle existiert bereits ein Ordner.");
            await c.WriteAsync(segs, content, contentType, ct).ConfigureAwait(false);
            // If the drive does not report the new file, a fallback entry with size 0 and the
            // current time is used instead.
            var after = await c.StatAsync(segs, ct).ConfigureAwait(false)
                ?? new ExternalStorageEntry(segs[^1], false, 0, DateTimeOffset.UtcNow);
            return (ToNode(mount, segs, after, actor), before is null);
        }, ct).ConfigureAwait(false);
    }

    public async Task<FileNode> CreateFolderAsync(ExternalStorageMount mount, Principal actor, string path, CancellationToken ct)
    {
        EnsureUsable(mount, write: true);
        var segs = FilePaths.Split(path);
        return await RunAsync(mount, async c =>
        {
            // Any existing entry, file or folder alike, refuses the create.
            if (await c.StatAsync(segs, ct).ConfigureAwait(false) is not null)
                throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Element mit diesem Namen existiert bereits.");
            await c.CreateFolderAsync(segs, ct).ConfigureAwait(false);
            // The node is built from a folder entry dated now rather than from a second stat.
            return ToNode(mount, segs, new ExternalStorageEntry(segs[^1], true, 0, DateTimeOffset.UtcNow), actor);
        }, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(ExternalStorageMount mount, Principal actor, string path, CancellationToken ct)
    {
        EnsureUsable(mount, write: true);
        var segs = FilePaths.Split(path);
        if (segs.Count == 0) throw new FileStorageException(FileErrorCode.BadRequest, "Der Stammordner kann nicht gelöscht werden.");
        await RunAsync(mount, async c =>
        {
            // The stat tells the client whether to delete a folder or a file. A missing path fails
            // as NotFound.
            var entry = await c.StatAsync(segs, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Das Element wurde nicht gefunden.");
            await c.DeleteAsync(segs, entry.IsFolder, ct).ConfigureAwait(false);
            // The value is ignored; RunAsync only takes calls that return one.
            return true;
        }, ct).ConfigureAwait(false);
        // After a successful delete only the deleted item's own id is forgotten.
        _nodeIds.TryRemove(NodeIdOf(mount.SpaceId, FilePaths.Join(segs)), out _);
    }

    /// <summary>
    /// A native public link for a Nextcloud/ownCloud mount (OCS share API). Null when the mount is
    /// not a WebDAV mount of such a server or the server gives no link.
    /// </summary>
    public async Task<(string Url, DateTimeOffset? ExpiresAtUtc)?> TryCreateOcsShareLinkAsync(ExternalStorageMount mount, Principal actor,
        string path, string? password, int? expiryDays, CancellationToken ct)
    {
        EnsureUsable(mount, write: false);
        // Returns null without contacting the server unless the share API is enabled on a WebDAV
        // mount.
        if (!mount.UseOcsShareApi || mount.Transport != ExternalStorageTransport.WebDav) return null;
        var segs = FilePaths.Split(path);
        // Only the WebDAV client can create shares; any other client type yields null.
        return await RunAsync(mount, c => c is WebDavExternalStorageClient dav
            ? dav.CreateOcsShareAsync(segs, password, expiryDays, ct)
            : Task.FromResult<(string, DateTimeOffset?)?>(null), ct).ConfigureAwait(false);
    }

    /// <summary>A read stream that also disposes the client it came from.</summary>
    private sealed class OwnedStream(Stream inner, IDisposable owner) : Stream
    {
        public override bool CanRead => true;
        /// <summary>
        /// Seeking, length and position are forwarded to the inner stream.
        /// </summary>
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        /// <summary>
        /// Flush does nothing because the stream is read-only.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        /// <summary>
        /// The Memory overload is forwarded, so async reads use the inner stream's own
        /// implementation rather than the base Stream default.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => inner.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        /// <summary>
        /// Resizing and writing are refused, matching CanWrite being false.
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Disposes the inner stream before the client that produced it, then the base stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                owner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
