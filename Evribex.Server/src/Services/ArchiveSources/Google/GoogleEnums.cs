/*
 * Error categories and user-selection modes for the Google archive source.
 */
namespace Evribex.Server.Services.ArchiveSources.Google;

public enum GoogleErrorKind
{
    Configuration,
    Auth,
    RateLimited,
    DailyLimit,
    NotFound,
    Transient,
    Failed,
}

public enum GoogleUserFilterMode
{
    All,
    OrgUnit,
    Group,
    List,
}
