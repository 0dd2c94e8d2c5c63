namespace Evribex.Server.Endpoints;

/// <summary>Body for <c>POST /admin/network/dns-servers</c>: the resolver addresses to apply.</summary>
public sealed record UpdateDnsServersDto(IReadOnlyList<string> DnsServers);
