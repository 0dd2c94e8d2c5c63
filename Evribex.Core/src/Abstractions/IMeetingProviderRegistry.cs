namespace Evribex.Core.Abstractions;

/// <summary>
/// DI registry for meeting / voice / video adapters: tenant-aware resolve and default by
/// preference.
/// </summary>
public interface IMeetingProviderRegistry
{
    /// <summary>
    /// With onlyAvailable true, entries are filtered to providers whose IsAvailable holds for the
    /// tenant.
    /// </summary>
    IReadOnlyList<MeetingProviderInfo> ListProviders(Guid? tenantId = null, bool onlyAvailable = false);

    /// <summary>
    /// Null when no provider qualifies as the tenant's default.
    /// </summary>
    MeetingProviderKind? GetDefaultProviderKind(Guid? tenantId = null);

    /// <summary>
    /// A null kind means the tenant's default provider.
    /// </summary>
    IMeetingProvider ResolveProvider(MeetingProviderKind? kind = null, Guid? tenantId = null);

    /// <summary>
    /// preferredKind overrides the tenant default when given; null falls back to
    /// GetDefaultProviderKind.
    /// </summary>
    Task<MeetingRoomResult> CreateMeetingAsync(MeetingRoomRequest request, MeetingProviderKind? preferredKind = null, CancellationToken ct = default);

    Task<MeetingJoinTokenResult> MintJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default);

    Task<MeetingProviderHealthResult> TestProviderAsync(MeetingProviderKind kind, Guid? tenantId = null, CancellationToken ct = default);

    /// <summary>
    /// Plain-text block listing the join details of a meeting, in the requested language.
    /// </summary>
    string FormatJoinBlock(MeetingRoomResult meeting, string? language = null);
}
