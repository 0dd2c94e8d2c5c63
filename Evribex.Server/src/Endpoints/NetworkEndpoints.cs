/*
 * Serves read access to host network information and a PATCH that replaces the DNS servers of the
 * primary network interface. The PATCH runs its steps in a fixed order: parse and validate the
 * requested addresses, find the interface, apply the change, and only then write an audit entry.
 * Each failure stops the request with its own status: 400 for a parse error, 409 when no interface
 * is found, and 500 when applying fails.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Evribex.Core.NetworkInfo;
using Evribex.Server.Diagnostics;
using Evribex.Core.Dhcp;
using Evribex.Core.Network;
using System.Net;
using System.Net.NetworkInformation;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for the DNS PATCH: the server addresses as raw strings, in the order the client
/// sent them.
/// </summary>
public sealed record UpdateDnsServersDto(IReadOnlyList<string> DnsServers);

public static class NetworkEndpoints
{
    public static IEndpointRouteBuilder MapNetworkEndpoints(
        this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/v1/network", () =>
            Results.Ok(NetworkInfoProvider.GetNetworkInfo()));

        app.MapPatch("/api/v1/network/dns", async (
            UpdateDnsServersDto    request,
            CancellationToken      ct,
            ILogger<AuditLogService> logger) =>
        {
            IReadOnlyList<IPAddress> servers;

            try
            {
                // Only FormatException becomes a 400; any other exception from validation is not
                // caught here.
                servers = DnsConfigurer.ParseAndValidate(request.DnsServers);
            }
            catch (FormatException ex)
            {
                return Results.Json(
                    new { error = ex.Message },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // A null name stops the request before anything is applied, so the host configuration
            // is left untouched.
            var interfaceName = NetworkInfoProvider.GetPrimaryInterfaceName();

            if (interfaceName is null)
            {
                return Results.Json(
                    new { error = "No active non-loopback network interface found." },
                    statusCode: StatusCodes.Status409Conflict);
            }

            var result = await DnsConfigurer.ApplyAsync(interfaceName, servers, ct);

            if (!result.Success)
            {
                // Error falls back to Output when it is null, so the client still gets the tool's
                // text.
                return Results.Json(
                    new { error = result.Error ?? result.Output },
                    statusCode: StatusCodes.Status500InternalServerError);
            }

            // The audit entry records the strings as sent, while the response below returns the
            // parsed addresses in their normalised ToString form.
            AuditLogService.LogEvent(
                "dns", "dns_servers_changed", null, "High",
                $"DNS servers updated on {interfaceName}: " +
                $"{string.Join(", ", request.DnsServers)}. " +
                $"Changed by {AuditLogService.CurrentUserSummary()}.", logger);

            return Results.Ok(new
            {
                interface_name = interfaceName,
                dns_servers    = servers.Select(s => s.ToString())
            });
        });

        return app;
    }
}
