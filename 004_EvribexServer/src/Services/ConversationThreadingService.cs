using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>One conversation: its stable id and its messages, oldest first.</summary>
public sealed record ConversationGroup(string ConversationId, IReadOnlyList<MailMessageMeta> Messages);

/// <summary>
/// Groups messages into conversations. Messages are linked through their Message-ID, In-Reply-To
/// and References headers (read once per stored blob and kept); a reply whose headers link to no
/// listed message joins the conversation with the same subject without reply prefixes.
/// </summary>
public sealed partial class ConversationThreadingService
{
    private const int HeaderCacheLimit = 50_000;

    private readonly IBlobStore _blobs;
    private readonly ILogger<ConversationThreadingService> _logger;
    private readonly ConcurrentDictionary<string, ThreadHeaders> _headers = new(StringComparer.OrdinalIgnoreCase);

    private sealed record ThreadHeaders(string? InReplyTo, IReadOnlyList<string> References);

    public ConversationThreadingService(IBlobStore blobs, ILogger<ConversationThreadingService> logger)
    {
        _blobs = blobs;
        _logger = logger;
    }

    /// <summary>The subject without leading reply and forward prefixes (Re:, AW:, Fwd:, WG:, …) and list tags.</summary>
    public static string StripReplyPrefixes(string? subject)
    {
        var s = (subject ?? string.Empty).Trim();
        while (true)
        {
            var m = ReplyPrefix().Match(s);
            if (!m.Success || m.Length == 0) break;
            s = s[m.Length..].TrimStart();
        }
        return s;
    }

    [GeneratedRegex(@"^(?:(?:re|aw|antw|fw|fwd|wg|tr|sv|vs|rif|r)(?:\[\d+\])?\s*:|\[[^\]]{1,40}\])\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReplyPrefix();

    /// <summary>Every input message lands in exactly one group; groups come newest activity first.</summary>
    public async Task<IReadOnlyList<ConversationGroup>> BuildAsync(IReadOnlyList<MailMessageMeta> messages, CancellationToken ct)
    {
        var parent = new Dictionary<Guid, Guid>();
        Guid Find(Guid x)
        {
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        void Union(Guid a, Guid b)
        {
            var ra = Find(a); var rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }

        var byMessageId = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in messages)
        {
            parent[m.Id] = m.Id;
            var mid = NormalizeId(m.MessageIdHeader);
            if (mid is null) continue;
            // Copies of one message (sent and received, or in two folders) share a conversation.
            if (byMessageId.TryGetValue(mid, out var same)) Union(m.Id, same);
            else byMessageId[mid] = m.Id;
        }

        var linked = new HashSet<Guid>();
        foreach (var m in messages)
        {
            var headers = await GetHeadersAsync(m, ct).ConfigureAwait(false);
            foreach (var reference in headers.References.Append(headers.InReplyTo))
            {
                var id = NormalizeId(reference);
                if (id is not null && byMessageId.TryGetValue(id, out var other) && other != m.Id)
                {
                    Union(m.Id, other);
                    linked.Add(m.Id);
                }
            }
        }

        // Replies whose headers reach no listed message join by subject.
        var bySubject = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in messages.OrderBy(m => m.InternalDateUtc))
        {
            var baseSubject = StripReplyPrefixes(m.Subject);
            if (baseSubject.Length == 0) continue;
            var isReply = !string.Equals(baseSubject, (m.Subject ?? string.Empty).Trim(), StringComparison.Ordinal);
            if (bySubject.TryGetValue(baseSubject, out var first))
            {
                if (isReply && !linked.Contains(m.Id)) Union(m.Id, first);
            }
            else
            {
                bySubject[baseSubject] = m.Id;
            }
        }

        return messages
            .GroupBy(m => Find(m.Id))
            .Select(g =>
            {
                var ordered = g.OrderBy(m => m.InternalDateUtc).ThenBy(m => m.Id).ToArray();
                return new ConversationGroup(ConversationIdFor(ordered[0]), ordered);
            })
            .OrderByDescending(g => g.Messages[^1].InternalDateUtc)
            .ToArray();
    }

    private async Task<ThreadHeaders> GetHeadersAsync(MailMessageMeta m, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(m.BlobSha256Hex)) return new ThreadHeaders(null, []);
        if (_headers.TryGetValue(m.BlobSha256Hex, out var known)) return known;
        ThreadHeaders headers;
        try
        {
            await using var stream = await _blobs.OpenReadAsync(m.BlobSha256Hex, ct).ConfigureAwait(false);
            var list = await HeaderList.LoadAsync(stream, ct).ConfigureAwait(false);
            var references = list[HeaderId.References] is { } refs
                ? MimeKit.Utils.MimeUtils.EnumerateReferences(refs).ToArray()
                : Array.Empty<string>();
            var inReplyTo = list[HeaderId.InReplyTo] is { } irt
                ? MimeKit.Utils.MimeUtils.EnumerateReferences(irt).FirstOrDefault()
                : null;
            headers = new ThreadHeaders(inReplyTo, references);
        }
        catch (Exception ex) when (ex is IOException or FormatException or ParseException or FileNotFoundException or InvalidOperationException)
        {
            _logger.LogDebug(ex, "Thread headers of {Blob} unreadable.", m.BlobSha256Hex);
            headers = new ThreadHeaders(null, []);
        }
        if (_headers.Count >= HeaderCacheLimit) _headers.Clear();
        _headers[m.BlobSha256Hex] = headers;
        return headers;
    }

    private static string? NormalizeId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim().Trim('<', '>').Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>A stable id from the first message's Message-ID (its store id when it has none).</summary>
    private static string ConversationIdFor(MailMessageMeta first)
    {
        var seed = NormalizeId(first.MessageIdHeader) ?? first.Id.ToString("N");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(seed.ToLowerInvariant())))[..24];
    }
}
