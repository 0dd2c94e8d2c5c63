using System.Text.Json.Serialization;

namespace Evribex.Server.Endpoints;

/// <summary>Admin request body to create a PAYG trial request.</summary>
public sealed record LicenseTrialRequestDto(
    [property: JsonPropertyName("email")] string Email);
