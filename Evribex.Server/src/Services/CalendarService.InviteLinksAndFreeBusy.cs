/*
 * Resolves public invitation links and answers, and builds a free/busy view for several addresses.
 * Every link entry point (view, .ics, attachment, answer) first calls OpenInviteAsync, which maps
 * a token to the organizer, their default calendar, the stored item and its parsed event, and
 * returns null if any step fails. An answer edits the parsed event, saves it through
 * CalendarStore, and only then notifies the organizer; a failed notice is only logged.
 * FreeBusyAsync classifies each address, fills local busy slots through BusyAsync, and may replace
 * some "external" entries with slots fetched from a peer server, one request per domain.
 */
namespace Evribex.Server.Services;

using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Server.Localization;

/// <summary>Calendar working methods that are not part of CalDAV itself: public invitation view, attendee answer, free/busy.</summary>
public sealed partial class CalendarService
{
    /// <summary>Matches the token and returns the event carrying the matching nonce. The nonce lives in an X-
    /// property of the event.</summary>
    private async Task<(Principal Organizer, DavCollection Col, DavResourceItem Item, CalendarObject Cal, CalendarInviteToken Token)?>
        OpenInviteAsync(string token, CancellationToken ct)
    {
        // Every failed lookup below returns null alike, so a caller cannot tell an unknown token
        // from a missing event.
        var t = await mailer.ReadTokenAsync(token, ct).ConfigureAwait(false);
        if (t is null) return null;
        var organizer = await store.GetPrincipalByIdAsync(t.PrincipalId, ct).ConfigureAwait(false);
        if (organizer is null) return null;
        // Only the organizer's calendar with slug "default" is searched, so events kept in other
        // calendars cannot be opened by link.
        var col = await store.GetDavCollectionBySlugAsync(organizer.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        if (col is null) return null;
        var item = await CalendarStore.FindByUidAsync(store, col.Id, t.Uid, ct).ConfigureAwait(false);
        if (item is null) return null;
        var cal = CalendarObject.Parse(item.RawData);
        if (cal?.Master is null) return null;
        // The token's nonce must equal the event's X-EVRIBEX-INVITE-NONCE exactly (ordinal,
        // case-sensitive); once that property is changed or removed, tokens carrying the old nonce
        // stop resolving.
        if (!string.Equals(cal.Master.GetText("X-EVRIBEX-INVITE-NONCE"), t.Nonce, StringComparison.Ordinal)) return null;
        return (organizer, col, item, cal, t);
    }

    public async Task<CalendarInviteView?> GetInviteViewAsync(string token, CancellationToken ct, string lang = "de")
    {
        var found = await OpenInviteAsync(token, ct).ConfigureAwait(false);
        if (found is not { } f) return null;
        var (organizer, _, _, cal, inviteToken) = f;
        var c = cal.Master;
        var (start, end, allDay) = cal.GetTimes(c)!.Value;
        var org = CalendarEventFields.GetOrganizer(c);
        var attendees = CalendarEventFields.GetAttendees(c);
        var myMail = inviteToken.Attendee;
        // The status stays empty when the token names no attendee or that address is not on the
        // list; the address match uses ==, so it is case-sensitive.
        var status = myMail is null
            ? string.Empty
            : attendees.FirstOrDefault(a => a.Email == myMail)?.PartStat ?? string.Empty;
        // The index is taken before empty attachments are dropped, so it keeps the position in the
        // full list that GetInviteAttachmentAsync expects: sizes [0, 200] yield a single entry
        // with index 1.
        var attachments = CalendarEventFields.GetAttachments(c)
            .Select((a, i) => (i, a.FileName, a.Size))
            .Where(a => a.Size > 0)
            .ToList();
        // The attendee list is exposed only to attendee-bound tokens; organizer name and email
        // fall back to the principal's DisplayName and Name when ORGANIZER lacks them, and a
        // missing TZID gets a fixed default zone.
        return new CalendarInviteView(
            Title: c.GetText("SUMMARY"),
            Start: start,
            End: end,
            AllDay: allDay,
            TimeZone: cal.GetTzId(c) ?? "Europe/Berlin",
            Location: c.GetText("LOCATION"),
            Description: CalendarEventFields.StripTeamsBlock(c.GetText("DESCRIPTION")),
            OrganizerName: org?.Name is { Length: > 0 } orgName ? orgName : organizer.DisplayName,
            OrganizerEmail: org?.Email ?? organizer.Name,
            TeamsUrl: CalendarEventFields.GetTeamsUrl(c),
            Recurrence: CalendarInvitationMailer.DescribeRecurrence(RecurrenceRule.Parse(c.Get("RRULE")?.Value), lang),
            Attendees: myMail is null ? [] : attendees,
            AttendeeEmail: myMail,
            MyPartStat: status,
            Files: attachments,
            Cancelled: c.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The invitation as .ics for calendar clients. PUBLISH rather than REQUEST, so that accepting
    /// on a mail provider's internal page cannot trigger a second organizer action.</summary>
    public async Task<string?> GetInviteIcsAsync(string token, CancellationToken ct)
    {
        var found = await OpenInviteAsync(token, ct).ConfigureAwait(false);
        if (found is not { } f) return null;
        // Only the exact text "METHOD:REQUEST" followed by CRLF is rewritten; any other form of
        // that line passes through unchanged.
        return ITipMessages.BuildRequest(f.Cal, "-//garnonia GmbH//evribex Calendar 1.3//DE")
            .Replace("METHOD:REQUEST\r\n", "METHOD:PUBLISH\r\n", StringComparison.Ordinal);
    }

    /// <summary>Only attachments that actually still carry data answer.</summary>
    public async Task<CalendarAttachment?> GetInviteAttachmentAsync(string token, int index, CancellationToken ct)
    {
        var found = await OpenInviteAsync(token, ct).ConfigureAwait(false);
        // A failed token gives a null list, which the check below turns into a null result.
        var atts = found?.Cal.Master is { } c ? CalendarEventFields.GetAttachments(c) : null;
        // The index counts positions in the unfiltered attachment list, matching the Files indexes
        // of the view; an in-range entry without Data still returns null.
        return atts is not null && index >= 0 && index < atts.Count && atts[index].Data is not null ? atts[index] : null;
    }

    /// <summary>Answer given through the invitation link. A token bound to an attendee answers for that attendee;
    /// a token without one adds the given address to the attendee list, without RSVP, and answers for it.</summary>
    public async Task<(bool Ok, string Message)> AnswerInviteLinkAsync(
        string token, string partStat, string name, string email, string? comment, CalendarMailContext ctx, CancellationToken ct)
    {
        // The answer is normalized before lookup, so " accepted " becomes "ACCEPTED" and is
        // checked against Answers.
        var ps = partStat.Trim().ToUpperInvariant();
        // Validation comes before OpenInviteAsync, so a bad answer value costs no store access.
        if (!Answers.Contains(ps)) return (false, I18n.T(ctx.Lang, "server.calendar.invalidAnswer"));

        var opened = await OpenInviteAsync(token, ct).ConfigureAwait(false);
        if (opened is not { } found) return (false, I18n.T(ctx.Lang, "server.calendar.invitationExpired"));
        var (organizer, col, item, cal, invite) = found;
        var c = cal.Master;
        string who;
        if (invite.Attendee is not null)
        {
            var attendeeEmail = invite.Attendee;
            // A bound token only answers for an address already on the master's attendee list; the
            // match is exact and case-sensitive.
            var att = CalendarEventFields.GetAttendees(c).FirstOrDefault(x => x.Email == attendeeEmail);
            if (att is null) return (false, I18n.T(ctx.Lang, "server.calendar.notOnAttendeeList"));
            who = att.Name.Length > 0 ? att.Name : att.Email;
        }
        else
        {
            // The address is trimmed and lowercased; the same normalization is repeated for
            // SetPartStat below so both refer to the same attendee.
            var mail = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (!IsPlainAddress(mail)) return (false, I18n.T(ctx.Lang, "server.calendar.invalidEmail"));
            var displayName = (name ?? string.Empty).Trim();
            // Display names longer than 120 characters are cut to the first 120.
            if (displayName.Length > 120) displayName = displayName[..120];

            var list = CalendarEventFields.GetAttendees(c);
            // An address already present is not added again; only its PARTSTAT is updated below,
            // so the 500 limit applies to new additions only.
            if (list.All(x => x.Email != mail))
            {
                if (list.Count >= 500)
                    return (false, I18n.T(ctx.Lang, "server.calendar.attendeeListFull"));
                // The new attendee gets the answer right away, role REQ-PARTICIPANT and RSVP
                // false.
                CalendarEventFields.SetAttendees(c, list.Append(new CalendarAttendee(mail, displayName, ps, "REQ-PARTICIPANT", false)));
                // An event without ORGANIZER gets the token's principal as organizer, so the added
                // attendee has someone to answer to.
                if (CalendarEventFields.GetOrganizer(c) is null)
                    CalendarEventFields.SetOrganizer(c, organizer.Name, organizer.DisplayName);
            }
            who = displayName.Length > 0 ? displayName + " <" + mail + ">" : mail;
        }
        // A bound token's address is passed as stored, without lowercasing, while the link path
        // uses the normalized form.
        CalendarEventFields.SetPartStat(c, invite.Attendee ?? email!.Trim().ToLowerInvariant(), ps);
        // The change must not vanish behind a recurring series: every override carries its own attendees.
        foreach (var ov in cal.Overrides)
            CalendarEventFields.SetPartStat(ov, invite.Attendee ?? email!.Trim().ToLowerInvariant(), ps);

        // The answer is saved before notifying, so a failing notice cannot lose it.
        await CalendarStore.SaveAsync(store, eventBus, col, organizer.Id, item, item.HrefName, cal, ct).ConfigureAwait(false);
        // A notice failure is logged and the call still reports success; cancellation is not
        // caught and propagates.
        try
        {
            await mailer.NotifyOrganizerAsync(organizer, c.GetText("SUMMARY"), who, ps, comment, ctx, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "Organizer notice for {Uid} failed.", cal.Uid);
        }
        return (true, I18n.T(ctx.Lang, "server.calendar.answerSaved", new { verb = CalendarInvitationMailer.AnswerVerb(ps, ctx.Lang) }));
    }

    /// <summary>Free/busy for several people at once. Busy-time only, by whatever scope the tenant allows.</summary>
    public async Task<object> FreeBusyAsync(
        Principal user, IReadOnlyList<string> emails, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // An empty or reversed range becomes one day from the start, and longer ranges are capped:
        // a 90-day request is cut to 42 days.
        if (to <= from) to = from.AddDays(1);
        if (to - from > TimeSpan.FromDays(42)) to = from.AddDays(42);
        var scope = settings.Current.FreeBusyScope;
        var people = new List<object>();
        // Both maps are created only when the first unknown address needs them.
        Dictionary<string, MailDomain?>? domainLookupCache = null;
        Dictionary<string, List<(int Index, string Raw)>>? remoteCandidatesByDomain = null;
        foreach (var raw in emails.Select(e => e.Trim().ToLowerInvariant()).Where(e => e.Contains('@')).Distinct().Take(40))
        {
            var target = await store.GetPrincipalByAddressAsync(raw, ct).ConfigureAwait(false);
            var self = target is not null && target.Id == user.Id;
            // A room is not visible to people who may not look at its calendar.
            var status = target is null
                ? "external"
                : self
                    ? "ok"
                    : target.TenantId != user.TenantId
                        ? "external"
                        : RoomService.IsResource(target)
                            ? await directory.EvaluateResourceAsync(user, target, ct).ConfigureAwait(false) is { IsLegacy: false, CanSee: false }
                                ? "external"
                                : "ok"
                            : scope == "off"
                                ? "disabled"
                                : scope == "domain" && target.DomainId != user.DomainId
                                    ? "external"
                                    : "ok";
            if (status != "ok" || target is null)
            {
                // In split-domain mode, an unknown address in an active domain of the user's tenant is
                // asked of the peer server before it stays "external".
                var idx = people.Count;
                // The list position is recorded so a later remote result can replace this entry in
                // place and keep the request order.
                people.Add(new { address = raw, name = "", status, slots = Array.Empty<object>() });
                // Only addresses with no local principal, never other-tenant ones, are forwarded,
                // and only when coexistence exists and scope is not "off".
                if (target is null && coexistence is not null && scope != "off")
                {
                    var at = raw.LastIndexOf('@');
                    // Both a non-empty local part and a non-empty domain are required.
                    if (at > 0 && at < raw.Length - 1)
                    {
                        var domName = raw[(at + 1)..];
                        domainLookupCache ??= new(StringComparer.OrdinalIgnoreCase);
                        // Null lookups are cached as well, so an unknown domain is queried only
                        // once per call.
                        if (!domainLookupCache.TryGetValue(domName, out var d))
                        {
                            d = await store.GetDomainByNameAsync(domName, ct).ConfigureAwait(false);
                            domainLookupCache[domName] = d;
                        }
                        // The domain must be active, belong to the user's tenant and, with scope
                        // "domain", be the user's own domain.
                        if (d is not null && d.IsActive && d.TenantId == user.TenantId && (scope != "domain" || d.Id == user.DomainId))
                        {
                            remoteCandidatesByDomain ??= new(StringComparer.OrdinalIgnoreCase);
                            // Batches are keyed by the stored domain name, case-insensitively, so
                            // differently cased spellings share one request.
                            if (!remoteCandidatesByDomain.TryGetValue(d.Name, out var batch))
                            {
                                batch = [];
                                remoteCandidatesByDomain[d.Name] = batch;
                            }
                            batch.Add((idx, raw));
                        }
                    }
                }
                continue;
            }
            people.Add(new { address = raw, name = target.DisplayName, status, slots = await BusyAsync(target, from, to, ct).ConfigureAwait(false) });
        }
        if (coexistence is not null && remoteCandidatesByDomain is not null && remoteCandidatesByDomain.Count > 0)
        {
            foreach (var (domain, batch) in remoteCandidatesByDomain)
            {
                try
                {
                    var remote = await coexistence.QueryRemoteFreeBusyAsync(domain, [.. batch.Select(x => x.Raw)], from, to, ct).ConfigureAwait(false);
                    // Should the remote list repeat an email, ToDictionary throws, and the catch
                    // keeps the local entries for that whole domain.
                    var remoteByEmail = remote.People.ToDictionary(rp => rp.Email, StringComparer.OrdinalIgnoreCase);
                    foreach (var (idx, raw) in batch)
                    {
                        // Addresses missing from the reply or not reported "ok" keep their local
                        // "external" entry.
                        if (!remoteByEmail.TryGetValue(raw, out var rp) || !string.Equals(rp.Status, "ok", StringComparison.OrdinalIgnoreCase))
                            continue;
                        List<object> slots = [.. rp.Slots.Select(s => new { startUtc = s.StartUtc, endUtc = s.EndUtc, allDay = s.AllDay, status = s.Status })];
                        // The replacement keeps the address but has an empty name, since no local
                        // principal exists.
                        people[idx] = new { address = raw, name = "", status = "ok", slots };
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    logger.LogWarning(e, "Split-domain remote Free/Busy lookup for domain {Domain} failed; falling back to local view.", domain);
                }
            }
        }
        // With scope "off", enabled is false, yet one's own entry still carries slots.
        return new
        {
            enabled = scope != "off",
            scope = scope,
            from,
            to,
            people,
        };
    }

    /// <summary>Busy slots from one principal's default calendar. Free, cancelled and declined events are
    /// left out.</summary>
    private async Task<List<object>> BusyAsync(Principal p, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // A principal without a default calendar shows no busy time.
        var col = await store.GetDavCollectionBySlugAsync(p.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        if (col is null) return [];
        // All the principal's addresses are needed to recognize their own attendee entry in each
        // event.
        var mine = await MyAddressesAsync(p, ct).ConfigureAwait(false);
        var busy = new List<object>();
        foreach (var it in await store.ListDavItemsAsync(col.Id, false, ct).ConfigureAwait(false))
        {
            // Stored bounds prefilter items before parsing; a null bound never skips, and an item
            // ending exactly at from is kept.
            if (it.StartUtc is { } s && s > to) continue;
            if (it.EndUtc is { } e && e < from) continue;
            var cal = CalendarObject.Parse(it.RawData);
            if (cal?.Master is null) continue;
            // Expansion is capped at 500 occurrences per item, so longer series within the range
            // show only those.
            foreach (var occ in cal.Expand(from, to, 500))
            {
                var c = occ.Component;
                var showAs = CalendarEventFields.GetShowAs(c);
                if (showAs == EventShowAs.Free) continue;
                if (c.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;
                // The first attendee entry matching any of the principal's addresses decides; only
                // DECLINED is left out, so tentative answers stay busy.
                var mineHere = CalendarEventFields.GetAttendees(c).FirstOrDefault(a => mine.Contains(a.Email));
                if (mineHere is not null && mineHere.PartStat == "DECLINED") continue;
                busy.Add(new { startUtc = occ.StartUtc, endUtc = occ.EndUtc, allDay = occ.AllDay, status = CalendarEventFields.ShowAsKey(showAs) });
            }
        }
        return busy;
    }

    /// <summary>UID of the vacation appointment kept on a user's calendar.</summary>
    private static string VacationUid(Principal user) => $"vacation-{user.Id:N}@evribex";

    /// <summary>Whether the user's calendar still holds the vacation appointment and it is not deleted.</summary>
    public async Task<bool> HasVacationEntryAsync(Principal user, CancellationToken ct)
    {
        var cal = await CalendarAsync(user, ct).ConfigureAwait(false);
        // The appointment is looked up by the href it is written to.
        var h = await store.GetDavItemByHrefAsync(cal.Id, $"vacation-{user.Id:N}.ics", ct).ConfigureAwait(false);
        // A row marked deleted through DeletedAtUtc counts as absent.
        return h is not null && h.DeletedAtUtc is null;
    }
}
