/*
 * Immutable request bodies for AI summarize, draft and search calls. Every member defaults to null
 * except the search Query, so callers send only the fields they need.
 */
using System;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The text can be named by message ids, one message id or a conversation id, or given directly as
/// subject, body and sender.
/// </summary>
public sealed record AiSummarizeRequestDto(
    Guid[]? MessageIds = null,
    Guid? MessageId = null,
    string? ConversationId = null,
    string? Subject = null,
    string? Body = null,
    string? From = null,
    string? Language = null);

public sealed record AiDraftRequestDto(
    Guid? MessageId = null,
    string? Mode = null,
    string? Tone = null,
    string? Instruction = null,
    string? TargetLanguage = null,
    string? ExistingSubject = null,
    string? ExistingText = null);

public sealed record AiSearchRequestDto(
    string Query,
    Guid? MailboxId = null,
    Guid? OwnerId = null,
    string? Language = null,
    int? Limit = null);
