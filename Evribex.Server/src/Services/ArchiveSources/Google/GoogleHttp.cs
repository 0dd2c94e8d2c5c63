/*
 * Helpers for Google API responses: read a response body with a byte cap, turn a Retry-After
 * header into a wait, and map a failed response to a GoogleArchiveException with an error kind.
 * Translate takes the body as text that has already been read, so a caller can read it with
 * ReadBoundedStringAsync first; Translate then parses the JSON error object and calls RetryAfterOf
 * itself.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>Reading and classifying Google API responses.</summary>
internal static class GoogleHttp
{
    /// <summary>The body as UTF-8 text, cut after <paramref name="maxBytes"/> bytes.</summary>
    public static async Task<string> ReadBoundedStringAsync(HttpContent content, int maxBytes, CancellationToken ct)
    {
        await using var s = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The buffer is allocated at the full cap up front, whatever the body's actual size.
        var buffer = new byte[maxBytes];
        var total = 0;
        int n;
        // Reads until the cap is reached or the stream ends; bytes past the cap are never read.
        while (total < maxBytes && (n = await s.ReadAsync(buffer.AsMemory(total, maxBytes - total), ct).ConfigureAwait(false)) > 0)
            total += n;
        // A cut at the cap can split a multi-byte character; the decoder turns that partial
        // sequence into a replacement character.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>The Retry-After of a response, as seconds or as a date; null when absent or past.</summary>
    public static TimeSpan? RetryAfterOf(HttpResponseMessage resp, TimeProvider clock)
    {
        var header = resp.Headers.RetryAfter;
        // A zero or negative delta yields null rather than a non-positive wait.
        if (header?.Delta is { } delta)
            return delta > TimeSpan.Zero ? delta : null;
        if (header?.Date is { } date)
        {
            // An absolute date becomes the time left until it by the given clock; a date already
            // past yields null.
            var wait = date - clock.GetUtcNow();
            return wait > TimeSpan.Zero ? wait : null;
        }
        return null;
    }

    /// <summary>
    /// The exception for a failed API call. Google reports the cause in <c>error.errors[].reason</c>
    /// (or <c>error.status</c>): quota reasons become RateLimited or DailyLimit, 404 NotFound,
    /// 401/403 Auth, 429 RateLimited, 5xx Transient, anything else Failed.
    /// </summary>
    public static GoogleArchiveException Translate(HttpResponseMessage resp, string body, string what, TimeProvider clock)
    {
        var status = (int)resp.StatusCode;
        string? reason = null;
        string? message = null;
        try
        {
            // A body that is not JSON throws JsonException, caught below, leaving reason and
            // message null so only the HTTP status decides.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                if (error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString();
                if (error.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in errors.EnumerateArray())
                    {
                        if (e.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
                        {
                            // Only the first entry that has a string reason is used.
                            reason = r.GetString();
                            break;
                        }
                    }
                }
                // error.status is consulted only when no errors[].reason was found.
                if (reason is null && error.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String)
                    reason = st.GetString();
            }
        }
        catch (JsonException)
        {
        }

        var retryAfter = RetryAfterOf(resp, clock);
        // The reason takes precedence over the status: a 403 with "quotaExceeded" becomes
        // DailyLimit, not Auth; a 503 without a known reason becomes Transient.
        var kind = reason switch
        {
            "dailyLimitExceeded" or "quotaExceeded" => GoogleErrorKind.DailyLimit,
            "rateLimitExceeded" or "userRateLimitExceeded" or "RESOURCE_EXHAUSTED" => GoogleErrorKind.RateLimited,
            _ => resp.StatusCode switch
            {
                HttpStatusCode.NotFound => GoogleErrorKind.NotFound,
                HttpStatusCode.TooManyRequests => GoogleErrorKind.RateLimited,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => GoogleErrorKind.Auth,
                _ when status >= 500 => GoogleErrorKind.Transient,
                _ => GoogleErrorKind.Failed,
            },
        };
        // For example "List messages failed (HTTP 429, rateLimitExceeded): Quota exceeded." or,
        // with no reason or message, "List messages failed (HTTP 500)."
        var text = $"{what} failed (HTTP {status}{(reason is null ? "" : ", " + reason)})"
                   + (string.IsNullOrWhiteSpace(message) ? "." : ": " + message);
        return new GoogleArchiveException(text, kind, status, retryAfter, errors: reason);
    }
}
