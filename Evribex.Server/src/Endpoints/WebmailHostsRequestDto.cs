/*
 * Request body that carries a read-only list of webmail host names.
 */
using Microsoft.AspNetCore.Routing;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public sealed record WebmailHostsRequestDto(IReadOnlyList<string> Hosts);
