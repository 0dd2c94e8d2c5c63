using Evribex.Core.Domain;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// A protocol-agnostic folder. IMAP mailboxes, DAV collections and the
/// synthesised system folders all project to this one shape. <see cref="Key"/> is the stable identity
/// of the folder.
/// </summary>
public sealed class MapiFolder
{
    /// <summary>Stable key; system folders use <c>sp:{special}</c>.</summary>
    public required string Key { get; init; }
    /// <summary>Key of the parent folder, or null for children of the mailbox root.</summary>
    public string? ParentKey { get; set; }
    /// <summary>Per-folder global counter.</summary>
    public required long GlobCnt { get; init; }
    public required MapiFolderSource Source { get; init; }
    public required string DisplayName { get; set; }
    /// <summary>
    /// Only IMAP mailboxes count as storing mail. DAV collections and synthesised system folders
    /// report false even when their container class is IPF.Note.
    /// </summary>
    public bool StoresMail => Source == MapiFolderSource.ImapMailbox;

    public Mailbox? Mailbox { get; init; }
    public DavCollection? Dav { get; init; }
    public MapiSpecialFolder Special { get; init; } = MapiSpecialFolder.None;
    /// <summary>Hide from hierarchy/contents.</summary>
    public bool Hidden { get; set; }

    /// <summary>MAPI container class: IPF.Note, IPF.Task, IPF.Appointment, IPF.Contact, IPF.StickyNote…</summary>
    public string ContainerClass { get; set; } = string.Empty;
    public int ContentCount { get; set; }
    public int UnreadCount { get; set; }
    public int AssociatedCount { get; set; }
    public long ChangeNumber { get; set; }
    /// <summary>
    /// Both timestamps fall back to the Unix epoch when not given, so an unset time reads as 1970
    /// rather than the current moment.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UnixEpoch;
    public DateTimeOffset ModifiedAtUtc { get; set; } = DateTimeOffset.UnixEpoch;

    /// <summary>The public folder this folder projects, when it is a public one.</summary>
    public PublicFolderRecord? PublicFolder { get; init; }

    /// <summary>
    /// Marks a folder outside the IPM subtree.
    /// </summary>
    public bool IsNonIpm { get; init; }
}
