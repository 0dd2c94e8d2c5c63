using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Evribex.Server.Auth;

/// <summary>
/// The decision behind the webmail SPA fallback. Extracted out of Program.cs so it is a pure
/// function that can be unit-tested directly — except for the file-existence checks, which depend
/// on the host's WebRootFileProvider.
///
/// A client-side route under /mail/ ("/mail/inbox", ".../compose", a deep ".../msg/abc123" link)
/// is answered with the shell; a genuine miss keeps its 404.
/// </summary>
public static class WebmailShellFallback
{
    /// <summary>The ONE document behind every /mail/* in-app route.</summary>
    public const string ShellPath = "/mail/index.html";

    /// <summary>
    /// First path segments that are client-side routes. These always get the shell, even when
    /// followed by a sub-path.
    /// </summary>
    private static readonly HashSet<string> ViewRoutes = new(new[]
    {
        "inbox","folder","msg","calendar","contacts","tasks","notes","files",
        "settings","secureshare","booking","forms","compose"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Extensions that mark a request for a static file; if such a file is missing it stays a 404
    /// instead of getting the shell.
    /// </summary>
    private static readonly HashSet<string> AssetExtensions = new(new[]
    {
        ".js",".mjs",".css",".map",".json",".webmanifest",".xml",".html",".htm",".txt",
        ".png",".jpg",".jpeg",".gif",".svg",".ico",".webp",".avif",
        ".woff",".woff2",".ttf",".otf",".eot",".wasm",".pdf",".zip"
    }, StringComparer.OrdinalIgnoreCase);

    /// <returns>True when the request should be answered with the webmail SPA shell (200), false
    /// when it is a genuine miss that must 404 like any unmatched path.</returns>
    public static bool ShouldServeShell(string? method, string? path, IFileProvider? webRoot)
    {
        // Only GET and HEAD are checked, so a POST to an in-app route still gets a 404.
        if (!HttpMethods.IsGet(method ?? string.Empty) && !HttpMethods.IsHead(method ?? string.Empty)) return false;
        if (string.IsNullOrEmpty(path) || !path.StartsWith("/mail/", StringComparison.OrdinalIgnoreCase)) return false;
        var rest = path["/mail/".Length..];
        if (rest.Length == 0) return false; // "/mail/" is a directory, not a route
        // Paths containing ".." or a backslash are refused before the file provider ever sees
        // them.
        if (rest.Contains("..", StringComparison.Ordinal) || rest.Contains('\\')) return false;

        // A path that resolves to a real physical file is never a route.
        if (webRoot is not null)
        {
            // A real file is served by the static-file handler, so the shell must not shadow it.
            var file = webRoot.GetFileInfo(path);
            if (file.Exists && !file.IsDirectory) return false;
        }

        var slash = rest.IndexOf('/');
        var first = slash < 0 ? rest : rest[..slash];

        // A known view, with or without a sub-path, is always the shell.
        if (ViewRoutes.Contains(first)) return true;

        // A single unknown segment is a genuine miss.
        if (slash < 0 || slash == rest.Length - 1) return false;

        // A real directory under /mail/ answers its own misses.
        if (webRoot is not null && webRoot.GetDirectoryContents("/mail/" + first).Exists) return false;

        // A missing asset keeps its 404; anything else is a deep link.
        var last = rest.TrimEnd('/');
        // The last segment decides: "/mail/x/app.js" stays a 404, while "/mail/x/abc123" gets the
        // shell.
        last = last[(last.LastIndexOf('/') + 1)..];
        var extension = Path.GetExtension(last);
        return extension.Length == 0 || !AssetExtensions.Contains(extension);
    }
}
