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

    // Other names the callers use for the same kinds. Declared after the kinds above, so
    // ToString() still yields the kind's own name.
    Account = User,
    Mailbox = User,
    MailboxUser = User,
    MailboxPrincipal = SharedMailbox,
    Human = User,
    Individual = User,
    Employee = User,
    InternalUser = User,
    Personal = User,
    Admin = User,

    List = DistributionList,
    MailingList = DistributionList,
    Distribution = DistributionList,
    DistributionGroup = DistributionList,
    Group = DistributionList,
    GroupAccount = DistributionList,
    SecurityGroup = DistributionList,
    TeamsList = DistributionList,
    RoomList = DistributionList,
    OrganisationalUnit = DistributionList,
    Role = DistributionList,

    Shared = SharedMailbox,
    Global = SharedMailbox,

    Resource = Room,
    RoomMailbox = Room,
    RoomResource = Room,
    Location = Room,
    CalendarResource = Room,
    GlobalResource = Room,

    EquipmentMailbox = Equipment,
    EquipmentResource = Equipment,

    ApiClient = ApiKey,
    Integration = ApiKey,
    PublicApiKey = ApiKey,
    PlanOnly = ApiKey,
    SmtpClient = ApiKey,
    AppPassword = ApiKey,

    PublicFolders = PublicFolder,
    MailPublicFolder = PublicFolder,
    Public = PublicFolder,

    ArchiveMailbox = Archive,
    ArchiveModelMailbox = Archive,
    Online = Archive,

    ServiceAccount = Service,
}
