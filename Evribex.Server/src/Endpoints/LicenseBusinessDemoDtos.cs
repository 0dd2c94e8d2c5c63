using System.Text.Json.Serialization;

namespace Evribex.Server.Endpoints;

/// <summary>Admin request body to start a GaldeDex PAYG license order.</summary>
public sealed record StartLicenseOrderAdminDto(
    string AccountEmail,
    int AdditionalMailboxes,
    string? ReturnUrl = null);

/// <summary>
/// Toggles the demo business on the public GaldeDex site.
/// </summary>
public sealed record LicenseBusinessDemoDto(
    [property: JsonPropertyName("enabled")] bool Enabled);
