using System.Net;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Bound from the "BackupMx" configuration section; every value below is a default that
/// configuration may override.
/// </summary>
public sealed class BackupMxOptions
{
    public const string SectionName = "BackupMx";

    /// <summary>
    /// Master safety switch. When false, the listener, gateway service, workers, and watcher stay
    /// disabled even if their local feature flags are enabled, and the UI/API report the Y2 feature
    /// as off.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public int BackupMxMaxWorkers { get; set; } = 4;
    public int MaxMessagesPerConnection { get; set; } = 20;
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan DataTimeout { get; set; } = TimeSpan.FromMinutes(3);
    public TimeSpan SessionIdleTimeout { get; set; } = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Canary probes run roughly every interval, varied by up to the jitter, e.g. 60 s with 10 s of
    /// jitter.
    /// </summary>
    public TimeSpan CanaryInterval { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan CanaryJitter { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan DirectoryRefreshInterval { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan GraphSyncInterval { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// This many consecutive delivery failures open the circuit; retries then start from the
    /// initial delay.
    /// </summary>
    public int ConsecutiveFailuresToOpenCircuit { get; set; } = 3;
    public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The drain rate starts at 20 messages per minute, rises by 20 per minute after each increase
    /// window without trouble, and never drops below 10.
    /// </summary>
    public int InitialDrainRatePerMin { get; set; } = 20;
    public int MinDrainRatePerMin { get; set; } = 10;
    public int DrainAdditiveStepPerMin { get; set; } = 20;
    public TimeSpan DrainIncreaseWindow { get; set; } = TimeSpan.FromMinutes(2);

    public int FreeTierMaxRecipients { get; set; } = 10;

    // 16Y-4b: invalid-recipient tarpit/abuse handling.
    public int InvalidRcptTarpitThreshold { get; set; } = 5;
    public int InvalidRcptAbuseThreshold { get; set; } = 15;
    public TimeSpan InvalidRcptWindow { get; set; } = TimeSpan.FromMinutes(10);

    // 16Y-4: maximum number of Received: headers before a message is treated as looping
    // (RFC 5321 §6.3).
    public int MaxReceivedHops { get; set; } = 20;

    /// <summary>
    /// Signing domain, selector and PEM key are used together for ARC sealing; all three are null
    /// by default.
    /// </summary>
    public string? ArcSigningDomain { get; set; }
    public string? ArcSelector { get; set; }
    public string? ArcPrivateKeyPem { get; set; }

    /// <summary>When true, the Y2 participation validator may also accept loopback target addresses
    /// so integration tests can gateway onto a local stub primary. Never enabled in production.</summary>
    public bool AllowLoopbackTargetsForTesting { get; set; }

    /// <summary>TEST-ONLY outbound TLS policy injection. Production DI provides null and the
    /// dispatcher keeps using `DefaultOutboundMailPolicy.VerifyingCallback` without overrides.</summary>
    public System.Net.Security.RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }

    /// <summary>TEST-ONLY target DNS injection. Production DI/`BackupMxOutboundPolicy.ResolveSafeTargetIpsAsync`
    /// use DNS unless tests provide one; every returned address is still rejected unless it is public,
    /// and the gateway always dials that exact vetted address.</summary>
    public Func<string, CancellationToken, Task<IPAddress[]>>? DnsResolver { get; set; }

    /// <summary>Override the validated-participant Microsoft OAuth authority base used by the 12Y-3
    /// gateway sync. Production (unset) uses the standard
    /// `https://login.microsoftonline.com/`; the e2e harness overrides this to a local
    /// test provider's OAuth endpoint (HTTP loopback, so the `http://` scheme is accepted here).</summary>
    public Uri? GraphAuthorityHostOverride { get; set; }

    /// <summary>Override the validated-participant Graph API base URL
    /// (production: `https://graph.microsoft.com/v1.0/`) — used together with
    /// `GraphAuthorityHostOverride` so a full sync runs against the harness stub instead of
    /// real Microsoft 365.</summary>
    public Uri? GraphBaseUrlOverride { get; set; }
}
