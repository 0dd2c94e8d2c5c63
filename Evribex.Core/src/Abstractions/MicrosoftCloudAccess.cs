namespace Evribex.Core.Abstractions;

/// <summary>
/// The new Outlook for Windows and stand-alone Outlook.com are
/// Microsoft-cloud-based clients; direct connection from domains where email
/// flow may not transit Microsoft is blocked at the protocol level. Classic
/// Outlook is unaffected.
/// </summary>
public static class MicrosoftCloudAccess
{
    /// <summary>
    /// Reason text for refused sign-ins; ClientMessage is the wording meant for the user.
    /// </summary>
    public const string RefusedReason =
        "Sign-in from the Microsoft cloud refused: domain policy prevents mail from flowing through Microsoft (new Outlook / Outlook.com).";

    public const string ClientMessage =
        "Access through the Microsoft cloud is blocked for this domain: the new Outlook for Windows and Outlook.com copy your mail to Microsoft servers. Use classic Outlook, Thunderbird or eM Client instead.";

    /// <summary>
    /// Which protocols are guarded against cloud-routed clients.
    /// </summary>
    public static bool IsGuardedProtocol(string protocol) =>
        protocol is "imap" or "pop3" or "smtp" or "eas";
}
