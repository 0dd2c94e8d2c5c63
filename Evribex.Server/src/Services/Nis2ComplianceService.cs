/*
 * Holds the NIS-2 governance state and produces the evidence built on it. The settings, the latest
 * scrub report and the incident dossiers live in one Nis2GovernanceState document inside _state.
 * The constructor ties that document to a JSON file in the data directory and to a cluster key and
 * invalidation scope. Writers change it only through UpdateAsync callbacks that mutate and return
 * the state, and readers use _state.Current. Every change made for an operator is also written to
 * the security audit log, whose chain check feeds the scrub, the dossiers and the evidence report.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// NIS-2 governance: the operator's settings, the blob integrity scrub (stored message blobs hashed
/// again and compared with their content address, plus the audit chain), backup drill
/// acknowledgements, BSI incident dossiers with their reporting deadlines, a CycloneDX SBOM of the
/// running build and the Art. 21 evidence report. The state is kept in the data directory and, on
/// a cluster, as a shared value.
/// </summary>
public sealed partial class Nis2ComplianceService
{
    private const string ClusterKvKey = "nis2-governance:v1";
    private const string ClusterInvalidateScope = "nis2-governance";
    /// <summary>
    /// Cap on stored dossiers; each new dossier pushes out the oldest ones beyond this count.
    /// </summary>
    private const int MaxDossiers = 200;

    /// <summary>
    /// Indented output is used both for the governance state file and for the SBOM returned to
    /// callers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly SecurityAuditLogService _audit;
    /// <summary>
    /// Optional services. Without them, the dossiers show zero failed sign-ins or no phishing
    /// reports, and the evidence report leaves out the sign-in line.
    /// </summary>
    private readonly LoginActivityService? _logins;
    private readonly PhishingReportService? _phishing;
    private readonly ILogger<Nis2ComplianceService> _logger;
    private readonly ClusterJsonStateStore<Nis2GovernanceState> _state;

    public Nis2ComplianceService(
        IMailStore store,
        IBlobStore blobs,
        IClusterCoordinator cluster,
        IOptions<StorageOptions> storageOptions,
        SecurityAuditLogService audit,
        ILogger<Nis2ComplianceService> logger,
        LoginActivityService? logins = null,
        PhishingReportService? phishing = null)
    {
        _store = store;
        _blobs = blobs;
        _audit = audit;
        _logins = logins;
        _phishing = phishing;
        _logger = logger;
        _state = new ClusterJsonStateStore<Nis2GovernanceState>(
            Path.Combine(storageOptions.Value.DataDirectory, "nis2-governance.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            Json);
    }

    public Nis2GovernanceSettingsDto Settings => _state.Current.Settings;

    public BlobIntegrityScrubReportDto? LastScrubReport => _state.Current.LastScrubReport;

    public Task InitializeClusterAsync(CancellationToken ct) => _state.InitializeFromClusterAsync(ct);

    public Task ListenClusterAsync(IMailEventBus eventBus, CancellationToken ct) => _state.ListenAsync(eventBus, ct);

    /// <summary>Applies the fields the request sets; the others stay as they are.</summary>
    public async Task<Nis2GovernanceSettingsDto> UpdateSettingsAsync(
        UpdateNis2GovernanceRequestDto req, string actor, IPAddress? remoteIp, CancellationToken ct)
    {
        var doc = await _state.UpdateAsync(s =>
        {
            var c = s.Settings;
            // Trimmed turns blank into null, so a blank category, name or authority keeps the old
            // value. E-mail and URL are kept only when null, so an empty string clears them.
            // Category is cut to 40 characters, and name and authority to 200.
            s.Settings = c with
            {
                EntityCategory = Trimmed(req.EntityCategory, 40) ?? c.EntityCategory,
                OrganizationName = Trimmed(req.OrganizationName, 200) ?? c.OrganizationName,
                CsirtAuthority = Trimmed(req.CsirtAuthority, 200) ?? c.CsirtAuthority,
                SecurityContactEmail = req.SecurityContactEmail is null ? c.SecurityContactEmail : req.SecurityContactEmail.Trim(),
                SecurityPolicyUrl = req.SecurityPolicyUrl is null ? c.SecurityPolicyUrl : req.SecurityPolicyUrl.Trim(),
                AutoDailyBlobScrub = req.AutoDailyBlobScrub ?? c.AutoDailyBlobScrub,
            };
            return s;
        }, ct).ConfigureAwait(false);
        // The audit entry is written only after the state update has returned, and it names only
        // the category.
        _audit.Record(actor, "Nis2.SettingsUpdated", "nis2-settings", remoteIp, $"Category={doc.Settings.EntityCategory}");
        return doc.Settings;
    }

    /// <summary>Records that an operator verified a backup restore (NIS-2 Art. 21(2)(c)).</summary>
    public async Task<Nis2GovernanceSettingsDto> AcknowledgeBackupDrillAsync(string actor, string? notes, IPAddress? remoteIp, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var doc = await _state.UpdateAsync(s =>
        {
            // Null or blank notes clear the previous notes. Stored notes are capped at 2000
            // characters, while the audit entry below gets at most 200.
            s.Settings = s.Settings with { LastBackupVerifiedUtc = now, LastBackupVerifiedBy = actor, LastBackupNotes = Trimmed(notes, 2000) };
            return s;
        }, ct).ConfigureAwait(false);
        _audit.Record(actor, "Nis2.BackupDrillVerified", "backup", remoteIp, Trimmed(notes, 200));
        return doc.Settings;
    }

    /// <summary>Notes that a configuration snapshot was exported.</summary>
    public async Task RecordConfigSnapshotExportAsync(CancellationToken ct)
    {
        // The time is taken before the update, so it marks the moment the export was reported.
        var now = DateTimeOffset.UtcNow;
        await _state.UpdateAsync(s =>
        {
            s.Settings = s.Settings with { LastConfigSnapshotUtc = now };
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hashes up to <paramref name="maxMessages"/> distinct message blobs again and compares each
    /// with its content address; also verifies the audit chain. The report is kept as the latest.
    /// </summary>
    public async Task<BlobIntegrityScrubReportDto> RunIntegrityScrubAsync(
        int maxMessages, string actor, IPAddress? remoteIp = null, CancellationToken ct = default)
    {
        // Out-of-range limits are clamped, so 0 checks one blob and 500,000 checks 100,000.
        var limit = Math.Clamp(maxMessages, 1, 100_000);
        var started = DateTimeOffset.UtcNow;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Case-insensitive, so a blob shared by many messages, or written in upper and lower case,
        // is hashed only once.
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var principal in await _store.ListPrincipalsAsync(cancellationToken: ct).ConfigureAwait(false))
        {
            // The limit is checked at every level so collection stops as soon as enough hashes are
            // gathered. The innermost check comes after the add, so exactly limit hashes are
            // collected when that many exist.
            if (hashes.Count >= limit) break;
            foreach (var mailbox in await _store.ListMailboxesAsync(principal.Id, ct).ConfigureAwait(false))
            {
                if (hashes.Count >= limit) break;
                foreach (var message in await _store.ListMessagesInMailboxAsync(mailbox.Id, false, ct).ConfigureAwait(false))
                {
                    if (!string.IsNullOrEmpty(message.BlobSha256Hex)) hashes.Add(message.BlobSha256Hex);
                    if (hashes.Count >= limit) break;
                }
            }
        }

        // Issue texts are capped at 20 entries, while the counters keep counting every case.
        int verified = 0, missing = 0, corrupted = 0;
        var issues = new List<string>();
        foreach (var hash in hashes)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // An absent blob counts as missing through this check rather than through an
                // exception.
                if (!await _blobs.ExistsAsync(hash, ct).ConfigureAwait(false))
                {
                    missing++;
                    if (issues.Count < 20) issues.Add("missing: " + hash);
                    continue;
                }
                await using var stream = await _blobs.OpenReadAsync(hash, ct).ConfigureAwait(false);
                // Rehashes the full content with SHA-256 and compares the lower-case hex with the
                // stored address, ignoring case.
                var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
                if (string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                {
                    verified++;
                }
                else
                {
                    corrupted++;
                    if (issues.Count < 20) issues.Add("hash mismatch: " + hash);
                }
            }
            catch (Exception ex) when (ex is IOException or FileNotFoundException or InvalidOperationException)
            {
                missing++;
                if (issues.Count < 20) issues.Add("unreadable: " + hash + " (" + ex.Message + ")");
            }
        }

        var chain = _audit.VerifyChain();
        // Passed only when nothing is missing or corrupted and the audit chain is valid; 1000
        // checked with one mismatch gives false.
        var report = new BlobIntegrityScrubReportDto(
            started, actor, hashes.Count, verified, missing, corrupted, issues,
            chain.Valid, chain.CheckedEntries, watch.ElapsedMilliseconds,
            missing == 0 && corrupted == 0 && chain.Valid);
        // The new report replaces the previous one in the shared state before the audit entry is
        // written.
        await _state.UpdateAsync(s =>
        {
            s.LastScrubReport = report;
            return s;
        }, ct).ConfigureAwait(false);
        _audit.Record(actor, "Nis2.IntegrityScrub", "blobs", remoteIp,
            $"Checked={report.CheckedBlobs}, Missing={missing}, Corrupted={corrupted}, AuditChain={(chain.Valid ? "ok" : "broken")}");
        if (!report.Passed)
            _logger.LogWarning("Integrity scrub found {Missing} missing and {Corrupted} corrupted blobs; audit chain valid: {Chain}.", missing, corrupted, chain.Valid);
        return report;
    }

    /// <summary>
    /// Builds a BSI incident dossier: the reporting deadlines (24 h early warning, 72 h notification,
    /// 30 days final report from detection), the operator's details and the evidence of the window
    /// (failed sign-ins, attacking addresses, phishing reports, audit chain state and entries).
    /// </summary>
    public async Task<BsiIncidentDossierDto> CreateBsiIncidentDossierAsync(
        CreateBsiIncidentRequestDto req, string actor, IPAddress? remoteIp, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Without a detection time the dossier counts from now; a given time is converted to UTC
        // first.
        var detected = req.DetectedAtUtc?.ToUniversalTime() ?? now;
        // The evidence window runs 1 to 720 hours back from now, not from the detection time.
        var windowHours = Math.Clamp(req.WindowHours, 1, 24 * 30);
        var windowStart = now.AddHours(-windowHours);
        var settings = Settings;

        // A server-wide summary, with no address list and no domain.
        var logins = _logins?.GetSummary(Array.Empty<string>(), string.Empty, serverWide: true);
        var phishing = (_phishing?.List() ?? Array.Empty<PhishingReportDto>()).Where(p => p.ReportedAtUtc >= windowStart).ToList();
        // The ten most-reported brands in the window, grouped case-insensitively after trimming;
        // each group shows the spelling of its first report.
        var brands = phishing
            .Where(p => !string.IsNullOrWhiteSpace(p.ImpersonatedBrand))
            .GroupBy(p => p.ImpersonatedBrand!.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Take(10)
            .Select(g => g.Key)
            .ToArray();
        var chain = _audit.VerifyChain();
        // Of the entries ListRecent(500) returns, those at or after the window start are kept, at
        // most 200.
        var correlated = _audit.ListRecent(500).Where(e => e.TimestampUtc >= windowStart).Take(200).ToArray();

        // The id is "bsi-", the creation time as yyyyMMddHHmmss, a dash and six hex digits from
        // three random bytes. The deadlines count from detection: detected at 08:00 gives 08:00
        // the next day, 08:00 three days later and the same time 30 days later. Stage, severity
        // and title have defaults when left blank.
        var dossier = new BsiIncidentDossierDto(
            "bsi-" + now.ToString("yyyyMMddHHmmss") + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3)),
            now,
            detected,
            detected.AddHours(24),
            detected.AddHours(72),
            detected.AddDays(30),
            actor,
            string.IsNullOrWhiteSpace(req.Stage) ? "early_warning_24h" : req.Stage.Trim(),
            string.IsNullOrWhiteSpace(req.Severity) ? "hoch" : req.Severity.Trim(),
            Trimmed(req.Title, 300) ?? "Sicherheitsvorfall",
            settings.EntityCategory,
            settings.OrganizationName,
            settings.CsirtAuthority,
            req.SuspectedMaliciousOrUnlawful,
            req.CrossBorderImpact,
            req.Summary ?? string.Empty,
            req.AffectedServices ?? string.Empty,
            req.RootCauseAndVectors ?? string.Empty,
            req.MitigationMeasures ?? string.Empty,
            windowHours,
            logins?.FailedLogins24h ?? 0,
            logins?.FailedLogins30d ?? 0,
            (logins?.TopFailedIps ?? Array.Empty<(string Ip, int Count)>()).Take(10).Select(x => new IncidentIpStatDto(x.Ip, x.Count)).ToArray(),
            phishing.Count,
            brands,
            chain.Valid,
            chain.LastChainHash,
            correlated);

        await _state.UpdateAsync(s =>
        {
            // Inserting at index 0 keeps the list newest first, and RemoveRange cuts the oldest
            // beyond MaxDossiers; with 200 stored, adding one drops the 201st.
            s.IncidentDossiers.Insert(0, dossier);
            if (s.IncidentDossiers.Count > MaxDossiers) s.IncidentDossiers.RemoveRange(MaxDossiers, s.IncidentDossiers.Count - MaxDossiers);
            return s;
        }, ct).ConfigureAwait(false);
        _audit.Record(actor, "Nis2.IncidentDossierCreated", dossier.Id, remoteIp, $"Stage={dossier.Stage}, Severity={dossier.Severity}");
        return dossier;
    }

    /// <summary>
    /// Ids are compared exactly, including case; an unknown id returns null.
    /// </summary>
    public BsiIncidentDossierDto? GetIncidentDossier(string id)
        => _state.Current.IncidentDossiers.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>The newest dossiers first.</summary>
    public IReadOnlyList<BsiIncidentDossierDto> ListIncidentDossiers(int limit)
        => _state.Current.IncidentDossiers.OrderByDescending(d => d.CreatedAtUtc).Take(Math.Clamp(limit, 1, MaxDossiers)).ToArray();

    /// <summary>A CycloneDX 1.5 SBOM of the assemblies the running server has loaded.</summary>
    public string GenerateCycloneDxSbomJson()
    {
        // Dynamic and unnamed assemblies are skipped. Each name appears once, with its highest
        // loaded version, sorted by name. A missing version is written as 0.0.0, and the purl is
        // pkg:nuget/name@version.
        var components = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .Select(a => a.GetName())
            .Where(n => !string.IsNullOrEmpty(n.Name))
            .GroupBy(n => n.Name!, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(n => n.Version).First())
            .OrderBy(n => n.Name, StringComparer.Ordinal)
            .Select(n => new
            {
                type = "library",
                name = n.Name,
                version = n.Version?.ToString() ?? "0.0.0",
                purl = "pkg:nuget/" + Uri.EscapeDataString(n.Name!) + "@" + (n.Version?.ToString() ?? "0.0.0"),
            })
            .ToArray();
        // The serial number and timestamp are new on each call, so two exports of the same build
        // never compare equal.
        var sbom = new
        {
            bomFormat = "CycloneDX",
            specVersion = "1.5",
            serialNumber = "urn:uuid:" + Guid.NewGuid().ToString("D"),
            version = 1,
            metadata = new
            {
                timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                component = new { type = "application", name = "Evribex", version = SystemUpdateService.CurrentVersion },
            },
            components,
        };
        return JsonSerializer.Serialize(sbom, Json);
    }

    /// <summary>A Markdown report of the NIS-2 Art. 21 measures this server can show evidence for.</summary>
    public async Task<string> GenerateNis2EvidenceMarkdownAsync(CancellationToken ct)
    {
        // The settings, last scrub and chain state are read once here, so the report reflects a
        // single point in time.
        var s = Settings;
        var scrub = LastScrubReport;
        var chain = _audit.VerifyChain();
        var principals = await _store.ListPrincipalsAsync(cancellationToken: ct).ConfigureAwait(false);
        var logins = _logins?.GetSummary(Array.Empty<string>(), string.Empty, serverWide: true);
        var sb = new StringBuilder();
        sb.AppendLine("# NIS-2 Art. 21 – Nachweise");
        sb.AppendLine();
        sb.AppendLine($"Erstellt: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC · Version {SystemUpdateService.CurrentVersion}");
        sb.AppendLine();
        sb.AppendLine("## Einrichtung");
        sb.AppendLine($"- Kategorie: {s.EntityCategory}");
        sb.AppendLine($"- Organisation: {(string.IsNullOrWhiteSpace(s.OrganizationName) ? "–" : s.OrganizationName)}");
        sb.AppendLine($"- Zuständige Stelle (CSIRT): {s.CsirtAuthority}");
        sb.AppendLine($"- Sicherheitskontakt: {(string.IsNullOrWhiteSpace(s.SecurityContactEmail) ? "–" : s.SecurityContactEmail)}");
        sb.AppendLine($"- Sicherheitsrichtlinie: {(string.IsNullOrWhiteSpace(s.SecurityPolicyUrl) ? "–" : s.SecurityPolicyUrl)}");
        sb.AppendLine();
        sb.AppendLine("## Integrität (Art. 21 Abs. 2 lit. e)");
        // A broken chain reports the id where the check stopped; either way the number of checked
        // entries is shown.
        sb.AppendLine($"- Audit-Kette: {(chain.Valid ? "gültig" : "unterbrochen bei " + chain.BrokenAtId)} ({chain.CheckedEntries} Einträge)");
        sb.AppendLine(scrub is null
            ? "- Blob-Prüfung: noch nicht ausgeführt"
            : $"- Blob-Prüfung {scrub.CheckedAtUtc:yyyy-MM-dd HH:mm} UTC: {scrub.VerifiedBlobs}/{scrub.CheckedBlobs} bestätigt, {scrub.MissingBlobs} fehlend, {scrub.CorruptedBlobs} beschädigt");
        sb.AppendLine($"- Tägliche Blob-Prüfung: {(s.AutoDailyBlobScrub ? "an" : "aus")}");
        sb.AppendLine();
        sb.AppendLine("## Aufrechterhaltung des Betriebs (Art. 21 Abs. 2 lit. c)");
        sb.AppendLine(s.LastBackupVerifiedUtc is { } drill
            ? $"- Letzte bestätigte Wiederherstellungsprobe: {drill:yyyy-MM-dd} durch {s.LastBackupVerifiedBy}"
            : "- Keine bestätigte Wiederherstellungsprobe");
        sb.AppendLine(s.LastConfigSnapshotUtc is { } snap
            ? $"- Letzter Konfigurations-Export: {snap:yyyy-MM-dd HH:mm} UTC"
            : "- Kein Konfigurations-Export verzeichnet");
        sb.AppendLine();
        sb.AppendLine("## Zugriffskontrolle (Art. 21 Abs. 2 lit. i, j)");
        // Counts only principals that are active and not deleted.
        sb.AppendLine($"- Aktive Konten: {principals.Count(p => p.IsActive && p.DeletedAtUtc is null)}");
        if (logins is not null)
        {
            sb.AppendLine($"- Fehlgeschlagene Anmeldungen: {logins.FailedLogins24h} (24 h), {logins.FailedLogins30d} (30 Tage)");
        }
        sb.AppendLine();
        sb.AppendLine("## Sicherheitsvorfälle (Art. 23)");
        // Lists the 20 newest dossiers, with their 72-hour notification deadline.
        var dossiers = ListIncidentDossiers(20);
        if (dossiers.Count == 0) sb.AppendLine("- Keine Vorfallsakten");
        foreach (var d in dossiers)
            sb.AppendLine($"- {d.CreatedAtUtc:yyyy-MM-dd} {d.Title} ({d.Stage}, {d.Severity}), Meldung bis {d.Notification72hDeadlineUtc:yyyy-MM-dd HH:mm} UTC");
        return sb.ToString();
    }

    /// <summary>
    /// Blank input becomes null; otherwise the trimmed text is cut to max characters, so "  abcdef
    /// " with max 3 gives "abc".
    /// </summary>
    private static string? Trimmed(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        return t.Length <= max ? t : t[..max];
    }
}
