/*
 * Service contracts that the server calls out through: chat push notices, and DLP approval
 * release, rejection and secret protection. Further contracts turn DLP messages into secure-share
 * transfers, render email templates and rewrite HTML for tracking. Others handle ESP topic
 * unsubscribes, create meeting-poll video links and dispatch system or campaign mail.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public interface IChatPushSink
{
    /// <summary>
    /// The cancellation token has a default, so callers may omit it.
    /// </summary>
    Task NotifyAsync(Guid principalId, string kind, string title, string body, string url, CancellationToken ct = default);
}

public interface IDlpApprovalDispatcher
{
    /// <summary>
    /// Receives the MIME bytes already decrypted; returns whether the message was handed on, and
    /// the error when not.
    /// </summary>
    Task<(bool Ok, string? Error)> ReleaseApprovedMessageAsync(DlpPendingApproval approval, byte[] decryptedMimeBytes, CancellationToken ct = default);

    /// <summary>
    /// Takes who rejected the message and why, as plain strings.
    /// </summary>
    Task NotifySenderRejectedAsync(DlpPendingApproval approval, string rejectedBy, string reason, CancellationToken ct = default);
}

public interface IDlpSecretProtector
{
    /// <summary>
    /// The purpose string is passed to both ProtectAsync and UnprotectAsync, so a value must be
    /// unprotected with the same purpose it was protected with.
    /// </summary>
    Task<string> ProtectAsync(string purpose, string plaintext, CancellationToken ct = default);

    Task<string> UnprotectAsync(string purpose, string protectedValue, CancellationToken ct = default);
}

public interface IDlpSecureShareAdapter
{
    /// <summary>
    /// Gets the sender both as a principal and as a separate address and display name. Only
    /// external recipients are listed, and file payloads are passed alongside the policy.
    /// </summary>
    Task<DlpSecureShareConversionResult> CreateTransferForDlpAsync(
        Principal sender,
        string senderAddress,
        string senderDisplayName,
        string subject,
        string messageText,
        IReadOnlyList<string> externalRecipients,
        IReadOnlyList<DlpSecureShareAttachmentPayload> files,
        DlpPolicy policy,
        string publicBaseUrl,
        CancellationToken ct);
}

public interface IEmailTemplateRenderer
{
    /// <summary>
    /// Returns a tuple with a nullable rendered template, error code and error message. The
    /// template can be chosen by id or by slug, and strict variable checking can be overridden per
    /// call.
    /// </summary>
    Task<(RenderedEmailTemplate? Rendered, string? ErrorCode, string? ErrorMessage)> RenderForSendAsync(
        Guid tenantId,
        Guid? domainId,
        Guid? templateId,
        string? templateSlug,
        string? locale,
        IReadOnlyDictionary<string, object?> variables,
        string? fallbackSubject = null,
        bool? strictVariablesOverride = null,
        CancellationToken ct = default);
}

public interface IEmailTrackingRewriter
{
    /// <summary>
    /// Opens tracking takes a nullable bool override, but clicks tracking takes a string override.
    /// The recipient id and send id are passed so the rewritten HTML can be tied to one recipient
    /// of one send.
    /// </summary>
    Task<string> RewriteHtmlIfEnabledAsync(
        string htmlBody,
        Guid tenantId,
        string senderDomain,
        Guid sendId,
        Guid recipientId,
        string recipientEmail,
        bool? trackOpensOverride,
        string trackClicksOverride,
        string streamSlug,
        string fallbackHostName,
        CancellationToken ct = default);

    /// <summary>
    /// This method is synchronous, unlike the rewrite, and needs only the tenant and sender domain.
    /// </summary>
    string GetTrackingDomain(Guid tenantId, string senderDomain);
}

public interface IEspTopicSuppressionCheck
{
    /// <summary>
    /// The lookup is synchronous, while recording an unsubscribe is asynchronous.
    /// </summary>
    bool IsTopicUnsubscribed(Guid tenantId, string recipientEmail, string topicId);

    /// <summary>
    /// sendId is nullable, so an unsubscribe can be recorded without a send.
    /// </summary>
    Task RecordTopicOrMarketingUnsubscribeAsync(Guid tenantId, string recipientEmail, string topicId, Guid? sendId, CancellationToken ct = default);
}

public interface IMeetingPollVideoLinkProvider
{
    Task<MeetingPollVideoLinkResult> CreateMeetingLinkAsync(
        Principal organizer,
        string providerKind,
        string title,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string language,
        CancellationToken ct = default);
}

public interface ITransactionalDispatchService
{
    Task<InternalEspSendOutcome> DispatchSystemOrCampaignMailAsync(InternalEspSendItem item, CancellationToken ct = default);
}
