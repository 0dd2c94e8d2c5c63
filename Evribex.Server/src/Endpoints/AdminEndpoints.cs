namespace Evribex.Server.Endpoints;

/// <summary>
/// Administrator endpoints to manage tenants, domains and accounts. Every
/// endpoint requires the administrator role.
/// </summary>
public static partial class AdminEndpoints
{
    /// <summary>
    /// Registers every admin route under /api/admin, then the admin routes the other pieces of this
    /// class register at their own paths. The group adds no filter here; each handler checks the
    /// caller's admin role itself.
    /// </summary>
    public static void MapAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // The Created location for new principals repeats this prefix, so a prefix change must
        // update that path too.
        var group = app.MapGroup("/api/admin");

        // Each route maps the handler of its own piece of this class; every handler runs
        // RequireAdminAsync with the role its action needs.
        group.MapGet("/overview", GetStatusOverview);
        group.MapGet("/license", GetLicenseAsync);
        group.MapPost("/license/business-demo", SetBusinessDemoAsync);
        group.MapPost("/license/trial", RequestLicenseTrialAsync);
        group.MapGet("/license/quote", GetLicenseQuoteAsync);
        group.MapPost("/license/start-order", StartLicenseOrderAsync);
        group.MapPost("/license/activate", ActivateLicenseTokenAsync);
        group.MapPost("/license/sync", SyncLicenseAsync);
        group.MapGet("/tenants", ListTenantsAsync);
        group.MapPost("/tenants", UpsertTenantAsync);
        group.MapPost("/domains", UpsertDomain);
        group.MapPost("/domains/{id:guid}/mta-sts", UpdateMtaStsSettingsAsync);
        group.MapDelete("/domains/{id:guid}", DeleteDomainAsync);
        group.MapPost("/domains/{id:guid}/rename", RenameDomain);
        group.MapGet("/principals", ListPrincipals);
        group.MapGet("/geoip", GetGeoIpLookup);
        group.MapGet("/principals/{id:guid}", GetPrincipalAsync);
        group.MapPost("/principals", UpsertPrincipal);
        group.MapDelete("/principals/{id:guid}", DeletePrincipalAsync);
        group.MapPost("/principals/{id:guid}/reset-2fa", ResetTwoFactorAsync);
        group.MapPost("/principals/{id:guid}/revoke-sessions", RevokeSessionsAsync);
        group.MapPost("/principals/{id:guid}/aliases", AddAliasAsync);
        group.MapPost("/principals/{id:guid}/primary-address", SetPrimaryAddressAsync);
        group.MapDelete("/principals/{id:guid}/aliases/{address}", DeleteAliasAsync);
        group.MapDelete("/principals/{id:guid}/app-passwords/{appPwId:guid}", DeleteAppPasswordAsync);
        group.MapDelete("/principals/{id:guid}/passkeys/{passkeyId:guid}", DeletePasskeyAsync);

        group.MapPolicyEndpoints();
        group.MapQueueEndpoints();
        group.MapTlsEndpoints();

        app.MapAdminEventTraceEndpoints();
        app.MapAdminEndpoints(app.ServiceProvider.GetRequiredService<IConfiguration>());
        app.MapAdminUserAndDomainOverviewEndpoints();
        app.MapAdminTlsCertificateAndDomainListEndpoints();
    }
}
