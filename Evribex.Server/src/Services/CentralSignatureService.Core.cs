/*
 * Keeps the signature policy, rules, campaigns and per-user overrides in one cluster-shared JSON
 * state, and applies them to outbound mail, admin previews and a user's own signature view.
 * ExecuteAsync first loads the state from the cluster, then listens for changes and clears the
 * group cache when one arrives. Admin writes run as callbacks passed to the state store's
 * UpdateAsync; results and errors come back through captured locals, and server events are
 * published only after the update is awaited. Outbound stamping, previews and the user view all go
 * through ResolveSenderProfileAsync, which combines store, directory, cached group and override
 * data, and then through the template engine's evaluation and rendering.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.MailCrypto;
using Evribex.Security.Outbound;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Owns the central signature policy, rules, campaigns and per-user profile overrides (kept in a
/// <see cref="ClusterJsonStateStore{T}"/>) and is the single implementation behind both
/// <see cref="ICentralSignatureApplier"/> (outbound stamping) and the signature read/preview
/// endpoints. Templates are rendered by <see cref="SignatureTemplateEngine"/>.
/// </summary>
public sealed class CentralSignatureService : BackgroundService, ICentralSignatureApplier
{
    /// <summary>
    /// Both this key and the invalidate scope are handed to the state store's constructor, which
    /// ties this service's state to its shared cluster entry.
    /// </summary>
    public const string ClusterKvKey = "central_signatures:v1";
    public const string ClusterInvalidateScope = "signatures";

    /// <summary>
    /// These caps are checked only when a new entry would be created, so edits to existing rules or
    /// campaigns still go through when the list is full.
    /// </summary>
    public const int MaxRules = 500;
    public const int MaxCampaigns = 500;

    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly DirectoryService? _directory;
    private readonly ILogger<CentralSignatureService> _logger;
    /// <summary>
    /// Every read in this class goes through its Current snapshot, and every write goes through an
    /// UpdateAsync callback that returns the state to store.
    /// </summary>
    private readonly ClusterJsonStateStore<CentralSignatureState> _state;

    /// <summary>Short-lived directory-group cache keyed by principal id. Cleared when the state
    /// changes on another node.</summary>
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset AtUtc, IReadOnlyList<string> Names)> _groupCache = new();
    /// <summary>
    /// An entry cached at time t is reused until t + 30 seconds; after that the next sender
    /// resolution for that principal rescans the tenant's groups.
    /// </summary>
    private static readonly TimeSpan GroupCacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The directory service is optional; without it the name, title, department, phone, mobile and
    /// office fields resolve to empty strings.
    /// </summary>
    public CentralSignatureService(
        IMailStore store,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ILogger<CentralSignatureService> logger,
        DirectoryService? directory = null)
    {
        _store = store;
        _eventBus = eventBus;
        _directory = directory;
        _logger = logger;
        // The state file sits in the configured data directory and is serialized with the template
        // engine's serializer options.
        _state = new ClusterJsonStateStore<CentralSignatureState>(
            Path.Combine(storageOptions.Value.DataDirectory, "central-signatures.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, SignatureTemplateEngine.SerializerOptions);
    }

    /// <summary>
    /// Initialization is awaited before listening starts, so the snapshot is loaded before any
    /// change notification is handled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // The callback empties the whole group cache rather than single entries, so every
            // principal's groups are rescanned on their next resolution.
            await _state.ListenAsync(_eventBus, stoppingToken, () => _groupCache.Clear()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Current in-memory snapshot — read synchronously so rule evaluation never blocks
    /// on I/O.</summary>
    public CentralSignatureState CurrentState => _state.Current;

    /// <summary>
    /// A missing policy yields a fresh default object that is not written back into the state.
    /// </summary>
    public CentralSignaturePolicy GetPolicy() => _state.Current.Policy ?? new CentralSignaturePolicy();

    /// <summary>Rule list projected into a stable display order (priority asc, then name, then id).</summary>
    public IReadOnlyList<SignatureRule> ListRules() => (_state.Current.Rules ?? new List<SignatureRule>())
        .OrderBy(r => r.Priority)
        .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
        .ThenBy(r => r.Id, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Ids match exactly and case-sensitively; a null rule list simply yields null.
    /// </summary>
    public SignatureRule? GetRule(string id)
        => (_state.Current.Rules ?? new List<SignatureRule>())
            .FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));

    /// <summary>Campaign list projected into a stable display order (enabled first, then start, then name).</summary>
    public IReadOnlyList<SignatureCampaign> ListCampaigns() => (_state.Current.Campaigns ?? new List<SignatureCampaign>())
        .OrderByDescending(c => c.Enabled)
        .ThenBy(c => c.StartUtc ?? DateTimeOffset.MinValue)
        .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public SignatureCampaign? GetCampaign(string id)
        => (_state.Current.Campaigns ?? new List<SignatureCampaign>())
            .FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The returned dictionary is a new case-insensitive map, so adding or removing keys leaves the
    /// stored map alone, but its override objects are the same instances held in state.
    /// </summary>
    public IReadOnlyDictionary<string, UserProfileOverride> ListProfileOverrides()
        => new Dictionary<string, UserProfileOverride>(_state.Current.ProfileOverrides ?? new Dictionary<string, UserProfileOverride>(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The address is reduced to a trimmed, lowercase bare address before lookup; blank input
    /// returns null without touching the stored map.
    /// </summary>
    public UserProfileOverride? GetProfileOverride(string email)
    {
        var key = NormalizeEmail(email);
        if (key.Length == 0)
        {
            return null;
        }

        return (_state.Current.ProfileOverrides != null && _state.Current.ProfileOverrides.TryGetValue(key, out var profile)) ? profile : null;
    }

    /// <summary>Starter templates offered to admins.</summary>
    public IReadOnlyList<SignatureStarterTemplate> GetStarterTemplates() => SignatureTemplateEngine.GetStarterTemplates();

    // ------------- Admin CRUD -------------

    public async Task<CentralSignaturePolicy> UpdatePolicyAsync(CentralSignaturePolicyUpdateDto req, CancellationToken ct = default)
    {
        // Set inside the update callback and read once the awaited update returns.
        CentralSignaturePolicy? saved = null;

        await _state.UpdateAsync(state =>
        {
            // A null policy is created first so the field updates below always have an object to
            // write to.
            state.Policy ??= new CentralSignaturePolicy();

            if (req.Enabled.HasValue)
            {
                state.Policy.Enabled = req.Enabled.Value;
            }

            // Enum.IsDefined rejects numeric values outside the enum, such as an arbitrary integer
            // from JSON; such a value is ignored and the previous placement stays.
            if (req.DefaultPlacement.HasValue && Enum.IsDefined(req.DefaultPlacement.Value))
            {
                state.Policy.DefaultPlacement = req.DefaultPlacement.Value;
            }

            // Null means leave unchanged, while an empty or whitespace value clears the field to
            // an empty string via Clean.
            if (req.DefaultCompany != null)
            {
                state.Policy.DefaultCompany = Clean(req.DefaultCompany, 160);
            }

            if (req.DefaultWebsite != null)
            {
                state.Policy.DefaultWebsite = Clean(req.DefaultWebsite, 240);
            }

            // The timestamp is updated even when the request changed no field.
            state.Policy.UpdatedUtc = DateTimeOffset.UtcNow;
            saved = state.Policy;
            return state;
        }, ct).ConfigureAwait(false);

        // Published only after the update is awaited, so the event reports the values that were
        // saved.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Signatures", $"Central signature policy updated (Enabled={saved!.Enabled}, DefaultPlacement={saved.DefaultPlacement})"));
        return saved;
    }

    /// <summary>Creates or updates a rule. Returns a null rule and a validation error message when
    /// the request is rejected; publishes a server event when a rule is saved.</summary>
    public async Task<(SignatureRule? Rule, string? Error)> UpsertRuleAsync(SignatureRuleUpsertDto req, string? existingId = null, CancellationToken ct = default)
    {
        // A name is required only for creation; an update with a blank name keeps the existing
        // name further down.
        var name = Clean(req.Name, 120);
        if (string.IsNullOrEmpty(existingId) && string.IsNullOrEmpty(name))
        {
            return (null, "Rule name is required.");
        }

        // When a check fails, the callback sets error and returns the state without changing it,
        // and saved stays null.
        SignatureRule? saved = null;
        string? error = null;

        await _state.UpdateAsync(state =>
        {
            state.Rules ??= new List<SignatureRule>();
            var existing = string.IsNullOrWhiteSpace(existingId)
                ? null
                : state.Rules.FirstOrDefault(r => string.Equals(r.Id, existingId, StringComparison.Ordinal));

            // An id that is supplied but unknown is an error, not an implicit create.
            if (!string.IsNullOrWhiteSpace(existingId) && existing == null)
            {
                error = "Rule not found.";
                return state;
            }

            // The cap applies only when no existing rule is being replaced.
            if (existing == null && state.Rules.Count >= MaxRules)
            {
                error = $"Maximum number of signature rules ({MaxRules}) reached.";
                return state;
            }

            // Each field below resolves in the same order: request value, then existing value,
            // then default. A partial update therefore changes only the fields it supplies.
            var effectiveName = name.Length > 0 ? name : existing?.Name ?? "Unnamed Rule";
            var effectiveScope = req.ScopeType ?? existing?.ScopeType ?? SignatureScopeType.Global;
            // Global scope forces an empty ScopeValue even if one was sent; domain values are also
            // lowercased by NormalizeScopeValue.
            var effectiveScopeValue = effectiveScope == SignatureScopeType.Global
                ? string.Empty
                : NormalizeScopeValue(effectiveScope, req.ScopeValue ?? existing?.ScopeValue);

            // For example, ScopeType Domain with ScopeValue "  " trims to empty and is rejected.
            if (effectiveScope != SignatureScopeType.Global && effectiveScopeValue.Length == 0)
            {
                error = $"ScopeValue is required for scope type '{effectiveScope}'.";
                return state;
            }

            // New ids come from a version-7 Guid in "N" form (32 hex digits) passed through
            // SanitizeMarkerId. Priority is clamped to 1..10000, so 0 becomes 1, 20000 becomes
            // 10000, and an absent value becomes 100. Campaign ids are trimmed, and blanks and
            // exact duplicates are dropped.
            var rule = new SignatureRule
            {
                Id = existing?.Id ?? SignatureTemplateEngine.SanitizeMarkerId(Guid.CreateVersion7().ToString("N")),
                Name = effectiveName,
                Enabled = req.Enabled ?? existing?.Enabled ?? true,
                Priority = Math.Clamp(req.Priority ?? existing?.Priority ?? 100, 1, 10000),
                ScopeType = effectiveScope,
                ScopeValue = effectiveScopeValue,
                ApplyToInternal = req.ApplyToInternal ?? existing?.ApplyToInternal ?? true,
                ApplyToExternal = req.ApplyToExternal ?? existing?.ApplyToExternal ?? true,
                ApplyToReplies = req.ApplyToReplies ?? existing?.ApplyToReplies ?? true,
                Placement = req.Placement ?? existing?.Placement ?? state.Policy.DefaultPlacement,
                HtmlTemplate = BoundTemplate(req.HtmlTemplate ?? existing?.HtmlTemplate),
                TextTemplate = BoundTemplate(req.TextTemplate ?? existing?.TextTemplate),
                ReplyHtmlTemplate = BoundTemplate(req.ReplyHtmlTemplate ?? existing?.ReplyHtmlTemplate),
                ReplyTextTemplate = BoundTemplate(req.ReplyTextTemplate ?? existing?.ReplyTextTemplate),
                CampaignIds = (req.CampaignIds ?? existing?.CampaignIds ?? new List<string>())
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToList(),
                UpdatedUtc = DateTimeOffset.UtcNow,
            };

            // The rule is replaced by id through remove-then-append, so an edited rule moves to
            // the end of the stored list; ListRules sorts, so display order is unaffected.
            state.Rules.RemoveAll(r => string.Equals(r.Id, rule.Id, StringComparison.Ordinal));
            state.Rules.Add(rule);
            saved = rule;
            return state;
        }, ct).ConfigureAwait(false);

        // saved is null on any validation error, so rejected requests publish no event.
        if (saved != null)
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Signatures", $"Signature rule '{saved.Name}' ({saved.ScopeType}:{saved.ScopeValue}) saved (Priority={saved.Priority}, Enabled={saved.Enabled})"));
        }

        // On success Error is null; on rejection Rule is null and Error holds the message.
        return (saved, error);
    }

    /// <summary>
    /// An unknown id returns false with no event, although the update callback still runs.
    /// </summary>
    public async Task<bool> DeleteRuleAsync(string id, CancellationToken ct = default)
    {
        var removed = false;

        await _state.UpdateAsync(state =>
        {
            state.Rules ??= new List<SignatureRule>();
            removed = state.Rules.RemoveAll(r => string.Equals(r.Id, id, StringComparison.Ordinal)) > 0;
            return state;
        }, ct).ConfigureAwait(false);

        if (removed)
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Signatures", $"Signature rule '{id}' deleted"));
        }

        return removed;
    }

    /// <summary>
    /// Follows the same validate, build and replace flow as UpsertRuleAsync, with campaign-specific
    /// fields.
    /// </summary>
    public async Task<(SignatureCampaign? Campaign, string? Error)> UpsertCampaignAsync(SignatureCampaignUpsertDto req, string? existingId = null, CancellationToken ct = default)
    {
        var name = Clean(req.Name, 120);
        if (string.IsNullOrEmpty(existingId) && string.IsNullOrEmpty(name))
        {
            return (null, "Campaign name is required.");
        }

        SignatureCampaign? saved = null;
        string? error = null;

        await _state.UpdateAsync(state =>
        {
            state.Campaigns ??= new List<SignatureCampaign>();
            var existing = string.IsNullOrWhiteSpace(existingId)
                ? null
                : state.Campaigns.FirstOrDefault(c => string.Equals(c.Id, existingId, StringComparison.Ordinal));

            if (!string.IsNullOrWhiteSpace(existingId) && existing == null)
            {
                error = "Campaign not found.";
                return state;
            }

            if (existing == null && state.Campaigns.Count >= MaxCampaigns)
            {
                error = $"Maximum number of campaigns ({MaxCampaigns}) reached.";
                return state;
            }

            // A request date always wins. Otherwise the existing date is kept only when editing
            // and the request's Name is null: an edit that sends a Name but no StartUtc clears
            // StartUtc to null.
            var startUtc = req.StartUtc ?? (existing == null || req.Name != null ? (DateTimeOffset?)null : existing.StartUtc);
            var endUtc = req.EndUtc ?? (existing == null || req.Name != null ? (DateTimeOffset?)null : existing.EndUtc);
            // Equal start and end pass; only an end strictly before the start is rejected.
            if (startUtc.HasValue && endUtc.HasValue && endUtc.Value < startUtc.Value)
            {
                error = "Campaign EndUtc must be on or after StartUtc.";
                return state;
            }

            // The target scope is resolved and normalized the same way as a rule's scope.
            var targetScopeType = req.TargetScopeType ?? existing?.TargetScopeType ?? SignatureScopeType.Global;
            var targetScopeValue = targetScopeType == SignatureScopeType.Global
                ? string.Empty
                : NormalizeScopeValue(targetScopeType, req.TargetScopeValue ?? existing?.TargetScopeValue);

            if (targetScopeType != SignatureScopeType.Global && targetScopeValue.Length == 0)
            {
                error = $"TargetScopeValue is required for scope type '{targetScopeType}'.";
                return state;
            }

            // Text fields are trimmed and cut to per-field limits, for example LinkUrl to 500 and
            // ImageUrl to 1024 characters; banner HTML and text are capped by BoundTemplate
            // without trimming.
            var campaign = new SignatureCampaign
            {
                Id = existing?.Id ?? SignatureTemplateEngine.SanitizeMarkerId(Guid.CreateVersion7().ToString("N")),
                Name = name.Length > 0 ? name : existing?.Name ?? "Unnamed Campaign",
                Enabled = req.Enabled ?? existing?.Enabled ?? true,
                StartUtc = startUtc,
                EndUtc = endUtc,
                BannerHtml = BoundTemplate(req.BannerHtml ?? existing?.BannerHtml),
                BannerText = BoundTemplate(req.BannerText ?? existing?.BannerText),
                LinkUrl = Clean(req.LinkUrl ?? existing?.LinkUrl, 500),
                ImageUrl = Clean(req.ImageUrl ?? existing?.ImageUrl, 1024),
                AltText = Clean(req.AltText ?? existing?.AltText, 200),
                Headline = Clean(req.Headline ?? existing?.Headline, 200),
                CtaText = Clean(req.CtaText ?? existing?.CtaText, 120),
                UtmSource = Clean(req.UtmSource ?? existing?.UtmSource, 80),
                UtmMedium = Clean(req.UtmMedium ?? existing?.UtmMedium, 80),
                UtmCampaign = Clean(req.UtmCampaign ?? existing?.UtmCampaign, 120),
                UtmContent = Clean(req.UtmContent ?? existing?.UtmContent, 120),
                TargetScopeType = targetScopeType,
                TargetScopeValue = targetScopeValue,
                UpdatedUtc = DateTimeOffset.UtcNow,
            };

            // Replaces the campaign by id, appending the new version at the end of the list.
            state.Campaigns.RemoveAll(c => string.Equals(c.Id, campaign.Id, StringComparison.Ordinal));
            state.Campaigns.Add(campaign);
            saved = campaign;
            return state;
        }, ct).ConfigureAwait(false);

        if (saved != null)
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Signatures", $"Signature campaign '{saved.Name}' saved (Enabled={saved.Enabled})"));
        }

        return (saved, error);
    }

    /// <summary>
    /// Removing a campaign also strips its id from the CampaignIds of the rules in state. This
    /// cleanup runs only when a campaign was actually removed.
    /// </summary>
    public async Task<bool> DeleteCampaignAsync(string id, CancellationToken ct = default)
    {
        var removed = false;

        await _state.UpdateAsync(state =>
        {
            state.Campaigns ??= new List<SignatureCampaign>();
            removed = state.Campaigns.RemoveAll(c => string.Equals(c.Id, id, StringComparison.Ordinal)) > 0;

            if (removed && state.Rules != null)
            {
                foreach (var rule in state.Rules)
                {
                    rule.CampaignIds?.RemoveAll(cid => string.Equals(cid, id, StringComparison.Ordinal));
                }
            }

            return state;
        }, ct).ConfigureAwait(false);

        if (removed)
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Signatures", $"Signature campaign '{id}' deleted"));
        }

        return removed;
    }

    /// <summary>
    /// The request replaces the whole override rather than merging into an existing one; each blank
    /// field becomes null, and a result that IsEmpty removes the entry.
    /// </summary>
    public async Task<UserProfileOverride> UpsertProfileOverrideAsync(string email, UserProfileOverride req, CancellationToken ct = default)
    {
        var key = NormalizeEmail(email);
        var clean = new UserProfileOverride
        {
            DisplayName = NullIfBlank(req.DisplayName, 120),
            FirstName = NullIfBlank(req.FirstName, 64),
            LastName = NullIfBlank(req.LastName, 64),
            Title = NullIfBlank(req.Title, 120),
            Department = NullIfBlank(req.Department, 120),
            Phone = NullIfBlank(req.Phone, 64),
            Mobile = NullIfBlank(req.Mobile, 64),
            Company = NullIfBlank(req.Company, 160),
            Office = NullIfBlank(req.Office, 160),
            Website = NullIfBlank(req.Website, 240),
            UpdatedUtc = DateTimeOffset.UtcNow,
        };

        await _state.UpdateAsync(state =>
        {
            // A new dictionary replaces the stored one instead of being edited in place, and keys
            // compare case-insensitively whatever comparer the loaded map had.
            state.ProfileOverrides = state.ProfileOverrides == null
                ? new Dictionary<string, UserProfileOverride>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, UserProfileOverride>(state.ProfileOverrides, StringComparer.OrdinalIgnoreCase);

            if (clean.IsEmpty)
            {
                state.ProfileOverrides.Remove(key);
            }
            else
            {
                state.ProfileOverrides[key] = clean;
            }

            return state;
        }, ct).ConfigureAwait(false);

        // The cleaned value is returned even when it was empty and the entry was removed.
        return clean;
    }

    /// <summary>
    /// Uses the same copy-and-swap as the upsert; returns false when no map exists or the key is
    /// absent.
    /// </summary>
    public async Task<bool> DeleteProfileOverrideAsync(string email, CancellationToken ct = default)
    {
        var key = NormalizeEmail(email);
        var removed = false;

        await _state.UpdateAsync(state =>
        {
            if (state.ProfileOverrides != null)
            {
                var copy = new Dictionary<string, UserProfileOverride>(state.ProfileOverrides, StringComparer.OrdinalIgnoreCase);
                removed = copy.Remove(key);
                state.ProfileOverrides = copy;
            }

            return state;
        }, ct).ConfigureAwait(false);

        return removed;
    }

    // ------------- Profile resolution -------------

    /// <summary>
    /// Resolves the profile for an outbound sender from the principal, its domain, tenant,
    /// directory profile and groups. Optional fields fall back to an empty string. A per-user
    /// override (by address, then by principal name) is merged in last.
    /// </summary>
    public async Task<SignatureSenderProfile> ResolveSenderProfileAsync(string senderEmail, CancellationToken ct = default)
    {
        // The state is read once, so the policy used in the final merge is the one seen at the
        // start of this call.
        var normalized = NormalizeEmail(senderEmail);
        var state = _state.Current;
        Principal? principal = null;
        // A blank sender skips the principal lookup, and the profile is built from empty values.
        if (normalized.Length > 0)
        {
            principal = await _store.GetPrincipalByAddressAsync(normalized, ct).ConfigureAwait(false);
        }

        MailDomain? domain = null;
        Tenant? tenant = null;
        DirectoryProfile? dir = null;
        IReadOnlyList<string> groups = Array.Empty<string>();

        // Domain, tenant, directory profile and groups are looked up only for a known principal.
        if (principal != null)
        {
            if (principal.DomainId.HasValue)
            {
                domain = await _store.GetDomainByIdAsync(principal.DomainId.Value, ct).ConfigureAwait(false);
            }

            tenant = await _store.GetTenantByIdAsync(principal.TenantId, ct).ConfigureAwait(false);
            dir = _directory?.GetProfile(principal.Id);
            groups = await ResolveGroupsForPrincipalAsync(principal, normalized, ct).ConfigureAwait(false);
        }

        // Without a stored domain, the part after the last '@' is used, as in ExtractDomain.
        var domainName = domain?.Name ?? ExtractDomain(normalized);
        var displayName = principal is not null
            ? SharingService.DisplayNameOf(principal)
            : (normalized.Contains('@') ? normalized[..normalized.IndexOf('@')] : normalized);

        // Company comes from the tenant name, and Website starts empty here; both can change in
        // the final merge with the override and policy.
        var profile = new SignatureSenderProfile
        {
            DisplayName = displayName,
            FirstName = dir?.FirstName ?? string.Empty,
            LastName = dir?.LastName ?? string.Empty,
            Email = normalized.Length > 0 ? normalized : principal?.Name?.ToLowerInvariant() ?? string.Empty,
            Title = dir?.Title ?? string.Empty,
            Department = dir?.Department ?? string.Empty,
            Company = tenant?.Name ?? string.Empty,
            Phone = dir?.Phone ?? string.Empty,
            Mobile = dir?.Mobile ?? string.Empty,
            Office = dir?.Office ?? string.Empty,
            Website = string.Empty,
            Domain = domainName,
            Groups = groups,
        };

        // The sender address is tried first; if it has no override and differs from the
        // principal's name, for example mail sent from an alias, the principal name is tried next.
        var ov = GetProfileOverride(normalized);
        if (ov is null && principal != null && !string.Equals(principal.Name, normalized, StringComparison.OrdinalIgnoreCase))
        {
            ov = GetProfileOverride(principal.Name);
        }

        // The override and policy are combined with the base profile by the template engine.
        return SignatureTemplateEngine.MergeProfile(profile, ov, state.Policy);
    }

    /// <summary>
    /// Names of the active groups in the principal's tenant whose member list contains the
    /// principal's own address or the sender address (group name, display name and id).
    /// </summary>
    private async Task<IReadOnlyList<string>> ResolveGroupsForPrincipalAsync(Principal principal, string senderEmail, CancellationToken ct)
    {
        // The cache key is the principal id alone, so within the TTL a different senderEmail for
        // the same principal gets the list computed for the earlier address.
        if (_groupCache.TryGetValue(principal.Id, out var cached) && DateTimeOffset.UtcNow - cached.AtUtc < GroupCacheTtl)
        {
            return cached.Names;
        }

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All tenant principals are listed, then ListMembersAsync is called once per active
        // distribution list, so the cost grows with the number of lists in the tenant.
        var principals = await _store.ListPrincipalsAsync(principal.TenantId, null, false, ct).ConfigureAwait(false);
        var primaryEmail = principal.Name.Trim().ToLowerInvariant();

        foreach (var group in principals)
        {
            // Only active, undeleted distribution lists count as groups.
            if (!group.IsActive || group.DeletedAtUtc.HasValue || group.Type != PrincipalType.DistributionList)
            {
                continue;
            }

            var members = await _store.ListMembersAsync(group.Id, ct).ConfigureAwait(false);
            // Member entries are reduced to lowercase bare addresses before comparing with the
            // principal name and, when present, the sender address.
            var isMember = members.Any(m =>
            {
                var normalized = MailDeliveryPipeline.ExtractBareEmail(m).ToLowerInvariant();
                return string.Equals(normalized, primaryEmail, StringComparison.OrdinalIgnoreCase)
                    || (senderEmail.Length > 0 && string.Equals(normalized, senderEmail, StringComparison.OrdinalIgnoreCase));
            });

            if (isMember)
            {
                // A matching group adds up to three strings: lowercase name, display name as
                // written, and id in "D" form. The set ignores case, so a display name that
                // differs from the name only in case is stored once.
                if (!string.IsNullOrWhiteSpace(group.Name))
                {
                    found.Add(group.Name.Trim().ToLowerInvariant());
                }

                if (!string.IsNullOrWhiteSpace(group.DisplayName))
                {
                    found.Add(group.DisplayName.Trim());
                }

                found.Add(group.Id.ToString("D"));
            }
        }

        var names = found.ToArray();
        // Stamped with the current time; two concurrent resolutions for one principal may both
        // rescan, and the later write wins.
        _groupCache[principal.Id] = (DateTimeOffset.UtcNow, names);
        return names;
    }

    // ------------- ICentralSignatureApplier -------------

    /// <inheritdoc />
    public Task<bool> ApplyOutboundSignatureAsync(MimeMessage mime, string senderEmail, bool hasExternalRecipients, CancellationToken ct = default)
        => ApplyOutboundSignatureAsync(mime, senderEmail, hasExternalRecipients, DateTimeOffset.UtcNow, ct);

    /// <summary>
    /// Returns true only when StampMimeMessage reports the message as stamped; every early exit or
    /// failure returns false and leaves the message unchanged.
    /// </summary>
    public async Task<bool> ApplyOutboundSignatureAsync(MimeMessage mime, string senderEmail, bool hasExternalRecipients, DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        var state = _state.Current;
        // These checks use only the snapshot, so disabled policies and empty rule lists cost no
        // store access.
        if (!state.Policy.Enabled || state.Rules == null || state.Rules.Count == 0)
        {
            return false;
        }

        // Never stamp a message without a body or one that is already cryptographically protected.
        if (mime.Body is null || SignedMimeProtection.IsProtectedMessage(mime))
        {
            return false;
        }

        try
        {
            // Reply detection, profile lookups and evaluation all run inside the try, so a failed
            // store lookup also falls back to sending unstamped.
            var isReply = SignatureTemplateEngine.IsReplyOrForward(mime);
            var profile = await ResolveSenderProfileAsync(senderEmail, ct).ConfigureAwait(false);
            var evaluation = SignatureTemplateEngine.Evaluate(state, profile, hasExternalRecipients, isReply, nowUtc);
            if (evaluation.Rendered is null)
            {
                return false;
            }

            // Placement is taken from the rendered result, not from the policy default.
            return SignatureTemplateEngine.StampMimeMessage(mime, evaluation.Rendered, evaluation.Rendered.Placement);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A stamping failure must never block outbound mail processing — send unstamped.
            _logger.LogWarning(ex, "Central outbound signature stamping failed for sender {Sender}; sending unstamped.", senderEmail);
            return false;
        }
    }

    // ------------- Preview / effective -------------

    /// <summary>
    /// Renders a preview for an admin. <paramref name="draftRule"/> (optional) previews unsaved
    /// form fields; otherwise <paramref name="ruleId"/> may name an existing rule. Without either,
    /// the regular rule evaluation is previewed with the policy treated as enabled.
    /// </summary>
    public async Task<SignaturePreviewResult> RenderPreviewAsync(string? ruleId, string? sampleSenderEmail, bool isReply, bool isExternal, CancellationToken ct = default, DateTimeOffset? nowUtc = null, SignatureRuleUpsertDto? draftRule = null)
    {
        // Passing nowUtc lets an admin preview which campaigns would be active at another time.
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        var state = _state.Current;
        // A null sample sender resolves to a profile built from empty values.
        var profile = await ResolveSenderProfileAsync(sampleSenderEmail ?? string.Empty, ct).ConfigureAwait(false);
        var placeholders = profile.ToPlaceholderMap();

        SignatureRule? target = null;

        // A draft takes precedence over ruleId; ruleId then only supplies the sanitized id, or
        // "preview" when blank. Apart from name and templates, draft values are used as given,
        // without the clamping and scope normalization that saving applies.
        if (draftRule != null)
        {
            target = new SignatureRule
            {
                Id = string.IsNullOrWhiteSpace(ruleId) ? "preview" : SignatureTemplateEngine.SanitizeMarkerId(ruleId),
                Name = Clean(draftRule.Name, 120),
                Enabled = draftRule.Enabled ?? true,
                Priority = draftRule.Priority ?? 100,
                ScopeType = draftRule.ScopeType ?? SignatureScopeType.Global,
                ScopeValue = draftRule.ScopeValue ?? string.Empty,
                ApplyToInternal = draftRule.ApplyToInternal ?? true,
                ApplyToExternal = draftRule.ApplyToExternal ?? true,
                ApplyToReplies = draftRule.ApplyToReplies ?? true,
                Placement = draftRule.Placement ?? state.Policy.DefaultPlacement,
                HtmlTemplate = BoundTemplate(draftRule.HtmlTemplate),
                TextTemplate = BoundTemplate(draftRule.TextTemplate),
                ReplyHtmlTemplate = BoundTemplate(draftRule.ReplyHtmlTemplate),
                ReplyTextTemplate = BoundTemplate(draftRule.ReplyTextTemplate),
                CampaignIds = draftRule.CampaignIds ?? new List<string>(),
            };
        }
        else if (!string.IsNullOrWhiteSpace(ruleId))
        {
            // An unknown id leaves target null, so the preview falls through to the regular
            // evaluation below.
            target = GetRule(ruleId.Trim());
        }

        // A chosen or draft rule is rendered directly instead of through Evaluate; the policy's
        // Enabled flag is only reported in the result.
        if (target != null)
        {
            var campaigns = SignatureTemplateEngine.ResolveActiveCampaigns(state.Campaigns, target, profile, now);
            var rendered = SignatureTemplateEngine.RenderSignature(target, profile, campaigns, isReply, state.Policy.DefaultPlacement);
            return new SignaturePreviewResult(rendered.Html, rendered.Text, target, campaigns, placeholders, rendered.Placement, rendered.IsReplyTemplateUsed, state.Policy.Enabled);
        }

        // With no match, the result has empty HTML and text and falls back to the policy's default
        // placement.
        var evaluation = SignatureTemplateEngine.Evaluate(state, profile, isExternal, isReply, now, true);
        return new SignaturePreviewResult(
            evaluation.Rendered?.Html ?? string.Empty,
            evaluation.Rendered?.Text ?? string.Empty,
            evaluation.MatchedRule,
            evaluation.ActiveCampaigns,
            placeholders,
            evaluation.Rendered?.Placement ?? state.Policy.DefaultPlacement,
            evaluation.Rendered?.IsReplyTemplateUsed ?? false,
            state.Policy.Enabled);
    }

    /// <summary>
    /// Rendered effective signature for a principal's own profile.
    /// </summary>
    public async Task<EffectiveUserSignatureDto> GetEffectiveForUserAsync(Principal user, CancellationToken ct = default)
    {
        // The principal's Name is used as the sender address for profile resolution.
        var now = DateTimeOffset.UtcNow;
        var state = _state.Current;
        var profile = await ResolveSenderProfileAsync(user.Name, ct).ConfigureAwait(false);
        var placeholders = profile.ToPlaceholderMap();
        // With the policy off, the first flag is false and everything rendered is empty;
        // placeholders are still returned.
        if (!state.Policy.Enabled)
        {
            return new EffectiveUserSignatureDto(false, false, null, string.Empty, string.Empty, string.Empty, string.Empty, state.Policy.DefaultPlacement, Array.Empty<SignatureCampaign>(), placeholders);
        }

        // The first pass evaluates an external, non-reply message.
        var evaluation = SignatureTemplateEngine.Evaluate(state, profile, true, false, now);
        if (evaluation.MatchedRule is null)
        {
            // Fall back to an internal evaluation, in case only an internal-scoped rule applies.
            evaluation = SignatureTemplateEngine.Evaluate(state, profile, false, false, now);
        }

        // A rule that matched but produced no rendering is reported the same way as no match.
        if (evaluation.MatchedRule is null || evaluation.Rendered is null)
        {
            return new EffectiveUserSignatureDto(true, false, null, string.Empty, string.Empty, string.Empty, string.Empty, state.Policy.DefaultPlacement, Array.Empty<SignatureCampaign>(), placeholders);
        }

        // A reply variant is rendered only for rules that apply to replies; otherwise the reply
        // fields come back empty.
        var replyRendered = evaluation.MatchedRule.ApplyToReplies
            ? SignatureTemplateEngine.RenderSignature(evaluation.MatchedRule, profile, evaluation.ActiveCampaigns, true, state.Policy.DefaultPlacement)
            : null;

        return new EffectiveUserSignatureDto(
            true,
            true,
            evaluation.MatchedRule,
            evaluation.Rendered.Html,
            evaluation.Rendered.Text,
            replyRendered?.Html ?? string.Empty,
            replyRendered?.Text ?? string.Empty,
            evaluation.Rendered.Placement,
            evaluation.ActiveCampaigns,
            placeholders);
    }

    // ------------- Helpers -------------

    private static string NormalizeEmail(string? raw)
        => string.IsNullOrWhiteSpace(raw) ? string.Empty : MailDeliveryPipeline.ExtractBareEmail(raw).Trim().ToLowerInvariant();

    private static string ExtractDomain(string email)
    {
        var at = email.LastIndexOf('@');
        return at > 0 && at < email.Length - 1 ? email[(at + 1)..].ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// Trims, then cuts to maxLen UTF-16 units: "  Acme  " with maxLen 3 becomes "Acm"; null or
    /// whitespace gives an empty string.
    /// </summary>
    private static string Clean(string? raw, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.Trim();
        return trimmed.Length <= maxLen ? trimmed : trimmed[..maxLen];
    }

    /// <summary>
    /// Same trimming and truncation as Clean, but an empty result becomes null so the override
    /// field counts as unset.
    /// </summary>
    private static string? NullIfBlank(string? raw, int maxLen)
    {
        var cleaned = Clean(raw, maxLen);
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Templates are not trimmed, so leading and trailing whitespace survives; null or empty
    /// becomes an empty string.
    /// </summary>
    private static string BoundTemplate(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // 262144 characters is 256 × 1024; longer input is cut off at that length.
        const int maxTemplateLength = 262144;
        return raw.Length <= maxTemplateLength ? raw : raw[..maxTemplateLength];
    }

    /// <summary>
    /// Only domain scope values are lowercased; other scope values keep their case after trimming.
    /// </summary>
    private static string NormalizeScopeValue(SignatureScopeType scope, string? raw)
    {
        var trimmed = (raw ?? string.Empty).Trim();
        return scope switch
        {
            SignatureScopeType.Domain => trimmed.ToLowerInvariant(),
            _ => trimmed,
        };
    }
}
