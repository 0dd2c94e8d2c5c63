/*
 * Keeps a spam reputation built from user reports and scores inbound mail against it.
 * RecordCampaignReport and RecordSpamReport write hashed sender, domain, IP, subnet and
 * campaign-fingerprint entries into concurrent maps. RecordHamReport and WithdrawUserVote undo
 * those entries. Evaluate reads the same maps to add weighted rule hits to a message's score.
 * Every identifier key is an HMAC digest under one salt, and that salt is saved with the entries
 * in a JSON file that is reloaded at construction, so the keys stay stable across restarts.
 * Reporter sets stay in memory and decide when an entry may affect other users' mail.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Security.EmailAuth;
using Evribex.Security.Inbound;
using Evribex.Storage;

namespace Evribex.Security.Spam;

/// <summary>Reputation learned from users' spam/phishing reports (senders, domains, IPs,
/// subnets and campaign fingerprints). An item only counts against other users' mail once
/// enough distinct users reported it, or when it stems from a trusted report.</summary>
public sealed class ReportedSpamReputationService
{
    /// <summary>Distinct reporters required before another user's inbound
    /// mail is biased by a report (when the entry is not trusted).</summary>
    public const int MinIndependentReporters = 2;

    /// <summary>
    /// An entry whose LastReportedUtc is more than 90 days old is ignored by Evaluate and Lookup,
    /// removed by PruneExpired and skipped by Load.
    /// </summary>
    private const int RetentionDays = 90;

    /// <summary>
    /// Caps each item's reporter set at 50 digests. After that, further new reporters are neither
    /// counted nor treated as new votes.
    /// </summary>
    private const int MaxReportersTracked = 50;

    /// <summary>Consumer / generic free-mail registrable domains (global) — not attributable to one
    /// organization even if a member reports a message over Gmail/Outlook/etc.</summary>
    public static readonly HashSet<string> PublicMailboxDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "outlook.de", "hotmail.com", "hotmail.de",
        "live.com", "live.de", "msn.com", "icloud.com", "me.com", "mac.com", "yahoo.com", "yahoo.de",
        "ymail.com", "aol.com", "gmx.de", "gmx.net", "gmx.at", "gmx.ch", "gmx.com", "web.de",
        "t-online.de", "magenta.de", "freenet.de", "arcor.de", "vodafone.de", "vodafonemail.de",
        "o2online.de", "o2mail.de", "1und1.de", "ionos.de", "strato.de", "posteo.de", "posteo.net",
        "mailbox.org", "proton.me", "protonmail.com", "protonmail.ch", "pm.me", "tuta.com",
        "tutanota.com", "tutanota.de", "zoho.com", "zohomail.eu", "pobox.com", "fastmail.com", "hey.com",
        "mail.de", "email.de", "bluewin.ch", "hispeed.ch", "a1.net", "gmx.biz",
    };

    /// <summary>
    /// Unlike IsPublicMailboxDomain, this first reduces the domain through
    /// PhishingHeuristics.Registrable, so a host name under a listed provider also matches. Blank
    /// input returns false.
    /// </summary>
    internal static bool IsPublicMailboxAddressDomain(string domain)
        => !string.IsNullOrWhiteSpace(domain) && IsPublicMailboxDomain(PhishingHeuristics.Registrable(domain));

    /// <summary>
    /// Sender entries, keyed by HashKey("snd", bare lowercase address). Raw-address keys may also
    /// be present and are still matched by Lookup and RecordHamReport.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepEntry> _senders =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Registrable sender domains, keyed by HashKey("dom", …). Listed public mailbox domains are
    /// never recorded here.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepEntry> _domains =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Public IPs, keyed by HashKey("ip", …) over the NormalizePublicIpKey form. An IPv6 source is
    /// keyed by its /64 network.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepEntry> _ips =
        new(StringComparer.OrdinalIgnoreCase);

    // Network / campaign fingerprints learned from user reports (and canary burns)
    private readonly ConcurrentDictionary<string, SubnetRepEntry> _subnets =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the raw 64-bit SimHash and not by a digest, because Evaluate needs the value to
    /// compute Hamming distances. Each entry also carries Hash so that Save can write a plain list.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, SimHashEntry> _textSimHashes = new();
    /// <summary>
    /// Keyed by the DOM skeleton hash as 16 lowercase hex digits, unhashed, so RecordHamReport can
    /// remove an entry by recomputing the same string.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepEntry> _domSkeletonHashes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Link target domains found in reported mail, keyed by HashKey("cta", domain).
    /// </summary>
    private readonly ConcurrentDictionary<string, RepEntry> _ctaDomains =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Item key -> distinct reporter digests that voted for it (held in memory only).</summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _reporterTracker =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Updated with Interlocked so that concurrent reports don't lose increments. Clear resets it
    /// to zero.
    /// </summary>
    private long _totalReports;
    private DateTimeOffset? _lastReportUtc;
    /// <summary>
    /// Every expiry and timestamp check reads this clock. Tests can inject a TimeProvider to move
    /// time forward.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Null when no data directory is configured. Load and Save then do nothing and the service
    /// runs purely in memory.
    /// </summary>
    private readonly string? _filePath;
    // HMAC-SHA256 salt for the stored identifier digests; persisted in the file's own keySalt.
    private byte[] _hmacSalt;
    /// <summary>
    /// Serializes Save calls, so two writers never write the shared .tmp file at the same time.
    /// </summary>
    private readonly Lock _saveLock = new();

    public ReportedSpamReputationService(IOptions<StorageOptions>? storage = null, TimeProvider? time = null)
    {
        // A missing TimeProvider falls back to the system clock.
        _time = time ?? TimeProvider.System;
        // Fresh salt per process — set BEFORE Load(), which may restore the persisted one.
        _hmacSalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Both the options object and the DataDirectory may be absent. An empty path also leaves
        // the service memory-only.
        var dir = storage?.Value.DataDirectory;
        if (!string.IsNullOrEmpty(dir))
        {
            _filePath = Path.Combine(dir, "spam-report-reputation.json");
            // Load runs last because it may replace the salt and needs HashKey to re-key raw
            // entries under that final salt.
            Load();
        }
    }

    /// <summary>Whether a registrable domain is a shared consumer mail provider.</summary>
    public static bool IsPublicMailboxDomain(string? registrableDomain)
        => !string.IsNullOrWhiteSpace(registrableDomain) && PublicMailboxDomains.Contains(registrableDomain.Trim());

    /// <summary>Record that a user flagged mail as SPAM/PHISH (store postmaster_report).
    /// HAM reports are deliberately not recorded here (see <see cref="RecordHamReport"/>).</summary>
    public void RecordSpamReport(string? rawFromAddress, IPAddress? remoteIp, bool isPhishing, string? reporterIdentity = null)
        => RecordCampaignReport(rawFromAddress, remoteIp, isPhishing, null, null, false, reporterIdentity);

    /// <summary>
    /// Like <c>RecordSpamReport</c> but also learns the campaign fingerprint
    /// (subnet, body-text SimHash, HTML DOM skeleton, link target domains).
    /// A canary burn (<paramref name="canaryBurn"/>) counts as phishing for the IP and
    /// fingerprint entries and marks the subnet as burned.
    /// </summary>
    public void RecordCampaignReport(
        string? rawFromAddress,
        IPAddress? remoteIp,
        bool isPhishing,
        MessageCampaignFingerprint? fingerprint,
        Guid? reporterMailboxId = null,
        bool canaryBurn = false,
        string? reporterIdentity = null)
    {
        // Only one timestamp is taken, so every entry touched by this report gets the same
        // LastReportedUtc.
        var now = _time.GetUtcNow();
        // Pruning first means an expired entry is removed and then recreated from scratch, rather
        // than bumped with its old hits.
        PruneExpired(now);
        // Identity binding: a real mailbox id uses mbx:<mailbox>, a reporter identity usr:<identity>;
        // reports with neither are recorded as "anon", which counts as a trusted report.
        var reporterHash = reporterMailboxId is { } rid && rid != Guid.Empty
            ? HashKey("mbx", rid.ToString("N"))
            : (!string.IsNullOrWhiteSpace(reporterIdentity)
                ? HashKey("usr", reporterIdentity.Trim().ToLowerInvariant())
                : "anon");
        // Trusted entries act server-wide at once (ActsServerWide). In the updates below, a
        // trusted report also always counts as a new vote.
        var trustedIndependent = reporterHash == "anon";

        var bareFrom = NormalizeAddress(rawFromAddress);
        if (bareFrom.Contains('@'))
        {
            var senderHash = HashKey("snd", bareFrom);
            // The vote set is keyed by item kind and digest. A reporter who reports the same
            // sender again returns newVote false, so Bump only refreshes the timestamp and the
            // reporter count.
            var (reporters, newVote) = TrackReporterVote($"snd:{senderHash}", reporterHash);
            _senders.AddOrUpdate(senderHash,
                _ => new RepEntry(1, isPhishing ? 1 : 0, now, reporters, trustedIndependent),
                (_, prev) => Bump(prev, newVote || trustedIndependent, isPhishing, now, reporters, trustedIndependent));

            // Takes the part after the last '@' and reduces it with PhishingHeuristics.Registrable
            // before the public-provider check.
            var domain = PhishingHeuristics.Registrable(bareFrom[(bareFrom.LastIndexOf('@') + 1)..]);
            // Only genuinely attributable domains: shared consumer mailboxes cover
            // tens of millions of unrelated senders, so a "reported domain" there
            // would equal blocking a whole country's mail providers.
            if (domain.Contains('.') && !IsPublicMailboxDomain(domain))
            {
                var domainHash = HashKey("dom", domain);
                // Domain votes are tracked apart from sender votes. The same user reporting two
                // addresses at one domain is therefore counted once for the domain.
                var (domainReporters, domainNew) = TrackReporterVote($"dom:{domainHash}", reporterHash);
                _domains.AddOrUpdate(domainHash,
                    _ => new RepEntry(1, isPhishing ? 1 : 0, now, domainReporters, trustedIndependent),
                    (_, prev) => Bump(prev, domainNew || trustedIndependent, isPhishing, now, domainReporters, trustedIndependent));
            }
        }

        // Null for loopback, unspecified, private, link-local and shared-range addresses, so
        // internal relays never gain a reputation.
        var ipKey = NormalizePublicIpKey(remoteIp);
        if (ipKey is not null)
        {
            var ipStore = HashKey("ip", ipKey);
            var (ipReporters, ipNew) = TrackReporterVote($"ip:{ipStore}", reporterHash);
            // A canary burn is stored as a phishing hit for the IP even when isPhishing is false.
            _ips.AddOrUpdate(ipStore,
                _ => new RepEntry(1, isPhishing || canaryBurn ? 1 : 0, now, ipReporters, trustedIndependent),
                (_, prev) => Bump(prev, ipNew || trustedIndependent, isPhishing || canaryBurn, now, ipReporters, trustedIndependent));

            // Which prefix length is used comes from CampaignFingerprintEngine.GetSubnetPrefix.
            // Null skips the subnet step.
            var subnet = CampaignFingerprintEngine.GetSubnetPrefix(remoteIp);
            if (subnet is not null)
            {
                var subHash = HashKey("sub", subnet);
                // The reporter count is taken, but the new-vote flag is ignored: subnet hits rise
                // on every report, even a repeated one, up to 200.
                var (subReporters, _) = TrackReporterVote($"sub:{subHash}", reporterHash);
                _subnets.AddOrUpdate(subHash,
                    _ => new SubnetRepEntry(1, new HashSet<string>(StringComparer.Ordinal) { ipStore },
                                            CanaryBurned: canaryBurn, now, subReporters),
                    (_, prev) =>
                    {
                        // The set is copied instead of changed in place, so a reader of the old
                        // record never sees it change. Each distinct IP digest counts once toward
                        // snowshoe detection.
                        var ips = new HashSet<string>(prev.DistinctIpHashes, StringComparer.Ordinal) { ipStore };
                        return new SubnetRepEntry(Math.Min(prev.Hits + 1, 200), ips,
                                                  prev.CanaryBurned || canaryBurn, now,
                                                  Math.Max(prev.DistinctReporters, subReporters));
                    });
            }
        }

        if (fingerprint is not null)
        {
            // Texts with fewer than 10 features, or a zero hash, are not learned. Evaluate applies
            // the same limits.
            if (fingerprint.TextFeatureCount >= 10 && fingerprint.TextSimHash != 0)
            {
                var simReporters = TrackReporter($"sim:{fingerprint.TextSimHash:x16}", reporterHash);
                _textSimHashes.AddOrUpdate(fingerprint.TextSimHash,
                    _ => new SimHashEntry(fingerprint.TextSimHash, 1, canaryBurn ? 3 : simReporters,
                                          isPhishing || canaryBurn, now),
                    (_, prev) => new SimHashEntry(fingerprint.TextSimHash, Math.Min(prev.Hits + 1, 100),
                                                  Math.Max(prev.DistinctReporters, canaryBurn ? 3 : simReporters),
                                                  prev.IsPhishing || isPhishing || canaryBurn, now));
            }
            // Skeletons are learned from 16 HTML tags up, but Evaluate only matches messages with
            // at least 20 tags.
            if (fingerprint.HtmlTagCount >= 16 && fingerprint.HtmlDomSkeletonHash != 0)
            {
                var skelKey = fingerprint.HtmlDomSkeletonHash.ToString("x16");
                var skelReporters = TrackReporter($"domskel:{skelKey}", reporterHash);
                _domSkeletonHashes.AddOrUpdate(skelKey,
                    _ => new RepEntry(1, isPhishing || canaryBurn ? 1 : 0, now, canaryBurn ? 3 : skelReporters),
                    (_, prev) => new RepEntry(Math.Min(prev.Hits + 1, 100),
                                              Math.Min(prev.PhishingHits + (isPhishing || canaryBurn ? 1 : 0), 100),
                                              now, Math.Max(prev.DistinctReporters, canaryBurn ? 3 : skelReporters)));
            }
            foreach (var ctaDomain in fingerprint.CtaLinkDomains)
            {
                // Each remaining link domain is counted separately, with its own reporter set and
                // the same 100-hit cap.
                if (IsPublicMailboxDomain(ctaDomain)) continue; // never lift shared providers (link trackers)
                var key = HashKey("cta", ctaDomain);
                var ctaReporters = TrackReporter($"cta:{key}", reporterHash);
                _ctaDomains.AddOrUpdate(key,
                    _ => new RepEntry(1, isPhishing || canaryBurn ? 1 : 0, now, canaryBurn ? 3 : ctaReporters),
                    (_, prev) => new RepEntry(Math.Min(prev.Hits + 1, 100),
                                              Math.Min(prev.PhishingHits + (isPhishing || canaryBurn ? 1 : 0), 100),
                                              now, Math.Max(prev.DistinctReporters, canaryBurn ? 3 : ctaReporters)));
            }
        }

        Interlocked.Increment(ref _totalReports);
        _lastReportUtc = now;
        // The whole state is written after every report. Save swallows its errors, so a write
        // failure never fails the intake.
        Save();
    }

    /// <summary>
    /// Records a HAM report (the user moved a quarantined item back to the inbox).
    /// With a mailbox id only that mailbox's own sender/domain vote is withdrawn;
    /// otherwise the sender entry is dropped, the domain entry is decremented and
    /// matching text/DOM fingerprints are removed.
    /// </summary>
    public void RecordHamReport(string? rawFromAddress, MessageCampaignFingerprint? fingerprint = null, Guid? reporterMailboxId = null)
    {
        // With a mailbox id, the path only withdraws that mailbox's vote and skips the fingerprint
        // stores entirely.
        if (reporterMailboxId is { } mid && mid != Guid.Empty)
        {
            // Withdraw just this mailbox's own endorsing vote.
            WithdrawUserVote(rawFromAddress, mid);
            return;
        }
        var bareFrom = NormalizeAddress(rawFromAddress);
        var changed = false;
        if (bareFrom.Contains('@'))
        {
            // Remove under both the current protected (HMAC "h1_") and the
            // unkeyed migrated key shapes.
            changed |= _senders.TryRemove(HashKey("snd", bareFrom), out _);
            changed |= _senders.TryRemove(bareFrom, out _);
            var domain = PhishingHeuristics.Registrable(bareFrom[(bareFrom.LastIndexOf('@') + 1)..]);
            // Unlike recording, this has no dot or public-provider check, so any non-empty
            // registrable domain is decremented if an entry exists.
            if (domain.Length > 0)
                foreach (var domKey in new[] { HashKey("dom", domain), domain })
                {
                    if (_domains.TryGetValue(domKey, out var prev))
                    {
                        // An entry with one hit or fewer is dropped. Example: Hits 3 and
                        // PhishingHits 0 become Hits 2 and PhishingHits 0, since phishing hits
                        // never go below zero.
                        if (prev.Hits <= 1)
                            changed |= _domains.TryRemove(domKey, out _);
                        else
                        {
                            _domains[domKey] = prev with { Hits = prev.Hits - 1, PhishingHits = Math.Max(0, prev.PhishingHits - 1) };
                            changed = true;
                        }
                    }
                }
        }
        if (fingerprint is not null)
        {
            // Only exact hash matches are removed. Near-duplicate SimHashes that Evaluate would
            // still match within the Hamming limit remain.
            if (fingerprint.TextSimHash != 0 && _textSimHashes.TryRemove(fingerprint.TextSimHash, out _)) changed = true;
            if (fingerprint.HtmlDomSkeletonHash != 0
                && _domSkeletonHashes.TryRemove(fingerprint.HtmlDomSkeletonHash.ToString("x16"), out _)) changed = true;
        }
        if (changed) Save();
    }

    /// <summary>
    /// Withdraws one mailbox's own vote from the sender and domain stores. An untrusted
    /// entry whose last voter withdrew is removed; otherwise its hits and distinct-reporter
    /// count are lowered (never below one).
    /// </summary>
    private void WithdrawUserVote(string? rawFromAddress, Guid reporterMailboxId)
    {
        // Uses the same normalization as recording, so the digest matches the one that holds the
        // vote.
        var bareFrom = NormalizeAddress(rawFromAddress);
        if (!bareFrom.Contains('@')) return;
        // Must match the "mbx" digest built in RecordCampaignReport, or the vote is not found in
        // the set.
        var reporterHash = HashKey("mbx", reporterMailboxId.ToString("N"));
        var changed = false;
        void Withdraw(ConcurrentDictionary<string, RepEntry> map, string prefix, string key)
        {
            // Reporter sets are not saved to disk, so after a restart there is nothing to withdraw
            // and the entry stays unchanged.
            if (!_reporterTracker.TryGetValue($"{prefix}:{key}", out var voters)) return;
            bool removed;
            int remaining;
            // The vote set is locked like in TrackReporterVote, so remove and count give one
            // consistent snapshot.
            lock (voters) { removed = voters.Remove(reporterHash); remaining = voters.Count; }
            if (!removed || !map.TryGetValue(key, out var prev)) return;
            // A trusted entry survives even with no tracked voters left. Only its hits and
            // reporter count are lowered.
            if (!prev.Trusted && remaining == 0) { changed |= map.TryRemove(key, out _); return; }
            map[key] = prev with
            {
                Hits = Math.Max(1, prev.Hits - 1),
                DistinctReporters = Math.Max(1, Math.Min(prev.DistinctReporters, remaining)),
            };
            changed = true;
        }
        Withdraw(_senders, "snd", HashKey("snd", bareFrom));
        var domain = PhishingHeuristics.Registrable(bareFrom[(bareFrom.LastIndexOf('@') + 1)..]);
        if (domain.Contains('.')) Withdraw(_domains, "dom", HashKey("dom", domain));
        if (changed) Save();
    }

    /// <param name="countsAsNewVote">true when the voter had not previously
    /// endorsed this item, or the vote comes from a trusted report;</param>
    private static RepEntry Bump(RepEntry prev, bool countsAsNewVote, bool isPhishing, DateTimeOffset now, int reporters, bool trusted)
        => countsAsNewVote
            ? new RepEntry(Math.Min(prev.Hits + 1, 100), Math.Min(prev.PhishingHits + (isPhishing ? 1 : 0), 100), now,
                           Math.Max(prev.DistinctReporters, reporters), prev.Trusted || trusted)
            : prev with { LastReportedUtc = now, DistinctReporters = Math.Max(prev.DistinctReporters, reporters) };

    /// <summary>Whether an entry may act against OTHER users' mail: trusted rules act
    /// immediately, crowd knowledge needs independent reporters.</summary>
    private static bool ActsServerWide(RepEntry e, int minReporters) => e.Trusted || e.DistinctReporters >= minReporters;

    /// <param name="swarmThreshold">distinct reporters required before ANOTHER user's
    /// inbound mail is biased by a report (never fewer than MinIndependentReporters;
    /// trusted entries act regardless).</param>
    public double Evaluate(InboundInspectionContext ctx, string? headerFromAddress, string? envelopeFromAddress,
                           List<SpamRuleHit> hits, MessageCampaignFingerprint? precomputedFp = null,
                           int maxSimHashHamming = 8, int swarmThreshold = 2)
    {
        // Evaluate doesn't prune. It checks the cutoff on every lookup instead, so an expired
        // entry never scores.
        var now = _time.GetUtcNow();
        var cutoff = now.AddDays(-RetentionDays);
        var score = 0.0;
        // Example: swarmThreshold 1 still needs 2 reporters, and swarmThreshold 5 needs 5.
        var minReporters = Math.Max(MinIndependentReporters, swarmThreshold);

        // Sender-level (header From preferred over envelope From)
        var fromHeader = NormalizeAddress(headerFromAddress);
        var fromEnvelope = NormalizeAddress(envelopeFromAddress);
        // Tries the header address first. The envelope address is tried only when the header gives
        // no entry or one that can't act server-wide, and headerLabel then names the envelope
        // address.
        RepEntry? senderRep = Lookup(_senders, "snd", fromHeader, cutoff, out var headerLabel);
        if (senderRep is not null && !ActsServerWide(senderRep, minReporters)) senderRep = null;
        if (senderRep is null && fromEnvelope.Length > 0)
        {
            senderRep = Lookup(_senders, "snd", fromEnvelope, cutoff, out headerLabel);
            if (senderRep is not null && !ActsServerWide(senderRep, minReporters)) senderRep = null;
        }
        if (senderRep is not null)
        {
            // Example: a sender with 2 hits, or any phishing hit, adds 8.5. A single spam hit adds
            // 5.5.
            var delta = senderRep.PhishingHits > 0 || senderRep.Hits >= 2 ? 8.5 : 5.5;
            score += delta;
            hits.Add(new SpamRuleHit("USER_REPORTED_SENDER", delta,
                $"Absender '{headerLabel}' wurde bereits {senderRep.Hits}x als Spam/Phishing gemeldet"));
        }
        else
        {
            // The domain rule runs only when no sender rule fired, so one sender never scores on
            // both levels.
            var domain = ExtractRegistrableDomain(fromHeader) ?? ExtractRegistrableDomain(fromEnvelope);
            if (domain is not null && !IsPublicMailboxDomain(domain))
            {
                var domRep = Lookup(_domains, "dom", domain, cutoff, out var domLabel);
                if (domRep is not null && ActsServerWide(domRep, minReporters))
                {
                    // An untrusted entry passes the gate only with at least minReporters, which is
                    // at least swarmThreshold, so it always adds 6.0. 3.8 is left for trusted
                    // entries with one spam hit and few reporters.
                    var delta = (domRep.PhishingHits > 0 || domRep.Hits >= 2 || domRep.DistinctReporters >= swarmThreshold) ? 6.0 : 3.8;
                    score += delta;
                    hits.Add(new SpamRuleHit("USER_REPORTED_DOMAIN", delta,
                        $"Absender-Domain '{domLabel}' wurde bereits {domRep.Hits}x als Spam/Phishing gemeldet"));
                }
            }
        }

        // IP-level. Skipped when this message verifiably comes from a shared
        // consumer mailbox provider's MTA.
        var isSharedProvider = IsVerifiedSharedProviderMta(ctx.EmailAuth);
        // A message from an unroutable or private address never has an IP key, so neither the IP
        // rule nor the subnet rule runs.
        var ipKey = NormalizePublicIpKey(ctx.RemoteIp);
        if (ipKey is not null && !isSharedProvider)
        {
            var ipRep = Lookup(_ips, "ip", ipKey, cutoff, out var ipLabel);
            if (ipRep is not null && ActsServerWide(ipRep, minReporters))
            {
                // Capped at 6.0.
                var delta = Math.Min(ipRep.Hits * 2.0, 6.0);
                score += delta;
                hits.Add(new SpamRuleHit("USER_REPORTED_IP", delta,
                    $"Einliefernde IP {ipLabel} wurde {ipRep.Hits}x durch Spam-Meldungen auffaellig"));
            }
            else
            {
                // Snowshoe-Subnetz: mehrere verschiedene Spam-IPs im selben Netz
                // oder eine Spam-Falle, die vom Subnetz getroffen wurde.
                var subnet = CampaignFingerprintEngine.GetSubnetPrefix(ctx.RemoteIp);
                // Checked only when the IP itself didn't score. A burned subnet always qualifies.
                // Otherwise it needs two distinct IP digests and enough independent reporters.
                if (subnet is not null
                    && _subnets.TryGetValue(HashKey("sub", subnet), out var subRep)
                    && subRep.LastReportedUtc >= cutoff
                    && (subRep.CanaryBurned || (subRep.DistinctIpHashes.Count >= 2 && subRep.DistinctReporters >= minReporters)))
                {
                    // Example: 2 distinct IPs give 2.4 + 1.6 = 4.0, 3 give 4.8, and 4 or more are
                    // capped at 5.5.
                    var delta = subRep.CanaryBurned
                        ? 6.5
                        : Math.Min(2.4 + subRep.DistinctIpHashes.Count * 0.8, 5.5);
                    score += delta;
                    hits.Add(new SpamRuleHit("REPORTED_SNOWSHOE_SUBNET", delta, subRep.CanaryBurned
                        ? $"Subnetz {subnet} wurde durch eine Spam-Falle verbrannt"
                        : $"Subnetz {subnet} fiel bereits mit {subRep.DistinctIpHashes.Count} verschiedenen Spam-IPs auf"));
                }
            }
        }

        // Campaign fingerprints: only when any have been recorded
        // (skips fingerprint extraction on the hot path for the common clean-environment case)
        if (!_textSimHashes.IsEmpty || !_ctaDomains.IsEmpty || !_domSkeletonHashes.IsEmpty)
        {
            // A fingerprint the caller already computed is reused, which avoids parsing the
            // message a second time.
            var fp = precomputedFp ?? CampaignFingerprintEngine.Extract(ctx.Message, ctx.RemoteIp);

            if (fp.TextFeatureCount >= 10 && fp.TextSimHash != 0)
            {
                SimHashEntry? best = null;
                var bestDistance = int.MaxValue;
                // A linear scan over all stored hashes. It keeps the closest entry that is fresh,
                // within maxSimHashHamming (default 8 bits) and backed by enough reporters.
                foreach (var kv in _textSimHashes)
                {
                    if (kv.Value.LastReportedUtc < cutoff) continue;
                    var distance = CampaignFingerprintEngine.HammingDistance(fp.TextSimHash, kv.Key);
                    if (distance <= maxSimHashHamming && distance < bestDistance && kv.Value.DistinctReporters >= minReporters)
                    {
                        bestDistance = distance;
                        best = kv.Value;
                        // An exact match can't be beaten, so the scan stops early.
                        if (distance == 0) break;
                    }
                }
                if (best is not null)
                {
                    var swarm = best.DistinctReporters >= swarmThreshold;
                    var delta = best.IsPhishing || swarm ? 6.5 : 5.2;
                    score += delta;
                    hits.Add(new SpamRuleHit(swarm ? "SWARM_CAMPAIGN_SIMHASH" : "REPORTED_CAMPAIGN_SIMHASH", delta,
                        $"Text-Fingerabdruck entspricht bekannter Spam-Kampagne (SimHash-Distanz {bestDistance}, {best.Hits}x gemeldet)"));
                }
            }

            // Unlike the other stores, this lookup uses only the hex key, with no hashed or raw
            // fallback.
            if (fp.HtmlTagCount >= 20 && fp.HtmlDomSkeletonHash != 0
                && _domSkeletonHashes.TryGetValue(fp.HtmlDomSkeletonHash.ToString("x16"), out var skelRep)
                && skelRep.LastReportedUtc >= cutoff
                && (skelRep.Trusted
                    || skelRep.DistinctReporters >= minReporters))
            {
                // Example: with the default threshold of 2, a skeleton reported by 3 users adds
                // 4.2.
                var delta = skelRep.DistinctReporters >= swarmThreshold ? 4.2 : 2.8;
                score += delta;
                hits.Add(new SpamRuleHit("REPORTED_HTML_DOM_SKELETON", delta,
                    $"HTML-Baukasten-Struktur entspricht gemeldeter Spam-Welle ({skelRep.Hits}x gemeldet)"));
            }

            foreach (var ctaDomain in fp.CtaLinkDomains)
            {
                var ctaRep = Lookup(_ctaDomains, "cta", ctaDomain, cutoff, out _);
                if (ctaRep is not null && ActsServerWide(ctaRep, minReporters))
                {
                    var delta = ctaRep.PhishingHits > 0 || ctaRep.DistinctReporters >= swarmThreshold ? 5.8 : 4.2;
                    score += delta;
                    hits.Add(new SpamRuleHit("REPORTED_CTA_LINK_DOMAIN", delta,
                        $"Verlinkte Ziel-Domain '{ctaDomain}' stammt aus bereits gemeldeter Spam-/Phishing-Kampagne"));
                    // At most one link domain scores, whatever number of reported domains the
                    // message contains.
                    break;
                }
            }
        }

        // The score is the sum of all rules that fired, and each one is also appended to hits. A
        // message that matches nothing scores 0.0.
        return score;
    }

    /// <summary>
    /// True when this message's own authentication shows it was delivered by a shared
    /// consumer mail provider: an authenticated From domain, a passing SPF or DKIM domain
    /// on such a provider, or verified sender service infrastructure.
    /// </summary>
    public static bool IsVerifiedSharedProviderMta(EmailAuthSummary? auth)
    {
        // Without authentication data the message can't count as provider-delivered, so the IP
        // rules still run.
        if (auth is null) return false;
        if (auth.HeaderFromAuthenticated && IsPublicMailboxAddressDomain(auth.HeaderFromDomain)) return true;
        if (auth.SpfResult == "pass" && IsPublicMailboxAddressDomain(auth.SpfDomain)) return true;
        if (auth.DkimResult == "pass" && IsPublicMailboxAddressDomain(auth.DkimDomain)) return true;
        // The final check relies on SenderServiceDetector.DetectVerified: any non-null result
        // counts as verified.
        return SenderServiceDetector.DetectVerified(auth) is not null;
    }

    public ReportedSpamReputationStats GetStats()
    {
        // Pruning first keeps expired entries out of the counts.
        PruneExpired(_time.GetUtcNow());
        return new ReportedSpamReputationStats(_senders.Count, _domains.Count, _ips.Count, Interlocked.Read(ref _totalReports), _lastReportUtc,
            TextSimHashesCount: _textSimHashes.Count + _domSkeletonHashes.Count,
            CtaDomainsCount: _ctaDomains.Count, SubnetsCount: _subnets.Count);
    }

    public void Clear()
    {
        _senders.Clear();
        _domains.Clear();
        _ips.Clear();
        _subnets.Clear();
        _textSimHashes.Clear();
        _domSkeletonHashes.Clear();
        _ctaDomains.Clear();
        // Reporter sets are cleared too, so old votes can't count as repeats for new reports.
        _reporterTracker.Clear();
        Interlocked.Exchange(ref _totalReports, 0);
        _lastReportUtc = null;
        // Writes an empty file. The salt is kept, so keys built after the clear match those built
        // before it.
        Save();
    }

    /// <summary>Looks up an entry, preferring the current protected-hash form and falling
    /// back to the legacy key shape (migrated snapshot entries).</summary>
    private RepEntry? Lookup(ConcurrentDictionary<string, RepEntry> map, string prefix, string rawValue, DateTimeOffset cutoff, out string label)
    {
        label = rawValue;
        if (string.IsNullOrEmpty(rawValue)) return null;
        // The hashed key is tried first. The raw value is tried as a key only as a fallback for
        // entries stored under plain identifiers.
        if (map.TryGetValue(HashKey(prefix, rawValue), out var e) && e.LastReportedUtc >= cutoff) return e;
        if (map.TryGetValue(rawValue, out var legacy) && legacy.LastReportedUtc >= cutoff) return legacy;
        return null;
    }

    /// <summary>Keyed digest of an identifier: HMAC-SHA256 under the instance salt,
    /// domain-separated per identifier kind, so stored keys hold no raw addresses or IPs.
    /// The same value always recomputes the same key.</summary>
    private string HashKey(string category, string value)
        => "h1_" + CampaignFingerprintEngine.ComputeHmacKey(_hmacSalt, category, value);

    /// <returns>(distinct reporters now known, whether this reporter's vote is new)</returns>
    private (int Count, bool New) TrackReporterVote(string itemKey, string reporterHash)
    {
        var voters = _reporterTracker.GetOrAdd(itemKey, _ => new HashSet<string>(StringComparer.Ordinal));
        lock (voters)
        {
            // When the set already holds 50 digests, nothing is added and added is false. A 51st
            // reporter's vote therefore counts as a repeat.
            var added = voters.Count < MaxReportersTracked && voters.Add(reporterHash);
            return (voters.Count, added);
        }
    }

    /// <summary>
    /// Same capped tracking as TrackReporterVote, but returns only the count. The fingerprint
    /// stores use it because they don't need the new-vote flag.
    /// </summary>
    private int TrackReporter(string itemKey, string reporterHash)
    {
        var voters = _reporterTracker.GetOrAdd(itemKey, _ => new HashSet<string>(StringComparer.Ordinal));
        lock (voters)
        {
            if (voters.Count < MaxReportersTracked) voters.Add(reporterHash);
            return voters.Count;
        }
    }

    private static string NormalizeAddress(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        var lt = value.LastIndexOf('<');
        var gt = value.LastIndexOf('>');
        // Keeps the text inside the last angle brackets, so a display name that contains '<'
        // doesn't confuse the extraction.
        if (lt >= 0 && gt > lt) value = value[(lt + 1)..gt];
        return value.Trim().Trim('<', '>', '"', '\'').ToLowerInvariant();
    }

    private static string? ExtractRegistrableDomain(string bare)
    {
        var at = bare.LastIndexOf('@');
        // Returns null with no '@' or an '@' at the end. A result with no dot, such as a bare host
        // name, is also rejected.
        if (at < 0 || at == bare.Length - 1) return null;
        var domain = PhishingHeuristics.Registrable(bare[(at + 1)..]);
        return domain.Contains('.') ? domain : null;
    }

    private static string? NormalizePublicIpKey(IPAddress? ip)
    {
        if (ip is null) return null;
        // An IPv4-mapped IPv6 address is unwrapped first, so it gets the same key and range checks
        // as plain IPv4.
        var address = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        if (IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.None) ||
            address.Equals(IPAddress.IPv6Any) ||
            address.Equals(IPAddress.IPv6None)) return null;

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // Rejects the private, loopback, link-local and shared carrier address ranges checked
            // below.
            if (b[0] == 10 || b[0] == 127) return null;
            if (b[0] == 172 && b[1] is >= 16 and <= 31) return null;
            if (b[0] == 192 && b[1] == 168) return null;
            if (b[0] == 169 && b[1] == 254) return null;
            if (b[0] == 100 && b[1] is >= 64 and <= 127) return null;
            return address.ToString();
        }
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal) return null;
        var bytes = address.GetAddressBytes();
        // Example: 2001:db8:1:2::5 has first bytes 20 01 0d b8 00 01 00 02 and becomes
        // "2001:0db8:0001:0002::/64".
        return $"{bytes[0]:x2}{bytes[1]:x2}:{bytes[2]:x2}{bytes[3]:x2}:{bytes[4]:x2}{bytes[5]:x2}:{bytes[6]:x2}{bytes[7]:x2}::/64";
    }

    private void PruneExpired(DateTimeOffset now)
    {
        var cutoff = now.AddDays(-RetentionDays);
        // ConcurrentDictionary allows removal while enumerating. An entry updated during the scan
        // may still be removed if the stale value was read.
        foreach (var kv in _senders) if (kv.Value.LastReportedUtc < cutoff) _senders.TryRemove(kv.Key, out _);
        foreach (var kv in _domains) if (kv.Value.LastReportedUtc < cutoff) _domains.TryRemove(kv.Key, out _);
        foreach (var kv in _ips) if (kv.Value.LastReportedUtc < cutoff) _ips.TryRemove(kv.Key, out _);
        foreach (var kv in _subnets) if (kv.Value.LastReportedUtc < cutoff) _subnets.TryRemove(kv.Key, out _);
        foreach (var kv in _textSimHashes) if (kv.Value.LastReportedUtc < cutoff) _textSimHashes.TryRemove(kv.Key, out _);
        foreach (var kv in _domSkeletonHashes) if (kv.Value.LastReportedUtc < cutoff) _domSkeletonHashes.TryRemove(kv.Key, out _);
        foreach (var kv in _ctaDomains) if (kv.Value.LastReportedUtc < cutoff) _ctaDomains.TryRemove(kv.Key, out _);
    }

    private void Load()
    {
        if (_filePath is null || !File.Exists(_filePath)) return;
        try
        {
            // Any read or parse error is caught by the outer handler and leaves the service empty.
            var a = JsonSerializer.Deserialize<PersistedFile>(File.ReadAllText(_filePath, Encoding.UTF8));
            if (a is null) return;
            // The digest salt lives in the same file and the entries are keyed by it —
            // it must survive restarts, or a restart would orphan every learned report.
            if (!string.IsNullOrWhiteSpace(a.KeySaltHex) && a.KeySaltHex.Length >= 32)
            {
                try { _hmacSalt = Convert.FromHexString(a.KeySaltHex); } catch { /* corrupt salt: keep this run's fresh one */ }
            }
            var now = _time.GetUtcNow();
            var cutoff = now.AddDays(-RetentionDays);
            bool migrated = false;

            foreach (var kv in a.Senders ?? [])
            {
                if (kv.Value.LastReportedUtc < cutoff) continue;
                // Hashed keys are kept as they are. A raw key is re-keyed under the salt restored
                // above, and the file is rewritten afterwards.
                if (kv.Key.StartsWith("h1_", StringComparison.Ordinal)) _senders[kv.Key] = kv.Value;
                else { _senders[HashKey("snd", kv.Key)] = kv.Value; migrated = true; }
            }
            foreach (var kv in a.Domains ?? [])
            {
                if (kv.Value.LastReportedUtc < cutoff) continue;
                if (kv.Key.StartsWith("h1_", StringComparison.Ordinal)) _domains[kv.Key] = kv.Value;
                else { _domains[HashKey("dom", kv.Key)] = kv.Value; migrated = true; }
            }
            foreach (var kv in a.Ips ?? [])
            {
                if (kv.Value.LastReportedUtc < cutoff) continue;
                if (kv.Key.StartsWith("h1_", StringComparison.Ordinal)) _ips[kv.Key] = kv.Value;
                else { _ips[HashKey("ip", kv.Key)] = kv.Value; migrated = true; }
            }
            // Subnet, DOM skeleton and link-domain entries are restored with their keys unchanged.
            // Only freshness is checked.
            foreach (var kv in a.Subnets ?? [])
                if (kv.Value.LastReportedUtc >= cutoff) _subnets[kv.Key] = kv.Value;
            foreach (var entry in a.TextSimHashes ?? [])
                if (entry.LastReportedUtc >= cutoff && entry.Hash != 0) _textSimHashes[entry.Hash] = entry;
            foreach (var kv in a.DomSkeletonHashes ?? [])
                if (kv.Value.LastReportedUtc >= cutoff) _domSkeletonHashes[kv.Key] = kv.Value;
            foreach (var kv in a.CtaDomains ?? [])
                if (kv.Value.LastReportedUtc >= cutoff) _ctaDomains[kv.Key] = kv.Value;

            // The totals are restored even when every entry has expired.
            _totalReports = a.TotalReports;
            _lastReportUtc = a.LastReportUtc;
            // Persist the entries that were restored under raw keys and re-keyed above.
            if (migrated) Save();
        }
        catch { /* fresh instance */ }
    }

    private void Save()
    {
        if (_filePath is null) return;
        lock (_saveLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                // The directory is created on each save, so a missing data folder doesn't stop
                // persistence.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var payload = new PersistedFile(
                    Senders: new Dictionary<string, RepEntry>(_senders, StringComparer.OrdinalIgnoreCase),
                    Domains: new Dictionary<string, RepEntry>(_domains, StringComparer.OrdinalIgnoreCase),
                    Ips: new Dictionary<string, RepEntry>(_ips, StringComparer.OrdinalIgnoreCase),
                    TotalReports: Interlocked.Read(ref _totalReports),
                    LastReportUtc: _lastReportUtc,
                    Subnets: new Dictionary<string, SubnetRepEntry>(_subnets, StringComparer.OrdinalIgnoreCase),
                    TextSimHashes: _textSimHashes.Values.ToList(),
                    DomSkeletonHashes: new Dictionary<string, RepEntry>(_domSkeletonHashes, StringComparer.OrdinalIgnoreCase),
                    CtaDomains: new Dictionary<string, RepEntry>(_ctaDomains, StringComparer.OrdinalIgnoreCase),
                    KeySaltHex: Convert.ToHexStringLower(_hmacSalt));
                var tmp = _filePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(payload), Encoding.UTF8);
                // The file is written to a temporary file and then moved over the real one, so a
                // crash during writing leaves the previous snapshot readable.
                File.Move(tmp, _filePath, overwrite: true);
            }
            catch { /* persistence is best-effort; never break report intake */ }
        }
    }

    /// <summary>
    /// Immutable, so every update builds a new record. The defaults let snapshot entries without
    /// reporter or trust fields load as one reporter, untrusted.
    /// </summary>
    private sealed record RepEntry(int Hits, int PhishingHits, DateTimeOffset LastReportedUtc, int DistinctReporters = 1, bool Trusted = false);

    /// <summary>
    /// DistinctIpHashes holds the IP digests seen in this subnet. Its count drives the snowshoe
    /// score.
    /// </summary>
    private sealed record SubnetRepEntry(int Hits, HashSet<string> DistinctIpHashes, bool CanaryBurned, DateTimeOffset LastReportedUtc, int DistinctReporters = 1);

    private sealed record SimHashEntry(ulong Hash, int Hits, int DistinctReporters, bool IsPhishing, DateTimeOffset LastReportedUtc);

    /// <summary>
    /// Fields after LastReportUtc default to null, so a snapshot without them still deserializes.
    /// Load treats each null collection as empty.
    /// </summary>
    private sealed record PersistedFile(
        Dictionary<string, RepEntry> Senders,
        Dictionary<string, RepEntry> Domains,
        Dictionary<string, RepEntry> Ips,
        long TotalReports,
        DateTimeOffset? LastReportUtc,
        Dictionary<string, SubnetRepEntry>? Subnets = null,
        List<SimHashEntry>? TextSimHashes = null,
        Dictionary<string, RepEntry>? DomSkeletonHashes = null,
        Dictionary<string, RepEntry>? CtaDomains = null,
        string? KeySaltHex = null);
}
