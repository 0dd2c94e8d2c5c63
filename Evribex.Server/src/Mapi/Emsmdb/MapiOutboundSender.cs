using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>5s poll over the in-memory deferral queue. An entry stays
/// in the queue for its whole lifetime (so an undo-on-same-session-reconnect still works — the
/// reconnect gets a NEW session, so session-scoped queues could never undo a cross-session
/// send). Each tick: send whatever's due — sending = delegated-if-flagged, the SAME tail Link
/// runs inline, then ghost-delete the marker object — and leave not-yet-due entries for the next
/// tick. Marker visibility across reconnects is independent of this (the marker IS a store object,
/// listed by GetContents like any other) but it is what tells the CLIENT to look again.</summary>
public sealed class MapiOutboundSender(MapiOutboundQueue queue, MapiSubmitService submit, IMapiStore mapi, MapiSessionRegistry registry, ILogger<MapiOutboundSender> log)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer never overlaps ticks, so a slow batch delays the next poll instead of
        // running alongside it.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            // Due entries go out one at a time. Cancelling the wait ends the loop through the
            // catch below.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                foreach (var due in queue.TakeDue(DateTimeOffset.UtcNow))
                    await SendAsync(due, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    public async Task SendAsync(MapiOutboundQueue.Entry e, CancellationToken ct)
    {
        // Entries are already out of the queue, so a failure is logged and not retried, and the
        // marker stays in the store. Cancellation is not caught here and reaches ExecuteAsync.
        try
        {
            var marker = await mapi.GetObjectAsync(e.OwnerId, e.ObjectKey, ct).ConfigureAwait(false);
            // A missing or soft-deleted marker means the send was undone.
            if (marker is null || marker.DeletedAtUtc is not null) return; // undone (marker gone) — just drop

            // The send runs before any deletes, so if it throws the marker is left in place.
            await submit.SendPreparedAsync(e.Submission, ct).ConfigureAwait(false);

            // One change number covers the attachment deletes and the marker delete.
            var cn = await mapi.AllocateGlobCntAsync(e.OwnerId, 1, ct).ConfigureAwait(false);
            var attachments = await mapi.ListObjectsAsync(e.OwnerId, e.ObjectKey, false, ct).ConfigureAwait(false);
            // Child objects are deleted before the marker itself.
            foreach (var att in attachments) await mapi.DeleteObjectAsync(e.OwnerId, att.ObjectKey, cn, ct).ConfigureAwait(false);
            await mapi.DeleteObjectAsync(e.OwnerId, e.ObjectKey, cn, ct).ConfigureAwait(false);

            // The send just landed in SENT ITEMS, and TopInbox/
            // TableVersion/Sent are per-user global counters, so wake every live session (even a
            // same-user one: its ghosted-marker/Sent-Items visibility is stale until told).
            registry.SignalUser(e.OwnerId);
        }
        catch (Exception x) when (x is not OperationCanceledException) { log.LogWarning(x, "Deferred MAPI submission of {Owner} failed", e.OwnerId); }
    }
}
