using Evribex.Protocols.Smtp.Filters;

namespace Evribex.Server.Endpoints;

/// <summary>Admin DTO for MTA webhook hooks.</summary>
public sealed record AdminMtaHookDto(
    Guid? Id, string Name, bool Enabled, string Url,
    List<string> Stages,
    bool ApplyInbound, bool ApplySubmission,
    string AuthHeaderName, string AuthHeaderValue, bool ClearAuthHeaderValue,
    string HmacSecret, bool ClearHmacSecret,
    int TimeoutSeconds, string DefaultAction, bool IncludeMessage, long MaxMessageBytes,
    int Order);

/// <summary>Combined DTO for milters and hooks.</summary>
public sealed record AdminMtaFiltersDto(List<MilterConfig> Milters, List<AdminMtaHookDto> Hooks);

/// <summary>Test request DTO.</summary>
public sealed record AdminMtaFilterTestDto(string Kind, Guid Id);
