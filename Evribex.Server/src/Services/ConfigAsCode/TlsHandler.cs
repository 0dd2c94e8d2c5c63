/*
 * Reads and writes the single server-wide TLS resource, which holds the webmail host names and the
 * ACME settings. Export builds a spec named "server" from the host registry and the current ACME
 * options. The current options come from the runtime source first, then the configured options,
 * then the defaults. Validation and apply both pass the 'acme' object through AcmeFrom, which lays
 * the given fields over the current values and rejects unknown keys or invalid values. Apply hands
 * the host list to the registry first and only then pushes ACME settings that differ from the
 * current ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Evribex.Security.Tls;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// The server-wide TLS configuration (singleton): the <b>webmail host names</b> bound to their own
/// certificate (SNI) and the <b>ACME (Let's Encrypt)</b> settings — enabled, directory,
/// <c>contactEmail</c>, challenge and renewal threshold, <c>reusePrivateKeyForDane</c>. Only the
/// configuration is exported: certificates and keys always stay out of the file.
///
/// The ACME settings are applied at runtime without a restart.
/// </summary>
internal sealed class TlsHandler : IConfigKindHandler
{
    /// <summary>
    /// These are the only keys allowed inside 'acme'. AcmeFrom rejects any other key and lists
    /// these in its error. They match the keys that AcmeJson writes, so an exported spec can be
    /// applied again as it is.
    /// </summary>
    private static readonly string[] AcmeFields =
    {
        "enabled", "directoryUrl", "contactEmail", "challenge", "renewBeforeExpiryDays", "reusePrivateKeyForDane",
    };

    public string Kind => "TlsSettings";
    public string Area => "tls";
    public int Order => 100;
    public bool Singleton => true;
    public bool Deletable => false;
    public IReadOnlyCollection<string> SecretFields => [];
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["webmailHosts"] = "array", ["acme"] = "object",
    };

    public string Description =>
        "Webmail host names with their own certificate and the ACME (Let's Encrypt) settings: enabled, directoryUrl, contactEmail, challenge (Http01, TlsAlpn01, Dns01), renewBeforeExpiryDays, reusePrivateKeyForDane. Applied at runtime without a restart. Certificates and keys are never exported.";

    // The runtime-applied current ACME settings — from the updatable singleton if there is one,
    // otherwise from the configuration.
    private static AcmeOptions CurrentAcme(ConfigContext ctx) =>
        ctx.Find<IAcmeSettingsSource>()?.Current ?? ctx.Find<IOptions<AcmeOptions>>()?.Value ?? new AcmeOptions();

    private static JsonObject Acme(ConfigContext ctx) => AcmeJson(CurrentAcme(ctx));

    private static JsonObject AcmeJson(AcmeOptions o) => new()
    {
        ["enabled"] = o.Enabled,
        ["directoryUrl"] = o.DirectoryUrl,
        ["contactEmail"] = o.ContactEmail,
        ["challenge"] = o.PreferredChallenge.ToString(),
        ["renewBeforeExpiryDays"] = o.RenewBeforeExpiryDays,
        ["reusePrivateKeyForDane"] = o.ReusePrivateKeyForDane,
    };

    // The desired ACME settings resulting from the 'acme' object: the missing fields keep the
    // current values. Null (with an error) when the settings are invalid.
    private static AcmeOptions? AcmeFrom(ConfigContext ctx, JsonObject m, out string? error)
    {
        error = null;
        // The result starts from Clone() of the current options, so a field left out of 'acme'
        // keeps its current value. A missing or non-object 'acme' returns these options unchanged.
        var options = CurrentAcme(ctx).Clone();
        if (m["acme"] is not JsonObject a)
        {
            return options;
        }

        // Only the first unknown key is reported, and it stops the method before any field is
        // read.
        var unknown = a.Select(kv => kv.Key).FirstOrDefault(k => !AcmeFields.Contains(k));
        if (unknown != null)
        {
            error = $"Unknown acme field '{unknown}' (known: {string.Join(", ", AcmeFields)}).";
            return null;
        }

        if (Spec.Bool(a, "enabled") is { } enabled)
        {
            options.Enabled = enabled;
        }

        if (Spec.Str(a, "directoryUrl") is { } directory)
        {
            options.DirectoryUrl = directory.Trim();
        }

        // A key that is present but yields no string, such as null, clears the contact email to an
        // empty string. An absent key leaves the current email as it is.
        if (a.ContainsKey("contactEmail"))
        {
            options.ContactEmail = (Spec.Str(a, "contactEmail") ?? string.Empty).Trim();
        }

        var challenge = Spec.Str(a, "challenge");
        if (challenge != null)
        {
            // Numeric strings such as "2" are refused whatever IsEnum makes of them. As a result,
            // only a name can pick the challenge.
            if (!Spec.IsEnum<AcmeChallengeKind>(challenge) || int.TryParse(challenge, out _))
            {
                error = "challenge must be Http01, TlsAlpn01 or Dns01.";
                return null;
            }

            options.PreferredChallenge = Spec.Enum(challenge, options.PreferredChallenge);
        }

        if (Spec.Int(a, "renewBeforeExpiryDays") is { } days)
        {
            options.RenewBeforeExpiryDays = days;
        }

        if (Spec.Bool(a, "reusePrivateKeyForDane") is { } reuse)
        {
            options.ReusePrivateKeyForDane = reuse;
        }

        // The combined options are checked as a whole, after every field has been applied. Any
        // error message discards the result.
        error = AcmeRuntimeSettingsService.Validate(options);
        return error == null ? options : null;
    }

    public Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        // If there is no registry, an empty host list is exported.
        var hosts = ctx.Find<WebmailHostnameRegistry>()?.GetAll() ?? [];
        // Host names are lowercased and sorted so that the same set always exports identically.
        var res = new ConfigResource
        {
            Kind = Kind,
            Name = "server",
            Spec = new JsonObject
            {
                ["webmailHosts"] = Spec.SortedArray(hosts.Select(h => h.ToLowerInvariant())),
                ["acme"] = Acme(ctx),
            },
        };
        return Task.FromResult<IReadOnlyList<ConfigResource>>([res]);
    }

    public void Normalize(string name, JsonObject spec) => Spec.NormalizeList(spec, "webmailHosts", true);

    public Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // ACME is checked only when a changed field path starts with "acme" by ordinal comparison.
        // Host names are checked on every change.
        if (change.Fields.Any(f => f.Path.StartsWith("acme", StringComparison.Ordinal)))
        {
            // Without the runtime service, any ACME change is an error, even when the values are
            // valid.
            if (ctx.Find<AcmeRuntimeSettingsService>() == null)
            {
                issues.Add(ConfigIssue.Error(
                    "This server cannot change ACME settings at runtime.", Kind, change.Name, "acme"));
            }
            else if (AcmeFrom(ctx, m, out var error) == null)
            {
                issues.Add(ConfigIssue.Error(error ?? "Invalid ACME settings.", Kind, change.Name, "acme"));
            }
        }

        // The desired host names must all be valid.
        foreach (var host in Spec.Strings(m, "webmailHosts").Where(h => !WebmailHostnameRegistry.IsValidHostname(h)))
        {
            issues.Add(ConfigIssue.Error($"'{host}' is not a valid host name.", Kind, change.Name, "webmailHosts"));
        }

        return Task.CompletedTask;
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        // The registry is required here. Names it rejects throw before ACME is touched.
        var rejected = await ctx.Get<WebmailHostnameRegistry>().SetAsync(Spec.Strings(m, "webmailHosts"), ctx.Ct);
        if (rejected.Count > 0)
        {
            throw new InvalidOperationException("Invalid host names: " + string.Join(", ", rejected));
        }

        // ACME only when the desired record names it and the runtime applier exists; unchanged
        // settings are not written again.
        if (m["acme"] is JsonObject && ctx.Find<AcmeRuntimeSettingsService>() is { } acme)
        {
            var desired = AcmeFrom(ctx, m, out var error)
                ?? throw new InvalidOperationException(error ?? "Invalid ACME settings.");
            // Current and desired settings are compared in their JSON form. For example, a spec
            // that repeats the current values writes nothing.
            if (!ConfigJson.Equal(Acme(ctx), AcmeJson(desired)))
            {
                // The update is tagged with "config:" plus the caller's name.
                await acme.UpdateAsync(desired, "config:" + ctx.Caller.Name, ctx.Ct);
            }
        }
    }
}
