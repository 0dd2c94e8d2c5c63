/*
 * Immutable result of one outbound connection check: target, open flag, optional latency and
 * detail text.
 */
namespace Evribex.Server.Services;

public sealed record OutboundPort25SelfTestDto(
    string TargetHost,
    int TargetPort,
    bool Open,
    int? LatencyMs,
    string Detail);
