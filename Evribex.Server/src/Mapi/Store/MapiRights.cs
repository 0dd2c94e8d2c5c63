/*
 * Translates between the server's SharePermissions flags and Exchange folder member-rights bits,
 * and builds PidTagAccess masks for folders and messages. The two conversions map groups of bits
 * to single flags: Review with ReadAny, Write with the create and edit bits, Private with the
 * delete bits, Delegate with FolderOwner, and on calendars Busy with free/busy. Because a whole
 * group collapses to one flag, a round trip from member rights to permissions and back can widen
 * or drop bits.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// Exchange folder member rights (PidTagMemberRights) mapped from the native
/// <see cref="SharePermissions"/> model, plus the PidTagAccess masks for folders and messages.
/// </summary>
public static class MapiRights
{
    public const uint ReadAny = 0x01;
    public const uint Create = 0x02;
    public const uint EditOwned = 0x08;
    public const uint DeleteOwned = 0x10;
    public const uint EditAny = 0x20;
    public const uint DeleteAny = 0x40;
    public const uint CreateSubFolder = 0x80;
    public const uint FolderOwner = 0x100;
    public const uint FolderContact = 0x200;
    public const uint FolderVisible = 0x400;
    public const uint FreeBusySimple = 0x800;
    public const uint FreeBusyDetailed = 0x1000;

    /// <summary>
    /// ToMemberRights never sets FolderContact, so RoleOwner comes back from a round trip without
    /// it. RoleAuthor comes back as RoleEditor, because EditOwned alone yields Write, which maps
    /// back to EditAny as well, and DeleteOwned likewise returns DeleteAny.
    /// </summary>
    public const uint RoleOwner = ReadAny | Create | EditOwned | DeleteOwned | EditAny | DeleteAny
        | CreateSubFolder | FolderOwner | FolderContact | FolderVisible;
    public const uint RoleEditor = ReadAny | Create | EditOwned | DeleteOwned | EditAny | DeleteAny
        | FolderVisible;
    public const uint RoleAuthor = ReadAny | Create | EditOwned | DeleteOwned | FolderVisible;
    public const uint RoleReviewer = ReadAny | FolderVisible;
    public const uint RoleNone = 0;

    public static uint ToMemberRights(SharePermissions p, bool calendar)
    {
        uint rights = 0;
        if (p.HasFlag(SharePermissions.Review))
        {
            // On a calendar, Review also grants both free/busy bits. Busy counts only when Review
            // is absent, and outside calendars it adds nothing.
            rights |= ReadAny | FolderVisible
                | (calendar ? FreeBusySimple | FreeBusyDetailed : 0);
        }
        else if (calendar && p.HasFlag(SharePermissions.Busy))
        {
            rights |= FreeBusySimple;
        }
        if (p.HasFlag(SharePermissions.Write))
        {
            rights |= Create | EditOwned | EditAny;
        }
        if (p.HasFlag(SharePermissions.Private))
        {
            rights |= DeleteOwned | DeleteAny;
        }
        if (p.HasFlag(SharePermissions.Delegate))
        {
            rights |= CreateSubFolder | FolderOwner;
        }
        // Any granted right also makes the folder visible. For example, Write alone gives
        // 0x02|0x08|0x20|0x400 = 0x42A, while None stays 0.
        if (rights != 0)
        {
            rights |= FolderVisible;
        }
        return rights;
    }

    /// <summary>
    /// Any single bit of a group sets its flag. CreateSubFolder, FolderContact and FolderVisible
    /// are ignored, so 0x400 alone reads back as None.
    /// </summary>
    public static SharePermissions FromMemberRights(uint rights, bool calendar)
    {
        var p = SharePermissions.None;
        if ((rights & ReadAny) != 0)
        {
            p |= SharePermissions.Review;
        }
        else if (calendar && (rights & (FreeBusySimple | FreeBusyDetailed)) != 0)
        {
            p |= SharePermissions.Busy;
        }
        if ((rights & (Create | EditOwned | EditAny)) != 0)
        {
            p |= SharePermissions.Write;
        }
        if ((rights & (DeleteOwned | DeleteAny)) != 0)
        {
            p |= SharePermissions.Private;
        }
        if ((rights & FolderOwner) != 0)
        {
            p |= SharePermissions.Delegate;
        }
        return p;
    }

    /// <summary>PidTagAccess for a folder.</summary>
    public static int FolderAccess(SharePermissions p)
    {
        int a = 0;
        // Busy yields the same bit as Review, and both Write and Delegate set 0x01. For example,
        // Review|Write gives 0x02|0x01|0x30 = 0x33.
        if (p.HasFlag(SharePermissions.Review) || p.HasFlag(SharePermissions.Busy))
        {
            a |= 0x02;
        }
        if (p.HasFlag(SharePermissions.Write))
        {
            a |= 0x01 | 0x30;
        }
        if (p.HasFlag(SharePermissions.Private))
        {
            a |= 0x04;
        }
        if (p.HasFlag(SharePermissions.Delegate))
        {
            a |= 0x08 | 0x01;
        }
        return a;
    }

    /// <summary>PidTagAccess for a message.</summary>
    public static int MessageAccess(SharePermissions p)
    {
        // Unlike FolderAccess, Busy and Delegate add nothing here, and 0x04 comes from the Delete
        // flag rather than Private. For example, Review|Write|Delete gives 0x07.
        int a = 0;
        if (p.HasFlag(SharePermissions.Review))
        {
            a |= 0x02;
        }
        if (p.HasFlag(SharePermissions.Write))
        {
            a |= 0x01;
        }
        if (p.HasFlag(SharePermissions.Delete))
        {
            a |= 0x04;
        }
        return a;
    }
}
