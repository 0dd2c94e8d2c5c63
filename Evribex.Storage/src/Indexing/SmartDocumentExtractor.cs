using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using UglyToad.PdfPig;

namespace Evribex.Storage.Indexing;

/// <summary>
/// High-performance, memory-safe document extractor optimized for e-invoices
/// (ZUGFeRD, XRechnung, Factur-X) and standard office/PDF files.
/// Uses non-blocking pure managed primitives (no heavy browser engines).
/// <para>
/// <b>Defensive limits:</b> all stages are bounded — per-attachment text chars, per-message
/// text chars, and total ZIP-expanded bytes across all attachments in a message — so a malicious
/// message (many small attachments, or one heavily-compressed attachment expanding into huge
/// XML) cannot exhaust memory. Opaque attachments are hashed while streaming, without ever
/// buffering the full decoded attachment.
/// </para>
/// </summary>
public sealed class SmartDocumentExtractor : IDocumentExtractor
{
    // Cap on how many decoded bytes the extractor reads per attachment part — oversized
    // attachments still get hashed (streaming), but only up to this bound.
    private const int MaxAttachmentBytesForIndexing = 32 * 1024 * 1024; // 32 MiB cap per part.

    // Hard cap on uncompressed expansion when opening a ZIP container (OOXML/ODF), measured
    // in actual decompressed bytes read.
    private const long MaxZipExpandedBytes = 64L * 1024 * 1024; // 64 MiB per container.

    // Minimum decoded size before OCR is considered worthwhile — tiny images (logos, thumbnails,
    // bullet icons) are skipped instead of being sent to OCR.
    private const int MinImageBytesForOcr = 4096; // 4 KiB

    // Per-message totals — prevent a malicious attacker from uploading thousands of small
    // attachments under per-attachment caps to bypass pure per-part limiting.
    public const int MaxTextCharsPerAttachment = 2 * 1024 * 1024; // 2 M chars (≈ 8 MiB UTF-8)

    public const int MaxTextCharsPerMessage = 4 * 1024 * 1024; // 4 M chars total per message
    public const long MaxZipExpandedBytesPerMessage = 128L * 1024 * 1024; // 128 MiB total

    // PDF page cap — prevents CPU/memory blow-up on pathologically large or malformed PDFs.
    public const int MaxPdfPagesForIndexing = 2000;

    private readonly IExceptionRecorder _exceptions;

    /// <summary>
    /// Without a recorder, exceptions are passed to the shared null instance, so Record calls never
    /// need a null check.
    /// </summary>
    public SmartDocumentExtractor(IExceptionRecorder? exceptionRecorder = null) => _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;

    public async Task<ExtractedMailContent> ExtractStage1Async(Stream rawEmlStream, CancellationToken cancellationToken = default)
    {
        // Rewinds only seekable streams. A non-seekable stream is parsed from wherever it
        // currently is.
        if (rawEmlStream.CanSeek)
        {
            rawEmlStream.Position = 0;
        }

        var message = await MimeMessage.LoadAsync(rawEmlStream, cancellationToken).ConfigureAwait(false);

        var from = message.From.ToString();
        var to = message.To.ToString();
        var cc = message.Cc.ToString();
        var subject = message.Subject ?? string.Empty;
        var messageId = message.MessageId ?? string.Empty;
        // A MinValue date is reported as null rather than converted to UTC.
        DateTimeOffset? dateUtc = message.Date == DateTimeOffset.MinValue ? null : message.Date.ToUniversalTime();

        var bodyBuilder = new StringBuilder();

        // 1. Main text body parts
        if (!string.IsNullOrWhiteSpace(message.TextBody))
        {
            bodyBuilder.AppendLine(message.TextBody.Trim());
        }

        if (!string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            // Use memory-safe fast stripping instead of full stateful browser engine parsers.
            var cleanHtml = StripHtmlFast(message.HtmlBody);
            // Treats the HTML body as a copy of the plain body when its first 32 stripped
            // characters (or fewer if it is shorter) already appear in the plain text, ignoring
            // case. Only a prefix is compared, so an HTML body that opens the same way but differs
            // later is dropped as well.
            if (!string.IsNullOrWhiteSpace(cleanHtml) && (bodyBuilder.Length == 0 || !bodyBuilder.ToString().Contains(cleanHtml[..Math.Min(32, cleanHtml.Length)], StringComparison.OrdinalIgnoreCase)))
            {
                if (bodyBuilder.Length > 0)
                {
                    bodyBuilder.AppendLine();
                }
                bodyBuilder.AppendLine(cleanHtml);
            }
        }

        // 2. Extract and parse attachments (on-the-fly, memory protected block-streaming)
        var attachments = new List<ExtractedAttachmentText>();
        string? mailLevelZugferdXml = null;

        // Per-message extraction budget. Decremented as attachments are processed; once either
        // side hits zero, remaining attachments are still hashed (cheap) but not extracted for FTS.
        var budget = new ExtractionBudget();

        foreach (var part in message.BodyParts.OfType<MimePart>())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // && binds tighter than ||, so a text/plain or text/html part counts as an attachment
            // when it has a file name, even without an attachment disposition.
            var isAttachment = part.IsAttachment
                || part.ContentType.IsMimeType("text", "plain") && string.IsNullOrEmpty(part.FileName) == false
                || part.ContentType.IsMimeType("text", "html") && string.IsNullOrEmpty(part.FileName) == false;

            // Skip main body string parts (processed above)
            if (!isAttachment && (part.ContentType.IsMimeType("text", "plain") || part.ContentType.IsMimeType("text", "html")) && string.IsNullOrEmpty(part.FileName))
            {
                continue;
            }

            if (part.Content is null)
            {
                continue;
            }

            // Falls back to the Content-Type name parameter, then to a fixed name, so ext and the
            // record always have a value.
            var fileName = part.FileName ?? part.ContentType.Name ?? "attachment.bin";
            var mimeType = part.ContentType.MimeType.ToLowerInvariant();
            var ext = Path.GetExtension(fileName).ToLowerInvariant();

            var wantsTextExtraction = ext is ".pdf" or ".odt" or ".txt" or ".ods" or ".odp" or ".xml" or ".htm" or ".csv" or ".log"
                                      or ".docx" or ".xlsx" or ".pptx" or ".html" or ".json" or ".md"
                                      || mimeType is "application/pdf" or "application/xml" or "text/xml" or "text/html";

            // Opaque binary payloads (images, encrypted archives, smime blobs, …): hash the
            // stream WITHOUT buffering it in RAM.
            if (!wantsTextExtraction && !mimeType.Contains("openxmlformats-officedocument", StringComparison.Ordinal)
                && !mimeType.StartsWith("application/vnd.oasis.opendocument", StringComparison.Ordinal)
                && !mimeType.StartsWith("text/", StringComparison.Ordinal))
            {
                (var sizeBytes, var sha256) = await HashBoundedWithoutBufferingAsync(part.Content, MaxAttachmentBytesForIndexing, cancellationToken).ConfigureAwait(false);
                // Empty opaque parts produce no attachment entry.
                if (sizeBytes > 0)
                {
                    // An image must be at least 4 KiB to be flagged for OCR. Smaller images are
                    // still listed, with empty text.
                    var requiresOcr = IsImageForOcr(ext, mimeType) && sizeBytes >= MinImageBytesForOcr;
                    attachments.Add(new ExtractedAttachmentText(fileName, mimeType, sha256, string.Empty, requiresOcr, null));
                }

                continue;
            }

            using var ms = new MemoryStream();
            await CopyBoundedAsync(part.Content, ms, MaxAttachmentBytesForIndexing, cancellationToken).ConfigureAwait(false);

            var bytes = ms.ToArray();
            // Parts that decode to zero bytes are left out entirely, so they get no hash record.
            if (bytes.Length == 0)
            {
                continue;
            }

            var sha256Hash = Convert.ToHexStringLower(SHA256.HashData(bytes));

            var extractedText = string.Empty;
            var requiresAsyncOcr = false;
            string? eInvoiceXml = null;

            // Per-part cap is the smaller of the 2 M attachment cap and what is left of the
            // message budget, floored at 0. Example: after two 2 M-char attachments the 4 M budget
            // is 0, so a third gets 0 chars and only its hash and e-invoice XML are kept.
            var textCharsPerAttachment = (int)Math.Min(MaxTextCharsPerAttachment, Math.Max(0, budget.TextChars));

            if (ext == ".pdf" || mimeType == "application/pdf")
            {
                (extractedText, requiresAsyncOcr, eInvoiceXml) = ExtractPdf(bytes, textCharsPerAttachment);
            }
            else if (ext is ".docx" or ".xlsx" or ".pptx" || mimeType.Contains("openxmlformats-officedocument", StringComparison.Ordinal))
            {
                extractedText = ExtractOpenXml(bytes, ext, mimeType, textCharsPerAttachment, budget);
            }
            else if (ext is ".odt" or ".ods" or ".odp" || mimeType.StartsWith("application/vnd.oasis.opendocument", StringComparison.Ordinal))
            {
                extractedText = ExtractOpenDocument(bytes, textCharsPerAttachment, budget);
            }
            else if (ext == ".xml" || mimeType == "application/xml" || mimeType == "text/xml")
            {
                var xmlRaw = DecodeUtf8OrLatin1(bytes);
                if (IsEInvoiceXml(fileName, xmlRaw))
                {
                    eInvoiceXml = xmlRaw;
                }

                extractedText = ExtractXmlReadableText(xmlRaw, textCharsPerAttachment);
            }
            else if (ext is ".html" or ".htm" || mimeType == "text/html")
            {
                var htmlRaw = DecodeUtf8OrLatin1(bytes);
                // HTML attachments are not charged against the ZIP budget. Their text is bounded
                // by the clip below.
                extractedText = StripHtmlFast(htmlRaw);
            }
            else if (ext is ".txt" or ".csv" or ".md" or ".json" or ".log" || mimeType.StartsWith("text/", StringComparison.Ordinal))
            {
                extractedText = DecodeUtf8OrLatin1(bytes);
            }

            extractedText = Clip(extractedText.Trim(), textCharsPerAttachment);
            // Charged after clipping, so the budget falls by what is actually stored, never by
            // what the extractor produced.
            budget.TextChars -= extractedText.Length;

            // Only the first e-invoice XML found in a message becomes the mail-level payload;
            // later ones remain on their own attachments.
            if (mailLevelZugferdXml is null && eInvoiceXml is not null)
            {
                mailLevelZugferdXml = eInvoiceXml;
            }

            attachments.Add(new ExtractedAttachmentText(fileName, mimeType, sha256Hash, extractedText, requiresAsyncOcr, eInvoiceXml));
        }

        var needsOcr = attachments.Any(a => a.RequiresAsyncOcr);

        return new ExtractedMailContent(
            from,
            to,
            cc,
            subject,
            messageId,
            dateUtc,
            bodyBuilder.ToString().Trim(),
            attachments,
            needsOcr,
            mailLevelZugferdXml);
    }

    /// <summary>
    /// A negative maxChars is treated as 0 when the text is longer, which yields an empty string.
    /// </summary>
    private static string Clip(string text, int maxChars) =>
        text.Length > maxChars ? text[..Math.Max(0, maxChars)] : text;

    /// <summary>Per-message budget shared across every attachment part of one <see cref="ExtractStage1Async"/> run.</summary>
    private sealed class ExtractionBudget
    {
        /// <summary>
        /// Mutable fields let every extractor called for one message draw down the same totals.
        /// </summary>
        public long TextChars = MaxTextCharsPerMessage;
        public long ZipBytes = MaxZipExpandedBytesPerMessage;
    }

    // ------------------------------------------------------------------------
    // Extraction stages
    // ------------------------------------------------------------------------

    private (string Text, bool RequiresOcr, string? EInvoiceXml) ExtractPdf(byte[] pdfBytes, int maxChars = MaxTextCharsPerAttachment)
    {
        var embeddedXml = TryExtractEmbeddedInvoiceXmlFromPdfBytes(pdfBytes);

        // The embedded invoice XML is scanned before this check so it is still returned when the
        // text budget is already used up.
        if (maxChars <= 0)
        {
            return (string.Empty, false, embeddedXml);
        }

        try
        {
            using var document = PdfDocument.Open(pdfBytes);
            // A PDF with no pages returns no text and is not flagged for OCR.
            if (document.NumberOfPages == 0)
            {
                return (string.Empty, false, embeddedXml);
            }

            var sb = new StringBuilder();
            var totalNonWhitespaceChars = 0;
            var pagesProcessed = 0;

            foreach (var page in document.GetPages())
            {
                // Checked before each page, so the last page can push the text past maxChars.
                // Pages after 2000 are never read.
                if (sb.Length >= maxChars || pagesProcessed >= MaxPdfPagesForIndexing)
                {
                    break;
                }

                pagesProcessed++;

                var pageText = page.Text;
                if (!string.IsNullOrWhiteSpace(pageText))
                {
                    sb.AppendLine(pageText);
                    foreach (char c in pageText)
                    {
                        if (!char.IsWhiteSpace(c))
                        {
                            totalNonWhitespaceChars++;
                        }
                    }
                }
            }

            if (embeddedXml is not null)
            {
                // Uses the full attachment cap rather than maxChars. The caller clips the combined
                // text to the per-part cap afterwards.
                var xmlText = ExtractXmlReadableText(embeddedXml, MaxTextCharsPerAttachment);
                if (!string.IsNullOrWhiteSpace(xmlText))
                {
                    sb.AppendLine(xmlText);
                }
            }

            // Non-whitespace characters per processed page. Example: 3 pages with 60 characters
            // give 20, which is under 25, so the PDF is flagged for OCR. NumberOfPages of 0
            // returns earlier, and Max(1, ...) keeps the divisor above zero.
            var avgCharsPerPage = totalNonWhitespaceChars / Math.Max(1, pagesProcessed);
            var requiresOcr = avgCharsPerPage < 25;

            return (sb.ToString(), requiresOcr, embeddedXml);
        }
        catch (Exception ex) /* extraction/OCR/archive parsing is best-effort and must never fail the bounded import path; recorded for visibility */
        {
            _exceptions.Record(ex, "DocumentExtractor", "ExtractPdf");
            // The scan is repeated because the exception may have come before embeddedXml was
            // assigned. Any text returned here is still clipped by the caller.
            var fallback = TryExtractEmbeddedInvoiceXmlFromPdfBytes(pdfBytes);
            return (fallback != null ? ExtractXmlReadableText(fallback, MaxTextCharsPerAttachment) : string.Empty, false, fallback);
        }
    }

    /// <summary>
    /// Scans raw PDF bytes for an embedded ZUGFeRD/Factur-X `CrossIndustryInvoice` XML payload.
    /// </summary>
    private static string? TryExtractEmbeddedInvoiceXmlFromPdfBytes(byte[] pdfBytes)
    {
        ReadOnlySpan<byte> startMarker = "<rsm:CrossIndustryInvoice"u8;
        ReadOnlySpan<byte> endMarker = "</rsm:CrossIndustryInvoice>"u8;

        var startIdx = pdfBytes.AsSpan().IndexOf(startMarker);
        if (startIdx >= 0)
        {
            // endIdx is relative to startIdx, so endIdx plus the end-marker length is the byte
            // count from the start marker to the end of the closing tag. A value of 0 cannot
            // occur, because the start marker occupies that position.
            var endIdx = pdfBytes.AsSpan(startIdx).IndexOf(endMarker);
            if (endIdx > 0)
            {
                // The byte range is always decoded as UTF-8, whatever encoding the XML declares.
                return Encoding.UTF8.GetString(pdfBytes, startIdx, endIdx + endMarker.Length);
            }
        }

        return null;
    }

    /// <summary>
    /// Memory-safe OOXML zip extraction. Reads only needed XML parts, each wrapped in
    /// <see cref="MaxBytesReadStream"/> (bounds actual decompressed bytes against the per-message
    /// ZIP budget) and parses them using non-buffering streaming <see cref="XmlReader"/> with
    /// <see cref="SafeXmlSettings"/> (DTD/external entities disabled).
    /// </summary>
    private string ExtractOpenXml(byte[] zipBytes, string ext, string mimeType, int maxChars, ExtractionBudget budget)
    {
        try
        {
            using var ms = new MemoryStream(zipBytes, writable: false);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
            var sb = new StringBuilder();

            // Each archive may expand to 64 MiB at most, and never to more than the message has
            // left. Example: with 100 MiB left the container gets 64 MiB; with 10 MiB left it gets
            // 10.
            var containerBudget = Math.Min(MaxZipExpandedBytes, budget.ZipBytes);

            foreach (var entry in zip.Entries)
            {
                var fullName = entry.FullName.Replace('\\', '/');

                var isTextPart = fullName.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase)
                                || fullName.Equals("xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase)
                                || fullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase) && fullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                                || fullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && fullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

                if (!isTextPart)
                {
                    continue;
                }

                // Stop reading the archive once the budget or the text cap is used up, or when the
                // declared uncompressed size alone would blow the remaining per-archive budget.
                if (containerBudget <= 0 || entry.Length > containerBudget || sb.Length >= maxChars)
                {
                    break;
                }

                using var entryStream = new MaxBytesReadStream(entry.Open(), containerBudget);
                try
                {
                    AppendXmlElementText(entryStream, sb, maxChars);
                }
                finally
                {
                    // Runs in finally, so bytes read before a parse failure are still charged to
                    // both the container budget and the message budget.
                    containerBudget -= entryStream.Position;
                    budget.ZipBytes -= entryStream.Position;
                }

                // A line break between parts keeps text from adjacent sheets or slides from
                // running together.
                sb.AppendLine();
            }

            return sb.ToString();
        }
        catch (Exception ex) /* extraction/OCR/archive parsing is best-effort and must never fail the bounded import path; recorded for visibility */
        {
            _exceptions.Record(ex, "DocumentExtractor", "ExtractOpenXml");
            return string.Empty;
        }
    }

    private string ExtractOpenDocument(byte[] zipBytes, int maxChars, ExtractionBudget budget)
    {
        try
        {
            using var ms = new MemoryStream(zipBytes, writable: false);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
            // content.xml is the only part read. Styles, metadata and embedded objects are never
            // decompressed.
            var contentEntry = zip.GetEntry("content.xml");

            var containerBudget = Math.Min(MaxZipExpandedBytes, budget.ZipBytes);

            if (contentEntry is null || containerBudget <= 0 || contentEntry.Length > containerBudget)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            using var entryStream = new MaxBytesReadStream(contentEntry.Open(), containerBudget);
            try
            {
                AppendXmlElementText(entryStream, sb, maxChars);
            }
            finally
            {
                // Only the message budget is charged here, because just one entry is read from
                // this container.
                budget.ZipBytes -= entryStream.Position;
            }

            return sb.ToString();
        }
        catch (Exception ex) /* extraction/OCR/archive parsing is best-effort and must never fail the bounded import path; recorded for visibility */
        {
            _exceptions.Record(ex, "DocumentExtractor", "ExtractOpenDocument");
            return string.Empty;
        }
    }

    /// <summary>Extracts clean readable text from XML character data using a managed <see cref="XmlReader"/>.</summary>
    private static string ExtractXmlReadableText(string xml, int maxChars = MaxTextCharsPerAttachment)
    {
        try
        {
            var sb = new StringBuilder();
            using var reader = new StringReader(xml);
            using var xmlReader = XmlReader.Create(reader, SafeXmlSettings());

            // The length check runs before each node, so the last appended node can push the
            // result past maxChars. Callers clip afterwards.
            while (sb.Length < maxChars && xmlReader.Read())
            {
                if (xmlReader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA)
                {
                    if (!string.IsNullOrWhiteSpace(xmlReader.Value))
                    {
                        sb.Append(xmlReader.Value.Trim()).Append(' ');
                    }
                }
            }

            return sb.ToString();
        }
        catch
        {
            // Malformed XML might contain partial or non-standard syntax — fall back to raw text.
            return xml;
        }
    }

    /// <summary>
    /// Append-only XML text extraction from a raw (non-null) <see cref="Stream"/>. Whitespace
    /// runs are collapsed at the reader level via native `IgnoreWhitespace` semantics, so writes
    /// only happen for actual character data. Never materializes the source stream in memory.
    /// </summary>
    private static void AppendXmlElementText(Stream xmlStream, StringBuilder sb, int maxChars)
    {
        using var xmlReader = XmlReader.Create(xmlStream, SafeXmlSettings());
        while (sb.Length < maxChars && xmlReader.Read())
        {
            if (xmlReader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA)
            {
                if (!string.IsNullOrWhiteSpace(xmlReader.Value))
                {
                    // Values are appended untrimmed, unlike ExtractXmlReadableText, so spacing
                    // inside text runs is kept.
                    sb.Append(xmlReader.Value).Append(' ');
                }

                continue;
            }

            // Line breaks on paragraph/table boundaries to restore basic layout semantics.
            if (xmlReader.NodeType == XmlNodeType.EndElement
                && xmlReader.LocalName is "p" or "row" or "tr" or "br")
            {
                sb.AppendLine();
            }
        }
    }

    /// <summary>
    /// Hardened settings for parsing third-party/untrusted XML from attachments:
    /// DTD processing fully prohibited (no entity expansion, no external resolution). Readers
    /// are additionally bounded by <c>MaxCharactersInDocument</c> and covered upstream by the
    /// per-part and per-message character budgets.
    /// </summary>
    private static XmlReaderSettings SafeXmlSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true,
        MaxCharactersFromEntities = 1024,
        MaxCharactersInDocument = MaxZipExpandedBytes,
    };

    /// <summary>Recognizes both embedded ZUGFeRD/Factur-X XML and standalone e-invoice XML payloads.</summary>
    private static bool IsEInvoiceXml(string fileName, string xml)
    {
        var lowerName = fileName.ToLowerInvariant();
        // A recognised file name alone is enough. The content is not checked in that case.
        if (lowerName is "factur-x.xml" or "zugferd-invoice.xml" or "xrechnung.xml")
        {
            return true;
        }

        return xml.Contains("CrossIndustryInvoice", StringComparison.OrdinalIgnoreCase)
               || xml.Contains("urn:cen.eu:en16931", StringComparison.OrdinalIgnoreCase)
               || xml.Contains("urn:oasis:names:specification:ubl:schema:xsd:Invoice-2", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsImageForOcr(string ext, string mimeType) =>
        mimeType is "image/png" or "image/jpeg" or "image/tiff" or "image/webp" or "image/bmp"
        || ext is ".png" or ".jpg" or ".jpeg" or ".tiff" or ".tif" or ".webp" or ".bmp";

    private static string DecodeUtf8OrLatin1(byte[] bytes)
    {
        try
        {
            // Strict UTF-8 throws on the first invalid sequence. Latin-1 maps every byte to a
            // character, so the fallback itself cannot fail.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Provider-free e-invoice recognition entry point: returns the embedded XML payload when
    /// <paramref name="fileName"/> / <paramref name="contentType"/> / <paramref name="bytes"/>
    /// identify a ZUGFeRD/Factur-X PDF (embedded `CrossIndustryInvoice` XML), a standalone
    /// e-invoice XML, or `null` for everything else.
    /// </summary>
    public static string? TryExtractEInvoiceXml(string? fileName, string? contentType, byte[] bytes)
    {
        // The null check matters because this public entry point may be called without the
        // caller's own checks.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        var name = fileName ?? string.Empty;
        var ext = Path.GetExtension(name).ToLowerInvariant();
        var mime = (contentType ?? string.Empty).ToLowerInvariant();

        if (ext == ".pdf" || mime == "application/pdf")
        {
            return TryExtractEmbeddedInvoiceXmlFromPdfBytes(bytes);
        }

        if (ext == ".xml" || mime is "application/xml" or "text/xml")
        {
            var xml = DecodeUtf8OrLatin1(bytes);
            // Returns the whole decoded document, not just an invoice fragment.
            return IsEInvoiceXml(name, xml) ? xml : null;
        }

        return null;
    }

    /// <summary>
    /// Hashes exactly up to <paramref name="maxBytes"/> decoded attachment bytes while streaming the
    /// content (never shares one buffer between hashing and text extraction — see
    /// <see cref="CopyBoundedAsync"/> for the buffered extraction path and its per-part bound).
    /// </summary>
    [SuppressMessage("Reliability", "CA2012:Use ValueTask correctly", Justification = "Both awaits are synchronous within this method on the dominant path; no task is stored or awaited twice.")]
    private static async Task<(long SizeBytes, string Sha256)> HashBoundedWithoutBufferingAsync(IMimeContent content, int maxBytes, CancellationToken ct)
    {
        await using var rawDecoded = content.Open();
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = ArrayPool<byte>.Shared.Rent(16 * 1024);

        try
        {
            var totalRead = 0L;
            int read;
            // Reading stops at maxBytes, so SizeBytes is at most 32 MiB and the hash covers only
            // that prefix of a larger attachment.
            while (totalRead < maxBytes && (read = await rawDecoded.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, maxBytes - totalRead)), ct).ConfigureAwait(false)) > 0)
            {
                incrementalHash.AppendData(buf, 0, read);
                totalRead += read;
            }

            return (totalRead, Convert.ToHexStringLower(incrementalHash.GetHashAndReset()));
        }
        finally
        {
            // The buffer is returned to the pool uncleared, so its next renter can see old
            // attachment bytes.
            ArrayPool<byte>.Shared.Return(buf, clearArray: false);
        }
    }

    /// <summary>
    /// Copies decoded attachment bytes to <paramref name="destination"/>, bounded at
    /// <paramref name="maxBytes"/> via fixed-size <see cref="ArrayPool{T}"/> chunks — the source
    /// stream is never materialized in full in memory.
    /// </summary>
    private static async Task CopyBoundedAsync(IMimeContent content, MemoryStream destination, int maxBytes, CancellationToken ct)
    {
        await using var rawDecoded = content.Open();
        var buf = ArrayPool<byte>.Shared.Rent(16 * 1024);

        try
        {
            var remaining = maxBytes;
            while (remaining > 0)
            {
                // Bytes past maxBytes are never read. A larger attachment is extracted and hashed
                // from its first 32 MiB only.
                var read = await rawDecoded.ReadAsync(buf.AsMemory(0, Math.Min(buf.Length, remaining)), ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                destination.Write(buf, 0, read);
                remaining -= read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf, clearArray: false);
        }
    }

    /// <summary>
    /// Lightweight memory-safe HTML-to-text conversion that does not instantiate a browser engine tree.
    /// </summary>
    public static string StripHtmlFast(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // The initial capacity is a guess of half the input length; the builder grows if more is
        // needed.
        var sb = new StringBuilder(html.Length / 2);
        var inTag = false;
        var skipBlock = false;

        var tagBuffer = new StringBuilder(16);
        // Starting as true suppresses a leading space before the first visible character.
        var previousWasSpace = true;

        for (var i = 0; i < html.Length; i++)
        {
            var ch = html[i];

            if (ch == '<')
            {
                inTag = true;
                tagBuffer.Clear();
                continue;
            }

            if (inTag)
            {
                if (ch == '>')
                {
                    inTag = false;
                    var tag = tagBuffer.ToString().Trim().ToLowerInvariant();

                    if (tag.StartsWith("script", StringComparison.Ordinal) || tag.StartsWith("style", StringComparison.Ordinal))
                    {
                        // A self-closing "<script/>" or "<style/>" does not start a skipped block,
                        // because nothing would close it.
                        skipBlock = !tag.EndsWith('/');
                    }
                    else if (tag is "/script" or "/style")
                    {
                        skipBlock = false;
                    }
                    else if (tag is "p" or "/p" or "br" or "tr" or "li" or "div" or "br/" or "/tr" or "/div")
                    {
                        // Line breaks are collapsed, so a run of block tags yields at most one
                        // newline.
                        if (!previousWasSpace)
                        {
                            sb.Append('\n');
                            previousWasSpace = true;
                        }
                    }
                }
                else if (tagBuffer.Length < 16 && !char.IsWhiteSpace(ch))
                {
                    tagBuffer.Append(ch);
                }

                continue;
            }

            if (skipBlock)
            {
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (!previousWasSpace)
                {
                    sb.Append(' ');
                    previousWasSpace = true;
                }
            }
            else
            {
                sb.Append(ch);
                previousWasSpace = false;
            }
        }

        // Entities are decoded only after tags are stripped, so "&lt;b&gt;" in the text becomes
        // literal "<b>" and is never parsed as a tag.
        return WebUtility.HtmlDecode(sb.ToString()).Trim();
    }
}
