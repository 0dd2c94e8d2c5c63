/*
 * Builds config-as-code handlers for the transport and security settings kinds and for the
 * per-domain outbound Route kind. Each of the four singleton kinds wraps a settings service in a
 * JsonSettingsHandler. Export reads the service snapshot and turns it into the update DTO. Save
 * sends that DTO back, and the SMTP and TransportRules kinds turn a rejected update into an
 * exception. Routes live inside the SMTP queue settings as one list, so RouteHandler reads the
 * whole list, finds a route by its normalized name, changes it and writes the full list back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evribex.Server.Services.Operations;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Config-as-code bundle - kinds on the settings of the transport/delivery and inbound-security and MTA filter pages. The service
/// converts to the wire shape by JSON, the result mirrors the REST page of the respective service.
/// </summary>
internal static class TransportHandlers
{
    /// <summary>
    /// Maps a snapshot DTO to the matching update DTO by serializing it to a JSON node and
    /// deserializing that node as the target type with the same shared options. Properties
    /// therefore pair up by their JSON names, and a snapshot-only property is dropped. The
    /// null-forgiving operator assumes the node never deserializes to null.
    /// </summary>
    private static TTo Convert<TFrom, TTo>(TFrom value) =>
        JsonSerializer.Deserialize<TTo>(JsonSerializer.SerializeToNode(value, JsonSettingsHandler<object>.Json), JsonSettingsHandler<object>.Json)!;

    /// <summary>Smart host, queue and retry schedule (live). Custom routes are maintained with the Route kind.</summary>
    public static IConfigKindHandler Smtp() => new JsonSettingsHandler<UpdateSmtpQueueSettingsDto>(
        "SmtpSettings", "transport", 60,
        "SMTP queue, workers, retry schedule, throttling, smart host (password via secretRef), outbound TLS and inbound limits.",
        get: ctx => Convert<SmtpQueueSettingsSnapshotDto, UpdateSmtpQueueSettingsDto>(ctx.Get<SmtpQueueSettingsService>().GetSnapshot())
            with { OutboundCustomRoutes = null },
        save: async (ctx, dto) =>
        {
            // Routes are forced to null and the clear-password flag to false, so saving this kind
            // sends no custom routes and never asks the service to drop the smart host password. A
            // new password can only arrive through the smartHostPassword secret, which maps to
            // outboundSmartHostPassword.
            var (ok, error, _) = await ctx.Get<SmtpQueueSettingsService>().UpdateAsync(dto with { OutboundCustomRoutes = null, ClearSmartHostPassword = false }, ctx.Ct);
            // UpdateAsync reports failure as a tuple; throwing here turns a rejected update into
            // an error for the caller, with the service message or a fixed fallback text.
            if (!ok) throw new InvalidOperationException(error ?? "SMTP settings rejected.");
        },
        strip: ["outboundSmartHostPassword", "clearSmartHostPassword", "outboundCustomRoutes"],
        secrets: new Dictionary<string, SecretTarget>()
        {
            ["smartHostPassword"] = new("", "outboundSmartHostPassword")
        });

    /// <summary>Outbound disclaimers, inbound system Sieve script and the auto-ban thresholds (live).</summary>
    public static IConfigKindHandler TransportRules() => new JsonSettingsHandler<UpdateTransportRulesDto>(
        "TransportRules", "transport", 70,
        "Outbound disclaimer (text and HTML), inbound system Sieve script and the auto-ban (Fail2Ban) threshold and duration.",
        get: ctx => Convert<TransportRulesSnapshotDto, UpdateTransportRulesDto>(ctx.Get<TransportRulesSettingsService>().GetSnapshot()),
        save: async (ctx, dto) =>
        {
            // The DTO is passed on unchanged; unlike the SMTP kind, no fields are blanked before
            // the update.
            var (ok, error, _) = await ctx.Get<TransportRulesSettingsService>().UpdateAsync(dto, ctx.Ct);
            if (!ok) throw new InvalidOperationException(error ?? "Transport rules rejected.");
        });

    /// <summary>Filter pipeline (live): SpamGuard, lists, antivirus, reputation and the AI classifier (API keys via secretRef).</summary>
    public static IConfigKindHandler Spam() => new JsonSettingsHandler<UpdateSpamGuardSettingsDto>(
        "SpamFilter", "security", 80,
        "SpamGuard scores, greylisting, DNSBL, allow and block lists, ClamAV antivirus and the extensions (Pyzor, spam traps, GeoIP, AI classifier; API keys via secretRef).",
        get: ctx => Convert<SpamGuardSettingsSnapshotDto, UpdateSpamGuardSettingsDto>(ctx.Get<SpamGuardSettingsService>().GetSnapshot()),
        save: async (ctx, dto) => await ctx.Get<SpamGuardSettingsService>().UpdateSettingsAsync(dto, ctx.Ct),
        strip: ["secrets"], // scores and lists stay readable, the API keys are masked
        secrets: new Dictionary<string, SecretTarget>()
        {
            ["aiPrimaryApiKey"] = new("", "extensions.secrets.aiPrimaryApiKey"),
            ["aiEscalationApiKey"] = new("", "extensions.secrets.aiEscalationApiKey"),
            ["maxMindLicenseKey"] = new("", "extensions.secrets.maxMindLicenseKey")
        });

    /// <summary>Milters and HTTP hooks in the SMTP pipeline (live).</summary>
    public static IConfigKindHandler MtaFilters() => new JsonSettingsHandler<MtaFilterSettings>(
        "MtaFilters", "security", 85,
        "Milters and HTTP hooks in the SMTP pipeline. Per hook: the auth header value and the HMAC secret via secretRef (hooks[].authHeaderValue, hooks[].hmacSecret).",
        get: ctx => ctx.Get<MtaFilterSettingsService>().Stored,
        save: async (ctx, model) => await ctx.Get<MtaFilterSettingsService>().UpdateAsync(s => JsonSettingsHandler<MtaFilterSettings>.CopyInto(model, s), ctx.Ct),
        strip: ["authHeaderValue", "hmacSecret"],
        secrets: new Dictionary<string, SecretTarget>()
        {
            ["hooks[].authHeaderValue"] = new("mta-hook-auth-header", "hooks[].authHeaderValue"),
            ["hooks[].hmacSecret"] = new("mta-hook-hmac", "hooks[].hmacSecret")
        });
}

/// <summary>
/// Kind Route (key: the outbound route). Each route is a kind resource that <see cref="SmtpQueueSettingsService"/> keeps
/// together with the SMTP queue settings as a list - export, identification by domain+from set and GitOps apply preserve all
/// other routes. Name: `domain` and optionally `;from=sender.de,…`.
/// </summary>
internal sealed class RouteHandler : IConfigKindHandler
{
    public string Kind => "Route";
    public string Area => "transport";
    public int Order => 65;
    /// <summary>
    /// Not a singleton and deletable: each route is its own resource, named by domain and sender
    /// set, and DeleteAsync removes it from the list.
    /// </summary>
    public bool Singleton => false;
    public bool Deletable => true;
    /// <summary>
    /// The password is not part of Fields or the exported spec; ApplyAsync reads it from
    /// change.Secrets under this name.
    /// </summary>
    public IReadOnlyCollection<string> SecretFields => ["password"];
    /// <summary>
    /// Maps each spec key to its type name; the keys match those that ExportAsync writes and
    /// ApplyAsync reads.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["targetHost"] = "string", ["targetPort"] = "integer", ["tlsMode"] = "string", ["username"] = "string",
        ["description"] = "string", ["enabled"] = "boolean", ["priority"] = "integer", ["bypassSmartHost"] = "boolean"
    };

    public string Description => "Outbound route for a destination domain (metadata.name, optionally ';from=sender.de,...'): target host and port, TLS mode, SMTP AUTH user (password via secretRef).";

    /// <summary>Domain plus optional ';from=...' - there is at most one route per domain and sender set.</summary>
    internal static string NameOf(SmtpCustomRouteDto r)
    {
        // Sender domains are trimmed, lowercased, stripped of empty entries, deduplicated and
        // sorted ordinally, so the same set in any order or case gives one name.
        var senders = (r.SenderDomains ?? [])
            .Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0).Distinct()
            .Order(StringComparer.Ordinal).ToList();
        // Example: domain "Partner.de" with senders [" B.de", "a.de", "a.de"] yields
        // "partner.de;from=a.de,b.de"; with no senders the name is just "partner.de". The domain
        // itself is only lowercased, not trimmed.
        return r.Domain.ToLowerInvariant() + (senders.Count > 0 ? ";from=" + string.Join(",", senders) : string.Empty);
    }

    /// <summary>
    /// Splits a resource name back into domain and sender list, normalizing the senders the same
    /// way NameOf does.
    /// </summary>
    private static (string Domain, List<string> Senders) Parse(string name)
    {
        var domain = name;
        var senders = new List<string>();
        var sep = name.IndexOf(';');
        // Only a semicolon after the first character splits the name; a name starting with ';' is
        // kept whole as the domain.
        if (sep > 0)
        {
            domain = name[..sep];
            var filter = name[(sep + 1)..].Trim();
            // A filter that does not start with "from=" in any case is ignored. The sender list
            // then stays empty, while the domain is still cut at the semicolon.
            if (filter.StartsWith("from=", StringComparison.OrdinalIgnoreCase))
                senders = filter[5..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => s.ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal).ToList();
        }
        // Example: "Partner.DE ; from= b.de,a.de" gives domain "partner.de" and senders ["a.de",
        // "b.de"].
        return (domain.Trim().ToLowerInvariant(), senders);
    }

    /// <summary>Normalized name in the same form NameOf builds.</summary>
    private static string Key(string name)
    {
        var (domain, senders) = Parse(name);
        // Round-trips through a throwaway DTO so that a manifest name compares equal to NameOf of
        // a stored route. Only domain and senders matter here; the empty target host is never
        // used.
        return NameOf(new SmtpCustomRouteDto(domain, string.Empty, SenderDomains: senders));
    }

    /// <summary>
    /// ToList yields a new list, which callers edit before sending it back as a whole.
    /// </summary>
    private static List<SmtpCustomRouteDto> Routes(ConfigContext ctx) =>
        ctx.Get<SmtpQueueSettingsService>().GetSnapshot().OutboundCustomRoutes.ToList();

    /// <summary>
    /// Emits one resource per stored route, named by NameOf; the password is never written into the
    /// spec.
    /// </summary>
    public Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx) =>
        Task.FromResult<IReadOnlyList<ConfigResource>>(Routes(ctx).Select(r => new ConfigResource
        {
            Kind = Kind,
            Name = NameOf(r),
            Spec = new JsonObject
            {
                ["targetHost"] = r.TargetHost,
                ["targetPort"] = r.TargetPort,
                ["tlsMode"] = r.TlsMode,
                ["username"] = r.Username,
                ["description"] = r.Description,
                ["enabled"] = r.Enabled,
                ["priority"] = r.Priority,
                ["bypassSmartHost"] = r.BypassSmartHost
            }
        }).ToList());

    public Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // Deletions need no spec checks, so they pass straight through.
        if (change.Action == ConfigAction.Delete) return Task.CompletedTask;
        var (domain, _) = Parse(change.Name);
        // The domain must contain a dot, so a bare name such as "localhost" is reported. Problems
        // are collected in issues rather than thrown.
        if (!domain.Contains('.')) issues.Add(ConfigIssue.Error("metadata.name must be the destination domain (e.g. partner.de).", Kind, change.Name));
        var port = Spec.Int(m, "targetPort");
        // A missing targetPort yields null, which matches neither pattern, so only a port that is
        // present and outside 1-65535 is an error.
        if (port is < 1 or > 65535) issues.Add(ConfigIssue.Error("targetPort must be 1 to 65535.", Kind, change.Name, "targetPort"));
        return Task.CompletedTask;
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        var (domain, senders) = Parse(change.Name);
        var routes = Routes(ctx);
        var key = Key(change.Name);
        // The stored route is found by comparing the normalized key with NameOf of each route. For
        // example, "Partner.de;from=b.de,a.de" updates the route stored as partner.de with senders
        // a.de and b.de.
        var index = routes.FindIndex(r => NameOf(r).Equals(key, StringComparison.OrdinalIgnoreCase));
        var current = index >= 0 ? routes[index] : null;

        // Target host, port, TLS mode and priority fall back to the current route, then to fixed
        // defaults: empty host, port 25, StartTlsOptional, priority 100. Username, description,
        // enabled and bypassSmartHost take only the manifest value or their default. Password is
        // set only when a secret was supplied, and HasPassword is carried over from the current
        // route.
        var dto = new SmtpCustomRouteDto(
            Domain: domain,
            TargetHost: Spec.Str(m, "targetHost") ?? current?.TargetHost ?? string.Empty,
            TargetPort: Spec.Int(m, "targetPort") ?? current?.TargetPort ?? 25,
            TlsMode: Spec.Str(m, "tlsMode") ?? current?.TlsMode ?? "StartTlsOptional",
            Username: Spec.Str(m, "username"),
            Password: change.Secrets.TryGetValue("password", out var p) ? p : null,
            HasPassword: current?.HasPassword ?? false,
            ClearPassword: false,
            Description: Spec.Str(m, "description") ?? string.Empty,
            Enabled: Spec.Bool(m, "enabled") ?? true,
            SenderDomains: senders.Count > 0 ? senders : null,
            Priority: Spec.Int(m, "priority") ?? current?.Priority ?? 100,
            BypassSmartHost: Spec.Bool(m, "bypassSmartHost") ?? false);

        // Replacing in place keeps the route's position in the list; a new route goes to the end.
        if (index >= 0) routes[index] = dto;
        else routes.Add(dto);

        var service = ctx.Get<SmtpQueueSettingsService>();
        // Only OutboundCustomRoutes is set on the update DTO, and it carries the full edited list,
        // including every route this change did not touch.
        var (ok, error, _) = await service.UpdateAsync(new UpdateSmtpQueueSettingsDto
        {
            OutboundCustomRoutes = routes
        }, ctx.Ct);
        // Same failure handling as the singleton kinds, with a route-specific fallback message.
        if (!ok) throw new InvalidOperationException(error ?? "Route rejected.");
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        var routes = Routes(ctx);
        var key = Key(change.Name);
        // RemoveAll drops every stored route whose normalized name matches; when none matches, the
        // unchanged list is still written back.
        routes.RemoveAll(r => NameOf(r).Equals(key, StringComparison.OrdinalIgnoreCase));
        var service = ctx.Get<SmtpQueueSettingsService>();
        var (ok, error, _) = await service.UpdateAsync(new UpdateSmtpQueueSettingsDto
        {
            OutboundCustomRoutes = routes
        }, ctx.Ct);
        // A rejected write surfaces as an exception, so a failed removal is not reported as done.
        if (!ok) throw new InvalidOperationException(error ?? "Route could not be removed.");
    }
}
