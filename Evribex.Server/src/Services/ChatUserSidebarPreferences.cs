namespace Evribex.Server.Services;

/// <summary>
/// A per-user grouping of chats/channels ("Work", "Job hunt", "Project Alpha"): a flat
/// one-level grouping. Each group holds an ordered list of conversation ids.
/// </summary>
public sealed class ChatChannelGroupState
{
    /// <summary>Stable id (server-generated when missing or duplicated).</summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>Display name, 1–60 chars after trim.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Whether the group is collapsed in the sidebar.</summary>
    public bool Collapsed { get; set; }
    /// <summary>Order among groups (ascending).</summary>
    public int Order { get; set; }
    /// <summary>Ordered conversation ids (channels or DMs) in this group; capped.</summary>
    public List<Guid> ChannelIds { get; set; } = new();
}

/// <summary>
/// One ⭐ Saved Messages bookmark: a snapshot of where a message lived (channel, author,
/// a short preview) captured at save time.
/// </summary>
public sealed class ChatSavedMessageEntry
{
    public Guid MessageId { get; set; }
    public Guid ChannelId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    /// <summary>Short preview of the message body, captured at save time.</summary>
    public string BodyPreview { get; set; } = string.Empty;
    public DateTimeOffset MessageCreatedAtUtc { get; set; }
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Per-user chat-list sidebar organization: sorting, collapsed sections, pinned conversations,
/// manual ordering (<see cref="CustomChannelOrder"/>), chat groups (<see cref="Groups"/>),
/// saved messages and per-channel notification modes.
/// </summary>
public sealed class ChatUserSidebarPreferences
{
    /// <summary>Normalized server-side to activity, unread, name, or custom.</summary>
    public string SortMode { get; set; } = "activity";
    /// <summary>Normalized server-side to desc/asc; an unknown value becomes asc for name and
    /// desc otherwise.</summary>
    public string SortDirection { get; set; } = "desc";
    /// <summary>Reveals the Archived section when true.</summary>
    public bool ShowArchived { get; set; }
    /// <summary>Sections the member collapsed. Unknown strings are dropped by the normalizer.</summary>
    public List<string> CollapsedSections { get; set; } = new();
    /// <summary>Conversation ids pinned by the member.</summary>
    public List<Guid> PinnedChannelIds { get; set; } = new();
    /// <summary>Manual "Your order" ordering of the member's conversations, bounded to
    /// 500 ids (the normalizer trims over-long lists rather than rejecting the write).</summary>
    public List<Guid> CustomChannelOrder { get; set; } = new();
    /// <summary>The member's chat GROUPS ("Work", "Job hunt", "Project Alpha", …). The
    /// normalizer enforces the caps and keeps each conversation in at most one group.</summary>
    public List<ChatChannelGroupState> Groups { get; set; } = new();
    /// <summary>The member's ⭐ Saved Messages bookmarks, most-recent first, bounded.</summary>
    public List<ChatSavedMessageEntry> SavedMessages { get; set; } = new();
    /// <summary>Per-channel notification MODE for the member: "all", "mentions", or
    /// "none" (see <see cref="ChatChannelNotificationModes"/>). ONLY NON-DEFAULT modes are
    /// stored — an absent key means "all".</summary>
    public Dictionary<Guid, string> ChannelNotifications { get; set; } = new();
    /// <summary>UI freshness only.</summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Returns a new cleaned copy and leaves this instance unchanged. Every list and map is
    /// rebuilt, null collections become empty, and caps trim the input instead of rejecting it; now
    /// stamps UpdatedAtUtc and fills missing save times.
    /// </summary>
    public ChatUserSidebarPreferences Normalized(DateTimeOffset now)
    {
        var sortMode = (SortMode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "name" => "name",
            "unread" => "unread",
            "custom" => "custom",
            _ => "activity"
        };
        // The fallback direction depends on the already normalized mode: "name" with a missing
        // direction becomes "asc", while "activity" with "sideways" becomes "desc".
        var sortDirection = (SortDirection ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "asc" => "asc",
            "desc" => "desc",
            _ => sortMode == "name" ? "asc" : "desc"
        };
        // Normalize sections once at the write boundary so old clients can safely tolerate
        // additions and the member document stays copy-light.
        var sections = (CollapsedSections ?? new List<string>())
            .Select(static section => (section ?? string.Empty).Trim().ToLowerInvariant())
            .Where(static section => section is "quick" or "favorites" or "channels" or "dms" or "archived")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        // Distinct keeps the first occurrence, so the member's pin order survives de-duplication;
        // at most 200 pins are kept.
        var pinned = (PinnedChannelIds ?? new List<Guid>())
            .Where(static id => id != Guid.Empty)
            .Distinct()
            .Take(200)
            .ToList();
        // Empty ids and repeats are removed before the 500 cap, so the cap counts unique ids.
        var customOrder = (CustomChannelOrder ?? new List<Guid>())
            .Where(static id => id != Guid.Empty)
            .Distinct()
            .Take(500)
            .ToList();

        // Normalize the chat groups: a conversation belongs to AT MOST one group (the
        // first occurrence wins across the order-sorted input), and the group/name/membership
        // caps hold.
        var assigned = new HashSet<Guid>();
        var existingGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var groups = new List<ChatChannelGroupState>();
        var order = 0;
        // The input is sorted by the client's Order first, so "first wins" for shared
        // conversations follows display order, not list position. Order values are then renumbered
        // 0, 1, 2… without gaps.
        foreach (var g in (Groups ?? new List<ChatChannelGroupState>()).OrderBy(static g => g.Order))
        {
            // Caps the output at 30 groups; a group dropped for a blank name does not count toward
            // the cap.
            if (groups.Count >= 30) break;
            var name = (g.Name ?? string.Empty).Trim();
            // A name is trimmed and then truncated to 60 characters, so a 75-character name keeps
            // its first 60 characters.
            if (name.Length > 60) name = name[..60];
            if (name.Length == 0) continue;           // drop a blank/whitespace name
            var id = (g.Id ?? string.Empty).Trim();
            // The Add call also records the id, so the first group with a given id (compared
            // case-insensitively) keeps it and later duplicates get a fresh id.
            if (id.Length == 0 || id.Length > 64 || !existingGroupIds.Add(id))
            {
                // A fresh id is "grp-" plus 12 hex characters, 16 characters in all, well under
                // the 64-character limit checked above.
                do id = "grp-" + Guid.NewGuid().ToString("N")[..12]; // mint / re-id (dup)
                while (!existingGroupIds.Add(id));
            }
            var ids = new List<Guid>();
            foreach (var cid in g.ChannelIds ?? new List<Guid>())
            {
                // Once a group holds 200 ids, the rest of its list is skipped. Those skipped ids
                // are never added to assigned, so a later group can still claim them.
                if (cid == Guid.Empty || ids.Count >= 200) continue;
                // Each conversation belongs to at most one group: a conversation listed in two
                // groups stays only in the one that sorts first.
                if (!assigned.Add(cid)) continue;     // already in an earlier group — first wins
                ids.Add(cid);
            }
            groups.Add(new ChatChannelGroupState
            {
                Id = id,
                Name = name,
                Collapsed = g.Collapsed,
                Order = order++,
                ChannelIds = ids
            });
        }

        // Normalize Saved Messages: dedupe by message id, bound the list (100), and
        // re-cap each entry's snapshot strings so an over-long client value can't bloat the row.
        var seenSaved = new HashSet<Guid>();
        var saved = new List<ChatSavedMessageEntry>();
        // Sorting by newest save time before de-duplicating means a message saved twice keeps its
        // most recent entry, and the 100-entry cap keeps the newest saves.
        foreach (var s in (SavedMessages ?? new List<ChatSavedMessageEntry>())
            .OrderByDescending(static s => s.SavedAtUtc))
        {
            if (saved.Count >= 100) break;
            // Entries missing a message or channel id are dropped before de-duplication, so they
            // never reserve a message id.
            if (s.MessageId == Guid.Empty || s.ChannelId == Guid.Empty || !seenSaved.Add(s.MessageId))
                continue;
            var channelName = (s.ChannelName ?? string.Empty).Trim();
            if (channelName.Length > 80) channelName = channelName[..80];
            var author = (s.AuthorName ?? string.Empty).Trim();
            if (author.Length > 80) author = author[..80];
            var preview = (s.BodyPreview ?? string.Empty).Trim();
            if (preview.Length > 240) preview = preview[..240];
            saved.Add(new ChatSavedMessageEntry
            {
                MessageId = s.MessageId,
                ChannelId = s.ChannelId,
                ChannelName = channelName,
                AuthorName = author,
                BodyPreview = preview,
                MessageCreatedAtUtc = s.MessageCreatedAtUtc,
                SavedAtUtc = s.SavedAtUtc == default ? now : s.SavedAtUtc
            });
        }

        // Per-channel notification modes: keep ONLY non-default entries ("all" values and
        // empty ids are never stored), bounded at 500 entries — the surplus is silently
        // trimmed, never a write rejection.
        var channelNotifications = new Dictionary<Guid, string>();
        if (ChannelNotifications is not null)
        {
            foreach (var entry in ChannelNotifications)
            {
                // Once 500 entries are kept, the remaining input is skipped. Which entries survive
                // depends on the dictionary's enumeration order.
                if (entry.Key == Guid.Empty || channelNotifications.Count >= 500) continue;
                var mode = ChatChannelNotificationModes.Normalize(entry.Value);
                // Only non-"all" modes are stored, because an absent key already means "all". A
                // value the mode normalizer maps to "all" therefore removes the entry.
                if (mode != "all")
                    channelNotifications[entry.Key] = mode;
            }
        }

        return new ChatUserSidebarPreferences
        {
            SortMode = sortMode,
            SortDirection = sortDirection,
            ShowArchived = ShowArchived,
            CollapsedSections = sections,
            PinnedChannelIds = pinned,
            Groups = groups,
            CustomChannelOrder = customOrder,
            SavedMessages = saved,
            ChannelNotifications = channelNotifications,
            UpdatedAtUtc = now
        };
    }
}
