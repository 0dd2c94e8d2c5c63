/*
 * Plain setting classes for each meeting provider and the stored document that groups them with a
 * platform default provider and per-tenant defaults. Each provider class computes IsConfigured
 * from its own fields and excludes it from JSON, so the flag is derived on every read instead of
 * being saved.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.MeetingProviders;

public sealed class LiveKitProviderConfig
{
    public bool Enabled { get; set; }
    public string ServerUrl { get; set; } = string.Empty;
    public string PublicWebUrl { get; set; } = string.Empty;
    public string ApiKeyProtected { get; set; } = string.Empty;
    public string ApiSecretProtected { get; set; } = string.Empty;
    /// <summary>
    /// Default prefix; this and the Jitsi and BigBlueButton prefixes are separate settings with
    /// separate defaults.
    /// </summary>
    public string RoomPrefix { get; set; } = "nx-";
    /// <summary>
    /// Token lifetime in seconds; the default 3600 is one hour.
    /// </summary>
    public int TokenTtlSeconds { get; set; } = 3600;
    public bool EnableEmbed { get; set; } = true;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ServerUrl)
        && !string.IsNullOrWhiteSpace(ApiKeyProtected)
        && !string.IsNullOrWhiteSpace(ApiSecretProtected);
}

public sealed class JitsiProviderConfig
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string RoomPrefix { get; set; } = "evribex-";
    public bool JwtEnabled { get; set; }
    public string JwtAppId { get; set; } = string.Empty;
    public string JwtSecretProtected { get; set; } = string.Empty;
    public string JwtAudience { get; set; } = "jitsi";
    public int TokenTtlSeconds { get; set; } = 3600;
    public bool DefaultLobbyEnabled { get; set; } = true;
    public bool StartAudioMuted { get; set; }
    public bool StartVideoMuted { get; set; }
    public bool EnableEmbed { get; set; } = true;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(BaseUrl)
           && (!JwtEnabled || (!string.IsNullOrWhiteSpace(JwtAppId) && !string.IsNullOrWhiteSpace(JwtSecretProtected)));
}

public sealed class BigBlueButtonProviderConfig
{
    public bool Enabled { get; set; }
    public string ServerUrl { get; set; } = string.Empty;
    public string SharedSecretProtected { get; set; } = string.Empty;
    public string RoomPrefix { get; set; } = "nx-";
    public string WelcomeMessage { get; set; } = string.Empty;
    public bool DefaultLobbyEnabled { get; set; }
    public bool AllowRecording { get; set; }
    public bool MuteOnStart { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(SharedSecretProtected);
}

public sealed class TeamsProviderToggleConfig
{
    /// <summary>
    /// On by default, unlike the other providers, and it has no IsConfigured check of its own.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public sealed class MeetingProviderStoreDocument
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Null means no platform default is set, so the registry falls back to its fixed order.
    /// </summary>
    public MeetingProviderKind? DefaultProvider { get; set; }
    public LiveKitProviderConfig LiveKit { get; set; } = new();
    public JitsiProviderConfig Jitsi { get; set; } = new();
    public BigBlueButtonProviderConfig BigBlueButton { get; set; } = new();
    public TeamsProviderToggleConfig Teams { get; set; } = new();
    /// <summary>Per-tenant provider override (null = use platform default cascade).</summary>
    public Dictionary<Guid, MeetingProviderKind?> TenantDefaultProviders { get; set; } = new();
    /// <summary>
    /// Set when the object is constructed; nothing in these classes updates it afterwards.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
