using Evribex.Core.Domain;

namespace Evribex.Protocols.Imap
{
    internal enum ImapLiteralReadStatus
    {
        Ok,
        Eof,
        /// <summary>
        /// Refused before any literal data is read, because a synchronizing literal's client waits
        /// for a continuation before sending.
        /// </summary>
        TooBigSync,     // announced size exceeds the cap — refused synchronously
        /// <summary>
        /// A non-synchronizing client sends the data without waiting, so its bytes have to be
        /// consumed before the refusal can be answered.
        /// </summary>
        TooBigNonSync,  // announced non-synchronizing size exceeds the cap — refused after reading
        BadSyntax,      // malformed ~{n+} non-synchronizing marker
        /// <summary>
        /// Refused after the bytes of a non-synchronizing literal were sent without a continuation
        /// prompt, so they must be consumed before the refusal.
        /// </summary>
        BadSyntaxMinus,
        /// <summary>A synchronizing literal larger than the command literal limit, refused before reading.</summary>
        LiteralTooLarge,
    }
}
