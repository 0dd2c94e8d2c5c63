using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Security.MailCrypto;
using Evribex.Security.Webmail;

namespace Evribex.Security.Outbound;

/// <summary>Pure rendering and placement logic for the centralized signature mailer (no I/O).</summary>
public static partial class SignatureTemplateEngine
{
    public const int MaxTemplateChars = 262_144;

    public static readonly string[] SupportedPlaceholders =
    [
        "DisplayName", "FirstName", "LastName", "Email", "Title", "Department", "Company",
        "Phone", "Mobile", "Office", "Website", "Domain"
    ];

    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly IReadOnlyList<SignatureStarterTemplate> StarterTemplates =
    [
        new(
            "classic-corporate",
            "Classic Corporate",
            "Structured business card with accent bar, full contact details, office location, and compact reply layout.",
            "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px;line-height:1.45;color:#1e293b;border-collapse:collapse;\">\r\n  <tr>\r\n    <td style=\"border-left:3px solid #2563eb;padding-left:12px;\">\r\n      <div style=\"font-size:15px;font-weight:700;color:#0f172a;\">{{DisplayName}}</div>\r\n      {{#if Title}}<div style=\"color:#475569;font-size:12.5px;\">{{Title}}{{#if Department}} | {{Department}}{{/if}}</div>{{/if}}\r\n      {{#if Company}}<div style=\"font-weight:600;color:#1e293b;margin-top:4px;\">{{Company}}</div>{{/if}}\r\n      <div style=\"margin-top:6px;font-size:12px;color:#334155;\">\r\n        {{#if Phone}}<div>Tel: <a href=\"tel:{{Phone}}\" style=\"color:#2563eb;text-decoration:none;\">{{Phone}}</a></div>{{/if}}\r\n        {{#if Mobile}}<div>Mobil: <a href=\"tel:{{Mobile}}\" style=\"color:#2563eb;text-decoration:none;\">{{Mobile}}</a></div>{{/if}}\r\n        <div>E-Mail: <a href=\"mailto:{{Email}}\" style=\"color:#2563eb;text-decoration:none;\">{{Email}}</a></div>\r\n        {{#if Website}}<div>Web: <a href=\"{{Website}}\" style=\"color:#2563eb;text-decoration:none;\">{{Website}}</a></div>{{/if}}\r\n        {{#if Office}}<div style=\"color:#64748b;margin-top:2px;\">{{Office}}</div>{{/if}}\r\n      </div>\r\n    </td>\r\n  </tr>\r\n</table>",
            "{{DisplayName}}\r\n{{#if Title}}{{Title}}{{#if Department}} | {{Department}}{{/if}}{{/if}}\r\n{{#if Company}}{{Company}}{{/if}}\r\n{{#if Phone}}Tel: {{Phone}}{{/if}}\r\n{{#if Mobile}}Mobil: {{Mobile}}{{/if}}\r\nE-Mail: {{Email}}\r\n{{#if Website}}Web: {{Website}}{{/if}}\r\n{{#if Office}}{{Office}}{{/if}}",
            "<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:12.5px;line-height:1.4;color:#334155;\">\r\n  <strong style=\"color:#0f172a;\">{{DisplayName}}</strong>{{#if Title}} | {{Title}}{{/if}}{{#if Company}} | {{Company}}{{/if}}<br>\r\n  {{#if Phone}}Tel: {{Phone}} | {{/if}}<a href=\"mailto:{{Email}}\" style=\"color:#2563eb;text-decoration:none;\">{{Email}}</a>\r\n</div>",
            "{{DisplayName}}{{#if Title}} | {{Title}}{{/if}}{{#if Company}} | {{Company}}{{/if}}\r\n{{#if Phone}}Tel: {{Phone}} | {{/if}}{{Email}}"),
        new(
            "modern-compact",
            "Modern Compact",
            "Sleek horizontal layout with inline metadata and clickable contact actions, ideal for fast-moving teams.",
            "<div style=\"font-family:'Segoe UI',Arial,Helvetica,sans-serif;font-size:13px;line-height:1.5;color:#1e293b;\">\r\n  <div style=\"font-size:14.5px;font-weight:700;color:#0f172a;\">{{DisplayName}}{{#if Title}} <span style=\"font-weight:400;color:#64748b;\">/ {{Title}}</span>{{/if}}</div>\r\n  {{#if Company}}<div style=\"font-size:12.5px;color:#334155;\">{{Company}}{{#if Department}} &middot; {{Department}}{{/if}}{{#if Office}} &middot; {{Office}}{{/if}}</div>{{/if}}\r\n  <div style=\"margin-top:5px;font-size:12px;color:#475569;\">\r\n    <a href=\"mailto:{{Email}}\" style=\"color:#2563eb;text-decoration:none;\">{{Email}}</a>\r\n    {{#if Phone}} &middot; <a href=\"tel:{{Phone}}\" style=\"color:#334155;text-decoration:none;\">{{Phone}}</a>{{/if}}\r\n    {{#if Mobile}} &middot; <a href=\"tel:{{Mobile}}\" style=\"color:#334155;text-decoration:none;\">{{Mobile}}</a>{{/if}}\r\n    {{#if Website}} &middot; <a href=\"{{Website}}\" style=\"color:#2563eb;text-decoration:none;\">{{Website}}</a>{{/if}}\r\n  </div>\r\n</div>",
            "{{DisplayName}}{{#if Title}} / {{Title}}{{/if}}\r\n{{#if Company}}{{Company}}{{#if Department}} - {{Department}}{{/if}}{{#if Office}} - {{Office}}{{/if}}{{/if}}\r\n{{Email}}{{#if Phone}} | {{Phone}}{{/if}}{{#if Mobile}} | {{Mobile}}{{/if}}{{#if Website}} | {{Website}}{{/if}}",
            "<div style=\"font-family:'Segoe UI',Arial,Helvetica,sans-serif;font-size:12px;color:#475569;\">\r\n  <strong style=\"color:#0f172a;\">{{FirstName}} {{LastName}}</strong>{{#if Company}} &middot; {{Company}}{{/if}}{{#if Phone}} &middot; {{Phone}}{{/if}}\r\n</div>",
            "{{FirstName}} {{LastName}}{{#if Company}} - {{Company}}{{/if}}{{#if Phone}} - {{Phone}}{{/if}}"),
        new(
            "legal-minimal",
            "Legal Minimal",
            "Clean understated typography with hairline divider and corporate imprint footer for regulated organizations.",
            "<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:12.5px;line-height:1.5;color:#1e293b;border-top:1px solid #cbd5e1;padding-top:10px;\">\r\n  <div style=\"font-weight:700;color:#0f172a;\">{{DisplayName}}</div>\r\n  {{#if Title}}<div>{{Title}}{{#if Department}}, {{Department}}{{/if}}</div>{{/if}}\r\n  <div style=\"margin-top:4px;\">\r\n    {{#if Phone}}Telefon: {{Phone}}<br>{{/if}}\r\n    {{#if Mobile}}Mobil: {{Mobile}}<br>{{/if}}\r\n    E-Mail: <a href=\"mailto:{{Email}}\" style=\"color:#1d4ed8;text-decoration:none;\">{{Email}}</a>\r\n  </div>\r\n  {{#if Company}}\r\n  <div style=\"margin-top:8px;font-size:11px;color:#64748b;line-height:1.4;\">\r\n    <strong>{{Company}}</strong>{{#if Office}} | {{Office}}{{/if}}{{#if Website}} | {{Website}}{{/if}}\r\n  </div>\r\n  {{/if}}\r\n</div>",
            "{{DisplayName}}\r\n{{#if Title}}{{Title}}{{#if Department}}, {{Department}}{{/if}}{{/if}}\r\n{{#if Phone}}Telefon: {{Phone}}{{/if}}\r\n{{#if Mobile}}Mobil: {{Mobile}}{{/if}}\r\nE-Mail: {{Email}}\r\n\r\n{{#if Company}}{{Company}}{{#if Office}} | {{Office}}{{/if}}{{#if Website}} | {{Website}}{{/if}}{{/if}}",
            "<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:12px;color:#475569;border-top:1px solid #e2e8f0;padding-top:6px;\">\r\n  {{DisplayName}}{{#if Company}}, {{Company}}{{/if}}{{#if Phone}} | {{Phone}}{{/if}}\r\n</div>",
            "{{DisplayName}}{{#if Company}}, {{Company}}{{/if}}{{#if Phone}} | {{Phone}}{{/if}}")
    ];

    public static string SerializeState(CentralSignatureState state) =>
        JsonSerializer.Serialize(state, SerializerOptions);

    public static CentralSignatureState DeserializeState(string json)
    {
        var state = JsonSerializer.Deserialize<CentralSignatureState>(json, SerializerOptions)
                    ?? new CentralSignatureState();
        state.Policy ??= new CentralSignaturePolicy();
        state.Rules ??= [];
        state.Campaigns ??= [];
        state.ProfileOverrides = state.ProfileOverrides is null
            ? new Dictionary<string, UserProfileOverride>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, UserProfileOverride>(state.ProfileOverrides, StringComparer.OrdinalIgnoreCase);
        return state;
    }

    public static SignatureSenderProfile MergeProfile(
        SignatureSenderProfile baseProfile,
        UserProfileOverride? overrides,
        CentralSignaturePolicy? policy = null)
    {
        var profile = baseProfile;
        var email = (profile.Email ?? string.Empty).Trim().ToLowerInvariant();
        var domain = Pick(profile.Domain, ExtractDomain(email));
        var displayName = Pick(overrides?.DisplayName, profile.DisplayName);
        var (displayFirst, displayLast) = SignatureSenderProfile.SplitDisplayName(displayName);
        var first = Pick(overrides?.FirstName, profile.FirstName, displayFirst);
        var last = Pick(overrides?.LastName, profile.LastName, displayLast);

        if (string.IsNullOrWhiteSpace(displayName) && (!string.IsNullOrWhiteSpace(first) || !string.IsNullOrWhiteSpace(last)))
        {
            displayName = $"{first} {last}".Trim();
        }

        return profile with
        {
            Email = email,
            Domain = domain,
            DisplayName = displayName,
            FirstName = first,
            LastName = last,
            Title = Pick(overrides?.Title, profile.Title),
            Department = Pick(overrides?.Department, profile.Department),
            Company = Pick(overrides?.Company, profile.Company, policy?.DefaultCompany),
            Phone = Pick(overrides?.Phone, profile.Phone),
            Mobile = Pick(overrides?.Mobile, profile.Mobile),
            Office = Pick(overrides?.Office, profile.Office),
            Website = Pick(overrides?.Website, profile.Website, policy?.DefaultWebsite)
        };
    }

    /// <summary>
    /// Render a template using {{Placeholder}} syntax and {{#if Property}}.../{{else}}/{{/if}} blocks.
    /// HTML mode HTML-encodes values; text mode uses raw values.
    /// </summary>
    public static string RenderTemplate(
        string template,
        IReadOnlyDictionary<string, string> fields,
        bool htmlMode)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return string.Empty;
        }

        // Templates longer than MaxTemplateChars are cut, not rejected; the cut can split a tag,
        // which then stays as literal text.
        var normalized = template.Length > MaxTemplateChars ? template[..MaxTemplateChars] : template;
        normalized = normalized.Replace("\r\n", "\n", StringComparison.Ordinal)
                               .Replace('\r', '\n');

        // Private-use sentinel marks each source line that carries a conditional tag, so a line
        // emptied only by a false condition can be dropped afterwards while authored blank lines
        // stay. The line index keeps the markers distinct.
        const string lineStart = "\uE001L";
        const string lineEnd = "\uE002";

        var lines = normalized.Split('\n');
        var hasConditionalTag = new bool[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            // Flags are computed on the original lines before evaluation; after expansion the line
            // structure changes and tags are gone.
            hasConditionalTag[i] = ConditionalTokenRegex().IsMatch(lines[i]);
        }

        // Capacity reserves about 10 extra chars per line for the sentinel plus index; a guess
        // only, the builder grows if needed.
        var marked = new StringBuilder(normalized.Length + lines.Length * 10);
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                marked.Append('\n');
            }

            if (hasConditionalTag[i])
            {
                marked.Append(lineStart)
                    .Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append(lineEnd);
            }

            marked.Append(lines[i]);
        }

        // Conditionals are resolved before placeholders are substituted, so a field value
        // containing "{{#if" text is never parsed as a tag.
        var expanded = EvaluateConditionals(marked.ToString(), fields, depth: 0);
        var rendered = SubstitutePlaceholders(expanded, fields, htmlMode);

        var finalLines = rendered.Split('\n');
        var kept = new List<string>(finalLines.Length);
        foreach (var line in finalLines)
        {
            var isConditionalLine = false;
            var trimmed = line;

            if (trimmed.Contains(lineStart, StringComparison.Ordinal))
            {
                isConditionalLine = true;
                trimmed = StripLineSentinels(trimmed, lineStart, lineEnd);
            }

            // Only lines that held a conditional tag are removed when they end up blank; a blank
            // line the author wrote without tags is kept.
            if (isConditionalLine && string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            kept.Add(trimmed.TrimEnd());
        }

        var result = string.Join('\n', kept);
        // Three or more newlines collapse to one blank line. Example: "a\n\n\n\nb" becomes
        // "a\n\nb".
        result = ExcessiveBlankLinesRegex().Replace(result, "\n\n");
        return result.Trim('\r', '\n');
    }

    /// <summary>
    /// Removes every lineStart…lineEnd span from a line; text between spans is kept in order.
    /// </summary>
    private static string StripLineSentinels(string line, string lineStart, string lineEnd)
    {
        var sb = new StringBuilder(line.Length);
        var idx = 0;
        while (idx < line.Length)
        {
            var start = line.IndexOf(lineStart, idx, StringComparison.Ordinal);
            if (start < 0)
            {
                sb.Append(line, idx, line.Length - idx);
                break;
            }

            sb.Append(line, idx, start - idx);
            var end = line.IndexOf(lineEnd, start + lineStart.Length, StringComparison.Ordinal);
            if (end < 0)
            {
                // Unterminated sentinel — drop the trailing fragment to stay safe.
                break;
            }

            idx = end + lineEnd.Length;
        }

        return sb.ToString();
    }

    private const int MaxConditionalNestingDepth = 16;

    private static string EvaluateConditionals(
        string input,
        IReadOnlyDictionary<string, string> fields,
        int depth)
    {
        // Recursion stops at MaxConditionalNestingDepth and returns the input unevaluated, so tags
        // nested deeper than 16 levels stay as raw text.
        if (depth >= MaxConditionalNestingDepth || !input.Contains("{{#if", StringComparison.OrdinalIgnoreCase))
        {
            return input;
        }

        var output = new StringBuilder(input.Length);
        var cursor = 0;

        while (cursor < input.Length)
        {
            var openMatch = IfOpenTagRegex().Match(input, cursor);
            if (!openMatch.Success)
            {
                output.Append(input, cursor, input.Length - cursor);
                break;
            }

            output.Append(input, cursor, openMatch.Index - cursor);

            var propertyName = openMatch.Groups[1].Value.Trim();
            var bodyStart = openMatch.Index + openMatch.Length;

            var cursorInner = bodyStart;
            var nestDepth = 1;
            var elseStart = -1;
            var elseLength = 0;
            var closeStart = -1;
            var closeLength = 0;

            // Scans forward counting nested #if/\/if pairs to find the matching close; only an
            // else at the outermost level of this block is recorded, and only the first one.
            while (cursorInner < input.Length && nestDepth > 0)
            {
                var tokenMatch = ConditionalTokenRegex().Match(input, cursorInner);
                if (!tokenMatch.Success)
                {
                    break;
                }

                var token = tokenMatch.Value;
                if (token.StartsWith("{{#if", StringComparison.OrdinalIgnoreCase))
                {
                    nestDepth++;
                }
                else if (token.StartsWith("{{/if", StringComparison.OrdinalIgnoreCase))
                {
                    nestDepth--;
                    if (nestDepth == 0)
                    {
                        closeStart = tokenMatch.Index;
                        closeLength = tokenMatch.Length;
                        break;
                    }
                }
                else if (nestDepth == 1 && elseStart < 0 && token.StartsWith("{{else", StringComparison.OrdinalIgnoreCase))
                {
                    elseStart = tokenMatch.Index;
                    elseLength = tokenMatch.Length;
                }

                cursorInner = tokenMatch.Index + tokenMatch.Length;
            }

            // With no matching {{/if}} the open tag is written as literal text and scanning
            // resumes right after it, so the body is still evaluated for later, balanced blocks.
            if (closeStart < 0)
            {
                // Unbalanced {{#if}} — emit the tag raw and keep processing from its body.
                output.Append(input, openMatch.Index, openMatch.Length);
                cursor = bodyStart;
                continue;
            }

            var thenBody = elseStart >= 0
                ? input[bodyStart..elseStart]
                : input[bodyStart..closeStart];
            var elseBody = elseStart >= 0
                ? input[(elseStart + elseLength)..closeStart]
                : string.Empty;

            // A field counts as true only when present and not whitespace; an unknown property
            // name behaves like an empty one and selects the else branch.
            var chosen = fields.TryGetValue(propertyName, out var property) && !string.IsNullOrWhiteSpace(property)
                ? thenBody
                : elseBody;

            // The chosen branch is evaluated again one level deeper to resolve its nested blocks.
            output.Append(EvaluateConditionals(chosen, fields, depth + 1));
            cursor = closeStart + closeLength;
        }

        return output.ToString();
    }

    private static string SubstitutePlaceholders(
        string input,
        IReadOnlyDictionary<string, string> fields,
        bool htmlMode)
    {
        if (!input.Contains("{{", StringComparison.Ordinal))
        {
            return input;
        }

        // Unknown or empty placeholders render as empty text. Unlike the conditional tags,
        // placeholder names are matched case-sensitively by the regex but looked up with the
        // dictionary's own comparer.
        return PlaceholderRegex().Replace(input, m =>
        {
            var name = m.Groups[1].Value;
            if (!fields.TryGetValue(name, out var raw) || string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            // Values are HTML-encoded only in HTML mode; text mode inserts them as is.
            return htmlMode ? WebUtility.HtmlEncode(raw) : raw;
        });
    }

    public static bool IsCampaignActive(SignatureCampaign campaign, DateTimeOffset nowUtc)
    {
        if (!campaign.Enabled)
        {
            return false;
        }

        // Both bounds are inclusive: a campaign is active at exactly StartUtc and at exactly
        // EndUtc. A missing bound means open-ended.
        if (campaign.StartUtc is { } start && nowUtc < start)
        {
            return false;
        }

        if (campaign.EndUtc is { } end && nowUtc > end)
        {
            return false;
        }

        return true;
    }

    public static bool MatchesScope(SignatureScopeType scopeType, string? scopeValue, SignatureSenderProfile profile)
    {
        // Every non-global scope needs a non-blank value; an empty scope value never matches.
        var target = (scopeValue ?? string.Empty).Trim();

        return scopeType switch
        {
            SignatureScopeType.Global => true,
            SignatureScopeType.Domain => target.Length > 0
                && string.Equals(profile.Domain.Trim(), target, StringComparison.OrdinalIgnoreCase),
            SignatureScopeType.Department => target.Length > 0
                && string.Equals(profile.Department.Trim(), target, StringComparison.OrdinalIgnoreCase),
            SignatureScopeType.Account => target.Length > 0
                && string.Equals(profile.Email.Trim(), target, StringComparison.OrdinalIgnoreCase),
            SignatureScopeType.Group => target.Length > 0
                && profile.Groups.Any(g => string.Equals(g.Trim(), target, StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    public static SignatureEvaluationResult Evaluate(
        CentralSignatureState state,
        SignatureSenderProfile profile,
        bool hasExternalRecipients,
        bool isReply,
        DateTimeOffset nowUtc,
        bool ignoreMasterSwitch = false)
    {
        if (!ignoreMasterSwitch && !state.Policy.Enabled)
        {
            return new SignatureEvaluationResult(null, Array.Empty<SignatureCampaign>());
        }

        // Lower Priority wins first; on a tie the more specific scope wins (Account over Group
        // over Department over Domain over Global), then Id in ordinal order so the pick is
        // deterministic.
        var orderedRules = state.Rules
            .Where(r => r.Enabled)
            .OrderBy(r => r.Priority)
            .ThenByDescending(r => ScopeSpecificity(r.ScopeType))
            .ThenBy(r => r.Id, StringComparer.Ordinal);

        SignatureRule? selected = null;
        // The first rule in that order that passes the audience, reply and scope filters is the
        // only one used.
        foreach (var rule in orderedRules)
        {
            // Mail with any external recipient needs ApplyToExternal; purely internal mail needs
            // ApplyToInternal.
            if (hasExternalRecipients && !rule.ApplyToExternal)
            {
                continue;
            }

            if (!hasExternalRecipients && !rule.ApplyToInternal)
            {
                continue;
            }

            if (isReply && !rule.ApplyToReplies)
            {
                continue;
            }

            if (!MatchesScope(rule.ScopeType, rule.ScopeValue, profile))
            {
                continue;
            }

            selected = rule;
            break;
        }

        if (selected is null)
        {
            return new SignatureEvaluationResult(null, Array.Empty<SignatureCampaign>());
        }

        var active = ResolveActiveCampaigns(state.Campaigns, selected, profile, nowUtc);
        var rendered = RenderSignature(selected, profile, active, isReply, state.Policy.DefaultPlacement);
        return new SignatureEvaluationResult(selected, active, rendered);
    }

    public static IReadOnlyList<SignatureCampaign> ResolveActiveCampaigns(
        IEnumerable<SignatureCampaign> allCampaigns,
        SignatureRule rule,
        SignatureSenderProfile profile,
        DateTimeOffset nowUtc)
    {
        // An empty or null CampaignIds list means "all matching campaigns"; a non-empty list
        // restricts to those Ids.
        var useExplicitIds = rule.CampaignIds is { Count: > 0 };
        var ruleCampaignIds = useExplicitIds
            ? new HashSet<string>(rule.CampaignIds!.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal)
            : null;

        var result = new List<SignatureCampaign>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var campaign in allCampaigns)
        {
            if (!IsCampaignActive(campaign, nowUtc))
            {
                continue;
            }

            // Duplicate Ids keep only the first active campaign; inactive duplicates do not claim
            // the Id, so a later active copy can still be picked.
            if (!added.Add(campaign.Id))
            {
                continue;
            }

            if (useExplicitIds)
            {
                if (!ruleCampaignIds!.Contains(campaign.Id))
                {
                    continue;
                }

                // Explicit assignment still requires the campaign audience check.
                if (campaign.TargetScopeType != SignatureScopeType.Global
                    && !MatchesScope(campaign.TargetScopeType, campaign.TargetScopeValue, profile))
                {
                    continue;
                }
            }
            else if (!MatchesScope(campaign.TargetScopeType, campaign.TargetScopeValue, profile))
            {
                continue;
            }

            result.Add(campaign);
        }

        return result;
    }

    public static string BuildCampaignLinkUrl(SignatureCampaign campaign)
    {
        var linkUrl = (campaign.LinkUrl ?? string.Empty).Trim();
        // Only absolute http or https links are accepted; anything else yields an empty link and
        // no link is rendered.
        if (!TryValidateHttpUrl(linkUrl, out var uri) || uri is null)
        {
            return string.Empty;
        }

        var utmParameters = new List<(string Name, string Value)>(4);
        if (!string.IsNullOrWhiteSpace(campaign.UtmSource))
        {
            utmParameters.Add(("utm_source", campaign.UtmSource.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(campaign.UtmMedium))
        {
            utmParameters.Add(("utm_medium", campaign.UtmMedium.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(campaign.UtmCampaign))
        {
            utmParameters.Add(("utm_campaign", campaign.UtmCampaign.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(campaign.UtmContent))
        {
            utmParameters.Add(("utm_content", campaign.UtmContent.Trim()));
        }

        // Without UTM values the normalised URL is returned unchanged.
        if (utmParameters.Count == 0)
        {
            return uri.AbsoluteUri;
        }

        // Keys already in the query win, compared case-insensitively after unescaping. Example:
        // "?utm_source=x" with UtmSource "y" keeps x and only appends the other UTM parameters.
        var existing = uri.Query.TrimStart('?');
        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (existing.Length > 0)
        {
            foreach (var part in existing.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = part.IndexOf('=');
                var key = separator >= 0 ? part[..separator] : part;
                if (key.Length > 0)
                {
                    existingKeys.Add(Uri.UnescapeDataString(key));
                }
            }
        }

        var builder = new StringBuilder(existing);
        foreach (var (name, value) in utmParameters)
        {
            if (existingKeys.Contains(name))
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append('&');
            }

            builder.Append(Uri.EscapeDataString(name))
                .Append('=')
                .Append(Uri.EscapeDataString(value));
        }

        // UriBuilder takes the query without a leading '?'; the existing part is kept verbatim and
        // only new pairs are escaped.
        var ub = new UriBuilder(uri) { Query = builder.ToString() };
        return ub.Uri.AbsoluteUri;
    }

    public static (string Html, string Text) RenderCampaignBanner(
        SignatureCampaign campaign,
        IReadOnlyDictionary<string, string> profileFields)
    {
        var linkUrl = BuildCampaignLinkUrl(campaign);
        var imageUrl = ValidateBannerImageUrl(campaign.ImageUrl);
        var altText = (campaign.AltText ?? string.Empty).Trim();
        var headline = (campaign.Headline ?? string.Empty).Trim();
        var cta = (campaign.CtaText ?? string.Empty).Trim();

        // Campaign fields are added on top of the profile fields, so a profile field of the same
        // name is overwritten. Lookup is case-insensitive.
        var fields = new Dictionary<string, string>(profileFields, StringComparer.OrdinalIgnoreCase)
        {
            ["LinkUrl"] = linkUrl,
            ["ImageUrl"] = imageUrl,
            ["AltText"] = altText,
            ["Headline"] = headline,
            ["CtaText"] = cta,
            ["CampaignName"] = (campaign.Name ?? string.Empty).Trim()
        };

        string html;
        if (!string.IsNullOrWhiteSpace(campaign.BannerHtml))
        {
            var rendered = RenderTemplate(campaign.BannerHtml, fields, htmlMode: true);
            // Custom banner HTML is sanitized after rendering; if nothing survives, no banner
            // block is emitted.
            var sanitized = HtmlMailSanitizer.Sanitize(rendered, true);
            var inner = sanitized.SafeHtml.Trim();
            html = inner.Length > 0
                ? $"<div data-nx-campaign=\"{SanitizeMarkerId(campaign.Id)}\" style=\"margin-top:10px;\">{inner}</div>"
                : string.Empty;
        }
        else
        {
            var hasImage = imageUrl.Length > 0;
            // Alt text alone counts as copy only when there is no image, because with an image it
            // is used as the alt attribute.
            var hasCopy = headline.Length > 0 || cta.Length > 0 || (altText.Length > 0 && !hasImage);

            if (!hasImage && !hasCopy)
            {
                html = string.Empty;
            }
            else
            {
                var block = new StringBuilder();
                block.Append("<div data-nx-campaign=\"")
                    .Append(SanitizeMarkerId(campaign.Id))
                    .Append("\" style=\"margin-top:12px;padding:10px 12px;border:1px solid #e2e8f0;border-radius:6px;background-color:#f8fafc;font-family:Arial,Helvetica,sans-serif;font-size:12px;color:#334155;\">");

                if (hasImage)
                {
                    // Without alt text the campaign name becomes the alt attribute.
                    var altEncoded = WebUtility.HtmlEncode(altText.Length > 0 ? altText : campaign.Name);
                    var imgTag = $"<img src=\"{WebUtility.HtmlEncode(imageUrl)}\" alt=\"{altEncoded}\" style=\"max-width:100%;height:auto;display:block;border:0;border-radius:4px;\">";
                    if (linkUrl.Length > 0)
                    {
                        block.Append($"<a href=\"{WebUtility.HtmlEncode(linkUrl)}\" target=\"_blank\" rel=\"noopener noreferrer\" style=\"text-decoration:none;border:0;\">{imgTag}</a>");
                    }
                    else
                    {
                        block.Append(imgTag);
                    }
                }

                if (headline.Length > 0)
                {
                    var spacing = hasImage ? "margin-top:6px;" : string.Empty;
                    block.Append($"<div style=\"{spacing}font-weight:600;color:#0f172a;\">{WebUtility.HtmlEncode(headline)}</div>");
                }

                // The CTA is a link only when a valid link exists; with no CTA and no image the
                // link is shown using the alt text or the URL itself as its label.
                if (cta.Length > 0 && linkUrl.Length > 0)
                {
                    block.Append($"<div style=\"margin-top:4px;\"><a href=\"{WebUtility.HtmlEncode(linkUrl)}\" target=\"_blank\" rel=\"noopener noreferrer\" style=\"color:#2563eb;font-weight:600;text-decoration:underline;\">{WebUtility.HtmlEncode(cta)}</a></div>");
                }
                else if (cta.Length > 0)
                {
                    block.Append($"<div style=\"margin-top:4px;\">{WebUtility.HtmlEncode(cta)}</div>");
                }
                else if (!hasImage && linkUrl.Length > 0)
                {
                    var label = altText.Length > 0 ? altText : linkUrl;
                    block.Append($"<div><a href=\"{WebUtility.HtmlEncode(linkUrl)}\" target=\"_blank\" rel=\"noopener noreferrer\" style=\"color:#2563eb;text-decoration:underline;\">{WebUtility.HtmlEncode(label)}</a></div>");
                }

                block.Append("</div>");
                html = block.ToString();
            }
        }

        string text;
        if (!string.IsNullOrWhiteSpace(campaign.BannerText))
        {
            text = RenderTemplate(campaign.BannerText, fields, htmlMode: false);
            // The tracked link is appended to custom banner text unless the text already contains
            // it, so plain-text readers still get the URL.
            if (linkUrl.Length > 0 && !text.Contains(linkUrl, StringComparison.OrdinalIgnoreCase))
            {
                text = text.Length > 0 ? $"{text}\n{linkUrl}" : linkUrl;
            }
        }
        else
        {
            var parts = new List<string>(3);
            if (headline.Length > 0)
            {
                parts.Add(headline);
            }

            if (cta.Length > 0 && linkUrl.Length > 0)
            {
                parts.Add($"{cta}: {linkUrl}");
            }
            else if (cta.Length > 0)
            {
                parts.Add(cta);
            }
            else if (linkUrl.Length > 0)
            {
                parts.Add(altText.Length > 0 ? $"{altText}: {linkUrl}" : linkUrl);
            }
            else if (altText.Length > 0)
            {
                parts.Add(altText);
            }

            text = string.Join('\n', parts);
        }

        // Either half may be empty; callers skip empty halves.
        return (html, text.Trim());
    }

    public static RenderedSignature RenderSignature(
        SignatureRule rule,
        SignatureSenderProfile profile,
        IReadOnlyList<SignatureCampaign> activeCampaigns,
        bool isReply,
        SignaturePlacementMode? fallbackPlacement = null)
    {
        var fields = profile.ToPlaceholderMap();
        // A reply template is used only for replies and only when it is non-blank; HTML and text
        // choose independently.
        var useReplyHtml = isReply && !string.IsNullOrWhiteSpace(rule.ReplyHtmlTemplate);
        var useReplyText = isReply && !string.IsNullOrWhiteSpace(rule.ReplyTextTemplate);

        var htmlTemplate = useReplyHtml ? rule.ReplyHtmlTemplate! : rule.HtmlTemplate;
        var textTemplate = useReplyText ? rule.ReplyTextTemplate! : rule.TextTemplate;

        var renderedHtml = RenderTemplate(htmlTemplate, fields, htmlMode: true);
        if (renderedHtml.Length > 0)
        {
            // Rendered signature HTML is sanitized before use; values were already encoded during
            // rendering.
            renderedHtml = HtmlMailSanitizer.Sanitize(renderedHtml, true).SafeHtml.Trim();
        }

        var renderedText = RenderTemplate(textTemplate, fields, htmlMode: false);

        // When only one format rendered, the other is derived: HTML is converted to text, or text
        // is HTML-encoded with newlines turned into <br>.
        if (renderedText.Length == 0 && renderedHtml.Length > 0)
        {
            renderedText = SignatureHtml.ToText(renderedHtml);
        }
        else if (renderedHtml.Length == 0 && renderedText.Length > 0)
        {
            renderedHtml = "<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px;line-height:1.45;color:#1e293b;\">"
                           + WebUtility.HtmlEncode(renderedText).Replace("\n", "<br>", StringComparison.Ordinal)
                           + "</div>";
        }

        var htmlBlocks = new List<string>();
        var textBlocks = new List<string>();

        if (renderedHtml.Length > 0)
        {
            htmlBlocks.Add(renderedHtml);
        }

        if (renderedText.Length > 0)
        {
            textBlocks.Add(renderedText);
        }

        var campaignIds = new List<string>(activeCampaigns.Count);
        foreach (var campaign in activeCampaigns)
        {
            var (campaignHtml, campaignText) = RenderCampaignBanner(campaign, fields);
            if (campaignHtml.Length > 0)
            {
                htmlBlocks.Add(campaignHtml);
            }

            if (campaignText.Length > 0)
            {
                textBlocks.Add(campaignText);
            }

            // A campaign's Id is reported only when it produced output in at least one format.
            if (campaignHtml.Length > 0 || campaignText.Length > 0)
            {
                campaignIds.Add(campaign.Id);
            }
        }

        var safeRuleId = SanitizeMarkerId(rule.Id);
        var plainText = string.Join("\n\n", textBlocks).Trim();
        // The fingerprint covers the whole plain text including banners, so changing a campaign
        // changes it.
        var plainTextFingerprint = ComputePlainTextFingerprint(plainText, safeRuleId);
        // The comment markers and data attributes written here are what HasHtmlSignatureMarker
        // looks for to avoid stamping twice; keep the formats in sync.
        var finalHtml = htmlBlocks.Count > 0
            ? $"<!-- nx-sig:{safeRuleId} -->\r\n<div class=\"nx-central-signature\" data-nx-sig=\"{safeRuleId}\" data-nx-sig-fp=\"{plainTextFingerprint}\" style=\"margin-top:12px;\">\r\n{string.Join("\r\n", htmlBlocks)}\r\n</div>\r\n<!-- /nx-sig:{safeRuleId} -->"
            : string.Empty;

        var placement = rule.Placement;
        // Placement falls back only when the rule holds a value outside the enum.
        if (fallbackPlacement.HasValue && !Enum.IsDefined(placement))
        {
            placement = fallbackPlacement.Value;
        }

        return new RenderedSignature(
            safeRuleId,
            rule.Name ?? string.Empty,
            finalHtml,
            plainText,
            plainTextFingerprint,
            placement,
            campaignIds,
            isReply && (useReplyHtml || useReplyText));
    }

    /// <summary>
    /// Detect replies/forwards via RFC 5322 headers, Re:/AW:/WG: subject prefixes, or
    /// quoted-reply markup in <paramref name="message"/> body. Traverses the full mail tree so
    /// replies nested inside multipart/mixed or related bodies are not missed.
    /// </summary>
    public static bool IsReplyOrForward(MimeMessage message)
    {
        // In-Reply-To or any References header counts as a reply before subject or body are
        // checked.
        if (!string.IsNullOrWhiteSpace(message.InReplyTo) || message.References.Count > 0)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(message.Subject) && ReplySubjectRegex().IsMatch(message.Subject))
        {
            return true;
        }

        return message.Body is not null && BodyHasReplyQuote(message.Body);
    }

    /// <summary>Check HTML/plain bodies for reply quote markers (Outlook, Gmail, etc.).</summary>
    private static bool BodyHasReplyQuote(MimeEntity entity)
    {
        switch (entity)
        {
            case Multipart multipart:
                // Signed or encrypted containers are not looked into.
                if (SignedMimeProtection.IsProtectedContainer(multipart))
                {
                    return false;
                }

                foreach (var child in multipart)
                {
                    if (BodyHasReplyQuote(child))
                    {
                        return true;
                    }
                }

                return false;
            case TextPart text when !text.IsAttachment && !SignedMimeProtection.IsInlinePgp(text):
                if (text.IsHtml)
                {
                    // A body counts as a reply when a quote marker is found anywhere in it.
                    return FindHtmlReplyInsertionIndex(text.Text ?? string.Empty) >= 0;
                }

                return text.IsPlain && FindPlainTextReplyInsertionIndex(text.Text ?? string.Empty) >= 0;
            default:
                return false;
        }
    }

    public static bool StampMimeMessage(MimeMessage mime, RenderedSignature rendered, SignaturePlacementMode placement)
    {
        if (mime.Body is null || (string.IsNullOrWhiteSpace(rendered.Html) && string.IsNullOrWhiteSpace(rendered.Text)))
        {
            return false;
        }

        // Signed or encrypted messages are never changed.
        if (SignedMimeProtection.IsProtectedMessage(mime))
        {
            return false;
        }

        return StampEntityRecursive(mime.Body, rendered, placement);
    }

    private static bool StampEntityRecursive(MimeEntity entity, RenderedSignature rendered, SignaturePlacementMode placement)
    {
        switch (entity)
        {
            case Multipart multipart when SignedMimeProtection.IsProtectedContainer(multipart):
                return false;
            // Every alternative gets the signature so HTML and plain views match; the result is
            // true if any one was stamped.
            case MultipartAlternative alternative:
                var stampedAlternative = false;
                foreach (var child in alternative)
                {
                    if (StampEntityRecursive(child, rendered, placement))
                    {
                        stampedAlternative = true;
                    }
                }

                return stampedAlternative;
            case MultipartRelated related:
                var stampedRelated = false;
                // Only the root of a related part is stamped, or else the first child that accepts
                // it, so linked resources are left alone.
                if (related.Root is not null)
                {
                    stampedRelated = StampEntityRecursive(related.Root, rendered, placement);
                }
                else
                {
                    foreach (var child in related)
                    {
                        if (StampEntityRecursive(child, rendered, placement))
                        {
                            stampedRelated = true;
                            break;
                        }
                    }
                }

                return stampedRelated;
            // Other multiparts stop at the first non-attachment body stamped, so later inline
            // parts do not get a second copy.
            case Multipart other:
                foreach (var child in other)
                {
                    if (!IsAttachmentPart(child) && StampEntityRecursive(child, rendered, placement))
                    {
                        return true;
                    }
                }

                return false;
            case TextPart textPart when SignedMimeProtection.IsInlinePgp(textPart):
                return false;
            case TextPart textPart when !IsAttachmentPart(textPart):
                if (textPart.IsHtml && !string.IsNullOrWhiteSpace(rendered.Html))
                {
                    return StampHtmlPart(textPart, rendered, placement);
                }

                // A plain part is stamped only when there is signature text; an HTML part only
                // when there is signature HTML.
                return textPart.IsPlain
                       && !string.IsNullOrWhiteSpace(rendered.Text)
                       && StampPlainTextPart(textPart, rendered, placement);
            case MessagePart:
            case MessageDeliveryStatus:
                return false;
            default:
                return false;
        }
    }

    private static bool IsAttachmentPart(MimeEntity entity)
    {
        return entity.ContentDisposition?.IsAttachment == true
               || entity is MimePart { IsAttachment: true };
    }

    private static bool StampHtmlPart(TextPart htmlPart, RenderedSignature rendered, SignaturePlacementMode placement)
    {
        var html = htmlPart.Text ?? string.Empty;
        // Mail that already carries this rule's marker or the same fingerprint is left unchanged.
        if (HasHtmlSignatureMarker(html, rendered.RuleId, rendered.PlainTextFingerprint))
        {
            return false;
        }

        var mergedHtml = InsertHtmlSignature(html, rendered.Html, placement);
        // The part is rewritten as UTF-8 with CRLF line ends and quoted-printable encoding.
        htmlPart.SetText(Encoding.UTF8, OutboundMimeNormalizer.NormalizeCrLf(mergedHtml));
        htmlPart.ContentTransferEncoding = ContentEncoding.QuotedPrintable;
        return true;
    }

    private static bool StampPlainTextPart(TextPart textPart, RenderedSignature rendered, SignaturePlacementMode placement)
    {
        var text = textPart.Text ?? string.Empty;
        // The plain-text check compares normalised text, so a copy with different spacing or "> "
        // quote prefixes still counts as present.
        if (HasPlainTextSignatureFingerprint(text, rendered.Text))
        {
            return false;
        }

        var mergedText = InsertPlainTextSignature(text, rendered.Text, placement);
        textPart.SetText(Encoding.UTF8, OutboundMimeNormalizer.NormalizeCrLf(mergedText));
        textPart.ContentTransferEncoding = ContentEncoding.QuotedPrintable;
        return true;
    }

    public static bool HasHtmlSignatureMarker(string? html, string ruleId, string? fingerprint = null)
    {
        if (string.IsNullOrEmpty(html))
        {
            return false;
        }

        var safeRuleId = SanitizeMarkerId(ruleId);
        // A rule Id matches through the comment marker or the data attribute in either quote
        // style.
        if (safeRuleId.Length > 0
            && (html.Contains($"<!-- nx-sig:{safeRuleId} -->", StringComparison.OrdinalIgnoreCase)
                || html.Contains($"data-nx-sig=\"{safeRuleId}\"", StringComparison.OrdinalIgnoreCase)
                || html.Contains($"data-nx-sig='{safeRuleId}'", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // The fingerprint match catches the same signature content even under another rule Id.
        if (!string.IsNullOrEmpty(fingerprint)
            && (html.Contains($"data-nx-sig-fp=\"{fingerprint}\"", StringComparison.OrdinalIgnoreCase)
                || html.Contains($"data-nx-sig-fp='{fingerprint}'", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    public static bool HasPlainTextSignatureFingerprint(string? bodyText, string? renderedSignatureText)
    {
        var signature = NormalizeForFingerprint(renderedSignatureText);
        if (signature.Length == 0 || string.IsNullOrWhiteSpace(bodyText))
        {
            return false;
        }

        var normalizedBody = NormalizeForFingerprint(bodyText);
        if (normalizedBody.Contains(signature, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Also match after quote-prefix strip for forwarded content.
        var stripped = NormalizeForFingerprint(StripQuotePrefixes(bodyText));
        return stripped.Contains(signature, StringComparison.OrdinalIgnoreCase);
    }

    public static string InsertHtmlSignature(string html, string signatureHtml, SignaturePlacementMode placement)
    {
        var block = OutboundMimeNormalizer.NormalizeCrLf(signatureHtml.Trim());
        if (placement == SignaturePlacementMode.UnderLatestReply)
        {
            var quoteIdx = FindHtmlReplyInsertionIndex(html);
            if (quoteIdx >= 0)
            {
                // With UnderLatestReply the block goes right before the earliest quote marker;
                // with no marker, or another placement, it goes before the last </body>, else at
                // the end.
                return html[..quoteIdx] + "\r\n" + block + "\r\n" + html[quoteIdx..];
            }
        }

        var bodyCloseIdx = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (bodyCloseIdx >= 0)
        {
            return html[..bodyCloseIdx] + "\r\n" + block + "\r\n" + html[bodyCloseIdx..];
        }

        return html.Length > 0 ? html + "\r\n" + block + "\r\n" : block + "\r\n";
    }

    public static string InsertPlainTextSignature(string text, string signatureText, SignaturePlacementMode placement)
    {
        // "-- " with a trailing space is the usual plain-text signature separator.
        var block = "-- \r\n" + OutboundMimeNormalizer.NormalizeCrLf(signatureText.Trim());
        if (placement == SignaturePlacementMode.UnderLatestReply)
        {
            var quoteIdx = FindPlainTextReplyInsertionIndex(text);
            if (quoteIdx >= 0)
            {
                // Blank lines around the insertion point are trimmed so there is exactly one blank
                // line on each side of the block.
                var before = text[..quoteIdx].TrimEnd();
                var quoted = text[quoteIdx..].TrimStart('\r', '\n');
                if (before.Length == 0)
                {
                    return block + "\r\n\r\n" + quoted;
                }

                return before + "\r\n\r\n" + block + "\r\n\r\n" + quoted;
            }
        }

        var trimmed = text.TrimEnd();
        // Empty text yields just the block.
        return trimmed.Length > 0 ? trimmed + "\r\n\r\n" + block + "\r\n" : block + "\r\n";
    }

    public static int FindHtmlReplyInsertionIndex(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return -1;
        }

        // Every pattern is tried and the smallest match index wins, so the order of calls does not
        // decide the result.
        var earliest = -1;

        void Consider(int idx)
        {
            if (idx >= 0 && (earliest < 0 || idx < earliest))
            {
                earliest = idx;
            }
        }

        void MatchEarliest(Regex regex)
        {
            var match = regex.Match(html);
            if (match.Success)
            {
                Consider(match.Index);
            }
        }

        MatchEarliest(HtmlAppendOnSendRegex());
        MatchEarliest(HtmlOutlookReplyDivRegex());
        MatchEarliest(HtmlOutlookHrBeforeReplyRegex());
        MatchEarliest(HtmlOutlookStyledHrRegex());
        MatchEarliest(HtmlGmailQuoteRegex());
        MatchEarliest(HtmlMozCitePrefixRegex());
        MatchEarliest(HtmlYahooQuotedRegex());
        MatchEarliest(HtmlAppleOriginalContentsRegex());
        MatchEarliest(HtmlAttributionBeforeBlockquoteRegex());
        MatchEarliest(HtmlBlockquoteRegex());

        return earliest;
    }

    public static int FindPlainTextReplyInsertionIndex(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return -1;
        }

        var lines = new List<(int Start, string Line)>();
        var offset = 0;
        while (offset < text.Length)
        {
            var lineStart = offset;
            var newline = text.IndexOf('\n', offset);
            var lineEnd = newline >= 0 ? newline : text.Length;
            // Line start offsets refer to the original text, and a trailing \r is left out of the
            // line content.
            var line = lineEnd > lineStart && text[lineEnd - 1] == '\r' ? lineEnd - 1 : lineEnd;
            lines.Add((lineStart, text[lineStart..line]));
            offset = newline >= 0 ? newline + 1 : text.Length;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (PlainOriginalMessageRegex().IsMatch(trimmed)
                || PlainOnWroteRegex().IsMatch(trimmed)
                || PlainAmSchriebRegex().IsMatch(trimmed)
                || PlainLocalizedWroteRegex().IsMatch(trimmed))
            {
                return lines[i].Start;
            }

            // An underscore line counts only if a From line follows within the next 3 lines; a
            // From line counts only if a Sent/Date line follows within the next 2.
            if (PlainOutlookUnderscoreSepRegex().IsMatch(trimmed)
                && LookAheadMatches(lines, i + 1, 3, l => PlainFromHeaderRegex().IsMatch(l)))
            {
                return lines[i].Start;
            }

            if (PlainFromHeaderRegex().IsMatch(trimmed)
                && LookAheadMatches(lines, i + 1, 2, l => PlainSentHeaderRegex().IsMatch(l)))
            {
                return lines[i].Start;
            }

            // Any line starting with '>' counts as a quote, which also matches text that just
            // starts with that character.
            if (trimmed.StartsWith('>'))
            {
                return lines[i].Start;
            }
        }

        return -1;
    }

    private static bool LookAheadMatches(List<(int Start, string Line)> lines, int fromIdx, int window, Func<string, bool> predicate)
    {
        // The window is cut at the end of the list; blank lines use up window slots but never
        // match.
        var end = Math.Min(lines.Count, fromIdx + window);
        for (var j = fromIdx; j < end; j++)
        {
            var lookahead = lines[j].Line.Trim();
            if (lookahead.Length > 0 && predicate(lookahead))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyList<SignatureStarterTemplate> GetStarterTemplates() => StarterTemplates;

    private static int ScopeSpecificity(SignatureScopeType scope) => scope switch
    {
        SignatureScopeType.Account => 5,
        SignatureScopeType.Group => 4,
        SignatureScopeType.Department => 3,
        SignatureScopeType.Domain => 2,
        SignatureScopeType.Global => 1,
        _ => 0
    };

    private static string ExtractDomain(string email)
    {
        var at = email.LastIndexOf('@');
        // Needs text before and after the last '@'; "@x" or "a@" gives an empty domain.
        return at > 0 && at < email.Length - 1
            ? email[(at + 1)..].ToLowerInvariant()
            : string.Empty;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, else empty. Example: ("  ", " Acme ", "X") gives
    /// "Acme".
    /// </summary>
    internal static string Pick(string? preferred, string? fallback, string? defaultValue = null)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            return preferred.Trim();
        }

        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback.Trim();
        }

        return string.IsNullOrWhiteSpace(defaultValue) ? string.Empty : defaultValue.Trim();
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-' and '_' so the Id is safe in HTML comments and
    /// attributes. Example: "Sales Rule #1" gives "SalesRule1"; nothing left gives "default".
    /// </summary>
    public static string SanitizeMarkerId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return "default";
        }

        var sb = new StringBuilder(id.Length);
        foreach (var ch in id.Trim())
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')
            {
                sb.Append(ch);
            }
        }

        return sb.Length > 0 ? sb.ToString() : "default";
    }

    private static string ComputePlainTextFingerprint(string plainText, string safeRuleId)
    {
        var normalized = NormalizeForFingerprint(plainText);
        // Empty text hashes the rule Id instead, so the fingerprint is never the hash of an empty
        // string.
        var source = normalized.Length > 0 ? normalized : safeRuleId;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // 16 lowercase hex chars, the first 8 bytes of the SHA-256.
        return Convert.ToHexStringLower(hash)[..16];
    }

    private static string NormalizeForFingerprint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
                        .Replace('\r', '\n')
                        .Split('\n');
        // Lines are trimmed, inner spaces and tabs collapsed, and blank lines and bare "--"
        // separators dropped, so the separator and line endings do not affect matching.
        var normalized = lines.Select(l => CollapseWhitespaceRegex().Replace(l.Trim(), " "))
                              .Where(l => l.Length > 0 && l != "--");
        return string.Join('\n', normalized);
    }

    private static string StripQuotePrefixes(string text)
    {
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
                        .Replace('\r', '\n')
                        .Split('\n');
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                sb.Append('\n');
            }

            var line = lines[i];
            var start = 0;
            // Strips any mix of '>', spaces and tabs at line start, covering nested quote levels
            // like "> > ".
            while (start < line.Length && (line[start] == '>' || line[start] == ' ' || line[start] == '\t'))
            {
                start++;
            }

            sb.Append(line, start, line.Length - start);
        }

        return sb.ToString();
    }

    private static bool TryValidateHttpUrl(string? raw, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    private static string ValidateBannerImageUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.Trim();
        if (TryValidateHttpUrl(trimmed, out var uri) && uri is not null)
        {
            return uri.AbsoluteUri;
        }

        // Besides http(s), only base64 data URLs of common image types pass; anything else gives
        // no image.
        if (SafeDataImageUrlRegex().IsMatch(trimmed))
        {
            return trimmed;
        }

        return string.Empty;
    }

    /// <summary>
    /// All regexes carry a 500 ms timeout; a slow match throws RegexMatchTimeoutException instead
    /// of hanging.
    /// </summary>
    [GeneratedRegex(@"\{\{#if\s+([A-Za-z][A-Za-z0-9_]*)\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex IfOpenTagRegex();

    [GeneratedRegex(@"\{\{(?:#if\s+[A-Za-z][A-Za-z0-9_]*|/if|else)\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex ConditionalTokenRegex();

    [GeneratedRegex(@"\{\{\s*([A-Za-z][A-Za-z0-9_]*)\s*\}\}", RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlaceholderRegex();

    [GeneratedRegex(@"\n{3,}", RegexOptions.CultureInvariant, 500)]
    private static partial Regex ExcessiveBlankLinesRegex();

    [GeneratedRegex(@"[ \t]+", RegexOptions.CultureInvariant, 500)]
    private static partial Regex CollapseWhitespaceRegex();

    [GeneratedRegex(@"^data:image/(?:png|jpeg|jpg|gif|webp);base64,[A-Za-z0-9+/=\s]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex SafeDataImageUrlRegex();

    /// <summary>
    /// Matches repeated prefixes such as "Re: AW: " and counted forms such as "Re[2]:".
    /// </summary>
    [GeneratedRegex(@"^\s*(?:(?:re|aw|antwort|fwd|fw|wg)\s*(?:\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex ReplySubjectRegex();

    [GeneratedRegex(@"<div\b[^>]*\bid\s*=\s*[""']?appendonsend[""']?[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlAppendOnSendRegex();

    [GeneratedRegex(@"<div\b[^>]*\bid\s*=\s*[""']?divRplyFwdMsg[""']?[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlOutlookReplyDivRegex();

    [GeneratedRegex(@"<hr\b[^>]*>\s*(?=<div\b[^>]*\bid\s*=\s*[""']?divRplyFwdMsg[""']?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlOutlookHrBeforeReplyRegex();

    [GeneratedRegex(@"<hr\b[^>]*(?:tabindex\s*=\s*[""']?-1[""']?|id\s*=\s*[""']?stopSpelling[""']?|display\s*:\s*inline-block\s*;\s*width\s*:\s*98%)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlOutlookStyledHrRegex();

    [GeneratedRegex(@"<div\b[^>]*\bclass\s*=\s*[""'][^""']*\bgmail_quote\b[^""']*[""'][^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlGmailQuoteRegex();

    [GeneratedRegex(@"<div\b[^>]*\bclass\s*=\s*[""'][^""']*\bmoz-cite-prefix\b[^""']*[""'][^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlMozCitePrefixRegex();

    [GeneratedRegex(@"<div\b[^>]*\bclass\s*=\s*[""'][^""']*\byahoo_quoted\b[^""']*[""'][^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlYahooQuotedRegex();

    [GeneratedRegex(@"<div\b[^>]*\bclass\s*=\s*[""'][^""']*\bAppleOriginalContents\b[^""']*[""'][^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlAppleOriginalContentsRegex();

    /// <summary>
    /// An attribution line counts only when a blockquote follows, so the signature goes above the
    /// "On … wrote:" line and not between it and the quote.
    /// </summary>
    [GeneratedRegex(@"<(?:div|p)\b[^>]*>\s*(?:On\s+[^<]{5,180}\s+wrote:|Am\s+[^<]{5,180}\s+schrieb\s+[^<]{1,120}:)\s*</(?:div|p)>\s*(?=<blockquote\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlAttributionBeforeBlockquoteRegex();

    [GeneratedRegex(@"<blockquote\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlBlockquoteRegex();

    [GeneratedRegex(@"^-{2,}\s*(?:Original Message|Urspr(?:ü|ue)ngliche Nachricht|Forwarded message|Weitergeleitete Nachricht)\s*-{2,}\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainOriginalMessageRegex();

    [GeneratedRegex(@"^On\s+.{4,200}\s+wrote:\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainOnWroteRegex();

    [GeneratedRegex(@"^Am\s+.{4,200}\s+schrieb\s+.{1,120}:\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainAmSchriebRegex();

    [GeneratedRegex(@"^(?:Le\s+.{4,200}\s+a\s+[ée]crit|El\s+.{4,200}\s+escribi[óo]|Il\s+.{4,200}\s+ha\s+scritto)\s*:\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainLocalizedWroteRegex();

    [GeneratedRegex(@"^_{5,}\s*$", RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainOutlookUnderscoreSepRegex();

    [GeneratedRegex(@"^(?:From|Von|De):\s+\S.*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainFromHeaderRegex();

    [GeneratedRegex(@"^(?:Sent|Gesendet|Date|Datum|Envoy[ée]):\s+\S.*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlainSentHeaderRegex();
}
