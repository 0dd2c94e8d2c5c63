namespace Evribex.Server.Endpoints;

/// <summary>
/// Body of the automatic-update settings change; a null member leaves that setting as it is.
/// </summary>
public sealed record UpdateAutoUpdateSettingsDto(bool? AutoUpdateEnabled, string? ScheduleMode, int? MaintenanceHourLocal);
