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
/// Groups messages into conversations for the webmail's conversation view and the AI assistant:
/// messages are joined through Message-ID, In-Reply-To and References (read from the stored
/// message headers), and a reply without usable references joins the conversation whose
/// subject it answers. Conversations come newest first.
/// </summary>
public sealed class ConversationThreadingService(IBlobStore blobs)
{
    private const int MaxCachedHeaders = 50_000;

    /// <summary>
    /// Strips a whole run of reply/forward prefixes, each optionally with a bracketed count: "Re:
    /// AW[2]: Fwd: Hello" becomes "Hello".
    /// </summary>
    private static readonly Regex ReplyPrefixes = new(
        "^\\s*(?:(?:re|aw|fwd|fw|wg)\\s*(?:\\[\\d+\\])?\\s*:\\s*)+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Threading headers per stored content (the blob hash), so a folder is parsed once.
    private readonly ConcurrentDictionary<string, (string? InReplyTo, string[] References)> _headers = new(StringComparer.Ordinal);

    /// <summary>The subject without its reply/forward prefixes, trimmed.</summary>
    public static string StripReplyPrefixes(string? subject) =>
        ReplyPrefixes.Replace(subject ?? string.Empty, string.Empty).Trim();

    /// <summary>Every input message lands in exactly one conversation.</summary>
    public async Task<IReadOnlyList<ConversationGroup>> BuildAsync(IReadOnlyList<MailMessageMeta> messages, CancellationToken ct)
    {
        var parent = new Dictionary<Guid, Guid>();
        Guid Find(Guid x)
        {
            while (parent[x] != x) x = parent[x] = parent[parent[x]];
            return x;
        }
        void Union(Guid a, Guid b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }
        foreach (var m in messages) parent[m.Id] = m.Id;

        var byMessageId = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in messages)
        {
            var mid = NormalizeId(m.MessageIdHeader);
            if (mid.Length == 0) continue;
            if (byMessageId.TryGetValue(mid, out var other)) Union(m.Id, other);
            else byMessageId[mid] = m.Id;
        }

        var linked = new HashSet<Guid>();
        foreach (var m in messages)
        {
            var (inReplyTo, references) = await HeadersAsync(m, ct).ConfigureAwait(false);
            foreach (var id in references.Append(inReplyTo ?? string.Empty))
            {
                if (id.Length > 0 && byMessageId.TryGetValue(id, out var target) && target != m.Id)
                {
                    Union(m.Id, target);
                    linked.Add(m.Id);
                }
            }
        }

        // A reply that found no referenced message joins the earliest message with its base
        // subject, so clients that drop References still thread.
        var firstBySubject = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in messages.OrderBy(x => x.InternalDateUtc))
        {
            var subject = m.Subject ?? string.Empty;
            var stripped = StripReplyPrefixes(subject);
            if (stripped.Length == 0) continue;
            bool isReply = stripped.Length != subject.Trim().Length;
            if (isReply && !linked.Contains(m.Id) && firstBySubject.TryGetValue(stripped, out var root))
                Union(m.Id, root);
            firstBySubject.TryAdd(stripped, m.Id);
        }

        return messages
            .GroupBy(m => Find(m.Id))
            .Select(g =>
            {
                var ordered = g.OrderBy(m => m.InternalDateUtc).ThenBy(m => m.Id).ToList();
                return new ConversationGroup(ConversationIdOf(ordered[0]), ordered);
            })
            .OrderByDescending(g => g.Messages[^1].InternalDateUtc)
            .ToList();
    }

    private async Task<(string? InReplyTo, string[] References)> HeadersAsync(MailMessageMeta m, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(m.BlobSha256Hex)) return (null, []);
        if (_headers.TryGetValue(m.BlobSha256Hex, out var cached)) return cached;
        (string? InReplyTo, string[] References) result = (null, []);
        try
        {
            await using var stream = await blobs.OpenReadAsync(m.BlobSha256Hex, ct).ConfigureAwait(false);
            var headers = await HeaderList.LoadAsync(stream, ct).ConfigureAwait(false);
            var inReplyTo = NormalizeId(headers[HeaderId.InReplyTo]);
            var references = (headers[HeaderId.References] ?? string.Empty)
                .Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeId)
                .Where(s => s.Length > 0)
                .ToArray();
            result = (inReplyTo.Length == 0 ? null : inReplyTo, references);
        }
        catch (Exception ex) when (ex is IOException or FormatException or FileNotFoundException or InvalidOperationException)
        {
            // An unreadable copy threads by Message-ID and subject only.
        }
        if (_headers.Count >= MaxCachedHeaders) _headers.Clear();
        _headers[m.BlobSha256Hex] = result;
        return result;
    }

    private static string NormalizeId(string? raw) => (raw ?? string.Empty).Trim().Trim('<', '>').Trim();

    /// <summary>16 hex digits of SHA-256 over the first message's Message-ID (or its store id when it has none).</summary>
    private static string ConversationIdOf(MailMessageMeta first)
    {
        var key = NormalizeId(first.MessageIdHeader);
        if (key.Length == 0) key = first.Id.ToString("N");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
    }
}
