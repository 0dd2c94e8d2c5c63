namespace Evribex.Security.EmailAuth;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

/// <summary>
/// Public Suffix List lookups: public suffixes and organizational domains,
/// as DMARC alignment needs them.
/// </summary>
/// <remarks>
/// A local copy of public_suffix_list.dat is embedded in the assembly as a
/// resource, so there is no network call or external helper. Loaded once, on
/// first use.
///
/// The embedded list mixes ASCII ("com") and Unicode ("рф") rules, and owner
/// names arrive in both forms. Everything is fed through IdnMapping so "xn--p1ai"
/// and the Cyrillic spelling land on the same rule; ASCII input short-circuits
/// without touching the mapper. Grammar quirks (!exceptions, *.wildcards) are
/// handled by walking from the longest candidate suffix down.
/// </remarks>
public sealed class PublicSuffixList
{
    /// <summary>Manifest resource name of the embedded list.</summary>
    public const string ResourceName = "Evribex.Security.EmailAuth.public_suffix_list.dat";

    /// <summary>
    /// Loaded once; ExecutionAndPublication keeps concurrent first callers from parsing the
    /// resource twice.
    /// </summary>
    private static readonly Lazy<PublicSuffixList> s_default = new(LoadEmbedded, LazyThreadSafetyMode.ExecutionAndPublication);
    // Allow unassigned code points so a list entry in a script newer than the
    // current BCL Unicode database still parses.
    private static readonly IdnMapping s_idn = new() { AllowUnassigned = true };

    private readonly HashSet<string> _rules;
    private readonly HashSet<string> _wildcards;
    private readonly HashSet<string> _exceptions;

    private PublicSuffixList(HashSet<string> rules, HashSet<string> wildcards, HashSet<string> exceptions)
    {
        _rules = rules;
        _wildcards = wildcards;
        _exceptions = exceptions;
    }

    public static PublicSuffixList Default => s_default.Value;

    /// <summary>Total number of rules: normal, wildcard and exception.</summary>
    public int RuleCount => _rules.Count + _wildcards.Count + _exceptions.Count;

    /// <summary>Parses the text of a public_suffix_list.dat file.</summary>
    public static PublicSuffixList Parse(string listText)
    {
        var rules = new HashSet<string>(StringComparer.Ordinal);
        var wildcards = new HashSet<string>(StringComparer.Ordinal);
        var exceptions = new HashSet<string>(StringComparer.Ordinal);

        using var reader = new StringReader(listText ?? string.Empty);
        while (reader.ReadLine() is { } rawLine)
        {
            var line = rawLine.Trim();
            // Only the first token of a line is the rule; text after whitespace is ignored.
            var ws = line.IndexOfAny([' ', '\t']);
            if (ws >= 0)
                line = line.Substring(0, ws); // keep only the first token
            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
                continue;

            if (line[0] == '!')
            {
                // Rules are stored in A-label form so lookups, which also go through ToAscii,
                // match Unicode and punycode alike.
                var rule = ToAscii(line.Substring(1));
                if (rule.Length > 0)
                    exceptions.Add(rule);
            }
            else if (line.StartsWith("*.", StringComparison.Ordinal))
            {
                var rule = ToAscii(line.Substring(2));
                if (rule.Length > 0)
                    wildcards.Add(rule);
            }
            else
            {
                var rule = ToAscii(line);
                if (rule.Length > 0)
                    rules.Add(rule);
            }
        }

        return new PublicSuffixList(rules, wildcards, exceptions);
    }

    /// <summary>Returns the public suffix of <paramref name="domain"/>
    /// (e.g. "co.jp" for "mail.example.co.jp"); empty when the domain has no
    /// labels.</summary>
    public string GetPublicSuffix(string domain)
    {
        var labels = SplitLabels(domain);
        if (labels.Length == 0)
        {
            return string.Empty;
        }

        var n = PublicSuffixLabelCount(labels);
        // Never empty for a non-empty label array: the count is at least 1, and at most
        // labels.Length.
        return string.Join('.', labels[^n..]);
    }

    /// <summary>Returns the organizational domain: public suffix plus one
    /// more label (e.g. "example.co.jp" for "mail.example.co.jp"). This IS
    /// DMARC's organizational domain, which is what alignment compares.
    ///
    /// A host that IS a public suffix has no registrable base; it maps to
    /// THE SUFFIX ITSELF here (so plain equality still works), and callers
    /// that need the distinction — DMARC — must consult
    /// <see cref="IsPublicSuffix"/>.</summary>
    public string GetOrganizationalDomain(string domain)
    {
        var labels = SplitLabels(domain);
        if (labels.Length == 0)
            return string.Empty;

        var suffixCount = PublicSuffixLabelCount(labels);
        // The host is itself a suffix, e.g. "co.jp"; it is returned whole instead of indexing past
        // the label array.
        if (suffixCount >= labels.Length)
            return string.Join('.', labels);

        return string.Join('.', labels[^(suffixCount + 1)..]);
    }

    /// <summary>True when the host itself is nothing but a public suffix
    /// ("com", "co.jp", "xn--p1ai") — i.e. it has no private base label and
    /// therefore no organizational domain.</summary>
    public bool IsPublicSuffix(string domain)
    {
        var labels = SplitLabels(domain);
        return labels.Length > 0 && PublicSuffixLabelCount(labels) >= labels.Length;
    }

    /// The length (in labels) of the public suffix: walk from the longest
    /// suffix down to the first matching rule.
    /// !exception >> longest rule (normal or *.wildcard) >> default = 1.
    private int PublicSuffixLabelCount(string[] labels)
    {
        var count = labels.Length;
        // Starting at i = 0 tries the longest candidate first, so the first hit is the longest
        // matching rule.
        for (var i = 0; i < count; i++)
        {
            var candidate = string.Join('.', labels[i..]);
            if (_exceptions.Contains(candidate))
            {
                return count - i - 1; // exception: the suffix is one label shorter
            }

            if (_rules.Contains(candidate))
            {
                return count - i;
            }

            // i + 1 < count keeps a wildcard from matching with nothing for "*" to stand for.
            if (i + 1 < count
                && _wildcards.Contains(string.Join('.', labels[(i + 1)..])))
            {
                return count - i; // "*.<rest>" matched one label before <rest>
            }
        }

        return 1; // default implicit rule "*": the TLD alone
    }

    private static string[] SplitLabels(string domain)
    {
        var ascii = ToAscii(domain);
        // RemoveEmptyEntries drops empty labels, so "a..com" yields ["a", "com"].
        return ascii.Length == 0 ? [] : ascii.Split('.', StringSplitOptions.RemoveEmptyEntries);
    }

    // Every string that may contain non-ASCII owner names goes through here
    // once; pure-ASCII labels return before the mapping allocations.
    private static string ToAscii(string value)
    {
        // Outer dots are trimmed, so a trailing FQDN dot as in "example.com." does not produce an
        // empty label.
        var normalized = (value ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        var ascii = true;
        foreach (var c in normalized)
        {
            if (c > 0x7f)
            {
                ascii = false;
                break;
            }
        }

        if (ascii)
        {
            return normalized;
        }

        try
        {
            // Lowered again so the result matches stored rules, which are lowered the same way.
            return s_idn.GetAscii(normalized).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            // An unmappable name keeps its Unicode form and so matches no stored A-label rule.
            return normalized; // unmappable — keep the lowered form
        }
    }

    private static PublicSuffixList LoadEmbedded()
    {
        using var stream = typeof(PublicSuffixList).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            // A missing resource gives an empty list; every lookup then falls back to the implicit
            // "*" rule, a one-label suffix.
            return Parse(string.Empty);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }
}
