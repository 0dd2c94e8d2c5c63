/*
 * Returns one webmail message as JSON. After authentication, message lookup and a read-permission
 * check, it loads the stored raw message into memory and parses it with MimeKit. It then builds
 * the view: sanitized HTML, trust badges, priority, attachment inspection results, and decisions
 * on first-contact screening and link rewriting. The same in-memory bytes are parsed once and read
 * again later for the raw header block. Optional read marking writes the flags and publishes an
 * event before the response is built, so the returned seen value already reflects it. Attachment
 * results come from a shared cache when caching is allowed for the request.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MimeKit;
using Evribex.Core.Configuration;
using Evribex.Core.Domain;
using Evribex.Core.Forensics;
using Evribex.Core.Logging;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Security.Extensions;
using Evribex.Security.Forensics;
using Evribex.Security.MailCrypto;
using Evribex.Security.Managed;
using Evribex.Security.Spam;
using Evribex.Security.Webmail;
using Evribex.Server.Auth;
using Evribex.Server.Endpoints.Contracts;
using Evribex.Server.Services;
using Evribex.Server.Services.MailAccess;
using Evribex.Server.Services.Crypto;
using Microsoft.Extensions.Options;
using Evribex.Storage.Encrypted;
using Evribex.Storage.Indexing;

namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    public static void MapWebmailMessageEndpoints(this WebApplication app)
    {
		// The route only matches a GUID id. Both query switches are nullable, and only an explicit
		// true turns them on, so a missing or false value behaves the same.
		app.MapGet("/api/mail/messages/{messageId:guid}", async (
            HttpContext http, Guid messageId, bool? allowRemoteImages, bool? includeAttachmentData,
            Evribex.Server.Auth.HttpAuthenticator auth, MailStoreService store, BlobStore blobStore,
            TrustedSenderImageProfileService trustedImages, IOptions<SmtpOptions> smtpOpts,
            ActiveDefenseRootPasswordAndTripwireService activeDefense,
            Evribex.Server.Services.SharingService sharing,
            Evribex.Core.Forensics.IServerEventBus eventBus,
            Evribex.Storage.StorageKeyRing keyring,
            Evribex.Server.Services.SenderDomainHotCache hotCache,
            Evribex.Server.Services.WebmailReadingPreferenceService readingPrefs,
            Evribex.Server.Services.Calendar.CalendarManagementService calendar,
            CancellationToken ct) =>
        {
            // The checks run in a fixed order: an unauthenticated caller gets 401 before any
            // lookup, and a missing message gives 404 before the mailbox permission check runs.
            var (principal, grant) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            if (await MailboxAccessGuard.DenyAsync(sharing, store, principal, meta.PrincipalId, meta.MailboxId,
                Evribex.Core.Domain.SharePermissions.Read, ct) is { } forbidden) return forbidden;

            // If the metadata exists but no blob is found under its hash, the endpoint answers 404
            // with a problem body rather than an empty view.
            await using var blob = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (blob is null) return Results.Problem("Message blob missing from store.", statusCode: StatusCodes.Status404NotFound);
            using var ms = new MemoryStream();
            await blob.CopyToAsync(ms, ct);
            // CopyToAsync leaves the stream at its end, so the position must be rewound or
            // LoadAsync would parse nothing.
            ms.Position = 0;
            var mime = await MimeKit.MimeMessage.LoadAsync(ms, ct);
            var encryptedAtRest = MailboxAtRestEncryptor.IsAlreadyEncrypted(mime);
            // This runs before noStore is computed, so any Cache-Control value already on the
            // response at this point affects whether attachment results are cached.
            var cryptoState = await Evribex.Server.Services.Crypto.MailCryptoReadHook.UnwrapAsync(http, principal, meta, mime, ct);
            // Verschlüsselte oder als "no-store" ausgelieferte Nachrichten landen nicht im Anlagen-Cache.
            var noStore = encryptedAtRest
                          || http.Response.Headers.CacheControl.ToString().Contains("no-store", StringComparison.OrdinalIgnoreCase);
            var mailHtml = mime.HtmlBody ?? string.Empty;
            var mailText = mime.TextBody ?? string.Empty;
            // The trust signals computed here are used three times: to decide sender images, to
            // build the trust badges, and to decide whether the sender counts as known.
            var trust = MessageTrustSignals.Read(mime, smtpOpts.Value.ServerHostName);
            // Ein nachweislich gefälschter Absender („SPF/DKIM/DMARC = fail") holt sich KEINE
            // automatischen Absender-Bilder, selbst wenn seine Adresse als vertrauenswürdig eingetragen ist.
            var trustedSender = !trust.AuthFailed
                                && trustedImages.IsTrusted(principal.Id,
                                    mime.From.Mailboxes.FirstOrDefault()?.Address);
            // An empty HTML body skips the sanitizer and produces an empty result with zero
            // blocked images and no phishing warnings. Remote images are allowed when the caller
            // asks for them or when the sender is trusted.
            var sanitized = !string.IsNullOrEmpty(mailHtml)
                ? HtmlMailSanitizer.Sanitize(mailHtml, allowRemoteImages == true || trustedSender)
                : new SanitizedHtmlMail(string.Empty, 0, Array.Empty<PhishingLinkWarning>());
            var flags = meta.Flags;
            // Read-receipt mode "immediate": flag as read the moment the message is actually opened
            // (but only if it is still unread) and broadcast it.
            if ((flags & MessageFlags.Seen) == 0
                && readingPrefs.Get(principal.Id).MarkReadMode == "immediate")
            {
                // Owning the message counts as permission to mark it read. Anyone else must hold
                // Write on the mailbox, not just the Read that was checked earlier.
                var isOwner = meta.PrincipalId == principal.Id;
                if (!isOwner)
                {
                    // Missing write access → keep it unread (permission check, not owner check).
                    isOwner = await sharing.HasPermissionAsync(principal, meta.PrincipalId, Evribex.Core.Domain.ShareResourceKind.Mailbox,
                        meta.MailboxId.ToString("D"), Evribex.Core.Domain.SharePermissions.Write, ct);
                }
                if (isOwner)
                {
                    // The local flags value is updated as well as the stored one, so the seen
                    // field in the response, the archived check and the screener's Junk test all
                    // see the new state.
                    flags |= MessageFlags.Seen;
                    await store.UpdateMessageFlagsAsync(meta.Id, flags, meta.Keywords, ct);
                    // The event carries meta.ModSeq + 1, derived from the metadata loaded at the
                    // start rather than from a fresh read of the store.
                    eventBus.Publish(new Evribex.Core.Events.MessageFlagsChangedEvent(
                        meta.PrincipalId, meta.MailboxId, meta.Id, meta.Uid, meta.ModSeq + 1, flags));
                }
            }
            var trustBadges = WebmailEndpoints.BuildTrustBadges(trust, mime.Headers);
            // Header order is 1-based and follows MimeKit's header list, so the first parsed
            // header gets order 1.
            var rawHeaders = mime.Headers.Select((h, i) => new
            {
                order = i + 1,
                name = h.Field,
                lineAndValue = (h.Value ?? string.Empty).Trim(),
            }).ToArray();
            // GetBuffer exposes the stream's underlying array, which can be longer than the data
            // it holds, so the real length is passed alongside it. ms is still alive here because
            // its using scope covers the whole handler.
            var rawHeaderText = WebmailEndpoints.ExtractRawHeaderBlock(ms.GetBuffer(), (int)ms.Length);
            // The archived view affects several later decisions: it forces attachment data to be
            // embedded, and it disables both the screener and the link shield.
            var archivedView = (flags & MessageFlags.Archived) != 0;
            var effectiveIncludeAttachmentData = includeAttachmentData == true || archivedView;
            var active = activeDefense.ResolveForAccount(principal);

            // Credential-lure heuristic: subject or body contains password/PIN language.
            var bodySnippet = string.Concat(mime.Subject ?? string.Empty, "\n", mailText).ToLowerInvariant();
            // The text is lowercased before the search, so ordinal matching still catches
            // "Passwort" or "PIN:". This flag is passed to the sandbox and is part of the
            // attachment cache key, because the same attachment can be judged differently with and
            // without it.
            var mentionsPassword = bodySnippet.Contains("passwort", StringComparison.Ordinal)
                                   || bodySnippet.Contains("kennwort", StringComparison.Ordinal)
                                   || bodySnippet.Contains("password", StringComparison.Ordinal)
                                   || bodySnippet.Contains("pin:", StringComparison.Ordinal);
            var attachments = new List<object>();
            string? eInvoiceXml = null;
            PostmasterInlineReportDto? postmasterAttachment = null;
            // Immutabler Anhang-Blob + gleiche Prüf-Schalter → gleiches Ergebnis; bei Treffer entfallen
            // Dekodieren, Postmaster-Lauf und Sandbox-Scan.
            var telemetry = http.RequestServices.GetService<Evribex.Server.Services.PostmasterTelemetryService>();
            // Caching is off whenever attachment data is requested, because the cached record has
            // no field for the Base64 data, so a cache hit could not fill dataBase64. It is also
            // off when the blob hash is empty, because the hash is part of the key.
            var anlageCacheTauglich = !noStore && !effectiveIncludeAttachmentData
                && !string.IsNullOrEmpty(meta.BlobSha256Hex);
            var index = 0;
            foreach (var entity in mime.Attachments)
            {
                // The file name comes from Content-Disposition, then the Content-Type name, then a
                // positional fallback. The first unnamed attachment, at index 0, becomes
                // "attachment-1".
                var fileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? $"attachment-{index + 1}";
                var mimeType = entity.ContentType.MimeType;
                long size = 0;
                var sha256 = string.Empty;
                string? dataB64 = null;
                AttachmentSandboxReport? sandbox = null;
                string? extractedXml = null;
                PostmasterInlineReportDto? extractedPostmaster = null;
                // The key holds the blob hash, the attachment's position and every input that
                // changes the inspection result. Toggling either inspection switch therefore
                // misses the cache instead of returning a stale verdict.
                var anlageSchluessel = (meta.BlobSha256Hex, index, active.AttachmentSandboxAndGuard,
                    active.AttachmentDeepMacroAndPdfInspection, mentionsPassword);
                if (anlageCacheTauglich && AttachmentMetaCache.TryGetValue(anlageSchluessel, out var anlageCache))
                {
                    size = anlageCache.SizeBytes;
                    sha256 = anlageCache.Sha256Hex;
                    sandbox = anlageCache.SandboxReport;
                    extractedXml = anlageCache.ZugferdXml;
                    extractedPostmaster = anlageCache.PostmasterReport;
                }
                else
                {
                    byte[]? raw = null;
                    // A MIME part is decoded from its transfer encoding, hashed, and checked for
                    // an embedded e-invoice. Any other entity leaves raw null, size 0 and sha256
                    // empty, and is still listed.
                    if (entity is MimePart part && part.Content is not null)
                    {
                        using var buf = new MemoryStream();
                        await part.Content.DecodeToAsync(buf, ct);
                        raw = buf.ToArray();
                        size = raw.Length;
                        sha256 = Convert.ToHexStringLower(SHA256.HashData(raw));
                        extractedXml = SmartDocumentExtractor.TryExtractEInvoiceXml(fileName, mimeType, raw);
                        // The telemetry service is optional because it comes from GetService, so
                        // postmaster inspection is skipped when it is not registered. It is also
                        // skipped for attachments above 4 MiB (4,194,304 bytes).
                        if (telemetry is not null && raw.Length <= 4 * 1024 * 1024)
                        {
                            var postmasterReport = await telemetry.TryInspectSingleAttachmentForWebmailAsync(
                                fileName, mimeType, raw, ct);
                            extractedPostmaster = postmasterReport;
                        }
                        // Embedding stops at 15 MiB (15,728,640 bytes). A larger attachment is
                        // still listed with its size and hash, but dataBase64 stays null.
                        if (effectiveIncludeAttachmentData && raw.Length <= 15 * 1024 * 1024)
                            dataB64 = Convert.ToBase64String(raw);
                    }
                    else if (entity is MessagePart nested && nested.Message is not null)
                    {
                        using var buf = new MemoryStream();
                        // A nested message is serialized whole instead of decoded, and it gets no
                        // e-invoice or postmaster extraction.
                        await nested.Message.WriteToAsync(buf, ct);
                        raw = buf.ToArray();
                        size = raw.Length;
                        sha256 = Convert.ToHexStringLower(SHA256.HashData(raw));
                        if (effectiveIncludeAttachmentData && raw.Length <= 15 * 1024 * 1024)
                            dataB64 = Convert.ToBase64String(raw);
                    }
                    // Empty or undecodable attachments never reach the sandbox, so they fall back
                    // to the "clean" defaults below.
                    if (raw is not null && raw.Length > 0 && active.AttachmentSandboxAndGuard)
                    {
                        sandbox = await AttachmentSandboxAndCdrEngine.InspectAttachmentAsync(
                            index, fileName, mimeType, raw, mentionsPassword,
                            includeRawBlockBase64: false, ct: ct,
                            deepMacroAndPdfInspection: active.AttachmentDeepMacroAndPdfInspection);
                    }
                    if (anlageCacheTauglich)
                        WebmailEndpoints.StoreAttachmentMeta(anlageSchluessel,
                            new WebmailEndpoints.CachedAttachmentMeta(size, sha256, sandbox, extractedXml, extractedPostmaster));
                }
                // Only the first attachment that yields an e-invoice or a postmaster report is
                // kept; later ones cannot overwrite it.
                eInvoiceXml ??= extractedXml;
                postmasterAttachment ??= extractedPostmaster;
                // With no sandbox report, the attachment is shown as clean with risk 0 and its
                // declared MIME type. CDR is offered only when the account switch is on and the
                // report says the file can be disarmed.
                attachments.Add(new
                {
                    index,
                    fileName,
                    mimeType,
                    sizeBytes = size,
                    sha256,
                    dataBase64 = dataB64,
                    downloadPath = $"/api/mail/messages/{meta.Id}/attachments/{index}",
                    sandboxCdrDownloadPath = $"/api/mail/messages/{meta.Id}/attachments/{index}?cdr=1",
                    sandboxReportPath = $"/api/mail/messages/{meta.Id}/attachments/{index}/sandbox",
                    sandboxVerdict = sandbox?.Verdict ?? "clean",
                    sandboxRiskScore = sandbox?.RiskScore ?? 0.0,
                    sandboxDetectedType = sandbox?.DetectedFileType ?? mimeType,
                    sandboxBadge = sandbox?.SummaryBadge ?? "Geprüft · Sauber",
                    sandboxMagicMismatch = sandbox?.MagicMismatch == true,
                    sandboxEncryptedArchive = sandbox?.IsEncryptedArchive == true,
                    sandboxActiveContent = sandbox?.HasMacrosOrActiveContent == true,
                    sandboxCdrAvailable = active.ContentDisarmAndReconstruction
                        && sandbox?.CanDisarmCdr == true,
                    sandboxFindingCount = sandbox?.Findings.Count ?? 0,
                    sandboxFindings = sandbox?.Findings ?? Array.Empty<AttachmentSecurityFinding>(),
                });
                // The index advances for every entity, including ones that could not be decoded,
                // so the download paths match the attachment's position in mime.Attachments.
                index++;
            }

            // X-Priority 1 / Importance: high → priority "high"; 5 / Low → "low"; else "normal".
            var priorityHeader = (mime.Headers["X-Priority"] ?? mime.Headers["Importance"]
                                  ?? mime.Headers["Priority"] ?? string.Empty).ToLowerInvariant();
            // The header text is tested for substrings. For example, "1 (Highest)" contains '1'
            // and gives high, and "5 (Lowest)" has no '1' or "high" and falls through to low. The
            // non-urgent exclusion is needed because "non-urgent" also contains "urgent".
            var priority = priorityHeader.Contains('1') || priorityHeader.Contains("high")
                           || (priorityHeader.Contains("urgent") && !priorityHeader.Contains("non-urgent"))
                           || meta.Keywords?.Any(k => k.Equals("$Important", StringComparison.OrdinalIgnoreCase)) == true
                ? "high"
                : priorityHeader.Contains('5') || priorityHeader.Contains("low")
                  || priorityHeader.Contains("non-urgent")
                  || meta.Keywords?.Any(k => k.Equals("$LowPriority", StringComparison.OrdinalIgnoreCase)) == true
                    ? "low"
                    : "normal";
            // The composer's own header wins. Without it, any HTML body means "html", otherwise
            // "plain".
            var composeFormat = mime.Headers["X-Evribex-Compose-Format"]
                                ?? mime.Headers["X-SharpMail-Compose-Format"]
                                ?? (!string.IsNullOrEmpty(mailHtml) ? "html" : "plain");
            var defense = activeDefense.ResolveForAccount(principal);

            // Known sender: an authenticated From whose domain is in the hot cache, or an address
            // the account already corresponds with.
            var fromAddr = MailboxManagementService.BareAddress(meta.FromAddress) ?? string.Empty;
            // The domain is everything after the last '@'. With no '@' it is empty, and the
            // hot-cache test is skipped.
            var fromDomainOnly = fromAddr.Contains('@')
                ? fromAddr[(fromAddr.LastIndexOf('@') + 1)..] : string.Empty;
            var knownSender = fromDomainOnly.Length > 0
                              && hotCache.GetDomain(fromDomainOnly) != null
                              && trust.FromAuthenticated;
            // The correspondent lookup runs only when the cache did not already match and
            // authentication did not fail. A spoofed From therefore cannot become known through
            // past correspondence.
            if (!knownSender && !trust.AuthFailed && fromAddr.Length > 0 &&
                await activeDefense.IsKnownCorrespondentAsync([principal.Name], fromAddr, fromDomainOnly, ct))
            {
                knownSender = true;
            }

            // Only an exact "pass", ignoring case, counts as verified; a missing header is treated
            // as unverified.
            var gatekeeperVerified = string.Equals(mime.Headers["X-Evribex-Gatekeeper-Verified"], "pass",
                StringComparison.OrdinalIgnoreCase);
            var gatekeeperReason = mime.Headers["X-Evribex-Gatekeeper-Reason"];
            var screened = meta.Keywords is { } keywords
                           && keywords.Contains("$Screened", StringComparer.OrdinalIgnoreCase);
            var mailbox = await store.GetMailboxByIdAsync(meta.MailboxId, ct);
            var specialUse = mailbox?.SpecialUse;
            // A mailbox that cannot be found, or one with no special use, is treated as the inbox.
            var inInbox = specialUse is null || specialUse == SpecialUseFolder.Inbox;

            // A message is offered for first-contact screening only if every condition holds. One
            // that is shared, archived, outside the inbox, already screened, from a known or
            // verified sender, or marked Junk is never a candidate.
            var screenerCandidate = defense.FirstContactScreener
                                    && !archivedView
                                    && meta.PrincipalId == principal.Id
                                    && inInbox
                                    && !knownSender
                                    && !gatekeeperVerified
                                    && !screened
                                    && (flags & MessageFlags.Junk) == 0;

            // Content-ID references are resolved against body parts, ignoring case. A part that is
            // missing, has no content or is not an image yields null. The third argument is 8 MiB
            // (8,388,608 bytes).
            var safeHtml = HtmlMailSanitizer.ResolveCidImages(sanitized.SafeHtml,
                cid =>
                {
                    var image = mime.BodyParts.OfType<MimePart>()
                        .FirstOrDefault(part => string.Equals(part.ContentId, cid, StringComparison.OrdinalIgnoreCase));
                    if (image?.Content is null
                        || !string.Equals(image.ContentType.MediaType, "image", StringComparison.OrdinalIgnoreCase))
                        return null;
                    using var target = new MemoryStream();
                    image.Content.DecodeTo(target);
                    return (image.ContentType.MimeType, target.ToArray());
                },
                8 * 1024 * 1024);
            var bouncerApplied = false;
            // Links are rewritten only for senders that are neither known, trusted nor
            // gatekeeper-verified, outside the archived view, and only when there is HTML left to
            // rewrite. bouncerApplied tells the client whether that happened.
            if (defense.TimeOfClickLinkShield && !archivedView && !knownSender && !trustedSender
                && !gatekeeperVerified && safeHtml.Length > 0)
            {
                safeHtml = await GatekeeperAndLinkShieldEndpoints.RewriteLinksForShieldAsync(
                    safeHtml, meta.Id, keyring, ct);
                bouncerApplied = true;
            }

            // To, Cc, subject and sender come from the stored metadata, while Bcc, Reply-To and
            // In-Reply-To come from the parsed message. The e-invoice preview is cut at 2000
            // characters, so a 2500-character XML becomes 2003 characters including the trailing
            // "...".
            return Results.Ok(new
            {
                messageId = meta.Id, mailboxId = meta.MailboxId, uid = meta.Uid, blobSha256Hex = meta.BlobSha256Hex,
                integrityEntryHash = meta.IntegrityChainHashHex,
                retainUntilUtc = meta.RetainUntilUtc,
                from = meta.FromAddress,
                replyTo = mime.ReplyTo.Count > 0 ? mime.ReplyTo.ToString() : (string?)null,
                to = meta.ToAddresses, cc = meta.CcAddresses, bcc = mime.Bcc.ToString(), subject = meta.Subject,
                messageIdHeader = meta.MessageIdHeader,
                inReplyTo = mime.InReplyTo,
                internalDateUtc = meta.InternalDateUtc, sizeBytes = meta.SizeBytes,
                seen = (flags & MessageFlags.Seen) != 0,
                flagged = (flags & MessageFlags.Flagged) != 0,
                archived = archivedView,
                priority,
                composeFormat,
                keywords = meta.Keywords,
                safeHtml,
                screenerCandidate,
                gatekeeperVerified,
                gatekeeperReason,
                linkShieldBouncerApplied = bouncerApplied,
                textBody = mailText,
                blockedRemoteImageCount = sanitized.BlockedRemoteImageCount,
                blockedRemoteUrls = sanitized.BlockedRemoteUrls ?? Array.Empty<string>(),
                trustedSender,
                senderService = SenderServiceDetector.Detect(mime),
                phishingWarnings = sanitized.PhishingWarnings,
                trustBadges,
                rawHeaders,
                rawHeaderText,
                hasEInvoiceXml = !string.IsNullOrEmpty(eInvoiceXml),
                eInvoiceXmlPreview = eInvoiceXml is { Length: > 0 } xml
                    ? (xml.Length > 2000 ? string.Concat(xml.Substring(0, 2000), "...") : xml)
                    : null,
                // Postmaster report of the first attachment that yields one.
                postmasterReport = postmasterAttachment,
                attachments,
                invite = await WebmailEndpoints.DescribeInviteSafeAsync(calendar, principal, mime, ct),
                crypto = cryptoState,
            });
        });
	}
}
