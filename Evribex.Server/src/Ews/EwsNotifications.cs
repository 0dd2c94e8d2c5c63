/*
 * Implements the EWS Subscribe, Unsubscribe, GetEvents and GetStreamingEvents operations on top of
 * EwsSubscriptionManager. Each subscription belongs to one user and has a channel Queue of
 * EwsEvent. GetEventsAsync drains that queue in bounded, non-blocking batches and advances
 * LastWatermark. StreamAsync holds a chunked HTTP response open, waiting on the queues of every
 * bound subscription and writing one SOAP envelope per chunk. Streaming connections bump the
 * subscription's Connections counter and refresh LastUsedUtc, both when traffic arrives and when
 * the connection ends.
 */
using System.Threading.Channels;
using System.Xml.Linq;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

/// <summary>EWS Unsubscribe / GetEvents / GetStreamingEvents.</summary>
public static class EwsNotifications
{
    static readonly XNamespace T = EwsXml.T, M = EwsXml.M;
    /// <summary>
    /// Requested types get "Event" appended and are then checked against this set. For example,
    /// "NewMail" becomes "NewMailEvent" and is kept, while "Status" becomes "StatusEvent", which is
    /// not listed, so it is dropped.
    /// </summary>
    static readonly HashSet<string> KnownEventTypes = new(StringComparer.Ordinal)
    { "NewMailEvent", "CreatedEvent", "ModifiedEvent", "DeletedEvent", "MovedEvent", "CopiedEvent", "FreeBusyChangedEvent" };

    /// <summary>
    /// Subscribe: a pull or streaming subscription on the named folders (or all of them) for the
    /// named event types; a pull subscription answers with its starting watermark.
    /// </summary>
    public static async Task<XElement> SubscribeAsync(EwsContext ctx, XElement req)
    {
        // Only the first matching child counts. Push requests are matched here so that they get a
        // specific rejection rather than being treated as a missing request.
        var request = req.Elements().FirstOrDefault(e => e.Name.LocalName is "PullSubscriptionRequest"
            or "StreamingSubscriptionRequest" or "PushSubscriptionRequest");
        if (request is null || request.Name.LocalName == "PushSubscriptionRequest")
            return EwsSoap.Response("Subscribe", EwsSoap.Error("Subscribe", "ErrorInvalidSubscriptionRequest",
                "Only pull and streaming subscriptions are supported."));
        bool streaming = request.Name.LocalName == "StreamingSubscriptionRequest";

        // folders stays null when SubscribeToAllFolders is "true". The `!` on Create only silences
        // the nullable warning, so Create receives null in that case.
        HashSet<string>? folders = null;
        if (EwsXml.Attr(request, "SubscribeToAllFolders") != "true")
        {
            folders = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // With no FolderIds element the set stays empty rather than null.
                foreach (var folderRef in EwsXml.Child(request, "FolderIds")?.Elements() ?? [])
                {
                    var folder = await EwsFolders.ResolveAsync(ctx, folderRef);
                    // One unreadable folder, or any EwsError thrown while resolving, fails the
                    // whole Subscribe. Exceptions of other types are not caught here.
                    if (!folder.CanRead) throw EwsError.AccessDenied();
                    // Folders are stored under the id computed from the resolved folder's Key, not
                    // under the id text the client sent.
                    folders.Add(EwsIds.FolderId(folder.Key));
                }
            }
            catch (EwsError e)
            {
                return EwsSoap.Response("Subscribe", EwsSoap.FromError("Subscribe", e));
            }
        }
        var eventTypes = new HashSet<string>(
            EwsXml.Children(EwsXml.Child(request, "EventTypes"), "EventType").Select(e => e.Value.Trim() + "Event")
                .Where(KnownEventTypes.Contains), StringComparer.Ordinal);
        if (eventTypes.Count == 0)
            return EwsSoap.Response("Subscribe", EwsSoap.Error("Subscribe", "ErrorInvalidSubscriptionRequest",
                "No known event type was requested."));
        // Pull subscriptions expire after their Timeout minutes (1..1440) without a GetEvents;
        // streaming ones are kept while a connection holds them.
        int minutes = int.TryParse(EwsXml.Val(request, "Timeout"), out var t) ? Math.Clamp(t, 1, 1440) : 30;
        // folders and eventTypes are both compared ordinally.
        var sub = ctx.Service<EwsSubscriptionManager>().Create(ctx.User.Id, folders!, eventTypes, streaming,
            TimeSpan.FromMinutes(minutes));
        var content = new List<object> { new XElement(M + "SubscriptionId", sub.Id) };
        // Streaming subscriptions answer with the SubscriptionId only; they report no starting
        // watermark.
        if (!streaming) content.Add(new XElement(M + "Watermark", EwsSubscriptionManager.Watermark(sub.LastWatermark)));
        return EwsSoap.Response("Subscribe", EwsSoap.Success("Subscribe", content.ToArray()));
    }

    public static Task<XElement> UnsubscribeAsync(EwsContext ctx, XElement req)
    {
        var manager = ctx.Service<EwsSubscriptionManager>();
        var id = EwsXml.Val(req, "SubscriptionId");
        // Get is scoped by user id, so another user's subscription id reads as not found.
        var sub = manager.Get(id, ctx.User.Id);
        if (sub == null) return Task.FromResult(EwsSoap.Response("Unsubscribe", EwsSoap.Error("Unsubscribe", "ErrorSubscriptionNotFound",
            "The specified subscription was not found.")));
        // Remove can still return false if the subscription disappeared after Get. That case
        // yields the same not-found error.
        return Task.FromResult(EwsSoap.Response("Unsubscribe", manager.Remove(id)
            ? EwsSoap.Success("Unsubscribe")
            : EwsSoap.Error("Unsubscribe", "ErrorSubscriptionNotFound", "The specified subscription was not found.")));
    }

    /// <summary>
    /// The element is named by the event type, e.g. NewMailEvent. ItemId is preferred over
    /// FolderId, so at most one of the two is written, while ParentFolderId is always added.
    /// </summary>
    static XElement EventXml(EwsEvent e)
    {
        var x = new XElement(T + e.Type, new XElement(T + "Watermark", EwsSubscriptionManager.Watermark(e.Sequence)), new XElement(T + "TimeStamp", EwsXml.FormatDateTime(e.TimeUtc)));
        if (e.ItemId != null) x.Add(new XElement(T + "ItemId", new XAttribute("Id", e.ItemId)));
        else if (e.FolderId != null) x.Add(new XElement(T + "FolderId", new XAttribute("Id", e.FolderId)));
        x.Add(new XElement(T + "ParentFolderId", new XAttribute("Id", e.ParentFolderId)));
        return x;
    }

    // -------- Long-poll ----------------------------------------------------

    public static Task<XElement> GetEventsAsync(EwsContext ctx, XElement req)
    {
        var manager = ctx.Service<EwsSubscriptionManager>();
        var sub = manager.Get(EwsXml.Val(req, "SubscriptionId"), ctx.User.Id);
        // Streaming subscriptions cannot be polled; they are reported as not found.
        if (sub == null || sub.Streaming)
            return Task.FromResult(EwsSoap.Response("GetEvents", EwsSoap.Error("GetEvents", "ErrorSubscriptionNotFound",
                "The specified subscription was not found.")));

        // Reads are TryRead only, so GetEvents never waits. With 70 events queued, 50 are sent and
        // MoreEvents is true because 20 remain.
        const int maxBatch = 50;
        var events = new List<EwsEvent>();
        while (events.Count < maxBatch && sub.Queue.Reader.TryRead(out var e)) events.Add(e);
        // PreviousWatermark is the position before this batch, taken before LastWatermark moves.
        var previous = EwsSubscriptionManager.Watermark(sub.LastWatermark);
        var message = new XElement(M + "Notification",
            new XElement(T + "SubscriptionId", sub.Id),
            new XElement(T + "PreviousWatermark", previous),
            new XElement(T + "MoreEvents", EwsXml.FormatBool(sub.Queue.Reader.Count > 0)));
        // With nothing queued, a StatusEvent repeats the previous watermark and LastWatermark is
        // left unchanged.
        if (events.Count == 0)
            message.Add(new XElement(T + "StatusEvent", new XElement(T + "Watermark", previous)));
        else
        {
            foreach (var e in events) message.Add(EventXml(e));
            // The watermark advances to the last event read, relying on the queue delivering
            // events in sequence order.
            sub.LastWatermark = events[^1].Sequence;
        }
        message.Name = M + "Notification";

        return Task.FromResult(EwsSoap.Response("GetEvents", EwsSoap.Success("GetEvents", message)));
    }

    /// <summary>GetStreamingEvents: N XML chunks over a chunked response;
    /// a status chunk is emitted after every 30 idle seconds.</summary>
    public static async Task StreamAsync(EwsContext ctx, XElement req, EwsSoap.ServerVersion version)
    {
        var manager = ctx.Service<EwsSubscriptionManager>();
        var http = ctx.Http;

        // Dedupe the requested subscriptions, capping work per request.
        const int maxSubscriptions = 10;
        // Ids are trimmed and deduplicated, keeping first-seen order, and only the first 10 are
        // used. For example, 12 distinct ids bind just the first 10.
        var subIds = EwsXml.Children(EwsXml.Child(req, "SubscriptionIds"), "SubscriptionId")
            .Select(e => e.Value.Trim()).Distinct(StringComparer.Ordinal).Take(maxSubscriptions).ToList();
        // ConnectionTimeout is in minutes and clamped to 1..30; a missing or unparsable value
        // gives 30.
        int timeoutCap = int.TryParse(EwsXml.Val(req, "ConnectionTimeout"), out var t) ? Math.Clamp(t, 1, 30) : 30;
        // Bind ONLY subscriptions owned by the caller AND streaming.
        var subs = subIds.Select(id => manager.Get(id, ctx.User.Id))
            .Where(s => s != null && s.Streaming).Select(s => s!).ToList();

        http.Response.ContentType = "text/xml; charset=utf-8";
        http.Response.Headers.CacheControl = "no-cache";

        // Each chunk is a complete SOAP envelope, flushed at once so the client sees it without
        // waiting for more output. Both the write and the flush stop on client disconnect.
        async Task Chunk(XElement message)
        {
            var doc = EwsSoap.Envelope(version, EwsSoap.Response("GetStreamingEvents", message));
            await http.Response.Body.WriteAsync(EwsXml.ToBytes(doc), http.RequestAborted);
            await http.Response.Body.FlushAsync(http.RequestAborted);
        }

        // This error is sent only when none of the ids bound. It lists every requested id after
        // dedupe and cap. When some ids do bind, the unusable ones are skipped silently.
        if (subs.Count == 0)
        {
            await Chunk(EwsSoap.Error("GetStreamingEvents", "ErrorInvalidSubscription",
                "The subscription is invalid or has expired.",
                [new XElement(M + "ErrorSubscriptionIds", subIds.Select(i => new XElement(M + "SubscriptionId", i)))]));
            return;
        }
        // Track the open connections per subscription.
        foreach (var s in subs) Interlocked.Increment(ref s.Connections);
        // The increments happen just before this try, and the outer finally decrements them. Every
        // counted connection is therefore released on any exit path.
        try
        {
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted);
                // The deadline fires on the connection timeout or on client disconnect, whichever
                // comes first.
                deadline.CancelAfter(TimeSpan.FromMinutes(timeoutCap));

                // An OK status chunk is written before any waiting, confirming the connection.
                await Chunk(EwsSoap.Success("GetStreamingEvents", new XElement(M + "ConnectionStatus", "OK")));

                while (!deadline.IsCancellationRequested)
                {
                    // Wait for the first event on ANY subscription, the idle
                    // timeout, or the deadline. The losing waits are cancelled
                    // and awaited before touching the queues.
                    using var iterCts = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                    // There is one WaitToReadAsync per subscription, so data arriving on any queue
                    // ends the wait.
                    var waits = subs.Select(s => s.Queue.Reader.WaitToReadAsync(iterCts.Token).AsTask()).ToList();
                    var idle = Task.Delay(TimeSpan.FromSeconds(30), iterCts.Token);
                    try { await Task.WhenAny(waits.Cast<Task>().Append(idle)); }
                    catch (OperationCanceledException) { break; } // deadline reached
                    finally
                    {
                        iterCts.Cancel(); // release the losing WaitToReadAsync calls
                        // Cancelled or faulted waits are swallowed. Only completion matters before
                        // the queues are read.
                        try { await Task.WhenAll(waits); } catch { }
                    }
                    // Cancelling the deadline also completes this iteration's waits, so the loop
                    // ends here before draining.
                    if (deadline.IsCancellationRequested) break;
                    // Event-claim window: let events that are already being
                    // queued arrive before we drain.
                    await Task.Delay(300, deadline.Token).ContinueWith(_ => { });

                    // Each subscription contributes up to 100 events per chunk. After an idle wake
                    // nothing is drained, so a status-only OK chunk is written, which gives the
                    // 30-second keepalive.
                    var message = new XElement(M + "Notifications");
                    foreach (var s in subs)
                    {
                        var events = new List<EwsEvent>();
                        while (events.Count < 100 && s.Queue.Reader.TryRead(out var e)) events.Add(e);
                        if (events.Count == 0) continue;
                        // LastUsedUtc is refreshed only for subscriptions that delivered events in
                        // this chunk.
                        s.LastUsedUtc = DateTimeOffset.UtcNow; // Active while there's traffic
                        message.Add(new XElement(M + "Notification", new XElement(T + "SubscriptionId", s.Id), events.Select(EventXml)));
                    }
                    await Chunk(message.HasElements
                        ? EwsSoap.Success("GetStreamingEvents", message, new XElement(M + "ConnectionStatus", "OK"))
                        : EwsSoap.Success("GetStreamingEvents", new XElement(M + "ConnectionStatus", "OK")));
                }
                // Deadline reached (not client disconnect): close cleanly so the
                // client knows to reconnect for a fresh connection-timeout window.
                if (!http.RequestAborted.IsCancellationRequested)
                    await Chunk(EwsSoap.Success("GetStreamingEvents", new XElement(M + "ConnectionStatus", "Closed")));
            }
            catch (OperationCanceledException) when (http.RequestAborted.IsCancellationRequested)
            {
                // Client disconnected.
            }
        }
        finally
        {
            foreach (var s in subs)
            {
                Interlocked.Decrement(ref s.Connections);
                // Setting LastUsedUtc at disconnect makes the idle time count from the end of the
                // connection rather than from the last event.
                s.LastUsedUtc = DateTimeOffset.UtcNow; // start the idle clock now the connection ended
            }
        }
    }
}
