/*
 * Immutable compose-mail result holding success, header and flag values, plus optional error,
 * schedule and per-recipient details.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Trailing parameters default to null, so callers may omit them; equality compares the dictionary
/// by reference.
/// </summary>
public sealed record ComposeMailResultDto(
    bool Succeeded,
    string MessageIdHeader,
    string AlertFlag,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    DateTimeOffset? ScheduledSendUtc = null,
    IReadOnlyDictionary<string, ComposeRecipientOutcome>? RecipientOutcomes = null);
