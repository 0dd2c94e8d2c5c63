/*
 * Serves the EWS folder operations by resolving each folder id in a request through EwsFolders,
 * checking the rights of the resolved EwsFolder, and then changing mailboxes, DAV collections or
 * public folders in the store. Read operations build on a list of folder/parent pairs, usually the
 * user's own hierarchy, which EwsArchive.HierarchyForAsync may replace with a scoped tree for the
 * folder being asked about; parents and child counts are derived from that list. Each id gets its
 * own try block, so an EwsError becomes an error message for that item and the rest of the batch
 * goes on. CreateFolder and MoveFolder resolve their parent or target once, and if that fails the
 * whole request fails. Changes to DAV collections are announced on the bus with
 * GroupwareChangedEvent.
 */
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Ews;
using Evribex.Protocols.Mapi;
using Evribex.Server.Services;

namespace Evribex.Server.Ews;

/// <summary><c>GetFolder</c>, <c>FindFolder</c>,
/// <c>SyncFolderHierarchy</c>, <c>Create/Update/Delete/MoveFolder</c> and <c>EmptyFolder</c>. Mailbox folders
/// are the datastore's IMAP tree. Calendars, address books and task collections are WebDAV collections; webmail
/// manages their sharing, while Exchange clients can create and rename them through the same EWS folder model.</summary>
public static class EwsFolderOperations
{
    private static readonly XNamespace T = EwsXml.T, M = EwsXml.M;

    /// <summary>
    /// Returns one response message per requested id, in request order. The hierarchy is listed
    /// once and reused for every id, while the scoped view is recomputed for each folder.
    /// </summary>
    public static async Task<XElement> GetFolderAsync(EwsContext ctx, XElement req)
    {
        // The shape element is passed to EwsFolders.Shape unchanged for each folder; a null shape
        // is handled there.
        var shape = EwsXml.Child(req, "FolderShape");
        // The user's own folder tree, as pairs of folder and parent key, built before the loop so
        // that each id does not list the store again.
        var hierarchy = await EwsFolders.ListHierarchyAsync(ctx);
        var messages = new List<XElement>();
        // A missing FolderIds element gives an empty loop, and the response then carries no
        // messages at all.
        foreach (var d in EwsXml.Child(req, "FolderIds")?.Elements() ?? [])
        {
            try
            {
                var f = await EwsFolders.ResolveAsync(ctx, d);
                // Replaces the own tree with the one the folder belongs to, for example an
                // archive, so that parent and child lookups below search the right set of folders.
                var h = await EwsArchive.HierarchyForAsync(ctx, f, hierarchy);
                var parent = ParentOf(f, h);
                // The child count is the number of entries in the scoped tree whose parent key
                // equals this folder's key; for the Root kind it is always zero, see ChildrenOf.
                var childCount = ChildrenOf(f.Key, h).Count();
                var xml = await EwsFolders.ToXmlAsync(ctx, f, parent, childCount);
                messages.Add(EwsSoap.Success("GetFolder", new XElement(M + "Folders", EwsFolders.Shape(xml, shape))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("GetFolder", e)); }
        }
        return EwsSoap.Response("GetFolder", messages);
    }

    /// <summary>The parent key of a resolved folder. Mail folders carry their parent on its row; everything
    /// else is determined by its kind (under the mail root or under the shared root).</summary>
    private static EwsFolderKey? ParentOf(EwsFolder f, List<(EwsFolder F, EwsFolderKey? Parent)> hierarchy)
        => f.Key.Kind switch
        {
            EwsFolderIdKind.Root => null,
            EwsFolderIdKind.MsgFolderRoot => f.Key.OwnerId == default
                ? EwsFolderKey.Root : EwsFolderKey.ForSharedRoot(f.Key.OwnerId),
            EwsFolderIdKind.Dav => f.Key.OwnerId == default
                ? EwsFolderKey.MsgRoot : EwsFolderKey.ForSharedMsgRoot(f.Key.OwnerId),
            EwsFolderIdKind.ArchiveRoot or EwsFolderIdKind.PublicFoldersRoot => null,
            EwsFolderIdKind.ArchiveMsgFolderRoot => EwsFolderKey.ForArchiveRoot(f.Key.OwnerId),
            _ => hierarchy.FirstOrDefault(h => h.F.Key == f.Key).Parent ?? EwsFolderKey.MsgRoot
        };

    /// <summary>
    /// Gives the direct children only, by parent key equality. Root always gets an empty sequence,
    /// so any folder of the Root kind reports zero children even though FindFolder lists the
    /// message root below it.
    /// </summary>
    private static IEnumerable<(EwsFolder F, EwsFolderKey? Parent)> ChildrenOf(
        EwsFolderKey key, List<(EwsFolder F, EwsFolderKey? Parent)> hierarchy)
        => key.Kind == EwsFolderIdKind.Root ? []
            : hierarchy.Where(h => h.Parent == key);

    /// <summary>
    /// Lists the folders below each parent id. Shallow traversal returns direct children; when
    /// Traversal is "Deep", the whole subtree below the parent is returned. The optional
    /// Restriction then filters the built folder XML.
    /// </summary>
    public static async Task<XElement> FindFolderAsync(EwsContext ctx, XElement req)
    {
        var shape = EwsXml.Child(req, "FolderShape");
        // Any Traversal value other than the exact string "Deep", including a missing attribute,
        // means shallow.
        var deep = EwsXml.Attr(req, "Traversal") == "Deep";
        var hierarchy = await EwsFolders.ListHierarchyAsync(ctx);
        var messages = new List<XElement>();
        foreach (var d in EwsXml.Child(req, "ParentFolderIds")?.Elements() ?? [])
        {
            try
            {
                var parent = await EwsFolders.ResolveAsync(ctx, d);
                // Folders of another principal may be listed below only when they are root-like
                // kinds, a mailbox folder, or a folder whose owner is a public folder principal.
                // Any other foreign parent gets an empty, successful result and not an error.
                var sharedReadable = parent.IsOwn(ctx.User)
                    || parent.Key.Kind is EwsFolderIdKind.Root or EwsFolderIdKind.MsgFolderRoot or EwsFolderIdKind.Mailbox
                        or EwsFolderIdKind.ArchiveRoot or EwsFolderIdKind.ArchiveMsgFolderRoot or EwsFolderIdKind.PublicFoldersRoot
                    || parent.Owner.Type == PrincipalType.PublicFolder;
                // Gives an empty RootFolder with TotalItemsInView 0, so the client sees success
                // with no children.
                if (!sharedReadable) { messages.Add(RootFolder("FindFolder", [])); continue; }

                var found = new List<(EwsFolder, EwsFolderKey?)>();
                // Keeps the own tree so that it can be put back at the end of this iteration; the
                // scoped tree below replaces hierarchy only while this parent is handled.
                var own = hierarchy;
                hierarchy = await EwsArchive.HierarchyForAsync(ctx, parent, own);
                if (parent.Key.Kind == EwsFolderIdKind.ArchiveRoot)
                {
                    // The archive root has one synthetic child, the archive's message folder root.
                    // Shallow traversal returns just that folder; deep traversal adds every entry
                    // of the archive tree.
                    var archiveMessages = await EwsFolders.ResolveKeyAsync(
                        ctx, EwsFolderKey.ForArchiveMsgRoot(parent.Key.OwnerId));
                    found.Add((archiveMessages, parent.Key));
                    if (deep) found.AddRange(hierarchy);
                }
                else if (parent.Key.Kind == EwsFolderIdKind.Root)
                {
                    // For the top Root, the single child is the message folder root, the user's
                    // own one or the shared one of the owner when OwnerId is set. Deep traversal
                    // then adds the whole scoped tree.
                    var calendars = parent.Key.OwnerId == default
                        ? EwsFolderKey.MsgRoot : EwsFolderKey.ForSharedMsgRoot(parent.Key.OwnerId);
                    var calendarFolder = await EwsFolders.ResolveKeyAsync(ctx, calendars);
                    found.Add((calendarFolder, parent.Key));
                    if (deep) found.AddRange(hierarchy);
                }
                else Collect(parent.Key, hierarchy, deep, found);
                var list = new List<XElement>();
                foreach (var (f, p) in found)
                {
                    // Each folder's child count comes from the same scoped tree, so the counts
                    // match what a deeper FindFolder on that folder would return.
                    var xml = await EwsFolders.ToXmlAsync(ctx, f, p, ChildrenOf(f.Key, hierarchy).Count());
                    // The restriction is evaluated server-side against the folder's properties.
                    if (EwsRestriction.Matches(EwsXml.Child(req, "Restriction"), field => EwsItems.PropertyOf(xml, field)))
                        list.Add(EwsFolders.Shape(xml, shape));
                }
                // TotalItemsInView counts only the folders left after the restriction.
                messages.Add(RootFolder("FindFolder", list));
                // Puts the own tree back so that the next parent id is scoped from the user's
                // hierarchy again and not from this parent's view.
                hierarchy = own;
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("FindFolder", e)); }
        }
        return EwsSoap.Response("FindFolder", messages);
    }

    /// <summary>
    /// Appends the children of parent to into in depth-first pre-order, each child directly
    /// followed by its own subtree when deep is true. Children appear in the order of the hierarchy
    /// list.
    /// </summary>
    private static void Collect(EwsFolderKey parent, List<(EwsFolder F, EwsFolderKey? Parent)> hierarchy,
        bool deep, List<(EwsFolder, EwsFolderKey?)> into, int depth = 0)
    {
        // Depth starts at 0 for the direct children, so at most 65 levels are walked. A parent
        // link that loops back, such as A under B and B under A, stops here instead of recursing
        // without end; folders on the loop are then appended more than once.
        if (depth > 64) return; // a folder cycle must not loop forever
        foreach (var h in hierarchy.Where(h => h.Parent == parent))
        {
            into.Add(h);
            if (deep) Collect(h.F.Key, hierarchy, true, into, depth + 1);
        }
    }

    /// <summary>
    /// Wraps a list of folders in a RootFolder result. IncludesLastItemInRange is always "true"
    /// because every match is returned at once without paging.
    /// </summary>
    private static XElement RootFolder(string op, List<XElement> folders) => EwsSoap.Success(op,
        new XElement(M + "RootFolder", new XAttribute("TotalItemsInView", folders.Count), new XAttribute("IncludesLastItemInRange", "true"),
            new XElement(T + "Folders", folders)));

    /// <summary>SyncFolderHierarchy compares the current subtree with the folder hashes kept in the client's
    /// sync state and reports created, updated and deleted folders together with a fresh state.</summary>
    public static async Task<XElement> SyncFolderHierarchyAsync(EwsContext ctx, XElement req)
    {
        // Shape is used only for the Create and Update entries; Delete entries carry just the
        // folder id.
        var shape = EwsXml.Child(req, "FolderShape");
        // Decode returns a map from raw folder key to hash. A null result, meaning state that
        // cannot be read, fails the request at once with ErrorInvalidSyncStateData.
        var previous = EwsHierarchySyncState.Decode(EwsXml.Val(req, "SyncState"));
        if (previous == null)
            return EwsSoap.Response("SyncFolderHierarchy", EwsSoap.Error("SyncFolderHierarchy", "ErrorInvalidSyncStateData",
                "The sync state is invalid."));
        // Without a SyncFolderId the user's whole own hierarchy is compared.
        var sync = EwsXml.Child(req, "SyncFolderId");
        List<(EwsFolder F, EwsFolderKey? Parent)> hierarchy;
        if (sync != null)
        {
            try
            {
                var root = await EwsFolders.ResolveAsync(ctx, sync);
                // For a root that is not the user's own, the own tree is left out and only the
                // scoped tree from EwsArchive is used.
                var own = root.IsOwn(ctx.User) ? await EwsFolders.ListHierarchyAsync(ctx) : [];
                var scoped = await EwsArchive.HierarchyForAsync(ctx, root, own);
                // Root-like folders use the scoped tree as a whole. Any other folder is replaced
                // by its full subtree through a deep Collect, which leaves out the folder itself.
                if (root.Key.Kind is EwsFolderIdKind.Root or EwsFolderIdKind.MsgFolderRoot
                    or EwsFolderIdKind.ArchiveRoot or EwsFolderIdKind.ArchiveMsgFolderRoot or EwsFolderIdKind.PublicFoldersRoot) hierarchy = scoped;
                else
                {
                    hierarchy = [];
                    Collect(root.Key, scoped, true, hierarchy);
                }
            }
            catch (EwsError e)
            {
                // A sync folder that cannot be resolved ends the whole request with that single
                // error.
                return EwsSoap.Response("SyncFolderHierarchy", EwsSoap.FromError("SyncFolderHierarchy", e));
            }
        }
        else hierarchy = await EwsFolders.ListHierarchyAsync(ctx);

        // Ordinal comparison, because keys are matched exactly against those in the decoded state.
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        var changes = new XElement(M + "Changes");
        foreach (var (f, p) in hierarchy)
        {
            // The hash covers the display name, the encoded parent id and the folder class. A
            // rename, a move or a class change therefore each count as an update, while changes to
            // item counts do not.
            var id = EwsHierarchySyncState.Hash(f.DisplayName, EwsIds.FolderId(p), f.FolderClass);
            current[f.Key.Raw] = id;
            // Unchanged folders produce no change entry but stay in current, so they remain in the
            // new state.
            if (previous.TryGetValue(f.Key.Raw, out var old) && old == id) continue;
            var xml = await EwsFolders.ToXmlAsync(ctx, f, p, ChildrenOf(f.Key, hierarchy).Count());
            // Example: previous state {A:h1, B:h2}, current tree has A with a new hash and a new
            // folder C. A is reported as Update, C as Create, and B as Delete in the loop below.
            changes.Add(new XElement(T + (previous.ContainsKey(f.Key.Raw) ? "Update" : "Create"),
                EwsFolders.Shape(xml, shape)));
        }
        // Every key in the old state that no longer appears in the compared tree is reported as
        // deleted, with its raw key encoded back into an EWS id.
        foreach (var old in previous.Keys.Where(k => !current.ContainsKey(k)))
            changes.Add(new XElement(T + "Delete", new XElement(T + "FolderId", new XAttribute("Id", EwsIds.Encode(old)))));

        // The new state holds hashes of every folder that was compared, whether or not it changed;
        // IncludesLastFolderInRange is always "true".
        return EwsSoap.Response("SyncFolderHierarchy", EwsSoap.Success("SyncFolderHierarchy",
            new XElement(M + "SyncState", EwsHierarchySyncState.Encode(current)),
            new XElement(M + "IncludesLastFolderInRange", "true"), changes));
    }

    /// <summary>
    /// Creates each folder element of the request below one parent. Calendar, contact and task
    /// classes become DAV collections of the user, other classes become IMAP mailboxes, and folders
    /// below public folders go through PublicFolderService.
    /// </summary>
    public static async Task<XElement> CreateFolderAsync(EwsContext ctx, XElement req)
    {
        var messages = new List<XElement>();
        EwsFolder parent;
        // The parent is resolved once; a missing or unknown ParentFolderId fails the whole request
        // instead of each folder.
        try { parent = await EwsFolders.ResolveAsync(ctx, EwsXml.Child(req, "ParentFolderId") ?? throw EwsError.Invalid("ParentFolderId missing.")); }
        catch (EwsError e) { return EwsSoap.Response("CreateFolder", EwsSoap.FromError("CreateFolder", e)); }

        foreach (var f in EwsXml.Child(req, "Folders")?.Elements() ?? [])
        {
            try
            {
                var name = EwsXml.Val(f, "DisplayName");
                // Names must be 1 to 200 characters and must not contain '/'. An empty name, or
                // "Work/Old", is rejected with ErrorInvalidPropertySet.
                if (name.Length is 0 or > 200 || name.Contains('/')) throw new EwsError("ErrorInvalidPropertySet",
                    "A folder needs a display name without '/'.");
                // An explicit FolderClass wins. Otherwise the element name decides, for example a
                // TasksFolder element gets "IPF.Task", and any other element gets "IPF.Note".
                var cls = EwsXml.Val(f, "FolderClass") is { Length: > 0 } fc ? fc : f.Name.LocalName switch
                { "CalendarFolder" => "IPF.Appointment", "ContactsFolder" => "IPF.Contact", "TasksFolder" => "IPF.Task", _ => "IPF.Note" };
                EwsFolderKey key;
                // Public folder parents are checked by CreatePublicFolderAsync, which looks at the
                // caller's public folder role; CanWrite is not checked for them.
                if (parent.IsPublicFolder || parent.Key.Kind == EwsFolderIdKind.PublicFoldersRoot)
                    key = await CreatePublicFolderAsync(ctx, parent, name, cls);
                else
                {
                    if (!parent.CanWrite) throw EwsError.AccessDenied();
                    // Class tests use prefixes, so subclasses such as "IPF.Appointment.Birthday"
                    // also become DAV collections.
                    if (cls.StartsWith("IPF.Appointment", StringComparison.Ordinal)
                        || cls.StartsWith("IPF.Contact", StringComparison.Ordinal)
                        || cls.StartsWith("IPF.Task", StringComparison.Ordinal))
                    {
                        // Collections are always created under ctx.User's own principal, so a
                        // delegate who may write to another user's folder still cannot create one
                        // there.
                        if (!parent.IsOwn(ctx.User)) throw EwsError.AccessDenied();
                        var kind = cls.StartsWith("IPF.Appointment", StringComparison.Ordinal) ? DavCollectionKind.Calendar
                            : cls.StartsWith("IPF.Contact", StringComparison.Ordinal) ? DavCollectionKind.AddressBook
                            : DavCollectionKind.TaskList;
                        var cols = await ctx.Store.ListDavCollectionsAsync(ctx.User.Id, kind, ctx.Ct);
                        // Caps each kind at 100 collections per user, counted before the new one
                        // is added.
                        if (cols.Count >= 100) throw new EwsError("ErrorQuotaExceeded", "Too many folders of this kind.");
                        // Duplicate names are compared without regard to case across all
                        // collections of that kind, not only below one parent.
                        if (cols.Any(c => c.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                            throw new EwsError("ErrorFolderExists", "A folder with that name already exists.");
                        // The slug is a new version 7 GUID in "N" form, 32 hex digits without
                        // hyphens, so it does not depend on the display name.
                        var col = new DavCollection { PrincipalId = ctx.User.Id, Kind = kind, Slug = Guid.CreateVersion7().ToString("N"), DisplayName = name };
                        await ctx.Store.UpsertDavCollectionAsync(col, ctx.Ct);
                        ctx.Bus.Publish(new GroupwareChangedEvent(ctx.User.Id, kind, col.Slug));
                        key = EwsFolderKey.ForDav(ctx.User.Id, kind, col.Slug);
                    }
                    else
                    {
                        // Mail folders may be placed only below the message folder root or another
                        // mailbox; a DAV parent is rejected here.
                        if (parent.Key.Kind is not (EwsFolderIdKind.MsgFolderRoot or EwsFolderIdKind.Mailbox))
                            throw new EwsError("ErrorInvalidParentFolder", "Mail folders can only be created below mail folders.");
                        if (!EwsFolders.CanChangeHierarchy(ctx, parent, EwsHierarchyChange.Create))
                            throw EwsError.AccessDenied();
                        // The quota counts every mailbox of the parent's owner, so a delegate
                        // creating a folder uses the owner's 2000-folder limit.
                        var mbs = await ctx.Store.ListMailboxesAsync(parent.Owner.Id, ctx.Ct);
                        // When the parent has no mailbox row, as for the message folder root, the
                        // new mailbox gets no parent id and sits at top level.
                        var parentId = parent.Mailbox?.Id;
                        if (mbs.Count >= 2000) throw new EwsError("ErrorQuotaExceeded", "Too many folders.");
                        // The name clash check looks only at siblings under the same parent and
                        // ignores hidden mailboxes, so a hidden mailbox with the same name does
                        // not block creation.
                        if (mbs.Any(s => s.ParentId == parentId && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                            && !EwsFolders.IsHiddenMailbox(s))) throw new EwsError("ErrorFolderExists", "A folder with that name already exists.");
                        var mb = new Mailbox { PrincipalId = parent.Owner.Id, ParentId = parentId, Name = name, SpecialUse = SpecialUseFolder.None };
                        await ctx.Store.UpsertMailboxAsync(mb, ctx.Ct);
                        key = EwsFolderKey.ForMailbox(mb.Id);
                    }
                }
                // Resolves the new key again so that the returned Id, element name and ChangeKey
                // come from the stored folder.
                var created = await EwsFolders.ResolveKeyAsync(ctx, key);
                messages.Add(EwsSoap.Success("CreateFolder", new XElement(M + "Folders", new XElement(T + created.ElementName, new XElement(T + "FolderId",
                    new XAttribute("Id", created.Id), new XAttribute("ChangeKey", EwsFolders.FolderChangeKey(created)))))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("CreateFolder", e)); }
        }
        return EwsSoap.Response("CreateFolder", messages);
    }

    /// <summary>
    /// Creates a subfolder below a public folder and returns the key of the new folder. The parent
    /// is traced back to its public folder record through its mailbox, or else through its calendar
    /// slug within the parent owner's tenant. The caller must belong to that tenant and hold a role
    /// that allows subfolders.
    /// </summary>
    private static async Task<EwsFolderKey> CreatePublicFolderAsync(EwsContext ctx, EwsFolder parent,
        string name, string folderClass)
    {
        // Without a registered PublicFolderService, public folder creation is refused as access
        // denied.
        var publicFolders = ctx.OptionalService<PublicFolderService>()
            ?? throw EwsError.AccessDenied();
        // Mailbox-backed parents are looked up by mailbox id. Collection-backed parents match a
        // record without a mailbox whose DavSlug equals the collection slug. Any other parent,
        // such as the public folders root itself, yields no record and is refused.
        PublicFolderRecord? record = parent.Mailbox is { } mailbox
            ? publicFolders.FolderOfMailbox(mailbox.Id)
            : parent.Collection is { } calendar
                ? publicFolders.ListFolders(parent.Owner.TenantId).FirstOrDefault(r =>
                    r.MailboxId is null && r.DavSlug == calendar.Slug)
                : null;
        if (record is null || record.TenantId != ctx.User.TenantId) throw EwsError.AccessDenied();
        if (!PublicFolderService.CanCreateSubfolders(
                await publicFolders.GetRoleAsync(ctx.User, record, ctx.Ct))) throw EwsError.AccessDenied();
        // Public task and note subfolders are not created through EWS.
        if (folderClass.StartsWith("IPF.Task", StringComparison.Ordinal)
            || folderClass.StartsWith("IPF.StickyNote", StringComparison.Ordinal))
            throw new EwsError("ErrorInvalidOperation",
                "Public task and note folders are created in webmail.");
        // Appointment classes give a calendar, contact classes give contacts, and any other class
        // that got past the check above gives a mail subfolder.
        var subfolderKind = folderClass.StartsWith("IPF.Appointment", StringComparison.Ordinal) ? "calendar"
            : folderClass.StartsWith("IPF.Contact", StringComparison.Ordinal)
                ? "contacts"
                : "mail";
        // The new folder starts with the parent record's default role.
        var result = await publicFolders.CreateAsync(
            record.TenantId, record.Id, name, subfolderKind,
            record.DefaultRole, ctx.Ct);
        // The service's "EXISTS" error code is mapped to ErrorFolderExists; any other failure
        // reports the service message or a generic text.
        if (!result.Ok || result.Folder is null)
            throw result.Error == "EXISTS"
                ? new EwsError("ErrorFolderExists", "A folder with that name already exists.")
                : new EwsError("ErrorInvalidPropertySet", result.Message ?? "The folder could not be created.");
        // Copies the parent's permission list onto the new folder and adds the creator as Owner,
        // so the creator can manage the folder they just made. The nulls and false flags are
        // passed for the other arguments of UpdateAsync.
        await publicFolders.UpdateAsync(result.Folder.Id, null, null, false, null,
            [..record.Permissions, new PublicFolderPermission
            { PrincipalId = ctx.User.Id, Role = PublicFolderRole.Owner }], null, false, null, ctx.Ct);
        // Reads the folder again after the permission update, falling back to the create result
        // when the lookup returns nothing.
        var refreshed = publicFolders.GetFolder(result.Folder.Id) ?? result.Folder;
        // A folder backed by a mailbox gets a mailbox key. Otherwise a DAV key is built under the
        // parent owner's principal, as a calendar or else an address book.
        return refreshed.MailboxId is { } created
            ? EwsFolderKey.ForMailbox(created)
            : EwsFolderKey.ForDav(parent.Owner.Id,
                subfolderKind == "calendar" ? DavCollectionKind.Calendar : DavCollectionKind.AddressBook,
                refreshed.DavSlug ?? string.Empty);
    }

    /// <summary>
    /// Applies display name changes, one FolderChange at a time, and returns the re-read folder id
    /// with a fresh ChangeKey.
    /// </summary>
    public static async Task<XElement> UpdateFolderAsync(EwsContext ctx, XElement req)
    {
        var messages = new List<XElement>();
        foreach (var change in EwsXml.Child(req, "FolderChanges")?.Elements() ?? [])
        {
            try
            {
                var f = await EwsFolders.ResolveAsync(ctx, change);
                // Public folders are refused outright, as is any folder without write access,
                // before any patch is looked at.
                if (!f.CanWrite || f.IsPublicFolder) throw EwsError.AccessDenied();
                // Patches are stored one by one as they are read, so a failure on a later patch
                // leaves the earlier renames saved while the folder is still reported as an error.
                foreach (var patch in EwsXml.Child(change, "Updates")?.Elements() ?? [])
                {
                    // Only a SetFolderField on the display name is applied; other updates are ignored.
                    var field = patch.Elements().FirstOrDefault(e => e.Name.LocalName == "FieldURI") is { } uri
                        ? EwsXml.Attr(uri, "FieldURI") : null;
                    if (field != "folder:DisplayName"
                        || patch.Name.LocalName != "SetFolderField") continue;
                    // The new value is read from the element after FieldURI, which is expected to
                    // be the folder element carrying DisplayName.
                    var display = EwsXml.Val(patch.Elements().Skip(1).FirstOrDefault(), "DisplayName");
                    // The same rules as for creation apply: 1 to 200 characters and no '/'.
                    if (display.Length is 0 or > 200 || display.Contains('/')) throw new EwsError(
                        "ErrorInvalidPropertySet", "Invalid display name.");
                    if (f.Mailbox is { } mb)
                    {
                        // System and mirror mailboxes keep their names, whatever rights the caller
                        // holds.
                        if (SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(mb))
                            throw new EwsError("ErrorCannotRenameOrMoveDistinguishedFolder",
                                "System folders cannot be renamed.");
                        if (!EwsFolders.CanChangeHierarchy(ctx, f, EwsHierarchyChange.Modify))
                            throw EwsError.AccessDenied();
                        // The record copy changes only the name; the mailbox keeps its id and
                        // parent.
                        await ctx.Store.UpsertMailboxAsync(mb with { Name = display }, ctx.Ct);
                    }
                    else if (f.Collection is { } col && f.IsOwn(ctx.User))
                    {
                        // Only the user's own collections can be renamed; the UpdatedAtUtc stamp
                        // is refreshed along with the name.
                        await ctx.Store.UpsertDavCollectionAsync(col with
                        {
                            DisplayName = display,
                            UpdatedAtUtc = DateTimeOffset.UtcNow
                        }, ctx.Ct);
                        ctx.Bus.Publish(new GroupwareChangedEvent(
                            ctx.User.Id, col.Kind, col.Slug));
                    }
                    else throw EwsError.AccessDenied();
                }
                // Resolves again so that the ChangeKey reflects the rename. When no patch applied,
                // the current ChangeKey is returned unchanged.
                var updated = await EwsFolders.ResolveKeyAsync(ctx, f.Key);
                messages.Add(EwsSoap.Success("UpdateFolder", new XElement(M + "Folders", new XElement(T + updated.ElementName, new XElement(T + "FolderId",
                    new XAttribute("Id", updated.Id), new XAttribute("ChangeKey", EwsFolders.FolderChangeKey(updated)))))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("UpdateFolder", e)); }
        }
        return EwsSoap.Response("UpdateFolder", messages);
    }

    /// <summary>
    /// Deletes mail folders by retiring them through SharedMailboxOperations. DAV collections and
    /// any other kind are refused, each with its own error.
    /// </summary>
    public static async Task<XElement> DeleteFolderAsync(EwsContext ctx, XElement req)
    {
        var messages = new List<XElement>();
        foreach (var d in EwsXml.Child(req, "FolderIds")?.Elements() ?? [])
        {
            try
            {
                var f = await EwsFolders.ResolveAsync(ctx, d);
                // A distinguished folder, as well as the Root and message folder root kinds, is
                // refused before any rights check.
                if (f.Distinguished is not null
                    || f.Key.Kind is EwsFolderIdKind.Root or EwsFolderIdKind.MsgFolderRoot)
                    throw new EwsError("ErrorDeleteDistinguishedFolder", "Distinguished folders cannot be deleted.");
                if (!f.CanDelete || !f.CanWrite || f.IsPublicFolder) throw EwsError.AccessDenied();
                // Mailbox folders also need the hierarchy modify right on top of the delete and
                // write rights.
                if (f.Mailbox is not null
                    && !EwsFolders.CanChangeHierarchy(ctx, f, EwsHierarchyChange.Modify))
                    throw EwsError.AccessDenied();
                if (f.Mailbox is { } mb)
                {
                    if (SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(mb))
                        throw new EwsError("ErrorDeleteDistinguishedFolder",
                            "Distinguished folders cannot be deleted.");
                    // Every mailbox of the folder's owner is loaded once and shared by the Outlook
                    // sync lookup and the subtree check.
                    var allFolders = await ctx.Store.ListMailboxesAsync(mb.PrincipalId, ctx.Ct);
                    var mapiStore = ctx.OptionalService<IMapiStore>();
                    // Without a registered IMapiStore the set is empty, so no folder is held back
                    // as an Outlook sync folder.
                    IReadOnlySet<Guid> outlookSync = mapiStore is not null
                        ? await OutlookSyncFolders.MailboxIdsAsync(
                            mapiStore, mb.PrincipalId, allFolders, ctx.Ct)
                        : new HashSet<Guid>();
                    if (outlookSync.Contains(mb.Id))
                        throw new EwsError("ErrorDeleteDistinguishedFolder",
                            "Outlook's synchronization folders cannot be deleted.");
                    // A folder of the signed-in user's own archive may be retired without a subtree check.
                    var ownedArchive = f.Owner.Type == PrincipalType.Archive
                        && ctx.OptionalService<OnlineArchiveService>() is { } archives
                        && archives.OwnerIdOf(f.Owner.Id) is { } archiveOwner
                        && archiveOwner == ctx.User.Id;
                    // Other callers must be allowed to retire the whole subtree below this folder,
                    // as decided by CanRetireSubtreeAsync with the sharing service and the sync
                    // set.
                    if (!ownedArchive)
                    {
                        var manageable = await SharedMailboxOperations.CanRetireSubtreeAsync(mb,
                            ctx.User, allFolders, ctx.OptionalService<SharingService>(), outlookSync,
                            ctx.Ct);
                        if (!manageable) throw EwsError.AccessDenied();
                    }
                    // The sync set is passed on so that retiring the folder can take those folders
                    // into account.
                    await SharedMailboxOperations.RetireFolderAsync(mb, ctx.Store, ctx.Ct,
                        outlookSync);
                }
                else if (f.Collection is not null)
                {
                    // Calendars, address books and task lists are deleted in webmail only.
                    throw new EwsError("ErrorCannotDeleteObject", "Calendars, address books and task lists are removed in webmail.");
                }
                else throw EwsError.AccessDenied();
                // Success carries no body; a response message is added only after the folder was
                // retired.
                messages.Add(EwsSoap.Success("DeleteFolder"));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("DeleteFolder", e)); }
        }
        return EwsSoap.Response("DeleteFolder", messages);
    }

    /// <summary>
    /// Re-parents mail folders within one owner's mailbox tree, below the message folder root or
    /// another mailbox; the target is resolved once for all folders.
    /// </summary>
    public static async Task<XElement> MoveFolderAsync(EwsContext ctx, XElement req)
    {
        var messages = new List<XElement>();
        EwsFolder target;
        try { target = await EwsFolders.ResolveAsync(ctx, EwsXml.Child(req, "ToFolderId") ?? throw EwsError.Invalid("ToFolderId missing.")); }
        catch (EwsError e) { return EwsSoap.Response("MoveFolder", EwsSoap.FromError("MoveFolder", e)); }

        foreach (var d in EwsXml.Child(req, "FolderIds")?.Elements() ?? [])
        {
            try
            {
                var f = await EwsFolders.ResolveAsync(ctx, d);
                // The source must be a mailbox, the target must be the message root or a mailbox,
                // and both must belong to the same owner, so moves across mailboxes and moves of
                // DAV folders fail here.
                if (f.Mailbox is not { } mb || target.Key.Kind is not (EwsFolderIdKind.MsgFolderRoot or
                    EwsFolderIdKind.Mailbox) || target.Owner.Id != f.Owner.Id)
                    throw new EwsError("ErrorMoveCopyFailed", "Only mail folders can be moved within one mailbox.");
                if (SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(mb))
                    throw new EwsError("ErrorCannotRenameOrMoveDistinguishedFolder",
                        "System folders cannot be moved.");
                // This lookup overload receives the IMapiStore service, which may be absent,
                // together with the store, unlike the one in DeleteFolderAsync.
                var outlookSync = await OutlookSyncFolders.MailboxIdsAsync(
                    ctx.OptionalService<IMapiStore>(), ctx.Store, mb.PrincipalId, ctx.Ct);
                if (outlookSync.Contains(mb.Id))
                    throw new EwsError("ErrorCannotRenameOrMoveDistinguishedFolder",
                        "Outlook's synchronization folders cannot be moved.");
                if (!f.CanWrite || !target.CanWrite || f.IsPublicFolder || target.IsPublicFolder)
                    throw EwsError.AccessDenied();
                // The source needs the modify right and the target needs the create right,
                // matching a removal from one parent and an addition below another.
                if (!EwsFolders.CanChangeHierarchy(ctx, f, EwsHierarchyChange.Modify)
                    || !EwsFolders.CanChangeHierarchy(ctx, target, EwsHierarchyChange.Create))
                    throw EwsError.AccessDenied();
                // A target without a mailbox row, such as the message folder root, gives a null
                // parent and makes the folder top level.
                var newParent = target.Mailbox?.Id;
                var mbs = await ctx.Store.ListMailboxesAsync(f.Owner.Id, ctx.Ct);
                // Rejects moving a folder below itself or one of its own descendants, checked
                // against the current parent links.
                if (SharedMailboxOperations.WouldCreateCycle(mbs, mb.Id, newParent))
                    throw new EwsError("ErrorMoveCopyFailed", "A folder cannot be moved below itself.");
                // Only ParentId changes; the name and id stay the same, so the folder's EWS id is
                // still valid after the move.
                await ctx.Store.UpsertMailboxAsync(mb with { ParentId = newParent }, ctx.Ct);
                // The response echoes the id that was sent in and carries no ChangeKey.
                messages.Add(EwsSoap.Success("MoveFolder", new XElement(M + "Folders", new XElement(T + "Folder", new XElement(T + "FolderId", new XAttribute("Id", f.Id))))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("MoveFolder", e)); }
        }
        return EwsSoap.Response("MoveFolder", messages);
    }

    /// <summary>
    /// Deletes every item in each folder while keeping the folder itself. Mail messages are removed
    /// through EwsItemWrites and DAV items directly in the store.
    /// </summary>
    public static async Task<XElement> EmptyFolderAsync(EwsContext ctx, XElement req)
    {
        // Only the exact value "HardDelete" counts as hard; every other DeleteType moves messages
        // to Deleted Items.
        var hard = EwsXml.Attr(req, "DeleteType") == "HardDelete";
        var messages = new List<XElement>();
        foreach (var d in EwsXml.Child(req, "FolderIds")?.Elements() ?? [])
        {
            try
            {
                var f = await EwsFolders.ResolveAsync(ctx, d);
                // Emptying a folder needs the delete right, not only read access.
                if (!f.CanDelete) throw EwsError.AccessDenied();
                if (f.Mailbox is { } mb)
                {
                    // The false argument is also passed in ListDavItemsAsync below; the same item
                    // list is then deleted one message at a time.
                    var items = await ctx.Store.ListMessagesInMailboxAsync(mb.Id, false, ctx.Ct);
                    // Hard deletes, and any emptying of the Deleted Items folder itself, use
                    // "SoftDelete"; other folders move their messages to Deleted Items.
                    foreach (var m in items) await EwsItemWrites.DeleteMessageAsync(ctx, m, mb,
                        hard || mb.SpecialUse == SpecialUseFolder.Deleted ? "SoftDelete" : "MoveToDeletedItems");
                }
                else if (f.Collection is { } col)
                {
                    var items = await ctx.Store.ListDavItemsAsync(col.Id, false, ctx.Ct);
                    // Items protected from this user in the owner's shared calendar are skipped,
                    // so a folder may remain partly filled after a successful response.
                    foreach (var it in items)
                        if (!SharedCalendarDav.IsProtectedFrom(ctx.User, f.Owner.Id, it))
                            await ctx.Store.DeleteDavItemAsync(col.Id, it.HrefName, cancellationToken: ctx.Ct);
                    // The change event is published for the folder owner even when no item was
                    // removed.
                    ctx.Bus.Publish(new GroupwareChangedEvent(
                        f.Owner.Id, col.Kind, col.Slug));
                }
                // A folder that has neither a mailbox nor a collection also ends up here and
                // reports success without any change.
                messages.Add(EwsSoap.Success("EmptyFolder"));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("EmptyFolder", e)); }
        }
        return EwsSoap.Response("EmptyFolder", messages);
    }
}
