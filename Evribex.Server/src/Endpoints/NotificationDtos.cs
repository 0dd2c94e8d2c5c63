/*
 * Records for the bodies of notification requests: user preferences with nested quiet hours,
 * device registration, SMS start and confirm, and an admin test send.
 */
using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Every member is nullable, so a body can leave any of them out.
/// </summary>
public sealed record UserNotifyPrefsDto(List<string>? Channels, bool? CalendarReminders, bool? VipMail,
    List<string>? VipSenders, UserNotifyQuietDto? Quiet, string? Language);

public sealed record UserNotifyQuietDto(bool Enabled, string? Start, string? End, string? TimeZone);

public sealed record UserNotifyDeviceDto(string Platform, string? Token, string? Name);

/// <summary>
/// Language defaults to null when the constructor is called without it.
/// </summary>
public sealed record UserNotifySmsStartDto(string? Number, string? Language = null);

public sealed record UserNotifySmsConfirmDto(string? Code);

public sealed record AdminNotifyTestDto(string? Channel, string? To);
