/*
 * Provides a minimal DNS server for the security tests, so SPF, DKIM, DMARC and HELO lookups get
 * scripted answers instead of going to the network. Tests fill the case-insensitive TXT and A
 * tables and the SERVFAIL set through the Add methods; names are stored without a trailing dot. A
 * background loop started in the constructor receives each UDP query, and Answer builds the reply
 * from those tables under their locks. Dispose cancels the loop and closes the socket.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Evribex.Tests.Security;

/// <summary>
/// A DNS server on 127.0.0.1 (random UDP port) that answers TXT and A queries from fixed zone
/// data, SERVFAIL for names marked failing and NXDOMAIN for names it does not hold. The program's DNS setting
/// (SharedDnsLookup.Configure) points its resolvers at it.
/// </summary>
internal sealed class LocalDnsServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; EndPoint reports the one actually bound.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<string, List<string>> _txt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<IPAddress>> _a = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _servFail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Task _loop;

    public LocalDnsServer()
    {
        _loop = Task.Run(LoopAsync);
    }

    public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

    public void AddTxt(string name, string value)
    {
        lock (_txt)
        {
            // Names are stored without a trailing dot because Answer builds the queried name by
            // joining labels, which never produces one.
            if (!_txt.TryGetValue(name.TrimEnd('.'), out var list)) _txt[name.TrimEnd('.')] = list = new List<string>();
            list.Add(value);
        }
    }

    public void AddA(string name, IPAddress address)
    {
        lock (_a)
        {
            if (!_a.TryGetValue(name.TrimEnd('.'), out var list)) _a[name.TrimEnd('.')] = list = new List<IPAddress>();
            list.Add(address);
        }
    }

    public void AddServFail(string name)
    {
        lock (_servFail) _servFail.Add(name.TrimEnd('.'));
    }

    /// <summary>
    /// A cancelled receive ends the loop, while other socket errors only skip that datagram.
    /// Queries that Answer cannot handle get no reply at all.
    /// </summary>
    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try
            {
                request = await _udp.ReceiveAsync(_cts.Token);
            }
            catch (Exception) when (_cts.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            var response = Answer(request.Buffer);
            if (response != null)
                await _udp.SendAsync(response, request.RemoteEndPoint);
        }
    }

    private byte[]? Answer(byte[] query)
    {
        // A query needs the 12-byte header and exactly one question (QDCOUNT at offset 4);
        // anything else is dropped.
        if (query.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(4)) != 1)
            return null;
        var offset = 12;
        var labels = new List<string>();
        // Question names are length-prefixed labels ending in a zero byte. For example, 1 'a' 7
        // 'example' 0 becomes "a.example".
        while (offset < query.Length && query[offset] != 0)
        {
            int len = query[offset];
            labels.Add(Encoding.ASCII.GetString(query, offset + 1, len));
            offset += len + 1;
        }
        // Skips the terminating zero; QTYPE and QCLASS follow, two bytes each, hence questionEnd
        // is four bytes further on.
        offset++;
        var qtype = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(offset));
        var questionEnd = offset + 4;
        var name = string.Join('.', labels);

        var answers = new List<byte[]>();
        bool known;
        // The locks are always taken in the order _txt then _a, and the Add methods each take only
        // one, so they cannot deadlock with this block.
        lock (_txt) lock (_a)
        {
            // A name held under either type counts as existing, so asking for the other type gets
            // NOERROR with no answers rather than NXDOMAIN.
            known = _txt.ContainsKey(name) || _a.ContainsKey(name);
            if (qtype == 16 && _txt.TryGetValue(name, out var txt))
            {
                foreach (var value in txt)
                {
                    var rdata = new List<byte>();
                    var bytes = Encoding.ASCII.GetBytes(value);
                    // A TXT character-string holds at most 255 bytes, so a longer value (such as
                    // an RSA DKIM key) is split. For example, 300 bytes becomes a 255-byte string
                    // and a 45-byte string, each with its length byte, in one record.
                    for (var i = 0; i < bytes.Length; i += 255)
                    {
                        var chunk = bytes.AsSpan(i, Math.Min(255, bytes.Length - i));
                        rdata.Add((byte)chunk.Length);
                        rdata.AddRange(chunk.ToArray());
                    }
                    answers.Add(Record(16, rdata.ToArray()));
                }
            }
            else if (qtype == 1 && _a.TryGetValue(name, out var addresses))
            {
                answers.AddRange(addresses.Select(a => Record(1, a.GetAddressBytes())));
            }
        }

        var response = new List<byte>();
        response.AddRange(query.AsSpan(0, 2).ToArray());
        int rcode;
        // SERVFAIL (2) takes precedence over any zone data; otherwise the reply is NOERROR (0) for
        // a known name and NXDOMAIN (3) for an unknown one.
        lock (_servFail) rcode = _servFail.Contains(name) ? 2 : known ? 0 : 3;
        response.Add(0x81); // QR, RD
        response.Add((byte)(0x80 | rcode)); // RA, rcode
        // QDCOUNT is 1 and ANCOUNT is the answer count, big-endian; the authority and additional
        // counts are zero.
        response.AddRange(new byte[] { 0, 1, (byte)(answers.Count >> 8), (byte)answers.Count, 0, 0, 0, 0 });
        // The question is echoed byte for byte, so the resolver can match the reply, and offset 12
        // in the reply still starts the name that Record points to.
        response.AddRange(query.AsSpan(12, questionEnd - 12).ToArray());
        foreach (var a in answers) response.AddRange(a);
        return response.ToArray();
    }

    private static byte[] Record(ushort type, byte[] rdata)
    {
        var r = new List<byte> { 0xC0, 12 }; // name: pointer to the question
        // Type, class IN, a TTL of 60 seconds and the big-endian RDLENGTH, in wire order.
        r.AddRange(new byte[] { (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 60, (byte)(rdata.Length >> 8), (byte)rdata.Length });
        r.AddRange(rdata);
        return r.ToArray();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
        // Waits up to two seconds for the loop to notice the cancellation; an exception from the
        // loop task is ignored.
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
