using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Endpoints;

public static partial class WebDavFileEndpoints
{
    /// <summary>
    /// Entry of every /dav/files request: DAV headers, OPTIONS without sign-in, then sign-in
    /// (401 with the Basic realm and the modern challenges), the per-principal request limit the
    /// file API shares, and dispatch. A FileStorageException becomes its WebDAV status unless the
    /// response has already started.
    /// </summary>
    private static async Task HandleAsync(HttpContext http)
    {
        ApplyDavHeaders(http.Response, AllowFiles);
        var method = http.Request.Method.ToUpperInvariant();
        if (method == "OPTIONS")
        {
            http.Response.StatusCode = StatusCodes.Status200OK;
            return;
        }

        var actor = await AuthenticateAsync(http).ConfigureAwait(false);
        if (actor is null)
        {
            http.Response.Headers.WWWAuthenticate = Realm;
            ModernHttpAuth.AppendChallenges(http);
            await WriteTextAsync(http, StatusCodes.Status401Unauthorized, "Anmeldung erforderlich.").ConfigureAwait(false);
            return;
        }

        var limiter = http.RequestServices.GetRequiredService<FileRequestRateLimiter>();
        if (!limiter.TryAcquire($"p:{actor.Id:N}"))
        {
            await TooManyAsync(http).ConfigureAwait(false);
            return;
        }

        var relative = RawRelativePath(http);
        var req = new DavRequest
        {
            Http = http,
            Actor = actor,
            Files = http.RequestServices.GetRequiredService<FileStorageService>(),
            Method = method,
            Segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList(),
            SessionId = http.Connection.Id,
        };
        http.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("Evribex.Server.Endpoints.WebDav")
            .LogDebug("WebDAV {Method} /{Path}{Depth} user={User}", method, relative, DepthSuffix(http), actor.Name);
        try
        {
            await DispatchAsync(req).ConfigureAwait(false);
        }
        catch (FileStorageException ex)
        {
            if (!http.Response.HasStarted)
                await WriteErrorAsync(http, ex).ConfigureAwait(false);
        }
    }
}
