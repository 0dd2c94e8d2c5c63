namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// The 5-bit node-ID type, carried in the low bits of a NID. It says what kind of node an ID names
/// (heap, folder, message, table context or an attachment's entry).
/// </summary>
public static class PstNidType
{
    // [MS-PST] NID_TYPE_*

    public const int Hid = 0x00;
    /// <summary>
    /// Values are the 5-bit type field only, so every constant must stay below 0x20 for Of and With
    /// to round-trip it.
    /// </summary>
    public const int Internal = 0x01;
    public const int NormalFolder = 0x02;
    public const int SearchFolder = 0x03;
    public const int NormalMessage = 0x04;
    public const int Attachment = 0x05;
    /// <summary>
    /// The gap after 0x05 is deliberate; values between are not given names here and Of may still
    /// return them.
    /// </summary>
    public const int AssocMessage = 0x08;
    public const int HierarchyTable = 0x0D;
    public const int ContentsTable = 0x0E;
    public const int AssocContentsTable = 0x0F;
    public const int AttachmentTable = 0x11;
    public const int RecipientTable = 0x12;

    /// <summary>The type stored in the low 5 bits of a NID.</summary>
    public static int Of(uint nid) => (int)(nid & 0x1F);

    /// <summary>Replaces the 5-bit type of a NID, keeping its index.</summary>
    public static uint With(uint nid, int type) => (nid & ~0x1Fu) | (uint)type;
}
