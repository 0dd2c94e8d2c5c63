namespace Evribex.Protocols.Imap;

/// <summary>Configuration for the IMAP inbound server.</summary>
public sealed class ImapOptions
{
    public const string SectionName = "Imap";

    public bool Enabled { get; set; }

    /// <summary>Server greeting hostname.</summary>
    public string ServerHostName { get; set; } = "mail.evribex.com";

    public string BindAddress { get; set; } = "0.0.0.0";

    public int ImapPort { get; set; } = 143;

    /// <summary>Dedicated implicit-TLS port (993) — not a single port upgraded via STARTTLS.</summary>
    public int ImapsPort { get; set; } = 993;

    /// <summary>Refuse LOGIN/AUTHENTICATE until STARTTLS has been negotiated (RFC 9051 §6.2.2).
    /// Set to <see langword="false"/> ONLY for development/testing.</summary>
    public bool RequireTlsForAuth { get; set; } = true;

    /// <summary>An authenticated session with no client command for this long gets BYE (RFC 9051 §5.3.7).</summary>
    public int SessionIdleTimeoutMinutes { get; set; } = 30;

    /// <summary>Maximum time to complete the TLS handshake before dropping the connection.</summary>
    public int TlsHandshakeTimeoutSeconds { get; set; } = 15;

    /// <summary>A connection's total in-flight literal budget (argument literals and APPEND
    /// message bodies), enforced from their announced octet counts (<c>{n}\r\n</c> /
    /// <c>{n+}\r\n</c>) before acknowledgement or streaming.</summary>
    public int MaxAppendBytes { get; set; } = 50 * 1024 * 1024;

    /// <summary>Server-wide cap on concurrent IMAP connections ACROSS protocols.
    /// <c>ImapSessionLimits</c> is a plain GUID registry shared between this server and
    /// POP3 (cross-protocol accounting — enforces the cap across BOTH); this cap is on
    /// the server's OWN count (its registry size at accept time, including itself), 2048 is
    /// equal to POP3's default (<c>Pop3Options.MaxConcurrentConnections</c>) so neither
    /// server's own ceiling can starve out the other configured at its default.</summary>
    public int MaxConcurrentConnections { get; set; } = 2048;

    /// <summary>Per remote IP, enforced at accept time; lowered to 64 from DESIGN's 256
    /// — matching POP3's own decision record (a public listener an unauthenticated
    /// attacker can reach).</summary>
    public int MaxConnectionsPerIp { get; set; } = 64;
}
