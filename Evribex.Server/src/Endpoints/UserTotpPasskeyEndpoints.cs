namespace Evribex.Server.Endpoints;

/// <summary>Sign-in request — account + password + optional current TOTP.</summary>
/// <param name="Email">Account email.</param>
/// <param name="Password">Cleartext password.</param>
/// <param name="TotpCode">Optional current authenticator code.</param>
/// <param name="StaySignedIn">True = remember-me session; false = session-only.</param>
public sealed record LoginRequestDto(
    string Email,
    string Password,
    string? TotpCode = null,
    bool StaySignedIn = false);

/// <summary>Confirm a pending enrolment — current code (+ optional step-up token).</summary>
/// <param name="SecretBase32">The pending secret returned by the enroll provisioning step.</param>
/// <param name="Code">A current authenticator code proving the account owns the secret.</param>
/// <param name="StepUpToken">Optional step-up token.</param>
public sealed record TotpConfirmRequestDto(
    string SecretBase32,
    string Code,
    string? StepUpToken = null);

/// <summary>Exchange a fresh TOTP code for a purpose-bound step-up token.</summary>
public sealed record TotpStepUpRequestDto(string Code, string Purpose);

/// <summary>Begin an assertion ceremony.</summary>
public sealed record PasskeyBeginRequestDto(
    string? Email = null,
    string? Purpose = null,
    string? RpId = null,
    string? StepUpToken = null);

/// <summary>Change-password request with a step-up token.</summary>
public sealed record ChangePasswordRequestDto(string NewPassword, string StepUpToken);

/// <summary>Create an app-password — optional allow-list + expiry in days.</summary>
public sealed record CreateAppPasswordRequestDto(
    string Label,
    string[]? AllowedCidrs = null,
    int? ExpiresInDays = null,
    string? StepUpToken = null);
