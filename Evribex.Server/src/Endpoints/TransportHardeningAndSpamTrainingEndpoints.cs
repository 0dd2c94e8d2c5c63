/*
 * Serves the public well-known files for MTA-STS policies and hosted BIMI logos and certificates,
 * and the signed-in endpoints that train the spam model from user reports and manage DKIM keys and
 * BIMI records for domains. Domains are looked up in HotPathCache first and then in IMailStore.
 * The spam and ham report endpoints share BareAddress for sender matching and
 * ReadMimePlainBodyAndDeliveryIpAsync for the message text and delivery IP. The DKIM endpoints
 * write the domain, refresh the local cache and then broadcast a "hotcache" invalidation when the
 * cluster is active.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Security.Spam;
using Evribex.Security.Transport;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Protocols.Smtp;
using Evribex.Storage.Caching;
using Microsoft.Extensions.Options;
using MimeKit;

namespace Evribex.Server.Endpoints;

public static partial class TransportHardeningAndSpamTrainingEndpoints
{
    /// <summary>
    /// Matches a Received clause of the form "from &lt;token&gt; (&lt;addr&gt;)" or "from
    /// &lt;token&gt; ([&lt;addr&gt;])" and captures the address; the class of hex digits, colons
    /// and dots covers both IPv4 and IPv6 literals.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"from\s+\S+\s+\(\[?([0-9a-fA-F:.]+)\]?\)", RegexOptions.IgnoreCase)]
    private static partial Regex ReceivedIpRegex();
    public static void MapTransportHardeningAndSpamTrainingEndpoints(this IEndpointRouteBuilder app)
    {
        // Public, unauthenticated MTA-STS policy endpoint (RFC 8461 §3.2):
        // served at the host label mta-sts.<domain>
        app.MapGet("/.well-known/mta-sts.txt", async (HttpContext http, ServerNetworkDiagnosticsService networkSvc, ClusterNodeHeloService nodeHelo, MtaStsPolicyService stsPolicy, HotPathCache hotCache, IMailStore store, IOptions<SmtpOptions> smtpOpts, CancellationToken ct) =>
        {
            // Normalizes the Host header so lookups are case- and root-dot-insensitive, e.g.
            // "MTA-STS.Example.org." becomes "mta-sts.example.org", from which the bare domain
            // "example.org" is taken below.
            string host = http.Request.Host.Host.Trim().TrimEnd('.').ToLowerInvariant();
            MailDomain? matchedDomain = null;
            if (host.StartsWith("mta-sts.", StringComparison.Ordinal))
            {
                string bareDomain = host.Substring("mta-sts.".Length);
                MailDomain? cached = hotCache.GetDomain(bareDomain);
                // The cache is consulted first; the store is queried only on a cache miss, and a
                // null from both leaves matchedDomain null and selects the fallback branch.
                matchedDomain = cached ?? await store.GetDomainByNameAsync(bareDomain, ct);
            }
            string policy;
            if (matchedDomain is not null)
            {
                // A known domain gets its own resolved policy text from MtaStsPolicyService
                // instead of the generic fallback.
                MtaStsResolvedPolicy effective = await stsPolicy.ResolveAsync(matchedDomain, ct);
                policy = effective.PolicyText;
            }
            else
            {
    // Fallback for any unknown subdomain: serve a policy anchored on the global server hostname.
    string serverHost = !string.IsNullOrWhiteSpace(networkSvc.CurrentServerHostName)
        ? networkSvc.CurrentServerHostName
        : smtpOpts.Value.ServerHostName;
    // No per-domain managed hosts are known in this branch, so the MX list is built only from the
    // server hostname and the cluster HELO names.
    IEnumerable<string> managedHosts = Array.Empty<string>();
    IReadOnlyList<string> prodSeeds = await nodeHelo.GetClusterHeloHostNamesAsync(ct);
    IReadOnlyList<string> mxList = MtaStsPolicyService.BuildAutomaticMxList(managedHosts, serverHost, prodSeeds);
    // The fallback policy is always in enforce mode with a max_age of 604800 seconds, which is 7
    // days (7 × 86400).
    policy = MtaStsAndDaneValidator.BuildMtaStsPolicyText("enforce", mxList, maxAgeSeconds: 604_800);
            }
            // Caches the response itself for 300 seconds, far shorter than the policy max_age, so
            // policy changes reach fetchers within minutes.
            http.Response.Headers["Cache-Control"] = "public, max-age=300";
            return Results.Text(policy, "text/plain; charset=utf-8");
        });

        // BIMI logo SVG publishing
        app.MapGet("/.well-known/bimi/{domain}/logo.svg", async (
            string domain,
            HttpContext http,
            HotPathCache hotCache,
            IMailStore store,
            CancellationToken ct) =>
        {
            // A null or whitespace route value becomes empty and is answered with 404 before any
            // lookup.
            string clean = (domain ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(clean))
            {
                return Results.NotFound();
            }
            MailDomain? d = hotCache.GetDomain(clean) ?? await store.GetDomainByNameAsync(clean, ct);
            // Returns 404 both for unknown domains and for known domains without a hosted SVG, so
            // the two cases look the same to callers.
            if (d is null || string.IsNullOrWhiteSpace(d.BimiHostedSvg))
            {
                return Results.NotFound();
            }
            // Allows any origin so mail clients and verifiers can fetch the logo from another
            // site.
            http.Response.Headers["Access-Control-Allow-Origin"] = "*";
            http.Response.Headers["Cache-Control"] = "public, max-age=3600";
            // Locks the SVG down when opened directly: nothing may load from any source and only
            // inline styles apply, so embedded scripts or external references do not run.
            http.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'";
            return Results.Content(d.BimiHostedSvg, "image/svg+xml; charset=utf-8");
        });

        app.MapGet("/.well-known/bimi/{domain}/vmc.pem", async (
            string domain,
            HttpContext http,
            HotPathCache hotCache,
            IMailStore store,
            CancellationToken ct) =>
        {
            string clean = (domain ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(clean))
            {
                return Results.NotFound();
            }
            MailDomain? d = hotCache.GetDomain(clean) ?? await store.GetDomainByNameAsync(clean, ct);
            // Same lookup and 404 rules as the logo endpoint, applied to the hosted VMC PEM text.
            if (d is null || string.IsNullOrWhiteSpace(d.BimiHostedVmcPem))
            {
                return Results.NotFound();
            }
            http.Response.Headers["Access-Control-Allow-Origin"] = "*";
            http.Response.Headers["Cache-Control"] = "public, max-age=3600";
            return Results.Content(d.BimiHostedVmcPem, "application/x-pem-file; charset=utf-8");
        });

        // User-interactive endpoints for spam reporting & correction training
        app.MapPost("/api/mail/messages/{id:guid}/report-spam", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            HotPathCache hotCache,
            WebAuthnAndStepUpService auth,
            OnlineFtrlSpamClassifier classifier,
            ReportedSpamReputationService reportedReputation,
            MailboxManagementService mailboxMgmt,
            PhishingReportService phishingReports,
            ActiveSpamDefenseRuntimeService activeDefense,
            CancellationToken ct) =>
        {
            SpamReportRequestDto? req = null;
            // The request body is optional: it is read only when a positive Content-Length is
            // sent, so a chunked body with no length is ignored, and malformed JSON is swallowed
            // so the call proceeds as a plain spam report.
            if (http.Request.ContentLength > 0)
            {
                try { req = await http.Request.ReadFromJsonAsync<SpamReportRequestDto>(ct); } catch (System.Text.Json.JsonException) { }
            }
            bool isPhishing = string.Equals(req?.Kind, "phishing", StringComparison.OrdinalIgnoreCase);
            // The brand is trimmed and cut to at most 80 characters; a missing or blank brand
            // stays null so it is left out of the brand statistics.
            string? brand = string.IsNullOrWhiteSpace(req?.Brand) ? null : req.Brand!.Trim()[..Math.Min(req.Brand.Trim().Length, 80)];
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }
            MailMessageMeta? meta = await store.GetMessageByIdAsync(id, ct);
            // A message owned by another principal gets the same 404 as a missing one.
            if (meta is null || meta.PrincipalId != user.Id)
            {
                return Results.NotFound();
            }

            (MimeMessage? mime, string body, System.Net.IPAddress? deliveryIp) = await ReadMimePlainBodyAndDeliveryIpAsync(blobStore, meta.BlobSha256Hex, ct);

            // Teach the classifier: this mail is spam.
            classifier.TrainFromUser(user.Id, meta.Subject, meta.FromAddress, body, isSpam: true);

            // For external senders: add the sender to the recipient's personal
            // blocked-senders list and feed the report into the campaign
            // reputation model.
            string bare = BareAddress(meta.FromAddress);
            bool senderBlocked = false;
            // Addresses without an '@' skip blocking and reputation feeding entirely, and later
            // also skip the sender-based sweep.
            if (bare.Contains('@'))
            {
                string senderDomain = bare[(bare.LastIndexOf('@') + 1)..];
                // A sender domain found in the hot cache is treated as locally hosted, so internal
                // senders are neither blocked nor fed to the campaign reputation model.
                if (hotCache.GetDomain(senderDomain) is null)
                {
                    senderBlocked = await mailboxMgmt.AddBlockedAsync(user.Id, bare, ct);
                    // The campaign fingerprint needs the parsed MIME message, so it is null when
                    // the blob could not be opened.
                    MessageCampaignFingerprint? fp = mime is null ? null : CampaignFingerprintEngine.Extract(mime, deliveryIp);
                    reportedReputation.RecordCampaignReport(bare, deliveryIp, isPhishing, fp, user.Id);
                }
            }

            // Tag as junk (and phishing where reported) and move to the junk folder.
            IReadOnlyList<Mailbox> boxes = await store.ListMailboxesAsync(user.Id, ct);
            // When the account has no junk folder the message is still tagged below but stays
            // where it is.
            Mailbox? junkBox = boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk);
            string[] keywords = isPhishing ? new[] { "$Junk", "$Phishing" } : new[] { "$Junk" };
            // Adds Seen to the existing flags; Union also removes duplicates, so reporting a
            // message that already carries $Junk does not repeat the keyword.
            await store.UpdateMessageFlagsAsync(meta.Id, meta.Flags | MessageFlags.Seen, meta.Keywords.Union(keywords).ToArray(), ct);
            int movedSimilar = 0;
            // Moving and sweeping only happen when there is a junk folder and the message is not
            // already in it, so re-reporting a junk message moves nothing and movedSimilar stays
            // 0.
            if (junkBox is not null && meta.MailboxId != junkBox.Id)
            {
                // The source folder id is kept so the sweep and the fallback scan look in the
                // folder the reported message came from.
                Guid sourceMailboxId = meta.MailboxId;
                await store.MoveMessageAsync(meta.Id, junkBox.Id, ct);

                EffectiveActiveDefensePolicy policy = activeDefense.ResolveForAccount(user);
                // The campaign sweep needs the parsed MIME message; without it, or when the policy
                // disables the sweep, the code falls back to matching the exact sender address.
                if (policy.CampaignVacuumSweep && mime is not null)
                {
                    var sweep = await activeDefense.SweepCampaignInMailboxAsync(user, sourceMailboxId, meta.Id, mime, deliveryIp, isPhishing, ct);
                    movedSimilar = sweep.SweptCount;
                }
                else if (bare.Contains('@'))
                {
                    IReadOnlyList<MailMessageMeta> sourceMsgs = await store.ListMessagesInMailboxAsync(sourceMailboxId, false, ct);
                    foreach (MailMessageMeta other in sourceMsgs)
                    {
                        if (other.Id == meta.Id) continue;
                        string otherBare = BareAddress(other.FromAddress);
                        // Only messages whose bare sender equals the reported sender, ignoring
                        // case, are moved; display names do not matter since BareAddress strips
                        // them.
                        if (!string.Equals(otherBare, bare, StringComparison.OrdinalIgnoreCase)) continue;
                        // Each matching message gets the same Seen flag and keywords as the
                        // reported one before it is moved, and is counted in movedSimilar.
                        await store.UpdateMessageFlagsAsync(other.Id, other.Flags | MessageFlags.Seen, other.Keywords.Union(keywords).ToArray(), ct);
                        await store.MoveMessageAsync(other.Id, junkBox.Id, ct);
                        movedSimilar++;
                    }
                }
            }

            string fromDomain = (meta.FromAddress ?? string.Empty).Trim();
            // The report id is the first 12 hex characters of a new GUID in "N" format; the
            // sender-domain field is left empty when the address has no '@'.
            await phishingReports.AddAsync(new PhishingReportDto(
                Guid.NewGuid().ToString("N")[..12],
                DateTimeOffset.UtcNow,
                user.Name,
                isPhishing ? "phishing" : "spam",
                brand,
                fromDomain,
                bare.Contains('@') ? bare[(bare.LastIndexOf('@') + 1)..] : "",
                meta.Subject ?? string.Empty),
                ct);

            // Returns the classifier's total spam training count, not a count for this user.
            return Results.Ok(new { ok = true, isPhishing, senderBlocked, trainedSpamCount = classifier.TrainedSpamCount, movedSimilar });
        });

        app.MapPost("/api/mail/messages/{id:guid}/report-ham", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            OnlineFtrlSpamClassifier classifier,
            ReportedSpamReputationService reportedReputation,
            MailboxManagementService mailboxMgmt,
            ActiveSpamDefenseRuntimeService activeDefense,
            CancellationToken ct) =>
        {
            (Principal? user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }
            MailMessageMeta? meta = await store.GetMessageByIdAsync(id, ct);
            if (meta is null || meta.PrincipalId != user.Id)
            {
                return Results.NotFound();
            }
            (_, string body, _) = await ReadMimePlainBodyAndDeliveryIpAsync(blobStore, meta.BlobSha256Hex, ct);

            // Undo a previously mistaken classification: train the model back
            // and restore the message to the inbox, clearing the junk keywords.
            classifier.TrainFromUser(user.Id, meta.Subject, meta.FromAddress, body, isSpam: false);

            // Remember the sender as a known correspondent and record the
            // ham report in the reputation model.
            string bare = BareAddress(meta.FromAddress);
            // Senders without an '@' are not added as known correspondents and produce no ham
            // report.
            if (bare.Contains('@'))
            {
                await activeDefense.AddKnownCorrespondentAsync(user.Id, bare, ct);
                // Ham reports carry no campaign fingerprint, unlike spam reports.
                reportedReputation.RecordHamReport(bare, fingerprint: null, reporterMailboxId: user.Id);
            }

            IReadOnlyList<Mailbox> boxes = await store.ListMailboxesAsync(user.Id, ct);
            Mailbox? inbox = boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Inbox);
            // Clears Seen so the restored message shows as unread, and removes only $Junk and
            // $Phishing, keeping any other keywords.
            await store.UpdateMessageFlagsAsync(
                meta.Id,
                meta.Flags & ~MessageFlags.Seen,
                meta.Keywords.Where(k => k != "$Junk" && k != "$Phishing").ToArray(),
                ct);
            // When no inbox folder exists, or the message is already there, only the flags and
            // keywords change.
            if (inbox is not null && meta.MailboxId != inbox.Id)
            {
                await store.MoveMessageAsync(meta.Id, inbox.Id, ct);
            }
            return Results.Ok(new { ok = true, trainedHamCount = classifier.TrainedHamCount });
        });

        // Expose recent inbound phishing / scam reports & globally blocked senders for the admin UI.
        app.MapGet("/api/admin/phishing-reports", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            PhishingReportService phishingReports,
            ReportedSpamReputationService reportedReputation,
            IOptions<AntiSpamAndAvOptions> spamOptions,
            CancellationToken ct) =>
        {
            (Principal? admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // No principal yields 401, while a signed-in user who is not a server admin yields
            // 403; tenant admins cannot read these reports.
            if (admin is null) return Results.Unauthorized();
            if (admin.Role != Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(StatusCodes.Status403Forbidden);

            var recent = phishingReports.List();
            var total = recent.Count;
            // Kinds are compared ignoring case, and every report that is not "phishing" is counted
            // as spam.
            var phishingCount = recent.Count(x => string.Equals(x.Kind, "phishing", StringComparison.OrdinalIgnoreCase));
            var spamCount = total - phishingCount;
            var reputation = reportedReputation.GetStats();
            // A null blocked list from options is returned as an empty array so the client always
            // gets an array.
            var blocked = spamOptions.Value.BlockedSendersOrDomains ?? Array.Empty<string>();

            // Top impersonated brands in the last 30 days, counting reports that name a brand.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-30);
            // Brands are grouped ignoring case and shown with the spelling of the first report in
            // each group; each group lists up to 10 distinct sender values, where Distinct
            // compares with exact case.
            var brands = recent
                .Where(x => x.ReportedAtUtc >= cutoff && x.ImpersonatedBrand is not null)
                .GroupBy(x => x.ImpersonatedBrand!, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    brand = g.First().ImpersonatedBrand!,
                    count = g.Count(),
                    domains = g.Select(x => x.FromDomain).Distinct().Take(10),
                })
                .OrderByDescending(x => x.count);

            // Top sender domains, across both report kinds.
            var topSenders = recent
                .Where(x => x.ReportedAtUtc >= cutoff && !string.IsNullOrWhiteSpace(x.FromDomain))
                .GroupBy(x => x.FromDomain, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { domain = g.Key.ToLowerInvariant(), count = g.Count() })
                .OrderByDescending(x => x.count)
                .Take(20);

            // The brand and sender queries are lazy and run when the response is serialized;
            // recent is capped at the first 100 entries in the order List returns them.
            return Results.Ok(new
            {
                count = total,
                phishingCount,
                spamCount,
                reputation,
                blocked,
                brands,
                topSenders,
                recent = recent.Take(100)
            });
        });

        app.MapPost("/api/admin/domains/{id:guid}/rotate-dkim", async (
            Guid id,
            RotateDkimRequestDto req,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            WebAuthnAndStepUpService auth,
            IClusterCoordinator cluster,
            CancellationToken ct) =>
        {
            (Principal? admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // Server admins and tenant admins may rotate keys; anyone else, including an
            // unauthenticated caller, gets 403 rather than 401.
            if (admin is null || (admin.Role != AdminRole.ServerAdmin && admin.Role != AdminRole.TenantAdmin))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            MailDomain? existing = await store.GetDomainByIdAsync(id, ct);
            if (existing is null)
            {
                return Results.NotFound();
            }
            // Tenant-Owner nur für eigene Domains; Platform-Owner darf alles.
            if (admin.Role != AdminRole.ServerAdmin && existing.TenantId != admin.TenantId)
            {
                // A tenant admin working on another tenant's domain gets 403, while an unknown id
                // already returned 404.
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            // Sicherstellen, dass für den aktiven Signierer ein Schlüssel existiert (Dual).
            existing = DkimSignerService.EnsureDualDkimKeys(existing, out _);
            // Any requested algorithm containing "ed25519" in any case selects Ed25519; everything
            // else produces an RSA-2048 key.
            bool ed25519 = req.Algorithm.Contains("ed25519", StringComparison.OrdinalIgnoreCase);
            int yr = DateTime.UtcNow.Year;
            // The default selector is "ed" or "s" followed by the current UTC year, e.g. "edYYYY"
            // or "sYYYY", used when the requested selector is not accepted by NormalizeSelector.
            string selector = DkimSignerService.NormalizeSelector(
                req.Selector,
                ed25519 ? $"ed{yr}" : $"s{yr}");
            GeneratedDkimKeyPair generated = ed25519
                ? DkimSignerService.GenerateEd25519(existing.Name, selector)
                : DkimSignerService.GenerateRsa2048(existing.Name, selector);
            // Starts from the stored pair of RSA and Ed25519 selectors and keys, and replaces only
            // the side that was just generated.
            string rsaSel = existing.DkimRsaSelector;
            string rsaKey = existing.DkimRsaPrivateKeyPem;
            string edSel = existing.DkimEd25519Selector;
            string edKey = existing.DkimEd25519PrivateKeyPem;
            if (ed25519)
            {
                edSel = generated.Selector;
                edKey = generated.PrivateKeyPem;
                // Both TXT records must be in DNS at the same time, so a clash with the new
                // Ed25519 selector renames the RSA selector to "rsaYYYY", or to "rsa2-YYYY" when
                // the new Ed25519 selector is itself "rsaYYYY"; the RSA key stays the same.
                if (rsaSel.Equals(edSel, StringComparison.OrdinalIgnoreCase))
                {
                    rsaSel = edSel.Equals($"rsa{yr}", StringComparison.OrdinalIgnoreCase) ? $"rsa2-{yr}" : $"rsa{yr}";
                }
            }
            else
            {
                rsaSel = generated.Selector;
                rsaKey = generated.PrivateKeyPem;
                // Mirror of the Ed25519 case: a clash renames the Ed25519 selector to "edYYYY", or
                // to "ed2-YYYY" when the new RSA selector is already "edYYYY".
                if (edSel.Equals(rsaSel, StringComparison.OrdinalIgnoreCase))
                {
                    edSel = rsaSel.Equals($"ed{yr}", StringComparison.OrdinalIgnoreCase) ? $"ed2-{yr}" : $"ed{yr}";
                }
            }
            // Example of the resulting nextMode: with a stored RSA mode and Activate left null, an
            // Ed25519 rotation switches signing to the generated algorithm, whereas a stored
            // "dual" mode stays "dual".
            string mode = DkimSignerService.NormalizeSigningMode(existing.DkimSigningMode, existing.DkimAlgorithm);
            // Explizit false behält den bisherigen Modus; ohne Angabe bleibt ein Dual-Modus erhalten.
            string nextMode = req.Activate == false
                ? mode
                : req.Activate == true
                    ? generated.Algorithm
                    : (mode == "dual" ? "dual" : generated.Algorithm);
            // Any mode other than "ed25519-sha256", including "dual", makes the RSA selector and
            // key the single active pair.
            string activeSel = nextMode == "ed25519-sha256" ? edSel : rsaSel;
            string activeKey = nextMode == "ed25519-sha256" ? edKey : rsaKey;
            // The legacy single-key fields DkimSelector, DkimAlgorithm and DkimPrivateKeyPem are
            // written together with both per-algorithm pairs so they stay consistent.
            MailDomain updated = existing with
            {
                DkimSigningMode = nextMode,
                DkimRsaSelector = rsaSel,
                DkimRsaPrivateKeyPem = rsaKey,
                DkimEd25519Selector = edSel,
                DkimEd25519PrivateKeyPem = edKey,
                DkimSelector = activeSel,
                DkimAlgorithm = nextMode,
                DkimPrivateKeyPem = activeKey,
            };
            // The domain is written before the cache refresh so the refresh reads the new keys;
            // the broadcast then makes other cluster nodes reload theirs.
            await store.UpsertDomainAsync(updated, ct);
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive)
            {
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
            }
            // The success result is ignored; any record that cannot be built comes back as null
            // fields in the response.
            DkimSignerService.TryBuildDualDnsTxtRecords(updated, out string? rsaName, out string? rsaVal, out string? edName, out string? edVal);
            return Results.Ok(new
            {
                domain = updated.Name,
                newSelector = generated.Selector,
                algorithm = generated.Algorithm,
                dnsTxtName = generated.DnsTxtName,
                dnsTxtValue = generated.DnsTxtValue,
                signingMode = nextMode,
                rsaSelector = rsaSel,
                rsaDnsTxtName = rsaName,
                rsaDnsTxtValue = rsaVal,
                ed25519Selector = edSel,
                ed25519DnsTxtName = edName,
                ed25519DnsTxtValue = edVal,
            });
        });

        app.MapPost("/api/admin/domains/{id:guid}/dkim-mode", async (
            Guid id,
            SetDkimModeRequestDto req,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            WebAuthnAndStepUpService auth,
            IClusterCoordinator cluster,
            CancellationToken ct) =>
        {
            (Principal? admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || (admin.Role != AdminRole.ServerAdmin && admin.Role != AdminRole.TenantAdmin))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            MailDomain? existing = await store.GetDomainByIdAsync(id, ct);
            if (existing is null)
            {
                return Results.NotFound();
            }
            if (admin.Role != AdminRole.ServerAdmin && existing.TenantId != admin.TenantId)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            // A missing or unrecognized mode is normalized with "dual" as the fallback.
            string nextMode = DkimSignerService.NormalizeSigningMode(req.Mode, "dual");
            // Makes sure both key pairs exist for the chosen mode before selectors are picked, so
            // the active key read below is filled.
            existing = DkimSignerService.EnsureDualDkimKeys(existing, out _, nextMode);
            int yr = DateTime.UtcNow.Year;
            // A blank selector in the request keeps the stored one; a given one is normalized,
            // with "sYYYY" or "edYYYY" as its fallback.
            string nextRsaSel = !string.IsNullOrWhiteSpace(req.RsaSelector)
                ? DkimSignerService.NormalizeSelector(req.RsaSelector, $"s{yr}")
                : existing.DkimRsaSelector;
            string nextEdSel = !string.IsNullOrWhiteSpace(req.Ed25519Selector)
                ? DkimSignerService.NormalizeSelector(req.Ed25519Selector, $"ed{yr}")
                : existing.DkimEd25519Selector;
            // Rejects the change before anything is stored when both selectors are equal ignoring
            // case, because both TXT records must be published under different names.
            if (nextRsaSel.Equals(nextEdSel, StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(new { code = "DUPLICATE_DKIM_SELECTORS", message = "RSA-2048 und Ed25519 benötigen zwei unterschiedliche DNS-Selektoren (z. B. s2026 und ed2026), damit beide TXT-Records gleichzeitig im DNS liegen können." });
            }
            string activeSel = nextMode == "ed25519-sha256" ? nextEdSel : nextRsaSel;
            // Only the selectors and the mode change here; keys come from the stored domain, and
            // the active key follows the same Ed25519-versus-RSA rule as the rotation endpoint.
            string activeKey = nextMode == "ed25519-sha256" ? existing.DkimEd25519PrivateKeyPem : existing.DkimRsaPrivateKeyPem;
            var updated = existing with
            {
                DkimSigningMode = nextMode,
                DkimRsaSelector = nextRsaSel,
                DkimEd25519Selector = nextEdSel,
                DkimAlgorithm = nextMode,
                DkimSelector = activeSel,
                DkimPrivateKeyPem = activeKey,
            };
            await store.UpsertDomainAsync(updated, ct);
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive)
            {
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
            }
            DkimSignerService.TryBuildDualDnsTxtRecords(updated, out string? rsaName, out string? rsaVal, out string? edName, out string? edVal);
            // Besides both per-algorithm records, the response also carries the record for the
            // single active selector.
            DkimSignerService.TryBuildDnsTxtRecord(updated, out string? activeName, out string? activeVal);
            return Results.Ok(new
            {
                domain = updated.Name,
                signingMode = nextMode,
                activeSelector = updated.DkimSelector,
                activeAlgorithm = updated.DkimAlgorithm,
                dnsTxtName = activeName,
                dnsTxtValue = activeVal,
                rsaSelector = nextRsaSel,
                rsaDnsTxtName = rsaName,
                rsaDnsTxtValue = rsaVal,
                ed25519Selector = nextEdSel,
                ed25519DnsTxtName = edName,
                ed25519DnsTxtValue = edVal,
            });
        });

        app.MapPost("/api/admin/domains/{id:guid}/bimi-generate-svg", async (
            Guid id,
            GenerateBimiSvgRequestDto req,
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService networkSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            (Principal? admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || (admin.Role != AdminRole.ServerAdmin && admin.Role != AdminRole.TenantAdmin))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            MailDomain? domain = await store.GetDomainByIdAsync(id, ct);
            if (domain is null)
            {
                return Results.NotFound();
            }
            if (admin.Role != AdminRole.ServerAdmin && domain.TenantId != admin.TenantId)
            {
                // Unlike the DKIM endpoints, a tenant mismatch here is answered through
                // Results.Forbid, which goes through the configured authentication handler.
                return Results.Forbid();
            }
            // Blank request fields fall back to the domain name as title and "#DC2626" as accent
            // colour; a null request body is covered by the null-conditional reads.
            string svg = BimiRecordHelper.GenerateMonogramSvgTinyPs(
                domain.Name,
                req?.BrandTitle ?? domain.Name,
                req?.AccentHex ?? "#DC2626");
            string hostname = networkSvc.CurrentServerHostName;
            // The logo URI points at the public logo endpoint above on this server's hostname;
            // that endpoint serves the domain's stored BimiHostedSvg, and this call only returns
            // the generated SVG without storing it.
            string logoUri = $"https://{hostname}/.well-known/bimi/{domain.Name}/logo.svg";
            (string txtName, string txtValue) = BimiRecordHelper.BuildDnsTxtRecord(domain.Name, req?.Selector ?? domain.BimiSelector, logoUri, domain.BimiAuthorityUrl);
            return Results.Ok(new
            {
                domain = domain.Name,
                svg,
                logoUri,
                dnsTxtName = txtName,
                dnsTxtValue = txtValue
            });
        });
    }

    private static string BareAddress(string from)
    {
        string trimmed = (from ?? string.Empty).Trim();
        int lt = trimmed.LastIndexOf('<');
        int gt = trimmed.LastIndexOf('>');
        // The last '<' and last '>' are used, and the brackets only count when '>' comes after
        // '<'; otherwise the whole trimmed string is kept.
        string bare = (lt >= 0 && gt > lt)
            ? trimmed.Substring(lt + 1, gt - lt - 1)
            : trimmed;
        return bare.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Loads the stored message by its SHA-256 blob key and returns the parsed message, its
    /// plain-text body and the delivery IP; a missing blob gives a null message, an empty body and
    /// a null IP, so training still runs on subject and sender only.
    /// </summary>
    private static async Task<(MimeMessage? Mime, string Body, System.Net.IPAddress? DeliveryIp)> ReadMimePlainBodyAndDeliveryIpAsync(
        IBlobStore blobStore, string sha256, CancellationToken ct)
    {
        await using Stream? stream = await blobStore.OpenReadAsync(sha256, ct).ConfigureAwait(false);
        if (stream is null)
        {
            return (null, string.Empty, null);
        }
        MimeMessage mime = await MimeMessage.LoadAsync(stream, ct).ConfigureAwait(false);

        // Extract the real delivery IP address from Received headers (the server injects "from ... ([x.x.x.x])")
        System.Net.IPAddress? deliveryIp = null;
        // Received headers are scanned in header order, and the first matching one that yields a
        // parsable address wins.
        foreach (var h in mime.Headers.Where(h => h.Id == MimeKit.HeaderId.Received))
        {
            // Only Received lines containing one of the two server-name markers are trusted, so
            // addresses in headers added by other hosts are not used.
            if (h.Value.Contains("Evribex", StringComparison.OrdinalIgnoreCase) || h.Value.Contains("SharpMailserver", StringComparison.OrdinalIgnoreCase))
            {
                var match = ReceivedIpRegex().Match(h.Value);
                if (match.Success && System.Net.IPAddress.TryParse(match.Groups[1].Value, out var ip))
                {
                    deliveryIp = ip;
                    break;
                }
            }
        }

        // The body text comes from the classifier's own extractor so training sees text prepared
        // the same way as in classification.
        return (mime, OnlineFtrlSpamClassifier.ExtractPlainText(mime), deliveryIp);
    }
}
