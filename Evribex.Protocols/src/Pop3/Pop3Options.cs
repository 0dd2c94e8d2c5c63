using System.ComponentModel.DataAnnotations;

namespace Evribex.Protocols.Pop3;

/// <summary>
/// POP3 configuration. Bound from <c>Pop3:</c> in appsettings.
/// POP3 is off by default exposed-internet surface; setting Enabled=true binds 110/995.
/// </summary>
public sealed class Pop3Options
{
    /// <summary>
    /// The configuration key that every property in this class is bound from. Renaming it means
    /// every setting silently falls back to its default.
    /// </summary>
    public const string SectionName = "Pop3";

    /// <summary>
    /// Master on/off switch for the POP3 service. Read at process start to decide whether to
    /// bind the listeners; the per-port enable flags further narrow which ports actually bind.
    /// Default off — operators turn this on per environment.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Has no initializer, so it binds to 0 when the Pop3 section leaves it out. It is separate
    /// from AuthFailureDelayMs, which applies after each failed PASS.
    /// </summary>
    public int LoginDelaySeconds { get; set; }

    /// <summary>
    /// Default host name, used unless configuration under SectionName overrides it.
    /// </summary>
    public string ServerHostName { get; set; } = "mail.evribex.com";

    public string BindAddress { get; set; } = "0.0.0.0";

    /// <summary>
    /// Standard POP3 (plain TCP) port; serves POP3-with-STARTTLS. Bare POP3 plaintext is
    /// legacy/insecure but still useful for kiosk Outlook configs and testing. Use 0 to disable.
    /// </summary>
    public int Pop3Port { get; set; } = 110;

    /// <summary>
    /// POP3S port; implicit TLS from first byte. Preferred modern alternative to plain 110.
    /// Use 0 to disable.
    /// </summary>
    public int Pop3sPort { get; set; } = 995;

    /// <summary>
    /// Defaults to true, so credentials are refused until TLS is active. That means STARTTLS on the
    /// plain port, or any session on POP3S.
    /// </summary>
    public bool RequireTlsForAuth { get; set; } = true;

    /// <summary>
    /// Idle timeout (per RFC 1939 the server SHOULD have one). Standard clients use the
    /// command-resend NOOP heartbeat to keep a session alive past this; a session that goes
    /// silent for this long is closed.
    /// </summary>
    public int IdleTimeoutMinutes { get; set; } = 10;

    /// <summary>
    /// Total session length cap (wall-clock from connect to DISCONNECT). Belt-and-suspenders
    /// DoS cap; the idle timeout alone lets a slow-loris client hold a connection indefinitely.
    /// </summary>
    public int MaxSessionMinutes { get; set; } = 240;

    /// <summary>
    /// Bounds how long an accepted socket may stall before the TLS handshake completes. The idle
    /// and session caps above do not cover this.
    /// </summary>
    public int TlsHandshakeTimeoutSeconds { get; set; } = 15;

    /// <summary>Total concurrent POP3 sessions across both ports.</summary>
    public int MaxConcurrentConnections { get; set; } = 1024;

    /// <summary>Per-source-IP concurrent session cap (DoS guard). 0 = unlimited.</summary>
    public int MaxConnectionsPerIp { get; set; } = 32;

    /// <summary>
    /// Consecutive failed authentication attempts allowed on a single connection before the
    /// session is dropped. Each failure also incurs <see cref="AuthFailureDelayMs"/>.
    /// </summary>
    public int MaxAuthFailuresPerSession { get; set; } = 3;

    /// <summary>Delay (ms) imposed after each failed PASS — dampens credential brute force.</summary>
    public int AuthFailureDelayMs { get; set; } = 1500;

    /// <summary>
    /// Number of days after which server-side auto-purge removes messages flagged as
    /// soft-deleted-after-RETR. -1 = never purge.
    /// </summary>
    public int ExpireDays { get; set; } = -1;

    /// <summary>Which folders make up the POP3 maildrop.</summary>
    public Pop3MaildropMode MaildropMode { get; set; }
}
