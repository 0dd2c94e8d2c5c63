/*
 * Runs the continuity side of a backup MX domain. Journal reports sent to a tokenized journal
 * address are unpacked and filed once per Message-ID into shadow inboxes, and those shadow user
 * principals are provisioned from the domain's recipient list. Emergency mode decides whether they
 * may send: ValidateComposePermissionAsync returns the domain, RecordEmergencyComposedMessageAsync
 * queues the sent message, and SyncOutboxForDomainAsync posts queued MIME into the sender's Sent
 * Items through Microsoft Graph once emergency mode ends. Domain settings, dedup entries and the
 * outbox live in IBackupMxStore, principals, mailboxes and messages in IMailStore, and MIME in the
 * blob store. A background loop runs the write-back every five minutes and the retention purge
 * about once a day.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Licensing;
using Evribex.Security.EmailAuth;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Microsoft 365 Continuity: for a domain in continuity mode this server keeps shadow mailboxes
/// of the tenant's users (filled by an Exchange journal rule to a secret journal address). When
/// Microsoft 365 is down an operator switches on emergency mode; the users then sign in here
/// (passkey, TOTP or an emergency password) and send mail, and what they send is written back to
/// their Microsoft 365 mailbox (outbox, through Microsoft Graph) once the tenant answers again.
/// Shadow copies are kept for the domain's retention days. Continuity needs an Enterprise licence.
/// </summary>
public sealed class BackupMxContinuityService : BackgroundService
{
    public const string JournalLocalPrefix = "journal-";
    /// <summary>
    /// Passed as the lease length when due outbox items are claimed.
    /// </summary>
    private static readonly TimeSpan OutboxLease = TimeSpan.FromMinutes(5);

    private readonly IBackupMxStore _store;
    private readonly IMailStore _mailStore;
    private readonly BackupMxGraphSyncService _graph;
    private readonly BackupMxDirectoryCache _directory;
    private readonly IMailEventBus _eventBus;
    private readonly LicenseFeatureGate? _license;
    /// <summary>
    /// Without a blob store or delivery pipeline, journal delivery files nothing and the write-back
    /// fails each item.
    /// </summary>
    private readonly IBlobStore? _blobs;
    private readonly Evribex.Protocols.Delivery.MailDeliveryPipeline? _delivery;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupMxContinuityService> _logger;

    public BackupMxContinuityService(IBackupMxStore store, IMailStore mailStore, BackupMxGraphSyncService graph,
        BackupMxDirectoryCache directory, IMailEventBus eventBus, ILogger<BackupMxContinuityService> logger,
        LicenseFeatureGate? license = null, IBlobStore? blobs = null,
        Evribex.Protocols.Delivery.MailDeliveryPipeline? delivery = null, TimeProvider? timeProvider = null)
    {
        _store = store;
        _blobs = blobs;
        _delivery = delivery;
        _mailStore = mailStore;
        _graph = graph;
        _directory = directory;
        _eventBus = eventBus;
        _license = license;
        // Every timestamp and the loop delay come from this clock, so a substituted TimeProvider
        // controls them all.
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>
    /// The mode string is compared without regard to case.
    /// </summary>
    private static bool IsContinuity(BackupMxDomain d) => string.Equals(d.Mode, "continuity", StringComparison.OrdinalIgnoreCase);

    // ---------------------------------------------------------------- Journal address

    /// <summary>A fresh secret for the journal address (128 bits, lower-case hex).</summary>
    public static string GenerateJournalToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>The address the Exchange journal rule sends to: journal-&lt;token&gt;@&lt;this server's host&gt;.</summary>
    public static string BuildJournalAddress(BackupMxDomain domain, string serverHost)
        => JournalLocalPrefix + (domain.ContinuityJournalToken ?? string.Empty).Trim().ToLowerInvariant()
           + "@" + serverHost.Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>The token of a journal address (any host), or false for any other address.</summary>
    public static bool TryExtractJournalToken(string normalizedAddress, out string? token)
    {
        token = null;
        var at = normalizedAddress.LastIndexOf('@');
        // The "@" must come after the prefix, so "journal-@host" (an empty token) is rejected; the
        // prefix itself matches in any case.
        if (at <= JournalLocalPrefix.Length || !normalizedAddress.StartsWith(JournalLocalPrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // The token is the text between the prefix and the last "@", lowercased before it is
        // checked.
        var candidate = normalizedAddress[JournalLocalPrefix.Length..at].ToLowerInvariant();
        // At least 16 lowercase hex characters are required; generated tokens have 32. Because of
        // the lowercasing, an uppercase token in the address is accepted too.
        if (candidate.Length < 16 || !candidate.All(char.IsAsciiHexDigitLower)) return false;
        token = candidate;
        return true;
    }

    /// <summary>
    /// Files a journal report from Microsoft 365 into the shadow mailboxes of the domain's
    /// recipients it names: the journaled original (the message/rfc822 attachment, or the message
    /// itself for a plain copy) goes into each shadow inbox once per Message-ID. Returns the
    /// number of copies filed.
    /// </summary>
    public async Task<int> DeliverJournalAsync(Guid domainId, byte[] rawReport, CancellationToken ct)
    {
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        // Unknown or non-continuity domains, or a missing blob store or delivery pipeline, file
        // nothing and return 0.
        if (domain is null || !IsContinuity(domain) || _blobs is null || _delivery is null) return 0;
        using var reportStream = new MemoryStream(rawReport, writable: false);
        var report = await MimeMessage.LoadAsync(reportStream, ct).ConfigureAwait(false);

        // The first message/rfc822 part is taken as the journaled original; when there is none,
        // the report itself is the original.
        var attached = report.BodyParts.OfType<MessagePart>().FirstOrDefault()?.Message;
        var original = attached ?? report;
        var suffix = "@" + domain.DomainName;
        var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Envelope recipient lines are read only from the first plain-text part, and only when an
        // attached original exists.
        if (attached is not null && report.BodyParts.OfType<TextPart>().FirstOrDefault(t => t.IsPlain) is { } envelope)
        {
            // Envelope journaling lists the real recipients as "To:", "Cc:", "Bcc:" or "Recipient:" lines.
            foreach (var line in (envelope.Text ?? string.Empty).Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0 || line[..colon].Trim() is not ("To" or "Cc" or "Bcc" or "Recipient")) continue;
                foreach (var part in line[(colon + 1)..].Split(',', ';'))
                    if (MailboxAddress.TryParse(part.Trim(), out var mb)) recipients.Add(mb.Address);
            }
        }
        // When the envelope named no one, the To and Cc mailboxes of the original are used
        // instead.
        if (recipients.Count == 0)
            foreach (var mb in original.To.Mailboxes.Concat(original.Cc.Mailboxes)) recipients.Add(mb.Address);

        byte[] originalBytes;
        using (var buffer = new MemoryStream())
        {
            await original.WriteToAsync(buffer, ct).ConfigureAwait(false);
            // The original is serialized once; the same bytes feed the fallback hash, the blob and
            // the stored message.
            originalBytes = buffer.ToArray();
        }
        // The dedup key is the Message-ID without brackets, or the SHA-256 hex of the bytes when
        // there is none, lowercased either way.
        var messageId = (original.MessageId ?? Convert.ToHexStringLower(SHA256.HashData(originalBytes))).Trim('<', '>').ToLowerInvariant();
        BlobDescriptor? blob = null;
        var filed = 0;
        // Only recipients whose address ends in "@" plus the domain name are filed.
        foreach (var address in recipients.Where(a => a.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            var principal = await _mailStore.GetPrincipalByAddressAsync(address, ct).ConfigureAwait(false);
            // Principals of another tenant and anything other than a user are skipped.
            if (principal is null || principal.TenantId != domain.TenantId || principal.Type != PrincipalType.User) continue;
            // The blob is stored only once a recipient qualifies, and then shared by every copy of
            // this report.
            if (blob is null)
            {
                using var put = new MemoryStream(originalBytes, writable: false);
                blob = await _blobs.PutAsync(put, null, ct).ConfigureAwait(false);
            }
            // Registering the key for this principal fails for a message already filed, so
            // delivering the same report again adds no copy.
            if (!await _store.TryRegisterShadowMessageAsync(domain.DomainId, principal.Id, messageId, blob.Sha256Hex, _time.GetUtcNow(), ct)
                    .ConfigureAwait(false))
                continue;
            // Makes sure the default mailboxes, INBOX among them, exist before the lookup.
            await _mailStore.EnsureDefaultMailboxesAsync(principal.Id, ct).ConfigureAwait(false);
            var inbox = await _mailStore.GetMailboxByNameAsync(principal.Id, "INBOX", ct).ConfigureAwait(false);
            if (inbox is null) continue;
            await _delivery.StoreAndIndexIntoMailboxAsync(principal, inbox, original, originalBytes, blob, MessageFlags.None, null, null, ct,
                internalDateUtc: original.Date != default ? original.Date : _time.GetUtcNow()).ConfigureAwait(false);
            // Counts copies filed, one per recipient principal.
            filed++;
        }
        return filed;
    }

    // ---------------------------------------------------------------- Licence

    /// <summary>Continuity needs an Enterprise licence that covers the domain's recipients.</summary>
    public async Task<(bool Allowed, string? ErrorCode, string? Error)> CheckContinuityLicenseAsync(Guid domainId, int recipientCount, CancellationToken ct)
    {
        // Without a licence gate, continuity is always refused.
        if (_license is null)
            return (false, "CONTINUITY_ENTERPRISE_REQUIRED", "Microsoft 365 Continuity needs an Enterprise licence.");
        var snapshot = (await _license.GetStateAsync(ct).ConfigureAwait(false)).Snapshot;
        if (snapshot.Tier != LicenseTier.Enterprise)
            return (false, "CONTINUITY_ENTERPRISE_REQUIRED", "Microsoft 365 Continuity needs an Enterprise licence.");
        // For example 120 recipients against 100 licensed mailboxes gives
        // CONTINUITY_LICENSE_EXCEEDED.
        if (recipientCount > snapshot.EffectiveAllowedMailboxes)
            return (false, "CONTINUITY_LICENSE_EXCEEDED",
                $"The domain has {recipientCount} recipients; the licence covers {snapshot.EffectiveAllowedMailboxes} mailboxes.");
        return (true, null, null);
    }

    // ---------------------------------------------------------------- Shadow mailboxes

    /// <summary>
    /// Creates the local mail domain and a shadow mailbox (no password, inactive sign-in until a
    /// passkey, TOTP or emergency password is set) for every user recipient of the domain.
    /// Addresses already owned by another principal are left alone.
    /// </summary>
    public async Task EnsureShadowProvisioningAsync(Guid domainId, CancellationToken ct)
    {
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        // Only continuity domains whose ownership has been verified are provisioned.
        if (domain is null || !IsContinuity(domain) || !domain.VerifiedAtUtc.HasValue) return;

        var mailDomain = await _mailStore.GetDomainByNameAsync(domain.DomainName, ct).ConfigureAwait(false);
        if (mailDomain is null)
        {
            // The local mail domain is created under the continuity domain's tenant, with a
            // lowercased name.
            mailDomain = new MailDomain { TenantId = domain.TenantId, Name = domain.DomainName.ToLowerInvariant() };
            await _mailStore.UpsertDomainAsync(mailDomain, ct).ConfigureAwait(false);
        }
        else if (mailDomain.TenantId != domain.TenantId)
        {
            // A mail domain owned by another tenant stops provisioning entirely.
            _logger.LogWarning("Continuity: mail domain {Domain} belongs to another tenant; no shadow mailboxes created.", domain.DomainName);
            return;
        }

        var nowUtc = _time.GetUtcNow();
        var created = 0;
        foreach (var r in await _store.ListRecipientsAsync(domainId, false, ct).ConfigureAwait(false))
        {
            // Only recipients from these three sources get a shadow mailbox.
            if (r.Source is not ("graph_user" or "graph_shared" or "manual_allow")) continue;
            // A recipient whose soft-delete deadline has passed is skipped; one with a future
            // deadline is still provisioned.
            if (r.SoftDeletedUntilUtc is { } until && until <= nowUtc) continue;
            // Any address that already has an owner is skipped, which also makes a repeated run
            // create nothing new.
            if (await _mailStore.GetAddressOwnerAsync(r.Address, ct).ConfigureAwait(false) is not null) continue;
            // No password is set here, so the mailbox cannot sign in until a passkey, TOTP or
            // emergency password is added.
            var principal = new Principal
            {
                TenantId = domain.TenantId, DomainId = mailDomain.Id, Type = PrincipalType.User,
                Name = r.Address.ToLowerInvariant(), DisplayName = r.DisplayName ?? r.Address,
            };
            await _mailStore.UpsertPrincipalAsync(principal, ct).ConfigureAwait(false);
            await _mailStore.EnsureDefaultMailboxesAsync(principal.Id, ct).ConfigureAwait(false);
            created++;
        }
        // The event is published only when at least one mailbox was created.
        if (created > 0)
            _eventBus.Publish(new MailServerEvent(nowUtc, "BackupMxContinuity",
                $"{created} shadow mailbox(es) provisioned for {domain.DomainName}.", domain.TenantId));
    }

    private async Task<List<Principal>> ShadowPrincipalsAsync(BackupMxDomain domain, CancellationToken ct)
    {
        var mailDomain = await _mailStore.GetDomainByNameAsync(domain.DomainName, ct).ConfigureAwait(false);
        // Returns an empty list when the mail domain is missing or belongs to another tenant.
        if (mailDomain is null || mailDomain.TenantId != domain.TenantId) return [];
        // Keeps only user principals not marked deleted.
        return (await _mailStore.ListPrincipalsAsync(domain.TenantId, mailDomain.Id, false, ct).ConfigureAwait(false))
            .Where(p => p.Type == PrincipalType.User && p.DeletedAtUtc is null).ToList();
    }

    /// <summary>Sets the emergency password of one shadow mailbox (at least 10 characters).</summary>
    public async Task SetEmergencyPasswordAsync(Guid domainId, string address, string password, CancellationToken ct)
    {
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The domain does not exist.");
        if (!domain.VerifiedAtUtc.HasValue)
            throw new InvalidOperationException("The domain ownership must be verified first.");
        // The address is normalized first, so the domain suffix check and the lookup see the same
        // form.
        var normalized = BackupMxDirectoryCache.NormalizeBareAddress(address);
        if (!normalized.EndsWith("@" + domain.DomainName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"The address {normalized} is not in the domain {domain.DomainName}.");
        // The length counts UTF-16 characters; null, empty or shorter than 10 is rejected.
        if (string.IsNullOrEmpty(password) || password.Length < 10)
            throw new ArgumentException("The emergency password needs at least 10 characters.");
        var principal = await _mailStore.GetPrincipalByAddressAsync(normalized, ct).ConfigureAwait(false)
            ?? throw new ArgumentException($"There is no shadow mailbox for {normalized}; provision the domain first.");
        // Only the domain's own user mailboxes take an emergency password, never an administrator.
        if (principal.TenantId != domain.TenantId || principal.Type != PrincipalType.User || AdminRoles.IsServerAdmin(principal)
            || principal.Role != AdminRole.None)
            throw new UnauthorizedAccessException($"{normalized} is not a shadow mailbox of this domain.");
        // Only the password hash changes; the record is copied with the new PHC value and written
        // back.
        await _mailStore.UpsertPrincipalAsync(principal with { PasswordPhc = PasswordHasher.Hash(password) }, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- Emergency mode

    public async Task SetEmergencyModeAsync(Guid domainId, bool active, string actor, CancellationToken ct)
    {
        var nowUtc = _time.GetUtcNow();
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        // An unknown domain is a no-op; nothing is changed and no event is published.
        if (domain is null) return;
        await _store.SetContinuityEmergencyModeAsync(domainId, active, nowUtc, ct).ConfigureAwait(false);
        // The directory cache is refreshed so its readers see the new emergency flag.
        await _directory.InvalidateAndRefreshAsync(ct).ConfigureAwait(false);
        _eventBus.Publish(new MailServerEvent(nowUtc, "BackupMxContinuity",
            $"M365 Continuity emergency mode for {domain.DomainName} {(active ? "activated" : "ended")} by {actor}.", domain.TenantId));
        if (!active)
        {
            // Mail sent during the emergency goes back to Microsoft 365 right away.
            await _store.ReleaseContinuityOutboxNowAsync(domainId, nowUtc, ct).ConfigureAwait(false);
            await SyncOutboxForDomainAsync(domainId, 50, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sending from a continuity domain's shadow mailbox is allowed only during emergency mode;
    /// the domain is then returned so the sent message is recorded for the write-back.
    /// </summary>
    public async Task<(bool Allowed, BackupMxDomain? Activation, string? Error, string? Message)> ValidateComposePermissionAsync(
        string senderIdentity, CancellationToken ct)
    {
        var at = senderIdentity.LastIndexOf('@');
        // An identity without "@", or with nothing before it, is allowed with no domain returned.
        if (at <= 0) return (true, null, null, null);
        var domainName = senderIdentity[(at + 1)..];
        // All domains are listed on every call; the first continuity domain with a matching name
        // is used.
        var domain = (await _store.ListDomainsAsync(null, ct).ConfigureAwait(false))
            .FirstOrDefault(d => IsContinuity(d) && string.Equals(d.DomainName, domainName, StringComparison.OrdinalIgnoreCase));
        if (domain is null) return (true, null, null, null);
        if (!domain.ContinuityEmergencyActive)
            return (false, null, "CONTINUITY_NOT_ACTIVE",
                "This mailbox is a Microsoft 365 Continuity shadow copy; sending is possible only while emergency mode is active.");
        // Returning the domain tells the caller the sent message must be recorded for the
        // write-back.
        return (true, domain, null, null);
    }

    /// <summary>Records a message sent during emergency mode for the write-back to Microsoft 365.</summary>
    public async Task RecordEmergencyComposedMessageAsync(BackupMxDomain domain, Principal sender, string senderIdentity,
        IReadOnlyList<string> recipients, MimeMessage mime, byte[] bytes, string blobSha256Hex, CancellationToken ct)
    {
        // Each sent message becomes one outbox item pointing at its MIME blob; a version-7 Guid is
        // time ordered.
        await _store.EnqueueContinuityOutboxAsync(new BackupMxContinuityOutboxItem
        {
            OutboxId = Guid.CreateVersion7(),
            DomainId = domain.DomainId,
            TenantId = domain.TenantId,
            PrincipalId = sender.Id,
            SenderAddress = senderIdentity,
            InternetMessageId = mime.MessageId ?? string.Empty,
            Subject = mime.Subject ?? string.Empty,
            Recipients = recipients.ToArray(),
            BlobSha256Hex = blobSha256Hex,
            SizeBytes = bytes.LongLength,
        }, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- Outbox write-back

    /// <summary>
    /// Writes due outbox messages into the sender's Microsoft 365 Sent Items (MIME upload through
    /// Graph). Failures are retried with a growing delay.
    /// </summary>
    public async Task<ContinuityOutboxSyncResult> SyncOutboxForDomainAsync(Guid domainId, int maxItems, CancellationToken ct)
    {
        var nowUtc = _time.GetUtcNow();
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        if (domain is null) return new ContinuityOutboxSyncResult(0, 0, 0, "Domain not found.");
        // At least one item is claimed even when maxItems is zero or negative.
        var items = await _store.ClaimDueContinuityOutboxAsync(domainId, Math.Max(1, maxItems), nowUtc, OutboxLease, ct).ConfigureAwait(false);
        int synced = 0, failed = 0;
        string? lastError = null;
        if (items.Count > 0)
        {
            HttpClient? http = null;
            try
            {
                // A failure to build the Graph client is remembered; every claimed item then fails
                // with that message and is rescheduled.
                http = await _graph.CreateGraphClientAsync(domain, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or CryptographicException)
            {
                lastError = ex.Message;
            }
            // using accepts null, so the loop below still runs when no client was built.
            using (http)
            {
                foreach (var item in items)
                {
                    try
                    {
                        if (http is null) throw new InvalidOperationException(lastError ?? "Microsoft Graph is not reachable.");
                        var graphId = await WriteBackAsync(http, item, ct).ConfigureAwait(false);
                        // On success the item is marked synced together with the Graph message id.
                        await _store.CompleteOrRetryContinuityOutboxAsync(item.OutboxId, "synced", null, null, graphId, _time.GetUtcNow(), ct).ConfigureAwait(false);
                        synced++;
                    }
                    catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or JsonException)
                    {
                        failed++;
                        lastError = ex.Message;
                        // The delay doubles per attempt and is capped: 0 attempts give 1 minute, 3
                        // give 8, 5 give 32, and 6 or more give 60.
                        var delay = TimeSpan.FromMinutes(Math.Min(60, Math.Pow(2, Math.Min(item.Attempts, 6))));
                        // The failed item goes back to pending, due again after the delay, with
                        // the error kept.
                        await _store.CompleteOrRetryContinuityOutboxAsync(item.OutboxId, "pending", _time.GetUtcNow() + delay, ex.Message, null,
                            _time.GetUtcNow(), ct).ConfigureAwait(false);
                    }
                }
            }
        }
        var summary = await _store.GetContinuityOutboxSummaryAsync(domainId, ct).ConfigureAwait(false);
        // The pending count comes from the store after this pass, not from the items claimed.
        return new ContinuityOutboxSyncResult(synced, summary.PendingCount, failed, lastError);
    }

    private async Task<string?> WriteBackAsync(HttpClient http, BackupMxContinuityOutboxItem item, CancellationToken ct)
    {
        // A missing blob store throws InvalidOperationException, which the caller treats as a
        // retryable failure.
        var blobStore = _blobs ?? throw new InvalidOperationException("No blob store is available.");
        byte[] mime;
        await using (var s = await blobStore.OpenReadAsync(item.BlobSha256Hex, ct).ConfigureAwait(false))
        using (var buffer = new MemoryStream())
        {
            await s.CopyToAsync(buffer, ct).ConfigureAwait(false);
            mime = buffer.ToArray();
        }
        // The sender address is escaped into the path of the Sent Items messages collection for
        // that user.
        var url = $"{_graph.GraphBase}/users/{Uri.EscapeDataString(item.SenderAddress)}/mailFolders/sentitems/messages";
        // Graph creates a message from MIME sent as base64 text with a text/plain content type.
        using var content = new StringContent(Convert.ToBase64String(mime), Encoding.ASCII, "text/plain");
        using var resp = await http.PostAsync(url, content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Microsoft Graph returned HTTP {(int)resp.StatusCode} for the write-back.");
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Returns the Graph message id, or null when the response has no id.
        return doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
    }

    // ---------------------------------------------------------------- Retention

    /// <summary>Removes shadow copies and dedup entries older than the domain's retention days.</summary>
    public async Task<ContinuityShadowPurgeResult> PurgeShadowRetentionAsync(Guid domainId, CancellationToken ct)
    {
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        if (domain is null) return new ContinuityShadowPurgeResult(0, 0);
        // Retention is at least one day; 30 days at noon on the 31st gives a cutoff of noon on the
        // 1st.
        var cutoff = _time.GetUtcNow().AddDays(-Math.Max(1, domain.ShadowRetentionDays));
        var purgedMessages = 0;
        foreach (var principal in await ShadowPrincipalsAsync(domain, ct).ConfigureAwait(false))
        {
            foreach (var mailbox in await _mailStore.ListMailboxesAsync(principal.Id, ct).ConfigureAwait(false))
            {
                // Only the journal copies in the inbox age out; what the user filed or sent stays.
                if (mailbox.SpecialUse != SpecialUseFolder.None || !mailbox.Name.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var m in await _mailStore.ListMessagesInMailboxAsync(mailbox.Id, false, ct).ConfigureAwait(false))
                {
                    // Messages whose internal date is at or after the cutoff are kept.
                    if (m.InternalDateUtc >= cutoff) continue;
                    await _mailStore.SoftDeleteOrExpungeAsync(m.Id, true, ct).ConfigureAwait(false);
                    purgedMessages++;
                }
            }
        }
        // Dedup entries are purged with the same cutoff as the messages.
        var purgedDedup = await _store.PurgeExpiredShadowDedupAsync(domainId, cutoff, ct).ConfigureAwait(false);
        return new ContinuityShadowPurgeResult(purgedMessages, purgedDedup);
    }

    // ---------------------------------------------------------------- Overview

    public async Task<ContinuityDomainOverviewDto> GetContinuityOverviewAsync(Guid domainId, string serverHostName, string? publicIp,
        CancellationToken ct)
    {
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The domain does not exist.");
        var journal = BuildJournalAddress(domain, serverHostName);
        var rule = $"evribex Continuity ({domain.DomainName})";
        // Single quotes in the rule name are doubled so the name stays one PowerShell string
        // literal.
        var command = $"New-JournalRule -Name '{rule.Replace("'", "''")}' -JournalEmailAddress '{journal}' -Scope Global -Enabled $true";

        // A fixed selector is used when the domain has none configured.
        var selector = string.IsNullOrWhiteSpace(domain.ContinuityDkimSelector) ? "nxfallback" : domain.ContinuityDkimSelector.Trim();
        var recordName = $"{selector}._domainkey.{domain.DomainName}";
        var recordValue = string.Empty;
        var mailDomain = await _mailStore.GetDomainByNameAsync(domain.DomainName, ct).ConfigureAwait(false);
        // The RSA private key is preferred; the other DKIM key is used only when no RSA key is
        // stored.
        var key = mailDomain is null ? null
            : !string.IsNullOrWhiteSpace(mailDomain.DkimRsaPrivateKeyPem) ? mailDomain.DkimRsaPrivateKeyPem : mailDomain.DkimPrivateKeyPem;
        // The record name and value are replaced only when the TXT record builds; otherwise the
        // value stays empty and the default name remains.
        if (!string.IsNullOrWhiteSpace(key)
            && DkimSignerService.TryBuildKeyPairTxtRecord(domain.DomainName, selector, key, out var builtName, out var builtValue) && builtValue is not null)
        {
            recordName = builtName ?? recordName;
            recordValue = builtValue;
        }
        // With a known public IP the SPF hint names it explicitly; otherwise it names the host.
        var spf = string.IsNullOrWhiteSpace(publicIp)
            ? $"Add this server ({serverHostName}) to the SPF record of {domain.DomainName}, e.g. include its address with ip4:/ip6:."
            : $"Add ip4:{publicIp} (this server) to the SPF record of {domain.DomainName}, next to include:spf.protection.outlook.com.";

        var users = new List<ContinuityUserReadinessDto>();
        foreach (var p in await ShadowPrincipalsAsync(domain, ct).ConfigureAwait(false))
        {
            var passkeys = await _mailStore.ListPasskeysAsync(p.Id, ct).ConfigureAwait(false);
            var hasPassword = !string.IsNullOrEmpty(p.PasswordPhc);
            var hasTotp = !string.IsNullOrEmpty(p.TotpSecret);
            var shadowMessages = 0;
            if (await _mailStore.GetMailboxByNameAsync(p.Id, "INBOX", ct).ConfigureAwait(false) is { } inbox)
                shadowMessages = (await _mailStore.ListMessagesInMailboxAsync(inbox.Id, false, ct).ConfigureAwait(false)).Count;
            // Ready means a passkey or an emergency password; a TOTP secret alone does not count.
            users.Add(new ContinuityUserReadinessDto(p.Name, p.DisplayName, passkeys.Count > 0, hasPassword, hasTotp,
                passkeys.Count > 0 || hasPassword, shadowMessages));
        }
        var ready = users.Count(u => u.Ready);
        // The percentage uses integer division: 7 ready of 9 users gives 77, and no users gives 0.
        var readiness = new ContinuityReadinessSummaryDto(users.Count, ready, users.Count(u => u.HasPasskey), users.Count(u => u.HasPassword),
            users.Count(u => u.HasTotp), users.Count == 0 ? 0 : ready * 100 / users.Count, users);

        return new ContinuityDomainOverviewDto(domain.DomainId, domain.DomainName, domain.Mode, domain.ContinuityEmergencyActive,
            domain.ContinuityEmergencyActivatedAtUtc, domain.ContinuityAutoActivateMinutes, domain.ShadowRetentionDays,
            domain.ContinuityRequireMicrosoftIp, journal, command, selector, recordName, recordValue, spf, readiness,
            await _store.GetContinuityOutboxSummaryAsync(domainId, ct).ConfigureAwait(false),
            await _store.ListContinuityOutboxAsync(domainId, null, 100, ct).ConfigureAwait(false));
    }

    // ---------------------------------------------------------------- Background

    /// <summary>Every few minutes: write back what is due; once a day: apply the shadow retention.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Starting at MinValue makes the first pass apply retention.
        var lastPurge = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var nowUtc = _time.GetUtcNow();
                foreach (var domain in (await _store.ListDomainsAsync(null, stoppingToken).ConfigureAwait(false)).Where(IsContinuity))
                {
                    // Write-back is skipped while a domain is in emergency mode; it resumes on the
                    // first pass after the mode ends.
                    if (!domain.ContinuityEmergencyActive)
                        await SyncOutboxForDomainAsync(domain.DomainId, 50, stoppingToken).ConfigureAwait(false);
                    if (nowUtc - lastPurge >= TimeSpan.FromDays(1))
                        await PurgeShadowRetentionAsync(domain.DomainId, stoppingToken).ConfigureAwait(false);
                }
                // lastPurge moves only after every domain has been purged; if the pass throws
                // first, the purge is attempted again on the next pass.
                if (nowUtc - lastPurge >= TimeSpan.FromDays(1)) lastPurge = nowUtc;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed pass is logged and the loop keeps going.
                _logger.LogError(ex, "M365 Continuity pass failed");
            }
            // The delay runs on the injected clock; cancellation during it ends the service.
            try { await Task.Delay(TimeSpan.FromMinutes(5), _time, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
