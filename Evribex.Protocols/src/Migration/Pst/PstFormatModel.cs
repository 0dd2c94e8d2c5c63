/*
 * Plain data holders for a folder and a recipient read from a PST store. All properties are
 * init-only; a folder must be given Nid and Name when it is created, and every other property
 * falls back to its default (empty string, null or 0).
 */
namespace Evribex.Protocols.Migration.Pst;

/// <summary>Ordneransicht aus der Hierarchie-Tabelle des Informationsspeichers.</summary>
public sealed class PstFolder
{
    public required uint Nid { get; init; }
    public required string Name { get; init; }
    public string ContainerClass { get; init; } = string.Empty;
    public int ContentCount { get; init; }
    public uint ParentNid { get; init; }
}

/// <summary>Empfänger (Tabellenzeile des Empfängertabellen-Unterknotens).</summary>
public sealed class PstRecipient
{
    public int Type { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string? EmailAddress { get; init; }
    public string? AddressType { get; init; }
    public string? SmtpAddress { get; init; }
    public int Flags { get; init; }
    public int TrackStatus { get; init; }
}
