/*
 * Reports a ClamAV self-test: whether it was reachable, whether EICAR was detected, latency, host,
 * port and detail.
 */
namespace Evribex.Server.Services;

public sealed record ClamAvSelfTestResultDto(
    bool Reachable,
    bool EicarDetected,
    int LatencyMs,
    string Host,
    int Port,
    string Detail);
