using System;
using System.Threading;
using Evribex.Core.Events;

namespace Evribex.Core.Diagnostics;

/// <summary>
/// Process-wide advisory observer based on peer IP supplied by transport, never on
/// peer-supplied PROXY protocol headers. Internet-facing nodes must sit behind a trusted L4/L7
/// proxy or load balancer; operators configure <c>Cluster:TrustedProxyCidrs</c> for any proxy /
/// LB IP. If a client header (<c>X-Forwarded-*</c>, <c>X-Real-IP</c>) or a PROXY-protocol prefix
/// arrives from an untrusted peer, the call is ignored and this notice fires.
/// </summary>
public sealed class UntrustedProxyHeaderNotice
{
    /// <summary>Reported category used to publish a record on <see cref="IMailEventBus"/>.</summary>
    public const string Category = "TrustedProxyAdvisory";

    /// <summary>
    /// Volatile so a Configure call on the startup thread is seen by request threads that report
    /// later, without a lock.
    /// </summary>
    private volatile Action<string>? _logWarning;
    private volatile IMailEventBus? _eventBus;
    /// <summary>
    /// 0 means not yet reported and 1 means reported. Each flag is only ever set, never cleared, so
    /// each kind warns at most once per process.
    /// </summary>
    private int _forwardedReported;
    private int _proxyProtocolReported;

    /// <summary>The most recent warning message (for diagnostics / tests).</summary>
    public string? LastMessage { get; private set; }

    /// <summary>Wires the logger and event bus. Safe to call once at startup.</summary>
    public void Configure(Action<string> logWarning, IMailEventBus? eventBus)
    {
        _logWarning = logWarning;
        _eventBus = eventBus;
    }

    /// <summary>
    /// Called from a path that just ignored forwarded headers because the source IP isn't
    /// in <c>TrustedProxyCidrs</c>. Idempotent: emits at most one warning per process lifetime
    /// per kind (forwarded headers vs PROXY protocol).
    /// </summary>
    public bool ReportForwardedHeaders(string? peerIp, string header)
    {
        // The field is passed by reference so Report's Interlocked.Exchange acts on this
        // instance's own flag, not on a copy.
        ref int flag = ref _forwardedReported;
        return Report(ref flag, $"HTTP header {header} received from {peerIp ?? "unknown"}, " +
                                "which is not in Cluster:TrustedProxyCidrs; the header is ignored. " +
                                "If this is your reverse proxy or load balancer, set " +
                                "Cluster:TrustedProxyCidrs for your proxy (and Cluster:TrustForwardedHeaders=true).");
    }

    /// <summary>
    /// Called from the PROXY protocol reader when the magic prefix is seen on a connection
    /// whose peer IP isn't in <c>TrustedProxyCidrs</c>. Idempotent per process.
    /// </summary>
    public bool ReportProxyProtocol(string? peerIp, string protocol)
    {
        ref int flag = ref _proxyProtocolReported;
        return Report(ref flag, $"PROXY protocol header received on {protocol} from {peerIp ?? "unknown"}, " +
                                "which is not in Cluster:TrustedProxyCidrs; the header is not honoured. " +
                                "If this is your load balancer, set Cluster:TrustedProxyCidrs for your proxy " +
                                "(and Cluster:EnableProxyProtocol=true).");
    }

    private bool Report(ref int flag, string message)
    {
        // Exchange sets the flag and returns the old value in one atomic step. Of several threads
        // racing, exactly one sees 0 and goes on to log; the rest return false.
        if (Interlocked.Exchange(ref flag, 1) != 0)
            return false;

        // This is set before logging, so it is still recorded when no logger is configured or the
        // logger throws.
        LastMessage = message;

        // Each sink sits in its own try, so a throwing logger does not stop the event from being
        // published, and neither failure reaches the caller.
        try { _logWarning?.Invoke(message); } catch { /* diagnostics only */ }
        try
        {
            _eventBus?.Publish(new MailServerEvent(DateTimeOffset.UtcNow, Category, message, null));
        }
        catch
        {
            // Event delivery is best-effort: never let a broken event sink break the inbound path.
        }
        // This returns true even if both sinks failed, because the flag is already set and the
        // notice will not fire again.
        return true;
    }

    /// <summary>
    /// Returns true when the first bytes of a blob look like a PROXY-protocol
    /// marker (v1 "PROXY " or v2 magic).
    /// </summary>
    public static bool LooksLikeProxyProtocol(ReadOnlySpan<byte> firstBytes)
    {
        // A v1 prefix is matched on its six ASCII bytes, including the trailing space. Input
        // shorter than a prefix never matches it.
        ReadOnlySpan<byte> v1 = "PROXY "u8;
        ReadOnlySpan<byte> v2 = [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A];
        if (firstBytes.Length >= v1.Length && firstBytes[..v1.Length].SequenceEqual(v1))
            return true;
        return firstBytes.Length >= v2.Length && firstBytes[..v2.Length].SequenceEqual(v2);
    }

    /// <summary>The process-wide shared instance.</summary>
    public static UntrustedProxyHeaderNotice Shared { get; } = new UntrustedProxyHeaderNotice();
}
