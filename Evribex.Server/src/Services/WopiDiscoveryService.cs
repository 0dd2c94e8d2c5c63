/*
 * Immutable records that carry discovery data: a fetched document with its actions and extensions,
 * one resolved action, and per-app and test-fetch summaries.
 */
namespace Evribex.Server.Services;

/// <summary>
/// FetchedAtUtc holds when the data was taken, and DetectedProvider is nullable, so readers must
/// allow for no provider.
/// </summary>
public sealed record WopiDiscoveryDocument(
    DateTimeOffset FetchedAtUtc,
    IReadOnlyList<WopiDiscoveryAction> Actions,
    IReadOnlyList<string> Extensions,
    string? DetectedProvider);

/// <summary>
/// LaunchUrl and Extension are required, while UrlSrcTemplate and AppName may be null.
/// </summary>
public sealed record WopiResolvedAction(
    string LaunchUrl,
    string? UrlSrcTemplate,
    string ActionName,
    string? AppName,
    string Extension,
    bool IsEditCapable);

/// <summary>Per-app rollup of the discovery results.</summary>
public sealed record WopiDiscoveryAppSummary(
    string? AppName,
    string[] Extensions,
    string[] Actions);

/// <summary>Outcome of a test fetch against the configured discovery URL.</summary>
public sealed record WopiDiscoveryTestResult(
    bool Ok,
    string? Message,
    string? DiscoveryUrl,
    long LatencyMs,
    string? DetectedProvider,
    int AppCount,
    int ActionCount,
    string[] Extensions,
    IReadOnlyList<WopiDiscoveryAppSummary> Apps);
