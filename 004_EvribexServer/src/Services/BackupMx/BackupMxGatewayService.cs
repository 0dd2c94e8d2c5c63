using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// The SMTP intake of Backup-MX: recipients are checked against the cached directory of the
/// protected domains, and an accepted message is sealed into the encrypted spool and queued for
/// the drain worker, which hands it on to Microsoft 365 once the tenant answers again. A 250 is
/// only given once the spool file and the queue row exist.
/// </summary>
public sealed class BackupMxGatewayService : IBackupMxGateway
{
    private readonly BackupMxDirectoryCache _directory;
    private readonly IBackupMxStore _store;
    private readonly BackupMxSpoolCrypto _spoolCrypto;
    private readonly BackupMxDrainWorker _drainWorker;
    private readonly BackupMxContinuityService? _continuity;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupMxGatewayService> _logger;

    public BackupMxGatewayService(BackupMxDirectoryCache directory, IBackupMxStore store, BackupMxSpoolCrypto spoolCrypto,
        BackupMxDrainWorker drainWorker, ILogger<BackupMxGatewayService> logger,
        BackupMxContinuityService? continuity = null, TimeProvider? timeProvider = null)
    {
        _continuity = continuity;
        _directory = directory;
        _store = store;
        _spoolCrypto = spoolCrypto;
        _drainWorker = drainWorker;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    public BackupMxRecipientCheck CheckRecipient(string address, IPAddress? remoteIp, bool isTls, string? envelopeFrom)
        => _directory.CheckRecipient(address, remoteIp ?? IPAddress.None, isTls, envelopeFrom ?? string.Empty);

    public async Task<BackupMxIngestResult> IngestAsync(BackupMxIngestRequest request, CancellationToken cancellationToken = default)
    {
        var domain = await _store.GetDomainByIdAsync(request.DomainId, cancellationToken).ConfigureAwait(false);
        if (domain is null || !domain.Enabled)
            return new BackupMxIngestResult(550, "5.1.2", "Domain is not protected by this backup MX");
        if (request.Recipients.Count == 0)
            return new BackupMxIngestResult(554, "5.5.1", "No valid recipients");

        byte[] raw;
        using (var buffer = new MemoryStream())
        {
            await request.RawMessageStream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            raw = buffer.ToArray();
        }

        // A journal report from Microsoft 365 (continuity) goes into the shadow mailboxes, not to
        // the queue towards Microsoft 365.
        var journal = request.Recipients
            .Where(r => BackupMxContinuityService.TryExtractJournalToken(BackupMxDirectoryCache.NormalizeBareAddress(r), out _)).ToList();
        if (journal.Count > 0)
        {
            if (_continuity is null)
                return new BackupMxIngestResult(451, "4.3.0", "Continuity journal intake is not available, try again later");
            await _continuity.DeliverJournalAsync(domain.DomainId, raw, cancellationToken).ConfigureAwait(false);
            if (journal.Count == request.Recipients.Count)
                return new BackupMxIngestResult(250, "2.0.0", $"Journal report filed for {domain.DomainName}");
            request = request with { Recipients = request.Recipients.Except(journal).ToList() };
        }

        // Only the header block is read, for the queue listing and the alerts.
        HeaderList headers;
        try
        {
            using var headerStream = new MemoryStream(raw, writable: false);
            headers = HeaderList.Load(headerStream, cancellationToken);
        }
        catch (FormatException)
        {
            headers = new HeaderList();
        }
        var from = InternetAddressList.TryParse(headers[HeaderId.From] ?? string.Empty, out var fromList)
            ? fromList.Mailboxes.FirstOrDefault()?.Address : null;

        string spoolPath;
        try
        {
            spoolPath = await _spoolCrypto.WriteEncryptedAsync(domain.DomainId, raw, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Backup-MX spool write failed for {Domain}: {Error}", domain.DomainName, ex.Message);
            return new BackupMxIngestResult(451, "4.3.0", "Temporary local storage failure, try again later");
        }

        var nowUtc = _time.GetUtcNow();
        var vip = domain.VipAddresses ?? [];
        var item = new BackupMxQueueItem
        {
            QueueId = Guid.CreateVersion7(),
            DomainId = domain.DomainId,
            TenantId = domain.TenantId,
            DomainName = domain.DomainName,
            EnvelopeFrom = request.EnvelopeFrom ?? string.Empty,
            Recipients = request.Recipients.ToArray(),
            IsVip = request.Recipients.Any(r => vip.Contains(r, StringComparer.OrdinalIgnoreCase)),
            HeaderFromAddress = from,
            Subject = headers[HeaderId.Subject],
            MessageIdHeader = headers[HeaderId.MessageId],
            SizeBytes = raw.LongLength,
            EncryptedBlobPath = spoolPath,
            PlainSha256Hex = Convert.ToHexStringLower(SHA256.HashData(raw)),
            CreatedAtUtc = nowUtc,
            NextAttemptAtUtc = nowUtc,
            HoldUntilUtc = nowUtc.AddDays(Math.Max(1, domain.HoldDays)),
        };
        try
        {
            await _store.EnqueueItemAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _spoolCrypto.DeleteSpoolBlob(spoolPath);
            _logger.LogError("Backup-MX queue write failed for {Domain}: {Error}", domain.DomainName, ex.Message);
            return new BackupMxIngestResult(451, "4.3.0", "Temporary local storage failure, try again later");
        }

        _drainWorker.NotifyNewWork(domain.DomainId);
        return new BackupMxIngestResult(250, "2.0.0", $"Queued as {item.QueueId:N} for {domain.DomainName}");
    }
}
