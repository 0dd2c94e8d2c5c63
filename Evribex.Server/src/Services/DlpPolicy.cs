namespace Evribex.Server.Services;

/// <summary>
/// Global outbound DLP policy knobs.
/// </summary>
public sealed class DlpPolicy
{
    /// <summary>Master switch. When false, no outbound DLP evaluation runs.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Whether the sending user may switch secure-share on or off for a message.
    /// </summary>
    public bool AllowUserSecureShareSwitch { get; set; } = true;

    /// <summary>
    /// Whether the share password is included in the mail that carries the
    /// secure-share link.
    /// </summary>
    public bool AutoSecureShareIncludePasswordInMail { get; set; } = false;

    /// <summary>
    /// Lifetime (days) of an automatically created secure-share link.
    /// </summary>
    public int AutoSecureShareExpiryDays { get; set; } = 14;

    /// <summary>
    /// Whether an automatically created secure-share link gets a password.
    /// </summary>
    public bool AutoSecureShareRequirePassword { get; set; } = true;

    /// <summary>
    /// Whether the share password is sent in a separate mail.
    /// </summary>
    public bool AutoSecureShareSendSeparatePasswordMail { get; set; } = true;

    /// <summary>
    /// Addresses of the reviewers for held messages.
    /// </summary>
    public List<string> ApproverEmails { get; set; } = new();

    /// <summary>
    /// How long a held approval waits for a reviewer.
    /// </summary>
    public int ApprovalExpiryHours { get; set; } = 72;

    /// <summary>
    /// Whether a rejected approval is reported to the original sender.
    /// </summary>
    public bool NotifySenderOnReject { get; set; } = true;

    /// <summary>
    /// Hard cap on stored DLP audit entries.
    /// </summary>
    public int MaxAuditEntries { get; set; } = 1000;
}
