/*
 * Holds fixed error codes and German and English user messages for features that need an
 * Enterprise or Business license.
 */
namespace Evribex.Server.Services;

/// <summary>Stable machine and user text for license-gated MS-protocol or Business features.</summary>
public static class LicenseGateResponses
{
    /// <summary>
    /// These are const fields, so their values are copied into compiled callers and every
    /// referencing assembly must be rebuilt after a change.
    /// </summary>
    public const string EnterpriseRequiredError = "ENTERPRISE_LICENSE_REQUIRED";
    public const string BusinessRequiredError = "BUSINESS_LICENSE_REQUIRED";

    /// <summary>Short technical label.</summary>
    public const string MsProtocolClientText = "Microsoft protocol compatibility (ActiveSync, EWS, MAPI, Autodiscover) requires an Enterprise or trial license on this server.";

    /// <summary>
    /// Each message has a De and an En variant, so keep both texts in step when editing either one.
    /// </summary>
    public const string EnterpriseRequiredMessageDe =
        "Diese Funktion ist mit Microsoft Outlook / ActiveSync / EWS / MAPI kompatibel und nur mit einer Enterprise-Lizenz oder einem Enterprise-Test verfügbar, beides auf Anfrage (Admin > Lizenz & Cluster).";

    public const string EnterpriseRequiredMessageEn =
        "This feature is compatible with Microsoft Outlook / ActiveSync / EWS / MAPI and requires an Enterprise license or an Enterprise trial, both on request (Admin > License & cluster).";

    /// <summary>
    /// The quoted option label is embedded with escaped double quotes inside the string.
    /// </summary>
    public const string BusinessRequiredMessageDe =
        "Diese Funktion gehört zu Business. Lizenz bestellen oder im Admin unter Lizenz & Cluster \"Business-Funktionen zur Demo aktivieren\".";

    public const string BusinessRequiredMessageEn =
        "This feature is part of Business. Order a license or turn on \"Enable Business features for demo\" in Admin > License & cluster.";
}
