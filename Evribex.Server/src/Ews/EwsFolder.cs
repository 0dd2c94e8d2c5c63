using Evribex.Core.Domain;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

/// <summary>
/// A folder as EWS sees it, optionally backed by a DavCollection.
/// </summary>
public sealed record EwsFolder(EwsFolderKey Key, Principal Owner, Mailbox Mailbox,
    DavCollection? Collection, SharePermissions Rights, string DisplayName, string Distinguished = "")
{
    /// <summary>
    /// The id comes only from Key, so folders with equal keys share an id.
    /// </summary>
    public string Id => EwsIds.FolderId(Key);

    /// <summary>The requester is the folder's own mailbox owner, the right EWS bypasses rights
    /// checks with.</summary>
    public bool IsOwn(Principal user) => Owner.Id == user.Id;

    public bool CanRead => Rights.HasFlag(SharePermissions.Read);

    public bool CanWrite => Rights.HasFlag(SharePermissions.Write);

    /// <summary>The folder's Delete right, or, for a collection folder outside the public
    /// folders, holding Write.</summary>
    public bool CanDelete => Rights.HasFlag(SharePermissions.Delete)
        || (Key.Kind == EwsFolderIdKind.Dav && Owner.Type != PrincipalType.PublicFolder
            && Rights.HasFlag(SharePermissions.Write));

    public bool IsPublicFolder => Owner.Type == PrincipalType.PublicFolder;

    /// <summary>
    /// Public folders never change their hierarchy. The mailbox owner, the owner of the live
    /// mailbox an archive folder belongs to, and one holding Administrator always may; for anyone
    /// else the kind of change decides the right needed.
    /// </summary>
    public bool CanChangeHierarchy(Principal user, EwsHierarchyChange change, Guid? archiveOwnerId = null)
    {
        // This test runs before the owner test, so even the public folder's own principal gets
        // false.
        if (IsPublicFolder) return false;
        if (IsOwn(user)) return true;
        // With no archiveOwnerId passed, an archive folder falls through to the rights checks
        // below.
        if (Owner.Type == PrincipalType.Archive && archiveOwnerId is { } id && id == user.Id) return true;
        // Administrator covers every change kind, with no Delete or Write flag needed alongside
        // it.
        if (Rights.HasFlag(SharePermissions.Administrator)) return true;
        // Modify changes (rename, move, delete) need the Delete right and every other change kind
        // needs Write, so holding only Delete still refuses a Create.
        return change == EwsHierarchyChange.Modify
            ? Rights.HasFlag(SharePermissions.Delete)
            : Rights.HasFlag(SharePermissions.Write);
    }

    /// <summary>MAPI container class of the folder.</summary>
    public string FolderClass => Key.Kind switch
    {
        EwsFolderIdKind.Dav => Key.DavKind switch
        {
            DavCollectionKind.Calendar => "IPF.Appointment",
            DavCollectionKind.AddressBook => "IPF.Contact",
            DavCollectionKind.Task => "IPF.Task",
            _ => "IPF.StickyNote",
        },
        EwsFolderIdKind.Mailbox => "IPF.Note",
        _ => string.Empty,
    };

    /// <summary>The EWS folder element the folder serialises as: calendar, contact and task
    /// collections are their own elements, every other folder is a plain Folder.</summary>
    public string ElementName => Key.Kind == EwsFolderIdKind.Dav
        ? Key.DavKind switch
        {
            DavCollectionKind.Calendar => "CalendarFolder",
            DavCollectionKind.AddressBook => "ContactsFolder",
            DavCollectionKind.Task => "TasksFolder",
            _ => "Folder",
        }
        : "Folder";
}
