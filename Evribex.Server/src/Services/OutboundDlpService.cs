/*
 * Holds the outbound data-loss-prevention state for this server node and enforces it on outgoing
 * mail. It keeps the policy, rules, approval queue and audit log in memory behind one semaphore,
 * writes them to JSON files under the data directory and, when a cluster is active, copies the
 * policy, rules and approvals to shared cluster keys. An outbound message is first snapshotted
 * against the policy and rules, then scanned by OutboundDlpScanner. The strongest action found
 * decides the outcome: allow, warn, block for missing encryption, rewrite into a SecureShare link,
 * quarantine, or block. Quarantined messages are stored encrypted until ApproveAsync or
 * RejectAsync settles them, and every outcome except the draft and live-test checks is written to
 * the audit log.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Outbound;
using Evribex.Storage;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Smart-DLP: persistent rule engine, enforcement pipeline (allow / warn / require encryption / convert to
/// Encrypted File Share / quarantine for admin approval / block), full audit log and cluster-synchronised policy state.
/// </summary>
public sealed class OutboundDlpService : IOutboundDlpEnforcer
{
    /// <summary>
    /// Every node must use the same key names and topic for cluster sync. A node using other names
    /// would neither read nor overwrite this node's state.
    /// </summary>
    public const string ClusterStateKvKey = "outbound_dlp_state_v1";
    public const string ClusterApprovalsKvKey = "outbound_dlp_approvals_v1";
    public const string ClusterInvalidationTopic = "outbound_dlp";
    /// <summary>Protection purpose for encrypted quarantine snapshots.</summary>
    public const string QuarantineEncryptionPurpose = "dlp-quarantine-mime";

    /// <summary>
    /// Shared by every read and write of the JSON files and cluster values. Property names are read
    /// case-insensitively, enums are stored by name rather than by number, and the relaxed encoder
    /// writes non-ASCII text, such as the German rule names, without escaping it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One non-reentrant lock guards all in-memory state below. Methods that take it must not call
    /// another method that takes it while still holding it; this is why AppendAuditAsync is always
    /// called after the lock is released.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly IOptions<StorageOptions> _storageOpts;
    private readonly IClusterCoordinator? _cluster;
    private readonly IMailEventBus? _eventBus;
    private readonly ILogger<OutboundDlpService> _logger;
    private readonly IDlpSecretProtector _secretProtector;
    private readonly IDlpSecureShareAdapter? _secureShareAdapter;
    private readonly IDlpApprovalDispatcher? _approvalDispatcher;
    // Pending IDs whose approval is being dispatched. Guarded by _mutex.
    private readonly HashSet<string> _approvalsInFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The working state. LoadFromDisk and SyncFromClusterAsync replace these lists wholesale, and
    /// every public reader returns clones so that callers never hold references into them.
    /// </summary>
    private DlpPolicy _policy = new();
    private List<DlpRule> _rules = new();
    private List<DlpPendingApproval> _approvals = new();
    private List<DlpAuditEntry> _audit = new();

    /// <summary>
    /// Optional dependencies pick fallbacks here. A keyring selects the keyring-based protector,
    /// and without one a local protector is used. A service provider enables the SecureShare
    /// adapter and the approval dispatcher. Without a service provider those two stay null, so
    /// AutoSecureShare blocks and approvals are marked approved without being released.
    /// </summary>
    public OutboundDlpService(
        IOptions<StorageOptions> storageOptions,
        ILogger<OutboundDlpService> logger,
        IClusterCoordinator? cluster = null,
        IMailEventBus? eventBus = null,
        ServerSecretKeyring? keyring = null,
        IServiceProvider? serviceProvider = null,
        IDlpSecureShareAdapter? secureShareAdapter = null,
        IDlpApprovalDispatcher? approvalDispatcher = null,
        IDlpSecretProtector? secretProtector = null)
    {
        _storageOpts = storageOptions;
        _logger = logger;
        _cluster = cluster;
        _eventBus = eventBus;
        // The secret protector is never null after this point, because quarantine snapshots always
        // need encrypting, whereas the adapter and dispatcher may stay null.
        _secretProtector = secretProtector
                           ?? (keyring != null
                               ? new KeyringDlpSecretProtector(keyring)
                               : new LocalFallbackDlpSecretProtector());
        _secureShareAdapter = secureShareAdapter
                            ?? (serviceProvider != null
                                ? new ServiceProviderSecureShareDlpAdapter(serviceProvider)
                                : null);
        _approvalDispatcher = approvalDispatcher
                              ?? (serviceProvider != null
                                  ? new ServiceProviderDlpApprovalDispatcher(serviceProvider, logger)
                                  : null);
        // The directory is created and the state loaded synchronously before any other member can
        // run, so LoadFromDisk touches the fields without taking the lock.
        Directory.CreateDirectory(GetBaseDir());
        LoadFromDisk();
    }

    /// <summary>
    /// All three state files live under "&lt;DataDirectory&gt;/dlp"; the persistence methods also
    /// recreate this directory before each write.
    /// </summary>
    private string GetBaseDir() => Path.Combine(_storageOpts.Value.DataDirectory, "dlp");
    private string GetStatePath() => Path.Combine(GetBaseDir(), "dlp-state.json");
    private string GetApprovalsPath() => Path.Combine(GetBaseDir(), "dlp-approvals.json");
    private string GetAuditPath() => Path.Combine(GetBaseDir(), "dlp-audit.json");

    /// <summary>
    /// Built-in rule definitions.
    /// </summary>
    public static List<DlpRule> CreateDefaultBuiltInRules()
    {
        // Builds fresh instances on every call. All four built-in rules start disabled and
        // external-only, fire on a single match, and share one timestamp. Their ids are the keys
        // EnsureBuiltInRulesPresent uses to detect missing built-ins, so changing an id would add
        // a duplicate rule on the next load.
        var now = DateTimeOffset.UtcNow;
        return
        [
            new DlpRule
            {
                // This fixed id is what EnsureBuiltInRulesPresent matches on. It is also what
                // DeleteRuleAsync protects through the BuiltIn flag.
                Id = "builtin-iban",
                Name = "IBAN & Bankdaten (ISO 13616 MOD-97)",
                Description =
                    "Erkennt gueltige europaeische IBANs mit mathematischer MOD-97 Pruefziffernvalidierung in Betreff, Text und Anhaengen.",
                Enabled = false,
                BuiltIn = true,
                DetectorType = DlpDetectorType.Iban,
                Action = DlpAction.Warn,
                Severity = DlpSeverity.High,
                ExternalOnly = true,
                MinMatchCount = 1,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            },
            new DlpRule
            {
                Id = "builtin-creditcard",
                Name = "Kreditkartennummern (Luhn & BIN)",
                Description =
                    "Erkennt Visa, Mastercard, American Express, Discover und JCB Kartennummern mit Luhn-Pruefsumme.",
                Enabled = false,
                BuiltIn = true,
                DetectorType = DlpDetectorType.CreditCard,
                Action = DlpAction.Block,
                Severity = DlpSeverity.Critical,
                ExternalOnly = true,
                MinMatchCount = 1,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            },
            new DlpRule
            {
                Id = "builtin-secrets",
                Name = "Private Keys, API-Tokens & Passwoerter",
                Description =
                    "Erkennt PEM Private Keys, AWS Access Keys, GitHub/GitLab/Stripe/Slack Tokens sowie Passwort- und API-Key-Zuweisungen.",
                Enabled = false,
                BuiltIn = true,
                DetectorType = DlpDetectorType.SecretsAndKeys,
                Action = DlpAction.Block,
                Severity = DlpSeverity.Critical,
                ExternalOnly = true,
                MinMatchCount = 1,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            },
            new DlpRule
            {
                Id = "builtin-german-tax",
                Name = "Deutsche Steuer-ID & Sozialversicherungsnummer",
                Description =
                    "Erkennt 11-stellige deutsche Steuer-IDs (ISO 7064 MOD 11,10) sowie 12-stellige DRV Sozialversicherungsnummern mit Pruefziffer.",
                Enabled = false,
                BuiltIn = true,
                DetectorType = DlpDetectorType.GermanTaxId,
                Action = DlpAction.Warn,
                Severity = DlpSeverity.High,
                ExternalOnly = true,
                MinMatchCount = 1,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            }
        ];
    }

    // ── Policy / rule management ───────────────────────────────────────────────

    public DlpPolicy GetPolicy()
    {
        // The synchronous Wait blocks a thread while an async writer holds the lock across disk
        // I/O. A clone is returned so that callers cannot alter the live policy.
        _mutex.Wait();
        try { return ClonePolicy(_policy); }
        finally { _mutex.Release(); }
    }

    public IReadOnlyList<DlpRule> ListRules()
    {
        _mutex.Wait();
        // ToArray runs inside the lock, so the clones are taken before any writer can change the
        // list.
        try { return _rules.Select(CloneRule).ToArray(); }
        finally { _mutex.Release(); }
    }

    public DlpRule? GetRule(string id)
    {
        // A blank id returns null before the lock is taken; otherwise the id is trimmed and
        // compared case-insensitively.
        if (string.IsNullOrWhiteSpace(id)) return null;
        _mutex.Wait();
        try
        {
            var rule = _rules.FirstOrDefault(r => string.Equals(r.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            return rule is null ? null : CloneRule(rule);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Rule counts ignore tenantId because rules are global, while approvals and audit entries are
    /// filtered by tenant when one is given.
    /// </summary>
    public DlpStatsDto GetStats(Guid? tenantId = null)
    {
        _mutex.Wait();
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Pending approvals whose expiry time has passed are not counted as pending, even
            // though their stored status has not yet been changed to Expired.
            var approvalsScoped = _approvals.Where(a => !tenantId.HasValue || a.TenantId == tenantId.Value);
            var auditScoped = _audit.Where(e => !tenantId.HasValue || e.TenantId == tenantId.Value).ToArray();
            // The blocked count requires a RequireEncryption or Block action and an outcome
            // beginning with "Blocked". For example, an AutoSecureShare entry with
            // "BlockedSecureShareFailed" is not counted, because its action does not match.
            return new DlpStatsDto(
                _policy.Enabled,
                _rules.Count,
                _rules.Count(r => r.Enabled),
                _rules.Count(r => r.BuiltIn),
                _rules.Count(r => !r.BuiltIn),
                approvalsScoped.Count(a => a.Status == DlpApprovalStatus.Pending && a.ExpiresAtUtc > now),
                auditScoped.Length,
                auditScoped.Count(e => e.Action is DlpAction.RequireEncryption or DlpAction.Block
                                       && e.Outcome.StartsWith("Blocked", StringComparison.OrdinalIgnoreCase)),
                auditScoped.Count(e => e.Outcome.Equals("ConvertedToSecureShare", StringComparison.OrdinalIgnoreCase)),
                auditScoped.Count(e => e.Outcome.Equals("QuarantinedForApproval", StringComparison.OrdinalIgnoreCase)),
                auditScoped.Count(e => e.Outcome.Equals("Warned", StringComparison.OrdinalIgnoreCase)));
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Replaces the policy as a whole rather than merging it, so any field the caller leaves at its
    /// default is stored that way.
    /// </summary>
    public async Task<DlpPolicy> UpdatePolicyAsync(DlpPolicy incoming, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Zero or negative limits fall back to defaults before clamping. Expiry days 0 becomes
            // 14 and 200 becomes 90. Approval hours 0 becomes 72 and 1000 becomes 720. Max audit
            // entries 0 becomes 1000, and 50 is raised to 100.
            _policy = new DlpPolicy
            {
                Enabled = incoming.Enabled,
                AllowUserSecureShareSwitch = incoming.AllowUserSecureShareSwitch,
                AutoSecureShareExpiryDays = Math.Clamp(incoming.AutoSecureShareExpiryDays <= 0 ? 14 : incoming.AutoSecureShareExpiryDays, 1, 90),
                AutoSecureShareRequirePassword = incoming.AutoSecureShareRequirePassword,
                AutoSecureShareIncludePasswordInMail = incoming.AutoSecureShareIncludePasswordInMail,
                AutoSecureShareSendSeparatePasswordMail = incoming.AutoSecureShareSendSeparatePasswordMail,
                ApprovalExpiryHours = Math.Clamp(incoming.ApprovalExpiryHours <= 0 ? 72 : incoming.ApprovalExpiryHours, 1, 720),
                NotifySenderOnReject = incoming.NotifySenderOnReject,
                MaxAuditEntries = Math.Clamp(incoming.MaxAuditEntries <= 0 ? 1000 : incoming.MaxAuditEntries, 100, 10000),
                ApproverEmails = NormalizeStringList(incoming.ApproverEmails)
            };
            // The policy is persisted and replicated before the lock is released, so no other call
            // on this node can see the new policy before it reaches disk.
            await PersistStateLockedAsync(ct).ConfigureAwait(false);
            PublishServerEvent($"Smart-DLP policy updated (Enabled={_policy.Enabled}, AutoSecureShareExpiry={_policy.AutoSecureShareExpiryDays}d).");
            return ClonePolicy(_policy);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Validation runs before the lock is taken, since it only inspects the DTO. Regex checking can
    /// be costly, and this keeps it outside the critical section.
    /// </summary>
    public async Task<(DlpRule? Rule, string? Error, string? Code)> CreateRuleAsync(
        DlpRuleUpsertDto dto,
        CancellationToken ct = default)
    {
        var valid = ValidateRuleDto(dto);
        if (!valid.Ok)
            return (null, valid.Code, valid.Error);

        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The id is "dlp-" followed by 12 lowercase hex characters taken from 6 random bytes.
            // A regex pattern or keyword list is kept only for the detector type that uses it, and
            // any other type clears it.
            var rule = new DlpRule
            {
                Id = "dlp-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
                Name = dto.Name.Trim(),
                Description = (dto.Description ?? string.Empty).Trim(),
                Enabled = dto.Enabled,
                BuiltIn = false,
                DetectorType = dto.DetectorType,
                Action = dto.Action,
                Severity = dto.Severity,
                ExternalOnly = dto.ExternalOnly,
                DomainScope = NormalizeOptionalDomain(dto.DomainScope),
                ExemptSenders = NormalizeStringList(dto.ExemptSenders),
                ExemptRecipientDomains = NormalizeDomainList(dto.ExemptRecipientDomains),
                MinMatchCount = Math.Clamp(dto.MinMatchCount, 1, 100),
                CustomRegexPattern = dto.DetectorType == DlpDetectorType.CustomRegex ? dto.CustomRegexPattern?.Trim() : null,
                CustomKeywords = dto.DetectorType == DlpDetectorType.CustomKeywords ? NormalizeKeywordList(dto.CustomKeywords) : new(),
                ScanSubject = dto.ScanSubject,
                ScanBody = dto.ScanBody,
                ScanAttachments = dto.ScanAttachments,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };
            // The rule is added to the live list before persisting. If PersistStateLockedAsync
            // throws, the rule stays in memory but is missing from disk until the next successful
            // write.
            _rules.Add(rule);
            await PersistStateLockedAsync(ct).ConfigureAwait(false);
            PublishServerEvent($"Smart-DLP rule created: '{rule.Name}' ({rule.DetectorType} -> {rule.Action}).");
            return (CloneRule(rule), null, null);
        }
        finally { _mutex.Release(); }
    }

    public async Task<(DlpRule? Rule, string? Error, string? Code)> UpdateRuleAsync(
        string id,
        DlpRuleUpsertDto dto,
        CancellationToken ct = default)
    {
        var valid = ValidateRuleDto(dto);
        if (!valid.Ok)
            return (null, valid.Code, valid.Error);

        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Ids are matched after trimming and without regard to case, the same as GetRule and
            // DeleteRuleAsync.
            var existing = _rules.FirstOrDefault(r => string.Equals(r.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                return (null, "NOT_FOUND", "DLP rule not found.");

            existing.Name = dto.Name.Trim();
            existing.Description = (dto.Description ?? string.Empty).Trim();
            existing.Enabled = dto.Enabled;
            // Built-in rules keep their fixed detector type and keyword set; only behaviour is tunable.
            if (!existing.BuiltIn)
            {
                // Changing a custom rule's detector type clears the pattern or keywords of the
                // type it leaves, in the same way as CreateRuleAsync.
                existing.DetectorType = dto.DetectorType;
                existing.CustomRegexPattern = dto.DetectorType == DlpDetectorType.CustomRegex ? dto.CustomRegexPattern?.Trim() : null;
                existing.CustomKeywords = dto.DetectorType == DlpDetectorType.CustomKeywords ? NormalizeKeywordList(dto.CustomKeywords) : new();
            }
            // Action, scope, exemptions, match count and scan targets are updatable on built-in
            // rules too. MinMatchCount is clamped to 1..100, so 0 becomes 1.
            existing.Action = dto.Action;
            existing.Severity = dto.Severity;
            existing.ExternalOnly = dto.ExternalOnly;
            existing.DomainScope = NormalizeOptionalDomain(dto.DomainScope);
            existing.ExemptSenders = NormalizeStringList(dto.ExemptSenders);
            existing.ExemptRecipientDomains = NormalizeDomainList(dto.ExemptRecipientDomains);
            existing.MinMatchCount = Math.Clamp(dto.MinMatchCount, 1, 100);
            existing.ScanSubject = dto.ScanSubject;
            existing.ScanBody = dto.ScanBody;
            existing.ScanAttachments = dto.ScanAttachments;
            existing.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await PersistStateLockedAsync(ct).ConfigureAwait(false);
            PublishServerEvent($"Smart-DLP rule updated: '{existing.Name}' (Enabled={existing.Enabled}, Action={existing.Action}).");
            return (CloneRule(existing), null, null);
        }
        finally { _mutex.Release(); }
    }

    public async Task<(bool Ok, string? Error, string? Code)> DeleteRuleAsync(string id, CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Deleting only removes the rule from the list and persists. Past audit entries and
            // approvals that name this rule id keep that id.
            var existing = _rules.FirstOrDefault(r => string.Equals(r.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                return (false, "NOT_FOUND", "DLP rule not found.");
            // Built-in rules are refused here. If one were removed, EnsureBuiltInRulesPresent
            // would add it back with default settings on the next load or cluster sync.
            if (existing.BuiltIn)
                return (false, "BUILTIN_PROTECTED", "Built-in rules cannot be deleted; disable them instead.");

            _rules.Remove(existing);
            await PersistStateLockedAsync(ct).ConfigureAwait(false);
            PublishServerEvent($"Smart-DLP custom rule deleted: '{existing.Name}'.");
            return (true, null, null);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Enforcement entry point for the outbound pipeline. <see cref="DlpAction.AutoSecureShare"/> reports an
    /// in-memory modified MIME message.
    /// </summary>
    async Task<OutboundDlpCheckOutcome> IOutboundDlpEnforcer.EnforceOutboundAsync(
        MimeMessage mime,
        Principal? sender,
        IReadOnlyList<string> externalRecipients,
        bool alreadyEncrypted,
        string channel,
        CancellationToken ct)
    {
        // The pipeline path has no public base URL, so the SecureShare adapter receives null for
        // it. Only the five outcome fields are passed back to the caller.
        DlpEnforcementResult r = await EvaluateAndEnforceAsync(
            mime, sender, externalRecipients, alreadyEncrypted, ct, publicBaseUrl: null, channel: channel).ConfigureAwait(false);
        return new OutboundDlpCheckOutcome(
            r.Allowed,
            r.Quarantined,
            r.ModifiedMime,
            r.ErrorCode,
            r.ErrorMessage);
    }

    /// <summary>
    /// Takes the lock only long enough to clone the policy and rules, then releases it. Scanning,
    /// SecureShare conversion and quarantine all run without the lock, and each audit append takes
    /// the lock again by itself.
    /// </summary>
    public async Task<DlpEnforcementResult> EvaluateAndEnforceAsync(
        MimeMessage mime,
        Principal? sender,
        IReadOnlyList<string> externalRecipients,
        bool alreadyEncrypted,
        CancellationToken ct = default,
        string? publicBaseUrl = null,
        string? channel = null)
    {
        ArgumentNullException.ThrowIfNull(mime);

        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        DlpPolicy policy;
        DlpRule[] rules;
        try
        {
            policy = ClonePolicy(_policy);
            rules = _rules.Select(CloneRule).ToArray();
        }
        finally { _mutex.Release(); }

        // When the policy is disabled, the message is allowed with no scan and no audit entry.
        if (!policy.Enabled)
            return new DlpEnforcementResult(true, DlpAction.Allow, false, false, Array.Empty<DlpFinding>(), Array.Empty<string>(),
                null, null, null, null, null, false);

        var senderEmail = (sender?.Name ?? mime.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty).Trim().ToLowerInvariant();
        var channelName = string.IsNullOrWhiteSpace(channel) ? "Outbound" : channel.Trim();
        var recips = (externalRecipients ?? Array.Empty<string>())
            .Select(r => (r ?? string.Empty).Trim().ToLowerInvariant())
            .Where(r => r.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var hasExternal = recips.Length > 0;

        // The caller's flag and the scanner's own check on the MIME structure both count as
        // protection; this decides whether RequireEncryption findings can be satisfied.
        var messageAlreadyProtected = alreadyEncrypted || OutboundDlpScanner.IsMessageProtected(mime);
        var scan = OutboundDlpScanner.ScanMimeMessage(mime, rules, hasExternal, senderEmail, recips);

        // No findings means the message is allowed with no audit entry, so only messages with at
        // least one finding reach the log.
        if (scan.Findings.Count == 0)
            return new DlpEnforcementResult(true, DlpAction.Allow, false, false, Array.Empty<DlpFinding>(), Array.Empty<string>(),
                null, null, null, null, null, false);

        // The findings are reduced to a single action; see ResolveEffectiveAction for how
        // RequireEncryption findings are dropped on protected messages.
        var (effectiveAction, encryptionSatisfied) = ResolveEffectiveAction(scan.Findings, messageAlreadyProtected);
        var subject = mime.Subject ?? string.Empty;

        switch (effectiveAction)
        {
            // Reached only when every finding was a satisfied RequireEncryption or carried the
            // Allow action. The outcome "AllowedEncrypted" tells the first case apart.
            case DlpAction.Allow:
                await AppendAuditAsync(new DlpAuditEntry(
                    NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, recips, subject, channelName,
                    DlpAction.Allow, encryptionSatisfied ? "AllowedEncrypted" : "Allowed", scan.Findings,
                    Detail: encryptionSatisfied ? "Message satisfied RequireEncryption rule via S/MIME or OpenPGP." : null), ct).ConfigureAwait(false);
                return new DlpEnforcementResult(true, DlpAction.Allow, false, false, scan.Findings, scan.TriggeredRuleIds,
                    null, null, null, null, null, encryptionSatisfied);

            case DlpAction.Warn:
                // The warning headers are set on the caller's MimeMessage instance itself, so they
                // travel with the message if the caller sends it.
                mime.Headers.Replace("X-Evribex-Dlp-Action", "Warn");
                mime.Headers.Replace("X-Evribex-Dlp-Rules", string.Join(",", scan.TriggeredRuleIds));
                await AppendAuditAsync(new DlpAuditEntry(
                    NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, recips, subject, channelName,
                    DlpAction.Warn, "Warned", scan.Findings,
                    Detail: $"Message allowed with DLP warning ({scan.Findings.Count} redacted finding(s))."), ct).ConfigureAwait(false);
                return new DlpEnforcementResult(true, DlpAction.Warn, false, false, scan.Findings, scan.TriggeredRuleIds,
                    null, null, null, null, null, encryptionSatisfied);

            // The user text names up to three findings, and the same text is used both as the
            // audit detail and as the error returned to the sender.
            case DlpAction.RequireEncryption:
                var encMsg = BuildUserErrorMessage(DlpAction.RequireEncryption, scan.Findings);
                await AppendAuditAsync(new DlpAuditEntry(
                    NewEventId(),
                    DateTimeOffset.UtcNow,
                    sender?.TenantId,
                    senderEmail,
                    recips,
                    subject,
                    channelName,
                    DlpAction.RequireEncryption,
                    "BlockedEncryptionRequired",
                    scan.Findings,
                    Detail: encMsg), ct).ConfigureAwait(false);

                // Server events go onto the event bus with the sender's tenant. They are dropped
                // silently when no bus is configured.
                PublishServerEvent($"Smart-DLP blocked unencrypted mail from {senderEmail} (dlp_encryption_required).", sender?.TenantId);
                return new DlpEnforcementResult(
                    Allowed: false,
                    Action: DlpAction.RequireEncryption,
                    ModifiedMime: false,
                    Quarantined: false,
                    Findings: scan.Findings,
                    TriggeredRuleIds: scan.TriggeredRuleIds,
                    ErrorCode: "dlp_encryption_required",
                    ErrorMessage: encMsg);

            case DlpAction.AutoSecureShare:
                return await ExecuteAutoSecureShareAsync(mime, sender, senderEmail, recips, scan, policy, publicBaseUrl, channelName, ct).ConfigureAwait(false);

            case DlpAction.QuarantineApproval:
                return await ExecuteQuarantineApprovalAsync(mime, sender, senderEmail, recips, scan, policy, channelName, ct).ConfigureAwait(false);

            // Any action value without its own case, including unknown ones, is treated as Block.
            case DlpAction.Block:
            default:
                var blockMsg = BuildUserErrorMessage(DlpAction.Block, scan.Findings);
                await AppendAuditAsync(new DlpAuditEntry(
                    NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, recips, subject, channelName,
                    DlpAction.Block, "Blocked", scan.Findings, Detail: blockMsg), ct).ConfigureAwait(false);
                PublishServerEvent($"Smart-DLP blocked outbound mail from {senderEmail} ({scan.Findings.Count} redacted finding(s)).", sender?.TenantId);
                return new DlpEnforcementResult(
                    Allowed: false,
                    Action: DlpAction.Block,
                    ModifiedMime: false,
                    Quarantined: false,
                    Findings: scan.Findings,
                    TriggeredRuleIds: scan.TriggeredRuleIds,
                    ErrorCode: "dlp_blocked",
                    ErrorMessage: blockMsg);
        }
    }

    /// <summary>
    /// SecureShare conversion: wraps the attachments and, when sensitive, the message text into an
    /// Encrypted File Share transfer and rewrites this MIME message to carry the share link instead.
    /// </summary>
    private async Task<DlpEnforcementResult> ExecuteAutoSecureShareAsync(
        MimeMessage mime,
        Principal? sender,
        string senderEmail,
        string[] externalRecipients,
        DlpScanResult scan,
        DlpPolicy policy,
        string? publicBaseUrl,
        string channel,
        CancellationToken ct)
    {
        // Without an adapter the message cannot be converted, so it is refused and audited as
        // "BlockedSecureShareUnavailable" rather than sent in the clear.
        if (_secureShareAdapter is null)
        {
            await AppendAuditAsync(new DlpAuditEntry(
                NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, externalRecipients, mime.Subject ?? string.Empty, channel,
                DlpAction.AutoSecureShare, "BlockedSecureShareUnavailable", scan.Findings,
                Detail: "Smart-DLP erfordert Encrypted File Share, aber der SecureShare-Dienst ist nicht verfuegbar."), ct).ConfigureAwait(false);
            return new DlpEnforcementResult(false, DlpAction.AutoSecureShare, false, false, scan.Findings, scan.TriggeredRuleIds,
                ErrorCode: "dlp_secureshare_unavailable",
                ErrorMessage: "Smart-DLP erfordert Encrypted File Share, aber der SecureShare-Dienst ist nicht verfuegbar.");
        }

        // Collects every leaf part that has attachment disposition or any file name, including
        // inline images with a file name. DecodeToAsync removes the transfer encoding, so the
        // share receives the original file bytes.
        var filesToProtect = new List<DlpSecureShareAttachmentPayload>();
        foreach (var part in mime.BodyParts)
        {
            if (part is MimePart mp
                && (mp.IsAttachment || !string.IsNullOrWhiteSpace(mp.FileName))
                && mp.Content is not null)
            {
                await using var ms = new MemoryStream();
                await mp.Content.DecodeToAsync(ms, ct).ConfigureAwait(false);
                // A part with no file name, or one made only of whitespace, is stored as
                // "dokument.bin". Its content type defaults to application/octet-stream.
                var name = string.IsNullOrWhiteSpace(mp.FileName) ? "dokument.bin" : mp.FileName.Trim();
                var mime2 = mp.ContentType?.MimeType ?? "application/octet-stream";
                filesToProtect.Add(new DlpSecureShareAttachmentPayload(name, mime2, ms.ToArray()));
            }
        }

        // Wrap the rendered body when it is sensitive or when there are no attachments to protect.
        if (scan.HasSensitiveBodyOrSubject || filesToProtect.Count == 0)
        {
            var textBody = mime.TextBody ?? string.Empty;
            if (string.IsNullOrWhiteSpace(textBody) && !string.IsNullOrWhiteSpace(mime.HtmlBody))
            {
                // When there is no plain text body, the HTML body is reduced to text by replacing
                // every tag with a space and decoding entities such as &amp;.
                textBody = WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(mime.HtmlBody, @"<[^>]+>", " "));
            }
            // The wrapped text file begins with subject, sender and date lines, then a line of 60
            // dashes, then the body. A missing subject is written as "(kein Betreff)".
            var cleartextBuilder = new StringBuilder();
            cleartextBuilder.AppendLine($"Betreff: {mime.Subject ?? "(kein Betreff)"}");
            cleartextBuilder.AppendLine($"Von: {senderEmail}");
            cleartextBuilder.AppendLine($"Datum: {mime.Date:yyyy-MM-dd HH:mm:ss zzz}");
            cleartextBuilder.AppendLine(new string('-', 60));
            cleartextBuilder.AppendLine(textBody);

            // The body file is inserted at index 0, so it is listed before the attachments. When
            // the message has neither a sensitive body nor attachments, this file is the only one
            // shared.
            filesToProtect.Insert(0, new DlpSecureShareAttachmentPayload(
                FileName: "vertrauliche-nachricht.txt",
                ContentType: "text/plain; charset=utf-8",
                Bytes: Encoding.UTF8.GetBytes(cleartextBuilder.ToString())));
        }

        // The principal's display name is used first, then the From header's display name, then
        // the normalized sender address.
        var senderDisplayName = string.IsNullOrWhiteSpace(sender?.DisplayName)
            ? (mime.From.Mailboxes.FirstOrDefault()?.Name ?? senderEmail)
            : sender!.DisplayName!;

        // The share's message text is a fixed notice when the body or subject was sensitive, so
        // the sensitive text is not repeated there. Otherwise the original plain text body is
        // used, or a fixed attachment notice when there is none.
        var conversion = await _secureShareAdapter.CreateTransferForDlpAsync(
            sender!,
            senderEmail,
            senderDisplayName,
            mime.Subject ?? "Geschuetzte Nachricht",
            messageText: scan.HasSensitiveBodyOrSubject ? "Diese Nachricht enthielt sensible Daten und wurde automatisch ueber evribex Encrypted File Share verschluesselt bereitgestellt." : mime.TextBody ?? "Die Anhaenge dieser Nachricht wurden automatisch ueber evribex Encrypted File Share verschluesselt bereitgestellt.",
            externalRecipients: externalRecipients,
            files: filesToProtect,
            policy: policy,
            publicBaseUrl: publicBaseUrl,
            ct: ct).ConfigureAwait(false);

        // A failed conversion blocks the message and leaves it untouched, so no partially
        // rewritten message is handed back.
        if (!conversion.Succeeded)
        {
            var failMsg = conversion.ErrorMessage ?? "Automatische Konvertierung in Encrypted File Share fehlgeschlagen.";
            await AppendAuditAsync(new DlpAuditEntry(
                NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, externalRecipients, mime.Subject ?? string.Empty, channel,
                DlpAction.AutoSecureShare, "BlockedSecureShareFailed", scan.Findings, Detail: failMsg), ct).ConfigureAwait(false);
            return new DlpEnforcementResult(false, DlpAction.AutoSecureShare, false, false, scan.Findings, scan.TriggeredRuleIds,
                ErrorCode: "dlp_secureshare_failed", ErrorMessage: failMsg);
        }

        // Rewrite MIME with the clickable link notification (no cleartext attachment leak).
        var notificationText = !string.IsNullOrWhiteSpace(conversion.NotificationText)
            ? conversion.NotificationText
            : BuildFallbackSecureShareText(senderDisplayName, mime.Subject ?? string.Empty, conversion.PrimaryShareUrl,
                filesToProtect, policy);
        // When the adapter returns no notification, the fallback builders create one from the
        // share URL, the file list and the policy's expiry days.
        var notificationHtml = !string.IsNullOrWhiteSpace(conversion.NotificationHtml)
            ? conversion.NotificationHtml
            : BuildFallbackSecureShareHtml(senderDisplayName, mime.Subject ?? string.Empty, conversion.PrimaryShareUrl,
                filesToProtect, policy);

        // Replacing the whole body removes the original attachments and text from the outgoing
        // message. Recipients receive only the notification and the link.
        var bodyBuilder = new BodyBuilder { TextBody = notificationText, HtmlBody = notificationHtml };
        mime.Body = bodyBuilder.ToMessageBody();
        mime.Headers.Replace("X-Evribex-Dlp-Action", "AutoSecureShare");
        if (!string.IsNullOrWhiteSpace(conversion.TransferId))
            mime.Headers.Replace("X-Evribex-Dlp-Transfer-Id", conversion.TransferId!);

        // The message is normalized after the body swap, because the new multipart body and
        // headers were built here rather than by the composer.
        OutboundMimeNormalizer.NormalizeComposedMessage(mime);

        // The audit count includes the generated body file. For example, two attachments plus a
        // sensitive body give "Converted 3 file(s)".
        await AppendAuditAsync(new DlpAuditEntry(
            NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, externalRecipients, mime.Subject ?? string.Empty, channel,
            DlpAction.AutoSecureShare, "ConvertedToSecureShare", scan.Findings,
            SecureShareTransferId: conversion.TransferId,
            Detail: $"Converted {filesToProtect.Count} file(s) to Encrypted File Share transfer {conversion.TransferId}."), ct).ConfigureAwait(false);
        PublishServerEvent($"Smart-DLP converted outbound mail from {senderEmail} into Encrypted File Share transfer {conversion.TransferId}.", sender?.TenantId);

        // This is the only outcome that reports ModifiedMime true. The caller must send the
        // rewritten instance it passed in.
        return new DlpEnforcementResult(
            Allowed: true,
            Action: DlpAction.AutoSecureShare,
            ModifiedMime: true,
            Quarantined: false,
            Findings: scan.Findings,
            TriggeredRuleIds: scan.TriggeredRuleIds,
            SecureShareTransferId: conversion.TransferId,
            SecureShareUrl: conversion.PrimaryShareUrl);
    }

    private async Task<DlpEnforcementResult> ExecuteQuarantineApprovalAsync(
        MimeMessage mime,
        Principal? sender,
        string senderEmail,
        string[] externalRecipients,
        DlpScanResult scan,
        DlpPolicy policy,
        string channel,
        CancellationToken ct)
    {
        // The message is serialized with CRLF line endings and then Base64-encoded, so the
        // snapshot is an exact wire copy. ApproveAsync reverses both steps before handing the
        // bytes to the dispatcher.
        await using var ms = new MemoryStream();
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
        var rawBytes = ms.ToArray();
        var rawBase64 = Convert.ToBase64String(rawBytes);
        // Encrypting happens before the lock is taken, and the snapshot is stored only in its
        // protected form. The purpose string must match the one ApproveAsync uses to decrypt it.
        var protectedSnapshot = await _secretProtector.ProtectAsync(QuarantineEncryptionPurpose, rawBase64, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // The id is "dlp-apr-", the UTC creation date as yyyyMMdd, a hyphen, and 10 hex characters
        // from 5 random bytes.
        var pendingId = $"dlp-apr-{now:yyyyMMdd}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(5))}";

        // The expiry uses the policy snapshot taken at enforcement time, clamped again to 1..720
        // hours, so a later policy change does not alter this entry's deadline.
        var approvalRecord = new DlpPendingApproval
        {
            PendingId = pendingId,
            TenantId = sender?.TenantId,
            SenderPrincipalId = sender?.Id,
            SenderEmail = senderEmail,
            ExternalRecipients = externalRecipients.ToList(),
            Subject = mime.Subject ?? string.Empty,
            Channel = channel,
            Findings = scan.Findings.ToList(),
            TriggeredRuleIds = scan.TriggeredRuleIds.ToList(),
            ProtectedMimeSnapshot = protectedSnapshot,
            OriginalSizeBytes = rawBytes.Length,
            Status = DlpApprovalStatus.Pending,
            CreatedAtUtc = now,
            ExpiresAtUtc = now.AddHours(Math.Clamp(policy.ApprovalExpiryHours, 1, 720))
        };

        // New entries go to the front and the list is cut to 500. With 500 entries already queued,
        // the oldest entry and its encrypted snapshot are dropped, whatever its status.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _approvals.Insert(0, approvalRecord);
            if (_approvals.Count > 500) _approvals.RemoveRange(500, _approvals.Count - 500);
            await PersistApprovalsLockedAsync(ct).ConfigureAwait(false);
        }
        finally { _mutex.Release(); }

        // The pending id is appended to the user message so that the sender can quote it to an
        // approver.
        var msg = BuildUserErrorMessage(DlpAction.QuarantineApproval, scan.Findings) + $" (ID: {pendingId})";
        await AppendAuditAsync(new DlpAuditEntry(
            NewEventId(), DateTimeOffset.UtcNow, sender?.TenantId, senderEmail, externalRecipients, mime.Subject ?? string.Empty, channel,
            DlpAction.QuarantineApproval, "QuarantinedForApproval", scan.Findings, PendingApprovalId: pendingId, Detail: msg), ct).ConfigureAwait(false);
        PublishServerEvent($"Smart-DLP quarantined outbound mail from {senderEmail} pending approval ({pendingId}).", sender?.TenantId);

        return new DlpEnforcementResult(
            Allowed: false,
            Action: DlpAction.QuarantineApproval,
            ModifiedMime: false,
            Findings: scan.Findings,
            TriggeredRuleIds: scan.TriggeredRuleIds,
            ErrorCode: "dlp_quarantine_approval",
            ErrorMessage: msg,
            PendingApprovalId: pendingId,
            Quarantined: true);
    }

    // ── Approval queue ─────────────────────────────────────────────────────────

    public IReadOnlyList<DlpPendingApprovalSummaryDto> ListApprovals(Guid? tenantId = null, string? statusFilter = null)
    {
        // Unlike the other readers, this one returns summary DTOs projected under the lock rather
        // than clones.
        _mutex.Wait();
        try
        {
            var now = DateTimeOffset.UtcNow;
            IEnumerable<DlpPendingApproval> q = _approvals;
            if (tenantId.HasValue) q = q.Where(a => a.TenantId == tenantId.Value);

            // "all" or a blank filter returns every status. An unparseable value is ignored as
            // well, so a typo in the filter lists everything instead of nothing.
            if (!string.IsNullOrWhiteSpace(statusFilter) && !statusFilter.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (Enum.TryParse<DlpApprovalStatus>(statusFilter, true, out var parsed))
                    q = q.Where(a => EffectiveApprovalStatus(a, now) == parsed);
            }

            // Filtering and projection both use the effective status, so a Pending entry past its
            // deadline is listed and filtered as Expired.
            return q.OrderByDescending(a => a.CreatedAtUtc).Select(a => ProjectApproval(a, now)).ToArray();
        }
        finally { _mutex.Release(); }
    }

    public async Task<(bool Ok, string? Error, string? Code, DlpPendingApprovalSummaryDto? Summary)> ApproveAsync(
        string pendingId,
        string reviewerEmail,
        string? note = null,
        Guid? requiredTenantId = null,
        CancellationToken ct = default)
    {
        // The first phase runs under the lock. It validates the entry, marks expiry, and reserves
        // the id in the in-flight set, so that decryption and dispatch can run without holding the
        // lock.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        DlpPendingApproval entry;
        string protectedSnapshot;
        try
        {
            entry = _approvals.FirstOrDefault(a => string.Equals(a.PendingId, pendingId.Trim(), StringComparison.OrdinalIgnoreCase))!;
            if (entry is null) return (false, "NOT_FOUND", "Freigabe-Eintrag nicht gefunden.", null);
            if (requiredTenantId.HasValue && entry.TenantId != requiredTenantId)
                return (false, "FORBIDDEN", "Zugriff ausserhalb Ihres Mandanten nicht erlaubt.", null);
            if (entry.Status != DlpApprovalStatus.Pending)
                return (false, "ALREADY_PROCESSED", $"Eintrag hat bereits den Status '{entry.Status}'.", ProjectApproval(entry, DateTimeOffset.UtcNow));
            // Stops a second approve or reject from acting on an entry whose release is already
            // under way, because the status stays Pending until the release finishes.
            if (_approvalsInFlight.Contains(entry.PendingId))
                return (false, "ALREADY_PROCESSED", "Eintrag wird bereits bearbeitet.", ProjectApproval(entry, DateTimeOffset.UtcNow));
            // Expiry is applied here when an approval is attempted; the snapshot is discarded and
            // the change persisted, so the message can no longer be released.
            if (entry.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                entry.Status = DlpApprovalStatus.Expired;
                entry.ProtectedMimeSnapshot = null;
                await PersistApprovalsLockedAsync(ct).ConfigureAwait(false);
                return (false, "EXPIRED", "Die Freigabefrist fuer diese Nachricht ist abgelaufen.", ProjectApproval(entry, DateTimeOffset.UtcNow));
            }

            // An entry with no snapshot is refused without being reserved in the in-flight set.
            if (string.IsNullOrWhiteSpace(entry.ProtectedMimeSnapshot))
                return (false, "SNAPSHOT_MISSING", "Verschluesselter MIME-Snapshot fehlt.", null);
            protectedSnapshot = entry.ProtectedMimeSnapshot!;
            // From here on, the finally block below is what removes the reservation, on success,
            // on error or on an early return.
            _approvalsInFlight.Add(entry.PendingId);
        }
        finally { _mutex.Release(); }

        DlpPendingApprovalSummaryDto summary;
        try
        {
            // A failed decryption or a corrupt snapshot leaves the entry Pending, and the snapshot
            // is kept, so the approval can be retried.
            var plaintext = await _secretProtector.UnprotectAsync(QuarantineEncryptionPurpose, protectedSnapshot, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(plaintext))
                return (false, "DECRYPT_FAILED", "MIME-Snapshot konnte nicht entschluesselt werden.", null);

            byte[] rawBytes;
            // The decrypted text is the Base64 written by ExecuteQuarantineApprovalAsync; invalid
            // Base64 is reported as CORRUPT_SNAPSHOT instead of throwing.
            try { rawBytes = Convert.FromBase64String(plaintext); }
            catch (FormatException)
            {
                return (false, "CORRUPT_SNAPSHOT", "Entschluesselter MIME-Snapshot ist beschaedigt.", null);
            }

            // With a dispatcher, a failed release keeps the entry Pending for a retry. Without
            // one, the entry is still marked Approved although nothing was sent.
            if (_approvalDispatcher is not null)
            {
                var dispatch = await _approvalDispatcher.ReleaseApprovedMessageAsync(
                    entry,
                    rawBytes,
                    ct).ConfigureAwait(false);
                if (!dispatch.Ok)
                    return (false, "RELEASE_FAILED", dispatch.Error ?? "Nachricht konnte nicht an die Warteschlange uebergeben werden.", null);
            }

            // The status changes to Approved and the snapshot is cleared only after a successful
            // release. This ordering avoids marking a message approved that was never queued.
            await _mutex.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                entry.Status = DlpApprovalStatus.Approved;
                entry.ProtectedMimeSnapshot = null;
                entry.ReviewedBy = reviewerEmail.Trim().ToLowerInvariant();
                entry.ReviewedAtUtc = DateTimeOffset.UtcNow;
                entry.ReviewNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
                await PersistApprovalsLockedAsync(ct).ConfigureAwait(false);
                summary = ProjectApproval(entry, DateTimeOffset.UtcNow);
            }
            finally { _mutex.Release(); }
        }
        finally
        {
            // CancellationToken.None ensures that the in-flight reservation is always removed.
            // Otherwise a cancelled request would leave the entry stuck as "already being
            // processed".
            await _mutex.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            _approvalsInFlight.Remove(entry.PendingId);
            _mutex.Release();
        }

        // The audit entry and server event are written only on success, because every failure path
        // has already returned inside the try.
        await AppendAuditAsync(new DlpAuditEntry(
            NewEventId(), DateTimeOffset.UtcNow, entry.TenantId, entry.SenderEmail, entry.ExternalRecipients, entry.Subject,
            entry.Channel, DlpAction.QuarantineApproval, "ApprovalReleased", entry.Findings,
            PendingApprovalId: entry.PendingId, ActorEmail: reviewerEmail.Trim().ToLowerInvariant(),
            Detail: string.IsNullOrWhiteSpace(note) ? "Freigegeben und an Outbound-Queue uebergeben." : note.Trim()), ct).ConfigureAwait(false);
        PublishServerEvent($"Smart-DLP approval {entry.PendingId} approved by {reviewerEmail}.", entry.TenantId);
        return (true, null, null, summary);
    }

    public async Task<(bool Ok, string? Error, string? Code, DlpPendingApprovalSummaryDto? Summary)> RejectAsync(
        string pendingId,
        string reviewerEmail,
        string? reason = null,
        Guid? requiredTenantId = null,
        CancellationToken ct = default)
    {
        // Rejecting needs no decryption, so the whole state change happens in one locked section.
        // Unlike approval, an expired Pending entry can still be rejected here.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        DlpPendingApproval entry;
        DlpPendingApprovalSummaryDto summary;
        bool notifySender;
        try
        {
            entry = _approvals.FirstOrDefault(a => string.Equals(a.PendingId, pendingId.Trim(), StringComparison.OrdinalIgnoreCase))!;
            if (entry is null) return (false, "NOT_FOUND", "Freigabe-Eintrag nicht gefunden.", null);
            if (requiredTenantId.HasValue && entry.TenantId != requiredTenantId)
                return (false, "FORBIDDEN", "Zugriff ausserhalb Ihres Mandanten nicht erlaubt.", null);
            if (entry.Status != DlpApprovalStatus.Pending)
                return (false, "ALREADY_PROCESSED", $"Eintrag hat bereits den Status '{entry.Status}'.", ProjectApproval(entry, DateTimeOffset.UtcNow));
            if (_approvalsInFlight.Contains(entry.PendingId))
                return (false, "ALREADY_PROCESSED", "Eintrag wird bereits bearbeitet.", ProjectApproval(entry, DateTimeOffset.UtcNow));

            // The snapshot is cleared at once, so a rejected message cannot be released later. A
            // blank reason is replaced by a fixed note.
            entry.Status = DlpApprovalStatus.Rejected;
            entry.ProtectedMimeSnapshot = null;
            entry.ReviewedBy = reviewerEmail.Trim().ToLowerInvariant();
            entry.ReviewedAtUtc = DateTimeOffset.UtcNow;
            entry.ReviewNote = string.IsNullOrWhiteSpace(reason) ? "Durch Administrator abgelehnt." : reason.Trim();
            // The notify flag is read under the lock, so the notification below follows the policy
            // that was in force at rejection time.
            notifySender = _policy.NotifySenderOnReject;
            await PersistApprovalsLockedAsync(ct).ConfigureAwait(false);
            summary = ProjectApproval(entry, DateTimeOffset.UtcNow);
        }
        finally { _mutex.Release(); }

        // The sender is notified after the lock is released, because the dispatcher may send mail.
        // Any exception it throws propagates after the rejection has already been persisted.
        if (notifySender && _approvalDispatcher is not null)
        {
            await _approvalDispatcher.NotifySenderRejectedAsync(
                entry,
                reviewerEmail,
                entry.ReviewNote,
                ct).ConfigureAwait(false);
        }

        await AppendAuditAsync(new DlpAuditEntry(
            NewEventId(), DateTimeOffset.UtcNow, entry.TenantId, entry.SenderEmail, entry.ExternalRecipients, entry.Subject,
            entry.Channel, DlpAction.QuarantineApproval, "ApprovalRejected", entry.Findings,
            PendingApprovalId: entry.PendingId, ActorEmail: reviewerEmail.Trim().ToLowerInvariant(),
            Detail: entry.ReviewNote), ct).ConfigureAwait(false);
        PublishServerEvent($"Smart-DLP approval {entry.PendingId} rejected by {reviewerEmail}.", entry.TenantId);
        return (true, null, null, summary);
    }

    // ── Draft pre-check + live test ────────────────────────────────────────────

    /// <summary>
    /// Pre-send DLP inspection for the web editor: returns blocking/warning guidance without mutating state.
    /// </summary>
    public DlpDraftCheckResultDto CheckDraft(DlpDraftInput draft, bool hasExternalRecipients, IReadOnlyList<string> externalRecipients, bool alreadyEncrypted = false)
    {
        // Uses the same snapshot pattern as enforcement but makes no changes: no headers, no audit
        // entry and no approval record.
        _mutex.Wait();
        DlpPolicy policy;
        DlpRule[] rules;
        try
        {
            policy = ClonePolicy(_policy);
            rules = _rules.Select(CloneRule).ToArray();
        }
        finally { _mutex.Release(); }

        // With the policy disabled, the result reports PolicyEnabled false and allows sending,
        // with a scan time of 0.
        if (!policy.Enabled)
            return new DlpDraftCheckResultDto(false, DlpAction.Allow, hasExternalRecipients, externalRecipients, Array.Empty<DlpFinding>(), Array.Empty<string>(), true, false, false, false, false, string.Empty, 0);

        var scan = OutboundDlpScanner.ScanDraft(draft, rules, hasExternalRecipients, externalRecipients);
        if (scan.Findings.Count == 0)
            return new DlpDraftCheckResultDto(true, DlpAction.Allow, hasExternalRecipients, externalRecipients, Array.Empty<DlpFinding>(), Array.Empty<string>(), true, false, false, false, false, string.Empty, scan.ScanDurationMs);

        // The caller's alreadyEncrypted flag is the only protection signal here, since a draft has
        // no MIME structure to inspect.
        var (effectiveAction, encryptionSatisfied) = ResolveEffectiveAction(scan.Findings, alreadyEncrypted);
        var allowSend = effectiveAction is DlpAction.Allow or DlpAction.Warn;
        // SecureShare is offered only when the user switch is enabled and the effective action is
        // stricter than Allow. A Warn result can therefore offer both sending anyway and
        // converting.
        var allowConvert = policy.AllowUserSecureShareSwitch && effectiveAction != DlpAction.Allow;
        var message = BuildUserErrorMessage(effectiveAction, scan.Findings);

        return new DlpDraftCheckResultDto(
            PolicyEnabled: true,
            Action: effectiveAction,
            HasExternalRecipients: hasExternalRecipients,
            ExternalRecipients: externalRecipients,
            Findings: scan.Findings,
            TriggeredRuleIds: scan.TriggeredRuleIds,
            CanSendAnyway: allowSend,
            CanSendAsSecureShare: allowConvert,
            HasSensitiveAttachments: scan.HasSensitiveAttachments,
            HasSensitiveBodyOrSubject: scan.HasSensitiveBodyOrSubject,
            EncryptionSatisfied: encryptionSatisfied,
            Message: message,
            ScanDurationMs: scan.ScanDurationMs);
    }

    /// <summary>
    /// Admin live-test harness: evaluates a synthetic sample without side effects. Disabled rules can be
    /// included for rule authoring previews.
    /// </summary>
    public DlpDraftCheckResultDto RunLiveTest(DlpDraftInput sample, bool hasExternalRecipients, bool alreadyEncrypted = false, bool includeDisabledRules = false)
    {
        // The live test runs even when the policy is disabled and reports that flag in the result.
        // Only the cloned rules are enabled for the test, so the stored rules stay as they are.
        _mutex.Wait();
        DlpPolicy policy;
        DlpRule[] rules;
        try
        {
            policy = ClonePolicy(_policy);
            rules = _rules.Select(r =>
            {
                var c = CloneRule(r);
                if (includeDisabledRules) c.Enabled = true;
                return c;
            }).ToArray();
        }
        finally { _mutex.Release(); }

        // The sample's own recipients are passed through without the lowercasing and "@" filtering
        // that enforcement applies.
        var recipients = sample.Recipients ?? Array.Empty<string>();
        var scan = OutboundDlpScanner.ScanDraft(sample, rules, hasExternalRecipients, recipients);
        var (effectiveAction, encryptionSatisfied) = ResolveEffectiveAction(scan.Findings, alreadyEncrypted);
        var allowSend = effectiveAction is DlpAction.Allow or DlpAction.Warn;
        // Here SecureShare is offered whenever there is any finding, including a finding on a
        // satisfied encryption rule.
        return new DlpDraftCheckResultDto(
            policy.Enabled,
            effectiveAction,
            hasExternalRecipients,
            recipients,
            scan.Findings,
            scan.TriggeredRuleIds,
            CanSendAnyway: allowSend,
            CanSendAsSecureShare: policy.AllowUserSecureShareSwitch && scan.Findings.Count > 0,
            HasSensitiveAttachments: scan.HasSensitiveAttachments,
            HasSensitiveBodyOrSubject: scan.HasSensitiveBodyOrSubject,
            EncryptionSatisfied: encryptionSatisfied,
            Message: scan.Findings.Count == 0
                ? "Keine sensiblen Daten nach aktiven DLP-Regeln erkannt."
                : BuildUserErrorMessage(effectiveAction, scan.Findings),
            ScanDurationMs: scan.ScanDurationMs);
    }

    // ── Audit ──────────────────────────────────────────────────────────────────

    public IReadOnlyList<DlpAuditEntry> ListAudit(Guid? tenantId = null, int limit = 100, string? actionFilter = null, string? query = null)
    {
        // A zero or negative limit means 100, and larger limits are capped at 1000. For example, a
        // limit of 5000 returns at most 1000 entries.
        var cap = Math.Clamp(limit <= 0 ? 100 : limit, 1, 1000);
        _mutex.Wait();
        try
        {
            // Entries are stored newest first, so Take returns the most recent matches.
            IEnumerable<DlpAuditEntry> q = _audit;
            if (tenantId.HasValue) q = q.Where(e => e.TenantId == tenantId.Value);

            if (!string.IsNullOrWhiteSpace(actionFilter) && !actionFilter.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (Enum.TryParse<DlpAction>(actionFilter, true, out var act))
                    q = q.Where(e => e.Action == act);
            }

            // The free-text query matches sender, subject, outcome, any recipient, or any
            // finding's rule name or location, ignoring case.
            if (!string.IsNullOrWhiteSpace(query))
            {
                var needle = query.Trim();
                q = q.Where(e =>
                    e.SenderEmail.Contains(needle, StringComparison.OrdinalIgnoreCase)
                    || e.Subject.Contains(needle, StringComparison.OrdinalIgnoreCase)
                    || e.Outcome.Contains(needle, StringComparison.OrdinalIgnoreCase)
                    || e.Recipients.Any(r => r.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || e.Findings.Any(f => f.RuleName.Contains(needle, StringComparison.OrdinalIgnoreCase)
                                           || f.Location.Contains(needle, StringComparison.OrdinalIgnoreCase)));
            }

            return q.Take(cap).ToArray();
        }
        finally { _mutex.Release(); }
    }

    // ── Cluster synchronisation ────────────────────────────────────────────────

    public async Task SyncFromClusterAsync(CancellationToken ct = default)
    {
        // Does nothing unless a cluster is present and active. It only pulls state, and the audit
        // log is never synced, so each node keeps its own log.
        if (_cluster is null || !_cluster.IsClusterActive)
            return;
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rules pulled from the cluster pass through EnsureBuiltInRulesPresent, so built-ins
            // missing from the shared state are added again locally with their defaults.
            string? stateJson = await _cluster.GetSharedValueAsync(ClusterStateKvKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(stateJson))
            {
                var persisted = JsonSerializer.Deserialize<DlpPersistedState>(stateJson, JsonOpts);
                if (persisted is not null)
                {
                    _policy = persisted.Policy ?? new DlpPolicy();
                    _rules = EnsureBuiltInRulesPresent(persisted.Rules ?? new List<DlpRule>());
                }
            }

            // An empty or missing approvals value keeps the local queue. A present value replaces
            // it completely, including any in-flight reservations' entries.
            string? apprJson = await _cluster.GetSharedValueAsync(ClusterApprovalsKvKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(apprJson))
            {
                var approvals = JsonSerializer.Deserialize<List<DlpPendingApproval>>(apprJson, JsonOpts);
                if (approvals is not null) _approvals = approvals;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read or parse keeps whatever state was applied before the failure, which
            // may mean the policy was updated but the approvals were not. Cancellation still
            // propagates.
            _logger.LogDebug(ex, "Cluster Smart-DLP sync skipped.");
        }
        finally { _mutex.Release(); }
    }

    // ── Persistence (disk + cluster replication) ──────────────────────────────

    private sealed class DlpPersistedState
    {
        /// <summary>
        /// The on-disk and cluster shape of dlp-state.json: the policy and the rules in one
        /// document. Approvals and audit are stored separately.
        /// </summary>
        public DlpPolicy Policy { get; set; } = new();
        public List<DlpRule> Rules { get; set; } = new();
    }

    /// <summary>
    /// Each of the three files loads independently, so a corrupt audit file does not discard the
    /// policy or the queue.
    /// </summary>
    private void LoadFromDisk()
    {
        try
        {
            var statePath = GetStatePath();
            // A null result from deserializing keeps the field initializers' empty state rather
            // than the built-in defaults.
            if (File.Exists(statePath))
            {
                var persisted = JsonSerializer.Deserialize<DlpPersistedState>(File.ReadAllText(statePath, Encoding.UTF8), JsonOpts);
                if (persisted is not null)
                {
                    _policy = persisted.Policy ?? new DlpPolicy();
                    _rules = EnsureBuiltInRulesPresent(persisted.Rules ?? new List<DlpRule>());
                }
            }
            else
            {
                // On first start, with no state file, the policy takes its default values and the
                // list holds only the four disabled built-in rules.
                _policy = new DlpPolicy();
                _rules = CreateDefaultBuiltInRules();
            }
        }
        catch (Exception ex)
        {
            // A corrupt state file is replaced by defaults in memory only. The file on disk keeps
            // its content until the next rule or policy write overwrites it.
            _logger.LogWarning(ex, "Could not load dlp-state.json; initializing defaults.");
            _policy = new DlpPolicy();
            _rules = CreateDefaultBuiltInRules();
        }

        try
        {
            var apprPath = GetApprovalsPath();
            // A missing approvals file keeps the empty list from the field initializer, and a JSON
            // null also yields an empty list.
            if (File.Exists(apprPath))
                _approvals = JsonSerializer.Deserialize<List<DlpPendingApproval>>(File.ReadAllText(apprPath, Encoding.UTF8), JsonOpts) ?? new();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load dlp-approvals.json; starting with empty approval queue.");
            _approvals = new();
        }

        try
        {
            var auditPath = GetAuditPath();
            if (File.Exists(auditPath))
                _audit = JsonSerializer.Deserialize<List<DlpAuditEntry>>(File.ReadAllText(auditPath, Encoding.UTF8), JsonOpts) ?? new();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load dlp-audit.json; starting with empty audit log.");
            _audit = new();
        }
    }

    /// <summary>
    /// Appends any default built-in rule whose id is absent, comparing case-insensitively. Stored
    /// built-ins keep their saved settings. The input list is modified in place and returned.
    /// </summary>
    private static List<DlpRule> EnsureBuiltInRulesPresent(List<DlpRule> existing)
    {
        var defaults = CreateDefaultBuiltInRules();
        // For example, stored rules holding "builtin-iban" and one custom rule gain the three
        // other built-ins, appended after them.
        var known = new HashSet<string>(existing.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var def in defaults)
        {
            if (!known.Contains(def.Id))
                existing.Add(def);
        }
        return existing;
    }

    /// <summary>
    /// The caller must hold the lock. Disk is written first, and the cluster value and invalidation
    /// follow, so a cluster error surfaces only after the local file is already current.
    /// </summary>
    private async Task PersistStateLockedAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(GetBaseDir());
        var state = new DlpPersistedState { Policy = _policy, Rules = _rules };
        var json = JsonSerializer.Serialize(state, JsonOpts);
        await WriteAtomicAsync(GetStatePath(), json, ct).ConfigureAwait(false);

        // Other nodes are told to refresh only while the cluster is active, and they re-read the
        // shared key through SyncFromClusterAsync.
        if (_cluster is not null && _cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync(ClusterStateKvKey, json, ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync(ClusterInvalidationTopic, ct).ConfigureAwait(false);
        }
        // The local event is published whenever a coordinator and bus exist, even when the cluster
        // is inactive, and it carries this node's id.
        if (_cluster is not null && _eventBus is not null)
            _eventBus.Publish(new ClusterInvalidationEvent(ClusterInvalidationTopic, _cluster.NodeId));
    }

    /// <summary>
    /// The caller must hold the lock. This mirrors PersistStateLockedAsync for the approval queue
    /// but publishes no local invalidation event.
    /// </summary>
    private async Task PersistApprovalsLockedAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(GetBaseDir());
        var json = JsonSerializer.Serialize(_approvals, JsonOpts);
        await WriteAtomicAsync(GetApprovalsPath(), json, ct).ConfigureAwait(false);
        if (_cluster is not null && _cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync(ClusterApprovalsKvKey, json, ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync(ClusterInvalidationTopic, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes the lock itself, so every caller must already have released it. The audit file is
    /// rewritten in full on each append.
    /// </summary>
    private async Task AppendAuditAsync(DlpAuditEntry entry, CancellationToken ct)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _audit.Insert(0, entry);
            // The cap is clamped again in case the stored policy was never normalized. For
            // example, a MaxAuditEntries of 20 still keeps 100 entries, and the oldest are removed
            // from the tail.
            var cap = Math.Clamp(_policy.MaxAuditEntries, 100, 10000);
            if (_audit.Count > cap)
                _audit.RemoveRange(cap, _audit.Count - cap);

            Directory.CreateDirectory(GetBaseDir());
            var json = JsonSerializer.Serialize(_audit, JsonOpts);
            await WriteAtomicAsync(GetAuditPath(), json, ct).ConfigureAwait(false);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Writes to "&lt;target&gt;.tmp" and then replaces the target, so readers never see a
    /// half-written file. The shared temp name is only safe because every caller holds the lock.
    /// </summary>
    private static async Task WriteAtomicAsync(string targetPath, string content, CancellationToken ct)
    {
        var tmpPath = targetPath + ".tmp";
        // If the write fails, the target file stays as it was; a leftover .tmp file is overwritten
        // on the next attempt.
        await File.WriteAllTextAsync(tmpPath, content, Encoding.UTF8, ct).ConfigureAwait(false);
        File.Move(tmpPath, targetPath, overwrite: true);
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static (DlpAction Action, bool EncryptionSatisfied) ResolveEffectiveAction(
        IReadOnlyList<DlpFinding> findings,
        bool alreadyEncrypted)
    {
        // Starts at Allow, so an empty findings list resolves to Allow with encryption not
        // satisfied.
        DlpAction highest = DlpAction.Allow;
        var encryptionSatisfied = false;
        foreach (var finding in findings)
        {
            var a = finding.RuleAction;
            // A RequireEncryption finding on an already protected message is dropped from the
            // ranking. With one such finding and nothing else, the result is (Allow, true).
            if (a == DlpAction.RequireEncryption && alreadyEncrypted)
            {
                encryptionSatisfied = true;
                continue;
            }

            // Actions are ranked by their enum values, so the order in which DlpAction declares
            // its members decides which action wins when findings disagree.
            if (a > highest) highest = a;
        }

        return (highest, encryptionSatisfied);
    }

    /// <summary>
    /// Returns (Ok, Code, Error). The same checks apply to creating and updating, including updates
    /// of built-in rules.
    /// </summary>
    private static (bool Ok, string? Code, string? Error) ValidateRuleDto(DlpRuleUpsertDto? dto)
    {
        if (dto is null || string.IsNullOrWhiteSpace(dto.Name))
            return (false, "INVALID_NAME", "Regelname darf nicht leer sein.");
        // The length is measured after trimming, so 121 characters with surrounding spaces trimmed
        // to 120 pass.
        if (dto.Name.Trim().Length > 120)
            return (false, "NAME_TOO_LONG", "Regelname darf maximal 120 Zeichen lang sein.");
        if (dto.DetectorType == DlpDetectorType.CustomRegex)
        {
            var rx = OutboundDlpScanner.ValidateCustomRegex(dto.CustomRegexPattern);
            if (!rx.Ok) return (false, "INVALID_REGEX", rx.Error);
        }

        if (dto.DetectorType == DlpDetectorType.CustomKeywords)
        {
            // The same normalization as storage is applied. For example, [" a ", "ab", "AB"]
            // becomes ["ab"]; one valid keyword is enough, and [" x "] alone is rejected.
            var kw = NormalizeKeywordList(dto.CustomKeywords);
            if (kw.Count == 0) return (false, "EMPTY_KEYWORDS", "Mindestens ein Schluesselwort (min. 2 Zeichen) ist erforderlich.");
        }

        return (true, null, null);
    }

    /// <summary>
    /// Builds the German user-facing text from at most the first three findings. Allow returns an
    /// empty string.
    /// </summary>
    private static string BuildUserErrorMessage(DlpAction action, IReadOnlyList<DlpFinding> findings)
    {
        // Each finding is shown as "RuleName (Location)". For five findings, only the first three
        // are listed, separated by ", ".
        var ruleNames = string.Join(", ", findings.Take(3).Select(f => f.RuleName + " (" + f.Location + ")"));
        return action switch
        {
            DlpAction.Block => $"Versand durch Smart-DLP blockiert: Sensible Daten erkannt ({ruleNames}).",
            DlpAction.RequireEncryption => $"Versand blockiert (dlp_encryption_required): Sensible Daten erkannt ({ruleNames}). Bitte S/MIME oder OpenPGP Verschluesselung aktivieren.",
            DlpAction.QuarantineApproval => $"Nachricht wurde zur Administrator-Freigabe in Quarantaene gestellt ({ruleNames}).",
            DlpAction.AutoSecureShare => $"Sensible Daten erkannt ({ruleNames}). Nachricht wird automatisch ueber evribex Encrypted File Share verschluesselt gesendet.",
            DlpAction.Warn => $"Sensible Daten erkannt ({ruleNames}). Bitte pruefen oder ueber Encrypted File Share senden.",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Plain text counterpart of the HTML fallback, used when the adapter returns no notification
    /// text. Sizes are listed as raw byte counts.
    /// </summary>
    private static string BuildFallbackSecureShareText(string senderDisplayName, string subject, string? shareUrl,
        IReadOnlyList<DlpSecureShareAttachmentPayload> files, DlpPolicy policy)
    {
        var sb = new StringBuilder();
        sb.AppendLine("evribex Encrypted File Share (Smart-DLP Schutz)");
        sb.AppendLine();
        sb.AppendLine($"{senderDisplayName} hat Ihnen geschuetzte Inhalte zum Betreff \"{subject}\" bereitgestellt.");
        sb.AppendLine("Aus Datenschutzgruenden wurden sensible Inhalte automatisch verschluesselt hinterlegt.");
        sb.AppendLine();
        // The link line is left out when the adapter returned no share URL; the file list and
        // expiry are still written.
        if (!string.IsNullOrWhiteSpace(shareUrl))
        {
            sb.AppendLine($"Sicherer Abruf-Link: {shareUrl}");
            sb.AppendLine();
        }
        sb.AppendLine($"Geschuetzte Dateien ({files.Count}):");
        foreach (var f in files) sb.AppendLine($"  - {f.FileName} ({f.Bytes.Length} Bytes)");
        sb.AppendLine();
        sb.AppendLine($"Gueltigkeit: {policy.AutoSecureShareExpiryDays} Tage.");
        return sb.ToString();
    }

    /// <summary>
    /// Sender name, subject, URL and file names are HTML-encoded before insertion, because they
    /// come from the message or the adapter.
    /// </summary>
    private static string BuildFallbackSecureShareHtml(string senderDisplayName, string subject, string? shareUrl,
        IReadOnlyList<DlpSecureShareAttachmentPayload> files, DlpPolicy policy)
    {
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Arial,sans-serif;max-width:600px;margin:0 auto;padding:20px;\">");
        sb.Append("<p style=\"font-size:12px;font-weight:700;letter-spacing:0.06em;text-transform:uppercase;color:#2563B0;margin:0 0 8px 0;\">evribex Encrypted File Share</p>");
        sb.Append("<h2 style=\"margin:0 0 12px 0;font-size:19px;\">Geschuetzte Inhalte verfuegbar</h2>");
        sb.Append($"<p style=\"margin:0 0 16px 0;line-height:1.5;\">{HtmlEncode(senderDisplayName)} hat sensible Inhalte zum Betreff <strong>{HtmlEncode(subject)}</strong> automatisch ueber evribex Encrypted File Share verschluesselt bereitgestellt.</p>");
        if (!string.IsNullOrWhiteSpace(shareUrl))
        {
            sb.Append($"<p style=\"margin:0 0 16px 0;\"><a href=\"{HtmlEncode(shareUrl)}\" style=\"display:inline-block;padding:11px 20px;border-radius:8px;background:#2563B0;color:#ffffff;font-weight:700;text-decoration:none;\">Geschuetzte Dateien abrufen</a></p>");
        }
        sb.Append("<ul style=\"margin:0 0 16px 0;padding-left:20px;\">");
        foreach (var f in files) sb.Append($"<li>{HtmlEncode(f.FileName)} ({f.Bytes.Length} Bytes)</li>");
        sb.Append("</ul>");
        sb.Append($"<p style=\"font-size:12px;color:#64748b;margin:0;\">Gueltigkeit: {policy.AutoSecureShareExpiryDays} Tage · evribex Smart-DLP</p>");
        sb.Append("</div>");

        // When the normalizer returns null, the bare fragment is used, so the HTML part is never
        // empty.
        return OutboundMimeNormalizer.EnsureRfcCompliantHtmlDocument(sb.ToString(), subject, "de") ?? sb.ToString();
    }

    /// <summary>
    /// Does nothing without an event bus. The source is always "SmartDlp", and a null tenant marks
    /// an event that applies to the whole server.
    /// </summary>
    private void PublishServerEvent(string message, Guid? tenantId = null) =>
        _eventBus?.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SmartDlp", message, tenantId));

    /// <summary>
    /// Expiry is derived at read time and not stored, so only ApproveAsync actually writes the
    /// Expired status.
    /// </summary>
    private static DlpApprovalStatus EffectiveApprovalStatus(DlpPendingApproval a, DateTimeOffset now) =>
        a.Status == DlpApprovalStatus.Pending && a.ExpiresAtUtc <= now ? DlpApprovalStatus.Expired : a.Status;

    /// <summary>
    /// Lists are copied to arrays so that the DTO shares no mutable list with the stored entry.
    /// </summary>
    private static DlpPendingApprovalSummaryDto ProjectApproval(DlpPendingApproval a, DateTimeOffset now) =>
        new(a.PendingId, a.TenantId, a.SenderEmail, a.ExternalRecipients.ToArray(), a.Subject, a.Channel,
            a.Findings.ToArray(), a.TriggeredRuleIds.ToArray(), a.OriginalSizeBytes, EffectiveApprovalStatus(a, now),
            a.CreatedAtUtc, a.ExpiresAtUtc, a.ReviewedBy, a.ReviewedAtUtc, a.ReviewNote);

    /// <summary>
    /// Same format as custom rule ids: "dlp-" plus 12 hex characters from 6 random bytes.
    /// </summary>
    private static string NewEventId() => "dlp-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));

    /// <summary>
    /// Copies every field and creates a new ApproverEmails list, so that a caller changing the
    /// returned policy cannot alter the live one.
    /// </summary>
    private static DlpPolicy ClonePolicy(DlpPolicy p) => new()
    {
        Enabled = p.Enabled,
        AllowUserSecureShareSwitch = p.AllowUserSecureShareSwitch,
        AutoSecureShareExpiryDays = p.AutoSecureShareExpiryDays,
        AutoSecureShareRequirePassword = p.AutoSecureShareRequirePassword,
        AutoSecureShareIncludePasswordInMail = p.AutoSecureShareIncludePasswordInMail,
        AutoSecureShareSendSeparatePasswordMail = p.AutoSecureShareSendSeparatePasswordMail,
        ApprovalExpiryHours = p.ApprovalExpiryHours,
        NotifySenderOnReject = p.NotifySenderOnReject,
        MaxAuditEntries = p.MaxAuditEntries,
        ApproverEmails = p.ApproverEmails.ToList()
    };

    /// <summary>
    /// Each list-valued property is copied, which is why readers and the live-test harness can
    /// change clones, for example enabling them, without touching stored rules.
    /// </summary>
    private static DlpRule CloneRule(DlpRule r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Description = r.Description,
        Enabled = r.Enabled,
        BuiltIn = r.BuiltIn,
        DetectorType = r.DetectorType,
        Action = r.Action,
        Severity = r.Severity,
        ExternalOnly = r.ExternalOnly,
        DomainScope = r.DomainScope,
        ExemptSenders = r.ExemptSenders.ToList(),
        ExemptRecipientDomains = r.ExemptRecipientDomains.ToList(),
        MinMatchCount = r.MinMatchCount,
        CustomRegexPattern = r.CustomRegexPattern,
        CustomKeywords = r.CustomKeywords.ToList(),
        ScanSubject = r.ScanSubject,
        ScanBody = r.ScanBody,
        ScanAttachments = r.ScanAttachments,
        CreatedAtUtc = r.CreatedAtUtc,
        UpdatedAtUtc = r.UpdatedAtUtc
    };

    private static string? NormalizeOptionalDomain(string? raw)
    {
        var s = (raw ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
        return s.Length == 0 ? null : s;
    }

    private static List<string> NormalizeStringList(IEnumerable<string>? items) =>
        (items ?? Array.Empty<string>())
        .Select(x => (x ?? string.Empty).Trim().ToLowerInvariant())
        .Where(x => x.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private static List<string> NormalizeDomainList(IEnumerable<string>? items) =>
        (items ?? Array.Empty<string>())
        .Select(x => (x ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant())
        .Where(x => x.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Keeps original case but deduplicates without regard to case, keeping the first spelling
    /// seen. Entries shorter than two characters after trimming are dropped.
    /// </summary>
    private static List<string> NormalizeKeywordList(IEnumerable<string>? items) =>
        (items ?? Array.Empty<string>())
        .Select(x => (x ?? string.Empty).Trim())
        .Where(x => x.Length >= 2)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass optional values directly.
    /// </summary>
    internal static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
