/*
 * Reads and replaces a DNS record set through Cloudflare's v4 REST API for failover. Every request
 * is built by Req, which adds bearer authentication and a JSON body. ZoneIdAsync turns a zone name
 * into Cloudflare's zone id and caches it, and ListAsync fetches the records of one name and type.
 * SetRecordValuesAsync reconciles the live records against the wanted values by adding, deleting
 * or re-timing single records.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.DnsFailover;

/// <summary>Cloudflare DNS provider. Auth: a single API token (Bearer). Records are created DNS only (not proxied).</summary>
public sealed partial class CloudflareDnsProvider : IDnsFailoverProvider
{
    private readonly HttpClient _http;
    private readonly string _apiToken, _baseUrl;
    /// <summary>
    /// Maps a cleaned zone name to its id with case-insensitive keys; it is filled only by
    /// successful lookups and never cleared.
    /// </summary>
    private readonly Dictionary<string, string> _zoneIds;

    public CloudflareDnsProvider(HttpClient http, string apiToken, string baseUrl = "https://api.cloudflare.com/client/v4")
    {
        _http = http; _apiToken = apiToken; _baseUrl = baseUrl; _zoneIds = new(StringComparer.OrdinalIgnoreCase);
    }

    public string Name => "cloudflare";

    private HttpRequestMessage Req(HttpMethod method, string path, object? body = null)
    {
        // Trimming the slash lets a base URL end in '/' without doubling it, so every path passed
        // in must start with '/'.
        HttpRequestMessage m = new(method, _baseUrl.TrimEnd('/') + path);
        m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
        if (body is not null) m.Content = JsonContent.Create(body);
        return m;
    }

    private async Task<string> ZoneIdAsync(string zone, CancellationToken ct)
    {
        string z = DnsNames.Clean(zone);
        if (_zoneIds.TryGetValue(z, out string? id)) return id;
        using HttpResponseMessage res = await _http.SendAsync(Req(HttpMethod.Get, $"/zones?name={Uri.EscapeDataString(z)}"), ct).ConfigureAwait(false);
        JsonNode? j = await DnsNames.ReadJsonAsync(res, "Cloudflare", ct).ConfigureAwait(false);
        // Takes the id of the first zone in the result; a missing or empty result leaves it null
        // and throws, so failed lookups are never cached.
        string? zid = j?["result"]?.AsArray().FirstOrDefault()?["id"]?.GetValue<string>();
        if (zid == null) throw new DnsProviderException($"Cloudflare zone {z} not found for this token.");
        return _zoneIds[z] = zid;
    }

    private async Task<List<(string Id, string Content, int Ttl)>> ListAsync(string zoneId, string fqdn, string type, CancellationToken ct)
    {
        using HttpResponseMessage res = await _http.SendAsync(
            Req(HttpMethod.Get, $"/zones/{zoneId}/dns_records?type={type}&name={Uri.EscapeDataString(DnsNames.Clean(fqdn))}&per_page=100"), ct).ConfigureAwait(false);
        JsonNode? j = await DnsNames.ReadJsonAsync(res, "Cloudflare", ct).ConfigureAwait(false);
        // Entries without an id are dropped, and a missing content or ttl becomes empty or 0. With
        // per_page=100, only the first page of up to 100 records is read.
        return j?["result"]?.AsArray().Select(r => (Id: r?["id"]?.GetValue<string>() ?? string.Empty,
            Content: r?["content"]?.GetValue<string>() ?? string.Empty, Ttl: r?["ttl"]?.GetValue<int>() ?? 0)).Where(r => r.Id.Length > 0).ToList()
            ?? new();
    }

    public async Task<IReadOnlyList<string>> GetRecordValuesAsync(string zone, string fqdn, string type, CancellationToken ct)
    {
        string zoneId = await ZoneIdAsync(zone, ct).ConfigureAwait(false);
        return (await ListAsync(zoneId, fqdn, type, ct).ConfigureAwait(false)).Select(r => r.Content).ToList();
    }

    public async Task SetRecordValuesAsync(string zone, string fqdn, string type, IReadOnlyList<string> values, int ttl, CancellationToken ct)
    {
        string zoneId = await ZoneIdAsync(zone, ct).ConfigureAwait(false);
        string name = DnsNames.Clean(fqdn);
        List<(string Id, string Content, int Ttl)> existing = await ListAsync(zoneId, fqdn, type, ct).ConfigureAwait(false);
        // Lower-casing into an ordinal set gives the same case-insensitive match as the
        // OrdinalIgnoreCase check used for additions.
        HashSet<string> wanted = values.Select(v => v.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);

        foreach (string v in values.Where(v => existing.All(e => !e.Content.Equals(v, StringComparison.OrdinalIgnoreCase))))
        {
            using HttpResponseMessage add = await _http.SendAsync(Req(HttpMethod.Post, $"/zones/{zoneId}/dns_records",
                new { type, name, content = v, ttl, proxied = false, comment = "evribex DNS failover" }), ct).ConfigureAwait(false);
            await DnsNames.ReadJsonAsync(add, "Cloudflare", ct).ConfigureAwait(false);
        }
        // A kept record whose TTL differs from the requested one gets a PATCH that changes only
        // its ttl.
        foreach ((string Id, string Content, int Ttl) old in existing)
        {
            if (!wanted.Contains(old.Content.ToLowerInvariant()))
            {
                using HttpResponseMessage del = await _http.SendAsync(Req(HttpMethod.Delete, $"/zones/{zoneId}/dns_records/{old.Id}"), ct).ConfigureAwait(false);
                await DnsNames.ReadJsonAsync(del, "Cloudflare", ct).ConfigureAwait(false);
            }
            else if (old.Ttl != ttl)
            {
                using HttpResponseMessage up = await _http.SendAsync(Req(HttpMethod.Patch, $"/zones/{zoneId}/dns_records/{old.Id}", new { ttl }), ct).ConfigureAwait(false);
                await DnsNames.ReadJsonAsync(up, "Cloudflare", ct).ConfigureAwait(false);
            }
        }
    }
}
