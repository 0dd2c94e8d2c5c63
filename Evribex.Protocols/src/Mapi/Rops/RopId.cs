/*
 * Maps ROP identifier bytes to the names of the constants declared here. The public byte constants
 * are the only source: a private dictionary is built from them by reflection when the type is
 * initialized, so a new constant is picked up by Name with no other change. Name looks a byte up
 * in that dictionary and falls back to a hex string when no constant has that value. A request's
 * RopId byte can be compared with these constants and passed to Name to get a readable label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopId, defined in [MS-OXCROPS] section 2.2. Identifies the operation a ROP performs.
/// </summary>
public static class RopId
{
    /// <summary>
    /// Built once from every public static byte constant declared in this class. IsLiteral keeps
    /// only const fields, and the Public flag leaves out this private dictionary. Grouping by value
    /// before ToDictionary means two constants sharing a byte would not make ToDictionary throw
    /// during type initialization; the name kept is the first field the reflection call returns for
    /// that value. The null-forgiving cast holds because a literal byte field always has a raw
    /// constant value.
    /// </summary>
    private static readonly Dictionary<byte, string> Names = typeof(RopId)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral && f.FieldType == typeof(byte))
        .GroupBy(f => (byte)f.GetRawConstantValue()!)
        .ToDictionary(g => g.Key, g => g.First().Name);

    /// <summary>
    /// Returns the constant's name when the byte matches one, otherwise "0x" followed by two
    /// uppercase hex digits. For example, Name(0x3E) gives "GetPermissionsTable", while Name(0x28),
    /// which no constant uses, gives "0x28". The result is never null for any byte.
    /// </summary>
    public static string Name(byte id) => Names.TryGetValue(id, out var name) ? name : $"0x{id:X2}";

    /// <summary>
    /// No constant uses 0x00, so Name(0x00) returns "0x00".
    /// </summary>
    public const byte Release = 0x01;
    public const byte OpenFolder = 0x02;
    public const byte OpenMessage = 0x03;
    public const byte GetHierarchyTable = 0x04;
    public const byte GetContentsTable = 0x05;
    public const byte CreateMessage = 0x06;
    public const byte GetPropertiesSpecific = 0x07;
    public const byte GetPropertiesAll = 0x08;
    public const byte GetPropertiesList = 0x09;
    public const byte SetProperties = 0x0A;
    public const byte DeleteProperties = 0x0B;
    public const byte SaveChangesMessage = 0x0C;
    public const byte RemoveAllRecipients = 0x0D;
    public const byte ModifyRecipients = 0x0E;
    public const byte ReadRecipients = 0x0F;
    public const byte ReloadCachedInformation = 0x10;
    public const byte SetMessageReadFlag = 0x11;
    public const byte SetColumns = 0x12;
    public const byte SortTable = 0x13;
    public const byte Restrict = 0x14;
    public const byte QueryRows = 0x15;
    public const byte GetStatus = 0x16;
    public const byte QueryPosition = 0x17;
    public const byte SeekRow = 0x18;
    public const byte SeekRowBookmark = 0x19;
    public const byte SeekRowFractional = 0x1A;
    public const byte CreateBookmark = 0x1B;
    public const byte CreateFolder = 0x1C;
    public const byte DeleteFolder = 0x1D;
    public const byte DeleteMessages = 0x1E;
    public const byte GetMessageStatus = 0x1F;
    public const byte SetMessageStatus = 0x20;
    public const byte GetAttachmentTable = 0x21;
    public const byte OpenAttachment = 0x22;
    public const byte CreateAttachment = 0x23;
    public const byte DeleteAttachment = 0x24;
    public const byte SaveChangesAttachment = 0x25;
    public const byte SetReceiveFolder = 0x26;
    public const byte GetReceiveFolder = 0x27;
    /// <summary>
    /// 0x28 is skipped, and so are 0x3C, 0x3D, 0x62, 0x65, 0x6A, 0x71, 0x7C, 0x7D and every other
    /// unlisted byte; Name returns the hex form for each of them.
    /// </summary>
    public const byte RegisterNotification = 0x29;
    public const byte Notify = 0x2A;
    public const byte OpenStream = 0x2B;
    public const byte ReadStream = 0x2C;
    public const byte WriteStream = 0x2D;
    public const byte SeekStream = 0x2E;
    public const byte SetStreamSize = 0x2F;
    public const byte SetSearchCriteria = 0x30;
    public const byte GetSearchCriteria = 0x31;
    public const byte SubmitMessage = 0x32;
    public const byte MoveCopyMessages = 0x33;
    public const byte AbortSubmit = 0x34;
    public const byte MoveFolder = 0x35;
    public const byte CopyFolder = 0x36;
    public const byte QueryColumnsAll = 0x37;
    public const byte Abort = 0x38;
    public const byte CopyTo = 0x39;
    public const byte CopyToStream = 0x3A;
    public const byte CloneStream = 0x3B;
    /// <summary>
    /// Declaration order does not follow the values (0x3E, 0x40, 0x41, then 0x3F). The lookup is
    /// keyed by value, so reordering changes nothing in Name's results as long as every value stays
    /// distinct.
    /// </summary>
    public const byte GetPermissionsTable = 0x3E;
    public const byte ModifyPermissions = 0x40;
    public const byte ModifyRules = 0x41;
    public const byte GetRulesTable = 0x3F;
    public const byte GetOwningServers = 0x42;
    public const byte LongTermIdFromId = 0x43;
    public const byte IdFromLongTermId = 0x44;
    public const byte PublicFolderIsGhosted = 0x45;
    public const byte OpenEmbeddedMessage = 0x46;
    public const byte SetSpooler = 0x47;
    public const byte SpoolerLockMessage = 0x48;
    public const byte GetAddressTypes = 0x49;
    public const byte TransportSend = 0x4A;
    /// <summary>
    /// 0x50 to 0x52 come before 0x4B to 0x4F here; as above, only distinct values matter to the
    /// dictionary.
    /// </summary>
    public const byte Progress = 0x50;
    public const byte TransportNewMail = 0x51;
    public const byte GetValidAttachments = 0x52;
    public const byte FastTransferSourceCopyMessages = 0x4B;
    public const byte FastTransferSourceCopyFolder = 0x4C;
    public const byte FastTransferSourceCopyTo = 0x4D;
    public const byte FastTransferSourceGetBuffer = 0x4E;
    public const byte FastTransferDestinationConfigure = 0x53;
    public const byte FastTransferDestinationPutBuffer = 0x54;
    public const byte FindRow = 0x4F;
    public const byte GetNamesFromPropertyIds = 0x55;
    public const byte GetPropertyIdsFromNames = 0x56;
    public const byte UpdateDeferredActionMessages = 0x57;
    public const byte EmptyFolder = 0x58;
    public const byte ExpandRow = 0x59;
    public const byte CollapseRow = 0x5A;
    public const byte LockRegionStream = 0x5B;
    public const byte UnlockRegionStream = 0x5C;
    public const byte CommitStream = 0x5D;
    public const byte GetStreamSize = 0x5E;
    public const byte QueryNamedProperties = 0x5F;
    public const byte GetPerUserLongTermIds = 0x60;
    public const byte GetPerUserGuid = 0x61;
    public const byte ReadPerUserInformation = 0x63;
    public const byte WritePerUserInformation = 0x64;
    public const byte SetReadFlags = 0x66;
    public const byte CopyProperties = 0x67;
    public const byte GetReceiveFolderTable = 0x68;
    public const byte FastTransferSourceCopyProperties = 0x69;
    public const byte GetCollapseState = 0x6B;
    public const byte SetCollapseState = 0x6C;
    public const byte GetTransportFolder = 0x6D;
    public const byte Pending = 0x6E;
    public const byte OptionsData = 0x6F;
    public const byte SynchronizationConfigure = 0x70;
    public const byte SynchronizationImportMessageChange = 0x72;
    public const byte SynchronizationImportHierarchyChange = 0x73;
    public const byte SynchronizationImportDeletes = 0x74;
    public const byte SynchronizationUploadStateStreamBegin = 0x75;
    public const byte SynchronizationUploadStateStreamContinue = 0x76;
    public const byte SynchronizationUploadStateStreamEnd = 0x77;
    public const byte SynchronizationImportMessageMove = 0x78;
    public const byte SetPropertiesNoReplicate = 0x79;
    public const byte DeletePropertiesNoReplicate = 0x7A;
    public const byte GetStoreState = 0x7B;
    public const byte SynchronizationOpenCollector = 0x7E;
    public const byte GetLocalReplicaIds = 0x7F;
    public const byte SynchronizationImportReadStateChanges = 0x80;
    public const byte ResetTable = 0x81;
    public const byte SynchronizationGetTransferState = 0x82;
    public const byte FreeBookmark = 0x89;
    public const byte WriteAndCommitStream = 0x90;
    public const byte HardDeleteMessages = 0x91;
    public const byte HardDeleteMessagesAndSubfolders = 0x92;
    public const byte SetLocalReplicaMidsetDeleted = 0x93;
    /// <summary>
    /// 0xA3 is listed before 0x9D; the order has no effect on lookups.
    /// </summary>
    public const byte WriteStreamExtended = 0xA3;
    public const byte FastTransferDestinationPutBufferExtended = 0x9D;
    /// <summary>
    /// The top of the byte range is used too: 0xF9, 0xFE and 0xFF each have a name, so Name(0xFF)
    /// yields "BufferTooSmall" rather than "0xFF".
    /// </summary>
    public const byte Backoff = 0xF9;
    public const byte Logon = 0xFE;
    public const byte BufferTooSmall = 0xFF;
}
