/*
 * Holds the settings for replicating blobs to peer servers, and turns the configured peer list
 * into a cleaned, deduplicated array of http or https base URLs.
 */
namespace Evribex.Core.Domain;

public sealed class PeerBlobReplicationOptions
{
    public bool Enabled { get; set; }
    public PeerBlobReplicationMode Mode { get; set; }
    public string[] PeerBaseUrls { get; set; } = Array.Empty<string>();
    public int RequestTimeoutSeconds { get; set; } = 10;
    public int ReconcileIntervalSeconds { get; set; } = 300;
    public int AsyncQueueCapacity { get; set; } = 4096;
    public int MaxRetryAttempts { get; set; } = 5;
    public string SharedSecret { get; set; }
    public bool AllowSelfSignedPeerCerts { get; set; }

    /// <summary>
    /// Returns an empty array for a null or empty list. Blank, relative or non-http(s) entries are
    /// dropped, and the remaining entries keep their first-seen order.
    /// </summary>
    public string[] GetNormalizedPeerUrls()
    {
        if (PeerBaseUrls == null || PeerBaseUrls.Length == 0)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>(PeerBaseUrls.Length);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in PeerBaseUrls)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (!Uri.TryCreate(raw.Trim().TrimEnd('/'), UriKind.Absolute, out var uri))
            {
                continue;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            if (seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result.ToArray();
    }
}
