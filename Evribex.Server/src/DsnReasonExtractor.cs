using System.Text.RegularExpressions;

namespace Evribex.Server;

/// <summary>
/// Inspects the SMTP reply text of a delivery status notification for
/// phrasing that shows the destination refused the message.
/// </summary>
public static partial class DsnReasonExtractor
{
    /// <summary>
    /// Rejection phrasing: policy, relay, SPF/DKIM/DMARC, authentication,
    /// access, size and sender-address denials.
    /// </summary>
    [GeneratedRegex(@"policy|not (authori[sz]ed|permitted|allowed)|relay(ing)? (access )?(denied|not permitted|prohibited)|dmarc|\bspf\b|dkim|authentication (required|failed)|access denied|administrative|prohibited|refused|size (limit|exceeds)|message (is )?too (large|big)|message size exceeds|exceeds (the )?(maximum|size)|rejected by (the )?recipient domain|sender (address )?rejected|not accepted|denied|restricted", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex DeliveryInfrastructureMindSet();
}
