/*
 * Holds two source-generated, case-insensitive, culture-invariant regexes: one matches English and
 * German delivery-failure phrases, the other matches authentication (DMARC, SPF, DKIM) and
 * message-size wording.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Evribex.Server;

public static partial class BounceDetector
{
    /// <summary>
    /// Alternatives match anywhere in the text, so "undeliver" also catches "undeliverable" and
    /// "bounce" catches "bounced".
    /// </summary>
    [GeneratedRegex(
        @"undeliver|delivery (status notification|failure|failed|has failed|problem|incomplete)|returned mail|failure notice|mail delivery (failed|failure|system|subsystem)|non[- ]?delivery|unzustellbar|nicht zugestellt|zustellung (fehlgeschlagen|gescheitert)|could not be delivered|couldn't be delivered|wasn't delivered|was not delivered|returned to sender|message not delivered|delivery notification|rejected:|bounce",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex BounceSubjectRegex();

    /// <summary>
    /// Only spf is word-bounded, so "dkim" matches inside longer tokens while "spf" must stand
    /// alone.
    /// </summary>
    [GeneratedRegex(
        @"dmarc|\bspf\b|dkim|authentication (required|failed)|unauthenticated|not authenticated|size (limit|exceeds)|message (is )?too (large|big)|message size exceeds|exceeds (the )?(maximum|size)|too large",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex NotBounceRegex();
}
