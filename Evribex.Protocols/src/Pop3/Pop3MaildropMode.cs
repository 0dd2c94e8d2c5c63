using Evribex.Core.Domain;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Protocols.Pop3
{
    // Which folders make up the POP3 maildrop.
    public enum Pop3MaildropMode
    {
        /// <summary>
        /// InboxOnly is the zero value and so the default.
        /// </summary>
        InboxOnly,
        InboxAndJunk,
    }
}
