/*
 * Immutable description of one meeting provider's state and capability flags; PublicEndpoint
 * defaults to null.
 */
namespace Evribex.Core.Abstractions;

public sealed record MeetingProviderInfo(
    MeetingProviderKind Kind,
    string Id,
    string DisplayName,
    bool Enabled,
    bool Configured,
    bool IsDefault,
    bool SupportsEmbed,
    bool SupportsJoinTokens,
    bool IsSovereign,
    string? PublicEndpoint = null);
