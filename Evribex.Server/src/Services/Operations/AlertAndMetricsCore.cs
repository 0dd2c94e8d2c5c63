/*
 * Sends ops alerts to a target, returning success plus detail text, and names the kinds of alert
 * transition.
 */
namespace Evribex.Server.Services.Operations;

public interface IOpsAlertDispatcher
{
    Task<(bool Ok, string Detail)> SendAsync(
        OpsAlertTarget target, OpsAlertNotification notification,
        Guid? mailSenderPrincipalId, CancellationToken ct);
}

public enum OpsAlertTransitionKind
{
    Fired,
    Repeat,
    Recovered
}
