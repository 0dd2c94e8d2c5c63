/*
 * Builds the admin API's view of a mail domain. It combines the stored domain settings with DNS
 * records derived for DKIM, BIMI, SPF, MTA-STS, TLS-RPT and DANE, and returns them in one
 * anonymous object. The caller computes the MTA-STS policies, the DANE values and the active
 * certificate up front, while ToDto derives the DKIM and BIMI records itself. Small helpers test
 * alias links, outbound-stat scope keys and whether a security rule concerns a user. The file also
 * declares the request record for AI rule tests.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Evribex.Core.Domain;
using Evribex.Security.EmailAuth;
using Evribex.Security.Tls;
using Evribex.Security.Transport;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;
using Evribex.Storage;
using Evribex.Storage.Indexing;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// The caller must put d.Id in stsByDomain, or the indexer below throws KeyNotFoundException.
    /// activeCert must be non-null because its Subject, Issuer and NotAfter are read.
    /// </summary>
    private static object ToDto(
        MailDomain d,
        string serverHost,
        Dictionary<Guid, MtaStsResolvedPolicy> stsByDomain,
        IdentitySourceService? identitySources,
        DynamicSniCertificateSelector sniSelector,
        string? daneTlsaDnsName,
        string? daneTlsaDnsValue,
        string? daneSpkiSha256Hex,
        X509Certificate2 activeCert,
        bool daneCertIsTrustedCa)
    {
        // The boolean result is ignored. The out values are passed through as DkimDnsSelector and
        // DkimDnsTxt whether or not the build succeeded.
        DkimSignerService.TryBuildDnsTxtRecord(
            d,
            out var dkimSelectorOut,
            out var dkimPublicTxtOut);
        // DkimHasRsa and DkimHasEd25519 are derived only from whether these TXT outputs are empty.
        DkimSignerService.TryBuildDualDnsTxtRecords(
            d,
            out var dkimRsaSelectorOut,
            out var dkimRsaTxtOut,
            out var dkimEd25519SelectorOut,
            out var dkimEd25519TxtOut);
        var dkimSigningMode = DkimSignerService.NormalizeSigningMode(
            d.DkimSigningMode,
            d.DkimAlgorithm);
        var dkimHasRsa = !string.IsNullOrEmpty(dkimRsaTxtOut);
        var dkimHasEd25519 = !string.IsNullOrEmpty(dkimEd25519TxtOut);
        // A domain counts as configured even when no TXT record could be built, as long as a
        // private key PEM is stored.
        var dkimConfigured = dkimHasRsa
            || dkimHasEd25519
            || !string.IsNullOrEmpty(d.DkimPrivateKeyPem);

        // The fallback selector is "s" followed by the current UTC year, so the value shown for an
        // unset selector changes when the year changes.
        var dkimRsaSelectorOutResolved = DkimSignerService.NormalizeSelector(
            d.DkimRsaSelector,
            $"s{DateTime.UtcNow.Year}");
        var dkimEd25519SelectorOutResolved = DkimSignerService.NormalizeSelector(
            d.DkimEd25519Selector,
            $"ed{DateTime.UtcNow.Year}");

        // These hosted paths are always computed, even when nothing is hosted, because they are
        // returned as BimiHostedLogoUrl and BimiHostedAuthorityUrl.
        var bimiLogoUrl = $"https://{serverHost}/.well-known/bimi/{d.Name}/logo.svg";
        var bimiVmcUrl = $"https://{serverHost}/.well-known/bimi/{d.Name}/vmc.pem";
        // The order of precedence is the explicit URL, then the hosted URL if a hosted SVG is
        // stored, then empty. For example, a blank BimiLogoUrl with a stored SVG resolves to the
        // hosted logo path.
        var bimiLogoUrlOut = !string.IsNullOrWhiteSpace(d.BimiLogoUrl)
            ? d.BimiLogoUrl
            : !string.IsNullOrWhiteSpace(d.BimiHostedSvg) ? bimiLogoUrl : string.Empty;
        var bimiAuthorityUrlOut = !string.IsNullOrWhiteSpace(d.BimiAuthorityUrl)
            ? d.BimiAuthorityUrl
            : !string.IsNullOrWhiteSpace(d.BimiHostedVmcPem) ? bimiVmcUrl : string.Empty;
        var bimiSelectorOut = BimiRecordHelper.NormalizeSelector(d.BimiSelector);
        // When no logo URL was resolved, the hosted logo path is still used here, so the TXT value
        // always carries a logo URL even though BimiLogoUrl is returned empty.
        var (bimiRecordNameOut, bimiRecordValueOut) = BimiRecordHelper.BuildDnsTxtRecord(
            d.Name,
            bimiSelectorOut,
            string.IsNullOrEmpty(bimiLogoUrlOut) ? bimiLogoUrl : bimiLogoUrlOut,
            bimiAuthorityUrlOut);

        // The same host name is also used to check whether the SNI selector holds an explicit
        // certificate for it.
        var stsDnsName = "mta-sts." + d.Name;
        var stsPolicy = stsByDomain[d.Id];
        var (tlsRptName, tlsRptValue) = MtaStsAndDaneValidator.BuildTlsRptDnsTxtRecord(
            d.Name,
            d.PostmasterAddress);

        return new
        {
            d.Id,
            d.TenantId,
            d.Name,
            NetBiosName = identitySources?.GetDomainPolicy(d.Id).NetBiosName ?? string.Empty,
            ShortName = identitySources?.GetEffectiveDomainShortName(d)
                ?? IdentitySourceService.DeriveDefaultDomainShortName(d.Name),
            d.PrimaryDomainId,
            d.IsActive,
            d.PostmasterAddress,
            d.CatchAllPrincipalId,
            d.UsePlusAddressing,
            PlusAddressingChar = d.PlusAddressingChar.ToString(),
            d.MaxMessageSizeBytes,
            d.QuotaBytes,
            d.MaxAccounts,
            d.OutboundDailyLimit,
            d.OutboundHourlyLimit,
            d.IsBulkExempt,
            d.DkimSelector,
            d.DkimAlgorithm,
            DkimSigningMode = dkimSigningMode,
            DkimActive = true,
            DkimConfigured = dkimConfigured,
            DkimDnsSelector = dkimSelectorOut,
            DkimDnsTxt = dkimPublicTxtOut,
            DkimHasRsa = dkimHasRsa,
            DkimRsaSelector = dkimRsaSelectorOutResolved,
            DkimRsaDnsSelector = dkimRsaSelectorOut,
            DkimRsaDnsTxt = dkimRsaTxtOut,
            DkimHasEd25519 = dkimHasEd25519,
            DkimEd25519Selector = dkimEd25519SelectorOutResolved,
            DkimEd25519DnsSelector = dkimEd25519SelectorOut,
            DkimEd25519DnsTxt = dkimEd25519TxtOut,
            BimiEnabled = d.BimiEnabled,
            BimiSelector = bimiSelectorOut,
            BimiLogoUrl = bimiLogoUrlOut,
            BimiAuthorityUrl = bimiAuthorityUrlOut,
            BimiHostedSvgPresent = !string.IsNullOrWhiteSpace(d.BimiHostedSvg),
            BimiHostedVmcPresent = !string.IsNullOrWhiteSpace(d.BimiHostedVmcPem),
            BimiHostedSvg = d.BimiHostedSvg,
            BimiHostedVmcPem = d.BimiHostedVmcPem,
            BimiHostedLogoUrl = bimiLogoUrl,
            BimiHostedAuthorityUrl = bimiVmcUrl,
            BimiDnsName = bimiRecordNameOut,
            BimiDnsTxt = bimiRecordValueOut,
            DeliveryHost = serverHost,
            TlsHost = serverHost,
            SpfDnsTxt = "v=spf1 a -all",
            MtaStsDnsName = stsDnsName,
            MtaStsWellKnownUrl = $"https://{stsDnsName}/.well-known/mta-sts.txt",
            MtaStsMtaStsInHostedCert = sniSelector.HasExplicitCertificateForHost(stsDnsName),
            MtaStsDnsTxtName = stsPolicy.DnsTxtName,
            MtaStsDnsTxtValue = stsPolicy.DnsTxtValue,
            MtaStsPolicyText = stsPolicy.PolicyText,
            MtaStsMode = stsPolicy.Mode,
            MtaStsMaxAgeSeconds = stsPolicy.MaxAgeSeconds,
            MtaStsMxHosts = d.MtaStsMxHosts,
            MtaStsMxList = stsPolicy.MxPatterns,
            MtaStsAutoMx = stsPolicy.IsAutomatic,
            MtaStsDnsMxHosts = stsPolicy.DnsMxHosts,
            TlsRptDnsName = tlsRptName,
            TlsRptDnsValue = tlsRptValue,
            DaneTlsaDnsName = daneTlsaDnsName,
            DaneTlsaDnsValue = daneTlsaDnsValue,
            DaneSpkiSha256Hex = daneSpkiSha256Hex,
            DaneCertSubject = activeCert.Subject,
            DaneCertIssuer = activeCert.Issuer,
            DaneCertNotAfterUtc = activeCert.NotAfter.ToUniversalTime(),
            DaneCertIsTrustedCa = daneCertIsTrustedCa,
            d.RetentionLockMode,
            d.RetentionDays,
            d.CreatedAtUtc,
        };
    }

    /// <summary>
    /// This is true only for a different domain whose PrimaryDomainId points at existing, so a
    /// domain that names itself as primary is not its own alias.
    /// </summary>
    private static bool IsAliasOf(MailDomain d, MailDomain existing)
        => d.Id != existing.Id && d.PrimaryDomainId == existing.Id;

    /// <summary>
    /// The check runs with the flag set to true and with no cancellation token, so callers cannot
    /// cancel it.
    /// </summary>
    private static Task<S3BucketCheckResult> RunBucketCheckAsync(S3BucketGuardService guard)
        => guard.CheckAsync(true, CancellationToken.None);

    /// <summary>
    /// The key compared is "user:" plus the id in "N" format (32 hex digits, no hyphens), matched
    /// case-insensitively.
    /// </summary>
    private static bool IsUserStat(OutboundDailyStat s, Principal u)
        => s.ScopeKey.Equals($"user:{u.Id:N}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike IsUserStat, this comparison is exact and case-sensitive.
    /// </summary>
    private static bool HasScopeKey(OutboundDailyStat s, string userKey)
        => s.ScopeKey == userKey;

    private static bool IsRuleForUser(SecurityRule r, Principal u, HashSet<string> failedIps)
        => (r.Comment ?? string.Empty).Contains(u.Name, StringComparison.OrdinalIgnoreCase)
            || failedIps.Any(ip => (r.CidrNetwork ?? string.Empty).StartsWith(ip, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Every parameter defaults to null, so a request body can leave out any field.
/// </summary>
public sealed record AiRuleTestRequestDto(
    Guid? MessageId = null,
    string? Question = null,
    IReadOnlyList<string>? Categories = null,
    string? Expected = null,
    int? Confidence = null,
    string? From = null,
    string? Subject = null,
    string? Body = null,
    IReadOnlyList<string>? AttachmentNames = null);
