namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for updating a domain's MTA-STS settings. Per-field nulls
/// mean "leave unchanged".
/// </summary>
public sealed record UpdateMtaStsSettingsDto(
    string? Mode = null,
    int? MaxAgeSeconds = null,
    string? MxHosts = null);
