/*
 * Exposes Microsoft Teams through the generic meeting-provider contract by combining an
 * administrator enable switch from the settings service with the Teams service's own availability
 * flag. Room creation checks both, delegates the meeting to the Teams service and maps the
 * returned meeting into a provider-neutral result. Teams failures are rethrown as provider errors
 * with status 400. Join tokens and embedding are not offered, and the health check reports only
 * those two flags, with zero latency.
 */
namespace Evribex.Server.Services.MeetingProviders;

using Evribex.Core.Abstractions;

public sealed class TeamsMeetingProviderAdapter : IMeetingProvider
{
    private readonly MicrosoftTeamsService _teamsService;
    private readonly MeetingProviderSettingsService _settings;

    public TeamsMeetingProviderAdapter(MicrosoftTeamsService teamsService, MeetingProviderSettingsService settings)
    {
        _teamsService = teamsService;
        _settings = settings;
    }

    public MeetingProviderKind Kind => MeetingProviderKind.MicrosoftTeams;

    public string Id => MeetingProviderKinds.ToWireId(Kind);

    public string DisplayName => "Microsoft Teams";

    public bool SupportsEmbed => false;

    public bool SupportsJoinTokens => false;

    public bool IsSovereign => false;

    /// <summary>
    /// The tenant argument is ignored: the answer comes from the current global settings, so every
    /// tenant sees the same value.
    /// </summary>
    public bool IsEnabled(Guid? tenantId = default)
    {
        return _settings.Current.Teams.Enabled;
    }

    /// <summary>
    /// The tenant argument is ignored here too; configuration means whatever the Teams service
    /// reports as available.
    /// </summary>
    public bool IsConfigured(Guid? tenantId = default)
    {
        return _teamsService.Available;
    }

    public bool IsAvailable(Guid? tenantId = default)
    {
        return IsEnabled(tenantId) && IsConfigured(tenantId);
    }

    /// <summary>
    /// This checks only service availability, not the enable switch, so a disabled but configured
    /// provider still returns the endpoint.
    /// </summary>
    public string? GetPublicEndpoint()
    {
        if (!_teamsService.Available)
        {
            return null;
        }
        return "https://teams.microsoft.com";
    }

    public async Task<MeetingRoomResult> CreateRoomAsync(MeetingRoomRequest request, CancellationToken ct = default)
    {
        // Enablement is tested first, so a provider that is both disabled and unconfigured reports
        // TEAMS_DISABLED.
        if (!IsEnabled(request.TenantId))
        {
            throw new MeetingProviderException("TEAMS_DISABLED", "Microsoft Teams meeting provider is disabled by administrator policy.", 400);
        }
        if (!IsConfigured(request.TenantId))
        {
            throw new MeetingProviderException("TEAMS_NOT_CONFIGURED", "Microsoft Teams app registration is not configured on this server.", 400);
        }

        try
        {
            // An end time at or before the start becomes a 45-minute slot. For example, a start of
            // 10:00 with an end of 09:30 yields 10:45.
            var end = request.EndUtc <= request.StartUtc ? request.StartUtc.AddMinutes(45) : request.EndUtc;
            var meeting = await _teamsService.CreateMeetingAsync(request.OrganizerPrincipalId, request.Subject, request.StartUtc, end, ct).ConfigureAwait(false);

            // The room code falls back to the meeting Id when Teams gave no meeting code, while
            // MeetingCode itself stays null. Blank optional strings become null, and moderators
            // receive the same join URL as attendees.
            return new MeetingRoomResult(
                Kind,
                Id,
                DisplayName,
                meeting.Id,
                string.IsNullOrWhiteSpace(meeting.MeetingCode) ? meeting.Id : meeting.MeetingCode!,
                meeting.JoinUrl,
                ModeratorJoinUrl: meeting.JoinUrl,
                EmbedUrl: null,
                ServerUrl: "https://teams.microsoft.com",
                MeetingCode: string.IsNullOrWhiteSpace(meeting.MeetingCode) ? null : meeting.MeetingCode,
                Passcode: string.IsNullOrWhiteSpace(meeting.Passcode) ? null : meeting.Passcode,
                DialInNumber: string.IsNullOrWhiteSpace(meeting.DialInNumber) ? null : meeting.DialInNumber,
                ConferenceId: string.IsNullOrWhiteSpace(meeting.ConferenceId) ? null : meeting.ConferenceId,
                AccessToken: null,
                ExpiresAtUtc: null,
                JoinBlockDe: MicrosoftTeamsService.JoinBlock(meeting, "de"),
                JoinBlockEn: MicrosoftTeamsService.JoinBlock(meeting, "en"),
                CreatedAtUtc: DateTimeOffset.UtcNow
            );
        }
        catch (TeamsException ex)
        {
            // Only TeamsException is translated, keeping its message. Other exceptions, including
            // cancellation, propagate unchanged.
            throw new MeetingProviderException("TEAMS_CREATE_FAILED", ex.Message, 400);
        }
    }

    /// <summary>
    /// This always completes with null, consistent with SupportsJoinTokens being false.
    /// </summary>
    public Task<MeetingJoinTokenResult?> CreateJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default)
    {
        return Task.FromResult<MeetingJoinTokenResult?>(null);
    }

    public Task<MeetingProviderHealthResult> TestConnectionAsync(Guid? tenantId = default, CancellationToken ct = default)
    {
        if (!IsEnabled(tenantId))
        {
            return Task.FromResult(new MeetingProviderHealthResult(Kind, Id, false, "Microsoft Teams provider is currently disabled.", LatencyMs: 0));
        }

        // This reads the service flag directly, which gives the same result as IsConfigured.
        if (!_teamsService.Available)
        {
            return Task.FromResult(new MeetingProviderHealthResult(
                Kind,
                Id,
                false,
                "Microsoft Entra app registration (Client ID and Client Secret) is not configured in Calendar Settings.",
                LatencyMs: 0));
        }

        return Task.FromResult(new MeetingProviderHealthResult(
            Kind,
            Id,
            true,
            "Microsoft Teams Entra app registration is configured. Users can connect their M365 account in Webmail settings.",
            LatencyMs: 0));
    }
}
