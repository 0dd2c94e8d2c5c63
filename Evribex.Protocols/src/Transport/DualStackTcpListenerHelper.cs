using System.Net;
using System.Net.Sockets;

namespace Evribex.Protocols.Transport;

/// <summary>
/// Listener and client socket helpers shared by the SMTP, IMAP, POP3 and ManageSieve services:
/// a wildcard bind serves IPv4 and IPv6 on one dual-mode socket where the host allows it, remote
/// addresses are reported in their IPv4 form when they arrive IPv4-mapped, and outbound
/// connections race the resolved addresses (RFC 8305 "Happy Eyeballs").
/// </summary>
public static class DualStackTcpListenerHelper
{
    /// <summary>Delay before the next address is tried while an earlier attempt is still pending.</summary>
    private static readonly TimeSpan ConnectionAttemptDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Binds and starts a listener on <paramref name="bindAddress"/>:<paramref name="port"/> (port 0
    /// picks a free port). "0.0.0.0", "*", "::" and an empty address bind every interface, on a
    /// dual-mode IPv6 socket when IPv6 is available.
    /// </summary>
    public static (TcpListener Listener, int BoundPort, bool IsDualStack, string DisplayAddress) StartListener(
        string? bindAddress, int port)
    {
        var text = (bindAddress ?? string.Empty).Trim().Trim('[', ']');
        var wildcard = text.Length == 0 || text == "*" || text == "0.0.0.0" || text == "::";
        if (wildcard && Socket.OSSupportsIPv6)
        {
            var dual = new TcpListener(IPAddress.IPv6Any, port);
            try
            {
                dual.Server.DualMode = true;
                dual.Start();
                return (dual, ((IPEndPoint)dual.LocalEndpoint).Port, true, "[::] (IPv4+IPv6)");
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressFamilyNotSupported
                                                 or SocketError.ProtocolNotSupported or SocketError.AddressNotAvailable)
            {
                // No usable IPv6 stack: fall back to IPv4 only below. A port already in use is not
                // caught here and reaches the caller.
                dual.Stop();
            }
        }

        IPAddress address;
        if (wildcard) address = IPAddress.Any;
        else if (!IPAddress.TryParse(text, out address!))
        {
            address = text.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                ? IPAddress.Loopback
                : Dns.GetHostAddresses(text).First();
        }

        var listener = new TcpListener(address, port);
        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.Equals(IPAddress.IPv6Any))
            listener.Server.DualMode = true;
        listener.Start();
        var bound = (IPEndPoint)listener.LocalEndpoint;
        var display = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        return (listener, bound.Port, listener.Server.AddressFamily == AddressFamily.InterNetworkV6 && listener.Server.DualMode, display);
    }

    /// <summary>
    /// The remote IP of an accepted socket, IPv4-mapped IPv6 addresses given in their IPv4 form.
    /// Throws when the endpoint is no longer readable.
    /// </summary>
    public static IPAddress NormalizeRemoteAddress(EndPoint? endPoint)
    {
        if (endPoint is not IPEndPoint ip)
            throw new InvalidOperationException("The remote endpoint is not an IP endpoint.");
        return ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address;
    }

    /// <summary>
    /// Connects to <paramref name="host"/>:<paramref name="port"/>, trying the resolved addresses
    /// alternately by family with a short head start for each earlier attempt; the first connection
    /// made wins and the rest are closed. A <paramref name="localBindAddress"/> binds the local end
    /// and limits the attempt to addresses of its family.
    /// </summary>
    public static async Task<TcpClient> ConnectHappyEyeballsAsync(string host, int port, string? localBindAddress,
        CancellationToken ct)
    {
        IPAddress? local = null;
        if (!string.IsNullOrWhiteSpace(localBindAddress) && IPAddress.TryParse(localBindAddress.Trim(), out var parsedLocal))
            local = parsedLocal;

        IPAddress[] resolved = IPAddress.TryParse(host.Trim('[', ']'), out var literal)
            ? new[] { literal }
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        if (local is not null)
            resolved = resolved.Where(a => a.AddressFamily == local.AddressFamily).ToArray();
        if (resolved.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        // Interleave the families, IPv6 first (RFC 8305 section 4).
        var v6 = resolved.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
        var v4 = resolved.Where(a => a.AddressFamily != AddressFamily.InterNetworkV6).ToList();
        var ordered = new List<IPAddress>(resolved.Length);
        for (var i = 0; i < Math.Max(v6.Count, v4.Count); i++)
        {
            if (i < v6.Count) ordered.Add(v6[i]);
            if (i < v4.Count) ordered.Add(v4[i]);
        }

        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pending = new List<Task<TcpClient>>();
        Exception? lastError = null;
        var next = 0;
        while (next < ordered.Count || pending.Count > 0)
        {
            if (next < ordered.Count)
                pending.Add(ConnectOneAsync(ordered[next++], port, local, raceCts.Token));

            var delay = next < ordered.Count ? Task.Delay(ConnectionAttemptDelay, raceCts.Token) : null;
            var finished = delay is null
                ? await Task.WhenAny(pending).ConfigureAwait(false)
                : await Task.WhenAny(pending.Append(delay)).ConfigureAwait(false);
            if (finished == delay) continue;

            var attempt = (Task<TcpClient>)finished;
            pending.Remove(attempt);
            if (attempt.Status == TaskStatus.RanToCompletion)
            {
                raceCts.Cancel();
                foreach (var loser in pending)
                    _ = loser.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Dispose(); },
                        TaskScheduler.Default);
                return attempt.Result;
            }
            lastError = attempt.Exception?.GetBaseException() ?? lastError;
            ct.ThrowIfCancellationRequested();
        }

        ct.ThrowIfCancellationRequested();
        throw lastError ?? new SocketException((int)SocketError.HostUnreachable);
    }

    private static async Task<TcpClient> ConnectOneAsync(IPAddress address, int port, IPAddress? local,
        CancellationToken ct)
    {
        var client = new TcpClient(address.AddressFamily);
        try
        {
            if (local is not null)
                client.Client.Bind(new IPEndPoint(local, 0));
            await client.ConnectAsync(address, port, ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
