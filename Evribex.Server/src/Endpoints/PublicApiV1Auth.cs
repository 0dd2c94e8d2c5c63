using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The authenticated call context of a /api/v1/* request — built from either an Admin-API
/// key (Bearer smk_...) or an OAuth access token (nxat_...).
/// </summary>
public sealed record ApiV1Caller(
    Principal Key,
    ApiKeyScopeEntry? Entry,
    IReadOnlyList<string> Scopes,
    Principal? Actor,
    string Via)
{
    /// <summary>
    /// The tenant always comes from the key, never from the actor.
    /// </summary>
    public Guid TenantId => Key.TenantId;

    /// <summary>Tenant integration (Entry.IsTenantMode) acts for any user in its tenant.</summary>
    public bool IsTenantIntegration => Entry?.IsTenantMode == true;
}

/// <summary>Auth pipeline of the Public API v1: Bearer smk_ API key or OAuth access token, act-as, scopes, licensing.</summary>
public static class PublicApiV1Auth
{
    public const string ActAsHeader = "X-Evribex-Act-As";
    public const string ActAsWarningHeader = "X-Evribex-Act-As-Warning";
    public static readonly JsonSerializerOptions Json = CreateJson();

    /// <summary>
    /// Authenticates the request. On success returns the caller; on failure returns the
    /// finished HTTP error result.
    /// </summary>
    public static async Task<(ApiV1Caller? Caller, IResult? Error)> AuthorizeAsync(
        HttpContext http, string scope, bool requireUser, CancellationToken ct)
    {
        var store = http.RequestServices.GetRequiredService<IMailStore>();
        var scopes = http.RequestServices.GetRequiredService<ApiKeyScopeService>();

        var bearer = http.Request.Headers.Authorization.FirstOrDefault();
        var token = bearer is not null && bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? bearer["Bearer ".Length..].Trim() : null;

        Principal key;
        IReadOnlyList<string> granted;
        string via;
        // The prefix check is case-sensitive. Any other bearer value, or no Authorization header
        // at all, goes to the API-key path.
        if (token is not null && token.StartsWith("nxat_", StringComparison.Ordinal))
        {
            // OAuth access token — live lookup: revoking the key kills the token immediately.
            var tok = await scopes.ReadAccessTokenAsync(token, ct).ConfigureAwait(false);
            if (tok is null) return (null, Unauthorized("INVALID_TOKEN", "Access token is invalid or expired."));
            key = await store.GetPrincipalByIdAsync(tok.Value.Item1, ct).ConfigureAwait(false);
            if (key is null || key.Type != PrincipalType.ApiKey || !key.IsActive || key.DeletedAtUtc is not null)
                return (null, Unauthorized("INVALID_TOKEN", "The API key of this token was revoked."));
            var keys = await store.ListAppPasswordsAsync(key.Id, ct).ConfigureAwait(false);
            // the key's expiry and IP restrictions also apply to its tokens
            if (keys.Count == 0 || keys.All(p => p.ExpiresAtUtc is { } e && e <= DateTimeOffset.UtcNow))
                return (null, Unauthorized("INVALID_TOKEN", "The API key of this token has expired."));
            // The client IP needs to be allowed by at least one of the key's app passwords.
            if (!keys.Any(p => !(p.ExpiresAtUtc is { } e && e <= DateTimeOffset.UtcNow)
                    && ApiKeyScopeService.CidrAllows(http.Connection.RemoteIpAddress, p.AllowedCidrs)))
                return (null, Unauthorized("IP_NOT_ALLOWED", "Client IP not permitted for this API key."));
            // token scopes, narrowed to what the key still grants
            var current = scopes.ScopesOf(key.Id);
            // Token scopes are intersected with the key's current grants, so narrowing the key
            // also narrows tokens that were already issued.
            granted = tok.Value.Item2.Where(s => ApiScopes.Grants(current, s)).ToArray();
            via = "oauth";
        }
        else
        {
            var candidate = HttpAuthHelper.ExtractApiKeyCandidate(http);
            if (string.IsNullOrWhiteSpace(candidate))
                return (null, Unauthorized("UNAUTHORIZED", "API key (Authorization: Bearer smk_...) or OAuth access token required."));
            var auth = http.RequestServices.GetRequiredService<ProtocolAuthenticator>();
            var result = await auth.AuthenticateApiKeyAsync(candidate, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            if (!result.Succeeded || result.Principal is null || result.Principal.Type != PrincipalType.ApiKey
                || !result.Principal.IsActive || result.Principal.DeletedAtUtc is not null)
                return (null, Unauthorized("INVALID_API_KEY", result.FailureReason ?? "Invalid API key."));
            key = result.Principal;
            granted = scopes.ScopesOf(key.Id);
            via = "apiKey";
        }

        var entry = scopes.Get(key.Id);
        // An empty scope skips the scope check entirely.
        if (scope.Length > 0 && !ApiScopes.Grants(granted, scope))
            return (null, Error(403, "INSUFFICIENT_SCOPE", $"This key lacks the scope \"{scope}\".",
                new Dictionary<string, object?> { ["requiredScope"] = scope, ["grantedScopes"] = granted }));

        // X-Evribex-Act-As — the person the call acts for. A user-bound ordinary key may only
        // confirm its own one user; the matching tenant integration key picks any user in its
        // tenant.
        var actAs = http.Request.Headers[ActAsHeader].ToString().Trim().ToLowerInvariant();
        Principal? actor = null;
        // A user-bound key always acts for its bound user. The act-as header can only confirm that
        // user and never changes it.
        if (entry is not null && !entry.IsTenantMode && entry.UserId is { } subjectId)
        {
            actor = await store.GetPrincipalByIdAsync(subjectId, ct).ConfigureAwait(false);
            if (actor is null || !actor.IsActive || actor.DeletedAtUtc is not null || actor.TenantId != key.TenantId)
                return (null, Error(403, "KEY_USER_INACTIVE", "The user of this key is disabled or deleted."));
            if (!MayActFor(entry, actor))
                return (null, Error(403, "ACT_AS_PRIVILEGED", "This key may not act for administrator accounts."));

            if (actAs.Length > 0)
            {
                var addrs = await store.ListAddressesAsync(actor.Id, ct).ConfigureAwait(false);
                // The header may give the user's name or any of the user's addresses, and both are
                // compared case-insensitively.
                if (actAs != actor.Name.ToLowerInvariant() && !addrs.Any(a => a.Address.Equals(actAs, StringComparison.OrdinalIgnoreCase)))
                    return (null, Error(403, "ACT_AS_NOT_ALLOWED", "This key is bound to one user and may not act for others."));
            }
        }
        else if (entry is not null && entry.IsTenantMode)
        {
            // A tenant key that sends no header leaves actor null and passes, unless the endpoint
            // sets requireUser.
            if (actAs.Length > 0)
            {
                var (resolved, err) = await ResolveTenantActAsAsync(store, entry, key, actAs, ct).ConfigureAwait(false);
                if (resolved is null) return (null, err);
                actor = resolved;
            }
            else if (requireUser)
                return (null, Error(400, "ACT_AS_REQUIRED", "Tenant integration keys must name the user in the X-Evribex-Act-As header."));
        }
        else if (requireUser)
            return (null, Error(403, "KEY_NOT_BOUND", "This key is not bound to a user. Create an integration key in the admin area (API & Integrations)."));

        // user-seat licensing — any call that acts for a mailbox user may run out of seats
        if (actor is not null && !await store.IsPrincipalWithinLicenseCeilingAsync(actor, ct).ConfigureAwait(false))
            return (null, Error(402, "LICENSE_MAILBOX_LIMIT_REACHED", "Account exceeds the licensed mailbox ceiling."));

        return (new ApiV1Caller(key, entry, granted, actor, via), null);
    }

    /// <summary>Tenant-key target selection: must exist, be a mailbox user of that key's tenant and domain, not be disabled/deleted, and be actable by the key.</summary>
    internal static async Task<(Principal? User, IResult? Error)> ResolveTenantActAsAsync(
        IMailStore store, ApiKeyScopeEntry entry, Principal key, string actAs, CancellationToken ct)
    {
        // Tenant keys can name users only by address. A value without '@' always ends in
        // USER_NOT_FOUND.
        Principal? user = actAs.Contains('@') ? await store.GetPrincipalByAddressAsync(actAs, ct).ConfigureAwait(false) : null;
        // Every reason for rejection returns the same 404, so a missing user cannot be told apart
        // from a user in another tenant or domain.
        if (user is null || user.Type != PrincipalType.User || !user.IsActive
            || user.DeletedAtUtc is not null || user.TenantId != key.TenantId
            || (entry.DomainId is { } dom && user.DomainId != dom))
            return (null, Error(404, "USER_NOT_FOUND", "No such user in the tenant of this key."));
        // This runs after the existence check, so an admin in the tenant gets 403 rather than 404.
        if (!MayActFor(entry, user))
            return (null, Error(403, "ACT_AS_PRIVILEGED", "This key may not act for administrator accounts."));
        return (user, null);
    }

    /// <summary>Ordinary users are always actable, system admins never; other admins only when the key allows privileged act-as.</summary>
    internal static bool MayActFor(ApiKeyScopeEntry entry, Principal target) => target.Role switch
    {
        AdminRole.None or AdminRole.User => true,
        AdminRole.ServerAdmin => false,
        _ => entry.AllowPrivilegedActAs,
    };

    // ---------------------------------------------------------- responses

    private sealed class UtcDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateTimeOffset.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.UtcDateTime.ToString(value.Millisecond == 0
                ? "yyyy-MM-dd'T'HH:mm:ss'Z'" : "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static JsonSerializerOptions CreateJson()
    {
        // The Web defaults give camelCase names and case-insensitive reads. Never makes null
        // values such as nextCursor appear explicitly in the JSON.
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.Never };
        o.Converters.Add(new UtcDateTimeOffsetConverter());
        o.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        return o;
    }

    /// <summary>API error envelope: {"ok":false,"error":"CODE","message":"..."}.</summary>
    public static IResult Error(int status, string code, string message, IDictionary<string, object?>? extra = null)
    {
        var body = new Dictionary<string, object?> { ["ok"] = false, ["error"] = code, ["message"] = message };
        // A key in extra that matches ok, error or message replaces the standard value.
        if (extra is not null) foreach (var kv in extra) body[kv.Key] = kv.Value;
        return Results.Json(body, Json, statusCode: status);
    }

    /// <summary>401 with the WWW-Authenticate challenge and the machine-readable code.</summary>
    public static IResult Unauthorized(string code, string message) => new UnauthorizedJsonResult(code, message);

    public static IResult Ok(object? data, int status = 200)
        => Results.Json(new Dictionary<string, object?> { ["ok"] = true, ["data"] = data }, Json, statusCode: status);

    /// <summary>
    /// Dataset list endpoints (messages, events, audit): limit 1–200 (default 50) + cursor.
    /// The cursor is an opaque offset token over a fully materialized, ordered list.
    /// pagination.total is the NUMERIC count of matching records (no truncation).
    /// </summary>
    public static IResult Page<T>(IReadOnlyList<T> all, int? limit, string? cursor, int defaultLimit = 50, int maxLimit = 200)
    {
        // A null limit gives 50, 0 or a negative limit gives 1, and 500 gives 200.
        var take = Math.Clamp(limit ?? defaultLimit, 1, maxLimit);
        var skip = DecodeCursor(cursor);
        // A cursor past the end yields an empty slice with hasMore false.
        return PageSlice(all.Skip(skip).Take(take).ToList(), skip, take, all.Count);
    }

    /// <summary>
    /// Pagination envelope for a slice taken at <paramref name="offset"/> of a dataset of
    /// <paramref name="total"/> records.
    /// </summary>
    public static IResult PageSlice<T>(IReadOnlyList<T> slice, int offset, int take, int total)
    {
        // With offset 50, a slice of 50 and a total of 120, there are more records and the next
        // cursor points at 100. At offset 100 a slice of 20 reaches 120, so hasMore is false and
        // nextCursor is written as null.
        var hasMore = offset + slice.Count < total;
        return Results.Json(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["data"] = slice,
            ["pagination"] = new
            {
                limit = take,
                total,
                hasMore,
                nextCursor = hasMore ? EncodeCursor(offset + slice.Count) : null,
            },
        }, Json);
    }

    /// <summary>
    /// URL-safe base64 with padding removed. Offset 50 encodes "o:50" as "bzo1MA".
    /// </summary>
    public static string EncodeCursor(int offset)
        => Convert.ToBase64String(Encoding.ASCII.GetBytes("o:" + offset.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static int DecodeCursor(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor)) return 0;
        try
        {
            var s = cursor.Trim().Replace('-', '+').Replace('_', '/');
            // Restores the '=' padding removed by EncodeCursor. A length of 6 gets 2 pad
            // characters and a multiple of 4 gets none.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            var raw = Encoding.ASCII.GetString(Convert.FromBase64String(s));
            // Only "o:" followed by plain digits is accepted. NumberStyles.None rejects signs and
            // spaces, and an overflowing number fails to parse, so every other payload restarts at
            // offset 0.
            return raw.StartsWith("o:", StringComparison.Ordinal)
                && int.TryParse(raw[2..], System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var o) ? Math.Max(0, o) : 0;
        }
        catch (FormatException) { return 0; }
    }

    /// <summary>true + normalized zone (null when empty/UTC).</summary>
    public static bool TryIanaZone(string? tz, out string? normalized)
    {
        normalized = null;
        // A blank value is valid and leaves normalized null, meaning UTC.
        if (string.IsNullOrWhiteSpace(tz)) return true;
        var name = tz.Trim();
        // Only these exact spellings map to UTC. A value such as "utc" falls through to the zone
        // lookup below.
        if (name == "UTC" || name == "Etc/UTC") { normalized = "UTC"; return true; }
        // A value without '/' is rejected, and so is a zone lacking an IANA id.
        if (name.Contains('/') && TimeZoneInfo.TryFindSystemTimeZoneById(name, out var z) && z.HasIanaId)
        { normalized = name; return true; }
        return false;
    }

    private sealed class UnauthorizedJsonResult(string code, string message) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            // The header is set before the body is written, because headers cannot change once the
            // response has started.
            httpContext.Response.Headers.WWWAuthenticate = "Bearer realm=\"evribex-api\"";
            return Error(401, code, message).ExecuteAsync(httpContext);
        }
    }
}
