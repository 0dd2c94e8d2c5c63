using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

/// <summary>
/// Exposes the relaxed login-credential policy switches ("Allow non-interactive credentials"
/// and "Require MFA on protocols") from the current session policy. It also reports each legacy
/// credential use that the relaxed policy lets through. Each report is a warning log line plus
/// a <c>LegacyCredentialUse</c> event on the mail event bus.
/// </summary>
public sealed class CredentialUsePolicyService : ICredentialUsePolicy
{
    private SessionActivityService _sessions;
    private IMailEventBus _eventBus;
    private Microsoft.Extensions.Logging.ILogger<CredentialUsePolicyService> _logger;

    /// <summary>
    /// Upper bound for the <c>(principal, kind, scope)</c> keys kept for de-duplication. When it
    /// is reached the cache is simply cleared, so a misbehaving client cannot grow it without limit.
    /// </summary>
    private const int MaxTracked = 10000;

    /// <summary>
    /// Minimum spacing between reports (log line and event) for the SAME
    /// (principal, credential kind, scope). A legacy protocol client reconnects far more often
    /// than once an hour, and a report per connection attempt would flood the log and the events stream.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromHours(1);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _lastReport;

    public CredentialUsePolicyService(SessionActivityService sessions, IMailEventBus eventBus, Microsoft.Extensions.Logging.ILogger<CredentialUsePolicyService> logger)
    {
        _sessions = sessions;
        _eventBus = eventBus;
        _logger = logger;
        _lastReport = new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTimeOffset>(System.StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public bool AllowLegacyCredentialUse => _sessions.Policy.AllowLegacyCredentialUse;

    /// <inheritdoc />
    public bool EnforceMfaOnProtocols => _sessions.Policy.EnforceMfaOnProtocols;

    /// <inheritdoc />
    public void ReportLegacyUse(string kind, Principal principal, string scope, System.Net.IPAddress? remoteIp)
    {
        var now = DateTimeOffset.UtcNow;
        // Lower-casing makes the throttle key case-insensitive, so the same kind or scope spelled
        // in different case shares one report window. The "N" format gives 32 hex digits with no
        // hyphens.
        var key = $"{principal.Id:N}|{kind}|{scope}".ToLowerInvariant();

        // Throttled per (principal, kind, scope): both the log line and the event are skipped
        // while the previous report for the same key is younger than ReportInterval.
        if (_lastReport.TryGetValue(key, out var last) && now - last < ReportInterval)
        {
            return;
        }
        // Clearing everything at the limit also restarts the throttle for every key, so each key
        // can report once more right after a clear.
        if (_lastReport.Count >= MaxTracked)
        {
            _lastReport.Clear();
        }
        // The check above and this write are separate steps, so two concurrent calls for the same
        // key can both pass and both report.
        _lastReport[key] = now;

        // A null remote address is shown as "-" in both the log line and the event text.
        _logger.LogWarning("Legacy credential use ({Kind}) by {Account} on {Scope} from {Ip}: allowed only because a relaxed credential policy is active. Migrate this client to an app password, OAuth or a web session.", kind, principal.Name, scope, remoteIp?.ToString() ?? "-");
        // The event carries the same timestamp that was stored for throttling, so the event time
        // matches the start of the next report window.
        _eventBus.Publish(new MailServerEvent(now, "LegacyCredentialUse", $"Legacy credential use ({kind}) by {principal.Name} on {scope} from {remoteIp?.ToString() ?? "-"}.", principal.TenantId));
    }
}
