/*
 * Two immutable records hold the outcome of a split-route mail decision: one carries the relay
 * target, TLS mode, credentials and hop counts, and the other is a fuller simulation report that
 * adds the recipient, domain, local delivery and an SMTP preview.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Unlike the decision, this carries only a HasRelayAuth flag, not the username or password.
/// </summary>
public sealed record SplitRouteSimulationResult(
    string Outcome,
    string RecipientEmail,
    string DomainName,
    bool DeliveredLocally,
    string LocalPrincipalDisplayName,
    bool ShouldRelayToRemote,
    bool LoopDetected,
    string RemoteHost,
    int RemotePort,
    CoexistenceRelayTlsMode TlsMode,
    bool HasRelayAuth,
    string LoopHeaderName,
    int ObservedHopCount,
    int MaxHopCount,
    string NextHopValue,
    string SmtpPreview,
    string Reason);

/// <summary>
/// When callers omit the trailing arguments, MatchedDomain is null, ObservedHopCount is 0 and
/// MaxHopCount is 2.
/// </summary>
public sealed record SplitRouteDecision(
    bool ShouldRelayToRemote,
    bool LoopDetected,
    string RemoteHost,
    int RemotePort,
    CoexistenceRelayTlsMode TlsMode,
    string Username,
    string Password,
    string LoopHeaderName,
    string NextHopValue,
    string Reason,
    string? MatchedDomain = null,
    int ObservedHopCount = 0,
    int MaxHopCount = 2);
