namespace Evribex.Security.Spam;

/// <summary>
/// A brand that phishing mail likes to pose as: the keywords that name it and the domains it
/// really sends from and links to.
/// </summary>
public sealed class PhishingBrand
{
    public string Name { get; set; } = string.Empty;
    public string[] Keywords { get; set; } = Array.Empty<string>();
    public string[] Domains { get; set; } = Array.Empty<string>();
}
