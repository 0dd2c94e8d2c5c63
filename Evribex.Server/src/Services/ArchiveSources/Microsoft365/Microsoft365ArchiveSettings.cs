/*
 * Reads the stored JSON settings of a Microsoft 365 archive source, repairs them into a usable
 * form, checks them for the user interface and decides which mailbox folders a run covers. Parse
 * deserializes leniently and then always calls Normalize, so later code can rely on non-null
 * strings, a non-null user filter, cleaned pattern lists and clamped limits. Validate depends on
 * that normalized state and returns a readable reason or null. IsFolderIncluded and
 * FolderPatternMatches apply the include and exclude globs to slash-separated folder paths.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Evribex.Server.Services.ArchiveSources.Microsoft365;

/// <summary>Einstellungen einer Microsoft-365-Archivquelle (als JSON gespeichert).</summary>
public sealed class Microsoft365ArchiveSettings
{
    public const string SecretClientSecret = "clientSecret";
    public const string SecretCertificatePfx = "certificatePfx";
    public const string SecretCertificatePassword = "certificatePassword";
    /// <summary>
    /// These defaults replace stored values that are zero or negative before clamping.
    /// </summary>
    public const int DefaultMaxParallelMailboxes = 4;
    public const int DefaultRequestBudgetPerRun = 2000;
    public const int DefaultPageSize = 50;

    public System.DateTimeOffset? SinceUtc { get; set; }

    public static Microsoft365ArchiveSettings Parse(string? json)
    {
        Microsoft365ArchiveSettings s;
        try
        {
            s = string.IsNullOrWhiteSpace(json)
                ? new Microsoft365ArchiveSettings()
                : System.Text.Json.JsonSerializer.Deserialize<Microsoft365ArchiveSettings>(json, Json)
                  ?? new Microsoft365ArchiveSettings();
        }
        catch (System.Text.Json.JsonException) { throw new Microsoft365ArchiveException("Die Einstellungen der Microsoft-365-Quelle sind kein gültiges JSON."); }
        // Normalize also runs for empty input, so every path out of Parse yields the same cleaned
        // shape.
        s.Normalize();
        return s;
    }

    /// <summary>
    /// Uses the same options as Parse, so null members such as GroupId or SinceUtc are left out and
    /// the output reads back through Parse.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    private void Normalize()
    {
        TenantId = (TenantId ?? "").Trim();
        ClientId = (ClientId ?? "").Trim();
        // Any value other than a trimmed, case-insensitive "certificate", including null or a
        // typo, becomes "secret".
        CredentialType = string.Equals(CredentialType?.Trim(), "certificate", System.StringComparison.OrdinalIgnoreCase)
            ? "certificate" : "secret";
        Cloud = string.IsNullOrWhiteSpace(Cloud) ? "global" : Cloud.Trim().ToLowerInvariant();
        UserFilter ??= new Microsoft365UserFilter();
        // Unknown or missing modes fall back to "all".
        UserFilter.Mode = (UserFilter.Mode ?? "all").Trim().ToLowerInvariant() switch
        { "group" => "group", "list" => "list", _ => "all" };
        UserFilter.GroupId = UserFilter.GroupId?.Trim();
        // Blank entries are dropped, and names differing only in case collapse to the first
        // occurrence.
        UserFilter.Users = (UserFilter.Users ?? new()).Select(u => u?.Trim() ?? "")
            .Where(u => u.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        IncludeFolders = CleanPatterns(IncludeFolders);
        ExcludeFolders = CleanPatterns(ExcludeFolders);
        // For example, 0 becomes 4 and 40 becomes 16. RequestBudgetPerRun 5 becomes 10, and
        // PageSize 5000 becomes 1000.
        MaxParallelMailboxes = System.Math.Clamp(MaxParallelMailboxes <= 0 ? DefaultMaxParallelMailboxes : MaxParallelMailboxes, 1, 16);
        RequestBudgetPerRun = System.Math.Clamp(RequestBudgetPerRun <= 0 ? DefaultRequestBudgetPerRun : RequestBudgetPerRun, 10, 9000);
        PageSize = System.Math.Clamp(PageSize <= 0 ? DefaultPageSize : PageSize, 1, 1000);
    }

    /// <summary>
    /// Trimming the slashes makes "/Inbox/" and "Inbox" the same entry, and the case-insensitive
    /// Distinct matches the case-insensitive folder matching.
    /// </summary>
    private static System.Collections.Generic.List<string> CleanPatterns(System.Collections.Generic.List<string>? list) =>
        (list ?? new()).Select(p => (p ?? "").Trim().Trim('/'))
        .Where(p => p.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary><c>null</c> wenn gültig, sonst für die Oberfläche lesbarer Grund.</summary>
    public string? Validate()
    {
        if (TenantId.Length == 0) return "Tenant-ID fehlt.";
        // Allows only letters, digits, dots and hyphens, so a GUID passes, but the pattern does
        // not check that a domain exists.
        if (!Regex.IsMatch(TenantId, @"^[A-Za-z0-9.-]{1,253}$")) return "Tenant-ID ist ungültig (erwartet GUID oder verifizierte Domain).";
        if (ClientId.Length == 0) return "Client-ID (Anwendungs-ID) fehlt.";
        if (!System.Guid.TryParse(ClientId, out _)) return "Client-ID muss eine GUID sein.";
        // Guid.TryParse returns false for a null GroupId, so a missing group ID is rejected here.
        if (UserFilter.Mode == "group" && !System.Guid.TryParse(UserFilter.GroupId, out _) )
            return "Für den Benutzerfilter 'Gruppe' wird die Objekt-ID der Gruppe (GUID) benötigt.";
        if (UserFilter.Mode == "list" && UserFilter.Users.Count == 0)
            return "Für den Benutzerfilter 'Liste' wird mindestens ein Postfach benötigt.";
        return null;
    }

    /// <summary>
    /// Exclusion wins over inclusion, and an empty include list admits every folder that is not
    /// excluded. With include "Inbox" and exclude "Inbox/Spam", "Inbox/Spam/Old" is skipped and
    /// "Inbox/Bills" is kept.
    /// </summary>
    public bool IsFolderIncluded(string path) =>
        !ExcludeFolders.Any(p => FolderPatternMatches(p, path))
        && (IncludeFolders.Count == 0 || IncludeFolders.Any(p => FolderPatternMatches(p, path)));

    /// <summary>Ein Muster passt auf den Ordner selbst und alle Unterordner; <c>*</c> steht für beliebige Zeichen innerhalb einer Pfadstufe.</summary>
    public static bool FolderPatternMatches(string pattern, string path)
    {
        var regex = "^" + Regex.Escape(pattern.Trim().Trim('/')).Replace("\\*", "[^/]*") + "(/.*)?$";
        // Matching that exceeds 100 ms throws RegexMatchTimeoutException instead of running on.
        return Regex.IsMatch(path, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            System.TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read. Comments
    /// and trailing commas are tolerated in hand-edited JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
      ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public string TenantId { get; set; } = "";          // GUID oder verifizierte Domain
    public string ClientId { get; set; } = "";          // Anwendungs-ID
    /// <summary>«secret» oder «certificate».</summary>
    public string CredentialType { get; set; } = "secret";
    public string Cloud { get; set; } = "global";
    public Microsoft365UserFilter UserFilter { get; set; } = new();
    public System.Collections.Generic.List<string> IncludeFolders { get; set; } = new();  // Globmuster, „/“-getrennt, z. B. „Posteingang/Rechnungen/*“
    public System.Collections.Generic.List<string> ExcludeFolders { get; set; } = new();
    public bool SkipDeletedItems { get; set; } = true;
    public bool SkipJunk { get; set; } = true;
    public int MaxParallelMailboxes { get; set; } = DefaultMaxParallelMailboxes;
    public int RequestBudgetPerRun { get; set; } = DefaultRequestBudgetPerRun;
    public int PageSize { get; set; } = DefaultPageSize;
}

/// <summary>«all» (alle Postfächer), «group» (Objekt-ID einer Gruppe) oder «list» (einzelne Postfächer).</summary>
public sealed class Microsoft365UserFilter
{
    public string Mode { get; set; } = "all";
    public string? GroupId { get; set; }
    public System.Collections.Generic.List<string> Users { get; set; } = new();
}

public sealed class Microsoft365ArchiveException : System.Exception
{
    public Microsoft365ArchiveException(string message) : base(message) { }
}
