/*
 * Keeps booking policy settings (a global policy plus per-domain and per-account overrides) in
 * cluster-shared JSON state and resolves the effective policy for a domain or mailbox. Reads go
 * through Current, and every write runs through MutateAsync, which applies the change and then
 * Normalize, so stored keys are trimmed and lower-cased and all values pass the Clean helpers.
 * EffectiveFor layers the global policy, then the domain override, then the account override onto
 * a clone of the global policy. At startup ExecuteAsync runs the cluster listener alongside the
 * initial cluster load, which adopts node-local overrides through MergeLocal.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Who the Scheduling apps may serve, and with what defaults: a global,
/// admin-editable policy plus per-domain and per-account overrides. Clustered via one
/// coordination key — every node enforces identically.
/// </summary>
public sealed class BookingPolicy
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Canonical spelling and order of location kinds; CleanKinds returns kinds in this order,
    /// whatever order or casing the input used.
    /// </summary>
    public static readonly string[] AllLocationKinds = { "inPerson", "phone", "teams", "livekit", "jitsi", "bbb", "link" };
    public List<string> LocationKinds { get; set; } = AllLocationKinds.ToList();
    public int MaxEventTypes { get; set; } = 10;
    public string BrandingText { get; set; } = string.Empty;
    public string PrivacyUrl { get; set; } = string.Empty;
    public Dictionary<string, List<Evribex.Protocols.Booking.BookingTimeRange>> DefaultHours { get; set; }
        = Evribex.Protocols.Booking.BookingAvailability.DefaultWeek();
    public string DefaultTimeZone { get; set; } = "Europe/Berlin";

    /// <summary>Own public booking pages by domain name. Off unless enabled.</summary>
    public bool AllowDomainPages { get; set; }

    /// <summary>Team pages (round-robin, collective). On by default.</summary>
    public bool AllowTeamEvents { get; set; } = true;

    /// <summary>
    /// Deep copy through a JSON round trip, so the clone's lists and dictionaries are separate from
    /// the original's.
    /// </summary>
    public BookingPolicy Clone() =>
        System.Text.Json.JsonSerializer.Deserialize<BookingPolicy>(
            System.Text.Json.JsonSerializer.Serialize(this))!;
}

/// <summary>
/// Each null property inherits from the layer below; a non-null value replaces it wholesale, and
/// lists and the hours dictionary are not merged.
/// </summary>
public sealed class BookingPolicyOverride
{
    public bool? Enabled { get; set; }
    public List<string>? LocationKinds { get; set; }
    public int? MaxEventTypes { get; set; }
    public string? BrandingText { get; set; }
    public string? PrivacyUrl { get; set; }
    public Dictionary<string, List<Evribex.Protocols.Booking.BookingTimeRange>>? DefaultHours { get; set; }
    public string? DefaultTimeZone { get; set; }
    public bool? AllowDomainPages { get; set; }
    public bool? AllowTeamEvents { get; set; }

    /// <summary>
    /// True when the override changes nothing; SetOverrideAsync deletes such entries instead of
    /// storing them.
    /// </summary>
    public bool IsEmpty => Enabled is null && LocationKinds is null && MaxEventTypes is null
        && BrandingText is null && PrivacyUrl is null
        && DefaultHours is null && DefaultTimeZone is null && AllowDomainPages is null && AllowTeamEvents is null;
}

/// <summary>
/// Domains keys are domain names and Accounts keys are mailbox addresses, both trimmed and
/// lower-cased by Normalize.
/// </summary>
public sealed class BookingSettings
{
    public BookingPolicy Global { get; set; } = new();
    public Dictionary<string, BookingPolicyOverride> Domains { get; set; } = new();
    public Dictionary<string, BookingPolicyOverride> Accounts { get; set; } = new();
}

public sealed class BookingSettingsService : BackgroundService
{
    private readonly IMailEventBus _bus;
    private readonly ClusterJsonStateStore<BookingSettings> _state;

    public BookingSettingsService(
        IClusterCoordinator cluster, IMailEventBus bus, IOptions<StorageOptions> storageOptions,
        ILogger<BookingSettingsService> logger)
    {
        _bus = bus;
        _state = new(Path.Combine(storageOptions.Value.DataDirectory, "booking-settings.json"),
                     "booking:settings:v1", "booking-settings", cluster, logger,
                     new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Writes belong in MutateAsync, so that they get normalized.
    /// </summary>
    public BookingSettings Current => _state.Current;

    /// <summary>
    /// Merges a node's local settings into the shared state at cluster start: domain and
    /// account overrides the shared state does not know yet are adopted. Returns null when
    /// there is nothing to add.
    /// </summary>
    public static BookingSettings? MergeLocal(BookingSettings shared, BookingSettings local)
    {
        // Only keys the shared state lacks are adopted; on a conflict the shared override wins.
        // Example: shared has a.com, local has a.com and b.com, so only b.com is added.
        var localDomains = local.Domains.Where(kv => !shared.Domains.ContainsKey(kv.Key)).ToList();
        var localAccounts = local.Accounts.Where(kv => !shared.Accounts.ContainsKey(kv.Key)).ToList();
        if (localDomains.Count == 0 && localAccounts.Count == 0)
        {
            // Null tells the caller there is nothing to merge.
            return null;
        }

        // Candidate merged from the shared state (a deep copy).
        var merged = System.Text.Json.JsonSerializer.Deserialize<BookingSettings>(
            System.Text.Json.JsonSerializer.Serialize(shared)) ?? new BookingSettings();
        foreach (var (domain, ovr) in localDomains)
        {
            // Local overrides are inserted as they are, without cleaning at this point.
            merged.Domains[domain] = ovr;
        }

        foreach (var (account, ovr) in localAccounts)
        {
            merged.Accounts[account] = ovr;
        }

        return merged;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The listener task is created before initialization and awaited only after it, so
            // listening and the initial load overlap; awaiting it keeps ExecuteAsync open until
            // the listener ends.
            var listen = _state.ListenAsync(_bus, stoppingToken);
            await _state.InitializeFromClusterAsync(stoppingToken, MergeLocal).ConfigureAwait(false);
            await listen.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>The policy for one mailbox: the domain's policy with the account
    /// override applied on top, if present.</summary>
    public BookingPolicy EffectiveFor(string email)
    {
        var normalized = (email ?? string.Empty).Trim().ToLowerInvariant();
        var at = normalized.LastIndexOf('@');
        var domain = at >= 0 ? normalized[(at + 1)..] : string.Empty;
        var pol = EffectiveForDomain(domain);
        if (normalized.Length > 0 && Current.Accounts.TryGetValue(normalized, out var ovr))
        {
            Apply(pol, ovr);
        }

        return pol;
    }

    /// <summary>The policy for a domain: the global policy with the domain override
    /// applied, if present.</summary>
    public BookingPolicy EffectiveForDomain(string domain)
    {
        // Apply writes into this clone, not into the global policy held in Current.
        var pol = Current.Global.Clone();
        var key = (domain ?? string.Empty).Trim().ToLowerInvariant();
        if (key.Length > 0 && Current.Domains.TryGetValue(key, out var ovr))
        {
            Apply(pol, ovr);
        }

        return pol;
    }

    /// <summary>
    /// Copies each non-null override field onto pol in place. LocationKinds is filtered again and
    /// MaxEventTypes clamped again; the other values are taken as stored.
    /// </summary>
    private static void Apply(BookingPolicy pol, BookingPolicyOverride o)
    {
        if (o.Enabled is { } enabled)
        {
            pol.Enabled = enabled;
        }

        if (o.LocationKinds is not null)
        {
            pol.LocationKinds = CleanKinds(o.LocationKinds);
        }

        if (o.MaxEventTypes is { } max)
        {
            // Example: 80 becomes 50, -3 becomes 0.
            pol.MaxEventTypes = Math.Clamp(max, 0, 50);
        }

        if (o.BrandingText is not null)
        {
            pol.BrandingText = o.BrandingText;
        }

        if (o.PrivacyUrl is not null)
        {
            pol.PrivacyUrl = o.PrivacyUrl;
        }

        if (o.DefaultHours is not null)
        {
            pol.DefaultHours = o.DefaultHours;
        }

        if (o.DefaultTimeZone is not null)
        {
            pol.DefaultTimeZone = o.DefaultTimeZone;
        }

        if (o.AllowDomainPages is { } allow)
        {
            pol.AllowDomainPages = allow;
        }

        if (o.AllowTeamEvents is { } teams)
        {
            pol.AllowTeamEvents = teams;
        }
    }

    /// <summary>
    /// The global policy is replaced wholesale after cleaning, and Normalize then cleans the whole
    /// document once more.
    /// </summary>
    public Task UpdateGlobalAsync(BookingPolicy policy, CancellationToken ct) => MutateAsync(s =>
    {
        s.Global = CleanPolicy(policy);
    }, ct);

    public Task SetOverrideAsync(string scope, string key, BookingPolicyOverride? ovr, CancellationToken ct)
    {
        // The key is normalized the same way Normalize and EffectiveFor do, so later lookups find
        // it.
        var k = (key ?? string.Empty).Trim().ToLowerInvariant();
        return MutateAsync(s =>
        {
            // Any scope other than "domain" writes to the account overrides.
            var dict = scope == "domain" ? s.Domains : s.Accounts;
            var clean = ovr is null ? null : CleanOverride(ovr);
            // A null override, or one whose fields all end up null, deletes the entry; removing a
            // missing key does nothing.
            if (clean is null || clean.IsEmpty)
            {
                dict.Remove(k);
            }
            else
            {
                dict[k] = clean;
            }
        }, ct);
    }

    /// <summary>
    /// Every write comes through here; the change and Normalize both run inside the store's update
    /// callback on the state it supplies.
    /// </summary>
    private async Task MutateAsync(Action<BookingSettings> change, CancellationToken ct)
    {
        await _state.UpdateAsync(s =>
        {
            change(s);
            return Normalize(s);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Repairs a whole document: null parts get defaults, entries with null values or blank keys
    /// are dropped, keys are trimmed and lower-cased, and every policy and override is cleaned
    /// again.
    /// </summary>
    private static BookingSettings Normalize(BookingSettings s)
    {
        s.Global = CleanPolicy(s.Global ?? new());
        s.Domains = (s.Domains ?? new()).Where(kv => kv.Value is not null && kv.Key.Trim().Length > 0)
            .ToDictionary(kv => kv.Key.Trim().ToLowerInvariant(), kv => CleanOverride(kv.Value!));
        s.Accounts = (s.Accounts ?? new()).Where(kv => kv.Value is not null && kv.Key.Trim().Length > 0)
            .ToDictionary(kv => kv.Key.Trim().ToLowerInvariant(), kv => CleanOverride(kv.Value!));
        return s;
    }

    /// <summary>
    /// Builds a new bounded policy: unknown location kinds are dropped, MaxEventTypes is clamped to
    /// 0..50, branding becomes one line of at most 80 chars, and non-http(s) URLs become empty.
    /// Null hours fall back to DefaultWeek, and a rejected zone falls back to Europe/Berlin.
    /// </summary>
    public static BookingPolicy CleanPolicy(BookingPolicy p) => new()
    {
        Enabled = p.Enabled,
        LocationKinds = CleanKinds(p.LocationKinds),
        MaxEventTypes = Math.Clamp(p.MaxEventTypes, 0, 50),
        BrandingText = CleanText(p.BrandingText, 80),
        PrivacyUrl = CleanUrl(p.PrivacyUrl),
        DefaultHours = CleanHours(p.DefaultHours) ?? Evribex.Protocols.Booking.BookingAvailability.DefaultWeek(),
        DefaultTimeZone = CleanZone(p.DefaultTimeZone) ?? "Europe/Berlin",
        AllowDomainPages = p.AllowDomainPages,
        AllowTeamEvents = p.AllowTeamEvents,
    };

    /// <summary>
    /// Same bounds as CleanPolicy, but null stays null so inheritance is kept. A rejected zone
    /// turns into null (inherit), while a rejected URL becomes an empty string, which still
    /// overrides.
    /// </summary>
    public static BookingPolicyOverride CleanOverride(BookingPolicyOverride o) => new()
    {
        Enabled = o.Enabled,
        LocationKinds = o.LocationKinds is null ? null : CleanKinds(o.LocationKinds),
        MaxEventTypes = o.MaxEventTypes is { } m ? Math.Clamp(m, 0, 50) : null,
        BrandingText = o.BrandingText is null ? null : CleanText(o.BrandingText, 80),
        PrivacyUrl = o.PrivacyUrl is null ? null : CleanUrl(o.PrivacyUrl),
        DefaultHours = o.DefaultHours is null ? null : CleanHours(o.DefaultHours),
        DefaultTimeZone = o.DefaultTimeZone is null ? null : CleanZone(o.DefaultTimeZone),
        AllowDomainPages = o.AllowDomainPages,
        AllowTeamEvents = o.AllowTeamEvents,
    };

    /// <summary>
    /// Intersection with AllLocationKinds in canonical order, matched case-insensitively after
    /// trimming, so duplicates collapse. Example: [" TEAMS", "phone", "fax"] gives ["phone",
    /// "teams"]. Null input gives an empty list.
    /// </summary>
    private static List<string> CleanKinds(IEnumerable<string>? kinds) =>
        BookingPolicy.AllLocationKinds.Where(k => (kinds ?? Array.Empty<string>())
            .Any(x => string.Equals(x?.Trim(), k, StringComparison.OrdinalIgnoreCase))).ToList();

    public static string CleanText(string? s, int max)
    {
        // Line breaks become spaces, then the text is trimmed and cut to max chars. Example: with
        // max 80, a 100-char text keeps its first 80.
        var t = (s ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length > max ? t[..max] : t;
    }

    public static string CleanUrl(string? s)
    {
        var t = (s ?? string.Empty).Trim();
        // Only absolute http or https URLs of up to 500 chars pass, returned in Uri.ToString()
        // form; anything else, empty input included, yields an empty string.
        return t.Length <= 500 && Uri.TryCreate(t, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http")
            ? u.ToString() : string.Empty;
    }

    public static string? CleanZone(string? tz)
    {
        var t = (tz ?? string.Empty).Trim();
        // Empty or over-64-char input gives null, and "utc" in any casing becomes "UTC". Any other
        // name that ICalTimeZones.Resolve maps to the UTC instance is rejected, and all remaining
        // names are kept as typed.
        return t.Length is 0 or > 64 ? null :
            t.Equals("UTC", StringComparison.OrdinalIgnoreCase) ? "UTC" :
            ReferenceEquals(Evribex.Protocols.Calendar.ICalTimeZones.Resolve(t), TimeZoneInfo.Utc) ? null : t;
    }

    /// <summary>Keeps only known days and well-formed ranges, at most six per day. A day
    /// without valid ranges is left out.</summary>
    public static Dictionary<string, List<Evribex.Protocols.Booking.BookingTimeRange>>? CleanHours(
        Dictionary<string, List<Evribex.Protocols.Booking.BookingTimeRange>>? hours)
    {
        // Null input stays null, so CleanPolicy can fall back to the default week and
        // CleanOverride keeps inheritance.
        if (hours is null)
        {
            return null;
        }

        var result = new Dictionary<string, List<Evribex.Protocols.Booking.BookingTimeRange>>();
        // Output keys come from DayKeys, so input keys that match case-insensitively get the
        // canonical spelling and unknown keys are dropped.
        string[] days = Evribex.Protocols.Booking.BookingAvailability.DayKeys;
        foreach (var day in days)
        {
            // If two input keys differ only in case, the first one enumerated is used; a day with
            // no match gives a null list, treated as empty.
            var source = hours.FirstOrDefault(kv => string.Equals(kv.Key, day, StringComparison.OrdinalIgnoreCase)).Value;
            // A range is kept only when it is non-null and passes TryGet; at most the first six
            // valid ranges survive, with start and end trimmed. Example: eight valid ranges leave
            // six.
            var ranges = (source ?? new()).Where(r =>
                r is not null && r.TryGet(out _, out _)).Take(6).Select(r => new Evribex.Protocols.Booking.BookingTimeRange(r.Start.Trim(), r.End.Trim())).ToList();
            if (ranges.Count > 0)
            {
                result[day] = ranges;
            }
        }

        return result;
    }
}
