namespace Evribex.Server.Services;

/// <summary>
/// Calendar/Teams-side admin settings, kept in calendar-settings.json.
/// </summary>
public sealed class CalendarSettings
{
    /// <summary>off | domain | tenant — default off.</summary>
    public string FreeBusyScope { get; set; } = CalendarSettingsService.Scopes[0];

    /// <summary>The Entra (Azure AD) app registration.</summary>
    public MicrosoftAppSettings Microsoft { get; set; } = new();
}

public sealed class MicrosoftAppSettings
{
    public string TenantId { get; set; } = "organizations";
    /// <summary>
    /// Left empty, this keeps TeamsConfigured false, even when a protected secret is stored.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;
    /// <summary>The client secret in protected form.</summary>
    public string ClientSecretProtected { get; set; } = string.Empty;
}
