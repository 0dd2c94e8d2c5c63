namespace Evribex.Protocols.Smtp
{
    // DSN parameters captured from SMTP ESMTP params:
    // MAIL FROM ... RET=FULL|HDRS;ENVID=<value>; RCPT TO ... NOTIFY=<csv>;ORCPT=<value>.
    [Flags]
    public enum DsnNotifyFlags
    {
        /// <summary>
        /// Flag values combine. For example, NOTIFY=SUCCESS,FAILURE becomes 2|4 = 6. Unspecified =
        /// 0 means the NOTIFY parameter was absent.
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// Under RFC 3461, NEVER may not be combined with the other values.
        /// </summary>
        Never = 1,
        Success = 2,
        Failure = 4,
        Delay = 8,
    }

    public enum DsnReturnMode
    {
        /// <summary>
        /// Unspecified means RET was absent, which is distinct from an explicit HDRS.
        /// </summary>
        Unspecified,
        Hdrs,
        Full,
    }

    public enum DsnAction
    {
        Failed,
        Delayed,
        Delivered,
        Relayed,
        Expanded,
    }
}
