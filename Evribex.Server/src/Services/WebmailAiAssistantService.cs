/*
 * Admits webmail AI requests (thread summary, Draft Studio, natural-language search) against a
 * layered policy, sends one prompt per request to a language model and turns its answer into typed
 * results. Each feature first calls Admit, which merges server policy with domain and account
 * overrides and checks the day's quota. It then builds a prompt and calls CompleteAsync, which
 * goes through SendAsync to either the server's completion source or a per-call client for the
 * dedicated endpoint, and records the attempt. Policy, overrides and the protected API key live in
 * the cluster state document read through _state; usage lives only in memory in _usage, guarded by
 * _usageLock. ExecuteAsync loads the document from the cluster at startup.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Spam;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// One message handed to the webmail AI assistant. HtmlBody is only used when the text body is empty.
/// </summary>
public sealed record AiMailInput(
    string From,
    string To,
    string Subject,
    DateTimeOffset SentAtUtc,
    string Body,
    string? HtmlBody = null,
    IReadOnlyList<string>? Attachments = null);

/// <summary>
/// Draft Studio request: Mode is compose, reply, rewrite or translate; ContextMail is the message replied to.
/// </summary>
public sealed record AiDraftRequest(
    string Mode,
    string Tone,
    string? Instruction,
    string TargetLanguage,
    string? ExistingSubject,
    string? ExistingText,
    AiMailInput? ContextMail,
    string? SenderName);

/// <summary>
/// UsedFallback marks a summary taken from the model's plain text because its answer was no JSON object.
/// </summary>
public sealed record AiThreadSummary(
    string Summary,
    IReadOnlyList<string> KeyPoints,
    IReadOnlyList<string> ActionItems,
    string Sentiment,
    string ProviderLabel,
    bool IsLocal,
    bool UsedFallback,
    long LatencyMs);

/// <summary>
/// A refusal of the assistant, carrying the HTTP status and the code the endpoints pass on.
/// </summary>
public sealed class WebmailAiException : Exception
{
    /// <summary>
    /// Code is the machine-readable refusal code that callers match on, such as "PROVIDER_ERROR" in
    /// TranslateSearchQueryAsync; without an explicit status the refusal is a 400.
    /// </summary>
    public WebmailAiException(string code, string message, int statusCode = StatusCodes.Status400BadRequest)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }

    public int StatusCode { get; }
}

/// <summary>
/// Webmail AI assistant (summarize, Draft Studio, natural-language search). Either reuses the
/// server's AI text completion or talks to a dedicated endpoint; policy, domain/account overrides
/// and the dedicated API key live in one cluster-wide state document. Quotas and statistics are
/// counted per UTC day on this node.
/// </summary>
public sealed class WebmailAiAssistantService : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property reading; the same options
    /// are handed to the state store for the persisted document.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Current is read without locking by every policy lookup; all writes go through UpdateAsync
    /// with a delegate that mutates and returns the document.
    /// </summary>
    private readonly ClusterJsonStateStore<WebmailAiAssistantStateDocument> _state;
    private readonly IMailEventBus? _bus;
    private readonly ServerSecretKeyring? _secrets;
    private readonly IAiTextCompletion? _serverAi;
    private readonly Func<HttpClient> _httpFactory;
    private readonly ILogger<WebmailAiAssistantService> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _usage and its entry list; every read or write of usage takes this lock and calls
    /// RollDay first.
    /// </summary>
    private readonly Lock _usageLock = new();
    /// <summary>
    /// Replaced, not cleared, when the UTC day changes, so counts reset at UTC midnight and also on
    /// process restart.
    /// </summary>
    private UsageDay _usage;

    public WebmailAiAssistantService(
        IOptions<StorageOptions> options,
        IClusterCoordinator coordinator,
        IMailEventBus? bus,
        ServerSecretKeyring? secrets,
        IAiTextCompletion? completion,
        Func<HttpClient> httpFactory,
        ILogger<WebmailAiAssistantService> logger,
        TimeProvider? time = null)
    {
        _bus = bus;
        _secrets = secrets;
        _serverAi = completion;
        _httpFactory = httpFactory;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        // The document is persisted as webmail-ai-assistant.json in the storage data directory and
        // shared through the coordinator under the two given keys.
        _state = new ClusterJsonStateStore<WebmailAiAssistantStateDocument>(
            Path.Combine(options.Value.DataDirectory, "webmail-ai-assistant.json"),
            "webmail_ai_assistant_v1", "webmail-ai-assistant", coordinator, logger, Json);
        // Starts the usage day from the current UTC date of the injected clock.
        _usage = new UsageDay(DayKey());
    }

    /// <summary>
    /// Loads the document from the cluster once, then, only when a bus was injected, awaits
    /// ListenAsync for the life of the service; cancellation at shutdown is swallowed, any other
    /// exception ends the background task.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            if (_bus is not null)
                await _state.ListenAsync(_bus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // ---- policy ----

    public WebmailAiPolicyDto GetPolicy() => CurrentPolicy();

    private WebmailAiPolicyDto CurrentPolicy()
    {
        var doc = _state.Current;
        // The protected key is stored on the document, not inside the policy, so it is copied onto
        // a normalized copy and normalized again to give callers one complete view.
        var p = (doc.Policy ?? new WebmailAiPolicyDto()).Normalized();
        p.DedicatedApiKeyProtected = doc.DedicatedApiKeyProtected;
        return p.Normalized();
    }

    public (IReadOnlyDictionary<string, WebmailAiOverrideDto> Domains, IReadOnlyDictionary<string, WebmailAiOverrideDto> Accounts) GetOverrides()
    {
        var doc = _state.Current;
        // Copies with a case-insensitive comparer, so callers cannot change the live document and
        // their lookups ignore case.
        return (new Dictionary<string, WebmailAiOverrideDto>(doc.Domains, StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, WebmailAiOverrideDto>(doc.Accounts, StringComparer.OrdinalIgnoreCase));
    }

    public async Task<WebmailAiPolicyDto> UpdatePolicyAsync(WebmailAiPolicyUpdateDto req, CancellationToken ct)
    {
        // The key is protected before UpdateAsync so the update delegate stays synchronous; a
        // missing keyring refuses with 503 before anything is written.
        string? newKeyProtected = null;
        if (!string.IsNullOrWhiteSpace(req.DedicatedApiKey))
        {
            if (_secrets is null)
                throw new WebmailAiException("KEYRING_UNAVAILABLE", "The server keyring is not available to protect the API key.", StatusCodes.Status503ServiceUnavailable);
            newKeyProtected = await _secrets.ProtectAsync(KeyPurpose, req.DedicatedApiKey.Trim(), ct).ConfigureAwait(false);
        }

        var nowText = _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture);
        var updated = await _state.UpdateAsync(doc =>
        {
            var p = ApplyUpdate(doc.Policy ?? new WebmailAiPolicyDto(), req, nowText);
            // Clearing runs before setting, so a request that sends a new key and
            // ClearDedicatedApiKey together ends with the new key stored.
            if (req.ClearDedicatedApiKey == true)
                doc.DedicatedApiKeyProtected = null;
            if (newKeyProtected is not null)
                doc.DedicatedApiKeyProtected = newKeyProtected;
            p.DedicatedApiKeyProtected = doc.DedicatedApiKeyProtected;
            doc.Policy = p.Normalized();
            return doc;
        }, ct).ConfigureAwait(false);
        // Returns the policy as written by UpdateAsync, not the request, so the caller sees the
        // normalized stored values.
        var result = (updated.Policy ?? new WebmailAiPolicyDto()).Normalized();
        _logger.LogInformation("Webmail AI assistant policy updated (enabled={Enabled}, mode={Mode}).", result.Enabled, result.ProviderMode);
        return result;
    }

    /// <summary>
    /// Patch semantics: a null field in the request keeps the current value. Example: a request
    /// with only Enabled=false changes nothing but Enabled.
    /// </summary>
    private static WebmailAiPolicyDto ApplyUpdate(WebmailAiPolicyDto current, WebmailAiPolicyUpdateDto req, string nowText)
    {
        var p = current.Normalized();
        if (req.Enabled is { } enabled) p.Enabled = enabled;
        if (req.ProviderMode is not null) p.ProviderMode = req.ProviderMode;
        if (req.DedicatedProvider is not null) p.DedicatedProvider = req.DedicatedProvider;
        if (req.DedicatedEndpoint is not null) p.DedicatedEndpoint = req.DedicatedEndpoint;
        if (req.DedicatedModel is not null) p.DedicatedModel = req.DedicatedModel;
        if (req.DedicatedMaxOutputTokens is { } tokens) p.DedicatedMaxOutputTokens = tokens;
        if (req.DedicatedTimeoutMs is { } timeout) p.DedicatedTimeoutMs = timeout;
        if (req.LocalOnlyStrict is { } strict) p.LocalOnlyStrict = strict;
        if (req.CloudConsent is { } consent)
        {
            // The consent time is set only on a false-to-true change, so a repeated grant keeps
            // the first time; withdrawing consent clears it.
            if (consent && !p.CloudConsent) p.CloudConsentAtUtc = nowText;
            if (!consent) p.CloudConsentAtUtc = null;
            p.CloudConsent = consent;
        }
        if (req.DailyQuotaPerUser is { } quota) p.DailyQuotaPerUser = quota;
        if (req.MaxInputChars is { } maxChars) p.MaxInputChars = maxChars;
        if (req.ZeroRetentionBanner is { } banner) p.ZeroRetentionBanner = banner;
        if (req.RedactPii is { } redact) p.RedactPii = redact;
        if (req.PrivacyNoticeText is not null) p.PrivacyNoticeText = req.PrivacyNoticeText;
        if (req.AllowSummarize is { } s) p.AllowSummarize = s;
        if (req.AllowDraft is { } d) p.AllowDraft = d;
        if (req.AllowSearch is { } q) p.AllowSearch = q;
        return p;
    }

    /// <summary>
    /// Null or an empty override removes the entry; scope is "domain" or "account".
    /// </summary>
    public async Task SetOverrideAsync(string scope, string key, WebmailAiOverrideDto? value, CancellationToken ct)
    {
        // Scope is compared case-sensitively, so "Domain" is refused with INVALID_SCOPE.
        if (scope != "domain" && scope != "account")
            throw new WebmailAiException("INVALID_SCOPE", "Scope must be 'domain' or 'account'.");
        if (string.IsNullOrWhiteSpace(key))
            throw new WebmailAiException("INVALID_KEY", "Key is required.");
        // Normalized runs outside the delegate; a normalized override with no field set counts as
        // empty and deletes the entry instead of storing it.
        var normalized = value?.Normalized();
        await _state.UpdateAsync(doc =>
        {
            var map = scope == "domain" ? doc.Domains : doc.Accounts;
            if (normalized is null || normalized.IsEmpty)
                map.Remove(key);
            else
                map[key] = normalized;
            return doc;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Server policy, then the domain override, then the account override (the most specific wins).
    /// </summary>
    public WebmailAiEffectivePolicy ResolveEffectivePolicy(Principal principal)
    {
        var policy = CurrentPolicy();
        var doc = _state.Current;
        var enabled = policy.Enabled;
        var quota = policy.DailyQuotaPerUser;
        var allowSummarize = policy.AllowSummarize;
        var allowDraft = policy.AllowDraft;
        var allowSearch = policy.AllowSearch;
        // A null principal name becomes an empty address; the address is trimmed and lowercased
        // before the domain and account lookups.
        var address = (principal.Name ?? string.Empty).Trim().ToLowerInvariant();
        // Domain first, then account, so an account value overwrites a domain value, and a null
        // field falls through. Example: policy quota 50, domain quota 20, account quota null gives
        // 20.
        foreach (var o in new[]
                 {
                     doc.Domains.GetValueOrDefault(AdminRoles.DomainOf(address)),
                     doc.Accounts.GetValueOrDefault(address),
                 })
        {
            if (o is null) continue;
            enabled = o.Enabled ?? enabled;
            quota = o.DailyQuotaPerUser ?? quota;
            allowSummarize = o.AllowSummarize ?? allowSummarize;
            allowDraft = o.AllowDraft ?? allowDraft;
            allowSearch = o.AllowSearch ?? allowSearch;
        }

        // Provider choice, consent, input size and privacy settings come only from the server
        // policy; overrides cannot change them.
        var (tier, cloudConsent) = ProviderFor(policy);
        // A missing tier counts as not local.
        var isLocal = tier is not null && !AiSpamClassifier.IsCloud(tier);
        var label = tier is null ? "—" : $"{tier.Provider}/{tier.Model}";
        // Only the first matching reason is kept, so a disabled assistant reports "disabled" even
        // when no provider exists either.
        string? blocked = null;
        if (!enabled)
            blocked = "AI assistant is disabled.";
        else if (tier is null)
            blocked = "No server AI provider is configured.";
        else if (!isLocal && policy.LocalOnlyStrict)
            blocked = "The provider is not local and the policy allows local providers only.";
        else if (!isLocal && !cloudConsent)
            blocked = "The provider is a cloud service and no admin consent was given.";

        return new WebmailAiEffectivePolicy(
            enabled, quota, policy.MaxInputChars, allowSummarize, allowDraft, allowSearch,
            policy.ZeroRetentionBanner, policy.PrivacyNoticeText, policy.RedactPii,
            policy.ProviderMode, label, isLocal, policy.LocalOnlyStrict, blocked);
    }

    public WebmailAiUserStatusDto GetUserStatus(Principal principal)
    {
        var eff = ResolveEffectivePolicy(principal);
        // Only successful calls are counted; remaining requests never go below 0. Example: quota
        // 20 with 25 used (quota lowered later) reports 0 remaining.
        var used = UsedToday(principal.Name);
        return new WebmailAiUserStatusDto(
            eff.Enabled && eff.BlockedReason is null, eff.IsLocal, eff.ProviderLabel, eff.ProviderMode,
            Math.Max(0, eff.DailyQuotaPerUser - used), eff.DailyQuotaPerUser, used,
            eff.ZeroRetentionBanner, eff.PrivacyNoticeText,
            eff.AllowSummarize, eff.AllowDraft, eff.AllowSearch, eff.BlockedReason);
    }

    /// <summary>
    /// Short description of the server-wide AI provider the "reuse" mode would use.
    /// </summary>
    public string GetServerAiSummary()
    {
        // Describes the server provider whatever ProviderMode the policy has.
        if (_serverAi is null)
            return "No server AI provider is configured.";
        var tier = _serverAi.Provider.Normalized();
        var where = AiSpamClassifier.IsCloud(tier) ? "cloud" : "local";
        return $"Server AI: {tier.Provider}/{tier.Model} ({where})";
    }

    /// <summary>
    /// The configured tier and whether cloud use is consented; null tier when nothing can answer.
    /// </summary>
    private (AiProviderTierOptions? Tier, bool CloudConsent) ProviderFor(WebmailAiPolicyDto policy)
    {
        // Dedicated mode always returns a tier built from the policy fields, even when the
        // endpoint is blank; reuse mode returns null when no server completion source was
        // injected.
        if (policy.ProviderMode == WebmailAiProviderModes.DedicatedEndpoint)
            return (DedicatedTier(policy), policy.CloudConsent);
        return _serverAi is null ? (null, false) : (_serverAi.Provider.Normalized(), policy.CloudConsent);
    }

    /// <summary>
    /// Carries the protected key, never the plain text; the classifier unprotects it through
    /// KeyProtector.
    /// </summary>
    private static AiProviderTierOptions DedicatedTier(WebmailAiPolicyDto policy) => new AiProviderTierOptions
    {
        Provider = policy.DedicatedProvider,
        Endpoint = policy.DedicatedEndpoint,
        Model = policy.DedicatedModel,
        MaxOutputTokens = policy.DedicatedMaxOutputTokens,
        ApiKeyProtected = policy.DedicatedApiKeyProtected,
    }.Normalized();

    // ---- features ----

    public async Task<AiThreadSummary> SummarizeThreadAsync(Principal principal, IReadOnlyList<AiMailInput> messages, string language, CancellationToken ct)
    {
        // Admit runs before any prompt is built, so refused requests neither touch the provider
        // nor count against the quota.
        var eff = Admit(principal, e => e.AllowSummarize, "summarize");
        // RenderMessages already clips to MaxInputChars and masks personal data for non-local
        // providers.
        var content = RenderMessages(messages, eff);
        var system =
            $"You summarize an e-mail conversation for its reader. Write in the language '{language}'. " +
            "Answer with one JSON object only: {\"summary\":\"...\",\"keyPoints\":[\"...\"],\"actionItems\":[\"...\"]," +
            "\"sentiment\":\"positive\"|\"neutral\"|\"negative\"|\"urgent\"}. ";
        var (text, completion, ms) = await CompleteAsync(principal, "summarize", system, content, ct).ConfigureAwait(false);

        var obj = ParseObject(text);
        // Missing fields fall back to an empty summary, empty lists and "neutral" sentiment.
        if (obj is { } root)
        {
            return new AiThreadSummary(
                ReadString(root, "summary") ?? string.Empty,
                ReadList(root, "keyPoints"),
                ReadList(root, "actionItems"),
                ReadString(root, "sentiment") ?? "neutral",
                completion.Provider ?? eff.ProviderLabel, !completion.IsCloud, false, ms);
        }
        // Fallback when no JSON object can be found: the whole trimmed answer becomes the summary
        // and UsedFallback is true.
        return new AiThreadSummary(text.Trim(), Array.Empty<string>(), Array.Empty<string>(), "neutral",
            completion.Provider ?? eff.ProviderLabel, !completion.IsCloud, true, ms);
    }

    public async Task<AiDraftResult> DraftReplyAsync(Principal principal, AiDraftRequest request, CancellationToken ct)
    {
        var eff = Admit(principal, e => e.AllowDraft, "draft");
        // Null mode or tone default to "compose" and "formal"; both are trimmed and lowercased
        // before going into the prompt and the result.
        var mode = (request.Mode ?? "compose").Trim().ToLowerInvariant();
        var tone = (request.Tone ?? "formal").Trim().ToLowerInvariant();
        var system =
            $"You write e-mail text for the user {request.SenderName}. Task: {mode}. Tone: {tone}. " +
            $"Write in the language '{request.TargetLanguage}'. Answer with one JSON object only: " +
            "{\"subject\":\"...\",\"body\":\"...\"}. The body is plain text without a subject line. ";
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(request.Instruction))
            sb.Append("Instruction: ").AppendLine(request.Instruction.Trim());
        if (!string.IsNullOrWhiteSpace(request.ExistingSubject))
            sb.Append("Current subject: ").AppendLine(request.ExistingSubject.Trim());
        if (!string.IsNullOrWhiteSpace(request.ExistingText))
            sb.AppendLine("Current text:").AppendLine(request.ExistingText.Trim());
        if (request.ContextMail is { } context)
            sb.AppendLine("Message being answered:").Append(RenderMessages(new[] { context }, eff));
        // The assembled content is clipped as a whole, so a long instruction or current text
        // leaves less room for the context message.
        var content = Clip(sb.ToString(), eff.MaxInputChars);
        if (eff.RedactPii && !eff.IsLocal)
            content = AiSpamClassifier.MaskPii(content);
        var (text, completion, ms) = await CompleteAsync(principal, "draft", system, content, ct).ConfigureAwait(false);

        string? subject = null;
        // Without a parsable object the raw answer becomes the body and the subject stays null; a
        // blank "body" also keeps the raw answer.
        var body = text.Trim();
        if (ParseObject(text) is { } root)
        {
            subject = ReadString(root, "subject");
            body = ReadString(root, "body") ?? body;
        }
        return new AiDraftResult(subject, body, mode, tone, request.TargetLanguage,
            completion.Provider ?? eff.ProviderLabel, !completion.IsCloud, ms);
    }

    public async Task<AiSearchPlan> TranslateSearchQueryAsync(Principal principal, string query, string language, CancellationToken ct)
    {
        var eff = Admit(principal, e => e.AllowSearch, "search");
        // Giving the model today's UTC date lets it resolve relative phrases such as "last week"
        // into the yyyy-MM-dd filters it must return.
        var today = _time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var system =
            $"You turn a mailbox search request (language '{language}') into filters. Today is {today} (UTC). " +
            "Answer with one JSON object only: {\"keywords\":[\"...\"],\"from\":null|\"...\",\"subject\":null|\"...\"," +
            "\"dateFrom\":null|\"yyyy-MM-dd\",\"dateTo\":null|\"yyyy-MM-dd\",\"hasAttachment\":null|true|false," +
            "\"folder\":null|\"inbox\"|\"sent\"|\"drafts\"|\"archive\"|\"trash\"|\"junk\",\"explanation\":\"...\"}. ";
        // Search input is capped at 2000 characters even when MaxInputChars is larger. Example:
        // MaxInputChars 8000 still sends at most 2000.
        var content = Clip(query.Trim(), Math.Min(eff.MaxInputChars, 2000));
        // A separate stopwatch measures the whole attempt, so the latency reported on the
        // heuristic fallback path also includes the failed call.
        var sw = Stopwatch.StartNew();
        AiCompletion completion;
        string text;
        try
        {
            (text, completion, _) = await CompleteAsync(principal, "search", system, content, ct).ConfigureAwait(false);
        }
        catch (WebmailAiException ex) when (ex.Code == "PROVIDER_ERROR")
        {
            return HeuristicPlan(query, eff, sw.ElapsedMilliseconds);
        }

        // An answer without a JSON object also falls back, but the call was recorded as successful
        // and so counts against the quota.
        if (ParseObject(text) is not { } root)
            return HeuristicPlan(query, eff, sw.ElapsedMilliseconds);
        var folder = ReadString(root, "folder")?.Trim().ToLowerInvariant();
        return new AiSearchPlan(
            ReadList(root, "keywords"),
            ReadString(root, "from"),
            ReadString(root, "subject"),
            ReadDate(root, "dateFrom"),
            ReadDate(root, "dateTo")?.AddDays(1).AddTicks(-1),
            root.TryGetProperty("hasAttachment", out var ha) && ha.ValueKind is JsonValueKind.True or JsonValueKind.False ? ha.GetBoolean() : null,
            string.IsNullOrEmpty(folder) ? null : folder,
            ReadString(root, "explanation"),
            false,
            completion.Provider ?? eff.ProviderLabel,
            !completion.IsCloud,
            sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Plan built from the query words alone when the model gave no usable answer.
    /// </summary>
    private static AiSearchPlan HeuristicPlan(string query, WebmailAiEffectivePolicy eff, long ms)
    {
        // Splits on spaces, tabs, commas and semicolons, drops one-character words, removes
        // case-insensitive duplicates and keeps the first 8. Example: "invoice, Invoice; q" gives
        // just "invoice".
        var words = query.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        // The first word containing '@' becomes the sender filter and is removed from the
        // keywords; the true argument marks the plan as heuristic.
        var from = words.FirstOrDefault(w => w.Contains('@'));
        if (from is not null) words.Remove(from);
        return new AiSearchPlan(words, from, null, null, null, null, null, null, true, eff.ProviderLabel, eff.IsLocal, ms);
    }

    /// <summary>
    /// Tries candidate settings without saving them: the update is applied to a copy of the saved
    /// policy, and an empty time string is passed because the consent time is never stored here.
    /// </summary>
    public async Task<WebmailAiConnectionTestResult> TestConnectionAsync(WebmailAiPolicyUpdateDto? candidate, CancellationToken ct)
    {
        var saved = CurrentPolicy();
        var policy = candidate is null ? saved : ApplyUpdate(saved, candidate, string.Empty).Normalized();
        // A new key is protected only when a keyring exists; otherwise the saved protected key is
        // used. Clearing applies only when no new key was sent.
        if (!string.IsNullOrWhiteSpace(candidate?.DedicatedApiKey) && _secrets is not null)
            policy.DedicatedApiKeyProtected = await _secrets.ProtectAsync(KeyPurpose, candidate.DedicatedApiKey.Trim(), ct).ConfigureAwait(false);
        else if (candidate?.ClearDedicatedApiKey == true)
            policy.DedicatedApiKeyProtected = null;

        var (tier, consent) = ProviderFor(policy);
        // Unlike ResolveEffectivePolicy, this skips the enabled check; cloud consent is left to
        // SendAsync and the provider client.
        if (tier is null)
            return new WebmailAiConnectionTestResult(false, "No server AI provider is configured.", "—", true, 0);
        var label = $"{tier.Provider}/{tier.Model}";
        var isLocal = !AiSpamClassifier.IsCloud(tier);
        if (!isLocal && policy.LocalOnlyStrict)
            return new WebmailAiConnectionTestResult(false, "The provider is not local and the policy allows local providers only.", label, isLocal, 0);

        var sw = Stopwatch.StartNew();
        // Nothing is recorded in usage, so tests do not count against any quota or appear in the
        // statistics.
        var result = await SendAsync(policy, consent, new AiCompletionRequest(
            "You answer connection tests. Reply with the single word OK.", "Connection test", policy.DedicatedTimeoutMs), ct).ConfigureAwait(false);
        // A null Text means failure; on success the reply is returned as a sample cut to 200
        // characters.
        return result.Text is null
            ? new WebmailAiConnectionTestResult(false, result.Error ?? "No answer.", result.Provider ?? label, !result.IsCloud, sw.ElapsedMilliseconds)
            : new WebmailAiConnectionTestResult(true, "Connection OK.", result.Provider ?? label, !result.IsCloud, sw.ElapsedMilliseconds,
                result.Text.Length > 200 ? result.Text[..200] : result.Text);
    }

    // ---- usage ----

    public WebmailAiStatsDto GetStats(Func<string, bool>? predicate)
    {
        // A null predicate includes every user; otherwise entries are filtered by their e-mail
        // address.
        var policy = CurrentPolicy();
        var (tier, _) = ProviderFor(policy);
        var isLocal = tier is not null && !AiSpamClassifier.IsCloud(tier);
        var label = tier is null ? "—" : $"{tier.Provider}/{tier.Model}";
        lock (_usageLock)
        {
            RollDay();
            var entries = _usage.Entries.Where(e => predicate is null || predicate(e.Email)).ToList();
            var ok = entries.Where(e => !e.Failed).ToList();
            // The ten users with the most successful calls today; a user with only failures can
            // appear with 0. The quota shown is the server policy quota, not any override.
            var top = entries.GroupBy(e => e.Email, StringComparer.OrdinalIgnoreCase)
                .Select(g => new WebmailAiUserUsageDto(g.Key, g.Count(e => !e.Failed), policy.DailyQuotaPerUser))
                .OrderByDescending(u => u.RequestsToday)
                .Take(10)
                .ToList();
            return new WebmailAiStatsDto(
                _usage.Day,
                ok.Count,
                ok.Count(e => e.Feature == "summarize"),
                ok.Count(e => e.Feature == "draft"),
                ok.Count(e => e.Feature == "search"),
                ok.Count(e => !e.Cloud),
                ok.Count(e => e.Cloud),
                entries.Count(e => e.Failed),
                ok.Count == 0 ? 0 : Math.Round(ok.Average(e => e.LatencyMs), 1),
                entries.Select(e => e.Email).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                policy.ProviderMode, label, isLocal, policy.LocalOnlyStrict, top);
        }
    }

    /// <summary>
    /// Failed calls do not use up quota; names are compared case-insensitively, matching how Record
    /// stores them.
    /// </summary>
    private int UsedToday(string? email)
    {
        lock (_usageLock)
        {
            RollDay();
            return _usage.Entries.Count(e => !e.Failed && string.Equals(e.Email, email, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void Record(string email, string feature, bool cloud, bool failed, long latencyMs)
    {
        lock (_usageLock)
        {
            RollDay();
            _usage.Entries.Add(new UsageEntry(email, feature, cloud, failed, latencyMs));
        }
    }

    /// <summary>
    /// Must run under _usageLock; when the date key differs, all of the previous day's entries are
    /// dropped at once.
    /// </summary>
    private void RollDay()
    {
        var day = DayKey();
        if (_usage.Day != day) _usage = new UsageDay(day);
    }

    /// <summary>
    /// Invariant culture keeps the key format fixed regardless of the server's locale.
    /// </summary>
    private string DayKey() => _time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ---- provider calls ----

    private const string KeyPurpose = "webmail-ai-assistant";

    /// <summary>
    /// Refuses when the assistant or the feature is off, the provider is blocked or the daily quota is used up.
    /// </summary>
    private WebmailAiEffectivePolicy Admit(Principal principal, Func<WebmailAiEffectivePolicy, bool> feature, string name)
    {
        // The order of checks decides the refusal: disabled (403), feature off (403), provider
        // blocked (503), quota used up (429).
        var eff = ResolveEffectivePolicy(principal);
        if (!eff.Enabled)
            throw new WebmailAiException("AI_DISABLED", "The AI assistant is disabled.", StatusCodes.Status403Forbidden);
        if (!feature(eff))
            throw new WebmailAiException("FEATURE_DISABLED", $"The AI feature '{name}' is disabled.", StatusCodes.Status403Forbidden);
        if (eff.BlockedReason is not null)
            throw new WebmailAiException("PROVIDER_BLOCKED", eff.BlockedReason, StatusCodes.Status503ServiceUnavailable);
        if (UsedToday(principal.Name) >= eff.DailyQuotaPerUser)
            throw new WebmailAiException("QUOTA_EXCEEDED", "The daily AI quota is used up.", StatusCodes.Status429TooManyRequests);
        return eff;
    }

    /// <summary>
    /// Reads the current policy again instead of the one from Admit, so the provider settings in
    /// force at send time are used.
    /// </summary>
    private async Task<(string Text, AiCompletion Completion, long LatencyMs)> CompleteAsync(
        Principal principal, string feature, string systemPrompt, string content, CancellationToken ct)
    {
        var policy = CurrentPolicy();
        var (_, consent) = ProviderFor(policy);
        var sw = Stopwatch.StartNew();
        // The marker rule is added to the system prompt and the user content is fenced by
        // AiPromptGuard; the tenant id goes along in "N" format.
        var request = new AiCompletionRequest(systemPrompt + AiPromptGuard.MarkerRule, AiPromptGuard.Fence(content),
            policy.DedicatedTimeoutMs, principal.TenantId.ToString("N"));
        var result = await SendAsync(policy, consent, request, ct).ConfigureAwait(false);
        var ms = sw.ElapsedMilliseconds;
        // Every attempt is recorded, success or failure, before any exception is thrown, so
        // failures show up in the statistics.
        Record(principal.Name, feature, result.IsCloud, result.Text is null, ms);
        if (result.Text is null)
        {
            _logger.LogWarning("Webmail AI {Feature} failed for {User}: {Error}", feature, principal.Name, result.Error);
            // A timeout maps to 504, any other missing answer to 502; both carry the code
            // PROVIDER_ERROR.
            throw new WebmailAiException("PROVIDER_ERROR", result.Error ?? "The AI provider gave no answer.",
                result.TimedOut ? StatusCodes.Status504GatewayTimeout : StatusCodes.Status502BadGateway);
        }
        // The completion itself is returned so callers can read its Provider label and IsCloud
        // flag.
        return (result.Text, result, ms);
    }

    /// <summary>
    /// Reuse mode asks the server's completion source; dedicated mode asks the configured endpoint
    /// through the same provider client, with the policy's consent.
    /// </summary>
    private Task<AiCompletion> SendAsync(WebmailAiPolicyDto policy, bool consent, AiCompletionRequest request, CancellationToken ct)
    {
        // In reuse mode a cloud server provider without consent is refused here, without any
        // network call.
        if (policy.ProviderMode != WebmailAiProviderModes.DedicatedEndpoint)
        {
            if (_serverAi is null)
                return Task.FromResult(new AiCompletion(null, "No server AI provider is configured.", false, null, false));
            if (consent == false && AiSpamClassifier.IsCloud(_serverAi.Provider))
                return Task.FromResult(new AiCompletion(null, "The provider is a cloud service and no admin consent was given.", false, null, true));
            return _serverAi.CompleteAsync(request, ct);
        }

        // A fresh client is built from the policy on every call, so saved endpoint, model and
        // timeout changes apply to the next request.
        var options = new AntiSpamAndAvOptions
        {
            AiClassifier = new AiClassifierOptions
            {
                Primary = DedicatedTier(policy),
                CloudConsent = consent,
                TimeoutMs = policy.DedicatedTimeoutMs,
            },
        };
        // KeyProtector lets the client unprotect the dedicated key under KeyPurpose; without a
        // keyring none is passed.
        var client = new AiSpamClassifier(Options.Create(options), _httpFactory,
            _secrets is null ? null : new KeyProtector(_secrets), _time);
        return client.CompleteAsync(request, ct);
    }

    private string RenderMessages(IEnumerable<AiMailInput> messages, WebmailAiEffectivePolicy eff)
    {
        var sb = new StringBuilder();
        foreach (var m in messages)
        {
            sb.Append("From: ").AppendLine(m.From);
            sb.Append("To: ").AppendLine(m.To);
            sb.Append("Date: ").AppendLine(m.SentAtUtc.ToString("u", CultureInfo.InvariantCulture));
            sb.Append("Subject: ").AppendLine(m.Subject);
            if (m.Attachments is { Count: > 0 })
                sb.Append("Attachments: ").AppendLine(string.Join(", ", m.Attachments));
            // The HTML body is converted only when the plain body is blank; each message ends with
            // a "-----" separator line.
            var body = string.IsNullOrWhiteSpace(m.Body) && !string.IsNullOrWhiteSpace(m.HtmlBody)
                ? HtmlToText(m.HtmlBody)
                : m.Body;
            sb.AppendLine().AppendLine(body.Trim()).AppendLine("-----");
        }
        // Clipping runs before masking, so the masked text may differ in length from
        // MaxInputChars.
        var text = Clip(sb.ToString(), eff.MaxInputChars);
        return eff.RedactPii && !eff.IsLocal ? AiSpamClassifier.MaskPii(text) : text;
    }

    private static string HtmlToText(string html)
    {
        // Script and style blocks are removed with their content, other tags become spaces,
        // whitespace is collapsed, and entities are decoded last so decoded angle brackets are
        // never read as tags.
        var noTags = System.Text.RegularExpressions.Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>|<[^>]+>", " ",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(noTags, "\\s+", " "));
    }

    /// <summary>
    /// A plain cut at max characters. Example: "abcdefg" with max 5 gives "abcde".
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    private static JsonElement? ParseObject(string text)
    {
        // Takes the span from the first '{' to the last '}', so prose or code fences around the
        // object are ignored. Example: "Sure: {\"a\":1} done" parses {"a":1}.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            // Clone is needed because the document is disposed when this block ends; a non-object
            // root or invalid JSON gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Missing, non-string or blank values give null; others are returned trimmed.
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : null;

    /// <summary>
    /// Non-string items are skipped and items that are empty after trimming are dropped; a missing
    /// or non-array property gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadList(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim()).Where(s => s.Length > 0).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// AssumeUniversal makes a date without an offset count as UTC; an unparsable value gives null.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement root, string name) =>
        ReadString(root, name) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d
            : null;

    /// <summary>
    /// Unprotects the dedicated API key under the purpose it was protected with.
    /// </summary>
    private sealed class KeyProtector(ServerSecretKeyring keyring) : ISpamSecretProtector
    {
        /// <summary>
        /// Both directions use KeyPurpose, the same purpose UpdatePolicyAsync protects with; a null
        /// result from unprotecting becomes an empty string.
        /// </summary>
        public Task<string> ProtectAsync(string plaintext, CancellationToken ct = default) => keyring.ProtectAsync(KeyPurpose, plaintext, ct);

        public async Task<string> UnprotectAsync(string protectedValue, CancellationToken ct = default) =>
            await keyring.UnprotectAsync(KeyPurpose, protectedValue, ct).ConfigureAwait(false) ?? string.Empty;
    }

    /// <summary>
    /// One provider attempt: who made it, which feature, whether the provider was a cloud service,
    /// whether it failed and how long it took.
    /// </summary>
    private sealed record UsageEntry(string Email, string Feature, bool Cloud, bool Failed, long LatencyMs);

    /// <summary>
    /// All usage for one UTC day, keyed by the yyyy-MM-dd string from DayKey.
    /// </summary>
    private sealed class UsageDay(string day)
    {
        public string Day { get; } = day;
        public List<UsageEntry> Entries { get; } = new();
    }
}
