/*
 * Archives one IMAP account into an ingest sink in bounded passes. Settings come from the source's
 * JSON and the password from the source's secret store; each operation opens its own authenticated
 * ImapClient through ConnectAsync and disposes it when done. A sync lists the folders to archive,
 * opens each read-only and searches for UIDs above the folder's saved mark. It hands up to
 * BatchSize messages to the sink with a lazy body loader, then writes the new marks into the
 * cursor string returned in SyncResult. That cursor is the only state carried from one pass to the
 * next.
 */
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evribex.Server.Services.ArchiveSources.Imap;

/// <summary>
/// Settings of an IMAP archive source (SettingsJson); the password is the secret "password".
/// </summary>
public sealed record ImapArchiveSettings(
    string Host,
    int Port,
    string Security,
    string Username,
    IReadOnlyList<string> Folders)
{
    /// <summary>
    /// Reads each setting leniently: non-string values read as empty, and a null or blank json
    /// parses as an empty object, so every setting ends up with a default.
    /// </summary>
    public static ImapArchiveSettings Parse(string? json)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var root = doc.RootElement;
        // Local helper returning the trimmed string value of a property, or empty when it is
        // missing or not a string.
        string Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : string.Empty;
        // Security is lowercased and defaults to "ssl" when empty; any other text is kept as
        // written.
        var security = Text("security").ToLowerInvariant() is { Length: > 0 } s ? s : "ssl";
        // Port order: a JSON number in 1..65535, else a numeric string in that range, else 993 for
        // "ssl" and 143 otherwise. Example: {"security":"starttls","port":"0"} fails both range
        // checks and gives 143.
        var port = root.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) && n is > 0 and < 65536 ? n
            : int.TryParse(Text("port"), out var t) && t is > 0 and < 65536 ? t
            : security == "ssl" ? 993 : 143;
        // Folders may be a JSON array of strings, with blanks dropped, or one string split on
        // commas and newlines, so "INBOX, Archive" gives ["INBOX","Archive"]. An empty list means
        // every folder.
        var folders = root.TryGetProperty("folders", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0).ToList()
            : Text("folders").Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return new ImapArchiveSettings(Text("host"), port, security, Text("username"), folders);
    }

    /// <summary>
    /// "starttls" and "none" map directly; every other value, including "ssl", connects with
    /// implicit TLS.
    /// </summary>
    public SecureSocketOptions SocketOptions => Security switch
    {
        "starttls" => SecureSocketOptions.StartTls,
        "none" => SecureSocketOptions.None,
        _ => SecureSocketOptions.SslOnConnect,
    };

    /// <summary>The account key: stable across reinstalls.</summary>
    public string AccountKey => $"{Username.ToLowerInvariant()}@{Host.ToLowerInvariant()}";
}

/// <summary>
/// Archives an IMAP account: one mailbox per account, every selectable folder (or the configured
/// ones), messages fetched by UID above the per-folder high-water mark kept in the cursor; a
/// changed UIDVALIDITY restarts the folder.
/// </summary>
public sealed class ImapArchiveConnector : IArchiveConnector, IArchiveConnectorSettingsSchema
{
    /// <summary>Messages fetched per sync pass; the rest follows with MoreAvailable.</summary>
    public const int BatchSize = 200;
    /// <summary>
    /// Name of the secret ConnectAsync reads for the password, and the key of the secret field in
    /// SettingsFields.
    /// </summary>
    public const string PasswordSecretName = "password";

    public ArchiveSourceKind Kind => ArchiveSourceKind.Imap;

    /// <summary>
    /// Field descriptors for the admin form; the defaults "993" and "ssl" match the fallbacks in
    /// ImapArchiveSettings.Parse.
    /// </summary>
    public IReadOnlyList<ArchiveSettingField> SettingsFields { get; } =
    [
        new("host", "admin.archiveSources.fImapHost", "text", true),
        new("port", "admin.archiveSources.fImapPort", "text", false, null, "993"),
        new("security", "admin.archiveSources.fImapSecurity", "select", false, null, "ssl", ["ssl", "starttls", "none"]),
        new("username", "admin.archiveSources.fImapUsername", "text", true),
        new(PasswordSecretName, "admin.archiveSources.fImapPassword", "secret", true),
        new("folders", "admin.archiveSources.fImapFolders", "list", false, "admin.archiveSources.fImapFoldersHelp"),
    ];

    /// <summary>
    /// Connects, lists folders and disconnects, recording each step in details, so a failed result
    /// still shows how far the test got.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(ArchiveSourceContext ctx, CancellationToken ct)
    {
        var details = new List<string>();
        try
        {
            var s = ImapArchiveSettings.Parse(ctx.Source.SettingsJson);
            using var client = await ConnectAsync(ctx, s, ct).ConfigureAwait(false);
            details.Add($"Connected to {s.Host}:{s.Port} ({s.Security}) as {s.Username}");
            var folders = await ListFoldersAsync(client, s, ct).ConfigureAwait(false);
            // At most 20 folder paths are named in the detail line, while the count covers all of
            // them.
            details.Add($"{folders.Count} folder(s): " + string.Join(", ", folders.Take(20).Select(f => f.Path)));
            await client.DisconnectAsync(true, ct).ConfigureAwait(false);
            return new ConnectionTestResult(true, null, details);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ConnectionTestResult(false, ex.Message, details);
        }
    }

    /// <summary>
    /// Makes no network call. It yields one mailbox per configured account, keyed by AccountKey, or
    /// none while host or username is blank.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredMailbox>> DiscoverAsync(ArchiveSourceContext ctx, CancellationToken ct)
    {
        var s = ImapArchiveSettings.Parse(ctx.Source.SettingsJson);
        IReadOnlyList<DiscoveredMailbox> boxes = string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.Username)
            ? []
            : [new DiscoveredMailbox(s.AccountKey, s.Username.Contains('@') ? s.Username : s.AccountKey, s.Username)];
        return Task.FromResult(boxes);
    }

    public async Task<SyncResult> SyncAsync(ArchiveSourceContext ctx, ArchivedMailboxRef mailbox, string cursor, IArchiveIngestSink sink, CancellationToken ct)
    {
        var s = ImapArchiveSettings.Parse(ctx.Source.SettingsJson);
        var marks = ParseCursor(cursor);
        // budget is shared by all folders of the pass, so one pass ingests at most BatchSize
        // messages in total.
        int stored = 0, duplicates = 0, rejected = 0, budget = BatchSize;
        var more = false;
        using var client = await ConnectAsync(ctx, s, ct).ConfigureAwait(false);
        foreach (var folderInfo in await ListFoldersAsync(client, s, ct).ConfigureAwait(false))
        {
            // Once the budget is spent, the remaining folders wait for the next pass, and their
            // marks from the old cursor stay in marks unchanged.
            if (budget <= 0) { more = true; break; }
            var folder = await client.GetFolderAsync(folderInfo.RawName, ct).ConfigureAwait(false);
            await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            var state = new ImapFolderState(folder.UidValidity, folder.UidNext?.Id ?? 0, folder.Count, (long)folder.HighestModSeq);
            // A saved mark counts only while the folder's UIDVALIDITY is unchanged; otherwise last
            // is 0 and the folder is archived again from its first UID.
            var last = marks.TryGetValue(folderInfo.Path, out var m) && m.UidValidity == state.UidValidity ? m.LastUid : 0;

            // Asks for every UID from last+1 up to the highest possible UID.
            var uids = await folder.SearchAsync(SearchQuery.Uids(new UniqueIdRange(new UniqueId((uint)last + 1), UniqueId.MaxValue)), ct).ConfigureAwait(false);
            // The filter is needed because an IMAP range ending in * always includes the highest
            // existing UID, even when it is below last+1. Sorting ascending lets the mark advance
            // in order.
            var pending = uids.Where(u => u.Id > last).OrderBy(u => u.Id).ToList();
            // Example: with 350 pending and a budget of 200, the lowest 200 UIDs are taken and
            // more is set; the rest follow next pass from the new mark.
            if (pending.Count > budget) { more = true; pending = pending.Take(budget).ToList(); }
            if (pending.Count == 0)
            {
                // Records the current UIDVALIDITY even when nothing is new, so a later change is
                // still detected.
                marks[folderInfo.Path] = (state.UidValidity, last);
                await folder.CloseAsync(false, ct).ConfigureAwait(false);
                continue;
            }
            var summaries = await folder.FetchAsync(pending,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.Size, ct).ConfigureAwait(false);
            foreach (var summary in summaries.OrderBy(x => x.UniqueId.Id))
            {
                var meta = new ImapMessageMeta(summary.UniqueId.Id, FlagNames(summary), summary.InternalDate, summary.Size);
                var uid = summary.UniqueId;
                // The message key is "uidvalidity:uid", which is unique within one generation of
                // the folder.
                var outcome = await sink.IngestAsync(new ArchivedMessage(
                    mailbox, folderInfo.Path, $"{state.UidValidity}:{meta.Uid}", meta.InternalDate, meta.Flags,
                    async token =>
                    {
                        // The body is fetched only when the sink calls this loader. It reads from
                        // the open folder, so it works only until CloseAsync below, and it buffers
                        // the whole message in memory, returned rewound to position 0.
                        var buffer = new MemoryStream();
                        await using (var body = await folder.GetStreamAsync(uid, token).ConfigureAwait(false))
                            await body.CopyToAsync(buffer, token).ConfigureAwait(false);
                        buffer.Position = 0;
                        return buffer;
                    }, meta.Size), ct).ConfigureAwait(false);
                // Stored, Duplicate and any other status are counted separately; whatever the
                // status, last still advances.
                switch (outcome.Status)
                {
                    case IngestStatus.Stored: stored++; break;
                    case IngestStatus.Duplicate: duplicates++; break;
                    default: rejected++; break;
                }
                // The mark moves past the message whatever the outcome, so a rejected message is
                // not offered again.
                last = meta.Uid;
                budget--;
            }
            // The caller receives the updated marks only through the cursor in the returned
            // SyncResult.
            marks[folderInfo.Path] = (state.UidValidity, last);
            await folder.CloseAsync(false, ct).ConfigureAwait(false);
        }
        await client.DisconnectAsync(true, ct).ConfigureAwait(false);
        // more is true when the budget ran out before every pending UID or folder was taken.
        return new SyncResult(WriteCursor(marks), stored, duplicates, rejected, more, null, null);
    }

    /// <summary>
    /// Maps the system flags to their IMAP names in a fixed order (\Seen, \Answered, \Flagged,
    /// \Draft, \Deleted), then appends user keywords; a summary without flags yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> FlagNames(IMessageSummary summary)
    {
        var flags = new List<string>();
        if (summary.Flags is { } f)
        {
            if (f.HasFlag(MessageFlags.Seen)) flags.Add("\\Seen");
            if (f.HasFlag(MessageFlags.Answered)) flags.Add("\\Answered");
            if (f.HasFlag(MessageFlags.Flagged)) flags.Add("\\Flagged");
            if (f.HasFlag(MessageFlags.Draft)) flags.Add("\\Draft");
            if (f.HasFlag(MessageFlags.Deleted)) flags.Add("\\Deleted");
        }
        if (summary.Keywords is { } k) flags.AddRange(k);
        return flags;
    }

    /// <summary>
    /// Returns a connected, authenticated client that the caller owns and must dispose; on any
    /// failure the client is disposed here and the exception rethrown.
    /// </summary>
    private static async Task<ImapClient> ConnectAsync(ArchiveSourceContext ctx, ImapArchiveSettings s, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.Username))
            throw new InvalidOperationException("IMAP host and username are required.");
        // A missing password secret is sent as an empty string rather than failing before
        // connecting.
        var password = await ctx.Secrets.GetSecretAsync(ctx.Source.Id, PasswordSecretName, ct).ConfigureAwait(false);
        // Timeout is in milliseconds, so each network operation may take up to 60 s.
        var client = new ImapClient { Timeout = 60_000 };
        try
        {
            await client.ConnectAsync(s.Host, s.Port, s.SocketOptions, ct).ConfigureAwait(false);
            await client.AuthenticateAsync(s.Username, password ?? string.Empty, ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Selectable folders: the configured ones, else every folder of the personal namespace.</summary>
    private static async Task<IReadOnlyList<ImapArchiveFolder>> ListFoldersAsync(ImapClient client, ImapArchiveSettings s, CancellationToken ct)
    {
        var list = new List<ImapArchiveFolder>();
        // Uses the first personal namespace; a server that reports none is listed from the root
        // with a '/' separator.
        var ns = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
        foreach (var f in await client.GetFoldersAsync(ns, cancellationToken: ct).ConfigureAwait(false))
        {
            var attributes = new List<string>();
            // The \Noselect and \NonExistent markers feed folder.Selectable, which decides whether
            // the folder is kept.
            if (f.Attributes.HasFlag(FolderAttributes.NoSelect)) attributes.Add("\\Noselect");
            if (f.Attributes.HasFlag(FolderAttributes.NonExistent)) attributes.Add("\\NonExistent");
            // Path and raw name are both the server's full name; RawName is what SyncAsync passes
            // back to GetFolderAsync.
            var folder = new ImapArchiveFolder(f.FullName, f.FullName, f.DirectorySeparator, attributes);
            if (!folder.Selectable) continue;
            // With configured folders, only those whose full name matches case-insensitively are
            // kept; a configured name the server lacks is simply absent.
            if (s.Folders.Count > 0 && !s.Folders.Contains(folder.Path, StringComparer.OrdinalIgnoreCase)) continue;
            list.Add(folder);
        }
        return list;
    }

    /// <summary>Cursor: JSON map folder path -> [uidvalidity, last archived uid].</summary>
    private static Dictionary<string, (long UidValidity, long LastUid)> ParseCursor(string? cursor)
    {
        // Ordinal keys, so folder paths that differ only in case are kept apart.
        var marks = new Dictionary<string, (long, long)>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(cursor)) return marks;
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, long[]>>(cursor);
            // Entries whose value is not exactly two numbers are skipped. Example:
            // {"INBOX":[7,42]} gives INBOX with UIDVALIDITY 7 and last archived UID 42.
            foreach (var (k, v) in raw ?? [])
                if (v is { Length: 2 }) marks[k] = (v[0], v[1]);
        }
        catch (JsonException)
        {
            // An unreadable cursor starts over; the sink drops the duplicates.
        }
        return marks;
    }

    /// <summary>
    /// Inverse of ParseCursor: each mark is written as a two-element array under its folder path.
    /// </summary>
    private static string WriteCursor(Dictionary<string, (long UidValidity, long LastUid)> marks) =>
        JsonSerializer.Serialize(marks.ToDictionary(m => m.Key, m => new[] { m.Value.UidValidity, m.Value.LastUid }));
}

public static class ImapArchiveConnectorServiceCollectionExtensions
{
    /// <summary>
    /// Registers one singleton and exposes that same instance as an IArchiveConnector; the Try
    /// calls make repeated registration a no-op.
    /// </summary>
    public static IServiceCollection AddImapArchiveConnector(this IServiceCollection services)
    {
        services.TryAddSingleton<ImapArchiveConnector>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IArchiveConnector, ImapArchiveConnector>(
            sp => sp.GetRequiredService<ImapArchiveConnector>()));
        return services;
    }
}
