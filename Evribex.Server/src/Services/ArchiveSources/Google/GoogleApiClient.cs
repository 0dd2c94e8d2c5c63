using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>Google API HTTP plumbing shared by Gmail and Vault.  Requests go to an
/// explicit base Uri — never anything in the JSON body. Every call fetches a token
/// from the token provider, which is invalidated and asked again once on a 401.</summary>
public sealed class GoogleApiClient
{
    private readonly Func<HttpClient> _httpFactory;
    private readonly GoogleTokenProvider _tokens;

    public GoogleApiClient(Func<HttpClient> httpFactory, GoogleTokenProvider tokens)
    {
        _httpFactory = httpFactory;
        _tokens = tokens;
    }

    public GoogleTokenProvider Tokens => _tokens;

    /// <summary>GET and parse the JSON body.</summary>
    public async Task<JsonDocument> GetJsonAsync(Uri url, string what,
        GoogleServiceAccountKey key, string? subject, string scope,
        TimeProvider clock, CancellationToken ct)
    {
        using var resp = await SendAsync(url, what, key, subject, scope, clock, ct).ConfigureAwait(false);
        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(s, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>GET (HttpCompletionOption.ResponseHeadersRead); the caller disposes the
    /// response. A 401 re-mints once; every other failure is GoogleHttp.Translate.</summary>
    public async Task<HttpResponseMessage> SendAsync(Uri url, string what,
        GoogleServiceAccountKey key, string? subject, string scope,
        TimeProvider clock, CancellationToken ct)
    {
        // The loop runs at most twice: attempt 0 may retry after a 401, and attempt 1 either
        // returns or throws, so a second 401 is translated like any other failure.
        for (var attempt = 0; ; attempt++)
        {
            // The token is fetched inside the loop so the retry after Invalidate gets a newly
            // minted one rather than the rejected cached token.
            var token = await _tokens.GetAccessTokenAsync(key, subject, scope, clock, ct).ConfigureAwait(false);
            // A request message can be sent only once, so each attempt builds its own.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var resp = await _httpFactory().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // On success the response is handed over undisposed; the caller owns it and its unread
            // content stream.
            if (resp.IsSuccessStatusCode) return resp;
            // Failed responses are disposed here on both paths, whether retrying or throwing.
            using (resp)
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    _tokens.Invalidate(key, subject, scope);
                    continue;
                }
                // The error body is capped at 64 KiB so a large error page cannot be read whole
                // into memory.
                var body = await GoogleHttp.ReadBoundedStringAsync(resp.Content, 64 * 1024, ct).ConfigureAwait(false);
                throw GoogleHttp.Translate(resp, body, what, clock);
            }
        }
    }

    /// <summary>Query-string URI under an explicit API root. The path is appended to
    /// the base Uri without its trailing slash; parameter values are
    /// percent-escaped; null parameters are omitted.</summary>
    public static Uri Build(Uri baseUrl, string path,
        IEnumerable<KeyValuePair<string, string?>> query)
    {
        var sb = new StringBuilder(baseUrl.AbsoluteUri.TrimEnd('/'))
            .Append('/').Append(path.TrimStart('/'));
        var first = true;
        foreach (var (k, v) in query)
        {
            if (v is null) continue;
            sb.Append(first ? '?' : '&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
            first = false;
        }
        return new Uri(sb.ToString());
    }
}
