/*
 * Verifies an evidence export, either a whole ZIP package or a manifest.json with its detached
 * signature. Both entry points fill one EvidenceVerifyResult through CheckManifest, which records
 * the manifest's hash and metadata and gives a verdict on the signature and on the key. VerifyZip
 * then indexes the archive's file entries by full name, hashes every file the manifest lists, and
 * records missing, mismatched and unlisted entries. It finally compares SHA256SUMS.txt with the
 * hashes it computed. Each entry point sets Ok last, from every finding collected in the result.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evribex.Core.Compliance;

/// <summary>The signed manifest of an evidence export package (manifest.json).</summary>
public sealed class EvidenceManifest
{
    /// <summary>
    /// Format defaults to the value CheckManifest demands, so a manifest built in code passes that
    /// check, and so does JSON that omits the property.
    /// </summary>
    public string Format { get; set; } = EvidenceExportVerifier.ManifestFormat;
    public int FormatVersion { get; set; } = 1;
    public Guid ExportId { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string? CreatedBy { get; set; }
    public string? Scope { get; set; }
    public string? CaseReference { get; set; }
    public string? Host { get; set; }
    public string? KeyId { get; set; }
    /// <summary>Base64 of the Ed25519 public key that signed manifest.json.</summary>
    public string? PublicKey { get; set; }
    /// <summary>
    /// VerifyZip requires VerifiedFiles to equal this count, so a package passes only when exactly
    /// this many listed files hash correctly.
    /// </summary>
    public int MessageCount { get; set; }
    /// <summary>
    /// Each item names an entry by its full path in the archive and gives its expected SHA-256 in
    /// hex, which is compared without regard to case.
    /// </summary>
    public List<EvidenceManifestItem> Items { get; set; } = [];
}

/// <summary>What the verification of a package or of a manifest pair found.</summary>
public sealed class EvidenceVerifyResult
{
    /// <summary>"zip" or "manifest".</summary>
    public string Mode { get; set; } = "zip";
    /// <summary>
    /// Only VerifyManifest and VerifyZip set this, as their last step, so a result returned early
    /// (missing manifest, unreadable JSON) keeps false.
    /// </summary>
    public bool Ok { get; set; }
    public Guid? ExportId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public string? CreatedBy { get; set; }
    public string? Scope { get; set; }
    /// <summary>
    /// Lowercase hex SHA-256 of the manifest bytes exactly as read, set before parsing, so it is
    /// present even when the JSON is rejected.
    /// </summary>
    public string? ManifestSha256 { get; set; }
    public string? KeyId { get; set; }
    public string? PublicKey { get; set; }
    /// <summary>
    /// True only when both the manifest's key and the signature decoded and the signature checks
    /// against the raw manifest bytes with that key.
    /// </summary>
    public bool SignatureValid { get; set; }
    /// <summary>Whether the signing key is the expected one; null when no key was given to compare.</summary>
    public bool? TrustedKey { get; set; }
    public int MessageCount { get; set; }
    public int VerifiedFiles { get; set; }
    /// <summary>Whether SHA256SUMS.txt lists exactly the package's files with their hashes; null when not checked.</summary>
    public bool? SumsValid { get; set; }
    /// <summary>
    /// Mismatched and Missing follow the manifest's item order; Unexpected is sorted ordinally.
    /// </summary>
    public List<string> Mismatched { get; set; } = [];
    public List<string> Missing { get; set; } = [];
    public List<string> Unexpected { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}

/// <summary>
/// Checks an evidence export package: the Ed25519 signature of manifest.json, the key that made
/// it, every message file against its manifest hash, and SHA256SUMS.txt.
/// </summary>
public static class EvidenceExportVerifier
{
    /// <summary>
    /// The manifest's Format must equal this exactly (ordinal), or CheckManifest rejects it.
    /// </summary>
    public const string ManifestFormat = "evribex-evidence-export";
    public const string ManifestFile = "manifest.json";
    public const string SignatureFile = "manifest.json.sig";
    public const string SumsFile = "SHA256SUMS.txt";

    /// <summary>SubjectPublicKeyInfo prefix of an Ed25519 key (RFC 8410).</summary>
    private static readonly byte[] SpkiPrefix = [0x30, 0x2A, 0x30, 0x05, 0x06, 0x03, 0x2B, 0x65, 0x70, 0x03, 0x21, 0x00];

    /// <summary>An Ed25519 public key given as base64, hex or PEM, or a file holding one of them; null if none.</summary>
    public static byte[]? ParsePublicKey(string text)
    {
        // Surrounding whitespace is dropped first, so a blank or whitespace-only argument returns
        // null without touching the file system.
        var value = text.Trim();
        if (value.Length == 0) return null;
        // Text that has no PEM header and names an existing file is replaced by that file's
        // trimmed contents, so the same parameter takes a path or a literal key.
        if (!value.Contains("-----BEGIN", StringComparison.Ordinal) && File.Exists(value))
            value = File.ReadAllText(value).Trim();
        try
        {
            byte[] raw;
            if (value.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                // The PEM body is every non-blank line that does not start with dashes, joined
                // together; Trim also removes the carriage return of CRLF lines.
                var body = string.Concat(value.Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)));
                raw = Convert.FromBase64String(body);
            }
            else if (value.Length == 64 && value.All(Uri.IsHexDigit))
                raw = Convert.FromHexString(value);
            else
                raw = Convert.FromBase64String(value);
            // Exactly 64 hex digits were decoded as 32 raw bytes and anything else as base64. A
            // 44-byte value that starts with SpkiPrefix is cut to its last 32 bytes, so a DER key
            // and a raw key give the same result.
            if (raw.Length == 44 && raw.AsSpan(0, 12).SequenceEqual(SpkiPrefix))
                raw = raw[12..];
            // Only a 32-byte result counts as a key; for example, 33 or 45 decoded bytes give
            // null.
            return raw.Length == 32 ? raw : null;
        }
        catch (FormatException)
        {
            // Only FormatException from decoding is turned into null; errors from reading the file
            // propagate to the caller.
            return null;
        }
    }

    /// <summary>Checks manifest.json against its detached signature (base64 text).</summary>
    public static EvidenceVerifyResult VerifyManifest(byte[] manifest, byte[] signature, byte[]? trustedKey)
    {
        // Manifest mode never looks at message files, so VerifiedFiles, SumsValid and the file
        // lists stay at their defaults.
        var result = new EvidenceVerifyResult { Mode = "manifest" };
        var parsed = CheckManifest(manifest, signature, trustedKey, result);
        // TrustedKey is null when no expected key was given, and null passes this test; only an
        // explicit mismatch (false) fails.
        result.Ok = parsed is not null && result.SignatureValid && result.TrustedKey != false && result.Errors.Count == 0;
        return result;
    }

    /// <summary>Checks a whole package read from <paramref name="zip"/>.</summary>
    public static EvidenceVerifyResult VerifyZip(Stream zip, byte[]? trustedKey)
    {
        var result = new EvidenceVerifyResult { Mode = "zip" };
        try
        {
            // leaveOpen keeps the caller's stream open after the archive is disposed; the caller
            // still owns it.
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
            // Directory entries (names ending in '/') are skipped. Two entries with the same full
            // name make ToDictionary throw ArgumentException, which the catch below does not
            // handle.
            var entries = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToDictionary(e => e.FullName, StringComparer.Ordinal);
            if (!entries.TryGetValue(ManifestFile, out var manifestEntry) || !entries.TryGetValue(SignatureFile, out var signatureEntry))
            {
                result.Errors.Add("manifest.json or manifest.json.sig is missing.");
                return result;
            }
            // The files are still checked when the signature is invalid, so the report is
            // complete; only an unparsable or wrong-format manifest stops here.
            var manifest = CheckManifest(ReadAll(manifestEntry), ReadAll(signatureEntry), trustedKey, result);
            if (manifest is null) return result;

            // Holds the computed hash of every listed file that is present; SHA256SUMS.txt is
            // later compared against this set.
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in manifest.Items)
            {
                if (!entries.TryGetValue(item.File, out var entry))
                {
                    result.Missing.Add(item.File);
                    continue;
                }
                // Hash streams the entry, so a large message is not buffered in memory.
                var sha = Hash(entry);
                hashes[item.File] = sha;
                if (string.Equals(sha, item.Sha256, StringComparison.OrdinalIgnoreCase)) result.VerifiedFiles++;
                else result.Mismatched.Add(item.File);
            }
            // Only the listed files and the three package files are expected; any other entry
            // makes the package fail through Unexpected.
            var known = new HashSet<string>(manifest.Items.Select(i => i.File), StringComparer.Ordinal)
                { ManifestFile, SignatureFile, SumsFile };
            result.Unexpected.AddRange(entries.Keys.Where(k => !known.Contains(k)).Order(StringComparer.Ordinal));

            if (entries.TryGetValue(SumsFile, out var sumsEntry))
            {
                // The manifest's own hash joins the set, so SHA256SUMS.txt must list manifest.json
                // as well. The signature and sums files are not in the set, so listing them makes
                // the counts differ.
                hashes[ManifestFile] = result.ManifestSha256!;
                var listed = new Dictionary<string, string>(StringComparer.Ordinal);
                // Lines are split on LF and trimmed, which also accepts CRLF files; blank lines
                // are dropped.
                foreach (var line in Encoding.UTF8.GetString(ReadAll(sumsEntry)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Each line is a hash, a space, then the name; a '*' in front of the name is
                    // stripped. A line with no space is ignored, and for a repeated name the later
                    // line wins.
                    var sep = line.IndexOf(' ');
                    if (sep > 0) listed[line[(sep + 1)..].TrimStart(' ', '*')] = line[..sep];
                }
                // For example, 3 message files plus manifest.json need exactly 4 matching lines. A
                // listed file missing from the archive has no computed hash, so a sums file naming
                // it fails the count.
                result.SumsValid = listed.Count == hashes.Count
                    && hashes.All(h => listed.TryGetValue(h.Key, out var v) && string.Equals(v, h.Value, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                result.SumsValid = false;
            }
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException is reported as an unreadable archive; the checks gathered
            // so far stay in the result.
            result.Errors.Add("Not a readable ZIP file: " + ex.Message);
        }

        // Every check must hold. For example, 5 listed files that all match against a MessageCount
        // of 4 still fail.
        result.Ok = result.SignatureValid && result.TrustedKey != false && result.Errors.Count == 0
            && result.Mismatched.Count == 0 && result.Missing.Count == 0 && result.Unexpected.Count == 0
            && result.SumsValid == true && result.VerifiedFiles == result.MessageCount;
        return result;
    }

    /// <summary>
    /// Fills the shared result and returns the parsed manifest, or null when the bytes are not JSON
    /// or not this manifest format; signature and key problems are recorded but do not make it
    /// return null.
    /// </summary>
    private static EvidenceManifest? CheckManifest(byte[] manifest, byte[] signature, byte[]? trustedKey, EvidenceVerifyResult result)
    {
        result.ManifestSha256 = Convert.ToHexStringLower(SHA256.HashData(manifest));
        EvidenceManifest? parsed;
        try
        {
            // Deserialized with the options EvidenceExportPackage uses, so property naming matches
            // the producing side.
            parsed = JsonSerializer.Deserialize<EvidenceManifest>(manifest, EvidenceExportPackage.Json);
        }
        catch (JsonException ex)
        {
            result.Errors.Add("manifest.json is not valid JSON: " + ex.Message);
            return null;
        }
        if (parsed is null || parsed.Format != ManifestFormat)
        {
            result.Errors.Add("manifest.json is not an evidence export manifest.");
            return null;
        }

        result.ExportId = parsed.ExportId;
        result.CreatedUtc = parsed.CreatedUtc;
        result.CreatedBy = parsed.CreatedBy;
        result.Scope = parsed.Scope;
        result.KeyId = parsed.KeyId;
        result.PublicKey = parsed.PublicKey;
        result.MessageCount = parsed.MessageCount;

        // The verifying key comes from the manifest itself. On its own, a valid signature only
        // shows that the manifest matches the key it names.
        byte[]? key = parsed.PublicKey is null ? null : ParsePublicKey(parsed.PublicKey);
        byte[]? sig;
        // The signature file holds base64 text as ASCII; surrounding whitespace, including a
        // trailing newline, is trimmed before decoding.
        try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim()); }
        catch (FormatException) { sig = null; }
        if (key is null || sig is null)
            result.Errors.Add("The manifest names no usable public key or the signature is not base64.");
        else
            result.SignatureValid = EvidenceExportPackage.VerifySignature(key, manifest, sig);
        // The byte-for-byte comparison with the expected key is what ties the package to a known
        // signer. An unusable manifest key gives false here, not null.
        if (trustedKey is not null)
            result.TrustedKey = key is not null && key.AsSpan().SequenceEqual(trustedKey);
        return parsed;
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        // Reads the whole entry into memory; it is used for the manifest, signature and sums
        // files.
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static string Hash(ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }
}
