/*
 * Defines the 16-bit property type codes, plus helpers that split a 32-bit property tag into its
 * high 16-bit ID and low 16-bit type or rebuild it. PropValue pairs such a tag with a decoded
 * value and reads Type and Id back from the tag on each access.
 */
namespace Evribex.Protocols.Mapi.Wire;

/// <summary>
/// The 16-bit property type carried in the low half of every property
/// tag [MS-OXCDATA] 2.11.1.
/// </summary>
public static class PropType
{
    public const ushort Unspecified = 0x0000;
    public const ushort Null = 0x0001;
    public const ushort Int16 = 0x0002;
    public const ushort Int32 = 0x0003;
    public const ushort Float32 = 0x0004;
    public const ushort Float64 = 0x0005;
    public const ushort Currency = 0x0006;
    public const ushort FloatingTime = 0x0007;
    public const ushort Error = 0x000A;
    public const ushort Boolean = 0x000B;
    public const ushort Object = 0x000D;
    public const ushort Int64 = 0x0014;
    public const ushort String8 = 0x001E;
    public const ushort Unicode = 0x001F;
    public const ushort Time = 0x0040;
    public const ushort Guid = 0x0048;
    public const ushort ServerId = 0x00FB;
    public const ushort Restriction = 0x00FD;
    public const ushort RuleAction = 0x00FE;
    public const ushort Binary = 0x0102;

    // Multi-valued (MV_FLAG set).
    public const ushort MultiFlag = 0x1000;
    /// <summary>
    /// Multi-valued types are the base type with the 0x1000 bit set, so MvInt32 is 0x1003 and
    /// MvBinary is 0x1102.
    /// </summary>
    public const ushort MvInt16 = Int16 | MultiFlag;
    public const ushort MvInt32 = Int32 | MultiFlag;
    public const ushort MvFloat32 = Float32 | MultiFlag;
    public const ushort MvFloat64 = Float64 | MultiFlag;
    public const ushort MvCurrency = Currency | MultiFlag;
    public const ushort MvFloatingTime = FloatingTime | MultiFlag;
    public const ushort MvInt64 = Int64 | MultiFlag;
    public const ushort MvString8 = String8 | MultiFlag;
    public const ushort MvUnicode = Unicode | MultiFlag;
    public const ushort MvTime = Time | MultiFlag;
    public const ushort MvGuid = Guid | MultiFlag;
    public const ushort MvBinary = Binary | MultiFlag;

    public static ushort Of(uint tag) => (ushort)(tag & 0xFFFF);
    public static ushort IdOf(uint tag) => (ushort)(tag >> 16);
    /// <summary>
    /// For example, Tag(0x3001, 0x001F) gives 0x3001001F. WithType keeps the high ID half and
    /// replaces only the low half.
    /// </summary>
    public static uint Tag(ushort id, ushort type) => (uint)id << 16 | type;
    public static uint WithType(uint tag, ushort type) => (tag & 0xFFFF0000u) | type;

    /// <summary>
    /// Only the two single-valued string types match; MvString8 and MvUnicode carry the
    /// multi-valued bit and return false.
    /// </summary>
    public static bool IsString(ushort type) => type is String8 or Unicode;
}

/// <summary>A <see cref="PropType.Error"/> property value.</summary>
public readonly record struct MapiErrorValue(uint Code);

/// <summary>
/// One decoded property: its full 32-bit tag ([MS-OXCDATA] 2.11.1, the
/// 16-bit ID over the 16-bit type) and a C# value.
/// </summary>
public readonly record struct PropValue(uint Tag, object? Value)
{
    public ushort Type => PropType.Of(Tag);
    public ushort Id => PropType.IdOf(Tag);

    /// <summary>
    /// Keeps the property ID but changes the type to Error, so tag 0x3001001F with any code becomes
    /// 0x3001000A holding a MapiErrorValue.
    /// </summary>
    public static PropValue Error(uint tag, uint code) =>
        new(PropType.WithType(tag, PropType.Error), new MapiErrorValue(code));
}
