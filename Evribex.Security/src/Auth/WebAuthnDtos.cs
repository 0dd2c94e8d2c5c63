using System;
using System.Collections.Generic;

namespace Evribex.Security.Auth;

/// <summary>
/// Server-to-client creation options for navigator.credentials.create. All
/// binary blobs come as base64url strings.
/// </summary>
public sealed record WebAuthnCreationOptionsDto(string ChallengeId, string ChallengeBase64Url, string RpId, string RpName, string UserIdBase64Url, string UserName, string UserDisplayName, IReadOnlyList<string> ExcludeCredentialIdsBase64Url);

/// <summary>
/// Server-to-client options for navigator.credentials.get. ChallengeId names the issued challenge
/// so the assertion response can echo it back. All binary blobs come as base64url strings.
/// </summary>
public sealed record WebAuthnRequestOptionsDto(string ChallengeId, string ChallengeBase64Url, string RpId, IReadOnlyList<string> AllowCredentialIdsBase64Url);

/// <summary>
/// Client-to-server response from navigator.credentials.create.
/// </summary>
public sealed record WebAuthnRegistrationResponseDto(string ChallengeId, string CredentialIdBase64Url, string ClientDataJsonBase64Url, string AttestationObjectBase64Url, string? Label, string[]? Transports = null);

/// <summary>
/// Client-to-server response from navigator.credentials.get.
/// </summary>
public sealed record WebAuthnAssertionResponseDto(string ChallengeId, string CredentialIdBase64Url, string ClientDataJsonBase64Url, string AuthenticatorDataBase64Url, string SignatureBase64Url, bool StaySignedIn = false);

/// <summary>
/// Outcome of a step-up verification. StepUpToken and ExpiresAtUtc are given only on success, and
/// ErrorCode and ErrorMessage only on failure. Every field but Succeeded defaults to null, so a
/// caller must check Succeeded first.
/// </summary>
public sealed record StepUpTokenResult(bool Succeeded, string? StepUpToken = null, DateTimeOffset? ExpiresAtUtc = null, string? ErrorCode = null, string? ErrorMessage = null);
