namespace Evribex.Security.Outbound;

/// <summary>
/// Starter signature template with HTML and plain-text variants for new messages and replies.
/// </summary>
public sealed record SignatureStarterTemplate(
    string Id,
    string Name,
    string Description,
    string HtmlTemplate,
    string TextTemplate,
    string ReplyHtmlTemplate,
    string ReplyTextTemplate);
