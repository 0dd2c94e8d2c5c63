using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MimeKit;
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Notes;
using Evribex.Security.Auth;
using Evribex.Security.Spam;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Localization;
using Evribex.Sieve;
using Evribex.Sieve.Models;
using Evribex.Storage.Caching;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

// Another version's handler of GET /api/mail/messages/{messageId:guid}, moved unchanged out of
// WebmailEndpoints.2.cs. It reads ~80 MailMessageMeta fields and types that exist nowhere in this
// program; the same route is built from WebmailEndpoints.6.cs (MapWebmailMessageEndpoints).
// Evribex.Server.csproj leaves this file out of the build.
public static partial class WebmailEndpoints
{
    private static void MapOtherVersionMessageReadEndpoint(RouteGroupBuilder group)
    {
        // GET /messages/{messageId} (metadata + headers + clean body + headers-only raw content)
        group.MapGet("/messages/{messageId:guid}", async (
            Guid messageId,
            bool? full,                       // ?full=1|true => bypass the headers-only sanitizer (explicit user opt-in)
            bool? trustSender,                // per-message one-click trust -> full sanitizer for THIS message only (not persisted)
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            IMailEventBus eventBus,
            TrustedImageSendersService trusted,
            CalendarService calendar,
            SharingService sharing,
            WebmailReadingPreferencesService readingPreferences,
            ActiveSpamDefenseRuntimeService activeDefense,
            ServerSecretKeyring secretKeyring,
            HotPathCache? hotCache,
            IOptions<SmtpOptions>? smtpOptions,
            CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            // Delegates need Read on the message's mailbox; owners skip the check.
            if (meta.PrincipalId != p.Id)
            {
                var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                    SharePermissions.Read, ct);
                if (denied is not null) return denied;
            }

            // The raw message is addressed by its SHA-256; a missing blob answers 404 even though
            // the metadata exists.
            await using var blobStream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (blobStream is null) return Results.NotFound();

            // The whole raw message is buffered in memory before parsing.
            using var buffer = new MemoryStream();
            await blobStream.CopyToAsync(buffer, ct);
            buffer.Position = 0;

            var language = http.RequestServices.GetRequiredService<Server.Localization.UserLanguageService>()
                .ForRequest(http, p.Id);
            var mime = await MimeMessage.LoadAsync(buffer, ct);
            DateTimeOffset? serverReceived = meta.SmtpReceivedUtc
                ?? (!string.IsNullOrWhiteSpace(meta.SmtpSessionId) ? (DateTimeOffset?)DateTimeOffset.MinValue : null);

            // PGP/MIME decryption (RFC 3156): if the envelope is multipart/encrypted and our master key exists,
            // decrypt it live and serve the inner clear-text representation transparently.
            if (mime.Body is MimeKit.Cryptography.MultipartEncrypted encrypted &&
                encrypted.ProtocolString == "application/pgp-encrypted" &&
                hotCache is not null && hotCache.IsMasterUnlocked &&
                smtpOptions is not null && smtpOptions.Value.EnableEncryption)
            {
                try
                {
                    var decrypter = new OpenPgpLiveDecrypter(secretKeyring.PrimaryPath, hotCache.UserMasterHex);
                    mime = decrypter.Decrypt(mime);
                }
                catch (Exception ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("PgpDecrypt")
                        .LogError(ex, "Failed to decrypt PGP/MIME for message {MessageId}", meta.Id);
                }
            }

            // The bodies are read after the decryption step, so they show the clear text whenever
            // decryption succeeded.
            var bodyHtml = mime.HtmlBody;
            var bodyText = mime.TextBody;

            // Per-message display sandbox: no sender allow-list. Inline images arrive only after an
            // explicit click or Return-Path AEAD approval; external/tracking URLs stay inert.
            var effectiveBody = SenderTrustView.ToHtmlSnippet(
                SanitizeForSandbox.Clean(string.Join("\n<!-- part -->\n\n", mime.BodyParts.Select(p => p.ToString() ?? string.Empty))),
                meta.FromAddress);
            bool senderTrusted = trusted.IsTrusted(p.Id, meta.FromAddress);
            // One-click trust arrives only after meta has been loaded for the authenticated principal and campaign scope.
            DateTime technicalEvidenceTime = mime.Date.UtcDateTime;
            string senderDomain = SenderTrustView.Domain(meta.FromAddress);
            string authenticationSummary = SenderTrustView.AuthenticationSummary(
                meta.AuthenticationResultsSummary,
                meta.DkimPass,
                meta.SpfPass,
                meta.DmarcPass);
            string serverTimeSummary = SenderTrustView.SupportSummary(
                serverReceived?.UtcDateTime ?? DateTime.UtcNow, technicalEvidenceTime);
            string primaryLinkHost = SenderTrustView.FirstExternalHost(bodyHtml);
            // Only an explicit true counts, and the trust is not persisted.
            bool trustSenderRequested = trustSender == true;
            bool? approvedRuleState = activeDefense.TryGetRecentRemoteImageDecision(
                meta.PrincipalId, meta.Id, technicalEvidenceTime);
            bool trackingRulesActive = await activeDefense.IsOperationalAsync(ServerSpamDefenseRules.TrackingPixelsAndOversizedRemoteImages, ct);
            // Remote images count as approved only through the per-request trustSender flag or a
            // recent remote-image decision for this message. Anything else yields a summary-only
            // view.
            bool approvedImages = trustSenderRequested || approvedRuleState == true;
            bool summaryOnly = !approvedImages;

            // Opening a message marks it Seen, also for delegates who open it through a share.
            await store.UpdateMessageFlagsAsync(meta.Id, meta.Flags | MessageFlags.Seen, meta.Keywords, ct);
            // The row is re-read so the event and the response carry the Uid and ModSeq after the
            // flag update. If the re-read finds nothing, the metadata loaded earlier is used.
            var updatedMeta = await store.GetMessageByIdAsync(messageId, ct) ?? meta;

            // Publish the sequence number AFTER commit.
            eventBus.Publish(new MessageFlagsChangedEvent(
                updatedMeta.PrincipalId,
                updatedMeta.MailboxId,
                updatedMeta.Id,
                updatedMeta.Uid,
                updatedMeta.ModSeq,
                updatedMeta.Flags));

            // Placement and classification headers written by Sieve take precedence; the stored
            // severity and category bands are used only when the header is absent or unreadable.
            var sieveManagementPlacement = mime.Headers[Evribex.Sieve.SieveManagement.PlacementHeader];
            var categoryClassification = mime.Headers[Evribex.Sieve.SieveManagement.ClassificationHeader];
            if (!Evribex.Sieve.SieveManagement.TryReadPlacement(sieveManagementPlacement, out string? effectivePlacement))
                effectivePlacement = updatedMeta.SeverityBand;
            if (!Evribex.Sieve.SieveManagement.TryReadClassification(categoryClassification, out string? effectiveCategory))
                effectiveCategory = updatedMeta.CategoryBand;
            var labelNames = Evribex.Sieve.SieveManagement.ReadLabelNames(mime.Headers);

            var clientIpAddress = http.Connection.RemoteIpAddress;

            // Every open writes a ReadHeader delivery-log entry. The session id falls back to the
            // reader's principal id when the message has no SMTP session.
            await store.InsertDeliveryLogAsync(new MessageDeliveryLogEntry
            {
                PrincipalId = updatedMeta.PrincipalId,
                MailboxId = updatedMeta.MailboxId,
                MessageMetadataId = updatedMeta.Id,
                SmtpTransactionId = null,
                SmtpSessionId = updatedMeta.SmtpSessionId ?? p.Id.ToString(),
                EventType = MessageDeliveryEventType.ReadHeader,
                ClientIpAddress = clientIpAddress,
                MailboxFolderName = "Inbox",
                EventMetadataJson = "{}"
            }, ct);

            // ?full=true always turns the headers-only view off. Without a hot cache the view is
            // off as well.
            bool readHeaders = full != true && (hotCache?.UserInboxReadModeHeaders ?? false);

            // Active S/MIME signature verification via X509SignatureValidator (instead of passive .p7m
            // heuristic detection). Branches through SMIMEDetectorEngine + X509SignatureValidator for
            // clear-signed (RFC 5751 multipart/signed) and opaque (RFC 5751 multipart/signed or
            // application/pkcs7-mime) signatures.
            bool isSigned = false;
            string? signerEmail = null;
            string? signerThumb = null;
            bool signerIsValid = false;
            // The policy defaults to "DecryptAndDelete" when SMTP options are not registered.
            string appliedDecryptPolicy = smtpOptions?.Value.DecryptionPolicy ?? "DecryptAndDelete";
            bool canVerifyLocalCertificates = hotCache is not null && hotCache.IsMasterUnlocked;
            bool certificateDirectoryAvailable = false;
            // Signature verification runs only when it is enabled and the master is unlocked.
            if (smtpOptions is not null && smtpOptions.Value.EnableSignatureVerification && canVerifyLocalCertificates)
            {
                certificateDirectoryAvailable = true;
                try
                {
                    // Build SignatureVerifierKeyStore from X.509 certificates in the .evribex_data directory.
                    var keyStore = new Evribex.Storage.SignatureVerifierKeyStore(secretKeyring.PrimaryPath);
                    var verifier = new Evribex.Protocols.Security.X509SignatureValidator(keyStore);

                    var detector = new Evribex.Protocols.Security.SMIMEDetectorEngine();
                    var classification = detector.Classify(mime);

                    switch (classification)
                    {
                        case Evribex.Protocols.Security.SMIMESignatureClassification.ClearSignedMultipart signed:
                            var clearResult = verifier.VerifyClear(signed);
                            // isSigned means a signature was found and checked, whether it
                            // verified or not (Valid or Invalid). Whether it verified is carried
                            // separately in signerIsValid.
                            isSigned = clearResult.Status is
                                Evribex.Security.MessageAuthenticationStatus.Valid or
                                Evribex.Security.MessageAuthenticationStatus.Invalid;
                            signerEmail = clearResult.SignerEmailAddress;
                            signerThumb = clearResult.SignerCertificateThumbprint;
                            signerIsValid = clearResult.IsCryptographicallyValid;
                            break;
                        case Evribex.Protocols.Security.SMIMESignatureClassification.OpaqueSignedCms opaque:
                            var opaqueResult = verifier.VerifyOpaque(opaque);
                            isSigned = opaqueResult.Status is
                                Evribex.Security.MessageAuthenticationStatus.Valid or
                                Evribex.Security.MessageAuthenticationStatus.Invalid;
                            signerEmail = opaqueResult.SignerEmailAddress;
                            signerThumb = opaqueResult.SignerCertificateThumbprint;
                            signerIsValid = opaqueResult.IsCryptographicallyValid;

                            // Opaque signed messages with a missing/unknown signer certificate stay visible
                            // but are marked untrusted. A weak algorithm or hash in the CMS certificates means
                            // the signature cannot be trusted at all, so the mail is held.
                            if (opaqueResult.Status is
                                Evribex.Security.MessageAuthenticationStatus.MissingSignerCertificate or
                                Evribex.Security.MessageAuthenticationStatus.Unknown)
                            {
                                // Check for algorithm-weak certs among the CMS certificates.
                                bool hasWeakAlgo = Evribex.Storage.SignatureVerifierKeyStore.CertificateHasWeakPublicKeyAlgorithm(opaque.CmsSignedDataBytes)
                                                 || Evribex.Storage.SignatureVerifierKeyStore.CertificateUsesWeakHash(opaque.CmsSignedDataBytes);
                                if (hasWeakAlgo)
                                {
                                    isSigned = false; // NOT genuinely signed
                                    appliedDecryptPolicy = "BlockedByWeakCert";
                                    await store.UpdateMessageFlagsAsync(meta.Id, meta.Flags | Evribex.Core.Domain.MessageFlags.Seen, updatedMeta.Keywords, ct);
                                    // Results.Json without a status code answers 200. This returns
                                    // before the evidence, authentication state and full response
                                    // below are built, so the client gets only the code and the
                                    // message.
                                    return Results.Json(new
                                    {
                                        Code = "NTL_MIME_CERT_WEAK",
                                        Error = "An encrypted/signed message contains a cryptographically weak certificate (deprecated algorithm or key size below minimum suite). The signature is not trusted; the message was handled according to the mail policy."
                                    });
                                }
                                // No signer cert at all - carry a distinct policy marker.
                                appliedDecryptPolicy = isSigned
                                    ? (opaqueResult.Status == Evribex.Security.MessageAuthenticationStatus.Unknown ? "NotSigned" : "MissingSignerCertificate")
                                    : "NotSigned";
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("SignatureVerify")
                        .LogError(ex, "Signature verification failed for message {MessageId}", meta.Id);
                }
            }
            else
            {
                appliedDecryptPolicy = canVerifyLocalCertificates && certificateDirectoryAvailable
                    ? "DecryptAndDelete"
                    : "MasterPasswordNotRequiredForCertificates";
            }

            Dictionary<string, string>? headers = null;
            if (readHeaders)
            {
                // The header keys are case-insensitive. Date is written in round-trip "O" format,
                // for example 2024-05-01T08:30:00.0000000+02:00.
                headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Subject"] = mime.Subject ?? string.Empty,
                    ["Message-Id"] = mime.MessageId ?? string.Empty,
                    ["Date"] = mime.Date.ToString("O"),
                    ["From"] = GetAddressString(mime.From),
                    ["To"] = GetAddressString(mime.To),
                    ["Cc"] = GetAddressString(mime.Cc),
                    ["Reply-To"] = GetAddressString(mime.ReplyTo)
                };
                // The signer markers go only into this header view; the same values also appear as
                // top-level response fields.
                if (isSigned)
                {
                    headers["X-Evribex-Signed"] = "true";
                    if (!string.IsNullOrEmpty(signerEmail))
                    {
                        headers["X-Evribex-Signer-Email"] = signerEmail;
                    }
                    if (signerIsValid)
                    {
                        headers["X-Evribex-Signature-Valid"] = "true";
                    }
                }
            }

            var technicalEvidence = MailTechnicalEvidenceFactory.FromMessage(
                mime,
                hotCache?.MasterPasswordHashHex ?? string.Empty,
                store.GetEncryptionSalt(),
                updatedMeta.PrincipalId,
                updatedMeta.Id,
                isSigned && signerIsValid,
                isSigned,
                string.IsNullOrWhiteSpace(signerEmail));
            // A message without a usable Date header (default value) falls back to the server's
            // internal date.
            DateTimeOffset evidenceTime = mime.Date == default ? updatedMeta.InternalDateUtc : mime.Date;
            var technicalEvidencePersisted = false;
            // The authentication state is stored only when evidence could be built; otherwise
            // neither is persisted.
            if (technicalEvidence is not null)
            {
                technicalEvidencePersisted = await store.TrySetMailTechnicalEvidenceAsync(
                    updatedMeta.PrincipalId,
                    updatedMeta.Id,
                    technicalEvidence.Value.ProtectedEvidenceJson,
                    calculatedTechnicalRisk: technicalEvidence.Value.CalculatedTechnicalRisk,
                    ct: ct);

                await store.SetMessageAuthenticationStateAsync(
                    updatedMeta.PrincipalId,
                    updatedMeta.Id,
                    isSigned && signerIsValid,
                    isSigned,
                    isSigned && string.IsNullOrWhiteSpace(signerEmail),
                    ct: ct);
            }
            // HasAttachments is true if either the stored flag or the parsed message says so.
            // Subject prefers the parsed header. EffectiveMailboxId prefers the delegate copy's
            // mailbox.
            return Results.Ok(new
            {
                MessageId = updatedMeta.Id,
                updatedMeta.Uid,
                updatedMeta.ModSeq,
                updatedMeta.SizeBytes,
                Flags = updatedMeta.Flags,
                HasAttachments = updatedMeta.HasAttachments || mime.Attachments.Any(),
                Subject = mime.Subject ?? updatedMeta.Subject,
                updatedMeta.FromAddress,
                ToAddresses = mime.To.Mailboxes.Select(x => x.Address).ToArray(),
                InternalDate = updatedMeta.InternalDateUtc,
                updatedMeta.SmtpSessionId,
                updatedMeta.SmtpReceivedUtc,
                updatedMeta.SmtpProtocol,
                updatedMeta.SmtpTransactionStartedUtc,
                updatedMeta.SmtpTransactionCompletedUtc,
                updatedMeta.SmtpMessageAuthenticationId,
                updatedMeta.SmtpMessageContextSnapshot,
                updatedMeta.TransportLossState,
                updatedMeta.SharedMailboxIds,
                EffectiveMailboxId = updatedMeta.DelegateCopyMailboxId ?? updatedMeta.MailboxId,
                DelegateCopyMailboxId = updatedMeta.DelegateCopyMailboxId,
                PreTransferMailboxId = updatedMeta.PreTransferMailboxId,
                DelegateCopyCreatedByPrincipalId = updatedMeta.DelegateCopyCreatedByPrincipalId,
                updatedMeta.TransferredAtUtc,
                updatedMeta.DmarcAuthDate,
                updatedMeta.AuthenticationResultsSummary,

                TrustClassification = await MailTrustClassificationResponse.FromMessageAsync(
                    updatedMeta.PrincipalId,
                    updatedMeta,
                    store,
                    hotCache,
                    secretKeyring,
                    ct),
                BodyHtml = bodyHtml,
                BodyText = bodyText,
                EffectiveBodyHtml = effectiveBody,
                SenderTrusted = senderTrusted,
                PrimaryLinkHost = primaryLinkHost,
                SenderDomain = senderDomain,
                AuthenticationSummary = authenticationSummary,
                ServerTimeSummary = serverTimeSummary,
                ApprovedRemoteImages = approvedImages,
                RemoteImagesNeedApproval = !approvedImages,
                ApprovedImageSource = trustSenderRequested ? "sender-trust" : (approvedRuleState == true ? "return-path" : null),
                trackingBlockingEnabled = trackingRulesActive,
                Headers = headers,
                IsSigned = isSigned,
                IsSignerTrusted = signerIsValid,
                importedCategory = updatedMeta.ImportedCategory,
                SignerEmail = signerEmail,
                SignerThumbprint = signerThumb,
                InlineImagesAreContent = false,
                summaryOnly,
                ReadingReceiptRequested = updatedMeta.ReadingReceiptRequested,
                DeliveryReceiptRequested = updatedMeta.DeliveryReceiptRequested,
                PrioritySeverity = effectivePlacement,
                SeverityBand = effectivePlacement,
                PriorityCategory = effectiveCategory,
                CategoryBand = effectiveCategory,
                CalendarAccess = updatedMeta.CalendarAccess,
                CommunicationGraphSupportedDomains = updatedMeta.CommunicationGraphSupportedDomains,
                CommunicationGraphScore = updatedMeta.CommunicationGraphScore,
                CommunicationGraphReasonKeys = updatedMeta.CommunicationGraphReasonKeys,
                CommunicationGraphConsensusFlags = updatedMeta.CommunicationGraphConsensusFlags,
                SievePlacement = sieveManagementPlacement,
                SieveClassification = categoryClassification,
                SieveLabels = labelNames,
                AppliedDecryptionPolicy = appliedDecryptPolicy,
                IsCalendarInvitation = updatedMeta.IsCalendarInvitation,
                updatedMeta.CalendarMethod,
                updatedMeta.CalendarUid,
                CalendarSequence = updatedMeta.CalendarSequence,
                CalendarSummary = updatedMeta.CalendarSummary,
                CalendarStart = updatedMeta.CalendarStart,
                CalendarEnd = updatedMeta.CalendarEnd,
                CalendarLocation = updatedMeta.CalendarLocation,
                CalendarOrganizer = updatedMeta.CalendarOrganizer,
                CalendarAttendees = updatedMeta.CalendarAttendees,
                IsTask = updatedMeta.IsTask,
                DueDate = updatedMeta.DueDate,
                TaskStatus = updatedMeta.TaskStatus,
                TaskPriority = updatedMeta.TaskPriority,
                IsContact = updatedMeta.IsContact,
                ContactName = updatedMeta.ContactName,
                ContactEmail = updatedMeta.ContactEmail,
                ContactPhone = updatedMeta.ContactPhone,
                ContactCompany = updatedMeta.ContactCompany,
                updatedMeta.ContactGroup,
                updatedMeta.AppleContactHex,
                IsNote = updatedMeta.IsNote,
                NoteFolder = updatedMeta.NoteFolder,
                NoteColor = updatedMeta.NoteColor,
                NoteTitle = updatedMeta.NoteTitle,
                NotePinned = updatedMeta.NotePinned,
                updatedMeta.NoteTags,
                updatedMeta.NoteChecklistHex,
                updatedMeta.NoteCreatedUtc,
                updatedMeta.NoteModifiedUtc,
                Rfc822MessageId = updatedMeta.Rfc822MessageId,
                updatedMeta.SmtpHeloOrEhloName,
                updatedMeta.SmtpEnvelopeSender,
                updatedMeta.SmtpPeerAddress,
                updatedMeta.DecodedBodySha256Hex,
                updatedMeta.AuthenticationBodySha256Hex,
                updatedMeta.RawSourceSha256,
                updatedMeta.DkimDomain,
                updatedMeta.DkimSelector,
                updatedMeta.SpfDomain,
                updatedMeta.DmarcFrom,
                updatedMeta.ArcChainState,
                updatedMeta.AttachmentMetadata,
                updatedMeta.EmbeddedReferences,
                updatedMeta.SmimeOpaqueClassification,
                updatedMeta.PgpModeClassification,
                updatedMeta.PasswordEnvelopeClassification,
                technicalEvidenceReference = technicalEvidencePersisted
                    ? Evribex.Security.MailTechnicalEvidence.Reference(
                        updatedMeta.PrincipalId,
                        updatedMeta.Id)
                    : null,
                technicalEvidenceTime = evidenceTime,
                localized = new
                {
                    serverTimeSummary = serverTimeSummary,
                    readingReceiptRequestNotice = updatedMeta.ReadingReceiptRequested
                        ? UiLanguages.ValueOrFallback(language, I18n.T(language, "ui.mail.readingReceiptRequested"), "Sender requested a read receipt; sending one is always optional.")
                        : null,
                    deliveryReceiptRequestNotice = updatedMeta.DeliveryReceiptRequested
                        ? UiLanguages.ValueOrFallback(language, I18n.T(language, "ui.mail.deliveryReceiptRequested"), "Sender requested a delivery receipt (MDN); sending one confirms the local mailbox accepted the message.")
                        : null,
                    calendarAccess = updatedMeta.CalendarAccess switch
                    {
                        MailCalendarAccess.NoCalendarAccess => I18n.T(language, "ui.mail.noCalendarAccess"),
                        MailCalendarAccess.ReadOnlyFreeBusy => I18n.T(language, "ui.mail.readOnlyFreeBusy"),
                        MailCalendarAccess.ReadCalendarDetails => I18n.T(language, "ui.mail.readCalendarDetails"),
                        MailCalendarAccess.WriteCalendarEntries => I18n.T(language, "ui.mail.writeCalendarEntries"),
                        _ => string.Empty
                    },
                    severity = effectivePlacement,
                    category = effectiveCategory,
                    summaryOnly = I18n.T(language, "ui.preview.summaryOnly")
                },
                LinkProtection = MailLinkProtection.Protect(bodyHtml)
            });
        });
    }
}
