using System.Net;

namespace Evribex.Server.Services;

/// <summary>
/// Parses trusted-relay entries (CIDR such as <c>10.0.0.0/8</c>, or a single address) into networks.
/// Entries that do not parse are skipped.
/// </summary>
public static class TrustedRelayResolver
{
    public static IReadOnlyList<IPNetwork> ParseNetworks(IEnumerable<string> entries)
    {
        var networks = new List<IPNetwork>();
        foreach (var raw in entries)
        {
            var entry = raw?.Trim();
            if (string.IsNullOrEmpty(entry)) continue;
            if (IPNetwork.TryParse(entry, out var network))
            {
                networks.Add(network);
            }
            else if (IPAddress.TryParse(entry, out var address))
            {
                networks.Add(new IPNetwork(address, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32));
            }
        }
        return networks;
    }
}
