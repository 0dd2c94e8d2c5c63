/*
 * Holds the seven lowercase string codes for classifying delivery-status notifications, plus a
 * list of them all.
 */
namespace Evribex.Server.Services;

using System.Collections.Generic;

/// <summary>
/// Classification taxonomy for inbound delivery-status notifications.
/// </summary>
public static class BounceClasses
{
    public const string MailboxUnknown = "mailbox_unknown";
    public const string MailboxFull = "mailbox_full";
    public const string SpamRejected = "spam_rejected";
    public const string Policy = "policy";
    public const string DnsFailure = "dns_failure";
    public const string TlsRequired = "tls_required";
    public const string Temporary = "temporary";

    /// <summary>
    /// Repeats each constant once in declaration order; a constant added above appears here only if
    /// it is also listed.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        MailboxUnknown, MailboxFull, SpamRejected, Policy,
        DnsFailure, TlsRequired, Temporary,
    };
}
