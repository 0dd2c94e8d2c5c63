using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Secret references (<c>{secretRef: …}</c>) in the management repository, the counter piece
/// of secret handling on the server: the secret <b>value</b> lives in the vault of the
/// administration CLI (<c>evribex-secrets</c>), the repository only carries a reference.
/// The server resolves refs for the current state (protected → administrator fingerprint,
/// otherwise CLI plaintext) and collects the refs of the desired state when applying so
/// the CLI can supply the values.
/// </summary>
public static class ConfigSecrets
{
    /// <summary>Fixed prefix for server-side environment variables; other names (POSIX convention) do not resolve on the server.</summary>
    public const string ServerEnvPrefix = "EVRIBEX_SECRET_";

    /// <summary>Subfolder of the server's config data directory for secret files (<c>file:</c> refs).</summary>
    public const string ServerSecretsFolder = "secrets";

    /// <summary>The referenced location of a secret reference (<c>env:NAME</c> / <c>file:path</c>), <c>null</c> if it is no valid reference.</summary>
    public static string? RefKey(JsonObject secretRef)
    {
        // A ref with both 'env' and 'file', or with any extra property, is not valid.
        if (secretRef.Count != 1)
            return null;

        // The name is trimmed, so " X " and "X" give the same key.
        if (secretRef["env"] is JsonValue e && e.TryGetValue(out string? name) && !string.IsNullOrWhiteSpace(name))
            return "env:" + name.Trim();
        if (secretRef["file"] is JsonValue f && f.TryGetValue(out string? file) && !string.IsNullOrWhiteSpace(file))
            return "file:" + file.Trim();

        return null;
    }

    /// <summary>
    /// Resolves a referenced location: <paramref name="supplied"/> first (what the authorized
    /// administration CLI uploaded), then the server's own sources. <c>env:</c> on the server
    /// only sees the <c>EVRIBEX_SECRET_</c> prefix; <c>file:</c> only relative paths below
    /// <paramref name="dataDirectory"/>/<see cref="ServerSecretsFolder"/> (no escape via
    /// <c>..</c> or absolute paths). Error message without the value, for failure texts.
    /// </summary>
    public static string? Resolve(string refKey, IReadOnlyDictionary<string, string>? supplied, string dataDirectory, Func<string, string?> readEnv, out string? error)
    {
        error = null;
        // A supplied value wins over the server's own sources, even for prefixed variables.
        if (supplied is not null && supplied.TryGetValue(refKey, out var suppliedValue))
            return suppliedValue;

        if (refKey.StartsWith("env:", System.StringComparison.Ordinal))
        {
            var name = refKey[4..];
            // The prefix check is ordinal and case-sensitive.
            if (!name.StartsWith(ServerEnvPrefix, System.StringComparison.Ordinal))
            {
                error = $"Environment variable '{name}' was not supplied by the client. On the server only variables starting with {ServerEnvPrefix} are read.";
                return null;
            }
            var value = readEnv(name);
            if (value is null)
                error = $"Environment variable '{name}' is not set (client or server).";
            return value;
        }

        if (refKey.StartsWith("file:", System.StringComparison.Ordinal))
        {
            var relative = refKey[5..].Replace('\\', '/');
            // Rejects rooted paths, ".." segments and empty segments (leading, doubled or trailing
            // '/') before any path is built.
            if (Path.IsPathRooted(relative) || relative.Split('/').Any(p => p == ".." || p == ""))
            {
                error = $"Secret file '{relative}' was not supplied by the client. On the server only relative paths below <data>/{ServerSecretsFolder}/ are read.";
                return null;
            }
            var baseDir = Path.GetFullPath(Path.Combine(dataDirectory, ServerSecretsFolder));
            var path = Path.GetFullPath(Path.Combine(baseDir, relative));
            // Checked again after normalization. The appended separator stops a sibling such as
            // "secretsX" from passing as being inside "secrets".
            if (!path.StartsWith(baseDir + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                error = $"Secret file '{relative}' was neither supplied by the client nor found in <data>/{ServerSecretsFolder}/.";
                return null;
            }
            // Only trailing CR/LF is stripped, so a file ending in a newline yields the bare
            // value; other whitespace is kept.
            return File.ReadAllText(path, Encoding.UTF8).TrimEnd('\r', '\n');
        }

        // Reached for keys with neither prefix and not supplied.
        error = "secretRef needs exactly one of 'env' or 'file'.";
        return null;
    }

    /// <summary>
    /// Dedicated administration CLI: resolves the referenced locations against its own vault
    /// (<c>env:NAME</c> directly with its own environment variables, <c>file:…</c> with the
    /// configured secrets folder of the vault (<paramref name="baseDirectory"/>)) into a set
    /// ready for upload. Unresolvable references are reported, except those the server can
    /// resolve itself (<c>EVRIBEX_SECRET_</c> variables and relative files).
    /// </summary>
    public static Dictionary<string, string> ResolveLocally(IEnumerable<string> refKeys, Func<string, string?> readEnv, string baseDirectory, List<string> errors)
    {
        var resolved = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var key in refKeys.Distinct(System.StringComparer.Ordinal))
        {
            if (key.StartsWith("env:", System.StringComparison.Ordinal))
            {
                // Reads the full name, without requiring the server prefix.
                var value = readEnv(key[4..]);
                if (value is not null)
                    resolved[key] = value;
                else if (!key[4..].StartsWith(ServerEnvPrefix, System.StringComparison.Ordinal))
                    errors.Add($"Environment variable '{key[4..]}' is not set.");
            }
            else if (key.StartsWith("file:", System.StringComparison.Ordinal))
            {
                var file = key[5..];
                // Rooted paths are used as they are, relative ones are read below the vault
                // folder. A missing relative file is not reported, since the server may find it
                // below its own secrets folder.
                var path = Path.IsPathRooted(file) ? file : Path.Combine(baseDirectory, file);
                if (File.Exists(path))
                    resolved[key] = File.ReadAllText(path, Encoding.UTF8).TrimEnd('\r', '\n');
                else if (Path.IsPathRooted(file))
                    errors.Add($"Secret file '{file}' not found.");
            }
        }
        return resolved;
    }

    /// <summary>All locations referenced by a config set.</summary>
    public static IEnumerable<string> CollectRefKeys(ConfigDocumentSet set)
    {
        // Yields a key once per occurrence, duplicates included.
        foreach (var resource in set.Resources)
            foreach (var key in Collect(resource.Spec))
                yield return key;
    }

    /// <summary>
    /// Administrator-bound fingerprint of a protected value: keyed hash HMAC-SHA256 of the
    /// resolved value over the binding data (resource key and path). Stable (so diffs stay
    /// stable), non-reversible.
    /// </summary>
    public static string Fingerprint(byte[] key, string resourceKey, string path, string value)
        => Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(resourceKey + "#" + path + "\n" + value)));

    internal static IEnumerable<string> Collect(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            if (ConfigJson.IsSecretRef(o))
            {
                // A secretRef object yields at most one key, and its content is never descended
                // into.
                var key = RefKey((JsonObject)o["secretRef"]!);
                if (key is not null)
                    yield return key;
                yield break;
            }
            foreach (var kv in o)
                foreach (var key in Collect(kv.Value))
                    yield return key;
        }
        else if (node is JsonArray a)
        {
            foreach (var item in a)
                foreach (var key in Collect(item))
                    yield return key;
        }
    }
}
