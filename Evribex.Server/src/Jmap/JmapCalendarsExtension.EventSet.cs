using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Jmap;

/// <summary>JMAP Calendars capability (RFC 8984): CalendarEvent.</summary>
public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <summary>Upper bound, in octets, of the attachments of one event.</summary>
    private const long MaxAttachmentOctets = 12582912L;

    /// <summary>At most <see cref="MaxDefaultAlerts"/> default alerts and
    /// <see cref="MaxDefaultAlertsChars"/> characters of their serialized form, each an Alert
    /// object with a trigger; null clears. Returns an error message when the value violates
    /// this, null otherwise.</summary>
    private static string? DefaultAlertsError(JsonNode? value)
    {
        if (value is null)
            return null;
        if (value is not JsonObject map)
            return "Default alerts must be an object of Alert objects or null.";
        if (map.Count > MaxDefaultAlerts)
            return $"At most {MaxDefaultAlerts} default alerts.";
        if (map.Any(kv => kv.Value is not JsonObject a || a["trigger"] is not JsonObject))
            return "Every default alert must be an Alert object with a trigger.";
        // Counts characters of the compact serialized map, not bytes.
        return map.ToJsonString().Length > MaxDefaultAlertsChars
            ? $"Default alerts may have at most {MaxDefaultAlertsChars} characters."
            : null;
    }

    // ---- CalendarEvent/set ---------------------------------------------

    private async Task<JsonObject> EventSetAsync(JsonObject args, JmapCallContext ctx)
    {
        var view = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
        // Taken before any change: the ifInState reference and the oldState of the response.
        var oldState = DavJmapIndex.SnapshotOf(view.Readable).Encode();
        if (JmapJson.Str(args, "ifInState") is { } ifIn && ifIn != oldState)
            throw new JmapMethodException("stateMismatch");
        if (CountSetOps(args) > 500)
            throw new JmapMethodException("requestTooLarge");
        var schedule = JmapJson.Bool(args, "sendSchedulingMessages") ?? false;
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();

        // Creates run first and record their ids, so later operations can name them.
        foreach (var (cid, node) in args["create"] as JsonObject ?? new JsonObject())
        {
            if (node is not JsonObject js)
            {
                notCreated[cid] = JmapJson.SetError("invalidArguments");
                continue;
            }
            var (ok, error) = await CreateEventAsync(view, ResolveCalendarIds(ctx, js), ctx, schedule).ConfigureAwait(false);
            if (error is not null)
            {
                notCreated[cid] = error;
                continue;
            }
            ctx.RecordCreated(cid, JmapJson.Str(ok!, "id")!);
            created[cid] = ok;
            // Later updates and destroys of this call see the new event.
            view = await LoadAsync(ctx.User, view.AccountId, ctx.Ct).ConfigureAwait(false);
        }

        foreach (var (key, node) in args["update"] as JsonObject ?? new JsonObject())
        {
            var id = Resolve(ctx, key);
            if (node is not JsonObject patch)
            {
                notUpdated[id] = JmapJson.SetError("invalidPatch");
                continue;
            }
            var error = await UpdateEventAsync(view, ctx, id, patch, schedule).ConfigureAwait(false);
            if (error is not null)
                notUpdated[id] = error;
            else
                updated[id] = null;
        }

        foreach (var node in args["destroy"] as JsonArray ?? new JsonArray())
        {
            var id = Resolve(ctx, node?.GetValue<string>() ?? "");
            var error = await DestroyEventAsync(view, id, schedule, ctx).ConfigureAwait(false);
            if (error is not null)
                notDestroyed[id] = error;
            else
                destroyed.Add(id);
        }

        // Reloaded so newState reflects every change made in this call.
        var after = await LoadAsync(ctx.User, view.AccountId, ctx.Ct).ConfigureAwait(false);
        return SetResponse(view.AccountId, oldState, DavJmapIndex.SnapshotOf(after.Readable).Encode(),
            created, updated, destroyed, notCreated, notUpdated, notDestroyed);
    }

    /// <summary>calendarIds keys may name a calendar created earlier in the same request by its
    /// creation id; they are resolved on a copy of the event.</summary>
    private static JsonObject ResolveCalendarIds(JmapCallContext ctx, JsonObject js)
    {
        if (js["calendarIds"] is not JsonObject ids || ids.All(kv => !kv.Key.StartsWith('#')))
            return js;
        var copy = js.DeepClone().AsObject();
        var resolved = new JsonObject();
        foreach (var (k, v) in ids)
            resolved[Resolve(ctx, k)] = v?.DeepClone();
        copy["calendarIds"] = resolved;
        return copy;
    }

    /// <summary>Destroying an event sends cancellations to its recipients when the request
    /// carries sendSchedulingMessages; destroying an instance id excludes that instance.</summary>
    private async Task<JsonObject?> DestroyEventAsync(View view, string id, bool schedule, JmapCallContext ctx)
    {
        if (!view.Events.TryGetValue(id, out var obj))
        {
            // RFC 8984: removing an instance sets its excluded property; the event stays.
            if (TryParseInstanceId(id, out _, out _) && InstanceJson(view, ctx.User, id) is not null)
                return await UpdateEventAsync(view, ctx, id, new JsonObject { ["excluded"] = true }, schedule).ConfigureAwait(false);
            return JmapJson.SetError("notFound");
        }
        // One copy the caller may not remove blocks deletion of all copies.
        if (obj.Copies.Any(c => !c.Access.CanRemoveItems))
            return JmapJson.SetError("forbidden", "No permission to delete this event.");
        if (obj.Copies.Any(c => SharedCalendarDav.IsProtectedFrom(ctx.User, c.Access.Owner.Id, c.Item)))
            return JmapJson.SetError("forbidden", "Private events of others cannot be deleted.");
        var cancelCal = schedule ? CalendarObject.Parse(obj.Primary.RawData) : null;
        // The send-right check runs only when the cancellation has recipients.
        if (cancelCal is not null
            && (await MeetingNotifications.CancelOnDeleteRecipientsAsync(_calendars, view.Owner, cancelCal, null, ctx.Ct).ConfigureAwait(false)).Count > 0)
        {
            if (!await MaySendForOwnerAsync(view, ctx).ConfigureAwait(false))
                return SendForOwnerForbidden(view);
            await MeetingNotifications.SendCancelOnDeleteAsync(_calendars, _mailer, view.Owner, cancelCal, null,
                MailContext(ctx, cancelCal), ctx.Ct, ctx.User).ConfigureAwait(false);
        }
        // Every copy is deleted, in each calendar that holds the event.
        foreach (var (access, item) in obj.Copies)
        {
            await Store.DeleteDavItemAsync(access.Collection.Id, item.HrefName, null, ctx.Ct).ConfigureAwait(false);
            Changed(access);
        }
        // A repeated id later in the same destroy list reports notFound.
        view.Events.Remove(id);
        return null;
    }

    // ---- CalendarEvent/copy --------------------------------------------

    private async Task<IReadOnlyList<JmapResponse>> EventCopyAsync(JsonObject args, JmapCallContext ctx)
    {
        var fromId = JmapJson.Str(args, "fromAccountId")
            ?? throw new JmapMethodException("invalidArguments", "fromAccountId is required.");
        var from = await LoadAsync(ctx.User, fromId, ctx.Ct).ConfigureAwait(false);
        var to = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
        // Copy within one account is refused; clients use set for that.
        if (from.AccountId == to.AccountId)
            throw new JmapMethodException("invalidArguments", "fromAccountId and accountId must differ.");
        if (JmapJson.Str(args, "ifFromInState") is { } ifFrom && ifFrom != DavJmapIndex.SnapshotOf(from.Readable).Encode())
            throw new JmapMethodException("stateMismatch");
        var oldState = DavJmapIndex.SnapshotOf(to.Readable).Encode();
        if (JmapJson.Str(args, "ifInState") is { } ifIn && ifIn != oldState)
            throw new JmapMethodException("stateMismatch");
        var created = new JsonObject();
        var notCreated = new JsonObject();
        var sources = new List<string>();
        foreach (var (cid, node) in args["create"] as JsonObject ?? new JsonObject())
        {
            var overrides = node as JsonObject;
            var srcId = overrides is null ? null : JmapJson.Str(overrides, "id");
            var js = srcId is not null && from.Events.TryGetValue(srcId, out var src)
                ? EventJson(from, ctx.User, src)
                : null;
            if (js is null)
            {
                notCreated[cid] = JmapJson.SetError("notFound");
                continue;
            }
            // Server-assigned properties are dropped so the create assigns new ones.
            foreach (var key in new[] { "id", "calendarIds", "isOrigin", "baseEventId" })
                js.Remove(key);
            foreach (var (k, v) in overrides!)
                if (k != "id")
                    js[k] = v?.DeepClone();
            var (ok, error) = await CreateEventAsync(to, ResolveCalendarIds(ctx, js), ctx, false).ConfigureAwait(false);
            if (error is not null)
            {
                notCreated[cid] = error;
                continue;
            }
            ctx.RecordCreated(cid, JmapJson.Str(ok!, "id")!);
            created[cid] = ok;
            // Only sources whose copy succeeded are destroyed afterwards.
            sources.Add(srcId!);
            to = await LoadAsync(ctx.User, to.AccountId, ctx.Ct).ConfigureAwait(false);
        }
        var responses = new List<JmapResponse>
        {
            new("CalendarEvent/copy", new JsonObject
            {
                ["fromAccountId"] = from.AccountId,
                ["accountId"] = to.AccountId,
                ["oldState"] = oldState,
                ["newState"] = DavJmapIndex.SnapshotOf(to.Readable).Encode(),
                ["created"] = created.Count > 0 ? created : null,
                ["notCreated"] = notCreated.Count > 0 ? notCreated : null,
            }),
        };
        // The destroy runs as a separate set on the source account, without scheduling messages.
        if ((JmapJson.Bool(args, "onSuccessDestroyOriginal") ?? false) && sources.Count > 0)
        {
            var destroyArgs = new JsonObject
            {
                ["accountId"] = from.AccountId,
                ["destroy"] = new JsonArray(sources.Select(s => (JsonNode?)s).ToArray()),
            };
            if (JmapJson.Str(args, "destroyFromIfInState") is { } fromIn)
                destroyArgs["ifInState"] = fromIn;
            try
            {
                responses.Add(new JmapResponse("CalendarEvent/set", await EventSetAsync(destroyArgs, ctx).ConfigureAwait(false)));
            }
            catch (JmapMethodException ex)
            {
                responses.Add(new JmapResponse("error", ex.ToJson()));
            }
        }
        return responses;
    }

    // ---- shared by create, update and destroy --------------------------

    /// <summary>The event's master time zone when present, Europe/Berlin otherwise.</summary>
    private static CalendarMailContext MailContext(JmapCallContext ctx, CalendarObject cal)
        => new(ctx.BaseUrl, "de", (cal.Master is null ? null : cal.GetTzId(cal.Master)) ?? "Europe/Berlin");

    /// <summary>Scheduling messages on behalf of another account owner need a send-as or
    /// send-on-behalf grant from that owner.</summary>
    private Task<bool> MaySendForOwnerAsync(View view, JmapCallContext ctx)
        => MeetingNotifications.MaySendForOwnerAsync(Sharing, Store, ctx.User, view.Owner, ctx.Ct);

    private static JsonObject SendForOwnerForbidden(View view)
        => JmapJson.SetError("forbidden",
            "Sending scheduling messages for " + view.Owner.Name +
            " requires a send as or send on behalf right. Save without sendSchedulingMessages instead.");

    private static JsonObject AttachmentsTooLarge()
        => JmapJson.SetError("tooLarge",
            $"The attachments of an event may have at most {MaxAttachmentOctets} octets.",
            new JsonArray("links"));

    /// <summary>Resolves the blobIds of the event's links (and those of its overrides) to bytes,
    /// so the attachments are stored with the event and ride along in invitations. A blob is
    /// looked up in the caller's own account first, then in the addressed account. Returns null
    /// when the attachments together exceed <see cref="MaxAttachmentOctets"/>.</summary>
    private async Task<Dictionary<string, (byte[] Bytes, string Type)>?> BlobsAsync(
        View view, JsonObject js, JmapCallContext ctx)
    {
        var blobs = new Dictionary<string, (byte[] Bytes, string Type)>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var link in AllLinks(js))
        {
            var blobId = ctx.ResolveId(JmapJson.Str(link, "blobId")!);
            if (blobId is null || ctx.Service is null || blobs.ContainsKey(blobId))
                continue;
            var content = await ctx.Service.OpenBlobAsync(ctx.User, AccountIdOf(ctx.User), blobId, ctx.Ct).ConfigureAwait(false)
                ?? await ctx.Service.OpenBlobAsync(ctx.User, view.AccountId, blobId, ctx.Ct).ConfigureAwait(false);
            if (content is null)
                continue;
            try
            {
                // Each read is capped by what is left of the budget.
                var bytes = await content.ReadAllBytesAsync(ctx.Ct, MaxAttachmentOctets - total).ConfigureAwait(false);
                total += bytes.Length;
                blobs[blobId] = (bytes, content.Type);
            }
            catch (JmapBlobTooLargeException)
            {
                return null;
            }
            // The stored link never keeps a creation reference.
            link["blobId"] = blobId;
        }
        return blobs;
    }
}
