/*
 * Turns one stored message into the ActiveSync ApplicationData element that a Sync response
 * carries for it. The raw message is opened from the blob store by its SHA-256 hex key and parsed
 * with MimeKit. Header values then replace the address fields taken from the metadata, and the
 * parse also yields text and HTML bodies, an optional raw MIME copy, S/MIME detection, a
 * meeting-request element and attachment entries. When the blob is absent, every field keeps its
 * metadata default and both bodies stay empty. The body is then chosen against the client's
 * preferences, truncated and given a preview, and elements are appended in a fixed order; some are
 * added only at version 140 or 160 and above.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.IO;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Security.Outbound;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
	/// <summary>
	/// Builds an EAS Sync ApplicationData node for a mail message: Body container
	/// with Type/EstimatedDataSize/Truncated/Data, From/To mailbox addresses,
	/// ThreadTopic, ConversationId/ConversationIndex (EAS 14.0+), Flag with
	/// Status/FlagType, Categories, InternetCPID, and MessageClass (a meeting
	/// class when the message carries a calendar part).
	/// </summary>
	private static async Task<XElement> BuildMessageApplicationDataXmlAsync(MailMessageMeta meta, int mimeSupport,
		IReadOnlyList<EasBodyPreference> bodyPrefs, IBlobStore blobStore, CancellationToken ct, int easVersion)
	{
		XNamespace nsAirSync = EasWbxmlCodec.NsAirSync;
		XNamespace nsMail = EasWbxmlCodec.NsEmail;
		XNamespace nsMail2 = EasWbxmlCodec.NsEmail2;
		XNamespace nsAirSyncBase = EasWbxmlCodec.NsAirSyncBase;

		// These defaults come from the metadata or fixed values and survive when the blob cannot
		// be opened or a header is empty. Importance 1 is normal on the 0 to 2 scale used below.
		string bodyText = string.Empty;
		string bodyHtml = string.Empty;
		string mimeXml = string.Empty;
		bool hasS_MIME = false;
		string from = meta.FromAddress;
		string to = meta.ToAddresses;
		string cc = meta.CcAddresses;
		string? replyTo = null;
		string displayTo = meta.ToAddresses;
		string importance = "1";
		string? threadIndex = null;
		string? inReplyTo = null;

		var attachmentElements = new List<XElement>();
		string? messageClass = "IPM.Note";
		XElement? meetingRequestElement = null;
		// A raw MIME body is prepared only when the client allows MIME and lists a type 4 body
		// preference, the AirSyncBase MIME type; otherwise mimeXml stays empty.
		bool wantsMimeBody = mimeSupport != 0 &&
		                     bodyPrefs.Any(static p =>
			                     p.Type == 4);

		await using (var raw = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct))
		{
			if (raw is not null)
			{
				// The blob is copied into a buffer so the same bytes can be parsed and later read
				// back whole by ToByteArrayAsync. The position is reset because CopyToAsync leaves
				// it at the end.
				await using var ms = new SpooledMemoryStream(64 * 1024);
				await raw.CopyToAsync(ms, 64 * 1024, ct);
				ms.Position = 0;
				var mime = await MimeMessage.LoadAsync(ms, ct);
				var rootType = mime.Body?.ContentType;
				var rootSubtype = rootType?.MediaSubtype ?? string.Empty;
				// S/MIME is recognised when the root entity's subtype is signed or encrypted, or
				// its type is application/pkcs7-mime or the x- form; the flag only feeds
				// SelectBodyForPreferences.
				hasS_MIME = rootSubtype.Equals("signed", StringComparison.OrdinalIgnoreCase) ||
				            rootSubtype.Equals("encrypted", StringComparison.OrdinalIgnoreCase) ||
				            (rootType?.IsMimeType("application", "pkcs7-mime") ?? false) ||
				            (rootType?.IsMimeType("application", "x-pkcs7-mime") ?? false);

				if (wantsMimeBody)
				{
					byte[] mimeBytes = await ms.ToByteArrayAsync(ct);
					// Stored bytes are sent verbatim when they decode as strict UTF-8 with no NUL.
					// Otherwise MimeKit re-serialises the message after making transfer encodings
					// explicit, and that output is decoded as UTF-8. Both paths drop a leading
					// byte-order mark and pass through SanitizeXmlText.
					if (TryDecodeStrictUtf8WithoutNul(mimeBytes, out string rawMime))
					{
						mimeXml = EasWbxmlCodec.SanitizeXmlText(rawMime.TrimStart('\uFEFF'));
					}
					else
					{
						OutboundMimeNormalizer.EnsureExplicitTransferEncodingsBeforeSigning(mime);
						using var normalized = new MemoryStream(mimeBytes.Length + 256);
						await mime.WriteToAsync(normalized, ct);
						mimeXml = EasWbxmlCodec.SanitizeXmlText(Encoding.UTF8.GetString(normalized.ToArray())
							.TrimStart('\uFEFF'));
					}
				}

				// Detect a calendar payload in the raw RFC 5322 message and surface
				// it on the inbox row: calendar mail is synchronized with a meeting
				// message class carrying a populated MeetingRequest element.
				string? calendarPart = CalendarStore.FindCalendarPart(mime);
				if (calendarPart is not null)
				{
					var invite = ITipMessages.Parse(calendarPart);
					// Parse may return null. A parsed invite changes the output only when its
					// method maps to a class other than IPM.Note, and only then is a
					// MeetingRequest element built.
					if (invite is { } parsed)
					{
						string messageClassForInvite =
							EasMeetingRequestMapper.MessageClassFor(parsed.method);
						if (!string.Equals(messageClassForInvite, "IPM.Note", StringComparison.Ordinal))
						{
							messageClass = messageClassForInvite;
							meetingRequestElement = EasMeetingRequestMapper.Build(parsed.cal, parsed.method, easVersion);
						}
					}
				}

				string? textBody =
					mime.TextBody?.TrimStart('\uFEFF');
				bodyText = EasWbxmlCodec.SanitizeXmlText(textBody);

				string? htmlBody =
					mime.HtmlBody?.TrimStart('\uFEFF');
				// HTML is wrapped by EnsureCompleteEasHtmlDocument only when it has non-whitespace
				// content. Otherwise bodyHtml stays empty, which later makes NativeBodyType 1.
				string safeHtml = !string.IsNullOrWhiteSpace(htmlBody)
					? EasWbxmlCodec.SanitizeXmlText(
						EnsureCompleteEasHtmlDocument(htmlBody))
					: string.Empty;
				bodyHtml = safeHtml;

				// A header replaces the metadata value only when it holds at least one address, so
				// an empty header keeps the stored value.
				if (mime.From.Count > 0) from = FormatInternetAddressList(mime.From);
				if (mime.To.Count > 0)
				{
					to = FormatInternetAddressList(mime.To);
					// DisplayTo lists display names and falls back to the address for a nameless
					// mailbox. A mailbox named Team followed by a nameless one gives Team, then a
					// semicolon and a space, then the second address.
					displayTo = string.Join("; ",
						mime.To.Mailboxes.Select(m =>
							!string.IsNullOrWhiteSpace(m.Name)
								? m.Name
								: m.Address));
				}

				if (mime.Cc.Count > 0) cc = FormatInternetAddressList(mime.Cc);
				if (mime.ReplyTo.Count > 0) replyTo = FormatInternetAddressList(mime.ReplyTo);

				// Importance decides when it is high or low; otherwise Priority does. Importance
				// normal with Priority urgent gives 2, and with neither header set the value is 1.
				string importanceValue = mime.Importance switch
				{
					MessageImportance.High => "2",
					MessageImportance.Low => "0",
					_ => mime.Priority switch
					{
						MessagePriority.Urgent => "2",
						MessagePriority.NonUrgent => "0",
						_ => "1"
					}
				};
				importance = importanceValue;
				// Thread-Index and the first References id, or In-Reply-To when References is
				// empty, are used only for the conversation fields at 14.0 and above.
				threadIndex = mime.Headers["Thread-Index"]?.Trim();
				inReplyTo = mime.References.FirstOrDefault() ?? mime.InReplyTo;

				// The index is zero-based in FileReference but one-based in the fallback name. The
				// third unnamed attachment is named attachment-3 and gets a reference of the
				// message id in N format followed by :2.
				int attIdx = 0;
				foreach (var part in mime.Attachments)
				{
					string fileName = part.ContentDisposition?.FileName ??
					                  part.ContentType.Name ??
					                  $"attachment-{attIdx + 1}";
					string safeFileName = EasWbxmlCodec.SanitizeXmlText(fileName);
					long approxSize = EstimateMimeEntitySize(part);

					var attEl = new XElement(nsAirSyncBase + "Attachment",
						new XElement(nsAirSyncBase + "DisplayName", safeFileName),
						new XElement(nsAirSyncBase + "FileReference",
							$"{meta.Id:N}:{attIdx}"),
						new XElement(nsAirSyncBase + "Method", "1"),
						new XElement(nsAirSyncBase + "EstimatedDataSize",
							approxSize.ToString(CultureInfo.InvariantCulture)));

					if (!string.IsNullOrWhiteSpace(part.ContentId))
					{
						// Angle brackets are trimmed from the Content-ID to give the bare form
						// that cid references use. IsInline is added only for an inline
						// disposition.
						attEl.Add(new XElement(nsAirSyncBase + "ContentId",
							EasWbxmlCodec.SanitizeXmlText(part.ContentId.Trim('<', '>'))));
					}

					if (part.ContentDisposition?.Disposition?.Equals(
						    "inline",
						    StringComparison.OrdinalIgnoreCase) ?? false)
					{
						attEl.Add(new XElement(nsAirSyncBase + "IsInline", "1"));
					}

					attachmentElements.Add(attEl);
					attIdx++;
				}
			}
		}

		// Plain text is preferred; without it the tag-stripped HTML is used. This content also
		// feeds the preview.
		string primaryContent = !string.IsNullOrEmpty(bodyText)
			? bodyText
			: StripHtmlTags(bodyHtml);

		(var effective, string body, string effectiveType) = SelectBodyForPreferences(
			bodyPrefs,
			mimeSupport,
			hasS_MIME,
			primaryContent,
			bodyHtml,
			mimeXml);

		// EstimatedDataSize is the UTF-8 byte count of the whole selected body before truncation,
		// so ten characters including one é report 11.
		int bodyByteCount = Encoding.UTF8.GetByteCount(body);
		bool truncated = false;
		string? emittedBody = body;
		// With no TruncationSize the whole body is sent. A cap of zero or less sends no Data, and
		// AllOrNone sends nothing when the body exceeds the cap. Otherwise TruncateUtf8Safe cuts
		// the body to the cap and sets truncated: a 250-byte body with a cap of 100 is cut to fit
		// 100.
		if (effective.TruncationSize is { } cap)
		{
			if (cap <= 0)
			{
				// Some clients signal "no body" by sending TruncationSize=0
				// alongside an empty type-1 preference. Honour that and
				// emit no Data element with Truncated=1.
				truncated = bodyByteCount > 0;
				emittedBody = null;
			}
			else if (effective.AllOrNone && bodyByteCount > cap)
			{
				truncated = true;
				emittedBody = null;
			}
			else
			{
				emittedBody = EasWbxmlCodec.TruncateUtf8Safe(body, cap,
					out truncated);
			}
		}

		var bodyElement = new XElement(nsAirSyncBase + "Body",
			new XElement(nsAirSyncBase + "Type", effectiveType),
			new XElement(nsAirSyncBase + "EstimatedDataSize",
				bodyByteCount.ToString(CultureInfo.InvariantCulture)),
			new XElement(nsAirSyncBase + "Truncated", truncated ? "1" : "0"));
		// Data is omitted whenever nothing remains to send, including when the selected body is
		// empty.
		if (!string.IsNullOrEmpty(emittedBody))
		{
			bodyElement.Add(new XElement(nsAirSyncBase + "Data", emittedBody));
		}

		// Body/Preview is documented only for EAS 14.0+.
		if (easVersion >= 140)
		{
			// A preview needs a positive PreviewMaxChars and is clamped to 255, so a request for
			// 1000 gets 255. Truncation is attempted only when the collapsed text is longer than
			// the cap, and an empty preview adds no element.
			if (effective.PreviewMaxChars is { } previewLimit && previewLimit > 0)
			{
				string preview = CollapseWhitespace(primaryContent);
				int previewCap = Math.Clamp(previewLimit, 1, 255);
				bool previewTruncated = false;
				if (preview.Length > previewCap)
				{
					preview = EasWbxmlCodec.TruncateUtf8Safe(preview, previewCap,
						out previewTruncated);
				}

				if (!string.IsNullOrEmpty(preview))
				{
					bodyElement.Add(new XElement(
						nsAirSyncBase + "Preview",
						preview));
				}
			}
		}

		string displaySubject = EasWbxmlCodec.SanitizeXmlText(meta.Subject);
		// ThreadTopic is derived from the sanitised subject, and the same topic feeds the
		// conversation id below.
		string threadTopic = NormalizeThreadTopic(displaySubject);

		var ap = new XElement(nsAirSync + "ApplicationData");
		// Address elements are added only when non-blank, while Subject, DateReceived,
		// ThreadTopic, Importance and Read are always present.
		if (!string.IsNullOrWhiteSpace(to))
			ap.Add(new XElement(nsMail + "To",
				EasWbxmlCodec.SanitizeXmlText(to)));
		if (!string.IsNullOrWhiteSpace(cc))
			ap.Add(new XElement(nsMail + "Cc",
				EasWbxmlCodec.SanitizeXmlText(cc)));
		if (!string.IsNullOrWhiteSpace(from))
			ap.Add(new XElement(nsMail + "From",
				EasWbxmlCodec.SanitizeXmlText(from)));
		if (!string.IsNullOrWhiteSpace(replyTo))
			ap.Add(new XElement(nsMail + "ReplyTo",
				EasWbxmlCodec.SanitizeXmlText(replyTo)));

		ap.Add(new XElement(nsMail + "Subject", displaySubject));
		// DateReceived is written in UTC with three fractional-second digits and a literal Z.
		ap.Add(new XElement(nsMail + "DateReceived",
			meta.InternalDateUtc.ToUniversalTime()
				.ToString(@"yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
					CultureInfo.InvariantCulture)));
		if (!string.IsNullOrWhiteSpace(displayTo))
			ap.Add(new XElement(nsMail + "DisplayTo",
				EasWbxmlCodec.SanitizeXmlText(displayTo)));
		ap.Add(new XElement(nsMail + "ThreadTopic", threadTopic));
		ap.Add(new XElement(nsMail + "Importance", importance));
		ap.Add(new XElement(nsMail + "Read",
			meta.Flags.HasFlag(MessageFlags.Seen) ? "1" : "0"));

		if (attachmentElements.Count > 0)
		{
			ap.Add(new XElement(nsAirSyncBase + "Attachments", attachmentElements));
		}

		ap.Add(bodyElement);

		// The per-message MessageClass defaults to IPM.Note for plain mail.
		ap.Add(new XElement(nsMail + "MessageClass", messageClass));
		if (meetingRequestElement is not null)
		{
			ap.Add(meetingRequestElement);
		}

		// Code page 65001 (UTF-8).
		ap.Add(new XElement(nsMail + "InternetCPID", "65001"));

		// A flagged message gets Status 2 and a follow-up type; an unflagged one still gets an
		// empty Flag element.
		if (meta.Flags.HasFlag(MessageFlags.Flagged))
		{
			ap.Add(new XElement(nsMail + "Flag",
				new XElement(nsMail + "Status", "2"),
				new XElement(nsMail + "FlagType", "Flag for follow up")));
		}
		else
		{
			ap.Add(new XElement(nsMail + "Flag"));
		}

		// Categories is always emitted, and it has no children when FromKeywords yields nothing.
		ap.Add(new XElement(nsMail + "Categories",
			MailCategories.FromKeywords(meta.Keywords)
				.Select(c => new XElement(nsMail + "Category", c))));

		// ContentClass follows the meeting element, so a calendar part that parsed but mapped to
		// IPM.Note stays a plain message.
		ap.Add(new XElement(nsMail + "ContentClass",
			meetingRequestElement is null
				? "urn:content-classes:message"
				: "urn:content-classes:calendarmessage"));

		// NativeBodyType after Body; ConversationId/ConversationIndex (EAS 14.0+).
		bool htmlNative = !string.IsNullOrEmpty(bodyHtml);
		// NativeBodyType reports HTML whenever the message had HTML, even if a plain body was
		// selected for sending.
		ap.Add(new XElement(nsAirSyncBase + "NativeBodyType",
			htmlNative ? "2" : "1"));

		// The conversation fields are opaque byte elements, emitted only when the integer version
		// is 140 or more.
		if (easVersion >= 140)
		{
			(byte[] conversationId, byte[] conversationIndex) =
				ComputeConversationIdAndIndex(meta, threadTopic, threadIndex, inReplyTo);
			ap.Add(EasWbxmlCodec.CreateOpaqueElement(nsMail2 + "ConversationId",
				conversationId));
			ap.Add(EasWbxmlCodec.CreateOpaqueElement(nsMail2 + "ConversationIndex",
				conversationIndex));
		}

		if (easVersion >= 160)
		{
			// IsDraft mirrors the Draft flag and is added only for version 160 and above.
			ap.Add(new XElement(nsMail2 + "IsDraft",
				meta.Flags.HasFlag(MessageFlags.Draft) ? "1" : "0"));
		}

		return ap;
	}
}
