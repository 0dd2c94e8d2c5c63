using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>API / UI projection of one per-domain custom route.</summary>
public sealed record SmtpCustomRouteDto(
    string Domain,
    string TargetHost,
    int TargetPort = 25,
    string TlsMode = "StartTlsOptional",
    string? Username = null,
    string? Password = null,
    bool HasPassword = false,
    bool ClearPassword = false,
    string Description = "",
    bool Enabled = true,
    IReadOnlyList<string>? SenderDomains = null,
    int Priority = 100,
    bool BypassSmartHost = false,
    Guid Id = default);
