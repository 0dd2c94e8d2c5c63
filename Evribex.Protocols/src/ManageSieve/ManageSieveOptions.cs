/*
 * Configuration for the ManageSieve listener, read from the "ManageSieve" section: host name, bind
 * address and port, whether TLS is required before authentication, a script size limit, a
 * handshake timeout and connection caps.
 */
namespace Evribex.Protocols.ManageSieve;

public sealed class ManageSieveOptions
{
    public const string SectionName = "ManageSieve";
    public bool Enabled { get; set; }
    public string ServerHostName { get; set; } = "mail.example";
    public string BindAddress { get; set; } = "0.0.0.0";
    public int Port { get; set; } = 4190;
    public bool RequireTlsForAuth { get; set; } = true;
    public int MaxScriptBytes { get; set; } = 262_144;
    public int TlsHandshakeTimeoutSeconds { get; set; } = 15;
    public int MaxConcurrentConnections { get; set; } = 512;
    public int MaxConnectionsPerIp { get; set; } = 24;
}
