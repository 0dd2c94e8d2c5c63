/*
 * These are the HTTP handlers for the mail send queue, the SMTP queue settings, the transactional
 * send policy, the reputation shield and the public unsubscribe flow. Each admin handler starts by
 * resolving the caller with HttpAuthHelper.GetAuthenticatedPrincipalAsync and checking roles. Some
 * handlers also demand a security step-up before they call a settings or policy service and turn
 * its result into 200 or 400. The two unsubscribe handlers need no login and are driven only by
 * the token, which ReputationShieldService checks. A successful POST also records delivery insight
 * and, when an IEspTopicSuppressionCheck service is registered, a tenant-scoped topic suppression.
 */
#nullable disable

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    private sealed partial class Handlers
    {
        /// <summary>
        /// Tenant admins and server admins may cancel a single item, but a tenant admin may only
        /// cancel items of their own tenant. Ownership is checked before step-up, so a caller
        /// asking about another tenant's item gets 404 without being asked to step up. That 404
        /// matches the reply for an item that no longer exists.
        /// </summary>
        internal async Task<IResult> CancelQueueItemAsync(Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, IMailEventBus eventBus, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin))
            {
                return Results.StatusCode(403);
            }

            // A server admin skips the ownership lookup entirely, so for them a wrong or finished
            // id still reaches the store call below.
            if (!AdminRoles.IsServerAdmin(admin) && !await IsQueueItemOfTenantAsync(store, id, admin.TenantId, ct))
            {
                return Results.NotFound(new { error = "QUEUE_ITEM_NOT_FOUND", message = "Queue item is no longer active." });
            }
            if (await RequireSecuritySensitiveStepUpAsync(http, auth, admin, ct) is { } stepUpDenied)
            {
                return stepUpDenied;
            }

            // The status is saved first and the event is published afterwards, so listeners are
            // not told about a cancellation that failed to save. If the store call throws, nothing
            // is published or logged.
            await store.CompleteOrDeferQueueItemAsync(id, QueueItemStatus.Cancelled, null, "Cancelled by " + admin.Name, ct);
            eventBus.Publish(new QueueChangedEvent(id, QueueItemStatus.Cancelled, "Removed from queue by " + admin.Name));
            LogStepUpUsage(http, admin, "transactional:delete-queue", $"entrySwept={id}");
            return Results.Ok(new { ok = true });
        }

        /// <summary>
        /// Only server admins may clear the queue, and they must pass step-up first. Items are
        /// cancelled one by one. If one call throws partway through, earlier items stay cancelled
        /// with their events already published, and no step-up log entry is written.
        /// </summary>
        internal async Task<IResult> ClearQueueAsync(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, IMailEventBus eventBus, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null || admin.Role != AdminRole.ServerAdmin)
            {
                return Results.StatusCode(403);
            }
            if (await RequireSecuritySensitiveStepUpAsync(http, auth, admin, ct) is { } stepUpDenied)
            {
                return stepUpDenied;
            }

            // MaxBatchTotalSendUnits is the argument given to the listing. The returned cleared
            // count is the number of items this call cancelled, not a count of the queue before
            // clearing.
            var items = await store.ListActiveQueueAsync(MaxBatchTotalSendUnits, ct);
            int cleared = 0;
            foreach (var item in items)
            {
                await store.CompleteOrDeferQueueItemAsync(item.Id, QueueItemStatus.Cancelled, null, "Queue cleared by " + admin.Name, ct);
                eventBus.Publish(new QueueChangedEvent(item.Id, QueueItemStatus.Cancelled, "Queue cleared by " + admin.Name));
                cleared++;
            }
            LogStepUpUsage(http, admin, "transactional:clear-queue", $"removed={cleared}");

            return Results.Ok(new { ok = true, cleared });
        }

        /// <summary>
        /// Tenant admins and server admins can read these settings without step-up. This differs
        /// from the transactional policy reader below, which requires step-up.
        /// </summary>
        internal async Task<IResult> GetSmtpSettingsAsync(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SmtpQueueSettingsService smtpSettings, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin))
            {
                return Results.StatusCode(403);
            }

            return Results.Ok(smtpSettings.GetSnapshot());
        }

        /// <summary>
        /// Only server admins may write these settings, and no step-up is asked for here. A
        /// rejected update returns the service's error text to the client as the message.
        /// </summary>
        internal async Task<IResult> UpdateSmtpSettingsAsync(UpdateSmtpQueueSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SmtpQueueSettingsService smtpSettings, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null || admin.Role != AdminRole.ServerAdmin)
            {
                return Results.StatusCode(403);
            }

            var (ok, error, snapshot) = await smtpSettings.UpdateAsync(req, ct);
            return ok
                ? Results.Ok(snapshot)
                : Results.BadRequest(new { error = "INVALID_SMTP_SETTINGS", message = error });
        }

        /// <summary>
        /// Compliance auditors may read the policy as well as admins, but every reader must pass
        /// step-up, even though this is a read.
        /// </summary>
        internal async Task<IResult> GetTransactionalPolicyAsync(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TransactionalSendPolicyService txPolicy, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin && admin.Role != AdminRole.ComplianceAuditor))
            {
                return Results.StatusCode(403);
            }
            if (await RequireSecuritySensitiveStepUpAsync(http, auth, admin, ct) is { } stepUpDenied)
            {
                return stepUpDenied;
            }

            // The null argument is handed to the policy service unchanged; the same call is reused
            // by the counter reset handler when no rolling windows are cleared.
            var snapshot = await txPolicy.GetSnapshotAsync(null, ct);
            return Results.Ok(snapshot);
        }

        /// <summary>
        /// A missing principal gets a plain 403. An authenticated caller who is not a server admin
        /// gets the TenantScopeGuard.ServerAdminOnly result instead.
        /// </summary>
        internal async Task<IResult> UpdateTransactionalPolicyAsync(UpdateTransactionalSendPolicyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TransactionalSendPolicyService txPolicy, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null)
            {
                return Results.StatusCode(403);
            }
            if (!AdminRoles.IsServerAdmin(admin))
            {
                return TenantScopeGuard.ServerAdminOnly(null);
            }
            if (await RequireSecuritySensitiveStepUpAsync(http, auth, admin, ct) is { } stepUpDenied)
            {
                return stepUpDenied;
            }

            var (ok, error, snapshot) = await txPolicy.UpdatePolicyAsync(req, ct);
            // A saved change goes to the security audit log with who made it and from where.
            if (ok)
            {
                // GetService returns null when SecurityAuditLogService is not registered, and the
                // null-conditional call then skips the record. Rejected updates are never
                // recorded.
                http.RequestServices.GetService<SecurityAuditLogService>()?.Record(admin.Name, "transactional:policy-update", "PolicyMetadata:rate", http.Connection.RemoteIpAddress, null, admin.TenantId);
            }
            return ok
                ? Results.Ok(snapshot)
                : Results.BadRequest(new { error = "INVALID_TRANSACTIONAL_POLICY", message = error });
        }

        /// <summary>
        /// The preset is passed to the service without any check here, and this call has no
        /// ok/error result. Any failure surfaces as an exception, in which case the step-up log
        /// line is not written.
        /// </summary>
        internal async Task<IResult> ApplyTransactionalPresetAsync(ApplyTransactionalPresetRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TransactionalSendPolicyService txPolicy, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null)
            {
                return Results.StatusCode(403);
            }
            if (!AdminRoles.IsServerAdmin(admin))
            {
                return TenantScopeGuard.ServerAdminOnly(null);
            }
            if (await RequireSecuritySensitiveStepUpAsync(http, auth, admin, ct) is { } stepUpDenied)
            {
                return stepUpDenied;
            }

            // The step-up log is written only after the preset call returns. An exception from the
            // service therefore leaves no log entry.
            var snapshot = await txPolicy.ApplyPresetAsync(req.Preset, ct);
            LogStepUpUsage(http, admin, "transactional:preset", $"preset={req.Preset}");
            return Results.Ok(snapshot);
        }

        /// <summary>
        /// Step-up happens before the request body is validated, so a request with neither flag set
        /// still costs the caller a step-up before it receives 400.
        /// </summary>
        internal async Task<IResult> ResetTransactionalCountersAsync(ResetTransactionalCountersRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TransactionalSendPolicyService txPolicy, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null)
            {
                return Results.StatusCode(403);
            }
            if (!AdminRoles.IsServerAdmin(admin))
            {
                return TenantScopeGuard.ServerAdminOnly(null);
            }
            if (await RequireSecuritySensitiveStepUpAsync(http, auth, admin, ct) is { } stepUpDenied)
            {
                return stepUpDenied;
            }

            // For example, clearRollingWindows=false with clearApprovalAudits=false is rejected.
            // If only clearApprovalAudits is true, the request passes this check but the handler
            // just returns the current snapshot.
            if (!req.ClearRollingWindows && !req.ClearApprovalAudits)
            {
                return Results.BadRequest(new { error = "Choose clearRollingWindows and/or clearApprovalAudits (or both)." });
            }

            // The key given selects which provider or bucket counters are reset. The program keeps
            // no transactional approval records, so ClearApprovalAudits has nothing to clear.
            var snapshot = req.ClearRollingWindows
                ? await txPolicy.ResetCountersAsync(req.ProviderOrBucketKey, ct)
                : await txPolicy.GetSnapshotAsync(null, ct);
            // All three request values are logged as sent, including approvals=True even though no
            // approval data is changed.
            LogStepUpUsage(http, admin, "transactional:reset-counters", $"key={req.ProviderOrBucketKey} rolling={req.ClearRollingWindows} approvals={req.ClearApprovalAudits}");
            return Results.Ok(snapshot);
        }

        /// <summary>
        /// This handler needs no login. The language comes from the anonymous request, and the
        /// optional topic comes from the query string. hasTopicPrefs only tells the page builder
        /// whether an IEspTopicSuppressionCheck service is registered.
        /// </summary>
        internal IResult GetUnsubscribePage(string token, HttpContext http, UserLanguageService languages, ReputationShieldService reputationShield)
        {
            string lang = languages.ForAnonymous(http);
            string topicId = http.Request.Query["topic"].FirstOrDefault();
            bool hasTopicPrefs = http.RequestServices.GetService<IEspTopicSuppressionCheck>() != null;

            // A token that fails inspection, or passes but yields a null payload, is rendered as
            // an error page with status 400. "-" stands in for the sender domain on that page.
            if (!reputationShield.TryInspectUnsubscribeToken(token, out UnsubscribeTokenPayload payload) || payload == null)
            {
                return Results.Content(
                    BuildUnsubscribeHtmlPage(lang, false, false, token, "-", null, I18n.T(lang, "server.unsubscribe.invalidOrExpired", null), topicId, false),
                    "text/html; charset=utf-8", null, 400);
            }

            // Passing null as the status code leaves the default 200. The page is shown as valid
            // but not yet unsubscribed (the third argument is false), with the sender domain and
            // recipient taken from the token.
            return Results.Content(
                BuildUnsubscribeHtmlPage(lang, true, false, token, payload.SenderDomain, payload.RecipientEmail, null, topicId, hasTopicPrefs),
                "text/html; charset=utf-8", null, null);
        }

        /// <summary>
        /// Accepts both browser form posts and automated one-click posts. The form fields
        /// List-Unsubscribe, email and topic are read only when the body is form-encoded. A topic
        /// in the query string takes precedence over one in the form.
        /// </summary>
        internal async Task<IResult> PostUnsubscribeAsync(string token, HttpContext http, IMailStore mailStore, ReputationShieldService reputationShield, DeliveryInsightService insight, UserLanguageService languages, CancellationToken ct)
        {
            string lang = languages.ForAnonymous(http);
            string submittedEmail = null;
            string topicId = http.Request.Query["topic"].FirstOrDefault();
            bool isOneClickAutomated = false;
            bool hasTopicPrefs = http.RequestServices.GetService<IEspTopicSuppressionCheck>() != null;

            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync(ct);
                // The RFC 8058 one-click body is List-Unsubscribe=One-Click. Seeing "One-Click"
                // anywhere in that field marks the request as automated. That forces JSON replies
                // whatever the Accept header says.
                if (form.TryGetValue("List-Unsubscribe", out var listUnsubscribe) && listUnsubscribe.ToString().Contains("One-Click", StringComparison.OrdinalIgnoreCase))
                {
                    isOneClickAutomated = true;
                }
                if (form.TryGetValue("email", out var emailValue) && !string.IsNullOrWhiteSpace(emailValue))
                {
                    submittedEmail = emailValue.ToString().Trim();
                }
                // The form topic is used only when the query string gave none. For example,
                // ?topic=news together with topic=promo in the form keeps news.
                if (string.IsNullOrWhiteSpace(topicId) && form.TryGetValue("topic", out var topicValue) && !string.IsNullOrWhiteSpace(topicValue))
                {
                    topicId = topicValue.ToString().Trim();
                }
            }

            string accept = http.Request.Headers.Accept.ToString();
            // For example, a browser post with Accept text/html and no List-Unsubscribe field gets
            // HTML. The same post carrying List-Unsubscribe=One-Click gets JSON.
            bool wantsHtml = !isOneClickAutomated && accept.Contains("text/html", StringComparison.OrdinalIgnoreCase);

            // The remote IP is passed as text, or as null when the connection has none. The email
            // returned on success may differ from the submitted one and may be null; later steps
            // that need it are skipped when it is null.
            var (ok, email, failure) = await reputationShield.ProcessOneClickUnsubscribeAsync(token, submittedEmail, http.Connection.RemoteIpAddress?.ToString(), ct);
            if (!ok)
            {
                if (wantsHtml)
                {
                    // The token is inspected again only to pick the page. A readable token leads
                    // to a form asking for an email. An unreadable one leads to the invalid-link
                    // text with topic options hidden. The Boolean result is ignored because a null
                    // payload carries the same meaning.
                    reputationShield.TryInspectUnsubscribeToken(token, out UnsubscribeTokenPayload payload);
                    return Results.Content(
                        BuildUnsubscribeHtmlPage(
                            lang,
                            payload != null,
                            false,
                            token,
                            payload?.SenderDomain ?? "-",
                            payload?.RecipientEmail,
                            payload == null
                                ? I18n.T(lang, "server.unsubscribe.invalidText", null)
                                : I18n.T(lang, "server.unsubscribe.enterEmail", null),
                            topicId,
                            payload != null && hasTopicPrefs),
                        "text/html; charset=utf-8", null, 400);
                }
                return Results.BadRequest(new { ok = false, error = "UNSUBSCRIBE_FAILED", message = failure });
            }

            // The token is read a third time on success to get SendId and SenderDomain. SendId
            // must be a Guid in "N" format, which is 32 hex digits without hyphens; otherwise no
            // insight record is made and no send lookup happens.
            Guid? parsedSendId = null;
            reputationShield.TryInspectUnsubscribeToken(token, out UnsubscribeTokenPayload unsubPayload);
            if (Guid.TryParseExact(unsubPayload?.SendId, "N", out Guid sendId))
            {
                parsedSendId = sendId;
                if (email != null)
                {
                    await insight.RecordUnsubscribeAsync(sendId, email, ct);
                }
            }

            // The tenant for topic suppression comes from the stored send first and from the
            // sender domain's record second. If neither yields a tenant, no suppression is
            // recorded, but the response below still reports success.
            if (email != null)
            {
                var topicCheck = http.RequestServices.GetService<IEspTopicSuppressionCheck>();
                if (topicCheck != null)
                {
                    Guid? tenantId = null;
                    if (parsedSendId.HasValue)
                    {
                        var send = await insight.Store.GetSendAsync(parsedSendId.Value, DeliveryAccessFilter.All, ct);
                        tenantId = send?.TenantId;
                    }
                    if (!tenantId.HasValue && !string.IsNullOrWhiteSpace(unsubPayload?.SenderDomain))
                    {
                        var domain = await mailStore.GetDomainByNameAsync(unsubPayload.SenderDomain, ct);
                        tenantId = domain?.TenantId;
                    }
                    if (tenantId.HasValue)
                    {
                        // A blank topic is passed as null and any other value is trimmed; the send
                        // id is passed along when one was parsed.
                        await topicCheck.RecordTopicOrMarketingUnsubscribeAsync(tenantId.Value, email, string.IsNullOrWhiteSpace(topicId) ? null : topicId.Trim(), parsedSendId, ct);
                    }
                }
            }

            if (wantsHtml)
            {
                return Results.Content(
                    BuildUnsubscribeHtmlPage(lang, true, true, token, unsubPayload?.SenderDomain ?? "-", email, null, topicId, hasTopicPrefs),
                    "text/html; charset=utf-8", null, null);
            }

            // The JSON reply echoes the email the service returned and the trimmed topic, or null
            // when no topic was given.
            return Results.Ok(new { ok = true, email, topic = string.IsNullOrWhiteSpace(topicId) ? null : topicId.Trim() });
        }

        /// <summary>
        /// Tenant admins, server admins and compliance auditors can read the shield without
        /// step-up. The Boolean passed to GetSnapshot is true only for the ServerAdmin role, so the
        /// other two roles get the other snapshot variant.
        /// </summary>
        internal async Task<IResult> GetReputationShieldAsync(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin && admin.Role != AdminRole.ComplianceAuditor))
            {
                return Results.StatusCode(403);
            }

            return Results.Ok(reputationShield.GetSnapshot(admin.Role == AdminRole.ServerAdmin));
        }

        /// <summary>
        /// Limited to server admins, with no step-up and no audit log. The role comparison passed
        /// to the service is evaluated separately from the AdminRoles.IsServerAdmin gate above.
        /// </summary>
        internal async Task<IResult> UpdateReputationShieldAsync(UpdateReputationShieldDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null)
            {
                return Results.StatusCode(403);
            }
            if (!AdminRoles.IsServerAdmin(admin))
            {
                return TenantScopeGuard.ServerAdminOnly(null);
            }

            // On failure the service's error text is returned under INVALID_REPUTATION_POLICY. On
            // success the new snapshot is returned.
            var (ok, error, snapshot) = await reputationShield.UpdatePolicyAsync(req, admin.Role == AdminRole.ServerAdmin, ct);
            return ok
                ? Results.Ok(snapshot)
                : Results.BadRequest(new { error = "INVALID_REPUTATION_POLICY", message = error });
        }

        internal async Task<IResult> ApplyReputationPresetAsync(ApplyReputationPresetRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null)
            {
                return Results.StatusCode(403);
            }
            if (!AdminRoles.IsServerAdmin(admin))
            {
                return TenantScopeGuard.ServerAdminOnly(null);
            }

            // Like the transactional preset, the preset value goes to the service unchecked and
            // there is no ok/error result to map to 400.
            var snapshot = await reputationShield.ApplyPresetAsync(req.Preset, admin.Role == AdminRole.ServerAdmin, ct);
            return Results.Ok(snapshot);
        }

        internal async Task<IResult> UnlockCircuitBreakerAsync(UnlockCircuitBreakerRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct)
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin == null)
            {
                return Results.StatusCode(403);
            }
            if (!AdminRoles.IsServerAdmin(admin))
            {
                return TenantScopeGuard.ServerAdminOnly(null);
            }

            // ResetRollingStats is forwarded as given. There is no step-up or usage log for this
            // unlock, unlike the queue and transactional handlers.
            var snapshot = await reputationShield.UnlockCircuitBreakerAsync(req.ResetRollingStats, admin.Role == AdminRole.ServerAdmin, ct);
            return Results.Ok(snapshot);
        }
    }
}
