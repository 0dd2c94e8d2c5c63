/*
 * Defines request body shapes for split-domain settings. The upsert record nests an optional
 * free/busy federation record, and a separate record carries route tests. Every parameter has a
 * default, so an omitted field arrives as null, or as false for the clear flags.
 */
namespace Evribex.Server.Endpoints;

public sealed record SplitDomainFreeBusyUpsertHttpDto(
    bool? Enabled = null,
    string? Protocol = null,
    string? EndpointUrl = null,
    string? TenantId = null,
    string? ClientId = null,
    string? Username = null,
    string? Secret = null,
    bool ClearSecret = false,
    int? CacheSeconds = null,
    bool? AllowUntrustedCertificate = null);

public sealed record SplitDomainUpsertHttpDto(
    string? Mode = null,
    string? RemotePlatform = null,
    string? RemoteRelayHost = null,
    int? RemoteRelayPort = null,
    string? RemoteRelayTlsMode = null,
    string? RemoteRelayUsername = null,
    string? RemoteRelayPassword = null,
    bool ClearRemoteRelayPassword = false,
    string? LoopGuardHeader = null,
    int? MaxHopCount = null,
    IReadOnlyList<string>? KnownRemoteMailboxes = null,
    bool? ForwardAllUnknownLocalUsers = null,
    SplitDomainFreeBusyUpsertHttpDto? FreeBusyFederation = null,
    DateTimeOffset? LastDeltaSyncUtc = null);

/// <summary>
/// Headers is null, not empty, when omitted, so readers must check for null before enumerating it.
/// </summary>
public sealed record SplitDomainTestRouteHttpDto(string? Email = null, string? HopHeaderValue = null, Dictionary<string, string>? Headers = null);
