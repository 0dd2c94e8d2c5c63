/*
 * Maps presence status text onto five canonical values after trimming and lowercasing, and accepts
 * several aliases for some of them.
 */
namespace Evribex.Server.Services;

public static class ChatPresenceStatuses
{
    public const string Available = "available";
    public const string Busy = "busy";
    public const string DoNotDisturb = "dnd";
    public const string Away = "away";
    public const string Offline = "offline";

    /// <summary>
    /// Returns false with an empty normalized value for null, empty or unrecognised input, so
    /// callers must check the result before using the out value. Example: "Online" gives
    /// "available", and "DoNotDisturb" gives "dnd".
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case Available:
            case "online":
                normalized = Available;
                return true;
            case Busy:
                normalized = Busy;
                return true;
            case DoNotDisturb:
            case "do_not_disturb":
            case "donotdisturb":
                normalized = DoNotDisturb;
                return true;
            case Away:
            case "brb":
                normalized = Away;
                return true;
            // "invisible" and "appear_offline" collapse into "offline", so once normalized they
            // can no longer be told apart from a real offline status.
            case "invisible":
            case "appear_offline":
            case Offline:
                normalized = Offline;
                return true;
            default:
                normalized = string.Empty;
                return false;
        }
    }
}
