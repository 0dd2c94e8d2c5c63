/*
 * Keeps a bounded, in-memory log of recent server events as display rows for the admin console,
 * turning each typed event into a uniform row with protocol, severity, direction, code, IP,
 * session, account hint and detail text. Append takes the next id from a shared counter, Format
 * picks a branch by event type, and Enqueue adds the row and then trims the oldest rows once the
 * count passes the capacity. Wire lines and free-text messages are classified by keyword and
 * numeric-prefix rules, and the first email address and IPv4 address are pulled out by regex.
 * GetRecent copies the queue and walks it from newest to oldest, optionally keeping only one
 * tenant's rows.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DomainQueueItemStatus = Evribex.Core.Domain.QueueItemStatus;
using LiveProtocolTraceEvent = Evribex.Core.Events.LiveProtocolTraceEvent;
using MailServerEvent = Evribex.Core.Events.MailServerEvent;
using MessageArrivedEvent = Evribex.Core.Events.MessageArrivedEvent;
using MessageExpungedEvent = Evribex.Core.Events.MessageExpungedEvent;
using MessageFlagsChangedEvent = Evribex.Core.Events.MessageFlagsChangedEvent;
using QueueChangedEvent = Evribex.Core.Events.QueueChangedEvent;
using ServerEvent = Evribex.Core.Events.ServerEvent;
using OutboundGuardAlertEvent = Evribex.Core.Events.OutboundGuardAlertEvent;
using GroupwareChangedEvent = Evribex.Core.Events.GroupwareChangedEvent;

using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Hubs;

public sealed partial class AdminEventTraceBuffer
{
    public const int DefaultCapacity = 400;

    private readonly int _capacity;
    private readonly ConcurrentQueue<AdminEventTraceItem> _items = new();
    private int _count;
    private long _nextId;

    public AdminEventTraceBuffer(int capacity = DefaultCapacity)
    {
        // Capacities below 32 are raised to 32, so new AdminEventTraceBuffer(10) still holds 32
        // rows; the READY row enqueued here takes id 1, and later Append calls continue from 2.
        _capacity = System.Math.Max(32, capacity);
        Enqueue(new AdminEventTraceItem(
            System.Threading.Interlocked.Increment(ref _nextId),
            System.DateTimeOffset.UtcNow,
            "System",
            "ok",
            "SYS",
            "READY",
            null,
            null,
            System.Environment.MachineName,
            "System.Telemetry",
            "evribex Live Event-Trace Engine initialized (SMTP, IMAP4rev2, JMAP, ActiveSync®, CalDAV/CardDAV & Security)."));
    }

    /// <summary>
    /// Ids come from Interlocked.Increment on the same counter the constructor uses, so they rise
    /// in the order they are handed out.
    /// </summary>
    public AdminEventTraceItem Append(ServerEvent evt)
    {
        var item = Format(evt, System.Threading.Interlocked.Increment(ref _nextId));
        Enqueue(item);
        return item;
    }

    /// <summary>
    /// Returns rows newest first. The limit is clamped to 1..capacity, so 0 gives at most one row
    /// and 10000 with capacity 400 gives at most 400. With a tenant scope, rows whose TenantId
    /// differs are skipped and do not count toward the limit.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<AdminEventTraceItem> GetRecent(int limit = 200, System.Guid? tenantScope = null)
    {
        var safeLimit = System.Math.Clamp(limit, 1, _capacity);
        // Works on an array copy, so rows appended or trimmed during the walk do not change this
        // result.
        var snapshot = _items.ToArray();
        var result = new List<AdminEventTraceItem>(System.Math.Min(safeLimit, snapshot.Length));
        for (int i = snapshot.Length - 1; i >= 0 && result.Count < safeLimit; i--)
        {
            var item = snapshot[i];
            if (tenantScope.HasValue && item.TenantId != tenantScope.Value)
            {
                continue;
            }
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// The row is added before the count is incremented. Only the call that pushes the count past
    /// capacity runs the trimming loop, which dequeues from the head (the oldest rows) and
    /// decrements the count for each removal until the count is back at capacity.
    /// </summary>
    private void Enqueue(AdminEventTraceItem item)
    {
        _items.Enqueue(item);
        if (System.Threading.Interlocked.Increment(ref _count) > _capacity)
        {
            while (_count > _capacity && _items.TryDequeue(out _))
            {
                System.Threading.Interlocked.Decrement(ref _count);
            }
        }
    }

    /// <summary>
    /// Each case reads only its own event type. A Direction beginning with C or c is treated as
    /// client-to-server, and anything else as server-to-client. Queue, groupware and mailbox events
    /// put the first 8 hex digits of a Guid in the session column. Only the MailServerEvent case
    /// passes a TenantId.
    /// </summary>
    public static AdminEventTraceItem Format(ServerEvent evt, long id)
    {
        switch (evt)
        {
            case LiveProtocolTraceEvent trace:
            {
                var proto = NormalizeProtocol(trace.Protocol);
                var isClient = trace.Direction.StartsWith("C", System.StringComparison.OrdinalIgnoreCase);
                var dir = isClient ? "C→S" : "S→C";

                var (wireSeverity, wireCode) = ClassifyWireLine(proto, isClient, trace.Line);
                var accountHint = ExtractEmail(trace.Line);

                // The Protocol column holds the normalized name, while the category keeps the raw
                // trace.Protocol string.
                return new AdminEventTraceItem(id, trace.TimestampUtc, proto, wireSeverity, dir, wireCode,
                    trace.RemoteIp, trace.SessionId, accountHint, trace.Protocol, trace.Line);
            }

            case MessageArrivedEvent msg:
            {
                // Blank subjects show as "(no subject)"; longer ones are cut to 96 characters, the
                // last being an ellipsis.
                var subject = string.IsNullOrWhiteSpace(msg.Subject) ? "(no subject)" : Truncate(msg.Subject.Trim(), 96);
                return new AdminEventTraceItem(id, msg.TimestampUtc, "SMTP", "ok", "IN", "250", null, null, msg.FromAddress,
                    "Delivery.Local", $"UID {msg.Uid} delivered ({FormatBytes(msg.SizeBytes)}) - \"{subject}\"");
            }

            case QueueChangedEvent q:
            {
                var sev = q.Status switch
                {
                    DomainQueueItemStatus.Delivered => "ok",
                    DomainQueueItemStatus.Deferred => "warn",
                    DomainQueueItemStatus.Failed => "error",
                    DomainQueueItemStatus.Bounced => "warn",
                    _ => "info"
                };
                var code = q.Status switch
                {
                    DomainQueueItemStatus.Delivered => "250",
                    DomainQueueItemStatus.Deferred => "451",
                    DomainQueueItemStatus.Failed => "550",
                    DomainQueueItemStatus.Queued => "QUEUE",
                    DomainQueueItemStatus.Bounced => "CANCEL",
                    _ => null
                };
                // Guid "N" format is 32 hex digits without dashes, so this takes the first 8 as a
                // short handle.
                var accountHint = q.QueueItemId.ToString("N").Substring(0, 8);
                var detail = string.IsNullOrWhiteSpace(q.Detail)
                    ? $"Outbound queue item {accountHint} -> {q.Status}"
                    : q.Detail.Trim();

                // The IPv4 and email columns are taken from the detail text, so they are filled
                // only when the detail mentions them.
                return new AdminEventTraceItem(id, q.TimestampUtc, "Queue", sev, "OUT", code,
                    ExtractIpv4(detail), accountHint, ExtractEmail(detail), $"Queue.{q.Status}", detail);
            }

            case OutboundGuardAlertEvent guard:
                return new AdminEventTraceItem(id, guard.TimestampUtc, "Security",
                    guard.IsLocked ? "error" : "warn", "OUT",
                    guard.IsLocked ? "BLOCK" : "SPIKE", null, null, guard.ScopeKey,
                    guard.IsLocked ? "OutboundGuard.Blocked" : "OutboundGuard.Warning",
                    $"{guard.Reason} ({guard.CurrentCount}/{guard.LimitCount})");

            case GroupwareChangedEvent dav:
                return new AdminEventTraceItem(id, dav.TimestampUtc, "Groupware", "ok", "PUSH", "SYNC",
                    null, dav.PrincipalId.ToString("N").Substring(0, 8), dav.Slug,
                    $"DAV.{dav.Kind}", $"{dav.Kind} collection '{dav.Slug}' delta-synchronized");

            case MessageFlagsChangedEvent flags:
                return new AdminEventTraceItem(id, flags.TimestampUtc, "IMAP", "info", "PUSH", "FLAGS", null,
                    flags.MailboxId.ToString("N").Substring(0, 8), null,
                    "Mailbox.Flags", $"UID {flags.Uid} flags updated [{flags.Flags}] (ModSeq {flags.ModSeq})");

            case MessageExpungedEvent expunge:
                return new AdminEventTraceItem(id, expunge.TimestampUtc, "IMAP", "info", "SYS", "EXPUNGE", null,
                    expunge.MailboxId.ToString("N").Substring(0, 8), null,
                    "Mailbox.Expunge", $"UID {expunge.Uid} expunged (ModSeq {expunge.ModSeq})");

            // Protocol, severity, direction and code all come from keyword matching on the
            // category and message; see ClassifyServerEvent.
            case MailServerEvent mail:
            {
                var (protocol, severity, direction, code) = ClassifyServerEvent(mail.Category, mail.Message);
                return new AdminEventTraceItem(id, mail.TimestampUtc, protocol, severity, direction, code,
                    ExtractIpv4(mail.Message), null, ExtractEmail(mail.Message), mail.Category, mail.Message,
                    mail.TenantId);
            }

            default:
                return new AdminEventTraceItem(id, evt.TimestampUtc, "System", "info", "SYS", null, null, null, null,
                    evt.GetType().Name, evt.ToString());
        }
    }

    /// <summary>
    /// Checks run in order, and the first substring hit wins: "ESMTP-Out" becomes SMTP and "CalDAV"
    /// becomes Groupware. An unmatched non-blank value is returned unchanged.
    /// </summary>
    private static string NormalizeProtocol(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "System";
        if (raw.Contains("SMTP", System.StringComparison.OrdinalIgnoreCase)) return "SMTP";
        if (raw.Contains("IMAP", System.StringComparison.OrdinalIgnoreCase)) return "IMAP";
        if (raw.Contains("JMAP", System.StringComparison.OrdinalIgnoreCase)) return "JMAP";
        if (raw.Contains("SIEVE", System.StringComparison.OrdinalIgnoreCase)) return "Sieve";
        if (raw.Contains("DAV", System.StringComparison.OrdinalIgnoreCase)
            || raw.Contains("EAS", System.StringComparison.OrdinalIgnoreCase)
            || raw.Contains("ActiveSync", System.StringComparison.OrdinalIgnoreCase)) return "Groupware";
        return raw;
    }

    /// <summary>
    /// Severity + protocol-code for a raw wire line (S→C server replies or C→S client commands).
    /// SMTP: 2xx OK (multiline continuation info), 5xx error, 4xx warn; client command verbs.
    /// IMAP: server OK/NO/BAD responses.
    /// </summary>
    private static (string Severity, string Code) ClassifyWireLine(string proto, bool isClient, string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return ("info", null);

        var trimmed = line.AsSpan().TrimStart();

        if (proto == "SMTP")
        {
            // Server reply line starts with a classic 3-digit SMTP code.
            if (!isClient && trimmed.Length >= 3 && char.IsAsciiDigit(trimmed[0]) && char.IsAsciiDigit(trimmed[1]) && char.IsAsciiDigit(trimmed[2]))
            {
                var num = trimmed.Slice(0, 3).ToString();
                // A dash after the code marks a continuation line of a multiline reply, e.g.
                // "250-SIZE 52428800".
                var multiline = trimmed.Length > 3 && trimmed[3] == '-';

                if (trimmed[0] == '5')
                    return ("error", num);            // 550, 554, 553, 535 ...
                if (trimmed[0] == '4')
                    return ("warn", num);             // 450, 451, 454 ...
                if (trimmed[0] == '2')
                    return (multiline ? "info" : "ok", num);  // 250, 235, 220, 221
                return ("info", num);
            }

            // Client SMTP command line (first token of 3–10 chars: EHLO, MAIL, RCPT, DATA, QUIT).
            if (isClient)
            {
                // Leading whitespace is already gone, so sp is either -1 (no space, the whole line
                // is the token) or the end of the first word.
                var sp = trimmed.IndexOf(' ');
                var token = sp > 0 ? trimmed.Slice(0, sp) : trimmed;
                int tLen = token.Length;
                if (tLen >= 3 && tLen <= 10)
                {
                    return ("info", token.ToString().ToUpperInvariant());
                }
            }
        }
        else if (proto == "IMAP" && !isClient)
        {
            // Detection: "A00n BAD" / "A00n NO" / "A00n OK" (untagged "* OK [" lines stay info).
            if (line.Contains(" BAD ", System.StringComparison.OrdinalIgnoreCase) || line.StartsWith("* BAD", System.StringComparison.OrdinalIgnoreCase))
                return ("error", "BAD");
            // BAD is checked before NO and OK, so a line containing more than one of these words
            // takes the most severe one.
            if (line.Contains(" NO ", System.StringComparison.OrdinalIgnoreCase) || line.StartsWith("* NO", System.StringComparison.OrdinalIgnoreCase))
                return ("warn", "NO");
            // " OK " needs a space on both sides, so "A1 OK LOGIN completed" gives ("ok", "OK"),
            // while "* OK [CAPABILITY ...]" stays info.
            if (line.Contains(" OK ", System.StringComparison.OrdinalIgnoreCase) && !line.StartsWith("* OK [", System.StringComparison.OrdinalIgnoreCase))
                return ("ok", "OK");
        }

        return ("info", null);
    }


/// <summary>
/// Branches are tried in order, and the first matching category wins. For example, "SmtpAuthFailed"
/// hits the security branch before the SMTP one, and "EasMailSubmitted" hits the groupware branch
/// (OUT) before the JMAP one. Null category and message are treated as "System" and empty.
/// </summary>
private static (string Protocol, string Severity, string Direction, string Code) ClassifyServerEvent(string category, string message)
    {
        var cat = category ?? "System";
        var msg = message ?? string.Empty;

        if (cat.StartsWith("Exception:", System.StringComparison.OrdinalIgnoreCase))
        {
            bool isWarn = msg.Contains("[Warning]", System.StringComparison.OrdinalIgnoreCase)
                || msg.Contains("[ProtocolNotice]", System.StringComparison.OrdinalIgnoreCase);
            return ("System", isWarn ? "warn" : "error", "SYS", isWarn ? "WARN" : "EX");
        }

        if (cat.Contains("AutoBan", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("AuthFailed", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("SpikeBlocked", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("LimitRejected", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("SpamGuard", System.StringComparison.OrdinalIgnoreCase))
        {
            // For the listed security categories, any of these words in the message means
            // BLOCK/error; otherwise the row is PASS/ok.
            bool isBlock = msg.Contains("Rejected", System.StringComparison.OrdinalIgnoreCase)
                || msg.Contains("blocked", System.StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Auto-banned", System.StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Failed", System.StringComparison.OrdinalIgnoreCase);
            return ("Security", isBlock ? "error" : "ok", "IN", isBlock ? "BLOCK" : "PASS");
        }

        if (cat.Contains("SpikeWarning", System.StringComparison.OrdinalIgnoreCase))
        {
            return ("Security", "warn", "OUT", "WARN");
        }

        if (cat.Contains("Tls", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("Acme", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("Bimi", System.StringComparison.OrdinalIgnoreCase))
        {
            return ("Security", "ok", "SYS", "TLS");
        }

        if (cat.Contains("Eas", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("ActiveSync", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("CalDAV", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("CardDAV", System.StringComparison.OrdinalIgnoreCase))
        {
            var dir = cat.Contains("Submitted", System.StringComparison.OrdinalIgnoreCase) ? "OUT" : "PUSH";
            return ("Groupware", "ok", dir, "SYNC");
        }

        if (cat.Contains("MailSubmitted", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("JMAP", System.StringComparison.OrdinalIgnoreCase))
        {
            return ("JMAP", "ok", cat.Contains("Submitted", System.StringComparison.OrdinalIgnoreCase) ? "OUT" : "IN", "200");
        }

        if (cat.Contains("ESMTP", System.StringComparison.OrdinalIgnoreCase)
            || cat.Contains("SMTP", System.StringComparison.OrdinalIgnoreCase))
        {
            bool isOutbound = cat.Contains("Outbound", System.StringComparison.OrdinalIgnoreCase);
            // Error is tested before warning, so a message that both starts with 4 and contains
            // "Rejected" is an error.
            bool isError = msg.StartsWith("5", System.StringComparison.Ordinal) || msg.Contains("Rejected", System.StringComparison.OrdinalIgnoreCase);
            bool isWarning = msg.StartsWith("4", System.StringComparison.Ordinal) || msg.Contains("Deferred", System.StringComparison.OrdinalIgnoreCase);
            // A leading three-digit code is reused as is ("421 Too busy" gives warn/421); without
            // one the code is 550 for errors and 250 for everything else, including warnings.
            var code = msg.Length >= 3 && char.IsAsciiDigit(msg[0]) && char.IsAsciiDigit(msg[1]) && char.IsAsciiDigit(msg[2])
                ? msg.Substring(0, 3) : (isError ? "550" : "250");

            return ("SMTP", isError ? "error" : isWarning ? "warn" : "ok", isOutbound ? "OUT" : "IN", code);
        }

        if (cat.Contains("IMAP", System.StringComparison.OrdinalIgnoreCase))
        {
            return ("IMAP", "ok", "PUSH", "IDLE");
        }

        return ("System", "ok", "SYS", null);
    }

    /// <summary>
    /// Returns only the first address found. The domain must end in a dot and at least two letters,
    /// so "user@localhost" does not match.
    /// </summary>
    private static string ExtractEmail(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = EmailRegex().Match(text);
        return match.Success ? match.Value : null;
    }

    private static string ExtractIpv4(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = Ipv4Regex().Match(text);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Values under 1024 are shown as whole bytes. Below 1 MiB they are shown in KB with one
    /// decimal (1536 gives "1.5 KB"), and above that in MB with two (3145728 gives "3.00 MB").
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024L) return $"{bytes} B";
        if (bytes < 1048576L) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1048576.0:F2} MB";
    }

    /// <summary>
    /// The cut keeps maxLen - 1 characters and adds an ellipsis, so the result is exactly maxLen
    /// long; maxLen must be at least 1.
    /// </summary>
    private static string Truncate(string value, int maxLen)
        => value.Length > maxLen ? value[..(maxLen - 1)] + "…" : value;

    [GeneratedRegex(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Regex();
}
