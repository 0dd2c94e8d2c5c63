/*
 * Holds mail settings; Lang normalizes Language and falls back to "de" when Normalize returns
 * null.
 */
using Evribex.Server.Localization;

namespace Evribex.Server.Services;

public sealed record CalendarMailContext(string BaseUrl, string Language, string TimeZone)
{
    public string Lang => UiLanguages.Normalize(Language) ?? "de";
}
