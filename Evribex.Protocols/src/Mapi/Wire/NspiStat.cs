/*
 * Holds the nine fields of an NSPI STAT block, read from and written back as consecutive 32-bit
 * values in one fixed order, and reports whether its code page selects Unicode.
 */
namespace Evribex.Protocols.Mapi.Wire;

/// <summary>STAT (MS-NSPI §2.2.1.1).</summary>
public sealed class NspiStat
{
    public const uint MidBeginningOfTable = 0x00000000;
    public const uint MidCurrent = 0x00000001;
    public const uint MidEndOfTable = 0x00000002;
    /// <summary>Unicode code page (1200).</summary>
    public const uint CodePageUnicode = 0x000004B0;

    public uint SortType { get; set; }
    public uint ContainerId { get; set; }
    public uint CurrentRec { get; set; }
    public int Delta { get; set; }
    public uint NumPos { get; set; }
    public uint TotalRecs { get; set; }
    public uint CodePage { get; set; } = 1252;
    public uint TemplateLocale { get; set; } = 1033;
    public uint SortLocale { get; set; } = 1033;

    /// <summary>
    /// The field order here must match Write, or a stat that is read and written back comes out
    /// with fields swapped; Delta is the only signed field.
    /// </summary>
    public static NspiStat Read(ref MapiReader r) => new()
    {
        SortType = r.ReadUInt32(), ContainerId = r.ReadUInt32(),
        CurrentRec = r.ReadUInt32(), Delta = r.ReadInt32(), NumPos = r.ReadUInt32(),
        TotalRecs = r.ReadUInt32(), CodePage = r.ReadUInt32(),
        TemplateLocale = r.ReadUInt32(), SortLocale = r.ReadUInt32(),
    };

    public void Write(MapiWriter w)
    {
        w.WriteUInt32(SortType); w.WriteUInt32(ContainerId);
        w.WriteUInt32(CurrentRec); w.WriteInt32(Delta); w.WriteUInt32(NumPos);
        w.WriteUInt32(TotalRecs); w.WriteUInt32(CodePage);
        w.WriteUInt32(TemplateLocale); w.WriteUInt32(SortLocale);
    }

    /// <summary>
    /// False with the default code page 1252; true only once CodePage is set or read as 1200.
    /// </summary>
    public bool Unicode => CodePage == CodePageUnicode;
}
