/*
 * Holds the input for previewing an email template, where every field is optional and defaults to
 * null, or to false for StrictVariables.
 */
namespace Evribex.Server.Endpoints
{
    /// <summary>
    /// Variables keeps each value as a raw JsonElement, so its JSON type (string, number, object
    /// and so on) is preserved rather than converted on binding.
    /// </summary>
    public sealed record EmailTemplatePreviewRequestDto(
        System.Nullable<System.Guid> TenantId = default,
        string? Subject = null,
        string? Html = null,
        string? HtmlBody = null,
        string? Text = null,
        string? TextBody = null,
        string? LayoutSlug = null,
        string? Locale = null,
        System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Variables = null,
        bool StrictVariables = false);
}
