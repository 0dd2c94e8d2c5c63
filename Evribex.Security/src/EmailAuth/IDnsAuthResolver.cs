/*
 * Abstracts the DNS lookups used for email authentication: TXT records, host addresses and MX host
 * names for a fully qualified name.
 */
using System.Net;

namespace Evribex.Security.EmailAuth;

public interface IDnsAuthResolver
{
    Task<IReadOnlyList<string>> QueryTxtAsync(string fqdn, CancellationToken ct = default);

    Task<IReadOnlyList<IPAddress>> QueryHostAddressesAsync(string fqdn, CancellationToken ct = default);

    Task<IReadOnlyList<string>> QueryMxHostsAsync(string fqdn, CancellationToken ct = default);
}
