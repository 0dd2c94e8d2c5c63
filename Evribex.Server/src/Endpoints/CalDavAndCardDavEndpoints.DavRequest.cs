/*
 * Serves one CalDAV or CardDAV request, given its DAV-relative path, and returns an IResult. The
 * requester is authenticated first. The path is then split into decoded segments and dispatched by
 * the first segment and by the segment count. No segment gives root discovery, and principals
 * gives a principal record. Calendars or addressbooks descend through an owner's home (two
 * segments), a collection (three) and a single item (four). Shared calendars, calendar
 * subscriptions, the global address book and the tasks and notes collections are special slugs
 * grafted onto this walk. Item PUTs record size changes with DavResourceLimits, and item writes
 * either publish a GroupwareChangedEvent or hand note data to AppleImapNotesBridge.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Notes;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class CalDavAndCardDavEndpoints
{
    private static async Task<IResult> HandleDavRequestAsync(
        HttpContext http,
        string rawDavPath,
        IMailStore store,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        // Headers are applied before the OPTIONS shortcut, so the unauthenticated 200 answer to
        // OPTIONS still carries whatever ApplyDavHeaders sets.
        ApplyDavHeaders(http);
        if (HttpMethods.IsOptions(http.Request.Method))
            return Results.Ok();

        // The scope family given to authentication is derived from the raw path, so the check
        // depends on which part of the DAV tree the URL addresses.
        Principal? requester = await AuthenticateDavPrincipalAsync(http, store, auth,
            DavScopeFamily(rawDavPath), ct);
        if (requester == null)
        {
            // A null principal yields 401 with a Basic challenge, plus whatever further challenges
            // ModernHttpAuth appends to the response.
            http.Response.Headers["WWW-Authenticate"] = "Basic realm=\"evribex CalDAV/CardDAV\", charset=\"UTF-8\"";
            ModernHttpAuth.AppendChallenges(http);
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        }
        // Runs before any routing, so the requester's defaults are ensured even for root and
        // principal requests; the owner gets the same call further down.
        await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, requester.Id, ct);

        // Empty segments are dropped, and each segment is trimmed, then percent-decoded. For
        // example, "calendars//x/Work%20Cal/" yields calendars, x and "Work Cal". Because decoding
        // follows the split, an encoded slash stays inside its segment.
        var segments = rawDavPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();
        // The method is upper-cased and the username lower-cased once, so later checks can use
        // plain equality, as the principal lookup below does with ==.
        var method = http.Request.Method.ToUpperInvariant();
        var username = requester.Name.ToLowerInvariant();
        // Only the first Depth value is parsed; later code only tests depth >= 1 to decide whether
        // children are listed.
        var depth = ParseDepth(http.Request.Headers["Depth"].FirstOrDefault());

        // The bare root answers PROPFIND with a discovery multistatus and any other method with a
        // JSON summary of the requester's principal and home URLs.
        if (segments.Length == 0)
        {
            if (method == "PROPFIND")
                return MultiStatusXml([BuildRootDiscoveryResponse(username)]);
            return Results.Ok(new
            {
                service = "evribex CalDAV & CardDAV",
                davPrincipal = $"/dav/principals/{username}/",
                calendarHome = $"/dav/calendars/{username}/",
                cardHome = $"/dav/addressbooks/{username}/"
            });
        }

        // A second segment must pass the access check before it is looked up; without one, the
        // requester's own record is served. The lookup name is lower-cased so the self case
        // matches username and skips the store call.
        if (segments[0].Equals("principals", StringComparison.OrdinalIgnoreCase))
        {
            if (segments.Length >= 2 && !CanAccessTargetAccount(requester, segments[1]))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var lookup = segments.Length >= 2
                ? segments[1].ToLowerInvariant()
                : username;
            Principal? target = lookup == username
                ? requester
                : await store.GetPrincipalByAddressAsync(lookup, ct);
            if (target is null)
                return Results.NotFound();
            if (method is "PROPFIND" or "REPORT")
                return MultiStatusXml(new List<XElement> { BuildPrincipalResponse(target) });
            return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
        }

        // Past this point only the calendars and addressbooks families are served; any other first
        // segment gets 404.
        bool calendarFamily = segments[0].Equals("calendars", StringComparison.OrdinalIgnoreCase);
        bool addressbookFamily = segments[0].Equals("addressbooks", StringComparison.OrdinalIgnoreCase);
        if (!calendarFamily && !addressbookFamily)
            return Results.NotFound();

        var kind = calendarFamily ? DavCollectionKind.Calendar : DavCollectionKind.Addressbook;
        var family = calendarFamily ? "calendars" : "addressbooks";
        // A family root with no user segment redirects with 302 to the requester's own home, such
        // as /dav/calendars/ to /dav/calendars/<requester>/.
        if (segments.Length == 1)
        {
            http.Response.Headers.Location = $"/dav/{family}/{username}/";
            return Results.StatusCode(StatusCodes.Status302Found);
        }

        // The owner segment is access-checked, then compared case-insensitively with the
        // requester's name to avoid a store lookup; other names are resolved by address as given.
        if (!CanAccessTargetAccount(requester, segments[1]))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        Principal? owner = segments[1].Equals(username, StringComparison.OrdinalIgnoreCase)
            ? requester
            : await store.GetPrincipalByAddressAsync(segments[1], ct);
        if (owner is null)
            return Results.NotFound();
        // Defaults are ensured for the owner too, since a permitted requester may be browsing
        // another account's home.
        await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, owner.Id, ct);
        var ownerUsername = owner.Name.ToLowerInvariant();

        // At home level only PROPFIND is answered; the home-set entry always comes first.
        if (segments.Length == 2)
        {
            if (method == "PROPFIND")
            {
                var responses = new List<XElement>
                {
                    BuildHomeSetResponse(family, ownerUsername, owner.DisplayName)
                };
                // Children are listed only for Depth 1 or more. Subscription collections get false
                // as the last argument, the position that carries CanWrite for shared entries
                // below.
                if (depth >= 1)
                {
                    foreach (var col in await store.ListDavCollectionsAsync(owner.Id, kind, ct))
                        responses.Add(BuildCollectionResponse(family, ownerUsername, col, col.Slug,
                            !Evribex.Server.Services.CalendarSubscriptionService.IsSubscriptionSlug(col.Slug)));
                    // The address book home lists the global address book,
                    // to its owner only.
                    if (addressbookFamily && owner.Id == requester.Id)
                    {
                        // A null global address book response is simply left out of the listing.
                        XElement? gal = await BuildGalCollectionResponseAsync(http, requester, ct);
                        if (gal is not null) responses.Add(gal);
                    }
                    if (calendarFamily)
                    {
                        // Tasks and notes appear as virtual home-set children.
                        var defaultCal = await store.GetDavCollectionBySlugAsync(owner.Id, DavCollectionKind.Tasks, "default", ct);
                        if (defaultCal is not null)
                            responses.Add(BuildCollectionResponse(family, ownerUsername, defaultCal, "tasks", true));
                        var defaultNotes = await store.GetDavCollectionBySlugAsync(owner.Id, DavCollectionKind.Notes, "default", ct);
                        if (defaultNotes is not null)
                            responses.Add(BuildCollectionResponse(family, ownerUsername, defaultNotes, "notes", true));
                        var shared = SharedCalendars(http);
                        // Shared calendars are virtual children of the principal's
                        // own home only.
                        if (shared is not null && owner.Id == requester.Id)
                        {
                            // Each share is listed under its URL slug with a copied record
                            // carrying the share's display name, and with the share's write flag.
                            foreach (var s in await shared.ListAsync(requester, ct))
                                responses.Add(BuildCollectionResponse(
                                    family, ownerUsername,
                                    s.Access.Col with { DisplayName = s.DisplayName },
                                    s.UrlSlug, s.Access.CanWrite));
                        }
                    }
                }
                return MultiStatusXml(responses);
            }
            return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
        }

        // The global address book is served as a collection of the owner's
        // address book home.
        if (addressbookFamily
            && owner.Id == requester.Id
            && IsGalSlug(segments[2]))
        {
            // This check runs only on the requester's own home, so a global-address-book slug
            // under another user's home falls through to ordinary collection handling.
            return await HandleGalCardDav(http, segments, requester, method, depth, ct);
        }

        // The raw third segment is sanitized before kind and slug are resolved. The store lookups
        // below use the resolved kind and slug, not the family's.
        var slug = SanitizeSlug(segments[2]);
        var (targetKind, targetSlug) = ResolveDavTargetKindAndSlug(kind, slug);

        // A shared calendar URL resolves to the owner's calendar collection;
        // the requests below operate on the owner's data.
        SharedCalendarDav.Entry? sharedEntry = null;
        // Shared slugs are recognised only in the requester's own calendar home. A missing share
        // table or a share that does not open gives 404. On success, owner, kind and slug become
        // the sharing owner's calendar, while ownerUsername and slug, used in generated hrefs,
        // still describe the requester's URL.
        if (calendarFamily && owner.Id == requester.Id && SharedCalendarDav.IsSharedSlug(slug))
        {
            var sharedTable = SharedCalendars(http);
            sharedEntry = sharedTable is null
                ? null
                : await sharedTable.OpenAsync(requester, slug, ct);
            if (sharedEntry is null)
                return Results.NotFound();
            owner = sharedEntry.Access.Owner;
            targetKind = DavCollectionKind.Calendar;
            targetSlug = sharedEntry.Access.Col.Slug;
        }
        // Live view of a shared collection.
        Func<Evribex.Core.Domain.DavResourceItem, Evribex.Core.Domain.DavResourceItem>? view = sharedEntry is not null
            ? SharedCalendarDav.ViewFor : null;

        // The DAV address of a calendar subscription is read-only: writes to
        // it are refused.
        bool isDaveSubscription =
            calendarFamily && sharedEntry is null
            && CalendarSubscriptionService.IsSubscriptionSlug(targetSlug);
        // Subscriptions reject every creating, changing or removing method with 403, at both
        // collection and item level; reads pass. Shared entries never count as subscriptions here.
        if (isDaveSubscription && (method is "MKCALENDAR" or "MKCOL" or "PROPPATCH"
            or "DELETE" or "PUT"))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        if (segments.Length == 3)
        {
            // A shared calendar cannot be created, renamed or deleted through the sharee's URL. A
            // DELETE on an unshared collection reaches the 405 at the end of this block.
            if ((method is "MKCALENDAR" or "MKCOL" or "PROPPATCH" or "DELETE") && sharedEntry is not null)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (method is "MKCALENDAR" or "MKCOL")
            {
                // An existing collection answers 405, and the per-owner collection quota is
                // checked before the body is read.
                var existing = await store.GetDavCollectionBySlugAsync(owner.Id, targetKind, targetSlug, ct);
                if (existing is not null)
                    return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
                if (!await DavResourceLimits.MayCreateCollectionAsync(store, owner.Id, targetKind, ct))
                    return DavLimitResult(DavLimitViolation.QuotaExceeded);
                // Properties come from the optional XML body. displayname is taken from the DAV
                // namespace, calendar-description is matched by local name in any namespace, and
                // calendar-color comes from the iCal namespace. Missing values fall back to the
                // slug, an empty description and a colour that differs by family.
                var xml = await TryReadXmlBodyAsync(http.Request.Body, ct);
                var displayName = xml?.Descendants(NsDav + "displayname").FirstOrDefault()?.Value?.Trim()
                    ?? slug;
                var description = xml?.Descendants().FirstOrDefault(e => e.Name.LocalName == "calendar-description")?.Value?.Trim()
                    ?? string.Empty;
                var color = xml?.Descendants(NsIcal + "calendar-color").FirstOrDefault()?.Value?.Trim()
                    ?? (calendarFamily ? "#2563B0" : "#2563EB");
                await store.UpsertDavCollectionAsync(new Evribex.Core.Domain.DavCollection
                {
                    PrincipalId = owner.Id,
                    Kind = targetKind,
                    Slug = targetSlug,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? slug : displayName,
                    Description = description,
                    Color = color
                }, ct);
                return Results.StatusCode(StatusCodes.Status201Created);
            }

            var collection = await store.GetDavCollectionBySlugAsync(owner.Id, targetKind, targetSlug, ct);
            if (collection is null)
                return Results.NotFound();

            if (method == "PROPPATCH")
            {
                var xml = await TryReadXmlBodyAsync(http.Request.Body, ct);
                var displayName = xml?.Descendants(NsDav + "displayname").FirstOrDefault()?.Value?.Trim();
                var color = xml?.Descendants(NsIcal + "calendar-color").FirstOrDefault()?.Value?.Trim();
                // Only display name and colour change, and blank values keep the current ones. The
                // response is built from the record read before the update.
                await store.UpsertDavCollectionAsync(collection with
                {
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? collection.DisplayName : displayName,
                    Color = string.IsNullOrWhiteSpace(color) ? collection.Color : color
                }, ct);
                return MultiStatusXml([BuildCollectionResponse(family, ownerUsername, collection, slug, true)]);
            }

            if (method == "PROPFIND")
            {
                // A shared collection shows the share's display name and write flag; otherwise the
                // collection is writable unless it is a subscription.
                var responses = new List<XElement>
                {
                    sharedEntry is null
                        ? BuildCollectionResponse(family, ownerUsername, collection, slug, !isDaveSubscription)
                        : BuildCollectionResponse(
                            family, ownerUsername, collection with { DisplayName = sharedEntry.DisplayName },
                            slug, sharedEntry.Access.CanWrite)
                };
                if (depth >= 1)
                {
                    // Unlike GET and REPORT, this listing does not pass items through the shared
                    // view.
                    foreach (var item in await store.ListDavItemsAsync(collection.Id, false, ct))
                        responses.Add(BuildItemResponse(family, ownerUsername, slug, item, false, calendarFamily));
                }
                return MultiStatusXml(responses);
            }

            if (method == "REPORT")
            {
                var xml = await TryReadXmlBodyAsync(http.Request.Body, ct);
                // REPORT receives the shared view, so shared items are presented the same way as
                // in GET.
                return await HandleReportAsync(family, ownerUsername, slug, view, calendarFamily,
                    xml, store, collection, ct);
            }

            return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
        }

        if (segments.Length == 4)
        {
            // The collection is resolved again at item level, and the fourth segment is used as
            // the item href exactly as decoded.
            var collection = await store.GetDavCollectionBySlugAsync(owner.Id, targetKind, targetSlug, ct);
            if (collection is null)
                return Results.NotFound();

            var href = segments[3];
            if (method is "GET" or "HEAD")
            {
                var item = await store.GetDavItemByHrefAsync(collection.Id, href, ct);
                if (item is null)
                    return Results.NotFound();
                if (view is not null)
                    item = view(item);
                // The ETag is sent for both GET and HEAD. For HEAD, the content length is the
                // UTF-8 byte count, the same encoding GET uses for the body.
                http.Response.Headers.ETag = item.ETag;
                if (method == "HEAD")
                {
                    http.Response.ContentType = item.ContentType;
                    http.Response.ContentLength = Encoding.UTF8.GetByteCount(item.RawData);
                    return Results.Empty;
                }
                return Results.Text(item.RawData, item.ContentType, Encoding.UTF8);
            }

            if (method == "PROPFIND")
            {
                var item = await store.GetDavItemByHrefAsync(collection.Id, href, ct);
                if (item is null)
                    return Results.NotFound();
                return MultiStatusXml([BuildItemResponse(family, ownerUsername, slug, item, false, calendarFamily)]);
            }

            // Writes to a shared collection must satisfy the share's rights.
            if (sharedEntry is not null && (method is "PUT" or "DELETE"))
            {
                // The current item, or null for a new href, is checked against the share's rights:
                // PUT uses MayChange and DELETE uses MayDelete, with the requester and the sharing
                // owner's id.
                var existingForAcl = await store.GetDavItemByHrefAsync(collection.Id, href, ct);
                bool allowed = method == "PUT"
                    ? SharedCalendarDav.MayChange(requester, owner.Id, sharedEntry.Access.Rights, existingForAcl)
                    : SharedCalendarDav.MayDelete(requester, owner.Id, sharedEntry.Access.Rights, existingForAcl);
                if (!allowed)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            if (method == "PUT")
            {
                // The body is capped at 16 × 1024 × 1024 = 16,777,216 bytes, decoded as UTF-8 and
                // checked only for a case-insensitive BEGIN:VCALENDAR or BEGIN:VCARD marker.
                var raw = await ReadBoundedBytesAsync(http.Request.Body, 16 * 1024 * 1024, ct);
                var body = Encoding.UTF8.GetString(raw);
                if (calendarFamily && !body.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest(new { error = "INVALID_ICALENDAR", message = "Body must contain BEGIN:VCALENDAR." });
                if (addressbookFamily && !body.Contains("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest(new { error = "INVALID_VCARD", message = "Body must contain BEGIN:VCARD." });
                // Only the first If-Match and If-None-Match values are read. If-None-Match: * sets
                // the overwrite flag, which is passed to PutDavItemAsync along with the If-Match
                // value.
                var ifMatch = http.Request.Headers.IfMatch.FirstOrDefault();
                var ifNoneMatch = http.Request.Headers.IfNoneMatch.FirstOrDefault()?.Trim();
                var overwrite = string.Equals(ifNoneMatch, "*", StringComparison.Ordinal);

                // The prior item feeds three things: the limit check, the size delta recorded
                // after storing, and the choice between 201 and 204.
                var prior = await store.GetDavItemByHrefAsync(collection.Id, href, ct);
                var limit = await DavResourceLimits.CheckPutAsync(store, owner, collection.Id,
                    prior, body.Length, ct);
                if (limit != DavLimitViolation.None)
                    return DavLimitResult(limit);
                var meta = calendarFamily
                    ? ParseICalMetadata(body, href)
                    : ParseVCardMetadata(body, href);
                // In a shared calendar, a UID already held by a different href may not be taken
                // over when IsProtectedFrom protects that item from the requester. For example, a
                // PUT of a.ics with UID X while b.ics holds X gets 403.
                bool movesBetweenCollections = sharedEntry is not null
                    && !string.IsNullOrWhiteSpace(meta.Uid);
                if (movesBetweenCollections)
                {
                    var uidOwner = await CalendarStore.FindByUidAsync(store, collection.Id, meta.Uid, ct);
                    if (uidOwner is not null
                        && !string.Equals(uidOwner.HrefName, href, StringComparison.Ordinal)
                        && SharedCalendarDav.IsProtectedFrom(requester, owner.Id, uidOwner))
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }
                }
                // The ETag here is a placeholder. The ETag and status returned to the client come
                // from the stored result.
                var item = new Evribex.Core.Domain.DavResourceItem
                {
                    CollectionId = collection.Id,
                    PrincipalId = owner.Id,
                    HrefName = href,
                    Uid = meta.Uid,
                    ETag = "\"pending\"",
                    ContentType = calendarFamily
                        ? "text/calendar; charset=utf-8"
                        : "text/vcard; charset=utf-8",
                    RawData = body,
                    Summary = meta.Summary,
                    SecondaryText = meta.Secondary,
                    StartUtc = meta.StartUtc,
                    EndUtc = meta.EndUtc
                };

                // A false result or a null stored item is reported as 412.
                var (ok, stored) = await store.PutDavItemAsync(item, ifMatch, overwrite, ct);
                if (!ok || stored is null)
                    return Results.StatusCode(StatusCodes.Status412PreconditionFailed);

                // The recorded delta is signed. Replacing a 1,000-character item with 1,500
                // characters records +500, and a new item records its full length.
                DavResourceLimits.Record(owner.Id,
                    stored.RawData.Length - (prior?.RawData.Length ?? 0));
                // Notes: parse the VJOURNAL and sync it into the unified notes store.
                if (targetKind == DavCollectionKind.Notes || body.Contains("BEGIN:VJOURNAL", StringComparison.OrdinalIgnoreCase))
                {
                    // Notes are recognised by the resolved kind or by a VJOURNAL anywhere in the
                    // body. They go to the unified notes store, and this branch publishes no
                    // GroupwareChangedEvent itself.
                    var parsed = AppleImapNotesBridge.ParseVJournal(stored);
                    await AppleImapNotesBridge.UpsertUnifiedNoteAsync(owner, stored.Uid, parsed.Title, parsed.Body, parsed.Category,
                        store, blobStore, eventBus, ct, stored.HrefName);
                }
                else
                    eventBus.Publish(new GroupwareChangedEvent(owner.Id, targetKind, targetSlug));
                // The client receives the stored ETag, with 201 for a new href and 204 for a
                // replacement.
                http.Response.Headers.ETag = stored.ETag;
                return Results.StatusCode(prior is null ? StatusCodes.Status201Created : StatusCodes.Status204NoContent);
            }

            if (method == "DELETE")
            {
                var ifMatch = http.Request.Headers.IfMatch.FirstOrDefault();
                var existing = await store.GetDavItemByHrefAsync(collection.Id, href, ct);
                if (existing is null)
                    return Results.NotFound();
                // Quotes are stripped on both sides, so "abc" and abc match. An absent, blank or *
                // If-Match skips this check, but the raw value is still passed to
                // DeleteDavItemAsync.
                if (!string.IsNullOrWhiteSpace(ifMatch) && ifMatch.Trim() != "*"
                    && !string.Equals(existing.ETag.Trim('"'), ifMatch.Trim().Trim('"'), StringComparison.Ordinal))
                    return Results.StatusCode(StatusCodes.Status412PreconditionFailed);

                // Note deletions go to the notes bridge by owner and href instead of
                // DeleteDavItemAsync, and no event is published here.
                if (targetKind == DavCollectionKind.Notes)
                {
                    var noteRemoved = await AppleImapNotesBridge.DeleteUnifiedNoteAsync(owner, href, store, eventBus, ct);
                    return noteRemoved ? Results.NoContent() : Results.NotFound();
                }

                var deleted = await store.DeleteDavItemAsync(collection.Id, href, ifMatch, ct);
                // The change event is published only when a row was actually deleted.
                if (deleted)
                    eventBus.Publish(new GroupwareChangedEvent(owner.Id, targetKind, targetSlug));
                return deleted ? Results.NoContent() : Results.NotFound();
            }
        }

        // Paths deeper than four segments, and item-level methods not handled above, end here with
        // 404.
        return Results.NotFound();
    }
}
