using System.Globalization;
using System.Text;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// SMTP extension helpers: the <c>250-LIMITS</c> advertisement (RFC 9422), require-TLS header handling (RFC 8689)
/// and FUTURERELEASE parameter parsing (RFC 4865).
/// </summary>
public static class OutboundSmtpExtensions
{
    /// <summary>Header used to mark a message as requiring TLS for delivery.</summary>
    public const string RequireTlsHeaderName = "X-Evribex-Require-Tls";

    /// <summary>
    /// Maximum hold time per RFC 4865 §2.5 (RECOMMENDED 30 days); surplus returns a non-transient rejection.
    /// </summary>
    public const int MaxFutureReleaseSeconds = 2592000;

    /// <summary>Latest release timestamp in DATETIME form (RFC 4865).</summary>
    public const string MaxFutureReleaseDateTime = "2099-12-31T23:59:59Z";

    /// <summary>
    /// Maximum mail transactions per SMTP session.
    /// </summary>
    public const int MaxMailTransactionsPerSession = 100;

    /// <summary>
    /// RFC 9422 limit values are at most six digits, so larger settings are clamped instead of
    /// being left out.
    /// </summary>
    private const int Rfc9422MaxDigitValue = 999999;

    /// <summary>
    /// Formats the ESMTP EHLO <c>LIMITS</c> advertisement line; each value is capped at six digits.
    /// </summary>
    /// <param name="maxRecipientsPerTransaction">Maps to <c>RCPTMAX</c>; <c>&lt;= 0</c> disables the advertisement.</param>
    /// <param name="maxMailTransactionsPerSession">Maps to <c>MAILMAX</c>; <c>&lt;= 0</c> disables the advertisement.</param>
    /// <param name="maxRecipientDomainsPerMessage">Maps to <c>RCPTDOMAINMAX</c>; <c>&lt;= 0</c> disables the advertisement.</param>
    /// <returns>The fully-formed line, or <c>null</c> when no limits are configured.</returns>
    public static string? FormatEhloLimitsLine(int maxRecipientsPerTransaction, int maxMailTransactionsPerSession, int maxRecipientDomainsPerMessage)
    {
        var items = new List<string>(3);
        if (maxRecipientsPerTransaction > 0)
        {
            // For example, a setting of 2000000 is advertised as RCPTMAX=999999.
            var rcptMax = Math.Min(maxRecipientsPerTransaction, Rfc9422MaxDigitValue);
            items.Add($"RCPTMAX={rcptMax.ToString(CultureInfo.InvariantCulture)}");
        }
        if (maxMailTransactionsPerSession > 0)
        {
            var mailMax = Math.Min(maxMailTransactionsPerSession, Rfc9422MaxDigitValue);
            items.Add($"MAILMAX={mailMax.ToString(CultureInfo.InvariantCulture)}");
        }
        if (maxRecipientDomainsPerMessage > 0)
        {
            var domainsMax = Math.Min(maxRecipientDomainsPerMessage, Rfc9422MaxDigitValue);
            items.Add($"RCPTDOMAINMAX={domainsMax.ToString(CultureInfo.InvariantCulture)}");
        }
        // Items keep the order RCPTMAX, MAILMAX, RCPTDOMAINMAX. Values 100, 100 and 0 give
        // "250-LIMITS RCPTMAX=100 MAILMAX=100". The "250-" prefix marks a continuation line, so
        // the caller must not send it as the last EHLO line.
        return items.Count > 0 ? "250-LIMITS " + string.Join(' ', items) : null;
    }

    /// <summary>
    /// Inserts a leading <c>X-Evribex-Require-Tls</c> line ahead of the existing header block.
    /// </summary>
    public static byte[] PrependRequireTls(byte[] raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // Idempotence: strip any existing X-Evribex-Require-Tls header (and its folded continuation
        // lines) before prepending the canonical one.
        TryStripRequireTls(raw, out byte[]? stripped);

        // The strip step reads the value "1" as enabled, so stripping this output later reports
        // true.
        var headerBytes = Encoding.ASCII.GetBytes($"{RequireTlsHeaderName}: 1\r\n");
        var shifted = new byte[headerBytes.Length + stripped!.Length];
        Buffer.BlockCopy(headerBytes, 0, shifted, 0, headerBytes.Length);
        Buffer.BlockCopy(stripped, 0, shifted, headerBytes.Length, stripped.Length);
        return shifted;
    }

    /// <summary>
    /// Strips existing <c>X-Evribex-Require-Tls</c> header lines from a message's header block (plus any folded
    /// continuation lines). Returns the stripped bytes and whether any such header line enabled TLS.
    /// </summary>
    public static bool TryStripRequireTls(byte[] raw, out byte[]? stripped)
    {
        // Start from the input array itself, so every early exit hands back the original bytes
        // without copying.
        stripped = raw;
        if (raw is null || raw.Length == 0) return false;

        int headerEnd = FindHeaderEnd(raw);
        // If no blank line ends the header block, nothing is stripped.
        if (headerEnd <= 0) return false;

        // Latin1 maps each byte to exactly one char and back, so byte offsets and non-ASCII header
        // bytes survive the round trip.
        var headerSection = Encoding.Latin1.GetString(raw, 0, headerEnd);
        const string normenexHeader = "X-Evribex-Require-Tls:";
        var sb = new StringBuilder(headerSection.Length);
        var currentVal = new StringBuilder();
        bool requireTlsFound = false;
        bool requireTlsEnabled = false;
        bool skipping = false;

        // Record the verdict after each completed (non-continuation) header line.
        void FlushCurrent()
        {
            if (!skipping) return;
            var v = currentVal.ToString().Trim();
            // Only an empty value, "0", "false" or "no" (any case) counts as off. "1", "yes" or
            // any other text enables it. If several such headers appear, one enabled value is
            // enough.
            bool isTrue = v.Length > 0
                && !v.Equals("0", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("false", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("no", StringComparison.OrdinalIgnoreCase);

            if (isTrue) requireTlsEnabled = true;
            currentVal.Clear();
        }

        int i = 0;
        while (i < headerSection.Length)
        {
            int lineBreak = headerSection.IndexOf('\n', i);
            int end = lineBreak < 0 ? headerSection.Length : lineBreak + 1;
            // Each line keeps its own line ending, so copied lines reproduce the original CRLF or
            // LF bytes.
            string line = headerSection.Substring(i, end - i);

            // Lines starting with a space or tab are folded continuations of the previous header
            // and are dropped along with it.
            bool isContinuation = line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
            if (!isContinuation)
            {
                FlushCurrent();
                // The match includes the colon, so a longer header name that shares this prefix is
                // not treated as this header.
                skipping = line.StartsWith(normenexHeader, StringComparison.OrdinalIgnoreCase);
                if (skipping)
                {
                    requireTlsFound = true;
                    currentVal.Append(line.Substring(normenexHeader.Length).Trim());
                }
            }
            else if (skipping)
            {
                currentVal.Append(line.Trim());
            }

            // Only the matched header and its continuations are left out. All other header lines
            // are copied verbatim and in order.
            if (!skipping) sb.Append(line);
            i = end;
        }
        FlushCurrent();

        // Nothing matched, so stripped is still the input array.
        if (!requireTlsFound) return false;

        var strippedHeaderBytes = Encoding.Latin1.GetBytes(sb.ToString());
        // The tail from headerEnd begins with the blank separator line, so the header/body split
        // is kept.
        stripped = new byte[strippedHeaderBytes.Length + (raw.Length - headerEnd)];
        Buffer.BlockCopy(strippedHeaderBytes, 0, stripped, 0, strippedHeaderBytes.Length);
        Buffer.BlockCopy(raw, headerEnd, stripped, strippedHeaderBytes.Length, raw.Length - headerEnd);

        // Turn off even if the value was e.g. provided but value says '0'
        return requireTlsEnabled;
    }

    /// <summary>
    /// Determines whether a message's header block carries an RFC 8689 <c>TLS-Required: No</c> header.
    /// </summary>
    public static bool HasTlsRequiredNoHeader(byte[] raw)
    {
        if (raw is null || raw.Length == 0)
        {
            return false;
        }

        var headerEnd = FindHeaderEnd(raw);
        if (headerEnd <= 0)
        {
            return false;
        }

        var headerSection = Encoding.Latin1.GetString(raw, 0, headerEnd);
        var sb = new StringBuilder();
        bool tlsRequiredFound = false;

        int i = 0;
        while (i < headerSection.Length)
        {
            int lineBreak = headerSection.IndexOf('\n', i);
            int end = lineBreak < 0 ? headerSection.Length : lineBreak + 1;
            string line = headerSection.Substring(i, end - i);

            bool isContinuation = line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
            if (!isContinuation)
            {
                // A header's value is complete only once the next non-continuation line starts, so
                // the previous TLS-Required value is judged here. The first one equal to "No"
                // wins.
                if (tlsRequiredFound && sb.ToString().Trim().Equals("No", StringComparison.OrdinalIgnoreCase)) return true;

                sb.Clear();
                tlsRequiredFound = line.StartsWith("TLS-Required:", StringComparison.OrdinalIgnoreCase);
                if (tlsRequiredFound) sb.Append(line.Substring("TLS-Required:".Length).Trim());
            }
            else if (tlsRequiredFound)
            {
                // Folded parts are joined with a single space before comparing.
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(line.Trim());
            }
            i = end;
        }

        // Covers a TLS-Required header that is the last line of the block.
        return tlsRequiredFound && sb.ToString().Trim().Equals("No", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether a server advertised RFC 8689 <c>REQUIRETLS</c>.
    /// </summary>
    public static bool ServerSupportsRequireTls(IEnumerable<string>? capabilities)
    {
        if (capabilities is null) return false;
        // Matches the bare keyword, or the keyword followed by a space and arguments. Null entries
        // count as empty, and a longer word such as REQUIRETLSX does not match.
        return capabilities.Any(c => (c ?? string.Empty).Trim().Equals("REQUIRETLS", StringComparison.OrdinalIgnoreCase)
            || (c ?? string.Empty).Trim().StartsWith("REQUIRETLS ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses RFC 8689 <c>MAIL FROM</c> parameters: bare <c>REQUIRETLS</c> only.
    /// </summary>
    public static bool TryParseRequireTlsParam(string? paramsPart, out bool requireTls, out string? errorReply)
    {
        requireTls = false;
        errorReply = null;
        // Having no parameters is success with requireTls false. Tokens other than REQUIRETLS are
        // ignored.
        if (string.IsNullOrWhiteSpace(paramsPart)) return true;

        bool requireTlsSeen = false;
        var tokens = paramsPart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (token.Equals("REQUIRETLS", StringComparison.OrdinalIgnoreCase))
            {
                if (requireTlsSeen)
                {
                    errorReply = "501 5.5.4 Duplicate REQUIRETLS parameter (RFC 8689)";
                    return false;
                }
                requireTlsSeen = true;
                requireTls = true;
            }
            else if (token.StartsWith("REQUIRETLS=", StringComparison.OrdinalIgnoreCase))
            {
                errorReply = "501 5.5.4 REQUIRETLS parameter does not accept a value (RFC 8689)";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parses RFC 4865 FUTURERELEASE parameters from an SMTP <c>MAIL FROM</c> parameter string.
    /// </summary>
    public static bool TryParseFutureReleaseParams(
        string? paramsPart,
        DateTimeOffset nowUtc,
        out DateTimeOffset? releaseAtUtc,
        out bool requested,
        out string? errorReply)
        => TryParseFutureReleaseParams(paramsPart, nowUtc, out releaseAtUtc, out requested, out _, out errorReply);

    /// <summary>
    /// Variant of <see cref="TryParseFutureReleaseParams(string?, DateTimeOffset, out DateTimeOffset?, out bool, out string?)"/>
    /// that also reports whether a failure should be classified as a <c>501 5.5.4</c> synchronous
    /// syntax error rather than a permanent rejection.
    /// </summary>
    public static bool TryParseFutureReleaseParams(
        string? paramsPart,
        DateTimeOffset nowUtc,
        out DateTimeOffset? releaseAtUtc,
        out bool requested,
        out bool isSyntaxError,
        out string? errorReply)
    {
        releaseAtUtc = null;
        requested = false;
        isSyntaxError = false;
        errorReply = null;

        if (string.IsNullOrWhiteSpace(paramsPart))
            return true;

        bool holdForSeen = false;
        bool holdUntilSeen = false;
        string? holdSecondsRaw = null;
        string? holdUntilRaw = null;

        // Parameters are split on spaces only, so a tab stays inside a token.
        var tokens = paramsPart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            // RFC 4865 §2.1: HOLDFOR / HOLDUNTIL parameters require a value; bare
            // keywords violate the SMTP parameter syntax and are treated as
            // a syntax error.
            if (token.Equals("HOLDFOR", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("HOLDUNTIL", StringComparison.OrdinalIgnoreCase))
            {
                requested = true;
                isSyntaxError = true;
                errorReply = "501 5.5.4 FUTURERELEASE parameter requires a value (RFC 4865)";
                return false;
            }

            if (token.StartsWith("HOLDFOR=", StringComparison.OrdinalIgnoreCase))
            {
                requested = true;
                if (holdForSeen) { isSyntaxError = true; errorReply = "501 5.5.4 Duplicate HOLDFOR parameter (RFC 4865)"; return false; }
                if (holdUntilSeen) { isSyntaxError = true; errorReply = "501 5.5.4 Cannot specify both HOLDFOR and HOLDUNTIL (RFC 4865)"; return false; }
                holdForSeen = true;
                // 8 is the length of "HOLDFOR=". A bare "HOLDFOR=" leaves an empty string, which
                // the syntax check below rejects.
                holdSecondsRaw = token[8..];
                continue;
            }

            if (token.StartsWith("HOLDUNTIL=", StringComparison.OrdinalIgnoreCase))
            {
                requested = true;
                if (holdUntilSeen) { isSyntaxError = true; errorReply = "501 5.5.4 Duplicate HOLDUNTIL parameter (RFC 4865)"; return false; }
                if (holdForSeen) { isSyntaxError = true; errorReply = "501 5.5.4 Cannot specify both HOLDFOR and HOLDUNTIL (RFC 4865)"; return false; }
                holdUntilSeen = true;
                holdUntilRaw = token[10..];
            }
        }

        // With no FUTURERELEASE token, this is success with releaseAtUtc null and requested false.
        if (!requested)
            return true;

        if (holdForSeen)
        {
            // Only digits are allowed, so signs, spaces and decimals are syntax errors before any
            // numeric parse.
            if (string.IsNullOrEmpty(holdSecondsRaw) || !IsAllAsciiDigits(holdSecondsRaw))
            {
                isSyntaxError = true;
                errorReply = "501 5.5.4 Invalid HOLDFOR parameter: expected positive integer seconds (RFC 4865)";
                return false;
            }

            // Reject all-zero values (RFC 4865 §2.5: positive integer)
            bool allZeros = true;
            // Leading zeros are allowed ("0030" means 30 seconds), but an all-zero value is not a
            // positive integer.
            for (int idx = 0; idx < holdSecondsRaw.Length; idx++)
            {
                if (holdSecondsRaw[idx] != '0') { allZeros = false; break; }
            }
            if (allZeros)
            {
                isSyntaxError = true;
                errorReply = "501 5.5.4 Invalid HOLDFOR parameter: must be a positive integer (RFC 4865)";
                return false;
            }

            // After the digit check, TryParse can fail only on values too large for a long. Those
            // are classed with over-limit holds as a 554 rejection, not a 501. 2592000 seconds is
            // 30 days: HOLDFOR=2592000 is accepted and 2592001 is not.
            if (!long.TryParse(holdSecondsRaw, NumberStyles.None, CultureInfo.InvariantCulture, out var holdSeconds) || holdSeconds > MaxFutureReleaseSeconds)
            {
                isSyntaxError = false;
                errorReply = $"554 5.7.1 Hold interval exceeds maximum allowed ({MaxFutureReleaseSeconds} seconds, RFC 4865)";
                return false;
            }

            // For example, nowUtc 12:00:00Z with HOLDFOR=3600 gives a release time of 13:00:00Z.
            releaseAtUtc = nowUtc.ToUniversalTime().AddSeconds((double)holdSeconds);
            return true;
        }

        if (holdUntilSeen)
        {
            // The shape check runs first because DateTimeOffset.TryParse alone accepts many other
            // forms. TryParse then rejects impossible dates such as month 13.
            if (string.IsNullOrEmpty(holdUntilRaw) ||
                !IsRfc3339DateTimeWithZone(holdUntilRaw) ||
                !DateTimeOffset.TryParse(holdUntilRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var holdUntilUtc))
            {
                isSyntaxError = true;
                errorReply = "501 5.5.4 Invalid HOLDUNTIL parameter: expected RFC 3339 UTC timestamp (RFC 4865)";
                return false;
            }

            // An offset is converted, so 12:00+02:00 compares as 10:00Z.
            var holdUntilFixed = holdUntilUtc.ToUniversalTime();
            var now = nowUtc.ToUniversalTime();
            // The limit is inclusive: exactly now plus 30 days is accepted.
            if (holdUntilFixed > now.AddSeconds(MaxFutureReleaseSeconds))
            {
                isSyntaxError = false;
                errorReply = $"554 5.7.1 Hold time exceeds maximum allowed (RFC 4865)";
                return false;
            }

            // A time at or before now is accepted with no release time, so the message is not
            // held. requested still reports true.
            releaseAtUtc = holdUntilFixed <= now ? null : holdUntilFixed;
            return true;
        }

        return true;
    }

    private static bool IsAllAsciiDigits(string s)
    {
        foreach (var c in s) { if (c < '0' || c > '9') return false; }
        // Empty input is not a digit string.
        return s.Length > 0;
    }

    /// <summary>
    /// Validates RFC 3339 date-time form: the full date part, full time part with optional fractional
    /// seconds, and a timezone designator, either <c>Z</c>/<c>z</c> or a <c>±HH:MM</c> offset.
    /// Accepts upper- or lower-case <c>T</c> as the separator.
    /// </summary>
    private static bool IsRfc3339DateTimeWithZone(string s)
    {
        // 20 characters is the shortest valid form, "YYYY-MM-DDTHH:MM:SSZ".
        if (s.Length < 20) return false;

        if (s[4] != '-' || s[7] != '-' || (s[10] != 'T' && s[10] != 't') || s[13] != ':' || s[16] != ':') return false;

        // These are the positions of every date and time digit around the separators checked
        // above. Value ranges are left to the later parse.
        ReadOnlySpan<int> digits = [0, 1, 2, 3, 5, 6, 8, 9, 11, 12, 14, 15, 17, 18];
        foreach (var i in digits)
        {
            if (s[i] < '0' || s[i] > '9') return false;
        }

        int tz = 19;
        if (tz < s.Length && s[tz] == '.')
        {
            tz++;
            int fractionStart = tz;
            while (tz < s.Length && s[tz] is >= '0' and <= '9') tz++;
            // A '.' must be followed by at least one digit.
            if (tz == fractionStart) return false;
        }

        // RFC 3339 requires a timezone designator: a single Z / z, or a sign-plus-offset form ±HH:MM.
        if (tz >= s.Length) return false;

        // Z is accepted only as the final character.
        if (tz == s.Length - 1 && (s[tz] is 'Z' or 'z')) return true;

        // An offset is exactly six characters, for example "+05:30".
        if (s.Length - tz == 6 && (s[tz] == '+' || s[tz] == '-') && s[tz + 3] == ':'
            && s[tz + 1] is >= '0' and <= '9' && s[tz + 2] is >= '0' and <= '9'
            && s[tz + 4] is >= '0' and <= '9' && s[tz + 5] is >= '0' and <= '9')
        {
            int hh = (s[tz + 1] - '0') * 10 + (s[tz + 2] - '0');
            int mm = (s[tz + 4] - '0') * 10 + (s[tz + 5] - '0');
            return hh <= 23 && mm <= 59;
        }

        return false;
    }

    /// <summary>
    /// Returns the index just past the '\n' that ends the last header line, which is where the
    /// blank separator line begins. "A: b\r\n\r\nbody" gives 6. Both LF-LF and LF-CRLF are
    /// recognised, and -1 means no blank line was found.
    /// </summary>
    private static int FindHeaderEnd(byte[] raw)
    {
        for (int i = 0; i < raw.Length - 1; i++)
        {
            if (raw[i] != (byte)'\n') continue;
            if (raw[i + 1] == (byte)'\n') return i + 1;
            if (raw[i + 1] == (byte)'\r' && i + 2 < raw.Length && raw[i + 2] == (byte)'\n') return i + 1;
        }
        return -1;
    }
}
