/*
 * Builds and parses Sendmail milter wire data: byte codes for commands and replies, bitmasks for
 * negotiated actions and protocol steps, and helpers that produce ready-to-send packets. OptNeg,
 * Macros and Connect assemble a payload and hand it to Packet, which adds the length prefix and
 * command byte. CStrings and ReadCStrings convert between string lists and NUL-terminated UTF-8
 * runs. MilterPacket pairs a command byte with its data bytes. The helpers hold no state.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Evribex.Protocols.Smtp.Filters;

/// <summary>Pure Sendmail milter framing constants and helpers. Network-free.</summary>
public static class MilterProtocol
{
    /// <summary>Supported protocol version.</summary>
    public const uint Version = 6;
    public const int MaxBodyChunk = 65535;
    public const int MaxPacketLength = 1024 * 1024;

    #region Commands and responses
    public const byte CmdAbort = 0x41;
    public const byte CmdBody = 0x42;
    public const byte CmdConnect = 0x43;
    public const byte CmdMacro = 0x44;
    public const byte CmdBodyEob = 0x45;
    public const byte CmdHelo = 0x48;
    public const byte CmdQuitNewConnection = 0x4B;
    public const byte CmdHeader = 0x4C;
    public const byte CmdMail = 0x4D;
    public const byte CmdEoh = 0x4E;
    public const byte CmdOptNeg = 0x4F;
    public const byte CmdQuit = 0x51;
    public const byte CmdRcpt = 0x52;
    public const byte CmdData = 0x54;
    public const byte CmdUnknown = 0x55;

    public const byte RepAddRcpt = 0x2B;
    public const byte RepDelRcpt = 0x2D;
    public const byte RepAddRcptPar = 0x32;
    public const byte RepShutdown = 0x34;
    public const byte RepAccept = 0x61;
    public const byte RepReplBody = 0x62;
    public const byte RepContinue = 0x63;
    public const byte RepDiscard = 0x64;
    public const byte RepChgFrom = 0x65;
    public const byte RepConnFail = 0x66;
    public const byte RepAddHeader = 0x68;
    public const byte RepInsHeader = 0x69;
    public const byte RepSetSymList = 0x6C;
    public const byte RepChgHeader = 0x6D;
    public const byte RepProgress = 0x70;
    public const byte RepQuarantine = 0x71;
    public const byte RepReject = 0x72;
    public const byte RepSkip = 0x73;
    public const byte RepTempFail = 0x74;
    public const byte RepReplyCode = 0x79;
    #endregion

    #region Action and protocol capability flags
    public const uint ActAddHeaders = 1u << 0;
    public const uint ActChangeBody = 1u << 1;
    public const uint ActAddRcpt = 1u << 2;
    public const uint ActDelRcpt = 1u << 3;
    public const uint ActChangeHeaders = 1u << 4;
    public const uint ActQuarantine = 1u << 5;
    public const uint ActChangeFrom = 1u << 6;
    public const uint ActAddRcptPar = 1u << 7;
    public const uint ActSetSymList = 1u << 8;
    /// <summary>
    /// Every action bit from ActAddHeaders to ActAddRcptPar is offered, but ActSetSymList is left
    /// out.
    /// </summary>
    public const uint OfferedActions = ActAddHeaders | ActChangeBody
        | ActAddRcpt | ActDelRcpt | ActChangeHeaders | ActQuarantine
        | ActChangeFrom | ActAddRcptPar;

    public const uint NoConnect = 1u;
    public const uint NoHelo = 2u;
    public const uint NoMail = 4u;
    public const uint NoRcpt = 8u;
    public const uint NoBody = 16u;
    public const uint NoHeaders = 32u;
    public const uint NoEoh = 64u;
    public const uint NoReplyHeader = 128u;
    public const uint NoUnknown = 256u;
    public const uint NoData = 512u;
    public const uint Skip = 1024u;
    public const uint RcptRej = 2048u;
    public const uint NoReplyConnect = 1u << 12;
    public const uint NoReplyHelo = 1u << 13;
    public const uint NoReplyMail = 1u << 14;
    public const uint NoReplyRcpt = 1u << 15;
    public const uint NoReplyData = 1u << 16;
    public const uint NoReplyUnknown = 1u << 17;
    public const uint NoReplyEoh = 1u << 18;
    public const uint NoReplyBody = 1u << 19;
    public const uint HeaderLeadingSpace = 1u << 20;
    /// <summary>
    /// Sets every flag in bits 0 through 20 except RcptRej: (1 &lt;&lt; 21) - 1 is 2097151, and
    /// clearing bit 11 (2048) gives 2095103.
    /// </summary>
    public const uint OfferedProtocol = ((1u << 21) - 1) & ~RcptRej;
    #endregion

    public static byte[] Packet(byte command, ReadOnlySpan<byte> data)
    {
        // Four bytes hold the length field and one byte holds the command, so a payload of n bytes
        // yields an array of n + 5 bytes.
        var output = new byte[5 + data.Length];
        // The length counts the command byte plus the data, not the field itself. For example, 12
        // data bytes give a length of 13 and a 17-byte array.
        BinaryPrimitives.WriteUInt32BigEndian(output, (uint)(data.Length + 1));
        output[4] = command;
        data.CopyTo(output.AsSpan(5));
        return output;
    }

    public static byte[] CStrings(params string[] values)
    {
        using var output = new MemoryStream();
        foreach (var value in values)
        {
            // Embedded NULs are stripped so that a value cannot end early and split into extra
            // strings when the receiver reads it. Each value is then terminated by a single zero
            // byte.
            var bytes = System.Text.Encoding.UTF8.GetBytes(value.Replace("\0", string.Empty));
            output.Write(bytes);
            output.WriteByte(0);
        }
        return output.ToArray();
    }

    public static byte[] OptNeg(uint version, uint actions, uint protocol)
    {
        // The version, actions and protocol fields are 32-bit big-endian values at offsets 0, 4
        // and 8.
        var data = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(data, version);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), actions);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), protocol);
        return Packet(CmdOptNeg, data);
    }

    public static byte[] Macros(byte forCommand, IEnumerable<KeyValuePair<string, string>> macros)
    {
        using var output = new MemoryStream();
        // The first payload byte names the command these macros apply to. NUL-terminated name and
        // value pairs follow it.
        output.WriteByte(forCommand);
        foreach (var (name, value) in macros)
        {
            // Pairs with a null or empty name are dropped. A null value is sent as an empty
            // string.
            if (string.IsNullOrEmpty(name))
                continue;
            output.Write(CStrings(name, value ?? string.Empty));
        }
        return Packet(CmdMacro, output.ToArray());
    }

    public static byte[] Connect(string hostName, IPAddress? ip, int port)
    {
        using var output = new MemoryStream();
        output.Write(CStrings(hostName));
        if (ip is null)
        {
            // An unknown family is sent as the single byte 'U', with no port or address after it.
            output.WriteByte((byte)'U');
        }
        else
        {
            var address = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
            output.WriteByte(address.AddressFamily == AddressFamily.InterNetworkV6
                ? (byte)'6' : (byte)'4');
            Span<byte> portBytes = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(
                portBytes, (ushort)Math.Clamp(port, 0, 65535));
            output.Write(portBytes);
            output.Write(CStrings(address.ToString()));
        }
        return Packet(CmdConnect, output.ToArray());
    }

    public static List<string> ReadCStrings(ReadOnlySpan<byte> data)
    {
        var values = new List<string>();
        while (data.Length > 0)
        {
            // An empty span yields an empty list. Bytes after the last NUL that have no terminator
            // become a final string. For "a\0\0", the first pass adds "a" and leaves "\0", and the
            // next pass adds "" and leaves nothing.
            var end = data.IndexOf((byte)0);
            if (end < 0)
            {
                values.Add(System.Text.Encoding.UTF8.GetString(data));
                break;
            }
            values.Add(System.Text.Encoding.UTF8.GetString(data[..end]));
            data = data[(end + 1)..];
        }
        return values;
    }
}

public readonly record struct MilterPacket(byte Command, byte[] Data)
{
    /// <summary>
    /// Shows the command byte as its ASCII character; for example, 0x4D gives "M".
    /// </summary>
    public string CommandName => ((char)Command).ToString();
}
