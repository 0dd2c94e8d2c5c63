using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage.Support;

namespace Evribex.Server.Services.Support;

/// <summary>
/// Background service that delivers support tickets this server takes in to the hosted support desk at
/// evribex.com.
///
/// The server keeps each ticket as its own copy and forwards that copy to the central support desk.
/// The forwarder posts the ticket to the desk's portal (<c>POST /api/support/tickets</c>), recording
/// the reference the desk returns on the local copy. The portal is found through the
/// <c>Support:PortalUrl</c> option (default <c>https://evribex.com</c>).
///
/// Delivery is durable, at least once, and never loses a ticket:
/// <list type="bullet">
///   <item>
///     <description>
///     The local status walks only forward: a pending ticket goes to <c>sent</c> (the desk reference
///     is recorded) or, if the desk refuses it for good or it could not be delivered within
///     <c>RetryDays</c>, to <c>rejected</c> or <c>expired</c>.
///     </description>
///   </item>
///   <item>
///     <description>
///     A failed delivery does nothing but schedule the next attempt: the local record keeps its due
///     time, its attempt count and its last error text, and comes up again when due. A ticket that
///     cannot be delivered is never deleted by a failed delivery.
///     </description>
///   </item>
///   <item>
///     <description>
///     Each server claims the due tickets under its own node id with a lease, so a cluster forwards
///     each ticket once.
///     </description>
///   </item>
/// </list>
///
/// Retry backs off 1 minute, then 5 minutes, 15 minutes, 1 hour, 3 hours, then every 6 hours (a
/// transient error also honours a longer Retry-After the desk sends, below one day); after
/// <c>RetryDays</c> days with no success the ticket is marked expired. A claimed ticket is not picked
/// up again until the lease has expired, so a second cycle that overlaps the post ignores it.
///
/// The local copy is kept for <c>RetentionDays</c> (at least 30); once a day this forwarder purges
/// the tickets older than that and logs how many were removed. The purge runs only while forwarding
/// is enabled.
///
/// If the central desk cannot be reached, delivery simply waits and the local ticket stays intact.
/// </summary>
public sealed class SupportTicketForwarder(
    SupportTicketStore store,
    IHttpClientFactory httpFactory,
    IOptions<SupportTicketOptions> options,
    IServiceProvider services,
    ILogger<SupportTicketForwarder> logger,
    TimeProvider? clock = null) : BackgroundService
{
    /// <summary>A delivery lease longer than one delivery cycle, so a ticket being posted is not doubled up.</summary>
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The longest a pending ticket or a due purge waits when no Wake arrives.
    /// </summary>
    private static readonly TimeSpan IdlePoll = TimeSpan.FromMinutes(1);

    /// <summary>A short settle after start so a clustered node can join before the first claim.</summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);

    /// <summary>The HttpClient name for the one call this service makes.</summary>
    public const string HttpClientName = "evribex-support-tickets";

    /// <summary>The central support desk endpoint the ticket is posted to: the portal origin plus this path.</summary>
    public const string ForwardPath = "/api/support/tickets";

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Holds at most one pending wake (maximum count 1), so Wake calls between cycles collapse into
    /// one.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>
    /// MinValue makes the first enabled cycle purge at once.
    /// </summary>
    private DateTimeOffset _lastPurge = DateTimeOffset.MinValue;

    /// <summary>
    /// Wakes the forwarder for an immediate delivery check instead of waiting out the idle poll.
    /// A missed wake still delivers on the next poll.
    /// </summary>
    public void Wake()
    {
        // With a maximum count of one, a second Release before the loop consumes the first throws
        // SemaphoreFullException, so any number of wakes between cycles collapses into one extra
        // cycle.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { /* already signalled */ }
        catch (ObjectDisposedException) { /* shutting down */ }
    }

    /// <summary>How long to wait before the attempt after a given count of failed tries.</summary>
    public static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        4 => TimeSpan.FromHours(1),
        5 => TimeSpan.FromHours(3),
        _ => TimeSpan.FromHours(6),
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // An unexpected failure must never kill the service.
                    logger.LogWarning(ex, "The support ticket forwarder failed");
                }

                // The wait ends on a Wake or after IdlePoll, and the loop runs another cycle
                // either way, so the boolean result does not matter.
                _ = await _wake.WaitAsync(IdlePoll, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down; nothing to clean up.
        }
    }

    /// <summary>
    /// Runs one delivery cycle: forwards every claimed ticket whose time has come and purges
    /// tickets past the local retention. Returns how many tickets the central support desk
    /// accepted during the cycle.
    /// </summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        SupportTicketOptions o = options.Value;
        if (!o.ForwardEnabled)
        {
            // When disabled, the cycle returns before the gate and before the purge, so nothing is
            // forwarded or removed.
            return 0;
        }

        // One cycle runs at a time, so the read then update of one ticket cannot race between two passes.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _clock.GetUtcNow();
            // The purge runs before the claim and even when no ticket is due, so retention is
            // enforced on an idle server too.
            await PurgeIfDueAsync(now, o, ct).ConfigureAwait(false);

            IClusterCoordinator? cluster = services.GetService<IClusterCoordinator>();
            // An empty node id from the coordinator counts as no coordinator, and the claim falls
            // back to the machine name.
            string node = cluster is { NodeId: { Length: > 0 } } ? cluster.NodeId : Environment.MachineName;

            // Up to 20 tickets per cycle are claimed under this node until now plus Lease. Others
            // wait for a later cycle; the loop polls again within IdlePoll, or at once after a
            // Wake.
            IReadOnlyList<SupportTicketRecord> due = await store
                .ClaimDueAsync(now, now + Lease, node, 20, ct)
                .ConfigureAwait(false);
            if (due.Count == 0)
            {
                return 0;
            }

            // Server facts are gathered once per cycle, and only when something is due, and shared
            // by every ticket in it.
            ServerFacts server = await DescribeServerAsync(ct).ConfigureAwait(false);
            int delivered = 0;
            foreach (SupportTicketRecord t in due)
            {
                // Each ticket's outcome is written to the store inside ForwardAsync, so one
                // failing post does not affect the rest of the batch.
                bool ok = await ForwardAsync(t, server, o, ct).ConfigureAwait(false);
                if (ok)
                {
                    delivered++;
                }
            }

            return delivered;
        }
        finally
        {
            // Released in finally, so a throwing cycle never blocks the next one.
            _ = _runGate.Release();
        }
    }

    private async Task PurgeIfDueAsync(DateTimeOffset now, SupportTicketOptions o, CancellationToken ct)
    {
        // Once a day, and only keep what is within the configured retention (at least 30 days).
        if (now - _lastPurge < TimeSpan.FromDays(1))
        {
            return;
        }

        // The purge time is stamped before the purge runs, so a purge that throws is not attempted
        // again until a day later.
        _lastPurge = now;
        int removed = await store
            .PurgeAsync(now.AddDays(-Math.Max(30, o.RetentionDays)), ct)
            .ConfigureAwait(false);
        if (removed > 0)
        {
            logger.LogInformation("Removed {Count} old support ticket(s) from this server.", removed);
        }
    }

    private async Task<ServerFacts> DescribeServerAsync(CancellationToken ct)
    {
        string? raw = services.GetService<ServerNetworkDiagnosticsService>()?.CurrentServerHostName
            ?? services.GetService<Microsoft.Extensions.Configuration.IConfiguration>()?["Smtp:ServerHostName"]
            ?? Environment.MachineName;
        string hostname = SanitizeHostname(raw);

        ClusterLicenseService? license = services.GetService<ClusterLicenseService>();
        if (license is null)
        {
            // The ticket is still delivered without the license facts; the "unknown" tier and
            // zero mailboxes mean "not reported".
            return new ServerFacts(Guid.Empty.ToString("D"), hostname, null, "unknown", 0);
        }

        Evribex.Core.Licensing.LicenseEvaluationSnapshot facts = await license.GetSnapshotAsync(ct).ConfigureAwait(false);
        return new ServerFacts(
            facts.DeploymentId.ToString("D"),
            hostname,
            facts.LicenseId?.ToString("D"),
            facts.Tier.ToString().ToLowerInvariant(),
            facts.ActiveUserMailboxes);
    }

    /// <summary>
    /// Reduces the server's own hostname to plain characters: letters, digits, dots, hyphens and
    /// underscores, cut to 253 characters. An empty result becomes "localhost".
    /// </summary>
    public static string SanitizeHostname(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "localhost";
        }

        // No scheme, no path and no port: only the host part of the value is kept.
        string h = raw.Trim();
        // The value is parsed as a URI only when it carries a scheme, so "host:25" is handled by
        // the port cut below rather than read as a scheme.
        if (h.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(h, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.Host))
        {
            h = uri.Host;
        }

        int slash = h.IndexOf('/');
        if (slash >= 0)
        {
            h = h[..slash];
        }

        if (h.StartsWith('['))
        {
            int close = h.IndexOf(']');
            // A bracketed IPv6 literal keeps only what is inside the brackets, with colons turned
            // into hyphens. For example, "[::1]:25" becomes "--1" here, and the later trim of
            // hyphens leaves "1". A missing ']' just drops the '['.
            h = close > 0 ? h[1..close].Replace(':', '-') : h[1..];
        }
        else
        {
            // Without brackets, everything from the first colon on is taken as a port and dropped.
            int colon = h.IndexOf(':');
            if (colon >= 0)
            {
                h = h[..colon];
            }
        }

        // A non ASCII host name is Punycoded first, so its characters are not silently discarded below.
        if (h.Any(static c => c > 127))
        {
            var idn = new IdnMapping();
            string[] labels = h.Split('.');
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].Length > 0 && labels[i].Any(static c => c > 127))
                {
                    try
                    {
                        // Each non-ASCII label is converted on its own, so an invalid label does
                        // not stop the others from converting.
                        labels[i] = idn.GetAscii(labels[i]);
                    }
                    catch (ArgumentException)
                    {
                        // Keep the label as typed; the filter below removes what is unusual.
                    }
                }
            }

            h = string.Join('.', labels);
        }

        var sb = new StringBuilder(h.Length);
        bool lastWasDot = false;
        foreach (char c in h)
        {
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_' or '.')
            {
                // Runs of dots collapse to one, so "a..b" becomes "a.b".
                if (c == '.' && lastWasDot)
                {
                    continue;
                }

                sb.Append(c);
                lastWasDot = c == '.';
            }
        }

        // Leading and trailing dots and hyphens are stripped. For example, "-.host.-" becomes
        // "host".
        string raw2 = sb.ToString().Trim('.', '-');
        if (raw2.Length > 253)
        {
            // The cut can leave a trailing dot or hyphen, so the end is trimmed again. The result
            // is never longer than 253 characters.
            raw2 = raw2[..253].TrimEnd('.', '-');
        }

        // A value made only of unusable characters ends empty and falls back to "localhost", so
        // the result is never empty.
        return raw2.Length == 0 ? "localhost" : raw2;
    }

    private async Task<bool> ForwardAsync(
        SupportTicketRecord t,
        ServerFacts server,
        SupportTicketOptions o,
        CancellationToken ct)
    {
        // This attempt is counted in the stored total whatever the outcome, so Backoff gets 1
        // after the first failure.
        int attempts = t.Attempts + 1;

        var body = new SupportTicketForwardDto(
            ServerId: server.ServerId,
            TicketNumber: t.TicketNumber,
            CreatedAt: t.CreatedAtUtc,
            App: t.App,
            Category: t.Category,
            Subject: t.Subject,
            Description: t.Description,
            Version: t.Version,
            Browser: t.Browser,
            View: t.View,
            Language: t.Language,
            ReporterEmail: t.ReporterEmail,
            ReporterName: t.ReporterName,
            Hostname: Cut(server.Hostname, 253),
            LicenseId: server.LicenseId,
            Tier: server.Tier,
            Mailboxes: server.Mailboxes);

        string url = o.PortalUrl.TrimEnd('/') + ForwardPath;
        TimeSpan? retryAfter = null;
        string error;

        try
        {
            HttpClient http = httpFactory.CreateClient(HttpClientName);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Bounds one post to 20 seconds, which keeps a cycle of 20 tickets well inside the
            // 10-minute lease when each post stays within that limit.
            cts.CancelAfter(TimeSpan.FromSeconds(20));

            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body),
            };
            req.Headers.UserAgent.ParseAdd("Evribex/" + SystemUpdateService.CurrentVersion);

            using HttpResponseMessage resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            int code = (int)resp.StatusCode;

            // A 409 is taken as already delivered, which keeps a repeated post after a lost reply
            // from turning into a retry loop.
            if (resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // A success status, or 409 for a ticket the desk already holds: either way the
                // ticket is on the central desk, and the local copy takes the reference.
                string? reference = await ReadReferenceAsync(resp, ct).ConfigureAwait(false);
                await store.MarkSentAsync(t.TicketId, reference, _clock.GetUtcNow(), attempts, ct).ConfigureAwait(false);
                logger.LogInformation(
                    "Support ticket {Ticket} delivered to the support desk (reference {Reference}).",
                    t.TicketNumber,
                    reference ?? "-");
                return true;
            }

            // 400/413/422: the portal refused the ticket for good. Retrying changes nothing, so the
            // ticket becomes rejected; the local copy stays.
            if (resp.StatusCode is System.Net.HttpStatusCode.UnprocessableEntity
                or System.Net.HttpStatusCode.RequestEntityTooLarge
                or System.Net.HttpStatusCode.BadRequest)
            {
                // The refusal text is kept to 200 characters in the stored error.
                string details = Cut(await SafeBodyAsync(resp, ct).ConfigureAwait(false), 200);
                await store.MarkFinalAsync(t.TicketId, "rejected", attempts, $"HTTP {code} {details}".Trim(), ct).ConfigureAwait(false);
                logger.LogWarning(
                    "Support desk refused ticket {Ticket} (HTTP {Status}); it stays stored on this server.",
                    t.TicketNumber,
                    code);
                return false;
            }

            // Any other status, including 5xx and 429, is treated as transient and goes to the
            // retry path.
            error = $"HTTP {code}";
            if (resp.Headers.RetryAfter?.Delta is { } delta)
            {
                retryAfter = delta;
            }
            else if (resp.Headers.RetryAfter?.Date is { } at)
            {
                // A Retry-After date already in the past gives a negative span, which the
                // comparison below never prefers over the back off.
                retryAfter = at - _clock.GetUtcNow();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            // DNS, connect, timeout (the 20 s CancelAfter above makes a TaskCanceledException here
            // whenever the desk does not answer in time)
            error = ex is TaskCanceledException ? "timeout" : Cut(ex.GetType().Name + ": " + ex.Message, 300);
        }

        DateTimeOffset now = _clock.GetUtcNow();
        // Expiry counts from the ticket's creation, not from its first attempt. A RetryDays of
        // zero or below counts as one day. With RetryDays 14, a ticket created 14 days and one
        // second ago is marked expired on this failure instead of being rescheduled.
        if (now - t.CreatedAtUtc > TimeSpan.FromDays(Math.Max(1, o.RetryDays)))
        {
            await store.MarkFinalAsync(t.TicketId, "expired", attempts, error, ct).ConfigureAwait(false);
            logger.LogWarning(
                "Support ticket {Ticket} could not be delivered for {Days} days ({Error}); giving up, it stays stored on this server.",
                t.TicketNumber,
                o.RetryDays,
                error);
            return false;
        }

        TimeSpan pause = Backoff(attempts);
        // The desk's Retry-After only lengthens the pause and is used only when it is under one
        // day. For example, on attempt 3 the own pause is 15 minutes, so Retry-After 2 hours gives
        // 2 hours, while 30 hours or 5 minutes leaves 15 minutes.
        if (retryAfter is { } wait && wait > pause && wait < TimeSpan.FromDays(1))
        {
            // The desk asked for a longer pause than this server's own back off.
            pause = wait;
        }

        await store.MarkRetryAsync(t.TicketId, attempts, now + pause, error, ct).ConfigureAwait(false);
        logger.LogInformation(
            "Support ticket {Ticket} not delivered yet ({Error}); next attempt in {Minutes:0} minute(s).",
            t.TicketNumber,
            error,
            pause.TotalMinutes);
        return false;
    }

    /// <summary>The reference the desk returned, when the reply carried one in its JSON body.</summary>
    private static async Task<string?> ReadReferenceAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            string text = await SafeBodyAsync(resp, ct).ConfigureAwait(false);
            if (text.Length == 0)
            {
                return null;
            }

            using JsonDocument doc = JsonDocument.Parse(text);
            // A missing, non-string or non-object reference gives null, and the ticket is still
            // marked sent.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("reference", out JsonElement refEl)
                && refEl.ValueKind == JsonValueKind.String
                    ? Cut(refEl.GetString() ?? string.Empty, 64)
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<string> SafeBodyAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Only the first 4096 characters of a reply body are kept, and a body that cannot be
            // read gives an empty string.
            return text.Length > 4096 ? text[..4096] : text;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return string.Empty;
        }
    }

    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    public override void Dispose()
    {
        _wake.Dispose();
        _runGate.Dispose();
        base.Dispose();
    }

    /// <summary>What this server reports about itself on every delivered ticket.</summary>
    private sealed record ServerFacts(string ServerId, string Hostname, string? LicenseId, string Tier, int Mailboxes);
}
