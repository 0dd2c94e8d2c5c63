namespace Evribex.Server.Services;

/// <summary>
/// Configuration section "License". A key set here only seeds the cluster when no key is stored
/// yet; it is checked like any other key.
/// </summary>
public sealed class LicenseOptions
{
    /// <summary>A signed licence key, or null.</summary>
    public string? Token { get; set; }
}
