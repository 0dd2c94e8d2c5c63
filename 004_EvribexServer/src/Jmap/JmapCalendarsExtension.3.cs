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
    async Task<JsonObject?> SavePrefsAsync(Principal user, DavCollectionAccess c, JsonObject obj, CancellationToken ct)
    {
        DavCollectionId key = c.Collection.Id;
        // Patches the stored collection rather than the one held in the access, so properties
        // changed elsewhere are kept.
        DavCollection? fresh = await Store.GetDavCollectionAsync(key.Owner, key.NormalizedName, ct).ConfigureAwait(false);
        if (fresh is null)
        {
            return Err("notFound");
        }
        foreach (string p in PrefProps)
        {
            // Only properties present in the request are written; absent ones keep their stored
            // value.
            if (!List(obj).Contains(p))
            {
                continue;
            }
            JsonNode? av = obj[p];
            if (p == "defaultAlertsWithTime" || p == "defaultAlertsWithoutTime")
            {
                string? avErr = DefaultAlertsError(av);
                if (avErr is not null)
                {
                    // Returns before the single upsert below, so one invalid alert value leaves
                    // every property in this request unsaved.
                    return Err("invalidProperties", avErr);
                }
            }
            // A null value is stored as an empty string. shareWith goes through the ACL encoder;
            // every other property is stored as its JSON text.
            string stored = av is null ? ""
                : p == "shareWith" ? XxxJson.JsonPatch.EncodeAclExcludingEveryone((JsonObject)av)
                : av!.ToJsonString();
            fresh.Properties = XxxJson.JsonTreePatch.Apply(fresh.Properties, p, stored);
        }
        // A null result from the store means nothing was saved.
        if (await Store.UpsertDavCollectionAsync(fresh, ct).ConfigureAwait(false) is null)
        {
            return Err("serverFail");
        }
        Changed(c);
        return null;
    }

    /// <summary>At most <see cref="MaxDefaultAlerts"/> default alerts and
    /// <see cref="MaxDefaultAlertsChars"/> characters of their serialized
    /// form, each an Alert object with a trigger; null clears. Returns an
    /// error message when the value violates this, null otherwise.</summary>
    static string? DefaultAlertsError(JsonNode? value)
    {
        if (value is null)
        {
            return null;
        }
        if (value is not JsonObject map)
        {
            return "Default alerts must be an object of Alert objects or null.";
        }
        if (map.Count > MaxDefaultAlerts)
        {
            return $"At most {MaxDefaultAlerts} default alerts.";
        }
        // Each value must itself be an object whose trigger is an object; other keys of the alert
        // are not checked.
        if (map.Any(kv => kv.Value is not JsonObject a || a["trigger"] is not JsonObject))
        {
            return "Every default alert must be an Alert object with a trigger.";
        }
        // Counts characters of the compact serialized map, not bytes.
        return map.ToJsonString().Length > MaxDefaultAlertsChars
            ? $"Default alerts may have at most {MaxDefaultAlertsChars} characters."
            : null;
    }

    async Task<JsonObject> EventSetAsync(JsonObject args, JmapCallContext ctx)
    {
        View view = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
        // Taken before any change, so it is both the ifInState reference and the oldState of the
        // response.
        string oldState = DavJmapIndex.SnapshotOf(view.Readable).Encode();
        string? ifIn = JmapJson.Str(args, "ifInState");
        if (ifIn is not null && ifIn != oldState)
        {
            throw new JmapMethodException("stateMismatch");
        }
        // Rejects the whole call before anything is created, changed or destroyed.
        if (CountSetOps(args) > 500)
        {
            throw new JmapMethodException("requestTooLarge");
        }
        bool schedule = JmapJson.Bool(args, "sendSchedulingMessages") ?? false;
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();
        JsonObject ct = args["create"] as JsonObject ?? [];
        // Creates run before updates and destroys and record their ids. Later operations in the
        // same call can then name events created here.
        foreach (KeyValuePair<string, JsonNode?> pair in ct)
        {
            string cid = pair.Key;
            if (pair.Value is not JsonObject js)
            {
                notCreated[cid] = JmapJson.SetError("invalidArguments");
                continue;
            }
            (JsonObject? serverJson, JsonObject? error) = await CreateEventAsync(view, js, schedule, ctx).ConfigureAwait(false);
            if (error is not null)
            {
                notCreated[cid] = error;
                continue;
            }
            ctx.RecordCreated(cid, JmapJson.Str(serverJson!, "id"));
            created[cid] = serverJson;
        }
        JsonObject up = args["update"] as JsonObject ?? [];
        foreach (KeyValuePair<string, JsonNode?> pair in up)
        {
            string cid = Resolve(ctx, pair.Key);
            if (pair.Value is not JsonObject patch)
            {
                notUpdated[cid] = JmapJson.SetError("invalidPatch");
                continue;
            }
            JsonObject? error = await UpdateEventAsync(view, cid, patch, schedule, ctx).ConfigureAwait(false);
            if (error is not null)
            {
                notUpdated[cid] = error;
            }
            else
            {
                // A null entry tells the client the server changed no properties beyond the patch.
                updated[cid] = null;
            }
        }
        JsonArray dest = args["destroy"] as JsonArray ?? [];
        foreach (JsonNode? id in dest)
        {
            string cid = Resolve(ctx, id?.GetValue<string>() ?? "");
            JsonObject? error = await DestroyEventAsync(view, cid, schedule, ctx).ConfigureAwait(false);
            if (error is not null)
            {
                notDestroyed[cid] = error;
            }
            else
            {
                destroyed.Add(cid);
            }
        }
        // Reloaded so newState reflects every change made in this call.
        View after = await LoadAsync(ctx.User, view.AccountId, ctx.Ct).ConfigureAwait(false);
        return SetResponse(view.AccountId, oldState, DavJmapIndex.SnapshotOf(after.Readable).Encode(),
            created, updated, destroyed, notCreated, notUpdated, notDestroyed);
    }

    /// <summary>
    /// The event's master time zone is used when present, with Europe/Berlin as the fallback.
    /// </summary>
    CalendarMailContext MailContext(JmapCallContext ctx, CalendarObject cal)
        => new(ctx.BaseUrl, "de", (cal.Master is null ? null : cal.GetTzId(cal.Master)) ?? "Europe/Berlin");

    /// <summary>Scheduling messages on behalf of another account owner
    /// (RFC 8984 §7.3 via RFC 9670 §5 delegation) require a send/delegate
    /// grant from that owner.</summary>
    Task<bool> MaySendForOwnerAsync(View view, JmapCallContext ctx)
        => MeetingNotifications.MaySendForOwnerAsync(Sharing, Store, ctx.User, view.Owner, ctx.Ct);

    static JsonObject SendForOwnerForbidden(View view)
        => JmapJson.SetError("forbidden",
            "Sending scheduling messages for " + view.Owner.Name +
            " requires a send as or send on behalf right. Save without sendSchedulingMessages instead.");

    /// <summary>Resolve an attachment's blobId to bytes so the attachment
    /// can ride along in the outgoing invitation mail. The blob is looked
    /// up in the caller's own account first, then in the requested account.
    /// Returns null when the attachments together exceed the upload limit.</summary>
    async Task<System.Collections.Generic.Dictionary<string, (byte[] Bytes, string Type)>?> BlobsAsync(
        View view, JsonObject js, JmapCallContext ctx)
    {
        var blobs = new System.Collections.Generic.Dictionary<string, (byte[] Bytes, string Type)>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (JsonObject att in Attachments(js))
        {
            string? blobId = ctx.ResolveId(JmapJson.Str(att, "blobId"));
            if (blobId is null || ctx.Service is null)
            {
                continue;
            }
            // The caller's own account is tried before the requested account, so an id found in
            // both resolves to the caller's blob.
            JmapBlobContent? content = await ctx.Service.OpenBlobAsync(ctx.User, JmapGroupwareBase.AccountIdOf(ctx.User), blobId, ctx.Ct).ConfigureAwait(false)
                ?? await ctx.Service.OpenBlobAsync(ctx.User, view.AccountId, blobId, ctx.Ct).ConfigureAwait(false);
            // A blobId listed twice is read and counted once; ids compare ignoring case.
            if (content is not null && !blobs.ContainsKey(blobId))
            {
                try
                {
                    // Each read is capped by what is left of the 12582912-octet budget. After a 5
                    // MiB blob, the next read may return at most 7 MiB. Going over the cap throws,
                    // and the method returns null.
                    byte[] bytes = await content.ReadAllBytesAsync(ctx.Ct, 12582912L - total).ConfigureAwait(false);
                    total += bytes.Length;
                    blobs[blobId] = (bytes, content.Type);
                }
                catch (JmapBlobTooLargeException)
                {
                    return null;
                }
            }
            // Writes the resolved id back, so the stored attachment never keeps a creation
            // reference.
            att["blobId"] = blobId;
        }
        return blobs;
    }

    static JsonObject AttachmentsTooLarge()
        => JmapJson.SetError("tooLarge",
            $"The attachments of an event may have at most {12582912L} octets.",
            ["links"]);

    async Task<(JsonObject? Json, JsonObject? Error)> CreateEventAsync(View view, JsonObject js, bool schedule, JmapCallContext ctx)
    {
        CalendarObject cal;
        try
        {
            // A missing uid gets a new GUID. A uid or title that CreateEvent rejects becomes
            // invalidProperties with its message.
            string uid = JmapJson.Str(js, "uid") ?? Guid.NewGuid().ToString();
            cal = CalendarObject.CreateEvent(uid, JmapJson.Str(js, "title") ?? "");
        }
        catch (Exception ex)
        {
            return (null, ErrorParser.InvalidProperties(ex.Message));
        }
        JsonObject? calendarIds = js["calendarIds"] as JsonObject;
        // The birth calendar's access identifies the create/share tag for
        // newly discovered organizers of a shared calendar.
        DavCollectionAccess? birth = calendarIds is not null
            ? view.Readable.FirstOrDefault(c => calendarIds[JmapJson.Enc(JmapGroupwareBase.McId(c.Collection.Id))]?.GetValue<bool>() == true)
            : null;
        cal.SetJson(cal.Master!, js, includeLinks: false, birthTag: birth?.Share?.Tag);
        Dictionary<string, (byte[] Bytes, string Type)>? blobs = await BlobsAsync(view, js, ctx).ConfigureAwait(false);
        if (blobs is null)
        {
            return (null, AttachmentsTooLarge());
        }
        cal.SetJsonAttachments(cal.Master!, Attachments(js), blobs);
        // The stored name is the cleaned uid plus ".ics", so two events with the same uid map to
        // the same name.
        DavJmapObject obj = new(normalizedName: CalendarService.CleanUid(cal.GetUid(cal.Master!) ?? cal.Master!.Uid!) + ".ics", primary: null)
        {
            VariantType = BaseTypes.Calendars,
            Variant = cal
        };
        JsonObject? error = await SaveAsync(view, obj, cal, calendarIds, ctx).ConfigureAwait(false);
        if (error is not null)
        {
            return (null, error);
        }
        // The message is sent only after the save succeeded.
        if (StoresForScheduling(schedule, cal))
        {
            if (!await MaySendForOwnerAsync(view, ctx).ConfigureAwait(false))
            {
                // The event itself was already created; only the message
                // could not go out.
                return (null, SendForOwnerForbidden(view));
            }
            await MeetingNotifications.SendCreateAsync(cal!, MailContext(ctx, cal!), ctx.Ct, ctx.User).ConfigureAwait(false);
        }
        return (EventJson(view, ctx.User, obj), null);
    }

    async Task<JsonObject?> UpdateEventAsync(View view, string id, JsonObject patch, bool schedule, JmapCallContext ctx)
    {
        if (!view.Events.TryGetValue(id, out DavJmapObject? obj))
        {
            // An instance id with no instance behind it falls through to notFound.
            if (TryParseInstanceId(id, out string baseId, out string stamp) && InstanceJson(view, ctx.User, id) is not null)
            {
                // An instance id patches the base event's override for
                // that instance.
                return await UpdateEventAsync(view, baseId, new JsonObject { ["recurrenceOverrides/" + stamp] = patch.DeepClone() }, schedule, ctx).ConfigureAwait(false);
            }
            return JmapJson.SetError("notFound");
        }
        // One read-only copy is enough to refuse the whole update.
        if (obj.Copies.Any(c => !c.Access.CanWriteContent))
        {
            return JmapJson.SetError("forbidden", "No write permission for this event.");
        }
        if (obj.Copies.Any(c => SharedCalendarDav.IsProtectedFrom(ctx.User, c.Access.Owner.Id, c.Item)))
        {
            return JmapJson.SetError("forbidden", "Private events of others cannot be edited.");
        }
        // Only the growth is checked against the limit. With 4 MB of current attachments and 15 MB
        // in the patch, the growth is 11 MB, which is below 12582912 and passes. Growth of exactly
        // 12582912 is rejected.
        if (patch.ContainsKey("attachments"))
        {
            CalendarObject? probe;
            try
            {
                probe = CalendarObject.Parse(obj.Primary.RawData);
            }
            catch
            {
                probe = null;
            }
            // A stored event that fails to parse counts as having no attachments, so the whole
            // patch counts as growth.
            int currentOcts = probe is null ? 0 : Attachments(probe.GetJson(probe.Master!)).Sum(Size);
            if (Attachments(patch).Sum(Size) - currentOcts >= 12582912L)
            {
                return JmapJson.SetError("tooLarge", $"An account may store at most {12582912L} octets of files.");
            }
        }
        (CalendarObject? native, JsonObject? error) = await DavJmapPatch
            .ApplyToDataAsync<CalendarObject>(JmapJson.Str(view.Primary.Properties, DavJmapProperties.DataFormat), obj.Primary.RawData, patch, Calendars.SupportedProperties)
            .ConfigureAwait(false);
        if (error is not null)
        {
            return error;
        }
        // From here on, the patched copy is saved; the stored object is not re-read.
        CalendarObject cal = (CalendarObject)native!;
        Dictionary<string, (byte[] Bytes, string Type)>? blobs = await BlobsAsync(view, patch, ctx).ConfigureAwait(false);
        if (blobs is null)
        {
            return AttachmentsTooLarge();
        }
        cal.SetJsonAttachments(cal.Master!, Attachments(patch), blobs);
        JsonObject? saveError = await SaveAsync(view, obj, cal, null, ctx).ConfigureAwait(false);
        if (saveError is not null)
        {
            return saveError;
        }
        if (StoresForScheduling(schedule, cal))
        {
            if (!await MaySendForOwnerAsync(view, ctx).ConfigureAwait(false))
            {
                return SendForOwnerForbidden(view);
            }
            await MeetingNotifications.SendUpdateAsync(cal, MailContext(ctx, cal), ctx.Ct, ctx.User).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Destroying an event sends cancellations to its recipients
    /// when the request carries sendSchedulingMessages; destroying an
    /// instance id marks that instance as excluded.</summary>
    async Task<JsonObject?> DestroyEventAsync(View view, string id, bool schedule, JmapCallContext ctx)
    {
        if (!view.Events.TryGetValue(id, out DavJmapObject? obj))
        {
            // RFC 8984: excluding an instance sets its excluded property
            // true; the event stays on the server.
            if (TryParseInstanceId(id, out _, out _) && InstanceJson(view, ctx.User, id) is not null)
            {
                // This id is still the instance id, so UpdateEventAsync turns it into a
                // recurrenceOverrides patch on the base event with excluded true.
                return await UpdateEventAsync(view, id, new JsonObject { ["excluded"] = true }, schedule, ctx).ConfigureAwait(false);
            }
            return JmapJson.SetError("notFound");
        }
        // One copy the caller may not remove blocks deletion of all copies.
        if (obj.Copies.Any(c => !c.Access.CanRemoveItems))
        {
            return JmapJson.SetError("forbidden", "No permission to delete this event.");
        }
        if (obj.Copies.Any(c => SharedCalendarDav.IsProtectedFrom(ctx.User, c.Access.Owner.Id, c.Item)))
        {
            return JmapJson.SetError("forbidden", "Private events of others cannot be deleted.");
        }
        CalendarObject? cancelCal = schedule ? CalendarObject.Parse(obj.Primary.RawData) : null;
        // The send-right check runs only when the cancellation has recipients. An event with no
        // recipients is deleted without that right.
        if (cancelCal is not null && (await MeetingNotifications.CancelOnDeleteRecipientsAsync(_calendars, view.Owner, cancelCal, ct: ctx.Ct).ConfigureAwait(false)).Count > 0)
        {
            if (!await MaySendForOwnerAsync(view, ctx).ConfigureAwait(false))
            {
                // Nothing is deleted yet: the message cannot go out and the
                // event stays on the server.
                return SendForOwnerForbidden(view);
            }
            await MeetingNotifications.SendCancelOnDeleteAsync(_calendars, _mailer, view.Owner, cancelCal, ctx: MailContext(ctx, cancelCal), ct: ctx.Ct, sender: ctx.User).ConfigureAwait(false);
        }
        // Every copy is deleted, in each calendar that holds the event.
        foreach ((DavCollectionAccess access, DavResourceItem item) in obj.Copies)
        {
            await Store.DeleteDavItemAsync(access.Collection.Id, item.HrefName, cancellationToken: ctx.Ct).ConfigureAwait(false);
            Changed(access);
        }
        // Removed from the view, so a repeated id later in the same destroy list reports notFound.
        view.Events.Remove(id);
        return null;
    }

    async Task<JsonObject?> SaveAsync(View view, DavJmapObject obj, CalendarObject cal, JsonObject? calendarIds, JmapCallContext ctx)
    {
        string? addAccount = null;
        if (calendarIds is not null)
        {
            // RFC 8984 §4.4: CalendarEvent/set ignores added alerts in
            // defaultAlertsWithTime. A foreign calendar's flag syncs on the
            // JMAP set.
            JsonNode? foreignFlag = ForeignDefaultsChange(view, JmapJson.Str(view.Primary.Properties, DavJmapProperties.DataFormat), obj.Primary.RawData, cal.SerializeToByteArray());
            // Picks the first copy in a calendar not owned by this account; the flag is applied
            // only when that calendar is also in view.Calendars.
            string? foreignPath = foreignFlag is not null ? obj.Copies.FirstOrDefault(c => c.Access.Collection.Owner != view.AccountId).Access?.Collection.Id.NormalizedName : null;
            if (foreignFlag is not null && foreignPath is not null && view.Calendars.GetValueOrDefault(foreignPath) is { } flagCal)
            {
                flagCal.SetJson(flagCal.Master!, new JsonObject { ["defaultAlertsEnabled"] = foreignFlag.DeepClone() }, includeLinks: false);
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Property?>> flagPatch = [new("defaultAlertsEnabled", foreignFlag)];
                await CalendarService.ApplyCalendarPropertiesPreservingRetainedDefaultAlertsAsync(cal!, view.NativeByPath[foreignPath], flagCal.SerializeToByteArray()).ConfigureAwait(false);
                (_, _, string? flagError) = await Calendar!.SetCalendarPropertiesAsync(view.Owner, foreignPath, flagPatch, cal!).ConfigureAwait(false);
                if (flagError is not null)
                {
                    return JmapJson.SetError("serverFail", flagError);
                }
                await Calendar.SyncCalDavResourceAsync(view.Owner, foreignPath).ConfigureAwait(false);
            }
            cal.RetainAddedDefaultAlertsInForeignCalendarsForJmap(cal.Master!);
            // The birth calendar is invalid when the caller cannot write it
            // (RFC 8984 §2.6): fall through to an accessible one.
            foreach (DavCollectionAccess c in view.Readable)
            {
                if (!JmapGroupwareBase.McEquals(calendarIds, JmapGroupwareBase.McId(c.Collection.Id)))
                {
                    continue;
                }
                if (c.CanWriteContent)
                {
                    addAccount = await ctx.Service!.AccountIdOfPoolAsync(c.Collection.Owner, ctx.User, ctx.Ct).ConfigureAwait(false);
                    break;
                }
                // Remembers the first matching calendar the caller can only read, as a fallback. A
                // later writable match replaces it through the break above.
                addAccount ??= await ctx.Service!.AccountIdOfPoolAsync(c.Collection.Owner, ctx.User, ctx.Ct).ConfigureAwait(false);
            }
            if (addAccount is null)
            {
                // No named calendar is readable by the caller.
                return JmapJson.SetError("invalidProperties", "calendarIds must reference an accessible calendar.");
            }
        }
        // Copies the caller cannot write are skipped, not reported as errors.
        foreach ((DavCollectionAccess access, DavResourceItem item) in obj.Copies)
        {
            if (!access.CanWriteContent)
            {
                // Events below the first mounted calendar are seen
                // read-only; non-satisfied rights are invalid (RFC 8984
                // §2.6) and this copy is left owner-only.
                continue;
            }
            // On update, calendarIds is null and every writable copy keeps membership. On create,
            // only copies whose calendar is named in calendarIds do.
            obj.SetMembership(access.Collection.Id, calendarIds is null || JmapGroupwareBase.McEquals(calendarIds, JmapGroupwareBase.McId(access.Collection.Id)));
            item.RawData = obj.AssembleRawData();
            item.Mime = "text/calendar";
            // Every write gets a fresh tag, so clients see the item as changed even when the bytes
            // match.
            item.Tag = OpaqueTag.Generate();
            item.State = DavItemState.Modified;
            await Store.UpsertDavItemAsync(access.Collection.Id, item, default, default, ctx.Ct).ConfigureAwait(false);
            Changed(access);
        }
        if (addAccount is not null)
        {
            // Only an event whose primary lives in the hidden default calendar is reassigned. Any
            // other event ends here, after its copies are written.
            if (view.Primary.Owner.Name != Core.Domain.DavHome.CalendarDefaultName)
            {
                return null;
            }
            // Reassigned away from the hidden default calendar: migrate
            // calendar state only, never the event's identity.
            cal.ResetForCalendar(cal.Master!);
            await CalendarService.ApplyCalendarPropertiesPreservingRetainedDefaultAlertsAsync(cal!, new NativeCalendar()).ConfigureAwait(false);
            obj.Primary.RawData = cal.SerializeToByteArray() ?? Array.Empty<byte>();
            obj.Primary.Mime = "text/calendar";
            obj.Primary.Tag = OpaqueTag.Generate();
            obj.Primary.State = DavItemState.Modified;
            // The new account gets the event under the default calendar name. A null result means
            // the assignment did not happen, even though the copies were already written.
            if (await ctx.Service!.AddItemToAsync(ctx.User, addAccount, JmapTypes.CalendarEvent, obj.Id, new System.Collections.Generic.Dictionary<string, bool> { [Core.Domain.DavHome.CalendarDefaultName] = true }).ConfigureAwait(false) is null)
            {
                return JmapJson.SetError("serverFail", "Assigning the event to the calendar failed.");
            }
        }
        return null;
    }

    async Task<IReadOnlyList<JmapResponse>> EventCopyAsync(JsonObject args, JmapCallContext ctx)
    {
        string fromId = JmapJson.Str(args, "fromAccountId") ?? throw new JmapMethodException("invalidArguments", "fromAccountId is required.");
        View from = await LoadAsync(ctx.User, fromId, ctx.Ct).ConfigureAwait(false);
        View to = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
        // Copy within one account is refused; clients use set for that.
        if (from.AccountId == to.AccountId)
        {
            throw new JmapMethodException("invalidArguments", "fromAccountId and accountId must differ.");
        }
        string? ifFrom = JmapJson.Str(args, "ifFromInState");
        // Checked before any create, so a stale source state changes nothing.
        if (ifFrom is not null && ifFrom != DavJmapIndex.SnapshotOf(from.Readable).Encode())
        {
            throw new JmapMethodException("stateMismatch");
        }
        string oldState = DavJmapIndex.SnapshotOf(to.Readable).Encode();
        string? ifIn = JmapJson.Str(args, "ifInState");
        if (ifIn is not null && ifIn != oldState)
        {
            throw new JmapMethodException("stateMismatch");
        }
        var created = new JsonObject();
        var notCreated = new JsonObject();
        var sources = new List<string>();
        JsonObject cs = args["create"] as JsonObject ?? [];
        foreach (KeyValuePair<string, JsonNode?> pair in cs)
        {
            string cid = pair.Key;
            JsonObject? overrides = pair.Value as JsonObject;
            string? srcId = overrides is null ? null : JmapJson.Str(overrides, "id");
            JsonObject? js = srcId is not null && from.Events.TryGetValue(srcId, out DavJmapObject? src)
                ? EventJson(from, ctx.User, src)
                : null;
            if (js is null)
            {
                notCreated[cid] = JmapJson.SetError("notFound");
                continue;
            }
            // Server-assigned properties are dropped so the create assigns new ones. An id in the
            // overrides is ignored below.
            foreach (string key in new[] { "id", "calendarIds", "isOrigin", "baseEventId" })
            {
                js.Remove(key);
            }
            foreach (KeyValuePair<string, JsonNode?> prop in overrides!)
            {
                if (prop.Key != "id")
                {
                    js[prop.Key] = prop.Value?.DeepClone();
                }
            }
            (JsonObject? serverJson, JsonObject? error) = await CreateEventAsync(to, js, false, ctx).ConfigureAwait(false);
            if (error is not null)
            {
                notCreated[cid] = error;
                continue;
            }
            ctx.RecordCreated(cid, JmapJson.Str(serverJson!, "id"));
            created[cid] = serverJson;
            // Only sources whose copy succeeded are destroyed afterwards.
            sources.Add(srcId!);
        }
        View state = await LoadAsync(ctx.User, to.AccountId, ctx.Ct).ConfigureAwait(false);
        var responses = new List<JmapResponse>
        {
            new("CalendarEvent/copy", new JsonObject
            {
                ["fromAccountId"] = from.AccountId,
                ["accountId"] = to.AccountId,
                ["oldState"] = oldState,
                ["newState"] = DavJmapIndex.SnapshotOf(state.Readable).Encode(),
                ["created"] = created.Count > 0 ? created : null,
                ["notCreated"] = notCreated.Count > 0 ? notCreated : null
            })
        };
        // The destroy runs as a separate set on the source account. It sends no cancellations
        // because sendSchedulingMessages is absent.
        if ((JmapJson.Bool(args, "onSuccessDestroyOriginal") ?? false) && sources.Count > 0)
        {
            var destroyArgs = new JsonObject { ["accountId"] = from.AccountId, ["destroy"] = JmapJson.ToArray(sources) };
            string? fromIn = JmapJson.Str(args, "destroyFromIfInState");
            if (fromIn is not null)
            {
                // destroyFromIfInState guards only the destroy; a mismatch becomes an error
                // response while the copy results stay.
                destroyArgs["ifInState"] = fromIn;
            }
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
}
