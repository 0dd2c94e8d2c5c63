/*
 * Immutable record holding a new password; MustChangeAtNextLogon defaults to false when omitted.
 */
namespace Evribex.Server.Endpoints;

public sealed record DirectoryPasswordResetDto(string NewPassword, bool MustChangeAtNextLogon = false);
