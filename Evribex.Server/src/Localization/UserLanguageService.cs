using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Evribex.Server.Services;

namespace Evribex.Server.Localization;

/// <summary>
/// Resolves which language to show for a given caller. Precedence:
/// explicit query parameter, then the account's own setting, then the
/// browser's Accept-Language header, then the configured default.
/// </summary>
public sealed class UserLanguageService(
    WebmailUserSettingsService settings,
    IConfiguration config)
{
    /// <summary>The configured fallback when nothing else applies.</summary>
    public string DefaultLanguage =>
        UiLanguages.Normalize(config["I18n:DefaultLanguage"]) ?? UiLanguages.Fallback;

    /// <summary>
    /// The language for a signed-in principal: their stored choice first,
    /// then the supplied hint (usually the request's), then the default.
    /// </summary>
    public string ForUser(Guid principalId, string? hint = null) =>
        UiLanguages.Resolve(settings.Get(principalId).Language, hint, DefaultLanguage);

    /// <summary>The language saved against the account, or null for "follow the browser".</summary>
    public string? UserSetting(Guid principalId) =>
        UiLanguages.Normalize(settings.Get(principalId).Language);

    /// <summary>
    /// The language for a request: an explicit ?lang= wins, then the account,
    /// then the browser header, then the default.
    /// </summary>
    public string ForRequest(HttpContext http, Guid? principalId = null) =>
        UiLanguages.Resolve(
            http.Request.Query["lang"].ToString(),
            principalId is { } id ? settings.Get(id).Language : null,
            UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage),
            DefaultLanguage);

    /// <summary>For anonymous pages (the sign-in screens): explicit ?lang=, then header, then default.</summary>
    public string ForAnonymous(HttpContext http) =>
        UiLanguages.Resolve(
            http.Request.Query["lang"].ToString(),
            UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage),
            DefaultLanguage);
}
