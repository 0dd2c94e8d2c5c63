using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Services.Identity;

/// <summary>Result of the token endpoint — the wire body plus the HTTP status it rides on.</summary>
public sealed record OAuthTokenResult(
    string? AccessToken = null,
    int ExpiresIn = 0,
    string? RefreshToken = null,
    string? Scope = null,
    string? IdToken = null,
    string? Error = null,
    string? ErrorDescription = null,
    int Status = StatusCodes.Status200OK)
{
    /// <summary>
    /// Success is judged by Error alone, never by Status, so a result built without Error counts as
    /// succeeded even with a null AccessToken or a non-200 Status.
    /// </summary>
    public bool Succeeded => Error is null;

    /// <summary>
    /// Leaves every token field at its default and uses 400 unless the caller passes another
    /// status.
    /// </summary>
    public static OAuthTokenResult Fail(string error, string description, int status = StatusCodes.Status400BadRequest) =>
        new(Error: error, ErrorDescription: description, Status: status);
}

/// <summary>Result of starting a device-code flow — the values the device-authorization endpoint returns.</summary>
public sealed record OAuthDeviceStart(string DeviceCode, string UserCode, int ExpiresIn, int Interval);

/// <summary>A validated access token presented as <c>Authorization: Bearer …</c>.</summary>
public sealed record OAuthAccessToken(OAuthGrant Grant, Guid PrincipalId, string Scope);
