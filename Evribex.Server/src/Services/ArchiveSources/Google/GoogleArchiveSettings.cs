using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>Einstellungen einer Google-Workspace-Archivquelle (als JSON gespeichert).</summary>
public sealed class GoogleArchiveSettings
{
    public const int DefaultMaxParallelUsers = 4;
    public const int DefaultMaxMessagesPerRun = 500;
    /// <summary>Eigene Budgets unter den Gmail-Grenzen (250 Einheiten/s je Benutzer, 1 200 000/min je Projekt).</summary>
    public const int DefaultQuotaUnitsPerUserMinute = 12_000;
    public const int DefaultQuotaUnitsPerProjectMinute = 960_000;

    /// <summary>
    /// Blank input gives defaults; malformed JSON throws <see cref="JsonException"/>. The result is
    /// normalized but not validated.
    /// </summary>
    public static GoogleArchiveSettings Parse(string? json)
    {
        var s = string.IsNullOrWhiteSpace(json)
            ? new GoogleArchiveSettings()
            : JsonSerializer.Deserialize<GoogleArchiveSettings>(json, Json) ?? new GoogleArchiveSettings();
        s.Normalize();
        return s;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    private void Normalize()
    {
        AdminSubject = (AdminSubject ?? string.Empty).Trim();
        Domain = string.IsNullOrWhiteSpace(Domain) ? null : Domain.Trim().ToLowerInvariant();
        Customer = string.IsNullOrWhiteSpace(Customer) ? "my_customer" : Customer.Trim();
        OrgUnitPath = string.IsNullOrWhiteSpace(OrgUnitPath) ? null : OrgUnitPath.Trim();
        GroupEmail = string.IsNullOrWhiteSpace(GroupEmail) ? null : GroupEmail.Trim();
        Users = Clean(Users);
        LabelInclude = Clean(LabelInclude);
        LabelExclude = Clean(LabelExclude);
        MaxParallelUsers = Math.Clamp(MaxParallelUsers <= 0 ? DefaultMaxParallelUsers : MaxParallelUsers, 1, 16);
        MaxMessagesPerRun = Math.Clamp(MaxMessagesPerRun <= 0 ? DefaultMaxMessagesPerRun : MaxMessagesPerRun, 1, 10_000);
        QuotaUnitsPerUserMinute = QuotaUnitsPerUserMinute <= 0 ? DefaultQuotaUnitsPerUserMinute : QuotaUnitsPerUserMinute;
        QuotaUnitsPerProjectMinute = QuotaUnitsPerProjectMinute <= 0 ? DefaultQuotaUnitsPerProjectMinute : QuotaUnitsPerProjectMinute;
    }

    private static List<string> Clean(List<string>? list) =>
        (list ?? []).Select(v => (v ?? string.Empty).Trim()).Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Für die Oberfläche lesbare Gründe, warum die Einstellungen nicht genügen; leer wenn gültig.</summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        if (AdminSubject.Length == 0 || !AdminSubject.Contains('@'))
            problems.Add("An administrator address (admin subject) for the directory queries is required.");
        switch (UserFilter)
        {
            case GoogleUserFilterMode.OrgUnit when OrgUnitPath is null || !OrgUnitPath.StartsWith('/'):
                problems.Add("The user filter 'organizational unit' needs an OU path starting with '/'.");
                break;
            case GoogleUserFilterMode.Group when GroupEmail is null || !GroupEmail.Contains('@'):
                problems.Add("The user filter 'group' needs the group's e-mail address.");
                break;
            case GoogleUserFilterMode.List when Users.Count == 0:
                problems.Add("The user filter 'list' needs at least one mailbox.");
                break;
        }
        return problems;
    }

    /// <summary>
    /// Web defaults (camelCase, case-insensitive), enums as text, comments and trailing commas
    /// allowed in stored settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Administrator, in dessen Namen die Directory-Abfragen laufen (domainweite Delegation).</summary>
    public string AdminSubject { get; set; } = string.Empty;
    /// <summary>Workspace-Domain; leer ⇒ alle Domains des Kundenkontos (<see cref="Customer"/>).</summary>
    public string? Domain { get; set; }
    public string Customer { get; set; } = "my_customer";
    public GoogleUserFilterMode UserFilter { get; set; } = GoogleUserFilterMode.All;
    public string? OrgUnitPath { get; set; }
    public string? GroupEmail { get; set; }
    public List<string> Users { get; set; } = [];
    public bool IncludeSuspended { get; set; }
    /// <summary>Labels (Namen oder Kennungen); leer ⇒ alle.</summary>
    public List<string> LabelInclude { get; set; } = [];
    public List<string> LabelExclude { get; set; } = [];
    public bool IncludeSpamTrash { get; set; }
    /// <summary>Erstabruf nur ab diesem Tag (UTC).</summary>
    public DateTimeOffset? SinceUtc { get; set; }
    public int MaxParallelUsers { get; set; } = DefaultMaxParallelUsers;
    public int MaxMessagesPerRun { get; set; } = DefaultMaxMessagesPerRun;
    public int QuotaUnitsPerUserMinute { get; set; } = DefaultQuotaUnitsPerUserMinute;
    public int QuotaUnitsPerProjectMinute { get; set; } = DefaultQuotaUnitsPerProjectMinute;
}

/// <summary>Ein Gmail-Label: Kennung, Anzeigename, und ob es ein Benutzerlabel ist (sonst Systemlabel).</summary>
public sealed record GoogleLabel(string Id, string Name, bool IsUser);

/// <summary>
/// Fortsetzungsstand eines Postfachs (als JSON gespeichert): Phase "initial" (Nachrichtenliste mit
/// PageToken/Skip/Query) oder "incremental" (History ab HistoryId), dazu Backoff und Resync-Zähler.
/// </summary>
public sealed class GoogleSyncCursor
{
    /// <summary>Liest einen gespeicherten Stand; leer oder ungültig ergibt einen frischen Stand.</summary>
    public static GoogleSyncCursor Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new GoogleSyncCursor();
        try
        {
            var c = JsonSerializer.Deserialize<GoogleSyncCursor>(json, Json);
            if (c is null || (c.Phase != "initial" && c.Phase != "incremental")) return new GoogleSyncCursor();
            c.Skip = Math.Max(0, c.Skip);
            return c;
        }
        catch (JsonException)
        {
            return new GoogleSyncCursor();
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public string Phase { get; set; } = "initial";
    public string? HistoryId { get; set; }
    public string? PageToken { get; set; }
    public int Skip { get; set; }
    public string? Query { get; set; }
    public int RetryStreak { get; set; }
    public int Resyncs { get; set; }
}

/// <summary>Bildet Gmail-Labels auf Archivordner und IMAP-Flags ab.</summary>
public static class GoogleLabelMapper
{
    /// <summary>
    /// Der Ordner einer Nachricht: Entwurf, Gesendet, Spam und Papierkorb vor dem Posteingang, dann das
    /// erste Benutzerlabel (verschachtelte Labels tragen "/" wie Ordnerpfade), sonst "Archive" (Alle Nachrichten).
    /// </summary>
    public static string FolderFor(IReadOnlyList<string> labelIds, IReadOnlyDictionary<string, GoogleLabel> labels)
    {
        if (labelIds.Contains("DRAFT")) return "Drafts";
        if (labelIds.Contains("SENT")) return "Sent";
        if (labelIds.Contains("SPAM")) return "Junk";
        if (labelIds.Contains("TRASH")) return "Trash";
        if (labelIds.Contains("INBOX")) return ArchiveIngestSink.DefaultFolder;
        foreach (var id in labelIds)
            if (labels.TryGetValue(id, out var label) && label.IsUser && label.Name.Trim('/').Length > 0)
                return label.Name.Trim('/');
        return "Archive";
    }

    /// <summary>Gelesen (kein UNREAD), markiert (STARRED), Entwurf (DRAFT).</summary>
    public static IReadOnlyList<string> FlagsFor(IReadOnlyList<string> labelIds)
    {
        var flags = new List<string>(3);
        if (!labelIds.Contains("UNREAD")) flags.Add("\\Seen");
        if (labelIds.Contains("STARRED")) flags.Add("\\Flagged");
        if (labelIds.Contains("DRAFT")) flags.Add("\\Draft");
        return flags;
    }
}
