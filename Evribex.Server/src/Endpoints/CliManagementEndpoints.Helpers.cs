/*
 * Supports the CLI management endpoints. It parses plan payloads into operation objects, writes
 * NDJSON export lines, and turns tenants, domains, accounts and API keys into camelCase JSON. It
 * reads typed values from loosely typed field objects with case-insensitive keys, and it gates a
 * request on the caller's role. GetBool, GetInt and GetLong all read through GetStr, so a JSON
 * string, number or boolean can supply any of them. RequireCallerAsync returns exactly one of a
 * principal or a ready-made failure result.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class CliManagementEndpoints
{
    /// <summary>
    /// Parse a plan payload: either a JSON array of ops or NDJSON (one JSON
    /// object per line). Blank lines and lines starting with '#' or '//' are skipped.
    /// Returns the ops parsed so far and sets error on malformed input.
    /// </summary>
    static List<JsonObject>? ParsePlanOperations(string rawBody, out string? error)
    {
        // Error starts null, so an empty or fully valid body reports no error. Every path returns
        // a list, so callers must test error rather than the return value.
        error = null;
        List<JsonObject> ops = [];
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            // An empty or whitespace-only body yields an empty list and no error.
            return ops;
        }

        string trimmed = rawBody.Trim();
        try
        {
            // A leading '[' after trimming selects whole-array mode; anything else is read as
            // NDJSON.
            if (trimmed.StartsWith('['))
            {
                JsonArray? arr = JsonNode.Parse(trimmed)?.AsArray();
                if (arr is not null)
                {
                    foreach (JsonNode? node in arr)
                    {
                        // Array elements that are not objects, such as numbers, strings or nested
                        // arrays, are dropped silently, whereas NDJSON mode reports them as
                        // errors.
                        if (node is JsonObject obj)
                        {
                            ops.Add(obj);
                        }
                    }
                }
                return ops;
            }

            // Splitting on '\n' alone leaves a '\r' from CRLF input, and the per-line Trim below
            // removes it.
            string[] lines = trimmed.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }
                // A line such as "5", "[1]" or "null" parses to something other than an object, so
                // the cast gives null and parsing stops.
                JsonObject? obj = JsonNode.Parse(line) as JsonObject;
                if (obj is not null)
                {
                    ops.Add(obj);
                }
                else
                {
                    error = $"Line {i + 1} is not a JSON object.";
                    // Ops parsed before the bad line are returned together with the error.
                    return ops;
                }
            }
        }
        catch (Exception ex)
        {
            // A syntax error anywhere still returns the ops parsed before it, with the parser's
            // message appended.
            error = "Invalid NDJSON/JSON syntax: " + ex.Message;
        }
        return ops;
    }

    static void AppendNdjsonLine(StringBuilder sb, string op, string type, string key, JsonObject fields)
    {
        JsonObject line = new()
        {
            ["op"] = op,
            ["type"] = type,
            ["key"] = key,
            ["fields"] = fields
        };
        // Each record is written on one line with a trailing '\n', the same line-per-object shape
        // that ParsePlanOperations accepts.
        sb.Append(line.ToJsonString(CompactJson)).Append('\n');
    }

    // ---- Serializers (camelCase) --------------------------

    static JsonObject SerializeTenant(Tenant t) => new()
    {
        ["id"] = t.Id.ToString(),
        ["slug"] = t.Slug,
        ["name"] = t.Name,
        ["isActive"] = t.IsActive,
        ["maxDomains"] = t.MaxDomains,
        ["maxPrincipals"] = t.MaxPrincipals,
        ["quotaGb"] = t.QuotaBytes / 1024L / 1024L / 1024L,
        ["outboundDailyLimit"] = t.OutboundDailyLimit,
        ["defaultLockMode"] = t.DefaultLockMode.ToString(),
        ["defaultRetentionDays"] = t.DefaultRetentionDays,
        ["createdAtUtc"] = t.CreatedAtUtc
    };

    static JsonObject SerializeDomain(MailDomain d)
    {
        // Only the first and third out values are kept, as the RSA and Ed25519 DNS names; the
        // boolean result is not used.
        Evribex.Security.EmailAuth.DkimSignerService.TryBuildDualDnsTxtRecords(d,
            out string rsaDns, out _, out string edDns, out _);
        // An empty signing mode is reported as "Rsa2048". Sizes use integer division and truncate:
        // 1610612736 quota bytes gives quotaGb 1, and 26214400 message bytes gives
        // maxMessageSizeMb 25.
        return new()
        {
            ["id"] = d.Id.ToString(),
            ["tenantId"] = d.TenantId.ToString(),
            ["name"] = d.Name,
            ["isActive"] = d.IsActive,
            ["postmasterAddress"] = d.PostmasterAddress,
            ["dkimSigningMode"] = string.IsNullOrWhiteSpace(d.DkimSigningMode) ? "Rsa2048" : d.DkimSigningMode,
            ["dkimRsaSelector"] = d.DkimRsaSelector,
            ["dkimRsaDnsName"] = rsaDns,
            ["dkimEd25519Selector"] = d.DkimEd25519Selector,
            ["dkimEd25519DnsName"] = edDns,
            ["quotaGb"] = d.QuotaBytes / 1024L / 1024L / 1024L,
            ["maxMessageSizeMb"] = d.MaxMessageSizeBytes / 1024L / 1024L,
            ["outboundDailyLimit"] = d.OutboundDailyLimit,
            ["usePlusAddressing"] = d.UsePlusAddressing,
            ["retentionLockMode"] = d.RetentionLockMode.ToString(),
            ["retentionDays"] = d.RetentionDays,
            ["createdAtUtc"] = d.CreatedAtUtc
        };
    }

    /// <summary>
    /// A null members list leaves out the "members" key entirely, while an empty list writes an
    /// empty array.
    /// </summary>
    static JsonObject SerializeAccount(Principal p, IReadOnlyList<string>? members)
    {
        // "@type" is "List" only for DistributionList; every other type reads "User".
        // twoFactorEnabled only reflects whether a TOTP secret exists, and the secret itself is
        // never emitted.
        JsonObject json = new()
        {
            ["id"] = p.Id.ToString(),
            ["@type"] = p.Type == PrincipalType.DistributionList ? "List" : "User",
            ["tenantId"] = p.TenantId.ToString(),
            ["domainId"] = p.DomainId?.ToString(),
            ["email"] = p.Name,
            ["displayName"] = p.DisplayName,
            ["role"] = p.Role.ToString(),
            ["isActive"] = p.IsActive,
            ["quotaMb"] = p.QuotaBytes / 1024L / 1024L,
            ["usedBytes"] = p.UsedBytes,
            ["outboundDailyLimit"] = p.OutboundDailyLimit,
            ["forwardAddress"] = p.ForwardAddress,
            ["vacationEnabled"] = p.VacationEnabled,
            ["twoFactorEnabled"] = !string.IsNullOrWhiteSpace(p.TotpSecret),
            ["createdAtUtc"] = p.CreatedAtUtc
        };
        if (members is not null)
        {
            JsonArray arr = new();
            foreach (string m in members)
            {
                arr.Add(m);
            }
            json["members"] = arr;
        }
        return json;
    }

    /// <summary>
    /// Without a policy, allowedCidrs is an empty array and expiresAtUtc is null. The key's Name is
    /// exposed as keyIdentifier and its DisplayName as label.
    /// </summary>
    static JsonObject SerializeApiKey(Principal k, IReadOnlyList<PrincipalAddress> addrs,
        AppPassword? pol, string? defaultCategory = null)
    {
        JsonArray cidrs = new();
        foreach (string c in pol?.AllowedCidrs ?? [])
        {
            cidrs.Add(c);
        }
        JsonArray senders = new();
        foreach (PrincipalAddress a in addrs)
        {
            senders.Add(a.Address);
        }
        return new JsonObject
        {
            ["id"] = k.Id.ToString(),
            ["tenantId"] = k.TenantId.ToString(),
            ["label"] = k.DisplayName,
            ["keyIdentifier"] = k.Name,
            ["role"] = k.Role.ToString(),
            ["isActive"] = k.IsActive,
            ["defaultCategory"] = defaultCategory,
            ["allowedCidrs"] = cidrs,
            ["senderAddresses"] = senders,
            ["expiresAtUtc"] = pol?.ExpiresAtUtc,
            ["outboundDailyLimit"] = k.OutboundDailyLimit,
            ["createdAtUtc"] = k.CreatedAtUtc
        };
    }

    /// <summary>
    /// The first key matching the field case-insensitively decides the result. The match is a
    /// case-insensitive substring test, so "exa" matches "Example.com", and an empty expected value
    /// matches any present field. A missing field returns false.
    /// </summary>
    static bool MatchesField(JsonObject obj, string field, string expected)
    {
        foreach (KeyValuePair<string, JsonNode?> kv in obj)
        {
            if (!kv.Key.Equals(field, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string actual = kv.Value?.ToString() ?? string.Empty;
            return actual.Equals(expected, StringComparison.OrdinalIgnoreCase)
                || actual.Contains(expected, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Keys are matched case-insensitively. A key whose value is an array, an object or a JSON null
    /// does not stop the scan, so a later duplicate key can still supply the value.
    /// </summary>
    static string? GetStr(JsonObject obj, string key)
    {
        foreach (KeyValuePair<string, JsonNode?> kv in obj)
        {
            if (kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && kv.Value is JsonValue jv)
            {
                // Strings come back unquoted and booleans as "true" or "false". Numbers use their
                // JSON text, so 42 becomes "42", which lets the numeric readers accept either 42
                // or "42".
                return jv.GetValueKind() switch
                {
                    JsonValueKind.String => jv.GetValue<string>(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Undefined or JsonValueKind.Null => null,
                    _ => jv.ToJsonString(CompactJson).Trim('"')
                };
            }
        }
        return null;
    }

    static bool? GetBool(JsonObject obj, string key)
    {
        // bool.TryParse ignores case and surrounding whitespace, so "True" works; "yes", "1" or a
        // missing field gives null.
        string? raw = GetStr(obj, key);
        return bool.TryParse(raw, out bool b) ? b : null;
    }

    static int? GetInt(JsonObject obj, string key)
    {
        string? raw = GetStr(obj, key);
        // Only invariant-culture integers parse, so "1.5", "1e3" or an out-of-range value gives
        // null rather than throwing.
        return int.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int i) ? i : null;
    }

    static long? GetLong(JsonObject obj, string key)
    {
        string? raw = GetStr(obj, key);
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long l) ? l : null;
    }

    /// <summary>
    /// Array elements are trimmed and blank ones dropped. A scalar is split on commas, so "a, b,,c"
    /// gives ["a","b","c"]. A key whose value is null or an object falls through to the next key,
    /// and then to null.
    /// </summary>
    static string[]? GetStringArray(JsonObject obj, string key)
    {
        foreach (KeyValuePair<string, JsonNode?> kv in obj)
        {
            if (!kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (kv.Value is JsonArray arr)
            {
                return arr.Select(x => x?.ToString()?.Trim() ?? string.Empty)
                    .Where(x => x.Length > 0)
                    .ToArray();
            }
            if (kv.Value is JsonValue jv)
            {
                return jv.ToString().Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
        }
        return null;
    }

    /// <returns>
    /// The parsed member of <typeparamref name="TEnum"/> when the name is
    /// defined, otherwise <paramref name="fallback"/>. Callers that must
    /// distinguish "omitted" from "unknown"/garbage values check null/empty
    /// first before calling; see <see cref="TryRoleField"/> for the pattern.
    /// </returns>
    static TEnum TryEnum<TEnum>(string? raw, TEnum fallback) where TEnum : struct, Enum
    {
        // A leading digit or sign is rejected, so "3" or "-1" cannot select a member by its
        // number. IsDefined then keeps only parsed values equal to a declared member.
        if (!string.IsNullOrWhiteSpace(raw) &&
            !char.IsDigit(raw.Trim()[0]) && raw.Trim()[0] is not ('+' or '-') &&
            Enum.TryParse(raw.Trim(), ignoreCase: true, out TEnum value) &&
            Enum.IsDefined(value))
        {
            return value;
        }
        return fallback;
    }

    /// <returns>
    /// True when the field is absent (fallback used) or names a defined
    /// role; false for a present-but-unrecognized (e.g. typo'd) role, which
    /// callers must reject rather than silently keep the target's current
    /// role.
    /// </returns>
    static bool TryRoleField(JsonObject fields, AdminRole fallback, out AdminRole role)
    {
        // A whitespace-only role counts as absent, just like a missing key.
        string? raw = GetStr(fields, "role");
        if (string.IsNullOrWhiteSpace(raw))
        {
            role = fallback;
            // An absent role still fails when the fallback itself is not a defined role.
            return AdminRoles.IsDefined(fallback);
        }
        // A present value decides the result through AdminRoles.TryParse alone; the fallback is
        // not consulted.
        return AdminRoles.TryParse(raw, out role);
    }

    static async Task<(Principal? Caller, IResult? Failure)> RequireCallerAsync(
        HttpContext http, Evribex.Security.Auth.WebAuthnAndStepUpService auth,
        IMailStore store, AdminRole minRole, CancellationToken ct)
    {
        (Principal? p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        // An unauthenticated request gets 401 before any role check runs.
        if (p is null)
        {
            return (null, Results.Unauthorized());
        }
        // Roles are ranked User < TenantAdmin (DomainAdmin is the same role), and a higher role
        // passes a lower minimum. An undefined caller role never passes these tiers. Any other
        // minRole needs an exact match.
        bool permitted = minRole switch
        {
            AdminRole.TenantAdmin => AdminRoles.IsDefined(p.Role) && p.Role is not AdminRole.User,
            AdminRole.User => AdminRoles.IsDefined(p.Role),
            _ => p.Role == minRole
        };
        if (!permitted)
        {
            // For example, a User caller against minRole TenantAdmin gets 403 with message
            // "Requires TenantAdmin privileges."
            return (null, Results.Json(new { error = "FORBIDDEN", message = $"Requires {minRole} privileges." }, statusCode: 403));
        }
        // On success Failure is null, so callers can return Failure whenever it is set and
        // otherwise use Caller.
        return (p, null);
    }
}
