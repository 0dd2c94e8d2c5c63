/*
 * Converts meeting provider kinds between the enum and short lowercase text identifiers, accepting
 * several aliases when parsing. It also defines the exception and request record used by provider
 * adapters. Every identifier ToWireId returns is accepted again by TryParse.
 */
namespace Evribex.Core.Abstractions;

/// <summary>Maps meeting provider kinds to and from their wire identifiers.</summary>
public static class MeetingProviderKinds
{
    /// <summary>
    /// Any value outside the four named kinds, such as a cast integer, falls back to "livekit", so
    /// the result is never null or empty.
    /// </summary>
    public static string ToWireId(MeetingProviderKind kind) =>
        kind switch
        {
            MeetingProviderKind.LiveKit => "livekit",
            MeetingProviderKind.Jitsi => "jitsi",
            MeetingProviderKind.BigBlueButton => "bbb",
            MeetingProviderKind.Teams => "teams",
            _ => "livekit",
        };

    public static bool TryParse(string? raw, out MeetingProviderKind kind)
    {
        // Null becomes empty, and trimming plus lowercasing make " BBB " match "bbb"; empty or
        // blank input reaches the default case.
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "livekit" or "lk" or "webrtc":
                kind = MeetingProviderKind.LiveKit;
                return true;
            case "jitsi" or "jitsi-meet" or "jitsimeet":
                kind = MeetingProviderKind.Jitsi;
                return true;
            case "bbb" or "bigbluebutton" or "big-blue-button":
                kind = MeetingProviderKind.BigBlueButton;
                return true;
            case "msteams" or "teams" or "microsoft-teams":
                kind = MeetingProviderKind.Teams;
                return true;
            default:
                // An out parameter must be assigned, so failure still sets kind; callers should
                // trust only the return value.
                kind = default;
                return false;
        }
    }
}

/// <summary>Failure surfaced by a meeting provider adapter.</summary>
public sealed class MeetingProviderException : Exception
{
    /// <summary>
    /// The status code defaults to 400 when omitted.
    /// </summary>
    public MeetingProviderException(string errorCode, string message, int statusCode = 400)
        : base(message)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string ErrorCode { get; }

    public int StatusCode { get; }
}

/// <summary>Parameters for creating a meeting room with a provider.</summary>
public sealed record MeetingRoomRequest(
    Guid OrganizerPrincipalId,
    Guid TenantId,
    string? OrganizerEmail,
    string? OrganizerName,
    string Subject,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string? RoomNameHint = null,
    bool? EnableLobby = null,
    bool? AllowRecording = null,
    string? Language = null,
    string? ContextTag = null);
