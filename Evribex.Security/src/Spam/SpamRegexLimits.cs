/*
 * Shared regex match timeout, in milliseconds, for spam rule evaluation.
 */
namespace Evribex.Security.Spam;

internal static class SpamRegexLimits
{
    public const int MatchTimeoutMs = 500;
}
