/*
 * String identifiers for actions that require a step-up check, compared by exact value.
 */
namespace Evribex.Security.Auth;

public static class StepUpPurpose
{
    public const string ChangePassword = "change-password";
    public const string ConfigureExternalForwarding = "external-forwarding";
    public const string ManageSecurityFactors = "manage-mfa";
}
