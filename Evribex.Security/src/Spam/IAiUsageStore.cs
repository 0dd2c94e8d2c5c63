/*
 * Loads and saves the local AI usage snapshot and reads peers' usage for a given UTC day.
 */
namespace Evribex.Security.Spam;

public interface IAiUsageStore
{
    AiUsageSnapshot Load();

    void Save(AiUsageSnapshot local);

    AiUsageSnapshot Peers(string dayUtc);
}
