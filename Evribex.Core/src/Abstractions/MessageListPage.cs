/*
 * Holds one page of message metadata with its total count, and the result of a split-domain
 * routing check: whether to relay, the remote connection details and hop-loop counts.
 */
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

public sealed record MessageListPage(IReadOnlyList<MailMessageMeta> Items, int Total);

public sealed record SplitDomainRouteDecision(
    bool ShouldRelayToRemote,
    bool LoopDetected,
    string RemoteHost,
    int RemotePort,
    string TlsMode,
    string Username,
    string Password,
    string LoopHeaderName,
    string NextHopValue,
    string Reason,
    string? MatchedDomain = null,
    int ObservedHopCount = 0,
    int MaxHopCount = 2);
