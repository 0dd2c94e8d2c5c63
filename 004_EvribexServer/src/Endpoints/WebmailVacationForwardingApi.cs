namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for PUT /api/mail/vacation, consumed by the shared vacation pipeline.
/// </summary>
public sealed class UpdateVacationSettingsDto
{
    public bool Enabled { get; set; }
    public Evribex.Core.VacationMethod Method { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
    /// <summary>
    /// Time-of-day window bounds; how they combine with Start and End and ActiveDays is decided in
    /// the pipeline.
    /// </summary>
    public TimeSpan? WindowTimeOfDayStart { get; set; }
    public TimeSpan? WindowTimeOfDayEnd { get; set; }
    public System.Collections.Generic.List<System.DayOfWeek>? ActiveDays { get; set; }
    public string? UserTimeZone { get; set; }
    public int VacationOncePerNSenders { get; set; }
}

public sealed class NotificationPrefsDto
{
    /// <summary>
    /// These default to true, so a body that leaves a flag out turns it on when the preferences are
    /// upserted.
    /// </summary>
    public bool NotifyNewMail { get; set; } = true;
    public bool DesktopNotificationsEnabled { get; set; } = true;
    public bool DesktopNotifyOnNew { get; set; } = true;
    public string? DesktopSound { get; set; }
    public string? ReadingPanePreference { get; set; }
}

/// <summary>
/// An empty or blank ForwardingAddress clears the stored target; any other value must be a bare
/// domain or a full address.
/// </summary>
public sealed class UpdateForwardingSettingsDto
{
    public bool Enabled { get; set; }
    public string? ForwardingAddress { get; set; }
    public bool KeepCopy { get; set; }
}
