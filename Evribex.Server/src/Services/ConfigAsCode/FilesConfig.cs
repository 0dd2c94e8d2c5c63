using Evribex.Server.Services.Files;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// The file-storage section of the config document: the server default below
/// <c>settings</c>, the domain overrides (slug → DomainOverrides field
/// names) and the local account overrides (tenant slug/address → field names).
/// Null in an override = inherit from the local default (and, per domain,
/// from the server default).
/// </summary>
public sealed class FilesConfig
{
    /// <summary>
    /// This is the server default used when the section is absent. 5 * 1024 is 5120 and 2 * 1024 is
    /// 2048.
    /// </summary>
    public FileStorageSettingsDto Settings { get; set; } = new(true, true, 5 * 1024, 2 * 1024, 5, 30, true, true, null);
    /// <summary>
    /// Keys are compared case-insensitively. A null field in an override inherits the default.
    /// </summary>
    public Dictionary<string, FileStorageOverrideDto> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are tenant slug and address, compared case-insensitively.
    /// </summary>
    public Dictionary<string, FileStorageOverrideDto> Accounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
