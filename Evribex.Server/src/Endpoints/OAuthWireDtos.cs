/*
 * Positional records carrying OAuth, client, Kerberos, keytab and directory password data, with no
 * logic of their own; they compare by value.
 */
namespace Evribex.Server.Endpoints;

public sealed record OAuthSettingsDto(bool Enabled, string Issuer,
    int AccessTokenMinutes, int RefreshTokenDays, int GrantMaxDays,
    bool AllowDeviceFlow, bool BuiltInClients);

/// <summary>
/// Enabled defaults to true and RotateSecret to false, so callers may omit them.
/// </summary>
public sealed record OAuthClientDto(string ClientId, string Name,
    System.Collections.Generic.List<string> RedirectUris,
    System.Collections.Generic.List<string> GrantTypes,
    bool Trusted, bool Confidential, bool Enabled = true, bool RotateSecret = false);

/// <summary>
/// NetbiosAliases defaults to null, so readers must handle its absence.
/// </summary>
public sealed record KerberosSettingsDto(bool Enabled, string Mode, string Realm,
    System.Collections.Generic.List<string> AdditionalRealms,
    System.Collections.Generic.List<string> Kdcs,
    System.Collections.Generic.List<string> ServicePrincipals,
    bool AutoWebSignIn,
    System.Collections.Generic.List<string>? NetbiosAliases = null);

/// <summary>
/// The keytab arrives as Base64 text.
/// </summary>
public sealed record KeytabUploadDto(string KeytabBase64);

/// <summary>
/// Both passwords are nullable.
/// </summary>
public sealed record DirectoryPasswordDto(string? OldPassword, string? NewPassword);
