using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Security.Transport;

public static partial class MtaStsAndDaneValidator
{
    /// <summary>
    /// One DNS query (RFC 1035) for <paramref name="qname"/>/<paramref name="qtype"/> with recursion
    /// desired, the AD bit set (RFC 6840 §5.7) and an EDNS0 OPT record carrying the DO bit
    /// (RFC 3225), so a validating resolver reports whether the answer is DNSSEC-authenticated.
    /// </summary>
    private static byte[] BuildDnssecAwareQueryPacket(string qname, ushort qtype, out ushort txId)
    {
        txId = (ushort)RandomNumberGenerator.GetInt32(0, 0x10000);
        var buffer = new List<byte>(64);
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header[..2], txId);
        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(2, 2), 0x0120); // RD + AD
        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(4, 2), 1);      // QDCOUNT
        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(10, 2), 1);     // ARCOUNT (OPT)
        buffer.AddRange(header.ToArray());

        foreach (var label in qname.TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length > 63)
                throw new ArgumentException("DNS label longer than 63 octets.", nameof(qname));
            buffer.Add((byte)bytes.Length);
            buffer.AddRange(bytes);
        }
        buffer.Add(0);
        buffer.Add((byte)(qtype >> 8));
        buffer.Add((byte)qtype);
        buffer.Add(0); buffer.Add(1); // QCLASS IN

        // OPT pseudo-record: root name, TYPE 41, UDP payload 1232, extended RCODE/version 0,
        // flags with DO (0x8000), no options.
        buffer.AddRange(new byte[] { 0, 0, 41, 0x04, 0xD0, 0, 0, 0x80, 0, 0, 0 });
        return buffer.ToArray();
    }
}
