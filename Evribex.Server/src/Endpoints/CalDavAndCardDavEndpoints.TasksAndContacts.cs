/*
 * Webmail editing of tasks and contacts on top of the DAV store: resolving items by href with ETag
 * change detection, building 409 "gone" and "conflict" responses, finding and deleting task or
 * appointment items on the owner's "default" calendar, and the contact upsert. The upsert
 * authenticates, ensures the default collections exist, resolves an existing contact by href or
 * UID, checks If-Match, derives UID and href, then layers the request onto the parsed vCard
 * through ApplyContactUpsert. Only after validation does it store the item, publish a
 * GroupwareChangedEvent and answer with the stored ETag. Components are recognized by a
 * case-insensitive text search of the raw data, and anything containing a VEVENT is never treated
 * as a task.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Notes;
using Evribex.Protocols.Contacts;
using Evribex.Server.Auth;
using Evribex.Security.Auth;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace Evribex.Server.Endpoints;

/// <summary>CalDAV/CardDAV groupware endpoints.</summary>
public static partial class CalDavAndCardDavEndpoints {
  /// <summary>A task on the tasks collection, resolved by href-name; falls back to the main calendar for
  /// bare-task VTODO files. <c>null</c> when unusable or unchanged.</summary>
  private static async Task<DavResourceItem?> ChangedTaskAsync(IMailStore store, Guid userId, Guid tasksColId, string hrefName, string? ifMatch, CancellationToken ct) {
    // The href is unescaped but not trimmed here; the tasks collection is tried first.
    DavResourceItem? item = await store.GetDavItemByHrefAsync(tasksColId, Uri.UnescapeDataString(hrefName), ct);
    // Both a missing and a soft-deleted item fall back to the main calendar, which accepts only
    // VTODO-only items.
    if (item is null || item.DeletedAtUtc is not null)
      item = await FindInMainCalendarAsync(store, userId, hrefName, "VTODO", ct);
    // Null also means "unchanged": an ETag equal to ifMatch under ordinal comparison, so quoting
    // and case must match exactly.
    if (item is null || item.DeletedAtUtc is not null || string.Equals(item.ETag, ifMatch, StringComparison.Ordinal))
      return null;
    return item;
  }

  /// <summary>A contact on any collection, resolved by href-name; <c>null</c> when unusable or unchanged.</summary>
  private static async Task<DavResourceItem?> ChangedContactAsync(IMailStore store, Guid colId, string hrefName, string? ifMatch, CancellationToken ct) {
    // Same rules as ChangedTaskAsync, but without any fallback collection.
    DavResourceItem? item = await store.GetDavItemByHrefAsync(colId, Uri.UnescapeDataString(hrefName), ct);
    return item is null || item.DeletedAtUtc is not null || string.Equals(item.ETag, ifMatch, StringComparison.Ordinal)
      ? null
      : item;
  }

  private static IResult TaskGoneResult()
    => Results.Json(new { code = "TASK_GONE", message = "The task was deleted on another device." }, statusCode: 409);

  /// <summary>
  /// The 409 body carries the parsed current task, so the client can show or merge the other
  /// device's version.
  /// </summary>
  private static IResult TaskConflictResult(DavResourceItem current) {
    ParsedTaskItem p = AppleImapNotesBridge.ParseVTodo(current);
    return Results.Json(new {
      code = "TASK_CONFLICT",
      message = "The task was changed on another device.",
      current = new {
        name = p.HrefName, uid = p.Uid, etag = p.ETag, title = p.Title, description = p.Description,
        due = p.DueUtc, completed = p.Completed, completedUtc = p.CompletedUtc, priority = p.Priority, updatedUtc = p.UpdatedAtUtc
      }
    }, statusCode: 409);
  }

  // ---- webmail → main calendar bridge --------------------------------------------------

  /// <summary>True when <paramref name="item"/> holds <paramref name="component"/> and NO event — i.e. a
  /// task, not a calendar entry that happens to carry one.</summary>
  internal static bool HoldsOnlyComponent(DavResourceItem item, string component)
    => item.RawData.Contains("BEGIN:" + component, StringComparison.OrdinalIgnoreCase)
      && !item.RawData.Contains("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase);

  /// <summary>The owner's items on the main ("default") calendar holding the given component only.</summary>
  internal static async Task<List<DavResourceItem>> MainCalendarItemsAsync(IMailStore store, Guid userId, string component, CancellationToken ct) {
    // The main calendar is the Calendar collection with slug "default"; a missing collection
    // yields an empty list, not an error.
    DavCollection? cal = await store.GetDavCollectionBySlugAsync(userId, DavCollectionKind.Calendar, "default", ct);
    if (cal is null) return [];
    IReadOnlyList<DavResourceItem> items = await store.ListDavItemsAsync(cal.Id, cancellationToken: ct);
    // Every item is listed and then filtered in memory; an item holding both VTODO and VEVENT is
    // excluded.
    return items.Where(i => HoldsOnlyComponent(i, component)).ToList();
  }

  /// <summary>The owner's main-calendar item of the given component (a task or an appointment) by href;
  /// <c>null</c> when absent, deleted, another component, or outside the main calendar.
  /// The href is unescaped and trimmed before the lookup.</summary>
  internal static async Task<DavResourceItem?> FindInMainCalendarAsync(IMailStore store, Guid userId, string hrefName, string component, CancellationToken ct) {
    // A blank href returns before any store call.
    if (string.IsNullOrWhiteSpace(hrefName)) return null;
    DavCollection? cal = await store.GetDavCollectionBySlugAsync(userId, DavCollectionKind.Calendar, "default", ct);
    if (cal is null) return null;
    // Unescaped, then trimmed: "My%20Task.ics%20" becomes "My Task.ics".
    DavResourceItem? item = await store.GetDavItemByHrefAsync(cal.Id, Uri.UnescapeDataString(hrefName).Trim(), ct);
    // The property pattern needs a non-null item whose DeletedAtUtc is null, and the item must
    // also hold only the requested component.
    return item is { DeletedAtUtc: null } && HoldsOnlyComponent(item, component) ? item : null;
  }

  /// <summary>Deletes the owner's main-calendar item of the given component (task or appointment) by href;
  /// <c>false</c> when the href names nothing there or a delete fails.</summary>
  internal static async Task<bool> DeleteFromMainCalendarAsync(IMailStore store, IMailEventBus eventBus, Guid userId, string hrefName, string component, CancellationToken ct) {
    DavResourceItem? item = await FindInMainCalendarAsync(store, userId, hrefName, component, ct);
    if (item is null) return false;
    // Deletes through the item's own collection and stored href rather than the raw request href,
    // so escaping differences do not matter.
    bool ok = await store.DeleteDavItemAsync(item.CollectionId, item.HrefName, null, ct);
    // Subscribers are notified only when the delete succeeded.
    if (ok) {
      eventBus.Publish(new GroupwareChangedEvent(userId, DavCollectionKind.Calendar, "default"));
    }
    return ok;
  }

  /// <summary>Filesystem-safe stem for a contact's display name.</summary>
  internal static string ContactZipFileStem(string display) {
    var sb = new StringBuilder();
    foreach (char ch in (display ?? string.Empty).Trim()) {
      // Control characters, characters the platform rejects, and a fixed set of characters that
      // Windows rejects all become '_'. The explicit set keeps results the same on platforms whose
      // invalid-character list is shorter.
      if (char.IsControl(ch) || Path.GetInvalidFileNameChars().Contains(ch) || ch is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
        sb.Append('_');
      else
        sb.Append(ch);
    }
    // Spaces and dots are stripped at both ends, so "  A:B.  " becomes "A_B".
    string s = sb.ToString().Trim(' ', '.');
    // After the cut to 80 characters, trailing spaces or dots exposed by the cut are trimmed
    // again.
    if (s.Length > 80) s = s[..80].TrimEnd(' ', '.');
    // An empty, null or all-dots name yields "contact".
    return s.Length > 0 ? s : "contact";
  }

  /// <summary>An item of the collection by href-name, else by UID (or href stem) matching <paramref name="uid"/>.</summary>
  private static async Task<DavResourceItem?> ResolveExistingDavItemAsync(IMailStore store, Guid collectionId, string? hrefName, string? uid, CancellationToken ct) {
    if (!string.IsNullOrWhiteSpace(hrefName)) {
      // An item found by href is returned even when soft-deleted; callers check DeletedAtUtc
      // themselves.
      DavResourceItem? byHref = await store.GetDavItemByHrefAsync(collectionId, Uri.UnescapeDataString(hrefName).Trim(), ct);
      if (byHref is not null) return byHref;
    }
    if (!string.IsNullOrWhiteSpace(uid)) {
      string cleanUid = uid.Trim();
      IReadOnlyList<DavResourceItem> items = await store.ListDavItemsAsync(collectionId, cancellationToken: ct);
      // UID fallback scans the whole collection and takes the first item whose UID or href stem
      // matches case-insensitively. For example, uid "abc" matches "abc.vcf".
      return items.FirstOrDefault(i => i.Uid.Equals(cleanUid, StringComparison.OrdinalIgnoreCase)
        || Path.GetFileNameWithoutExtension(i.HrefName).Equals(cleanUid, StringComparison.OrdinalIgnoreCase));
    }
    return null;
  }

  // ---- Contact creation from the webmail -----------------------------------------------

  /// <summary>The central HTTP upsert for WEBMAIL contacts: the address-book default collection, optional
  /// If-Match concurrency (409 CONTACT_CONFLICT with the current contact), and validation of dates / photos.</summary>
  private static async Task<IResult> UpsertWebmailContactAsync(WebmailContactUpsertDto req, HttpContext http, IMailStore store, IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) {
    (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
    if (user is null) return Results.Unauthorized();
    // Runs before the slug lookup so a first-time user's address book exists.
    await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, user.Id, ct);
    DavCollection? col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
    if (col is null) return Results.NotFound();

    DavResourceItem? existing = await ResolveExistingDavItemAsync(store, col.Id, req.HrefName, req.Uid, ct);
    // The concurrency check applies only when both IfMatch and HrefName are sent; a UID-only
    // request overwrites without checking.
    if (!string.IsNullOrWhiteSpace(req.IfMatch) && !string.IsNullOrWhiteSpace(req.HrefName)) {
      if (existing is null || existing.DeletedAtUtc is not null)
        return Results.Json(new { code = "CONTACT_GONE", message = "The contact was deleted on another device." }, statusCode: 409);
      if (!string.Equals(existing.ETag, req.IfMatch, StringComparison.Ordinal)) {
        // The vCard is parsed only to supply a display name when the stored Summary is blank.
        VCardContact cur = VCardContact.Parse(existing.RawData);
        return Results.Json(new {
          code = "CONTACT_CONFLICT",
          message = "The contact was changed on another device.",
          current = new {
            hrefName = existing.HrefName, uid = existing.Uid, etag = existing.ETag,
            displayName = string.IsNullOrWhiteSpace(existing.Summary) ? cur.DisplayName : existing.Summary
          }
        }, statusCode: 409);
      }
    }

    // UID precedence: the existing item's UID, then the trimmed request UID, else a new version-7
    // GUID as 32 hex digits without hyphens.
    string uid = existing?.Uid ?? (string.IsNullOrWhiteSpace(req.Uid) ? Guid.CreateVersion7().ToString("N") : req.Uid.Trim());
    string? href = existing?.HrefName;
    // An existing item keeps its href. Otherwise the unescaped, trimmed request href is used, then
    // a UID already ending in ".vcf", and finally a file stem derived from the UID plus ".vcf".
    if (href is null) {
      if (!string.IsNullOrWhiteSpace(req.HrefName))
        href = Uri.UnescapeDataString(req.HrefName).Trim();
      else if (uid.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase))
        href = uid;
      else
        href = SanitizeFileStem(uid) + ".vcf";
    }

    // Editing starts from the stored contact, so fields the request omits keep their current
    // values.
    var contact = existing is null ? new VCardContact() : VCardContact.Parse(existing.RawData);
    contact.Uid = uid;
    (string code, string message)? error = ApplyContactUpsert(contact, req);
    if (error is not null)
      return Results.BadRequest(new { code = error.Value.code, message = error.Value.message });
    // Checked after applying the request, so clearing the name of an existing contact is rejected
    // and nothing is stored.
    if (string.IsNullOrWhiteSpace(contact.DisplayName))
      return Results.BadRequest(new { code = "MISSING_NAME", message = "Name is required." });

    string summary = contact.DisplayName;
    string secondary = string.Join(" · ",
      new[] { contact.Emails.FirstOrDefault()?.Value, contact.Organization, contact.Phones.FirstOrDefault()?.Value }
        .Where(s => !string.IsNullOrEmpty(s)));
    (_, DavResourceItem stored) = await store.PutDavItemAsync(new DavResourceItem {
      Id = existing?.Id ?? Guid.CreateVersion7(), CollectionId = col.Id, PrincipalId = user.Id,
      HrefName = href, Uid = uid, ETag = "\"pending\"",
      ContentType = "text/vcard; charset=utf-8",
      RawData = contact.ToVCard(existing?.RawData, "-//Evribex//CardDAV Groupware 1.3//DE"), Summary = summary, SecondaryText = secondary
    }, null, false, ct);
    eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.AddressBook, "default"));
    // Returns the href, UID and ETag of the item PutDavItemAsync hands back, not the values passed
    // in.
    return Results.Ok(new { hrefName = stored.HrefName, uid = stored.Uid, etag = stored.ETag });
  }

  /// <summary>Applies contact-upsert fields onto <paramref name="c"/>; returns an error tuple for invalid
  /// input, <c>null</c> on success. Given/family name or full name present in the request replaces the
  /// respective part (<c>fullName</c> mode splits on spaces); absent fields leave the contact untouched.</summary>
  internal static (string code, string message)? ApplyContactUpsert(VCardContact c, WebmailContactUpsertDto req) {
    // Drops entries with blank values, trims the values, and lowercases the types, defaulting
    // blank types to "other".
    static List<VCardTypedValue> Clean(List<VCardTypedValue> list)
      => list.Where(x => !string.IsNullOrWhiteSpace(x?.Value))
          .Select(x => new VCardTypedValue(string.IsNullOrWhiteSpace(x.Type) ? "other" : x.Type.Trim().ToLowerInvariant(), x.Value.Trim()))
          .ToList();

    // Sending either given or family name switches to structured mode. All six name fields are
    // then overwritten through TrimOrEmpty, including the ones the request left null.
    bool nameParts = req.GivenName is not null || req.FamilyName is not null;
    if (nameParts) {
      c.Prefix = TrimOrEmpty(req.Prefix);
      c.GivenName = TrimOrEmpty(req.GivenName);
      c.MiddleName = TrimOrEmpty(req.MiddleName);
      c.FamilyName = TrimOrEmpty(req.FamilyName);
      c.Suffix = TrimOrEmpty(req.Suffix);
      c.FullName = TrimOrEmpty(req.FullName);
    } else if (req.FullName is not null) {
      string full = TrimOrEmpty(req.FullName);
      c.FullName = full;
      // Splits on spaces: "Anna Maria Berg" gives family "Berg" and given "Anna Maria". A single
      // word such as "Cher" becomes the family name with an empty given name.
      string[] parts = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      c.FamilyName = parts.Length > 1 ? parts[^1] : full;
      c.GivenName = parts.Length > 1 ? string.Join(' ', parts[..^1]) : string.Empty;
      c.Prefix = c.MiddleName = c.Suffix = string.Empty;
    }

    // Null leaves a field as it is; any other value, even an empty one, replaces it.
    if (req.Nickname is not null) c.Nickname = TrimOrEmpty(req.Nickname);
    if (req.Organization is not null) c.Organization = TrimOrEmpty(req.Organization);
    if (req.Department is not null) c.Department = TrimOrEmpty(req.Department);
    if (req.Title is not null) c.Title = TrimOrEmpty(req.Title);
    if (req.Notes is not null) c.Note = TrimOrEmpty(req.Notes);

    // A full list replaces all entries; a single value touches only the first entry, and the list
    // wins when both are sent.
    if (req.Emails is not null) c.Emails = Clean(req.Emails);
    else if (req.Email is not null) ReplaceFirst(c.Emails, TrimOrEmpty(req.Email), "other");
    if (req.Phones is not null) c.Phones = Clean(req.Phones);
    else if (req.Phone is not null) ReplaceFirst(c.Phones, TrimOrEmpty(req.Phone), "cell");
    if (req.Urls is not null) c.Urls = Clean(req.Urls);
    // Empty addresses are dropped, and a blank type defaults to "home".
    if (req.Addresses is not null)
      c.Addresses = req.Addresses.Where(a => a is not null && !a.IsEmpty)
        .Select(a => new VCardAddress(string.IsNullOrWhiteSpace(a.Type) ? "home" : a.Type.Trim().ToLowerInvariant(),
          TrimOrEmpty(a.Street), TrimOrEmpty(a.City), TrimOrEmpty(a.Region), TrimOrEmpty(a.PostalCode), TrimOrEmpty(a.Country), TrimOrEmpty(a.PoBox), TrimOrEmpty(a.Extended))).ToList();
    // Categories are deduplicated case-insensitively, keeping the first spelling seen.
    if (req.Categories is not null)
      c.Categories = req.Categories.Select(TrimOrEmpty).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    (string? value, Action<string> set, string label)[] dates = [
      (req.Birthday, v => c.Birthday = v, "Geburtstag"),
      (req.Anniversary, v => c.Anniversary = v, "Jahrestag")
    ];
    foreach ((string? value, Action<string> set, string label) in dates) {
      if (value is null) continue;
      string v = TrimOrEmpty(value);
      // An empty string is allowed and clears the date. "--MM-DD" is checked by prefixing year
      // 2000, a leap year, so "--02-29" becomes "2000-02-29" and passes. The value is stored as
      // sent, not normalized.
      bool ok = v.Length == 0
        || (v.StartsWith("--", StringComparison.Ordinal)
            && DateOnly.TryParseExact("2000" + v[1..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        || DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
      // Returns at the first invalid date. The birthday may already be set on the contact at that
      // point, but the caller then stores nothing.
      if (!ok) return ("INVALID_DATE", $"{label}: Datum im Format JJJJ-MM-TT oder --MM-TT erwartet.");
      set(v);
    }

    if (req.Photo is not null) {
      // An empty string removes the photo and any photo URI.
      if (req.Photo.Length == 0) {
        c.Photo = null;
        c.PhotoUri = string.Empty;
      } else {
        // Only JPEG or PNG data URLs are accepted; Singleline lets the base64 part span line
        // breaks.
        Match m = Regex.Match(req.Photo, @"^data:(image/(?:jpeg|png));base64,(.+)$", RegexOptions.Singleline);
        if (!m.Success) return ("INVALID_PHOTO", "Foto muss ein JPEG- oder PNG-Bild sein.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(m.Groups[2].Value); } catch (FormatException) {
          return ("INVALID_PHOTO", "Foto konnte nicht gelesen werden.");
        }
        // The limit applies to the decoded bytes: 512 × 1024 = 524,288.
        if (bytes.Length > 512 * 1024) return ("PHOTO_TOO_LARGE", "Foto ist zu groß (maximal 512 KB).");
        c.Photo = bytes;
        c.PhotoMimeType = m.Groups[1].Value;
        // The URI is cleared so the embedded bytes replace any linked photo.
        c.PhotoUri = string.Empty;
      }
    }

    return null;
  }

  private static void ReplaceFirst(List<VCardTypedValue> list, string value, string defaultType) {
    // An empty value removes the first entry, if there is one.
    if (value.Length == 0) {
      if (list.Count > 0) list.RemoveAt(0);
      return;
    }
    // Otherwise the value is added with the default type, or it replaces the first entry's value
    // while keeping that entry's type.
    if (list.Count == 0) list.Add(new VCardTypedValue(defaultType, value));
    else list[0] = list[0] with { Value = value };
  }
}
