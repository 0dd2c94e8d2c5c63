namespace Evribex.Server.Endpoints;

/// <summary>Body for <c>POST /team-folders</c>.</summary>
public sealed record TeamFolderCreateDto(
    Guid? TenantId,
    string Name,
    long? QuotaMb);

/// <summary>Body for <c>PATCH /team-folders/{id}</c>.</summary>
public sealed record TeamFolderUpdateDto(
    string? Name,
    long? QuotaMb,
    List<TeamFolderMemberDto>? Members);

/// <summary>One entry in the team-folder membership list.</summary>
public sealed record TeamFolderMemberDto(
    string GranteeType,
    string Grantee,
    List<string> Permissions);
