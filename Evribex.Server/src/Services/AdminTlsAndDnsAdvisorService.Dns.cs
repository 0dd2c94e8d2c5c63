using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Server.Services;

public sealed partial class AdminTlsAndDnsAdvisorService
{
    /// <summary>
    /// A record value for comparison: without whitespace, quotes and a trailing semicolon, so the
    /// way a DNS panel splits or quotes a TXT record does not count as a difference.
    /// </summary>
    private static string NormalizeKey(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (!char.IsWhiteSpace(c) && c != '"') sb.Append(c);
        }
        return sb.ToString().TrimEnd(';');
    }

    /// <summary>
    /// A DNS query message (RFC 1035) for one question, with a random id, the RD flag as asked and
    /// optionally an EDNS(0) OPT record advertising a 1232-byte UDP payload.
    /// </summary>
    private static byte[] BuildQueryPacket(string qname, ushort qtype, bool recursionDesired, bool includeEdns0, out ushort txId)
    {
        txId = BinaryPrimitives.ReadUInt16BigEndian(RandomNumberGenerator.GetBytes(2));
        var packet = new List<byte>(64);
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, txId);
        header[2] = recursionDesired ? (byte)0x01 : (byte)0x00;
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(header[10..], includeEdns0 ? (ushort)1 : (ushort)0);
        packet.AddRange(header.ToArray());
        foreach (var label in qname.Trim().TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length > 63) throw new ArgumentException("DNS label longer than 63 bytes.", nameof(qname));
            packet.Add((byte)bytes.Length);
            packet.AddRange(bytes);
        }
        packet.Add(0);
        packet.Add((byte)(qtype >> 8));
        packet.Add((byte)qtype);
        packet.Add(0);
        packet.Add(1); // class IN
        if (includeEdns0)
        {
            // Root name, type OPT (41), UDP payload 1232, extended RCODE/version/flags 0, no data.
            packet.AddRange(new byte[] { 0, 0, 41, 0x04, 0xD0, 0, 0, 0, 0, 0, 0 });
        }
        return packet.ToArray();
    }
}
