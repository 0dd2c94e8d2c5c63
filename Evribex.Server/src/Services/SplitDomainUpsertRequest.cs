namespace Evribex.Server.Services;

/// <summary>
/// Partial update for a split-domain coexistence pair. Every member is optional,
/// so a request can omit anything the operator didn't touch.
/// </summary>
public sealed record SplitDomainUpsertRequest(
    SplitDomainMode? Mode = null,
    CoexistenceRemotePlatform? RemotePlatform = null,
    string? RemoteRelayHost = null,
    int? RemoteRelayPort = null,
    CoexistenceRelayTlsMode? RemoteRelayTlsMode = null,
    string? RemoteRelayUsername = null,
    string? RemoteRelayPassword = null,
    bool ClearRemoteRelayPassword = false,
    string? LoopGuardHeader = null,
    int? MaxHopCount = null,
    IReadOnlyList<string>? KnownRemoteMailboxes = null,
    bool? ForwardAllUnknownLocalUsers = null,
    FreeBusyFederationUpsertDto? FreeBusyFederation = null,
    DateTimeOffset? LastDeltaSyncUtc = null);

/// <summary>
/// Partial update for a pair's free/busy federation account. Every member is optional.
/// </summary>
public sealed record FreeBusyFederationUpsertDto(
    bool? Enabled = null,
    FreeBusyFederationProtocol? Protocol = null,
    string? EndpointUrl = null,
    string? TenantId = null,
    string? ClientId = null,
    string? Username = null,
    string? Secret = null,
    bool ClearSecret = false,
    int? CacheSeconds = null,
    bool? AllowUntrustedCertificate = null);
