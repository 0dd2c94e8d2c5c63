/*
 * Queues an outbound message for SMTP delivery and returns a queue item id. When a per-recipient
 * sender function is given, each recipient whose computed sender passes validation is queued as
 * its own single-recipient item through a recursive call without that function. The other
 * recipients fall through to the shared sender. The remaining recipients are filtered by address
 * syntax, and an event is published when any are removed. For the survivors, the blob reference is
 * stored, the optional callback sees the registration, one queue item is written and a change
 * event is published.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Security.Inbound;
using Evribex.Security.Outbound;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Accepts a message (local or relayed) and drives it through the security pipeline,
/// handing quarantined items to the Gatekeeper queue.
/// </summary>
public sealed partial class MailDeliveryPipeline
{
    /// <summary>
    /// Enqueues an outbound message to the SMTP delivery queue.
    /// </summary>
    public async Task<Guid> EnqueueExternalAsync(
        Guid? tenantId,
        string senderAddress,
        IReadOnlyList<string> recipients,
        BlobDescriptor blob,
        int priority,
        QueueItemStatus status,
        DateTimeOffset? nextAttemptAtUtc,
        string? lastError,
        CancellationToken ct,
        Func<DeliveryQueueRegistration, CancellationToken, Task>? onBeforeEnqueue = null,
        Func<string, string>? envelopeSenderFor = null)
    {
        // For each recipient, compute its own envelope sender and queue it separately.
        // Recipients without a valid per-recipient sender fall back to the given sender.
        var queueId = Guid.Empty;
        // The recursive call passes a null function, so splitting goes only one level deep.
        if (envelopeSenderFor is not null && recipients.Count > 0)
        {
            var droppedRecipients = new List<string>();
            foreach (var r in recipients)
            {
                var rEnv = envelopeSenderFor(r);
                // A recipient with a null or invalid computed sender is not lost; it is queued
                // later under the shared sender.
                if (rEnv is null || !IsValidEnvelopeAddress(rEnv))
                {
                    droppedRecipients.Add(r);
                    continue;
                }

                // Each recursive call runs the full path, including the syntax check, the blob
                // upsert, the callback and the change event.
                var id = await EnqueueExternalAsync(
                    tenantId, rEnv, new[] { r }, blob, priority, status, nextAttemptAtUtc, lastError, ct,
                    onBeforeEnqueue, envelopeSenderFor: null).ConfigureAwait(false);
                // Only the first split item's id is kept, and it is returned only if no recipient
                // falls through or every fallen-through recipient fails the syntax check;
                // otherwise the shared item's id wins.
                if (queueId == Guid.Empty)
                    queueId = id;
            }

            if (droppedRecipients.Count == 0)
                return queueId; // all recipients redirected
            recipients = droppedRecipients;
        }

        // A malformed envelope address is dropped per recipient rather than queued; an invalid
        // sender drops the whole message.
        var senderSyntacticallyValid = senderAddress == "<>"
            || IsValidEnvelopeAddress(ExtractBareEmail(senderAddress));
        // An invalid sender empties the list, so the event reports the sender rather than a
        // recipient count; "<>" is accepted without further checks.
        var syntacticallyValid = senderSyntacticallyValid
            ? recipients.Where(r => IsValidEnvelopeAddress(ExtractBareEmail(r))).ToArray()
            : Array.Empty<string>();
        if (syntacticallyValid.Length < recipients.Count)
        {
            _eventBus.Publish(new MailServerEvent(
                DateTimeOffset.UtcNow,
                "OutboundEnvelopeRejected",
                senderSyntacticallyValid
                    ? $"{recipients.Count - syntacticallyValid.Length} recipient address(es) with invalid syntax were not queued."
                    : "Message with an invalid envelope sender address was not queued.",
                tenantId));
        }

        // This returns the first split id, or Guid.Empty when nothing was queued at all.
        if (syntacticallyValid.Length == 0)
            return queueId;
        recipients = syntacticallyValid;

        // The blob reference is stored before the callback and the queue write, which both point
        // to it by hash.
        await _mailStore.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);
        // The callback registration and the stored item share this id.
        var queueId2 = Guid.CreateVersion7();
        if (onBeforeEnqueue is not null)
        {
            await onBeforeEnqueue(
                new DeliveryQueueRegistration(
                    queueId2,
                    recipients,
                    status,
                    nextAttemptAtUtc ?? DateTimeOffset.UtcNow,
                    lastError,
                    blob.Sha256Hex,
                    blob.SizeRawBytes,
                    senderAddress,
                    tenantId,
                    priority),
                ct).ConfigureAwait(false);
        }

        // OriginalAddress starts equal to RecipientAddress.
        await _mailStore.EnqueueSmtpAsync(
            new SmtpQueueItem
            {
                Id = queueId2,
                TenantId = tenantId,
                Priority = priority,
                Status = status,
                NextAttemptAtUtc = nextAttemptAtUtc ?? DateTimeOffset.UtcNow,
                LastError = lastError,
                SenderAddress = senderAddress,
                BlobSha256Hex = blob.Sha256Hex,
                SizeBytes = blob.SizeRawBytes,
                Recipients = recipients.Select(r => new SmtpQueueRecipient { QueueItemId = queueId2, RecipientAddress = r, OriginalAddress = r }).ToArray(),
            },
            ct).ConfigureAwait(false);
        // The event detail uses lastError when one is given, else a recipient count.
        _eventBus.Publish(new QueueChangedEvent(queueId2, status, lastError ?? $"Queued {recipients.Count} external recipient(s)"));
        return queueId2;
    }
}
