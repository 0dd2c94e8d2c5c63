using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Authority wrapper for the global address list. <see cref="ExternalEntries"/>
/// lets the host contribute entries that do not come from the mail store; the
/// host registers the delegate at startup.
/// </summary>
public sealed class DirectoryService : BackgroundService
{
    /// <summary>The kinds a user's profile may present them as in the address
    /// list.</summary>
    public static readonly string[] EntryKinds = ["room", "shared"];

    /// <summary>Cluster KV key: <see cref="DirectorySettings"/> as JSON
    /// (visibility rules, kind overrides, profiles).</summary>
    public const string ClusterKvKey = "directory:settings:v1";
    public const string ClusterInvalidateScope = "directory";

    /// <summary>
    /// Settings changes clear the cache directly. Changes in the mail store itself (principals,
    /// domains) show up only once this TTL has run out.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly RoomService _rooms;

    // Settings live in the cluster-shared store (KV + invalidation bus): admin
    // changes on one node reach all nodes.
    private readonly ClusterJsonStateStore<DirectorySettings> _state;

    /// <summary>The rule target type for "distribution group" membership.</summary>
    public const string GroupRef = "group";
    private static readonly TimeSpan MemberCacheTtl = TimeSpan.FromSeconds(15);
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset At, IReadOnlyList<DirectoryEntry> Entries)> _cache = new();
    // Group → member addresses for the membership targets (rule targets of type
    // "group"); a short-lived per-group cache, invalidated with the directory.
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset At, HashSet<string> Members)> _memberCache = new();

    public DirectoryService(IMailStore store, IClusterCoordinator cluster, IMailEventBus eventBus, RoomService rooms, IOptions<StorageOptions> storageOptions, ILogger<DirectoryService> logger)
    {
        _store = store;
        _eventBus = eventBus;
        _rooms = rooms;
        _state = new ClusterJsonStateStore<DirectorySettings>(
            Path.Combine(storageOptions.Value.DataDirectory, "directory-settings.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The state is loaded from the cluster before listening starts, so invalidations are
            // applied on top of current settings.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(
                _eventBus,
                stoppingToken,
                () =>
                {
                    // Another node changed the settings, so both caches are dropped to match.
                    _cache.Clear();
                    _memberCache.Clear();
                }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Externally supplied entries, merged per tenant into the
    /// listing.</summary>
    public Func<Guid, IReadOnlyList<DirectoryEntry>>? ExternalEntries { get; set; }

    public DirectorySettings Settings => _state.Current;

    /// <summary>Whether the organization's global address list is on (absent = on).</summary>
    public bool IsTenantGalEnabled(Guid tenantId) =>
        !_state.Current.TenantGalEnabled.TryGetValue(tenantId, out var on) || on;

    public bool IsDomainGalEnabled(Guid domainId) =>
        !_state.Current.DomainGalEnabled.TryGetValue(domainId, out var on) || on;

    /// <summary>Is the global address list available for someone in this tenant/domain?</summary>
    public bool IsGalEnabled(Guid tenantId, Guid? domainId) =>
        IsTenantGalEnabled(tenantId) && (domainId is null || IsDomainGalEnabled(domainId.Value));

    /// <summary>A principal's own directory details (title, photo metadata).</summary>
    public DirectoryProfile GetProfile(Guid principalId) =>
        _state.Current.Profiles.TryGetValue(principalId, out var p) ? p : new();

    /// <summary>The visibility rules of an organization, by creation time.</summary>
    public IReadOnlyList<GalVisibilityRule> ListRules(Guid tenantId) =>
        _state.Current.VisibilityRules.Where(r => r.TenantId == tenantId).OrderBy(r => r.CreatedAtUtc).ToArray();

    public GalVisibilityRule? GetRule(Guid ruleId) =>
        _state.Current.VisibilityRules.FirstOrDefault(r => r.Id == ruleId);

    /// <summary>The rules that apply to a viewer: an account rule for them, a
    /// domain rule for their domain, a tenant rule for their organization.</summary>
    public IReadOnlyList<GalVisibilityRule> RulesForViewer(Principal viewer) =>
        _state.Current.VisibilityRules
            .Where(r => r.TenantId == viewer.TenantId && ViewerMatches(r.Viewer, viewer))
            .ToArray();

    /// <summary>
    /// Only account, domain and tenant viewers are matched here; any other type, "group" included,
    /// matches nothing.
    /// </summary>
    private static bool ViewerMatches(GalVisibilityRef v, Principal p) => v.Type switch
    {
        "account" => v.Id == p.Id,
        "domain" => p.DomainId is Guid d && v.Id == d,
        "tenant" => v.Id == p.TenantId,
        _ => false,
    };

    /// <summary>
    /// A tenant target matches every entry, since the listing holds only one tenant.
    /// </summary>
    private static bool TargetMatches(GalVisibilityRef t, DirectoryEntry e, Guid tenantId) => t.Type switch
    {
        "account" => t.Id == e.PrincipalId,
        "domain" => e.DomainId is Guid d && t.Id == d,
        "tenant" => t.Id == tenantId,
        _ => false,
    };

    /// <summary>Is there anything this viewer can see in the address list
    /// (feature on for the organization/domain and at least one matching rule)?</summary>
    public bool IsGalAvailable(Principal viewer) =>
        IsGalEnabled(viewer.TenantId, viewer.DomainId) && RulesForViewer(viewer).Count > 0;

    /// <summary>Why the address list is unavailable for this viewer, in
    /// machine-readable terms (<c>disabled</c>, <c>noRule</c>); null = available.</summary>
    public string? UnavailableReason(Principal viewer)
    {
        // A switched-off address list wins over any rule.
        if (!IsGalEnabled(viewer.TenantId, viewer.DomainId))
        {
            return "disabled";
        }
        return RulesForViewer(viewer).Count == 0 ? "noRule" : null;
    }

    /// <summary>The address-list contents visible to a viewer: only what their
    /// matching visibility rules allow, with resources governed by resource
    /// access rules shown only when those rules let the viewer see them. Empty
    /// when the viewer has no matching rule.</summary>
    public async Task<IReadOnlyList<DirectoryEntry>> ListAsync(Principal viewer, CancellationToken ct = default)
    {
        if (!IsGalEnabled(viewer.TenantId, viewer.DomainId))
        {
            return [];
        }
        // Targets of all matching rules are combined; the viewer sees the union.
        var targets = RulesForViewer(viewer).SelectMany(r => r.Targets).ToArray();
        if (targets.Length == 0)
        {
            return [];
        }
        var unfiltered = await TenantDirectoryAsync(viewer.TenantId, ct).ConfigureAwait(false);

        // A tenant: target naming the viewer's own organization covers everyone.
        var tenantWide = targets.Any(t => t.Type == "tenant" && t.Id == viewer.TenantId);

        // Without resource access rules the visibility targets alone decide.
        // Otherwise a resource with governing rules is decided by those rules.
        var resourceRules = ListResourceRules(viewer.TenantId);
        if (resourceRules.Count == 0)
        {
            // Without resource rules, a tenant-wide target returns the cached list as is.
            return tenantWide ? unfiltered : unfiltered.Where(e => targets.Any(t => TargetMatches(t, e, viewer.TenantId))).ToArray();
        }
        // One viewer context serves all entries, so group memberships are resolved once per
        // listing.
        var context = new ResourceViewer(viewer, this);
        var result = new List<DirectoryEntry>(unfiltered.Count);
        foreach (var entry in unfiltered)
        {
            // A resource with governing access rules is decided only by those rules. The
            // visibility targets are ignored for it, and the continue below skips the target check
            // even when the rules hide it.
            if (entry.Category is { } category)
            {
                var governing = GoverningRules(resourceRules, entry.PrincipalId, entry.DomainId, category, viewer.TenantId);
                if (governing is { Count: > 0 })
                {
                    // Only CanSee counts for the listing; whether the viewer may book has no
                    // effect on it.
                    if ((await DecideByRulesAsync(context, governing, ct).ConfigureAwait(false)).CanSee)
                    {
                        result.Add(entry);
                    }
                    continue;
                }
            }
            if (tenantWide || targets.Any(t => TargetMatches(t, entry, viewer.TenantId)))
            {
                result.Add(entry);
            }
        }
        return result;
    }

    /// <summary>Every entry of an organization, cached for 15 s; the caller
    /// filters.</summary>
    private async Task<IReadOnlyList<DirectoryEntry>> TenantDirectoryAsync(Guid tenantId, CancellationToken ct)
    {
        // Two concurrent misses both build the list; the later write wins. The timestamp is taken
        // after building, so the TTL counts from completion.
        if (_cache.TryGetValue(tenantId, out var cached) && DateTimeOffset.UtcNow - cached.At < CacheTtl)
        {
            return cached.Entries;
        }
        var result = await BuildTenantDirectoryAsync(tenantId, ct).ConfigureAwait(false);
        _cache[tenantId] = (DateTimeOffset.UtcNow, result);
        return result;
    }

    /// <summary>Creates or replaces a visibility rule. Targets are de-duplicated;
    /// the note is a short admin annotation.</summary>
    public async Task<GalVisibilityRule> SaveRuleAsync(GalVisibilityRule rule, string? actor, CancellationToken ct = default)
    {
        // Duplicate targets are dropped by SameAs. Fresh objects are stored, so the saved rule
        // shares no target objects with the caller's.
        var targets = new List<GalVisibilityRef>();
        foreach (var t in rule.Targets)
        {
            if (!targets.Any(x => x.SameAs(t)))
            {
                targets.Add(new() { Type = t.Type, Id = t.Id });
            }
        }
        // The note is trimmed and cut to 200 characters; for example, a 250-character note keeps
        // its first 200. A blank note is stored as null.
        var note = string.IsNullOrWhiteSpace(rule.Note) ? null : rule.Note.Trim().Length > 200 ? rule.Note.Trim()[..200] : rule.Note.Trim();
        // Assigned inside the update delegate.
        GalVisibilityRule saved = null!;
        await _state.UpdateAsync(s =>
        {
            // The existing rule is read inside the update, so CreatedBy and CreatedAtUtc come from
            // the state being modified.
            var existing = s.VisibilityRules.FirstOrDefault(r => r.Id == rule.Id);
            saved = new GalVisibilityRule
            {
                Id = rule.Id,
                TenantId = rule.TenantId,
                Viewer = new() { Type = rule.Viewer.Type, Id = rule.Viewer.Id },
                Targets = targets,
                Note = note,
                CreatedBy = existing?.CreatedBy ?? actor,
                CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
            };
            // Remove-then-add replaces the rule and moves it to the end of the list. ListRules
            // sorts by CreatedAtUtc, so list position does not matter.
            s.VisibilityRules.RemoveAll(r => r.Id == rule.Id);
            s.VisibilityRules.Add(saved);
            return s;
        }, ct).ConfigureAwait(false);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Directory",
            $"Global address list visibility rule {rule.Id} saved: {rule.Viewer.Type} {rule.Viewer.Id} sees {targets.Count} target(s) (by {actor ?? "system"})",
            TenantId: rule.TenantId));
        return saved;
    }

    public async Task<bool> DeleteRuleAsync(Guid ruleId, string? actor, CancellationToken ct = default)
    {
        GalVisibilityRule? removed = null;
        await _state.UpdateAsync(s =>
        {
            removed = s.VisibilityRules.FirstOrDefault(r => r.Id == ruleId);
            if (removed is not null)
            {
                s.VisibilityRules.Remove(removed);
            }
            return s;
        }, ct).ConfigureAwait(false);
        if (removed is null)
        {
            return false;
        }
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Directory",
            $"Global address list visibility rule {ruleId} removed (by {actor ?? "system"})",
            TenantId: removed.TenantId));
        return true;
    }

    /// <summary>Substring search for the GAL picker: case-insensitive match on
    /// name, address, department or title, best hits first. Type-ahead must stay
    /// in sync with what the viewer is allowed to see, hence the listing base.</summary>
    public async Task<IReadOnlyList<DirectoryEntry>> SearchAsync(Principal viewer, string? query,
        int limit = 50, IReadOnlyCollection<string>? types = null, CancellationToken ct = default)
    {
        // Limit is clamped to 1..500; 0 gives 1 and 1000 gives 500.
        limit = Math.Clamp(limit, 1, 500);
        var all = await ListAsync(viewer, ct).ConfigureAwait(false);
        IEnumerable<DirectoryEntry> pool = all;
        if (types is { Count: > 0 })
        {
            // The type filter is case-insensitive.
            pool = pool.Where(e => types.Contains(e.Type, StringComparer.OrdinalIgnoreCase));
        }
        var q = (query ?? string.Empty).Trim();
        if (q.Length == 0)
        {
            // With an empty query, the first entries in listing order are returned: by name, then
            // by address.
            return pool.Take(limit).ToArray();
        }
        // Every word must match at least one field. "ann sales" finds an Anna in Sales.
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Ranking uses the whole query, not single words. Names or addresses that start with it
        // come first, then everything else by name.
        return pool
            .Where(e => words.All(w =>
                e.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                || e.Email.Contains(w, StringComparison.OrdinalIgnoreCase)
                || (e.Department?.Contains(w, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (e.Title?.Contains(w, StringComparison.CurrentCultureIgnoreCase) ?? false)))
            .OrderBy(e => e.Email.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                || e.Name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit)
            .ToArray();
    }

    /// <summary>Switches an organization's global address list on or off. Off
    /// empties its listing.</summary>
    public async Task SetTenantGalEnabledAsync(Guid tenantId, bool enabled, CancellationToken ct = default)
    {
        await _state.UpdateAsync(s =>
        {
            // Absent means on, so enabling removes the key; the dictionary only ever holds
            // switched-off ids.
            if (enabled) { s.TenantGalEnabled.Remove(tenantId); } else { s.TenantGalEnabled[tenantId] = false; }
            return s;
        }, ct).ConfigureAwait(false);
        // This clears the local cache immediately; other nodes clear theirs through the
        // invalidation callback.
        _cache.Clear();
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Directory",
            "Global address list " + (enabled ? "enabled" : "disabled") + " for the organization", TenantId: tenantId));
    }

    /// <summary>Switches a domain's global address list visibility on or off.</summary>
    public async Task SetDomainGalEnabledAsync(Guid domainId, bool enabled, CancellationToken ct = default)
    {
        await _state.UpdateAsync(s =>
        {
            if (enabled) { s.DomainGalEnabled.Remove(domainId); } else { s.DomainGalEnabled[domainId] = false; }
            return s;
        }, ct).ConfigureAwait(false);
        _cache.Clear();
        // The domain is looked up only for the event text. If it is unknown, the id is shown and
        // the event carries no tenant.
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Directory",
            "Global address list " + (enabled ? "enabled" : "disabled") + " for " + (domain?.Name ?? domainId.ToString()),
            TenantId: domain?.TenantId));
    }

    /// <summary>Stores a principal's directory details (cleared profile = default).</summary>
    public async Task SetProfileAsync(Guid principalId, DirectoryProfile profile, CancellationToken ct = default)
    {
        // Kind is trimmed, cut to 16 characters and lowercased before the check, so "Room" is
        // accepted. Any value outside EntryKinds is stored as null.
        var kind = TrimTo(profile.Kind, 16)?.ToLowerInvariant();
        var clean = new DirectoryProfile
        {
            Hidden = profile.Hidden,
            Department = TrimTo(profile.Department, 120),
            Phone = TrimTo(profile.Phone, 64),
            Title = TrimTo(profile.Title, 120),
            Kind = kind is not null && Array.Exists(EntryKinds, k => k == kind) ? kind : null,
            FirstName = TrimTo(profile.FirstName, 64),
            Initials = TrimTo(profile.Initials, 8),
            LastName = TrimTo(profile.LastName, 64),
            Fax = TrimTo(profile.Fax, 64),
            HomePhone = TrimTo(profile.HomePhone, 64),
            Mobile = TrimTo(profile.Mobile, 64),
            Street = TrimTo(profile.Street, 400),
            City = TrimTo(profile.City, 120),
            State = TrimTo(profile.State, 120),
            PostalCode = TrimTo(profile.PostalCode, 20),
            Country = TrimTo(profile.Country, 120),
            Office = TrimTo(profile.Office, 120),
            ManagedBy = TrimTo(profile.ManagedBy, 16)?.ToLowerInvariant(),
        };
        await _state.UpdateAsync(s =>
        {
            // An empty profile is removed rather than stored, so GetProfile hands back a fresh
            // default.
            if (clean.IsEmpty)
            {
                s.Profiles.Remove(principalId);
            }
            else
            {
                s.Profiles[principalId] = clean;
            }
            return s;
        }, ct).ConfigureAwait(false);
        // Profiles do not affect group members, so only the listing cache is cleared.
        _cache.Clear();
    }

    /// <summary>Drops the cached directory listings and group member sets.</summary>
    public void Invalidate()
    {
        _cache.Clear();
        _memberCache.Clear();
    }

    /// <summary>Signature of an address-list contents set: a short digest over
    /// the vCard serialization of the entries in the given order.</summary>
    public static string ComputeTag(IReadOnlyList<DirectoryEntry> entries)
    {
        var sb = new StringBuilder();
        foreach (var e in entries)
        {
            // The tag is order-sensitive and covers the id plus the full vCard. The same entries
            // in another order give a different tag.
            sb.Append(e.PrincipalId).Append('|').Append(ToVCard(e)).Append('\n');
        }
        // The first 16 hex characters are 64 bits of the SHA-256 digest.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16];
    }

    /// <summary>Serializes one address-list entry as a vCard (RFC 6350): the GAL
    /// download format — works with every contacts importer.</summary>
    public static string ToVCard(DirectoryEntry e)
    {
        var sb = new StringBuilder();
        void Line(string text)
        {
            // Each physical line carries at most 75 characters of content, and continuation lines
            // start with one space. For example, 160 characters become 75, then " "+75, then "
            // "+10.
            while (text.Length > 75) // fold long lines
            {
                sb.Append(text.AsSpan(0, 75)).Append("\r\n ");
                text = text[75..];
            }
            sb.Append(text).Append("\r\n");
        }
        Line("BEGIN:VCARD");
        Line("VERSION:3.0");
        // The "N" format gives 32 hex digits without hyphens. The UID stays the same across
        // exports of the same principal.
        Line($"UID:evribex-gal-{e.PrincipalId:N}");
        Line("FN:" + Escape(e.Name));
        if (e.Type == "user")
        {
            // For users, the last word is the family name and the rest is the given name. "Anna
            // Maria Schmidt" gives N:Schmidt;Anna Maria;;;. A one-word name becomes the family
            // name, with an empty given name.
            var parts = e.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var last = parts.Length > 1 ? parts[^1] : e.Name;
            var first = parts.Length > 1 ? string.Join(' ', parts[..^1]) : string.Empty;
            Line($"N:{Escape(last)};{Escape(first)};;;");
        }
        else
        {
            // Non-user entries put the whole name in the family-name slot.
            Line("N:" + Escape(e.Name) + ";;;;");
        }
        // The address is written unescaped.
        Line("EMAIL;TYPE=INTERNET,WORK,PREF:" + e.Email);
        if (!string.IsNullOrWhiteSpace(e.Organization) || !string.IsNullOrWhiteSpace(e.Department))
        {
            Line("ORG:" + Escape(e.Organization ?? string.Empty) + ";" + Escape(e.Department ?? string.Empty));
        }
        if (!string.IsNullOrWhiteSpace(e.Title))
        {
            Line("TITLE:" + Escape(e.Title));
        }
        if (!string.IsNullOrWhiteSpace(e.Phone))
        {
            Line("TEL;TYPE=WORK,VOICE:" + Escape(e.Phone));
        }
        // The categories are fixed German labels; users and unknown types get no CATEGORIES line.
        var category = e.Type switch
        {
            "list" => "Verteilerliste",
            "room" => "Raum",
            "equipment" => "Ressource",
            "shared" => "Freigegebenes Postfach",
            "contact" => "Kontakt",
            _ => null,
        };
        if (category is not null)
        {
            Line("CATEGORIES:" + category);
        }
        Line("END:VCARD");
        return sb.ToString();
    }

    /// <summary>
    /// The backslash is escaped first so the backslashes added for ';' and ',' are not doubled. CR
    /// is dropped and LF becomes \n, so CRLF ends up as \n.
    /// </summary>
    private static string Escape(string v) => v
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace(";", "\\;", StringComparison.Ordinal)
        .Replace(",", "\\,", StringComparison.Ordinal)
        .Replace("\r", string.Empty, StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal);

    private async Task<IReadOnlyList<DirectoryEntry>> BuildTenantDirectoryAsync(Guid tenantId, CancellationToken ct)
    {
        var tenant = await _store.GetTenantByIdAsync(tenantId, ct).ConfigureAwait(false);
        // A missing or inactive tenant yields an empty list, and the caller caches that for the
        // TTL too.
        if (tenant is null || !tenant.IsActive)
        {
            return [];
        }
        var domains = (await _store.ListDomainsAsync(tenantId, ct).ConfigureAwait(false)).ToDictionary(d => d.Id);
        var principals = await _store.ListPrincipalsAsync(tenantId, cancellationToken: ct).ConfigureAwait(false);
        var settings = _state.Current;
        var entries = new List<DirectoryEntry>(principals.Count);
        foreach (var p in principals)
        {
            // Hidden profiles, inactive or deleted principals, and principals of another tenant
            // never reach the list.
            if (!p.IsActive || p.DeletedAtUtc is not null || p.TenantId != tenantId)
            {
                continue;
            }
            var kind = p.Type switch
            {
                PrincipalType.User => "user",
                PrincipalType.DistributionList => "list",
                PrincipalType.Room => "room",
                PrincipalType.Equipment => "equipment",
                _ => (string?)null,
            };
            // Principals whose name has no '@' are left out.
            if (kind is null || !p.Name.Contains('@'))
            {
                continue; // service accounts etc. don't show up
            }
            // Principals without a domain skip this check. A domain id missing from the tenant's
            // domain list also hides the principal.
            if (p.DomainId is Guid d && (!domains.TryGetValue(d, out var domain) || !domain.IsActive || !IsDomainGalEnabled(d)))
            {
                continue; // a switched-off domain vanishes from the address list
            }
            var profile = settings.Profiles.TryGetValue(p.Id, out var pr) ? pr : null;
            if (profile?.Hidden == true)
            {
                continue;
            }
            // Only users may be presented as another kind via their profile; groups, rooms and
            // equipment keep their own type.
            var displayKind = p.Type == PrincipalType.User ? profile?.Kind ?? kind : kind;
            var category = RoomService.IsResource(p) ? _rooms.CategoryOf(p) : null;
            entries.Add(new DirectoryEntry(
                p.Id,
                p.Name.ToLowerInvariant(),
                SharingService.DisplayNameOf(p),
                displayKind,
                profile?.Department,
                profile?.Phone,
                profile?.Title,
                tenant.Name,
                p.DomainId,
                category));
        }
        // External entries are merged without domain filtering; an address that
        // is already listed keeps its local entry.
        var external = ExternalEntries?.Invoke(tenantId);
        if (external is { Count: > 0 })
        {
            // HashSet.Add returns false for an address already present, so an external entry is
            // dropped when a local entry, or an earlier external one, has the same address
            // (case-insensitive).
            var known = entries.Select(e => e.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            entries.AddRange(external.Where(e => known.Add(e.Email)));
        }
        // Sorting by name and then by the ordinal address gives a stable order for unchanged data.
        // ComputeTag depends on entry order.
        return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.Email, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Whitespace-only or null gives null. The cut happens after trimming: "  abcd " with max 2
    /// gives "ab".
    /// </summary>
    internal static string? TrimTo(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : v.Trim().Length <= max ? v.Trim() : v.Trim()[..max];

    // ----- per-resource access rules ------------------------------------------

    /// <summary>An organization's per-resource access rules, by creation time.</summary>
    public IReadOnlyList<ResourceAccessRule> ListResourceRules(Guid tenantId) =>
        _state.Current.ResourceRules.Where(r => r.TenantId == tenantId).OrderBy(r => r.CreatedAtUtc).ToArray();

    public ResourceAccessRule? GetResourceRule(Guid ruleId) =>
        _state.Current.ResourceRules.FirstOrDefault(r => r.Id == ruleId);

    /// <summary>The rules that bind one specific mailbox — its category matches
    /// and its id, domain or tenant matches one of a rule's targets.</summary>
    private static List<ResourceAccessRule> GoverningRules(IEnumerable<ResourceAccessRule> rules, Guid resourceId, Guid? domainId, string category, Guid tenantId) =>
        rules.Where(r =>
            r.TenantId == tenantId &&
            (r.Categories.Count == 0 || r.Categories.Contains(category, StringComparer.OrdinalIgnoreCase)) &&
            r.Targets.Any(t => t.Type switch
            {
                "account" => t.Id == resourceId,
                "domain" => domainId is Guid d && t.Id == d,
                "tenant" => t.Id == tenantId,
                _ => false,
            })).ToList();

    /// <summary>The access rules governing one resource.</summary>
    public IReadOnlyList<ResourceAccessRule> RulesForResource(Principal resource) =>
        GoverningRules(_state.Current.ResourceRules, resource.Id, resource.DomainId, _rooms.CategoryOf(resource), resource.TenantId);

    /// <summary>Who may see and book the resource, as decided by the server. The
    /// resource's governing rules decide; with no governing rules the room's
    /// allowed-bookers setting applies (a "domain" setting limits it to the
    /// resource's domain).</summary>
    public Task<ResourceAccessDecision> EvaluateResourceAsync(Principal viewer, Principal resource, CancellationToken ct = default) =>
        EvaluateResourceAsync(new ResourceViewer(viewer, this), resource, ct);

    /// <summary>Batch form of <see cref="EvaluateResourceAsync(Principal, Principal, CancellationToken)"/>
    /// — one viewer context so the viewer's group memberships and addresses are
    /// resolved once, not once per resource (the room picker). The result is
    /// keyed by the resource's id.</summary>
    public async Task<IReadOnlyDictionary<Guid, ResourceAccessDecision>> EvaluateResourcesAsync(
        Principal viewer, IEnumerable<Principal> resources, CancellationToken ct = default)
    {
        var context = new ResourceViewer(viewer, this);
        var result = new Dictionary<Guid, ResourceAccessDecision>();
        foreach (var resource in resources)
        {
            // A resource given twice keeps the last result under its id.
            result[resource.Id] = await EvaluateResourceAsync(context, resource, ct).ConfigureAwait(false);
        }
        return result;
    }

    private async Task<ResourceAccessDecision> EvaluateResourceAsync(ResourceViewer viewer, Principal resource, CancellationToken ct)
    {
        // A resource of another tenant is neither visible nor bookable, whatever rules exist.
        if (viewer.Principal.TenantId != resource.TenantId)
        {
            return new(false, false, "otherTenant", []);
        }
        var governing = RulesForResource(resource);
        if (governing.Count == 0)
        {
            // No rules: the room's own allowed-bookers setting decides.
            var legacy = _rooms.Get(resource.Id).AllowedBookers switch
            {
                "domain" => viewer.Principal.DomainId == resource.DomainId,
                _ => true,
            };
            return new(legacy, legacy, "legacy", []);
        }
        var match = await DecideByRulesAsync(viewer, governing, ct).ConfigureAwait(false);
        return match;
    }

    /// <summary>Sees/books over a set of rules: the viewer sees the resource if
    /// any rule covers them, and may book if any covering rule grants booking
    /// (group rules match through their members).</summary>
    private static async Task<ResourceAccessDecision> DecideByRulesAsync(ResourceViewer viewer, IReadOnlyList<ResourceAccessRule> governing, CancellationToken ct)
    {
        var see = false;
        var book = false;
        var ids = new List<Guid>();
        // Every governing rule is checked, with no early exit, so the returned ids list all rules
        // that cover the viewer. One covering "book" rule grants booking even if other covering
        // rules say "see".
        foreach (var r in governing)
        {
            if (await viewer.MatchesAsync(r.Viewer, ct).ConfigureAwait(false))
            {
                see = true;
                if (r.Access == "book")
                {
                    book = true;
                }
                ids.Add(r.Id);
            }
        }
        return new(see, book, "rules", ids);
    }

    /// <summary>Creates or replaces a per-resource rule (validate in the manager;
    /// the targets and categories are de-duplicated).</summary>
    public async Task<ResourceAccessRule> SaveResourceRuleAsync(ResourceAccessRule rule, string? actor, CancellationToken ct = default)
    {
        var targets = new List<GalVisibilityRef>();
        foreach (var t in rule.Targets)
        {
            if (!targets.Any(x => x.SameAs(t)))
            {
                targets.Add(new() { Type = t.Type, Id = t.Id });
            }
        }
        // Categories are trimmed and lowercased, and blank ones are dropped. An empty result means
        // the rule applies to every category.
        var categories = rule.Categories.Select(c => c.Trim().ToLowerInvariant()).Where(c => c.Length > 0).Distinct().ToList();
        // Any Access value other than exactly "see", null included, is stored as "book".
        var access = rule.Access == "see" ? "see" : "book";
        var note = string.IsNullOrWhiteSpace(rule.Note) ? null : rule.Note.Trim().Length > 200 ? rule.Note.Trim()[..200] : rule.Note.Trim();
        ResourceAccessRule saved = null!;
        await _state.UpdateAsync(s =>
        {
            var existing = s.ResourceRules.FirstOrDefault(r => r.Id == rule.Id);
            saved = new ResourceAccessRule
            {
                Id = rule.Id,
                TenantId = rule.TenantId,
                Viewer = new() { Type = rule.Viewer.Type, Id = rule.Viewer.Id },
                Targets = targets,
                Categories = categories,
                Access = access,
                Note = note,
                CreatedBy = existing?.CreatedBy ?? actor,
                CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
            };
            s.ResourceRules.RemoveAll(r => r.Id == rule.Id);
            s.ResourceRules.Add(saved);
            return s;
        }, ct).ConfigureAwait(false);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Directory",
            $"Resource access rule {rule.Id} saved: {rule.Viewer.Type} {rule.Viewer.Id} may {access} {targets.Count} target(s) (by {actor ?? "system"})", TenantId: rule.TenantId));
        return saved;
    }

    public async Task<bool> DeleteResourceRuleAsync(Guid ruleId, string? actor, CancellationToken ct = default)
    {
        ResourceAccessRule? removed = null;
        await _state.UpdateAsync(s =>
        {
            removed = s.ResourceRules.FirstOrDefault(r => r.Id == ruleId);
            if (removed is not null)
            {
                s.ResourceRules.Remove(removed);
            }
            return s;
        }, ct).ConfigureAwait(false);
        if (removed is null)
        {
            return false;
        }
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Directory",
            $"Resource access rule {ruleId} removed (by {actor ?? "system"})", TenantId: removed.TenantId));
        return true;
    }

    /// <summary>The member address set of a distribution group / security group,
    /// short-cached; empty for an unknown or member-less group.</summary>
    private async Task<HashSet<string>> GroupMembersAsync(Guid groupId, CancellationToken ct)
    {
        if (_memberCache.TryGetValue(groupId, out var cached) && DateTimeOffset.UtcNow - cached.At < MemberCacheTtl)
        {
            return cached.Members;
        }
        // Members are reduced to bare addresses and compared case-insensitively.
        var members = (await _store.ListMembersAsync(groupId, ct).ConfigureAwait(false))
            .Select(m => SharingService.BareAddress(m))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _memberCache[groupId] = (DateTimeOffset.UtcNow, members);
        return members;
    }

    /// <summary>
    /// The viewer side of a resource evaluation. The viewer's enabled addresses
    /// and their group memberships are resolved once and reused across the rules
    /// and resources it checks. A group: target matches when one of the viewer's
    /// addresses is a member of the group.
    /// </summary>
    private sealed class ResourceViewer(Principal principal, DirectoryService directory)
    {
        public Principal Principal { get; } = principal;

        private HashSet<string>? _addresses;
        private readonly Dictionary<Guid, bool> _groups = new();

        public async Task<bool> MatchesAsync(GalVisibilityRef v, CancellationToken ct)
        {
            switch (v.Type)
            {
                case "account":
                    return v.Id == Principal.Id;
                case "domain":
                    return Principal.DomainId is Guid domainId && v.Id == domainId;
                case "tenant":
                    return v.Id == Principal.TenantId;
                case GroupRef:
                    if (_groups.TryGetValue(v.Id, out var known))
                    {
                        return known;
                    }
                    // Disabled addresses are left out, and the principal's own name counts as an
                    // address. The set is loaded only on the first group check, then reused for
                    // this context.
                    var owned = _addresses ??= (await directory._store.ListAddressesAsync(Principal.Id, ct).ConfigureAwait(false))
                        .Where(a => a.IsEnabled).Select(a => a.Address)
                        .Append(Principal.Name)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var members = await directory.GroupMembersAsync(v.Id, ct).ConfigureAwait(false);
                    // The viewer is a member if any one of their addresses is in the set;
                    // comparison is case-insensitive via the set's comparer.
                    var isMember = owned.Any(members.Contains);
                    // The answer is remembered per group for this context's lifetime: one
                    // ListAsync call or one batch evaluation.
                    _groups[v.Id] = isMember;
                    return isMember;
            }
            return false;
        }
    }
}
