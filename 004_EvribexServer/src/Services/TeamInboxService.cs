namespace Evribex.Server.Services;

public sealed class TeamInboxService
{
}
