// Stand-in for the outside Kerberos.NET library (not served by NuGet here): the Kerberos message
// entities the server reads. KrbApReq.DecodeApplication reads the unencrypted part of an AP-REQ
// (RFC 4120 5.5.1) far enough to name the service of its ticket; nothing here decrypts.
using System.Formats.Asn1;
using System.Text;
using Kerberos.NET.Crypto;

namespace Kerberos.NET.Entities;

public enum PrincipalNameType
{
    NT_PRINCIPAL = 1,
    NT_SRV_INST = 2,
}

/// <summary>AP options of an AP-REQ (RFC 4120 5.5.1, bit 2 is mutual-required).</summary>
[Flags]
public enum ApOptions
{
    MutualRequired = 1 << 29,
}

/// <summary>A principal name with its realm.</summary>
public class PrincipalName
{
    public PrincipalName(PrincipalNameType type, string? realm, IEnumerable<string> names)
    {
        Type = type;
        Realm = realm;
        Names = names.ToArray();
    }

    public PrincipalNameType Type { get; }
    public string? Realm { get; }
    public string[] Names { get; }

    public static explicit operator KrbPrincipalName(PrincipalName name)
        => new() { Type = name.Type, Name = name.Names };
}

/// <summary>A principal name as it stands in a Kerberos message (without realm).</summary>
public class KrbPrincipalName
{
    public PrincipalNameType Type { get; init; }
    public string[] Name { get; init; } = [];
}

public class KrbTicket
{
    public string Realm { get; init; } = string.Empty;
    public KrbPrincipalName SName { get; init; } = new();
}

/// <summary>The decrypted part of a ticket.</summary>
public class KrbEncTicketPart
{
    public string CRealm { get; init; } = string.Empty;
    public KrbPrincipalName CName { get; init; } = new();
}

public class KrbChecksum
{
    public ChecksumType Type { get; init; }
    public ReadOnlyMemory<byte> Checksum { get; init; }
}

public class KrbEncryptionKey
{
    public EncryptionType EType { get; init; }
    public ReadOnlyMemory<byte> KeyValue { get; init; }

    public KerberosKey AsKey() => new(KeyValue.ToArray(), null, null, null, null, null, EType, default, null, null);
}

public class KrbAuthenticator
{
    public DateTimeOffset CTime { get; init; }
    public int CuSec { get; init; }
    public KrbChecksum? Checksum { get; init; }
    public KrbEncryptionKey? Subkey { get; init; }
    public int? SequenceNumber { get; init; }
}

/// <summary>The mutual-authentication reply (AP-REP).</summary>
public class KrbApRep
{
    private readonly ReadOnlyMemory<byte> _encoded;

    internal KrbApRep(ReadOnlyMemory<byte> encoded) => _encoded = encoded;

    public ReadOnlyMemory<byte> EncodeApplication() => _encoded;
}

/// <summary>An AP-REQ; only the ticket's plain part is read.</summary>
public class KrbApReq
{
    private static readonly Asn1Tag ApReqTag = new(TagClass.Application, 14, true);
    private static readonly Asn1Tag TicketTag = new(TagClass.Application, 1, true);

    public KrbTicket Ticket { get; init; } = new();

    /// <summary>Reads the AP-REQ's ticket realm and service name. Throws AsnContentException on malformed input.</summary>
    public static KrbApReq DecodeApplication(ReadOnlyMemory<byte> encoded)
    {
        var reader = new AsnReader(encoded, AsnEncodingRules.BER);
        var apReq = reader.ReadSequence(ApReqTag).ReadSequence();
        KrbTicket? ticket = null;
        while (apReq.HasData)
        {
            var tag = apReq.PeekTag();
            if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 3)
                ticket = ReadTicket(apReq.ReadSequence(tag));
            else
                apReq.ReadEncodedValue();
        }
        return new KrbApReq { Ticket = ticket ?? throw new AsnContentException("AP-REQ carries no ticket.") };
    }

    private static KrbTicket ReadTicket(AsnReader explicitTicket)
    {
        var ticket = explicitTicket.ReadSequence(TicketTag).ReadSequence();
        var realm = string.Empty;
        KrbPrincipalName? sname = null;
        while (ticket.HasData)
        {
            var tag = ticket.PeekTag();
            if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 1)
                realm = ReadKerberosString(ticket.ReadSequence(tag));
            else if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                sname = ReadPrincipalName(ticket.ReadSequence(tag));
            else
                ticket.ReadEncodedValue();
        }
        return new KrbTicket { Realm = realm, SName = sname ?? throw new AsnContentException("Ticket carries no service name.") };
    }

    private static KrbPrincipalName ReadPrincipalName(AsnReader explicitName)
    {
        var name = explicitName.ReadSequence();
        var type = PrincipalNameType.NT_PRINCIPAL;
        var parts = new List<string>();
        while (name.HasData)
        {
            var tag = name.PeekTag();
            if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 0)
            {
                name.ReadSequence(tag).TryReadInt32(out var t);
                type = (PrincipalNameType)t;
            }
            else if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 1)
            {
                var strings = name.ReadSequence(tag).ReadSequence();
                while (strings.HasData) parts.Add(ReadKerberosString(strings));
            }
            else
                name.ReadEncodedValue();
        }
        return new KrbPrincipalName { Type = type, Name = parts.ToArray() };
    }

    private static string ReadKerberosString(AsnReader reader)
    {
        // KerberosString is a GeneralString (RFC 4120 5.2.1); its bytes are read as UTF-8.
        var tag = reader.PeekTag();
        if (reader.TryReadPrimitiveCharacterStringBytes(tag, out var bytes))
            return Encoding.UTF8.GetString(bytes.Span);
        throw new AsnContentException("Constructed Kerberos string.");
    }
}
