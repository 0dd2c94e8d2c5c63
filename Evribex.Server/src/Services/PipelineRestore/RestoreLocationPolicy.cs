using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Server.Services.DataBackup;

namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// The pipeline's single policy on where a restore in the UI must not look:
/// no UNC/SMB resource leaves the server just because a signed-in user typed
/// it. Such a source may be used by the deployment CLI with materials the
/// operator holds (provisioning, containers, disaster recovery), where the
/// machine identity is the accountable actor; it must never be reachable from
/// a browser restore, where an administrator could point the service account
/// at an attacker-controlled share and leak its NetNTLM challenge.
///
/// Two callers, one rule set: the preflight check the signed-in client runs
/// against every location it typed, and the endpoint guard of the HTTP API.
/// </summary>
public static class RestoreLocationPolicy
{
    /// <summary>
    /// True when <paramref name="location"/> would make protect-data read from
    /// or write to a network share: UNC paths (\\server\...), the file: URI
    /// form that addresses one, and mixed-separator spellings of such a path.
    /// Local paths and web locations are not network shares.
    /// </summary>
    public static bool IsRemoteShare(string location)
    {
        // Null or blank input is not a share, so callers need no null check before calling.
        var source = (location ?? string.Empty).Trim();
        if (source.Length == 0)
            return false;
        if (source.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            // File URIs address shares through the Uri host (file://server/share)
            // or literally through UNC syntax (file://///server/share). Paths
            // that are not valid URIs count as remote, since they cannot be
            // shown to name a local file anyway.
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
                return true;
            if (uri.IsUnc)
                return true;
            if (!string.IsNullOrEmpty(uri.Host) && !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;
            // A local file URI is reduced to its path and then runs through the same separator
            // checks as a plain path.
            source = uri.LocalPath;
        }
        if (source.StartsWith(@"\\", StringComparison.Ordinal))
            return true;
        // Two forward slashes name a share only on Windows; elsewhere "//x" is an ordinary
        // absolute path.
        if (source.StartsWith("//", StringComparison.Ordinal) && OperatingSystem.IsWindows())
            return true;
        // Mixed separators are how a hostname is obfuscated past the
        // back-then-forward forms above ("\/\/server/share").
        if (source.StartsWith(@"\/", StringComparison.Ordinal) || source.StartsWith(@"/\", StringComparison.Ordinal))
            return true;
        // The NT object-namespace prefix reaches a share as well ("\??\UNC\server\share").
        if (source.Replace('/', '\\').StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// The roots under which a UI restore is allowed to reach through a
    /// network share: the server's own configured data backup targets.
    /// System Administrators retarget them themselves in Settings, so they own
    /// their trust; S3 targets never count here, because they are not SMB.
    /// Empty means none are configured, which is the common installation, and
    /// then every remote share is rejected.
    /// </summary>
    public static IReadOnlyList<string> ConfiguredSharePaths(IServiceProvider services)
    {
        var backups = services.GetService<DataBackupService>();
        // A missing backup service or no usable targets yields an empty list, which makes every
        // remote share rejected.
        return backups?.Settings.Targets
                .Where(t => t.Kind != "s3"
                    && !string.IsNullOrWhiteSpace(t.Path))
                .Select(t => t.Path!)
                .ToList()
            ?? [];
    }

    /// <summary>
    /// Why the UI must not reach this location, or null when it is free to use
    /// it. A share qualifies when it is a configured backup target itself or
    /// sits below it, compared case-insensitively, slash-normalised so the two
    /// spellings of a UNC path count alike; paths with "." or ".." segments
    /// never qualify.
    /// </summary>
    public static string? CheckUntrusted(string location, IReadOnlyList<string> configuredShares)
    {
        if (!IsRemoteShare(location))
            return null;
        // A location with "." or ".." segments normalises to null and skips the loop, so it can
        // never match a configured root.
        var canonical = Normalize(location);
        if (canonical != null)
        {
            foreach (var share in configuredShares)
            {
                var root = Normalize(share);
                // Roots of two characters or fewer, such as "\\" from a bare UNC prefix, are
                // skipped; otherwise they would admit every share.
                if (root is null || root.Length <= 2)
                    continue;
                // Matching requires the root itself or root plus a separator; e.g. root
                // "\\srv\bak" admits "\\srv\bak\x" but not "\\srv\bakup".
                if (string.Equals(canonical, root, StringComparison.OrdinalIgnoreCase)
                    || canonical.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase))
                    return null;
            }
        }

        // Deliberately generic: no share name, path, host or target count of
        // the server's configuration goes back to the typing user.
        return "SMB/UNC locations are only accepted when they are a configured data backup target (Sicherung & Wiederherstellung > Zeitpläne & Ziele) or when they are given on the server itself (EVRIBEX_RESTORE_FROM, EVRIBEX_RESTORE_DATA_FROM).";
    }

    private static string? Normalize(string path)
    {
        var canonical = path.Trim();
        if (canonical.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(canonical, UriKind.Absolute, out var uri))
            canonical = uri.LocalPath;
        // Both separators become backslashes and trailing ones are dropped, so "//srv/bak/" and
        // "\\srv\bak" compare equal.
        canonical = canonical.Replace('/', '\\');
        return canonical.Split('\\').Any(p => p == "." || p == "..") ? null : canonical.TrimEnd('\\');
    }
}
