/*
 * Serves the admin routes that read and replace the MTA filter configuration, which is a pair of
 * lists: block hashes and DNSBL entries. Both routes work through MtaFilterSettingsService against
 * the mail store, and saving requires re-authentication first.
 */
using Microsoft.AspNetCore.Mvc;

using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Operations;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    public static RouteGroupBuilder MapMtaFilterEndpoints(this RouteGroupBuilder g)
    {
        g.MapGet("mta-filters", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MtaFilterSettingsService filters,
            CancellationToken ct) =>
        {
            var config = await filters.ReadAsync(store, ct);
            // Both collections are turned into lists with ToList so the DTO can carry them.
            return Results.Ok(new AdminMtaFiltersDto(
                config.Blockhashes.ToList(),
                config.Dnsbls.ToList()));
        });

        g.MapPut("mta-filters", async (
            AdminMtaFiltersDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MtaFilterSettingsService filters,
            CancellationToken ct) =>
        {
            EvribexReauth.Require(http, store, auth);

            // The request lists go straight into the new MtaFilterConfig. Unlike the alert
            // settings route, nothing is trimmed or replaced when null.
            await filters.SaveAsync(
                store,
                new MtaFilterConfig(req.Blockhashes, req.Dnsbls),
                ct);

            return Results.NoContent();
        });

        return g;
    }
}
