namespace Evribex.Core.Domain;

/// <summary>
/// Kind of account a <see cref="Principal"/> is; it decides which mail protocols the account may
/// use. Persisted as its integer value.
/// </summary>
public enum PrincipalType
{
    /// <summary>A person's mailbox account.</summary>
    User = 0,

    /// <summary>A distribution (mailing) list.</summary>
    DistributionList = 1,

    /// <summary>A mailbox several users work in.</summary>
    SharedMailbox = 2,

    /// <summary>A bookable room.</summary>
    Room = 3,

    /// <summary>Bookable equipment.</summary>
    Equipment = 4,

    /// <summary>An API key credential.</summary>
    ApiKey = 5,

    /// <summary>A mail-enabled public folder.</summary>
    PublicFolder = 6,
}
