/*
 * Request body records for agent-protection actions; each optional positional parameter carries a
 * default value.
 */
namespace Evribex.Server.Endpoints;

public sealed record ApplyReputationPresetRequestDto(string Preset);
public sealed record UnlockCircuitBreakerRequestDto(bool ResetRollingStats = false);
public sealed record ClearIspCooldownRequestDto(string? Domain = null);
public sealed record CheckOutboundDnsblRequestDto(string? IpOrHost = null);
