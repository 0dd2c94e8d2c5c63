using System.Net;

namespace Evribex.Core.Abstractions;

/// <summary>
/// NotBackupDomain means the gateway has no say over that address, while Refuse rejects the
/// recipient.
/// </summary>
public enum BackupMxRecipientDecision { NotBackupDomain, Accept, Refuse, Accepted = Accept, RejectedUnknownRecipient = Refuse }

/// <summary>Backup MX / store-and-forward intake gateway.</summary>
public interface IBackupMxGateway
{
    /// <summary>Recipient check during the SMTP transaction.</summary>
    BackupMxRecipientCheck CheckRecipient(string address, IPAddress? remoteIp, bool isTls, string? envelopeFrom);

    /// <summary>Store-and-forward ingest after DATA completes.</summary>
    Task<BackupMxIngestResult> IngestAsync(BackupMxIngestRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Port fronting inbound-parse intake: <see cref="MatchRecipient"/> resolves a recipient, and
/// <see cref="DispatchInboundAsync"/> delivers the message for every matched recipient.</summary>
public interface IInboundParseGateway
{
    /// <summary>
    /// Every matched recipient is passed to DispatchInboundAsync paired with its resolution.
    /// </summary>
    InboundParseResolution MatchRecipient(string recipientAddress);

    Task DispatchInboundAsync(
        IReadOnlyList<(string Recipient, InboundParseResolution Resolution)> matches,
        IPAddress? remoteIp, string? heloHost, string? envelopeFrom, byte[] finalMimeBytes, double spamScore, string? authResultsHeader,
        CancellationToken ct = default);
}
