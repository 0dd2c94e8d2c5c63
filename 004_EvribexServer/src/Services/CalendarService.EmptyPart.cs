namespace Evribex.Server.Services;

public sealed partial class CalendarService
{
}
