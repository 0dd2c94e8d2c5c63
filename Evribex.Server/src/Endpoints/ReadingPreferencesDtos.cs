/*
 * Positional records that carry reading settings, read-receipt actions, link-preview URLs and poll
 * choices.
 */
namespace Evribex.Server.Endpoints;

public sealed record ReadingPreferencesDto(string MarkReadMode, int? MarkReadDelaySeconds, string DefaultReply, string ReceiptPolicy, bool? LinkPreviews);
/// <summary>
/// Language defaults to null when the argument is omitted.
/// </summary>
public sealed record ReadReceiptActionDto(string Action, string? Language = null);
public sealed record LinkPreviewRequestDto(string Url);
public sealed record PollVoteDto(int Option);
