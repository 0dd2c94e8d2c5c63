using MimeKit;
using Evribex.Core.Domain;
using Evribex.Security.Inbound;

namespace Evribex.Protocols.Smtp.Filters
{
    // Configuration seam for SMTP filter data, separated so tests can supply a
    // deterministic implementation without a database.
    public interface ISmtpFilterConfigProvider
    {
        /// <summary>
        /// Exposed as read-only lists, so callers only read the configuration.
        /// </summary>
        IReadOnlyList<MilterConfig> Milters { get; }
        IReadOnlyList<MtaHookConfig> Hooks { get; }
    }
}

namespace Evribex.Protocols.Smtp.Filters
{
    // Stage of the SMTP dialogue at which a filter runs.
    public enum SmtpFilterStage
    {
        /// <summary>
        /// Stages are declared in dialogue order, from connect through DATA.
        /// </summary>
        Connect,
        Ehlo,
        MailFrom,
        RcptTo,
        Data,
    }

    // A milter/hook returns either Continue or a terminal verdict.
    public enum SmtpFilterAction
    {
        /// <summary>
        /// Continue passes the message to the next filter. Every other member ends filtering with
        /// that verdict.
        /// </summary>
        Continue,
        Accept,
        Reject,
        TempFail,
        Discard,
        Quarantine,
    }

    // Kind of a MIME-header edit requested by a filter.
    public enum HeaderEditKind
    {
        /// <summary>
        /// Insert is a separate kind from Add, for placing a header at a chosen position rather
        /// than simply adding it.
        /// </summary>
        Add,
        Insert,
        Change,
        Delete,
    }
}
