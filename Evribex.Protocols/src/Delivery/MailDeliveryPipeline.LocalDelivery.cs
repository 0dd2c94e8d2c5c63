/*
 * Delivers one inbound message to a local principal by running it through a fixed order of stages.
 * The stages are feedback inspection, the public-folder shortcut, preparing the at-rest copy, the
 * sweep policy, the operator's system Sieve script, the recipient's own or synthesized script, and
 * a separate vacation check. After that the message is filed, redirected and answered, and the
 * calendar and invitation hooks run. BuildSieveContext builds the context both scripts read, and
 * AsSystemScript marks a copy of it for the system script. Failures in the sweep-after, redirect,
 * auto-reply, calendar and decline steps are published as bus events instead of ending delivery,
 * except cancellation in the cases the catch filters let through.
 */
using MimeKit;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Sieve;
using Evribex.Sieve.Models;

namespace Evribex.Protocols.Delivery;

public sealed partial class MailDeliveryPipeline
{
    /// <summary>
    /// Delivers an inbound message to a local principal's mailbox: applies the sweep policy, the operator's system
    /// Sieve script and the recipient's own script, then files, redirects and answers the message accordingly.
    /// <paramref name="sieveRejectMayBounce"/> decides whether a Sieve reject may still bounce to the sender.
    /// </summary>
    public async Task DeliverToLocalPrincipalAsync(Principal recipient, string envelopeFrom, string envelopeTo,
        MimeMessage mime, byte[] rawBytes, BlobDescriptor blobDesc, DateTimeOffset? retainUntil, bool forceJunkFolder = false,
        int redirectDepth = 0, CancellationToken ct = default, bool sieveRejectMayBounce = true, double spamScore = 0,
        Core.Abstractions.ExtractedMailContent? preExtractedStage1 = null, bool requireTls = false)
    {
        // Only the top-level delivery inspects feedback reports, not redirected copies. The
        // address passed is envelopeTo, or the principal's name when envelopeTo is blank.
        if (redirectDepth == 0 && _reputationShield is not null)
            await _reputationShield.InspectInboundFeedbackReportIfEnabledAsync(string.IsNullOrWhiteSpace(envelopeTo) ? recipient.Name : envelopeTo, rawBytes, ct).ConfigureAwait(false);

        // A public folder skips Sieve and sweep rules: the message goes into the folder the router resolves.
        if (recipient.Type == PrincipalType.PublicFolder && _publicFolderRouter is not null)
        {
            // When the router returns no folder, the public folder falls through to the normal
            // per-principal path below.
            var publicFolder = await _publicFolderRouter.ResolveDeliveryFolderAsync(recipient, envelopeTo, ct).ConfigureAwait(false);
            if (publicFolder is not null)
            {
                // This branch files the original mime and raw bytes, not an at-rest copy, because
                // PrepareAtRestCopyAsync has not run yet.
                await StoreAndIndexIntoMailboxAsync(recipient, publicFolder, mime, rawBytes, blobDesc, MessageFlags.None, [],
                    retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: preExtractedStage1).ConfigureAwait(false);
                return;
            }
        }

        // Every later filing uses this at-rest copy. The Sieve context, reject handling and
        // redirects still work from the original mime and rawBytes.
        var (stMime, stRaw, stBlob) = await PrepareAtRestCopyAsync(recipient, mime, rawBytes, blobDesc, retainUntil, ct).ConfigureAwait(false);
        // The pre-extracted content is reusable only when the at-rest copy was not rewritten.
        var stStage1 = stRaw == rawBytes ? preExtractedStage1 : null;

        // Default mailboxes are created first so the Inbox lookup below can succeed. First still
        // throws if the list holds no Inbox.
        await _mailStore.EnsureDefaultMailboxesAsync(recipient.Id, ct).ConfigureAwait(false);
        var mailboxes = await _mailStore.ListMailboxesAsync(recipient.Id, ct).ConfigureAwait(false);
        var inbox = mailboxes.First(m => m.SpecialUse == SpecialUseFolder.Inbox);
        // With no Junk mailbox, junk filings land in the inbox instead.
        var junkBox = mailboxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Junk) ?? inbox;

        // The sweep policy runs before any Sieve script; a personal "safe" verdict keeps a system Junk filing from applying.
        var personalSafe = false;
        if (_mailboxPolicy is not null)
        {
            // The caller's forceJunkFolder is an input here, and the verdict can override it in
            // either direction.
            var verdict = await _mailboxPolicy.EvaluateAsync(recipient, envelopeFrom, mime, forceJunkFolder, ct).ConfigureAwait(false);
            if (verdict == MailboxDeliveryVerdict.Trash)
            {
                var trash = mailboxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Trash);
                if (trash is not null)
                {
                    // Trashed messages are stored already marked Seen and skip every Sieve script.
                    await StoreAndIndexIntoMailboxAsync(recipient, trash, stMime, stRaw, stBlob, MessageFlags.Seen, [],
                        retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: await stage1Async().ConfigureAwait(false)).ConfigureAwait(false);
                    return;
                }
                // No Trash mailbox to hold it: fall through and evaluate the script as if no sweep rule matched.
            }
            else if (verdict == MailboxDeliveryVerdict.Junk)
            {
                forceJunkFolder = true;
            }
            else if (verdict == MailboxDeliveryVerdict.Safe)
            {
                // A Safe verdict clears a Junk request from the caller as well. It also stops the
                // system script from filing the message as junk.
                forceJunkFolder = false;
                personalSafe = true;
            }
        }
        // A forced junk filing adds the Junk flag and the $Junk keyword. It returns before any
        // Sieve script, vacation reply or calendar hook runs.
        if (forceJunkFolder)
        {
            await StoreAndIndexIntoMailboxAsync(recipient, junkBox, stMime, stRaw, stBlob, MessageFlags.Junk, ["$Junk"],
                retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: await stage1Async().ConfigureAwait(false)).ConfigureAwait(false);
            return;
        }

        // The size given to the scripts is the original raw length, even when the at-rest copy
        // differs.
        var sieveCtx = BuildSieveContext(envelopeFrom, envelopeTo, mime, rawBytes.Length, recipient);

        // The operator's system Sieve script runs before the recipient's own script.
        var systemSource = _transportRules?.GetInboundSystemSieveScript();
        if (!string.IsNullOrWhiteSpace(systemSource))
        {
            // A null result from TryEvaluateSieveAsync becomes an empty result, so delivery
            // continues to the recipient's script.
            var systemEval = await TryEvaluateSieveAsync(systemSource, AsSystemScript(sieveCtx), recipient, "System-Sieve", ct).ConfigureAwait(false)
                ?? new SieveEvaluationResult();
            PublishAiTrace(recipient, systemEval, "System-Sieve");
            // Discard drops the message with no filing and no event.
            if (systemEval.Discard)
                return;
            if (systemEval.RejectReason is not null)
            {
                // A bounce is allowed only when the caller permits it and this is not a redirected
                // copy (depth 0).
                await HandleSieveRejectAfterAcceptanceAsync(recipient, envelopeFrom, envelopeTo, mime, systemEval.RejectReason,
                    sieveRejectMayBounce && redirectDepth == 0, ct).ConfigureAwait(false);
                return;
            }
            // Folder names match case-insensitively, so "junk" or "SPAM" also file to the junk
            // box. No other target folders, flags or redirects from the system result are acted on
            // here.
            if (!personalSafe && systemEval.TargetFolders.Any(f => f.Equals("Junk", StringComparison.OrdinalIgnoreCase)
                || f.Equals("Spam", StringComparison.OrdinalIgnoreCase)))
            {
                await StoreAndIndexIntoMailboxAsync(recipient, junkBox, stMime, stRaw, stBlob, MessageFlags.Junk, ["$Junk"],
                    retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: await stage1Async().ConfigureAwait(false)).ConfigureAwait(false);
                return;
            }
        }

        // An empty or whitespace script source counts the same as no script.
        var script = await _mailStore.GetActiveSieveScriptAsync(recipient.Id, ct).ConfigureAwait(false);
        var src = script?.SieveSource;
        // A principal with vacation or forwarding but no script gets a synthesized one.
        if (string.IsNullOrWhiteSpace(src) && (recipient.VacationEnabled || !string.IsNullOrWhiteSpace(recipient.ForwardAddress)))
        {
            // The synthesized script has an empty rule list and carries only the vacation schedule
            // and the forwarding rule.
            src = VisualRuleCompiler.Compile([], new VacationSchedule(
                recipient.VacationEnabled, recipient.VacationSubject, recipient.VacationBody,
                recipient.VacationStartsAtUtc, recipient.VacationExpiresAtUtc),
                new ForwardingRule(recipient.ForwardAddress, recipient.ForwardKeepOriginal));
        }

        // With no source at all, evaluation is skipped and an empty result is used.
        var evalResult = string.IsNullOrWhiteSpace(src)
            ? new SieveEvaluationResult()
            : await TryEvaluateSieveAsync(src, sieveCtx, recipient, "Sieve", ct).ConfigureAwait(false) ?? new SieveEvaluationResult();

        PublishAiTrace(recipient, evalResult, "Sieve");

        // When the script has no vacation action of its own, the scheduled vacation profile is evaluated separately.
        if (!evalResult.Discard && evalResult.RejectReason is null && evalResult.VacationReply is null && !evalResult.ScriptHasVacation && recipient.VacationEnabled)
        {
            // A null forwarding rule keeps forwarding out of this vacation-only script.
            var vacOnly = VisualRuleCompiler.Compile([],
                new VacationSchedule(recipient.VacationEnabled, recipient.VacationSubject, recipient.VacationBody,
                    recipient.VacationStartsAtUtc, recipient.VacationExpiresAtUtc), null);
            if (!string.IsNullOrWhiteSpace(vacOnly))
            {
                var vacEval = await TryEvaluateSieveAsync(vacOnly, sieveCtx, recipient, "Vacation", ct).ConfigureAwait(false);
                // Only the reply is taken from this pass. The record copy keeps the folders, flags
                // and redirects of the main result.
                if (vacEval?.VacationReply is { } vacReply)
                    evalResult = evalResult with { VacationReply = vacReply };
            }
        }

        if (evalResult.Discard)
            return;
        if (evalResult.RejectReason is not null)
        {
            await HandleSieveRejectAfterAcceptanceAsync(recipient, envelopeFrom, envelopeTo, mime, evalResult.RejectReason,
                sieveRejectMayBounce && redirectDepth == 0, ct).ConfigureAwait(false);
            return;
        }

        // Each target folder receives its own stored copy, so two targets produce two messages.
        foreach (var folderName in evalResult.TargetFolders)
        {
            // The lookup tries an exact name (case-insensitive) first, then a special-use mailbox
            // mapped from a well-known name.
            var target = mailboxes.FirstOrDefault(m => m.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                         ?? (WellKnownFolderUse(folderName) is { } wellKnown
                             ? mailboxes.FirstOrDefault(m => m.SpecialUse == wellKnown)
                             : null);
            if (target is null)
            {
                // A folder such as "Receipts" that does not exist yet is created. The list is then
                // reloaded so later targets in this loop see it.
                target = new Mailbox { PrincipalId = recipient.Id, Name = folderName };
                await _mailStore.UpsertMailboxAsync(target, ct).ConfigureAwait(false);
                mailboxes = await _mailStore.ListMailboxesAsync(recipient.Id, ct).ConfigureAwait(false);
            }
            // The same flags and keywords from the script apply to every filed copy.
            await StoreAndIndexIntoMailboxAsync(recipient, target, stMime, stRaw, stBlob, evalResult.Flags, [.. evalResult.Keywords],
                retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: await stage1Async().ConfigureAwait(false)).ConfigureAwait(false);
        }

        // The INBOX check stops the inbox copy from being stored twice when INBOX is also an
        // explicit target.
        if (evalResult.KeepInInbox)
        {
            // Sieve kept the message in the inbox; the sweep policy may still act on it afterwards.
            if (!evalResult.TargetFolders.Any(f => f.Equals("INBOX", StringComparison.OrdinalIgnoreCase)))
            {
                var inboxMeta = await StoreAndIndexIntoMailboxAsync(recipient, inbox, stMime, stRaw, stBlob, evalResult.Flags, [.. evalResult.Keywords],
                    retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: await stage1Async().ConfigureAwait(false)).ConfigureAwait(false);
                if (_mailboxPolicy is not null)
                {
                    try
                    {
                        // The sweep policy gets the metadata of the copy just stored. Any failure
                        // other than cancellation is published as an event and delivery continues.
                        await _mailboxPolicy.AfterInboxDeliveryAsync(recipient, inbox, inboxMeta, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SweepRuleFailed", $"Sweep rule for {recipient.Name} not applied: {ex.Message}", recipient.TenantId));
                    }
                }
            }
        }

        if (evalResult.RedirectAddresses.Count > 0)
        {
            // The event only reports the overflow. The redirect targets actually used come from
            // RedirectAddresses as the result holds it.
            if (evalResult.RedirectLimitExceeded)
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SieveRedirectLimit", $"Sieve script of {recipient.Name} asked for more than 4 redirects; the extra targets were ignored", recipient.TenantId));

            bool forwarded = false;
            // At MaxRuleLoops depth or deeper, no redirect is attempted, so forwarded stays false.
            if (redirectDepth < MaxRuleLoops)
            {
                try
                {
                    // Redirects send the original message, not the at-rest copy, and pass the
                    // depth on so loops are bounded.
                    forwarded = await ForwardSieveRedirectsAsync(recipient, envelopeFrom, evalResult.RedirectAddresses, mime, rawBytes, blobDesc, retainUntil, redirectDepth, spamScore, ct, preExtractedStage1, requireTls).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SieveRedirectFailed", $"Redirect for {recipient.Name} not completed: {ex.Message}", recipient.TenantId));
                }
            }

            // When the redirect did not happen and nothing else kept the message, it is kept in the inbox.
            if (!forwarded && !evalResult.KeepInInbox && evalResult.TargetFolders.Count == 0)
            {
                await StoreAndIndexIntoMailboxAsync(recipient, inbox, stMime, stRaw, stBlob, evalResult.Flags, [.. evalResult.Keywords],
                    retainUntil, ct, spamScore: spamScore, delivered: true, preExtractedStage1: await stage1Async().ConfigureAwait(false)).ConfigureAwait(false);
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SieveRedirectImplicitKeep", $"Redirect for {recipient.Name} was not completed; the message was kept in the inbox", recipient.TenantId));
            }
        }

        // Vacation replies are sent only for top-level delivery, never for redirected copies.
        if (redirectDepth == 0 && evalResult.VacationReply is { } vac)
        {
            try
            {
                // The policy can reshape the reply, or return null to suppress it entirely.
                AutoReplyContent? content = new(vac.Subject, vac.Body, null);
                if (_autoReplyPolicy is not null)
                    content = await _autoReplyPolicy.ShapeAsync(recipient, vac.RecipientAddress, content, vac.DaysBetweenReplies, ct).ConfigureAwait(false);
                if (content is not null)
                    await DeliverAutoReplyAsync(recipient, vac.RecipientAddress, content, mime.MessageId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "AutoReplyFailed", $"Auto-reply for {recipient.Name} not sent: {ex.Message}", recipient.TenantId));
            }
        }

        // This hook runs at any redirect depth, but only on paths that reach this point. Discard,
        // reject, junk, trash and public-folder deliveries return earlier.
        if (_calendarHandler is not null)
        {
            try { await _calendarHandler.HandleDeliveredAsync(recipient, mime, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "CalendarReplyFailed", $"Meeting answer for {recipient.Name} not applied: {ex.Message}", recipient.TenantId));
            }
        }
        // Declining invitations is limited to top-level delivery, like the vacation reply.
        if (redirectDepth == 0 && _autoReplyPolicy is not null)
        {
            try { await _autoReplyPolicy.AfterDeliveryAsync(recipient, mime, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "AutoDeclineFailed", $"Invitation for {recipient.Name} not declined: {ex.Message}", recipient.TenantId));
            }
        }

        // Content is extracted lazily and again on every call when nothing can be reused, so
        // several filed copies may each extract it.
        async ValueTask<Core.Abstractions.ExtractedMailContent?> stage1Async()
        {
            if (stStage1 is not null) return stStage1;
            // The read-only stream wraps the at-rest bytes, matching what was stored.
            return await _documentExtractor.ExtractStage1Async(new MemoryStream(stRaw, writable: false), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Stages an outbound message in the delivery queue for external SMTP relay.</summary>
    public async Task<Guid> EnqueueExternalAsync(Guid? tenantId, string? senderAddress, IReadOnlyList<string> recipients,
        BlobDescriptor blob, int priority = 0, CancellationToken ct = default)
        => await EnqueueExternalAsync(tenantId, senderAddress, recipients, blob, priority,
            QueueItemStatus.Pending, null, null, ct).ConfigureAwait(false);

    /// <summary>Builds the Sieve evaluation context for a message: envelope, headers, attachments and body text.</summary>
    public static SieveMessageContext BuildSieveContext(string envelopeFrom, string envelopeTo, MimeMessage mime, long sizeBytes,
        Principal? recipient = null)
    {
        // Header names are grouped case-insensitively, and each key keeps its values in header
        // order. Two "Received" fields, for example, become one key with two values.
        var headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in mime.Headers.GroupBy(h => h.Field, StringComparer.OrdinalIgnoreCase))
            headers[group.Key] = group.Select(h => h.Value).ToArray();

        var bodyText = SieveBodyText(mime);
        // When envelopeTo is blank, the recipient's name stands in, or an empty string without a
        // recipient.
        var addressee = !string.IsNullOrWhiteSpace(envelopeTo) ? envelopeTo : recipient?.Name ?? string.Empty;

        return new SieveMessageContext
        {
            EnvelopeFrom = envelopeFrom,
            EnvelopeTo = envelopeTo,
            SizeBytes = sizeBytes,
            HasAttachments = mime.Attachments.Any(),
            AttachmentNames = mime.Attachments
                .Select(a => a.ContentDisposition?.FileName ?? a.ContentType?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Take(50)
                .ToArray()!,
            Headers = headers,
            BodyText = bodyText,
            MessageKey = SieveMessageKey(mime, sizeBytes, bodyText),
            AiScope = new SieveAiScope(recipient?.TenantId, GetDomainPart(recipient?.Name ?? addressee), false),
        };
    }

    /// <summary>
    /// The record copy leaves the caller's context unmarked, so the recipient's script later sees
    /// the original scope. A missing scope becomes one with no tenant and an empty domain.
    /// </summary>
    private static SieveMessageContext AsSystemScript(SieveMessageContext ctx)
        => ctx with
        {
            AiScope = (ctx.AiScope ?? new SieveAiScope(null, string.Empty, true)) with { IsSystemScript = true },
        };
}
