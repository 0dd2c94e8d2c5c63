using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Evribex.Core.Domain;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi.Store;

// MAPI projection of the archive policy: the policy is expressed as MAPI
// retention tags that a client lists with its folders.
//
// Tags are deterministic: the per-age GUIDs derive from a prefixed SHA-256
// hash of the age value, and the two system tags are fixed constants.
public static class MapiRetentionTags
{
    // Message class of the retention configuration item.
    public const string ConfigMessageClass = "IPM.Configuration.MRM";

    // PR_RTN_FLAGS bit of an explicit archive tag.
    public const int ExplicitArchiveTagFlag = 0x10;

    // The system tags are fixed constants.
    public static readonly Guid NeverArchiveTag =
        new("3c5f8d2e-6a41-4b7e-9d0c-1e8a7f52b6c4");
    public static readonly Guid NeverDeleteTag =
        new("7b4e9c1a-3d52-4f8b-8e1a-2f9b6a41c7d5");

    // The personal archive ages: the tag GUID is derived from
    // 'evribex:archive-tag:personal:<age>'.
    public static readonly int[] PersonalAgeDays =
        [30, 90, 180, 365, 730, 1825];

    // Personal delete tags: the tag GUID is derived from
    // 'evribex:delete-tag:personal:<age>'.
    public static readonly int[] PersonalDeleteDays =
        [30, 90, 180, 365, 1825];

    // Reverse maps from a personal tag to its age, for every age from 1 to
    // 36500 days.
    private static readonly Lazy<Dictionary<Guid, int>> AgeByPersonalTag =
        new(() =>
        {
            // Ages beyond 36500 days, including policy ages up to 24855 clamped by PolicyAgeOf,
            // are not in this map, so ArchiveAgeOf returns null for their personal tags.
            var map = new Dictionary<Guid, int>(36500);
            // Building the map hashes 36500 strings once, on first lookup; Lazy makes that build
            // run once even under concurrent callers.
            for (var d = 1; d <= 36500; d++)
                map[ArchiveTagFor(d, isDefault: false)] = d;
            return map;
        });

    private static readonly Lazy<Dictionary<Guid, int>> AgeByDeleteTag =
        new(() =>
        {
            var map = new Dictionary<Guid, int>(36500);
            for (var d = 1; d <= 36500; d++)
                map[DeleteTagFor(d)] = d;
            return map;
        });

    public static Guid ArchiveTagFor(int days, bool isDefault)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"evribex:archive-tag:{(isDefault ? "default" : "personal")}:{days}"));
        // The first 16 bytes of the hash become the GUID, so the same age and kind always yield
        // the same tag across restarts and servers.
        return new Guid(h.AsSpan(0, 16));
    }

    public static Guid DeleteTagFor(int days)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"evribex:delete-tag:personal:{days}"));
        return new Guid(h.AsSpan(0, 16));
    }

    // Inverse lookup: the age a personal archive tag stands for; null for
    // every other GUID.
    public static int? ArchiveAgeOf(Guid tag) =>
        AgeByPersonalTag.Value.TryGetValue(tag, out var days) ? days : null;

    // Same for the delete tags.
    public static int? DeleteTagAgeOf(Guid tag) =>
        AgeByDeleteTag.Value.TryGetValue(tag, out var days) ? days : null;

    // The server's archive age, clamped into 1..24855 days.
    public static int PolicyAgeOf(ArchiveConfig cfg) =>
        Math.Clamp(cfg.AgeDays, 1, 24855);

    // The tag set `GET /retention-tags` serves: optionally the delete tags,
    // then (with the policy on) the server policy as the default archive tag,
    // the same age as a personal tag and the other personal ages, and
    // finally the never-archive tag.
    public static IReadOnlyList<Tag> TagsOf(
        ArchiveConfig cfg, bool german, bool includeDeleteTags = false)
    {
        // A null or disabled config yields an empty list, so not even the never tags are served.
        if (cfg is null || !cfg.Enabled)
            return Array.Empty<Tag>();
        var tags = new List<Tag>();
        if (includeDeleteTags)
        {
            // Delete tags are not part of the archive policy set.
            foreach (var days in PersonalDeleteDays)
                tags.Add(new Tag(
                    DeleteTagFor(days),
                    german ? $"Nach {days} Tagen löschen"
                           : $"Delete after {days} days",
                    german ? $"Ordner oder Element nach {days} Tagen löschen (wiederherstellbar)"
                           : $"Delete the folder or item after {days} days (recoverable)",
                    "Personal", days, IsArchive: false, IsVisible: true));
            tags.Add(new Tag(
                NeverDeleteTag,
                german ? "Nie löschen" : "Never delete",
                german ? "Ordner oder Element wird nie automatisch gelöscht"
                       : "The folder or item is never deleted automatically",
                "Personal", null, IsArchive: false, IsVisible: true));
        }
        // Clamped so that a zero, negative or oversized configured age still produces a valid tag;
        // 0 becomes 1 and 30000 becomes 24855.
        var days_ = PolicyAgeOf(cfg);
        if (cfg.PolicyEnabled)
        {
            // The ageing block: the server policy as the default tag, every
            // personal age that is not the policy age.
            tags.Add(new Tag(
                ArchiveTagFor(days_, isDefault: true),
                german ? $"Standard: nach {days_} Tagen archivieren"
                       : $"Default: move to archive after {days_} days",
                german ? "Archivrichtlinie des Servers"
                       : "Archive policy of the server",
                "All", days_, IsArchive: true, IsVisible: false));
            tags.Add(new Tag(
                ArchiveTagFor(days_, isDefault: false),
                german ? $"Nach {days_} Tagen archivieren"
                       : $"Move to archive after {days_} days",
                german ? "Ordner wieder in die Archivrichtlinie aufnehmen"
                       : "Include the folder in the archive policy again",
                "Personal", days_, IsArchive: true, IsVisible: true));
            // The policy age already went in as a personal tag above, so it is skipped here; if it
            // equals one of the listed ages, e.g. 365, the list yields five more tags instead of
            // six.
            foreach (var days in PersonalAgeDays.Where(d => d != days_))
                tags.Add(new Tag(
                    ArchiveTagFor(days, isDefault: false),
                    german ? $"Nach {days} Tagen archivieren"
                           : $"Move to archive after {days} days",
                    german ? $"Ordner oder Element nach {days} Tagen ins Online-Archiv verschieben"
                           : $"Move the folder or item to the online archive after {days} days",
                    "Personal", days, IsArchive: true, IsVisible: true));
        }
        // The never tag is emitted unconditionally: a folder carrying it
        // must resolve even with the policy off.
        tags.Add(new Tag(
            NeverArchiveTag,
            german ? "Nie archivieren" : "Never move to archive",
            german ? "Ordner wird nie ins Online-Archiv verschoben"
                   : "The folder is never moved to the online archive",
            "Personal", null, IsArchive: true, IsVisible: true));
        return tags;
    }

    // The GoBD retention: the larger of the domain's and the tenant's
    // retention days, or 0 when no lock mode is set or no days are configured.
    public static int GoBdRetentionDays(MailDomain? domain, Tenant? tenant)
    {
        // The domain's lock mode wins outright when set, while the days take the larger of the two
        // sources, so a domain can lengthen the tenant's period but not shorten it.
        var mode = domain?.RetentionLockMode ?? tenant?.DefaultLockMode
                   ?? BlobLockMode.None;
        var days = Math.Max(domain?.RetentionDays ?? 0,
                            tenant?.DefaultRetentionDays ?? 0);
        // A lock mode without days, or days without a lock mode, both give 0, which BuildXml turns
        // into an empty hold comment.
        return mode is not BlobLockMode.None && days > 0 ? days : 0;
    }

    // The RetentionTags.xml body: the retention hold (with the GoBD comment
    // when locked), the non-archive tags as policy tags, the personal archive
    // tags, and the default archive tag.
    public static string BuildXml(
        IReadOnlyList<Tag> tags, int gobdDays, bool german)
    {
        var archiveHold = gobdDays > 0
            ? (german
                ? $"Revisionssichere Aufbewahrung (GoBD): Nachrichten bleiben {gobdDays} Tage unveränderbar gespeichert."
                : $"Compliance retention: messages are kept unchangeable for {gobdDays} days.")
            : string.Empty;
        var data = new XElement("Data",
            new XElement("RetentionHold",
                new XAttribute("Enabled", "False"),
                new XAttribute("RetentionComment", archiveHold),
                new XAttribute("RetentionUrl", string.Empty)));
        // Delete and never-delete tags are the only non-archive tags, so they land as PolicyTag;
        // the order within each group follows the list from TagsOf.
        foreach (var t in tags.Where(t => !t.IsArchive))
            data.Add(TagElement("PolicyTag", t));
        // Personal archive tags, including the never-archive tag, are written before the default
        // so that it ends the data block.
        foreach (var t in tags.Where(t => t.IsArchive && t.Type != "All"))
            data.Add(TagElement("ArchiveTag", t));
        // Only the first "All" archive tag becomes the default; TagsOf emits at most one, and with
        // the policy off none is written.
        if (tags.FirstOrDefault(t => t.IsArchive && t.Type == "All") is { } dflt)
            data.Add(TagElement("DefaultArchiveTag", dflt));
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("UserConfiguration",
                new XElement("Info",
                    new XAttribute("version", "Exchange.12"),
                    data)));
        // A StringWriter reporting UTF-8 keeps the declaration at utf-8.
        using var w = new Utf8Writer();
        // DisableFormatting keeps the body on one line with no added whitespace.
        doc.Save(w, SaveOptions.DisableFormatting);
        return w.ToString();
    }

    private sealed class Utf8Writer : StringWriter
    {
        /// <summary>
        /// Without this override a StringWriter reports UTF-16 and the saved declaration would say
        /// utf-16.
        /// </summary>
        public override Encoding Encoding => Encoding.UTF8;
    }

    private static XElement TagElement(string name, Tag t)
    {
        var tag = new XElement(name,
            new XAttribute("Guid", t.Id.ToString("D")),
            new XAttribute("Name", t.Name),
            new XAttribute("Comment", t.Comment),
            new XAttribute("Type", t.Type),
            new XAttribute("MustDisplayComment", "False"),
            new XAttribute("IsVisible", t.IsVisible ? "True" : "False"),
            new XAttribute("OptedInto", "False"));
        // Tags without an age, the never-archive and never-delete tags, get no ContentSettings and
        // thus no expiry.
        if (t.Days is { } days)
            tag.Add(new XElement("ContentSettings",
                new XAttribute("Guid", ContentGuid(t.Id).ToString("D")),
                new XAttribute("ExpiryAgeLimit", days),
                new XAttribute("MessageClass", "*")));
        return tag;
    }

    private static Guid ContentGuid(Guid tag)
    {
        // The content-settings GUID is hashed from the tag GUID, so it stays stable and differs
        // from the tag's own ID.
        var h = SHA256.HashData(tag.ToByteArray());
        return new Guid(h.AsSpan(0, 16));
    }

    public sealed record Tag(
        Guid Id,
        string Name,
        string Comment,
        string Type,
        int? Days,
        bool IsArchive,
        bool IsVisible);
}
