namespace Evribex.Server.Services.DnsFailover;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Wire helpers shared by the HTTP-API failover providers. Each provider already owns its
/// <see cref="HttpClient"/>; this supplies the FQDN↔relative-name marshalling and the
/// parse-or-throw contract every provider needs.
/// </summary>
internal static class DnsNames
{
    /// <summary>
    /// Trailing dots and case are dropped so absolute and mixed-case names compare equal to the
    /// zone name.
    /// </summary>
    public static string Clean(string name) => name.Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>The record label relative to the zone apex (<c>@</c> for the apex itself), failing
    /// loudly when the FQDN isn't in the zone — writing it as an absolute name would silently create a
    /// relative record under the wrong domain.</summary>
    public static string Relative(string zone, string fqdn)
    {
        string z = Clean(zone), f = Clean(fqdn);
        if (f == z) return "@";
        // The leading dot stops a sibling such as "notexample.com" from passing as inside zone
        // "example.com".
        if (!f.EndsWith("." + z, StringComparison.Ordinal))
            throw new DnsProviderException($"{fqdn} is not in zone {zone}.");
        // This drops the zone and its joining dot, so zone "example.com" (11 chars) and
        // "mx.mail.example.com" leave "mx.mail".
        return f[..^(z.Length + 1)];
    }

    /// <summary>Parses a JSON response, surfacing the provider's own error text on non-success.</summary>
    public static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage resp, string provider, CancellationToken ct)
    {
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // The message carries at most 400 characters of the provider's error body.
            string snippet = body.Length > 400 ? body[..400] : body;
            throw new DnsProviderException($"{provider} API {(int)resp.StatusCode} ({resp.ReasonPhrase}): {snippet}");
        }
        // An empty success body yields null rather than a parse failure, so callers that only
        // check for errors can discard the result.
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
    }
}

/// <summary>
/// Hetzner Cloud authoritative DNS. Authenticates with a Cloud project API token against
/// <c>https://api.hetzner.cloud/v1</c> by default. Record values live on an RRSet (the records of one
/// type named by one FQDN): read = GET the rrset, overwrite = replace its whole record set, clear =
/// DELETE the RRSet. Labels are zone-relative, so the FQDN is translated via
/// <see cref="DnsNames.Relative"/>; a missing RRSet is a 404, which reads as no values (first-time
/// setup). The <c>set_records</c> action replaces records but leaves the RRSet TTL untouched, so the
/// TTL follows via <c>change_ttl</c> only when it drifts — on the common same-TTL write it stays a
/// single action.
/// </summary>
public sealed class HetznerDnsProvider(HttpClient http, string apiToken, string baseUrl = "https://api.hetzner.cloud/v1") : IDnsFailoverProvider
{
    public string Name => "hetzner";

    private HttpRequestMessage Req(HttpMethod method, string path, object? body = null)
    {
        // TrimEnd avoids a double slash, since every path begins with '/'.
        var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
        if (body is not null) req.Content = JsonContent.Create(body);
        return req;
    }

    private static string RrPath(string zone, string fqdn, string type)
        => $"/zones/{Uri.EscapeDataString(DnsNames.Clean(zone))}/rrsets/{Uri.EscapeDataString(DnsNames.Relative(zone, fqdn))}/{type}";

    public async Task<IReadOnlyList<string>> GetRecordValuesAsync(string zone, string fqdn, string type, CancellationToken ct)
    {
        using var resp = await http.SendAsync(Req(HttpMethod.Get, RrPath(zone, fqdn, type)), ct).ConfigureAwait(false);
        // Only 404 maps to an empty result; other failures throw below.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return [];
        var root = await DnsNames.ReadJsonAsync(resp, "Hetzner", ct).ConfigureAwait(false);
        var records = root?["rrset"]?["records"]?.AsArray();
        // Records without a value, or with an empty one, are left out of the list.
        return records is null
            ? []
            : [.. records.Select(r => r?["value"]?.GetValue<string>() ?? string.Empty).Where(v => v.Length > 0)];
    }

    public async Task SetRecordValuesAsync(string zone, string fqdn, string type, IReadOnlyList<string> values, int ttl, CancellationToken ct)
    {
        string path = RrPath(zone, fqdn, type);
        using var getResp = await http.SendAsync(Req(HttpMethod.Get, path), ct).ConfigureAwait(false);
        // Any status but 404 counts as existing, and a failed GET then throws in ReadJsonAsync
        // before anything is written.
        bool exists = getResp.StatusCode != System.Net.HttpStatusCode.NotFound;
        int? currentTtl = null;
        if (exists)
        {
            JsonNode? rrset = await DnsNames.ReadJsonAsync(getResp, "Hetzner", ct).ConfigureAwait(false);
            // A ttl the response omits leaves currentTtl null, which differs from any ttl, so
            // change_ttl then runs.
            currentTtl = rrset?["rrset"]?["ttl"]?.GetValue<int?>();
        }

        if (values.Count == 0)
        {
            if (!exists) return; // nothing to clear
            using var del = await http.SendAsync(Req(HttpMethod.Delete, path), ct).ConfigureAwait(false);
            await DnsNames.ReadJsonAsync(del, "Hetzner", ct).ConfigureAwait(false);
            return;
        }

        var recs = values.Select(v => new { value = v }).ToArray();
        if (!exists)
        {
            // Creation sends the TTL with the records, so no change_ttl follows.
            using var create = await http.SendAsync(Req(HttpMethod.Post, $"/zones/{Uri.EscapeDataString(DnsNames.Clean(zone))}/rrsets",
                new { name = DnsNames.Relative(zone, fqdn), type, ttl, records = recs }), ct).ConfigureAwait(false);
            await DnsNames.ReadJsonAsync(create, "Hetzner", ct).ConfigureAwait(false);
            return;
        }
        using var set = await http.SendAsync(Req(HttpMethod.Post, path + "/actions/set_records", new { records = recs }), ct).ConfigureAwait(false);
        await DnsNames.ReadJsonAsync(set, "Hetzner", ct).ConfigureAwait(false);
        if (currentTtl != ttl)
        {
            using var changeTtl = await http.SendAsync(Req(HttpMethod.Post, path + "/actions/change_ttl", new { ttl }), ct).ConfigureAwait(false);
            await DnsNames.ReadJsonAsync(changeTtl, "Hetzner", ct).ConfigureAwait(false);
        }
    }
}
