/*
 * Builds one version string per settings section by joining that section's fields and hashing
 * them, so changing any listed field changes the string.
 */
using Evribex.Core.Domain;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Server.Services;

/// <summary>Server-side settings revisions: a short content hash per settings section, so a caller
/// can tell whether the settings it read are still current.</summary>
internal static class SettingsVersions
{
    /// <summary>
    /// Whitespace-only visual rules fall back to the sieve source, and the "s:" and "v:" prefixes
    /// stop equal text from either source hashing alike.
    /// </summary>
    public static string Rules(string visualRulesJson, string sieveSource) =>
        Hash(string.IsNullOrWhiteSpace(visualRulesJson) ? "s:" + (sieveSource ?? string.Empty) : "v:" + visualRulesJson);
    /// <summary>
    /// Times are compared as whole Unix seconds, and a missing time joins as an empty field.
    /// </summary>
    public static string Vacation(Principal p, AutoReplyExtras a) =>
        Hash(string.Join("\u001F", p.VacationEnabled, p.VacationSubject, p.VacationBody,
            (object?)p.VacationStartsAtUtc?.ToUnixTimeSeconds() ?? null,
            (object?)p.VacationExpiresAtUtc?.ToUnixTimeSeconds() ?? null,
            a.InternalHtml, a.ExternalMode, a.ExternalAudience, a.ExternalSubject, a.ExternalBody, a.ExternalHtml,
            a.DeclineNewInvitations, a.DeclineExistingMeetings, a.DeclineComment));
    public static string Signature(Principal p) => Hash("sig\u001F" + p.SignatureHtml + "\u001F" + p.SignatureText);
    public static string Profile(Principal p, DirectoryProfile d) =>
        Hash(string.Join("\u001F", p.DisplayName, d.FirstName, d.Initials, d.LastName, d.Phone, d.Fax,
            d.HomePhone, d.Mobile, d.Street, d.City, d.State, d.PostalCode, d.Country, d.Office));
    /// <summary>
    /// Keeps the first 16 hex digits of the SHA-256 digest, lowercased, so each version is 64 bits.
    /// </summary>
    private static string Hash(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 16).ToLowerInvariant();
}
