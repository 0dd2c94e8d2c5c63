using System;

namespace Evribex.Server.Services.MeetingProviders;

/// <summary>
/// Top-level admin response shape. Secrets are ALWAYS masked — `HasSharedSecret`
/// + `MaskedSharedSecret` replace the raw value everywhere in the response.
/// </summary>
public sealed record MeetingProvidersAdminViewDto(
    string DefaultProvider,
    string? TenantDefaultProvider,
    string EffectiveDefaultProvider,
    bool CanEditGlobal,
    LiveKitAdminViewDto LiveKit,
    JitsiAdminViewDto Jitsi,
    BigBlueButtonAdminViewDto BigBlueButton,
    TeamsAdminViewDto Teams,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Only the shared secret is masked here; HasSharedSecret tells a stored empty value apart from
/// none when MaskedSharedSecret is null.
/// </summary>
public sealed record BigBlueButtonAdminViewDto(
    bool Enabled,
    bool Configured,
    string? ServerUrl,
    bool HasSharedSecret,
    string? MaskedSharedSecret,
    string RoomPrefix,
    bool DefaultLobbyEnabled,
    bool AllowRecording,
    bool MuteOnStart,
    string? WelcomeMessage);

/// <summary>
/// Teams exposes only its on/off state and whether it is configured; no settings or secrets appear
/// in this view.
/// </summary>
public sealed record TeamsAdminViewDto(bool Enabled, bool Configured);
