/*
 * Collects DMARC aggregate and TLS-RPT reports from mail, dedups them into one cluster-synced JSON
 * state, and turns that state into totals and a per-tenant dashboard. Inbound SMTP mail and stored
 * mailbox messages both go through IngestMimeMessageAsync. It checks reporter authentication and
 * recipient authorization, expands candidate attachments under a per-message byte budget, parses
 * each payload, then merges, ages out and caps rows in one state update. An in-memory Message-ID
 * cache links the inbound hook to the later webmail hygiene hook, which only acts within ten
 * minutes. A cached set of own-server IPs drives source classification on the dashboard and in
 * DMARC attachment previews.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.EmailAuth;
using Evribex.Storage;
using Evribex.Server.Endpoints;
using Evribex.Protocols.Smtp;


namespace Evribex.Server.Services;

/// <summary>
/// Intake of DMARC aggregate and RFC 8460 TLS-RPT reports into one shared dedup store.
///
/// <para>Three paths use the report parsers:</para>
/// <list type="number">
/// <item><description><b>Inbound capture</b> (<see cref="InspectInboundRawAsync"/>) — messages
/// accepted by the SMTP listener are sniffed for candidate report attachments and parsed in place.
/// Reports are only stored for hosted domains whose recipient is a postmaster or role address
/// or an administrator of that domain's tenant.</description></item>
/// <item><description><b>Mailbox backfill</b> (<see cref="ScanMailboxesAsync"/>) — run once at
/// startup and on operator request.</description></item>
/// <item><description><b>Single attachment preview</b>
/// (<see cref="TryInspectSingleAttachmentForWebmailAsync"/>) — parses a webmail attachment
/// without storing it.</description></item>
/// </list>
///
/// <para>Attachments are decoded into a bounded memory buffer, archives are expanded within a
/// cumulative budget, and XML is parsed with <c>Evribex.Core.IO.SafeXml</c>. When
/// <c>RequireAuthenticatedReporter</c> is set, inbound captures need the receiving server's own
/// <c>Authentication-Results</c> to show a DKIM, DMARC or SPF pass.</para>
/// </summary>
public sealed class PostmasterTelemetryService : BackgroundService
{
    /// <summary>Hard cap on accepted report payload size (message bytes) — large enough for
    /// busy aggregator feeds, bounded against hostile or runaway senders.</summary>
    private const int MaxReportMessageBytes = 15 * 1024 * 1024;

    /// <summary>Oldest rows are evicted when the retained dedup log would
    /// exceed this installation-wide ceiling.</summary>
    private const int MaxStoredDmarcReports = 2_000;
    /// <summary>
    /// Global TLS-RPT ceiling, applied after the per-domain cap inside the same state update; the
    /// 1,500 newest rows by ingestion time survive.
    /// </summary>
    private const int MaxStoredTlsReports = 1_500;

    /// <summary>Per-domain cap: a single high-volume domain would otherwise crowd every other
    /// domain out of the global report slots.</summary>
    private const int MaxStoredDmarcPerDomain = 250;
    /// <summary>
    /// For this cap, TLS-RPT rows are grouped by the first entry of their alphabetically sorted
    /// Domains list, so a report covering several domains counts only against that first domain.
    /// </summary>
    private const int MaxStoredTlsPerDomain = 200;

    /// <summary>Per-message limits against zip/gzip bombs: the cumulative budget bounds the total
    /// decoded and expanded bytes of all report attachments of one message.</summary>
    private const int MaxReportAttachmentsPerEmail = 4;
    /// <summary>
    /// Charged with the size of every expanded payload, and the decode buffer of each later
    /// attachment is limited to what remains of it. Example: a first payload of 10 MiB leaves 6
    /// MiB, so the next attachment may decode to at most 6 MiB.
    /// </summary>
    private const int MaxCumulativeDecompressedBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound for one decoded attachment buffer; it equals the cumulative budget, so once any
    /// payload has been charged the remaining budget is the tighter limit.
    /// </summary>
    private const int MaxDecompressedEntryBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Records past this count are ignored while parsing, so the stored totals only cover the first
    /// 2,000 records of a report.
    /// </summary>
    private const int MaxDmarcRecordsPerReport = 2_000;
    /// <summary>
    /// The TLS-RPT parser ignores policies beyond the 64th; the same value also caps the length of
    /// the hygiene folder name in characters.
    /// </summary>
    private const int MaxTlsRptPoliciesPerReport = 64;
    /// <summary>
    /// Only the first 100 failure-detail entries of each policy are turned into detail strings.
    /// </summary>
    private const int MaxTlsRptFailureDetailsPerPolicy = 100;

    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly IOptions<SmtpOptions> _smtpOpts;
    private readonly ILogger<PostmasterTelemetryService> _logger;
    /// <summary>
    /// Holds the settings, both report logs and the backfill flag; in this class every change goes
    /// through UpdateAsync, and reads use the Current snapshot.
    /// </summary>
    private readonly ClusterJsonStateStore<PostmasterTelemetryState> _state;

    /// <summary>Short-lived memory of Message-IDs already parsed on the inbound hook, so the
    /// optional mailbox hygiene (mark-read/move) can be applied to the stored copy that was just
    /// delivered to an INBOX — without rescanning or re-parsing mailboxes. Bounded and self-pruning.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentIngestedMsgIds =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cached IPs treated as "our own server" for sender alignment diagnostics. Populated
    /// from configured <see cref="PostmasterTelemetrySettings.TrustedOwnIps"/> plus local interface addresses and DNS
    /// of <see cref="SmtpOptions.ServerHostName"/> / <see cref="SmtpOptions.EffectiveHeloHostname"/>.</summary>
    private volatile HashSet<string> _cachedOwnIps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first GetOwnServerIpsAsync call refresh the cache; UpdateSettingsAsync
    /// resets it to MinValue to force the next refresh.
    /// </summary>
    private DateTimeOffset _ownIpsRefreshedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Limits JSON nesting for untrusted TLS-RPT payloads; deeper input makes JsonNode.Parse throw,
    /// which TryParseStoredTlsRpt turns into a rejection.
    /// </summary>
    private static readonly JsonDocumentOptions SafeJsonDocOptions = new()
    {
        MaxDepth = 32,
    };

    /// <summary>
    /// Property lookups are case-sensitive, so only names in exactly this case, such as "policies"
    /// or "organization-name", are read.
    /// </summary>
    private static readonly JsonNodeOptions SafeJsonNodeOptions = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Role mailbox local parts that receive DMARC aggregate and TLS-RPT mail in addition
    /// to a domain's configured postmaster address.</summary>
    private static readonly HashSet<string> ReportMailboxRoleLocals = new(StringComparer.OrdinalIgnoreCase)
    {
        "postmaster",
        "abuse",
        "dmarc",
        "rua",
        "tlsrpt",
        "tls-rpt",
        "dmarc-rua",
        "dmarc-reports",
        "reports",
        "security",
        "hostmaster",
        "admin",
    };

    /// <summary>Compact, no indent for the state file.</summary>
    private static readonly JsonSerializerOptions StateJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    public PostmasterTelemetryService(
        IOptions<StorageOptions> storageOptions,
        IMailStore mailStore,
        IBlobStore blobStore,
        IOptions<SmtpOptions> smtpOpts,
        IClusterCoordinator cluster,
        ILogger<PostmasterTelemetryService> logger)
    {
        _mailStore = mailStore;
        _blobStore = blobStore;
        _smtpOpts = smtpOpts;
        _logger = logger;
        // The state file sits directly in the configured data directory; the store object is built
        // here and joins the cluster later, in ExecuteAsync.
        var path = Path.Combine(storageOptions.Value.DataDirectory, "postmaster-telemetry.json");
        _state = new ClusterJsonStateStore<PostmasterTelemetryState>(
            path,
            "postmaster_telemetry_v1",
            "postmaster-telemetry",
            cluster,
            logger,
            StateJson);
    }

    /// <summary>
    /// Startup order matters: cluster state is loaded first so settings and report logs are
    /// current. After an 8-second cancellable delay the own-IP cache is filled, and the full
    /// mailbox backfill runs only while the shared InitialBackfillCompleted flag is unset. A node
    /// starting against state where the flag is already set skips the scan.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _state.InitializeFromClusterAsync(stoppingToken, MergeClusterStates).ConfigureAwait(false);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken).ConfigureAwait(false);
            await RefreshOwnServerIpsAsync(stoppingToken).ConfigureAwait(false);
            if (!_state.Current.InitialBackfillCompleted)
            {
                // Scans every tenant (null tenant) and takes up to MaxStoredDmarcPerDomain, 250,
                // of the newest candidate messages per folder, without hygiene; the scanned count
                // is discarded.
                var (dmarcAdded, tlsAdded, _) = await ScanMailboxesAsync(null, MaxStoredDmarcPerDomain, false, stoppingToken).ConfigureAwait(false);
                // The flag is only set after the scan returns; an exception during the scan skips
                // this update, so the backfill runs again on the next start.
                await _state.UpdateAsync(s =>
                {
                    s.InitialBackfillCompleted = true;
                    return s;
                }, stoppingToken).ConfigureAwait(false);
                if (dmarcAdded + tlsAdded > 0)
                {
                    _logger.LogInformation(
                        "Postmaster telemetry initial backfill imported {Dmarc} DMARC and {Tls} TLS-RPT report(s).",
                        dmarcAdded,
                        tlsAdded);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and leaves ExecuteAsync; any other failure
            // only costs the backfill and is logged at debug level.
            _logger.LogDebug(ex, "Postmaster telemetry startup backfill skipped.");
        }
    }

    /// <summary>
    /// Merge callback given to InitializeFromClusterAsync. It appends local reports whose DedupKey,
    /// compared case-insensitively, is not yet in the shared log, changing the shared instance in
    /// place; local settings and the local backfill flag are not carried over. Example: shared keys
    /// {a, b} and local keys {b, c} give shared {a, b, c} and a non-null result.
    /// </summary>
    private static PostmasterTelemetryState? MergeClusterStates(
        PostmasterTelemetryState shared,
        PostmasterTelemetryState local)
    {
        // Union the report dedup logs of both states; null means the local copy added nothing.
        bool changed = false;
        var dmarcSeen = shared.DmarcReports.Select(r => r.DedupKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var r in local.DmarcReports)
        {
            // Add returning false marks a duplicate; because new keys also go into the set,
            // duplicates inside the local list itself are kept out too.
            if (!dmarcSeen.Add(r.DedupKey))
            {
                continue;
            }
            shared.DmarcReports.Add(r);
            changed = true;
        }
        var tlsSeen = shared.TlsRptReports.Select(r => r.DedupKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var r in local.TlsRptReports)
        {
            if (!tlsSeen.Add(r.DedupKey))
            {
                continue;
            }
            shared.TlsRptReports.Add(r);
            changed = true;
        }
        return changed ? shared : null;
    }

    // ---------------------------------------------------------------------
    // Lightweight inbound capture: called from the SMTP receiving pipeline.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Fast pre-parse heuristic: reject obvious non-report mail without parsing MIME.
    /// Conservative — false positives only cost a MIME parse.
    /// </summary>
    public static bool MayContainPostmasterReport(ReadOnlySpan<byte> rawMessage)
    {
        // Empty input and anything over the 15 MiB report cap are rejected before scanning, so
        // oversized mail never reaches the MIME parser by this path.
        if (rawMessage.Length == 0 || rawMessage.Length > MaxReportMessageBytes)
        {
            return false;
        }
        // Only the first 48 KiB are searched, which covers the headers and the start of the body;
        // a marker that appears only later is not found.
        var span = rawMessage[..Math.Min(rawMessage.Length, 48 * 1024)];
        // Any one marker is enough; the list mixes subject text, a file-name suffix and report
        // field names.
        return ContainsAsciiIgnoreCase(span, "report domain:") ||
               ContainsAsciiIgnoreCase(span, "dmarc") ||
               ContainsAsciiIgnoreCase(span, "tlsrpt") ||
               ContainsAsciiIgnoreCase(span, "tls-report") ||
               ContainsAsciiIgnoreCase(span, ".xml.gz") ||
               ContainsAsciiIgnoreCase(span, "report-id");
    }

    /// <summary>
    /// Naive substring search that costs up to the haystack length times the needle length in byte
    /// comparisons; the lowered needle lives on the stack, which suits the short literal needles
    /// used in this class.
    /// </summary>
    private static bool ContainsAsciiIgnoreCase(ReadOnlySpan<byte> hay, string needle)
    {
        // needle is ASCII; lower-case both sides.
        Span<byte> needleLower = stackalloc byte[needle.Length];
        for (int i = 0; i < needle.Length; i++)
        {
            needleLower[i] = (byte)char.ToLowerInvariant(needle[i]);
        }
        for (int i = 0; i + needleLower.Length <= hay.Length; i++)
        {
            int j = 0;
            // OR-ing 0x20 sets the ASCII lowercase bit on both sides, so 'D' (0x44) and 'd' (0x64)
            // both compare as 0x64.
            while (j < needleLower.Length && (hay[i + j] | 0x20) == (needleLower[j] | 0x20))
            {
                j++;
            }
            // j reaches the needle length only when every byte matched; this is the only early
            // return.
            if (j == needleLower.Length)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Called after every successful inbound SMTP delivery. Sniffs attachments that
    /// look like aggregate/TLS-RPT reports, parses them, and dedups into the shared state.</summary>
    public async Task InspectInboundRawAsync(
        string? envelopeFrom,
        IReadOnlyList<string> envelopeRecipients,
        ReadOnlyMemory<byte> rawMessage,
        CancellationToken ct = default)
    {
        // Settings are read from the current snapshot on every call, so turning AutoIngestEnabled
        // on or off applies to the next delivery without a restart.
        var settings = _state.Current.Settings;
        if (!settings.AutoIngestEnabled)
        {
            return;
        }

        // Cheap pre-parse filter to avoid burning a MIME parse on every transactional mail.
        if (!MayContainPostmasterReport(rawMessage.Span))
        {
            return;
        }

        // TryGetArray succeeds when the memory is backed by a managed array, so the MemoryStream
        // can wrap it without a copy; otherwise ToArray copies the bytes once.
        var seg = System.Runtime.InteropServices.MemoryMarshal.TryGetArray(rawMessage, out var arr) ? arr : new ArraySegment<byte>(rawMessage.ToArray());
        MimeMessage mime;
        using (var ms = new MemoryStream(seg.Array!, seg.Offset, seg.Count, writable: false))
        {
            // The whole message is parsed only after the byte heuristic passes; this method
            // catches nothing, so a parse exception reaches the caller.
            mime = await MimeMessage.LoadAsync(ms, ct).ConfigureAwait(false);
        }
        // Inbound mail is held to RequireAuthenticatedReporter and to recipient-based tenant
        // authorization, while the mailbox backfill passes enforceAuthSetting false.
        var (dmarcAdded, tlsAdded, matchedExisting) = await IngestMimeMessageAsync(
            mime,
            requireHostedDomain: true,
            enforceAuthSetting: true,
            ct,
            envelopeRecipients).ConfigureAwait(false);
        // Also remember the Message-ID when the payload was already known (same report delivered to another hosted recipient).
        if ((dmarcAdded + tlsAdded > 0 || matchedExisting) && !string.IsNullOrWhiteSpace(mime.MessageId))
        {
            // Sweeping before the insert keeps the cache bounded under steady load; the normalized
            // key lets the hygiene hook match the stored copy's header whatever its brackets or
            // case.
            SweepRecentMessageIds();
            _recentIngestedMsgIds[NormalizeMsgId(mime.MessageId)] = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Webmail hook: after SMTP delivery stored a copy for a direct recipient, optionally apply
    /// read / folder-move behavior to that copy when its Message-ID was just ingested.
    /// </summary>
    public async Task ApplyMailboxHygieneIfIngestedAsync(
        Principal recipient,
        Mailbox inbox,
        MailMessageMeta stored,
        CancellationToken ct = default)
    {
        var settings = _state.Current.Settings;
        // Returns before any lookup when neither hygiene behaviour is enabled.
        if (!settings.AutoMarkRead && !settings.AutoMoveToFolder)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(stored.MessageIdHeader))
        {
            return;
        }
        var key = NormalizeMsgId(stored.MessageIdHeader);
        // The pairing only holds for ten minutes and only on this node, since the cache is in
        // memory. Example: a Message-ID ingested nine minutes ago is handled; one ingested eleven
        // minutes ago, or never seen here, leaves the copy untouched.
        if (!_recentIngestedMsgIds.TryGetValue(key, out var at) || DateTimeOffset.UtcNow - at > TimeSpan.FromMinutes(10))
        {
            return;
        }
        await ApplyHygieneToStoredMessageAsync(recipient.Id, inbox.Id, stored, settings, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Used by the inbound hook and by the INBOX branch of the mailbox scan. Marking read keeps
    /// existing flags and keywords and only adds Seen. A move goes to a folder of the owner matched
    /// by name case-insensitively, which is created when absent. Failures other than cancellation
    /// are logged at debug level and do not propagate.
    /// </summary>
    private async Task ApplyHygieneToStoredMessageAsync(
        Guid principalId,
        Guid currentMailboxId,
        MailMessageMeta stored,
        PostmasterTelemetrySettings settings,
        CancellationToken ct)
    {
        try
        {
            if (settings.AutoMarkRead && (stored.Flags & MessageFlags.Seen) == 0)
            {
                await _mailStore.UpdateMessageFlagsAsync(
                    stored.Id,
                    stored.Flags | MessageFlags.Seen,
                    stored.Keywords ?? Array.Empty<string>(),
                    ct).ConfigureAwait(false);
            }
            if (settings.AutoMoveToFolder)
            {
                // A blank folder setting falls back to DMARC-Reports; the name is trimmed and cut
                // to 64 characters, the same limit UpdateSettingsAsync applies when saving.
                var folderName = string.IsNullOrWhiteSpace(settings.TargetFolderName) ? "DMARC-Reports" : settings.TargetFolderName.Trim();
                if (folderName.Length > MaxTlsRptPoliciesPerReport)
                {
                    folderName = folderName[..MaxTlsRptPoliciesPerReport];
                }
                var mailboxes = await _mailStore.ListMailboxesAsync(principalId, ct).ConfigureAwait(false);
                var target = mailboxes.FirstOrDefault(b => b.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase));
                if (target is null)
                {
                    target = new Mailbox { PrincipalId = principalId, Name = folderName };
                    await _mailStore.UpsertMailboxAsync(target, ct).ConfigureAwait(false);
                }
                // No move is made when the message already sits in the target, for example when
                // the configured folder name is the inbox the copy was delivered to.
                if (target.Id != currentMailboxId)
                {
                    await _mailStore.MoveMessageAsync(stored.Id, target.Id, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not apply postmaster mailbox hygiene for message {MessageId}.", stored.Id);
        }
    }

    // ---------------------------------------------------------------------
    // Archived mailbox backfill + hygiene scan.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Scans the mailboxes of postmaster/role-address users and administrators, either of one
    /// tenant (when <paramref name="tenantId"/> is set) or of every tenant (when null). Inbox,
    /// archive and report-named folders are searched for messages that look like reports; found
    /// reports are deduped into the state and, when <paramref name="applyHygiene"/> is set, INBOX
    /// copies are marked read / moved to the configured folder.
    /// </summary>
    public async Task<(int dmarcAdded, int tlsAdded, int scanned)> ScanMailboxesAsync(
        Guid? tenantId,
        int maxMessagesPerFolder = 300,
        bool applyHygiene = false,
        CancellationToken ct = default)
    {
        // The domain list is filtered by the tenant argument; with no domains there is nobody to
        // scan and zeros are returned.
        var domains = await _mailStore.ListDomainsAsync(tenantId, ct).ConfigureAwait(false);
        if (domains.Count == 0)
        {
            return (0, 0, 0);
        }
        // Keyed by principal Id, so a user reached through several domains, role prefixes or the
        // admin list is scanned once.
        var principalsToScan = new Dictionary<Guid, Principal>();
        // Six role prefixes are tried per domain, a subset of ReportMailboxRoleLocals; only
        // existing, undeleted User principals are added.
        var roleAddressPrefixes = new[] { "abuse@", "postmaster@", "dmarc@", "rua@", "tlsrpt@", "security@" };
        foreach (var domain in domains)
        {
            if (!string.IsNullOrWhiteSpace(domain.PostmasterAddress))
            {
                var postmaster = await _mailStore.GetPrincipalByAddressAsync(domain.PostmasterAddress, ct).ConfigureAwait(false);
                if (postmaster is not null && postmaster.Type == PrincipalType.User && postmaster.DeletedAtUtc is null)
                {
                    principalsToScan[postmaster.Id] = postmaster;
                }
            }
            foreach (var prefix in roleAddressPrefixes)
            {
                var rolePrincipal = await _mailStore.GetPrincipalByAddressAsync(prefix + domain.Name, ct).ConfigureAwait(false);
                if (rolePrincipal is not null && rolePrincipal.Type == PrincipalType.User && rolePrincipal.DeletedAtUtc is null)
                {
                    principalsToScan[rolePrincipal.Id] = rolePrincipal;
                }
            }
        }
        var principals = await _mailStore.ListPrincipalsAsync(tenantId, null, false, ct).ConfigureAwait(false);
        // Every server or tenant administrator user in scope is added as well, whether or not they
        // own a report address.
        foreach (var admin in principals.Where(static p => p.Type == PrincipalType.User && p.Role is AdminRole.ServerAdmin or AdminRole.TenantAdmin))
        {
            principalsToScan[admin.Id] = admin;
        }

        int dmarcAdded = 0, tlsAdded = 0, scanned = 0;
        var settings = _state.Current.Settings;
        foreach (var principal in principalsToScan.Values)
        {
            var mailboxes = await _mailStore.ListMailboxesAsync(principal.Id, ct).ConfigureAwait(false);
            // Only INBOX and Archive special-use folders, plus folders whose name contains "DMARC"
            // or "Report", are searched; this includes the default DMARC-Reports hygiene target.
            var reportMailboxes = mailboxes
                .Where(static b => b.SpecialUse is SpecialUseFolder.Inbox or SpecialUseFolder.Archive
                    || b.Name.Contains("DMARC", StringComparison.OrdinalIgnoreCase)
                    || b.Name.Contains("Report", StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var mailbox in reportMailboxes)
            {
                var messages = await _mailStore.ListMessagesInMailboxAsync(mailbox.Id, false, ct).ConfigureAwait(false);
                // Messages are filtered by subject and sender text only, newest first, and capped
                // per folder; a report whose subject and From both lack the markers is never
                // opened.
                var candidates = messages
                    .Where(static m => m.DeletedAtUtc is null && LooksLikeReportSubjectOrSender(m.Subject, m.FromAddress))
                    .OrderByDescending(static m => m.InternalDateUtc)
                    .Take(maxMessagesPerFolder)
                    .ToList();
                foreach (var meta in candidates)
                {
                    ct.ThrowIfCancellationRequested();
                    // Messages without a blob hash or over 15 MiB are skipped and do not count
                    // toward scanned.
                    if (string.IsNullOrEmpty(meta.BlobSha256Hex) || meta.SizeBytes > MaxReportMessageBytes)
                    {
                        continue;
                    }
                    scanned++;
                    try
                    {
                        await using var blob = await _blobStore.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
                        if (blob is null)
                        {
                            continue;
                        }
                        // The blob is read with the same 15 MiB bound used for inbound mail before
                        // MIME parsing.
                        var raw = await Evribex.Core.Diagnostics.BoundedStreamHelper.ReadBoundedAsync(blob, MaxReportMessageBytes, ct).ConfigureAwait(false);
                        using var ms = new MemoryStream(raw, writable: false);
                        var mime = await MimeMessage.LoadAsync(ms, ct).ConfigureAwait(false);
                        // The backfill skips the authenticated-reporter requirement and passes no
                        // envelope recipients, so authorization comes from the owning principal's
                        // tenant through expectedTenantId.
                        var (d, t, matched) = await IngestMimeMessageAsync(
                            mime,
                            requireHostedDomain: true,
                            enforceAuthSetting: false,
                            ct,
                            null,
                            principal.TenantId).ConfigureAwait(false);
                        dmarcAdded += d;
                        tlsAdded += t;
                        // Hygiene applies only to INBOX copies, and also when the report was
                        // already stored, so rerunning a scan can still tidy copies of reports
                        // ingested earlier.
                        if (applyHygiene && mailbox.SpecialUse == SpecialUseFolder.Inbox && (d + t > 0 || matched))
                        {
                            await ApplyHygieneToStoredMessageAsync(principal.Id, mailbox.Id, meta, settings, ct).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Unreadable or malformed stored message: skip it.
                    }
                }
            }
        }
        return (dmarcAdded, tlsAdded, scanned);
    }

    /// <summary>
    /// Case-insensitive markers on subject and From; a null subject or sender is treated as empty
    /// and simply does not match.
    /// </summary>
    private static bool LooksLikeReportSubjectOrSender(string? subject, string? from)
    {
        var s = subject ?? string.Empty;
        var f = from ?? string.Empty;
        return s.Contains("Report Domain:", StringComparison.OrdinalIgnoreCase) ||
               s.Contains("Report-ID", StringComparison.OrdinalIgnoreCase) ||
               s.Contains("DMARC", StringComparison.OrdinalIgnoreCase) ||
               s.Contains("TLS-RPT", StringComparison.OrdinalIgnoreCase) ||
               s.Contains("TLS Report", StringComparison.OrdinalIgnoreCase) ||
               f.Contains("dmarc", StringComparison.OrdinalIgnoreCase) ||
               f.Contains("tlsrpt", StringComparison.OrdinalIgnoreCase) ||
               f.Contains("noreply-smtp-tls", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the report attachments of one message and dedups them into the shared state.
    /// With <paramref name="requireHostedDomain"/>, only reports for active hosted domains are kept,
    /// restricted to the tenants authorized by the envelope recipients or by
    /// <paramref name="expectedTenantId"/>.
    /// </summary>
    public async Task<(int dmarcAdded, int tlsAdded, bool matchedExisting)> IngestMimeMessageAsync(
        MimeMessage mime,
        bool requireHostedDomain,
        bool enforceAuthSetting,
        CancellationToken ct = default,
        IReadOnlyList<string>? envelopeRecipients = null,
        Guid? expectedTenantId = null)
    {
        // Settings are captured once at entry, so a change made while this call runs does not
        // affect it.
        var settings = _state.Current.Settings;
        // Reporter authentication comes from the Authentication-Results header that
        // AuthenticationResultsReader.FindOwn matches to the configured ServerHostName. A pass
        // from any one of DKIM, DMARC or SPF counts; no such header counts as unauthenticated.
        var ownResults = AuthenticationResultsReader.FindOwn(mime.Headers, _smtpOpts.Value.ServerHostName);
        var reporterAuthenticated = ownResults is not null &&
            (ownResults.Result("dkim") == "pass" || ownResults.Result("dmarc") == "pass" || ownResults.Result("spf") == "pass");
        // The authentication result is saved on each report as ReporterAuthenticated either way;
        // it only rejects the message when the caller asks for enforcement and the setting is on.
        if (enforceAuthSetting && settings.RequireAuthenticatedReporter && !reporterAuthenticated)
        {
            return (0, 0, false);
        }

        Dictionary<string, MailDomain>? hostedDomainsByName = null;
        HashSet<Guid>? authorizedTenants = null;
        // Without requireHostedDomain both maps stay null and IsDomainAuthorized accepts any
        // domain.
        if (requireHostedDomain)
        {
            var domains = await _mailStore.ListDomainsAsync(null, ct).ConfigureAwait(false);
            hostedDomainsByName = new Dictionary<string, MailDomain>(StringComparer.OrdinalIgnoreCase);
            var postmastersByTenant = new Dictionary<Guid, HashSet<string>>();
            foreach (var domain in domains)
            {
                // Inactive domains are left out of the map, so reports about them are dropped and
                // recipients at them authorize nothing.
                if (!domain.IsActive)
                {
                    continue;
                }
                var normalizedName = domain.Name.Trim().ToLowerInvariant();
                hostedDomainsByName[normalizedName] = domain;
                if (!string.IsNullOrWhiteSpace(domain.PostmasterAddress))
                {
                    if (!postmastersByTenant.TryGetValue(domain.TenantId, out var postmasters))
                    {
                        postmasters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        postmastersByTenant[domain.TenantId] = postmasters;
                    }
                    // Postmaster addresses are grouped per tenant. A recipient qualifies when it
                    // equals the postmaster address of any domain in its own domain's tenant, even
                    // one configured for another domain of that tenant.
                    postmasters.Add(domain.PostmasterAddress.Trim().ToLowerInvariant());
                }
            }

            // Inbound path: each recipient can only authorize the tenant that owns its own domain;
            // recipients at foreign or inactive domains are ignored.
            if (envelopeRecipients is not null)
            {
                authorizedTenants = new HashSet<Guid>();
                // Only the first 25 recipients are checked, which bounds the principal lookups per
                // message.
                foreach (var recipient in envelopeRecipients.Take(25))
                {
                    // Angle brackets are stripped and the address goes through
                    // DeliveryInsightService.WithoutVerp before lowercasing, so the checks below
                    // see one normalized form.
                    var address = DeliveryInsightService.WithoutVerp((recipient ?? string.Empty).Trim().Trim('<', '>')).ToLowerInvariant();
                    var atIndex = address.LastIndexOf('@');
                    // Splitting at the last '@' rejects a missing '@' (index -1), an empty local
                    // part (index 0) and an empty domain ('@' as last character).
                    if (atIndex <= 0 || atIndex >= address.Length - 1)
                    {
                        continue;
                    }
                    var localPart = address[..atIndex];
                    var domainName = address[(atIndex + 1)..];
                    if (!hostedDomainsByName.TryGetValue(domainName, out var domObj))
                    {
                        continue;
                    }
                    var isReportRecipient =
                        (postmastersByTenant.TryGetValue(domObj.TenantId, out var tenantPostmasters) && tenantPostmasters.Contains(address)) ||
                        ReportMailboxRoleLocals.Contains(localPart);
                    // The principal lookup is only made when the address is neither a tenant
                    // postmaster nor a role local part; it accepts an active, undeleted
                    // administrator user of that same tenant.
                    if (!isReportRecipient)
                    {
                        var principal = await _mailStore.GetPrincipalByAddressAsync(address, ct).ConfigureAwait(false);
                        if (principal is not null &&
                            principal.Type == PrincipalType.User &&
                            principal.IsActive &&
                            principal.DeletedAtUtc is null &&
                            principal.TenantId == domObj.TenantId &&
                            principal.Role is AdminRole.ServerAdmin or AdminRole.TenantAdmin)
                        {
                            isReportRecipient = true;
                        }
                    }
                    if (isReportRecipient)
                    {
                        authorizedTenants.Add(domObj.TenantId);
                    }
                }
                // When recipients were given but none qualifies, nothing is parsed or stored, even
                // if the message holds valid reports.
                if (authorizedTenants.Count == 0)
                {
                    return (0, 0, false);
                }
            }
            else if (expectedTenantId is { } expected && expected != Guid.Empty)
            {
                // Backfill path: reports are limited to the scanning principal's tenant; a null or
                // empty Guid leaves authorizedTenants null, so any active hosted domain is
                // accepted.
                authorizedTenants = new HashSet<Guid> { expected };
            }
        }

        // When hosting is required, an unknown or inactive domain fails, and a tenant set, when
        // present, must contain the domain's tenant.
        bool IsDomainAuthorized(string domainName)
        {
            if (hostedDomainsByName is null)
            {
                return true;
            }
            if (!hostedDomainsByName.TryGetValue(domainName, out var hosted))
            {
                return false;
            }
            return authorizedTenants is null || authorizedTenants.Contains(hosted.TenantId);
        }

        // The first From address, lowercased, is saved on each report as ReporterFrom; it is empty
        // when From has no mailbox.
        var reporterFrom = mime.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? string.Empty;
        var foundDmarc = new List<StoredDmarcReport>();
        var foundTls = new List<StoredTlsRptReport>();
        var processedAttachments = 0;
        long remainingDecompressedBudget = MaxCumulativeDecompressedBytes;
        // Leaf MIME parts are visited in document order. The loop stops after four candidate
        // attachments or once the budget is spent; parts that are not candidates do not count
        // toward the four.
        foreach (var part in mime.BodyParts.OfType<MimePart>())
        {
            if (processedAttachments >= MaxReportAttachmentsPerEmail || remainingDecompressedBudget <= 0)
            {
                break;
            }
            // The file name falls back to the Content-Type name parameter; the MIME type is
            // lowercased because IsCandidateReportPart compares exact lowercase strings.
            var fileName = (part.FileName ?? part.ContentType?.Name ?? string.Empty).Trim();
            var mimeType = (part.ContentType?.MimeType ?? string.Empty).ToLowerInvariant();
            if (!IsCandidateReportPart(fileName, mimeType) || part.Content is null)
            {
                continue;
            }
            processedAttachments++;
            byte[] decoded;
            try
            {
                // The decode buffer is capped at the smaller of the per-entry limit and what
                // remains of the message budget; overflowing it throws
                // ReportSizeExceededException, which skips only this part. Decoding itself is not
                // charged, only the expanded payloads below.
                using var bounded = new BoundedMemoryWriteStream(Math.Min(MaxDecompressedEntryBytes, remainingDecompressedBudget));
                await part.Content.DecodeToAsync(bounded, ct).ConfigureAwait(false);
                if (bounded.Length == 0)
                {
                    continue;
                }
                decoded = bounded.ToArray();
            }
            catch (ReportSizeExceededException)
            {
                continue;
            }

            // The remaining budget is the expansion limit, and each payload is charged as it
            // arrives. Example: with the full 16 MiB left, a zip with entries of 9 MiB and 5 MiB
            // leaves 2 MiB for later attachments.
            foreach (var (_, payload) in ExpandArchiveOrSingle(fileName, decoded, remainingDecompressedBudget))
            {
                // Empty payloads, and payloads larger than what is left, are skipped without being
                // charged.
                if (payload.Length == 0 || payload.Length > remainingDecompressedBudget)
                {
                    continue;
                }
                remainingDecompressedBudget -= payload.Length;
                // DMARC is tried first; its parser needs "<feedback" in the first 2 KiB, so JSON
                // payloads fall through to the TLS-RPT parser.
                if (TryParseStoredDmarc(payload, reporterFrom, reporterAuthenticated, out var dmarc) && dmarc is not null)
                {
                    // A DMARC report is kept or dropped as a whole, decided by its single
                    // published domain.
                    if (IsDomainAuthorized(dmarc.Domain))
                    {
                        foundDmarc.Add(dmarc);
                    }
                }
                else if (TryParseStoredTlsRpt(payload, reporterFrom, reporterAuthenticated, out var tls) && tls is not null)
                {
                    // A TLS-RPT report can cover several domains, so it is filtered per policy and
                    // only the authorized part is kept.
                    var keptPolicies = tls.Policies.Where(p => IsDomainAuthorized(p.PolicyDomain)).ToList();
                    if (keptPolicies.Count > 0)
                    {
                        var keptDomains = keptPolicies
                            .Select(static p => p.PolicyDomain)
                            .Where(static d => d.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(static d => d, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // A policy with an empty policy-domain only passes the filter when no
                        // hosting check applies; if none of the kept policies names a domain, the
                        // report is dropped.
                        if (keptDomains.Count > 0)
                        {
                            // The report is rewritten to its authorized subset: totals are
                            // recomputed from the kept policies and the DedupKey is rebuilt over
                            // the kept domains. Example: for a report on a.example and b.example
                            // where only a.example is allowed, the key becomes "org|a.example|id"
                            // instead of "org|a.example,b.example|id".
                            tls.Policies = keptPolicies;
                            tls.Domains = keptDomains;
                            tls.TotalSuccessfulSessions = keptPolicies.Sum(static p => p.SuccessfulSessions);
                            tls.TotalFailedSessions = keptPolicies.Sum(static p => p.FailedSessions);
                            tls.DedupKey = $"{tls.OrganizationName.ToLowerInvariant()}|{string.Join(',', keptDomains)}|{tls.ReportId}";
                            foundTls.Add(tls);
                        }
                    }
                }
                // Stops expanding further entries of this attachment once the budget is spent; the
                // outer loop then stops at its next check.
                if (remainingDecompressedBudget <= 0)
                {
                    break;
                }
            }
        }
        // Mail without a usable, authorized report returns here, before any state write.
        if (foundDmarc.Count == 0 && foundTls.Count == 0)
        {
            return (0, 0, false);
        }

        var dmarcAdded = 0;
        var tlsAdded = 0;
        var matchedExisting = false;
        // Merging, ageing and capping all happen in one UpdateAsync callback, so the three steps
        // work on the same state.
        await _state.UpdateAsync(st =>
        {
            // Resetting here ties the counters to the state passed to this run of the callback,
            // not to values left over from before it.
            dmarcAdded = 0;
            tlsAdded = 0;
            matchedExisting = false;
            // Retention is clamped to 7..365 days whatever value is stored. Example: RetentionDays
            // 3 keeps 7 days of reports, and 1000 keeps 365.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(st.Settings.RetentionDays, 7, 365));
            var existDmarc = st.DmarcReports.Select(static r => r.DedupKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var d in foundDmarc)
            {
                // A found report whose key already exists is not replaced; it only sets
                // matchedExisting, which callers use to apply hygiene to duplicates.
                if (existDmarc.Add(d.DedupKey))
                {
                    st.DmarcReports.Add(d);
                    dmarcAdded++;
                }
                else
                {
                    matchedExisting = true;
                }
            }
            var existTls = st.TlsRptReports.Select(static r => r.DedupKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var r in foundTls)
            {
                if (existTls.Add(r.DedupKey))
                {
                    st.TlsRptReports.Add(r);
                    tlsAdded++;
                }
                else
                {
                    matchedExisting = true;
                }
            }
            // Trimming first drops rows ingested before the cutoff, then keeps the newest 250 per
            // domain, then the newest 2,000 overall. Example: 300 recent rows for one domain and
            // 100 for another keep 250 + 100 = 350. Age is judged by ingestion time, not by the
            // report period.
            st.DmarcReports = st.DmarcReports
                .Where(r => r.IngestedAtUtc >= cutoff)
                .GroupBy(r => r.Domain, StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g.OrderByDescending(r => r.IngestedAtUtc).Take(MaxStoredDmarcPerDomain))
                .OrderByDescending(r => r.IngestedAtUtc)
                .Take(MaxStoredDmarcReports)
                .ToList();
            // Same trimming for TLS-RPT with 200 per group and 1,500 overall, grouped by first
            // domain, or by the empty string for a row with no domains.
            st.TlsRptReports = st.TlsRptReports
                .Where(r => r.IngestedAtUtc >= cutoff)
                .GroupBy(r => r.Domains.FirstOrDefault() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g.OrderByDescending(r => r.IngestedAtUtc).Take(MaxStoredTlsPerDomain))
                .OrderByDescending(r => r.IngestedAtUtc)
                .Take(MaxStoredTlsReports)
                .ToList();
            return st;
        }, ct).ConfigureAwait(false);
        // Only new reports are logged; duplicates and trimming are silent.
        if (dmarcAdded + tlsAdded > 0)
        {
            _logger.LogInformation(
                "Postmaster telemetry ingested {Dmarc} DMARC and {Tls} TLS-RPT report(s) from {Sender}.",
                dmarcAdded,
                tlsAdded,
                reporterFrom);
        }

        return (dmarcAdded, tlsAdded, matchedExisting);
    }

    // ---------------------------------------------------------------------
    // Webmail "report in attachment" preview: parsing an attachment on open does not
    // touch the stored telemetry.
    // ---------------------------------------------------------------------

    public async Task<PostmasterInlineReportDto?> TryInspectSingleAttachmentForWebmailAsync(
        string fileName,
        string contentType,
        byte[] rawBytes,
        CancellationToken ct = default)
    {
        // Preview input is capped at 4 MiB before any expansion; null, empty and larger
        // attachments return null rather than an error.
        if (rawBytes is null || rawBytes.Length <= 0 || rawBytes.Length > 4 * 1024 * 1024)
        {
            return null;
        }
        var name = (fileName ?? string.Empty).Trim();
        var type = (contentType ?? string.Empty).ToLowerInvariant();
        if (!IsCandidateReportPart(name, type))
        {
            return null;
        }
        // A strong hint lets a payload through without the content sniff below: a '!' in the name,
        // "dmarc" or "tlsrpt" in the name, or "tlsrpt" in the type.
        var strongNameHint = name.Contains('!') ||
                             name.Contains("dmarc", StringComparison.OrdinalIgnoreCase) ||
                             name.Contains("tlsrpt", StringComparison.OrdinalIgnoreCase) ||
                             type.Contains("tlsrpt", StringComparison.Ordinal);
        // Expansion gets the full 16 MiB limit here, since a preview has no budget shared across
        // attachments.
        foreach (var (_, payload) in ExpandArchiveOrSingle(name, rawBytes, MaxCumulativeDecompressedBytes))
        {
            var head4k = Math.Min(payload.Length, 4096);
            var head2k = Math.Min(payload.Length, 2048);
            // Without a name hint, a payload whose first 4 KiB contain neither "<feedback" nor
            // "organization-name" is skipped without parsing.
            if (!strongNameHint &&
                !ContainsAsciiIgnoreCase(payload.AsSpan(0, head4k), "<feedback") &&
                !ContainsAsciiIgnoreCase(payload.AsSpan(0, head4k), "organization-name"))
            {
                continue;
            }
            try
            {
                // The parser is chosen by a marker in the first 2 KiB, and DMARC wins when both
                // markers appear; TLS-RPT also needs "policies" within the first 4 KiB.
                if (ContainsAsciiIgnoreCase(payload.AsSpan(0, head2k), "<feedback"))
                {
                    // Parsing is handed to ObservabilityAndDmarcReportEndpoints, not to the
                    // storing parsers of this class; a result only counts when it has a domain and
                    // at least one row.
                    var parsed = ObservabilityAndDmarcReportEndpoints.ParseDmarcAggregateReport(payload);
                    if (!string.IsNullOrWhiteSpace(parsed.Domain) && parsed.Rows.Count > 0)
                    {
                        // DMARC previews carry the own-server IP set so the viewer can mark own
                        // sources; getting it may trigger a refresh with DNS lookups.
                        var ownIps = await GetOwnServerIpsAsync(ct).ConfigureAwait(false);
                        return new PostmasterInlineReportDto("dmarc", parsed, null, ownIps.ToArray());
                    }
                }
                else if (ContainsAsciiIgnoreCase(payload.AsSpan(0, head2k), "organization-name") &&
                         ContainsAsciiIgnoreCase(payload.AsSpan(0, head4k), "policies"))
                {
                    var tls = ObservabilityAndDmarcReportEndpoints.ParseTlsRptJsonReport(payload);
                    if (tls.Policies.Count > 0)
                    {
                        // TLS-RPT previews carry an empty IP list, because own-server
                        // classification applies only to DMARC source rows.
                        return new PostmasterInlineReportDto("tlsrpt", null, tls, Array.Empty<string>());
                    }
                }
            }
            catch
            {
                // Not a parseable report; try the next entry.
            }
        }
        // Null when no entry gives a report; the first usable entry wins, so later entries of a
        // multi-file zip are not shown.
        return null;
    }

    /// <summary>
    /// Callers must pass a lowercased content type, since the switch compares exact strings; file
    /// names are compared case-insensitively. The ".gz" suffix already covers ".xml.gz" and
    /// ".json.gz".
    /// </summary>
    private static bool IsCandidateReportPart(string fileName, string contentType)
    {
        // Exact content-type matches, otherwise a report-like file extension.
        return contentType switch
        {
            "application/tlsrpt+gzip" or "application/tlsrpt+json" or "application/gzip" or "application/x-gzip"
                or "application/zip" or "application/xml" or "application/x-zip-compressed" or "text/xml" => true,
            _ => false,
        } || fileName.EndsWith(".xml.gz", StringComparison.OrdinalIgnoreCase)
          || fileName.EndsWith(".json.gz", StringComparison.OrdinalIgnoreCase)
          || fileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
          || fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
          || fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
          || fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lazy iterator: nothing is decompressed until the caller enumerates. The format is chosen by
    /// magic bytes, not by file name or MIME type, and the limit is clamped to 0..16 MiB, so a zero
    /// or negative limit yields nothing.
    /// </summary>
    private static IEnumerable<(string Name, byte[] Bytes)> ExpandArchiveOrSingle(string fileName, byte[] input, long maxTotalBytes = MaxCumulativeDecompressedBytes)
    {
        var maxTotal = (int)Math.Clamp(maxTotalBytes, 0, MaxCumulativeDecompressedBytes);
        if (maxTotal <= 0)
        {
            yield break;
        }

        // gzip directly (sniff magic bytes — RUA mail often uses .gz while the MIME type is wrong).
        if (input.Length >= 2 && input[0] == 0x1f && input[1] == 0x8b)
        {
            // gzip yields one payload under the attachment's file name, with its decompressed size
            // bounded through CopyBounded at maxTotal; any exception during decompression yields
            // nothing.
            byte[]? ungzipped = null;
            try
            {
                using var ms = new MemoryStream(input, writable: false);
                using var gz = new GZipStream(ms, CompressionMode.Decompress);
                ungzipped = Evribex.Core.Diagnostics.BoundedStreamHelper.CopyBounded(gz, maxTotal);
            }
            catch
            {
                // Malformed gzip from a third party — drop silently.
            }
            if (ungzipped is { Length: > 0 })
            {
                yield return (fileName, ungzipped);
            }

            yield break;
        }

        // Zip (PK\x03\x04) — RUA as .zip archive.
        if (input.Length >= 4 && input[0] == 0x50 && input[1] == 0x4B && input[2] == 0x03 && input[3] == 0x04)
        {
            // Entries are collected into a list inside the try because C# forbids yield return in
            // a try block that has a catch clause; yielding happens after it.
            List<(string Name, byte[] Bytes)>? entries = null;
            try
            {
                using var ms = new MemoryStream(input, writable: false);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
                entries = [];
                var remaining = (long)maxTotal;
                // Only the first 8 entries are opened. An entry whose declared length exceeds what
                // remains is skipped, and the actual copy is bounded by the remaining amount as
                // well. Example: with a 16 MiB limit, entries of 10, 8 and 3 MiB yield the 10 and
                // 3 MiB entries.
                foreach (var entry in zip.Entries.Take(8))
                {
                    if (remaining <= 0)
                    {
                        break;
                    }
                    if (entry.Length == 0)
                    {
                        continue;
                    }
                    if (entry.Length > remaining)
                    {
                        continue;
                    }
                    using var es = entry.Open();
                    var bytes = Evribex.Core.Diagnostics.BoundedStreamHelper.CopyBounded(es, (int)Math.Min(remaining, int.MaxValue));
                    if (bytes.Length > 0)
                    {
                        remaining -= bytes.Length;
                        entries.Add((entry.FullName, bytes));
                    }
                }
            }
            catch
            {
                // Malformed zip — drop silently.
            }
            // entries is assigned before the loop, so entries read before a mid-archive failure
            // are still yielded; an archive that cannot be opened at all leaves it null.
            if (entries is not null)
            {
                foreach (var (name, bytes) in entries)
                {
                    yield return (name, bytes);
                }
            }
            yield break;
        }

        // Input that is neither gzip nor zip is passed through unchanged when it fits the limit,
        // and dropped otherwise.
        if (input.Length <= maxTotal)
        {
            yield return (fileName, input);
        }
    }

    /// <summary>
    /// Parse a DMARC aggregate report from raw XML bytes into a <see cref="StoredDmarcReport"/>,
    /// keeping at most <see cref="MaxDmarcRecordsPerReport"/> source rows.
    /// </summary>
    internal static bool TryParseStoredDmarc(byte[] xmlBytes, string? reporterFrom, bool reporterAuthenticated, out StoredDmarcReport? stored)
    {
        // Converts report epochs; zero, negative or out-of-range seconds fall back to the given
        // default instead of throwing.
        static DateTimeOffset SafeFromUnix(long epoch, DateTimeOffset fallback)
        {
            if (epoch <= 0)
            {
                return fallback;
            }
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(epoch);
            }
            catch (ArgumentOutOfRangeException)
            {
                return fallback;
            }
        }

        stored = null;
        // Quick sniff before the XML parser: the root tag must appear within the first 2 KiB.
        var head = xmlBytes.AsSpan(0, Math.Min(xmlBytes.Length, 2048));
        if (!ContainsAsciiIgnoreCase(head, "<feedback"))
        {
            return false;
        }
        try
        {
            // Any exception from SafeXml or from the field handling below makes the whole report
            // fail through the catch at the end.
            var doc = Evribex.Core.IO.SafeXml.Load(
                xmlBytes,
                Evribex.Core.IO.SafeXml.CreateSettings(16L * 1024 * 1024, 1024),
                64,
                int.MaxValue,
                LoadOptions.None);
            var feedback = doc.Root;
            // The root's local name is compared case-insensitively, so a feedback root in a
            // namespace is accepted.
            if (feedback is null || !feedback.Name.LocalName.Equals("feedback", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // All child lookups use the root's default namespace, so reports with and without an
            // xmlns find the same elements.
            var ns = feedback.GetDefaultNamespace();
            var metadata = feedback.Element(ns + "report_metadata");
            var orgName = (metadata?.Element(ns + "org_name")?.Value ?? "Unknown").Trim();
            var reportId = (metadata?.Element(ns + "report_id")?.Value ?? string.Empty).Trim();
            var beginRaw = metadata?.Element(ns + "date_range")?.Element(ns + "begin")?.Value;
            var endRaw = metadata?.Element(ns + "date_range")?.Element(ns + "end")?.Value;
            var beginEpoch = long.TryParse(beginRaw, out var be) ? be : 0L;
            var endEpoch = long.TryParse(endRaw, out var ee) ? ee : 0L;

            var policy = feedback.Element(ns + "policy_published");
            // The published domain names the report for storage and authorization; it is trimmed
            // of dots and lowercased, and a report without one is rejected.
            var publishedDomain = (policy?.Element(ns + "domain")?.Value ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
            if (publishedDomain.Length == 0)
            {
                return false;
            }
            var p = (policy?.Element(ns + "p")?.Value ?? "none").Trim().ToLowerInvariant();

            var rows = new List<StoredDmarcSourceRow>();
            long total = 0, passed = 0;
            foreach (var rec in feedback.Elements(ns + "record"))
            {
                if (rows.Count >= MaxDmarcRecordsPerReport)
                {
                    break; // bounded retention of hostile/oversized reports
                }
                var row = rec.Element(ns + "row");
                var sourceIp = (row?.Element(ns + "source_ip")?.Value ?? "unknown").Trim();
                // A missing or unparsable count becomes 1, and any value is clamped to
                // 1..100,000,000, so a row never adds zero or a negative number.
                var count = Math.Clamp(int.TryParse(row?.Element(ns + "count")?.Value, out var c) ? c : 1, 1, 100_000_000);
                var pe = row?.Element(ns + "policy_evaluated");
                var disp = (pe?.Element(ns + "disposition")?.Value ?? "none").Trim().ToLowerInvariant();
                // Missing alignment results default to "fail", and a missing header_from defaults
                // to the published domain.
                var dkimAlign = (pe?.Element(ns + "dkim")?.Value ?? "fail").Trim().ToLowerInvariant();
                var spfAlign = (pe?.Element(ns + "spf")?.Value ?? "fail").Trim().ToLowerInvariant();
                var headerFrom = (rec.Element(ns + "identifiers")?.Element(ns + "header_from")?.Value ?? publishedDomain).Trim().ToLowerInvariant();
                var auth = rec.Element(ns + "auth_results");
                var dkimDomain = auth?.Element(ns + "dkim")?.Element(ns + "domain")?.Value?.Trim().ToLowerInvariant();
                var spfDomain = auth?.Element(ns + "spf")?.Element(ns + "domain")?.Value?.Trim().ToLowerInvariant();
                total += count;
                // Example: a row of 10 with DKIM pass and a row of 5 failing both give total 15
                // and passed 10, hence 5 failed and a pass rate of 66.67.
                if (dkimAlign == "pass" || spfAlign == "pass")
                {
                    passed += count; // A record passes DMARC as long as *either* identifier aligns.
                }
                rows.Add(new StoredDmarcSourceRow
                {
                    SourceIp = sourceIp,
                    Count = count,
                    Disposition = disp,
                    DkimAlignment = dkimAlign,
                    SpfAlignment = spfAlign,
                    HeaderFrom = headerFrom,
                    DkimDomain = dkimDomain,
                    SpfDomain = spfDomain,
                });
            }
            if (rows.Count == 0)
            {
                return false;
            }
            // Untrusted reporters control these timestamps: clamp to "now, plus a small
            // forward allowance for sender clock skew" so a far-future date can never pin
            // a stored report forever against the retention window.
            var utcNow = DateTimeOffset.UtcNow;
            var futureCap = utcNow.AddDays(2);
            var pastCap = utcNow.AddYears(-2);
            // Example: an end ten days ahead is pulled back to now plus two days, a missing end
            // becomes now, and an end older than two years is raised to that floor. Begin defaults
            // to one day before end and is then kept between the floor and end.
            var end = SafeFromUnix(endEpoch, utcNow);
            if (end > futureCap)
            {
                end = futureCap;
            }
            if (end < pastCap)
            {
                end = pastCap;
            }
            var begin = SafeFromUnix(beginEpoch, end.AddDays(-1));
            if (begin > end)
            {
                begin = end;
            }
            if (begin < pastCap)
            {
                begin = pastCap;
            }

            // Totals are summed as long and saturated: 2,000 rows at the 100,000,000 cap reach
            // 200,000,000,000, which is stored as int.MaxValue.
            var totalInt = (int)Math.Min(total, int.MaxValue);
            var passedInt = (int)Math.Min(passed, int.MaxValue);
            // Without a report_id the key falls back to the raw begin and end epochs plus the
            // message total, so identical reports without an id dedup, and the clamped dates play
            // no part.
            var dedupKey = string.IsNullOrEmpty(reportId)
                ? $"{beginEpoch}-{endEpoch}-{totalInt}"
                : reportId;
            // The final key joins the lowercased org name, the published domain and the id, so the
            // same id from two organizations, or for two domains, is stored twice.
            stored = new StoredDmarcReport
            {
                DedupKey = $"{orgName.ToLowerInvariant()}|{publishedDomain}|{dedupKey}",
                IngestedAtUtc = utcNow,
                ReporterAuthenticated = reporterAuthenticated,
                ReporterFrom = reporterFrom,
                ReportingOrg = orgName,
                ReportId = dedupKey,
                Domain = publishedDomain,
                PublishedPolicy = p,
                BeginUtc = begin,
                EndUtc = end,
                TotalMessages = totalInt,
                PassedMessages = passedInt,
                FailedMessages = Math.Max(0, totalInt - passedInt),
                PassRatePercent = totalInt == 0 ? 100 : Math.Round(passedInt * 100.0 / totalInt, 2),
                Rows = rows,
            };
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Parse an RFC 8460 TLS-RPT JSON payload into a <see cref="StoredTlsRptReport"/> with
    /// session counters and per-policy failure details.</summary>
    internal static bool TryParseStoredTlsRpt(byte[] jsonBytes, string? reporterFrom, bool reporterAuthenticated, out StoredTlsRptReport? stored)
    {
        stored = null;
        // Quick sniff: "organization-name" must appear within the first 2 KiB.
        var head = jsonBytes.AsSpan(0, Math.Min(jsonBytes.Length, 2048));
        if (!ContainsAsciiIgnoreCase(head, "organization-name"))
        {
            return false;
        }
        try
        {
            // The root must be a JSON object with a "policies" array. GetValue calls below throw
            // on values of the wrong JSON type, and the catch turns that into rejection of the
            // whole report.
            if (JsonNode.Parse(new ReadOnlySpan<byte>(jsonBytes), SafeJsonNodeOptions, SafeJsonDocOptions) is not JsonObject root ||
                root["policies"] is not JsonArray policies)
            {
                return false;
            }
            var utcNow = DateTimeOffset.UtcNow;
            var futureCap = utcNow.AddDays(2);
            var pastCap = utcNow.AddYears(-2);
            var orgName = (root["organization-name"]?.GetValue<string>() ?? "Unknown").Trim();
            var reportId = (root["report-id"]?.GetValue<string>() ?? string.Empty).Trim();
            var endRaw = root["date-range"]?["end-datetime"]?.GetValue<string>();
            var beginRaw = root["date-range"]?["start-datetime"]?.GetValue<string>();

            // Dates are parsed with DateTimeOffset.TryParse and converted to UTC, then clamped as
            // in the DMARC parser: end between two years back and two days ahead, defaulting to
            // now; begin defaulting to one day before end, kept between the floor and end.
            var end = DateTimeOffset.TryParse(endRaw, out var endDt) ? endDt.ToUniversalTime() : utcNow;
            if (end > futureCap)
            {
                end = futureCap;
            }
            if (end < pastCap)
            {
                end = pastCap;
            }
            var begin = DateTimeOffset.TryParse(beginRaw, out var beginDt) ? beginDt.ToUniversalTime() : end.AddDays(-1);
            if (begin > end)
            {
                begin = end;
            }
            if (begin < pastCap)
            {
                begin = pastCap;
            }

            int totalSuccess = 0, totalFailed = 0;
            var parsedPolicies = new List<StoredTlsRptPolicy>();
            var domainsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var policyNode in policies)
            {
                if (parsedPolicies.Count >= MaxTlsRptPoliciesPerReport)
                {
                    break;
                }
                if (policyNode is not JsonObject obj)
                {
                    continue;
                }
                // A missing policy-type is stored as "sts"; the domain is trimmed of dots and
                // lowercased.
                var pType = (obj["policy"]?["policy-type"]?.GetValue<string>() ?? "sts").Trim();
                var pDomain = (obj["policy"]?["policy-domain"]?.GetValue<string>() ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
                // A policy without a domain is still kept and counted, but the report needs at
                // least one named domain overall.
                if (pDomain.Length > 0)
                {
                    domainsSeen.Add(pDomain);
                }
                // Session counts are clamped to 0..100,000,000 per policy, and the running totals
                // saturate at int.MaxValue through long arithmetic.
                var successful = Math.Clamp(obj["summary"]?["total-successful-session-count"]?.GetValue<int>() ?? 0, 0, 100_000_000);
                var failed = Math.Clamp(obj["summary"]?["total-failure-session-count"]?.GetValue<int>() ?? 0, 0, 100_000_000);
                totalSuccess = (int)Math.Min((long)totalSuccess + successful, int.MaxValue);
                totalFailed = (int)Math.Min((long)totalFailed + failed, int.MaxValue);
                var details = new List<string>();
                if (obj["failure-details"] is JsonArray fd)
                {
                    foreach (var fe in fd)
                    {
                        if (details.Count >= MaxTlsRptFailureDetailsPerPolicy)
                        {
                            break;
                        }
                        // Each detail becomes one line; a missing result-type, receiving-ip and
                        // count give "unknown (): 1".
                        var rtype = fe?["result-type"]?.GetValue<string>() ?? "unknown";
                        var receiving = fe?["receiving-ip"]?.GetValue<string>() ?? string.Empty;
                        var count = Math.Clamp(fe?["failed-session-count"]?.GetValue<int>() ?? 1, 0, 100_000_000);
                        details.Add($"{rtype} ({receiving}): {count}");
                    }
                }
                parsedPolicies.Add(new StoredTlsRptPolicy
                {
                    PolicyType = pType,
                    PolicyDomain = pDomain,
                    SuccessfulSessions = successful,
                    FailedSessions = failed,
                    FailureDetails = details,
                });
            }
            if (parsedPolicies.Count == 0 || domainsSeen.Count == 0)
            {
                return false;
            }
            // Domains are sorted so the dedup key does not depend on policy order.
            var domains = domainsSeen.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            // Without a report-id the key uses the clamped begin time to the minute plus both
            // totals. Example: a begin of 08:30 with 120 successes and 3 failures gives an id
            // ending in "0830-120-3".
            var dedupKey = string.IsNullOrEmpty(reportId)
                ? $"{begin:yyyyMMddHHmm}-{totalSuccess}-{totalFailed}"
                : reportId;
            stored = new StoredTlsRptReport
            {
                DedupKey = $"{orgName.ToLowerInvariant()}|{string.Join(',', domains)}|{dedupKey}",
                IngestedAtUtc = utcNow,
                ReporterAuthenticated = reporterAuthenticated,
                ReporterFrom = reporterFrom,
                OrganizationName = orgName,
                ReportId = dedupKey,
                BeginUtc = begin,
                EndUtc = end,
                Domains = domains,
                TotalSuccessfulSessions = totalSuccess,
                TotalFailedSessions = totalFailed,
                Policies = parsedPolicies,
            };
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: " &lt;ABC@X&gt; " becomes "abc@x"; the inbound and hygiene sides both apply it so
    /// their keys match.
    /// </summary>
    private static string NormalizeMsgId(string raw) => raw.Trim().Trim('<', '>').ToLowerInvariant();

    /// <summary>Once the cache holds 512 or more IDs, evicts entries older than 15 minutes — past
    /// the 10-minute hygiene window in which a stored copy can still be paired by Message-ID.</summary>
    private void SweepRecentMessageIds()
    {
        if (_recentIngestedMsgIds.Count < 512)
        {
            return;
        }
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-15);
        // ConcurrentDictionary allows removal while it is being enumerated, so old entries can be
        // evicted in place while other deliveries keep inserting.
        foreach (var kv in _recentIngestedMsgIds)
        {
            if (kv.Value < cutoff)
            {
                _recentIngestedMsgIds.TryRemove(kv.Key, out _);
            }
        }
    }

    // ---------------------------------------------------------------------
    // Settings RW.
    // ---------------------------------------------------------------------

    public async Task<PostmasterTelemetrySettings> UpdateSettingsAsync(PostmasterTelemetrySettings incoming, CancellationToken ct = default)
    {
        // The folder name gets the same default and 64-character cut that the hygiene step applies
        // when it uses the name.
        var cleanFolder = string.IsNullOrWhiteSpace(incoming.TargetFolderName) ? "DMARC-Reports" : incoming.TargetFolderName.Trim();
        if (cleanFolder.Length > MaxTlsRptPoliciesPerReport)
        {
            cleanFolder = cleanFolder[..MaxTlsRptPoliciesPerReport];
        }
        // RetentionDays of zero or less means 90; other values are clamped to 7..365. Example: 3
        // becomes 7, and 400 becomes 365.
        var retention = Math.Clamp(incoming.RetentionDays <= 0 ? 90 : incoming.RetentionDays, 7, 365);
        // Only trusted-IP entries that parse as IP addresses are kept, trimmed, deduplicated and
        // limited to 50; they are stored as typed and normalized later by
        // RefreshOwnServerIpsAsync.
        var cleanIps = (incoming.TrustedOwnIps ?? new List<string>())
            .Select(static x => (x ?? string.Empty).Trim())
            .Where(static x => IPAddress.TryParse(x, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .ToList();
        var s = await _state.UpdateAsync(st =>
        {
            // The whole settings object is replaced, so the caller must supply every field; report
            // logs and the backfill flag are not touched.
            st.Settings = new PostmasterTelemetrySettings
            {
                AutoIngestEnabled = incoming.AutoIngestEnabled,
                RequireAuthenticatedReporter = incoming.RequireAuthenticatedReporter,
                AutoMarkRead = incoming.AutoMarkRead,
                AutoMoveToFolder = incoming.AutoMoveToFolder,
                TargetFolderName = cleanFolder,
                RetentionDays = retention,
                TrustedOwnIps = cleanIps,
            };
            return st;
        }, ct).ConfigureAwait(false);
        // Force the own-IP cache to refresh on the next dashboard request (operator may
        // have edited trusted IPs and expects the badge to update promptly).
        _ownIpsRefreshedAt = DateTimeOffset.MinValue;
        // Returns the settings as saved, which can differ from the input after cleaning.
        return s.Settings;
    }

    /// <summary>
    /// Installation-wide totals over the retained DMARC and TLS-RPT reports.
    /// </summary>
    public (long dmarcReports, long dmarcMsgsPassed, long dmarcMsgsFailed, long tlsReports, long tlsSuccessful, long tlsFailed)
        GetMetricsTotals()
    {
        // Reads one snapshot and sums across all tenants with no time window; long sums cannot
        // overflow from per-report int totals.
        var s = _state.Current;
        long dPassed = 0, dFailed = 0;
        foreach (var r in s.DmarcReports)
        {
            dPassed += r.PassedMessages;
            dFailed += r.FailedMessages;
        }
        long tls = 0, tlf = 0;
        foreach (var r in s.TlsRptReports)
        {
            tls += r.TotalSuccessfulSessions;
            tlf += r.TotalFailedSessions;
        }
        return (s.DmarcReports.Count, dPassed, dFailed, s.TlsRptReports.Count, tls, tlf);
    }

    /// <summary>Per-tenant dashboard projection of the retained reports.
    /// <paramref name="tenantId"/> null (global admin) means every tenant.</summary>
    public async Task<object> GetDashboardSummaryAsync(Guid? tenantId, string domainFilter, int days, CancellationToken ct = default)
    {
        // The window defaults to 30 days for zero or negative input and is clamped to 1..365.
        var windowDays = Math.Clamp(days <= 0 ? 30 : days, 1, 365);
        var since = DateTimeOffset.UtcNow.AddDays(-windowDays);
        var domains = await _mailStore.ListDomainsAsync(tenantId, ct).ConfigureAwait(false);
        var tenantDomains = domains.Select(static d => d.Name.Trim().ToLowerInvariant()).OrderBy(static d => d, StringComparer.OrdinalIgnoreCase).ToList();
        // A null tenant means no domain restriction; otherwise only that tenant's domains are
        // visible.
        var allowedDomains = tenantId is null
            ? null
            : tenantDomains.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank or "*" means every domain; otherwise exactly one domain is matched
        // case-insensitively.
        var cleanFilter = string.IsNullOrWhiteSpace(domainFilter) || domainFilter == "*" ? null : domainFilter.Trim().ToLowerInvariant();
        var snap = _state.Current;
        // May refresh the own-IP cache, including DNS lookups, before classification.
        var ownIps = await GetOwnServerIpsAsync(ct).ConfigureAwait(false);

        // A report is in the window when either its period end or its ingestion time falls inside
        // it, so old reports delivered late still appear.
        var dmarcFiltered = snap.DmarcReports
            .Where(r => r.EndUtc >= since || r.IngestedAtUtc >= since)
            .Where(r => allowedDomains is null || allowedDomains.Contains(r.Domain))
            .Where(r => cleanFilter is null || r.Domain.Equals(cleanFilter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static r => r.EndUtc)
            .ToList();
        // Each TLS-RPT report is narrowed to the policies and domains the caller may see, and its
        // session totals are recomputed from those policies; reports with nothing visible are
        // dropped.
        var tlsFiltered = snap.TlsRptReports
            .Where(r => r.EndUtc >= since || r.IngestedAtUtc >= since)
            .Select(r =>
            {
                var policies = r.Policies
                    .Where(p => allowedDomains is null || allowedDomains.Contains(p.PolicyDomain))
                    .Where(p => cleanFilter is null || p.PolicyDomain.Equals(cleanFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var domains = r.Domains.Where(d =>
                        (allowedDomains is null || allowedDomains.Contains(d)) &&
                        (cleanFilter is null || d.Equals(cleanFilter, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                return (StoredDomains: r, Domains: domains, Policies: policies, SuccessfulSessions: policies.Sum(p => p.SuccessfulSessions), FailedSessions: policies.Sum(p => p.FailedSessions));
            })
            .Where(x => x.Policies.Count > 0 || x.Domains.Count > 0)
            .OrderByDescending(static x => x.StoredDomains.EndUtc)
            .ToList();

        // The pass rate is 100 when no messages are counted. Example: 90 passed of 120 gives 75.
        var dTotal = dmarcFiltered.Sum(static r => (long)r.TotalMessages);
        var dPassed = dmarcFiltered.Sum(static r => (long)r.PassedMessages);
        var dFailed = dmarcFiltered.Sum(static r => (long)r.FailedMessages);
        var dPassRate = dTotal == 0 ? 100.0 : Math.Round(dPassed * 100.0 / dTotal, 2);

        var tlsSuccess = tlsFiltered.Sum(static x => (long)x.SuccessfulSessions);
        var tlsFail = tlsFiltered.Sum(static x => (long)x.FailedSessions);

        // Group rows by Domain + sourceIp (one bucket per published policy + sender IP).
        var sourceAggregates = dmarcFiltered.SelectMany(r =>
            r.Rows.Select(row => (Report: r, Row: row))
        ).GroupBy(x => x.Report.Domain + "|" + x.Row.SourceIp, StringComparer.OrdinalIgnoreCase).Select(g =>
        {
            // Each group is one domain and source IP across all visible reports; counts are summed
            // from row counts, and a row counts as aligned when DKIM or SPF alignment is pass.
            var first = g.First();
            var sourceIp = first.Row.SourceIp;
            var domain = first.Report.Domain;
            var totalMessages = g.Sum(x => (long)x.Row.Count);
            var dkimPassed = g.Where(x => x.Row.DkimAlignment.Equals("pass", StringComparison.OrdinalIgnoreCase)).Sum(x => (long)x.Row.Count);
            var spfPassed = g.Where(x => x.Row.SpfAlignment.Equals("pass", StringComparison.OrdinalIgnoreCase)).Sum(x => (long)x.Row.Count);
            var eitherPassed = g.Where(x => x.Row.DkimAlignment.Equals("pass", StringComparison.OrdinalIgnoreCase) || x.Row.SpfAlignment.Equals("pass", StringComparison.OrdinalIgnoreCase)).Sum(x => (long)x.Row.Count);
            // The value exposed as bothFailed sums rows whose applied disposition was quarantine
            // or reject.
            var nonePassedWithResult = g.Where(x =>
                    x.Row.Disposition is "quarantine" or "reject").Sum(x => (long)x.Row.Count);

            // The source IP text from the report is looked up as it stands in the normalized
            // own-IP set.
            var isOwn = ownIps.Contains(sourceIp);
            // Example: an own IP with 98 of 100 messages aligned is own_server_warning; a foreign
            // IP with all 40 aligned is aligned_third_party; a foreign IP with any unaligned
            // message is spoof_or_unaligned.
            var classification = isOwn
                ? (eitherPassed == totalMessages ? "own_server" : "own_server_warning")
                : eitherPassed == totalMessages ? "aligned_third_party" : "spoof_or_unaligned";
            // Up to five distinct reporting organizations are listed per source.
            var orgNames = g.Select(x => x.Report.ReportingOrg).Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
            return new
            {
                domain,
                sourceIp,
                isOwnServerIp = isOwn,
                classification,
                totalMessages,
                alignedMessages = eitherPassed,
                dkimPassed,
                spfPassed,
                bothFailed = nonePassedWithResult,
                reportingOrgs = orgNames,
            };
        })
        .OrderByDescending(static x => x.classification == "spoof_or_unaligned" || x.classification == "own_server_warning")
        .ThenByDescending(static x => x.totalMessages)
        .Take(100)
        .ToList();

        // Both counts are taken over the at most 100 groups kept above, where problem
        // classifications are sorted ahead of the rest and then by volume.
        var spoofingCandidates = sourceAggregates.Count(x => x.classification == "spoof_or_unaligned");
        var ownServerWarnings = sourceAggregates.Count(x => x.classification == "own_server_warning");

        // Per-domain rollup sorted by volume; the shown policy comes from the report with the
        // latest period end. policyReady needs at least 10 messages, all passing, and a published
        // policy other than reject. Example: 50 of 50 passed under quarantine is ready, while 49
        // of 50 is not.
        var topDomains = dmarcFiltered.GroupBy(static r => r.Domain, StringComparer.OrdinalIgnoreCase).Select(g =>
        {
            var total = g.Sum(static x => (long)x.TotalMessages);
            var passed = g.Sum(static x => (long)x.PassedMessages);
            var policy = g.OrderByDescending(static x => x.EndUtc).First().PublishedPolicy;
            return new
            {
                domain = g.Key,
                policy,
                reportCount = g.Count(),
                totalMessages = total,
                passed,
                failed = total - passed,
                passRate = total == 0 ? 100.0 : Math.Round(passed * 100.0 / total, 2),
                policyReady = total >= 10 && passed == total && !string.Equals(policy, "reject", StringComparison.OrdinalIgnoreCase),
            };
        }).OrderByDescending(static x => x.totalMessages).ToList();

        // The newest 60 DMARC and 40 TLS-RPT reports, both already sorted by period end, are
        // merged, and the 80 with the latest period end are returned as untyped objects.
        var recentEvents = dmarcFiltered
            .Take(60)
            .Select(r => ((DateTimeOffset at, object dto))(r.EndUtc, new
            {
                id = r.Id,
                kind = "dmarc",
                ingestedAtUtc = r.IngestedAtUtc,
                reportStartUtc = r.BeginUtc,
                reportEndUtc = r.EndUtc,
                sourceOrg = r.ReportingOrg,
                reportId = r.ReportId,
                domain = r.Domain,
                published = r.PublishedPolicy,
                authenticatedReporter = r.ReporterAuthenticated,
                totalMessages = r.TotalMessages,
                passed = r.PassedMessages,
                failed = r.FailedMessages,
                passRatePercent = r.PassRatePercent,
                rows = r.Rows,
            }))
            .Concat(tlsFiltered
                .Take(40)
                .Select(x => ((DateTimeOffset at, object dto))(
                    x.StoredDomains.EndUtc,
                    new
                    {
                    id = x.StoredDomains.Id,
                    kind = "tlsrpt",
                    ingestedAtUtc = x.StoredDomains.IngestedAtUtc,
                    reportStartUtc = x.StoredDomains.BeginUtc,
                    reportEndUtc = x.StoredDomains.EndUtc,
                    sourceOrg = x.StoredDomains.OrganizationName,
                    reportId = x.StoredDomains.ReportId,
                    domain = string.Join(", ", x.Domains),
                    encryptionTypes = string.Join(", ", x.Policies.Select(p => p.PolicyType).Distinct()),
                    authenticatedReporter = x.StoredDomains.ReporterAuthenticated,
                    totalMessages = x.SuccessfulSessions + x.FailedSessions,
                    passed = x.SuccessfulSessions,
                    failed = x.FailedSessions,
                    passRatePercent = x.SuccessfulSessions + x.FailedSessions == 0 ? 100.0 : Math.Round(x.SuccessfulSessions * 100.0 / (x.SuccessfulSessions + x.FailedSessions), 2),
                    policies = x.Policies,
                    })))
            .OrderByDescending(static x => x.at)
            .Take(80)
            .Select(static x => x.dto)
            .ToList();

        // Returned as an anonymous object for serialization; the own-server IPs are sorted
        // ordinally so the list is stable between calls.
        return new
        {
            windowDays,
            tenantDomains,
            ownServerIps = ownIps.OrderBy(static x => x, StringComparer.Ordinal).ToArray(),
            settings = snap.Settings,
            summary = new
            {
                dmarcReports = dmarcFiltered.Count,
                tlsReports = tlsFiltered.Count,
                dmarcTotal = dTotal,
                dmarcPassed = dPassed,
                dmarcFailed = dFailed,
                dmarcPassRatePercent = dPassRate,
                spoofingCandidates,
                ownServerWarnings,
                tlsSuccessful = tlsSuccess,
                tlsFailed = tlsFail,
            },
            topDomains,
            groupedBySource = sourceAggregates,
            events = recentEvents,
        };
    }

    // ---------------------------------------------------------------------
    // Own-server detection for source classification.
    // ---------------------------------------------------------------------

    /// <summary>Cached set of IPs that send our own mail. Refreshed when older than 15 minutes (or
    /// after the operator changes <see cref="PostmasterTelemetrySettings.TrustedOwnIps"/>). Report rows
    /// from these IPs that do not align are flagged as own-server warnings instead of spoofing.</summary>
    public async Task<HashSet<string>> GetOwnServerIpsAsync(CancellationToken ct = default)
    {
        // The cache is reused for 15 minutes only while it is non-empty, so an empty set triggers
        // a refresh, DNS included, on every call. Callers receive the shared cached instance
        // itself.
        if (DateTimeOffset.UtcNow - _ownIpsRefreshedAt < TimeSpan.FromMinutes(15) && _cachedOwnIps.Count > 0)
        {
            return _cachedOwnIps;
        }
        // Concurrent callers may refresh at the same time; each refresh builds its own set and
        // then swaps the field, so readers see either the old set or a finished new one.
        await RefreshOwnServerIpsAsync(ct).ConfigureAwait(false);
        return _cachedOwnIps;
    }

    private async Task RefreshOwnServerIpsAsync(CancellationToken ct)
    {
        // The set is filled completely before it replaces _cachedOwnIps at the end.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 1) Operator-trusted IPs from settings.
        foreach (var ipStr in _state.Current.Settings.TrustedOwnIps ?? [])
        {
            if (IPAddress.TryParse(ipStr.Trim(), out var ip))
            {
                set.Add(NormalizeIp(ip));
            }
        }
        // 2) Local interface addresses.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up contribute, and from them only non-loopback IPv4 and
                // IPv6 unicast addresses.
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    // The or pattern covers both address families, and the && applies to the whole
                    // is-expression, so loopback is excluded for both.
                    if (ua.Address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork
                        or System.Net.Sockets.AddressFamily.InterNetworkV6
                        && !IPAddress.IsLoopback(ua.Address))
                    {
                        set.Add(NormalizeIp(ua.Address));
                    }
                }
            }
        }
        catch
        {
            // Interface enumeration unavailable; the trusted-IPs setting still applies.
        }
        // 3) DNS forward lookup of the configured server and HELO hostnames.
        var candidateNames = new[] { _smtpOpts.Value.ServerHostName, _smtpOpts.Value.EffectiveHeloHostname }
            .Where(static h => !string.IsNullOrWhiteSpace(h) && h.Contains('.'))
            .Select(static h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Only names containing a dot are resolved, trimmed and deduplicated first; each lookup
        // gets its own 3-second timeout linked to the caller's token, and failures are ignored.
        foreach (var host in candidateNames)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(3));
                var addrs = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                foreach (var a in addrs)
                {
                    if (!IPAddress.IsLoopback(a))
                    {
                        set.Add(NormalizeIp(a));
                    }
                }
            }
            catch
            {
                // DNS unavailable/timed-out — leave the set as-is; trusted-IPs setting still applies.
            }
        }
        // Assigning the volatile field publishes the finished set; the timestamp follows, so a
        // reader may briefly see the new set with the old time and refresh once more.
        _cachedOwnIps = set;
        _ownIpsRefreshedAt = DateTimeOffset.UtcNow;
    }

    private static string NormalizeIp(IPAddress ip) => (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();

    /// <summary>
    /// Private marker thrown only by BoundedMemoryWriteStream and caught in IngestMimeMessageAsync
    /// to skip one oversized attachment.
    /// </summary>
    private sealed class ReportSizeExceededException : Exception
    {
    }

    /// <summary>Write-only memory buffer that throws <see cref="ReportSizeExceededException"/>
    /// once more than the allowed number of bytes has been written.</summary>
    private sealed class BoundedMemoryWriteStream : Stream
    {
        /// <summary>
        /// IngestMimeMessageAsync sets it to the smaller of the entry cap and the remaining message
        /// budget.
        /// </summary>
        private readonly long _maxBytes;
        private readonly MemoryStream _inner;
        /// <summary>
        /// Counts bytes offered, including the rejected chunk, so after an overflow every further
        /// write throws too.
        /// </summary>
        private long _written;

        public BoundedMemoryWriteStream(long maxBytes)
        {
            _maxBytes = maxBytes;
            _inner = new MemoryStream();
        }

        /// <summary>
        /// Copies out the buffered bytes; Length reports the same buffered size.
        /// </summary>
        public byte[] ToArray() => _inner.ToArray();

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// The limit is checked before writing, so the chunk that crosses it is never buffered.
        /// Example: with a limit of 100, writes of 60 then 50 bring the count to 110 and throw,
        /// leaving 60 bytes buffered.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _written += count;
            if (_written > _maxBytes)
            {
                throw new ReportSizeExceededException();
            }
            _inner.Write(buffer, offset, count);
        }

        /// <summary>
        /// The span overload runs the same check; overriding it avoids the base Stream fallback,
        /// which rents an array and calls the array overload.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _written += buffer.Length;
            if (_written > _maxBytes)
            {
                throw new ReportSizeExceededException();
            }
            _inner.Write(buffer);
        }

        /// <summary>
        /// Only the inner buffer needs disposing; the counters go away with the object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
