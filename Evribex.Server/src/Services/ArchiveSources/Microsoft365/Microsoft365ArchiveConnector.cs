/*
 * Archives Exchange Online mailboxes through Microsoft Graph behind the archive connector
 * interface. TestAsync checks the settings, the token's application roles, a /users probe and one
 * mailbox's folder list. DiscoverAsync lists mailboxes according to the user filter mode.
 * SyncAsync runs under a per-source semaphore; each mailbox run opens a session, resolves the
 * skipped well-known folders, lists folders breadth first and reconciles the cursor's folder map
 * with that selection. It then walks each folder's delta pages and hands every message to the
 * sink. The JSON cursor holds special-folder ids plus each folder's link, path and done flag, and
 * it is returned serialized even when the run stops early, so the next run resumes from the last
 * saved link.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Options;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Services.ArchiveSources.Microsoft365
{
    // Microsoft 365 (Exchange Online) archiving: reads every mailbox through
    // Microsoft Graph with a client-credentials (application) access token.
    //   * Graph item ids (Prefer: IdType="ImmutableId") and per-folder delta
    //     links are kept in the per-mailbox JSON cursor.
    //   * A delta token that the service rejects triggers one folder resync.
    //   * Paging URLs that do not point to Graph are refused.
    //   * Throttling ends the run with the service's Retry-After; delta pages
    //     are size-capped via Prefer: odata.maxpagesize.
    //   * Directory queries send ConsistencyLevel: eventual.
    public sealed class Microsoft365ArchiveConnector : IArchiveConnector
    {
        /// <summary>
        /// $select for delta pages; IngestOneAsync reads id, receivedDateTime, isRead, isDraft and
        /// flag.flagStatus from each entry.
        /// </summary>
        private const string MessageSelect = "id,receivedDateTime,isRead,isDraft,flag,internetMessageId";
        /// <summary>
        /// EnumerateFoldersAsync reads id, displayName and childFolderCount; the parent id it
        /// records comes from its own queue, not from parentFolderId.
        /// </summary>
        private const string FolderSelect = "id,displayName,parentFolderId,childFolderCount";
        private const string UserSelect = "id,displayName,mail,userPrincipalName";
        /// <summary>
        /// Checked only before each folder page is fetched, so a page of up to 100 folders can
        /// overshoot it: at 4990 folders the next page still adds all 100 (5090), then enumeration
        /// stops.
        /// </summary>
        private const int MaxFolders = 5000;
        /// <summary>
        /// Top-level folders have depth 0 and children are queued only while depth + 1 &lt; 32, so
        /// at most 32 levels are listed.
        /// </summary>
        private const int MaxFolderDepth = 32;
        /// <summary>
        /// With $top=999 this allows at most 999,000 directory entries; pages after the cap are not
        /// fetched.
        /// </summary>
        private const int MaxDirectoryPages = 1000;

        /// <summary>
        /// Any single role in a list satisfies that requirement; roles are matched
        /// case-insensitively, and the least-privileged name is the one reported as missing.
        /// </summary>
        private static readonly string[] MailRoles = ["Mail.Read", "Mail.ReadWrite"];
        private static readonly string[] UserRoles = ["User.Read.All", "User.ReadWrite.All", "Directory.Read.All", "Directory.ReadWrite.All"];
        /// <summary>
        /// Checked only when the user filter mode is "group".
        /// </summary>
        private static readonly string[] GroupRoles = ["GroupMember.Read.All", "Group.Read.All", "Group.ReadWrite.All", "Directory.Read.All", "Directory.ReadWrite.All"];
        /// <summary>
        /// Sent with the $count=true directory queries in CollectUsersAsync; Graph requires this
        /// header for such advanced queries.
        /// </summary>
        private static readonly IReadOnlyList<KeyValuePair<string, string>> AdvancedQueryHeaders =
            [new("ConsistencyLevel", "eventual")];
        /// <summary>
        /// Used for folder lookups, mailbox probes and MIME downloads, so the ids they see match
        /// the immutable ids stored in the cursor.
        /// </summary>
        private static readonly IReadOnlyList<KeyValuePair<string, string>> ImmutableIdHeaders =
            [new("Prefer", "IdType=\"ImmutableId\"")];

        private readonly IHttpClientFactory _httpFactory;
        private readonly GraphTokenProvider _tokens;
        private readonly GraphMailboxRateWindow _window;
        private readonly Microsoft365ArchiveConnectorOptions _options;
        /// <summary>
        /// Per source id, the semaphore and the size it was built with; a different
        /// MaxParallelMailboxes value makes GetSourceGate swap in a new semaphore.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (int Size, SemaphoreSlim Gate)> _sourceGates = new();

        public Microsoft365ArchiveConnector(IHttpClientFactory httpFactory, GraphTokenProvider tokens,
            GraphMailboxRateWindow window, IOptions<Microsoft365ArchiveConnectorOptions> options)
        {
            _httpFactory = httpFactory;
            _tokens = tokens;
            _window = window;
            // The options value is read once here and kept for the connector's lifetime.
            _options = options.Value;
        }

        public ArchiveSourceKind Kind => ArchiveSourceKind.Microsoft365;

        /// <summary>
        /// Path joins sanitized display names with '/'; ParentId is null for top-level folders.
        /// </summary>
        private sealed record FolderEntry(string Id, string? ParentId, string Path);

        /// <summary>
        /// Mutable tally for one mailbox run, shared by SyncFolderAsync and IngestOneAsync across
        /// all folders; More marks an early stop and RetryAfter tells the caller when to try again.
        /// </summary>
        private sealed class RunState
        {
            public int Stored, Duplicates, Rejected, Vanished, Resyncs;
            public bool More;
            public TimeSpan? RetryAfter;
            public readonly List<string> Warnings = [];
        }

        // ------------------------------------------------------------ test

        public async Task<ConnectionTestResult> TestAsync(ArchiveSourceContext ctx, CancellationToken ct)
        {
            // Collected step by step and returned with every result, including failures, so the
            // caller can show how far the test got.
            var details = new List<string>();
            Microsoft365ArchiveSettings settings;
            try
            {
                settings = Microsoft365ArchiveSettings.Parse(ctx.Source.SettingsJson);
            }
            catch (Microsoft365ArchiveException e)
            {
                return new ConnectionTestResult(false, e.Message, details);
            }
            // Validate returns null when the settings are usable, otherwise a message that becomes
            // the failure text.
            var problem = settings.Validate();
            if (problem != null)
                return new ConnectionTestResult(false, problem, details);

            GraphSession session;
            try
            {
                session = await OpenSessionAsync(ctx, settings, ct).ConfigureAwait(false);
            }
            catch (Microsoft365ArchiveException e)
            {
                return new ConnectionTestResult(false, e.Message, details);
            }
            catch (HttpRequestException)
            {
                return new ConnectionTestResult(false,
                    "Microsoft Entra ID ist nicht erreichbar (Netzwerk, Proxy oder Firewall prüfen).", details);
            }

            details.Add("Access-Token per Client-Credentials erhalten ("
                + (settings.CredentialType == "certificate" ? "Zertifikat" : "Client-Secret") + ").");
            var missing = new List<string>();
            var problems = new List<string>();
            var roles = session.Roles;
            // Without a roles claim nothing can be inferred from the token, so no permission is
            // marked missing here and the probes below decide.
            if (roles.Count > 0)
            {
                details.Add("Erteilte Anwendungsberechtigungen: " + string.Join(", ", roles.OrderBy(r => r, StringComparer.OrdinalIgnoreCase)));
                if (!roles.Any(r => MailRoles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                    missing.Add("Mail.Read");
                if (!roles.Any(r => UserRoles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                    missing.Add("User.Read.All");
                if (settings.UserFilter.Mode == "group" && !roles.Any(r => GroupRoles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                    missing.Add("GroupMember.Read.All");
            }
            else
            {
                details.Add("Das Token enthält keine Anwendungsberechtigungen (roles): wurde der Admin-Consent erteilt?");
            }

            string? probeUser = null;
            try
            {
                // Cheapest directory read ($top=1); the first returned user's id becomes the
                // mailbox to probe.
                var probe = await session.GetJsonAsync(session.Url("users?$top=1&$select=" + UserSelect),
                    null, ct).ConfigureAwait(false);
                details.Add("Benutzerverzeichnis lesbar (/users).");
                probeUser = (probe["value"] as System.Text.Json.Nodes.JsonArray)?.FirstOrDefault()?["id"]?.GetValue<string>();
            }
            catch (GraphRequestException e) when (e.Status is 401 or 403)
            {
                // Guarded so the role check above and this denial do not both add the same name.
                if (!missing.Contains("User.Read.All")) missing.Add("User.Read.All");
                details.Add($"/users verweigert (HTTP {e.Status}).");
            }
            catch (GraphRequestException e)
            {
                problems.Add($"/users fehlgeschlagen (HTTP {e.Status}{(e.Code == null ? "" : ", " + e.Code)}).");
            }
            catch (GraphThrottledException e)
            {
                problems.Add($"Microsoft Graph drosselt gerade (HTTP {e.Status}); erneut versuchen in {(int)Math.Ceiling(e.RetryAfter.TotalSeconds)} s.");
            }
            catch (HttpRequestException)
            {
                problems.Add("Microsoft Graph ist nicht erreichbar.");
            }

            // In list mode the first configured mailbox is probed instead of an arbitrary
            // directory user.
            if (settings.UserFilter.Mode == "list" && settings.UserFilter.Users.Count > 0)
                probeUser = settings.UserFilter.Users[0];
            if (probeUser != null)
            {
                try
                {
                    await session.GetJsonAsync(session.Url("users/" + Uri.EscapeDataString(probeUser)
                            + "/mailFolders?$top=1&$select=id"), ImmutableIdHeaders, ct).ConfigureAwait(false);
                    details.Add("Postfachzugriff (mailFolders) für ein Testpostfach erfolgreich.");
                    // Remove returns true only if the role check had flagged Mail.Read; the
                    // mailbox read worked anyway, so the flag is dropped and explained.
                    if (missing.Remove("Mail.Read"))
                        details.Add("Mail.Read ist nicht im Token, der Postfachzugriff funktioniert aber (vermutlich RBAC for Applications in Exchange Online).");
                }
                catch (GraphRequestException e) when (e.Status is 401 or 403)
                {
                    if (!missing.Contains("Mail.Read")) missing.Add("Mail.Read");
                    details.Add($"Postfachzugriff verweigert (HTTP {e.Status}): Mail.Read fehlt oder eine Application Access Policy / RBAC for Applications schließt das Postfach aus.");
                }
                catch (GraphRequestException e) when (e.Status == 404)
                {
                    details.Add("Das Testpostfach hat kein Exchange-Online-Postfach (oder ist nicht per REST erreichbar); Postfachzugriff nicht geprüft.");
                }
                catch (GraphRequestException e)
                {
                    problems.Add($"Postfachzugriff fehlgeschlagen (HTTP {e.Status}{(e.Code == null ? "" : ", " + e.Code)}).");
                }
                catch (GraphThrottledException e)
                {
                    problems.Add($"Microsoft Graph drosselt gerade (HTTP {e.Status}).");
                }
            }

            // Missing permissions take precedence over other problems; the test passes only when
            // both lists are empty.
            if (missing.Count > 0)
                return new ConnectionTestResult(false,
                    "Fehlende Anwendungsberechtigungen in Microsoft Graph: " + string.Join(", ", missing)
                    + ". In der App-Registrierung als Anwendungsberechtigung hinzufügen und den Admin-Consent erteilen.", details);
            if (problems.Count > 0)
                return new ConnectionTestResult(false, string.Join(" ", problems), details);
            return new ConnectionTestResult(true, null, details);
        }

        // -------------------------------------------------------- discover

        public async Task<IReadOnlyList<DiscoveredMailbox>> DiscoverAsync(ArchiveSourceContext ctx, CancellationToken ct)
        {
            // Unlike TestAsync and SyncAsync, parse and validation errors are thrown to the caller
            // here rather than returned.
            var settings = Microsoft365ArchiveSettings.Parse(ctx.Source.SettingsJson);
            var problem = settings.Validate();
            if (problem != null) throw new Microsoft365ArchiveException(problem);
            var session = await OpenSessionAsync(ctx, settings, ct).ConfigureAwait(false);
            // Keyed by Graph user id, so a user reached twice (for example through several nested
            // groups) yields one entry, and the later record replaces the earlier one.
            var result = new Dictionary<string, DiscoveredMailbox>(StringComparer.OrdinalIgnoreCase);

            try
            {
                switch (settings.UserFilter.Mode)
                {
                    case "list":
                        // Each listed mailbox is fetched on its own; a 404 is logged without its
                        // id and the rest continue.
                        foreach (var id in settings.UserFilter.Users)
                        {
                            ct.ThrowIfCancellationRequested();
                            try
                            {
                                var u = await session.GetJsonAsync(session.Url("users/" + Uri.EscapeDataString(id)
                                        + "?$select=" + UserSelect), null, ct).ConfigureAwait(false);
                                AddUser(result, u);
                            }
                            catch (GraphRequestException e) when (e.Status == 404)
                            {
                                ctx.Log.LogWarning("Microsoft 365 archive source {SourceId}: a listed mailbox was not found in the directory.", ctx.Source.Id);
                            }
                        }
                        break;
                    case "group":
                        // transitiveMembers cast to microsoft.graph.user returns users from nested
                        // groups and leaves out other member types.
                        await CollectUsersAsync(session, session.Url("groups/"
                                + Uri.EscapeDataString(settings.UserFilter.GroupId!)
                                + "/transitiveMembers/microsoft.graph.user?$count=true&$top=999&$select=" + UserSelect),
                            result, ct).ConfigureAwait(false);
                        break;
                    default:
                        // Default mode: every member account that has a mail attribute; guests are
                        // excluded.
                        var filter = Uri.EscapeDataString("mail ne null and userType eq 'Member'");
                        await CollectUsersAsync(session, session.Url("users?$count=true&$top=999&$filter=" + filter
                                + "&$select=" + UserSelect), result, ct).ConfigureAwait(false);
                        break;
                }
            }
            catch (GraphRequestException e) when (e.Status is 401 or 403)
            {
                var need = settings.UserFilter.Mode == "group" ? "GroupMember.Read.All" : "User.Read.All";
                throw new Microsoft365ArchiveException($"Microsoft Graph verweigert das Lesen der Benutzer (HTTP {e.Status}): Anwendungsberechtigung {need} mit Admin-Consent erforderlich.");
            }
            catch (GraphRequestException e) when (e.Status == 404 && settings.UserFilter.Mode == "group")
            {
                throw new Microsoft365ArchiveException("Die Gruppe des Benutzerfilters wurde in Microsoft Entra ID nicht gefunden.");
            }

            // Sorted by address, case-insensitively, for a stable order.
            return result.Values.OrderBy(m => m.Address, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static async Task CollectUsersAsync(GraphSession session, string firstUrl,
            Dictionary<string, DiscoveredMailbox> into, CancellationToken ct)
        {
            string? url = firstUrl;
            var pages = 0;
            // Follows @odata.nextLink until no link remains or MaxDirectoryPages pages have been
            // read; all pages go into the same dictionary.
            while (url != null && pages < MaxDirectoryPages)
            {
                var page = await session.GetJsonAsync(url, AdvancedQueryHeaders, ct).ConfigureAwait(false);
                if (page["value"] is System.Text.Json.Nodes.JsonArray vals)
                    foreach (var u in vals)
                        AddUser(into, u);
                url = page["@odata.nextLink"]?.GetValue<string>();
                pages++;
            }
        }

        private static void AddUser(Dictionary<string, DiscoveredMailbox> into, System.Text.Json.Nodes.JsonNode? u)
        {
            var id = u?["id"]?.GetValue<string>();
            // Entries without an id are skipped, because the id is the dictionary key and the
            // mailbox's external id.
            if (string.IsNullOrEmpty(id)) return;
            var mail = u?["mail"]?.GetValue<string>();
            var upn = u?["userPrincipalName"]?.GetValue<string>();
            // Address fallback: mail if non-blank, else userPrincipalName, else the id; an entry
            // with mail null and a userPrincipalName set gets the UPN.
            var address = string.IsNullOrWhiteSpace(mail) ? (upn ?? id)! : mail!;
            into[id] = new DiscoveredMailbox(id, address, u?["displayName"]?.GetValue<string>());
        }

        // ------------------------------------------------------------ sync

        public async Task<SyncResult> SyncAsync(ArchiveSourceContext ctx, ArchivedMailboxRef mailbox,
            string? cursor, IArchiveIngestSink sink, CancellationToken ct)
        {
            Microsoft365ArchiveSettings settings;
            try
            {
                settings = Microsoft365ArchiveSettings.Parse(ctx.Source.SettingsJson);
            }
            catch (Microsoft365ArchiveException e)
            {
                // Settings errors return the incoming cursor unchanged, with zero counts and More
                // false, so no cursor progress is lost.
                return new SyncResult(cursor, 0, 0, 0, false, null, e.Message);
            }
            var problem = settings.Validate();
            if (problem != null)
                return new SyncResult(cursor, 0, 0, 0, false, null, problem);

            // Limits concurrent mailbox runs per source to MaxParallelMailboxes.
            var gate = GetSourceGate(ctx.Source.Id, settings.MaxParallelMailboxes);
            // If cancellation fires while waiting, WaitAsync throws before the try block, so
            // Release is not called for a slot that was never taken.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await SyncMailboxAsync(ctx, settings, mailbox, cursor, sink, ct).ConfigureAwait(false);
            }
            finally
            {
                // Releases the same instance it waited on, even if GetSourceGate has since
                // replaced the dictionary entry.
                gate.Release();
            }
        }

        private async Task<SyncResult> SyncMailboxAsync(ArchiveSourceContext ctx, Microsoft365ArchiveSettings settings,
            ArchivedMailboxRef mailbox, string? cursorJson, IArchiveIngestSink sink, CancellationToken ct)
        {
            GraphSession session;
            try
            {
                session = await OpenSessionAsync(ctx, settings, ct).ConfigureAwait(false);
            }
            catch (Microsoft365ArchiveException e)
            {
                return new SyncResult(cursorJson, 0, 0, 0, false, null, e.Message);
            }
            catch (HttpRequestException)
            {
                return new SyncResult(cursorJson, 0, 0, 0, true, _options.DefaultUnavailableRetryAfter,
                    "Microsoft Entra ID ist nicht erreichbar.");
            }
            session.MailboxKey = string.Join('|', [settings.TenantId, settings.ClientId, mailbox.ExternalId]);

            var cursor = Microsoft365ArchiveCursor.Parse(cursorJson);
            var run = new RunState();
            var user = Uri.EscapeDataString(mailbox.ExternalId);
            var budget = settings.RequestBudgetPerRun;
            // Caps the page size so one page plus its MIME downloads fits the budget: PageSize 50
            // with budget 200 gives min(50, 50) = 50; budget 20 gives 5; budget 3 gives max(1, 0)
            // = 1.
            var pageSize = Math.Min(settings.PageSize, Math.Max(1, budget / 4));

            try
            {
                // Must run before enumeration and selection, because both read the special-folder
                // ids it stores in the cursor.
                await ResolveSpecialFoldersAsync(session, settings, user, cursor, ct).ConfigureAwait(false);
                var folders = await EnumerateFoldersAsync(session, user, budget, SkippedSpecialFolderIds(settings, cursor), ct).ConfigureAwait(false);
                var selected = SelectFolders(settings, cursor, folders);
                // Drops cursor entries for folders that are no longer selected, discarding their
                // delta links; if such a folder is selected again later it starts a full sync.
                foreach (var gone in cursor.Folders.Keys.Where(k => !selected.ContainsKey(k)).ToList())
                    cursor.Folders.Remove(gone);
                foreach (var (id, fpath) in selected)
                {
                    // Refreshes the stored path so renamed folders report their current path for
                    // newly archived messages.
                    if (cursor.Folders.TryGetValue(id, out var existing))
                        existing.Path = fpath;
                    else
                        cursor.Folders[id] = new Microsoft365FolderCursor { Path = fpath };
                }

                // Unfinished folders (Done false sorts first) get the budget before ones that
                // already hold a delta link. ToList takes a snapshot because SyncFolderAsync can
                // remove entries while this loop runs.
                foreach (var (folderId, fc) in cursor.Folders
                             .OrderBy(kv => kv.Value.Done).ThenBy(kv => kv.Value.Path, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    // Set once a folder ran out of budget; the remaining folders wait for the next
                    // run.
                    if (run.More) break;
                    await SyncFolderAsync(session, settings, mailbox, user, folderId, fc, cursor,
                        sink, run, budget, pageSize, ct).ConfigureAwait(false);
                }
            }
            catch (GraphThrottledException e)
            {
                run.More = true;
                run.RetryAfter = e.RetryAfter;
            }
            catch (GraphRequestException e) when (e.Status == 404 || string.Equals(e.Code, "MailboxNotEnabledForRESTAPI", StringComparison.OrdinalIgnoreCase))
            {
                run.Warnings.Add($"Postfach ist in Exchange Online nicht (mehr) vorhanden oder nicht per Microsoft Graph erreichbar ({e.Code ?? "HTTP " + e.Status}).");
            }
            catch (GraphRequestException e) when (e.Status is 401 or 403)
            {
                run.Warnings.Add($"Zugriff auf das Postfach verweigert (HTTP {e.Status}): Mail.Read mit Admin-Consent erforderlich, oder eine Application Access Policy / RBAC for Applications schließt das Postfach aus.");
            }
            catch (GraphRequestException e)
            {
                run.Warnings.Add($"Microsoft Graph Fehler (HTTP {e.Status}{(e.Code == null ? "" : ", " + e.Code)}).");
            }
            catch (Microsoft365ArchiveException e)
            {
                run.Warnings.Add(e.Message);
            }
            catch (HttpRequestException)
            {
                run.More = true;
                run.RetryAfter = _options.DefaultUnavailableRetryAfter;
                run.Warnings.Add("Microsoft Graph ist nicht erreichbar.");
            }

            if (run.Resyncs > 0)
                run.Warnings.Add($"{run.Resyncs} Ordner mussten neu synchronisiert werden (Delta-Token abgelaufen); bereits archivierte Nachrichten wurden als Duplikat erkannt.");
            if (run.Vanished > 0)
                run.Warnings.Add($"{run.Vanished} Nachrichten wurden vor dem Download in Microsoft 365 gelöscht oder verschoben.");
            ctx.Log.LogDebug("Microsoft 365 archive sync {SourceId}/{MailboxId}: stored {Stored}, duplicates {Duplicates}, rejected {Rejected}, requests {Requests}, more {More}",
                ctx.Source.Id, mailbox.Id, run.Stored, run.Duplicates, run.Rejected, session.RequestsUsed, run.More);
            // The cursor is serialized after errors too, so folders completed before the failure
            // keep their progress.
            return new SyncResult(cursor.Serialize(), run.Stored, run.Duplicates, run.Rejected, run.More,
                run.RetryAfter, run.Warnings.Count == 0 ? null : string.Join(" ", run.Warnings));
        }

        // --------------------------------------------------------- folders

        private async Task SyncFolderAsync(GraphSession session, Microsoft365ArchiveSettings settings,
            ArchivedMailboxRef mailbox, string user, string folderId, Microsoft365FolderCursor fc,
            Microsoft365ArchiveCursor cursor, IArchiveIngestSink sink, RunState run, int budget, int pageSize, CancellationToken ct)
        {
            // Delta query per folder; a first run without a saved link lists all messages of the
            // folder.
            var initialUrl = session.Url(
                $"users/{user}/mailFolders/{Uri.EscapeDataString(folderId)}/messages/delta?$select={MessageSelect}");
            // The filter is part of the initial URL only; Graph carries it inside the next and
            // delta links it returns.
            if (settings.SinceUtc is { } since)
                initialUrl += "&$filter=" + Uri.EscapeDataString("receivedDateTime ge " + GraphSession.FormatGraphDate(since));

            // Graph honours the smaller of Prefer: odata.maxpagesize and its own
            // page size cap.
            var pageHeaders = new List<KeyValuePair<string, string>>
            {
                new("Prefer", $"odata.maxpagesize={pageSize}"),
                new("Prefer", "IdType=\"ImmutableId\""),
            };

            // Allows one sync reset per folder per call; a second reset error propagates to
            // SyncMailboxAsync as a Graph error.
            var resetDone = false;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before each page: with budget 200, 150 requests used and pageSize 50,
                // the remaining 50 is below 51, so the run stops with More.
                if (budget - session.RequestsUsed < pageSize + 1) // page + at least a little headroom for MIME fetches
                {
                    run.More = true;
                    return;
                }
                // A saved link that does not point to Graph is ignored and the folder restarts
                // from the initial delta URL.
                var url = fc.Link != null && session.IsGraphUrl(fc.Link) ? fc.Link : initialUrl;
                System.Text.Json.Nodes.JsonNode page;
                try
                {
                    page = await session.GetJsonAsync(url, pageHeaders, ct).ConfigureAwait(false);
                }
                catch (GraphRequestException e) when (e.IsSyncReset && !resetDone)
                {
                    // The provider cannot continue from this token. Reset the
                    // folder and retry once, then defer to the next run.
                    resetDone = true;
                    run.Resyncs++;
                    fc.Link = null;
                    fc.Done = false;
                    continue;
                }
                catch (GraphRequestException e) when (e.Status == 404 && !string.Equals(e.Code,
                        "MailboxNotEnabledForRESTAPI", StringComparison.OrdinalIgnoreCase))
                {
                    // Folder removed: stop tracking it.
                    cursor.Folders.Remove(folderId);
                    return;
                }

                if (page["value"] is System.Text.Json.Nodes.JsonArray values)
                {
                    foreach (var node in values)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Non-object entries in the value array are skipped.
                        if (node is not System.Text.Json.Nodes.JsonObject m)
                            continue;
                        if (m.ContainsKey("@removed"))
                        {
                            // Removed from the folder: nothing to archive.
                            continue;
                        }
                        var id = m["id"]?.GetValue<string>();
                        if (string.IsNullOrEmpty(id))
                            continue;
                        // Checked per message, since each ingest may spend one request on the MIME
                        // download; the folder link still points at this page, so the messages
                        // already ingested come back as duplicates next run.
                        if (budget - session.RequestsUsed < 1)
                        {
                            run.More = true;
                            return;
                        }
                        await IngestOneAsync(session, mailbox, user, fc.Path, id, m, sink, run, ct).ConfigureAwait(false);
                    }
                }

                // A nextLink means more pages in this round, so Done stays false; a deltaLink ends
                // the round and is kept for the next incremental run.
                var next = page["@odata.nextLink"]?.GetValue<string>();
                var delta = page["@odata.deltaLink"]?.GetValue<string>();
                if (next != null)
                {
                    // A foreign-host link is not saved; the thrown error ends the whole mailbox
                    // run.
                    if (!session.IsGraphUrl(next))
                        throw new GraphRequestException(0, "foreignHost");
                    fc.Link = next;
                    fc.Done = false;
                    continue;
                }
                if (delta != null)
                {
                    if (!session.IsGraphUrl(delta))
                        throw new GraphRequestException(0, "foreignHost");
                    fc.Link = delta;
                    fc.Done = true;
                }
                // A page with neither link also ends the loop, leaving the folder cursor as it
                // was, so the next run requests the same URL again.
                break;
            }
        }

        /// <summary>Hands one message to the ingest sink, which downloads its MIME
        /// representation on demand. A message that is gone before its download
        /// (HTTP 404) is counted as vanished; other download errors propagate.</summary>
        private static async Task IngestOneAsync(GraphSession session, ArchivedMailboxRef mailbox, string user,
            string folderPath, string id, System.Text.Json.Nodes.JsonObject m, IArchiveIngestSink sink, RunState run, CancellationToken ct)
        {
            // Maps Graph read, draft and follow-up state to IMAP-style system flags; absent fields
            // add no flag.
            var flags = new List<string>(3);
            if (m["isRead"]?.GetValue<bool>() == true) flags.Add("\\Seen");
            if (m["isDraft"]?.GetValue<bool>() == true) flags.Add("\\Draft");
            if (string.Equals(m["flag"]?["flagStatus"]?.GetValue<string>(), "flagged", StringComparison.OrdinalIgnoreCase))
                flags.Add("\\Flagged");

            DateTimeOffset? internalDate = null;
            // Parsed as UTC; a missing or unparseable receivedDateTime leaves the internal date
            // null.
            if (m["receivedDateTime"]?.GetValue<string>() is { } rd
                && DateTimeOffset.TryParse(rd, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var idt))
                internalDate = idt;

            // Mailbox-wide message URL, not folder-scoped; the immutable id from the delta page
            // addresses it.
            var mimeUrl = session.Url($"users/{user}/messages/{Uri.EscapeDataString(id)}/$value");
            Exception? mimeError = null;
            // The sink calls this delegate only if it needs the content. Graph errors are recorded
            // in mimeError before being rethrown, so the outcome can be classified here whatever
            // the sink does with the exception.
            var message = new ArchivedMessage(mailbox, folderPath, id, internalDate, flags,
                async c =>
                {
                    try
                    {
                        return await session.OpenStreamAsync(mimeUrl, ImmutableIdHeaders, c).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is GraphThrottledException or GraphRequestException)
                    {
                        mimeError = e;
                        throw;
                    }
                });

            IngestOutcome? outcome = null;
            try
            {
                outcome = await sink.IngestAsync(message, ct).ConfigureAwait(false);
            }
            catch (Exception) when (mimeError != null && !ct.IsCancellationRequested)
            {
            }

            // A recorded download error overrides the sink's outcome: if the sink catches a 404
            // and returns Rejected, the message still counts as vanished, not rejected.
            switch (mimeError)
            {
                case GraphThrottledException te:
                    throw te; // handled by the caller, which ends the run
                case GraphRequestException { Status: 404 }:
                    run.Vanished++;
                    break;
                case GraphRequestException ge:
                    throw ge;
                default:
                    // A null outcome or any other status changes no counter.
                    switch (outcome?.Status)
                    {
                        case IngestStatus.Stored:
                            run.Stored++;
                            break;
                        case IngestStatus.Duplicate:
                            run.Duplicates++;
                            break;
                        case IngestStatus.Rejected:
                            run.Rejected++;
                            break;
                    }
                    break;
            }
        }

        // --------------------------------------------------------- helpers

        private static async Task ResolveSpecialFoldersAsync(GraphSession session, Microsoft365ArchiveSettings settings,
            string user, Microsoft365ArchiveCursor cursor, CancellationToken ct)
        {
            // Only well-known folders whose skip setting is on are looked up.
            var wanted = new List<string>(2);
            if (settings.SkipDeletedItems) wanted.Add("deleteditems");
            if (settings.SkipJunk) wanted.Add("junkemail");
            foreach (var wk in wanted)
            {
                // Resolved ids are cached in the cursor, so each alias costs one request only on
                // the first run.
                if (cursor.Specials.ContainsKey(wk)) continue;
                try
                {
                    var folder = await session.GetJsonAsync(session.Url($"users/{user}/mailFolders/{wk}?$select=id"), ImmutableIdHeaders, ct).ConfigureAwait(false);
                    // A response without an id is cached as "" as well, which marks the folder as
                    // unavailable.
                    cursor.Specials[wk] = folder["id"]?.GetValue<string>() ?? "";
                }
                catch (GraphRequestException e) when (e.Status == 404 && !string.Equals(e.Code, "MailboxNotEnabledForRESTAPI", StringComparison.OrdinalIgnoreCase))
                {
                    // A 404 carrying MailboxNotEnabledForRESTAPI is not caught here and ends the
                    // mailbox run.
                    cursor.Specials[wk] = ""; // well-known alias not available
                }
            }
        }

        /// <summary>Depth-limited folder discovery, breadth first. Subtrees of
        /// folders in <paramref name="skipSubtrees"/> are recorded but not
        /// descended into.</summary>
        private static async Task<List<FolderEntry>> EnumerateFoldersAsync(GraphSession session, string user, int budget, HashSet<string> skipSubtrees, CancellationToken ct)
        {
            var result = new List<FolderEntry>();
            // Each entry is a page URL plus the parent id, parent path and depth that apply to the
            // folders on that page.
            var queue = new Queue<(string Url, string? ParentId, string ParentPath, int Depth)>();
            queue.Enqueue((session.Url($"users/{user}/mailFolders?$top=100&$select={FolderSelect}"), null, "", 0));
            while (queue.Count > 0 && result.Count < MaxFolders)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before every folder page; running out here throws, so a too-small budget
                // fails the whole run.
                if (session.RequestsUsed >= budget)
                    throw new Microsoft365ArchiveException("Das Anfragebudget reicht nicht einmal für die Ordnerliste: Budget pro Lauf erhöhen.");
                var (url, parentId, parentPath, depth) = queue.Dequeue();
                var page = await session.GetJsonAsync(url, ImmutableIdHeaders, ct).ConfigureAwait(false);
                if (page["value"] is System.Text.Json.Nodes.JsonArray arr)
                {
                    foreach (var node in arr)
                    {
                        var folderId = node?["id"]?.GetValue<string>();
                        if (string.IsNullOrEmpty(folderId)) continue;
                        // '/' inside a display name becomes '_' so it cannot be read as a path
                        // separator: "A/B" becomes "A_B". Folders without a name use their id.
                        var name = (node?["displayName"]?.GetValue<string>() ?? folderId).Replace('/', '_').Trim();
                        var path = parentPath.Length == 0 ? name : parentPath + "/" + name;
                        result.Add(new FolderEntry(folderId, parentId, path));
                        var childCount = 0;
                        // A missing or non-integer childFolderCount stays 0, so no child request
                        // is made.
                        if (node?["childFolderCount"] is System.Text.Json.Nodes.JsonValue cc)
                            cc.TryGetValue(out childCount);
                        // A skipped folder is still added to the result, which lets SelectFolders
                        // match it, but its children are not fetched.
                        if (childCount > 0 && depth + 1 < MaxFolderDepth && !skipSubtrees.Contains(folderId))
                            queue.Enqueue((session.Url($"users/{user}/mailFolders/{Uri.EscapeDataString(folderId)}/childFolders?$top=100&$select={FolderSelect}"), folderId, path, depth + 1));
                    }
                }
                if (page["@odata.nextLink"]?.GetValue<string>() is { } next)
                {
                    if (!session.IsGraphUrl(next))
                        throw new GraphRequestException(0, "foreignHost");

                    // Continuation pages go to the back of the queue with the same parent context,
                    // so siblings already queued are read before them.
                    queue.Enqueue((next, parentId, parentPath, depth));
                }
            }
            return result;
        }

        /// <summary>Ids of the well-known folders whose subtrees the settings skip (deleted
        /// items, junk).</summary>
        private static HashSet<string> SkippedSpecialFolderIds(Microsoft365ArchiveSettings settings,
            Microsoft365ArchiveCursor cursor)
            => cursor.Specials.Where(kv => kv.Value.Length > 0 && ((kv.Key == "deleteditems" && settings.SkipDeletedItems) || (kv.Key == "junkemail" && settings.SkipJunk))).Select(kv => kv.Value).ToHashSet(StringComparer.Ordinal);

        /// <summary>Keeps the folders that the settings include, leaving out
        /// the subtrees of the skipped well-known folders (deleted items,
        /// junk).</summary>
        private static Dictionary<string, string> SelectFolders(Microsoft365ArchiveSettings settings,
            Microsoft365ArchiveCursor cursor, List<FolderEntry> folders)
        {
            var skipSubtrees = SkippedSpecialFolderIds(settings, cursor);
            // Lets each folder's ancestors be looked up by id.
            var byId = folders.ToDictionary(f => f.Id, StringComparer.Ordinal);
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in folders)
            {
                var excluded = false;
                // Walks from the folder itself up through its ancestors, stopping at a top-level
                // folder or a parent that was not listed; the skipped folder and all its
                // descendants are excluded.
                for (var a = f; a != null; a = a.ParentId != null && byId.TryGetValue(a.ParentId, out var p) ? p : null)
                {
                    if (skipSubtrees.Contains(a.Id)) { excluded = true; break; }
                }
                // Apart from the skipped subtrees, the settings' include rule applied to the
                // folder path decides selection.
                if (!excluded && settings.IsFolderIncluded(f.Path))
                    result[f.Id] = f.Path;
            }
            return result;
        }

        /// <summary>
        /// TestAsync, DiscoverAsync and each mailbox run open their own session, so the token and
        /// request count are not shared between calls.
        /// </summary>
        private Task<GraphSession> OpenSessionAsync(ArchiveSourceContext ctx, Microsoft365ArchiveSettings settings, CancellationToken ct)
            => GraphSession.OpenAsync(_httpFactory, _tokens, _window, _options, ctx, settings, ct);

        /// <summary>
        /// First use creates a semaphore of the configured size; a changed size replaces it, for
        /// example 4 to 2 installs a new SemaphoreSlim(2, 2) while runs already on the old gate
        /// keep and release that one.
        /// </summary>
        private SemaphoreSlim GetSourceGate(Guid sourceId, int size)
            => _sourceGates.AddOrUpdate(sourceId,
                _ => (size, new SemaphoreSlim(size, size)),
                (_, existing) => existing.Size == size ? existing : (size, new SemaphoreSlim(size, size))).Gate;
    }
}
