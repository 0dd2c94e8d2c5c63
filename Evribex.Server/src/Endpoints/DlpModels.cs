using Evribex.Security.Outbound;

namespace Evribex.Server.Endpoints;

// The HTTP contracts for the DLP API.

/// <summary>A Mail Activity check: the message's sender, recipients, subject, bodies and attachments,
/// and whether it is already encrypted.</summary>
public sealed record DlpMailCheckRequestDto(
    string? FromAddress = null,
    IReadOnlyList<string>? To = null,
    IReadOnlyList<string>? Cc = null,
    IReadOnlyList<string>? Bcc = null,
    string? Subject = null,
    string? TextBody = null,
    string? HtmlBody = null,
    IReadOnlyList<DlpDraftAttachmentInput>? Attachments = null,
    bool IsEncrypted = false);

/// <summary>A "Test Action" from the admin web UI: a message draft plus its modifiers.</summary>
public sealed record DlpLiveTestRequestDto(
    string? FromAddress = null,
    IReadOnlyList<string>? Recipients = null,
    string? Subject = null,
    string? TextBody = null,
    string? HtmlBody = null,
    IReadOnlyList<DlpDraftAttachmentInput>? Attachments = null,
    bool HasExternalRecipients = true,
    bool AlreadyEncrypted = false,
    bool IncludeDisabledRules = false);

/// <summary>The optional note / denial reason on an approval decision.</summary>
public sealed record DlpApprovalDecisionDto(string? Note = null, string? Reason = null);
