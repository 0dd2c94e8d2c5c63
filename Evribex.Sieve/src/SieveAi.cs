using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Sieve;

/// <summary>
/// Everything a Sieve <c>ai</c> evaluation needs to ask the AI about one
/// message.
/// </summary>
public sealed record SieveAiQuery(
    string? Question,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> ExpectedLabels,
    int? MinConfidencePercent)
{
    /// <summary>True for the category form.</summary>
    public bool IsCategory => Categories.Count > 0;

    /// <summary>
    /// What an answer is cached under.
    /// </summary>
    public string CacheKey => IsCategory
        ? "c:" + string.Join('\x1F', Categories.Select(c => c.Trim().ToLowerInvariant()))
        : "q:" + (Question ?? string.Empty).Trim().ToLowerInvariant();

    public (bool Hit, bool YesLike, double MinConfidence) Match(SieveAiDecision d)
    {
        // An explicit percent overrides the decision's default floor. For example, 85 gives 0.85.
        var min = MinConfidencePercent is { } p ? p / 100.0 : d.DefaultMinConfidence;
        // Without an answer there is no evidence either way, so it is never a hit nor yes-like.
        // The floor is still reported.
        if (!d.Answered) return (false, false, min);

        // The category form matches the returned label against any expected label, ignoring case.
        // With no expected labels it is never yes-like. The question form ignores Label.
        var yes = IsCategory
            ? ExpectedLabels.Any(l => l.Equals(d.Label, StringComparison.OrdinalIgnoreCase))
            : d.Yes;
        // The 1e-9 slack keeps a stated threshold reachable despite rounding, so a confidence a
        // hair below 0.7 still passes ":confidence 70". A hit needs both a yes-like answer and
        // enough confidence.
        return (yes && d.Confidence + 1e-9 >= min, yes, min);
    }

    public string Describe()
    {
        // When no threshold was given, the text omits it rather than showing the default floor.
        var confidence = MinConfidencePercent is { } m ? $" :confidence {m}" : string.Empty;
        return IsCategory
            ? $"ai :category [{string.Join(", ", Categories.Select(x => $"\"{x}\""))}]{confidence} [{string.Join(", ", ExpectedLabels.Select(x => $"\"{x}\""))}]"
            : $"ai :question \"{Question}\"{confidence}";
    }
}

/// <summary>
/// An answer from one AI over one message.
/// </summary>
public readonly record struct SieveAiDecision(
    /// <summary>False when no answer was obtained: no evidence either way.</summary>
    bool Answered,
    /// <summary>For <c>:question</c>: it held.</summary>
    bool Yes,
    /// <summary>For <c>:category</c>: the label that applies.</summary>
    string Label,
    /// <summary>0 to 1.</summary>
    double Confidence,
    /// <summary>Which provider answered.</summary>
    string Provider,
    /// <summary>A display string, or the reason when unavailable.</summary>
    string Detail,
    /// <summary>Not a model call this time.</summary>
    bool FromCache = false,
    /// <summary>The floor for tests that do not give a confidence.</summary>
    double DefaultMinConfidence = 0)
{
    public static SieveAiDecision Unavailable(string reason) =>
        new(false, false, string.Empty, 0, string.Empty, reason);
}

/// <summary>
/// Sieve extension <c>vnd.evribex.ai</c>.
/// </summary>
public static class SieveAiExtension
{
    public const string Capability = "vnd.evribex.ai";
    public const string VendorPrefix = "vnd.evribex.";

    /// <summary>
    /// The longest <c>:question</c> accepted, in characters.
    /// </summary>
    public const int MaxQuestionChars = 500;
    /// <summary>The most <c>:category</c> labels accepted.</summary>
    public const int MaxCategories = 20;
    /// <summary>Per label.</summary>
    public const int MaxCategoryChars = 60;

    /// <summary>
    /// The deny reason for uploading <paramref name="source"/> under
    /// <paramref name="scope"/>, or null when it is acceptable to do so.
    /// </summary>
    public static async ValueTask<string?> UploadDenyReasonAsync(
        this ISieveAiResolver? ai, string? source, SieveAiScope scope, CancellationToken ct = default)
    {
        // Scripts without the extension are accepted even when no resolver is configured.
        if (!SieveEngine.UsesAi(source)) return null;
        if (ai is null)
        {
            return $"Extension \"{SieveAiExtension.Capability}\" is not available on this server.";
        }
        // A null reason from the resolver allows the upload.
        var reason = await ai.DenyReasonAsync(scope, ct).ConfigureAwait(false);
        return reason is null
            ? null
            : $"Extension \"{SieveAiExtension.Capability}\" is not available: {reason}";
    }

    /// <summary>The domain part of <paramref name="address"/>, lower-cased, or
    /// empty when there is not one.</summary>
    public static string DomainOf(string? address)
    {
        var a = (address ?? string.Empty).Trim('<', '>', ' ');
        var at = a.LastIndexOf('@');
        return at < 0 || at == a.Length - 1 ? string.Empty : a[(at + 1)..].ToLowerInvariant();
    }
}

/// <summary>
/// The tenant and domain an answer is asked for.
/// </summary>
public sealed record SieveAiScope(
    Guid? TenantId,
    string Domain,
    /// <summary>
    /// True for a script set by the administrator rather than the person who
    /// receives the mail.
    /// </summary>
    bool IsSystemScript);
