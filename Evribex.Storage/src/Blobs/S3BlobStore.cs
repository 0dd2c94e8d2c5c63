/*
 * Stores email blobs in an S3-compatible bucket by signing every HTTP request itself with AWS
 * Signature Version 4. Content-addressed writes stage or reuse a local file, hash it, check the
 * key with HEAD and upload only when it is missing; retention or legal hold are applied afterwards
 * when requested. Reads, deletes and lock changes all derive the object key from the SHA-256 hex
 * through BlobKey and go through SendAsync. SendAsync hashes an in-memory body and passes it to
 * SendContentAsync, which builds the URL, canonical request and Authorization header. Bucket
 * checks and plain key operations reuse that same transport.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Blobs;

/// <summary>
/// <see cref="IBlobStore"/> on an S3-compatible object store (AWS S3, MinIO, Ceph RGW ...),
/// spoken directly over HTTP with AWS Signature Version 4. Blobs are keyed by SHA-256 under
/// <c>KeyPrefix + "eml/ab/cd/&lt;sha&gt;.eml"</c>; retention and legal hold map onto S3 Object Lock.
/// The object-level members (PutObjectFileAsync, ListObjectsAsync ...) serve callers that use the
/// bucket as a plain key space, such as backup targets.
/// </summary>
public sealed class S3BlobStore : IBlobStore
{
    /// <summary>
    /// Sent as x-amz-content-sha256 by HexSha256ToPayloadHash whenever the hex it is given is not
    /// 64 characters long.
    /// </summary>
    private const string EmptyPayloadHash = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
    /// <summary>
    /// Every element in S3 request bodies and responses is in this namespace, so XML lookups
    /// without it find nothing.
    /// </summary>
    private static readonly XNamespace S3Ns = "http://s3.amazonaws.com/doc/2006-03-01/";

    private readonly HttpClient _http;
    private readonly S3StorageOptions _s3;
    /// <summary>
    /// Root for both the temporary staging folder "tmp" and the local "eml" tree that
    /// TryPutFromLocalCacheAsync reads.
    /// </summary>
    private readonly string _dataDirectory;

    public S3BlobStore(HttpClient http, IOptions<StorageOptions> options)
    {
        _http = http;
        _s3 = options.Value.S3;
        _dataDirectory = options.Value.DataDirectory;
    }

    public BlobBackendType BackendType => BlobBackendType.S3;

    // ------------------------------------------------------------------ IBlobStore

    public async Task<BlobDescriptor> PutAsync(Stream emlStream, BlobWriteRequest? request = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(emlStream);
        // A missing request means no lock, no retention date and no legal hold.
        request ??= new BlobWriteRequest();
        // The content is staged to hash it: the key is its SHA-256, and S3 wants Content-MD5 for
        // locked writes.
        var tmpRoot = Path.GetFullPath(Path.Combine(_dataDirectory, "tmp"));
        Directory.CreateDirectory(tmpRoot);
        // A fresh GUID name together with FileMode.CreateNew keeps concurrent puts from ever
        // sharing a staging file.
        var tmp = Path.Combine(tmpRoot, $"s3-{Guid.NewGuid():N}.tmp");
        try
        {
            // The write stream is closed before hashing, so HashFileAsync reads the complete file.
            await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                await emlStream.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
            }
            // One pass yields the SHA-256 for the key, the MD5 and the byte count; the source
            // stream is read only once.
            var (sha, md5, size) = await HashFileAsync(tmp, cancellationToken).ConfigureAwait(false);
            return await PutBlobFromFileAsync(tmp, sha, md5, size, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs after success and failure alike; a failed delete is ignored so it cannot hide
            // the upload result or exception.
            try { File.Delete(tmp); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Uploads straight from the uncompressed local copy of a blob the filesystem store just wrote.
    /// Returns null when that file is not there (for example a compressed .eml.zst), so the caller
    /// streams the bytes instead.
    /// </summary>
    public async Task<BlobDescriptor?> TryPutFromLocalCacheAsync(BlobDescriptor localDescriptor, BlobWriteRequest? request, CancellationToken cancellationToken = default)
    {
        var sha = localDescriptor.Sha256Hex.ToLowerInvariant();
        // Mirrors the blob key layout locally, e.g. sha "0a1b…" gives
        // DataDirectory/eml/0a/1b/0a1b….eml.
        var localPath = Path.Combine(Path.GetFullPath(Path.Combine(_dataDirectory, "eml")), sha[..2], sha[2..4], sha + ".eml");
        if (!File.Exists(localPath)) return null;
        var md5 = localDescriptor.Md5Base64;
        // The MD5 and size come from the descriptor and only feed the returned descriptor;
        // PutObjectFileAsync hashes the file again for its own headers.
        return await PutBlobFromFileAsync(localPath, sha, md5, localDescriptor.SizeRawBytes, request ?? new BlobWriteRequest(), cancellationToken).ConfigureAwait(false);
    }

    private async Task<BlobDescriptor> PutBlobFromFileAsync(string path, string sha, string md5Base64, long size, BlobWriteRequest request, CancellationToken ct)
    {
        var key = BlobKey(sha);
        // Keys are content hashes, so an existing object already holds identical bytes and is not
        // uploaded again.
        var (exists, _) = await HeadObjectAsync(key, ct).ConfigureAwait(false);
        if (!exists)
        {
            // New objects get their lock mode and retain-until date in the PUT itself.
            await PutObjectFileAsync(key, path, "message/rfc822", request.LockMode, request.RetainUntilUtc, ct).ConfigureAwait(false);
        }
        else if (request.LockMode != BlobLockMode.None && request.RetainUntilUtc is { } until)
        {
            // Identical content already stored: the requested retention still applies to it.
            await PutObjectRetentionAsync(key, request.LockMode, until, ct).ConfigureAwait(false);
        }
        // Legal hold is set with a separate request after the object exists; false leaves any
        // existing hold as it is.
        if (request.LegalHold)
            await SetLegalHoldAsync(sha, true, ct).ConfigureAwait(false);

        // S3 blobs are stored uncompressed, so stored size equals raw size; the lock fields echo
        // the request rather than the bucket's answer.
        return new BlobDescriptor
        {
            Sha256Hex = sha,
            Md5Base64 = md5Base64,
            SizeRawBytes = size,
            SizeStoredBytes = size,
            Compression = BlobCompressionMode.None,
            Backend = BlobBackendType.S3,
            LockMode = request.LockMode,
            RetainUntilUtc = request.RetainUntilUtc,
            LegalHold = request.LegalHold,
        };
    }

    /// <summary>
    /// Delegates to GetObjectAsync; the returned stream keeps the HTTP response open until
    /// disposed.
    /// </summary>
    public async Task<Stream> OpenReadAsync(string sha256Hex, CancellationToken cancellationToken = default)
        => (await GetObjectAsync(BlobKey(sha256Hex), cancellationToken).ConfigureAwait(false))!;

    public async Task<bool> ExistsAsync(string sha256Hex, CancellationToken cancellationToken = default)
        => (await HeadObjectAsync(BlobKey(sha256Hex), cancellationToken).ConfigureAwait(false)).Found;

    /// <summary>
    /// PutObjectRetentionAsync turns a 403 into ObjectRetentionViolationException, so shortening or
    /// weakening retention surfaces as that exception.
    /// </summary>
    public Task ExtendRetentionAsync(string sha256Hex, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken cancellationToken = default)
        => PutObjectRetentionAsync(BlobKey(sha256Hex), mode, retainUntilUtc, cancellationToken);

    public async Task SetLegalHoldAsync(string sha256Hex, bool enabled, CancellationToken cancellationToken = default)
    {
        // withMd5 below hashes this exact body for Content-MD5.
        var body = Encoding.UTF8.GetBytes($"<LegalHold xmlns=\"{S3Ns.NamespaceName}\"><Status>{(enabled ? "ON" : "OFF")}</Status></LegalHold>");
        using var resp = await SendAsync(HttpMethod.Put, BlobKey(sha256Hex), "legal-hold=", body, null, withMd5: true, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "PutObjectLegalHold").ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string sha256Hex, bool bypassGovernanceRetention = false, CancellationToken cancellationToken = default)
    {
        var key = BlobKey(sha256Hex);
        // The HEAD first lets a missing blob return false instead of relying on DELETE status
        // codes.
        if (!(await HeadObjectAsync(key, cancellationToken).ConfigureAwait(false)).Found) return false;
        // The bypass header is sent only on request; without it, governance-mode retention still
        // blocks the delete.
        var headers = bypassGovernanceRetention ? new Dictionary<string, string> { ["x-amz-bypass-governance-retention"] = "true" } : null;
        using var resp = await SendAsync(HttpMethod.Delete, key, null, null, headers, withMd5: false, cancellationToken).ConfigureAwait(false);
        // Every 403 from the delete is reported as a retention violation.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new ObjectRetentionViolationException($"Blob {sha256Hex} is protected by its object lock and cannot be deleted.");
        await EnsureSuccessAsync(resp, "DeleteObject").ConfigureAwait(false);
        return true;
    }

    // ------------------------------------------------------------------ bucket

    /// <summary>Creates the bucket when missing, with Object Lock (and so versioning) if asked.</summary>
    public async Task EnsureBucketExistsAsync(bool objectLockEnabled, CancellationToken ct = default)
    {
        // Any successful HEAD means the bucket exists and nothing is changed.
        using (var head = await SendAsync(HttpMethod.Head, null, null, null, null, withMd5: false, ct).ConfigureAwait(false))
        {
            if (head.IsSuccessStatusCode) return;
        }

        byte[]? body = null;
        // A LocationConstraint body is sent only for a non-empty region other than us-east-1; an
        // empty or us-east-1 region creates the bucket with no body.
        if (!string.Equals(_s3.Region, "us-east-1", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_s3.Region))
        {
            body = Encoding.UTF8.GetBytes($"<CreateBucketConfiguration xmlns=\"{S3Ns.NamespaceName}\"><LocationConstraint>{_s3.Region}</LocationConstraint></CreateBucketConfiguration>");
        }
        // The Object Lock header is only sent when asked, and only at creation; an existing bucket
        // is never changed here.
        var headers = objectLockEnabled ? new Dictionary<string, string> { ["x-amz-bucket-object-lock-enabled"] = "true" } : null;
        using var resp = await SendAsync(HttpMethod.Put, null, null, body, headers, withMd5: false, ct).ConfigureAwait(false);
        // Another node may have created it a moment ago.
        if (resp.StatusCode == HttpStatusCode.Conflict) return;
        await EnsureSuccessAsync(resp, "CreateBucket").ConfigureAwait(false);
    }

    /// <summary>Reachability, existence, versioning and Object Lock defaults of the bucket; never throws.</summary>
    public async Task<S3BucketInspection> InspectBucketAsync(CancellationToken ct = default)
    {
        var endpoint = _s3.EndpointUrl;
        var bucket = _s3.BucketName;
        try
        {
            // Per the argument order, a 404 is reported as reachable but missing, and any other
            // failure as reachable with the HTTP code as the message.
            using (var head = await SendAsync(HttpMethod.Head, null, null, null, null, withMd5: false, ct).ConfigureAwait(false))
            {
                if (head.StatusCode == HttpStatusCode.NotFound)
                    return new S3BucketInspection(endpoint, bucket, true, false, "Unknown", false, string.Empty, null, null, "NoSuchBucket");
                if (!head.IsSuccessStatusCode)
                    return new S3BucketInspection(endpoint, bucket, true, false, "Unknown", false, string.Empty, null, null, $"HTTP {(int)head.StatusCode}");
            }

            // A bucket that never had versioning returns no Status element, so "Disabled" remains.
            var versioning = "Disabled";
            using (var v = await SendAsync(HttpMethod.Get, null, "versioning=", null, null, withMd5: false, ct).ConfigureAwait(false))
            {
                if (v.IsSuccessStatusCode)
                {
                    var doc = XDocument.Parse(await v.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    versioning = doc.Root?.Element(S3Ns + "Status")?.Value ?? "Disabled";
                }
            }

            bool lockEnabled = false;
            string mode = string.Empty;
            int? days = null, years = null;
            // When this GET fails (no lock configuration or no Object Lock support), lock stays
            // false with empty mode and null days and years.
            using (var l = await SendAsync(HttpMethod.Get, null, "object-lock=", null, null, withMd5: false, ct).ConfigureAwait(false))
            {
                if (l.IsSuccessStatusCode)
                {
                    var doc = XDocument.Parse(await l.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    lockEnabled = string.Equals(doc.Root?.Element(S3Ns + "ObjectLockEnabled")?.Value, "Enabled", StringComparison.OrdinalIgnoreCase);
                    var retention = doc.Root?.Element(S3Ns + "Rule")?.Element(S3Ns + "DefaultRetention");
                    mode = retention?.Element(S3Ns + "Mode")?.Value ?? string.Empty;
                    if (int.TryParse(retention?.Element(S3Ns + "Days")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d)) days = d;
                    if (int.TryParse(retention?.Element(S3Ns + "Years")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)) years = y;
                }
            }
            return new S3BucketInspection(endpoint, bucket, true, true, versioning, lockEnabled, mode, days, years, string.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException or UriFormatException)
        {
            // Network, timeout, XML and URL errors become an unreachable result instead of
            // propagating; other exceptions still throw.
            return new S3BucketInspection(endpoint, bucket, false, false, "Unknown", false, string.Empty, null, null, ex.Message);
        }
    }

    // ------------------------------------------------------------------ objects

    public async Task<(bool Found, long Size)> HeadObjectAsync(string key, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Head, key, null, null, null, withMd5: false, ct).ConfigureAwait(false);
        // A 404 is the only non-success answer turned into "not found"; others throw through
        // EnsureSuccessAsync.
        if (resp.StatusCode == HttpStatusCode.NotFound) return (false, 0);
        await EnsureSuccessAsync(resp, "HeadObject").ConfigureAwait(false);
        // The size is Content-Length, or 0 when the header is absent.
        return (true, resp.Content.Headers.ContentLength ?? 0);
    }

    /// <summary>The object's body, or null when the key does not exist. The caller disposes it.</summary>
    public async Task<Stream?> GetObjectAsync(string key, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
        // buffered in memory.
        var resp = await SendAsync(HttpMethod.Get, key, null, null, null, withMd5: false, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // This method owns the response on every path except success, where ownership moves to
        // ResponseOwningStream.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            resp.Dispose();
            return null;
        }
        try
        {
            await EnsureSuccessAsync(resp, "GetObject").ConfigureAwait(false);
        }
        catch
        {
            resp.Dispose();
            throw;
        }
        return new ResponseOwningStream(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), resp);
    }

    public async Task PutObjectFileAsync(string key, string localPath, string contentType, BlobLockMode lockMode, DateTimeOffset? retainUntilUtc, CancellationToken ct = default)
    {
        // The file is hashed here so Content-MD5 and the signed payload hash always match the
        // bytes actually sent.
        var (sha, md5, _) = await HashFileAsync(localPath, ct).ConfigureAwait(false);
        var headers = new Dictionary<string, string> { ["Content-MD5"] = md5 };
        // Lock headers need both a mode other than None and a date; either one alone is ignored.
        if (lockMode != BlobLockMode.None && retainUntilUtc is { } until)
        {
            headers["x-amz-object-lock-mode"] = LockModeName(lockMode);
            headers["x-amz-object-lock-retain-until-date"] = Iso8601(until);
        }
        await using var file = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var content = new StreamContent(file);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        // Length comes from the open file so the request is sent with a fixed length rather than
        // chunked.
        content.Headers.ContentLength = file.Length;
        // Passing the real SHA-256 as payload hash means the body itself is covered by the
        // signature.
        using var resp = await SendContentAsync(HttpMethod.Put, key, null, content, HexSha256ToPayloadHash(sha), headers, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "PutObject").ConfigureAwait(false);
    }

    public async Task PutObjectRetentionAsync(string key, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken ct = default)
    {
        var body = Encoding.UTF8.GetBytes($"<Retention xmlns=\"{S3Ns.NamespaceName}\"><Mode>{LockModeName(mode)}</Mode><RetainUntilDate>{Iso8601(retainUntilUtc)}</RetainUntilDate></Retention>");
        using var resp = await SendAsync(HttpMethod.Put, key, "retention=", body, null, withMd5: true, ct).ConfigureAwait(false);
        // A 403 is reported as a retention violation, matching the message about shortening or
        // weakening.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new ObjectRetentionViolationException($"Retention of {key} cannot be shortened or weakened.");
        await EnsureSuccessAsync(resp, "PutObjectRetention").ConfigureAwait(false);
    }

    public async Task<DateTimeOffset?> GetObjectRetainUntilAsync(string key, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, key, "retention=", null, null, withMd5: false, ct).ConfigureAwait(false);
        // No retention configured answers 404 (NoSuchObjectLockConfiguration) or 400 on stores without Object Lock.
        if (!resp.IsSuccessStatusCode) return null;
        var doc = XDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var text = doc.Root?.Element(S3Ns + "RetainUntilDate")?.Value;
        // A date without offset is read as UTC; missing or unparsable text gives null.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until) ? until.ToUniversalTime() : null;
    }

    public async Task<bool> DeleteObjectAsync(string key, CancellationToken ct = default)
    {
        if (!(await HeadObjectAsync(key, ct).ConfigureAwait(false)).Found) return false;
        // Unlike DeleteAsync, no bypass header is sent and a 403 surfaces as HttpRequestException
        // from EnsureSuccessAsync.
        using var resp = await SendAsync(HttpMethod.Delete, key, null, null, null, withMd5: false, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "DeleteObject").ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Every object under <paramref name="prefix"/> (all pages); with a delimiter, the keys rolled
    /// up into common prefixes are returned separately.
    /// </summary>
    public async Task<(IReadOnlyList<(string Key, long Size)> Objects, IReadOnlyList<string> CommonPrefixes)> ListObjectsAsync(
        string prefix, string? delimiter, CancellationToken ct = default)
    {
        var objects = new List<(string Key, long Size)>();
        var prefixes = new List<string>();
        string? token = null;
        do
        {
            // Keys are kept in ordinal order and values are encoded with '/' escaped, e.g. prefix
            // "a/b" becomes "prefix=a%2Fb".
            var query = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["list-type"] = "2", ["prefix"] = prefix ?? string.Empty };
            if (!string.IsNullOrEmpty(delimiter)) query["delimiter"] = delimiter;
            if (token is not null) query["continuation-token"] = token;
            var queryString = string.Join("&", query.Select(kv => UriEncode(kv.Key, true) + "=" + UriEncode(kv.Value, true)));
            using var resp = await SendAsync(HttpMethod.Get, null, queryString, null, null, withMd5: false, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, "ListObjectsV2").ConfigureAwait(false);
            var doc = XDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.Root!;
            foreach (var c in root.Elements(S3Ns + "Contents"))
            {
                // Unparsable or missing sizes count as 0 rather than failing the listing.
                var size = long.TryParse(c.Element(S3Ns + "Size")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0;
                objects.Add((c.Element(S3Ns + "Key")?.Value ?? string.Empty, size));
            }
            foreach (var p in root.Elements(S3Ns + "CommonPrefixes"))
                prefixes.Add(p.Element(S3Ns + "Prefix")?.Value ?? string.Empty);
            // Paging continues only while IsTruncated is "true"; a truncated page without
            // NextContinuationToken also ends the loop.
            token = string.Equals(root.Element(S3Ns + "IsTruncated")?.Value, "true", StringComparison.OrdinalIgnoreCase)
                ? root.Element(S3Ns + "NextContinuationToken")?.Value
                : null;
        }
        while (token is not null);
        return (objects, prefixes);
    }

    // ------------------------------------------------------------------ signing / transport

    private string BlobKey(string sha256Hex)
    {
        // Trimming and lowercasing first means "ABC…" and "abc…" map to the same object.
        var sha = sha256Hex.Trim().ToLowerInvariant();
        if (!PeerBlobAuth.IsValidSha256Hex(sha))
            throw new ArgumentException("SHA-256 hex key must be exactly 64 hex characters.", nameof(sha256Hex));
        // e.g. KeyPrefix "p/" and sha "0a1b…" give "p/eml/0a/1b/0a1b….eml".
        return $"{_s3.KeyPrefix}eml/{sha[..2]}/{sha[2..4]}/{sha}.eml";
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string? key, string? query, byte[]? body,
        IDictionary<string, string>? headers, bool withMd5, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // A null body is signed as an empty payload but sends no HttpContent.
        var payload = body ?? Array.Empty<byte>();
        // Headers are copied so adding Content-MD5 never changes the caller's dictionary.
        var allHeaders = headers is null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
        if (withMd5) allHeaders["Content-MD5"] = Convert.ToBase64String(MD5.HashData(payload));
        HttpContent? content = body is null ? null : new ByteArrayContent(payload);
        // Buffered bodies are hashed here in full; streamed uploads pass their own hash to
        // SendContentAsync instead.
        return SendContentAsync(method, key, query, content, Convert.ToHexStringLower(SHA256.HashData(payload)), allHeaders, ct, completion);
    }

    private async Task<HttpResponseMessage> SendContentAsync(HttpMethod method, string? key, string? query, HttpContent? content,
        string payloadHash, IDictionary<string, string>? headers, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // Checked on every request, so a missing setting fails here and not at construction.
        if (string.IsNullOrWhiteSpace(_s3.EndpointUrl) || string.IsNullOrWhiteSpace(_s3.BucketName))
            throw new InvalidOperationException("Storage:S3:EndpointUrl and Storage:S3:BucketName must be configured for the S3 blob backend.");

        var endpoint = new Uri(_s3.EndpointUrl.TrimEnd('/'));
        string host;
        string canonicalPath;
        var encodedKey = key is null ? string.Empty : UriEncode(key, encodeSlash: false);
        // Path style puts the bucket in the path; otherwise the bucket becomes a subdomain of the
        // endpoint host.
        if (_s3.ForcePathStyle)
        {
            host = endpoint.IsDefaultPort ? endpoint.Host : $"{endpoint.Host}:{endpoint.Port}";
            canonicalPath = "/" + UriEncode(_s3.BucketName, true) + (key is null ? string.Empty : "/" + encodedKey);
        }
        else
        {
            // A non-default port stays in the host value because it is both signed and used in the
            // URL.
            host = (endpoint.IsDefaultPort ? endpoint.Host : $"{endpoint.Host}:{endpoint.Port}");
            host = _s3.BucketName + "." + host;
            canonicalPath = "/" + encodedKey;
        }
        // An endpoint with its own path, e.g. "/s3", prefixes every canonical path, giving
        // "/s3/bucket/key" in path style.
        var basePath = endpoint.AbsolutePath.TrimEnd('/');
        canonicalPath = basePath + canonicalPath;
        var canonicalQuery = CanonicalQuery(query);
        // The URL is built from the same canonical path and query that are signed, so both stay
        // identical.
        var uri = new Uri($"{endpoint.Scheme}://{host}{canonicalPath}{(canonicalQuery.Length > 0 ? "?" + canonicalQuery : string.Empty)}");

        var request = new HttpRequestMessage(method, uri) { Content = content };
        // The clock is read once so x-amz-date and the credential scope always refer to the same
        // instant.
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // Ordinal ordering of lowercase names gives the sorted header list the canonical request
        // needs.
        var signed = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = host,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = amzDate,
        };
        if (headers is not null)
        {
            // Caller headers are lowercased and trimmed; one with the same name as a base entry
            // replaces it in the signature.
            foreach (var (name, value) in headers)
                signed[name.ToLowerInvariant()] = value.Trim();
        }

        var canonicalHeaders = string.Concat(signed.Select(kv => kv.Key + ":" + kv.Value + "\n"));
        var signedHeaders = string.Join(";", signed.Keys);
        // The fields are joined by newlines in this fixed order; canonicalHeaders already ends
        // with "\n", which yields the blank line before signedHeaders.
        var canonicalRequest = $"{method.Method}\n{canonicalPath}\n{canonicalQuery}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
        // An empty region is signed as us-east-1, the same region EnsureBucketExistsAsync treats
        // as needing no LocationConstraint.
        var region = string.IsNullOrWhiteSpace(_s3.Region) ? "us-east-1" : _s3.Region;
        var scope = $"{dateStamp}/{region}/s3/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
        // Signing key chain: HMAC of "AWS4"+secret over the date, then over region, service "s3"
        // and "aws4_request".
        var signingKey = HMACSHA256.HashData(
            HMACSHA256.HashData(
                HMACSHA256.HashData(
                    HMACSHA256.HashData(Encoding.UTF8.GetBytes("AWS4" + _s3.SecretKey), Encoding.UTF8.GetBytes(dateStamp)),
                    Encoding.UTF8.GetBytes(region)),
                Encoding.UTF8.GetBytes("s3")),
            Encoding.UTF8.GetBytes("aws4_request"));
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(stringToSign)));

        // These two are added explicitly because the loop below skips them; host is not added, so
        // the request is sent with the URI's host.
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        foreach (var (name, value) in signed)
        {
            if (name is "host" or "x-amz-date" or "x-amz-content-sha256") continue;
            // Content-MD5 is a content header, so it has to go on the HttpContent when one exists.
            if (name == "content-md5" && content is not null) content.Headers.TryAddWithoutValidation("Content-MD5", value);
            else request.Headers.TryAddWithoutValidation(name, value);
        }
        request.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={_s3.AccessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");

        // Disposing the request also disposes its content; the returned response is a separate
        // object and stays usable.
        try
        {
            return await _http.SendAsync(request, completion, ct).ConfigureAwait(false);
        }
        finally
        {
            request.Dispose();
        }
    }

    private static string CanonicalQuery(string? query)
    {
        // "versioning=" style sub-resources keep their empty value; e.g. "prefix=x&list-type=2"
        // becomes "list-type=2&prefix=x"; items are not re-encoded.
        if (string.IsNullOrEmpty(query)) return string.Empty;
        // "versioning=" style sub-resources keep their empty value; pairs are sorted by name.
        return string.Join("&", query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Contains('=') ? p : p + "=")
            .OrderBy(p => p[..p.IndexOf('=')], StringComparer.Ordinal));
    }

    /// <summary>RFC 3986 encoding as SigV4 requires; '/' is kept in object keys.</summary>
    private static string UriEncode(string value, bool encodeSlash)
    {
        var sb = new StringBuilder(value.Length * 2);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // Each UTF-8 byte is tested on its own, so every non-ASCII byte falls outside the
            // ranges and is percent-encoded.
            var c = (char)b;
            // e.g. "a b/é" with encodeSlash false gives "a%20b/%C3%A9".
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is '-' or '_' or '.' or '~' || (c == '/' && !encodeSlash))
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static async Task<(string Sha256Hex, string Md5Base64, long Size)> HashFileAsync(string path, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var buffer = new byte[65536];
        long size = 0;
        int n;
        // 64 KiB reads feed both hashes and the byte count in the same pass.
        while ((n = await fs.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, n);
            md5.AppendData(buffer, 0, n);
            size += n;
        }
        // SHA-256 is lowercase hex, matching BlobKey, and MD5 is Base64 as Content-MD5 expects.
        return (Convert.ToHexStringLower(sha.GetHashAndReset()), Convert.ToBase64String(md5.GetHashAndReset()), size);
    }

    private static string HexSha256ToPayloadHash(string sha256Hex) => sha256Hex.Length == 64 ? sha256Hex : EmptyPayloadHash;

    /// <summary>
    /// Every value other than Compliance, None included, maps to GOVERNANCE.
    /// </summary>
    private static string LockModeName(BlobLockMode mode) => mode == BlobLockMode.Compliance ? "COMPLIANCE" : "GOVERNANCE";

    /// <summary>
    /// Converted to UTC with fractional seconds dropped, e.g. 03:04:05 at offset +02:00 becomes
    /// 01:04:05Z.
    /// </summary>
    private static string Iso8601(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, string operation)
    {
        if (resp.IsSuccessStatusCode) return;
        var detail = string.Empty;
        try { detail = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { /* body optional */ }
        // Only the first 300 characters of the error body go into the message.
        if (detail.Length > 300) detail = detail[..300];
        // The status code is carried on the exception so callers can branch on it.
        throw new HttpRequestException($"S3 {operation} failed with HTTP {(int)resp.StatusCode}: {detail}", null, resp.StatusCode);
    }

    /// <summary>Keeps the HTTP response alive until the body stream handed to the caller is disposed.</summary>
    private sealed class ResponseOwningStream(Stream inner, HttpResponseMessage response) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Reads pass straight through; writing and seeking are refused.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => inner.ReadAsync(buffer, cancellationToken);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The body stream is released before the response that produced it.
                inner.Dispose();
                response.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
