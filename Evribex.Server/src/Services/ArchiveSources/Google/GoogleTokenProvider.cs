/*
 * Gets OAuth access tokens from a Google token endpoint by posting a signed JWT assertion, and
 * caches them in memory per service account key, subject and scope. GetAccessTokenAsync first
 * checks the cache without locking. On a miss it takes a semaphore for that cache key and checks
 * again, so concurrent callers wait and then reuse a single renewal. A failed response becomes a
 * GoogleArchiveException through TranslateTokenError. Invalidate removes an entry so that the next
 * call fetches a new token.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>
/// JWT bearer grant against Google Cloud: the service account key signs an
/// assertion with domain-wide delegation for <c>subject</c>. Tokens are kept
/// in a per-(key, subject, scope) cache and renewed a few minutes before
/// expiration, under a lock that coalesces concurrent renewals.
/// </summary>
public sealed partial class GoogleTokenProvider
{
    public const string GmailReadonlyScope = "https://www.googleapis.com/auth/gmail.readonly";
    public const string DirectoryUserReadonlyScope =
        "https://www.googleapis.com/auth/admin.directory.user.readonly";
    public const string DirectoryGroupMemberReadonlyScope =
        "https://www.googleapis.com/auth/admin.directory.group.member.readonly";

    public const string JwtBearerGrantType = "urn:ietf:params:oauth:grant-type:jwt-bearer";

    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);
    /// <summary>
    /// A cached token is served only while more than this margin remains. A token expiring at 10:00
    /// is renewed on any call from 9:55 on.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    private readonly Func<HttpClient> _httpFactory;
    private readonly GoogleArchiveConnectorOptions _options;
    /// <summary>
    /// Both dictionaries use the string from CacheKey. Semaphores are created once per key and are
    /// never removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedToken> _cache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    public GoogleTokenProvider(Func<HttpClient> httpFactory, GoogleArchiveConnectorOptions options)
    {
        _httpFactory = httpFactory;
        _options = options;
    }

    /// <summary>
    /// Counts every entry, including expired ones, because entries leave only when overwritten or
    /// invalidated.
    /// </summary>
    public int CachedTokenCount => _cache.Count;

    public async Task<string> GetAccessTokenAsync(
        GoogleServiceAccountKey key, string subject, string scope,
        TimeProvider clock, CancellationToken ct)
    {
        var cacheKey = CacheKey(key, subject, scope);
        // This lock-free fast path keeps valid-token lookups from ever waiting on a renewal in
        // progress.
        if (_cache.TryGetValue(cacheKey, out var hit)
            && hit.ExpiresUtc - RenewBefore > clock.GetUtcNow())
        {
            return hit.AccessToken;
        }

        // GetOrAdd can build a throwaway semaphore under a race, but all callers get the same
        // stored instance, so only one request runs per key at a time.
        var gate = _locks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This re-check is required: a caller that waited on the gate usually finds the token
            // its predecessor just stored, and skips a second request.
            if (_cache.TryGetValue(cacheKey, out hit)
                && hit.ExpiresUtc - RenewBefore > clock.GetUtcNow())
            {
                return hit.AccessToken;
            }

            // The time is captured before the request, so the computed expiry errs early rather
            // than late.
            var now = clock.GetUtcNow();
            var assertion = CreateAssertion(key, subject, scope, _options.TokenEndpoint.AbsoluteUri, now);
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", JwtBearerGrantType),
                    new KeyValuePair<string, string>("assertion", assertion),
                }),
            };
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Only headers are awaited here. The body is read through a helper capped at 64 KiB.
            using var resp = await _httpFactory().SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var body = await GoogleHttp.ReadBoundedStringAsync(resp.Content, 64 * 1024, ct)
                .ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                throw TranslateTokenError(
                    (int)resp.StatusCode, body, key, subject, scope,
                    GoogleHttp.RetryAfterOf(resp, clock));
            }

            using var doc = JsonDocument.Parse(body);
            var token = doc.RootElement.TryGetProperty("access_token", out var t) ? t.GetString() : null;
            if (string.IsNullOrEmpty(token))
            {
                throw new GoogleArchiveException(
                    "Token response without access_token.", GoogleErrorKind.Auth);
            }
            // A missing or non-integer expires_in falls back to 3600 seconds. The 60-second floor
            // means expires_in 30 is stored as 60 seconds; that still falls inside RenewBefore, so
            // the next call renews again.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var e)
                && e.TryGetInt32(out var secs) ? secs : 3600;
            _cache[cacheKey] = new CachedToken(token, now.AddSeconds(Math.Max(60, expiresIn)));
            return token;
        }
        finally
        {
            // The gate is released on every path, including exceptions. A failed request leaves
            // the cache unchanged.
            gate.Release();
        }
    }

    /// <summary>Drops the cached token so the next request renews it.</summary>
    public void Invalidate(GoogleServiceAccountKey key, string subject, string scope)
        => _cache.TryRemove(CacheKey(key, subject, scope), out _);

    /// <summary>
    /// Only the subject is lowercased, so User@x and user@x share an entry. Key fields and scope
    /// compare ordinally, case-sensitive.
    /// </summary>
    private static string CacheKey(GoogleServiceAccountKey key, string subject, string scope)
        => $"{key.ClientEmail}|{key.PrivateKeyId}|{subject.ToLowerInvariant()}|{scope}";

    /// <summary>
    /// Produces base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
    /// trimmed.
    /// </summary>
    internal static string Base64Url(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static GoogleArchiveException TranslateTokenError(
        int status, string body, GoogleServiceAccountKey key, string subject, string scope,
        TimeSpan? retryAfter)
    {
        string? code = null;
        string? description = null;
        // A body that is not JSON leaves code and description null, which falls through to the
        // generic message below.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e)
                && e.ValueKind == JsonValueKind.String)
            {
                code = e.GetString();
            }
            if (doc.RootElement.TryGetProperty("error_description", out var d)
                && d.ValueKind == JsonValueKind.String)
            {
                description = d.GetString();
            }
        }
        catch (JsonException)
        {
        }

        // 429 and any 5xx count as rate limiting whatever the error code, and they carry the
        // Retry-After value. All other statuses are treated as Auth errors.
        if (status == 429 || status >= 500)
        {
            return new GoogleArchiveException(
                $"Google token endpoint unavailable (HTTP {status}).",
                GoogleErrorKind.RateLimited, status, retryAfter: retryAfter);
        }

        var clientId = string.IsNullOrEmpty(key.ClientId) ? "(client_id of the key)" : key.ClientId;
        // The order of the invalid_grant arms matters: "signature" is tested first, then
        // "short-lived" or "time". Only after those does the error blame the subject. A
        // description containing both "signature" and "time" yields the signature message.
        var message = code switch
        {
            "unauthorized_client" =>
                $"Domain-wide delegation is missing: in the Admin console (Security > Access and data control > API controls > Manage Domain Wide Delegation) authorize client ID {clientId} for scope {scope}. Changes can take up to 24 hours.",
            "access_denied" =>
                $"Scope not authorized for client ID {clientId}: add {scope} to its domain-wide delegation entry.",
            "admin_policy_enforced" =>
                $"A Workspace admin policy blocks scope {scope} for client ID {clientId}.",
            "invalid_grant" when description?.Contains("signature", StringComparison.OrdinalIgnoreCase) == true =>
                "Invalid JWT signature: the key was deleted, disabled or does not belong to the service account.",
            "invalid_grant" when description?.Contains("short-lived", StringComparison.OrdinalIgnoreCase) == true
                || description?.Contains("time", StringComparison.OrdinalIgnoreCase) == true =>
                "Google rejected the token lifetime: check the server clock (NTP).",
            "invalid_grant" =>
                $"Google rejected the user {subject}: the account does not exist, is not in this Workspace or is suspended.",
            "invalid_scope" => $"Invalid scope {scope}.",
            "disabled_client" => "The service account key is disabled in Google Cloud.",
            "deleted_client" => "The service account was deleted in Google Cloud.",
            "invalid_client" => "Google rejected the service account (invalid_client): check the key file.",
            "org_internal" => "The service account belongs to a different Cloud organization.",
            _ => $"Google token request failed (HTTP {status}{(code == null ? "" : ", " + code)}).",
        };
        // The raw error code is kept as providerCode so callers can branch on it without parsing
        // the message.
        return new GoogleArchiveException(message, GoogleErrorKind.Auth, status, providerCode: code);
    }

    /// <summary>
    /// ExpiresUtc is the absolute expiry, computed as the request time plus expires_in.
    /// </summary>
    private sealed record CachedToken(string AccessToken, DateTimeOffset ExpiresUtc);
}
