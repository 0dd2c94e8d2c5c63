/*
 * Immutable records for OpenID Connect sign-in: the pending login state, the identity read from a
 * token, and the outcome of validating one.
 */
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Identity
{
    public sealed record OidcLoginState(
        Guid   SourceId,
        string State,
        string Nonce,
        string CodeVerifier,
        string ReturnTo,
        string RedirectUri,
        long   ExpiresUnix);

    /// <summary>
    /// EmailVerified defaults to false when a caller omits it.
    /// </summary>
    public sealed record OidcIdentity(
        string Subject,
        string ObjectId,
        string TenantId,
        string Email,
        string Name,
        string GivenName,
        string FamilyName,
        JsonObject Payload,
        bool EmailVerified = false);

    /// <summary>
    /// Identity and Error are both nullable.
    /// </summary>
    public sealed record OidcValidation(
        bool Succeeded, OidcIdentity? Identity, string? Error);
}
