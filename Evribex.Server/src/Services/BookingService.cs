/*
 * Runs public booking pages. Host profiles with their event types, and the bookings made on them,
 * are held in memory and mirrored to two JSON files. Free slots come from each staff member's
 * schedule and calendar, and a guest request becomes an event in the host's default calendar plus
 * notification mails. A booking passes the rate limits, a signed form token and guest validation.
 * Then, under a single booking lock, it gets an availability re-check, the calendar write and the
 * record write; the mails go out after the lock is released. Guests later reschedule or cancel
 * through a signed manage token built from the booking id and a per-booking nonce. Maintenance
 * sends reminders, drops records more than 400 days old and prunes rate counters, and calendar
 * reconciliation cancels bookings whose host event has been deleted.
 */
using MimeKit;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Evribex.Protocols.Booking;
using Evribex.Protocols.Calendar;
using Evribex.Server.Localization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Calendly-style booking pages, Teams meeting creation, and booking management by guests
/// (website + signed link in the confirmation mail).
///
/// The booking profiles and the bookings are kept in JSON files under the data directory; each
/// booking is also a full calendar event in the host's "default" calendar collection. The guest
/// never gets an account: the mails carry a signed manage link, and the event carries the guest
/// as an attendee (iTIP).
/// </summary>
public sealed class BookingService
{
    /// <summary>
    /// IsValidSlug refuses these words as profile slugs. "manage" matters because manage links take
    /// the form /book/manage/{token} while booking pages take the form /book/{slug}/{type}. Draft
    /// falls back to another slug when a mail local part hits one of these words.
    /// </summary>
    private static readonly string[] ReservedSlugs = ["manage", "api", "admin", "mail", "book", "new", "edit", "shared", "static", "assets", "domain"];
    /// <summary>
    /// SaveEventTypeAsync matches the DTO's location kind against this list ignoring case. A name
    /// it does not find becomes "inPerson", which the policy's allowed kinds must then still
    /// permit.
    /// </summary>
    private static readonly string[] LocationKinds = BookingPolicy.AllLocationKinds;
    /// <summary>
    /// Compact output; each persist rewrites the whole profiles, bookings or state file, not one
    /// entry.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = false };

    /// <summary>VEVENT property carrying the booking id on the host's event.</summary>
    public const string BookingIdProperty = "X-EVRIBEX-BOOKING-ID";

    /// <summary>
    /// Bumped whenever the team consent migration gains steps. The applied revision is recorded
    /// in the store state so each step runs exactly once per store.
    /// </summary>
    public const int TeamConsentRevision = 1;
    /// <summary>
    /// Each keyring purpose is used both to sign and to verify one kind of token, so a token is
    /// only checked against the purpose it was made for.
    /// </summary>
    private const string ManagePurpose = "booking-manage";
    private const string FormPurpose = "booking-form";
    /// <summary>
    /// Optional. When it is present, NotifyStaffAsync asks it for each recipient's language before
    /// falling back to the staff entry's language.
    /// </summary>
    private readonly Localization.UserLanguageService? _languages;

    /// <summary>
    /// Guards every write of profiles.json, bookings.json and state.json. WriteAsync uses one fixed
    /// ".tmp" name per file, so two writers must never overlap. Code that also holds _bookLock
    /// takes it first and this one inside it, through PersistBookingAsync.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// Held by BookAsync, RescheduleAsync, CancelAsync and CancelDeletedEventAsync from their
    /// re-read or availability re-check until the record is persisted.
    /// </summary>
    private readonly SemaphoreSlim _bookLock = new(1, 1);
    /// <summary>
    /// One profile per principal id. It mirrors profiles.json and is replaced entry by entry
    /// through PersistProfileAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BookingProfile> _profiles = new();
    /// <summary>
    /// Keyed by booking id. Cancelled records stay here with a cancelled status until maintenance
    /// removes those that ended more than 400 days ago.
    /// </summary>
    private readonly ConcurrentDictionary<string, BookingRecord> _bookings = new();
    /// <summary>
    /// One queue per rate key, holding Environment.TickCount64 timestamps in arrival order. RateOk
    /// locks each queue on its own, and RunMaintenanceAsync prunes idle keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<long>> _rate = new();

    // Serializes on _bookLock end to end: two simultaneous bookings of the same slot must not both
    // pass the availability re-check and write an event each into the same calendar.

    private readonly IMailStore _store;
    private readonly IMailEventBus _bus;
    private readonly CalendarService _calendar;
    private readonly MicrosoftTeamsService _teams;
    private readonly BookingSettingsService _settings;
    private readonly LocalMailDeliveryAndComposeService _delivery;
    private readonly ServerSecretKeyring _keyring;
    private readonly ILogger<BookingService> _logger;
    private readonly string _profilesPath;
    private readonly string _bookingsPath;

    /// <summary>
    /// The constructor only reads both files. The booking directory is created on the first write,
    /// by WriteAsync.
    /// </summary>
    public BookingService(IOptions<StorageOptions> storageOptions, IMailStore store, IMailEventBus bus, CalendarService calendar, MicrosoftTeamsService teams, BookingSettingsService settings, LocalMailDeliveryAndComposeService delivery, ServerSecretKeyring keyring, ILogger<BookingService> logger, Localization.UserLanguageService? languages = null)
    {
        _languages = languages;
        _store = store;
        _bus = bus;
        _calendar = calendar;
        _teams = teams;
        _settings = settings;
        _delivery = delivery;
        _keyring = keyring;
        _logger = logger;

        // Files live in a "booking" subdirectory of the configured data directory.
        // MigrateTeamConsentAsync puts state.json next to them.
        string dir = Path.Combine(storageOptions.Value.DataDirectory, "booking");
        _profilesPath = Path.Combine(dir, "profiles.json");
        _bookingsPath = Path.Combine(dir, "bookings.json");
        try
        {
            // Entries are keyed by PrincipalId or Id, so a duplicate in the file resolves to the
            // later one. A read failure is logged, and startup keeps whatever was loaded from that
            // file before it; the other file is still read.
            if (File.Exists(_profilesPath))
                foreach (BookingProfile p in JsonSerializer.Deserialize<List<BookingProfile>>(File.ReadAllText(_profilesPath)) ?? [])
                    _profiles[p.PrincipalId] = p;
        }
        catch (Exception ex)
        {
            // A corrupt profiles file does not stop startup. The service then runs with whatever
            // profiles were read, and the next profile save overwrites the file with that set.
            logger.LogWarning(ex, "Could not load booking data.");
        }
        try
        {
            if (File.Exists(_bookingsPath))
                foreach (BookingRecord b in JsonSerializer.Deserialize<List<BookingRecord>>(File.ReadAllText(_bookingsPath)) ?? [])
                    _bookings[b.Id] = b;
        }
        catch (Exception ex)
        {
            // The same applies to bookings: the next booking write replaces the file with the
            // records that are in memory.
            logger.LogWarning(ex, "Could not load booking data.");
        }
    }

    public BookingSettingsService Settings => _settings;
    /// <summary>
    /// True only when the Teams integration is available server-side. WriteEventAsync also requires
    /// a saved connection for the host before it asks for a meeting.
    /// </summary>
    public bool TeamsAvailable => _teams.Available;

    /// <summary>Whether the host has a saved Microsoft Teams connection (the integration is configured server-side and the connection is saved).</summary>
    public bool TeamsConnected(Guid principalId) => _teams.GetConnection(principalId) is not null;

    public BookingProfile? GetProfile(Guid principalId)
        => _profiles.TryGetValue(principalId, out BookingProfile? p) ? p : null;

    /// <summary>
    /// This is a linear scan over every profile after trimming and lower-casing. Stored slugs are
    /// always normalized, so " Anna " finds the profile "anna". A null or blank slug returns null
    /// without scanning.
    /// </summary>
    public BookingProfile? FindBySlug(string? slug)
    {
        string s = (slug ?? string.Empty).Trim().ToLowerInvariant();
        return s.Length == 0 ? null : _profiles.Values.FirstOrDefault(p => p.Slug == s);
    }

    /// <summary>
    /// Both properties copy the current values into a new array, so callers can enumerate them
    /// while other requests change the dictionaries.
    /// </summary>
    public IReadOnlyCollection<BookingProfile> AllProfiles => [.. _profiles.Values];
    public IReadOnlyCollection<BookingRecord> AllBookings => [.. _bookings.Values];
    public BookingRecord? GetBooking(string id)
        => _bookings.TryGetValue(id ?? string.Empty, out BookingRecord? b) ? b : null;

    /// <summary>
    /// RateOk is a sliding-window counter. Timestamps older than the window are dropped, then the
    /// call is refused if limit entries remain; otherwise it is recorded and allowed. A refused
    /// call is not recorded. With limit 10 per hour, the eleventh call within the hour fails, and a
    /// call succeeds again once the oldest entry is more than an hour old.
    /// </summary>
    public bool RateOk(string key, int limit, TimeSpan window)
    {
        // TickCount64 is monotonic, so changes to the wall clock do not move the window. The
        // counters live only in memory and start empty after a restart.
        long now = Environment.TickCount64;
        Queue<long> q = _rate.GetOrAdd(key, _ => new Queue<long>());
        lock (q)
        {
            while (q.Count > 0 && now - q.Peek() > window.TotalMilliseconds) q.Dequeue();
            if (q.Count >= limit) return false;
            q.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Lower-cases the text and spells out ä, ö, ü and ß. It keeps a–z and 0–9 and turns each run
    /// of other characters into one hyphen; characters before the first kept one are dropped.
    /// Example: "Dr. Müller &amp; Co" becomes "dr. mueller &amp; co" and then "dr-mueller-co".
    /// Other accented letters such as é count as separators.
    /// </summary>
    public static string NormalizeSlug(string? raw)
    {
        string s = (raw ?? string.Empty).Trim().ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        string t = sb.ToString().Trim('-');
        // The result is cut to 40 characters and trimmed of hyphens again, so the cut cannot leave
        // a trailing hyphen. The result may therefore be shorter than 40.
        return t.Length > 40 ? t[..40].TrimEnd('-') : t;
    }

    /// <summary>
    /// A slug counts as valid only when it is already in normalized form, 3–40 characters long and
    /// not reserved. "anna" passes, while "Anna" and "an" fail.
    /// </summary>
    public static bool IsValidSlug(string slug) =>
        slug.Length is >= 3 and <= 40 && slug == NormalizeSlug(slug) && !ReservedSlugs.Contains(slug);

    /// <summary>
    /// The caller's own current slug never counts as taken, so re-saving an unchanged slug
    /// succeeds.
    /// </summary>
    private bool SlugTaken(string slug, Guid owner) =>
        _profiles.Values.Any(p => p.PrincipalId != owner && p.Slug == slug);

    /// <summary>
    /// Builds an unsaved profile with the policy's default time zone and hours. The slug goes
    /// through fallbacks: the local part, then local part plus the first domain label, then
    /// "termin-" plus six hex digits of the id, then numbered suffixes until a free, valid slug
    /// appears. Example: local part "jo" is too short, so the domain label "mail" gives "jo-mail";
    /// if another user holds that, the loop yields "jo-2".
    /// </summary>
    private BookingProfile Draft(Principal user, BookingPolicy pol)
    {
        string localPart = user.Name.Split('@')[0];
        // Only the first label after '@' is used. The value is empty when the name has no '@'.
        string domainPart = user.Name.Contains('@') ? user.Name[(user.Name.IndexOf('@') + 1)..].Split('.')[0] : string.Empty;
        string slug = NormalizeSlug(localPart);
        if (slug.Length < 3 || ReservedSlugs.Contains(slug)) slug = NormalizeSlug(localPart + "-" + domainPart);
        // This applies when even local part plus domain label normalizes to fewer than three
        // characters.
        if (slug.Length < 3) slug = "termin-" + user.Id.ToString("N")[..6];
        // A taken slug is first replaced by the local-plus-domain form, which may itself be taken
        // or invalid; the loop below settles it.
        if (SlugTaken(slug, user.Id)) slug = NormalizeSlug(localPart + "-" + domainPart);
        string head = NormalizeSlug(localPart);
        // The head is shortened so that head, hyphen and number fit in 40 characters: for n = 2
        // the head keeps at most 38 characters. The loop stops at the first candidate that is
        // neither taken nor invalid.
        for (int n = 2; SlugTaken(slug, user.Id) || !IsValidSlug(slug); n++) slug = NormalizeSlug($"{head[..Math.Min(head.Length, 39 - n.ToString(CultureInfo.InvariantCulture).Length)]}-{n}");

        // Each weekday's range list is copied with ToList, so later edits to the profile's hours
        // cannot change the policy's default lists.
        return new BookingProfile
        {
            PrincipalId = user.Id,
            Slug = slug,
            Enabled = true,
            DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? localPart : user.DisplayName.Trim(),
            TimeZone = pol.DefaultTimeZone,
            Weekly = pol.DefaultHours.ToDictionary(k => k.Key, k => k.Value.ToList()),
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Nothing is stored here. A draft only becomes persistent when one of the save methods writes
    /// it.
    /// </summary>
    public BookingProfile ProfileOrDraft(Principal user) =>
        GetProfile(user.Id) ?? Draft(user, _settings.EffectiveFor(user.Name));

    /// <summary>
    /// Partial update: each DTO field left null keeps the current value. Errors return (null, code,
    /// localized message) and change nothing. On success the whole profile is persisted, and a
    /// draft becomes a stored profile.
    /// </summary>
    public async Task<(BookingProfile? profile, string? code, string? message)> SaveProfileAsync(Principal user, BookingProfileDto dto, string lang, CancellationToken ct)
    {
        BookingPolicy pol = _settings.EffectiveFor(user.Name);
        // Group or other principal types, and users whose policy disables booking, get
        // BOOKING_DISABLED before any field is looked at.
        if (!pol.Enabled || user.Type != PrincipalType.User)
            return (null, "BOOKING_DISABLED", I18n.T(lang, "server.booking.bookingPagesAreNotEnabledFor"));

        BookingProfile cur = ProfileOrDraft(user);
        // A given slug is normalized first, so "Anna Maier" becomes "anna-maier" rather than being
        // refused.
        string slug = dto.Slug is null ? cur.Slug : NormalizeSlug(dto.Slug);
        if (!IsValidSlug(slug)) return (null, "INVALID_SLUG", I18n.T(lang, "server.booking.theAddressNeeds3To40"));
        if (SlugTaken(slug, user.Id)) return (null, "SLUG_TAKEN", I18n.T(lang, "server.booking.thisAddressIsAlreadyTaken"));

        string tz = cur.TimeZone;
        if (dto.TimeZone is not null)
        {
            // A given but unknown zone is an error; it does not silently keep the previous zone.
            tz = BookingSettingsService.CleanZone(dto.TimeZone) ?? string.Empty;
            if (tz.Length == 0) return (null, "INVALID_TIMEZONE", I18n.T(lang, "server.booking.unknownTimeZone"));
        }
        List<BookingDateOverride> ovr = cur.Overrides;
        if (dto.Overrides is not null) ovr = CleanOverrides(dto.Overrides);

        // The region is trimmed and lower-cased. A region that is not in the known list clears the
        // setting to empty instead of failing the save.
        string hol = dto.HolidayRegion is null ? cur.HolidayRegion
            : BookingHolidays.Regions.Contains(dto.HolidayRegion.Trim().ToLowerInvariant()) ? dto.HolidayRegion.Trim().ToLowerInvariant() : string.Empty;

        // The `with` copy keeps the fields not listed here, including the event types. An unknown
        // language falls back to "de". Weekly hours that CleanHours rejects become an empty
        // dictionary.
        BookingProfile next = cur with
        {
            Slug = slug,
            Enabled = dto.Enabled ?? cur.Enabled,
            DisplayName = dto.DisplayName is null ? cur.DisplayName : BookingSettingsService.CleanText(dto.DisplayName, 120),
            Welcome = dto.Welcome is null ? cur.Welcome : CleanMultiline(dto.Welcome, 2000),
            TimeZone = tz,
            Language = dto.Language is null ? cur.Language : (UiLanguages.Normalize(dto.Language) ?? "de"),
            Weekly = dto.Weekly is null ? cur.Weekly : (BookingSettingsService.CleanHours(dto.Weekly) ?? new Dictionary<string, List<BookingTimeRange>>()),
            Overrides = ovr,
            HolidayRegion = hol,
            ShowOnDomainPage = dto.ShowOnDomainPage ?? cur.ShowOnDomainPage,
            AcceptTeamBookings = dto.AcceptTeamBookings ?? cur.AcceptTeamBookings,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        await PersistProfileAsync(next, ct).ConfigureAwait(false);
        return (next, null, null);
    }

    /// <summary>
    /// CleanOverrides considers only the first 400 non-null entries. It drops those whose date does
    /// not parse as yyyy-MM-dd or lies more than 31 days before today (UTC). It keeps up to six
    /// parseable ranges per date and returns at most 200 overrides in date order. Two entries for
    /// the same date leave only the later one.
    /// </summary>
    private static List<BookingDateOverride> CleanOverrides(IEnumerable<BookingDateOverride> list)
    {
        DateOnly earliest = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-31));
        // The fixed-width yyyy-MM-dd key makes ordinal string order equal to date order.
        var byDate = new SortedDictionary<string, BookingDateOverride>(StringComparer.Ordinal);
        foreach (BookingDateOverride o in list.Where(o => o is not null).Take(400))
        {
            if (!DateOnly.TryParseExact((o.Date ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) || d < earliest)
                continue;
            // A date whose ranges all fail to parse is still kept, with an empty range list.
            List<BookingTimeRange> ranges = (o.Ranges ?? []).Where(r => r is not null && r.TryGet(out _, out _))
                .Take(6).Select(r => new BookingTimeRange(r.Start.Trim(), r.End.Trim())).ToList();
            string key = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            byDate[key] = new BookingDateOverride(key, ranges, BookingSettingsService.CleanText(o.Label, 80));
        }
        return [.. byDate.Values.Take(200)];
    }

    /// <summary>
    /// A null id creates an event type and an existing id updates it. The checks run in order:
    /// policy, existence, count limit, title, location, slug, questions, team. Numeric settings are
    /// clamped rather than refused, and an updated type keeps its position in the list.
    /// </summary>
    public async Task<(BookingEventType? type, string? code, string? message)> SaveEventTypeAsync(Principal user, string? id, BookingEventTypeDto dto, string lang, CancellationToken ct, IReadOnlySet<Guid>? galVisible = null)
    {
        BookingPolicy pol = _settings.EffectiveFor(user.Name);
        if (!pol.Enabled || user.Type != PrincipalType.User)
            return (null, "BOOKING_DISABLED", I18n.T(lang, "server.booking.bookingPagesAreNotEnabledFor"));

        BookingProfile prof = ProfileOrDraft(user);
        BookingEventType? existing = id is null ? null : prof.EventTypes.FirstOrDefault(t => t.Id == id);
        // An unknown id is refused; it does not create a new type under that id.
        if (id is not null && existing is null) return (null, "NOT_FOUND", I18n.T(lang, "server.booking.eventTypeNotFound"));
        // The count limit applies only to new types, so editing works even when a lowered limit is
        // already exceeded.
        if (existing is null && prof.EventTypes.Count >= pol.MaxEventTypes)
            return (null, "TOO_MANY_EVENT_TYPES", I18n.T(lang, "server.booking.atMostEventTypesAreAllowed", new { count = pol.MaxEventTypes }));

        string title = BookingSettingsService.CleanText(dto.Title, 120);
        if (title.Length == 0) return (null, "MISSING_TITLE", I18n.T(lang, "server.booking.pleaseEnterATitle"));

        // An unrecognized kind falls back to "inPerson" and is then checked against the policy
        // like any other kind.
        string kind = Array.Find(LocationKinds, k => string.Equals(k, (dto.LocationKind ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) ?? "inPerson";
        if (!pol.LocationKinds.Contains(kind)) return (null, "LOCATION_NOT_ALLOWED", I18n.T(lang, "server.booking.theAdministratorHasNotAllowedThis"));
        string locValue = BookingSettingsService.CleanText(dto.LocationValue, 300);
        if (kind == "link")
        {
            // For a link, only a value that CleanUrl accepts is kept; an empty result means the
            // link was rejected.
            locValue = BookingSettingsService.CleanUrl(locValue);
            if (locValue.Length == 0) return (null, "INVALID_LINK", I18n.T(lang, "server.booking.pleaseEnterAValidLinkHttps"));
        }
        else if (kind == "teams") locValue = string.Empty; // the meeting link is created with the event
        else if (kind == "phone" && locValue.Length > 60) locValue = locValue[..60];
        // The slug comes from the DTO or, if that is blank, from the title. Anything shorter than
        // two characters becomes "termin". Uniqueness is only checked within this profile's types,
        // leaving out the type being edited so that a re-save keeps its slug.
        string slug = NormalizeSlug(string.IsNullOrWhiteSpace(dto.Slug) ? title : dto.Slug);
        if (slug.Length < 2) slug = "termin";
        string baseSlug = slug;
        // Example: with "beratung" already used by another type, the new type gets "beratung-2",
        // and then "beratung-3" if that is taken too.
        for (int n = 2; prof.EventTypes.Any(t => t.Slug == slug && t.Id != existing?.Id); n++) slug = $"{baseSlug}-{n}";

        var questions = new List<BookingQuestion>();
        // Up to ten questions; those without a label are skipped. An id that is empty after
        // normalizing or repeats an earlier one becomes "q" plus the question's position. Two
        // questions with id "phone" therefore become "phone" and "q2".
        foreach (BookingQuestion q in (dto.Questions ?? []).Where(q => q is not null).Take(10))
        {
            string label = BookingSettingsService.CleanText(q.Label, 200);
            if (label.Length == 0) continue;
            string qid = NormalizeSlug(q.Id);
            if (qid.Length == 0 || questions.Any(x => x.Id == qid)) qid = "q" + (questions.Count + 1).ToString(CultureInfo.InvariantCulture);
            questions.Add(new BookingQuestion(qid, label, q.Required, q.Multiline));
        }

        BookingTeam? team = null;
        // A blank mode or "none" means no team. CleanTeamAsync can still return null when no other
        // valid member remains.
        if (!string.IsNullOrWhiteSpace(dto.TeamMode) && dto.TeamMode != "none")
        {
            if (!pol.AllowTeamEvents) return (null, "TEAM_NOT_ALLOWED", I18n.T(lang, "server.booking.theAdministratorHasNotAllowedTeam"));
            team = await CleanTeamAsync(user, dto.TeamMode.Trim(), dto.TeamMembers, galVisible, ct).ConfigureAwait(false);
        }

        // A new type gets the first 12 hex digits of a new GUID. Clamping examples: a duration of
        // 0 becomes 5 and 600 becomes 480. A slot interval of 0 or less is stored as 0; 1–4
        // becomes 5.
        var type = new BookingEventType
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString("N")[..12],
            Slug = slug,
            Title = title,
            Description = CleanMultiline(dto.Description, 4000),
            DurationMinutes = Math.Clamp(dto.DurationMinutes, 5, 480),
            LocationKind = kind,
            LocationValue = locValue,
            BufferBeforeMinutes = Math.Clamp(dto.BufferBeforeMinutes, 0, 240),
            BufferAfterMinutes = Math.Clamp(dto.BufferAfterMinutes, 0, 240),
            MinNoticeMinutes = Math.Clamp(dto.MinNoticeMinutes, 0, 86400),
            HorizonDays = Math.Clamp(dto.HorizonDays, 1, 365),
            SlotIntervalMinutes = dto.SlotIntervalMinutes <= 0 ? 0 : Math.Clamp(dto.SlotIntervalMinutes, 5, 240),
            MaxPerDay = Math.Clamp(dto.MaxPerDay, 0, 50),
            ReminderMinutes = Math.Clamp(dto.ReminderMinutes, 0, 10080),
            Questions = questions,
            Enabled = dto.Enabled,
            Hidden = dto.Hidden,
            ShowOnDomainPage = dto.ShowOnDomainPage,
            Team = team
        };
        // On update the type is removed and reinserted at its old index; a new type goes at the
        // end.
        var next = prof.EventTypes.Where(t => t.Id != type.Id).ToList();
        int pos = existing is null ? next.Count : prof.EventTypes.FindIndex(t => t.Id == type.Id);
        next.Insert(Math.Clamp(pos, 0, next.Count), type);
        // The whole profile is persisted, so saving a first event type also stores a profile that
        // was still a draft.
        await PersistProfileAsync(prof with { EventTypes = next, UpdatedAtUtc = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
        return (type, null, null);
    }

    /// <summary>
    /// Returns false when there is no profile or no type with that id. Bookings of a deleted type
    /// stay in the record store, but ResolveForBookingAsync no longer finds their context, so they
    /// can be cancelled but not rescheduled.
    /// </summary>
    public async Task<bool> DeleteEventTypeAsync(Principal user, string id, CancellationToken ct)
    {
        BookingProfile? prof = GetProfile(user.Id);
        if (prof is null || prof.EventTypes.All(t => t.Id != id)) return false;
        await PersistProfileAsync(prof with { EventTypes = [.. prof.EventTypes.Where(t => t.Id != id)], UpdatedAtUtc = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Cleans one event type's team: the owner may always be a member; anyone else must be visible to the caller (galVisible), accept team bookings and be a colleague of the owner. Collective mode always includes the owner.</summary>
    private async Task<BookingTeam?> CleanTeamAsync(Principal owner, string mode, IReadOnlyList<Guid>? members, IReadOnlySet<Guid>? galVisible, CancellationToken ct)
    {
        // Any mode other than the two known ones produces no team.
        if (mode is not "roundRobin" and not "collective") return null;
        var ids = new List<Guid>();
        // Duplicate ids are removed first, and at most 20 are considered.
        foreach (Guid id in (members ?? []).Distinct().Take(20))
        {
            if (id == owner.Id) { ids.Add(id); continue; }
            // Because of the && order, the principal is only loaded after the visibility and
            // consent checks pass.
            if (galVisible is not null && galVisible.Contains(id)  // absence = visibility not established — fail closed
                && AcceptsTeamBookings(id) && IsColleague(owner, await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false)))
                ids.Add(id);
        }
        // A collective team always contains the owner, placed first.
        if (mode == "collective" && !ids.Contains(owner.Id)) ids.Insert(0, owner.Id);
        // No team is kept when nobody besides the owner remains: [] and [owner] both give null. A
        // round-robin list of one colleague without the owner, [x], still becomes a team because
        // ids[0] is not the owner.
        return ids.Count < 2 && (ids.Count == 0 || ids[0] == owner.Id) ? null : new BookingTeam(mode, ids);
    }

    /// <summary>A person may be referenced in other members' team event types only if they have opted in to receiving team bookings. A missing profile means no consent.</summary>
    public bool AcceptsTeamBookings(Guid principalId)
    {
        // Consent counts only while the profile is enabled, so disabling one's own page also
        // withdraws it.
        BookingProfile? p = GetProfile(principalId);
        return p is not null && p.Enabled && p.AcceptTeamBookings;
    }

    /// <summary>
    /// A colleague is an active, undeleted user in the same tenant and the same domain. A null
    /// principal is never a colleague.
    /// </summary>
    private static bool IsColleague(Principal owner, Principal? p)
        => p is not null && IsPerson(p) && p.TenantId == owner.TenantId && p.DomainId == owner.DomainId;

    public static bool IsPerson(Principal? p)
        => p is not null && p.IsActive && p.Type == PrincipalType.User && !p.DeletedAtUtc.HasValue;

    /// <summary>Colleagues to offer in a team event type's picker: people the host can already see who share the host's tenant and domain.</summary>
    public async Task<List<object>> ColleaguesAsync(Principal user, IReadOnlySet<Guid> visible, CancellationToken ct)
    {
        // The result excludes the caller, keeps only ids in visible that are colleagues, sorts by
        // display name (or address when that is empty) ignoring case, and returns at most 500
        // entries as anonymous objects for the picker.
        IReadOnlyList<Principal> principals = await _store.ListPrincipalsAsync(user.TenantId, user.DomainId, false, ct).ConfigureAwait(false);
        return principals.Where(p => p.Id != user.Id && visible.Contains(p.Id) && IsColleague(user, p))
            .OrderBy(p => p.DisplayName.Length > 0 ? p.DisplayName : p.Name, StringComparer.OrdinalIgnoreCase).Take(500)
            .Select(p => (object)new { id = p.Id, displayName = p.DisplayName, address = p.Name, hasBookingPage = _profiles.ContainsKey(p.Id), acceptsTeamBookings = AcceptsTeamBookings(p.Id) })
            .ToList();
    }

    /// <summary>Sanity check for a guest address from outside: at most 254 characters, no control or white-space characters, a local part, and a dotted domain that may be internationalized; the result must pass the mail name rules and MimeKit.</summary>
    public static bool IsValidGuestEmail(string? email)
    {
        // The whole address is limited to 254 characters and must contain no control or
        // white-space characters.
        string value = email ?? string.Empty;
        if (value.Length > 254 || value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) return false;
        // The split is at the last '@'. An '@' as the first or last character fails.
        int at = value.LastIndexOf('@');
        if (at <= 0 || at == value.Length - 1) return false;
        string rawDomain = value[(at + 1)..];
        // The domain needs a dot and must not end with one, so single-label hosts are refused.
        if (!rawDomain.Contains('.') || rawDomain.EndsWith('.')) return false;
        // An internationalized domain is checked in its ASCII form.
        string ascii;
        // An ASCII domain is used as it is. Otherwise IdnMapping with STD3 rules converts it, and
        // invalid labels make it throw ArgumentException, which counts as invalid.
        try { ascii = Ascii.IsValid(rawDomain.AsSpan()) ? rawDomain : new IdnMapping { UseStd3AsciiRules = true }.GetAscii(rawDomain); }
        catch (ArgumentException) { return false; }
        // Non-ASCII letters, digits and combining marks of the local part stand in as 'a' for the checks below; anything else is refused.
        var localAscii = new StringBuilder(at);
        // Each non-ASCII letter, digit or combining mark becomes one 'a' in the test address. Any
        // other non-ASCII rune fails at once.
        foreach (Rune r in value[..at].EnumerateRunes())
        {
            if (r.IsAscii) { localAscii.Append((char)r.Value); continue; }
            if (!Rune.IsLetterOrDigit(r) && Rune.GetUnicodeCategory(r) is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark)) return false;
            localAscii.Append('a');
        }
        // The 64-byte limit counts the original local part's UTF-8 bytes, so an 'ö' costs two
        // bytes even though the test address holds a single 'a' for it.
        if (Encoding.UTF8.GetByteCount(value[..at]) > 64) return false;
        string mailboxTest = localAscii + "@" + ascii;
        // Both checks run on the substituted ASCII address, never on the original text.
        return Evribex.Core.Domain.MailNameRules.IsValidAddress(mailboxTest)
            && MailboxAddress.TryParse(mailboxTest, out _);
    }

    // One-time, ordered steps over legacy data; the applied revision lives in state.json next to
    // the booking files.
    public async Task MigrateTeamConsentAsync(CancellationToken ct)
    {
        // state.json sits in the same directory as profiles.json.
        string statePath = Path.Combine(Path.GetDirectoryName(_profilesPath)!, "state.json");
        BookingStoreState state = new();
        try
        {
            if (File.Exists(statePath))
            {
                string json = await File.ReadAllTextAsync(statePath, ct).ConfigureAwait(false);
                state = JsonSerializer.Deserialize<BookingStoreState>(json) ?? new BookingStoreState();
            }
        }
        catch (JsonException ex) { _logger.LogWarning(ex, "Booking store state unreadable; team consent migration runs again."); }
        // A missing or unreadable state file counts as revision 0. Only JsonException is caught;
        // an I/O error while reading propagates and the migration does not run.
        if (state.TeamConsentRevision >= TeamConsentRevision) return;

        // Step 1: keep existing team event types working — every member referenced by someone
        // else's team event type gets team bookings enabled once.
        Dictionary<Guid, Guid> referenced = new();
        // Owners are iterated over a snapshot of the profiles. TryAdd keeps the first owner found
        // for each member, and that owner is later used for the colleague check.
        foreach (BookingProfile p in _profiles.Values.ToList())
            foreach (BookingEventType t in p.EventTypes)
                foreach (Guid m in t.Team?.Members ?? [])
                    if (m != p.PrincipalId) referenced.TryAdd(m, p.PrincipalId);
        int migrated = 0;
        foreach ((Guid memberId, Guid ownerId) in referenced)
        {
            BookingProfile? mine = GetProfile(memberId);
            if (mine is not null)
            {
                // A member who already consents, or whose profile is disabled, is left unchanged.
                if (!mine.AcceptTeamBookings && mine.Enabled)
                {
                    await PersistProfileAsync(mine with { AcceptTeamBookings = true, UpdatedAtUtc = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
                    migrated++;
                }
                continue;
            }
            // No profile yet: create one with consent, hidden from the domain page, but only if the
            // member is a colleague of the owner.
            Principal member = await _store.GetPrincipalByIdAsync(memberId, ct).ConfigureAwait(false)!;
            Principal? owner = await _store.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false);
            if (owner is not null && IsColleague(owner, member))
            {
                // The new profile uses the member's own policy and stays off the domain page.
                await PersistProfileAsync(Draft(member, _settings.EffectiveFor(member.Name)) with { AcceptTeamBookings = true, ShowOnDomainPage = false }, ct).ConfigureAwait(false);
                migrated++;
            }
        }

        // The revision is written only after every step has finished. If a step throws, the whole
        // migration runs again next time, and already migrated members are skipped then because
        // they now consent.
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try { await WriteAsync(statePath, state with { TeamConsentRevision = TeamConsentRevision }, ct).ConfigureAwait(false); }
        finally { _fileLock.Release(); }
        if (migrated > 0)
            _logger.LogInformation("Booking: team bookings kept for {Count} existing team member(s).", migrated);
    }

    /// <summary>
    /// The dictionary is updated before the file is written. If the write fails, the change exists
    /// in memory only until a later successful write carries it to disk.
    /// </summary>
    private async Task PersistProfileAsync(BookingProfile p, CancellationToken ct)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _profiles[p.PrincipalId] = p;
            // The profiles file is written sorted by slug with ordinal comparison.
            await WriteAsync(_profilesPath, _profiles.Values.OrderBy(x => x.Slug, StringComparer.Ordinal).ToList(), ct).ConfigureAwait(false);
        }
        finally { _fileLock.Release(); }
    }

    private async Task PersistBookingAsync(BookingRecord b, CancellationToken ct)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _bookings[b.Id] = b;
            // The bookings file is written sorted by start time.
            await WriteAsync(_bookingsPath, _bookings.Values.OrderBy(x => x.StartUtc).ToList(), ct).ConfigureAwait(false);
        }
        finally { _fileLock.Release(); }
    }

    /// <summary>
    /// Writes the data to a sibling ".tmp" file and then moves it over the target with overwrite. A
    /// reader of the target sees either the old or the new content, never a partly written file.
    /// </summary>
    private static async Task WriteAsync<T>(string path, T data, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        await System.IO.File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(data, FileJson), ct).ConfigureAwait(false);
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Includes bookings where the principal is host, owner or collective member, whatever their
    /// status.
    /// </summary>
    public IEnumerable<BookingRecord> BookingsFor(Guid principalId) =>
        _bookings.Values.Where(b => b.HostId == principalId || b.OwnerId == principalId || b.MemberIds.Contains(principalId));

    /// <summary>
    /// Uses the same three roles as BookingsFor, so every booking listed for a user can also be
    /// managed by that user.
    /// </summary>
    public bool CanManage(Principal user, BookingRecord b) =>
        b.HostId == user.Id || b.OwnerId == user.Id || b.MemberIds.Contains(user.Id);

    /// <summary>
    /// Public-facing lookup. It returns null when the slug is unknown, the profile is disabled, the
    /// principal is missing or no longer an active person, or the user's policy is disabled.
    /// </summary>
    public async Task<(Principal user, BookingProfile profile, BookingPolicy policy)?> ResolveProfileAsync(string? slug, CancellationToken ct)
    {
        BookingProfile? profile = FindBySlug(slug);
        if (profile is null || !profile.Enabled) return null;
        Principal? user = await _store.GetPrincipalByIdAsync(profile.PrincipalId, ct).ConfigureAwait(false);
        if (user is null || !IsPerson(user)) return null;
        BookingPolicy pol = _settings.EffectiveFor(user.Name);
        if (!pol.Enabled) return null;
        return (user, profile, pol);
    }

    public async Task<BookingTypeContext?> ResolveTypeAsync(string? slug, string? typeSlug, CancellationToken ct)
    {
        (Principal user, BookingProfile profile, BookingPolicy pol)? p = await ResolveProfileAsync(slug, ct).ConfigureAwait(false);
        if (p is null) return null;
        // Type slugs are matched after trimming and lower-casing, and only enabled types match.
        string ts = (typeSlug ?? string.Empty).Trim().ToLowerInvariant();
        BookingEventType? type = p.Value.profile.EventTypes.FirstOrDefault(t => t.Slug == ts && t.Enabled);
        // A type whose location kind the policy no longer allows disappears from the public page.
        if (type is null || !p.Value.pol.LocationKinds.Contains(type.LocationKind)) return null;
        return new BookingTypeContext(p.Value.user, p.Value.profile, type, p.Value.pol, await StaffAsync(p.Value.user, p.Value.profile, type, p.Value.pol, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Resolves a booking by owner id and event type id, not by slug. Unlike ResolveTypeAsync it
    /// ignores the Enabled flags of profile and type and the allowed location kinds, so existing
    /// bookings stay reschedulable after a page or type is switched off. It still requires an
    /// active owner with an enabled policy.
    /// </summary>
    private async Task<BookingTypeContext?> ResolveForBookingAsync(BookingRecord b, CancellationToken ct)
    {
        BookingProfile? profile = GetProfile(b.OwnerId);
        BookingEventType? type = profile?.EventTypes.FirstOrDefault(t => t.Id == b.EventTypeId);
        if (profile is null || type is null) return null;
        Principal? owner = await _store.GetPrincipalByIdAsync(b.OwnerId, ct).ConfigureAwait(false);
        if (!IsPerson(owner)) return null;
        BookingPolicy pol = _settings.EffectiveFor(owner!.Name);
        if (!pol.Enabled) return null;
        return new BookingTypeContext(owner, profile, type, pol, await StaffAsync(owner, profile, type, pol, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Builds the staff list: the team's members in their stored order when there is a team and the
    /// owner's policy allows teams, otherwise the owner alone. PickRoundRobin uses this order as
    /// its last tiebreak.
    /// </summary>
    private async Task<List<BookingStaff>> StaffAsync(Principal owner, BookingProfile ownerProfile, BookingEventType type, BookingPolicy ownerPolicy, CancellationToken ct)
    {
        List<Guid> ids = type.Team is { Members.Count: > 0 } team && ownerPolicy.AllowTeamEvents
            ? team.Members : [owner.Id];
        var staff = new List<BookingStaff>();
        foreach (Guid id in ids)
        {
            // The owner's principal is reused; members are loaded from the store, and missing ones
            // are skipped.
            Principal? person = id == owner.Id ? owner : await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            if (person is null) continue;
            // Membership is checked again at booking time, so that consent can be withdrawn at any time.
            if (id != owner.Id && !(IsColleague(owner, person) && AcceptsTeamBookings(id))) continue;
            // Each member is judged by their own policy, and a member whose policy disables
            // booking is skipped.
            BookingPolicy pol = id == owner.Id ? ownerPolicy : _settings.EffectiveFor(person.Name);
            if (!pol.Enabled) continue;
            BookingProfile? bp = id == owner.Id ? ownerProfile : GetProfile(id);
            string tzName = bp?.TimeZone ?? pol.DefaultTimeZone;
            // A member without a profile gets a schedule from the policy's default zone and hours,
            // with no date overrides and no holiday region.
            BookingSchedule schedule = bp?.Schedule() ?? new BookingSchedule(
                ICalTimeZones.Resolve(tzName, null),
                pol.DefaultHours, Array.Empty<BookingDateOverride>(), string.Empty);
            // Display name order: profile name, then principal display name, then the local part
            // of the address.
            string displayName = bp?.DisplayName is { Length: > 0 } dn ? dn
                : person.DisplayName.Length > 0 ? person.DisplayName : person.Name.Split('@')[0];
            staff.Add(new BookingStaff(person, schedule, tzName, displayName, bp?.Language ?? "de"));
        }
        return staff;
    }

    public bool IsCollective(BookingEventType type) => type.Team?.Mode == "collective";

    /// <summary>
    /// Returns nothing when the person has no default calendar. Items are prefiltered by their
    /// stored start and end with one day of margin on each side; items without stored times are
    /// always kept. ignoreUid lets a booking being rescheduled not block its own move.
    /// </summary>
    public async Task<List<BusyInterval>> BusyAsync(Principal p, TimeZoneInfo zone, DateTimeOffset from, DateTimeOffset to, string? ignoreUid, CancellationToken ct)
    {
        DavCollection? col = await _store.GetDavCollectionBySlugAsync(p.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        if (col is null) return [];
        IReadOnlyList<DavResourceItem> items = await _store.ListDavItemsAsync(col.Id, false, ct).ConfigureAwait(false);
        IEnumerable<string?> raws = items.Where(i =>
            (i.StartUtc is not { } s || s <= to.AddDays(1)) && (i.EndUtc is not { } e || e >= from.AddDays(-1))).Select(i => i.RawData);
        // The person's own addresses are passed so BusyFromCalendars can judge the person's own
        // participation in each event.
        HashSet<string> mine = await _calendar.MyAddressesAsync(p, ct).ConfigureAwait(false);
        return BookingAvailability.BusyFromCalendars(raws, mine, zone, from, to, ignoreUid);
    }

    /// <summary>
    /// Counts this person's confirmed bookings of this type and owner per local date in their zone,
    /// as host or collective member. ignoreBookingId leaves out the booking being moved, so it does
    /// not count against its own day. The counts go into Slots.
    /// </summary>
    private Dictionary<DateOnly, int> PerDay(BookingEventType type, Guid ownerId, Guid staffId, TimeZoneInfo zone, string? ignoreBookingId) =>
        _bookings.Values
            .Where(b => b.IsConfirmed && b.EventTypeId == type.Id && b.OwnerId == ownerId && b.Id != ignoreBookingId
                && (b.HostId == staffId || b.MemberIds.Contains(staffId)))
            .GroupBy(b => BookingAvailability.LocalDate(b.StartUtc, zone))
            .ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Free starts over [from,to), mapped to the staff members who can take them: everyone for a
    /// collective event type, every staff member free at that start for round robin.
    /// </summary>
    public async Task<SortedDictionary<DateTimeOffset, List<BookingStaff>>> AvailabilityAsync(BookingTypeContext ctx, DateTimeOffset from, DateTimeOffset to, string? staffKey, Guid? onlyHost, string? ignoreUid, string? ignoreBookingId, CancellationToken ct)
    {
        var result = new SortedDictionary<DateTimeOffset, List<BookingStaff>>();
        bool collective = IsCollective(ctx.Type);
        // For round robin, staffKey and onlyHost narrow the candidates. Collective types ignore
        // both filters, since every member must be free.
        List<BookingStaff> candidates = ctx.Staff.Where(s =>
            collective || ((string.IsNullOrEmpty(staffKey) || s.Key == staffKey) && (!onlyHost.HasValue || s.Principal.Id == onlyHost.Value))).ToList();
        // No candidates means an empty result, without any calendar reads.
        if (candidates.Count == 0) return result;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var perPerson = new List<(BookingStaff Staff, HashSet<DateTimeOffset> Slots)>();
        foreach (BookingStaff s in candidates)
        {
            List<BusyInterval> busy = await BusyAsync(s.Principal, s.Schedule.Zone, from, to, ignoreUid, ct).ConfigureAwait(false);
            // Slots is computed separately for each person, with that person's zone, busy times
            // and per-day counts.
            List<DateTimeOffset> slots = BookingAvailability.Slots(ctx.Type.Rules, s.Schedule, busy,
                PerDay(ctx.Type, ctx.Owner.Id, s.Principal.Id, s.Schedule.Zone, ignoreBookingId), now, from, to);
            perPerson.Add((s, slots.ToHashSet()));
        }

        if (collective)
        {
            // Collective types get the intersection of the candidates' slots, and every slot maps
            // to the whole candidate list. Example: A is free at 9:00 and 9:30, B at 9:30 and
            // 10:00; only 9:30 remains.
            foreach (DateTimeOffset t in perPerson[0].Slots.Where(x => perPerson.All(p => p.Slots.Contains(x))))
                result[t] = candidates;
            return result;
        }
        // Round robin takes the union. In the same example: 9:00 → [A], 9:30 → [A, B], 10:00 →
        // [B], with hosts in candidate order.
        foreach ((BookingStaff staff, HashSet<DateTimeOffset> slots) in perPerson)
        {
            foreach (DateTimeOffset t in slots)
            {
                if (!result.TryGetValue(t, out List<BookingStaff>? hosts))
                    result[t] = hosts = [];
                hosts.Add(staff);
            }
        }
        return result;
    }

    /// <summary>
    /// The payload is built from the booking id and its nonce and is serialized as JSON before
    /// signing.
    /// </summary>
    private sealed record ManagePayload(string b, string n);
    /// <summary>
    /// Content of state.json: the last applied team consent revision.
    /// </summary>
    private sealed record BookingStoreState { public int TeamConsentRevision { get; init; } }

    /// <summary>
    /// Rescheduling keeps the record's nonce, so a manage link from an earlier mail keeps pointing
    /// to the same booking.
    /// </summary>
    public async Task<string> ManageTokenAsync(BookingRecord b, CancellationToken ct) =>
        await _keyring.SignAsync(ManagePurpose, JsonSerializer.SerializeToUtf8Bytes(new ManagePayload(b.Id, b.Nonce)), ct).ConfigureAwait(false);

    public async Task<string> ManageUrlAsync(BookingRecord b, CancellationToken ct) =>
        b.BaseUrl.TrimEnd('/') + "/book/manage/" + await ManageTokenAsync(b, ct).ConfigureAwait(false);

    /// <summary>
    /// Returns null for a token that fails verification, JSON that does not parse, an unknown
    /// booking or a nonce that does not match the record. A cancelled booking is still returned,
    /// and callers check its status.
    /// </summary>
    public async Task<BookingRecord?> ReadManageTokenAsync(string token, CancellationToken ct)
    {
        byte[]? payload = await _keyring.VerifyAsync(ManagePurpose, token ?? string.Empty, ct).ConfigureAwait(false);
        if (payload is null) return null;
        try
        {
            ManagePayload? p = JsonSerializer.Deserialize<ManagePayload>(payload);
            BookingRecord? b = p is null ? null : GetBooking(p.b);
            return b is null || b.Nonce != p!.n ? null : b;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The signed payload is the render time as 8 bytes of Unix seconds, produced by BitConverter.
    /// </summary>
    public Task<string> FormTokenAsync(CancellationToken ct) =>
        _keyring.SignAsync(FormPurpose, BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ct);

    /// <summary>
    /// Settable at runtime; FormTokenOkAsync reads it on each check.
    /// </summary>
    public static int MinimumFormSeconds { get; set; } = 2;

    // At least this many seconds must pass between rendering the booking form and sending it, and
    // at most 12 hours. Real visitors spend longer; the rate limits and the honeypot do not depend
    // on this.
    private async Task<bool> FormTokenOkAsync(string? token, CancellationToken ct)
    {
        byte[]? payload = await _keyring.VerifyAsync(FormPurpose, token ?? string.Empty, ct).ConfigureAwait(false);
        // Any payload that is not exactly 8 bytes is refused. Example with the default of 2: a
        // form sent 1 second after rendering fails, 30 seconds passes, and 13 hours fails.
        if (payload is null || payload.Length != 8) return false;
        long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - BitConverter.ToInt64(payload);
        return age >= MinimumFormSeconds && age <= 12 * 3600;
    }

    // ---- book ---------------------------------------------------------

    public async Task<BookingResult> BookAsync(string? slug, string? typeSlug, BookingRequestDto req, string clientIp, string baseUrl, CancellationToken ct)
    {
        // The language is normalized once and used for every error message and later stored on the
        // booking; unknown values fall back to "de".
        string lang = UiLanguages.Normalize(req.Language) ?? "de";
        // The Website field must be empty.
        if (!string.IsNullOrEmpty(req.Website))
            return Fail("INVALID", I18n.T(lang, "server.booking.theRequestWasRejected"), 400); // honeypot

        // Every request that gets past the honeypot counts toward the ten per hour per IP,
        // including ones that fail later checks.
        if (!RateOk("book-ip:" + clientIp, 10, TimeSpan.FromHours(1)))
            return Fail("RATE_LIMIT", I18n.T(lang, "server.booking.tooManyBookingsFromThisAddress"), 429);
        if (!await FormTokenOkAsync(req.FormToken, ct).ConfigureAwait(false))
            return Fail("FORM_EXPIRED", I18n.T(lang, "server.booking.pleaseReloadThePageAndBook"), 400);

        BookingTypeContext? ctx = await ResolveTypeAsync(slug, typeSlug, ct).ConfigureAwait(false);
        if (ctx is null) return Fail("NOT_FOUND", I18n.T(lang, "server.booking.thisEventTypeNoLongerExists"), 404);
        (string? guestName, string guestEmail, string guestPhone, string notes, List<BookingAnswer> answers)? guest = ValidateGuest(req, ctx, lang, out string err);
        if (guest is null) return Fail("INVALID_INPUT", err, 400);

        // Per guest address five per day, per owner 60 per day. With ||, a request refused by the
        // owner limit has already used one of the guest's five.
        if (!RateOk("book-mail:" + guest.Value.guestEmail, 5, TimeSpan.FromDays(1)) || !RateOk("book-owner:" + ctx.Owner.Id.ToString("N"), 60, TimeSpan.FromDays(1)))
            return Fail("RATE_LIMIT", I18n.T(lang, "server.booking.noMoreBookingsArePossibleToday"), 429);

        // The requested start is converted to UTC before the re-check and before it is stored on
        // the record.
        DateTimeOffset start = req.StartUtc.ToUniversalTime();
        await _bookLock.WaitAsync(ct).ConfigureAwait(false);
        BookingRecord rec; CalendarObject cal; string? teamsError;
        try
        {
            // The re-check covers one minute either side, but only the exact requested start
            // counts as a match. req.Staff narrows round-robin candidates to the chosen person.
            SortedDictionary<DateTimeOffset, List<BookingStaff>> open = await AvailabilityAsync(ctx, start.AddMinutes(-1), start.AddMinutes(1), req.Staff, null, null, null, ct).ConfigureAwait(false);
            if (!open.TryGetValue(start, out List<BookingStaff>? free) || free.Count == 0)
                return Fail("SLOT_TAKEN", I18n.T(lang, "server.booking.thisTimeIsNoLongerAvailable"), 409);
            // Collective bookings are hosted by the owner when the owner is free, otherwise by the
            // first free member. Round robin chooses through PickRoundRobin.
            BookingStaff host = IsCollective(ctx.Type) ? (free.FirstOrDefault(s => s.Principal.Id == ctx.Owner.Id) ?? free[0]) : PickRoundRobin(ctx, free);
            // Collective members other than the host become attendees and receive copies of the
            // event; round robin has no members.
            List<Principal> members = IsCollective(ctx.Type)
                ? free.Where(s => s.Principal.Id != host.Principal.Id).Select(s => s.Principal).ToList() : [];

            // The id goes into the event UID, so the calendar event and the record can be matched
            // both ways.
            string id = Guid.CreateVersion7().ToString("N");
            // ConfirmedAtUtc is later compared with the reminder due time. The guest zone falls
            // back to the host's zone when the request's zone is unknown. The nonce is 8 random
            // bytes in lower-case hex.
            var draft = new BookingRecord
            {
                Id = id,
                OwnerId = ctx.Owner.Id,
                EventTypeId = ctx.Type.Id,
                EventTitle = ctx.Type.Title,
                HostId = host.Principal.Id,
                HostName = host.Name,
                HostEmail = host.Principal.Name.ToLowerInvariant(),
                MemberIds = members.Select(m => m.Id).ToList(),
                Uid = $"booking-{id}@evribex",
                StartUtc = start,
                EndUtc = start.AddMinutes(ctx.Type.DurationMinutes),
                GuestName = guest.Value.guestName,
                GuestEmail = guest.Value.guestEmail,
                GuestPhone = guest.Value.guestPhone,
                GuestTimeZone = BookingSettingsService.CleanZone(req.TimeZone) ?? host.TimeZoneId,
                Language = lang,
                Notes = guest.Value.notes,
                Answers = guest.Value.answers,
                LocationKind = ctx.Type.LocationKind,
                ReminderMinutes = ctx.Type.ReminderMinutes,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                ConfirmedAtUtc = DateTimeOffset.UtcNow,
                Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                BaseUrl = baseUrl.TrimEnd('/')
            };
            (BookingRecord rec, CalendarObject cal, string? teamsError)? wr = await WriteEventAsync(draft, ctx, host, members, true, ct).ConfigureAwait(false);
            // When the calendar write fails, no record is kept and the slot stays free.
            if (wr is null) return Fail("CALENDAR_ERROR", I18n.T(lang, "server.booking.theAppointmentCouldNotBeSaved"), 500);
            rec = wr.Value.rec; cal = wr.Value.cal; teamsError = wr.Value.teamsError;
            // The record is persisted before the lock is released, so a concurrent request's
            // re-check already sees the new event and the per-day count.
            await PersistBookingAsync(rec, ct).ConfigureAwait(false);
        }
        finally { _bookLock.Release(); }

        // Mails are sent outside the lock. SendAsync only logs mail failures, so the booking still
        // reports success.
        string manageUrl = await ManageUrlAsync(rec, ct).ConfigureAwait(false);
        await SendGuestAsync(rec, cal, "confirmed", manageUrl, null, ct).ConfigureAwait(false);
        await NotifyStaffAsync(rec, ctx.Staff, "confirmed", teamsError, null, ct).ConfigureAwait(false);
        return new BookingResult(true, null, null, rec, manageUrl, 200);
    }

    /// <summary>Round robin: the participant with the fewest confirmed bookings for this event type (last 90 days), the longest waiting as tiebreaker, then the profile order.</summary>
    private BookingStaff PickRoundRobin(BookingTypeContext ctx, List<BookingStaff> free)
    {
        // A single free person is returned at once. Otherwise: fewest confirmed bookings of this
        // type in the last 90 days first. Ties go to the person whose latest booking was created
        // earliest, and someone with none counts as MinValue and wins. Staff order decides last.
        // Example: A has 2 bookings and B has 1, so B is chosen.
        if (free.Count == 1) return free[0];
        DateTimeOffset since = DateTimeOffset.UtcNow.AddDays(-90);
        var mine = _bookings.Values.Where(b => b.IsConfirmed && b.EventTypeId == ctx.Type.Id && b.OwnerId == ctx.Owner.Id && b.StartUtc >= since).ToList();
        return free.OrderBy(s => mine.Count(b => b.HostId == s.Principal.Id))
            .ThenBy(s => mine.Where(b => b.HostId == s.Principal.Id).Select(b => b.CreatedAtUtc).DefaultIfEmpty(DateTimeOffset.MinValue).Max())
            .ThenBy(s => ctx.Staff.ToList().FindIndex(x => x.Key == s.Key)).First();
    }

    /// <summary>
    /// Validates the guest answers of a booking request; the later availability re-check inside the
    /// booking lock is still the actual slot/overbooking guard.
    /// </summary>
    private (string? guestName, string guestEmail, string guestPhone, string notes, List<BookingAnswer> answers)? ValidateGuest(BookingRequestDto req, BookingTypeContext ctx, string lang, out string err)
    {
        // Returns null with a localized err at the first failed check; on success err is empty.
        err = string.Empty;
        string? guestName = BookingSettingsService.CleanText(req.Name, 120);
        // Names shorter than two characters after cleaning are refused.
        if (guestName is null || guestName.Length < 2) { err = I18n.T(lang, "server.booking.pleaseEnterYourName"); return null; }
        if (!IsValidGuestEmail(req.Email)) { err = I18n.T(lang, "server.booking.pleaseEnterAValidEMailAddress"); return null; }
        string guestEmail = req.Email.Trim().ToLowerInvariant();
        string phone = BookingSettingsService.CleanText(req.Phone, 60);
        // For phone events the guest must give a number of at least three characters.
        if (ctx.Type.LocationKind == "phone" && phone.Length < 3) { err = I18n.T(lang, "server.booking.pleaseEnterYourPhoneNumber"); return null; }
        string notes = CleanMultiline(req.Notes, 4000);

        var answers = new List<BookingAnswer>();
        bool spam = notes.Length > 4000 || CountLinks(notes) > 3;
        foreach (BookingQuestion q in ctx.Type.Questions.Where(q => q is not null).Take(10))
        {
            // Answers are looked up by question id, and answers for unknown ids are ignored.
            // Multiline answers are cut to 2000 characters, single-line answers to 200.
            string value = CleanMultiline(
                req.Answers?.TryGetValue(q.Id, out string? v) == true ? v : null, q.Multiline ? 2000 : 200);
            // An empty answer fails only for a required question; otherwise it is left out.
            if (value.Length == 0) { if (q.Required) { err = I18n.T(lang, "server.booking.pleaseAnswer", q.Label); return null; } continue; }
            spam |= value.Length > 4000 || CountLinks(value) > 3;
            answers.Add(new BookingAnswer { QuestionId = q.Id, Label = q.Label, Value = value });
        }
        if (spam) { err = I18n.T(lang, "server.booking.thisBookingCouldNotBeAccepted"); return null; }
        return (guestName, guestEmail, phone, notes, answers);
    }

    private static int CountLinks(string s) => Regex.Count(s, @"(https?://|www\.)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Writes the host's calendar event for a new booking (isNew) or moves the existing one. It
    /// then marks guest and members ACCEPTED, stamps the booking id, saves again, copies the event
    /// to members, and returns the record with href, location and join URL. Returns null when the
    /// event cannot be written or read back.
    /// </summary>
    private async Task<(BookingRecord rec, CalendarObject cal, string? teamsError)?> WriteEventAsync(
        BookingRecord rec, BookingTypeContext ctx, BookingStaff host, List<Principal> members, bool isNew, CancellationToken ct)
    {
        string hostLang = UiLanguages.Normalize(host.Language) ?? "de";
        BookingEventType type = ctx.Type;
        // The guest is always the first attendee and is required; collective members follow, with
        // their addresses lower-cased.
        var attendees = new List<CalendarAttendeeDto> { new(rec.GuestEmail, rec.GuestName, "required") };
        attendees.AddRange(members.Select(m => new CalendarAttendeeDto(m.Name.ToLowerInvariant(), m.DisplayName, "required")));

        // A Teams meeting is requested only when the type uses Teams, the policy still allows it,
        // the integration is available and the host has a saved connection. Otherwise JoinUrl
        // stays empty and the mails say the online details will follow.
        bool wantTeams = type.LocationKind == "teams" && ctx.Policy.LocationKinds.Contains("teams")
                         && _teams.Available && _teams.GetConnection(host.Principal.Id) is not null;
        // Self-hosted meeting providers are requested only for new bookings, and only when the
        // policy still allows the kind.
        string? sovereignMeetingProvider = isNew && type.LocationKind is "livekit" or "jitsi" or "bbb" && ctx.Policy.LocationKinds.Contains(type.LocationKind)
            ? type.LocationKind : null;
        // Example title: a type "Intro" booked by Ann Lee gives "Intro (Ann Lee)".
        string title = type.Title + " (" + rec.GuestName + ")";
        DavCollection? col = await _store.GetDavCollectionBySlugAsync(host.Principal.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        // A reschedule needs the existing event. Its current SUMMARY is reused, so a title the
        // host changed in the calendar survives the move.
        if (!isNew)
        {
            DavResourceItem? item = col is null ? null : await CalendarStore.FindByUidAsync(_store, col.Id, rec.Uid, ct).ConfigureAwait(false);
            if (item is null) return null;
            string? existingTitle = CalendarObject.Parse(item.RawData)?.Master?.GetText("SUMMARY");
            if (existingTitle is { Length: > 0 }) title = existingTitle;
        }
        // For a reschedule, location, description, categories, attendees and the other isNew-only
        // arguments are passed as null; only UID, title, times and zone are set anew.
        var dto = new WebmailCalendarEventUpsertDto(
            rec.Uid, title, rec.StartUtc, rec.EndUtc,
            isNew ? LocationForCalendar(type, rec, hostLang) : null,
            isNew ? DescriptionForCalendar(type, rec, hostLang) : null,
            false, null, host.TimeZoneId,
            isNew && type.LocationKind == "link" ? type.LocationValue : null, null,
            "busy", null, isNew ? new List<string> { I18n.T(hostLang, "server.booking.category") } : null,
            isNew ? 15 : null, null, isNew ? attendees : null,
            false, isNew && wantTeams ? true : null, null, null, null, null,
            host.Language, null, null, sovereignMeetingProvider);
        var mail = new CalendarMailContext(rec.BaseUrl, host.Language, host.TimeZoneId);
        // A refusal is logged and turned into null, which callers report as a calendar error
        // without storing anything.
        CalendarSaveResult saved = await _calendar.UpsertAsync(host.Principal, dto, mail, ct).ConfigureAwait(false);
        if (!saved.Ok)
        {
            _logger.LogWarning("Booking {Id}: calendar refused the event ({Error}).", rec.Id, saved.Error);
            return null;
        }

        // The first save may have created the "default" calendar collection.
        col ??= await _store.GetDavCollectionBySlugAsync(host.Principal.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        DavResourceItem? stored = col is null ? null : await CalendarStore.FindByUidAsync(_store, col.Id, rec.Uid, ct).ConfigureAwait(false);
        CalendarObject? cal = stored is null ? null : CalendarObject.Parse(stored.RawData);
        // The event must be readable again after the save; otherwise the result is null even
        // though the calendar already holds it.
        if (col is null || stored is null || cal?.Master is not { } master) return null;
        // The booking itself is the guest's acceptance, so guest and members are stored as
        // ACCEPTED.
        CalendarEventFields.SetPartStat(master, rec.GuestEmail, "ACCEPTED", null);
        foreach (Principal m in members) CalendarEventFields.SetPartStat(master, m.Name, "ACCEPTED", null);
        master.Set(BookingIdProperty, rec.Id);
        // The second save stores the participation states and the booking id property, and returns
        // the item whose href goes into the record.
        stored = await CalendarStore.SaveAsync(_store, _bus, col, host.Principal.Id, stored, stored.HrefName, cal, ct).ConfigureAwait(false);

        // Collective: a copy in each member's own default calendar, so the slot blocks their
        // availability. The copy carries no invite nonce.
        foreach (Principal m in members)
            await WriteMemberCopyAsync(m, cal, stored.HrefName, ct).ConfigureAwait(false);

        // The join URL comes from the Teams meeting if one exists, otherwise from a static link
        // location.
        string join = CalendarEventFields.GetTeamsUrl(master);
        if (join.Length == 0 && type.LocationKind == "link") join = type.LocationValue;
        // Location is taken from the stored event, so it holds what the calendar actually kept.
        BookingRecord newRec = rec with { HrefName = stored.HrefName, Location = master.GetText("LOCATION"), JoinUrl = join };
        return (newRec, cal, saved.TeamsError);
    }

    /// <summary>
    /// Best effort: every failure except cancellation is only logged, and the booking goes ahead.
    /// The copy is made by serializing and parsing, so removing the nonce does not touch the host's
    /// object. An existing copy with the same UID keeps its own href; a new one takes the host's
    /// href.
    /// </summary>
    private async Task WriteMemberCopyAsync(Principal member, CalendarObject cal, string hrefName, CancellationToken ct)
    {
        try
        {
            await _store.EnsureDefaultDavCollectionsAsync(member.Id, ct).ConfigureAwait(false);
            DavCollection? col = await _store.GetDavCollectionBySlugAsync(member.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
            if (col is null) return;
            CalendarObject copy = CalendarObject.Parse(cal.ToIcs())!;
            copy.Master.Remove("X-EVRIBEX-INVITE-NONCE");
            DavResourceItem? existing = await CalendarStore.FindByUidAsync(_store, col.Id, cal.Uid, ct).ConfigureAwait(false);
            existing = await CalendarStore.SaveAsync(_store, _bus, col, member.Id, existing, existing?.HrefName ?? hrefName, copy, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Booking copy for {Member} failed.", member.Name);
        }
    }

    /// <summary>
    /// A change event is published only when an item was actually deleted.
    /// </summary>
    private async Task DeleteMemberCopyAsync(Guid memberId, string uid, CancellationToken ct)
    {
        DavCollection? col = await _store.GetDavCollectionBySlugAsync(memberId, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        DavResourceItem? item = col is null ? null : await CalendarStore.FindByUidAsync(_store, col.Id, uid, ct).ConfigureAwait(false);
        if (col is not null && item is not null && await _store.DeleteDavItemAsync(col.Id, item.HrefName, null, ct).ConfigureAwait(false))
            _bus.Publish(new GroupwareChangedEvent(memberId, DavCollectionKind.Calendar, col.Slug));
    }

    /// <summary>
    /// A phone type with a host number tells the guest to call that number; without one it names
    /// the guest's number. LocationLine relies on this when it checks whether the location ends
    /// with the guest's phone.
    /// </summary>
    private static string LocationForCalendar(BookingEventType type, BookingRecord rec, string lang) => type.LocationKind switch
    {
        "inPerson" => type.LocationValue.Length > 0 ? type.LocationValue : I18n.T(lang, "server.booking.inPerson"),
        "phone" => type.LocationValue.Length > 0
            ? I18n.T(lang, "server.booking.phone", new { value = type.LocationValue })
            : I18n.T(lang, "server.booking.phone2", new { phone = rec.GuestPhone }),
        "link" => type.LocationValue,
        // Online meetings carry no location text here.
        _ => string.Empty
    };

    /// <summary>
    /// The description starts with the type's description, then a booked-through line, guest name
    /// and address, phone, notes and every answer, each separated by blank lines and trimmed at the
    /// end.
    /// </summary>
    private static string DescriptionForCalendar(BookingEventType type, BookingRecord rec, string lang)
    {
        var sb = new StringBuilder();
        if (type.Description.Length > 0) sb.AppendLine(type.Description).AppendLine();
        sb.AppendLine(I18n.T(lang, "server.booking.bookedThroughEvribexBookingPages"));
        sb.AppendLine($"{I18n.T(lang, "server.booking.guest")}: {rec.GuestName} <{rec.GuestEmail}>");
        if (rec.GuestPhone.Length > 0) sb.AppendLine($"{I18n.T(lang, "server.booking.phone3")}: {rec.GuestPhone}");
        if (rec.Notes.Length > 0) sb.AppendLine().AppendLine($"{I18n.T(lang, "server.booking.note")}:").AppendLine(rec.Notes);
        foreach (BookingAnswer a in rec.Answers) sb.AppendLine().AppendLine($"{a.Label}:").AppendLine(a.Value);
        return sb.ToString().TrimEnd();
    }

    // ---- manage (guest side) ------------------------------------------

    public async Task<SortedDictionary<DateTimeOffset, List<BookingStaff>>?> RescheduleSlotsAsync(BookingRecord b, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // Round robin stays with the current host, while collective checks all members. The
        // booking's own UID and its own per-day count are left out so its current slot can be
        // offered again.
        BookingTypeContext? ctx = await ResolveForBookingAsync(b, ct).ConfigureAwait(false);
        return ctx is null ? null : await AvailabilityAsync(ctx, from, to, null, IsCollective(ctx.Type) ? null : b.HostId, b.Uid, b.Id, ct).ConfigureAwait(false);
    }

    public async Task<BookingTypeContext?> ContextForBookingAsync(BookingRecord b, CancellationToken ct) =>
        await ResolveForBookingAsync(b, ct).ConfigureAwait(false);

    public async Task<BookingResult> RescheduleAsync(BookingRecord b, DateTimeOffset newStart, string timeZone, string lang, CancellationToken ct)
    {
        // These checks outside the lock give fast answers; the cancelled check is repeated under
        // the lock after re-reading.
        if (!b.IsConfirmed) return Fail("CANCELLED", I18n.T(lang, "server.booking.thisAppointmentWasCanceled"));
        if (b.StartUtc <= DateTimeOffset.UtcNow) return Fail("PAST", I18n.T(lang, "server.booking.pastAppointmentsCannotBeRescheduled"));
        BookingTypeContext? ctx = await ResolveForBookingAsync(b, ct).ConfigureAwait(false);
        if (ctx is null) return Fail("NOT_AVAILABLE", I18n.T(lang, "server.booking.thisAppointmentCanNoLongerBe"));

        DateTimeOffset start = newStart.ToUniversalTime();
        await _bookLock.WaitAsync(ct).ConfigureAwait(false);
        BookingRecord rec; CalendarObject cal;
        try
        {
            b = GetBooking(b.Id) ?? b; // re-read: a concurrent reschedule/cancel must not be overwritten
            if (!b.IsConfirmed) return Fail("CANCELLED", I18n.T(lang, "server.booking.thisAppointmentWasCanceled"));
            // Same one-minute re-check as in BookAsync, again leaving out this booking's UID and
            // per-day count.
            SortedDictionary<DateTimeOffset, List<BookingStaff>> open = await AvailabilityAsync(ctx, start.AddMinutes(-1), start.AddMinutes(1), null, IsCollective(ctx.Type) ? null : b.HostId, b.Uid, b.Id, ct).ConfigureAwait(false);
            BookingStaff? host = ctx.Staff.FirstOrDefault(s => s.Principal.Id == b.HostId);
            // The current host must be free at the new start. Reschedule never hands the booking
            // to someone else.
            if (host is null || !open.TryGetValue(start, out List<BookingStaff>? free) || !free.Any(s => s.Principal.Id == b.HostId))
                return Fail("SLOT_TAKEN", I18n.T(lang, "server.booking.thisTimeIsNotAvailablePlease"), 409);

            // A reschedule whose calendar object has disappeared is really a cancellation: never resurrect.
            if (!await HostEventExistsAsync(b, ct).ConfigureAwait(false))
            {
                // This is recorded as cancelled by "calendar", and no mails are sent.
                await PersistBookingAsync(b with { Status = BookingRecord.StatusCancelled, CancelledAtUtc = DateTimeOffset.UtcNow, CancelledBy = "calendar" }, ct).ConfigureAwait(false);
                return Fail("CANCELLED", I18n.T(lang, "server.booking.thisAppointmentWasCanceled"));
            }
            var members = new List<Principal>();
            // Members who no longer exist are skipped, so they get no copy and no attendee update.
            foreach (Guid id in b.MemberIds) { Principal? m = await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false); if (m is not null) members.Add(m); }
            // The duration is kept. ReminderSentAtUtc is cleared so the new time gets a reminder,
            // and ConfirmedAtUtc is reset, which decides whether that reminder is sent.
            BookingRecord draft = b with
            {
                StartUtc = start,
                EndUtc = start + (b.EndUtc - b.StartUtc),
                RescheduleCount = b.RescheduleCount + 1,
                ReminderSentAtUtc = null,
                ConfirmedAtUtc = DateTimeOffset.UtcNow,
                GuestTimeZone = BookingSettingsService.CleanZone(timeZone) ?? b.GuestTimeZone
            };
            (BookingRecord rec, CalendarObject cal, string? teamsError)? wr = await WriteEventAsync(draft, ctx, host, members, false, ct).ConfigureAwait(false);
            if (wr is null) return Fail("CALENDAR_ERROR", I18n.T(lang, "server.booking.theAppointmentCouldNotBeMoved"), 500);
            // The original location text is kept. The join URL is replaced only when the write
            // produced a new one.
            rec = wr.Value.rec with
            {
                Location = b.Location,
                JoinUrl = wr.Value.rec.JoinUrl.Length > 0 ? wr.Value.rec.JoinUrl : b.JoinUrl
            };
            cal = wr.Value.cal;
            await PersistBookingAsync(rec, ct).ConfigureAwait(false);
        }
        finally { _bookLock.Release(); }

        string manageUrl = await ManageUrlAsync(rec, ct).ConfigureAwait(false);
        await SendGuestAsync(rec, cal, "rescheduled", manageUrl, null, ct).ConfigureAwait(false);
        // The staff mail shows the previous start alongside the new time.
        await NotifyStaffAsync(rec, ctx.Staff, "rescheduled", null, b.StartUtc, ct).ConfigureAwait(false);
        return new BookingResult(true, null, null, rec, manageUrl, 200);
    }

    /// <summary>Is the host's booking event still there? false also when the host vanished or its collection is gone.</summary>
    private async Task<bool> HostEventExistsAsync(BookingRecord b, CancellationToken ct)
    {
        // Returns false when the host has no default calendar or the UID is not found in it.
        DavCollection? col = await _store.GetDavCollectionBySlugAsync(b.HostId, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        return col is not null && await CalendarStore.FindByUidAsync(_store, col.Id, b.Uid, ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// CancelAsync: guests cannot cancel once the appointment has ended, while any other value of
    /// by can. It deletes the host's event and the member copies, then stores the record as
    /// cancelled. The guest is always mailed; staff only when the guest cancelled or the booking
    /// had members.
    /// </summary>
    public async Task<BookingResult> CancelAsync(BookingRecord b, string by, string? reason, string lang, CancellationToken ct)
    {
        CalendarObject? cal = null;
        await _bookLock.WaitAsync(ct).ConfigureAwait(false);
        BookingRecord rec;
        try
        {
            b = GetBooking(b.Id) ?? b; // re-read under the book lock: a concurrent cancel/reschedule must not drive the JSON record back (cancellation mail twice, etc.)
            if (!b.IsConfirmed) return Fail("CANCELLED", I18n.T(lang, "server.booking.thisAppointmentIsAlreadyCanceled"));
            if (by == "guest" && b.EndUtc <= DateTimeOffset.UtcNow) return Fail("PAST", I18n.T(lang, "server.booking.pastAppointmentsCannotBeCanceled"));

            Principal? host = await _store.GetPrincipalByIdAsync(b.HostId, ct).ConfigureAwait(false);
            if (host is not null)
            {
                DavCollection? col = await _store.GetDavCollectionBySlugAsync(host.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
                DavResourceItem? item = col is null ? null : await CalendarStore.FindByUidAsync(_store, col.Id, b.Uid, ct).ConfigureAwait(false);
                if (item is not null)
                {
                    // The event is parsed before it is deleted so the cancel mail can carry its
                    // ICS. When it is already gone, cal stays null and the guest mail has no
                    // calendar attachment.
                    cal = CalendarObject.Parse(item.RawData);
                    BookingProfile? host2 = GetProfile(host.Id);
                    // When the host has no profile, language "de" and the Europe/Berlin zone are
                    // used for the calendar mail context.
                    await _calendar.DeleteAsync(host, item.HrefName, null, null, false, new CalendarMailContext(b.BaseUrl, host2?.Language ?? "de", host2?.TimeZone ?? "Europe/Berlin"), ct).ConfigureAwait(false);
                }
            }
            // Members' copies are deleted whether or not the host's event was found.
            foreach (Guid m in b.MemberIds) await DeleteMemberCopyAsync(m, b.Uid, ct).ConfigureAwait(false);

            // The reason is cleaned and cut to 1000 characters.
            rec = b with { Status = BookingRecord.StatusCancelled, CancelledAtUtc = DateTimeOffset.UtcNow, CancelledBy = by, CancelReason = CleanMultiline(reason, 1000) };
            await PersistBookingAsync(rec, ct).ConfigureAwait(false);
        }
        finally { _bookLock.Release(); }

        // The "book again" link is offered only when the booking's type still resolves.
        BookingTypeContext? ctx = await ResolveForBookingAsync(rec, ct).ConfigureAwait(false);
        await SendGuestAsync(rec, cal, "cancelled", null, ctx is null ? null : BookingPageUrl(rec.BaseUrl, ctx.Profile, ctx.Type), ct).ConfigureAwait(false);
        if (by == "guest" || rec.MemberIds.Count > 0)
            await NotifyStaffAsync(rec, ctx?.Staff ?? [], "cancelled", null, null, ct).ConfigureAwait(false);
        return new BookingResult(true, null, null, rec, null, 200);
    }

    public static string BookingPageUrl(string baseUrl, BookingProfile p, BookingEventType t) => $"{baseUrl.TrimEnd('/')}/book/{p.Slug}/{t.Slug}";

    // ---- host agenda maintenance --------------------------------------

    /// <summary>
    /// Runs after every change of the host's default calendar: an upcoming booking whose event no
    /// longer exists — deleted in Outlook/Exchange/anywhere — is cancelled here and the guest is
    /// informed.
    /// </summary>
    public async Task<int> ReconcileHostCalendarAsync(Guid hostId, CancellationToken ct)
    {
        // Only confirmed bookings of this host that have not yet ended are checked. A failure on
        // one booking is logged and the loop goes on; the count of bookings cancelled is returned.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        int cancelled = 0;
        foreach (BookingRecord b in _bookings.Values.Where(b => b.IsConfirmed && b.HostId == hostId && b.EndUtc > now).ToList())
        {
            try
            {
                // This unlocked check avoids the lock for events that still exist;
                // CancelDeletedEventAsync checks again under the lock.
                if (await HostEventExistsAsync(b, ct).ConfigureAwait(false)) continue;
                BookingResult r = await CancelDeletedEventAsync(b, ct).ConfigureAwait(false);
                if (r.Ok) cancelled++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Booking {Id}: check after a calendar change failed.", b.Id);
            }
        }
        return cancelled;
    }

    /// <summary>Whether the host still has upcoming confirmed bookings; without any, the calendar reconciliation can be skipped.</summary>
    public bool HostsOpenBookings(Guid hostId)
    {
        // Uses the same filter as ReconcileHostCalendarAsync, so a false result means
        // reconciliation would check nothing.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return _bookings.Values.Any(b => b.IsConfirmed && b.HostId == hostId && b.EndUtc > now);
    }

    private async Task<BookingResult> CancelDeletedEventAsync(BookingRecord b, CancellationToken ct)
    {
        await _bookLock.WaitAsync(ct).ConfigureAwait(false);
        BookingRecord rec;
        try
        {
            b = GetBooking(b.Id) ?? b; // a guest cancel may have raced this reconciliation; never cancel a second time
            // These messages are not localized; the only callers look at Ok and nothing else.
            if (!b.IsConfirmed) return Fail("CANCELLED", "Already canceled.");
            if (await HostEventExistsAsync(b, ct).ConfigureAwait(false)) return Fail("EXISTS", "The event still exists.");
            // The host's event is gone, so the member copies are removed here as well.
            foreach (Guid m in b.MemberIds) await DeleteMemberCopyAsync(m, b.Uid, ct).ConfigureAwait(false);
            // The cancellation is recorded as done by the host with an empty reason, which selects
            // the host-cancelled wording in the staff mails.
            rec = b with { Status = BookingRecord.StatusCancelled, CancelledAtUtc = DateTimeOffset.UtcNow, CancelledBy = "host", CancelReason = string.Empty };
            await PersistBookingAsync(rec, ct).ConfigureAwait(false);
        }
        finally { _bookLock.Release(); }

        _logger.LogInformation("Booking {Id}: event deleted in the host calendar, booking canceled and guest informed.", rec.Id);
        BookingTypeContext? ctx = await ResolveForBookingAsync(rec, ct).ConfigureAwait(false);
        // The host's event is gone, so the cancel ICS is rebuilt from the record.
        await SendGuestAsync(rec, CancelledEventFor(rec), "cancelled", null, ctx is null ? null : BookingPageUrl(rec.BaseUrl, ctx.Profile, ctx.Type), ct).ConfigureAwait(false);
        // Staff are mailed only for collective bookings; the host deleted the event and needs no
        // mail.
        if (rec.MemberIds.Count > 0)
            await NotifyStaffAsync(rec, ctx?.Staff ?? [], "cancelled", null, null, ct).ConfigureAwait(false);
        return new BookingResult(true, null, null, rec, null, 200);
    }

    /// <summary>Minimal VEVENT (same UID) rebuilt from the booking record, sent with METHOD:CANCEL so the guest's calendar client can remove the appointment. Returns null when the record has no UID.</summary>
    internal static CalendarObject? CancelledEventFor(BookingRecord b)
    {
        // Times are written in UTC basic format, for example 20250101T090000Z. SEQUENCE is the
        // reschedule count plus one, so 1 for a booking never moved.
        string Ut(DateTimeOffset d) => d.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(b.Uid)) return null;
        var sb = new StringBuilder()
            .Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:").Append(CalendarStore.ProdId).Append("\r\n")
            .Append("BEGIN:VEVENT\r\n")
            .Append("UID:").Append(ICalText.Escape(b.Uid)).Append("\r\n")
            .Append("DTSTAMP:").Append(Ut(DateTimeOffset.UtcNow)).Append("\r\n")
            .Append("DTSTART:").Append(Ut(b.StartUtc)).Append("\r\n")
            .Append("DTEND:").Append(Ut(b.EndUtc)).Append("\r\n")
            .Append("SEQUENCE:").Append((b.RescheduleCount + 1).ToString(CultureInfo.InvariantCulture)).Append("\r\n")
            .Append("SUMMARY:").Append(ICalText.Escape(b.EventTitle)).Append("\r\n");
        // ORGANIZER is added only for an address with '@'. Quotes in the name become apostrophes
        // and line breaks become spaces, so the CN value stays one quoted line.
        if (b.HostEmail.Contains('@'))
            sb.Append("ORGANIZER;CN=\"").Append(b.HostName.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ")).Append("\":mailto:").Append(b.HostEmail).Append("\r\n");
        sb.Append("END:VEVENT\r\nEND:VCALENDAR\r\n");
        return CalendarObject.Parse(sb.ToString());
    }

    /// <summary>
    /// Sends reminders that are due, removes very old records and prunes rate counters. A reminder
    /// is due at start minus ReminderMinutes: a 10:00 start with 60 minutes becomes due at 9:00. A
    /// booking confirmed at 9:30 gets no reminder and is just marked as sent.
    /// </summary>
    public async Task RunMaintenanceAsync(CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (BookingRecord b in _bookings.Values.Where(b => b.IsConfirmed && b.ReminderMinutes > 0 && b.ReminderSentAtUtc is null && b.StartUtc > now).ToList())
        {
            DateTimeOffset due = b.StartUtc.AddMinutes(-b.ReminderMinutes);
            if (now < due) continue;
            try
            {
                // A booking whose host event has vanished is cancelled instead of reminded.
                if (!await HostEventExistsAsync(b, ct).ConfigureAwait(false)) { await CancelDeletedEventAsync(b, ct).ConfigureAwait(false); continue; }
                // A booking confirmed after the reminder time already got its confirmation mail;
                // it gets no extra reminder.
                if (b.ConfirmedAtUtc < due)
                    await SendGuestAsync(b, null, "reminder", await ManageUrlAsync(b, ct).ConfigureAwait(false), null, ct).ConfigureAwait(false);
                // ReminderSentAtUtc is set even when no mail was sent, so the booking is not
                // picked again. An exception before this line leaves it unset, and the next run
                // retries.
                await PersistBookingAsync(b with { ReminderSentAtUtc = now }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Reminder for booking {Id} failed.", b.Id);
            }
        }

        // Old records are kept for history; only the very old ones leave the file.
        DateTimeOffset cutoff = now.AddDays(-400);
        // Records are removed by end time, whatever their status, more than 400 days after they
        // ended.
        List<string> old = _bookings.Values.Where(b => b.EndUtc < cutoff).Select(b => b.Id).ToList();
        if (old.Count > 0)
        {
            await _fileLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                foreach (string id in old) _bookings.TryRemove(id, out _);
                await WriteAsync(_bookingsPath, _bookings.Values.OrderBy(x => x.StartUtc).ToList(), ct).ConfigureAwait(false);
            }
            finally { _fileLock.Release(); }
        }

        long tick = Environment.TickCount64;
        // A key is dropped when its queue is empty or its oldest timestamp is more than a day old;
        // the longest window BookAsync uses is one day.
        foreach ((string key, Queue<long> q) in _rate)
            lock (q) { if (q.Count == 0 || tick - q.Peek() > TimeSpan.FromDays(1).TotalMilliseconds) _rate.TryRemove(key, out _); }
    }

    // ---- mails ---------------------------------------------------------

    private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s);
    /// <summary>
    /// Formats start and end in the given language and time zone for mail subjects and rows.
    /// </summary>
    private static string When(BookingRecord b, string language, string tz) =>
        CalendarInvitationMailer.FormatWhen(b.StartUtc, b.EndUtc, false, new CalendarMailContext(string.Empty, language, tz));

    /// <summary>Where the appointment takes place, worded for the guest or for the staff (text mail).</summary>
    private static string LocationLine(BookingRecord b, string lang, bool forGuest = true) => b.LocationKind switch
    {
        "teams" when b.JoinUrl.Length > 0 => I18n.T(lang, "server.booking.microsoftTeamsMeeting"),
        "teams" => I18n.T(lang, "server.booking.onlineDetailsFollow"),
        "livekit" when b.JoinUrl.Length > 0 => "evribex Video (LiveKit)", "livekit" => I18n.T(lang, "server.booking.onlineDetailsFollow"),
        "jitsi" when b.JoinUrl.Length > 0 => "Jitsi Meet", "jitsi" => I18n.T(lang, "server.booking.onlineDetailsFollow"),
        "bbb" when b.JoinUrl.Length > 0 => "BigBlueButton", "bbb" => I18n.T(lang, "server.booking.onlineDetailsFollow"),
        "link" => I18n.T(lang, "server.booking.onlineMeeting"),
        "phone" when b.GuestPhone.Length > 0 && b.Location.EndsWith(b.GuestPhone, StringComparison.Ordinal)
            => forGuest ? I18n.T(lang, "server.booking.phoneWeWillCallYou", new { phone = b.GuestPhone }) : I18n.T(lang, "server.booking.phoneCallTheGuest", new { phone = b.GuestPhone }),
        "phone" => forGuest
            ? I18n.T(lang, "server.booking.phonePleaseCall", new { number = (b.Location.IndexOf(": ", StringComparison.Ordinal) >= 0 ? b.Location[(b.Location.IndexOf(": ", StringComparison.Ordinal) + 2)..] : b.Location) })
            : I18n.T(lang, "server.booking.phoneTheGuestCalls", new { number = (b.Location.IndexOf(": ", StringComparison.Ordinal) >= 0 ? b.Location[(b.Location.IndexOf(": ", StringComparison.Ordinal) + 2)..] : b.Location) }),
        _ => b.Location
    };

    /// <summary>The meeting location as the guest should read it.</summary>
    public static string GuestLocation(BookingRecord b) => LocationLine(b, UiLanguages.Normalize(b.Language) ?? "de");

    /// <summary>
    /// Sends the guest mail from the host's principal; if the host principal no longer exists, no
    /// mail is sent. Subject, rows and buttons depend on kind. The ICS part is a CANCEL with the
    /// guest DECLINED for cancellations, a REQUEST for confirmations and reschedules, and absent
    /// for reminders or when no calendar object is given.
    /// </summary>
    private async Task SendGuestAsync(BookingRecord b, CalendarObject? cal, string kind, string? manageUrl, string? bookAgainUrl, CancellationToken ct)
    {
        Principal? host = await _store.GetPrincipalByIdAsync(b.HostId, ct).ConfigureAwait(false);
        if (host is null) return;
        string lang = UiLanguages.Normalize(b.Language) ?? "de";
        // Times in the guest mail use the guest's stored zone.
        string when = When(b, lang, b.GuestTimeZone);
        string headline = kind switch
        {
            "rescheduled" => I18n.T(lang, "server.booking.yourAppointmentHasBeenRescheduled"),
            "cancelled" => I18n.T(lang, "server.booking.yourAppointmentHasBeenCanceled"),
            "reminder" => I18n.T(lang, "server.booking.reminderOfYourAppointment"),
            _ => I18n.T(lang, "server.booking.yourAppointmentIsConfirmed")
        };
        string verb = kind switch
        {
            "rescheduled" => I18n.T(lang, "server.booking.rescheduled"),
            "cancelled" => I18n.T(lang, "server.booking.canceled"),
            "reminder" => I18n.T(lang, "server.booking.reminder"),
            _ => I18n.T(lang, "server.booking.confirmed")
        };
        // Example shape: "<verb>: Intro with Anna @ <when>", with the verb and "with" localized.
        string subject = $"{verb}: {b.EventTitle} {I18n.T(lang, "server.booking.with")} {b.HostName} @ {when}";
        var rows = new List<(string k, string v, string? href)>
        {
            (I18n.T(lang, "server.booking.what"), b.EventTitle, null),
            (I18n.T(lang, "server.booking.when"), when, null),
            (I18n.T(lang, "server.booking.with2"), b.HostName, null)
        };
        string locText = LocationLine(b, lang);
        if (locText.Length > 0) rows.Add((I18n.T(lang, "server.booking.where"), locText, null));
        // The join link is shown as a clickable row except on cancellations.
        if (kind != "cancelled" && b.JoinUrl.Length > 0) rows.Add((I18n.T(lang, "server.booking.link"), b.JoinUrl, b.JoinUrl));
        if (kind == "cancelled" && b.CancelReason.Length > 0) rows.Add((I18n.T(lang, "server.booking.reason"), b.CancelReason, null));

        var buttons = new List<(string label, string href, string color)>();
        // A join button appears only for online meeting kinds with a URL; a plain "link" location
        // shows only the row.
        if (kind != "cancelled" && b.JoinUrl.Length > 0 && b.LocationKind is "teams" or "livekit" or "jitsi" or "bbb") buttons.Add((b.LocationKind == "teams" ? I18n.T(lang, "server.booking.joinTeamsMeeting") : I18n.T(lang, "server.booking.onlineMeeting"), b.JoinUrl, "#4B53BC"));
        if (kind != "cancelled" && manageUrl is not null) buttons.Add((I18n.T(lang, "server.booking.rescheduleOrCancel"), manageUrl, "#1F5FBF"));
        if (kind == "cancelled" && bookAgainUrl is not null) buttons.Add((I18n.T(lang, "server.booking.bookANewTime"), bookAgainUrl, "#1F5FBF"));

        (string html, string text) mail = BuildMail(lang, headline, kind == "cancelled", rows, null, buttons);
        string? icsMethod = null; string? icsBody = null;
        if (cal?.Master is not null)
        {
            if (kind == "cancelled")
            {
                icsMethod = CalendarInvitationRules.MethodCancel;
                icsBody = ITipMessages.BuildCancel(cal, [new CalendarAttendee(b.GuestEmail, b.GuestName, "DECLINED", CalendarInvitationRules.RoleRequiredParticipant, false, "INDIVIDUAL")], null, CalendarStore.ProdId);
            }
            else if (kind is "confirmed" or "rescheduled")
            {
                icsMethod = CalendarInvitationRules.MethodRequest;
                icsBody = ITipMessages.BuildRequest(cal, CalendarStore.ProdId);
            }
        }
        // Guest mails go to the booking's guest address alone.
        await SendAsync(host, b.GuestEmail, subject, mail.html, mail.text, icsMethod, icsBody, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Mails the host first and then each collective member, each in their own language and time
    /// zone. All mails are sent from the host's principal. Details include notes and answers, and
    /// the button opens the booking app in webmail.
    /// </summary>
    private async Task NotifyStaffAsync(BookingRecord b, IReadOnlyList<BookingStaff> staff, string kind, string? teamsError, DateTimeOffset? previousStart, CancellationToken ct)
    {
        Principal? host = await _store.GetPrincipalByIdAsync(b.HostId, ct).ConfigureAwait(false);
        if (host is null) return;
        // Everyone the booking took place for: the host and, for collective bookings, the other
        // members — each with their own language and time zone.
        var people = new List<(Principal person, string lang, string tz)>();
        BookingStaff? hostEntry = staff.FirstOrDefault(s => s.Principal.Id == b.HostId);
        BookingProfile? hp = GetProfile(b.HostId);
        // The host's zone falls back from the staff entry to the profile and finally to the
        // guest's zone.
        people.Add((host, hostEntry?.Language ?? hp?.Language ?? "de", hostEntry?.TimeZoneId ?? hp?.TimeZone ?? b.GuestTimeZone));
        foreach (Guid id in b.MemberIds)
        {
            BookingStaff? s = staff.FirstOrDefault(x => x.Principal.Id == id);
            Principal? m = s?.Principal ?? await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            if (m is not null) people.Add((m, s?.Language ?? "de", s?.TimeZoneId ?? b.GuestTimeZone));
        }

        foreach ((Principal person, string personLang, string personTz) in people)
        {
            // The user language service, when present, has the final say over the staff language.
            string lang = _languages?.ForUser(person.Id, personLang) ?? UiLanguages.Normalize(personLang) ?? "de";
            string when = When(b, lang, personTz);
            string headline = kind switch
            {
                "rescheduled" => I18n.T(lang, "server.booking.bookingRescheduled"),
                "cancelled" => I18n.T(lang, "server.booking.bookingCanceled"),
                _ => I18n.T(lang, "server.booking.newBooking")
            };
            string verb = kind switch
            {
                "rescheduled" => I18n.T(lang, "server.booking.rescheduledTheAppointment", new { name = b.GuestName }),
                "cancelled" => b.CancelledBy == "host" ? I18n.T(lang, "server.booking.theAppointmentWasCanceledTheGuest") : I18n.T(lang, "server.booking.canceledTheAppointment", new { name = b.GuestName }),
                _ => I18n.T(lang, "server.booking.bookedAnAppointment", new { name = b.GuestName })
            };
            string subject = $"{headline}: {b.EventTitle} {I18n.T(lang, "server.booking.with")} {b.GuestName} @ {when}";
            var rows = new List<(string k, string v, string? href)>
            {
                (I18n.T(lang, "server.booking.what"), b.EventTitle, null),
                (I18n.T(lang, "server.booking.when"), when, null)
            };
            // For a reschedule, the previous slot is shown with the same duration as the current
            // one.
            if (previousStart is { } prev)
            {
                rows.Add((I18n.T(lang, "server.booking.before"), CalendarInvitationMailer.FormatWhen(prev, prev + (b.EndUtc - b.StartUtc), false, new CalendarMailContext(string.Empty, lang, personTz)), null));
            }
            rows.Add((I18n.T(lang, "server.booking.guest"), $"{b.GuestName} <{b.GuestEmail}>", null));
            // For phone events the number is already in the location line, so it is not listed
            // again.
            if (b.GuestPhone.Length > 0 && b.LocationKind != "phone") rows.Add((I18n.T(lang, "server.booking.phone3"), b.GuestPhone, null));
            // The host is named only in collective bookings or in mails to someone other than the
            // host.
            if (b.MemberIds.Count > 0 || person.Id != b.HostId) rows.Add((I18n.T(lang, "server.booking.host"), b.HostName, null));
            string locText = LocationLine(b, lang, false);
            if (locText.Length > 0) rows.Add((I18n.T(lang, "server.booking.where"), locText, null));
            if (b.CancelReason.Length > 0) rows.Add((I18n.T(lang, "server.booking.reason"), b.CancelReason, null));
            // Only BookAsync passes a Teams error, so this note appears only on new bookings.
            if (teamsError is not null) rows.Add((I18n.T(lang, "server.booking.note2"), I18n.T(lang, "server.booking.teamsMeetingCouldNotBeCreated", new { error = teamsError }), null));

            var details = new StringBuilder();
            if (b.Notes.Length > 0) details.AppendLine($"{I18n.T(lang, "server.booking.note")}: {b.Notes}");
            foreach (BookingAnswer a in b.Answers) details.AppendLine($"{a.Label}: {a.Value}");

            (string html, string text) mail = BuildMail(lang, verb, kind == "cancelled", rows, details.Length > 0 ? details.ToString().TrimEnd() : null,
                [new(I18n.T(lang, "server.booking.openBookingPagesInWebmail"), b.BaseUrl.TrimEnd('/') + "/mail/?app=booking", "#1F5FBF")]);
            await SendAsync(host, person.Name, $"{subject}", mail.html, mail.text, null, null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends one mail with an optional iTIP method and ICS body. Failures, whether reported or
    /// thrown, are only logged, except cancellation, so callers never fail because of mail.
    /// </summary>
    private async Task SendAsync(Principal sender, string to, string subject, string html, string text, string? method, string? ics, CancellationToken ct)
    {
        try
        {
            ComposeMailResultDto res = await _delivery.ComposeAndSendAsync(sender, new ComposeMailRequestDto(
                sender.Name, new[] { to }, null, null, subject, html, text, null, null, null, null, null,
                string.IsNullOrWhiteSpace(sender.DisplayName) ? null : sender.DisplayName, null, null,
                null, null, method, ics),
                ct: ct).ConfigureAwait(false);
            if (!res.Succeeded)
                _logger.LogWarning("Booking mail to {To} not sent: {Code} {Message}", to, res.ErrorCode, res.ErrorMessage);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Booking mail to {To} failed.", to);
        }
    }

    // All values are HTML-encoded here; links are only rendered for safe http(s) URLs.
    private static (string html, string text) BuildMail(string lang, string headline, bool cancelled, IReadOnlyList<(string k, string v, string? href)> rows, string? details, IReadOnlyList<(string label, string href, string color)> buttons)
    {
        // The text part lists the headline, each row as "key: value", the details, and each button
        // as "label: URL".
        var text = new StringBuilder();
        text.AppendLine(headline).AppendLine();
        foreach ((string k, string v, _) in rows) text.AppendLine($"{k}: {v}");
        if (details is not null) text.AppendLine().AppendLine(details);
        foreach ((string label, string href, _) in buttons) text.AppendLine().AppendLine($"{label}: {href}");

        var html = new StringBuilder();
        html.Append("<div style=\"font-family:Segoe UI,Helvetica,Arial,sans-serif;max-width:640px;color:#1F2937\">");
        html.Append($"<p style=\"margin:0 0 12px;padding:10px 12px;border-radius:6px;background:{(cancelled ? "#FDECEC" : "#EEF4FC")};color:{(cancelled ? "#9B1C1C" : "#1E3A8A")};font-weight:600\">{Enc(headline)}</p>");
        html.Append($"<div style=\"border:1px solid #D9DEE7;border-left:4px solid {(cancelled ? "#B91C1C" : "#1F5FBF")};border-radius:8px;padding:16px 18px\">");
        html.Append("<table style=\"border-collapse:collapse;font-size:14px\">");
        foreach ((string k, string v, string? href) in rows)
        {
            // A row value becomes a link only when SafeHttpUrl accepts its href; otherwise it is
            // plain encoded text.
            string value = PublicBaseUrlGuard.SafeHttpUrl(href) is { } safeHref ? $"<a href=\"{Enc(safeHref)}\" style=\"color:#1F5FBF\">{Enc(v)}</a>" : Enc(v);
            html.Append($"<tr><td style=\"padding:3px 14px 3px 0;color:#6B7280;vertical-align:top;white-space:nowrap\">{Enc(k)}</td><td style=\"padding:3px 0\">{value}</td></tr>");
        }
        html.Append("</table>");
        if (details is not null) html.Append($"<div style=\"margin-top:12px;font-size:14px;white-space:pre-wrap\">{Enc(details)}</div>");
        if (buttons.Count > 0)
        {
            html.Append("<div style=\"margin-top:16px\">");
            // A button is rendered only when SafeHttpUrl accepts its URL, and its label and URL
            // are HTML-encoded.
            foreach ((string label, string href, string color) in buttons)
                if (PublicBaseUrlGuard.SafeHttpUrl(href) is { } safeHref)
                    html.Append($"<a href=\"{Enc(safeHref)}\" style=\"display:inline-block;margin:0 6px 6px 0;background:{color};color:#fff;text-decoration:none;padding:9px 16px;border-radius:6px;font-weight:600;font-size:14px\">{Enc(label)}</a>");
            html.Append("</div>");
        }
        html.Append("</div>");
        html.Append($"<p style=\"margin-top:18px;font-size:12px;color:#9CA3AF\">{Enc(I18n.T(lang, "server.booking.sentWithEvribexSovereignMailGroupware"))}</p>");
        html.Append("</div>");
        return (html.ToString(), text.ToString().TrimEnd());
    }

    private static string CleanMultiline(string? s, int max)
    {
        // CRLF and lone CR both become LF before trimming.
        string t = (s ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Control characters other than newline and tab are removed. Example: "a\r\nb" followed by
        // a bell character becomes "a\nb".
        t = new string(t.Where(c => c is '\n' or '\t' || !char.IsControl(c)).ToArray());
        // The text is cut to max characters after cleaning, so the limit applies to what is
        // stored.
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// Failures default to HTTP status 400 and carry no record or manage URL.
    /// </summary>
    private static BookingResult Fail(string error, string? message, int status = 400) => new(false, error, message, null, null, status);
}
