using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService
{
    /// <summary>
    /// Sidebar list: every channel of the actor's tenant the actor is a member of, plus public
    /// channels the actor may view (to join). Archived channels only when asked for.
    /// </summary>
    public async Task<TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>> ListChannelsForUserAsync(Principal actor, bool includeArchived, CancellationToken ct)
    {
        TeamChatSettingsDto cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        TeamChatStoreDocument doc = _state.Current;
        var list = new List<ChatChannelSummaryDto>();
        foreach (ChatChannelState ch in doc.Channels.Values)
        {
            if (ch.TenantId != actor.TenantId || (ch.IsArchived && !includeArchived)) continue;
            bool visible = IsMember(ch, actor.Id)
                || (ch.Kind == ChatChannelKinds.Public && await CanViewChannelAsync(ch, actor, null, ct).ConfigureAwait(false));
            if (visible) list.Add(BuildChannelSummary(doc, ch, actor));
        }
        return TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>.Ok(list);
    }
}
