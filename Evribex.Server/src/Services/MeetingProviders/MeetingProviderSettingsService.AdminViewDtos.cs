/*
 * Immutable records carrying LiveKit and Jitsi settings for an admin view; each secret appears
 * only as a Has flag plus a masked string, with no raw secret field.
 */
namespace Evribex.Server.Services.MeetingProviders;

public sealed record LiveKitAdminViewDto(
    bool Enabled,
    bool Configured,
    string? ServerUrl,
    string? PublicWebUrl,
    bool HasApiKey,
    string MaskedApiKey,
    bool HasApiSecret,
    string MaskedApiSecret,
    string? RoomPrefix,
    int TokenTtlSeconds,
    bool EnableEmbed);

/// <summary>
/// The JWT fields sit beside JwtEnabled as separate values; the record itself does not link them to
/// that flag.
/// </summary>
public sealed record JitsiAdminViewDto(
    bool Enabled,
    bool Configured,
    string? BaseUrl,
    string? RoomPrefix,
    bool JwtEnabled,
    string? JwtAppId,
    bool HasJwtSecret,
    string MaskedJwtSecret,
    string? JwtAudience,
    int TokenTtlSeconds,
    bool DefaultLobbyEnabled,
    bool StartAudioMuted,
    bool StartVideoMuted,
    bool EnableEmbed);
