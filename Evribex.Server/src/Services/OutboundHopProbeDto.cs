using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Evribex.Protocols.Smtp;

namespace Evribex.Server.Services;

/// <summary>Per-host SMTP handshake report for the outbound-send diagnostic.</summary>
public sealed record OutboundHopProbeDto(
    string Host,
    int Port,
    string? ConnectedIp,
    string? IpFamily,
    bool TcpConnected,
    int? ConnectLatencyMs,
    string? Banner220,
    bool EhloAccepted,
    IReadOnlyList<string> Capabilities,
    bool SupportsStartTls,
    bool Supports8BitMime,
    bool SupportsSmtpUtf8,
    bool SupportsPipelining,
    bool SupportsChunking,
    long? MaxSizeBytes,
    bool TlsAttempted,
    bool TlsSucceeded,
    string? TlsProtocol,
    string? CipherAlgorithm,
    string? CertSubject,
    string? CertIssuer,
    IReadOnlyList<string> CertSans,
    DateTimeOffset? CertNotBeforeUtc,
    DateTimeOffset? CertNotAfterUtc,
    int? CertDaysRemaining,
    string? SslPolicyErrors,
    bool? CertHostnameMatches,
    bool? DaneVerified,
    bool RcptProbeAttempted,
    bool? MailFromAccepted,
    bool? RcptToAccepted,
    int? RcptSmtpCode,
    string? RcptSmtpResponse,
    string? ErrorDetail);
