using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

/// <summary>
/// CalDAV event management for the webmail calendar: resolving own, subscribed and shared calendars with their rights, listing the expanded
/// events of a timeframe (masking events that are private for another user) and opening single entries.
/// </summary>
public sealed partial class CalendarService(
    IMailStore store,
    IMailEventBus eventBus,
    CalendarInvitationMailer mailer,
    MicrosoftTeamsService teams,
    CalendarSettingsService settings,
    SharingService sharing,
    CalendarSubscriptionService subscriptions,
    DirectoryService directory,
    ILogger<CalendarService> logger,
    SplitDomainCoexistenceService? coexistence = null,
    IMeetingProviderRegistry? meetingProviders = null)
{
    /// <summary>Max size of an event attachment.</summary>
    public const long MaxAttachmentBytes = 10 * 1024 * 1024;

    /// <summary>A plain addr-spec (no display name) that MimeKit parses back to the identical address.</summary>
    public static bool IsPlainAddress(string email)
        => email.Length is > 2 and <= 254 && email.Contains('@')
           && !email.Any(char.IsWhiteSpace)
           && MimeKit.MailboxAddress.TryParse(email, out var mb)
           && string.Equals(mb.Address, email, StringComparison.OrdinalIgnoreCase);

    /// <summary>Location text Outlook writes for Teams meetings (German).</summary>
    private const string TeamsLocationDe = "Microsoft Teams-Besprechung";

    private static bool IsTeamsLocation(string location)
        // The core phrase translated into all UI languages — so a Teams booking is recognized regardless of the Outlook language that wrote/saved it.
        => location == TeamsLocationDe || location == "Microsoft Teams Meeting"
           || Localization.UiLanguages.Codes.Any(c => location == Localization.I18n.T(c, "server.teams.location"));

    // ---- resolution & visibility ------------------------------------

    private async Task<DavCollection> CalendarAsync(Principal user, CancellationToken ct)
    {
        // Self-healing: a long-lived store must not lack the calendar.
        await store.EnsureDefaultDavCollectionsAsync(user.Id, ct).ConfigureAwait(false);
        var col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        // EnsureDefaultDavCollectionsAsync must have created the "default" slug. Reaching this
        // throw means the store broke that rule.
        return col ?? throw new InvalidOperationException("Default calendar missing.");
    }

    public async Task<HashSet<string>> MyAddressesAsync(Principal user, CancellationToken ct)
    {
        var addrs = await store.ListAddressesAsync(user.Id, ct).ConfigureAwait(false);
        // All entries are lowercased and include the login name. Lookups with Contains must
        // therefore pass lowercased addresses.
        return addrs.Select(a => a.Address.ToLowerInvariant()).Append(user.Name.ToLowerInvariant()).ToHashSet();
    }

    // An iCalendar UID may contain the URI-hostile ':' — the href derived from it must be an opaque file name.
    private async Task<DavResourceItem?> ResolveAsync(Guid colId, string? hrefName, string? uid, CancellationToken ct)
    {
        // The href is unescaped and trimmed before the lookup. A soft-deleted match falls through
        // to the UID lookup instead of being returned.
        if (!string.IsNullOrWhiteSpace(hrefName) && (await store.GetDavItemByHrefAsync(colId, Uri.UnescapeDataString(hrefName).Trim(), ct).ConfigureAwait(false)) is { DeletedAtUtc: null } byHref)
            return byHref;
        // With no usable UID, an href miss returns null.
        return string.IsNullOrWhiteSpace(uid) ? null : await CalendarStore.FindByUidAsync(store, colId, uid, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// ':' and '@' become '-', and trailing dots are cut before ".ics" is added. For example,
    /// "abc@host:1" becomes "abc-host-1.ics", and "x." becomes "x.ics".
    /// </summary>
    private static string HrefFor(string uid)
        => string.Concat((new string(uid.Select(c => c is ':' or '@' ? '-' : c).ToArray())).TrimEnd('.'), ".ics");

    // ---- shared calendars ----------------------------------

    /// <summary>A calendar's identifier — the collection slug, namespaced by its owner so slugs stay unique across shared calendars.</summary>
    public static string CalendarIdOf(Guid ownerId, string slug) => $"{ownerId:N}:{slug}";

    /// <summary>Resolves a calendar identifier for an actor: their own calendars, subscribed calendars or folders shared with them.
    /// Returns the owner, the collection and the effective rights.</summary>
    public async Task<CalendarAccess?> OpenCalendarAsync(Principal actor, string? calendarId, CancellationToken ct)
    {
        Guid ownerId = actor.Id;
        string slug = "default";
        if (!string.IsNullOrWhiteSpace(calendarId))
        {
            var parts = calendarId.Split(':', 2);
            // The format is "<owner guid>:<slug>", split at the first colon, so the slug may
            // itself contain colons. Its length must be 1 to 64. A null or blank id means the
            // actor's "default" calendar.
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out ownerId) || parts[1].Length is 0 or > 64) return null;
            slug = parts[1];
        }

        if (ownerId == actor.Id)
        {
            await store.EnsureDefaultDavCollectionsAsync(actor.Id, ct).ConfigureAwait(false);
            var own = await store.GetDavCollectionBySlugAsync(actor.Id, DavCollectionKind.Calendar, slug, ct).ConfigureAwait(false);
            // A subscribed calendar is read-only for its owner too — every other own calendar gets full rights.
            var ownRights = CalendarSubscriptionService.IsSubscriptionSlug(slug)
                ? SharePermissions.Read : SharePermissions.All;
            // An own slug that does not exist yields null rather than being created.
            return own is null ? null : new CalendarAccess(actor, own, ownRights, CalendarIdOf(actor.Id, slug));
        }
        var rights = await sharing.GetEffectivePermissionsAsync(actor, ownerId, ShareResourceKind.Calendar, slug, ct).ConfigureAwait(false);
        // Subscribed calendars are read-only: write/manage rights never apply.
        if (CalendarSubscriptionService.IsSubscriptionSlug(slug)) rights &= SharePermissions.FreeBusy | SharePermissions.Read;
        // No rights and "not found" both give null, so callers cannot tell the two apart.
        if (rights == SharePermissions.None) return null;
        var owner = await store.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false);
        if (owner is null) return null;
        // This heals the owner's store too, so the shared default calendar exists before the
        // lookup.
        await store.EnsureDefaultDavCollectionsAsync(owner.Id, ct).ConfigureAwait(false);
        var col = await store.GetDavCollectionBySlugAsync(owner.Id, DavCollectionKind.Calendar, slug, ct).ConfigureAwait(false);
        return col is null ? null : new CalendarAccess(owner, col, rights, CalendarIdOf(owner.Id, slug));
    }

    // ---- listing ------------------------------------------------------

    /// <summary>Event list for the view (expanded) in the given timeframe. <paramref name="calendarId"/> selects one of the actor's own or shared
    /// calendars; events that are private for another user are masked (times visible, no title/details).</summary>
    public async Task<List<Dictionary<string, object?>>> ListAsync(Principal user, DateTimeOffset from, DateTimeOffset to, CancellationToken ct, string? calendarId = null)
    {
        var access = await OpenCalendarAsync(user, calendarId, ct).ConfigureAwait(false) ?? throw new UnauthorizedAccessException("No access to this calendar.");
        var own = access.Owner.Id == user.Id;
        var me = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        var items = await store.ListDavItemsAsync(access.Col.Id, includeDeleted: false, ct).ConfigureAwait(false);
        var list = new List<Dictionary<string, object?>>();
        foreach (var it in items)
        {
            // An item is skipped only when both its start and end are known and lie before the
            // range. Items with a missing start or end still go on to expansion.
            if (it.EndUtc is { } e && e < from && it.StartUtc is { } s0 && s0 < from) continue;
            if (it.StartUtc is { } s1 && s1 > to) continue;
            var parsed = CalendarObject.Parse(it.RawData);
            if (parsed?.Master is null) continue;
            // Each item yields at most 1500 occurrences inside the range.
            foreach (var occ in parsed.Expand(from, to, 1500))
            {
                // Events in the actor's own calendar are never masked. In someone else's calendar,
                // an event is hidden when the actor lacks read rights or the event is marked
                // private.
                var hidden = !own && (!access.CanRead || CalendarEventFields.IsPrivate(occ.Component));
                // Hidden events that are marked as free are not shown at all.
                if (hidden && CalendarEventFields.GetShowAs(occ.Component) == EventShowAs.Free) continue;
                // CanRead picks the mask: a reader only reaches here for a private event and sees
                // "private", while a free/busy-only viewer sees every event as "busy".
                var dto = hidden ? MaskedDto(it, occ, access.CanRead) : ToDto(it, parsed, occ, me);
                dto["calendarId"] = access.Id;
                // Masked entries are never editable, even with write rights.
                dto["canEdit"] = access.CanWrite && !hidden;
                if (CalendarSubscriptionService.IsSubscriptionSlug(access.Col.Slug)) dto["readOnly"] = true;
                list.Add(dto);
            }
        }
        // Both DTO builders set startUtc from the occurrence, and this cast relies on that value
        // being a DateTimeOffset.
        return list.OrderBy(r => (DateTimeOffset)r["startUtc"]!).ToList();
    }

    /// <summary>Placeholder for a hidden event: times only, everything else masked (as "private" or as "busy").</summary>
    private static Dictionary<string, object?> MaskedDto(DavResourceItem item, EventOccurrence occ, bool privateEvent) => new()
    {
        ["hrefName"] = item.HrefName, ["uid"] = item.Uid,
        ["key"] = occ.RecurrenceIdUtc is { } rid ? $"{item.HrefName}|{rid.UtcDateTime:yyyyMMddTHHmmssZ}" : item.HrefName,
        ["title"] = privateEvent ? "Privater Termin" : "Beschäftigt", ["masked"] = privateEvent ? "private" : "busy",
        ["location"] = "", ["description"] = "",
        ["allDay"] = occ.AllDay, ["startUtc"] = occ.StartUtc, ["endUtc"] = occ.EndUtc,
        ["showAs"] = CalendarEventFields.ShowAsKey(CalendarEventFields.GetShowAs(occ.Component)),
        ["isPrivate"] = privateEvent, ["categories"] = Array.Empty<string>(), ["attendees"] = Array.Empty<object>(),
        ["attachments"] = Array.Empty<object>(), ["recurring"] = false, ["isOrganizer"] = false
    };

    /// <summary>DTO of one occurrence for the view; <paramref name="me"/> holds the user's own addresses (see <see cref="MyAddressesAsync"/>).</summary>
    public Dictionary<string, object?> ToDto(DavResourceItem item, CalendarObject cal, EventOccurrence occ, HashSet<string> me)
    {
        // Callers must pass a calendar object that has a master. ListAsync skips items without
        // one.
        var master = cal.Master!;
        var h = occ.Component;
        // Organizer: the occurrence's ORGANIZER before the master's.
        static (string Email, string Name)? ReadOrganizer(ICalComponent e)
        {
            var o = CalendarEventFields.GetOrganizer(e);
            return o is null ? null : (o.Value.Email, o.Value.Name);
        }
        var organizer = ReadOrganizer(h) ?? ReadOrganizer(master);
        // An event without any ORGANIZER counts as the user's own, so myPartStat stays null.
        var isOrganizer = organizer is null || me.Contains(organizer.Value.Email);
        // Own reply status: the organizer has none.
        var att = CalendarEventFields.GetAttendees(h);
        // The first attendee matching any of the user's addresses supplies the reply status.
        var mine = att.FirstOrDefault(a => me.Contains(a.Email));
        var rule = RecurrenceRule.Parse(master.Get("RRULE")?.Value);
        var atts = CalendarEventFields.GetAttachments(h);
        var teamsUrl = CalendarEventFields.GetTeamsUrl(h);
        // An occurrence without its own Teams link inherits the master's.
        if (teamsUrl.Length == 0) teamsUrl = CalendarEventFields.GetTeamsUrl(master);
        var desc = h.GetText("DESCRIPTION");
        // travelMinutes keeps only positive durations, and the int cast truncates, so 90 seconds
        // becomes 1. rawIcs is sent only up to 64 * 1024 = 65,536 characters. The key adds the UTC
        // recurrence id to the href, so each expanded occurrence gets its own key.
        return new Dictionary<string, object?>
        {
            ["hrefName"] = item.HrefName, ["uid"] = item.Uid, ["etag"] = item.ETag,
            ["key"] = occ.RecurrenceIdUtc is { } rid ? $"{item.HrefName}|{rid.UtcDateTime:yyyyMMddTHHmmssZ}" : item.HrefName,
            ["title"] = h.GetText("SUMMARY") is { Length: > 0 } t ? t : "(Ohne Titel)",
            ["location"] = h.GetText("LOCATION"),
            ["description"] = CalendarEventFields.StripTeamsBlock(desc),
            ["url"] = h.GetText("URL"),
            ["travelMinutes"] = CalendarObject.TryParseDuration(h.GetText("X-APPLE-TRAVEL-DURATION"), out var tv) && tv > TimeSpan.Zero ? (int?)tv.TotalMinutes : null,
            ["allDay"] = occ.AllDay, ["startUtc"] = occ.StartUtc, ["endUtc"] = occ.EndUtc,
            ["timeZone"] = cal.GetTzId(h) ?? cal.GetTzId(master),
            ["recurring"] = rule is not null,
            ["recurrence"] = rule is null ? null : new
            {
                freq = rule.Freq, interval = rule.Interval,
                byDay = rule.ByDay.Select(d => $"{(d.ordinal != 0 ? d.ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")}{RecurrenceRule.DayCode(d.day)}").ToList(),
                byMonthDay = rule.ByMonthDay, bySetPos = rule.BySetPos, byMonth = rule.ByMonth, count = rule.Count,
                until = rule.Until?.ToUtc(cal.Zones).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                summaryDe = CalendarInvitationMailer.DescribeRecurrence(rule, "de"),
                summaryEn = CalendarInvitationMailer.DescribeRecurrence(rule, "en")
            },
            ["recurrenceId"] = occ.RecurrenceIdUtc,
            ["isException"] = occ.IsException,
            ["seriesStartUtc"] = rule is null ? null : (DateTimeOffset?)cal.GetTimes(master)?.Start,
            ["showAs"] = CalendarEventFields.ShowAsKey(CalendarEventFields.GetShowAs(h)),
            ["isPrivate"] = CalendarEventFields.IsPrivate(h), ["categories"] = CalendarEventFields.GetCategories(h),
            ["reminderMinutes"] = CalendarEventFields.GetReminderMinutes(h),
            ["status"] = h.GetText("STATUS").ToUpperInvariant(),
            ["organizer"] = organizer is { } org ? new { email = org.Email, name = org.Name } : null,
            ["isOrganizer"] = isOrganizer,
            ["attendees"] = att.Select(a => new { email = a.Email, name = a.Name, partstat = a.PartStat,
                kind = a.IsResource ? "resource" : a.IsOptional ? "optional" : "required" }).ToList(),
            ["myPartStat"] = isOrganizer ? null : (mine?.PartStat ?? "NEEDS-ACTION"),
            ["attachments"] = atts.Select((f, i) => new { index = i, fileName = f.FileName, contentType = f.ContentType, size = f.Size, url = f.Url }).ToList(),
            ["teams"] = teamsUrl.Length > 0 ? new { joinUrl = teamsUrl } : null,
            ["rawIcs"] = item.RawData is { Length: <= 64 * 1024 } rawIcs ? rawIcs : null
        };
    }

    /// <summary>A single calendar entry by href in the given calendar; someone else's private events are not returned.</summary>
    public async Task<DavResourceItem?> GetItemAsync(Principal user, string? hrefName, CancellationToken ct, string? calendarId = null)
    {
        var access = await OpenCalendarAsync(user, calendarId, ct).ConfigureAwait(false);
        // In someone else's calendar, free/busy-only rights are not enough to open a single entry.
        if (access is null || (access.Owner.Id != user.Id && !access.CanRead)) return null;
        // Lookup is by href only; no UID fallback is attempted.
        var item = await ResolveAsync(access.Col.Id, hrefName, null, ct).ConfigureAwait(false);
        // The item view only opens someone else's events when they are not private.
        if (item is not null && access.Owner.Id != user.Id
            && CalendarObject.Parse(item.RawData)?.Master is { } m && CalendarEventFields.IsPrivate(m))
            return null;
        // Privacy is judged on the master component only.
        return item;
    }
}
