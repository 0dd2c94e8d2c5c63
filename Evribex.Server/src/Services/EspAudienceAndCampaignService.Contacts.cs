/*
 * Manages the contacts of one mailing audience: querying, upserting, deleting, CSV import and
 * export, and the double opt-in flow that stores a pending contact, mails it a signed link and
 * later confirms it. Reads take the audience book's lock directly. Every contact write goes
 * through MutateAudienceContactsAsync with a callback that edits the email-keyed dictionary and
 * returns whether it changed anything. Written contacts are re-indexed with IndexContactInMemory,
 * and contacts returned to callers pass through CloneContact. The opt-in flow runs
 * SubscribeWithDoubleOptInAsync, then InspectDoiTokenAsync and ConfirmDoiTokenAsync, which all
 * sign or verify the same token payload through the keyring. Confirmation also rewrites the
 * tenant's topic preferences and publishes a webhook event.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Evribex.Core.Domain;
using Evribex.Protocols;

namespace Evribex.Server.Services;

/// <summary>
/// Audience contact management (per-list mailing subscribers), CSV import / export,
/// Double Opt-In token inspection / confirmation and subscription-topic listing.
/// </summary>
public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    #region Audience Contacts

    /// <summary>
    /// Lists contacts on an audience with optional status / tag / attribute / free-text search.
    /// </summary>
    public async Task<IReadOnlyList<AudienceContact>> QueryContactsAsync(
        EspAudience audience,
        string? status = null,
        string? tag = null,
        string? attributeExpr = null,
        string? search = null,
        CancellationToken ct = default)
    {
        // Loads the audience's contact book before normalising the filters. Status and tag are
        // trimmed and lower-cased, search is only trimmed, and a blank value turns that filter
        // off.
        var book = await GetLoadedBookAsync(audience.Id, audience.TenantId, ct).ConfigureAwait(false);
        var normStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();
        var normTag = string.IsNullOrWhiteSpace(tag) ? null : tag.Trim().ToLowerInvariant();
        var normSearch = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        // Parse attribute filter: "tier=premium" or "attribute:tier=premium"
        string? attrKey = null, attrVal = null;
        // Example: "attribute:tier=premium" loses its prefix and splits at '=' into key "tier" and
        // value "premium". "tier:gold" has no '=', so it splits at the first ':'. A separator at
        // index 0, as in "=premium", or no separator at all leaves attrKey null, and the attribute
        // filter is skipped.
        if (!string.IsNullOrWhiteSpace(attributeExpr))
        {
            var expr = attributeExpr.Trim();
            if (expr.StartsWith("attribute:", StringComparison.OrdinalIgnoreCase))
                expr = expr["attribute:".Length..];
            var eqIdx = expr.IndexOf('=');
            if (eqIdx < 0) eqIdx = expr.IndexOf(':');
            if (eqIdx > 0)
            {
                attrKey = expr[..eqIdx].Trim();
                attrVal = expr[(eqIdx + 1)..].Trim();
            }
        }
        // The Where clauses below are lazy. Calling ToList inside the try is what makes the
        // dictionary get enumerated while the lock is held. All active filters combine with AND.
        await book.Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IEnumerable<AudienceContact> rows = book.ByEmail.Values;
            if (normStatus is not null)
                rows = rows.Where(c => c.Status.Equals(normStatus, StringComparison.OrdinalIgnoreCase));
            if (normTag is not null)
                rows = rows.Where(c => c.Tags.Contains(normTag, StringComparer.OrdinalIgnoreCase));
            // A contact without the key never matches. An empty attrVal, for example from "tier=",
            // matches only a stored empty value.
            if (!string.IsNullOrEmpty(attrKey))
                rows = rows.Where(c => c.Attributes.TryGetValue(attrKey, out var v) &&
                                       string.Equals(v, attrVal, StringComparison.OrdinalIgnoreCase));
            // Free text matches a substring of the email, the first name or the last name. A null
            // name counts as no match.
            if (!string.IsNullOrEmpty(normSearch))
                rows = rows.Where(c =>
                    c.Email.Contains(normSearch, StringComparison.OrdinalIgnoreCase) ||
                    (c.FirstName?.Contains(normSearch, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.LastName?.Contains(normSearch, StringComparison.OrdinalIgnoreCase) ?? false));
            // Rows are sorted case-insensitively by email, and each row passes through
            // CloneContact before the lock is released.
            return rows.OrderBy(c => c.Email, StringComparer.OrdinalIgnoreCase).Select(CloneContact).ToList();
        }
        finally { book.Lock.Release(); }
    }

    /// <summary>
    /// Inserts a new contact or merges an update into an existing one (matched by
    /// email within the same audience). Returns the persisted contact.
    /// </summary>
    public async Task<(AudienceContact? Contact, string? ErrorCode, string? ErrorMessage)> UpsertContactAsync(
        EspAudience audience,
        string email,
        string? firstName,
        string? lastName,
        string? locale,
        string? status,
        IReadOnlyList<string>? tags,
        IReadOnlyDictionary<string, string>? attributes,
        IReadOnlyList<string>? unsubscribedTopics = null,
        CancellationToken ct = default)
    {
        // The normalised address is both the dictionary key and the stored Email. An invalid
        // address returns the error tuple before the book is touched.
        var cleanEmail = NormalizeEmail(email);
        if (!IsValidEmail(cleanEmail))
            return (null, "INVALID_EMAIL", $"'{email}' is not a valid email address.");

        AudienceContact? result = null;
        // The callback always returns true. result is assigned inside it and read only after the
        // awaited mutation has completed.
        await MutateAudienceContactsAsync(audience, dict =>
        {
            var now = DateTimeOffset.UtcNow;
            // A new contact starts with the audience's default locale and the given status,
            // defaulting to "subscribed". An existing contact keeps its status unless a non-blank
            // status is supplied, and its current status is then the fallback passed to Normalize.
            if (!dict.TryGetValue(cleanEmail, out var existing))
            {
                existing = new AudienceContact
                {
                    Id = Guid.CreateVersion7(),
                    AudienceId = audience.Id,
                    TenantId = audience.TenantId,
                    Email = cleanEmail,
                    Locale = audience.DefaultLocale,
                    Status = AudienceContactStatuses.Normalize(status, "subscribed"),
                    CreatedAtUtc = now
                };
                dict[cleanEmail] = existing;
            }
            else if (!string.IsNullOrWhiteSpace(status))
            {
                existing.Status = AudienceContactStatuses.Normalize(status, existing.Status);
            }
            // A null argument means "leave unchanged" for names, tags, attributes and topics, and
            // a blank locale also leaves the locale as it is. Tags and attributes are replaced as
            // a whole, not merged, unlike in the CSV import.
            if (firstName is not null) existing.FirstName = TruncateOrNull(firstName, 120);
            if (lastName is not null) existing.LastName = TruncateOrNull(lastName, 120);
            if (!string.IsNullOrWhiteSpace(locale)) existing.Locale = locale.Trim().ToLowerInvariant();
            if (tags is not null) existing.Tags = NormalizeTagList(tags);
            if (attributes is not null)
            {
                // Keys are checked for being blank or longer than 64 characters before they are
                // trimmed. Keys that become equal after trimming or when case is ignored collapse
                // into one entry, and the later one wins. Values are cut to 500 characters.
                var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (k, v) in attributes)
                {
                    if (string.IsNullOrWhiteSpace(k) || k.Length > 64) continue;
                    attrs[k.Trim()] = Truncate(v, 500);
                }
                existing.Attributes = attrs;
            }
            // Topics are trimmed, lower-cased and de-duplicated. For example, [" News ", "news",
            // ""] becomes ["news"].
            if (unsubscribedTopics is not null)
                existing.UnsubscribedTopics = unsubscribedTopics
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim().ToLowerInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The unsubscribe time is stamped only on the first move to "unsubscribed". It is not
            // cleared here when the status changes back; ConfirmDoiTokenAsync clears it on
            // confirmation.
            if (existing.Status == "unsubscribed" && existing.UnsubscribedAtUtc is null)
                existing.UnsubscribedAtUtc = now;
            existing.UpdatedAtUtc = now;
            // Re-indexing and cloning happen after every field is set, so both the in-memory index
            // and the returned value reflect the final state of this upsert.
            IndexContactInMemory(audience.TenantId, existing);
            result = CloneContact(existing);
            return true;
        }, ct).ConfigureAwait(false);

        return (result, null, null);
    }

    /// <summary>
    /// Removes a contact by email; returns true when found and removed.
    /// </summary>
    public async Task<bool> DeleteContactAsync(EspAudience audience, string email, CancellationToken ct = default)
    {
        // An address that normalises to an empty string returns false without touching the book.
        // Otherwise the callback's return value is also the removal flag, which is false when the
        // address is not present.
        var cleanEmail = NormalizeEmail(email);
        if (cleanEmail.Length == 0) return false;
        bool removed = false;
        await MutateAudienceContactsAsync(audience, dict =>
        {
            removed = dict.Remove(cleanEmail);
            return removed;
        }, ct).ConfigureAwait(false);
        return removed;
    }

    /// <summary>
    /// Imports a CSV payload (column-tolerant; first row is a header). Recognised columns:
    /// <c>email</c>/<c>e-mail</c> (required), <c>first_name</c>/<c>firstname</c>/<c>vorname</c>,
    /// <c>last_name</c>/<c>lastname</c>/<c>nachname</c>, <c>locale</c>/<c>language</c>/<c>sprache</c>,
    /// <c>tags</c> (delimited by , | or ;), and <c>status</c>.
    /// All other columns become free-form contact attributes.
    /// </summary>
    public async Task<(CsvImportSummary? Summary, string? ErrorCode, string? ErrorMessage)> ImportContactsCsvAsync(
        EspAudience audience,
        string? csvText,
        string defaultStatus = "subscribed",
        CancellationToken ct = default)
    {
        // Blank input is rejected before anything is written. A leading byte-order mark is
        // stripped so that the first header can still match "email".
        if (string.IsNullOrWhiteSpace(csvText))
            return (null, "EMPTY_CSV", "CSV payload is empty.");

        var stripped = csvText.TrimStart('\uFEFF');
        // The delimiter is detected from the text itself, and all rows are parsed with it, so the
        // header and the data rows share one delimiter.
        var delimiter = DetectCsvDelimiter(stripped);
        var rows = ParseCsvRows(stripped, delimiter);
        if (rows.Count < 2)
            return (null, "MISSING_CSV_ROWS", "CSV must contain a header row and at least one contact row.");

        // Header names are trimmed and matched case-insensitively. If a known name appears twice,
        // FindIndex takes the first column.
        var headers = rows[0].Select(h => h.Trim()).ToArray();
        int emailCol = Array.FindIndex(headers, h => h.Equals("email", StringComparison.OrdinalIgnoreCase) ||
                                                     h.Equals("e-mail", StringComparison.OrdinalIgnoreCase));
        if (emailCol < 0)
            return (null, "MISSING_EMAIL_COLUMN", "CSV header row must include an 'email' column.");

        int firstCol = Array.FindIndex(headers, h => h.Equals("first_name", StringComparison.OrdinalIgnoreCase) ||
                                                     h.Equals("firstname", StringComparison.OrdinalIgnoreCase) ||
                                                     h.Equals("vorname", StringComparison.OrdinalIgnoreCase));
        int lastCol = Array.FindIndex(headers, h => h.Equals("last_name", StringComparison.OrdinalIgnoreCase) ||
                                                    h.Equals("lastname", StringComparison.OrdinalIgnoreCase) ||
                                                    h.Equals("nachname", StringComparison.OrdinalIgnoreCase));
        int locCol = Array.FindIndex(headers, h => h.Equals("locale", StringComparison.OrdinalIgnoreCase) ||
                                                   h.Equals("language", StringComparison.OrdinalIgnoreCase) ||
                                                   h.Equals("sprache", StringComparison.OrdinalIgnoreCase));
        int tagsCol = Array.FindIndex(headers, h => h.Equals("tags", StringComparison.OrdinalIgnoreCase));
        int statusCol = Array.FindIndex(headers, h => h.Equals("status", StringComparison.OrdinalIgnoreCase));
        // A missing optional column is -1 here, which never matches a cell index because the
        // attribute loop starts at 0. Example: the header "email;vorname;plan" gives emailCol 0
        // and firstCol 1, and column 2 becomes the free-form attribute "plan".
        var reservedCols = new HashSet<int> { emailCol, firstCol, lastCol, locCol, tagsCol, statusCol };
        // The default status applies only to contacts created by this import. Existing contacts
        // change status only through a status column.
        var normDefaultStatus = AudienceContactStatuses.Normalize(defaultStatus, "subscribed");

        // The callback writes these counters, and they are read after the await. total ends up as
        // the audience's dictionary size after the import, not the number of CSV rows.
        int imported = 0, updated = 0, skipped = 0;
        int total = 0;

        await MutateAudienceContactsAsync(audience, dict =>
        {
            var now = DateTimeOffset.UtcNow;
            bool any = false;
            // Row 0 is the header. A row too short to hold the email cell, or one with an invalid
            // address, counts as skipped and changes nothing. For example, three rows holding one
            // bad, one new and one known address give imported 1, updated 1 and skipped 1.
            for (int r = 1; r < rows.Count; r++)
            {
                var cells = rows[r];
                if (cells.Count <= emailCol) { skipped++; continue; }
                var emailRaw = NormalizeEmail(cells[emailCol]);
                if (!IsValidEmail(emailRaw)) { skipped++; continue; }

                // A new contact is added to the dictionary at once. A second row with the same
                // address in the same file therefore counts as updated and overwrites or extends
                // the first.
                bool isNew = !dict.TryGetValue(emailRaw, out var contact);
                if (isNew)
                {
                    contact = new AudienceContact
                    {
                        Id = Guid.CreateVersion7(),
                        AudienceId = audience.Id,
                        TenantId = audience.TenantId,
                        Email = emailRaw,
                        Locale = audience.DefaultLocale,
                        Status = normDefaultStatus,
                        CreatedAtUtc = now
                    };
                    dict[emailRaw] = contact;
                    imported++;
                }
                else updated++;

                // A blank or absent cell never overwrites an existing name, locale or status, so a
                // partial CSV only adds information.
                if (firstCol >= 0 && firstCol < cells.Count && !string.IsNullOrWhiteSpace(cells[firstCol]))
                    contact!.FirstName = TruncateOrNull(cells[firstCol], 120);
                if (lastCol >= 0 && lastCol < cells.Count && !string.IsNullOrWhiteSpace(cells[lastCol]))
                    contact!.LastName = TruncateOrNull(cells[lastCol], 120);
                if (locCol >= 0 && locCol < cells.Count && !string.IsNullOrWhiteSpace(cells[locCol]))
                    contact!.Locale = cells[locCol].Trim().ToLowerInvariant();
                if (statusCol >= 0 && statusCol < cells.Count && !string.IsNullOrWhiteSpace(cells[statusCol]))
                    contact!.Status = AudienceContactStatuses.Normalize(cells[statusCol], contact.Status);
                // A tag cell may be split by comma, pipe or semicolon. Tags are appended only when
                // not already present, so an import never removes a contact's existing tags.
                if (tagsCol >= 0 && tagsCol < cells.Count && !string.IsNullOrWhiteSpace(cells[tagsCol]))
                {
                    var rawTags = cells[tagsCol].Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var t in NormalizeTagList(rawTags))
                        if (!contact!.Tags.Contains(t, StringComparer.OrdinalIgnoreCase))
                            contact.Tags.Add(t);
                }
                // Free-form attribute pass-through.
                for (int c = 0; c < Math.Min(headers.Length, cells.Count); c++)
                {
                    // Every non-reserved column with a usable header (non-blank, at most 64
                    // characters) and a non-empty trimmed value is stored as an attribute. An
                    // empty cell keeps the existing value instead of clearing it, and cells beyond
                    // the header count are ignored.
                    if (reservedCols.Contains(c)) continue;
                    var key = headers[c];
                    if (string.IsNullOrWhiteSpace(key) || key.Length > 64) continue;
                    var val = cells[c].Trim();
                    if (val.Length == 0) continue;
                    contact!.Attributes[key] = Truncate(val, 500);
                }
                // The callback reports a change only when at least one row was applied. A file in
                // which every row is skipped returns false.
                contact!.UpdatedAtUtc = now;
                IndexContactInMemory(audience.TenantId, contact);
                any = true;
            }
            total = dict.Count;
            return any;
        }, ct).ConfigureAwait(false);

        // The summary is returned even when every row was skipped. Only the checks before the
        // mutation produce an error code.
        return (new CsvImportSummary(imported, updated, skipped, total), null, null);
    }

    /// <summary>
    /// Exports audience contacts as CSV, optionally filtered by status / tag.
    /// </summary>
    public async Task<string> ExportContactsCsvAsync(
        EspAudience audience,
        string? status = null,
        string? tag = null,
        CancellationToken ct = default)
    {
        // The ! operators only silence nullability warnings, so a null status or tag reaches
        // ExportAudienceCsvAsync as null.
        using var ms = new MemoryStream();
        await ExportAudienceCsvAsync(audience, status!, tag!, ms, ct).ConfigureAwait(false);
        // GetBuffer exposes the stream's whole internal buffer, which can be longer than the data
        // written. Decoding is therefore bounded by ms.Length.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    #endregion

    #region Subscribe / Double Opt-In

    /// <summary>
    /// Starts a double opt-in: the address is kept as a pending_doi contact and receives a signed
    /// confirmation link (built-in mail, or the tenant template named by <paramref name="templateSlug"/>).
    /// A contact already subscribed with consent proof is left as it is; one already pending gets
    /// a new mail only when <paramref name="resend"/> is set.
    /// </summary>
    public async Task<(bool Ok, string? Status, Guid? ContactId, string? ErrorCode, string? ErrorMessage)> SubscribeWithDoubleOptInAsync(
        EspAudience audience,
        string email,
        string? firstName,
        string? lastName,
        string? locale,
        IReadOnlyList<string>? tags,
        IReadOnlyDictionary<string, string>? attributes,
        string? sourceHint,
        string? fromAddress,
        string? fromName,
        string? redirectUrl,
        string? templateSlug,
        bool resend,
        CancellationToken ct = default)
    {
        // The address and the tenant's sender are validated first. A null sender address ends the
        // call with INVALID_SENDER and the resolver's message before the book is read.
        var cleanEmail = NormalizeEmail(email);
        if (!IsValidEmail(cleanEmail))
            return (false, null, null, "INVALID_EMAIL", $"'{email}' is not a valid email address.");
        var (from, senderName, senderError) = await ResolveTenantSenderAsync(audience.TenantId, fromAddress, ct).ConfigureAwait(false);
        if (from is null)
            return (false, null, null, "INVALID_SENDER", senderError);

        // Only a snapshot of the existing contact is taken under the lock: its status, its id and
        // whether consent proof exists. The lock is released before UpsertContactAsync, which
        // writes through its own mutation path.
        var book = await GetLoadedBookAsync(audience.Id, audience.TenantId, ct).ConfigureAwait(false);
        string? existingStatus = null;
        Guid? existingId = null;
        bool hasProof = false;
        await book.Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (book.ByEmail.TryGetValue(cleanEmail, out var c))
            {
                existingStatus = c.Status;
                existingId = c.Id;
                hasProof = c.ConsentProof is not null;
            }
        }
        finally
        {
            book.Lock.Release();
        }
        // A subscribed contact with proof returns "subscribed" and gets no mail. A pending_doi
        // contact without resend returns "pending_doi" and gets no mail. Every other case is
        // stored as pending_doi and mailed: a new address, an unsubscribed contact, a subscribed
        // contact without proof, or a pending one with resend.
        if (existingStatus == "subscribed" && hasProof)
            return (true, "subscribed", existingId, null, null);
        if (existingStatus == "pending_doi" && !resend)
            return (true, "pending_doi", existingId, null, null);

        // Passing "pending_doi" moves even an existing subscribed contact back to pending.
        // unsubscribedTopics is not passed, so stored topic opt-outs stay as they are.
        var (contact, upsertCode, upsertMessage) = await UpsertContactAsync(
            audience, cleanEmail, firstName, lastName, locale, "pending_doi", tags, attributes, ct: ct).ConfigureAwait(false);
        if (contact is null)
            return (false, null, null, upsertCode, upsertMessage);

        // The payload carries everything confirmation needs: tenant, audience, address, locale,
        // sender domain, expiry in Unix seconds and the issue time. The source hint defaults to
        // "api" and is cut to 64 characters, and the template field defaults to "built-in".
        var senderDomain = AdminRoles.DomainOf(from);
        var now = DateTimeOffset.UtcNow;
        var payload = new DoiTokenPayload(
            t: audience.TenantId,
            a: audience.Id,
            e: contact.Email,
            l: contact.Locale,
            d: senderDomain,
            exp: now.Add(DoiTokenLifetime).ToUnixTimeSeconds(),
            src: string.IsNullOrWhiteSpace(sourceHint) ? "api" : Truncate(sourceHint.Trim(), 64),
            tpl: string.IsNullOrWhiteSpace(templateSlug) ? "built-in" : templateSlug.Trim(),
            r: string.IsNullOrWhiteSpace(redirectUrl) ? null : redirectUrl.Trim(),
            iat: now);
        // The payload is signed as compact JSON under DoiTokenPurpose, the same purpose that
        // VerifyDoiPayloadAsync checks. The link host is the tenant's tracking domain for the
        // sender domain, or the current server host name when none is returned. The token is
        // URL-escaped into the path.
        var token = await _keyring.SignAsync(DoiTokenPurpose, JsonSerializer.SerializeToUtf8Bytes(payload, CompactJson), ct).ConfigureAwait(false);
        var publicHost = _tracking.GetTrackingDomain(audience.TenantId, senderDomain) ?? _tracking.CurrentServerHostName;
        var confirmUrl = $"https://{publicHost}/api/v1/audiences/confirm/{Uri.EscapeDataString(token)}";

        string subject, html;
        string? text;
        // With a template slug, the tenant template is rendered with these case-insensitive
        // variables, including confirmUrl. Without a slug, the built-in mail is used.
        if (!string.IsNullOrWhiteSpace(templateSlug))
        {
            var variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["email"] = contact.Email,
                ["firstName"] = contact.FirstName ?? string.Empty,
                ["lastName"] = contact.LastName ?? string.Empty,
                ["locale"] = contact.Locale,
                ["audienceName"] = audience.Name,
                ["confirmUrl"] = confirmUrl,
            };
            var (rendered, renderCode, renderMessage) = await _templates.RenderForSendAsync(
                audience.TenantId, null, null, templateSlug.Trim(), contact.Locale, variables, null, false, ct).ConfigureAwait(false);
            // By this point the contact is already stored as pending_doi. Render and send failures
            // therefore still report that status and the contact id alongside the error.
            if (rendered is null)
                return (false, "pending_doi", contact.Id, renderCode ?? "DOI_TEMPLATE_FAILED", renderMessage ?? "The confirmation template could not be rendered.");
            (subject, html, text) = (rendered.Subject, rendered.HtmlBody, rendered.TextBody);
        }
        else
        {
            (subject, html, text) = BuildBuiltInDoiEmail(contact.Locale, audience.Name, senderDomain, confirmUrl, contact.FirstName);
        }

        // The recipient name joins the non-blank first and last names with a space; for example,
        // "Ana" and null give "Ana", and with neither name the result is null. The sender name is
        // the caller's fromName if it is non-blank, otherwise the resolved one. The mail is sent
        // as transactional without open tracking.
        var outcome = await DispatchInternalMailAsync(new InternalEspSendItem(
            audience.TenantId,
            from,
            string.IsNullOrWhiteSpace(fromName) ? senderName : fromName.Trim(),
            contact.Email,
            string.Join(' ', new[] { contact.FirstName, contact.LastName }.Where(n => !string.IsNullOrWhiteSpace(n))) is { Length: > 0 } toName ? toName : null,
            subject,
            html,
            text,
            Category: "transactional",
            TrackOpens: false), ct).ConfigureAwait(false);
        if (!outcome.Succeeded)
            return (false, "pending_doi", contact.Id, outcome.ErrorCode ?? "DOI_SEND_FAILED", outcome.ErrorMessage);
        return (true, "pending_doi", contact.Id, null, null);
    }

    /// <summary>
    /// Returns non-sensitive metadata about a DOI token (for the frontend confirmation page
    /// to display confirmation details before confirming).
    /// </summary>
    public async Task<DoiInspectionResult> InspectDoiTokenAsync(string? token, CancellationToken ct = default)
    {
        // An unusable token yields a fixed failure with empty ids, locale "de" and domain "-". A
        // token for a deleted audience still echoes its payload fields.
        var payload = await VerifyDoiPayloadAsync(token, ct).ConfigureAwait(false);
        if (payload is null)
            return new DoiInspectionResult(false, Guid.Empty, Guid.Empty, string.Empty, string.Empty,
                "de", "-", null, false, "This confirmation link is invalid or has expired.");
        var aud = GetAudience(payload.t, payload.a);
        if (aud is null)
            return new DoiInspectionResult(false, payload.t, payload.a, string.Empty, payload.e,
                payload.l, payload.d, payload.r, false, "The subscription list no longer exists.");
        // When the payload has no issue time, it is derived from the expiry minus
        // DoiTokenLifetime. For example, with a 72-hour lifetime (259,200 s), an exp of 1,000,000
        // gives an issue time of 740,800 seconds.
        var issuedAtUtc = payload.iat ?? DateTimeOffset.FromUnixTimeSeconds(payload.exp) - DoiTokenLifetime;
        var book = await GetLoadedBookAsync(aud.Id, aud.TenantId, ct).ConfigureAwait(false);
        bool already = false, revoked = false;
        await book.Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The checks run in order. A missing contact, or an unsubscribe at or after the issue
            // time, revokes the link. A subscribed contact with proof is valid but flagged as
            // already confirmed. Any status other than pending_doi revokes the link. Only the
            // contact book is consulted here; ConfirmDoiTokenAsync also checks topic preferences.
            if (!book.ByEmail.TryGetValue(payload.e, out var c))
                revoked = true;
            else if (c.UnsubscribedAtUtc is { } unsub && unsub >= issuedAtUtc)
                revoked = true;
            else if (c.Status == "subscribed" && c.ConsentProof is not null)
                already = true;
            else if (c.Status != "pending_doi")
                revoked = true;
        }
        finally
        {
            book.Lock.Release();
        }
        if (revoked)
            return new DoiInspectionResult(false, payload.t, payload.a, aud.Name, payload.e,
                payload.l, payload.d, payload.r, false, "This confirmation link is no longer valid.");
        return new DoiInspectionResult(true, payload.t, payload.a, aud.Name, payload.e,
            payload.l, payload.d, payload.r, already, null);
    }

    /// <summary>
    /// Confirms a recipient's DOI from a signed token. Records <see cref="GdprConsentProof"/>
    /// on success, clears a marketing unsubscribe on the recipient's topic preferences and
    /// publishes an <c>audience.subscribed</c> webhook event so downstream systems pick up the
    /// newly confirmed contact.
    /// </summary>
    public async Task<DoiInspectionResult> ConfirmDoiTokenAsync(string? token, IPAddress? clientIp, CancellationToken ct = default)
    {
        // Token verification, the audience lookup and the issue-time fallback behave exactly as in
        // InspectDoiTokenAsync.
        var payload = await VerifyDoiPayloadAsync(token, ct).ConfigureAwait(false);
        if (payload is null)
            return new DoiInspectionResult(false, Guid.Empty, Guid.Empty, string.Empty, string.Empty,
                "de", "-", null, false, "This confirmation link is invalid or has expired.");
        var aud = GetAudience(payload.t, payload.a);
        if (aud is null)
            return new DoiInspectionResult(false, payload.t, payload.a, string.Empty, payload.e,
                payload.l, payload.d, payload.r, false, "The subscription list no longer exists.");
        var issuedAtUtc = payload.iat ?? DateTimeOffset.FromUnixTimeSeconds(payload.exp) - DoiTokenLifetime;
        // A marketing unsubscribe recorded at or after the token's issue time rejects the link
        // before anything is written.
        var topicRow = _meta.Current.TopicPreferences.FirstOrDefault(r =>
            r.TenantId == aud.TenantId && r.Email.Equals(payload.e, StringComparison.OrdinalIgnoreCase));
        if (topicRow is not null && topicRow.MarketingUnsubscribed && topicRow.UpdatedAtUtc >= issuedAtUtc)
            return new DoiInspectionResult(false, payload.t, payload.a, aud.Name, payload.e, payload.l, payload.d, payload.r,
                false, "This confirmation link is no longer valid because the address unsubscribed.");

        // Compute the token hash that is stored in the consent proof.
        var tokenHashHex = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token!)));
        // Pre-hash IP server-side so only the keyed digest is stored.
        string? ipHashHex = null;
        if (clientIp is not null)
        {
            var ipKey = await _keyring.DeriveKeyAsync(IpHashPurpose, ct).ConfigureAwait(false);
            var ipText = (clientIp.IsIPv4MappedToIPv6 ? clientIp.MapToIPv4() : clientIp).ToString();
            ipHashHex = Convert.ToHexStringLower(HMACSHA256.HashData(ipKey, Encoding.UTF8.GetBytes(ipText)));
        }

        var now = DateTimeOffset.UtcNow;
        AudienceContact? confirmedContact = null;
        string? rejectMessage = null;
        // The contact is checked again inside the mutation. If it is missing, no longer
        // pending_doi, or unsubscribed since the issue time, a message is recorded and the
        // callback returns false. A second click on a used link finds the status subscribed and
        // gets the "already been used" message.
        await MutateAudienceContactsAsync(aud, dict =>
        {
            if (!dict.TryGetValue(payload.e, out var rec))
            {
                rejectMessage = "This confirmation link is no longer valid.";
                return false;
            }
            if (rec.Status != "pending_doi" ||
                (rec.UnsubscribedAtUtc is { } unsub && unsub >= issuedAtUtc))
            {
                rejectMessage = "This confirmation link has already been used or was revoked.";
                return false;
            }
            // Success sets the status to subscribed, clears the unsubscribe time and stores
            // consent proof with the token hash, source hint, template field and IP digest.
            rec.Status = "subscribed";
            rec.UnsubscribedAtUtc = null;
            rec.ConsentProof = new GdprConsentProof
            {
                ConfirmedAtUtc = now,
                TokenHashHex = tokenHashHex,
                SourceHint = payload.src,
                TemplateInfo = payload.tpl,
                IpHashHex = ipHashHex,
                DoubleOptIn = true
            };
            rec.UpdatedAtUtc = now;
            IndexContactInMemory(aud.TenantId, rec);
            confirmedContact = CloneContact(rec);
            return true;
        }, ct).ConfigureAwait(false);
        // rejectMessage is set only on the reject paths, so a non-null value means the contact was
        // left untouched.
        if (rejectMessage is not null)
            return new DoiInspectionResult(false, payload.t, payload.a, aud.Name, payload.e, payload.l, payload.d,
                payload.r, false, rejectMessage);

        // Reverse any prior unsubscribed topic preference since the recipient just explicitly
        // re-confirmed consent. This is safe: the token proves they clicked the confirmation.
        await _meta.UpdateAsync(s =>
        {
            // Only a row that is currently marketing-unsubscribed is changed and re-stamped. The
            // fast topic index is rebuilt afterwards so that in-memory topic checks see the
            // cleared flag.
            var r = s.TopicPreferences.FirstOrDefault(x => x.TenantId == aud.TenantId && x.Email.Equals(payload.e, StringComparison.OrdinalIgnoreCase));
            if (r is not null && r.MarketingUnsubscribed)
            {
                r.MarketingUnsubscribed = false;
                r.UpdatedAtUtc = now;
            }
            return s;
        }, ct).ConfigureAwait(false);
        RebuildFastTopicIndexFromMeta();

        if (confirmedContact is not null)
        {
            // The event id input is built from the audience id in N format, the address and the
            // first 16 hex characters of the token hash. The same confirmation therefore always
            // produces the same input string.
            await _webhooks.PublishAsync(new WebhookEvent(
                WebhookService.EventId($"doi-confirmed:{aud.Id:N}:{confirmedContact.Email}:{tokenHashHex[..16]}"),
                "audience.subscribed",
                now,
                aud.TenantId,
                Array.Empty<Guid>(),
                new
                {
                    audienceId = aud.Id,
                    audienceName = aud.Name,
                    email = confirmedContact.Email,
                    firstName = confirmedContact.FirstName,
                    lastName = confirmedContact.LastName,
                    locale = confirmedContact.Locale,
                    tags = confirmedContact.Tags,
                    doubleOptIn = true,
                    confirmedAtUtc = now,
                    tokenHashHex
                }), ct).ConfigureAwait(false);
        }

        // The ninth argument is true on success, which matches the already-confirmed flag that
        // InspectDoiTokenAsync sets.
        return new DoiInspectionResult(true, payload.t, payload.a, aud.Name, payload.e,
            payload.l, payload.d, payload.r, true, null);
    }
    #endregion

    #region DOI email + token verification

    private async Task<DoiTokenPayload?> VerifyDoiPayloadAsync(string? token, CancellationToken ct)
    {
        // Returns null for a blank, unverifiable, malformed, incomplete or expired token, so
        // callers need only one null check. The token is trimmed and URL-unescaped because it
        // arrives escaped in the confirmation link path.
        if (string.IsNullOrWhiteSpace(token))
            return null;
        var candidate = Uri.UnescapeDataString(token.Trim());
        var bytes = await _keyring.VerifyAsync(DoiTokenPurpose, candidate, ct).ConfigureAwait(false);
        if (bytes is null)
            return null;
        try
        {
            var payload = JsonSerializer.Deserialize<DoiTokenPayload>(bytes, CompactJson);
            // Tenant, audience and address must be present. The expiry check uses whole Unix
            // seconds and only exp < now rejects, so a token is still accepted in the second it
            // expires.
            if (payload is null || payload.t == Guid.Empty || payload.a == Guid.Empty || string.IsNullOrWhiteSpace(payload.e))
                return null;
            if (payload.exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return payload;
        }
        catch (JsonException)
        {
            // Only JSON errors become null; any other exception from deserialisation propagates to
            // the caller.
            return null;
        }
    }

    private static (string Subject, string HtmlBody, string TextBody) BuildBuiltInDoiEmail(
        string locale, string audienceName, string senderDomain, string confirmUrl, string? firstName)
    {
        // Any locale starting with "de", such as "de" or "de-at", gets German text; every other
        // locale gets English.
        var isGerman = locale.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        var subject = isGerman
            ? "Bitte Anmeldung bestätigen · " + audienceName
            : "Please confirm your subscription · " + audienceName;
        // Values placed into HTML go through HtmlEncode, while the subject and the plain-text body
        // use the raw values.
        var salutation = !string.IsNullOrWhiteSpace(firstName)
            ? (isGerman ? "Hallo " + HtmlEncode(firstName.Trim()) + "," : "Hello " + HtmlEncode(firstName.Trim()) + ",")
            : (isGerman ? "Guten Tag," : "Hello,");
        var body = isGerman
            ? $"bitte bestätigen Sie Ihre Anmeldung für <strong>{HtmlEncode(audienceName)}</strong> ({HtmlEncode(senderDomain)}) per Klick auf die Schaltfläche:"
            : $"please confirm your subscription to <strong>{HtmlEncode(audienceName)}</strong> ({HtmlEncode(senderDomain)}) by clicking the button below:";
        var button = isGerman ? "Anmeldung jetzt bestätigen" : "Confirm subscription";
        // The 72-hour wording is literal text, so changing DoiTokenLifetime does not change it.
        var footer = isGerman
            ? "Dieser Bestätigungslink ist 72 Stunden gültig. Falls Sie diese Anmeldung nicht angefordert haben, können Sie diese E-Mail einfach ignorieren."
            : "This confirmation link is valid for 72 hours. If you did not request this subscription, you can safely ignore this email.";
        // Intentionally omit any tracking pixel, click-tracking rewrite or unsubscribe footer for DOI mails:
        // the recipient has NOT confirmed consent yet.
        var html =
            $"<!DOCTYPE html><html lang=\"{(isGerman ? "de" : "en")}\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<meta name=\"color-scheme\" content=\"light dark\"></head>" +
            "<body style=\"margin:0;padding:24px 12px;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;" +
            "font-size:15px;line-height:1.6;\">" +
            "<div style=\"max-width:540px;margin:0 auto;padding:28px;border:1px solid rgba(128,128,128,0.25);" +
            "border-radius:14px;\">" +
            $"<p style=\"margin:0 0 12px;\">{salutation}</p>" +
            $"<p style=\"margin:0 0 20px;\">{body}</p>" +
            $"<p style=\"margin:24px 0;\"><a href=\"{HtmlEncode(confirmUrl)}\" data-no-track=\"true\" style=\"display:inline-block;" +
            $"padding:12px 22px;border-radius:10px;background-color:#1f5fbf;color:#ffffff;" +
            $"text-decoration:none;font-weight:600;\">{HtmlEncode(button)}</a></p>" +
            $"<p style=\"margin:16px 0 0;font-size:12.5px;opacity:0.75;\">{HtmlEncode(footer)}</p>" +
            "</div></body></html>";
        // The text body repeats the salutation, sentence, link and footer without markup, with the
        // link on a line of its own.
        var text = isGerman
            ? $"{(string.IsNullOrWhiteSpace(firstName) ? "Guten Tag," : "Hallo " + firstName.Trim() + ",")}\n\n" +
              $"bitte bestätigen Sie Ihre Anmeldung für {audienceName} ({senderDomain}):\n{confirmUrl}\n\n{footer}"
            : $"{(string.IsNullOrWhiteSpace(firstName) ? "Hello," : "Hello " + firstName.Trim() + ",")}\n\n" +
              $"please confirm your subscription to {audienceName} ({senderDomain}):\n{confirmUrl}\n\n{footer}";
        return (subject, html, text);
    }
    #endregion

    #region Subscription topics

    /// <summary>
    /// Lists every subscription topic of a tenant, ordered by slug.
    /// </summary>
    public IReadOnlyList<EspSubscriptionTopic> ListTopics(Guid tenantId) =>
        _meta.Current.Topics
            .Where(t => t.TenantId == tenantId)
            .OrderBy(t => t.Slug, StringComparer.OrdinalIgnoreCase)
            .ToList();
    #endregion
}
