/*
 * Holds an optional domain name and prefix, each null when omitted.
 */
namespace Evribex.Server.Endpoints;

public sealed record GenerateCanaryTrapRequestDto(string? DomainName = null, string? Prefix = null);
