namespace Evribex.Core.Licensing;

/// <summary>
/// One capacity change for a licensed account: <see cref="AdditionalMailboxes"/> new
/// mailboxes on top of <see cref="CurrentPaidMailboxes"/>, with the figures shown before
/// the order is submitted.
/// </summary>
public sealed record LicenseOrderQuote(
    string AccountEmail,
    int CurrentPaidMailboxes,
    int AdditionalMailboxes,
    int NewTotalMailboxes,
    decimal PreviousAnnualEur,
    decimal NewAnnualEur,
    decimal ChargeAmountEur,
    decimal EffectiveEurPerMailboxYear,
    string TierSummary,
    decimal? EurPerAccountYear = null,
    bool PricesAvailable = true,
    string? PricingUrl = null);
