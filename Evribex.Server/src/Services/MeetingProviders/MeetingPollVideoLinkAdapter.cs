/*
 * Turns a polls-module request for a video link into a meeting created by the provider registry,
 * and reports the outcome as a result value rather than an exception. A blank provider kind or
 * "default" leaves the choice to the registry. Any other name must parse as a known provider kind,
 * or the method returns a failure result without calling the registry.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.MeetingProviders;

/// <summary>
/// Polls-module adapter delegating to the meeting provider registry and default provider.
/// </summary>
public sealed class MeetingPollVideoLinkAdapter : IMeetingPollVideoLinkProvider
{
    private IMeetingProviderRegistry registry;

    /// <summary>
    /// Constructor.
    /// </summary>
    public MeetingPollVideoLinkAdapter(IMeetingProviderRegistry registry)
    {
        this.registry = registry;
    }

    /// <inheritdoc />
    public async Task<MeetingPollVideoLinkResult> CreateMeetingLinkAsync(
        Principal organizer,
        string? providerKind,
        string title,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string? language,
        CancellationToken ct = default)
    {
        try
        {
            // A null kind asks the registry to use its default provider.
            MeetingProviderKind? kind = null;
            if (!string.IsNullOrWhiteSpace(providerKind)
                && !string.Equals(providerKind.Trim(), "default", StringComparison.OrdinalIgnoreCase))
            {
                if (!MeetingProviderKinds.TryParse(providerKind, out MeetingProviderKind parsed))
                {
                    return new MeetingPollVideoLinkResult(false, null, null, null,
                        "Unknown meeting provider: " + providerKind.Trim());
                }

                kind = parsed;
            }

            MeetingRoomResult room = await this.registry.CreateMeetingAsync(new MeetingRoomRequest(
                organizer.Id,
                organizer.TenantId,
                organizer.Name,
                string.IsNullOrWhiteSpace(organizer.DisplayName) ? organizer.Name : organizer.DisplayName,
                title,
                startUtc,
                endUtc,
                null,
                null,
                null,
                language,
                "meeting-poll"),
                kind,
                ct).ConfigureAwait(false);

            // On success, only the join URL, the room ID and the provider display name are passed
            // back.
            return new MeetingPollVideoLinkResult(true, room.JoinUrl, room.RoomId, room.ProviderDisplayName, null);
        }
        catch (MeetingProviderException ex)
        {
            // Provider errors and all other exceptions, cancellation included, become a failure
            // result that carries the exception message.
            return new MeetingPollVideoLinkResult(false, null, null, null, ex.Message);
        }
        catch (Exception ex)
        {
            return new MeetingPollVideoLinkResult(false, null, null, null, ex.Message);
        }
    }
}
