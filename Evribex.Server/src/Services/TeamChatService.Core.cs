using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Hubs;
using Evribex.Server.Services.Files;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// The team chat's state, its dependencies and its background work: the chat document is kept
/// in the data directory and, on a cluster, as a shared value every node reads; replicas reload
/// it on invalidation, and scheduled messages are released by a timer loop.
/// </summary>
public sealed partial class TeamChatService : BackgroundService
{
    private const string ClusterKvKey = "team-chat:v1";
    private const string ClusterInvalidateScope = "team-chat";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Fetches link previews: no cookies, no automatic redirects (each hop is re-checked).</summary>
    private static readonly HttpClient LinkPreviewHttpClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(5),
    })
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    private static readonly TimeSpan LinkPreviewCacheLifetime = TimeSpan.FromMinutes(30);

    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<TeamChatService> _logger;
    private readonly ClusterJsonStateStore<TeamChatStoreDocument> _state;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly IHubContext<TeamChatHub>? _chatHub;
    private readonly SecurityAuditLogService? _audit;
    private readonly FileStorageService? _fileStorage;
    private readonly WebPushService? _webPush;
    private readonly MobileAppPushService? _mobilePush;
    private readonly IChatPushSink? _pushSink;
    private readonly IMeetingProviderRegistry? _meetings;

    /// <summary>Live hub connections per principal: connection id → tenant, idle flag, last beat.</summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, HubConnInfo>> _liveConnections = new();

    /// <summary>Per-webhook sliding window of accepted posts, for the rate limit.</summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<DateTimeOffset>> _webhookRateWindows = new();

    /// <summary>Link previews by URL: the preview (null when none) and when the entry expires.</summary>
    private readonly ConcurrentDictionary<string, (ChatLinkPreviewDto? Item1, DateTimeOffset Item2)> _linkPreviewCache = new(StringComparer.Ordinal);

    public TeamChatService(
        IMailStore store,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storageOptions,
        ILogger<TeamChatService> logger,
        IHubContext<TeamChatHub>? chatHub = null,
        SecurityAuditLogService? audit = null,
        FileStorageService? fileStorage = null,
        WebPushService? webPush = null,
        MobileAppPushService? mobilePush = null,
        IChatPushSink? pushSink = null,
        IMeetingProviderRegistry? meetings = null,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _eventBus = eventBus;
        _logger = logger;
        _chatHub = chatHub;
        _audit = audit;
        _fileStorage = fileStorage;
        _webPush = webPush;
        _mobilePush = mobilePush;
        _pushSink = pushSink;
        _meetings = meetings;
        var time = timeProvider ?? TimeProvider.System;
        _utcNow = time.GetUtcNow;
        _state = new ClusterJsonStateStore<TeamChatStoreDocument>(
            Path.Combine(storageOptions.Value.DataDirectory, "team-chat.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await Task.WhenAll(
                _state.ListenAsync(_eventBus, stoppingToken),
                ScheduledDispatchLoopAsync(stoppingToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The policy in force for <paramref name="tenantId"/>: the global settings, with every value
    /// the tenant's override sets in their place.
    /// </summary>
    public TeamChatSettingsDto GetEffectiveSettings(Guid tenantId)
    {
        var doc = _state.Current;
        var global = (doc.GlobalSettings ?? new TeamChatSettingsDto()).Normalized();
        if (doc.TenantOverrides is null || !doc.TenantOverrides.TryGetValue(tenantId, out var o) || o is null)
            return global;

        global.Enabled = o.Enabled ?? global.Enabled;
        global.RetentionDays = o.RetentionDays ?? global.RetentionDays;
        global.AllowDirectMessages = o.AllowDirectMessages ?? global.AllowDirectMessages;
        global.AllowPrivateChannels = o.AllowPrivateChannels ?? global.AllowPrivateChannels;
        global.AllowFileSharing = o.AllowFileSharing ?? global.AllowFileSharing;
        global.AllowAdHocMeetings = o.AllowAdHocMeetings ?? global.AllowAdHocMeetings;
        global.MemberVisibility = o.MemberVisibility ?? global.MemberVisibility;
        global.AllowMessageEditing = o.AllowMessageEditing ?? global.AllowMessageEditing;
        global.AllowMessageDeletion = o.AllowMessageDeletion ?? global.AllowMessageDeletion;
        global.AllowChannelOwnersDeleteAny = o.AllowChannelOwnersDeleteAny ?? global.AllowChannelOwnersDeleteAny;
        global.EditWindowMinutes = o.EditWindowMinutes ?? global.EditWindowMinutes;
        global.KeepRevisionHistoryForCompliance = o.KeepRevisionHistoryForCompliance ?? global.KeepRevisionHistoryForCompliance;
        global.ComplianceHoldEnabled = o.ComplianceHoldEnabled ?? global.ComplianceHoldEnabled;
        global.AllowUserReporting = o.AllowUserReporting ?? global.AllowUserReporting;
        return global.Normalized();
    }

    /// <summary>Keeps a link preview (or the absence of one) for <see cref="LinkPreviewCacheLifetime"/>.</summary>
    private void CacheLinkPreview(string cacheKey, ChatLinkPreviewDto? preview, DateTimeOffset now)
    {
        _linkPreviewCache[cacheKey] = (preview, now + LinkPreviewCacheLifetime);
        // Expired entries are dropped once the cache grows, so it does not keep every URL ever seen.
        if (_linkPreviewCache.Count > 2000)
        {
            foreach (var entry in _linkPreviewCache)
            {
                if (entry.Value.Item2 <= now) _linkPreviewCache.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>One live hub connection of a principal.</summary>
    private sealed record HubConnInfo(Guid TenantId, bool IsIdle, DateTimeOffset LastActivityUtc);
}

/// <summary>The whole team chat state, kept as one JSON document.</summary>
public sealed class TeamChatStoreDocument
{
    public TeamChatSettingsDto? GlobalSettings { get; set; }
    public Dictionary<Guid, TeamChatTenantOverrideDto>? TenantOverrides { get; set; }
    public Dictionary<Guid, ChatChannelState> Channels { get; set; } = new();
    public Dictionary<Guid, List<ChatMessageState>> MessagesByChannel { get; set; } = new();
    /// <summary>Messages of deleted channels kept under a compliance hold.</summary>
    public Dictionary<Guid, List<ChatMessageState>>? ComplianceArchivedMessagesByChannel { get; set; }
    /// <summary>Read cursors by "channel:principal" key.</summary>
    public Dictionary<string, ChatReadCursorState> ReadCursors { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, ChatMessageReport>? Reports { get; set; }
    public Dictionary<Guid, ChatScheduledMessageState>? ScheduledMessages { get; set; }
    public Dictionary<Guid, ChatUserSidebarPreferences> UserPreferences { get; set; } = new();
    public Dictionary<Guid, ChatUserPresenceState>? UserPresences { get; set; }
    public Dictionary<Guid, ChatIncomingWebhookState>? Webhooks { get; set; }
}

/// <summary>A member of a channel and the role held in it (owner, admin, member).</summary>
public sealed class ChatChannelMember
{
    public Guid PrincipalId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = ChatMemberRoles.Member;
    public DateTimeOffset JoinedAtUtc { get; set; }
}

/// <summary>A principal mentioned in a message, and the token that named them.</summary>
public sealed class ChatMentionEntry
{
    public Guid PrincipalId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

/// <summary>A file of the file storage attached to a message.</summary>
public sealed class ChatMessageAttachment
{
    public Guid AttachmentId { get; set; } = Guid.CreateVersion7();
    public Guid FileNodeId { get; set; }
    public Guid SpaceId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTimeOffset AttachedAtUtc { get; set; }
}

/// <summary>A video meeting started from a channel: provider, room and who started it.</summary>
public sealed class ChatMeetingCallInfo
{
    public string ProviderId { get; set; } = string.Empty;
    public string ProviderDisplayName { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string JoinUrl { get; set; } = string.Empty;
    public string? EmbedUrl { get; set; }
    public string? ServerUrl { get; set; }
    public bool SupportsEmbed { get; set; }
    public Guid StartedByPrincipalId { get; set; }
    public string StartedByName { get; set; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; set; }
}

/// <summary>A message around a reported one, kept with the report.</summary>
public sealed class ChatReportContextSnippet
{
}
