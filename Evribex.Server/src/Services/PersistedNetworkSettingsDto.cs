/*
 * Immutable record of saved network settings; DnsServers is null when omitted.
 */
namespace Evribex.Server.Services;

public sealed record PersistedNetworkSettingsDto(
    string ServerHostName,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<string>? DnsServers = null);
