/*
 * Decides whether an outbound submission of a given recipient count may go ahead and, if it may,
 * adds that count to stored daily counters for several scopes. Under one async lock it reads the
 * rolling window of daily stats and projects each scope's today count plus the new recipients. It
 * then checks the sticky locks and the account daily, account hourly, domain, tenant and
 * server-pool limits, in that order. Last comes a spike test against the sender's trailing
 * average. Rejections publish an event through Reject, and the account daily limit and the spike
 * lock also store an "X" flag that later calls read back; only an accepted submission writes the
 * projected counts and the hourly increment.
 */
namespace Evribex.Security.Outbound;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;
using Evribex.Core.Events;

public sealed partial class OutboundGuard
{
    /// <summary>
    /// Returns the allow/deny result with its flag, code, projected count and baseline average. A
    /// null principal drops the account scope and the hourly gate, and a null tenant drops the
    /// tenant scope.
    /// </summary>
    public async Task<OutboundDecision> EvaluateAndRecordAsync(
        string senderAddress,
        int recipientCount,
        Principal? authenticatedPrincipal = null,
        MailDomain? domain = null,
        Tenant? tenant = null,
        DateOnly? todayOverride = null,
        CancellationToken ct = default)
    {
        // A zero or negative count returns OK here, before the lock is taken and without touching
        // any stored counter.
        if (!_options.Enabled || recipientCount <= 0)
        {
            return new OutboundDecision(true, string.Empty, "OK", "Outbound guard disabled or empty recipient set.", 0, null, false);
        }

        // Trimming and lowercasing make the user scope key and the postmaster prefix checks
        // independent of the caller's casing.
        var sender = senderAddress.Trim().ToLowerInvariant();
        
        // POSTMASTER_BYPASS: unauthenticated null-sender/postmaster/mailer-daemon senders are exempt from limits.
        if (authenticatedPrincipal is null &&
            (string.IsNullOrEmpty(sender) || sender == "<>" ||
             sender.StartsWith("postmaster@", StringComparison.Ordinal) ||
             sender.StartsWith("mailer-daemon@", StringComparison.Ordinal) ||
             (domain?.PostmasterAddress is { Length: > 0 } pm && sender.Equals(pm, StringComparison.OrdinalIgnoreCase))))
        {
            // The bypass needs no authenticated principal, so an authenticated postmaster is
            // counted like any other sender.
            return new OutboundDecision(true, string.Empty, "POSTMASTER_BYPASS", "System/Postmaster address bypasses outbound limits.", 0L, null, false);
        }

        // todayOverride pins the day; otherwise the day is the UTC date, so all daily rows roll
        // over at UTC midnight.
        var today = todayOverride ?? DateOnly.FromDateTime(DateTime.UtcNow);
        // An exemption on either the principal or the domain skips the hourly gate, the server
        // pool limit, the spike test and the server counter, but not the account, domain or tenant
        // limits.
        var isExempt = authenticatedPrincipal?.IsBulkExempt == true || domain?.IsBulkExempt == true;
        // An empty sender maps to "user:<>", so all null-sender traffic shares one user scope.
        var userScope = $"user:{(sender.Length == 0 ? "<>" : sender)}";
        // The account scope is keyed by the principal Id in "N" format (32 hex digits), apart from
        // the address-based user scope.
        var accountScope = authenticatedPrincipal is not null ? $"user:{authenticatedPrincipal.Id:N}" : null;
        var atIdx = sender.LastIndexOf('@');
        var domainName = domain?.Name.ToLowerInvariant() ?? (atIdx >= 0 ? sender[(atIdx + 1)..] : "local");
        var domainScope = $"domain:@{domainName}";
        var tenantScope = tenant is not null ? $"tenant:{tenant.Id:N}" : null;

        // Serializes the read, project and write steps, so two calls on this instance cannot both
        // read the same count and each write count plus their own recipients.
        await _evalLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Math.Max keeps at least one day: RollingWindowDays 7 starts the window seven days
            // back, and 0 or less gives one day. The fetch includes today.
            var windowStart = today.AddDays(-Math.Max(1, _options.RollingWindowDays));
            // This one fetch serves every today count, every flag and the trailing baseline below.
            var stats = await _mailStore.GetOutboundStatsSinceAsync(windowStart, ct).ConfigureAwait(false);
            
            // A scope with no row today counts as 0.
            var currentTodayCount = GetTodayCount(stats, today, userScope);
            var accountTodayCount = accountScope is not null ? GetTodayCount(stats, today, accountScope) : 0L;
            
            // Hierarchy counters: domain, tenant and server-wide non-exempt pool
            var domainTodayCount = GetTodayCount(stats, today, domainScope);
            var tenantTodayCount = tenantScope is not null ? GetTodayCount(stats, today, tenantScope) : 0L;
            var serverNonExemptTodayCount = GetTodayCount(stats, today, "server:non_exempt");
            
            // Projections are what each counter would hold after acceptance; a user at 40 sending
            // to 5 gives proj 45.
            var proj = currentTodayCount + recipientCount;
            var projAccount = accountTodayCount + recipientCount;
            var projDomain = domainTodayCount + recipientCount;
            var projTenant = tenantTodayCount + recipientCount;
            var projServerNonExempt = serverNonExemptTodayCount + recipientCount;

            // Sticky 'X' check for this user
            var userFlag = GetTodayFlag(stats, today, userScope);
            // An "X" stored earlier today rejects every further send for this address until the
            // date changes, because only today's row is read.
            if (userFlag == "X")
            {
                return Reject(proj, null, "USER_LOCKED_TODAY", $"Sender {sender} is locked ('X') for today due to prior outbound policy violation.");
            }

            var accountFlag = accountScope is not null ? GetTodayFlag(stats, today, accountScope) : string.Empty;
            if (accountFlag == "X")
            {
                return Reject(projAccount, null, "USER_LOCKED_TODAY", $"Account {authenticatedPrincipal!.Name} is locked ('X') for today due to prior outbound policy violation.");
            }

            // 1. Per-account daily limit
            if (authenticatedPrincipal is not null && authenticatedPrincipal.OutboundDailyLimit > 0 && projAccount > authenticatedPrincipal.OutboundDailyLimit)
            {
                // Stores "X" with the unchanged count, so the lock sticks while the rejected
                // recipients are not counted.
                await PersistFlagOnlyAsync(today, accountScope!, accountTodayCount, "X", isExempt, ct).ConfigureAwait(false);
                return Reject(projAccount, null, "ACCOUNT_DAILY_LIMIT", $"Account daily recipient limit ({authenticatedPrincipal.OutboundDailyLimit}) exceeded.");
            }

            // 2. Per-account hourly gate
            var hourlyNow = DateTimeOffset.UtcNow;
            // The hourly gate applies only to an authenticated, non-exempt sender whose domain
            // sets a positive hourly limit; its key equals the account scope.
            var hourlyKey = authenticatedPrincipal is not null && !isExempt && domain?.OutboundHourlyLimit > 0
                ? $"user:{authenticatedPrincipal.Id:N}" : null;
            if (hourlyKey is not null)
            {
                var hourlyCount = await GetHourlyCountAsync(hourlyKey, hourlyNow, ct).ConfigureAwait(false);
                if (hourlyCount + recipientCount > domain!.OutboundHourlyLimit)
                {
                    var rejection = Reject(proj, null, "ACCOUNT_HOURLY_LIMIT", $"Hourly sending limit ({domain.OutboundHourlyLimit} recipients per account) reached, try again later.");
                    // Marked temporary with flag "W". No flag is stored, so the rejection lapses
                    // once the hour bucket rolls over.
                    return rejection with { AlertFlag = "W", IsTemporary = true };
                }
            }

            // 3. Per-Domain daily limit
            if (domain is not null && domain.OutboundDailyLimit > 0 && projDomain > domain.OutboundDailyLimit)
            {
                // The domain, tenant and server rejections store nothing, so a later smaller
                // submission that fits can still pass.
                return Reject(proj, null, "DOMAIN_DAILY_LIMIT", $"Domain @{domainName} daily recipient limit ({domain.OutboundDailyLimit}) exceeded.");
            }

            // 4. Per-Tenant daily limit
            if (tenant is not null && tenant.OutboundDailyLimit > 0 && projTenant > tenant.OutboundDailyLimit)
            {
                return Reject(proj, null, "TENANT_DAILY_LIMIT", $"Tenant daily recipient limit ({tenant.OutboundDailyLimit}) exceeded.");
            }

            // 5. Server-wide non-exempt daily ceiling
            if (!isExempt && _options.ServerDailyNonExemptLimit > 0 && projServerNonExempt > _options.ServerDailyNonExemptLimit)
            {
                return Reject(proj, null, "SERVER_POOL_LIMIT", $"Global non-exempt server daily recipient limit ({_options.ServerDailyNonExemptLimit}) exceeded.");
            }

            // Starts from the stored user flag, so a "W" set earlier today carries into today's
            // row.
            var alertFlag = userFlag;
            double? baselineAvg = default;
            var decisionCode = "OK";
            var message = "Outbound volume within policy.";

            // Spike baseline evaluation (non-exempt users only)
            if (!isExempt)
            {
                // The baseline uses only earlier days of this address scope within the window;
                // today's partial row is left out.
                var trailingStats = stats.Where(h => h.Date < today && h.ScopeKey.Equals(userScope, StringComparison.OrdinalIgnoreCase)).ToList();
                // With fewer than MinBaselineDays rows the spike test is skipped, so new senders
                // face only the quotas.
                if (trailingStats.Count >= _options.MinBaselineDays)
                {
                    baselineAvg = trailingStats.Average(h => h.RecipientCount);
                    // MinBaselineDailyRecipients is a floor: with an average of 4, a floor of 20
                    // and a lock multiplier of 5, the lock fires when proj exceeds 100.
                    var baseline = Math.Max(baselineAvg.Value, (double)_options.MinBaselineDailyRecipients);
                    
                    // Lock when today's projected count exceeds the rolling baseline by the lock multiplier.
                    if (_options.SpikeLockMultiplier > 1.0 && proj > baseline * _options.SpikeLockMultiplier)
                    {
                        // Persist the 'X' lock for today
                        await PersistFlagOnlyAsync(today, userScope, currentTodayCount, "X", isExempt, ct).ConfigureAwait(false);
                        // Locks the account scope as well, so the principal stays blocked under
                        // other sender addresses today.
                        if (accountScope is not null)
                        {
                            await PersistFlagOnlyAsync(today, accountScope, accountTodayCount, "X", isExempt, ct).ConfigureAwait(false);
                        }
                        
                        if (_options.AutoLockAccountOnSpike && authenticatedPrincipal is not null)
                        {
                            // Writes a copy of the principal with IsActive set to false.
                            await _mailStore.UpsertPrincipalAsync(authenticatedPrincipal with { IsActive = false }, ct).ConfigureAwait(false);
                        }

                        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OutboundSpikeBlocked", $"Sender {sender} blocked ('X'): {proj} recipients vs {baseline:F1} rolling baseline."));
                        
                        // Returns before any counter update, so the blocked recipients are not
                        // counted; the average reported is the raw one, not the floored baseline.
                        return new OutboundDecision(false, "X", "SPIKE_LOCK", $"Anomalous outbound volume spike blocked ({proj} > {baseline * _options.SpikeLockMultiplier:F0}).", proj, baselineAvg, false);
                    }
                    else if (_options.SpikeWarningMultiplier > 1.0 && proj > baseline * _options.SpikeWarningMultiplier)
                    {
                        // A warning still lets delivery proceed; the "W" is then stored in the
                        // user row below.
                        alertFlag = "W";
                        decisionCode = "SPIKE_WARNING";
                        message = $"Outbound spike warning ('W'): {proj} recipients exceeds {_options.SpikeWarningMultiplier:F1}x baseline ({baseline:F1}), delivery permitted.";
                        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OutboundSpikeWarning", message));
                    }
                }
            }

            // Persist counters and flags
            await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
            {
                Date = today,
                ScopeKey = userScope,
                RecipientCount = proj,
                AlertFlag = alertFlag,
                IsExempt = isExempt,
            }, ct).ConfigureAwait(false);

            // Keep cascading subset counters in OutboundDailyStats (AlertFlag left empty for subsets unless locked)
            if (accountScope is not null)
            {
                // The account row takes "W" from this call, else keeps whatever flag it already
                // had today.
                await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
                {
                    Date = today,
                    ScopeKey = accountScope,
                    RecipientCount = projAccount,
                    AlertFlag = alertFlag == "W" ? "W" : GetTodayFlag(stats, today, accountScope),
                    IsExempt = isExempt,
                }, ct).ConfigureAwait(false);
            }
            
            // Factor new submission into the hierarchy roll-up (domain / tenant / non-exempt global)
            await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
            {
                Date = today,
                ScopeKey = domainScope,
                RecipientCount = projDomain,
                AlertFlag = alertFlag == "W" ? "W" : GetTodayFlag(stats, today, domainScope),
                IsExempt = domain?.IsBulkExempt == true,
            }, ct).ConfigureAwait(false);

            // Tenant and server-pool rows are always written with an empty flag.
            if (tenantScope is not null)
            {
                await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
                {
                    Date = today,
                    ScopeKey = tenantScope,
                    RecipientCount = projTenant,
                    AlertFlag = string.Empty,
                    IsExempt = false,
                }, ct).ConfigureAwait(false);
            }

            // Exempt traffic never adds to the server non-exempt pool.
            if (!isExempt)
            {
                await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
                {
                    Date = today,
                    ScopeKey = "server:non_exempt",
                    RecipientCount = projServerNonExempt,
                    AlertFlag = string.Empty,
                    IsExempt = false,
                }, ct).ConfigureAwait(false);
            }

            if (hourlyKey is not null)
            {
                // Counted only after acceptance, with the same hourlyNow as the gate so both use
                // one hour bucket.
                await AddHourlyAsync(hourlyKey, recipientCount, hourlyNow, ct).ConfigureAwait(false);
            }

            // An accepted result carries "W" or the stored user flag, plus the projected user
            // count.
            return new OutboundDecision(true, alertFlag, decisionCode, message, proj, baselineAvg, false);
        }
        finally
        {
            // Released in finally so a store failure or cancellation does not leave the lock held.
            _evalLock.Release();
        }
    }

    /// <summary>
    /// Writes the count as an absolute value, like the other upserts here; callers pass the stored
    /// count so only the flag changes.
    /// </summary>
    private async Task PersistFlagOnlyAsync(DateOnly date, string scope, long keepCount, string flag, bool isExempt, CancellationToken ct)
    {
        await _mailStore.UpsertOutboundDailyStatAsync(new OutboundDailyStat
        {
            Date = date,
            ScopeKey = scope,
            RecipientCount = keepCount,
            AlertFlag = flag,
            IsExempt = isExempt,
        }, ct).ConfigureAwait(false);
    }

    private OutboundDecision Reject(long projected, double? avg, string code, string message)
    {
        // Every rejection through here publishes "OutboundLimitRejected" prefixed with its code
        // and returns flag "X", though this method stores no flag.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OutboundLimitRejected", $"{code}: {message}"));
        return new OutboundDecision(false, "X", code, message, projected, avg, false);
    }

    /// <summary>
    /// Matches the scope case-insensitively on today's date and takes the first match, or 0 when
    /// none.
    /// </summary>
    private static long GetTodayCount(IReadOnlyList<OutboundDailyStat> stats, DateOnly today, string scope)
        => stats.FirstOrDefault(s => s.Date == today && s.ScopeKey.Equals(scope, StringComparison.OrdinalIgnoreCase))?.RecipientCount ?? 0;

    /// <summary>
    /// Returns the empty string when today has no row for the scope.
    /// </summary>
    private static string GetTodayFlag(IReadOnlyList<OutboundDailyStat> stats, DateOnly today, string scope)
        => stats.FirstOrDefault(s => s.Date == today && s.ScopeKey.Equals(scope, StringComparison.OrdinalIgnoreCase))?.AlertFlag ?? string.Empty;
}
