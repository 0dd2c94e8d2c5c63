using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

/// <summary>
/// Cluster-wide store + event listener for the JMAP CORS origin policy. The
/// policy lives in a local JSON file and in the cluster KV store, and when an
/// admin updates it the change is replicated through the event bus so every
/// node picks it up.
///
/// Three modes:
///   * <c>"allowlist"</c> — explicit origin list (default). Drives strict CORS.
///   * <c>"any-explicit-auth"</c> — echo any valid Origin.
///   * <c>"disabled"</c> — no CORS headers (same-origin / non-browser only).
///
/// Bootstrap: until an admin saves a policy, the service falls back to
/// <c>Jmap:CorsMode</c> + <c>Jmap:CorsAllowedOrigins</c> from appsettings so
/// existing deployments keep working without a UI step.
/// </summary>
public sealed class JmapCorsSettingsService : BackgroundService
{
    public const string ModeAllowlist = "allowlist";
    public const string ModeAnyExplicitAuth = "any-explicit-auth";
    public const string ModeDisabled = "disabled";
    public const int MaxAllowedOrigins = 100;

    public static readonly IReadOnlyList<string> ValidModes = new[]
    {
        ModeAllowlist, ModeAnyExplicitAuth, ModeDisabled,
    };

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly ClusterJsonStateStore<JmapCorsSettingsDocument> _store;
    private readonly IConfiguration _config;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<JmapCorsSettingsService> _logger;

    public JmapCorsSettingsService(
        IConfiguration config,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ILogger<JmapCorsSettingsService> logger)
    {
        _config = config;
        _eventBus = eventBus;
        _logger = logger;

        var dataDir = config["Storage:DataDirectory"]
                      ?? Path.Combine(AppContext.BaseDirectory, "data");
        var localPath = Path.Combine(dataDir, "jmap-cors-settings.json");
        _store = new ClusterJsonStateStore<JmapCorsSettingsDocument>(
            localPath,
            "jmap_cors_settings",
            "jmap-cors",
            cluster,
            logger,
            JsonOpts);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _store.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
        await _store.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the effective policy used by the next request. Reads the
    /// admin-saved document if present; otherwise falls back to
    /// <c>Jmap:CorsMode</c> + <c>Jmap:CorsAllowedOrigins</c> from
    /// <see cref="IConfiguration"/>. Lock-free; safe to call from middleware.
    /// </summary>
    public JmapCorsSettingsSnapshot GetCurrent()
    {
        var doc = _store.Current;
        if (doc.Configured)
        {
            // A saved document whose mode no longer parses is treated as allowlist, the strictest
            // origin-echoing mode, instead of failing the request.
            var normalised = NormalizeMode(doc.Mode) ?? ModeAllowlist;
            return new JmapCorsSettingsSnapshot(
                Mode: normalised,
                AllowedOrigins: doc.AllowedOrigins.ToList(),
                Configured: true,
                EffectiveFromConfig: false,
                AllowCredentials: false,
                UpdatedAtUtc: doc.UpdatedAtUtc,
                UpdatedBy: doc.UpdatedBy);
        }

        // Without a saved document the appsettings policy is re-read on every call, so
        // configuration reloads take effect without a restart.
        var (mode, origins) = ReadFromConfiguration(_config);
        return new JmapCorsSettingsSnapshot(
            Mode: mode,
            AllowedOrigins: origins,
            Configured: false,
            EffectiveFromConfig: origins.Count > 0 ||
                                 !string.Equals(mode, ModeAllowlist, StringComparison.Ordinal),
            AllowCredentials: false,
            UpdatedAtUtc: null,
            UpdatedBy: null);
    }

    /// <summary>
    /// Replace the persisted policy. Returns the new effective snapshot, or
    /// an error string when validation fails.
    /// </summary>
    public async Task<(JmapCorsSettingsSnapshot? Snapshot, string? Error)> UpdateAsync(
        string mode,
        IEnumerable<string>? allowedOrigins,
        string updatedBy,
        CancellationToken ct)
    {
        var normalizedMode = NormalizeMode(mode);
        if (normalizedMode is null)
        {
            return (null, $"Unsupported CORS mode '{mode}'. Valid modes: {string.Join(", ", ValidModes)}.");
        }

        var normalizedOrigins = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in allowedOrigins ?? Array.Empty<string>())
        {
            // Blank entries are skipped silently, but any other unparsable entry rejects the whole
            // update so a partial list is never saved.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var canon = NormalizeOrigin(raw);
            if (canon is null)
            {
                return (null, $"Invalid origin '{raw}'. Origins must use http:// or https:// with host (and optional port) and no path or wildcard.");
            }
            if (seen.Add(canon))
            {
                normalizedOrigins.Add(canon);
            }
            // Checked after the add, so duplicates never count toward the limit: 100 distinct
            // origins pass and the 101st fails.
            if (normalizedOrigins.Count > MaxAllowedOrigins)
            {
                return (null, $"At most {MaxAllowedOrigins} allowed origins can be configured.");
            }
        }

        // The document is persisted through the store, which writes the local file and cluster KV;
        // other nodes pick the change up through the event bus listener.
        var saved = await _store.UpdateAsync(doc =>
        {
            doc.Configured = true;
            doc.Mode = normalizedMode;
            doc.AllowedOrigins = normalizedOrigins;
            doc.UpdatedAtUtc = DateTimeOffset.UtcNow;
            doc.UpdatedBy = updatedBy;
            return doc;
        }, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "JMAP CORS policy updated by {User}: mode={Mode}, origins={Count}",
            updatedBy, saved.Mode, saved.AllowedOrigins.Count);

        // Returns the freshly resolved snapshot rather than the saved document, so callers see the
        // same view as GetCurrent.
        return (GetCurrent(), null);
    }

    /// <summary>
    /// Resolve the <c>Access-Control-Allow-Origin</c> value for a given
    /// request <c>Origin</c> header. Returns null when no header should be
    /// emitted (request origin not allowed, or feature disabled).
    /// <para>
    /// <c>allowlist</c>: case-insensitive match against
    /// <see cref="JmapCorsSettingsSnapshot.AllowedOrigins"/>; the canonical
    /// origin is echoed back. <c>any-explicit-auth</c>: any valid origin is
    /// echoed. <c>disabled</c>: always null; CORS headers are never emitted.
    /// </para>
    /// </summary>
    public string? ResolveAllowedOrigin(string? requestOrigin)
    {
        var snapshot = GetCurrent();
        return EvaluatePolicy(snapshot.Mode, snapshot.AllowedOrigins, requestOrigin);
    }

    /// <summary>
    /// Config-only variant that ignores the cluster-replicated document and
    /// evaluates the appsettings policy.
    /// </summary>
    public static string? ResolveAllowedOriginFromConfig(IConfiguration config, string? requestOrigin)
    {
        var (mode, origins) = ReadFromConfiguration(config);
        return EvaluatePolicy(mode, origins, requestOrigin);
    }

    /// <summary>
    /// Pure decision function — no I/O, no DI.
    /// </summary>
    public static string? EvaluatePolicy(
        string mode,
        IReadOnlyList<string> allowedOrigins,
        string? requestOrigin)
    {
        // The request origin is canonicalised first; a malformed Origin yields no header in every
        // mode, including any-explicit-auth.
        var canonical = NormalizeOrigin(requestOrigin);
        if (canonical is null) return null;
        return mode switch
        {
            ModeDisabled => null,
            ModeAnyExplicitAuth => canonical,
            _ => allowedOrigins.Any(o => string.Equals(o, canonical, StringComparison.OrdinalIgnoreCase))
                ? canonical
                : null,
        };
    }

    /// <summary>
    /// Lenient mode normaliser: accepts any case, trims whitespace.
    /// Returns null for unknown values.
    /// </summary>
    public static string? NormalizeMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return null;
        // Comparison is on the lower-cased, trimmed value, so " AllowList " maps to the constant
        // "allowlist".
        return mode.Trim().ToLowerInvariant() switch
        {
            ModeAllowlist => ModeAllowlist,
            ModeAnyExplicitAuth => ModeAnyExplicitAuth,
            ModeDisabled => ModeDisabled,
            _ => null,
        };
    }

    /// <summary>
    /// Lenient parser that accepts a single origin string and returns its
    /// canonical <c>scheme://host[:port]</c> form, or <c>null</c> if it
    /// fails to parse. Paths / queries / fragments / userinfo / wildcards are
    /// rejected — the policy must be a set of origins, not arbitrary URLs.
    /// </summary>
    public static string? NormalizeOrigin(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        if (trimmed.Contains('*') || trimmed.Length > 256) return null;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
        if (string.IsNullOrEmpty(uri.Host)) return null;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
        if (uri.AbsolutePath.Length > 0 && uri.AbsolutePath != "/") return null;
        return $"{uri.Scheme.ToLowerInvariant()}://{uri.Authority.ToLowerInvariant()}";
    }

    private static (string Mode, List<string> Origins) ReadFromConfiguration(IConfiguration config)
    {
        // An unknown or missing mode in appsettings falls back to allowlist instead of failing
        // startup.
        var mode = NormalizeMode(config["Jmap:CorsMode"]) ?? ModeAllowlist;
        var origins = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddFromSingle(string? val)
        {
            if (string.IsNullOrWhiteSpace(val)) return;
            // A single string value may list several origins separated by commas, semicolons,
            // whitespace or newlines.
            var list = val.Split(new[] { ',', ';', '\n', '\r', ' ' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var item in list)
            {
                var canon = NormalizeOrigin(item);
                // Invalid origins in configuration are dropped silently, unlike UpdateAsync, which
                // rejects them.
                if (canon is null) continue;
                // Extra origins past the limit are ignored here, whereas UpdateAsync returns an
                // error for them.
                if (seen.Add(canon) && origins.Count < MaxAllowedOrigins)
                {
                    origins.Add(canon);
                }
            }
        }
        // Both a scalar value and array-style children under the same key are read, and they share
        // the de-duplication set.
        AddFromSingle(config["Jmap:CorsAllowedOrigins"]);
        foreach (var section in config.GetSection("Jmap:CorsAllowedOrigins").GetChildren())
        {
            AddFromSingle(section.Value);
        }
        return (mode, origins);
    }
}

/// <summary>
/// JSON-serialisable document persisted to the local JSON file + cluster KV +
/// event bus. Carries the stored policy plus a flag indicating whether an
/// admin has saved a value at all (vs falling back to appsettings).
/// </summary>
public sealed class JmapCorsSettingsDocument
{
    /// <summary>Effective policy mode (one of
    /// <see cref="JmapCorsSettingsService.ModeAllowlist"/>,
    /// <see cref="JmapCorsSettingsService.ModeAnyExplicitAuth"/>,
    /// <see cref="JmapCorsSettingsService.ModeDisabled"/>).</summary>
    public string Mode { get; set; } = JmapCorsSettingsService.ModeAllowlist;

    /// <summary>
    /// Explicit list of origins to echo. Empty in <c>allowlist</c> mode
    /// effectively denies all cross-origin browser calls.
    /// </summary>
    public List<string> AllowedOrigins { get; set; } = new();

    /// <summary>False until an admin saves the document; until then the
    /// policy falls back to appsettings.</summary>
    public bool Configured { get; set; }

    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// Immutable view of the resolved policy returned by the service.
/// </summary>
public sealed record JmapCorsSettingsSnapshot(
    string Mode,
    IReadOnlyList<string> AllowedOrigins,
    bool Configured,
    bool EffectiveFromConfig,
    bool AllowCredentials,
    DateTimeOffset? UpdatedAtUtc,
    string? UpdatedBy);
