namespace Evribex.Server.Services;

/// <summary>
/// Maps a UI tag key to the MRM policy tag.
/// </summary>
public sealed record RetentionTagOption(
    string TagKey,
    RetentionAction Action,
    int? RetentionDays,
    Guid MrmTagGuid,
    string TagType,
    string LabelDe,
    string LabelEn,
    Guid? PolicyId = null);
