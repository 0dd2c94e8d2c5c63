namespace Evribex.Security.Spam;

/// <summary>Current state of the GeoIP/ASN reputation databases, for the admin page.</summary>
public sealed record GeoIpDatabaseStatus(
    bool CountryLoaded,
    bool AsnLoaded,
    string Source,
    string? CountryDatabaseType,
    string? AsnDatabaseType,
    DateTimeOffset? CountryBuildUtc,
    DateTimeOffset? AsnBuildUtc,
    DateTimeOffset? LastUpdateUtc,
    string? LastError,
    string? Attribution);
