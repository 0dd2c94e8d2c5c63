using System.Collections.Concurrent;

namespace Evribex.Server.Services;

/// <summary>A link preview, or the error code why there is none.</summary>
public sealed record LinkPreviewResult(ChatLinkPreviewDto? Preview, string? ErrorCode);

/// <summary>
/// Link previews for the webmail composer. The bounded, SSRF-guarded and cached fetch is the one
/// team chat uses (<see cref="TeamChatService.FetchLinkPreviewAsync"/>); this service adds the URL
/// check the endpoint runs first and a per-user rate limit.
/// </summary>
public sealed class LinkPreviewService
{
    /// <summary>Previews one user may request per <see cref="RateWindow"/>.</summary>
    public const int MaxPerWindow = 30;
    public static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(1);

    private readonly TeamChatService _chat;
    private readonly ConcurrentDictionary<Guid, Queue<DateTimeOffset>> _requests = new();

    public LinkPreviewService(TeamChatService chat)
    {
        _chat = chat;
    }

    /// <summary>
    /// Null when <paramref name="url"/> is an absolute http/https URL without user info; otherwise
    /// the error code (INVALID_URL).
    /// </summary>
    public static string? ValidateUrl(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(parsed.UserInfo))
            return "INVALID_URL";
        uri = parsed;
        return null;
    }

    /// <summary>True and counted when the user is still under the limit in the sliding window.</summary>
    public bool RateOk(Guid principalId)
    {
        var now = DateTimeOffset.UtcNow;
        var queue = _requests.GetOrAdd(principalId, _ => new Queue<DateTimeOffset>());
        lock (queue)
        {
            while (queue.Count > 0 && now - queue.Peek() >= RateWindow) queue.Dequeue();
            if (queue.Count >= MaxPerWindow) return false;
            queue.Enqueue(now);
            return true;
        }
    }

    public async Task<LinkPreviewResult> GetAsync(string url, CancellationToken ct)
    {
        var result = await _chat.FetchLinkPreviewAsync(url, ct).ConfigureAwait(false);
        return result.Succeeded && result.Value is not null
            ? new LinkPreviewResult(result.Value, null)
            : new LinkPreviewResult(null, result.ErrorCode);
    }
}
