namespace Evribex.Server.Services.Identity;

public sealed partial class OAuthAuthorizationServer
{
    /// <summary>
    /// A typed user code in the stored form's comparable shape: upper case, hyphens, spaces and any
    /// other non-letters dropped, so "abcd efgh" and "ABCD-EFGH" match.
    /// </summary>
    private static string NormalizeUserCode(string? userCode) =>
        new((userCode ?? string.Empty).Where(char.IsAsciiLetter).Select(char.ToUpperInvariant).ToArray());
}
