using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>One named file in a config run.</summary>
public sealed record ConfigFileDto(string Name, string Content);

/// <summary>A whole configuration run in one call.
///
/// <para><c>Content</c> — the configuration text of the run. <c>Files</c> —
/// named sub-documents of the run.</para>
///
/// <para><c>Areas</c> — the areas the run is limited to. <c>Secrets</c> —
/// secret values supplied with the run. <c>ExpectPlanHash</c> — the hash of
/// the plan the caller expects. <c>Force</c> — forces the run.</para></summary>
public sealed record ConfigRunRequest(
    string? Content             = null,
    List<ConfigFileDto>? Files  = null,
    bool Prune                  = false,
    bool Force                  = false,
    List<string>? Areas         = null,
    Dictionary<string, string>? Secrets = null,
    string? ExpectPlanHash      = null,
    string? Client              = null);
