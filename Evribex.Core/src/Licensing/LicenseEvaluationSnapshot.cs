using System;

namespace Evribex.Core.Licensing;

/// <summary>Phase 12.1: read-only commercial licensing snapshot.</summary>
public sealed record LicenseEvaluationSnapshot(
    LicenseStateKind State,
    string PlanName,
    string AccountEmail,
    Guid? LicenseId,
    int Version,
    int ActiveUserMailboxes,
    int EffectiveAllowedMailboxes,
    int PurchasedMailboxes,
    DateTimeOffset? IssuedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? GraceEndsAtUtc,
    int GraceDaysRemaining,
    bool IsOverQuota,
    bool CanCreateMailbox,
    string StatusMessage,
    Guid DeploymentId,
    string PortalBaseUrl,
    // Micro seat module (#118)
    int FreeMailboxes = 10,
    int ExchangeAddonAccounts = 0,
    int PurchasedExchangeAddonAccounts = 0,
    // Tiered pricing launch (#125) — sources of the resolved license.
    LicenseTier Tier = LicenseTier.Free,
    LicenseTier? KeyTier = null,
    bool MsProtocolsUnlocked = false,
    DateTimeOffset? MsProtocolsUntilUtc = null,
    bool MailboxesUnlimited = false,
    string? BoundClusterId = null,
    int LicensedArchivedMailboxes = 0)
{
    /// <summary>
    /// Effective archived-mailbox display allowance (#125/#132).
    /// An active or in-grace commercial license (Business / Enterprise / Trial)
    /// uses its licensed archived-mailbox value, never less than the free 10.
    /// A Trial without a provided archived value gets 1000000.
    /// Any other state or tier falls back to the free 10.
    /// </summary>
    public int ArchivedMailboxesAllowed =>
        State is LicenseStateKind.EnterpriseActive or LicenseStateKind.EnterpriseGracePeriod
              && BusinessFeaturesLicensed
            ? Math.Max(10, Tier == LicenseTier.Trial && LicensedArchivedMailboxes <= 0
                ? 1_000_000
                : LicensedArchivedMailboxes)
            : 10;

    /// <summary>True when the resolved tier entitles Business, Enterprise or Trial
    /// commercial features.</summary>
    public bool BusinessFeaturesLicensed => Tier is LicenseTier.Business or LicenseTier.Enterprise or LicenseTier.Trial;

    /// <summary>#125: per-account branding unlocked — commercial tiers with at least
    /// 250 purchased seats, unlimited accounts, or a Trial.</summary>
    public bool CustomBrandingLicensed =>
        BusinessFeaturesLicensed
        && (MailboxesUnlimited || Tier == LicenseTier.Trial || PurchasedMailboxes >= 250);

    /// <summary>#125: MS365/O365/Google IMAP-SMTP-IDLE currently unlocked (only while
    /// the unlock has an end date that has not yet passed).</summary>
    public bool MsProtocolsUnlockedAt(DateTimeOffset nowUtc) =>
        MsProtocolsUnlocked
        && MsProtocolsUntilUtc.HasValue
        && nowUtc <= MsProtocolsUntilUtc.Value;

    /// <summary>
    /// Licensed only when the add-on account count is positive, so the default 0 or any negative
    /// value reads as unlicensed. It depends on ExchangeAddonAccounts alone:
    /// PurchasedExchangeAddonAccounts, State and Tier play no part, so an expired or Free snapshot
    /// with a positive count still reports the add-on as licensed.
    /// </summary>
    public bool ExchangeAddonLicensed => ExchangeAddonAccounts > 0;
}
