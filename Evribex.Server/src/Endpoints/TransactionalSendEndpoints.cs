using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    private const int MaxIdempotencyEntries = 10_000;

/// <summary>
/// Input with no '&lt;' is returned as given, with no name, and is not trimmed or validated. A
/// bracketed form whose parsed address has no '@' also falls back to the raw string.
/// </summary>
public static (string Address, string? Name) SplitFrom(string from)
{
    if (string.IsNullOrWhiteSpace(from) || !from.Contains('<'))
    {
        return (from, null);
    }
    return MimeKit.MailboxAddress.TryParse(from.Trim(), out var mb) && mb.Address.Contains('@')
        ? (mb.Address, string.IsNullOrWhiteSpace(mb.Name) ? null : mb.Name)
        : (from, null);
}

    public static string? ParseReplyTo(IReadOnlyList<string>? input, out List<MimeKit.MailboxAddress>? replyTo) =>
        Evribex.Server.Services.LocalMailDeliveryAndComposeService.ParseReplyTo(input, out replyTo);

    public const int MaxBatchTotalSendUnits = 1000;
    public const int MaxFromNameLength = 100;

    private static string ComputeIdempotencyFingerprint(
        string? fromAddress,
        string? fromName,
        IReadOnlyList<string> to,
        IReadOnlyList<string> cc,
        IReadOnlyList<string> bcc,
        string? subject,
        IReadOnlyList<MimeKit.MailboxAddress>? replyTo = null,
        bool requestDeliveryReceipt = false,
        bool requestReadReceipt = false,
        DateTimeOffset? scheduledUtc = null,
        Guid? templateId = null,
        string? templateSlug = null)
    {
        var sb = new StringBuilder(256);
        sb.Append((fromAddress ?? string.Empty).Trim().ToLowerInvariant()).Append('\n');
        sb.Append(fromName ?? string.Empty).Append('\n');
        foreach (var t in to ?? []) sb.Append(t.Trim().ToLowerInvariant()).Append(',');
        sb.Append('\n');
        foreach (var t in cc ?? []) sb.Append(t.Trim().ToLowerInvariant()).Append(',');
        sb.Append('\n');
        foreach (var t in bcc ?? []) sb.Append(t.Trim().ToLowerInvariant()).Append(',');
        sb.Append('\n');
        sb.Append(subject ?? string.Empty);
        if (replyTo is not null && replyTo.Count > 0)
        {
            sb.Append('\n');
            foreach (var r in replyTo) sb.Append(r.Name ?? string.Empty).Append('<').Append(r.Address.ToLowerInvariant()).Append(">,");
        }
        if (requestDeliveryReceipt || requestReadReceipt)
        {
            // Both flags are written once either is set, so a delivery-only request
            // ("dsn=1,mdn=0") never matches a read-only one ("dsn=0,mdn=1").
            sb.Append("\ndsn=").Append(requestDeliveryReceipt ? '1' : '0').Append(",mdn=").Append(requestReadReceipt ? '1' : '0');
        }
        // Whole seconds only: two schedule times within the same second give the same fingerprint.
        if (scheduledUtc is not null) sb.Append("\nsched=").Append(scheduledUtc.Value.ToUnixTimeSeconds());
        if (templateId is not null || !string.IsNullOrWhiteSpace(templateSlug))
        {
            // The id is written as 32 hex digits with no hyphens, then ':' and the slug, so either
            // part alone still yields a distinct segment.
            sb.Append("\ntpl=").Append(templateId?.ToString("N") ?? string.Empty).Append(':').Append(templateSlug ?? string.Empty);
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// The response's delivery fields (sendId · batchId · tags · metadata · recipients), always
    /// present. <c>ctx == null</c> (sends that created no per-recipient rows) yields the
    /// fields with null/empty values.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object?> DeliveryFields(DeliverySendContext? ctx)
    {
        return ctx is null
            ? new System.Collections.Generic.Dictionary<string, object?>
            {
                ["sendId"] = null, ["batchId"] = null, ["tags"] = Array.Empty<string>(), ["metadata"] = null,
                ["recipients"] = Array.Empty<object?>(),
            }
            : new System.Collections.Generic.Dictionary<string, object?>
            {
                ["sendId"] = ctx.SendId, ["batchId"] = ctx.BatchId, ["tags"] = ctx.Tags,
                ["metadata"] = DeliveryInsightService.ParseMetadata(ctx.MetadataJson),
                ["recipients"] = ctx.Recipients.Select(r => new { id = r.RecipientId, address = r.Mailbox, status = r.State }).ToList(),
            };
    }

    /// <summary>The endpoint's anonymous result body merged with the delivery fields.</summary>
    private static IResult OkWithDelivery(object body, DeliverySendContext? ctx)
    {
        var merged = body.GetType().GetProperties()
            .ToDictionary(p => p.Name, p => (object?)p.GetValue(body), StringComparer.Ordinal);
        // Delivery fields overwrite any body property with the same name.
        foreach (var kv in DeliveryFields(ctx)) merged[kv.Key] = kv.Value;
        return Results.Ok(merged);
    }

    /// <summary>
    /// Expired entries go first. If more than 10,000 remain, the entries expiring soonest are
    /// removed, plus 256 extra so the next inserts don't trigger another trim at once. Example:
    /// 10,300 left removes 556 and leaves 9,744. TryRemove tolerates entries that another thread
    /// has already removed.
    /// </summary>
    private static void SweepIdempotencyCache(DateTimeOffset now)
    {
        foreach (var kv in IdempotencyCache)
        {
            if (kv.Value.ExpiresAtUtc <= now) IdempotencyCache.TryRemove(kv.Key, out _);
        }
        if (IdempotencyCache.Count <= MaxIdempotencyEntries) return;
        foreach (var kv in IdempotencyCache.OrderBy(x => x.Value.ExpiresAtUtc).Take(IdempotencyCache.Count - MaxIdempotencyEntries + 256))
        {
            IdempotencyCache.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>v0.2.0: layer the topic into List-Unsubscribe. A bracketed unsubscribe
    /// target from the shield gains a <c>topic</c> query param; a value that isn't a
    /// single bracketed target is returned unchanged.
    /// With no topic the shield's headers are returned unchanged.</summary>
    internal static IReadOnlyDictionary<string, string> BuildUnsubscribeHeadersWithTopic(
        ReputationShieldService reputationShield,
        string? singleExternalRecipient,
        string senderAddress,
        string? effectiveCategory,
        string? fallbackServerHost,
        Guid? sendId,
        string? topicId)
    {
        var baseHeaders = reputationShield.BuildOneClickUnsubscribeHeaders(
            singleExternalRecipient, senderAddress, effectiveCategory, fallbackServerHost, sendId);
        if (string.IsNullOrWhiteSpace(topicId)
            || !baseHeaders.TryGetValue("List-Unsubscribe", out var value)
            || !value.StartsWith('<') || !value.EndsWith('>'))
        {
            return baseHeaders;
        }
        var t = topicId.Trim();
        var inner = value[1..^1];
        var joiner = inner.Contains('?') ? "&" : "?";
        // The copy keeps every other shield header, and header names still match
        // case-insensitively.
        return new Dictionary<string, string>(baseHeaders, StringComparer.OrdinalIgnoreCase)
        {
            ["List-Unsubscribe"] = $"<{inner}{joiner}topic={Uri.EscapeDataString(t)}>"
        };
    }

    /// <summary>
    /// Resolve the SEND caller: an API key (<c>X-Api-Key</c>) wins, else the
    /// session/Bearer dashboard sender. Returns the authenticated sender
    /// principal plus the owner that the message is charged to and, for a plan-only
    /// key (v0.2.0 "tenant mode"), the key's id.
    /// On failure returns any error result in the error tuple. Shared by the
    /// transactional-send and batch-send endpoints.
    /// </summary>
    internal static async Task<(Principal? Sender, Guid? OwnerId, Guid? SendKeyId, IResult? Error)> ResolveSendCallerAsync(
        HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService webAuth,
        ProtocolAuthenticator protoAuth, CancellationToken ct)
    {
        Principal? senderPrincipal = null;
        var apiScopes = http.RequestServices.GetService<ApiKeyScopeService>();
        // A present X-Api-Key header is final. If that key fails, session and Bearer are not
        // tried, and the caller gets 401.
        if (http.Request.Headers.TryGetValue("X-Api-Key", out var hdr) && !string.IsNullOrWhiteSpace(hdr))
        {
            var result = await protoAuth.AuthenticateApiKeyAsync(hdr.ToString(), http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            if (result.Principal is not null)
            {
                senderPrincipal = result.Principal;
            }
        }
        else
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, webAuth, mailStore, ct).ConfigureAwait(false);
            if (principal is not null)
            {
                senderPrincipal = principal;
            }
            else
            {
                // A v1 access token (v0.2.0 "API key scopes"): honoured as a
                // key-tier caller narrowed by its scopes, like the X-Api-Key path.
                var bearer = HttpAuthHelper.ExtractRawToken(http);
                if (bearer is { Length: > 0 })
                {
                    // Only the "nxat_" prefix marks an access token, and only when
                    // ApiKeyScopeService is registered. Any other Bearer value is tried as an API
                    // key.
                    if (apiScopes is not null && bearer.StartsWith("nxat_", StringComparison.Ordinal))
                    {
                        var tok = await apiScopes.ReadAccessTokenAsync(bearer, ct).ConfigureAwait(false);
                        if (tok is null)
                        {
                            return (null, null, null, PublicApiV1Auth.Unauthorized("INVALID_TOKEN", "Access token is invalid or expired."));
                        }
                        if (!ApiScopes.Grants(tok.Value.Scopes, "mail.send"))
                        {
                            return (null, null, null, PublicApiV1Auth.Error(403, "INSUFFICIENT_SCOPE", "This token lacks the scope \"mail.send\".", new Dictionary<string, object?> { ["requiredScope"] = "mail.send" }));
                        }
                        var tokKey = await mailStore.GetPrincipalByIdAsync(tok.Value.KeyId, ct).ConfigureAwait(false);
                        // The v1 token inherits its API key's IP allowlist, so a minted
                        // token can't be used from outside the key's allowed ranges.
                        if (tokKey is { Type: PrincipalType.ApiKey, IsActive: true, DeletedAtUtc: null } &&
                            (await mailStore.ListAppPasswordsAsync(tokKey.Id, ct).ConfigureAwait(false)) is { Count: > 0 } tokKeys &&
                            !tokKeys.All(p => p.ExpiresAtUtc is { } kexp && kexp <= DateTimeOffset.UtcNow) &&
                            tokKeys.Any(p => !(p.ExpiresAtUtc is { } aexp && aexp <= DateTimeOffset.UtcNow) &&
                                ApiKeyScopeService.CidrAllows(http.Connection.RemoteIpAddress, p.AllowedCidrs)))
                        {
                            senderPrincipal = tokKey;
                        }
                    }
                    else
                    {
                        var result = await protoAuth.AuthenticateApiKeyAsync(bearer, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
                        if (result.Principal is not null)
                        {
                            senderPrincipal = result.Principal;
                        }
                    }
                }
            }
        }
        if (senderPrincipal is null)
        {
            return (null, null, null, Results.Unauthorized());
        }
        // A per-key-scoped key (v0.2.0 "API key scopes") must hold mail.send too.
        if (senderPrincipal.Type == PrincipalType.ApiKey && apiScopes is not null && !apiScopes.AllowsMailSend(senderPrincipal.Id))
        {
            return (null, null, null, PublicApiV1Auth.Error(403, "INSUFFICIENT_SCOPE", "This key lacks the scope \"mail.send\".", new Dictionary<string, object?> { ["requiredScope"] = "mail.send" }));
        }
        // v0.2.0 tenant mode: a plan-only key/token is not a mailbox, so it is not the
        // owner; the key itself is kept as the send's key id.
        var ownerId = senderPrincipal.Type != PrincipalType.ApiKey ? senderPrincipal.Id : (Guid?)null;
        var sendKeyId = senderPrincipal.Type == PrincipalType.ApiKey ? senderPrincipal.Id : (Guid?)null;
        // v0.2.0 "act as user": a key that isn't in tenant mode charges its own user; a
        // tenant-mode key may name the user being acted for via X-Evribex-Act-As, which
        // the shared resolver confirms. The key stays the send's key id (audit).
        if (sendKeyId is not null && apiScopes?.Get(sendKeyId.Value) is { } keyEntry)
        {
            if (!keyEntry.IsTenantMode)
            {
                ownerId = keyEntry.UserId;
            }
            else
            {
                // The header is trimmed and lowercased before lookup. Missing or blank means no
                // act-as.
                var actAs = http.Request.Headers["X-Evribex-Act-As"].ToString().Trim().ToLowerInvariant();
                if (actAs.Length > 0)
                {
                    var (actTarget, actErr) = await PublicApiV1Auth.ResolveTenantActAsAsync(mailStore, keyEntry, senderPrincipal, actAs, ct).ConfigureAwait(false);
                    if (actTarget is not null)
                    {
                        ownerId = actTarget.Id;
                    }
                    else
                    {
                        // A resolved account outside the key's tenant, or an active user
                        // the key may not act for, fails with the resolver's error. Any
                        // other case falls back to sending without an owner, with a
                        // Warning response header.
                        var resolved = actAs.Contains('@')
                            ? await mailStore.GetPrincipalByAddressAsync(actAs, ct).ConfigureAwait(false)
                            : null;
                        // Same tenant but inactive, deleted or not a mailbox also takes the
                        // warning path, not an error.
                        if (resolved is not null && (resolved.TenantId != senderPrincipal.TenantId || (resolved is { Type: PrincipalType.User, IsActive: true, DeletedAtUtc: null } && !PublicApiV1Auth.MayActFor(keyEntry, resolved))))
                        {
                            return (null, null, null, actErr);
                        }
                        http.Response.Headers["X-Evribex-Act-As-Warning"] = "act-as user not found in the tenant of this key; sent without an owner";
                    }
                }
            }
        }
        return (senderPrincipal, ownerId, sendKeyId, null);
    }

    /// <summary>
    /// One context object for the whole batch endpoint: resolve the per-key
    /// "From" once, snapshot the account reputation shield once, and preload the
    /// application's suppression rows for every recipient in a single query.
    /// </summary>
    internal static async Task<BatchSendContext> BuildBatchSendContextAsync(
        IServiceProvider services, Principal senderPrincipal, Guid? ownerId, Guid? sendKeyId,
        IEnumerable<string> allRawRecipients, CancellationToken ct)
    {
        var mailStore = services.GetRequiredService<IMailStore>();
        var reputationShield = services.GetRequiredService<ReputationShieldService>();
        var insight = services.GetRequiredService<DeliveryInsightService>();

        var resolvedKeySender = false;
        string? defaultKeySender = null;
        // Only plan-only principals whose name starts with "apikey-" (any case) get a default
        // sender. It is the first enabled address in list order, lowercased.
        if (senderPrincipal.Type == PrincipalType.ApiKey && senderPrincipal.Name.StartsWith("apikey-", StringComparison.OrdinalIgnoreCase))
        {
            var addrs = await mailStore.ListAddressesAsync(senderPrincipal.Id, ct).ConfigureAwait(false);
            var active = addrs.Where(a => a.IsEnabled).ToArray();
            if (active.Length > 0)
            {
                defaultKeySender = active[0].Address.ToLowerInvariant();
            }
            // Set even when no address is enabled. A null hint with this flag true means the
            // lookup ran and found nothing.
            resolvedKeySender = true;
        }

        // Per-recipient app-suppression rows for the application: tenant mode
        // charges the OWNER's apps (sendKeyId != null).
        var suppressionScope = DeliveryInsightService.SuppressionScope(sendKeyId, ownerId);
        Dictionary<string, DeliverySuppressionRecord>? preloadedAppSuppressions = null;
        if (suppressionScope is { } suppApp)
        {
            // Recipients are normalised (trimmed, bare address, lowercased, must contain '@',
            // deduplicated) before the single suppression query.
            var emails = allRawRecipients.Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => MailDeliveryPipeline.ExtractBareEmail(r.Trim()).ToLowerInvariant())
                .Where(r => r.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // No valid addresses means no query and an empty map. With no suppression scope the
            // map stays null, not empty.
            preloadedAppSuppressions = emails.Length == 0
                ? new Dictionary<string, DeliverySuppressionRecord>(StringComparer.OrdinalIgnoreCase)
                : await insight.GetAppSuppressionsAsync(suppApp, emails, ct).ConfigureAwait(false);
        }

        return new BatchSendContext
        {
            DefaultApiKeySenderResolved = resolvedKeySender,
            DefaultApiKeySenderHint = defaultKeySender,
            ReputationSnapshot = reputationShield.GetSnapshot(),
            PreloadedAppSuppressions = preloadedAppSuppressions,
        };
    }
}
