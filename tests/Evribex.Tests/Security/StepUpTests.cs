/*
 * Tests sessions and the TOTP step-up on a host with an initialized store. The first test sets up
 * a principal with a password and a TOTP secret and issues a session. A password change is refused
 * without a step-up token. A TOTP code then mints a token, and the same code is turned away when
 * used again. The change itself ends the old session and uses up the token. The second test alters
 * a session token's payload and its signature, checks that both are rejected, and then revokes the
 * session.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Xunit;

namespace Evribex.Tests.Security;

public sealed class StepUpTests
{
    [Fact]
    public async Task Password_change_needs_a_fresh_single_use_totp_step_up_and_ends_existing_sessions()
    {
        using var host = new SecurityHost();
        var store = host.Get<IMailStore>();
        await store.InitializeSchemaAsync();
        var auth = host.Get<WebAuthnAndStepUpService>();

        var tenant = new Tenant { Slug = "local", Name = "Local" };
        await store.UpsertTenantAsync(tenant);
        var secret = TotpAuthenticator.GenerateSecretBase32();
        var principal = new Principal
        {
            TenantId = tenant.Id,
            Name = "frank@local.example",
            PasswordPhc = PasswordHasher.Hash("old-password-1"),
            TotpSecret = secret
        };
        await store.UpsertPrincipalAsync(principal);
        // The session is issued before the change so the test can show that changing the password
        // ends it.
        var session = auth.IssueSession(principal, mfaVerified: true);
        Assert.True(auth.TryValidateSession(session, out _));

        // Without a step-up token the change is refused.
        var refused = await auth.ChangePasswordWithStepUpAsync(principal, "new-password-22", null);
        Assert.Equal((false, "STEP_UP_REQUIRED"), (refused.IsValid, refused.Code));

        // A code for the current time, which VerifyTotpForStepUpAsync checks for the
        // "change-password" purpose.
        var code = TotpAuthenticator.ComputeCode(secret, DateTimeOffset.UtcNow);
        var stepUp = await auth.VerifyTotpForStepUpAsync(principal, code, "change-password");
        Assert.True(stepUp.Succeeded);
        // The same code cannot mint a second token.
        Assert.Equal("TOTP_REPLAYED", (await auth.VerifyTotpForStepUpAsync(principal, code, "change-password")).ErrorCode);

        var changed = await auth.ChangePasswordWithStepUpAsync(principal, "new-password-22", stepUp.StepUpToken);
        Assert.True(changed.IsValid, changed.Message);
        var stored = await store.GetPrincipalByIdAsync(principal.Id);
        Assert.True(PasswordHasher.Verify("new-password-22", stored!.PasswordPhc));
        Assert.False(auth.TryValidateSession(session, out _));

        // The token was consumed by the change.
        var reused = await auth.ChangePasswordWithStepUpAsync(stored, "another-password-3", stepUp.StepUpToken);
        Assert.Equal("INVALID_STEP_UP_TOKEN", reused.Code);
    }

    [Fact]
    public void Session_token_with_an_altered_payload_or_signature_is_not_accepted()
    {
        using var host = new SecurityHost();
        var auth = host.Get<WebAuthnAndStepUpService>();
        var principal = new Principal { TenantId = Guid.NewGuid(), Name = "grace@local.example" };
        var token = auth.IssueSession(principal, mfaVerified: false);

        Assert.True(auth.TryValidateSession(token, out var grant));
        Assert.Equal(principal.Id, grant!.PrincipalId);

        // The token has three dot-separated parts, and the middle one is the base64url payload.
        var parts = token.Split('.');
        // Changes Stay from false to true in the decoded JSON and encodes it again, keeping the
        // old signature, so it no longer matches the payload.
        var forgedPayload = WebAuthnAndStepUpService.Base64UrlEncode(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(WebAuthnAndStepUpService.Base64UrlDecode(parts[1]))
                .Replace("\"Stay\":false", "\"Stay\":true")));
        Assert.False(auth.TryValidateSession($"{parts[0]}.{forgedPayload}.{parts[2]}", out _));
        // Replaces the last two characters of the signature with "AA".
        Assert.False(auth.TryValidateSession($"{parts[0]}.{parts[1]}.{parts[2][..^2]}AA", out _));

        // Revoking the session makes the untouched, validly signed token fail too.
        auth.RevokeSession(token);
        Assert.False(auth.TryValidateSession(token, out _));
    }
}
