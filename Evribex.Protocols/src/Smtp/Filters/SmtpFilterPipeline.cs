/*
 * Builds per-session filter runs from the live milter and HTTP-hook configuration, and runs admin
 * test exchanges against a single filter. BeginSession narrows the configured lists to enabled,
 * usable entries and hands them, with the session context, to SmtpFilterSession. The two test
 * methods build a synthetic context and message, walk the SMTP stages in order, time each stage,
 * and gather per-stage steps and requested header changes into a FilterTestReport. Http, EventBus
 * and Logger expose the injected services to code in the same assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evribex.Core.Events;

namespace Evribex.Protocols.Smtp.Filters;

/// <summary>
/// Entry point for every configured mail filter — Sendmail-milter and MTA
/// HTTP‑hook: starts a per-session filter run for each inbound SMTP
/// session (see <see cref="BeginSession"/>) and drives end-to-end tests
/// of single filters for the admin console.
/// </summary>
public sealed class SmtpFilterPipeline
{
    /// <summary>
    /// Name of the client requested from the factory, so hook requests use whatever handlers and
    /// settings are registered under this name.
    /// </summary>
    public const string HttpClientName = "evribex-mta-hooks";
    private readonly ISmtpFilterConfigProvider config;
    private readonly IHttpClientFactory? httpFactory;
    private readonly IMailEventBus? eventBus;
    private readonly ILogger<SmtpFilterPipeline>? logger;

    public SmtpFilterPipeline(ISmtpFilterConfigProvider config,
        IHttpClientFactory? httpFactory = null, IMailEventBus? eventBus = null,
        ILogger<SmtpFilterPipeline>? logger = null)
    {
        this.config = config;
        this.httpFactory = httpFactory;
        this.eventBus = eventBus;
        this.logger = logger;
    }

    /// <summary>The live configuration provider.</summary>
    public ISmtpFilterConfigProvider Config => config;

    /// <summary>
    /// Shared client used only when no factory was injected; its own timeout is disabled, so it
    /// sets no time limit on requests by itself.
    /// </summary>
    private static readonly HttpClient FallbackHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Each call asks the factory afresh; without a factory, every caller shares FallbackHttp.
    /// </summary>
    internal HttpClient Http() => httpFactory?.CreateClient(HttpClientName) ?? FallbackHttp;
    internal IMailEventBus? EventBus => eventBus;
    internal ILogger? Logger => logger;

    /// <summary>True when at least one enabled filter is configured.</summary>
    public bool HasActiveFilters =>
        config.Milters.Any(m => m.Enabled) || config.Hooks.Any(h => h.Enabled);

    /// <summary>
    /// Starts a session with the enabled, usable filters of the current
    /// configuration. Returns null when no such filter is configured.
    /// </summary>
    public SmtpFilterSession? BeginSession(SmtpFilterContext ctx)
    {
        // An enabled milter whose address is blank or whitespace is dropped silently rather than
        // failing the session.
        var milters = config.Milters.Where(m => m.Enabled && !string.IsNullOrWhiteSpace(m.Address))
            .ToList();
        // A hook also needs at least one stage, since an enabled hook with an empty stage list
        // would never be called.
        var hooks = config.Hooks.Where(h => h.Enabled && !string.IsNullOrWhiteSpace(h.Url) && h.Stages.Count > 0)
            .ToList();
        // Null tells the caller to skip filtering for this session, so any session returned holds
        // at least one milter or hook.
        if (milters.Count == 0 && hooks.Count == 0) return null;
        return new SmtpFilterSession(this, ctx, milters, hooks);
    }

    /// <summary>
    /// A representative context the admin console can run the end-to-end
    /// test with: an innocuous TEST-NET sender and a fake queue id.
    /// </summary>
    public static SmtpFilterContext TestContext(string serverHost) => new()
    {
        SessionId = "test",
        RemoteIp = IPAddress.Parse("192.0.2.10"),
        RemotePort = 40000,
        RemotePtr = "test-client.example",
        ServerHostName = serverHost,
        ServerIp = IPAddress.Loopback,
        ServerPort = 25,
        Helo = "test-client.example",
        QueueId = "TEST" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant(),
        MailFrom = "sender@example.org",
        ActiveConnections = 1
    };

    /// <summary>A minimal RFC 5322 message used for the test submission.</summary>
    public static byte[] TestMessage(string serverHost) => Encoding.UTF8.GetBytes(
        "From: Test Sender <sender@example.org>\r\n" +
        $"To: postmaster@{serverHost}\r\n" +
        "Subject: evribex filter test\r\n" +
        $"Date: {DateTimeOffset.UtcNow:R}\r\n" +
        $"Message-ID: <{Guid.NewGuid():N}@example.org>\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: text/plain; charset=utf-8\r\n" +
        "\r\n" +
        "This is a harmless test message sent by the evribex admin console to check a milter or MTA hook.\r\n");

    /// <summary>
    /// One row of a test report: Ms is the elapsed time for that stage, and Reply is set only when
    /// the verdict ended the exchange.
    /// </summary>
    public sealed record FilterTestStep(string Stage, string Result, string? Reply, double Ms,
        string? Detail = null);

    /// <summary>
    /// Negotiated is filled only by milter tests that got past negotiation; hook tests leave it
    /// null.
    /// </summary>
    public sealed record FilterTestReport(bool Ok, string Summary, IReadOnlyList<FilterTestStep> Steps,
        IReadOnlyList<string> HeaderChanges, string? Negotiated = null);

    /// <summary>
    /// Drives a full connection-through-body exchange against a milter
    /// with a harmless test message, reporting per-stage answers +
    /// timings. Used by the admin console's "Test" button.
    /// </summary>
    public static async Task<FilterTestReport> TestMilterAsync(MilterConfig cfg, string serverHost,
        CancellationToken ct)
    {
        var steps = new List<FilterTestStep>();
        var headerChanges = new List<string>();
        var ctx = TestContext(serverHost);
        // Created before the try so the finally block disposes it on every exit path, including
        // the early returns after a terminal stage.
        var client = new MilterClient(cfg);
        try
        {
            // One stopwatch serves all stages: it times negotiation from here, Step restarts it
            // per stage, and an exception records the time since the last restart.
            var sw = Stopwatch.StartNew();
            try
            {
                await client.OpenAsync(ct).ConfigureAwait(false);
                steps.Add(new FilterTestStep("negotiate", "ok", null, sw.Elapsed.TotalMilliseconds,
                    $"v{client.NegotiatedVersion} actions=0x{client.NegotiatedActions:X} protocol=0x{client.NegotiatedProtocol:X}"));
                // Runs one stage, records its lowercased action and, for a terminal verdict, the
                // reply line rendered for the Data stage, then returns false so the caller stops
                // at the first verdict that ends the exchange.
                async Task<bool> Step(string name, Func<Task<SmtpFilterVerdict>> run)
                {
                    sw.Restart();
                    var v = await run().ConfigureAwait(false);
                    steps.Add(new FilterTestStep(name, v.Action.ToString().ToLowerInvariant(),
                        v.IsTerminal ? v.ReplyLine(SmtpFilterStage.Data) : null, sw.Elapsed.TotalMilliseconds));
                    return !v.IsTerminal;
                }

                // A terminal verdict at any stage returns at once, and the summary then names that
                // stage, e.g. "Milter answered: rcpt = reject" if the recipient step was the last
                // one run.
                if (!await Step("connect", () => client.ConnectAsync(ctx, ct)).ConfigureAwait(false)) return Report();
                if (!await Step("helo", () => client.HeloAsync(ctx, ct)).ConfigureAwait(false)) return Report();
                if (!await Step("mail", () => client.MailAsync(ctx, ct)).ConfigureAwait(false)) return Report();
                var rcpt = "postmaster@" + serverHost;
                if (!await Step("rcpt", () => client.RcptAsync(rcpt, ct)).ConfigureAwait(false)) return Report();
                // Added only after the milter accepted it, so the body stage sees the recipient
                // list a live session would have.
                ctx.Recipients.Add(rcpt);
                var edits = new SmtpMessageEdits();
                // Its result is not checked because no stage follows; the edits the milter
                // requested are turned into text lines next.
                await Step("data/eom", () => client.MessageAsync(ctx, TestMessage(serverHost), edits, ct)).ConfigureAwait(false);
                foreach (var h in edits.Headers)
                    headerChanges.Add($"{h.Kind.ToString().ToLowerInvariant()} {h.Name}: {h.Value}");
                if (edits.ReplacementBody != null)
                    headerChanges.Add($"body replaced ({edits.ReplacementBody.Length} bytes)");
                return Report();
            }
            catch (MilterException mx)
            {
                // Only MilterException becomes a failed report; the summary names the action
                // FilterDefaults.OnFailure yields for the configured default, without applying it
                // here.
                steps.Add(new FilterTestStep("error", "failed", null, sw.Elapsed.TotalMilliseconds, mx.Message));
                var v = FilterDefaults.OnFailure(cfg.DefaultAction, cfg.Name, mx.Message);
                return new FilterTestReport(false, $"{mx.Message} Default action: {v.Action.ToString().ToLowerInvariant()}.",
                    steps, headerChanges);
            }
        }
        finally
        {
            await client.DisposeAsync();
        }

        // Ok is true whenever the exchange ran to an answer, even a rejection. steps[^1] always
        // exists because the negotiate step is added before any call to Report.
        FilterTestReport Report()
        {
            var last = steps[^1];
            return new FilterTestReport(true,
                $"Milter answered: {last.Stage} = {last.Result}", steps, headerChanges,
                $"v{client.NegotiatedVersion} actions=0x{client.NegotiatedActions:X} protocol=0x{client.NegotiatedProtocol:X}");
        }
    }

    /// <summary>
    /// Drives a HTTP hook through every stage it handles with a harmless
    /// test message — the same stages it would run live.
    /// </summary>
    public async Task<FilterTestReport> TestHookAsync(MtaHookConfig cfg, string serverHost, CancellationToken ct)
    {
        var steps = new List<FilterTestStep>();
        var headerChanges = new List<string>();
        var ctx = TestContext(serverHost);
        // Uses the factory client or the shared fallback, so the test sends through the same
        // client the pipeline hands out for live hook calls.
        var client = new MtaHookClient(Http());
        var ok = true;
        // Fixed SMTP order; stages the hook does not handle are skipped, so the report lists only
        // configured stages.
        foreach (var stage in new[] { SmtpFilterStage.Connect, SmtpFilterStage.Ehlo, SmtpFilterStage.MailFrom,
                     SmtpFilterStage.RcptTo, SmtpFilterStage.Data })
        {
            if (!cfg.HandlesStage(stage)) continue;
            var sw = Stopwatch.StartNew();
            // Only the RcptTo call receives a recipient argument; the other stages pass null.
            var rcpt = stage == SmtpFilterStage.RcptTo ? "postmaster@" + serverHost : null;
            // The loop never adds the RcptTo recipient to the context, so this gives the body call
            // at least the test recipient.
            if (stage == SmtpFilterStage.Data && ctx.Recipients.Count == 0) ctx.Recipients.Add("postmaster@" + serverHost);
            var (verdict, edits, detail) = await client.CallAsync(cfg, stage, ctx, rcpt,
                stage == SmtpFilterStage.Data ? TestMessage(serverHost) : null, ct).ConfigureAwait(false);
            // Failure is read from the detail text: a leading "HTTP ", "timeout", "invalid URL" or
            // any text containing "Exception" marks the call failed. For example, a detail of
            // "HTTP 500" makes httpOk false.
            var httpOk = !(detail.StartsWith("HTTP ", StringComparison.Ordinal)) && detail != "timeout"
                         && detail != "invalid URL" && !detail.Contains("Exception", StringComparison.Ordinal);
            // One failed stage marks the whole report failed, yet the loop continues so every
            // handled stage still gets a row.
            ok &= httpOk;
            steps.Add(new FilterTestStep(MtaHookClient.StageName(stage), verdict.Action.ToString().ToLowerInvariant(),
                verdict.IsTerminal ? verdict.ReplyLine(stage) : null, sw.Elapsed.TotalMilliseconds, detail));
            foreach (var h in edits.Headers)
                headerChanges.Add($"{h.Kind.ToString().ToLowerInvariant()} {h.Name}: {h.Value}");
        }
        // No steps means HandlesStage declined all five stages.
        if (steps.Count == 0)
            return new FilterTestReport(false, "The hook has no stage selected.", steps, headerChanges);
        // Unlike the milter test, a rejecting verdict does not stop the loop, so later stages
        // still run and Ok reflects only transport failures.
        return new FilterTestReport(ok,
            ok ? "Hook answered on every stage." : "Hook failed on at least one stage (default action applied).",
            steps, headerChanges);
    }
}
