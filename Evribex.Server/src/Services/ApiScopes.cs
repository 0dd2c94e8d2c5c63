/*
 * Defines the string vocabulary of API key scopes and a catalog that says which of them may be
 * assigned. Two helpers use that vocabulary: Normalize turns a requested list into a sorted,
 * deduplicated set of assignable scopes plus a list of rejects, and Grants decides whether a key's
 * granted list covers a required scope. Assignability is decided only by IsAssignable, which scans
 * Catalog for an entry with the same name whose Available flag is true. Grants does not consult
 * the catalog; it works purely on the strings, with one rule that lets a family's write scope
 * stand in for its read scope.
 */
namespace Evribex.Server.Services;

/// <summary>
/// One assignable API scope with its label in both languages. <see cref="Available"/> is false for
/// catalog entries whose scope is published but whose resource family is not released yet (crypto);
/// such entries cannot be assigned.
/// </summary>
public sealed record ApiScopeInfo(
    string Name,
    string Area,
    string DescriptionDe,
    string DescriptionEn,
    bool Available = true);

/// <summary>
/// API key scope vocabulary and the catalog of assignable scopes.
/// </summary>
public static class ApiScopes
{
    /// <summary>
    /// Each value has the form family.action. Grants removes a trailing .read and appends .write,
    /// so a read/write pair is linked only when both share the same family prefix, as calendar.read
    /// and calendar.write do.
    /// </summary>
    public const string CalendarRead = "calendar.read";
    public const string CalendarWrite = "calendar.write";
    public const string RoomsRead = "rooms.read";
    public const string BookingRead = "booking.read";
    public const string BookingWrite = "booking.write";
    public const string ContactsRead = "contacts.read";
    public const string ContactsWrite = "contacts.write";
    public const string DirectoryRead = "directory.read";
    public const string SharingManage = "sharing.manage";
    public const string WebhooksManage = "webhooks.manage";
    public const string MailSend = "mail.send";
    public const string DeliveryRead = "delivery.read";
    public const string DeliveryWrite = "delivery.write";
    public const string TemplatesRead = "templates.read";
    public const string TemplatesWrite = "templates.write";
    public const string DomainsManage = "domains.manage";
    public const string InboundManage = "inbound.manage";
    public const string AudiencesRead = "audiences.read";
    public const string AudiencesWrite = "audiences.write";
    public const string CampaignsManage = "campaigns.manage";
    /// <summary>
    /// Both crypto scopes appear in Catalog with Available set to false, so IsAssignable returns
    /// false for them and Normalize puts them in the rejected list. CryptoManage ends in .manage
    /// rather than .write, so Grants never lets it satisfy CryptoRead.
    /// </summary>
    public const string CryptoRead = "crypto.read";
    public const string CryptoManage = "crypto.manage";
    /// <summary>
    /// These three are also listed in ServerAdminScopes. config.write satisfies config.read through
    /// the Grants suffix rule, while deploy.restore is matched only exactly.
    /// </summary>
    public const string ConfigRead = "config.read";
    public const string ConfigWrite = "config.write";
    public const string DeployRestore = "deploy.restore";

    /// <summary>
    /// Scopes only a server administrator may hold.
    /// </summary>
    public static readonly IReadOnlyList<string> ServerAdminScopes = new[] { ConfigRead, ConfigWrite, DeployRestore };

    /// <summary>
    /// The catalog of assignable scopes, ordered like the UI lists them. Only <i>available</i> entries
    /// may be assigned.
    /// </summary>
    public static readonly IReadOnlyList<ApiScopeInfo> Catalog = new[]
    {
        new ApiScopeInfo(CalendarRead, "calendar",
            "Kalender, Termine, Serien, Frei/Gebucht und ICS lesen",
            "Read calendars, events, series, free/busy and ICS"),
        new ApiScopeInfo(CalendarWrite, "calendar",
            "Termine anlegen, ändern, löschen, einladen und beantworten (enthält calendar.read)",
            "Create, change, delete, invite and answer events (includes calendar.read)"),
        new ApiScopeInfo(RoomsRead, "rooms",
            "Räume und Ressourcen mit Verfügbarkeit lesen",
            "Read rooms and resources with availability"),
        new ApiScopeInfo(BookingRead, "booking",
            "Buchungsseite, Terminarten, Buchungen und freie Slots lesen",
            "Read booking page, event types, bookings and free slots"),
        new ApiScopeInfo(BookingWrite, "booking",
            "Terminarten pflegen und Buchungen stornieren (enthält booking.read)",
            "Manage event types and cancel bookings (includes booking.read)"),
        new ApiScopeInfo(ContactsRead, "contacts",
            "Persönliche Kontakte mit allen Feldern lesen",
            "Read personal contacts with all fields"),
        new ApiScopeInfo(ContactsWrite, "contacts",
            "Kontakte anlegen, ändern und löschen (enthält contacts.read)",
            "Create, change and delete contacts (includes contacts.read)"),
        new ApiScopeInfo(DirectoryRead, "directory",
            "Globales Adressbuch durchsuchen",
            "Search the global address list"),
        new ApiScopeInfo(SharingManage, "sharing",
            "Freigaben und Stellvertretungen lesen und verwalten",
            "Read and manage shares and delegations"),
        new ApiScopeInfo(WebhooksManage, "webhooks",
            "Webhooks registrieren, prüfen und löschen",
            "Register, inspect and delete webhooks"),
        new ApiScopeInfo(MailSend, "mail",
            "E-Mails über POST /api/v1/send versenden",
            "Send email through POST /api/v1/send"),
        new ApiScopeInfo(DeliveryRead, "delivery",
            "Zustellstatus eigener Sendungen lesen: Status-API, Batch-Zusammenfassung, Statistiken, Ereignis-Stream und Zustell-Webhooks",
            "Read the delivery state of own sends: status API, batch summary, statistics, event stream and delivery webhooks"),
        new ApiScopeInfo(DeliveryWrite, "delivery",
            "Eigene Sendungen steuern (enthält delivery.read): stoppen, jetzt erneut versuchen, verschieben, auf neue Adresse umleiten, Sperrliste der App pflegen",
            "Control own sends (includes delivery.read): stop, retry now, reschedule, redirect to a new address, manage the app's suppression list"),
        new ApiScopeInfo(TemplatesRead, "templates",
            "E-Mail-Vorlagen, Layouts und Vorschau lesen",
            "Read email templates, layouts and previews"),
        new ApiScopeInfo(TemplatesWrite, "templates",
            "E-Mail-Vorlagen und Layouts anlegen, ändern, veröffentlichen und löschen (enthält templates.read)",
            "Create, update, publish and delete email templates and layouts (includes templates.read)"),
        new ApiScopeInfo(DomainsManage, "domains",
            "Absender-Domains, DNS-Records (DKIM/SPF/DMARC/Tracking) und Live-DNS-Prüfung verwalten",
            "Manage sender domains, DNS records (DKIM/SPF/DMARC/Tracking) and live DNS verification"),
        new ApiScopeInfo(InboundManage, "inbound",
            "Inbound-Parse-Routen und Webhook-Zustellungen verwalten",
            "Manage inbound parse routes and webhook deliveries"),
        new ApiScopeInfo(AudiencesRead, "audiences",
            "Empfängerlisten (Audiences), Kontakte, Segmente und Themen lesen",
            "Read audiences, contacts, segments and subscription topics"),
        new ApiScopeInfo(AudiencesWrite, "audiences",
            "Empfängerlisten, Kontakte, Double-Opt-In und Themen pflegen (enthält audiences.read)",
            "Manage audiences, contacts, double opt-in and subscription topics (includes audiences.read)"),
        new ApiScopeInfo(CampaignsManage, "campaigns",
            "Newsletter- und Broadcast-Kampagnen anlegen, planen, versenden und pausieren",
            "Create, schedule, send and pause broadcast campaigns"),
        new ApiScopeInfo(CryptoRead, "crypto",
            "S/MIME- und PGP-Schlüssel lesen (vorgesehen, noch nicht freigegeben)",
            "Read S/MIME and PGP keys (planned, not released yet)", false),
        new ApiScopeInfo(ConfigRead, "config",
            "Konfiguration als Datei exportieren und Pläne berechnen (Mandanten-Schlüssel; Schlüssel von Mandanten-Admins nur für ihren Mandanten)",
            "Export the configuration as a file and compute plans (tenant keys; keys of tenant admins only for their tenant)"),
        new ApiScopeInfo(ConfigWrite, "config",
            "Konfigurationsdateien anwenden (enthält config.read; Mandanten-Schlüssel; Schlüssel von Mandanten-Admins nur für ihren Mandanten)",
            "Apply configuration files (includes config.read; tenant keys; keys of tenant admins only for their tenant)"),
        new ApiScopeInfo(DeployRestore, "deploy",
            "Server per Pipeline aus einer Sicherung wiederherstellen (evribex-cli deploy --restore; nur Mandanten-Schlüssel eines Server-Admins)",
            "Restore the server from a backup through a pipeline (evribex-cli deploy --restore; tenant keys of a server administrator only)"),
        new ApiScopeInfo(CryptoManage, "crypto",
            "S/MIME- und PGP-Schlüssel verwalten (vorgesehen, noch nicht freigegeben)",
            "Manage S/MIME and PGP keys (planned, not released yet)", false),
    };

    /// <summary>
    /// Scopes that keys created before this feature carry, so existing keys keep sending.
    /// </summary>
    public static readonly IReadOnlyList<string> LegacyScopes = new[] { MailSend };

    /// <summary>True when the scope is part of the published catalog and may be assigned to a key.</summary>
    public static bool IsAssignable(string scope)
        => Catalog.Any(c => c.Available && c.Name == scope);

    /// <summary>Normalizes a requested scope list: trimmed, lowercased, deduplicated, ordered; reports unknown entries.</summary>
    public static List<string> Normalize(IEnumerable<string> scopes, out List<string> rejected)
    {
        // rejected is always assigned a new list, even when scopes is null or every entry is
        // accepted, so callers can read its Count without a null check.
        rejected = new List<string>();
        // An ordinal SortedSet both removes duplicates and fixes the output order. The result is
        // therefore ordered by ordinal string comparison, not by the order of Catalog.
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string raw in scopes ?? Array.Empty<string>())
        {
            // Null entries become empty strings here and are dropped by the next check without
            // being reported as rejected. Other entries are compared in trimmed lowercase form, so
            // " Calendar.Read " is accepted as calendar.read.
            string value = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (value.Length == 0)
            {
                continue;
            }
            // Example: ["Mail.Send", "calendar.write", "mail.send", "crypto.read", "foo"] yields
            // ["calendar.write", "mail.send"] with rejected ["crypto.read", "foo"]. Rejected
            // values are kept in their normalized form and are not deduplicated, so a repeated
            // unknown scope appears once for each occurrence.
            if (IsAssignable(value))
            {
                set.Add(value);
            }
            else
            {
                rejected.Add(value);
            }
        }
        return set.ToList();
    }

    /// <summary>
    /// True when the granted scope list allows the required scope: an exact match, or the write
    /// satisfies its paired read within the same family.
    /// </summary>
    public static bool Grants(IEnumerable<string> granted, string required)
    {
        // The granted list is enumerated as given, without trimming or lowercasing, and compared
        // ordinally and case-sensitively. A granted "Calendar.Read" therefore does not match
        // calendar.read, while the lowercase names that Normalize returns do.
        foreach (string have in granted)
        {
            if (have == required)
            {
                return true;
            }
            // Only a required scope ending in .read triggers the implication. Example: required
            // booking.read strips to booking and matches a granted booking.write. A required
            // booking.write is never satisfied by booking.read, and a required scope with another
            // suffix, such as webhooks.manage, needs an exact match.
            if (required.EndsWith(".read", StringComparison.Ordinal)
                && have == required[..^".read".Length] + ".write")
            {
                return true;
            }
        }
        // Reached when no granted entry matched, including when the granted list is empty.
        return false;
    }
}
