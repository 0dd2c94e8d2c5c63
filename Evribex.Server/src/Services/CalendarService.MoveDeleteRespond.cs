/*
 * Handles changes to stored calendar events after creation: moving their times, deleting a whole
 * event or part of a series, answering an invitation, and handing out an invite link. Each public
 * method opens a calendar, resolves the stored item by its href name and parses its raw iCalendar
 * text into a CalendarObject. It then edits that object, writes it back through
 * CalendarStore.SaveAsync, and sends mail through the shared mailer. MoveAsync is the exception:
 * it does not save directly but builds an upsert DTO and hands it to UpsertAsync. Where a save and
 * mail both happen, the save comes first; a full delete sends its mails before removing the item.
 */
using System.Globalization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;

namespace Evribex.Server.Services;

public sealed partial class CalendarService
{
    /// <summary>
    /// Klassisches Terminziehen auf der Kalender-Ansicht – nur <b>Zeit</b>, nie die
    /// Beschreibung. Dafür gilt <c>If-Match</c> hart: Greift ein zweites Gerät
    /// zwischen Ziehen und Hochladen ein, scheitert der Aufruf mit EVENT_CONFLICT statt den
    /// Termin still zu überschreiben. Ein Serientermin ohne <c>scope</c> wird als
    /// <b>alle</b> verschoben; mit <c>occurrence</c> entsteht eine Ausnahme.
    /// </summary>
    public async Task<CalendarSaveResult> MoveAsync(
        Principal user, string hrefName, CalendarMoveDto req, CalendarMailContext ctx,
        CancellationToken ct)
    {
        // Equal or reversed times are rejected before any lookup, e.g. start 10:00 and end 10:00
        // gives INVALID_TIMES.
        if (req.EndUtc <= req.StartUtc)
            return new CalendarSaveResult(false, "INVALID_TIMES", "End must be after start.", null, null, null);

        var access = await OpenCalendarAsync(user, req.CalendarId, ct).ConfigureAwait(false);
        // Missing access and read-only access both give FORBIDDEN, and this is checked before the
        // item is resolved.
        if (access is null || !access.CanWrite)
            return new CalendarSaveResult(false, "FORBIDDEN",
                "Keine Berechtigung, in diesem Kalender zu schreiben.", null, null, null);
        var item = await ResolveAsync(access.Col.Id, hrefName, null, ct).ConfigureAwait(false);
        // A missing item becomes EVENT_GONE only when the caller sent If-Match; without it the
        // code falls through to NOT_FOUND below.
        if (item is null && !string.IsNullOrWhiteSpace(req.IfMatch))
            // Gelöscht, als wir schreiben wollten: ein anderes Gerät hat den Termin
            // derweil weggeräumt. Darauf aufzubauen hieße, ihn wieder anzulegen.
            return new CalendarSaveResult(false, "EVENT_GONE",
                "The event was deleted on another device.", null, null, null);

        // A null item yields a null cal, so the next check also covers the missing-item case.
        var cal = item is null ? null : CalendarObject.Parse(item.RawData);
        if (cal?.Master is null)
            return new CalendarSaveResult(false, "NOT_FOUND", "Termin nicht gefunden.", null, null, null);
        // When this line is reached, cal.Master being non-null guarantees that item is non-null. A
        // conflict returns the current href, UID and ETag.
        if (!string.IsNullOrWhiteSpace(req.IfMatch) && !SameETag(item!.ETag, req.IfMatch))
            return new CalendarSaveResult(false, "EVENT_CONFLICT",
                "The event was changed on another device.", item.HrefName, item.Uid, item.ETag);

        // Das Ziehen gilt immer dem gerade offenen Termin: eine Vorkommnisänderung,
        // wenn es einen zu diesem Vorkommen gibt, sonst dem Stammtermin.
        var scope = (req.Scope ?? "series").ToLowerInvariant();
        // If there is no override for that occurrence, the master is used as the target. The
        // target only supplies the summary and the all-day flag; the requested scope still goes to
        // UpsertAsync unchanged.
        var target = scope == "occurrence" && req.RecurrenceId is { } rid && cal.IsRecurring
            ? cal.FindOverride(rid.ToUniversalTime()) ?? cal.Master
            : cal.Master;
        // Ganztägig bleibt ganztägig – das Ziehen ist auf der Zeitleiste des
        // ganztägigen Streifens ein Datumswechsel.
        var allDay = cal.GetTimes(target)?.AllDay ?? false;
        // Only the new times, the target's summary ("-" when empty) and the kept all-day flag are
        // carried over. req.Notify decides whether invitations are sent.
        var dto = new WebmailCalendarEventUpsertDto(
            item!.Uid, target.GetText("SUMMARY") is { Length: > 0 } sm ? sm : "-",
            req.StartUtc, req.EndUtc, null, null, allDay,
            HrefName: hrefName, SendInvitations: req.Notify,
            Scope: scope,
            RecurrenceId: req.RecurrenceId,
            Language: req.Language,
            CalendarId: req.CalendarId);
        // UpsertAsync performs the write, and its result is returned as is.
        return await UpsertAsync(user, dto, ctx, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Null counts as empty, and each side is trimmed of whitespace and then of double quotes, so
    /// "\"abc\"" equals " abc ". Two nulls compare equal.
    /// </summary>
    static bool SameETag(string? a, string? b)
        => string.Equals((a ?? "").Trim().Trim('"'), (b ?? "").Trim().Trim('"'), StringComparison.Ordinal);

    /// Removes every exception of a series: the master's EXDATEs and all
    /// overriding occurrences.
    static void DropExceptions(CalendarObject cal)
    {
        cal.Master?.Remove("EXDATE");
        // Only VEVENT children that carry a RECURRENCE-ID are removed; the master and any other
        // components stay.
        cal.Root.Children.RemoveAll(c => c.Name == "VEVENT" && c.Get("RECURRENCE-ID") is not null);
    }

    /// The block between the first underscore separator line and the next one
    /// (or the end of the text), trimmed; empty when there is no separator.
    static string TeamsBlockOf(string description)
    {
        const string marker = "________________________________________________________________________________";
        // Ordinal search, so the underscore run must match exactly.
        var at = description.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0) return string.Empty;
        // mid is the first index after the opening marker; starting the second search there keeps
        // the same marker from being found again. Example: "A" + marker + " Join " + marker + "B"
        // gives "Join".
        var mid = at + marker.Length;
        var end = description.IndexOf(marker, mid, StringComparison.Ordinal);
        // If there is no closing marker, everything after the opening marker is used.
        return (end < 0 ? description[mid..] : description[mid..end]).Trim();
    }

    /// <summary>
    /// 8 random bytes from the cryptographic generator, rendered as 16 lowercase hex characters.
    /// </summary>
    static string NewNonce() =>
        Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));

    /// <summary>Baut eine <see cref="RecurrenceRule"/> aus dem flachen DTO – oder <c>null</c>
    /// bei ungültiger Basis. Teilmenge: DAILY/WEEKLY/MONTHLY/YEARLY,
    /// BYDAY (mit optionalem Vorzeichen-Offset), BYMONTHDAY, BYSETPOS,
    /// BYMONTH, UNTIL (inklusive Tagesende in der Event-Zeitzone) oder COUNT.</summary>
    static RecurrenceRule? BuildRule(CalendarRecurrenceDto dto, bool allDay, CalendarObject cal)
    {
        var freq = dto.Freq.Trim().ToUpperInvariant();
        // An unknown frequency rejects the whole rule. The interval is clamped, so 0 becomes 1 and
        // 5000 becomes 999.
        if (!RecurrenceRule.Frequencies.Contains(freq)) return null;
        var rule = new RecurrenceRule { Freq = freq, Interval = Math.Clamp(dto.Interval, 1, 999) };

        foreach (var entry in dto.ByDay ?? [])
        {
            // The last two characters are the weekday code and any prefix is a signed offset.
            // "-1FR" gives (-1, FR), "+9TU" gives (5, TU) after clamping, and "xxMO" gives (0, MO)
            // because the prefix does not parse.
            if (entry.Length < 2) continue;
            var day = RecurrenceRule.ParseDay(entry[^2..]);
            if (day is not { } d) continue;           // MO,TU,WE,...
            var offset = entry.Length > 2 && int.TryParse(entry[..^2], NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var o)
                ? Math.Clamp(o, -5, 5) : 0;
            rule.ByDay.Add((offset, d));
        }
        // Out-of-range values and zero are dropped, and duplicates are removed with the first
        // occurrence kept.
        rule.ByMonthDay = (dto.ByMonthDay ?? []).Where(x => x is >= -31 and <= 31 and not 0).Distinct().ToList();
        rule.BySetPos = (dto.BySetPos ?? []).Where(x => x is >= -5 and <= 5 and not 0).Distinct().ToList();
        rule.ByMonth = (dto.ByMonth ?? []).Where(x => x is >= 1 and <= 12).Distinct().ToList();

        // A positive Count wins over Until and is capped at 999. If Count is missing or zero and
        // Until is not exactly yyyy-MM-dd, neither is set and the rule has no end.
        if (dto.Count is > 0)
            rule.Count = Math.Min(dto.Count.Value, 999);
        else if (DateOnly.TryParseExact(dto.Until ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                     DateTimeStyles.None, out var until))
        {
            // The event's own zone comes from the master's TZID; UTC is used when there is none.
            var tz = cal.Master is { } m && cal.GetTzId(m) is { } id
                ? cal.Zones(id) : TimeZoneInfo.Utc;
            // UNTIL is inclusive: run to the end of the last day.
            rule.Until = allDay
                ? ICalDateTime.Date(until.ToDateTime(TimeOnly.MinValue))
                : ICalDateTime.Utc(ICalTimeZones.LocalToUtc(until.ToDateTime(new TimeOnly(23, 59, 59)), tz));
        }
        return rule;
    }

    /// <summary>Liefert das aktuelle ETag, wenn sich der Termin seit <paramref name="ifMatch"/>
    /// geändert hat, sonst <c>null</c>.</summary>
    public async Task<string?> ChangedSinceAsync(
        Principal user, string hrefName, string? ifMatch, string? calendarId, CancellationToken ct)
    {
        // Returns null (meaning "unchanged") when the calendar cannot be opened or the item no
        // longer exists. A null ifMatch against a non-empty ETag returns that ETag.
        var access = await OpenCalendarAsync(user, calendarId, ct).ConfigureAwait(false);
        if (access is null) return null;
        var item = await ResolveAsync(access.Col.Id, hrefName, null, ct).ConfigureAwait(false);
        return item is not null && !SameETag(item.ETag, ifMatch) ? item.ETag : null;
    }

    /// <summary>Löscht einen Termin, ein Vorkommen (<c>occurrence</c>) oder alle folgenden
    /// Vorkommen (<c>following</c>) und benachrichtigt Teilnehmer bzw. den Organisator.
    /// Ohne Benachrichtigung werden gebuchte Ressourcen trotzdem freigegeben.</summary>
    public async Task<(bool Deleted, int Notified)> DeleteAsync(
        Principal user, string hrefName, string? scope, DateTimeOffset? recurrenceId, bool notify,
        CalendarMailContext ctx, CancellationToken ct, string? calendarId = null)
    {
        var access = await OpenCalendarAsync(user, calendarId, ct).ConfigureAwait(false);
        if (access is null || !access.CanDelete) return (false, 0);
        var col = access.Col;
        var item = await ResolveAsync(col.Id, hrefName, null, ct).ConfigureAwait(false);
        if (item is null) return (false, 0);
        // On top of the calendar-wide CanDelete, a per-item rule checks the owner and rights.
        if (!SharedCalendarDav.MayDelete(user, access.Owner.Id, access.Rights, item)) return (false, 0);

        var cal = CalendarObject.Parse(item.RawData);
        // On a shared calendar the owner's addresses are added, so organizer and attendee matching
        // also recognises the owner.
        var me = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        if (access.Owner.Id != user.Id)
            me.UnionWith(await MyAddressesAsync(access.Owner, ct).ConfigureAwait(false));
        var calendarOwnerId = access.Owner.Id;
        var master = cal?.Master;
        var organizer = master is null ? null : CalendarEventFields.GetOrganizer(master);
        // An event with no organizer is treated as the user's own.
        var iAmOrganizer = !organizer.HasValue || me.Contains(organizer.Value.Item1);
        var s = (scope ?? "series").ToLowerInvariant();
        var notified = 0;

        // Partial deletion needs a parsed recurring event, a recurrence ID and one of the two
        // scopes. Anything else, including "occurrence" on a single event, deletes the whole item
        // below.
        if (cal is not null && master is not null && cal.IsRecurring && recurrenceId is { } rid
            && (s == "occurrence" || s == "following"))
        {
            // Attendees are read before the series is changed, from the occurrence override if
            // there is one.
            var people = CalendarEventFields.GetAttendees(cal.FindOverride(rid) ?? master);
            if (s == "occurrence")
                cal.AddExDate(rid);
            else
                cal.TruncateBefore(rid);
            // The sequence is raised only when the organizer changes an event that has attendees.
            if (iAmOrganizer && people.Count > 0)
                CalendarEventFields.SetSequence(master, CalendarEventFields.GetSequence(master) + 1);
            // The shortened series is stored before any mail goes out, and the item itself is
            // kept.
            await CalendarStore.SaveAsync(store, eventBus, col, calendarOwnerId, item, item.HrefName, cal, ct)
                .ConfigureAwait(false);

            // Even without notification, the organizer still informs booked resources: a cancel
            // for one occurrence, or an updated request for the truncated series.
            if (!notify && iAmOrganizer)
            {
                var resources = people.Where(a => a.IsResource).ToList();
                if (resources.Count > 0)
                    notified = s == "occurrence"
                        ? await mailer.SendCancelAsync(user, user.Name, cal, resources, rid, ctx, ct, null).ConfigureAwait(false)
                        : await mailer.SendRequestAsync(user, user.Name, cal, resources, true, ctx, ct, null, null).ConfigureAwait(false);
            }
            if (notify && people.Count > 0)
            {
                if (iAmOrganizer)
                {
                    notified = s == "occurrence"
                        ? await mailer.SendCancelAsync(user, user.Name, cal, people, rid, ctx, ct, null).ConfigureAwait(false)
                        : await mailer.SendRequestAsync(user, user.Name, cal, people, true, ctx, ct, null, null).ConfigureAwait(false);
                }
                else
                {
                    // As an attendee, the user declines the occurrence under the first of their
                    // addresses found among the attendees.
                    var mine = people.FirstOrDefault(a => me.Contains(a.Email));
                    if (mine is not null)
                    {
                        var occurrence = cal.GetOrCreateOverride(rid);
                        notified = await mailer.SendReplyAsync(user, mine.Email, cal, occurrence, "DECLINED", null, ctx, ct, null)
                            .ConfigureAwait(false) ? 1 : 0;
                    }
                }
            }
            // Reports success because the series was saved, even though nothing was removed from
            // the store.
            return (true, notified);
        }

        // When the whole item is deleted without notification, the organizer still cancels the
        // resources.
        if (!notify && cal is not null && master is not null && iAmOrganizer)
        {
            var resources = CalendarEventFields.GetAttendees(master).Where(a => a.IsResource).ToList();
            if (resources.Count > 0)
                notified = await mailer.SendCancelAsync(user, user.Name, cal, resources, null, ctx, ct, null)
                    .ConfigureAwait(false);
        }

        // Events carrying a booking ID send no cancel or decline here, even with notify set.
        var isBooking = master?.Get("X-EVRIBEX-BOOKING-ID") is not null;
        if (notify && !isBooking && cal is not null && master is not null)
        {
            var attendees = CalendarEventFields.GetAttendees(master);
            if (iAmOrganizer && attendees.Count > 0)
                notified = await mailer.SendCancelAsync(user, user.Name, cal, attendees, null, ctx, ct, null)
                    .ConfigureAwait(false);
            else if (!iAmOrganizer)
            {
                var mine = attendees.FirstOrDefault(a => me.Contains(a.Email));
                // An attendee who has already declined sends no second decline.
                if (mine is not null && mine.PartStat != "DECLINED")
                    notified = await mailer.SendReplyAsync(user, mine.Email, cal, master, "DECLINED", null, ctx, ct, null)
                        .ConfigureAwait(false) ? 1 : 0;
            }
        }

        // Mails are sent before deletion, so the notified count is returned even when the delete
        // fails. Only a successful delete publishes the change event.
        var deleted = await store.DeleteDavItemAsync(col.Id, item.HrefName, null, ct).ConfigureAwait(false);
        if (deleted)
            eventBus.Publish(new GroupwareChangedEvent(calendarOwnerId, DavCollectionKind.Calendar, col.Slug));
        return (deleted, notified);
    }

    /// <summary>Beantwortet eine Einladung (ACCEPTED/TENTATIVE/DECLINED) für den ganzen
    /// Termin oder ein einzelnes Vorkommen und schickt auf Wunsch die Antwort an den Organisator.</summary>
    public async Task<CalendarSaveResult> RespondAsync(
        Principal user, string hrefName, string partStat, string? comment, DateTimeOffset? recurrenceId,
        bool sendReply, CalendarMailContext ctx, CancellationToken ct)
    {
        var ps = partStat.Trim().ToUpperInvariant();
        // Unknown answers are rejected before any lookup, and the answer is compared in upper
        // case.
        if (!Answers.Contains(ps))
            return new CalendarSaveResult(false, "INVALID_ANSWER",
                "Answer must be ACCEPTED, TENTATIVE or DECLINED.", null, null, null);

        // Always works on the user's own calendar; there is no calendar ID parameter.
        var col = await CalendarAsync(user, ct).ConfigureAwait(false);
        var item = await ResolveAsync(col.Id, hrefName, null, ct).ConfigureAwait(false);
        var cal = item is null ? null : CalendarObject.Parse(item.RawData);
        if (cal?.Master is null)
            return new CalendarSaveResult(false, "NOT_FOUND", "Event not found.", null, null, null);

        var me = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        var master = cal.Master;
        // A recurrence ID on an event that does not recur is ignored and the master is answered
        // instead.
        var target = recurrenceId is { } rid && cal.IsRecurring ? cal.GetOrCreateOverride(rid) : master;
        // Searching the master as a fallback finds the user even when a newly created override has
        // no attendees yet.
        var mine = CalendarEventFields.GetAttendees(target).FirstOrDefault(a => me.Contains(a.Email))
                   ?? CalendarEventFields.GetAttendees(master).FirstOrDefault(a => me.Contains(a.Email));
        // An event without an organizer also counts as "not invited".
        if (mine is null || !CalendarEventFields.GetOrganizer(master).HasValue)
            return new CalendarSaveResult(false, "NOT_INVITED",
                "You are not an attendee of this event.", null, null, null);

        // If the user is not listed on the target, they are appended with the new status and RSVP
        // cleared.
        if (!CalendarEventFields.SetPartStat(target, mine.Email, ps, null))
            CalendarEventFields.SetAttendees(target,
                CalendarEventFields.GetAttendees(target).Append(mine with { PartStat = ps, Rsvp = false }));
        // An answer to the whole series applies to every overridden occurrence too.
        if (ReferenceEquals(target, master))
            foreach (var occurrence in cal.Overrides)
                CalendarEventFields.SetPartStat(occurrence, mine.Email, ps, null);

        // The answer also sets free/busy: TENTATIVE shows tentative, DECLINED shows free, and
        // ACCEPTED shows busy.
        CalendarEventFields.SetShowAs(target, ps switch
        {
            "TENTATIVE" => EventShowAs.Tentative,
            "DECLINED" => EventShowAs.Free,
            _ => EventShowAs.Busy,
        });
        // The answer is saved before replying. Because of the short-circuit, no mail is sent
        // without sendReply, and the count is 1 or 0.
        var saved = await CalendarStore.SaveAsync(store, eventBus, col, user.Id, item!, item!.HrefName, cal, ct)
            .ConfigureAwait(false);
        var replied = sendReply
            && await mailer.SendReplyAsync(user, mine.Email, cal, target, ps, comment, ctx, ct, null).ConfigureAwait(false);
        return new CalendarSaveResult(true, null, null, saved.HrefName, saved.Uid, saved.ETag, replied ? 1 : 0);
    }

    /// <summary>Liefert den Einladungslink eines Termins; nur für den Organisator.
    /// Mit <paramref name="reset"/> (oder beim ersten Mal) entsteht eine neue Nonce,
    /// womit ältere Links ungültig werden.</summary>
    public async Task<string?> GetInviteLinkAsync(
        Principal user, string hrefName, bool reset, string baseUrl, CancellationToken ct)
    {
        var col = await CalendarAsync(user, ct).ConfigureAwait(false);
        var item = await ResolveAsync(col.Id, hrefName, null, ct).ConfigureAwait(false);
        var cal = item is null ? null : CalendarObject.Parse(item.RawData);
        if (cal?.Master is null) return null;

        var me = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        var master = cal.Master;
        // Only an organizer who is someone else blocks the link; an event with no organizer is
        // allowed.
        if (CalendarEventFields.GetOrganizer(master) is { } organizer && !me.Contains(organizer.Item1))
            return null;

        var nonce = master.GetText("X-EVRIBEX-INVITE-NONCE");
        // The event is only rewritten when a nonce is created; otherwise the stored nonce is
        // reused.
        if (reset || nonce.Length == 0)
        {
            nonce = NewNonce();
            master.Set("X-EVRIBEX-INVITE-NONCE", nonce);
            // An event that had no organizer gets the current user as organizer along with the
            // nonce.
            if (!CalendarEventFields.GetOrganizer(master).HasValue)
                CalendarEventFields.SetOrganizer(master, user.Name, user.DisplayName);
            await CalendarStore.SaveAsync(store, eventBus, col, user.Id, item!, item!.HrefName, cal, ct)
                .ConfigureAwait(false);
        }
        // The token ties together the user, the event UID and the nonce, so a new nonce stops
        // older links from matching.
        var token = await mailer.CreateTokenAsync(user.Id, cal.Uid, null, nonce, ct).ConfigureAwait(false);
        return CalendarInvitationMailer.InviteUrl(baseUrl, token);
    }
}
