/*
 * Works out the MTA-STS policy for a mail domain. Patterns configured on the domain are used as
 * they are. Without them, the allowed MX list is built from the domain's DNS MX records, followed
 * by this server's hostname and the cluster HELO names. Build then turns the list into the policy
 * text, the DNS TXT record and the policy id. MX answers are cached per domain for ten minutes,
 * and each query is capped at four seconds.
 */
using System.Collections.Concurrent;
using DnsClient.Protocol;
using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Security.EmailAuth;
using Evribex.Security.Transport;

namespace Evribex.Server.Services;

/// <summary>
/// DnsMxHosts is empty when configured patterns are used. PolicyId is the part of DnsTxtValue after
/// "id=".
/// </summary>
public sealed record MtaStsResolvedPolicy(
  string Domain
, string Mode
, int MaxAgeSeconds
, IReadOnlyList<string> MxPatterns
, bool IsAutomatic
, IReadOnlyList<string> DnsMxHosts
, string PolicyText
, string PolicyId
, string DnsTxtName
, string DnsTxtValue);

public sealed class MtaStsPolicyService(
  ServerNetworkDiagnosticsService networkSvc,
  ClusterNodeHeloService nodeHelo,
  ILogger<MtaStsPolicyService> logger)
{
  private static readonly TimeSpan MxCacheTtl = TimeSpan.FromMinutes(10);
  /// <summary>
  /// Keys ignore case. An entry older than the TTL is no longer served as a hit, but it still
  /// serves as the fallback when a later lookup fails.
  /// </summary>
  private readonly ConcurrentDictionary<string, (DateTimeOffset At, IReadOnlyList<string> Mx)> _mxCache = new(StringComparer.OrdinalIgnoreCase);

  private static DnsClient.LookupClient _dns => SharedDnsLookup.Default;

  /// <summary>Optional MX lookup override used by tests to avoid public DNS.</summary>
  public Func<string, CancellationToken, Task<IReadOnlyList<string>>>? MxLookupOverride { get; set; }

  /// <summary>
  /// Resolves the effective MTA-STS policy for <paramref name="domain"/>: which MX hosts senders may deliver to over TLS, in which mode and for how long.
  /// When no MX patterns are configured, the policy is derived automatically from the domain's real MX records, this server's hostname, and every cluster node HELO name.
  /// </summary>
  public async Task<MtaStsResolvedPolicy> ResolveAsync(MailDomain domain, CancellationToken ct = default)
  {
    // For example, " Example.COM. " becomes "example.com", so cache keys and records use one form.
    string name = domain.Name.Trim().TrimEnd('.').ToLowerInvariant();
    string mode = MtaStsAndDaneValidator.NormalizeMtaStsMode(domain.MtaStsMode);
    int maxAge = MtaStsAndDaneValidator.NormalizeMtaStsMaxAge(domain.MtaStsMaxAgeSeconds);

    IReadOnlyList<string> configured = MtaStsAndDaneValidator.ParseMtaStsMxPatterns(domain.MtaStsMxHosts);
    IReadOnlyList<string> dnsMx = [];
    IReadOnlyList<string> mx;
    // When patterns are configured, DNS is not queried, dnsMx stays empty and IsAutomatic is
    // false.
    if (configured.Count > 0)
    {
      mx = configured;
    }
    else
    {
      dnsMx = await LookupMxAsync(name, ct).ConfigureAwait(false);
      mx = BuildAutomaticMxList(dnsMx, networkSvc.CurrentServerHostName
        , await nodeHelo.GetClusterHeloHostNamesAsync(ct).ConfigureAwait(false));
    }
    return Build(name, mode, maxAge, mx, configured.Count == 0, dnsMx);
  }

  /// <summary>Automatic MX-host allowlist: real MX hosts first, then this server's hostname and the cluster HELO names, normalized.</summary>
  public static IReadOnlyList<string> BuildAutomaticMxList(IEnumerable<string> dnsMxHosts, string serverHostName, IEnumerable<string> nodeHeloNames)
    => MtaStsAndDaneValidator.NormalizeMtaStsMxPatterns(dnsMxHosts.Append(serverHostName).Concat(nodeHeloNames));

  public static MtaStsResolvedPolicy Build(string domainName, string mode, int maxAgeSeconds, IReadOnlyList<string> mx, bool isAutomatic, IReadOnlyList<string> dnsMx)
  {
    string policyText = MtaStsAndDaneValidator.BuildMtaStsPolicyText(mode, mx, maxAgeSeconds);
    (string txtName, string txtValue) = MtaStsAndDaneValidator.BuildMtaStsDnsTxtRecord(domainName, mode, mx, maxAgeSeconds);
    // Takes everything after the first "id=" up to the end of the TXT value, e.g. "v=STSv1;
    // id=abc" gives "abc".
    string policyId = txtValue[(txtValue.IndexOf("id=", StringComparison.OrdinalIgnoreCase) + 3)..];
    return new MtaStsResolvedPolicy(domainName, mode, maxAgeSeconds, mx, isAutomatic, dnsMx, policyText, policyId, txtName, txtValue);
  }

  private async Task<IReadOnlyList<string>> LookupMxAsync(string domain, CancellationToken ct)
  {
    if (MxLookupOverride is not null)
    {
      return await MxLookupOverride(domain, ct).ConfigureAwait(false);
    }
    // Single-label names and .localhost names return an empty list without a query and are not
    // cached.
    if (!domain.Contains('.') || domain.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
    {
      return [];
    }
    // If the key is absent, hit keeps its default and its Mx is null, which the catch block relies
    // on.
    if (_mxCache.TryGetValue(domain, out (DateTimeOffset At, IReadOnlyList<string> Mx) hit) && (DateTimeOffset.UtcNow - hit.At) < MxCacheTtl)
    {
      return hit.Mx;
    }
    try
    {
      using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // The linked source adds a four-second limit on top of the caller's token.
      cts.CancelAfter(TimeSpan.FromSeconds(4));
      DnsClient.IDnsQueryResponse response = await _dns.QueryAsync(domain, DnsClient.QueryType.MX, cancellationToken: cts.Token).ConfigureAwait(false);
      // Hosts are ordered by preference, lowest first. Trailing dots are stripped, names are
      // lowercased, empty names are dropped and duplicates keep their first position.
      IReadOnlyList<string> mx = [.. response.Answers.MxRecords()
        .OrderBy(m => m.Preference)
        .Select(m => m.Exchange.Value.TrimEnd('.').ToLowerInvariant())
        .Where(h => h.Length > 0)
        .Distinct(StringComparer.Ordinal)];
      _mxCache[domain] = (DateTimeOffset.UtcNow, mx);
      return mx;
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
      logger.LogDebug(ex, "MX lookup for MTA-STS policy of {Domain} failed.", domain);
      // Falls back to the cached list, even an expired one, or to an empty list when nothing was
      // cached.
      return hit.Mx ?? [];
    }
  }
}
