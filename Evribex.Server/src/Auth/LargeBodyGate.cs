using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;

namespace Evribex.Server.Auth;

/// <summary>
/// Gates large request bodies on the caller's identity before they are read, so an unauthenticated
/// caller cannot hold a worker with a large upload. Small bodies are still read in full.
/// </summary>
public static class LargeBodyGate
{
    /// <summary>The body limit for an authenticated caller.</summary>
    public const long AuthenticatedLimit = 120L * 1024 * 1024;

    /// <summary>An unauthenticated caller may still send small bodies — login posts a password.</summary>
    public const long AnonymousLimit = 1L * 1024 * 1024;

    public enum Kind { None, WebApi, Protocol }

    /// <summary>Web-API routes with large bodies, protocol routes (WebDAV, ActiveSync, EWS, JMAP,
    /// MAPI), or neither.</summary>
    public static Kind Classify(string path) =>
        path.StartsWith("/api/mail/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/admin/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/secureshare", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/compliance", StringComparison.OrdinalIgnoreCase) ? Kind.WebApi

        : path.StartsWith("/jmap", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/Microsoft-Server-ActiveSync", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/EWS/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/mapi/", StringComparison.OrdinalIgnoreCase)
            // "/dav" with no trailing slash also covers the share root itself.
            || path.StartsWith("/dav", StringComparison.OrdinalIgnoreCase)
                ? Kind.Protocol : Kind.None;

    /// <summary>The outcome of <see cref="Evaluate"/> for one request body.</summary>
    public abstract record Decision
    {
        /// <summary>The body fits the default limit; nothing to decide.</summary>
        public sealed record WithinDefault : Decision;

        /// <summary>An administrator's upload to a large-body route, allowed up to the admin limit.</summary>
        public sealed record AdminAllowed(long LimitBytes) : Decision;

        /// <summary>Too large for this caller and route: answered 413.</summary>
        public sealed record Reject : Decision;
    }

    /// <summary>
    /// Decides on a declared body size above the default limit: administrators may send a body
    /// with POST, PUT or PATCH to a large-body route (<see cref="Classify"/>) up to the admin
    /// limit; every other request above the default limit is rejected.
    /// </summary>
    public static Decision Evaluate(long contentLength, long defaultLimit, long adminLimit,
        PathString path, string method, bool isSystemAdmin, bool isDomainAdmin)
    {
        if (contentLength <= defaultLimit) return new Decision.WithinDefault();
        var carriesBody = HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsPatch(method);
        if ((isSystemAdmin || isDomainAdmin) && carriesBody
            && Classify(path.Value ?? string.Empty) != Kind.None && contentLength <= adminLimit)
            return new Decision.AdminAllowed(adminLimit);
        return new Decision.Reject();
    }

    /// <summary>
    /// May a large request be answered 401 BEFORE its body is read? Only for <c>/api/*</c>, and only
    /// when the declared Content-Length is above the anonymous limit.
    /// </summary>
    public static bool ShouldAnswerUnauthorized(HttpContext ctx, Kind kind)
    {
        // A request with no Content-Length is never answered 401 here, because nothing is declared
        // to compare.
        return kind == Kind.WebApi && ctx.Request.ContentLength is { } declared && declared > AnonymousLimit;
    }

    /// <summary>
    /// Is the caller allowed to send a large body? Small declared bodies return false; protocol
    /// routes need a credential header or session cookie; <c>/api/*</c> needs a pre-authenticated
    /// principal.
    /// </summary>
    public static async Task<bool> AllowLargeBodyAsync(HttpContext ctx, Kind kind)
    {
        var declared = ctx.Request.ContentLength;
        // A missing Content-Length compares false against the limit, so it is not treated as small
        // and goes on to the credential checks.
        if (declared <= AnonymousLimit) return false; // small body — it is read in full

        // Protocol routes: credential presence only, no DB round trip.
        if (kind == Kind.Protocol)
            return ctx.Request.Headers.ContainsKey("Authorization")
                || ctx.Request.Cookies.ContainsKey("evribex_session")
                || ctx.Request.Cookies.ContainsKey("evribex_admin_session");

        // /api/*: a session cookie or signed token is knowable before the body is read.
        var service = ctx.RequestServices.GetService<WebAuthnAndStepUpService>();
        var store = ctx.RequestServices.GetService<IMailStore>();
        // If either service is not registered the body is refused rather than admitted.
        if (service is null || store is null) return false;

        // Pre-authentication runs before the body is read and stops when the client aborts.
        var (principal, _) = await HttpAuthHelper.PreAuthenticateAsync(ctx, service, store, ctx.RequestAborted);
        return principal is not null;
    }
}
