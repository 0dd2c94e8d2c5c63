namespace Evribex.Core.Domain;

/// <summary>
/// Rights a <see cref="ShareGrant"/> gives on a shared resource (JMAP-style names: freeBusy,
/// read, write, delete, sendOnBehalf, sendAs, manage). Which rights exist on which resource kind,
/// and what they imply, is decided by <see cref="SharePermissionEvaluator"/>.
/// </summary>
[Flags]
public enum SharePermissions
{
    None = 0,
    FreeBusy = 1,
    Read = 2,
    Write = 4,
    Delete = 8,
    SendOnBehalf = 16,
    SendAs = 32,
    Manage = 64,

    /// <summary>Every right (the owner's set; see <see cref="SharePermissionEvaluator.All"/>).</summary>
    All = FreeBusy | Read | Write | Delete | SendOnBehalf | SendAs | Manage,

    /// <summary>Every right that exists on a mailbox.</summary>
    AllMailboxRights = Read | Write | Delete | SendOnBehalf | SendAs | Manage,

    ReadWrite = Read | Write,

    /// <summary>Full mailbox access without the send rights.</summary>
    FullAccess = Read | Write | Delete,

    FullControl = All,

    // Other names the callers use for the single rights (IMAP/MAPI/JMAP vocabularies).
    Busy = FreeBusy,
    ReadFreeBusy = FreeBusy,
    MayShareRead = FreeBusy,

    Review = Read,
    ReadAny = Read,
    ReadItems = Read,
    ReadMail = Read,
    MayRead = Read,
    Lookup = Read,
    FolderVisible = Read,

    Edit = Write,
    EditItems = Write,
    WriteItems = Write,
    CreateItems = Write,
    InsertMessages = Write,
    WriteProperties = Write,
    WriteStateOnly = Write,
    FlagsWrite = Write,

    Private = Delete,
    DeleteAll = Delete,
    DeleteItems = Delete,
    DeleteObject = Delete,
    DeleteOwn = Delete,
    RemoveItems = Delete,

    Send = SendAs,

    Delegate = Manage,
    Admin = Manage,
    Administer = Manage,
    Administrator = Manage,
    Owner = Manage,
    ManagePermissions = Manage,
    ChangeAcl = Manage,
    ManageFolders = Manage,
    CreateSubfolders = Manage,
    Share = Manage,
}
