/*
 * Two immutable records carry optional flags, each null when no value is given.
 */
namespace Evribex.Server.Endpoints;

public sealed record MicrosoftCloudGuardSettingsDto(bool? BlockByDefault, bool? ReverseDnsEnabled);

public sealed record MicrosoftCloudDomainDto(bool? Block);
