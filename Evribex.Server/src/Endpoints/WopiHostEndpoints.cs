/*
 * Serves a document-editing integration over the WOPI protocol and has three route groups:
 * protocol endpoints that the office server calls with an access token, session endpoints that the
 * signed-in web client calls to start an editing or preview session, and admin endpoints for the
 * integration settings. A session request checks the user's file rights or mailbox rights. It
 * computes a file id, resolves a launch URL through the office server's discovery, and issues an
 * access token that binds the user, the file id and a write flag. Each protocol call then
 * re-authenticates that token against the route's file id and reloads the principal. The token's
 * FileKind sends the call either to file storage or to a mail attachment; the attachment branch is
 * always read-only. All handlers share the live wopi.Settings, and the lock table in wopi.Locks is
 * keyed by file id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Files;
using Evribex.Server.Services.Crypto;
using MimeKit;
using Evribex.Server.Endpoints;

namespace Evribex.Server.Endpoints;

/// <summary>
/// WOPI-Host (Nextcloud-kompatibles WOPI-Protokoll) sowie Weboberflächen-Endpunkte
/// (SPA-Aufruf + Vorschau) und Admin-Verwaltung.
/// </summary>
public static partial class WopiHostEndpoints
{
    /// <summary>
    /// Wire format for WOPI responses: a null naming policy keeps the declared PascalCase property
    /// names (BaseFileName, UserCanWrite, …), and properties whose value is null are left out of
    /// the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions WopiWireJson = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Folder in the user's personal space where attachments are copied when a session asks for
    /// SaveToFiles; if a non-folder node already sits at this path, the copy goes to the root
    /// instead.
    /// </summary>
    private const string SavedAttachmentsFolder = "/Mail-Attachments";

    /// <summary>
    /// Registers the protocol, web-client and admin groups; their route prefixes differ, so the
    /// order of the three calls does not affect matching.
    /// </summary>
    public static void MapWopiHostEndpoints(this IEndpointRouteBuilder app)
    {
        MapWopiProtocol(app);
        MapWebmailLaunch(app);
        MapAdmin(app);
    }

    // ------------------------------------------------------------------
    // WOPI-Protokoll (/wopi/files/{fileId})
    // ------------------------------------------------------------------

    private static void MapWopiProtocol(IEndpointRouteBuilder app)
    {
        // Every handler in this group starts with AuthenticateWopiAsync, which returns exactly one
        // non-null item: an auth context or a ready-made denial result.
        var group = app.MapGroup("/wopi/files");

        // CheckFileInfo
        group.MapGet("/{fileId}", async (
            string fileId,
            HttpContext http,
            WopiHostService wopi,
            FileStorageService files,
            IMailStore store,
            IBlobStore blobStore,
            SharingService sharing,
            CancellationToken ct) =>
        {
            // CheckFileInfo. The token is checked against this route's fileId before any storage
            // or mail lookup happens.
            var (auth, deny) = await AuthenticateWopiAsync(http, fileId, wopi, store, ct);
            if (deny is not null || auth is null) return deny!;

            // File metadata and rights change between calls, so responses must not be cached by
            // the office client or proxies.
            http.Response.Headers.CacheControl = "no-store, no-cache";
            var origin = ResolveOrigin(wopi.ResolvePublicWopiHostUrl(http));

            // Only the exact string "file" selects storage; any other FileKind falls through to
            // the attachment branch, which reads MessageId and AttachmentPartIndex from the token.
            if (string.Equals(auth.Token.FileKind, "file", StringComparison.Ordinal))
            {
                // File tokens issued in this class always set SpaceId and Path, so the
                // null-forgiving reads rely on FileKind having been "file" at issue time.
                var spaceId = auth.Token.SpaceId!.Value;
                var path = auth.Token.Path!;
                FileNode? node;
                FileRights rights;
                try
                {
                    // The token's path is resolved again on every call under the actor's current
                    // rights; a file that was deleted or replaced by a folder yields 404 even
                    // though the token is still valid.
                    node = await files.GetNodeAsync(auth.Actor, spaceId, path, ct);
                    if (node is null || node.IsFolder) return Results.NotFound();
                    // Rights are read from the resolved node path on every request, so a revoked
                    // share stops access even while the token has not expired.
                    rights = await files.GetRightsAsync(auth.Actor, spaceId, node.Path, ct);
                }
                catch (FileStorageException ex)
                {
                    // Storage error codes go through the same mapping the WebDAV endpoints use, so
                    // both interfaces answer a given failure with the same HTTP status.
                    return Results.StatusCode(WebDavFileEndpoints.StatusOf(ex.Code));
                }

                if (!rights.HasFlag(FileRights.Read)) return Results.StatusCode(StatusCodes.Status403Forbidden);

                // Write access is the AND of three values: the flag baked into the token at issue
                // time, the current global AllowEditing setting, and the current Write right on
                // the node. For example, a token issued with CanWrite=true after the admin turned
                // editing off yields a read-only session.
                var canWrite = auth.Token.CanWrite && wopi.Settings.AllowEditing && rights.HasFlag(FileRights.Write);
                var ownerSpace = await files.Store.GetSpaceAsync(spaceId, ct);
                // If the space record cannot be loaded, the space id itself is reported as the
                // owner id.
                var ownerPrincipalId = ownerSpace?.OwnerPrincipalId ?? spaceId;
                var version = VersionOf(node);

                // Every save-related capability (UserCanWrite, SupportsUpdate, HideSaveOption,
                // UserCanNotWriteRelative) is derived from the single canWrite value, so they
                // cannot contradict each other.
                var info = new WopiCheckFileInfoDto
                {
                    BaseFileName = node.Name,
                    OwnerId = ownerPrincipalId.ToString("N"),
                    Size = node.Size,
                    UserId = auth.Actor.Id.ToString("N"),
                    UserFriendlyName = auth.Token.DisplayName,
                    Version = version,
                    LastModifiedTime = node.ModifiedAtUtc.UtcDateTime.ToString("O"),
                    UserCanWrite = canWrite,
                    ReadOnly = !canWrite,
                    SupportsLocks = true,
                    SupportsGetLock = true,
                    SupportsUpdate = canWrite,
                    SupportsExtendedLockLength = true,
                    UserCanNotWriteRelative = !canWrite,
                    IsAnonymousUser = false,
                    HideSaveOption = !canWrite,
                    PostMessageOrigin = origin
                };

                // The version is sent both in the body and in X-WOPI-ItemVersion; every file
                // endpoint here uses VersionOf, so the values match across calls.
                http.Response.Headers["X-WOPI-ItemVersion"] = version;
                return Results.Json(info, WopiWireJson, statusCode: StatusCodes.Status200OK);
            }

            // E-Mail-Anhang: nur lesend.
            if (!wopi.Settings.AllowMailAttachments) return Results.StatusCode(StatusCodes.Status403Forbidden);

            // AllowMailAttachments is checked on each call, so turning it off also stops
            // attachment sessions that are already open. LoadAttachmentAsync re-runs the mailbox
            // permission check and decodes the whole message every time.
            var (att, error) = await LoadAttachmentAsync(http, auth.Actor,
                auth.Token.MessageId!.Value, auth.Token.AttachmentPartIndex!.Value,
                store, blobStore, sharing, ct);
            if (error is not null || att is null) return error!;

            // Attachments are presented as strictly read-only: SupportsLocks is false but
            // SupportsGetLock is true. This matches the POST handler, which answers GET_LOCK for
            // attachments with an empty lock and every other operation with 501.
            var infoA = new WopiCheckFileInfoDto
            {
                BaseFileName = att.FileName,
                OwnerId = att.OwnerPrincipalId.ToString("N"),
                Size = att.Bytes.Length,
                UserId = auth.Actor.Id.ToString("N"),
                UserFriendlyName = auth.Token.DisplayName,
                Version = att.Version,
                LastModifiedTime = att.LastModifiedUtc.UtcDateTime.ToString("O"),
                UserCanWrite = false,
                ReadOnly = true,
                SupportsLocks = false,
                SupportsGetLock = true,
                SupportsUpdate = false,
                SupportsExtendedLockLength = true,
                UserCanNotWriteRelative = true,
                IsAnonymousUser = false,
                HideSaveOption = true,
                PostMessageOrigin = origin
            };

            http.Response.Headers["X-WOPI-ItemVersion"] = att.Version;
            return Results.Json(infoA, WopiWireJson, statusCode: StatusCodes.Status200OK);
        });

        // Datei-/Inhaltsoperationen
        group.MapPost("/{fileId}", async (
            string fileId,
            HttpContext http,
            WopiHostService wopi,
            FileStorageService files,
            IMailStore store,
            CancellationToken ct) =>
        {
            // POST on the file URL carries lock operations and PutRelative; the actual operation
            // is named in X-WOPI-Override.
            var (auth, deny) = await AuthenticateWopiAsync(http, fileId, wopi, store, ct);
            if (deny is not null || auth is null) return deny!;

            // The override header is trimmed and upper-cased; a missing header becomes an empty
            // string and ends in the 501 default branch.
            var method = (http.Request.Headers["X-WOPI-Override"].FirstOrDefault() ?? string.Empty).Trim().ToUpperInvariant();
            var lockHeader = http.Request.Headers["X-WOPI-Lock"].FirstOrDefault();
            var oldLockHeader = http.Request.Headers["X-WOPI-OldLock"].FirstOrDefault();

            // E-Mail-Anhänge: keine Schreibvorgänge.
            if (string.Equals(auth.Token.FileKind, "attachment", StringComparison.Ordinal))
            {
                // For attachments, GET_LOCK reports "not locked" through an empty X-WOPI-Lock
                // header with 200, and no other operation is supported.
                if (method == "GET_LOCK")
                {
                    http.Response.Headers["X-WOPI-Lock"] = string.Empty;
                    return Results.Ok();
                }
                return Results.StatusCode(StatusCodes.Status501NotImplemented);
            }

            // PutRelative (Speichern unter): erzeugt eine neue Datei im selben Ordner.
            if (method == "PUT_RELATIVE")
                return await HandlePutRelativeAsync(http, auth, wopi, files, ct);

            // Lock-Operationen verwalten nur die Lock-Datenstruktur (kein Speichern nötig).
            WopiLockResult lockResult;
            // Lock state is kept only in wopi.Locks, keyed by fileId. Every session opened on the
            // same space and path gets the same computed id and so sees the same lock. Operations
            // that change a lock need the token's CanWrite and AllowEditing; GET_LOCK needs
            // neither.
            switch (method)
            {
                case "LOCK":
                {
                    if (!auth.Token.CanWrite || !wopi.Settings.AllowEditing) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    // A LOCK that also carries X-WOPI-OldLock is handled exactly like
                    // UNLOCK_AND_RELOCK, swapping the old lock id for the new one.
                    lockResult = string.IsNullOrEmpty(oldLockHeader)
                        ? wopi.Locks.Lock(fileId, lockHeader)
                        // LOCK mit pre-existing Lock (Nextcloud-Semantik) = Lock/Relock.
                        : wopi.Locks.UnlockAndRelock(fileId, oldLockHeader, lockHeader);
                    break;
                }
                case "UNLOCK_AND_RELOCK":
                {
                    if (!auth.Token.CanWrite || !wopi.Settings.AllowEditing) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    lockResult = wopi.Locks.UnlockAndRelock(fileId, oldLockHeader, lockHeader);
                    break;
                }
                case "GET_LOCK":
                {
                    // GET_LOCK only reads the current lock; its result always gets an X-WOPI-Lock
                    // header below, empty when no lock is held.
                    lockResult = wopi.Locks.GetLock(fileId);
                    break;
                }
                case "REFRESH_LOCK":
                {
                    if (!auth.Token.CanWrite || !wopi.Settings.AllowEditing) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    lockResult = wopi.Locks.RefreshLock(fileId, lockHeader);
                    break;
                }
                case "UNLOCK":
                {
                    if (!auth.Token.CanWrite || !wopi.Settings.AllowEditing) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    lockResult = wopi.Locks.Unlock(fileId, lockHeader);
                    break;
                }
                default:
                    return Results.StatusCode(StatusCodes.Status501NotImplemented);
            }

            // The current lock id is returned for GET_LOCK and on every 409, so a client whose
            // lock was rejected learns which lock is actually held.
            if (method == "GET_LOCK" || lockResult.StatusCode == StatusCodes.Status409Conflict)
                http.Response.Headers["X-WOPI-Lock"] = lockResult.CurrentLock ?? string.Empty;
            // A failure reason is sent only alongside a non-200 status; a successful call never
            // carries X-WOPI-LockFailureReason even if the lock result filled one in.
            if (!string.IsNullOrEmpty(lockResult.FailureReason) && lockResult.StatusCode != StatusCodes.Status200OK)
                http.Response.Headers["X-WOPI-LockFailureReason"] = lockResult.FailureReason;
            // After a successful lock operation the current file version is attached if it can be
            // read. Only FileStorageException is swallowed here, so other exceptions still fail
            // the request.
            if (lockResult.Succeeded)
            {
                // best-effort: bei Fehlern bleibt der ItemVersion-Header einfach weg.
                try
                {
                    var node = await files.GetNodeAsync(auth.Actor, auth.Token.SpaceId!.Value, auth.Token.Path!, ct);
                    if (node is not null && !node.IsFolder)
                        http.Response.Headers["X-WOPI-ItemVersion"] = VersionOf(node);
                }
                catch (FileStorageException) { }
            }
            // The HTTP status comes straight from the lock table's result, for example 409 when
            // the presented lock does not match the held one.
            return Results.StatusCode(lockResult.StatusCode);
        });

        // Datei-/Inhaltsoperationen (Streaming)
        group.MapGet("/{fileId}/contents", async (
            string fileId,
            HttpContext http,
            WopiHostService wopi,
            FileStorageService files,
            IMailStore store,
            IBlobStore blobStore,
            SharingService sharing,
            CancellationToken ct) =>
        {
            // GetFile: streams the file or attachment bytes to the office server.
            var (auth, deny) = await AuthenticateWopiAsync(http, fileId, wopi, store, ct);
            if (deny is not null || auth is null) return deny!;

            // X-WOPI-MaxExpectedSize is used only when it parses as a positive long; a missing,
            // malformed, zero or negative value disables the check. For example, "1000" against a
            // 5000-byte file gives 412.
            long? maxExpectedSize = null;
            if (http.Request.Headers.TryGetValue("X-WOPI-MaxExpectedSize", out var maxValues)
                && long.TryParse(maxValues.FirstOrDefault(), out var maxParsed) && maxParsed > 0)
                maxExpectedSize = maxParsed;

            http.Response.Headers.CacheControl = "no-store, no-cache";

            if (string.Equals(auth.Token.FileKind, "file", StringComparison.Ordinal))
            {
                FileNode? node;
                try
                {
                    node = await files.GetNodeAsync(auth.Actor, auth.Token.SpaceId!.Value, auth.Token.Path!, ct);
                    if (node is null || node.IsFolder) return Results.NotFound();
                }
                catch (FileStorageException ex)
                {
                    return Results.StatusCode(WebDavFileEndpoints.StatusOf(ex.Code));
                }

                // The size limit is checked from node metadata before the content stream is
                // opened, so an oversized file is never read.
                if (maxExpectedSize is { } max && node.Size > max)
                    return Results.StatusCode(StatusCodes.Status412PreconditionFailed);

                Stream contentStream;
                try
                {
                    contentStream = await files.OpenReadAsync(auth.Actor, node, null, ct);
                }
                catch (FileStorageException ex)
                {
                    return Results.StatusCode(WebDavFileEndpoints.StatusOf(ex.Code));
                }

                // Taking ownership with await using disposes the storage stream after the copy,
                // also when the copy throws or is cancelled.
                await using var src = contentStream;
                http.Response.Headers["X-WOPI-ItemVersion"] = VersionOf(node);
                http.Response.ContentType = "application/octet-stream";
                // Content-Length comes from node.Size rather than from the stream, so node
                // metadata and stored content must agree in length.
                http.Response.ContentLength = node.Size;
                http.Response.StatusCode = StatusCodes.Status200OK;
                // Headers and status are set before the body is written; the body is copied only
                // when the request method is not HEAD.
                if (!HttpMethods.IsHead(http.Request.Method))
                    await src.CopyToAsync(http.Response.Body, ct);
                // The response body has already been written directly, so an empty result is
                // returned to keep the framework from writing anything more.
                return Results.Empty;
            }

            // E-Mail-Anhang (nur lesend).
            if (!wopi.Settings.AllowMailAttachments) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The attachment is decoded fully into memory, and its byte length is the size used
            // both for the limit check and for Content-Length.
            var (att, error) = await LoadAttachmentAsync(http, auth.Actor,
                auth.Token.MessageId!.Value, auth.Token.AttachmentPartIndex!.Value,
                store, blobStore, sharing, ct);
            if (error is not null || att is null) return error!;

            if (maxExpectedSize is { } maxA && att.Bytes.Length > maxA)
                return Results.StatusCode(StatusCodes.Status412PreconditionFailed);

            http.Response.Headers["X-WOPI-ItemVersion"] = att.Version;
            http.Response.ContentType = "application/octet-stream";
            http.Response.ContentLength = att.Bytes.Length;
            http.Response.StatusCode = StatusCodes.Status200OK;
            if (!HttpMethods.IsHead(http.Request.Method))
                await http.Response.Body.WriteAsync(att.Bytes, ct);
            return Results.Empty;
        });

        // PutFile: replaces the content of an existing file; attachments are refused with a
        // message that asks the user to save them to files first.
        group.MapPost("/{fileId}/contents", async (
            string fileId,
            HttpContext http,
            WopiHostService wopi,
            FileStorageService files,
            IMailStore store,
            CancellationToken ct) =>
        {
            var (auth, deny) = await AuthenticateWopiAsync(http, fileId, wopi, store, ct);
            if (deny is not null || auth is null) return deny!;

            if (string.Equals(auth.Token.FileKind, "attachment", StringComparison.Ordinal))
                return Results.Json(new
                {
                    Error = "ATTACHMENT_READ_ONLY",
                    Message = "E-Mail-Anhänge sind schreibgeschützt. Bitte zuerst in Dateien speichern."
                }, statusCode: StatusCodes.Status403Forbidden);

            // The token and settings gate comes first, then the live Write right on the path; a
            // token issued as writable still fails if the share was reduced since.
            if (!auth.Token.CanWrite || !wopi.Settings.AllowEditing) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var spaceId = auth.Token.SpaceId!.Value;
            var path = auth.Token.Path!;

            FileRights rights;
            try
            {
                rights = await files.GetRightsAsync(auth.Actor, spaceId, path, ct);
            }
            catch (FileStorageException ex)
            {
                return Results.StatusCode(WebDavFileEndpoints.StatusOf(ex.Code));
            }
            if (!rights.HasFlag(FileRights.Write)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Schreibvorgänge müssen zum aktuellen WOPI-Lock passen (gleiche Konvention
            // wie im SPA-eigenen Editor und WebDAV: kein Lock nötig, eigener = erlaubt).
            var presentedLock = http.Request.Headers["X-WOPI-Lock"].FirstOrDefault();
            // The presented X-WOPI-Lock must pass the lock table's check. On failure the currently
            // held lock and the reason are echoed back with the status the lock table chose, and
            // nothing is written.
            var lockCheck = wopi.Locks.ValidateForPut(fileId, presentedLock);
            if (!lockCheck.Succeeded)
            {
                http.Response.Headers["X-WOPI-Lock"] = lockCheck.CurrentLock ?? string.Empty;
                if (!string.IsNullOrEmpty(lockCheck.FailureReason))
                    http.Response.Headers["X-WOPI-LockFailureReason"] = lockCheck.FailureReason;
                return Results.StatusCode(lockCheck.StatusCode);
            }

            // The per-request body size limit is raised to the user's policy maximum plus 1048576
            // bytes. This works only while the feature is not read-only, that is before the body
            // has started being read.
            var policy = files.Policy.GetEffective(auth.Actor.Name);
            var maxFeature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (maxFeature is { IsReadOnly: false })
                maxFeature.MaxRequestBodySize = policy.MaxUploadBytes + 1048576L;

            (FileNode Node, bool Created) put;
            try
            {
                // The context tags the write with "WOPI" as the source and the client's IP for the
                // storage layer.
                var ctx = new FileRequestContext(auth.Actor, "WOPI",
                    ClientIp: http.Connection.RemoteIpAddress?.ToString());
                // Kein expectedETag: der Host entscheidet anhand des X-WOPI-Lock (Nextcloud-Semantik).
                put = await files.PutAsync(ctx, spaceId, path, http.Request.Body,
                    new FilePutOptions(null, null, false, http.Request.ContentLength), ct);
            }
            catch (FileStorageException ex)
            {
                // A storage-level PreconditionFailed is reported as 409 with an empty X-WOPI-Lock
                // and the exception message as the failure reason, the shape WOPI uses for lock
                // mismatches. Any other code maps through StatusOf and gets the same lock headers
                // only if that mapping also yields 409.
                var code = ex.Code == FileErrorCode.PreconditionFailed
                    ? StatusCodes.Status409Conflict
                    : WebDavFileEndpoints.StatusOf(ex.Code);
                if (code == StatusCodes.Status409Conflict)
                {
                    http.Response.Headers["X-WOPI-Lock"] = "";
                    http.Response.Headers["X-WOPI-LockFailureReason"] = ex.Message;
                }
                return Results.Json(new { Error = ex.Code.ToString(), Message = ex.Message }, statusCode: code);
            }

            // The response carries the new version in the header and the new modification time as
            // the only body field.
            var version = VersionOf(put.Node);
            http.Response.Headers["X-WOPI-ItemVersion"] = version;
            return Results.Json(new Dictionary<string, object?>
            {
                ["LastModifiedTime"] = put.Node.ModifiedAtUtc.UtcDateTime.ToString("O")
            }, WopiWireJson, statusCode: StatusCodes.Status200OK);
        });
    }

    /// <summary>
    /// Bearer-Token aus dem Query-Parameter (WOPI) oder, falls nicht vorhanden, aus
    /// dem Authorization-Header lesen.
    /// </summary>
    private static async Task<(WopiAuthContext? Auth, IResult? Deny)> AuthenticateWopiAsync(
        HttpContext http, string fileId, WopiHostService wopi, IMailStore store, CancellationToken ct)
    {
        // When the integration is disabled, every protocol endpoint answers 403 before the token
        // is even read.
        if (!wopi.Settings.Enabled)
            return (null, Results.StatusCode(StatusCodes.Status403Forbidden));

        // A missing token is 401; the token itself is validated only after this null/blank check.
        var token = ExtractWopiAccessToken(http);
        if (string.IsNullOrWhiteSpace(token))
            return (null, Results.Unauthorized());

        // The service receives both the token and the route's fileId; a null payload for any
        // reason is reported as 401.
        var payload = await wopi.ValidateAccessTokenAsync(token, fileId, ct);
        if (payload is null)
            return (null, Results.Unauthorized());

        // The principal is reloaded on every request, so a user who is deactivated or soft-deleted
        // loses access at once, even with an unexpired token.
        var actor = await store.GetPrincipalByIdAsync(payload.UserId, ct);
        if (actor is null || !actor.IsActive || actor.DeletedAtUtc.HasValue)
            return (null, Results.Unauthorized());

        return (new WopiAuthContext(payload, actor), null);
    }

    /// <summary>
    /// The access_token query parameter wins; the Authorization header is used only when the query
    /// value is absent or blank. The "Bearer " prefix is matched case-insensitively and the rest is
    /// trimmed, so "bearer abc " gives "abc".
    /// </summary>
    public static string? ExtractWopiAccessToken(HttpContext http)
    {
        // If the query parameter appears more than once, StringValues.ToString joins the values
        // with commas, and that joined string is what gets validated.
        if (http.Request.Query.TryGetValue("access_token", out var qv) && !string.IsNullOrWhiteSpace(qv))
            return qv.ToString().Trim();
        var authHeader = http.Request.Headers.Authorization.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return authHeader["Bearer ".Length..].Trim();
        return null;
    }

    /// <summary>
    /// Pairs the validated token payload with the freshly loaded principal; the handlers read
    /// rights-relevant data only from these two.
    /// </summary>
    private sealed record WopiAuthContext(WopiAccessTokenPayload Token, Principal Actor);

    /// <summary>PutRelative: speichert einen neuen Inhalt als neue Datei im selben Ordner.</summary>
    private static async Task<IResult> HandlePutRelativeAsync(
        HttpContext http, WopiAuthContext auth, WopiHostService wopi, FileStorageService files, CancellationToken ct)
    {
        // PutRelative uses the same write gate as the lock operations but does not query node
        // rights here; rights on the target path are enforced by PutAsync.
        if (!auth.Token.CanWrite || !wopi.Settings.AllowEditing)
            return Results.StatusCode(StatusCodes.Status403Forbidden);

        var spaceId = auth.Token.SpaceId!.Value;
        var currentPath = auth.Token.Path!;

        // Nextcloud-Protokoll: RelativeTarget = exakter Zielname, SuggestedTarget =
        // vorgeschlagener Name (".ext" ersetzt nur die Endung, ansonsten ganzer Name),
        // OverwriteRelativeTarget = true erlaubt das Überschreiben vorhandener Ziele.
        var relativeTarget = http.Request.Headers["X-WOPI-RelativeTarget"].FirstOrDefault()?.Trim();
        // Exactly one of RelativeTarget and SuggestedTarget must be present: both give 400 just
        // below, and neither gives 400 further down.
        var suggestedTarget = http.Request.Headers["X-WOPI-SuggestedTarget"].FirstOrDefault()?.Trim();
        // Overwrite is enabled only for the literal "true" in any case; any other value, or a
        // missing header, means no overwrite.
        var overwrite = string.Equals(
            http.Request.Headers["X-WOPI-OverwriteRelativeTarget"].FirstOrDefault()?.Trim(),
            "true", StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(relativeTarget) && !string.IsNullOrEmpty(suggestedTarget))
            return Results.StatusCode(StatusCodes.Status400BadRequest);

        // The parent folder is built from every segment except the last; a root-level file such as
        // "/Report.docx" has one segment and gives "/".
        var parts = FilePaths.Split(currentPath);
        var parentDir = parts.Count <= 1 ? "/" : FilePaths.Join(parts.Take(parts.Count - 1));
        // If the current path has no segments, "document" serves as the base name for
        // extension-only suggestions.
        var currentName = parts.Count > 0 ? parts[^1] : "document";
        var autoNumber = false;
        string targetName;
        if (!string.IsNullOrEmpty(relativeTarget))
        {
            // An exact RelativeTarget is never auto-numbered; a collision either overwrites or
            // returns 409, depending on the overwrite header.
            targetName = relativeTarget;
        }
        else if (!string.IsNullOrEmpty(suggestedTarget))
        {
            // A suggested name is only a starting point, so collisions are resolved by trying
            // numbered variants below.
            autoNumber = true;
            // A suggestion that starts with a dot replaces only the extension: with current name
            // "Report.docx" and suggestion ".pdf" the target becomes "Report.pdf".
            if (suggestedTarget.StartsWith('.'))
            {
                var bare = Path.GetFileNameWithoutExtension(currentName);
                targetName = (string.IsNullOrEmpty(bare) ? "document" : bare) + suggestedTarget;
            }
            else
            {
                targetName = suggestedTarget;
            }
        }
        else
        {
            return Results.StatusCode(StatusCodes.Status400BadRequest);
        }

        // The name is normalized and validated by FilePaths; any validation failure, for example
        // path separators or reserved names, becomes a plain 400.
        try { targetName = FilePaths.ValidateName(targetName); }
        catch (FileStorageException) { return Results.StatusCode(StatusCodes.Status400BadRequest); }

        // The same body size limit as PutFile, applied before the body is read.
        var policy = files.Policy.GetEffective(auth.Actor.Name);
        var maxFeature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (maxFeature is { IsReadOnly: false })
            maxFeature.MaxRequestBodySize = policy.MaxUploadBytes + 1048576L;

        // Der Inhalt wird gepuffert, damit er in der Namens-Kollisionsschleife
        // mehrfach gelesen werden kann.
        using var ms = new MemoryStream();
        // The whole body is buffered in memory first, because one upload may be written up to 50
        // times while searching for a free name.
        await http.Request.Body.CopyToAsync(ms, ct);

        var ctx = new FileRequestContext(auth.Actor, "WOPI",
            ClientIp: http.Connection.RemoteIpAddress?.ToString());

        FileNode? created = null;

        if (autoNumber)
        {
            // Attempt 1 uses the name as is, and attempts 2 to 50 use FilePaths.NumberedName with
            // the attempt number.
            const int maxAttempts = 50;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                var candidate = attempt == 1 ? targetName : FilePaths.NumberedName(targetName, attempt);
                var candidatePath = FilePaths.Combine(parentDir, candidate);
                // Rewinding is needed because a failed PutAsync may already have consumed part of
                // the buffer.
                ms.Position = 0;
                try
                {
                    // IfNoneMatchAny makes the write create-only. A Conflict or Locked error means
                    // the candidate name is taken and the loop moves on; any other storage error
                    // ends the request.
                    var (createdNode, _) = await files.PutAsync(ctx, spaceId, candidatePath, ms,
                        new FilePutOptions(IfNoneMatchAny: true, DeclaredLength: ms.Length), ct);
                    created = createdNode;
                    break;
                }
                catch (FileStorageException ex) when (ex.Code is FileErrorCode.Conflict or FileErrorCode.Locked)
                {
                    // Name bereits vergeben — nächste Kandidatnummer probieren.
                    continue;
                }
                catch (FileStorageException ex)
                {
                    return Results.StatusCode(WebDavFileEndpoints.StatusOf(ex.Code));
                }
            }
            // If all 50 candidates are taken, the result is 409 and nothing is created.
            if (created is null) return Results.StatusCode(StatusCodes.Status409Conflict);
        }
        else
        {
            // With an exact target, overwrite=false makes the write create-only, so an existing
            // file is reported as 409 instead of being replaced.
            var targetPath = FilePaths.Combine(parentDir, targetName);
            ms.Position = 0;
            try
            {
                var (createdNode, _) = await files.PutAsync(ctx, spaceId, targetPath, ms,
                    new FilePutOptions(IfNoneMatchAny: !overwrite, DeclaredLength: ms.Length), ct);
                created = createdNode;
            }
            catch (FileStorageException ex) when (ex.Code is FileErrorCode.Conflict or FileErrorCode.Locked)
            {
                return Results.StatusCode(StatusCodes.Status409Conflict);
            }
            catch (FileStorageException ex)
            {
                return Results.StatusCode(WebDavFileEndpoints.StatusOf(ex.Code));
            }
        }

        // The new file gets its own id, computed from space and stored path exactly as the session
        // endpoint computes it, so later lock and content calls on the new URL share one lock key.
        var newFileId = WopiHostService.ComputeFileId(spaceId, created.Path);
        var (newAccessToken, _) = await wopi.IssueAccessTokenAsync(new WopiAccessTokenPayload
        {
            FileId = newFileId,
            FileKind = "file",
            SpaceId = spaceId,
            Path = created.Path,
            UserId = auth.Actor.Id,
            UserEmail = auth.Actor.Name,
            DisplayName = auth.Token.DisplayName,
            CanWrite = true
        }, ct);

        var publicHost = wopi.ResolvePublicWopiHostUrl(http);
        // The returned URL is absolute on the public host and already carries an escaped access
        // token for the new file, so the office client can open it without another session
        // request.
        var newUrl = $"{publicHost}/wopi/files/{Uri.EscapeDataString(newFileId)}?access_token={Uri.EscapeDataString(newAccessToken)}";

        return Results.Json(new Dictionary<string, object?>
        {
            ["Name"] = created.Name,
            ["Url"] = newUrl
        }, WopiWireJson, statusCode: StatusCodes.Status200OK);
    }

    /// <summary>
    /// The version is the stored ETag without its surrounding quotes; if that is blank it falls
    /// back to the change counter. For example, ETag "\"abc123\"" gives "abc123", and an empty ETag
    /// with ChangeSeq 42 gives "v42".
    /// </summary>
    private static string VersionOf(FileNode node)
    {
        // Bevorzugt die eigene (Sidecar-)ETag; Fallback auf den ChangeSeq-Zähler.
        var trimmed = node.ETag.Trim('"');
        return string.IsNullOrWhiteSpace(trimmed) ? $"v{node.ChangeSeq}" : trimmed;
    }

    /// <summary>Origin (Schema + Host, ohne Pfad) der WOPI-Host-URL — Wert für
    /// PostMessageOrigin.</summary>
    private static string ResolveOrigin(string url)
    {
        // A default port is left out and any other port is kept; a value that is not an absolute
        // URL is returned with trailing slashes removed.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
        return url.TrimEnd('/');
    }

    // ------------------------------------------------------------------
    // Weboberfläche (SPA-Aufruf + Vorschau)
    // ------------------------------------------------------------------

    private static void MapWebmailLaunch(IEndpointRouteBuilder app)
    {
        // These routes authenticate the signed-in web user through HttpAuthHelper, not through a
        // WOPI token, and they issue the tokens that the protocol routes later accept.
        var group = app.MapGroup("/api/mail/wopi");

        // Status-Abfrage für die SPA (kein Admin-Recht nötig).
        group.MapGet("/status", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WopiHostService wopi,
            CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();

            var settings = wopi.Settings;
            // "Ready" needs both Enabled and a non-blank client URL; when not ready, editing and
            // attachment flags report false and the extension list is empty, whatever is stored.
            var ready = settings.Enabled && !string.IsNullOrWhiteSpace(settings.WopiClientUrl);
            var providerKey = settings.Provider.ToString();
            var providerLabel = WopiHostService.ProviderLabel(settings.Provider);
            var settingsAllowEditing = ready && settings.AllowEditing;
            var settingsAllowMailAttachments = ready && settings.AllowMailAttachments;
            // A null configured list means the built-in default extensions apply.
            var extensions = ready ? (settings.AllowedExtensions ?? WopiHostService.DefaultAllowedExtensions) : Array.Empty<string>();

            return Results.Ok(new
            {
                enabled = ready,
                provider = providerKey,
                providerLabel,
                allowEditing = settingsAllowEditing,
                allowMailAttachments = settingsAllowMailAttachments,
                allowedExtensions = extensions
            });
        });

        // Office-Sitzung für eine Datei aus dem Dateibereich starten (Bearbeiten/Vorschau).
        group.MapPost("/session/file", async (
            WopiFileSessionRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            FileStorageService files,
            WopiHostService wopi,
            CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();

            var settings = wopi.Settings;
            // Without a client URL no launch URL can be resolved, so this case is reported as 503
            // just like a disabled integration.
            if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.WopiClientUrl))
                return Results.Json(new { Error = "WOPI_DISABLED", Message = "WOPI Office ist auf diesem Server nicht aktiviert." },
                    statusCode: StatusCodes.Status503ServiceUnavailable);

            if (req.SpaceId == Guid.Empty || string.IsNullOrWhiteSpace(req.Path))
                return Results.BadRequest(new { Error = "INVALID_REQUEST", Message = "SpaceId und Pfad sind erforderlich." });

            FileNode? node;
            FileRights rights;
            try
            {
                // The node and its rights are resolved with the user's own session identity; the
                // WOPI token issued below inherits nothing that this check did not grant.
                node = await files.GetNodeAsync(actor, req.SpaceId, req.Path, ct);
                if (node is null) return Results.NotFound(new { Error = "NOT_FOUND", Message = "Die Datei wurde nicht gefunden." });
                if (node.IsFolder) return Results.BadRequest(new { Error = "IS_FOLDER", Message = "Ordner können nicht im Office-Editor geöffnet werden." });

                rights = await files.GetRightsAsync(actor, req.SpaceId, node.Path, ct);
            }
            catch (FileStorageException ex)
            {
                return Results.Json(new { Error = ex.Code.ToString(), Message = ex.Message },
                    statusCode: WebDavFileEndpoints.StatusOf(ex.Code));
            }

            if (!rights.HasFlag(FileRights.Read))
                return Results.Json(new { Error = "FORBIDDEN", Message = "Kein Lesezugriff auf diese Datei." },
                    statusCode: StatusCodes.Status403Forbidden);

            // The extension allowlist is checked against the stored node name, not against the
            // request path.
            if (!wopi.IsExtensionAllowed(node.Name))
                return Results.BadRequest(new
                {
                    Error = "UNSUPPORTED_EXTENSION",
                    Message = $"Das Dateiformat von '{node.Name}' ist nicht für WOPI Office freigegeben."
                });

            // Any Mode other than "view" (case-insensitive), including null or empty, is treated
            // as an edit request.
            var editMode = !string.Equals(req.Mode, "view", StringComparison.OrdinalIgnoreCase);
            // Edit is granted only if it was requested, editing is enabled and the node grants
            // Write; otherwise the session is opened for viewing.
            var canWrite = editMode && settings.AllowEditing && rights.HasFlag(FileRights.Write);

            // The file id comes from the resolved node path, so an equivalent spelling of the path
            // in the request maps to the same id and lock key.
            var fileId = WopiHostService.ComputeFileId(req.SpaceId, node.Path);
            var publicHost = wopi.ResolvePublicWopiHostUrl(http);
            var publicWopiServerUrl = publicHost + "/wopi/files/" + Uri.EscapeDataString(fileId);

            WopiResolvedAction? resolvedEdit;
            try
            {
                // Discovery is asked for an "edit" or "view" action for this file name. Any
                // failure other than cancellation is reported as 502 together with the exception
                // message.
                resolvedEdit = await wopi.ResolveActionUrlAsync(node.Name, canWrite ? "edit" : "view", publicWopiServerUrl, req.Lang, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Results.Json(new
                {
                    Error = "WOPI_DISCOVERY_ERROR",
                    Message = $"Der WOPI-Office-Server konnte nicht erreicht werden: {ex.Message}"
                }, statusCode: StatusCodes.Status502BadGateway);
            }

            // A null action means the office server offers no matching action for this extension.
            if (resolvedEdit is null)
                return Results.BadRequest(new
                {
                    Error = "WOPI_UNSUPPORTED_FORMAT",
                    Message = $"Der WOPI-Server unterstützt das Format '{Path.GetExtension(node.Name)}' nicht."
                });

            // Bietet die gefundene Aktion keine Bearbeitung, wird nur lesend geöffnet.
            if (!resolvedEdit.IsEditCapable) canWrite = false;

            // canWrite is baked into the token here, after being lowered when the discovered
            // action cannot edit; CheckFileInfo later ANDs it with live settings and rights.
            var displayName = SharingService.DisplayNameOf(actor);
            var (accessToken, expiresAt) = await wopi.IssueAccessTokenAsync(new WopiAccessTokenPayload
            {
                FileId = fileId,
                FileKind = "file",
                SpaceId = req.SpaceId,
                Path = node.Path,
                UserId = actor.Id,
                UserEmail = actor.Name,
                DisplayName = displayName,
                CanWrite = canWrite
            }, ct);

            // accessTokenTtl is the absolute expiry as Unix milliseconds, not a duration.
            return Results.Ok(new
            {
                launchUrl = resolvedEdit.LaunchUrl,
                accessToken,
                accessTokenTtl = expiresAt.ToUnixTimeMilliseconds(),
                fileId,
                name = node.Name,
                canWrite,
                mode = canWrite ? "edit" : "view",
                provider = settings.Provider.ToString(),
                providerLabel = WopiHostService.ProviderLabel(settings.Provider),
                spaceId = req.SpaceId,
                path = node.Path
            });
        });

        // E-Mail-Anhang starten (Read-Only, benötigt E-Mail-Leserecht).
        group.MapPost("/session/attachment", async (
            WopiAttachmentSessionRequestDto req,
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            FileStorageService files,
            WopiHostService wopi,
            CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();

            var settings = wopi.Settings;
            if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.WopiClientUrl))
                return Results.Json(new { Error = "WOPI_DISABLED", Message = "WOPI Office ist auf diesem Server nicht aktiviert." },
                    statusCode: StatusCodes.Status503ServiceUnavailable);

            // Attachment sessions need the separate AllowMailAttachments switch in addition to the
            // general readiness check.
            if (!settings.AllowMailAttachments)
                return Results.Json(new { Error = "WOPI_ATTACHMENTS_DISABLED", Message = "Die Office-Vorschau für E-Mail-Anhänge ist deaktiviert." },
                    statusCode: StatusCodes.Status403Forbidden);

            // Only the lower bound of PartIndex is checked here; an index beyond the message's
            // attachments is rejected as 404 inside LoadAttachmentAsync.
            if (req.MessageId == Guid.Empty || req.PartIndex < 0)
                return Results.BadRequest(new { Error = "INVALID_REQUEST", Message = "MessageId und PartIndex sind erforderlich." });

            // Mailbox read access is verified against the message owner before any bytes are
            // decoded.
            var (att, error) = await LoadAttachmentAsync(http, actor, req.MessageId, req.PartIndex, store, blobStore, sharing, ct);
            if (error is not null || att is null) return error!;

            var fileName = !string.IsNullOrWhiteSpace(att.FileName) ? att.FileName : SanitizeAttachmentFileName(req.FileName, req.PartIndex);
            // The allowlist applies to the attachment's own file name, so a disallowed type is
            // refused before anything is saved.
            if (!wopi.IsExtensionAllowed(fileName))
                return Results.BadRequest(new
                {
                    Error = "UNSUPPORTED_EXTENSION",
                    Message = $"Das Dateiformat von '{fileName}' ist nicht für WOPI Office freigegeben."
                });

            var displayName = SharingService.DisplayNameOf(actor);

            // SaveToFiles copies the attachment into the personal space and opens that copy as an
            // ordinary file session, which can be editable; the attachment itself stays untouched.
            if (req.SaveToFiles)
            {
                FileSpace personalSpace;
                FileNode savedNode;
                try
                {
                    personalSpace = await files.GetPersonalSpaceAsync(actor, ct);
                    var ctx = new FileRequestContext(actor, "WOPI", ClientIp: http.Connection.RemoteIpAddress?.ToString());
                    var targetFolder = SavedAttachmentsFolder;
                    try
                    {
                        // If the attachments folder is missing it is created. If a non-folder
                        // occupies the name, or the lookup throws a storage error, the copy goes
                        // to the root folder instead.
                        var folderNode = await files.GetNodeAsync(actor, personalSpace.Id, targetFolder, ct);
                        if (folderNode is null) await files.CreateFolderAsync(ctx, personalSpace.Id, targetFolder, ct);
                        else if (!folderNode.IsFolder) targetFolder = "/";
                    }
                    catch (FileStorageException) { targetFolder = "/"; }

                    var safeName = SanitizeForFileStorage(fileName, req.PartIndex);
                    FileNode? created = null;
                    // The same 50-attempt numbering as PutRelative. Each attempt wraps the byte
                    // array in a new read-only stream, so no rewind is needed. Storage errors
                    // other than Conflict or Locked leave the loop and reach the outer catch.
                    for (var attempt = 1; attempt <= 50; attempt++)
                    {
                        var candidate = attempt == 1 ? safeName : FilePaths.NumberedName(safeName, attempt);
                        var candidatePath = FilePaths.Combine(targetFolder, candidate);
                        using var ms = new MemoryStream(att.Bytes, writable: false);
                        try
                        {
                            var (createdNode, _) = await files.PutAsync(ctx, personalSpace.Id, candidatePath,
                                ms, new FilePutOptions(att.ContentType, IfNoneMatchAny: true,
                                    DeclaredLength: att.Bytes.Length), ct);
                            created = createdNode;
                            break;
                        }
                        catch (FileStorageException ex) when (ex.Code is FileErrorCode.Conflict or FileErrorCode.Locked)
                        {
                            continue;
                        }
                    }
                    // All 50 names were taken; nothing was written.
                    if (created is null)
                        return Results.Json(new { Error = "NAME_CONFLICT", Message = "Es konnte kein freier Dateiname in den Dateien gefunden werden." },
                            statusCode: StatusCodes.Status409Conflict);
                    savedNode = created;
                }
                catch (FileStorageException ex)
                {
                    return Results.Json(new { Error = ex.Code.ToString(), Message = ex.Message },
                        statusCode: WebDavFileEndpoints.StatusOf(ex.Code));
                }

                // The saved copy gets a normal file id and file-kind token, so the protocol routes
                // treat it like any other stored file.
                var savedFileId = WopiHostService.ComputeFileId(personalSpace.Id, savedNode.Path);
                var publicHost = wopi.ResolvePublicWopiHostUrl(http);
                var savedPublicServerUrl = publicHost + "/wopi/files/" + Uri.EscapeDataString(savedFileId);

                // Write access for the copy starts from AllowEditing alone, without a rights query
                // on the new node; it is lowered only if the discovered action cannot edit.
                var canWrite = settings.AllowEditing;
                WopiResolvedAction? resolvedEdit;
                try
                {
                    // Geöffnet wird die gespeicherte Kopie in den Dateien; der Anhang
                    // selbst bleibt schreibgeschützt.
                    resolvedEdit = await wopi.ResolveActionUrlAsync(savedNode.Name, canWrite ? "edit" : "view", savedPublicServerUrl, req.Lang, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return Results.Json(new
                    {
                        Error = "WOPI_DISCOVERY_ERROR",
                        Message = $"Der WOPI-Office-Server konnte nicht erreicht werden: {ex.Message}"
                    }, statusCode: StatusCodes.Status502BadGateway);
                }

                if (resolvedEdit is null)
                    return Results.BadRequest(new { Error = "WOPI_UNSUPPORTED_FORMAT", Message = $"Der WOPI-Server unterstützt das Format '{Path.GetExtension(savedNode.Name)}' nicht." });

                if (!resolvedEdit.IsEditCapable) canWrite = false;

                var (savedAccessToken, savedExpiresAt) = await wopi.IssueAccessTokenAsync(new WopiAccessTokenPayload
                {
                    FileId = savedFileId,
                    FileKind = "file",
                    SpaceId = personalSpace.Id,
                    Path = savedNode.Path,
                    UserId = actor.Id,
                    UserEmail = actor.Name,
                    DisplayName = displayName,
                    CanWrite = canWrite
                }, ct);

                // The response says savedToFiles and includes the copy's space and path, so the
                // caller can locate the new file.
                return Results.Ok(new
                {
                    launchUrl = resolvedEdit.LaunchUrl,
                    accessToken = savedAccessToken,
                    accessTokenTtl = savedExpiresAt.ToUnixTimeMilliseconds(),
                    fileId = savedFileId,
                    name = savedNode.Name,
                    canWrite,
                    mode = canWrite ? "edit" : "view",
                    provider = settings.Provider.ToString(),
                    providerLabel = WopiHostService.ProviderLabel(settings.Provider),
                    savedToFiles = true,
                    spaceId = personalSpace.Id,
                    path = savedNode.Path
                });
            }

            // Attachment ids are computed from message id and part index, so they are distinct
            // from file ids and the token's FileKind decides which branch the protocol routes
            // take.
            var attFileId = WopiHostService.ComputeAttachmentFileId(req.MessageId, req.PartIndex);
            var attPublicHost = wopi.ResolvePublicWopiHostUrl(http);
            var attPublicServerUrl = attPublicHost + "/wopi/files/" + Uri.EscapeDataString(attFileId);

            WopiResolvedAction? resolvedView;
            try
            {
                // Attachments are always resolved with the "view" action, whatever the settings
                // allow.
                resolvedView = await wopi.ResolveActionUrlAsync(fileName, "view", attPublicServerUrl, req.Lang, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Results.Json(new
                {
                    Error = "WOPI_DISCOVERY_ERROR",
                    Message = $"Der WOPI-Office-Server konnte nicht erreicht werden: {ex.Message}"
                }, statusCode: StatusCodes.Status502BadGateway);
            }

            if (resolvedView is null)
                return Results.BadRequest(new { Error = "WOPI_UNSUPPORTED_FORMAT", Message = $"Der WOPI-Server unterstützt das Format '{Path.GetExtension(fileName)}' nicht." });

            // The attachment token carries no SpaceId or Path and has CanWrite fixed to false; the
            // protocol routes rely on FileKind "attachment" to read MessageId and
            // AttachmentPartIndex instead.
            var (attAccessToken, attExpiresAt) = await wopi.IssueAccessTokenAsync(new WopiAccessTokenPayload
            {
                FileId = attFileId,
                FileKind = "attachment",
                MessageId = req.MessageId,
                AttachmentPartIndex = req.PartIndex,
                UserId = actor.Id,
                UserEmail = actor.Name,
                DisplayName = displayName,
                CanWrite = false
            }, ct);

            return Results.Ok(new
            {
                launchUrl = resolvedView.LaunchUrl,
                accessToken = attAccessToken,
                accessTokenTtl = attExpiresAt.ToUnixTimeMilliseconds(),
                fileId = attFileId,
                name = fileName,
                // Mail-Anhänge werden immer nur lesend geöffnet.
                canWrite = false,
                mode = "view",
                provider = settings.Provider.ToString(),
                providerLabel = WopiHostService.ProviderLabel(settings.Provider),
                savedToFiles = false,
                messageId = req.MessageId,
                partIndex = req.PartIndex
            });
        });
    }

    /// <summary>
    /// Liefert Meta, Bytes und Version eines E-Mail-Anhangs — Anhang per Teil-Index.
    /// Autorisierung gegen den E-Mail-Eigentümer (owner-only oder geteiltes Lese-Recht).
    /// </summary>
    private static async Task<(LoadedAttachment? Att, IResult? Error)> LoadAttachmentAsync(
        HttpContext http, Principal actor, Guid messageId, int partIndex,
        IMailStore store, IBlobStore blobStore, SharingService sharing, CancellationToken ct)
    {
        // Each call loads the message metadata, checks access, opens the raw message blob by its
        // hash, parses it and decodes one part; nothing is cached between calls.
        var meta = await store.GetMessageByIdAsync(messageId, ct);
        if (meta is null)
            return (null, Results.NotFound(new { Error = "NOT_FOUND", Message = "Die Nachricht wurde nicht gefunden." }));

        // A non-null denial from the guard is returned unchanged, so the caller sees whatever
        // status the guard chose.
        var denial = await MailboxAccessGuard.DenyAsync(sharing, store, actor, meta.PrincipalId,
            meta.MailboxId, SharePermissions.Read, ct);
        if (denial is not null)
            return (null, denial);

        // The blob stream stays open until the method returns, including the decoding below.
        await using var bodyStream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
        if (bodyStream is null)
            return (null, Results.NotFound(new { Error = "NOT_FOUND", Message = "Der Nachrichteninhalt wurde nicht gefunden." }));

        // The whole MIME message is parsed into memory with MimeKit.
        var message = await MimeMessage.LoadAsync(bodyStream, ct);

        // Geschützte Nachrichten vor dem Auslesen der Anhänge entschlüsseln.
        await MailCryptoReadHook.UnwrapAsync(http, actor, meta, message, ct, ownerObservedPostSend: true);

        // partIndex counts entries of message.Attachments after unwrapping. An out-of-range index,
        // an entry that is not a MimePart (for example an attached message) or a part without
        // content all give 404.
        var attachments = message.Attachments.ToList();
        if (partIndex < 0 || partIndex >= attachments.Count
            || attachments[partIndex] is not MimePart part || part.Content is null)
            return (null, Results.NotFound(new { Error = "ATTACHMENT_NOT_FOUND", Message = "Der E-Mail-Anhang wurde nicht gefunden." }));

        using var ms = new MemoryStream();
        // Decoding removes the transfer encoding, so the stored bytes are the real file content;
        // the whole attachment is held in memory.
        await part.Content.DecodeToAsync(ms, ct);
        var bytes = ms.ToArray();
        // The name comes from Content-Disposition, then the Content-Type name parameter, then
        // "attachment-{index}.bin"; the result is sanitized in the next step.
        var fileName = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? $"attachment-{partIndex}.bin";
        var sanitized = SanitizeAttachmentFileName(fileName, partIndex);
        // A blank MIME type falls back to application/octet-stream; the type is used only when the
        // attachment is copied into file storage.
        var contentType = string.IsNullOrWhiteSpace(part.ContentType?.MimeType) ? "application/octet-stream" : part.ContentType.MimeType;
        // The version is the first 32 lowercase hex characters of the SHA-256 of the decoded
        // bytes, so identical content always reports the same version.
        var version = Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 32).ToLowerInvariant();

        // Ownership and modification time come from the message: its principal and its internal
        // date.
        return (new LoadedAttachment(sanitized, contentType, bytes, version, meta.PrincipalId, meta.InternalDateUtc), null);
    }

    /// <summary>
    /// The decoded attachment as loaded for one request: name, type, bytes, content-hash version,
    /// owning principal and message date.
    /// </summary>
    private sealed record LoadedAttachment(
        string FileName, string ContentType, byte[] Bytes, string Version,
        Guid OwnerPrincipalId, DateTimeOffset LastModifiedUtc);

    /// <summary>
    /// Backslashes are turned into slashes and only the last path segment is kept, trimmed.
    /// "C:\\Users\\x\\Report.docx" gives "Report.docx", while a blank name or one ending in a
    /// separator gives the fallback, for example "attachment-3.bin" for index 3.
    /// </summary>
    private static string SanitizeAttachmentFileName(string? raw, int partIndex)
    {
        var fallback = $"attachment-{partIndex}.bin";
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var baseName = Path.GetFileName(raw.Replace('\\', '/')).Trim();
        return string.IsNullOrWhiteSpace(baseName) ? fallback : baseName;
    }

    // ------------------------------------------------------------------
    // Admin-Verwaltung (/api/admin/wopi)
    // ------------------------------------------------------------------

    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        // Reading the settings requires the ComplianceAuditor role; changing them and testing
        // discovery require ServerAdmin.
        var group = app.MapGroup("/api/admin/wopi");

        group.MapGet("/settings", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WopiHostService wopi,
            CancellationToken ct) =>
        {
            var (_, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (deny is not null) return deny;
            return Results.Ok(AdminSettingsPayload(wopi));
        });

        group.MapPut("/settings", async (
            UpdateWopiSettingsDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WopiHostService wopi,
            CancellationToken ct) =>
        {
            var (_, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            try
            {
                // The service validates the update; an ArgumentException becomes 400
                // INVALID_SETTINGS, and on success the payload is built from the updated Settings.
                await wopi.UpdateSettingsAsync(req, ct);
                return Results.Ok(AdminSettingsPayload(wopi));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { Error = "INVALID_SETTINGS", Message = ex.Message });
            }
        });

        group.MapPost("/test-discovery", async (
            WopiTestDiscoveryRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WopiHostService wopi,
            CancellationToken ct) =>
        {
            var (_, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            // The request body may be null; its URL and TLS flag are then passed on as null.
            var result = await wopi.TestDiscoveryAsync(req?.WopiClientUrl, req?.SkipTlsVerify, ct);
            // The discovery result is reshaped into camelCase anonymous objects, with each app
            // reduced to its name, extensions and actions.
            return Results.Ok(new
            {
                ok = result.Ok,
                message = result.Message,
                discoveryUrl = result.DiscoveryUrl,
                latencyMs = result.LatencyMs,
                detectedProvider = result.DetectedProvider,
                appCount = result.AppCount,
                actionCount = result.ActionCount,
                extensions = result.Extensions,
                apps = result.Apps.Select(a => new { name = a.AppName, extensions = a.Extensions, actions = a.Actions })
            });
        });
    }

    /// <summary>Admin-Einstellungs-Antwort inkl. der vom Nutzer einzutragenden CSP-Quelle.</summary>
    private static object AdminSettingsPayload(WopiHostService wopi)
    {
        // The admin view shows the effective extension list (defaults when none is configured),
        // the default list separately, and the origin to add to the site's content security
        // policy.
        var s = wopi.Settings;
        return new
        {
            settings = new
            {
                enabled = s.Enabled,
                provider = s.Provider.ToString(),
                wopiClientUrl = s.WopiClientUrl,
                publicWopiHostUrl = s.PublicWopiHostUrl,
                allowEditing = s.AllowEditing,
                allowMailAttachments = s.AllowMailAttachments,
                allowedExtensions = s.AllowedExtensions ?? WopiHostService.DefaultAllowedExtensions,
                tokenTtlMinutes = s.TokenTtlMinutes,
                discoveryCacheMinutes = s.DiscoveryCacheMinutes,
                skipTlsVerify = s.SkipTlsVerify
            },
            defaultAllowedExtensions = WopiHostService.DefaultAllowedExtensions,
            cspSource = wopi.GetCspOrigin()
        };
    }
}
