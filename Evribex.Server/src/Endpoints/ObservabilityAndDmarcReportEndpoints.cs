/*
 * Maps the admin HTTP endpoints for Prometheus metrics, exception and log inspection, DMARC and
 * TLS-RPT report analysis, and postmaster telemetry. Each handler first resolves the caller
 * through HttpAuthHelper and checks the role, except that /metrics skips this for loopback
 * callers. Report uploads are read with a size cap, unpacked by DecompressIfNeeded when they start
 * with gzip or zip magic bytes, and parsed into DTOs. Parse failures of the listed exception types
 * are recorded and returned as 400. AppendMetric writes Prometheus text lines, and a second
 * labelled sample of a metric is appended raw so its HELP and TYPE lines appear only once.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Evribex.Security.Spam;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Server.Auth;
using Evribex.Server.Diagnostics;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Observability surfaces: Prometheus export, exception and log inspectors, DMARC aggregate and TLS-RPT report parsers,
/// postmaster telemetry.
/// </summary>
public static class ObservabilityAndDmarcReportEndpoints
{
    public static void MapObservabilityAndReportEndpoints(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        app.MapGet("/metrics", async (HttpContext http, WebAuthnAndStepUpService auth, IMailStore store,
            IBlobStore blobStore, HotPathCache hotCache, OnlineFtrlSpamClassifier spamClassifier,
            IExceptionRecorder exceptionRecorder, StructuredLogStore logStore, IServiceProvider services,
            CancellationToken ct) =>
        {
            // A null RemoteIpAddress fails the pattern, so such connections are treated as remote
            // and must authenticate.
            var isLoopback = http.Connection.RemoteIpAddress is { } remote && System.Net.IPAddress.IsLoopback(remote);
            if (!isLoopback)
            {
                // Remote scrapers must be a ServerAdmin: no principal gives 401, any other role
                // gives 403.
                var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (admin is null) return Results.Unauthorized();
                if (admin.Role != Evribex.Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(403);
            }

            // The queue is fetched with a cap of 500, so the queue gauge never reports more than
            // 500.
            var queue = await store.ListActiveQueueAsync(500, ct);
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            var dailyStats = await store.GetOutboundStatsSinceAsync(today, ct);
            // The stats are filtered to today's date before summing, and RecipientCount is summed,
            // so the counter counts recipients rather than messages.
            var outboundToday = dailyStats.Where(s => s.Date == today).Sum(s => s.RecipientCount);

            var sb = new System.Text.StringBuilder(1280);

            // Info-style gauge whose value is always 1; the storage engine names travel in the
            // labels.
            AppendMetric(sb, "evribex_storage_info", "gauge", "Active evribex SQL and Blob storage engines.",
                1, $"provider=\"{store.ProviderType}\",blob_backend=\"{blobStore.BackendType}\"");

            AppendMetric(sb, "evribex_domains_active", "gauge", "Number of active hosted mail domains.",
                hotCache.GetAllActiveDomains().Count);
            AppendMetric(sb, "evribex_smtp_queue_active", "gauge", "Number of queued or deferred outbound SMTP messages.",
                queue.Count);
            AppendMetric(sb, "evribex_outbound_sent_today_total", "counter", "Total outbound messages recorded today by OutboundGuard.",
                outboundToday);
            AppendMetric(sb, "evribex_spam_classifier_trained_total", "counter", "Online FTRL-Proximal training updates.",
                spamClassifier.TrainedSpamCount, "class=\"spam\"");
            // The ham sample is written without HELP/TYPE because AppendMetric already emitted
            // them for this metric family with the spam sample.
            sb.AppendLine($"evribex_spam_classifier_trained_total{{class=\"ham\"}} {spamClassifier.TrainedHamCount}");

            AppendMetric(sb, "evribex_exceptions_recorded_total", "counter", "Total exceptions captured by evribex ExceptionRecorder.",
                exceptionRecorder.TotalRecordedCount);
            AppendMetric(sb, "evribex_logs_recorded_total", "counter", "Total structured ILogger entries written to ring buffer and JSONL.",
                logStore.TotalLoggedCount);

            // GetCurrentProcess returns a Process object that holds resources, hence the using.
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            AppendMetric(sb, "evribex_process_working_set_bytes", "gauge", "Process working set memory in bytes.",
                proc.WorkingSet64);
            AppendMetric(sb, "evribex_dotnet_gc_collections_total", "counter", "Total .NET GC collections across generations.",
                GC.CollectionCount(0) + GC.CollectionCount(1) + GC.CollectionCount(2));

            // Optional collector resolved through GetService, so the block is skipped when it is
            // not registered. The ordinal set passes the one metric name this handler has already
            // written.
            if (services.GetService(typeof(Evribex.Server.Services.Operations.OpsMetricsCollector)) is Evribex.Server.Services.Operations.OpsMetricsCollector opsCollector)
            {
                opsCollector.AppendPrometheus(sb, new HashSet<string>(StringComparer.Ordinal) { "evribex_process_working_set_bytes" });
            }

            if (services.GetService<PostmasterTelemetryService>() is { } postmaster)
            {
                // Each pass/fail and ok/failed pair is emitted as two samples of one family, with
                // the second line written raw like the ham sample above.
                var (dmarcReports, dmarcPass, dmarcFail, tlsReports, tlsOk, tlsFail) = postmaster.GetMetricsTotals();
                AppendMetric(sb, "evribex_postmaster_dmarc_reports_total", "gauge", "Stored DMARC aggregate reports within retention window.", dmarcReports);
                AppendMetric(sb, "evribex_postmaster_dmarc_messages_total", "gauge", "DMARC-reported messages by alignment outcome.", dmarcPass, "outcome=\"pass\"");
                sb.AppendLine($"evribex_postmaster_dmarc_messages_total{{outcome=\"fail\"}} {dmarcFail}");
                AppendMetric(sb, "evribex_postmaster_tlsrpt_reports_total", "gauge", "Stored SMTP TLS-RPT reports within retention window.", tlsReports);
                AppendMetric(sb, "evribex_postmaster_tlsrpt_sessions_total", "gauge", "TLS-RPT reported sessions by outcome.", tlsOk, "outcome=\"ok\"");
                sb.AppendLine($"evribex_postmaster_tlsrpt_sessions_total{{outcome=\"failed\"}} {tlsFail}");
            }

            // The version=0.0.4 content type identifies the Prometheus text exposition format.
            return Results.Text(sb.ToString(), "text/plain; version=0.0.4; charset=utf-8");
        });

        app.MapGet("/api/admin/exceptions", async (int? limit, string? minSeverity, string? source,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, IExceptionRecorder exceptionRecorder,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // Unlike /metrics, a missing principal also yields 403 here, not 401.
            if (admin is null || admin.Role != Evribex.Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(403);

            // A missing or unrecognised minSeverity gives null, which turns off severity filtering
            // instead of failing the request.
            ExceptionSeverity? parsedMin = Enum.TryParse<ExceptionSeverity>(minSeverity, ignoreCase: true, out var sev) ? sev : null;
            // Every count below is taken from this pool of at most 500 recent records. Only
            // totalRecorded reflects the recorder's full history.
            var pool = exceptionRecorder.GetRecent(500);
            var totalPool = pool.Count;
            // The error count ignores the minSeverity filter and is always taken over the whole
            // pool.
            var errorsOnly = pool.Count(r => r.Severity >= ExceptionSeverity.Error);

            IReadOnlyList<ExceptionRecord> filtered = parsedMin is { } minSev
                ? [.. pool.Where(r => r.Severity >= minSev)]
                : pool;

            // bySource reflects the severity filter but not the source filter, while bySeverity
            // below uses the unfiltered pool, so the severity breakdown stays complete when a
            // minimum is set.
            var bySource = filtered
                .GroupBy(r => r.Source, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (long)g.Count(), StringComparer.OrdinalIgnoreCase);

            var bySeverity = pool
                .GroupBy(r => r.Severity.ToString(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (long)g.Count(), StringComparer.OrdinalIgnoreCase);

            // The source match trims the query value and ignores case; a blank source keeps every
            // severity-filtered record.
            IReadOnlyList<ExceptionRecord> scoped = string.IsNullOrWhiteSpace(source)
                ? filtered
                : [.. filtered.Where(r => r.Source.Equals(source.Trim(), StringComparison.OrdinalIgnoreCase))];

            // A null limit gives 200, and values are clamped to 1..500, so limit=0 returns one
            // entry and limit=9999 returns 500.
            var take = Math.Clamp(limit ?? 200, 1, 500);
            var sliced = scoped.Take(take).ToArray();
            // returned counts matches before the limit, so it can exceed the entries length.
            // Example: pool 500, 120 matches, limit 50 gives returned 120, dropped 380 and 50
            // entries.
            var returned = scoped.Count;
            var dropped = Math.Max(0, totalPool - returned);

            // Marks the response as not cacheable by clients or proxies.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            return Results.Ok(new
            {
                totalRecorded = exceptionRecorder.TotalRecordedCount,
                poolSize = totalPool,
                errors = errorsOnly,
                returned,
                dropped,
                bySource,
                bySeverity,
                entries = sliced
            });
        });

        app.MapDelete("/api/admin/exceptions", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IExceptionRecorder exceptionRecorder, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || admin.Role != Evribex.Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(403);

            // Only the recent pool is cleared; the handler still replies ok without checking
            // anything further.
            exceptionRecorder.ClearRecent();
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/admin/logs", async (int? limit, string? minLevel, string? category, HttpContext http, IConfiguration cfg,
            IMailStore store, WebAuthnAndStepUpService auth, StructuredLogStore logStore, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || admin.Role != Evribex.Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(403);

            // Same lenient parsing as the exceptions endpoint: an unknown level means no level
            // filter.
            LogLevel? parsedMin = Enum.TryParse<LogLevel>(minLevel, ignoreCase: true, out var lvl) ? lvl : null;
            // The app-style config key takes precedence over the standard OTEL environment
            // variable name.
            var otelEndpoint = cfg["OpenTelemetry:OtlpEndpoint"] ?? cfg["OTEL_EXPORTER_OTLP_ENDPOINT"];

            return Results.Ok(new
            {
                totalLogged = logStore.TotalLoggedCount,
                logDirectory = logStore.LogDirectory,
                opentelemetry = new
                {
                    serviceName = cfg["OpenTelemetry:ServiceName"] ?? cfg["OTEL_SERVICE_NAME"] ?? "Evribex",
                    otlpEndpoint = string.IsNullOrWhiteSpace(otelEndpoint) ? null : otelEndpoint,
                    enabled = !string.IsNullOrWhiteSpace(otelEndpoint)
                              && !string.Equals(cfg["OpenTelemetry:Enabled"], "false", StringComparison.OrdinalIgnoreCase)
                },
                entries = logStore.GetRecent(limit ?? 200, parsedMin, category)
            });
        });

        app.MapDelete("/api/admin/logs", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, StructuredLogStore logStore, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || admin.Role != Evribex.Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(403);

            logStore.ClearRing();
            return Results.Ok(new { ok = true });
        });

        // DMARC aggregate report analyzer — accepts raw XML or a gzip/zip compressed report.
        app.MapPost("/api/admin/reports/dmarc/analyze", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IExceptionRecorder exceptionRecorder, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // Report analysis is open to tenant admins as well as server admins; the pure parsing
            // touches no tenant data.
            if (admin is null || admin.Role is not (Evribex.Core.Domain.AdminRole.TenantAdmin or Evribex.Core.Domain.AdminRole.ServerAdmin)) return Results.StatusCode(403);

            try
            {
                // The 10 MiB cap applies to the uploaded bytes. The decompressed content has its
                // own 25 MiB cap (MaxReportDecompressedBytes).
                const int maxBytes = 10 * 1024 * 1024;
                var rawBytes = await BoundedStreamHelper.ReadBoundedAsync(http.Request.Body, maxBytes, ct);
                // Only the DMARC path rejects an empty body explicitly; the TLS-RPT path hands
                // empty input to the JSON parser.
                if (rawBytes.Length == 0) return Results.BadRequest(new { error = "Empty DMARC report payload." });

                var result = ParseDmarcAggregateReport(rawBytes);
                return Results.Ok(result);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or XmlException)
            {
                // admin is non-null here because of the role check above, so admin.Name is safe to
                // read.
                exceptionRecorder.Record(ex, source: "DmarcReport", operation: "Analyze",
                    remoteIp: http.Connection.RemoteIpAddress?.ToString(), user: admin.Name);
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapPost("/api/admin/reports/tls-rpt/analyze", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IExceptionRecorder exceptionRecorder, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || admin.Role is not (Evribex.Core.Domain.AdminRole.TenantAdmin or Evribex.Core.Domain.AdminRole.ServerAdmin)) return Results.StatusCode(403);

            try
            {
                const int maxBytes = 10 * 1024 * 1024;
                var rawBytes = await BoundedStreamHelper.ReadBoundedAsync(http.Request.Body, maxBytes, ct);
                // Decompression happens here for TLS-RPT, whereas the DMARC path does it inside
                // ParseDmarcAggregateReport.
                var normalized = DecompressIfNeeded(rawBytes);
                var result = ParseTlsRptJsonReport(normalized);
                return Results.Ok(result);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or JsonException)
            {
                exceptionRecorder.Record(ex, source: "TlsRptReport", operation: "Analyze",
                    remoteIp: http.Connection.RemoteIpAddress?.ToString(), user: admin.Name);
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapGet("/api/admin/reports/postmaster", async (string? domain, int? days,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            PostmasterTelemetryService postmaster, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || admin.Role is not (Evribex.Core.Domain.AdminRole.TenantAdmin or Evribex.Core.Domain.AdminRole.ServerAdmin)) return Results.StatusCode(403);

            // Server admins query across all tenants (null); tenant admins are scoped to their own
            // TenantId.
            Guid? tenant = admin.Role == Evribex.Core.Domain.AdminRole.ServerAdmin ? null : admin.TenantId;
            // The window defaults to 30 days when the query omits days.
            var payload = await postmaster.GetDashboardSummaryAsync(tenant, domain, days ?? 30, ct);
            return Results.Ok(payload);
        });

        app.MapPut("/api/admin/reports/postmaster/settings", async (PostmasterTelemetrySettings settings,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            PostmasterTelemetryService postmaster, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // Changing telemetry settings is limited to server admins, even though tenant admins
            // can read the dashboard.
            if (admin is null || admin.Role != Evribex.Core.Domain.AdminRole.ServerAdmin) return Results.StatusCode(403);

            var stored = await postmaster.UpdateSettingsAsync(settings, ct);
            return Results.Ok(new { ok = true, settings = stored });
        });

        app.MapPost("/api/admin/reports/postmaster/scan", async (bool? applyHygiene, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, PostmasterTelemetryService postmaster,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null || admin.Role is not (Evribex.Core.Domain.AdminRole.TenantAdmin or Evribex.Core.Domain.AdminRole.ServerAdmin)) return Results.StatusCode(403);

            Guid? tenant = admin.Role == Evribex.Core.Domain.AdminRole.ServerAdmin ? null : admin.TenantId;
            // Hygiene is applied only when requested by a server admin; for a tenant admin the
            // flag is forced to false and only the scan runs. 400 is passed to the scan.
            var (stored, moved, deleted) = await postmaster.ScanMailboxesAsync(tenant, 400,
                applyHygiene == true && admin.Role == Evribex.Core.Domain.AdminRole.ServerAdmin, ct);
            return Results.Ok(new { ok = true, reportsStored = stored, movedToArchive = moved, deleted });
        });
    }

    /// <summary>
    /// 25 MiB (25 * 1024 * 1024). It caps both decompressed output and the XML loader settings.
    /// </summary>
    private const int MaxReportDecompressedBytes = 26214400;

    public static DmarcAggregateAnalysisDto ParseDmarcAggregateReport(byte[] rawBytes)
    {
        // Accepts raw XML or gzip/zip input, so callers may pass the upload bytes unchanged.
        var normalized = DecompressIfNeeded(rawBytes);
        var doc = Evribex.Core.IO.SafeXml.Load(normalized, Evribex.Core.IO.SafeXml.CreateSettings(MaxReportDecompressedBytes));
        var root = doc.Root ?? throw new InvalidOperationException("Invalid DMARC XML.");
        // Element names are qualified with the root's default namespace, so the lookups match
        // whether or not the report declares an xmlns; with none, ns is empty and matches
        // unqualified names.
        XNamespace ns = root.GetDefaultNamespace();

        var metadata = root.Element(ns + "report_metadata");
        var orgName = metadata?.Element(ns + "org_name")?.Value ?? "Unknown";
        var reportId = metadata?.Element(ns + "report_id")?.Value ?? string.Empty;
        var dateRange = metadata?.Element(ns + "date_range");
        var begin = dateRange?.Element(ns + "begin")?.Value;
        var end = dateRange?.Element(ns + "end")?.Value;
        // A missing or non-numeric begin/end becomes 0, which converts to the Unix epoch in the
        // result.
        var periodStart = long.TryParse(begin, out var b) ? b : 0;
        var periodEnd = long.TryParse(end, out var e) ? e : 0;

        var policy = root.Element(ns + "policy_published");
        var domain = policy?.Element(ns + "domain")?.Value ?? string.Empty;
        var p = policy?.Element(ns + "p")?.Value ?? "none";

        var records = new List<DmarcRecordSummaryDto>();
        int totalMessages = 0, dmarcPass = 0;

        foreach (var record in root.Elements(ns + "record"))
        {
            var row = record.Element(ns + "row");
            var sourceIp = row?.Element(ns + "source_ip")?.Value ?? "unknown";
            var countStr = row?.Element(ns + "count")?.Value;
            // A missing or unparseable count is treated as 1 message; an explicit "0" parses and
            // adds nothing.
            var count = int.TryParse(countStr, out var c) ? c : 1;

            var policyEval = row?.Element(ns + "policy_evaluated");
            var disposition = policyEval?.Element(ns + "disposition")?.Value ?? "none";
            var dkim = policyEval?.Element(ns + "dkim")?.Value ?? "fail";
            var spf = policyEval?.Element(ns + "spf")?.Value ?? "fail";
            // Without an identifiers/header_from element, the record falls back to the published
            // policy domain.
            var headerFrom = record.Element(ns + "identifiers")?.Element(ns + "header_from")?.Value ?? domain;

            totalMessages += count;
            // A row counts as passing when either DKIM or SPF was evaluated as pass. Missing
            // values default to "fail" above.
            if (dkim.Equals("pass", StringComparison.OrdinalIgnoreCase) ||
                spf.Equals("pass", StringComparison.OrdinalIgnoreCase))
                dmarcPass += count;

            records.Add(new DmarcRecordSummaryDto(sourceIp, count, disposition, dkim, spf, headerFrom));
        }

        var dmarcFail = totalMessages - dmarcPass;
        // Percentage of passing messages rounded to two decimals, e.g. 150 of 200 gives 75. A
        // report with no messages counts as 100 rather than dividing by zero.
        var compliance = totalMessages > 0 ? Math.Round((dmarcPass * 100.0) / totalMessages, 2) : 100;

        return new DmarcAggregateAnalysisDto(
            orgName,
            reportId,
            domain,
            p,
            DateTimeOffset.FromUnixTimeSeconds(periodStart),
            DateTimeOffset.FromUnixTimeSeconds(periodEnd),
            totalMessages,
            dmarcPass,
            dmarcFail,
            compliance,
            records);
    }

    public static TlsRptAnalysisDto ParseTlsRptJsonReport(byte[] jsonBytes)
    {
        // A JSON array or literal at the root, or a literal null, fails the cast and is rejected
        // as invalid.
        var root = JsonNode.Parse(jsonBytes) as JsonObject
            ?? throw new InvalidOperationException("Invalid TLS-RPT JSON.");

        var orgName = root["organization-name"]?.GetValue<string>() ?? "Unknown";
        var reportId = root["report-id"]?.GetValue<string>() ?? string.Empty;

        int totalSuccessful = 0, totalFailure = 0;
        var policies = new List<TlsRptPolicySummaryDto>();

        // Without a policies array the report yields zero totals and an empty policy list.
        if (root["policies"] is JsonArray policiesArray)
        {
            foreach (var node in policiesArray)
            {
                // Non-object entries in the policies array are skipped silently.
                if (node is not JsonObject pol) continue;

                // A missing policy type defaults to "sts" and a missing domain to empty.
                var policyType = pol["policy"]?["policy-type"]?.GetValue<string>() ?? "sts";
                var policyDomain = pol["policy"]?["policy-domain"]?.GetValue<string>() ?? string.Empty;

                var successful = pol["summary"]?["total-successful-session-count"]?.GetValue<int>() ?? 0;
                var failure = pol["summary"]?["total-failure-session-count"]?.GetValue<int>() ?? 0;

                // Report totals are sums of each policy's summary counts; a missing count adds 0.
                totalSuccessful += successful;
                totalFailure += failure;

                var failureDetails = new List<string>();
                if (pol["failure-details"] is JsonArray failuresArray)
                {
                    foreach (var fail in failuresArray)
                    {
                        var resultType = fail?["result-type"]?.GetValue<string>() ?? "unknown";
                        var ip = fail?["receiving-ip"]?.GetValue<string>() ?? "";
                        var count = fail?["failed-session-count"]?.GetValue<int>() ?? 1;
                        failureDetails.Add($"{resultType} ({ip}): {count}");
                    }
                }

                policies.Add(new TlsRptPolicySummaryDto(policyType, policyDomain, successful, failure, failureDetails));
            }
        }

        return new TlsRptAnalysisDto(orgName, reportId, totalSuccessful, totalFailure, policies);
    }

    private static byte[] DecompressIfNeeded(byte[] input)
    {
        // Gzip streams start with the magic bytes 1F 8B; the length check guards short inputs.
        if (input.Length >= 2 && input[0] == 0x1F && input[1] == 0x8B)
        {
            using var ms = new MemoryStream(input, false);
            using var gzip = new GZipStream(ms, CompressionMode.Decompress);
            // The bounded copy stops decompression output at 25 MiB.
            return BoundedStreamHelper.CopyBounded(gzip, MaxReportDecompressedBytes);
        }
        // 50 4B 03 04 is the ZIP local file header signature. Input matching neither signature is
        // returned unchanged as plain XML or JSON.
        if (input.Length >= 4 && input[0] == 0x50 && input[1] == 0x4B && input[2] == 0x03 && input[3] == 0x04)
        {
            using var ms = new MemoryStream(input, false);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            // Only the first archive entry is read. An empty archive throws
            // InvalidOperationException, which the report endpoints turn into a 400.
            var entry = zip.Entries.FirstOrDefault() ?? throw new InvalidOperationException("ZIP archive is empty.");
            using var entryStream = entry.Open();
            return BoundedStreamHelper.CopyBounded(entryStream, MaxReportDecompressedBytes);
        }
        return input;
    }

    /// <summary>
    /// Writes one metric family as HELP, TYPE and a sample line. For example, name "x", type
    /// "gauge" and labels a="b" with value 3 end with x{a="b"} 3. Labels are inserted verbatim and
    /// the value is formatted with the invariant culture.
    /// </summary>
    private static void AppendMetric(System.Text.StringBuilder sb, string name, string type, string help, long val, string? labels = null)
    {
        sb.Append("# HELP ").Append(name).Append(' ').AppendLine(help);
        sb.Append("# TYPE ").Append(name).Append(' ').AppendLine(type);
        sb.Append(name);
        if (!string.IsNullOrEmpty(labels)) sb.Append('{').Append(labels).Append('}');
        sb.Append(' ').AppendLine(val.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
