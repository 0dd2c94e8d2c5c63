using System.Buffers.Binary;
using System.Text;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi;

/// <summary>
/// Well-known ids and the entry-id formats shared by the MAPI notification and RPC services:
/// the store and address-book provider GUIDs, the 48-bit ROP/XID counters, and the fixed
/// entry-id layouts for folders, messages, the mailbox store and directory users.
/// </summary>
public static class MapiIds
{
    /// <summary>Provider GUID of the private mailbox store.</summary>
    public static readonly Guid PrivateStoreProviderUid = new(new byte[]
        { 0x1B, 0x55, 0xFA, 0x20, 0xAA, 0x66, 0x11, 0xCD, 0x9B, 0xC8, 0x00, 0xAA, 0x00, 0x2F, 0xC4, 0x5A });
    /// <summary>Provider GUID of the store wrapper.</summary>
    public static readonly Guid StoreWrapProviderUid = new(new byte[]
        { 0x38, 0xA1, 0xBB, 0x10, 0x05, 0xE5, 0x10, 0x1A, 0xA1, 0xBB, 0x08, 0x00, 0x2B, 0x2A, 0x56, 0xC2 });
    /// <summary>Provider GUID of public-folder objects (folder/message entry ids).</summary>
    public static readonly Guid PublicFolderProviderUid = new(new byte[]
        { 0x1A, 0x44, 0x73, 0x90, 0xAA, 0x66, 0x11, 0xCD, 0x9B, 0xC8, 0x00, 0xAA, 0x00, 0x2F, 0xC4, 0x5A });
    /// <summary>Provider GUID of the public store root entry id.</summary>
    public static readonly Guid PublicStoreProviderUid = new(new byte[]
        { 0x1C, 0x83, 0x02, 0x10, 0xAA, 0x66, 0x11, 0xCD, 0x9B, 0xC8, 0x00, 0xAA, 0x00, 0x2F, 0xC4, 0x5A });
    /// <summary>Provider GUID of address-book entry ids.</summary>
    public static readonly Guid AddressBookProviderUid = new(new byte[]
        { 0xDC, 0xA7, 0x40, 0xC8, 0xC0, 0x42, 0x10, 0x1A, 0xB4, 0xB9, 0x08, 0x00, 0x2B, 0x2F, 0xE1, 0x82 });
    /// <summary>Provider GUID of one-off recipient entry ids.</summary>
    public static readonly Guid OneOffProviderUid = new(new byte[]
        { 0x81, 0x2B, 0x1F, 0xA4, 0xBE, 0xA3, 0x10, 0x19, 0x9D, 0x6E, 0x00, 0xDD, 0x01, 0x0F, 0x54, 0x02 });

    /// <summary>Replica id of the (primary) mailbox store. Every folder and message id carries it.</summary>
    public const ushort MailboxReplId = 1;

    /// <summary>Deterministic replica GUID of a mailbox store, derived from its principal.</summary>
    public static Guid ReplicaGuid(Guid principalId)
    {
        Span<byte> bytes = stackalloc byte[16];
        principalId.TryWriteBytes(bytes);
        // Flipping bytes 0 and 15 keeps the result deterministic and different from the principal
        // GUID while leaving the version nibble in byte 7 untouched.
        bytes[0] ^= 0x5A;            // distinguishable from the mailbox guid (version nibble intact)
        bytes[15] ^= 0xA5;
        return new Guid(bytes);
    }

    // -- Directory paths and entry ids ------------------------------------------------

    /// <summary>Org RDN of the simulated Exchange organization.</summary>
    public const string OrganizationDn = "/o=Evribex/ou=Exchange Administrative Group (FYDIBOHF23SPDLT)";
    public const string RecipientsDnPrefix = OrganizationDn + "/cn=Recipients/cn=";
    public const string ServersDnPrefix = OrganizationDn + "/cn=Configuration/cn=Servers/cn=";

    /// <summary>Directory DN of a user object.</summary>
    public static string UserDn(Guid principalId) => RecipientsDnPrefix + principalId.ToString("N");

    /// <summary>Directory DN of the simulated Exchange server hosting the given domain's mailboxes.</summary>
    public static string ServerDn(Guid principalId, string domain)
        => ServersDnPrefix + principalId.ToString("D") + "@" + domain;

    /// <summary>Mailbox-store DN (EssdnMailbox ≡ MailboxDN of the AutoDiscover Protocol response).</summary>
    public static string MailboxDn(Guid principalId, string domain)
        => ServerDn(principalId, domain) + "/cn=Microsoft Private MDB";

    /// <summary>Recovers the user object id from a server, mailbox or user DN, if present.</summary>
    public static Guid? PrincipalIdFromDn(string? dn)
    {
        if (string.IsNullOrEmpty(dn)) return null;
        // Components are checked in order and the first "cn=" value that parses as a GUID wins, so
        // a server DN yields the principal before "/cn=Microsoft Private MDB".
        foreach (var part in dn.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!part.StartsWith("cn=", StringComparison.OrdinalIgnoreCase)) continue;
            var value = part[3..];
            var at = value.IndexOf('@');
            // Server DNs append "@domain" to the GUID; it is cut off before parsing. An '@' at
            // position 0 is left in place, and the parse then fails.
            if (at > 0) value = value[..at];
            if (Guid.TryParse(value, out var id)) return id;
        }
        return null;
    }

    // -- 48-bit GC properties, 64-bit folder/message ids, ROP FIDs --------------------

    public const long MaxGlobCnt = 0xFFFFFFFFFFFFL;

    /// <summary>
    /// 64-bit object id as serialized on the wire: the replica id in bytes 0–1, then the
    /// 48-bit GLOBCNT big-endian in bytes 2–7.
    /// </summary>
    public static ulong MakeId(long globCnt, ushort replId = MailboxReplId)
    {
        // Only values from 0 up to 2^48-1 fit the six counter bytes; anything else throws rather
        // than being truncated.
        if (globCnt is < 0 or > MaxGlobCnt) throw new ArgumentOutOfRangeException(nameof(globCnt));
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(b, replId);
        WriteGlobCnt(b[2..], globCnt);
        // Reading back little-endian puts the replica id in the low 16 bits. For example replId 1
        // with globCnt 0x0102 gives bytes 01 00 00 00 00 00 01 02, which is 0x0201000000000001.
        return BinaryPrimitives.ReadUInt64LittleEndian(b);
    }

    /// <summary>
    /// The replica id sits in the low 16 bits because MakeId writes it first in little-endian
    /// order.
    /// </summary>
    public static ushort ReplIdOf(ulong id) => (ushort)(id & 0xFFFF);

    public static long GlobCntOf(ulong id)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(b, id);
        // Byte 0 of the counter is the most significant, so this is the exact inverse of MakeId
        // for in-range values.
        return ReadGlobCnt(b[2..]);
    }

    /// <summary>Writes a 48-bit big-endian GLOBCNT.</summary>
    public static void WriteGlobCnt(Span<byte> dest, long globCnt)
    {
        for (int i = 0; i < 6; i++)
            dest[i] = (byte)(globCnt >> (8 * (5 - i)));
    }

    public static long ReadGlobCnt(ReadOnlySpan<byte> src)
    {
        long v = 0;
        // The result is always between 0 and 2^48-1, since at most six bytes are shifted in.
        for (int i = 0; i < 6; i++)
            v = (v << 8) | src[i];
        return v;
    }

    /// <summary>
    /// 24-byte long-term id: replica GUID + GLOBCNT. Used for PidTagEntryId and the
    /// search keys; object and parent ids use <see cref="MakeId"/> in wire form.
    /// </summary>
    public static byte[] LongTermId(Guid replGuid, long globCnt)
    {
        var id = new byte[24];
        replGuid.TryWriteBytes(id);
        WriteGlobCnt(id.AsSpan(16), globCnt);
        return id;
    }

    /// <summary>
    /// 22-byte XID `GUID + big-endian 48-bit counter` as stored inside a 23-byte PredecessorChangeList entry or change key.
    /// </summary>
    public static byte[] Xid(Guid replGuid, long globCnt)
    {
        var xid = new byte[22];
        replGuid.TryWriteBytes(xid);
        WriteGlobCnt(xid.AsSpan(16), globCnt);
        return xid;
    }

    /// <summary>PidTagPredecessorChangeList containing one XID with its length byte.</summary>
    public static byte[] PredecessorChangeList(Guid replGuid, long changeNumber)
    {
        var xid = Xid(replGuid, changeNumber);
        var list = new byte[1 + xid.Length];
        // The length prefix is 22, giving 23 bytes in total for a list with one entry.
        list[0] = (byte)xid.Length;
        xid.CopyTo(list, 1);
        return list;
    }

    // -- Folder and message entry ids --------------------------------------------------

    public enum EntryIdKind { Unknown, Folder, Message }

    /// <summary>46-byte folder entry id (mailbox store).</summary>
    public static byte[] FolderEntryId(Guid mailboxGuid, Guid replGuid, long folderGlobCnt, bool publicStore = false)
    {
        var w = new MapiWriter(46);
        // Layout: flags(4) + provider(16) + type(2) + replica GUID(16) + counter(6) + pad(2) = 46
        // bytes, which ParseEntryId matches by length.
        w.WriteUInt32(0);
        w.WriteGuid(publicStore ? PublicFolderProviderUid : mailboxGuid);
        w.WriteUInt16(publicStore ? (ushort)0x0003 : (ushort)0x0001);
        w.WriteGuid(replGuid);
        Span<byte> ig = stackalloc byte[6];
        WriteGlobCnt(ig, folderGlobCnt);
        w.WriteBytes(ig);
        w.WriteUInt16(0);
        return w.ToArray();
    }

    /// <summary>
    /// 70-byte message entry id (mailbox store): the folder part, then the message part,
    /// each carrying the replica GUID first.
    /// </summary>
    public static byte[] MessageEntryId(Guid mailboxGuid, Guid replGuid, long folderGlobCnt,
        long messageGlobCnt, bool publicStore = false)
    {
        var w = new MapiWriter(70);
        w.WriteUInt32(0);
        w.WriteGuid(publicStore ? PublicFolderProviderUid : mailboxGuid);
        // Message ids use type 7 for a mailbox and 9 for a public store, against 1 and 3 for
        // folders. ParseEntryId pairs each type with its length.
        w.WriteUInt16(publicStore ? (ushort)0x0009 : (ushort)0x0007);
        Span<byte> ig = stackalloc byte[6];
        w.WriteGuid(replGuid);
        WriteGlobCnt(ig, folderGlobCnt);
        w.WriteBytes(ig);
        w.WriteUInt16(0);                 // padding
        w.WriteGuid(replGuid);
        WriteGlobCnt(ig, messageGlobCnt);
        w.WriteBytes(ig);
        w.WriteUInt16(0);                 // padding
        return w.ToArray();
    }

    /// <summary>Parses a folder or message entry id; Unknown for anything else.</summary>
    public static (EntryIdKind Kind, Guid Guid, long GlobCnt, long MessageGlob) ParseEntryId(ReadOnlySpan<byte> entryId)
    {
        if (entryId.Length != 46 && entryId.Length != 70)
            return (EntryIdKind.Unknown, Guid.Empty, 0, 0);
        var guid = new Guid(entryId.Slice(4, 16));
        var type = BinaryPrimitives.ReadUInt16LittleEndian(entryId.Slice(20, 2));
        // The folder counter comes after the 4-byte flags, 16-byte provider, 2-byte type and
        // 16-byte replica GUID, so it starts at offset 38.
        var glob = ReadGlobCnt(entryId.Slice(38, 6));
        if (entryId.Length == 46 && (type == 0x0001 || type == 0x0003))
            return (EntryIdKind.Folder, guid, glob, 0);
        if (entryId.Length == 70 && (type == 0x0007 || type == 0x0009))
            return (EntryIdKind.Message, guid, glob, ReadGlobCnt(entryId.Slice(62, 6)));
        return (EntryIdKind.Unknown, Guid.Empty, 0, 0);
    }

    // -- Store, address book and one-off entry ids -------------------------------------

    /// <summary>
    /// StoreEntryId of the private mailbox store: store-wrap provider, "emsmdb.dll", the
    /// wrapped private-store provider, wrapped type 12, server name and mailbox DN.
    /// </summary>
    public static byte[] StoreEntryId(string serverShortName, string mailboxDn)
    {
        var w = new MapiWriter(128);
        w.WriteUInt32(0);
        w.WriteGuid(StoreWrapProviderUid);
        w.WriteByte(0x00);               // version
        w.WriteByte(0x00);               // flag
        // The dll name goes into a fixed 14-byte field, padded with zeros after its 10 ASCII
        // characters.
        var dll = new byte[14];
        Encoding.ASCII.GetBytes("emsmdb.dll").CopyTo(dll, 0);
        w.WriteBytes(dll);
        w.WriteUInt32(0);                // wrapped flags
        w.WriteGuid(PrivateStoreProviderUid);
        w.WriteUInt32(12);               // wrapped type
        w.WriteString8(serverShortName);
        w.WriteString8(mailboxDn);
        return w.ToArray();
    }

    /// <summary>StoreEntryId of the public store (wrapped public-store provider, no mailbox DN).</summary>
    public static byte[] PublicStoreEntryId(string serverShortName)
    {
        var w = new MapiWriter(96);
        w.WriteUInt32(0);
        w.WriteGuid(StoreWrapProviderUid);
        w.WriteByte(0x00); // version
        w.WriteByte(0x00); // flag
        var dll = new byte[14];
        Encoding.ASCII.GetBytes("emsmdb.dll").CopyTo(dll, 0);
        w.WriteBytes(dll);
        w.WriteUInt32(0);                // wrapped flags
        w.WriteGuid(PublicStoreProviderUid);
        w.WriteUInt32(0x00000006);       // wrapped type: public store
        w.WriteString8(serverShortName);
        return w.ToArray();
    }

    /// <summary>Address-book entry id: version 1, display type, then the X500 DN.</summary>
    public static byte[] AddressBookEntryId(string x500Dn, uint displayType = 0)
    {
        var w = new MapiWriter(64 + x500Dn.Length);
        w.WriteUInt32(0);                // flags
        w.WriteGuid(AddressBookProviderUid);
        w.WriteUInt32(1);                // version
        w.WriteUInt32(displayType);
        w.WriteString8(x500Dn);
        return w.ToArray();
    }

    public static string? ParseAddressBookEntryId(ReadOnlySpan<byte> entryId)
    {
        // The DN starts at offset 28, after flags(4), provider(16), version(4) and display
        // type(4). The 29-byte minimum leaves at least one byte for the string.
        if (entryId.Length < 29 || new Guid(entryId.Slice(4, 16)) != AddressBookProviderUid) return null;
        var r = new MapiReader(entryId[28..]);
        // A truncated or malformed string yields null instead of an exception.
        try { return r.ReadString8(); } catch (MapiFormatException) { return null; }
    }

    /// <summary>
    /// One-off entry id: provider flags 0, the one-off provider, version 0, flags 0x9001
    /// (unicode), then display name, address type "SMTP" and the address, all UTF-16.
    /// </summary>
    public static byte[] OneOffEntryId(string displayName, string smtpAddress)
    {
        var w = new MapiWriter(64 + 2 * (displayName.Length + smtpAddress.Length));
        w.WriteUInt32(0);                // providerflags
        w.WriteGuid(OneOffProviderUid);
        w.WriteUInt16(0);                // version
        w.WriteUInt16(0x9001);           // flags
        w.WriteUnicodeString(displayName);
        w.WriteUnicodeString("SMTP");
        w.WriteUnicodeString(smtpAddress);
        return w.ToArray();
    }

    /// <summary>Extracts the address from a one-off entry id (display name, type, address).</summary>
    public static bool TryParseOneOffEntryId(ReadOnlySpan<byte> entryId, out string displayName,
        out string addressType, out string emailAddress)
    {
        displayName = addressType = emailAddress = string.Empty;
        if (entryId.Length < 27 || new Guid(entryId.Slice(4, 16)) != OneOffProviderUid) return false;
        // The high bit of the flags word selects UTF-16 strings. OneOffEntryId writes 0x9001,
        // which sets it.
        bool unicode = (BinaryPrimitives.ReadUInt16LittleEndian(entryId.Slice(22, 2)) & 0x8000) != 0;
        // Unicode ids need at least a 2-byte terminator for each of the three strings after offset
        // 24, so 30 bytes at minimum.
        if (unicode && entryId.Length < 30) return false;
        var r = new MapiReader(entryId[24..]);
        try
        {
            if (unicode)
            {
                displayName = r.ReadUnicodeString();
                addressType = r.ReadUnicodeString();
                emailAddress = r.ReadUnicodeString();
            }
            else
            {
                displayName = r.ReadString8();
                addressType = r.ReadString8();
                emailAddress = r.ReadString8();
            }
            // An empty address counts as a failed parse, even when the id is well formed.
            if (emailAddress.Length == 0) return false;
        }
        catch (MapiFormatException) { displayName = addressType = emailAddress = string.Empty; return false; }
        return true;
    }

    /// <summary>ANSI search key `TYPE:ADDRESS` (upper-cased, NUL-terminated) for name resolution.</summary>
    public static byte[] SearchKey(string addressType, string address)
        => Encoding.ASCII.GetBytes((addressType + ":" + address).ToUpperInvariant() + "\0");
}
