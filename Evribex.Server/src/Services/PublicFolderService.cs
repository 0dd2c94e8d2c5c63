using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Public folders — shared folders any authorised user may read or post to
/// (MS-OXOPFFB). Each public folder is backed by a mailbox or a DAV
/// collection on a dedicated per-tenant public-folders principal, so the
/// existing mail / IMAP / DAV paths serve them unchanged.
///
/// Folder state — records, parent links, roles, quotas and aliases — lives
/// in one cluster/file JSON document. The base mailbox names (the IMAP
/// wire path) are derived from the tree and synced on every change.
///
/// Permission roles map onto the share rights:
///
/// <list type="bullet">
/// <item>Owner → read/write/insert + admin</item>
/// <item>Editor, Publishing editor → read/write/insert</item>
/// <item>Publishing author, Author, Non-editing author → read/insert</item>
/// <item>Reviewer → read (the default role)</item>
/// <item>Contributor → insert</item>
/// </list>
/// </summary>
public sealed class PublicFolderService : BackgroundService,
    IAuxiliaryStoreAccess, IPublicFolderDeliveryRouter
{
    public const string ClusterKvKey = "public-folders:v1";
    public const string ClusterInvalidateScope = "public-folders";

    /// <summary>The IMAP namespace prefix all public folders share.</summary>
    public const string ImapPrefix = "\x00D6ffentliche Ordner";

    /// <summary>Folder tree cap per tenant.</summary>
    public const int MaxFoldersPerTenant = 5_000;

    /// <summary>The container types a folder can hold.</summary>
    public static readonly string[] Types = ["mail", "calendar", "contacts", "tasks", "notes"];

    private readonly IMailStore _store;
    private readonly IMailEventBus _bus;
    private readonly ILogger<PublicFolderService> _logger;
    private readonly ClusterJsonStateStore<PublicFolderState> _state;
    /// <summary>
    /// Serialises only the creation of store principals; folder edits do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public sealed class PublicFolderState
    {
        public int Version { get; set; } = 1;
        /// <summary>One hidden public-folders principal per tenant.</summary>
        public List<PublicFolderStoreRecord> Stores { get; set; } = [];
        public List<PublicFolderRecord> Folders { get; set; } = [];
    }

    public PublicFolderService(IMailStore store, IMailEventBus bus,
        IClusterCoordinator cluster, Microsoft.Extensions.Options.IOptions<StorageOptions> storageOptions,
        ILogger<PublicFolderService> logger)
    {
        _store = store;
        _bus = bus;
        _logger = logger;
        _state = new ClusterJsonStateStore<PublicFolderState>(
            Path.Combine(storageOptions.Value.DataDirectory, "public-folders.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // State is loaded before listening, so invalidations only apply on top of a loaded
            // document.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_bus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // ---------- queries ----------

    public IReadOnlyList<PublicFolderRecord> ListFolders(Guid tenantId)
        => [.. _state.Current.Folders.Where(f => f.TenantId == tenantId)];

    public PublicFolderRecord? GetFolder(Guid id)
        => _state.Current.Folders.FirstOrDefault(f => f.Id == id);

    public PublicFolderRecord? FolderOfMailbox(Guid mailboxId)
        => _state.Current.Folders.FirstOrDefault(f => f.MailboxId == mailboxId);

    /// <summary>The tenant's public-folders store principal, or null before it exists.</summary>
    public Guid? StoreIdOf(Guid tenantId)
        => _state.Current.Stores.FirstOrDefault(s => s.TenantId == tenantId)?.PrincipalId;

    /// <summary>True when <paramref name="principalId"/> is some tenant's public-folders principal.</summary>
    public bool Manages(Guid principalId)
        => principalId != Guid.Empty
           && _state.Current.Stores.Any(s => s.PrincipalId == principalId);

    /// <summary>ROOT → child display path, "/"-joined — also the IMAP wire path under the prefix.</summary>
    public string PathOf(PublicFolderRecord f)
    {
        List<string> parts = [];
        List<PublicFolderRecord> all = _state.Current.Folders;
        PublicFolderRecord? cur = f;
        // The walk stops after 64 segments, so parent links that loop back can never spin forever.
        // Ancestors beyond that depth are left out of the path.
        while (cur is not null && parts.Count < 64)
        {
            parts.Insert(0, cur.Name);
            Guid? parent = cur.ParentId;
            cur = parent is null ? null : all.FirstOrDefault(x => x.Id == parent.Value);
        }
        return string.Join('/', parts);
    }

    /// <summary>Path against a caller-supplied folder snapshot.</summary>
    private static string PathIn(List<PublicFolderRecord> all, PublicFolderRecord f)
    {
        List<string> parts = [];
        PublicFolderRecord? cur = f;
        while (cur is not null && parts.Count < 64)
        {
            parts.Insert(0, cur.Name);
            Guid? parent = cur.ParentId;
            cur = parent is null ? null : all.FirstOrDefault(x => x.Id == parent.Value);
        }
        return string.Join('/', parts);
    }

    // ---------- store principal lifecycle ----------

    /// <summary>
    /// Returns the tenant's public-folders store principal, lazily
    /// creating the hidden account the first time anything is needed.
    /// </summary>
    public async Task<Principal> EnsureStoreAsync(Guid tenantId, CancellationToken ct = default)
    {
        Guid? existing = StoreIdOf(tenantId);
        if (existing is { } sid)
        {
            Principal? p = await _store.GetPrincipalByIdAsync(sid, ct).ConfigureAwait(false);
            // A store record whose principal is gone or soft-deleted counts as absent, so a new
            // principal is created further down.
            if (p is { DeletedAtUtc: null })
                return p;
        }

        // Double-checked creation: the check above skips the gate when the store already exists.
        // The check below catches a store created by another caller while this one waited.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check under the gate.
            existing = StoreIdOf(tenantId);
            if (existing is { } sid2)
            {
                Principal? p = await _store.GetPrincipalByIdAsync(sid2, ct).ConfigureAwait(false);
                if (p is { DeletedAtUtc: null })
                    return p;
            }

            Tenant? tenant = await _store.GetTenantByIdAsync(tenantId, ct).ConfigureAwait(false);
            Principal store = new()
            {
                TenantId = tenantId,
                Type = PrincipalType.PublicFolder,
                Role = AdminRole.None,
                Name = $"publicfolders-{tenantId:N}",
                DisplayName = ImapPrefix + (tenant is null ? string.Empty : " - " + tenant.Name),
                QuotaBytes = tenant?.QuotaBytes ?? 100L * 1024 * 1024 * 1024,
                IsActive = true,
            };
            await _store.UpsertPrincipalAsync(store, ct).ConfigureAwait(false);

            await _state.UpdateAsync(s =>
            {
                // Keeps exactly one store record per tenant, replacing one that pointed at a
                // deleted principal.
                s.Stores.RemoveAll(x => x.TenantId == tenantId);
                s.Stores.Add(new PublicFolderStoreRecord { TenantId = tenantId, PrincipalId = store.Id });
                return s;
            }, ct).ConfigureAwait(false);

            return store;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---------- authorisation ----------

    /// <summary>
    /// <paramref name="actor"/>'s role on <paramref name="folder"/> — the
    /// highest applying ACE (a principal's own entry, or any entry naming
    /// a group it belongs to), else the folder default.
    /// </summary>
    public async Task<PublicFolderRole> GetRoleAsync(Principal actor, PublicFolderRecord folder,
        CancellationToken ct = default)
    {
        // A principal of another tenant, or a deleted one, gets None even when an entry names it,
        // and the folder default is not applied to it either.
        if (actor.TenantId != folder.TenantId || actor.DeletedAtUtc is not null)
            return PublicFolderRole.None;

        PublicFolderRole? best = null;
        foreach (PublicFolderPermission ace in folder.Permissions)
        {
            bool applies = ace.PrincipalId == actor.Id;
            if (!applies)
            {
                // Every entry that is not the actor's own costs a principal lookup, plus a member
                // listing for groups. ListVisibleAsync repeats this for every folder of the
                // tenant.
                Principal? grp = await _store.GetPrincipalByIdAsync(ace.PrincipalId, ct).ConfigureAwait(false);
                if (grp is { Type: PrincipalType.DistributionList })
                {
                    IReadOnlyList<string> members = await _store.ListMembersAsync(grp.Id, ct).ConfigureAwait(false);
                    // Membership is matched by principal name, ignoring case, not by Id.
                    applies = members.Any(m => m.Equals(actor.Name, StringComparison.OrdinalIgnoreCase));
                }
            }
            // Roles compare by enum value, so a later-declared role counts as higher. An explicit
            // None entry still sets best, which makes the result None rather than the folder
            // default.
            if (applies && (best is null || ace.Role > best.Value))
                best = ace.Role;
        }
        return best ?? folder.DefaultRole;
    }

    /// <summary>Role → the share rights mask.</summary>
    public static SharePermissions RightsOf(PublicFolderRole role) => role switch
    {
        PublicFolderRole.Owner => SharePermissions.Read | SharePermissions.Write | SharePermissions.InsertMessages
                                  | SharePermissions.ChangeAcl,
        PublicFolderRole.Editor or PublicFolderRole.PublishingEditor
            => SharePermissions.Read | SharePermissions.Write | SharePermissions.InsertMessages,
        PublicFolderRole.PublishingAuthor or PublicFolderRole.Author or PublicFolderRole.NonEditingAuthor
            => SharePermissions.Read | SharePermissions.InsertMessages,
        PublicFolderRole.Reviewer => SharePermissions.Read,
        PublicFolderRole.Contributor => SharePermissions.InsertMessages,
        _ => SharePermissions.None,
    };

    /// <summary>True for the roles MS-OXOPFFB permits creating subfolders with.</summary>
    public static bool CanCreateSubfolders(PublicFolderRole role)
        => role is PublicFolderRole.Owner or PublicFolderRole.PublishingAuthor or PublicFolderRole.PublishingEditor;

    /// <summary>
    /// Translates a <c>(kind, resource_id)</c> share target into
    /// <paramref name="actor"/>'s rights on that public folder's resource.
    /// Returns <see cref="SharePermissions.None"/> for unknown folders,
    /// unknown stores, or principals with no applying role.
    /// </summary>
    public async Task<SharePermissions> GetPermissionsAsync(Principal actor, Guid storePrincipalId,
        ShareResourceKind kind, string resourceId, CancellationToken ct = default)
    {
        PublicFolderStoreRecord? storeRec = _state.Current.Stores.FirstOrDefault(s => s.PrincipalId == storePrincipalId);
        // The store principal must belong to the actor's tenant, so another tenant's store yields
        // no rights.
        if (storeRec is null || storeRec.TenantId != actor.TenantId)
            return SharePermissions.None;

        PublicFolderRecord? folder = kind switch
        {
            ShareResourceKind.Mailbox when Guid.TryParse(resourceId, out Guid mid) => FolderOfMailbox(mid),
            ShareResourceKind.Calendar or ShareResourceKind.AddressBook
                => _state.Current.Folders.FirstOrDefault(f => f.TenantId == storeRec.TenantId && f.DavSlug == resourceId),
            _ => null,
        };
        if (folder is null)
            return SharePermissions.None;

        PublicFolderRole role = await GetRoleAsync(actor, folder, ct).ConfigureAwait(false);
        SharePermissions rights = RightsOf(role);

        // Over-quota public folders accept no new items.
        if (folder.QuotaBytes is { } quota && quota > 0 && folder.MailboxId is { } mbid)
        {
            Mailbox? mbox = await _store.GetMailboxByIdAsync(mbid, ct).ConfigureAwait(false);
            if (mbox is not null && mbox.TotalBytes >= quota)
                rights &= ~SharePermissions.InsertMessages;
        }

        // Mail folders that can be read also get Lookup.
        return kind == ShareResourceKind.Mailbox && (rights & SharePermissions.Read) != 0
            ? rights | SharePermissions.Lookup
            : rights;
    }

    // ---------- auxiliary-store access ----------

    public async Task<IReadOnlyList<AuxiliaryStore>> ListForAsync(Principal actor, CancellationToken ct = default)
    {
        // Only users see the public-folders store, and only once the tenant has a store and at
        // least one folder.
        if (actor.Type != PrincipalType.User || StoreIdOf(actor.TenantId) is not { } sid
            || !_state.Current.Folders.Any(f => f.TenantId == actor.TenantId))
        {
            return [];
        }
        Principal? store = await _store.GetPrincipalByIdAsync(sid, ct).ConfigureAwait(false);
        return store is null
            ? []
            : [new AuxiliaryStore(AuxiliaryStoreKind.PublicFolders, store, ImapPrefix, store.DisplayName)];
    }

    /// <summary>
    /// Every public folder the actor can see, with their role on each.
    /// </summary>
    public async Task<IReadOnlyList<(PublicFolderRecord Folder, PublicFolderRole Role)>> ListVisibleAsync(
        Principal actor, CancellationToken ct = default)
    {
        List<(PublicFolderRecord, PublicFolderRole)> result = [];
        foreach (PublicFolderRecord f in ListFolders(actor.TenantId))
        {
            PublicFolderRole role = await GetRoleAsync(actor, f, ct).ConfigureAwait(false);
            if (role != PublicFolderRole.None)
                result.Add((f, role));
        }
        return result;
    }

    // ---------- folder CRUD ----------

    /// <summary>Creates a public folder (and its backing mailbox / collection) under an optional parent.</summary>
    public async Task<PublicFolderResult> CreateAsync(Guid tenantId, Guid? parentId, string name, string type,
        PublicFolderRole defaultRole = PublicFolderRole.Reviewer, CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();
        // A null type defaults to mail; the type is matched case-insensitively.
        type = (type ?? "mail").Trim().ToLowerInvariant();
        // After trimming, a name must be 1 to 200 characters with no slash or backslash, because
        // '/' separates segments of the wire path.
        if (name.Length is 0 or > 200 || name.Contains('/') || name.Contains('\\'))
            return PublicFolderResult.Fail("INVALID_NAME", "Ungültiger Ordnername (kein / erlaubt).");
        if (Array.IndexOf(Types, type) < 0)
            return PublicFolderResult.Fail("INVALID_TYPE", "Typ muss mail, calendar, contacts, tasks oder notes sein.");

        IReadOnlyList<PublicFolderRecord> all = ListFolders(tenantId);
        if (all.Count >= MaxFoldersPerTenant)
            return PublicFolderResult.Fail("TOO_MANY", "Zu viele öffentliche Ordner.");
        if (parentId is { } pid && all.All(f => f.Id != pid))
            return PublicFolderResult.Fail("INVALID_PARENT", "Übergeordneter Ordner nicht gefunden.");
        // Sibling names are unique ignoring case; a null parentId compares against the other
        // top-level folders.
        if (all.Any(f => f.ParentId == parentId
                         && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            return PublicFolderResult.Fail("EXISTS", "Ein Ordner mit diesem Namen existiert bereits.");
        }

        // The store principal is created only after every check has passed, so a rejected request
        // never creates it.
        Principal store = await EnsureStoreAsync(tenantId, ct).ConfigureAwait(false);
        PublicFolderRecord rec = new()
        {
            TenantId = tenantId, ParentId = parentId, Name = name, Type = type, DefaultRole = defaultRole,
        };

        // The wire path under the public-folders root, / separated.
        string wirePath = parentId is null
            ? name
            : PathOf(all.First(f => f.Id == parentId)) + "/" + name;

        if (type == "mail")
        {
            Mailbox mb = new() { PrincipalId = store.Id, Name = wirePath, SpecialUse = SpecialUseFolder.None };
            await _store.UpsertMailboxAsync(mb, ct).ConfigureAwait(false);
            rec.MailboxId = mb.Id;
        }
        else
        {
            DavCollectionKind kind = type switch
            {
                "calendar" => DavCollectionKind.Calendar,
                "contacts" => DavCollectionKind.AddressBook,
                "tasks" => DavCollectionKind.Tasks,
                _ => DavCollectionKind.Notes,
            };
            // The slug is the folder Id as 32 hex digits without hyphens, so it is unique and does
            // not change on rename.
            rec.DavSlug = rec.Id.ToString("N");
            await _store.UpsertDavCollectionAsync(new DavCollection
            {
                PrincipalId = store.Id, Kind = kind, Slug = rec.DavSlug, DisplayName = name,
            }, ct).ConfigureAwait(false);
        }

        // The record is saved only after its mailbox or collection exists.
        await _state.UpdateAsync(s => { s.Folders.Add(rec); return s; }, ct).ConfigureAwait(false);
        return new PublicFolderResult(true, rec);
    }

    /// <summary>
    /// Renames / re-parents a public folder and applies the optional
    /// settings deltas. Mailbox names of the whole tree are re-synced
    /// afterwards, since the wire path is the display path.
    /// </summary>
    public async Task<PublicFolderResult> UpdateAsync(Guid folderId, string? name, Guid? parentId,
        bool moveToTop, PublicFolderRole? defaultRole, IReadOnlyList<PublicFolderPermission>? permissions,
        long? quotaBytes, bool setQuota, string? mailAddress, CancellationToken ct = default)
    {
        PublicFolderRecord? folder = GetFolder(folderId);
        if (folder is null)
            return PublicFolderResult.Fail("NOT_FOUND", "Ordner nicht gefunden.");

        // One snapshot for all the reads below.
        List<PublicFolderRecord> all = ListFolders(folder.TenantId).ToList();

        // A null or blank name keeps the current name rather than being rejected.
        string newName = string.IsNullOrWhiteSpace(name) ? folder.Name : name.Trim();
        if (newName.Length > 200 || newName.Contains('/') || newName.Contains('\\'))
            return PublicFolderResult.Fail("INVALID_NAME", "Ungültiger Ordnername (kein / erlaubt).");

        // moveToTop takes precedence. A null parentId keeps the current parent, so only moveToTop
        // can make a folder top-level.
        Guid? newParent = moveToTop ? null : (parentId ?? folder.ParentId);
        if (newParent is { } np)
        {
            if (all.All(f => f.Id != np))
                return PublicFolderResult.Fail("INVALID_PARENT", "Übergeordneter Ordner nicht gefunden.");
            // Cycle check: the target must not be folder itself or a descendant.
            Guid? walk = np;
            // Walks up from the target; the loop ends at a top-level folder or at an Id missing
            // from the snapshot.
            while (walk is not null)
            {
                if (walk.Value == folder.Id)
                    return PublicFolderResult.Fail("FOLDER_CYCLE", "Ein Ordner kann nicht in einen eigenen Unterordner verschoben werden.");
                walk = all.FirstOrDefault(f => f.Id == walk.Value)?.ParentId;
            }
        }
        if (all.Any(f => f.Id != folder.Id && f.ParentId == newParent
                         && f.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
        {
            return PublicFolderResult.Fail("EXISTS", "Ein Ordner mit diesem Namen existiert bereits.");
        }

        // E-mail address: only a mail folder is addressable, and the
        // address must belong to one of the tenant's domains.
        string? address = folder.MailAddress;
        // A null mailAddress leaves the address unchanged, while an empty or blank one clears it.
        if (mailAddress is not null)
        {
            string wanted = mailAddress.Trim().ToLowerInvariant();
            // Clearing is allowed on any folder type; only setting needs a mail folder.
            if (folder.Type != "mail" && wanted.Length > 0)
                return PublicFolderResult.Fail("NOT_MAIL", "Nur E-Mail-Ordner können E-Mail-aktiviert werden.");
            // An unchanged address skips the ownership check, which would otherwise find the
            // folder's own registration.
            if (wanted.Length > 0 && wanted != folder.MailAddress)
            {
                int at = wanted.IndexOf('@');
                // at > 0 requires a non-empty local part; the domain is the text after the first
                // '@'.
                MailDomain? dom = at > 0 ? await _store.GetDomainByNameAsync(wanted[(at + 1)..], ct).ConfigureAwait(false) : null;
                // An unknown domain gives a null TenantId, which never matches, so it is rejected.
                if (dom?.TenantId != folder.TenantId)
                    return PublicFolderResult.Fail("INVALID_ADDRESS", "Die Adresse muss zu einer Domain dieses Mandanten gehören.");
                if (await _store.GetAddressOwnerAsync(wanted, ct).ConfigureAwait(false) is not null)
                    return PublicFolderResult.Fail("ADDRESS_IN_USE", "Diese Adresse ist bereits vergeben.");
            }
            address = wanted.Length > 0 ? wanted : null;
        }

        // EnsureStoreAsync is the race-safe find-or-create — a prior
        // existence check here would be a TOCTOU window on the first
        // public-folder write for a tenant.
        Principal store = await EnsureStoreAsync(folder.TenantId, ct).ConfigureAwait(false);
        // The old alias is released before the new one is registered, so both are never held at
        // once.
        if (address != folder.MailAddress)
        {
            if (folder.MailAddress is { } oldAddr)
                await _store.DeleteAddressAsync(oldAddr, ct).ConfigureAwait(false);
            if (address is not null)
            {
                await _store.UpsertAddressAsync(new PrincipalAddress
                {
                    Address = address, PrincipalId = store.Id, TenantId = folder.TenantId,
                    Description = "Public folder",
                }, ct).ConfigureAwait(false);
            }
        }

        PublicFolderRecord? saved = null;
        await _state.UpdateAsync(s =>
        {
            PublicFolderRecord f = s.Folders.First(x => x.Id == folderId);
            // f is the record inside the state being updated, not the earlier folder snapshot.
            f.Name = newName;
            f.ParentId = newParent;
            if (defaultRole is { } dr) f.DefaultRole = dr;
            if (permissions is not null)
            {
                // Last ACE per principal wins.
                f.Permissions = [.. permissions
                    .GroupBy(p => p.PrincipalId)
                    .Select(g => new PublicFolderPermission { PrincipalId = g.Key, Role = g.Last().Role })];
            }
            // setQuota separates "leave as is" from "change". A quota of zero, a negative quota or
            // null clears it.
            if (setQuota) f.QuotaBytes = quotaBytes is > 0 ? quotaBytes : null;
            f.MailAddress = address;
            saved = f;
            return s;
        }, ct).ConfigureAwait(false);

        // Runs after the state update because wire paths come from the saved tree. Renaming or
        // moving a folder changes the mailbox names of all its descendants.
        await SyncMailboxNamesAsync(folder.TenantId, ct).ConfigureAwait(false);
        // saved is assigned inside the update delegate above.
        if (saved!.DavSlug is { } slug)
        {
            DavCollectionKind dk = saved.Type switch
            {
                "calendar" => DavCollectionKind.Calendar,
                "contacts" => DavCollectionKind.AddressBook,
                "tasks" => DavCollectionKind.Tasks,
                _ => DavCollectionKind.Notes,
            };
            DavCollection? dcol = await _store.GetDavCollectionBySlugAsync(store.Id, dk, slug, ct).ConfigureAwait(false);
            if (dcol is not null && dcol.DisplayName != saved.Name)
                await _store.UpsertDavCollectionAsync(dcol with { DisplayName = saved.Name }, ct).ConfigureAwait(false);
        }
        return new PublicFolderResult(true, saved);
    }

    /// <summary>Pushes each mail public folder's derived base-mailbox name (the IMAP wire path) to the store.</summary>
    private async Task SyncMailboxNamesAsync(Guid tenantId, CancellationToken ct)
    {
        List<PublicFolderRecord> all = ListFolders(tenantId).ToList();
        // Write only the folders whose derived path actually changed.
        foreach (PublicFolderRecord f in all.Where(d => d.MailboxId is not null))
        {
            Mailbox? mb = await _store.GetMailboxByIdAsync(f.MailboxId!.Value, ct).ConfigureAwait(false);
            // Paths come from one snapshot, so every folder in the loop sees the same parent
            // links.
            string want = PathIn(all, f);
            if (mb is not null && mb.Name != want)
                await _store.UpsertMailboxAsync(mb with { Name = want }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Deletes a public folder, its descendants, and their mailboxes and collections (messages are soft-deleted).</summary>
    public async Task<PublicFolderResult> DeleteAsync(Guid folderId, CancellationToken ct = default)
    {
        PublicFolderRecord? root = GetFolder(folderId);
        if (root is null)
            return PublicFolderResult.Fail("NOT_FOUND", "Ordner nicht gefunden.");

        List<PublicFolderRecord> all = ListFolders(root.TenantId).ToList();
        List<PublicFolderRecord> doomed = [root];
        // The list grows while it is read, so an index loop is used; a foreach would throw once
        // items were added. Parents always come before their children.
        for (int i = 0; i < doomed.Count; i++)
            doomed.AddRange(all.Where(f => f.ParentId == doomed[i].Id));

        Principal store = await EnsureStoreAsync(root.TenantId, ct).ConfigureAwait(false);

        foreach (PublicFolderRecord f in doomed)
        {
            if (f.MailAddress is { } ma)
                await _store.DeleteAddressAsync(ma, ct).ConfigureAwait(false);  // frees the alias
            if (f.MailboxId is { } mbid
                && await _store.GetMailboxByIdAsync(mbid, ct).ConfigureAwait(false) is { } mb)
            {
                // Soft-delete the messages, then park the mailbox under a
                // unique hidden name outside the tree so its path is free
                // for reuse.
                IReadOnlyList<MailMessageMeta> msgs =
                    await _store.ListMessagesInMailboxAsync(mb.Id, includeSoftDeleted: false, ct).ConfigureAwait(false);
                foreach (MailMessageMeta m in msgs)
                    await _store.SoftDeleteOrExpungeAsync(m.Id, hardDelete: false, ct).ConfigureAwait(false);
                // The mailbox keeps its Id but leaves the tree under a name built from that Id.
                // This frees its old path for a new folder of the same name.
                await _store.UpsertMailboxAsync(mb with
                {
                    IsSubscribed = false,
                    ParentId = null,
                    Name = $"__deleted_{mb.Id:N}",
                }, ct).ConfigureAwait(false);
            }
            if (f.DavSlug is { } slug)
            {
                // Slug lookup is per collection kind, so every kind is tried.
                foreach (DavCollectionKind kind in new[] { DavCollectionKind.Calendar, DavCollectionKind.AddressBook, DavCollectionKind.Tasks, DavCollectionKind.Notes })
                {
                    DavCollection? c = await _store.GetDavCollectionBySlugAsync(
                        store.Id, kind, slug, ct).ConfigureAwait(false);
                    if (c is not null)
                        await _store.DeleteDavCollectionAsync(c.Id, ct).ConfigureAwait(false);
                }
            }
        }

        HashSet<Guid> ids = doomed.Select(d => d.Id).ToHashSet();
        // Folder records are removed only after their addresses, mailboxes and collections have
        // been handled.
        await _state.UpdateAsync(s => { s.Folders.RemoveAll(f => ids.Contains(f.Id)); return s; }, ct).ConfigureAwait(false);
        return new PublicFolderResult(true, root);
    }

    // ---------- delivery routing ----------

    public async Task<Mailbox?> ResolveDeliveryFolderAsync(Principal store, string envelopeTo,
        CancellationToken ct = default)
    {
        // Strip RFC 2821 path brackets: live SMTP gives " <alias@domain.tld>",
        // which never equals the stored lower-case "mail_address".
        string to = (envelopeTo ?? string.Empty).Trim().Trim('<', '>').ToLowerInvariant();
        PublicFolderRecord? folder = _state.Current.Folders.FirstOrDefault(f =>
            f.MailAddress == to && f.MailboxId is not null
            && StoreIdOf(f.TenantId) == store.Id);
        return folder is null ? null
            : await _store.GetMailboxByIdAsync(folder.MailboxId!.Value, ct).ConfigureAwait(false);
    }
}
