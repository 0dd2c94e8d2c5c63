/*
 * Routes received mail to tenant webhooks by recipient pattern. Route create, replace and delete
 * validate input, seal the signing secret with the keyring and write through the cluster state
 * store, and every read uses that store's Current snapshot. During receipt, MatchRecipient picks a
 * route per recipient, then DispatchInboundAsync builds one JSON payload per matched recipient and
 * posts it once inline. A failed post goes onto the in-memory retry queue and releases the
 * semaphore; ExecuteAsync loads cluster state first, then drains that queue whenever woken or
 * every 15 seconds. Each delivery also lands in a capped per-route ledger that GetDeliveries
 * reads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;
using Evribex.Storage.Indexing;
using RouteMode = Evribex.Core.Domain.InboundParseMatchMode;

namespace Evribex.Server.Services;

/// <summary>
/// Inbound Parse: routes that hand mail received for a recipient pattern of a tenant's domain to a
/// webhook. Routes live in a cluster-wide state document (secrets sealed under the keyring); the
/// delivery ledger and the retry queue live in memory on the receiving node. Webhook requests are
/// signed like the outbound webhooks (<see cref="WebhookService.Sign"/>) and use the same guarded
/// HTTP client.
/// </summary>
public sealed class InboundParseService : BackgroundService, IInboundParseGateway
{
    /// <summary>
    /// Used for both ProtectAsync and UnprotectAsync, so sealing and unsealing must agree on it.
    /// </summary>
    public const string SecretPurpose = "inbound-parse-secret";
    /// <summary>
    /// Counted per tenant across all its domains, and checked only when a route is created.
    /// </summary>
    private const int MaxRoutesPerTenant = 100;
    /// <summary>
    /// Ledger size per route; AddToLedger drops the oldest entries beyond it.
    /// </summary>
    private const int MaxLedgerPerRoute = 100;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    private readonly ClusterJsonStateStore<InboundParseState> _state;
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _http;
    private readonly WebhookService _webhooks;
    private readonly ILogger<InboundParseService> _logger;
    /// <summary>
    /// Keyed by route id; it lives only in this node's memory and is cleared when the route is
    /// deleted through this node.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<InboundParseDelivery>> _ledger = new();
    /// <summary>
    /// Each entry keeps the route as it was when queued; the loop looks up the current route by its
    /// id before retrying.
    /// </summary>
    private readonly ConcurrentQueue<(InboundParseDelivery Delivery, InboundParseRoute Route)> _retry = new();
    /// <summary>
    /// Starts at 0; AttemptAsync releases it to wake ExecuteAsync before its 15-second wait ends.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);

    public sealed class InboundParseState
    {
        public int Version { get; set; } = 1;
        public List<InboundParseRoute> Routes { get; set; } = [];
    }

    public InboundParseService(IClusterCoordinator cluster, IMailEventBus eventBus, IMailStore store, ServerSecretKeyring keyring,
        IHttpClientFactory http, WebhookService webhooks, IOptions<StorageOptions> storage, ILogger<InboundParseService> logger)
    {
        _store = store; _eventBus = eventBus; _keyring = keyring; _http = http; _webhooks = webhooks; _logger = logger;
        // Routes persist in inbound-parse.json under the data directory and are shared across the
        // cluster under the given key and name.
        _state = new ClusterJsonStateStore<InboundParseState>(Path.Combine(storage.Value.DataDirectory, "inbound-parse.json"),
            "inbound-parse:routes:v1", "inbound-parse", cluster, logger, StateJson);
    }

    // ===== routes =====

    public IReadOnlyList<InboundParseRoute> ListRoutes(Guid tenantId, Guid? domainId) =>
        [.. _state.Current.Routes.Where(r => r.TenantId == tenantId && (domainId is null || r.DomainId == domainId))
            .OrderBy(r => r.DomainName, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.CreatedAtUtc)];

    /// <summary>
    /// Tenant-scoped lookup, so a route id owned by another tenant yields null.
    /// </summary>
    public InboundParseRoute? GetRoute(Guid tenantId, Guid id) =>
        _state.Current.Routes.FirstOrDefault(r => r.Id == id && r.TenantId == tenantId);

    /// <summary>
    /// Creates or replaces a route. The secret is returned in plain text only when it was generated
    /// or supplied by this call. <paramref name="requiredDomainId"/> confines a domain-bound caller.
    /// </summary>
    public async Task<(InboundParseRoute? Row, string? Secret, string? Code, string? Message)> UpsertRouteAsync(
        Guid tenantId, UpsertInboundParseRouteInput input, Guid? requiredDomainId, CancellationToken ct)
    {
        // Patterns are stored trimmed and lowercased, which the exact and wildcard comparisons in
        // FindRoute rely on.
        var pattern = (input.RecipientPattern ?? string.Empty).Trim().ToLowerInvariant();
        var at = pattern.LastIndexOf('@');
        // Needs a non-empty local part and domain around the last '@': "@example.org" and "info@"
        // are rejected, while "*@example.org" passes.
        if (at <= 0 || at == pattern.Length - 1)
            return (null, null, "INVALID_PATTERN", "recipientPattern must look like local@domain (the local part may contain *).");
        // The domain part must name a stored domain that belongs to this tenant.
        var domainName = pattern[(at + 1)..];
        var domain = await _store.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false);
        if (domain is null || domain.TenantId != tenantId)
            return (null, null, "DOMAIN_FORBIDDEN", $"The domain {domainName} does not belong to this tenant.");
        // A caller bound to one domain can only create or replace routes on that domain.
        if (requiredDomainId is Guid bound && domain.Id != bound)
            return (null, null, "DOMAIN_FORBIDDEN", "The API key is bound to another domain.");
        var urlError = _webhooks.ValidateUrl(input.WebhookUrl ?? string.Empty);
        if (urlError is not null)
            return (null, null, "INVALID_WEBHOOK_URL", urlError);
        if (input.Mode is not (RouteMode.WebhookOnly or RouteMode.StoreAndWebhook))
            return (null, null, "INVALID_MODE", "mode must be 'webhookOnly' or 'storeAndWebhook'.");
        if (input.MaxAttachmentBytes is < 0)
            return (null, null, "INVALID_REQUEST", "maxAttachmentBytes must not be negative.");

        var current = _state.Current.Routes;
        // An input Id that matches no route creates a new route under that Id.
        var existing = input.Id is Guid id ? current.FirstOrDefault(r => r.Id == id) : null;
        // An Id owned by another tenant is refused, so one tenant cannot overwrite another
        // tenant's route.
        if (existing is not null && existing.TenantId != tenantId)
            return (null, null, "ROUTE_ID_CONFLICT", "Route ID is already in use.");
        // Patterns are unique per tenant, not counting the route being replaced.
        if (current.Any(r => r.TenantId == tenantId && r.Id != existing?.Id && r.RecipientPattern == pattern))
            return (null, null, "ROUTE_PATTERN_EXISTS", $"A route for {pattern} already exists.");
        // The limit only blocks creation, so a route can still be replaced when the tenant is at
        // the limit.
        if (existing is null && current.Count(r => r.TenantId == tenantId) >= MaxRoutesPerTenant)
            return (null, null, "ROUTE_LIMIT", $"At most {MaxRoutesPerTenant} routes per tenant.");

        string? plainSecret = null;
        string? sealedSecret = null;
        // A secret is set when one is supplied or the route is new; otherwise the existing sealed
        // secret is kept and Secret is returned as null.
        if (!string.IsNullOrWhiteSpace(input.Secret) || existing is null)
        {
            // Generated secrets are "whsec_" followed by 48 lowercase hex characters from 24
            // random bytes.
            plainSecret = string.IsNullOrWhiteSpace(input.Secret)
                ? "whsec_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24))
                : input.Secret.Trim();
            sealedSecret = await _keyring.ProtectAsync(SecretPurpose, plainSecret, ct).ConfigureAwait(false);
        }

        var now = DateTimeOffset.UtcNow;
        // Domain id and name come from the stored domain record. MaxAttachmentBytes falls back to
        // the existing value, then to 5 MiB (5,242,880 bytes), and CreatedAtUtc survives a
        // replacement.
        var row = new InboundParseRoute
        {
            Id = existing?.Id ?? input.Id ?? Guid.CreateVersion7(),
            TenantId = tenantId,
            DomainId = domain.Id,
            DomainName = domain.Name,
            Name = string.IsNullOrWhiteSpace(input.Name) ? pattern : input.Name.Trim(),
            RecipientPattern = pattern,
            Mode = input.Mode,
            WebhookUrl = input.WebhookUrl!.Trim(),
            SecretProtected = sealedSecret ?? existing!.SecretProtected,
            IncludeRawMime = input.IncludeRawMime,
            MaxAttachmentBytes = input.MaxAttachmentBytes ?? existing?.MaxAttachmentBytes ?? 5 * 1024 * 1024,
            SpamThreshold = input.SpamThreshold,
            Enabled = input.Enabled,
            CreatedAtUtc = existing?.CreatedAtUtc ?? now,
            UpdatedAtUtc = now,
        };
        // Remove-then-add inside one update makes create and replace the same operation, keyed by
        // Id.
        await _state.UpdateAsync(s =>
        {
            s.Routes.RemoveAll(r => r.Id == row.Id);
            s.Routes.Add(row);
            return s;
        }, ct).ConfigureAwait(false);
        return (row, plainSecret, null, null);
    }

    public async Task<bool> DeleteRouteAsync(Guid tenantId, Guid id, CancellationToken ct)
    {
        var removed = false;
        // removed is set inside the update callback and read after the update completes.
        await _state.UpdateAsync(s =>
        {
            removed = s.Routes.RemoveAll(r => r.Id == id && r.TenantId == tenantId) > 0;
            return s;
        }, ct).ConfigureAwait(false);
        // The ledger is cleared only for a route actually removed; retries already queued for it
        // are failed later by ExecuteAsync.
        if (removed) _ledger.TryRemove(id, out _);
        return removed;
    }

    /// <summary>
    /// Returns newest first, since the queue holds the oldest first; the list is empty when the
    /// route is not the tenant's or has no deliveries yet.
    /// </summary>
    public IReadOnlyList<InboundParseDelivery> GetDeliveries(Guid tenantId, Guid routeId) =>
        GetRoute(tenantId, routeId) is null || !_ledger.TryGetValue(routeId, out var log)
            ? []
            : [.. log.Reverse()];

    /// <summary>
    /// Posts a sample "inbound.test" event to the route's webhook; null when the route is gone.
    /// </summary>
    public async Task<InboundParseDelivery?> SendTestWebhookAsync(Guid tenantId, Guid id, CancellationToken ct)
    {
        var route = GetRoute(tenantId, id);
        if (route is null) return null;
        var sample = "sender@example.org";
        var d = new InboundParseDelivery
        {
            TenantId = tenantId,
            RouteId = route.Id,
            EventType = "inbound.test",
            Sender = sample,
            Recipient = route.RecipientPattern.Replace("*", "test", StringComparison.Ordinal),
            Subject = "Inbound Parse test",
        };
        // Carries the same envelope fields as BuildPayload but no headers, attachments or MIME.
        d.Body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = d.EventType,
            id = d.Id,
            routeId = route.Id,
            createdAtUtc = d.CreatedAtUtc,
            envelope = new { from = sample, to = d.Recipient },
            subject = d.Subject,
            text = "This is a test event of an Inbound Parse route.",
        }, PayloadJson);
        // Added to the ledger before sending so the attempt shows up; test events are never queued
        // for retry.
        AddToLedger(d);
        await AttemptAsync(d, route, ct).ConfigureAwait(false);
        return d;
    }

    // ===== gateway (receive pipeline) =====

    /// <summary>
    /// A webhook-only route accepts the recipient even without a mailbox (DiscardUnknown); a
    /// store-and-webhook route keeps the normal delivery and adds the webhook (CaptureAndRoute).
    /// </summary>
    public InboundParseResolution MatchRecipient(string recipientAddress)
    {
        // storeAndWebhook maps to CaptureAndRoute and webhookOnly to DiscardUnknown.
        var route = FindRoute(recipientAddress);
        // Empty Guids for tenant and route mark the no-match result.
        if (route is null) return new InboundParseResolution(InboundParseMatchMode.NoMatch, Guid.Empty, Guid.Empty);
        var mode = route.Mode == RouteMode.StoreAndWebhook ? InboundParseMatchMode.CaptureAndRoute : InboundParseMatchMode.DiscardUnknown;
        return new InboundParseResolution(mode, route.TenantId, route.Id);
    }

    /// <summary>
    /// The exact pattern wins over wildcard patterns; among wildcards the longest pattern wins.
    /// </summary>
    private InboundParseRoute? FindRoute(string recipientAddress)
    {
        // Lowercased to compare with patterns stored lowercase by UpsertRouteAsync; routes of all
        // tenants are searched.
        var address = (recipientAddress ?? string.Empty).Trim().ToLowerInvariant();
        if (address.Length == 0) return null;
        return _state.Current.Routes
            .Where(r => r.Enabled && Matches(r.RecipientPattern, address))
            .OrderByDescending(r => r.RecipientPattern == address)
            .ThenByDescending(r => r.RecipientPattern.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Wildcard matching in which each * spans any run of characters, including none.
    /// </summary>
    private static bool Matches(string pattern, string address)
    {
        // A pattern without * must equal the address exactly.
        if (!pattern.Contains('*')) return pattern == address;
        var parts = pattern.Split('*');
        // The text before the first * must start the address, and the text after the last * must
        // end it.
        if (!address.StartsWith(parts[0], StringComparison.Ordinal) || !address.EndsWith(parts[^1], StringComparison.Ordinal)) return false;
        var pos = parts[0].Length;
        // Middle pieces must appear in order, each searched after the end of the previous one.
        for (var i = 1; i < parts.Length - 1; i++)
        {
            var idx = address.IndexOf(parts[i], pos, StringComparison.Ordinal);
            if (idx < 0) return false;
            pos = idx + parts[i].Length;
        }
        // Ensures the matched prefix and middle pieces do not overlap the suffix. Example: "a*a"
        // against "a" passes both the prefix and suffix checks, but pos 1 > 0, so it fails; "a*b"
        // against "ab" gives 1 <= 1 and matches.
        return pos <= address.Length - parts[^1].Length;
    }

    public async Task DispatchInboundAsync(
        IReadOnlyList<(string Recipient, InboundParseResolution Resolution)> matches,
        IPAddress? remoteIp, string? heloHost, string? envelopeFrom, byte[] finalMimeBytes, double spamScore, string? authResultsHeader,
        CancellationToken ct = default)
    {
        // The MIME is parsed once and shared by all matched recipients.
        MimeMessage mime;
        using (var ms = new MemoryStream(finalMimeBytes, writable: false))
            mime = await MimeMessage.LoadAsync(ms, ct).ConfigureAwait(false);
        // Envelope sender with angle brackets and spaces stripped; null becomes empty.
        var sender = (envelopeFrom ?? string.Empty).Trim('<', '>', ' ');

        foreach (var (recipient, resolution) in matches)
        {
            // The route is resolved again by id, so one disabled or deleted since matching is
            // skipped without a ledger entry.
            var route = _state.Current.Routes.FirstOrDefault(r => r.Id == resolution.RouteId);
            if (route is null || !route.Enabled) continue;
            var d = new InboundParseDelivery
            {
                TenantId = route.TenantId,
                RouteId = route.Id,
                Sender = sender,
                Recipient = recipient,
                Subject = mime.Subject ?? string.Empty,
                MessageId = mime.MessageId,
                EInvoiceDetected = HasEInvoice(mime),
            };
            // Recorded before the spam check, so skipped deliveries show in the ledger too.
            AddToLedger(d);
            // The threshold is inclusive: a score of 5.0 against a threshold of 5.0 is skipped,
            // with no payload built and no retry.
            if (route.SpamThreshold is double threshold && spamScore >= threshold)
            {
                d.Status = "skipped";
                d.Error = $"Spam score {spamScore:F1} reached the route threshold {threshold:F1}.";
                continue;
            }
            d.Body = BuildPayload(d, route, mime, finalMimeBytes, remoteIp, heloHost, spamScore, authResultsHeader);
            // Sent inline, so the receive path waits for each first attempt, up to 15 s per
            // matched route.
            await AttemptAsync(d, route, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decodes every attachment in full and stops at the first one the extractor recognizes.
    /// </summary>
    private static bool HasEInvoice(MimeMessage mime)
    {
        foreach (var part in mime.Attachments.OfType<MimePart>())
        {
            using var buf = new MemoryStream();
            part.Content?.DecodeTo(buf);
            if (SmartDocumentExtractor.TryExtractEInvoiceXml(part.FileName, part.ContentType.MimeType, buf.ToArray()) is not null)
                return true;
        }
        return false;
    }

    private static byte[] BuildPayload(InboundParseDelivery d, InboundParseRoute route, MimeMessage mime, byte[] raw,
        IPAddress? remoteIp, string? heloHost, double spamScore, string? authResults)
    {
        var attachments = new List<object>();
        foreach (var part in mime.Attachments.OfType<MimePart>())
        {
            using var buf = new MemoryStream();
            part.Content?.DecodeTo(buf);
            // An attachment over the route limit keeps its metadata and real size but carries no
            // content; a limit of 0 drops the content of every non-empty attachment.
            var tooLarge = buf.Length > route.MaxAttachmentBytes;
            // GetBuffer with the stream length encodes the decoded bytes without copying them to a
            // new array first.
            attachments.Add(new
            {
                fileName = part.FileName,
                contentType = part.ContentType.MimeType,
                contentId = part.ContentId,
                size = buf.Length,
                truncated = tooLarge,
                contentBase64 = tooLarge ? null : Convert.ToBase64String(buf.GetBuffer(), 0, (int)buf.Length),
            });
        }
        // Payload for one recipient; raw MIME is included as base64 only when the route asks for
        // it.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = d.EventType,
            id = d.Id,
            routeId = route.Id,
            createdAtUtc = d.CreatedAtUtc,
            envelope = new { from = d.Sender, to = d.Recipient, remoteIp = remoteIp?.ToString(), helo = heloHost },
            messageId = d.MessageId,
            subject = d.Subject,
            from = mime.From.ToString(),
            to = mime.To.ToString(),
            cc = mime.Cc.ToString(),
            replyTo = mime.ReplyTo.ToString(),
            date = mime.Date,
            headers = mime.Headers.Select(h => new { name = h.Field, value = h.Value }),
            text = mime.TextBody,
            html = mime.HtmlBody,
            attachments,
            spamScore,
            authenticationResults = authResults,
            eInvoiceDetected = d.EInvoiceDetected,
            rawMimeBase64 = route.IncludeRawMime ? Convert.ToBase64String(raw) : null,
        }, PayloadJson);
    }

    // ===== delivery =====

    private void AddToLedger(InboundParseDelivery d)
    {
        // Enqueues and then trims from the front, so only the newest MaxLedgerPerRoute entries
        // remain; under concurrent adds there may briefly be more.
        var log = _ledger.GetOrAdd(d.RouteId, _ => new ConcurrentQueue<InboundParseDelivery>());
        log.Enqueue(d);
        while (log.Count > MaxLedgerPerRoute && log.TryDequeue(out _)) { }
    }

    private async Task AttemptAsync(InboundParseDelivery d, InboundParseRoute route, CancellationToken ct)
    {
        // Attempts is counted before sending, so the first call makes it 1.
        d.Attempts++;
        d.LastAttemptAtUtc = DateTimeOffset.UtcNow;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // A secret that cannot be unsealed counts as a failed attempt and is retried like an
            // HTTP error.
            var secret = await _keyring.UnprotectAsync(SecretPurpose, route.SecretProtected, ct).ConfigureAwait(false)
                         ?? throw new InvalidOperationException("Signing secret could not be decrypted.");
            // The signature covers this Unix timestamp, sent in X-Evribex-Timestamp, together with
            // the exact body bytes.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var req = new HttpRequestMessage(HttpMethod.Post, route.WebhookUrl) { Content = new ByteArrayContent(d.Body) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            req.Headers.TryAddWithoutValidation("User-Agent", "evribex-inbound-parse/1.0");
            req.Headers.TryAddWithoutValidation("X-Evribex-Event", d.EventType);
            req.Headers.TryAddWithoutValidation("X-Evribex-Delivery", d.Id);
            req.Headers.TryAddWithoutValidation("X-Evribex-Route-Id", route.Id.ToString());
            req.Headers.TryAddWithoutValidation("X-Evribex-Timestamp", ts.ToString(System.Globalization.CultureInfo.InvariantCulture));
            req.Headers.TryAddWithoutValidation("X-Evribex-Signature", WebhookService.Sign(Encoding.UTF8.GetBytes(secret), ts, d.Body));
            // The 15-second limit is linked to ct, so either the caller or the timeout can cancel
            // the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Only the headers are awaited; the status code decides success and the response body
            // is not read.
            using var res = await _http.CreateClient(WebhookService.HttpClientName)
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            d.HttpStatus = (int)res.StatusCode;
            // Success drops the body to free memory, leaving only metadata in the ledger entry.
            if (res.IsSuccessStatusCode) { d.Status = "succeeded"; d.Error = null; d.NextAttemptAtUtc = null; d.Body = []; return; }
            d.Error = $"HTTP {(int)res.StatusCode}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // An OperationCanceledException that reaches here came from the timeout, not from ct;
            // other error messages are cut to 300 characters.
            d.Error = ex is OperationCanceledException ? "Timeout after 15 s." : ex.Message[..Math.Min(ex.Message.Length, 300)];
        }
        finally { d.DurationMs = (int)sw.ElapsedMilliseconds; }

        // Non-test events retry while Attempts <= RetrySchedule.Length, so a delivery gets one
        // attempt more than the schedule has entries, and the delay after attempt n is
        // RetrySchedule[n - 1].
        if (d.EventType != "inbound.test" && d.Attempts <= WebhookService.RetrySchedule.Length)
        {
            d.Status = "retrying";
            d.NextAttemptAtUtc = DateTimeOffset.UtcNow.Add(WebhookService.RetrySchedule[d.Attempts - 1]);
            _retry.Enqueue((d, route));
            // Wakes the loop early, but the delivery is still held back until NextAttemptAtUtc.
            _signal.Release();
        }
        else
        {
            // A final failure also drops the body; test events land here after their single
            // attempt.
            d.Status = "failed";
            d.NextAttemptAtUtc = null;
            d.Body = [];
            _logger.LogInformation("Inbound Parse route {RouteId} gave up on {DeliveryId} after {Attempts} attempts.", route.Id, d.Id, d.Attempts);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Route state is loaded from the cluster before listening or retrying; cancellation
            // during this load ends the service quietly.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        // Listening runs in the background for the service's lifetime and is not awaited.
        _ = _state.ListenAsync(_eventBus, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Wakes on a release or after 15 s, whichever comes first, so due retries are
                // picked up even without new signals.
                await _signal.WaitAsync(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);
                // Only the entries present at the start are processed, so items put back as not
                // yet due are not revisited in the same pass.
                var n = _retry.Count;
                for (var i = 0; i < n && _retry.TryDequeue(out var item); i++)
                {
                    if (item.Delivery.NextAttemptAtUtc > DateTimeOffset.UtcNow) { _retry.Enqueue(item); continue; }
                    // The route may have been changed or deleted since the first attempt.
                    var route = _state.Current.Routes.FirstOrDefault(r => r.Id == item.Route.Id);
                    // A retry for a deleted or disabled route is marked failed and its body
                    // dropped instead of being sent.
                    if (route is null || !route.Enabled)
                    {
                        item.Delivery.Status = "failed";
                        item.Delivery.Error = "Route was deleted or disabled.";
                        item.Delivery.NextAttemptAtUtc = null;
                        item.Delivery.Body = [];
                        continue;
                    }
                    // Retries use the current route, so a changed URL or secret applies to later
                    // attempts.
                    await AttemptAsync(item.Delivery, route, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Inbound Parse retry loop error."); }
        }
    }
}
