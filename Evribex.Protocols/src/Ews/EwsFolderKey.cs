/*
 * Identifies an EWS folder by its kind plus whichever GUID or DAV coordinates that kind needs, and
 * renders that identity as a compact string through Raw. The factory methods fill only the fields
 * their kind reads, and other fields stay at their defaults.
 */
using Evribex.Core.Domain;

namespace Evribex.Protocols.Ews;

/// <summary>Decoded EWS folder ID.</summary>
public sealed record EwsFolderKey(
    EwsFolderIdKind Kind,
    Guid MailboxId = default,
    Guid OwnerId = default,
    DavCollectionKind DavKind = default,
    string Slug = "")
{
    /// <summary>
    /// With a default OwnerId, Raw renders the bare "root" and "msgroot" tokens, which tells these
    /// apart from the shared variants created by ForSharedRoot and ForSharedMsgRoot.
    /// </summary>
    public static EwsFolderKey Root { get; } = new(EwsFolderIdKind.Root);
    public static EwsFolderKey MsgRoot { get; } = new(EwsFolderIdKind.MsgFolderRoot);
    public static EwsFolderKey ForSharedRoot(Guid ownerId) =>
        new(EwsFolderIdKind.Root, OwnerId: ownerId);
    public static EwsFolderKey ForSharedMsgRoot(Guid ownerId) =>
        new(EwsFolderIdKind.MsgFolderRoot, OwnerId: ownerId);

    /// <summary>Outbox root of the given owner.</summary>
    public static EwsFolderKey ForOutbox(Guid ownerId) =>
        new(EwsFolderIdKind.Outbox, OwnerId: ownerId);

    public static EwsFolderKey ForMailbox(Guid mailboxId) =>
        new(EwsFolderIdKind.Mailbox, MailboxId: mailboxId);

    public static EwsFolderKey ForDav(Guid ownerId, DavCollectionKind kind, string slug) =>
        new(EwsFolderIdKind.Dav, OwnerId: ownerId, DavKind: kind, Slug: slug);

    /// <summary>
    /// Archive and public-folder kinds carry their GUID in OwnerId, not MailboxId.
    /// </summary>
    public static EwsFolderKey ForArchiveRoot(Guid archiveId) =>
        new(EwsFolderIdKind.ArchiveRoot, OwnerId: archiveId);

    public static EwsFolderKey ForArchiveMsgRoot(Guid archiveId) =>
        new(EwsFolderIdKind.ArchiveMsgFolderRoot, OwnerId: archiveId);

    /// <summary>Public Folders root. OwnerId carries the public store id.</summary>
    public static EwsFolderKey ForPublicRoot(Guid storeId) =>
        new(EwsFolderIdKind.PublicFoldersRoot, OwnerId: storeId);

    /// <summary>
    /// Stable string used for EWS folder id encoding.
    /// </summary>
    public string Raw => Kind switch
    {
        EwsFolderIdKind.Root => OwnerId == default ? "root" : $"sroot:{OwnerId:N}",
        EwsFolderIdKind.MsgFolderRoot => OwnerId == default ? "msgroot" : $"smsgroot:{OwnerId:N}",
        EwsFolderIdKind.Outbox => OwnerId == default ? "outbox" : $"outbox:{OwnerId:N}",
        EwsFolderIdKind.Mailbox => $"mbx:{MailboxId:N}",
        EwsFolderIdKind.ArchiveRoot => $"aroot:{OwnerId:N}",
        EwsFolderIdKind.ArchiveMsgFolderRoot => $"amsgroot:{OwnerId:N}",
        EwsFolderIdKind.PublicFoldersRoot => $"pfroot:{OwnerId:N}",
        _ => $"dav:{OwnerId:N}:{(int)DavKind}:{Slug}",
    };
}

/// <summary>
/// Numeric values follow declaration order from zero, so inserting a member before another shifts
/// the later numbers.
/// </summary>
public enum EwsFolderIdKind
{
    Root,
    MsgFolderRoot,
    Mailbox,
    Dav,
    ArchiveRoot,
    ArchiveMsgFolderRoot,
    /// <summary>Virtual Public Folders root; no mailbox backing.</summary>
    PublicFoldersRoot,
    Outbox,
}
