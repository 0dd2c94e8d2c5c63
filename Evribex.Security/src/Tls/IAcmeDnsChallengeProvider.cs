/*
 * Publishes and later removes the TXT record for an ACME DNS-01 challenge. Cleanup takes the same
 * name and value that were presented.
 */
namespace Evribex.Security.Tls;

public interface IAcmeDnsChallengeProvider
{
    Task PresentTxtRecordAsync(string recordFqdn, string txtValue, CancellationToken cancellationToken = default);

    Task CleanupTxtRecordAsync(string recordFqdn, string txtValue, CancellationToken cancellationToken = default);
}
