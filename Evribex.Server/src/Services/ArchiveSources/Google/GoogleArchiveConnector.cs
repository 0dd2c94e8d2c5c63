/*
 * Copies mail from Google Workspace mailboxes into an archive. A service account with delegated
 * access lists users through the Admin Directory API and fetches each message raw through the
 * Gmail API. Each public entry point calls LoadAsync first: it parses and validates the source
 * settings, reads the stored service-account key, and turns problems there into configuration
 * errors. DiscoverAsync builds the mailbox list from the user filter mode. SyncAsync limits
 * concurrent mailbox syncs per source with a semaphore and hands the work to a SyncRun, which
 * walks the mailbox through paged messages.list in phase "initial" and then through history.list
 * in phase "incremental". The SyncRun saves its position in a cursor after every message and
 * charges each request to a shared GmailQuotaBudget, so quota, rate-limit and transport problems
 * end as a SyncResult with a retry delay instead of an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>
/// pull-Konnektor für "Google Workspace (Gmail)": mehrere Postfächer pro Service Account mit
/// Domain-weiter Delegation (Admin Directory für die Benutzerliste, Gmail API
/// `format=raw` für den Abruf). Labels statt Ordner, History-Endpunkt als Cursor.
/// </summary>
public sealed class GoogleArchiveConnector : IArchiveConnector
{
    /// <summary>
    /// Name des Secrets, das den kompletten Service-Account-JSON-Key enthält.
    /// </summary>
    public const string ServiceAccountKeySecretName = "serviceAccountKey";

    /// <summary>
    /// Values sent as maxResults: 100 for messages.list and history.list, 500 for Directory
    /// users.list and 200 for group members.list.
    /// </summary>
    private const int ListPageSize = 100;
    private const int HistoryPageSize = 100;
    private const int DirectoryPageSize = 500;
    private const int MembersPageSize = 200;

    // Wartezeit, bis eine fehlerhafte Konfiguration (Einstellungen, Secret) erneut geprüft wird.
    private static readonly TimeSpan ConfigErrorRetry = TimeSpan.FromMinutes(15);

    // Wartezeit nach Überschreitung des Google-Tageskontingents, wenn Google selbst keine Wartezeit nennt.
    // [GmailQuotaBudget] regelt nur das eigene minutenbezogene Budget.
    private static readonly TimeSpan DailyLimitRetry = TimeSpan.FromHours(1);

    private readonly GoogleArchiveConnectorOptions _options;
    private readonly GoogleApiClient _api;
    /// <summary>
    /// Directory given to every MimeSpillBuffer together with the in-memory limit; the constructor
    /// sweeps it for stale files.
    /// </summary>
    private readonly string _spillDirectory;

    // Bezieht die HttpClients als benannten Client über die IHttpClientFactory.
    public GoogleArchiveConnector(
        IHttpClientFactory httpClientFactory, GoogleArchiveConnectorOptions options)
        : this(() => httpClientFactory.CreateClient("GoogleArchiveConnector"), options)
    {
    }

    /// <summary>
    /// One budget per connector instance, shared by all SyncRuns; SyncRun.Spend charges it per
    /// project key and per lowercased user address.
    /// </summary>
    private readonly GmailQuotaBudget _quota = new();
    /// <summary>
    /// Maps a source id to its semaphore and the size it was created with, so ParallelGate can tell
    /// when MaxParallelUsers has changed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (int Size, SemaphoreSlim Gate)> _parallel = new();

    // Variante mit direkt übergebener HttpClient-Fabrik.
    public GoogleArchiveConnector(Func<HttpClient> httpFactory, GoogleArchiveConnectorOptions options)
    {
        options.EnsureSafe();
        _options = options;
        // The same HttpClient factory feeds the API client and the token provider; the Tokens
        // property exposes that provider.
        _api = new GoogleApiClient(httpFactory, new GoogleTokenProvider(httpFactory, options));
        _spillDirectory = options.SpillDirectory
            ?? Path.Combine(Path.GetTempPath(), "evribex-archive-google");
        // Runs once per construction, before any sync of this instance can write new spill files
        // into the directory.
        CleanupStaleSpillFiles(_spillDirectory);
    }

    public ArchiveSourceKind Kind => ArchiveSourceKind.Google;

    /// <summary>Token-Cache des Konnektors.</summary>
    public GoogleTokenProvider Tokens => _api.Tokens;

    /// <summary>
    /// The settings JSON is parsed and validated before the secret is read, and all failures up to
    /// that point are GoogleArchiveException of kind Configuration. SyncAsync maps that kind to a
    /// 15-minute retry, and TestAsync shows its message. Errors from GoogleServiceAccountKey.Parse
    /// are not wrapped here.
    /// </summary>
    private async Task<(GoogleArchiveSettings, GoogleServiceAccountKey)> LoadAsync(
        ArchiveSourceContext ctx, CancellationToken ct)
    {
        GoogleArchiveSettings settings;
        try { settings = GoogleArchiveSettings.Parse(ctx.Source.SettingsJson); }
        catch (JsonException)
        {
            throw new GoogleArchiveException(
                "The source settings are not valid JSON.",
                GoogleErrorKind.Configuration);
        }
        // Validate returns a list of messages; all of them are joined with spaces into one
        // exception message, and an empty list lets loading continue.
        var problems = settings.Validate();
        if (problems.Count > 0)
            throw new GoogleArchiveException(string.Join(" ", problems), GoogleErrorKind.Configuration);

        // The key is read from the secret store on every call and looked up by source id and the
        // fixed secret name, so a replaced key is used on the next call.
        var keyJson = await ctx.Secrets.GetSecretAsync(ctx.Source.Id, ServiceAccountKeySecretName, ct).ConfigureAwait(false);
        // An empty or whitespace-only secret is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(keyJson))
            throw new GoogleArchiveException(
                "No service account key stored for this source.", GoogleErrorKind.Configuration);

        return (settings, GoogleServiceAccountKey.Parse(keyJson));
    }

    /// <summary>
    /// Token-Scope für die Admin-Directory-Abfragen: eigentliches Directory immer, Mitglieder-Lesen bei der
    /// Gruppe dazu.
    /// </summary>
    private static string DirectoryScope(GoogleArchiveSettings s) =>
        s.UserFilter == GoogleUserFilterMode.Group
            ? "https://www.googleapis.com/auth/admin.directory.user.readonly https://www.googleapis.com/auth/admin.directory.group.member.readonly"
            : "https://www.googleapis.com/auth/admin.directory.user.readonly";

    /// <summary>
    /// Umfang einer Benutzerliste: die Domain (`domain`) statt der Kunden-Kontonummer (`customer`), falls
    /// beim Quellsatz eine Workspace-Domain konfiguriert ist.
    /// </summary>
    private IEnumerable<KeyValuePair<string, string?>> ScopeOfListing(GoogleArchiveSettings s)
    {
        // Exactly one pair is produced. Domain wins whenever it is set; otherwise the customer
        // value is passed as it is, even when it is null.
        if (s.Domain is not null) yield return new("domain", s.Domain);
        else yield return new("customer", s.Customer);
    }

    /// <summary>
    /// Runs the checks in order and adds one line to details for each step that passes. The first
    /// GoogleArchiveException or HttpRequestException returns false with that message and the lines
    /// gathered so far, so the caller sees how far the test got. Other exceptions, cancellation
    /// among them, are not caught here.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(ArchiveSourceContext ctx, CancellationToken ct)
    {
        var details = new List<string>();
        try
        {
            var (settings, key) = await LoadAsync(ctx, ct).ConfigureAwait(false);
            details.Add("Service account " + key.ClientEmail
                + (key.ClientId is null ? "" : " (client ID " + key.ClientId + ")")
                + (key.ProjectId is null ? "" : ", project " + key.ProjectId));

            // 1. Token für den Admin-Directory-Dienst über die konfigurierte domainweite Delegation.
            var directoryScope = DirectoryScope(settings);
            // The directory token is requested on its own first, so a delegation problem for the
            // admin subject fails at this step, before any Directory call.
            await _api.Tokens.GetAccessTokenAsync(key, settings.AdminSubject, directoryScope, ctx.Clock, ct).ConfigureAwait(false);
            details.Add("Token for admin subject " + settings.AdminSubject + " (directory scope) issued.");

            // maxResults=1 is enough, because the call only proves that listing works and picks
            // one user for the Gmail check.
            var listing = new List<KeyValuePair<string, string?>>(ScopeOfListing(settings))
            {
                new("maxResults", "1"),
            };
            string? firstUser;
            using (var probe = await _api.GetJsonAsync(
                GoogleApiClient.Build(_options.DirectoryBaseUrl, "admin/directory/v1/users", listing),
                "Directory users.list", key, settings.AdminSubject, directoryScope, ctx.Clock, ct).ConfigureAwait(false))
            {
                // firstUser stays null when "users" is missing, is not an array or is empty, or
                // when the first entry has no string primaryEmail.
                firstUser = probe.RootElement.TryGetProperty("users", out var users)
                    && users.ValueKind == JsonValueKind.Array && users.GetArrayLength() > 0
                    ? Str(users[0], "primaryEmail") : null;
            }
            details.Add("Directory users.list works" + (firstUser is null ? " (no users returned)." : "."));

            // 2. Gmail-Zugriff auf ein Postfach (im Listenmodus das erste der Liste, sonst der erste gefundene
            //    Benutzer oder die Administrator-Adresse).
            var testUser = settings.UserFilter == GoogleUserFilterMode.List
                ? settings.Users[0]
                : firstUser ?? settings.AdminSubject;
            // The token is issued for the test user with the Gmail read-only scope, so this step
            // also checks delegation for that scope, not only for the directory.
            using var profile = await _api.GetJsonAsync(
                GmailUrl(testUser, "profile", []), "Gmail getProfile",
                key, testUser, "https://www.googleapis.com/auth/gmail.readonly", ctx.Clock, ct).ConfigureAwait(false);
            // messagesTotal is shown as "?" when it is missing or not an integer.
            var total = profile.RootElement.TryGetProperty("messagesTotal", out var t) && t.TryGetInt64(out var n)
                ? n.ToString(CultureInfo.InvariantCulture) : "?";
            details.Add($"Gmail getProfile for {testUser} works ({total} messages).");
            return new ConnectionTestResult(true, null, details);
        }
        catch (GoogleArchiveException ex)
        {
            return new ConnectionTestResult(false, ex.Message, details);
        }
        catch (HttpRequestException ex)
        {
            return new ConnectionTestResult(false, "Google API not reachable: " + ex.Message, details);
        }
    }

    // --------------------------------------------------------- Postfachliste

    public async Task<IReadOnlyList<DiscoveredMailbox>> DiscoverAsync(ArchiveSourceContext ctx, CancellationToken ct)
    {
        // Results are keyed by address, ignoring case, and added with TryAdd. An address seen
        // twice, across pages or through several paths in a group, keeps its first entry. The
        // final list is sorted by address, ignoring case.
        var (settings, key) = await LoadAsync(ctx, ct).ConfigureAwait(false);
        var scope = DirectoryScope(settings);
        var subject = settings.AdminSubject;
        var result = new Dictionary<string, DiscoveredMailbox>(StringComparer.OrdinalIgnoreCase);

        switch (settings.UserFilter)
        {
            case GoogleUserFilterMode.All:
            case GoogleUserFilterMode.OrgUnit:
                // Benutzer der Domain bzw. der Organisationseinheit mit Seitenumbruch.
                var query = new List<string>();
                // Backslashes are escaped before quotes so the backslash added in front of a quote
                // is not doubled again. Example: the path /Sales's Team becomes
                // orgUnitPath='/Sales\'s Team'.
                if (settings.UserFilter == GoogleUserFilterMode.OrgUnit)
                    query.Add("orgUnitPath='" + settings.OrgUnitPath!.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                // The server filter is only added when suspended users are excluded; AddUser
                // checks the suspended flag again on each returned user.
                if (!settings.IncludeSuspended) query.Add("isSuspended=false");

                string? pageToken = null;
                do
                {
                    // The query value is null when there is no condition, and pageToken is null on
                    // the first page.
                    var listing = new List<KeyValuePair<string, string?>>(ScopeOfListing(settings))
                    {
                        new("maxResults", DirectoryPageSize.ToString(CultureInfo.InvariantCulture)),
                        new("viewType", "admin_view"),
                        new("orderBy", "email"),
                        new("query", query.Count == 0 ? null : string.Join(' ', query)),
                        new("pageToken", pageToken),
                    };
                    using var page = await _api.GetJsonAsync(
                        GoogleApiClient.Build(_options.DirectoryBaseUrl, "admin/directory/v1/users", listing),
                        "Directory users.list", key, subject, scope, ctx.Clock, ct).ConfigureAwait(false);
                    if (page.RootElement.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
                        foreach (var u in users.EnumerateArray())
                            AddUser(result, u, settings.IncludeSuspended);
                    // The loop ends when nextPageToken is missing, not a string or empty.
                    pageToken = Str(page.RootElement, "nextPageToken");
                } while (!string.IsNullOrEmpty(pageToken));
                break;

            case GoogleUserFilterMode.Group:
                // Mitgliederliste der Gruppe mit Seitenumbruch; nur Benutzer, gesperrte je nach Einstellung.
                string? memberToken = null;
                do
                {
                    // A new parameter array is built on each pass so the current memberToken goes
                    // into the request.
                    var query2 = new KeyValuePair<string, string?>[]
                    {
                        new("includeDerivedMembership", "true"), // auch Mitglieder verschachtelter Untergruppen
                        new("maxResults", MembersPageSize.ToString(CultureInfo.InvariantCulture)),
                        new("pageToken", memberToken),
                    };
                    using var page = await _api.GetJsonAsync(
                        GoogleApiClient.Build(_options.DirectoryBaseUrl,
                            "admin/directory/v1/groups/" + Uri.EscapeDataString(settings.GroupEmail!)
                                + "/members", query2),
                        "Directory members.list", key, subject, scope, ctx.Clock, ct).ConfigureAwait(false);
                    if (page.RootElement.TryGetProperty("members", out var ms) && ms.ValueKind == JsonValueKind.Array)
                        foreach (var m in ms.EnumerateArray())
                        {
                            if (!string.Equals(Str(m, "type"), "USER", StringComparison.Ordinal)) continue; // kein Wechsel in verschachtelte Gruppen.
                            // Group members are filtered by their status field, not by the user's
                            // suspended flag used in AddUser.
                            if (!settings.IncludeSuspended
                                && string.Equals(Str(m, "status"), "SUSPENDED", StringComparison.Ordinal)) continue;
                            var memberEmail = Str(m, "email");
                            // Members without an email are skipped. The id falls back to the
                            // lowercased address, and group members get no display name.
                            if (!string.IsNullOrEmpty(memberEmail))
                                result.TryAdd(memberEmail, new DiscoveredMailbox(
                                    Str(m, "id") ?? memberEmail.ToLowerInvariant(), memberEmail, null));
                        }
                    memberToken = Str(page.RootElement, "nextPageToken");
                } while (!string.IsNullOrEmpty(memberToken));
                break;

            case GoogleUserFilterMode.List:
                // Pro Adresse: fehlt der Benutzer in der Directory, wird er mit einer Warnung übersprungen,
                // die Auflistung selbst scheitert deswegen nicht.
                foreach (var address in settings.Users!)
                {
                    try
                    {
                        // One users.get per configured address, with the same admin subject and
                        // directory scope as the listing modes.
                        using var page = await _api.GetJsonAsync(
                            GoogleApiClient.Build(_options.DirectoryBaseUrl,
                                "admin/directory/v1/users/" + Uri.EscapeDataString(address),
                                [new KeyValuePair<string, string?>("viewType", "admin_view")]), // wie bei den Benutzerlisten oben.
                            "Directory users.get", key, subject, scope, ctx.Clock, ct).ConfigureAwait(false);
                        // AddUser applies the suspended filter here too, so a listed but suspended
                        // user is dropped without a warning when IncludeSuspended is off.
                        AddUser(result, page.RootElement, settings.IncludeSuspended);
                    }
                    catch (GoogleArchiveException ex) when (ex.Kind == GoogleErrorKind.NotFound)
                    {
                        // Only NotFound is caught; any other error on one address ends the whole
                        // discovery.
                        ctx.Log.LogWarning(
                            "Google archive source {Source}: user {Address} not found in the directory, skipped.",
                            ctx.Source.Id, address);
                    }
                }
                break;
        }

        return result.Values.OrderBy(m => m.Address, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Entries without a string primaryEmail are ignored. A user counts as suspended only when
    /// "suspended" is JSON true, and the name is taken from name.fullName when "name" is an object.
    /// The id falls back to the lowercased address, and TryAdd keeps an address's first entry.
    /// </summary>
    private static void AddUser(Dictionary<string, DiscoveredMailbox> result, JsonElement u, bool includeSuspended)
    {
        var address = Str(u, "primaryEmail");
        if (string.IsNullOrEmpty(address)) return;
        if (!includeSuspended && u.TryGetProperty("suspended", out var s)
            && s.ValueKind == JsonValueKind.True) return;
        var name = u.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.Object
            ? Str(n, "fullName") : null;
        result.TryAdd(address, new DiscoveredMailbox(
            Str(u, "id") ?? address.ToLowerInvariant(), address, name));
    }

    // ------------------------------------------------------------------ sync

    public async Task<SyncResult> SyncAsync(
        ArchiveSourceContext ctx, ArchivedMailboxRef mailbox, string? cursor,
        IArchiveIngestSink sink, CancellationToken ct)
    {
        // A configuration error returns the incoming cursor unchanged with zero counts, more set
        // to false and a 15-minute retry. Cancellation while loading returns the same cursor with
        // more set to true.
        GoogleArchiveSettings settings;
        GoogleServiceAccountKey key;
        try
        {
            (settings, key) = await LoadAsync(ctx, ct).ConfigureAwait(false);
        }
        catch (GoogleArchiveException ex)
        {
            return new SyncResult(cursor, 0, 0, 0, false, ConfigErrorRetry, ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new SyncResult(cursor, 0, 0, 0, true, null, null);
        }

        // Begrenzt die gleichzeitigen Postfach-Synchronisationen dieser Quelle. Die Größe wird bei jeder
        // Synchronisation erneut aus den Einstellungen abgeglichen; ändert sie sich, wird ein neues Gate angelegt.
        var gate = ParallelGate(ctx.Source.Id, settings.MaxParallelUsers);
        // Waiting for a slot can be cancelled; in that case the gate was not acquired, so the
        // method returns without releasing it.
        try { await gate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            return new SyncResult(cursor, 0, 0, 0, true, null, null);
        }
        // The finally releases the same semaphore instance that was acquired, even if ParallelGate
        // has since replaced the entry for this source.
        try
        {
            // Each call parses the stored cursor into a fresh state object and builds a new
            // SyncRun, which owns it for this one pass.
            var run = new SyncRun(this, ctx, settings, key, mailbox, sink, GoogleSyncCursor.Parse(cursor));
            return await run.ExecuteAsync(ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>Gate je Quelle; wird bei geänderter Größe durch ein neues ersetzt.</summary>
    private SemaphoreSlim ParallelGate(Guid sourceId, int size)
    {
        // An entry of the same size is kept, so all syncs of a source share one semaphore. A
        // different size installs a new one. Example: size 4 changing to 2 creates a
        // SemaphoreSlim(2, 2) for later calls, while runs still holding the old semaphore release
        // that one.
        return _parallel.AddOrUpdate(sourceId,
            _ => (size, new SemaphoreSlim(size, size)),
            (_, old) => old.Size == size ? old : (size, new SemaphoreSlim(size, size))).Gate;
    }

    // --------------------------------------------------------- Hilfsroutinen

    private Uri GmailUrl(string user, string path,
        IEnumerable<KeyValuePair<string, string?>>? query) =>
        GoogleApiClient.Build(_options.GmailBaseUrl,
            "gmail/v1/users/" + Uri.EscapeDataString(user) + "/" + path, query);

    /// <summary>
    /// Returns null when the element is not an object, when the property is missing, or when its
    /// value is not a JSON string; a numeric value also yields null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns an empty list when the property is missing or not an array, and skips items that are
    /// not strings.
    /// </summary>
    private static List<string> StrList(JsonElement e, string name)
    {
        var result = new List<string>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Array)
            foreach (var item in v.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { } s) result.Add(s);
        return result;
    }

    /// <summary>
    /// Räumt liegengebliebene Spill-Dateien auf, die älter als sechs Stunden sind (z. B. nach einem Absturz).
    /// Best Effort: IO- und Berechtigungsfehler werden ignoriert.
    /// </summary>
    private static void CleanupStaleSpillFiles(string dir)
    {
        // Only files matching gm-*.eml.tmp whose last write is more than six hours before now
        // (UTC) are deleted. The try encloses the whole loop, so the first IO or access error ends
        // the sweep.
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.EnumerateFiles(dir, "gm-*.eml.tmp"))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-6)) File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Das eigene Quotabudget (<see cref="GmailQuotaBudget"/>) ist erschöpft; trägt die Wartezeit bis zum nächsten Versuch.
    /// </summary>
    private sealed class QuotaBudgetExhausted(TimeSpan wait) : Exception("Own Gmail quota budget exhausted.")
    {
        /// <summary>
        /// ExecuteAsync passes this delay on as the retryAfter of the SyncResult, with more set to
        /// true.
        /// </summary>
        public TimeSpan Wait { get; } = wait;
    }

    /// <summary>
    /// Einzelner Synchronisationsdurchlauf eines Postfachs. Hält den erreichten Stand nach jeder verarbeiteten
    /// Nachricht im Cursor fest, damit ein späterer Lauf an dieser Stelle fortsetzen kann.
    /// </summary>
    private sealed class SyncRun(
        GoogleArchiveConnector c,
        ArchiveSourceContext ctx,
        GoogleArchiveSettings settings,
        GoogleServiceAccountKey key,
        ArchivedMailboxRef mailbox,
        IArchiveIngestSink sink,
        GoogleSyncCursor state)
    {
        /// <summary>
        /// _handled counts every id passed to ProcessAsync, including filtered ones and ones
        /// deleted at Google, and is compared with MaxMessagesPerRun. The other three counters
        /// report sink outcomes and size rejections.
        /// </summary>
        private int _stored, _duplicates, _rejected, _handled;
        /// <summary>
        /// Warnings accumulate over the run and are joined with spaces by Result.
        /// </summary>
        private string? _warning;
        /// <summary>
        /// Allows one history resync per run; a second expired history in the same run becomes a
        /// Failed error.
        /// </summary>
        private bool _resynced;
        /// <summary>
        /// Label id to label, filled by LoadLabelsAsync and used by Resolve and by the folder
        /// mapping of each message.
        /// </summary>
        private Dictionary<string, GoogleLabel> _labels = new(StringComparer.Ordinal);
        private HashSet<string> _include = new(StringComparer.Ordinal); // Label-Kennungen; leere Liste bedeutet: alle Labels.
        private HashSet<string> _exclude = new(StringComparer.Ordinal);

        /// <summary>
        /// The mailbox address is the delegated subject of every Gmail call and, lowercased, the
        /// per-user key of the quota budget.
        /// </summary>
        private string User => mailbox.Address;

        /// <summary>Schlüssel für das Quotabudget des Projekts.</summary>
        private string ProjectKey => key.ProjectId ?? key.ClientEmail;

        /// <summary>
        /// Loads the labels, starts the initial phase on a fresh cursor, then loops one page at a
        /// time. Each pass first checks the per-run limit and cancellation. The initial phase
        /// handles one list page per pass, and the incremental phase handles history pages until
        /// Done or Interrupted. Every exit goes through Result, so the cursor always carries the
        /// progress made before the stop.
        /// </summary>
        public async Task<SyncResult> ExecuteAsync(CancellationToken ct)
        {
            try
            {
                await LoadLabelsAsync(ct).ConfigureAwait(false);
                // Phase "initial" without a historyId marks a fresh cursor. A cursor already in
                // phase "initial" with a historyId resumes its saved page token and skip count
                // instead.
                if (state.Phase == "initial" && string.IsNullOrEmpty(state.HistoryId))
                    await StartInitialAsync(ct).ConfigureAwait(false);

                while (true)
                {
                    if (ct.IsCancellationRequested || _handled >= settings.MaxMessagesPerRun)
                        return Result(true, null);

                    if (state.Phase == "initial")
                    {
                        // InitialPageAsync returns false only when it stopped partway through a
                        // page; a finished page, or the switch to incremental, continues the loop.
                        if (await InitialPageAsync(ct).ConfigureAwait(false)) continue;
                        return Result(true, null);
                    }

                    var outcome = await HistoryPageAsync(ct).ConfigureAwait(false);
                    // Done means the history has caught up, so more is false and the caller can
                    // wait for new mail.
                    if (outcome == PageOutcome.Done) return Result(false, null);
                    if (outcome == PageOutcome.Interrupted) break; // Grenze oder Abbruch erreicht: Fortsetzung beim nächsten Lauf.
                }
                // Reached after an Interrupted page; more stays true so the next run continues
                // from the saved page token and skip.
                return Result(true, null);
            }
            catch (QuotaBudgetExhausted budget)
            {
                return Result(true, budget.Wait);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Result(true, null);
            }
            catch (GoogleArchiveException ex)
                when (ex.Kind is GoogleErrorKind.RateLimited or GoogleErrorKind.Transient)
            {
                // The streak is stored in the cursor, because Result is called with keepStreak
                // true, so backoff grows across runs.
                state.RetryStreak++;
                // The delay is 2^(streak-1) seconds, capped at 64: streak 1 gives 1 s, 3 gives 4
                // s, 7 and above give 64 s.
                var fallback = TimeSpan.FromSeconds(Math.Min(64, 1 << Math.Min(state.RetryStreak - 1, 6)));
                // Google's Retry-After hint is used only when it is longer than the computed
                // backoff.
                var wait = ex.RetryAfter is { } hinted && hinted > fallback ? hinted : fallback;
                ctx.Log.LogInformation(
                    "Google archive source {Source}: {User} paused for {Seconds}s ({Kind}).",
                    ctx.Source.Id, User, (int)wait.TotalSeconds, ex.Kind);
                // Transient errors add their message as a warning; a plain rate limit does not.
                return Result(true, wait, keepStreak: true,
                    warning: ex.Kind == GoogleErrorKind.Transient ? ex.Message : null);
            }
            catch (GoogleArchiveException ex) when (ex.Kind == GoogleErrorKind.DailyLimit)
            {
                // Without keepStreak, a daily-limit stop resets the retry streak; the delay is
                // Google's hint or one hour.
                return Result(true, ex.RetryAfter ?? DailyLimitRetry, warning: ex.Message);
            }
            catch (GoogleArchiveException ex)
            {
                ctx.Log.LogWarning("Google archive source {Source}: sync of {User} failed: {Error}",
                    ctx.Source.Id, User, ex.Message);
                // Any other Google error kind, such as Failed from a repeated history rejection,
                // is logged and retried after 15 minutes.
                return Result(true, ConfigErrorRetry, warning: ex.Message);
            }
            catch (HttpRequestException ex) // Transportfehler -> kurze Verschiebung
            {
                // Transport failures use the same backoff formula and streak as rate limits, with
                // a warning added.
                state.RetryStreak++;
                return Result(true,
                    TimeSpan.FromSeconds(Math.Min(64, 1 << Math.Min(state.RetryStreak - 1, 6))),
                    keepStreak: true, warning: "Google API not reachable: " + ex.Message);
            }
        }

        /// <summary>
        /// Every call without keepStreak resets RetryStreak, so after any non-backoff outcome the
        /// next error starts again at 1 s. The cursor is always serialized from the current state,
        /// so messages finished before an error are not fetched again.
        /// </summary>
        private SyncResult Result(bool more, TimeSpan? retryAfter, bool keepStreak = false, string? warning = null)
        {
            if (!keepStreak) state.RetryStreak = 0;
            if (warning is not null) _warning = _warning is null ? warning : _warning + " " + warning;
            return new SyncResult(state.Serialize(), _stored, _duplicates, _rejected, more, retryAfter, _warning);
        }

        private void Spend(int units)
        {
            // Charged per project key and per lowercased user against the configured per-minute
            // limits. A non-null wait throws before the request is sent, so no call is made
            // without budget.
            var wait = c._quota.TryConsume(ProjectKey, User.ToLowerInvariant(), units,
                settings.QuotaUnitsPerUserMinute, settings.QuotaUnitsPerProjectMinute, ctx.Clock);
            if (wait is not null) throw new QuotaBudgetExhausted(wait.Value);
        }

        /// <summary>
        /// Every Gmail call impersonates the mailbox user with the read-only Gmail scope.
        /// </summary>
        private Task<JsonDocument> GmailGet(string path,
            IEnumerable<KeyValuePair<string, string?>>? query, string what, CancellationToken ct) =>
            c._api.GetJsonAsync(c.GmailUrl(User, path, query), what, key, User,
                "https://www.googleapis.com/auth/gmail.readonly", ctx.Clock, ct);

        /// <summary>Ruft die Labelliste ab und löst die vom Benutzer eingegebenen Labels zu Dienstkennungen auf.</summary>
        private async Task LoadLabelsAsync(CancellationToken ct)
        {
            // One unit for labels.list; this run also charges 1 for profile, 5 per list page, 2
            // per history page, 20 per minimal get and 60 per raw get.
            Spend(1);
            using var doc = await GmailGet("labels", [], "Gmail labels.list", ct).ConfigureAwait(false);
            if (doc.RootElement.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Array)
                foreach (var l in labels.EnumerateArray())
                {
                    var id = Str(l, "id");
                    // Labels without an id are ignored; the name falls back to the id, and the
                    // label counts as a user label when its type is "user".
                    if (id is not null)
                        _labels[id] = new GoogleLabel(id, Str(l, "name") ?? id,
                            string.Equals(Str(l, "type"), "user", StringComparison.Ordinal));
                }
            // Resolve runs only after _labels is filled, because it matches entries against the
            // loaded labels.
            _include = Resolve(settings.LabelInclude);
            _exclude = Resolve(settings.LabelExclude);
            // The exclusion holds even against the include list because Wanted checks _exclude
            // first; messages.list also gets includeSpamTrash=false in this case.
            if (!settings.IncludeSpamTrash)
            {
                // Spam und Papierkorb ausschließen, auch wenn sie ausdrücklich eingeschlossen wurden.
                _exclude.Add("SPAM");
                _exclude.Add("TRASH");
            }
        }

        /// <summary>
        /// Matching is an exact id first, then a display name ignoring case. Example: an entry
        /// "invoices" matches a label named "Invoices" and adds that label's id, while an unknown
        /// "MY_LABEL" is kept as written and an unknown "Old stuff" is dropped.
        /// </summary>
        private HashSet<string> Resolve(IEnumerable<string> namesOrIds)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in namesOrIds)
            {
                // Erst als Label-Kennung nehmen, dann mit dem Anzeigenamen abgleichen
                // (ohne Rücksicht auf Groß-/Kleinschreibung).
                if (_labels.ContainsKey(item)) { result.Add(item); continue; }
                var named = _labels.Values.FirstOrDefault(l =>
                    string.Equals(l.Name, item, StringComparison.OrdinalIgnoreCase));
                if (named is not null) { result.Add(named.Id); continue; }
                // Unbekannt: nur übernehmen, wenn es wie eine Systemkennung geschrieben ist
                // (nur Großbuchstaben und Unterstriche).
                if (item.All(ch => char.IsUpper(ch) || ch == '_')) result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Exclusion wins over inclusion, and an empty include set accepts everything. Example:
        /// labels [INBOX, X] with include {X} and exclude {SPAM} are wanted, while [X, SPAM] is
        /// not.
        /// </summary>
        private bool Wanted(IReadOnlyList<string> labelIds)
        {
            foreach (var id in labelIds) if (_exclude.Contains(id)) return false;
            if (_include.Count == 0) return true;
            foreach (var id in labelIds) if (_include.Contains(id)) return true;
            return false;
        }

        /// <summary>
        /// Erstabruf: aktuellen Stand (`profile.historyId`) als Ausgangspunkt für die spätere History-Abfrage
        /// festhalten, dann die Nachrichtenliste (optional ab `SinceUtc`) seitenweise abarbeiten.
        /// </summary>
        private async Task StartInitialAsync(CancellationToken ct)
        {
            // The current historyId is saved before the listing starts, so mail arriving during
            // the initial walk is picked up later from history. A message seen in both passes is
            // offered to the sink twice.
            Spend(1);
            using var profile = await GmailGet("profile", [], "Gmail getProfile", ct).ConfigureAwait(false);
            state.Phase = "initial";
            // A missing historyId is a hard failure, because the incremental phase cannot start
            // without one.
            state.HistoryId = Str(profile.RootElement, "historyId")
                ?? throw new GoogleArchiveException("Gmail getProfile returned no historyId.", GoogleErrorKind.Failed);
            state.PageToken = null;
            state.Skip = 0;
            // SinceUtc is reduced to its UTC calendar day in yyyy/MM/dd form, so the time of day
            // is dropped from the after: filter.
            state.Query = settings.SinceUtc is { } since
                ? "after:" + since.UtcDateTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : null;
        }

        private async Task<bool> InitialPageAsync(CancellationToken ct)
        {
            // The new page token is saved only after the whole page is done. A stopped run
            // therefore fetches the same page again with the old token and starts at Skip.
            // Example: a stop before index 37 saves Skip = 37, and the next run begins with the
            // 38th id of that page.
            Spend(5);
            var query = new List<KeyValuePair<string, string?>>
            {
                new("maxResults", ListPageSize.ToString(CultureInfo.InvariantCulture)),
                new("includeSpamTrash", settings.IncludeSpamTrash ? "true" : "false"),
                new("q", state.Query),
                new("pageToken", state.PageToken),
            };
            // Genau ein gewünschtes Label filtert bereits der Server; bei mehreren wird je Nachricht geprüft.
            if (_include.Count == 1) query.Add(new("labelIds", _include.First()));
            List<string> ids;
            string? next;
            using (var list = await GmailGet("messages", query, "Gmail messages.list", ct).ConfigureAwait(false))
            {
                ids = [];
                if (list.RootElement.TryGetProperty("messages", out var messages)
                    && messages.ValueKind == JsonValueKind.Array)
                    foreach (var m in messages.EnumerateArray())
                    {
                        var id = Str(m, "id");
                        if (id is not null) ids.Add(id);
                    }
                next = Str(list.RootElement, "nextPageToken");
            }

            // Skip is non-zero only when a previous run stopped partway through this page.
            for (var i = state.Skip; i < ids.Count; i++)
            {
                if (ct.IsCancellationRequested || _handled >= settings.MaxMessagesPerRun)
                {
                    state.Skip = i;
                    return false;
                }
                // No known labels here; a pre-check is needed only with several include labels,
                // because a single one is already filtered by the server.
                await ProcessAsync(ids[i], knownLabels: null, needsLabelCheck: _include.Count > 1, ct).ConfigureAwait(false);
                state.Skip = i + 1;
            }
            state.Skip = 0;
            // The last page switches to incremental, keeping the historyId recorded by
            // StartInitialAsync as the history start point.
            if (string.IsNullOrEmpty(next))
            {
                // Erstabruf abgeschlossen: weiter inkrementell über die History ab der gespeicherten historyId.
                state.Phase = "incremental";
                state.PageToken = null;
                state.Query = null;
            }
            else
            {
                state.PageToken = next;
            }
            return true;
        }

        /// <summary>
        /// Asks history.list only for messageAdded records, so labels changed or removed after
        /// archiving are not followed. Each added message is collected with the labels given in the
        /// record.
        /// </summary>
        private async Task<PageOutcome> HistoryPageAsync(CancellationToken ct)
        {
            Spend(2);
            var entries = new List<(string Id, List<string> Labels)>();
            try
            {
                using var doc = await GmailGet("history", new[]
                {
                    new KeyValuePair<string, string?>("startHistoryId", state.HistoryId),
                    new("historyTypes", "messageAdded"),
                    new("maxResults", HistoryPageSize.ToString(CultureInfo.InvariantCulture)),
                    new("pageToken", state.PageToken),
                }, "Gmail history.list", ct).ConfigureAwait(false);
                if (doc.RootElement.TryGetProperty("history", out var history) && history.ValueKind == JsonValueKind.Array)
                    foreach (var h in history.EnumerateArray())
                    {
                        if (!h.TryGetProperty("messagesAdded", out var added) || added.ValueKind != JsonValueKind.Array)
                            continue;
                        foreach (var a in added.EnumerateArray())
                        {
                            if (!a.TryGetProperty("message", out var message)) continue;
                            var id = Str(message, "id");
                            if (id is not null) entries.Add((id, StrList(message, "labelIds")));
                        }
                    }
                var next = Str(doc.RootElement, "nextPageToken");
                // The newest historyId is saved only after the last page is fully processed; until
                // then a resume reuses the old startHistoryId with the saved page token.
                var latest = Str(doc.RootElement, "historyId")
                    ?? throw new GoogleArchiveException("Gmail history.list returned no historyId.", GoogleErrorKind.Failed);
                for (var i = state.Skip; i < entries.Count; i++)
                {
                    if (ct.IsCancellationRequested || _handled >= settings.MaxMessagesPerRun)
                    {
                        state.Skip = i;
                        return PageOutcome.Interrupted;
                    }
                    // The labels from the history record are checked in ProcessAsync before any
                    // fetch, so unwanted messages cost no messages.get.
                    await ProcessAsync(entries[i].Id, entries[i].Labels, needsLabelCheck: false, ct).ConfigureAwait(false);
                    state.Skip = i + 1;
                }
                state.Skip = 0;
                if (string.IsNullOrEmpty(next))
                {
                    state.HistoryId = latest;
                    state.PageToken = null;
                    return PageOutcome.Done;
                }
                state.PageToken = next;
                return PageOutcome.MorePages;
            }
            catch (GoogleArchiveException ex) when (ex.Kind == GoogleErrorKind.NotFound) // HTTP 404: die historyId ist bei Google nicht mehr verfügbar
            {
                // A second 404 in the same run, coming right after a fresh historyId, stops the
                // run with Failed instead of looping.
                if (_resynced)
                    throw new GoogleArchiveException("Gmail history.list keeps rejecting a fresh historyId.",
                        GoogleErrorKind.Failed);
                _resynced = true;
                // Resyncs is stored in the cursor, so it counts resyncs across runs.
                state.Resyncs++;
                ctx.Log.LogInformation("Google archive source {Source}: historyId of {User} expired, full resync.",
                    ctx.Source.Id, User);
                _warning = "History of the mailbox expired at Google; full resync started (duplicates are skipped).";
                // StartInitialAsync puts the state back into phase "initial"; returning MorePages
                // makes ExecuteAsync take the initial branch on its next pass.
                await StartInitialAsync(ct).ConfigureAwait(false);
                return PageOutcome.MorePages;
            }
        }

        /// <summary>Ruft eine einzelne Nachricht roh ab, liest sie gestreamt in den Spill-Puffer und übergibt sie dem Archiv.</summary>
        private async Task ProcessAsync(string id, IReadOnlyList<string>? knownLabels, bool needsLabelCheck, CancellationToken ct)
        {
            // Counted before any filtering, so skipped messages also use up the per-run limit.
            _handled++;
            if (knownLabels is not null && !Wanted(knownLabels)) return;

            // Happens only in the initial phase with more than one include label; one minimal get
            // decides before the 60-unit raw download is charged.
            if (knownLabels is null && needsLabelCheck)
            {
                // Mehrere gewünschte Labels: vorab nur die Labels abrufen (format=minimal) und prüfen.
                Spend(20);
                try
                {
                    using var minimal = await GmailGet("messages/" + Uri.EscapeDataString(id),
                        [new KeyValuePair<string, string?>("format", "minimal")],
                        "Gmail messages.get", ct).ConfigureAwait(false);
                    if (!Wanted(StrList(minimal.RootElement, "labelIds"))) return;
                }
                catch (GoogleArchiveException ex) when (ex.Kind == GoogleErrorKind.NotFound)
                {
                    // The message was deleted between listing and fetch; it is skipped without
                    // being counted as rejected.
                    return;
                }
            }

            // The spill buffer is disposed in the finally on every path, including the early
            // returns below.
            Spend(60);
            var spill = new MimeSpillBuffer(c._options.InMemoryMimeLimitBytes, c._spillDirectory);
            try
            {
                JsonDocument skeleton;
                try
                {
                    // format=raw gestreamt lesen: der Rohinhalt landet im Spill-Puffer, der Rest des JSON im Gerüst.
                    using var resp = await c._api.SendAsync(
                        c.GmailUrl(User, "messages/" + Uri.EscapeDataString(id),
                            [new KeyValuePair<string, string?>("format", "raw")]),
                        "Gmail messages.get", key, User, "https://www.googleapis.com/auth/gmail.readonly", ctx.Clock, ct).ConfigureAwait(false);
                    await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    // The raw content goes into the spill buffer, up to MaxMessageBytes, and the
                    // rest of the JSON becomes the skeleton document. A "tooLarge" failure is
                    // counted as rejected.
                    skeleton = await GmailRawMessageReader.ReadAsync(body, spill, c._options.MaxMessageBytes, ct).ConfigureAwait(false);
                }
                catch (GoogleArchiveException ex) when (ex.Kind == GoogleErrorKind.NotFound)
                {
                    return; // inzwischen gelöscht.
                }
                catch (GoogleArchiveException ex) when (ex.Reason == "tooLarge")
                {
                    _rejected++;
                    ctx.Log.LogWarning(
                        "Google archive source {Source}: message {MessageId} of {User} exceeds the size limit, skipped.",
                        ctx.Source.Id, id, User);
                    return;
                }

                using (skeleton)
                {
                    var root = skeleton.RootElement;
                    var labelIds = StrList(root, "labelIds");
                    // The labels are checked again using the raw response. This filters messages
                    // whose labels were not pre-checked, such as those from a server-side
                    // single-label filter.
                    if (!Wanted(labelIds)) return;

                    DateTimeOffset? received = null;
                    // internalDate is a string of epoch milliseconds; a missing or unparsable
                    // value leaves received null.
                    if (Str(root, "internalDate") is { } ms && long.TryParse(ms, NumberStyles.Integer, CultureInfo.InvariantCulture, out var msValue))
                        received = DateTimeOffset.FromUnixTimeMilliseconds(msValue);

                    // The content delegate opens the spill buffer on each call, but the buffer is
                    // disposed once IngestAsync returns, so the sink must read the stream within
                    // that call.
                    var message = new ArchivedMessage(
                        mailbox,
                        GoogleLabelMapper.FolderFor(labelIds, _labels),
                        Str(root, "id") ?? id,
                        received,
                        GoogleLabelMapper.FlagsFor(labelIds),
                        _ => Task.FromResult<Stream>(spill.OpenRead()),
                        spill.Length);

                    var outcome = await sink.IngestAsync(message, ct).ConfigureAwait(false);
                    // Every status other than Stored and Duplicate counts as rejected.
                    switch (outcome.Status)
                    {
                        case IngestStatus.Stored: _stored++; break;
                        case IngestStatus.Duplicate: _duplicates++; break;
                        default: _rejected++; break;
                    }
                }
            }
            finally { spill.Dispose(); }
        }

        /// <summary>
        /// MorePages keeps the loop going, Done ends the run with more set to false, and
        /// Interrupted ends it with more set to true.
        /// </summary>
        private enum PageOutcome { MorePages, Done, Interrupted }
    }
}
