using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>Result of one Kerberos SPNEGO accept step.</summary>
public sealed record KerberosAcceptResult(
    bool Succeeded,
    string? ClientPrincipal = null,
    byte[]? OutputToken = null,
    string? Error = null);
