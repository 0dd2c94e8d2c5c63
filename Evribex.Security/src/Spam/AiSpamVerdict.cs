/*
 * Three-way AI spam classification result: legitimate mail, spam or phishing.
 */
namespace Evribex.Security.Spam;

public enum AiSpamVerdict
{
    Ham,
    Spam,
    Phishing
}
