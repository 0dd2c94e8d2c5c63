/*
 * Looks up TXT, A/AAAA and MX records through the shared default LookupClient. Every exception,
 * including cancellation through ct, goes to the exception recorder instead of reaching the
 * caller. The caller then gets an empty or partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Evribex.Core.Diagnostics;

namespace Evribex.Security.EmailAuth;

/// <summary>
/// Live-DNS-Resolver auf Basis des globalen SharedDnsLookup-Resolvers
/// (eigene DNS-Server / System-Resolver mit DNS-Cache; kein
/// rohes System.Net.Dns).
/// </summary>
public sealed class LiveDnsAuthResolver : IDnsAuthResolver
{
    private readonly IExceptionRecorder _exceptions;

    public LiveDnsAuthResolver(IExceptionRecorder? exceptionRecorder = null)
    {
        // A null recorder is replaced by the no-op instance, so the catch blocks can call Record
        // without a null check.
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    }

    // Globaler, konfigurierbarer Resolver (eigene DNS-Server / System-Resolver).
    // Der LookupClient cached positive Ergebnisse gemäß TTL; fehlgeschlagene
    // Abfragen werden nicht gecacht.
    private static LookupClient Dns => SharedDnsLookup.Default;

    public async Task<IReadOnlyList<string>> QueryTxtAsync(string fqdn, CancellationToken ct = default)
    {
        try
        {
            // DnsClient setzt die mehrteiligen DNS-Zeichenketten des TXT-Records
            // bereits korrekt zusammen → Text-Properties zu einem String verketten.
            var response = await Dns.QueryAsync(fqdn, QueryType.TXT, cancellationToken: ct).ConfigureAwait(false);
            // Yields one entry per TXT record, with its string parts joined without a separator.
            // For example, the parts "v=spf1 " and "-all" become "v=spf1 -all".
            return response.Answers.TxtRecords()
                .Select(t => string.Concat(t.Text))
                .ToArray();
        }
        catch (Exception ex)
        {
            // The result is the same as for a name without TXT records, so callers cannot tell a
            // failure from an empty answer.
            _exceptions.Record(ex, "DnsAuth", "TXT:" + fqdn);
            return Array.Empty<string>();
        }
    }

    public async Task<IReadOnlyList<IPAddress>> QueryHostAddressesAsync(string fqdn, CancellationToken ct = default)
    {
        var result = new List<IPAddress>();
        try
        {
            // A is queried before AAAA, so if the AAAA query throws, the IPv4 addresses already
            // added are still returned.
            var a = await Dns.QueryAsync(fqdn, QueryType.A, cancellationToken: ct).ConfigureAwait(false);
            result.AddRange(a.Answers.ARecords().Select(r => r.Address));
            var aaaa = await Dns.QueryAsync(fqdn, QueryType.AAAA, cancellationToken: ct).ConfigureAwait(false);
            result.AddRange(aaaa.Answers.AaaaRecords().Select(r => r.Address));
        }
        catch (Exception ex)
        {
            _exceptions.Record(ex, "DnsAuth", "A/AAAA:" + fqdn);
        }
        return result;
    }

    public async Task<IReadOnlyList<string>> QueryMxHostsAsync(string fqdn, CancellationToken ct = default)
    {
        try
        {
            var response = await Dns.QueryAsync(fqdn, QueryType.MX, cancellationToken: ct).ConfigureAwait(false);
            // Lowest preference comes first, and the stable sort keeps answer order for ties. The
            // trailing root dot is stripped, so "mx1.example.com." becomes "mx1.example.com".
            return response.Answers.MxRecords()
                .OrderBy(r => r.Preference)
                .Select(r => r.Exchange.Value.TrimEnd('.'))
                .ToArray();
        }
        catch (Exception ex)
        {
            _exceptions.Record(ex, "DnsAuth", "MX:" + fqdn);
            return Array.Empty<string>();
        }
    }
}
