/*
 * Describes one flagged mail link: its target, displayed text and reason.
 */
namespace Evribex.Security.Webmail;

public sealed record PhishingLinkWarning(string Href, string VisibleText, string Reason);
