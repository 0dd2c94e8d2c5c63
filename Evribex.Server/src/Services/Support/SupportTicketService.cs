using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Evribex.Core.Domain;
using Evribex.Storage.Support;

namespace Evribex.Server.Services.Support;

/// <summary>The fixed intake form, as posted.</summary>
public sealed record SupportTicketInput(string? Subject, string? Description, string? Category, string? View, string? Language);

/// <summary>What intake tells the reporter. <see cref="Field" /> names the offending input on validation errors, <see cref="RetryAfterSeconds" /> is set
/// only on <c>RATE_LIMITED</c>.</summary>
public sealed record SupportTicketSubmitResult(string? TicketNumber, string? Error = null, string? Field = null, int RetryAfterSeconds = 0)
{
    /// <summary>True when <see cref="TicketNumber" /> is set.</summary>
    public bool Ok => TicketNumber is not null;
}

/// <summary>The intake pipeline: validate → rate-check → store as pending, then wake the forwarder.</summary>
/// <remarks>No mail is sent on this path — forwarding is left to the forwarder.</remarks>
public sealed partial class SupportTicketService(SupportTicketStore store, SupportTicketForwarder forwarder, IOptions<SupportTicketOptions> options,
    TimeProvider? clock = null)
{
    /// <summary>Minimum subject length after cleaning.</summary>
    public const int SubjectMin = 3;

    /// <summary>Maximum subject length after cleaning.</summary>
    public const int SubjectMax = 150;

    /// <summary>Minimum description length after cleaning.</summary>
    public const int DescriptionMin = 10;

    /// <summary>Maximum description length after cleaning; longer descriptions are refused.</summary>
    public const int DescriptionMax = 5000;

    /// <summary>Cap on the stored user-agent string.</summary>
    public const int BrowserMax = 300;

    /// <summary>Cap on the sanitized view path; also applied to the reporter's display name.</summary>
    public const int ViewMax = 200;

    /// <summary>Request body cap, in bytes.</summary>
    public const int MaxBodyBytes = 24 * 1024;

    /// <summary>Accepted categories; anything else is refused with <c>INVALID_CATEGORY</c>.</summary>
    public static readonly IReadOnlyList<string> Categories = ["bug", "question", "request"];

    /// <summary>Accepted languages; anything else is stored as empty.</summary>
    public static readonly IReadOnlyList<string> Languages = ["en", "de", "zh", "ja", "es", "fr", "pt", "it", "ar", "hi"];

    /// <summary>Crockford's alphabet — drops I, L, O, U so a number read back from a screenshot never matches two readings.</summary>
    private const string NumberAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly SemaphoreSlim _submitGate = new(1, 1);

    /// <summary>Folds whitespace and control characters into single spaces, drops leading and trailing ones, and stops at <paramref name="max" />
    /// characters without a trailing space.</summary>
    public static string CleanLine(string? s, int max)
    {
        if (string.IsNullOrEmpty(s) || max <= 0)
            return string.Empty;
        var sb = new StringBuilder(Math.Min(s.Length, max + 8));
        var pendingSpace = false;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                // A space is only owed when text precedes it, so leading whitespace is dropped. A
                // run of spaces, tabs or controls owes just one space.
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                // The space is written only if it and the next character both fit. This is why the
                // result never ends in a space, even when cut short.
                if (sb.Length + 2 > max)
                    break;
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(ch);
            if (sb.Length >= max)
                break;
        }
        return sb.ToString();
    }

    /// <summary>Normalizes line endings to <c>\n</c>, keeps at most three newlines in a row, drops control characters other than <c>\n</c> and
    /// <c>\t</c>, stops once past <paramref name="max" /> characters and trims the result.</summary>
    public static string CleanText(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        // "\r\n" must be replaced before the lone '\r', or every Windows line break would turn
        // into two newlines.
        var t = s.Replace("\r\n", "\n").Replace('\r', '\n');
        var sb = new StringBuilder(Math.Min(t.Length, max + 8));
        var run = 0;
        foreach (var ch in t)
        {
            if (ch == '\n')
            {
                // Newlines past the third in a row are dropped. Skipped control characters do not
                // reset the run, but a tab or any visible character does.
                if (++run <= 3)
                    sb.Append('\n');
                continue;
            }
            if (char.IsControl(ch) && ch != '\t')
                continue;
            run = 0;
            sb.Append(ch);
            // The loop stops one character past the limit, so the caller can tell the text was too
            // long. Trim comes afterwards and can bring the length back down.
            if (sb.Length > max)
                break;
        }
        return sb.ToString().Trim();
    }

    /// <summary>Drops query strings, reduces an absolute URL to its path, keeps only <c>A-Za-z0-9_.~/:=%-</c> in the path and fragment, and truncates
    /// to <see cref="ViewMax" />.</summary>
    public static string SanitizeView(string? view)
    {
        if (string.IsNullOrWhiteSpace(view))
            return string.Empty;
        var path = view.Trim();
        var frag = path.IndexOf('#');
        var before = frag >= 0 ? path[..frag] : path;
        var hash = frag >= 0 ? path[(frag + 1)..] : string.Empty;
        var q = before.IndexOf('?');
        if (q >= 0)
            before = before[..q];
        q = hash.IndexOf('?');
        if (q >= 0)
            hash = hash[..q];
        // A relative path fails to parse as absolute and is kept as it is. Only absolute URLs lose
        // their scheme and host.
        if (Uri.TryCreate(before, UriKind.Absolute, out var uri))
            before = uri.AbsolutePath;
        var cleaned = Keep(before) + (hash.Length > 0 ? "#" + Keep(hash) : string.Empty);
        return cleaned.Length <= ViewMax ? cleaned : cleaned[..ViewMax];
    }

    /// <summary>
    /// Anything outside the allowed set is removed rather than encoded, so "/a b&lt;c&gt;" becomes
    /// "/abc".
    /// </summary>
    internal static string Keep(string s) => new(s.Where(c =>
        (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
        c is '_' or '.' or '~' or '/' or ':' or '=' or '%' or '-').ToArray());

    /// <summary><c>/^NX-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$/</c>; shape only, lookup is the caller's.</summary>
    [GeneratedRegex(@"^NX-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$", RegexOptions.CultureInvariant)]
    public static partial Regex TicketNumberRx();

    /// <summary>Validates the input, applies the per-user hourly and daily and the per-server daily limits, then stores the ticket as pending and wakes
    /// the forwarder. Returns the reporter's <c>NX-XXXX-XXXX</c> number (<see cref="SupportTicketSubmitResult.Ok" />), or an error code with the
    /// offending field. The gate serializes counting and inserting so two concurrent submissions cannot both pass a limit. <paramref name="app" /> is
    /// stored as <c>admin</c> when it says so and as <c>webmail</c> otherwise; the reporter's id, address and name come from
    /// <paramref name="reporter" />, never from the request.</summary>
    public async Task<SupportTicketSubmitResult> SubmitAsync(Principal reporter, string app, SupportTicketInput input, string? userAgent,
        CancellationToken ct = default)
    {
        // Cleaning to two past the maximum lets an over-long subject survive cleaning, so it can
        // be refused as too long rather than silently cut to 150.
        var subject = CleanLine(input.Subject, SubjectMax + 2);
        if (subject.Length < SubjectMin)
            return new SupportTicketSubmitResult(null, "SUBJECT_TOO_SHORT", "subject");
        if (subject.Length > SubjectMax)
            return new SupportTicketSubmitResult(null, "SUBJECT_TOO_LONG", "subject");
        // One past the maximum is kept for the same reason: a 5001-character description reaches
        // the length check and is refused.
        var description = CleanText(input.Description, DescriptionMax + 1);
        if (description.Length < DescriptionMin)
            return new SupportTicketSubmitResult(null, "DESCRIPTION_TOO_SHORT", "description");
        if (description.Length > DescriptionMax)
            return new SupportTicketSubmitResult(null, "DESCRIPTION_TOO_LONG", "description");
        string? category = null;
        if (!string.IsNullOrWhiteSpace(input.Category))
        {
            // The category is optional. When it is given, it is trimmed and lower-cased, so " Bug
            // " is accepted as "bug".
            category = input.Category.Trim().ToLowerInvariant();
            if (!Categories.Contains(category))
                return new SupportTicketSubmitResult(null, "INVALID_CATEGORY", "category");
        }
        // An unknown or missing language is not an error. It is stored as empty, so a client with
        // an unlisted language can still file a ticket.
        var lang = (input.Language ?? string.Empty).Trim().ToLowerInvariant();
        if (!Languages.Contains(lang))
            lang = string.Empty;
        var o = options.Value;
        // Counting and inserting are held under one gate so the count cannot go stale before the
        // insert. The gate is a field, so it only covers submissions through this instance.
        await _submitGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = _clock.GetUtcNow();
            // A limit of zero or less turns that check off. The counts cover a sliding window
            // ending now, not calendar hours or days.
            if (o.PerUserPerHour > 0 && await store.CountSinceAsync(now.AddHours(-1), reporter.Id, ct).ConfigureAwait(false) >= o.PerUserPerHour)
                return new SupportTicketSubmitResult(null, "RATE_LIMITED", null, 3600);
            if (o.PerUserPerDay > 0 && await store.CountSinceAsync(now.AddDays(-1), reporter.Id, ct).ConfigureAwait(false) >= o.PerUserPerDay)
                return new SupportTicketSubmitResult(null, "RATE_LIMITED", null, 86400);
            if (o.PerServerPerDay > 0 && await store.CountSinceAsync(now.AddDays(-1), null, ct).ConfigureAwait(false) >= o.PerServerPerDay)
                return new SupportTicketSubmitResult(null, "RATE_LIMITED", null, 3600);
            // Reporter identity is taken from the principal and cleaned like any other line, with
            // the email capped at 320 characters.
            var ticket = new SupportTicketRecord
            {
                TicketNumber = NewTicketNumber(),
                TenantId = reporter.TenantId,
                PrincipalId = reporter.Id,
                ReporterEmail = CleanLine(reporter.Name, 320),
                ReporterName = CleanLine(reporter.DisplayName, ViewMax),
                App = app == "admin" ? "admin" : "webmail",
                Category = category,
                Subject = subject,
                Description = description,
                Version = SystemUpdateService.CurrentVersion,
                Browser = CleanLine(userAgent, BrowserMax),
                View = SanitizeView(input.View),
                Language = lang,
                CreatedAtUtc = now,
                State = "pending",
                NextAttemptAtUtc = now,
            };
            // The store gets the generator itself, so it can draw a fresh number if the first one
            // is already taken. That is why the ticket's number is read back from the record.
            await store.InsertAsync(ticket, NewTicketNumber, ct).ConfigureAwait(false);
            // The ticket is stored before the forwarder is woken, so the forwarder always finds it
            // as pending and due now.
            forwarder.Wake();
            return new SupportTicketSubmitResult(ticket.TicketNumber);
        }
        finally
        {
            _submitGate.Release();
        }
    }

    /// <summary>Draws an <c>NX-XXXX-XXXX</c> number from the Crockford alphabet with a cryptographic random generator — eight symbols, 40 bits. The
    /// store is handed this method to draw again.</summary>
    public static string NewTicketNumber()
    {
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        var sb = new StringBuilder("NX-", 3 + 8 + 1);
        for (var i = 0; i < 8; i++)
        {
            if (i == 4)
                sb.Append('-');
            // The low five bits pick one of the 32 symbols. Each byte gives one symbol, so eight
            // symbols carry 40 random bits.
            sb.Append(NumberAlphabet[bytes[i] & 31]);
        }
        return sb.ToString();
    }
}
