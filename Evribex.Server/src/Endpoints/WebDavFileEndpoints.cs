/*
 * Serves the file store over WebDAV below /dav/files by sending every registered verb to one
 * handler. MapAsync turns the path into a DavLocation: a personal space, a shared space, part of a
 * space another account shares, or a virtual folder that only lists children. DispatchAsync
 * answers virtual folders itself, reads the If header into the request's submitted lock tokens and
 * then calls the verb handler. Those handlers pass FileRequestContext values to
 * FileStorageService, so the tokens must be set before any handler runs. XML bodies go through
 * ReadXmlBodyAsync, and PROPFIND answers go out through MultiStatusWriter.
 */
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services.Files;
using Evribex.Security.Auth;
using Evribex.Protocols.Auth;
using Evribex.Core.IO;

namespace Evribex.Server.Endpoints;

/// <summary>
/// WebDAV-zugang zur dateiablage für netzlaufwerke und andere webdav-clients. endpunkte mit explizitem verb.
/// • klasse 1 und 2: PROPFIND (depth 0/1), PROPPATCH (dead properties), MKCOL, get/head, put, delete, COPY und MOVE, if-header, lock und unlock (depth 0/infinity, refresh), quota-eigenschaften.
/// • xml-bodies werden größenbegrenzt und ohne dtd gelesen; mehrstatus-antworten werden ab einer puffergrenze gestreamt; PROPFIND ist in namen und knoten begrenzt.
/// </summary>
public static partial class WebDavFileEndpoints
{
    /// <summary>
    /// The trailing slash matters because paths are cut with Prefix.Length or Prefix.Length - 1.
    /// The prefix is 11 characters, so "/dav/files/a/b"[10..] is "/a/b", which keeps the leading
    /// slash.
    /// </summary>
    private const string Prefix = "/dav/files/";
    /// <summary>
    /// Challenge value for Basic authentication. The charset parameter asks clients to send user
    /// name and password as UTF-8, which matches the UTF-8 decoding in AuthenticateAsync.
    /// </summary>
    private const string Realm = "Basic realm=\"evribex Dateien (WebDAV)\", charset=\"UTF-8\"";
    /// <summary>
    /// Allow value for real file locations; it lists every verb the dispatcher switches on.
    /// </summary>
    private const string AllowFiles = "OPTIONS, GET, HEAD, PUT, DELETE, PROPFIND, PROPPATCH, MKCOL, COPY, MOVE, LOCK, UNLOCK";
    /// <summary>
    /// Allow value for virtual folders and the well-known redirect; only reading verbs are answered
    /// there.
    /// </summary>
    private const string AllowVirtual = "OPTIONS, GET, HEAD, PROPFIND";
    /// <summary>
    /// 1 MiB (1,048,576 bytes). ReadXmlBodyAsync checks it against the declared Content-Length and
    /// again while reading.
    /// </summary>
    private const int MaxXmlBodyBytes = 1 * 1024 * 1024;
    /// <summary>
    /// maximale anzahl der in PROPFIND geforderten eigenschaftsnamen.
    /// </summary>
    public const int MaxPropfindNames = 200;
    /// <summary>
    /// höchstzahl der knoten in einer PROPFIND-antwort; darüber folgt ein 507-eintrag.
    /// </summary>
    public const int MaxPropfindNodes = 10_000;
    /// <summary>
    /// ab dieser puffergröße wird die mehrstatus-antwort gestreamt, statt sie ganz im arbeitsspeicher zu halten.
    /// </summary>
    private const int MultiStatusBufferBytes = 1 * 1024 * 1024;
    /// <summary>
    /// Every DAV element in this class is built as D + "name", so it is written in the "DAV:"
    /// namespace. Responses declare the prefix "D" for it.
    /// </summary>
    private static readonly XNamespace D = "DAV:";
    private static readonly XNamespace Ms = "urn:schemas-microsoft-com:";

    /// <summary>
    /// webdav-methoden, für die die endpunkte registriert werden.
    /// </summary>
    private static readonly string[] Verbs =
    {
        "OPTIONS", "PROPFIND", "PROPPATCH", "MKCOL", "GET", "HEAD", "PUT", "DELETE", "COPY", "MOVE", "LOCK", "UNLOCK",
    };

    /// <summary>
    /// live-eigenschaften, die per PROPPATCH nicht verändert werden dürfen.
    /// </summary>
    private static readonly HashSet<XName> ProtectedProps = new()
    {
        D + "resourcetype",
        D + "getcontentlength",
        D + "getetag",
        D + "getlastmodified",
        D + "creationdate",
        D + "lockdiscovery",
        D + "supportedlock",
        D + "quota-available-bytes",
        D + "quota-used-bytes",
        D + "current-user-privilege-set",
        D + "getcontenttype",
        D + "displayname",
        D + "iscollection",
    };

    /// <summary>
    /// eigenschaften, die allprop liefert.
    /// </summary>
    private static readonly XName[] AllPropNames =
    {
        D + "resourcetype",
        D + "displayname",
        D + "getcontentlength",
        D + "getcontenttype",
        D + "getetag",
        D + "getlastmodified",
        D + "creationdate",
        D + "supportedlock",
        D + "lockdiscovery",
    };

    /// <summary>
    /// zusätzliche live-eigenschaften; werden bei prop nur auf ausdrückliche anforderung geliefert und bei propname mit aufgezählt.
    /// </summary>
    private static readonly XName[] ExtraPropNames =
    {
        D + "quota-available-bytes",
        D + "quota-used-bytes",
        D + "current-user-privilege-set",
        D + "iscollection",
    };

    /// <summary>
    /// The catch-all route {**path} does not cover the bare "/dav/files", so both patterns are
    /// registered. Both go to the same handler with the same verb list.
    /// </summary>
    public static void MapWebDavFileEndpoints(this IEndpointRouteBuilder app)
    {
        // Bare collection URL without a trailing slash; clients often probe it first.
        app.MapMethods("/dav/files", Verbs, http => HandleAsync(http));
        app.MapMethods("/dav/files/{**path}", Verbs, http => HandleAsync(http));

        // /.well-known/webdav leitet auf das webdav-basisverzeichnis um.
        app.MapMethods("/.well-known/webdav", new[] { "GET", "HEAD", "PROPFIND", "OPTIONS" }, (Microsoft.AspNetCore.Http.HttpContext http) =>
        {
            // DAV headers are set before branching, so both the OPTIONS answer and the redirect
            // advertise class 1 and 2.
            ApplyDavHeaders(http.Response, AllowVirtual);
            // OPTIONS gets 200 with headers only, because a redirect would make the capability
            // probe fail.
            if (HttpMethods.IsOptions(http.Request.Method))
                return Results.Ok();
            // Every other allowed verb is sent with 301 to "/dav/files/", where the real routes
            // answer.
            http.Response.Headers.Location = Prefix;
            return Results.StatusCode(StatusCodes.Status301MovedPermanently);
        });
    }

    /// <summary>
    /// Middleware for clients that send OPTIONS to the site root before using WebDAV. The request
    /// is answered with DAV headers and status 200 without calling later middleware. All other
    /// requests pass through unchanged.
    /// </summary>
    public static void UseWebDavRootOptions(this IApplicationBuilder app)
    {
        app.Use(async (ctx, next) =>
        {
            // Matches only the exact path "/", so OPTIONS on any deeper path still reaches
            // routing.
            if (HttpMethods.IsOptions(ctx.Request.Method) && ctx.Request.Path == "/")
            {
                ApplyDavHeaders(ctx.Response, "OPTIONS, GET, HEAD");
                ctx.Response.StatusCode = StatusCodes.Status200OK;
                return;
            }
            await next();
        });
    }

    /// <summary>
    /// Shared by the root middleware and the well-known route. "1, 2" advertises WebDAV class 1 and
    /// class 2 (locking), and MS-Author-Via tells Microsoft clients to author over DAV.
    /// DispatchAsync later overwrites Allow for virtual locations.
    /// </summary>
    private static void ApplyDavHeaders(HttpResponse res, string allow)
    {
        res.Headers["DAV"] = "1, 2";
        res.Headers["MS-Author-Via"] = "DAV";
        res.Headers["Allow"] = allow;
        res.Headers["Accept-Ranges"] = "bytes";
    }

    /// <summary>
    /// interner kontext für WebDAV-Anfragen.
    /// </summary>
    private sealed class DavRequest
    {
        /// <summary>
        /// One instance is built per request and passed to every handler, so handlers share actor,
        /// storage service and cancellation.
        /// </summary>
        public required HttpContext Http { get; init; }
        public required Principal Actor { get; init; }
        public required FileStorageService Files { get; init; }
        public required string Method { get; init; }
        public required List<string> Segments { get; init; }
        /// <summary>
        /// Settable because DispatchAsync fills it only after parsing the If header, which happens
        /// after construction. It stays empty when no If header is sent.
        /// </summary>
        public IReadOnlyCollection<string> SubmittedTokens { get; set; } =
            Array.Empty<string>();
        public required string SessionId { get; init; }
        /// <summary>
        /// Built anew on each access, so it always carries the current SubmittedTokens. The remote
        /// address is null when the connection has none.
        /// </summary>
        public FileRequestContext Ctx =>
            new(Actor, "WebDAV", Http.Connection.RemoteIpAddress?.ToString(),
                SubmittedTokens);
        /// <summary>
        /// Every storage call and body write uses this token, so a client disconnect stops the
        /// work.
        /// </summary>
        public CancellationToken Ct => Http.RequestAborted;
    }

    /// <summary>
    /// aufgelöster ort einer anfrage; ohne space ist es ein virtueller ordner.
    /// </summary>
    private sealed record DavLocation(FileSpace? Space, string Path, string HrefPrefix, string RootPath,
        IReadOnlyList<VirtualEntry>? VirtualChildren, FileRights VirtualRights = FileRights.Read)
    {
        /// <summary>
        /// A location without a space is a listing produced by MapAsync. Handlers for real
        /// locations use Space! because DispatchAsync never sends virtual ones to them.
        /// </summary>
        public bool IsVirtual => Space is null;
    }

    /// <summary>
    /// Href is stored already percent-encoded, so PROPFIND and HTML listings emit it as is.
    /// </summary>
    private sealed record VirtualEntry(string Name, string Href);

    /// <summary>
    /// PROPFIND forms from RFC 4918: allprop (default values plus include), propname (names only)
    /// and prop (exactly the listed names).
    /// </summary>
    private enum PropfindMode
    {
        AllProp = 0,
        PropName = 1,
        Prop = 2,
    }

    // ------------------------------------------------------------------ handler

    private static string RawRelativePath(HttpContext http)
    {
        // Prefers the undecoded request target, so segments reach MapAsync still percent-encoded
        // and MapAsync decodes each one itself.
        var raw = http.Features.Get<IHttpRequestFeature>()?.RawTarget;
        var pathBase = http.Request.PathBase.Value ?? string.Empty;
        if (!string.IsNullOrEmpty(raw) && raw.StartsWith('/'))
        {
            // Everything after the first '?' is dropped; Split with count 2 keeps the path intact
            // even if the query has more '?'.
            raw = raw.Split('?', 2)[0]; // rawtarget enthält die query-string.
            // PathBase is removed case-insensitively, so the prefix check below sees the path as
            // routed.
            if (pathBase.Length > 0 && raw.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase))
                raw = raw[pathBase.Length..];
            // Example: "/dav/files/alice/x" gives "/alice/x". Bare "/dav/files" gives an empty
            // string because its length equals the cut position 10.
            if (raw.StartsWith("/dav/files", StringComparison.OrdinalIgnoreCase))
                return raw[(Prefix.Length - 1)..];
        }
        // Fallback when there is no raw target: the path is re-encoded from Request.Path. Anything
        // no longer than "/dav/files" maps to the empty string.
        var uri = http.Request.Path.ToUriComponent();
        return uri.Length <= Prefix.Length - 1 ? string.Empty : uri[(Prefix.Length - 1)..];
    }

    private static string DepthSuffix(HttpContext http)
    {
        // Returns a text fragment such as " depth=1", or an empty string when the header is
        // absent; the header value is used as received.
        return http.Request.Headers.TryGetValue("Depth", out var d) ? $" depth={d}" : string.Empty;
    }

    private static async Task TooManyAsync(HttpContext http)
    {
        // Tells clients to wait 30 seconds before retrying; the 429 body is plain text.
        http.Response.Headers.RetryAfter = "30";
        await WriteTextAsync(http, StatusCodes.Status429TooManyRequests, "Zu viele Anfragen. Bitte kurz warten.").ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a principal only when it is a user account. Any other principal type, bad
    /// credentials or a malformed header give null. The scheme in the Authorization header picks
    /// one of three paths: Negotiate or OAuth bearer, then Basic, then the general helper for
    /// everything else, including a missing header.
    /// </summary>
    private static async Task<Principal?> AuthenticateAsync(HttpContext http)
    {
        var mail = http.RequestServices.GetRequiredService<IMailStore>();
        var auth = http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
        var authHeader = http.Request.Headers.Authorization.FirstOrDefault();
        // Negotiate and OAuth bearer tokens go to ModernHttpAuth with the service name "dav".
        if (authHeader is not null
            && (authHeader.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase)
                || ModernHttpAuth.IsOAuthBearer(http, authHeader)))
        {
            var modern = await ModernHttpAuth.TryAuthenticateAsync(
                http, "dav",
                http.RequestAborted).ConfigureAwait(false);
            // A non-user principal, such as a service identity, counts as unauthenticated.
            return modern?.Type == PrincipalType.User ? modern : null;
        }
        if (authHeader is not null && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            // WebDAV-Klienten wie das Windows-Netzlaufwerk senden das Passwort per Basic.
            string decoded;
            try
            {
                // Invalid Base64 yields null instead of an exception, so a broken header looks
                // like missing credentials.
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(
                    authHeader["Basic ".Length..].Trim()));
            }
            catch (FormatException) { return null; }
            // The split is at the first colon, so passwords may contain colons. A colon at
            // position 0 (empty user name) or no colon at all yields null.
            var colon = decoded.IndexOf(':');
            if (colon <= 0) return null;
            var clientAuth = http.RequestServices.GetRequiredService<ProtocolAuthenticator>();
            // The user name is trimmed and the password is passed unchanged. Client IP and
            // User-Agent go along with the protocol name "WebDAV".
            var basicAuth = await clientAuth.AuthenticateCredentialsWithClientAsync(
                decoded[..colon].Trim(), decoded[(colon + 1)..],
                "WebDAV", http.Connection.RemoteIpAddress,
                http.Request.Headers.UserAgent.ToString(), http.RequestAborted).ConfigureAwait(false);
            var basicPrincipal = basicAuth.Succeeded ? basicAuth.Principal : null;
            return basicPrincipal?.Type == PrincipalType.User ? basicPrincipal : null;
        }
        // Any other or missing Authorization header falls back to the shared HTTP helper. Its
        // second result is ignored.
        var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, mail,
        http.RequestAborted).ConfigureAwait(false);
        return p?.Type == PrincipalType.User ? p : null;
    }

    /// <summary>
    /// Percent-encodes one segment and then restores '@', so owner address segments keep a literal
    /// @ in hrefs. Example: "x@y z" becomes "x@y%20z".
    /// </summary>
    private static string EncodeSegment(string s) => Uri.EscapeDataString(s).Replace("%40", "@", StringComparison.Ordinal);
    /// <summary>
    /// Encodes each segment separately and joins them with '/', so slashes never end up inside a
    /// segment.
    /// </summary>
    private static string EncodePath(IEnumerable<string> segments) => string.Join('/', segments.Select(EncodeSegment));

    /// <summary>
    /// Maps the raw URL segments after /dav/files/ to a location. No segments gives the virtual
    /// root with the caller's own folder and "shared". "shared" alone lists shared spaces and the
    /// owners who share with the caller. "shared/&lt;name with @&gt;" resolves that owner's shares.
    /// "shared/&lt;name&gt;" picks a shared space by name. Any other first segment must name the
    /// caller's own account. Null means not found, which DispatchAsync answers with 404.
    /// </summary>
    private static async Task<DavLocation?> MapAsync(DavRequest req, IReadOnlyList<string> rawSegments)
    {
        // Segments are decoded here once. Rejecting decoded slashes keeps one URL segment from
        // turning into several path levels.
        var segs = rawSegments.Select(s => Uri.UnescapeDataString(s)).ToList();
        if (segs.Any(s => s.Contains('/') || s.Contains('\\')))
            throw new FileStorageException(FileErrorCode.BadRequest, "Kodierte Schrägstriche (%2F, %5C) sind in Pfaden nicht erlaubt.");

        // The lower-cased login is both the name and the href segment of the caller's own folder
        // in the root listing.
        var login = req.Actor.Name.ToLowerInvariant();
        if (segs.Count == 0)
            return new DavLocation(null, "/", Prefix, "/", new[]
            {
                new VirtualEntry(login, Prefix + EncodeSegment(login) + "/"),
                new VirtualEntry("shared", "/dav/files/shared/"),
            });
        // "shared" is reserved case-insensitively, so a personal folder can never be reached under
        // that name.
        if (segs[0].Equals("shared", StringComparison.OrdinalIgnoreCase))
        {
            // All spaces the caller can access; every shared branch below filters this list.
            var spaces = await req.Files.ListSpacesAsync(req.Actor, req.Ct).ConfigureAwait(false);
            var sharedPrefix = Prefix + EncodeSegment(segs[0]) + "/";
            // The listing joins shared spaces by name with one entry per distinct owner address
            // (case-insensitive) of spaces shared with the caller.
            if (segs.Count == 1)
                return new DavLocation(null, "/", sharedPrefix, "/",
                    spaces.Where(s => s.Space.Kind == FileSpaceKind.Shared)
                        .Select(s => new VirtualEntry(s.Space.Name, sharedPrefix + EncodeSegment(s.Space.Name) + "/"))
                        .Concat(spaces.Where(s => s.IsSharedWithMe && s.OwnerAddress is not null)
                            .Select(s => s.OwnerAddress!)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(o => new VirtualEntry(o, sharedPrefix + EncodeSegment(o) + "/")))
                        .ToList());
            var folder = segs[1];
            var folderPrefix = sharedPrefix + EncodeSegment(folder) + "/";
            // An '@' marks the segment as an owner address rather than the name of a shared space.
            if (folder.Contains('@'))
            {
                var owned = spaces.Where(s => s.IsSharedWithMe
                    && string.Equals(s.OwnerAddress, folder, StringComparison.OrdinalIgnoreCase)).ToList();
                // No share from that owner gives null and so 404; an unknown owner and one who
                // shares nothing answer alike.
                if (owned.Count == 0) return null;
                // If the owner shares a whole space (root path "/"), that space is mapped directly
                // and the remaining segments are a path inside it. Per-folder shares of the same
                // owner are then not listed.
                var ownedSamSource = owned.FirstOrDefault(e => e.RootPath == "/");
                if (ownedSamSource is not null)
                {
                    var rest = "/" + string.Join('/', segs.Skip(2));
                    return new DavLocation(ownedSamSource.Space, rest, folderPrefix, "/",
                        null, FileRights.Read);
                }
                // Several folder shares may carry the same display name, so UniqueNames numbers
                // the duplicates before they are listed or matched.
                var entries = UniqueNames(owned);
                if (segs.Count == 2)
                    return new DavLocation(null, "/", folderPrefix, "/",
                        entries.Select(n => new VirtualEntry(n.Name, folderPrefix + EncodeSegment(n.Name) + "/")).ToList(), FileRights.Read);
                // For an unmatched name FirstOrDefault returns the default tuple, whose Entry is
                // null; that gives 404.
                var entry = entries.FirstOrDefault(n =>
                    string.Equals(n.Name, segs[2], StringComparison.OrdinalIgnoreCase));
                if (entry.Entry is null) return null;
                // The URL below the share name is joined to the share's root path. RootPath goes
                // into the location so HrefOf can strip it again.
                var rest2 = FilePaths.Combine(entry.Entry.RootPath, string.Join('/', segs.Skip(3)));
                return new DavLocation(entry.Entry.Space, rest2, folderPrefix + EncodeSegment(entry.Name) + "/", entry.Entry.RootPath,
                    null, FileRights.Read);
            }
            // Only spaces of kind Shared match by name, case-insensitively; spaces shared by a
            // person are reached only through the owner address.
            var share = spaces.FirstOrDefault(s => s.Space.Kind == FileSpaceKind.Shared
                && string.Equals(s.Space.Name, folder, StringComparison.OrdinalIgnoreCase));
            if (share is null) return null;
            return new DavLocation(share.Space, "/" + string.Join('/', segs.Skip(2)), folderPrefix, "/",
                        null, FileRights.Read);
        }

        // nur der eigene bereich; ein anderer kontoname im pfad muss auf dasselbe konto zeigen.
        if (!segs[0].Equals(login, StringComparison.OrdinalIgnoreCase))
        {
            // Another name in the first segment is looked up as an address. If it is unknown
            // (null) or resolves to a different principal, the request is refused with Forbidden.
            // A matching alias reaches the caller's own space.
            var mail = req.Http.RequestServices.GetRequiredService<IMailStore>();
            var owner = await mail.GetPrincipalByAddressAsync(segs[0], req.Ct).ConfigureAwait(false);
            if (owner?.Id != req.Actor.Id)
                throw new FileStorageException(FileErrorCode.Forbidden, "Kein Zugriff auf die Dateien eines anderen Kontos. Geteilte Ordner liegen unter /dav/files/shared/.");
        }
        // HrefPrefix keeps the first segment as the client spelled it, so hrefs in answers match
        // the URL the client used.
        var personal = await req.Files.GetPersonalSpaceAsync(req.Actor, req.Ct).ConfigureAwait(false);
        return new DavLocation(personal, "/" + string.Join('/', segs.Skip(1)), Prefix + EncodeSegment(segs[0]) + "/", "/",
                        null, FileRights.Read);
    }

    // mehrere freigaben können denselben ordnernamen tragen; doppelte namen erhalten eine laufende nummer.

    private static List<(string Name, FileSpaceAccess? Entry)> UniqueNames(List<FileSpaceAccess> entries)
    {
        // Entries are ordered by root path first, so the same set of shares gets the same
        // numbering on every request. Example: three shares all shown as "Docs" become "Docs",
        // "Docs (2)" and "Docs (3)".
        var names = new List<(string Name, FileSpaceAccess? Entry)>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries.OrderBy(x => x.RootPath, StringComparer.OrdinalIgnoreCase))
        {
            var name = e.DisplayName;
            var suffix = 2;
            // If a numbered name is already taken, for example by a share whose display name is
            // "Docs (2)", the suffix keeps counting until the name is free.
            while (!used.Add(name))
                name = e.DisplayName + " (" + suffix++ + ")";
            names.Add((name, e));
        }
        return names;
    }

    /// <summary>
    /// Builds the URL of a node. The location's root path is removed, the rest is encoded segment
    /// by segment and appended to HrefPrefix, and folders get a trailing slash. Example: RootPath
    /// "/proj", node "/proj/a b/c.txt", prefix "/dav/files/shared/o@h/Proj/" gives
    /// "/dav/files/shared/o@h/Proj/a%20b/c.txt".
    /// </summary>
    private static string HrefOf(DavLocation loc, string nodePath, bool isFolder)
    {
        var rel = nodePath;
        if (loc.RootPath != "/" && rel.StartsWith(loc.RootPath, StringComparison.OrdinalIgnoreCase))
            rel = rel[loc.RootPath.Length..];
        var segs = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var href = loc.HrefPrefix + EncodePath(segs);
        // The space root yields just the prefix, which already ends in '/', so no second slash is
        // added.
        if (isFolder && !href.EndsWith('/'))
            href += "/";
        return href;
    }

    /// <summary>
    /// Resolves the Destination header of COPY and MOVE through the same mapping as the request
    /// URL. A missing header is BadRequest. An absolute http(s) URI counts only by its path, so its
    /// host is ignored. A path outside /dav/files/ is Forbidden. Any other form is BadRequest.
    /// </summary>
    private static async Task<DavLocation?> MapDestinationAsync(DavRequest req)
    {
        var dest = req.Http.Request.Headers["Destination"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(dest))
            throw new FileStorageException(FileErrorCode.BadRequest, "Destination-Header fehlt.");
        string path;
        if (Uri.TryCreate(dest, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // AbsolutePath stays percent-encoded; MapAsync decodes the segments, as it does for
            // the request URL.
            path = uri.AbsolutePath; // bei absoluter uri zählt nur der pfad.
        }
        else if (dest.StartsWith('/'))
        {
            // A relative reference may carry a query, which is cut off like in RawRelativePath.
            path = dest.Split('?', 2)[0];
        }
        else
        {
            throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger Destination-Header.");
        }
        var pathBase = req.Http.Request.PathBase.Value ?? string.Empty;
        // PathBase is stripped so destinations that include the application base still match the
        // prefix.
        if (pathBase.Length > 0 && path.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase))
            path = path[pathBase.Length..];
        // The check includes the trailing slash, so a destination of just "/dav/files" is refused
        // as outside the store.
        if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            throw new FileStorageException(FileErrorCode.Forbidden, "Das Ziel liegt außerhalb der Dateiablage.");
        return await MapAsync(req, path[Prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries))
            .ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ verteilung

    private static async Task DispatchAsync(DavRequest req)
    {
        // Null from MapAsync means an unknown share, owner or share name, so the answer is 404.
        var loc = await MapAsync(req, req.Segments).ConfigureAwait(false);
        if (loc is null)
        {
            await WriteTextAsync(req.Http, StatusCodes.Status404NotFound, "Nicht gefunden.").ConfigureAwait(false);
            return;
        }

        // Virtual folders allow only reading. MKCOL and PUT get 403 because they would create
        // content, and other verbs get 405 together with the narrower Allow header.
        if (loc.IsVirtual)
        {
            req.Http.Response.Headers["Allow"] = AllowVirtual;
            switch (req.Method)
            {
                case "PROPFIND": await PropfindVirtualAsync(req, loc).ConfigureAwait(false); return;
                case "GET":
                case "HEAD": await GetVirtualAsync(req, loc).ConfigureAwait(false); return;
                default:
                    await WriteTextAsync(req.Http,
                        req.Method is "MKCOL" or "PUT" ? StatusCodes.Status403Forbidden : StatusCodes.Status405MethodNotAllowed,
                        "In diesem virtuellen Ordner sind keine Änderungen möglich.").ConfigureAwait(false);
                    return;
            }
        }

        // if-header auswerten; die darin genannten sperr-tokens gelten für die weitere anfrage als vorgelegt.
        if (req.Http.Request.Headers.TryGetValue("If", out var ifHeader) && !string.IsNullOrWhiteSpace(ifHeader))
        {
            // Non-negated tokens from the If header become SubmittedTokens before the header is
            // evaluated, so every later req.Ctx carries them to the storage layer for lock checks.
            var parsed = IfHeader.Parse(ifHeader.ToString());
            req.SubmittedTokens = parsed.SubmittedTokens;
            // Fails with 412 when no list in the header holds for the current state of the
            // resources.
            var matched = await EvaluateIfAsync(req, loc, parsed).ConfigureAwait(false);
            if (!matched)
            {
                await WriteTextAsync(req.Http, StatusCodes.Status412PreconditionFailed, "If-Bedingung nicht erfüllt.").ConfigureAwait(false);
                return;
            }
        }

        // Verb names are compared case-sensitively. An unlisted verb gets a bare 405 without a
        // body.
        switch (req.Method)
        {
            case "PROPFIND": await PropfindAsync(req, loc).ConfigureAwait(false); break;
            case "PROPPATCH": await ProppatchAsync(req, loc).ConfigureAwait(false); break;
            case "MKCOL": await MkcolAsync(req, loc).ConfigureAwait(false); break;
            case "GET":
            case "HEAD": await GetAsync(req, loc).ConfigureAwait(false); break;
            case "PUT": await PutAsync(req, loc).ConfigureAwait(false); break;
            case "DELETE": await DeleteAsync(req, loc).ConfigureAwait(false); break;
            case "COPY":
            // COPY and MOVE share one handler; the flag picks the storage operation and the depth
            // rules.
            case "MOVE": await CopyMoveAsync(req, loc, req.Method == "MOVE").ConfigureAwait(false); break;
            case "LOCK": await LockAsync(req, loc).ConfigureAwait(false); break;
            case "UNLOCK": await UnlockAsync(req, loc).ConfigureAwait(false); break;
            default: req.Http.Response.StatusCode = StatusCodes.Status405MethodNotAllowed; break;
        }
    }

    // ------------------------------------------------------------------ if auswerten

    private static async Task<bool> EvaluateIfAsync(DavRequest req, DavLocation loc, IfHeader parsed)
    {
        // Gathers the state an If list is tested against: the node's ETag and the locks covering
        // the path. A virtual location has neither. A missing node, or one that raises
        // FileStorageException, has no ETag, but its covering locks are still loaded.
        async Task<(string? etag, IReadOnlyList<Evribex.Storage.Files.FileLock> locks)> Own(DavLocation l)
        {
            if (l.Space is null)
                return (null, Array.Empty<Evribex.Storage.Files.FileLock>());
            string? etag = null;
            try
            {
                var node = await req.Files.GetNodeAsync(req.Actor, l.Space.Id, l.Path, req.Ct).ConfigureAwait(false);
                etag = node?.ETag;
            }
            catch (FileStorageException) { /* nicht vorhanden: kein etag */ }
            var coverage = await req.Files.GetLocksCoveringAsync(l.Space.Id, l.Path, req.Ct).ConfigureAwait(false);
            return (etag, coverage);
        }

        // Lists are combined with OR and conditions inside a list with AND. The first list whose
        // conditions all hold makes the header pass, and a header with no lists fails.
        var own = await Own(loc).ConfigureAwait(false);
        foreach (var list in parsed.Lists)
        {
            // eine liste mit resource-tag bezieht sich auf die dort genannte ressource.
            var state = own;
            // A tagged list is tested against the tagged resource. If the tag lies outside
            // /dav/files/ or does not resolve, the list is tested against the request's own
            // resource instead.
            if (list.ResourceTag is not null)
            {
                var tagPath = list.ResourceTag;
                if (Uri.TryCreate(tagPath, UriKind.Absolute, out var tagUri))
                    tagPath = tagUri.AbsolutePath;
                if (tagPath.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var resolved = await MapAsync(req, tagPath[Prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries))
                        .ConfigureAwait(false);
                    if (resolved is not null)
                        state = await Own(resolved).ConfigureAwait(false);
                }
            }
            var ok = true;
            foreach (var c in list.Conditions)
            {
                // Tokens match any lock covering the path, compared case-insensitively. An ETag
                // condition is false when the resource has no ETag, before Not is applied, so "Not
                // [etag]" holds for a missing resource.
                var actual = c.IsToken
                    ? state.locks.Any(l => string.Equals(l.Token, c.Value, StringComparison.OrdinalIgnoreCase))
                    : state.etag is not null && FileStorageService.EtagMatches(c.Value, state.etag);
                if (c.Not) actual = !actual;
                if (!actual) { ok = false; break; }
            }
            if (ok) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ PROPFIND

    /// <summary>liest den gewünschten eigenschaftsumfang. propname liefert nur die namen ohne werte.</summary>
    private static async Task<(PropfindMode Mode, List<XName> Names)> ReadPropfindAsync(HttpContext http)
    {
        // An empty body means allprop, as RFC 4918 specifies. A root other than DAV:propfind
        // raises XmlException. propname is checked before prop, so a body with both is treated as
        // propname.
        var body = await ReadXmlBodyAsync(http).ConfigureAwait(false);
        if (body?.Root is null) return (PropfindMode.AllProp, new List<XName>());
        if (body.Root.Name != D + "propfind")
            throw new XmlException("propfind expected");
        if (body.Root.Element(D + "propname") is not null)
            return (PropfindMode.PropName, new List<XName>());
        if (body.Root.Element(D + "prop") is { } prop)
            return (PropfindMode.Prop, CheckedNames(prop.Elements().Select(e => e.Name)));
        // allprop may carry an include element whose child names are added to the default set;
        // names are checked like a prop list.
        var include = body.Root.Element(D + "include")?.Elements().Select(e => e.Name)
            ?? Array.Empty<XName>();
        return (PropfindMode.AllProp, CheckedNames(include));
    }

    /// <summary>lehnt anfragen mit zu vielen eigenschaftsnamen ab.</summary>
    private static List<XName> CheckedNames(IEnumerable<XName> names)
    {
        // Duplicates are removed before counting, so only distinct names count against the limit.
        // Example: 201 distinct names are refused as TooLarge, but 300 copies of one name pass.
        var distinct = names.Distinct().ToList();
        if (distinct.Count > MaxPropfindNames)
            throw new FileStorageException(FileErrorCode.TooLarge,
                $"PROPFIND darf höchstens {MaxPropfindNames} Eigenschaften abfragen.");
        return distinct;
    }

    /// <summary>depth-header lesen: 0, 1 oder infinity (int.MaxValue); fehlt er, gilt der vorgabewert, ungültige werte ergeben null.</summary>
    private static int? ParseDepth(HttpContext http, int missing)
    {
        // Example: missing header gives the caller's default, "0" gives 0, "1" gives 1, "Infinity"
        // in any letter case gives int.MaxValue, and "2" gives null.
        var value = http.Request.Headers["Depth"].FirstOrDefault()?.Trim();
        if (string.IsNullOrEmpty(value)) return missing;
        if (value == "0") return 0;
        if (value == "1") return 1;
        if (value.Equals("infinity", StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
        return null;
    }

    private static async Task PropfindAsync(DavRequest req, DavLocation loc)
    {
        // A missing Depth defaults to 1 here. Infinity is refused with 403 and the
        // propfind-finite-depth precondition, so a request never walks a whole tree.
        var depth = ParseDepth(req.Http, 1);
        if (depth is null)
            throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger Depth-Header.");
        if (depth == int.MaxValue)
        {
            await WriteXmlAsync(req.Http, StatusCodes.Status403Forbidden,
                new XElement(D + "error", new XElement(D + "propfind-finite-depth"))).ConfigureAwait(false);
            return;
        }

        var requestedMode = await ReadPropfindAsync(req.Http).ConfigureAwait(false);
        var mode = requestedMode.Mode;
        var requested = requestedMode.Names;
        // Space is never null here because DispatchAsync sends virtual locations to
        // PropfindVirtualAsync.
        var node = await req.Files.GetNodeAsync(req.Actor, loc.Space!.Id, loc.Path, req.Ct).ConfigureAwait(false);
        if (node is null)
        {
            await WriteTextAsync(req.Http, StatusCodes.Status404NotFound, "Nicht gefunden.").ConfigureAwait(false);
            return;
        }

        // Rights and all locks of the space are loaded once per request and shared by every node's
        // response, instead of per node.
        var pc = new PropContext
        {
            Req = req,
            Loc = loc,
            Rights = await req.Files.GetRightsAsync(req.Actor, loc.Space.Id, loc.Path, req.Ct).ConfigureAwait(false),
            SpaceLocks = await req.Files.Store.ListLocksAsync(loc.Space.Id, DateTimeOffset.UtcNow, req.Ct).ConfigureAwait(false),
        };
        // Usage is loaded only for propname or when a quota property is named, either in prop or
        // in an allprop include.
        if (mode == PropfindMode.PropName
            || requested.Any(n => n == D + "quota-available-bytes" || n == D + "quota-used-bytes"))
            pc.Usage = await req.Files.GetUsageAsync(loc.Space.Id, req.Ct).ConfigureAwait(false);

        // The requested node comes first. Depth 1 on a folder adds its direct children, and on a
        // file it adds nothing.
        var nodes = new List<FileNode> { node };
        if (depth == 1 && node.IsFolder)
            nodes.AddRange(await req.Files.ListChildrenAsync(req.Actor, loc.Space.Id, node.Path, req.Ct).ConfigureAwait(false));

        // die antwort wird gestreamt; ab MaxPropfindNodes knoten folgt ein 507-eintrag.
        var writer = await MultiStatusWriter.StartAsync(req.Http).ConfigureAwait(false);
        await using (writer.ConfigureAwait(false))
        {
            await writer.WriteAsync(await BuildResponseAsync(pc, node, mode, requested).ConfigureAwait(false)).ConfigureAwait(false);
            // Counts responses written, including the parent. Example: a folder with 12,000
            // children gives the parent, 9,999 children and one 507 entry carrying the parent's
            // href.
            var emitted = 1;
            foreach (var n in nodes.Skip(1))
            {
                if (emitted >= MaxPropfindNodes)
                {
                    await writer.WriteAsync(new XElement(D + "response",
                        new XElement(D + "href", HrefOf(loc, node.Path, isFolder: true)),
                        new XElement(D + "status", "HTTP/1.1 507 Insufficient Storage"),
                        new XElement(D + "error", new XElement(D + "number-of-matches-within-limits")))).ConfigureAwait(false);
                    break;
                }
                await writer.WriteAsync(await BuildResponseAsync(pc, n, mode, requested).ConfigureAwait(false)).ConfigureAwait(false);
                emitted++;
            }
            // CompleteAsync writes the closing tags and sends what is still buffered; disposal
            // alone writes nothing to the response.
            await writer.CompleteAsync().ConfigureAwait(false);
        }
    }

    /// <summary>gemeinsame daten für alle knoten einer PROPFIND-antwort.</summary>
    private sealed class PropContext
    {
        /// <summary>
        /// Same request and location for every node, so hrefs and lock roots use one HrefPrefix and
        /// RootPath.
        /// </summary>
        public required DavRequest Req { get; init; }
        public required DavLocation Loc { get; init; }
        public required FileRights Rights { get; init; }
        public required IReadOnlyList<Evribex.Storage.Files.FileLock> SpaceLocks { get; init; }
        /// <summary>
        /// Settable because PropfindAsync fills it after construction and only when quota values
        /// are needed. While it is null, quota properties are not reported.
        /// </summary>
        public FileUsage? Usage { get; set; }
    }

    /// <summary>
    /// mehrstatus-writer: puffert die antwort bis MultiStatusBufferBytes und streamt danach jeden eintrag direkt.
    /// bleibt die antwort klein, wird sie mit content-length gesendet.
    /// </summary>
    private sealed class MultiStatusWriter : IAsyncDisposable
    {
        /// <summary>
        /// Entries go through one XmlWriter into _buffer. While the total stays at or below
        /// MultiStatusBufferBytes nothing is sent, so the final length can go into Content-Length.
        /// After the first crossing, each entry is sent as soon as it is written.
        /// </summary>
        private readonly HttpContext _http;
        private readonly XmlWriter _xml;
        private bool _streaming;
        private readonly MemoryStream _buffer = new();

        private MultiStatusWriter(HttpContext http)
        {
            _http = http;
            // CloseOutput is false so disposing the writer does not dispose the buffer first, and
            // the UTF8Encoding without BOM keeps a byte order mark out of the body.
            _xml = XmlWriter.Create(_buffer, new XmlWriterSettings
            {
                Async = true,
                Encoding = new UTF8Encoding(false),
                CloseOutput = false,
            });
        }

        /// <summary>
        /// The status and content type are set before the first byte can reach the body. The
        /// opening multistatus tag stays in the buffer until the first drain.
        /// </summary>
        public static async Task<MultiStatusWriter> StartAsync(HttpContext http)
        {
            http.Response.StatusCode = StatusCodes.Status207MultiStatus;
            http.Response.ContentType = "application/xml; charset=utf-8";
            var w = new MultiStatusWriter(http);
            await w._xml.WriteStartDocumentAsync().ConfigureAwait(false);
            await w._xml.WriteStartElementAsync("D", "multistatus", D.NamespaceName).ConfigureAwait(false);
            return w;
        }

        public async Task WriteAsync(XElement response)
        {
            // Flushing after each entry puts its bytes in _buffer, so the length check below sees
            // the real size.
            await response.WriteToAsync(_xml, _http.RequestAborted).ConfigureAwait(false);
            await _xml.FlushAsync().ConfigureAwait(false);
            // Streaming starts once the buffer exceeds 1 MiB and never stops again. From then on
            // the response has no Content-Length.
            if (!_streaming && _buffer.Length > MultiStatusBufferBytes)
                _streaming = true;
            if (_streaming)
                await DrainAsync().ConfigureAwait(false);
        }

        public async Task CompleteAsync()
        {
            await _xml.WriteEndElementAsync().ConfigureAwait(false);
            await _xml.WriteEndDocumentAsync().ConfigureAwait(false);
            await _xml.FlushAsync().ConfigureAwait(false);
            // Only a fully buffered answer gets Content-Length, since all of its bytes are known
            // at this point.
            if (!_streaming)
                _http.Response.ContentLength = _buffer.Length;
            await DrainAsync().ConfigureAwait(false);
        }

        private async Task DrainAsync()
        {
            // GetBuffer sends the bytes without copying, and SetLength(0) clears the buffer for
            // the next entry.
            if (_buffer.Length == 0) return;
            await _http.Response.Body.WriteAsync(_buffer.GetBuffer().AsMemory(0, (int)_buffer.Length), _http.RequestAborted).ConfigureAwait(false);
            _buffer.SetLength(0);
        }

        /// <summary>
        /// Disposal releases only the writer and the buffer. Unsent bytes are dropped if
        /// CompleteAsync was not called.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _xml.DisposeAsync().ConfigureAwait(false);
            await _buffer.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds one DAV:response for a node. Live properties are computed and take precedence over
    /// dead properties of the same name. In prop mode only the wanted dead properties are parsed.
    /// Dead property values are stored as whole serialized elements, as ProppatchAsync writes them,
    /// and parsed back here.
    /// </summary>
    private static async Task<XElement> BuildResponseAsync(PropContext pc, FileNode node, PropfindMode mode, List<XName> requested)
    {
        var href = HrefOf(pc.Loc, node.Path, node.IsFolder);
        var dead = await pc.Req.Files.GetDeadPropertiesAsync(node.Id, pc.Req.Ct).ConfigureAwait(false);
        var deadValues = new Dictionary<XName, XElement>();
        var wantedDead = mode == PropfindMode.Prop ? requested.ToHashSet() : null;
        foreach (var p in dead)
        {
            var name = XNamespace.Get(p.Namespace) + p.Name;
            if (wantedDead is not null && !wantedDead.Contains(name)) continue;
            // A stored value that no longer parses is skipped, so one damaged property does not
            // fail the whole PROPFIND.
            try { deadValues[name] = XElement.Parse(p.ValueXml); } catch (XmlException) { /* beschädigt — wird ausgelassen */ }
        }

        var found = new List<XElement>();
        var missing = new List<XElement>();

        // propname lists every live name, including the extra ones, plus the node's dead names as
        // empty elements. Live names appear even where the node has no value, for example
        // getcontentlength on a folder.
        if (mode == PropfindMode.PropName)
        {
            foreach (var n in AllPropNames.Concat(ExtraPropNames).Concat(deadValues.Keys))
                found.Add(new XElement(n));
            return Response(href, found, missing);
        }

        // allprop takes the default live names, all dead names and any include names, without
        // duplicates; prop takes exactly the requested list.
        var wanted = mode == PropfindMode.AllProp
            ? AllPropNames.Concat(deadValues.Keys).Concat(requested).Distinct()
            : (IEnumerable<XName>)requested;

        foreach (var name in wanted)
        {
            var live = LiveProperty(pc, node, name, href);
            // A stored element is copied so each response gets its own element and does not take
            // it from the dictionary.
            var value = live ?? (deadValues.TryGetValue(name, out var d) ? new XElement(d) : null);
            if (value is not null) found.Add(value);
            else if (mode == PropfindMode.Prop) missing.Add(new XElement(name));
            // im allprop unbekannte eigenschaften werden nicht gesendet.
        }
        return Response(href, found, missing);
    }

    private static XElement Response(string href, List<XElement> found, List<XElement> missing)
    {
        var response = new XElement(D + "response", new XElement(D + "href", href));
        // The 200 propstat is written when something was found, and also when nothing was asked
        // for, so a response always holds at least one propstat.
        if (found.Count > 0 || missing.Count == 0)
            response.Add(new XElement(D + "propstat",
                new XElement(D + "prop", found),
                new XElement(D + "status", "HTTP/1.1 200 OK")));
        if (missing.Count > 0)
            response.Add(new XElement(D + "propstat",
                new XElement(D + "prop", missing),
                new XElement(D + "status", "HTTP/1.1 404 Not Found")));
        return response;
    }

    private static XElement? LiveProperty(PropContext pc, FileNode node, XName name, string href)
    {
        // Only DAV: names can be live; every other namespace falls through to dead properties.
        if (name.Namespace != D) return null;
        switch (name.LocalName)
        {
            case "resourcetype":
                return node.IsFolder ? new XElement(name, new XElement(D + "collection")) : new XElement(name);
            case "displayname":
                // The space root has an empty name, so the space's name is shown instead.
                return new XElement(name, node.Name.Length == 0 ? (pc.Loc.Space?.Name ?? string.Empty) : node.Name);
            case "getcontentlength":
                // Null for folders, so prop mode reports the name as 404 and allprop leaves it
                // out.
                return node.IsFolder ? null : new XElement(name, node.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
            case "getcontenttype":
                return node.IsFolder ? null : new XElement(name, node.ContentType);
            case "getetag":
                return new XElement(name, node.ETag);
            case "getlastmodified":
                // rfc-1123-format, kulturinvariant.
                return new XElement(name, node.ModifiedAtUtc.UtcDateTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            case "creationdate":
                // ISO 8601 in UTC with a literal Z, built from fixed pattern characters so the
                // culture cannot change it.
                return new XElement(name, node.CreatedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
            case "iscollection":
                return new XElement(name, node.IsFolder ? "1" : "0");
            case "supportedlock":
                return new XElement(name,
                    new XElement(D + "lockentry", new XElement(D + "lockscope", new XElement(D + "exclusive")), new XElement(D + "locktype", new XElement(D + "write"))),
                    new XElement(D + "lockentry", new XElement(D + "lockscope", new XElement(D + "shared")), new XElement(D + "locktype", new XElement(D + "write"))));
            case "lockdiscovery":
                // The root has an empty path and is keyed as "/". Locks placed on the node itself
                // and depth-infinity locks strictly above it are both reported.
                var key = FilePaths.Key(node.Path.Length == 0 ? "/" : node.Path);
                var locks = pc.SpaceLocks.Where(l => l.PathKey == key
                    || (l.DepthInfinity && FilePaths.IsStrictlyBelow(key, l.PathKey)));
                return new XElement(name, locks.Select(l => ActiveLock(pc.Loc, l)));
            case "quota-available-bytes":
                if (!node.IsFolder || pc.Usage is null) return null;
                // A quota of zero or less counts as unlimited and is reported as long.MaxValue /
                // 2. Otherwise the free space is clamped at 0. Example: quota 100 and used 130
                // give 0.
                var avail = pc.Usage.QuotaBytes <= 0 ? long.MaxValue / 2 : Math.Max(0, pc.Usage.QuotaBytes - pc.Usage.UsedBytes);
                return new XElement(name, avail.ToString(System.Globalization.CultureInfo.InvariantCulture));
            case "quota-used-bytes":
                if (!node.IsFolder || pc.Usage is null) return null;
                return new XElement(name, pc.Usage.UsedBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            case "current-user-privilege-set":
                // Uses the rights of the requested location for every node in the answer.
                return PrivilegeSet(pc.Rights);
            default:
                return null;
        }
    }

    /// <summary>
    /// rechte des angemeldeten kontos als current-user-privilege-set (rfc 3744).
    /// </summary>
    private static XElement PrivilegeSet(FileRights r)
    {
        // Maps FileRights flags to RFC 3744 privileges. Example: Read | Write gives read,
        // read-current-user-privilege-set, write, write-content, write-properties and bind; Delete
        // adds unbind and Share adds read-acl.
        var privileges = new List<string>();
        if (r.HasFlag(FileRights.Read))
            privileges.AddRange(new[] { "read", "read-current-user-privilege-set" });
        if (r.HasFlag(FileRights.Write))
            privileges.AddRange(new[] { "write", "write-content", "write-properties", "bind" });
        if (r.HasFlag(FileRights.Delete))
            privileges.Add("unbind");
        if (r.HasFlag(FileRights.Share))
            privileges.Add("read-acl");
        return new XElement(D + "current-user-privilege-set",
            privileges.Distinct().Select(p => new XElement(D + "privilege", new XElement(D + p))));
    }

    /// <summary>
    /// Renders one lock as DAV:activelock. The stored owner is the client's whole DAV:owner
    /// element, so its child nodes are moved into a fresh owner element; text that does not parse
    /// is sent as plain text.
    /// </summary>
    private static XElement ActiveLock(DavLocation loc, Evribex.Storage.Files.FileLock l)
    {
        var owner = new XElement(D + "owner");
        if (!string.IsNullOrEmpty(l.OwnerXml))
        {
            try
            {
                owner = new XElement(D + "owner", XElement.Parse(l.OwnerXml).Nodes());
            }
            catch (XmlException)
            {
                owner = new XElement(D + "owner", l.OwnerXml);
            }
        }
        // Remaining lifetime in whole seconds, truncated and clamped at 0, so an expired lock that
        // is still listed shows "Second-0".
        var timeoutSeconds = Math.Max(0, (long)(l.ExpiresAtUtc - DateTimeOffset.UtcNow).TotalSeconds);
        return new XElement(D + "activelock",
            new XElement(D + "locktype", new XElement(D + "write")),
            new XElement(D + "lockscope", new XElement(D + (l.Exclusive ? "exclusive" : "shared"))),
            new XElement(D + "depth", l.DepthInfinity ? "infinity" : "0"),
            owner,
            new XElement(D + "timeout", "Second-" + timeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new XElement(D + "locktoken", new XElement(D + "href", l.Token)),
            new XElement(D + "lockroot", new XElement(D + "href", HrefOf(loc, l.PathKey, false))));
    }

    /// <summary>
    /// PROPFIND for virtual folders follows the same depth rules as for real ones, but every value
    /// is made up here: each entry is a collection, the modified time is now, lock properties are
    /// empty and privileges are read-only. The answer is small, so it is built whole and sent with
    /// Content-Length.
    /// </summary>
    private static async Task PropfindVirtualAsync(DavRequest req, DavLocation loc)
    {
        var depth = ParseDepth(req.Http, 1);
        if (depth is null)
            throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger Depth-Header.");
        if (depth == int.MaxValue)
        {
            await WriteXmlAsync(req.Http, StatusCodes.Status403Forbidden,
                new XElement(D + "error", new XElement(D + "propfind-finite-depth"))).ConfigureAwait(false);
            return;
        }
        var requestedMode = await ReadPropfindAsync(req.Http).ConfigureAwait(false);
        var mode = requestedMode.Mode;
        var requested = requestedMode.Names;
        // The root listing is named "files"; otherwise the last URL segment, decoded, is used.
        var display = req.Segments.Count == 0
            ? "files"
            : Uri.UnescapeDataString(req.Segments[^1]);
        var responses = new List<XElement>
        {
            Respond(loc.HrefPrefix, display),
        };
        if (depth == 1)
        {
            foreach (var child in loc.VirtualChildren ?? Array.Empty<VirtualEntry>())
                responses.Add(Respond(child.Href, child.Name));
        }

        // Local function; it captures mode and requested, so root and children are answered by the
        // same rules.
        XElement Respond(string href, string displayValue)
        {
            var found = new List<XElement>();
            var missing = new List<XElement>();
            // allprop and propname both use this fixed list of five names; any include names are
            // ignored for virtual folders.
            IEnumerable<XName> wanted = mode != PropfindMode.Prop
                ? new[]
                {
                    D + "resourcetype", D + "displayname", D + "getlastmodified",
                    D + "supportedlock", D + "lockdiscovery",
                }
                : requested;
            foreach (var name in wanted)
            {
                var value = name == D + "resourcetype"
                    ? new XElement(name, new XElement(D + "collection"))
                    : name == D + "displayname" ? new XElement(name, displayValue)
                    : name == D + "getlastmodified"
                        ? new XElement(name, DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                    : name == D + "supportedlock" || name == D + "lockdiscovery" ? new XElement(name)
                    : name == D + "current-user-privilege-set" ? PrivilegeSet(FileRights.Read)
                    : name == D + "iscollection" ? new XElement(name, "1")
                    : null;
                if (value is not null)
                {
                    // propname takes the same branch but sends empty elements; names with no value
                    // are reported as 404.
                    found.Add(mode == PropfindMode.PropName ? new XElement(name) : value);
                    continue;
                }
                missing.Add(new XElement(name));
            }
            return Response(href, found, missing);
        }

        await WriteXmlAsync(req.Http, StatusCodes.Status207MultiStatus,
            new XElement(D + "multistatus", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName), responses)).ConfigureAwait(false);
    }

    private static async Task GetVirtualAsync(DavRequest req, DavLocation loc)
    {
        // The title is localized from Accept-Language. Names and hrefs are HTML-encoded, and each
        // entry ends in "/" because all children here are folders.
        var html = new StringBuilder(
"<!doctype html><html><head><meta charset=\"utf-8\">" +
"<meta name=\"color-scheme\" content=\"light dark\"><title>" +
WebUtility.HtmlEncode(I18n.T(BrowserLanguage(req.Http), "common.files")) +
"</title></head><body><ul>");
        foreach (var child in loc.VirtualChildren ?? Array.Empty<VirtualEntry>())
            html.Append("<li><a href=\"" + WebUtility.HtmlEncode(child.Href) + "\">" +
                        WebUtility.HtmlEncode(child.Name) + "/</a></li>");
        html.Append("</ul></body></html>");
        await WriteHtmlAsync(req.Http, html.ToString()).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ PROPPATCH

    private static async Task ProppatchAsync(DavRequest req, DavLocation loc)
    {
        // The body must be DAV:propertyupdate and the node must exist. set and remove are read in
        // document order, and any other child element is skipped. Protected live names are set
        // aside and everything else becomes a dead property change. Per RFC 4918 the update is all
        // or nothing: one protected name means no change is made.
        var doc = await ReadXmlBodyAsync(req.Http).ConfigureAwait(false);
        if (doc?.Root is null || doc.Root.Name != D + "propertyupdate")
            throw new FileStorageException(FileErrorCode.BadRequest, "propertyupdate erwartet.");
        var node = await req.Files.GetNodeAsync(req.Actor, loc.Space!.Id, loc.Path, req.Ct).ConfigureAwait(false)
                   ?? throw new FileStorageException(FileErrorCode.NotFound, "Nicht gefunden.");

        var changes = new List<(Evribex.Storage.Files.FileDeadProperty Prop, bool Remove)>();
        var protectedRejected = new List<XName>();
        var all = new List<XName>();
        foreach (var op in doc.Root.Elements())
        {
            bool remove;
            if (op.Name == D + "remove") remove = true;
            else if (op.Name == D + "set") remove = false;
            else continue;
            // Elements of every DAV:prop child are taken, so an operation may contain several prop
            // blocks.
            foreach (var prop in op.Elements(D + "prop").Elements())
            {
                all.Add(prop.Name);
                if (ProtectedProps.Contains(prop.Name))
                    protectedRejected.Add(prop.Name);
                else
                    changes.Add((new Evribex.Storage.Files.FileDeadProperty(prop.Name.NamespaceName, prop.Name.LocalName, prop.ToString(SaveOptions.DisableFormatting)), remove));
            }
        }

        var href = HrefOf(loc, node.Path, node.IsFolder);
        XElement response;
        if (protectedRejected.Count > 0)
        {
            // RFC 4918 section 9.2: geschützte eigenschaften mit 403, alle übrigen mit 424; es wird nichts geändert.
            response = new XElement(D + "response",
                new XElement(D + "href", href),
                new XElement(D + "propstat",
                    new XElement(D + "prop", protectedRejected.Select(n => new XElement(n))),
                    new XElement(D + "status", "HTTP/1.1 403 Forbidden"),
                    new XElement(D + "error", new XElement(D + "cannot-modify-protected-property"))),
                changes.Count == 0 ? null : new XElement(D + "propstat",
                    new XElement(D + "prop", changes.Select(o => new XElement(XNamespace.Get(o.Prop.Namespace) + o.Prop.Name))),
                    new XElement(D + "status", "HTTP/1.1 424 Failed Dependency")));
        }
        else
        {
            // All changes go to the store in one call. Names are reported once each with 200 after
            // it returns; a failure raises an exception instead.
            await req.Files.PatchDeadPropertiesAsync(req.Ctx, loc.Space!.Id, loc.Path, changes, req.Ct).ConfigureAwait(false);
            response = new XElement(D + "response",
                new XElement(D + "href", href),
                new XElement(D + "propstat",
                    new XElement(D + "prop", all.Distinct().Select(n => new XElement(n))),
                    new XElement(D + "status", "HTTP/1.1 200 OK")));
        }
        await WriteXmlAsync(req.Http, StatusCodes.Status207MultiStatus,
            new XElement(D + "multistatus", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName), response)).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ MKCOL

    private static async Task MkcolAsync(DavRequest req, DavLocation loc)
    {
        // A declared length above zero or any Transfer-Encoding counts as a body and gets 415.
        if (req.Http.Request.ContentLength > 0 || req.Http.Request.Headers.TransferEncoding.Count > 0)
        {
            // MKCOL mit body wird nicht unterstützt (rfc 4918 section 9.3: 415).
            await WriteTextAsync(req.Http, StatusCodes.Status415UnsupportedMediaType, "MKCOL mit Body wird nicht unterstützt.").ConfigureAwait(false);
            return;
        }
        try
        {
            await req.Files.CreateFolderAsync(req.Ctx, loc.Space!.Id, loc.Path, req.Ct).ConfigureAwait(false);
        }
        catch (FileStorageException ex) when (ex.Code == FileErrorCode.AlreadyExists)
        {
            // An existing target gets 405, as RFC 4918 asks for MKCOL, instead of the 412 that
            // StatusOf gives for AlreadyExists. Other storage errors propagate.
            await WriteTextAsync(req.Http, StatusCodes.Status405MethodNotAllowed, ex.Message).ConfigureAwait(false);
            return;
        }
        req.Http.Response.StatusCode = StatusCodes.Status201Created;
    }

    // ------------------------------------------------------------------ GET / PUT / DELETE

    private static async Task GetAsync(DavRequest req, DavLocation loc)
    {
        // A missing node gets a plain-text 404. A folder gets an HTML listing with the folder's
        // ETag, and a file is handed to FileDownload.
        var node = await req.Files.GetNodeAsync(req.Actor, loc.Space!.Id, loc.Path, req.Ct).ConfigureAwait(false);
        if (node is null)
        {
            await WriteTextAsync(req.Http, StatusCodes.Status404NotFound, "Nicht gefunden.").ConfigureAwait(false);
            return;
        }
        if (node.IsFolder)
        {
            var children = await req.Files.ListChildrenAsync(req.Actor, loc.Space.Id, node.Path, req.Ct).ConfigureAwait(false);
            var html = new StringBuilder(
"<!doctype html><html><head><meta charset=\"utf-8\">" +
"<meta name=\"color-scheme\" content=\"light dark\"><title>" +
WebUtility.HtmlEncode(node.Name.Length == 0 ? I18n.T(BrowserLanguage(req.Http), "common.files") : node.Name) +
"</title></head><body><ul>");
            foreach (var child in children)
                html.Append($"<li><a href=\"{WebUtility.HtmlEncode(HrefOf(loc, child.Path, child.IsFolder))}\">{WebUtility.HtmlEncode(child.Name)}{(child.IsFolder ? "/" : string.Empty)}</a></li>");
            html.Append("</ul></body></html>");
            req.Http.Response.Headers.ETag = node.ETag;
            await WriteHtmlAsync(req.Http, html.ToString()).ConfigureAwait(false);
            return;
        }
        // The same path serves GET and HEAD; the handler passes the HTTP context, so FileDownload
        // sees which method was used.
        await FileDownload.SendAsync(req.Http, req.Files, req.Actor, node, default(Guid?), false, true).ConfigureAwait(false);
    }

    private static async Task PutAsync(DavRequest req, DavLocation loc)
    {
        var http = req.Http;
        // Partial uploads are refused with 400 before any body is read.
        if (http.Request.Headers.ContainsKey("Content-Range"))
        {
            // teil-uploads per content-range werden nicht unterstützt.
            await WriteTextAsync(http, StatusCodes.Status400BadRequest, "Teil-Uploads (Content-Range) werden nicht unterstützt.").ConfigureAwait(false);
            return;
        }

        var policy = req.Files.Policy.GetEffective(req.Actor.Name);
        var bodySize = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The server's body limit can only change before reading begins. It is raised to the
        // account's upload limit plus 1 MiB; for example, a 100 MiB policy allows 101 MiB.
        if (bodySize is not null && !bodySize.IsReadOnly)
        {
            bodySize.MaxRequestBodySize = policy.MaxUploadBytes + 1024 * 1024;
        }
        // Without Content-Length, as with chunked uploads, X-Expected-Entity-Length serves as the
        // size hint. NumberStyles.None rejects signs, spaces and separators.
        long? expected = http.Request.ContentLength;
        if (expected is null
            && long.TryParse(http.Request.Headers["X-Expected-Entity-Length"].FirstOrDefault(),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hinted))
            expected = hinted;
        DateTimeOffset? mtime = null;
        // X-OC-Mtime is Unix seconds. Values of 0 or less, and values from 3000-01-01 on, are
        // ignored instead of refused.
        if (long.TryParse(http.Request.Headers["X-OC-Mtime"].FirstOrDefault(),
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var mt)
            && mt > 0 && mt < 32_503_680_000L) // vor 3000-01-01.
            mtime = DateTimeOffset.FromUnixTimeSeconds(mt);
        // If-Match is passed through as sent, and If-None-Match counts only as "*", which means
        // create only.
        var options = new FilePutOptions(
            http.Request.ContentType,
            http.Request.Headers.IfMatch.FirstOrDefault(),
            http.Request.Headers.IfNoneMatch.FirstOrDefault()?.Trim() == "*",
            expected,
            mtime);
        var (node, created) = await req.Files.PutAsync(req.Ctx, loc.Space!.Id, loc.Path, http.Request.Body, options, req.Ct).ConfigureAwait(false);
        http.Response.Headers.ETag = node.ETag;
        // The header is echoed only when a modification time was accepted, so clients can tell it
        // was applied.
        if (mtime is not null)
            http.Response.Headers["X-OC-MTime"] = "accepted";
        // 201 when the storage call reports a new file, 204 when an existing one was replaced.
        http.Response.StatusCode = created ? StatusCodes.Status201Created : StatusCodes.Status204NoContent;
    }

    private static async Task DeleteAsync(DavRequest req, DavLocation loc)
    {
        // Errors from the store, such as a lock or a missing node, propagate as exceptions;
        // success is 204 without a body.
        await req.Files.DeleteAsync(req.Ctx, loc.Space!.Id, loc.Path, req.Ct).ConfigureAwait(false);
        req.Http.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    // ------------------------------------------------------------------ COPY / MOVE

    private static async Task CopyMoveAsync(DavRequest req, DavLocation loc, bool move)
    {
        // A destination that does not map gets 409, and a virtual destination gets 403, since
        // nothing can be created there.
        var dest = await MapDestinationAsync(req).ConfigureAwait(false);
        if (dest is null || dest.IsVirtual)
        {
            await WriteTextAsync(req.Http, dest is null ? StatusCodes.Status409Conflict : StatusCodes.Status403Forbidden, "Ungültiges Ziel.").ConfigureAwait(false);
            return;
        }
        // Only "F" (any case, trimmed) turns overwriting off; "T", a missing header or any other
        // value allows it.
        var overwriteHeader = req.Http.Request.Headers["Overwrite"].FirstOrDefault()?.Trim().ToUpperInvariant();
        var overwrite = overwriteHeader != "F";

        // RFC 4918 section 9.8.3 und 9.9.2: COPY mit depth 0 oder infinity, MOVE nur mit infinity.
        var copydepth = ParseDepth(req.Http, int.MaxValue);
        if (copydepth is null or 1 || move && copydepth == 0)
        {
            await WriteTextAsync(req.Http, StatusCodes.Status400BadRequest, "Ungültiger Depth-Header für COPY/MOVE.").ConfigureAwait(false);
            return;
        }
        (FileNode Node, bool Created) done;
        if (move)
            done = await req.Files.MoveAsync(req.Ctx, loc.Space!.Id, loc.Path, dest.Space!.Id, dest.Path, overwrite, req.Ct).ConfigureAwait(false);
        else
            done = await req.Files.CopyAsync(req.Ctx, loc.Space!.Id, loc.Path, dest.Space!.Id, dest.Path, overwrite, copydepth != 0, req.Ct).ConfigureAwait(false);
        // Location points at the result under the destination's own href prefix.
        req.Http.Response.Headers.Location = HrefOf(dest, done.Node.Path, done.Node.IsFolder);
        req.Http.Response.StatusCode = done.Created ? StatusCodes.Status201Created : StatusCodes.Status204NoContent;
    }

    // ------------------------------------------------------------------ LOCK / UNLOCK

    private static int ParseTimeout(HttpContext http)
    {
        // Reads the comma-separated Timeout header; the first acceptable entry wins. "Infinite"
        // and large values are capped at 604,800 seconds (one week), and anything unusable gives
        // 3600. Example: "Second-0, Second-600" gives 600.
        const int defaultSeconds = 3600;
        foreach (var raw in (http.Request.Headers["Timeout"].FirstOrDefault() ?? string.Empty).Split(','))
        {
            var t = raw.Trim();
            if (t.Equals("Infinite", StringComparison.OrdinalIgnoreCase)) return 7 * 24 * 3600;
            if (t.StartsWith("Second-", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(t["Second-".Length..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var s)
                && s > 0)
                return (int)Math.Min(s, 7 * 24 * 3600);
        }
        return defaultSeconds;
    }

    private static async Task LockAsync(DavRequest req, DavLocation loc)
    {
        var http = req.Http;
        // The timeout is read first because both the refresh path and a new lock use it.
        var timeout = ParseTimeout(http);
        var body = await ReadXmlBodyAsync(http).ConfigureAwait(false);
        bool created = false;
        Evribex.Storage.Files.FileLock l;
        // An empty body means refresh. It uses the first token submitted in the If header and
        // fails with BadRequest when there is none.
        if (body?.Root is null)
        {
            // leerer body: bestehende sperre verlängern — rfc 4918 section 9.10.2.
            var token = req.SubmittedTokens.FirstOrDefault()
                ?? throw new FileStorageException(FileErrorCode.BadRequest, "Für die Verlängerung einer Sperre fehlt das Token im If-Header.");
            l = await req.Files.RefreshLockAsync(req.Ctx, loc.Space!.Id, loc.Path, token, timeout, req.Ct).ConfigureAwait(false);
        }
        else
        {
            if (body.Root.Name != D + "lockinfo")
                throw new FileStorageException(FileErrorCode.BadRequest, "lockinfo erwartet.");
            // Exclusive unless lockscope names shared, so a missing lockscope gives an exclusive
            // lock.
            var exclusive = body.Root.Element(D + "lockscope")?.Element(D + "shared") is null;
            if (body.Root.Element(D + "locktype")?.Element(D + "write") is null)
                throw new FileStorageException(FileErrorCode.BadRequest, "Nur Schreibsperren werden unterstützt.");
            // The whole DAV:owner element is stored; ActiveLock later unwraps its children.
            var owner = body.Root.Element(D + "owner")?.ToString(SaveOptions.DisableFormatting);
            // Depth defaults to infinity; only 0 and infinity are accepted.
            var depth = ParseDepth(http, int.MaxValue);
            if (depth is null || depth == 1)
                throw new FileStorageException(FileErrorCode.BadRequest, "Depth muss 0 oder infinity sein.");
            (l, created) = await req.Files.LockAsync(req.Ctx, loc.Space!.Id, loc.Path, owner, depth == int.MaxValue, exclusive, timeout, req.Ct).ConfigureAwait(false);
            // Only new locks get the Lock-Token header, in angle brackets as RFC 4918 requires;
            // refreshes do not.
            http.Response.Headers["Lock-Token"] = "<" + l.Token + ">";
        }

        var response = new XElement(D + "prop",
            new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName),
            new XElement(D + "lockdiscovery", ActiveLock(loc, l)));
        // 201 when the lock call reports created, otherwise 200. Both carry the lockdiscovery of
        // this single lock.
        await WriteXmlAsync(http, created ? StatusCodes.Status201Created : StatusCodes.Status200OK, response).ConfigureAwait(false);
    }

    private static async Task UnlockAsync(DavRequest req, DavLocation loc)
    {
        var header = req.Http.Request.Headers["Lock-Token"].FirstOrDefault()?.Trim() ?? string.Empty;
        // Spaces and angle brackets are trimmed from both ends, so "<tok>" and "tok" are the same
        // token.
        var token = header.Trim(['<', '>', ' ']);
        if (token.Length == 0)
            throw new FileStorageException(FileErrorCode.BadRequest, "Lock-Token-Header fehlt.");
        try
        {
            await req.Files.UnlockAsync(req.Ctx, loc.Space!.Id, loc.Path, token, req.Ct).ConfigureAwait(false);
        }
        catch (FileStorageException ex) when (ex.Code == FileErrorCode.Conflict)
        {
            await WriteXmlAsync(req.Http, StatusCodes.Status409Conflict,
                new XElement(D + "error", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName),
                    new XElement(D + "lock-token-matches-request-uri"))).ConfigureAwait(false);
            return;
        }
        req.Http.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    // ------------------------------------------------------------------ hilfsfunktionen

    /// <summary>
    /// liest den xml-body (größenbegrenzt, dtd-verbot gegen xxe / externe entitäten).
    /// </summary>
    private static async Task<XDocument?> ReadXmlBodyAsync(HttpContext http)
    {
        // Returns null for an empty body, whether declared or found while reading. A declared size
        // over the limit is refused before reading. The size is checked again after each 16 KiB
        // chunk, because chunked bodies have no Content-Length. DTDs are prohibited and no
        // resolver is set, so external entities are never loaded.
        if (http.Request.ContentLength == 0) return null;
        if (http.Request.ContentLength > MaxXmlBodyBytes)
            throw new FileStorageException(FileErrorCode.TooLarge, "XML-Body zu groß.");
        await using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        while (true)
        {
            var n = await http.Request.Body.ReadAsync(buf, http.RequestAborted).ConfigureAwait(false);
            if (n <= 0) break;
            ms.Write(buf, 0, n);
            if (ms.Length > MaxXmlBodyBytes)
                throw new FileStorageException(FileErrorCode.TooLarge, "XML-Body zu groß.");
        }
        // ms.Position is reset because the write loop left it at the end; SafeXml gets the same
        // settings the reader uses.
        if (ms.Length == 0) return null;
        ms.Position = 0;
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2 * 1024 * 1024,
            Async = true,
        };
        // SafeXml.EnsureWithinLimits checks the buffered body with the reader settings before
        // XDocument loads it.
        SafeXml.EnsureWithinLimits(ms, settings, 64, int.MaxValue);
        using var reader = XmlReader.Create(ms, settings);
        return await XDocument.LoadAsync(reader, LoadOptions.None, http.RequestAborted).ConfigureAwait(false);
    }

    private static async Task WriteXmlAsync(HttpContext http, int status, XElement root)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/xml; charset=utf-8";
        // XDocument.ToString leaves out the declaration, so it is prepended by hand. Bytes are
        // UTF-8 without BOM to match the declared charset.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        var xml = doc.Declaration + doc.ToString(SaveOptions.DisableFormatting);
        var bytes = new UTF8Encoding(false).GetBytes(xml);
        // HEAD gets the same status, type and Content-Length as GET but no body.
        http.Response.ContentLength = bytes.Length;
        if (!HttpMethods.IsHead(http.Request.Method))
            await http.Response.Body.WriteAsync(bytes, http.RequestAborted).ConfigureAwait(false);
    }

    private static async Task WriteTextAsync(HttpContext http, int status, string text)
    {
        http.Response.StatusCode = status;
        // Plain-text errors and messages; like the other writers it sets Content-Length and skips
        // the body for HEAD.
        http.Response.ContentType = "text/plain; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(text);
        http.Response.ContentLength = bytes.Length;
        if (!HttpMethods.IsHead(http.Request.Method))
            await http.Response.Body.WriteAsync(bytes, http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks the listing language from Accept-Language through the shared UI language resolver.
    /// </summary>
    private static string BrowserLanguage(HttpContext http) =>
        UiLanguages.Resolve(new[] { UiLanguages.FromAcceptLanguage(
            http.Request.Headers.AcceptLanguage.ToString()) });

    private static async Task WriteHtmlAsync(HttpContext http, string html)
    {
        http.Response.StatusCode = StatusCodes.Status200OK;
        http.Response.ContentType = "text/html; charset=utf-8";
        // verzeichnislisten ohne skripte und ohne einbettung in fremde seiten.
        http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; frame-ancestors 'none'";
        var bytes = Encoding.UTF8.GetBytes(html);
        http.Response.ContentLength = bytes.Length;
        if (!HttpMethods.IsHead(http.Request.Method))
            await http.Response.Body.WriteAsync(bytes, http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>ordnet einen dateifehler dem http-status zu.</summary>
    public static int StatusOf(FileErrorCode code) => code switch
    {
        FileErrorCode.NotFound => StatusCodes.Status404NotFound,
        FileErrorCode.Forbidden or FileErrorCode.QuotaReservationRequired or FileErrorCode.UserBanned
            or FileErrorCode.HostBlocked => StatusCodes.Status403Forbidden,
        FileErrorCode.Conflict => StatusCodes.Status409Conflict,
        FileErrorCode.AlreadyExists or FileErrorCode.PreconditionFailed => StatusCodes.Status412PreconditionFailed,
        FileErrorCode.QuotaExceeded => StatusCodes.Status507InsufficientStorage,
        FileErrorCode.TooLarge => StatusCodes.Status413PayloadTooLarge,
        FileErrorCode.Locked => StatusCodes.Status423Locked,
        _ => StatusCodes.Status400BadRequest,
    };

    /// <summary>
    /// Quota errors get 507 with the quota-not-exceeded precondition element, and lock errors get
    /// 423 with lock-token-submitted naming the request path. Every other code gets plain text with
    /// the status from StatusOf.
    /// </summary>
    private static async Task WriteErrorAsync(HttpContext http, FileStorageException ex)
    {
        var status = StatusOf(ex.Code);
        if (ex.Code == FileErrorCode.QuotaExceeded)
        {
            await WriteXmlAsync(http, status,
                new XElement(D + "error", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName),
                    new XElement(D + "quota-not-exceeded"))).ConfigureAwait(false);
            return;
        }
        if (ex.Code == FileErrorCode.Locked)
        {
            await WriteXmlAsync(http, status,
                new XElement(D + "error", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName),
                    new XElement(D + "lock-token-submitted",
                        new XElement(D + "href", http.Request.Path.Value)))).ConfigureAwait(false);
            return;
        }
        await WriteTextAsync(http, status, ex.Message).ConfigureAwait(false);
    }

    /// <summary>ein if-header (rfc 4918 section 10.4): listen von bedingungen mit optionalem resource-tag.</summary>
    internal sealed record IfCondition(bool Not, bool IsToken, string Value);
    /// <summary>
    /// ResourceTag is null for untagged lists. A tag applies to every following list until another
    /// tag appears.
    /// </summary>
    internal sealed record IfList(string? ResourceTag, List<IfCondition> Conditions);

    /// <summary>
    /// Parses the If header into lists of conditions and collects every non-negated lock token.
    /// Example: "&lt;/dav/files/a/x&gt; (&lt;t1&gt; [\"e1\"]) (Not &lt;t2&gt;)" gives two lists
    /// tagged with that path. The first holds token t1 and the ETag "e1", quotes included, and the
    /// second the negated t2; only t1 is submitted.
    /// </summary>
    internal sealed class IfHeader
    {
        public List<IfList> Lists { get; } = new();
        public List<string> SubmittedTokens { get; } = new();

        public static IfHeader Parse(string header)
        {
            var result = new IfHeader();
            // Kept across loop passes, so one tag covers all lists after it.
            string? resourceTag = null;
            var i = 0;
            while (i < header.Length)
            {
                var c = header[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '<')
                {
                    var end = header.IndexOf('>', i + 1);
                    if (end < 0) throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger If-Header.");
                    resourceTag = header[(i + 1)..end];
                    i = end + 1;
                    continue;
                }
                // Anything other than whitespace, a tag or a list opening makes the whole header
                // BadRequest, which the caller never turns into 412.
                if (c != '(')
                    throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger If-Header.");
                var close = header.IndexOf(')', i + 1);
                if (close < 0) throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger If-Header.");
                var list = new IfList(resourceTag, new List<IfCondition>());
                var inner = header[(i + 1)..close];
                var j = 0;
                var negate = false;
                while (j < inner.Length)
                {
                    if (char.IsWhiteSpace(inner[j])) { j++; continue; }
                    // "Not" is matched in any letter case and negates only the next condition;
                    // negate is reset after each one.
                    if (inner.Length - j >= 3 && inner.Substring(j, 3).Equals("Not", StringComparison.OrdinalIgnoreCase))
                    {
                        negate = true; j += 3; continue;
                    }
                    if (inner[j] == '<')
                    {
                        var end = inner.IndexOf('>', j + 1);
                        if (end < 0) throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger If-Header.");
                        var token = inner[(j + 1)..end];
                        list.Conditions.Add(new IfCondition(negate, true, token));
                        // Negated tokens are not submitted, because "Not <token>" does not show
                        // that the client holds the lock.
                        if (!negate) result.SubmittedTokens.Add(token);
                        negate = false;
                        j = end + 1;
                        continue;
                    }
                    if (inner[j] == '[')
                    {
                        var end = inner.IndexOf(']', j + 1);
                        if (end < 0) throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger If-Header.");
                        list.Conditions.Add(new IfCondition(negate, false, inner[(j + 1)..end]));
                        negate = false;
                        j = end + 1;
                        continue;
                    }
                    throw new FileStorageException(FileErrorCode.BadRequest, "Ungültiger If-Header.");
                }
                // An empty list "()" is dropped, so a header made only of empty lists has no lists
                // and fails evaluation.
                if (list.Conditions.Count > 0) result.Lists.Add(list);
                i = close + 1;
            }
            return result;
        }
    }
}
