using System.Net;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Gate for incoming login attempts on protocol and admin authentication seams.
/// </summary>
public interface IMicrosoftCloudAccessGuard
{
    /// <summary>
    /// Gate a login attempt: returns <c>null</c> to allow, or a reason string naming the
    /// policy that blocked the attempt.
    /// </summary>
    ValueTask<string?> CheckAsync(string account, Principal? principal, string protocol, IPAddress remoteIp, bool succeeded, CancellationToken ct);
}
