namespace Evribex.Core.Abstractions;

/// <summary>
/// Host-supplied binding shape for the outbound SMTP queue: the
/// local address to bind, the HELO host name, and optionally the
/// pool and stream the binding belongs to.
/// </summary>
public sealed record OutboundIpBinding(
    string? LocalBindAddress,
    string? HeloHost,
    string? PoolId = null,
    string? StreamSlug = null);
