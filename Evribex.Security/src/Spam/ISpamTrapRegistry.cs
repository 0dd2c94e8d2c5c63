/*
 * Answers whether a given address is registered as a spam trap.
 */
namespace Evribex.Security.Spam;

public interface ISpamTrapRegistry
{
    bool IsTrapAddress(string address);
}
