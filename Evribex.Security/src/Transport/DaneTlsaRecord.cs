namespace Evribex.Security.Transport;

/// <summary>
/// RFC 6698 TLSA record — a single DANE pin parsed from a <c>_25._tcp.example.com</c> DNSSEC
/// RRset.
/// </summary>
public sealed record DaneTlsaRecord(
    byte CertificateUsage,
    byte Selector,
    byte MatchingType,
    byte[] AssociationData);
