/*
 * Turns the text of a restore mapping, YAML or JSON, into a typed RestoreMapping or a list of
 * errors. Parse checks size and YAML syntax and requires exactly one document that converts to a
 * JSON object. Validate then walks that object section by section, using Obj, Known and Str to
 * read it, and adds every violation to one shared list instead of stopping at the first. Parse
 * hands back the mapping only when that list stays empty. SchemaJson states the same rules as JSON
 * Schema, but Validate does not read it; the limits are coded by hand in both places.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evribex.Server.Services.ConfigAsCode;
using YamlDotNet.RepresentationModel;

namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// The environment mapping of a pipeline restore (<c>kind: RestoreMapping</c>,
/// schema <c>restore-mapping-v1.json</c>): rewrites the identifiers and paths
/// the backup refers to, supplies certificates where the backup carries none,
/// and describes database provider and storage target of the new host. Parsing
/// only; no value is read from or written to the environment.
/// </summary>
public sealed partial class RestoreMapping
{
    /// <summary>
    /// Validate compares the kind field against this value, ordinal and case-sensitive.
    /// </summary>
    public const string Kind = "RestoreMapping";
    /// <summary>
    /// Nothing in this type reads this schema; Validate repeats its limits by hand, so a change to
    /// one needs the same change in the other.
    /// </summary>
    public const string SchemaJson = """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "$id": "https://evribex.com/schemas/restore-mapping-v1.json",
          "title": "evribex RestoreMapping",
          "description": "Environment mapping of evribex-cli deploy --restore: rewrites host names, IP addresses and paths in the restored configuration and describes certificates, database provider and storage target of the new host.",
          "type": "object",
          "additionalProperties": false,
          "required": ["apiVersion", "kind"],
          "properties": {
            "apiVersion": { "const": "evribex/v1" },
            "kind": { "const": "RestoreMapping" },
            "hostnames": { "type": "object", "description": "Old host name to new host name (exact host, case-insensitive).", "additionalProperties": { "type": "string", "pattern": "^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$" } },
            "ips": { "type": "object", "description": "Old IP address to new IP address (IPv4 or IPv6).", "additionalProperties": { "type": "string", "minLength": 2, "maxLength": 45 } },
            "paths": { "type": "object", "description": "Old path prefix to new path prefix (certificate, data and log paths in settings files).", "additionalProperties": { "type": "string", "minLength": 1, "maxLength": 1024 } },
            "certificates": {
              "type": "object",
              "additionalProperties": false,
              "properties": {
                "mode": { "enum": ["backup", "acme", "files"], "default": "backup" },
                "acme": {
                  "type": "object",
                  "additionalProperties": false,
                  "properties": {
                    "contactEmail": { "type": "string", "maxLength": 254 },
                    "directoryUrl": { "type": "string", "pattern": "^https://" }
                  }
                },
                "files": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "additionalProperties": false,
                    "required": ["domain", "certificate", "privateKey"],
                    "properties": {
                      "domain": { "type": "string", "minLength": 1, "maxLength": 253 },
                      "certificate": { "type": "string", "minLength": 1, "description": "PEM certificate chain on the new host." },
                      "privateKey": { "type": "string", "minLength": 1, "description": "PEM private key on the new host." }
                    }
                  }
                }
              }
            },
            "database": {
              "type": "object",
              "additionalProperties": false,
              "properties": {
                "provider": { "enum": ["Sqlite", "Postgres", "SqlServer"] },
                "connectionStringEnv": { "type": "string", "pattern": "^[A-Za-z_][A-Za-z0-9_]*$", "description": "Name of the environment variable that holds the connection string on the new host (never the value)." }
              }
            },
            "storage": {
              "type": "object",
              "additionalProperties": false,
              "properties": {
                "blobBackend": { "enum": ["FileSystem", "S3"] },
                "s3": {
                  "type": "object",
                  "additionalProperties": false,
                  "properties": {
                    "endpoint": { "type": "string", "pattern": "^https?://" },
                    "bucket": { "type": "string", "minLength": 3, "maxLength": 63 },
                    "prefix": { "type": "string", "maxLength": 512 }
                  }
                }
              }
            }
          }
        }
        """;
    // Host names and IP addresses compare case-insensitively, paths do not.
    public Dictionary<string, string> Hostnames { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// IPv6 text can differ only in letter case, so "FE80::1" and "fe80::1" are one key here, and
    /// the entry read later overwrites the earlier one.
    /// </summary>
    public Dictionary<string, string> Ips { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordinal comparison, so "/Data" and "/data" are two different prefixes.
    /// </summary>
    public Dictionary<string, string> Paths { get; } =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Validate stores the mode even when it is not allowed; the recorded error then makes Parse
    /// return null.
    /// </summary>
    public string CertificateMode { get; set; } = "backup";
    /// <summary>
    /// Holds only the entries that passed their checks; broken entries are reported and left out.
    /// </summary>
    public List<RestoreCertificateFile> CertificateFiles { get; } = [];
    public string? AcmeContactEmail { get; set; }
    public string? AcmeDirectoryUrl { get; set; }
    /// <summary>
    /// Compared ordinally, so "ACME" is rejected.
    /// </summary>
    public static readonly string[] CertificateModes = ["backup", "acme", "files"];
    public string? DatabaseProvider { get; set; }

    public static readonly string[] Providers = ["Sqlite", "Postgres", "SqlServer"];
    /// <summary>
    /// Stores the name of a variable, never a connection string.
    /// </summary>
    public string? DatabaseConnectionStringEnv { get; set; }
    public string? BlobBackend { get; set; }

    public static readonly string[] BlobBackends = ["FileSystem", "S3"];
    public string? S3Endpoint { get; set; }
    public string? S3Bucket { get; set; }
    public string? S3Prefix { get; set; }

    /// <summary>
    /// Acme fields, DatabaseConnectionStringEnv and the S3 fields play no part here. A mapping that
    /// sets only database.connectionStringEnv, for example, still counts as empty.
    /// </summary>
    public bool IsEmpty =>
        Hostnames.Count == 0
        && Ips.Count == 0
        && Paths.Count == 0
        && CertificateMode == "backup"
        && DatabaseProvider == null
        && BlobBackend == null;

    /// <summary>
    /// Each label has 1 to 63 letters, digits or inner hyphens, and the lookahead caps the whole
    /// name at 253 characters. "host1.example.org" passes and "a-.example" fails. Pairs applies it
    /// to both the old and the new name.
    /// </summary>
    private static readonly Regex HostRegex = new(
        @"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// A letter or underscore first, then letters, digits or underscores: "DB_CONN" passes and
    /// "1DB" fails.
    /// </summary>
    private static readonly Regex EnvNameRegex = new(
        "^[A-Za-z_][A-Za-z0-9_]*$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Parses a mapping file. Errors carry a class, never a content or value:
    /// a mapping can describe databases and carry certificates.
    /// </summary>
    public static (RestoreMapping? Mapping, List<string> Errors) Parse(string? text)
    {
        var errors = new List<string>();
        // The result is not null and IsEmpty is true, so callers need no separate null branch.
        if (string.IsNullOrWhiteSpace(text))
            return (new RestoreMapping(), errors); // empty mapping = no mapping
        // 256 * 1024 = 262144 characters of text, counted as string length rather than encoded
        // bytes.
        if (text.Length > 256 * 1024)
        {
            errors.Add("The mapping file is larger than 256 KB.");
            return (null, errors);
        }

        var yaml = new YamlStream();
        try
        {
            yaml.Load(new StringReader(text));
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            // Reports only where the parser stopped, taking the message from the inner exception
            // when there is one.
            errors.Add($"YAML syntax error at line {ex.Start.Line}, column {ex.Start.Column}: {ex.InnerException?.Message ?? ex.Message}");
            return (null, errors);
        }

        // Rejects an empty stream, files with several documents, and any root that does not
        // convert to an object, such as a top-level list or scalar.
        if (yaml.Documents.Count != 1 || ConfigYaml.ToJson(yaml.Documents[0].RootNode) is not JsonObject root)
        {
            errors.Add("The mapping must be exactly one YAML or JSON object.");
            return (null, errors);
        }

        // Validate always builds an object, even a partly filled one. Parse drops it whenever an
        // error was recorded, so callers never receive a half-valid mapping.
        var mapping = Validate(root, errors);
        return (errors.Count == 0 ? mapping : null, errors);
    }

    /// <summary>Reads the mapping object along the schema, reporting every violation.</summary>
    private static RestoreMapping Validate(JsonObject root, List<string> errors)
    {
        var m = new RestoreMapping();
        // Unknown top-level fields are reported, but reading goes on so the rest is checked too.
        Known(root, "mapping", errors, "apiVersion", "kind", "hostnames", "ips", "paths", "certificates", "database", "storage");
        // A missing or non-string apiVersion reads as null and fails this comparison.
        if (Str(root["apiVersion"]) != "evribex/v1")
            errors.Add("apiVersion must be evribex/v1.");
        if (Str(root["kind"]) != Kind)
            errors.Add($"kind must be {Kind}.");

        // Reads one flat section of old-to-new strings and applies the same check to both sides. A
        // failing entry names only its key; valid entries land in the target dictionary, whose
        // comparer decides which keys collide.
        void Pairs(string key, Dictionary<string, string> target, Func<string, bool> valid, string what)
        {
            // An absent section is silently skipped; a section that is present but not an object
            // was already reported by Obj.
            if (Obj(root, key, "mapping", errors) is not { } section) return;
            foreach (var (from, node) in section)
            {
                // A non-string value, such as the number 10, reads as null and is reported.
                var to = Str(node);
                if (to is null || !valid(from) || !valid(to))
                    errors.Add($"mapping.{key}.{from}: {what} expected on both sides.");
                else
                    target[from] = to;
            }
        }

        Pairs("hostnames", m.Hostnames, h => HostRegex.IsMatch(h), "a host name");
        // Accepts any text that IPAddress.TryParse accepts, IPv4 or IPv6.
        Pairs("ips", m.Ips, ip => System.Net.IPAddress.TryParse(ip, out _), "an IP address");
        // Only the length is checked; the path's form is not.
        Pairs("paths", m.Paths, p => p.Length is > 0 and <= 1024, "a path of 1 to 1024 characters");

        if (Obj(root, "certificates", "mapping", errors) is { } certs)
        {
            Known(certs, "mapping.certificates", errors, "mode", "acme", "files");
            // A missing mode, or one that is not a string such as 1, falls back to "backup"
            // without an error.
            var mode = Str(certs["mode"]) ?? "backup";
            if (!CertificateModes.Contains(mode, StringComparer.Ordinal))
                errors.Add($"mapping.certificates.mode must be one of {string.Join(", ", CertificateModes)}.");
            m.CertificateMode = mode;
            if (Obj(certs, "acme", "mapping.certificates", errors) is { } acme)
            {
                Known(acme, "mapping.certificates.acme", errors, "contactEmail", "directoryUrl");
                m.AcmeContactEmail = Str(acme["contactEmail"]);
                m.AcmeDirectoryUrl = Str(acme["directoryUrl"]);
                // Only the length is checked; the address format is not.
                if (m.AcmeContactEmail is { Length: > 254 })
                    errors.Add("mapping.certificates.acme.contactEmail is longer than 254 characters.");
                if (m.AcmeDirectoryUrl is { } url && !url.StartsWith("https://", StringComparison.Ordinal))
                    errors.Add("mapping.certificates.acme.directoryUrl must start with https://.");
            }
            // A missing files key adds nothing. A value that is present but not a list is reported
            // by the else branch below.
            if (certs["files"] is JsonArray files)
            {
                for (var i = 0; i < files.Count; i++)
                {
                    // The index in the message locates the bad entry, and the loop goes on with
                    // the next one.
                    if (files[i] is not JsonObject f)
                    {
                        errors.Add($"mapping.certificates.files[{i}] must be a mapping.");
                        continue;
                    }
                    Known(f, $"mapping.certificates.files[{i}]", errors, "domain", "certificate", "privateKey");
                    string? domain = Str(f["domain"]), certificate = Str(f["certificate"]), key = Str(f["privateKey"]);
                    // Checks presence and domain length only; the PEM text of certificate and key
                    // is not parsed here.
                    if (string.IsNullOrEmpty(domain) || domain.Length > 253 || string.IsNullOrEmpty(certificate) || string.IsNullOrEmpty(key))
                        errors.Add($"mapping.certificates.files[{i}] needs domain, certificate and privateKey.");
                    else
                        m.CertificateFiles.Add(new RestoreCertificateFile(domain, certificate, key));
                }
            }
            else if (certs["files"] is not null)
                errors.Add("mapping.certificates.files must be a list.");
            // Only valid entries count. With mode files and a single broken entry, both that
            // entry's error and this one are reported.
            if (mode == "files" && m.CertificateFiles.Count == 0)
                errors.Add("mapping.certificates.mode files needs at least one entry in files.");
        }

        if (Obj(root, "database", "mapping", errors) is { } db)
        {
            Known(db, "mapping.database", errors, "provider", "connectionStringEnv");
            m.DatabaseProvider = Str(db["provider"]);
            // Case-sensitive, so "sqlite" is rejected.
            if (m.DatabaseProvider is { } provider && !Providers.Contains(provider, StringComparer.Ordinal))
                errors.Add($"mapping.database.provider must be one of {string.Join(", ", Providers)}.");
            m.DatabaseConnectionStringEnv = Str(db["connectionStringEnv"]);
            if (m.DatabaseConnectionStringEnv is { } env && !EnvNameRegex.IsMatch(env))
                errors.Add("mapping.database.connectionStringEnv must be the name of an environment variable.");
        }

        if (Obj(root, "storage", "mapping", errors) is { } storage)
        {
            Known(storage, "mapping.storage", errors, "blobBackend", "s3");
            m.BlobBackend = Str(storage["blobBackend"]);
            if (m.BlobBackend is { } backend && !BlobBackends.Contains(backend, StringComparer.Ordinal))
                errors.Add($"mapping.storage.blobBackend must be one of {string.Join(", ", BlobBackends)}.");
            // The s3 block is read and checked whatever blobBackend says, including FileSystem or
            // no backend at all.
            if (Obj(storage, "s3", "mapping.storage", errors) is { } s3)
            {
                Known(s3, "mapping.storage.s3", errors, "endpoint", "bucket", "prefix");
                m.S3Endpoint = Str(s3["endpoint"]);
                m.S3Bucket = Str(s3["bucket"]);
                m.S3Prefix = Str(s3["prefix"]);
                if (m.S3Endpoint is { } endpoint && !(endpoint.StartsWith("https://", StringComparison.Ordinal) || endpoint.StartsWith("http://", StringComparison.Ordinal)))
                    errors.Add("mapping.storage.s3.endpoint must be an http(s) URL.");
                // Checked only when a bucket is given: "ab" fails and "abc" passes.
                if (m.S3Bucket is { Length: < 3 or > 63 })
                    errors.Add("mapping.storage.s3.bucket needs 3 to 63 characters.");
                if (m.S3Prefix is { Length: > 512 })
                    errors.Add("mapping.storage.s3.prefix is longer than 512 characters.");
            }
        }

        // Returned even when errors were recorded; Parse decides whether it is used.
        return m;
    }

    /// <summary>
    /// Yields only JSON strings; numbers, booleans, objects, arrays and null all read as null.
    /// </summary>
    private static string? Str(JsonNode? n)
    {
        return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    /// <summary>
    /// Key comparison is ordinal, so "HostNames" counts as unknown. The message lists the allowed
    /// names so the file can be corrected.
    /// </summary>
    private static void Known(JsonObject o, string path, List<string> errors, params string[] keys)
    {
        foreach (var e in o)
            if (!keys.Contains(e.Key, StringComparer.Ordinal))
                errors.Add($"{path}: unknown field '{e.Key}' (allowed: {string.Join(", ", keys)}).");
    }

    private static JsonObject? Obj(JsonObject parent, string key, string path, List<string> errors)
    {
        // A missing key and an explicit null both read as null here, so both count as an absent
        // section.
        if (parent[key] is null)
            return null;

        if (parent[key] is JsonObject o)
            return o;
        // A scalar or list where an object belongs is reported with its dotted path, for example
        // "mapping.database must be a mapping."
        errors.Add(path + "." + key + " must be a mapping.");
        return null;
    }
}

/// <summary>
/// One served TLS certificate carried by a mapping ("files" mode): PEM certificate
/// chain and private key for one domain of the new host.
/// </summary>
public sealed record RestoreCertificateFile(string Domain, string Certificate, string PrivateKey);
