/*
 * Exposes the current ACME options through a single property.
 */
namespace Evribex.Security.Tls;

public interface IAcmeSettingsSource
{
    AcmeOptions Current { get; }
}
