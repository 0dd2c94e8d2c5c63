namespace Evribex.Server.Services;

/// <summary>
/// Configuration of the WOPI (in-browser document editing) integration.
/// </summary>
public sealed record WopiSettingsDto(
    bool Enabled = false,
    WopiProviderKind Provider = WopiProviderKind.CollaboraOnline,
    string WopiClientUrl = "",
    string PublicWopiHostUrl = "",
    bool AllowEditing = true,
    bool AllowMailAttachments = true,
    string[]? AllowedExtensions = null,
    int TokenTtlMinutes = 120,
    int DiscoveryCacheMinutes = 60,
    bool SkipTlsVerify = false);

/// <summary>
/// Update request for the WOPI configuration; a null field was not supplied.
/// </summary>
public sealed record UpdateWopiSettingsDto(
    bool? Enabled = null,
    string? Provider = null,
    string? WopiClientUrl = null,
    string? PublicWopiHostUrl = null,
    bool? AllowEditing = null,
    bool? AllowMailAttachments = null,
    string[]? AllowedExtensions = null,
    int? TokenTtlMinutes = null,
    int? DiscoveryCacheMinutes = null,
    bool? SkipTlsVerify = null);
