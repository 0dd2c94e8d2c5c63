using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Delivery;
using Evribex.Storage.Caching;
using System.Linq;
using System.Security.Cryptography;

namespace Evribex.Server.Services;

/// <summary>
/// Builds the iTIP REQUEST / CANCEL <see cref="MeetingMailPlan"/> for a calendar change and sends it
/// via <see cref="CalendarInvitationMailer"/>. The owner's own addresses (as returned by the calendar
/// service) are never treated as attendees to notify.
/// </summary>
public static class MeetingNotifications
{
    /// <summary>
    /// True if <paramref name="owner"/> is the event organiser for scheduling-side purposes — the cal
    /// doesn't pin an ORGANIZER, or the stored one matches one of the owner's addresses.
    /// </summary>
    public static async Task<bool> IsOrganizerAsync(
        CalendarService calendars,
        Principal owner,
        CalendarObject cal,
        CancellationToken ct)
    {
        var organizer = cal.Master is null ? null : CalendarEventFields.GetOrganizer(cal.Master);
        if (organizer is null)
        {
            return true; // no organiser stamped → owner is going to be the organiser
        }
        if (calendars is null)
        {
            // No calendar service — fall back to exact match.
            return organizer.Value.Email.Equals(owner.Name, StringComparison.OrdinalIgnoreCase);
        }
        var mine = await calendars.MyAddressesAsync(owner, ct);
        return mine.Contains(organizer.Value.Email.ToLowerInvariant());
    }

    /// <summary>
    /// Diffs <paramref name="before"/> → <paramref name="after"/> and builds the notification plan,
    /// or <c>null</c> when there is nothing to send. Stamps the owner as ORGANIZER when none is set,
    /// bumps SEQUENCE on a material change and ensures the master carries an invite nonce.
    /// </summary>
    public static async Task<MeetingMailPlan?> PlanAsync(
        CalendarService calendars,
        Principal owner,
        CalendarObject? before,
        CalendarObject after,
        DateTimeOffset? rid,
        CancellationToken ct)
    {
        if (after.Master is null)
        {
            return null;
        }

        // Edit one occurrence when rid names an existing override; otherwise edit the master, so
        // an unknown rid acts on the whole series.
        var target = (rid is { } r ? after.FindOverride(r) : null) ?? after.Master;
        // A new override has no counterpart in before, so it is compared with the old master
        // instead.
        var beforeTarget = before?.Master is null
            ? null
            : rid is { } r2
                ? before.FindOverride(r2) ?? before.Master
                : before.Master;

        var mine = await calendars.MyAddressesAsync(owner, ct);

        // The owner's own addresses are dropped from both sides and matched in lowercase, so the
        // owner never mails itself.
        var afterAttendees = CalendarEventFields.GetAttendees(target)
            .Where(a => !mine.Contains(a.Email.ToLowerInvariant()))
            .ToList();
        var beforeAttendees = (beforeTarget is null
                ? new List<CalendarAttendee>()
                : CalendarEventFields.GetAttendees(beforeTarget))
            .Where(a => !mine.Contains(a.Email.ToLowerInvariant()))
            .ToList();
        // This check runs before any stamping, so an event without guests never gets an ORGANIZER,
        // SEQUENCE bump or nonce.
        if (afterAttendees.Count == 0 && beforeAttendees.Count == 0)
        {
            return null;
        }

        // Only the organiser mails out — else every accepting attendee's client re-fires on the
        // attendee's own PUT. Checked against any of the owner's addresses, not the exact one.
        var organizerStamp = CalendarEventFields.GetOrganizer(after.Master!);
        if (organizerStamp is not null && !mine.Contains(organizerStamp.Value.Email.ToLowerInvariant()))
        {
            return null;
        }

        if (organizerStamp is null)
        {
            // This changes after in place, so the stored object now names the owner as organiser.
            CalendarEventFields.SetOrganizer(after.Master!, owner.Name.ToLowerInvariant(), owner.DisplayName);
        }

        var isNewMaster = before?.Master is null;
        // Only time, summary, location, description and the master's RRULE count as a material
        // change. Any other edit keeps SEQUENCE and mails only newly added guests.
        var meetingEquivalent = !isNewMaster
            && beforeTarget is not null
            && after.GetTimes(target) == before!.GetTimes(beforeTarget)
            && target.GetText("SUMMARY") == beforeTarget.GetText("SUMMARY")
            && target.GetText("LOCATION") == beforeTarget.GetText("LOCATION")
            && target.GetText("DESCRIPTION") == beforeTarget.GetText("DESCRIPTION")
            && (after.Master!.Get("RRULE")?.Value ?? string.Empty) == (before!.Master!.Get("RRULE")?.Value ?? string.Empty);

        if (!meetingEquivalent && !isNewMaster)
        {
            // Take the higher of the two stored values so SEQUENCE never goes backwards, even if
            // the client sent a stale one. For example, target 2 and before 3 gives 4.
            CalendarEventFields.SetSequence(target, Math.Max(
                CalendarEventFields.GetSequence(target),
                beforeTarget is null ? 0 : CalendarEventFields.GetSequence(beforeTarget)) + 1);
            // When an override is bumped, the master is raised to at least the same SEQUENCE.
            if (!ReferenceEquals(target, after.Master) && CalendarEventFields.GetSequence(after.Master!) < CalendarEventFields.GetSequence(target))
            {
                CalendarEventFields.SetSequence(after.Master!, CalendarEventFields.GetSequence(target));
            }
        }

        // Stamp an invite nonce on a meeting-equivalent save too, when the master lacks one, without
        // bumping SEQUENCE or re-mailing anyone.
        if (after.Master!.GetText("X-EVRIBEX-INVITE-NONCE").Length == 0)
        {
            // Uses 16 random bytes, written as 32 lowercase hex characters.
            after.Master!.Set("X-EVRIBEX-INVITE-NONCE", Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
        }

        // Guests are matched by email without regard to case, so a change only in capitals is
        // neither an add nor a remove.
        var beforeSet = beforeAttendees.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var afterSet = afterAttendees.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A material change re-invites every remaining guest. An equivalent save invites only
        // those who are new.
        var requests = (meetingEquivalent
                ? afterAttendees.Where(a => !beforeSet.Contains(a.Email))
                : afterAttendees)
            .ToList();
        // Removed guests get a cancel, whether or not the event itself changed.
        var cancels = beforeAttendees.Where(a => !afterSet.Contains(a.Email)).ToList();

        if (requests.Count == 0 && cancels.Count == 0)
        {
            return null;
        }

        // Focus is null for a master edit and carries the override otherwise. A first save is sent
        // as a new invite, not an update.
        return new MeetingMailPlan(
            Requests: requests,
            Cancels: cancels,
            IsUpdate: !isNewMaster,
            Focus: ReferenceEquals(target, after.Master) ? null : target,
            Rid: rid);
    }

    /// <summary>
    /// Sends the plan's invitation mail — requests to the plan's request recipients, cancels to the
    /// removed ones — tagged with the <paramref name="actingUser"/> when it differs from the owner.
    /// The sender stays the owner. No-op on an empty plan.
    /// </summary>
    public static async Task SendAsync(
        CalendarInvitationMailer mailer,
        Principal owner,
        CalendarObject cal,
        MeetingMailPlan plan,
        CalendarMailContext mailCtx,
        CancellationToken ct,
        Principal? actingUser = null)
    {
        // Null when the owner acts alone, so the mail carries no on-behalf-of tag.
        var actor = Delegate(owner, actingUser);
        if (plan.Requests.Count > 0)
        {
            await mailer.SendRequestAsync(
                owner,
                fromAddress: owner.Name.ToLowerInvariant(),
                cal,
                plan.Requests,
                isUpdate: plan.IsUpdate,
                mailCtx,
                ct,
                focus: plan.Focus,
                actor);
        }
        if (plan.Cancels.Count > 0)
        {
            await mailer.SendCancelAsync(
                owner,
                fromAddress: owner.Name.ToLowerInvariant(),
                cal,
                plan.Cancels,
                recurrenceIdUtc: plan.Rid,
                mailCtx,
                ct,
                actor);
        }
    }

    /// <summary>
    /// Notifies attendees with a METHOD:CANCEL when the organiser/owner removes the object — single
    /// object, an RRULE occurrence (RECURRENCE-ID), or an entire recurring series. No-op when the
    /// owner isn't the organiser, the object has no master, or there are no attendees to notify.
    /// </summary>
    public static async Task SendCancelOnDeleteAsync(
        CalendarService calendars,
        CalendarInvitationMailer mailer,
        Principal owner,
        CalendarObject cal,
        DateTimeOffset? rid,
        CalendarMailContext mailCtx,
        CancellationToken ct,
        Principal? actingUser = null)
    {
        var recipients = await CancelOnDeleteRecipientsAsync(calendars, owner, cal, rid, ct);
        if (recipients.Count == 0)
        {
            return;
        }
        await mailer.SendCancelAsync(
            owner,
            fromAddress: owner.Name.ToLowerInvariant(),
            cal,
            recipients,
            recurrenceIdUtc: rid,
            mailCtx,
            ct,
            Delegate(owner, actingUser));
    }

    /// <summary>
    /// The non-organiser, not-declined attendees of the object (or occurrence) being removed — the
    /// CANCEL recipients. Empty when the owner isn't the organiser or the object has no master.
    /// </summary>
    public static async Task<List<CalendarAttendee>> CancelOnDeleteRecipientsAsync(
        CalendarService calendars,
        Principal owner,
        CalendarObject cal,
        DateTimeOffset? rid,
        CancellationToken ct)
    {
        // IsOrganizerAsync also returns true when no ORGANIZER is stamped, so an unstamped event
        // still sends cancels.
        if (cal.Master is null || !await IsOrganizerAsync(calendars, owner, cal, ct))
        {
            return [];
        }

        // "Not me" = any of the owner's own addresses, not just the address of the object.
        var mine = await calendars.MyAddressesAsync(owner, ct);

        // The same override lookup as PlanAsync: a rid without an override cancels from the
        // master's guest list.
        var target = (rid is { } r ? cal.FindOverride(r) : null) ?? cal.Master;
        // Guests who already declined get no cancel.
        return CalendarEventFields.GetAttendees(target)
            .Where(a => !mine.Contains(a.Email.ToLowerInvariant())
                        && a.PartStat != "DECLINED")
            .ToList();
    }

    /// <summary>
    /// True when <paramref name="actingUser"/> may send invitation mail as <paramref name="owner"/>:
    /// always for the owner itself, otherwise as decided by the submission sender policy for the
    /// owner's address.
    /// </summary>
    /// <param name="store">Optional mail store handed to the submission sender policy.</param>
    public static async Task<bool> MaySendForOwnerAsync(IShareAccessResolver sharing, IMailStore? store, Principal actingUser, Principal owner, CancellationToken ct)
    {
        // The owner is matched by Id, so it never consults the sender policy.
        if (actingUser.Id == owner.Id)
        {
            return true;
        }

        // No cache is passed, so the policy decides afresh on each call.
        var policy = new SubmissionSenderPolicy(sharing, store, (HotPathCache?)null);
        return (await policy.AuthorizeAsync(actingUser, owner.Name, ct).ConfigureAwait(false)).Allowed;
    }

    /// <summary>The acting user when distinct from the owner — the "on behalf of" substitution.</summary>
    private static Principal? Delegate(Principal owner, Principal? actingUser)
        => actingUser is not null && actingUser.Id != owner.Id ? actingUser : null;
}
