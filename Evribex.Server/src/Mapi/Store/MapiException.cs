namespace Evribex.Server.Mapi.Store;

/// <summary>
/// One modified instance inside a series (PR_EXCEPTION_INFO + its
/// PR_EXTENDED_EXCEPTION_INFO entry). Null members are not overridden.
/// </summary>
public sealed record MapiException(
    DateTimeOffset OriginalStartUtc,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string? Subject = null,
    string? Location = null,
    int? BusyStatus = null,
    int? ReminderDelta = null,
    bool? ReminderSet = null,
    bool? AllDay = null);
