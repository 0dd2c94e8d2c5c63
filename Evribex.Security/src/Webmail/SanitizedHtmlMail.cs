/*
 * Bundles processed mail HTML with a blocked remote image count, link warnings and optional
 * blocked URLs.
 */
namespace Evribex.Security.Webmail;

public sealed record SanitizedHtmlMail(
    string SafeHtml,
    int BlockedRemoteImageCount,
    IReadOnlyList<PhishingLinkWarning> PhishingWarnings,
    IReadOnlyList<string>? BlockedRemoteUrls = null);
