/*
 * Request shapes for certificate administration, either ordering through ACME or uploading PEM
 * material.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Evribex.Security.Auth;
using Evribex.Security.Tls;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Challenge is null when the caller omits it.
/// </summary>
public sealed record AcmeOrderRequestDto(IReadOnlyList<string> Domains, AcmeChallengeKind? Challenge = null);

public sealed record UploadPemCertDto(string DomainName, string CertPemChain, string PrivateKeyPem);
