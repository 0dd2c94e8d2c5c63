/*
 * Applies a JMAP patch to a calendar event, either to the whole event or to one recurrence
 * instance, and saves the result. The patched JSON is turned back into a calendar object on top of
 * the stored data, with attachment blobs resolved first. When scheduling is requested, the code
 * either plans organizer notifications or finds a new reply from the owner as attendee. It then
 * checks send permission, saves, and mails last. It returns null on success and a SetError object
 * otherwise.
 */
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Security;
using Evribex.Server.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Evribex.Server.Jmap;

public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension {
    private async Task<JsonObject?> UpdateEventAsync(View view, JmapCallContext ctx, string id, JsonObject patch, bool schedule) {
        string? err;
        string? instKey = null;
        var baseId = id;
        // An id that is not a stored event is read as an instance id: baseId gets the master's id
        // and instKey the occurrence key.
        if (!view.Events.TryGetValue(id, out _)) {
            if (!TryParseInstanceId(id, out baseId, out var k) || InstanceJson(view, ctx.User, id) is null)
                return JmapJson.SetError("notFound");
            instKey = k;
        }
        var entry = view.Events[baseId];
        // A single protected copy is enough to block the whole update.
        if (entry.Copies.Any(t => SharedCalendarDav.IsProtectedFrom(ctx.User, t.Access.Owner.Id, t.Item)))
            return JmapJson.SetError("forbidden", "Private events of others cannot be changed.");
        var before = EventJson(view, ctx.User, entry);
        // The stored data is kept both as the base for the conversion and as the old state for
        // scheduling diffs.
        var beforeCal = CalendarObject.Parse(entry.Primary.RawData);
        JsonObject final;
        JsonObject? calendarIds;
        if (instKey is null) {
            var patched = JmapJson.ApplyPatch(before, patch, out err);
            if (patched is null)
                return JmapJson.SetError("invalidPatch", err);
            // Deep equality catches any change to these properties; for example, a patch that sets
            // uid to another value is rejected.
            foreach (var p in new[] { "uid", "id", "isOrigin", "baseEventId" })
                if (!JsonNode.DeepEquals(before[p], patched[p]))
                    return JmapJson.SetError("invalidProperties", p + " cannot change.", new JsonArray(p));
            if (patched.ContainsKey("method"))
                return JmapJson.SetError("invalidProperties", "method must not be set.", new JsonArray("method"));
            final = patched;
            calendarIds = patched["calendarIds"] as JsonObject;
        } else {
            var inst = InstanceJson(view, ctx.User, id)!;
            var patchedInst = JmapJson.ApplyPatch(inst, patch, out err);
            if (patchedInst is null)
                return JmapJson.SetError("invalidPatch", err);
            // For an instance, the patch is applied to the instance JSON and then folded into a
            // copy of the full event as an exclusion or override. calendarIds come from the stored
            // event, so an instance patch cannot move the event.
            final = before.DeepClone().AsObject();
            calendarIds = before["calendarIds"] as JsonObject;
            if (JmapJson.Bool(patchedInst, "excluded") == true)
                JsCalendarMapper.ExcludeOccurrence(final, instKey);
            else
                JsCalendarMapper.SetOverride(final, instKey, patchedInst);
        }
        var blobs = await BlobsAsync(view, final, ctx).ConfigureAwait(false);
        // A null map means the attachments are over the size limit.
        if (blobs is null)
            return AttachmentsTooLarge();
        var after = JsCalendarMapper.FromJsEvent(final, beforeCal,
            b => blobs.TryGetValue(b, out var v) ? v : ((byte[], string)?)null, out var err2, out var invalid);
        if (after is null)
            return JmapJson.SetError("invalidProperties", err2, invalid is null ? null : JmapJson.ToArray(invalid));
        // This is the occurrence's UTC key, or null for a whole-event update; it narrows planning
        // and the attendee lookup to that occurrence.
        DateTimeOffset? single = instKey is null ? null : JsCalendarMapper.KeyToUtc(after, instKey);
        MeetingMailPlan? plan = null;
        (string Email, string PartStat, ICalComponent Evt)? response = null;
        if (schedule && beforeCal is not null) {
            if (await MeetingNotifications.IsOrganizerAsync(_calendars,
                    view.Owner, after, ctx.Ct).ConfigureAwait(false))
                plan = await MeetingNotifications.PlanAsync(_calendars, view.Owner, beforeCal, after, single, ctx.Ct).ConfigureAwait(false);
            else {
                // Falls back to the master when the occurrence has no override.
                var evt = single is { } d0 ? after.FindOverride(d0) ?? after.Master : after.Master;
                var oldEvt = single is { } d1 ? beforeCal.FindOverride(d1) ?? beforeCal.Master : beforeCal.Master;
                foreach (var a in CalendarEventFields.GetAttendees(evt)
                    .Where(a => view.OwnerAddresses.Contains(a.Email.ToLowerInvariant()))) {
                    var old = oldEvt is null ? null : CalendarEventFields.GetAttendees(oldEvt).FirstOrDefault(x => x.Email == a.Email)?.PartStat;
                    // A reply is queued only when the owner's status changed to an answer; if
                    // several owner addresses qualify, the last one wins.
                    if (old != a.PartStat && CalendarHelpers.IsAnswer(a.PartStat))
                        response = (a.Email, a.PartStat, evt);
                }
            }
        }
        // Permission is checked before saving, so a refused send stores nothing.
        if (plan is not null || response is not null) {
            if (!await MaySendForOwnerAsync(view, ctx).ConfigureAwait(false))
                return SendForOwnerForbidden(view);
        }
        var invalidSave = await SetAsync(ctx, calendarIds, view, entry, after).ConfigureAwait(false);
        if (invalidSave is not null)
            return invalidSave;
        // Mail goes out only after the save has succeeded.
        if (plan is not null)
            await MeetingNotifications.SendAsync(_mailer,
                   view.Owner, after, plan, MailContext(ctx, after), ctx.Ct, ctx.User).ConfigureAwait(false);
        if (response is { } r)
            // After the save: the organizer may sit in the same owned calendar.
            await _mailer.SendReplyAsync(view.Owner, r.Email, after, r.Evt, r.PartStat, null,
                MailContext(ctx, after), ctx.Ct,
                ctx.User.Id == view.Owner.Id ? null : ctx.User).ConfigureAwait(false);
        return null;
    }
}
