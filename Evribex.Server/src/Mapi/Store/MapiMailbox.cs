/*
 * Presents one principal's mail as a MAPI/HTTP message store. The principal can be a user, an
 * archive or a public-folder principal. GetFoldersAsync builds and caches one merged folder list
 * from fixed special folders, IMAP mailboxes, DAV collections and native MAPI folders, each with a
 * string key and a global counter from the MAPI store. Folder lookups, the property bag builders
 * and retention resolution all read that cache, and it is rebuilt after Invalidate or after a
 * throttled lookup miss. Each bag builder sets server-computed values first and then overlays
 * stored client properties, with a protected id set keeping the computed ones. Folder property
 * writes drop the cache and assign the folder a new change number.
 */
using System.Buffers.Binary;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Protocols.Notes;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// One mailbox as seen through MAPI/HTTP: special folders plus IMAP mailboxes, DAV collections
/// and everything in the native property store, merged. Change numbers ride on top.
/// </summary>
public sealed partial class MapiMailbox
{
    /// <summary>
    /// Access mask reported for the owner on folders and messages. MessageAccessOf and the owner
    /// branch of GetFolderPropertiesAsync both return it.
    /// </summary>
    public const uint FullFolderAccess = 0x3F;
    /// <summary>
    /// Member-rights value for an owner. MapiRightsOf returns it for the public Owner role, and
    /// GetFolderPropertiesAsync writes it for owners of private stores.
    /// </summary>
    public const uint OwnerRights = 0x7FB;
    /// <summary>
    /// Stored string property on a DAV collection's key that holds its parent folder key.
    /// BuildFoldersAsync reads it to place the collection. Its id 0x7DF5 lies in the 0x7DF0–0x7DFF
    /// range that IsInternalFolderId keeps away from client writes and deletes.
    /// </summary>
    public const uint DavParentKeyTag = 0x7DF5001F;
    /// <summary>
    /// Written as the 0x340D0003 value of private stores only. Public stores write a different
    /// fixed number under the same tag.
    /// </summary>
    public const int StoreSupportMask = 0x000737FD;

    /// <summary>
    /// MailboxGuid is the owner's id itself and ReplGuid is derived from it, so both stay the same
    /// across instances for the same principal. Every entry id, source key and replica value built
    /// below embeds them.
    /// </summary>
    public MapiMailbox(Principal owner, MailDomain? domain,
        IMailStore mail, IMapiStore mapi, bool german)
    {
        Owner = owner;
        Domain = domain;
        _mail = mail;
        _mapi = mapi;
        German = german;
        MailboxGuid = owner.Id;
        ReplGuid = MapiIds.ReplicaGuid(owner.Id);
    }

    /// <summary>
    /// A tag keeps the property id in its upper 16 bits, so 0x3001001F gives 0x3001.
    /// ProtectedFolderIds and the overlay sets compare on this id alone, so a stored value is
    /// matched whatever its type half.
    /// </summary>
    private static ushort Id(uint tag) => (ushort)(tag >> 16);

    public Principal Owner { get; }

    /// <summary>
    /// Owners get FullFolderAccess on every message. Everyone else gets the folder's rights from
    /// Access, mapped by MapiRights.MessageAccess. GetMessageSummary and DavItemContent call this
    /// twice per item.
    /// </summary>
    public int MessageAccessOf(MapiFolder folder) =>
        Access.IsOwner ? (int)FullFolderAccess
                       : MapiRights.MessageAccess(Access.RightsOf(folder));
    public MailDomain? Domain { get; }
    public IMailStore Mail => _mail;
    public IMapiStore Mapi => _mapi;
    public bool German { get; }
    public Guid MailboxGuid { get; }
    public Guid ReplGuid { get; }

    /// <summary>The user shown as owner of the opened store. Null means the mailbox owner.</summary>
    public Principal? StoreOwnerUser { get; init; }

    /// <summary>
    /// Defaults to full access unless the creator sets a narrower MapiAccess at init.
    /// </summary>
    public MapiAccess Access { get; init; } = MapiAccess.Full;

    public bool IsArchive => Owner.Type == PrincipalType.Archive;

    /// <summary>
    /// Maps a public-folder role to a member-rights value. Any role not listed gets 0x400. Every
    /// listed value also has bit 0x400 set, so that bit is present for every role.
    /// </summary>
    public static uint MapiRightsOf(PublicFolderRole role) => role switch
    {
        PublicFolderRole.Owner => OwnerRights,
        PublicFolderRole.PublishingEditor => 0x4FB,
        PublicFolderRole.Editor => 0x47B,
        PublicFolderRole.PublishingAuthor => 0x49B,
        PublicFolderRole.Author => 0x41B,
        PublicFolderRole.NonEditingAuthor => 0x413,
        PublicFolderRole.Reviewer => 0x401,
        PublicFolderRole.Contributor => 0x402,
        _ => 0x400,
    };

    /// <summary>
    /// Builds an access mask bit by bit: rights bit 0x20 gives 1, 0x1 gives 2, 0x100 gives both 4
    /// and 32, 0x80 gives 8, and 0x2 gives 16. For OwnerRights 0x7FB all five tested bits are set,
    /// giving 63 (0x3F). For Reviewer 0x401 only 0x1 is set, giving 2.
    /// </summary>
    public static uint MapiAccessOf(uint rights) =>
        (uint)(((rights & 0x20u) != 0 ? 1 : 0) | ((rights & 0x1u) != 0 ? 2 : 0) |
               ((rights & 0x100u) != 0 ? 4 : 0) | ((rights & 0x80u) != 0 ? 8 : 0) |
               ((rights & 0x2u) != 0 ? 16 : 0) | ((rights & 0x100u) != 0 ? 32 : 0));

    public string DomainName => Domain?.Name
        ?? (Owner.Name.Contains('@') ? Owner.Name[(Owner.Name.IndexOf('@') + 1)..] : "localhost");

    public string UserDn => MapiIds.UserDn(Owner.Id);
    public string MailboxDn => MapiIds.MailboxDn(Owner.Id, DomainName);

    /// <summary>
    /// Falls back to the login name when the display name is empty or whitespace.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Owner.DisplayName) ? Owner.DisplayName : Owner.Name;

    /// <summary>
    /// Drops only the folder list. _byGlob, _byKey and _specialFids keep their old contents until
    /// the next GetFoldersAsync rebuild replaces them, so code that reads them must first call
    /// GetFoldersAsync.
    /// </summary>
    public void Invalidate() => _folders = null;

    /// <summary>
    /// Does nothing when no list is cached. Otherwise it drops the list when the caller reports a
    /// change made elsewhere or when the list is older than maxAge.
    /// </summary>
    public void RefreshIfStale(bool changedElsewhere, TimeSpan maxAge)
    {
        if (_folders is null) return;
        if (changedElsewhere || DateTimeOffset.UtcNow - _foldersBuiltUtc > maxAge) Invalidate();
    }

    /// <summary>
    /// Building the list fills _specialFids, which is then read directly. A role with no folder
    /// yields 0. BuildPublicFoldersAsync never fills _specialFids, so a public store yields 0 for
    /// every role.
    /// </summary>
    public async Task<ulong> SpecialFidAsync(MapiSpecialFolder special, CancellationToken ct)
    {
        await GetFoldersAsync(ct);
        return _specialFids.GetValueOrDefault(special);
    }

    /// <summary>
    /// Loads the resolver on first use and keeps it for the instance's life. ApplyMailLabels reads
    /// _named directly and does nothing until this has run once.
    /// </summary>
    public async Task<MapiNamedResolver> NamedAsync(CancellationToken ct) =>
        _named ??= await MapiNamedResolver.LoadAsync(_mapi, Owner.Id, ct);

    /// <summary>
    /// Folders without a DAV collection give an empty list. Each item's MapiDavBridge key is used
    /// twice: once to get or assign its global counter, and once, paired with the item's version,
    /// to get its change number.
    /// </summary>
    public async Task<IReadOnlyList<(DavResourceItem Item, long GlobCnt, long Cn)>> ListDavItemsAsync(
        MapiFolder f, CancellationToken ct)
    {
        if (f.Dav is null) return [];
        var items = await _mail.ListDavItemsAsync(f.Dav.Id, false, ct);
        var ids = await _mapi.GetOrAssignGlobCntsAsync(Owner.Id, items.Select(MapiDavBridge.Key).ToList(), ct);
        var cns = await MapiChangeTracker.ChangeNumbersAsync(_mapi, Owner.Id,
            items.Select(i => (MapiDavBridge.Key(i), MapiDavBridge.Version(i))).ToList(), ct);
        // Both dictionaries are indexed by item key. This relies on each store call returning an
        // entry for every key passed in.
        return items.Select(i => (i, ids[MapiDavBridge.Key(i)], cns[MapiDavBridge.Key(i)])).ToList();
    }

    /// <summary>
    /// Folder ids join the global counter with replica id 1. GetFolderAsync rejects any id whose
    /// replica part is not 1.
    /// </summary>
    public ulong Fid(MapiFolder f) => MapiIds.MakeId(f.GlobCnt, 1);

    /// <summary>
    /// Entry ids embed the mailbox Guid, the replica Guid and the folder's global counter, plus a
    /// flag for public stores.
    /// </summary>
    public byte[] EntryIdOf(MapiFolder f) =>
        MapiIds.FolderEntryId(MailboxGuid, ReplGuid, f.GlobCnt, IsPublic);

    public byte[] MessageEntryIdOf(MapiFolder folder, long messageGlobCnt) =>
        MapiIds.MessageEntryId(MailboxGuid, ReplGuid, folder.GlobCnt, messageGlobCnt, IsPublic);

    /// <summary>
    /// Source keys pair the replica Guid with a global counter. Folders and messages share this one
    /// counter space.
    /// </summary>
    public byte[] SourceKeyOf(long globCnt) => MapiIds.Xid(ReplGuid, globCnt);

    /// <summary>
    /// Returns the cached list when present. Otherwise it builds the list, stores it with its build
    /// time and rebuilds both lookup dictionaries. ToDictionary throws if two folders share a
    /// global counter or a key.
    /// </summary>
    public async Task<IReadOnlyList<MapiFolder>> GetFoldersAsync(CancellationToken ct)
    {
        if (_folders is not null) return _folders;
        var list = await BuildFoldersAsync(ct);
        _folders = list;
        _foldersBuiltUtc = DateTimeOffset.UtcNow;
        _byGlob = list.ToDictionary(f => f.GlobCnt);
        _byKey = list.ToDictionary(f => f.Key, StringComparer.Ordinal);
        return list;
    }

    public async Task<MapiFolder?> GetFolderAsync(ulong fid, CancellationToken ct)
    {
        // Ids from another replica can never name a folder here, so they are rejected before any
        // build.
        if (MapiIds.ReplIdOf(fid) != 1) return null;
        await GetFoldersAsync(ct);
        // A miss may mean a folder was created elsewhere. One rebuild is tried, unless another
        // miss rebuilt within the last second, and then the lookup is repeated.
        if (_byGlob.TryGetValue(MapiIds.GlobCntOf(fid), out var folder)) return folder;
        if (!await RefreshAfterMissAsync(ct)) return null;
        return _byGlob.GetValueOrDefault(MapiIds.GlobCntOf(fid));
    }

    /// <summary>Rebuilds the folder list after a lookup miss, at most once a second.</summary>
    private async Task<bool> RefreshAfterMissAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Within a second of the last miss refresh it returns false without rebuilding. A burst of
        // lookups for an unknown id therefore rebuilds at most once per second.
        if (now - _lastMissRefreshUtc < TimeSpan.FromSeconds(1)) return false;
        // The time is stamped before the rebuild, so concurrent misses during a slow build also
        // see the throttle.
        _lastMissRefreshUtc = now;
        Invalidate();
        await GetFoldersAsync(ct);
        return true;
    }

    /// <summary>
    /// Same miss handling as GetFolderAsync, keyed by the string folder key instead of the id.
    /// </summary>
    public async Task<MapiFolder?> GetFolderByKeyAsync(string key, CancellationToken ct)
    {
        await GetFoldersAsync(ct);
        if (_byKey.TryGetValue(key, out var folder)) return folder;
        if (!await RefreshAfterMissAsync(ct)) return null;
        return _byKey.GetValueOrDefault(key);
    }

    /// <summary>
    /// Falls back to the root folder when no folder has the role. First throws if the list has no
    /// root at all.
    /// </summary>
    public async Task<MapiFolder> GetSpecialAsync(MapiSpecialFolder special, CancellationToken ct)
    {
        var folders = await GetFoldersAsync(ct);
        return folders.FirstOrDefault(f => f.Special == special)
            ?? folders.First(f => f.Special == MapiSpecialFolder.Root);
    }

    /// <summary>
    /// Scans the whole cached list for folders whose parent key equals the parent's key.
    /// </summary>
    public async Task<IReadOnlyList<MapiFolder>> GetChildrenAsync(MapiFolder parent, CancellationToken ct)
    {
        var folders = await GetFoldersAsync(ct);
        return folders.Where(f => f.ParentKey == parent.Key).ToList();
    }

    /// <summary>
    /// Public-folder principals take a separate path. For others, the default IMAP mailboxes, and
    /// for non-archives the default DAV collections, are created before listing, so a new user's
    /// store already shows them.
    /// </summary>
    private async Task<List<MapiFolder>> BuildFoldersAsync(CancellationToken ct)
    {
        if (IsPublic) return await BuildPublicFoldersAsync(ct);

        await HttpAuthHelper.EnsureDefaultMailboxesOnceAsync(_mail, Owner.Id, ct);
        if (!IsArchive) await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(_mail, Owner.Id, ct);

        // Leaves out the internal notes mirror mailbox and any mailbox whose name starts with
        // "__deleted_", in any case.
        var mailboxes = (await _mail.ListMailboxesAsync(Owner.Id, ct))
            .Where(m => !AppleImapNotesBridge.IsInternalNotesMirrorMailbox(m) &&
                        !m.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Archives show no DAV collections.
        IReadOnlyList<DavCollection> collections = IsArchive
            ? []
            : await _mail.ListDavCollectionsAsync(Owner.Id, null, ct);
        var natives = await _mapi.ListObjectsByKindAsync(Owner.Id, MapiObjectKind.Folder, false, ct);

        // Every folder key is gathered first so that one GetOrAssignGlobCntsAsync call returns all
        // global counters. The order is root, the root's fixed children, the outbox, then
        // mailboxes, collections and native folders.
        var root = MapiFolderNames.SpecialKey(MapiSpecialFolder.Root);
        var ipm = MapiFolderNames.SpecialKey(MapiSpecialFolder.IpmSubtree);
        var keys = new List<string> { root };
        keys.AddRange(RootChildren.Select(MapiFolderNames.SpecialKey));
        keys.Add(MapiFolderNames.SpecialKey(MapiSpecialFolder.Outbox));
        keys.AddRange(mailboxes.Select(m => MailboxKey(m.Id)));
        keys.AddRange(collections.Select(c => DavKey(c.Id)));
        keys.AddRange(natives.Select(n => n.ObjectKey));
        var globs = await _mapi.GetOrAssignGlobCntsAsync(Owner.Id, keys, ct);

        // The root has no parent and is non-IPM.
        var list = new List<MapiFolder>(keys.Count)
        {
            new() { Key = root, ParentKey = null, GlobCnt = globs[root], Source = MapiFolderSource.Special,
                    Special = MapiSpecialFolder.Root, DisplayName = MapiFolderNames.For(MapiSpecialFolder.Root, German),
                    IsNonIpm = true },
        };
        // Fixed children of the root, added in RootChildren order. All of them are non-IPM except
        // the IPM subtree itself.
        foreach (var child in RootChildren)
        {
            var key = MapiFolderNames.SpecialKey(child);
            list.Add(new MapiFolder { Key = key, ParentKey = root, GlobCnt = globs[key],
                Source = MapiFolderSource.Special, Special = child, DisplayName = MapiFolderNames.For(child, German),
                IsNonIpm = child != MapiSpecialFolder.IpmSubtree });
        }
        // The outbox is a fixed folder, but it sits under the IPM subtree instead of the root.
        var outbox = MapiFolderNames.SpecialKey(MapiSpecialFolder.Outbox);
        list.Add(new MapiFolder { Key = outbox, ParentKey = ipm, GlobCnt = globs[outbox],
            Source = MapiFolderSource.Special, Special = MapiSpecialFolder.Outbox,
            DisplayName = MapiFolderNames.For(MapiSpecialFolder.Outbox, German), ContainerClass = "IPF.Note" });

        // Set of listed mailbox ids. A parent id outside it makes the mailbox hang under the IPM
        // subtree.
        var mailboxIds = mailboxes.Select(m => m.Id).ToHashSet();
        foreach (var mb in mailboxes)
        {
            // IMAP special-use flags map to MAPI roles. Any other flag gives no role.
            var special = mb.SpecialUse switch
            {
                SpecialUseFolder.Inbox => MapiSpecialFolder.Inbox,
                SpecialUseFolder.Sent => MapiSpecialFolder.SentItems,
                SpecialUseFolder.Trash => MapiSpecialFolder.DeletedItems,
                SpecialUseFolder.Drafts => MapiSpecialFolder.Drafts,
                SpecialUseFolder.Junk => MapiSpecialFolder.Junk,
                SpecialUseFolder.Archive => MapiSpecialFolder.Archive,
                _ => MapiSpecialFolder.None,
            };
            // The first folder to claim a role keeps it. A later mailbox with the same special use
            // shows as a plain folder under its own name.
            if (special != MapiSpecialFolder.None && list.Any(f => f.Special == special))
                special = MapiSpecialFolder.None;
            // The leaf is the text after the last '/', so "Projects/Team/Notes" shows as "Notes".
            var leaf = mb.Name.Contains('/') ? mb.Name[(mb.Name.LastIndexOf('/') + 1)..] : mb.Name;
            var key = MailboxKey(mb.Id);
            // Folders with a role get the localized role name instead of the IMAP leaf. The
            // modified time starts as the creation time, and AssignFolderChangeNumbersAsync may
            // raise it later.
            list.Add(new MapiFolder
            {
                Key = key,
                ParentKey = mb.ParentId is { } pid && mailboxIds.Contains(pid) ? MailboxKey(pid) : ipm,
                GlobCnt = globs[key], Source = MapiFolderSource.ImapMailbox, Special = special,
                DisplayName = special != MapiSpecialFolder.None ? MapiFolderNames.For(special, German) : leaf,
                ContainerClass = "IPF.Note", Mailbox = mb,
                ContentCount = mb.MessageCount, UnreadCount = mb.UnseenCount,
                CreatedAtUtc = mb.CreatedAtUtc, ModifiedAtUtc = mb.CreatedAtUtc,
            });
        }

        // One batched read fetches the stored properties of all DAV collections. This is needed
        // for their stored parent keys.
        var davProps = await _mapi.GetPropertiesAsync(Owner.Id, collections.Select(c => DavKey(c.Id)).ToList(), ct);
        foreach (var c in collections)
        {
            // Only a collection whose slug is "default" (in any case) can take the Calendar,
            // Contacts, Tasks or Notes role. Kinds not listed get IPF.Note and never a role.
            var isDefault = c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase);
            var (container, special) = c.Kind switch
            {
                DavCollectionKind.Calendar => ("IPF.Appointment", isDefault ? MapiSpecialFolder.Calendar : MapiSpecialFolder.None),
                DavCollectionKind.Contacts => ("IPF.Contact", isDefault ? MapiSpecialFolder.Contacts : MapiSpecialFolder.None),
                DavCollectionKind.Tasks => ("IPF.Task", isDefault ? MapiSpecialFolder.Tasks : MapiSpecialFolder.None),
                DavCollectionKind.Notes => ("IPF.StickyNote", isDefault ? MapiSpecialFolder.Notes : MapiSpecialFolder.None),
                _ => ("IPF.Note", MapiSpecialFolder.None),
            };
            // Same first-wins rule as for mailboxes, so an IMAP folder that already took a role
            // keeps it.
            if (special != MapiSpecialFolder.None && list.Any(f => f.Special == special))
                special = MapiSpecialFolder.None;
            var key = DavKey(c.Id);
            var parentKey = ipm;
            // A stored parent key that decodes to a string replaces the IPM subtree as parent. Any
            // other stored value falls back to the IPM subtree.
            if (davProps.TryGetValue(key, out var stored) &&
                stored.FirstOrDefault(p => p.Tag == DavParentKeyTag) is { } parentProp)
                parentKey = PropertyBag.Decode(parentProp)?.Value as string ?? ipm;
            list.Add(new MapiFolder
            {
                Key = key, ParentKey = parentKey, GlobCnt = globs[key],
                Source = MapiFolderSource.DavCollection, Special = special,
                DisplayName = special != MapiSpecialFolder.None ? MapiFolderNames.For(special, German) : c.DisplayName,
                ContainerClass = container, Dav = c, ModifiedAtUtc = c.UpdatedAtUtc,
            });
        }

        // DAV collections whose stored parent is gone hang under the IPM subtree.
        var known = list.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // known holds keys of special folders, mailboxes and collections only, so a collection may
        // name another collection as parent. A stored parent that is absent here, including any
        // native folder, is replaced by the IPM subtree.
        foreach (var orphan in list.Where(f => f.Source == MapiFolderSource.DavCollection && !known.Contains(f.ParentKey)))
            orphan.ParentKey = ipm;

        // Native folders are added once their parent is known, until no more can be placed.
        var nativeProps = natives.Count > 0
            ? await _mapi.GetPropertiesAsync(Owner.Id, natives.Select(n => n.ObjectKey).ToList(), ct)
            : null;
        // Each pass places every pending folder whose parent key is already known, and adds its
        // key to known. Children listed before their parent are therefore placed in a later pass.
        // The loop stops once a pass places nothing, so folders whose parent never appears,
        // including folders in a parent cycle, are left out.
        var pending = natives.ToList();
        var progress = true;
        while (pending.Count > 0 && progress)
        {
            progress = false;
            foreach (var n in pending.ToList())
            {
                if (!known.Contains(n.ParentKey)) continue;
                // Stored properties are overlaid with no protected set only to read the name,
                // container class and hidden flag. The defaults are "Folder", an empty class and
                // not hidden.
                var props = new PropertyBag();
                if (nativeProps is not null && nativeProps.TryGetValue(n.ObjectKey, out var stored))
                    props.Overlay(stored, null);
                // A native folder inherits the non-IPM flag of its parent. The parent's key is in
                // known, so it is already in the list and First finds it.
                var nonIpm = list.First(f => f.Key == n.ParentKey).IsNonIpm;
                list.Add(new MapiFolder
                {
                    Key = n.ObjectKey, ParentKey = n.ParentKey, GlobCnt = globs[n.ObjectKey],
                    Source = MapiFolderSource.MapiNative,
                    DisplayName = props.GetValue<string>(0x3001001F) ?? "Folder",
                    ContainerClass = props.GetValue<string>(0x3613001F) ?? string.Empty,
                    Hidden = props.GetValue<bool>(0x10F4000B),
                    CreatedAtUtc = n.CreatedAtUtc, ModifiedAtUtc = n.UpdatedAtUtc,
                    ChangeNumber = n.ChangeNumber, IsNonIpm = nonIpm,
                });
                known.Add(n.ObjectKey);
                pending.Remove(n);
                progress = true;
            }
        }

        // Item counts for DAV folders are fetched one collection at a time, after all placement is
        // done.
        foreach (var folder in list.Where(x => x.Source == MapiFolderSource.DavCollection))
            folder.ContentCount = await _mail.CountDavItemsAsync(folder.Dav!.Id, ct);

        // Change numbers are assigned to the full list, before Access filtering.
        await AssignFolderChangeNumbersAsync(list, ct);
        // Takes the first folder for each role from the unfiltered list, so a role's id is known
        // even when Access.Visible hides that folder.
        _specialFids = list.Where(f => f.Special != MapiSpecialFolder.None)
            .GroupBy(f => f.Special)
            .ToDictionary(g => g.Key, g => Fid(g.First()));
        // The returned list, and so the cache and both lookup dictionaries, hold only folders that
        // Access lets the caller see.
        return Access.Visible(list);
    }

    /// <summary>
    /// Keys are a prefix plus the 32-hex-digit "N" form of the Guid. The prefixes keep mailboxes,
    /// collections, messages and DAV items apart in the one key space of the MAPI store.
    /// </summary>
    public static string MailboxKey(Guid id) => "mb:" + id.ToString("N");
    public static string DavKey(Guid id) => "dav:" + id.ToString("N");
    public static string MessageKey(Guid id) => "msg:" + id.ToString("N");
    public static string DavItemKey(Guid id) => "davi:" + id.ToString("N");
    /// <summary>
    /// Native objects get a fresh version-7 Guid, which is time-ordered, behind the caller's
    /// prefix.
    /// </summary>
    public static string NativeKey(string prefix) => prefix + Guid.CreateVersion7().ToString("N");

    /// <summary>
    /// Store-level properties for a public-folder principal. The name is localized, and the
    /// owner-user pair is set only when StoreOwnerUser is given.
    /// </summary>
    private async Task<PropertyBag> GetPublicStorePropertiesAsync(CancellationToken ct)
    {
        var folders = await GetFoldersAsync(ct);
        var mailboxGuid = MailboxGuid.ToByteArray();
        var bag = new PropertyBag();
        bag.Set(0x3001001F, German ? "Öffentliche Ordner" : "Public Folders");
        bag.Set(0x0FFE0003, 1);
        bag.Set(0x0FF90102, mailboxGuid);
        bag.Set(0x0FFA0102, mailboxGuid);
        bag.Set(0x0FF80102, mailboxGuid);
        bag.Set(0x0FFF0102, StoreEntryId());
        bag.Set(0x0FFB0102, StoreEntryId());
        bag.Set(0x34140102, PublicStoreProvider);
        bag.Set(0x340D0003, 473021);
        bag.Set(0x340E0003, 0);
        if (StoreOwnerUser is { } u)
        {
            bag.Set(0x66190102, MapiIds.AddressBookEntryId(MapiIds.UserDn(u.Id)));
            bag.Set(0x661A001F, string.IsNullOrWhiteSpace(u.DisplayName) ? u.Name : u.DisplayName);
        }
        // BuildPublicFoldersAsync always adds the IPM subtree and the public list is not filtered,
        // so First finds it.
        bag.Set(0x35E00102, EntryIdOf(folders.First(
            f => f.Special == MapiSpecialFolder.IpmSubtree)));
        // German switches this value and the next one between 0x407 and 0x409. The following value
        // is fixed at 1252.
        bag.Set(0x66A10003, German ? 0x407 : 0x409);
        bag.Set(0x67050003, German ? 0x407 : 0x409);
        bag.Set(0x66C30003, 1252);

        // An 18-byte value: a little-endian 16-bit 1, the same replica id used in every folder and
        // message id, followed by the 16 bytes of ReplGuid.
        var repl = new byte[18];
        BinaryPrimitives.WriteUInt16LittleEndian(repl, 1);
        ReplGuid.TryWriteBytes(repl.AsSpan(2));
        bag.Set(0x66380102, repl);
        return bag;
    }

    /// <summary>
    /// Private stores show the display name for archives and the owner's login name for other
    /// principals. All computed values are set first, and the stored "store" properties are
    /// overlaid last without replacing ids in ProtectedFolderIds.
    /// </summary>
    public async Task<PropertyBag> GetStorePropertiesAsync(CancellationToken ct)
    {
        if (IsPublic) return await GetPublicStorePropertiesAsync(ct);
        var folders = await GetFoldersAsync(ct);
        var mailboxGuid = MailboxGuid.ToByteArray();

        var bag = new PropertyBag();
        bag.Set(0x3001001F, IsArchive ? DisplayName : Owner.Name);
        bag.Set(0x0FFE0003, 1);
        bag.Set(0x0FF90102, mailboxGuid);
        bag.Set(0x0FFA0102, mailboxGuid);
        bag.Set(0x0FF80102, mailboxGuid);
        bag.Set(0x0FFF0102, StoreEntryId());
        bag.Set(0x0FFB0102, StoreEntryId());
        bag.Set(0x34140102, PrivateStoreProvider);
        bag.Set(0x340D0003, StoreSupportMask);
        bag.Set(0x340E0003, 0);

        // The owner pair names StoreOwnerUser when it is set, and otherwise the mailbox owner.
        var ownerDn = StoreOwnerUser is { } su ? MapiIds.UserDn(su.Id) : UserDn;
        var ownerName = StoreOwnerUser is { } suu
            ? (string.IsNullOrWhiteSpace(suu.DisplayName) ? suu.Name : suu.DisplayName)
            : DisplayName;
        bag.Set(0x661B0102, MapiIds.AddressBookEntryId(ownerDn));
        bag.Set(0x661C001F, ownerName);

        // When Access carries an actor, this second user pair names the actor. Otherwise it
        // repeats the owner values.
        if (Access.Actor is { } actor)
        {
            bag.Set(0x66190102, MapiIds.AddressBookEntryId(MapiIds.UserDn(actor.Id)));
            bag.Set(0x661A001F, string.IsNullOrWhiteSpace(actor.DisplayName) ? actor.Name : actor.DisplayName);
        }
        else
        {
            bag.Set(0x66190102, MapiIds.AddressBookEntryId(ownerDn));
            bag.Set(0x661A001F, ownerName);
        }

        // The IPM subtree, outbox, views, common views and finder folders are required: First
        // throws when one is absent from the returned list. Deleted and sent items are set only
        // when present.
        bag.Set(0x35E00102,
            EntryIdOf(folders.First(f => f.Special == MapiSpecialFolder.IpmSubtree)));
        bag.Set(0x35E20102,
            EntryIdOf(folders.First(f => f.Special == MapiSpecialFolder.Outbox)));
        var deleted = folders.FirstOrDefault(f => f.Special == MapiSpecialFolder.DeletedItems);
        if (deleted is not null) bag.Set(0x35E30102, EntryIdOf(deleted));
        var sent = folders.FirstOrDefault(f => f.Special == MapiSpecialFolder.SentItems);
        if (sent is not null) bag.Set(0x35E40102, EntryIdOf(sent));
        bag.Set(0x35E50102,
            EntryIdOf(folders.First(f => f.Special == MapiSpecialFolder.Views)));
        bag.Set(0x35E60102,
            EntryIdOf(folders.First(f => f.Special == MapiSpecialFolder.CommonViews)));
        bag.Set(0x35E70102,
            EntryIdOf(folders.First(f => f.Special == MapiSpecialFolder.Finder)));

        // Quota: used bytes as stored, limits in KB.
        var u = await _mail.GetPrincipalByIdAsync(Owner.Id, ct) ?? Owner;
        // The principal is reloaded so that usage, quota and out-of-office state are current. The
        // cached Owner is used only when the lookup returns null. Usage is written in bytes as a
        // 64-bit value.
        bag.Set(0x0E080014, u.UsedBytes);
        // A quota of 5368709120 bytes gives 5242880 KB. Each of the three limit values is clamped
        // to int.MaxValue before it is written.
        var limit = u.QuotaBytes / 1024L;
        bag.Set(0x666A0003, (int)Math.Min(int.MaxValue, limit));
        bag.Set(0x666E0003, (int)Math.Min(int.MaxValue, limit));
        bag.Set(0x3FF50003, (int)Math.Min(int.MaxValue, limit));
        // Without a domain the message size limit is 50 << 20 = 52428800 bytes, written as 51200
        // KB.
        var max = Domain?.MaxMessageSizeBytes ?? (50L << 20);
        bag.Set(0x666D0003, (int)Math.Min(int.MaxValue, max / 1024));

        // Out-of-office state is evaluated against the current time on each call, never cached.
        bag.Set(0x661D000B, Evribex.Server.Ews.EwsMailTips.IsOutOfOfficeActive(u, DateTimeOffset.UtcNow));

        bag.Set(0x66A10003, German ? 0x0407 : 0x0409);
        bag.Set(0x67050003, German ? 0x0407 : 0x0409);
        bag.Set(0x66C30003, 1252);

        // Sums the item counts of the visible folders only. Hidden folders do not add to the store
        // total.
        bag.Set(0x36020003, folders.Sum(f => f.ContentCount));

        var repl = new byte[18];
        BinaryPrimitives.WriteUInt16LittleEndian(repl, 1);
        ReplGuid.TryWriteBytes(repl.AsSpan(2));
        bag.Set(0x66380102, repl);

        // Stored store properties can replace anything computed above except the protected ids.
        bag.Overlay(await _mapi.GetPropertiesAsync(Owner.Id, "store", ct), ProtectedFolderIds);
        return bag;
    }

    /// <summary>
    /// Both forms embed the mailbox Guid in "D" form, then "@", then DomainName. The private form
    /// also carries the mailbox DN.
    /// </summary>
    public byte[] StoreEntryId() => IsPublic
        ? MapiIds.PublicStoreEntryId(MailboxGuid.ToString("D") + "@" + DomainName)
        : MapiIds.StoreEntryId(MailboxGuid.ToString("D") + "@" + DomainName, MailboxDn);

    /// <summary>
    /// The parent comes from _byKey, filled by the same GetFoldersAsync call. The root, or a folder
    /// whose parent is hidden, gets parent id 0 and no parent entry id or source key. The subfolder
    /// count covers only visible children.
    /// </summary>
    public async Task<PropertyBag> GetFolderPropertiesAsync(MapiFolder f, CancellationToken ct)
    {
        var folders = await GetFoldersAsync(ct);
        var parent = f.ParentKey is null ? null : _byKey.GetValueOrDefault(f.ParentKey);
        int sub = folders.Count(x => x.ParentKey == f.Key);

        var bag = new PropertyBag();
        bag.Set(0x3001001F, f.DisplayName);
        if (f.ContainerClass.Length > 0) bag.Set(0x3613001F, f.ContainerClass);
        bag.Set(0x67480014, (long)Fid(f));
        bag.Set(0x67490014, (long)(parent is null ? 0UL : Fid(parent)));
        bag.Set(0x0FFF0102, EntryIdOf(f));
        if (parent is not null) bag.Set(0x0E090102, EntryIdOf(parent));
        bag.Set(0x0FF90102, EntryIdOf(f));
        // The eight raw bytes of the folder id in machine byte order.
        bag.Set(0x0FF60102, BitConverter.GetBytes(Fid(f)));
        bag.Set(0x65E00102, SourceKeyOf(f.GlobCnt));
        if (parent is not null) bag.Set(0x65E10102, SourceKeyOf(parent.GlobCnt));
        // Change-tracking properties come from the folder's current change number and the replica
        // Guid.
        MapiChangeTracker.Apply(bag, ReplGuid, f.ChangeNumber);
        bag.Set(0x0FFE0003, 3);
        // 1 when Special is a nonzero enum value, otherwise 0. This value is not protected, so a
        // stored one can replace it before it is read back below.
        bag.Set(0x36010003, f.Special is not 0 ? 1 : 0);
        bag.Set(0x36020003, f.ContentCount);
        bag.Set(0x36030003, f.UnreadCount);
        bag.Set(0x36170003, f.AssociatedCount);
        bag.Set(0x360A000B, sub > 0);
        bag.Set(0x66380003, sub);
        // Public stores derive all three access values from the caller's role on the folder. The
        // second value is 1 only when rights bit 0x20 is set.
        if (IsPublic)
        {
            var rights = MapiRightsOf(RoleOf(f));
            bag.Set(0x0FF40003, (int)MapiAccessOf(rights));
            bag.Set(0x0FF70003, (rights & 0x20u) != 0 ? 1 : 0);
            bag.Set(0x66390003, (int)rights);
        }
        else if (Access.IsOwner)
        {
            // Private-store owners get the full mask, the flag set, and OwnerRights.
            bag.Set(0x0FF40003, (int)FullFolderAccess);
            bag.Set(0x0FF70003, 1);
            bag.Set(0x66390003, (int)OwnerRights);
        }
        else
        {
            // Non-owners get rights from Access. The calendar flag is true only for DAV calendar
            // collections, and ToMemberRights takes it into account. The member rights always get
            // bit 0x400 ORed in.
            var rights = Access.RightsOf(f);
            var dav = f.Dav?.Kind == DavCollectionKind.Calendar;
            bag.Set(0x0FF40003, MapiRights.FolderAccess(rights));
            bag.Set(0x0FF70003, ((int)rights & 0x44) != 0 ? 1 : 0);
            bag.Set(0x66390003, (int)MapiRights.ToMemberRights(rights, dav) | 0x400);
        }
        bag.Set(0x30070040, f.CreatedAtUtc.UtcDateTime);
        bag.Set(0x30080040, f.ModifiedAtUtc.UtcDateTime);
        bag.Set(0x670A0040, f.ModifiedAtUtc.UtcDateTime);
        bag.Set(0x10F4000B, f.Hidden);
        bag.Set(0x10F6000B, false);
        bag.Set(0x670B0003, 0);
        bag.Set(0x663E0003, sub);
        // Only IMAP-backed folders report a byte size. DAV and native folders report 0.
        bag.Set(0x0E080014, f.Mailbox?.TotalBytes ?? 0L);
        bag.Set(0x0FFB0102, StoreEntryId());
        bag.Set(0x0FFA0102, MailboxGuid.ToByteArray());
        bag.Set(0x663A000B, false);

        // Folders with no role, and the inbox, get entry ids pointing at the default calendar,
        // contacts, notes, tasks, drafts and junk folders.
        if (f.Special is 0 or MapiSpecialFolder.Inbox)
            AddDefaultFolderPointers(bag, folders);

        // Stored client properties are overlaid after the computed ones. Protected ids are kept,
        // and for non-native folders the name and container class are kept too, because those come
        // from the mailbox or collection.
        var stored = await _mapi.GetPropertiesAsync(Owner.Id, f.Key, ct);
        var overlay = new HashSet<ushort>(ProtectedFolderIds);
        if (f.Source != MapiFolderSource.MapiNative)
        {
            overlay.Add(Id(0x3001001F));
            overlay.Add(Id(0x3613001F));
        }
        bag.Overlay(stored, overlay);

        // A missing or non-int type counts as 1. Only a type of 2 gives 2; any other type gives 4,
        // ORed with 1 inside the IPM subtree. A plain mail folder there has type 0 and gets 4 | 1
        // = 5.
        var folderType = bag.Get(0x36010003)?.Value is int type ? type : 1;
        bag.Set(0x66A80003, (folderType == 2 ? 2 : 4) | (InIpmSubtree(f) ? 1 : 0));
        MapiChangeTracker.Reapply(bag, ReplGuid);
        return bag;
    }

    /// <summary>
    /// Walks up through _byKey starting with the folder itself, for at most 64 steps, so a parent
    /// cycle ends in false. A parent absent from the visible cache also ends the walk with false.
    /// </summary>
    private bool InIpmSubtree(MapiFolder f)
    {
        var ipm = MapiFolderNames.SpecialKey(MapiSpecialFolder.IpmSubtree);
        MapiFolder? p = f;
        for (int i = 0; p is not null && i < 64; i++)
        {
            if (p.Key == ipm) return true;
            p = p.ParentKey is null ? null : _byKey.GetValueOrDefault(p.ParentKey);
        }
        return false;
    }

    /// <summary>
    /// Each pointer is set only when a folder with that role is in the list. The last value is
    /// always a five-entry binary array: its fifth entry is the junk folder's entry id when one
    /// exists, and the other four entries are empty.
    /// </summary>
    private void AddDefaultFolderPointers(PropertyBag bag, IReadOnlyList<MapiFolder> folders)
    {
        void Ptr(uint tag, MapiSpecialFolder s)
        {
            var f = folders.FirstOrDefault(x => x.Special == s);
            if (f is not null) bag.Set(tag, EntryIdOf(f));
        }

        Ptr(0x36D00102, MapiSpecialFolder.Calendar);
        Ptr(0x36D10102, MapiSpecialFolder.Contacts);
        Ptr(0x36D30102, MapiSpecialFolder.Notes);
        Ptr(0x36D40102, MapiSpecialFolder.Tasks);
        Ptr(0x36D70102, MapiSpecialFolder.Drafts);

        var junk = folders.FirstOrDefault(f => f.Special == MapiSpecialFolder.Junk);
        bag.Set(0x36D81102, new byte[][]
        {
            Array.Empty<byte>(), Array.Empty<byte>(), Array.Empty<byte>(),
            Array.Empty<byte>(), junk is null ? Array.Empty<byte>() : EntryIdOf(junk),
        });
    }

    /// <summary>The full IMAP mailbox name after renaming the last level of
    /// <paramref name="oldName"/> to <paramref name="leaf"/>; the parent path stays.</summary>
    internal static string RenamedMailboxName(string oldName, string leaf)
        => oldName.Contains('/') ? oldName[..(oldName.LastIndexOf('/') + 1)] + leaf : leaf;

    /// <summary>
    /// Returns null when nothing was stored, the new change number when markChanged is true, and 0
    /// when it is false. A rename of a plain IMAP mailbox is applied to the mailbox and not stored,
    /// so a rename alone returns null.
    /// </summary>
    public async Task<long?> SetFolderPropertiesAsync(MapiFolder f,
        IReadOnlyList<PropValue> values, CancellationToken ct, bool markChanged = true)
    {
        var toStore = new List<MapiStoredProperty>();
        foreach (var v in values)
        {
            var id = v.Id;
            // Server-computed ids and the internal 0x7DF0–0x7DFF range are silently dropped from
            // client writes.
            if (ProtectedFolderIds.Contains(id) || IsInternalFolderId(id)) continue;

            // Renaming an IMAP mailbox renames the mailbox itself.
            if (id == Id(0x3001001F) && f.Source == MapiFolderSource.ImapMailbox
                && f.Special == MapiSpecialFolder.None && v.Value is string name && name.Length > 0)
            {
                // The parent path is kept, so "Projects/Old" renamed to "New" becomes
                // "Projects/New". Special mailboxes and empty names skip this branch and are then
                // dropped by the next check. The cache is dropped so the next list shows the new
                // name.
                await _mail.UpsertMailboxAsync(f.Mailbox! with { Name = RenamedMailboxName(f.Mailbox.Name, name) }, ct);
                Invalidate();
                continue;
            }

            // Name and container class of non-native folders are not stored.
            if (f.Source != MapiFolderSource.MapiNative &&
                (id == Id(0x3001001F) || id == Id(0x3613001F)))
                continue;
            // Every property that passes the checks, including ones a native folder uses for its
            // name and class, is stored raw under the folder key.
            toStore.Add(PropertyBag.Encode(v));
        }
        if (toStore.Count == 0) return null;

        // The cache is dropped after the store write, so a rebuilt list reflects the new name,
        // class or hidden flag of a native folder.
        await _mapi.SetPropertiesAsync(Owner.Id, f.Key, toStore, ct);
        Invalidate();
        return markChanged ? await MarkFolderChangedAsync(f, ct) : 0;
    }

    public async Task<long?> DeleteFolderPropertiesAsync(MapiFolder f, IReadOnlyCollection<uint> tags,
        CancellationToken ct)
    {
        // Filters by id in the same way as SetFolderPropertiesAsync, so protected and internal ids
        // cannot be deleted.
        var deletable = tags.Where(t => !IsInternalFolderId((ushort)(t >> 16)) &&
                                        !ProtectedFolderIds.Contains((ushort)(t >> 16))).ToList();
        if (deletable.Count == 0) return null;
        var stored = await _mapi.GetPropertiesAsync(Owner.Id, f.Key, ct);
        // Matching is on the id half only, so a stored property counts as existing even when its
        // type half differs from the tag asked for. The delete call runs in both cases, but a
        // change number is assigned only when something matched.
        bool existed = stored.Any(b => deletable.Any(t => (t >> 16) == (b.Tag >> 16)));
        await _mapi.DeletePropertiesAsync(Owner.Id, f.Key, deletable, ct);
        if (!existed) return null;
        Invalidate();
        return await MarkFolderChangedAsync(f, ct);
    }

    /// <summary>
    /// Ids 0x7DF0 to 0x7DFF inclusive, which holds DavParentKeyTag's id, are reserved for server
    /// use.
    /// </summary>
    private static bool IsInternalFolderId(ushort id) => id is >= 0x7DF0 and <= 0x7DFF;

    /// <summary>
    /// Assigns the folder a new change number through <see cref="MapiChangeTracker.AssignFolderChangeAsync"/>
    /// and stamps it on the instance and on the cached copy.
    /// </summary>
    public async Task<long> MarkFolderChangedAsync(MapiFolder f, CancellationToken ct)
    {
        var (cn, when) = await MapiChangeTracker.AssignFolderChangeAsync(_mapi, Owner.Id, f.Key, ct);
        void Stamp(MapiFolder x)
        {
            x.ChangeNumber = cn;
            if (when > x.ModifiedAtUtc) x.ModifiedAtUtc = when; // never regress
        }
        Stamp(f);
        // The cached copy is stamped as well when the caller holds a different instance, such as
        // one taken before a rebuild. Later reads from the cache then see the new number without
        // another rebuild.
        if (_folders is not null && _byKey.TryGetValue(f.Key, out var cached) && !ReferenceEquals(cached, f))
            Stamp(cached);
        return cn;
    }

    /// <summary>
    /// Message keys come from message ids. The IMAP ModSeq is passed as the version for change
    /// numbering. Non-IMAP folders give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<(MailMessageMeta Meta, long GlobCnt, long Cn)>> ListImapMessagesAsync(
        MapiFolder f, CancellationToken ct)
    {
        if (f.Mailbox is null) return [];
        var msgs = await _mail.ListMessagesInMailboxAsync(f.Mailbox.Id, false, ct);
        var keys = msgs.Select(m => MessageKey(m.Id)).ToList();
        var ids = await _mapi.GetOrAssignGlobCntsAsync(Owner.Id, keys, ct);
        var cns = await MapiChangeTracker.ChangeNumbersAsync(_mapi, Owner.Id,
            msgs.Select(m => (MessageKey(m.Id), m.ModSeq)).ToList(), ct);
        return msgs.Select(m => (m, ids[MessageKey(m.Id)], cns[MessageKey(m.Id)])).ToList();
    }

    /// <summary>
    /// Change number for a single message, computed in the same way as in ListImapMessagesAsync.
    /// </summary>
    public async Task<long> MessageCnAsync(MailMessageMeta m, CancellationToken ct)
    {
        var cns = await MapiChangeTracker.ChangeNumbersAsync(_mapi, Owner.Id,
            [(MessageKey(m.Id), m.ModSeq)], ct);
        return cns[MessageKey(m.Id)];
    }

    /// <summary>
    /// Builds a message's row properties from its metadata alone, without reading the body. Item
    /// ids use replica 1 like folder ids, and the parent source key is the folder's.
    /// </summary>
    public PropertyBag GetMessageSummary(MapiFolder folder, MailMessageMeta m, long globCnt, long cn)
    {
        var bag = new PropertyBag();
        var itemId = MapiIds.MakeId(globCnt, 1);
        bag.Set(0x674A0014, (long)itemId);
        bag.Set(0x67480014, (long)Fid(folder));
        bag.Set(0x674D0014, (long)itemId);
        bag.Set(0x674E0003, 0);
        bag.Set(0x0FFF0102, MessageEntryIdOf(folder, globCnt));
        bag.Set(0x0E090102, EntryIdOf(folder));
        bag.Set(0x0FF60102, BitConverter.GetBytes(itemId));
        bag.Set(0x0FF90102, SourceKeyOf(globCnt));
        bag.Set(0x65E00102, SourceKeyOf(globCnt));
        bag.Set(0x65E10102, SourceKeyOf(folder.GlobCnt));
        MapiChangeTracker.Apply(bag, ReplGuid, cn);
        bag.Set(0x0FFE0003, 5);
        bag.Set(0x0FF40003, MessageAccessOf(folder));
        bag.Set(0x0FF70003, (MessageAccessOf(folder) & 1) != 0 ? 1 : 0);
        bag.Set(0x0FFB0102, StoreEntryId());
        bag.Set(0x0FFA0102, MailboxGuid.ToByteArray());

        // Seen adds 1, attachments add 0x10, and a draft adds 0x8 where other messages add 0x2. A
        // seen message with attachments that is not a draft gives 1 | 0x10 | 0x2 = 0x13, while an
        // unseen draft without attachments gives 0x8.
        var seen = m.Flags.HasFlag(MessageFlags.Seen);
        var draft = m.Flags.HasFlag(MessageFlags.Draft);
        var msgFlags = (seen ? 1 : 0) | (m.HasAttachments ? 0x10 : 0) |
                       (draft ? 0x8 : 0x2);
        bag.Set(0x001A001F, "IPM.Note");
        bag.Set(0x0E070003, msgFlags);
        bag.Set(0x0E69000B, seen);
        bag.Set(0x0E1B000B, m.HasAttachments);
        bag.Set(0x0E170003, 0);
        // The 32-bit size is clamped to int.MaxValue. The 64-bit value carries the full size.
        bag.Set(0x0E080003, (int)Math.Min(int.MaxValue, m.SizeBytes));
        bag.Set(0x0E080014, m.SizeBytes);
        bag.Set(0x0E060040, m.InternalDateUtc.UtcDateTime);
        bag.Set(0x00390040, m.InternalDateUtc.UtcDateTime);
        bag.Set(0x30070040, m.CreatedAtUtc.UtcDateTime);
        bag.Set(0x30080040, m.InternalDateUtc.UtcDateTime);
        bag.Set(0x00170003, 1);
        bag.Set(0x00260003, 0);
        bag.Set(0x00360003, 0);

        var (topic, normSubj) = SplitSubject(m.Subject);
        bag.Set(0x0037001F, m.Subject);
        bag.Set(0x003D001F, topic);
        bag.Set(0x0E1D001F, normSubj);
        bag.Set(0x0070001F, normSubj);
        if (!string.IsNullOrEmpty(m.MessageIdHeader)) bag.Set(0x1035001F, m.MessageIdHeader);

        // Only the first From address is used. When it has no display name, the address also
        // serves as the name. The same one-off entry id and search key fill both sets of name,
        // address, type, entry id and search key properties.
        var from = ParseFirstAddress(m.FromAddress);
        if (from is not null)
        {
            var name = string.IsNullOrWhiteSpace(from.Name) ? from.Address : from.Name;
            var e = MapiIds.OneOffEntryId(name, from.Address);
            var sk = MapiIds.SearchKey("SMTP", from.Address);
            bag.Set(0x0C1A001F, name);
            bag.Set(0x0C1F001F, from.Address);
            bag.Set(0x0C1E001F, "SMTP");
            bag.Set(0x5D01001F, from.Address);
            bag.Set(0x0C190102, e);
            bag.Set(0x0C1D0102, sk);
            bag.Set(0x0042001F, name);
            bag.Set(0x0065001F, from.Address);
            bag.Set(0x0064001F, "SMTP");
            bag.Set(0x5D02001F, from.Address);
            bag.Set(0x00410102, e);
            bag.Set(0x003B0102, sk);
        }
        // To and Cc are written as display text. The third list is always empty.
        bag.Set(0x0E04001F, DisplayList(m.ToAddresses));
        bag.Set(0x0E03001F, DisplayList(m.CcAddresses));
        bag.Set(0x0E02001F, string.Empty);

        // Icon and last verb: replied 261/102, forwarded 262/104.
        bag.Set(0x10800003, m.Flags.HasFlag(MessageFlags.Answered) ? 261
            : m.Flags.HasFlag(MessageFlags.Forwarded) ? 262 : seen ? 256 : -1);
        // Answered wins over Forwarded when both flags are set. A seen message with neither flag
        // gets 256 and an unseen one gets -1, with no verb value.
        if (m.Flags.HasFlag(MessageFlags.Answered)) bag.Set(0x10810003, 102);
        else if (m.Flags.HasFlag(MessageFlags.Forwarded)) bag.Set(0x10810003, 104);
        if (m.Flags.HasFlag(MessageFlags.Flagged))
        {
            bag.Set(0x10900003, 2);
            bag.Set(0x10950003, 6);
        }
        bag.Set(0x3FFD0003, 65001);
        bag.Set(0x3FDE0003, 65001);
        // Labels appear only after NamedAsync has loaded the named-property resolver.
        ApplyMailLabels(bag, m);
        return bag;
    }

    /// <summary>
    /// Does nothing until NamedAsync has loaded the resolver, or when the keywords named property
    /// has tag 0. Labels are derived from the IMAP keywords and written only when there is at least
    /// one.
    /// </summary>
    public void ApplyMailLabels(PropertyBag bag, MailMessageMeta m)
    {
        if (_named is null) return;
        var tag = _named.Tag(NamedProps.Keywords);
        if (tag == 0) return;
        var labels = MailCategories.FromKeywords(m.Keywords);
        if (labels.Count > 0) bag.Set(tag, labels.ToArray());
    }

    /// <summary>
    /// Converts the DAV item through MapiDavBridge, then sets the same id, entry id, source key,
    /// change and access values as GetMessageSummary, replacing any the bridge produced. The
    /// returned object carries the modified bag.
    /// </summary>
    public MapiDavContent DavItemContent(MapiFolder folder, DavResourceItem item,
        long globCnt, long cn, MapiNamedResolver named)
    {
        var built = MapiDavBridge.ToMapi(folder, item, named, Owner.Name);
        var bag = built.Props;
        var itemId = MapiIds.MakeId(globCnt, 1);
        bag.Set(0x674A0014, (long)itemId);
        bag.Set(0x67480014, (long)Fid(folder));
        bag.Set(0x674D0014, (long)itemId);
        bag.Set(0x674E0003, 0);
        bag.Set(0x0FFF0102, MessageEntryIdOf(folder, globCnt));
        bag.Set(0x0E090102, EntryIdOf(folder));
        bag.Set(0x0FF60102, BitConverter.GetBytes(itemId));
        bag.Set(0x0FF90102, SourceKeyOf(globCnt));
        bag.Set(0x65E00102, SourceKeyOf(globCnt));
        bag.Set(0x65E10102, SourceKeyOf(folder.GlobCnt));
        MapiChangeTracker.Apply(bag, ReplGuid, cn);
        bag.Set(0x0FFE0003, 5);
        bag.Set(0x0FF40003, MessageAccessOf(folder));
        bag.Set(0x0FF70003, (MessageAccessOf(folder) & 1) != 0 ? 1 : 0);
        bag.Set(0x0FFB0102, StoreEntryId());
        bag.Set(0x0FFA0102, MailboxGuid.ToByteArray());
        return built;
    }

    /// <summary>Archive and delete periods inherited along the folder's parent chain; drafts get none.</summary>
    public async Task<FolderRetention> ResolveFolderRetentionAsync(MapiFolder folder, CancellationToken ct)
    {
        // A drafts folder, or any folder under a drafts folder, gets no retention. This holds for
        // both a drafts role and IMAP drafts special use.
        if (IsDraftsFolder(folder)) return default;
        await GetFoldersAsync(ct);

        // Collects keys from the folder up to the root through the cached _byKey, at most 64 of
        // them, so a parent cycle cannot loop forever.
        var chain = new List<string>();
        for (var p = folder; p is not null && chain.Count < 64;
             p = p.ParentKey is { } parentKey ? _byKey.GetValueOrDefault(parentKey) : null)
        {
            if (IsDraftsFolder(p)) return default;
            chain.Add(p.Key);
        }
        if (chain.Count == 0) return default;

        // One batched read fetches the stored properties of every folder on the chain.
        var props = await _mapi.GetPropertiesAsync(Owner.Id, chain, ct);
        int? archiveDays = null;
        var archiveFound = false;
        int? deleteDays = null;
        var deleteFound = false;
        // The nearest folder wins for each period on its own. If the folder sets only a delete
        // period and its parent sets both, archive comes from the parent and delete from the
        // folder. A never tag counts as found and stops inheritance with null days.
        foreach (var key in chain)
        {
            if (!props.TryGetValue(key, out var stored) || stored.Count == 0) continue;
            if (!archiveFound && TryReadRetention(stored, 0x30190102, 0x301F0003,
                    MapiRetentionTags.NeverArchiveTag, MapiRetentionTags.ArchiveAgeOf, out var archive))
            {
                archiveDays = archive;
                archiveFound = true;
            }
            if (!deleteFound && TryReadRetention(stored, 0x301A0102, 0x301B0003,
                    MapiRetentionTags.NeverDeleteTag, MapiRetentionTags.DeleteTagAgeOf, out var delete))
            {
                deleteDays = delete;
                deleteFound = true;
            }
            if (archiveFound && deleteFound) break;
        }
        return new FolderRetention(archiveDays, deleteDays);
    }

    private static bool IsDraftsFolder(MapiFolder f) =>
        f.Special == MapiSpecialFolder.Drafts || f.Mailbox?.SpecialUse == SpecialUseFolder.Drafts;

    /// <summary>
    /// A 16-byte tag takes precedence over a period. The never tag gives null days but still
    /// returns true. Another tag gives whatever ageOf returns, even null. Without a tag only a
    /// positive period counts; zero or negative is treated as unset.
    /// </summary>
    private static bool TryReadRetention(IReadOnlyList<MapiStoredProperty> stored, uint tagTag, uint periodTag,
        Guid never, Func<Guid, int?> ageOf, out int? days)
    {
        days = null;
        var tagProp = stored.FirstOrDefault(p => p.Tag == tagTag);
        if (tagProp is not null && PropertyBag.Decode(tagProp)?.Value is byte[] { Length: 16 } raw)
        {
            var tag = new Guid(raw);
            days = tag == never ? null : ageOf(tag);
            return true;
        }
        var periodProp = stored.FirstOrDefault(p => p.Tag == periodTag);
        if (periodProp is not null && PropertyBag.Decode(periodProp)?.Value is int period && period > 0)
        {
            days = period;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves each period from the message's own bag first and then from the inherited folder
    /// values, and writes the date as internal date plus days. With an inherited archive period of
    /// 30 days and no message values, the archive date is the internal date plus 30 days. A tag the
    /// helper does not know falls back to the message's own period, not to the inherited one.
    /// </summary>
    public static void ApplyMessageRetentionDates(PropertyBag bag, DateTimeOffset internalDateUtc,
        FolderRetention inherited = default)
    {
        var neverArchive = false;
        int? archiveDays;
        if (bag.Get(0x30190102)?.Value is byte[] { Length: 16 } archiveTag)
        {
            var tag = new Guid(archiveTag);
            if (tag == MapiRetentionTags.NeverArchiveTag)
            {
                neverArchive = true;
                archiveDays = null;
            }
            else
                archiveDays = MapiRetentionTags.ArchiveAgeOf(tag)
                    ?? (bag.Get(0x301F0003)?.Value is int period && period > 0 ? period : (int?)null);
        }
        else
            archiveDays = bag.Get(0x301F0003)?.Value is int explicitPeriod && explicitPeriod > 0
                ? explicitPeriod : inherited.ArchiveDays;

        // SetIfAbsent keeps a period already on the message, while the date is always recomputed.
        // A never-archive tag removes any stored date. With no period and no never tag, the bag is
        // left as it is.
        if (archiveDays is { } archive && archive > 0)
        {
            bag.SetIfAbsent(0x301F0003, archive);
            bag.Set(0x30200040, (internalDateUtc + TimeSpan.FromDays(archive)).UtcDateTime);
        }
        else if (neverArchive)
            bag.Remove(0x30200040);

        // The delete period follows exactly the same steps as archive, with its own tag, period
        // and date properties.
        var neverDelete = false;
        int? deleteDays;
        if (bag.Get(0x301A0102)?.Value is byte[] { Length: 16 } deleteTag)
        {
            var tag = new Guid(deleteTag);
            if (tag == MapiRetentionTags.NeverDeleteTag)
            {
                neverDelete = true;
                deleteDays = null;
            }
            else
                deleteDays = MapiRetentionTags.DeleteTagAgeOf(tag)
                    ?? (bag.Get(0x301B0003)?.Value is int period && period > 0 ? period : (int?)null);
        }
        else
            deleteDays = bag.Get(0x301B0003)?.Value is int explicitPeriod && explicitPeriod > 0
                ? explicitPeriod : inherited.DeleteDays;

        if (deleteDays is { } delete && delete > 0)
        {
            bag.SetIfAbsent(0x301B0003, delete);
            bag.Set(0x301D0040, (internalDateUtc + TimeSpan.FromDays(delete)).UtcDateTime);
        }
        else if (neverDelete)
            bag.Remove(0x301D0040);
    }

    /// <summary>
    /// Parses with MimeKit and takes the first mailbox, or null when there is none. If parsing
    /// fails but the text contains '@', the trimmed raw text becomes the address with an empty
    /// name. Otherwise null is returned.
    /// </summary>
    public static MailboxAddress? ParseFirstAddress(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (InternetAddressList.TryParse(raw, out var list)) return list.Mailboxes.FirstOrDefault();
        if (!raw.Contains('@')) return null;
        return new MailboxAddress(string.Empty, raw.Trim());
    }

    /// <summary>
    /// Joins the names, or the address where a name is blank, with "; ". "A &lt;a@x&gt;, b@y" gives
    /// "A; b@y". Unparsable text is returned unchanged, and blank input gives an empty string.
    /// </summary>
    public static string DisplayList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        if (!InternetAddressList.TryParse(raw, out var list)) return raw;
        return string.Join("; ", list.Mailboxes.Select(a => string.IsNullOrWhiteSpace(a.Name) ? a.Address : a.Name));
    }

    /// <summary>
    /// A null day count means no period. The default value has both periods null.
    /// </summary>
    public readonly record struct FolderRetention(int? ArchiveDays, int? DeleteDays);

    // --- internals -------------------------------------------------------------------

    private readonly IMailStore _mail;
    private readonly IMapiStore _mapi;
    /// <summary>
    /// Null means the list must be built before use. Invalidate sets it back to null.
    /// </summary>
    private List<MapiFolder>? _folders;
    private DateTimeOffset _foldersBuiltUtc;
    /// <summary>
    /// Lookups by global counter and by key, rebuilt only when the list is rebuilt.
    /// </summary>
    private Dictionary<long, MapiFolder> _byGlob = [];
    private Dictionary<string, MapiFolder> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Set on the first NamedAsync call and never cleared.
    /// </summary>
    private MapiNamedResolver? _named;
    /// <summary>
    /// Folder id of the first folder holding each role. It is filled only by the private build.
    /// </summary>
    private Dictionary<MapiSpecialFolder, ulong> _specialFids = [];
    /// <summary>
    /// Starts at MinValue, so the first lookup miss always rebuilds.
    /// </summary>
    private DateTimeOffset _lastMissRefreshUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Sixteen bytes written as the provider value of private stores.
    /// </summary>
    private static readonly byte[] PrivateStoreProvider =
    [
        0x54, 0x94, 0xA1, 0xC0, 0x29, 0x7F, 0x10, 0x1B,
        0xA5, 0x87, 0x08, 0x00, 0x2B, 0x2A, 0x25, 0x17,
    ];

    /// <summary>
    /// Sixteen bytes written as the provider value of public stores.
    /// </summary>
    private static readonly byte[] PublicStoreProvider =
    [
        0x70, 0xFA, 0xB2, 0x78, 0xF7, 0xAF, 0xCD, 0x11,
        0x9B, 0xC8, 0x00, 0xAA, 0x00, 0x2F, 0xC4, 0x5A,
    ];

    /// <summary>Ids computed by the server that client writes and the stored overlay never replace.</summary>
    private static readonly HashSet<ushort> ProtectedFolderIds =
    [
        Id(0x67480014), Id(0x67490014), Id(0x0FFF0102), Id(0x0E090102), Id(0x65E00102),
        Id(0x65E10102), Id(0x36020003), Id(0x36030003), Id(0x36170003), Id(0x360A000B),
        Id(0x66380003), Id(0x67A40014), Id(0x0FF40003), Id(0x66390003), Id(0x0FFE0003),
        Id(0x0FF90102), Id(0x0FF70003), Id(0x0E080014), Id(0x0FFB0102), Id(0x0FFA0102),
        Id(0x30070040), Id(0x30080040), Id(0x670A0040),
    ];

    /// <summary>
    /// Public folder records with the caller's role on each one. BuildPublicFoldersAsync and RoleOf
    /// read them only when IsPublic is true.
    /// </summary>
    public IReadOnlyList<(PublicFolderRecord Folder, PublicFolderRole Role)> PublicFolders { get; init; } = [];
    public bool IsPublic => Owner.Type == PrincipalType.PublicFolder;

    /// <summary>
    /// Outside public stores every folder counts as owned. A public folder without a record, such
    /// as the fixed root and subtrees, gets Reviewer. A record not in PublicFolders gets the
    /// default PublicFolderRole value from FirstOrDefault.
    /// </summary>
    public PublicFolderRole RoleOf(MapiFolder? f)
    {
        if (!IsPublic) return PublicFolderRole.Owner;
        var rec = f?.PublicFolder;
        return rec is null
            ? PublicFolderRole.Reviewer
            : PublicFolders.FirstOrDefault(p => p.Folder.Id == rec.Id).Role;
    }

    /// <summary>
    /// The root's fixed children. BuildFoldersAsync uses this order both for key gathering and for
    /// list order.
    /// </summary>
    private static readonly MapiSpecialFolder[] RootChildren =
    [
        MapiSpecialFolder.DeferredAction, MapiSpecialFolder.SpoolerQueue,
        MapiSpecialFolder.IpmSubtree, MapiSpecialFolder.CommonViews,
        MapiSpecialFolder.Schedule, MapiSpecialFolder.Finder, MapiSpecialFolder.Views,
        MapiSpecialFolder.Shortcuts,
    ];

    /// <summary>
    /// Builds the fixed root, IPM subtree, non-IPM subtree and forms registry, then one folder per
    /// public folder record. A record is skipped when its mailbox no longer exists, when it has
    /// neither a mailbox nor a slug, or when its DAV collection is not found. Unlike the private
    /// path, this list is not filtered by Access and _specialFids is not filled.
    /// </summary>
    private async Task<List<MapiFolder>> BuildPublicFoldersAsync(CancellationToken ct)
    {
        var root = MapiFolderNames.SpecialKey(MapiSpecialFolder.Root);
        var ipm = MapiFolderNames.SpecialKey(MapiSpecialFolder.IpmSubtree);
        var nonIpm = MapiFolderNames.SpecialKey(MapiSpecialFolder.NonIpmSubtree);
        var eforms = MapiFolderNames.SpecialKey(MapiSpecialFolder.EFormsRegistry);
        var globs = await _mapi.GetOrAssignGlobCntsAsync(Owner.Id,
            [root, ipm, nonIpm, eforms, .. PublicFolders.Select(p => PublicFolderKey(p.Folder))], ct);
        var list = new List<MapiFolder>
        {
            new() { Key = root, ParentKey = null, GlobCnt = globs[root], Source = MapiFolderSource.Special,
                    Special = MapiSpecialFolder.Root, DisplayName = string.Empty, IsNonIpm = true },
            new() { Key = ipm, ParentKey = root, GlobCnt = globs[ipm], Source = MapiFolderSource.Special,
                    Special = MapiSpecialFolder.IpmSubtree,
                    DisplayName = German ? "Alle Öffentlichen Ordner" : "All Public Folders",
                    ContainerClass = "IPF.Note" },
            new() { Key = nonIpm, ParentKey = root, GlobCnt = globs[nonIpm], Source = MapiFolderSource.Special,
                    Special = MapiSpecialFolder.NonIpmSubtree, DisplayName = "NON_IPM_SUBTREE", IsNonIpm = true },
            new() { Key = eforms, ParentKey = nonIpm, GlobCnt = globs[eforms], Source = MapiFolderSource.Special,
                    Special = MapiSpecialFolder.EFormsRegistry, DisplayName = "EFORMS REGISTRY", IsNonIpm = true },
        };
        var ids = PublicFolders.Select(p => p.Folder.Id).ToHashSet();
        foreach (var (rec, role) in PublicFolders)
        {
            var id = PublicFolderKey(rec);
            // A parent id outside PublicFolders sends the folder under the IPM subtree.
            var parent = rec.ParentId is { } pid && ids.Contains(pid)
                ? PublicFolderKey(PublicFolders.First(p => p.Folder.Id == pid).Folder)
                : ipm;
            // Mailbox-backed records show message and unread counts only when the role grants
            // Read. Otherwise both are 0.
            if (rec.MailboxId is { } mbid)
            {
                if (await _mail.GetMailboxByIdAsync(mbid, ct) is not { } mb) continue;
                list.Add(new MapiFolder { Key = id, ParentKey = parent, GlobCnt = globs[id],
                    Source = MapiFolderSource.ImapMailbox, DisplayName = rec.Name, ContainerClass = "IPF.Note",
                    Mailbox = mb, PublicFolder = rec,
                    ContentCount = PublicFolderService.RightsOf(role).HasFlag(SharePermissions.Read) ? mb.MessageCount : 0,
                    UnreadCount  = PublicFolderService.RightsOf(role).HasFlag(SharePermissions.Read) ? mb.UnseenCount  : 0,
                    CreatedAtUtc = rec.CreatedAtUtc, ModifiedAtUtc = rec.CreatedAtUtc });
                continue;
            }
            if (rec.DavSlug is not { } slug) continue;
            // Type strings other than calendar, contacts and tasks are all treated as notes.
            var kind = rec.Type switch
            {
                "calendar" => DavCollectionKind.Calendar,
                "contacts" => DavCollectionKind.Contacts,
                "tasks" => DavCollectionKind.Tasks,
                _ => DavCollectionKind.Notes,
            };
            // The collection is looked up by kind and slug under the public principal's own id.
            if (await _mail.GetDavCollectionBySlugAsync(Owner.Id, kind, slug, ct) is not { } c) continue;
            var container = kind switch
            {
                DavCollectionKind.Calendar => "IPF.Appointment",
                DavCollectionKind.Contacts => "IPF.Contact",
                DavCollectionKind.Tasks => "IPF.Task",
                _ => "IPF.StickyNote",
            };
            var folder = new MapiFolder
            {
                Key = id, ParentKey = parent, GlobCnt = globs[id],
                Source = MapiFolderSource.DavCollection, DisplayName = rec.Name,
                ContainerClass = container, Dav = c, PublicFolder = rec,
                CreatedAtUtc = rec.CreatedAtUtc, ModifiedAtUtc = c.UpdatedAtUtc,
            };
            // Item counts are fetched only when the role grants Read. Otherwise the folder shows 0
            // items.
            folder.ContentCount = PublicFolderService.RightsOf(role).HasFlag(SharePermissions.Read)
                ? await _mail.CountDavItemsAsync(c.Id, ct) : 0;
            list.Add(folder);
        }
        await AssignFolderChangeNumbersAsync(list, ct);
        return list;
    }

    /// <summary>
    /// Mailbox-backed public folders use the "mb:" key of their mailbox, so they share its global
    /// counter and stored properties. Other records use "pf:" plus the record id.
    /// </summary>
    internal static string PublicFolderKey(PublicFolderRecord f) => f.MailboxId is { } m
        ? MailboxKey(m) : "pf:" + f.Id.ToString("N");

    /// <summary>
    /// Gets one change number per folder key in a single call, using a version from
    /// MapiChangeTracker.FolderVersion. The same call fills the modified dictionary, which can
    /// raise a folder's ModifiedAtUtc but never lowers it.
    /// </summary>
    private async Task AssignFolderChangeNumbersAsync(List<MapiFolder> list, CancellationToken ct)
    {
        var modified = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var nums = await MapiChangeTracker.ChangeNumbersAsync(_mapi, Owner.Id,
            list.Select(f => (f.Key, MapiChangeTracker.FolderVersion(f))).ToList(), modified, ct);
        foreach (var f in list)
        {
            f.ChangeNumber = nums[f.Key];
            if (modified.TryGetValue(f.Key, out var m) && m > f.ModifiedAtUtc) f.ModifiedAtUtc = m;
        }
    }
}
