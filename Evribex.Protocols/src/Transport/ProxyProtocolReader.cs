using System.Buffers.Binary;
using System.Net;
using System.Text;
using Evribex.Core.Diagnostics;

namespace Evribex.Protocols.Transport;

/// <summary>
/// Core SMTP/IMAP glue: peeks the first bytes of an inbound stream for PROXY protocol v1/v2
/// headers and unwraps the real client address when the immediate peer is a trusted proxy.
/// </summary>
public static class ProxyProtocolReader
{
    // v2 magic: 0D 0A 0D 0A 00 0D 0A 51 55 49 54 0A (12 bytes)
    private static readonly byte[] V2Magic = [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51,
                                               0x55, 0x49, 0x54, 0x0A];
    // v1 magic uses ASCII "PROXY " (6 bytes)
    private static readonly byte[] V1Magic = "PROXY "u8.ToArray();

    /// <summary>
    /// Returns true when <paramref name="remoteIp"/> is covered by one of
    /// <paramref name="trustedCidrs"/>. Accepts bare IPs ("10.0.0.1") and prefix notation
    /// ("10.0.0.0/8", "::1/128"). IPv4-mapped IPv6 addresses are normalized before comparison.
    /// </summary>
    public static bool IsTrustedProxy(IPAddress remoteIp, IReadOnlyList<string> trustedCidrs)
    {
        // A null or empty list trusts nobody, so every peer takes the untrusted sniff path.
        if (trustedCidrs is not { Count: > 0 })
            return false;
        if (remoteIp.IsIPv4MappedToIPv6)
            remoteIp = remoteIp.MapToIPv4();

        foreach (var entry in trustedCidrs)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;
            if (IPNetwork.TryParse(entry.Trim(), out var cidr))
            {
                // Skipping other families keeps an IPv4 range from being tested against an IPv6
                // peer.
                if (cidr.BaseAddress.AddressFamily != remoteIp.AddressFamily)
                    continue;
                if (cidr.Contains(remoteIp))
                    return true;
                continue;
            }
            // Fall through: try as bare IP.
            if (IPAddress.TryParse(entry.Trim(), out var bare) && bare.Equals(remoteIp))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Peeks the first bytes of <paramref name="rawStream"/> for a PROXY protocol v1/v2 header,
    /// returning a possibly-wrapped stream and the unwrapped client IP. If the peer is not in
    /// the trusted CIDR list, or no PROXY header is present, the peer IP is returned unchanged.
    /// </summary>
    public static async Task<(Stream Stream, IPAddress EffectiveRemoteIp, bool ProxyUnwrapped)>
        UnwrapIfTrustedAsync(
            Stream rawStream,
            IPAddress socketPeerIp,
            Evribex.Core.Abstractions.ClusterOptions clusterOptions,
            CancellationToken cancellationToken = default,
            int initialWaitMs = 300,
            string? protocolName = null)
    {
        // Trust is checked before EnableProxyProtocol, so untrusted peers are always sniffed even
        // when the feature is off.
        if (!IsTrustedProxy(socketPeerIp, clusterOptions?.TrustedProxyCidrs))
        {
            // Untrusted peer: wrap stream with an observability-only sniff that reports a stray PROXY header.
            var peerText = socketPeerIp.ToString();
            var protocol = protocolName ?? "TCP";
            var wrapped = new ProxyHeaderSniffStream(rawStream, first => {
                if (UntrustedProxyHeaderNotice.LooksLikeProxyProtocol(first))
                    UntrustedProxyHeaderNotice.Shared.ReportProxyProtocol(peerText, protocol);
            });
            return (wrapped, socketPeerIp, false);
        }
        if (clusterOptions is null || !clusterOptions.EnableProxyProtocol)
            return (rawStream, socketPeerIp, false);

        var peekBuf = new byte[16];
        int firstRead;
        using (var peekCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The wait is held to 50..5000 ms; an initialWaitMs of 10 becomes 50, one of 60000
            // becomes 5000.
            peekCts.CancelAfter(Math.Clamp(initialWaitMs, 50, 5000));
            try
            {
                firstRead = await rawStream.ReadAsync(peekBuf.AsMemory(0, 16), peekCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Peek timeout: the client may not have sent anything yet.
                return (rawStream, socketPeerIp, false);
            }
        }
        // Zero bytes means the peer closed before sending anything; no prefix needs replaying.
        if (firstRead == 0)
            return (rawStream, socketPeerIp, false);

        // v2 detection: peeked bytes match the start of the 12-byte magic.
        int magicCheck = Math.Min(firstRead, V2Magic.Length);
        // Comparing only the bytes read so far lets a short first read that is a magic prefix
        // still go on to the full 16-byte check.
        if (peekBuf.AsSpan(0, magicCheck).SequenceEqual(V2Magic.AsSpan(0, magicCheck)))
        {
            // Read remaining header bytes up to 16.
            while (firstRead < 16)
            {
                // This and later reads use only the caller's token, so the peek timeout no longer
                // applies once the magic prefix matched.
                int more = await rawStream.ReadAsync(peekBuf.AsMemory(firstRead, 16 - firstRead), cancellationToken)
                    .ConfigureAwait(false);
                if (more == 0)
                {
                    // The stream ended early, so the partial bytes are handed back unparsed and no
                    // address is taken from them.
                    var prefixOnly = new PrefixedReadStream(peekBuf, 0, firstRead, rawStream);
                    return (prefixOnly, socketPeerIp, false);
                }
                firstRead += more;
            }
            // A partial match that fails here on the full 12 bytes falls through to v1 and plain
            // handling with all 16 bytes kept.
            if (peekBuf.AsSpan(0, 12).SequenceEqual(V2Magic))
            {
                byte verCmd = peekBuf[12];
                byte famProto = peekBuf[13];
                ushort addrLen = BinaryPrimitives.ReadUInt16BigEndian(peekBuf.AsSpan(14, 2));
                // The high nibble must be version 2; lengths above 2048 are refused before
                // allocating the address block.
                if ((verCmd >> 4) != 2 || addrLen > 2048)
                    throw new InvalidDataException("Malformed PROXY protocol v2 header.");

                // The address block is always read in full, even for LOCAL or an unknown family,
                // so the next read starts at protocol data.
                var addrBuf = addrLen > 0 ? new byte[addrLen] : Array.Empty<byte>();
                if (addrLen > 0)
                    await ReadExactAsync(rawStream, addrBuf, cancellationToken).ConfigureAwait(false);

                int cmd = verCmd & 0x0F;
                if (cmd == 0)
                {
                    // LOCAL: keep socket peer.
                    return (rawStream, socketPeerIp, true);
                }
                if (cmd == 1)
                {
                    int addrFamily = famProto >> 4; // 1=AF_INET, 2=AF_INET6
                    // An IPv4 block is 12 bytes: source 4, destination 4, source port 2,
                    // destination port 2; the source address comes first.
                    if (addrFamily == 1 && addrBuf.Length >= 12)
                    {
                        var ip = new IPAddress(addrBuf.AsSpan(0, 4));
                        return (rawStream, ip, true);
                    }
                    // An IPv6 block is 36 bytes: two 16-byte addresses and two 2-byte ports.
                    if (addrFamily == 2 && addrBuf.Length >= 36)
                    {
                        var ip = new IPAddress(addrBuf.AsSpan(0, 16));
                        if (ip.IsIPv4MappedToIPv6)
                            ip = ip.MapToIPv4();
                        return (rawStream, ip, true);
                    }
                    // Other families (e.g. UNIX sockets) or short blocks keep the socket peer but
                    // still count as unwrapped.
                    return (rawStream, socketPeerIp, true);
                }
                throw new InvalidDataException($"Unsupported PROXY protocol v2 command 0x{cmd:X}.");
            }
        }

        // v1 detection: ASCII "PROXY ".
        int v1Check = Math.Min(firstRead, V1Magic.Length);
        if (peekBuf.AsSpan(0, v1Check).SequenceEqual(V1Magic.AsSpan(0, v1Check)))
        {
            // Continue reading until CRLF.
            var line = new byte[128];
            // The first 16 bytes cannot reach the 107-byte limit, so they fit in the 128-byte line
            // buffer.
            Buffer.BlockCopy(peekBuf, 0, line, 0, firstRead);
            int total = firstRead;
            while (true)
            {
                int idx = Array.IndexOf(line, (byte)0x0A, 0, total);
                if (idx >= 0)
                {
                    // A LF inside the first six bytes means the match was only a prefix of "PROXY
                    // ", so the data is not a header.
                    if (total < 6 || !line.AsSpan(0, 6).SequenceEqual(V1Magic))
                        return (new PrefixedReadStream(line, 0, total, rawStream), socketPeerIp, false); // malformed → treat as plain stream
                    // A trailing CR is dropped; a bare LF ending is accepted too.
                    int lineEnd = idx > 0 && line[idx - 1] == 0x0D ? idx - 1 : idx;
                    var headerLine = Encoding.ASCII.GetString(line, 0, lineEnd);
                    var parsedIp = ParseV1ClientIp(headerLine, socketPeerIp);
                    // Bytes read past the LF belong to the protocol and are replayed ahead of the
                    // stream.
                    int extraLen = total - (idx + 1);
                    var outStream = extraLen > 0
                        ? new PrefixedReadStream(line, idx + 1, extraLen, rawStream)
                        : rawStream;
                    return (outStream, parsedIp, true);
                }
                // The v1 limit is 107 bytes including CRLF; reaching 108 without a LF ends the
                // connection.
                if (total >= 108)
                    throw new InvalidDataException("PROXY protocol v1 header exceeded 107-byte RFC limit.");
                // One byte per read so nothing after the LF is consumed beyond the first 16 peeked
                // bytes.
                int more = await rawStream.ReadAsync(line.AsMemory(total, 1), cancellationToken)
                    .ConfigureAwait(false);
                if (more == 0)
                {
                    var prefixOnly = new PrefixedReadStream(line, 0, total, rawStream);
                    return (prefixOnly, socketPeerIp, false);
                }
                total += more;
            }
        }

        // Plain stream. Hand the peeked prefix back so the caller's StreamReader sees it.
        var replayable = new PrefixedReadStream(peekBuf, 0, firstRead, rawStream);
        // Without this replay the client's first 16 bytes, such as an EHLO, would be lost.
        return (replayable, socketPeerIp, false);
    }

    private static IPAddress ParseV1ClientIp(string headerLine, IPAddress fallback)
    {
        // "PROXY TCP4 src dst sport dport" gives six parts; the source address is the third.
        var parts = headerLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // UNKNOWN carries no usable address, so the socket peer stays in effect.
        if (parts.Length >= 2 && parts[1].Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            return fallback;
        if (parts.Length >= 6 && (parts[1].Equals("TCP4", StringComparison.OrdinalIgnoreCase)
                                  || parts[1].Equals("TCP6", StringComparison.OrdinalIgnoreCase)))
        {
            if (IPAddress.TryParse(parts[2], out var ip))
                return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        }
        throw new InvalidDataException($"Malformed PROXY protocol v1 line: '{headerLine}'.");
    }

    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct).ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException("Unexpected EOF while reading PROXY protocol v2 payload.");
            offset += read;
        }
    }
}
