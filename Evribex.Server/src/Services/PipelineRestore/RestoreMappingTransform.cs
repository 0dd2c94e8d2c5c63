using System.Collections.Immutable;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigBackup;

namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// How one text in a restored backup was rewritten — the core of the report shown
/// to the administrator.
/// </summary>
public sealed record RestoreMappingChange(
    string File, string Kind, string From, string To, int Count);

/// <summary>
/// Rewrites a backup according to a <see cref="RestoreMapping"/>: configuration
/// files and the secrets bundle pass through one transform each, so a host name,
/// an IP address or a path is replaced wherever it occurs in them.
/// </summary>
/// <remarks>
/// A host name is a prefix-safe target: the pattern refuses matches that are embedded
/// in a longer name, so replacing <c>dns1.old.example</c> does not touch
/// <c>mail.dns1.old.example.org</c>, and the longest host names are replaced first
/// for the same reason. IP addresses keep their dotted neighbourhood out of the match
/// too. Paths are matched literally, and the doubled-separator spelling is replaced
/// first.
/// Everything that is replaced is recorded, so the result report is an account of
/// the changes rather than a promise about them.
/// </remarks>
public sealed class RestoreMappingTransform : ConfigBackupService.IRestoreTransform
{
    private readonly RestoreMapping _mapping;
    private readonly List<(string Kind, string From, string To, Regex Pattern)> _rules = [];
    private readonly HashSet<string> _excluded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _included = new(StringComparer.Ordinal);
    public RestoreMappingTransform(RestoreMapping mapping, bool includeCredentials = false)
    {
        _mapping = mapping;
        // An explicit request also fetches sections that are never part of a backup.
        if (includeCredentials)
        {
            _included.UnionWith(ConfigBackupSections.ExplicitOnlySections);
        }
        foreach (var (host, to) in mapping.Hostnames
                     .OrderByDescending(h => h.Key.Length))
        {
            _rules.Add((
                "hostname", host, to,
                new Regex(
                    @"(?<![A-Za-z0-9.\-])" + Regex.Escape(host) + @"(?![A-Za-z0-9\-]|\.[A-Za-z0-9])",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)));
        }
        foreach (var (address, to) in mapping.Ips
                     .OrderByDescending(h => h.Key.Length))
        {
            var digits = address.Contains(':') ? "0-9A-Fa-f:" : "0-9";
            _rules.Add((
                "ip", address, to,
                new Regex(
                    $"(?<![{digits}.])" + Regex.Escape(address) + $@"(?![{digits}]|\.[0-9])",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)));
        }
        foreach (var (path, to) in mapping.Paths
                     .OrderByDescending(h => h.Key.Length))
        {
            // A backslash or a drive letter marks a Windows path, which is matched without regard
            // to case; any other path is matched case-sensitively.
            var windows = path.Contains('\\') || (path.Length > 1 && path[1] == ':');
            var options = windows
                ? RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
                : RegexOptions.CultureInvariant;
            // A path written in JSON or a quoted string has every backslash doubled, so C:\data
            // becomes C:\\data; that spelling gets its own rule ahead of the single one.
            var doubled = path.Replace("\\", "\\\\");
            var doubledTo = to.Replace("\\", "\\\\");
            if (doubled != path)
            {
                _rules.Add(("path", doubled, doubledTo, new Regex(Regex.Escape(doubled), options)));
            }
            _rules.Add(("path", path, to, new Regex(Regex.Escape(path), options)));
        }
        // The certificates of the old deployment are not valid on the new host name —
        // the new one obtains them by itself, or brings its own files.
        if (mapping.CertificateMode is "acme" or "files")
        {
            // Excluded sections are skipped during restore, so the old certificates are never
            // written in acme or files mode.
            _excluded.Add("tls-certificates");
        }
    }

    /// <summary>Everything the transform changed; read after the restore is committed.</summary>
    public List<RestoreMappingChange> Changes { get; } = [];

    public IReadOnlySet<string> ExcludedSections => _excluded;

    public IReadOnlySet<string> IncludedSections => _included;

    public string Rewrite(string file, string text)
    {
        var taken = new List<(int Start, int End, string To)>();
        foreach (var (kind, from, to, pattern) in _rules)
        {
            var count = 0;
            // Every rule matches the original text; a match overlapping one taken by an earlier
            // rule is skipped, and the target is inserted as literal text.
            foreach (Match match in pattern.Matches(text))
            {
                var start = match.Index;
                var end = match.Index + match.Length;
                if (taken.Any(t => start < t.End && t.Start < end))
                {
                    continue;
                }
                taken.Add((start, end, to));
                count++;
            }
            if (count > 0)
            {
                Changes.Add(new RestoreMappingChange(file, kind, from, to, count));
            }
        }
        if (taken.Count == 0)
        {
            return text;
        }
        var builder = new StringBuilder();
        var position = 0;
        foreach (var (start, end, to) in taken.OrderBy(t => t.Start))
        {
            builder.Append(text, position, start - position).Append(to);
            position = end;
        }
        builder.Append(text, position, text.Length - position);
        return builder.ToString();
    }

    // ACME settings belong to the old deployment; when the mapping lets ACME issue
    // the certificates anew, the settings file is dropped instead of restored.
    private bool DropsFile(string rel) =>
        _mapping.CertificateMode == "acme" && rel == "acme-settings.json";
    void ConfigBackupService.IRestoreTransform.TransformPlain(
        SortedDictionary<string, byte[]> files, ConfigBackupRestoreResult result)
    {
        // The keys are copied first because files are removed and replaced while the loop runs.
        foreach (var rel in files.Keys.ToList())
        {
            // Only YAML files under config/ and anything under server/ are rewritten; every other
            // entry passes through untouched.
            var isConfig = rel.StartsWith("config/", StringComparison.Ordinal)
                           && rel.EndsWith(".yaml", StringComparison.Ordinal);
            var isServer = rel.StartsWith("server/", StringComparison.Ordinal);
            if (!isConfig && !isServer)
            {
                continue;
            }
            // The prefix is stripped so that only server/acme-settings.json matches, not a file of
            // that name deeper in the tree.
            if (isServer && DropsFile(rel["server/".Length..]))
            {
                files.Remove(rel);
                Changes.Add(new RestoreMappingChange(rel, "removed", "acme-settings.json",
                    "ACME settings of the mapping", 1));
                continue;
            }
            var text = Encoding.UTF8.GetString(files[rel]);
            var changed = Rewrite(rel, text);
            // Only a changed text is encoded back, so an untouched file keeps its exact original
            // bytes.
            if (!ReferenceEquals(text, changed) && text != changed)
            {
                files[rel] = Encoding.UTF8.GetBytes(changed);
            }
        }
    }

    void ConfigBackupService.IRestoreTransform.TransformSecrets(
        ConfigBackupSecretBundle bundle, ConfigBackupRestoreResult result)
    {
        foreach (var rel in bundle.Files.Keys.ToList())
        {
            // Install artifacts are left as they are.
            if (rel.StartsWith("install/", StringComparison.Ordinal))
            {
                continue;
            }
            // The first path segment is skipped, so acme-settings.json is dropped from any
            // top-level folder of the bundle; a name with no folder is never dropped.
            var cut = rel.IndexOf('/');
            if (cut > 0 && DropsFile(rel[(cut + 1)..]))
            {
                bundle.Files.Remove(rel);
                Changes.Add(new RestoreMappingChange("secrets/" + rel, "removed",
                    "acme-settings.json", "ACME settings of the mapping", 1));
                continue;
            }
            bundle.Files[rel] = Rewrite("secrets/" + rel, bundle.Files[rel]);
        }
        // Warnings apply only when certificates come from the backup and host names actually move.
        if (_mapping.CertificateMode != "backup" || _mapping.Hostnames.Count == 0)
        {
            return;
        }
        // Certificates are restored as they are, but the mapping moves their host
        // name, so every affected one is worth a warning.
        foreach (var tls in bundle.TlsCertificates)
        {
            // The lookup uses the dictionary's own comparer, which may differ from the
            // case-insensitive matching used for rewriting.
            if (_mapping.Hostnames.TryGetValue(tls.DomainName, out var to))
            {
                result.Warnings.Add($"The certificate for {tls.DomainName} is restored, but the mapping moves this host name to {to}; set certificates.mode to acme or files so the new name gets a valid certificate.");
            }
        }
    }
}
