namespace Evribex.Server.Services;

/// <summary>
/// Effective, resolved policy for the request context. Fields with
/// on/off semantics are tri-state at the merge layer (null = inherit
/// from the next layer) but settle to a concrete bool/number/string by
/// the time the resolver hands them back. Numbers fall back to a
/// hard-coded default if every layer is unset; strings empty
/// everywhere → empty string (callers fall through to the framework
/// default at the display site).
/// </summary>
public sealed class FormsPolicy
{
    /// <summary>
    /// Defaults here apply when the global layer is unset; true means the module is on unless a
    /// domain or account override turns it off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool AllowPublicSurveys { get; set; } = true;
    public bool AllowExternalChecks { get; set; } = true;
    public bool AllowFileUploads { get; set; } = true;
    /// <summary>
    /// Megabytes per uploaded file, so 15 here is 15 × 1024 × 1024 = 15,728,640 bytes if converted
    /// in binary units.
    /// </summary>
    public int MaxUploadFileMb { get; set; } = 15;
    public int MaxFormsPerUser { get; set; } = 25;
    public bool DeliverPdfReceiptToMailbox { get; set; } = true;
    /// <summary>
    /// Empty means no custom text; display sites fall back to the framework default rather than
    /// showing a blank.
    /// </summary>
    public string BrandingText { get; set; } = string.Empty;
    public string PrivacyUrl { get; set; } = string.Empty;
}
