namespace Evribex.Core.Abstractions;

/// <summary>
/// Adapter contract for one meeting backend; the registry resolves instances by Kind, so each kind
/// needs exactly one registered adapter.
/// </summary>
public interface IMeetingProvider
{
    MeetingProviderKind Kind { get; }

    /// <summary>
    /// Stable identifier, kept separate from the localised DisplayName used in dropdowns.
    /// </summary>
    string Id { get; }

    string DisplayName { get; }

    bool SupportsEmbed { get; }

    /// <summary>
    /// When false, callers should not expect CreateJoinTokenAsync to yield a per-participant token.
    /// </summary>
    bool SupportsJoinTokens { get; }

    /// <summary>True when the runtime owns the full stack. Hosted adapters are <c>false</c>.</summary>
    bool IsSovereign { get; }

    /// <summary>Tenant or platform allows this provider to be used.</summary>
    bool IsEnabled(Guid? tenantId = null);

    /// <summary>Operator has supplied every required configuration value.</summary>
    bool IsConfigured(Guid? tenantId = null);

    /// <summary>Used for dropdowns — usually <c>IsEnabled &amp;&amp; IsConfigured</c>.</summary>
    bool IsAvailable(Guid? tenantId = null);

    /// <summary>Public domain or base URL for the meeting UI. Null for adapters with no public URL.</summary>
    string? GetPublicEndpoint();

    /// <summary>
    /// Room creation goes through the adapter directly; prefer the registry when tenant policy and
    /// defaults must apply.
    /// </summary>
    Task<MeetingRoomResult> CreateRoomAsync(MeetingRoomRequest request, CancellationToken ct = default);

    Task<MeetingJoinTokenResult> CreateJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default);

    /// <summary>Checks that the adapter's backend is reachable.</summary>
    Task<MeetingProviderHealthResult> TestConnectionAsync(Guid? tenantId = null, CancellationToken ct = default);
}
