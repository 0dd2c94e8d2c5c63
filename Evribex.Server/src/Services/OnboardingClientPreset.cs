using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>
/// Client preset offered during onboarding.
/// </summary>
/// <param name="Id">Stable preset identifier (e.g. <c>icloud_caldav</c>).</param>
/// <param name="Name">Human-readable preset name (e.g. <c>iCloud CalDAV</c>).</param>
/// <param name="RecommendedProtocol">Protocol surface this preset targets.</param>
/// <param name="DefaultScopes">Default scope identifiers to grant for this preset.</param>
/// <param name="DescriptionDe">German-language description shown in the onboarding UI.</param>
/// <param name="DescriptionEn">English-language description shown in the onboarding UI.</param>
public sealed record OnboardingClientPreset(
    string Id,
    string Name,
    string RecommendedProtocol,
    IReadOnlyList<string> DefaultScopes,
    string DescriptionDe,
    string DescriptionEn);
