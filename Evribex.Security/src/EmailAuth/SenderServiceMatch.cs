using System.Collections.Generic;
using MimeKit;
namespace Evribex.Security.EmailAuth;

/// <summary>
/// A message's detected originating service platform, with its category and
/// the evidence that matched.
/// </summary>
/// <remarks>
/// Heuristic, evidence-based — nothing here is an authoritative sender record.
/// </remarks>
public sealed record SenderServiceMatch(string Name, string Category, IReadOnlyList<string> Evidence)
{
    /// The stored header value: "Name; category=…; evidence=…" with the
    /// evidence comma-separated.
    public string HeaderValue => $"{Name}; category={Category}; evidence={string.Join(",", Evidence)}";

    /// True for sender platforms where automation is expected.
    /// Not an authorization check.
    public bool IsAutomatedPlatform => Category is "esp" or "marketing" or "saas" or "gateway";
}
