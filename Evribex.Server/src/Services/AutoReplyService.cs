using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// The absence notice beyond the Sieve vacation action: picks the internal or external reply text,
/// answers each sender once per period (<see cref="AutoReplyLedger"/>), declines new invitations
/// that arrive while the notice is active, and declines or cancels existing meetings in the period.
/// </summary>
public sealed partial class AutoReplyService : IAutoReplyPolicy
{
    private readonly IMailStore _store;
    private readonly AutoReplyLedger _ledger;
    private readonly WebmailUserSettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly MailboxManagementService _mailboxes;
    private readonly ILogger<AutoReplyService> _logger;

    public AutoReplyService(IMailStore store, AutoReplyLedger ledger, WebmailUserSettingsService settings,
        IServiceProvider services, MailboxManagementService mailboxes, ILogger<AutoReplyService> logger)
    {
        _store = store;
        _ledger = ledger;
        _settings = settings;
        _services = services;
        _mailboxes = mailboxes;
        _logger = logger;
    }

    /// <summary>
    /// Shapes a Sieve vacation reply for <paramref name="senderAddress"/>. Returns null (no reply)
    /// when this sender was already answered within the period, when outside senders get no reply,
    /// or when only contacts are answered and the sender is none.
    /// </summary>
    public async Task<AutoReplyContent> ShapeAsync(Principal responder, string senderAddress, AutoReplyContent sieveReply,
        int daysBetweenReplies, CancellationToken ct = default)
    {
        var sender = senderAddress.Trim().ToLowerInvariant();
        var period = TimeSpan.FromDays(Math.Max(1, daysBetweenReplies));
        if (await _ledger.RepliedWithinAsync(responder.Id, sender, period, ct).ConfigureAwait(false))
            return null!;

        var extras = _settings.GetAutoReply(responder.Id);
        AutoReplyContent content;
        if (await IsInternalSenderAsync(responder, sender, ct).ConfigureAwait(false) || extras.ExternalMode == "same")
        {
            content = sieveReply with
            {
                HtmlBody = string.IsNullOrWhiteSpace(extras.InternalHtml) ? sieveReply.HtmlBody : extras.InternalHtml
            };
        }
        else if (extras.ExternalMode == "custom")
        {
            if (extras.ExternalAudience == "contacts")
            {
                var contacts = await _mailboxes.GetContactAddressesAsync(responder.Id, ct).ConfigureAwait(false);
                if (!contacts.Contains(sender)) return null!;
            }
            var text = !string.IsNullOrWhiteSpace(extras.ExternalBody) ? extras.ExternalBody : HtmlToText(extras.ExternalHtml);
            content = new AutoReplyContent(
                string.IsNullOrWhiteSpace(extras.ExternalSubject) ? sieveReply.Subject : extras.ExternalSubject,
                text,
                string.IsNullOrWhiteSpace(extras.ExternalHtml) ? null : extras.ExternalHtml);
        }
        else
        {
            // "off": outside senders get no reply.
            return null!;
        }

        await _ledger.RecordAsync(responder.Id, sender, period, ct).ConfigureAwait(false);
        return content;
    }

    /// <summary>
    /// While the notice is active and the user chose to decline new invitations, an invitation
    /// for a meeting inside the absence period is declined with the user's decline comment.
    /// </summary>
    public async Task AfterDeliveryAsync(Principal recipient, MimeMessage mime, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        if (!recipient.VacationEnabled
            || recipient.VacationStartsAtUtc is not { } start || recipient.VacationExpiresAtUtc is not { } end
            || now >= end)
            return;
        var extras = _settings.GetAutoReply(recipient.Id);
        if (!extras.DeclineNewInvitations) return;

        var part = CalendarStore.FindCalendarPart(mime);
        if (part is null || ITipMessages.Parse(part) is not { } parsed || parsed.method != "REQUEST") return;
        var cal = parsed.cal;
        if (cal.Master is not { } master || cal.GetTimes(master) is not { } times) return;
        // Only meetings that overlap the absence period are declined.
        if (times.End <= start || times.Start >= end) return;

        var result = await Calendar.AnswerMessageInviteAsync(recipient, mime, "DECLINED",
            string.IsNullOrWhiteSpace(extras.DeclineComment) ? null : extras.DeclineComment,
            sendReply: true, MailContextFor(recipient), ct).ConfigureAwait(false);
        if (!result.Ok)
            _logger.LogDebug("Invitation for {User} not declined: {Error}", recipient.Name, result.Error);
    }

    /// <summary>Clears the once-per-sender memory, so the next message of every sender is answered.</summary>
    public Task ResetRepliesAsync(Guid principalId, CancellationToken ct = default) =>
        _ledger.ResetAsync(principalId, ct);

    /// <summary>
    /// Declines the meetings of others and cancels the user's own meetings between
    /// <paramref name="startUtc"/> and <paramref name="endUtc"/>. Occurrences of a recurring series
    /// are answered one by one, which detaches them from their series; returns how many were.
    /// </summary>
    public async Task<int> DeclineAndCancelMeetingsAsync(Principal user, DateTimeOffset startUtc, DateTimeOffset endUtc,
        CalendarMailContext context, CancellationToken ct)
    {
        var extras = _settings.GetAutoReply(user.Id);
        var comment = string.IsNullOrWhiteSpace(extras.DeclineComment) ? null : extras.DeclineComment;
        var decoupled = 0;
        var events = await Calendar.ListAsync(user, startUtc, endUtc, ct).ConfigureAwait(false);
        foreach (var ev in events)
        {
            // Only meetings: events with attendees. Private appointments stay.
            if (ev.GetValueOrDefault("attendees") is not System.Collections.ICollection { Count: > 0 }) continue;
            if (ev.GetValueOrDefault("hrefName") is not string href) continue;
            if (ev.GetValueOrDefault("canEdit") is false) continue;
            var recurring = ev.GetValueOrDefault("recurring") is true;
            var recurrenceId = ev.GetValueOrDefault("recurrenceId") as DateTimeOffset?;
            try
            {
                if (ev.GetValueOrDefault("isOrganizer") is true)
                {
                    var (deleted, _) = await Calendar.DeleteAsync(user, href, recurring ? "occurrence" : null,
                        recurrenceId, notify: true, context, ct).ConfigureAwait(false);
                    if (deleted && recurring && recurrenceId is not null) decoupled++;
                }
                else if (!string.Equals(ev.GetValueOrDefault("myPartStat") as string, "DECLINED", StringComparison.OrdinalIgnoreCase))
                {
                    var answered = await Calendar.RespondAsync(user, href, "DECLINED", comment,
                        recurring ? recurrenceId : null, sendReply: true, context, ct).ConfigureAwait(false);
                    if (answered.Ok && recurring && recurrenceId is not null) decoupled++;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Meeting {Href} of {User} not declined/cancelled.", href, user.Name);
            }
        }
        return decoupled;
    }

    /// <summary>
    /// Plain text of an HTML body: block ends and &lt;br&gt; become line breaks, list items a dash,
    /// scripts and styles are dropped, entities decoded, runs of blank lines collapsed.
    /// </summary>
    public static string HtmlToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        var s = DropBlocks().Replace(html, string.Empty);
        s = LineBreaks().Replace(s, "\n");
        s = ListItems().Replace(s, "\n- ");
        s = BlockEnds().Replace(s, "\n");
        s = Tags().Replace(s, string.Empty);
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        var sb = new StringBuilder(s.Length);
        var blank = 0;
        foreach (var raw in s.Replace("\r\n", "\n").Split('\n'))
        {
            var line = SpaceRuns().Replace(raw, " ").Trim();
            if (line.Length == 0)
            {
                if (sb.Length > 0 && ++blank == 1) sb.Append('\n');
                continue;
            }
            blank = 0;
            sb.Append(line).Append('\n');
        }
        return sb.ToString().Trim();
    }

    private async Task<bool> IsInternalSenderAsync(Principal responder, string sender, CancellationToken ct)
    {
        // A sender is internal when the address belongs to a principal or a mail domain of the
        // responder's tenant.
        var owner = await _store.GetPrincipalByAddressAsync(sender, ct).ConfigureAwait(false);
        if (owner is not null) return owner.TenantId == responder.TenantId;
        var at = sender.LastIndexOf('@');
        if (at < 0) return false;
        var domain = await _store.GetDomainByNameAsync(sender[(at + 1)..], ct).ConfigureAwait(false);
        return domain is not null && domain.TenantId == responder.TenantId;
    }

    // Resolved at use: the calendar service reaches the delivery pipeline, which holds this policy.
    private CalendarService Calendar => _services.GetRequiredService<CalendarService>();

    private CalendarMailContext MailContextFor(Principal user)
    {
        var settings = _settings.Get(user.Id);
        var language = string.IsNullOrWhiteSpace(settings.Language) ? "de" : settings.Language;
        var tz = settings.TimeZone is { Length: > 0 } stored ? stored : "Europe/Berlin";
        return new CalendarMailContext(string.Empty, language, tz);
    }

    [GeneratedRegex(@"<(script|style|head)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex DropBlocks();
    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreaks();
    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItems();
    [GeneratedRegex(@"</(p|div|h[1-6]|li|tr|table|blockquote|pre)\s*>|<(p|div|tr|table|blockquote)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnds();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();
    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex SpaceRuns();
}
