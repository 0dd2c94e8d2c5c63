/*
 * Classifies a participation status as a reply: ACCEPTED, TENTATIVE or DECLINED, in any case.
 */
namespace Evribex.Protocols.Calendar;

public static class CalendarHelpers
{
    public static bool IsAnswer(string partStat)
    {
        return partStat.ToUpperInvariant()
            is "ACCEPTED" or "TENTATIVE" or "DECLINED";
    }
}
