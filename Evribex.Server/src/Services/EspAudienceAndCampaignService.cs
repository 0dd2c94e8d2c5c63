/*
 * Saves audiences and campaigns through the mail store and moves draft campaigns into the Queued
 * or Scheduled state. Both save methods treat a null or empty Id as a new record, stamp UpdatedAt
 * and require a ProgramId before the upsert. Activation loads the campaign and its audience, then
 * resolves the audience to a deduplicated user id list with ResolveAudienceToUserIdsAsync. It
 * stores only the resulting count and resets the progress fields; scheduling records the send time
 * without resolving anything. Resolution uses the explicit included ids when there are any,
 * otherwise tag and segment lookups from the filter JSON, and then removes the excluded ids.
 */
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Config;
using Evribex.Core.Services;

namespace Evribex.Server.Services;

/// <summary>
/// Persists audiences and campaigns; resolves audience user list; activates/schedules campaigns.
/// </summary>
public sealed class EspAudienceAndCampaignService
{
    /// <summary>
    /// Shared by ParseUserIdList's deserialization; being static, every call reuses one options
    /// instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IMailStore _mailStore;
    private readonly ManagedOptions _opts;

    /// <summary>Initializes the service.</summary>
    public EspAudienceAndCampaignService(IMailStore mailStore, ManagedOptions opts)
    {
        _mailStore = mailStore ?? throw new ArgumentNullException(nameof(mailStore));
        _opts = opts ?? throw new ArgumentNullException(nameof(opts));
    }

    /// <summary>Creates or updates an audience; returns the saved record.</summary>
    public async Task<EspAudience> CreateOrUpdateAudienceAsync(EspAudience audience, CancellationToken ct = default)
    {
        if (audience is null) throw new ArgumentNullException(nameof(audience));
        // A null or Guid.Empty Id marks a new audience, so only then are Id and CreatedAt
        // assigned; existing records keep their creation time.
        if (audience.Id is null || audience.Id == Guid.Empty)
        {
            audience.Id = Guid.NewGuid();
            audience.CreatedAt = DateTime.UtcNow;
        }
        audience.UpdatedAt = DateTime.UtcNow;
        // Blank filters are stored as an empty JSON object, which ParseFilters reads as no tags
        // and no segment keys.
        if (string.IsNullOrWhiteSpace(audience.FiltersJson))
            audience.FiltersJson = "{}";
        // Audiences belong to one program, and ResolveAudienceToUserIdsAsync needs a program id
        // for every tag and segment lookup.
        if (audience.ProgramId == Guid.Empty)
            throw new ArgumentException("Program is required (program-specific audiences).", nameof(audience));
        await _mailStore.UpsertEspAudienceAsync(audience, ct).ConfigureAwait(false);
        return audience;
    }

    /// <summary>Creates or updates a campaign; returns the saved record.</summary>
    public async Task<EspCampaign> CreateOrUpdateCampaignAsync(EspCampaign campaign, CancellationToken ct = default)
    {
        if (campaign is null) throw new ArgumentNullException(nameof(campaign));
        if (campaign.Id is null || campaign.Id == Guid.Empty)
        {
            campaign.Id = Guid.NewGuid();
            campaign.CreatedAt = DateTime.UtcNow;
        }
        campaign.UpdatedAt = DateTime.UtcNow;
        if (campaign.ProgramId == Guid.Empty)
            throw new ArgumentException("Program is required (program-specific campaigns).", nameof(campaign));
        // The audience link is required at save time; activation and scheduling check it again on
        // the stored record.
        if (campaign.AudienceId is null || campaign.AudienceId == Guid.Empty)
            throw new ArgumentException("Audience is required.", nameof(campaign));
        await _mailStore.UpsertEspCampaignAsync(campaign, ct).ConfigureAwait(false);
        return campaign;
    }

    /// <summary>
    /// Activates a draft campaign: resolves audience to user ids and sets campaign to Queued with TotalRecipientCount.
    /// Does not send; delivery runs via the background processor as credits allow.
    /// </summary>
    public async Task<(EspCampaign? campaign, string? error)> ActivateCampaignAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await _mailStore.GetEspCampaignAsync(campaignId, ct).ConfigureAwait(false);
        if (campaign is null)
            return (null, "Campaign not found.");
        // Only Draft passes, so a campaign already Queued or Scheduled cannot be activated again
        // through this method.
        if (campaign.State != EspCampaignState.Draft)
            return (null, "Only draft campaigns can be activated.");
        if (campaign.AudienceId is null || campaign.AudienceId == Guid.Empty)
            return (null, "Campaign has no audience.");
        var audience = await _mailStore.GetEspAudienceAsync(campaign.AudienceId.Value, ct).ConfigureAwait(false);
        if (audience is null)
            return (null, "Audience not found.");
        // The campaign's ProgramId is used only when the audience has none. An included or
        // excluded id list that is not valid JSON throws here instead of returning an error tuple.
        var recipientUserIds = await ResolveAudienceToUserIdsAsync(audience, campaign.ProgramId, ct).ConfigureAwait(false);
        campaign.State = EspCampaignState.Queued;
        campaign.ActivatedAt = DateTime.UtcNow;
        // Only the count is saved, not the ids. Example: tags match {u1,u2}, a segment matches
        // {u2,u3} and exclusion is [u3], which gives {u1,u2}, so TotalRecipientCount is 2.
        campaign.TotalRecipientCount = recipientUserIds.Count;
        // Progress fields are reset so tracking starts from zero with no leftover cursor or error.
        campaign.SentCount = 0;
        campaign.LastBatchCursor = null;
        campaign.LastError = null;
        campaign.LastErrorAt = null;
        campaign.UpdatedAt = DateTime.UtcNow;
        await _mailStore.UpsertEspCampaignAsync(campaign, ct).ConfigureAwait(false);
        return (campaign, null);
    }

    /// <summary>Sets a draft campaign to Scheduled with the given send-at time; the background processor will activate when ScheduledAt is reached.</summary>
    public async Task<(EspCampaign? campaign, string? error)> ScheduleCampaignAsync(Guid campaignId, DateTime scheduledAtUtc, CancellationToken ct = default)
    {
        var campaign = await _mailStore.GetEspCampaignAsync(campaignId, ct).ConfigureAwait(false);
        if (campaign is null)
            return (null, "Campaign not found.");
        if (campaign.State != EspCampaignState.Draft)
            return (null, "Only draft campaigns can be scheduled.");
        if (campaign.AudienceId is null || campaign.AudienceId == Guid.Empty)
            return (null, "Campaign has no audience.");
        // Unlike activation, the audience is neither loaded nor resolved here, so
        // TotalRecipientCount is not touched.
        campaign.State = EspCampaignState.Scheduled;
        campaign.ScheduledAt = scheduledAtUtc;
        campaign.UpdatedAt = DateTime.UtcNow;
        await _mailStore.UpsertEspCampaignAsync(campaign, ct).ConfigureAwait(false);
        return (campaign, null);
    }

    /// <summary>
    /// Resolves an audience to a set of user ids: the included ids if any, otherwise the union of filter matches (tags, segments); minus excluded.
    /// </summary>
    public async Task<List<Guid>> ResolveAudienceToUserIdsAsync(EspAudience audience, Guid? programIdFallback = null, CancellationToken ct = default)
    {
        if (audience is null) throw new ArgumentNullException(nameof(audience));

        // The audience's own program takes precedence; the fallback applies only when it is
        // Guid.Empty, and having neither is an error.
        var programId = audience.ProgramId != Guid.Empty ? audience.ProgramId : (programIdFallback ?? Guid.Empty);
        if (programId == Guid.Empty)
            throw new InvalidOperationException("Audience has no program (ProgramId required for program-specific audiences).");

        var result = new HashSet<Guid>();

        // Start with included set if specified and non-empty; otherwise union of filters
        var included = ParseUserIdList(audience.IncludedUserIdsJson);
        // Included ids replace the filters instead of adding to them. A list whose entries all
        // fail Guid parsing counts as empty, so the filters are used instead.
        if (included.Count > 0)
        {
            foreach (var uid in included)
                result.Add(uid);
        }
        else
        {
            var filters = ParseFilters(audience.FiltersJson);
            var tags = filters.Tags;
            var segmentKeys = filters.SegmentKeys;

            // The HashSet forms a union, so a user matched by several tags or segments appears
            // once.
            foreach (var tag in tags)
            {
                var list = await _mailStore.GetEspUserIdsByTagAsync(programId, tag, ct).ConfigureAwait(false);
                foreach (var userId in list)
                    result.Add(userId);
            }
            foreach (var segmentKey in segmentKeys)
            {
                // Keys are trimmed again and any key SegmentStorage cannot parse is skipped,
                // leaving the rest of the union intact.
                if (!SegmentStorage.TryParseSegmentKey(segmentKey.Trim(), out var segmentId, out var segmentValue))
                    continue;
                var list = await _mailStore.GetEspUserIdsBySegmentAsync(programId, segmentId, segmentValue, ct).ConfigureAwait(false);
                foreach (var userId in list)
                    result.Add(userId);
            }
        }

        // Remove excluded
        var excluded = ParseUserIdList(audience.ExcludedUserIdsJson);
        foreach (var uid in excluded)
            result.Remove(uid);

        // The list follows HashSet enumeration order and is not sorted.
        return result.ToList();
    }

    private static HashSet<Guid> ParseUserIdList(string? json)
    {
        var set = new HashSet<Guid>();
        // Null, empty or whitespace input means no ids; a JSON null literal also gives an empty
        // set.
        if (string.IsNullOrWhiteSpace(json))
            return set;
        try
        {
            var arr = JsonSerializer.Deserialize<List<string>>(json, JsonOptions);
            if (arr is null) return set;
            foreach (var s in arr)
            {
                // Null entries and strings that are not Guids are dropped. For example, ["x", "
                // <guid> "] yields one id after trimming.
                if (Guid.TryParse(s?.Trim(), out var id))
                    set.Add(id);
            }
        }
        catch (JsonException ex)
        {
            // invalid JSON must not be treated as an empty list
            throw new InvalidOperationException("Audience user id list is not valid JSON.", ex);
        }
        return set;
    }

    private static (List<string> Tags, List<string> SegmentKeys) ParseFilters(string? filtersJson)
    {
        var tags = new List<string>();
        var segmentKeys = new List<string>();
        if (string.IsNullOrWhiteSpace(filtersJson))
            return (tags, segmentKeys);
        try
        {
            // Property names are matched case-sensitively, so only "tags" and "segmentKeys" are
            // read and other properties are ignored.
            using var doc = JsonDocument.Parse(filtersJson);
            var root = doc.RootElement;
            // TryGetProperty throws when the root is not an object, so an array or scalar root
            // reaches the catch and yields empty lists.
            if (root.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in tagsEl.EnumerateArray())
                {
                    // Non-string elements and strings that are blank after trimming are skipped.
                    if (t.ValueKind == JsonValueKind.String)
                    {
                        var s = t.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(s))
                            tags.Add(s);
                    }
                }
            }
            if (root.TryGetProperty("segmentKeys", out var segEl) && segEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var k in segEl.EnumerateArray())
                {
                    if (k.ValueKind == JsonValueKind.String)
                    {
                        var s = k.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(s))
                            segmentKeys.Add(s);
                    }
                }
            }
        }
        catch
        {
            // ignore invalid JSON
        }
        // Because parse errors are swallowed, malformed filters resolve to no users, whereas
        // ParseUserIdList throws on malformed input.
        return (tags, segmentKeys);
    }
}
