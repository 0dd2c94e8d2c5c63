/*
 * Maps five authenticated HTTP endpoints for secure-share scope policies and file share links.
 * Each handler follows the same path: it resolves the caller's session with
 * AuthHelper.RequireSessionAsync and returns the failure result at once if there is one. Otherwise
 * it hands the session's UserProviderId, and for scope routes also session.Id, to a
 * SecureShareService method whose IResult becomes the response. The handlers share no state beyond
 * injected services, and every route gets the "GlobalTimeout" request-timeout policy.
 */
using Evribex.Core.Abstractions;
using Evribex.Protocols;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class Endpoints
{
    /// <summary>
    /// Extension on IEndpointRouteBuilder, so it must run during application setup, before requests
    /// are routed, for any of these endpoints to exist.
    /// </summary>
    public static void MapEndpoints(this IEndpointRouteBuilder app)
    {
        // The request body is bound from JSON into UpdateSecureSharePolicyDto, and the raw
        // HttpRequest is forwarded with it to UpsertPolicyAsync.
        app.MapPost("/api/secure-share/scopes", async (
                UpdateSecureSharePolicyDto req,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                SecureShareService secureShare,
                CancellationToken ct) =>
            {
                var sessionOr = await AuthHelper.RequireSessionAsync(http.Request, store, auth, ct);
                // Match maps a failure to its own IResult and a success to null, so a non-null
                // value means the request is rejected with that result before any service call.
                var sessCheck = sessionOr.Match(f => f.Failure(), s => (IResult?)null);
                if (sessCheck != null) return sessCheck;

                // The cast relies on the failure branch having already returned; if sessionOr held
                // anything other than Success<Session> here, it would throw InvalidCastException.
                var session = ((Success<Session>)sessionOr).Value;
                return await secureShare.UpsertPolicyAsync(
                    session.UserProviderId, session.Id, req, http.Request, ct);
            })
            .WithRequestTimeout("GlobalTimeout");

        // Only scope comes from the route; key is not a route segment, so minimal APIs bind it
        // from the query string, and as a non-nullable string its absence fails binding with a 400
        // before the handler runs.
        app.MapGet("/api/secure-share/scopes/{scope}", async (
                string scope,
                string key,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                SecureShareService secureShare,
                CancellationToken ct) =>
            {
                var sessionOr = await AuthHelper.RequireSessionAsync(http.Request, store, auth, ct);
                var sessCheck = sessionOr.Match(f => f.Failure(), s => (IResult?)null);
                if (sessCheck != null) return sessCheck;

                var session = ((Success<Session>)sessionOr).Value;
                return await secureShare.GetPolicyAsync(
                    session.UserProviderId, session.Id, scope, key, ct);
            })
            .WithRequestTimeout("GlobalTimeout");

        // Uses the same route-scope and query-key binding as the read endpoint, but as a POST to a
        // distinct revoke path.
        app.MapPost("/api/secure-share/scopes/{scope}/revoke", async (
                string scope,
                string key,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                SecureShareService secureShare,
                CancellationToken ct) =>
            {
                var sessionOr = await AuthHelper.RequireSessionAsync(http.Request, store, auth, ct);
                var sessCheck = sessionOr.Match(f => f.Failure(), s => (IResult?)null);
                if (sessCheck != null) return sessCheck;

                var session = ((Success<Session>)sessionOr).Value;
                return await secureShare.RevokePolicyAsync(
                    session.UserProviderId, session.Id, scope, key, ct);
            })
            .WithRequestTimeout("GlobalTimeout");

        // Unlike the scope endpoints, this one passes no session id and forwards the
        // UserLanguageService to the metadata lookup.
        app.MapGet("/api/file/{id}/meta", async (
                string id,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                SecureShareService secureShare,
                UserLanguageService languages,
                CancellationToken ct) =>
            {
                var sessionOr = await AuthHelper.RequireSessionAsync(http.Request, store, auth, ct);
                var sessCheck = sessionOr.Match(f => f.Failure(), s => (IResult?)null);
                if (sessCheck != null) return sessCheck;

                var session = ((Success<Session>)sessionOr).Value;
                return await secureShare.GetFileLinkMetadataAsync(
                    session.UserProviderId, id, http.Request, languages, ct);
            })
            .WithRequestTimeout("GlobalTimeout");

        // Both id and fileId are route segments here, so neither is read from the query string.
        app.MapPost("/api/file/{id}/share-links/{fileId}/revoke", async (
                string id,
                string fileId,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                SecureShareService secureShare,
                CancellationToken ct) =>
            {
                var sessionOr = await AuthHelper.RequireSessionAsync(http.Request, store, auth, ct);
                var sessCheck = sessionOr.Match(f => f.Failure(), s => (IResult?)null);
                if (sessCheck != null) return sessCheck;

                var session = ((Success<Session>)sessionOr).Value;
                return await secureShare.RevokeFileLinkAsync(
                    session.UserProviderId, id, fileId, http.Request, ct);
            })
            .WithRequestTimeout("GlobalTimeout");
    }
}
