/*
 * Maps a principal's mailboxes and DAV calendar, address-book and task collections onto EWS
 * folders, and renders them as EWS folder XML. Incoming folder references, whether distinguished
 * names, encoded FolderId keys or wrappers around them, go through ResolveAsync to
 * ResolveDistinguishedAsync or ResolveKeyAsync. These end in ForMailboxAsync, ForDavAsync or the
 * virtual root, msgfolderroot and outbox builders, each of which returns an EwsFolder carrying the
 * actor's effective rights. For another principal, the owner must be active, not deleted and in
 * the actor's tenant, and the optional SharingService must grant Read. ListHierarchyAsync and
 * ListSharedHierarchyAsync return (folder, parent key) pairs, which ToXmlAsync, FolderChangeKey
 * and Shape turn into response elements.
 */
using System.Globalization;
using System.Xml.Linq;
using Evribex.Core.Domain;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

/// <summary>
/// Folder hierarchy mapping: the principal's mailboxes and DAV collections
/// exposed as EWS folders, with the well-known distinguished folders
/// (`DistinguishedFolderId`) that Exchange-speaking clients expect.
/// </summary>
public static class EwsFolders
{
    /// <summary>
    /// Types namespace that every element built by ToXmlAsync is created in.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace T = EwsXml.T;

    /// <summary>
    /// For user-owned folders, looks up the online-archive owner id through the optional
    /// OnlineArchiveService, then lets the folder decide. The id is null when the owner is not a
    /// user or the service is not registered.
    /// </summary>
    public static bool CanChangeHierarchy(EwsContext ctx, EwsFolder f, EwsHierarchyChange change)
    {
        System.Guid? archOwner = f.Owner.Type == PrincipalType.User
            ? ctx.OptionalService<Evribex.Server.Services.OnlineArchiveService>()?.OwnerIdOf(f.Owner.Id)
            : null;
        return f.CanChangeHierarchy(ctx.User, change, archOwner);
    }

    // ---- distinguished folder names ----

    /// <summary>Distinguished mail-folder names → the store's special-use role.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, SpecialUseFolder> MailDistinguished =
        new System.Collections.Generic.Dictionary<string, SpecialUseFolder>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["inbox"] = SpecialUseFolder.Inbox,
            ["drafts"] = SpecialUseFolder.Drafts,
            ["sentitems"] = SpecialUseFolder.Sent,
            ["deleteditems"] = SpecialUseFolder.Trash,
            ["junkemail"] = SpecialUseFolder.Junk,
            ["archive"] = SpecialUseFolder.Archive,
        };

    /// <summary>
    /// Maps the distinguished DAV names to collection kinds; only ResolveDistinguishedAsync reads
    /// it, and it always resolves to the "default" slug. Lookups ignore case, like
    /// MailDistinguished.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, DavCollectionKind> DavDistinguished =
        new System.Collections.Generic.Dictionary<string, DavCollectionKind>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["calendar"] = DavCollectionKind.Calendar,
            ["contacts"] = DavCollectionKind.AddressBook,
            ["tasks"] = DavCollectionKind.Tasks,
        };

    // ---- mailbox classification ----

    /// <summary>Hidden mailboxes never appear as EWS folders (internal IMAP-notes mirror,
    /// soft-deleted placeholders).</summary>
    public static bool IsHiddenMailbox(Mailbox mb)
        => Evribex.Protocols.Notes.AppleImapNotesBridge.IsInternalNotesMirrorMailbox(mb)
           || mb.Name.StartsWith("__deleted_", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Inbox is always shown as "Inbox" whatever its stored name; every other mailbox keeps its
    /// store name.
    /// </summary>
    public static string MailboxDisplayName(Mailbox mb)
        => mb.SpecialUse == SpecialUseFolder.Inbox ? "Inbox" : mb.Name;

    /// <summary>
    /// Inverse of MailDistinguished. A mailbox with no listed special use yields null, and
    /// ToXmlAsync only reports the Delete right for folders whose distinguished name is null.
    /// </summary>
    internal static string? DistinguishedOf(Mailbox mb) => mb.SpecialUse switch
    {
        SpecialUseFolder.Inbox => "inbox",
        SpecialUseFolder.Drafts => "drafts",
        SpecialUseFolder.Sent => "sentitems",
        SpecialUseFolder.Trash => "deleteditems",
        SpecialUseFolder.Junk => "junkemail",
        SpecialUseFolder.Archive => "archive",
        _ => null,
    };

    // ---- resolution ----

    /// <summary>Resolves a `DistinguishedFolderId` element or a `FolderId` element to a folder.</summary>
    public static async Task<EwsFolder> ResolveAsync(EwsContext ctx, System.Xml.Linq.XElement folderRef)
    {
        // Only direct children of a wrapper are searched, and the first FolderId or
        // DistinguishedFolderId found wins; a wrapper with neither is rejected as invalid.
        if (folderRef.Name.LocalName != "FolderId" && folderRef.Name.LocalName != "DistinguishedFolderId")
        {
            // Accept a wrapping element (ParentFolderId handled by callers).
            folderRef = folderRef.Elements().FirstOrDefault(e => e.Name.LocalName is "FolderId" or "DistinguishedFolderId")
                        ?? throw EwsError.Invalid("Folder id missing.");
        }

        // A DistinguishedFolderId may carry a Mailbox child naming another principal, so the owner
        // is resolved before the name is interpreted.
        if (folderRef.Name.LocalName == "DistinguishedFolderId")
        {
            var owner = await ResolveMailboxOwnerAsync(ctx, EwsXml.Child(folderRef, "Mailbox"));
            return await ResolveDistinguishedAsync(ctx, owner, EwsXml.Attr(folderRef, "Id"));
        }

        // The Id attribute is an encoded folder key; if EwsIds.ParseFolder cannot decode it, the
        // request fails as a malformed id instead of folder-not-found.
        var key = EwsIds.ParseFolder(EwsXml.Attr(folderRef, "Id")) ?? throw EwsError.MalformedId();
        return await ResolveKeyAsync(ctx, key);
    }

    /// <summary>Resolves the owner of a `Mailbox` element (EmailAddress) — the authenticated
    /// principal when omitted or self, otherwise a shared-mailbox owner.</summary>
    public static async Task<Principal> ResolveMailboxOwnerAsync(EwsContext ctx, System.Xml.Linq.XElement? mailbox)
    {
        // The address is trimmed and lower-cased before comparison. An empty result, meaning no
        // Mailbox element or no address, or one of the actor's own addresses resolves to the actor
        // without a store lookup.
        var email = EwsXml.Val(mailbox, "EmailAddress").Trim().ToLowerInvariant();
        if (email.Length == 0 || (await ctx.MyAddressesAsync()).Contains(email))
        {
            return ctx.User;
        }

        var p = await ctx.Store.GetPrincipalByAddressAsync(email, ctx.Ct);
        // Missing, soft-deleted, inactive and other-tenant principals all produce the same
        // ErrorNonExistentMailbox, so a caller cannot tell these cases apart.
        if (p is null || p.DeletedAtUtc is not null || !p.IsActive || p.TenantId != ctx.User.TenantId)
        {
            throw new EwsError("ErrorNonExistentMailbox", "No mailbox with such guid.");
        }

        return p;
    }

    public static async Task<EwsFolder> ResolveDistinguishedAsync(EwsContext ctx, Principal owner, string id)
    {
        // The lower-cased copy is used only for the string comparisons below; the dictionary
        // lookups take the raw id because they already ignore case.
        var lo = id.ToLowerInvariant();
        // Own root gets the fixed Root key with full rights. Another owner's root is built from
        // what is shared, and fails if nothing is visible.
        if (lo == "root")
        {
            // the virtual ipm_subtree: the user's mail folders, calendar, contacts, …
            return owner.Id == ctx.User.Id
                ? new EwsFolder(EwsFolderKey.Root, owner, null, null, SharePermissions.All, "Root", "root")
                // a shared mailbox's ipm_subtree: the owner's mail folders + shared DAV
                : await ResolveSharedRootAsync(ctx, owner, false);
        }

        if (lo == "msgfolderroot")
        {
            return owner.Id == ctx.User.Id
                ? MsgRoot(owner)
                : await ResolveSharedRootAsync(ctx, owner, true); // Top of Information Store (shared)
        }

        if (lo == "outbox")
        {
            return await ResolveOutboxAsync(ctx, owner);
        }

        // Default mailboxes are created first so the special-use folder exists. The first
        // non-hidden mailbox with that role is used, and it still goes through ForMailboxAsync for
        // the rights check on a foreign owner.
        if (MailDistinguished.TryGetValue(id, out var use))
        {
            await ctx.Store.EnsureDefaultMailboxesAsync(owner.Id, ctx.Ct);
            var mailboxes = await ctx.Store.ListMailboxesAsync(owner.Id, ctx.Ct);
            var mb = mailboxes.FirstOrDefault(m => m.SpecialUse == use && !IsHiddenMailbox(m))
                     ?? throw EwsError.FolderNotFound();
            var mf = await ForMailboxAsync(ctx, mb);
            return mf;
        }

        // Archive names are checked after the mail names, so any name found in MailDistinguished,
        // such as "archive", is resolved as a mail folder first.
        if (EwsArchive.IsArchiveDistinguished(id))
        {
            return await EwsArchive.ResolveDistinguishedAsync(ctx, owner, id);
        }

        // The public folders root is resolved with a null owner, so the Mailbox element's owner
        // plays no part here.
        if (id.Equals("publicfoldersroot", System.StringComparison.OrdinalIgnoreCase))
        {
            return await EwsArchive.ResolvePublicRootAsync(ctx, null);
        }

        // Routed through ResolveKeyAsync so a foreign owner's default calendar, contacts or tasks
        // collection is rights-checked by ForDavAsync.
        if (DavDistinguished.TryGetValue(id, out var kind))
        {
            await ctx.Store.EnsureDefaultDavCollectionsAsync(owner.Id, ctx.Ct);
            return await ResolveKeyAsync(ctx, EwsFolderKey.ForDav(owner.Id, kind, "default"));
        }

        // Any distinguished name not matched above ends here, including valid EWS names that this
        // code does not map.
        throw new EwsError("ErrorFolderNotFound", $"The distinguished folder '{id}' is not available on this server.");
    }

    private static bool Own(EwsContext ctx, Principal owner) => owner.Id == ctx.User.Id;
    private static EwsFolder MsgRoot(Principal owner)
        => new(EwsFolderKey.MsgRoot, owner, null, null, SharePermissions.All, "Top of Information Store", "msgfolderroot");

    /// <summary>The outbox of a mailbox: full rights for the owner, otherwise the actor's
    /// mailbox-wide share rights (Read required).</summary>
    private static async Task<EwsFolder> ResolveOutboxAsync(EwsContext ctx, Principal owner)
    {
        // The owner gets full rights. Anyone else needs mailbox-wide rights, asked of the sharing
        // service with the "*" resource id; without the service the rights are None and the lookup
        // fails.
        if (Own(ctx, owner))
        {
            return new EwsFolder(EwsFolderKey.ForOutbox(owner.Id), owner, null, null, SharePermissions.All,
                "Outbox", "outbox");
        }
        var svc = ctx.OptionalService<Evribex.Server.Services.SharingService>();
        SharePermissions rights =
            svc is null ? SharePermissions.None
                : await svc.GetEffectivePermissionsAsync(ctx.User, owner.Id, ShareResourceKind.Mailbox, "*", ctx.Ct);
        if (!rights.HasFlag(SharePermissions.Read))
        {
            // Lacking Read, the outbox is reported as not found instead of access denied.
            throw EwsError.ItemNotFound();
        }
        return new EwsFolder(EwsFolderKey.ForOutbox(owner.Id), owner, null, null, rights, "Outbox", "outbox");
    }

    /// <summary>The root or "Top of Information Store" of a shared mailbox, with rights the union
    /// of the visible shares; not found when nothing is visible.</summary>
    private static async Task<EwsFolder> ResolveSharedRootAsync(EwsContext ctx, Principal owner, bool isMsgRoot)
    {
        // The shared root's rights are the union of all visible child folders' rights, seeded with
        // Read. For example, children holding Read and All give All; no visible children makes the
        // root not found.
        var children = await ListSharedHierarchyAsync(ctx, owner);
        if (children.Count == 0)
        {
            throw EwsError.ItemNotFound();
        }
        var merged = SharePermissions.Read;
        foreach (var (fld, _) in children)
        {
            merged |= fld.Rights;
        }
        return isMsgRoot ?
            new EwsFolder(EwsFolderKey.ForSharedMsgRoot(owner.Id), owner, null, null, merged,
                           "Top of Information Store", "msgfolderroot") :
            new EwsFolder(EwsFolderKey.ForSharedRoot(owner.Id), owner, null, null, merged, "Root", "root");
    }

    /// <summary>The EWS `msgfolderroot` hierarchy of another principal's mailbox as the actor sees
    /// it (Top of Information Store): the mail folders whose ACLs expose to them, plus the
    /// owner's shared calendars and address books. Empty when nothing is visible.</summary>
    public static async Task<List<(EwsFolder Folder, EwsFolderKey Parent)>> ListSharedHierarchyAsync(
        EwsContext ctx, Principal owner)
    {
        // Returns an empty list instead of throwing when sharing is unavailable or the owner is
        // deleted, inactive or in another tenant; ResolveSharedRootAsync turns that emptiness into
        // not-found.
        var result = new List<(EwsFolder, EwsFolderKey)>();
        var shared = ctx.OptionalService<Evribex.Server.Services.SharingService>();
        if (shared is null || owner.DeletedAtUtc is not null || !owner.IsActive
            || owner.TenantId != ctx.User.TenantId)
        {
            return result;
        }
        var msgRootKey = EwsFolderKey.ForSharedMsgRoot(owner.Id);
        await ctx.Store.EnsureDefaultMailboxesAsync(owner.Id, ctx.Ct);
        var all = await ctx.Store.ListMailboxesAsync(owner.Id, ctx.Ct);
        var visible = new List<(Mailbox M, SharePermissions Rights)>();
        foreach (var mb in all.Where(m => !IsHiddenMailbox(m)))
        {
            // Rights are checked per mailbox using its id in "D" format as the share resource, so
            // each folder carries its own effective rights.
            SharePermissions rights = await shared.GetEffectivePermissionsAsync(
                ctx.User, owner.Id, ShareResourceKind.Mailbox, mb.Id.ToString("D"), ctx.Ct);
            if (rights.HasFlag(SharePermissions.Read))
            {
                visible.Add((mb, rights));
            }
        }
        var visibleIds = visible.Select(b => b.M.Id).ToHashSet();
        foreach (var (mb, rights) in visible)
        {
            // A visible mailbox keeps its parent only if that parent is also visible; otherwise it
            // is lifted under the shared msgfolderroot. For example, a readable child of an
            // unshared parent appears at the top level, so no entry points at a folder the actor
            // cannot see.
            var mbParentKey = mb.ParentId is { } hp && visibleIds.Contains(hp)
                ? EwsFolderKey.ForMailbox(hp)
                : msgRootKey;
            result.Add((new EwsFolder(EwsFolderKey.ForMailbox(mb.Id), owner, mb, null, rights,
                MailboxDisplayName(mb), DistinguishedOf(mb)), mbParentKey));
        }

        await ctx.Store.EnsureDefaultDavCollectionsAsync(owner.Id, ctx.Ct);
        // Only calendars and address books are offered from a shared mailbox; task collections are
        // not listed here.
        foreach (var (kind, share) in new[]
                 {
                     (DavCollectionKind.Calendar, ShareResourceKind.Calendar),
                     (DavCollectionKind.AddressBook, ShareResourceKind.AddressBook),
                 })
        {
            var cols = await ctx.Store.ListDavCollectionsAsync(owner.Id, kind, ctx.Ct);
            foreach (var col in cols)
            {
                SharePermissions rights = await shared.GetEffectivePermissionsAsync(
                    ctx.User, owner.Id, share, col.Slug, ctx.Ct);
                if (!rights.HasFlag(SharePermissions.Read))
                {
                    continue;
                }
                // A shared collection with the "default" slug keeps its distinguished name, unlike
                // ForDavAsync and ListHierarchyAsync, which give one only to the actor's own
                // collections.
                var distinguished = col.Slug == "default"
                    ? kind == DavCollectionKind.Calendar ? "calendar" : "contacts"
                    : null;
                result.Add((new EwsFolder(EwsFolderKey.ForDav(owner.Id, kind, col.Slug),
                    owner, null, col, rights, col.DisplayName, distinguished), msgRootKey));
            }
        }
        return result;
    }

    /// <summary>Resolves a folder key (including foreign owners, gated by the sharing ACL); throws
    /// <see cref="EwsError"/> when absent or not visible to the actor.</summary>
    public static async Task<EwsFolder> ResolveKeyAsync(EwsContext ctx, EwsFolderKey key)
    {
        // An OwnerId of the default Guid on the root, msgfolderroot and outbox kinds means the
        // actor's own folder, the same as the actor's own id.
        switch (key.Kind)
        {
            case EwsFolderIdKind.Root:
                // key.OwnerId empty = own ipm_subtree; else a shared one
                return key.OwnerId == default || key.OwnerId == ctx.User.Id
                    ? new EwsFolder(EwsFolderKey.Root, ctx.User, null, null, SharePermissions.All, "Root", "root")
                    : await ResolveSharedRootAsync(ctx, await RequireSharedOwnerAsync(ctx, key.OwnerId), false);
            case EwsFolderIdKind.MsgFolderRoot:
                return key.OwnerId == default || key.OwnerId == ctx.User.Id
                    ? MsgRoot(ctx.User)
                    : await ResolveSharedRootAsync(ctx, await RequireSharedOwnerAsync(ctx, key.OwnerId), true);
            case EwsFolderIdKind.Outbox:
                return key.OwnerId == default || key.OwnerId == ctx.User.Id
                    ? await ResolveOutboxAsync(ctx, ctx.User)
                    : await ResolveOutboxAsync(ctx, await RequireSharedOwnerAsync(ctx, key.OwnerId));
            // Hidden mailboxes are treated as nonexistent even when addressed directly by id;
            // ownership and rights are left to ForMailboxAsync.
            case EwsFolderIdKind.Mailbox:
            {
                var mb = await ctx.Store.GetMailboxByIdAsync(key.MailboxId, ctx.Ct);
                if (mb is null || IsHiddenMailbox(mb))
                {
                    throw EwsError.FolderNotFound();
                }
                return await ForMailboxAsync(ctx, mb);
            }
            case EwsFolderIdKind.ArchiveRoot:
            case EwsFolderIdKind.ArchiveMsgFolderRoot:
            {
                var af = await EwsArchive.ResolveRootAsync(ctx, key);
                return af;
            }
            case EwsFolderIdKind.PublicFoldersRoot:
            {
                var pf = await EwsArchive.ResolvePublicRootAsync(ctx, key.OwnerId);
                return pf;
            }
            // Every kind not listed above is treated as a DAV collection key.
            default:
            {
                var dav = await ForDavAsync(ctx, key);
                return dav;
            }
        }
    }

    /// <summary>Loads a shared-mailbox owner for key/ID resolution (the MsgRoot and Outbox keys),
    /// gated like a `DistinguishedFolderId`/`Mailbox` EmailAddress.</summary>
    private static async Task<Principal> RequireSharedOwnerAsync(EwsContext ctx, System.Guid ownerId)
    {
        // Applies the same owner checks as ResolveMailboxOwnerAsync, but looks the principal up by
        // id instead of by address.
        var p = await ctx.Store.GetPrincipalByIdAsync(ownerId, ctx.Ct);
        if (p is null || p.DeletedAtUtc is not null || !p.IsActive || p.TenantId != ctx.User.TenantId)
        {
            throw new EwsError("ErrorNonExistentMailbox", "No mailbox with such guid.");
        }
        return p;
    }

    /// <summary>Maps a mailbox (own or shared with the actor) to an EWS folder.</summary>
    public static async Task<EwsFolder> ForMailboxAsync(EwsContext ctx, Mailbox mb)
    {
        // The actor's own mailbox gets full rights with no sharing lookup.
        if (mb.PrincipalId == ctx.User.Id)
        {
            return new EwsFolder(EwsFolderKey.ForMailbox(mb.Id), ctx.User, mb, null, SharePermissions.All,
                MailboxDisplayName(mb), DistinguishedOf(mb));
        }
        var owner = await ctx.Store.GetPrincipalByIdAsync(mb.PrincipalId, ctx.Ct);
        // A missing, deleted or other-tenant owner hides the folder (FolderNotFound), while a
        // visible owner without Read rights gives AccessDenied.
        if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != ctx.User.TenantId)
        {
            throw EwsError.FolderNotFound();
        }
        var svc = ctx.OptionalService<Evribex.Server.Services.SharingService>();
        SharePermissions rights =
            svc is null ? SharePermissions.None
                : await svc.GetEffectivePermissionsAsync(ctx.User, owner.Id, ShareResourceKind.Mailbox,
                    mb.Id.ToString("D"), ctx.Ct);
        if (!rights.HasFlag(SharePermissions.Read))
        {
            throw EwsError.AccessDenied();
        }
        return new EwsFolder(EwsFolderKey.ForMailbox(mb.Id), owner, mb, null, rights, MailboxDisplayName(mb),
            DistinguishedOf(mb));
    }

    /// <summary>Loads and rights-checks a DAV-backed collection addressed by key.</summary>
    private static async Task<EwsFolder> ForDavAsync(EwsContext ctx, EwsFolderKey key)
    {
        Principal? owner;
        SharePermissions rights;
        // Rights are settled before the collection is loaded, so a foreign collection the actor
        // may not read fails with AccessDenied even if it does not exist.
        if (key.OwnerId == ctx.User.Id)
        {
            owner = ctx.User;
            rights = SharePermissions.All;
        }
        else
        {
            owner = await ctx.Store.GetPrincipalByIdAsync(key.OwnerId, ctx.Ct);
            if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != ctx.User.TenantId)
            {
                throw EwsError.FolderNotFound();
            }
            var svc = ctx.OptionalService<Evribex.Server.Services.SharingService>();
            // Only calendars and address books have a share resource kind; any other DAV kind gets
            // None rights for a foreign owner and is therefore denied.
            ShareResourceKind? share = key.DavKind switch
            {
                DavCollectionKind.Calendar => ShareResourceKind.Calendar,
                DavCollectionKind.AddressBook => ShareResourceKind.AddressBook,
                _ => null,
            };
            rights = share is not null && svc is not null
                ? await svc.GetEffectivePermissionsAsync(ctx.User, owner.Id, share.Value, key.Slug, ctx.Ct)
                : SharePermissions.None;
            if (!rights.HasFlag(SharePermissions.Read))
            {
                throw EwsError.AccessDenied();
            }
        }
        // The collection is looked up by owner, kind and slug; a missing one is FolderNotFound for
        // both own and shared keys.
        var col = await ctx.Store.GetDavCollectionBySlugAsync(owner.Id, key.DavKind, key.Slug, ctx.Ct)
                  ?? throw EwsError.FolderNotFound();
        // Distinguished names are given only to the actor's own "default" collections.
        string? distinguished = owner.Id == ctx.User.Id && key.Slug == "default"
            ? key.DavKind switch { DavCollectionKind.Calendar => "calendar", DavCollectionKind.AddressBook => "contacts", DavCollectionKind.Tasks => "tasks", _ => null }
            : null;
        // A foreign collection's display name gets the owner's display name in parentheses, for
        // example "Calendar (owner name)", so it can be told apart from the actor's own.
        string display = owner.Id == ctx.User.Id
            ? col.DisplayName
            : $"{col.DisplayName} ({Evribex.Server.Services.SharingService.DisplayNameOf(owner)})";
        return new EwsFolder(key, owner, null, col, rights, display, distinguished);
    }

    /// <summary>The actor's full folder hierarchy in answer order: every own mailbox, then the
    /// actor's DAV collections, then the calendars shared with the actor.</summary>
    public static async Task<List<(EwsFolder Folder, EwsFolderKey Parent)>> ListHierarchyAsync(EwsContext ctx)
    {
        // Both default sets are created before listing, so a new principal's hierarchy already
        // contains the inbox, calendar and the rest.
        await ctx.Store.EnsureDefaultMailboxesAsync(ctx.User.Id, ctx.Ct);
        await ctx.Store.EnsureDefaultDavCollectionsAsync(ctx.User.Id, ctx.Ct);
        var result = new List<(EwsFolder, EwsFolderKey)>();
        var all = await ctx.Store.ListMailboxesAsync(ctx.User.Id, ctx.Ct);
        // Hide internal mailboxes (the IMAP-notes mirror, soft-deleted placeholders).
        var mailboxes = all.Where(m => !IsHiddenMailbox(m)).ToList();
        var mailboxIds = mailboxes.Select(b => b.Id).ToHashSet();
        foreach (var mb in mailboxes)
        {
            // A parent that is missing or hidden makes the mailbox a direct child of
            // msgfolderroot, which keeps the returned tree connected.
            var mbParent = mb.ParentId is { } p && mailboxIds.Contains(p)
                ? EwsFolderKey.ForMailbox(p)
                : EwsFolderKey.MsgRoot;
            result.Add((new EwsFolder(EwsFolderKey.ForMailbox(mb.Id), ctx.User, mb, null, SharePermissions.All,
                MailboxDisplayName(mb), DistinguishedOf(mb)), mbParent));
        }
        // The actor's collections are listed in this fixed kind order, all under msgfolderroot
        // with full rights; a "default" slug gets the matching distinguished name.
        foreach (var kind in new[] { DavCollectionKind.Calendar, DavCollectionKind.AddressBook, DavCollectionKind.Tasks })
        {
            var cols = await ctx.Store.ListDavCollectionsAsync(ctx.User.Id, kind, ctx.Ct);
            foreach (var col in cols)
            {
                var distinguished = col.Slug == "default"
                    ? kind switch { DavCollectionKind.Calendar => "calendar", DavCollectionKind.AddressBook => "contacts", _ => "tasks" }
                    : null;
                result.Add((new EwsFolder(EwsFolderKey.ForDav(ctx.User.Id, kind, col.Slug), ctx.User, null, col,
                    SharePermissions.All, col.DisplayName, distinguished), EwsFolderKey.MsgRoot));
            }
        }

        // calendars of other owners shared with the actor, under msgfolderroot
        if (ctx.SharedCalendars is { } shared)
        {
            foreach (var share in await shared.ListAsync(ctx.User, ctx.Ct))
            {
                if (share.Access.CanRead)
                {
                    var key = EwsFolderKey.ForDav(share.Access.Owner.Id, DavCollectionKind.Calendar, share.Access.Col.Slug);
                    result.Add((new EwsFolder(key, share.Access.Owner, null, share.Access.Col, share.Access.Rights,
                        share.DisplayName, null), EwsFolderKey.MsgRoot));
                }
            }
        }
        return result;
    }

    // ---- counts ----

    /// <summary>(TotalCount, UnreadCount) — UnreadCount is meaningful for mailboxes; DAV folders return 0.</summary>
    public static async Task<(int Total, int Unread)> CountsAsync(EwsContext ctx, EwsFolder f)
    {
        // Loads the whole message list and counts it; unread means the Seen flag is not set.
        if (f.Mailbox is { } mb)
        {
            var msgs = await ctx.Store.ListMessagesInMailboxAsync(mb.Id, false, ctx.Ct);
            return (msgs.Count, msgs.Count(m => !m.Flags.HasFlag(MessageFlags.Seen)));
        }
        if (f.Collection is { } col)
        {
            // DAV collections count their items but always report zero unread.
            var items = await ctx.Store.ListDavItemsAsync(col.Id, includeDeleted: false, ctx.Ct);
            return (items.Count, 0);
        }
        return (0, 0);
    }

    // ---- XML ----

    public static async Task<System.Xml.Linq.XElement> ToXmlAsync(EwsContext ctx, EwsFolder f, EwsFolderKey? parent,
        int childCount, bool withCounts = true)
    {
        // When withCounts is false the store is not queried and both counts are written as 0.
        var (total, unread) = withCounts ? await CountsAsync(ctx, f) : (0, 0);
        var el = new System.Xml.Linq.XElement(T + f.ElementName,
            new System.Xml.Linq.XElement(T + "FolderId",
                new System.Xml.Linq.XAttribute("Id", f.Id),
                new System.Xml.Linq.XAttribute("ChangeKey", FolderChangeKey(f))));
        if (parent is not null)
        {
            el.Add(new System.Xml.Linq.XElement(T + "ParentFolderId",
                new System.Xml.Linq.XAttribute("Id", EwsIds.FolderId(parent))));
        }
        if (f.FolderClass.Length > 0)
        {
            el.Add(new System.Xml.Linq.XElement(T + "FolderClass", f.FolderClass));
        }
        el.Add(new System.Xml.Linq.XElement(T + "DisplayName", EwsXml.Sanitize(f.DisplayName)));
        el.Add(new System.Xml.Linq.XElement(T + "TotalCount", total.ToString(CultureInfo.InvariantCulture)));
        el.Add(new System.Xml.Linq.XElement(T + "ChildFolderCount", childCount.ToString(CultureInfo.InvariantCulture)));
        el.Add(new System.Xml.Linq.XElement(T + "EffectiveRights",
            new System.Xml.Linq.XElement(T + "CreateAssociated", EwsXml.FormatBool(f.CanWrite)),
            new System.Xml.Linq.XElement(T + "CreateContents", EwsXml.FormatBool(f.CanWrite)),
            new System.Xml.Linq.XElement(T + "CreateHierarchy",
                EwsXml.FormatBool(f.CanWrite && f.Key.Kind is EwsFolderIdKind.MsgFolderRoot or EwsFolderIdKind.Mailbox
                                  && (f.IsPublicFolder || CanChangeHierarchy(ctx, f, EwsHierarchyChange.Create)))),
            new System.Xml.Linq.XElement(T + "Delete", EwsXml.FormatBool(f.CanDelete && f.Distinguished == null)),
            new System.Xml.Linq.XElement(T + "Modify", EwsXml.FormatBool(f.CanWrite)),
            new System.Xml.Linq.XElement(T + "Read", EwsXml.FormatBool(f.CanRead))));
        // UnreadCount is emitted only for the plain "Folder" element name.
        if (f.ElementName == "Folder")
        {
            el.Add(new System.Xml.Linq.XElement(T + "UnreadCount", unread.ToString(CultureInfo.InvariantCulture)));
        }
        return el;
    }

    /// <summary>ChangeKey = `fck:` + hash of (DisplayName, parent mailbox id, FolderClass). It changes
    /// whenever the folder is renamed, re-parented or its folder class changes.</summary>
    public static string FolderChangeKey(EwsFolder f)
    {
        // Any change to the display name, the mailbox's parent id in "N" format, or the folder
        // class changes the key. DAV folders have no Mailbox, so their parent part is always
        // empty.
        var raw = "fck:" + EwsHierarchySyncState.Hash(
            f.DisplayName,
            f.Mailbox?.ParentId?.ToString("N") ?? string.Empty,
            f.FolderClass);
        return EwsIds.Encode(raw);
    }

    /// <summary>Top-level folder shape: returns the folder unchanged when no property restriction applies.</summary>
    public static System.Xml.Linq.XElement Shape(System.Xml.Linq.XElement folder, System.Xml.Linq.XElement? shape)
    {
        // Filters the rendered folder's child elements to the names EwsShape.Wanted returns; the
        // rebuilt element keeps the original name and only those children.
        var wanted = EwsShape.Wanted(shape,
            new[] { "FolderId", "DisplayName", "TotalCount", "ChildFolderCount", "UnreadCount" },
            new[] { "FolderId" });
        if (wanted is null)
        {
            return folder;
        }
        return new System.Xml.Linq.XElement(folder.Name,
            folder.Elements().Where(e => wanted.Contains(e.Name.LocalName)));
    }
}
