/*
 * Exposes one set of Inbound Parse route operations through two HTTP groups: a tenant API
 * authorized by API key scope and an admin API authorized by session role. Every handler
 * authorizes first and, if that fails, returns the failure result from the auth helper unchanged.
 * It then resolves the tenant and, on the tenant side, any domain the key is bound to before
 * calling InboundParseService. Update paths merge blank or absent request fields with the stored
 * route, because UpsertRouteAsync receives a complete route record. TryParseMode turns mode
 * strings into the enum, and RouteJson and DeliveryJson shape every response body.
 */
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using InboundParseMatchMode = Evribex.Core.Domain.InboundParseMatchMode;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Inbound Parse route management: a tenant API (scope <c>inbound.manage</c>)
/// and an admin surface. Route persistence, webhook delivery and signing
/// live in InboundParseService; this file only wires them up.
/// </summary>
public static class InboundParseEndpoints
{
    /// <summary>
    /// Extension method that registers both route groups on the given builder; the handlers rely on
    /// dependency injection for InboundParseService, IMailStore and WebAuthnAndStepUpService.
    /// </summary>
    public static void MapInboundParseEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- Tenant API (`inbound.manage`) ------------------------------
        var g = app.MapGroup("/api/v1/inbound/routes");

        // Lists routes for the caller's tenant and pages the fully materialized list in memory
        // through PublicApiV1Auth.Page, so limit and cursor do not reach the service.
        g.MapGet("", async (Guid? domainId, int? limit, string? cursor, HttpContext http,
                InboundParseService inbound, CancellationToken ct) =>
        {
            // AuthorizeAsync returns either a caller or a ready-made failure result, and a null
            // caller means the failure must be returned as is.
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "inbound.manage", false, ct);
            if (caller is null) return fail!;
            // A domain bound to the key takes precedence over the domainId query value, so a
            // domain-restricted key cannot list another domain's routes by passing a different
            // domainId.
            var scoped = caller.Entry?.DomainId ?? domainId;
            var rows = inbound.ListRoutes(caller.TenantId, scoped).Select(r => RouteJson(r)).ToList();
            return PublicApiV1Auth.Page<object>(rows, limit, cursor);
        });

        // Creates a route: Id is null, a missing mode becomes WebhookOnly, IncludeRawMime defaults
        // to false and Enabled to true, and the key's domain binding goes to the service.
        g.MapPost("", async (InboundParseRouteUpsertDto req, HttpContext http, InboundParseService inbound,
                CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "inbound.manage", false, ct);
            if (caller is null) return fail!;
            if (!TryParseMode(req.Mode, InboundParseMatchMode.WebhookOnly, out var mode))
                return PublicApiV1Auth.Error(400, "INVALID_MODE", "mode must be 'webhookOnly' or 'storeAndWebhook'.");

            var (row, secret, code, msg) = await inbound.UpsertRouteAsync(caller.TenantId, new(
                Id: null,
                Name: req.Name,
                RecipientPattern: req.RecipientPattern,
                Mode: mode,
                WebhookUrl: req.WebhookUrl,
                Secret: req.Secret,
                IncludeRawMime: req.IncludeRawMime ?? false,
                MaxAttachmentBytes: req.MaxAttachmentBytes,
                SpamThreshold: req.SpamThreshold,
                Enabled: req.Enabled ?? true), caller.Entry?.DomainId, ct);
            if (row is null)
            {
                // Maps service codes to HTTP status: ROUTE_PATTERN_EXISTS gives 409,
                // DOMAIN_FORBIDDEN gives 403, and any other code, including null, gives 400.
                var status = code == "ROUTE_PATTERN_EXISTS" ? 409 : code == "DOMAIN_FORBIDDEN" ? 403 : 400;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_REQUEST", msg ?? "Invalid Inbound Parse route.");
            }
            // The plaintext secret returned by the upsert appears only in this 201 create
            // response; later reads call RouteJson without it, so secret serializes as null.
            return PublicApiV1Auth.Ok(RouteJson(row, secretOnce: secret), 201);
        });

        // Partial update: the route must exist in the caller's tenant and, for a domain-bound key,
        // in that domain, otherwise 404 is returned whether or not it exists elsewhere.
        g.MapPut("/{id:guid}", async (Guid id, InboundParseRouteUpsertDto req, HttpContext http,
                InboundParseService inbound, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "inbound.manage", false, ct);
            if (caller is null) return fail!;
            var existing = inbound.GetRoute(caller.TenantId, id);
            if (existing is null || (caller.Entry?.DomainId is Guid sd && existing.DomainId != sd))
                return PublicApiV1Auth.Error(404, "ROUTE_NOT_FOUND", "No such Inbound Parse route.");
            // Passing the stored mode as the default means an omitted mode keeps the current one
            // rather than resetting to WebhookOnly.
            if (!TryParseMode(req.Mode, existing.Mode, out var mode))
                return PublicApiV1Auth.Error(400, "INVALID_MODE", "mode must be 'webhookOnly' or 'storeAndWebhook'.");

            // Blank strings keep stored values, so this endpoint cannot set Name, RecipientPattern
            // or WebhookUrl to empty. For SpamThreshold, ClearSpamThreshold wins over any value
            // sent: stored 5 with the field omitted stays 5, and with ClearSpamThreshold true it
            // becomes null. Secret is forwarded untouched, and any secret the service returns is
            // discarded.
            var (row, _, code, msg) = await inbound.UpsertRouteAsync(caller.TenantId, new(
                Id: existing.Id,
                Name: string.IsNullOrWhiteSpace(req.Name) ? existing.Name : req.Name,
                RecipientPattern: string.IsNullOrWhiteSpace(req.RecipientPattern) ? existing.RecipientPattern : req.RecipientPattern,
                Mode: mode,
                WebhookUrl: string.IsNullOrWhiteSpace(req.WebhookUrl) ? existing.WebhookUrl : req.WebhookUrl,
                Secret: req.Secret,
                IncludeRawMime: req.IncludeRawMime ?? existing.IncludeRawMime,
                MaxAttachmentBytes: req.MaxAttachmentBytes ?? existing.MaxAttachmentBytes,
                SpamThreshold: req.ClearSpamThreshold ? null : (req.SpamThreshold ?? existing.SpamThreshold),
                Enabled: req.Enabled ?? existing.Enabled), caller.Entry?.DomainId, ct);
            // Unlike create, only ROUTE_PATTERN_EXISTS maps to 409 here; every other failure code
            // gives 400.
            if (row is null)
                return PublicApiV1Auth.Error(code == "ROUTE_PATTERN_EXISTS" ? 409 : 400,
                    code ?? "INVALID_REQUEST", msg ?? "Invalid Inbound Parse route.");
            return PublicApiV1Auth.Ok(RouteJson(row));
        });

        // Ownership and domain are checked with GetRoute before deleting; a false result from
        // DeleteRouteAsync is also reported as 404.
        g.MapDelete("/{id:guid}", async (Guid id, HttpContext http, InboundParseService inbound, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "inbound.manage", false, ct);
            if (caller is null) return fail!;
            var existing = inbound.GetRoute(caller.TenantId, id);
            if (existing is null || (caller.Entry?.DomainId is Guid sd && existing.DomainId != sd))
                return PublicApiV1Auth.Error(404, "ROUTE_NOT_FOUND", "No such Inbound Parse route.");
            return await inbound.DeleteRouteAsync(caller.TenantId, id, ct)
                ? PublicApiV1Auth.Ok(new { deleted = true })
                : PublicApiV1Auth.Error(404, "ROUTE_NOT_FOUND", "No such Inbound Parse route.");
        });

        // Returns the route's delivery records after the same tenant and domain check, paged in
        // memory like the list endpoint.
        g.MapGet("/{id:guid}/deliveries", async (Guid id, int? limit, string? cursor, HttpContext http,
                InboundParseService inbound, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "inbound.manage", false, ct);
            if (caller is null) return fail!;
            var existing = inbound.GetRoute(caller.TenantId, id);
            if (existing is null || (caller.Entry?.DomainId is Guid sd && existing.DomainId != sd))
                return PublicApiV1Auth.Error(404, "ROUTE_NOT_FOUND", "No such Inbound Parse route.");
            var rows = inbound.GetDeliveries(caller.TenantId, id).Select(DeliveryJson).ToList();
            return PublicApiV1Auth.Page<object>(rows, limit, cursor);
        });

        // Triggers a test webhook and returns the resulting delivery record with 200 whatever its
        // status; the outcome is read from the delivery's status field.
        g.MapPost("/{id:guid}/test", async (Guid id, HttpContext http, InboundParseService inbound, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "inbound.manage", false, ct);
            if (caller is null) return fail!;
            var existing = inbound.GetRoute(caller.TenantId, id);
            if (existing is null || (caller.Entry?.DomainId is Guid sd && existing.DomainId != sd))
                return PublicApiV1Auth.Error(404, "ROUTE_NOT_FOUND", "No such Inbound Parse route.");
            var d = await inbound.SendTestWebhookAsync(caller.TenantId, id, ct);
            return d is null
                ? PublicApiV1Auth.Error(404, "ROUTE_NOT_FOUND", "No such Inbound Parse route.")
                : PublicApiV1Auth.Ok(DeliveryJson(d));
        });

        // ---- Admin surface (session + RBAC) ------------------------------
        var ga = app.MapGroup("/api/admin/esp/inbound-routes");

        // Only a server admin who passes a non-empty tenantId can act for another tenant; anyone
        // else, or Guid.Empty, falls back to the admin's own tenant, for example
        // tenantId=Guid.Empty resolves to admin.TenantId. The result is unpaged and echoes the
        // tenant that was used.
        ga.MapGet("", async (Guid? tenantId, Guid? domainId, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, InboundParseService inbound, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            // Either a failure result or a missing admin stops the request, and the failure result
            // is what gets returned.
            if (fail is not null || admin is null) return fail!;
            var useTenant = AdminRoles.IsServerAdmin(admin) && tenantId is Guid t && t != Guid.Empty ? t : admin.TenantId;
            var rows = inbound.ListRoutes(useTenant, domainId).Select(r => RouteJson(r)).ToList();
            return Results.Ok(new { success = true, tenantId = useTenant, items = rows });
        });

        // One POST both creates and updates: a non-empty Id that already exists in the resolved
        // tenant is merged field by field like PUT. With no stored match, request values are used
        // as sent along with creation defaults, and the Id still goes to the service.
        ga.MapPost("", async (InboundParseRouteUpsertDto req, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, InboundParseService inbound, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (fail is not null || admin is null) return fail!;
            var tenantId = AdminRoles.IsServerAdmin(admin) && req.TenantId is Guid t && t != Guid.Empty ? t : admin.TenantId;
            var existing = req.Id is Guid id && id != Guid.Empty ? inbound.GetRoute(tenantId, id) : null;
            if (!TryParseMode(req.Mode, existing?.Mode ?? InboundParseMatchMode.WebhookOnly, out var mode))
                return Results.BadRequest(new { success = false, code = "INVALID_MODE", error = "mode must be 'webhookOnly' or 'storeAndWebhook'." });
            // Null is passed as the domain scope, so admin writes are not restricted to a single
            // domain.
            var (row, secret, code, msg) = await inbound.UpsertRouteAsync(tenantId, new(
                Id: req.Id,
                Name: string.IsNullOrWhiteSpace(req.Name) && existing is not null ? existing.Name : req.Name,
                RecipientPattern: string.IsNullOrWhiteSpace(req.RecipientPattern) && existing is not null ? existing.RecipientPattern : req.RecipientPattern,
                Mode: mode,
                WebhookUrl: string.IsNullOrWhiteSpace(req.WebhookUrl) && existing is not null ? existing.WebhookUrl : req.WebhookUrl,
                Secret: req.Secret,
                IncludeRawMime: req.IncludeRawMime ?? existing?.IncludeRawMime ?? false,
                MaxAttachmentBytes: req.MaxAttachmentBytes ?? existing?.MaxAttachmentBytes,
                SpamThreshold: req.ClearSpamThreshold ? null : (req.SpamThreshold ?? existing?.SpamThreshold),
                Enabled: req.Enabled ?? existing?.Enabled ?? true), null, ct);
            // ROUTE_ID_CONFLICT from the service maps to 409; every other failure maps to 400 with
            // a fallback code and message.
            if (row is null)
                return code == "ROUTE_ID_CONFLICT"
                    ? Results.Conflict(new { success = false, code, error = msg ?? "Route ID is already in use." })
                    : Results.BadRequest(new { success = false, code = code ?? "INVALID_REQUEST", error = msg ?? "Invalid Inbound Parse route." });
            // The one-time secret is returned twice, inside item and as a top-level secret field.
            return Results.Ok(new { success = true, item = RouteJson(row, secretOnce: secret), secret });
        });

        // Deletes within the resolved tenant without a prior lookup; the service's boolean alone
        // decides between success and 404.
        ga.MapDelete("/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, InboundParseService inbound, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (fail is not null || admin is null) return fail!;
            var useTenant = AdminRoles.IsServerAdmin(admin) && tenantId is Guid t && t != Guid.Empty ? t : admin.TenantId;
            return await inbound.DeleteRouteAsync(useTenant, id, ct)
                ? Results.Ok(new { success = true })
                : Results.NotFound(new { success = false, code = "ROUTE_NOT_FOUND", error = "Route not found." });
        });

        // Confirms the route exists in the resolved tenant before listing deliveries, and returns
        // them unpaged.
        ga.MapGet("/{id:guid}/deliveries", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, InboundParseService inbound, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (fail is not null || admin is null) return fail!;
            var useTenant = AdminRoles.IsServerAdmin(admin) && tenantId is Guid t && t != Guid.Empty ? t : admin.TenantId;
            var r = inbound.GetRoute(useTenant, id);
            if (r is null)
                return Results.NotFound(new { success = false, code = "ROUTE_NOT_FOUND", error = "Route not found." });
            return Results.Ok(new { success = true, items = inbound.GetDeliveries(useTenant, id).Select(DeliveryJson).ToList() });
        });

        // Returns 200 when a delivery record comes back, with success true only when its status is
        // exactly "succeeded", so a failed webhook appears as success false.
        ga.MapPost("/{id:guid}/test", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, InboundParseService inbound, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (fail is not null || admin is null) return fail!;
            var useTenant = AdminRoles.IsServerAdmin(admin) && tenantId is Guid t && t != Guid.Empty ? t : admin.TenantId;
            if (inbound.GetRoute(useTenant, id) is null)
                return Results.NotFound(new { success = false, code = "ROUTE_NOT_FOUND", error = "Route not found." });
            var d = await inbound.SendTestWebhookAsync(useTenant, id, ct);
            return d is null
                ? Results.NotFound(new { success = false, code = "ROUTE_NOT_FOUND", error = "Route not found." })
                : Results.Ok(new { success = d.Status == "succeeded", delivery = DeliveryJson(d) });
        });
    }

    /// <summary>
    /// Blank input keeps the caller's default and succeeds. Other input is trimmed, lowercased and
    /// matched against aliases, so " Both " gives StoreAndWebhook. Unknown text such as "store"
    /// returns false with mode left at the default.
    /// </summary>
    private static bool TryParseMode(string? raw, InboundParseMatchMode defaultMode, out InboundParseMatchMode mode)
    {
        mode = defaultMode;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        switch (raw.Trim().ToLowerInvariant())
        {
            case "webhookonly" or "webhook_only" or "webhook":
                mode = InboundParseMatchMode.WebhookOnly;
                return true;
            case "storeandwebhook" or "store_and_webhook" or "both":
                mode = InboundParseMatchMode.StoreAndWebhook;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Serializes mode as "storeAndWebhook" or "webhookOnly", both accepted by TryParseMode, and
    /// any value other than StoreAndWebhook appears as webhookOnly. The secret field is null unless
    /// a secret from a create call is passed in.
    /// </summary>
    private static object RouteJson(InboundParseRoute r, string? secretOnce = null) => new
    {
        id = r.Id,
        tenantId = r.TenantId,
        domainId = r.DomainId,
        domain = r.DomainName,
        name = r.Name,
        recipientPattern = r.RecipientPattern,
        mode = r.Mode == InboundParseMatchMode.StoreAndWebhook ? "storeAndWebhook" : "webhookOnly",
        webhookUrl = r.WebhookUrl,
        secret = secretOnce,
        includeRawMime = r.IncludeRawMime,
        maxAttachmentBytes = r.MaxAttachmentBytes,
        spamThreshold = r.SpamThreshold,
        enabled = r.Enabled,
        createdAtUtc = r.CreatedAtUtc,
        updatedAtUtc = r.UpdatedAtUtc,
    };

    /// <summary>
    /// Flat projection of a delivery record, used as a method group in the Select calls and by the
    /// test endpoints; attempt counts, HTTP status, error and retry timestamps pass through
    /// unchanged.
    /// </summary>
    private static object DeliveryJson(InboundParseDelivery d) => new
    {
        id = d.Id,
        routeId = d.RouteId,
        eventType = d.EventType,
        sender = d.Sender,
        recipient = d.Recipient,
        subject = d.Subject,
        messageId = d.MessageId,
        eInvoiceDetected = d.EInvoiceDetected,
        status = d.Status,
        attempts = d.Attempts,
        httpStatus = d.HttpStatus,
        error = d.Error,
        durationMs = d.DurationMs,
        createdAtUtc = d.CreatedAtUtc,
        lastAttemptAtUtc = d.LastAttemptAtUtc,
        nextAttemptAtUtc = d.NextAttemptAtUtc,
    };
}
