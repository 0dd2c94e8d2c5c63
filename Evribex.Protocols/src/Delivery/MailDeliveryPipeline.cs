using MimeKit;
using Microsoft.Extensions.Options;
using System.Net;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Sieve;
using Evribex.Security;
using Evribex.Security.EmailAuth;
using Evribex.Security.Inbound;
using Evribex.Security.Outbound;
using Evribex.Storage.Caching;
using Evribex.Storage.Indexing;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Universal message-ingestion pipeline: SMTP relay, test send, IMAP append —
/// one path for everything, executing inbound security, S/MIME/DKIM
/// verification, SRS decapsulation, indexing and storage.
/// </summary>
public sealed partial class MailDeliveryPipeline
{
    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly ISearchEngine _searchEngine;
    private readonly IDocumentExtractor _documentExtractor;
    private readonly IOcrIndexingQueue _ocrQueue;
    private readonly OutboundGuard _outboundGuard;
    private readonly SenderRewriteScheme _srs;
    private readonly IInboundMailInspector _inboundInspector;
    private readonly IMailEventBus _eventBus;
    private readonly ITransportRulesProvider? _transportRules;
    private readonly IReputationShield? _reputationShield;
    private readonly IInboundCalendarHandler? _calendarHandler;
    private readonly IMailboxDeliveryPolicy? _mailboxPolicy;
    private readonly IAutoReplyPolicy? _autoReplyPolicy;
    private readonly IPublicFolderDeliveryRouter? _publicFolderRouter;
    private readonly Evribex.Security.Spam.ISpamTrapRegistry? _spamTraps;
    private readonly IMailboxAtRestEncryption? _atRestEncryption;
    private readonly ISieveAiResolver? _sieveAi;
    private readonly IGatekeeperHoldHandler? _gatekeeperHoldHandler;
    private readonly IOutboundCorrespondentRecorder? _outboundRecorder;
    private readonly IBlobReferenceGuard? _blobReferenceGuard;
    private readonly IInboundReportSink? _inboundReports;
    private readonly HotPathCache? _hotPathCache;
    private readonly IInboundParseGateway? _inboundParse;
    private readonly SpfDkimDmarcArcService? _emailAuth;
    private readonly ICentralSignatureApplier? _centralSignatures;
    private readonly IOutboundDlpEnforcer? _dlpEnforcer;
    private readonly ISplitDomainRouter? _splitRouter;
    private readonly SieveEngine _sieveEngine = new();
    private readonly Smtp.SmtpOptions _smtpOpts;

    internal const string DistributionListNotAuthorizedLine = "550 5.7.1 Not authorized to post to this distribution list";

    /// <summary>
    /// The configured limit is clamped to 1..25, so 0 becomes 1 and 100 becomes 25.
    /// </summary>
    private int MaxRuleLoops => int.Clamp(_smtpOpts.RuleLoopLimit, 1, 25);

    /// <summary>
    /// Encrypts the recipient's copy for storage when at-rest encryption applies and
    /// writes it as its own blob; otherwise (or when encryption fails) the plaintext
    /// message, bytes and blob are returned unchanged.
    /// </summary>
    private async Task<(MimeMessage Mime, byte[] Raw, BlobDescriptor Blob)> PrepareAtRestCopyAsync(
        Principal recipient,
        MimeMessage mime,
        byte[] rawBytes,
        BlobDescriptor blobDesc,
        DateTimeOffset? retainUntil,
        CancellationToken ct)
    {
        // With no at-rest service, every recipient shares the plaintext message and blob.
        if (_atRestEncryption is null)
        {
            return (mime, rawBytes, blobDesc);
        }

        AtRestStoredMessage? encrypted;
        try
        {
            encrypted = await _atRestEncryption.EncryptForStorageAsync(recipient, mime, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _eventBus.Publish(new MailServerEvent(
                DateTimeOffset.UtcNow,
                "AtRestEncryptionFailed",
                "Encryption at rest for " + recipient.Name + " failed, stored unencrypted: " + ex.GetType().Name,
                recipient.TenantId));
            encrypted = null;
        }

        if (encrypted is null)
        {
            return (mime, rawBytes, blobDesc);
        }

        // The encrypted copy gets the same lock mode and retention as the plaintext blob, so its
        // compliance state matches.
        var encryptedBlob = await _blobStore.PutAsync(
            new MemoryStream(encrypted.Raw),
            new BlobWriteRequest { LockMode = blobDesc.LockMode, RetainUntilUtc = retainUntil },
            ct).ConfigureAwait(false);
        // Callers must store the returned bytes and blob together, because both are the encrypted
        // form.
        return (encrypted.Mime, encrypted.Raw, encryptedBlob);
    }

    /// <summary>
    /// Removes the plaintext blob once every local recipient stores an encrypted copy,
    /// provided it is not locked, on legal hold, or still referenced elsewhere.
    /// </summary>
    private async Task DropUnreferencedPlaintextBlobAsync(
        IEnumerable<Principal> localRecipients,
        BlobDescriptor plaintext,
        BlobLockMode lockMode,
        CancellationToken ct)
    {
        // A locked blob or one on legal hold is never deleted here. Without an encryption service
        // nothing is deleted either.
        if (_atRestEncryption is null || lockMode != BlobLockMode.None || plaintext.LegalHold)
        {
            return;
        }

        bool anyRecipient = false;
        // One recipient without active at-rest encryption still needs the plaintext, so a single
        // miss keeps the blob.
        foreach (var recipient in localRecipients)
        {
            if (!await _atRestEncryption.IsActiveForAsync(recipient, ct).ConfigureAwait(false))
            {
                return;
            }

            anyRecipient = true;
        }

        // An empty recipient list proves nothing was encrypted, so the blob is kept.
        if (!anyRecipient)
        {
            return;
        }

        try
        {
            // While the mail store still returns a descriptor for this hash, the blob is kept.
            if (await _mailStore.GetBlobDescriptorAsync(plaintext.Sha256Hex, ct).ConfigureAwait(false) is not null)
            {
                return;
            }

            if (_blobReferenceGuard is not null &&
                await _blobReferenceGuard.IsReferencedOutsideMailAsync(plaintext.Sha256Hex, ct).ConfigureAwait(false))
            {
                return;
            }

            await _blobStore.DeleteAsync(plaintext.Sha256Hex, false, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _eventBus.Publish(new MailServerEvent(
                DateTimeOffset.UtcNow,
                "AtRestPlaintextCleanupFailed",
                "Plaintext copy " + plaintext.Sha256Hex.Substring(0, 12) + " could not be removed: " + ex.GetType().Name,
                null));
        }
    }

    public MailDeliveryPipeline(
        IMailStore mailStore,
        IBlobStore blobStore,
        ISearchEngine searchEngine,
        IDocumentExtractor documentExtractor,
        IOcrIndexingQueue ocrQueue,
        OutboundGuard outboundGuard,
        SenderRewriteScheme srs,
        IInboundMailInspector inboundInspector,
        IMailEventBus eventBus,
        ITransportRulesProvider? transportRules = null,
        IReputationShield? reputationShield = null,
        IOptions<Smtp.SmtpOptions>? smtpOptions = null,
        IInboundCalendarHandler? calendarHandler = null,
        IMailboxDeliveryPolicy? mailboxPolicy = null,
        IAutoReplyPolicy? autoReplyPolicy = null,
        IPublicFolderDeliveryRouter? publicFolderRouter = null,
        Evribex.Security.Spam.ISpamTrapRegistry? spamTraps = null,
        IMailboxAtRestEncryption? atRestEncryption = null,
        Evribex.Sieve.ISieveAiResolver? sieveAi = null,
        IGatekeeperHoldHandler? gatekeeperHoldHandler = null,
        IOutboundCorrespondentRecorder? outboundRecorder = null,
        IBlobReferenceGuard? blobReferenceGuard = null,
        IInboundReportSink? inboundReports = null,
        HotPathCache? hotPathCache = null,
        IInboundParseGateway? inboundParse = null,
        SpfDkimDmarcArcService? emailAuth = null,
        ICentralSignatureApplier? centralSignatures = null,
        IOutboundDlpEnforcer? dlpEnforcer = null,
        ISplitDomainRouter? splitRouter = null)
    {
        _mailStore = mailStore;
        _blobStore = blobStore;
        _searchEngine = searchEngine;
        _documentExtractor = documentExtractor;
        _ocrQueue = ocrQueue;
        _outboundGuard = outboundGuard;
        _srs = srs;
        _inboundInspector = inboundInspector;
        _eventBus = eventBus;
        _transportRules = transportRules;
        _reputationShield = reputationShield;
        _calendarHandler = calendarHandler;
        _mailboxPolicy = mailboxPolicy;
        _autoReplyPolicy = autoReplyPolicy;
        _publicFolderRouter = publicFolderRouter;
        _spamTraps = spamTraps;
        _atRestEncryption = atRestEncryption;
        _sieveAi = sieveAi;
        _gatekeeperHoldHandler = gatekeeperHoldHandler;
        _outboundRecorder = outboundRecorder;
        _blobReferenceGuard = blobReferenceGuard;
        _inboundReports = inboundReports;
        _hotPathCache = hotPathCache;
        _inboundParse = inboundParse;
        _emailAuth = emailAuth;
        _centralSignatures = centralSignatures;
        _dlpEnforcer = dlpEnforcer;
        _splitRouter = splitRouter;
        // Without supplied options, defaults from a fresh SmtpOptions are used.
        _smtpOpts = smtpOptions?.Value ?? new Smtp.SmtpOptions();
    }

    public OutboundGuard OutboundGuard => _outboundGuard;

    /// <summary>
    /// VERP settlement tag marker inside the local part.
    /// </summary>
    public const string VerpTag = "+nxb-";

    /// <summary>
    /// Length of the VERP token that follows the tag.
    /// </summary>
    public const int VerpTokenLength = 34;

    /// <summary>
    /// Strips a VERP settlement tag ("local+nxb-&lt;token&gt;") to the delivery
    /// address while preserving the bytes outside the tag (no case-folding).
    /// True only when the tail really is the tag (not just any "+nxb-"
    /// substring in a legitimate local part). Pure and unresolved — no store
    /// look-up; the settlement layer does the resolution.
    /// </summary>
    public static bool TryStripVerpTag(string localPart, out string baseLocal)
    {
        baseLocal = localPart;
        // The last occurrence is used and the tag matches in any case. So "a+nxb-x+NXB-<34 chars>"
        // strips to "a+nxb-x".
        int i = localPart.LastIndexOf(VerpTag, StringComparison.OrdinalIgnoreCase);
        // -1 means no tag, and 0 would leave an empty base local part. Both are rejected.
        if (i <= 0)
        {
            return false;
        }

        // The tail must be exactly 34 characters. For example "alice+nxb-" plus 34 characters is
        // 44 long; one character more or less is not a tag.
        if (localPart.Length - (i + VerpTag.Length) != VerpTokenLength)
        {
            return false;
        }

        // Base32 alphabet (RFC 4648), either case.
        var suffix = localPart.AsSpan(i + VerpTag.Length);
        foreach (char c in suffix)
        {
            // Letters a-z in either case plus digits 2-7; 0, 1, 8 and 9 reject the tag.
            bool base32 = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '2' and <= '7';
            if (!base32)
            {
                return false;
            }
        }

        // The base keeps its original bytes and casing.
        baseLocal = localPart[..i];
        return true;
    }

    /// <summary>
    /// Removes a VERP settlement tag from a full address; any other address
    /// (including null or empty input) is returned unchanged.
    /// </summary>
    public static string? WithoutVerpTag(string address)
    {
        // Null and empty input come back as they are.
        if (string.IsNullOrEmpty(address))
        {
            return address;
        }

        // The last '@' separates the domain. at <= 0 covers both a missing '@' and an empty local
        // part.
        int at = address.LastIndexOf('@');
        if (at <= 0 || !TryStripVerpTag(address[..at], out string baseLocal))
        {
            return address;
        }

        return baseLocal + address[at..];
    }


    /// <summary>True when the domain is a locally-hosted, active domain
    /// (hot-path cache in front of the store).</summary>
    public async Task<bool> IsLocalDomainAsync(string domainName, CancellationToken ct = default)
    {
        // Cache and store are both queried with the trimmed, lower-cased name.
        string normalized = domainName.Trim().ToLowerInvariant();
        var hit = _hotPathCache?.GetDomain(normalized);
        // Only an active cache hit is final. A missing or inactive entry falls through to the
        // store.
        if (hit is not null && hit.IsActive)
        {
            return true;
        }

        var domain = await _mailStore.GetDomainByNameAsync(normalized, ct).ConfigureAwait(false);
        return domain is not null && domain.IsActive;
    }

    /// <summary>
    /// Runs a message received in an SMTP transaction through the ingestion pipeline.
    /// </summary>
    public Task<InboundDeliveryOutcome> ProcessSmtpTransactionAsync(
        IPAddress? remoteIp,
        string? heloHost,
        string serverHostName,
        Principal? authenticatedSender,
        string? envelopeFrom,
        IReadOnlyList<string> rawEnvelopeRecipients,
        byte[] rawMessageBytes,
        CancellationToken ct = default,
        bool ipRelayGranted = false,
        bool forceQuarantine = false,
        bool senderTrustHeadersStripped = false,
        Evribex.Protocols.Smtp.OutboundDsnPolicy? dsnPolicy = null,
        bool requireTls = false,
        DateTimeOffset? futureReleaseUtc = null)
    {
        // The delivery step stages the DSN request, the REQUIRETLS marker and the future-release
        // time on the queued copies itself, so the message bytes go in as received.
        var mime = MimeMessage.Load(new MemoryStream(rawMessageBytes, writable: false), ct);
        // A release time at or before now is ignored, so the message is queued for delivery now.
        var futureRelease = futureReleaseUtc is { } release && release > DateTimeOffset.UtcNow ? futureReleaseUtc : null;
        return DeliverParsedInboundMessageAsync(remoteIp ?? IPAddress.None, heloHost ?? string.Empty, serverHostName,
            envelopeFrom, rawEnvelopeRecipients, mime, rawMessageBytes, futureRelease, authenticatedSender,
            ipRelayGranted, senderTrustHeadersStripped, dsnPolicy: dsnPolicy, requireTls: requireTls, ct: ct,
            forceQuarantine: forceQuarantine);
    }

    private static byte[] ApplyOutboundQueueMarkers(
        byte[] rawBytes,
        Evribex.Protocols.Smtp.OutboundDsnPolicy? dsnPolicy,
        bool requireTls)
    {
        byte[] staged = rawBytes;
        // The DSN header is added only when the policy carries wire parameters. A null policy
        // leaves the bytes unchanged.
        if (dsnPolicy is not null && dsnPolicy.HasAnyWireParameters)
        {
            staged = Evribex.Protocols.Smtp.OutboundDsnRequest.PrependHeader(staged, dsnPolicy);
        }

        if (requireTls)
        {
            staged = Evribex.Protocols.Smtp.OutboundSmtpExtensions.PrependRequireTls(staged);
        }

        // When no marker applies, the caller's own array is returned, not a copy.
        return staged;
    }
}
