namespace Evribex.Core.Domain;

#region Usings

using System;

#endregion

/// <summary>
/// Represents the daily outbound email relay statistics and anomaly status
/// for either an individual account or the server-wide total.
/// </summary>
public sealed record OutboundDailyStat
{
    #region Properties

    /// <summary>
    /// Gets the UTC calendar date of this record.
    /// </summary>
    public required DateOnly Date
    {
        // The date must come from UTC time, not local time, or counts near midnight land on the
        // wrong day.
        get;
        init;
    }

    /// <summary>
    /// Gets either the normalized email address (for personal accounts) 
    /// or the literal string "[SYSTEM]" (for global system tracking).
    /// </summary>
    public required string ScopeKey
    {
        // Personal keys must be normalized so one account maps to one row. "[SYSTEM]" must match
        // exactly.
        get;
        init;
    }

    /// <summary>
    /// Gets the total recipient volume count for the active day.
    /// </summary>
    public long RecipientCount
    {
        get;
        init;
    } = 0L;

    /// <summary>
    /// Gets an optional status flag designating if this stream is flagged for investigation.
    /// </summary>
    public string AlertFlag
    {
        // An empty string means the stream is not flagged.
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether this account is exempt from anomaly tracking.
    /// High-volume system accounts and mailing lists must be exempt to prevent false spam flags.
    /// </summary>
    public bool IsExempt
    {
        get;
        init;
    }
    #endregion
}
