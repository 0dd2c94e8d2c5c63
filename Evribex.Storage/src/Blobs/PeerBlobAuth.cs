using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Blobs;

/// <summary>
/// HMAC-SHA256 request signing for secure blob replication.
/// </summary>
public static class PeerBlobAuth
{
    /// <summary>Maximum allowed deviation between client clock and server (replay protection).</summary>
    public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(5);

    /// <summary>Header carrying Unix epoch seconds (UTC) when the request was signed.</summary>
    public const string TimestampHeader = "X-Evribex-Peer-Ts";

    /// <summary>Header carrying the signer's stable cluster node ID.</summary>
    public const string NodeHeader = "X-Evribex-Peer-Node";

    /// <summary>Header carrying lower-case hex HMAC-SHA256 of the canonical request.</summary>
    public const string SignatureHeader = "X-Evribex-Peer-Sig";

    public const string LockModeHeader = "X-Evribex-Lock-Mode";
    public const string RetainUntilHeader = "X-Evribex-Retain-Until";
    public const string LegalHoldHeader = "X-Evribex-Legal-Hold";

    /// <summary>Route prefix for internal peer blob APIs (signed separately from user API keys).</summary>
    public const string InternalRoutePrefix = "/api/cluster/internal/blobs";

    /// <summary>
    /// Changing this salt changes every derived key, so all nodes must use the same value.
    /// </summary>
    private static readonly byte[] KeyDomainSalt = "evribex:peer-blob-hmac:v1"u8.ToArray();

    /// <summary>
    /// Derives the HMAC key used for peer blob authentication.
    /// Prefers <see cref="PeerBlobReplicationOptions.SharedSecret"/>; falls back to a
    /// domain-separated key from the existing cluster session signing material.
    /// </summary>
    public static byte[] DeriveHmacKey(PeerBlobReplicationOptions options, IClusterCoordinator cluster)
    {
        if (!string.IsNullOrWhiteSpace(options?.SharedSecret))
        {
            var secret = options.SharedSecret.Trim();
            // The trimmed secret is hashed first, then keyed with the salt, so secrets of any
            // length yield a fixed 32-byte key and leading or trailing spaces do not change it.
            return HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(secret)), KeyDomainSalt);
        }

        var sessionKey = cluster.GetSessionSigningKey();
        // Keying with the salt separates this key from other uses of the session signing material.
        return HMACSHA256.HashData(sessionKey, KeyDomainSalt);
    }

    /// <summary>Computes the signature over a canonical v1 string (lower-case hex output).</summary>
    public static string ComputeSignatureHex(byte[] hmacKey, string method, string path, string sha256OrDash, long unixTimestamp, string nodeId)
    {
        var canonical = BuildCanonicalString(method, path, sha256OrDash, unixTimestamp, nodeId);
        var mac = HMACSHA256.HashData(hmacKey, Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexStringLower(mac);
    }

    /// <summary>Adds authentication headers to an outbound request.</summary>
    public static void SignRequest(
        HttpRequestMessage request,
        byte[] hmacKey,
        string nodeId,
        string path,
        string sha256OrDash,
        TimeProvider? timeProvider = null)
    {
        var tp = timeProvider ?? TimeProvider.System;
        var now = tp.GetUtcNow();
        // Whole seconds are signed because the verifier parses the header as a long.
        var unixTimestamp = now.ToUnixTimeSeconds();
        var sig = ComputeSignatureHex(hmacKey, request.Method.Method, path, sha256OrDash, unixTimestamp, nodeId);
        // Existing auth headers are removed first so re-signing a retried request never leaves
        // duplicate header values.
        request.Headers.Remove(TimestampHeader);
        request.Headers.Remove(NodeHeader);
        request.Headers.Remove(SignatureHeader);
        request.Headers.TryAddWithoutValidation(TimestampHeader, unixTimestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation(NodeHeader, nodeId);
        request.Headers.TryAddWithoutValidation(SignatureHeader, sig);
    }

    /// <summary>
    /// Validates timestamp, node id, and signature header values against the canonical form.
    /// </summary>
    public static bool TryVerifyRequest(
        string method,
        string path,
        string sha256OrDash,
        string? tsHeader,
        string? nodeHeader,
        string? sigHeader,
        byte[] hmacKey,
        out string? error,
        TimeProvider? timeProvider = null)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(tsHeader) || string.IsNullOrWhiteSpace(nodeHeader) || string.IsNullOrWhiteSpace(sigHeader))
        {
            error = "Missing required peer authentication headers.";
            return false;
        }

        var nodeId = nodeHeader.Trim();
        // Node ids longer than 128 characters or containing control characters are rejected before
        // any hashing work.
        if (nodeId.Length == 0 || nodeId.Length > 128 || nodeId.Any(char.IsControl))
        {
            error = "Invalid peer node identifier.";
            return false;
        }

        if (!long.TryParse(tsHeader.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var unixTs))
        {
            error = "Invalid peer timestamp header.";
            return false;
        }

        var tp = timeProvider ?? TimeProvider.System;
        var now = tp.GetUtcNow().ToUnixTimeSeconds();
        // The window is symmetric: requests up to 300 seconds ahead of or behind this node's clock
        // are accepted, e.g. now=1000 accepts timestamps 700 through 1300.
        if (Math.Abs(now - unixTs) > (long)ReplayWindow.TotalSeconds)
        {
            error = "Peer request timestamp is outside the 5-minute replay window.";
            return false;
        }

        var sig = sigHeader.Trim();
        // A SHA-256 HMAC is 32 bytes, so the hex check also rejects any signature of the wrong
        // length before decoding.
        if (!IsValidSha256Hex(sig))
        {
            error = "Malformed peer signature header.";
            return false;
        }

        byte[] providedMac;
        try
        {
            providedMac = Convert.FromHexString(sig);
        }
        catch (FormatException)
        {
            error = "Malformed peer signature header.";
            return false;
        }

        // The node id here is the trimmed header value, so the signer must sign the same id
        // without surrounding whitespace or verification fails.
        var canonical = BuildCanonicalString(method, path, sha256OrDash, unixTs, nodeId);
        var expected = HMACSHA256.HashData(hmacKey, Encoding.UTF8.GetBytes(canonical));
        // FixedTimeEquals keeps the comparison time independent of where the bytes differ; a
        // length mismatch simply returns false.
        if (!CryptographicOperations.FixedTimeEquals(providedMac, expected))
        {
            error = "Invalid peer HMAC signature.";
            return false;
        }

        return true;
    }

    /// <summary>Returns true when <paramref name="sha256Hex"/> is exactly 64 hex digits.</summary>
    public static bool IsValidSha256Hex(string? sha256Hex)
    {
        if (string.IsNullOrWhiteSpace(sha256Hex) || sha256Hex.Length != 64)
        {
            return false;
        }

        foreach (var c in sha256Hex)
        {
            var ok = c is >= '0' and <= '9'
                || c is >= 'a' and <= 'f'
                || c is >= 'A' and <= 'F';
            if (!ok)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Enumerates unique blob hashes under the primary archive tree (<c>eml/</c> fanout).
    /// Bounded by <paramref name="maxCount"/> to avoid pathological directories.
    /// </summary>
    public static IReadOnlyList<string> EnumerateLocalBlobHashes(string dataDirectory, int maxCount = 100_000)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            return [];
        }

        // An empty or missing directory yields an empty list rather than an error.
        var emlRoot = Path.GetFullPath(Path.Combine(dataDirectory, "eml"));
        if (!Directory.Exists(emlRoot))
        {
            return [];
        }

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var path in Directory.EnumerateFiles(emlRoot, "*.eml*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileName(path);
                string? hashPart = null;
                if (fileName.EndsWith(".eml.zst", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the 8-character ".eml.zst" suffix; the ".eml.zst" test must run
                    // before ".eml" because both end in an "eml"-like pattern only in the first
                    // case.
                    hashPart = fileName[..^8];
                }
                else if (fileName.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                {
                    hashPart = fileName[..^4];
                }

                // Files whose base name is not exactly 64 hex digits are ignored.
                if (hashPart is not null && IsValidSha256Hex(hashPart))
                {
                    // Hashes are lower-cased so a blob stored as both upper- and lower-case names
                    // counts once.
                    set.Add(hashPart.ToLowerInvariant());
                    // Stops once maxCount distinct hashes are collected; the result is then a
                    // subset, not the first hashes in sorted order.
                    if (set.Count >= maxCount)
                    {
                        break;
                    }
                }
            }
        }
        catch (IOException)
        {
            // Best-effort enumeration; partial results are acceptable.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort enumeration; partial results are acceptable.
        }

        // Ordinal sort gives a stable order for comparing manifests between nodes.
        return set.OrderBy(h => h, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The canonical form is "v1|METHOD|path|hash|ts|node"; method is upper-cased and hash
    /// lower-cased so signer and verifier agree regardless of input casing, but path and node id
    /// are used exactly as given.
    /// </summary>
    private static string BuildCanonicalString(string method, string path, string sha256OrDash, long unixTimestamp, string nodeId)
        => string.Create(CultureInfo.InvariantCulture, $"v1|{method.ToUpperInvariant()}|{path}|{sha256OrDash.ToLowerInvariant()}|{unixTimestamp}|{nodeId}");
}
