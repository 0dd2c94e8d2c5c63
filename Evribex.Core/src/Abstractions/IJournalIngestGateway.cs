using System.Net;

namespace Evribex.Core.Abstractions;

/// <summary>Journaling ingest gateway: admits a copy of mail being delivered into an archive mailbox. Same shape
/// as <see cref="IBackupMxGateway"/>: a recipient check plus an ingest after DATA.</summary>
public interface IJournalIngestGateway
{
    /// <summary>
    /// This is checked during the SMTP transaction, before DATA, as with the backup MX gateway.
    /// </summary>
    JournalRecipientCheck CheckRecipient(string address, IPAddress? remoteIp, bool isTls, string? envelopeFrom);
    Task<JournalIngestResult> IngestAsync(JournalIngestRequest request, CancellationToken cancellationToken = default);
}
