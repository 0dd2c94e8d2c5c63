namespace Evribex.Server.Services;

/// <summary>
/// The server's session and sign-in policy: idle timeouts (0 = none), session length and
/// "stay signed in", which login names are accepted, MFA requirements, webmail availability and
/// branding, legacy credentials on protocols, and the http → https redirect.
/// </summary>
public sealed record SessionPolicyDto(
    int WebmailIdleMinutes,
    int AdminIdleMinutes,
    int StandardSessionHours,
    bool AllowStaySignedIn,
    int StaySignedInDays,
    bool AllowEmailLogin,
    bool AllowUsernameLogin,
    bool AllowDomainUsernameLogin,
    bool RequireAdminMfa,
    bool RequireUserMfa,
    bool WebmailEnabled,
    string? WebmailCustomLogoUrl,
    string? WebmailCustomBrandName,
    bool AllowLegacyCredentialUse,
    bool EnforceMfaOnProtocols,
    bool RedirectHttpToHttps);
