/*
 * Relays domain events from the mail event bus to the admin and webmail SignalR hubs, and pushes a
 * process telemetry snapshot to admins every three seconds. ExecuteAsync starts two independent
 * loops that share the stopping token, the mail store, the hub contexts, the optional cluster
 * coordinator and the exception recorder. The event loop first handles cluster invalidation events
 * by reloading local services and notifying clients. It then routes mail, share, exception and
 * trace events to per-user, per-tenant or admin groups. The remaining events go into a trace
 * buffer and are broadcast as EventTrace.
 */
using Microsoft.AspNetCore.SignalR;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Events;

namespace Evribex.Server.Hubs;

/// <summary>
/// Bridges the in-process <see cref="IMailEventBus"/> to SignalR so that connected
/// clients receive live updates without polling. The service runs as a hosted background service.
///
/// Also publishes a 3-second telemetry heartbeat (process + .NET GC + queue depth) on the
/// admin hub so that the dashboard's process panel updates in real time without polling.
/// </summary>
public sealed class RealtimeEventRelayService : BackgroundService
{
    private readonly IMailEventBus              _bus;
    private readonly IMailStore                 _mailStore;
    private readonly IHubContext<AdminTelemetryHub> _adminHub;
    private readonly IHubContext<WebmailHub>         _webmailHub;
    /// <summary>
    /// Each nullable service below is optional; when one is null, the invalidation branch that
    /// would call it is skipped.
    /// </summary>
    private readonly Evribex.Security.Tls.DynamicSniCertificateSelector? _sniSelector;
    private readonly Evribex.Security.Auth.WebAuthnAndStepUpService?    _authService;
    private readonly Evribex.Core.Abstractions.IClusterCoordinator?     _cluster;
    private readonly Evribex.Server.Services.SmtpQueueSettingsService?        _smtpQueueSettings;
    private readonly Evribex.Server.Services.TransactionalSendPolicyService? _txSendPolicy;
    private readonly Evribex.Server.Services.ReputationShieldService?        _reputationShield;
    private readonly Evribex.Server.Services.SecureShareService?              _secureShare;
    private readonly IExceptionRecorder         _exceptions;
    private readonly AdminEventTraceBuffer      _traceBuffer;

    public RealtimeEventRelayService(
        IMailEventBus                eventBus,
        IMailStore                   mailStore,
        IHubContext<AdminTelemetryHub> adminHub,
        IHubContext<WebmailHub>        webmailHub,
        IExceptionRecorder?            exceptionRecorder = null,
        Evribex.Security.Tls.DynamicSniCertificateSelector? sniSelector = null,
        Evribex.Security.Auth.WebAuthnAndStepUpService? authService = null,
        Evribex.Core.Abstractions.IClusterCoordinator? cluster = null,
        AdminEventTraceBuffer?         traceBuffer = null,
        Evribex.Server.Services.SmtpQueueSettingsService? smtpQueueSettings = null,
        Evribex.Server.Services.TransactionalSendPolicyService? txSendPolicy = null,
        Evribex.Server.Services.ReputationShieldService? reputationShield = null,
        Evribex.Server.Services.SecureShareService? secureShare = null)
    {
        _bus          = eventBus;
        _mailStore    = mailStore;
        _adminHub     = adminHub;
        _webmailHub   = webmailHub;
        _sniSelector  = sniSelector;
        _authService  = authService;
        _cluster      = cluster;
        _smtpQueueSettings = smtpQueueSettings;
        _txSendPolicy      = txSendPolicy;
        _reputationShield  = reputationShield;
        _secureShare       = secureShare;
        // The null-object fallback keeps _exceptions non-null, so both loops can record failures
        // and read counts without null checks.
        _exceptions   = exceptionRecorder ?? NullExceptionRecorder.Instance;
        // Only a buffer created here is built with 400; an injected buffer is used as given.
        _traceBuffer  = traceBuffer ?? new AdminEventTraceBuffer(400);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both tasks are started before either is awaited, so the event relay and the heartbeat
        // run concurrently rather than one after the other.
        var pumpEvents  = PumpEventsAsync(stoppingToken);
        var pumpMetrics = PumpMetricsAsync(stoppingToken);
        // WhenAll completes only after both loops have ended, which in practice means after
        // stoppingToken is cancelled.
        await Task.WhenAll(pumpEvents, pumpMetrics).ConfigureAwait(false);
    }

    // ── Domain-event pump ─────────────────────────────────────────────────────

    private async Task PumpEventsAsync(CancellationToken ct)
    {
        // Each event is handled inside its own try, so a failure on one event is recorded and the
        // loop moves on to the next.
        await foreach (var evt in _bus.SubscribeAsync(ct: ct).ConfigureAwait(false))
        {
            try
            {
                // Cluster invalidation events from other nodes reload the local state.
                if (evt is ClusterInvalidationEvent inv)
                {
                    // Scope matching is case-insensitive here, so "TLS" or "All" also match; in
                    // this chain "all" reloads only the TLS certificate selector.
                    if (inv.Scope.Equals("tls", StringComparison.OrdinalIgnoreCase)
                        || inv.Scope.Equals("all", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_sniSelector is not null)
                        {
                            await _sniSelector.LoadFromStoreAsync(_mailStore, ct).ConfigureAwait(false);
                            // This continue is reached only when a selector exists; with no
                            // selector a "tls" scope falls through the later checks, matches none
                            // of them, and ends at the continue after the chain.
                            continue;
                        }
                    }
                    if (inv.Scope.Equals("smtp_queue", StringComparison.OrdinalIgnoreCase)
                        && _smtpQueueSettings is not null)
                    {
                        await _smtpQueueSettings.SyncFromClusterAsync(ct).ConfigureAwait(false);
                        continue;
                    }
                    if (inv.Scope.Equals("transactional_send_policy", StringComparison.OrdinalIgnoreCase)
                        && _txSendPolicy is not null)
                    {
                        await _txSendPolicy.SyncFromClusterAsync(ct).ConfigureAwait(false);
                        continue;
                    }
                    if (inv.Scope.Equals("reputation_shield", StringComparison.OrdinalIgnoreCase)
                        && _reputationShield is not null)
                    {
                        await _reputationShield.SyncFromClusterAsync(ct).ConfigureAwait(false);
                        continue;
                    }
                    // Unlike the branches above, this one runs even when _secureShare is null, so
                    // clients are still told that the policy changed.
                    if (inv.Scope.Equals("secureshare_policy", StringComparison.OrdinalIgnoreCase))
                    {
                        // The reload is skipped when the event came from this node itself; with no
                        // cluster, NodeId is null and the reload is skipped only when OriginNodeId
                        // is also null.
                        if (!string.Equals(inv.OriginNodeId, _cluster?.NodeId, StringComparison.Ordinal)
                            && _secureShare is not null)
                            await _secureShare.SyncPolicyFromClusterAsync(ct).ConfigureAwait(false);

                        // An empty TransferId with Kind "policy" marks this as a policy-wide
                        // change rather than a change to a single transfer.
                        var policyPayload = new { TransferId = string.Empty, Kind = "policy" };
                        await _adminHub.Clients.Group("admins")
                            .SendAsync("SecureShareChanged", policyPayload, ct).ConfigureAwait(false);
                        await _webmailHub.Clients.All
                            .SendAsync("SecureShareChanged", policyPayload, ct).ConfigureAwait(false);
                        continue;
                    }
                    // This prefix check is ordinal and case-sensitive, unlike the scope
                    // comparisons above.
                    if (inv.Scope.StartsWith("session_", StringComparison.Ordinal))
                    {
                        _authService?.ApplyClusterSessionInvalidation(inv.Scope);
                        // principal-wide scope can carry the principal id inline → push to user group.
                        if (inv.Scope.StartsWith("session_principal:", StringComparison.Ordinal))
                        {
                            // For "session_principal:{guid}" the split gives ["session_principal",
                            // "{guid}"]; only parts[1] is parsed, so any further segments are
                            // ignored, and an unparsable id pushes nothing.
                            var parts = inv.Scope.Split(':', StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 && Guid.TryParse(parts[1], out var principalId))
                            {
                                await _webmailHub.Clients.Group(WebmailHub.UserGroup(principalId))
                                    .SendAsync("SessionRevoked", new { PrincipalId = principalId }, ct)
                                    .ConfigureAwait(false);
                            }
                        }
                    }
                    // Every invalidation event ends here, whether or not a branch matched, so
                    // invalidations never reach the trace buffer below.
                    continue;
                }

                switch (evt)
                {
                    case MessageArrivedEvent msg:
                        await _webmailHub.Clients.Group(WebmailHub.UserGroup(msg.PrincipalId))
                            .SendAsync("NewMail", new
                            {
                                msg.MessageId,
                                msg.MailboxId,
                                msg.FromAddress,
                                msg.Subject,
                                msg.TimestampUtc,
                            }, ct).ConfigureAwait(false);
                        // Break rather than continue lets new-mail events also fall through to the
                        // EventTrace broadcast below.
                        break;

                    // Flag changes and expunges both use the MailboxChanged message; the expunge
                    // payload carries no MessageId.
                    case MessageFlagsChangedEvent flags:
                        await _webmailHub.Clients.Group(WebmailHub.UserGroup(flags.PrincipalId))
                            .SendAsync("MailboxChanged", new
                            {
                                flags.MailboxId,
                                flags.MessageId,
                                flags.Uid,
                            }, ct).ConfigureAwait(false);
                        break;

                    case MessageExpungedEvent expunged:
                        await _webmailHub.Clients.Group(WebmailHub.UserGroup(expunged.PrincipalId))
                            .SendAsync("MailboxChanged", new
                            {
                                expunged.MailboxId,
                                expunged.Uid,
                            }, ct).ConfigureAwait(false);
                        break;

                    case SecureShareChangedEvent shareChanged:
                        // The same origin-node rule as the policy branch applies: only events from
                        // other nodes reload the transfer from disk.
                        if (!string.Equals(shareChanged.OriginNodeId, _cluster?.NodeId, StringComparison.Ordinal)
                            && _secureShare is not null)
                            await _secureShare.ReloadTransferFromDiskAsync(
                                shareChanged.TransferId, shareChanged.Kind, ct).ConfigureAwait(false);

                        await _webmailHub.Clients.Group(WebmailHub.UserGroup(shareChanged.OwnerPrincipalId))
                            .SendAsync("SecureShareChanged", new
                            {
                                shareChanged.TransferId,
                                shareChanged.Kind,
                            }, ct).ConfigureAwait(false);

                        // A single payload object is sent to both the server-wide admin group and
                        // the owning tenant's admin group.
                        var adminPayload = new
                        {
                            shareChanged.TransferId,
                            shareChanged.Kind,
                            shareChanged.TenantId,
                        };
                        await _adminHub.Clients.Group("server-admins")
                            .SendAsync("SecureShareChanged", adminPayload, ct).ConfigureAwait(false);
                        await _adminHub.Clients.Group(AdminTelemetryHub.TenantAdminsGroup(shareChanged.TenantId))
                            .SendAsync("SecureShareChanged", adminPayload, ct).ConfigureAwait(false);
                        // This continue, like those of the exception and message-trace cases,
                        // keeps these events out of the trace buffer.
                        continue;

                    case ServerExceptionRecordedEvent exceptionEvent:
                        await _adminHub.Clients.Group("server-admins")
                            .SendAsync("ExceptionAlert", exceptionEvent.Record, ct).ConfigureAwait(false);
                        continue;

                    case MessageTraceRecordedEvent msgTraceEvt:
                    {
                        await _adminHub.Clients.Group("server-admins")
                            .SendAsync("MessageTrace", msgTraceEvt, ct).ConfigureAwait(false);
                        // A null TenantId means the trace goes only to the server-admins group.
                        if (msgTraceEvt.TenantId is { } mtt)
                        {
                            await _adminHub.Clients.Group(AdminTelemetryHub.TenantAdminsGroup(mtt))
                                .SendAsync("MessageTrace", msgTraceEvt, ct).ConfigureAwait(false);
                        }
                        continue;
                    }
                }

                // This point is reached by the three mail events that break out of the switch and
                // by any event type the switch does not list.
                var traceItem = _traceBuffer.Append(evt);
                await _adminHub.Clients.Group("server-admins")
                    .SendAsync("EventTrace", traceItem, ct).ConfigureAwait(false);
                // The tenant fan-out is keyed on the buffered item's TenantId rather than on a
                // field of the raw event.
                if (traceItem.TenantId is { } t)
                {
                    await _adminHub.Clients.Group(AdminTelemetryHub.TenantAdminsGroup(t))
                        .SendAsync("EventTrace", traceItem, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation raised during handling ends the loop quietly; an
                // OperationCanceledException raised while the token is not cancelled falls to the
                // general handler and is recorded.
                return;
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, source: "SignalRRelay", operation: "PumpEvents");
            }
        }
    }

    // ── Telemetry heartbeat (admin hub, 3 s) ──────────────────────────────────

    private async Task PumpMetricsAsync(CancellationToken ct)
    {
        // PeriodicTimer ticks do not pile up, so a slow tick delays the next one instead of
        // queuing extra sends.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        // On cancellation WaitForNextTickAsync throws OperationCanceledException outside the try,
        // so the loop ends by propagating that exception rather than through the return below.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                // The Process object is disposed at the end of each tick, so every snapshot reads
                // fresh values.
                using var proc  = System.Diagnostics.Process.GetCurrentProcess();
                // QueueDepth below is the Count of the list returned for the argument 100, not a
                // separately queried total.
                var       queue = await _mailStore.ListActiveQueueAsync(100, ct).ConfigureAwait(false);

                // The heartbeat goes to the "admins" group, whereas the event traces and alerts
                // above go to "server-admins" and tenant groups.
                await _adminHub.Clients.Group("admins").SendAsync("TelemetryTick", new
                {
                    TimestampUtc        = DateTimeOffset.UtcNow,
                    NodeId              = _cluster?.NodeId ?? Environment.MachineName,
                    ClusterActive       = _cluster?.IsClusterActive ?? false,
                    ActivePeers         = _cluster?.ActivePeerCount ?? 1,
                    WorkingSetMb        = Math.Round(proc.WorkingSet64 / 1_048_576.0, 1),
                    GcMemoryMb          = Math.Round(GC.GetTotalMemory(false) / 1_048_576.0, 1),
                    QueueDepth          = queue.Count,
                    ThreadCount         = proc.Threads.Count,
                    ActiveErrorCount    = _exceptions.ActiveWarningOrHigherCount,
                    TotalErrorCount     = _exceptions.TotalRecordedCount,
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // A failed tick is recorded and the timer keeps running, so one bad snapshot does
                // not stop later heartbeats.
                _exceptions.Record(ex, source: "SignalRRelay", operation: "PumpMetrics");
            }
        }
    }
}
