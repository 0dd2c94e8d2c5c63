namespace Evribex.Server.Services;

public static class ChatChannelKinds
{
    public const string Public = "public";
    public const string Private = "private";
    public const string DirectMessage = "dm";
    public const string GroupDm = "group_dm";

    /// <summary>
    /// The match is exact and case-sensitive with no trimming, so "Public" or " dm" is invalid. A
    /// null kind returns false.
    /// </summary>
    public static bool IsValid(string kind) =>
        kind == Public || kind == Private || kind == DirectMessage || kind == GroupDm;
}

public static class ChatMemberRoles
{
    public const string Owner = "owner";
    public const string Admin = "admin";
    public const string Member = "member";

    public static bool TryNormalize(string? raw, out string normalized)
    {
        // Null and blank input fall through to the default branch and return false with an empty
        // normalized value.
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "owner": normalized = Owner; return true;
            case "admin": normalized = Admin; return true;
            case "member": normalized = Member; return true;
            default: normalized = string.Empty; return false;
        }
    }
}

/// <summary>
/// Stable curated reaction vocabulary. Closed set so search/filter and metrics
/// stay clean — the client picker enumerates this list.
/// </summary>
public static class ChatReactionKeys
{
    public const string ThumbsUp = "thumbs-up";
    public const string Check = "check";
    public const string Eyes = "eyes";
    public const string Star = "star";
    public const string Sparkles = "sparkles";
    public const string Flame = "flame";

    /// <summary>The base emoji key, with any skin-tone modifier removed.</summary>
    public static string GetBaseKey(string key)
    {
        // A colon at index 0 returns the key unchanged rather than an empty base. For example,
        // "wave:t3" gives "wave" and ":t3" stays ":t3". The key is not trimmed or lowercased here.
        var idx = key.IndexOf(':');
        return idx <= 0 ? key : key[..idx];
    }

    /// <summary>All valid (base) keys. Used by the client picker render and value validation.</summary>
    public static readonly string[] All =
    {
        // Approval / appreciation
        "thumbs-up","heart","joy","open-mouth","cry","pray","check","eyes","star","sparkles","flame",
        // Expressive faces
        "smile","grin","blush","wink","heart-eyes","smiling-hearts","rofl","sunglasses","partying",
        "thinking","salute","mind-blown","flushed","sweat-smile","relieved","sob","angry",
        "raised-eyebrow","shrug","facepalm","nerd",
        // Gesture / body
        "thumbs-down","clap","raised-hands","handshake","wave","ok-hand","muscle","victory",
        "crossed-fingers","point-up","writing","heart-hands","brain","ear","raised-hand",
        // Celebration / status
        "party","confetti","trophy","medal","rocket","glowing-star","bulb","dart",
        // Work objects
        "calendar","memo","paperclip","lock","key","shield","bug","wrench","laptop","coffee","pizza","cake","bell",
        // Signals
        "cross","warning","stop","question","exclamation","hundred","up-chart","down-chart",
        "orange-heart","yellow-heart","green-heart","blue-heart","purple-heart",
        "zap","hourglass","pushpin"
    };

    /// <summary>Keys that also accept a :tN skin-tone suffix (tN = 1..5).</summary>
    private static readonly System.Collections.Generic.HashSet<string> ToneCapableSet = new(StringComparer.Ordinal)
    {
        "thumbs-up","thumbs-down","clap","pray","raised-hands","wave","ok-hand","muscle","victory",
        "crossed-fingers","point-up","writing","heart-hands","ear","raised-hand","shrug","facepalm"
    };

    /// <summary>
    /// Ordinal comparison is enough because TryNormalize lowercases and trims before every lookup.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AllowedSet = new(All, StringComparer.Ordinal);

    public static bool TryNormalize(string? raw, out string normalized)
    {
        var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // Length is checked after trimming and lowercasing, so padded input still counts only its
        // visible characters. The longest accepted form is a 15-character base plus ":tN", so 32
        // leaves room to spare.
        if (key.Length is 0 or > 32) { normalized = string.Empty; return false; }

        // Only the first colon splits the key, so any later colon stays in the tone part and fails
        // the check below.
        var colon = key.IndexOf(':');
        if (colon < 0)
        {
            // A key with no colon must be in All exactly. Tone-capable keys are accepted bare as
            // well.
            if (AllowedSet.Contains(key)) { normalized = key; return true; }
            normalized = string.Empty;
            return false;
        }

        // Tone variant: base + :tN where base is tone-capable and N is 1..5.
        var baseKey = key[..colon];
        var tone = key[(colon + 1)..];
        // The tone part must be exactly "t" and one digit from 1 to 5. "wave:t3" is accepted,
        // while "wave:t0", "wave:t12", "heart:t2" (heart is not tone-capable) and "wave:t3:x" (the
        // tone part is "t3:x") are rejected.
        if (ToneCapableSet.Contains(baseKey) && tone.Length == 2 && tone[0] == 't' && tone[1] is >= '1' and <= '5')
        {
            // The result is rebuilt from the lowercased parts, so " Wave:T3 " comes back as
            // "wave:t3".
            normalized = baseKey + ":" + tone;
            return true;
        }

        normalized = string.Empty;
        return false;
    }
}

/// <summary>Per-room (per-channel) visibility mode.</summary>
public static class TeamChatVisibilityModes
{
    public const string Gal = "gal";
    public const string Domain = "domain";
    public const string Tenant = "tenant";

    public static readonly string[] All = { Gal, Domain, Tenant };

    /// <summary>Normalize a raw client string to the canonical lowercase value, defaulting to Gal.</summary>
    public static string Normalize(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Domain => Domain,
        Tenant => Tenant,
        _ => Gal,
    };

    /// <summary>Parse an optional override value. Returns null when the input is null/blank
    /// (meaning "no per-room override — fall back to the tenant default").</summary>
    public static string? NormalizeOptional(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : Normalize(raw);
}

/// <summary>Stable vocabulary for the user reporting flow. One category per message report.</summary>
public static class ChatReportCategories
{
    public const string Harassment = "harassment";
    public const string Threat = "threat";
    public const string ConfidentialLeak = "confidential_leak";
    public const string Spam = "spam";
    public const string Other = "other";

    public static readonly string[] All = { Harassment, Threat, ConfidentialLeak, Spam, Other };

    /// <summary>
    /// Unknown or blank input maps to Other rather than failing, so every report gets a category.
    /// </summary>
    public static string Normalize(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Harassment => Harassment,
        Threat => Threat,
        ConfidentialLeak => ConfidentialLeak,
        Spam => Spam,
        _ => Other,
    };
}

/// <summary>Review outcome for a message report. `open` = unreviewed,
/// `under_review` = claimed by a moderator, `resolved_action_taken` = remediation taken,
/// `dismissed` = unfounded / no action needed.</summary>
public static class ChatReportStatuses
{
    public const string Open = "open";
    public const string UnderReview = "under_review";
    public const string ResolvedActionTaken = "resolved_action_taken";
    public const string Dismissed = "dismissed";

    public static readonly string[] All = { Open, UnderReview, ResolvedActionTaken, Dismissed };

    public static bool TryNormalize(string? raw, out string normalized)
    {
        // Unlike categories, an unknown status is rejected with an empty normalized value instead
        // of being mapped to a default.
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case Open: normalized = Open; return true;
            case UnderReview: normalized = UnderReview; return true;
            case ResolvedActionTaken: normalized = ResolvedActionTaken; return true;
            case Dismissed: normalized = Dismissed; return true;
            default: normalized = string.Empty; return false;
        }
    }
}

public sealed class TeamChatSettingsDto
{
    public bool Enabled { get; set; } = true;
    public bool AllowDirectMessages { get; set; } = true;
    public bool AllowPrivateChannels { get; set; } = true;
    public bool AllowFileSharing { get; set; } = true;
    public bool AllowAdHocMeetings { get; set; } = true;
    /// <summary>Tenant-wide default per-room visibility mode. One of
    /// TeamChatVisibilityModes.Gal | Domain | Tenant (case-insensitive when set,
    /// canonicalized to lowercase on normalization). Default = gal.</summary>
    public string MemberVisibility { get; set; } = TeamChatVisibilityModes.Gal;
    /// <summary>When false, authors cannot edit their own messages.</summary>
    public bool AllowMessageEditing { get; set; } = true;
    /// <summary>When false, authors cannot delete their own messages.</summary>
    public bool AllowMessageDeletion { get; set; } = true;
    /// <summary>When true, channel owners can delete any message in their own channel.</summary>
    public bool AllowChannelOwnersDeleteAny { get; set; } = true;
    /// <summary>Minutes after creation within which an author may edit. 0 = unlimited.</summary>
    public int EditWindowMinutes { get; set; }
    /// <summary>Whether prior body versions are retained for compliance/eDiscovery.</summary>
    public bool KeepRevisionHistoryForCompliance { get; set; } = true;
    /// <summary>Compliance hold switch.</summary>
    public bool ComplianceHoldEnabled { get; set; }
    /// <summary>Master switch for the user "Report message" flow.</summary>
    public bool AllowUserReporting { get; set; } = true;
    public int RetentionDays { get; set; }
    public int MaxMessageLength { get; set; } = 8000;
    public int MaxChannelsPerTenant { get; set; } = 500;
    public int MaxMessagesPerChannel { get; set; } = 5000;
    public int MaxAttachmentsPerMessage { get; set; } = 10;

    public TeamChatSettingsDto Normalized()
    {
        // A new instance is returned and this object is left as it was, so callers must use the
        // result.
        return new TeamChatSettingsDto
        {
            Enabled = Enabled,
            AllowDirectMessages = AllowDirectMessages,
            AllowPrivateChannels = AllowPrivateChannels,
            AllowFileSharing = AllowFileSharing,
            AllowAdHocMeetings = AllowAdHocMeetings,
            MemberVisibility = TeamChatVisibilityModes.Normalize(MemberVisibility),
            AllowMessageEditing = AllowMessageEditing,
            AllowMessageDeletion = AllowMessageDeletion,
            AllowChannelOwnersDeleteAny = AllowChannelOwnersDeleteAny,
            EditWindowMinutes = Math.Clamp(EditWindowMinutes, 0, 43200),
            KeepRevisionHistoryForCompliance = KeepRevisionHistoryForCompliance,
            ComplianceHoldEnabled = ComplianceHoldEnabled,
            AllowUserReporting = AllowUserReporting,
            RetentionDays = Math.Clamp(RetentionDays, 0, 3650),
            MaxMessageLength = Math.Clamp(MaxMessageLength <= 0 ? 8000 : MaxMessageLength, 200, 32000),
            MaxChannelsPerTenant = Math.Clamp(MaxChannelsPerTenant <= 0 ? 500 : MaxChannelsPerTenant, 10, 10000),
            MaxMessagesPerChannel = Math.Clamp(MaxMessagesPerChannel <= 0 ? 5000 : MaxMessagesPerChannel, 100, 50000),
            MaxAttachmentsPerMessage = Math.Clamp(MaxAttachmentsPerMessage <= 0 ? 10 : MaxAttachmentsPerMessage, 1, 25),
        };
    }
}

/// <summary>
/// Per-tenant override of the globally-seeded team-chat policy. Only the fields
/// set here (non-null) shadow the global TeamChatSettings — everything else still inherits
/// from the global default.
/// </summary>
public sealed class TeamChatTenantOverrideDto
{
    /// <summary>
    /// The remaining members are nullable so that null means "inherit the global value" and a set
    /// value shadows it.
    /// </summary>
    public Guid TenantId { get; set; }
    public bool? Enabled { get; set; }
    public int? RetentionDays { get; set; }
    public bool? AllowDirectMessages { get; set; }
    public bool? AllowPrivateChannels { get; set; }
    public bool? AllowFileSharing { get; set; }
    public bool? AllowAdHocMeetings { get; set; }
    /// <summary>Per-tenant default per-room visibility-mode override. null = inherit
    /// the global default (TeamChatSettings.MemberVisibility).</summary>
    public string? MemberVisibility { get; set; }
    public bool? AllowMessageEditing { get; set; }
    public bool? AllowMessageDeletion { get; set; }
    public bool? AllowChannelOwnersDeleteAny { get; set; }
    public int? EditWindowMinutes { get; set; }
    public bool? KeepRevisionHistoryForCompliance { get; set; }
    public bool? ComplianceHoldEnabled { get; set; }
    public bool? AllowUserReporting { get; set; }
    /// <summary>
    /// This is stamped when the object is constructed. If it is not reassigned on save, it records
    /// creation time rather than the last change.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Linked-email provenance on a chat room.
/// One chat room MAY be linked to a mailbox conversation. The mailbox provenance
/// is captured at link time.</summary>
public sealed class ChatLinkedEmailContext
{
    /// <summary>Null when chat is a plain room (no linked email).</summary>
    public string? LinkedConversationId { get; set; }
    /// <summary>Stable provenance pointer to the linked message.</summary>
    public string? LinkedMessageId { get; set; }
    /// <summary>The mailbox the link was made from.</summary>
    public Guid? LinkedMailboxId { get; set; }
    /// <summary>Subject of the linked message.</summary>
    public string? LinkedSubject { get; set; }
    /// <summary>External email of the subject's author. Personally Identifiable (PII).</summary>
    public string? LinkedFromAddress { get; set; }
    public DateTimeOffset LinkedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ChatChannelState
{
    /// <summary>
    /// Version 7 GUIDs start with a timestamp, so ids of channels created later generally sort
    /// after earlier ones.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public Guid? DomainId { get; set; }
    public string Kind { get; set; } = ChatChannelKinds.Public;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Deterministic sorted "principalId:principalId" pair for DMs; null for other kinds.</summary>
    public string? DirectKey { get; set; }
    public bool IsArchived { get; set; }
    public Guid CreatedByPrincipalId { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Linked-email provenance on the room. Null when chat is a plain room.</summary>
    public ChatLinkedEmailContext? LinkedEmail { get; set; }
    /// <summary>PR 10.1: video-meeting identity for this room (null until first meeting).</summary>
    public ChatMeetingCallInfo? ActiveCall { get; set; }
    public List<ChatChannelMember> Members { get; set; } = new();
}

public sealed class ChatMessageRevision
{
    /// <summary>
    /// Together with Action, this orders the body history. Each revision keeps its own body and
    /// hash.
    /// </summary>
    public int Version { get; set; }
    /// <summary>"created", "edited", "deleted".</summary>
    public string Action { get; set; } = "created";
    public string Body { get; set; } = string.Empty;
    public List<string> AttachmentNames { get; set; } = new();
    public Guid ActorPrincipalId { get; set; }
    public string ActorEmail { get; set; } = string.Empty;
    public string ActorName { get; set; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Sha256Hex { get; set; } = string.Empty;
}

// ---------------------------------------------------------------------------
// Report message flow. An end-user report on a single message, holding
// the message content captured at the time of the report.
// ---------------------------------------------------------------------------

public sealed class ChatMessageReport
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public Guid ChannelId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public string ChannelKind { get; set; } = ChatChannelKinds.Public;
    public Guid MessageId { get; set; }
    public Guid ReporterPrincipalId { get; set; }
    public string ReporterEmail { get; set; } = string.Empty;
    public string ReporterName { get; set; } = string.Empty;
    public Guid AuthorPrincipalId { get; set; }
    public string AuthorEmail { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public DateTimeOffset MessageCreatedAtUtc { get; set; }
    /// <summary>
    /// When Category is never assigned it stays Harassment, not Other. Only text passed through
    /// Normalize falls back to Other.
    /// </summary>
    public string Category { get; set; } = ChatReportCategories.Harassment;
    public string Reason { get; set; } = string.Empty;
    public DateTimeOffset ReportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    // Captured at report time.
    public string CapturedBody { get; set; } = string.Empty;
    public string? CapturedOriginalBody { get; set; }
    public bool CapturedWasEdited { get; set; }
    public bool CapturedWasDeleted { get; set; }
    public List<string> CapturedAttachmentNames { get; set; } = new();
    public List<ChatMessageRevision> CapturedRevisions { get; set; } = new();
    public List<ChatReportContextSnippet> ContextMessages { get; set; } = new();
    /// <summary>
    /// This hash covers the captured content above, so the captured fields should not be changed
    /// after the report is created.
    /// </summary>
    public string EvidenceSha256Hex { get; set; } = string.Empty;
    // Reviewer outcome.
    public string Status { get; set; } = "open";
    public string? ReviewedByEmail { get; set; }
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    public string? ResolutionNote { get; set; }
    public bool ModeratorDeletedMessage { get; set; }
}

public sealed class ReportChatMessageRequest
{
    public string? Category { get; set; }
    public string? Reason { get; set; }
}

public sealed class ReviewChatReportRequest
{
    public string? Status { get; set; }
    public string? ResolutionNote { get; set; }
    /// <summary>
    /// When true, the review also removes the reported message. ModeratorDeletedMessage on the
    /// report records this.
    /// </summary>
    public bool DeleteMessage { get; set; }
}

public sealed class ChatEDiscoveryQuery
{
    public string? Query { get; set; }
    public string? AuthorEmail { get; set; }
    public Guid? ChannelId { get; set; }
    public Guid? TenantId { get; set; }
    public DateTimeOffset? FromUtc { get; set; }
    public DateTimeOffset? ToUtc { get; set; }
    /// <summary>
    /// Deleted messages are included unless the caller opts out, because compliance searches need
    /// them.
    /// </summary>
    public bool IncludeDeleted { get; set; } = true;
    /// <summary>
    /// This default cap of 200 applies when the caller does not set a limit.
    /// </summary>
    public int Limit { get; set; } = 200;
}
