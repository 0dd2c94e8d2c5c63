/*
 * Holds incoming mail for sender verification, releases or expires those holds, sweeps look-alike
 * messages into Junk, rechecks attachments before download, and grades repeated verification
 * failures per remote address. A hold stores the prepared MIME bytes in the blob store and keeps
 * only their hash in a HeldRecord in _held, keyed by entry id. The same _held map is read and
 * changed by listing, release, delete and the expiry loop in ExecuteAsync, each of which awaits or
 * starts SaveAsync after changing it. Release and expiry both reread the blob and hand it to
 * MailDeliveryPipeline, so a hold must exist before either can act. The campaign sweep and the
 * attachment check load stored messages through TryLoadMimeAndIpAsync.
 */
using System.Net;
using System.Security.Cryptography;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Security.Inbound;
using Evribex.Security.Spam;

namespace Evribex.Server.Services;

public sealed partial class ActiveSpamDefenseRuntimeService
{
    // ---- Gatekeeper hold (delivery pipeline) ----

    public async Task<GatekeeperHoldOutcome> HoldIncomingMessageAsync(
        IPAddress remoteIp,
        string heloHost,
        string serverHostName,
        string envelopeFrom,
        IReadOnlyList<(Principal Recipient, string Address)> localRecipients,
        MimeMessage mime,
        byte[] preparedMimeBytes,
        InboundInspectionResult inspection,
        CancellationToken ct = default)
    {
        // One policy is resolved from all recipient addresses together, so its hold hours and
        // fallback action apply to every recipient of the entry.
        var policy = ResolveForRecipients(localRecipients.Select(r => r.Address).ToList());
        BlobDescriptor blob;
        // The blob store keeps the message bytes; the record keeps only blob.Sha256Hex, which
        // later reads use to find the message again.
        using (var ms = new MemoryStream(preparedMimeBytes, writable: false))
            blob = await _blobStore.PutAsync(ms, null, ct).ConfigureAwait(false);

        var now = DateTimeOffset.UtcNow;
        // Id is a version 7 GUID in "N" form (32 hex digits, no dashes); Token is 32 random bytes
        // as 64 lowercase hex characters. With GatekeeperHoldHours of 48, a hold created at 10:00
        // UTC expires at 10:00 UTC two days later. RuleSummary keeps the inspection's SMTP message
        // only when it is non-empty and not "OK".
        var entry = new GatekeeperHeldEntry(
            Id: Guid.CreateVersion7().ToString("N"),
            Token: Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            CreatedAtUtc: now,
            ExpiresAtUtc: now.AddHours(policy.GatekeeperHoldHours),
            RemoteIp: remoteIp.ToString(),
            EnvelopeFrom: BareAddress(envelopeFrom),
            HeaderFrom: mime.From.Mailboxes.FirstOrDefault()?.Address?.Trim().ToLowerInvariant() ?? string.Empty,
            Subject: mime.Subject ?? string.Empty,
            SpamScore: inspection.SpamScore,
            Recipients: localRecipients
                .Select(r => new GatekeeperRecipientTarget(r.Recipient.Id, r.Recipient.Name, r.Address, r.Recipient.TenantId))
                .ToList(),
            ChallengeMailSent: false,
            ServerHostName: serverHostName,
            RuleSummary: inspection.SmtpMessage is { Length: > 0 } m && m != "OK" ? m : null,
            FallbackAction: policy.GatekeeperFallbackAction);
        // The record is put in _held before SaveAsync runs, so the saved state includes the new
        // hold.
        _held[entry.Id] = new HeldRecord(entry, blob.Sha256Hex);
        await SaveAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Gatekeeper held message {Id} from {From} (helo {Helo}) for {Count} recipient(s).",
            entry.Id, entry.EnvelopeFrom, heloHost, entry.Recipients.Count);
        // The outcome reports success with 250 2.0.0, so the SMTP side accepts the message even
        // though it is held, not delivered; the token goes back to the caller.
        return new GatekeeperHoldOutcome(true, 250, "2.0.0", "Message held for sender verification", entry.Token);
    }

    /// <summary>
    /// A snapshot of all held entries, newest first.
    /// </summary>
    public IReadOnlyList<GatekeeperHeldEntry> ListHeldMessages() =>
        _held.Values.Select(h => h.Entry).OrderByDescending(e => e.CreatedAtUtc).ToList();

    /// <summary>
    /// A null id is treated as empty and the id is trimmed, so a missing or padded id just misses
    /// or matches normally.
    /// </summary>
    public Task<GatekeeperHeldEntry?> GetHeldEntryByIdAsync(string id, CancellationToken ct = default) =>
        Task.FromResult(_held.TryGetValue((id ?? string.Empty).Trim(), out var h) ? h.Entry : null);

    public async Task<MimeMessage?> TryLoadHeldMimeAsync(string id, CancellationToken ct = default)
    {
        if (!_held.TryGetValue((id ?? string.Empty).Trim(), out var h)) return null;
        // Only the message is needed here; the delivery IP is discarded.
        return (await TryLoadMimeAndIpAsync(h.BlobSha256Hex, ct).ConfigureAwait(false)).Mime;
    }

    /// <summary>
    /// Loads a stored message and the delivery IP this server wrote into its Received header; a
    /// missing or unreadable blob gives (null, null).
    /// </summary>
    public async Task<(MimeMessage? Mime, IPAddress? DeliveryIp)> TryLoadMimeAndIpAsync(string sha256Hex, CancellationToken ct = default)
    {
        // A blank hash returns (null, null) without touching the blob store.
        if (string.IsNullOrWhiteSpace(sha256Hex)) return (null, null);
        try
        {
            await using var stream = await _blobStore.OpenReadAsync(sha256Hex, ct).ConfigureAwait(false);
            if (stream is null) return (null, null);
            var mime = await MimeMessage.LoadAsync(stream, ct).ConfigureAwait(false);
            IPAddress? ip = null;
            // Received headers are checked in header order; the first one mentioning "Evribex"
            // (case-insensitive) whose regex group 1 parses as an IP gives the address. If none
            // does, the message is still returned with a null IP.
            foreach (var h in mime.Headers.Where(h => h.Id == HeaderId.Received))
            {
                if (!h.Value.Contains("Evribex", StringComparison.OrdinalIgnoreCase)) continue;
                var match = ReceivedIpRegex().Match(h.Value);
                if (match.Success && IPAddress.TryParse(match.Groups[1].Value, out var parsed))
                {
                    ip = parsed;
                    break;
                }
            }
            return (mime, ip);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged at debug level and reported as (null,
            // null); cancellation propagates to the caller.
            _logger.LogDebug(ex, "Could not load message blob {Sha}.", sha256Hex);
            return (null, null);
        }
    }

    /// <summary>
    /// Delivers a held message to its inbox(es). With a tenant id only that tenant's recipients are
    /// released and the rest stay held. rememberSender adds the sender to each released recipient's
    /// known correspondents. Returns the released entry, or null when nothing was released.
    /// </summary>
    public async Task<GatekeeperHeldEntry?> ReleaseHeldMessageAsync(string id, string reason, bool rememberSender,
        CancellationToken ct = default, Guid? tenantId = null)
    {
        if (!_held.TryGetValue((id ?? string.Empty).Trim(), out var h)) return null;
        // Without a tenant id every recipient is a target; with one, only that tenant's. For
        // recipients A (tenant 1) and B (tenant 2) and tenantId 1, the targets are [A] and B stays
        // held.
        var targets = h.Entry.Recipients.Where(r => !tenantId.HasValue || r.TenantId == tenantId.Value).ToList();
        if (targets.Count == 0) return null;
        // Delivery comes first; if it fails (unreadable blob, or no target principal found) the
        // hold is left unchanged and null is returned.
        if (!await DeliverHeldAsync(h, targets, forceJunk: false, ct).ConfigureAwait(false)) return null;

        if (rememberSender)
        {
            // The header From address is preferred; the envelope sender is used when it is blank.
            var sender = string.IsNullOrWhiteSpace(h.Entry.HeaderFrom) ? h.Entry.EnvelopeFrom : h.Entry.HeaderFrom;
            foreach (var t in targets)
                await AddKnownCorrespondentAsync(t.PrincipalId, sender, ct).ConfigureAwait(false);
        }
        // Released recipients leave the hold only after delivery; the entry is removed once none
        // remain.
        RemoveRecipients(h, targets);
        await SaveAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Gatekeeper released {Id} to {Count} recipient(s): {Reason}", h.Entry.Id, targets.Count, reason);
        // The returned copy lists only the recipients just released, not those still held.
        return h.Entry with { Recipients = targets };
    }

    public bool DeleteHeldMessage(string id)
    {
        if (!_held.TryRemove((id ?? string.Empty).Trim(), out _)) return false;
        // SaveAsync is started but not awaited, so the method returns true as soon as the hold is
        // gone from memory.
        _ = SaveAsync(CancellationToken.None);
        return true;
    }

    /// <summary>Drops a tenant's recipients from a hold; the hold itself goes when none remain.</summary>
    public async Task<bool> DeleteHeldMessageForTenantAsync(string id, Guid tenantId, CancellationToken ct = default)
    {
        if (!_held.TryGetValue((id ?? string.Empty).Trim(), out var h)) return false;
        var targets = h.Entry.Recipients.Where(r => r.TenantId == tenantId).ToList();
        // False when the hold has no recipient of that tenant, and then nothing is changed.
        if (targets.Count == 0) return false;
        RemoveRecipients(h, targets);
        await SaveAsync(ct).ConfigureAwait(false);
        return true;
    }

    private void RemoveRecipients(HeldRecord h, IReadOnlyList<GatekeeperRecipientTarget> done)
    {
        // Remaining recipients are those not in done, compared with the targets' Equals.
        var rest = h.Entry.Recipients.Where(r => !done.Contains(r)).ToList();
        if (rest.Count == 0)
            _held.TryRemove(h.Entry.Id, out _);
        else
            _held[h.Entry.Id] = h with { Entry = h.Entry with { Recipients = rest } };
    }

    private async Task<bool> DeliverHeldAsync(HeldRecord h, IReadOnlyList<GatekeeperRecipientTarget> targets, bool forceJunk, CancellationToken ct)
    {
        byte[] raw;
        try
        {
            await using var stream = await _blobStore.OpenReadAsync(h.BlobSha256Hex, ct).ConfigureAwait(false);
            if (stream is null) return false;
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, ct).ConfigureAwait(false);
            // The whole blob is read into memory because the bytes are used twice: parsed into a
            // MimeMessage and stored again.
            raw = ms.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Held message {Id} has no readable blob.", h.Entry.Id);
            return false;
        }

        // The pipeline is resolved from the service provider at call time.
        var pipeline = _services.GetRequiredService<MailDeliveryPipeline>();
        var mime = await MimeMessage.LoadAsync(new MemoryStream(raw, writable: false), ct).ConfigureAwait(false);
        BlobDescriptor blob;
        // Putting the same bytes again yields the BlobDescriptor that DeliverToLocalPrincipalAsync
        // takes.
        using (var ms = new MemoryStream(raw, writable: false))
            blob = await _blobStore.PutAsync(ms, null, ct).ConfigureAwait(false);

        var delivered = false;
        foreach (var t in targets)
        {
            var principal = await _store.GetPrincipalByIdAsync(t.PrincipalId, ct).ConfigureAwait(false);
            // A recipient whose principal no longer exists is skipped; the method returns true if
            // at least one recipient was delivered to, so a hold whose principals are all gone
            // reports false.
            if (principal is null) continue;
            await pipeline.DeliverToLocalPrincipalAsync(principal, h.Entry.EnvelopeFrom, t.OriginalRcpt, mime, raw, blob,
                null, forceJunkFolder: forceJunk, ct: ct, spamScore: h.Entry.SpamScore).ConfigureAwait(false);
            delivered = true;
        }
        return delivered;
    }

    /// <summary>
    /// Expired holds take their fallback action: Reject drops the message, the junk actions deliver
    /// it to the recipients' Junk folders.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(ExpirySweepInterval);
        // The do-while runs one sweep at start-up, then one per timer tick until cancellation ends
        // WaitForNextTickAsync.
        do
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                // Expired holds are copied into a list first, so removing them inside the loop
                // does not disturb the enumeration.
                var expired = _held.Values.Where(x => x.Entry.ExpiresAtUtc <= now).ToList();
                foreach (var h in expired)
                {
                    // Any fallback that does not normalize to Reject delivers to the remaining
                    // recipients' Junk folders; the hold is removed whether that delivery succeeds
                    // or not.
                    if (GatekeeperFallbackActions.Normalize(h.Entry.FallbackAction) != GatekeeperFallbackActions.Reject)
                        await DeliverHeldAsync(h, h.Entry.Recipients, forceJunk: true, stoppingToken).ConfigureAwait(false);
                    _held.TryRemove(h.Entry.Id, out _);
                    _logger.LogInformation("Gatekeeper hold {Id} expired ({Action}).", h.Entry.Id, h.Entry.FallbackAction);
                }
                // The state is saved only when at least one hold expired.
                if (expired.Count != 0)
                    await SaveAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing sweep is logged and the loop waits for the next tick instead of
                // stopping the service.
                _logger.LogWarning(ex, "Gatekeeper expiry sweep failed.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    // ---- Campaign sweep ----

    /// <summary>
    /// Moves the other messages of the reported campaign from the source mailbox to Junk: those whose
    /// text SimHash lies within the policy's Hamming distance, or that share sender and subject
    /// skeleton with the reported message.
    /// </summary>
    public async Task<CampaignSweepResult> SweepCampaignInMailboxAsync(Principal user, Guid sourceMailboxId, Guid reportedMessageId,
        MimeMessage reportedMime, IPAddress? deliveryIp, bool isPhishing, CancellationToken ct = default)
    {
        var policy = ResolveForAccount(user);
        var boxes = await _store.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        var junk = boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk);
        // With no Junk folder, or when the source mailbox is Junk itself, nothing is scanned and
        // (0, 0) is returned.
        if (junk is null || junk.Id == sourceMailboxId) return new CampaignSweepResult(0, 0);

        var reported = CampaignFingerprintEngine.Extract(reportedMime, deliveryIp);
        string[] keywords = isPhishing ? ["$Junk", "$Phishing"] : ["$Junk"];
        var messages = await _store.ListMessagesInMailboxAsync(sourceMailboxId, false, ct).ConfigureAwait(false);
        int scanned = 0, swept = 0;
        // Only the newest MaxSweepScan messages by InternalDateUtc are considered; the reported
        // message is skipped and not counted as scanned.
        foreach (var other in messages.OrderByDescending(m => m.InternalDateUtc).Take(MaxSweepScan))
        {
            if (other.Id == reportedMessageId) continue;
            scanned++;
            var (mime, ip) = await TryLoadMimeAndIpAsync(other.BlobSha256Hex, ct).ConfigureAwait(false);
            if (mime is null) continue;
            var fp = CampaignFingerprintEngine.Extract(mime, ip);
            // Both fingerprints must have text features. With a maximum distance of 3, hashes
            // differing in 2 bits count as near text and hashes differing in 4 bits do not.
            var nearText = reported.TextFeatureCount > 0 && fp.TextFeatureCount > 0
                && CampaignFingerprintEngine.HammingDistance(reported.TextSimHash, fp.TextSimHash) <= policy.SimHashMaxHammingDistance;
            // A reported message with no sender address never matches on sender; otherwise the
            // address compares case-insensitively and the subject skeleton exactly.
            var sameSenderAndSubject = !string.IsNullOrEmpty(reported.BareFromAddress)
                && string.Equals(reported.BareFromAddress, fp.BareFromAddress, StringComparison.OrdinalIgnoreCase)
                && string.Equals(reported.SubjectSkeleton, fp.SubjectSkeleton, StringComparison.Ordinal);
            if (!nearText && !sameSenderAndSubject) continue;
            // The message is marked Seen and given the keywords before the move; Union keeps each
            // keyword once.
            await _store.UpdateMessageFlagsAsync(other.Id, other.Flags | MessageFlags.Seen, other.Keywords.Union(keywords).ToArray(), ct).ConfigureAwait(false);
            await _store.MoveMessageAsync(other.Id, junk.Id, ct).ConfigureAwait(false);
            swept++;
        }
        return new CampaignSweepResult(scanned, swept);
    }

    // ---- Attachment second look ----

    /// <summary>
    /// Looks at an attachment again before it is handed out: under the owner's attachment guard a
    /// part the sandbox judges dangerous is refused. Parts that are no leaf or out of range are left
    /// to the caller.
    /// </summary>
    public async Task<bool> AuthorizeAttachmentSecondLookAsync(Guid principalId, Guid messageId, int index, CancellationToken ct = default)
    {
        var meta = await _store.GetMessageByIdAsync(messageId, ct).ConfigureAwait(false);
        if (meta is null) return false;
        // The message's owner is preferred; the requesting principal is used only when the owner
        // cannot be loaded.
        var owner = await _store.GetPrincipalByIdAsync(meta.PrincipalId, ct).ConfigureAwait(false)
                    ?? await _store.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false);
        if (owner is null) return false;
        var policy = ResolveForAccount(owner);
        // With the guard off the attachment is allowed without loading the message.
        if (!policy.AttachmentSandboxAndGuard) return true;

        var (mime, _) = await TryLoadMimeAndIpAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        // A message whose blob cannot be loaded is refused.
        if (mime is null) return false;
        var atts = mime.Attachments.ToList();
        // An index outside the list, a part that is not a MimePart, or a part without content
        // returns true and is left to the caller.
        if (index < 0 || index >= atts.Count || atts[index] is not MimePart part || part.Content is null) return true;

        using var ms = new MemoryStream();
        await part.Content.DecodeToAsync(ms, ct).ConfigureAwait(false);
        var from = mime.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;
        var known = false;
        if (_correspondents.TryGetValue(owner.Id, out var set))
            lock (set) known = set.Contains(BareAddress(from));
        var report = await AttachmentSandboxAndCdrEngine.InspectAttachmentAsync(
            index,
            part.FileName ?? part.ContentType.Name ?? $"attachment-{index}.bin",
            part.ContentType.MimeType,
            ms.ToArray(),
            bodyMentionsPassword: (mime.TextBody ?? string.Empty).Contains("passw", StringComparison.OrdinalIgnoreCase),
            enableCloudHashLookup: policy.AttachmentCloudHashLookup,
            enableDeepInspection: policy.AttachmentDeepMacroAndPdfInspection,
            isKnownCorrespondent: known,
            ct: ct).ConfigureAwait(false);
        // Only a "dangerous" verdict (any case) refuses the attachment; every other verdict allows
        // it.
        return !string.Equals(report.Verdict, "dangerous", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Classification of a caller of the gatekeeper verify route.</summary>
public sealed record GatekeeperRequestClassification(string ThreatKind, int Rung, bool AdaptiveAutoSafeModeRecommended);

/// <summary>
/// Counts failed gatekeeper verifications per remote address in a sliding window and climbs a
/// ladder of rungs: 0 none, 1 a few failures, 2 token probing, 3 a flood that recommends the
/// adaptive auto safe mode.
/// </summary>
public sealed class GatekeeperRequestClassifier
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Per remote address, the timestamps of failures still inside the window.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Queue<DateTimeOffset>> _failures = new(StringComparer.Ordinal);

    public GatekeeperRequestClassification Classify(HttpContext http)
    {
        // Callers without a remote address share one "unknown" bucket.
        var key = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var now = DateTimeOffset.UtcNow;
        var q = _failures.GetOrAdd(key, _ => new Queue<DateTimeOffset>());
        int count;
        lock (q)
        {
            // Every call counts as a failure and is queued first; timestamps older than ten
            // minutes are then dropped from the front.
            q.Enqueue(now);
            while (q.Count > 0 && now - q.Peek() > Window) q.Dequeue();
            count = q.Count;
        }
        // Counts map to rungs: 2 gives 0, 3 to 9 give 1, 10 to 29 give 2, and 30 or more give 3
        // with auto safe mode recommended. The tenth call within ten minutes is therefore
        // token_probe.
        return count switch
        {
            >= 30 => new GatekeeperRequestClassification("token_flood", 3, true),
            >= 10 => new GatekeeperRequestClassification("token_probe", 2, false),
            >= 3 => new GatekeeperRequestClassification("repeated_failure", 1, false),
            _ => new GatekeeperRequestClassification("none", 0, false)
        };
    }
}
