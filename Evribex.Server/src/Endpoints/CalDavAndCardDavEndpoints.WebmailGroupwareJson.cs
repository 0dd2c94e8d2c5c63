/*
 * Registers JSON endpoints under /api/mail that let the webmail client list, export, delete and
 * toggle contacts, notes and tasks kept in the user's "default" DAV collections, and hands create
 * and update to shared upsert handlers. Each inline handler first resolves the principal and
 * returns 401 without one, then looks up the "default" collection of the matching kind and reads
 * or writes items through IMailStore. The notes and tasks lists also take in VJOURNAL or VTODO
 * items from the main calendar whose UIDs the own collection lacks, and deletes and toggles fall
 * back to the main calendar when the href is not in the own collection. An optional ifMatch ETag
 * turns a concurrent change into a 409 response, and actual changes publish a
 * GroupwareChangedEvent.
 */
using System.IO.Compression;
using System.Text;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Notes;
using Evribex.Security.Auth;
using Evribex.Server.Auth;

namespace Evribex.Server.Endpoints;

public static partial class CalDavAndCardDavEndpoints
{
    /// <summary>
    /// Every route is relative to the "/api/mail" group created below, so "/contacts" is served as
    /// "/api/mail/contacts".
    /// </summary>
    private static void MapWebmailGroupwareJsonEndpoints(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/mail");

        g.MapGet("/contacts", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();

            // Runs before the lookup so that a first visit gets the default collections created
            // instead of a 404. The photo, delete, export and toggle routes skip this step and
            // answer 404 when the collection does not exist yet.
            await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
            if (col is null) return Results.NotFound();

            IReadOnlyList<DavResourceItem> items = await store.ListDavItemsAsync(col.Id, includeDeleted: false, ct);
            string baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            // Sorting uses the stored Summary, not the fallback name computed below, so contacts
            // with an empty Summary sort ahead of named ones. The Select is lazy, so each vCard is
            // parsed only when the result is serialized.
            var result = items.OrderBy(i => i.Summary, StringComparer.OrdinalIgnoreCase)
                .Select(i =>
                {
                    var contact = VCardContact.Parse(i.RawData);
                    // The stored Summary wins over the name parsed from the vCard. When both are
                    // blank, the "(Unbenannt)" placeholder is sent instead.
                    string name = string.IsNullOrWhiteSpace(i.Summary) ? contact.DisplayName : i.Summary;
                    // The flat email and phone fields carry only the first entry of each list, or
                    // an empty string if there is none. The full lists go out alongside them in
                    // emails and phones.
                    return new
                    {
                        hrefName = i.HrefName,
                        uid = i.Uid,
                        etag = i.ETag,
                        displayName = string.IsNullOrWhiteSpace(name) ? "(Unbenannt)" : name,
                        email = contact.Emails.FirstOrDefault()?.Value ?? string.Empty,
                        phone = contact.Phones.FirstOrDefault()?.Value ?? string.Empty,
                        organization = contact.Organization,
                        note = contact.Note,
                        // Strukturierte Felder.
                        prefix = contact.Prefix,
                        givenName = contact.GivenName,
                        middleName = contact.MiddleName,
                        familyName = contact.FamilyName,
                        suffix = contact.Suffix,
                        nickname = contact.Nickname,
                        department = contact.Department,
                        title = contact.Title,
                        emails = contact.Emails,
                        phones = contact.Phones,
                        addresses = contact.Addresses,
                        urls = contact.Urls,
                        birthday = contact.Birthday,
                        anniversary = contact.Anniversary,
                        categories = contact.Categories,
                        hasPhoto = contact.Photo is { Length: > 0 },
                        rawVcf = i.RawData
                    };
                });

            return Results.Ok(new
            {
                addressBookHref = baseUrl + "/dav/addressbooks/" + user.Name.ToLowerInvariant() + "/default/",
                wellKnownUrl = baseUrl + "/.well-known/carddav",
                syncToken = col.SyncToken,
                items = result
            });
        });

        // Kontaktfoto als Inline-Bild, einen Tag privat cachebar.
        g.MapGet("/contacts/{hrefName}/photo", async (string hrefName, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();

            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
            if (col is null) return Results.NotFound();
            DavResourceItem? item = await store.GetDavItemByHrefAsync(col.Id, Uri.UnescapeDataString(hrefName), ct);
            // Soft-deleted items still come back from the store with DeletedAtUtc set, and they
            // are treated exactly like missing ones.
            if (item is null || item.DeletedAtUtc is not null) return Results.NotFound();

            VCardContact contact = VCardContact.Parse(item.RawData);
            // Photo data exists only inside the vCard, which is why the list sends just the
            // hasPhoto flag and this route parses the whole card again to serve the image.
            if (contact.Photo is not { Length: > 0 }) return Results.NotFound();

            http.Response.Headers.CacheControl = "private, max-age=86400";
            return UntrustedFileResults.InlineImage(contact.Photo, contact.PhotoMimeType);
        });

        // POST and PUT share one handler. PUT overwrites HrefName with the route value through a
        // with-expression, so any HrefName in the body is ignored on that path.
        g.MapPost("/contacts", UpsertWebmailContactAsync);
        g.MapPut("/contacts/{hrefName}", (string hrefName, WebmailContactUpsertDto req, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
            UpsertWebmailContactAsync(req with { HrefName = hrefName }, http, store, eventBus, auth, ct));

        // ifMatch is not a route parameter, so minimal APIs bind it from the query string. When it
        // is absent or blank, the delete goes ahead without any ETag check.
        g.MapDelete("/contacts/{hrefName}", async (string hrefName, string? ifMatch, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
            if (col is null) return Results.NotFound();

            if (!string.IsNullOrWhiteSpace(ifMatch))
            {
                DavResourceItem? changed = await ChangedContactAsync(store, col.Id, hrefName, ifMatch, ct);
                // A non-null result from ChangedContactAsync counts as a conflict. The 409 body
                // carries the server's current href, UID, ETag and display name so the client can
                // show what changed.
                if (changed is not null)
                {
                    VCardContact conflictContact = VCardContact.Parse(changed.RawData);
                    return Results.Json(new
                    {
                        error = "CONTACT_CONFLICT",
                        message = "The contact was changed on another device.",
                        server = new
                        {
                            hrefName = changed.HrefName,
                            uid = changed.Uid,
                            etag = changed.ETag,
                            displayName = string.IsNullOrWhiteSpace(changed.Summary) ? conflictContact.DisplayName : changed.Summary
                        }
                    }, statusCode: StatusCodes.Status409Conflict);
                }
            }

            // Passing null as the store-level precondition makes this delete unconditional. The
            // only ETag check is the one above.
            bool deleted = await store.DeleteDavItemAsync(col.Id, Uri.UnescapeDataString(hrefName), null, ct);
            // The event fires only when a row was actually removed, so deleting an unknown href
            // notifies nobody.
            if (deleted)
                eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.AddressBook, "default"));
            return deleted ? Results.Ok(new { deleted = true }) : Results.NotFound();
        });

        // Mehrere vCards als ein ZIP-Archiv. Unbekannte oder gelöschte HrefNames werden übersprungen,
        // ohne einen Treffer kommt NO_CONTACTS zurück.
        g.MapPost("/contacts/export-zip", async (WebmailContactBulkDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // A non-null result from Validate is the rejection response and is returned as it
            // stands.
            IResult? validation = WebmailContactBulkDto.Validate(req);
            if (validation is not null) return validation;
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
            if (col is null) return Results.NotFound();

            // The archive is opened with leaveOpen so that disposing it writes the ZIP central
            // directory and still leaves the MemoryStream readable for ToArray below. Calling
            // ToArray inside the using block would yield an incomplete archive.
            using var ms = new MemoryStream();
            int count = 0;
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Duplicate hrefs are exported once under ordinal comparison. Hrefs that differ
                // only in case are treated as separate contacts.
                foreach (string href in req.HrefNames.Distinct(StringComparer.Ordinal))
                {
                    DavResourceItem? item = await store.GetDavItemByHrefAsync(col.Id, Uri.UnescapeDataString(href), ct);
                    // Missing, soft-deleted or empty items are skipped without any error, and only
                    // count tells whether anything was written.
                    if (item is null || item.DeletedAtUtc is not null || string.IsNullOrWhiteSpace(item.RawData)) continue;

                    string displayName = string.IsNullOrWhiteSpace(item.Summary)
                        ? VCardContact.Parse(item.RawData).DisplayName
                        : item.Summary;
                    // Entry names are made unique case-insensitively by adding a counter. Three
                    // contacts named "Anna" become "Anna.vcf", "Anna (2).vcf" and "Anna (3).vcf".
                    // The counter restarts at 2 for every contact, so the third one tries "Anna
                    // (2).vcf" again before it lands on "(3)".
                    string stem = ContactZipFileStem(displayName);
                    string entryName = stem + ".vcf";
                    int suffix = 2;
                    while (!usedNames.Add(entryName)) entryName = $"{stem} ({suffix++}).vcf";
                    // The vCards are stored without compression. The entry's timestamp is taken
                    // from the item's last update so that extracted files show when the contact
                    // last changed.
                    ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
                    entry.LastWriteTime = item.UpdatedAtUtc;
                    await using Stream es = entry.Open();
                    // The raw vCard text is written as UTF-8 bytes exactly as stored, without
                    // re-serializing it.
                    await es.WriteAsync(Encoding.UTF8.GetBytes(item.RawData), ct);
                    count++;
                }
            }

            if (count == 0) return Results.NotFound(new { error = "NO_CONTACTS", message = "None of the contacts exist." });
            // no-store keeps the exported contact data out of browser and proxy caches.
            http.Response.Headers.CacheControl = "no-store";
            // The download name holds the current UTC date, for example contacts-2024-05-01.zip.
            return Results.File(ms.ToArray(), "application/zip", $"contacts-{DateTime.UtcNow:yyyy-MM-dd}.zip");
        });

        // Löscht mehrere Kontakte in einem Aufruf. Kontakte, deren ETag nicht zum mitgegebenen ifMatch passt,
        // werden unter changed gemeldet, der Stapel läuft weiter.
        g.MapPost("/contacts/delete-many", async (WebmailContactBulkDto req, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            IResult? validation = WebmailContactBulkDto.Validate(req);
            if (validation is not null) return validation;
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
            if (col is null) return Results.NotFound();

            var deleted = new List<string>();
            var notFound = new List<string>();
            var changedNames = new List<string>();
            // Each href gets its own result. The ifMatch lookup uses the href as sent by the
            // client, before percent-decoding, so the client must key the dictionary the same way.
            foreach (string href in req.HrefNames.Distinct(StringComparer.Ordinal))
            {
                // Only hrefs with a non-blank expected ETag are checked. All others are deleted
                // without any check.
                if (req.IfMatch is not null && req.IfMatch.TryGetValue(href, out string? expected) && !string.IsNullOrWhiteSpace(expected))
                {
                    if (await ChangedContactAsync(store, col.Id, href, expected, ct) is not null)
                    {
                        changedNames.Add(href);
                        continue;
                    }
                }

                // The result list is chosen by the delete result, so each href ends up in exactly
                // one of deleted, notFound or changed.
                bool d = await store.DeleteDavItemAsync(col.Id, Uri.UnescapeDataString(href), null, ct);
                (d ? deleted : notFound).Add(href);
            }

            // One event covers the whole batch, and it fires only if at least one contact was
            // removed.
            if (deleted.Count > 0)
                eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.AddressBook, "default"));
            return Results.Ok(new { deleted, notFound, changed = changedNames });
        });

        // Notizen: eigene VJOURNAL-Einträge plus Journal-Einträge aus dem Hauptkalender,
        // deren UID in der Notizensammlung noch nicht vorkommt.
        g.MapGet("/notes", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct);
            if (col is null) return Results.NotFound();
            IReadOnlyList<DavResourceItem> items = await store.ListDavItemsAsync(col.Id, includeDeleted: false, ct);

            // Journal entries from the main calendar are merged in only when their UID (compared
            // case-insensitively) is absent from the notes collection. This keeps a note that
            // exists in both places from being listed twice.
            List<DavResourceItem> sharedJournal = await MainCalendarItemsAsync(store, user.Id, "VJOURNAL", ct);
            HashSet<string> ownUids = items.Select(i => i.Uid).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // This set records which hrefs came from the calendar, and the output uses it to label
            // each note's origin.
            var calendarHrefs = new HashSet<string>(StringComparer.Ordinal);
            foreach (DavResourceItem j in sharedJournal.Where(i => !ownUids.Contains(i.Uid)))
            {
                calendarHrefs.Add(j.HrefName);
                // The spread builds a new list with the calendar entry appended, because items is
                // typed read-only.
                items = [.. items, j];
            }

            string baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            // Items are sorted newest first by UpdatedAtUtc and then parsed into notes, so the
            // ordering depends on the stored timestamp, not on any field inside the iCalendar
            // data.
            object payload = new
            {
                notesHref = baseUrl + "/dav/calendars/" + user.Name.ToLowerInvariant() + "/notes/",
                legacyNotesHref = baseUrl + "/Microsoft-Server-ActiveSync",
                sourceLabel = "Notes",
                syncToken = col.SyncToken,
                items = items
                    .OrderByDescending(i => i.UpdatedAtUtc)
                    .Select(i => AppleImapNotesBridge.ParseVJournal(i))
                    .Select(n => new
                    {
                        hrefName = n.HrefName,
                        uid = n.Uid,
                        etag = n.ETag,
                        title = n.Title,
                        body = n.Body,
                        category = n.Category,
                        updatedAtUtc = n.UpdatedAtUtc,
                        origin = calendarHrefs.Contains(n.HrefName) ? "calendar" : "notes",
                        // Vollständiges iCalendar für die Bearbeitung.
                        rawIcs = n.RawIcs
                    })
            };

            return Results.Ok(payload);
        });

        g.MapPost("/notes", UpsertWebmailNoteAsync);

        // PUT takes its HrefName from the route value and passes the blob store along to the
        // shared note handler.
        g.MapPut("/notes/{hrefName}", (string hrefName, WebmailNoteUpsertDto req, HttpContext http, IMailStore store,
            IBlobStore blobStore, IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
            UpsertWebmailNoteAsync(req with { HrefName = hrefName }, http, store, blobStore, eventBus, auth, ct));

        // Optionales ifMatch: weicht der ETag des Serverstands ab, kommt 409 NOTE_CONFLICT mit dem Serverstand zurück.
        g.MapDelete("/notes/{hrefName}", async (string hrefName, string? ifMatch, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // A missing notes collection is tolerated here rather than answered with 404, so notes
            // that live only in the main calendar can still be deleted.
            await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);
            DavCollection? notesCol = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct);

            if (!string.IsNullOrWhiteSpace(ifMatch))
            {
                // For the ETag check the note is looked up first in the notes collection, using
                // the decoded and trimmed href, and then in the main calendar if it is missing or
                // soft-deleted there.
                DavResourceItem? existing = notesCol is null ? null
                    : await store.GetDavItemByHrefAsync(notesCol.Id, Uri.UnescapeDataString(hrefName).Trim(), ct);
                if (existing is null || existing.DeletedAtUtc is not null)
                    existing = await FindInMainCalendarAsync(store, user.Id, hrefName, "VJOURNAL", ct);
                // A conflict is reported only when a live item is found and its ETag differs under
                // ordinal comparison. A note that no longer exists anywhere passes the check, and
                // the request ends in 404 further down.
                if (existing is not null && existing.DeletedAtUtc is null && !string.Equals(existing.ETag, ifMatch, StringComparison.Ordinal))
                    return NoteConflict(existing);
            }

            // The UID is read before any deletion so that calendar copies with the same UID under
            // other hrefs can be found and removed afterwards.
            string? noteUid = notesCol is null ? null
                : (await store.GetDavItemByHrefAsync(notesCol.Id, Uri.UnescapeDataString(hrefName).Trim(), ct))?.Uid;

            // Both deletions always run, first in the notes side and then in the main calendar
            // under the same href. A note present in both places is removed from both.
            bool inNotes = await AppleImapNotesBridge.DeleteUnifiedNoteAsync(user, hrefName, store, eventBus, ct);
            bool inCalendar = await DeleteFromMainCalendarAsync(store, eventBus, user.Id, hrefName, "VJOURNAL", ct);
            // Einträge mit derselben UID auch aus dem Hauptkalender löschen.
            if (noteUid is not null)
            {
                List<DavResourceItem> sharedJournal = await MainCalendarItemsAsync(store, user.Id, "VJOURNAL", ct);
                // The UID match is case-insensitive, the same comparison the list uses to hide
                // calendar duplicates, so every copy that list would have folded away is removed
                // here.
                foreach (DavResourceItem j in sharedJournal.Where(i => string.Equals(i.Uid, noteUid, StringComparison.OrdinalIgnoreCase)))
                    inCalendar |= await DeleteFromMainCalendarAsync(store, eventBus, user.Id, j.HrefName, "VJOURNAL", ct);
            }

            // The response is a success if any of the deletions removed something. It is 404 only
            // when nothing was found anywhere.
            return inNotes || inCalendar ? Results.Ok(new { deleted = true }) : Results.NotFound();
        });

        // Aufgaben: eigene VTODO-Einträge plus Aufgaben aus dem Hauptkalender, deren UID noch nicht vorkommt.
        g.MapGet("/tasks", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Tasks, "default", ct);
            if (col is null) return Results.NotFound();
            IReadOnlyList<DavResourceItem> items = await store.ListDavItemsAsync(col.Id, includeDeleted: false, ct);

            // Calendar VTODO items are merged exactly as in the notes list: only UIDs absent from
            // the tasks collection are added, and their hrefs are remembered for the origin field.
            List<DavResourceItem> sharedTodo = await MainCalendarItemsAsync(store, user.Id, "VTODO", ct);
            HashSet<string> ownUids = items.Select(i => i.Uid).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var calendarHrefs = new HashSet<string>(StringComparer.Ordinal);
            foreach (DavResourceItem j in sharedTodo.Where(i => !ownUids.Contains(i.Uid)))
            {
                calendarHrefs.Add(j.HrefName);
                items = [.. items, j];
            }

            string baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            object payload = new
            {
                tasksHref = baseUrl + "/dav/calendars/" + user.Name.ToLowerInvariant() + "/tasks/",
                legacyTasksHref = baseUrl + "/Microsoft-Server-ActiveSync",
                syncToken = col.SyncToken,
                // Offene Aufgaben zuerst, dann nach Fälligkeit, dann jüngste Änderung zuerst.
                items = items
                    .Select(i => AppleImapNotesBridge.ParseVTodo(i))
                    .OrderBy(t => t.Completed ? 1 : 0)
                    .ThenBy(t => t.DueUtc ?? DateTimeOffset.MaxValue)
                    .ThenByDescending(t => t.UpdatedAtUtc)
                    .Select(t => new
                    {
                        hrefName = t.HrefName,
                        uid = t.Uid,
                        etag = t.ETag,
                        title = t.Title,
                        description = t.Description,
                        dueUtc = t.DueUtc,
                        completed = t.Completed,
                        completedUtc = t.CompletedUtc,
                        priority = t.Priority,
                        updatedAtUtc = t.UpdatedAtUtc,
                        origin = calendarHrefs.Contains(t.HrefName) ? "calendar" : "tasks",
                        // Vollständiges iCalendar für die Bearbeitung.
                        rawIcs = t.RawIcs
                    })
            };

            return Results.Ok(payload);
        });

        g.MapPost("/tasks", UpsertWebmailTaskAsync);
        g.MapPut("/tasks/{hrefName}", (string hrefName, WebmailTaskUpsertDto req, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
            UpsertWebmailTaskAsync(req with { HrefName = hrefName }, http, store, eventBus, auth, ct));

        // Schaltet den Erledigt-Status einer Aufgabe um, optional mit ETag-Prüfung gegen eine konkurrierende Änderung.
        g.MapPost("/tasks/{hrefName}/toggle", async (string hrefName, string? ifMatch, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Tasks, "default", ct);
            if (col is null) return Results.NotFound();
            // The tasks collection is searched first. If the task is not there, the main calendar
            // is tried, and kind switches to Calendar so the change event names the collection
            // that actually changed.
            DavResourceItem? existing = await store.GetDavItemByHrefAsync(col.Id, Uri.UnescapeDataString(hrefName), ct);
            DavCollectionKind kind = DavCollectionKind.Tasks;
            if (existing is null)
            {
                DavResourceItem? inCal = await FindInMainCalendarAsync(store, user.Id, hrefName, "VTODO", ct);
                if (inCal is not null)
                {
                    existing = inCal;
                    kind = DavCollectionKind.Calendar;
                }
            }
            // Without ifMatch a missing task is a plain 404. With ifMatch it becomes
            // TaskGoneResult, which lets the client tell a task deleted elsewhere apart from a bad
            // href.
            if (existing is null)
                return string.IsNullOrWhiteSpace(ifMatch) ? Results.NotFound() : TaskGoneResult();
            if (!string.IsNullOrWhiteSpace(ifMatch) && !string.Equals(existing.ETag, ifMatch, StringComparison.Ordinal))
                return TaskConflictResult(existing);

            ParsedTaskItem parsed = AppleImapNotesBridge.ParseVTodo(existing);
            // The VTODO is rebuilt from the parsed fields with the completed flag flipped, not
            // patched in place. Only the fields passed to BuildVTodoIcs end up in the stored
            // iCalendar. The completion time is set to now when a task is marked done and cleared
            // when it is reopened.
            bool nextCompleted = !parsed.Completed;
            string ics = AppleImapNotesBridge.BuildVTodoIcs(parsed.Uid, parsed.Title, parsed.Description, parsed.StartUtc, parsed.DueUtc,
                nextCompleted, nextCompleted ? DateTimeOffset.UtcNow : null, parsed.Priority);
            (_, DavResourceItem stored) = await store.PutDavItemAsync(existing with { RawData = ics }, null, false, ct);
            eventBus.Publish(new GroupwareChangedEvent(user.Id, kind, "default"));
            return Results.Ok(new { hrefName = stored.HrefName, completed = nextCompleted, etag = stored.ETag });
        });

        // Optionales ifMatch; was nicht in der Aufgabensammlung liegt, wird im Hauptkalender gelöscht.
        g.MapDelete("/tasks/{hrefName}", async (string hrefName, string? ifMatch, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Tasks, "default", ct);
            if (col is null) return Results.NotFound();

            if (!string.IsNullOrWhiteSpace(ifMatch))
            {
                // ChangedTaskAsync receives both the user and the tasks collection. A non-null
                // result is the conflicting server version returned in the 409.
                DavResourceItem? changed = await ChangedTaskAsync(store, user.Id, col.Id, hrefName, ifMatch, ct);
                if (changed is not null) return TaskConflictResult(changed);
            }

            // The tasks collection is tried first, and only when nothing was deleted there does
            // the main calendar get a turn. The Tasks event is published only for the first path.
            bool deleted = await store.DeleteDavItemAsync(col.Id, Uri.UnescapeDataString(hrefName), null, ct);
            if (deleted)
                eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Tasks, "default"));
            else
                deleted = await DeleteFromMainCalendarAsync(store, eventBus, user.Id, hrefName, "VTODO", ct);
            return deleted ? Results.Ok(new { deleted = true }) : Results.NotFound();
        });

        // Löscht mehrere Aufgaben in einem Aufruf, auch solche aus dem Hauptkalender.
        // Aufgaben, deren ETag nicht zum mitgegebenen ifMatch passt, werden unter changed gemeldet.
        g.MapPost("/tasks/delete-many", async (WebmailTaskDeleteManyDto req, HttpContext http, IMailStore store,
            IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // A null list counts as empty, and blank or duplicate names are dropped before the
            // limits are checked. A request holding only blanks is therefore rejected as NO_TASKS.
            var names = (req.HrefNames ?? [])
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (names.Count == 0)
                return Results.BadRequest(new { error = "NO_TASKS", message = "No tasks given." });
            // The batch size is capped by MaxMultigetHrefs, counted after duplicates and blanks
            // are removed.
            if (names.Count > MaxMultigetHrefs)
                return Results.BadRequest(new { error = "TOO_MANY_TASKS", message = $"At most {MaxMultigetHrefs} tasks per call." });

            DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Tasks, "default", ct);
            if (col is null) return Results.NotFound();

            var deleted = new List<string>();
            var notFound = new List<string>();
            var changedNames = new List<string>();
            foreach (string name in names)
            {
                if (req.IfMatch is not null && req.IfMatch.TryGetValue(name, out string? expected) && !string.IsNullOrWhiteSpace(expected))
                {
                    if (await ChangedTaskAsync(store, user.Id, col.Id, name, expected, ct) is not null)
                    {
                        changedNames.Add(name);
                        continue;
                    }
                }

                // As with the single delete, the tasks collection is tried first and the main
                // calendar second. A name counts as deleted if either succeeds.
                bool d = await store.DeleteDavItemAsync(col.Id, Uri.UnescapeDataString(name), null, ct);
                if (d)
                {
                    deleted.Add(name);
                    continue;
                }
                bool inMain = await DeleteFromMainCalendarAsync(store, eventBus, user.Id, name, "VTODO", ct);
                (inMain ? deleted : notFound).Add(name);
            }

            // The single Tasks event is published whenever deleted is non-empty, and that includes
            // names removed only from the main calendar.
            if (deleted.Count > 0)
                eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Tasks, "default"));
            return Results.Ok(new { deleted, notFound, changed = changedNames });
        });
    }
}
