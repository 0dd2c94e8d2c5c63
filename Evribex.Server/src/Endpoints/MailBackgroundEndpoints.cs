/*
 * Serves one background image per account over HTTP: POST uploads it, GET /image returns it and
 * DELETE removes it. All three handlers first resolve the signed-in principal and reply 401
 * without one, then work on the same file pair in the data directory's backgrounds folder: the
 * image bytes and a ".type" sidecar holding its content type. Upload checks size and file
 * signature, writes through a temporary file, then records the matched type, which GET later reads
 * back to set Content-Type.
 */
using Evribex.Core.Abstractions;
using Evribex.Server.Auth;
using Evribex.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

/// <summary>
/// A custom background image: one image per account, stored in the
/// "backgrounds" folder of the data directory and reached under
/// <c>/api/mail/settings/background</c>.
/// </summary>
public static class MailBackgroundEndpoints
{
    /// <summary>4 MB.</summary>
    public const long MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The magic bytes we accept — JPEG, PNG, WebP. Checked by signature,
    /// never by the declared type: this file is returned and rendered.
    /// </summary>
    private static readonly Dictionary<string, (byte[] Magic, int Offset)[]> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = new[] { (new byte[] { 0xFF, 0xD8, 0xFF }, 0) },
        ["image/png"] = new[] { (new byte[] { 0x89, 0x50, 0x4E, 0x47 }, 0) },
        ["image/webp"] = new[] { (new byte[] { 0x52, 0x49, 0x46, 0x46 }, 0), (new byte[] { 0x57, 0x45, 0x42, 0x50 }, 8) },
    };

    /// <summary>
    /// Shared by all handlers; upload creates it on demand, so it may not exist yet.
    /// </summary>
    private static string Dir(IOptions<StorageOptions> storage)
        => Path.Combine(storage.Value.DataDirectory, "backgrounds");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each account maps to one fixed file
    /// name; the ".type" sidecar name is built by appending to this path.
    /// </summary>
    private static string PathOf(IOptions<StorageOptions> storage, Guid principalId)
        => Path.Combine(Dir(storage), principalId.ToString("N") + ".img");

    public static void MapMailBackgroundEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mail/settings/background");

        group.MapPost("", async (HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            IOptions<StorageOptions> storage, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            // ReadFormAsync throws on a non-form body, so such requests get NO_FILE here instead.
            if (!http.Request.HasFormContentType)
                return Results.BadRequest(new { Error = "NO_FILE", Message = "Please choose an image." });

            var form = await http.Request.ReadFormAsync(ct);
            // Only the first uploaded file is used; any further files are ignored.
            var file = form.Files.FirstOrDefault();
            if (file is null || file.Length == 0)
                return Results.BadRequest(new { Error = "NO_FILE", Message = "Please choose an image." });
            // The limit is 4 × 1024 × 1024 = 4,194,304 bytes and is checked before the file is
            // copied into memory.
            if (file.Length > MaxBytes)
                return Results.BadRequest(new { Error = "TOO_LARGE", Message = "The image may be at most 4 MB." });

            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                await file.CopyToAsync(ms, ct);
                bytes = ms.ToArray();
            }
            // A format matches only when every signature in its list is present; WebP has two, at
            // offsets 0 and 8, so a file shorter than 12 bytes can never match it. With no match,
            // FirstOrDefault yields a default pair whose Key is null.
            var type = Formats.FirstOrDefault(f => f.Value.All(m =>
                    bytes.Length >= m.Offset + m.Magic.Length
                    && bytes.AsSpan(m.Offset, m.Magic.Length).SequenceEqual(m.Magic)))
                .Key;
            if (type is null)
                return Results.BadRequest(new { Error = "BAD_TYPE", Message = "Only JPEG, PNG or WebP images." });

            Directory.CreateDirectory(Dir(storage));
            var path = PathOf(storage, principal.Id);
            // Never a partly written file under the real name.
            var tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            // Replaces any earlier image for the account in one rename.
            File.Move(tmp, path, overwrite: true);
            // Stores the type found by signature, not the type the client declared.
            await File.WriteAllTextAsync(path + ".type", type, ct);

            // Returns the new file's last-write time as ticks, so each upload reports its own
            // value.
            return Results.Ok(new { ok = true, updated = File.GetLastWriteTimeUtc(path).Ticks });
        }).DisableAntiforgery();

        group.MapGet("/image", async (HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            IOptions<StorageOptions> storage, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            var path = PathOf(storage, principal.Id);
            if (!File.Exists(path))
                return Results.NotFound();

            // With no sidecar the image is served as JPEG.
            var type = File.Exists(path + ".type") ? (await File.ReadAllTextAsync(path + ".type", ct)).Trim() : "image/jpeg";
            // Any sidecar text that is not one of the accepted formats, compared
            // case-insensitively, is sent as a generic binary type.
            if (!Formats.ContainsKey(type)) type = "application/octet-stream";
            // Lets only the user's own browser cache the image, for 86,400 seconds (one day).
            http.Response.Headers.CacheControl = "private, max-age=86400";
            http.Response.Headers["X-Content-Type-Options"] = "nosniff";
            var bytes = await File.ReadAllBytesAsync(path, ct);
            return Results.File(bytes, type);
        });

        group.MapDelete("", async (HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            IOptions<StorageOptions> storage, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            var path = PathOf(storage, principal.Id);
            // Missing files are skipped, so deleting with nothing stored still answers Ok.
            foreach (var p in new[] { path, path + ".type" })
                if (File.Exists(p))
                    File.Delete(p);
            return Results.Ok(new { ok = true });
        });
    }
}
