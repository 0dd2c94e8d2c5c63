namespace Evribex.Core.Abstractions;

/// <summary>Meeting / voice / video provider kinds recognised by tenant policy.</summary>
public enum MeetingProviderKind
{
    /// <summary>
    /// Values start at 1, so a zero in stored policy means unset rather than a provider.
    /// </summary>
    LiveKit = 1,
    Jitsi = 2,
    BigBlueButton = 3,
    Teams = 4,
    MicrosoftTeams = Teams,
}
