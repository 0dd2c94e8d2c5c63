namespace Evribex.Server.Services.BackupMx;

/// <summary>Result of a single explicit-next-hop delivery attempt.</summary>
public sealed record BackupMxDeliveryResult(
    BackupMxDeliveryOutcomeKind Kind,
    int SmtpCode,
    string Diagnostic,
    string? TargetHostUsed,
    bool TlsVerified,
    string? TlsSummary,
    IReadOnlyList<(string Recipient, string Diagnostic)> PermanentFailedRecipients,
    bool SessionReusable);

/// <summary>Latest explicit-next-hop self-test attempt.</summary>
public sealed record BackupMxSelfTestResult(
    bool Ok,
    DateTimeOffset TestedAtUtc,
    string TargetHost,
    int TargetPort,
    IReadOnlyList<string> ResolvedIps,
    string? TlsProtocol,
    string? CipherSuite,
    string? RemoteCertSubject,
    string? RemoteCertIssuer,
    DateTimeOffset? RemoteCertNotAfterUtc,
    bool SanVerified,
    bool ClientCertPresented,
    string? ClientCertSubject,
    string? SmtpBanner,
    int? SmtpDeliveryCode,
    string? SmtpDeliveryResponse,
    int LatencyMs,
    string Summary);
