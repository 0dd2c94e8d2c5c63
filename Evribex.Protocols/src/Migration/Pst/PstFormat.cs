/*
 * Constants for reading PST messages: the node and stream IDs of the named-property map, the MAPI
 * property IDs that PstMimeBuilder reads to rebuild headers and bodies, and the flag,
 * recipient-type and attach-method values it compares against.
 */
namespace Evribex.Protocols.Migration.Pst;

/// <summary>Knoten und Property-Kennungen der Named-Property-Map.</summary>
internal static class PstIds
{
    public const uint NidNameToIdMap = 0x61;        // Named property map (PC)

    /// <summary>
    /// Property IDs of the three binary streams inside the map node: GUIDs, 8-byte entries, and
    /// length-prefixed UTF-16LE names.
    /// </summary>
    public const ushort NameIdMapGuidStream = 0x0002;
    public const ushort NameIdMapEntryStream = 0x0003;
    public const ushort NameIdMapStringStream = 0x0004;
}

/// <summary>Property-IDs (MS-OXPROPS).</summary>
public static class PstPropertyTag
{
    // ─── Nachrichteneigenschaften ────────────────────────────────────────
    /// <summary>Bit-Maske PidTagMessageFlags.</summary>
    public const ushort MessageFlags = 0x0E07;
    public const ushort MessageSize = 0x0E08;
    public const ushort DisplayTo = 0x0E04;
    public const ushort LastVerbExecuted = 0x1081;
    public const ushort FlagStatus = 0x1090;
    public const ushort Importance = 0x0017; // 0 = low, 1 = normal, 2 = high
    public const ushort ClientSubmitTime = 0x0039;
    public const ushort MessageDeliveryTime = 0x0E06;
    public const ushort CreationTime = 0x3007;
    public const ushort LastModificationTime = 0x3008;

    // Sender / Sent-Representing
    public const ushort SenderAddressType = 0x0C1E;
    public const ushort SenderEmailAddress = 0x0C1F;
    public const ushort SenderName = 0x0C1A;
    public const ushort SenderSmtpAddress = 0x5D01;
    public const ushort SentRepresentingName = 0x0042;
    public const ushort SentRepresentingSmtpAddress = 0x5D02;
    public const ushort SentRepresentingEmailAddress = 0x0065;
    public const ushort SentRepresentingAddressType = 0x0064;

    // RFC-822-Transportfelder
    public const ushort InReplyToId = 0x1042;
    public const ushort InternetMessageId = 0x1035; // message-id
    public const ushort InternetReferences = 0x1039; // references
    public const ushort TransportMessageHeaders = 0x007D;
    public const ushort ReadReceiptRequested = 0x0029;

    // Body
    public const ushort Body = 0x1000; // PT_UNICODE
    /// <summary>
    /// Read only when no HTML body is present; the builder decompresses it and uses the HTML or
    /// text found inside.
    /// </summary>
    public const ushort RtfCompressed = 0x1009; // MS-LZFU-komprimiert
    public const ushort InternetCodepage = 0x3FDE; // für HtmlBody
    /// <summary>HTML-Body als Unicode oder Binary.</summary>
    public const ushort HtmlBody = 0x1013;
}

/// <summary>PidTagMessageFlags-Bits.</summary>
public static class PstMessageFlags
{
    /// <summary>
    /// Bits of MessageFlags: Read sets IsRead and Unsent sets IsDraft in the import result.
    /// </summary>
    public const int Read = 0x01;
    public const int Unsent = 0x08;
}

public static class PstRecipientType
{
    /// <summary>
    /// Compared against the recipient type masked to its low four bits; any other value is treated
    /// as To.
    /// </summary>
    public const int Cc = 0x0002;
    public const int Bcc = 0x0003;
}

public static class PstAttachProps
{
    /// <summary>
    /// Declared attachment size, checked against the remaining size budget before the attachment
    /// data is loaded.
    /// </summary>
    public const ushort AttachSize = 0x0E20;
}

public static class PstAttachMethod
{
    /// <summary>
    /// Attachments with these methods that carry no data are reported as references to external
    /// files.
    /// </summary>
    public const int ByReference = 0x02;
    public const int ByReferenceOnly = 0x04;
    public const int WebFile = 0x07;
}
