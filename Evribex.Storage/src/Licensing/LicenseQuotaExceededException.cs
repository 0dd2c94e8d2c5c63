namespace Evribex.Storage.Licensing;

/// <summary>
/// Raised when a write would take the deployment past the ceiling of its licence.
/// </summary>
public sealed class LicenseQuotaExceededException(string message) : InvalidOperationException(message)
{
}
