using System;

namespace Evribex.Core.Abstractions;

//
// Combinable filter bits for message lists:
//
//   Unread       keep unread rows
//   Flagged      keep flagged rows
//   Attachments  keep rows with attachments
//   ToMe         keep rows where the recipient is on the To: line
//
[Flags]
public enum MessageListFilter
{
    /// <summary>
    /// Bits combine with OR; Unread|Flagged is 3. None applies no filter.
    /// </summary>
    None = 0,
    Unread = 1,
    Flagged = 2,
    Attachments = 4,
    ToMe = 8,
}
