namespace Evribex.Server.Services.Files;

/// <summary>DTO (Data Transfer Object) mit den Einstellungen der Dateiablage.</summary>
public sealed record FileStorageSettingsDto(
    bool Enabled = true,
    bool WebDavEnabled = true,
    int DefaultQuotaMb = 5120,
    int MaxUploadMb = 2048,
    int VersionsKept = 5,
    int TrashRetentionDays = 30,
    bool FilterAppleDouble = true,
    bool ScanWithClamAv = true,
    string[]? BlockedExtensions = null);

/// <summary>DataTransferObject-Aktualisierung zu FileStorageSettingsDto.</summary>
public sealed record UpdateFileStorageSettingsDto(
    bool? Enabled = null,
    bool? WebDavEnabled = null,
    int? DefaultQuotaMb = null,
    int? MaxUploadMb = null,
    int? VersionsKept = null,
    int? TrashRetentionDays = null,
    bool? FilterAppleDouble = null,
    bool? ScanWithClamAv = null,
    string[]? BlockedExtensions = null);

/// <summary>
/// Pro-Benutzer-Überschreibungen der Dateiablage-Einstellungen; nicht gesetzte Felder sind null.
/// </summary>
public sealed record FileStorageOverrideDto(bool? Enabled = null, long? QuotaMb = null, bool? LegalHold = null, bool? WebDavEnabled = null);
