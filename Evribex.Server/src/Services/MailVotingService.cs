/*
 * Turns an outgoing mail into a poll and records the votes cast from its links. SendAsync
 * validates the options, stores a new poll in cluster-shared state and puts a neutral voting block
 * into both bodies. It then hands PersonalizeAsync to the delivery service as a per-recipient
 * callback, which swaps that block for links carrying a signed token. A vote request is decoded by
 * ReadTokenAsync and then recorded by VoteAsync against the same shared state. ExecuteAsync must
 * load and follow the cluster state for Get and VoteAsync to see polls created on other replicas.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Localization;
using Evribex.Server.Services.Crypto;
using Evribex.Storage;
using Npgsql;

namespace Evribex.Server.Services;

/// Mail polls (webmail voting buttons): an opt-in `X-Evribex-Poll` header turns an
/// outgoing mail into a poll - per recipient a signed token carrying the poll id
/// and that recipient's address is rendered as voting links (/vote/{token}?o={n}).
/// Each link carries its owner, so a vote updates the poll without authentication.
public sealed class MailVotingService : BackgroundService
{
    public const string PollHeader = "X-Evribex-Poll";
    /// <summary>
    /// Signing purpose for vote tokens; CreateTokenAsync and ReadTokenAsync must use the same
    /// value, or every issued token fails verification.
    /// </summary>
    private const string TokenPurpose = "mail-vote";
    private const int MaxOptions = 10;
    private const int MaxOptionLength = 60;
    /// <summary>
    /// Polls older than this are invisible to Get, so their links stop accepting votes, and
    /// CreateAsync prunes them.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(180);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds every poll with its responses; all writes go through UpdateAsync so replicas stay in
    /// step.
    /// </summary>
    private readonly ClusterJsonStateStore<MailVotingState> _state;
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;

    public MailVotingService(
        IOptions<StorageOptions> storageOptions,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ServerSecretKeyring keyring,
        IMailStore store,
        ILogger<MailVotingService> logger)
    {
        _keyring = keyring;
        _store = store;
        _eventBus = eventBus;
        // Cluster-shared, so a vote link works against any replica.
        _state = new ClusterJsonStateStore<MailVotingState>(
            Path.Combine(storageOptions.Value.DataDirectory, "webmail-polls.json"),
            "webmail_polls_v1", "webmail-polls", cluster, logger, Json);
    }

    /// <summary>
    /// Loads the current poll state, then follows cluster updates until shutdown; a cancellation
    /// during shutdown ends the service quietly.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// Normalizes poll options: split at ';', trim, dedupe case-insensitively, cut
    /// at 60 chars, max 10. null signals "not a valid poll" (< 2 options).
    public static List<string>? NormalizeOptions(IEnumerable<string>? raw)
    {
        if (raw is null) return null;
        var list = new List<string>();
        // Each input string may hold several options, so "Yes; No" and "Maybe" give three parts; a
        // null entry counts as empty.
        foreach (var part in raw.SelectMany(x => (x ?? string.Empty).Split(';')))
        {
            // Collapses runs of whitespace, so "Yes   please" and "Yes please" are treated as the
            // same option.
            var o = Regex.Replace(part, @"\s+", " ").Trim();
            if (o.Length == 0) continue;
            // Trimming after the cut keeps a space at position 60 from being left at the end.
            if (o.Length > MaxOptionLength) o = o[..MaxOptionLength].Trim();
            // The first spelling wins: "Yes", "yes" gives only "Yes".
            if (!list.Contains(o, StringComparer.OrdinalIgnoreCase)) list.Add(o);
            // Parts after the tenth distinct option are ignored.
            if (list.Count == MaxOptions) break;
        }
        return list.Count >= 2 ? list : null;
    }

    /// <summary>
    /// Null for a blank id, an unknown id or an expired poll; the id is trimmed before lookup.
    /// </summary>
    public MailPoll? Get(string pollId)
        => string.IsNullOrWhiteSpace(pollId)
           || !_state.Current.Polls.TryGetValue(pollId.Trim(), out var p)
           || DateTimeOffset.UtcNow - p.CreatedAtUtc >= Lifetime
            ? null
            : p;

    public async Task<MailPoll> CreateAsync(Principal owner, string fromAddress, string subject,
        IReadOnlyList<string> options, IEnumerable<string> recipients, string language, CancellationToken ct)
    {
        var poll = new MailPoll
        {
            Id = Guid.NewGuid().ToString("N"),
            OwnerId = owner.Id,
            OwnerAddress = fromAddress.ToLowerInvariant(),
            OwnerName = string.IsNullOrWhiteSpace(owner.DisplayName) ? fromAddress : owner.DisplayName,
            Subject = subject ?? string.Empty,
            Options = options.ToList(),
            Recipients = recipients.Select(r => ExtractAddress(r))
                .Where(r => r.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(1000).ToList(),
            Language = UiLanguages.Normalize(language) ?? "de",
            CreatedAtUtc = DateTimeOffset.UtcNow
        };
        await _state.UpdateAsync(s =>
        {
            // Every creation also prunes expired polls, so the state does not grow without bound.
            foreach (var stale in s.Polls
                         .Where(kv => DateTimeOffset.UtcNow - kv.Value.CreatedAtUtc > Lifetime)
                         .Select(kv => kv.Key).ToList())
                s.Polls.Remove(stale);
            s.Polls[poll.Id] = poll;
            return s;
        }, ct).ConfigureAwait(false);
        return poll;
    }

    public Task DeleteAsync(string pollId, CancellationToken ct)
        => _state.UpdateAsync(s =>
        {
            s.Polls.Remove(pollId);
            return s;
        }, ct);

    /// <summary>
    /// The recipient is lowercased so the token matches the lowercased addresses used by VoteAsync.
    /// </summary>
    public Task<string> CreateTokenAsync(string pollId, string recipient, CancellationToken ct)
        => _keyring.SignAsync(TokenPurpose,
            JsonSerializer.SerializeToUtf8Bytes(new TokenPayload(pollId, recipient.ToLowerInvariant())), ct);

    public async Task<MailVoteToken?> ReadTokenAsync(string token, CancellationToken ct)
    {
        // Blank or overlong tokens are rejected before the keyring is asked to verify them.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 1024) return null;
        var payload = await _keyring.VerifyAsync(TokenPurpose, token, ct).ConfigureAwait(false);
        if (payload is null) return null;
        try
        {
            var t = JsonSerializer.Deserialize<TokenPayload>(payload);
            // A verified payload that lacks a poll id or recipient yields null, and so does
            // malformed JSON.
            return t is null || string.IsNullOrEmpty(t.p) || string.IsNullOrEmpty(t.r)
                ? null
                : new MailVoteToken(t.p, t.r);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<bool> VoteAsync(string pollId, string recipient, int option, string via, CancellationToken ct)
    {
        var poll = Get(pollId);
        var who = recipient.ToLowerInvariant();
        // Checks against the current snapshot: with three options only indexes 0 to 2 pass. The
        // address must also be one of the poll's recipients.
        if (poll is null || option < 0 || option >= poll.Options.Count
            || !poll.Recipients.Contains(who, StringComparer.OrdinalIgnoreCase))
            return false;
        await _state.UpdateAsync(s =>
        {
            // The poll may have been deleted between the check and this update; the vote is then
            // dropped, yet true is still returned.
            if (s.Polls.TryGetValue(pollId, out var p))
            {
                p.Responses ??= new Dictionary<string, MailPollResponse>(StringComparer.OrdinalIgnoreCase);
                // Keyed by address, so a later vote from the same recipient replaces the earlier
                // one.
                p.Responses[who] = new MailPollResponse { Option = option, AtUtc = DateTimeOffset.UtcNow, Via = via };
            }
            return s;
        }, ct).ConfigureAwait(false);
        return true;
    }

    /// The poll recipient that is one of the user's own mailbox addresses, if any.
    public async Task<string?> RecipientAddressOfAsync(MailPoll poll, Principal user, CancellationToken ct)
    {
        var own = await _store.ListAddressesAsync(user.Id, ct).ConfigureAwait(false);
        // Only enabled mailbox addresses count, plus the login name; the first of these that is a
        // poll recipient is returned.
        var mine = own.Where(a => a.IsEnabled).Select(a => a.Address.ToLowerInvariant())
            .Append(user.Name.ToLowerInvariant());
        return mine.FirstOrDefault(a => poll.Recipients.Contains(a, StringComparer.OrdinalIgnoreCase));
    }

    // -------------------------------------------------------------------- HTML

    private static string E(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// The one neutral block.
    public static string NeutralHtml(MailPoll p, string baseUrl)
        => $"<div data-nx-poll=\"{p.Id}\" style=\"margin:16px 0;padding:12px 14px;border:1px solid #D9DEE7;"
           + $"border-left:4px solid #1F5FBF;border-radius:8px;font-family:Segoe UI,Arial,sans-serif;font-size:14px\">"
           + $"<strong>{E(I18n.T(p.Language, "server.poll.vote", null))}:</strong> "
           + $"{E(string.Join(" · ", p.Options))}<br>"
           + $"<span style=\"color:#6B7280;font-size:12px\">{E(I18n.T(p.Language, "server.poll.voteWithButtons", null))}: "
           + $"<a href=\"{E(baseUrl.TrimEnd('/'))}/mail/\">{E(baseUrl.TrimEnd('/'))}/mail/</a></span></div><!--/nx-poll-->";

    /// <summary>
    /// PersonalizeAsync finds this text by exact ordinal match, so it must render the same for the
    /// same poll and base URL.
    /// </summary>
    public static string NeutralText(MailPoll p, string baseUrl)
        => $"[{I18n.T(p.Language, "server.poll.vote", null)}: "
           + $"{string.Join(" · ", p.Options)} - {I18n.T(p.Language, "server.poll.voteInWebmail", null)}: "
           + $"{baseUrl.TrimEnd('/')}/mail/]";

    public static string PersonalHtml(MailPoll p, string baseUrl, string token)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"<div data-nx-poll=\"{p.Id}\" style=\"margin:16px 0;padding:12px 14px;border:1px solid #D9DEE7;"
                  + $"border-left:4px solid #1F5FBF;border-radius:8px;font-family:Segoe UI,Arial,sans-serif;font-size:14px\">");
        sb.Append($"<strong>{E(I18n.T(p.Language, "server.poll.pleaseVote", null))}:</strong><br>");
        for (var i = 0; i < p.Options.Count; i++)
        {
            // Every button shares one token and differs only in the option index o.
            var url = $"{baseUrl.TrimEnd('/')}/vote/{Uri.EscapeDataString(token)}?o={i}";
            sb.Append($"<a href=\"{E(url)}\" style=\"display:inline-block;margin:8px 8px 0 0;padding:8px 14px;"
                      + $"border-radius:6px;background:#1F5FBF;color:#FFFFFF;text-decoration:none;font-weight:600\">{E(p.Options[i])}</a>");
        }
        // The closing comment marker keeps the block findable by the same pattern as the neutral
        // block.
        sb.Append("</div><!--/nx-poll-->");
        return sb.ToString();
    }

    public static string PersonalText(MailPoll p, string baseUrl, string token)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"[{I18n.T(p.Language, "server.poll.pleaseVote", null)}:");
        for (var i = 0; i < p.Options.Count; i++)
            sb.Append($" {p.Options[i]}: {baseUrl.TrimEnd('/')}/vote/{Uri.EscapeDataString(token)}?o={i} ;");
        // Drops the last ';'. For options Yes and No the result ends "No: …?o=1 ]".
        sb.Length--;
        sb.Append(']');
        return sb.ToString();
    }

    /// The personalized variant for one recipient: the neutral block is replaced
    /// by one carrying that recipient's token; null when the message has none.
    public async Task<byte[]?> PersonalizeAsync(MailPoll poll, string baseUrl, MimeMessage baseMessage,
        string recipient, CancellationToken ct)
    {
        // The token binds the bare address, so "Name <User@Host>" and "user@host" get the same
        // token.
        var token = await CreateTokenAsync(poll.Id, ExtractAddress(recipient), ct).ConfigureAwait(false);
        // Writing and reloading the message yields an independent copy, so the base message stays
        // neutral for the next recipient.
        using var src = new MemoryStream();
        await baseMessage.WriteToAsync(src, ct).ConfigureAwait(false);
        src.Position = 0;
        var msg = await MimeMessage.LoadAsync(src, ct).ConfigureAwait(false);
        var neutralText = NeutralText(poll, baseUrl);
        var replaced = false;
        foreach (var part in msg.BodyParts.OfType<TextPart>())
        {
            if (part.IsAttachment) continue;
            if (part.IsHtml)
            {
                var html = part.Text;
                // The poll id comes from Guid "N" formatting, which is hex only, so it adds no
                // regex syntax. The lazy match stops at the first end marker, and the one-second
                // timeout bounds matching on large bodies.
                var re = new Regex("<div data-nx-poll=\"" + poll.Id + "\"[\\s\\S]*?</div><!--/nx-poll-->",
                    RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                var personalHtml = PersonalHtml(poll, baseUrl, token);
                // A match evaluator inserts the block literally, so '$' in a URL is not read as a
                // substitution; only the first block is replaced.
                var newHtml = re.Replace(html, _ => personalHtml, 1);
                if (!ReferenceEquals(newHtml, html) && newHtml != html)
                {
                    part.Text = newHtml;
                    replaced = true;
                }
            }
            else if (part.IsPlain)
            {
                var txt = part.Text;
                if (txt.Contains(neutralText, StringComparison.Ordinal))
                {
                    part.Text = txt.Replace(neutralText, PersonalText(poll, baseUrl, token), StringComparison.Ordinal);
                    replaced = true;
                }
            }
        }
        // Without a neutral block in any text part there is nothing to personalize, and null is
        // returned.
        if (!replaced) return null;
        using var outStream = new MemoryStream();
        // Serializes with CRLF line endings.
        await msg.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, outStream, ct).ConfigureAwait(false);
        return outStream.ToArray();
    }

    /// <summary>
    /// "Name &lt;User@Host&gt;" gives "user@host"; input that does not parse is returned trimmed
    /// and lowercased.
    /// </summary>
    public static string ExtractAddress(string raw)
    {
        var s = (raw ?? string.Empty).Trim();
        return MailboxAddress.TryParse(s, out var a) ? a.Address.Trim().ToLowerInvariant() : s.ToLowerInvariant();
    }

    // -------------------------------------------------------------- Send/Reply

    /// Renders the neutral poll block into the message and sends it; each
    /// recipient gets a personalized copy carrying that recipient's voting links.
    /// When sending fails, the poll is removed again.
    public async Task<(ComposeMailResultDto Result, string? PollId)> SendAsync(Principal sender,
        ComposeMailRequestDto req, string baseUrl, LocalMailDeliveryAndComposeService delivery, CancellationToken ct)
    {
        // All checks come before CreateAsync, so a rejected request stores no poll.
        var options = NormalizeOptions(req.VotingOptions);
        if (options is null)
            return (new ComposeMailResultDto(false, null, null, "INVALID_VOTING_OPTIONS",
                "At least two different voting options are required."), null);
        var cryptoReq = req.Crypto;
        // Personalization rewrites each recipient's body, so signing or encryption requests are
        // refused.
        if (cryptoReq is not null && (cryptoReq.Sign || cryptoReq.Encrypt))
            return (new ComposeMailResultDto(false, null, null, "VOTING_NOT_WITH_CRYPTO",
                "Voting buttons cannot be combined with signing or encryption."), null);
        var limit = LocalMailDeliveryAndComposeService.CheckRecipientLimits(sender, req);
        if (limit is not null)
            return (limit, null);

        // Recipients for the personalization routing.
        var recipients = req.To.Concat(req.Cc ?? []).Concat(req.Bcc ?? []);
        // Without an explicit From, the sender's login name is used as the owner address.
        var fromAddress = string.IsNullOrWhiteSpace(req.FromAddress) ? sender.Name : req.FromAddress.Trim();
        var poll = await CreateAsync(sender, fromAddress, req.Subject ?? string.Empty,
            options, recipients, req.Language, ct).ConfigureAwait(false);

        var neutralHtml = NeutralHtml(poll, baseUrl);
        var neutralText = NeutralText(poll, baseUrl);
        // An HTML body is produced only when the request has one, while the text body always
        // carries the neutral text.
        var htmlBody = string.IsNullOrWhiteSpace(req.HtmlBody) ? null : InsertBlock(req.HtmlBody!, neutralHtml);
        var textBody = string.IsNullOrEmpty(req.TextBody) ? neutralText : req.TextBody.TrimEnd() + "\r\n\r\n" + neutralText + "\r\n";
        // Copies client headers case-insensitively; the poll header is set last, so it overrides
        // any client value.
        var headers = new Dictionary<string, string>(req.CustomHeaders ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase)
        {
            [PollHeader] = poll.Id
        };
        // Clearing VotingOptions in the forwarded request keeps the delivery service from treating
        // it as a poll again.
        var forward = req with { HtmlBody = htmlBody, TextBody = textBody, CustomHeaders = headers, VotingOptions = null };
        var result = await delivery.ComposeAndSendAsync(sender, forward, saveToSentFolder: true, null, ct,
            (mime, rcpt, token) => PersonalizeAsync(poll, baseUrl, mime, rcpt, token)).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // A failed send leaves no orphaned poll behind.
            await DeleteAsync(poll.Id, ct).ConfigureAwait(false);
            return (result, null);
        }
        return (result, poll.Id);
    }

    /// The block goes in front of the signature or the first quote, else at the end.
    private static string InsertBlock(string html, string block)
    {
        // The signature marker is tried first, so it wins even when a blockquote appears earlier
        // in the body.
        foreach (var marker in new[] { "<div class=\"evribex-sig\"", "<blockquote" })
        {
            var at = html.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (at >= 0) return html[..at] + block + html[at..];
        }
        return html + block;
    }

    /// <summary>
    /// The property names are the JSON keys inside signed tokens, so renaming them makes
    /// ReadTokenAsync reject existing links.
    /// </summary>
    private sealed record TokenPayload(string p, string r);
}
