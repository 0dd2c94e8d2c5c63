/*
 * Options for an admin two-factor reset; ClearPasskeys is false when omitted.
 */
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public sealed record ResetTwoFactorAdminDto(bool ClearPasskeys = false);
