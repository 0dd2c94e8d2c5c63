/*
 * Immutable positional record carrying a success flag plus optional error text, identifiers and
 * sent counts.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Only Ok must be supplied; every other member defaults to null or zero when omitted.
/// </summary>
public sealed record CalendarSaveResult(
    bool Ok,
    string? Error = null,
    string? Message = null,
    string? HrefName = null,
    string? Uid = null,
    string? ETag = null,
    int InvitationsSent = 0,
    int CancellationsSent = 0,
    string? TeamsError = null);
