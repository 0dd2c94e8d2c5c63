namespace Evribex.Server.Services.Identity;

/// <summary>Settings of the built-in OAuth 2.0 / OpenID Connect authorization server.</summary>
public sealed class OAuthServerSettings
{
    public bool Enabled { get; set; }
    /// <summary>Public https base URL; fixed by the first login when empty.</summary>
    public string Issuer { get; set; } = string.Empty;
    public int AccessTokenMinutes { get; set; } = 60;
    public int RefreshTokenDays { get; set; } = 90;
    public int GrantMaxDays { get; set; } = 365;
    public bool AllowDeviceFlow { get; set; } = true;
    /// <summary>Whether the built-in clients (Thunderbird, MailCraft, CLI) are offered.</summary>
    public bool BuiltInClients { get; set; } = true;
    public List<OAuthClient> Clients { get; set; } = [];
    public DateTimeOffset? UpdatedAtUtc { get; set; }
}

/// <summary>A registered client; confidential when it has a secret (stored as SHA-256 hex only).</summary>
public sealed class OAuthClient
{
    public string ClientId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public List<string> RedirectUris { get; set; } = [];
    public List<string> GrantTypes { get; set; } = [];
    /// <summary>A trusted (first-party) client skips the consent question.</summary>
    public bool Trusted { get; set; }
    public string SecretSha256 { get; set; } = string.Empty;
    public bool BuiltIn { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public bool IsPublic => string.IsNullOrEmpty(SecretSha256);
}

/// <summary>The server's shared OAuth state: pending codes, device requests, grants and the signing key.</summary>
public sealed class OAuthState
{
    public List<OAuthPendingCode> Codes { get; set; } = [];
    public List<OAuthDeviceAuthorization> Devices { get; set; } = [];
    public Dictionary<Guid, OAuthGrant> Grants { get; set; } = new();
    /// <summary>The ES256 signing key, sealed by the server keyring.</summary>
    public string? SigningKeyProtected { get; set; }
    public string? SigningKeyId { get; set; }
}

/// <summary>An issued authorization code (only its hash), valid 60 seconds, redeemable once.</summary>
public sealed class OAuthPendingCode
{
    public string CodeSha256 { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
    public string CodeChallenge { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string? Nonce { get; set; }
    public Guid PrincipalId { get; set; }
    public bool MfaVerified { get; set; }
    public string? UserAgent { get; set; }
    public string? RemoteIp { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>A device authorization request (RFC 8628); status pending → approved / denied.</summary>
public sealed class OAuthDeviceAuthorization
{
    public string DeviceCodeSha256 { get; set; } = string.Empty;
    public string UserCode { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string Status { get; set; } = "pending";
    public Guid? PrincipalId { get; set; }
    public bool MfaVerified { get; set; }
    public string? UserAgent { get; set; }
    public string? RemoteIp { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>A consented grant: the refresh token chain of one client for one principal.</summary>
public sealed class OAuthGrant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PrincipalId { get; set; }
    public Guid TenantId { get; set; }
    public string PrincipalName { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    /// <summary>The grant type that created it.</summary>
    public string Flow { get; set; } = string.Empty;
    public bool MfaVerified { get; set; }
    public string? UserAgent { get; set; }
    public string? RemoteIp { get; set; }
    public string RefreshTokenSha256 { get; set; } = string.Empty;
    /// <summary>The refresh token before the last rotation, still accepted once to absorb a lost response.</summary>
    public string? PreviousRefreshTokenSha256 { get; set; }
    public int Generation { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset LastUsedUtc { get; set; }
    public DateTimeOffset RefreshExpiresUtc { get; set; }
    public DateTimeOffset MaxExpiresUtc { get; set; }
}
