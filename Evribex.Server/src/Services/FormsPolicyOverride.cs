namespace Evribex.Server.Services;

/// <summary>
/// One layer in the resolution chain. Every field is nullable so a
/// domain or account override only specifies what it wants to change;
/// "inherit" is encoded as a null entry rather than a magic sentinel.
/// </summary>
public sealed class FormsPolicyOverride
{
    public bool? Enabled { get; set; }
    public bool? AllowPublicSurveys { get; set; }
    public bool? AllowExternalChecks { get; set; }
    public bool? AllowFileUploads { get; set; }
    /// <summary>
    /// Null inherits the next layer's limit, while a concrete value replaces it; zero is a real
    /// value and is not treated as inherit.
    /// </summary>
    public int? MaxUploadFileMb { get; set; }
    public int? MaxFormsPerUser { get; set; }
    public bool? DeliverPdfReceiptToMailbox { get; set; }
    public string? BrandingText { get; set; }
    public string? PrivacyUrl { get; set; }

    /// <summary>
    /// True only when every field is null, meaning this layer changes nothing and inherits
    /// everything; an empty string in BrandingText or PrivacyUrl still counts as set.
    /// </summary>
    public bool IsEmpty =>
        Enabled is null
        && AllowPublicSurveys is null
        && AllowExternalChecks is null
        && AllowFileUploads is null
        && MaxUploadFileMb is null
        && MaxFormsPerUser is null
        && DeliverPdfReceiptToMailbox is null
        && BrandingText is null
        && PrivacyUrl is null;
}
