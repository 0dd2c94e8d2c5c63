/*
 * Journal archive sources get mail pushed over SMTP instead of pulled. The connector describes and
 * checks their settings, lists their mailboxes and has nothing to sync. The gateway keeps a
 * case-insensitive table that maps journal addresses to rules, reloaded every 30 seconds or when
 * the source service raises Changed. At RCPT time CheckRecipient looks up that table and evaluates
 * the rule. At data time IngestAsync reloads the source, checks it again, unpacks the report,
 * stores one copy per covered mailbox and turns the outcome into an SMTP reply.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Storage.Archive;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>
/// Journal sources (MX journaling) have no pull loop: sending servers deliver directly
/// to the journal address over SMTP. Discover simply lists the mailboxes synthesized
/// from delivered reports.
/// </summary>
public sealed class JournalArchiveConnector(ArchiveSourceStore store) : IArchiveConnector, IArchiveConnectorSettingsSchema
{
    public ArchiveSourceKind Kind => ArchiveSourceKind.Journal;

    /// <summary>
    /// Each entry starts with the settings key; requireTls carries "true" and format carries "auto"
    /// (with the options auto, envelope and bcc) as extra values.
    /// </summary>
    public IReadOnlyList<ArchiveSettingField> SettingsFields { get; } =
    [
        new("journalAddress", "admin.archiveSources.fJournalAddress", "text", false, "admin.archiveSources.fJournalAddressHelp"),
        new("domains", "admin.archiveSources.fDomains", "list", true, "admin.archiveSources.fDomainsHelp"),
        new("allowedSenderNetworks", "admin.archiveSources.fNetworks", "list", false, "admin.archiveSources.fNetworksHelp"),
        new("allowedEnvelopeSenders", "admin.archiveSources.fSenders", "list", false, "admin.archiveSources.fSendersHelp"),
        new("requireTls", "admin.archiveSources.fRequireTls", "bool", false, null, "true"),
        new("format", "admin.archiveSources.fFormat", "select", false, "admin.archiveSources.fFormatHelp", "auto", ["auto", "envelope", "bcc"]),
    ];

    public Task<ConnectionTestResult> TestAsync(ArchiveSourceContext ctx, CancellationToken ct)
    {
        // Only parses and reports the settings; no network connection is attempted.
        var s = JournalSourceSettings.Parse(ctx.Source.SettingsJson);
        var log = new List<string>
        {
            "Journal address: " + s.JournalAddress,
            "Domains: " + string.Join(", ", s.Domains),
            s.ParsedNetworks().Count > 0
                ? "Allowed sending networks: " + string.Join(", ", s.AllowedSenderNetworks)
                : "Allowed sending networks: any (protected by the secret token in the address)",
            "TLS required: " + (s.RequireTls ? "yes" : "no"),
            "Format: " + s.Format,
        };
        // Passes only with a non-blank address, at least one domain and HasInjectionProtection;
        // the log is returned either way.
        bool ok = !string.IsNullOrWhiteSpace(s.JournalAddress) && s.Domains.Count > 0 && s.HasInjectionProtection();
        return Task.FromResult(new ConnectionTestResult(ok, ok ? null : "Journal address, domains or protection missing.", log));
    }

    public async Task<IReadOnlyList<DiscoveredMailbox>> DiscoverAsync(ArchiveSourceContext ctx, CancellationToken ct)
    {
        var boxes = await store.ListMailboxesAsync(ctx.Source.Id, ct: ct).ConfigureAwait(false);
        // Mailboxes flagged IsSystem are left out of the discovered list.
        return boxes.Where(m => !m.IsSystem).Select(m => new DiscoveredMailbox(m.ExternalId, m.Address, m.DisplayName)).ToList();
    }

    /// <summary>
    /// Hands the cursor back unchanged with zero counts, so a scheduled sync of a journal mailbox
    /// changes nothing.
    /// </summary>
    public Task<SyncResult> SyncAsync(ArchiveSourceContext ctx, ArchivedMailboxRef mailbox, string? cursor, IArchiveIngestSink sink, CancellationToken ct)
        => Task.FromResult(new SyncResult(cursor, 0, 0, 0, false, null, "Journal sources receive mail by SMTP; nothing to sync."));
}

/// <summary>
/// Receives messages delivered directly to a Journal source's SMTP journaling address:
/// the recipient is the journal destination address, the message is the journal report
/// with the original attached as message/rfc822 (or the original raw).
/// Refreshes its address table from the archive source store every 30 seconds or when sources change.
/// </summary>
public sealed class JournalIngestGateway : BackgroundService, IJournalIngestGateway
{
    /// <summary>
    /// Upper bound on the wait between reloads; a Changed signal ends the wait early.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    private readonly ArchiveSourceService _sources;
    private readonly Evribex.Core.Events.IMailEventBus _bus;
    private readonly ILogger<JournalIngestGateway> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serializes RefreshAsync so the background loop, the startup load and a lazy load from
    /// CheckRecipient never build tables at the same time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    // Kick from ArchiveSourceService change notification so new journal addresses are routed immediately.
    private readonly SemaphoreSlim _refreshSignal = new(0, 1); // initial = 0
    /// <summary>
    /// Set after the first successful reload; until then CheckRecipient tries a blocking load
    /// itself.
    /// </summary>
    private volatile bool _loaded;
    /// <summary>
    /// Replaced as a whole, never changed in place, so readers can use a snapshot without locking.
    /// </summary>
    private Dictionary<string, Rule> _rules = new(StringComparer.OrdinalIgnoreCase); // address -> rule
    public JournalIngestGateway(ArchiveSourceService sources, Evribex.Core.Events.IMailEventBus bus, ILogger<JournalIngestGateway> logger, TimeProvider? time = null)
    {
        _sources = sources;
        _bus = bus;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        // The semaphore's maximum is 1, so any number of change events before the loop wakes
        // collapse into one reload.
        _sources.Changed += () =>
        {
            if (_refreshSignal.CurrentCount == 0)
            {
                try
                {
                    // Two events can both see a count of 0; the second Release then throws
                    // SemaphoreFullException, which is swallowed because a wake is already
                    // pending.
                    _refreshSignal.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        };
    }

    /// <summary>
    /// Loads the first address table on start; a failure is logged and retried in the background.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // A failed first load does not stop the host; ExecuteAsync reloads again straight away.
        try
        {
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Initial journal address table load failed; will retry in background.");
        }

        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each pass reloads first and then waits, so ExecuteAsync itself starts with a reload.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RefreshAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Journal address table refresh failed.");
            }

            try
            {
                // Returns false after 30 seconds without a signal, and the loop reloads anyway;
                // only cancellation ends the loop.
                await _refreshSignal.WaitAsync(RefreshInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A fresh dictionary is filled so that a failed reload leaves the previous table in
            // use.
            var map = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);
            var sources = await _sources.Store.ListSourcesAsync(kind: "Journal", ct: ct).ConfigureAwait(false);
            foreach (var s in sources)
            {
                // Sources with a blank journal address cannot be routed to and are skipped.
                if (string.IsNullOrWhiteSpace(s.JournalAddress)) continue;
                var settings = JournalSourceSettings.Parse(s.SettingsJson);
                // Keys are trimmed and lower-cased; if two sources share an address, the one
                // listed later wins.
                map[s.JournalAddress.Trim().ToLowerInvariant()] = new Rule(
                    s.Id, s.TenantId, s.Enabled, settings.ParsedNetworks(), settings);
            }

            // The atomic swap pairs with the Volatile.Read in CheckRecipient, so a reader sees
            // either the old table or the complete new one.
            Interlocked.Exchange(ref _rules, map);
            _loaded = true;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public JournalRecipientCheck CheckRecipient(string address, IPAddress remoteIp, bool isTls, string? envelopeFrom)
    {
        // This runs synchronously on the SMTP path and blocks on the refresh lock if a background
        // reload is in progress.
        if (!_loaded)
        {
            try
            {
                RefreshAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Journal address table could not be loaded.");
                return JournalRecipientCheck.NotJournal; // let normal recipient handling decide
            }
        }

        // One snapshot is used for the whole lookup, even if a reload swaps the table meanwhile.
        var rules = Volatile.Read(ref _rules);
        // The lookup trims the address but does not lower-case it; the OrdinalIgnoreCase comparer
        // makes "Journal@X" match the key "journal@x".
        if (rules.Count == 0 || string.IsNullOrEmpty(address)
            || !rules.TryGetValue(address.Trim(), out var rule))
        {
            return JournalRecipientCheck.NotJournal;
        }

        return Evaluate(rule, remoteIp, isTls, envelopeFrom);
    }

    private static JournalRecipientCheck Evaluate(Rule rule, IPAddress remoteIp, bool isTls, string? envelopeFrom)
    {
        // Checks run in a fixed order, and only the first failure is reported: paused gives a
        // temporary 450 so senders queue and retry, then network, TLS and envelope sender give
        // permanent or STARTTLS replies.
        if (!rule.Enabled)
        {
            return new JournalRecipientCheck(JournalRecipientDecision.Reject, rule.SourceId,
                "450 4.7.1 Journal ingest for this address is paused, try again later");
        }

        var ip = remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp;
        // An empty network list allows any host.
        if (rule.Networks.Count > 0 && !rule.Networks.Any(n => n.Contains(ip)))
        {
            return new JournalRecipientCheck(JournalRecipientDecision.Reject, rule.SourceId,
                "550 5.7.1 Client host not authorized to deliver to this journal address");
        }

        if (rule.Settings.RequireTls && !isTls)
        {
            return new JournalRecipientCheck(JournalRecipientDecision.Reject, rule.SourceId,
                "530 5.7.0 Must issue a STARTTLS command first");
        }

        // SenderAllowed receives the envelope sender as given, which may be null.
        if (!rule.Settings.SenderAllowed(envelopeFrom))
        {
            return new JournalRecipientCheck(JournalRecipientDecision.Reject, rule.SourceId,
                "550 5.7.1 Sender not authorized to deliver to this journal address");
        }

        return new JournalRecipientCheck(JournalRecipientDecision.Accept, rule.SourceId, null);
    }

    public async Task<JournalIngestResult> IngestAsync(JournalIngestRequest request, CancellationToken ct = default)
    {
        // The source is read again from the store instead of the cached rule, so a pause or
        // settings change between RCPT and data still applies.
        var source = await _sources.Store.GetSourceAsync(request.SourceId, ct).ConfigureAwait(false);
        if (source is null || ArchiveSourceService.KindOf(source) != ArchiveSourceKind.Journal || string.IsNullOrWhiteSpace(source.JournalAddress))
        {
            return new JournalIngestResult(550, "5.1.1", "Journal address unknown");
        }

        var settings = JournalSourceSettings.Parse(source.SettingsJson);
        var criteria = Evaluate(
            new Rule(source.Id, source.TenantId, source.Enabled, settings.ParsedNetworks(), settings),
            request.RemoteIp, request.IsTls, request.EnvelopeFrom);
        if (criteria.Decision != JournalRecipientDecision.Accept)
        {
            var line = criteria.ReplyLine ?? "550 5.7.1 Not authorized";
            // ReplyLine has the form "450 4.7.1 text": characters 0–2 are parsed as 450,
            // characters 4–8 give "4.7.1", and the rest from index 10 is the text; the fallback
            // "550 5.7.1 Not authorized" follows the same form.
            return new JournalIngestResult(
                int.Parse(line[..3], System.Globalization.CultureInfo.InvariantCulture),
                line[4..9], line[10..]);
        }

        // One timestamp serves as the received time, the envelope JSON time and the mailbox and
        // source run times.
        var now = _time.GetUtcNow();
        try
        {
            // The report is parsed with the configured format and the journal address; Unpacked
            // tells whether an attached original was found.
            var parsed = JournalReportParser.Parse(request.RawMessage, settings.Format, source.JournalAddress!);
            var envelope = parsed.Envelope;
            // The same envelope JSON, holding the parsed report fields plus the SMTP session
            // details, goes with every stored copy.
            string envelopeJson = JsonSerializer.Serialize(new
            {
                format = envelope.Format,
                unpacked = parsed.Unpacked,
                sender = envelope.Sender,
                recipients = envelope.Recipients,
                messageId = envelope.MessageId,
                smtp = new
                {
                    from = request.EnvelopeFrom,
                    rcptTo = request.JournalRecipient,
                    remoteIp = request.RemoteIp.ToString(),
                    helo = request.HeloHost,
                    tls = request.IsTls,
                },
                receivedAt = now,
            }, JournalSourceSettings.Json);

            // Archive the copy under each involved (archived) user: sender first, then recipients.
            var involved = new List<string>();
            var senderAddr = envelope.Sender;
            if (senderAddr is not null && settings.CoversAddress(senderAddr))
            {
                involved.Add(senderAddr);
            }

            // Only addresses the settings cover are kept; an address already in the list by exact
            // string match is not added twice.
            foreach (var r in envelope.Recipients)
            {
                if (settings.CoversAddress(r) && !involved.Contains(r))
                {
                    involved.Add(r);
                }
            }

            var targets = new List<ArchivedMailboxRecord>();
            int licenseBlocked = 0;
            // At most the first 500 involved addresses are resolved to mailboxes.
            foreach (var addr in involved.Take(500))
            {
                // With AutoDiscover a mailbox is ensured for each address; without it only
                // existing mailboxes are used, and unknown addresses are dropped.
                ArchivedMailboxRecord? mailbox = source.AutoDiscover
                    ? await _sources.EnsureMailboxAsync(source, addr, addr, null, true, ct).ConfigureAwait(false)
                    : await _sources.Store.GetMailboxByExternalIdAsync(source.Id, addr, ct).ConfigureAwait(false);
                if (mailbox is not null)
                {
                    if (mailbox.Enabled)
                    {
                        targets.Add(mailbox);
                    }
                    else if (mailbox.LastStatus == "license")
                    {
                        // A disabled mailbox whose last status is "license" is counted for the
                        // warning; other disabled mailboxes are skipped silently.
                        licenseBlocked++;
                    }
                }
            }

            // No involved archived user: fall back to the source's catch-all mailbox.
            if (targets.Count == 0)
            {
                targets.Add(await _sources.EnsureUnassignedMailboxAsync(source, ct).ConfigureAwait(false));
            }

            int stored = 0, dups = 0, rejected = 0;
            string? reason = null;
            foreach (var target in targets)
            {
                // All targets share one byte array; each open gets its own read-only MemoryStream
                // starting at position 0.
                var original = parsed.OriginalMessage;
                // Stored with the \Seen flag; a report without a Message-ID passes an empty
                // string.
                var outcome = await _sources.Sink.IngestAsync(
                    new ArchivedMessage(ArchiveSourceService.ToRef(target), "Journal",
                        envelope.MessageId ?? string.Empty, now, ["\\Seen"],
                        _ => Task.FromResult<Stream>(new MemoryStream(original, writable: false)), original.LongLength),
                    envelopeJson, ct).ConfigureAwait(false);

                switch (outcome.Status)
                {
                    case IngestStatus.Stored: stored++; break;
                    case IngestStatus.Duplicate: dups++; break;
                    default: rejected++; reason ??= outcome.Reason; break;
                }

                // CancellationToken.None lets the status write finish even if the request is
                // cancelled; duplicates count as "ok".
                await _sources.Store.UpdateMailboxSyncAsync(target.Id, new ArchivedMailboxSyncState(null, now, null,
                    LastStatus: outcome.Status == IngestStatus.Rejected ? "failed" : "ok",
                    LastError: outcome.Status == IngestStatus.Rejected ? outcome.Reason : null,
                    ConsecutiveFailures: 0), CancellationToken.None).ConfigureAwait(false);
            }

            // The run fails only if nothing was stored or found as a duplicate: with one rejected
            // copy and one duplicate the status is "ok".
            string runStatus = rejected > 0 && stored + dups == 0 ? "failed" : "ok";
            // Warnings from the licence count and from an unpacked report are joined with a space.
            string? warn = licenseBlocked > 0
                ? $"{licenseBlocked} address(es) not archived separately: licence limit for archived mailboxes reached (stored in the catch-all store)."
                : null;
            if (!parsed.Unpacked)
            {
                warn = (warn is null ? "" : warn + " ") + "Journal report without attached message: archived as received.";
            }

            // The last rejection reason is recorded on failure and the warning otherwise; the
            // failure count is reset to 0 on this path.
            await _sources.Store.UpdateSourceRunAsync(source.Id, now, runStatus,
                runStatus == "failed" ? reason : warn, 0, CancellationToken.None).ConfigureAwait(false);
            // The event carries the same warning text as the source status.
            if (licenseBlocked > 0)
            {
                _bus.Publish(new Evribex.Core.Events.MailServerEvent(now, "ArchiveLicenseLimit",
                    $"Archive source {source.Name}: {warn}", TenantId: source.TenantId));
            }

            // Every copy was rejected, so a permanent 5.6.0 reply tells the sender not to retry.
            if (stored + dups == 0)
            {
                // Every copy was rejected: permanent failure.
                return new JournalIngestResult(550, "5.6.0", "Journal message rejected: " + (reason ?? "not archivable"));
            }

            return new JournalIngestResult(250, "2.6.0", $"Journal message archived (stored {stored}, duplicates {dups})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Journal ingest for source {Source} failed.", source.Id);
            // The failure count is the stored count plus one, so repeated exceptions accumulate.
            await _sources.Store.UpdateSourceRunAsync(source.Id, now, "failed",
                ArchiveSourceService.SafeError(ex), source.ConsecutiveFailures + 1, CancellationToken.None).ConfigureAwait(false);
            // Transient storage error: ask the sender to retry later.
            return new JournalIngestResult(451, "4.3.0", "Journal ingest temporarily failed, try again later");
        }
    }

    /// <summary>
    /// The parsed network list is kept beside the settings, so Evaluate does not parse it again for
    /// every check.
    /// </summary>
    private sealed record Rule(Guid SourceId, Guid TenantId, bool Enabled, IReadOnlyList<System.Net.IPNetwork> Networks,
        JournalSourceSettings Settings);
}
