using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

/// <summary>
/// Teilen für CalDAV: jeder von einem anderen Konto freigegebene Kalender
/// erscheint als eigene Sammlung mit dem Pfadsegment <c>sh-&lt;Besitzer-ID&gt;-&lt;Slug&gt;</c>. Der
/// <c>sh-</c>-Präfix vor der Besitzer-ID hält geteilte Mappen klar von den eigenen getrennt.
/// </summary>
public sealed class SharedCalendarDav
{
    private readonly CalendarService _calendars;
    private readonly SharingService _sharing;
    private readonly IMailStore _store;

    public SharedCalendarDav(CalendarService calendars, SharingService sharing, IMailStore store)
    {
        _calendars = calendars;
        _sharing = sharing;
        _store = store;
    }

    /// <summary>
    /// Gibt an, ob der Eintrag einen als <em>privat</em> gekennzeichneten Termin enthält.
    /// </summary>
    /// <returns>
    /// <c>true</c>, wenn mindestens ein Termin des Eintrags privat ist.
    /// </returns>
    public static bool IsPrivate(DavResourceItem item)
    {
        var ic = CalendarObject.Parse(item.RawData);
        return ic is not null && ic.Events.Any(e =>
            CalendarEventFields.IsPrivate(e));
    }

    /// <param name="ownerId">Der Besitzer des Kalenders; bei seinem eigenen Konto nichts zu schützen.</param>
    public static bool IsProtectedFrom(Principal actor, Guid ownerId, DavResourceItem? item)
        => item is { DeletedAtUtc: null } && ownerId != actor.Id && IsPrivate(item);

    /// <summary>
    /// When there is no existing entry, or it is already deleted, nothing is protected. Write alone
    /// then allows creating or overwriting it.
    /// </summary>
    public static bool MayChange(Principal actor, Guid ownerId, SharePermissions rights, DavResourceItem? existing)
        => ownerId == actor.Id || (rights.HasFlag(SharePermissions.Write) && !IsProtectedFrom(actor, ownerId, existing));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the owner may always delete. Anyone else needs Delete
    /// or Write, and the entry must not be protected.
    /// </summary>
    public static bool MayDelete(Principal actor, Guid ownerId, SharePermissions rights, DavResourceItem? existing)
        => ownerId == actor.Id || (rights.HasFlag(SharePermissions.Delete) || rights.HasFlag(SharePermissions.Write))
            && !IsProtectedFrom(actor, ownerId, existing);

    /// <remarks>
    /// Enthält der Eintrag keine <em>privaten</em> Termine, wird er unverändert
    /// herausgegeben.
    /// </remarks>
    public static DavResourceItem ViewFor(DavResourceItem item)
    {
        // Zur Ansicht neu schreiben (nie in die Datenbank): aller Inhalt unsichtbar —
        // Ort, Beteiligte, Text, Videolink; die Zeit bleibt.
        var ic = CalendarObject.Parse(item.RawData);
        if (ic is null || !ic.Events.Any(e => CalendarEventFields.IsPrivate(e)))
            return item;
        // Once any event is private, every event in the entry is blanked, not only the private
        // ones.
        foreach (var ev in ic.Events)
        {
            ev.SetText("SUMMARY", "Privater Termin");
            foreach (var p in new[] { "DESCRIPTION", "LOCATION", "ATTENDEE", "ORGANIZER", "ATTACH", "URL",
                "CATEGORIES", "COMMENT", "CONFERENCE", "X-MICROSOFT-SKYPETEAMSMEETINGURL",
                "X-EVRIBEX-TEAMS-MEETING-ID", "X-EVRIBEX-INVITE-NONCE" })
                ev.Remove(p);
            ev.Children.RemoveAll(c => c.Name is "VALARM");
            ev.Set("CLASS", "PRIVATE");
        }
        // Summary and SecondaryText are replaced too, so list views do not show the original text.
        // The item passed in is left unchanged.
        return item with { RawData = ic.ToIcs(), Summary = "Privater Termin", SecondaryText = string.Empty };
    }

    public sealed record Entry(string UrlSlug, string DisplayName, CalendarService.CalendarAccess Access);

    /// <summary>
    /// Präfix des Pfadsegments geteilter Sammlungen.
    /// </summary>
    public const string SlugPrefix = "sh-";

    /// <summary>
    /// Letztes Pfadsegment eines freigegebenen Kalenders aus <c>sh-</c> + 32-stelliger Besitzer-ID +
    /// <c>-</c> + Slug.
    /// </summary>
    public static string SlugFor(Guid ownerId, string slug) => $"{SlugPrefix}{ownerId:N}-{slug}";

    /// <summary>
    /// Gibt an, ob das Pfadsegment eine geteilte Kalendermappe bezeichnet.
    /// </summary>
    public static bool IsSharedSlug(string? urlSlug)
        => urlSlug is not null && urlSlug.StartsWith(SlugPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Zerlegt das Pfadsegment einer geteilten Kalendermappe in Besitzer-ID und Slug.
    /// </summary>
    public static bool TryParse(string? urlSlug, out Guid ownerId, out string slug)
    {
        ownerId = Guid.Empty;
        slug = string.Empty;
        // The shortest valid segment is 36 characters: "sh-" (3), 32 hex digits, "-", and a
        // one-character slug. Index 35 must hold the dash.
        if (!IsSharedSlug(urlSlug) ||
            urlSlug!.Length < SlugPrefix.Length + 32 + 2 ||
            urlSlug[SlugPrefix.Length + 32] != '-')
            return false;
        if (!Guid.TryParseExact(urlSlug.AsSpan(SlugPrefix.Length, 32), "N", out ownerId)) return false;
        // For "sh-" + 32 hex + "-work", the slug is taken from index 36 and comes out as "work".
        // Slugs must be 1 to 64 characters long.
        slug = urlSlug[(SlugPrefix.Length + 33)..];
        return slug.Length is > 0 and <= 64;
    }

    /// <summary>Alle für den Benutzer lesbar freigegebenen Kalender.</summary>
    public async Task<List<Entry>> ListAsync(Principal user, CancellationToken ct)
    {
        var list = new List<Entry>();
        // Keys are compared case-insensitively, so grants that differ only in case produce one
        // collection.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var grants = await _sharing.ListSharedWithAsync(user, ShareResourceKind.Calendar, ct).ConfigureAwait(false);
        foreach (var g in grants)
        {
            if (!g.Permissions.HasFlag(SharePermissions.Read)) continue;
            // A "*" grant covers the owner's calendar under the slug "default".
            var slug = g.ResourceId == "*" ? "default" : g.ResourceId;
            var urlSlug = SlugFor(g.OwnerPrincipalId, slug);
            if (!seen.Add(urlSlug)) continue;
            // OpenAsync checks read access again, so grants that no longer open are dropped.
            if (await OpenAsync(user, urlSlug, ct).ConfigureAwait(false) is { } e) list.Add(e);
        }
        return list;
    }

    public async Task<Entry?> OpenAsync(Principal user, string urlSlug, CancellationToken ct)
    {
        // A user's own calendars are refused here so they are never listed a second time as shared
        // collections.
        if (!TryParse(urlSlug, out var ownerId, out var slug) || ownerId == user.Id) return null;
        var access = await _calendars.OpenCalendarAsync(user, CalendarService.CalendarIdOf(ownerId, slug), ct)
            .ConfigureAwait(false);
        if (access is null || !access.CanRead) return null;
        var owner = string.IsNullOrWhiteSpace(access.Owner.DisplayName) ? access.Owner.Name : access.Owner.DisplayName;
        var display = slug == "default" || string.Equals(access.Col.DisplayName, owner, StringComparison.OrdinalIgnoreCase)
            ? owner
            : owner + " - " + access.Col.DisplayName;
        // The slug is rebuilt from the parsed ID, so the entry always carries the lowercase "N"
        // form of the owner ID, whatever case the request used.
        return new Entry(SlugFor(ownerId, slug), display, access);
    }

    /// <summary>Besitzer → sichtbare Kalender-Slugs.</summary>
    public async Task<Dictionary<Guid, List<string>>> OwnerSlugsAsync(Principal user, CancellationToken ct)
    {
        var map = new Dictionary<Guid, List<string>>();
        foreach (var e in await ListAsync(user, ct).ConfigureAwait(false))
        {
            if (!map.TryGetValue(e.Access.Owner.Id, out var l)) map[e.Access.Owner.Id] = l = new();
            l.Add(e.UrlSlug);
        }
        return map;
    }

    public IMailStore Store => _store;
}
