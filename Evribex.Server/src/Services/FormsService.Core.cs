/*
 * Forms keeps owner-defined survey and check forms, targeted check links and anonymous submissions
 * in concurrent in-memory maps. The constructor loads these maps from JSON files, and each change
 * rewrites the files from the maps. Owners create and edit forms, either blank or from a template,
 * and dispatch check links. The policy for each action is built by layering an account override
 * over a domain override over the global policy. Public callers reach a form through a secret
 * token, stage file uploads against that token and then submit. Each submission is sealed with a
 * SHA-256 digest and an HMAC over one canonical text, rendered into a hand-built PDF and mailed
 * through the local delivery service.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Localization;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Forms &amp; Checks: persistent survey and form definitions owned by mailbox users, time-limited external
/// customer check links, and anonymous submissions. Submissions are stored as sealed receipts (canonical SHA-256
/// plus HMAC-SHA256) and can be rendered and delivered as self-contained PDF evidence documents via local mail.
/// Anonymous uploads and submissions are size and count capped.
/// </summary>
public sealed partial class FormsService
{
    /// <summary>
    /// Used both when reading and when writing the JSON files, so camelCase names written by
    /// SaveToDiskAsync read back into the same properties; case-insensitive matching also accepts
    /// files with other casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly IMailStore _store;
    private readonly LocalMailDeliveryAndComposeService _delivery;
    private readonly ServerSecretKeyring _keyring;
    private readonly ILogger<FormsService> _logger;
    /// <summary>
    /// All state sits under DataDirectory/forms: four JSON files for policy, forms, checks and
    /// submissions, plus an uploads folder that holds the raw upload bytes under generated names.
    /// </summary>
    private readonly string _baseDir;
    private readonly string _uploadsDir;
    private readonly string _formsPath;
    private readonly string _checksPath;
    private readonly string _submissionsPath;
    private readonly string _policyPath;
    /// <summary>
    /// Serializes only the file writes in SaveToDiskAsync; the maps below are changed outside this
    /// lock and rely on their own thread safety.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// The maps are the working copy of all state and are keyed ordinally by id; the JSON files are
    /// rebuilt from them in full on every save.
    /// </summary>
    private readonly ConcurrentDictionary<string, FormDefinition> _forms = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, FormCheckDispatch> _checks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, FormSubmission> _submissions = new(StringComparer.Ordinal);
    /// <summary>
    /// Staged uploads live only in memory and are never written to the JSON files, so after a
    /// restart their files are found only by PurgeOrphanUploadFiles.
    /// </summary>
    private readonly ConcurrentDictionary<string, FormUploadedFileMeta> _stagedUploads = new(StringComparer.Ordinal);
    /// <summary>
    /// One sliding-window bucket per caller-chosen key, used by RateOk.
    /// </summary>
    private readonly ConcurrentDictionary<string, RateBucket> _rate = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced whole by LoadFromDisk; SavePolicyAsync swaps only its Global member, and
    /// SetOverrideAsync edits its domain and account maps in place.
    /// </summary>
    private FormsSettingsDocument _settings = new();

    /// <summary>
    /// Hard cap on concurrent rate-limit buckets. If callers rotate unique source keys faster than they expire,
    /// unbounded growth would otherwise be a memory DoS. At the cap we first evict expired buckets and, if still
    /// full, the least recently active ~25%. Evicting a bucket only resets that caller's remaining window budget; it
    /// never loosens the limit itself.
    /// </summary>
    private const int MaxRateEntries = 16_384;

    /// <summary>
    /// Checked in SavePublicUploadAsync before any bytes are read: at most 20 pending uploads per
    /// token and 2000 in the whole service.
    /// </summary>
    public const int MaxStagedUploadsPerToken = 20;
    public const int MaxStagedUploadsTotal = 2000;
    /// <summary>
    /// At most 15 distinct upload ids from one submit request are considered; further ids are
    /// ignored without an error.
    /// </summary>
    public const int MaxUploadsPerSubmission = 15;
    /// <summary>
    /// Length cap in characters on the signature data URL, checked before any field is processed.
    /// </summary>
    public const int MaxSignatureDataUrlChars = 400_000;
    /// <summary>
    /// Same values as the local constants inside SanitizeSignatureStrokes, which trims stroke data
    /// to at most 100 strokes and 6000 points in total.
    /// </summary>
    public const int MaxSignatureStrokes = 100;
    public const int MaxSignaturePointsTotal = 6000;
    /// <summary>
    /// Per form: at most 500 submissions within the last rolling 24 hours and 5000 stored overall,
    /// counted by scanning all submissions on each submit.
    /// </summary>
    public const int MaxSubmissionsPerFormPerDay = 500;
    public const int MaxStoredSubmissionsPerForm = 5000;

    /// <summary>
    /// Settable clock, read by PurgeExpiredStagedUploads and by the submission caps in
    /// SubmitPublicAsync; the other timestamps in this class come from DateTimeOffset.UtcNow
    /// directly.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;
    public FormsService(IOptions<StorageOptions> storageOptions, IMailStore store, LocalMailDeliveryAndComposeService delivery, ServerSecretKeyring keyring, ILogger<FormsService> logger)
    {
        _store = store;
        _delivery = delivery;
        _keyring = keyring;
        _logger = logger;
        // The directories are created before LoadFromDisk so the paths exist even on first start
        // with no files.
        _baseDir = Path.Combine(storageOptions.Value.DataDirectory, "forms");
        _uploadsDir = Path.Combine(_baseDir, "uploads");
        Directory.CreateDirectory(_baseDir);
        Directory.CreateDirectory(_uploadsDir);
        _formsPath = Path.Combine(_baseDir, "forms.json");
        _checksPath = Path.Combine(_baseDir, "checks.json");
        _submissionsPath = Path.Combine(_baseDir, "submissions.json");
        _policyPath = Path.Combine(_baseDir, "policy.json");
        // LoadFromDisk rethrows any read or parse error, so a damaged state file makes
        // construction fail instead of starting with empty maps that the next save would write
        // over the files.
        LoadFromDisk();
        // Runs on the thread pool without being awaited; it starts after LoadFromDisk, so the
        // referenced-file set it builds already holds every stored submission.
        _ = Task.Run(PurgeOrphanUploadFiles); // best-effort startup cleanup of abandoned staged uploads
    }

    /// <summary>
    /// The global policy object itself, not one with the domain or account overrides applied; use
    /// EffectiveFor for a given user.
    /// </summary>
    public FormsPolicy Policy => _settings.Global;
    public FormsSettingsDocument Settings => _settings;
    /// <summary>
    /// Each call copies the values into a new collection, so callers can enumerate it while the
    /// maps keep changing.
    /// </summary>
    public IReadOnlyCollection<FormDefinition> AllForms => [.. _forms.Values];
    public IReadOnlyCollection<FormCheckDispatch> AllChecks => [.. _checks.Values];
    public IReadOnlyCollection<FormSubmission> AllSubmissions => [.. _submissions.Values];

    /// <summary>
    /// Reads the optional files in order: policy first, then forms, checks and submissions. A
    /// missing file is skipped, and an empty JSON null becomes an empty list.
    /// </summary>
    private void LoadFromDisk()
    {
        try
        {
            // policy.json comes in two shapes: a settings document with a "global" property, or a
            // bare policy object, which is wrapped as the Global member of a new document.
            if (File.Exists(_policyPath))
            {
                var polJson = File.ReadAllText(_policyPath);
                using var policyDoc = JsonDocument.Parse(polJson);
                if (policyDoc.RootElement.TryGetProperty("global", out _))
                    _settings = JsonSerializer.Deserialize<FormsSettingsDocument>(polJson, JsonOpts) ?? new FormsSettingsDocument();
                else
                {
                    var legacy = JsonSerializer.Deserialize<FormsPolicy>(polJson, JsonOpts) ?? new FormsPolicy();
                    _settings = new FormsSettingsDocument { Global = legacy };
                }
            }
            if (File.Exists(_formsPath))
            {
                // Each loaded owner id is added to SeededOwnerIds, so
                // EnsureStarterFormsForUserAsync never adds starter forms for anyone who already
                // has forms, checks or submissions on disk.
                foreach (var f in JsonSerializer.Deserialize<List<FormDefinition>>(File.ReadAllText(_formsPath), JsonOpts) ?? [])
                {
                    _forms[f.Id] = f;
                    _settings.SeededOwnerIds.Add(f.OwnerId);
                }
            }
            if (File.Exists(_checksPath))
            {
                foreach (var c in JsonSerializer.Deserialize<List<FormCheckDispatch>>(File.ReadAllText(_checksPath), JsonOpts) ?? [])
                {
                    _checks[c.Id] = c;
                    _settings.SeededOwnerIds.Add(c.OwnerId);
                }
            }
            if (File.Exists(_submissionsPath))
            {
                foreach (var s in JsonSerializer.Deserialize<List<FormSubmission>>(File.ReadAllText(_submissionsPath), JsonOpts) ?? [])
                {
                    _submissions[s.Id] = s;
                    _settings.SeededOwnerIds.Add(s.OwnerId);
                }
            }
            // The fixed id parsed here is added to the seeded set too, so
            // EnsureStarterFormsForUserAsync returns early for a principal with that id.
            if (Guid.TryParse("01A19157-652A-75B7-A5EA-1B3298A408E9", out var reservedOwnerId))
                _settings.SeededOwnerIds.Add(reservedOwnerId);
        }
        catch (Exception ex)
        {
            // Logged and rethrown, so the failure reaches the caller of the constructor.
            _logger.LogWarning(ex, "Could not load forms state from {Dir}.", _baseDir);
            throw;
        }
    }

    /// <summary>
    /// Every call rewrites all four files from the current maps, newest first by their date. For
    /// example, marking one check as opened also rewrites forms.json and submissions.json.
    /// </summary>
    private async Task SaveToDiskAsync(CancellationToken ct)
    {
        // Callers pass their token here; if it is cancelled while waiting, nothing is written and
        // the in-memory change stays unsaved until the next save.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await File.WriteAllTextAsync(_policyPath, JsonSerializer.Serialize(_settings, JsonOpts), ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(_formsPath, JsonSerializer.Serialize(_forms.Values.OrderByDescending(x => x.UpdatedAtUtc).ToList(), JsonOpts), ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(_checksPath, JsonSerializer.Serialize(_checks.Values.OrderByDescending(x => x.SentAtUtc).ToList(), JsonOpts), ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(_submissionsPath, JsonSerializer.Serialize(_submissions.Values.OrderByDescending(x => x.SubmittedAtUtc).ToList(), JsonOpts), ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Normalizes the request before storing it. Sizes are clamped to 1..50 MB and forms per user
    /// to 1..200; zero or negative values first fall back to a default. For example, 80 MB becomes
    /// 50 and 0 forms becomes 25.
    /// </summary>
    public async Task<FormsPolicy> SavePolicyAsync(FormsPolicy req, CancellationToken ct)
    {
        req.MaxUploadFileMb = Math.Clamp(req.MaxUploadFileMb <= 0 ? MaxUploadsPerSubmission : req.MaxUploadFileMb, 1, 50);
        req.MaxFormsPerUser = Math.Clamp(req.MaxFormsPerUser <= 0 ? 25 : req.MaxFormsPerUser, 1, 200);
        // A null branding text or privacy link becomes an empty string, so later readers never see
        // null.
        req.BrandingText = (req.BrandingText ?? string.Empty).Trim();
        req.PrivacyUrl = (req.PrivacyUrl ?? string.Empty).Trim();
        // The request object itself becomes the global policy, so the caller keeps a reference to
        // the live settings.
        _settings.Global = req;
        await SaveToDiskAsync(ct).ConfigureAwait(false);
        return _settings.Global;
    }

    /// <summary>
    /// Stores or removes one override. The key is trimmed and lowercased, and an empty key returns
    /// without saving anything.
    /// </summary>
    public async Task SetOverrideAsync(string scope, string key, FormsPolicyOverride? ov, CancellationToken ct)
    {
        var normalized = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized)) return;
        // Only the scope "domain" (any case) targets domain overrides; every other value,
        // including null, targets account overrides.
        var target = string.Equals(scope, "domain", StringComparison.OrdinalIgnoreCase) ? _settings.Domains : _settings.Accounts;
        // A null or empty override removes the entry, so an override with no set values does not
        // linger in policy.json.
        if (ov is null || ov.IsEmpty) target.Remove(normalized); else
        {
            if (ov.MaxUploadFileMb.HasValue) ov.MaxUploadFileMb = Math.Clamp(ov.MaxUploadFileMb.Value, 1, 50);
            if (ov.MaxFormsPerUser.HasValue) ov.MaxFormsPerUser = Math.Clamp(ov.MaxFormsPerUser.Value, 1, 200);
            if (ov.BrandingText != null) ov.BrandingText = ov.BrandingText.Trim();
            if (ov.PrivacyUrl != null) ov.PrivacyUrl = ov.PrivacyUrl.Trim();
            target[normalized] = ov;
        }
        await SaveToDiskAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a fresh copy of the global policy and applies the domain override, if any, so the
    /// stored global object is never changed by an override.
    /// </summary>
    public FormsPolicy EffectiveForDomain(string domain)
    {
        var eff = ClonePolicy(_settings.Global);
        var d = (domain ?? string.Empty).Trim().ToLowerInvariant();
        if (d.Length > 0 && _settings.Domains.TryGetValue(d, out var dov)) ApplyOverride(eff, dov);
        return eff;
    }

    public FormsPolicy EffectiveFor(string email)
    {
        var addr = (email ?? string.Empty).Trim().ToLowerInvariant();
        var domain = addr.Contains('@') ? addr[(addr.LastIndexOf('@') + 1)..] : string.Empty;
        var eff = EffectiveForDomain(domain);
        // Applied after the domain override, so any value the account override sets wins over the
        // domain.
        if (addr.Length > 0 && _settings.Accounts.TryGetValue(addr, out var aov)) ApplyOverride(eff, aov);
        return eff;
    }

    /// <summary>
    /// A new object, so ApplyOverride can change the copy without touching _settings.Global.
    /// </summary>
    private static FormsPolicy ClonePolicy(FormsPolicy src) => new()
    {
        Enabled = src.Enabled,
        AllowPublicSurveys = src.AllowPublicSurveys,
        AllowExternalChecks = src.AllowExternalChecks,
        AllowFileUploads = src.AllowFileUploads,
        MaxUploadFileMb = src.MaxUploadFileMb,
        MaxFormsPerUser = src.MaxFormsPerUser,
        DeliverPdfReceiptToMailbox = src.DeliverPdfReceiptToMailbox,
        BrandingText = src.BrandingText,
        PrivacyUrl = src.PrivacyUrl,
    };

    /// <summary>
    /// Only the values an override sets replace the target's; null members leave it alone. The
    /// numeric clamps are repeated here because overrides read from policy.json never passed
    /// through SetOverrideAsync.
    /// </summary>
    private static void ApplyOverride(FormsPolicy target, FormsPolicyOverride ov)
    {
        if (ov.Enabled.HasValue) target.Enabled = ov.Enabled.Value;
        if (ov.AllowPublicSurveys.HasValue) target.AllowPublicSurveys = ov.AllowPublicSurveys.Value;
        if (ov.AllowExternalChecks.HasValue) target.AllowExternalChecks = ov.AllowExternalChecks.Value;
        if (ov.AllowFileUploads.HasValue) target.AllowFileUploads = ov.AllowFileUploads.Value;
        if (ov.MaxUploadFileMb.HasValue) target.MaxUploadFileMb = Math.Clamp(ov.MaxUploadFileMb.Value, 1, 50);
        if (ov.MaxFormsPerUser.HasValue) target.MaxFormsPerUser = Math.Clamp(ov.MaxFormsPerUser.Value, 1, 200);
        if (ov.DeliverPdfReceiptToMailbox.HasValue) target.DeliverPdfReceiptToMailbox = ov.DeliverPdfReceiptToMailbox.Value;
        if (ov.BrandingText != null) target.BrandingText = ov.BrandingText;
        if (ov.PrivacyUrl != null) target.PrivacyUrl = ov.PrivacyUrl;
    }

    /// <summary>
    /// Simple per-key sliding-window rate limiter (submits/uploads/lookups) to deflect scraping and enumeration.
    /// The bucket map is hard-capped at <see cref="MaxRateEntries"/> and swept on access (evict-expired first, then
    /// least-recently-active) so a high-fanout source-key rotation attack cannot balloon memory.
    /// </summary>
    public bool RateOk(string key, int maxRequests, TimeSpan window)
    {
        // Milliseconds from a monotonic counter, so changes to the wall clock cannot reset or
        // stretch a window.
        var now = Environment.TickCount64;
        // Windows shorter than one second are widened to one second.
        var windowMs = Math.Max(1000L, (long)window.TotalMilliseconds);
        var cutoff = now - windowMs;
        // The sweep runs only when the map is full and a new key is about to be added; requests
        // for existing keys never trigger it.
        if (_rate.Count >= MaxRateEntries && !_rate.ContainsKey(key))
        {
            // Evict buckets that have been fully idle for at least one window (so their pruned queues are empty anyway).
            var expiredBefore = now - Math.Max(windowMs, 3_600_000L);
            foreach (var kv in _rate)
            {
                // A bucket is expired when it has been idle for the window or one hour, whichever
                // is longer. Example: with a 60-second window, only buckets idle for over an hour
                // go.
                if (Volatile.Read(ref kv.Value.LastSeenTicks) < expiredBefore)
                    _rate.TryRemove(kv.Key, out _);
            }
            if (_rate.Count >= MaxRateEntries)
            {
                // Still full after expiry: the least recently seen quarter is dropped, at least
                // one bucket. Example: 16384 buckets lose 4096.
                var removeBudget = Math.Max(1, _rate.Count / 4);
                // The sorted candidates are copied into a list first, so removals happen after the
                // ordering is done.
                foreach (var kv in _rate.OrderBy(kv => Volatile.Read(ref kv.Value.LastSeenTicks)).Take(removeBudget).ToList())
                    _rate.TryRemove(kv.Key, out _);
            }
        }
        // GetOrAdd can hand two concurrent callers the same bucket, so all queue work below
        // happens under a lock on that bucket.
        var bucket = _rate.GetOrAdd(key, _ => new RateBucket());
        lock (bucket)
        {
            // The last-seen time is updated even when the request is then refused, so a caller
            // that keeps getting refused still counts as active when the eviction step above sorts
            // buckets.
            Volatile.Write(ref bucket.LastSeenTicks, now);
            while (bucket.Hits.Count > 0 && bucket.Hits.Peek() < cutoff) bucket.Hits.Dequeue();
            // At the limit the request is refused and not queued. Example: with 5 per minute, a
            // sixth request within one minute returns false until the oldest hit leaves the
            // window.
            if (bucket.Hits.Count >= maxRequests) return false;
            bucket.Hits.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Holds the timestamps of the accepted requests and the last time the key was seen;
    /// LastSeenTicks is a field so it can be read and written with Volatile.
    /// </summary>
    private sealed class RateBucket
    {
        public long LastSeenTicks;
        public readonly Queue<long> Hits = new();
    }

    /// <summary>
    /// 24 random bytes give exactly 32 base64 characters with no padding; '+' and '/' are swapped
    /// for '-' and '_' so the token fits into a URL path. Example result: "c_" followed by 32
    /// characters.
    /// </summary>
    public static string NewSecretToken(string prefix)
    {
        Span<byte> bytes = stackalloc byte[24];
        RandomNumberGenerator.Fill(bytes);
        var t = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return prefix + "_" + t;
    }

    /// <summary>
    /// Ensures a newly created account starts with a small set of editable samples only:
    /// a <c>check</c> (customer order confirmation with signature) and a public <c>survey</c> (NPS).
    /// </summary>
    public async Task EnsureStarterFormsForUserAsync(Principal user, string lang, CancellationToken ct)
    {
        // The seeded set is checked first, so a user who once had forms and then deleted them all
        // does not get the starters again.
        if (_settings.SeededOwnerIds.Contains(user.Id)) return; // explicitly removed everything once; never resurrect.
        // A user who already owns forms is only marked as seeded and saved, with no starters
        // added.
        if (_forms.Values.Any(f => f.OwnerId == user.Id))
        {
            _settings.SeededOwnerIds.Add(user.Id);
            await SaveToDiskAsync(ct).ConfigureAwait(false);
            return;
        }
        // The starter forms are added without checking MaxFormsPerUser, so they count toward that
        // quota afterwards.
        var starters = new[]
        {
            CreateTemplateForm(user, "order_signature", lang),
            CreateTemplateForm(user, "nps_survey", lang),
        };
        foreach (var form in starters) _forms[form.Id] = form;
        _settings.SeededOwnerIds.Add(user.Id);
        await SaveToDiskAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a localized form from a template key; unknown keys fall back to the order signature template.
    /// </summary>
    public static FormDefinition CreateTemplateForm(Principal user, string templateKey, string lang)
    {
        // Form ids are "frm-" plus the first 10 hex digits of a new GUID.
        var id = "frm-" + Guid.NewGuid().ToString("N")[..10];
        // The display name falls back to the login name when it is empty or blank.
        var ownerName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Name : user.DisplayName;
        // The key is trimmed and lowercased before matching, so " NPS_Survey " picks the NPS
        // template.
        var key = (templateKey ?? string.Empty).Trim().ToLowerInvariant();

        var form = new FormDefinition
        {
            Id = id,
            OwnerId = user.Id,
            OwnerEmail = user.Name,
            OwnerDisplayName = ownerName,
            Enabled = true,
            RequireName = true,
            RequireEmail = false,
            DeliverPdfToOwner = true,
            SendReceiptToGuest = true,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        };

        // Each branch sets the kind, a fresh "f"-prefixed public token, localized title and
        // description, and fields numbered f1, f2 and so on. Labels are looked up once in the
        // given language and stored as plain text.
        switch (key)
        {
            case "meter_photo":
                form.Kind = "check";
                form.SecretToken = NewSecretToken("f");
                form.Title = I18n.T(lang, "server.forms.meterReadingDamageReportPhoto");
                form.Description = I18n.T(lang, "server.forms.pleaseEnterCurrentReadingOr");
                form.Fields =
                [
                    new FormFieldDefinition { Id = "f1", Type = "shortText", Label = I18n.T(lang, "server.forms.contractCustomerId"), Placeholder = I18n.T(lang, "server.forms.eGCust2026409"), Required = true },
                    new FormFieldDefinition { Id = "f2", Type = "singleChoice", Label = I18n.T(lang, "server.forms.reportType"), Required = true, Options = [I18n.T(lang, "server.forms.optMeterReadingPowerGasWater"), I18n.T(lang, "server.forms.optShippingDamageClaim"), I18n.T(lang, "server.forms.optDeliveryNoteAcceptance")] },
                    new FormFieldDefinition { Id = "f3", Type = "shortText", Label = I18n.T(lang, "server.forms.measuredValueDescription"), Placeholder = I18n.T(lang, "server.forms.eG14829Kwh"), Required = true },
                    new FormFieldDefinition { Id = "f4", Type = "filePhoto", Label = I18n.T(lang, "server.forms.photoOfMeterDamageSmartphone"), Required = true },
                    new FormFieldDefinition { Id = "f5", Type = "signature", Label = I18n.T(lang, "server.forms.digitalSignatureForConfirmation"), Required = true },
                ];
                break;
            case "sepa_mandate":
                form.Kind = "check";
                form.SecretToken = NewSecretToken("f");
                form.Title = I18n.T(lang, "server.forms.sepaDirectDebitMandateWith");
                form.Description = I18n.T(lang, "server.forms.iAuthorizePayeeToCollect");
                form.Fields =
                [
                    new FormFieldDefinition { Id = "f1", Type = "shortText", Label = I18n.T(lang, "server.forms.accountHolderFullNameCompany"), Required = true },
                    new FormFieldDefinition { Id = "f2", Type = "iban", Label = I18n.T(lang, "server.forms.ibanAutomaticIso13616Mod"), Placeholder = "DE89 3704 0044 0532 0130 00", Required = true },
                    new FormFieldDefinition { Id = "f3", Type = "yesNo", Label = I18n.T(lang, "server.forms.iBindinglyConfirmSepaDirect"), Required = true },
                    new FormFieldDefinition { Id = "f4", Type = "signature", Label = I18n.T(lang, "server.forms.bindingSignatureOfAccountHolder"), Required = true },
                ];
                break;
            case "doc_upload":
                form.Kind = "check";
                form.SecretToken = NewSecretToken("f");
                form.Title = I18n.T(lang, "server.forms.documentEvidenceUploadCheck");
                form.Description = I18n.T(lang, "server.forms.submitRequestedDocumentsOrCertificates");
                form.Fields =
                [
                    new FormFieldDefinition { Id = "f1", Type = "shortText", Label = I18n.T(lang, "server.forms.caseOrReferenceNumber"), Required = false },
                    new FormFieldDefinition { Id = "f2", Type = "filePhoto", Label = I18n.T(lang, "server.forms.uploadDocumentPhotoPdfJpg"), Required = true },
                    new FormFieldDefinition { Id = "f3", Type = "longText", Label = I18n.T(lang, "server.forms.additionalNotesOptional"), Required = false },
                    new FormFieldDefinition { Id = "f4", Type = "signature", Label = I18n.T(lang, "server.forms.signatureAccuracyOfInformation"), Required = true },
                ];
                break;
            case "event_registration":
                form.Kind = "survey";
                form.SecretToken = NewSecretToken("f");
                // Unlike the other templates, registration requires an email address.
                form.RequireEmail = true;
                form.Title = I18n.T(lang, "server.forms.eventWorkshopRegistration");
                form.Description = I18n.T(lang, "server.forms.registerForOurUpcomingEvent");
                form.Fields =
                [
                    new FormFieldDefinition { Id = "f1", Type = "shortText", Label = I18n.T(lang, "server.forms.companyOrganization"), Required = true },
                    new FormFieldDefinition { Id = "f2", Type = "singleChoice", Label = I18n.T(lang, "server.forms.attendanceMode"), Required = true, Options = [I18n.T(lang, "server.forms.optOnSiteInPerson"), I18n.T(lang, "server.forms.optOnlineLivestream"), I18n.T(lang, "server.forms.optRecordingSlidesOnly")] },
                    new FormFieldDefinition { Id = "f3", Type = "multipleChoice", Label = I18n.T(lang, "server.forms.topicsOfInterest"), Required = false, Options = [I18n.T(lang, "server.forms.optNis2CybersecurityCompliance"), I18n.T(lang, "server.forms.optSovereignMailGroupware"), I18n.T(lang, "server.forms.optAutomationRestApiCli"), I18n.T(lang, "server.forms.optMigrationFromExchangeM365")] },
                    new FormFieldDefinition { Id = "f4", Type = "longText", Label = I18n.T(lang, "server.forms.questionsInAdvanceNotes"), Required = false },
                ];
                break;
            case "nps_survey":
                form.Kind = "survey";
                form.SecretToken = NewSecretToken("f");
                // The NPS survey lets respondents stay nameless, unlike the default RequireName of
                // true set above.
                form.RequireName = false;
                form.Title = I18n.T(lang, "server.forms.customerSatisfactionFeedbackNpsSurvey");
                form.Description = I18n.T(lang, "server.forms.howSatisfiedAreYouWith");
                form.Fields =
                [
                    new FormFieldDefinition { Id = "f1", Type = "ratingNps", Label = I18n.T(lang, "server.forms.howLikelyAreYouTo"), Required = true },
                    new FormFieldDefinition { Id = "f2", Type = "singleChoice", Label = I18n.T(lang, "server.forms.whatStoodOutMostPositively"), Required = false, Options = [I18n.T(lang, "server.forms.optFastResponseTime"), I18n.T(lang, "server.forms.optTechnicalExpertise"), I18n.T(lang, "server.forms.optSimpleDigitalWorkflow"), I18n.T(lang, "server.forms.optValueForMoney")] },
                    new FormFieldDefinition { Id = "f3", Type = "longText", Label = I18n.T(lang, "server.forms.howCanWeImproveFurther"), Required = false },
                ];
                break;
            // The default branch also handles null, empty and unknown keys, so every call returns
            // a usable check form.
            default: // order_signature
                form.Kind = "check";
                form.SecretToken = NewSecretToken("f");
                form.RequireEmail = true;
                form.Title = I18n.T(lang, "server.forms.orderQuoteApprovalWithSignature");
                form.Description = I18n.T(lang, "server.forms.pleaseVerifyDetailsBelowAnd");
                form.Fields =
                [
                    new FormFieldDefinition { Id = "f1", Type = "shortText", Label = I18n.T(lang, "server.forms.quoteOrderNumber"), Placeholder = I18n.T(lang, "server.forms.eGQuo20261042"), Required = true },
                    new FormFieldDefinition { Id = "f2", Type = "yesNo", Label = I18n.T(lang, "server.forms.iAcceptQuoteAccordingTo"), Required = true },
                    new FormFieldDefinition { Id = "f3", Type = "dateTime", Label = I18n.T(lang, "server.forms.preferredExecutionDeliveryDate"), Required = false },
                    new FormFieldDefinition { Id = "f4", Type = "longText", Label = I18n.T(lang, "server.forms.additionalExecutionNotesOptional"), Required = false },
                    new FormFieldDefinition { Id = "f5", Type = "signature", Label = I18n.T(lang, "server.forms.digitalSignatureOfClient"), Required = true },
                ];
                break;
        }
        return form;
    }

    /// <summary>Creation or full replacement of the authenticated creator's own form definitions. Quota- and account-setting-scoped.</summary>
    public async Task<(FormDefinition? Form, string? ErrorCode, string? Message)> SaveFormAsync(Principal user, string? id, FormUpsertDto req, string lang, CancellationToken ct)
    {
        // The effective policy comes from the caller's own address, which includes its domain and
        // account overrides.
        var eff = EffectiveFor(user.Name);
        if (!eff.Enabled) return (null, "DISABLED_BY_POLICY", I18n.T(lang, "server.forms.formsChecksAreDisabledFor"));

        FormDefinition? form;
        // A form that exists but belongs to someone else gets the same NOT_FOUND as a missing one.
        if (!string.IsNullOrWhiteSpace(id))
        {
            if (!_forms.TryGetValue(id, out var existing) || existing.OwnerId != user.Id)
                return (null, "NOT_FOUND", I18n.T(lang, "server.forms.formNotFound"));
            form = existing;
        }
        else if (!string.IsNullOrWhiteSpace(req.TemplateKey))
        {
            // The quota is checked only when a form is created, from a template or blank; edits of
            // existing forms skip it.
            var used = _forms.Values.Count(f => f.OwnerId == user.Id);
            if (used >= eff.MaxFormsPerUser) return (null, "MAX_FORMS_REACHED", I18n.T(lang, "server.forms.maxFormsReached", eff.MaxFormsPerUser));
            form = CreateTemplateForm(user, req.TemplateKey, lang);
        }
        else
        {
            var used = _forms.Values.Count(f => f.OwnerId == user.Id);
            if (used >= eff.MaxFormsPerUser) return (null, "MAX_FORMS_REACHED", I18n.T(lang, "server.forms.maxFormsReached", eff.MaxFormsPerUser));
            form = new FormDefinition
            {
                Id = "frm-" + Guid.NewGuid().ToString("N")[..10],
                OwnerId = user.Id,
                OwnerEmail = user.Name,
                OwnerDisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Name : user.DisplayName,
                SecretToken = NewSecretToken("f"),
                Kind = "check",
                CreatedAtUtc = DateTimeOffset.UtcNow
            };
        }

        // A null title keeps the stored one; a given title is cut to one line of 160 characters. A
        // blank form with no title in the request ends here with INVALID_TITLE.
        var title = req.Title != null ? CleanSingleLine(req.Title, 160) : form.Title;
        if (string.IsNullOrWhiteSpace(title)) return (null, "INVALID_TITLE", I18n.T(lang, "server.forms.pleaseEnterTitle"));

        // Only "survey" and "check" are accepted; any other value keeps the form's current kind.
        var kind = req.Kind is "survey" or "check" ? req.Kind : form.Kind;
        // The policy is checked against the kind the form would have after the change, so
        // switching an existing form to a disabled kind is refused.
        if (kind == "survey" && !eff.AllowPublicSurveys) return (null, "SURVEYS_DISABLED", I18n.T(lang, "server.forms.publicSurveysAreDisabledBy"));
        if (kind == "check" && !eff.AllowExternalChecks) return (null, "CHECKS_DISABLED", I18n.T(lang, "server.forms.n11CustomerChecksAre"));
        form.Title = title;
        if (req.Description != null) form.Description = CleanMultiLine(req.Description, 2000);
        form.Kind = kind;

        if (req.Enabled.HasValue) form.Enabled = req.Enabled.Value;
        if (req.RequireName.HasValue) form.RequireName = req.RequireName.Value;
        if (req.RequireEmail.HasValue) form.RequireEmail = req.RequireEmail.Value;
        if (req.AllowMultipleSubmissions.HasValue) form.AllowMultipleSubmissions = req.AllowMultipleSubmissions.Value;
        if (req.DeliverPdfToOwner.HasValue) form.DeliverPdfToOwner = req.DeliverPdfToOwner.Value;
        if (req.SendReceiptToGuest.HasValue) form.SendReceiptToGuest = req.SendReceiptToGuest.Value;
        // Unlike the other members, the expiry is always taken from the request, so leaving it
        // null clears an existing expiry.
        form.ExpiresAtUtc = req.ExpiresAtUtc;

        if (req.Fields is not null)
        {
            var cleanFields = new List<FormFieldDefinition>();
            var seq = 1;
            // At most the first 40 fields are read, and fields whose cleaned label is empty are
            // dropped.
            foreach (var f in req.Fields.Take(40))
            {
                var label = CleanSingleLine(f.Label, 200);
                if (string.IsNullOrWhiteSpace(label)) continue;
                // Generated ids count only the kept fields. Example: if the second of three fields
                // has an empty label, the third gets "f2".
                var fid = string.IsNullOrWhiteSpace(f.Id) ? $"f{seq}" : CleanId(f.Id);
                // Unknown field types become "shortText" instead of being rejected.
                var type = NormalizeFieldType(f.Type);
                cleanFields.Add(new FormFieldDefinition
                {
                    Id = fid,
                    Type = type,
                    Label = label,
                    Placeholder = CleanSingleLine(f.Placeholder, 160),
                    Required = f.Required,
                    Options = (f.Options ?? []).Select(o => CleanSingleLine(o, 120)).Where(o => o.Length > 0).Take(25).ToList(),
                    ShowIfFieldId = string.IsNullOrWhiteSpace(f.ShowIfFieldId) ? null : CleanId(f.ShowIfFieldId),
                    ShowIfEquals = string.IsNullOrWhiteSpace(f.ShowIfEquals) ? null : CleanSingleLine(f.ShowIfEquals, 120),
                });
                seq++;
            }
            // A field list that cleans down to nothing is refused; a null Fields value leaves the
            // stored fields unchanged.
            if (cleanFields.Count == 0) return (null, "EMPTY_FIELDS", I18n.T(lang, "server.forms.formRequiresAtLeastOne"));
            form.Fields = cleanFields;
        }

        form.UpdatedAtUtc = DateTimeOffset.UtcNow;
        // For a new form, this is the point where it enters the map; marking the owner as seeded
        // keeps starter forms from being added later.
        _forms[form.Id] = form;
        _settings.SeededOwnerIds.Add(user.Id);
        await SaveToDiskAsync(ct).ConfigureAwait(false);
        return (form, null, null);
    }

    /// <summary>
    /// Only the owner can delete; a missing or foreign form returns false without saving.
    /// </summary>
    public async Task<bool> DeleteFormAsync(Principal user, string id, CancellationToken ct)
    {
        if (!_forms.TryGetValue(id, out var form) || form.OwnerId != user.Id) return false;
        // Marked as seeded before the removal, so deleting the last form never brings the starters
        // back.
        _settings.SeededOwnerIds.Add(user.Id);
        _forms.TryRemove(id, out _);
        // The form's checks and submissions are removed from the maps together with it, and the
        // single save below writes all of it.
        foreach (var c in _checks.Values.Where(x => x.FormId == id).ToList()) _checks.TryRemove(c.Id, out _);
        foreach (var s in _submissions.Values.Where(x => x.FormId == id).ToList()) _submissions.TryRemove(s.Id, out _);
        await SaveToDiskAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// A null value flips the current state; no owner check is made, so callers are expected to be
    /// administrators.
    /// </summary>
    public async Task<FormDefinition?> AdminToggleFormAsync(string id, bool? enabled, CancellationToken ct)
    {
        if (!_forms.TryGetValue(id, out var form)) return null;
        form.Enabled = enabled ?? !form.Enabled;
        form.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await SaveToDiskAsync(ct).ConfigureAwait(false);
        return form;
    }

    public async Task<bool> AdminDeleteFormAsync(string id, CancellationToken ct)
    {
        // The form must exist in the map; its owner is then marked as seeded like in
        // DeleteFormAsync.
        if (!_forms.TryRemove(id, out var form)) return false;
        _settings.SeededOwnerIds.Add(form.OwnerId);
        foreach (var c in _checks.Values.Where(x => x.FormId == id).ToList()) _checks.TryRemove(c.Id, out _);
        foreach (var s in _submissions.Values.Where(x => x.FormId == id).ToList()) _submissions.TryRemove(s.Id, out _);
        await SaveToDiskAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Creates an authenticated targeted check dispatch and optionally emails the customer an invitation link.</summary>
    public async Task<(FormCheckDispatch? Check, string? InviteUrl, string? ErrorCode, string? Message)> DispatchCheckAsync(
        Principal user,
        string formId,
        FormDispatchCheckDto req,
        string baseUrl,
        string lang,
        CancellationToken ct)
    {
        // Both the forms switch and the external-check switch of the sender's effective policy
        // must be on.
        var eff = EffectiveFor(user.Name);
        if (!eff.Enabled || !eff.AllowExternalChecks) return (null, null, "DISABLED_BY_POLICY", I18n.T(lang, "server.forms.n11CheckDispatchIs"));
        if (!_forms.TryGetValue(formId, out var form) || form.OwnerId != user.Id) return (null, null, "NOT_FOUND", I18n.T(lang, "server.forms.formNotFoundShort"));

        // The recipient is lowercased and cut to 200 characters; the only format check is that it
        // contains '@'.
        var recipient = CleanSingleLine(req.RecipientEmail, 200).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(recipient) || !recipient.Contains('@')) return (null, null, "INVALID_EMAIL", I18n.T(lang, "server.forms.pleaseEnterValidRecipientEmail"));

        // Check ids use "chk-" plus 10 hex digits, and their public tokens use the "c" prefix,
        // while form tokens use "f".
        var check = new FormCheckDispatch
        {
            Id = "chk-" + Guid.NewGuid().ToString("N")[..10],
            FormId = form.Id,
            OwnerId = user.Id,
            SecretToken = NewSecretToken("c"),
            RecipientEmail = recipient,
            RecipientName = CleanSingleLine(req.RecipientName, 120),
            CustomNote = CleanMultiLine(req.CustomNote, 1500),
            PrefilledValues = req.PrefilledValues ?? new(),
            Status = "sent",
            SentAtUtc = DateTimeOffset.UtcNow,
        };
        _checks[check.Id] = check;
        // The check is saved before any mail goes out, so a mail failure still leaves a working
        // link.
        await SaveToDiskAsync(ct).ConfigureAwait(false);

        // The invite link is the base URL without its trailing slash, plus "/forms/" and the
        // token.
        var url = baseUrl.TrimEnd('/') + "/forms/" + check.SecretToken;
        if (req.SendEmailNow)
        {
            // Mail errors are caught and logged inside SendCheckInvitationEmailAsync, so the
            // dispatch still returns the check and its URL.
            await SendCheckInvitationEmailAsync(user, form, check, url, lang, ct).ConfigureAwait(false);
        }
        return (check, url, null, null);
    }

    /// <summary>Resolves a public secret token to the underlying form, whether it is a survey or a targeted check.</summary>
    public (FormDefinition? Form, FormCheckDispatch? Check) ResolveBySecretToken(string token)
    {
        // Both maps are scanned linearly with an ordinal, case-sensitive match on the trimmed
        // token.
        if (string.IsNullOrWhiteSpace(token)) return (null, null);
        var t = token.Trim();
        var check = _checks.Values.FirstOrDefault(c => string.Equals(c.SecretToken, t, StringComparison.Ordinal));
        // A check token wins over a form token. A check whose form no longer exists falls through
        // to the form scan, which compares the same token against form tokens instead.
        if (check != null && _forms.TryGetValue(check.FormId, out var f1)) return (f1, check);
        var form = _forms.Values.FirstOrDefault(f => string.Equals(f.SecretToken, t, StringComparison.Ordinal));
        return (form, null);
    }

    /// <summary>
    /// Moves a check only from "sent" to "opened"; repeated opens and completed checks are left
    /// alone and cause no save.
    /// </summary>
    public async Task MarkCheckOpenedAsync(string token, CancellationToken ct)
    {
        var (_, check) = ResolveBySecretToken(token);
        if (check is null || check.Status != "sent") return;
        check.Status = "opened";
        check.OpenedAtUtc = DateTimeOffset.UtcNow;
        await SaveToDiskAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Stages an anonymous multi-attachment upload under a randomized, non-enumerable identifier for one submit only.</summary>
    public async Task<(FormUploadedFileMeta? Meta, string? ErrorCode, string? Message)> SavePublicUploadAsync(
        string token,
        string fieldId,
        string fileName,
        string? contentType,
        Stream content,
        string lang,
        CancellationToken ct)
    {
        // Refusals come in a fixed order: form missing or disabled, uploads off for the owner's
        // effective policy, check already completed, form expired. A request failing several of
        // these gets the first matching code.
        var (form, dispatch) = ResolveBySecretToken(token);
        if (form is null || !form.Enabled) return (null, "NOT_FOUND", I18n.T(lang, "server.forms.formIsNotActive"));
        var pol = EffectiveFor(form.OwnerEmail);
        if (!pol.Enabled || !pol.AllowFileUploads) return (null, "UPLOADS_DISABLED", I18n.T(lang, "server.forms.fileUploadsAreDisabled"));
        if (dispatch != null && dispatch.Status == "completed") return (null, "ALREADY_COMPLETED", I18n.T(lang, "server.forms.thisCheckHasAlreadyBeen"));
        if (form.ExpiresAtUtc.HasValue && form.ExpiresAtUtc < DateTimeOffset.UtcNow) return (null, "EXPIRED", I18n.T(lang, "server.forms.thisFormHasExpired"));

        var cleanFieldId = CleanId(fieldId);
        // The field id must name a filePhoto field of this form; ids of other field types are
        // refused too.
        if (string.IsNullOrEmpty(cleanFieldId) || form.Fields.All(f => f.Type != "filePhoto" || !string.Equals(f.Id, cleanFieldId, StringComparison.Ordinal)))
            return (null, "INVALID_FIELD", I18n.T(lang, "server.forms.thisFormHasNoMatching"));

        var tokenKey = token.Trim();
        // Expired staged uploads are purged before counting, so abandoned uploads older than an
        // hour do not use up the per-token or total caps.
        PurgeExpiredStagedUploads();
        var pendingForToken = _stagedUploads.Values.Count(u => string.Equals(u.StagedForToken, tokenKey, StringComparison.Ordinal));
        if (pendingForToken >= MaxStagedUploadsPerToken || _stagedUploads.Count >= MaxStagedUploadsTotal)
            return (null, "TOO_MANY_UPLOADS", I18n.T(lang, "server.forms.tooManyPendingUploadsPlease"));

        // The per-file limit is clamped again to 1..50 MB. Example: a 15 MB policy gives 15 × 1024
        // × 1024 = 15,728,640 bytes.
        var maxBytes = Math.Clamp(pol.MaxUploadFileMb, 1, 50) * 1024L * 1024L;
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // Reads in 80 KiB chunks into memory; the whole file is held in memory before anything is
        // written to disk.
        while ((read = await content.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before each chunk is appended, so reading stops at the first
            // chunk that would exceed it and nothing reaches the disk.
            if (ms.Length + read > maxBytes)
                return (null, "FILE_TOO_LARGE", I18n.T(lang, "server.forms.fileExceedsMaximumSizeOf", pol.MaxUploadFileMb));
            ms.Write(buffer, 0, read);
        }
        // An empty upload is refused too, under the same code and message as an oversized one.
        if (ms.Length == 0) return (null, "FILE_TOO_LARGE", I18n.T(lang, "server.forms.fileExceedsMaximumSizeOf", pol.MaxUploadFileMb));
        var data = ms.ToArray();
        // The lowercase hex SHA-256 of the bytes goes into the submission's canonical text and the
        // PDF, tying each file to the seal.
        var hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        // Upload ids use "upl-" plus 12 hex digits; only the ids given back by this method can be
        // attached later.
        var uploadId = "upl-" + Guid.NewGuid().ToString("N")[..12];
        // The stored name is the upload id plus the lowercased extension when it is at most 10
        // characters of letters, digits and dots; anything else becomes ".bin". Example:
        // "scan.JPG" is stored as ".jpg", "a.ph~p" as ".bin".
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        if (ext.Length > 10 || ext.Any(c => !char.IsLetterOrDigit(c) && c != '.'))
            ext = ".bin";
        var storedFileName = uploadId + ext;
        // The file is written before its metadata is registered; if writing fails, no staged entry
        // refers to it.
        await File.WriteAllBytesAsync(Path.Combine(_uploadsDir, storedFileName), data, ct).ConfigureAwait(false);

        var meta = new FormUploadedFileMeta
        {
            UploadId = uploadId,
            FieldId = cleanFieldId,
            FileName = CleanSingleLine(Path.GetFileName(fileName ?? "upload.bin"), 140),
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : CleanSingleLine(contentType, 80),
            SizeBytes = data.Length,
            Sha256Hex = hash,
            StoredFileName = storedFileName,
            StagedForToken = tokenKey,
            StagedAtUtc = DateTimeOffset.UtcNow,
        };
        // Registered only in memory under its id, tied to the trimmed token it was uploaded for.
        _stagedUploads[uploadId] = meta;
        return (meta, null, null);
    }

    /// <summary>
    /// Removes staged upload bytes/metadata older than <see cref="StagedUploadLifetime"/> that were not attached
    /// to a submission, so abandoned checks (or unexpected upload ids) cannot accumulate on disk.
    /// </summary>
    public int PurgeExpiredStagedUploads()
    {
        // Anything staged more than one hour before the injectable clock's now is removed, map
        // entry and file alike.
        var cutoff = UtcNow() - StagedUploadLifetime;
        var removed = 0;
        foreach (var kv in _stagedUploads)
        {
            if (kv.Value.StagedAtUtc >= cutoff) continue;
            // Only the caller that wins the removal deletes the file, so a submit that attaches
            // the same upload at once and this purge cannot both act on it.
            if (!_stagedUploads.TryRemove(kv.Key, out var staged)) continue;
            DeleteUploadFile(staged.StoredFileName);
            removed++;
        }
        return removed;
    }

    /// <summary>Current size of the in-memory staged-upload map.</summary>
    public int StagedUploadCount => _stagedUploads.Count;

    private void DeleteUploadFile(string storedFileName)
    {
        try
        {
            // Names that contain any directory part, where the file name differs from the whole
            // string, are ignored, so only files directly inside the uploads folder can be
            // deleted.
            if (string.IsNullOrWhiteSpace(storedFileName) || storedFileName != Path.GetFileName(storedFileName)) return;
            var path = Path.Combine(_uploadsDir, storedFileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failed deletes are only logged at debug level; the file stays until a later sweep.
            _logger.LogDebug(ex, "Could not delete staged form upload {File}.", storedFileName);
        }
    }

    /// <summary>
    /// Best-effort startup sweep: delete any file in the uploads directory that is neither referenced by a stored
    /// submission nor recently staged (e.g. left behind by a process crash between stage and attach).
    /// </summary>
    private void PurgeOrphanUploadFiles()
    {
        try
        {
            // Every file named by a stored submission is kept; names are compared ignoring case.
            var referenced = new HashSet<string>(_submissions.Values.SelectMany(s => s.UploadedFiles).Select(u => u.StoredFileName), StringComparer.OrdinalIgnoreCase);
            // Unreferenced files are deleted only when their last write is over an hour old, the
            // same lifetime as staged uploads, so files staged shortly before startup survive.
            var cutoff = DateTime.UtcNow - StagedUploadLifetime;
            foreach (var path in Directory.EnumerateFiles(_uploadsDir))
            {
                var name = Path.GetFileName(path);
                // Referenced files are skipped before their timestamp is checked, so attached
                // uploads are never removed here whatever their age.
                if (referenced.Contains(name)) continue;
                if (File.GetLastWriteTimeUtc(path) >= cutoff) continue;
                DeleteUploadFile(name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not sweep orphan form uploads in {Dir}.", _uploadsDir);
        }
    }

    /// <summary>
    /// Bounds the anonymous, multipoint signature vector client-side payload to a hard cap of 100 strokes and 6000 total points overall.
    /// </summary>
    private static List<List<double[]>>? SanitizeSignatureStrokes(List<List<double[]>>? strokes)
    {
        // Null or empty stroke data yields null, which RenderSubmissionPdf treats as "no strokes"
        // and draws the text label instead.
        if (strokes is null || strokes.Count == 0) return null;
        const int maxStrokes = 100;
        const int maxPointsTotal = 6000;

        var cleaned = new List<List<double[]>>();
        var totalCount = 0;
        foreach (var rawStroke in strokes)
        {
            // Stops adding strokes after 100 kept strokes or 6000 kept points, whichever comes
            // first; later strokes are dropped.
            if (cleaned.Count >= maxStrokes) break;
            if (totalCount >= maxPointsTotal) break;
            if (rawStroke is null) continue;

            var strokeValid = new List<double[]>();
            foreach (var point in rawStroke)
            {
                if (totalCount >= maxPointsTotal) break;
                // Points with fewer than two values, or with NaN or infinite coordinates, are
                // skipped instead of failing the submission.
                if (point is null || point.Length < 2) continue;
                if (!double.IsFinite(point[0]) || !double.IsFinite(point[1])) continue;

                // Coordinates are clamped to 0..1 and rounded to four places. Example: (1.7, -0.2)
                // becomes (1, 0), and 0.123456 becomes 0.1235.
                strokeValid.Add(new[]
                {
                    Math.Round(Math.Clamp(point[0], 0.0, 1.0), 4),
                    Math.Round(Math.Clamp(point[1], 0.0, 1.0), 4)
                });
                totalCount++;
            }

            // Strokes with no valid point left are dropped, and a result with no strokes returns
            // null.
            if (strokeValid.Count > 0)
                cleaned.Add(strokeValid);
        }
        return cleaned.Count > 0 ? cleaned : null;
    }

    /// <summary>
    /// Anonymous respondent submission. Validates structure, enforces caps, hashes uploaded photos/PDFs,
    /// guards IBAN MOD-97 correctness, and seals the receipt via canonical SHA-256 plus an HMAC-SHA256 keyed by
    /// a key derived from the server secret. When check-dispatch bound, transitions status to completed.
    /// </summary>
    public async Task<(FormSubmission? Submission, string? ErrorCode, string? Message)> SubmitPublicAsync(
        string token,
        FormPublicSubmitDto req,
        string clientIp,
        string? userAgent,
        string baseUrl,
        string lang,
        CancellationToken ct)
    {
        // Refusals come in order: unknown or disabled form, forms disabled for the owner, expired
        // form, completed check. The policy checked is the form owner's, not the respondent's.
        var (form, check) = ResolveBySecretToken(token);
        if (form is null || !form.Enabled) return (null, "NOT_FOUND", I18n.T(lang, "server.forms.thisFormIsNoLonger"));

        var pol = EffectiveFor(form.OwnerEmail);
        if (!pol.Enabled) return (null, "DISABLED", I18n.T(lang, "server.forms.formsAreDisabledOnThis"));
        if (form.ExpiresAtUtc.HasValue && form.ExpiresAtUtc < DateTimeOffset.UtcNow) return (null, "EXPIRED", I18n.T(lang, "server.forms.thisFormHasExpired"));
        if (check != null && check.Status == "completed") return (null, "ALREADY_COMPLETED", I18n.T(lang, "server.forms.thisCheckHasAlreadyBeen"));

        // Values typed by the respondent win; for a check link, the dispatch's recipient name and
        // address fill in when the request leaves them null.
        var respondentName = CleanSingleLine(req.RespondentName ?? check?.RecipientName, 140);
        var respEmail = CleanSingleLine(req.RespondentEmail ?? check?.RecipientEmail, 180);

        if (form.RequireName && string.IsNullOrWhiteSpace(respondentName))
            return (null, "NAME_REQUIRED", I18n.T(lang, "server.forms.pleaseEnterYourName"));
        if (form.RequireEmail && (string.IsNullOrWhiteSpace(respEmail) || !respEmail.Contains('@')))
            return (null, "EMAIL_REQUIRED", I18n.T(lang, "server.forms.pleaseEnterYourEmailAddress"));

        // Hard abuse caps per form regardless of dedup semantics.
        var now = UtcNow();
        // One pass counts this form's stored submissions and those newer than 24 hours before the
        // clock's now. Example: 500 in the last day refuses further submits even with only 600
        // stored in total.
        var totalForForm = 0; var todayForForm = 0;
        foreach (var sub in _submissions.Values)
        {
            if (!string.Equals(sub.FormId, form.Id, StringComparison.Ordinal)) continue;
            totalForForm++;
            if (sub.SubmittedAtUtc > now.AddDays(-1)) todayForForm++;
        }
        if (totalForForm >= MaxStoredSubmissionsPerForm || todayForForm >= MaxSubmissionsPerFormPerDay)
            return (null, "SUBMISSION_LIMIT", I18n.T(lang, "server.forms.thisFormIsNotAccepting"));

        // Dedup policy: non-multiple surveys reject repeat fillers by email (or by client IP when no email is given).
        if (!form.AllowMultipleSubmissions && check is null)
        {
            // Runs only for surveys that forbid repeats, never for check links. A repeat is
            // matched by email ignoring case, or by exact client IP when the respondent gives no
            // email.
            var dup = _submissions.Values.Any(s =>
                string.Equals(s.FormId, form.Id, StringComparison.Ordinal) &&
                ((!string.IsNullOrWhiteSpace(respEmail) && string.Equals(s.RespondentEmail, respEmail, StringComparison.OrdinalIgnoreCase)) ||
                 (string.IsNullOrWhiteSpace(respEmail) && !string.IsNullOrWhiteSpace(clientIp) && string.Equals(s.ClientIp, clientIp, StringComparison.Ordinal))));
            if (dup) return (null, "ALREADY_SUBMITTED", I18n.T(lang, "server.forms.youHaveAlreadySubmittedThis"));
        }

        // The data URL is measured before any field work, so an oversized signature is refused
        // without further processing.
        if (!string.IsNullOrEmpty(req.SignatureDataUrl) && req.SignatureDataUrl.Length > MaxSignatureDataUrlChars)
            return (null, "SIGNATURE_TOO_LARGE", I18n.T(lang, "server.forms.signatureIsTooLargePlease"));

        // The raw answers are kept for IsFieldVisible, which compares against uncleaned values;
        // the cleaned values go into cleanAnswers.
        var answers = req.Answers ?? new();
        var cleanAnswers = new Dictionary<string, string>(StringComparer.Ordinal);
        // Purged first, so upload ids older than an hour are no longer found below.
        PurgeExpiredStagedUploads();
        var tokenKey = token.Trim();
        var usedUploadIds = new List<FormUploadedFileMeta>();
        if (req.UploadIds is not null)
        {
            foreach (var uploadId in req.UploadIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).Take(MaxUploadsPerSubmission))
            {
                // Ids staged under a different token, or unknown ids, are skipped without an
                // error, so one token's uploads cannot be attached through another.
                if (_stagedUploads.TryGetValue(uploadId, out var staged) && string.Equals(staged.StagedForToken, tokenKey, StringComparison.Ordinal))
                    usedUploadIds.Add(staged);
            }
        }
        var uploadedList = new List<FormUploadedFileMeta>();
        string? signatureDataUrl = null;
        // The name shown for the signature falls back to the respondent name when no printed name
        // is sent.
        var printedName = CleanSingleLine(req.SignaturePrintedName ?? respondentName, 140);

        foreach (var field in form.Fields)
        {
            // Fields hidden by their condition are neither checked nor recorded, so a required
            // field that is hidden never blocks a submit.
            if (!IsFieldVisible(field, answers)) continue;
            answers.TryGetValue(field.Id, out var rawValue);
            // Each answer is trimmed, line endings made uniform, and cut to 4000 characters.
            var value = CleanMultiLine(rawValue, 4000);

            if (field.Type == "signature")
            {
                // The top-level signature in the request wins over a signature given as the
                // field's answer.
                var sig = !string.IsNullOrWhiteSpace(req.SignatureDataUrl) ? req.SignatureDataUrl : value;
                if (field.Required)
                {
                    // A required signature must be a PNG data URL; any other data URL, or none, is
                    // refused with the field label in the message.
                    if (string.IsNullOrWhiteSpace(sig) || !sig.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
                        return (null, "SIGNATURE_REQUIRED", I18n.T(lang, "server.forms.pleaseProvideYourSignatureIn", field.Label));
                }
                if (!string.IsNullOrWhiteSpace(sig) && sig.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
                {
                    signatureDataUrl = sig;
                    // Only the signature image is kept, in signatureDataUrl; the answer stored for
                    // the field is a localized "signed as" text with the printed name. With
                    // several signature fields, the last matching one is kept.
                    cleanAnswers[field.Id] = I18n.T(lang, "server.forms.signedAs", printedName);
                }
            }
            else if (field.Type == "filePhoto")
            {
                // Uploads are matched to this field by the field id they were staged for; the
                // Contains check keeps a file from being listed twice.
                var uploadsForField = usedUploadIds.Where(u => u.FieldId == field.Id).ToList();
                uploadedList.AddRange(uploadsForField.Where(u => !uploadedList.Contains(u)));
                // A required photo field is satisfied by either a matching upload or a non-blank
                // text answer.
                if (field.Required && uploadsForField.Count == 0 && string.IsNullOrWhiteSpace(value))
                    return (null, "FILE_REQUIRED", I18n.T(lang, "server.forms.pleaseUploadFilePhotoFor", field.Label));
                // The answer lists each file name with the first 12 hex digits of its SHA-256,
                // while the full digest goes into the canonical text below.
                cleanAnswers[field.Id] = uploadsForField.Count > 0
                    ? string.Join(", ", uploadsForField.Select(f => f.FileName + " (SHA-256: " + f.Sha256Hex[..12] + "...)"))
                    : value;
            }
            else
            {
                if (field.Required && string.IsNullOrWhiteSpace(value))
                    return (null, "FIELD_REQUIRED", I18n.T(lang, "server.forms.pleaseCompleteRequiredFieldLabel", field.Label));
                // Valid IBANs are stored in groups of four, formatted from the normalized value
                // that ValidateIbanMod97 returns; blank IBANs on optional fields are stored as
                // they are.
                if (field.Type == "iban" && !string.IsNullOrWhiteSpace(value))
                {
                    if (!ValidateIbanMod97(value, out var normalizedIban))
                        return (null, "INVALID_IBAN", I18n.T(lang, "server.forms.enteredIbanFailedIso13616"));
                    value = FormatIban(normalizedIban);
                }
                cleanAnswers[field.Id] = value;
            }
        }

        // Submission ids use "sub-" plus 10 hex digits; the id and timestamp are fixed here
        // because both go into the sealed text.
        var subId = "sub-" + Guid.NewGuid().ToString("N")[..10];
        var submittedAt = DateTimeOffset.UtcNow;

        var sb = new StringBuilder();
        // The canonical text starts with one header line of form, submission, time in round-trip
        // "O" format, IP, name and email. Answers follow sorted by field id, then files sorted by
        // upload id, then the SHA-256 of the signature data URL, so the same data always gives the
        // same bytes.
        sb.AppendLine($"formId={form.Id}|title={form.Title}|subId={subId}|utc={submittedAt:O}|ip={clientIp}|name={respondentName}|email={respEmail}");
        foreach (var kvp in cleanAnswers.OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.AppendLine($"ans:{kvp.Key}={kvp.Value}");
        foreach (var up in uploadedList.OrderBy(u => u.UploadId, StringComparer.Ordinal))
            sb.AppendLine($"file:{up.FileName}:{up.Sha256Hex}");
        if (!string.IsNullOrEmpty(signatureDataUrl))
            sb.AppendLine($"sigSha256={Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signatureDataUrl))).ToLowerInvariant()}");

        var canonBytes = Encoding.UTF8.GetBytes(sb.ToString());
        // Lowercase hex SHA-256 of the canonical bytes; the PDF and the mails print this digest.
        var canon = Convert.ToHexString(SHA256.HashData(canonBytes)).ToLowerInvariant();
        // The HMAC key is derived from the server keyring under a fixed label, so only this server
        // can reproduce the seal over the same canonical bytes.
        var hmacKey = await _keyring.DeriveKeyAsync("forms-submission-seal", ct).ConfigureAwait(false);
        var hmac = Convert.ToHexString(HMACSHA256.HashData(hmacKey, canonBytes)).ToLowerInvariant();

        // Stroke data is kept only when a PNG signature was accepted, and then only after
        // SanitizeSignatureStrokes.
        var submission = new FormSubmission
        {
            Id = subId,
            FormId = form.Id,
            OwnerId = form.OwnerId,
            CheckDispatchId = check?.Id,
            RespondentName = respondentName,
            RespondentEmail = respEmail,
            SubmittedAtUtc = submittedAt,
            ClientIp = clientIp,
            UserAgent = CleanSingleLine(userAgent, 220),
            Answers = cleanAnswers,
            SignatureDataUrl = signatureDataUrl,
            SignaturePrintedName = printedName,
            SignatureStrokes = (signatureDataUrl != null) ? SanitizeSignatureStrokes(req.SignatureStrokes) : null,
            UploadedFiles = uploadedList,
            CanonicalSha256Hex = canon,
            ServerHmacHex = hmac,
        };

        _submissions[submission.Id] = submission;
        // Attached uploads leave the staged map without deleting their files, so the hourly purge
        // can no longer remove bytes the submission refers to.
        foreach (var uf in uploadedList) _stagedUploads.TryRemove(uf.UploadId, out _);
        // Uploads that matched the token but no visible photo field are discarded together with
        // their files.
        foreach (var u in usedUploadIds.Where(u => !uploadedList.Contains(u)))
        {
            if (_stagedUploads.TryRemove(u.UploadId, out var unused))
                DeleteUploadFile(unused.StoredFileName);
        }

        // The check is marked completed before the save, so later uploads or submits with this
        // token fail with ALREADY_COMPLETED.
        if (check != null)
        {
            check.Status = "completed";
            check.CompletedAtUtc = submittedAt;
            check.SubmissionId = submission.Id;
        }

        // Saved before any mail goes out, so a mail failure never loses the stored submission.
        await SaveToDiskAsync(ct).ConfigureAwait(false);

        var guestReceiptTo = form.SendReceiptToGuest ? GuestReceiptRecipient(check) : null;
        // Mail goes out only when the owner's effective policy allows PDF receipts and there is at
        // least one recipient: the owner, when the form asks for it, or a guest address.
        if (pol.DeliverPdfReceiptToMailbox && (form.DeliverPdfToOwner || guestReceiptTo != null))
        {
            await DeliverSubmissionEmailsWithPdfAsync(form, submission, guestReceiptTo, baseUrl, lang, ct).ConfigureAwait(false);
        }

        return (submission, null, null);
    }

    /// <summary>
    /// Builds the receipt as lines of text, bold flag and font size, then lays them out on pages in
    /// RenderSubmissionPdf. The language is first mapped by PdfLanguage, so labels and page text
    /// use the same language.
    /// </summary>
    public byte[] GenerateReceiptPdf(FormDefinition form, FormSubmission sub, string lang)
    {
        lang = ConversationPdfGenerator.PdfLanguage(lang);
        var lines = new List<(string Text, bool Bold, int Size)>();
        lines.Add((I18n.T(lang, "server.forms.evribexFormsChecksForensicSubmission"), true, 11));
        lines.Add((I18n.T(lang, "server.forms.cryptographicallySealedFormCheckEvidence"), false, 8));
        // Dividers are 94 characters, the width of a line at this monospaced size.
        lines.Add((new string('=', 94), false, 8));
        lines.Add(("", false, 6));
        lines.Add((I18n.T(lang, "server.forms.n1FormSubmissionMetadata"), true, 9));
        lines.Add((new string('-', 94), false, 8));
        lines.Add((PdfLabel(lang, "server.forms.pdfFormTitle") + ": " + form.Title, true, 8));
        lines.Add(($"{PdfLabel(lang, "server.forms.pdfFormIdMode")}: {form.Id} ({(form.Kind == "check" ? I18n.T(lang, "server.forms.modeCheck") : I18n.T(lang, "server.forms.modeSurvey"))})", false, 8));
        lines.Add((PdfLabel(lang, "server.forms.pdfSubmissionId") + ": " + sub.Id, false, 8));
        lines.Add(($"{PdfLabel(lang, "server.forms.pdfOwnerMailbox")}: {form.OwnerDisplayName} <{form.OwnerEmail}>", false, 8));
        lines.Add(($"{PdfLabel(lang, "server.forms.pdfRespondentClient")}: {(string.IsNullOrWhiteSpace(sub.RespondentName) ? "-" : sub.RespondentName)} {(string.IsNullOrWhiteSpace(sub.RespondentEmail) ? "" : "<" + sub.RespondentEmail + ">")}", false, 8));
        lines.Add(($"{PdfLabel(lang, "server.forms.pdfSubmittedAtUtc")}: {sub.SubmittedAtUtc:yyyy-MM-dd HH:mm:ss 'UTC'}", false, 8));
        lines.Add(($"{PdfLabel(lang, "server.forms.pdfClientIpAgent")}: {sub.ClientIp} · {sub.UserAgent}", false, 8));
        lines.Add(("Canonical SHA-256   : " + sub.CanonicalSha256Hex, true, 8));
        lines.Add(("Server HMAC-SHA256  : " + sub.ServerHmacHex, false, 8));
        lines.Add(("", false, 6));
        lines.Add((I18n.T(lang, "server.forms.n2RecordedAnswersFields"), true, 9));
        lines.Add((new string('-', 94), false, 8));
        // Fields are listed in the form's own order, and only those with a recorded answer; fields
        // hidden at submit time have none and are left out.
        foreach (var f in form.Fields)
        {
            if (!sub.Answers.TryGetValue(f.Id, out var answer)) continue;
            lines.Add(("* " + f.Label + ":", true, 8));
            // Answers are wrapped to 88 columns and indented by four spaces, so wrapped lines stay
            // within the 94-character dividers.
            foreach (var part in WrapText(string.IsNullOrWhiteSpace(answer) ? "-" : answer, 88))
                lines.Add(("    " + part, false, 8));
        }
        lines.Add(("", false, 6));
        if (sub.UploadedFiles.Count > 0)
        {
            lines.Add((I18n.T(lang, "server.forms.n3UploadedPhotosDocuments", sub.UploadedFiles.Count), true, 9));
            lines.Add((new string('-', 94), false, 8));
            foreach (var f in sub.UploadedFiles)
            {
                lines.Add(($"* {f.FileName} ({f.ContentType}, {f.SizeBytes:N0} Bytes)", true, 8));
                lines.Add(("  SHA-256: " + f.Sha256Hex, false, 8));
            }
            lines.Add(("", false, 6));
        }
        if (!string.IsNullOrWhiteSpace(sub.SignatureDataUrl))
        {
            // The digest is computed the same way as the sigSha256 line of the canonical text, so
            // the printed value can be compared with the seal's input.
            var sigHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sub.SignatureDataUrl))).ToLowerInvariant();
            lines.Add((I18n.T(lang, "server.forms.n4DigitalSignatureTouchStylus"), true, 9));
            lines.Add((new string('-', 94), false, 8));
            lines.Add((PdfLabel(lang, "server.forms.pdfSignedBy") + ": " + (string.IsNullOrWhiteSpace(sub.SignaturePrintedName) ? sub.RespondentName : sub.SignaturePrintedName), true, 8));
            lines.Add(("PNG SHA-256 Digest  : " + sigHash, false, 8));
        }

        return RenderSubmissionPdf(lines, sub, lang);
    }

    /// <summary>
    /// One hour: both the staged-upload purge and the startup sweep use this lifetime.
    /// </summary>
    public static readonly TimeSpan StagedUploadLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Labels are padded to 20 characters so the colons line up in the monospaced font.
    /// </summary>
    private static string PdfLabel(string lang, string key) => I18n.T(lang, key).PadRight(20);

    /// <summary>
    /// The localized name depends on the submission id and ends in ".pdf"; the same name is used
    /// for the mail attachment.
    /// </summary>
    public static string ReceiptFileName(string lang, string submissionId) =>
        I18n.T(ConversationPdfGenerator.PdfLanguage(lang), "server.forms.receiptFileName", submissionId) + ".pdf";

    /// <summary>
    /// Writes a minimal PDF by hand: text lines are laid out top-down on A4 pages of 595 × 842
    /// points, a signature box is drawn after the last line, a footer is added per page, and the
    /// objects are then written with a cross-reference table.
    /// </summary>
    private static byte[] RenderSubmissionPdf(List<(string Text, bool Bold, int Size)> lines, FormSubmission sub, string lang)
    {
        var pageStreams = new List<string>();
        var currentStream = new StringBuilder();
        // Overwritten by StartNewPage before any text is placed, so every page starts writing at
        // 792.
        var y = 796;
        const int pageHeight = 842;
        const int margin = 38;

        // Each page opens with a blue bar 519 points wide (595 minus two 38-point margins) and 2
        // points high at y 808, then switches the fill color back to black.
        void StartNewPage()
        {
            currentStream.Clear();
            currentStream.AppendLine("0.145 0.388 0.690 rg");
            currentStream.AppendLine($"{margin} 808 {595 - margin * 2} 2 re f");
            currentStream.AppendLine("0 0 0 rg");
            y = 792;
        }

        void WriteAscii(string s, MemoryStream ms)
        {
            ms.Write(Encoding.ASCII.GetBytes(s));
        }

        // Assigned after the pages are known; BeginObj is called only after that assignment.
        long[] offsets;
        // Records the byte position of each object as it is written, which the xref table needs
        // later.
        void BeginObj(int id, MemoryStream ms)
        {
            offsets[id] = ms.Position;
            WriteAscii($"{id} 0 obj\n", ms);
        }

        void EndObj(MemoryStream ms)
        {
            WriteAscii("endobj\n", ms);
        }

        StartNewPage();
        foreach (var (text, bold, size) in lines)
        {
            // Lines of size 10 or larger take 14 points, smaller ones 11.
            var lineH = size >= 10 ? 14 : 11;
            // A new page starts when the next line would fall below 140. Example: at y 150 an
            // 11-point line would reach 139, so it moves to the top of the next page.
            if (y - lineH < 140)
            {
                pageStreams.Add(currentStream.ToString());
                StartNewPage();
            }
            // Empty text writes nothing but still moves down one line, giving the blank spacer
            // lines.
            if (!string.IsNullOrEmpty(text))
            {
                var font = bold ? "/F2" : "/F1";
                var esc = EscapePdfWinAnsi(text);
                currentStream.AppendLine($"BT {font} {size} Tf {margin} {y} Td ({esc}) Tj ET");
            }
            y -= lineH;
        }

        // Signature box drawn at the end of the last page.
        if (!string.IsNullOrWhiteSpace(sub.SignatureDataUrl))
        {
            const int sigHeight = 74;
            const int sigWidth = 260;
            var sigX = margin;
            // The 74-point box goes 10 points below the last line, but never below 54, which keeps
            // it above the footer at 28. Example: at y 300 the box starts at 216.
            var sigY = Math.Max(54, y - sigHeight - 10);
            currentStream.AppendLine($"0.82 0.85 0.90 RG 0.8 w");
            currentStream.AppendLine($"{sigX} {sigY} {sigWidth} {sigHeight} re S");
            // With stroke data, each stroke is drawn as a line path; strokes with fewer than two
            // points are skipped.
            if (sub.SignatureStrokes is { Count: > 0 })
            {
                currentStream.AppendLine("0.08 0.18 0.42 RG 1.6 w 1 J 1 j");
                foreach (var stroke in sub.SignatureStrokes)
                {
                    if (stroke == null || stroke.Count < 2) continue;
                    for (var si = 0; si < stroke.Count; si++)
                    {
                        var pt = stroke[si];
                        if (pt == null || pt.Length < 2) continue;
                        // Points map into the box with an 8-point inset and y flipped, since PDF y
                        // grows upward. Example: x 0.5 maps to 38 + 8 + 0.5 × 244 = 168.
                        var px = sigX + 8 + Math.Clamp(pt[0], 0.0, 1.0) * (sigWidth - 16);
                        var py = sigY + sigHeight - 8 - Math.Clamp(pt[1], 0.0, 1.0) * (sigHeight - 20);
                        // Invariant formatting keeps a '.' as decimal separator, which PDF
                        // operators need whatever the server's culture.
                        currentStream.AppendLine(FormattableString.Invariant($"{px:F1} {py:F1} {(si == 0 ? "m" : "l")}"));
                    }
                    currentStream.AppendLine("S");
                }
            }
            else
            {
                // Without strokes, a bracketed "digitally signed by" text in blue stands in for
                // the drawing.
                var cursive = EscapePdfWinAnsi("[" + I18n.T(lang, "server.forms.digitallySignedBy", sub.SignaturePrintedName ?? sub.RespondentName) + "]");
                currentStream.AppendLine($"0.145 0.388 0.690 rg BT /F2 9 Tf {sigX + 10} {sigY + 34} Td ({cursive}) Tj ET");
            }
            // The caption under the box shows the signer, the time and the first 16 hex digits of
            // the canonical digest.
            var sigMeta = EscapePdfWinAnsi($"{sub.SignaturePrintedName ?? sub.RespondentName} · {sub.SubmittedAtUtc:yyyy-MM-dd HH:mm:ss 'UTC'} · SHA-256: {sub.CanonicalSha256Hex[..16]}...");
            currentStream.AppendLine($"0.35 0.38 0.44 rg BT /F1 6.5 Tf {sigX + 6} {sigY + 4} Td ({sigMeta}) Tj ET 0 0 0 rg");
        }

        // The last page's stream, with any signature box, is added only here.
        pageStreams.Add(currentStream.ToString());

        // Footers are appended only now, because "page i/total" needs the final page count.
        var total = pageStreams.Count;
        for (var i = 0; i < total; i++)
        {
            var footer = EscapePdfWinAnsi($"evribex Forms & Checks | ID: {sub.Id} | SHA-256: {sub.CanonicalSha256Hex[..20]}... | {i + 1}/{total}");
            pageStreams[i] += $"\n0.45 0.45 0.45 rg\nBT /F1 7 Tf {margin} 28 Td ({footer}) Tj ET\n";
        }

        using var ms = new MemoryStream();
        WriteAscii("%PDF-1.4\n%âãÏÓ\n", ms);
        var pageObjCount = total;
        // Each page needs two objects, the page and its content stream.
        var contentObjCount = total * 2;
        // Four fixed objects come first: catalog, page tree and the two fonts. Example: 2 pages
        // give 8 objects, and offsets gets 9 slots because entry 0 stays unused.
        var objCount = 4 + contentObjCount;
        offsets = new long[objCount + 1];

        BeginObj(1, ms);
        WriteAscii("<< /Type /Catalog /Pages 2 0 R >>\n", ms);
        EndObj(ms);

        // Page objects are numbered 5, 7, 9 and so on, each followed by its content object.
        var kidsRef = string.Join(' ', Enumerable.Range(0, pageObjCount).Select(i =>
            $"{5 + i * 2} 0 R"));
        BeginObj(2, ms);
        WriteAscii($"<< /Type /Pages /Kids [{kidsRef}] /Count {pageObjCount} >>\n", ms);
        EndObj(ms);

        // F1 is Courier and F2 is Courier-Bold, both standard Type 1 fonts with WinAnsi encoding,
        // so no font data needs embedding.
        BeginObj(3, ms);
        WriteAscii("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>\n", ms);
        EndObj(ms);
        BeginObj(4, ms);
        WriteAscii("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>\n", ms);
        EndObj(ms);

        for (var i = 0; i < total; i++)
        {
            var pageObj = 5 + i * 2;
            var contentObj = 6 + i * 2;
            // Streams are ASCII-encoded, so /Length counts characters; EscapePdfWinAnsi has
            // already turned every non-ASCII character into an escape.
            var streamBytes = Encoding.ASCII.GetBytes(pageStreams[i]);
            BeginObj(pageObj, ms);
            WriteAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {595} {pageHeight}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentObj} 0 R >>\n", ms);
            EndObj(ms);
            BeginObj(contentObj, ms);
            WriteAscii($"<< /Length {streamBytes.Length} >>\nstream\n", ms);
            ms.Write(streamBytes);
            WriteAscii("\nendstream\n", ms);
            EndObj(ms);
        }

        // The xref table lists object 0 as the free head, then each object's byte offset as ten
        // digits in fixed-width entries.
        var xrefPos = ms.Position;
        WriteAscii($"xref\n0 {objCount + 1}\n0000000000 65535 f \n", ms);
        for (var i = 1; i <= objCount; i++)
        {
            WriteAscii($"{offsets[i]:D10} 00000 n \n", ms);
        }
        // The trailer points to the catalog as root and gives the xref position after startxref.
        WriteAscii($"trailer\n<< /Size {objCount + 1} /Root 1 0 R >>\nstartxref\n{xrefPos}\n%%EOF\n", ms);
        return ms.ToArray();
    }

    // ---------------------------------------------------------------------
    // Dispatch emails (routes via the local mailing stack).
    // ---------------------------------------------------------------------

    private async Task SendCheckInvitationEmailAsync(Principal sender, FormDefinition form, FormCheckDispatch check, string url, string lang, CancellationToken ct)
    {
        // Any mail error other than cancellation is logged and swallowed, so a failed invitation
        // never fails the dispatch.
        try
        {
            var subject = I18n.T(lang, "server.forms.actionRequestedTitle", form.Title);
            var intro = !string.IsNullOrWhiteSpace(check.RecipientName) ? I18n.T(lang, "server.forms.helloName", check.RecipientName) : I18n.T(lang, "server.forms.hello");
            // The custom note and all other values from users are HTML-encoded before they go into
            // the markup.
            var noteHtml = !string.IsNullOrWhiteSpace(check.CustomNote) ? "<p style=\"padding:12px 14px;background:#F4F6FA;border-left:3px solid #2563B0;border-radius:6px;margin:14px 0\">" + WebUtility.HtmlEncode(check.CustomNote) + "</p>" : string.Empty;
            var html = $@"<div style=""font-family:'Segoe UI',system-ui,sans-serif;max-width:600px;margin:0 auto;color:#1F2937;line-height:1.55"">
  <h2 style=""font-size:18px;margin:0 0 10px;color:#111827"">{WebUtility.HtmlEncode(form.Title)}</h2>
  <p>{WebUtility.HtmlEncode(intro)}</p>
  <p>{WebUtility.HtmlEncode(form.Description)}</p>
  {noteHtml}
  <p style=""margin:22px 0"">
    <a href=""{WebUtility.HtmlEncode(url)}"" style=""display:inline-block;padding:11px 20px;background:#2563B0;color:#ffffff;text-decoration:none;border-radius:8px;font-weight:600"">
      {I18n.T(lang, "server.forms.openCompleteFormCheckSecurely")}
    </a>
  </p>
  <p style=""font-size:12px;color:#6B7280"">{I18n.T(lang, "server.forms.directLinkWorksOnPhone")}<br><a href=""{WebUtility.HtmlEncode(url)}"" style=""color:#2563B0"">{WebUtility.HtmlEncode(url)}</a></p>
</div>";
            // Plain-text alternative with the same content and the link written out.
            var text = $"{intro}\n\n{form.Title}\n{form.Description}\n\n{(string.IsNullOrWhiteSpace(check.CustomNote) ? "" : check.CustomNote + "\n\n")}{I18n.T(lang, "server.forms.openLink")} {url}\n";
            // Sent as the owner who dispatched the check, from that owner's address, with the
            // display name only when one is set.
            await _delivery.ComposeAndSendAsync(
                sender,
                new ComposeMailRequestDto(
                    sender.Name,
                    new[] { check.RecipientEmail },
                    null,
                    null,
                    subject,
                    html,
                    text,
                    null,
                    null,
                    null,
                    null,
                    null,
                    string.IsNullOrWhiteSpace(sender.DisplayName) ? null : sender.DisplayName,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null),
                true,
                null,
                ct,
                null,
                null,
                null).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not send check invitation email to {Email}.", check.RecipientEmail);
        }
    }

    private async Task DeliverSubmissionEmailsWithPdfAsync(FormDefinition form, FormSubmission sub, string? guestReceiptTo, string baseUrl, string lang, CancellationToken ct)
    {
        try
        {
            // The owner is looked up by id; if the account no longer exists, no mail is sent to
            // anyone, guest included.
            var owner = await _store.GetPrincipalByIdAsync(form.OwnerId, ct).ConfigureAwait(false);
            if (owner is null) return;

            var pdfBytes = GenerateReceiptPdf(form, sub, lang);
            var attachments = new List<ComposeAttachmentDto>
            {
                new(ReceiptFileName(lang, sub.Id), "application/pdf", Convert.ToBase64String(pdfBytes)),
            };

            // The signature PNG is attached as its base64 payload after the data-URL prefix,
            // without decoding it.
            if (!string.IsNullOrWhiteSpace(sub.SignatureDataUrl) && sub.SignatureDataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            {
                var rawPng = sub.SignatureDataUrl["data:image/png;base64,".Length..];
                attachments.Add(new($"{I18n.T(ConversationPdfGenerator.PdfLanguage(lang), "server.forms.signatureFileName", sub.Id)}.png", "image/png", rawPng));
            }

            // Uploaded files are read from the uploads folder; files missing on disk are skipped
            // without failing the mail.
            foreach (var uf in sub.UploadedFiles)
            {
                var fullPath = Path.Combine(_uploadsDir, uf.StoredFileName);
                if (!File.Exists(fullPath)) continue;
                var fileBytes = await File.ReadAllBytesAsync(fullPath, ct).ConfigureAwait(false);
                attachments.Add(new(uf.FileName, uf.ContentType, Convert.ToBase64String(fileBytes)));
            }

            var sb = new StringBuilder();
            var htmlSb = new StringBuilder();
            // Answers are listed in field order, HTML-encoded in the table and plain in the text
            // version.
            foreach (var f in form.Fields)
            {
                if (!sub.Answers.TryGetValue(f.Id, out var ans)) continue;
                htmlSb.Append($"<tr><td style=\"padding:7px 10px;border-bottom:1px solid #E5E7EB;color:#6B7280;font-weight:600;width:38%\">{WebUtility.HtmlEncode(f.Label)}</td><td style=\"padding:7px 10px;border-bottom:1px solid #E5E7EB;color:#111827\">{WebUtility.HtmlEncode(ans)}</td></tr>");
                sb.AppendLine($"- {f.Label}: {ans}");
            }
            // The subject names the respondent by name, then by email, then by a generic localized
            // label.
            var respLabel = string.IsNullOrWhiteSpace(sub.RespondentName) ? (string.IsNullOrWhiteSpace(sub.RespondentEmail) ? I18n.T(lang, "server.forms.respondent") : sub.RespondentEmail) : sub.RespondentName;
            var subject = I18n.T(lang, "server.forms.formCheckCompletedTitleWho", form.Title, respLabel);
            var html = $@"<div style=""font-family:'Segoe UI',system-ui,sans-serif;max-width:640px;margin:0 auto;color:#1F2937"">
  <h2 style=""font-size:18px;margin:0 0 8px;color:#111827"">{WebUtility.HtmlEncode(form.Title)}</h2>
  <p style=""margin:0 0 14px;color:#4B5563"">{I18n.T(lang, "server.forms.newCompletedSubmissionFromStrong", WebUtility.HtmlEncode(respLabel), sub.SubmittedAtUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture))}</p>
  <table style=""width:100%;border-collapse:collapse;border:1px solid #E5E7EB;border-radius:8px;font-size:14px"">{htmlSb}</table>
  <p style=""margin-top:14px;font-size:12px;color:#6B7280"">SHA-256: <code>{sub.CanonicalSha256Hex}</code><br>{I18n.T(lang, "server.forms.cryptographicallySealedPdfCertificateAnd")}</p>
</div>";
            var text = $"{form.Title}\n{I18n.T(lang, "server.forms.fromWho", respLabel)} ({sub.SubmittedAtUtc:O})\n\n{sb}\nSHA-256: {sub.CanonicalSha256Hex}\n";

            // The owner gets the PDF, the signature PNG and all uploaded files.
            if (form.DeliverPdfToOwner)
            {
                await _delivery.ComposeAndSendAsync(
                    owner,
                    new ComposeMailRequestDto(
                        owner.Name,
                        new[] { owner.Name },
                        null,
                        null,
                        subject,
                        html,
                        text,
                        null,
                        attachments,
                        null,
                        null,
                        null,
                        string.IsNullOrWhiteSpace(owner.DisplayName) ? null : owner.DisplayName,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null),
                    false,
                    null,
                    ct,
                    null,
                    null,
                    null).ConfigureAwait(false);
            }

            // A guest gets only the PDF, the first attachment, and is skipped when the guest
            // address equals the owner's, so the owner never gets two copies.
            if (!string.IsNullOrWhiteSpace(guestReceiptTo) && !string.Equals(guestReceiptTo, owner.Name, StringComparison.OrdinalIgnoreCase))
            {
                await _delivery.ComposeAndSendAsync(
                    owner,
                    new ComposeMailRequestDto(
                        owner.Name,
                        new[] { guestReceiptTo },
                        null,
                        null,
                        subject,
                        html,
                        text,
                        null,
                        new[] { attachments[0] },
                        null,
                        null,
                        null,
                        string.IsNullOrWhiteSpace(owner.DisplayName) ? null : owner.DisplayName,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null),
                    false,
                    null,
                    ct,
                    null,
                    null,
                    null).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Mail errors are logged but not thrown; the submission is already saved by then.
            _logger.LogWarning(ex, "Could not deliver form receipt mail for submission {SubId}.", sub.Id);
        }
    }

    // ---------------------------------------------------------------------
    // Validators, input sanitizers and PDF text layout helpers.
    // ---------------------------------------------------------------------

    /// <summary>Whether a conditionally shown field's parent answer matches its required equality value.</summary>
    public static bool IsFieldVisible(FormFieldDefinition field, IReadOnlyDictionary<string, string> answers)
    {
        // A field with no condition is always shown; one whose parent answer is missing is hidden.
        // The values are trimmed and compared ignoring case, so ShowIfEquals "Yes" matches " yes
        // ".
        if (string.IsNullOrWhiteSpace(field.ShowIfFieldId)) return true;
        if (!answers.TryGetValue(field.ShowIfFieldId, out var parentValue)) return false;
        return string.Equals((parentValue ?? string.Empty).Trim(), (field.ShowIfEquals ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A space goes in before every fourth character. Example: "DE89370400440532013000" becomes
    /// "DE89 3704 0044 0532 0130 00".
    /// </summary>
    public static string FormatIban(string normalized)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < normalized.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            sb.Append(normalized[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The match is on exact case after trimming, so "ShortText" or any unknown type falls back to
    /// "shortText".
    /// </summary>
    private static string NormalizeFieldType(string? type) => (type ?? string.Empty).Trim() switch
    {
        "shortText" or "ratingNps" or "signature" or "filePhoto" or "longText" or "dateTime" or "singleChoice" or "multipleChoice" or "yesNo" or "iban" => type!.Trim(),
        _ => "shortText",
    };

    /// <summary>
    /// Keeps letters, digits, '_' and '-', at most 40 characters. An id with nothing left becomes
    /// "f1", which can match an existing field with that id.
    /// </summary>
    private static string CleanId(string? s)
    {
        var value = new string((s ?? string.Empty).Where(ch => char.IsLetterOrDigit(ch) || ch is '_' or '-').Take(40).ToArray());
        return string.IsNullOrEmpty(value) ? "f1" : value;
    }

    /// <summary>
    /// Line breaks become spaces, then the value is trimmed and cut to max characters; null gives
    /// an empty string.
    /// </summary>
    private static string CleanSingleLine(string? s, int max) =>
        new((s ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim().Take(max).ToArray());

    /// <summary>
    /// Only CRLF pairs become LF, so a lone CR stays; the value is then trimmed and cut to max
    /// characters.
    /// </summary>
    private static string CleanMultiLine(string? s, int max) =>
        new((s ?? string.Empty).Replace("\r\n", "\n").Trim().Take(max).ToArray());

    /// <summary>
    /// Existing line breaks are kept, and longer lines are cut hard every maxCols characters with
    /// no word boundaries. Example: a 200-character line at 88 gives 88, 88 and 24.
    /// </summary>
    private static List<string> WrapText(string text, int maxCols)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        var result = new List<string>();
        foreach (var raw in lines)
        {
            if (raw.Length <= maxCols) { result.Add(raw); continue; }
            var i = 0;
            while (i < raw.Length)
            {
                var len = Math.Min(maxCols, raw.Length - i);
                result.Add(raw.Substring(i, len));
                i += len;
            }
        }
        return result;
    }

    /// <summary>
    /// Prepares text for a PDF string literal in WinAnsi: backslash and parentheses are escaped,
    /// printable ASCII stays as is, and characters up to 0xFF become three-digit octal escapes, so
    /// 'ä' (0xE4) becomes \344. The euro sign maps to \200, en and em dashes to '-', and anything
    /// else to '?'.
    /// </summary>
    private static string EscapePdfWinAnsi(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        var sb = new StringBuilder(input.Length + 16);
        foreach (var ch in input)
        {
            if (ch == '\\') sb.Append("\\\\");
            else if (ch == '(') sb.Append("\\(");
            else if (ch == ')') sb.Append("\\)");
            else if (ch >= 0x20 && ch <= 0x7E) sb.Append(ch);
            else if (ch <= 0xFF) sb.Append('\\').Append(Convert.ToString((int)ch, 8).PadLeft(3, '0'));
            else if (ch == '€') sb.Append("\\200");
            else if (ch == '–' || ch == '—') sb.Append('-');
            else sb.Append('?');
        }
        return sb.ToString();
    }
}
