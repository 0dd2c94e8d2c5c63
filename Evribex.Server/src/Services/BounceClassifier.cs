using System.Text.RegularExpressions;

namespace Evribex.Server.Services;

/// <summary>
/// Turns a remote server's rejection into a structured reason. Covers Postfix/Exim DSNs,
/// Gmail / M365 / Yahoo wordings and enhanced-status codes. First match wins; we CLASSIFY, we do
/// not paste the raw text.
/// </summary>
public static partial class BounceClassifier
{
    [GeneratedRegex(@"(?<!\d\.)\b([245])\.(\d{1,3})\.(\d{1,3})\b(?!\.\d)", RegexOptions.CultureInvariant)]
    private static partial Regex StatusPattern();

    /// <summary>
    /// The code must be preceded by start, whitespace or one of ;:([ so digits inside addresses or
    /// ids are not taken, e.g. "id 5501234" is skipped.
    /// </summary>
    [GeneratedRegex(@"(?:^|[\s;:(\[])([245]\d\d)(?=[\s\-.:]|$)", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();

    [GeneratedRegex(@"starttls|tls (is )?required|requires? (a )?tls|must use tls|encryption (is )?(required|needed)|tls connection required|secure connection required|unencrypted connection", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TlsText();

    [GeneratedRegex(@"mailbox (is )?full|mailbox full|over ?quota|quota (exceeded|full)|exceed(ed|s)? (the |his |her |its )?(storage|quota|mailbox size)|insufficient (system )?storage|mailbox size limit|out of (storage|disk space)|disk full|postfach (ist )?voll|speicher(platz)? (ist )?(voll|erschöpft)|user is over|boîte (aux lettres )?pleine|mailbox has exceeded|not enough (storage|space)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FullText();

    [GeneratedRegex(@"\bspam\b|spamming|black ?list|block ?list|\bdnsbl\b|\brbl\b|spamhaus|spamcop|barracuda|sorbs|reputation|junk mail|content (was )?rejected|message content|blocked (using|by|for|due|because)|(ip|host|client|sender|server|address|you)\b.{0,40}\b(is|are|was|has been|have been) (blocked|listed|blacklisted)|\bvirus\b|malware|phish|bulk (mail|e-?mail)|unsolicited|suspicious|listed (at|on|in|by)|high probability of being", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SpamText();

    [GeneratedRegex(@"user unknown|unknown user|no such (user|mailbox|recipient|address|account|person)|(user|mailbox|recipient|address|account|e-?mail address) (does not|doesn't|did not|do not) exist|does not exist|unknown (recipient|mailbox|address|local part)|recipient (unknown|not found|does not exist)|recipient address rejected: (user unknown|unknown|undeliverable|not found|no such)|invalid (recipient|mailbox|address)|mailbox (unavailable|not found|disabled|inactive|unknown|does not exist|not available)|account (is )?(disabled|inactive|suspended|closed|deactivated|has been disabled|expired)|no mailbox|not our customer|unrouteable address|undeliverable address|user not found|user doesn't have|benutzer (ist )?unbekannt|empfänger (ist )?unbekannt|unbekannter (empfänger|benutzer)|adresse (ist )?unbekannt|addressee unknown|bad destination mailbox|no longer (active|valid|available)|non-?existent|address not found|couldn't be found|could not be found|wasn't found|not a valid (recipient|mailbox)|utilisateur inconnu|destinatario inesistente|usuario desconocido", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnknownText();

    [GeneratedRegex(@"host (or domain name )?not found|domain (name )?(does not exist|not found|not exist)|name service error|no mx|nxdomain|unroutable domain|null mx|no such domain|dns (error|failure|lookup|problem)|unable to route|mx lookup|could not (be )?resolve|host unknown|unknown host|domain .{0,40}(accepts|does not accept) no mail|domain lookup failed|unknown domain|domain is not configured|non-?existent domain|domain (has|with) no (mx|mail)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DnsText();

    [GeneratedRegex(@"policy|not (authori[sz]ed|permitted|allowed)|relay(ing)? (access )?(denied|not permitted|prohibited)|dmarc|\bspf\b|dkim|authentication (required|failed)|access denied|administrative|prohibited|refused|size (limit|exceeds)|message (is )?too (large|big)|message size exceeds|exceeds (the )?(maximum|size)|rejected by (the )?recipient domain|sender (address )?rejected|not accepted|denied|restricted", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PolicyText();

    // Wording of a refused MAIL FROM (unknown/invalid/unauthorised sender), NOT a problem with the
    // recipient's mailbox. Such rejections often carry a 5xx status, but Classify treats them as a
    // SENDER problem, never as "mailbox_unknown".
    [GeneratedRegex(@"sender address rejected|sender (address )?(verify|verification|callout) (failed|failure)|sender (address |domain )?(is )?(unknown|invalid|not found|does not exist|not allowed|not permitted|rejected|blocked)|(after|in reply to) mail from|envelope sender (address )?(rejected|invalid|unknown)|bad sender|sender domain (rejected|unknown|not found|does not exist)|absender(adresse)? (abgelehnt|unbekannt|ung(ü|ue)ltig)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SenderSideText();

    // Rejections the sender can fix by configuration (DMARC/SPF/DKIM authentication) or that come
    // from message size. These never count toward recipient-address suppression.
    [GeneratedRegex(@"dmarc|\bspf\b|dkim|authentication (required|failed)|unauthenticated|not authenticated|size (limit|exceeds)|message (is )?too (large|big)|message size exceeds|exceeds (the )?(maximum|size)|too large", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SenderFixableText();

    /// <summary>
    /// True when the failure is about the SENDER (MAIL FROM / the sending domain) rather
    /// than the recipient address. Such a bounce must not mark the recipient undeliverable.
    /// </summary>
    public static bool IsSenderSide(string? status, string? text)
    {
        var body = text ?? string.Empty;
        // A caller-supplied status takes precedence over any code found in the text;
        // whitespace-only counts as missing.
        var wire = string.IsNullOrWhiteSpace(status) ? ExtractStatus(body) : status.Trim();
        // x.1.7 / x.1.8 are the enhanced codes for a bad sender mailbox address / bad sender
        // system address.
        if (wire is { Length: > 2 } && wire[2..] is "1.7" or "1.8")
        {
            return true;
        }
        return SenderSideText().IsMatch(body);
    }

    /// <summary>
    /// True when this bounce may count toward recipient-address suppression: the failure is
    /// neither sender-side nor something the sender could fix by configuration (see
    /// SenderFixableText).
    /// </summary>
    public static bool CountsTowardSuppression(string? diagnostic)
    {
        var body = diagnostic ?? string.Empty;
        // Passing null as the status forces the enhanced code to be pulled from the diagnostic
        // text itself.
        return !IsSenderSide(null, body) && !SenderFixableText().IsMatch(body);
    }

    public static string? ExtractStatus(string? text)
    {
        if (text is null) return null;
        // Only the first x.y.z in the text is used, so a quoted earlier status in a multi-part
        // diagnostic wins over later ones.
        var m = StatusPattern().Match(text);
        return m.Success ? m.Value : null;
    }

    public static int? ExtractCode(string? text)
    {
        if (text is null) return null;
        var m = CodePattern().Match(text);
        // The pattern only admits three digits starting with 2, 4 or 5, so parsing cannot fail or
        // overflow; "550-5.1.1" yields 550 because a hyphen may follow the code.
        return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Returns (bounce_class, permanent).</summary>
    public static (string BounceClass, bool Permanent) Classify(int? code, string? status, string? text, bool permanentDefault = true)
    {
        var body = text ?? string.Empty;
        var wire = string.IsNullOrWhiteSpace(status) ? ExtractStatus(body) : status.Trim();
        // A status such as "5.1.1" decides permanence by its first digit and overrides the SMTP
        // code; without one, a 3-digit code of 500 or more counts as permanent, and only when
        // neither is present does permanentDefault apply.
        var permanent = wire is { Length: > 0 } ? wire[0] == '5' : ((code ?? ExtractCode(body)) is { } c ? c >= 500 : permanentDefault);
        // Subcode without the class digit, e.g. "5.1.1" gives "1.1"; empty when there is no usable
        // status, so the switch falls through.
        var sub = wire is { Length: > 2 } ? wire[2..] : "";

        // Rule order is significant because the first match wins: a text naming both a full
        // mailbox and an unknown user is reported as mailbox_full, and spam wording outranks
        // policy wording.
        if (TlsText().IsMatch(body)) return ("tls_required", permanent);
        if (FullText().IsMatch(body)) return ("mailbox_full", permanent);
        if (SpamText().IsMatch(body)) return ("spam_rejected", permanent);
        // Sender-side gate BEFORE the recipient-shaped rules below, so a refused sender is never
        // reported as a dead recipient.
        if (IsSenderSide(wire, body)) return permanent ? ("policy", true) : ("temporary", false);
        if (DnsText().IsMatch(body)) return ("dns_failure", permanent);
        if (UnknownText().IsMatch(body)) return ("mailbox_unknown", permanent);

        // Enhanced-status fallbacks.
        switch (sub)
        {
            // Text matches always win over these codes; the switch is reached only when no wording
            // rule fired, so "5.1.1" with unrecognised text still yields mailbox_unknown.
            case "7.10" or "7.11":
                return ("tls_required", permanent);
            case "2.2":
                return ("mailbox_full", permanent);
            case "1.1" or "2.1" or "1.6" or "1.3":
                return ("mailbox_unknown", permanent);
            case "1.10" or "1.2" or "4.3" or "4.4":
                return ("dns_failure", permanent);
        }
        // A transient failure that nothing recognised becomes "temporary" and is never called
        // policy, whatever its enhanced subcode.
        if (!permanent) return ("temporary", false);
        return ("policy", true);
    }

    /// <summary>True when this bounce should suppress future sends to the address.</summary>
    public static bool IsHard(string bounceClass, bool permanent) =>
        permanent && bounceClass == "mailbox_unknown";
}
