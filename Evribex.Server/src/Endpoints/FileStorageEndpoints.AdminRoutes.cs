/*
 * Registers admin HTTP routes for file storage: reading and updating a tenant's storage policy,
 * listing mounts, creating, updating and deleting team folders, and creating external mounts.
 * Every handler first calls AdminAuthHelper.RequireAdminAAL with an action name and an optional
 * target id, and answers 401 when that returns null. Otherwise the returned context carries the
 * tenant and caller into FileStoragePolicyService or FileStorageService. Only the two policy
 * routes also call FileStorageAuthorizationService.RequirePermissionAsync before acting.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Evribex.Core.Abstractions;
using Evribex.Core.Auth;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Audit;
using Evribex.Server.Services.AuditChain;
using Evribex.Server.Services.Authorization;
using Evribex.Server.Services.Files;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Body for creating a team folder: only DisplayName is required, and Quota stays a string that is
/// handed to the service unparsed.
/// </summary>
public sealed record TeamFolderCreateDto(string DisplayName, string? Description = null, string? Quota = null, bool Inherit = false)
{
}

/// <summary>
/// Every field is nullable, so a body may leave any of them out; how a null is applied is decided
/// inside UpdateTeamFolderAsync.
/// </summary>
public sealed record TeamFolderUpdateDto(string? DisplayName, string? Description, bool? IsEnabled, string? Quota, bool? Inherit);

public sealed record FileOverrideRequestDto(string Reason)
{
}

/// <summary>
/// Body for creating an external mount; optional fields left out of the JSON take the constructor
/// defaults shown here.
/// </summary>
public sealed record ExternalMountAdminRequestDto(string Name, string BasePath, string? Description = null, string? Quota = null, bool InheritMail = false, int SortOrder = 0, bool IsRequired = false);

internal static class FileStorageEndpoints
{
    public static IEndpointRouteBuilder MapFileStorageEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/server/file-storage/policy", async (HttpContext http, FileStoragePolicyService policy, FileStorageAuthorizationService authz, WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct) =>
        {
            // The action name and a null target are passed to the admin check; routes that act on
            // one team folder pass its id as the target instead.
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.policy.read", null, ct);
            if (ctx is null) return Results.Unauthorized();
            // Besides the admin check, the caller must hold the Read permission for this tenant
            // before the policy is loaded.
            await authz.RequirePermissionAsync(http, ctx, FileStoragePermissions.Read, ct);
            return Results.Json(await policy.GetAsync(ctx.TenantId, ct));
        });
        endpoints.MapPut("/api/server/file-storage/policy", async (HttpContext http, FileStoragePolicy req, IMailStore store, WebAuthnAndStepUpService auth, FileStoragePolicyService policy, FileStorageAuthorizationService authz, CancellationToken ct) =>
        {
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.policy.update", null, ct);
            if (ctx is null) return Results.Unauthorized();
            // Changing the policy checks PolicyUpdate, a separate permission from Read, so a
            // caller who can view the policy may still be refused here.
            await authz.RequirePermissionAsync(http, ctx, FileStoragePermissions.PolicyUpdate, ct);
            return Results.Json(await policy.UpdateAsync(ctx.TenantId, req, ct));
        });
        endpoints.MapGet("/api/server/file-storage/mounts", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.mounts.list", null, ct);
            // Unlike the policy routes, this passes the whole context rather than just the tenant
            // id.
            return ctx is null ? Results.Unauthorized() : Results.Json(await files.ListMountsAsync(ctx, ct));
        });
        endpoints.MapPost("/api/server/file-storage/team-folders", async (HttpContext http, TeamFolderCreateDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.team_folder.create", null, ct);
            if (ctx is null) return Results.Unauthorized();
            return Results.Json(await files.CreateTeamFolderAsync(ctx, req, ct));
        });
        // The guid constraint means a non-GUID id does not match this route at all.
        endpoints.MapPut("/api/server/file-storage/team-folders/{id:guid}", async (HttpContext http, Guid id, TeamFolderUpdateDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.team_folder.update", id.ToString(), ct);
            if (ctx is null) return Results.Unauthorized();
            return Results.Json(await files.UpdateTeamFolderAsync(ctx, id, req, ct));
        });
        // force is an optional query integer: for example ?force=1 or ?force=2 both become true,
        // while a missing value or 0 becomes false.
        endpoints.MapDelete("/api/server/file-storage/team-folders/{id:guid}", async (HttpContext http, Guid id, int? force, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.team_folder.delete", id.ToString(), ct);
            if (ctx is null) return Results.Unauthorized();
            await files.DeleteTeamFolderAsync(ctx, id, (force ?? 0) != 0, ct);
            // Replies 200 with no body once the delete call completes.
            return Results.Ok();
        });
        endpoints.MapPost("/api/server/file-storage/external-mounts", async (HttpContext http, ExternalMountAdminRequestDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var ctx = await AdminAuthHelper.RequireAdminAAL(http, auth, store, ProtocolKind.HttpNative, "files.external_mount.create", null, ct);
            if (ctx is null) return Results.Unauthorized();
            return Results.Json(await files.CreateExternalMountAsync(ctx, req, ct));
        });
        // Returns the same builder so further route registrations can be chained.
        return endpoints;
    }
}
