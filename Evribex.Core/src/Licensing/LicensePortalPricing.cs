namespace Evribex.Core.Licensing;

/// <summary>
/// Phase 12.4: portal pricing data.
/// </summary>
public sealed record LicensePortalPricing(
    string Currency,
    int FreeAccounts,
    int MinLicensedAccounts,
    long YearlyNetCentsPerAccount,
    string PricingUrl);
