namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for <c>POST /api/meetings</c> when V3 meeting API is enabled.
/// </summary>
public sealed class CreateMeetingApiRequestDto
{
    /// <summary>
    /// Gets or sets provider (for example JitsiExternal).
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// Gets or sets meeting subject.
    /// </summary>
    public string? Subject { get; set; }

    /// <summary>
    /// Gets or sets start time (UTC).
    /// </summary>
    public DateTimeOffset? StartUtc { get; set; }

    /// <summary>
    /// Gets or sets optional end time (UTC).
    /// </summary>
    public DateTimeOffset? EndUtc { get; set; }

    /// <summary>
    /// Gets or sets optional room name hint for Jitsi.
    /// </summary>
    public string? RoomNameHint { get; set; }

    /// <summary>
    /// Gets or sets whether the lobby is enabled.
    /// </summary>
    public bool? EnableLobby { get; set; }

    /// <summary>
    /// Gets or sets whether recording is allowed.
    /// </summary>
    public bool? AllowRecording { get; set; }

    /// <summary>
    /// Gets or sets optional language code.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Gets or sets an optional context tag (for example pod_app_task: UUID).
    /// </summary>
    public string? ContextTag { get; set; }
}

/// <summary>
/// Request body for <c>POST /api/meetings/join-token</c>.
/// </summary>
public sealed class MeetingJoinTokenApiRequestDto
{
    /// <summary>
    /// Gets or sets provider (for example JitsiExternal).
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// Gets or sets Jitsi room name.
    /// </summary>
    public string? RoomName { get; set; }

    /// <summary>
    /// Gets or sets mesh channel identifier when channel-bound tokens are required.
    /// </summary>
    public Guid? ChannelId { get; set; }

    /// <summary>
    /// Gets or sets optional TTL in seconds.
    /// </summary>
    public int? TtlSeconds { get; set; }
}
