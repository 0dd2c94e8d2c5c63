namespace Evribex.Server.Endpoints;

/// <summary>
/// Body of PUT /policy/domains/{domain}: the row replaces the domain's whole entry, and a field
/// left null falls back to the global setting.
/// </summary>
public sealed record MailCryptoDomainPolicyDto(bool? AllowSmime = null, bool? AllowPgp = null,
    bool? RequireSignature = null, bool? PublishWkd = null);

/// <summary>Body of POST /trusted-roots: a PEM bundle or one Base64 DER certificate.</summary>
public sealed record MailCryptoTrustedRootDto(string? Pem = null);
