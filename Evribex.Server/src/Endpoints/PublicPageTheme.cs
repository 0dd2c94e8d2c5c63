/*
 * Supplies the public pages with one CSS string of colour variables, the theme script tag and a
 * colour-scheme meta tag. Light colours are the default. Dark colours apply when the operating
 * system asks for dark, unless the page sets light. An explicit dark setting on the root element
 * forces dark.
 */
namespace Evribex.Server.Endpoints;

/// <summary>Light/dark colour variables shared by the public (unauthenticated) pages.</summary>
public static class PublicPageTheme
{
    private const string Light = "--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--soft:#F1F5F9;--input:#FFFFFF;--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--ok-soft:#ECFDF5;--ok-line:#BBF7D0;--no:#B91C1C;--no-soft:#FDECEC;--no-line:#FECACA;--warn:#92400E;--warn-soft:#FFFBEB;--warn-line:#FDE68A;--shadow:rgba(15,23,42,.07);color-scheme:light";

    private const string Dark = "--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark";

    /// <summary>
    /// The rule order matters. :root sets light. The media query switches to dark unless
    /// data-theme="light" is set on the root. The last selector has the same specificity as that
    /// query, so data-theme="dark" or html.dark gives dark even when the system prefers light.
    /// </summary>
    public const string Css =
        ":root{" + Light + "}"
        + "@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){" + Dark + "}}"
        + ":root[data-theme=\"dark\"],html.dark{" + Dark + "}";

    public const string Script = "<script src=\"/shared/public-theme.js?v=3\"></script>";

    /// <summary>
    /// The content "light dark" tells the browser the page supports both schemes.
    /// </summary>
    public const string ColorSchemeMeta = "<meta name=\"color-scheme\" content=\"light dark\">";
}
