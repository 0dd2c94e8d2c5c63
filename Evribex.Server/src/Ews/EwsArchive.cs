using System.Xml.Linq;
using Evribex.Core.Domain;
using Evribex.Protocols.Ews;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;

namespace Evribex.Server.Ews;

/// <summary>The EWS online-archive surface. It covers the archive distinguished
/// folder ids and the archive-catalog opcodes (<c>GetUserRetentionPolicyTags</c>
/// and <c>ArchiveItem</c>). It also covers the standard folders below the
/// non-addressable archive root and the public-folder hierarchy.</summary>
public static class EwsArchive
{
    private static readonly XNamespace T = EwsXml.T;
    private static readonly XNamespace M = EwsXml.M;

    /// <summary>The fixed archive mail-folder DistinguishedFolderIds → the
    /// provisioned special-use role (<c>archiveinbox</c> → Inbox,
    /// <c>archivedeleteditems</c> → Trash).</summary>
    private static readonly Dictionary<string, SpecialUseFolder> ArchiveMail =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["archiveinbox"]          = SpecialUseFolder.Inbox,
            ["archivedeleteditems"]   = SpecialUseFolder.Trash,
        };

    /// <summary>True for the archive distinguished folder ids.</summary>
    public static bool IsArchiveDistinguished(string id) =>
        id.Equals("archiveroot", StringComparison.OrdinalIgnoreCase)
            || id.Equals("archivemsgfolderroot", StringComparison.OrdinalIgnoreCase)
            || ArchiveMail.ContainsKey(id);

    // -- resolution -----------------------------------------------------

    /// <summary>The owner's archive (created on demand) or
    /// <c>ErrorArchiveMailboxNotEnabled</c>.</summary>
    private static async Task<Principal> ArchiveOfAsync(EwsContext ctx, Principal owner) =>
        await (ctx.OptionalService<OnlineArchiveService>()
                ?? throw new EwsError("ErrorArchiveMailboxNotEnabled",
                    "The archive mailbox is not enabled for this user."))
            .GetArchiveAsync(owner, create: true, ctx.Ct)
            ?? throw new EwsError("ErrorArchiveMailboxNotEnabled",
                "The archive mailbox is not enabled for this user.");

    /// <summary>Resolves an archive DistinguishedFolderId. A mail id
    /// resolves to the provisioned system mailbox (its own <c>mailbox/{id}</c>
    /// key); the wrapper ids resolve to their archive-store roots.</summary>
    public static async Task<EwsFolder> ResolveDistinguishedAsync(
        EwsContext ctx, Principal owner, string id)
    {
        // This may create the archive as a side effect of resolving any archive id.
        Principal archive = await ArchiveOfAsync(ctx, owner);
        // The id must already have passed IsArchiveDistinguished. Any non-mail id other than
        // archiveroot resolves to the message root.
        if (ArchiveMail.TryGetValue(id, out SpecialUseFolder use))
        {
            // Make sure the default mailboxes exist before looking one up.
            await ctx.Store.EnsureDefaultMailboxesAsync(archive.Id, ctx.Ct);
            var mailboxes = await ctx.Store.ListMailboxesAsync(archive.Id, ctx.Ct);
            // The first non-hidden mailbox with the matching special use wins.
            Mailbox mb = mailboxes.FirstOrDefault(
                m => m.SpecialUse == use && !EwsFolders.IsHiddenMailbox(m))
                ?? throw EwsError.FolderNotFound();
            return await EwsFolders.ForMailboxAsync(ctx, mb);
        }
        return await ResolveRootAsync(ctx, id.Equals("archiveroot", StringComparison.OrdinalIgnoreCase)
            ? EwsFolderKey.ForArchiveRoot(archive.Id)
            : EwsFolderKey.ForArchiveMsgRoot(archive.Id));
    }

    /// <summary>A root folder of an archive store, checked against the caller's
    /// effective rights on that store.</summary>
    public static async Task<EwsFolder> ResolveRootAsync(EwsContext ctx, EwsFolderKey key)
    {
        // Anything but an undeleted archive principal reports FolderNotFound, so these keys cannot
        // reach other stores.
        Principal archive = await ctx.Store.GetPrincipalByIdAsync(key.OwnerId, ctx.Ct);
        if (archive is not { Type: PrincipalType.Archive, DeletedAtUtc: null })
            throw EwsError.FolderNotFound();
        SharingService sharing = ctx.OptionalService<SharingService>();
        // Without a SharingService the caller gets FullControl. Otherwise the rights are the
        // caller's store-wide ("*") data-store rights on the archive.
        SharePermissions rights = sharing is null ? SharePermissions.FullControl
            : await sharing.GetEffectivePermissionsAsync(ctx.User, archive.Id,
                ShareResourceKind.Mailbox, "*", ctx.Ct);
        // Read is required to see the root. The full rights value is carried on the folder.
        if (!rights.HasFlag(SharePermissions.Read))
            throw EwsError.AccessDenied();
        // The outer root is named "Root". The message root takes the archive's display name.
        return key.Kind == EwsFolderIdKind.ArchiveRoot
            ? new EwsFolder(key, archive, null, null, rights, "Root", "archiveroot")
            : new EwsFolder(key, archive, null, null, rights, archive.DisplayName, "archivemsgfolderroot");
    }

    /// <summary>Everything under an archive store's message root: every
    /// non-hidden provisioned mailbox, parented to its parent mailbox when that
    /// is listed, else to the message root. Every folder carries
    /// <paramref name="rights"/>.</summary>
    public static async Task<List<(EwsFolder Folder, EwsFolderKey Parent)>> ListArchiveHierarchyAsync(
        EwsContext ctx, Principal archive, SharePermissions rights)
    {
        // Defaults are provisioned first, so a new archive lists its standard folders.
        await ctx.Store.EnsureDefaultMailboxesAsync(archive.Id, ctx.Ct);
        var all = (await ctx.Store.ListMailboxesAsync(archive.Id, ctx.Ct))
            .Where(m => !EwsFolders.IsHiddenMailbox(m)).ToList();
        // Hidden mailboxes are left out of this set, so a child of a hidden mailbox is reparented
        // to the message root instead of to a folder the client never receives.
        var ids = all.Select(b => b.Id).ToHashSet();
        EwsFolderKey root = EwsFolderKey.ForArchiveMsgRoot(archive.Id);
        return all.Select(mb => (
                new EwsFolder(EwsFolderKey.ForMailbox(mb.Id), archive, mb, null, rights,
                    EwsFolders.MailboxDisplayName(mb)),
                mb.ParentId is { } p && ids.Contains(p) ? EwsFolderKey.ForMailbox(p) : root))
            .ToList();
    }

    /// <summary>The full hierarchy owned by <paramref name="f"/>'s owner: the
    /// public-folder hierarchy, an archive store's hierarchy, else own
    /// (<paramref name="own"/>) or shared hierarchy.</summary>
    public static async Task<List<(EwsFolder Folder, EwsFolderKey Parent)>> HierarchyForAsync(
        EwsContext ctx, EwsFolder f, List<(EwsFolder, EwsFolderKey)> own) =>
        f.Owner.Type == PrincipalType.PublicFolder ? await ListPublicHierarchyAsync(ctx, f.Owner)
        : f.Owner.Type == PrincipalType.Archive ? await ListArchiveHierarchyAsync(ctx, f.Owner, f.Rights)
        : !f.IsOwn(ctx.User) ? await EwsFolders.ListSharedHierarchyAsync(ctx, f.Owner)
        : own;

    /// <summary>The synthetic public-folder root.
    /// <paramref name="storeId"/> null = the tenant's public-folder store.
    /// ErrorFolderNotFound for a missing store or another tenant's.</summary>
    public static async Task<EwsFolder> ResolvePublicRootAsync(
        EwsContext ctx, Guid? storeId)
    {
        PublicFolderService svc = ctx.OptionalService<PublicFolderService>()
            ?? throw EwsError.FolderNotFound();
        // An explicit store id wins. Otherwise the caller's tenant store is used, and a tenant
        // without one gets ErrorNoPublicFolderReplicaAvailable.
        Guid sid = storeId ?? svc.StoreIdOf(ctx.User.TenantId)
            ?? throw new EwsError("ErrorNoPublicFolderReplicaAvailable",
                "There are no public folders for this organization.");
        Principal store = await ctx.Store.GetPrincipalByIdAsync(sid, ctx.Ct);
        // The tenant check also applies to an explicit store id, so another tenant's store looks
        // the same as a missing one.
        if (store is not { Type: PrincipalType.PublicFolder } || store.TenantId != ctx.User.TenantId)
            throw EwsError.FolderNotFound();
        return new EwsFolder(EwsFolderKey.ForPublicRoot(store.Id), store, null, null,
            SharePermissions.Read, "Public Folders", "publicfoldersroot");
    }

    /// <summary>Everything under the public-folder root, per
    /// <c>PublicFolderService.ListVisibleAsync</c>: keys = mailbox key when linked,
    /// else a collection key by (type, slug). Rights follow each folder's role;
    /// the synthetic root is the parent of every top-level entry.</summary>
    public static async Task<List<(EwsFolder Folder, EwsFolderKey Parent)>> ListPublicHierarchyAsync(
        EwsContext ctx, Principal store)
    {
        var result = new List<(EwsFolder, EwsFolderKey)>();
        PublicFolderService svc = ctx.OptionalService<PublicFolderService>();
        if (svc is null) return result;
        var visible = await svc.ListVisibleAsync(ctx.User, ctx.Ct);
        var keys = new Dictionary<Guid, EwsFolderKey>();
        // Keys for every visible entry are built before the main loop, so a child finds its
        // parent's key in any order. An unknown type gets the Notes kind, and a missing slug
        // becomes an empty slug.
        foreach (var (f, _) in visible) keys[f.Id] = KeyOf(store, f);
        EwsFolderKey root = EwsFolderKey.ForPublicRoot(store.Id);
        foreach (var (f, role) in visible)
        {
            // Rights come from each entry's role, not from the store-wide Read on the root.
            SharePermissions rights = PublicFolderService.RightsOf(role);
            Mailbox mb = f.MailboxId is { } mid
                ? await ctx.Store.GetMailboxByIdAsync(mid, ctx.Ct) : null;
            EwsFolderKey key = keys[f.Id];
            DavCollection col = null;
            // Only DAV-keyed entries look up a collection. Mailbox-keyed entries rely on the
            // mailbox.
            if (key.Kind == EwsFolderIdKind.Dav)
                col = await ctx.Store.GetDavCollectionBySlugAsync(store.Id,
                    key.DavKind, key.Slug, ctx.Ct);
            if (mb is null && col is null) continue;   // no backing folder
            // An entry whose parent is not visible (or has no key) hangs directly under the
            // synthetic root, so the tree never points at an unlisted folder.
            result.Add((new EwsFolder(key, store, mb, col, rights, f.Name),
                f.ParentId is { } p && keys.TryGetValue(p, out EwsFolderKey pk) ? pk : root));
        }
        return result;
    }

    /// <summary>Stable EWS id per public-folder entry: a mail folder's
    /// own <c>mailbox/{id}</c> key; a calendar/contacts/tasks/notes folder's
    /// <c>dav/{principalId}/{kind}/{slug}</c> key (its type → DAV kind).</summary>
    private static EwsFolderKey KeyOf(Principal store, PublicFolderRecord f) =>
        f.MailboxId is { } id ? EwsFolderKey.ForMailbox(id)
        : EwsFolderKey.ForDav(store.Id, f.Type switch
            {
                "calendar" => DavCollectionKind.Calendar,
                "contacts" => DavCollectionKind.AddressBook,
                "tasks" => DavCollectionKind.Tasks,
                _ => DavCollectionKind.Notes,
            }, f.DavSlug ?? string.Empty);

    // -- opcodes ---------------------------------------------------------

    /// <summary>GetUserRetentionPolicyTags: the retention tags of the caller's
    /// archive configuration, localized to German when the request asks for
    /// it.</summary>
    public static Task<XElement> GetUserRetentionPolicyTagsAsync(
        EwsContext ctx, XElement req)
    {
        ArchiveConfig config = ctx.OptionalService<OnlineArchiveService>()?.GetConfig(ctx.User);
        // Only the start of the header is checked. "de-CH,en" gives German, but "en,de" does not.
        bool de = ctx.Http.Request.Headers.AcceptLanguage.ToString()
            .StartsWith("de", StringComparison.OrdinalIgnoreCase);
        // The config is null when no archive service is registered. A tag with no Days gets no
        // RetentionPeriod and the action "None". Otherwise the action is MoveToArchive for archive
        // tags and DeleteAndAllowRecovery for the rest.
        var tags = MapiRetentionTags.TagsOf(config, de, true);
        // Body only; the caller wraps it in the SOAP envelope.
        return Task.FromResult(new XElement(
            M + "GetUserRetentionPolicyTagsResponse",
            new XAttribute("ResponseClass", "Success"),
            new XElement(M + "ResponseCode", "NoError"),
            new XElement(M + "RetentionPolicyTags",
                tags.Select(t =>
                    new XElement(T + "RetentionPolicyTag",
                        new XElement(T + "DisplayName", t.Name),
                        new XElement(T + "RetentionId", t.Id.ToString("D")),
                        t.Days is null ? null : new XElement(T + "RetentionPeriod", t.Days),
                        new XElement(T + "Type", t.Type),
                        new XElement(T + "RetentionAction", t.Days is null ? "None"
                            : t.IsArchive ? "MoveToArchive" : "DeleteAndAllowRecovery"),
                        new XElement(T + "Description", t.Comment),
                        new XElement(T + "IsVisible", t.IsVisible ? "true" : "false"),
                        // No opt-in support: always reported as not opted into.
                        new XElement(T + "OptedInto", "false"),
                        new XElement(T + "IsArchive", t.IsArchive ? "true" : "false"))))));
    }

    /// <summary>ArchiveItem: move listed messages into the caller's archive.
    /// Each item gets its own response message; the shared service owns the
    /// move and the quota semantics.</summary>
    public static async Task<XElement> ArchiveItemAsync(EwsContext ctx, XElement req)
    {
        OnlineArchiveService svc = ctx.OptionalService<OnlineArchiveService>();
        // If the archive cannot be resolved, the request gets a single error instead of one
        // message per item. Resolving creates the archive if it is missing.
        if (svc is null || await svc.GetArchiveAsync(ctx.User, create: true, ctx.Ct) is null)
            return EwsSoap.Response("ArchiveItem", new[]
            {
                EwsSoap.Error("ArchiveItem", "ErrorArchiveMailboxNotEnabled",
                    "The archive mailbox is not enabled for this user."),
            });
        var messages = new List<XElement>();
        // A request without ItemIds yields a response with no messages.
        foreach (var tok in EwsXml.Child(req, "ItemIds")?.Elements()
            ?? Array.Empty<XElement>())
        {
            // Only EwsError is caught per item. Any other exception escapes the loop and fails the
            // whole request.
            try
            {
                EwsResolvedItem r = await EwsItems.ResolveAsync(ctx, tok);
                if (r.Message == null)
                    throw new EwsError("ErrorInvalidOperation",
                        "Only mail items can be archived.");
                // Items in another principal's mailbox are refused even when the caller can read
                // them.
                if (r.Message.PrincipalId != ctx.User.Id)
                    throw EwsError.AccessDenied();          // own mailbox only
                ArchiveResult result = await svc.ArchiveMessageAsync(
                    ctx.User, r.Message.Id, ctx.Ct);
                // A result that reports Ok but has no moved message also counts as a failure.
                // Error codes other than the two known ones map to ItemNotFound.
                if (!result.Ok || result.Moved == null)
                    throw result.Error switch
                    {
                        "ARCHIVE_QUOTA" => new EwsError(
                            "ErrorQuotaExceeded", "The archive mailbox is full."),
                        "ARCHIVE_DISABLED" => new EwsError(
                            "ErrorArchiveMailboxNotEnabled",
                            "The archive mailbox is not enabled for this user."),
                        _ => EwsError.ItemNotFound(),
                    };
                // The returned ItemId and ChangeKey describe the moved copy, built from its new id
                // and ModSeq.
                messages.Add(EwsSoap.Success("ArchiveItem",
                    new XElement(M + "Items",
                        new XElement(T + "Message",
                            new XElement(T + "ItemId",
                                new XAttribute("Id", EwsIds.ItemId(
                                    EwsItemKey.ForMessage(result.Moved.Id))),
                                new XAttribute("ChangeKey",
                                    EwsIds.ChangeKey(result.Moved.ModSeq)))))));
            }
            catch (EwsError e)
            {
                messages.Add(EwsSoap.FromError("ArchiveItem", e));
            }
        }
        // Response messages follow the order of ItemIds, one per element, so the client can match
        // them by position.
        return EwsSoap.Response("ArchiveItem", messages);
    }
}
