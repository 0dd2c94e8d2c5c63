using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Security.Spam;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public sealed class GatekeeperVerifyRequestDto
{
    public string? MutationKind { get; set; }
    public string? TargetId { get; set; }
    public bool? TotpUnlocked { get; set; }
}

/// <remarks>
/// The link-shield analysis route (GET /api/link-shield/analyze) is not mapped: it checks link
/// signatures that nothing in this program issues (the webmail link rewriter that would sign them
/// exists nowhere), built from keyring members, a phishing module, a GeoIP analysis, an active
/// defense matrix and a step-up heuristics call that exist nowhere here.
/// </remarks>
public static class GatekeeperAndLinkShieldEndpoints
{
    public static void MapGatekeeperAndLinkShieldEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/api/gatekeeper/verify", async Task<IResult> (string token, GatekeeperVerifyRequestDto req, HttpContext http, ActiveSpamDefenseRuntimeService activeDefense, ServerSecretKeyring keyring, SecurityAuditLogService audit, UserLanguageService languages, CancellationToken ct) =>
        {
            var lang = ResolveUiLang(http, languages);
            var tok = (token ?? string.Empty).Trim();
            if (tok.Length == 0)
                return TypedResults.BadRequest(new { error = "Token required." });
            var claims = SystemGatekeeper.TryVerifyMutationToken(keyring, tok, out var failReason);
            if (claims is null)
            {
                var m = activeDefense.Classifier.Classify(http);
                audit.Record("anonymous", "Gatekeeper.VerifyDenied", "gatekeeper", http.Connection.RemoteIpAddress?.ToString(), failReason ?? "bad");
                return TypedResults.Json(new { allow = false, kind = failReason ?? "invalid_token", reason = failReason, activeDefense = new { m.ThreatKind, m.Rung, m.AdaptiveAutoSafeModeRecommended } }, statusCode: StatusCodes.Status403Forbidden);
            }
            var kind = req?.MutationKind?.Trim();
            if (!string.IsNullOrWhiteSpace(kind) && !string.Equals(kind, claims.MutationType, StringComparison.OrdinalIgnoreCase))
                return TypedResults.Json(new { allow = false, kind = "mutation_type_mismatch", expected = claims.MutationType ?? "" }, statusCode: StatusCodes.Status403Forbidden);
            var tid = req?.TargetId?.Trim() ?? "";
            var expTid = claims.TargetId?.Trim() ?? "";
            if (expTid.Length != 0 && !string.Equals(expTid, tid, StringComparison.Ordinal))
                return TypedResults.Json(new { allow = false, kind = "target_id_mismatch" }, statusCode: StatusCodes.Status403Forbidden);
            var unlocked = req?.TotpUnlocked ?? false;
            if (SystemGatekeeper.NeedsTotpUnlock(claims.Mode) && !unlocked)
            {
                return TypedResults.Json(new { allow = false, kind = "totp_required", mode = NxchSecurityModes.Normalize(claims.Mode) }, statusCode: StatusCodes.Status403Forbidden);
            }
            audit.Record(claims.UserId, "Gatekeeper.VerifyOk", claims.TargetId ?? "gatekeeper", http.Connection.RemoteIpAddress?.ToString(), NxchSecurityModes.Normalize(claims.Mode));
            return TypedResults.Ok(new
            {
                allow = true,
                userId = claims.UserId,
                mode = NxchSecurityModes.Normalize(claims.Mode),
                serverInstanceId = claims.ServerInstanceId,
                bcpBypassToken = claims.BcpBypassToken
            });
        });
    }

    private static string ResolveUiLang(HttpContext http, UserLanguageService svc)
    {
        if (http.Request.Headers.TryGetValue("X-UI-Language", out var h) &&
            UiLanguages.Normalize(h.ToString()) is { } hc)
            return hc;
        return svc.DefaultLanguage;
    }
}
