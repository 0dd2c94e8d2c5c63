/*
 * Serves two HTTP features of the DAV endpoints. HandleGalCardDav exposes the directory as a
 * read-only CardDAV address book, and UpsertWebmailTaskAsync creates or updates a webmail task as
 * a VTODO item. The address-book handler loads every visible directory row once per request and
 * derives a collection tag and a sync token from them. It then dispatches on the number of path
 * segments and the HTTP method: the collection path answers PROPFIND and REPORT, and a single-card
 * path answers GET, HEAD and PROPFIND. The task handler resolves the user's default task list,
 * finds any prior item, builds fresh iCalendar text and stores it, then publishes a change event.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Notes;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class CalDavAndCardDavEndpoints
{
    // =========================================================================
    // GAL (Global Address List) over CardDAV — read-only
    //
    //   .../dav/gal/                  → collection of every row
    //   .../dav/gal/{name}.vcf        → vCard
    // =========================================================================

    public static async Task<IResult> HandleGalCardDav(
        HttpContext http,
        string[] segments,
        Principal user,
        string method,
        int depth,
        CancellationToken ct)
    {
        var dir = http.RequestServices.GetRequiredService<DirectoryService>();
        // When the directory is not available to this user the handler returns 404 rather than
        // 403, so the address book looks absent instead of forbidden.
        if (!dir.IsGalAvailable(user))
            return Results.NotFound();

        var rows = await dir.ListAsync(user, ct);
        var email = user.Name.ToLowerInvariant();
        var collectionTag = DirectoryService.ComputeTag(rows);
        // The sync token depends only on the collection tag. sync-collection can therefore only
        // answer "unchanged" or "invalid" and never reports per-item deltas.
        var syncToken = GalSyncToken(collectionTag);

        // Write methods are refused with 403 whatever the path depth, before any path dispatch.
        if (method is "PUT" or "DELETE" or "MKCOL" or "MKCALENDAR" or "PROPPATCH")
            return Results.StatusCode(StatusCodes.Status403Forbidden);

        // Just /dav/gal/ → collection of every row.
        if (segments.Length == 3)
        {
            if (method == "PROPFIND")
            {
                var responses = new List<XElement> { BuildGalCollectionElement(http, email, collectionTag) };
                // Depth 0 returns just the collection entry. Depth 1 or more adds one entry per
                // row, each carrying its vCard data.
                if (depth >= 1)
                    responses.AddRange(rows.Select(r => BuildGalItemElement(email, r, includeData: true)));
                return MultiStatusXml(responses);
            }
            if (method == "REPORT")
            {
                var reportDoc = await TryReadXmlBodyAsync(http.Request.Body, ct);
                var rootName = reportDoc?.Root?.Name.LocalName ?? string.Empty;

                // RFC 6578 sync-collection
                if (rootName.Equals("sync-collection", StringComparison.OrdinalIgnoreCase))
                {
                    // An absent or blank token gets a full listing plus the current token. An
                    // equal token gets an empty list plus the same token. Any other token gets a
                    // 403 body containing a valid-sync-token error, which tells the client to
                    // resync from scratch.
                    var tokenNode = reportDoc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "sync-token")?.Value?.Trim();
                    if (string.IsNullOrEmpty(tokenNode))
                        return MultiStatusXml(rows.Select(r => BuildGalItemElement(email, r, includeData: true)), new XElement(NsDav + "sync-token", syncToken));

                    if (tokenNode == syncToken)
                        return MultiStatusXml(Array.Empty<XElement>(), new XElement(NsDav + "sync-token", syncToken));
                    var invalidToken = new XDocument(new XDeclaration("1.0", "utf-8", null),
                        new XElement(NsDav + "error",
                            new XAttribute(XNamespace.Xmlns + "D", NsDav.NamespaceName),
                            new XElement(NsDav + "valid-sync-token")));
                    return Results.Content(invalidToken.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8", Encoding.UTF8, StatusCodes.Status403Forbidden);
                }

                // multiget
                if (rootName.Equals("addressbook-multiget", StringComparison.OrdinalIgnoreCase))
                {
                    // Rows are keyed by their href name, case-insensitively, so that requested
                    // hrefs can be looked up directly.
                    var mByName = rows.ToDictionary(GalHrefName, StringComparer.OrdinalIgnoreCase);
                    var responses = new List<XElement>();
                    foreach (var href in reportDoc?.Descendants(NsDav + "href").Select(h => h.Value.Trim()).Where(h => h.Length > 0) ?? [])
                    {
                        // Only the last path segment is used, after URL-unescaping, so
                        // ".../dav/gal/j%20doe.vcf/" looks up "j doe.vcf". An href with no
                        // matching row gets its own 404 response inside the multistatus instead of
                        // failing the whole report.
                        var tail = Uri.UnescapeDataString(href.TrimEnd('/').Split('/').Last());
                        responses.Add(mByName.TryGetValue(tail, out var r)
                            ? BuildGalItemElement(email, r, includeData: true)
                            : new XElement(NsDav + "response",
                                new XElement(NsDav + "href", href),
                                new XElement(NsDav + "status", "HTTP/1.1 404 Not Found")));
                    }
                    return MultiStatusXml(responses);
                }

                // CardDAV addressbook-query
                var textMatch = reportDoc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "text-match")?.Value?.Trim();
                // With no parseable body every card carries data. With a body that lacks an
                // address-data element, the cards are returned without it.
                var wantsData = reportDoc?.Descendants().Any(e => e.Name.LocalName == "address-data") ?? true;

                var scopedRows = rows;

                if (!string.IsNullOrWhiteSpace(textMatch))
                {
                    // The query is lowercased and then matched ordinally as a substring of each
                    // row's email, name or phone. A null phone counts as no match.
                    var matchLower = textMatch.ToLowerInvariant();
                    scopedRows = [.. rows.Where(r =>
                        r.Email.Contains(matchLower, StringComparison.Ordinal) ||
                        r.Name.Contains(matchLower, StringComparison.Ordinal) ||
                        (r.Phone?.Contains(matchLower, StringComparison.Ordinal) ?? false))];
                }

                return MultiStatusXml(scopedRows.Select(r => BuildGalItemElement(email, r, wantsData)));
            }
            return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
        }

        // .../dav/gal/{name}.vcf
        if (segments.Length == 4)
        {
            var name = Uri.UnescapeDataString(segments[3]);
            // A bare "directory" segment gets ".vcf" appended before the lookup.
            if (string.Equals(name, "directory", StringComparison.OrdinalIgnoreCase)) name += ".vcf";

            // Unescaping can turn "%2F" into a slash. In that case only the part before the last
            // slash is kept as the name.
            if (!string.IsNullOrWhiteSpace(name) && name.Contains('/'))
                name = name[..name.LastIndexOf('/')];

            // A card can be addressed either by its href name or by the row's exact email.
            var r = rows.FirstOrDefault(row => GalHrefName(row) == name || row.Email == name);
            if (r == null) return Results.NotFound();

            if (method is "GET" or "HEAD")
            {
                var vcard = DirectoryService.ToVCard(r);
                // GET and HEAD both set the ETag from the rendered vCard text. HEAD also sets the
                // content type and the UTF-8 byte length, but sends no body.
                http.Response.Headers.ETag = GalETag(vcard);
                if (method == "HEAD")
                {
                    http.Response.ContentType = "text/vcard; charset=utf-8";
                    http.Response.ContentLength = Encoding.UTF8.GetByteCount(vcard);
                    return Results.Empty;
                }
                return Results.Text(vcard, "text/vcard; charset=utf-8", Encoding.UTF8);
            }
            if (method == "PROPFIND")
                return MultiStatusXml(new[] { BuildGalItemElement(email, r, includeData: false) });
            return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
        }

        // Paths with any other segment count are reported as not found.
        return Results.NotFound();
    }
    // =========================================================================
    // Groupware bridge — tasks over HTTP
    // =========================================================================

    public static async Task<IResult> UpsertWebmailTaskAsync(
        WebmailTaskUpsertDto req,
        HttpContext http,
        IMailStore store,
        IMailEventBus eventBus,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (user == null) return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Title))
            return Results.BadRequest(new { error = "MISSING_TITLE", message = "Task title is required." });

        // The default DAV collections are ensured first, so the default task list lookup that
        // follows can succeed for a user whose collections were never created.
        await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);

        // Resolve the principal's default task list.
        var coll = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Task, "default", ct);
        if (coll == null) return Results.NotFound();

        // Locate an existing item by HrefName or UID; fall back to a VTODO in the main calendar.
        var existing = await ResolveExistingDavItemAsync(store, coll.Id, req.HrefName, req.Uid, ct);
        var targetKind = DavCollectionKind.Task;
        // When nothing is found in the task list but an href was given, a VTODO in the main
        // calendar is tried. If one is found, both the target collection and the event kind switch
        // to the calendar, so the update is written where the item already lives.
        if (existing == null && !string.IsNullOrWhiteSpace(req.HrefName))
        {
            var vtodo = await FindInMainCalendarAsync(store, user.Id, req.HrefName, "VTODO", ct);
            if (vtodo != null)
            {
                existing = vtodo;
                coll = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Calendar, "default", ct);
                targetKind = DavCollectionKind.Calendar;
            }
        }

        // The If-Match check runs only when both If-Match and an href are supplied. A missing or
        // soft-deleted item yields the gone result, and an ETag that differs (ordinal comparison)
        // yields a conflict that carries the current item.
        if (!string.IsNullOrWhiteSpace(req.IfMatch) && !string.IsNullOrWhiteSpace(req.HrefName))
        {
            if (existing == null || existing.DeletedAtUtc != null) return TaskGoneResult();
            if (!string.Equals(existing.ETag, req.IfMatch, StringComparison.Ordinal)) return TaskConflictResult(existing);
        }

        // Parse the prior item to preserve its start and completion time.
        var parsed = existing != null ? AppleImapNotesBridge.ParseVTodo(existing) : null;

        // Keep the existing or client-provided UID/HREF; new tasks get a server-allocated UID.
        var uid = existing?.Uid ?? (string.IsNullOrWhiteSpace(req.Uid) ? $"{Guid.CreateVersion7():N}@evribex" : req.Uid.Trim());
        // The href falls back to the client's unescaped href, then to the UID itself when it
        // already ends in ".ics", and otherwise to the sanitized UID with ".ics" appended.
        var href = existing?.HrefName ?? (!string.IsNullOrWhiteSpace(req.HrefName)
            ? Uri.UnescapeDataString(req.HrefName).Trim()
            : uid.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ? uid : SanitizeFileStem(uid) + ".ics");

        // If the task was already completed, its earlier completion time is kept, or now if it had
        // none. A task newly marked complete is stamped now, and an incomplete task gets null.
        var completedUtc = req.Completed ? (parsed?.Completed == true ? (parsed.CompletedUtc ?? DateTimeOffset.UtcNow) : DateTimeOffset.UtcNow) : (DateTimeOffset?)null;
        var raw = AppleImapNotesBridge.BuildVTodoIcs(
            uid, req.Title.Trim(), req.Description, parsed?.StartUtc,
            req.DueUtc, req.Completed, completedUtc, req.Priority);

        // The start time comes from the parsed prior item, and EndUtc holds the due date converted
        // to UTC. The response reports the ETag returned by the store, not the ETag value set
        // here.
        var item = new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(),
            CollectionId = coll.Id,
            PrincipalId = user.Id,
            HrefName = href,
            Uid = uid,
            ETag = "\"pending\"",
            ContentType = "text/calendar; charset=utf-8",
            RawData = raw,
            Summary = req.Title.Trim(),
            SecondaryText = req.Description?.Trim() ?? string.Empty,
            StartUtc = parsed?.StartUtc,
            EndUtc = req.DueUtc?.ToUniversalTime()
        };

        var (_, stored) = await store.PutDavItemAsync(item, null, false, ct);
        // The event carries the kind that was actually written, so an update that fell back to the
        // calendar notifies calendar listeners.
        eventBus.Publish(new GroupwareChangedEvent(user.Id, targetKind, "default"));
        return Results.Ok(new { href = stored.HrefName, uid = stored.Uid, etag = stored.ETag });
    }
}
