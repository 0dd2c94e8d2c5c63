/*
 * Exposes two route groups. The admin cluster DAG routes each run a ServerAdmin check first and
 * then hand the work to ClusterDagService. The internal peer blob routes use no user session; each
 * is gated only by an HMAC over the method, a canonical path and the blob hash. Hashes from the
 * route are trimmed and lower-cased before that check, so signer and verifier agree on one
 * canonical string. Blob reads and writes go to a PeerReplicatedBlobStore when one can be
 * resolved, otherwise to the plain IBlobStore, in which case a PUT is hash-checked through a temp
 * file. Shared helpers parse retention headers, read optional JSON bodies and build download file
 * names.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text;
using System.Buffers;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Blobs;
using Microsoft.AspNetCore.Http.Features;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Owner-wide cluster DAG control plane (admin)
/// plus internal peer blob replication sync (HMAC-authenticated).
/// </summary>
public static class ClusterDagEndpoints
{
    /// <summary>
    /// 120 MiB, which is 125,829,120 bytes. It is applied only to peer PUT uploads, and only when
    /// the server's request-body-size feature is still writable.
    /// </summary>
    private const long MaxPeerBlobUploadBytes = 120L * 1024 * 1024;

    /// <summary>Maps the admin cluster DAG endpoints and the internal peer blob endpoints.</summary>
    public static void MapClusterDagEndpoints(this IEndpointRouteBuilder app)
    {
        MapAdminDagEndpoints(app);
        MapInternalPeerBlobEndpoints(app);
    }

    private static void MapAdminDagEndpoints(IEndpointRouteBuilder app)
    {
        // Every route here repeats the admin check itself and returns its error result as is. The
        // group adds no authorization of its own.
        var group = app.MapGroup("/api/admin/cluster-dag");

        group.MapGet("/topology", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            // RequireAdminAsync yields an admin and an error result. A non-null error is already
            // the full response, so the handler returns it unchanged.
            var (_, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            var topo = await dag.GetTopologyAsync(ct).ConfigureAwait(false);
            return Results.Ok(topo);
        });

        group.MapPost("/nodes/{nodeId}/drain", async (
            string nodeId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            // The route value is unescaped once more and then trimmed before the 1 to 128
            // character bound is checked. For example, an id of only spaces trims to empty and
            // gets a 400.
            var targetNode = Uri.UnescapeDataString(nodeId ?? string.Empty).Trim();
            if (targetNode.Length == 0 || targetNode.Length > 128)
                return Results.BadRequest(new { error = "INVALID_NODE_ID", message = "A valid nodeId is required." });

            // The body is optional. It comes back null when it is empty, not JSON or malformed, so
            // Reason and TimeoutSeconds reach the service as null and the service picks its
            // defaults.
            var body = await TryReadOptionalJsonAsync<NodeDrainRequestDto>(http, ct).ConfigureAwait(false);
            var result = await dag.StartDrainAsync(
                targetNode,
                body?.Reason,
                admin.Name,
                http.Connection.RemoteIpAddress,
                body?.TimeoutSeconds,
                ct).ConfigureAwait(false);

            return Results.Ok(result);
        });

        group.MapPost("/nodes/{nodeId}/resume", async (
            string nodeId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            var targetNode = Uri.UnescapeDataString(nodeId ?? string.Empty).Trim();
            if (targetNode.Length == 0 || targetNode.Length > 128)
                return Results.BadRequest(new { error = "INVALID_NODE_ID", message = "A valid nodeId is required." });

            // Resume reads no body. Only the node, the acting admin name and the caller IP are
            // passed on.
            var result = await dag.ResumeNodeAsync(targetNode, admin.Name, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            return Results.Ok(result);
        });

        group.MapPost("/failover-drill", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            // A null body is passed straight to RunFailoverDrillAsync, which must accept it.
            var body = await TryReadOptionalJsonAsync<FailoverDrillRequestDto>(http, ct).ConfigureAwait(false);
            var drill = await dag.RunFailoverDrillAsync(body, admin.Name, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            // The response carries both the drill object and its markdown dossier, rendered from
            // the same drill value.
            return Results.Ok(new { drill, dossierMarkdown = ClusterDagService.RenderFailoverDrillDossierMarkdown(drill) });
        });

        group.MapGet("/drills", async (
            int? limit,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (_, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;
            // An omitted limit becomes 25. The value is passed through without bounds, so any
            // range checking is left to ListDrills.
            return Results.Ok(new { items = dag.ListDrills(limit ?? 25) });
        });

        group.MapGet("/drills/{id}/dossier", async (
            string id,
            string? format,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (_, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            // The id is unescaped and trimmed. Unlike the node routes, it has no length bound
            // before the lookup.
            var drillId = Uri.UnescapeDataString(id ?? string.Empty).Trim();
            var drill = dag.GetDrill(drillId);
            if (drill is null)
                return Results.NotFound(new { error = "DRILL_NOT_FOUND", message = $"Failover drill '{drillId}' was not found." });

            // The file name is built from drill.Id, keeping only ASCII letters, digits, '-' and
            // '_'. Quotes, slashes and spaces therefore never reach the download name.
            var safe = SanitizeFileToken(drill.Id);
            http.Response.Headers.XContentTypeOptions = "nosniff";
            // format=json, in any case and with surrounding spaces ignored, returns JSON. Any
            // other value, or none, returns markdown.
            if (string.Equals(format?.Trim(), "json", StringComparison.OrdinalIgnoreCase))
            {
                // JsonWeb gives camelCase, indented output with relaxed escaping, so the JSON
                // download matches the API's naming.
                var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(drill, JsonWeb);
                return Results.File(jsonBytes, "application/json; charset=utf-8", $"evribex-failover-drill-{safe}.json");
            }

            var markdown = ClusterDagService.RenderFailoverDrillDossierMarkdown(drill);
            var bytes = System.Text.Encoding.UTF8.GetBytes(markdown);
            return Results.File(bytes, "text/markdown; charset=utf-8", $"evribex-failover-drill-{safe}.md");
        });

        group.MapGet("/peer-blobs/status", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (_, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            return Results.Ok(dag.GetPeerBlobStatus());
        });

        group.MapPost("/peer-blobs/reconcile", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            // The admin name and remote IP go along so the service can attribute the reconcile
            // run.
            var result = await dag.ReconcilePeerBlobsAsync(admin.Name, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            return Results.Ok(result);
        });

        group.MapGet("/kmu-setup", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ClusterDagService dag,
            CancellationToken ct) =>
        {
            var (_, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (err is not null) return err;

            var guide = await dag.GetKmuGuidedSetupAsync(ct).ConfigureAwait(false);
            return Results.Ok(guide);
        });
    }

    private static void MapInternalPeerBlobEndpoints(IEndpointRouteBuilder app)
    {
        // These routes skip RequireAdminAsync. VerifyPeerHmac is their only gate, and it runs
        // first in each handler.
        var group = app.MapGroup("/api/cluster/internal/blobs");

        group.MapGet("/manifest", (
            HttpContext http,
            IClusterCoordinator cluster,
            Evribex.Core.Abstractions.IBlobStore blobStore,
            Microsoft.Extensions.Options.IOptions<ClusterOptions> clusterOpts,
            Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions> storageOpts) =>
        {
            // The manifest has no hash in its route, so "-" stands in for the hash field of the
            // signed data. A peer must sign with the same dash.
            var authErr = VerifyPeerHmac(http, "GET", "/api/cluster/internal/blobs/manifest", "-", clusterOpts.Value, cluster);
            if (authErr is not null) return authErr;

            // The listing is capped at 100,000 hashes either way. When no peer store resolves, the
            // hashes are enumerated straight from the data directory, and Count reports the
            // returned list, not necessarily every stored blob.
            var peerStore = ResolvePeerBlobStore(http, blobStore);
            var hashes = peerStore is not null
                ? peerStore.ListLocalBlobHashes(100_000)
                : PeerBlobAuth.EnumerateLocalBlobHashes(storageOpts.Value.DataDirectory, 100_000);

            return Results.Ok(new Evribex.Storage.Blobs.PeerBlobManifestDto(
                cluster.NodeId,
                hashes.Count,
                hashes));
        });

        group.MapMethods("/{sha256}", ["HEAD"], async (
            string sha256,
            HttpContext http,
            IClusterCoordinator cluster,
            Evribex.Core.Abstractions.IBlobStore blobStore,
            Microsoft.Extensions.Options.IOptions<ClusterOptions> clusterOpts,
            CancellationToken ct) =>
        {
            // Normalizing before the HMAC check means the signature covers the lower-case form.
            // For example, " ABC…" is checked as "abc…", so the peer must sign the lower-case
            // path.
            var normalized = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
            var canonical = $"/api/cluster/internal/blobs/{normalized}";
            // The signature is verified before the hash format, so an unsigned request with a
            // malformed hash gets 401, not 400.
            var authErr = VerifyPeerHmac(http, "HEAD", canonical, normalized, clusterOpts.Value, cluster);
            if (authErr is not null) return authErr;

            if (!PeerBlobAuth.IsValidSha256Hex(normalized))
                return Results.BadRequest(new { error = "INVALID_SHA256", message = "SHA-256 key must be 64 hex characters." });

            var peerStore = ResolvePeerBlobStore(http, blobStore);
            // With a peer store, the LocalDirect method answers for this node's own copy.
            // Otherwise the generic store's ExistsAsync is asked.
            var exists = peerStore is not null
                ? await peerStore.ExistsLocalDirectAsync(normalized, ct).ConfigureAwait(false)
                : await blobStore.ExistsAsync(normalized, ct).ConfigureAwait(false);
            // HEAD answers with an empty 200 or 404 and no body.
            return exists ? Results.Ok() : Results.NotFound();
        });

        group.MapGet("/{sha256}", async (
            string sha256,
            HttpContext http,
            IClusterCoordinator cluster,
            Evribex.Core.Abstractions.IBlobStore blobStore,
            Microsoft.Extensions.Options.IOptions<ClusterOptions> clusterOpts,
            CancellationToken ct) =>
        {
            var normalizedSha = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
            var canonical = $"/api/cluster/internal/blobs/{normalizedSha}";
            var authErr = VerifyPeerHmac(http, "GET", canonical, normalizedSha, clusterOpts.Value, cluster);
            if (authErr is not null) return authErr;

            if (!PeerBlobAuth.IsValidSha256Hex(normalizedSha))
                return Results.BadRequest(new { error = "INVALID_SHA256", message = "SHA-256 key must be 64 hex characters." });

            var peerStore = ResolvePeerBlobStore(http, blobStore);
            // A null stream means the blob is absent and becomes a 404. Results.Stream disposes
            // the stream after writing, and with range processing off the whole blob is always
            // sent.
            var stream = peerStore is not null
                ? await peerStore.OpenLocalReadDirectAsync(normalizedSha, ct).ConfigureAwait(false)
                : await blobStore.OpenReadAsync(normalizedSha, ct).ConfigureAwait(false);
            if (stream is null)
                return Results.NotFound(new { error = "BLOB_NOT_FOUND", message = normalizedSha });

            http.Response.Headers.XContentTypeOptions = "nosniff";
            // The normalized hash is echoed in a header so the fetching peer can compare it
            // against the key it asked for.
            http.Response.Headers["X-Evribex-Blob-Sha256"] = normalizedSha;
            return Results.Stream(stream, contentType: "application/octet-stream", enableRangeProcessing: false);
        });

        group.MapPut("/{sha256}", async (
            string sha256,
            HttpContext http,
            IClusterCoordinator cluster,
            Evribex.Core.Abstractions.IBlobStore blobStore,
            Microsoft.Extensions.Options.IOptions<ClusterOptions> clusterOpts,
            Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions> storageOpts,
            CancellationToken ct) =>
        {
            var normalizedSha = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
            var canonical = $"/api/cluster/internal/blobs/{normalizedSha}";
            var authErr = VerifyPeerHmac(http, "PUT", canonical, normalizedSha, clusterOpts.Value, cluster);
            if (authErr is not null) return authErr;

            if (!PeerBlobAuth.IsValidSha256Hex(normalizedSha))
                return Results.BadRequest(new { error = "INVALID_SHA256", message = "SHA-256 key must be 64 hex characters." });

            // The limit is set only when the feature exists and is not read-only. Once the body
            // has started being read the feature is read-only, and the server default stays in
            // force.
            var maxSize = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (maxSize is not null && !maxSize.IsReadOnly)
                maxSize.MaxRequestBodySize = MaxPeerBlobUploadBytes;

            // Retention headers are parsed before any bytes are read. Missing or unparseable
            // values fall back to no lock, no retain date and no legal hold.
            var request = ParseWriteRequestHeaders(http.Request.Headers);
            try
            {
                var peerStore = ResolvePeerBlobStore(http, blobStore);
                BlobDescriptor descriptor;
                if (peerStore is not null)
                {
                    // The peer store gets the expected hash and the raw body. This handler does no
                    // hashing of its own on this path.
                    descriptor = await peerStore.PutFromPeerAsync(
                        normalizedSha,
                        http.Request.Body,
                        request,
                        ct).ConfigureAwait(false);
                }
                else
                {
                    // Fallback: verify hash while copying to a temp file, then stream into the local blob store.
                    descriptor = await VerifyAndPutDirectAsync(
                        blobStore,
                        storageOpts.Value.DataDirectory,
                        normalizedSha,
                        http.Request.Body,
                        request,
                        ct).ConfigureAwait(false);
                }

                return Results.Ok(new
                {
                    stored = true,
                    sha256 = descriptor.Sha256Hex,
                    sizeRawBytes = descriptor.SizeRawBytes,
                    sizeStoredBytes = descriptor.SizeStoredBytes,
                });
            }
            catch (InvalidDataException ex)
            {
                // Only InvalidDataException becomes a 400 SHA256_MISMATCH, and
                // VerifyAndPutDirectAsync throws it on a hash mismatch. Any other exception
                // propagates to the host.
                return Results.BadRequest(new { error = "SHA256_MISMATCH", message = ex.Message });
            }
        });
    }

    /// <summary>Hash-verifying write path — used only when the peer store wrapper is not registered.</summary>
    private static async Task<BlobDescriptor> VerifyAndPutDirectAsync(
        Evribex.Core.Abstractions.IBlobStore blobStore,
        string dataDirectory,
        string expectedSha256Lower,
        Stream body,
        BlobWriteRequest request,
        CancellationToken ct)
    {
        // Temp files live under "tmp" in the data directory, which is created if missing.
        var tempRoot = Path.GetFullPath(Path.Combine(dataDirectory, "tmp"));
        Directory.CreateDirectory(tempRoot);
        // A fresh GUID name together with FileMode.CreateNew keeps concurrent uploads from sharing
        // a file. An existing file with that name makes the open throw instead of overwriting.
        var tempPath = Path.Combine(tempRoot, $"peer-direct-{Guid.NewGuid():N}.tmp");
        // A 64 KiB pooled buffer is used. It is returned in the finally block on every exit path.
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var temp = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true))
            {
                // Each chunk is hashed and written in the same order, so the digest covers exactly
                // the bytes on disk. A read of zero marks the end of the body.
                while (true)
                {
                    var read = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    hasher.AppendData(buffer.AsSpan(0, read));
                    await temp.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                // Flushing inside the using block means the file is complete and closed before it
                // is reopened for reading below.
                await temp.FlushAsync(ct).ConfigureAwait(false);
            }

            // A SHA-256 digest is 32 bytes, so it fits on the stack.
            Span<byte> hash = stackalloc byte[32];
            hasher.GetHashAndReset(hash);
            var computedHex = Convert.ToHexStringLower(hash);
            // The compare ignores case, though both sides are lower-case at this point. On a
            // mismatch nothing reaches the blob store.
            if (!string.Equals(computedHex, expectedSha256Lower, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Peer blob SHA-256 mismatch: expected '{expectedSha256Lower}', computed '{computedHex}'.");
            }

            // The store reads the verified temp copy, not the request body. This is why the body
            // had to be fully spooled first.
            await using var verified = new FileStream(
                tempPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                useAsync: true);
            // The descriptor comes from the store, so its sizes reflect what the store recorded,
            // not what the peer claimed.
            return await blobStore.PutAsync(verified, request, ct).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            try
            {
                // The temp file is deleted on success and on failure alike. Delete errors are
                // swallowed so they cannot replace the real result or exception.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
                // ignore cleanup races
            }
        }
    }

    /// <summary>
    /// A PeerReplicatedBlobStore registered in DI wins; otherwise the injected IBlobStore is used
    /// if it is one. Null sends callers to the plain-store fallback.
    /// </summary>
    private static PeerReplicatedBlobStore? ResolvePeerBlobStore(HttpContext http, Evribex.Core.Abstractions.IBlobStore blobStore) =>
        http.RequestServices.GetService<PeerReplicatedBlobStore>()
        ?? blobStore as PeerReplicatedBlobStore;

    /// <summary>
    /// Only the first value of each header is read. Absent or bad values leave that field at its
    /// default rather than failing the upload.
    /// </summary>
    private static BlobWriteRequest ParseWriteRequestHeaders(IHeaderDictionary headers)
    {
        var lockMode = BlobLockMode.None;
        // Names match case-insensitively. Enum.IsDefined rejects numeric strings such as "99" that
        // TryParse would otherwise accept as undefined values.
        if (headers.TryGetValue("X-Evribex-Lock-Mode", out var lockModeValue) &&
            Enum.TryParse<BlobLockMode>(lockModeValue.FirstOrDefault(), ignoreCase: true, out var parsedLock) &&
            Enum.IsDefined(parsedLock))
        {
            lockMode = parsedLock;
        }

        DateTimeOffset? retainUntil = null;
        // Invariant culture with AssumeUniversal means a timestamp without an offset is read as
        // UTC. Times with an offset are converted to UTC.
        if (headers.TryGetValue("X-Evribex-Retain-Until", out var retainValue) &&
            DateTimeOffset.TryParse(retainValue.FirstOrDefault(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsedRetain))
        {
            retainUntil = parsedRetain.ToUniversalTime();
        }

        // Legal hold is set only by "true" in any case. Values such as "1" or "yes" leave it
        // false.
        var legalHold = headers.TryGetValue("X-Evribex-Legal-Hold", out var holdValue) &&
                        string.Equals(holdValue.FirstOrDefault(), "true", StringComparison.OrdinalIgnoreCase);

        return new BlobWriteRequest
        {
            LockMode = lockMode,
            RetainUntilUtc = retainUntil,
            LegalHold = legalHold,
        };
    }


    /// <summary>
    /// Returns null when the signature holds. Otherwise it returns a 401 JSON result that the
    /// caller sends back unchanged.
    /// </summary>
    private static IResult? VerifyPeerHmac(
        HttpContext http,
        string method,
        string canonicalPath,
        string sha256OrDash,
        ClusterOptions clusterOpts,
        IClusterCoordinator cluster)
    {
        // Missing headers become null and are passed on as is. TryVerifyRequest decides how absent
        // values fail.
        var ts = http.Request.Headers["X-Evribex-Peer-Ts"].FirstOrDefault();
        var node = http.Request.Headers["X-Evribex-Peer-Node"].FirstOrDefault();
        var sig = http.Request.Headers["X-Evribex-Peer-Sig"].FirstOrDefault();
        // The HMAC key is derived on each request from the replication options and the
        // coordinator. Both sides must derive the same key for signatures to match.
        var key = PeerBlobAuth.DeriveHmacKey(clusterOpts.PeerBlobReplication, cluster);
        // TimeProvider is optional and may be null when none is registered. TryVerifyRequest then
        // handles the timestamp check without it.
        var timeProvider = http.RequestServices.GetService<TimeProvider>();
        if (!PeerBlobAuth.TryVerifyRequest(method, canonicalPath, sha256OrDash, ts, node, sig, key, out var err, timeProvider))
        {
            // The verifier's own reason is returned when it gives one. Otherwise a generic message
            // is used.
            return Results.Json(new { error = "INVALID_PEER_SIGNATURE", message = err ?? "Peer HMAC verification failed." }, statusCode: 401);
        }

        return null;
    }

    private static async Task<T?> TryReadOptionalJsonAsync<T>(HttpContext http, CancellationToken ct) where T : class
    {
        // Only an explicit zero length short-circuits. A body of unknown length, such as a chunked
        // one, is still read.
        if (http.Request.ContentLength is 0) return null;
        // The content type only has to contain "json" somewhere. For example,
        // "application/problem+json" is accepted, while a missing type yields null.
        if (string.IsNullOrWhiteSpace(http.Request.ContentType) ||
            !http.Request.ContentType!.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // The same JsonWeb options are used here, so request property names match
            // case-insensitively.
            return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, JsonWeb, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an absent body instead of a 400. Other exceptions,
            // such as cancellation, still propagate.
            return null;
        }
    }

    private static string SanitizeFileToken(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')
                sb.Append(ch);
        }
        // An id with no allowed characters, such as one made only of accented letters or slashes,
        // falls back to "dossier" so the file name is never empty.
        return sb.Length > 0 ? sb.ToString() : "dossier";
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Relaxed escaping leaves
    /// non-ASCII and HTML-sensitive characters unescaped in output. One instance serves request
    /// reading and dossier writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWeb = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
