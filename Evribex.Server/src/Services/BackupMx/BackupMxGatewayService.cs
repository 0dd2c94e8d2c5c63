using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Security.EmailAuth;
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
    private readonly IMailStore _mailStore;
    private readonly BackupMxOptions _options;
    private readonly SmtpOptions _smtp;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupMxGatewayService> _logger;

    public BackupMxGatewayService(BackupMxDirectoryCache directory, IBackupMxStore store, BackupMxSpoolCrypto spoolCrypto,
        BackupMxDrainWorker drainWorker, IMailStore mailStore, IOptions<BackupMxOptions> options, IOptions<SmtpOptions> smtp,
        ILogger<BackupMxGatewayService> logger, BackupMxContinuityService? continuity = null, TimeProvider? timeProvider = null)
    {
        _mailStore = mailStore;
        _options = options.Value;
        _smtp = smtp.Value;
        _continuity = continuity;
        _directory = directory;
        _store = store;
        _spoolCrypto = spoolCrypto;
        _drainWorker = drainWorker;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>
    /// The mail domain whose DKIM key seals (ARC) what this backup MX hands to Microsoft 365, and
    /// that the tenant's setup script names as trusted ARC sealer: the configured ARC signing
    /// domain, else the tenant's domain matching this server's host name, else the tenant's first
    /// domain with a key. Null when none has a key.
    /// </summary>
    public async Task<MailDomain?> ResolveArcSigningDomainAsync(Guid tenantId, string? serverHostName, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_options.ArcSigningDomain)
            && await _mailStore.GetDomainByNameAsync(_options.ArcSigningDomain.Trim(), ct).ConfigureAwait(false) is { } configured)
            return configured;
        var host = (serverHostName ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        var keyed = (await _mailStore.ListDomainsAsync(tenantId, ct).ConfigureAwait(false))
            .Where(d => d.IsActive && (!string.IsNullOrWhiteSpace(d.DkimPrivateKeyPem) || !string.IsNullOrWhiteSpace(d.DkimRsaPrivateKeyPem)))
            .ToList();
        return keyed.FirstOrDefault(d => host == d.Name.ToLowerInvariant() || host.EndsWith("." + d.Name.ToLowerInvariant(), StringComparison.Ordinal))
            ?? keyed.FirstOrDefault();
    }

    /// <summary>
    /// A small test message from this backup MX to a recipient of the domain, ARC-sealed like the
    /// messages it drains, for the failover self-test.
    /// </summary>
    public async Task<byte[]> BuildSignedSelfTestMimeAsync(BackupMxDomain domain, string recipient, CancellationToken ct)
    {
        var host = string.IsNullOrWhiteSpace(_smtp.EffectiveHeloHostname) ? "localhost" : _smtp.EffectiveHeloHostname.Trim().TrimEnd('.');
        var nowUtc = _time.GetUtcNow();
        var message = new MimeMessage
        {
            Subject = $"evribex Backup-MX self-test for {domain.DomainName}",
            Date = nowUtc,
            MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(host),
            Body = new TextPart("plain")
            {
                Text = $"This message was sent by the evribex backup MX ({host}) at {nowUtc:u} to test the failover path to Microsoft 365 for {domain.DomainName}. It needs no action.",
            },
        };
        message.From.Add(new MailboxAddress("evribex Backup-MX", "postmaster@" + host));
        message.To.Add(MailboxAddress.Parse(recipient));
        byte[] raw;
        using (var buffer = new MemoryStream())
        {
            await message.WriteToAsync(buffer, ct).ConfigureAwait(false);
            raw = buffer.ToArray();
        }
        return await ArcSealAsync(raw, domain.TenantId, host, ct).ConfigureAwait(false);
    }

    /// <summary>ARC-seals a message with the tenant's signing domain; unchanged when none has a key.</summary>
    private async Task<byte[]> ArcSealAsync(byte[] raw, Guid tenantId, string host, CancellationToken ct)
    {
        var arcDomain = await ResolveArcSigningDomainAsync(tenantId, host, ct).ConfigureAwait(false);
        if (arcDomain is null) return raw;
        var sealer = new SpfDkimDmarcArcService(new LiveDnsAuthResolver());
        return sealer.SealArcChain(raw, arcDomain, host + "; none");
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

        // The headers give the queue listing and the alerts their fields; a message that cannot be
        // parsed is spooled as it came.
        MimeMessage? message = null;
        HeaderList headers;
        try
        {
            using var headerStream = new MemoryStream(raw, writable: false);
            message = MimeMessage.Load(headerStream, cancellationToken);
            headers = message.Headers;
        }
        catch (FormatException)
        {
            headers = new HeaderList();
        }
        var from = InternetAddressList.TryParse(headers[HeaderId.From] ?? string.Empty, out var fromList)
            ? fromList.Mailboxes.FirstOrDefault()?.Address : null;

        // A message that has passed more relays than allowed is looping (RFC 5321 §6.3).
        if (headers.Count(h => h.Id == HeaderId.Received) > _options.MaxReceivedHops)
            return new BackupMxIngestResult(554, "5.4.6", "Too many hops (mail loop prevented)");

        // This hop's trace header goes on top, in the form the delivery pipeline writes it, and the
        // message is ARC-sealed where the tenant has a signing domain, as the self-test's is.
        if (message is not null)
        {
            message.Headers.Insert(0, HeaderId.Received,
                $"from {request.HeloHost} ([{request.RemoteIp}]) by {request.LocalServerHostName} (evribex ESMTP) with {(request.IsTls ? "ESMTPS" : "ESMTP")} id {Guid.NewGuid():N}; {MimeKit.Utils.DateUtils.FormatDate(_time.GetUtcNow())}");
            using var traced = new MemoryStream();
            await message.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, traced, cancellationToken).ConfigureAwait(false);
            raw = await ArcSealAsync(traced.ToArray(), domain.TenantId, request.LocalServerHostName, cancellationToken).ConfigureAwait(false);
        }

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
