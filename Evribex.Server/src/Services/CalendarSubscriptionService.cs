/*
 * Declares the stored shape of a calendar subscription, its create and update request records, the
 * outcome of one feed fetch, and the network layer that feeds are fetched through.
 * CalendarFeedNetwork builds a handler that follows no redirects and sends no cookies, proxy or
 * credentials. Its connect callback resolves the host itself, refuses the connection when there
 * are no addresses or CalendarSubscriptionService.IsBlockedAddress flags any of them, and then
 * dials the first one. Because that callback calls the virtual ResolveAsync, an override changes
 * both the addresses checked and the one dialled.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Evribex.Server.Services;

public sealed class CalendarSubscription
{
    /// <summary>
    /// Version 7 GUIDs embed a timestamp, so new ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid PrincipalId { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "sky";
    public int RefreshHours { get; set; } = 6;
    public string Slug { get; set; } = string.Empty;
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public string? LastError { get; set; }
    public int EventCount { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record CalendarSubscriptionCreateDto(
    string Url,
    string? Name = null,
    string? Color = null,
    int? RefreshHours = null);

public sealed record CalendarSubscriptionUpdateDto(string? Name = null, string? Color = null, int? RefreshHours = null);

public sealed record CalendarFeedResult(bool NotModified, string? Body, string? ETag, string? LastModified, string? Error, string? FinalUrl = null);

/// <summary>
/// Name resolution and the HTTP handler for fetching calendar feeds; virtual so that they can be overridden.
/// </summary>
public class CalendarFeedNetwork
{
    /// <summary>
    /// The default uses the system resolver.
    /// </summary>
    public virtual Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct) => Dns.GetHostAddressesAsync(host, ct);

    /// <summary>
    /// With redirects off, a 3xx response comes back to the caller instead of being followed.
    /// Pooled connections are renewed after five minutes, and each new connection passes through
    /// the callback again.
    /// </summary>
    public virtual HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = false, Credentials = null, PreAuthenticate = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10), PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        // SSRF guard at connect time: every resolved address is checked, not just the URL text.
        ConnectCallback = async (ctx, ct) =>
        {
            var addrs = await ResolveAsync(ctx.DnsEndPoint.Host, ct).ConfigureAwait(false);
            // One blocked address rejects the whole host, even if the others would pass. The
            // request fails with the literal message "BLOCKED_ADDRESS".
            if (addrs.Length == 0 || addrs.Any(CalendarSubscriptionService.IsBlockedAddress)) throw new HttpRequestException("BLOCKED_ADDRESS");
            // Only the first resolved address is tried; there is no fallback to the rest.
            var target = addrs[0];
            var socket = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            // The stream owns the socket, so disposing it closes the connection. If connecting
            // fails or is cancelled, the socket is disposed here and the exception rethrown.
            try { await socket.ConnectAsync(new IPEndPoint(target, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false); return (Stream)new NetworkStream(socket, ownsSocket: true); }
            catch { socket.Dispose(); throw; }
        },
    };
}
