/*
 * Keeps one out-of-office event per user in that user's calendar, and applies meeting invitations
 * and cancellations that arrive as mail. Each public method first resolves the user's calendar
 * collection through CalendarAsync and finds the stored item by a fixed href or by UID. Saves go
 * through CalendarStore.SaveAsync. Direct deletes publish a GroupwareChangedEvent themselves, but
 * only when the store reports that something was removed. An invitation answer merges the incoming
 * REQUEST into any local copy, then sets the user's participation status and free/busy display,
 * and can send a REPLY through the mailer.
 */
using MimeKit;
using Evribex.Protocols.Calendar;
using Evribex.Server.Localization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

/// <summary>
/// Calendar business logic on top of <see cref="CalendarStore"/>: per-
/// collection access (owner or shared rights), out-of-office sync,
/// message-based invitations (answer/cancel from the message), and
/// iTIP replies over <see cref="CalendarInvitationMailer"/>.
/// </summary>
public sealed partial class CalendarService
{
    /// <summary>
    /// Pairs an owner and a collection with the rights the caller holds on it.
    /// </summary>
    public sealed record CalendarAccess(Principal Owner, DavCollection Col, SharePermissions Rights, string Id)
    {
        public bool CanRead => Rights.HasFlag(SharePermissions.Read);
        public bool CanWrite => Rights.HasFlag(SharePermissions.Write);
        /// <summary>
        /// Write implies delete, so a caller with only Write can still delete.
        /// </summary>
        public bool CanDelete => Rights.HasFlag(SharePermissions.Delete) || CanWrite;
    }
    /// <summary>
    /// Disabled, a missing bound, or an end not after the start all lead to deletion. For example,
    /// a start and end both at 10:00 removes the event instead of saving an empty range.
    /// </summary>
    public async Task SyncVacationAsync(Principal user, bool enabled, DateTimeOffset? startUtc, DateTimeOffset? endUtc, string subject, string lang, CancellationToken ct)
    {
        var col = await CalendarAsync(user, ct).ConfigureAwait(false);
        // The href comes from the user Id alone, so each user has exactly one vacation item and
        // every sync overwrites it.
        string href = $"vacation-{user.Id:N}.ics";
        var existing = await store.GetDavItemByHrefAsync(col.Id, href, ct).ConfigureAwait(false);
        // A soft-deleted item counts as absent, so its tombstoned data is never parsed and the
        // save acts as a fresh create.
        if (existing?.DeletedAtUtc != null)
        {
            existing = null;
        }
        if (!enabled || startUtc == null || endUtc == null || endUtc <= startUtc)
        {
            // Delete is attempted only when a live item exists, and the change event fires only if
            // the store confirms the removal.
            bool deleted = existing != null && await store.DeleteDavItemAsync(col.Id, href, null, ct).ConfigureAwait(false);
            if (deleted)
            {
                eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Calendar, col.Slug));
            }
            return;
        }
        // Parsing the existing object keeps any properties not set below, and a new object is
        // built only when there is none.
        var cal = existing == null ? null : CalendarObject.Parse(existing.RawData);
        cal ??= CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");
        var master = cal.EnsureMaster(VacationUid(user));
        cal.SetTimes(master, startUtc!.Value, endUtc!.Value, false, null);
        master.SetText("SUMMARY", string.IsNullOrWhiteSpace(subject) ? I18n.T(lang, "server.calendar.outOfOffice") : subject.Trim());
        CalendarEventFields.SetShowAs(master, EventShowAs.OutOfOffice);
        CalendarEventFields.SetCategories(master, [I18n.T(lang, "server.calendar.outOfOffice")]);
        // DTSTAMP is reset to the current time on every sync.
        master.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
        await CalendarStore.SaveAsync(store, eventBus, col, user.Id, existing, href, cal, ct).ConfigureAwait(false);
    }

    // ---- message-based meeting invitations -------------------------------
    private static readonly string[] Answers = ["ACCEPTED", "TENTATIVE", "DECLINED"];

    /// <summary>
    /// Answers a message-attached invitation: the local copy is updated with
    /// the answer (or removed when declined); the organizer gets a REPLY
    /// when requested.
    /// </summary>
    public async Task<CalendarSaveResult> AnswerMessageInviteAsync(Principal user, MimeMessage mime, string partStat, string? comment, bool sendReply, CalendarMailContext ctx, CancellationToken ct)
    {
        // The answer is trimmed and upper-cased, so " accepted" is valid, while an empty string
        // fails the check below.
        string ps = partStat.Trim().ToUpperInvariant();
        if (!Array.Exists(Answers, s => s == ps))
        {
            return new CalendarSaveResult(false, "INVALID_ANSWER", "Answer must be ACCEPTED, TENTATIVE or DECLINED.", null, null, null, 0, 0, null);
        }
        string? part = CalendarStore.FindCalendarPart(mime);
        // Only a REQUEST is answerable. A REPLY or CANCEL attachment is reported as not an
        // invitation.
        if (part == null || ITipMessages.Parse(part) is not { } parsed || parsed.Item1 != "REQUEST")
        {
            return new CalendarSaveResult(false, "NOT_AN_INVITATION", "This message is not a meeting invitation.", null, null, null, 0, 0, null);
        }
        var inc = parsed.Item2;
        var me = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        var col = await CalendarAsync(user, ct).ConfigureAwait(false);
        var existing = await CalendarStore.FindByUidAsync(store, col.Id, inc.Uid, ct).ConfigureAwait(false);
        var have = existing == null ? null : CalendarObject.Parse(existing.RawData);
        var first = inc.Events.First();
        // Takes the first attendee, across all components, whose address belongs to the user. If
        // the user is not listed at all, it falls back to the lower-cased user name.
        string myEmail = inc.Events.SelectMany(CalendarEventFields.GetAttendees).FirstOrDefault(a => me.Contains(a.Email))?.Email
            ?? user.Name.ToLowerInvariant();
        // Stops a message from a different organizer from rewriting a local meeting that shares
        // the UID.
        if (!CalendarStore.SameOrganizer(have, inc))
        {
            return new CalendarSaveResult(false, "ORGANIZER_MISMATCH", "This invitation comes from a different organizer than the meeting in your calendar.", null, null, null, 0, 0, null);
        }
        var cal = CalendarStore.MergeRequest(have, inc);
        foreach (var comp in cal.Events)
        {
            // If the user is missing as an attendee, they are appended as a required individual
            // participant, but only on the master. Overrides are left unchanged.
            if (!CalendarEventFields.SetPartStat(comp, myEmail, ps) && ReferenceEquals(comp, cal.Master))
            {
                CalendarEventFields.SetAttendees(comp,
                    CalendarEventFields.GetAttendees(comp).Append(
                        new CalendarAttendee(myEmail, user.DisplayName, ps, "REQ-PARTICIPANT", false, "INDIVIDUAL")));
            }
            // TENTATIVE shows as Tentative and DECLINED as Free. ACCEPTED follows the organizer's
            // intended status, with anything unknown shown as busy; for example, OOF shows as oof.
            CalendarEventFields.SetShowAs(comp, ps == "TENTATIVE" ? EventShowAs.Tentative
                : ps == "DECLINED" ? EventShowAs.Free
                    : CalendarEventFields.ParseShowAs(comp.GetText("X-MICROSOFT-CDO-INTENDEDSTATUS") switch
                    {
                        "OOF" => "oof",
                        "FREE" => "free",
                        "TENTATIVE" => "tentative",
                        "WORKINGELSEWHERE" => "workingElsewhere",
                        _ => "busy"
                    }));
        }
        // On decline this keeps the old item, so the result still reports its href, or null when
        // there was no local copy.
        DavResourceItem? saved = existing;
        if (ps == "DECLINED")
        {
            // Withdraw: delete the local copy.
            if (existing != null
                && await store.DeleteDavItemAsync(col.Id, existing.HrefName, null, ct).ConfigureAwait(false))
            {
                eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Calendar, col.Slug));
            }
        }
        else
        {
            // New items get an href derived from the merged UID.
            saved = await CalendarStore.SaveAsync(store, eventBus, col, user.Id, existing,
                existing?.HrefName ?? HrefFor(cal.Uid), cal, ct).ConfigureAwait(false);
        }
        // A reply is still sent after a decline. If the merged object has no master, the first
        // incoming event stands in for it.
        bool replied = sendReply && await mailer.SendReplyAsync(user, myEmail, cal, cal.Master ?? first, ps, comment, ctx, ct).ConfigureAwait(false);
        return new CalendarSaveResult(true, null, null, saved?.HrefName, cal.Uid, null, replied ? 1 : 0, 0, null);
    }

    /// <summary>
    /// Applies an incoming CANCEL: withdraws the message's occurrences from the
    /// local copy (EXDATE when it is a series), or drops the event outright
    /// otherwise. Only the organizer may cancel. Returns whether something
    /// changed.
    /// </summary>
    public async Task<bool> ApplyMessageCancelAsync(Principal user, MimeMessage mime, CancellationToken ct)
    {
        string? part = CalendarStore.FindCalendarPart(mime);
        // Only a CANCEL is handled. Any other message returns false without touching the store.
        if (part == null || ITipMessages.Parse(part) is not { } itip || itip.Item1 != "CANCEL")
        {
            return false;
        }
        var col = await CalendarAsync(user, ct).ConfigureAwait(false);
        var existing = await CalendarStore.FindByUidAsync(store, col.Id, itip.Item2.Uid, ct).ConfigureAwait(false);
        // A cancel needs a parsable local copy with a master to compare organizers against.
        if (existing == null || CalendarObject.Parse(existing.RawData) is not { Master: not null } cal)
        {
            return false;
        }
        // Only the organizer may cancel: the message's sender must be the
        // organizer of the local copy.
        var sender = mime.From.Mailboxes.Concat(mime.Sender is { } sd ? new[] { sd } : [])
            .Select(m => m.Address.ToLowerInvariant()).ToHashSet();
        // The sender set holds the lower-cased From addresses plus Sender. A missing organizer
        // also rejects the cancel.
        if (CalendarEventFields.GetOrganizer(cal.Master) is not (var orgAddr, _)
            || !sender.Contains(orgAddr))
        {
            return false;
        }
        // Collects the RECURRENCE-ID of each cancelled component, skipping components that have
        // none.
        var recIds = itip.Item2.Events.Select(e => ICalDateTime.FromProperty(e.Get("RECURRENCE-ID"))).Where(r => r != null).ToList();
        // Instance cancels on a series become EXDATEs converted to UTC with the message's time
        // zones. Anything else deletes the whole item.
        if (recIds.Count > 0 && cal.IsRecurring)
        {
            foreach (var rid in recIds)
            {
                cal.AddExDate(rid!.Value.ToUtc(itip.Item2.Zones));
            }
            await CalendarStore.SaveAsync(store, eventBus, col, user.Id, existing, existing.HrefName, cal, ct).ConfigureAwait(false);
            return true;
        }
        // True only when the store actually removed the item.
        bool gone = await store.DeleteDavItemAsync(col.Id, existing.HrefName, null, ct).ConfigureAwait(false);
        if (gone)
        {
            eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Calendar, col.Slug));
        }
        return gone;
    }
}
