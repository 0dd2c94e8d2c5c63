using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Evribex.Storage;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Evribex.Server.Services.BackupMx;

/// <summary>Server-generated backup-MX operator material: the Exchange Online PowerShell setup
/// script and its Microsoft 365 connector, enhanced-filtering and ARC trusted-sealer commands.</summary>
public sealed record BackupMxPowerShellSetupDto(
    string DomainName,
    string Mode,
    string ConnectorName,
    string TlsCertificateName,
    string? ServerPublicIp,
    bool PublicIpDetected,
    string ArcTrustedSealerDomain,
    IReadOnlyList<string> MinimumGraphPermissions,
    string? EntraAdminConsentUrl,
    string InboundConnectorCommand,
    string EnhancedFilteringCommand,
    string ArcTrustedSealerCommand,
    string FullScript);

/// <summary>
/// Sha256Hex is the hex SHA-256 of Content, letting administrators check a downloaded report
/// against the value shown.
/// </summary>
public sealed record BackupMxGeneratedReport(string Content, string ContentType, string FileName, string Sha256Hex);
