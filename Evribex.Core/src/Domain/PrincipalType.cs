namespace Evribex.Core.Domain;

/// <summary>
/// Kind of account a <see cref="Principal"/> is; it decides which mail protocols the account may
/// use. Persisted as its integer value.
/// </summary>
public enum PrincipalType
{
    /// <summary>A person's mailbox account.</summary>
    User = 0,

    /// <summary>A distribution (mailing) list or group.</summary>
    DistributionList = 1,

    /// <summary>A mailbox several users work in.</summary>
    SharedMailbox = 2,

    /// <summary>A bookable room (location).</summary>
    Room = 3,

    /// <summary>Bookable equipment.</summary>
    Equipment = 4,

    /// <summary>An API key or client credential.</summary>
    ApiKey = 5,

    /// <summary>A (mail-enabled) public folder store.</summary>
    PublicFolder = 6,

    /// <summary>An online archive mailbox.</summary>
    Archive = 7,

    /// <summary>A technical account of a service.</summary>
    Service = 8,

    /// <summary>The server itself (never a sign-in).</summary>
    System = 9,

    /// <summary>An external mail contact.</summary>
    Contact = 10,

    /// <summary>An alias address held as its own principal.</summary>
    Alias = 11,

    /// <summary>A domain-wide sending credential.</summary>
    Domain = 12,
}
