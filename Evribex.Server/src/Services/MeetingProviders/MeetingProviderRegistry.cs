/*
 * Chooses which registered meeting provider serves a tenant, creates rooms and join tokens through
 * it, and keeps a bounded in-memory record of who created each room. Provider selection runs
 * through GetDefaultProviderKind, which tries the tenant override first, then the platform default
 * from the settings service, then the fixed fallback order. ResolveProvider, CreateMeetingAsync
 * and MintJoinTokenAsync all depend on that selection. CreateMeetingAsync fills in missing join
 * text through FormatJoinBlock and records ownership, and CheckRoomOwnership later reads that
 * record. The ownership map is shared across calls and lives only in this instance's memory.
 */
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.MeetingProviders;

/// <summary>Resolves meeting providers (fallback, defaults, create/join orchestration).</summary>
public sealed class MeetingProviderRegistry : IMeetingProviderRegistry
{
    /// <summary>
    /// Upper bound on ownership entries; when an insert pushes past it, TrackRoomOwner trims back
    /// well below the bound.
    /// </summary>
    private const int MaxTrackedRooms = 4000;
    /// <summary>
    /// Order used both to pick a default when no preference is available and to order ListProviders
    /// output.
    /// </summary>
    private static readonly MeetingProviderKind[] AutoFallbackOrder =
    [
        MeetingProviderKind.LiveKit,
        MeetingProviderKind.Jitsi,
        MeetingProviderKind.BigBlueButton,
        MeetingProviderKind.Teams,
    ];

    /// <summary>
    /// Providers keyed by their Kind; only these kinds can ever be resolved.
    /// </summary>
    private readonly Dictionary<MeetingProviderKind, IMeetingProvider> _providers;
    private readonly MeetingProviderSettingsService _settings;
    /// <summary>
    /// Room key to creator, compared case-insensitively so room names that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CreatedRoomOwnership> _roomOwners = new(StringComparer.OrdinalIgnoreCase);

    public MeetingProviderRegistry(
        IEnumerable<IMeetingProvider> providers,
        MeetingProviderSettingsService settings)
    {
        _settings = settings;
        // If two registered providers report the same Kind, the one enumerated later replaces the
        // earlier one.
        _providers = new Dictionary<MeetingProviderKind, IMeetingProvider>();
        foreach (var provider in providers)
            _providers[provider.Kind] = provider;
    }

    public IReadOnlyList<MeetingProviderInfo> ListProviders(Guid? tenantId = null, bool onlyAvailable = false)
    {
        var defaultKind = GetDefaultProviderKind(tenantId);
        var items = new List<MeetingProviderInfo>(AutoFallbackOrder.Length);
        // Iterating the fallback order rather than the dictionary means a registered kind missing
        // from AutoFallbackOrder is never listed.
        foreach (var kind in AutoFallbackOrder)
        {
            if (!_providers.TryGetValue(kind, out var provider))
                continue;
            var enabled = provider.IsEnabled(tenantId);
            var configured = provider.IsConfigured(tenantId);
            var available = enabled && configured;
            // With onlyAvailable, entries that are disabled or unconfigured are dropped; otherwise
            // they are listed with their flags so callers can show why they are unusable.
            if (onlyAvailable && !available)
                continue;
            items.Add(new MeetingProviderInfo(
                kind,
                provider.Id,
                provider.DisplayName,
                enabled,
                configured,
                defaultKind == kind,
                provider.SupportsEmbed,
                provider.SupportsJoinTokens,
                provider.IsSovereign,
                provider.GetPublicEndpoint()));
        }

        return items;
    }

    public MeetingProviderKind? GetDefaultProviderKind(Guid? tenantId = null)
    {
        // Cascade: tenant override, then platform default, then the first available kind in
        // AutoFallbackOrder. A step is skipped when its kind is unregistered or IsAvailable is
        // false, so an override naming a disabled provider falls through instead of failing.
        var tenantOverride = _settings.GetTenantDefaultOverride(tenantId);
        if (tenantOverride.HasValue && _providers.TryGetValue(tenantOverride.Value, out var tenantProvider)
            && tenantProvider.IsAvailable(tenantId))
        {
            return tenantOverride.Value;
        }

        var configured = _settings.Current.DefaultProvider;
        if (configured.HasValue && _providers.TryGetValue(configured.Value, out var configuredProvider)
            && configuredProvider.IsAvailable(tenantId))
        {
            return configured.Value;
        }

        foreach (var kind in AutoFallbackOrder)
        {
            if (_providers.TryGetValue(kind, out var provider) && provider.IsAvailable(tenantId))
                return kind;
        }

        // Null means no registered provider is available for this tenant.
        return null;
    }

    public IMeetingProvider? ResolveProvider(MeetingProviderKind? kind = null, Guid? tenantId = null)
    {
        // An explicit kind is used as is; if it is unavailable the result is null rather than a
        // fallback to the default.
        var effective = kind ?? GetDefaultProviderKind(tenantId);
        if (!effective.HasValue)
            return null;

        return _providers.TryGetValue(effective.Value, out var provider) && provider.IsAvailable(tenantId)
            ? provider
            : null;
    }

    public async Task<MeetingRoomResult> CreateMeetingAsync(
        MeetingRoomRequest request,
        MeetingProviderKind? preferredKind = null,
        CancellationToken ct = default)
    {
        var provider = ResolveProvider(preferredKind, request.TenantId);
        if (provider is null)
        {
            // Wire id of the requested kind, used only to word the error; without a preference a
            // generic message is used.
            var requested = preferredKind.HasValue
                ? MeetingProviderKinds.ToWireId(preferredKind.Value)
                : null;
            throw new MeetingProviderException(
                errorCode: "PROVIDER_NOT_AVAILABLE",
                message: requested is null
                    ? "No video meeting provider is enabled and configured on this server."
                    : $"Meeting provider '{requested}' is not enabled or configured.",
                statusCode: 400);
        }

        var result = await provider.CreateRoomAsync(request, ct).ConfigureAwait(false);
        // Join text supplied by the provider wins; a blank block is replaced by the generic layout
        // from FormatJoinBlock in that language.
        var joinDe = string.IsNullOrWhiteSpace(result.JoinBlockDe)
            ? FormatJoinBlock(result, "de")
            : result.JoinBlockDe;
        var joinEn = string.IsNullOrWhiteSpace(result.JoinBlockEn)
            ? FormatJoinBlock(result, "en")
            : result.JoinBlockEn;
        var enriched = result with { JoinBlockDe = joinDe, JoinBlockEn = joinEn };
        // Ownership is recorded after the provider call succeeds, so a failed creation leaves no
        // entry.
        TrackRoomOwner(enriched.Provider, enriched.RoomName, request.TenantId, request.OrganizerPrincipalId, request.ContextTag);
        return enriched;
    }

    public async Task<MeetingJoinTokenResult> MintJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default)
    {
        var provider = ResolveProvider(request.Provider, request.TenantId);
        if (provider is null)
        {
            throw new MeetingProviderException(
                "PROVIDER_NOT_AVAILABLE",
                $"Meeting provider '{MeetingProviderKinds.ToWireId(request.Provider)}' is not enabled or configured.",
                400);
        }

        // Checked before any provider call, so unsupported providers fail with 400 without side
        // effects.
        if (!provider.SupportsJoinTokens)
        {
            throw new MeetingProviderException(
                "JOIN_TOKENS_NOT_SUPPORTED",
                $"Meeting provider '{provider.DisplayName}' does not support participant join tokens.",
                400);
        }

        var token = await provider.CreateJoinTokenAsync(request, ct).ConfigureAwait(false);
        // A null token from the provider is reported as a 500 server error, not a client error.
        return token is null
            ? throw new MeetingProviderException("TOKEN_GENERATION_FAILED", "Could not generate a meeting join token.", 500)
            : token;
    }

    public async Task<MeetingProviderHealthResult> TestProviderAsync(
        MeetingProviderKind kind,
        Guid? tenantId = null,
        CancellationToken ct = default)
    {
        // An unknown kind yields a failed health result instead of an exception, so callers can
        // display it like any other test outcome.
        if (!_providers.TryGetValue(kind, out var provider))
        {
            return new MeetingProviderHealthResult(
                kind,
                MeetingProviderKinds.ToWireId(kind),
                false,
                "Unknown meeting provider.",
                null,
                0L,
                null);
        }

        return await provider.TestConnectionAsync(tenantId, ct).ConfigureAwait(false);
    }

    /// <summary>Returns whether a room was created by evribex and is owned by the caller's tenant + principal.</summary>
    public (bool Known, bool SameTenant, bool SameOrganizer, string ContextTag) CheckRoomOwnership(
        MeetingProviderKind provider,
        string roomName,
        Guid tenantId,
        Guid principalId)
    {
        // SameOrganizer is true only when the tenant also matches. An unknown room returns all
        // false and an empty tag.
        var key = BuildRoomKey(provider, roomName);
        if (!_roomOwners.TryGetValue(key, out var owner))
            return (false, false, false, string.Empty);

        return (true, owner.TenantId == tenantId, owner.TenantId == tenantId && owner.OrganizerPrincipalId == principalId, owner.ContextTag);
    }

    /// <inheritdoc />
    public string FormatJoinBlock(MeetingRoomResult meeting, string? language = null)
    {
        // A null language means German. Any value starting with "de" (for example "de-AT") picks
        // German, and anything else, such as "en-US", picks English.
        var de = (language ?? "de").Trim().StartsWith("de", StringComparison.OrdinalIgnoreCase);
        // Only Teams meetings reuse provider-supplied blocks here; all other kinds always get the
        // generated layout below.
        if (meeting.Provider == MeetingProviderKind.Teams)
        {
            if (de && !string.IsNullOrWhiteSpace(meeting.JoinBlockDe))
                return meeting.JoinBlockDe!;
            if (!de && !string.IsNullOrWhiteSpace(meeting.JoinBlockEn))
                return meeting.JoinBlockEn!;
        }

        var title = meeting.Provider switch
        {
            MeetingProviderKind.LiveKit => de ? "LiveKit Video-Meeting (evribex)" : "LiveKit Video Meeting (evribex)",
            MeetingProviderKind.Jitsi => de ? "Jitsi Meet Video-Meeting (evribex)" : "Jitsi Meet Video Meeting (evribex)",
            MeetingProviderKind.BigBlueButton => de ? "BigBlueButton Video-Meeting (evribex)" : "BigBlueButton Video Meeting (evribex)",
            MeetingProviderKind.Teams => de ? "Microsoft Teams-Besprechung" : "Microsoft Teams Meeting",
            _ => de ? "Video-Meeting (evribex)" : "Video Meeting (evribex)",
        };

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(title);
        sb.AppendLine(de ? $"Jetzt teilnehmen: {meeting.JoinUrl}" : $"Join now: {meeting.JoinUrl}");
        // A meeting code is preferred over the room name as the displayed ID.
        var idLine = !string.IsNullOrWhiteSpace(meeting.MeetingCode) ? meeting.MeetingCode : meeting.RoomName;
        if (!string.IsNullOrWhiteSpace(idLine))
            sb.AppendLine(de ? $"Besprechungs-ID: {idLine}" : $"Meeting ID: {idLine}");
        if (!string.IsNullOrWhiteSpace(meeting.Passcode))
            sb.AppendLine(de ? $"Kenncode: {meeting.Passcode}" : $"Passcode: {meeting.Passcode}");
        if (!string.IsNullOrWhiteSpace(meeting.DialInNumber))
        {
            if (!string.IsNullOrWhiteSpace(meeting.ConferenceId))
            {
                sb.AppendLine(de
                    ? $"Telefon-Einwahl: {meeting.DialInNumber} (Konferenz-ID: {meeting.ConferenceId})"
                    : $"Dial-in: {meeting.DialInNumber} (Conference ID: {meeting.ConferenceId})");
            }
            else
            {
                sb.AppendLine(de ? $"Telefon-Einwahl: {meeting.DialInNumber}" : $"Dial-in: {meeting.DialInNumber}");
            }
        }

        // TrimEnd removes the trailing newline that AppendLine leaves after the last line.
        return sb.ToString().TrimEnd();
    }

    private void TrackRoomOwner(MeetingProviderKind provider, string roomName, Guid tenantId, Guid organizerPrincipalId, string contextTag)
    {
        // Rooms with blank names are not tracked, so CheckRoomOwnership reports them as unknown.
        if (string.IsNullOrWhiteSpace(roomName))
            return;
        var key = BuildRoomKey(provider, roomName);
        // A blank tag is stored as "webmail"; other tags are trimmed and lower-cased.
        var normalized = string.IsNullOrWhiteSpace(contextTag) ? "webmail" : contextTag.Trim().ToLowerInvariant();
        _roomOwners[key] = new CreatedRoomOwnership(tenantId, organizerPrincipalId, normalized, DateTimeOffset.UtcNow);
        if (_roomOwners.Count <= MaxTrackedRooms)
            return;

        // Removes the oldest entries plus 200 extra so pruning does not run on every insert. For
        // example, at 4001 entries it removes 201, leaving 3800.
        var pruneCount = _roomOwners.Count - MaxTrackedRooms + 200;
        foreach (var stale in _roomOwners.OrderBy(kv => kv.Value.CreatedAtUtc).Take(pruneCount).ToList())
            _roomOwners.TryRemove(stale.Key, out _);
    }

    private static string BuildRoomKey(MeetingProviderKind provider, string roomName)
        => $"{MeetingProviderKinds.ToWireId(provider)}:{roomName.Trim()}";

    private sealed record CreatedRoomOwnership(Guid TenantId, Guid OrganizerPrincipalId, string ContextTag, DateTimeOffset CreatedAtUtc);
}
