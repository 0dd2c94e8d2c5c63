namespace Evribex.Server.Services.MeetingProviders;

/// <summary>
/// Inbound body for the meeting-providers admin update. Each provider block
/// carries optional values AND explicit clear flags ("Clear<X>") so the
/// operator can wipe a secret without having to send an empty string.
/// </summary>
public sealed class MeetingProvidersUpdateRequestDto
{
    public string? DefaultProvider { get; set; }
    public string? TenantDefaultProvider { get; set; }
    /// <summary>
    /// Separate from TenantDefaultProvider, so a null tenant default can be told apart from no
    /// tenant change.
    /// </summary>
    public bool UpdateTenantDefault { get; set; }

    /// <summary>
    /// Each provider block is optional; a null block sends no values or flags for that provider.
    /// </summary>
    public LiveKitUpdateDto? LiveKit { get; set; }
    public JitsiUpdateDto? Jitsi { get; set; }
    public BigBlueButtonUpdateDto? BigBlueButton { get; set; }
    public TeamsToggleUpdateDto? Teams { get; set; }
}

public sealed class LiveKitUpdateDto
{
    public bool Enabled { get; set; }
    public string? ServerUrl { get; set; }
    public string? PublicWebUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    /// <summary>
    /// ClearApiKey and ClearApiSecret act on their own values independently; clearing one leaves
    /// the other stored.
    /// </summary>
    public bool ClearApiKey { get; set; }
    public bool ClearApiSecret { get; set; }
    public string? RoomPrefix { get; set; }
    public int? TokenTtlSeconds { get; set; }
    /// <summary>
    /// Nullable flags let a request leave a setting out, while Enabled always arrives as true or
    /// false.
    /// </summary>
    public bool? EnableEmbed { get; set; }
}

public sealed class JitsiUpdateDto
{
    public bool Enabled { get; set; }
    public string? BaseUrl { get; set; }
    public string? RoomPrefix { get; set; }
    public bool JwtEnabled { get; set; }
    public string? JwtAppId { get; set; }
    public string? JwtSecret { get; set; }
    /// <summary>
    /// Clears only the JWT secret; JwtAppId and JwtAudience are sent as values, with no clear flag
    /// of their own.
    /// </summary>
    public bool ClearJwtSecret { get; set; }
    public string? JwtAudience { get; set; }
    public int? TokenTtlSeconds { get; set; }
    public bool? DefaultLobbyEnabled { get; set; }
    public bool? StartAudioMuted { get; set; }
    public bool? StartVideoMuted { get; set; }
    public bool? EnableEmbed { get; set; }
}

public sealed class BigBlueButtonUpdateDto
{
    public bool Enabled { get; set; }
    public string? ServerUrl { get; set; }
    public string? SharedSecret { get; set; }
    /// <summary>
    /// When set, the stored secret is wiped whatever SharedSecret holds, so an empty string is
    /// never needed to clear it.
    /// </summary>
    public bool ClearSharedSecret { get; set; }
    public string? RoomPrefix { get; set; }
    public bool? DefaultLobbyEnabled { get; set; }
    public bool? AllowRecording { get; set; }
    public bool? MuteOnStart { get; set; }
    public string? WelcomeMessage { get; set; }
}

/// <summary>
/// Enabled defaults to true, so a Teams block sent without the field switches Teams on rather than
/// off.
/// </summary>
public sealed class TeamsToggleUpdateDto
{
    /// <summary>
    /// From this endpoint the operator can merely toggle whether Teams is
    /// available as a meeting provider.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
