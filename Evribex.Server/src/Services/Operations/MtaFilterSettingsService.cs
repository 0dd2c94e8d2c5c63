/*
 * Stores milter and HTTP hook settings for SMTP filtering in a cluster-shared JSON store and keeps
 * a decrypted copy of the hooks for runtime use. Hook secrets are stored in keyring-protected
 * form, and only the cached copies hold plaintext. UpdateAsync applies the caller's change and
 * then Normalize inside the store update, and afterwards rebuilds the decrypted cache.
 * ExecuteAsync loads the cluster state at startup, decrypts it and re-decrypts whenever the
 * store's listener reports a change. The Hooks getter builds the cache on demand if it is read
 * before startup has filled it.
 */
using System.Text.Json;
using System.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp.Filters;
using Evribex.Storage;

namespace Evribex.Server.Services.Operations;

public sealed class MtaFilterSettings
{
    public List<MilterConfig> Milters { get; set; } = [];
    public List<MtaHookConfig> Hooks { get; set; } = [];
}

public sealed class MtaFilterSettingsService : BackgroundService, ISmtpFilterConfigProvider
{
    public const string PurposeAuthHeader = "mta-hook-auth-header";
    public const string PurposeHmac = "mta-hook-hmac";
    /// <summary>
    /// Milters and hooks are capped separately, so up to 20 of each are kept.
    /// </summary>
    public const int MaxEntries = 20;
    /// <summary>
    /// Normalize replaces any DefaultAction outside this set with "accept".
    /// </summary>
    public static readonly string[] DefaultActions = ["accept", "tempfail", "reject"];
    /// <summary>
    /// Hook stages that do not match one of these names after trimming and lowercasing are dropped.
    /// </summary>
    public static readonly string[] StageNames = ["connect", "ehlo", "mail", "rcpt", "data"];
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly ClusterJsonStateStore<MtaFilterSettings> _store;
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _bus;
    private readonly Microsoft.Extensions.Logging.ILogger<MtaFilterSettingsService> _logger;
    /// <summary>
    /// Holds the plaintext hooks and is null until the first decrypt. It is always replaced as a
    /// whole list, and volatile lets lock-free readers in Hooks see the latest list.
    /// </summary>
    private volatile IReadOnlyList<MtaHookConfig>? _runtimeHooks;
    private readonly Lock _runtimeLock = new();

    public MtaFilterSettingsService(
        ServerSecretKeyring keyring,
        IClusterCoordinator cluster,
        IMailEventBus bus,
        IOptions<StorageOptions> storage,
        Microsoft.Extensions.Logging.ILogger<MtaFilterSettingsService> logger)
    {
        _keyring = keyring;
        _bus = bus;
        _logger = logger;
        _store = new ClusterJsonStateStore<MtaFilterSettings>(
            Path.Combine(storage.Value.DataDirectory, "mta-filters.json"),
            "mta_filters_v1", "mta-filters", cluster, logger, Json);
    }

    /// <summary>
    /// The stored form still carries protected secret strings in its hooks.
    /// </summary>
    public MtaFilterSettings Stored => _store.Current;
    public IReadOnlyList<MilterConfig> Milters => _store.Current.Milters;
    public IReadOnlyList<MtaHookConfig> Hooks
    {
        get
        {
            // Fast path: once the cache is set, readers never take the lock.
            var hooks = _runtimeHooks;
            if (hooks is not null) return hooks;
            lock (_runtimeLock)
            {
                // Under the lock, ??= ensures that a single thread decrypts when the cache is
                // still empty. That thread blocks synchronously on the async decrypt.
                _runtimeHooks ??= DecryptAsync(_store.Current.Hooks, CancellationToken.None).GetAwaiter().GetResult();
                return _runtimeHooks;
            }
        }
    }

    public async Task<MtaFilterSettings> UpdateAsync(Action<MtaFilterSettings> change, CancellationToken ct)
    {
        // Normalize runs inside the store's update delegate, so the persisted value is already
        // clipped and clamped. The change delegate mutates that same instance.
        var next = await _store.UpdateAsync(s => { change(s); Normalize(s); return s; }, ct).ConfigureAwait(false);
        // Refreshing the cache here makes new hook secrets visible through Hooks without waiting
        // for the listener callback in ExecuteAsync.
        _runtimeHooks = await DecryptAsync(next.Hooks, ct).ConfigureAwait(false);
        return next;
    }

    /// <summary>
    /// Callers pass PurposeAuthHeader or PurposeHmac so DecryptAsync can unprotect the value with
    /// the matching purpose.
    /// </summary>
    public Task<string> ProtectAsync(string purpose, string? plain, CancellationToken ct) => _keyring.ProtectAsync(purpose, plain, ct);

    public async Task<MtaHookConfig?> RuntimeHookAsync(Guid id, CancellationToken ct)
    {
        // Reads the stored hook rather than the cache and decrypts only that one entry. An unknown
        // id returns null.
        var hook = _store.Current.Hooks.FirstOrDefault(x => x.Id == id);
        return hook is null ? null : (await DecryptAsync([hook], ct).ConfigureAwait(false))[0];
    }

    public static void Normalize(MtaFilterSettings s)
    {
        // Take keeps the first 20 in list order and drops the rest.
        s.Milters = s.Milters.Take(MaxEntries).ToList();
        s.Hooks = s.Hooks.Take(MaxEntries).ToList();
        foreach (var m in s.Milters)
        {
            m.Name = Clip(m.Name, 80); m.Address = Clip(m.Address, 300);
            // Out-of-range values are pulled to the nearest bound, for example 0 becomes 1 and 500
            // becomes 120.
            m.ConnectTimeoutSeconds = Math.Clamp(m.ConnectTimeoutSeconds, 1, 120);
            m.CommandTimeoutSeconds = Math.Clamp(m.CommandTimeoutSeconds, 1, 600);
            m.ContentTimeoutSeconds = Math.Clamp(m.ContentTimeoutSeconds, 1, 1800);
            m.DefaultAction = DefaultActions.Contains(m.DefaultAction) ? m.DefaultAction : "accept";
            m.Order = Math.Clamp(m.Order, 0, 10000);
        }
        foreach (var h in s.Hooks)
        {
            h.Name = Clip(h.Name, 80); h.Url = Clip(h.Url, 1000);
            // For example, [" RCPT", "rcpt", "body"] becomes ["rcpt"].
            h.Stages = h.Stages.Select(x => x.Trim().ToLowerInvariant()).Where(x => StageNames.Contains(x)).Distinct().ToList();
            // Keeps only printable ASCII without spaces or colons, for example "X-Auth: key"
            // becomes "X-Authkey", which is then trimmed and cut to 80 characters.
            h.AuthHeaderName = Clip(new string(h.AuthHeaderName.Where(ch => ch is > ' ' and < (char)127 && ch != ':').ToArray()), 80);
            h.TimeoutSeconds = Math.Clamp(h.TimeoutSeconds, 1, 300);
            // The upper bound is 100 MiB, which is 104,857,600 bytes.
            h.MaxMessageBytes = Math.Clamp(h.MaxMessageBytes, 0, 100 * 1024 * 1024);
            h.DefaultAction = DefaultActions.Contains(h.DefaultAction) ? h.DefaultAction : "accept";
            h.Order = Math.Clamp(h.Order, 0, 10000);
        }
    }

    /// <summary>
    /// Null becomes empty, and the text is trimmed before it is measured, so Clip("  abc  ", 2)
    /// returns "ab".
    /// </summary>
    private static string Clip(string? v, int max)
    {
        var t = (v ?? string.Empty).Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// Builds new hook objects with a copied Stages list and plaintext secrets, so the stored
    /// objects keep their protected values.
    /// </summary>
    private async Task<IReadOnlyList<MtaHookConfig>> DecryptAsync(IEnumerable<MtaHookConfig> stored, CancellationToken ct)
    {
        var list = new List<MtaHookConfig>();
        foreach (var h in stored)
        {
            string auth = string.Empty, hmac = string.Empty;
            // If the first unprotect succeeds and the second fails, the first secret is kept and
            // the second stays empty. The hook is still included, and cancellation still
            // propagates.
            try
            {
                // A null result from the keyring is treated as an empty secret.
                auth = await _keyring.UnprotectAsync(PurposeAuthHeader, h.AuthHeaderValue, ct).ConfigureAwait(false) ?? string.Empty;
                hmac = await _keyring.UnprotectAsync(PurposeHmac, h.HmacSecret, ct).ConfigureAwait(false) ?? string.Empty;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Secrets of MTA hook {Name} could not be decrypted.", h.Name);
            }
            list.Add(new MtaHookConfig
            {
                Id = h.Id, Name = h.Name, Enabled = h.Enabled, Url = h.Url, Stages = [.. h.Stages],
                ApplyInbound = h.ApplyInbound, ApplySubmission = h.ApplySubmission,
                AuthHeaderName = h.AuthHeaderName, AuthHeaderValue = auth, HmacSecret = hmac,
                TimeoutSeconds = h.TimeoutSeconds, DefaultAction = h.DefaultAction,
                IncludeMessage = h.IncludeMessage, MaxMessageBytes = h.MaxMessageBytes, Order = h.Order
            });
        }
        return list;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The store is initialized from the cluster first, so the first decrypt uses the
            // shared state.
            await _store.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            _runtimeHooks = await DecryptAsync(_store.Current.Hooks, stoppingToken).ConfigureAwait(false);
            // The change callback starts the decrypt on Task.Run and returns at once. A failed
            // reload is logged and leaves the previous cache in place.
            await _store.ListenAsync(_bus, stoppingToken, () =>
                _ = Task.Run(async () =>
                {
                    try { _runtimeHooks = await DecryptAsync(_store.Current.Hooks, stoppingToken).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "MTA hook reload failed."); }
                }, stoppingToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
