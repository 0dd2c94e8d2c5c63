/*
 * Holds the result type for notification actions, with a shared success value and a failure
 * factory, and the record for an issued link code with its expiry.
 */
using System.Security.Cryptography;

namespace Evribex.Server.Services.Notifications;

/// <summary>Result of a notification action.</summary>
public sealed record NotifyResult(bool Ok, string? Error = null, string? Message = null)
{
    public static readonly NotifyResult Success = new(true);
    /// <summary>
    /// The code goes into Error and the human-readable text into Message.
    /// </summary>
    public static NotifyResult Fail(string code, string message) => new(false, code, message);
}

/// <summary>A freshly issued link code.</summary>
public sealed record NotificationLinkOffer(string Channel, string Code, string DisplayCode,
    string? Url, DateTimeOffset ExpiresAtUtc);
