/*
 * Async protection and reversal of secret strings for the spam subsystem.
 */
namespace Evribex.Security.Spam;

public interface ISpamSecretProtector
{
    Task<string> ProtectAsync(string plaintext, CancellationToken ct = default);

    Task<string> UnprotectAsync(string protectedValue, CancellationToken ct = default);
}
