using Evribex.Core;
using Evribex.Protocols;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Free/busy federation settings as shown to the UI; the secret is
/// only reported as present and masked, never in clear.</summary>
public sealed record FreeBusyFederationMaskedView(
    bool Enabled,
    FreeBusyFederationProtocol Protocol,
    string EndpointUrl,
    string TenantId,
    string ClientId,
    string Username,
    bool HasSecret,
    string SecretMasked,
    int CacheSeconds,
    bool AllowUntrustedCertificate);

/// <summary>Split-domain configuration as shown to the UI, together with the
/// state of the local domain; the relay password is only reported masked.</summary>
public sealed record SplitDomainConfigView(
    string DomainName,
    bool Configured,
    bool LocalDomainExists,
    bool LocalDomainActive,
    Guid? TenantId,
    SplitDomainMode Mode,
    CoexistenceRemotePlatform RemotePlatform,
    string RemoteRelayHost,
    int RemoteRelayPort,
    CoexistenceRelayTlsMode RemoteRelayTlsMode,
    string RemoteRelayUsername,
    bool HasRemoteRelayPassword,
    string RemoteRelayPasswordMasked,
    string LoopGuardHeader,
    int MaxHopCount,
    IReadOnlyList<string> KnownRemoteMailboxes,
    bool ForwardAllUnknownLocalUsers,
    FreeBusyFederationMaskedView FreeBusyFederation,
    SplitDomainCutoverState CutoverState,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    string UpdatedBy);
