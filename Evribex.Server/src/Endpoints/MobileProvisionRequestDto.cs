using System.ComponentModel.DataAnnotations;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Payload for the mobile provisioning request that builds a mail-account
/// profile for a device.
///
/// Anything missing here is filled in with the defaults below.
/// </summary>
public sealed record MobileProvisionRequestDto(
    [property: StringLength(128, MinimumLength = 1)]
    string? DeviceLabel = "iPhone / Android Mail",

    /// <summary>Override the IMAP/SMTP host advertised inside the profile.
    /// Null keeps the server's configured mail host.</summary>
    [property: StringLength(512)]
    string? MailHostOverride = null,

    /// <summary>If true (default), the profile is signed. Set to false to
    /// distribute an unsigned profile.</summary>
    bool SignAppleProfileWithTlsCert = true,

    /// <summary>
    /// Privacy bundle version. <c>standard</c> is the default.
    /// </summary>
    [property: StringLength(32)]
    string? ProfileMode = "standard",

    /// <summary>
    /// Step-up verification token, if any.
    /// </summary>
    [property: StringLength(512)]
    string? StepUpToken = null);
