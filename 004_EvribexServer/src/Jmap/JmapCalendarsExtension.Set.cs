using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

namespace Evribex.Server.Jmap;

/// <summary>Calendar/set, CalendarEvent/set and CalendarEvent/copy, the query filter and the
/// helpers the event writes share (attachment blobs, mail context, send-for-owner check).</summary>
public sealed partial class JmapCalendarsExtension
{
    /// <summary>Upper bound, in octets, of the attachments of one event.</summary>
    private const long MaxAttachmentOctets = 12582912L;

    // ---- Calendar/set --------------------------------------------------

    private async Task<JsonObject> CalendarSetAsync(JsonObject args, JmapCallContext ctx)
    {
        var view = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
        var state = CollectionState(view.Calendars.Select(c => (c.Id, CalendarJson(ctx.User, c))));
        // The state is taken before any change and returned as oldState.
        if (JmapJson.Str(args, "ifInState") is { } ifInState && ifInState != state)
            throw new JmapMethodException("stateMismatch");
        if (CountSetOps(args) > 500)
            throw new JmapMethodException("requestTooLarge");
        var isOwnAccount = view.Owner.Id == ctx.User.Id;
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();
        string[] serverSet = ["id", "isDefault", "myRights"];

        foreach (var (cid, node) in args["create"] as JsonObject ?? new JsonObject())
        {
            // Calendars are created only in the caller's own account.
            if (!isOwnAccount)
            {
                notCreated[cid] = JmapJson.SetError("forbidden", "Calendars can only be created in your own account.");
                continue;
            }
            if (node is not JsonObject obj || string.IsNullOrWhiteSpace(JmapJson.Str(obj, "name")))
            {
                notCreated[cid] = JmapJson.SetError("invalidProperties", "name is required.", new JsonArray("name"));
                continue;
            }
            if (serverSet.FirstOrDefault(obj.ContainsKey) is { } p)
            {
                notCreated[cid] = JmapJson.SetError("invalidProperties", p + " is server-set.", new JsonArray(p));
                continue;
            }
            var collection = new DavCollection
            {
                PrincipalId = ctx.User.Id,
                Kind = DavCollectionKind.Calendar,
                Slug = NewSlug("jmap"),
                DisplayName = JmapJson.Str(obj, "name")!.Trim(),
                Description = JmapJson.Str(obj, "description") ?? "",
                Color = JmapJson.Str(obj, "color") ?? "#2563EB",
            };
            await Store.UpsertDavCollectionAsync(collection, ctx.Ct).ConfigureAwait(false);
            // Read back by slug for the id the store assigned.
            var stored = await Store.GetDavCollectionBySlugAsync(ctx.User.Id, DavCollectionKind.Calendar,
                collection.Slug, ctx.Ct).ConfigureAwait(false) ?? collection;
            var calendar = new DavCollectionAccess(ctx.User, stored,
                SharePermissionEvaluator.Normalize(ShareKind, SharePermissions.All));
            // A rejected preference or share setting removes the new calendar again, so a failed
            // create leaves nothing behind.
            var err = await SetPreferencesAsync(ctx.User, calendar, obj, ctx.Ct).ConfigureAwait(false);
            if (err is null && obj["shareWith"] is JsonObject shareWith)
                err = await ApplyShareWithAsync(ctx.User, calendar, shareWith, FromRights, ctx.Ct).ConfigureAwait(false);
            if (err is not null)
            {
                notCreated[cid] = err;
                await Store.DeleteDavCollectionAsync(stored.Id, ctx.Ct).ConfigureAwait(false);
                await Prefs.RemoveCollectionAsync(stored.Id, ctx.Ct).ConfigureAwait(false);
                continue;
            }
            // Later update and destroy entries of this call can name the new calendar.
            view.Calendars.Add(calendar);
            ctx.RecordCreated(cid, calendar.Id);
            var json = CalendarJson(ctx.User, calendar);
            created[cid] = new JsonObject
            {
                ["id"] = calendar.Id,
                ["isDefault"] = false,
                ["myRights"] = json["myRights"]!.DeepClone(),
                ["sortOrder"] = json["sortOrder"]!.DeepClone(),
                ["isSubscribed"] = json["isSubscribed"]!.DeepClone(),
                ["isVisible"] = json["isVisible"]!.DeepClone(),
                ["includeInAvailability"] = json["includeInAvailability"]?.DeepClone(),
            };
            Changed(calendar);
        }

        foreach (var (key, node) in args["update"] as JsonObject ?? new JsonObject())
        {
            var id = Resolve(ctx, key);
            var calendar = view.Calendars.FirstOrDefault(x => x.Id == id);
            if (calendar is null)
            {
                notUpdated[id] = JmapJson.SetError("notFound");
                continue;
            }
            if (node is not JsonObject patch)
            {
                notUpdated[id] = JmapJson.SetError("invalidPatch");
                continue;
            }
            // The patch applies to the JSON the client sees; the store changes follow from the
            // difference.
            var before = CalendarJson(ctx.User, calendar);
            var after = JmapJson.ApplyPatch(before, patch, out var patchError);
            if (after is null)
            {
                notUpdated[id] = JmapJson.SetError("invalidPatch", patchError);
                continue;
            }
            if (serverSet.FirstOrDefault(k => !JsonNode.DeepEquals(before[k], after[k])) is { } changedServerSet)
            {
                notUpdated[id] = JmapJson.SetError("invalidProperties", changedServerSet + " is server-set.",
                    new JsonArray(changedServerSet));
                continue;
            }
            if (!JsonNode.DeepEquals(before["name"], after["name"])
                || !JsonNode.DeepEquals(before["description"], after["description"])
                || !JsonNode.DeepEquals(before["color"], after["color"]))
            {
                // Name, description and colour belong to the calendar itself: owner or manager only.
                if (!calendar.IsOwner(ctx.User) && !calendar.CanManage)
                {
                    notUpdated[id] = JmapJson.SetError("forbidden", "Only the owner may change the calendar.");
                    continue;
                }
                var name = JmapJson.Str(after, "name") ?? "";
                if (name.Trim().Length == 0)
                {
                    notUpdated[id] = JmapJson.SetError("invalidProperties", "name must not be empty.", new JsonArray("name"));
                    continue;
                }
                await Store.UpsertDavCollectionAsync(calendar.Collection with
                {
                    DisplayName = name.Trim(),
                    Description = JmapJson.Str(after, "description") ?? "",
                    Color = JmapJson.Str(after, "color") ?? calendar.Collection.Color,
                }, ctx.Ct).ConfigureAwait(false);
            }
            if (!JsonNode.DeepEquals(before["shareWith"], after["shareWith"])
                && await ApplyShareWithAsync(ctx.User, calendar, after["shareWith"] as JsonObject, FromRights, ctx.Ct)
                    .ConfigureAwait(false) is { } shareError)
            {
                notUpdated[id] = shareError;
                continue;
            }
            // The personal settings are written from the keys the patch touched.
            var prefs = new JsonObject();
            foreach (var k in new[] { "sortOrder", "isSubscribed", "isVisible", "includeInAvailability",
                         "timeZone", "defaultAlertsWithTime", "defaultAlertsWithoutTime" })
                if (!JsonNode.DeepEquals(before[k], after[k]))
                    prefs[k] = after[k]?.DeepClone();
            if (prefs.Count > 0 && await SetPreferencesAsync(ctx.User, calendar, prefs, ctx.Ct).ConfigureAwait(false) is { } prefError)
            {
                notUpdated[id] = prefError;
                continue;
            }
            updated[id] = null;
            Changed(calendar);
        }

        var removeEvents = JmapJson.Bool(args, "onDestroyRemoveEvents") ?? false;
        foreach (var node in args["destroy"] as JsonArray ?? new JsonArray())
        {
            var id = Resolve(ctx, node?.GetValue<string>() ?? "");
            var calendar = view.Calendars.FirstOrDefault(x => x.Id == id);
            if (calendar is null)
            {
                notDestroyed[id] = JmapJson.SetError("notFound");
                continue;
            }
            // Only the owner may destroy, and the default calendar never can be.
            if (!calendar.IsOwner(ctx.User) || calendar.Collection.Slug == "default")
            {
                notDestroyed[id] = JmapJson.SetError("forbidden", "This calendar cannot be destroyed.");
                continue;
            }
            var items = await Store.ListDavItemsAsync(calendar.Collection.Id, false, ctx.Ct).ConfigureAwait(false);
            if (items.Count > 0 && !removeEvents)
            {
                notDestroyed[id] = JmapJson.SetError("calendarHasEvent");
                continue;
            }
            await Store.DeleteDavCollectionAsync(calendar.Collection.Id, ctx.Ct).ConfigureAwait(false);
            foreach (var grant in Sharing.ListGrantsByOwner(ctx.User.Id, ShareKind)
                         .Where(g => string.Equals(g.ResourceId, calendar.Collection.Slug, StringComparison.OrdinalIgnoreCase)))
                await Sharing.RemoveGrantAsync(grant.Id, ctx.User, ctx.Ct).ConfigureAwait(false);
            await Prefs.RemoveCollectionAsync(calendar.Collection.Id, ctx.Ct).ConfigureAwait(false);
            view.Calendars.Remove(calendar);
            destroyed.Add(id);
            Changed(calendar);
        }

        var reloaded = await LoadAsync(ctx.User, view.AccountId, ctx.Ct).ConfigureAwait(false);
        return SetResponse(view.AccountId, state,
            CollectionState(reloaded.Calendars.Select(c => (c.Id, CalendarJson(ctx.User, c)))),
            created, updated, destroyed, notCreated, notUpdated, notDestroyed);
    }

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

    // ---- CalendarEvent/get and /query helpers ---------------------------

    /// <summary>An id of the get request as it is looked up: ids pass unchanged; a non-string
    /// entry becomes an id that matches nothing and is reported in notFound.</summary>
    private static JsonNode? ResolveEventId(View view, JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var id) ? id : "";

    /// <summary>An instance id that is not in the event list: the occurrence JSON shaped like
    /// the listed events, or null when no such occurrence exists.</summary>
    private static JsonObject? OccurrenceJson(View view, Principal user, string id,
        Func<JsonObject, DavJmapObject, JsonObject> shape)
    {
        if (!TryParseInstanceId(id, out var baseId, out _) || !view.Events.TryGetValue(baseId, out var obj))
            return null;
        return InstanceJson(view, user, id) is { } js ? shape(js, obj) : null;
    }

    /// <summary>Applies the CalendarEvent/get options: the UTC mirrors, the
    /// recurrenceOverridesAfter/Before window and reduceParticipants.</summary>
    private static JsonObject ShapeEvent(JsonObject json, DavJmapObject obj, bool wantUtc, bool filterOverrides,
        DateTimeOffset overridesAfter, DateTimeOffset overridesBefore, bool reduce, HashSet<string> me)
    {
        if (wantUtc)
            json = WithUtc(json);
        if (filterOverrides && json["recurrenceOverrides"] is JsonObject overrides)
        {
            var cal = CalendarObject.Parse(obj.Primary.RawData);
            var kept = new JsonObject();
            foreach (var (key, value) in overrides)
            {
                var at = cal is null ? null : JsCalendarMapper.KeyToUtc(cal, key);
                // A key that cannot be placed in time is kept rather than silently dropped.
                var inWindow = at is not { } t
                    || ((overridesAfter == default || t >= overridesAfter)
                        && (overridesBefore == default || t < overridesBefore));
                if (inWindow)
                    kept[key] = value?.DeepClone();
            }
            json["recurrenceOverrides"] = kept;
        }
        if (reduce && json["participants"] is JsonObject participants)
        {
            // Only owners and the participants that are the user stay.
            var kept = new JsonObject();
            foreach (var (key, value) in participants)
            {
                if (value is not JsonObject p)
                    continue;
                var isOwner = p["roles"] is JsonObject roles && JmapJson.Bool(roles, "owner") == true;
                if (isOwner || me.Contains(JsCalendarMapper.AddressOf(p).ToLowerInvariant()))
                    kept[key] = p.DeepClone();
            }
            json["participants"] = kept;
        }
        return json;
    }

    /// <summary>The changes queryChanges places: created and updated events are re-placed at their
    /// current index (StandardQueryChanges also lists them as removed), destroyed ones removed.
    /// Expanded queries list instance ids, which the change log does not track, so they cannot
    /// be calculated.</summary>
    private static (IReadOnlyCollection<string> Created, IReadOnlyCollection<string> Destroyed)? QueryChangesFor(
        string since, IReadOnlyList<string>? ids,
        (List<string> Created, List<string> Updated, List<string> Destroyed)? changes, bool expand)
    {
        if (expand || changes is not { } c)
            return null;
        return ([.. c.Created, .. c.Updated], c.Destroyed);
    }

    /// <summary>One filter condition against an event (or one of its occurrences).</summary>
    private bool MatchEventFilter(JsonObject row, DavJmapObject o, CalendarObject cal, JsonObject js,
        ref string? locationsText, ref string? participantsText, ref string? virtualText,
        Dictionary<(bool, DateTimeOffset), bool> boundCache)
        => MatchEventFilter(row, o, cal, js, null, ref locationsText, ref participantsText, ref virtualText, boundCache);

    private bool MatchEventFilter(JsonObject row, DavJmapObject o, CalendarObject cal, JsonObject js,
        EventOccurrence? occurrence, ref string? locationsText, ref string? participantsText, ref string? virtualText,
        Dictionary<(bool, DateTimeOffset), bool> boundCache)
    {
        if (row["inCalendars"] is JsonArray inCalendars)
        {
            var ids = inCalendars.Select(n => n?.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            if (!o.Copies.Any(c => ids.Contains(c.Access.Id)))
                return false;
        }
        // Time bounds: after = ends after, before = starts before (UTC).
        DateTimeOffset? start, end;
        if (occurrence is not null)
        {
            start = occurrence.StartUtc;
            end = occurrence.EndUtc;
        }
        else
        {
            var times = cal.Master is null ? null : cal.GetTimes(cal.Master);
            start = times?.Start;
            end = times?.End;
        }
        if (JmapJson.TryParseUtc(JmapJson.Str(row, "after"), out var after))
        {
            // A recurring event without expansion matches when any occurrence ends after the bound.
            var hit = occurrence is null && cal.Master?.Get("RRULE") is not null
                ? Bounded(boundCache, true, after, () => cal.Expand(after, DateTimeOffset.MaxValue.AddDays(-1), 1).Count > 0)
                : end is { } e && e > after;
            if (!hit)
                return false;
        }
        if (JmapJson.TryParseUtc(JmapJson.Str(row, "before"), out var before))
        {
            if (start is not { } s || s >= before)
                return false;
        }
        if (JmapJson.Str(row, "uid") is { } uid && !string.Equals(uid, o.Uid, StringComparison.Ordinal))
            return false;
        var title = JmapJson.Str(js, "title") ?? "";
        var description = JmapJson.Str(js, "description") ?? "";
        locationsText ??= string.Join("\n", (js["locations"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value is JsonObject l ? JmapJson.Str(l, "name") + " " + JmapJson.Str(l, "description") : ""));
        virtualText ??= string.Join("\n", (js["virtualLocations"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value is JsonObject l ? JmapJson.Str(l, "name") + " " + JmapJson.Str(l, "uri") : ""));
        participantsText ??= string.Join("\n", (js["participants"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value is JsonObject p ? JmapJson.Str(p, "name") + " " + JsCalendarMapper.AddressOf(p) : ""));
        static bool Has(string hay, string needle) => hay.Contains(needle, StringComparison.OrdinalIgnoreCase);
        if (JmapJson.Str(row, "title") is { } t && !Has(title, t))
            return false;
        if (JmapJson.Str(row, "description") is { } d && !Has(description, d))
            return false;
        if (JmapJson.Str(row, "location") is { } l && !Has(locationsText, l) && !Has(virtualText, l))
            return false;
        if (JmapJson.Str(row, "text") is { } text
            && !Has(title, text) && !Has(description, text) && !Has(locationsText, text)
            && !Has(virtualText, text) && !Has(participantsText, text))
            return false;
        var participants = (js["participants"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value).OfType<JsonObject>().ToList();
        if (JmapJson.Str(row, "owner") is { } owner
            && !participants.Any(p => p["roles"] is JsonObject r && JmapJson.Bool(r, "owner") == true
                && Has(JmapJson.Str(p, "name") + " " + JsCalendarMapper.AddressOf(p), owner)))
            return false;
        if (JmapJson.Str(row, "attendee") is { } attendee
            && !participants.Any(p => Has(JmapJson.Str(p, "name") + " " + JsCalendarMapper.AddressOf(p), attendee)))
            return false;
        if (JmapJson.Str(row, "participationStatus") is { } status
            && !participants.Any(p => string.Equals(JmapJson.Str(p, "participationStatus") ?? "needs-action", status, StringComparison.OrdinalIgnoreCase)))
            return false;
        return true;

        static bool Bounded(Dictionary<(bool, DateTimeOffset), bool> cache, bool isAfter, DateTimeOffset at, Func<bool> compute)
        {
            if (!cache.TryGetValue((isAfter, at), out var hit))
                cache[(isAfter, at)] = hit = compute();
            return hit;
        }
    }
}
