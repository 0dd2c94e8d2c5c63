namespace Evribex.Server.Services;

/// <summary>One action entry from a WOPI provider's discovery document.</summary>
public sealed record WopiDiscoveryAction(
    string NetZone,
    string AppName,
    string ActionName,
    string Extension,
    string UrlSrc,
    bool IsDefault,
    string? FavIconUrl = null);
