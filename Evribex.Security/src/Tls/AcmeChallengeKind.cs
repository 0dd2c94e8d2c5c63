/*
 * ACME challenge types a certificate order can use: HTTP-01, TLS-ALPN-01 and DNS-01.
 */
namespace Evribex.Security.Tls;

public enum AcmeChallengeKind
{
    Http01,
    TlsAlpn01,
    Dns01
}
