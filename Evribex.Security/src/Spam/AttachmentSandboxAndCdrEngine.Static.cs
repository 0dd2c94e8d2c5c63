/*
 * Scans email attachments statically and rebuilds risky formats into disarmed copies.
 * InspectMessageAsync reads each attachment's bytes through ExtractPartBytesAsync and passes them
 * to InspectAttachmentAsync. That method sniffs the real type from header bytes, runs file-name
 * checks, and hands off to one format-specific inspector. Each inspector appends to shared
 * findings, URL, indicator and preview lists and sets ref flags. InspectAttachmentAsync may then
 * query a hash-reputation service, and it sums the finding deltas into a verdict. DisarmAttachment
 * is a separate synchronous entry point that rewrites ZIP/OpenXML, PDF or HTML/SVG bytes and lists
 * what it removed; the only shared mutable state is the static hash-verdict cache and its pruning
 * flag.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using UglyToad.PdfPig;

namespace Evribex.Security.Spam;

/// <summary>
/// Advanced attachment sandbox & Content Disarm and Reconstruction (CDR) engine.
/// Performs deep static magic-byte analysis, Unicode bidi-spoofing detection, double-extension tracking,
/// OpenXML macro neutralization, active-script removal, and optional global Malware-Bazaar SHA-256 lookup.
/// </summary>
public static partial class AttachmentSandboxAndCdrEngine
{
    /// <summary>
    /// Upper bound on bytes read from one MIME attachment. ExtractPartBytesAsync stops at this
    /// count, so larger attachments are inspected and hashed only on their first 25 MiB.
    /// </summary>
    private const int MaxInspectBytes = 25 * 1024 * 1024;
    /// <summary>
    /// Counts every archive entry, directory entries included, because the counter is incremented
    /// before the directory skip. Entries after the 80th are not looked at during inspection.
    /// </summary>
    private const int MaxZipEntriesToInspect = 80;
    /// <summary>
    /// Shared decompression budget for one inspection pass. ReadEntryBounded subtracts every byte
    /// it reads from it, and once it reaches zero further reads return empty arrays.
    /// </summary>
    private const long MaxZipExpandedInspectBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Disarm limits are stricter about failure than inspection limits. Crossing any of these
    /// aborts the whole ZIP rebuild through CdrLimitExceededException rather than silently
    /// truncating.
    /// </summary>
    public const int MaxCdrZipEntries = 2_000;
    /// <summary>
    /// Per-entry cap, checked both against the entry's declared length and against the bytes
    /// actually decompressed.
    /// </summary>
    public const long MaxCdrZipEntryBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Running total of decompressed bytes across all kept entries. Dropped entries are skipped
    /// before they are read, so they never count.
    /// </summary>
    public const long MaxCdrZipTotalExpandedBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Checked against the output stream only at the start of each entry, so the final archive can
    /// exceed this by up to one entry's compressed size.
    /// </summary>
    public const long MaxCdrZipOutputBytes = 96L * 1024 * 1024;
    /// <summary>
    /// Measured from the start of TryDisarmZipOrOpenXml and checked once per entry. A single slow
    /// entry can therefore overrun the limit before the abort happens.
    /// </summary>
    public static readonly TimeSpan MaxCdrZipDuration = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Marks a deliberate abort on a size, count or time limit. TryDisarmZipOrOpenXml catches this
    /// type separately so it can record the reason in the removed list, while any other exception
    /// fails the rebuild without a message.
    /// </summary>
    private sealed class CdrLimitExceededException : Exception
    {
        public CdrLimitExceededException(string reason) : base(reason)
        {
        }
    }

    /// <summary>
    /// Known digest compared in two places: in InspectAttachmentAsync against the computed SHA-256,
    /// and in LookupSha256ThreatIntelAsync, where a match short-circuits the network call.
    /// </summary>
    private const string EicarSha256 = "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f";

    /// <summary>
    /// One static client shared by all lookups so connections are pooled. The finite
    /// PooledConnectionLifetime makes pooled connections get recycled, so DNS changes are picked
    /// up. The connect timeout is below the overall timeout, which is in turn slightly above the
    /// 2-second per-call cancellation in LookupSha256ThreatIntelAsync.
    /// </summary>
    private static readonly HttpClient ThreatIntelHttp = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(1.8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    })
    {
        // Whole-request ceiling. The linked token in LookupSha256ThreatIntelAsync normally cancels
        // first, at 2.0 s.
        Timeout = TimeSpan.FromSeconds(2.2),
    };

    /// <summary>
    /// Soft cap. SetHashVerdict prunes only after an insert pushes the count above it, so the
    /// dictionary can briefly hold more entries.
    /// </summary>
    private const int MaxHashVerdictCacheEntries = 16_384;
    /// <summary>
    /// Entries older than this count as stale both when pruning and on lookup.
    /// LookupSha256ThreatIntelAsync repeats the same 12-hour span inline instead of reading this
    /// field.
    /// </summary>
    private static readonly TimeSpan HashVerdictTtl = TimeSpan.FromHours(12);

    /// <summary>
    /// Keyed case-insensitively so upper- and lower-case hex digests share one entry. The value
    /// holds the verdict, an optional family name and the UTC time of caching, which drives both
    /// expiry and oldest-first eviction.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Verdict, string? Family, DateTimeOffset CachedAt)>
        HashVerdictCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pruning guard: 0 when idle, 1 while one thread prunes. It is set with Interlocked.Exchange
    /// and cleared with Volatile.Write.
    /// </summary>
    private static int s_hashCachePruning;

    /// <summary>
    /// Trailing extensions treated as directly runnable. They drive the executable-payload finding,
    /// the second half of double-extension detection, and the removal of archive entries during
    /// disarm.
    /// </summary>
    private static readonly HashSet<string> DangerousExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".scr", ".pif", ".com", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".msi", ".msp", ".cpl", ".reg", ".lnk", ".chm", ".dll", ".sys", ".drv", ".appref-ms", ".application", ".gadget", ".jar", ".py", ".sh",
    };

    /// <summary>
    /// Container formats that get the lower-severity container finding when the outer extension
    /// matches. Inside archives, during double-extension checks and during disarm they are treated
    /// the same as executables.
    /// </summary>
    private static readonly HashSet<string> HighRiskContainerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".iso", ".img", ".vhd", ".vhdx", ".udf", ".cab", ".one", ".onetoc2", ".dmg",
    };

    /// <summary>
    /// Extensions a payload might pose as. A name in this set whose header says executable,
    /// shortcut, disk image, cabinet or script raises the magic-mismatch finding. It is also the
    /// required first half of a double extension.
    /// </summary>
    private static readonly HashSet<string> DecoyDocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".txt", ".csv", ".rtf",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".mp3", ".mp4", ".xml", ".html",
    };

    /// <summary>
    /// All entries are lower-case because InspectMessageAsync lower-cases the subject and body and
    /// then matches with ordinal comparison. An upper-case entry here would never match.
    /// </summary>
    private static readonly string[] PasswordHintKeywords =
    [
        "passwort", "kennwort", "password", "passcode", "zip-passwort", "archiv-passwort", "archive password",
        "pw:", "pass:", "pin:", "code zum öffnen", "code zum oeffnen",
    ];

    /// <summary>
    /// Matched with ordinal comparison against lower-cased PDF page text, so entries must stay
    /// lower-case.
    /// </summary>
    private static readonly string[] PdfPhishingLureKeywords =
    [
        "docusign", "sharepoint", "onedrive", "adobe sign", "dropbox", "wetransfer", "dokument anzeigen", "dokument öffnen",
        "dokument oeffnen", "view document", "review document", "open document", "secure message", "sichere nachricht",
        "rechnung ansehen", "download invoice", "voice message", "sprachnachricht",
    ];

    /// <summary>
    /// Matched case-insensitively against both the attachment name and the stripped HTML text; the
    /// first entry that hits is shown in the finding title.
    /// </summary>
    private static readonly string[] HtmlPhishingLureKeywords =
    [
        "rechnung", "factuur", "invoice", "gutschrift", "mahnung", "zahlung", "beleg", "quittung", "docusign", "sharepoint",
        "onedrive", "adobe sign", "dropbox", "wetransfer", "voicemail", "sprachnachricht", "voice message", "secure message",
        "sichere nachricht", "dokument", "document", "remittance", "payment", "statement",
    ];

    /// <summary>
    /// Each tuple is a case-insensitive substring looked for in the Latin-1 view of macro bytes,
    /// plus its label, severity and score. AnalyzeVbaBinaryStrings adds up the deltas of every
    /// token present and ignores the per-entry severity.
    /// </summary>
    private static readonly (string Token, string Label, string Severity, double Delta)[] SuspiciousVbaIndicators =
    [
        ("AutoOpen", "Automatischer Start beim Öffnen des Dokuments (AutoOpen)", "high", 2.2),
        ("Document_Open", "Automatischer Start beim Öffnen (Document_Open)", "high", 2.2),
        ("Workbook_Open", "Automatischer Start beim Öffnen (Workbook_Open)", "high", 2.2),
        ("AutoExec", "Automatische Makro-Ausführung (AutoExec)", "high", 2.2),
        ("WScript.Shell", "Aufruf der Windows-Kommandozeile (WScript.Shell)", "critical", 3.5),
        ("powershell", "Start von PowerShell aus einem Office-Makro", "critical", 4.0),
        ("cmd.exe", "Start der Eingabeaufforderung (cmd.exe)", "critical", 3.5),
        ("URLDownloadToFile", "Direkter Malware-Nachlader (URLDownloadToFile API)", "critical", 4.2),
        ("XMLHTTP", "Versteckter HTTP-Netzwerkabruf aus Makro (XMLHTTP)", "high", 2.8),
        ("WinHttpRequest", "Versteckter HTTP-Request aus Makro (WinHttpRequest)", "high", 2.8),
        ("ADODB.Stream", "Binärdatei-Schreibzugriff auf Festplatte (ADODB.Stream)", "high", 2.8),
        ("CreateObject", "Dynamische COM-Objekterzeugung (CreateObject)", "warning", 1.4),
        ("CallByName", "Verschleierter Funktionsaufruf (CallByName)", "warning", 1.6),
        ("Environ(", "Auslesen von System-Umgebungsvariablen (Environ)", "warning", 1.2),
    ];

    /// <summary>
    /// Stores a verdict, then keeps the cache near its cap. The write always happens first; pruning
    /// runs only when the count exceeds MaxHashVerdictCacheEntries and no other thread is already
    /// pruning.
    /// </summary>
    private static void SetHashVerdict(string sha256Hex, string verdict, string? family)
    {
        // A single timestamp serves both as the new entry's time and as the reference for the
        // staleness test during pruning.
        var now = DateTimeOffset.UtcNow;
        HashVerdictCache[sha256Hex] = (verdict, family, now);

        // Common path: the cache is under its cap, so nothing else is done.
        if (HashVerdictCache.Count <= MaxHashVerdictCacheEntries)
        {
            return;
        }

        // Exchange returns the previous value. A non-zero result means another thread holds the
        // prune, so this caller leaves rather than waiting.
        if (Interlocked.Exchange(ref s_hashCachePruning, 1) != 0)
        {
            return;
        }

        try
        {
            // ConcurrentDictionary allows enumeration while other threads add or remove entries,
            // so removing during this loop does not throw.
            foreach (var kv in HashVerdictCache)
            {
                if (now - kv.Value.CachedAt >= HashVerdictTtl)
                {
                    HashVerdictCache.TryRemove(kv.Key, out _);
                }
            }

            // Removing expired entries may not be enough if most entries are recent; in that case
            // the oldest entries go next.
            if (HashVerdictCache.Count > MaxHashVerdictCacheEntries)
            {
                // Trims down to 4096 below the cap. Example: with 16,400 entries, 16,400 − (16,384
                // − 4,096) = 4,112 of the oldest are removed, leaving 12,288.
                var evictCount = HashVerdictCache.Count - (MaxHashVerdictCacheEntries - 4096);
                foreach (var kv in HashVerdictCache.OrderBy(x => x.Value.CachedAt).Take(evictCount))
                {
                    HashVerdictCache.TryRemove(kv.Key, out _);
                }
            }
        }
        finally
        {
            // Runs in finally so an exception while pruning cannot leave the flag at 1, which
            // would turn off pruning for good.
            Volatile.Write(ref s_hashCachePruning, 0);
        }
    }

    /// <summary>
    /// Sanitizes and scans all file attachments in a MIME message concurrently.
    /// </summary>
    public static async Task<(IReadOnlyList<SpamRuleHit> Hits, IReadOnlyList<AttachmentSandboxReport> Reports)> InspectMessageAsync(
        MimeMessage message, string plainBodyText, EffectiveActiveDefensePolicy policy, bool isKnownCorrespondent = false, CancellationToken ct = default)
    {
        // Attachments are processed one after another in MIME order. hits collects only
        // positive-delta findings for spam scoring, while reports keeps one full report per
        // non-empty attachment.
        var hits = new List<SpamRuleHit>();
        var reports = new List<AttachmentSandboxReport>();

        // With the policy switch off, empty lists are returned and no attachment is read.
        if (!policy.AttachmentSandboxAndGuard)
        {
            return (hits, reports);
        }

        // Subject and body are joined and lower-cased once. PasswordHintKeywords is lower-case, so
        // ordinal Contains then behaves case-insensitively. A null subject or body becomes an
        // empty string.
        var combinedContextText = ((message.Subject ?? string.Empty) + "\n" + (plainBodyText ?? string.Empty)).ToLowerInvariant();
        // A single flag computed for the whole message and passed to every attachment. An
        // encrypted archive is judged more harshly when any password hint appears anywhere in the
        // subject or body.
        var bodyMentionsPassword = PasswordHintKeywords.Any(k => combinedContextText.Contains(k, StringComparison.Ordinal));

        // Zero-based position in message.Attachments. It advances for skipped empty parts too, so
        // a report's Index always matches the attachment's position and not its position among the
        // reports.
        int idx = 0;
        foreach (var attachment in message.Attachments)
        {
            // Cancellation is checked before each attachment. An attachment already in progress
            // runs until its own awaits observe the token.
            ct.ThrowIfCancellationRequested();
            
            // Name fallback order: Content-Disposition filename, then Content-Type name, then a
            // synthetic one-based name such as "attachment-3" for the third attachment.
            var fileName = attachment.ContentDisposition?.FileName
                           ?? attachment.ContentType.Name
                           ?? $"attachment-{idx + 1}";
            var declaredMime = attachment.ContentType.MimeType ?? "application/octet-stream";

            // Reads at most MaxInspectBytes, so the hash and all later analysis cover only that
            // prefix of a larger attachment.
            var rawBytes = await ExtractPartBytesAsync(attachment, MaxInspectBytes, ct).ConfigureAwait(false);
            // Empty results come from zero-length parts and from entity kinds
            // ExtractPartBytesAsync does not read. They produce neither a report nor hits.
            if (rawBytes.Length == 0)
            {
                idx++;
                continue;
            }

            // Policy switches are mapped onto the per-attachment options: hash lookup and deep
            // macro/PDF inspection each follow their own flag.
            var report = await InspectAttachmentAsync(idx, fileName, declaredMime, rawBytes, bodyMentionsPassword, policy.AttachmentCloudHashLookup, policy.AttachmentDeepMacroAndPdfInspection, isKnownCorrespondent, ct).ConfigureAwait(false);
            reports.Add(report);

            foreach (var finding in report.Findings)
            {
                // Zero or negative deltas are never produced by the shown findings, but the guard
                // keeps them out of the spam score. The file name is prefixed so a hit can be
                // traced to its attachment.
                if (finding.ScoreDelta > 0)
                {
                    hits.Add(new SpamRuleHit(finding.Code, finding.ScoreDelta, fileName + ": " + finding.Title));
                }
            }

            idx++;
        }

        return (hits, reports);
    }

    /// <summary>
    /// Executes advanced static forensic inspection on raw attachment bytes.
    /// </summary>
    public static async Task<AttachmentSandboxReport> InspectAttachmentAsync(
        int index,
        string fileName,
        string declaredContentType,
        byte[] rawBytes,
        bool bodyMentionsPassword = false,
        bool enableCloudHashLookup = true,
        bool enableDeepInspection = true,
        bool isKnownCorrespondent = false,
        CancellationToken ct = default)
    {
        // Builds one attachment report in a fixed order: name checks, header-versus-extension
        // checks, deep format inspection, entropy, optional cloud hash lookup, then scoring. The
        // lists and StringBuilder created here are shared with the inspectors, which append to
        // them. The verdict reads everything they added, so inspection has to finish before
        // scoring.
        var findings = new List<AttachmentSecurityFinding>();
        var archiveEntries = new List<string>();
        var extractedUrls = new List<string>();
        var behavioralIndicators = new List<string>();
        var previewBuilder = new StringBuilder();

        // A null name becomes "attachment.bin". Trimming removes surrounding whitespace but keeps
        // inner padding, so HasSuspiciousWhitespacePadding still sees it.
        var cleanName = (fileName ?? "attachment.bin").Trim();
        // Lower-cased extension with its leading dot, or empty when there is none. Every extension
        // comparison below relies on that exact form.
        var ext = GetSafeExtension(cleanName);
        // Lower-case hex digest of the bytes actually read, possibly truncated at MaxInspectBytes.
        // It is used both for the EICAR comparison and as the cache and lookup key.
        var sha256Hex = Convert.ToHexStringLower(SHA256.HashData(rawBytes));
        // Computed on at most the first 256 KiB, giving a value from 0 to 8 bits per byte.
        var entropy = ComputeShannonEntropy(rawBytes);

        // 1. Magic Byte Analysis & Disguise Detection
        var (detectedType, detectedMime, magicCategory) = DetectMagicFileType(rawBytes, ext, declaredContentType);
        // Set only by the decoy-masquerade test below. The report's MagicMismatch is therefore
        // true only when a document-style extension hides an executable-class header.
        var magicMismatch = false;
        var isEncryptedArchive = false;
        var hasMacrosOrActive = false;

        // 2. Unicode Bidi RTLO (Right-to-Left Override) and Whitespace Spoofing
        if (ContainsRtloOrBidiControl(cleanName))
        {
            // Any single bidi control character in the name is enough, because the finding is
            // critical at 7.5 and so by itself makes the verdict "dangerous".
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_RTLO_SPOOF", "critical", 7.5,
                "Unicode Right-to-Left-Override (RTLO) Dateinamen-Tarnung",
                "Der Dateiname enthält unsichtbare Bidi-Steuerzeichen (z. B. U+202E), um eine ausführbare Dateiendung rückwärts als harmloses Dokument darzustellen."));
            behavioralIndicators.Add("Dateinamen-Täuschung über Unicode U+202E Right-to-Left-Override");
        }

        // Five consecutive spaces or one tab anywhere in the name trigger this, even without an
        // executable extension.
        if (HasSuspiciousWhitespacePadding(cleanName))
        {
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_WHITESPACE_SPOOF", "high", 5.5,
                "Dateinamen-Tarnung durch Leerzeichen-Padding",
                "Der Dateiname nutzt lange Leerzeichen-Folgen vor der eigentlichen Dateiendung, um die wahre Endung in E-Mail-Clients abzuschneiden."));
        }

        // 3. Double Extension Deception
        if (TryDetectDoubleExtension(cleanName, out var decoyExt, out var realExecExt))
        {
            // Example: "invoice.pdf.exe" gives decoyExt ".pdf" and realExecExt ".exe", and the
            // title shows ".pdf.exe".
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_DOUBLE_EXTENSION", "critical", 6.8,
                $"Täuschende Doppel-Dateiendung ({decoyExt}{realExecExt})",
                $"Die Datei gibt sich als '{decoyExt}' aus, endet aber tatsächlich auf die ausführbare Endung '{realExecExt}'."));
            behavioralIndicators.Add($"Doppel-Endung erkannt: Tarnung als {decoyExt}, Ausführung als {realExecExt}");
        }

        // 4. Magic Byte vs Declared Extension Mismatch
        // Detect mismatch if a permissive document/media container (e.g. .pdf, .doc, .jpg) contains executable magic bytes (e.g. MZ, ELF)
        bool isDecoyMasqueradingAsExecutable = DecoyDocumentExtensions.Contains(ext) &&
                                               (magicCategory == "executable" || magicCategory == "shortcut" ||
                                                magicCategory == "disk-image" || magicCategory == "cabinet" || magicCategory == "script");

        // The extension must be in the decoy list and the header category must be an active or
        // container type. A .exe whose header matches MZ does not set this, because .exe is not a
        // decoy extension.
        if (isDecoyMasqueradingAsExecutable)
        {
            magicMismatch = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_MAGIC_MISMATCH", "critical", 8.0,
                $"Magic-Byte-Manipulation: '{ext}' ist in Wahrheit {detectedType}",
                $"Die Dateiendung lautet '{ext}', der binäre Datei-Header entspricht jedoch '{detectedType}' ({detectedMime})."));
            behavioralIndicators.Add($"Header-Spoofing: Dateiendung {ext} vs. echter Header {detectedType}");
        }

        // 5. Active Payload Formats Classification
        if (DangerousExecutableExtensions.Contains(ext) || magicCategory == "executable" || magicCategory == "shortcut")
        {
            // Fires on either the name or the header, so a renamed PE with an unknown extension
            // still lands here. The else-if keeps one attachment from getting both this and the
            // container finding.
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_EXECUTABLE_PAYLOAD", "critical", 6.8,
                $"Ausführbarer Programm- oder Skript-Anhang ({detectedType})",
                "Direkt ausführbare Programme, Skripte und Windows-Verknüpfungen (.lnk) sind der häufigste Erstvektor für Ransomware und Trojaner."));
        }
        else if (HighRiskContainerExtensions.Contains(ext) || magicCategory == "disk-image" || magicCategory == "cabinet" || magicCategory == "onenote")
        {
            // OneNote is recognised only by its header here, because .one in
            // HighRiskContainerExtensions already covers the name.
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_DISK_IMAGE_OR_CONTAINER", "high", 4.4,
                $"Hochrisiko-Containerformat ({detectedType})",
                "Disk-Images (.iso/.vhd), Cabinet-Archive (.cab) und OneNote-Container (.one) werden häufig genutzt, um Mark-of-the-Web (MotW) Schutzmechanismen zu umgehen."));
        }

        // 6. Standard EICAR Antimalware Signatures
        if (sha256Hex.Equals(EicarSha256, StringComparison.OrdinalIgnoreCase) || ContainsEicarSignature(rawBytes))
        {
            // Two checks: the digest of the whole file, or the literal test string inside files of
            // at most 4096 bytes, which ContainsEicarSignature enforces. The 12.0 delta and
            // critical severity force a "dangerous" verdict.
            findings.Add(new AttachmentSecurityFinding(
                "SANDBOX_EICAR_TEST_SIGNATURE", "critical", 12.0,
                "EICAR-Standard-Malware-Testsignatur erkannt",
                "Die Datei enthält das offizielle EICAR-Antivirus-/Sandbox-Testmuster."));
            behavioralIndicators.Add("EICAR-Testsignatur verifiziert");
        }

        // 7. Deep Container & Active Content Parsing
        try
        {
            // When deep inspection is off, none of the inspectors run, so hasMacrosOrActive stays
            // false and the "disarmable" verdict cannot be reached.
            if (enableDeepInspection)
            {
                // The branches are exclusive and checked in this order, so the first match
                // decides. A ZIP header with any extension goes to the ZIP inspector even if the
                // name says .pdf.
                if (magicCategory == "zip" || ext == ".zip" || ext == ".docx" || ext == ".docm" || ext == ".dotm" || ext == ".xlsx" || ext == ".xlsm" || ext == ".pptx" || ext == ".pptm")
            {
                InspectZipOrOpenXmlContainer(rawBytes, ext, bodyMentionsPassword, findings, archiveEntries, extractedUrls, behavioralIndicators, previewBuilder, ref isEncryptedArchive, ref hasMacrosOrActive);
            }
            else if (magicCategory == "ole2" || ext == ".doc" || ext == ".xls" || ext == ".ppt" || ext == ".msg")
            {
                // The OLE2 branch covers binary Office files and .msg; only VBA markers and
                // printable strings are examined.
                InspectOle2Container(rawBytes, findings, extractedUrls, behavioralIndicators, previewBuilder, ref hasMacrosOrActive);
            }
            else if (magicCategory == "rtf" || ext == ".rtf")
            {
                // RTF gets neither a text preview nor cloud-lookup eligibility from its category
                // alone; only findings can trigger the lookup.
                InspectRtfDocument(rawBytes, findings, extractedUrls, behavioralIndicators, previewBuilder, ref hasMacrosOrActive);
            }
            else if (magicCategory == "pdf" || ext == ".pdf")
            {
                // isKnownCorrespondent turns off the single-page phishing-lure heuristic inside
                // the PDF inspector.
                InspectPdfDocument(rawBytes, isKnownCorrespondent, findings, extractedUrls, behavioralIndicators, previewBuilder, ref hasMacrosOrActive);
            }
            else if (magicCategory == "html" || magicCategory == "svg" || ext == ".html" || ext == ".htm" || ext == ".shtml" || ext == ".xhtml" || ext == ".svg")
            {
                // The name and declared type are passed on for the lure and MIME-disguise
                // heuristics, which run only for unknown senders and non-SVG files.
                InspectHtmlOrSvgAttachment(rawBytes, cleanName, declaredContentType, ext, isKnownCorrespondent, findings, extractedUrls, behavioralIndicators, previewBuilder, ref hasMacrosOrActive);
            }
            else if (magicCategory == "rar" || magicCategory == "7z")
            {
                // RAR and 7z are not unpacked. Their leading bytes are only searched as text for
                // executable-looking extensions.
                InspectRawArchiveHeaders(rawBytes, magicCategory, bodyMentionsPassword, findings, behavioralIndicators, ref isEncryptedArchive);
            }
            else if (ext == ".txt" || ext == ".csv" || ext == ".json" || ext == ".xml" || ext == ".log" || ext == ".md")
            {
                // Plain-text formats only add a preview of their first 12,000 bytes; they produce
                // no findings.
                var textPreview = DecodeBestEffortText(rawBytes, 12000);
                if (!string.IsNullOrWhiteSpace(textPreview))
                {
                    previewBuilder.AppendLine(textPreview.Trim());
                }
            }
            }
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // Only regex timeouts are caught here. Findings the inspector added before the timeout
            // remain in the list, and this warning adds 1.5 to the score.
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_INSPECTION_TIMEOUT", "warning", 1.5,
                "Anhang konnte nicht vollständig analysiert werden",
                "Die Tiefenanalyse wurde wegen ungewöhnlich aufwendiger Inhaltsstrukturen abgebrochen (Zeitlimit)."));
            behavioralIndicators.Add("Tiefenanalyse wegen Zeitlimit abgebrochen");
        }

        // 8. Shannon Entropy High-Compression / Encryption Heuristics
        if (entropy >= 7.35 && rawBytes.Length >= 8192)
        {
            // Both thresholds must hold: entropy at least 7.35 and at least 8192 bytes. Even then
            // only executable or unrecognised binary files are flagged, so compressed archives and
            // images with high entropy are not.
            if (magicCategory == "executable" || magicCategory == "binary")
            {
                // Low severity, 1.8. This finding alone reaches neither the 6.0 "dangerous"
                // threshold nor a critical severity.
                findings.Add(new AttachmentSecurityFinding(
                    "SANDBOX_HIGH_ENTROPY_PACKED", "warning", 1.8,
                    $"Hohe Datei-Entropie ({entropy:F2} Bits/Byte · gepackt/verschlüsselt)",
                    "Sehr hohe Zufallsverteilung deutet auf einen Laufzeit-Packer (z. B. UPX/Themida) oder verschlüsselten Shellcode-Loader hin."));
                behavioralIndicators.Add($"Hohe Shannon-Entropie ({entropy:F2} / 8.00) deutet auf gepackten/chiffrierten Payload hin");
            }
        }

        // 9. Global Cloud Threat Intelligence Hash Verification (Malware-Bazaar API fast-fail 2.2s)
        string? cloudVerdict = null;
        string? threatFamily = null;
        // The lookup runs when any finding exists or when the header category is one of the listed
        // risky types. Clean images, HTML without findings and plain text never leave the host.
        if (enableCloudHashLookup && (findings.Count > 0 || magicCategory == "executable" || magicCategory == "disk-image" || magicCategory == "zip" || magicCategory == "pdf" || magicCategory == "rar" || magicCategory == "ole2" || magicCategory == "7z" || magicCategory == "shortcut"))
        {
            // Never throws for network problems: failures come back as "clean", so an unreachable
            // service cannot block inspection.
            var sandboxCloud = await LookupSha256ThreatIntelAsync(sha256Hex, ct).ConfigureAwait(false);
            cloudVerdict = sandboxCloud.Verdict;
            threatFamily = sandboxCloud.Family;

            // Only an explicit "malicious" verdict adds a finding; "clean" changes nothing except
            // the report's CloudHashVerdict.
            if (string.Equals(cloudVerdict, "malicious", StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new AttachmentSecurityFinding(
                    "SANDBOX_HASH_KNOWN_MALWARE", "critical", 12.0,
                    $"Bekannte Malware laut SHA-256 Threat-Intelligence ({threatFamily ?? "MalwareBazaar"})",
                    $"Der kryptografische SHA-256-Fingerabdruck ({sha256Hex.Substring(0, 16)}...) ist in globalen Malware-Datenbanken als '{threatFamily ?? "Malware"}' gelistet."));
                behavioralIndicators.Add($"Globaler Threat-Intel-Treffer: {threatFamily ?? "Bekannte Malware"}");
            }
        }

        // 10. Aggregate Security Score and policy verdict
        var totalScore = Math.Round(findings.Sum(f => f.ScoreDelta), 2);
        
        // CDR Remediation support checks
        var supportsCdr = SupportsCdrDisarm(ext, magicCategory, isEncryptedArchive);
        
        // Verdict precedence: dangerous beats disarmable, which beats suspicious, which beats
        // clean. Example: a .docm with only the VBA-project finding (high, 3.8) and no other
        // finding is not dangerous; its macros set hasMacrosOrActive and CDR supports .docm, so it
        // becomes "disarmable".
        string verdict;
        string verdictShort;

        // One critical finding is enough regardless of score, and several non-critical findings
        // are enough once their sum reaches 6.0.
        if (findings.Any(f => f.Severity == "critical") || totalScore >= 6.0)
        {
            verdict = "dangerous";
            verdictShort = findings.FirstOrDefault(f => f.Severity == "critical")?.Title ?? "Gefährlicher Anhang blockiert";
        }
        else if (hasMacrosOrActive && supportsCdr)
        {
            // Reached only with no critical finding and a score below 6.0. Encrypted archives
            // never get here, because SupportsCdrDisarm refuses them.
            verdict = "disarmable";
            verdictShort = "Aktive Inhalte erkannt · CDR-Entschärfung verfügbar";
        }
        else if (findings.Count > 0 || totalScore >= 1.5 || isEncryptedArchive)
        {
            verdict = "suspicious";
            // Encrypted archives get a fixed badge; otherwise the first finding's title is cut to
            // 48 characters plus "...".
            verdictShort = isEncryptedArchive ? "Verschlüsseltes Archiv · Inhalt nicht prüfbar" : (findings[0].Title.Length > 48 ? findings[0].Title.Substring(0, 48) + "..." : findings[0].Title);
        }
        else
        {
            verdict = "clean";
            verdictShort = "Geprüft · Sauber (" + detectedType + ")";
        }

        // The preview is trimmed and then capped at 8000 characters, with a German notice appended
        // when cut.
        var extractedPreview = previewBuilder.ToString().Trim();
        if (extractedPreview.Length > 8000)
        {
            extractedPreview = extractedPreview.Substring(0, 8000) + "\n\n[... Sandbox-Textvorschau nach 8.000 Zeichen gekürzt ...]";
        }

        // List fields are capped: archive entries to 50, URLs to 30 after case-insensitive
        // de-duplication, and indicators to 25. The findings list is passed through uncapped. A
        // skipped or failed cloud lookup is reported as "clean".
        return new AttachmentSandboxReport(
            Index: index,
            FileName: cleanName,
            DeclaredContentType: declaredContentType,
            DetectedFileType: detectedType,
            DetectedMimeType: detectedMime,
            SizeBytes: rawBytes.Length,
            Sha256Hex: sha256Hex,
            ShannonEntropy: Math.Round(entropy, 2),
            Verdict: verdict,
            RiskScore: totalScore,
            SummaryBadge: verdictShort,
            MagicMismatch: magicMismatch,
            IsEncryptedArchive: isEncryptedArchive,
            HasMacrosOrActiveContent: hasMacrosOrActive,
            CanDisarmCdr: supportsCdr,
            CloudHashVerdict: cloudVerdict ?? "clean",
            CloudMalwareFamily: threatFamily,
            Findings: findings,
            ArchiveEntries: archiveEntries.Take(50).ToList(),
            ExtractedUrls: extractedUrls.Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList(),
            BehavioralIndicators: behavioralIndicators.Distinct(StringComparer.OrdinalIgnoreCase).Take(25).ToList(),
            SafeTextPreview: extractedPreview);
    }

    /// <summary>
    /// Tries the ZIP/OpenXML rebuild first, then PDF byte patching, then HTML/SVG sanitizing, and
    /// otherwise returns the input unchanged. The first branch that handles the file returns; a
    /// failed ZIP rebuild falls through to the later checks and, for a real ZIP, to the unchanged
    /// fallback. The removed list carries the abort reason when a limit was hit.
    /// </summary>
    public static CdrDisarmResult DisarmAttachment(string fileName, string contentType, byte[] rawBytes)
    {
        // Same name normalisation as inspection, so the extension and category match what
        // InspectAttachmentAsync saw.
        var cleanName = (fileName ?? "attachment.bin").Trim();
        var ext = GetSafeExtension(cleanName);
        var magicType = DetectMagicFileType(rawBytes, ext, contentType);
        var disarmedRemovedFeatures = new List<string>();

        // 1. OpenXML Remediation (Office Macros, DDE command execution, Remote Template OLE exploits)
        bool isZipOffice = magicType.Category == "zip" || ext == ".docx" || ext == ".docm" || ext == ".dotm" || ext == ".xlsx" || ext == ".xlsm" || ext == ".pptx" || ext == ".pptm" || ext == ".zip";
        // Includes any file with a ZIP header, so a ZIP renamed to .pdf is rebuilt as a ZIP and
        // never reaches the PDF branch.
        if (isZipOffice)
        {
            // Only the Office extensions enable content-type, relationship and DDE rewriting.
            // Other ZIPs instead lose executable and container entries.
            bool isOfficeOpenXml = ext == ".docx" || ext == ".docm" || ext == ".dotm" || ext == ".xlsx" || ext == ".xlsm" || ext == ".pptx" || ext == ".pptm";
            if (TryDisarmZipOrOpenXml(rawBytes, cleanName, ext, contentType, isOfficeOpenXml, disarmedRemovedFeatures, out var cleanZip, out var cleanZipName, out var cleanZipContentType))
            {
                // WasModified reflects whether anything was recorded as removed. The returned
                // bytes are always the recompressed archive, so they differ from the input even
                // when nothing was stripped.
                return new CdrDisarmResult(
                    WasModified: disarmedRemovedFeatures.Count > 0,
                    DisarmedFileName: cleanZipName,
                    DisarmedContentType: cleanZipContentType,
                    DisarmedBytes: cleanZip,
                    RemovedComponents: disarmedRemovedFeatures);
            }
        }

        // 2. PDF Remediation (Strip Active JavaScript, /Launch actions, /OpenAction, embedded feature triggers)
        if (magicType.Category == "pdf" || ext == ".pdf")
        {
            // Works on a copy, so the caller's array is never changed even though the name says in
            // place.
            var cleanPdf = DisarmPdfBytesInPlace(rawBytes, disarmedRemovedFeatures);
            // Example: "scan.pdf" becomes "scan-cdr-clean.pdf", and a name already ending in
            // "-cdr-clean" keeps its name.
            var cleanPdfName = AddDisarmedSuffix(cleanName, ".pdf");
            return new CdrDisarmResult(
                WasModified: disarmedRemovedFeatures.Count > 0,
                DisarmedFileName: cleanPdfName,
                DisarmedContentType: "application/pdf",
                DisarmedBytes: cleanPdf,
                RemovedComponents: disarmedRemovedFeatures);
        }

        // 3. HTML / SVG Remediation (Strip <script>, event handlers like onload/onerror, external <iframe>)
        if (magicType.Category == "html" || magicType.Category == "svg" || ext == ".html" || ext == ".htm" || ext == ".shtml" || ext == ".xhtml" || ext == ".svg")
        {
            // At most the first 2 MiB are decoded, so content after that is absent from the
            // sanitized output.
            var htmlRaw = DecodeBestEffortText(rawBytes, 2 * 1024 * 1024);
            var sanitized = Evribex.Security.Webmail.HtmlMailSanitizer.Sanitize(htmlRaw, false);
            disarmedRemovedFeatures.Add("Aktive Skripte (<script>), Formulare (<form>/<input>), Event-Handler und externe Tracker durch HtmlMailSanitizer entfernt");

            // The sanitized body is placed into a fresh UTF-8 document. The original name is
            // HTML-encoded before going into the title, so markup in a file name cannot enter the
            // page.
            var cdrCleanContent = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>CDR Disarmed: {WebUtility.HtmlEncode(cleanName)}</title></head><body style=\"font-family:system-ui,sans-serif;padding:16px;\">{sanitized.SafeHtml}</body></html>";
            var cleanHtmlBytes = Encoding.UTF8.GetBytes(cdrCleanContent);
            // SVG input is converted too: "logo.svg" becomes "logo.html" and then
            // "logo-cdr-clean.html".
            var cleanHtmlName = AddDisarmedSuffix(Path.ChangeExtension(cleanName, ".html"), ".html");
            // Always reported as modified, because the output is a newly built document even when
            // the sanitizer left the content unchanged.
            return new CdrDisarmResult(
                WasModified: true,
                DisarmedFileName: cleanHtmlName,
                DisarmedContentType: "text/html; charset=utf-8",
                DisarmedBytes: cleanHtmlBytes,
                RemovedComponents: disarmedRemovedFeatures);
        }

        // Fallback: Archive / unsupported format, return original file
        return new CdrDisarmResult(false, cleanName, contentType, rawBytes, disarmedRemovedFeatures);
    }

    /// <summary>
    /// Must agree with the branches of DisarmAttachment, because InspectAttachmentAsync uses it to
    /// offer the "disarmable" verdict. Either the header category or the extension can qualify a
    /// file, and RTF and OLE2 never qualify.
    /// </summary>
    private static bool SupportsCdrDisarm(string ext, string magicCategory, bool isEncryptedArchive)
    {
        if (isEncryptedArchive) return false; // Cannot disarm password-locked containers

        return magicCategory == "zip" || magicCategory == "pdf" || magicCategory == "html" || magicCategory == "svg" ||
               ext == ".docx" || ext == ".docm" || ext == ".dotm" || ext == ".xlsx" || ext == ".xlsm" || 
               ext == ".pptx" || ext == ".pptm" || ext == ".html" || ext == ".pdf" || ext == ".htm" || ext == ".svg" || ext == ".zip";
    }

    /// <summary>
    /// Drops any directory part and adds "-cdr-clean" before the extension. It is idempotent:
    /// "a-cdr-clean.pdf" stays as it is. When the name has no extension, defaultExt is used, so
    /// "scan" becomes "scan-cdr-clean.pdf".
    /// </summary>
    private static string AddDisarmedSuffix(string fileName, string defaultExt)
    {
        var nameOnly = Path.GetFileNameWithoutExtension(fileName);
        var curExt = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(curExt)) curExt = defaultExt;

        if (nameOnly.EndsWith("-cdr-clean", StringComparison.OrdinalIgnoreCase))
        {
            return nameOnly + curExt;
        }
        return nameOnly + "-cdr-clean" + curExt;
    }

    /// <summary>
    /// Rebuilds the archive entry by entry into a new ZIP. Dangerous parts are dropped and the
    /// OpenXML control parts are rewritten; everything else is copied byte for byte. The out
    /// parameters start as the unchanged inputs, so a false return leaves the caller holding the
    /// original bytes, name and type.
    /// </summary>
    private static bool TryDisarmZipOrOpenXml(byte[] rawBytes, string fileName, string ext, string contentType, bool isOfficeOpenXml,
        List<string> removed, out byte[] disarmedBytes, out string newFileName, out string newContentType)
    {
        // Default out values, kept when any exception aborts the rebuild.
        disarmedBytes = rawBytes;
        newFileName = fileName;
        newContentType = contentType;

        var sw = Stopwatch.StartNew();
        long totalExpandedBytes = 0;

        try
        {
            // ZipArchive in Read mode parses the central directory here, so a corrupt archive
            // throws straight away and ends in the general catch.
            using var inputMs = new MemoryStream(rawBytes, writable: false);
            using var zipIn = new ZipArchive(inputMs, ZipArchiveMode.Read, leaveOpen: false);

            // Entries.Count comes from the central directory, so an archive with too many entries
            // is refused before anything is decompressed.
            int entryCount = zipIn.Entries.Count;
            if (entryCount > MaxCdrZipEntries)
            {
                throw new CdrLimitExceededException($"mehr als {MaxCdrZipEntries} Einträge");
            }

            using var outMs = new MemoryStream();
            // leaveOpen keeps outMs usable after zipOut is disposed. Disposing zipOut is what
            // writes the central directory, which is why ToArray is called only after this block
            // ends.
            using (var zipOut = new ZipArchive(outMs, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in zipIn.Entries)
                {
                    // Limits are checked at the top of each entry, before it is read, so at worst
                    // one more entry is processed after a limit is crossed.
                    if (sw.Elapsed > MaxCdrZipDuration)
                    {
                        throw new CdrLimitExceededException("Zeitlimit überschritten");
                    }

                    if (outMs.Length > MaxCdrZipOutputBytes)
                    {
                        throw new CdrLimitExceededException("Ergebnis zu groß");
                    }

                    // Backslashes are normalised so the prefix tests match archives written with
                    // Windows separators; the new entry keeps the original FullName.
                    var path = entry.FullName.Replace('\\', '/');
                    var entryExt = GetSafeExtension(path);

                    // Execution pathway denylist: VBA modules, XLM 4.0 sheets, OLE embeddings
                    bool isVbaProj = path.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase) ||
                                     path.EndsWith("vbaProject.bin.rels", StringComparison.OrdinalIgnoreCase) ||
                                     path.EndsWith("vbaData.xml", StringComparison.OrdinalIgnoreCase) ||
                                     path.EndsWith("vbaProjectSignature.bin", StringComparison.OrdinalIgnoreCase);

                    // Excel 4.0 macro sheets and OLE embeddings are dropped from every ZIP, not
                    // only Office files, because these path tests do not look at isOfficeOpenXml.
                    bool isXlmMacroSheet = path.StartsWith("xl/macrosheets/", StringComparison.OrdinalIgnoreCase) ||
                                           path.StartsWith("xl/intlMacrosheets/", StringComparison.OrdinalIgnoreCase);

                    bool isOleEmbedding = path.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase) ||
                                          path.StartsWith("xl/embeddings/", StringComparison.OrdinalIgnoreCase) ||
                                          path.StartsWith("ppt/embeddings/", StringComparison.OrdinalIgnoreCase);

                    // Dropped parts are skipped before any size check or read, so they use none of
                    // the expansion budget.
                    if (isVbaProj)
                    {
                        removed.Add($"VBA-Makroprojekt entfernt ({path})");
                        continue;
                    }
                    if (isXlmMacroSheet)
                    {
                        removed.Add($"Excel-4.0-XLM-Makroblatt entfernt ({path})");
                        continue;
                    }
                    if (isOleEmbedding)
                    {
                        removed.Add($"Eingebettetes OLE-/Package-Objekt entfernt ({path})");
                        continue;
                    }

                    // Standard ZIP (non-Office): Drop entirely if it contains executables/macro files
                    if (!isOfficeOpenXml)
                    {
                        // Uses the extension of the entry path; for example "docs/setup.exe" is
                        // dropped, while "docs/readme.txt" continues to the size checks.
                        if (DangerousExecutableExtensions.Contains(entryExt) || HighRiskContainerExtensions.Contains(entryExt))
                        {
                            removed.Add($"Gefährliche Datei aus Archiv entfernt ({path})");
                            continue;
                        }
                    }

                    // Declared-size check. The bounded copy below catches entries whose actual
                    // decompressed size is larger than declared.
                    if (entry.Length > MaxCdrZipEntryBytes)
                    {
                        throw new CdrLimitExceededException($"Eintrag {path} zu groß");
                    }

                    // What this entry may still expand to: the smaller of the per-entry cap and
                    // what is left of the total budget. Example: with 120 MiB already used, only 8
                    // MiB are allowed even though the per-entry cap is 32 MiB.
                    var allowedRemain = Math.Min(MaxCdrZipEntryBytes, MaxCdrZipTotalExpandedBytes - totalExpandedBytes);
                    using var inStream = entry.Open();
                    using var inTmp = new MemoryStream();
                    // Copies one byte past the allowance, so "exactly at the limit" can be told
                    // apart from "over the limit". Stopping at the allowance would make an
                    // oversized entry look acceptable.
                    CopyBoundedSync(inStream, inTmp, allowedRemain + 1);

                    if (inTmp.Length > allowedRemain)
                    {
                        throw new CdrLimitExceededException("entpackte Datenmenge zu groß");
                    }

                    // Only kept entries add to the running total, and only after passing the limit
                    // check.
                    totalExpandedBytes += inTmp.Length;
                    var entryBytes = inTmp.ToArray();
                    Stream outEntry;

                    // OpenXML Content_Types.xml Rewrite: Remove macro-enabled MIME overrides
                    if (isOfficeOpenXml && path.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // Decoded as UTF-8 and re-encoded only if the text changed, so an
                        // unchanged content-types file keeps its original bytes.
                        var xmlText = Encoding.UTF8.GetString(entryBytes);
                        var originalXml = xmlText;

                        // Each macro-enabled main part type is swapped for its standard
                        // counterpart, so the rebuilt package declares itself a normal document to
                        // match the renamed extension.
                        xmlText = xmlText.Replace("application/vnd.ms-word.document.macroEnabled.main+xml",
                                                  "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", StringComparison.OrdinalIgnoreCase);
                        xmlText = xmlText.Replace("application/vnd.ms-word.template.macroEnabledTemplate.main+xml",
                                                  "application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml", StringComparison.OrdinalIgnoreCase);
                        xmlText = xmlText.Replace("application/vnd.ms-excel.sheet.macroEnabled.main+xml",
                                                  "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", StringComparison.OrdinalIgnoreCase);
                        xmlText = xmlText.Replace("application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml",
                                                  "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml", StringComparison.OrdinalIgnoreCase);

                        // The Override lines for the dropped parts are removed too. This keeps the
                        // content-types file from listing parts that no longer exist in the
                        // package.
                        xmlText = VbaContentTypeOverrideRegex().Replace(xmlText, string.Empty);
                        xmlText = RemovedPartOverrideRegex().Replace(xmlText, string.Empty);

                        if (!string.Equals(originalXml, xmlText, StringComparison.Ordinal))
                        {
                            removed.Add("Makro-Content-Type in Standard-OpenXML konvertiert");
                            entryBytes = Encoding.UTF8.GetBytes(xmlText);
                        }
                    }

                    // OpenXML Relationship (.rels) External OLE / Remote Template Injection Remediation
                    if (isOfficeOpenXml && path.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                    {
                        var relsText = Encoding.UTF8.GetString(entryBytes);

                        // Every external relationship is removed except plain hyperlinks whose tag
                        // has none of the listed dangerous schemes. Each removal adds its own
                        // entry, so the removed list can repeat one message per relationship.
                        relsText = ExternalDangerousRelRegex().Replace(relsText, m =>
                        {
                            var tag = m.Value;

                            if (tag.Contains("/hyperlink\"", StringComparison.OrdinalIgnoreCase) &&
                                !tag.Contains("ms-msdt:", StringComparison.OrdinalIgnoreCase) &&
                                !tag.Contains("mhtml:", StringComparison.OrdinalIgnoreCase) &&
                                !tag.Contains("javascript:", StringComparison.OrdinalIgnoreCase))
                            {
                                return tag; // Keep safe hyperlinks
                            }

                            removed.Add($"Externe Nachlade-Referenz (TargetMode=External) in {path} neutralisiert");
                            return string.Empty;
                        });

                        // Also strips relationships that point at VBA, macro-sheet or embedding
                        // parts dropped above, so no relationship targets a missing part.
                        relsText = RemovedPartRelRegex().Replace(relsText, string.Empty);

                        // Every .rels file in an Office archive is re-encoded as UTF-8, even when
                        // no replacement happened.
                        entryBytes = Encoding.UTF8.GetBytes(relsText);
                    }

                    // Remove DDEAUTO Field Exploits (Word Field injection) in word/document.xml
                    if (isOfficeOpenXml && path.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        var docXml = Encoding.UTF8.GetString(entryBytes);
                        // The gate also opens on "DDE " followed by a space. Once it is open,
                        // every standalone DDE word in the XML is rewritten, including visible
                        // document text.
                        if (docXml.Contains("DDEAUTO", StringComparison.OrdinalIgnoreCase) || docXml.Contains("DDE ", StringComparison.OrdinalIgnoreCase))
                        {
                            // DDEAUTO is replaced first. In the result "REM_DDE" the underscore is
                            // a word character, so the \bDDE\b pattern on the next line does not
                            // match it again.
                            docXml = docXml.Replace("DDEAUTO", "REM_DDE", StringComparison.OrdinalIgnoreCase);
                            docXml = DdeFieldRegex().Replace(docXml, "REM_DDE");
                            removed.Add("DDE-/DDEAUTO-Befehlsfeld in word/document.xml entschärft");
                            entryBytes = Encoding.UTF8.GetBytes(docXml);
                        }
                    }

                    // Entries are recompressed at the optimal level under their original name and
                    // timestamp. Entry order follows the source archive.
                    var newEntry = zipOut.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    newEntry.LastWriteTime = entry.LastWriteTime;
                    outEntry = newEntry.Open();
                    try
                    {
                        outEntry.Write(entryBytes, 0, entryBytes.Length);
                    }
                    finally
                    {
                        outEntry?.Dispose();
                    }
                }
            }

            // Read after zipOut has been disposed, so the buffer holds a complete archive with its
            // central directory.
            disarmedBytes = outMs.ToArray();

            // Macro-enabled extensions are mapped to their macro-free forms, matching the
            // content-type rewrite above; other extensions, ".zip" among them, stay as they are.
            string normalExt = ext switch
            {
                ".docm" or ".dotm" => ".docx",
                ".xlsm" => ".xlsx",
                ".pptm" => ".pptx",
                _ => ext
            };

            // Only the three Office forms get a fixed MIME type; anything else keeps the caller's
            // content type.
            newContentType = normalExt switch
            {
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                _ => contentType
            };

            var nameOnly = Path.GetFileNameWithoutExtension(fileName);
            // Always appends the suffix, unlike AddDisarmedSuffix. Example: "Q3.xlsm" becomes
            // "Q3-cdr-clean.xlsx".
            newFileName = nameOnly + "-cdr-clean" + normalExt;

            return true;
        }
        catch (CdrLimitExceededException ex)
        {
            // The limit reason is recorded even though the method fails. DisarmAttachment then
            // returns the original bytes with WasModified false but with this message in
            // RemovedComponents.
            removed.Add($"Archiv nicht entschärfbar: Grenzwert erreicht ({ex.Message})");
            return false;
        }
        catch
        {
            // Any other failure, such as a corrupt archive, invalid data or a regex timeout, fails
            // silently and adds no message.
            return false;
        }
    }

    /// <summary>
    /// Replaces PDF action keywords in a copy of the bytes. Every replacement has exactly the same
    /// length as its search term, so all later bytes keep their offsets. Those offsets are what a
    /// PDF cross-reference table records, so the file structure stays readable while the renamed
    /// keys are no longer recognised.
    /// </summary>
    private static byte[] DisarmPdfBytesInPlace(byte[] pdfBytes, List<string> removed)
    {
        var outBytes = (byte[])pdfBytes.Clone();

        ReadOnlySpan<(byte[] Search, byte[] Replace, string Label)> patterns = new[]
        {
            ("/JavaScript"u8.ToArray(),    "/CDRNoOpJS_"u8.ToArray(),   "PDF /JavaScript Action neutralisiert"),
            ("/JS "u8.ToArray(),           "/No "u8.ToArray(),          "PDF /JS Kurzbefehl neutralisiert"),
            ("/JS("u8.ToArray(),           "/No("u8.ToArray(),          "PDF /JS Inline-Script neutralisiert"),
            ("/JS<"u8.ToArray(),           "/No<"u8.ToArray(),          "PDF /JS Hex-Script neutralisiert"),
            ("/Launch"u8.ToArray(),        "/NoLnch"u8.ToArray(),       "PDF /Launch Programmstart-Action neutralisiert"),
            ("/SubmitForm"u8.ToArray(),    "/NoSubmitFm"u8.ToArray(),   "PDF /SubmitForm Daten-Exfiltration neutralisiert"),
            ("/ImportData"u8.ToArray(),    "/NoImportDt"u8.ToArray(),   "PDF /ImportData Action neutralisiert"),
            ("/RichMedia"u8.ToArray(),     "/NoRichMed"u8.ToArray(),    "PDF /RichMedia Flash/3D-Objekt neutralisiert")
        };

        var span = outBytes.AsSpan();

        // Patterns run in list order over the same buffer. "/JavaScript" is handled before the
        // shorter "/JS" forms, and each label is recorded once no matter how many times its
        // pattern matched.
        foreach (var (search, replace, label) in patterns)
        {
            int idx = 0;
            bool found = false;
            // The loop stops when no complete match can fit in what remains.
            while (idx <= span.Length - search.Length)
            {
                int next = span.Slice(idx).IndexOf(search);
                if (next < 0) break;
                
                var targetPos = idx + next;
                replace.AsSpan().CopyTo(span.Slice(targetPos, replace.Length));
                found = true;
                // Resumes after the replaced bytes. The replacement never contains its own search
                // term, so a rewritten match cannot be found again.
                idx = targetPos + search.Length;
            }

            if (found && !removed.Contains(label))
            {
                removed.Add(label);
            }
        }

        return outBytes;
    }

    /// <summary>
    /// Walks the ZIP's entries and records macro projects, macro sheets, embeddings, external
    /// relationships, DDE fields, hidden executables and renamed payloads, all written into the
    /// caller's lists and ref flags. Office files are told apart from plain archives only by the
    /// outer extension. Plain archives get entry listings and nested-file checks; Office files get
    /// body-text previews.
    /// </summary>
    private static void InspectZipOrOpenXmlContainer(byte[] rawBytes, string outerExt, bool bodyMentionsPassword,
        List<AttachmentSecurityFinding> findings, List<string> archiveEntries, List<string> extractedUrls,
        List<string> behavioralIndicators, StringBuilder previewBuilder, ref bool isEncryptedArchive, ref bool hasMacrosOrActive)
    {
        // Detect encrypted zip magic flags
        if (DetectZipEncryptionBit(rawBytes))
        {
            isEncryptedArchive = true;
            if (bodyMentionsPassword)
            {
                // Critical severity makes the attachment "dangerous" by itself. Without a password
                // hint the same archive gets only a 2.2 warning and ends up "suspicious".
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_ENCRYPTED_ARCHIVE_WITH_PASSWORD", "critical", 5.2,
                    "Passwortgeschütztes Archiv + Passwort im E-Mail-Text (Sandbox-Evasion)",
                    "Das ZIP-Archiv ist verschlüsselt, um Antiviren- und Sandbox-Scanner auszusperren, während der E-Mail-Text ein Passwort zum Entpacken nennt."));
                behavioralIndicators.Add("NoSpamProxy/32Guards-Muster: Verschlüsseltes Archiv mit mitgeliefertem Passwort im Mail-Body");
            }
            else
            {
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_ENCRYPTED_ARCHIVE", "warning", 2.2,
                    "Passwortgeschütztes / verschlüsseltes ZIP-Archiv",
                    "Der Inhalt des Archivs ist verschlüsselt und kann vor der Eingabe des Passworts nicht statisch entpackt werden."));
            }
        }

        bool isOfficeOpenXml = outerExt == ".docx" || outerExt == ".docm" || outerExt == ".dotm" ||
                               outerExt == ".xlsx" || outerExt == ".xlsm" || outerExt == ".pptx" || outerExt == ".pptm";

        try
        {
            // Every read in this block shares expandedBudget, so later entries may get truncated
            // or empty bytes once earlier ones have used the 32 MiB.
            using var ms = new MemoryStream(rawBytes, writable: false);
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);

            int entryIdx = 0;
            long expandedBudget = MaxZipExpandedInspectBytes;
            bool foundExecInContainer = false;
            bool foundVbaProj = false;
            bool foundXlm = false;
            bool foundExtLink = false;
            bool foundOle = false;

            foreach (var entry in archive.Entries)
            {
                // Pre-increment: the 81st entry ends the loop, and directory entries count toward
                // the 80.
                if (++entryIdx > MaxZipEntriesToInspect) break;

                var fullPath = entry.FullName.Replace('\\', '/');
                // A directory entry has an empty Name. It is skipped after being counted but
                // before it is listed.
                if (string.IsNullOrEmpty(entry.Name)) continue; // Skip directory entries

                // Office packages do not list their internal parts, so ArchiveEntries stays empty
                // for them.
                if (!isOfficeOpenXml) archiveEntries.Add($"{fullPath} ({FormatSize(entry.Length)})");

                var subExt = GetSafeExtension(fullPath);

                // Detect Office Macro VBA Project
                if (fullPath.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase))
                {
                    foundVbaProj = true;
                    hasMacrosOrActive = true;
                    findings.Add(new AttachmentSecurityFinding(
                        "ATTACHMENT_OFFICE_VBA_MACROS", "high", 3.8,
                        $"Eingebettetes Office-VBA-Makroprojekt ({fullPath})",
                        "Das Office-Dokument enthält ausführbaren VBA-Makrocode (vbaProject.bin)."));

                    // At most 2 MiB of the macro project are read for the string scan, and less if
                    // the shared budget is lower.
                    var vbaBytes = ReadEntryBounded(entry, ref expandedBudget, maxEntryBytes: 2 * 1024 * 1024);
                    AnalyzeVbaBinaryStrings(vbaBytes, findings, extractedUrls, behavioralIndicators);
                }
                else
                {
                    // Detect Excel 4.0 XLM Macro Sheets
                    if (fullPath.StartsWith("xl/macrosheets/", StringComparison.OrdinalIgnoreCase) ||
                        fullPath.StartsWith("xl/intlMacrosheets/", StringComparison.OrdinalIgnoreCase))
                    {
                        // The foundXlm, foundOle and foundExtLink flags hold each of these
                        // findings to one per archive, however many matching parts exist.
                        if (!foundXlm)
                        {
                            foundXlm = true;
                            hasMacrosOrActive = true;
                            findings.Add(new AttachmentSecurityFinding(
                                "ATTACHMENT_OFFICE_XLM_MACROS", "critical", 5.2,
                                "Versteckte Excel-4.0-XLM-Makros erkannt",
                                "Das Dokument nutzt ältere Excel-4.0-Makroblätter, die häufig von Malware-Loadern zur Umgehung moderner VBA-Prüfungen eingesetzt werden."));
                            behavioralIndicators.Add("Excel 4.0 XLM Macro-Sheet: " + fullPath);
                        }
                    }

                    // Detect OLE / Package / Active X Embeddings
                    if (fullPath.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase) ||
                        fullPath.StartsWith("xl/embeddings/", StringComparison.OrdinalIgnoreCase) ||
                        fullPath.StartsWith("ppt/embeddings/", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!foundOle)
                        {
                            foundOle = true;
                            hasMacrosOrActive = true;
                            findings.Add(new AttachmentSecurityFinding(
                                "ATTACHMENT_OFFICE_EMBEDDED_OLE", "warning", 2.4,
                                $"Eingebettetes OLE-Objekt im Dokument ({entry.Name})",
                                "Das Office-Dokument bettet ein binäres OLE-/Package-Objekt ein."));
                        }
                    }

                    // Scan OpenXML Relationships (.rels) for Remote Template Injection targets
                    if (fullPath.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) && entry.Length <= 512 * 1024)
                    {
                        var relBytes = ReadEntryBounded(entry, ref expandedBudget, maxEntryBytes: 512 * 1024);
                        var relXml = Encoding.UTF8.GetString(relBytes);

                        var relUrls = UrlInTextRegex().Matches(relXml);
                        foreach (Match u in relUrls)
                        {
                            extractedUrls.Add(u.Value.TrimEnd('"', '\'', '>'));
                        }

                        // The first qualifying external relationship in the archive produces the
                        // finding, and later .rels files skip this check. URLs are still extracted
                        // from every relationship file.
                        if (!foundExtLink && ExternalDangerousRelRegex().IsMatch(relXml))
                        {
                            var matches = ExternalDangerousRelRegex().Matches(relXml);
                            foreach (Match m in matches)
                            {
                                var tag = m.Value;
                                // Plain hyperlinks are ignored unless they use one of the two
                                // listed schemes; in that case they count as exploit
                                // relationships.
                                if (tag.Contains("/hyperlink\"", StringComparison.OrdinalIgnoreCase) &&
                                    (!tag.Contains("ms-msdt:", StringComparison.OrdinalIgnoreCase) &&
                                     !tag.Contains("mhtml:", StringComparison.OrdinalIgnoreCase)))
                                {
                                    continue; // Ignore safe standard HTML hyperlinks
                                }

                                foundExtLink = true;
                                hasMacrosOrActive = true;
                                findings.Add(new AttachmentSecurityFinding(
                                    "ATTACHMENT_OFFICE_EXTERNAL_TEMPLATE_EXPLOIT", "critical", 7.8,
                                    $"Office Remote-Template- / External-OLE-Exploit (TargetMode=External)",
                                    $"Die Beziehungsdatei '{fullPath}' lädt beim Öffnen automatisch eine externe Vorlage oder ein externes OLE-Objekt aus dem Internet nach (Follina / Remote-DOTM-Vektor)."));
                                behavioralIndicators.Add($"Externe Nachlade-Referenz in {fullPath}");
                                break;
                            }
                        }
                    }

                    // Analyze OpenXML Document Bodies for DDE exploits and extract hyperlinks
                    if (fullPath.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase) ||
                        fullPath.Equals("xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase) ||
                        (fullPath.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && fullPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Reads up to 1 MiB for the DDE check and preview. Only the DDEAUTO
                        // keyword is flagged here, while the disarm path also rewrites bare DDE
                        // words.
                        var xmlBytes = ReadEntryBounded(entry, ref expandedBudget, maxEntryBytes: 1024 * 1024);
                        var xmlText = Encoding.UTF8.GetString(xmlBytes);

                        if (xmlText.Contains("DDEAUTO", StringComparison.OrdinalIgnoreCase))
                        {
                            hasMacrosOrActive = true;
                            findings.Add(new AttachmentSecurityFinding(
                                "ATTACHMENT_OFFICE_DDE_EXPLOIT", "critical", 6.8,
                                "Office DDEAUTO-Befehlsausführung erkannt",
                                "Das Dokument enthält ein Dynamic Data Exchange (DDEAUTO) Feld zur Ausführung von Systembefehlen ohne klassische Makros."));
                            behavioralIndicators.Add("DDEAUTO Feld-Injektion in word/document.xml");
                        }

                        var strippedTextPreview = StripXmlTagsToPlainText(xmlText);
                        // The preview grows only while it is under 6000 characters, so one large
                        // part can still push it past that figure.
                        if (!string.IsNullOrWhiteSpace(strippedTextPreview) && previewBuilder.Length < 6000)
                        {
                            previewBuilder.AppendLine(strippedTextPreview.Trim());
                        }
                    }

                    // Detect innermost executable files zipped in the archive
                    if (!isOfficeOpenXml)
                    {
                        if (!foundExecInContainer)
                        {
                            // Only the first executable or container entry is reported, while
                            // every nested double extension below gets its own finding.
                            if (DangerousExecutableExtensions.Contains(subExt) || HighRiskContainerExtensions.Contains(subExt))
                            {
                                foundExecInContainer = true;
                                findings.Add(new AttachmentSecurityFinding(
                                    "ATTACHMENT_ARCHIVE_CONTAINS_EXECUTABLE", "critical", 7.2,
                                    $"Ausführbare Datei im ZIP-Archiv versteckt ({entry.Name})",
                                    $"Das Archiv enthält die ausführbare Datei oder Skript-Payload '{fullPath}'."));
                                behavioralIndicators.Add($"Versteckte ausführbare Datei im Archiv: {fullPath}");
                            }
                        }

                        // Nested double extension in ZIP
                        if (TryDetectDoubleExtension(entry.Name, out var nestDecoy, out var nestExec))
                        {
                            findings.Add(new AttachmentSecurityFinding(
                                "ATTACHMENT_ARCHIVE_DOUBLE_EXTENSION", "critical", 6.8,
                                $"Täuschende Doppel-Endung im Archiv ({entry.Name})",
                                $"Innerhalb des ZIP-Archivs tarnt sich '{entry.Name}' als '{nestDecoy}', ist aber '{nestExec}'."));
                        }
                        
                        // Inspect magic bytes of files inside the archive to catch renamed payloads (e.g. invoice.pdf is actually invoice.exe)
                        if (!isEncryptedArchive && entry.Length > 0 && expandedBudget > 0)
                        {
                            // Reads up to 256 KiB of the entry so DetectMagicFileType sees the
                            // real header. The bytes count against the shared budget.
                            var headBytes = ReadEntryBounded(entry, ref expandedBudget, (int)Math.Min(entry.Length, 256 * 1024));
                            var (innerType, innerMime, innerCategory) = DetectMagicFileType(headBytes, subExt, "application/octet-stream");

                            // 1. Magic-Byte-Spoofing inside archives (document extension but executable header)
                            if (DecoyDocumentExtensions.Contains(subExt) && (innerCategory == "executable" || innerCategory == "shortcut"))
                            {
                                findings.Add(new AttachmentSecurityFinding(
                                    "ATTACHMENT_ARCHIVE_MAGIC_MISMATCH", "critical", 8.0,
                                    $"Getarnte Executable im Archiv: '{entry.Name}' ist {innerType}",
                                    $"Die Datei '{fullPath}' im ZIP-Archiv trägt die Endung '{subExt}', besitzt aber den Binär-Header einer {innerType}."));
                                // Skips the text preview for this entry, because a disguised
                                // executable needs no preview.
                                continue;
                            }

                            // 2. Extract plain text from text-based documents inside the archive (e.g. macros instructions)
                            if ((subExt == ".txt" || subExt == ".csv" || subExt == ".md" || subExt == ".log") && previewBuilder.Length < 4000)
                            {
                                previewBuilder.AppendLine($"--- {fullPath} ---");
                                previewBuilder.AppendLine(DecodeBestEffortText(headBytes, 2000));
                            }
                        }
                    }
                }
            }

            if (foundVbaProj)
            {
                // Inserted at the front so the 25-item cap in the report cannot push this summary
                // out.
                behavioralIndicators.Insert(0, "Office-Dokument enthält kompilierten VBA-Makrocode (vbaProject.bin)");
            }
        }
        catch
        {
            // Archive might be corrupt, encrypted, or use custom compression outside standard support.
            if (!isEncryptedArchive)
            {
                // Any exception inside the walk lands here, including a regex timeout from the URL
                // or relationship patterns, so such timeouts never reach the caller's timeout
                // handler. Marking the archive encrypted stops CDR from being offered.
                isEncryptedArchive = true;
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_CORRUPT_OR_ENCRYPTED_ZIP", "warning", 2.0,
                    "Archiv-Struktur verschlüsselt oder nicht entpackbar",
                    "Das ZIP-Archiv nutzt eine verschleierte oder verschlüsselte Header-Struktur."));
            }
        }
    }

    /// <summary>
    /// Binary Office files are not parsed. The first 2 MiB are read as Latin-1, where each byte
    /// maps to one character, and searched for VBA stream markers.
    /// </summary>
    private static void InspectOle2Container(byte[] rawBytes, List<AttachmentSecurityFinding> findings, List<string> extractedUrls,
        List<string> behavioralIndicators, StringBuilder previewBuilder, ref bool hasMacrosOrActive)
    {
        var cap = Math.Min(rawBytes.Length, 2 * 1024 * 1024);
        var asciiView = Encoding.Latin1.GetString(rawBytes, 0, cap);

        // Search for OLE VBA Streams
        if (asciiView.Contains("_VBA_PROJECT_CUR", StringComparison.OrdinalIgnoreCase) ||
            asciiView.Contains("VBAProject", StringComparison.OrdinalIgnoreCase) ||
            asciiView.Contains("Attribute VB_Name", StringComparison.OrdinalIgnoreCase))
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_OLE2_VBA_MACROS", "high", 4.2,
                "Klassisches Binär-Office-Dokument (.doc/.xls) mit eingebetteten VBA-Makros",
                "Das binäre OLE2-Dokument enthält ein eingebettetes VBA-Makroprojekt."));
            behavioralIndicators.Add("Binärer OLE2-Container mit aktivem VBA-Makro-Stream");

            // Passes the whole file; AnalyzeVbaBinaryStrings applies its own 2 MiB cap.
            AnalyzeVbaBinaryStrings(rawBytes, findings, extractedUrls, behavioralIndicators);
        }

        // Extract ASCII preview
        ExtractPrintablePreviewFromBinary(rawBytes, previewBuilder, 3000);
    }

    /// <summary>
    /// Checks the first 1 MiB of an RTF as text for control words tied to embedded objects and for
    /// the equation object's class name, then collects every http(s) URL in that text. It adds no
    /// preview.
    /// </summary>
    private static void InspectRtfDocument(byte[] rawBytes, List<AttachmentSecurityFinding> findings, List<string> extractedUrls,
        List<string> behavioralIndicators, StringBuilder previewBuilder, ref bool hasMacrosOrActive)
    {
        var text = DecodeBestEffortText(rawBytes, 1024 * 1024);
        if (text.Contains("\\objdata", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("\\objautlink", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("\\objupdate", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("equation.3", StringComparison.OrdinalIgnoreCase))
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_RTF_EXPLOIT_OBJECT", "critical", 6.5,
                "RTF-Dokument mit eingebettetem OLE-/Equation-Exploit-Objekt",
                "RTF-Dateien mit \\objdata, \\objupdate oder Equation-Editor-Objekten werden gezielt für Memory-Corruption- und OLE-Exploits genutzt."));
            behavioralIndicators.Add("RTF enthält eingebettetes OLE-Binärobjekt (\\objdata / \\objupdate)");
        }

        var urls = UrlInTextRegex().Matches(text);
        foreach (Match u in urls)
        {
            // URLs are added untrimmed; in other inspectors trailing quote and bracket characters
            // are removed.
            extractedUrls.Add(u.Value);
        }
    }

    /// <summary>
    /// Text-searches the first 4 MiB for action and embedding keys, pulls http(s) URIs, then uses
    /// PdfPig for the page count and page text. The page count and text feed the one-page
    /// phishing-lure heuristic at the end.
    /// </summary>
    private static void InspectPdfDocument(byte[] rawBytes, bool isKnownCorrespondent, List<AttachmentSecurityFinding> findings, List<string> extractedUrls,
        List<string> behavioralIndicators, StringBuilder previewBuilder, ref bool hasMacrosOrActive)
    {
        var ascii = Encoding.Latin1.GetString(rawBytes, 0, Math.Min(rawBytes.Length, 4 * 1024 * 1024));
        // Structured-invoice markers only suppress the embedded-file finding, since such invoices
        // carry an embedded XML file by design. Script and launch checks still apply.
        bool isEInvoice = ascii.Contains("CrossIndustryInvoice", StringComparison.OrdinalIgnoreCase) || ascii.Contains("factur-x", StringComparison.OrdinalIgnoreCase) || ascii.Contains("zugferd", StringComparison.OrdinalIgnoreCase);

        // Detect active PDF scripts
        if (ascii.Contains("/JavaScript", StringComparison.Ordinal) || PdfShortJsTokenRegex().IsMatch(ascii))
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_PDF_JAVASCRIPT", "high", 4.8,
                "PDF enthält eingebettetes JavaScript (/JavaScript)",
                "Aktives JavaScript innerhalb einer PDF-Datei ist für normale Geschäftsdokumente unüblich und dient häufig zum Nachladen von Exploits oder Phishing-Redirects."));
            behavioralIndicators.Add("PDF-Objektbaum enthält ausführbaren /JavaScript-Stream");
        }

        // Detect Launch program actions
        if (ascii.Contains("/Launch", StringComparison.Ordinal))
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_PDF_LAUNCH_ACTION", "critical", 6.8,
                "PDF enthält Programmstart-Befehl (/Launch Action)",
                "Die PDF-Datei versucht über eine /Launch-Action ein externes Programm oder Skript auf dem Betriebssystem zu starten."));
            behavioralIndicators.Add("PDF /Launch Action zum Starten lokaler Systemprozesse erkannt");
        }

        if (ascii.Contains("/SubmitForm", StringComparison.Ordinal) || ascii.Contains("/ImportData", StringComparison.Ordinal))
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_PDF_ACTIVE_ACTION", "warning", 3.2,
                "PDF enthält Formular-Datenübertragung (/SubmitForm)",
                "Das PDF-Dokument enthält aktive Formular-Übertragungsaktionen an einen externen Server."));
        }

        if (!isEInvoice && (ascii.Contains("/EmbeddedFiles", StringComparison.Ordinal) || ascii.Contains("/RichMedia", StringComparison.Ordinal)))
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_PDF_EMBEDDED_FILE", "warning", 2.2,
                "PDF bettet versteckte Zusatzdateien ein (/EmbeddedFiles)",
                "Die PDF-Datei enthält eingebettete Dateianhänge außerhalb des ZUGFeRD-/XRechnung-Standards."));
        }

        // Inline ASCII URL extraction from PDF URI actions
        var pdfUris = PdfUriRegex().Matches(ascii);
        // Group 1 is the text inside /URI( ... ); only absolute http and https targets are kept.
        foreach (Match u in pdfUris)
        {
            var target = u.Groups[1].Value.Trim();
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                extractedUrls.Add(target);
            }
        }

        var pageMarkers = 0;

        // Decode textual strokes for text-extraction and deeper parsing using PdfPig
        try
        {
            // Opening can fail on corrupt or encrypted files. The catch below swallows that,
            // leaving pageMarkers at 0, which turns off the lure check.
            using var pdfDoc = PdfDocument.Open(rawBytes);
            pageMarkers = pdfDoc.NumberOfPages;

            foreach (var page in pdfDoc.GetPages())
            {
                var textContent = page.Text;
                // Stops adding pages once the preview reaches 7000 characters, but keeps iterating
                // over the remaining pages.
                if (!string.IsNullOrWhiteSpace(textContent) && previewBuilder.Length < 7000)
                {
                    previewBuilder.AppendLine(textContent.Trim());
                }
            }
        }
        catch
        {
            // Document corrupted or object streams entirely encrypted/compressed.
        }

        // For a PDF this builder has received content only from this method, since the inspection
        // branches are exclusive, so it holds just the page text.
        var extractedTextLower = previewBuilder.ToString().ToLowerInvariant();

        // Requires an unknown sender, exactly one page and at least one extracted URL. Then any
        // one of three things fires: a lure keyword, a host with a suspicious suffix, or fewer
        // than 160 characters of text.
        if (!isKnownCorrespondent && pageMarkers == 1 && extractedUrls.Count > 0)
        {
            var hasPhishingKeyword = PdfPhishingLureKeywords.FirstOrDefault(k => extractedTextLower.Contains(k, StringComparison.Ordinal));
            var hasPhishingTld = extractedUrls.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) && PhishingHeuristics.DefaultSuspiciousHostSuffixes.Any(s => uri.Host.EndsWith(s, StringComparison.OrdinalIgnoreCase)));

            if (hasPhishingKeyword != null || hasPhishingTld || extractedTextLower.Length < 160)
            {
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_PDF_PHISHING_LURE", "high", 3.8,
                    "Einseitiges PDF-Klickfallen-Dokument mit externem Link" + (hasPhishingKeyword != null ? " ('" + hasPhishingKeyword + "')" : ""),
                    "Angreifer versenden häufig 1-seitige PDF-Dateien mit einem 'Dokument öffnen / DocuSign / SharePoint'-Button, um E-Mail-Linkscanner zu umgehen."));
                behavioralIndicators.Add($"1-Seiten-PDF mit externem Call-to-Action-Link ({extractedUrls[0]})");
            }
        }
    }

    /// <summary>
    /// Decodes the first 1 MiB, collects URLs, and looks for external scripts, smuggling
    /// primitives, credential forms, redirects and inline scripts. For unknown non-SVG senders it
    /// then combines lure words, MIME disguise and redirector URLs. Later checks read
    /// hasMacrosOrActive and maliciousScriptUrls set earlier, so the step order matters.
    /// </summary>
    private static void InspectHtmlOrSvgAttachment(byte[] rawBytes, string cleanName, string declaredContentType, string ext, bool isKnownCorrespondent,
        List<AttachmentSecurityFinding> findings, List<string> extractedUrls, List<string> behavioralIndicators, StringBuilder previewBuilder, ref bool hasMacrosOrActive)
    {
        var raw = DecodeBestEffortText(rawBytes, 1024 * 1024);
        // Entity decoding exposes markup hidden as HTML character references. All keyword checks
        // use the decoded, lower-cased text.
        var decodedHtml = WebUtility.HtmlDecode(raw);
        var lower = decodedHtml.ToLowerInvariant();

        // Extract all URLs (both in raw and decoded-entity form)
        var urlMatches = UrlInTextRegex().Matches(raw);
        foreach (Match u in urlMatches)
        {
            extractedUrls.Add(u.Value.TrimEnd('"', '\'', ')', '>'));
        }

        // The decoded text is scanned a second time only when decoding changed it. Duplicates are
        // removed later, when the report is built.
        if (!string.Equals(decodedHtml, raw, StringComparison.Ordinal))
        {
            foreach (Match u in UrlInTextRegex().Matches(decodedHtml))
            {
                extractedUrls.Add(u.Value.TrimEnd('"', '\'', ')', '>'));
            }
        }

        // 1. Detect external JavaScript script sources (src=) — Highly malicious phishing/redirector pattern
        var scriptSrcMatches = ExternalScriptSrcRegex().Matches(decodedHtml);
        var maliciousScriptUrls = new List<string>();
        foreach (Match sm in scriptSrcMatches)
        {
            // Group 1 is a quoted value and group 2 an unquoted one. A protocol-relative value
            // starting with "//" gets "https:" so it parses as an absolute URI.
            var location = (sm.Groups[1].Success ? sm.Groups[1].Value : sm.Groups[2].Value).Trim();
            if (location.StartsWith("//", StringComparison.Ordinal))
            {
                location = "https:" + location;
            }

            if (location.Length > 0)
            {
                maliciousScriptUrls.Add(location);
                extractedUrls.Add(location);
            }
        }

        if (maliciousScriptUrls.Count > 0)
        {
            hasMacrosOrActive = true;
            var firstUrl = maliciousScriptUrls[0];
            string host;
            // When the location is not an absolute URI, the raw string stands in for the host in
            // the title.
            if (Uri.TryCreate(firstUrl, UriKind.Absolute, out var parsed))
            {
                host = parsed!.Host;
            }
            else
            {
                host = firstUrl;
            }
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_HTML_EXTERNAL_SCRIPT", "critical", 6.8,
                "Externes Nachladeskript (<script src>) im HTML-Anhang (" + host + ")",
                "Der HTML-/SVG-Anhang lädt beim Öffnen aktiven JavaScript-Code von einem externen Server nach (klassischer Phishing-Redirector und Payload-Loader)."));
            behavioralIndicators.Add("Lädt externes JavaScript nach: " + firstUrl);
        }

        // 2. HTML Smuggling / client-side payload construction indicators
        var hasSmugglingIndicators = lower.Contains("atob(") ||
                                     lower.Contains("new blob") ||
                                     lower.Contains("createobjecturl") ||
                                     lower.Contains("mssaveoropenblob") ||
                                     lower.Contains("uint8array") ||
                                     lower.Contains("fromcharcode") ||
                                     lower.Contains("data:application/octet-stream;base64") ||
                                     lower.Contains("data:application/x-msdownload");

        if (hasSmugglingIndicators)
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_HTML_SMUGGLING", "critical", 7.2,
                "HTML-Smuggling-Angriff erkannt (JavaScript konstruiert Binärdatei im Browser)",
                "Der HTML-/SVG-Anhang nutzt JavaScript (atob / Blob / createObjectURL / Uint8Array), um lokal im Browser des Empfängers eine Schaddatei zusammenzubauen."));
            behavioralIndicators.Add("HTML-Smuggling: JavaScript-basierte Payload-Dekodierung (Blob/atob/createObjectURL)");

            // Attempt to decode any base64 inside atob("...") and extract URLs
            var atobMatches = AtobBase64Regex().Matches(decodedHtml);
            // Only quoted literals of 16 or more base64 characters are captured. Invalid base64
            // throws, and the catch skips it.
            foreach (Match am in atobMatches)
            {
                var b64 = am.Groups[1].Value;
                try
                {
                    var b64Bytes = Convert.FromBase64String(b64);
                    var decodedStr = Encoding.UTF8.GetString(b64Bytes);
                    // The decoded payload is shown only as its first 100 characters.
                    behavioralIndicators.Add($"Dekodierter atob()-Payload ({b64Bytes.Length} Bytes): {(decodedStr.Length > 100 ? decodedStr.Substring(0, 100) + "..." : decodedStr)}");
                    var innerUrls = UrlInTextRegex().Matches(decodedStr);
                    foreach (Match iu in innerUrls)
                    {
                        extractedUrls.Add(iu.Value.TrimEnd('"', '\'', ')', '>'));
                    }
                }
                catch { }
            }
        }

        // 3. Credential Harvester & Auto-Redirectors
        bool hasPasswordInput = lower.Contains("type=\"password\"") || lower.Contains("type='password'") || lower.Contains("type=password");
        // The form check needs "<form" somewhere plus an absolute or protocol-relative action;
        // they need not belong to the same tag.
        bool hasExternalForm = lower.Contains("<form") && (lower.Contains("action=\"http") || lower.Contains("action='http") || lower.Contains("action=//"));
        bool hasAutoRedirect = lower.Contains("http-equiv=\"refresh\"") || lower.Contains("http-equiv='refresh'") ||
                               lower.Contains("window.location") || lower.Contains("location.href") ||
                               lower.Contains("location.replace(") || lower.Contains("location.assign(") ||
                               lower.Contains("document.location");

        if (hasPasswordInput || hasExternalForm || hasAutoRedirect)
        {
            hasMacrosOrActive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_HTML_CREDENTIAL_HARVESTER", "high", 5.8,
                "Phishing-Login-Formular oder automatischer Redirect im HTML-Anhang",
                "Der HTML-Anhang enthält ein Passwort-Eingabefeld, ein externes Formular-Ziel oder eine automatische Weiterleitung zur Abgreifung von Zugangsdaten."));
            behavioralIndicators.Add("HTML-Anhang enthält Login-Maske (<input type=password>) oder Auto-Redirect");
        }

        // 4. SVG specific active XML elements
        if (ext == ".svg" && (lower.Contains("<script") || lower.Contains("onload=") || lower.Contains("onerror=") || lower.Contains("<foreignobject")))
        {
            hasMacrosOrActive = true;
            // An SVG whose scripts are external has already been reported above, so only the
            // indicator is added here.
            if (maliciousScriptUrls.Count == 0)
            {
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_SVG_ACTIVE_SCRIPT", "high", 5.6,
                    "SVG-Vektorgrafik mit aktivem JavaScript / Event-Handler",
                    "Die angehängte SVG-Grafik enthält ausführbaren JavaScript-Code oder eingebettete <foreignObject>-Frames."));
            }
            behavioralIndicators.Add("SVG-Anhang führt eingebettetes JavaScript aus");
        }
        // 5. General inline scripts, eval, ActiveX
        else if (ext != ".svg" && (lower.Contains("<script") || lower.Contains("onload=") || lower.Contains("onerror=") || lower.Contains("eval(") || lower.Contains("unescape(") || lower.Contains("document.write(")))
        {
            hasMacrosOrActive = true;
            // The general script finding is added only when no stronger HTML finding exists.
            // hasMacrosOrActive is set regardless.
            if (maliciousScriptUrls.Count == 0 && !hasSmugglingIndicators && !(hasPasswordInput || hasExternalForm || hasAutoRedirect))
            {
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_HTML_ACTIVE_SCRIPT", "high", 4.6,
                    "Aktiver JavaScript-Code im HTML-Anhang",
                    "Die angehängte HTML-Datei enthält ausführbaren JavaScript-Code oder aktive Event-Handler, die lokale Browser-Aktionen ohne E-Mail-Linkscanner auslösen."));
            }
            behavioralIndicators.Add("HTML-Anhang führt eingebetteten JavaScript-Code aus");
        }

        // Extract plain text preview
        var stripped = StripXmlTagsToPlainText(decodedHtml);
        if (!string.IsNullOrWhiteSpace(stripped))
        {
            previewBuilder.AppendLine(stripped);
        }

        // Phishing lure & MIME spoofing heuristics
        if (!isKnownCorrespondent && ext != ".svg")
        {
            var declaredAsBinary = string.Equals(declaredContentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase) &&
                                   (ext == ".html" || ext == ".htm" || ext == ".shtml" || ext == ".xhtml");

            if (declaredAsBinary)
            {
                behavioralIndicators.Add("MIME-Tarnung: HTML-Datei als application/octet-stream deklariert");
            }

            // Checks all URLs gathered so far, including those decoded from atob payloads.
            bool hasTdsUrl = extractedUrls.Any(IsSuspiciousRedirectorOrTdsUrl);
            if (hasTdsUrl)
            {
                behavioralIndicators.Add("Phishing-Redirector-Token in Anhang-URL erkannt");
            }

            var lureKeyword = HtmlPhishingLureKeywords.FirstOrDefault(k => cleanName.Contains(k, StringComparison.OrdinalIgnoreCase) || stripped.Contains(k, StringComparison.OrdinalIgnoreCase));
            // A host counts as suspicious if it ends in a listed suffix, or if the text after its
            // last dot is in the suspicious-TLD set. Hosts without a dot are excluded from the TLD
            // test.
            var hasSuspiciousTldInExtractedUrl = extractedUrls.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) && (PhishingHeuristics.DefaultSuspiciousHostSuffixes.Any(s => uri.Host.EndsWith(s, StringComparison.OrdinalIgnoreCase)) || (uri.Host.Contains('.') && PhishingHeuristics.SuspiciousTlds.Contains(uri.Host.Substring(uri.Host.LastIndexOf('.') + 1)))));

            // Three triggers: a redirector URL plus a lure word, a MIME disguise or active
            // content; a lure word plus a disguise, active content or a suspicious host; or a lure
            // word, at least one URL and fewer than 400 characters of text.
            if ((hasTdsUrl && (lureKeyword != null || declaredAsBinary || hasMacrosOrActive)) || 
                (lureKeyword != null && (declaredAsBinary || hasMacrosOrActive || hasSuspiciousTldInExtractedUrl)) ||
                (lureKeyword != null && extractedUrls.Count > 0 && stripped.Length < 400))
            {
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_HTML_PHISHING_LURE", "high", 3.8,
                    "Getarnter HTML-Phishing-Anhang" + (lureKeyword != null ? " ('" + lureKeyword + "')" : ""),
                    "Unbekannter Absender versendet eine HTML-Datei als vermeintliche Rechnung oder Dokumenten-Freigabe (ggf. als application/octet-stream getarnt) mit externem Ziel-Link."));
            }
        }
    }

    /// <summary>
    /// Flags http(s) URLs with a long query on a shallow or .php path whose query looks like a
    /// tracking token or an embedded redirect target.
    /// </summary>
    private static bool IsSuspiciousRedirectorOrTdsUrl(string rawUrl)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        // Uri.Query includes the leading "?", so the query needs at least 13 characters after it.
        if (string.IsNullOrEmpty(uri.Query) || uri.Query.Length < 14)
        {
            return false;
        }

        var path = uri.AbsolutePath;
        // Deep paths are excluded. Example: "/a/b/c" has three slashes and no .php ending, so it
        // returns false, while "/r/x" and "/go.php" continue to the token test.
        if ((path != "/" && path != "" && !path.EndsWith(".php", StringComparison.OrdinalIgnoreCase) && path.Count(c => c == '/') > 2))
        {
            return false;
        }

        return TdsQueryTokenRegex().IsMatch(uri.Query);
    }

    /// <summary>
    /// RAR and 7z are not unpacked. The first 256 KiB are searched as Latin-1 text for
    /// executable-looking extensions, and the archive is marked encrypted only when the message
    /// body holds a password hint.
    /// </summary>
    private static void InspectRawArchiveHeaders(byte[] rawBytes, string magicCategory, bool bodyMentionsPassword,
        List<AttachmentSecurityFinding> findings, List<string> behavioralIndicators, ref bool isEncryptedArchive)
    {
        var asciiView = Encoding.Latin1.GetString(rawBytes, 0, Math.Min(rawBytes.Length, 256 * 1024));
        
        // Check for executable strings inside raw archives
        string[] archiveExecutableStrings = [".exe", ".scr", ".vbs", ".js", ".hta", ".lnk", ".ps1", ".bat", ".cmd", ".iso"];
        // Stops at the first token found, so at most one executable finding per archive. The
        // lookahead keeps ".js" from matching ".json".
        foreach (var exeToken in archiveExecutableStrings)
        {
            if (Regex.IsMatch(asciiView, Regex.Escape(exeToken) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500)))
            {
                findings.Add(new AttachmentSecurityFinding(
                    "ATTACHMENT_ARCHIVE_CONTAINS_EXECUTABLE", "critical", 6.8,
                    $"Ausführbare Datei ({exeToken}) in {magicCategory.ToUpperInvariant()}-Archiv erkannt",
                    $"Der {magicCategory.ToUpperInvariant()}-Archivheader verweist auf eine eingebettete ausführbare Datei mit der Endung '{exeToken}'."));
                behavioralIndicators.Add($"{magicCategory.ToUpperInvariant()}-Archiv enthält Dateiendung {exeToken}");
                break;
            }
        }

        if (bodyMentionsPassword)
        {
            // Sets the encrypted flag from the password hint alone; no encryption header is read.
            // This also stops CDR from being offered for the file.
            isEncryptedArchive = true;
            findings.Add(new AttachmentSecurityFinding(
                "ATTACHMENT_ENCRYPTED_ARCHIVE_WITH_PASSWORD", "high", 4.8,
                $"{magicCategory.ToUpperInvariant()}-Archiv zusammen mit Passwort im E-Mail-Text",
                "Archiv-Anhang wird von einem Passwort-Hinweis im E-Mail-Text begleitet (typisches Muster zur Umgehung statischer Scanner)."));
        }
    }

    // Regex: Removes any existing vbaProject-referencing Override from [Content_Types].xml
    [System.Text.RegularExpressions.GeneratedRegex(@"<Override\b[^>]*vbaProject[^>]*/>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial System.Text.RegularExpressions.Regex VbaContentTypeOverrideRegex();

    // Regex: every <Relationship> element carrying TargetMode="External" – callers screen each one for URI-scheme danger
    [System.Text.RegularExpressions.GeneratedRegex(@"<Relationship\b[^>]*TargetMode\s*=\s*[""']External[""'][^>]*/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial System.Text.RegularExpressions.Regex ExternalDangerousRelRegex();

    // Regex: <Relationship> elements whose Target points at a part dropped during disarming
    [System.Text.RegularExpressions.GeneratedRegex(@"<Relationship\b[^>]*\bTarget\s*=\s*[""'][^""']*(?:vbaProject|vbaData|macrosheets/|embeddings/)[^""']*[""'][^>]*/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial System.Text.RegularExpressions.Regex RemovedPartRelRegex();

    // Regex: <Override> entries in [Content_Types].xml for parts dropped during disarming
    [System.Text.RegularExpressions.GeneratedRegex(@"<Override\b[^>]*PartName\s*=\s*[""'][^""']*(?:vbaData|macrosheets/|embeddings/)[^""']*[""'][^>]*/>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial System.Text.RegularExpressions.Regex RemovedPartOverrideRegex();

    // Regex: standalone DDE field keyword
    [System.Text.RegularExpressions.GeneratedRegex(@"\bDDE\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial System.Text.RegularExpressions.Regex DdeFieldRegex();

    /// <summary>
    /// A match ends at whitespace, angle brackets, quotes, ")" or "]", so URLs inside attributes or
    /// parentheses stop at their delimiter.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"https?://[^\s<>""')\]]+", RegexOptions.IgnoreCase, 500)]
    private static partial System.Text.RegularExpressions.Regex UrlInTextRegex();

    /// <summary>
    /// Built with no match timeout, unlike the patterns that pass 500 ms.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"/JS\s*(?:\(|<|\d)", RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PdfShortJsTokenRegex();

    /// <summary>
    /// Non-backtracking mode keeps matching time linear on large Latin-1 views of PDF bytes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"/URI\s*\(\s*([^)]+)\s*\)", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 500)]
    private static partial System.Text.RegularExpressions.Regex PdfUriRegex();

    /// <summary>
    /// Captures a quoted base64 literal of at least 16 characters passed straight to atob.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"atob\(\s*[""']([A-Za-z0-9+/=]{16,})[""']\s*\)", RegexOptions.CultureInvariant, 500)]
    private static partial System.Text.RegularExpressions.Regex AtobBase64Regex();

    /// <summary>
    /// Matches only absolute or protocol-relative src values; relative script paths do not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"<\s*script\b[^>]*?\bsrc\s*=\s*(?:[""']\s*((?:https?:)?//[^""'\s>]+)|((?:https?:)?//[^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial System.Text.RegularExpressions.Regex ExternalScriptSrcRegex();

    /// <summary>
    /// Either the whole query is "?" plus at least 16 token characters, or a named parameter such
    /// as id, token or url carries at least 14 token characters or an http(s) value, plain or
    /// percent-encoded.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:^\?[A-Za-z0-9_\-]{16,}$|[?&](?:u|id|token|hash|key|r|url|redirect|target|dest|goto)=(?:[A-Za-z0-9_\-]{14,}|https?(?:%3A|:)))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial System.Text.RegularExpressions.Regex TdsQueryTokenRegex();

    /// <summary>
    /// The backreference requires the closing tag to match the opening one, so a script block runs
    /// to its own closing script tag, not to a style tag.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial System.Text.RegularExpressions.Regex ScriptOrStyleBlockRegex();

    /// <summary>
    /// Removes every tag-like run from "&lt;" to the next "&gt;" without parsing.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"<[^>]+>", RegexOptions.None, 500)]
    private static partial System.Text.RegularExpressions.Regex XmlTagRegex();

    /// <summary>
    /// Used last by StripXmlTagsToPlainText to collapse runs of whitespace, including line breaks,
    /// into single spaces.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex CollapseWhitespaceRegex();

    /// <summary>
    /// Reads macro bytes as Latin-1 text (first 2 MiB), collects URLs and sums the deltas of every
    /// indicator token present. Example: AutoOpen (2.2) plus CreateObject (1.4) gives 3.6, which is
    /// critical. Powershell (4.0) plus URLDownloadToFile (4.2) gives 8.2, which is capped at 6.5 as
    /// the finding delta.
    /// </summary>
    private static void AnalyzeVbaBinaryStrings(byte[] vbaBytes, List<AttachmentSecurityFinding> findings, List<string> extractedUrls, List<string> behavioralIndicators)
    {
        var asciiView = Encoding.Latin1.GetString(vbaBytes, 0, Math.Min(vbaBytes.Length, 2 * 1024 * 1024));

        // Extract macro-embedded URLs
        var macroUrls = UrlInTextRegex().Matches(asciiView);
        foreach (Match u in macroUrls)
        {
            // A trailing NUL is trimmed along with quotes and brackets, since strings in binary
            // macro streams often end in zero bytes.
            extractedUrls.Add(u.Value.TrimEnd('"', '\'', '\0', ')', '>'));
        }

        // Score suspicious API strings commonly used for downloaders/loaders
        var vbaScore = 0.0;
        var detectedApis = new List<string>();

        foreach (var (indicatorToken, indicatorLabel, indicatorSev, indicatorDelta) in SuspiciousVbaIndicators)
        {
            if (asciiView.Contains(indicatorToken, StringComparison.OrdinalIgnoreCase))
            {
                vbaScore += indicatorDelta;
                detectedApis.Add(indicatorLabel);
                behavioralIndicators.Add($"VBA-Analyse: {indicatorLabel}");
            }
        }

        if (detectedApis.Count > 0)
        {
            // The description lists only the first four labels, while the count in the title
            // covers all of them.
            findings.Add(new AttachmentSecurityFinding(
                "SANDBOX_VBA_SUSPICIOUS_BEHAVIOR", vbaScore >= 3.5 ? "critical" : "high", Math.Min(6.5, vbaScore),
                $"Verdächtiges Makro-Verhalten erkannt ({detectedApis.Count} Indikatoren)",
                string.Join(" · ", detectedApis.Take(4))));
        }
    }

    /// <summary>
    /// Returns ("malicious", family) or ("clean", null). Successful lookups are cached for 12
    /// hours. Exceptions, including timeouts and cancellation of ct, return "clean" without
    /// caching, so the next call tries again.
    /// </summary>
    private static async Task<(string Verdict, string? Family)> LookupSha256ThreatIntelAsync(string sha256Hex, CancellationToken ct)
    {
        // Anything other than 64 characters is treated as clean without a network call.
        if (string.IsNullOrWhiteSpace(sha256Hex) || sha256Hex.Length != 64)
        {
            return ("clean", null);
        }

        if (sha256Hex.Equals(EicarSha256, StringComparison.OrdinalIgnoreCase))
        {
            return ("malicious", "EICAR-Test-Signature");
        }

        // Expiry is checked on read, so a stale entry is ignored and replaced even before pruning
        // removes it.
        if (HashVerdictCache.TryGetValue(sha256Hex, out var cached) &&
            DateTimeOffset.UtcNow - cached.CachedAt < TimeSpan.FromHours(12))
        {
            return (cached.Verdict, cached.Family);
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or after 2.0 seconds,
            // whichever comes first.
            cts.CancelAfter(TimeSpan.FromSeconds(2.0));

            // The request is a form-encoded POST asking the MalwareBazaar API for information
            // about this hash.
            using var form = new FormUrlEncodedContent([new KeyValuePair<string, string>("query", "get_info"), new KeyValuePair<string, string>("hash", sha256Hex)]);

            using var resp = await ThreatIntelHttp.PostAsync("https://mb-api.abuse.ch/api/v1/", form, cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token).ConfigureAwait(false);

                // Only a "query_status" of "ok" counts as a hit. Any other status, and any
                // non-success HTTP status, falls through and is cached as clean.
                if (doc.RootElement.TryGetProperty("query_status", out var statusEl) && string.Equals(statusEl.GetString(), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    string family = "KnownMalware";
                    // The family comes from the first result's "signature" string. A missing or
                    // non-string value keeps "KnownMalware".
                    if (doc.RootElement.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Array && dataEl.GetArrayLength() > 0)
                    {
                        var firstItem = dataEl[0];
                        if (firstItem.TryGetProperty("signature", out var sigEl) && sigEl.ValueKind == JsonValueKind.String)
                        {
                            family = sigEl.GetString() ?? "KnownMalware";
                        }
                    }

                    SetHashVerdict(sha256Hex, "malicious", family);
                    return ("malicious", family);
                }
            }
        }
        catch
        {
            // cloud lookup timed out or offline - ignore
            return ("clean", null);
        }

        // Reached on a completed request without a hit; the clean verdict is then cached for 12
        // hours.
        SetHashVerdict(sha256Hex, "clean", null);
        return ("clean", null);
    }

    /// <summary>
    /// Checks header signatures in a fixed order and returns the first match. The extension is
    /// consulted only to name ZIP-based Office files and to recognise SVG and HTML. Anything
    /// unmatched becomes category "binary", with a name derived from the extension.
    /// </summary>
    private static (string FileType, string MimeType, string Category) DetectMagicFileType(ReadOnlySpan<byte> b, string ext, string declaredMime)
    {
        // Windows PE / EXE / DLL (MZ)
        if (b.Length >= 2 && b[0] == 0x4D && b[1] == 0x5A)
            return ("Windows PE Executable (MZ)", "application/x-msdownload", "executable");
        
        // Linux ELF binary
        if (b.Length >= 4 && b[0] == 0x7F && b[1] == 0x45 && b[2] == 0x4C && b[3] == 0x46)
            return ("Linux ELF Executable", "application/x-executable", "executable");

        // Windows Shortcut (.lnk)
        if (b.Length >= 8 && b[0] == 0x4C && b[1] == 0x00 && b[2] == 0x00 && b[3] == 0x00 && b[4] == 0x01 && b[5] == 0x14 && b[6] == 0x02 && b[7] == 0x00)
            return ("Windows Shortcut (.lnk)", "application/x-ms-shortcut", "shortcut");

        // Microsoft Cabinet Archive (.cab) - MSCF
        if (b.Length >= 4 && b[0] == 0x4D && b[1] == 0x53 && b[2] == 0x43 && b[3] == 0x46)
            return ("Microsoft Cabinet Archive (.cab)", "application/vnd.ms-cab-compressed", "cabinet");

        // Legacy Microsoft Office / Linked Storage (OLE2 Compound Document D0 CF 11 E0 A1 B1 1A E1)
        if (b.Length >= 8 && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0 && b[4] == 0xA1 && b[5] == 0xB1 && b[6] == 0x1A && b[7] == 0xE1)
            return ("OLE2 Compound Document (.doc/.xls/.msg)", "application/x-ole-storage", "ole2");

        // OpenXML / ZIP Archives (PK\x03\x04, PK\x05\x06 or PK\x07\x08)
        if (b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B && (b[2] == 0x03 || b[2] == 0x05 || b[2] == 0x07))
        {
            // A ZIP header always gives category "zip". The extension only picks the display name
            // and MIME type, so a .docx with a ZIP header is still handled as a ZIP everywhere.
            if (ext == ".docx" || ext == ".docm" || ext == ".dotm") return ("Microsoft Word OpenXML", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "zip");
            if (ext == ".xlsx" || ext == ".xlsm") return ("Microsoft Excel OpenXML", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "zip");
            if (ext == ".pptx" || ext == ".pptm") return ("Microsoft PowerPoint OpenXML", "application/vnd.openxmlformats-officedocument.presentationml.presentation", "zip");
            return ("ZIP Archive / OpenXML Container", "application/zip", "zip");
        }

        // PDF document (%PDF-)
        if (b.Length >= 5 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46 && b[4] == 0x2D)
            return ("PDF Document", "application/pdf", "pdf");

        // RTF Document ({\rtf)
        if (b.Length >= 5 && b[0] == 0x7B && b[1] == 0x5C && b[2] == 0x72 && b[3] == 0x74 && b[4] == 0x66)
            return ("Rich Text Format (.rtf)", "application/rtf", "rtf");

        // 7-Zip Archive
        if (b.Length >= 6 && b[0] == 0x37 && b[1] == 0x7A && b[2] == 0xBC && b[3] == 0xAF && b[4] == 0x27 && b[5] == 0x1C)
            return ("7-Zip Archive (.7z)", "application/x-7z-compressed", "7z");

        // RAR Archive
        if (b.Length >= 4 && b[0] == 0x52 && b[1] == 0x61 && b[2] == 0x72 && b[3] == 0x21)
            return ("RAR Archive (.rar)", "application/vnd.rar", "rar");

        // VHDX/VHD Disk Container
        if (b.Length >= 8 && b.Slice(0, 8).SequenceEqual("vhdxfile"u8))
            return ("Virtual Hard Disk (.vhdx)", "application/x-vhdx", "disk-image");
        // Disk-image headers are compared as eight ASCII bytes at offset 0.
        if (b.Length >= 8 && b.Slice(0, 8).SequenceEqual("conectix"u8))
            return ("Virtual Hard Disk (.vhd)", "application/x-vhd", "disk-image");

        // Microsoft OneNote Package (.one) - \xE4\x52\x5C\x7B\x8C\xD8\xA7\x4D
        if (b.Length >= 16 && b[0] == 0xE4 && b[1] == 0x52 && b[2] == 0x5C && b[3] == 0x7B && b[4] == 0x8C && b[5] == 0xD8 && b[6] == 0xA7 && b[7] == 0x4D)
            return ("Microsoft OneNote Package (.one)", "application/onenote", "onenote");

        // PNG Image
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return ("PNG Image", "image/png", "image");

        // JPEG Image
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return ("JPEG Image", "image/jpeg", "image");

        // GIF Image
        if (b.Length >= 4 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38)
            return ("GIF Image", "image/gif", "image");

        // Parse plain text heads for structured markup signatures (SVG, HTML)
        var headBytes = b.Slice(0, Math.Min(b.Length, 1024));
        // Only the first 1024 bytes are decoded and leading whitespace is trimmed before the
        // markup tests.
        var headText = Encoding.UTF8.GetString(headBytes).TrimStart();
        // An SVG starting with an XML declaration is recognised only when the extension is .svg,
        // because the test for "<svg" at the very start fails.
        if (headText.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) || (ext == ".svg" && headText.Contains("<svg", StringComparison.OrdinalIgnoreCase)))
            return ("SVG Vector Graphic", "image/svg+xml", "svg");
        // The extension alone is enough for .html, .htm and .shtml, so any unrecognised content
        // with those names is treated as HTML.
        if (headText.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) || headText.StartsWith("<html", StringComparison.OrdinalIgnoreCase) || headText.StartsWith("<script", StringComparison.OrdinalIgnoreCase) || ext == ".html" || ext == ".htm" || ext == ".shtml")
            return ("HTML Document", "text/html", "html");

        // Example: ".csv" gives "CSV-Datei" with the declared MIME type. A name without an
        // extension uses the declared MIME type as the display name.
        return (string.IsNullOrWhiteSpace(ext) ? declaredMime : ext.TrimStart('.').ToUpperInvariant() + "-Datei", declaredMime, "binary");
    }

    /// <summary>
    /// Scans raw bytes for local file headers and reports encryption when any of the first 40 has
    /// general-purpose flag bit 0 set or compression method 99.
    /// </summary>
    private static bool DetectZipEncryptionBit(ReadOnlySpan<byte> b)
    {
        // Search for Local File Header signature "PK\x03\x04"
        int offset = 0;
        int checkedCount = 0;
        // A local file header is 30 bytes, so a match needs 30 bytes from its start for the flag
        // and method fields to be read.
        while (offset <= b.Length - 30 && checkedCount < 40)
        {
            var next = b.Slice(offset).IndexOf("PK\u0003\u0004"u8);
            if (next < 0) break;

            var lfh = offset + next;
            if (lfh + 30 > b.Length) break;

            // General Purpose Bit Flag is at offset +6 (2 bytes)
            var flags = (ushort)(b[lfh + 6] | (b[lfh + 7] << 8));
            // Both fields are little-endian 16-bit values at fixed offsets from the signature.
            var compMethod = (ushort)(b[lfh + 8] | (b[lfh + 9] << 8));

            if ((flags & 0x0001) != 0 || compMethod == 99) // Bit 0 = encrypted flag, or CM 99 = AES encrypted
            {
                return true;
            }

            checkedCount++;
            // Skips only the fixed header, so the next search may find a signature inside this
            // entry's name or data.
            offset = lfh + 30;
        }
        return false;
    }

    private static bool ContainsRtloOrBidiControl(string name)
    {
        foreach (var c in name)
        {
            // Covers the left-to-right and right-to-left marks, the embedding and override
            // controls U+202A–U+202E, and the isolate controls U+2066–U+2069.
            if (c == '\u200E' || c == '\u200F' || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069'))
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasSuspiciousWhitespacePadding(string name)
    {
        // Five spaces in a row, or any tab, counts as padding. Shorter space runs are allowed.
        return name.Contains("     ", StringComparison.Ordinal) || name.Contains("\t", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the last extension is executable or a risky container and the one before it is a
    /// decoy document type. Example: "invoice.pdf.exe" returns ".pdf" and ".exe", while
    /// "invoice.exe" and "archive.tar.exe" return false.
    /// </summary>
    private static bool TryDetectDoubleExtension(string fileName, out string? decoyExt, out string? realExecExt)
    {
        decoyExt = null;
        realExecExt = null;

        // Trailing dots and spaces are stripped first, so "report.pdf.exe. " still ends in ".exe".
        var trimmed = fileName.Trim().TrimEnd('.', ' ');
        var lastExt = GetSafeExtension(trimmed);
        if (!DangerousExecutableExtensions.Contains(lastExt) && !HighRiskContainerExtensions.Contains(lastExt))
        {
            return false;
        }

        // lastExt is known to be non-empty at this point, so the range slice cuts off exactly that
        // extension.
        var base2 = trimmed[..^lastExt.Length].TrimEnd(' ', '.');
        var secondExt = GetSafeExtension(base2);
        if (DecoyDocumentExtensions.Contains(secondExt))
        {
            decoyExt = secondExt;
            realExecExt = lastExt;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Searches for the test string only in files of at most 4096 bytes; larger files always return
    /// false.
    /// </summary>
    private static bool ContainsEicarSignature(ReadOnlySpan<byte> bytes)
    {
        // EICAR standard signature is 68 bytes: X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*
        if (bytes.Length > 4096) return false;
        ReadOnlySpan<byte> eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"u8;
        return bytes.IndexOf(eicar) >= 0;
    }

    /// <summary>
    /// Computes Shannon entropy in bits per byte over the first 256 KiB. Example: two byte values
    /// in equal numbers give 1.0; all 256 values in equal numbers give 8.0. Empty input returns 0.
    /// </summary>
    public static double ComputeShannonEntropy(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return 0.0;

        // sample up to first 256 KB for performance on large payloads
        var inspectLen = Math.Min(data.Length, 256 * 1024);
        // The 256 counters live on the stack, and Clear makes sure they all start at zero.
        Span<int> counts = stackalloc int[256];
        counts.Clear();

        for (int i = 0; i < inspectLen; i++)
        {
            counts[data[i]]++;
        }

        double entropy = 0.0;
        // Each p is a byte value's share of the sampled length, and the sum of −p·log2(p) gives
        // the entropy.
        double invLen = 1.0 / inspectLen;
        for (int i = 0; i < 256; i++)
        {
            if (counts[i] == 0) continue;
            double p = counts[i] * invLen;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }

    /// <summary>
    /// Returns a MimePart's content, up to maxBytes, read in 16 KiB chunks. An attached message
    /// part is serialised in full, with no size limit. Any other entity type yields an empty array,
    /// which the caller skips.
    /// </summary>
    private static async Task<byte[]> ExtractPartBytesAsync(MimeEntity part, int maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        if (part is MimePart mp && mp.Content != null)
        {
            await using var s = mp.Content.Open();
            var buf = new byte[16384];
            int total = 0;
            // Each read asks for no more than what remains, so the total never exceeds maxBytes;
            // content beyond that is not read.
            while (total < maxBytes)
            {
                var read = await s.ReadAsync(buf.AsMemory(0, Math.Min(buf.Length, maxBytes - total)), ct).ConfigureAwait(false);
                if (read <= 0) break;
                ms.Write(buf, 0, read);
                total += read;
            }
        }
        else if (part is MessagePart mpRfc && mpRfc.Message != null)
        {
            await mpRfc.Message.WriteToAsync(ms, ct).ConfigureAwait(false);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Reads at most the smaller of maxEntryBytes and the remaining budget, then subtracts what was
    /// actually read. Example: with 100 KiB of budget and a 512 KiB cap, at most 100 KiB are read
    /// and the budget drops to zero, so later calls return empty arrays.
    /// </summary>
    private static byte[] ReadEntryBounded(ZipArchiveEntry entry, ref long remainingBudget, int maxEntryBytes)
    {
        // A negative budget counts as zero, and the cast to int is safe because the result is
        // never above maxEntryBytes.
        var allowed = (int)Math.Min(maxEntryBytes, Math.Max(0L, remainingBudget));
        if (allowed <= 0) return [];

        using var es = entry.Open();
        using var tmp = new MemoryStream();
        CopyBoundedSync(es, tmp, allowed);
        remainingBudget -= tmp.Length;
        return tmp.ToArray();
    }

    /// <summary>
    /// Copies until maxBytes or end of stream, whichever comes first. Truncation is not signalled,
    /// so callers compare the output length themselves.
    /// </summary>
    private static void CopyBoundedSync(Stream input, Stream output, long maxBytes)
    {
        var buf = new byte[16384];
        long total = 0;
        while (total < maxBytes)
        {
            var read = input.Read(buf, 0, (int)Math.Min(buf.Length, maxBytes - total));
            if (read <= 0) break;
            output.Write(buf, 0, read);
            total += read;
        }
    }

    /// <summary>
    /// Returns the lower-cased extension with its dot, or empty. Example: "Report.PDF " gives
    /// ".pdf" and "data.tar.gz" gives ".gz". If Path.GetExtension throws, the fallback takes
    /// everything from the last dot.
    /// </summary>
    private static string GetSafeExtension(string fileName)
    {
        try
        {
            return Path.GetExtension(fileName.Trim()).ToLowerInvariant();
        }
        catch
        {
            var idx = fileName.LastIndexOf('.');
            return idx >= 0 ? fileName[idx..].ToLowerInvariant() : string.Empty;
        }
    }

    /// <summary>
    /// Decodes at most maxBytes. Encoding.UTF8 replaces invalid sequences with U+FFFD instead of
    /// throwing, so the result is normally the UTF-8 decode. A cut at maxBytes can also split the
    /// last multi-byte character.
    /// </summary>
    private static string DecodeBestEffortText(byte[] bytes, int maxBytes)
    {
        var cap = Math.Min(bytes.Length, maxBytes);
        try
        {
            return Encoding.UTF8.GetString(bytes, 0, cap);
        }
        catch
        {
            return Encoding.Latin1.GetString(bytes, 0, cap);
        }
    }

    /// <summary>
    /// The order matters. Script and style blocks go first, so their code never reaches the text.
    /// Tags go next. Entities are decoded only after that, so an encoded "&amp;lt;b&amp;gt;" ends
    /// up as literal text rather than being removed as a tag.
    /// </summary>
    private static string StripXmlTagsToPlainText(string xmlOrHtml)
    {
        if (string.IsNullOrWhiteSpace(xmlOrHtml)) return string.Empty;
        var s = ScriptOrStyleBlockRegex().Replace(xmlOrHtml, " ");
        s = XmlTagRegex().Replace(s, " ");
        s = WebUtility.HtmlDecode(s);
        s = CollapseWhitespaceRegex().Replace(s, " ");
        return s.Trim();
    }

    /// <summary>
    /// Appends runs of at least 12 printable ASCII bytes, one per line, from the first 256 KiB.
    /// Appending stops once the target builder holds maxChars characters, counting text already in
    /// it.
    /// </summary>
    private static void ExtractPrintablePreviewFromBinary(byte[] bytes, StringBuilder sb, int maxChars)
    {
        var cap = Math.Min(bytes.Length, 256 * 1024);
        var current = new StringBuilder();
        for (int i = 0; i < cap && sb.Length < maxChars; i++)
        {
            var b = bytes[i];
            // Only bytes 32–126 count as printable, so any other byte, such as a line break, tab
            // or UTF-16 zero byte, ends the current run.
            if (b >= 32 && b <= 126)
            {
                current.Append((char)b);
            }
            else
            {
                if (current.Length >= 12)
                {
                    sb.AppendLine(current.ToString());
                }
                current.Clear();
            }
        }
    }

    /// <summary>
    /// Binary units: 1536 bytes is shown as 1.5 KB. F1 formatting uses the current culture, so the
    /// decimal separator can differ between hosts.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1048576.0:F1} MB";
    }
}
