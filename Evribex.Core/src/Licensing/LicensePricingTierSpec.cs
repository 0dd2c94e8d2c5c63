namespace Evribex.Core.Licensing;

/// <summary>
/// Immutable tier definition for the mailbox-count pricing ladder.
/// </summary>
public sealed record LicensePricingTierSpec(
    int TierNumber,
    int MinMailboxes,
    int? MaxMailboxes,
    decimal EurPerMailboxYear);
