/*
 * Builds RopNotify byte payloads for EcDoAsyncWaitEx notifications and decides which registrations
 * should receive an event. Every builder first gets a header from Start (rop byte, handle, logon
 * id). It then writes a 16-bit flags word, and the bits set in that word decide which fields
 * follow. Wants is separate and filters registrations by store owner, type mask and scope.
 */
using System;
using System.Text;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// EcDoAsyncWaitEx notifications (MS-OXCNOTIF). Each payload is a RopNotify: u8 rop id,
/// u32 handle, u8 logon, then the notification kinds 0x02 new-mail /
/// 0x04 object-created / 0x08 object-deleted / 0x10 object-modified /
/// 0x80 search-complete, or a 0x100 table-modified event, with the folder/message ids
/// and counts that belong to each kind.
/// </summary>
public static class MapiNotifications
{
    /// <summary>MS-OXCNOTIF NotificationTypes.</summary>
    public const byte NewMail = 0x02;
    public const byte ObjectCreated = 0x04;
    public const byte ObjectDeleted = 0x08;
    public const byte ObjectModified = 0x10;
    public const byte SearchComplete = 0x80;

    /// <summary>NOTIFFLAGS extra groups: folder modifications carry total/unread
    /// counts, message events carry the message id, table reloads of contents tables
    /// may add the search flag.</summary>
    private const ushort TotalCountFlag = 0x1000;
    private const ushort UnreadCountFlag = 0x2000;
    private const ushort SearchFlag = 0x4000;
    private const ushort MessageFlag = 0x8000;
    private const ushort TableModified = 0x0100;
    private const ushort TableChanged = 0x0001; // TABLE_CHANGED: full re-render
    private const ushort TableRowModified = 0x0005; // TABLE_ROW_MODIFIED

    /// <summary>
    /// Count bits are set only for the counts that are supplied. The counts follow the zero field
    /// in the same order as their bits, total first and then unread, and negative values are
    /// clamped to zero. Example: total=5 and unread=null give flags 0x1010 and one trailing u32 of
    /// 5.
    /// </summary>
    public static byte[] FolderModified(uint handle, byte logonId, ulong folderId, int? total = null, int? unread = null)
    {
        MapiWriter writer = Start(handle, logonId);
        writer.WriteUInt16((ushort)(ObjectModified
            | (total.HasValue ? TotalCountFlag : 0)
            | (unread.HasValue ? UnreadCountFlag : 0)));
        writer.WriteUInt64(folderId);
        writer.WriteUInt16(0);
        if (total.HasValue)
        {
            writer.WriteUInt32((uint)Math.Max(0, total.Value));
        }
        if (unread.HasValue)
        {
            writer.WriteUInt32((uint)Math.Max(0, unread.Value));
        }
        return writer.ToArray();
    }

    public static byte[] MessageEvent(uint handle, byte logonId, byte type, ulong folderId, ulong messageId)
    {
        MapiWriter writer = Start(handle, logonId);
        // OR-ing in MessageFlag tells the reader that a message id follows the folder id. For
        // example, ObjectDeleted produces flags 0x8008.
        writer.WriteUInt16((ushort)(type | MessageFlag));
        writer.WriteUInt64(folderId);
        writer.WriteUInt64(messageId);
        // Only created and modified events get the trailing zero u16, so a deleted event ends
        // right after the message id.
        if (type == ObjectCreated || type == ObjectModified)
        {
            writer.WriteUInt16(0);
        }
        return writer.ToArray();
    }

    public static byte[] SearchCompleted(uint handle, byte logonId, ulong folderId)
    {
        MapiWriter writer = Start(handle, logonId);
        // No extra flag groups are set here, so only the folder id follows.
        writer.WriteUInt16(SearchComplete);
        writer.WriteUInt64(folderId);
        return writer.ToArray();
    }

    public static byte[] NewMailArrived(uint handle, byte logonId, ulong folderId, ulong messageId, uint messageFlags, string messageClass)
    {
        MapiWriter writer = Start(handle, logonId);
        writer.WriteUInt16((ushort)(NewMail | MessageFlag));
        writer.WriteUInt64(folderId);
        writer.WriteUInt64(messageId);
        writer.WriteUInt32(messageFlags);
        writer.WriteByte(0);
        // The class name sits between two zero bytes. Encoding.ASCII turns non-ASCII characters
        // into '?' and throws on a null string.
        writer.WriteBytes(Encoding.ASCII.GetBytes(messageClass));
        writer.WriteByte(0);
        return writer.ToArray();
    }

    public static byte[] HierarchyRowModified(uint handle, byte logonId, ulong folderId, ulong insertAfterFolderId, ReadOnlySpan<byte> propertyRow)
    {
        MapiWriter writer = Start(handle, logonId);
        writer.WriteUInt16(TableModified);
        writer.WriteUInt16(TableRowModified);
        writer.WriteUInt64(folderId);
        writer.WriteUInt64(insertAfterFolderId);
        // The row is prefixed with its length as a u16 so the reader knows where it ends.
        writer.WriteUInt16((ushort)propertyRow.Length);
        writer.WriteBytes(propertyRow);
        return writer.ToArray();
    }

    public static byte[] TableReload(uint handle, byte logonId, bool contents = false, bool search = false)
    {
        MapiWriter writer = Start(handle, logonId);
        ushort flags = TableModified;
        // The search bit is added only together with contents, so search=true on its own is
        // ignored. With contents and search both set, the flags are 0xC100.
        if (contents)
        {
            flags |= (ushort)(MessageFlag | (search ? SearchFlag : 0));
        }
        writer.WriteUInt16(flags);
        writer.WriteUInt16(TableChanged);
        return writer.ToArray();
    }

    /// <summary>
    /// Owner and type mask are checked first. After that, a whole-store registration matches
    /// anything. A registration with a nonzero MessageId matches only that exact nonzero message
    /// id, whatever the folder. Any other registration matches on folder id alone.
    /// </summary>
    public static bool Wants(NotificationRegistration reg, Guid owner, byte type, ulong folderId, ulong messageId)
    {
        if (reg.StoreOwner != owner || (reg.Types & type) == 0)
        {
            return false;
        }
        if (reg.WholeStore)
        {
            return true;
        }
        if (reg.MessageId != 0)
        {
            return messageId != 0 && reg.MessageId == messageId;
        }
        return reg.FolderId == folderId;
    }

    private static MapiWriter Start(uint handle, byte logonId)
    {
        MapiWriter writer = new MapiWriter(48);
        writer.WriteByte(0x2A); // RopNotify
        writer.WriteUInt32(handle);
        writer.WriteByte(logonId);
        return writer;
    }
}
