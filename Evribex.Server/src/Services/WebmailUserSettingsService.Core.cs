using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using System.Threading.RateLimiting;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security.Webmail;
using Evribex.Storage;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>Per-user webmail settings (stored record, or defaults when none).
/// Live across nodes and restarts via the shared <see cref="ClusterJsonStateStore{T}"/>.</summary>
public sealed class WebmailUserSettingsService : BackgroundService
{
    /// <summary>Valid tenant directory-picture policies (emit-side enforcement).</summary>
    public static readonly string[] ProfilePolicies = ["all", "contact", "none"];

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; both the stored state and the
    /// patch merge use them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ClusterJsonStateStore<WebmailUserSettingsState> _state;
    private readonly IMailEventBus _eventBus;

    public WebmailUserSettingsService(
        IOptions<StorageOptions> storageOptions,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ILogger<WebmailUserSettingsService> logger)
    {
        _eventBus = eventBus;
        _state = new ClusterJsonStateStore<WebmailUserSettingsState>(
            Path.Combine(storageOptions.Value.DataDirectory, "webmail-user-settings.json"),
            "webmail_user_settings_v1", "webmail-user-settings", cluster, logger, Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Load the cluster state before listening, so incoming change events apply on top of
            // the loaded state.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public WebmailUserSettings Get(Guid principalId)
        => _state.Current.Users.TryGetValue(principalId, out var s) ? s.Normalized() : new WebmailUserSettings().Normalized();

    /// <summary>Merge a partial patch (known settings keys only) into the principal's settings.</summary>
    public async Task<WebmailUserSettings> PatchAsync(Guid principalId, JsonElement patch, CancellationToken ct)
    {
        WebmailUserSettings? merged = null;
        await _state.UpdateAsync(s =>
        {
            var current = s.Users.TryGetValue(principalId, out var existing) ? existing.Normalized() : new WebmailUserSettings().Normalized();
            var node = JsonSerializer.SerializeToNode(current, Json)!.AsObject();
            if (patch.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in patch.EnumerateObject())
                {
                    // Only keys already present in the serialized settings can match, compared
                    // case-insensitively, so unknown patch keys are silently ignored and cannot
                    // add properties.
                    var key = node.Select(kv => kv.Key).FirstOrDefault(k => k.Equals(prop.Name, StringComparison.OrdinalIgnoreCase));
                    if (key is not null)
                    {
                        // A matched key's value is replaced whole, with no deep merge: a patched
                        // object or array overwrites the stored one completely.
                        node[key] = JsonNode.Parse(prop.Value.GetRawText());
                    }
                }
            }

            try
            {
                // A value of the wrong JSON type fails here, and the caller sees it as an
                // ArgumentException rather than a JsonException.
                merged = (JsonSerializer.Deserialize<WebmailUserSettings>(node, Json) ?? new WebmailUserSettings()).Normalized();
            }
            catch (JsonException)
            {
                throw new ArgumentException("Invalid settings value.");
            }

            s.Users[principalId] = merged;
            return s;
        }, ct).ConfigureAwait(false);
        // The update callback always assigns merged, so it is set once UpdateAsync has returned.
        return merged!;
    }

    /// <summary>
    /// Store the per-folder sort/filter view (<see cref="MailListView"/>), or remove that folder's entry
    /// when the view is the default (<c>date desc all</c>). A folder without an entry uses the defaults, so
    /// this is idempotent. Mutated as one UpdateAsync; at most 500 folders get an entry.
    /// Returns the persisted view for the folder; <c>null</c> means the defaults apply.
    /// </summary>
    public async Task<MailListView?> SetFolderListViewAsync(Guid principalId, Guid folderId, MailListView view, CancellationToken ct)
    {
        var v = view.Normalized();
        // The default check runs on the normalized view, so only its normalized values count as
        // "date desc all".
        var isDefault = v.Sort == "date" && v.Dir == "desc" && v.Filter == "all";
        var key = folderId.ToString();
        await _state.UpdateAsync(s =>
        {
            var current = s.Users.TryGetValue(principalId, out var existing) ? existing.Normalized() : new WebmailUserSettings().Normalized();
            if (isDefault)
            {
                current.FolderListView.Remove(key);
            }
            else if (current.FolderListView.ContainsKey(key) || current.FolderListView.Count < 500)
            {
                current.FolderListView[key] = v;
            }

            s.Users[principalId] = current.Normalized();
            return s;
        }, ct).ConfigureAwait(false);
        // Read back from the stored state rather than returning v, so a view dropped by the cap
        // returns the folder's previous entry or null.
        return Get(principalId).FolderListView.TryGetValue(key, out var applied) ? applied : null;
    }

    /// <summary>
    /// "Reset my mail folder view": put the view settings back to their defaults in one UpdateAsync —
    /// the reading-pane layout (<c>ReadingPane</c>, <c>ReadingPaneAllFolders</c>, the per-folder pane
    /// overrides, <c>ListFirstLine</c>/<c>ShowPreviewText</c>/<c>ListHeaderBar</c>), the per-folder
    /// <see cref="MailListView"/> map, <c>FolderPaneDensity</c>, the conversation controls
    /// (<c>ConversationOrder</c>, <c>ConversationShowDeleted</c>) and the quick actions. Other per-user
    /// settings are not touched. Idempotent; returns the normalized settings that were persisted.
    /// </summary>
    public async Task<WebmailUserSettings> ResetViewAsync(Guid principalId, CancellationToken ct)
    {
        // A fresh instance is made on each call, so collection defaults taken from it, such as
        // QuickActions, are never shared between users' records.
        var def = new WebmailUserSettings();
        WebmailUserSettings? merged = null;
        await _state.UpdateAsync(s =>
        {
            var current = s.Users.TryGetValue(principalId, out var existing)
                ? existing.Normalized() : new WebmailUserSettings().Normalized();
            current.ReadingPane = def.ReadingPane;
            current.ReadingPaneAllFolders = def.ReadingPaneAllFolders;
            current.FolderReadingPane = new();
            current.ListFirstLine = def.ListFirstLine;
            current.ShowPreviewText = def.ShowPreviewText;
            current.ListHeaderBar = def.ListHeaderBar;
            current.FolderPaneDensity = def.FolderPaneDensity;
            current.FolderListView = new();
            current.ConversationOrder = def.ConversationOrder;
            current.ConversationShowDeleted = def.ConversationShowDeleted;
            // Quick-action slots share the "give back to mailbox defaults" contract.
            current.QuickActions = def.QuickActions;
            merged = current.Normalized();
            s.Users[principalId] = merged;
            return s;
        }, ct).ConfigureAwait(false);
        return merged!;
    }

    // ── Per-user categories / labels ──

    /// <summary>The principal's category definitions, or <c>null</c> when they never defined any.</summary>
    public IReadOnlyList<MailLabelDef>? GetLabels(Guid principalId)
        => _state.Current.Labels is { } all && all.TryGetValue(principalId, out var l) ? l : null;

    /// <summary>Replace the principal's category definitions as one set. <c>null</c> removes the record.</summary>
    public Task SetLabelsAsync(Guid principalId, IReadOnlyList<MailLabelDef>? labels, CancellationToken ct)
        => _state.UpdateAsync(s =>
        {
            // Labels can be null in the stored state, so create the map before writing to it.
            s.Labels ??= new();
            if (labels is null)
            {
                s.Labels.Remove(principalId);
            }
            else
            {
                // ToList copies the list, so later changes to the caller's list do not reach the
                // stored state.
                s.Labels[principalId] = labels.ToList();
            }

            return s;
        }, ct);

    // ── Mail/Calendar depth settings ─────────

    internal static string Clip(string? v, int max) => string.IsNullOrEmpty(v) ? string.Empty
        : v.Length <= max ? v : v[..max];

    /// <summary>This principal's auto-reply extension fields; an empty record when none are stored.</summary>
    public AutoReplyExtras GetAutoReply(Guid principalId)
        => _state.Current.AutoReplies.TryGetValue(principalId, out var a) ? a : new AutoReplyExtras();

    public async Task<AutoReplyExtras> SaveAutoReplyAsync(Guid principalId, AutoReplyExtras extras, CancellationToken ct)
    {
        // Every field is rebuilt from the input. An unknown ExternalMode falls back to "same", and
        // any audience other than "contacts" becomes "all". Subject and comment are trimmed before
        // clipping.
        var clean = new AutoReplyExtras
        {
            InternalHtml = Clip(extras.InternalHtml, 256 * 1024),
            ExternalMode = AutoReplyExtras.ExternalModes.Contains(extras.ExternalMode) ? extras.ExternalMode : "same",
            ExternalAudience = extras.ExternalAudience == "contacts" ? "contacts" : "all",
            ExternalSubject = Clip(extras.ExternalSubject?.Trim(), 250),
            ExternalBody = Clip(extras.ExternalBody, 64 * 1024),
            ExternalHtml = Clip(extras.ExternalHtml, 256 * 1024),
            DeclineNewInvitations = extras.DeclineNewInvitations,
            DeclineExistingMeetings = extras.DeclineExistingMeetings,
            DeclineComment = Clip(extras.DeclineComment?.Trim(), 2000),
        };
        // The whole record is replaced; this path never removes an auto-reply entry.
        await _state.UpdateAsync(s => { s.AutoReplies[principalId] = clean; return s; }, ct).ConfigureAwait(false);
        return clean;
    }

    /// <summary>A distribution list's self-service settings; empty record = no settings.</summary>
    public GroupSelfService GetGroup(Guid listPrincipalId)
        => _state.Current.Groups.TryGetValue(listPrincipalId, out var g) ? g : new GroupSelfService();

    public async Task<GroupSelfService> SaveGroupAsync(Guid listPrincipalId, GroupSelfService group, CancellationToken ct)
    {
        // None of the two settings → drop the record entirely (back to "no settings" = no behavior change).
        var clean = new GroupSelfService
        {
            AllowSelfJoin = group.AllowSelfJoin,
            Owners = (group.Owners ?? new()).Select(o => (o ?? string.Empty).Trim().ToLowerInvariant())
                .Where(o => o.Contains('@') && o.Length <= 254).Distinct(StringComparer.Ordinal).Take(50).ToList(),
        };
        await _state.UpdateAsync(s =>
        {
            if (!clean.AllowSelfJoin && clean.Owners.Count == 0)
            {
                s.Groups.Remove(listPrincipalId);
            }
            else
            {
                s.Groups[listPrincipalId] = clean;
            }

            return s;
        }, ct).ConfigureAwait(false);
        return clean;
    }

    public string GetProfilePolicy(Guid tenantId)
        => _state.Current.TenantProfilePolicy.TryGetValue(tenantId, out var p) && ProfilePolicies.Contains(p) ? p : "all";

    public async Task SetProfilePolicyAsync(Guid tenantId, string policy, CancellationToken ct)
    {
        // An unrecognized policy becomes "all", which resets the tenant to the default.
        var clean = ProfilePolicies.Contains(policy) ? policy : "all";
        await _state.UpdateAsync(s =>
        {
            // "all" is the default that GetProfilePolicy returns for a missing entry, so it is
            // stored as absence.
            if (clean == "all")
            {
                s.TenantProfilePolicy.Remove(tenantId);
            }
            else
            {
                s.TenantProfilePolicy[tenantId] = clean;
            }

            return s;
        }, ct).ConfigureAwait(false);
    }
}

/// <summary>Request to replace an existing Web Push subscription with a new one.</summary>
public sealed record WebPushRenewDto(string OldEndpoint, string OldAuth, WebPushSubscriptionDto Subscription);

/// <summary>One Web Push endpoint. A device can have several (desktop install + phone). Keyed by a fresh
/// GUIDv7 rather than by the endpoint URL.</summary>
public sealed class StoredWebPushSubscription
{
    /// <summary>
    /// GUIDv7 values are time-ordered, so ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    public Guid PrincipalId { get; set; }

    /// <summary>The push service's URL.</summary>
    public string Endpoint { get; set; } = string.Empty;

    public string P256dh { get; set; } = string.Empty;

    public string AuthProtected { get; set; } = string.Empty;

    /// <summary>Browser identifier, display only — never a trust decision.</summary>
    public string UserAgent { get; set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>When a delivery to this endpoint last succeeded.</summary>
    public DateTimeOffset? LastSuccessAtUtc { get; set; }

    public int ConsecutiveFailures { get; set; }
}
