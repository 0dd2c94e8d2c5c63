using System.Security.Cryptography;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Server.Localization;
using DavItem = Evribex.Core.Domain.DavResourceItem;

namespace Evribex.Server.Services;

/// <summary>
/// Creates and edits calendar events on the server itself: the web client's calendar writes
/// the same CalDAV objects that Thunderbird/DAVx⁵ read, so the two stay in step. Working
/// server-side also means an invitation can go out to attendees inside the same request.
///
/// <para>A write is a read-modify-write on a whole iCalendar object and is therefore exposed
/// to lost updates. <see cref="UpsertAsync"/> checks the resource's ETag against what the caller
/// believed was there and refuses on mismatch, rather than silently overwriting someone
/// else's change from another device.</para>
/// </summary>
public sealed partial class CalendarService
{
    /// <summary>API entry point: new event, or edit when <c>req.Uid</c> exists.</summary>
    public async Task<CalendarSaveResult> UpsertAsync(
        Principal user, WebmailCalendarEventUpsertDto req,
        CalendarMailContext ctx,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(req.Title))
            return new CalendarSaveResult(
                false, "MISSING_TITLE", "Event title is required.",
                null, null, null, 0, 0);

        CalendarAccess? access = await OpenCalendarAsync(user, req.CalendarId, ct)
            .ConfigureAwait(false);
        if (access is null || !access.CanWrite)
            return new CalendarSaveResult(
                false, "FORBIDDEN", "Keine Berechtigung, in diesem Kalender zu schreiben.",
                null, null, null, 0, 0);

        DavCollection col = access.Col;
        Principal owner = access.Owner;
        HashSet<string> myAddresses = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        // A delegate acts for the owner, so "are these mine?" includes the owner's addresses
        // too. Otherwise a delegate marking the owner tentative would be withdrawing the
        // OWNER's attendance, and editing a shared event would hand it to someone else.
        if (owner.Id != user.Id)
            myAddresses.UnionWith(await MyAddressesAsync(owner, ct).ConfigureAwait(false));
        DavItem? existing = await ResolveAsync(col.Id, req.HrefName, req.Uid, ct)
            .ConfigureAwait(false);
        // The conflict check runs only when the client sent both an ETag and an href. Without them
        // the save proceeds as a plain create or overwrite.
        if (!string.IsNullOrWhiteSpace(req.IfMatch)
            && !string.IsNullOrWhiteSpace(req.HrefName))
        {
            if (existing is null)
                return new CalendarSaveResult(
                    false, "EVENT_GONE",
                    "The event was deleted on another device.",
                    null, null, null, 0, 0);
            if (!SameETag(existing.ETag, req.IfMatch))
                return new CalendarSaveResult(
                    false, "EVENT_CONFLICT",
                    "The event was changed on another device.",
                    existing.HrefName, existing.Uid, existing.ETag, 0, 0);
        }

        string uid = existing?.Uid
            ?? (string.IsNullOrWhiteSpace(req.Uid)
                ? $"{Guid.CreateVersion7():N}@evribex"
                : req.Uid.Trim());

        Principal? performer = user;
        Guid ownerId = owner.Id;
        SharePermissions rights = access.Rights;
        DavItem? deleteTarget = existing
            ?? await store.GetDavItemByHrefAsync(col.Id, HrefFor(uid), ct).ConfigureAwait(false);
        if (!SharedCalendarDav.MayChange(performer, ownerId, rights, deleteTarget))
        {
            // The result is returned immediately, so clearing performer has no effect.
            performer = null;
            return new CalendarSaveResult(
                false, "FORBIDDEN",
                "Private Termine anderer können nicht geändert werden.",
                null, null, null, 0, 0);
        }

        CalendarObject doc = existing is null
            ? CalendarObject.Create("-//Example Software//evribex Calendar 1.3//DE")
            : CalendarObject.Parse(existing.RawData)
                ?? CalendarObject.Create("-//Example Software//evribex Calendar 1.3//DE");

        ICalComponent master = doc.EnsureMaster(uid);
        // An object that parses but has no times is treated as new, like a missing one.
        bool isNew = existing is null || !doc.GetTimes(master).HasValue;

        (string, string)? oldOrganizer = CalendarEventFields.GetOrganizer(master);
        // When the event has no organizer, or the organizer is one of the user's or owner's
        // addresses, this side counts as organizer. Otherwise attendee changes, meetings and mails
        // are skipped.
        bool sentByOwner = !oldOrganizer.HasValue || myAddresses.Contains(oldOrganizer.Value.Item1);

        string scope = (req.Scope ?? "series").ToLowerInvariant();

        // Work out which component this write applies to.
        CalendarObject? followingOriginal = null;
        DavItem? followingTarget = null;
        ICalComponent target = master;
        // The split applies only to an existing recurring event and only when the chosen
        // occurrence comes after the first start; splitting at or before the first occurrence
        // would leave nothing in the original.
        if (scope == "following" && req.RecurrenceId.HasValue && doc.IsRecurring && !isNew
            && req.RecurrenceId.Value > doc.GetTimes(master)!.Value.Start)
        {
            DateTimeOffset splitAt = req.RecurrenceId.Value;
            // Keep the calendar's own calendar: truncate the existing series and add a second
            // VEVENT carrying everything from this occurrence onwards.
            followingOriginal = doc;
            followingTarget = existing;
            RecurrenceRule? oldRule = RecurrenceRule.Parse(master.Get("RRULE")?.Value);
            // Counts the occurrences before the split point so the new series' COUNT carries only
            // what remains. The expansion is capped at 20000 occurrences, so a longer history
            // counts as 20000. Example: COUNT=10 with 3 occurrences before splitAt gives the new
            // series COUNT=7.
            int done = doc.GetTimes(master)!.Value.Start is var first
                ? doc.Expand(first, splitAt, 20000).Count(o => o.StartUtc < splitAt) : 0;

            CalendarObject second = CalendarObject.Create("-//Example Software//evribex Calendar 1.3//DE");
            // Time zone definitions are copied so the new object's TZID references still resolve.
            second.Root.Children.AddRange(doc.Root.Children
                .Where(c => c.Name == "VTIMEZONE").Select(c => c.Clone()));
            ICalComponent newMaster = master.Clone();
            // The continuation is a separate event with its own UID, so it must not share the
            // original's UID, and it must not carry the original's excluded dates, invite nonce or
            // meeting link.
            uid = $"{Guid.CreateVersion7():N}@evribex";
            newMaster.Set("UID", ICalText.Escape(uid));
            newMaster.Remove("EXDATE");
            newMaster.Remove("X-EVRIBEX-INVITE-NONCE");
            CalendarEventFields.SetTeams(newMaster, null, null);
            if (oldRule?.Count is { } c0)
            {
                // Never below 1, so a split at or past the last occurrence still leaves a valid
                // one-occurrence rule instead of COUNT=0.
                oldRule.Count = Math.Max(1, c0 - done);
                newMaster.Set("RRULE", oldRule.ToString());
            }

            second.Root.Children.Add(newMaster);
            // The original keeps only the occurrences before splitAt and gets a higher SEQUENCE,
            // so clients holding it accept the shortened series as an update.
            followingOriginal.TruncateBefore(splitAt);
            ICalComponent om = followingOriginal.Master;
            CalendarEventFields.SetSequence(om, CalendarEventFields.GetSequence(om) + 1);

            // From here on the rest of the method writes the new series as a brand-new event; the
            // truncated original is saved separately before it.
            doc = second;
            master = newMaster;
            existing = null;
            isNew = true;
            scope = "series";
        }

        if (scope == "occurrence" && req.RecurrenceId.HasValue && doc.IsRecurring)
        {
            DateTimeOffset rid = req.RecurrenceId.Value;
            target = doc.GetOrCreateOverride(rid);
        }

        bool editingMaster = ReferenceEquals(target, master);

        List<CalendarAttendee> beforeAttendees = CalendarEventFields.GetAttendees(target);
        (DateTimeOffset Start, DateTimeOffset End, bool AllDay)? beforeTimes =
            doc.GetTimes(target);
        string beforeTz = doc.GetTzId(target) ?? string.Empty;
        string beforeSummary = target.GetText("SUMMARY");
        string beforeLocation = target.GetText("LOCATION");
        string beforeDescription = target.GetText("DESCRIPTION");
        string beforeRule = master.Get("RRULE")?.Value ?? string.Empty;
        string beforeJoin = CalendarEventFields.GetTeamsUrl(master);

        target.SetText("SUMMARY", req.Title.Trim());
        if (req.Location is not null) target.SetText("LOCATION", req.Location);
        if (req.Description is not null)
        {
            string joinBlock = TeamsBlockOf(target.GetText("DESCRIPTION"));
            target.SetText("DESCRIPTION",
                CalendarEventFields.WithTeamsBlock(req.Description.Trim(), joinBlock));
        }

        // An explicit URL wins over whatever the meeting provider put there; the join
        // block stays in the description either way.
        if (req.Url is not null)
        {
            if (Uri.TryCreate(req.Url.Trim(), UriKind.Absolute, out Uri? linkUrl)
                && (linkUrl.Scheme == Uri.UriSchemeHttps || linkUrl.Scheme == Uri.UriSchemeHttp))
            {
                target.Set("URL", linkUrl.ToString());
            }
            else
            {
                target.Remove("URL");
            }
        }

        // Leave-by warning (Apple's travel locations) and the busy state other people's
        // schedule views read from this event. Both live on the VEVENT component, so they
        // ride along on edits and exceptions without any special handling.
        if (req.TravelMinutes is { } travel)
        {
            if (travel > 0)
                target.Set(
                        "X-APPLE-TRAVEL-DURATION",
                        "PT" + Math.Min(travel, 1440) + "M")
                    .SetParam("VALUE", "DURATION");
            else target.Remove("X-APPLE-TRAVEL-DURATION");
        }

        if (req.ShowAs is not null)
            CalendarEventFields.SetShowAs(target, CalendarEventFields.ParseShowAs(req.ShowAs));
        if (req.IsPrivate is { } priv) CalendarEventFields.SetPrivate(target, priv);
        if (req.Categories is not null)
            CalendarEventFields.SetCategories(target, req.Categories);
        if (req.ReminderMinutes is { } reminder)
            CalendarEventFields.SetReminderMinutes(
                target,
                reminder >= 0 ? Math.Min(reminder, 40320) : null,
                req.Title.Trim());

        // Times. An empty typed end means one hour later / next day, depending on kind.
        DateTimeOffset start = req.StartUtc.ToUniversalTime();
        DateTimeOffset end = req.EndUtc > req.StartUtc
            ? req.EndUtc.ToUniversalTime()
            : (req.AllDay ? start.AddDays(1) : start.AddHours(1));
        // "UTC" and the TZID-less wire format mean the same wall clock. Comparing the two
        // spellings naively made every such booking look changed, which re-timezoned the
        // exception and deleted every override -- so an edit of one meeting removed them all.
        string? tz = string.IsNullOrWhiteSpace(req.TimeZone) ? null : req.TimeZone.Trim();
        if (tz is not null && tz.Equals("UTC", StringComparison.OrdinalIgnoreCase)) tz = "UTC";
        // Any zone name that resolves to UTC but is spelled differently is treated as "no zone",
        // so the comparison below sees the same value as before.
        if (tz is not null
            && ICalTimeZones.Resolve(tz) == TimeZoneInfo.Utc
            && !tz.Equals("UTC", StringComparison.OrdinalIgnoreCase))
        {
            tz = null;
        }

        // Counts as a time change when there were no times before, when start, end or the all-day
        // flag differ, or when a timed event moves to another zone. A switch between "UTC" and the
        // TZID-less form is not counted.
        bool timesChanged = beforeTimes is not { } bt
            || bt.Start != start || bt.End != end || bt.AllDay != req.AllDay
            || (!req.AllDay && tz is not null
                && !string.Equals(tz, beforeTz, StringComparison.OrdinalIgnoreCase)
                && !(tz == "UTC" && beforeTz.Length == 0));
        if (timesChanged)
        {
            // "UTC" and the TZID-less wire format mean the same wall clock; writing it as
            // ";TZID=UTC" would invent a zone no client knows.
            doc.SetTimes(target, start, end, req.AllDay,
                tz == "UTC" ? null : tz ?? (beforeTz.Length > 0 ? beforeTz : null));
            // Moving a recurring master shifts every occurrence, so existing overrides and their
            // recurrence IDs no longer match and are dropped.
            if (editingMaster && doc.IsRecurring && beforeTimes.HasValue)
                DropExceptions(doc);
        }

        bool masterEdited = editingMaster;
        if (masterEdited)
        {
            // Only move the recurrence when the editor sent one; omitting the key means
            // "leave it alone", which lets older clients keep their behaviour.
            if (req.Recurrence is { } recurrence)
            {
                if (recurrence.Freq.Equals("none", StringComparison.OrdinalIgnoreCase)
                    || recurrence.Freq.Length == 0)
                {
                    master.Remove("RRULE");
                    DropExceptions(doc);
                }
                else if (BuildRule(recurrence, req.AllDay, doc) is { } rule)
                {
                    if (rule.ToString() != beforeRule)
                    {
                        master.Set("RRULE", rule.ToString());
                        // Exceptions are dropped only when a rule already existed; adding a first
                        // rule leaves nothing to drop.
                        if (beforeRule.Length > 0) DropExceptions(doc);
                    }

                    // A recurring event must travel with the time zone its occurrences are
                    // computed in, or INTERVALS drift every time it crosses a summer/winter
                    // switch. `timesChanged` stays false for a rule edit, so the times
                    // themselves are not re-stamped with a TZID.
                    if (!req.AllDay && doc.GetTzId(master) is null && tz is not null && tz != "UTC")
                    {
                        (DateTimeOffset s2, DateTimeOffset e2, _) = doc.GetTimes(master)!.Value;
                        doc.SetTimes(master, s2, e2, false, tz);
                    }
                }
            }
        }

        // Attachments. The client always sends its full picture: the surviving references and
        // the new files as base64. Bodies of references that are kept are never transferred.
        if (req.KeepAttachments is not null || req.AddAttachments is { Count: > 0 })
        {
            List<CalendarAttachment> current = CalendarEventFields.GetAttachments(target);
            // Attachments are kept by position: index i survives only if keep[i] is true. With no
            // keep list, all existing attachments stay. With a shorter list, attachments past its
            // end are removed.
            List<CalendarAttachment> kept = current
                .Where((_, i) => req.KeepAttachments is not { } keep
                    || (i < keep.Count && keep[i])).ToList();

            foreach (CalendarFileDto added in req.AddAttachments ?? [])
            {
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(added.ContentBase64);
                }
                catch (FormatException)
                {
                    return new CalendarSaveResult(false, "INVALID_ATTACHMENT",
                        "File " + added.FileName + " could not be read.", null, null, null, 0, 0);
                }

                // GetFileName removes any directory part from a client-supplied name.
                string fileName = System.IO.Path.GetFileName(
                    string.IsNullOrWhiteSpace(added.FileName) ? "Anhang" : added.FileName.Trim());
                kept.Add(new CalendarAttachment(
                    fileName,
                    string.IsNullOrWhiteSpace(added.ContentType)
                        ? "application/octet-stream" : added.ContentType.Trim(),
                    bytes));
            }

            // The size limit applies to the total of kept and new attachments together, checked
            // after every new file has been decoded.
            if (kept.Sum(a => a.Size) > MaxAttachmentBytes)
                return new CalendarSaveResult(false, "ATTACHMENTS_TOO_LARGE",
                    "Attachments may total at most 10 MB per event.",
                    null, null, null, 0, 0);
            if (kept.Count > 20)
                return new CalendarSaveResult(false, "TOO_MANY_ATTACHMENTS",
                    "At most 20 files per event.", null, null, null, 0, 0);

            CalendarEventFields.SetInlineAttachments(target, kept);
        }

        // A JSON `[]` means "remove everybody"; omitting the key means "leave the list".
        if (sentByOwner && req.Attendees is not null)
        {
            // A reissued invitation carries the person's current answer forward instead of
            // collapsing every confirmed attendee back to "needs action". `beforeAttendees`
            // is the persisted state from before this request, so a client that compared
            // against a stale snapshot or did not parse `partStat` cannot erase a reply that
            // arrived in the meantime. When the range itself changed there is no reply left
            // to preserve: that is what "new invitation, please answer again" means.
            Dictionary<string, CalendarAttendee> before =
                beforeAttendees.DistinctBy(a => a.Email, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Email, StringComparer.OrdinalIgnoreCase);
            List<CalendarAttendee> normalized = [];
            foreach (CalendarAttendeeDto a in req.Attendees)
            {
                string email = (a.Email ?? string.Empty).Trim().ToLowerInvariant();

                // Accept "Name <address>" as well as a bare address.
                int lt = email.LastIndexOf('<');
                if (lt >= 0 && email.EndsWith('>'))
                    email = email[(lt + 1)..^1];
                // Skipped: malformed addresses, the user's own (and, for a delegate, the owner's)
                // addresses, and duplicates after lower-casing.
                if (!IsPlainAddress(email) || myAddresses.Contains(email)
                    || normalized.Any(n => n.Email == email)) continue;

                string role = string.Equals(a.Role, "optional", StringComparison.OrdinalIgnoreCase)
                    ? "OPT-PARTICIPANT" : "REQ-PARTICIPANT";

                // A previous answer carries over only when the times did not move on an event that
                // already had times; otherwise the person is asked again.
                string partStat = before.TryGetValue(email, out CalendarAttendee? previous)
                    && !(timesChanged && beforeTimes.HasValue)
                    ? previous.PartStat
                    : "NEEDS-ACTION";

                // Looked up only for people who were not on the list before, so an existing
                // attendee's type is never re-derived from the directory.
                string cuType = previous?.CuType ?? "INDIVIDUAL";

                // A newly named address that belongs to a room or resource in the directory
                // is booked as such; unknown addresses stay ordinary attendees.
                if (previous is null)
                {
                    Principal? found =
                        await store.GetPrincipalByAddressAsync(email, ct)
                            .ConfigureAwait(false);

                    if (found is not null
                        && RoomService.IsResource(found)
                    )
                    {
                        cuType = found.Type == PrincipalType.Room
                            ? "ROOM"
                            : "RESOURCE";
                    }
                }

                normalized.Add(new CalendarAttendee(
                    email, (a.Name ?? previous?.Name ?? string.Empty).Trim(),
                    partStat, role, partStat == "NEEDS-ACTION",
                    cuType));
            }

            // The limit is checked after normalization, so duplicates and own addresses do not
            // count toward the 500.
            if (normalized.Count > 500)
                return new CalendarSaveResult(false, "TOO_MANY_ATTENDEES", "At most 500 attendees.",
                    null, null, null, 0, 0);

            CalendarEventFields.SetAttendees(target, normalized);

            // Participation moves the ORGANIZER too, otherwise every reply lands on the first
            // invitation's sender instead of its own. The series and an edited copy must
            // agree, or the next read picks whichever happens to sort first.
            if (normalized.Count > 0 || (masterEdited && doc.Overrides.Any(x =>
                        CalendarEventFields.GetAttendees(x).Count > 0)))
            {
                CalendarEventFields.SetOrganizer(target, owner.Name, owner.DisplayName);
                if (!masterEdited)
                    CalendarEventFields.SetOrganizer(master, owner.Name, owner.DisplayName);
            }
            else if (masterEdited)
            {
                // A master with no attendees anywhere is a plain appointment, so it carries no
                // ORGANIZER.
                target.Remove("ORGANIZER");
            }
        }
        else if (
            sentByOwner
            && timesChanged
            && beforeTimes.HasValue
            && beforeAttendees.Count > 0
        )
        {
            // The range moved without a new guest list (for example a drag on the calendar,
            // which only sends `startUtc`/`endUtc`). A former answer describes a time nobody
            // agreed to any more and would keep deciding which invitations count as current.
            // Keep the people, drop the replies: everyone is asked again.
            CalendarEventFields.SetAttendees(target, beforeAttendees
                .Select(a => a with { PartStat = "NEEDS-ACTION", Rsvp = true }));
        }

        // A video meeting: from a conferencing provider the client can ask for, or a Teams
        // meeting. The join block always ends up in the DESCRIPTION (for CalDAV clients that
        // show no URL property); an empty location gets the provider's display name.
        string? teamsError = null;
        if (sentByOwner && !string.IsNullOrWhiteSpace(req.MeetingProvider)
            && !string.Equals(req.MeetingProvider, "none", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(req.MeetingProvider, "teams", StringComparison.OrdinalIgnoreCase)
            && meetingProviders is not null && CalendarEventFields.GetTeamsUrl(master) is { Length: 0 })
        {
            MeetingProviderKind? selectedKind = null;
            // An unrecognized provider name leaves selectedKind null and is still passed on to
            // CreateMeetingAsync.
            if (MeetingProviderKinds.TryParse(
                req.MeetingProvider,
                out MeetingProviderKind parsedKind
            ))
            {
                selectedKind = parsedKind;
            }

            try
            {
                (DateTimeOffset s, DateTimeOffset e, _) = doc.GetTimes(master)!.Value;
                MeetingRoomResult room = await meetingProviders.CreateMeetingAsync(
                    new MeetingRoomRequest(
                        user.Id,
                        user.TenantId,
                        user.Name,
                        string.IsNullOrWhiteSpace(user.DisplayName) ? user.Name : user.DisplayName,
                        req.Title.Trim(), s, e,
                        Language: ctx.Lang,
                        ContextTag: "calendar"), selectedKind, ct)
                    .ConfigureAwait(false);

                CalendarEventFields.SetTeams(master, room.JoinUrl, room.RoomId);
                master.SetText("DESCRIPTION",
                    CalendarEventFields.WithTeamsBlock(
                        master.GetText("DESCRIPTION"), meetingProviders.FormatJoinBlock(room, ctx.Lang)));
                if (master.GetText("LOCATION").Length == 0)
                    master.SetText("LOCATION", room.ProviderDisplayName);
            }
            catch (MeetingProviderException ex)
            {
                // A provider failure does not stop the save; the event is still stored and the
                // message is returned to the caller.
                teamsError = ex.Message;
            }
            catch (HttpRequestException ex)
            {
                logger.LogWarning(
                    ex,
                    "Video meeting ({Provider}) for {User} failed.",
                    req.MeetingProvider,
                    user.Name
                );
                teamsError = ex.Message;
            }
        }
        else if (sentByOwner && (req.TeamsMeeting.HasValue || string.Equals(
                req.MeetingProvider, "teams", StringComparison.OrdinalIgnoreCase)))
        {
            // An explicit TeamsMeeting flag takes precedence over the provider name.
            bool wantTeams = req.TeamsMeeting ?? string.Equals(
                req.MeetingProvider, "teams", StringComparison.OrdinalIgnoreCase);
            if (wantTeams && CalendarEventFields.GetTeamsUrl(master).Length == 0)
            {
                try
                {
                    (DateTimeOffset s, DateTimeOffset e, _) = doc.GetTimes(master)!.Value;
                    TeamsMeeting meeting = await teams.CreateMeetingAsync(
                        user.Id, req.Title.Trim(), s, e, ct).ConfigureAwait(false);
                    CalendarEventFields.SetTeams(master, meeting.JoinUrl, meeting.Id);
                    master.SetText("DESCRIPTION",
                        CalendarEventFields.WithTeamsBlock(
                            master.GetText("DESCRIPTION"),
                            MicrosoftTeamsService.JoinBlock(meeting, ctx.Lang)));
                    if (master.GetText("LOCATION").Length == 0)
                        master.SetText("LOCATION", I18n.T(ctx.Lang, "server.teams.location"));
                }
                catch (TeamsException ex)
                {
                    teamsError = ex.Message;
                }
                catch (HttpRequestException ex)
                {
                    logger.LogWarning(ex, "Teams meeting for {User} failed.", user.Name);
                    teamsError = I18n.T(ctx.Lang, "server.teams.unreachable");
                }
            }
            else if (!wantTeams && CalendarEventFields.GetTeamsUrl(master).Length > 0)
            {
                // Switched off for the whole series: take the link, the ID and the join markers
                // out of the DESCRIPTION and LOCATION again. Exceptions keep their own state,
                // exactly as for an ordinary edit.
                CalendarEventFields.SetTeams(master, null, null);
                master.SetText("DESCRIPTION",
                    CalendarEventFields.StripTeamsBlock(master.GetText("DESCRIPTION")));
                if (IsTeamsLocation(master.GetText("LOCATION")))
                    master.Remove("LOCATION");
            }
        }

        // Stamp the event's own envelope.
        ICalDateTime now = ICalDateTime.Utc(DateTimeOffset.UtcNow);
        string stamp = now.Format();
        target.Set("DTSTAMP", stamp);
        target.Set("LAST-MODIFIED", stamp);
        // CREATED is set only once, on the master, when the event first gets times.
        if (isNew && master.Get("CREATED") is null) master.Set("CREATED", stamp);

        // A change attendees have to hear about: time, title, place, recurrence or the
        // join link of an event that already existed.
        bool timesChangedByOthers = !isNew
            && (timesChanged
                || beforeSummary != target.GetText("SUMMARY")
                || beforeLocation != target.GetText("LOCATION")
                || beforeRule != (master.Get("RRULE")?.Value ?? string.Empty)
                || beforeJoin != CalendarEventFields.GetTeamsUrl(master));
        // A description-only change still reaches every attendee, but it does not raise SEQUENCE.
        bool descriptionChanged = timesChangedByOthers
            || beforeDescription != target.GetText("DESCRIPTION");
        // Clients only accept an update whose SEQUENCE is higher than the one they hold.
        if (timesChangedByOthers && sentByOwner
            && (CalendarEventFields.GetAttendees(master).Count
                + CalendarEventFields.GetAttendees(target).Count) > 0)
        {
            CalendarEventFields.SetSequence(target, CalendarEventFields.GetSequence(target) + 1);
            // The series must never lag behind one of its exceptions.
            if (!masterEdited && CalendarEventFields.GetSequence(master) <
                CalendarEventFields.GetSequence(target))
            {
                CalendarEventFields.SetSequence(master, CalendarEventFields.GetSequence(target));
            }
        }

        // Unguessable ownership token for the invitation links, kept out of the description
        // text and out of VALARM so it is invisible in every client.
        if (CalendarEventFields.GetAttendees(master).Count > 0
            && master.GetText("X-EVRIBEX-INVITE-NONCE").Length == 0)
        {
            master.Set("X-EVRIBEX-INVITE-NONCE", NewNonce());
        }

        // The truncated part of a split series is written first, then the event itself.
        if (followingOriginal is not null && followingTarget is not null)
        {
            // Order matters: the truncated original is written first, and then the continuation is
            // stored as a new resource.
            await CalendarStore.SaveAsync(
                store, eventBus, col, owner.Id, followingTarget, followingTarget.HrefName,
                followingOriginal, ct).ConfigureAwait(false);
        }

        DavItem resource = await CalendarStore.SaveAsync(
            store, eventBus, col, owner.Id, existing,
            existing?.HrefName ?? (deleteTarget is null or { DeletedAtUtc: not null } ? HrefFor(uid) : $"{Guid.CreateVersion7():N}.ics"),
            doc, ct).ConfigureAwait(false);

        int attendeesMailed = 0;
        int cancelledMailed = 0;
        if (sentByOwner)
        {
            bool ShouldMail(CalendarAttendee a) => MayMail(req, a);

            // Everybody hears about a changed event; otherwise only newcomers get an
            // invitation. People taken off the list get a cancellation.
            List<CalendarAttendee> after = CalendarEventFields.GetAttendees(target);
            HashSet<string> beforeSet = beforeAttendees.Select(a => a.Email)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            HashSet<string> afterSet = after.Select(a => a.Email)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // After any relevant change everyone on the list receives the update; otherwise only
            // people newly added are invited.
            IEnumerable<CalendarAttendee> toInvite = descriptionChanged || isNew
                ? after
                : after.Where(a => !beforeSet.Contains(a.Email));
            List<CalendarAttendee> invite = toInvite.Where(ShouldMail).ToList();
            // People dropped from the list get a cancellation, limited to the occurrence when only
            // one occurrence was edited.
            List<CalendarAttendee> removed = beforeAttendees
                .Where(a => !afterSet.Contains(a.Email)).Where(ShouldMail).ToList();

            if (invite.Count > 0)
                attendeesMailed = await mailer.SendRequestAsync(
                    user, user.Name, doc, invite, !isNew, ctx, ct,
                    editingMaster ? null : target).ConfigureAwait(false);

            if (removed.Count > 0)
                cancelledMailed = await mailer.SendCancelAsync(
                    user, user.Name, doc, removed,
                    editingMaster ? null : req.RecurrenceId, ctx, ct).ConfigureAwait(false);

            // The earlier part of a split series changed too: its attendees get the update.
            if (followingOriginal is not null)
            {
                List<CalendarAttendee> remaining = CalendarEventFields
                    .GetAttendees(followingOriginal.Master).Where(ShouldMail).ToList();
                if (remaining.Count > 0)
                    attendeesMailed += await mailer.SendRequestAsync(
                        user, user.Name, followingOriginal, remaining, true, ctx, ct,
                        null).ConfigureAwait(false);
            }
        }

        return new CalendarSaveResult(
            true, null, null,
            resource.HrefName, resource.Uid, resource.ETag,
            attendeesMailed, cancelledMailed, teamsError);
    }
}
