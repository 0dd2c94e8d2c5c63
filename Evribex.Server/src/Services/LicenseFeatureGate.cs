/*
 * Decides, per HTTP request, whether licence-gated routes may go on. UseLicenseGates installs
 * middleware that classifies each request by path and method, resolves the gate from request
 * services and asks it for the matching unlock. Locked requests get a 403 and never reach the next
 * handler. The gate reads a snapshot and the Business demo flag from ClusterLicenseService, caches
 * the combined state for CacheTtl, and drops that cache when the service raises LicenseChanged.
 * Any failure other than cancellation while reading the state is logged and treated as locked.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evribex.Core.Licensing;

namespace Evribex.Server.Services;

/// <summary>
/// Central, independent gates for Microsoft protocols and Business features.
/// State is read from the local licence subsystem only; failures stay locked.
/// </summary>
public sealed record LicenseGateState(LicenseEvaluationSnapshot Snapshot, bool BusinessDemoEnabled)
{
    /// <summary>
    /// Demo mode unlocks Business features without a licensed snapshot: BusinessFeaturesLicensed
    /// false with BusinessDemoEnabled true gives true.
    /// </summary>
    public bool BusinessFeaturesAvailable =>
        Snapshot.BusinessFeaturesLicensed || BusinessDemoEnabled;

    /// <summary>
    /// The demo flag unlocks custom branding in the same way.
    /// </summary>
    public bool CustomBrandingAvailable =>
        Snapshot.CustomBrandingLicensed || BusinessDemoEnabled;
}

public sealed class LicenseFeatureGate
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    private readonly ClusterLicenseService _license;
    private readonly ILogger<LicenseFeatureGate> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Single-permit lock so only one caller reloads licence state at a time; the others wait and
    /// then reuse the entry it stored.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Volatile so the lock-free read in GetStateAsync sees the latest entry, or the null written
    /// by Invalidate.
    /// </summary>
    private volatile CacheEntry? _cache;

    public LicenseFeatureGate(
        ClusterLicenseService license,
        ILogger<LicenseFeatureGate> logger,
        TimeProvider? timeProvider = null)
    {
        _license = license;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
        // A licence change clears the cache, so the next call reloads at once instead of waiting
        // out the TTL.
        _license.LicenseChanged += Invalidate;
    }

    public void Invalidate()
    {
        // Takes no lock; the next GetStateAsync finds null and reloads.
        _cache = null;
    }

    public async ValueTask<LicenseGateState> GetStateAsync(CancellationToken ct = default)
    {
        var cached = _cache;
        var now = _time.GetUtcNow();
        // Fast path without the lock. An entry stored at 12:00:00 expires at 12:00:30, so a call
        // at 12:00:29 returns it and a call at 12:00:30 goes on to refresh.
        if (cached is not null && cached.ExpiresUtc > now)
        {
            return cached.State;
        }

        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the lock is taken, because another caller may have refreshed
            // while this one waited; this way the licence service is queried once per expiry
            // rather than once per waiter.
            cached = _cache;
            now = _time.GetUtcNow();
            if (cached is not null && cached.ExpiresUtc > now)
            {
                return cached.State;
            }

            // Both values are read before the cache is written, so if either call throws, the old
            // cache stays and the exception reaches the caller, while finally still releases the
            // lock.
            var snap = await _license.GetSnapshotAsync(ct).ConfigureAwait(false);
            var businessDemo = await _license.GetBusinessDemoEnabledAsync(ct).ConfigureAwait(false);
            var state = new LicenseGateState(snap, businessDemo);
            // Expiry is counted from after the reads, so slow licence calls don't shorten the
            // cache lifetime.
            _cache = new CacheEntry(state, _time.GetUtcNow() + CacheTtl);
            return state;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async ValueTask<bool> MsProtocolsUnlockedAsync(CancellationToken ct = default)
    {
        try
        {
            var state = await GetStateAsync(ct).ConfigureAwait(false);
            // The cached snapshot may be up to CacheTtl old, but the unlock is checked against the
            // current time.
            return state.Snapshot.MsProtocolsUnlockedAt(_time.GetUtcNow());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Licence state unavailable; Microsoft protocols stay locked.");
            return false;
        }
    }

    public async ValueTask<bool> CustomBrandingAvailableAsync(CancellationToken ct = default)
    {
        try
        {
            var state = await GetStateAsync(ct).ConfigureAwait(false);
            return state.CustomBrandingAvailable;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Licence state unavailable; custom Webmail branding stays locked.");
            return false;
        }
    }

    public async ValueTask<bool> BusinessFeaturesAvailableAsync(CancellationToken ct = default)
    {
        try
        {
            var state = await GetStateAsync(ct).ConfigureAwait(false);
            return state.BusinessFeaturesAvailable;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Licence state unavailable; Business modules stay locked.");
            return false;
        }
    }

    public static IApplicationBuilder UseLicenseGates(IApplicationBuilder app)
    {
        return app.Use(async (ctx, next) =>
        {
            // Requests classified as None pass straight through with no licence lookup.
            var kind = LicenseFeatureRoutes.Classify(ctx.Request.Path.Value, ctx.Request.Method);
            if (kind == LicenseGateKind.None)
            {
                await next();
                return;
            }

            // Resolved per request because this static method has no gate instance of its own.
            var gate = ctx.RequestServices.GetRequiredService<LicenseFeatureGate>();
            switch (kind)
            {
                case LicenseGateKind.MicrosoftProtocol:
                    if (!await gate.MsProtocolsUnlockedAsync(ctx.RequestAborted).ConfigureAwait(false))
                    {
                        await WriteMsProtocolLockedAsync(ctx).ConfigureAwait(false);
                        return;
                    }
                    break;
                // Enterprise admin endpoints use the same Microsoft-protocol unlock, but they
                // answer with JSON instead of plain text.
                case LicenseGateKind.EnterpriseAdmin:
                    if (!await gate.MsProtocolsUnlockedAsync(ctx.RequestAborted).ConfigureAwait(false))
                    {
                        await WriteJsonLockedAsync(ctx, "ENTERPRISE_LICENSE_REQUIRED",
                            "Diese Funktion ist mit Microsoft Outlook / ActiveSync / EWS / MAPI kompatibel und nur mit einer Enterprise-Lizenz oder einem Enterprise-Test verfügbar, beides auf Anfrage (Admin > Lizenz & Cluster).",
                            "This feature is compatible with Microsoft Outlook / ActiveSync / EWS / MAPI and requires an Enterprise license or an Enterprise trial, both on request (Admin > License & cluster).").ConfigureAwait(false);
                        return;
                    }
                    break;
                case LicenseGateKind.BusinessAdmin:
                    if (!await gate.BusinessFeaturesAvailableAsync(ctx.RequestAborted).ConfigureAwait(false))
                    {
                        await WriteJsonLockedAsync(ctx, "BUSINESS_LICENSE_REQUIRED",
                            "Diese Funktion gehört zu Business. Lizenz bestellen oder im Admin unter Lizenz & Cluster \"Business-Funktionen zur Demo aktivieren\".",
                            "This feature is part of Business. Order a license or turn on \"Enable Business features for demo\" in Admin > License & cluster.").ConfigureAwait(false);
                        return;
                    }
                    break;
            }

            // Reached only for a recognised kind whose check passed, or for a kind that no case
            // handles.
            await next();
        });
    }

    /// <summary>
    /// Pairs the state with an absolute expiry time.
    /// </summary>
    private sealed record CacheEntry(LicenseGateState State, DateTimeOffset ExpiresUtc);

    private static async Task WriteMsProtocolLockedAsync(HttpContext ctx)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(
            "Microsoft protocol compatibility (ActiveSync, EWS, MAPI, Autodiscover) requires an Enterprise or trial license on this server.");
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-store";
        ctx.Response.Headers["X-Evribex-License"] = "ms-protocols-locked";
        // The segment match ignores case, so /MAPI/... also gets the extra X-ResponseCode header.
        if (ctx.Request.Path.StartsWithSegments("/mapi", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.Headers["X-ResponseCode"] =
                16.ToString(CultureInfo.InvariantCulture);
        }
        // The length comes from the UTF-8 byte count, not the string length.
        ctx.Response.ContentLength = body.Length;
        await ctx.Response.Body.WriteAsync(body, ctx.RequestAborted).ConfigureAwait(false);
    }

    private static Task WriteJsonLockedAsync(
        HttpContext ctx,
        string error,
        string messageDe,
        string messageEn)
    {
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.Headers.CacheControl = "no-store";
        // Written as JSON with the error code and both language messages. upgradeUrlDe and
        // upgradeUrlEn are filled only for ENTERPRISE_LICENSE_REQUIRED and are null otherwise.
        return ctx.Response.WriteAsJsonAsync(new
        {
            error,
            message = messageDe,
            messageEn,
            upgradeUrl = "https://vendor.example/pricing",
            upgradeUrlDe = error == "ENTERPRISE_LICENSE_REQUIRED"
                ? "https://vendor.example/de/enterprise-anfrage/" : null,
            upgradeUrlEn = error == "ENTERPRISE_LICENSE_REQUIRED"
                ? "https://vendor.example/enterprise-request/" : null
        }, ctx.RequestAborted);
    }
}
