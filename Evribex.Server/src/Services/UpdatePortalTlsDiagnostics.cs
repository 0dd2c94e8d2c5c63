using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Evribex.Server.Services;

/// <summary>
/// Records TLS certificate-validation failures seen while connecting to the update portal,
/// so the UI can show the admin the cause (hostname mismatch, untrusted chain, ...).
/// </summary>
public sealed class UpdatePortalTlsDiagnostics
{
    /// <summary>
    /// Volatile so a reader on another thread sees the latest write from the validation callback
    /// without a lock. The last failure wins.
    /// </summary>
    private volatile string? _lastFailure;

    /// <summary>Human-readable description of the most recent TLS failure, or null when none.</summary>
    public string? LastFailure => _lastFailure;

    /// <summary>Clears the recorded failure.</summary>
    public void Clear() => _lastFailure = null;

    /// <summary>
    /// Certificate validation callback. Returns true when there are no policy errors; otherwise
    /// records a description of the failure and returns false.
    /// </summary>
    public bool Validate(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        // Only failures write here. A later successful handshake leaves the old failure in place
        // until Clear is called.
        _lastFailure = Describe(certificate, chain, errors);
        return false;
    }

    /// <summary>Builds the diagnostic line, naming the certificate's real hosts where available.</summary>
    internal static string Describe(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // The flags enum prints all set flags, for example "RemoteCertificateNameMismatch,
        // RemoteCertificateChainErrors".
        var builder = new StringBuilder(errors.ToString());
        if (certificate is not null)
        {
            using var cert = new X509Certificate2(certificate);
            // Caps the list at eight DNS names so the message stays bounded.
            var san = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>()
                .SelectMany(e => e.EnumerateDnsNames())
                .Take(8).ToArray();
            builder.Append("; Zertifikat: ").Append(cert.Subject);
            if (san.Length > 0)
            {
                builder.Append(" (SAN: ").Append(string.Join(", ", san)).Append(')');
            }
            // NotAfter is in local time. Converting to UTC keeps the printed date independent of
            // the server's time zone.
            builder.Append(", Aussteller: ").Append(cert.Issuer)
                .Append(", gültig bis ").Append(cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd"));
        }
        else
        {
            builder.Append("; kein Zertifikat präsentiert");
        }

        // Distinct collapses repeated status values into one entry.
        if (chain is not null && chain.ChainStatus.Length > 0)
        {
            builder.Append("; Kette: ")
                .Append(string.Join(", ", chain.ChainStatus.Select(c => c.Status.ToString()).Distinct()));
        }

        return builder.ToString();
    }
}
