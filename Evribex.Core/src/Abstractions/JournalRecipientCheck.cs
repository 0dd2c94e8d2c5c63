/*
 * Reports a recipient check's decision, optionally with the matched source id and a ready-made
 * reply line.
 */
namespace Evribex.Core.Abstractions;

public readonly record struct JournalRecipientCheck(
    JournalRecipientDecision Decision,
    Guid SourceId = default,
    string? ReplyLine = null)
{
    /// <summary>
    /// Shared value whose source id stays default and whose reply line is null.
    /// </summary>
    public static readonly JournalRecipientCheck NotJournal =
        new(JournalRecipientDecision.NotJournal);
}
