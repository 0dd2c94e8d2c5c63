using System;

#pragma warning disable CA1819

namespace Evribex.Core.Abstractions;

/// <summary>
/// A search hit: the message identifier, mailbox, IMAP UID and relevance score.
/// </summary>
/// <param name="MessageId">Message identifier.</param>
/// <param name="MailboxId">Mailbox containing the message.</param>
/// <param name="Uid">IMAP UID of the message.</param>
/// <param name="Score">Relevance score.</param>
/// <param name="Snippet">Match excerpt; null when not requested.</param>
public sealed record SearchHit(
    Guid MessageId,
    Guid MailboxId,
    long Uid,
    double Score,
    string? Snippet = null);
