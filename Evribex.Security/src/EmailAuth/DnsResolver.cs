using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;

namespace Evribex.Security.EmailAuth;

/// <summary>Status of a DNS TXT query handed to the DKIM/ARC verifiers.</summary>
public enum DnsQueryStatus
{
    NoError,
    NameError
}

/// <summary>TXT answer of a DNS query: the status and the record strings (one per record).</summary>
public sealed class DnsTxtResponse
{
    public DnsTxtResponse(DnsQueryStatus status)
    {
        Status = status;
        Records = Array.Empty<string>();
    }

    public DnsTxtResponse(IReadOnlyList<string> records)
    {
        Status = DnsQueryStatus.NoError;
        Records = records;
    }

    public DnsQueryStatus Status { get; }

    public IReadOnlyList<string> Records { get; }
}

/// <summary>
/// TXT resolver for MimeKit's DKIM and ARC verifiers: it locates the public key of a signature
/// from the selector._domainkey record of the signing domain.
/// </summary>
public interface IDnsResolver : IDkimPublicKeyLocator
{
    DnsTxtResponse QueryTxt(string domain, CancellationToken cancellationToken = default);

    Task<DnsTxtResponse> QueryTxtAsync(string domain, CancellationToken cancellationToken = default);

    AsymmetricKeyParameter IDkimPublicKeyLocator.LocatePublicKey(string methods, string domain, string selector, CancellationToken cancellationToken)
        => ToPublicKey(methods, QueryTxt(selector + "._domainkey." + domain, cancellationToken), domain, selector);

    async Task<AsymmetricKeyParameter> IDkimPublicKeyLocator.LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken cancellationToken)
        => ToPublicKey(methods, await QueryTxtAsync(selector + "._domainkey." + domain, cancellationToken).ConfigureAwait(false), domain, selector);

    private static AsymmetricKeyParameter ToPublicKey(string methods, DnsTxtResponse response, string domain, string selector)
    {
        // Only the dns/txt query method exists (RFC 6376 §3.5 q=).
        if (!string.IsNullOrEmpty(methods) &&
            !methods.Split(':').Any(m => m.Trim().Equals("dns/txt", StringComparison.OrdinalIgnoreCase)))
            throw new NotSupportedException($"DKIM query method '{methods}' is not supported.");

        var record = response.Records.FirstOrDefault(r => r.Contains("p=", StringComparison.Ordinal));
        if (response.Status != DnsQueryStatus.NoError || record == null)
            throw new KeyNotFoundException($"No DKIM key record at {selector}._domainkey.{domain}.");
        return DkimSignerService.ParseDkimTxtPublicKey(record);
    }
}
