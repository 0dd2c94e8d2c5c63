/*
 * Produces the text a protected mail domain needs for setup and audit: an Exchange Online
 * PowerShell script, an Entra admin-consent link, and a German or English compliance report in
 * Markdown or HTML. BuildPowerShellSetup normalizes the domain, certificate, IP and sealer values
 * and passes each one placed inside script quotes through EscapePsSingleQuoted. It then builds the
 * connector, Enhanced Filtering and ARC blocks in separate builders and joins them, plus a journal
 * rule in continuity mode, into one script, and gets the consent link from BuildAdminConsentUrl.
 * GenerateNis2Report computes recipient counts and 72-hour sums once, hashes a canonical key=value
 * string, and passes the same figures to BuildMarkdownReport or BuildHtmlReport. No method writes
 * to a field, so calls keep no state between them.
 */
namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Slice v1.6 Anchor 2: fully customized, name-safe PowerShell templates, EOP skip-listing,
/// ARC sealer, Admin-consent URL, and NIS2 audit-report builders.
/// </summary>
public static class BackupMxSetupTemplates
{
    /// <summary>
    /// Read-only Graph permission set returned as MinimumGraphPermissions for every mode except
    /// continuity, including unrecognized mode strings. The continuity list below repeats these
    /// three entries and adds only Mail.ReadWrite, so a permission added here must also be added
    /// there to keep it a superset.
    /// </summary>
    public static readonly IReadOnlyList<string> StageAMinimumGraphPermissions =
    [
        "User.Read.All",
        "GroupMember.Read.All",
        "Domain.Read.All"
    ];

    /// <summary>
    /// Permission set used only when the domain's Mode equals "continuity", ignoring case.
    /// BuildPowerShellSetup hands out this static instance itself rather than a copy, so every DTO
    /// built in continuity mode refers to the same list object.
    /// </summary>
    public static readonly IReadOnlyList<string> StageBContinuityGraphPermissions =
    [
        "User.Read.All",
        "GroupMember.Read.All",
        "Domain.Read.All",
        "Mail.ReadWrite"
    ];

    /// <summary>
    /// Takes the stored domain plus three caller-supplied strings that may be null or blank, and
    /// returns both the separate command blocks and the assembled script. Only domain.DomainName is
    /// dereferenced without a null check, so a null name throws NullReferenceException at the Trim
    /// call. Blank certificate, IP or sealer inputs are replaced by placeholders or fallbacks
    /// rather than rejected, and the DTO records whether the IP was real.
    /// </summary>
    public static BackupMxPowerShellSetupDto BuildPowerShellSetup(
        Evribex.Storage.BackupMx.BackupMxDomain domain,
        string tlsCertificateName,
        string observedPublicIp,
        string arcSealerDomain)
    {
        // The trimmed, lowercased name feeds the connector name, the journal rule name, the script
        // header and the returned DomainName. Example: " Example.COM " and "example.com" both give
        // "example.com", so a second run finds the same connector name and takes the update branch
        // instead of creating a second connector.
        var domainName = domain.DomainName.Trim().ToLowerInvariant();
        // The connector name contains the domain, so each domain maps to its own connector, and
        // the Get, Set and New calls in the script all key on this exact string. Changing the
        // format would make a re-run create a new connector beside the old one.
        var connectorName = $"evribex Backup-MX ({domainName})";

        // An address is used only if it parses and is not loopback. Otherwise the script gets a
        // visible placeholder, and IpWasAutoDetected reports false so the caller can ask for the
        // real address.
        var hasValidIp = !string.IsNullOrWhiteSpace(observedPublicIp) &&
                          System.Net.IPAddress.TryParse(observedPublicIp.Trim(), out var parsedIp) &&
                          !System.Net.IPAddress.IsLoopback(parsedIp);

        // The null-forgiving operator only silences the compiler, because hasValidIp is true only
        // when the string is non-blank. IPAddress.TryParse accepts IPv6 text as well, so a
        // non-loopback IPv6 address is also written through. The trimmed input string is used
        // rather than the parsed address, so the script contains the text exactly as given.
        var effectiveIp = hasValidIp ? observedPublicIp!.Trim() : "<YOUR_EVRIBEX_PUBLIC_IPV4>";
        // A trailing dot is stripped so that a fully qualified "host." matches the certificate
        // name. When no name is given, a placeholder host is written into the script.
        var effectiveCert = string.IsNullOrWhiteSpace(tlsCertificateName)
            ? "mail.example.com" : tlsCertificateName.Trim().TrimEnd('.');
        // With no ARC sealer domain given, the TLS certificate host is used as the sealer.
        var effectiveArc = string.IsNullOrWhiteSpace(arcSealerDomain)
            ? effectiveCert : arcSealerDomain.Trim().TrimEnd('.');

        // Every value interpolated inside single quotes in the generated script is escaped once
        // here and reused. The domain is escaped too, because it appears in the script's header
        // and success message. The DTO returned at the end carries the unescaped values, so only
        // FullScript and the command blocks contain the doubled quotes.
        var escapedConnectorPs = EscapePsSingleQuoted(connectorName);
        var escapedCertificatePs = EscapePsSingleQuoted(effectiveCert);
        var escapedIpPs = EscapePsSingleQuoted(effectiveIp);
        var escapedArcPs = EscapePsSingleQuoted(effectiveArc);
        var escapedDomainPs = EscapePsSingleQuoted(domainName);

        // In gateway mode the connector also pins the sender domains to the source IP, so mail for
        // the domain is accepted only from this relay's address. The other modes pin to the
        // certificate alone.
        var isGatewayMode = string.Equals(domain.Mode, "gateway_first_mx",
            StringComparison.OrdinalIgnoreCase);

        var connectorSb = new System.Text.StringBuilder();
        // The three script variables are assigned once and then used by both branches of the
        // if/else below. A value is changed in one place only, and the create and update paths
        // cannot drift apart.
        connectorSb.AppendLine($"$connectorName = '{escapedConnectorPs}'");
        connectorSb.AppendLine($"$evribexIp = '{escapedIpPs}'");
        connectorSb.AppendLine($"$evribexTlsHost = '{escapedCertificatePs}'");
        // The script is idempotent: an existing connector of the same name is updated rather than
        // created again, so it can be re-run without failing on a duplicate name.
        connectorSb.AppendLine("if (Get-InboundConnector -Identity $connectorName -ErrorAction SilentlyContinue) {");
        // The update branch passes the same settings as the create branch except -ConnectorType,
        // which only New-InboundConnector receives. Any new parameter added to one branch has to
        // be added to the other, or a re-run would leave an existing connector configured
        // differently from a fresh one.
        connectorSb.AppendLine("    Set-InboundConnector -Identity $connectorName `");
        // Sender domains are left open with '*'. The restriction comes from the TLS certificate
        // name, which is always required, and in gateway mode also from the source IP flag below.
        connectorSb.AppendLine("        -SenderDomains '*' `");
        connectorSb.AppendLine("        -SenderIPAddresses $evribexIp `");
        connectorSb.AppendLine("        -RequireTls $true `");
        connectorSb.AppendLine("        -RestrictDomainsToCertificate $true `");
        connectorSb.AppendLine("        -TlsSenderCertificateName $evribexTlsHost `");
        // The interpolation writes the literal PowerShell token $true or $false. Example: Mode
        // "Gateway_First_MX" matches under OrdinalIgnoreCase and yields $true, while "backup" or
        // any unknown mode yields $false.
        connectorSb.AppendLine($"        -RestrictDomainsToIPAddresses {(isGatewayMode ? "$true" : "$false")} `");
        connectorSb.AppendLine("        -Enabled $true");
        connectorSb.AppendLine("} else {");
        connectorSb.AppendLine("    New-InboundConnector -Name $connectorName `");
        connectorSb.AppendLine("        -ConnectorType Partner `");
        connectorSb.AppendLine("        -SenderDomains '*' `");
        connectorSb.AppendLine("        -SenderIPAddresses $evribexIp `");
        connectorSb.AppendLine("        -RequireTls $true `");
        connectorSb.AppendLine("        -RestrictDomainsToCertificate $true `");
        connectorSb.AppendLine("        -TlsSenderCertificateName $evribexTlsHost `");
        connectorSb.AppendLine($"        -RestrictDomainsToIPAddresses {(isGatewayMode ? "$true" : "$false")} `");
        connectorSb.AppendLine("        -Enabled $true");
        connectorSb.AppendLine("}");

        // This block names the connector with the escaped literal rather than the $connectorName
        // variable, because it is also returned alone as EnhancedFilteringCommand. Run on its own,
        // it has no variable defined. It also needs a connector of that name to exist already.
        var eopSb = new System.Text.StringBuilder();
        eopSb.AppendLine($"Set-InboundConnector -Identity '{escapedConnectorPs}' `");
        // Skip listing tells Enhanced Filtering to skip the relay's IP as the last hop, so that
        // SPF and IP reputation are judged on the sender before it.
        eopSb.AppendLine("    -EFType SingleIP `");
        eopSb.AppendLine("    -EFSkipLastIP $true `");
        // The same escaped IP as the connector block is used. When no valid address was observed,
        // the placeholder text is written here too and has to be replaced before the command can
        // work.
        eopSb.AppendLine($"    -EFSkipIPs '{escapedIpPs}'");

        // The ARC block assigns its own $sealer variable so that ArcTrustedSealerCommand can run
        // without the rest of the script.
        var arcSb = new System.Text.StringBuilder();
        arcSb.AppendLine($"$sealer = '{escapedArcPs}'");
        // When no sealers are configured yet, the Where-Object filter below drops the empty or
        // null result, and the merged list holds only the new sealer.
        arcSb.AppendLine("$currentArc = (Get-ArcConfig).ArcTrustedSealers");
        // Existing trusted sealers are kept and deduplicated, and empty entries are dropped, so
        // running the script again neither wipes other sealers nor adds this one twice.
        arcSb.AppendLine("$mergedArc = @($currentArc | Where-Object { $_ }) + @($sealer) | Select-Object -Unique");
        // Select-Object -Unique keeps the first occurrence of each entry in pipeline order before
        // the values are joined with commas. Example: existing entries a.example and b.example
        // with sealer b.example give "a.example,b.example".
        arcSb.AppendLine("Set-ArcConfig -Identity Default -ArcTrustedSealers ($mergedArc -join ',')");

        // The block order is significant. Step 2 calls Set-InboundConnector on the name step 1
        // creates, so with $ErrorActionPreference set to Stop, reordering them would halt the
        // script on a fresh tenant before the connector exists.
        var scriptSb = new System.Text.StringBuilder();
        scriptSb.AppendLine("# =============================================================================");
        scriptSb.AppendLine($"# evribex Microsoft 365 Failover & Continuity Setup ({escapedDomainPs})");
        scriptSb.AppendLine("# Module: ExchangeOnlineManagement (v3.5+)");
        scriptSb.AppendLine("# Security Controls: S3 (TLS + IP Dual Pinning), S4 (Defender Skip Listing + Trusted ARC)");
        scriptSb.AppendLine("# =============================================================================");
        // 'Stop' turns non-terminating cmdlet errors into terminating ones, so a failed step halts
        // the script instead of reporting success at the end.
        scriptSb.AppendLine("$ErrorActionPreference = 'Stop'");
        scriptSb.AppendLine();
        // The module import and session connect come before any Exchange cmdlet, because every
        // later Get, Set and New call runs against this session.
        scriptSb.AppendLine("Import-Module ExchangeOnlineManagement");
        scriptSb.AppendLine("Connect-ExchangeOnline -ShowBanner:$false");
        scriptSb.AppendLine();
        scriptSb.AppendLine("# 1. Partner Inbound Connector (Dual-pinned to TLS certificate AND source IP - S3)");
        // Appending a StringBuilder copies its current text, so connectorSb still holds the same
        // block afterwards for InboundConnectorCommand. The full script and the standalone command
        // therefore contain identical text.
        scriptSb.Append(connectorSb);
        scriptSb.AppendLine();
        scriptSb.AppendLine("# 2. Microsoft Defender Enhanced Filtering (Skip Listing for accurate original SPF/IP evaluation - S4)");
        scriptSb.Append(eopSb);
        scriptSb.AppendLine();
        scriptSb.AppendLine("# 3. Trusted RFC 8617 ARC Sealer (preserves SPF/DKIM/DMARC across Backup-MX buffering - S4)");
        scriptSb.Append(arcSb);
        scriptSb.AppendLine();

        // Matched ignoring case, like the gateway check. This flag selects both the extra journal
        // step and the larger permission list, so both change together.
        var isContinuityMode = string.Equals(domain.Mode, "continuity",
            StringComparison.OrdinalIgnoreCase);

        if (isContinuityMode)
        {
            // Journal rules exist only in continuity mode, and the rule is created only if none of
            // that name exists. An existing rule is left unchanged even if its address differs.
            var escapedJournalPs = EscapePsSingleQuoted(BackupMxContinuityService.BuildJournalAddress(domain, effectiveCert));
            // The rule name includes the lowercased domain, so each domain has its own rule and
            // the existence check below finds it on a re-run.
            var escapedJournalRulePs = EscapePsSingleQuoted($"evribex Continuity ({domainName})");
            scriptSb.AppendLine("# 4. Stage B (M365 Continuity): Rolling 30-Day Shadow Mailbox Journal Rule");
            scriptSb.AppendLine($"if (-not (Get-JournalRule -Identity '{escapedJournalRulePs}' -ErrorAction SilentlyContinue)) {{");
            scriptSb.AppendLine($"    New-JournalRule -Name '{escapedJournalRulePs}' -JournalEmailAddress '{escapedJournalPs}' -Scope Global -Enabled $true");
            scriptSb.AppendLine("}");
            scriptSb.AppendLine();
        }

        // With the Stop preference set above, this message prints only when every earlier step
        // finished without a terminating error.
        scriptSb.AppendLine($"Write-Host 'evribex Exchange Online setup completed for {escapedDomainPs}.' -ForegroundColor Green");

        // May be null when the domain has no Graph client id. The DTO then carries a null
        // EntraAdminConsentUrl while the script is still produced in full.
        var adminConsentUrl = BuildAdminConsentUrl(domain);
        // Continuity mode also needs Mail.ReadWrite. Every other mode, including unknown values,
        // gets the read-only set.
        var requiredPermissions = isContinuityMode ? StageBContinuityGraphPermissions : StageAMinimumGraphPermissions;

        // The three command blocks are trimmed of their trailing newline, but FullScript keeps its
        // final line break. ServerPublicIp holds either the trimmed input or the placeholder, and
        // PublicIpDetected tells the caller which one it is.
        return new BackupMxPowerShellSetupDto(
            DomainName: domainName,
            Mode: domain.Mode,
            ConnectorName: connectorName,
            TlsCertificateName: effectiveCert,
            ServerPublicIp: effectiveIp,
            PublicIpDetected: hasValidIp,
            ArcTrustedSealerDomain: effectiveArc,
            MinimumGraphPermissions: requiredPermissions,
            EntraAdminConsentUrl: adminConsentUrl,
            InboundConnectorCommand: connectorSb.ToString().TrimEnd(),
            EnhancedFilteringCommand: eopSb.ToString().TrimEnd(),
            ArcTrustedSealerCommand: arcSb.ToString().TrimEnd(),
            FullScript: scriptSb.ToString());
    }

    /// <summary>
    /// Returns null when no Graph client id is set, because no consent link can be built without
    /// one. Cloud names are matched case-insensitively after trimming, and null or unknown names
    /// use the global login host.
    /// </summary>
    public static string? BuildAdminConsentUrl(Evribex.Storage.BackupMx.BackupMxDomain domain)
    {
        // A whitespace-only client id counts as missing, the same as null or empty.
        if (string.IsNullOrWhiteSpace(domain.GraphClientId))
        {
            return null;
        }

        // Null is treated as "global", then the value is trimmed and lowercased before the switch.
        // Example: " GCC_High " becomes "gcc_high" and selects the US government host, while
        // "Global" or an unknown value like "europe" falls to the default.
        var cloud = (domain.M365Cloud ?? "global").Trim().ToLowerInvariant();
        string loginHost;
        switch (cloud)
        {
            // These four labels are aliases that share one login host. A new alias needs a case
            // label here, or it silently falls through to the global host.
            case "gcc_high":
            case "usgov":
            case "dod":
            case "usgovdod":
                loginHost = "https://login.microsoftonline.us";
                break;
            case "china":
                loginHost = "https://login.chinacloudapi.cn";
                break;
            default:
                loginHost = "https://login.microsoftonline.com";
                break;
        }

        // With no tenant id, the multi-tenant "organizations" endpoint lets any work account's
        // admin grant consent. Both the id and the client id are URL-escaped.
        var tenantSegment = string.IsNullOrWhiteSpace(domain.EntraTenantId)
            ? "organizations"
            : Uri.EscapeDataString(domain.EntraTenantId.Trim());

        var redirectUri = $"{loginHost}/{tenantSegment}/adminconsent?client_id={Uri.EscapeDataString(domain.GraphClientId.Trim())}";
        return redirectUri;
    }

    /// <summary>
    /// Returns the rendered content, its MIME type, a file name and Sha256Hex, which is the digest
    /// of the rendered body's UTF-8 bytes. That is a different value from the canonical digest
    /// printed inside the report. Example: the same input rendered as md and as html shows the same
    /// digest in the text but returns two different Sha256Hex values.
    /// </summary>
    public static BackupMxGeneratedReport GenerateNis2Report(
        BackupMxNis2ReportInput input,
        string format = "md",
        string lang = "de")
    {
        // Any language other than "en" gives German, and any format other than "html" gives
        // Markdown. Null values fall back to these same defaults.
        var isEn = string.Equals(lang?.Trim(), "en", StringComparison.OrdinalIgnoreCase);
        // Only the exact word "html", after trimming and ignoring case, selects HTML. Example:
        // "HTML " gives HTML, but "htm" gives Markdown.
        var isHtml = string.Equals(format?.Trim(), "html", StringComparison.OrdinalIgnoreCase);

        var domain = input.Domain;
        // The file name stamp has minute precision in UTC. Example: 14:05:59 UTC on a given day
        // becomes "yyyyMMdd-1405".
        var utcStamp = input.GeneratedAtUtc.ToUniversalTime().ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture);

        // Source is compared with == on strings, which is ordinal and case-sensitive. Example:
        // "Graph_User" matches no bucket and so counts toward nothing below.
        var activeList = input.ActiveRecipients;
        // The same UTC instant is used as the soft-delete cutoff, as generated_at in the canonical
        // hash and as the time shown in the report, so all three agree. The file name stamp above
        // is derived from the same input value.
        var now = input.GeneratedAtUtc.ToUniversalTime();
        // A recipient counts as allowed while SoftDeletedUntilUtc is null or still in the future
        // relative to the report time. Example: a user soft-deleted until tomorrow is still
        // counted today.
        int graphUsers = activeList.Count(r => r.Source == "graph_user" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > now));
        // Each bucket uses the same active rule as graphUsers, so a new source category should
        // copy both the source test and the soft-delete condition, and then be added to
        // totalAllowed.
        int graphShared = activeList.Count(r => r.Source == "graph_shared" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > now));
        int graphGroups = activeList.Count(r => r.Source == "graph_group" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > now));
        int graphContacts = activeList.Count(r => r.Source == "graph_contact" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > now));
        int manualAllow = activeList.Count(r => r.Source == "manual_allow" && (r.SoftDeletedUntilUtc is null || r.SoftDeletedUntilUtc > now));
        // Blocked entries are counted whatever their soft-delete state, and are left out of the
        // VIP count and of totalAllowed.
        int manualBlock = activeList.Count(r => r.Source == "manual_block");
        // The VIP count does not check SoftDeletedUntilUtc or whether the source is known.
        // Example: a VIP whose soft delete ended yesterday, or one with an unrecognized source,
        // still adds one here while being missing from totalAllowed.
        int vipCount = activeList.Count(r => r.IsVip && r.Source != "manual_block");
        // totalAllowed leaves manual_block out, and it also ignores any source not named here, so
        // unknown source values never add to the total.
        int totalAllowed = graphUsers + graphShared + graphGroups + graphContacts + manualAllow;

        // Stats72h is summed as given, with no filtering by time in this method, so the 72-hour
        // window depends on what the caller supplies. Sums are taken as long, and an empty list
        // yields zero in every total.
        var stats = input.Stats72h;
        long sumAccepted = stats.Sum(s => s.AcceptedCount);
        long sumDelivered = stats.Sum(s => s.DeliveredToEop);
        long sumRejectedUnknown = stats.Sum(s => s.RejectedUnknownRcpt);
        long sumRejectedSpamAv = stats.Sum(s => s.RejectedSpamAv);
        long sumDeferred = stats.Sum(s => s.DeferredEopDown);

        // Lines are joined with a bare '\n' and timestamps use the round-trip "O" format in the
        // invariant culture, so the result does not depend on the server's locale or line endings.
        // Null timestamps hash as "unverified" or "none" rather than as empty values.
        var canonicalString = string.Join('\n', new[]
        {
            "evribex-nis2-failover-proof-v1",
            $"domain_id={domain.DomainId:D}",
            $"domain_name={domain.DomainName.ToLowerInvariant()}",
            $"tenant_id={domain.TenantId:D}",
            $"mode={domain.Mode}",
            $"verified_at={domain.VerifiedAtUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "unverified"}",
            $"verification_method={domain.VerificationMethod}",
            $"target_hop={domain.TargetHost}:{domain.TargetPort}",
            $"hold_days={domain.HoldDays}",
            $"drain_rate_per_min={domain.DrainRatePerMin}",
            $"circuit_state={domain.CircuitState}",
            $"recipients_allowed={totalAllowed}",
            $"shared_mailboxes={graphShared}",
            $"last_sync_at={domain.LastSyncAtUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "none"}",
            $"last_self_test_at={domain.LastSelfTestAtUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "none"}",
            $"last_self_test_ok={domain.LastSelfTestOk}",
            $"generated_at={now.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}"
        });
        // This hash covers only the canonical key=value lines, not the rendered report. It stays
        // identical across language and format, and any change to the field list, order, separator
        // or formatting changes every digest issued from then on. The "v1" tag on the first line
        // lets a reader tell which layout was hashed.
        var sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonicalString)));

        // Both branches embed the same canonical digest computed above, so switching format or
        // language does not change that value. Only the returned Sha256Hex differs, because it is
        // taken over the rendered body.
        if (isHtml)
        {
            var htmlBody = BuildHtmlReport(input, isEn, now, graphUsers, graphShared, graphGroups, graphContacts,
                manualAllow, manualBlock, vipCount, totalAllowed, sumAccepted, sumDelivered, sumRejectedUnknown,
                sumRejectedSpamAv, sumDeferred, sha256);
            // Sha256Hex hashes the exact HTML string. Any change to the template, the CSS or the
            // wording changes it, even when the data is the same.
            return new BackupMxGeneratedReport(
                Content: htmlBody,
                ContentType: "text/html; charset=utf-8",
                FileName: $"evribex-nis2-failover-proof-{domain.DomainName}-{utcStamp}.html",
                Sha256Hex: Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(htmlBody))));
        }

        // Markdown is also the fallback for any format value other than html, including null.
        var markdownBody = BuildMarkdownReport(input, isEn, now, graphUsers, graphShared, graphGroups, graphContacts,
            manualAllow, manualBlock, vipCount, totalAllowed, sumAccepted, sumDelivered, sumRejectedUnknown,
            sumRejectedSpamAv, sumDeferred, sha256);

        return new BackupMxGeneratedReport(
            Content: markdownBody,
            ContentType: "text/markdown; charset=utf-8",
            FileName: $"evribex-nis2-failover-proof-{domain.DomainName}-{utcStamp}.md",
            Sha256Hex: Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(markdownBody))));
    }

    /// <summary>
    /// Receives counts and sums already computed by GenerateNis2Report and only formats them. The
    /// English and German branches write the same five sections with the same values, so a field
    /// added to one branch has to be added to the other, and to BuildHtmlReport, to keep the
    /// outputs in step.
    /// </summary>
    private static string BuildMarkdownReport(
        BackupMxNis2ReportInput input,
        bool isEn,
        DateTimeOffset now,
        int graphUsers,
        int graphShared,
        int graphGroups,
        int graphContacts,
        int manualAllow,
        int manualBlock,
        int vipCount,
        int totalAllowed,
        long sumAccepted,
        long sumDelivered,
        long sumRejectedUnknown,
        long sumRejectedSpamAv,
        long sumDeferred,
        string sha256)
    {
        var domain = input.Domain;
        var sb = new System.Text.StringBuilder();

        if (isEn)
        {
            sb.AppendLine($"# NIS2 Business Continuity & Mail Failover Proof: `{domain.DomainName}`");
            sb.AppendLine();
            sb.AppendLine("**Regulatory Basis:** Section 30(2) No. 2 BSIG (Germany) · Art. 21(2)(c) Directive (EU) 2022/2555 (NIS2) · GDPR Art. 32");
            // "now" is already in UTC, and the quoted 'UTC' in the format string is written out
            // literally rather than producing an offset.
            sb.AppendLine($"**Generated (UTC):** {now:yyyy-MM-dd HH:mm:ss 'UTC'} · **System:** evribex {input.ServerVersion} (`{input.ServerHostName}`)");
            sb.AppendLine();
            sb.AppendLine("## 1. Protected Domain & Architecture Posture");
            sb.AppendLine();
            sb.AppendLine("| Parameter | Value |");
            sb.AppendLine("|---|---|");
            // Only TenantName and the self-test summary pass through EscapeMd here. Other values
            // appear inside backticks or are numbers, GUIDs and formatted dates.
            sb.AppendLine($"| Organization / Tenant | {EscapeMd(input.TenantName)} (`{domain.TenantId:D}`) |");
            sb.AppendLine($"| Protected Domain | `{domain.DomainName}` (`{domain.DomainId:D}`) |");
            sb.AppendLine($"| Operating Mode | `{domain.Mode}` ({DescribeMode(domain.Mode, true)}) |");
            sb.AppendLine($"| Domain Ownership Verified | {(domain.VerifiedAtUtc.HasValue ? $"Yes ({domain.VerifiedAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC via `{domain.VerificationMethod}`)" : "Pending")} |");
            sb.AppendLine($"| Target Exchange Online Hop | `{domain.TargetHost}:{domain.TargetPort}` (Cloud: `{domain.M365Cloud}`) |");
            // The hour figure is computed from the day count. Example: HoldDays 5 shows as 5
            // day(s) and 120 hours.
            sb.AppendLine($"| Encrypted Spool Hold Window | `{domain.HoldDays}` day(s) (`{domain.HoldDays * 24}` hours, AES-256-GCM at rest) |");
            sb.AppendLine($"| Smart Recovery Drain Cap | `{domain.DrainRatePerMin}` msgs/min (AIMD slow-start from `20` msgs/min, max `{domain.MaxConcurrentConnections}` TLS sessions) |");
            sb.AppendLine($"| Trusted ARC Sealer Domain | `{input.ArcSealerDomain}` |");
            // The "since" time is printed straight from CircuitChangedAtUtc with the same pattern
            // as the other timestamps.
            sb.AppendLine($"| Live Circuit State | `{domain.CircuitState}` (since `{domain.CircuitChangedAtUtc:yyyy-MM-dd HH:mm:ss} UTC`) |");
            sb.AppendLine();

            sb.AppendLine("## 2. Synchronized Recipient Directory & Shared Mailbox Coverage (S5, S8)");
            sb.AppendLine();
            sb.AppendLine($"- **Total Protected Addresses (O(1) RAM Set):** `{totalAllowed}` (Blocked: `{manualBlock}`, VIP Priority: `{vipCount}`, Plus-Addressing: `{(domain.AllowPlusAddressing ? "enabled" : "disabled")}`)");
            sb.AppendLine($"- **Directory Breakdown:** User Mailboxes: `{graphUsers}` · Shared/Resource Mailboxes (`accountEnabled=false`): `{graphShared}` · Groups: `{graphGroups}` · Contacts: `{graphContacts}` · Manual Allowlist: `{manualAllow}`");
            sb.AppendLine($"- **Last Graph Delta Sync:** {(domain.LastSyncAtUtc.HasValue ? $"{domain.LastSyncAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC (OK: `{domain.LastSyncOk}`, Fail-Safe Freeze: `{domain.SyncFrozen}`)" : "Manual / CSV mode")}");
            sb.AppendLine();

            sb.AppendLine("## 3. End-to-End Failover Self-Test Evidence");
            sb.AppendLine();
            sb.AppendLine($"- **Last Executed Self-Test:** {(domain.LastSelfTestAtUtc.HasValue ? $"{domain.LastSelfTestAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC" : "Not yet executed")}");
            // The verdict checks the timestamp first. With no recorded run it reads PENDING even
            // if LastSelfTestOk is true, and FAILED appears only when a run exists and
            // LastSelfTestOk is false.
            sb.AppendLine($"- **Verification Verdict:** `{(domain.LastSelfTestAtUtc.HasValue ? (domain.LastSelfTestOk ? "PASSED" : "FAILED") : "PENDING")}`");
            // When no summary is stored, a fixed instruction text is shown in its place. It goes
            // through EscapeMd like a stored summary would.
            sb.AppendLine($"- **Technical Diagnostic:** {EscapeMd(domain.LastSelfTestSummary ?? "Run self-test in Admin Cockpit to record live EOP STARTTLS + SAN proof.")}");
            sb.AppendLine();

            sb.AppendLine("## 4. Enforced Technical & Cryptographic Controls");
            sb.AppendLine();
            sb.AppendLine("1. **S1 Zero-Backscatter Guarantee:** Outage spool items never bounce prematurely after 8 retries; DSNs are restricted strictly to SPF/DKIM-aligned authenticated senders.");
            sb.AppendLine("2. **S2 SSRF & Domain Ownership Enforcement:** Mandatory DNS TXT or Entra Graph domain verification; post-DNS socket validation blocks RFC1918, loopback, link-local, CGNAT, and metadata IPs.");
            sb.AppendLine("3. **S3/S7 Mandatory Strict PKIX STARTTLS:** Outbound EOP sessions enforce TLS 1.2/1.3 with exact Subject Alternative Name (SAN) verification and tenant certificate presentation.");
            sb.AppendLine("4. **S4 Original Envelope & RFC 8617 ARC-Seal:** Preserves original `MAIL FROM` (no SRS) with RFC 5321 topmost `Received` header for Microsoft Defender Enhanced Filtering plus cryptographic `ARC-Seal`.");
            sb.AppendLine("5. **S9 GDPR Data Minimization:** Queued transit messages are encrypted at rest with AES-256-GCM (`ServerSecretKeyring` + HKDF) and deleted immediately upon `250 OK` EOP delivery.");
            sb.AppendLine("6. **P1/P4 Anti-Thundering-Herd Recovery:** Nanosecond `FrozenSet` `RCPT TO` rejection protects against botnets; 3-state circuit breaker + AIMD slow-start prevents EOP `421`/`451` overload during recovery.");
            sb.AppendLine();

            sb.AppendLine("## 5. Rolling 72-Hour Continuity Telemetry");
            sb.AppendLine();
            // Unlike the 72-hour sums, the pending and VIP pending figures come from QueueSummary
            // as current values and are not totals over the window.
            sb.AppendLine($"- **Accepted for Protected Delivery:** `{sumAccepted}` · **Delivered to Microsoft 365 EOP:** `{sumDelivered}` · **Currently Pending:** `{input.QueueSummary.PendingCount}` (VIP: `{input.QueueSummary.VipPendingCount}`)");
            sb.AppendLine($"- **Blocked Unknown Recipients (O(1) Edge):** `{sumRejectedUnknown}` · **Blocked Malware/Spam:** `{sumRejectedSpamAv}` · **Deferred During EOP Degradation:** `{sumDeferred}`");
            sb.AppendLine();

            sb.AppendLine("---");
            // This is the canonical digest over the key=value lines, not a hash of this document,
            // so it can be recomputed from stored domain data without the rendered file.
            sb.AppendLine($"**Tamper-Evident SHA-256 Evidence Digest:** `{sha256}`");
        }
        else
        {
            // The German branch has no else-if, so every language value other than "en", including
            // null, ends up here.
            sb.AppendLine($"# NIS2-Prüfbericht zur E-Mail-Ausfallvorsorge (BCM): `{domain.DomainName}`");
            sb.AppendLine();
            sb.AppendLine("**Rechtsgrundlage:** § 30 Abs. 2 Nr. 2 BSIG (Aufrechterhaltung des Betriebs / Notfallmanagement) · Art. 21 Abs. 2 Buchst. c Richtlinie (EU) 2022/2555 (NIS2) · Art. 32 DSGVO");
            sb.AppendLine($"**Erstellt am (UTC):** {now:yyyy-MM-dd HH:mm:ss 'UTC'} · **Prüfsystem:** evribex {input.ServerVersion} (`{input.ServerHostName}`)");
            sb.AppendLine();
            sb.AppendLine("## 1. Geschützte Domain & Betriebsarchitektur");
            sb.AppendLine();
            sb.AppendLine("| Prüfmerkmal | Nachgewiesener Wert |");
            sb.AppendLine("|---|---|");
            sb.AppendLine($"| Organisation / Mandant | {EscapeMd(input.TenantName)} (`{domain.TenantId:D}`) |");
            sb.AppendLine($"| Geschützte E-Mail-Domain | `{domain.DomainName}` (`{domain.DomainId:D}`) |");
            sb.AppendLine($"| Betriebsart | `{domain.Mode}` ({DescribeMode(domain.Mode, false)}) |");
            sb.AppendLine($"| Domain-Inhaberschaft verifiziert | {(domain.VerifiedAtUtc.HasValue ? $"Ja ({domain.VerifiedAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC per `{domain.VerificationMethod}`)" : "Ausstehend")} |");
            sb.AppendLine($"| Ziel-Hop (Exchange Online Protection) | `{domain.TargetHost}:{domain.TargetPort}` (Cloud: `{domain.M365Cloud}`) |");
            sb.AppendLine($"| Verschlüsselte Vorhaltezeit bei Ausfall | `{domain.HoldDays}` Tag(e) (`{domain.HoldDays * 24}` Stunden, AES-256-GCM at Rest) |");
            sb.AppendLine($"| Dosierter Nachlauf (Smart Drain) | max. `{domain.DrainRatePerMin}` Mails/Min. (AIMD-Anlauf ab `20` Mails/Min., max. `{domain.MaxConcurrentConnections}` TLS-Verbindungen) |");
            sb.AppendLine($"| Vertrauenswürdige ARC-Signaturdomain | `{input.ArcSealerDomain}` |");
            sb.AppendLine($"| Aktueller Circuit-Breaker-Status | `{domain.CircuitState}` (seit `{domain.CircuitChangedAtUtc:yyyy-MM-dd HH:mm:ss} UTC`) |");
            sb.AppendLine();

            sb.AppendLine("## 2. Synchronisiertes Empfängerverzeichnis & Shared-Mailbox-Schutz (S5, S8)");
            sb.AppendLine();
            sb.AppendLine($"- **Geschützte Empfängeradressen im O(1)-Speicher:** `{totalAllowed}` (Sperrliste: `{manualBlock}`, VIP-Vorrang: `{vipCount}`, Plus-Adressierung: `{(domain.AllowPlusAddressing ? "aktiv" : "inaktiv")}`)");
            sb.AppendLine($"- **Struktur nach Quelle:** Benutzerpostfächer: `{graphUsers}` · Freigegebene/Ressourcen-Postfächer (`accountEnabled=false`): `{graphShared}` · Gruppen: `{graphGroups}` · Kontakte: `{graphContacts}` · Manuelle Positivliste: `{manualAllow}`");
            sb.AppendLine($"- **Letzter Microsoft-Graph-Delta-Abgleich:** {(domain.LastSyncAtUtc.HasValue ? $"{domain.LastSyncAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC (OK: `{domain.LastSyncOk}`, Fail-Safe Freeze: `{domain.SyncFrozen}`)" : "Manueller Betrieb / CSV")}");
            sb.AppendLine();

            sb.AppendLine("## 3. Nachweis der Ende-zu-Ende-Failover-Generalprobe");
            sb.AppendLine();
            sb.AppendLine($"- **Letzter Selbsttest:** {(domain.LastSelfTestAtUtc.HasValue ? $"{domain.LastSelfTestAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC" : "Noch nicht ausgeführt")}");
            sb.AppendLine($"- **Prüfergebnis:** `{(domain.LastSelfTestAtUtc.HasValue ? (domain.LastSelfTestOk ? "BESTANDEN" : "FEHLGESCHLAGEN") : "AUSSTEHEND")}`");
            sb.AppendLine($"- **Technisches Protokoll:** {EscapeMd(domain.LastSelfTestSummary ?? "Bitte im Admin-Cockpit den Ende-zu-Ende-Selbsttest ausführen.")}");
            sb.AppendLine();

            sb.AppendLine("## 4. Verifizierte Sicherheits- & Resilienzmaßnahmen");
            sb.AppendLine();
            sb.AppendLine("1. **S1 Backscatter-Schutz:** Zeitbasierte Aufbewahrung über `HoldUntilUtc` statt verfrühtem Abbruch; Unzustellbarkeitsnachrichten (DSN) nur an nachweislich SPF-/DKIM-authentifizierte Absender.");
            sb.AppendLine("2. **S2 SSRF- & Hijacking-Schutz:** Verbindlicher Ownership-Nachweis (DNS-TXT oder Graph); Ziel-IP-Prüfung vor jedem Socket-Aufbau blockiert Loopback, RFC1918, Link-Local, CGNAT und Cloud-Metadata.");
            sb.AppendLine("3. **S3/S7 Strikte TLS-Transportverschlüsselung:** Zwingendes STARTTLS (TLS 1.2 / TLS 1.3) mit strenger PKIX- und SAN-Hostnamenprüfung gegen den Microsoft-Ziel-Hop inklusive Mandanten-Zertifikat.");
            sb.AppendLine("4. **S4 Authentizitätserhalt ohne SRS:** Unveränderter `MAIL FROM`, sauberer oberster RFC-5321-`Received`-Header für Microsoft Defender Enhanced Filtering (Skip Listing) sowie kryptografisches `ARC-Seal` (RFC 8617).");
            sb.AppendLine("5. **S9 Datensparsamkeit nach Art. 32 DSGVO:** Wartende Transit-Nachrichten liegen ausschließlich AES-256-GCM-verschlüsselt vor und werden unmittelbar nach `250 OK` durch Exchange Online physisch gelöscht.");
            sb.AppendLine("6. **P1/P4 Schutz vor Überlastung & Thundering-Herd:** Datenbankfreie `FrozenSet`-Empfängerprüfung im Nanosekundenbereich sowie 3-stufiger Circuit-Breaker mit dosiertem AIMD-Wiederanlauf und VIP-Priorisierung.");
            sb.AppendLine();

            sb.AppendLine("## 5. Betriebsmetriken der letzten 72 Stunden");
            sb.AppendLine();
            sb.AppendLine($"- **Angenommene Mails im Schutzpfad:** `{sumAccepted}` · **Erfolgreich an Microsoft 365 übergeben:** `{sumDelivered}` · **Aktuell gepuffert:** `{input.QueueSummary.PendingCount}` (VIP: `{input.QueueSummary.VipPendingCount}`)");
            sb.AppendLine($"- **Abgewiesene unbekannte Empfänger (O(1)):** `{sumRejectedUnknown}` · **Abgewiesene Malware/Spam:** `{sumRejectedSpamAv}` · **Gepufferte Versuche bei EOP-Störung:** `{sumDeferred}`");
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine($"**Kryptografischer Prüfbericht-Fingerabdruck (SHA-256):** `{sha256}`");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds a single page with inline CSS and one deferred script reference. It has four
    /// sections: unlike the Markdown report it has no list of controls, so its telemetry section is
    /// numbered 4 rather than 5. It takes the same precomputed figures as the Markdown builder.
    /// </summary>
    private static string BuildHtmlReport(
        BackupMxNis2ReportInput input,
        bool isEn,
        DateTimeOffset now,
        int graphUsers,
        int graphShared,
        int graphGroups,
        int graphContacts,
        int manualAllow,
        int manualBlock,
        int vipCount,
        int totalAllowed,
        long sumAccepted,
        long sumDelivered,
        long sumRejectedUnknown,
        long sumRejectedSpamAv,
        long sumDeferred,
        string sha256)
    {
        var domain = input.Domain;
        var title = isEn
            ? "NIS2 Mail Failover Readiness Proof - " + domain.DomainName
            : "NIS2-Prüfbericht E-Mail-Ausfallvorsorge - " + domain.DomainName;

        // The status is derived from LastSelfTestAtUtc first: with no run recorded, it reads
        // pending whatever LastSelfTestOk holds.
        var status = domain.LastSelfTestAtUtc.HasValue
            ? (domain.LastSelfTestOk ? (isEn ? "PASSED" : "BESTANDEN") : (isEn ? "FAILED" : "FEHLGESCHLAGEN"))
            : (isEn ? "PENDING" : "AUSSTEHEND");
        // The CSS class follows the same three cases as the status text. The ok, warn and err
        // classes are defined in the style block below.
        var badgeClass = domain.LastSelfTestAtUtc.HasValue ? (domain.LastSelfTestOk ? "ok" : "err") : "warn";

        var html = new System.Text.StringBuilder();
        html.AppendLine("<!DOCTYPE html>");
        // The lang attribute follows the same isEn flag as every text choice, so page language and
        // content match.
        html.AppendLine($"<html lang=\"{(isEn ? "en" : "de")}\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        html.AppendLine("<meta name=\"color-scheme\" content=\"light dark\">");
        // The CSS does not depend on this script. Dark colors follow prefers-color-scheme unless
        // the root has data-theme="light", and an element with data-theme="dark" forces the dark
        // palette.
        html.AppendLine("<script src=\"/shared/public-theme.js\" defer></script>");
        // Every interpolated value that can come from stored data is HTML-encoded. Numbers, GUIDs
        // and formatted dates are written as they are.
        html.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(title)}</title>");
        html.AppendLine("<style>");
        html.AppendLine(":root{--bg:#ffffff;--fg:#111827;--heading:#0f172a;--sub:#1e293b;--muted:#475569;--surface:#f8fafc;--code-bg:#f1f5f9;--border:#e2e8f0;--ok-bg:#dcfce7;--ok-fg:#166534;--warn-bg:#fef9c3;--warn-fg:#854d0e;--err-bg:#fee2e2;--err-fg:#991b1b}");
        html.AppendLine("@media (prefers-color-scheme: dark){:root:not([data-theme=\"light\"]){--bg:#0b1120;--fg:#e2e8f0;--heading:#f8fafc;--sub:#f1f5f9;--muted:#94a3b8;--surface:#111827;--code-bg:#1e293b;--border:#334155;--ok-bg:#052e16;--ok-fg:#86efac;--warn-bg:#422006;--warn-fg:#fde047;--err-bg:#450a0a;--err-fg:#fca5a5}}");
        html.AppendLine("[data-theme=\"dark\"]{--bg:#0b1120;--fg:#e2e8f0;--heading:#f8fafc;--sub:#f1f5f9;--muted:#94a3b8;--surface:#111827;--code-bg:#1e293b;--border:#334155;--ok-bg:#052e16;--ok-fg:#86efac;--warn-bg:#422006;--warn-fg:#fde047;--err-bg:#450a0a;--err-fg:#fca5a5}");
        html.AppendLine("body{font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;color:var(--fg);background:var(--bg);margin:32px auto;max-width:920px;padding:0 24px;line-height:1.5}");
        html.AppendLine("h1{font-size:1.5rem;margin:0 0 6px;color:var(--heading)}h2{font-size:1.08rem;margin:26px 0 10px;padding-bottom:6px;border-bottom:1px solid var(--border);color:var(--sub)}");
        html.AppendLine(".meta{font-size:.88rem;color:var(--muted);margin-bottom:20px}");
        html.AppendLine("table{width:100%;border-collapse:collapse;font-size:.9rem;margin-bottom:14px}th,td{text-align:left;padding:8px 10px;border:1px solid var(--border)}th{background:var(--surface);width:36%;color:var(--sub)}");
        html.AppendLine("code{font-family:ui-monospace,SFMono-Regular,Consolas,monospace;background:var(--code-bg);padding:1px 5px;border-radius:4px;font-size:.86em}");
        html.AppendLine(".badge{display:inline-block;padding:2px 8px;border-radius:4px;font-weight:600;font-size:.8rem}");
        html.AppendLine(".ok{background:var(--ok-bg);color:var(--ok-fg)}.warn{background:var(--warn-bg);color:var(--warn-fg)}.err{background:var(--err-bg);color:var(--err-fg)}");
        html.AppendLine(".footer{margin-top:28px;padding:12px 14px;background:var(--surface);border:1px solid var(--border);border-radius:6px;font-size:.84rem;color:var(--sub)}");
        // Print forces the light palette for both the default and forced-dark cases. The badge
        // color variables are not reset here, so badges keep the colors of the current theme when
        // printed.
        html.AppendLine("@media print{:root,[data-theme=\"dark\"]{--bg:#ffffff;--fg:#111827;--heading:#0f172a;--sub:#1e293b;--muted:#475569;--surface:#f8fafc;--code-bg:#f1f5f9;--border:#cbd5e1}body{margin:0;max-width:none}}");
        html.AppendLine("</style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        html.AppendLine($"<h1>{System.Net.WebUtility.HtmlEncode(title)}</h1>");
        // The regulatory line is a fixed string but is still HTML-encoded, so the ampersand-free
        // text and the middle dots are written as encoded output the same way as stored values.
        html.AppendLine($"<div class=\"meta\">{System.Net.WebUtility.HtmlEncode(isEn ? "Regulatory Basis: Section 30(2) No. 2 BSIG · Art. 21(2)(c) Directive (EU) 2022/2555 (NIS2) · GDPR Art. 32" : "Rechtsgrundlage: § 30 Abs. 2 Nr. 2 BSIG · Art. 21 Abs. 2 Buchst. c Richtlinie (EU) 2022/2555 (NIS2) · Art. 32 DSGVO")}<br>");
        html.AppendLine($"{System.Net.WebUtility.HtmlEncode(isEn ? "Generated (UTC)" : "Erstellt am (UTC)")}: <code>{now:yyyy-MM-dd HH:mm:ss} UTC</code> · evribex <code>{System.Net.WebUtility.HtmlEncode(input.ServerVersion)}</code> (<code>{System.Net.WebUtility.HtmlEncode(input.ServerHostName)}</code>)</div>");

        html.AppendLine($"<h2>1. {System.Net.WebUtility.HtmlEncode(isEn ? "Protected Domain & Architecture" : "Geschützte Domain & Betriebsarchitektur")}</h2>");
        html.AppendLine("<table>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Organization / Tenant" : "Organisation / Mandant")}</th><td>{System.Net.WebUtility.HtmlEncode(input.TenantName)} (<code>{domain.TenantId:D}</code>)</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Protected Domain" : "Geschützte Domain")}</th><td><code>{System.Net.WebUtility.HtmlEncode(domain.DomainName)}</code> (<code>{domain.DomainId:D}</code>)</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Operating Mode" : "Betriebsart")}</th><td><code>{System.Net.WebUtility.HtmlEncode(domain.Mode)}</code> - {System.Net.WebUtility.HtmlEncode(DescribeMode(domain.Mode, isEn))}</td></tr>");
        // The verification method is stored text, so it is encoded. The date is formatted with a
        // fixed pattern, so it is inserted as is.
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Ownership Verification" : "Inhaberschaftsnachweis")}</th><td>{(domain.VerifiedAtUtc.HasValue ? $"<code>{domain.VerifiedAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC</code> ({System.Net.WebUtility.HtmlEncode(domain.VerificationMethod)})" : System.Net.WebUtility.HtmlEncode(isEn ? "Pending" : "Ausstehend"))}</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Target EOP Hop" : "Ziel-Hop (Exchange Online)")}</th><td><code>{System.Net.WebUtility.HtmlEncode(domain.TargetHost)}:{domain.TargetPort}</code> ({System.Net.WebUtility.HtmlEncode(domain.M365Cloud)})</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Encrypted Spool Retention" : "Verschlüsselte Vorhaltezeit")}</th><td><code>{domain.HoldDays}</code> {System.Net.WebUtility.HtmlEncode(isEn ? "day(s) (AES-256-GCM at rest)" : "Tag(e) (AES-256-GCM at Rest)")}</td></tr>");
        // "max." and "/min" are written in both languages, so this row is not localized beyond its
        // header cell.
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Smart Recovery Drain" : "Dosierter Nachlauf (Smart Drain)")}</th><td>max. <code>{domain.DrainRatePerMin}</code>/min, max. <code>{domain.MaxConcurrentConnections}</code> TLS</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Trusted ARC Sealer" : "Vertrauenswürdiger ARC-Sealer")}</th><td><code>{System.Net.WebUtility.HtmlEncode(input.ArcSealerDomain)}</code></td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Circuit Breaker State" : "Circuit-Breaker-Status")}</th><td><code>{System.Net.WebUtility.HtmlEncode(domain.CircuitState)}</code></td></tr>");
        html.AppendLine("</table>");

        html.AppendLine($"<h2>2. {System.Net.WebUtility.HtmlEncode(isEn ? "Recipient Directory & Shared Mailbox Coverage" : "Empfängerverzeichnis & Shared-Mailbox-Schutz")}</h2>");
        html.AppendLine("<table>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Active Protected Addresses" : "Aktive geschützte Adressen")}</th><td><code>{totalAllowed}</code> (VIP: <code>{vipCount}</code>, Block: <code>{manualBlock}</code>)</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Mailboxes & Objects" : "Postfächer & Objekte")}</th><td>Users: <code>{graphUsers}</code> · Shared (<code>accountEnabled=false</code>): <code>{graphShared}</code> · Groups: <code>{graphGroups}</code> · Contacts: <code>{graphContacts}</code> · Manual: <code>{manualAllow}</code></td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Last Graph Sync" : "Letzter Graph-Abgleich")}</th><td>{(domain.LastSyncAtUtc.HasValue ? $"<code>{domain.LastSyncAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC</code> (OK={domain.LastSyncOk}, Frozen={domain.SyncFrozen})" : "CSV / Manual")}</td></tr>");
        html.AppendLine("</table>");

        html.AppendLine($"<h2>3. {System.Net.WebUtility.HtmlEncode(isEn ? "End-to-End Failover Self-Test" : "Ende-zu-Ende-Failover-Generalprobe")}</h2>");
        html.AppendLine("<table>");
        // The badge text comes from fixed strings but is encoded like the others. The timestamp is
        // omitted completely when no run is recorded.
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Status" : "Prüfstatus")}</th><td><span class=\"badge {badgeClass}\">{System.Net.WebUtility.HtmlEncode(status)}</span> {(domain.LastSelfTestAtUtc.HasValue ? $"<code>{domain.LastSelfTestAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC</code>" : "")}</td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Summary" : "Prüfprotokoll")}</th><td>{System.Net.WebUtility.HtmlEncode(domain.LastSelfTestSummary ?? "-")}</td></tr>");
        html.AppendLine("</table>");

        html.AppendLine($"<h2>4. {System.Net.WebUtility.HtmlEncode(isEn ? "72-Hour Continuity Telemetry" : "Betriebsmetriken (72 Stunden)")}</h2>");
        html.AppendLine("<table>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Accepted / Delivered / Pending" : "Angenommen / Zugestellt / Wartend")}</th><td><code>{sumAccepted}</code> / <code>{sumDelivered}</code> / <code>{input.QueueSummary.PendingCount}</code></td></tr>");
        html.AppendLine($"<tr><th>{System.Net.WebUtility.HtmlEncode(isEn ? "Rejected Unknown / Malware-Spam / EOP Deferred" : "Unbekannt abgewiesen / Malware-Spam / EOP verzögert")}</th><td><code>{sumRejectedUnknown}</code> / <code>{sumRejectedSpamAv}</code> / <code>{sumDeferred}</code></td></tr>");
        html.AppendLine("</table>");

        // The digest is lowercase hex, so encoding leaves it unchanged. It is encoded anyway for
        // consistency with the other cells.
        html.AppendLine($"<div class=\"footer\"><strong>{System.Net.WebUtility.HtmlEncode(isEn ? "SHA-256 Evidence Integrity Hash" : "Kryptografischer Prüfbericht-Fingerabdruck (SHA-256)")}:</strong> <code>{System.Net.WebUtility.HtmlEncode(sha256)}</code></div>");
        html.AppendLine("</body></html>");

        return html.ToString();
    }

    /// <summary>
    /// Any mode other than the two named ones is described as the plain MX 20 backup. The match is
    /// case-sensitive, unlike the mode checks in BuildPowerShellSetup.
    /// </summary>
    private static string DescribeMode(string mode, bool isEn)
    {
        // Example: "Continuity" with a capital C falls to the default Backup-MX description here,
        // while BuildPowerShellSetup still treats it as continuity mode and adds the journal rule.
        return mode switch
        {
            "gateway_first_mx" => isEn ? "First-MX Sovereignty Gateway (MX 10 before Microsoft 365)" : "Souveränitäts-Gateway (Erster MX 10 vor Microsoft 365)",
            "continuity" => isEn ? "M365 Continuity Mode (Shadow Mailboxes + Backup-MX)" : "M365 Continuity (Aktiver Notbetrieb + Backup-MX)",
            _ => isEn ? "Smart Store-and-Forward Backup-MX (MX 20)" : "Smart Backup-MX (Store-and-Forward auf MX 20)"
        };
    }

    /// <summary>
    /// Escapes a value for use inside a PowerShell single-quoted string. PowerShell also treats the
    /// typographic quotes U+2018 to U+201B as single-quote delimiters, so they are folded to ASCII
    /// first and then doubled with it; otherwise one of them could end the literal early. Line
    /// terminators are removed because a break inside the literal would split the generated script
    /// line. Example: "O’Brien" becomes "O''Brien". Null or empty input returns an empty string.
    /// </summary>
    public static string EscapePsSingleQuoted(string value)
    {
        // An empty result still sits inside the quotes the callers write. Example: an empty domain
        // produces the connector name "… ()" and the literal '' in the script.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        
        // Normalize PowerShell typographic single quotes to an ASCII single quote
        var sanitized = value
            .Replace("\u2018", "'", StringComparison.Ordinal) // ‘ LEFT
            .Replace("\u2019", "'", StringComparison.Ordinal) // ’ RIGHT
            .Replace("\u201A", "'", StringComparison.Ordinal) // ‚ LOW-9
            .Replace("\u201B", "'", StringComparison.Ordinal) // ‛ HIGH-REVERSED-9
            .Replace("'", "''", StringComparison.Ordinal); // Double up ASCII single quote
            
        // Strip line terminators (U+000A LF, U+000D CR, U+2028 LS, U+2029 PS)
        sanitized = sanitized
            .Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", "", StringComparison.Ordinal)
            .Replace("\u2028", "", StringComparison.Ordinal)
            .Replace("\u2029", "", StringComparison.Ordinal);
            
        // Only the four listed terminators are removed. Tabs and other control characters are kept
        // as they are.
        return sanitized;
    }

    /// <summary>
    /// Pipes are escaped and line breaks turned into spaces, so a value cannot split a Markdown
    /// table row or line. Null becomes an empty string.
    /// </summary>
    private static string EscapeMd(string value)
    {
        // Each break character becomes one space, so a CRLF turns into two spaces. Example:
        // "a|b\r\nc" becomes "a\|b  c".
        return (value ?? string.Empty)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null becomes an empty string before WebUtility.HtmlEncode, so the result is never null.
    /// Example: "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;".
    /// </summary>
    internal static string EncodeHtml(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
    }
}
