/*
 * Records carrying identity-source settings, lookup queries, sync requests, decision actions and
 * per-domain password-login policy, each optional argument defaulting when omitted.
 */
using System.Text.Json;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Endpoints;

/// <summary>
/// BindPassword and ClientSecret default to null, so callers may leave them out.
/// </summary>
public sealed record IdentitySourceDto(Guid? Id, Guid? TenantId, string Name, string Kind, bool Enabled,
    List<Guid> DomainIds, LdapSourceSettings? Ldap, OidcSourceSettings? Oidc,
    string? BindPassword = null, string? ClientSecret = null);

public sealed record IdentityFindDto(string Query);
/// <summary>
/// Full is true unless set otherwise.
/// </summary>
public sealed record IdentitySyncDto(bool Full = true);
public sealed record IdentityDecisionDto(string Action);

/// <summary>
/// ModernAuthOnlyProtocols is null when not supplied.
/// </summary>
public sealed record DomainLoginPolicyDto(bool AllowLocalPasswordWeb, bool AllowLocalPasswordProtocols,
    List<string>? ModernAuthOnlyProtocols = null);
