/*
 * Shared helpers for the CalDAV/CardDAV endpoints. They read size-capped XML request bodies, pull
 * UID, summary, secondary text and times out of raw iCalendar or vCard text, and turn
 * client-supplied names into safe slugs and file stems. They also build WebDAV response elements
 * for the read-only global address list collection and its vCard items. Those GAL builders derive
 * the sync token, ctag and per-item ETags from the directory tag or the generated vCard text, so
 * any change in the data changes the values clients compare.
 */
using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.IO;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>Addressbook/Calendar discovery + sync endpoints (CardDAV/CalDAV), slice for Contacts + Calendar MVP.</summary>
public static partial class CalDavAndCardDavEndpoints
{
    /// <summary>
    /// Explizite Interop-Verben: RFC-WebDAV-Client (z. B. Apple DAVKit) erlauben sonst PROPPATCH /
    /// MKCALENDAR / MKCOL offensiv, bekommen aber vom ASP.NET-Selbst-`Allow`-Header keine vollständige Liste.
    /// Das DAVKit reagiert auf fehlende Kalender-Discovery sonst mit „The server does not implement the calendar service".
    /// </summary>
    private static readonly string[] DavVerbs =
    [
        HttpMethods.Options,
        "PROPFIND",
        "PROPPATCH",
        "REPORT",
        HttpMethods.Get,
        HttpMethods.Head,
        HttpMethods.Put,
        HttpMethods.Delete,
        "MKCALENDAR",
        "MKCOL"
    ];

    /// <summary>
    /// XML namespaces combined with local names when building DAV elements; the GAL builders below
    /// use the DAV, CardDAV and calendarserver ones.
    /// </summary>
    private static readonly XNamespace NsDav = "DAV:";
    private static readonly XNamespace NsCal = "urn:ietf:params:xml:ns:caldav";
    private static readonly XNamespace NsCard = "urn:ietf:params:xml:ns:carddav";
    private static readonly XNamespace NsCs = "http://calendarserver.org/ns/";
    private static readonly XNamespace NsIcal = "http://apple.com/ns/ical/";

    /// <summary>
    /// A null input becomes an empty string before trimming, so callers always get a non-null
    /// result.
    /// </summary>
    internal static string TrimOrEmpty(string s) => (s ?? string.Empty).Trim();

    /// <summary>
    /// Takes the last path segment of the token after trimming trailing slashes and parses it as an
    /// integer. For example, "…/sync/42/" yields 42. A blank token or a non-numeric last segment
    /// yields 0.
    /// </summary>
    private static long ExtractSyncSeqFromToken(string syncToken)
    {
        if (string.IsNullOrWhiteSpace(syncToken)) return 0;
        var last = syncToken.Trim().TrimEnd('/').Split('/', StringSplitOptions.None).Last();
        return long.TryParse(last, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    /// <summary>
    /// An empty body or unparsable XML yields null. The size check runs outside the try, so its 413
    /// exception reaches the caller instead of becoming null.
    /// </summary>
    private static async Task<XDocument?> TryReadXmlBodyAsync(Stream body, CancellationToken ct)
    {
        // Harte Obergrenze gegen überdimensionierte PROPFIND/REPORT-Bodies.
        byte[] raw = await ReadBoundedBytesAsync(body, maxBytes: 256 * 1024, ct);
        if (raw.Length == 0) return null;
        try
        {
            // SafeXml (Policy 256-KB/64-Tiefe) statt Raw-XDocument. Der 256-KB-Cap bleibt zusätzlich aktiv.
            return SafeXml.Load(raw, SafeXml.CreateSettings(256L * 1024, 256), 64, int.MaxValue);
        }
        catch
        {
            // Every parse failure is swallowed, so callers treat malformed XML the same as a
            // missing body.
            return null;
        }
    }

    /// <summary>
    /// Reads in 8 KiB chunks and checks the running total before copying each chunk, so the buffer
    /// never holds more than maxBytes. A body of exactly maxBytes is accepted, and one byte more
    /// throws a 413.
    /// </summary>
    private static async Task<byte[]> ReadBoundedBytesAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        var total = 0;
        while (true)
        {
            var n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct);
            if (n <= 0) break;
            total += n;
            if (total > maxBytes) throw new BadHttpRequestException("DAV request body exceeds size limit.", StatusCodes.Status413PayloadTooLarge);
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Secondary carries the event location. The file stem of the href serves as the UID fallback
    /// in both paths.
    /// </summary>
    private static (string Uid, string? Summary, string? Secondary, DateTimeOffset? StartUtc, DateTimeOffset? EndUtc) ParseICalMetadata(string rawIcs, string fallbackHref)
    {
        // Nutze den zentralen CalendarStore.Metadata(), damit Startzeiten einheitlich ermittelt werden.
        var parsed = CalendarObject.Parse(rawIcs);
        if (parsed?.Master != null)
        {
            var (uid, sum, loc, st, en) = CalendarStore.Metadata(parsed, Path.GetFileNameWithoutExtension(fallbackHref));
            return (uid, sum, loc, st, en);
        }

        // Fallback (ungueltiges ICS, z. B. nur VTIMEZONE): UID / SUMMARY / LOCATION / DTSTART / DTEND selbst suchen.
        var uid2 = ExtractIcsProperty(rawIcs, "UID");
        // For example, an href ending in "abc.ics" gives the UID "abc".
        if (string.IsNullOrWhiteSpace(uid2)) uid2 = Path.GetFileNameWithoutExtension(fallbackHref);
        var summary = ExtractIcsProperty(rawIcs, "SUMMARY");
        var location = ExtractIcsProperty(rawIcs, "LOCATION");
        var dtStart = ParseIcsTimestamp(ExtractIcsProperty(rawIcs, "DTSTART"));
        var dtEnd = ParseIcsTimestamp(ExtractIcsProperty(rawIcs, "DTEND"));
        return (uid2, summary, location, dtStart, dtEnd);
    }

    private static (string Uid, string? Summary, string? Secondary, DateTimeOffset? StartUtc, DateTimeOffset? EndUtc) ParseVCardMetadata(string rawVcf, string fallbackHref)
    {
        var c = VCardContact.Parse(rawVcf);
        var uid = string.IsNullOrWhiteSpace(c.Uid) ? Path.GetFileNameWithoutExtension(fallbackHref) : c.Uid;
        var display = string.Join(" · ", new[] { c.Emails.FirstOrDefault()?.Value, c.Organization, c.Phones.FirstOrDefault()?.Value }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return (uid, c.DisplayName, display, null, null);
    }

    private static string? ExtractIcsProperty(string rawText, string propName) =>
        Evribex.Protocols.Contacts.RfcLineUnfolder.FindIcsProperty(rawText, propName);

    /// <summary>
    /// vCard lines use the same property lookup as iCalendar.
    /// </summary>
    private static string? ExtractVCardProperty(string rawText, string propName) => ExtractIcsProperty(rawText, propName);

    /// <summary>
    /// Tries the UTC form, then the floating local form, then the date-only form, which becomes
    /// midnight. Because of AssumeUniversal, floating times are read as UTC. Any other text the
    /// invariant culture accepts is tried last, and if nothing matches the result is null.
    /// </summary>
    private static DateTimeOffset? ParseIcsTimestamp(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return null;
        var clean = val.Trim();
        string[] formats = { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd" };
        if (DateTimeOffset.TryParseExact(clean, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            return dt;
        if (DateTimeOffset.TryParse(clean, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
            return dt;
        return null;
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added by later replacements are not
    /// doubled. CRLF is replaced before LF so that no stray CR is left in the output.
    /// </summary>
    private static string EscapeIcsText(string text) => text
        .Replace("\\", "\\\\")
        .Replace("\r\n", "\\n")
        .Replace("\n", "\\n")
        .Replace(";", "\\;")
        .Replace(",", "\\,");

    /// <summary>
    /// Lowercases the input and keeps only letters, digits, '-' and '_'. For example, " My Cal!"
    /// becomes "mycal". If nothing survives, the result is "default".
    /// </summary>
    private static string SanitizeSlug(string raw)
    {
        var s = raw.Trim().ToLowerInvariant();
        var cleaned = new string(s.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return cleaned.Length == 0 ? "default" : cleaned;
    }

    /// <summary>
    /// Unlike the slug, this keeps case and also allows '.' and '@'. If nothing survives, a fresh
    /// version-7 GUID in 32-hex form is used, so each such call gives a different name.
    /// </summary>
    private static string SanitizeFileStem(string raw)
    {
        var s = raw.Trim();
        var cleaned = new string(s.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '@').ToArray());
        return cleaned.Length == 0 ? Guid.CreateVersion7().ToString("N") : cleaned;
    }

    /// <summary>
    /// The comparison ignores case, so any casing of the GAL segment matches.
    /// </summary>
    private static bool IsGalSlug(string segment) => segment.Equals(GalSlug, StringComparison.OrdinalIgnoreCase);

    /// <summary>Anzeigename anhand der Accept-Language-Praeferenz des Clients.</summary>
    private static string GalDisplayName(HttpContext http)
    {
        // Only the first header value is inspected. "en-US,de" selects English, while "de-DE,en",
        // a missing header or any other value selects German.
        var lang = http.Request.Headers.AcceptLanguage.FirstOrDefault() ?? string.Empty;
        return lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "Global Address List" : "Globales Adressbuch";
    }

    private static async Task<XElement?> BuildGalCollectionResponseAsync(HttpContext http, Principal user, CancellationToken ct)
    {
        // Returns null when the directory service is not registered or the GAL is hidden for this
        // user, so the caller can leave the collection out. The user name is lowercased for the
        // hrefs.
        var directory = http.RequestServices.GetService<DirectoryService>();
        if (directory is null || !directory.IsGalAvailable(user)) return null;
        var entries = await directory.ListAsync(user, ct);
        return BuildGalCollectionElement(http, user.Name.ToLowerInvariant(), DirectoryService.ComputeTag(entries));
    }

    /// <summary>Sync-Token der globalen Adressliste, abgeleitet vom Verzeichnis-Tag.</summary>
    private static string GalSyncToken(string tag) => "https://evribex.com/ns/sync/gal/" + tag;

    /// <summary>
    /// The principal id is formatted as 32 hex digits without dashes, giving one stable file name
    /// per entry.
    /// </summary>
    private static string GalHrefName(DirectoryEntry e) => $"{e.PrincipalId:N}.vcf";

    /// <summary>
    /// Hashes the UTF-8 vCard with SHA-256, keeps the first 16 hex characters (64 bits) and wraps
    /// them in quotes. Identical vCard text always gives the same ETag.
    /// </summary>
    private static string GalETag(string vcf) => "\"" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(vcf)))[..16] + "\"";

    /// <summary>
    /// Advertises only the read privilege, a ctag prefixed with "gal-" and three reports:
    /// sync-collection, addressbook-multiget and addressbook-query.
    /// </summary>
    private static XElement BuildGalCollectionElement(HttpContext http, string email, string tag)
    {
        var props = new XElement(NsDav + "prop",
            new XElement(NsDav + "resourcetype",
                new XElement(NsDav + "collection"),
                new XElement(NsCard + "addressbook")),
            new XElement(NsDav + "displayname", GalDisplayName(http)),
            new XElement(NsCard + "addressbook-description", "evribex"),
            new XElement(NsCs + "getctag", "gal-" + tag),
            new XElement(NsDav + "sync-token", GalSyncToken(tag)),
            new XElement(NsDav + "current-user-principal", new XElement(NsDav + "href", $"/dav/principals/{email}/")),
            new XElement(NsDav + "current-user-privilege-set",
                new XElement(NsDav + "privilege", new XElement(NsDav + "read"))),
            new XElement(NsDav + "supported-report-set",
                new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsDav + "sync-collection"))),
                new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsCard + "addressbook-multiget"))),
                new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsCard + "addressbook-query"))))
        );

        // Every property is reported in a single propstat with status 200.
        return new XElement(NsDav + "response",
            new XElement(NsDav + "href", $"/dav/addressbooks/{email}/{GalSlug}/"),
            new XElement(NsDav + "propstat",
                props,
                new XElement(NsDav + "status", "HTTP/1.1 200 OK")
            )
        );
    }

    /// <summary>
    /// The vCard is regenerated from the entry on each call, so the ETag and length always match
    /// the current entry data.
    /// </summary>
    private static XElement BuildGalItemElement(string email, DirectoryEntry e, bool includeData)
    {
        var vcf = DirectoryService.ToVCard(e);
        var props = new XElement(NsDav + "prop",
            new XElement(NsDav + "resourcetype"),
            new XElement(NsDav + "getetag", GalETag(vcf)),
            new XElement(NsDav + "getcontenttype", "text/vcard; charset=utf-8"),
            new XElement(NsDav + "getcontentlength", Encoding.UTF8.GetByteCount(vcf).ToString(CultureInfo.InvariantCulture)));
        // The vCard body is embedded only when the caller asks for data; otherwise just the
        // metadata properties are returned.
        if (includeData) props.Add(new XElement(NsCard + "address-data", vcf));
        return new XElement(NsDav + "response",
            new XElement(NsDav + "href", $"/dav/addressbooks/{email}/{GalSlug}/{GalHrefName(e)}"),
            new XElement(NsDav + "propstat",
                props,
                new XElement(NsDav + "status", "HTTP/1.1 200 OK")));
    }

}
