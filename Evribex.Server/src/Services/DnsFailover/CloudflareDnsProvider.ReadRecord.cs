/*
 * Reads a DNS record's JSON node into an id, content and TTL tuple.
 */
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.DnsFailover;

/// <summary>
/// Cloudflare DNS-API provider.
/// </summary>
public sealed partial class CloudflareDnsProvider : IDnsFailoverProvider
{
    /// <summary>
    /// A missing record or missing field falls back to an empty string or a TTL of 0 instead of
    /// throwing.
    /// </summary>
    private static (string Id, string Content, int Ttl) ReadRecord(JsonNode? r)
    {
        return (
            Id: r?["id"]?.GetValue<string>() ?? string.Empty,
            Content: r?["content"]?.GetValue<string>() ?? string.Empty,
            Ttl: r?["ttl"]?.GetValue<int>() ?? 0);
    }
}
